// Stands in for Mono.Android's Android.Views, Android.Widget, Android.Text and Android.Animation:
// plain view objects inflated from the app's layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Animation;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidStub;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum Keycode { Back = 4, VolumeUp = 24, VolumeDown = 25 }
    public enum KeyEventActions { Down = 0, Up = 1 }

    [Flags]
    public enum GravityFlags { Top = 48, Bottom = 80 }

    public class KeyEvent : Java.Lang.Object
    {
        /// <summary>
        /// Ignores both arguments, whereas the real KeyEvent keeps its action and key code.
        /// </summary>
        public KeyEvent(KeyEventActions action, Keycode code) { }
    }

    public class Window : Java.Lang.Object
    {
        public void SetBackgroundDrawable(Drawable drawable) { }
        /// <summary>
        /// Only checks that the style id is known; no animation is set.
        /// </summary>
        public void SetWindowAnimations(int resId) => Host.ResourceName(resId);
        public void SetLayout(int width, int height) { }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        public float Alpha { get; set; } = 1f;
        public ViewGroup Parent { get; internal set; }
        /// <summary>
        /// Set by default, whereas on Android a view made in code has null LayoutParameters until
        /// it is added or they are set.
        /// </summary>
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        /// <summary>
        /// Always 0 because nothing is measured, whereas Android reports the height from the last
        /// measure pass.
        /// </summary>
        public int MeasuredHeight => 0;
        public Drawable Background { get; set; }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;

        internal bool Clickable => Click != null || LongClick != null;

        public virtual bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }
        public bool PerformLongClick() { LongClick?.Invoke(this, new LongClickEventArgs(true)); return LongClick != null; }

        public T FindViewById<T>(int id) where T : View => (T)Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }
    }

    /// <summary>Ends at once (on the UI thread, after the caller has set its listener) and calls the listener.</summary>
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View view;
        Animator.IAnimatorListener listener;

        internal ViewPropertyAnimator(View view) { this.view = view; }

        public ViewPropertyAnimator Alpha(float value)
        {
            Host.Post(() =>
            {
                listener?.OnAnimationStart(null);
                view.Alpha = value;
                listener?.OnAnimationEnd(null);
            });
            return this;
        }

        public ViewPropertyAnimator SetDuration(long duration) => this;
        public ViewPropertyAnimator SetListener(Animator.IAnimatorListener listener) { this.listener = listener; return this; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }

        internal readonly List<View> Children = new List<View>();

        /// <summary>
        /// A child that already has a parent is accepted, whereas Android throws
        /// IllegalStateException.
        /// </summary>
        public void AddView(View child) { child.Parent = this; Children.Add(child); }
        public void RemoveView(View child) { if (Children.Remove(child)) child.Parent = null; }
        /// <summary>
        /// Cleared children keep their Parent, whereas Android resets it.
        /// </summary>
        public void RemoveAllViews() => Children.Clear();

        internal override View Find(int id) => base.Find(id) ?? Children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            /// <summary>
            /// Width is dropped.
            /// </summary>
            public LayoutParams(int width, int height) { Height = height; }
            public int Height { get; set; }
        }
    }

    /// <summary>Builds plain views from Resources/layout/NAME.xml: element name -> view type, android:id -> id.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        static readonly Dictionary<string, Type> types = typeof(View).Assembly.GetTypes()
            .Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericType).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(XDocument.Load(Host.ResourceFile(resource)).Root);
            if (root != null && attachToRoot) root.AddView(view);
            return view;
        }

        View Build(XElement element)
        {
            // Only the last dotted segment is matched against View types in this assembly, so
            // include and merge elements throw here, whereas Android inflates them.
            var name = element.Name.LocalName.Split('.').Last();
            var type = types.TryGetValue(name, out var t) ? t : throw new InvalidOperationException("Binary XML: Error inflating class " + element.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, context);
            var id = (string)element.Attribute(android + "id");
            if (id != null) view.Id = Host.IdOf(id.Split('/').Last());
            var visibility = (string)element.Attribute(android + "visibility");
            if (visibility != null) view.Visibility = Enum.Parse<ViewStates>(visibility, true);
            var text = (string)element.Attribute(android + "text");
            // The text is taken as written, so a @string/ reference stays literal, whereas Android
            // resolves it.
            if (text != null && view is TextView tv) tv.Text = text;
            if ((string)element.Attribute(android + "checked") == "true" && view is CompoundButton cb) cb.Checked = true;
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }
    }
}

namespace Android.Animation
{
    public abstract class Animator : Java.Lang.Object
    {
        public interface IAnimatorListener
        {
            void OnAnimationCancel(Animator animation);
            void OnAnimationEnd(Animator animation);
            void OnAnimationRepeat(Animator animation);
            void OnAnimationStart(Animator animation);
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text) { Text = text; }
        public IEnumerable<char> Text { get; }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }
    public class LinearLayout : ViewGroup { public LinearLayout(Context context) : base(context) { } }
    public class RelativeLayout : ViewGroup { public RelativeLayout(Context context) : base(context) { } }
    public class ScrollView : FrameLayout { public ScrollView(Context context) : base(context) { } }

    public class TextView : View
    {
        string text = "";
        public TextView(Context context) : base(context) { }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => text;
            set
            {
                value ??= "";
                // Setting the same text raises no TextChanged, whereas Android calls text watchers
                // on each SetText.
                if (value == text) return;
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs(value));
            }
        }

        /// <summary>
        /// The color is ignored.
        /// </summary>
        public void SetTextColor(Android.Graphics.Color color) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public int Length() => Text.Length;
    }

    public class Button : TextView { public Button(Context context) : base(context) { } }

    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (value == isChecked) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton { public CheckBox(Context context) : base(context) { } }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public Drawable Drawable { get; private set; }
        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
    }

    public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context;
        readonly int resource;
        readonly T[] objects;

        public ArrayAdapter(Context context, int resource, T[] objects)
        {
            this.context = context;
            this.resource = resource;
            this.objects = objects;
        }

        public override T this[int position] => objects[position];
        public override int Count => objects.Length;
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = (TextView)(convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false));
            view.Text = objects[position]?.ToString();
            return view;
        }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }

    /// <summary>Holds one row view per adapter item.</summary>
    public class ListView : AdapterView
    {
        BaseAdapter adapter;
        public ListView(Context context) : base(context) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public BaseAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                adapter.Changed += Fill;
                Fill();
            }
        }

        void Fill()
        {
            RemoveAllViews();
            // Every row is built at once and convertView is never reused, whereas Android builds
            // only visible rows and recycles them.
            for (var i = 0; i < adapter.Count; i++) AddView(adapter.GetView(i, null, this));
        }

        public bool PerformItemClick(int position)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(position));
            return ItemClick != null;
        }
    }

    public class Toast : Java.Lang.Object
    {
        string text;
        Toast(Context context, string text)
        {
            this.text = text;
            var layout = new LinearLayout(context) { Background = new ColorDrawable(Android.Graphics.Color.Transparent) };
            layout.AddView(new TextView(context) { Id = Android.Resource.Id.Message, Text = text });
            View = layout;
        }

        public View View { get; }
        public ToastLength Duration { get; set; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context, text) { Duration = duration };
        /// <summary>
        /// Updates only the logged text, and the TextView in View keeps the first text, whereas
        /// Android updates that view.
        /// </summary>
        public void SetText(string s) => text = s;
        public void SetMargin(float horizontalMargin, float verticalMargin) { }
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }

        /// <summary>
        /// Logs the text instead of showing it; duration, margin and gravity have no effect.
        /// </summary>
        public void Show() => Host.Log("toast: " + text);
    }
}
