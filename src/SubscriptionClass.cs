/*
 * Keeps a Play Billing connection open so callers can ask whether the user holds an active
 * subscription. The constructor starts the connection, and billingConnected follows the setup and
 * disconnect callbacks. SubscriptionCheck queries subscription purchases with the awaitable query
 * and caches the answer in IsSubscribed. BillingDestroy ends the connection. The purchase listener
 * methods are empty, since this class never launches a purchase.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.BillingClient.Api;
using Xamarin.Essentials;
using Java.Net;
using Google.Android.Material.Tabs;
using static Android.BillingClient.Api.BillingFlowParams;
using static Android.BillingClient.Api.QueryProductDetailsParams;

namespace FreeboxTelecommande
{
    class SubscriptionClass : Java.Lang.Object, IBillingClientStateListener, IPurchasesUpdatedListener, IPurchasesResponseListener
    {
        Android.App.Activity activity;
        private Context _context;
        /// <summary>
        /// Set to true by an Ok setup result, and back to false on disconnect or BillingDestroy.
        /// </summary>
        public bool billingConnected = false;
                
        private bool _isSubscribed;
        public bool IsSubscribed
        {
            get { return _isSubscribed; }
        }

        Android.BillingClient.Api.BillingClient billingClient;

        public SubscriptionClass(Context context)
        {
            _context = context;
            // The connection outcome arrives later in OnBillingSetupFinished. The client may
            // therefore not be ready when the constructor returns.
            BillingConnection(context);
        }

        /// <summary>
        /// Reuses the existing client when there is one and only restarts its connection.
        /// </summary>
        public void BillingConnection(Android.Content.Context context)
        {
            if (billingClient != null)
            {
                billingClient.StartConnection(this);
            }
            else
            {
                billingClient = Android.BillingClient.Api.BillingClient.NewBuilder(context).EnablePendingPurchases().SetListener(this).Build();
                billingClient.StartConnection(this);
            }
        }

        public void OnBillingServiceDisconnected()
        {
            billingConnected = false;
        }

        public void OnBillingSetupFinished(Android.BillingClient.Api.BillingResult p0)
        {
            if (p0.ResponseCode == Android.BillingClient.Api.BillingResponseCode.Ok)
            {
                billingConnected = true;
            }
        }

        /// <summary>
        /// Returns true if at least one returned purchase is in the Purchased state, so pending
        /// purchases do not count. For example, one Pending and one Purchased entry gives true, and
        /// an empty list gives false. The result is also stored for IsSubscribed.
        /// </summary>
        public async Task<bool> SubscriptionCheck()
        {
            // Waits a single second when the client is not ready and does not check again before
            // querying.
            if (!billingClient.IsReady)
            {
                await Task.Delay(1000);
            }
            Android.BillingClient.Api.QueryPurchasesParams queryPurchasesParams = Android.BillingClient.Api.QueryPurchasesParams.NewBuilder().SetProductType(Android.BillingClient.Api.BillingClient.ProductType.Subs).Build();

            QueryPurchasesResult queryPurchase = await billingClient.QueryPurchasesAsync(queryPurchasesParams);

            bool hasPurchased = false;
            foreach (var purchase in queryPurchase.Purchases)
            {
                if (purchase.PurchaseState == Android.BillingClient.Api.PurchaseState.Purchased)
                {
                    hasPurchased = true;
                    break;
                }
            }

            if (!hasPurchased)
            {
                _isSubscribed = false;
                return false;
            }
            else
            {
                _isSubscribed = true;
                return true;
            }
        }

        public void OnPurchasesUpdated(Android.BillingClient.Api.BillingResult p0, IList<Android.BillingClient.Api.Purchase> p1)
        {
        }

        public void OnQueryPurchasesResponse(Android.BillingClient.Api.BillingResult p0, IList<Android.BillingClient.Api.Purchase> p1)
        {
        }

        /// <summary>
        /// Only ends a ready connection, so billingConnected stays as it was when the client was not
        /// ready.
        /// </summary>
        public void BillingDestroy()
        {
            if (billingClient != null && billingClient.IsReady)
            {
                billingClient.EndConnection();
                billingConnected = false;
            }
        }
    }
}
