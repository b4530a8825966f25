using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// Returns the value after '=' on the first line that starts with Endpoint, ignoring case.
        /// For a line 'Endpoint = host:51820' it returns 'host:51820', port included. An Endpoint
        /// line without '=' is skipped and the search goes on. Blank input, no match or any
        /// exception gives an empty string.
        /// </summary>
        private static string ExtractWireGuardEndpoint(string rawConfig)
        {
            if (string.IsNullOrWhiteSpace(rawConfig))
            {
                return "";
            }
            try
            {
                // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF and LF files
                // alike and drops the empty pieces between CR and LF.
                foreach (string line in rawConfig.Split(new char[]
                {
                    '\r',
                    '\n'
                }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string tl = line.Trim();
                    if (tl.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        int eq = tl.IndexOf('=');
                        if (eq >= 0)
                            return tl.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Returns IPv4 text for host, or an empty string for blank input, no IPv4 result or any
        /// exception, including a failed DNS lookup.
        /// </summary>
        private static string ResolveHostToIPv4(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return "";
            try
            {
                // A literal address is never sent to DNS. IPv4 comes back as IPAddress.ToString
                // formats it, and a literal IPv6 address gives an empty string.
                if (IPAddress.TryParse(host, out var ip))
                {
                    return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? ip.ToString() : "";
                }
                // Dns.GetHostAddresses blocks the calling thread until resolution ends. Only the
                // first IPv4 entry is returned, and IPv6 results are skipped.
                foreach (var addr in Dns.GetHostAddresses(host))
                {
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return addr.ToString();
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Returns the adapter name of the active gateway from NetworkHelper, or an empty string
        /// when the call fails, throws or gives no name. The gateway IP itself is discarded.
        /// </summary>
        private static string ResolveActiveAdapterAlias()
        {
            try
            {
                string gatewayIp, adapterName;
                if (NetworkHelper.TryGetActiveGateway(out gatewayIp, out adapterName) && !string.IsNullOrEmpty(adapterName))
                    return adapterName;
            }
            catch (Exception)
            {
            }
            return "";
        }

        
        /// <summary>
        /// Fills every caption of the about dialog from the localised T lookup before showing it
        /// modally. The version line appends the core version from SingBoxManager, and the using
        /// block disposes the dialog once it closes.
        /// </summary>
        private void btnAbout_Click(object sender, EventArgs e)
        {
            using (AboutForm about = new AboutForm())
            {
                about.IntroTitle = T("aboutIntroTitle");
                about.IntroBody = T("aboutIntroBody");
                about.SupportTitle = T("aboutSupportTitle");
                about.WebsiteLabel = T("aboutWebsite");
                about.EmailLabel = T("aboutEmail");
                about.HotlineLabel = T("aboutHotline");
                about.DeveloperLabel = T("aboutDeveloper");
                about.DeveloperName = T("aboutDeveloperName");
                about.CopyrightText = T("aboutCopyright");
                about.AutoStartText = T("autoStart");
                about.AutoStartOnText = T("aboutAutoStartOn");
                about.AutoStartOffText = T("aboutAutoStartOff");
                about.CloseText = T("aboutClose");
                about.VersionText = T("version") + "  •  Core: " + SingBoxManager.GetCoreVersion();
                about.Text = T("about");
                about.ShowDialog(this);
            }
        }

        /// <summary>
        /// When connected, the logout button is disabled while the confirmation is open so it can't
        /// be pressed twice. On Yes, the tunnel is torn down first and Logout still runs if that
        /// throws. On No, the button is re-enabled if the form and button still exist. When not
        /// connected, Logout runs at once without asking.
        /// </summary>
        private async void btnLogout_Click(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            if (isConnected)
            {
                if (btnLogout != null)
                {
                    btnLogout.Enabled = false;
                }
                if (MessageBox.Show(T("logoutConfirm"), T("logout"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // Errors from tearing down are swallowed so that logout always follows a
                        // Yes.
                        await DisconnectVLESS();
                    }
                    catch (Exception)
                    {
                    }
                    Logout();
                }
                else if (!IsDisposed && btnLogout != null)
                {
                    btnLogout.Enabled = true;
                }
            }
            else
            {
                Logout();
            }
        }

        private void txtVlessConfig_KeyDown(object sender, KeyEventArgs e)
        {
            if (txtVlessConfig == null)
            {
                return;
            }

            if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsText())
            {
                string clipboardText = Clipboard.GetText();
                if (clipboardText.Contains("vless://"))
                {
                    txtVlessConfig.Text = clipboardText;
                    txtVlessConfig.ForeColor = Color.Black;
                    e.SuppressKeyPress = true;
                }
            }
        }

        /// <summary>
        /// Turns pasted text into a saved config and makes it current. Returns false after a
        /// warning or error box when no link is found, parsing fails or anything throws. On success
        /// the entry is persisted and summarised to the user.
        /// </summary>
        private bool ParseAndSaveVlessConfig(string input)
        {
            try
            {
                VlessConfig config = null;
                string trimmedInput = input.TrimStart();
                // Text starting with [Interface], after leading whitespace, is kept whole as a
                // WireGuard config without parsing. Its UUID, server and port stay unset.
                if (trimmedInput.StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase))
                {
                    config = new VlessConfig
                    {
                        Protocol = "wireguard",
                        RawConfig = input,
                        Remark = "WireGuard Server"
                    };
                }
                else
                {
                    List<string> links = new List<string>();
                    int searchIndex = 0;
                    while ((searchIndex = input.IndexOf("vless://", searchIndex)) != -1)
                    {
                        int nextIndex = input.IndexOf("vless://", searchIndex + 8);
                        if (nextIndex == -1) nextIndex = input.Length;
                        links.Add(input.Substring(searchIndex, nextIndex - searchIndex).Trim());
                        searchIndex = nextIndex;
                    }

                    if (links.Count == 0)
                    {
                        MessageBox.Show(T("invalidConfig"), T("status"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    if (links.Count > 1)
                    {
                        MessageBox.Show(T("multipleConfigs"), T("status"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // Only the first link is parsed; the rest were collected only so the
                    // multiple-configs notice could be shown.
                    config = ParseSingleVlessUrl(links[0]);
                }

                if (config == null)
                {
                    MessageBox.Show(T("invalidConfig"), T("status"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Every import gets a fresh Id, even when it replaces an identical saved entry
                // below.
                config.Id = Guid.NewGuid().ToString();
                config.DateAdded = DateTime.Now;
                if (config.Protocol != "wireguard")
                {
                    // For VLESS, RawConfig holds the whole pasted input, extra links included, not
                    // just the parsed link.
                    config.RawConfig = input;
                }

                // A duplicate has the same UUID, server, port and protocol. WireGuard entries also
                // need identical raw text, since those other fields are empty for them. Removing
                // and re-adding moves the entry to the end of the list under its new Id.
                var existingConfig = savedConfigs.FirstOrDefault(c =>
                    c.UUID == config.UUID && c.Server == config.Server &&
                    c.Port == config.Port && c.Protocol == config.Protocol &&
                    (config.Protocol != "wireguard" || c.RawConfig == config.RawConfig));
                if (existingConfig != null)
                {
                    savedConfigs.Remove(existingConfig);
                }
                savedConfigs.Add(config);
                currentVlessConfig = config;
                SaveConfigs();

                string message = T("configParsed") + "\n\n" + (config.Protocol == "wireguard" ? "WireGuard Server" : config.ToString());
                // ExpireDate.Value is read here, so this branch needs IsExpiringSoon to be true
                // only when a date is set.
                if (config.IsExpiringSoon)
                {
                    message += "\n\n⚠️ " + T("expireWarning") + " " + config.ExpireDate.Value.ToString("yyyy-MM-dd HH:mm");
                }

                MessageBox.Show(message, T("vlessConfig"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a null input at TrimStart, ends in an error box showing
                // the exception message and a false result.
                MessageBox.Show(T("invalidConfig") + "\n\n" + ex.Message, T("status"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private VlessConfig ParseSingleVlessUrl(string vlessUrl)
        {
            try
            {
                string urlPart = vlessUrl.Substring(8);
                var result = new VlessConfig { Type = "tcp", Encryption = "none", Security = "none" };
                string[] mainParts = urlPart.Split('@');
                if (mainParts.Length < 2)
                {
                    return null;
                }

                result.UUID = mainParts[0];
                string[] remainingParts = mainParts[1].Split('?');
                // The host is everything before the first ':', and the port is the piece after it.
                string[] serverPort = remainingParts[0].Split(':');
                if (serverPort.Length < 2)
                {
                    return null;
                }

                result.Server = serverPort[0];
                // Without a query, the port piece can still carry the fragment, as in
                // host:443#Name, so the text from '#' on is cut off before parsing.
                if (!int.TryParse(serverPort[1].Split('#')[0], out int port))
                {
                    return null;
                }

                result.Port = port;
                // Without a '?', every field below keeps its default, except Security and
                // Fingerprint, which the reality rules further down may still set.
                if (remainingParts.Length > 1)
                {
                    // The fragment is cut from the query first, so parameters end at the first
                    // '#'.
                    Dictionary<string, string> queryParams = ParseQueryString(remainingParts[1].Split('#')[0]);
                    if (queryParams.TryGetValue("type", out string typeVal))
                    {
                        result.Type = typeVal;
                    }

                    if (queryParams.TryGetValue("encryption", out string encVal))
                    {
                        result.Encryption = encVal;
                    }

                    if (queryParams.TryGetValue("security", out string secVal))
                    {
                        result.Security = secVal;
                    }

                    if (queryParams.TryGetValue("flow", out string flowVal))
                    {
                        result.Flow = flowVal;
                    }

                    // The first alias found wins: sni, then servername, then host.
                    if (queryParams.TryGetValue("sni", out string sniVal) || queryParams.TryGetValue("servername", out sniVal) || queryParams.TryGetValue("host", out sniVal))
                    {
                        result.Sni = sniVal;
                    }

                    // Both the short and the long parameter names are accepted here and in the
                    // next few checks, and the short one is tried first.
                    if (queryParams.TryGetValue("pbk", out string pbkVal) || queryParams.TryGetValue("publickey", out pbkVal))
                    {
                        result.PublicKey = pbkVal;
                    }

                    if (queryParams.TryGetValue("sid", out string sidVal) || queryParams.TryGetValue("shortid", out sidVal))
                    {
                        result.ShortId = sidVal;
                    }

                    if (queryParams.TryGetValue("fp", out string fpVal) || queryParams.TryGetValue("fingerprint", out fpVal))
                    {
                        result.Fingerprint = fpVal;
                    }

                    if (queryParams.TryGetValue("spx", out string spxVal) || queryParams.TryGetValue("spiderx", out spxVal))
                    {
                        result.SpiderX = spxVal;
                    }

                    if (queryParams.TryGetValue("alpn", out string alpnVal))
                    {
                        result.Alpn = alpnVal;
                    }

                    if (queryParams.TryGetValue("servicename", out string serviceVal))
                    {
                        result.ServiceName = serviceVal;
                    }
                }

                // Auto-fix missing security when a reality public key is present
                if (result.Security == "none" || string.IsNullOrEmpty(result.Security))
                {
                    if (!string.IsNullOrEmpty(result.PublicKey))
                    {
                        result.Security = "reality";
                    }
                }
                // A reality config without a fingerprint gets chrome, whether reality came from
                // the link or from the fix above. This compare ignores case, while the 'none' test
                // above is exact.
                if (string.IsNullOrEmpty(result.Fingerprint) && string.Equals(result.Security, "reality", StringComparison.OrdinalIgnoreCase))
                {
                    result.Fingerprint = "chrome";
                }

                // The fragment is taken after the last '#', while the port and query were cut at
                // the first one. A tail such as 'q#a#b' therefore gives the remark 'b'.
                if (mainParts[1].Contains("#"))
                {
                    ParseFragment(mainParts[1].Substring(mainParts[1].LastIndexOf('#') + 1), result);
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a dictionary with lowercased keys from '&amp;'-separated pairs. Each pair splits
        /// only at its first '=', so values may contain '='. Pairs without '=' are dropped, and a
        /// repeated key keeps its last value. Only values are percent-decoded, and
        /// Uri.UnescapeDataString leaves '+' as it is.
        /// </summary>
        private Dictionary<string, string> ParseQueryString(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] pairs = query.Split('&');
            foreach (string pair in pairs)
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2)
                {
                    result[keyValue[0].ToLower()] = Uri.UnescapeDataString(keyValue[1]);
                }
            }

            return result;
        }

        /// <summary>
        /// Stores the whole decoded fragment as Remark, tabs included, then splits it on tabs.
        /// Fields 1 to 3 set Username, Location and Provider. Field 4 sets StartDate and field 5
        /// sets ExpireDate only when DateTime.TryParse accepts them under the current culture.
        /// Empty fields are removed, so later fields move one place left. Any exception keeps
        /// whatever was already set.
        /// </summary>
        private void ParseFragment(string fragment, VlessConfig config)
        {
            try
            {
                string decoded = Uri.UnescapeDataString(fragment);
                config.Remark = decoded;
                string[] parts = decoded.Split(new char[] { '\t', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                
                // Format: REMARK TAB NAME TAB LOCATION TAB PROVIDER TAB START_DATE TAB EXPIRE_DATE
                
                if (parts.Length >= 2)
                {
                    config.Username = parts[1];
                }
                if (parts.Length >= 3)
                {
                    config.Location = parts[2];
                }
                if (parts.Length >= 4)
                {
                    config.Provider = parts[3];
                }
                
                if (parts.Length >= 6 && DateTime.TryParse(parts[5], out DateTime endDate))
                {
                    config.ExpireDate = endDate;
                }
                
                if (parts.Length >= 5 && DateTime.TryParse(parts[4], out DateTime startDate))
                {
                    config.StartDate = startDate;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Connects using currentVlessConfig; a null config throws at the protocol check and takes
        /// the catch path. The manager runs off the UI thread. On success the session is marked
        /// connected and kept alive, and monitoring, the kill switch and DNS protection start. On
        /// failure the core and TUN error text is shown, the controls are restored and the
        /// auto-connect failure hook runs. The finally block always clears the in-progress and
        /// auto-connect flags.
        /// </summary>
        private async void ConnectVLESS()
        {
            if (IsDisposed)
            {
                return;
            }

            // Prevent double-connect: if a connect is already in progress, skip
            if (_connectInProgress)
            {
                return;
            }
            // Set before the first await on the UI thread, so a second call sees it at once. The
            // early returns above never set it, and finally clears it for every path inside try.
            _connectInProgress = true;

            // Reset reconnect state from previous session
            shouldMaintainConnection = false;
            reconnectAttemptCount = 0;

            // While this is true, ApplyConnectionLocks keeps the controls locked; both the finally
            // block and the disconnect path clear it.
            _connectionTransitionInFlight = true;
            ApplyConnectionLocks();

            // Update UI with connecting state
            UpdateConnectionStatus(T("connecting"));
            UpdateTrayIcon("connecting");

            if (btnConnect != null)
            {
                btnConnect.Enabled = false;
            }
            if (btnAddConfig != null)
            {
                btnAddConfig.Enabled = false;
            }
            if (btnDeleteConfig != null)
            {
                btnDeleteConfig.Enabled = false;
            }
            if (cmbSavedConfigs != null)
            {
                cmbSavedConfigs.Enabled = false;
            }
            if (txtVlessConfig != null)
            {
                txtVlessConfig.Enabled = false;
            }

            try
            {
                if (IsDisposed)
                {
                    return;
                }

                bool success = false;

                // WireGuard uses the raw text under the tunnel name wg0, which DisconnectVLESSCore
                // also passes. If wireGuardManager is null, success stays false and the failure
                // path runs.
                if (currentVlessConfig.Protocol == "wireguard")
                {
                    var wgConfig = new WireGuardManager.WireGuardConfig
                    {
                        Name = "wg0",
                        RawConfig = currentVlessConfig.RawConfig
                    };
                    if (wireGuardManager != null)
                    {
                        success = await Task.Run(() => wireGuardManager.Connect(wgConfig));
                    }
                }
                else
                {
                    if (preferTunMode)
                    {
                        // The TUN preflight and the game mode selection both finish before the
                        // config is built and the manager connects.
                        PreflightTunCheck();
                    }
                    if (gameModeEnabled)
                    {
                        await ApplyGameModeSelectionAsync();
                    }
                    var singBoxConfig = new SingBoxManager.VlessConfig
                    {
                        UUID = currentVlessConfig.UUID,
                        Server = currentVlessConfig.Server,
                        Port = currentVlessConfig.Port,
                        Type = currentVlessConfig.Type,
                        Encryption = currentVlessConfig.Encryption,
                        Security = currentVlessConfig.Security,
                        Flow = currentVlessConfig.Flow,
                        Sni = currentVlessConfig.Sni,
                        PublicKey = currentVlessConfig.PublicKey,
                        ShortId = currentVlessConfig.ShortId,
                        Fingerprint = currentVlessConfig.Fingerprint,
                        SpiderX = currentVlessConfig.SpiderX,
                        Alpn = currentVlessConfig.Alpn,
                        ServiceName = currentVlessConfig.ServiceName,
                        GameMode = gameModeEnabled
                    };
                    // Looks up the stored game measurement for this server and port so the labels
                    // reflect it before the connection starts.
                    currentGameMeasurement = GameModeService.FindByServer(gameMeasurements, singBoxConfig.Server, singBoxConfig.Port);
                    UpdateGameModeLabels();
                    // Appends to vpnclient.log next to the executable. Every I/O error is
                    // swallowed so logging cannot abort the connect.
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log"), "[CONNECT-TRY] " + currentVlessConfig.Server + ":" + currentVlessConfig.Port + " tun=" + preferTunMode + "\r\n"); } catch { }
                    if (SingBoxManager != null)
                    {
                        // The blocking Connect runs on a pool thread with true as the second
                        // argument and the TUN preference as the third. A null manager leaves
                        // success false.
                        success = await Task.Run(() => SingBoxManager.Connect(singBoxConfig, true, preferTunMode));
                    }
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log"), "[CONNECT-RESULT] success=" + success + "\r\n"); } catch { }
                }

                if (success)
                {
                    if (IsDisposed)
                    {
                        return;
                    }
                    // autoProxyEnabled becomes true when TUN is not active after connecting, so
                    // DisconnectVLESSCore knows to call ProxyManager.DisableProxy.
                    if (currentVlessConfig.Protocol != "wireguard" && SingBoxManager != null)
                    {
                        autoProxyEnabled = !SingBoxManager.IsTunModeActive();
                    }

                    SetConnectionState(TunnelState.Connected, "the connection succeeded", false);
                    shouldMaintainConnection = true;
                    reconnectAttemptCount = 0;

                    UpdateConnectionStatus(T("connected"));
                    UpdateTrayIcon("connected");
                    MarkConnectionStarted();

                    // A successful auto-connect stops its retry timer and zeroes its counters so
                    // no further attempt fires.
                    if (_isAutoConnecting)
                    {
                        _autoConnectHandled = true;
                        _pendingAutoConnect = false;
                        _autoConnectAttempts = 0;
                        try { if (_autoConnectTimer != null) _autoConnectTimer.Stop(); } catch { }
                    }

                    // Record the adapter so we can auto-reconnect if this same interface
                    // momentarily drops and is restored by Windows.
                    RecordCurrentAdapterSignature();

                    // Update notification icon to connected state
                    if (notifyIcon != null)
                    {
                        try
                        {
                            string trayText = "VPN Viet Nam - Đã kết nối\n" + currentVlessConfig.DisplayName;
                            // Keeps the tooltip at most 63 characters: a 70-character text becomes
                            // its first 60 plus '...'.
                            if (trayText.Length > 63)
                            {
                                trayText = trayText.Substring(0, 60) + "...";
                            }
                            notifyIcon.Text = trayText;
                        }
                        catch { }
                    }

                    if (menuItemConnect != null)
                    {
                        menuItemConnect.Enabled = false;
                    }
                    if (menuItemDisconnect != null)
                    {
                        menuItemDisconnect.Enabled = true;
                    }

                    if (btnConnect != null)
                    {
                        btnConnect.Enabled = false;
                    }
                    if (btnDisconnect != null)
                    {
                        btnDisconnect.Enabled = true;
                    }

                    if (speedTimer != null)
                    {
                        speedTimer.Start();
                    }
                    if (lblNetworkStatus != null)
                    {
                        lblNetworkStatus.Visible = false;
                    }

                    SaveCurrentState();
                    SaveLastSession();
                    UpdateExpiryDisplay();

                    // Start connection monitoring
                    StartPingMonitor();
                    EnableKillSwitch();
                    EnableDnsLeakProtection();
                    _trafficPingFailCount = 0;
                    if (dnsRefreshTimer != null && !dnsRefreshTimer.Enabled) dnsRefreshTimer.Start();

                    // The auto-start question appears at most once, and only after a manual
                    // connect. An auto-connect marks it as asked without showing it.
                    if (!AutoStartManager.HasAskedAutoStart())
                    {
                        if (!_isAutoConnecting && MessageBox.Show("Bạn có muốn ứng dụng tự động kết nối khi khởi động máy không?", "Tự động kết nối", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            AutoStartManager.EnableAutoStart();
                        }
                        AutoStartManager.SetAskedAutoStart();
                    }

                    // Awaited last, after all connected state is saved. The lookup takes at least
                    // two seconds, and the form may close meanwhile, hence the check after it.
                    await GetPublicIP();
                    if (IsDisposed)
                    {
                        return;
                    }
                }
                else
                {
                    shouldMaintainConnection = false;
                    // The core error and TUN failure reason are appended when present; both are
                    // read even after a WireGuard failure.
                    string connectFailMsg = currentVlessConfig.Protocol == "wireguard" ?
                        T("wireguardFail") :
                        T("connectionFailed") + "\n\n" + T("checkXray");

                    string coreError = SingBoxManager?.LastCoreError;
                    if (!string.IsNullOrEmpty(coreError))
                    {
                        connectFailMsg += "\n\n" + coreError;
                    }
                    string tunReason = SingBoxManager?.LastTunFailureReason;
                    if (!string.IsNullOrEmpty(tunReason))
                    {
                        connectFailMsg += "\n\n" + tunReason;
                    }
                    ReportConnectFailure(connectFailMsg, "status", MessageBoxIcon.Error);
                    UpdateTrayIcon("disconnected");

                    if (btnConnect != null)
                    {
                        btnConnect.Enabled = true;
                    }
                    if (btnAddConfig != null)
                    {
                        btnAddConfig.Enabled = true;
                    }
                    if (btnDeleteConfig != null)
                    {
                        // Delete stays disabled when the first entry is selected or the list is
                        // missing.
                        btnDeleteConfig.Enabled = cmbSavedConfigs != null && cmbSavedConfigs.SelectedIndex > 0;
                    }
                    if (cmbSavedConfigs != null)
                    {
                        cmbSavedConfigs.Enabled = true;
                    }
                    if (txtVlessConfig != null)
                    {
                        txtVlessConfig.Enabled = true;
                    }
                    UpdateConnectionStatus(T("notConnected"));
                    // Runs after every failed attempt, manual or automatic.
                    OnAutoConnectFailed();
                }
            }
            catch (Exception ex)
            {
                // Same restore steps as a failed connect, but the message carries only the
                // exception text, without core details.
                shouldMaintainConnection = false;
                ReportConnectFailure(T("connectionErrorPrefix") + " " + ex.Message, "status", MessageBoxIcon.Error);
                UpdateTrayIcon("disconnected");

                if (btnConnect != null)
                {
                    btnConnect.Enabled = true;
                }
                if (btnAddConfig != null)
                {
                    btnAddConfig.Enabled = true;
                }
                if (btnDeleteConfig != null)
                {
                    btnDeleteConfig.Enabled = cmbSavedConfigs != null && cmbSavedConfigs.SelectedIndex > 0;
                }
                if (cmbSavedConfigs != null)
                {
                    cmbSavedConfigs.Enabled = true;
                }
                if (txtVlessConfig != null)
                {
                    txtVlessConfig.Enabled = true;
                }
                UpdateConnectionStatus(T("notConnected"));
                OnAutoConnectFailed();
            }
            finally
            {
                // Runs for every path inside try, including the disposed early returns, so the
                // locks are always reapplied with the flags cleared.
                _connectionTransitionInFlight = false;
                _connectInProgress = false;
                _isAutoConnecting = false;
                _autoConnectInProgress = false;
                try
                {
                    ApplyConnectionLocks();
                }
                catch
                {
                }
            }
        }

        private async Task GetPublicIP()
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (lblIPValue != null)
                {
                    lblIPValue.Text = T("checkingIP");
                }
                SyncStatTiles();
                // Waits two seconds before querying; the form may be disposed during the wait,
                // hence the check.
                await Task.Delay(2000);
                if (IsDisposed)
                {
                    return;
                }

                bool useTunnel = currentVlessConfig != null && !string.Equals(currentVlessConfig.Protocol, "wireguard", StringComparison.OrdinalIgnoreCase);
                string ip = null;
                // If VPNCLIENT_PUBLIC_IP_URL is set, only that URL is tried, replacing the
                // built-in list entirely.
                string[] ipServices = Environment.GetEnvironmentVariable("VPNCLIENT_PUBLIC_IP_URL") != null ? new[] { Environment.GetEnvironmentVariable("VPNCLIENT_PUBLIC_IP_URL") } : new string[] { "https://api.ipify.org", "https://icanhazip.com", "https://ifconfig.me" };
                var client = useTunnel
                    ? HttpClientProvider.CreateWithProxy("127.0.0.1:10809")
                    : HttpClientProvider.DirectClient;

                foreach (string service in ipServices)
                {
                    try
                    {
                        ip = await client.GetStringAsync(service);
                        if (!string.IsNullOrWhiteSpace(ip))
                        {
                             break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (!string.IsNullOrWhiteSpace(ip))
                {
                    if (!IsDisposed && lblIPValue != null)
                    {
                        lblIPValue.Text = ip.Trim();
                    }
                    SyncStatTiles();
                    return;
                }

                // Thrown only to reach the shared fallback display in the catch below.
                throw new Exception("All IP services failed");
            }
            catch (Exception)
            {
                if (!IsDisposed && lblIPValue != null)
                {
                    if (currentVlessConfig != null)
                    {
                        if (currentVlessConfig.Protocol == "wireguard" && !string.IsNullOrEmpty(apiClientEndpoint))
                        {
                            // Split(':')[0] keeps the host part of a host:port endpoint.
                            lblIPValue.Text = apiClientEndpoint.Split(':')[0];
                        }
                        else if (!string.IsNullOrEmpty(currentVlessConfig.Server))
                        {
                            lblIPValue.Text = currentVlessConfig.Server;
                        }
                        else
                        {
                            lblIPValue.Text = "N/A";
                        }
                    }
                    else
                    {
                        lblIPValue.Text = "N/A";
                    }
                }
                SyncStatTiles();
            }
        }

        /// <summary>
        /// Runs DisconnectVLESSCore and swallows its exceptions. Afterwards it always clears the
        /// transition and in-progress flags and reapplies the locks, even when the core returned
        /// early because the form was disposed.
        /// </summary>
        private async Task DisconnectVLESS()
        {
            try
            {
                await DisconnectVLESSCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                _connectionTransitionInFlight = false;
                _connectInProgress = false;
                try { ApplyConnectionLocks(); } catch { }
            }
        }

        /// <summary>
        /// Tears the session down in order. Reconnect and health counters are cleared first so
        /// monitors stop trying to reconnect. Then timers, the kill switch and DNS protection stop,
        /// the proxy is turned off if one was set, and both managers disconnect on a worker thread.
        /// Finally state, labels, buttons and the tray are reset. A disposed form at any of the
        /// three checks ends it early with the rest undone.
        /// </summary>
        private async Task DisconnectVLESSCore()
        {
            if (IsDisposed)
            {
                return;
            }

            shouldMaintainConnection = false;
            reconnectAttemptCount = 0;
            isReconnecting = false;
            _reconnectLock = false;
            _killSwitchFailedCount = 0;
            _networkStableCount = 0;
            _lastGoodInternetTime = DateTime.MinValue;
            _connectionTransitionInFlight = true;
            ApplyConnectionLocks();

            // Clear hibernate resume state since user is explicitly disconnecting
            try { StateManager.ClearHibernateResumeState(GetHashedUsername(loggedInUsername ?? "")); } catch (Exception) { }

            UpdateConnectionStatus(T("disconnecting"));
            UpdateTrayIcon("disconnecting");

            // Stop monitoring
            if (speedTimer != null)
            {
                speedTimer.Stop();
            }
            StopPingMonitor();
            if (trafficHealthTimer != null)
            {
                trafficHealthTimer.Stop();
            }
            if (dnsRefreshTimer != null) dnsRefreshTimer.Stop();
            _trafficPingFailCount = 0;
            DisableKillSwitch();
            DisableDnsLeakProtection();

            try
            {
                if (IsDisposed)
                {
                    return;
                }

                if (autoProxyEnabled)
                {
                    ProxyManager.DisableProxy();
                    autoProxyEnabled = false;
                }

                // Disconnect on a background thread
                var singBoxRef = SingBoxManager;
                var wgRef = wireGuardManager;
                await Task.Run(() =>
                {
                    try { if (singBoxRef != null) singBoxRef.Disconnect(); } catch (Exception) { }
                    try { if (wgRef != null) wgRef.Disconnect("wg0", true); } catch (Exception) { }
                });

                // Waits 300 ms after the managers stop before the UI reports disconnected.
                await Task.Delay(300);
            }
            catch (Exception)
            {
            }

            if (IsDisposed)
            {
                return;
            }

            SetConnectionState(TunnelState.Disconnected, "the user disconnected", false);
            UpdateConnectionStatus(T("disconnected"));
            UpdateTrayIcon("disconnected");
            MarkConnectionEnded();

            // Update notification icon to disconnected state
            if (notifyIcon != null)
            {
                try { notifyIcon.Text = "VPN Viet Nam - Chưa kết nối"; } catch { }
            }

            if (menuItemConnect != null)
            {
                menuItemConnect.Enabled = true;
            }
            if (menuItemDisconnect != null)
            {
                menuItemDisconnect.Enabled = false;
            }

            if (btnConnect != null)
            {
                btnConnect.Enabled = true;
            }
            if (btnDisconnect != null)
            {
                btnDisconnect.Enabled = false;
            }
            if (btnAddConfig != null)
            {
                btnAddConfig.Enabled = true;
            }
            if (btnDeleteConfig != null && cmbSavedConfigs != null)
            {
                btnDeleteConfig.Enabled = cmbSavedConfigs.SelectedIndex > 0;
            }
            if (cmbSavedConfigs != null)
            {
                cmbSavedConfigs.Enabled = true;
            }
            if (txtVlessConfig != null)
            {
                txtVlessConfig.Enabled = true;
            }
            if (lblIPValue != null)
            {
                lblIPValue.Text = "N/A";
            }

            // Reset speed stat tiles to "Mbps" placeholder values when disconnected.
            if (lblDownloadValue != null) lblDownloadValue.Text = FormatMbps(0);
            if (lblUploadValue != null) lblUploadValue.Text = FormatMbps(0);
            _currentDownloadMbps = 0;
            _currentUploadMbps = 0;
            SyncStatTiles();
            previousBytesReceived = 0;
            previousBytesSent = 0;
            if (lblNetworkStatus != null)
            {
                lblNetworkStatus.Visible = false;
            }
            StateManager.ClearState();

            // Disconnected stays visible for half a second before the label switches to Not
            // connected.
            await Task.Delay(500);
            UpdateConnectionStatus(T("notConnected"));

            if (notifyIcon != null)
            {
                try { notifyIcon.ShowBalloonTip(2000, "VPN Viet Nam", "Đã ngắt kết nối", ToolTipIcon.Info); } catch { }
            }

            // Cleared here too, but DisconnectVLESS repeats it, which also covers the early
            // returns above.
            _connectionTransitionInFlight = false;
            try
            {
                ApplyConnectionLocks();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears both transition flags and reapplies the locks, ignoring any error.
        /// </summary>
        private void ReleaseConnectionTransition()
        {
            try
            {
                _connectionTransitionInFlight = false;
                _connectInProgress = false;
                ApplyConnectionLocks();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the status label, then picks the look from the text itself, checked in order:
        /// connected, transition, offline issue, otherwise idle. The connected test excludes the
        /// notConnected text, which may contain the connected text. Example: a status containing
        /// 'reconnect' takes the transition branch and shows Disconnect with the power button not
        /// busy.
        /// </summary>
        private void UpdateConnectionStatus(string status)
        {
            if (lblStatusValue != null)
            {
                lblStatusValue.Text = status;
            }
            UpdateConnectionModeLabel();

            bool isConnectedStatus = status.Contains(T("connected")) && !status.Contains(T("notConnected"));
            bool isTransition = status.Contains(T("connecting")) || status.Contains(T("disconnecting")) ||
                                status.IndexOf("kết nối lại", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                status.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isOfflineIssue = status.IndexOf("mất kết nối", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  status.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  status.IndexOf("gián đoạn", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isConnectedStatus)
            {
                if (lblStatusValue != null)
                    lblStatusValue.ForeColor = DarkTheme.Success;
                if (picStatus != null)
                    picStatus.BackColor = DarkTheme.Success;
                if (btnConnect != null) btnConnect.Visible = false;
                if (btnDisconnect != null) btnDisconnect.Visible = true;
                SetPowerButtonState(true, false);
                ApplyConnectionLocks();
            }
            else if (isTransition)
            {
                if (lblStatusValue != null) lblStatusValue.ForeColor = DarkTheme.Warning;
                if (picStatus != null) picStatus.BackColor = DarkTheme.Warning;
                // Only a reconnect shows Disconnect during a transition, since the session is
                // still meant to be up; connecting and disconnecting show Connect with the busy
                // spinner state.
                bool showDisconnect = status.IndexOf("kết nối lại", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      status.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0;
                if (btnConnect != null) btnConnect.Visible = !showDisconnect;
                if (btnDisconnect != null) btnDisconnect.Visible = showDisconnect;
                SetPowerButtonState(showDisconnect, !showDisconnect);
                ApplyConnectionLocks();
            }
            else if (isOfflineIssue)
            {
                if (lblStatusValue != null)
                    lblStatusValue.ForeColor = DarkTheme.Danger;
                if (picStatus != null)
                    picStatus.BackColor = DarkTheme.Danger;
                // While reconnects are wanted, an offline status still counts as connected.
                // isConnected is overwritten to match, and this is the only branch here that
                // changes it.
                bool stillConnected = shouldMaintainConnection;
                if (btnConnect != null) btnConnect.Visible = !stillConnected;
                if (btnDisconnect != null) btnDisconnect.Visible = stillConnected;
                SetPowerButtonState(stillConnected, false);
                isConnected = stillConnected;
                ApplyConnectionLocks();
            }
            else
            {
                if (lblStatusValue != null)
                    lblStatusValue.ForeColor = DarkTheme.TextSecondary;
                if (picStatus != null)
                    picStatus.BackColor = DarkTheme.TextMuted;
                if (btnConnect != null) btnConnect.Visible = true;
                if (btnDisconnect != null) btnDisconnect.Visible = false;
                SetPowerButtonState(false, false);
                ApplyConnectionLocks();
            }
        }

        /// <summary>
        /// Pushes the connect/disconnect/busy state onto the central PowerButton.
        /// </summary>
        private void SetPowerButtonState(bool connected, bool busy)
        {
            try
            {
                // A connected flag overrides busy for the caption: true and true still shows the
                // disconnect caption.
                if (powerButton == null) return;
                powerButton.IsConnected = connected;
                powerButton.IsBusy = busy;
                powerButton.Caption = connected
                    ? T("disconnectCaption")
                    : (busy ? T("connectingCaption") : T("connectCaption"));
                powerButton.Invalidate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Toggles the connection when the central PowerButton is clicked.
        /// </summary>
        private void PowerButton_Clicked(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            // Ignores clicks while this handler is already running; the flag is reset in finally
            // even if a handler throws.
            if (_powerActionInFlight) return;
            _powerActionInFlight = true;

            try
            {
                // The direction follows isConnected, which the offline branch of
                // UpdateConnectionStatus can keep true during an outage.
                if (isConnected)
                {
                    btnDisconnect_Click(null, null);
                }
                else
                {
                    btnConnect_Click(null, null);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _powerActionInFlight = false;
            }
        }

        /// <summary>
        /// Updates the small label directly under the power button so the user
        /// always sees which server (name + IP) the VPN will connect to.
        /// </summary>
        private void UpdateActiveServerCaption()
        {
            try
            {
                if (lblActiveServer == null) return;

                // Anything other than a ServerItem counts as no selection, and so does an empty
                // name; both clear the caption.
                var item = cmbServerSelect?.SelectedItem as ServerItem;
                if (item == null || string.IsNullOrEmpty(item.Name))
                {
                    lblActiveServer.Text = "";
                    return;
                }

                string ip = ResolveServerIp(item);
                lblActiveServer.Text = string.IsNullOrEmpty(ip)
                    ? item.Name
                    : item.Name + "   •   " + ip;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks the address to show in order: the item's ClientIp, its package's ClientIp from
        /// FindServerPackage, then the item's Endpoint. Otherwise, or on any exception, it returns
        /// an empty string.
        /// </summary>
        private string ResolveServerIp(ServerItem item)
        {
            if (item == null) return "";
            try
            {
                if (!string.IsNullOrEmpty(item.ClientIp)) return item.ClientIp;
                var pkg = FindServerPackage(item);
                if (pkg != null && !string.IsNullOrEmpty(pkg.ClientIp)) return pkg.ClientIp;
                if (!string.IsNullOrEmpty(item.Endpoint)) return item.Endpoint;
                return "";
            }
            catch
            {
                return "";
            }
        }

    }
}
