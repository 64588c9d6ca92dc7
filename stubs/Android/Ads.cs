// Stands in for Facebook Audience Network (Xamarin.Facebook.Ads): every ad load answers no fill unless a test says there is an ad.
using Android.Content;
using AndroidStub;

namespace Xamarin.Facebook.Ads
{
    public static class AudienceNetworkAds
    {
        public interface IInitListener { void OnInitialized(IInitResult p0); }
        public interface IInitResult { }

        internal static bool Initialized;

        public static bool IsInitialized(Context context) => Initialized;
        public static InitSettings BuildInitSettings(Context context) => new();

        public class InitSettings
        {
            IInitListener listener;
            public InitSettings WithInitListener(IInitListener initListener) { listener = initListener; return this; }
            public void Initialize()
            {
                Initialized = true;
                Host.Post(() => listener?.OnInitialized(new InitResult()));
            }
        }

        sealed class InitResult : IInitResult { }
    }

    public static class AdSettings
    {
        public static void TurnOnSDKDebugger(Context context) { }
    }

    public class AdSize
    {
        public static readonly AdSize RectangleHeight250 = new();
    }

    public interface IAd { }

    public class AdError
    {
        public AdError(int errorCode, string errorMessage) { ErrorCode = errorCode; ErrorMessage = errorMessage; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public interface IAdListener
    {
        void OnError(IAd p0, AdError p1);
        void OnAdLoaded(IAd p0);
        void OnAdClicked(IAd p0);
        void OnLoggingImpression(IAd p0);
    }

    public interface INativeAdListener : IAdListener { void OnMediaDownloaded(IAd p0); }

    public class AdView : Android.Widget.RelativeLayout, IAd
    {
        readonly string placementId;
        bool destroyed;

        /// <summary>
        /// The size argument is dropped in this stub, unlike Audience Network, whose AdView uses it
        /// to set the banner dimensions.
        /// </summary>
        public AdView(Context context, string placementId, AdSize size) : base(context) { this.placementId = placementId; }

        public LoadAdConfig BuildLoadAdConfig() => new();

        /// <summary>Answers on the UI thread: an ad when AdStandIn.Fill, else error 1001 "No fill".</summary>
        public void LoadAd(LoadAdConfig config)
        {
            // Unlike Audience Network, no request is sent. The fill flag is read now, so changing
            // it before the posted answer runs does not change that answer.
            AdStandIn.Loads++;
            bool fill = AdStandIn.Fill;
            Host.Post(() =>
            {
                if (destroyed) return;
                Host.Log($"ads: load {placementId} -> {(fill ? "loaded" : "no fill")}");
                if (fill) config.Listener?.OnAdLoaded(this);
                else config.Listener?.OnError(this, new AdError(1001, "No fill"));
            });
        }

        public void Destroy() { destroyed = true; }

        public class LoadAdConfig
        {
            internal IAdListener Listener;
            public LoadAdConfig WithAdListener(IAdListener listener) { Listener = listener; return this; }
            public LoadAdConfig Build() => this;
        }
    }

    /// <summary>Test-only hooks; nothing in the app calls them.</summary>
    public static class AdStandIn
    {
        public static bool Fill { get; set; }
        public static int Loads { get; internal set; }

        public static void Reset()
        {
            Fill = false;
            Loads = 0;
            AudienceNetworkAds.Initialized = false;
        }
    }
}
