// Stands in for Xamarin.Essentials: Platform.Init has nothing to set up; Browser.OpenAsync prints the URL as leaving the app.
using System;
using System.Drawing;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using AndroidStub;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }
    }

    public enum BrowserLaunchMode { SystemPreferred }

    public enum BrowserTitleMode { Show }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }
        public BrowserTitleMode TitleMode { get; set; }
        public Color PreferredToolbarColor { get; set; }
        public Color PreferredControlColor { get; set; }
    }

    public static class Browser
    {
        /// <summary>
        /// Ignores options, unlike Xamarin.Essentials, which applies their launch mode and colors.
        /// </summary>
        public static Task OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            Host.OpenOutside($"browser: {uri.AbsoluteUri}");
            return Task.CompletedTask;
        }
    }
}
