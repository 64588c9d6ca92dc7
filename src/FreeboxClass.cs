/*
 * Talks to a Freebox box and its players over the local network and keeps their remote codes in a
 * local SQLite database. FbxSearch queries the box's api_version endpoint, returns an FbxState and
 * leaves a readable message in fbxSearchResult. FbxPlayerSearch finds players through Zeroconf
 * while holding an Android multicast lock and appends them to freeboxPlayers. A player's position
 * in that list gives both its hdN host name and the index that CheckPlayerSave uses to look up its
 * saved code. FbxCommandCode sends one button press as an HTTP GET, maps the outcome to
 * PlayerCommandResponse and counts repeated timeouts in alertTimeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Zeroconf;
using Android.Net.Wifi;
using Android.Content;
using System.IO;
using SQLite;

namespace FreeboxTelecommande
{
    public class FreeboxClass
    {
        /// <summary>
        /// Outcome of FbxCommandCode, where Valide also covers timeouts under the rules applied
        /// there.
        /// </summary>
        public enum PlayerCommandResponse { Valide, Code_False, TimeOut, ConnectFailure, Unknown }
        /// <summary>
        /// Outcome of FbxSearch; Timeout and ExceptionHttp both come from a WebException and are
        /// told apart by its status.
        /// </summary>
        public enum FbxState { Success, Failed, Timeout, Exception, ExceptionHttp }
        public enum FbxPlayerScanResult { Success, Failed, Error }

        public string uidDevice;
        public string challenge;
        /// <summary>
        /// Detail of the last FbxSearch outcome, always prefixed "fbx server:" and overwritten on
        /// each call.
        /// </summary>
        public string fbxSearchResult = "";
        
        public string hostAdress;
        public string deviceName;
        public int servicePort;
        /// <summary>
        /// FbxPlayerSearch only appends to this list, so searching again adds the hosts again
        /// unless FbxDataClear runs first.
        /// </summary>
        public List<FreeboxPlayer> freeboxPlayers = new List<FreeboxPlayer>();  // liste des players trouvés
        /// <summary>
        /// Counts consecutive short-press timeouts in FbxCommandCode and stays between 0 and 20. It
        /// is reset by a successful reply, by any fallback to Valide and after reporting TimeOut.
        /// </summary>
        int alertTimeout;

        public void FbxDataClear()
        {
            // After clearing, the next FbxPlayerSearch numbers players from hd1 again.
            freeboxPlayers.Clear();
        }

        /// <summary>
        /// Returns an FbxState boxed as Enum, and callers read the detail text from
        /// fbxSearchResult.
        /// </summary>
        public async Task<Enum> FbxSearch()
        {
            try
            {
                // interrogation du Freebox
                System.Net.WebRequest request = System.Net.WebRequest.Create("http://mafreebox.freebox.fr/api_version");
                request.ContentType = "application/json";
                request.Method = "GET";
                // The timeout is in milliseconds, and a WebException with status Timeout is
                // reported as FbxState.Timeout below.
                request.Timeout = 2000;

                await Task.Delay(1000);

                // Request response:
                using (System.Net.WebResponse serviceResponse = await request.GetResponseAsync())
                {
                    // Open data stream:
                    if (((System.Net.HttpWebResponse)serviceResponse).StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // A status other than 200 OK is reported as Failed, with the status stored
                        // in the message.
                        fbxSearchResult = string.Format("fbx server: status code={0}", ((System.Net.HttpWebResponse)serviceResponse).StatusCode);
                        serviceResponse.Close();
                        return FbxState.Failed;
                    }
                    else
                    {
                        using (StreamReader sr = new StreamReader(serviceResponse.GetResponseStream()))
                        {
                            string html = sr.ReadToEnd();
                            // An empty or whitespace-only body also counts as Failed. Otherwise
                            // the raw body is stored after the prefix and Success is returned.
                            if (string.IsNullOrWhiteSpace(html))
                            {
                                fbxSearchResult = "fbx server: String.IsNullOrWhiteSpace";
                                serviceResponse.Close();
                                return FbxState.Failed;
                            }
                            else
                            {
                                fbxSearchResult = "fbx server: " + html;
                                serviceResponse.Close();
                                return FbxState.Success;
                            }
                        }
                    }
                }
            }   // end try
            catch (System.Net.WebException e1)
            {
                fbxSearchResult = string.Format("fbx server: WebException={0}", e1.Status);

                // Only a timeout gets its own state. Every other WebException status, e.g.
                // ConnectFailure or NameResolutionFailure, maps to ExceptionHttp.
                if (e1.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    return FbxState.Timeout;
                }
                // Closes the HTTP error response if the exception carries one, so its connection
                // is released.
                var response = e1.Response as System.Net.HttpWebResponse;
                response?.Close();
                return FbxState.ExceptionHttp;
            }   // end catch
            catch (Exception e2)
            {
                // Any other exception maps to FbxState.Exception, and only its type name is
                // recorded.
                fbxSearchResult = string.Format("fbx server: Exception={0}", e2.GetType().Name);
                return FbxState.Exception;
            }   // end catch
        }

        //--------------
        public async Task FbxPlayerSearch(Context context, string serviceBroadcast, TimeSpan scanTime)  // serviceBroadcast = "_http._tcp.local." "_hap._tcp.local." "_googlecast._tcp.local." "_services._dns-sd._udp.local."
        {
            WifiManager wm = (WifiManager)context.GetSystemService(Context.WifiService);
            // The multicast lock lets the Wi-Fi interface receive the multicast mDNS replies that
            // Zeroconf listens for. It is held for the whole ResolveAsync call and released on
            // each path below.
            WifiManager.MulticastLock mlock = wm.CreateMulticastLock("Zeroconf lock");

            try
            {
                // on multiCast
                mlock.Acquire(); IReadOnlyList<IZeroconfHost> results;
                /*
                 Service Type Description(s)                     
                _axis-video._tcp.local.                         AXIS network video product 
                _daap._tcp.local.                               Digital Audio Access Protocol (iTunes) 
                _ftp._tcp.local.                                File Transfer Protocol 
                _hap._tcp.local.                                Apple Home Automation Protocol/HomeKit 
                _http._tcp.local.                               World Wide Web 
                _https._tcp.local.                              Secure Web Site 
                _googlecast._tcp.local.                         Google Chromecast 
                _ipp._tcp.local.                                Internet Printing Protocol 
                _ladp._tcp.local.                               Lightweight Directory Access Protocol 
                _scanner._tcp.local.                            Scanner service 
                _sip._tcp.local.                                SIP (VoIP) Telephone 
                _sleep-proxy._tcp.local.                        Bonjour Sleep Proxy 
                _ssh._tcp.local.                                Secure Remote Login Protocol 
                _nfs._tcp.local.                                Unix NFS service 
                _iptable._tcp.local.                            Unit test entry, usually not advertised 
                _services._dns-sd._udp.local                    Service type enums: DNS-SD meta-query 
                 */
                results = await ZeroconfResolver.ResolveAsync(serviceBroadcast, scanTime);

                // Each resolved host becomes a player made from its display name and IP address.
                if (results.Count != 0)
                {
                    foreach (IZeroconfHost host in results)
                    {
                        // hd is numbered from the list's current size, so with two players already
                        // listed the first new host becomes "hd3", matching the playerIndex + 1
                        // host used by FbxCommandCode.
                        FreeboxPlayer freeboxPlayer = new FreeboxPlayer()
                        {
                            name = host.DisplayName,
                            hd = "hd" + (freeboxPlayers.Count + 1).ToString(),
                            deviceId = host.IPAddress,
                        };

                        // Adding the new player found to the registered list
                        freeboxPlayers.Add(freeboxPlayer);
                    }
                    // The lock is released in both branches and in the catch, whether or not hosts
                    // were found and whether or not the resolve threw.
                    mlock.Release();     // off multiCast
                }
                else
                {
                    mlock.Release();     // off multiCast
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed, so the caller only sees that freeboxPlayers did not
                // grow.
                mlock.Release();     // off multiCast
            }
        }

        //  Scannning for depugging
        public async Task<string> FbxPlayerScan(Context context)
        {
            WifiManager wm = (WifiManager)context.GetSystemService(Context.WifiService);
            // This scan takes a separate multicast lock of its own and releases it on both the
            // success and exception paths.
            WifiManager.MulticastLock mlock = wm.CreateMulticastLock("Zeroconf lock");
            try
            {
                List<string> result = new List<string>();

                // on multiCast
                mlock.Acquire();

                // We browse for all available service types with the default TimeSpan; resolving all of them takes a long time
                {
                    // Asks which service types are advertised, then resolves all of them in one
                    // call with the library's default scan time.
                    var domains = await ZeroconfResolver.BrowseDomainsAsync();
                    var responses = await ZeroconfResolver.ResolveAsync(domains.Select(g => g.Key));

                    foreach (var resp in responses)
                    {
                        // Adds one entry per host, followed by one entry per service with its
                        // properties serialized to JSON.
                        result.Add("resp name:" + resp.DisplayName + " / resp id:" + resp.Id + " / resp ip:" + resp.IPAddress);

                        foreach (var service in resp.Services.Values)
                        {
                            string properties = JsonConvert.SerializeObject(service.Properties);
                            result.Add("service name:" + service.Name + "\nproperties:" + properties);
                        }
                    }
                }

                mlock.Release();     // off multiCast
                // Entries are separated by a blank line.
                return string.Join("\n\n", result);
            }
            catch (Exception ex)
            {
                mlock.Release();     // off multiCast
                // On failure, returns the exception type name instead of scan output, once the
                // lock is released.
                return "FbxPlayerScan:" + ex.GetType().Name;
            }
        }

        public bool CheckPlayerSave(Context context, int playerIndex)
        {
            // Uses the same database file in the Personal folder as PlayerCodeSave and
            // PlayerCodeDelete.
            string dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "database.db");
            SQLiteConnection conn = new SQLiteConnection(dbPath, true);

            // insertion de variable SQL : https://stackoverflow.com/questions/14346553/with-sqlite-net-and-xamarin-how-can-i-query-a-table-with-a-custom-sql-statement

            // check if table exist
            var playerTable = conn.Table<FreeboxPlayer>();
            // GetTableInfo returns no columns for a missing table, so a count of zero means the
            // table must be created before it is queried.
            if (conn.GetTableInfo(playerTable.Table.TableName).Count == 0)
            {
                conn.CreateTable<FreeboxPlayer>();  // if not create
            }

            // check if table is empty
            if (playerTable.Count() != 0)
            {
                // playerIndex must be a valid index into freeboxPlayers, and rows are matched by
                // player name only. PlayerCodeSave inserts a new row on each call, so several rows
                // can share a name, and FirstOrDefault keeps the first one the query returns.
                var playerCodeInfo = conn.Query<FreeboxPlayer>("SELECT * FROM " + playerTable.Table.TableName + " WHERE name = ?", freeboxPlayers[playerIndex].name).FirstOrDefault();
                if (playerCodeInfo != null)
                {
                    // A match copies the stored code into the static MainActivity.fbxPlayerCode
                    // and returns true. An empty table or no match returns false and leaves that
                    // field unchanged.
                    MainActivity.fbxPlayerCode = playerCodeInfo.code;
                    conn.Close(); return true;
                }
                conn.Close(); return false;
            }
            conn.Close(); return false;
        }

        public void PlayerCodeSave(Context context, string playerName, string code)
        {
            string dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "database.db");
            SQLiteConnection conn = new SQLiteConnection(dbPath, true);

            // check if table exist
            var table = conn.Table<FreeboxPlayer>();
            if (conn.GetTableInfo(table.Table.TableName).Count == 0)
            {
                conn.CreateTable<FreeboxPlayer>();  // if not create
            }

            // Only name and code are set, so hd and deviceId stay null in the stored row.
            FreeboxPlayer player = new FreeboxPlayer();
            player.name = playerName;
            player.code = code;
            // Always adds a new row and never replaces an earlier row for the same name.
            conn.Insert(player);
            conn.Close();
        }

        public void PlayerCodeDelete(Context context)
        {
            string dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "database.db");
            SQLiteConnection conn = new SQLiteConnection(dbPath, true);

            // purge player list
            conn.DeleteAll<FreeboxPlayer>();

            conn.Close();
        }

        /// <summary>
        /// http://hdx.freebox.fr/pub/remote_control?code='REMOTE_CODE'&key='KEY'[&long=true]
        /// </summary>
        public async Task<Enum> FbxCommandCode(int playerIndex, string codeTel, string buttonCode, bool longClick)  // playerIndex commence par 0 pour le premier, et code de la télécommande
        {
            // playerIndex is zero-based while the player hosts are numbered from 1, so index 0
            // addresses hd1.freebox.fr.
            playerIndex++;
            // longClick becomes "true" or "false" for the long parameter, while codeTel and
            // buttonCode are inserted as given, with no URL encoding.
            string fbxCommand = string.Format("http://hd{0}.freebox.fr/pub/remote_control?code={1}&key={2}&long={3}", playerIndex, codeTel, buttonCode, longClick.ToString().ToLower());

            try
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create(fbxCommand); 
                request.Method = "GET";
                request.Timeout = 1000;

                // Request response:
                using (System.Net.WebResponse serviceResponse = await request.GetResponseAsync())
                {
                    if (((System.Net.HttpWebResponse)serviceResponse).StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        serviceResponse.Close(); return PlayerCommandResponse.Unknown;
                    }
                    serviceResponse.Close();
                    // A successful reply resets the timeout counter.
                    alertTimeout = 0;
                    return PlayerCommandResponse.Valide;    // valid
                }
            }
            catch (System.Net.WebException e1)
            {
                e1.Response?.Close();
                // For a long press, ConnectFailure, ProtocolError and UnknownError map to their
                // own results. Any other status, including Timeout, counts as Valide and resets
                // the counter.
                if (longClick)
                {
                    switch (e1.Status)
                    {
                        case System.Net.WebExceptionStatus.ConnectFailure:   // à l'envoie code d'erreur (code d'erreur = ConnectFailure)
                            return PlayerCommandResponse.ConnectFailure;   // connection failed
                        case System.Net.WebExceptionStatus.ProtocolError:    // à l'envoie mauvais code FBX  (code d'erreur = ProtocolError)
                            return PlayerCommandResponse.Code_False;   // url incorrec
                        case System.Net.WebExceptionStatus.UnknownError:         // exception inconnu
                            return PlayerCommandResponse.Unknown;   // echec
                    }
                    alertTimeout = 0;
                    return PlayerCommandResponse.Valide;    // valide  (code d'erreur = Timeout)
                }
                else
                {
                    switch (e1.Status)
                    {
                        case System.Net.WebExceptionStatus.Timeout:   // à l'envoie bon code FBX (code d'erreur = 14)
                            // Short-press timeouts count as sent. Starting from 0, the first 20
                            // consecutive timeouts return Valide and raise alertTimeout to 20,
                            // then the 21st returns TimeOut and resets it to 0.
                            if (alertTimeout < 20) { alertTimeout++; return PlayerCommandResponse.Valide; }   // valide
                            else if (alertTimeout == 20) { alertTimeout = 0; return PlayerCommandResponse.TimeOut; }   // time out
                            break;
                        case System.Net.WebExceptionStatus.ConnectFailure:   // à l'envoie code d'erreur (code d'erreur = ConnectFailure)
                            return PlayerCommandResponse.ConnectFailure;   // connection failed
                        case System.Net.WebExceptionStatus.ProtocolError:    // à l'envoie mauvais code FBX  (code d'erreur = ProtocolError)
                            return PlayerCommandResponse.Code_False;   // url incorrec
                        case System.Net.WebExceptionStatus.UnknownError:         // exception inconnu
                            return PlayerCommandResponse.Unknown;   // echec
                    }
                    // Statuses not listed above fall through to Valide and reset the counter.
                    alertTimeout = 0;
                    return PlayerCommandResponse.Valide;    // valide  (code d'erreur = Timeout)
                }
            }
            catch (Exception e2)
            {
                // Any non-web exception, for example a UriFormatException from WebRequest.Create,
                // maps to Unknown.
                return PlayerCommandResponse.Unknown;   // echec
            }
        }   // fin de fonction
    }

}
