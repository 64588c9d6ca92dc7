// Stands in for the AndroidX (AppCompat, Core, RecyclerView) and Material Components bindings that src/ calls.
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidStub;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }

    public static class AppCompatDelegate
    {
        public const int ModeNightUnspecified = -100;
        public const int ModeNightNo = 1;
        public const int ModeNightYes = 2;
        public static bool CompatVectorFromResourcesEnabled { get; set; }
        /// <summary>
        /// Setting this only stores the value, which Device reads to mark night screens. Unlike
        /// AppCompat, no running activity is recreated or restyled.
        /// </summary>
        public static int DefaultNightMode { get; set; } = ModeNightUnspecified;
    }

    public class AppCompatDialog : Dialog
    {
        public AppCompatDialog(Context context) : base(context) { }
        public AppCompatDialog(Context context, int theme) : base(context, theme) { }
    }

    public class AlertDialog : AppCompatDialog
    {
        AlertDialog(Context context, int theme) : base(context, theme) { }

        public void SetView(View view) => SetContentView(view);

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            readonly int theme;
            public Builder(Context context, int themeResId) { this.context = context; this.theme = themeResId; }
            public AlertDialog Create() => new AlertDialog(context, theme);
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatButton : Button { public AppCompatButton(Context context) : base(context) { } }
    public class SwitchCompat : CompoundButton { public SwitchCompat(Context context) : base(context) { } }
}

namespace AndroidX.AppCompat.Content.Res
{
    public static class AppCompatResources
    {
        public static Drawable GetDrawable(Context context, int resId) => Host.Drawable(resId);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Host.Granted(permission) ? Permission.Granted : Permission.Denied;

        public static int GetColor(Context context, int id)
        {
            var hex = Host.Value("color", id).TrimStart('#');
            return (int)Convert.ToUInt32(hex.Length == 6 ? "FF" + hex : hex, 16);
        }
    }
}

namespace AndroidX.Core.App { public class ActivityCompat { } }
namespace AndroidX.RecyclerView.Widget { public class RecyclerView { } }
namespace Google.Android.Material.Tabs { public class TabLayout { } }
namespace Google.Android.Material.Transition { public class MaterialContainerTransform { } }

namespace Google.Android.Material.BottomSheet
{
    public class BottomSheetBehavior : Java.Lang.Object
    {
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;
        public int State { get; set; }
    }

    public class BottomSheetDialog : AndroidX.AppCompat.App.AppCompatDialog
    {
        public BottomSheetDialog(Context context) : base(context) { }
        public BottomSheetBehavior Behavior { get; } = new BottomSheetBehavior();
    }
}

namespace Google.Android.Material.Snackbar
{
    public class BaseTransientBottomBar : Java.Lang.Object
    {
        public const int AnimationModeSlide = 1;
    }

    /// <summary>Shown over the app until its action is tapped or another snackbar replaces it.</summary>
    public class Snackbar : BaseTransientBottomBar
    {
        public const int LengthLong = 0;

        public string Text { get; private set; }
        public string ActionText { get; private set; }
        Action<View> action;
        View anchor;

        public static Snackbar Make(View view, string text, int duration) => new Snackbar { Text = text, anchor = view };
        public Snackbar SetText(string text) { Text = text; return this; }
        /// <summary>
        /// The mode is ignored here, unlike Material's Snackbar, where it chooses the slide or fade
        /// entry animation.
        /// </summary>
        public Snackbar SetAnimationMode(int mode) => this;
        public Snackbar SetAction(string text, Action<View> listener) { ActionText = text; action = listener; return this; }

        public void Show()
        {
            Host.Snackbar = this;
            Host.Log($"snackbar: {Text} [{ActionText}]");
        }

        internal void PerformAction()
        {
            Host.Snackbar = null;
            action?.Invoke(anchor);
        }
    }
}

namespace Google.Android.Material.TextField
{
    public class TextInputLayout : LinearLayout
    {
        public TextInputLayout(Context context) : base(context) { }
        public bool ErrorEnabled { get; set; }
        public string Error { get; set; }
    }

    public class TextInputEditText : EditText { public TextInputEditText(Context context) : base(context) { } }
}
