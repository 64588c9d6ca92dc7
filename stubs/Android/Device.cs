// The typed-touch device of the Android stand-in: prints the screen and reads touches, keys and
// settings as typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Widget;
using Google.Android.Material.TextField;

namespace AndroidStub
{
    public static class Device
    {
        public const string Help = "commands (ID#n: the n-th view with that id): tap ID | hold ID | type ID [TEXT] | pick ID ROW | check ID on|off | key volume_up|volume_down|back | back | wait MS | network wifi:SSID|unknown:SSID|mobile|none | quit";

        /// <summary>Reads commands until quit or end of input, printing the screen after each.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            Host.Settle(500, 5000);
            output.WriteLine(Screen());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" ) continue;
                if (line == "quit") break;
                try { Do(line); }
                catch (Exception e) { output.WriteLine("? " + e.Message + "\n" + Help); continue; }
                Host.Settle();
                output.WriteLine(Screen());
            }
        }

        /// <summary>Carries out one typed command on the UI thread.</summary>
        public static void Do(string command)
        {
            var words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException("missing argument");
            switch (words[0])
            {
                case "tap": Host.Invoke(() => { if (Arg(1) == "snackbar_action") Snack().PerformAction(); else View(Arg(1)).PerformClick(); }); break;
                case "hold": Host.Invoke(() => View(Arg(1)).PerformLongClick()); break;
                // The text replaces the field's content in one step, where typing on a device
                // changes it one character at a time.
                case "type": Host.Invoke(() => ((TextView)View(Arg(1))).Text = words.Length > 2 ? words[2] : ""); break;
                case "pick": Host.Invoke(() => ((ListView)View(Arg(1))).PerformItemClick(int.Parse(Arg(2)))); break;
                case "check": Host.Invoke(() => ((CompoundButton)View(Arg(1))).Checked = Arg(2) == "on"); break;
                case "back": Host.Invoke(Host.Back); break;
                case "key":
                    if (Arg(1) == "back") { Host.Invoke(Host.Back); break; }
                    var code = Arg(1) == "volume_up" ? Keycode.VolumeUp : Arg(1) == "volume_down" ? Keycode.VolumeDown : throw new ArgumentException("unknown key");
                    // Only a key-down event is sent, and straight to the top activity even while
                    // one of its dialogs shows; Android gives the focused window a down and then
                    // an up event.
                    Host.Invoke(() => (Host.Top as Activity)?.OnKeyDown(code, new KeyEvent(KeyEventActions.Down, code)));
                    break;
                case "wait": Thread.Sleep(int.Parse(Arg(1))); break;
                case "network": Host.SetNetwork(Arg(1)); break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }

        static Google.Android.Material.Snackbar.Snackbar Snack() => Host.Snackbar ?? throw new ArgumentException("no snackbar");

        /// <summary>A visible view by id name (NAME#n: the n-th, from 0): in the showing dialog on top, else in the activity.</summary>
        public static View View(string idName)
        {
            var parts = idName.Split('#');
            var id = Host.IdOf(parts[0]);
            var view = id == 0 ? null : Roots().SelectMany(r => Visible(r, id)).ElementAtOrDefault(parts.Length > 1 ? int.Parse(parts[1]) : 0);
            return view ?? throw new ArgumentException("no visible view " + idName);
        }

        static IEnumerable<View> Roots()
        {
            if (Host.Top is not Activity activity) yield break;
            var dialog = Host.Dialogs.LastOrDefault(d => d.Owner == activity);
            if (dialog != null) { yield return dialog.Content; yield break; }
            yield return activity.ContentFrame;
        }

        static IEnumerable<View> Visible(View view, int id)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return Enumerable.Empty<View>();
            var children = view is ViewGroup g ? g.Children.SelectMany(c => Visible(c, id)) : Enumerable.Empty<View>();
            return view.Id == id ? children.Prepend(view) : children;
        }

        /// <summary>The screen as text: top activity, its showing dialog, visible views with their id names, the snackbar.</summary>
        public static string Screen() => Host.Invoke(() =>
        {
            var text = new StringBuilder();
            if (Host.Top is string outside) return "== outside the app: " + outside + " ==";
            if (Host.Top is not Activity activity) return "== no app ==";
            var night = AndroidX.AppCompat.App.AppCompatDelegate.DefaultNightMode == AndroidX.AppCompat.App.AppCompatDelegate.ModeNightYes;
            text.AppendLine($"== {activity.GetType().Name}{(night ? " (night)" : "")} ==");
            Print(activity.ContentFrame, text);
            foreach (var dialog in Host.Dialogs.Where(d => d.Owner == activity))
            {
                text.AppendLine($"-- {dialog.GetType().Name} --");
                Print(dialog.Content, text);
            }
            if (Host.Snackbar != null) text.AppendLine($"snackbar: {Host.Snackbar.Text} [snackbar_action: {Host.Snackbar.ActionText}]");
            return text.ToString().TrimEnd();
        });

        static void Print(View view, StringBuilder text)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            var name = view.Id == 0 ? null : Host.ResourceName(view.Id).Split('/')[1];
            switch (view)
            {
                case CompoundButton c: text.AppendLine($"[{(c.Checked ? "x" : " ")}] {name}: {c.Text}"); break;
                case Button b: text.AppendLine($"[{name}: {b.Text}]"); break;
                case EditText e: text.AppendLine($"{name}: «{e.Text}»"); break;
                case TextView t when name != null || t.Text != "": text.AppendLine($"{name ?? "text"}: {t.Text}"); break;
                case ImageButton when name != null: text.Append($"[{name}] "); break;
                case ImageView i when i.Clickable: text.AppendLine($"[{name}]"); break;
                case TextInputLayout l when l.ErrorEnabled: text.AppendLine($"{name} error: {l.Error}"); break;
                case ListView l:
                    for (var i = 0; i < l.Children.Count; i++) text.AppendLine($"{name}[{i}]: {((TextView)l.Children[i]).Text}");
                    return;
            }
            if (view is ViewGroup g)
            {
                foreach (var child in g.Children) Print(child, text);
                if (g.Children.OfType<ImageButton>().Any()) text.AppendLine();
            }
        }
    }
}
