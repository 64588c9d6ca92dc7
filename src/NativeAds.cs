/*
 * Shows a Facebook Audience Network medium-rectangle banner inside a dialog, but only on every
 * second request and never to subscribed users. The constructor starts the ad SDK once per
 * process, and LoadNativeAd decides whether to build and load an AdView. The SDK reports back
 * through the listener methods: a loaded ad opens the dialog, and an error falls back to an in-app
 * promotion. The dialog's own cancel and dismiss listeners destroy the AdView, and adsTimer is
 * reset to 0 whenever something is actually shown.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Xamarin.Facebook.Ads;
using static Android.Graphics.Bitmap;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FreeboxTelecommande
{
    /// <summary>
    /// Implements the SDK init listener and the ad listeners itself, so every load result comes
    /// back into this same instance and its shared fields.
    /// </summary>
    internal class NativeAds : Java.Lang.Object, AudienceNetworkAds.IInitListener, IAdListener, INativeAdListener
    {
        public Context classContext;
        public Activity activity;

        AppPromotion appPromotion;

        ViewGroup viewGroup;
        View bannerLayout;
        LinearLayout bannerView;
        AdView adView;

        private AlertDialog bannerDialog;
        private TextView buttonStopAds;
        private readonly string facebook_mediumRectangleID = "YOUR_FACEBOOK_PLACEMENT_ID";

        private TextView bannerButtonClose;

        /// <summary>
        /// Throttle counter: at 1 or more the next request loads an ad, below 1 it is only
        /// incremented. It starts at 1, so the very first request loads.
        /// </summary>
        public int adsTimer = 1;

        public NativeAds(Context context, Activity activity)
        {
            this.classContext = context;
            this.activity = activity;

            this.appPromotion = new AppPromotion(this.classContext);

            // Initialization runs only when the SDK is not already initialized, so creating
            // several instances does not restart it.
            if (!AudienceNetworkAds.IsInitialized(context))
            {
                AdSettings.TurnOnSDKDebugger(context);
                AudienceNetworkAds.BuildInitSettings(context).WithInitListener(this).Initialize();
            }
        }

        /// <summary>
        /// Trace: the counter starts at 1, so the first call loads. A shown ad sets it to 0, so the
        /// next call only raises it to 1, and the call after that loads again. The context and
        /// activity are refreshed on every call because later callbacks use them.
        /// </summary>
        public void LoadNativeAd(Context _context, Activity _activity)
        {
            this.classContext = _context;
            this.activity = _activity;

            if (this.adsTimer >= 1)
            {
                BannerLoad(_context, _activity);
                return;
            }
            this.adsTimer++;
        }

        /// <summary>
        /// Inflates the banner layout with the content root as parent, only for layout parameters,
        /// since attachToRoot is false. The load result arrives later in OnAdLoaded or OnError, and
        /// nothing is shown here.
        /// </summary>
        private void BannerLoad(Context context, Activity activity)
        {
            viewGroup = this.activity.FindViewById<ViewGroup>(Android.Resource.Id.Content);
            bannerLayout = LayoutInflater.From(context).Inflate(Resource.Layout.dialog_ads_banner, viewGroup, false);

            bannerView = bannerLayout.FindViewById<LinearLayout>(Resource.Id.loadBanner);
            adView = new AdView(context, facebook_mediumRectangleID, AdSize.RectangleHeight250);

            bannerView.AddView(adView);
            adView.LoadAd(adView.BuildLoadAdConfig().WithAdListener(this).Build());
        }

        //NativeAd Listener Interface
        public void OnInitialized(AudienceNetworkAds.IInitResult p0)
        {
        }

        public void OnAdClicked(IAd p0)
        {
            BannerDismiss();
        }

        /// <summary>
        /// For a subscribed user the freshly loaded ad is dismissed and destroyed instead of shown.
        /// </summary>
        public void OnAdLoaded(IAd p0)
        {
            if (!MainActivity.IsUserSubscribed)
            {
                BannerShow(this.classContext);
            }
            else
            {
                BannerDismiss();
                BannerDestroy();
            }
        }

        public void OnMediaDownloaded(IAd p0)
        {
        }

        public void OnLoggingImpression(IAd p0)
        {
        }

        /// <summary>
        /// A failed load destroys the AdView and shows the in-app promotion, which also resets the
        /// counter.
        /// </summary>
        public void OnError(IAd p0, AdError p1)
        {
            BannerDestroy();
            AppPromotionShow();
        }

        /// <summary>
        /// Builds a new dialog around the already inflated banner layout on each call. The counter
        /// is reset only if the dialog is really shown; otherwise the ad is destroyed.
        /// </summary>
        private void BannerShow(Context context)
        {
            this.bannerDialog = new AlertDialog.Builder(context, Resource.Style.CustomDialogTheme).Create();
            this.bannerDialog.SetView(bannerLayout);
            this.bannerDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            this.bannerDialog.Window.SetWindowAnimations(Resource.Style.DialogAnimations);
            this.bannerDialog.SetCancelable(true);
            this.bannerDialog.SetCanceledOnTouchOutside(true);

            buttonStopAds = bannerLayout.FindViewById<TextView>(Resource.Id.buttonStopAds);
            bannerButtonClose = bannerLayout.FindViewById<TextView>(Resource.Id.bannerButtonClose);

            buttonStopAds.Click += AdsStop_Click;
            bannerButtonClose.Click += BannerButtonClose_Click;

            // Back press or an outside touch cancels the dialog, and both cancel and dismiss
            // destroy the AdView.
            this.bannerDialog.SetOnCancelListener(new OnDialogCancelListener(() =>
            {
                BannerDestroy();
            }));
            this.bannerDialog.SetOnDismissListener(new OnDialogDismissListener(() =>
            {
                BannerDestroy();
            }));

            //Affiche la boite de dialogue à l'écran
            if (MainActivity.IsActivityClear)
            {
                this.bannerDialog.Show();
                this.adsTimer = 0;
            }
            else
            {
                BannerDestroy();
            }
        }

        void AdsStop_Click(object sender, EventArgs e)
        {
            BannerDismiss();

            Intent subscriptionActivity = new Intent(this.classContext, typeof(SubscriptionActivity));

            subscriptionActivity.SetFlags(ActivityFlags.ReorderToFront | ActivityFlags.NewTask);
            this.classContext.StartActivity(subscriptionActivity);
        }

        void BannerButtonClose_Click(object sender, EventArgs e)
        {
            BannerDismiss();
        }

        /// <summary>
        /// Does nothing before the first dialog exists. Dismiss also fires the dismiss listener set
        /// in BannerShow, which destroys the AdView.
        /// </summary>
        public void BannerDismiss()
        {
            if (this.bannerDialog != null)
            {
                this.bannerDialog.Dismiss();
                viewGroup.RemoveView(bannerLayout);
            }
        }

        public void BannerDestroy()
        {
            if (this.adView != null)
            {
                adView.Destroy();
            }
        }

        private void AppPromotionShow()
        {
            if (this.appPromotion != null)
            {
                this.appPromotion.AppPromotionLoad(this.classContext);
                this.adsTimer = 0;
            }
        }

        /// <summary>
        /// Wraps a C# delegate in a Java object, because SetOnCancelListener and
        /// SetOnDismissListener expect Java listener interfaces.
        /// </summary>
        private sealed class OnDialogCancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
        {
            private readonly System.Action action;

            public OnDialogCancelListener(System.Action action)
            {
                this.action = action;
            }

            public void OnCancel(IDialogInterface dialog)
            {
                action();
            }
        }

        private sealed class OnDialogDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            private readonly System.Action action;

            public OnDialogDismissListener(System.Action action)
            {
                this.action = action;
            }

            public void OnDismiss(IDialogInterface dialog)
            {
                action();
            }
        }
    }
}
