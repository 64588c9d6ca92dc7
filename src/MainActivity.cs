/*
 * Drives a phone remote for a TV player on the local network. On launch, and on each resume while
 * no player is connected, it locates the server and scans two service names for players. It then
 * lets the user pick a player and, when needed, enter that player's remote code, and from then on
 * sends key codes from the on-screen buttons and the hardware volume keys. The selected player
 * index and code live in static fields that every command reads, and isConnected decides whether a
 * resume rescans or only rechecks ads. Saved-state callbacks carry the player list across activity
 * recreation as JSON strings, and a bottom sheet built once holds settings, store, sharing, mail
 * and subscription actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Nfc;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.Content.Res;
using AndroidX.Core.Content;
using Google.Android.Material.BottomSheet;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Zeroconf;
using Platform = Xamarin.Essentials.Platform;

namespace FreeboxTelecommande
{
    [Activity(Label = "@string/app_name", Theme = "@style/SplashScreen"
        , Icon = "@mipmap/ic_launcher", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Permissions checked by CheckPermissions on Android 6.0 and later. Only the network,
        /// Wi-Fi, multicast and location entries can make that check fail; Vibrate is listed here
        /// but is read again separately before each vibration.
        /// </summary>
        readonly string[] appPermissions =
        {
            Manifest.Permission.AccessNetworkState,
            Manifest.Permission.AccessWifiState,
            Manifest.Permission.Internet,
            Manifest.Permission.ChangeWifiMulticastState,
            Manifest.Permission.AccessCoarseLocation,
            Manifest.Permission.Vibrate
        };

        /// <summary>
        /// Two spellings of the same service name, scanned in this order by FreeboxPlayerSearchTask
        /// with a separate timeout each. Results from both scans go into the same player list, so a
        /// player seen under both can appear twice; FreeboxPlayerList removes those duplicates by
        /// deviceId.
        /// </summary>
        readonly string[] dnsServices =
        {
            "_hid._udp.local.",
            "_hid._udp",
        };

        //Layout
        private RelativeLayout mainLayout;

        //Connexion
        public bool connectionProcessEngaged;
        /// <summary>
        /// True only after FbxPlayerFinal. OnResume reads it to decide between a new search and an
        /// ad check, FreeboxSearchActivity clears it, and it is carried through the saved-state
        /// bundle.
        /// </summary>
        private bool isConnected;

        //Title
        private TextView freeboxName;

        //Navigation
        private ImageButton power;
        private ImageButton About;

        //Pavé chiffres
        private ImageButton button0;
        private ImageButton button1;
        private ImageButton button2;
        private ImageButton button3;
        private ImageButton button4;
        private ImageButton button5;
        private ImageButton button6;
        private ImageButton button7;
        private ImageButton button8;
        private ImageButton button9;

        //Volume
        private ImageButton buttonVolPlus;
        private ImageButton buttonBack;
        private ImageButton buttonUp;
        private ImageButton buttonSearch;

        //Chaînes
        private ImageButton buttonProgPlus;
        private ImageButton buttonVolText;
        private ImageButton buttonLeft;
        private ImageButton buttonOK;
        private ImageButton buttonRight;
        private ImageButton buttonProgText;
        private ImageButton buttonVolMoins;
        private ImageButton buttonMenu;
        private ImageButton buttonDown;
        private ImageButton buttonInfo;
        private ImageButton buttonProgMoins;
        private ImageButton buttonFree;

        //HDMI
        private ImageButton buttonReward;

        //Lecture
        private ImageButton buttonLecture;
        private ImageButton buttonPause;
        private ImageButton buttonForward;
        private ImageButton buttonRecord;
        private ImageButton buttonMute;

        //Class
        private Utils utils;
        private FreeboxClass freeboxClass;
        private ConnectivityNetwork connectivityNetwork;
        private Config configApp;
        private SubscriptionClass subscriptionClass;
        private NativeAds nativeAds;
        private InAppUpdate inAppUpdate;

        //Contexte
        private static Context context;
        /// <summary>
        /// Returns the application context stored by OnCreate, not the activity itself, so holding
        /// it in a static field does not keep a destroyed activity alive; it is null until the
        /// first OnCreate has run.
        /// </summary>
        public static Context MainActivityContext()
        {
            return context;
        }
        /// <summary>
        /// Follows window focus through OnWindowFocusChanged: true while this window has focus,
        /// false while a dialog, the bottom sheet or another window is in front of it.
        /// </summary>
        public static bool IsActivityClear
        {
            get; set;
        }

        //Param
        public static int fbxPlayerSelect = 0;
        /// <summary>
        /// Remote code sent with every command to the selected player; each new search resets it to
        /// empty, and FbxPlayerCode saves it against the player's name.
        /// </summary>
        public static string fbxPlayerCode = string.Empty;
        /// <summary>
        /// Result of the last subscription check made by ShowNativeAds; false until a check
        /// completes.
        /// </summary>
        private static bool isSubscribed = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The theme is replaced before base.OnCreate and SetContentView so the launch theme
            // from the Activity attribute no longer applies when the layout is inflated.
            SetTheme(Resource.Style.MainTheme);
            base.OnCreate(savedInstanceState);
            AppCompatDelegate.CompatVectorFromResourcesEnabled = true;
            SetContentView(Resource.Layout.activity_main);

            // Stored before CheckPermissions runs, because that method reads the static context
            // rather than this.
            context = ApplicationContext;

            // The returned task is not awaited here; the permission result that gates the search
            // is awaited again inside FreeboxSearchTask.
            CheckPermissions();
            Init();
            // Xamarin.Essentials needs Platform.Init with the current activity before its APIs are
            // used.
            Platform.Init(this, savedInstanceState);

            // Both flags start false on each creation; OnRestoreInstanceState runs after OnCreate
            // and may set isConnected back to true before OnResume reads it.
            connectionProcessEngaged = false;
            isConnected = false;
        }
        protected override void OnResume()
        {
            base.OnResume();

            // Registered on each resume and removed in OnPause, so there is exactly one
            // registration per visible period; Android throws when a receiver that is not
            // registered is unregistered.
            RegisterReceiver(connectivityNetwork, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));

            // Without a connected player, every resume starts a fresh search, which clears the
            // selected player and code. Because OnRestoreInstanceState runs before OnResume, a
            // restored connection skips this scan.
            if (!isConnected)
            {
                FreeboxSearchActivity();
                return;
            }

            // Only reached with a connected player; the subscription and ad decision is made again
            // on every resume.
            ShowNativeAds();
        }

        protected override void OnPause()
        {
            base.OnPause();

            UnregisterReceiver(connectivityNetwork);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // These keys must match the ones read in OnRestoreInstanceState; the ad timer is kept
            // so recreation does not restart its count.
            outState.PutBoolean("isConnected", isConnected);
            outState.PutInt("fbxPlayerSelect", fbxPlayerSelect);
            outState.PutString("fbxPlayerCode", fbxPlayerCode);
            outState.PutInt("adsTimer", nativeAds.adsTimer);

            // Players are saved as one JSON string per index under fbx0, fbx1 and so on, with the
            // count under fbxListCount. With two players the bundle gets fbxListCount = 2, fbx0
            // and fbx1. An empty list writes no count key, which tells the restore side to skip
            // the list.
            if (freeboxClass.freeboxPlayers.Any())
            {
                outState.PutInt("fbxListCount", freeboxClass.freeboxPlayers.Count);

                for (var i = 0; i < freeboxClass.freeboxPlayers.Count; i++)
                {
                    var jsonString = JsonConvert.SerializeObject(freeboxClass.freeboxPlayers[i]);

                    outState.PutString($"fbx{i}", jsonString);
                }
            }
        }
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);

            // Runs after OnCreate has built freeboxClass and nativeAds, so both exist here.
            // Missing keys read back as false, 0 or null.
            isConnected = savedInstanceState.GetBoolean("isConnected");
            fbxPlayerSelect = savedInstanceState.GetInt("fbxPlayerSelect");
            fbxPlayerCode = savedInstanceState.GetString("fbxPlayerCode");
            nativeAds.adsTimer = savedInstanceState.GetInt("adsTimer");

            // No count key means no players were saved, and the header keeps its placeholder text.
            if (savedInstanceState.ContainsKey("fbxListCount"))
            {
                var count = savedInstanceState.GetInt("fbxListCount");

                for (int i = 0; i < count; i++)
                {
                    var jsonString = savedInstanceState.GetString($"fbx{i}");
                    var freeboxPlayer = JsonConvert.DeserializeObject<FreeboxPlayer>(jsonString);

                    // Each player is appended to the empty list of the new FreeboxClass created in
                    // OnCreate, keeping the saved order, so the restored fbxPlayerSelect still
                    // points to the same player.
                    this.freeboxClass.freeboxPlayers.Add(freeboxPlayer);
                }

                // The restored index must fall inside the restored list; with fbxListCount = 2
                // only 0 or 1 can be looked up.
                freeboxName.Text = freeboxClass.freeboxPlayers[fbxPlayerSelect].name;
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // A dialog still showing when its activity is destroyed makes Android report a leaked
            // window, so the search dialog is closed first. Each link is checked for null because
            // OnDestroy can follow a start that failed early.
            if (utils != null && utils.dialogFbxSearch != null && utils.dialogFbxSearch.IsShowing)
            {
                utils.DialogFbxSearchDismiss();
            }

            if (subscriptionClass != null)
            {
                // Releases the billing connection opened by InitClass.
                subscriptionClass.BillingDestroy();
            }
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);

            IsActivityClear = hasFocus;
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // The hardware volume keys are sent to the player as short presses. Returning true
            // consumes the event, so the phone's own volume does not change; every other key falls
            // through to the base handling.
            if (keyCode == Keycode.VolumeDown)
            {
                PlayerCommandCode("vol_dec", false);

                return true;
            }

            if (keyCode == Keycode.VolumeUp)
            {
                PlayerCommandCode("vol_inc", false);

                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        private void Init()
        {
            // Builds the helper objects, then finds the views, sets their icons and attaches their
            // handlers.
            InitClass();
            InitAsset();
        }

        private void InitClass()
        {
            // Utils and NativeAds both receive this activity. The billing connection is opened at
            // once so later SubscriptionCheck calls from ShowNativeAds and the bottom sheet can
            // use it.
            utils = new Utils(this);
            freeboxClass = new FreeboxClass();
            connectivityNetwork = new ConnectivityNetwork();
            configApp = new Config(this);
            subscriptionClass = new SubscriptionClass(this);
            subscriptionClass.BillingConnection(this);
            nativeAds = new NativeAds(this, this);
            inAppUpdate = new InAppUpdate(this);
        }

        private void InitAsset()
        {
            mainLayout = FindViewById<RelativeLayout>(Resource.Id.main);
            // Placeholder header text, replaced by the player name in FbxPlayerFinal or
            // OnRestoreInstanceState.
            freeboxName = FindViewById<TextView>(Resource.Id.headerFreebox);
            freeboxName.Text = "Fbx";

            //Navigation
            power= FindViewById<ImageButton>(Resource.Id.power);
            // Every icon is loaded through AppCompatResources, which, together with
            // CompatVectorFromResourcesEnabled set in OnCreate, lets vector drawables load on
            // older Android versions.
            Drawable drawablePower = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.navigation_power);
            power.SetImageDrawable(drawablePower);
            About= FindViewById<ImageButton>(Resource.Id.about);
            Drawable drawableAbout = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.navigation_about);
            About.SetImageDrawable(drawableAbout);

            //Keypad
            button0 = FindViewById<ImageButton>(Resource.Id.button0);
            Drawable drawable0 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_0);
            button0.SetImageDrawable(drawable0);
            button1 = FindViewById<ImageButton>(Resource.Id.button1);
            Drawable drawable1 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_1);
            button1.SetImageDrawable(drawable1);
            button2 = FindViewById<ImageButton>(Resource.Id.button2);
            Drawable drawable2 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_2);
            button2.SetImageDrawable(drawable2);
            button3 = FindViewById<ImageButton>(Resource.Id.button3);
            Drawable drawable3 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_3);
            button3.SetImageDrawable(drawable3);
            button4 = FindViewById<ImageButton>(Resource.Id.button4);
            Drawable drawable4 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_4);
            button4.SetImageDrawable(drawable4);
            button5 = FindViewById<ImageButton>(Resource.Id.button5);
            Drawable drawable5 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_5);
            button5.SetImageDrawable(drawable5);
            button6 = FindViewById<ImageButton>(Resource.Id.button6);
            Drawable drawable6 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_6);
            button6.SetImageDrawable(drawable6);
            button7 = FindViewById<ImageButton>(Resource.Id.button7);
            Drawable drawable7 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_7);
            button7.SetImageDrawable(drawable7);
            button8 = FindViewById<ImageButton>(Resource.Id.button8);
            Drawable drawable8 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_8);
            button8.SetImageDrawable(drawable8);
            button9 = FindViewById<ImageButton>(Resource.Id.button9);
            Drawable drawable9 = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.keypad_9);
            button9.SetImageDrawable(drawable9);

            //Volume
            buttonVolPlus = FindViewById<ImageButton>(Resource.Id.buttonVolPlus);
            Drawable drawableVolPlus = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_plus);
            buttonVolPlus.SetImageDrawable(drawableVolPlus);
            buttonBack = FindViewById<ImageButton>(Resource.Id.buttonBack);
            Drawable drawableBack = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_back);
            buttonBack.SetImageDrawable(drawableBack);
            buttonUp = FindViewById<ImageButton>(Resource.Id.buttonUp);
            Drawable drawableUp = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_up);
            buttonUp.SetImageDrawable(drawableUp);
            buttonSearch = FindViewById<ImageButton>(Resource.Id.buttonSearch);
            Drawable drawableSearch = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_search);
            buttonSearch.SetImageDrawable(drawableSearch);

            //Channel
            buttonProgPlus = FindViewById<ImageButton>(Resource.Id.buttonProgPlus);
            // Channel plus and minus reuse the volume plus and minus icons.
            Drawable drawableProgPlus = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_plus);
            buttonProgPlus.SetImageDrawable(drawableProgPlus);
            buttonVolText = FindViewById<ImageButton>(Resource.Id.buttonVolText);
            Drawable drawableVolText = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_text);
            buttonVolText.SetImageDrawable(drawableVolText);
            buttonLeft = FindViewById<ImageButton>(Resource.Id.buttonLeft);
            Drawable drawableLeft = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_left);
            buttonLeft.SetImageDrawable(drawableLeft);
            buttonOK = FindViewById<ImageButton>(Resource.Id.buttonOK);
            Drawable drawableOK = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_ok);
            buttonOK.SetImageDrawable(drawableOK);
            buttonRight = FindViewById<ImageButton>(Resource.Id.buttonRight);
            Drawable drawableRight = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_right);
            buttonRight.SetImageDrawable(drawableRight);
            buttonProgText = FindViewById<ImageButton>(Resource.Id.buttonProgText);
            Drawable drawableProgText = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_prog);
            buttonProgText.SetImageDrawable(drawableProgText);
            buttonVolMoins = FindViewById<ImageButton>(Resource.Id.buttonVolMoins);
            Drawable drawableVolMoins = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_moins);
            buttonVolMoins.SetImageDrawable(drawableVolMoins);
            buttonMenu = FindViewById<ImageButton>(Resource.Id.buttonMenu);
            Drawable drawableMenu = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_menu);
            buttonMenu.SetImageDrawable(drawableMenu);
            buttonDown = FindViewById<ImageButton>(Resource.Id.buttonDown);
            Drawable drawableDown = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_down);
            buttonDown.SetImageDrawable(drawableDown);
            buttonInfo = FindViewById<ImageButton>(Resource.Id.buttonInfo);
            Drawable drawableInfo = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_info);
            buttonInfo.SetImageDrawable(drawableInfo);
            buttonProgMoins = FindViewById<ImageButton>(Resource.Id.buttonProgMoins);
            Drawable drawableProgMoins = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_moins);
            buttonProgMoins.SetImageDrawable(drawableProgMoins);
            buttonFree = FindViewById<ImageButton>(Resource.Id.buttonFree);
            Drawable drawableFree = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_free);
            buttonFree.SetImageDrawable(drawableFree);

            //HDMI
            buttonReward = FindViewById<ImageButton>(Resource.Id.buttonReward);
            Drawable drawableReward = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_reward);
            buttonReward.SetImageDrawable(drawableReward);

            //Lecture
            buttonLecture = FindViewById<ImageButton>(Resource.Id.buttonLecture);
            Drawable drawableLecture = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_lecture);
            buttonLecture.SetImageDrawable(drawableLecture);
            buttonPause = FindViewById<ImageButton>(Resource.Id.buttonPause);
            Drawable drawablePause = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_pause);
            buttonPause.SetImageDrawable(drawablePause);
            buttonForward = FindViewById<ImageButton>(Resource.Id.buttonForward);
            Drawable drawableForward = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_forward);
            buttonForward.SetImageDrawable(drawableForward);
            buttonRecord = FindViewById<ImageButton>(Resource.Id.buttonRecord);
            Drawable drawableRecord = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_record);
            buttonRecord.SetImageDrawable(drawableRecord);
            buttonMute = FindViewById<ImageButton>(Resource.Id.buttonMute);
            Drawable drawableMute = AppCompatResources.GetDrawable(ApplicationContext, Resource.Drawable.volume_mute);
            buttonMute.SetImageDrawable(drawableMute);

            //Event
            power.Click += Power_Click;
            power.LongClick += Power_LongClick;

            About.Click += About_Click;
            About.LongClick += About_LongClick;

            button0.Click += Button0_Click;
            button0.LongClick += Button0_LongClick;
            button1.Click += Button1_Click;
            button1.LongClick += Button1_LongClick;
            button2.Click += Button2_Click;
            button2.LongClick += Button2_LongClick;
            button3.Click += Button3_Click;
            button3.LongClick += Button3_LongClick;
            button4.Click += Button4_Click;
            button4.LongClick += Button4_LongClick;
            button5.Click += Button5_Click;
            button5.LongClick += Button5_LongClick;
            button6.Click += Button6_Click;
            button6.LongClick += Button6_LongClick;
            button7.Click += Button7_Click;
            button7.LongClick += Button7_LongClick;
            button8.Click += Button8_Click;
            button8.LongClick += Button8_LongClick;
            button9.Click += Button9_Click;
            button9.LongClick += Button9_LongClick;

            buttonVolPlus.Click += ButtonVolPlus_Click;
            buttonVolPlus.LongClick += ButtonVolPlus_LongClick;
            buttonBack.Click += ButtonBack_Click;
            buttonBack.LongClick += ButtonBack_LongClick;
            buttonUp.Click += ButtonUp_Click;
            buttonUp.LongClick += ButtonUp_LongClick;
            buttonSearch.Click += ButtonSearch_Click;
            buttonSearch.LongClick += ButtonSearch_LongClick;

            buttonProgPlus.Click += ButtonProgPlus_Click;
            buttonProgPlus.LongClick += ButtonProgPlus_LongClick;
            buttonLeft.Click += ButtonLeft_Click;
            buttonLeft.LongClick += ButtonLeft_LongClick;
            buttonOK.Click += ButtonOK_Click;
            buttonOK.LongClick += ButtonOK_LongClick;
            buttonRight.Click += ButtonRight_Click;
            buttonRight.LongClick += ButtonRight_LongClick;
            buttonVolMoins.Click += ButtonVolMoins_Click;
            buttonVolMoins.LongClick += ButtonVolMoins_LongClick;
            buttonMenu.Click += ButtonMenu_Click;
            buttonMenu.LongClick += ButtonMenu_LongClick;
            buttonDown.Click += ButtonDown_Click;
            buttonDown.LongClick += ButtonDown_LongClick;
            buttonInfo.Click += ButtonInfo_Click;
            buttonInfo.LongClick += ButtonInfo_LongClick;
            buttonProgMoins.Click += ButtonProgMoins_Click;
            buttonProgMoins.LongClick += ButtonProgMoins_LongClick;
            buttonFree.Click += ButtonFree_Click;
            buttonFree.LongClick += ButtonFree_LongClick;

            buttonReward.Click += ButtonReward_Click;
            buttonReward.LongClick += ButtonReward_LongClick;

            buttonLecture.Click += ButtonLecture_Click;
            buttonLecture.LongClick += ButtonLecture_LongClick;
            buttonPause.Click += ButtonPause_Click;
            buttonPause.LongClick += ButtonPause_LongClick;
            buttonForward.Click += ButtonForward_Click;
            buttonForward.LongClick += ButtonForward_LongClick;
            buttonRecord.Click += ButtonRecord_Click;
            buttonRecord.LongClick += ButtonRecord_LongClick;
            buttonMute.Click += ButtonMute_Click;
            buttonMute.LongClick += ButtonMute_LongClick;
        }

        /// <summary>
        /// Each handler below maps one view to one command string. Some view names differ from what
        /// they send, so go by the strings: Back sends "red", Search "blue", Menu "green", Info
        /// "yellow", Free "home" and Reward "bwd".
        /// </summary>
        private void ButtonForward_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("fwd", true);
        }

        private void ButtonForward_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("fwd", false);
        }

        private void ButtonPause_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("pause", true);
        }

        private void ButtonPause_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("pause", false);
        }

        private void ButtonLecture_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("play", true);
        }

        private void ButtonLecture_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("play", false);
        }

        private void ButtonReward_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("bwd", true);
        }

        private void ButtonReward_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("bwd", false);
        }

        private void ButtonMute_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("mute", true);
        }

        private void ButtonMute_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("mute", false);
        }

        private void ButtonRecord_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("rec", true);
        }

        private void ButtonRecord_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("rec", false);
        }

        private void ButtonFree_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("home", true);
        }

        private void ButtonFree_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("home", false);
        }

        private void ButtonProgMoins_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("prgm_dec", true);
        }

        private void ButtonProgMoins_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("prgm_dec", false);
        }

        private void ButtonInfo_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("yellow", true);
        }

        private void ButtonInfo_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("yellow", false);
        }

        private void ButtonDown_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("down", true);
        }

        private void ButtonDown_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("down", false);
        }

        private void ButtonMenu_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("green", true);
        }

        private void ButtonMenu_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("green", false);
        }

        private void ButtonVolMoins_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("vol_dec", true);
        }

        private void ButtonVolMoins_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("vol_dec", false);
        }

        private void ButtonRight_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("right", true);
        }

        private void ButtonRight_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("right", false);
        }

        private void ButtonOK_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("ok", true);
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("ok", false);
        }

        private void ButtonLeft_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("left", true);
        }

        private void ButtonLeft_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("left", false);
        }

        private void ButtonProgPlus_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("prgm_inc", true);
        }

        private void ButtonProgPlus_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("prgm_inc", false);
        }

        private void ButtonSearch_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("blue", true);
        }

        private void ButtonSearch_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("blue", false);
        }

        private void ButtonUp_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("up", true);
        }

        private void ButtonUp_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("up", false);
        }

        private void ButtonBack_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("red", true);
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("red", false);
        }

        private void ButtonVolPlus_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("vol_inc", true);
        }

        private void ButtonVolPlus_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("vol_inc", false);
        }

        private void Button9_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("9", true);
        }

        private void Button9_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("9", false);
        }

        private void Button8_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("8", true);
        }

        private void Button8_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("8", false);
        }

        private void Button7_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("7", true);
        }

        private void Button7_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("7", false);
        }

        private void Button6_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("6", true);
        }

        private void Button6_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("6", false);
        }

        private void Button5_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("5", true);
        }

        private void Button5_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("5", false);
        }

        private void Button4_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("4", true);
        }

        private void Button4_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("4", false);
        }

        private void Button3_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("3", true);
        }

        private void Button3_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("3", false);
        }

        private void Button2_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("2", true);
        }

        private void Button2_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("2", false);
        }

        private void Button1_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("1", true);
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("1", false);
        }

        private void Button0_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("0", true);
        }

        private void Button0_Click(object sender, EventArgs e)
        {
            PlayerCommandCode("0", false);
        }

        private void About_LongClick(object sender, View.LongClickEventArgs e)
        {

        }

        /// <summary>
        /// Opens the settings bottom sheet, which is built on the first call and reused afterwards.
        /// </summary>
        private void About_Click(object sender, EventArgs e)
        {
            BottomSheetDialog();
        }

        private void Power_Click(object sender, EventArgs e)
        {
            // Power is sent like any other key, so a failure leads to the same Reconnect snackbar.
            PlayerCommandCode("power", false);
        }

        private void Power_LongClick(object sender, View.LongClickEventArgs e)
        {
            PlayerCommandCode("power", true);
        }

        /// <summary>
        /// Returns false as soon as a network, Wi-Fi, multicast or location permission is found not
        /// granted; for example, a missing AccessWifiState ends the loop there. Vibrate has no case
        /// in the switch, so a missing Vibrate permission still gives true. Below Android 6.0
        /// permissions are granted at install, so the result is true, and any exception also gives
        /// true.
        /// </summary>
        private async Task<bool> CheckPermissions()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    var result = new List<string>();

                    foreach (var permission in appPermissions)
                    {
                        // Uses the static application context, so OnCreate must have set it before
                        // this runs.
                        if(ContextCompat.CheckSelfPermission(context, permission) != Permission.Granted)
                        {
                            switch (permission)
                            {
                                case Android.Manifest.Permission.Internet : return false;
                                case Android.Manifest.Permission.AccessNetworkState: return false;
                                case Android.Manifest.Permission.AccessWifiState: return false;
                                case Android.Manifest.Permission.ChangeWifiMulticastState: return false;
                                case Android.Manifest.Permission.AccessFineLocation: return false;
                                case Android.Manifest.Permission.AccessCoarseLocation: return false;
                            }
                        }
                    }

                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        private void ShowPermissionsSetting()
        {
            // Opens this app's page in the system settings through a package: URI built from
            // PackageName, where the user can grant the missing permissions. NoHistory keeps that
            // settings screen out of the back stack once the user leaves it.
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Android.Net.Uri.FromParts("package", PackageName, null));

            intent.AddFlags(ActivityFlags.NoHistory);
            StartActivity(intent);
            OverridePendingTransition(Resource.Animation.fab_slide_in_from_right, Resource.Animation.abc_fade_out);
        }

        /// <summary>
        /// Starting point of every connection attempt: OnResume, the retry buttons, the Reconnect
        /// snackbars and the sheet's bluetooth button all call it. It clears the connection flag,
        /// the selected index and code, and the stored search data before showing the progress
        /// dialog, so a retry never mixes old and new results. The search task is not awaited, so
        /// this returns at once.
        /// </summary>
        private void FreeboxSearchActivity()
        {
            isConnected = false;
            fbxPlayerSelect = 0;
            fbxPlayerCode = string.Empty;

            freeboxClass.FbxDataClear();
            utils.DialogFbxSearch(this, "Scan", "Recherche du Freebox server en cours...");
            FreeboxSearchTask();
        }
        /// <summary>
        /// Awaits the permission check and then the server search, turning each FbxState into
        /// dialog text and a retry button. Only Success goes on, to the player scan. Failed and
        /// ExceptionHttp also pass FbxSupportShow as the third action, offering the diagnostic
        /// mail; Timeout and Exception pass null.
        /// </summary>
        private async Task FreeboxSearchTask()
        {
            try
            {
                bool permissionsCheck = await CheckPermissions();

                if (permissionsCheck)
                {
                    // Recreated if missing, so the search always has an object to call.
                    if (freeboxClass == null)
                    {
                        freeboxClass = new FreeboxClass();
                    }

                    var response = await freeboxClass.FbxSearch();

                    switch (response)
                    {
                        case FreeboxClass.FbxState.Success: FreeboxPlayerSearchTask(); break;
                        
                        case FreeboxClass.FbxState.Failed: 
                            utils.DialogFbxSearchTextUpdate("Echec", "Il n'y a pas de Freebox server sur le réseau local.");
                            // Retry calls FreeboxSearchActivity, which resets everything and
                            // reopens the dialog before searching again.
                            utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, FbxSupportShow); 
                            break;
                        
                        case FreeboxClass.FbxState.Timeout:
                            utils.DialogFbxSearchTextUpdate("Temps écoulé", "Le scan a expiré. Veuillez recommencer, s'il vous plait.");
                            utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, null);
                            break;
                        
                        case FreeboxClass.FbxState.Exception:
                            utils.DialogFbxSearchTextUpdate("Erreur", "Une erreur inconnue est survenue.");
                            utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, null);
                            break;
                        
                        case FreeboxClass.FbxState.ExceptionHttp:
                            utils.DialogFbxSearchTextUpdate("Echec", "Le freebox server n'a pas pu être trouvé.");
                            utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, FbxSupportShow);
                            break;

                    }
                }
                else
                {
                    // With permissions denied, the dialog's button leads to ShowPermissionsSetting
                    // instead of a retry.
                    utils.DialogFbxSearchTextUpdate("Permissions", "Pour utiliser les fonctionnalités de l'application, les permissions doivent être activées.\n\nCliquez sur paramètres de l'application > autorisations");
                    utils.DialogFbxSearchButtonAction("Réglages", ShowPermissionsSetting, null);
                }
            }
            catch (Exception)
            {
                // Any exception from the permission check or the server search ends here with a
                // retry button.
                utils.DialogFbxSearchTextUpdate("Erreur", "Une erreur inconnue est survenue.");
                utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, null);
            }
        }
        /// <summary>
        /// Scans for players only while the dialog's button row is hidden; if a button is already
        /// showing, the method does nothing. Each service name is scanned for 700 ms in turn, so at
        /// least about 1.4 s pass before the list is read. A null or empty list ends in a failure
        /// message with retry and support actions; otherwise the selection list is shown.
        /// </summary>
        private async Task FreeboxPlayerSearchTask()
        {
            try
            {
                if (utils.dialogSearchLayoutButton.Visibility == ViewStates.Gone)
                {
                    utils.DialogFbxSearchTextUpdate("Scan", "Recherche du player sur le réseau local...");

                    foreach (var zeroconfDomain in dnsServices)
                    {
                        await freeboxClass.FbxPlayerSearch(this , zeroconfDomain, TimeSpan.FromMilliseconds(700));
                    }

                    if (freeboxClass.freeboxPlayers == null || freeboxClass.freeboxPlayers.Count == 0)
                    {
                        utils.DialogFbxSearchTextUpdate("Echec", "Il n'y a pas de Freebox player sur le réseau local.");
                        // Hides any list left over from an earlier attempt before the failure
                        // buttons appear.
                        utils.DialogFbxSearchListDismiss();

                        utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, FbxSupportShow);

                        return;
                    }

                    FreeboxPlayerList();

                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception's type name is added to the message after a fixed tag.
                utils.DialogFbxSearchTextUpdate("Erreur", "Une erreur inconnue est survenue. (A2:" + ex.GetType().Name + ")");
                utils.DialogFbxSearchButtonAction("Recommencer", FreeboxSearchActivity, null);
            }
        }

        /// <summary>
        /// Builds the names offered to the user, keeping only the first player seen for each
        /// deviceId. With players [A (id1), A (id1), B (id2)] the list becomes [A, B]. The same
        /// hidden-button guard as the scan applies, and FbxPlayerUserSelection is passed as the
        /// callback for a pick.
        /// </summary>
        private void FreeboxPlayerList()
        {
            if (utils.dialogSearchLayoutButton.Visibility == ViewStates.Gone)
            {
                utils.DialogFbxSearchTextUpdate("Sélection", "Veuillez sélectionner le player à contrôler");
                List<string> deviceIds = new List<string>();
                List<string> playerNames = new List<string>();

                foreach (var freeboxPlayer in freeboxClass.freeboxPlayers)
                {
                    if (!deviceIds.Contains(freeboxPlayer.deviceId))
                    {
                        deviceIds.Add(freeboxPlayer.deviceId);
                        playerNames.Add(freeboxPlayer.name);
                    }
                }

                // The list and its callback are shown inside the search dialog.
                utils.DialogFbxSearchListItem(FbxPlayerUserSelection, this, playerNames);
            }
        }
        /// <summary>
        /// Runs after a pick. It closes the list and asks freeboxClass whether a code is already
        /// saved for the player at fbxPlayerSelect; true goes straight to FbxPlayerFinal, otherwise
        /// the user is asked for the code and FbxPlayerCode runs when it is entered.
        /// </summary>
        public void FbxPlayerUserSelection()
        {
            utils.DialogFbxSearchListDismiss();

            var check = freeboxClass.CheckPlayerSave(this, fbxPlayerSelect);

            if (check)
            {
                FbxPlayerFinal();
            }
            else
            {
                utils.DialogFbxSearchTextUpdate("Sélection", "Veuillez saisir le code de la télécommande du player");
                utils.DialogFbxSearchCode(FbxPlayerCode);
            }
        }

        /// <summary>
        /// Saves fbxPlayerCode under the selected player's name, so a later CheckPlayerSave for
        /// that player can skip the prompt, then completes the connection. fbxPlayerCode must
        /// already hold the entered code.
        /// </summary>
        public void FbxPlayerCode()
        {
            utils.DialogFbxSearchCodeDismiss();
            freeboxClass.PlayerCodeSave(this, freeboxClass.freeboxPlayers[fbxPlayerSelect].name, fbxPlayerCode);
            FbxPlayerFinal();
        }

        /// <summary>
        /// Last step of a connection. The dialog stays open with a Continue button that closes it
        /// and starts the ad check. Setting isConnected to true stops the next OnResume from
        /// searching again.
        /// </summary>
        public void FbxPlayerFinal()
        {
            utils.DialogFbxSearchTextUpdate("Succès", "Vous pouvez désormais contrôler le player de votre freebox.");
            utils.DialogFbxSearchButtonAction("Continuer", () => { utils.DialogFbxSearchDismiss(); ShowNativeAds(); }, null);

            // The header shows the name of the player that commands now go to.
            freeboxName.Text = freeboxClass.freeboxPlayers[fbxPlayerSelect].name;

            isConnected = true;
        }

        /// <summary>
        /// Starts the async send without awaiting it, so click and key handlers return at once;
        /// results and errors are handled inside the task.
        /// </summary>
        private void PlayerCommandCode(string buttonCode, bool longClick)
        {
            PlayerCommandCodeTask(buttonCode, longClick);
        }

        /// <summary>
        /// Sends the key to the player selected by the static index, with the static code and the
        /// long-press flag. A valid answer gives haptic feedback. Wrong code, timeout, connection
        /// failure and unknown errors each show a snackbar whose Reconnect action restarts the
        /// whole search, and exceptions show the same snackbar with the exception type name.
        /// </summary>
        private async Task PlayerCommandCodeTask(string buttonCode, bool longClick)
        {
            try
            {
                var response = await freeboxClass.FbxCommandCode(fbxPlayerSelect, fbxPlayerCode, buttonCode, longClick);

                switch (response)
                {
                    case FreeboxClass.PlayerCommandResponse.Valide: ButtonVibration(); break;

                    case FreeboxClass.PlayerCommandResponse.Code_False:
                        utils.SnackBarAction(mainLayout, "Le code entré n'est pas bon", "Reconnecter", FreeboxSearchActivity);
                        break;

                    case FreeboxClass.PlayerCommandResponse.TimeOut:
                        utils.SnackBarAction(mainLayout, "La connexion a expiré", "Reconnecter", FreeboxSearchActivity);
                        break;

                    case FreeboxClass.PlayerCommandResponse.ConnectFailure:
                        utils.SnackBarAction(mainLayout, "Le connextion a échoué", "Reconnecter", FreeboxSearchActivity);
                        break;

                    case FreeboxClass.PlayerCommandResponse.Unknown:
                        utils.SnackBarAction(mainLayout, "Une erreur est survenue", "Reconnecter", FreeboxSearchActivity);
                        break;
                }
            }
            catch (Exception ex)
            {
                utils.SnackBarAction(mainLayout, "Une erreur est survenue. (A3:" + ex.GetType().Name + ")", "Reconnecter", FreeboxSearchActivity);
            }
        }

        private void FbxSupportShow()
        {
            // The support alert calls FbxSupportLoading when the user agrees.
            utils.AlertSupport(this, FbxSupportLoading);
        }

        private void FbxSupportLoading()
        {
            // The toast covers the time the player scan in FbxSupportTask takes; that task is not
            // awaited.
            utils.ToastText(this, "Préparation du diagnostique...", false);

            FbxSupportTask();
        }
        /// <summary>
        /// Scans for the main player again, then builds a diagnostic text from the server search
        /// result, that player and the number of players found, and opens an email chooser.
        /// ACTION_SENDTO with a mailto: URI limits the choice to email apps. Any failure, including
        /// no app able to take the intent, shows a toast with the exception's short and full type
        /// names.
        /// </summary>
        private async Task FbxSupportTask()
        {
            try
            {
                var mainPlayer = await freeboxClass.FbxPlayerScan(this);

                var message = "Informations de diagnostiques // Ces données sont confidentielles et ne seront partagées avec personnes." + "\n" + "" + "\n" + "Server:" + freeboxClass.fbxSearchResult + "\n" + "" + "\n" + "Player:" + mainPlayer + "\n" + "" + "\n" + $"player liste:{freeboxClass.freeboxPlayers.Count}";

                //Email
                var address = new string[] { "support@remote-app.example" };
                var emailIntent = new Intent(Intent.ActionSendto);
                emailIntent.SetData(Android.Net.Uri.Parse("mailto:"));
                emailIntent.PutExtra(Intent.ExtraEmail, address);
                // The subject carries the device maker, model and SDK level, so these reach
                // support without the user typing them.
                emailIntent.PutExtra(Intent.ExtraSubject, $"Erreurs - {Build.Manufacturer} {Build.Model} OS:{Build.VERSION.SdkInt}");
                emailIntent.PutExtra(Intent.ExtraText, "Bonjour, quel est votre problème?\n-----> Indiquez votre problème ici\n\nQuel est le modèle de votre Freebox Player?(Revolution/Delta/Pop/ect...)\n-----> Indiquez votre réponse ici\n\n" + message);
                StartActivity(Intent.CreateChooser(emailIntent, "Demande d'assistance"));
            }
            catch (Exception ex)
            {
                utils.ToastText(this, "Une erreur est survenue lors de la génération du diagnostique " + ex.GetType().Name + " // " + ex.GetType().FullName, false);
            }
        }

        /// <summary>
        /// Gives 30 ms of feedback after a valid command, only when vibration is on in the config
        /// and the Vibrate permission is granted. From Android 8.0 a one-shot effect with amplitude
        /// 1 is used, the weakest level in the valid 1 to 255 range; older versions use the
        /// duration-only call.
        /// </summary>
        private void ButtonVibration()
        {
            if (configApp != null)
            {
                if (configApp.Vibration && ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Vibrate) == Permission.Granted)
                {
                    var vibrator = GetSystemService(Context.VibratorService) as Vibrator;

                    if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                    {
                        vibrator.Vibrate(30);
                    }
                    else
                    {
                        vibrator.Vibrate(VibrationEffect.CreateOneShot(30, 1));
                    }
                }
            }
        }

        /// <summary>
        /// Read-only view of the last stored subscription result, readable without an instance.
        /// </summary>
        public static bool IsUserSubscribed => isSubscribed;

        /// <summary>
        /// Checks the subscription on every call, stores the result in the static flag and loads a
        /// native ad only when the user is not subscribed. If either helper is not built yet,
        /// nothing is checked and the flag keeps its previous value.
        /// </summary>
        async public Task ShowNativeAds()
        {
            if (nativeAds != null && subscriptionClass != null)
            {
                var subsCheck = await subscriptionClass.SubscriptionCheck();
                isSubscribed = subsCheck;

                if (!isSubscribed)
                {
                    nativeAds.LoadNativeAd(this, this);
                }
            }
        }

        /// <summary>
        /// The sheet is built on the first BottomSheetDialog call and kept; subscriptionButton is
        /// kept with it so its label can be refreshed when the sheet is opened again.
        /// </summary>
        private BottomSheetDialog bottomSheetDialog;
        private AppCompatButton subscriptionButton;

        /// <summary>
        /// Applies the saved night setting to the whole app and recreates the activity so the new
        /// theme takes effect. Both branches set ModeNightYes or ModeNightNo from
        /// configApp.NightMode and then recreate; it is reached from the sheet's night switch,
        /// which is only shown below Android 10.
        /// </summary>
        public void NightMode()
        {
            if (configApp != null)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                {
                    if (configApp.NightMode)
                    {
                        AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightYes;
                    }
                    else
                    {
                        AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
                    }

                    Recreate();
                }
                else
                {
                    int nightMode = 0;

                    if (configApp.NightMode)
                    {
                        nightMode = AppCompatDelegate.ModeNightYes;
                    }
                    else
                    {
                        nightMode = AppCompatDelegate.ModeNightNo;
                    }

                    AppCompatDelegate.DefaultNightMode = nightMode;
                    Recreate();
                }
            }
        }

        /// <summary>
        /// Builds the sheet only on the first call; its views and handlers stay in
        /// bottomSheetDialog, so later calls only refresh the subscription label and show it again.
        /// A change to the sheet's views or handlers therefore takes effect only for a new activity
        /// instance.
        /// </summary>
        public void BottomSheetDialog()
        {
            if (bottomSheetDialog == null)
            {
                bottomSheetDialog = new BottomSheetDialog(this);
                var view = LayoutInflater.Inflate(Resource.Layout.bottom_sheet_about, null);

                //Vibration
                SwitchCompat vibrationSwitch = view.FindViewById<SwitchCompat>(Resource.Id.switch_vibration);
                // The switch starts from the saved config, and every toggle saves at once.
                vibrationSwitch.Checked = configApp.Vibration;
                vibrationSwitch.CheckedChange += delegate
                {
                    configApp.Vibration = vibrationSwitch.Checked;
                    configApp.SaveData(this);
                };

                //Dark Mode
                if (Build.VERSION.SdkInt < BuildVersionCodes.Q)
                {
                    var loadNightMode = view.FindViewById<LinearLayout>(Resource.Id.loadNightMode);
                    loadNightMode.Visibility = ViewStates.Visible;

                    SwitchCompat nightModeSwitch = view.FindViewById<SwitchCompat>(Resource.Id.switch_nightMode);
                    nightModeSwitch.Checked = configApp.NightMode;
                    nightModeSwitch.CheckedChange += delegate
                    {
                        configApp.NightMode = nightModeSwitch.Checked;
                        configApp.SaveData(this);
                        bottomSheetDialog.Dismiss();
                        NightMode();
                    };
                }

                //Bluetooth
                var bluetoothButton = view.FindViewById<AppCompatButton>(Resource.Id.button_bluetooth);
                // Closes the sheet and starts a new search, dropping the current player.
                bluetoothButton.Click += delegate
                {
                    bottomSheetDialog.Dismiss();
                    FreeboxSearchActivity();
                };

                //Remote
                var remoteButton = view.FindViewById<AppCompatButton>(Resource.Id.button_remote);
                remoteButton.Click += delegate
                {
                    bottomSheetDialog.Dismiss();
                    var intent = new Intent(this, typeof(PlayerManager));
                    // ClearTop with NewTask brings an existing player manager screen forward
                    // instead of stacking a second one.
                    intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                    StartActivity(intent);
                    OverridePendingTransition(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out);
                };

                //Upgrade
                var upgradeButton = view.FindViewById<AppCompatButton>(Resource.Id.button_upgrade);
                // The update check is not awaited; it closes this sheet itself if an update is
                // found.
                upgradeButton.Click += delegate {
                    CheckAppVersion();
                };

                //Subscription
                var loadSubscription = view.FindViewById<LinearLayout>(Resource.Id.loadSubscribe);
                // The subscription row stays hidden unless the installer package name contains
                // com.android.vending, the Play Store package; installs with no installer read as
                // "null" through AppStoreName and keep it hidden.
                loadSubscription.Visibility = ViewStates.Gone;
                subscriptionButton = view.FindViewById<AppCompatButton>(Resource.Id.button_subscription);

                //Prevent it in Huawei AppGallery
                if (AppStoreName.Contains("com.android.vending"))
                {
                    loadSubscription.Visibility = ViewStates.Visible;
                    // The label is filled in asynchronously and shows "..." until the check
                    // answers.
                    ButtonSubscriptionText(subscriptionButton);
                    subscriptionButton.Click += delegate
                    {
                        bottomSheetDialog.Dismiss();
                        var intent = new Intent(this, typeof(SubscriptionActivity));
                        // ClearTask with NewTask clears the current task, so the subscription
                        // screen starts as the only activity in it.
                        intent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                        StartActivity(intent);
                        OverridePendingTransition(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out);
                    };
                }

                //Share
                var shareButton = view.FindViewById<AppCompatButton>(Resource.Id.button_share);
                shareButton.Click += delegate
                {
                    try
                    {
                        // The sheet is collapsed rather than dismissed, so it is still there after
                        // the share chooser closes.
                        bottomSheetDialog.Behavior.State = BottomSheetBehavior.StateCollapsed;

                        var intent = new Intent(Intent.ActionSend);
                        intent.SetType("text/plain");
                        intent.PutExtra(Intent.ExtraText, "https://remote-app.example/");
                        StartActivity(Intent.CreateChooser(intent, "Partage de l'app"));
                    }
                    catch (Exception ex)
                    {
                        // Any failure to start the share chooser is reported in a long toast with
                        // the exception type.
                        utils.ToastText(this, "Une erreur est survenue lors du partage. (A6:" + ex.GetType().Name + ")", true);
                    }

                };

                //Mail
                var mailButton = view.FindViewById<AppCompatButton>(Resource.Id.button_mail);
                mailButton.Click += delegate
                {
                    try
                    {
                        // Same mailto: chooser as the diagnostic mail, with a comment subject and
                        // no diagnostic data.
                        var address = new string[] { "support@remote-app.example" };
                        var emailIntent = new Intent(Intent.ActionSendto);
                        emailIntent.SetData(Android.Net.Uri.Parse("mailto:"));
                        emailIntent.PutExtra(Intent.ExtraEmail, address);
                        emailIntent.PutExtra(Intent.ExtraSubject, $"Commentaires - {Build.Manufacturer} {Build.Model} OS:{Build.VERSION.SdkInt}");
                        emailIntent.PutExtra(Intent.ExtraText, "Vous avez un commentaire ou un bug? Ils nous intéressent, mais veuillez ne pas partager d'informations sensibles.");
                        StartActivity(Intent.CreateChooser(emailIntent, "Envoi d'un commentaire"));
                    }
                    catch (Exception ex)
                    {
                        utils.ToastText(this, "Le client mail n'est pas disponible (A7:" + ex.GetType().Name + ")", true);
                    }
                };

                //Rate the app
                var rateButton = view.FindViewById<AppCompatButton>(Resource.Id.button_rate);
                rateButton.Click += delegate
                {
                    // The sheet is closed before the store page opens.
                    bottomSheetDialog.Dismiss();
                    AppReview();
                };

                //Developer card
                var cardButton = view.FindViewById<AppCompatButton>(Resource.Id.button_card);
                cardButton.Click += delegate
                {
                    // Opens a store page in a browser through the Utils helper.
                    utils.OpenBrowser("https://play.google.com/store/apps/developer?id=Example+Studio&hl=fr", this);
                };

                //Privacy Policy
                var buttonPrivacy = view.FindViewById<AppCompatButton>(Resource.Id.button_privacy);
                buttonPrivacy.Click += delegate
                {
                    try
                    {
                        utils.OpenBrowser("https://remote-app.example/privacy", this);
                    }
                    catch (Exception ex)
                    {
                        utils.ToastText(this, "Impossible d'ouvrir la page internet (A8:" + ex.GetType().Name + ")", true);
                    }
                };

                // Every handler is attached before the view is set, so no control in the sheet is
                // live without one.
                bottomSheetDialog.SetContentView(view);

                // The expanded state is set before Show so the whole sheet opens at once instead
                // of stopping halfway.
                bottomSheetDialog.Behavior.State = BottomSheetBehavior.StateExpanded;
                bottomSheetDialog.Show();
            }
            else
            {
                // Reopening only refreshes the label; when the subscription row was hidden at
                // build time the refresh still runs on its hidden button.
                ButtonSubscriptionText(subscriptionButton);
                bottomSheetDialog.Show();
            }
        }

        /// <summary>
        /// Shows "..." while the subscription check runs, then the manage label for subscribers and
        /// the remove-ads label for others. If the check throws, the manage label is shown. A null
        /// button is left unchanged.
        /// </summary>
        private async Task ButtonSubscriptionText(AppCompatButton button)
        {
            try
            {
                if (button != null)
                {
                    button.Text = "...";
                    bool premiumMember = await subscriptionClass.SubscriptionCheck();

                    if (premiumMember) button.Text = "Gestion de l'abonnement";
                    else button.Text = "Retirer la publicité";
                }
            }
            catch (Exception)
            {
                if (button != null)
                {
                    button.Text = "Gestion de l'abonnement";
                }
            }
        }

        /// <summary>
        /// Asks whether an update is available. If one is, an open sheet is closed first and given
        /// 500 ms before a snackbar with a download action appears on the main layout; if not, a
        /// toast says the app is up to date. Exceptions end the method without any message.
        /// </summary>
        private async Task CheckAppVersion()
        {
            try
            {
                bool appVersionUp = await inAppUpdate.InAppUpdateAvailable();

                if (appVersionUp)
                {
                    if (bottomSheetDialog != null && bottomSheetDialog.IsShowing)
                    {
                        bottomSheetDialog.Dismiss();

                        // The pause lets the sheet's dismissal finish before the snackbar is shown
                        // on the layout behind it.
                        await Task.Delay(500);
                    }

                    utils.SnackBarAction(mainLayout, "Une nouvelle version est disponible", "Télécharger", inAppUpdate.UpgradeDownload);
                }
                else
                {
                    utils.ToastText(this, "Vous êtes à jour.", true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a store review page chosen by installer: the Amazon review link when the installer
        /// package name contains "amazon", the Play listing in every other case, including installs
        /// with no installer. A failure to start the view intent, such as no app able to open the
        /// link, shows a toast.
        /// </summary>
        public void AppReview()
        {
            try
            {
                string marketLink;

                if (AppStoreName.Contains("amazon"))
                {
                    marketLink = "https://www.amazon.fr/product-reviews/B07KFM3B6H";
                }
                else
                {
                    marketLink = "https://play.google.com/store/apps/details?id=com.example.remotecontrol";
                }

                var intent = new Intent(Intent.ActionView);
                intent.SetData(Android.Net.Uri.Parse(marketLink));
                StartActivity(intent);

            }
            catch (Exception ex)
            {
                utils.ToastText(this, "Impossible d'accéder aux avis pour le moment (A4:" + ex.GetType().Name + ")", true);
            }
        }

        /// <summary>
        /// Installer package name of this app, or the literal "null" when Android reports none, for
        /// example for an install made outside a store. The fallback lets callers use Contains
        /// without a null check.
        /// </summary>
        private string AppStoreName
        {
            get
            {
                return PackageManager.GetInstallerPackageName(PackageName) ?? "null";
            }
        }
    }
}
