/*
 * Broadcast receiver that reacts to connectivity changes by opening NetworkActivity. It does so
 * when there is no connection, when the active network is not Wi-Fi, or when the Wi-Fi name
 * contains the literal "FreeWifi". Any other Wi-Fi network triggers nothing. ShowActivity acts
 * only when the receiving context is MainActivity or SubscriptionActivity.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;

namespace FreeboxTelecommande
{
    /// <summary>
    /// Exported = false keeps the receiver from accepting broadcasts sent by other apps.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { "android.net.conn.CONNECTIVITY_CHANGE" })]
    class ConnectivityNetwork : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            ConnectivityManager connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;
            // A null ActiveNetworkInfo means there is no network at all, so it counts as
            // disconnected.
            bool connected = activeNetworkInfo != null && activeNetworkInfo.IsConnected; if (connected)
            {
                bool wifi = activeNetworkInfo.Type == ConnectivityType.Wifi;
                if (wifi)
                {
                    WifiManager wifiManager = ((WifiManager)context.GetSystemService(Context.WifiService));
                    string ssid = wifiManager.ConnectionInfo.SSID;
                    // When the system hides the real name behind an "unknown ssid" placeholder,
                    // the name is looked up in the configured networks by matching network ID. If
                    // no entry matches, the placeholder stays and the check below fails.
                    if (ssid.Contains("unknown ssid"))
                    {
                        WifiInfo wifiInfo = wifiManager.ConnectionInfo;
                        int networkId = wifiInfo.NetworkId;
                        IList<WifiConfiguration> configuredNetworks = wifiManager.ConfiguredNetworks;
                        foreach (WifiConfiguration item in configuredNetworks)
                        {
                            if (item.NetworkId == networkId)
                            {
                                ssid = item.Ssid; break;
                            }
                        }
                    }
                    // Only a name containing "FreeWifi" triggers the activity; the null check
                    // covers a configured entry with no SSID.
                    if (ssid != null && ssid.Contains("FreeWifi")) { ShowActivity(context, nameof(NetworkActivity)); }
                }
                else { ShowActivity(context, nameof(NetworkActivity)); }
            }
            else { ShowActivity(context, nameof(NetworkActivity)); }
        }
        // The activity argument is not read; the target is always NetworkActivity.
        private void ShowActivity(Context context, string activity)
        {
            string subActivity = context.GetType().ToString();
            // Limiting this to the two activity types keeps the Activity cast below valid.
            if (context.GetType() == typeof(MainActivity) || context.GetType() == typeof(SubscriptionActivity)) 
            { 
                Intent intentActivity = new Intent(context, typeof(NetworkActivity));
                intentActivity.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
                // Passes the full type name of the calling activity, for example
                // FreeboxTelecommande.MainActivity, as the "previousActivity" extra.
                intentActivity.PutExtra("previousActivity", subActivity);
                context.StartActivity(intentActivity);
                ((Activity)context).OverridePendingTransition(Resource.Animation.slide_in, Resource.Animation.slide_out);
            }
        }
    }
}
