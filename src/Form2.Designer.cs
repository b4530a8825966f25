using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        // How often the network is checked while nothing special is going on
        // (HandlePowerResume shortens it until a check finds the internet again).
        private const int NetworkCheckIntervalMs = 3000;
        // Consecutive failed checks before the kill switch blocks / the tunnel is rebuilt.
        private const int KillSwitchFailLimit = 2;
        private const int TrafficHealthFailLimit = 3;
        private const int PingTimeoutMs = 2000;

        public Form2(string username, string password, string vlessConfig, string vlessServersJson,
            string wireguardServersJson, DateTime? expiryDate, string packageName, bool startMinimized)
        {
            loggedInUsername = username;
            loggedInPassword = password;
            apiVlessConfig = vlessConfig;
            apiVlessServersJson = vlessServersJson;
            apiWireguardServersJson = wireguardServersJson;
            apiExpiryDate = expiryDate;
            apiPackageName = packageName;
            this.startMinimized = startMinimized;

            InitializeComponent();
            InitializeTranslations();

            // The TUN toggle is saved by ChkTunMode_CheckedChanged; Form2_Load shows it.
            preferTunMode = AutoStartManager.IsTunModeEnabled();

            SingBoxManager = new SingBoxManager();
            SingBoxManager.OnLog += SingBoxManager_OnLog;
            SingBoxManager.OnTunnelDropped += SingBoxManager_OnTunnelDropped;
            wireGuardManager = new WireGuardManager();

            SetupNotifyIcon();

            // Once, as WinForms raises it; Mono raises Load again when a ShowInTaskbar change recreates the handle.
            EventHandler loadOnce = null;
            loadOnce = delegate (object sender, EventArgs e) { Load -= loadOnce; Form2_Load(sender, e); };
            Load += loadOnce;
            FormClosing += Form2_FormClosing;

            UpdateChecker.UpdateAvailable += UpdateChecker_UpdateAvailable;
            if (AutoStartManager.IsAutoUpdateEnabled())
                UpdateChecker.Start();

            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

            // The other timers run only while connected (connect / disconnect start and stop them).
            networkCheckTimer.Start();
            expiryCheckTimer.Start();

            AppLog.Info("FORM2", "main window created");
        }

        /// <summary>
        /// Bản dịch của khóa theo ngôn ngữ hiện tại; thiếu thì dùng tiếng Việt, rồi chính khóa.
        /// </summary>
        private string T(string key)
        {
            if (translations == null || key == null)
                return key ?? "";
            Dictionary<string, string> table;
            string text;
            if (translations.TryGetValue(currentLanguage ?? "vi", out table) && table.TryGetValue(key, out text))
                return text;
            if (translations.TryGetValue("vi", out table) && table.TryGetValue(key, out text))
                return text;
            return key;
        }

        #region Timer handlers

        // Byte counters of the interface the traffic goes through → Mbps labels, tiles, chart, duration.
        private void SpeedTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || !isConnected)
                return;

            InterfaceBytes now;
            string adapterId;
            if (!TryReadTrafficCounters(out now, out adapterId))
                return;

            DateTime sampleUtc = DateTime.UtcNow;
            // DisconnectVLESSCore zeroes the previous counters: this is a new session.
            bool newSession = previousBytesReceived == 0 && previousBytesSent == 0;
            bool comparable = !newSession && adapterId == _speedAdapterId && _lastSpeedSampleUtc != DateTime.MinValue;
            if (comparable)
            {
                double seconds = Math.Max(0.1, (sampleUtc - _lastSpeedSampleUtc).TotalSeconds);
                _currentDownloadMbps = Math.Max(0, now.Received - previousBytesReceived) * 8.0 / seconds / 1000000.0;
                _currentUploadMbps = Math.Max(0, now.Sent - previousBytesSent) * 8.0 / seconds / 1000000.0;
            }
            else
            {
                _currentDownloadMbps = 0;
                _currentUploadMbps = 0;
            }
            previousBytesReceived = now.Received;
            previousBytesSent = now.Sent;
            _speedAdapterId = adapterId;
            _lastSpeedSampleUtc = sampleUtc;

            if (lblDownloadValue != null) lblDownloadValue.Text = FormatMbps(_currentDownloadMbps);
            if (lblUploadValue != null) lblUploadValue.Text = FormatMbps(_currentUploadMbps);
            SyncStatTiles();

            if (trafficChart != null)
            {
                if (newSession)
                    trafficChart.ClearSamples();
                if (comparable)
                    trafficChart.AddSample(_currentDownloadMbps, _currentUploadMbps);
                trafficChart.Duration = _connectionStartUtc.HasValue ? DateTime.UtcNow - _connectionStartUtc.Value : TimeSpan.Zero;
            }
            UpdateDurationDisplay();

            // The traffic health check runs for as long as the speed monitor does.
            if (trafficHealthTimer != null && !trafficHealthTimer.Enabled)
                trafficHealthTimer.Start();
        }

        // TUN mode and WireGuard count on their own adapter, the system proxy on the internet adapter.
        private bool TryReadTrafficCounters(out InterfaceBytes bytes, out string adapterId)
        {
            bytes = new InterfaceBytes();
            adapterId = null;
            try
            {
                NetworkInterface nic = null;
                bool wireguard = currentVlessConfig != null && currentVlessConfig.Protocol == "wireguard";
                bool tun = !wireguard && SingBoxManager != null && SingBoxManager.IsTunModeActive();
                if (wireguard || tun)
                {
                    foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        bool match = wireguard
                            ? string.Equals(candidate.Name, "wg0", StringComparison.OrdinalIgnoreCase)
                            : TunnelAdapter.IsOwn(candidate.Name);
                        if (match) { nic = candidate; break; }
                    }
                }
                if (nic == null)
                    nic = NetworkStateMonitor.ResolveInternetAdapter();
                if (nic == null)
                    return false;

                IPv4InterfaceStatistics stats = nic.GetIPv4Statistics();
                bytes.Received = stats.BytesReceived;
                bytes.Sent = stats.BytesSent;
                adapterId = nic.Id;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Latency to the connected server → ping tile and the game mode statistics.
        private async void PingTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut || _pingInFlight)
                return;
            VlessConfig config = currentVlessConfig;
            if (!isConnected || config == null)
                return;

            _pingInFlight = true;
            try
            {
                long pingMs = await Task.Run(() => MeasureServerLatency(config));
                if (this.IsDisposed || !isConnected || pingTimer == null || !pingTimer.Enabled)
                    return;

                if (lblPingValue != null)
                    lblPingValue.Text = pingMs >= 0 ? pingMs + " ms" : "--";
                SyncStatTiles();
                if (gameModeEnabled)
                    UpdateGameModeLiveStats(pingMs);
            }
            finally
            {
                _pingInFlight = false;
            }
        }

        // TCP connect time for VLESS; WireGuard listens on UDP, so ICMP there. -1 when no answer.
        private long MeasureServerLatency(VlessConfig config)
        {
            try
            {
                if (config.Protocol == "wireguard")
                {
                    string endpoint = !string.IsNullOrEmpty(apiClientEndpoint)
                        ? apiClientEndpoint
                        : ExtractWireGuardEndpoint(config.RawConfig);
                    string host = StripPort(endpoint);
                    if (string.IsNullOrEmpty(host))
                        return -1;
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = ping.Send(host, PingTimeoutMs);
                        return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
                    }
                }

                Stopwatch watch = Stopwatch.StartNew();
                if (!NetworkStateMonitor.IsTcpReachable(config.Server, config.Port, PingTimeoutMs))
                    return -1;
                return watch.ElapsedMilliseconds;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // Offline / online. A loss while the connection is to be kept starts the reconnect
        // policy (it waits for wasOnline); a changed adapter under a live tunnel rebuilds it.
        private async void NetworkCheckTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut || _networkCheckInFlight)
                return;

            _networkCheckInFlight = true;
            try
            {
                bool online = HasUsableNetworkInterface();
                if (online)
                    online = await IsInternetAvailable();
                if (this.IsDisposed || IsLoggingOut)
                    return;

                bool checkRequested = pendingNetworkCheck;
                pendingNetworkCheck = false;

                if (!online)
                {
                    if (!wasOnline)
                        return;

                    wasOnline = false;
                    AppLog.Warning("NETWORK", "the internet is unreachable");
                    if (lblNetworkStatus != null)
                    {
                        lblNetworkStatus.Text = currentLanguage == "vi"
                            ? "Mạng: Mất kết nối Internet"
                            : "Network: Internet connection lost";
                        lblNetworkStatus.Visible = true;
                    }
                    if (shouldMaintainConnection)
                    {
                        UpdateConnectionStatus(currentLanguage == "vi" ? "Mất kết nối mạng" : "Network offline");
                        if (!_reconnectLock && !_hibernateResumeInProgress)
                            _ = RunAutoReconnectPolicyAsync();
                    }
                    return;
                }

                networkCheckTimer.Interval = NetworkCheckIntervalMs;

                if (!wasOnline)
                {
                    wasOnline = true;
                    AppLog.Info("NETWORK", "the internet is reachable again");
                    if (lblNetworkStatus != null)
                        lblNetworkStatus.Visible = false;
                    // Without a running reconnect policy the tunnel that survived is shown again.
                    if (isConnected && !_reconnectLock)
                        UpdateConnectionStatus(T("connected"));
                    return;
                }

                if (checkRequested && _networkSwitchReconnectPending && isConnected && shouldMaintainConnection &&
                    !_reconnectLock && !_hibernateResumeInProgress)
                {
                    AppLog.Info("NETWORK", "the tunnel is rebuilt on the new network");
                    _ = RunAutoReconnectPolicyAsync();
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning("NETWORK", "the network check failed: " + ex.Message);
            }
            finally
            {
                _networkCheckInFlight = false;
            }
        }

        // Blocks traffic outside the tunnel once the tunnel has been down for a few checks.
        private void KillSwitchTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut || !killSwitchEnabled)
                return;
            // A reconnect in progress handles the kill switch itself.
            if (_reconnectLock || _connectionTransitionInFlight)
                return;

            bool tunnelUp;
            if (currentVlessConfig != null && currentVlessConfig.Protocol == "wireguard")
                tunnelUp = wireGuardManager != null && wireGuardManager.IsConnected;
            else
                tunnelUp = SingBoxManager != null && SingBoxManager.IsConnected();

            if (tunnelUp)
            {
                _killSwitchFailedCount = 0;
                return;
            }

            _killSwitchFailedCount++;
            if (_killSwitchFailedCount < KillSwitchFailLimit || !_killSwitchFirewallArmed || KillSwitch.IsBlocking)
                return;

            AppLog.Warning("KILLSWITCH", "the tunnel is down — traffic outside the tunnel is blocked");
            Task.Run(() =>
            {
                try { KillSwitch.Trigger(GetTunnelEndpointAllowList()); }
                catch (Exception ex) { AppLog.Error("KILLSWITCH", "the block failed: " + ex.Message); }
            });
            if (notifyIcon != null)
            {
                string message = currentLanguage == "vi"
                    ? "Kill Switch: đã chặn Internet vì VPN bị ngắt."
                    : "Kill Switch: Internet blocked because the VPN dropped.";
                try { notifyIcon.ShowBalloonTip(4000, "VPN Viet Nam", message, ToolTipIcon.Warning); } catch { }
            }
        }

        private void ExpiryCheckTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed)
                return;
            UpdateExpiryDisplay();
            CheckConfigExpiry();
        }

        // A live tunnel that stops carrying traffic (while the network itself is up) is rebuilt.
        private async void TrafficHealthTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || IsLoggingOut || _trafficHealthCheckInFlight)
                return;
            if (!isConnected || !wasOnline || _reconnectLock || _connectionTransitionInFlight)
                return;

            _trafficHealthCheckInFlight = true;
            try
            {
                bool carries = await VerifyTunnelCarriesTraffic(3000);
                if (this.IsDisposed || IsLoggingOut || !isConnected)
                    return;
                if (carries)
                {
                    _trafficPingFailCount = 0;
                    return;
                }

                _trafficPingFailCount++;
                AppLog.Warning("HEALTH", "the tunnel carried no traffic (" + _trafficPingFailCount + "/" + TrafficHealthFailLimit + ")");
                if (_trafficPingFailCount < TrafficHealthFailLimit)
                    return;

                _trafficPingFailCount = 0;
                if (shouldMaintainConnection && wasOnline && !_reconnectLock)
                    _ = RunAutoReconnectPolicyAsync();
            }
            finally
            {
                _trafficHealthCheckInFlight = false;
            }
        }

        private void DnsRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed || !_dnsLeakProtectionActive)
                return;
            Task.Run(() =>
            {
                try { DnsLeakProtection.FlushResolverCache(); }
                catch (Exception) { }
            });
        }

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblWelcome = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.TextBox();
            this.lblNetworkStatus = new System.Windows.Forms.Label();
            this.grpConnectionInfo = new System.Windows.Forms.GroupBox();
            this.lblDownloadLabel = new System.Windows.Forms.Label();
            this.lblDownloadValue = new System.Windows.Forms.Label();
            this.lblUploadLabel = new System.Windows.Forms.Label();
            this.lblUploadValue = new System.Windows.Forms.Label();
            this.lblIPLabel = new System.Windows.Forms.Label();
            this.lblIPValue = new System.Windows.Forms.Label();
            this.lblExpiryLabel = new System.Windows.Forms.Label();
            this.lblExpiryValue = new System.Windows.Forms.Label();
            this.lblPingLabel = new System.Windows.Forms.Label();
            this.lblPingValue = new System.Windows.Forms.Label();
            this.btnSupport = new System.Windows.Forms.Button();
            this.btnAbout = new System.Windows.Forms.Button();
            this.btnLanguage = new System.Windows.Forms.Button();
            this.btnLogout = new System.Windows.Forms.Button();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemShow = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemConnect = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemDisconnect = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.speedTimer = new System.Windows.Forms.Timer(this.components);
            this.pingTimer = new System.Windows.Forms.Timer(this.components);
            this.networkCheckTimer = new System.Windows.Forms.Timer(this.components);
            this.killSwitchTimer = new System.Windows.Forms.Timer(this.components);
            this.expiryCheckTimer = new System.Windows.Forms.Timer(this.components);
            this.trafficHealthTimer = new System.Windows.Forms.Timer(this.components);
            this.dnsRefreshTimer = new System.Windows.Forms.Timer(this.components);
            this.grpConnectionInfo.SuspendLayout();
            this.trayMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblWelcome
            // 
            this.lblWelcome.Location = new System.Drawing.Point(28, 70);
            this.lblWelcome.Name = "lblWelcome";
            this.lblWelcome.Size = new System.Drawing.Size(420, 22);
            this.lblWelcome.TabIndex = 0;
            this.lblWelcome.Text = "Xin Chào";
            // 
            // lblVersion
            // 
            this.lblVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblVersion.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblVersion.Font = new System.Drawing.Font("Segoe UI", 8F);
            this.lblVersion.Location = new System.Drawing.Point(270, 24);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.ReadOnly = true;
            this.lblVersion.Size = new System.Drawing.Size(474, 15);
            this.lblVersion.TabStop = false;
            this.lblVersion.Text = "Phiên bản v4.2.9  •  Cập nhật lần cuối: 06/12/2026";
            this.lblVersion.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.lblVersion.Click += new System.EventHandler(this.lblVersion_Click);
            // 
            // lblNetworkStatus
            // 
            this.lblNetworkStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblNetworkStatus.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblNetworkStatus.Location = new System.Drawing.Point(270, 44);
            this.lblNetworkStatus.Name = "lblNetworkStatus";
            this.lblNetworkStatus.Size = new System.Drawing.Size(474, 20);
            this.lblNetworkStatus.TabIndex = 1;
            this.lblNetworkStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblNetworkStatus.Visible = false;
            // 
            // grpConnectionInfo
            // 
            this.grpConnectionInfo.Controls.Add(this.lblDownloadLabel);
            this.grpConnectionInfo.Controls.Add(this.lblDownloadValue);
            this.grpConnectionInfo.Controls.Add(this.lblUploadLabel);
            this.grpConnectionInfo.Controls.Add(this.lblUploadValue);
            this.grpConnectionInfo.Controls.Add(this.lblIPLabel);
            this.grpConnectionInfo.Controls.Add(this.lblIPValue);
            this.grpConnectionInfo.Controls.Add(this.lblExpiryLabel);
            this.grpConnectionInfo.Controls.Add(this.lblExpiryValue);
            this.grpConnectionInfo.Controls.Add(this.lblPingLabel);
            this.grpConnectionInfo.Controls.Add(this.lblPingValue);
            this.grpConnectionInfo.Location = new System.Drawing.Point(28, 820);
            this.grpConnectionInfo.Name = "grpConnectionInfo";
            this.grpConnectionInfo.Size = new System.Drawing.Size(824, 130);
            this.grpConnectionInfo.TabIndex = 2;
            this.grpConnectionInfo.TabStop = false;
            this.grpConnectionInfo.Text = "Thông tin kết nối";
            // 
            // lblDownloadLabel
            // 
            this.lblDownloadLabel.AutoSize = true;
            this.lblDownloadLabel.Location = new System.Drawing.Point(50, 110);
            this.lblDownloadLabel.Name = "lblDownloadLabel";
            this.lblDownloadLabel.Text = "Tốc độ tải xuống:";
            // 
            // lblDownloadValue
            // 
            this.lblDownloadValue.AutoSize = true;
            this.lblDownloadValue.Location = new System.Drawing.Point(180, 110);
            this.lblDownloadValue.Name = "lblDownloadValue";
            this.lblDownloadValue.Text = "0.00 Mbps";
            // 
            // lblUploadLabel
            // 
            this.lblUploadLabel.AutoSize = true;
            this.lblUploadLabel.Location = new System.Drawing.Point(350, 110);
            this.lblUploadLabel.Name = "lblUploadLabel";
            this.lblUploadLabel.Text = "Tốc độ tải lên:";
            // 
            // lblUploadValue
            // 
            this.lblUploadValue.AutoSize = true;
            this.lblUploadValue.Location = new System.Drawing.Point(480, 110);
            this.lblUploadValue.Name = "lblUploadValue";
            this.lblUploadValue.Text = "0.00 Mbps";
            // 
            // lblIPLabel
            // 
            this.lblIPLabel.AutoSize = true;
            this.lblIPLabel.Location = new System.Drawing.Point(50, 70);
            this.lblIPLabel.Name = "lblIPLabel";
            this.lblIPLabel.Text = "Địa chỉ IP:";
            // 
            // lblIPValue
            // 
            this.lblIPValue.AutoSize = true;
            this.lblIPValue.Location = new System.Drawing.Point(180, 70);
            this.lblIPValue.Name = "lblIPValue";
            this.lblIPValue.Text = "N/A";
            // 
            // lblExpiryLabel
            // 
            this.lblExpiryLabel.AutoSize = true;
            this.lblExpiryLabel.Location = new System.Drawing.Point(350, 30);
            this.lblExpiryLabel.Name = "lblExpiryLabel";
            this.lblExpiryLabel.Text = "Hạn dùng:";
            // 
            // lblExpiryValue
            // 
            this.lblExpiryValue.AutoSize = true;
            this.lblExpiryValue.Location = new System.Drawing.Point(440, 30);
            this.lblExpiryValue.Name = "lblExpiryValue";
            this.lblExpiryValue.Text = "--";
            // 
            // lblPingLabel
            // 
            this.lblPingLabel.AutoSize = true;
            this.lblPingLabel.Location = new System.Drawing.Point(350, 70);
            this.lblPingLabel.Name = "lblPingLabel";
            this.lblPingLabel.Text = "Ping:";
            // 
            // lblPingValue
            // 
            this.lblPingValue.AutoSize = true;
            this.lblPingValue.Location = new System.Drawing.Point(395, 70);
            this.lblPingValue.Name = "lblPingValue";
            this.lblPingValue.Text = "--";
            // 
            // btnSupport
            // 
            this.btnSupport.Location = new System.Drawing.Point(16, 12);
            this.btnSupport.Name = "btnSupport";
            this.btnSupport.Size = new System.Drawing.Size(110, 30);
            this.btnSupport.TabIndex = 3;
            this.btnSupport.Text = "Hỗ trợ";
            this.btnSupport.UseVisualStyleBackColor = true;
            this.btnSupport.Click += new System.EventHandler(this.btnSupport_Click);
            // 
            // btnAbout
            // 
            this.btnAbout.Location = new System.Drawing.Point(140, 12);
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.Size = new System.Drawing.Size(110, 30);
            this.btnAbout.TabIndex = 4;
            this.btnAbout.Text = "Giới thiệu / Auto Start";
            this.btnAbout.UseVisualStyleBackColor = true;
            this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
            // 
            // btnLanguage
            // 
            this.btnLanguage.Location = new System.Drawing.Point(264, 12);
            this.btnLanguage.Name = "btnLanguage";
            this.btnLanguage.Size = new System.Drawing.Size(56, 30);
            this.btnLanguage.TabIndex = 5;
            this.btnLanguage.Text = "VI";
            this.btnLanguage.UseVisualStyleBackColor = true;
            this.btnLanguage.Click += new System.EventHandler(this.btnLanguage_Click);
            // 
            // btnLogout
            // 
            this.btnLogout.Location = new System.Drawing.Point(388, 12);
            this.btnLogout.Name = "btnLogout";
            this.btnLogout.Size = new System.Drawing.Size(110, 30);
            this.btnLogout.TabIndex = 6;
            this.btnLogout.Text = "Đăng xuất";
            this.btnLogout.UseVisualStyleBackColor = true;
            this.btnLogout.Click += new System.EventHandler(this.btnLogout_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.trayMenu;
            this.notifyIcon.Text = "VPN Viet Nam";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // trayMenu
            // 
            this.trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemShow,
            this.menuItemConnect,
            this.menuItemDisconnect,
            this.menuItemExit});
            this.trayMenu.Name = "trayMenu";
            // 
            // menuItemShow
            // 
            this.menuItemShow.Name = "menuItemShow";
            this.menuItemShow.Text = "Hiển thị";
            this.menuItemShow.Click += new System.EventHandler(this.menuItemShow_Click);
            // 
            // menuItemConnect
            // 
            this.menuItemConnect.Name = "menuItemConnect";
            this.menuItemConnect.Text = "Kết nối";
            this.menuItemConnect.Click += new System.EventHandler(this.menuItemConnect_Click);
            // 
            // menuItemDisconnect
            // 
            this.menuItemDisconnect.Enabled = false;
            this.menuItemDisconnect.Name = "menuItemDisconnect";
            this.menuItemDisconnect.Text = "Ngắt kết nối";
            this.menuItemDisconnect.Click += new System.EventHandler(this.menuItemDisconnect_Click);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Name = "menuItemExit";
            this.menuItemExit.Text = "Thoát";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // speedTimer
            // 
            this.speedTimer.Interval = 1000;
            this.speedTimer.Tick += new System.EventHandler(this.SpeedTimer_Tick);
            // 
            // pingTimer
            // 
            this.pingTimer.Interval = 3000;
            this.pingTimer.Tick += new System.EventHandler(this.PingTimer_Tick);
            // 
            // networkCheckTimer
            // 
            this.networkCheckTimer.Interval = NetworkCheckIntervalMs;
            this.networkCheckTimer.Tick += new System.EventHandler(this.NetworkCheckTimer_Tick);
            // 
            // killSwitchTimer
            // 
            this.killSwitchTimer.Interval = 2000;
            this.killSwitchTimer.Tick += new System.EventHandler(this.KillSwitchTimer_Tick);
            // 
            // expiryCheckTimer
            // 
            this.expiryCheckTimer.Interval = 60000;
            this.expiryCheckTimer.Tick += new System.EventHandler(this.ExpiryCheckTimer_Tick);
            // 
            // trafficHealthTimer
            // 
            this.trafficHealthTimer.Interval = 30000;
            this.trafficHealthTimer.Tick += new System.EventHandler(this.TrafficHealthTimer_Tick);
            // 
            // dnsRefreshTimer
            // 
            this.dnsRefreshTimer.Interval = 300000;
            this.dnsRefreshTimer.Tick += new System.EventHandler(this.DnsRefreshTimer_Tick);
            // 
            // Form2
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(864, 861);
            this.Controls.Add(this.lblWelcome);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblNetworkStatus);
            this.Controls.Add(this.grpConnectionInfo);
            this.Controls.Add(this.btnSupport);
            this.Controls.Add(this.btnAbout);
            this.Controls.Add(this.btnLanguage);
            this.Controls.Add(this.btnLogout);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "Form2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VPN Viet Nam";
            this.grpConnectionInfo.ResumeLayout(false);
            this.grpConnectionInfo.PerformLayout();
            this.trayMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components = null;

        // ---- Header ----
        private BrandLogo brandLogo;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblWelcome;
        private IconButton btnNotify;
        private System.Windows.Forms.Label lblAvatar;
        private System.Windows.Forms.TextBox lblVersion;
        private System.Windows.Forms.Label lblNetworkStatus;

        // ---- Server selection card ----
        private DarkCard panelSelection;
        private System.Windows.Forms.Label lblServerSelect;
        private System.Windows.Forms.ComboBox cmbServerSelect;
        private DarkServerSelector serverSelector;
        private System.Windows.Forms.Label lblServerCount;
        private DarkButton btnRefresh;
        private SegmentedToggle protocolToggle;
        private System.Windows.Forms.RadioButton rdoVless;
        private System.Windows.Forms.RadioButton rdoWireguard;
        private DarkCheckBox chkAutoStart;
        private DarkCheckBox chkAutoConnect;
        private DarkCheckBox chkTunMode;
        private DarkCheckBox chkGameMode;

        // ---- Connection card ----
        private DarkCard panelButtons;
        private PowerButton powerButton;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnDisconnect;
        private System.Windows.Forms.PictureBox picStatus;
        private System.Windows.Forms.Label lblStatusLabel;
        private System.Windows.Forms.Label lblStatusValue;
        private System.Windows.Forms.Label lblActiveServer;
        private System.Windows.Forms.Label lblConnectionMode;
        private System.Windows.Forms.Label lblGameNodeCaption;
        private System.Windows.Forms.Label lblGameNode;
        private System.Windows.Forms.Label lblGameLossCaption;
        private System.Windows.Forms.Label lblGameLoss;

        // ---- Stats and chart ----
        private DarkCard panelStats;
        private StatTile tileDownload;
        private StatTile tileUpload;
        private StatTile tilePing;
        private StatTile tileIP;
        private DarkCard panelChart;
        private TrafficChartControl trafficChart;

        // ---- Legacy connection info (hidden; its value labels feed the tiles) ----
        private System.Windows.Forms.GroupBox grpConnectionInfo;
        private System.Windows.Forms.Label lblDownloadLabel;
        private System.Windows.Forms.Label lblDownloadValue;
        private System.Windows.Forms.Label lblUploadLabel;
        private System.Windows.Forms.Label lblUploadValue;
        private System.Windows.Forms.Label lblIPLabel;
        private System.Windows.Forms.Label lblIPValue;
        private System.Windows.Forms.Label lblExpiryLabel;
        private System.Windows.Forms.Label lblExpiryValue;
        private System.Windows.Forms.Label lblPingLabel;
        private System.Windows.Forms.Label lblPingValue;
        private System.Windows.Forms.Label lblDurationLabel;
        private System.Windows.Forms.Label lblDurationValue;

        // ---- Footer ----
        private DarkCard panelFooter;
        private System.Windows.Forms.Button btnSupport;
        private System.Windows.Forms.Button btnSecurity;
        private System.Windows.Forms.Button btnAbout;
        private System.Windows.Forms.Button btnLanguage;
        private System.Windows.Forms.Button btnLogout;
        private System.Windows.Forms.ToolTip btnSecurityTip;
        private System.Windows.Forms.ToolTip btnLanguageTip;
        private System.Windows.Forms.Label lblFooterNote;

        // ---- Legacy config editor (no longer shown; Form2_Load detaches them) ----
        private System.Windows.Forms.GroupBox grpVlessConfig;
        private System.Windows.Forms.GroupBox grpSavedConfigs;
        private System.Windows.Forms.TextBox txtVlessConfig;
        private System.Windows.Forms.ComboBox cmbSavedConfigs;
        private System.Windows.Forms.Button btnAddConfig;
        private System.Windows.Forms.Button btnDeleteConfig;
        private System.Windows.Forms.Label lblCopyright;

        // ---- Tray ----
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip trayMenu;
        private System.Windows.Forms.ToolStripMenuItem menuItemShow;
        private System.Windows.Forms.ToolStripMenuItem menuItemConnect;
        private System.Windows.Forms.ToolStripMenuItem menuItemDisconnect;
        private System.Windows.Forms.ToolStripMenuItem menuItemExit;

        // ---- Timers ----
        private System.Windows.Forms.Timer speedTimer;
        private System.Windows.Forms.Timer pingTimer;
        private System.Windows.Forms.Timer networkCheckTimer;
        private System.Windows.Forms.Timer killSwitchTimer;
        private System.Windows.Forms.Timer expiryCheckTimer;
        private System.Windows.Forms.Timer trafficHealthTimer;
        private System.Windows.Forms.Timer dnsRefreshTimer;
        private System.Windows.Forms.Timer animationTimer;
        private System.Windows.Forms.Timer _autoConnectTimer;

        // Timer handler state
        private bool _pingInFlight;
        private bool _networkCheckInFlight;
        private bool _trafficHealthCheckInFlight;
        private string _speedAdapterId;
        private DateTime _lastSpeedSampleUtc = DateTime.MinValue;

        // ---- What the login produced ----
        private string loggedInUsername;
        private string loggedInPassword;
        private string apiVlessConfig;
        private string apiVlessServersJson;
        private string apiWireguardServersJson;
        private DateTime? apiExpiryDate;
        private string apiPackageName;
        private bool startMinimized;

        // ---- Language ----
        private string currentLanguage = "vi";
        private Dictionary<string, Dictionary<string, string>> translations;

        // ---- Tunnel managers (the code calls the sing-box one as SingBoxManager.Connect(...)) ----
        private SingBoxManager SingBoxManager;
        private WireGuardManager wireGuardManager;
    }
}
