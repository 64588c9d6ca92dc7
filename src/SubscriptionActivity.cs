/*
 * Runs a dialog-styled screen that connects to Google Play Billing, checks whether the user
 * already holds the subscription, and either offers to buy it or points to subscription
 * management. OnCreate calls BillingConnection, which starts the connection and builds a dialog
 * showing a waiting panel. A successful setup fires a product-details query and a purchases query,
 * and the purchases response swaps in a result panel. The result panel's main button runs
 * whichever Action the last DialogResultShow stored, such as buying, opening the management page
 * or reconnecting. Purchases come back through OnPurchasesUpdated and are acknowledged. Leaving by
 * any button or by Back returns to MainActivity and finishes this activity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Load.Resource.Gif;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Java.Interop;
using Xamarin.Essentials;
using static Android.BillingClient.Api.BillingFlowParams;
using static Android.BillingClient.Api.QueryProductDetailsParams;
using ImageDecoder = Android.Graphics.ImageDecoder;

namespace FreeboxTelecommande
{
    /// <summary>
    /// Uses the dialog theme so the activity appears as a popup, and locks it to portrait.
    /// </summary>
    [Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", Theme = "@style/CustomDialogTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class SubscriptionActivity : AppCompatActivity, Android.BillingClient.Api.IBillingClientStateListener, Android.BillingClient.Api.IPurchasesUpdatedListener, Android.BillingClient.Api.IPurchasesResponseListener, Android.BillingClient.Api.IProductDetailsResponseListener, Android.BillingClient.Api.IAcknowledgePurchaseResponseListener, Animator.IAnimatorListener, IRequestListener
    {
        /// <summary>
        /// Opened by SubscriptionUrl through utils.OpenBrowser when the main button shows the
        /// management action.
        /// </summary>
        readonly string subscriptionUrl = "https://play.google.com/store/account/subscriptions?sku=abonnement1&package=com.BraveRa.FreeboxTelecommande";
        Utils utils;
        /// <summary>
        /// Fade length in milliseconds, used for every cross-fade between the waiting and result
        /// panels.
        /// </summary>
        long subscriptionFadeDuration = 250;
        string subWaitText = "En cours de connexion, patientez...";
        bool _isSubscribed;
        Android.BillingClient.Api.BillingClient billingClient;
        readonly string subscriptionID = "abonnement1";
        /// <summary>
        /// Null until OnProductDetailsResponse fills it. While it is null, SubscriptionBuy does
        /// nothing and the offer button falls back to a plain label instead of a price.
        /// </summary>
        Android.BillingClient.Api.ProductDetails productDetails;
        AndroidX.AppCompat.App.AlertDialog dialog;
        ImageView dialogAnim;
        LinearLayout subscriptionLayoutWaiting;
        TextView subscriptionWaitingText;
        LinearLayout subscriptionLayoutResult;
        TextView dialogTitle;
        TextView dialogText;
        AppCompatButton subscriptionWaitButtonDismiss;
        AppCompatButton dialogButton;
        AppCompatButton dialogButtonDismiss;
        /// <summary>
        /// The action run by the result panel's main button. Each DialogResultShow call replaces
        /// it, so a click always runs the action of the message on screen.
        /// </summary>
        Action dialogButtonAction;
        /// <summary>
        /// Milliseconds DialogAnim waits before starting the decoded animation.
        /// </summary>
        int dialogAnimStartDelay = 2000;
        /// <summary>
        /// Only assigned on the Android P and newer path in DialogCreate; it stays null on older
        /// devices, where Glide drives the image instead.
        /// </summary>
        AnimatedImageDrawable dialogAnimDrawable;
        string gifUrl = "https://media.giphy.com/media/MZSHhYciRGAWfLkOLT/source.gif?cid=790b76115e01eb76311b15786caa66a375dc0b2bf86a6e84&rid=source.gif&ct=g";

        public bool IsSubscribed
        {
            get { return _isSubscribed; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            utils = new Utils(this);

            // Starts billing and also builds and shows the dialog, so the popup appears while the
            // connection is still being set up.
            BillingConnection();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }
        protected override void OnPause()
        {
            base.OnPause();
        }

        [Obsolete]
        public override void OnBackPressed()
        {
            // Ends the connection only when it is ready, then leaves through ShowMainActivity,
            // which also finishes this activity.
            if (billingClient != null && billingClient.IsReady)
            {
                billingClient.EndConnection();
            }
            ShowMainActivity();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (billingClient != null && billingClient.IsReady)
            {
                billingClient.EndConnection();
            }
        }

        public void OnBillingServiceDisconnected()
        {
            // The retry button reruns BillingConnection, which reuses the existing client and only
            // shows the waiting panel again, because the dialog already exists.
            DialogResultShow("Échec de connexion", "Une erreur est survenue lors de la tentative de connexion au service de facturation Google Play. Essayez à nouveau.", "Réessayer", BillingConnection, "Quitter");
        }

        public void OnBillingSetupFinished(Android.BillingClient.Api.BillingResult p0)
        {
            // Any code other than Ok shows nothing new, so the waiting panel stays up until the
            // user dismisses it.
            if (p0.ResponseCode == Android.BillingClient.Api.BillingResponseCode.Ok)
            {
                // The two queries answer independently. If the purchases response arrives before
                // the product details, the offer button shows the plain label instead of the
                // price.
                QueryProductDetails();
                QueryPurchase();
            }
        }

        /// <summary>
        /// Uses the listener form of QueryPurchases, so the result arrives later in
        /// OnQueryPurchasesResponse rather than through this Task.
        /// </summary>
        public async Task QueryPurchase()
        {
            Android.BillingClient.Api.QueryPurchasesParams queryPurchasesParams = Android.BillingClient.Api.QueryPurchasesParams.NewBuilder().SetProductType(Android.BillingClient.Api.BillingClient.ProductType.Subs).Build();

            billingClient.QueryPurchases(queryPurchasesParams, this);
        }

        public void OnQueryPurchasesResponse(Android.BillingClient.Api.BillingResult p0, IList<Android.BillingClient.Api.Purchase> p1)
        {
            // An empty list means no subscription was found. If any purchase is returned, in any
            // state, the user is sent to the management message.
            if (p1.Count == 0)
            {
                var price = "S'abonner";
                if (productDetails != null)
                {
                    // Uses the first pricing phase of the first offer. For example, a
                    // FormattedPrice of "1,99 €" gives the button text "1,99 €/mois".
                    price = productDetails.GetSubscriptionOfferDetails()[0].PricingPhases.PricingPhaseList[0].FormattedPrice + "/mois";
                }

                DialogResultShow("Retirer la publicité", "Si vous souhaitez utiliser l'application Fbx Télécommande, sans être dérangé par des annonces publicitaires, vous pouvez souscrire à un abonnement dès à présent.", price, SubscriptionBuy, "Non merci");
            }
            else
            {
                DialogResultShow("Gestion de l'abonnement", "Vous êtes actuellement abonné. Pour gérer votre abonnement, appuyez sur le bouton \"Réglages\".", "Réglages", SubscriptionUrl, "Quitter");
            }
        }

        /// <summary>
        /// Requests details for the single subscription product whose ID is in subscriptionID. The
        /// answer arrives in OnProductDetailsResponse.
        /// </summary>
        public void QueryProductDetails()
        {
            var productList = new List<Android.BillingClient.Api.QueryProductDetailsParams.Product>();
            productList.Add(Android.BillingClient.Api.QueryProductDetailsParams.Product.NewBuilder()
                .SetProductId(subscriptionID)
                .SetProductType(Android.BillingClient.Api.BillingClient.ProductType.Subs)
                .Build());

            Android.BillingClient.Api.QueryProductDetailsParams queryProductDetailsParams =
                Android.BillingClient.Api.QueryProductDetailsParams.NewBuilder()
                    .SetProductList(productList)
                    .Build();

            billingClient.QueryProductDetails(queryProductDetailsParams, this);
        }

        public void OnProductDetailsResponse(Android.BillingClient.Api.BillingResult p0, IList<Android.BillingClient.Api.ProductDetails> p1)
        {
            if (p1 != null && p1.Count > 0)
            {
                // Keeps only the first entry. A null or empty list leaves the previous value in
                // place.
                productDetails = p1[0];
            }
        }

        void SubscriptionBuy()
        {
            if (productDetails != null)
            {
                LaunchPurchaseFlow(productDetails);
            }
        }

        public void LaunchPurchaseFlow(Android.BillingClient.Api.ProductDetails skuDetails)
        {
            // Buys the first offer, the same one whose price OnQueryPurchasesResponse shows on the
            // button.
            var offerToken = skuDetails.GetSubscriptionOfferDetails()[0].OfferToken;
            var productDetailsParams = ImmutableList.Create(ProductDetailsParams.NewBuilder().SetProductDetails(skuDetails).SetOfferToken(offerToken).Build());

            Android.BillingClient.Api.BillingFlowParams flowParams = Android.BillingClient.Api.BillingFlowParams.NewBuilder().SetProductDetailsParamsList(productDetailsParams).Build();

            // The outcome is reported to OnPurchasesUpdated, because the client was built with
            // this activity as its purchases listener.
            billingClient.LaunchBillingFlow(this, flowParams);
        }

        public void OnPurchasesUpdated(Android.BillingClient.Api.BillingResult p0, IList<Android.BillingClient.Api.Purchase> p1)
        {
            // Only an Ok result with a list reaches HandlePurchase. An Ok result with a null list
            // falls through to the switch and ends in the default error message.
            if (p0.ResponseCode == Android.BillingClient.Api.BillingResponseCode.Ok && p1 != null)
            {
                foreach (var purchase in p1)
                {
                    HandlePurchase(purchase);
                }
            }
            else
            {
                // Maps each failure code to a message. Cancellation keeps the buy action, an
                // already-owned item leads to management, and service problems offer a reconnect
                // through BillingConnection.
                switch (p0.ResponseCode)
                {
                    case Android.BillingClient.Api.BillingResponseCode.UserCanceled:
                        DialogResultShow("Retirer la publicité", "Vous avez annulé votre demande de souscription à l'abonnement. Vous pouvez toujours vous abonner en appuyant sur le bouton \"S'abonner\".", "S'abonner", SubscriptionBuy, "Non merci");
                        break;
                    case Android.BillingClient.Api.BillingResponseCode.ItemAlreadyOwned:
                        DialogResultShow("Gestion de l'abonnement", "Vous êtes déjà abonné. Pour gérer votre abonnement, appuyez sur le bouton \"Réglages\".", "Réglages", SubscriptionUrl, "Quitter");
                        break;
                    case Android.BillingClient.Api.BillingResponseCode.ServiceTimeout:
                        DialogResultShow("Expiration", "La connexion aux services de facturation a expiré. Veuillez recommencer, s'il vous plait.", "Connexion", BillingConnection, "Quitter");
                        break;
                    case Android.BillingClient.Api.BillingResponseCode.ServiceUnavailable:
                        DialogResultShow("Indisponibilité", "Le service de facturation est actuellement indisponible. Veuillez recommencer ultérieurement.", "Connexion", BillingConnection, "Quitter");
                        break;
                    case Android.BillingClient.Api.BillingResponseCode.ServiceDisconnected:
                        DialogResultShow("Déconnexion", "Vous avez été déconnecté du service de facturation Google Play. Veuillez recommencer, s'il vous plait.", "Connexion", BillingConnection, "Quitter");
                        break;
                    case Android.BillingClient.Api.BillingResponseCode.BillingUnavailable:
                        DialogResultShow("Indisponibilité", "Le service de facturation est actuellement indisponible. Veuillez recommencer ultérieurement.", "Connexion", BillingConnection, "Quitter");
                        break;
                    default:
                        DialogResultShow("Erreur", "Une erreur est apparue. Veuillez recommencer ultérieurement.", "Connexion", BillingConnection, "Quitter");
                        break;
                }
            }
        }

        public void HandlePurchase(Android.BillingClient.Api.Purchase purchase)
        {
            HandleNonConsumableProduct(purchase);
        }

        /// <summary>
        /// Only purchases in the Purchased state that are not yet acknowledged are acknowledged.
        /// For pending or already-acknowledged purchases nothing happens, and the dialog keeps its
        /// previous message.
        /// </summary>
        public void HandleNonConsumableProduct(Android.BillingClient.Api.Purchase purchase)
        {
            if (purchase.PurchaseState == Android.BillingClient.Api.PurchaseState.Purchased)
            {
                if (!purchase.IsAcknowledged)
                {
                    Android.BillingClient.Api.AcknowledgePurchaseParams acknowledgePurchaseParams = Android.BillingClient.Api.AcknowledgePurchaseParams.NewBuilder()
                            .SetPurchaseToken(purchase.PurchaseToken)
                            .Build();
                    billingClient.AcknowledgePurchase(acknowledgePurchaseParams, this);
                }
            }
        }

        public void OnAcknowledgePurchaseResponse(Android.BillingClient.Api.BillingResult p0)
        {
            // The result code in p0 is not checked, so this message appears after any
            // acknowledgement response.
            DialogResultShow("Abonné", "Vous êtes à présent abonné. Si vous souhaitez gérer votre abonnement, appuyez sur le bouton \"Réglages\".", "Réglages", SubscriptionUrl, "Quitter");
        }

        /// <summary>
        /// Reuses an existing client and only restarts its connection; otherwise it builds one with
        /// pending purchases enabled and this activity as listener. It then makes sure the dialog
        /// exists and switches it to the waiting panel, which is how a reconnect button fades back
        /// to waiting.
        /// </summary>
        public void BillingConnection()
        {
            if (billingClient != null)
            {
                billingClient.StartConnection(this);
            }
            else
            {
                billingClient = Android.BillingClient.Api.BillingClient.NewBuilder(this).EnablePendingPurchases().SetListener(this).Build();
                billingClient.StartConnection(this);
            }

            // Does nothing after the first call, because DialogCreate only builds when dialog is
            // null.
            DialogCreate(this);
            DialogWaitingShow(subWaitText);
        }

        void SubscriptionUrl()
        {
            utils.OpenBrowser(subscriptionUrl, this);
        }

        /// <summary>
        /// Builds the dialog once and caches its views in fields. Making it non-cancelable means
        /// only its buttons or Back can close it.
        /// </summary>
        void DialogCreate(Android.Content.Context context)
        {
            if (dialog == null)
            {
                View view = LayoutInflater.From(context).Inflate(Resource.Layout.layout_subscription_dialog, null);

                dialog = new AndroidX.AppCompat.App.AlertDialog.Builder(context, Resource.Style.CustomDialogTheme).Create();
                dialog.SetView(view);
                dialog.SetCancelable(false);
                dialog.SetCanceledOnTouchOutside(false);

                dialogAnim = view.FindViewById<ImageView>(Resource.Id.subscriptionAnim);


                // On Android P and newer, a local animated resource is decoded with ImageDecoder.
                // Older versions load a GIF through Glide, with the same resource used as
                // placeholder and error image.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                {
                    ImageDecoder.Source source = ImageDecoder.CreateSource(context.Resources, Resource.Drawable.fbxrlogo_coul);

                    dialogAnimDrawable = (AnimatedImageDrawable)ImageDecoder.DecodeDrawable(source);

                    dialogAnim.SetImageDrawable(dialogAnimDrawable);
                    if (dialogAnimDrawable != null)
                    {
                        // A repeat count of 0 makes the animation play once and stop.
                        dialogAnimDrawable.RepeatCount = 0;
                    }
                }
                else
                {
                    Glide.With(context).AsGif().Load(gifUrl).Placeholder(Resource.Drawable.fbxrlogo_coul).Error(Resource.Drawable.fbxrlogo_coul).SetDiskCacheStrategy(DiskCacheStrategy.Automatic).Listener(this).Into(dialogAnim);
                }

                subscriptionLayoutWaiting = view.FindViewById<LinearLayout>(Resource.Id.subscriptionLayoutWaiting);
                // Both panels start invisible so the Invisible checks in DialogWaitingShow and
                // DialogResultShow trigger their first fade-in.
                subscriptionLayoutWaiting.Visibility = ViewStates.Invisible;

                subscriptionWaitingText = view.FindViewById<TextView>(Resource.Id.subscriptionWaitingText);

                subscriptionLayoutResult = view.FindViewById<LinearLayout>(Resource.Id.subscriptionLayoutResult);
                subscriptionLayoutResult.Visibility = ViewStates.Invisible;

                dialogTitle = view.FindViewById<TextView>(Resource.Id.subscriptionTitle);
                dialogText = view.FindViewById<TextView>(Resource.Id.subscriptionText);

                dialogButton = view.FindViewById<AppCompatButton>(Resource.Id.subscriptionButton);

                dialogButtonDismiss = view.FindViewById<AppCompatButton>(Resource.Id.subscriptionButtonDismiss);

                subscriptionWaitButtonDismiss = view.FindViewById<AppCompatButton>(Resource.Id.subscriptionWaitButtonDismiss);

                dialogButton.Click += DialogButton_Click;
                dialogButtonDismiss.Click += DialogButtonDismiss_Click;
                subscriptionWaitButtonDismiss.Click += SubscriptionWaitButtonDismiss_Click;

                // The waiting panel becomes visible here. The DialogWaitingShow call that follows
                // in BillingConnection then only sets the text again.
                DialogWaitingShow(subWaitText);
                // Not awaited. The delay and start continue after the dialog is shown.
                DialogAnim();

                // A transparent window background lets only the inflated layout's own shape show
                // around the content.
                dialog.Window.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));
                dialog.Window.SetWindowAnimations(Resource.Style.PopupAnim);
                dialog.Show();
            }
        }

        /// <summary>
        /// Waits dialogAnimStartDelay and then starts the animation. It does nothing when no
        /// AnimatedImageDrawable was decoded, and any exception is swallowed.
        /// </summary>
        async Task DialogAnim()
        {
            try
            {
                if (dialogAnimDrawable != null)
                {
                    await Task.Delay(dialogAnimStartDelay);
                    dialogAnimDrawable.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returning true tells Glide the failure is handled, so the target is not given the
        /// failure and the view keeps what it already shows.
        /// </summary>
        public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
        {
            return true;
        }

        /// <summary>
        /// Limits a loaded GIF to a single loop. Returning false lets Glide still place the
        /// resource into the view.
        /// </summary>
        public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, Bumptech.Glide.Load.DataSource p3, bool p4)
        {
            if (p0 is GifDrawable)
            {
                ((GifDrawable)p0).SetLoopCount(1);
            }
            return false;
        }

        /// <summary>
        /// Does nothing before DialogCreate has set the fields. The text is always updated, but the
        /// fade-in only runs when the panel is hidden.
        /// </summary>
        void DialogWaitingShow(string text)
        {
            if (subscriptionLayoutWaiting != null && subscriptionWaitingText != null)
            {
                RunOnUiThread(() => subscriptionWaitingText.Text = text);

                if (subscriptionLayoutWaiting.Visibility == ViewStates.Invisible)
                {
                    RunOnUiThread(() => subscriptionLayoutWaiting.Alpha = 0);
                    RunOnUiThread(() => subscriptionLayoutWaiting.Visibility = ViewStates.Visible);
                    // Clearing the listener matters because the view's animator keeps its last
                    // listener. Without it, a fade-in would also call OnAnimationEnd.
                    RunOnUiThread(() => subscriptionLayoutWaiting.Animate().Alpha(1f).SetDuration(subscriptionFadeDuration).SetListener(null));
                    if (subscriptionLayoutResult.Visibility == ViewStates.Visible)
                    {
                        // This listener lets OnAnimationEnd hide the result panel once its
                        // fade-out finishes.
                        RunOnUiThread(() => subscriptionLayoutResult.Animate().Alpha(0f).SetDuration(subscriptionFadeDuration).SetListener(this));
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors DialogWaitingShow for the result panel. It sets the title, message, button
        /// labels and stored action, then fades this panel in and the waiting panel out.
        /// </summary>
        void DialogResultShow(string Titre, string message, string buttonActionTxt, Action method, string buttonDismissText)
        {
            if (subscriptionLayoutResult != null)
            {
                RunOnUiThread(() => dialogTitle.Text = Titre);
                RunOnUiThread(() => dialogText.Text = message);
                RunOnUiThread(() => dialogButton.Text = buttonActionTxt);
                // Assigned on the UI thread, like the button labels, so the click handler sees the
                // action that matches the text shown.
                RunOnUiThread(() => dialogButtonAction = method);
                RunOnUiThread(() => dialogButtonDismiss.Text = buttonDismissText);

                if (subscriptionLayoutResult.Visibility == ViewStates.Invisible)
                {
                    RunOnUiThread(() => subscriptionLayoutResult.Alpha = 0);
                    RunOnUiThread(() => subscriptionLayoutResult.Visibility = ViewStates.Visible);
                    RunOnUiThread(() => subscriptionLayoutResult.Animate().Alpha(1f).SetDuration(subscriptionFadeDuration).SetListener(null));
                    if (subscriptionLayoutWaiting.Visibility == ViewStates.Visible)
                    {
                        RunOnUiThread(() => subscriptionLayoutWaiting.Animate().Alpha(0f).SetDuration(subscriptionFadeDuration).SetListener(this));
                    }
                }
            }
        }

        public void OnAnimationCancel(Android.Animation.Animator animation)
        {
        }

        /// <summary>
        /// Works out which fade-out finished from the alpha values, and checks the waiting panel
        /// first. For example, after DialogResultShow the waiting panel ends at alpha 0 and is
        /// hidden, while the result panel sits at 1.
        /// </summary>
        public void OnAnimationEnd(Android.Animation.Animator animation)
        {
            if (subscriptionLayoutWaiting.Alpha < 0.1f)
            {
                RunOnUiThread(() => subscriptionLayoutWaiting.Visibility = ViewStates.Invisible);
            }
            else if (subscriptionLayoutResult.Alpha < 0.1f)
            {
                RunOnUiThread(() => subscriptionLayoutResult.Visibility = ViewStates.Invisible);
            }
        }

        public void OnAnimationRepeat(Android.Animation.Animator animation)
        {
        }

        public void OnAnimationStart(Android.Animation.Animator animation)
        {
        }

        /// <summary>
        /// Runs the action stored by the most recent DialogResultShow. The button sits in the
        /// result panel, so it is only reachable once an action has been set.
        /// </summary>
        private void DialogButton_Click(object sender, EventArgs e)
        {
            dialogButtonAction();
        }

        private void DialogButtonDismiss_Click(object sender, EventArgs e)
        {
            DialogDismiss();
        }
        private void SubscriptionWaitButtonDismiss_Click(object sender, EventArgs e)
        {
            DialogDismiss();
        }

        /// <summary>
        /// Closes the dialog and leaves for MainActivity. It does nothing if the dialog was never
        /// built.
        /// </summary>
        void DialogDismiss()
        {
            if (dialog != null)
            {
                dialog.Dismiss();
                ShowMainActivity();
            }
        }

        /// <summary>
        /// ReorderToFront brings an existing MainActivity instance forward instead of stacking a
        /// new one. The fade transition plays, and Finish removes this activity, which leads to
        /// OnDestroy.
        /// </summary>
        void ShowMainActivity()
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ReorderToFront | ActivityFlags.NewTask);
            StartActivity(intent);
            OverridePendingTransition(Resource.Animation.fade_in, Resource.Animation.fade_out);
            this.Finish();
        }
    }
}
