// Stands in for Google Play Billing (Android.BillingClient.Api): an in-memory Play account with no purchase and one subscription, abonnement1.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidStub;

namespace Android.BillingClient.Api
{
    public enum BillingResponseCode
    {
        ServiceTimeout = -3, ServiceDisconnected = -1, Ok = 0, UserCanceled = 1, ServiceUnavailable = 2,
        BillingUnavailable = 3, ItemAlreadyOwned = 7
    }

    public enum PurchaseState { Purchased = 1, Pending = 2 }

    public class BillingResult
    {
        internal BillingResult(BillingResponseCode code) { ResponseCode = code; }
        public BillingResponseCode ResponseCode { get; }
    }

    public class Purchase
    {
        public PurchaseState PurchaseState { get; internal init; }
        public bool IsAcknowledged { get; internal set; }
        public string PurchaseToken { get; internal init; }
    }

    public class QueryPurchasesResult
    {
        internal QueryPurchasesResult(IList<Purchase> purchases) { Purchases = purchases; }
        public IList<Purchase> Purchases { get; }
    }

    public class QueryPurchasesParams
    {
        public static QueryPurchasesParams NewBuilder() => new();
        // The account holds subscriptions only.
        public QueryPurchasesParams SetProductType(string type) => this;
        public QueryPurchasesParams Build() => this;
    }

    public class QueryProductDetailsParams
    {
        internal IList<Product> Products = new List<Product>();
        public static QueryProductDetailsParams NewBuilder() => new();
        public QueryProductDetailsParams SetProductList(IList<Product> products) { Products = products; return this; }
        public QueryProductDetailsParams Build() => this;

        public class Product
        {
            internal string Id;
            public static Product NewBuilder() => new();
            public Product SetProductId(string id) { Id = id; return this; }
            public Product SetProductType(string type) => this;
            public Product Build() => this;
        }
    }

    public class ProductDetails
    {
        internal string ProductId;
        internal IList<SubscriptionOfferDetails> Offers;
        public IList<SubscriptionOfferDetails> GetSubscriptionOfferDetails() => Offers;

        public class SubscriptionOfferDetails
        {
            public string OfferToken { get; internal init; }
            public PricingPhases PricingPhases { get; internal init; }
        }

        public class PricingPhases { public IList<PricingPhase> PricingPhaseList { get; internal init; } }

        public class PricingPhase { public string FormattedPrice { get; internal init; } }
    }

    public class BillingFlowParams
    {
        internal IList<ProductDetailsParams> Products;
        public static BillingFlowParams NewBuilder() => new();
        public BillingFlowParams SetProductDetailsParamsList(IList<ProductDetailsParams> products) { Products = products; return this; }
        public BillingFlowParams Build() => this;

        public class ProductDetailsParams
        {
            internal ProductDetails Details;
            public static ProductDetailsParams NewBuilder() => new();
            public ProductDetailsParams SetProductDetails(ProductDetails details) { Details = details; return this; }
            /// <summary>
            /// The offer token is ignored here, unlike Play Billing, which uses it to pick the
            /// subscription offer being bought.
            /// </summary>
            public ProductDetailsParams SetOfferToken(string token) => this;
            public ProductDetailsParams Build() => this;
        }
    }

    public class AcknowledgePurchaseParams
    {
        internal string Token;
        public static AcknowledgePurchaseParams NewBuilder() => new();
        public AcknowledgePurchaseParams SetPurchaseToken(string token) { Token = token; return this; }
        public AcknowledgePurchaseParams Build() => this;
    }

    public interface IBillingClientStateListener
    {
        void OnBillingSetupFinished(BillingResult p0);
        void OnBillingServiceDisconnected();
    }

    public interface IPurchasesUpdatedListener { void OnPurchasesUpdated(BillingResult p0, IList<Purchase> p1); }

    public interface IPurchasesResponseListener { void OnQueryPurchasesResponse(BillingResult p0, IList<Purchase> p1); }

    public interface IProductDetailsResponseListener { void OnProductDetailsResponse(BillingResult p0, IList<ProductDetails> p1); }

    public interface IAcknowledgePurchaseResponseListener { void OnAcknowledgePurchaseResponse(BillingResult p0); }

    public class BillingClient
    {
        public static class ProductType { public const string Subs = "subs"; }

        internal IPurchasesUpdatedListener PurchasesListener;
        internal IBillingClientStateListener StateListener;

        public bool IsReady { get; internal set; }

        public static BillingClient NewBuilder(Context context) => new();
        public BillingClient EnablePendingPurchases() => this;
        public BillingClient SetListener(IPurchasesUpdatedListener listener) { PurchasesListener = listener; return this; }
        public BillingClient Build() => this;

        /// <summary>Connects on the next turn of the UI thread, unless the connection is ended before.</summary>
        public void StartConnection(IBillingClientStateListener listener)
        {
            StateListener = listener;
            // Clients stay listed after the service drops them, so calling this again reconnects.
            // The check keeps one entry per client.
            lock (BillingStandIn.Gate) if (!BillingStandIn.Clients.Contains(this)) BillingStandIn.Clients.Add(this);
            Host.Post(() =>
            {
                lock (BillingStandIn.Gate) if (!BillingStandIn.Clients.Contains(this)) return;
                IsReady = true;
                listener.OnBillingSetupFinished(new BillingResult(BillingResponseCode.Ok));
            });
        }

