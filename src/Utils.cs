/*
 * Builds and reuses the app's UI helpers: a browser launcher whose toolbar color follows the night
 * mode, a single toast and snackbar, and three dialogs for network alerts, searching for the box
 * and contacting support. Each dialog is inflated lazily on its first call, its views are kept in
 * fields, and later calls only swap texts, visibility and the Action fields that the buttons read
 * when clicked. The search dialog passes the chosen list index and the typed code to MainActivity
 * through its static fbxPlayerSelect and fbxPlayerCode fields. DialogFbxSearch must run before the
 * list, code and button helpers, because they act only once the layout fields it fills exist.
 */
using Android.Views;
using Android.Widget;
using Google.Android.Material.Snackbar;
using Xamarin.Essentials;
using System.Drawing;
using Android.OS;
using Android.Content.Res;
using Bumptech.Glide;
using Android.App;
using System;
using Google.Android.Material.TextField;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using System.Linq;
using Android.Content;
using static Android.Graphics.ImageDecoder;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.App;
using Java.Lang;
using Android.Text;
using System.Collections.Generic;
using Android.Graphics.Drawables.Shapes;
using Android.Icu.Lang;
using Color = System.Drawing.Color;
using Uri = System.Uri;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FreeboxTelecommande
{
    /// <summary>
    /// One instance owns the reused toast, snackbar and dialogs, so callers must keep using the
    /// same instance for the reuse and the stored actions to take effect.
    /// </summary>
    public class Utils : Java.Lang.Object
    {
        /// <summary>
        /// Created by the first ToastText call and then kept, so every later toast reuses this
        /// object.
        /// </summary>
        private Toast? toast;
        private Snackbar? snackbar;
        public AlertDialog? dialogNetwork;
        private ImageView? dialogNetworkAnim;
        private TextView? dialogNetworkTitle;
        private TextView? dialogNetworkText;
        private AppCompatButton? dialogNetworkButton;
        /// <summary>
        /// Read when the button is clicked, not when the handler is attached, so each AlertNetwork
        /// update changes what the same button does.
        /// </summary>
        private Action? dialogNetworkButtonAction;
        public AlertDialog? dialogFbxSearch;
        private TextView? dialogFbxSearchTitle;
        private TextView? statusTextView;
        public LinearLayout? fbxListLayout;
        private ListView? fbxListView;
        /// <summary>
        /// Created empty when the search dialog is built and cleared on each later DialogFbxSearch
        /// call; DialogFbxSearchListItem binds its own parameter list instead of filling this one.
        /// </summary>
        public List<string>? playerList;
        private AppCompatButton? fbxListButton;
        private Action? fbxListButtonAction;
        private LinearLayout? fbxCodeLayout;
        private TextInputLayout? textInputLayout;
        private TextInputEditText? inputEditText;
        private AppCompatButton? fbxCodeButton;
        private Action? fbxCodeButtonAction;
        /// <summary>
        /// Row that holds the main search button and the help button; it stays hidden until
        /// DialogFbxSearchButtonAction shows it.
        /// </summary>
        public RelativeLayout? dialogSearchLayoutButton;
        public AppCompatButton? dialogSearchButton;
        private Action? dialogSearchButtonAction;
        public AppCompatButton? dialogSearchButtonHelp;
        private Action? dialogSearchButtonHelpAction;
        public Dialog? dialogSupport;
        private AppCompatButton? dialogSupportButtonSend;
        private AppCompatButton? dialogSupportButtonCancel;
        private Action? dialogSupportSendAction;
        private CheckBox? dialogSupportConsentCheck;
        /// <summary>
        /// Mirrors the consent checkbox, starts false and gates the support send action.
        /// </summary>
        private bool isSupportConsent;
        /// <summary>
        /// Context passed to the first AlertSupport call; it is used later for the missing-consent
        /// toast.
        /// </summary>
        private Context? supportContext;
        private ImageView? dialogFbxSearchAnim;

        public delegate void LaunchMethod();

        /// <summary>
        /// Construction sets no fields; the toast, snackbar and every dialog are created on first
        /// use.
        /// </summary>
        public Utils(Context context)
        {
        }

        /// <summary>
        /// Parses the URL with System.Uri, which throws on a malformed string before any browser
        /// work. It picks a toolbar color by API level and opens with the system-preferred mode, a
        /// custom tab where one is available.
        /// </summary>
        public async Task OpenBrowser(string url, Context context)
        {
            Uri uri = new(url);
            // Default light color, kept when none of the switch cases below matches.
            Color toolbarColor = Color.FromArgb(118, 107, 94);

            // Changement de la couleur de la barre de tâche des Chrome CustomTab
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                // Masking with NightMask keeps only the night bits of UiMode, so other mode bits
                // cannot make the switch miss its cases.
                switch (context.Resources.Configuration.UiMode & UiMode.NightMask)
                {
                    case UiMode.NightNo:
                        toolbarColor = Color.FromArgb(118, 107, 94);
                        break;
                    case UiMode.NightYes:
                        toolbarColor = Color.FromArgb(61, 61, 61);
                        break;
                    case UiMode.NightUndefined:
                        toolbarColor = Color.FromArgb(118, 107, 94);
                        break;
                }
            }
            else
            {
                // From API 26 the app-wide AppCompat night mode is read instead; a value not
                // listed, such as follow-system, keeps the default color.
                switch (AppCompatDelegate.DefaultNightMode)
                {
                    case AppCompatDelegate.ModeNightUnspecified:
                        toolbarColor = Color.FromArgb(118, 107, 94);
                        break;
                    case AppCompatDelegate.ModeNightNo:
                        toolbarColor = Color.FromArgb(118, 107, 94);
                        break;
                    case AppCompatDelegate.ModeNightYes:
                        toolbarColor = Color.FromArgb(61, 61, 61);
                        break;
                }
            }

            // PreferredControlColor is fixed to white, so only the toolbar color depends on the
            // theme.
            await Browser.OpenAsync(uri, new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show,
                PreferredToolbarColor = toolbarColor,
                PreferredControlColor = Color.White
            });
        }

        /// <summary>
        /// Shows a short toast, building and styling it on the first call only.
        /// </summary>
        public void ToastText(Context? context, string message, bool ToastUp)
        {
            // Only the first call decides context, position and colors; later calls change the
            // text and show again, so their ToastUp value is ignored.
            if (toast == null)
            {
                toast = Toast.MakeText(context, message, ToastLength.Short);
                // Avant Android 11, on personnalise
                if (Build.VERSION.SdkInt < BuildVersionCodes.R)
                {
                    // The vertical margin is a fraction of the container height, so 0.02 lifts the
                    // toast slightly off the top or bottom edge.
                    toast.SetMargin(0, 0.02f);

                    // Si paramètre l'affichage du toast en haut
                    if (ToastUp == true)
                    {
                        toast.SetGravity(GravityFlags.Top, 0, 0);
                    }
                    else
                    {
                        toast.SetGravity(GravityFlags.Bottom, 0, 0);
                    }

                    // Uses the default view that MakeText built; this styling runs only below API
                    // 30, as guarded above.
                    View? view = toast.View;
                    // Changement de la couleur en fonction du thème
                    int colorBack = AndroidX.Core.Content.ContextCompat.GetColor(context, Resource.Color.colorToastBack);
                    Android.Graphics.Color colorBackground = new(colorBack);

                    // Changement de colorFilter pour toasts externes
                    view.Background.SetColorFilter(colorBackground, PorterDuff.Mode.SrcIn);

                    // Changement de la couleur pour la textview
                    TextView? textView = view.FindViewById<TextView>(Android.Resource.Id.Message);
                    int color = AndroidX.Core.Content.ContextCompat.GetColor(context, Resource.Color.colorToast);
                    Android.Graphics.Color colors = new(color);

                    textView.SetTextColor(colors);
                }

                toast.Duration = ToastLength.Short;
                toast.Show();
            }
            else
            {
                // Reusing one toast makes a quick second call replace the visible message instead
                // of queueing another toast.
                toast.SetText(message);
                toast.Show();
            }
        }

        /// <summary>
        /// The snackbar is bound to the layout from the first call; later calls reuse it with new
        /// text, so their layout argument is not used.
        /// </summary>
        public void SnackBarAction(RelativeLayout layout, string message, string actionName, Action method)
        {
            if (snackbar == null)
            {
                snackbar = Snackbar.Make(layout, message, Snackbar.LengthLong);
            }
            else
            {
                snackbar.SetText(message);
            }

            snackbar.SetAnimationMode(BaseTransientBottomBar.AnimationModeSlide);

            // The action and its label are set again on every call, so the tap runs the method
            // passed most recently.
            snackbar
            .SetAction(actionName, v => method.Invoke())
            .Show();
        }

        public void AlertNetwork(Context context, string Titre, string message, string buttonTxt, Action method)
        {
            // While the network dialog is already showing over the search dialog, it is kept as it
            // is: title, message, button text and action are not updated.
            if (dialogFbxSearch != null && dialogNetwork != null && dialogNetwork.IsShowing)
            {
                dialogNetwork.Show();
                return;
            }

            // Once built, the network dialog is reused: this branch swaps the texts and the button
            // action, then shows it again.
            if (dialogNetwork != null)
            {
                dialogNetworkTitle.Text = Titre;
                dialogNetworkText.Text = message;
                dialogNetworkButton.Text = buttonTxt;
                dialogNetworkButtonAction = method;
                dialogNetwork.Show();
                return;
            }

            if (dialogNetwork == null)
            {
                // Inflated with a null root because the dialog supplies the parent when the view
                // is set.
                View view = LayoutInflater.From(context)?.Inflate(Resource.Layout.layoutDialogNetwork, null);
                dialogNetwork = new AlertDialog.Builder(context, Resource.Style.AlertDialogTheme)
                    .Create();

                dialogNetwork.SetView(view);
                // Back presses and outside touches cannot close it, so only the button action or
                // AlertNetworkDispose can.
                dialogNetwork.SetCancelable(false);
                dialogNetwork.SetCanceledOnTouchOutside(false);

                dialogNetworkAnim = view.FindViewById<ImageView>(Resource.Id.textImgDialogNetwork);
                dialogNetworkTitle = view.FindViewById<TextView>(Resource.Id.txtviewDialogTitle);
                dialogNetworkTitle.Text = Titre;
                dialogNetworkText = view.FindViewById<TextView>(Resource.Id.txtviewDialogText);
                dialogNetworkText.Text = message;
                dialogNetworkButton = view.FindViewById<AppCompatButton>(Resource.Id.btnDialogNetworkReco);

                dialogNetworkButton.Text = buttonTxt;
                // The handler is attached only here, when the dialog is built; the reuse branches
                // swap the action field instead, so handlers never stack up.
                dialogNetworkButton.Click += DialogNetworkButton_Click;

                dialogNetworkButtonAction = method;

                dialogNetwork.Show();
            }
        }

        /// <summary>
        /// Runs the action current at click time and does not dismiss the dialog; the action must
        /// call AlertNetworkDispose if the alert should close.
        /// </summary>
        private void DialogNetworkButton_Click(object? sender, EventArgs e)
        {
            dialogNetworkButtonAction();
        }

        /// <summary>
        /// Dismiss keeps the instance, so the next AlertNetwork call reuses it through the update
        /// branch.
        /// </summary>
        public void AlertNetworkDispose()
        {
            if (dialogNetwork != null)
            {
                dialogNetwork.Dismiss();
            }
        }

        /// <summary>
        /// Null until DialogFbxSearch first builds the dialog.
        /// </summary>
        public TextView? StatusTextView
        {
            get
            {
                return statusTextView;
            }
        }

        public ListView? fbxList
        {
            get
            {
                return fbxListView;
            }
        }

        /// <summary>
        /// Resets an existing dialog to its plain status view, or builds it on the first call with
        /// every optional section hidden.
        /// </summary>
        public void DialogFbxSearch(Context? context, string dialogTitle, string statusText)
        {
            if (dialogFbxSearch != null)
            {
                // Already visible: only the texts change, and the list, confirm button, code entry
                // and button row are hidden again, with the player list cleared.
                if (dialogFbxSearch.IsShowing)
                {
                    dialogFbxSearchTitle.Text = dialogTitle;
                    statusTextView.Text = statusText;

                    fbxListLayout.Visibility = ViewStates.Gone;
                    fbxListButton.Visibility = ViewStates.Gone;
                    playerList.Clear();

                    fbxCodeLayout.Visibility = ViewStates.Gone;

                    dialogSearchLayoutButton.Visibility = ViewStates.Gone;
                }
                else
                {
                    // Same reset as above, followed by Show, because a dismissed dialog is being
                    // brought back.
                    dialogFbxSearchTitle.Text = dialogTitle;
                    statusTextView.Text = statusText;

                    fbxListLayout.Visibility = ViewStates.Gone;
                    fbxListButton.Visibility = ViewStates.Gone;
                    playerList.Clear();

                    fbxCodeLayout.Visibility = ViewStates.Gone;

                    dialogSearchLayoutButton.Visibility = ViewStates.Gone;

                    dialogFbxSearch.Show();
                }
            }
            else
            {
                View view = LayoutInflater.From(context)?.Inflate(Resource.Layout.layoutDialogFbxSearch, null);
                dialogFbxSearch = new AlertDialog.Builder(context, Resource.Style.AlertDialogTheme)
                    .Create();

                dialogFbxSearch.SetView(view);
                dialogFbxSearch.SetCancelable(false);
                dialogFbxSearch.SetCanceledOnTouchOutside(false);

                dialogFbxSearchAnim = view.FindViewById<ImageView>(Resource.Id.textImgDialogFbxSearch);
                // On API 28 and later the loading GIF is decoded locally with ImageDecoder, which
                // the static using makes available unqualified.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                {
                    Source source = CreateSource(context.Resources, Resource.Drawable.gif_loading);
                    AnimatedImageDrawable drawable = (AnimatedImageDrawable)DecodeDrawable(source);
                    dialogFbxSearchAnim.SetImageDrawable(drawable);
                    if (drawable != null)
                    {
                        // RepeatInfinite keeps the animation looping for as long as the dialog is
                        // open.
                        drawable.RepeatCount = AnimatedImageDrawable.RepeatInfinite;
                        drawable.Start();
                    }
                }
                else
                {
                    // Older versions load the GIF through Glide; the placeholder shows while it
                    // loads and stays if loading fails, and the result is cached on disk.
                    Glide.With(context)
                    .AsGif()
                    .Load("https://media.giphy.com/media/BwXpluL3l70ARWycXi/source.gif")
                    .Placeholder(Resource.Drawable.gif_load_placeholder)
                    .Error(Resource.Drawable.gif_load_placeholder)
                    .SetDiskCacheStrategy(Bumptech.Glide.Load.Engine.DiskCacheStrategy.Automatic)
                    .Into(dialogFbxSearchAnim);
                }

                dialogFbxSearchTitle = view.FindViewById<TextView>(Resource.Id.txtViewDialogFbxSearchTitle);
                dialogFbxSearchTitle.Text = dialogTitle;

                statusTextView = view.FindViewById<TextView>(Resource.Id.txtViewDialogFbxSearch);
                statusTextView.Text = statusText;

                fbxListLayout = view.FindViewById<LinearLayout>(Resource.Id.layoutDialogList);
                fbxListLayout.Visibility = ViewStates.Gone;

                fbxListView = view.FindViewById<ListView>(Resource.Id.lvDialogList);
                playerList = new List<string>();
                // Tapping a row stores its zero-based index, so the third row sets fbxPlayerSelect
                // to 2, and it reveals the confirm button only after a first choice.
                fbxListView.ItemClick += (sender, e) =>
                {
                    MainActivity.fbxPlayerSelect = e.Position;

                    if (fbxListButton.Visibility == ViewStates.Gone)
                    {
                        fbxListButton.Visibility = ViewStates.Visible;
                    }
                };

                fbxListButton = view.FindViewById<AppCompatButton>(Resource.Id.btnFbxSearchList);

                // Runs the action set by DialogFbxSearchListItem, read at click time.
                fbxListButton.Click += (object? e, EventArgs g) =>
                {
                    fbxListButtonAction();
                };

                fbxListButton.Visibility = ViewStates.Gone;

                fbxCodeLayout = view.FindViewById<LinearLayout>(Resource.Id.layoutDialogCode);
                fbxCodeLayout.Visibility = ViewStates.Gone;

                textInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.txtViewInputLayout);
                inputEditText = view.FindViewById<TextInputEditText>(Resource.Id.txtViewInput);

                // On each edit the raw text is stored in MainActivity.fbxPlayerCode, even when it
                // is invalid, and the first failing rule is shown. For example, "12" shows "too
                // short", "1234" clears the error and 21 characters shows "too long".
                inputEditText.TextChanged += (object? e, TextChangedEventArgs g) =>
                {
                    MainActivity.fbxPlayerCode = inputEditText.Text;

                    if (inputEditText.Text == string.Empty || inputEditText.Text == null || inputEditText.Text == "")
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Entrez un code";
                        return;
                    }

                    // Length() counts the characters of the current text.
                    if (inputEditText.Length() < 4)
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Le code est trop court";
                        return;
                    }

                    if (inputEditText.Length() > 20)
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Le code est trop long";
                        return;
                    }

                    textInputLayout.ErrorEnabled = false;
                };

                fbxCodeButton = view.FindViewById<AppCompatButton>(Resource.Id.btnFbxCodeSubmit);
                fbxCodeButton.Text = "Valider";

                // Runs the same checks as the live validation; only text of 4 to 20 characters is
                // stored and passed on to the code action.
                fbxCodeButton.Click += (object? e, EventArgs g) =>
                {
                    if (inputEditText.Text == string.Empty || inputEditText.Text == null || inputEditText.Text == "")
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Entrez un code";
                        return;
                    }

                    if (inputEditText.Length() < 4)
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Le code est trop court";
                        return;
                    }

                    if (inputEditText.Length() > 20)
                    {
                        textInputLayout.ErrorEnabled = true;
                        textInputLayout.Error = "Le code est trop long";
                        return;
                    }

                    MainActivity.fbxPlayerCode = inputEditText.Text;

                    fbxCodeButtonAction();
                };

                // The button row stays hidden until DialogFbxSearchButtonAction supplies the text
                // and action.
                dialogSearchLayoutButton = view.FindViewById<RelativeLayout>(Resource.Id.layoutDialogButton);
                dialogSearchLayoutButton.Visibility = ViewStates.Gone;

                dialogSearchButton = view.FindViewById<AppCompatButton>(Resource.Id.btnDialogSearch);
                dialogSearchButton.Click += (object? e, EventArgs g)
                    =>
                {
                    dialogSearchButtonAction();
                };

                dialogSearchButtonHelp = view.FindViewById<AppCompatButton>(Resource.Id.btnDialogSearchHelp);
                dialogSearchButtonHelp.Visibility = ViewStates.Gone;
                dialogSearchButtonHelp.Click += (object? e, EventArgs g)
                    =>
                {
                    dialogSearchButtonHelpAction();
                };

                // A transparent window background lets the layout draw its own shape, and the
                // style sets the open and close animations.
                dialogFbxSearch.Window.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));
                dialogFbxSearch.Window.SetWindowAnimations(Resource.Style.dialogFbxSearchAnim);

                dialogFbxSearch.Show();
            }
        }

        /// <summary>
        /// Does nothing before the dialog has been built and never shows it, so it only suits a
        /// dialog already created by DialogFbxSearch.
        /// </summary>
        public void DialogFbxSearchTextUpdate(string dialogTitle, string statusText)
        {
            if (statusTextView != null && dialogFbxSearchTitle != null)
            {
                dialogFbxSearchTitle.Text = dialogTitle;
                statusTextView.Text = statusText;
            }
        }

        /// <summary>
        /// Fills the list from the given names, makes the list section visible and sets the action
        /// for the confirm button.
        /// </summary>
        public void DialogFbxSearchListItem(Action method, Context context, List<string> playerList)
        {
            if (fbxListLayout != null)
            {
                // ToArray copies the names, so later changes to the caller's list do not reach the
                // adapter until this method runs again.
                ArrayAdapter<string> adapter = new ArrayAdapter<string>(context, Resource.Layout.layoutSelectedItem, playerList.ToArray());

                fbxList.Adapter = adapter;

                fbxListLayout.Visibility = ViewStates.Visible;

                fbxListButtonAction = method;
            }
        }

        /// <summary>
        /// Hides only the list section; the stored list action stays in place.
        /// </summary>
        public void DialogFbxSearchListDismiss()
        {
            if (fbxListLayout != null)
            {
                fbxListLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Shows the code entry section and sets the action that the submit button calls after
        /// validation.
        /// </summary>
        public void DialogFbxSearchCode(Action method)
        {
            if (fbxListLayout != null)
            {
                fbxCodeLayout.Visibility = ViewStates.Visible;

                fbxCodeButtonAction = method;
            }
        }

        public void DialogFbxSearchCodeDismiss()
        {
            if (fbxListLayout != null)
            {
                fbxCodeLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Shows the button row with the given label and action; the help button appears only when
        /// a help action is given.
        /// </summary>
        public void DialogFbxSearchButtonAction(string buttonText, Action method, Action? methodHelp)
        {
            if (dialogFbxSearch != null || dialogSearchButton != null)
            {
                dialogSearchLayoutButton.Visibility = ViewStates.Visible;

                dialogSearchButton.Text = buttonText;
                dialogSearchButtonAction = method;

                if (methodHelp != null)
                {
                    dialogSearchButtonHelp.Visibility = ViewStates.Visible;
                    // A later call without a help action hides the button but leaves the previous
                    // action stored.
                    dialogSearchButtonHelpAction = methodHelp;
                }
                else
                {
                    // Nécessaire pour le rendu de l'affichage du layout
                    dialogSearchButtonHelp.Visibility = ViewStates.Invisible;
                }
            }
        }

        /// <summary>
        /// Invisible rather than Gone keeps the row's space, so the dialog does not change height.
        /// </summary>
        public void DialogFbxSearchButtonDismiss()
        {
            if (dialogFbxSearch != null || dialogSearchLayoutButton != null)
            {
                dialogSearchLayoutButton.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Dismiss keeps the instance, so the next DialogFbxSearch call resets it and shows it
        /// again.
        /// </summary>
        public void DialogFbxSearchDismiss()
        {
            if (dialogFbxSearch != null)
            {
                dialogFbxSearch.Dismiss();
            }
        }

        /// <summary>
        /// Builds the full-screen support dialog once and keeps the context and send action from
        /// that first call; later calls only show it again, so their method argument is not used.
        /// </summary>
        public void AlertSupport(Context context, Action method)
        {
            if (dialogSupport == null)
            {
                supportContext = context;

                View view = LayoutInflater.From(context)?.Inflate(Resource.Layout.layoutDialogSupport, null);
                dialogSupport = new Dialog(context, Resource.Style.MyTransparentDialog);

                dialogSupport.SetContentView(view);
                dialogSupport.SetCancelable(false);
                dialogSupport.SetCanceledOnTouchOutside(false);

                // MatchParent for both sizes makes the dialog window fill the screen.
                int width = ViewGroup.LayoutParams.MatchParent;
                int height = ViewGroup.LayoutParams.MatchParent;
                dialogSupport.Window.SetLayout(width, height);

                dialogSupportButtonSend = view.FindViewById<AppCompatButton>(Resource.Id.btnValidSupport);
                dialogSupportButtonCancel = view.FindViewById<AppCompatButton>(Resource.Id.btnCancelSupport);

                dialogSupportButtonSend.Click += DialogSupportButtonSend_Click;
                dialogSupportSendAction = method;

                dialogSupportButtonCancel.Click += DialogSupportButtonCancel_Click;

                dialogSupportConsentCheck = view.FindViewById<CheckBox>(Resource.Id.checkBoxConsent);
                dialogSupportConsentCheck.CheckedChange += DialogSupportConsentCheck_CheckedChange;

                dialogSupport.Show();

                return;
            }

            dialogSupport.Show();
        }

        /// <summary>
        /// Tracks the checkbox; since the dialog is reused, both the box and the flag keep their
        /// state between showings.
        /// </summary>
        private void DialogSupportConsentCheck_CheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            isSupportConsent = e.IsChecked;
        }

        /// <summary>
        /// Sending requires consent and a stored context; on success it runs the action and then
        /// closes the dialog, otherwise the shared toast explains that consent is needed.
        /// </summary>
        private void DialogSupportButtonSend_Click(object? sender, EventArgs e)
        {
            if (isSupportConsent && supportContext != null)
            {
                dialogSupportSendAction();
                dialogSupport.Dismiss();
            }
            else
            {
                ToastText(supportContext, "Le consentement est requis pour contacter le support.", false);
            }
        }

        /// <summary>
        /// Cancel only closes the dialog; the consent state stays as it was for the next showing.
        /// </summary>
        private void DialogSupportButtonCancel_Click(object? sender, EventArgs e)
        {
            if (dialogSupport != null)
            {
                dialogSupport.Dismiss();
            }
        }
    }
}
