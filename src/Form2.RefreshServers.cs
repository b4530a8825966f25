/*
 * Logs in again with the stored username and password and copies the JSON reply into form fields:
 * the raw VLESS and WireGuard server JSON, the account expiry and package name, two WireGuard
 * lookup tables and per-server package entries. The steps run in a fixed order because the package
 * loop reads the client-IP and endpoint tables built just before it. Parsing problems in each
 * optional section are swallowed so earlier results survive. Any other exception falls through to
 * the outer catch, which returns false. showDialogs only decides whether message boxes appear; the
 * return value is the same either way.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Win32;
using static System.Net.WebRequestMethods;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        // ================= REFRESH SERVERS API =================
        // Posts the already-stored credentials to the login endpoint again and
        // reloads the vless_servers / wireguard_servers JSON, the expiry date, the
        // package name, the WireGuard lookup tables and the package access data.
        // Returns true when the request succeeded and the response was accepted.
        private async Task<bool> RefreshServersAsync(bool showDialogs)
        {
            try
            {
                var client = HttpClientProvider.Client;

                // The credentials go out as an application/x-www-form-urlencoded body, so the
                // library escapes any special characters in the password.
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", loggedInUsername),
                    new KeyValuePair<string, string>("password", loggedInPassword)
                });

                var response = await client.PostAsync(ApiBaseUrl + "/app/api_login.php", formData);

                // A non-2xx status stops here, before any stored server data is touched.
                if (!response.IsSuccessStatusCode)
                {
                    if (showDialogs) MessageBox.Show(T("connectionError"), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                string responseString = await response.Content.ReadAsStringAsync();
                // The untyped Newtonsoft result is used as dynamic. A property missing from a JSON
                // object reads as null, which is what the many null checks below rely on.
                dynamic jsonResponse = JsonConvert.DeserializeObject(responseString);

                // If the success field is missing, casting null to bool throws, and the outer
                // catch then returns false.
                if (jsonResponse == null || !(bool)jsonResponse.success)
                {
                    // The null-conditional call means a null reply adds nothing after the message
                    // text instead of throwing.
                    if (showDialogs) MessageBox.Show(T("refreshFail") + " " + (string)(jsonResponse?.message), T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // Each field below is overwritten only when present, so an absent key keeps the
                // value from the previous refresh.
                if (jsonResponse.vless_servers != null)
                {
                    apiVlessServersJson = jsonResponse.vless_servers.ToString();
                }
                if (jsonResponse.wireguard_servers != null)
                {
                    apiWireguardServersJson = jsonResponse.wireguard_servers.ToString();
                }

                // This runs after the raw JSON strings are stored and before the lookup tables
                // below are rebuilt.
                await RefreshWireGuardClientsAsync();

                // Refresh the expiry date and the package name shown for the account.
                if (jsonResponse.expiry_date != null)
                {
                    try
                    {
                        DateTime parsedExpiry;
                        // TryParse uses the current culture. A date it cannot read leaves the
                        // previous apiExpiryDate in place.
                        if (DateTime.TryParse(jsonResponse.expiry_date.ToString(), out parsedExpiry))
                        {
                            apiExpiryDate = parsedExpiry;
                        }
                    }
                    catch { }
                }
                if (jsonResponse.package_name != null)
                {
                    apiPackageName = jsonResponse.package_name.ToString();
                }

                // Rebuild the WireGuard lookup tables, keyed by the raw server name.
                wireguardClientIps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Both tables are replaced, not cleared, so entries from the last refresh are gone
                // even if this reply has no wireguard_servers.
                wireguardEndpoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    // Parse the "Address =" / "Endpoint =" lines directly out of each
                    // raw config string.
                    if (jsonResponse.wireguard_servers != null)
                    {
                        foreach (var serverEntry in jsonResponse.wireguard_servers)
                        {
                            string serverName = serverEntry.name != null ? serverEntry.name.ToString() : "";
                            string configString = serverEntry.config != null ? serverEntry.config.ToString() : "";
                            // Entries that lack a name or a config are skipped and produce no
                            // table entries.
                            if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(configString)) continue;

                            // Splitting on newline alone still handles CRLF text, because Trim on
                            // the next line removes the trailing carriage return.
                            string[] lines = configString.Split('\n');
                            foreach (var rawLine in lines)
                            {
                                string line = rawLine.Trim();

                                // The match is on the prefix only. If a config has more than one
                                // Address line, the last one wins for that server.
                                if (line.StartsWith("Address", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Format: "Address = 10.10.10.34/24" -> want "10.10.10.34"
                                    var parts = line.Split('=');
                                    if (parts.Length >= 2)
                                    {
                                        string addr = parts[1].Trim();
                                        int slashIndex = addr.IndexOf('/');
                                        string ipOnly = slashIndex >= 0 ? addr.Substring(0, slashIndex) : addr;
                                        if (!string.IsNullOrEmpty(ipOnly))
                                        {
                                            wireguardClientIps[serverName] = ipOnly;
                                        }
                                    }
                                }
                                else if (line.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Format: "Endpoint = host:port"
                                    var parts = line.Split('=');
                                    if (parts.Length >= 2)
                                    {
                                        // A host:port value contains no '=', so parts[1] holds the
                                        // whole endpoint.
                                        string endpoint = parts[1].Trim();
                                        if (!string.IsNullOrEmpty(endpoint))
                                        {
                                            wireguardEndpoints[serverName] = endpoint;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Non-fatal: keep whatever mapping was built so far.
                }

                // ================= PACKAGE ACCESS DATA =================
                // The top-level "packages" array gives, per entry, a package name, the
                // server name it is valid for and its expiry date. Each entry is stored
                // under the lower-cased, trimmed server name together with the matching
                // WireGuard client IP and endpoint.
                serverPackages.Clear();
                // serverPackages is cleared in place, unlike the WireGuard tables, so any other
                // reference to the same dictionary sees it empty.
                try
                {
                    if (jsonResponse.packages != null)
                    {
                        foreach (var pkgEntry in jsonResponse.packages)
                        {
                            string packageName = pkgEntry.package_name != null ? pkgEntry.package_name.ToString() : "";
                            string serverNamesString = pkgEntry.server_name != null ? pkgEntry.server_name.ToString() : "";
                            string expiryRaw = pkgEntry.expiry_date != null ? pkgEntry.expiry_date.ToString() : "";
                            // Entries without a server name are dropped, because the name is the
                            // storage key.
                            if (string.IsNullOrEmpty(serverNamesString)) continue;

                            DateTime? parsedExpiry = null;
                            if (!string.IsNullOrEmpty(expiryRaw))
                            {
                                DateTime parsed;
                                if (DateTime.TryParse(expiryRaw, out parsed))
                                {
                                    parsedExpiry = parsed;
                                }
                            }

                            string clientIp = "";
                            string endpoint = "";
                            // The match is an ordinal, case-sensitive substring test in either
                            // direction. For example, server_name "DE-1" matches the key "DE-1 WG"
                            // because the key contains it. The first matching key met during
                            // enumeration wins.
                            foreach (KeyValuePair<string, string> kv in wireguardClientIps)
                            {
                                if (serverNamesString.Contains(kv.Key) || kv.Key.Contains(serverNamesString))
                                {
                                    clientIp = kv.Value;
                                    string ep;
                                    // The endpoint is read under the same key, so it stays empty
                                    // if that server's config had no Endpoint line.
                                    if (wireguardEndpoints.TryGetValue(kv.Key, out ep)) endpoint = ep;
                                    break;
                                }
                            }

                            // ToLower uses the current culture. Two packages whose names reduce to
                            // the same key overwrite each other, and the last one wins.
                            string name = serverNamesString.ToLower().Trim();
                            // Catches names that were only whitespace, which pass the earlier
                            // emptiness check but become empty after Trim.
                            if (string.IsNullOrEmpty(name)) continue;

                            serverPackages[name] = new ServerPackageInfo
                            {
                                PackageName = packageName,
                                ServerName = serverNamesString,
                                ExpiryDate = parsedExpiry,
                                ClientIp = clientIp,
                                Endpoint = endpoint
                            };
                        }
                    }
                }
                catch (Exception)
                {
                    // Non-fatal: keep whatever entries were parsed so far.
                }

                // Refresh the server dropdown and the expiry display on the UI thread.
                if (!IsDisposed && IsHandleCreated)
                {
                    // The handle check avoids Invoke on a form that was never shown or is already
                    // closed. Any UI exception is swallowed, so the refresh still counts as
                    // successful.
                    try
                    {
                        if (InvokeRequired)
                        {
                            // Invoke blocks until the three calls have finished on the UI thread,
                            // so the cache save below runs after the dropdown is rebuilt.
                            Invoke((MethodInvoker)delegate
                            {
                                PopulateServerDropdown();
                                UpdateExpiryDisplay();
                                OnServerListRefreshed();
                            });
                        }
                        else
                        {
                            PopulateServerDropdown();
                            UpdateExpiryDisplay();
                            OnServerListRefreshed();
                        }
                    }
                    catch { }
                }

                // The cache is saved even when the UI update was skipped because the form was
                // disposed.
                SaveServerCacheIfAvailable();

                if (showDialogs) MessageBox.Show(T("refreshSuccess"), T("successTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // This also catches network failures, invalid JSON and dynamic binding errors from
                // anything not guarded above.
                if (showDialogs) MessageBox.Show(T("errorTitle") + ": " + ex.Message, T("errorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
