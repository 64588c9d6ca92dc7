// Stands in for Mono.Android's Android.Graphics, Android.Net, Android.Net.Wifi, Android.Provider and
// the namespaces that src/ only names in a using.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.Res;
using Android.Graphics.Drawables;
using AndroidStub;

namespace Android.Graphics
{
    public struct Color
    {
        /// <summary>
        /// The value is dropped, unlike Android's Color, so every Color here is the same and none
        /// keeps its channels.
        /// </summary>
        public Color(int argb) { }
        public static Color Transparent => new Color(0);
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode { SrcIn = 5 }
    }

    public class ImageDecoder : Java.Lang.Object
    {
        public class Source : Java.Lang.Object
        {
            internal string File;
        }

        public static Source CreateSource(Resources res, int resId) => new Source { File = Host.ResourceFile(resId) };

        /// <summary>A GIF decodes to an AnimatedImageDrawable, anything else to a bitmap.</summary>
        public static Drawable DecodeDrawable(Source src)
        {
            using var file = System.IO.File.OpenRead(src.File);
            var magic = new byte[4];
            file.ReadExactly(magic);
            // Only the first three bytes are checked and nothing is decoded. A file under four
            // bytes makes ReadExactly throw.
            return magic[0] == 'G' && magic[1] == 'I' && magic[2] == 'F' ? new AnimatedImageDrawable() : new BitmapDrawable();
        }
    }

    public class Movie : Java.Lang.Object { }
    public class Bitmap : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
    }

    public class BitmapDrawable : Drawable { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { }
    }

    public class AnimatedImageDrawable : Drawable
    {
        public const int RepeatInfinite = -1;
        public int RepeatCount { get; set; }
        public void Start() { }
    }
}

namespace Android.Graphics.Drawables.Shapes { public class Shape { } }

namespace Android.Net
{
    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public class Uri : Java.Lang.Object
    {
        readonly string value;
        Uri(string value) { this.value = value; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        /// <summary>
        /// The parts are joined as given, with no percent-encoding as Android's Uri applies:
        /// ("package", "a b", null) gives package:a b.
        /// </summary>
        public static Uri FromParts(string scheme, string ssp, string fragment) => new Uri(scheme + ":" + ssp + (fragment == null ? "" : "#" + fragment));
        public override string ToString() => value;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; internal set; }
        public ConnectivityType Type { get; internal set; }
    }

    /// <summary>Reports the stand-in's network setting.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Host.Network == "none" ? null
            : new NetworkInfo { IsConnected = true, Type = Host.Network == "mobile" ? ConnectivityType.Mobile : ConnectivityType.Wifi };
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo : Java.Lang.Object
    {
        public string SSID { get; internal set; }
        public int NetworkId { get; internal set; }
    }

    public class WifiConfiguration : Java.Lang.Object
    {
        public int NetworkId { get; internal set; }
        public string Ssid { get; internal set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        const int CurrentNetworkId = 1;
        bool Wifi => Host.Network == "wifi" || Host.Network == "unknown";

        public WifiInfo ConnectionInfo => new WifiInfo
        {
            SSID = Host.Network == "wifi" ? "\"" + Host.Ssid + "\"" : "<unknown ssid>",
            NetworkId = Wifi ? CurrentNetworkId : -1,
        };

        /// <summary>The saved networks: the current one and one other.</summary>
        public IList<WifiConfiguration> ConfiguredNetworks => new List<WifiConfiguration>
        {
            new WifiConfiguration { NetworkId = 0, Ssid = "\"Bureau\"" },
            new WifiConfiguration { NetworkId = CurrentNetworkId, Ssid = "\"" + Host.Ssid + "\"" },
        };

        /// <summary>
        /// The lock does nothing here, unlike Android, where holding it lets Wi-Fi receive
        /// multicast packets.
        /// </summary>
        public MulticastLock CreateMulticastLock(string tag) => new MulticastLock();

        public class MulticastLock : Java.Lang.Object
        {
            public void Acquire() { }
            public void Release() { }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        public static class Panel
        {
            public const string ActionWifi = "android.settings.panel.action.WIFI";
        }
    }
}

namespace Android.Runtime { public class JNIEnv { } }
namespace Android.Nfc { public class NfcAdapter { } }
namespace Android.Icu.Lang { public class UCharacter { } }
