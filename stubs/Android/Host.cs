// The Android host stand-in: one UI thread, the activity stack, device settings, resources,
// receivers, and what leaves the app (printed, not performed).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;

namespace AndroidStub
{
    /// <summary>
    /// Only android.R's content and message ids are known, so ResourceName on any other framework
    /// id throws NotFoundException, whereas Android resolves every framework resource.
    /// </summary>
    public static class Host
    {
        static BlockingCollection<Action> queue;
        static Thread uiThread;
        static int pending;
        static DateTime lastWork;
        static readonly List<string> events = new List<string>();
        static Dictionary<int, (string type, string name)> resources;
        static XDocument manifest;

        public static Action<string> Output = Console.WriteLine;
        public static Assembly App { get; private set; }
        public static string DataDir { get; private set; }
        public static string ResDir => Path.Combine(AppContext.BaseDirectory, "Resources");

        // Device settings
        public static int ApiLevel = 33;
        public static string Installer = "com.android.vending";
        public static string Network = "wifi"; // wifi, unknown (SSID hidden, found in the configured networks), mobile, none
        public static string Ssid = "Freebox-Maison";
        public static readonly HashSet<string> Revoked = new HashSet<string>();

        internal static readonly List<object> Stack = new List<object>();        // Activity or outside screen (string)
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();      // showing, in show order
        internal static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> Receivers = new();
        internal static Google.Android.Material.Snackbar.Snackbar Snackbar;
        internal static readonly Application Application = new Application();

        public static IReadOnlyList<string> Events { get { lock (events) return events.ToList(); } }
        public static bool OnUiThread => Thread.CurrentThread == uiThread;
        public static string PackageName => manifest.Root.Attribute("package").Value;
        public static int VersionCode => int.Parse(manifest.Root.Attribute(Android("versionCode")).Value);
        static XName Android(string name) => XName.Get(name, "http://schemas.android.com/apk/res/android");

        /// <summary>Starts the host for the app assembly and launches its MainLauncher activity.</summary>
        public static void Start(Assembly app, string dataDir = null)
        {
            Stop();
            App = app;
            manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
            resources = new Dictionary<int, (string, string)> { [global::Android.Resource.Id.Content] = ("id", "content"), [global::Android.Resource.Id.Message] = ("id", "message") };
            var r = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            foreach (var nested in r.GetNestedTypes())
                foreach (var f in nested.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                    resources[(int)f.GetRawConstantValue()] = (nested.Name.ToLowerInvariant(), f.Name);

            DataDir = dataDir ?? Environment.GetEnvironmentVariable("ANDROID_DATA")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PackageName);
            Directory.CreateDirectory(DataDir);
            // The app's data folder is what SpecialFolder.Personal gives the app (.NET reads XDG_DOCUMENTS_DIR for it).
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DataDir);