        public void EndConnection()
        {
            IsReady = false;
            lock (BillingStandIn.Gate) BillingStandIn.Clients.Remove(this);
        }

        // As Play Billing does, a client that is not connected answers ServiceDisconnected and no purchase.
        BillingResult Result() => new(IsReady ? BillingResponseCode.Ok : BillingResponseCode.ServiceDisconnected);

        IList<Purchase> Owned()
        {
            lock (BillingStandIn.Gate) return IsReady ? BillingStandIn.Account.ToList() : new List<Purchase>();
        }

        /// <summary>
        /// The result carries no response code, so a client that is not connected only shows up as
        /// an empty purchase list.
        /// </summary>
        public Task<QueryPurchasesResult> QueryPurchasesAsync(QueryPurchasesParams queryParams)
        {
            var answer = new TaskCompletionSource<QueryPurchasesResult>();
            Host.Post(() => answer.SetResult(new QueryPurchasesResult(Owned())));
            return answer.Task;
        }

        public void QueryPurchases(QueryPurchasesParams queryParams, IPurchasesResponseListener listener)
        {
            Host.Post(() => listener.OnQueryPurchasesResponse(Result(), Owned()));
        }

        public void QueryProductDetails(QueryProductDetailsParams queryParams, IProductDetailsResponseListener listener)
        {
            Host.Post(() =>
            {
                var found = new List<ProductDetails>();
                if (IsReady && queryParams.Products.Any(p => p.Id == BillingStandIn.Subscription.ProductId)) found.Add(BillingStandIn.Subscription);
                listener.OnProductDetailsResponse(Result(), found);
            });
        }

        /// <summary>The purchase flow completes no purchase: it comes back cancelled by the user.</summary>
        public BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams flowParams)
        {
            // Only the first product is read, so an empty list throws here. The cancellation is
            // posted even when the returned result is ServiceDisconnected.
            string product = flowParams.Products[0].Details.ProductId;
            Host.Post(() =>
            {
                Host.Log($"billing: purchase flow for {product} cancelled");
                PurchasesListener?.OnPurchasesUpdated(new BillingResult(BillingResponseCode.UserCanceled), null);
            });
            return Result();
        }

        public void AcknowledgePurchase(AcknowledgePurchaseParams ackParams, IAcknowledgePurchaseResponseListener listener)
        {
            lock (BillingStandIn.Gate)
            {
                BillingStandIn.Acknowledgements++;
                foreach (var purchase in BillingStandIn.Account.Where(p => p.PurchaseToken == ackParams.Token))
                    purchase.IsAcknowledged = true;
            }
            Host.Post(() => listener.OnAcknowledgePurchaseResponse(new BillingResult(BillingResponseCode.Ok)));
        }
    }

    /// <summary>Test-only hooks on the stand-in's Play account; nothing in the app calls them.</summary>
    public static class BillingStandIn
    {
        internal static readonly object Gate = new();
        internal static readonly List<Purchase> Account = new();
        internal static readonly List<BillingClient> Clients = new();
        internal static readonly ProductDetails Subscription = new()
        {
            ProductId = "abonnement1",
            Offers = new[]
            {
                new ProductDetails.SubscriptionOfferDetails
                {
                    OfferToken = "abonnement1-monthly",
                    PricingPhases = new() { PricingPhaseList = new[] { new ProductDetails.PricingPhase { FormattedPrice = "2,99 €" } } },
                },
            },
        };

        public static int Acknowledgements { get; internal set; }

        public static Purchase AddPurchase(string productId, PurchaseState state, bool acknowledged)
        {
            lock (Gate)
            {
                // Tokens number the whole account from 1, so a first abonnement1 purchase on an
                // empty account gets token-abonnement1-1. Reset restarts the count.
                var purchase = new Purchase { PurchaseState = state, IsAcknowledged = acknowledged, PurchaseToken = $"token-{productId}-{Account.Count + 1}" };
                Account.Add(purchase);
                return purchase;
            }
        }

        public static void Reset()
        {
            lock (Gate) { Account.Clear(); Clients.Clear(); Acknowledgements = 0; }
        }

        /// <summary>The billing service drops every connected client.</summary>
        public static void Disconnect()
        {
            List<BillingClient> connected;
            // Only ready clients are dropped. IsReady turns false later, on the UI thread.
            lock (Gate) connected = Clients.Where(c => c.IsReady).ToList();
            foreach (var client in connected)
                Host.Post(() => { client.IsReady = false; client.StateListener.OnBillingServiceDisconnected(); });
        }

        /// <summary>A purchase update pushed by Play to every client whose connection is not ended.</summary>
        public static void Update(int responseCode, IList<Purchase> purchases)
        {
            List<BillingClient> live;
            // Every client that started a connection and did not end it is told, even one whose
            // setup has not run yet.
            lock (Gate) live = Clients.ToList();
            foreach (var client in live)
                Host.Post(() => client.PurchasesListener?.OnPurchasesUpdated(new BillingResult((BillingResponseCode)responseCode), purchases));
        }
    }
}
