// Stands in for Mono.Android's Android.App, Android.Content, Android.Content.PM, Android.Content.Res and Android.OS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using AndroidStub;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string Internet = "android.permission.INTERNET";
            public const string ChangeWifiMulticastState = "android.permission.CHANGE_WIFI_MULTICAST_STATE";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Vibrate = "android.permission.VIBRATE";
        }
    }

    /// <summary>Framework resource ids.</summary>
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
            public const int Message = 0x0102000b;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Application : Context { }

    public class Activity : Context
    {
        internal bool Resumed, Stopped, Destroyed, HasFocus;
        internal readonly ViewGroup ContentFrame;

        public Activity()
        {
            ContentFrame = new Android.Widget.FrameLayout(this) { Id = Android.Resource.Id.Content };
        }

        public Intent Intent { get; set; }
        public override Context ApplicationContext => Host.Application;
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        internal void Create(Bundle state) => OnCreate(state);
        internal void Restore(Bundle state) => OnRestoreInstanceState(state);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void SaveState(Bundle state) => OnSaveInstanceState(state);
        internal void Stop() => OnStop();
        internal void Destroy() => OnDestroy();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;

        [Obsolete]
        public virtual void OnBackPressed() => Finish();

        /// <summary>
        /// Only resolves the resource id through Host.ResourceName and discards the result, so no
        /// theme is applied, unlike Android, where the activity's theme changes.
        /// </summary>
        public void SetTheme(int resId) => Host.ResourceName(resId);

        public void SetContentView(int layoutResID)
        {
            ContentFrame.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, ContentFrame, true);
        }

        public T FindViewById<T>(int id) where T : View => ContentFrame.FindViewById<T>(id);
        public void RunOnUiThread(Action action) { if (Host.OnUiThread) action(); else Host.Post(action); }
        public void Finish() => Host.Finish(this);
        public void Recreate() => Host.Recreate(this);

        public void OverridePendingTransition(int enterAnim, int exitAnim)
        {
            Host.ResourceName(enterAnim);
            Host.ResourceName(exitAnim);
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        IDialogInterfaceOnCancelListener cancelListener;
        IDialogInterfaceOnDismissListener dismissListener;

        public Dialog(Context context) { Context = context; Window = new Window(); }
        public Dialog(Context context, int themeResId) : this(context) { Host.ResourceName(themeResId); }

        public Context Context { get; }
        public Window Window { get; }
        public bool IsShowing { get; private set; }
        internal View Content { get; set; }
        internal bool Cancelable = true;
        internal Activity Owner => Context as Activity ?? Host.Top as Activity;

        public virtual void SetContentView(View view) => Content = view;
        public void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// The flag is ignored in this stub, unlike Android, where it decides whether touching
        /// outside the dialog cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => cancelListener = listener;
        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => dismissListener = listener;

        public void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
            Host.Dialogs.Add(this);
            Host.UpdateFocus();
        }

        public void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Host.Dialogs.Remove(this);
            dismissListener?.OnDismiss(this);
            Host.UpdateFocus();
        }

        public void Cancel()
        {
            if (!IsShowing) return;
            cancelListener?.OnCancel(this);
            Dismiss();
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NoHistory = 0x40000000, NewTask = 0x10000000, ClearTop = 0x04000000, ReorderToFront = 0x00020000, ClearTask = 0x00008000 }

    public enum FileCreationMode { Private = 0 }

    public interface IDialogInterface { void Dismiss(); void Cancel(); }
    public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface dialog); }
    public interface IDialogInterfaceOnDismissListener { void OnDismiss(IDialogInterface dialog); }

    public class Context : Java.Lang.Object
    {
        public const string VibratorService = "vibrator";
        public const string WifiService = "wifi";
        public const string ConnectivityService = "connectivity";

        public virtual Context ApplicationContext => Host.Application;
        public string PackageName => Host.PackageName;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Resources Resources { get; } = new Resources();

        /// <summary>
        /// Each call builds a new service object in this stub, unlike Android, where the same
        /// system service instance is returned.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            VibratorService => new Vibrator(),
            WifiService => new Android.Net.Wifi.WifiManager(),
            ConnectivityService => new Android.Net.ConnectivityManager(),
            _ => null,
        };

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);
        public virtual void StartActivity(Intent intent) => Host.StartActivity(intent);
        /// <summary>
        /// Always returns null in this stub, unlike Android, which returns the current sticky
        /// broadcast matching the filter.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Host.Register(this, receiver, filter); return null; }
        public void UnregisterReceiver(BroadcastReceiver receiver) => Host.Unregister(receiver);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Actions.Add(action); }
        internal List<string> Actions { get; } = new List<string>();
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        string type, chooserTitle;
        Intent target;

        public Intent(Context context, Type type) { ComponentType = type; }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public ActivityFlags Flags { get; private set; }
        internal Type ComponentType { get; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string mimeType) { type = mimeType; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string[] value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent("android.intent.action.CHOOSER") { target = target, chooserTitle = title };

        internal string Describe()
        {
            if (target != null) return $"chooser \"{chooserTitle}\": " + target.Describe();
            var parts = new List<string> { "intent: " + Action };
            if (Data != null) parts.Add("data=" + Data);
            if (type != null) parts.Add("type=" + type);
            foreach (var e in extras) parts.Add(e.Key.Replace("android.intent.extra.", "") + "=" + (e.Value is string[] a ? string.Join(",", a) : e.Value));
            return string.Join(" | ", parts);
        }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
    }

    /// <summary>Preferences kept as JSON in shared_prefs/NAME.json of the app's data folder.</summary>
    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string file;
        readonly Dictionary<string, bool> values;

        public SharedPreferences(string name)
        {
            file = Path.Combine(Host.DataDir, "shared_prefs", name + ".json");
            values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(file)) : new Dictionary<string, bool>();
        }

        public bool Contains(string key) => values.ContainsKey(key);
        public bool GetBoolean(string key, bool defValue) => values.TryGetValue(key, out var v) ? v : defValue;
        /// <summary>
        /// Edit returns this same object, so PutBoolean changes what Contains and GetBoolean report
        /// before Commit runs, unlike Android, where edits stay in the editor until committed or
        /// applied.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public ISharedPreferencesEditor PutBoolean(string key, bool value) { values[key] = value; return this; }

        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values));
            return true;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation { Unspecified = -1, Portrait = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        public int VersionCode { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public string GetInstallerPackageName(string packageName) => Host.Installer == "none" ? null : Host.Installer;
        /// <summary>
        /// The package name and flags are ignored in this stub, unlike Android, which throws
        /// NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionCode = Host.VersionCode, LongVersionCode = Host.VersionCode };
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode { NightUndefined = 0x00, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// The night flag here comes only from AppCompatDelegate.DefaultNightMode, not from a
        /// device setting, unlike Android, which reports the system configuration.
        /// </summary>
        public UiMode UiMode => AndroidX.AppCompat.App.AppCompatDelegate.DefaultNightMode == AndroidX.AppCompat.App.AppCompatDelegate.ModeNightYes ? UiMode.NightYes : UiMode.NightNo;
        public int ScreenHeightDp => 800;
    }

    public class Resources : Java.Lang.Object
    {
        public Configuration Configuration { get; } = new Configuration();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public string GetString(int id) => Host.Value("string", id);

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density => 2f; // the stand-in screen is xhdpi
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { M = 23, O = 26, P = 28, Q = 29, R = 30, Tiramisu = 33 }

    public static class Build
    {
        public static string Manufacturer => "Stand-in";
        public static string Model => "Android";
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Host.ApiLevel;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutBoolean(string key, bool value) => values[key] = value;
        public void PutInt(string key, int value) => values[key] = value;
        public void PutString(string key, string value) => values[key] = value;
        public bool GetBoolean(string key) => values.TryGetValue(key, out var v) && (bool)v;
        public int GetInt(string key) => values.TryGetValue(key, out var v) ? (int)v : 0;
        /// <summary>
        /// A stored value that is not a string makes the cast throw InvalidCastException in this
        /// stub, unlike Android, which logs a warning and returns null.
        /// </summary>
        public string GetString(string key) => values.TryGetValue(key, out var v) ? (string)v : null;
        public bool ContainsKey(string key) => values.ContainsKey(key);
    }

    public class VibrationEffect : Java.Lang.Object
    {
        internal long Milliseconds;
        /// <summary>
        /// The amplitude is ignored and never checked in this stub, unlike Android, which rejects
        /// an amplitude outside its allowed range with an exception.
        /// </summary>
        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect { Milliseconds = milliseconds };
    }

    public class Vibrator : Java.Lang.Object
    {
        public void Vibrate(long milliseconds)
        {
            // A missing permission throws UnauthorizedAccessException here, unlike Android, which
            // throws SecurityException.
            if (!Host.Granted(Android.Manifest.Permission.Vibrate)) throw new UnauthorizedAccessException("VIBRATE permission");
            Host.Log($"vibrate: {milliseconds} ms");
        }

        public void Vibrate(VibrationEffect effect) => Vibrate(effect.Milliseconds);
    }
}
