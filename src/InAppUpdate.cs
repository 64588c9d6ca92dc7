/*
 * Checks for a newer app version and sends the user to the right store page. InAppUpdateAvailable
 * downloads a JSON version number and compares it with the installed version code from
 * CurrentVersionCode. UpgradeDownload picks the store page from the installer package name and
 * opens it through Utils.
 */
using Android.Content;
using Android.Content.PM;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FreeboxTelecommande
{
    class InAppUpdate
    {
        Context context;
        Utils utils;
        readonly string appversionUrl = "https://content.example/repo/main/XamarinAndroid/FbxTelecommande/fbxtelecommande_appversion.json";
        readonly string amazonAppStore = "https://www.amazon.fr/dp/B07KFM3B6H/";
        readonly string playStore = "https://play.google.com/store/apps/details?id=com.example.FreeboxTelecommande";
        public InAppUpdate(Context _context)
        {
            this.context = _context;
            this.utils = new Utils(_context);
        }

        /// <summary>
        /// Returns true only when the fetched number differs from the installed one, higher or
        /// lower. A null context yields version 0 and thus false, and network or JSON errors are
        /// logged and also give false.
        /// </summary>
        public async Task<bool> InAppUpdateAvailable()
        {
            try
            {
                using HttpClient httpClient = new();
                var result = await httpClient.GetFromJsonAsync<AppVersion>(appversionUrl);
                int old_version = CurrentVersionCode();
                if (result != null && old_version != 0 && result.app_version != old_version)
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("InAppUpdate InAppUpdateAvailable exception:" + e.Message);
                return false;
            }
        }
        public int CurrentVersionCode()
        {
            if (context != null)
            {
                var myversion = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                // From API 28 the 64-bit LongVersionCode is read and narrowed to int; earlier
                // versions only have the int VersionCode.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
                {
                    return (int)myversion.LongVersionCode;
                }
                else
                {
                    return myversion.VersionCode;
                }
            }
            return 0;
        }
        public void UpgradeDownload()
        {
            // The installer name is null for sideloaded installs, and that case falls through to
            // the Play Store link.
            string installSource = context.PackageManager.GetInstallerPackageName(context.PackageName);

            // Any installer name containing "amazon" selects the amazonAppStore page.
            if (installSource != null && installSource.Contains("amazon"))
            {
                utils.OpenBrowser(amazonAppStore, context);
            }
            else
            {
                utils.OpenBrowser(playStore, context);
            }
        }
    }
    /// <summary>
    /// Deserialized from the version JSON; app_version must match the JSON key.
    /// </summary>
    public class AppVersion
    {
        public int app_version { get; set; }
    }
}
