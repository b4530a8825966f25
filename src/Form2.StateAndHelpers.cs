/*
 * Keeps the main window's shared connection state and the helpers that read and change it.
 * SetConnectionState moves the state machine, and isConnected follows it; the kill switch, ping
 * monitor and duration helpers are switched on and off around that state. Network change events
 * only raise flags such as pendingNetworkCheck and _networkSwitchReconnectPending, and timers act
 * on them later. Server lists arrive as JSON text and are parsed into ServerItem entries for
 * cmbServerSelect. That selection is mirrored into serverSelector, saved as the last session and
 * cached per account. ValidateSessionAsync can end the session by disconnecting and logging out on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        // ================= LAYOUT =================
        // Rows of the connection card (panelButtons), beside the power button.
        private const int StatusValueRowTop = 40;
        /// <summary>
        /// Row tops are y offsets in pixels inside panelButtons: 30 px from the status row to the
        /// active server row, then 22, 22 and 24 px between the later rows.
        /// </summary>
        private const int ActiveServerRowTop = 70;
        private const int ConnectionModeRowTop = 92;
        private const int GameNodeRowTop = 114;
        private const int GameLossRowTop = 138;
        // Connection card height: 284 + 218 + 16 px gap = 518, where the stats card starts.
        private const int HeroCardHeight = 218;

        // A rebuilt tunnel gets this long to come up (also the second reconnect back-off).
        private const int StableConnectionGraceMs = 10000;
        // How often the network is polled after a resume.
        private const int ResumeNetworkPollIntervalMs = 250;

        // ================= STATE =================
        private readonly ConnectionStateMachine connectionStateMachine = new ConnectionStateMachine();
        /// <summary>
        /// In this file only SetConnectionState writes this flag, and it is true only when the
        /// state machine is in Connected.
        /// </summary>
        private bool isConnected;
        private bool isReconnecting;
        private bool shouldMaintainConnection;
        private int reconnectAttemptCount;
        private bool _reconnectLock;
        private bool IsLoggingOut;
        private bool allowClose;
        private bool autoProxyEnabled;
        private bool preferTunMode;
        private bool gameModeEnabled;
        private AutoReconnectManager autoReconnect;

        private VlessConfig currentVlessConfig;
        private List<VlessConfig> savedConfigs = new List<VlessConfig>();
        private Dictionary<string, ServerPackageInfo> serverPackages = new Dictionary<string, ServerPackageInfo>();
        /// <summary>
        /// Keys are compared without regard to case, so server names that differ only in letter
        /// case share one entry.
        /// </summary>
        private Dictionary<string, string> wireguardClientIps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> wireguardEndpoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by CmbServerSelect_SelectedIndexChanged from the selected item, or from its package;
        /// it is "" when neither has an endpoint.
        /// </summary>
        private string apiClientEndpoint = "";
        /// <summary>
        /// Stays at MinValue until SaveServerCacheIfAvailable stamps a save attempt.
        /// </summary>
        private DateTime serverCacheFetchedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Once set, CheckConfigExpiry returns at once, so the balloon and log entry appear a
        /// single time until the flag is cleared.
        /// </summary>
        private bool hasShownExpiryWarning;

        // Connect / disconnect / auto-connect flow
        private bool _connectInProgress;
        private bool _connectionTransitionInFlight;
        private bool _powerActionInFlight;
        private bool _userDisconnected;
        private bool _pendingAutoConnect;
        private bool _autoConnectHandled;
        private bool _autoConnectInProgress;
        private bool _isAutoConnecting;
        private int _autoConnectAttempts;

        // Server selection
        private bool _restoringLastSession;
        private bool _rebuildingServerSelector;
        private bool _syncingServerSelection;

        // Statistics
        private DateTime? _connectionStartUtc;
        private double _currentDownloadMbps;
        private double _currentUploadMbps;
        private long previousBytesReceived;
        private long previousBytesSent;
        private int animationFrame;

        // Game mode
        private List<GameNodeMeasurement> gameMeasurements;
        private GameNodeMeasurement currentGameMeasurement;
        /// <summary>
        /// Cleared by StartPingMonitor, so a new monitoring run starts with no earlier samples.
        /// </summary>
        private readonly Queue<long> _gamePingWindow = new Queue<long>();

        // Kill switch / DNS leak protection
        private bool killSwitchEnabled;
        /// <summary>
        /// True once KillSwitch.Arm reported success; it stops Arm from being called again until
        /// DisableKillSwitch clears it.
        /// </summary>
        private bool _killSwitchFirewallArmed;
        /// <summary>
        /// Reset to 0 by both EnableKillSwitch and DisableKillSwitch.
        /// </summary>
        private int _killSwitchFailedCount;
        private bool _dnsLeakProtectionActive;
        private string _dnsLeakInterfaceAlias = "";

        // Network monitoring, sleep and resume
        private bool wasOnline = true;
        /// <summary>
        /// Set by both network change handlers; the handlers do no checking themselves beyond this
        /// flag.
        /// </summary>
        private bool pendingNetworkCheck;
        private int _networkStableCount;
        private int _trafficPingFailCount;
        private DateTime _lastGoodInternetTime = DateTime.MinValue;
        /// <summary>
        /// Set when NetworkChange_NetworkAddressChanged sees a different adapter identity while the
        /// tunnel is up.
        /// </summary>
        private bool _networkSwitchReconnectPending;
        /// <summary>
        /// Empty means no baseline was recorded, and adapter switch detection is then skipped.
        /// </summary>
        private string _lastAdapterSignature = "";
        private DateTime _lastSuspendAtUtc = DateTime.MinValue;
        private string _lastSuspendMode = "";
        private bool _hibernateResumeInProgress;

        // Per-account key of the last session and the server cache.
        private string serverCacheKey => GetHashedUsername(loggedInUsername ?? "");

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why freeing an icon handle failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Thin wrapper around DarkTheme.RoundedPath; the GraphicsPath it returns is disposable.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius)
        {
            return DarkTheme.RoundedPath(rect, radius);
        }

        // ================= CONNECTION STATE =================
        /// <summary>
        /// Moves the connection state machine; isConnected follows it (true only in Connected).
        /// A connect reports only its outcome, so it steps through Connecting first.
        /// </summary>
        private void SetConnectionState(TunnelState state, string reason, bool force)
        {
            // A forced move goes straight to the target through ForceTransitionTo, with no
            // Connecting step inserted.
            if (force)
            {
                connectionStateMachine.ForceTransitionTo(state, reason);
            }
            else
            {
                TunnelState current = connectionStateMachine.State;
                // The extra Connecting step is skipped when the machine is already Connected, is
                // in KillSwitchActive, or is mid-transition. For example, Disconnected to
                // Connected becomes Disconnected, then Connecting, then Connected.
                if (state == TunnelState.Connected && current != TunnelState.Connected &&
                    current != TunnelState.KillSwitchActive && !connectionStateMachine.IsTransitioning)
                {
                    connectionStateMachine.TransitionTo(TunnelState.Connecting, reason);
                }
                connectionStateMachine.TransitionTo(state, reason);
            }
            // Recomputed after either path, so the flag matches whatever state the machine
            // actually ended in.
            isConnected = connectionStateMachine.State == TunnelState.Connected;
        }

        // ================= NETWORK =================
        private bool HasUsableNetworkInterface()
        {
            return NetworkStateMonitor.HasUsableLink();
        }

        // Internet probe off the UI thread; no answer within timeoutMs counts as offline.
        private async Task<bool> IsInternetAvailable(int timeoutMs = 3000)
        {
            Task<bool> probe = Task.Run(() => NetworkStateMonitor.HasInternet());
            // If the delay wins, the method returns false, and the probe keeps running in the
            // background with its result discarded.
            if (await Task.WhenAny(probe, Task.Delay(timeoutMs)) != probe)
                return false;
            // The probe has already completed here, so Result does not block; an exception from
            // HasInternet would surface wrapped in an AggregateException.
            return probe.Result;
        }

        private void RecordCurrentAdapterSignature()
        {
            try
            {
                // If reading fails, the previous signature is kept and the failure is only logged.
                _lastAdapterSignature = NetworkStateMonitor.GetAdapterSignature();
            }
            catch (Exception ex)
            {
                AppLog.Warning("NETWORK", "the adapter signature could not be read: " + ex.Message);
            }
        }

        // Raised on a background thread; the network check timer does the actual check.
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // A form being disposed or logging out ignores the event, so no flag is set for a
            // window that is going away.
            if (this.IsDisposed || IsLoggingOut) return;
            AppLog.Info("NETWORK", e.IsAvailable ? "the network became available" : "the network became unavailable");
            pendingNetworkCheck = true;
        }

        // Raised on a background thread. A different internet adapter under a live tunnel
        // means the next reconnect has to clear the old network state first.
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut) return;
            pendingNetworkCheck = true;
            // There is nothing to compare while disconnected or before a baseline signature has
            // been recorded.
            if (!isConnected || string.IsNullOrEmpty(_lastAdapterSignature)) return;
            try
            {
                // An address change with no usable link is not counted as an adapter switch.
                if (!NetworkStateMonitor.HasUsableLink()) return;
                string signature = NetworkStateMonitor.GetAdapterSignature();
                // Only the first three signature fields are compared, so DNS or IPv6 changes on
                // the same adapter do not trigger a reconnect.
                if (AdapterIdentity(signature) == AdapterIdentity(_lastAdapterSignature)) return;
                AppLog.Info("NETWORK", "the internet adapter changed under the tunnel");
                _networkSwitchReconnectPending = true;
            }
            catch (Exception) { }
        }

        // Adapter name, description and gateway: the DNS part of a signature changes when the
        // leak protection pins the resolver, the IPv6 part with temporary addresses.
        private static string AdapterIdentity(string signature)
        {
            string[] parts = (signature ?? "").Split('|');
            return parts.Length >= 3 ? parts[0] + "|" + parts[1] + "|" + parts[2] : signature ?? "";
        }

        private void CleanupStaleNetworkState()
        {
            try
            {
                // A failure is logged and swallowed, so the caller goes on with its connect or
                // reconnect.
                NetworkCleanup.RemoveStaleNetworkState();
            }
            catch (Exception ex)
            {
                AppLog.Warning("NETWORK", "removing the stale network state failed: " + ex.Message);
            }
        }

        // ================= KILL SWITCH =================
        /// <summary>
        /// Arms the kill switch for the live tunnel when the setting is on; the kill switch
        /// timer watches the tunnel from then on.
        /// </summary>
        private void EnableKillSwitch()
        {
            // Does nothing unless a tunnel is up and the kill switch setting is on.
            if (!isConnected || !AutoStartManager.IsKillSwitchEnabled())
                return;

            killSwitchEnabled = true;
            // The failure counter restarts from 0 for the new tunnel.
            _killSwitchFailedCount = 0;
            try
            {
                // If Arm returns false, the flag stays false, and the next EnableKillSwitch tries
                // again.
                if (!_killSwitchFirewallArmed)
                    _killSwitchFirewallArmed = KillSwitch.Arm();
                // A block left from an earlier drop must let the new tunnel reach its server.
                if (KillSwitch.IsBlocking)
                    KillSwitch.Trigger(GetTunnelEndpointAllowList());
            }
            catch (Exception ex)
            {
                AppLog.Warning("KILLSWITCH", "the kill switch could not be armed: " + ex.Message);
            }
            // The timer starts even if arming threw, because the exception is caught above.
            if (killSwitchTimer != null && !killSwitchTimer.Enabled)
                killSwitchTimer.Start();
        }

        private void DisableKillSwitch()
        {
            killSwitchEnabled = false;
            _killSwitchFailedCount = 0;
            if (killSwitchTimer != null)
                killSwitchTimer.Stop();
            try
            {
                // Disarm also runs when a block is active without a recorded arm, so no firewall
                // block outlives the tunnel.
                if (_killSwitchFirewallArmed || KillSwitch.IsBlocking)
                    KillSwitch.Disarm();
            }
            catch (Exception ex)
            {
                AppLog.Warning("KILLSWITCH", "the kill switch could not be disarmed: " + ex.Message);
            }
            // Cleared even when Disarm threw, so the next EnableKillSwitch calls Arm again.
            _killSwitchFirewallArmed = false;
        }

        // ================= STATISTICS =================
        private static string FormatMbps(double mbps)
        {
            // Invariant culture keeps the dot as the decimal separator whatever the system locale;
            // 12.3456 gives "12.35 Mbps".
            return mbps.ToString("0.00", CultureInfo.InvariantCulture) + " Mbps";
        }

        // Copies the legacy value labels into the stat tiles.
        private void SyncStatTiles()
        {
            // Each tile is copied only when both it and its source label exist, so a missing
            // control skips just that tile.
            if (tileDownload != null && lblDownloadValue != null) tileDownload.Value = lblDownloadValue.Text;
            if (tileUpload != null && lblUploadValue != null) tileUpload.Value = lblUploadValue.Text;
            if (tilePing != null && lblPingValue != null) tilePing.Value = lblPingValue.Text;
            if (tileIP != null && lblIPValue != null) tileIP.Value = lblIPValue.Text;
        }

        private void MarkConnectionStarted()
        {
            _connectionStartUtc = DateTime.UtcNow;
            // Refreshes the label at once, so it shows 00:00:00 before the next timer tick.
            UpdateDurationDisplay();
        }

        private void MarkConnectionEnded()
        {
            _connectionStartUtc = null;
            UpdateDurationDisplay();
        }

        private void UpdateDurationDisplay()
        {
            if (lblDurationValue == null) return;
            TimeSpan elapsed = _connectionStartUtc.HasValue ? DateTime.UtcNow - _connectionStartUtc.Value : TimeSpan.Zero;
            // Whole hours come from TotalHours, so times past a day keep counting up: 26 h 5 min 9
            // s shows as 26:05:09.
            lblDurationValue.Text = string.Format("{0:00}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
        }

        private void StartPingMonitor()
        {
            _gamePingWindow.Clear();
            // Start is called only when the timer is stopped.
            if (pingTimer != null && !pingTimer.Enabled)
                pingTimer.Start();
        }

        private void StopPingMonitor()
        {
            if (pingTimer != null)
                pingTimer.Stop();
            if (lblPingValue != null)
                lblPingValue.Text = "--";
            SyncStatTiles();
        }

        // ================= EXPIRY =================
        private DateTime? CurrentExpiryDate
        {
            get
            {
                // A date on the current configuration wins over the account expiry from the API.
                if (currentVlessConfig != null && currentVlessConfig.ExpireDate.HasValue)
                    return currentVlessConfig.ExpireDate;
                return apiExpiryDate;
            }
        }

        private void UpdateExpiryDisplay()
        {
            if (lblExpiryValue == null) return;

            DateTime? expiry = CurrentExpiryDate;
            string text;
            Color color;
            if (!expiry.HasValue)
            {
                text = T("noExpiry");
                color = DarkTheme.TextSecondary;
            }
            else
            {
                // The expiry is compared against local time, DateTime.Now, not UTC.
                TimeSpan left = expiry.Value - DateTime.Now;
                if (left <= TimeSpan.Zero)
                {
                    text = T("expired");
                    color = DarkTheme.Danger;
                }
                else
                {
                    // Units are truncated: 2 days 5 hours shows 2 days, 3 h 50 min shows 3 hours,
                    // and 30 seconds is raised by Math.Max to 1 minute.
                    if (left.TotalDays >= 1)
                        text = (int)left.TotalDays + " " + T("daysLeft");
                    else if (left.TotalHours >= 1)
                        text = (int)left.TotalHours + " " + T("hoursLeft");
                    else
                        text = Math.Max(1, (int)left.TotalMinutes) + " " + T("minutesLeft");
                    // Under 7 days left is shown in the warning color, otherwise in the success
                    // color.
                    color = left.TotalDays < 7 ? DarkTheme.Warning : DarkTheme.Success;
                }
            }

            // With a package name the text reads as the package label, the name, a bullet, then
            // the remaining time.
            if (!string.IsNullOrEmpty(apiPackageName))
                text = T("packageLabel") + " " + apiPackageName + "  •  " + text;
            lblExpiryValue.Text = text;
            lblExpiryValue.ForeColor = color;
        }

        // Warns once (per configuration) when the service has expired or expires within 7 days.
        private void CheckConfigExpiry()
        {
            if (hasShownExpiryWarning) return;
            DateTime? expiry = CurrentExpiryDate;
            // Returning before setting the flag means a later call can still warn once the date
            // comes within 7 days.
            if (!expiry.HasValue || (expiry.Value - DateTime.Now).TotalDays >= 7) return;

            hasShownExpiryWarning = true;
            // An expiry already past gets the expired text; one still ahead gets the warning text.
            // Both end with the date as yyyy-MM-dd HH:mm.
            string message = expiry.Value <= DateTime.Now
                ? T("expired") + " — " + expiry.Value.ToString("yyyy-MM-dd HH:mm")
                : T("expireWarning") + " " + expiry.Value.ToString("yyyy-MM-dd HH:mm");
            AppLog.Warning("EXPIRY", message);
            if (notifyIcon != null)
                notifyIcon.ShowBalloonTip(5000, "VPN Viet Nam", message, ToolTipIcon.Warning);
        }

        // ================= SERVER LIST =================
        /// <summary>
        /// Fills cmbServerSelect with the servers of the selected protocol (VLESS or
        /// WireGuard), keeps the selected server when it is still listed, then syncs the
        /// visible selector and the locks.
        /// </summary>
        private void PopulateServerDropdown()
        {
            if (this.IsDisposed || cmbServerSelect == null) return;

            // The VLESS list is used whenever rdoWireguard is missing or unchecked.
            bool wireguard = rdoWireguard != null && rdoWireguard.Checked;
            var previous = cmbServerSelect.SelectedItem as ServerItem;
            // Stays 0 when the previous server is not found, so the first listed server is
            // selected.
            int selectIndex = 0;

            // BeginUpdate and EndUpdate hold back redraws while the items are rebuilt; the finally
            // block ends the update even if building an item throws.
            cmbServerSelect.BeginUpdate();
            try
            {
                cmbServerSelect.Items.Clear();
                foreach (var entry in ParseServerEntries(wireguard ? apiWireguardServersJson : apiVlessServersJson))
                {
                    ServerItem item = wireguard ? BuildWireGuardServerItem(entry) : BuildVlessServerItem(entry);
                    // Entries that could not be built and servers that have expired are left out
                    // of the list.
                    if (item == null || IsServerExpired(item)) continue;
                    // A match needs both Name and Config. Count before Add equals the index the
                    // new item will get.
                    if (previous != null && item.Name == previous.Name && item.Config == previous.Config)
                        selectIndex = cmbServerSelect.Items.Count;
                    cmbServerSelect.Items.Add(item);
                }
            }
            finally
            {
                cmbServerSelect.EndUpdate();
            }

            // Clear left SelectedIndex at -1, so setting it raises SelectedIndexChanged, which
            // updates the caption and saves the session. With no items the caption is updated
            // directly.
            if (cmbServerSelect.Items.Count > 0)
                cmbServerSelect.SelectedIndex = selectIndex;
            else
                UpdateActiveServerCaption();

            SyncServerSelectorFromCombo();
            ApplyConnectionLocks();
        }

        // A server list is a JSON array of objects (values read as text, like the
        // WireGuard configs API); a bare string is taken as the entry's config.
        private static List<Dictionary<string, string>> ParseServerEntries(string json)
        {
            var rows = new List<Dictionary<string, string>>();
            // Blank or null input yields an empty list.
            if (string.IsNullOrWhiteSpace(json)) return rows;
            try
            {
                // A top-level value that is not an array yields an empty list.
                var array = JToken.Parse(json) as JArray;
                if (array == null) return rows;
                foreach (var token in array)
                {
                    var dict = new Dictionary<string, string>();
                    if (token is JObject o)
                    {
                        foreach (var prop in o.Properties())
                        {
                            // Null values become "". Non-string values keep their compact JSON
                            // text, so 5 gives "5" and true gives "true".
                            if (prop.Value == null || prop.Value.Type == JTokenType.Null)
                                dict[prop.Name] = "";
                            else
                                dict[prop.Name] = prop.Value.Type == JTokenType.String
                                    ? prop.Value.ToString()
                                    : prop.Value.ToString(Formatting.None);
                        }
                    }
                    else if (token.Type == JTokenType.String)
                    {
                        // A bare string element becomes an entry whose only key is "config".
                        dict["config"] = token.ToString();
                    }
                    else continue;
                    rows.Add(dict);
                }
            }
            catch (Exception ex)
            {
                // When the JSON itself cannot be parsed, the logged failure leaves the list empty.
                AppLog.Warning("SERVERS", "the server list could not be read: " + ex.Message);
            }
            return rows;
        }

        private ServerItem BuildVlessServerItem(Dictionary<string, string> entry)
        {
            // The config is trimmed before the scheme test, so leading spaces do not reject an
            // entry.
            string config = GetEntryValue(entry, "config").Trim();
            // Returning null makes PopulateServerDropdown drop the entry.
            if (!config.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                return null;
            VlessConfig parsed = ParseSingleVlessUrl(config);
            if (parsed == null)
                return null;

            // The display name falls back in order: name, then server_name, then the URL's remark,
            // then its server host.
            string name = GetEntryValue(entry, "name");
            if (string.IsNullOrWhiteSpace(name))
                name = GetEntryValue(entry, "server_name");
            if (string.IsNullOrWhiteSpace(name))
                name = string.IsNullOrWhiteSpace(parsed.Remark) ? parsed.Server : parsed.Remark;

            return new ServerItem
            {
                Name = name,
                Config = config,
                ServerName = GetEntryValue(entry, "server_name"),
                Endpoint = parsed.Server,
                ExpiryDate = ParseServerExpiry(entry)
            };
        }

        private void CmbServerSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed || cmbServerSelect == null) return;
            var item = cmbServerSelect.SelectedItem as ServerItem;
            if (item == null) return;

            string endpoint = item.Endpoint;
            // An item without its own endpoint takes the endpoint of its matching server package,
            // when there is one.
            if (string.IsNullOrEmpty(endpoint))
            {
                var pkg = FindServerPackage(item);
                if (pkg != null) endpoint = pkg.Endpoint;
            }
            apiClientEndpoint = endpoint ?? "";

            // Show the same server in the visible selector, without echoing back.
            if (serverSelector != null && !_syncingServerSelection && !_rebuildingServerSelector)
            {
                // The silent update keeps serverSelector from raising its own change back into
                // this combo.
                serverSelector.BeginSilentUpdate();
                serverSelector.SelectByPayload(item);
                serverSelector.EndSilentUpdate();
            }
            UpdateActiveServerCaption();
            // Every selection change, including the one set by PopulateServerDropdown, saves the
            // last session.
            SaveLastSession();
        }

        private void Protocol_CheckedChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            var radio = sender as RadioButton;
            // Both radios raise CheckedChanged on a switch; only the newly checked one goes on, so
            // the list is rebuilt once.
            if (radio != null && !radio.Checked) return;   // the radio being unchecked

            PopulateServerDropdown();
            SyncProtocolToggleToRadios();
            // The TUN mode box is shown only for VLESS.
            if (chkTunMode != null)
                chkTunMode.Visible = rdoVless != null && rdoVless.Checked;
        }

        // Stores the server lists for this account, so the next start has them at once.
        private void SaveServerCacheIfAvailable()
        {
            // One non-empty list is enough to write the cache.
            if (string.IsNullOrWhiteSpace(apiVlessServersJson) && string.IsNullOrWhiteSpace(apiWireguardServersJson))
                return;
            try
            {
                // The timestamp is set before saving, so it changes even if the save then fails.
                serverCacheFetchedAtUtc = DateTime.UtcNow;
                StateManager.SaveServerCache(serverCacheKey, new ServerCacheState
                {
                    VlessServersJson = apiVlessServersJson,
                    WireguardServersJson = apiWireguardServersJson,
                    FetchedAtUtc = serverCacheFetchedAtUtc
                });
            }
            catch (Exception ex)
            {
                AppLog.Warning("SERVERS", "the server cache could not be saved: " + ex.Message);
            }
        }

        // ================= SAVED CONFIGURATIONS (legacy editor) =================
        private string SavedConfigsPath => Path.Combine(SessionManager.AppDataPath,
            "configs_" + GetHashedUsername(loggedInUsername ?? "") + ".dat");

        private void SaveConfigs()
        {
            try
            {
                // The whole list is written as one JSON document to a file named per account by
                // the hashed username.
                SecureStorage.Write(SavedConfigsPath, JsonConvert.SerializeObject(savedConfigs));
            }
            catch (Exception ex)
            {
                AppLog.Warning("CONFIG", "the saved configurations could not be written: " + ex.Message);
            }
        }

        private void RefreshConfigList()
        {
            if (cmbSavedConfigs == null) return;
            cmbSavedConfigs.Items.Clear();
            // The placeholder sits at index 0, so saved configuration i appears at combo index i +
            // 1.
            cmbSavedConfigs.Items.Add(T("selectConfig"));
            foreach (var config in savedConfigs)
                cmbSavedConfigs.Items.Add(config.DisplayName);
            cmbSavedConfigs.SelectedIndex = 0;
        }

        // ================= THEME =================
        // Dark palette for the controls the layout code in Form2_Load does not style.
        private void ApplyPremiumTheme()
        {
            // Sets the form's own colors; the few controls styled below are each skipped when they
            // are null.
            BackColor = DarkTheme.AppBg;
            ForeColor = DarkTheme.TextPrimary;
            if (grpConnectionInfo != null)
                grpConnectionInfo.ForeColor = DarkTheme.TextSecondary;
            if (lblNetworkStatus != null)
            {
                lblNetworkStatus.ForeColor = DarkTheme.Warning;
                lblNetworkStatus.BackColor = Color.Transparent;
            }
            if (lblVersion != null)
            {
                lblVersion.BackColor = DarkTheme.AppBg;
                lblVersion.ForeColor = DarkTheme.TextMuted;
            }
        }

        // ================= SESSION =================
        /// <summary>
        /// Re-checks the saved login against the portal (off the UI thread). A login the
        /// portal no longer accepts is logged out.
        /// </summary>
        private async Task ValidateSessionAsync()
        {
            // Decide runs on the thread pool, so any portal round trip does not block the UI.
            SessionManager.StartupSession session = await Task.Run(() => SessionManager.Decide());
            // Only a SessionExpired decision acts; a null result or any other reason leaves the
            // session as it is.
            if (session == null || session.Reason != SessionManager.LoginReason.SessionExpired)
                return;

            AppLog.Warning("SESSION", "the portal no longer accepts the saved login: " + session.Detail);
            // BeginInvoke needs a created handle, so without one the logout is skipped after
            // logging.
            if (this.IsDisposed || IsLoggingOut || !IsHandleCreated) return;
            // The async lambda runs on the UI thread as a fire-and-forget delegate; the checks
            // inside repeat because the form may change before it runs.
            BeginInvoke((MethodInvoker)(async () =>
            {
                if (this.IsDisposed || IsLoggingOut) return;
                if (isConnected)
                {
                    // The tunnel is taken down before logging out, and a failed disconnect is
                    // ignored so the logout still happens.
                    try { await DisconnectVLESS(); }
                    catch (Exception) { }
                }
                MessageBox.Show(this,
                    currentLanguage == "vi"
                        ? "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại."
                        : "Your session has expired. Please log in again.",
                    T("notification"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Logout();
            }));
        }
    }
}
