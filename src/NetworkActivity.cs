/*
 * Checks connectivity each time this transparent activity resumes and shows a single blocking
 * dialog whose text and button depend on the result. The four outcomes are: no connection;
 * connected but not on Wi-Fi; on a Wi-Fi whose name contains "freewifi"; or on any other Wi-Fi.
 * The button either opens Wi-Fi settings or returns to the activity named in the
 * "previousActivity" extra and finishes this one. The dialog is built once and afterwards only
 * relabelled, and its button runs whatever action was stored last. isSettingDisplay survives state
 * saving so that returning from the full settings screen plays the reverse transition.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Content.Res;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Google.Android.Material.Snackbar;
using static Android.Graphics.ImageDecoder;
using static Android.Graphics.Movie;
using static Google.Android.Material.Transition.MaterialContainerTransform;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FreeboxTelecommande
{
    [Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", Theme = "@style/CustomDialogTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NetworkActivity : AppCompatActivity
    { 
        /// <summary>
        /// True only while the full Wi-Fi settings screen opened on pre-Android 10 devices is in
        /// front, so OnResume plays the back animation once and clears it.
        /// </summary>
        bool isSettingDisplay;

        AlertDialog dialogNetwork;

        ImageView dialogNetworkAnim;
        TextView dialogNetworkTitle;
        TextView dialogNetworkText;
        AndroidX.AppCompat.Widget.AppCompatButton dialogNetworkButton;

        /// <summary>
        /// The button's click handler is attached once and calls this field, so reassigning it
        /// changes what the button does without rewiring.
        /// </summary>
        System.Action dialogNetworkButtonAction;
        private string gifUrl = "https://media.giphy.com/media/X5iOMGzxzlVfw7x06B/source.gif";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.isSettingDisplay = false;
        }

        /// <summary>
        /// Rechecking on every resume updates the dialog after the user comes back from the Wi-Fi
        /// settings.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (this.isSettingDisplay)
            {
                OverridePendingTransition(Resource.Animation.anim_back_fade_in, Resource.Animation.anim_back_fade_out);

                this.isSettingDisplay = false;
            }

            CheckNetwork();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// Dismisses the dialog so its window does not outlive the activity.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            AlertNetworkDismiss();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // The key must match the one read in OnRestoreInstanceState.
            outState.PutBoolean("isSettingDisplay", isSettingDisplay);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            this.isSettingDisplay = savedInstanceState.GetBoolean("isSettingDisplay");
        }

        /// <summary>
        /// Uses the deprecated ActiveNetworkInfo. A null value counts as offline, and any connected
        /// type other than Wi-Fi asks the user to join Wi-Fi.
        /// </summary>
        private void CheckNetwork()
        {
            ConnectivityManager connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;

            var isConnected = activeNetworkInfo != null && activeNetworkInfo.IsConnected;

            if (isConnected)
            {
                var isWifi = activeNetworkInfo.Type == ConnectivityType.Wifi;
                if (isWifi)
                {

#pragma warning disable CS0618 // Type or member is obsolete
                    Android.Net.Wifi.WifiManager wifiManager = (Android.Net.Wifi.WifiManager)GetSystemService(WifiService);

                    string ssid;
                    ssid = wifiManager.ConnectionInfo.SSID;

                    // When the system hides the SSID, the saved Wi-Fi configuration whose
                    // NetworkId matches the current one supplies the name instead. If none
                    // matches, ssid keeps the unknown text, so it falls to the ordinary
                    // local-network message.
                    if (ssid.Contains("unknown ssid"))
                    {
                        Android.Net.Wifi.WifiInfo wifiInfo = wifiManager.ConnectionInfo;
                        int networkId = wifiInfo.NetworkId;

                        System.Collections.Generic.IList<Android.Net.Wifi.WifiConfiguration> wifiConfigurations = wifiManager.ConfiguredNetworks;

                        foreach (Android.Net.Wifi.WifiConfiguration item in wifiConfigurations)
                        {
                            if (item.NetworkId == networkId)
                            {
                                ssid = item.Ssid;
                                break;
                            }
                        }
                    }

#pragma warning restore CS0618 // Type or member is obsolete

                    // A null SSID is treated like any non-matching name.
                    if (ssid != null)
                    {
                        // Lowercasing makes the match case-insensitive: "MyFreeWifi" becomes
                        // "myfreewifi" and takes the settings branch.
                        ssid = ssid.ToLower();
                        if (ssid.Contains("freewifi"))
                        {
                            AlertNetwork(this, "Connectivité", this.Resources.GetString(Resource.String.network_wifi_message), "Configurer", ShowWifiSetting);
                        }
                        else
                        {
                            AlertNetwork(this, "Connectivité", "Vous êtes connecté au réseau local. Vous pouvez procéder au scan du réseau.", "Continuer", ShowMainActivity);
                        }
                    }
                    else
                    {
                        AlertNetwork(this, "Connectivité", "Vous êtes connecté au réseau local. Vous pouvez procéder au scan du réseau.", "Continuer", ShowMainActivity);
                    }
                }
                else
                {
                    AlertNetwork(this, "Connectivité", "Veuillez-vous connecter en Wifi, au réseau local de votre freebox.", "Configurer", ShowWifiSetting);
                }
            }
            else
            {
                AlertNetwork(this, "Connectivité", "Aucune connexion à internet n'est disponible.", "Configurer", ShowWifiSetting);
            }
        }

        /// <summary>
        /// On Android 10 and later, the Wi-Fi panel opens over the app, so no flag or custom
        /// transition is set. Older versions open the full settings screen without history and mark
        /// isSettingDisplay.
        /// </summary>
        private void ShowWifiSetting()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                Intent intent = new Intent(Android.Provider.Settings.Panel.ActionWifi);
                this.StartActivity(intent);
            }
            else
            {
                Intent intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
                intent.SetFlags(ActivityFlags.NoHistory);
                isSettingDisplay = true;
                this.StartActivity(intent);
                OverridePendingTransition(Resource.Animation.anim_right_fade_in, Resource.Animation.anim_left_fade_out);
            }
        }

        /// <summary>
        /// Brings the activity named in the "previousActivity" extra back to the front. Any other
        /// value, including a missing extra, starts nothing, and this activity still finishes.
        /// </summary>
        private void ShowMainActivity()
        {
            switch (this.Intent.GetStringExtra("previousActivity"))
            {
                case "FreeboxTelecommande.MainActivity":
                    {
                        Intent mainActivity = new Intent(this, typeof(MainActivity));

                        mainActivity.SetFlags(ActivityFlags.ReorderToFront | ActivityFlags.NewTask);
                        this.StartActivity(mainActivity);
                        break;
                    }
                case "FreeboxTelecommande.SubscriptionActivity":
                    {
                        Intent subscriptionActivity = new Intent(this, typeof(SubscriptionActivity));

                        subscriptionActivity.SetFlags(ActivityFlags.ReorderToFront | ActivityFlags.NewTask);
                        this.StartActivity(subscriptionActivity);
                        break;
                    }
            }

            OverridePendingTransition(Resource.Animation.anim_back_fade_in, Resource.Animation.anim_left_fade_out);

            this.Finish();
        }

        /// <summary>
        /// The first call inflates, fills and shows the dialog. Later calls only replace the title,
        /// message, button label and action of the dialog already on screen.
        /// </summary>
        private void AlertNetwork(Context context, string Titre, string message, string buttonTxt, System.Action method)
        {
            if (this.dialogNetwork != null)
            {
                dialogNetworkTitle.Text = Titre;
                dialogNetworkText.Text = message;
                dialogNetworkButton.Text = buttonTxt;
                dialogNetworkButtonAction = method;
            }
            else
            {
                if (this.dialogNetwork == null)
                {
                    View alertOffline = LayoutInflater.From(context).Inflate(Resource.Layout.dialog_network, null);

                    this.dialogNetwork = new AlertDialog.Builder(context, Resource.Style.CustomDialogTheme).Create();
                    this.dialogNetwork.SetView(alertOffline);

                    // Not cancelable, so the button is the only way to leave the dialog.
                    this.dialogNetwork.SetCancelable(false);
                    this.dialogNetwork.SetCanceledOnTouchOutside(false);

                    dialogNetworkAnim = alertOffline.FindViewById<ImageView>(Resource.Id.dialogNetworkAnim);

                    // From Android 9, the animated mipmap is decoded with ImageDecoder and looped
                    // forever. Older versions load a remote GIF through Glide, with the launcher
                    // icon as placeholder and error image.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                    {
                        ImageDecoder.Source source = CreateSource(context.Resources, Resource.Mipmap.netword_anim);
                        AnimatedImageDrawable drawable = (AnimatedImageDrawable)DecodeDrawable(source);
                        dialogNetworkAnim.SetImageDrawable(drawable);
                        if (drawable != null)
                        {
                            drawable.RepeatCount = AnimatedImageDrawable.RepeatInfinite;

                            drawable.Start();
                        }

                    }
                    else
                    {

                        Glide.With(context)
                        .AsGif()
                        .Load(gifUrl)
                        .Placeholder(Resource.Mipmap.ic_launcher)
                        .Error(Resource.Mipmap.ic_launcher)
                        .SetDiskCacheStrategy(DiskCacheStrategy.Automatic) //Add cache  
                        .Into(dialogNetworkAnim);
                    }



                    dialogNetworkTitle = alertOffline.FindViewById<TextView>(Resource.Id.dialogNetworkTitle);
                    dialogNetworkTitle.Text = Titre;

                    dialogNetworkText = alertOffline.FindViewById<TextView>(Resource.Id.dialogNetworkText);
                    dialogNetworkText.Text = message;

                    dialogNetworkButton = alertOffline.FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.dialogNetworkButton);
                    dialogNetworkButton.Text = buttonTxt;
                    // Attached only while building the dialog, so the click handler is never added
                    // twice.
                    dialogNetworkButton.Click += DialogNetworkButton_Click;
                    dialogNetworkButtonAction = method;

                    this.dialogNetwork.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                    this.dialogNetwork.Window.SetWindowAnimations(Resource.Style.DialogAnimations);
                    this.dialogNetwork.Show();
                }
            }
        }

        private void DialogNetworkButton_Click(object sender, System.EventArgs e)
        {
            dialogNetworkButtonAction();
        }

        private void AlertNetworkDismiss()
        {
            if (this.dialogNetwork != null)
                this.dialogNetwork.Dismiss();
        }
    }
}