            ApiLevel = int.TryParse(Environment.GetEnvironmentVariable("ANDROID_API_LEVEL"), out var api) ? api : 33;
            Installer = Environment.GetEnvironmentVariable("ANDROID_INSTALLER") ?? "com.android.vending";
            SetNetwork(Environment.GetEnvironmentVariable("ANDROID_NETWORK") ?? "wifi:Freebox-Maison", broadcast: false);
            Revoked.Clear();
            foreach (var p in (Environment.GetEnvironmentVariable("ANDROID_REVOKED") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                Revoked.Add(p.Contains('.') ? p : "android.permission." + p);
            AndroidX.AppCompat.App.AppCompatDelegate.DefaultNightMode = AndroidX.AppCompat.App.AppCompatDelegate.ModeNightUnspecified;
            lock (events) events.Clear();

            queue = new BlockingCollection<Action>();
            var q = queue;
            uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new UiContext(q));
                foreach (var action in q.GetConsumingEnumerable())
                {
                    // An uncaught exception on the UI thread is logged and the loop carries on,
                    // whereas Android ends the process.
                    try { action(); }
                    catch (Exception e) { Log("FATAL EXCEPTION: " + e); }
                    finally { lastWork = DateTime.UtcNow; Interlocked.Decrement(ref pending); }
                }
            }) { IsBackground = true, Name = "main" };
            uiThread.Start();

            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var intent = new Intent(Application, launcher);
            intent.SetFlags(ActivityFlags.NewTask);
            Application.StartActivity(intent);
        }

        /// <summary>Ends the app: destroys its activities and stops the UI thread.</summary>
        public static void Stop()
        {
            if (queue == null) return;
            Invoke(() =>
            {
                foreach (var a in Stack.OfType<Activity>().Reverse().ToList()) Remove(a);
                Stack.Clear(); Dialogs.Clear(); Receivers.Clear(); Snackbar = null;
            });
            queue.CompleteAdding();
            uiThread.Join(2000);
            queue = null;
        }

        public static void Post(Action action) => Enqueue(queue, action);

        // Work for a UI thread that has stopped is dropped, as it would be with the app's process.
        static void Enqueue(BlockingCollection<Action> q, Action action)
        {
            if (q == null) return;
            Interlocked.Increment(ref pending);
            try { q.Add(action); }
            catch (InvalidOperationException) { Interlocked.Decrement(ref pending); }
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (OnUiThread) return func();
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null) throw error;
            return result;
        }

        public static void Invoke(Action action) => Invoke(() => { action(); return 0; });

        /// <summary>Waits until the UI thread has had nothing to do for quietMs, at most maxMs.</summary>
        public static void Settle(int quietMs = 300, int maxMs = 3000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (DateTime.UtcNow < end && (Volatile.Read(ref pending) > 0 || (DateTime.UtcNow - lastWork).TotalMilliseconds < quietMs))
                Thread.Sleep(20);
        }

        /// <summary>One line of what leaves the app: printed, and kept for tests.</summary>
        public static void Log(string line)
        {
            lock (events) events.Add(line);
            Output?.Invoke(line);
        }

        /// <summary>An external screen (intent, browser page, settings) stands over the app until back.</summary>
        public static void OpenOutside(string line)
        {
            Log(line);
            Post(() =>
            {
                if (Top is Activity a) Pause(a);
                Stack.Add(line);
                StopHidden();
            });
        }

        internal static object Top => Stack.LastOrDefault();

        // ---- resources ----
        public static string ResourceName(int id)
        {
            if (!resources.TryGetValue(id, out var r)) throw new Resources.NotFoundException($"Resource ID #0x{id:x}");
            return r.type + "/" + r.name;
        }

        public static int IdOf(string idName) => resources.FirstOrDefault(r => r.Value == ("id", idName)).Key;

        internal static string ResourceFile(int id)
        {
            var r = resources.TryGetValue(id, out var v) ? v : throw new Resources.NotFoundException($"Resource ID #0x{id:x}");
            // Takes the first folder whose name starts with the type and ignores configuration
            // qualifiers, whereas Android picks the best match for density, night mode and
            // similar.
            var file = Directory.GetDirectories(ResDir, r.type + "*").SelectMany(d => Directory.GetFiles(d, r.name + ".*")).FirstOrDefault();
            return file ?? throw new Resources.NotFoundException($"Resource ID #0x{id:x} ({r.type}/{r.name})");
        }

        internal static string Value(string type, int id)
        {
            var name = ResourceName(id).Split('/')[1];
            // Reads only the unqualified values folder, whereas Android picks values-xx folders by
            // locale and configuration.
            var value = Directory.GetFiles(Path.Combine(ResDir, "values"), "*.xml")
                .SelectMany(f => XDocument.Load(f).Root.Elements(type)).FirstOrDefault(e => (string)e.Attribute("name") == name);
            return value?.Value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n") ?? throw new Resources.NotFoundException(name);
        }

        public static Drawable Drawable(int id)
        {
            ResourceFile(id);
            // Only checks that a file exists for the id and returns an empty BitmapDrawable,
            // whereas Android decodes the image.
            return new BitmapDrawable();
        }

        // ---- permissions, network ----
        internal static bool Granted(string permission) =>
            manifest.Root.Elements("uses-permission").Any(e => (string)e.Attribute(Android("name")) == permission) && !Revoked.Contains(permission);

        /// <summary>wifi:SSID, unknown:SSID (reported as "&lt;unknown ssid&gt;", found in the configured networks), mobile or none.</summary>
        public static void SetNetwork(string network, bool broadcast = true)
        {
            var parts = network.Split(':', 2);
            Network = parts[0];
            if (parts.Length > 1) Ssid = parts[1];
            if (!broadcast) return;
            Log("network: " + network);
            Post(() =>
            {
                foreach (var r in Receivers.ToList())
                    if (r.filter.Actions.Contains("android.net.conn.CONNECTIVITY_CHANGE"))
                        r.receiver.OnReceive(r.context, new Intent("android.net.conn.CONNECTIVITY_CHANGE"));
            });
        }

        internal static void Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            Receivers.Add((receiver, filter, context));
            // Connectivity is a sticky broadcast: registering delivers the current state once.
            if (filter.Actions.Contains("android.net.conn.CONNECTIVITY_CHANGE"))
                Post(() =>
                {
                    if (Receivers.Any(r => r.receiver == receiver))
                        receiver.OnReceive(context, new Intent("android.net.conn.CONNECTIVITY_CHANGE"));
                });
        }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            if (Receivers.RemoveAll(r => r.receiver == receiver) == 0)
                throw new ArgumentException("Receiver not registered: " + receiver);
        }

        // ---- activities ----
        internal static void StartActivity(Intent intent)
        {
            if (intent.ComponentType == null)
            {
                // An intent without a component is only logged as an outside screen, whereas
                // Android resolves it and may throw ActivityNotFoundException.
                OpenOutside(intent.Describe());
                return;
            }
            Post(() => Launch(intent));
        }

        static void Launch(Intent intent)
        {
            var type = intent.ComponentType;
            var flags = intent.Flags;
            if (Top is Activity top) Pause(top);
            var existing = Stack.OfType<Activity>().LastOrDefault(a => a.GetType() == type);
            var singleTask = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTask;

            if (flags.HasFlag(ActivityFlags.ClearTask) && flags.HasFlag(ActivityFlags.NewTask))
            {
                var old = Stack.OfType<Activity>().ToList();
                Stack.RemoveAll(s => s is Activity);
                Create(type, intent, null);
                foreach (var a in old) Remove(a);
            }
            else if (existing != null && (singleTask || flags.HasFlag(ActivityFlags.ReorderToFront)))
            {
                var above = Stack.Skip(Stack.IndexOf(existing) + 1).OfType<Activity>().ToList();
                Stack.Remove(existing);
                Stack.Add(existing);
                Resume(existing);
                if (singleTask) foreach (var a in above) { Stack.Remove(a); Remove(a); }
            }
            else if (existing != null && flags.HasFlag(ActivityFlags.ClearTop))
            {
                var gone = Stack.Skip(Stack.IndexOf(existing)).OfType<Activity>().ToList();
                Stack.RemoveAll(s => gone.Contains(s));
                Create(type, intent, null);
                foreach (var a in gone) Remove(a);
            }
            else
            {
                Create(type, intent, null);
            }
            StopHidden();
        }

        static Activity Create(Type type, Intent intent, Bundle state)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Stack.Add(activity);
            activity.Create(state);
            if (state != null) activity.Restore(state);
            Resume(activity);
            return activity;
        }

        internal static void Finish(Activity activity) => Post(() =>
        {
            if (activity.Destroyed || !Stack.Contains(activity)) return;
            var wasTop = Top == activity;
            Stack.Remove(activity);
            Remove(activity);
            if (wasTop && Top is Activity below) Resume(below);
            if (!Stack.OfType<Activity>().Any()) Log("app closed");
        });

        internal static void Recreate(Activity activity) => Post(() =>
        {
            if (activity.Destroyed) return;
            var index = Stack.IndexOf(activity);
            var state = new Bundle();
            Pause(activity);
            activity.SaveState(state);
            Remove(activity);
            Stack.RemoveAt(index);
            var fresh = (Activity)Activator.CreateInstance(activity.GetType());
            fresh.Intent = activity.Intent;
            Stack.Insert(index, fresh);
            fresh.Create(state);
            fresh.Restore(state);
            if (Top == fresh) Resume(fresh);
        });

        /// <summary>The back key: leaves an outside screen, cancels a cancelable dialog, or goes back in the app.</summary>
        public static void Back()
        {
            if (Top is string)
            {
                Stack.RemoveAt(Stack.Count - 1);
                if (Top is Activity a) Resume(a);
                return;
            }
            if (Top is Activity activity)
            {
                var dialog = Dialogs.LastOrDefault(d => d.Owner == activity);
                if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
                activity.OnBackPressed();
            }
        }

        static void Resume(Activity a)
        {
            if (a.Resumed || a.Destroyed) return;
            a.Resumed = true;
            a.Stopped = false;
            a.Resume();
            UpdateFocus();
        }

        static void Pause(Activity a)
        {
            if (!a.Resumed) return;
            a.Resumed = false;
            a.Pause();
            UpdateFocus();
        }

        static void StopHidden()
        {
            foreach (var a in Stack.OfType<Activity>().Where(a => a != Top && !a.Stopped).ToList())
            {
                a.Stopped = true;
                // The saved bundle is dropped, whereas Android keeps it to rebuild the activity
                // after its process is killed.
                a.SaveState(new Bundle());
                a.Stop();
            }
        }

        static void Remove(Activity a)
        {
            if (a.Destroyed) return;
            if (a.Resumed) { a.Resumed = false; a.Pause(); }
            if (a.HasFocus) { a.HasFocus = false; a.OnWindowFocusChanged(false); }
            if (!a.Stopped) { a.Stopped = true; a.Stop(); }
            a.Destroyed = true;
            Dialogs.RemoveAll(d => d.Owner == a);
            a.Destroy();
            Receivers.RemoveAll(r => r.context == a);
        }

        /// <summary>Window focus belongs to the resumed top activity while none of its dialogs shows.</summary>
        internal static void UpdateFocus() => Post(() =>
        {
            foreach (var a in Stack.OfType<Activity>())
            {
                var focus = a == Top && a.Resumed && !Dialogs.Any(d => d.Owner == a);
                if (focus != a.HasFocus)
                {
                    a.HasFocus = focus;
                    a.OnWindowFocusChanged(focus);
                }
            }
        });

        sealed class UiContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> q;
            public UiContext(BlockingCollection<Action> q) { this.q = q; }
            public override void Post(SendOrPostCallback d, object state) => Enqueue(q, () => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => new UiContext(q);
        }
    }
}
