/*
 * Holds the vibration and night-mode settings for the app. The constructor loads vibration from
 * the private "appConfig" preferences and derives night mode from the current theme state.
 * SaveData writes both values back.
 */
using Android;
using Android.Content;

namespace FreeboxTelecommande
{
    class Config
    {
        public bool NightMode { get; set; }
        public bool Vibration { get; set; }
        public Config(Context context)
        {
            GetData(context);
        }
        void GetData(Context context)
        {
            ISharedPreferences prefs = context.GetSharedPreferences("appConfig", FileCreationMode.Private);
            // When the key is absent, vibration defaults to on.
            if (prefs.Contains("vibration"))
            {
                Vibration = prefs.GetBoolean("vibration", true);
            }
            else
            {
                Vibration = true;
            }
            // On API 26 and later, night mode comes from AppCompatDelegate's default mode; older
            // versions read the night bits of the current UI configuration.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                switch (AndroidX.AppCompat.App.AppCompatDelegate.DefaultNightMode)
                {
                    // Unspecified counts as night mode here. Any mode not listed, such as
                    // follow-system, leaves NightMode at its initial false.
                    case AndroidX.AppCompat.App.AppCompatDelegate.ModeNightUnspecified:
                        NightMode = true;
                        break;
                    case AndroidX.AppCompat.App.AppCompatDelegate.ModeNightNo:
                        NightMode = false;
                        break;
                    case AndroidX.AppCompat.App.AppCompatDelegate.ModeNightYes:
                        NightMode = true;
                        break;
                }
            }
            else
            {
                // Masking with NightMask keeps only the night bits, so the other UI-mode flags
                // can't affect the match.
                switch (context.Resources.Configuration.UiMode & Android.Content.Res.UiMode.NightMask)
                {
                    case Android.Content.Res.UiMode.NightNo:
                        NightMode = false;
                        break;
                    case Android.Content.Res.UiMode.NightYes:
                        NightMode = true;
                        break;
                    case Android.Content.Res.UiMode.NightUndefined:
                        NightMode = false;
                        break;
                }
            }

        }
        /// <summary>
        /// Commit writes synchronously; both keys go into the same "appConfig" file that GetData
        /// reads.
        /// </summary>
        public void SaveData(Context context)
        {
            ISharedPreferences prefs = context.GetSharedPreferences("appConfig", FileCreationMode.Private);
            ISharedPreferencesEditor prefsEdit = prefs.Edit();
            prefsEdit.PutBoolean("vibration", Vibration);
            prefsEdit.PutBoolean("nightmode", NightMode);
            prefsEdit.Commit();
        }

    }
}
