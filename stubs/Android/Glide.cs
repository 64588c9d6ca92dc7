// Stands in for Glide (Bumptech.Glide): Into() shows the placeholder, downloads the URL for real and answers on the UI thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Widget;
using AndroidStub;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Load.Resource.Gif;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;

namespace Bumptech.Glide
{
    public class Glide
    {
        public static RequestManager With(Context context) => new();
    }

    public class RequestManager
    {
        public RequestBuilder AsGif() => new(true);
        public RequestBuilder Load(string url) => new RequestBuilder(false).Load(url);
    }

    public class RequestBuilder
    {
        static readonly HttpClient http = new();
        readonly bool gif;
        readonly List<IRequestListener> listeners = new();
        string url;
        int placeholder, error;

        internal RequestBuilder(bool gif) { this.gif = gif; }

        public RequestBuilder Load(string url) { this.url = url; return this; }
        public RequestBuilder Placeholder(int resId) { placeholder = resId; return this; }
        public RequestBuilder Error(int resId) { error = resId; return this; }
        /// <summary>
        /// No cache is kept in this stub, whatever the strategy, so each Into downloads the URL
        /// again.
        /// </summary>
        public RequestBuilder SetDiskCacheStrategy(DiskCacheStrategy strategy) => this;
        public RequestBuilder AddListener(IRequestListener listener) { listeners.Add(listener); return this; }
        public RequestBuilder Listener(IRequestListener listener) { listeners.Clear(); return AddListener(listener); }

        /// <summary>Every listener is told; the view gets the image (or the error drawable) unless one of them returned true.</summary>
        public void Into(ImageView view)
        {
            if (placeholder != 0) view.SetImageDrawable(Host.Drawable(placeholder));
            Task.Run(async () =>
            {
                string failure = null;
                // The bytes are discarded and the drawable handed on is empty. Any download error,
                // a bad URL included, takes the failure path.
                try { await http.GetByteArrayAsync(url); }
                catch (Exception e) { failure = e.Message; }
                Host.Post(() => Answer(view, failure));
            });
        }

        void Answer(ImageView view, string failure)
        {
            Host.Log($"glide: {url} -> {(failure == null ? "ok" : "failed")}");
            var target = new ViewTarget();
            bool handled = false;
            if (failure == null)
            {
                Drawable drawable = gif ? new GifDrawable() : new BitmapDrawable();
                foreach (var listener in listeners)
                    handled |= listener.OnResourceReady(drawable, null, target, DataSource.Remote, false);
                if (!handled) view.SetImageDrawable(drawable);
            }
            else
            {
                foreach (var listener in listeners)
                    handled |= listener.OnLoadFailed(new GlideException(failure), null, target, false);
                if (!handled && error != 0) view.SetImageDrawable(Host.Drawable(error));
            }
        }

        sealed class ViewTarget : ITarget { }
    }
}

namespace Bumptech.Glide.Load
{
    public enum DataSource { Remote }
}

namespace Bumptech.Glide.Load.Engine
{
    public enum DiskCacheStrategy { Automatic }

    public class GlideException : Exception
    {
        public GlideException(string message) : base(message) { }
    }
}

namespace Bumptech.Glide.Load.Resource.Gif
{
    public class GifDrawable : Drawable
    {
        /// <summary>The stand-in's drawables are not drawn, so the loop count changes nothing.</summary>
        public void SetLoopCount(int loopCount) { }
    }
}

namespace Bumptech.Glide.Request
{
    public interface IRequestListener
    {
        bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3);
        bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4);
    }
}

namespace Bumptech.Glide.Request.Target
{
    public interface ITarget { }
}
