/*
 * Shows a random promotional app in a custom dialog. AppPromotionLoad downloads a JSON list and
 * picks one entry at random. It then builds the dialog and hands the entry's image to Glide, with
 * this object as the request listener. The dialog appears only when Glide reports the image ready,
 * through OnResourceReady and AppPromotionShow. The image, the stop-ads button, the close button,
 * cancel and dismiss all end in DialogDismiss, which relies on the shared dialog field. The image
 * click also opens the picked link, and the stop-ads button also opens SubscriptionActivity.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request.Target;
using Java.IO;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Uri = System.Uri;

namespace FreeboxTelecommande
{
    /// <summary>
    /// Derives from Java.Lang.Object so the instance can implement Glide's Java request-listener
    /// interface and be passed to AddListener(this).
    /// </summary>
    class AppPromotion : Java.Lang.Object, Bumptech.Glide.Request.IRequestListener
    {
        /// <summary>
        /// Stays null until a load gets past the JSON step, so AppPromotionShow and DialogDismiss
        /// both check it.
        /// </summary>
        public AlertDialog dialog;
        TextView buttonStopAds;
        TextView bannerButtonClose;
        ImageView dialog_image;
        public Context _context;
        /// <summary>
        /// Prefix joined to each entry's app_image to form the address Glide loads.
        /// </summary>
        readonly string appDataBase = "https://content.example/repo/main/";
        readonly string appPromotionUrl = "https://content.example/repo/main/Promotion/ads_promotion.json";
        /// <summary>
        /// Written by a successful load and read only by the image click; it stays empty before
        /// that.
        /// </summary>
        string appLinkSelected = "";
        public AppPromotion(Context context)
        {
            _context = context;
        }

        /// <summary>
        /// Every failure here (network, JSON, an empty list, a missing view) is swallowed, and a
        /// non-success status simply does nothing, so the caller can't tell and no dialog is built.
        /// The context passed here inflates the layout and drives Glide, while _context from the
        /// constructor starts SubscriptionActivity.
        /// </summary>
        public async Task AppPromotionLoad(Context context)
        {
            try
            {
                using HttpClient client = new();
                using HttpResponseMessage responseMessage = await client.GetAsync(appPromotionUrl);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = await responseMessage.Content.ReadAsStringAsync();
                    var jsonResult = JsonConvert.DeserializeObject<AppPromotionRoot>(result);
                    Random rnd = new Random();
                    // The upper bound is exclusive: with 3 entries, index is 0, 1 or 2. An empty
                    // list gives 0, the next line throws, and the catch ends the load.
                    int index = rnd.Next(0, jsonResult.app.Count);
                    appLinkSelected = jsonResult.app[index].app_link;
                    var view = LayoutInflater.From(context).Inflate(Resource.Layout.apppromotion, null);
                    dialog = new AlertDialog.Builder(context, Resource.Style.AppPromoStyle).Create();
                    dialog.SetView(view);//添加自定义布局
                    // A transparent window background leaves only the inflated layout visible.
                    dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                    dialog.Window.SetWindowAnimations(Resource.Style.AppPromoAnimation);
                    dialog.SetCancelable(true);//是否可以点击对话框之外取消对话框
                    dialog.SetCanceledOnTouchOutside(true);
                    buttonStopAds = view.FindViewById<TextView>(Resource.Id.suppressbannerpub);
                    buttonStopAds.Click += AdsStop_Click;
                    bannerButtonClose = view.FindViewById<TextView>(Resource.Id.bannerButtonClose);
                    bannerButtonClose.Click += BannerButtonClose_Click;

                    // Cancelling, by back press or an outside touch as the two lines above allow,
                    // and a plain dismiss both end in DialogDismiss.
                    dialog.SetOnCancelListener(new OnDialogCancelListener(() =>
                    {
                        DialogDismiss();
                    }));
                    dialog.SetOnDismissListener(new OnDialogDismissListener(() =>
                    {
                        DialogDismiss();
                    }));

                    dialog_image = view.FindViewById<ImageView>(Resource.Id.dialog_image);
                    dialog_image.Click += Dialog_image_Click;
                    // The dialog is fully built before the image request starts, because the
                    // asynchronous OnResourceReady callback reads the dialog field to show it.
                    Glide.With(context)
                        .Load(appDataBase + jsonResult.app[index].app_image)
                        .SetDiskCacheStrategy(Bumptech.Glide.Load.Engine.DiskCacheStrategy.Automatic)
                        .AddListener(this)
                        .Into(dialog_image);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the dialog only while MainActivity.IsActivityClear is true; otherwise the built
        /// dialog stays hidden.
        /// </summary>
        void AppPromotionShow()
        {
            if (MainActivity.IsActivityClear && dialog != null)
            {
                dialog.Show();
            }
        }

        private void Dialog_image_Click(object sender, EventArgs e)
        {
            OpenLink(appLinkSelected);
            DialogDismiss();
        }
        async Task OpenLink(string url)
        {
            // A relative or malformed app_link makes this constructor throw UriFormatException.
            Uri uri = new Uri(url);
            // SystemPreferred asks Xamarin.Essentials for an in-app browser tab where the device
            // supports one, with the page title visible.
            await Xamarin.Essentials.Browser.OpenAsync(uri, new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show
            });
        }
        private void AdsStop_Click(object sender, EventArgs e)
        {
            // The dialog is closed before the task switch below.
            DialogDismiss();
            Intent intentActivity = new Intent(_context, typeof(SubscriptionActivity));
            // NewTask lets the start work even when _context is not an Activity, and ClearTask
            // removes the current task's activities so SubscriptionActivity becomes its root.
            intentActivity.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            _context.StartActivity(intentActivity);
        }

        private void BannerButtonClose_Click(object sender, EventArgs e)
        {
            DialogDismiss();
        }

        /// <summary>
        /// Reached from all three click handlers and both dialog listeners; the null check covers
        /// calls made before any load built the dialog.
        /// </summary>
        void DialogDismiss()
        {
            if (dialog != null)
            {
                dialog.Dismiss();
            }
        }

        /// <summary>
        /// Adapts a C# Action to Android's Java cancel-listener interface so a lambda can be
        /// registered.
        /// </summary>
        private sealed class OnDialogCancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
        {
            private readonly Action action;

            public OnDialogCancelListener(Action action)
            {
                this.action = action;
            }

            public void OnCancel(IDialogInterface dialog)
            {
                action();
            }
        }

        /// <summary>
        /// Same adapter for the dismiss-listener interface.
        /// </summary>
        private sealed class OnDialogDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            private readonly Action action;

            public OnDialogDismissListener(Action action)
            {
                this.action = action;
            }

            public void OnDismiss(IDialogInterface dialog)
            {
                action();
            }
        }

        /// <summary>
        /// Returning false leaves failure handling to Glide; the promotion then never appears,
        /// because only OnResourceReady calls AppPromotionShow.
        /// </summary>
        public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
        {
            return false;
        }

        /// <summary>
        /// The image is in place, so the promotion can be shown; returning false lets Glide set it.
        /// </summary>
        public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, Bumptech.Glide.Load.DataSource p3, bool p4)
        {
            AppPromotionShow();
            return false;
        }
    }
}
