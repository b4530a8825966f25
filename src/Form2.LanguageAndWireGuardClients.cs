/*
 * Re-applies localized text to the form's controls, traffic chart, tiles, tray menu and status
 * line, and refreshes WireGuard client data from the portal API. The API base URL comes from an
 * environment variable, or from a built-in default when that variable is unset. The WireGuard
 * refresh fetches the logged-in user's configs and flattens each entry into a string dictionary.
 * It keeps the result only when at least one entry builds a valid server item: it then stores the
 * compact JSON in apiWireguardServersJson and rebuilds the wireguardClientIps and
 * wireguardEndpoints maps. Any failure is swallowed and leaves those fields as they were.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// Each control is null-checked on its own, so controls that are still null are skipped
        /// while the rest get their text; the calls at the end run regardless.
        /// </summary>
        private void UpdateLanguage()
        {
            if (lblWelcome != null)
                lblWelcome.Text = T("welcome") + ", " + loggedInUsername + "!";
            if (grpVlessConfig != null)
                grpVlessConfig.Text = T("vlessConfig");
            if (grpSavedConfigs != null)
                grpSavedConfigs.Text = T("savedConfigs");
            // Only text currently drawn in gray is replaced, so text in any other color is left as
            // is.
            if (txtVlessConfig != null && txtVlessConfig.ForeColor == Color.Gray)
                txtVlessConfig.Text = T("pasteConfig");
            if (btnAddConfig != null)
                btnAddConfig.Text = T("addConfig");
            if (btnDeleteConfig != null)
                btnDeleteConfig.Text = T("deleteConfig");
            if (btnConnect != null)
                btnConnect.Text = T("connect");
            if (btnDisconnect != null)
                btnDisconnect.Text = T("disconnect");
            if (grpConnectionInfo != null)
                grpConnectionInfo.Text = T("connectionInfo");
            if (lblStatusLabel != null)
                lblStatusLabel.Text = T("status") + ":";
            if (lblIPLabel != null)
                lblIPLabel.Text = T("ipAddress") + ":";
            if (lblDownloadLabel != null)
                lblDownloadLabel.Text = T("downloadSpeed") + ":";
            if (lblUploadLabel != null)
                lblUploadLabel.Text = T("uploadSpeed") + ":";
            if (lblExpiryLabel != null)
                lblExpiryLabel.Text = T("expiryLabel") + ":";
            if (lblPingLabel != null)
                lblPingLabel.Text = T("pingLabel");
            if (btnSupport != null)
                btnSupport.Text = T("support");
            if (btnAbout != null)
                btnAbout.Text = T("about");
            if (btnSecurity != null)
                btnSecurity.Text = T("security");
            // The button shows just the language code, while its tooltip pairs the translated word
            // for language with that code.
            if (btnLanguage != null)
                btnLanguage.Text = AppInfo.LanguageCode(currentLanguage);
            if (btnLanguageTip != null && btnLanguage != null)
                btnLanguageTip.SetToolTip(btnLanguage, T("language") + " — " + AppInfo.LanguageCode(currentLanguage));
            if (btnLogout != null)
                btnLogout.Text = T("logout");
            if (lblCopyright != null)
                lblCopyright.Text = T("copyright");
            if (lblVersion != null)
                lblVersion.Text = T("version");
            if (rdoVless != null) rdoVless.Text = T("vlessMode");
            if (rdoWireguard != null) rdoWireguard.Text = T("wireguardMode");
            if (chkAutoStart != null) chkAutoStart.Text = T("autoStart");
            if (chkAutoConnect != null) chkAutoConnect.Text = T("autoConnect");
            if (chkTunMode != null) chkTunMode.Text = T("tunMode");
            if (chkGameMode != null) chkGameMode.Text = T("gameMode");
            if (lblGameNodeCaption != null) lblGameNodeCaption.Text = T("gameModeNode") + ":";
            if (lblGameLossCaption != null) lblGameLossCaption.Text = T("gameModeLoss") + ":";
            if (lblServerSelect != null) lblServerSelect.Text = T("selectServer");
            // The refresh button is relabelled only while enabled; while disabled it keeps
            // whatever text it has.
            if (btnRefresh != null && btnRefresh.Enabled) btnRefresh.Text = T("refreshBtn");
            if (lblDurationLabel != null) lblDurationLabel.Text = T("durationLabel");
            if (trafficChart != null)
            {
                trafficChart.ChartTitle = T("chartTitle");
                trafficChart.DurationLabel = T("durationLabel");
                trafficChart.DownloadLabel = T("downloadMbps");
                trafficChart.UploadLabel = T("uploadMbps");
                trafficChart.NoDataLabel = T("noTrafficData");
                trafficChart.TrafficTabLabel = T("trafficTab");
                trafficChart.DurationTabLabel = T("timeTab");
                // Invalidate makes the chart repaint with the new labels.
                trafficChart.Invalidate();
            }
            if (tileDownload != null) tileDownload.Label = T("downloadMbps");
            if (tileUpload != null) tileUpload.Label = T("uploadMbps");
            if (tilePing != null) tilePing.Label = T("pingLabel");
            if (tileIP != null) tileIP.Label = T("ipAddress");
            if (serverSelector != null) SyncServerSelectorFromCombo();
            UpdateDurationDisplay();
            RefreshConfigList();

            UpdateTrayMenuLanguage();

            // When disconnected, the status always becomes the translated not-connected text. When
            // connected, it is rewritten only if its value is shown in the success color, so a
            // status in any other color keeps its wording.
            if (!isConnected)
                UpdateConnectionStatus(T("notConnected"));
            else if (lblStatusValue != null && lblStatusValue.ForeColor == DarkTheme.Success)
                UpdateConnectionStatus(T("connected"));
        }

        // Base URL for web / token / VLESS API.
        internal static string ApiBaseUrl
        {
            get
            {
                // A non-blank environment value wins, with every trailing slash trimmed: a value
                // ending in "//" loses both, so appended paths starting with "/" do not double it.
                var v = Environment.GetEnvironmentVariable("VPNCLIENT_API_BASE");
                if (!string.IsNullOrWhiteSpace(v))
                    return v.TrimEnd('/');
                return "https://portal.service.example";
            }
        }

        private async Task RefreshWireGuardClientsAsync()
        {
            try
            {
                // Without a logged-in user nothing is requested and the stored data stays as it
                // was.
                if (string.IsNullOrWhiteSpace(loggedInUsername)) return;

                // The username is escaped so characters such as spaces or "&" cannot break the
                // query string.
                string url = $"{ApiBaseUrl}/app/api_get_wireguard_configs.php?username={Uri.EscapeDataString(loggedInUsername)}";
                using (var client = new HttpClient())
                {
                    // A request slower than 12 seconds throws, and the catch below swallows it.
                    client.Timeout = TimeSpan.FromSeconds(12);
                    string raw = await client.GetStringAsync(url);
                    dynamic resp = JsonConvert.DeserializeObject(raw);
                    // The response must contain success set to true; a missing, null or false
                    // value returns early with the stored data unchanged.
                    if (resp == null || !(resp.success != null && (bool)resp.success)) return;

                    JArray configs = resp.configs as JArray;
                    if (configs == null) return;

                    // The compact JSON of the whole array is captured here, but it is stored only
                    // after validation succeeds.
                    string configsJson = configs.ToString(Formatting.None);

                    var rows = new List<Dictionary<string, string>>();
                    foreach (var item in configs)
                    {
                        // Array items that are not JSON objects are skipped.
                        if (!(item is JObject o)) continue;
                        var dict = new Dictionary<string, string>();
                        foreach (var prop in o.Properties())
                        {
                            // A null becomes an empty string, and a string keeps its raw value.
                            // Other types become compact JSON text, so the number 51820 becomes
                            // "51820" and true becomes "true".
                            if (prop.Value == null || prop.Value.Type == JTokenType.Null)
                                dict[prop.Name] = "";
                            else
                                dict[prop.Name] = prop.Value.Type == JTokenType.String
                                    ? prop.Value.ToString()
                                    : prop.Value.ToString(Formatting.None);
                        }
                        rows.Add(dict);
                    }

                    // BuildWireGuardServerItem serves here only as a validity test; the items it
                    // builds are discarded.
                    int validCount = 0;
                    foreach (var dict in rows)
                    {
                        ServerItem item = BuildWireGuardServerItem(dict);
                        if (item != null)
                            validCount++;
                    }
                    // If no entry is valid, the stored JSON and the maps keep their previous
                    // values.
                    if (validCount == 0)
                        return;

                    // The JSON is stored before the maps are rebuilt, and the rebuild may still
                    // keep the old maps if no entry has an IP or endpoint.
                    apiWireguardServersJson = configsJson;
                    RebuildWireGuardIdentityMaps(rows);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds case-insensitive maps from client key to client IP and to endpoint. Entries that
        /// fail BuildWireGuardServerItem are skipped, and when two entries share a key the later
        /// one wins.
        /// </summary>
        private void RebuildWireGuardIdentityMaps(List<Dictionary<string, string>> entries)
        {
            try
            {
                if (entries == null) return;
                var ips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var eps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dict in entries)
                {
                    ServerItem item = BuildWireGuardServerItem(dict);
                    if (item == null) continue;
                    // ClientName is the key, with Name used when ClientName is blank; entries
                    // where both are blank are skipped.
                    string key = !string.IsNullOrWhiteSpace(item.ClientName) ? item.ClientName : item.Name;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    if (!string.IsNullOrEmpty(item.ClientIp)) ips[key] = item.ClientIp;
                    if (!string.IsNullOrEmpty(item.Endpoint)) eps[key] = item.Endpoint;
                }
                // Each map is replaced only when it gained at least one entry, so an empty result
                // keeps the previous map.
                if (ips.Count > 0) wireguardClientIps = ips;
                if (eps.Count > 0) wireguardEndpoints = eps;
            }
            catch (Exception)
            {
            }
        }
    }
}
