/*
 * Handles the main window's command buttons and the automatic connection at startup, as part of
 * the form class. RestoreConnectionState rebuilds the UI from persisted state. ScheduleAutoConnect
 * marks a pending attempt and arms a one-shot UI timer; each tick runs PerformAutoConnect, which
 * checks guard flags, the network and the server selection, then calls btnConnect_Click with
 * _isAutoConnecting set. Connect failures go through ReportConnectFailure and OnAutoConnectFailed,
 * which re-arms the timer every 5 seconds until a latch (_autoConnectHandled) is set or 20 real
 * attempts are spent. The other handlers add, inspect and delete saved configs, prompt for
 * updates, apply security toggles, and build a list of tunnel endpoint IPs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net.Sockets;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        // Language button - cycle through 3 languages
        private void btnLanguage_Click(object sender, EventArgs e)
        {
            // Any exception in the handler is swallowed, so a failed repaint or tooltip update
            // never reaches the user. The cycle is vi to en to zh and back to vi.
            try
            {
                // Hop tang 3 ngon ngu: vi -> en -> zh -> vi ...
                if (currentLanguage == "vi")
                {
                    currentLanguage = "en";
                }
                else if (currentLanguage == "en")
                {
                    currentLanguage = "zh";
                }
                else
                {
                    // This branch covers "zh" and also any unrecognised code, so an unexpected
                    // value restarts the cycle at "vi" instead of getting stuck.
                    currentLanguage = "vi";
                }

                // Cap nhat text va tooltip
                UpdateLanguage();

                // UpdateLanguage has already run with the new code, so both the button caption and
                // the tooltip below come out in the newly chosen language.
                if (btnLanguage != null)
                {
                    btnLanguage.Text = AppInfo.LanguageCode(currentLanguage);
                    // Invalidate queues a repaint so the new caption shows at once even if the
                    // button draws itself.
                    btnLanguage.Invalidate();
                }
                if (btnLanguageTip != null)
                {
                    // The tooltip joins the localized word for "language" with the short code from
                    // AppInfo.LanguageCode.
                    btnLanguageTip.SetToolTip(btnLanguage, T("language") + " — " + AppInfo.LanguageCode(currentLanguage));
                }
            }
            catch (Exception)
            {
                // Bo qua - khong can bao loi o day
            }
        }

        /// <summary>
        /// Async void event handler. The button stays disabled for the whole await, which stops a
        /// second click from starting an overlapping refresh.
        /// </summary>
        private async void BtnRefresh_Click(object sender, EventArgs e)
        {
            // The form can be closed before a queued click is processed. Touching disposed
            // controls would throw.
            if (this.IsDisposed) return;

            if (btnRefresh == null)
                return;

            // Disable button, display "Loading..." / "Đang tải..."
            btnRefresh.Enabled = false;
            // The caption switches to the localized "refreshing" text while the fetch runs.
            btnRefresh.Text = T("refreshing");

            try
            {
                // The finally block below runs whether the refresh completes or throws, so the
                // button is always re-enabled.
                await RefreshServersAsync(true);
            }
            finally
            {
                // Restore button when finished
                if (!this.IsDisposed && btnRefresh != null)
                {
                    // The disposal check is repeated after the await because the form may have
                    // closed while the refresh was running.
                    btnRefresh.Enabled = true;
                    btnRefresh.Text = T("refreshBtn");
                }
            }
        }

        /// <summary>
        /// Chooses one of three startup paths from the persisted ConnectionState. In the first, the
        /// state says connected and a core process is alive, so the connected UI is rebuilt. In the
        /// second, the state says connected but no core process exists, so the state is cleared and
        /// a recent config may be reselected and reconnected. In the third, there is no state or it
        /// says disconnected, so the plain disconnected UI is shown. All exceptions are swallowed
        /// and leave whatever UI state had been set by then.
        /// </summary>
        private void RestoreConnectionState()
        {
            if (this.IsDisposed) return;
            try
            {
                ConnectionState savedState = StateManager.LoadState();
                if (savedState != null && savedState.IsConnected)
                {
                    // A running wireguard or sing-box process is what separates a tunnel that
                    // outlived the previous app session from a stale "connected" flag left on
                    // disk.
                    if (IsCoreProcessRunning())
                    {
                        SetConnectionState(TunnelState.Connected, "a live tunnel was restored", true);
                        // Raised here as a successful connection would raise it, because the
                        // tunnel already exists.
                        shouldMaintainConnection = true;

                        // Restore proxy state
                        autoProxyEnabled = savedState.ProxyEnabled;

                        UpdateConnectionStatus(T("connected"));
                        UpdateTrayIcon("connected");
                        MarkConnectionStarted();
                        if (notifyIcon != null)
                        {
                            try
                            {
                                // The tray tooltip text has a 63-character limit. For example, an
                                // 80-character string becomes its first 60 characters plus "...",
                                // which is 63. The surrounding catch absorbs any setter exception.
                                string tipText = "VPN Viet Nam - Đã kết nối\n" + savedState.ServerAddress;
                                if (tipText.Length > 63) tipText = tipText.Substring(0, 60) + "...";
                                notifyIcon.Text = tipText;
                            }
                            catch { }
                        }

                        if (lblIPValue != null)
                            lblIPValue.Text = savedState.ServerAddress;
                        if (lblStatusValue != null)
                        {
                            lblStatusValue.Text = T("connected");
                            lblStatusValue.ForeColor = Color.Green;
                        }
                        if (picStatus != null)
                            picStatus.BackColor = Color.Green;

                        // Connect is disabled and Disconnect enabled, and the tray menu items
                        // mirror the two buttons.
                        if (btnConnect != null) btnConnect.Enabled = false;
                        if (btnDisconnect != null) btnDisconnect.Enabled = true;
                        if (menuItemConnect != null) menuItemConnect.Enabled = false;
                        if (menuItemDisconnect != null) menuItemDisconnect.Enabled = true;

                        // The speed timer is started only when it is not already running, so an
                        // active timer keeps its current cycle.
                        if (speedTimer != null && !speedTimer.Enabled)
                            speedTimer.Start();

                        // A saved config counts as the live one only when server, port and UUID
                        // all match. Null entries are skipped, and a null savedConfigs yields null
                        // through the ?. operator.
                        VlessConfig matchedConfig = savedConfigs?.FirstOrDefault(c =>
                            c != null &&
                            c.Server == savedState.ServerAddress &&
                            c.Port == savedState.ServerPort &&
                            c.UUID == savedState.UUID);

                        if (matchedConfig != null)
                        {
                            currentVlessConfig = matchedConfig;
                            if (savedConfigs != null && cmbSavedConfigs != null)
                            {
                                int index = savedConfigs.IndexOf(matchedConfig);
                                // The combo box keeps a placeholder at index 0, so savedConfigs[i]
                                // appears at combo index i + 1. The selection handler and the
                                // delete handler use the same offset.
                                cmbSavedConfigs.SelectedIndex = index + 1;
                            }
                        }
                        else if (!string.IsNullOrEmpty(savedState.VlessUrl))
                        {
                            try
                            {
                                var reparsedConfig = ParseSingleVlessUrl(savedState.VlessUrl);
                                if (reparsedConfig != null)
                                {
                                    currentVlessConfig = reparsedConfig;
                                }
                            }
                            catch (Exception) { }
                        }

                        // The system proxy is turned back on only when the saved session had it on
                        // and it is currently off. It points at the fixed local listener address.
                        if (savedState.ProxyEnabled && !ProxyManager.IsProxyEnabled())
                        {
                            try
                            {
                                ProxyManager.EnableProxy("127.0.0.1:10809");
                                autoProxyEnabled = true;
                            }
                            catch (Exception) { }
                        }

                        UpdateTrayIcon("connected");
                    }
                    else
                    {
                        // The stale state is removed so the next startup does not see a connected
                        // flag again without a process behind it.
                        StateManager.ClearState();
                        UpdateConnectionStatus(T("notConnected"));
                        UpdateTrayIcon("disconnected");

                        if (btnConnect != null) btnConnect.Enabled = true;
                        if (btnDisconnect != null) btnDisconnect.Enabled = false;
                        if (menuItemConnect != null) menuItemConnect.Enabled = true;
                        if (menuItemDisconnect != null) menuItemDisconnect.Enabled = false;

                        // If the last connection was recent (< 24h) or the app is starting minimized,
                        // reselect the config from the last session.
                        if (DateTime.Now - savedState.LastConnected < TimeSpan.FromHours(24) || startMinimized)
                        {
                            // This block runs for a session that ended recently, or for any
                            // session when starting minimized. For example, a last connection 3
                            // hours ago qualifies, while one 30 hours ago qualifies only when
                            // startMinimized is true. The same three-field match as above finds
                            // the config.
                            VlessConfig lastConfig = savedConfigs?.FirstOrDefault(c =>
                                c != null &&
                                c.Server == savedState.ServerAddress &&
                                c.Port == savedState.ServerPort &&
                                c.UUID == savedState.UUID);

                            if (lastConfig != null)
                            {
                                currentVlessConfig = lastConfig;
                                // savedConfigs cannot be null here, because lastConfig was found
                                // through it.
                                int index = savedConfigs.IndexOf(lastConfig);
                                if (cmbSavedConfigs != null)
                                {
                                    cmbSavedConfigs.SelectedIndex = index + 1;
                                }
                                // Remember proxy mode from last session
                                if (savedState.ProxyEnabled)
                                {
                                    autoProxyEnabled = true;
                                }

                                // Skip when auto-start toggle is ON - auto-connect
                                // handles the connection via background timer.
                                if (!startMinimized && !AutoStartManager.IsAutoConnectEnabled())
                                {
                                    // Immediate reconnect for a recent session, used only when the
                                    // timer-driven auto-connect will not run. Any exception from
                                    // the connect attempt is ignored.
                                    try { btnConnect_Click(null, null); }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // There was no saved state, or it recorded a disconnected session, so only the
                    // idle UI is set up.
                    UpdateConnectionStatus(T("notConnected"));
                    UpdateTrayIcon("disconnected");

                    if (btnConnect != null) btnConnect.Enabled = true;
                    if (btnDisconnect != null) btnDisconnect.Enabled = false;
                    if (menuItemConnect != null) menuItemConnect.Enabled = true;
                    if (menuItemDisconnect != null) menuItemDisconnect.Enabled = false;
                }
            }
            catch (Exception) { }
        }

        private void btnSupport_Click(object sender, EventArgs e)
        {
            // Builds the support dialog from four localized lines and shows it with the localized
            // "support" title.
            MessageBox.Show(
                T("supportInfo") + "\n\n" +
                T("email") + "\n" +
                T("website") + "\n" +
                T("hotline"),
                T("support"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// First step of the auto-connect chain. It exits if the form is gone, the latch is already
        /// set, or the auto-connect toggle is off. When already connected it sets the latch and
        /// stops. Otherwise it marks an attempt as pending and arms the timer.
        /// </summary>
        private void ScheduleAutoConnect()
        {
            try
            {
                if (this.IsDisposed) return;
                if (_autoConnectHandled) return;   // Already fired once — never again
                // Respect the toggle: if auto-start connection is OFF, do nothing.
                if (!AutoStartManager.IsAutoConnectEnabled()) return;
                if (isConnected)
                {
                    // Already connected (e.g. shouldMaintainConnection path ran first)
                    _autoConnectHandled = true;
                    return;
                }

                // _pendingAutoConnect is the gate that both PerformAutoConnect and
                // OnServerListRefreshed test. It has to be set before the timer can fire.
                _pendingAutoConnect = true;
                StartAutoConnectTimer(1500); // 1.5-second delay: enough to paint
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps a single WinForms timer, which ticks on the UI thread. Stopping before changing
        /// Interval restarts the countdown, so each call replaces any earlier pending delay instead
        /// of stacking a second one. The delay has a floor: 50 ms becomes 200 ms, while 1500 or
        /// 5000 are used as given.
        /// </summary>
        private void StartAutoConnectTimer(int delayMs)
        {
            try
            {
                if (_autoConnectTimer == null)
                {
                    // The timer is created and the Tick handler attached only once. Attaching it
                    // on every call would run AutoConnectTimer_Tick several times per tick.
                    _autoConnectTimer = new System.Windows.Forms.Timer();
                    _autoConnectTimer.Tick += new System.EventHandler(AutoConnectTimer_Tick);
                }
                _autoConnectTimer.Stop();
                _autoConnectTimer.Interval = Math.Max(200, delayMs);
                _autoConnectTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears any pending attempt and sets the latch. After that, ScheduleAutoConnect,
        /// PerformAutoConnect, ScheduleAutoConnectRetry, OnAutoConnectFailed and
        /// OnServerListRefreshed all return early. None of them set the latch back to false.
        /// </summary>
        private void CancelAutoConnect()
        {
            try
            {
                _pendingAutoConnect = false;
                _autoConnectHandled = true;
                if (_autoConnectTimer != null) _autoConnectTimer.Stop();
            }
            catch { }
        }

        // When the timer fires, do the actual connection attempt.
        private void AutoConnectTimer_Tick(object sender, EventArgs e)
        {
            // A WinForms timer repeats every Interval, so it is stopped first to make each
            // scheduled attempt a one-shot. Retries re-arm it explicitly.
            try { if (_autoConnectTimer != null) _autoConnectTimer.Stop(); } catch { }
            PerformAutoConnect();
        }

        /// <summary>
        /// Called on startup and re-called by the retry logic: RestoreLastSession() then btnConnect_Click().
        /// Retries a few times in the background if the network or server list is not ready yet
        /// — every failure path here just arms the next retry, never leaves the app stuck.
        /// </summary>
        private void PerformAutoConnect()
        {
            // The order of checks matters. The cheap flag checks come first. A connection in
            // progress or a missing network leads to a retry rather than a stop. Only a user
            // disconnect, an existing connection or a disabled toggle set the latch.
            try
            {
                if (this.IsDisposed) return;
                if (_autoConnectHandled) return;
                if (!_pendingAutoConnect) return;
                // The pending flag is consumed before anything else, so an extra tick or a second
                // call without a new schedule does nothing. Every retry path sets it again through
                // ScheduleAutoConnectRetry.
                _pendingAutoConnect = false;

                // If the user manually disconnected, do not auto-connect again
                if (_userDisconnected)
                {
                    // A manual disconnect ends auto-connect for good by setting the latch.
                    _autoConnectHandled = true;
                    return;
                }

                if (isConnected)
                {
                    _autoConnectHandled = true;
                    return;
                }

                // Another attempt may still fail, so this path schedules a retry rather than
                // setting the latch.
                if (isConnectingOrDisconnecting || _connectInProgress)
                {
                    ScheduleAutoConnectRetry("a connection is already in progress");
                    return;
                }

                // Re-check the toggle at fire time in case it was turned off after startup.
                if (!AutoStartManager.IsAutoConnectEnabled())
                {
                    _autoConnectHandled = true;
                    return;
                }

                // A missing network does not count against the attempt cap, because
                // _autoConnectAttempts only increases just before btnConnect_Click is called.
                if (!HasUsableNetworkInterface())
                {
                    // No network yet (Wi-Fi still starting, PC just woke from sleep...) —
                    // don't thrash, wait a bit and check again.
                    ScheduleAutoConnectRetry("no usable network interface yet");
                    return;
                }

                // Restore saved session (loads state + selects matching config from savedConfigs)
                bool restored = RestoreLastSession();

                // If RestoreLastSession didn't select a config, ensure cmbServerSelect has one
                if (!restored)
                {
                    // Fallback when no session was restored: the ServerItem currently selected
                    // must carry a non-empty config string, or there is nothing to connect with.
                    ServerItem sel = cmbServerSelect != null
                        ? cmbServerSelect.SelectedItem as ServerItem : null;
                    if (sel == null || string.IsNullOrEmpty(sel.Config))
                    {
                        // No saved session AND no server selected — server list not loaded yet.
                        // OnServerListRefreshed() will call us back once the list is ready.
                        ScheduleAutoConnectRetry("the server list is not available yet");
                        return;
                    }
                }

                // Count this attempt and mark as in-flight before calling connect
                _autoConnectAttempts++;
                // _autoConnectInProgress lets OnAutoConnectFailed recognise this failure as an
                // auto-connect one. _isAutoConnecting makes ReportConnectFailure use a tray
                // balloon instead of a modal box.
                _autoConnectInProgress = true;
                _isAutoConnecting = true;
                // A null sender marks this as a programmatic connect. The handler stays on the
                // auto path because _isAutoConnecting is set.
                btnConnect_Click(null, null);
            }
            catch (Exception)
            {
                // The flag is cleared so that a later manual failure shows the normal message box.
                _isAutoConnecting = false;
                ScheduleAutoConnectRetry("the automatic connection could not be started");
            }
        }

        /// <summary>
        /// Schedule another attempt in 5 seconds, or give up after 20 attempts.
        /// </summary>
        private void ScheduleAutoConnectRetry(string reason)
        {
            // Uses the same exit guards as the other auto-connect entry points, then either gives
            // up or re-arms the timer for 5 seconds.
            try
            {
                if (this.IsDisposed) return;
                if (_autoConnectHandled) return;

                // User disconnected manually — stop retrying
                if (_userDisconnected) return;

                if (!AutoStartManager.IsAutoConnectEnabled())
                {
                    _autoConnectHandled = true;
                    return;
                }

                // The cap counts only attempts that actually reached btnConnect_Click. Waits for
                // the network or the server list do not use it up. For example, when the 20th real
                // attempt fails, the count is 20, so pending is cleared and the latch is set.
                if (_autoConnectAttempts >= 20)
                {
                    _pendingAutoConnect = false;
                    _autoConnectHandled = true;
                    return;
                }

                // Setting pending again is what lets the next tick's PerformAutoConnect run past
                // its pending check.
                _pendingAutoConnect = true;
                StartAutoConnectTimer(5000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called when a connection attempt fails.
        /// Re-schedules the next auto-connect retry instead of stopping.
        /// </summary>
        private void OnAutoConnectFailed()
        {
            // Turns a failed connect into a retry only when an auto-connect attempt started it and
            // the latch is still clear. Failures of manual connects therefore never start the
            // retry loop.
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }

                if (!_autoConnectInProgress)
                {
                    return;
                }

                if (_autoConnectHandled)
                {
                    return;
                }

                // The first success, user disconnect or logout locks this off.
                ScheduleAutoConnectRetry("the connection attempt failed");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Called when a server list fetch/display completes.
        /// If the retry loop was waiting for server data, resume the connection attempt.
        /// </summary>
        private void OnServerListRefreshed()
        {
            // Shortcut for the retry loop: when an attempt is pending and the refreshed list has
            // selected a server with a config, the timer is restarted at 200 ms instead of waiting
            // out the rest of the 5-second delay. It does nothing when no attempt is pending.
            try
            {
                if (this.IsDisposed) return;
                if (_autoConnectHandled) return;
                if (!_pendingAutoConnect) return;

                // User disconnected manually — don't auto-connect
                if (_userDisconnected) return;

                ServerItem selected = cmbServerSelect != null
                    ? cmbServerSelect.SelectedItem as ServerItem : null;
                // Without a usable selection the normal retry timer is left to run unchanged.
                if (selected == null || string.IsNullOrEmpty(selected.Config))
                    return;

                // We were waiting for the server list — resume the attempt
                StartAutoConnectTimer(200);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Show a connection failure. During an auto-connect this is silent:
        /// - A modal MessageBox pops up over the app at startup and can hang
        ///   behind other windows while the user waits, which is a real diagnostic problem.
        /// - An auto-connect failure is expected in normal life (no network yet, console
        ///   service waking up...) and does not need to pop up over the user.
        ///   A tray balloon (auto-dismiss, free to click if you want) is the right fit.
        /// Manual connects stay on the normal modal MessageBox path.
        /// </summary>
        private void ReportConnectFailure(string message, string titleKey,
                                          MessageBoxIcon icon = MessageBoxIcon.Error)
        {
            // Picks between two outputs based on _isAutoConnecting. Callers clear that flag only
            // after calling this, so auto-connect failures reach the balloon branch.
            try
            {
                if (_isAutoConnecting)
                {
                    // Silent auto-retry path.
                    if (notifyIcon != null)
                    {
                        try
                        {
                            // The balloon text is cut the same way as the tooltip: a 100-character
                            // message becomes 60 characters plus "...". The tray tooltip is reset
                            // to the fixed title. A Warning icon maps to a warning balloon, and
                            // every other MessageBoxIcon maps to an error balloon shown for a 5000
                            // ms timeout.
                            string tip = message.Length > 63 ? message.Substring(0, 60) + "..." : message;
                            notifyIcon.Text = "VPN Viet Nam";
                            notifyIcon.ShowBalloonTip(5000, "VPN Viet Nam", tip,
                                icon == MessageBoxIcon.Warning ? ToolTipIcon.Warning : ToolTipIcon.Error);
                        }
                        catch { }
                    }
                    return;
                }
                // The message is already localized by the caller, and only the title key is
                // translated here.
                MessageBox.Show(message, T(titleKey),
                    MessageBoxButtons.OK, icon);
            }
            catch (Exception)
            {
            }
        }

        // Returns true if a wireguard or sing-box process is running — used during logout
        // when isConnected instance field may already be set false.
        private bool IsCoreProcessRunning()
        {
            // Detects a running core by process name alone. The Process objects returned hold OS
            // handles and are disposed before returning true. Any exception counts as "not
            // running", which RestoreConnectionState treats as a stale session.
            try
            {
                Process[] wgProcs = Process.GetProcessesByName("wireguard");
                if (wgProcs.Length > 0)
                {
                    foreach (Process p in wgProcs) p.Dispose();
                    return true;
                }

                // sing-box is checked only when no wireguard process was found.
                Process[] sbProcs = Process.GetProcessesByName("sing-box");
                if (sbProcs.Length > 0)
                {
                    foreach (Process p in sbProcs) p.Dispose();
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Saved config selection: loads the chosen config into the editor.
        private void cmbSavedConfigs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps combo index n to savedConfigs[n - 1] because of the placeholder at index 0. For
            // example, SelectedIndex 3 loads savedConfigs[2]. The bounds check guards against the
            // list having shrunk.
            if (this.IsDisposed) return;
            if (cmbSavedConfigs == null) return;

            if (cmbSavedConfigs.SelectedIndex > 0)
            {
                int configIndex = cmbSavedConfigs.SelectedIndex - 1;
                if (configIndex >= 0 && configIndex < savedConfigs.Count)
                {
                    currentVlessConfig = savedConfigs[configIndex];
                    if (txtVlessConfig != null)
                    {
                        // The raw config is shown in black, the colour that marks real content
                        // rather than the gray placeholder.
                        txtVlessConfig.Text = currentVlessConfig.RawConfig;
                        txtVlessConfig.ForeColor = Color.Black;
                    }
                    if (btnDeleteConfig != null)
                        btnDeleteConfig.Enabled = true;

                    // Connect is enabled only while disconnected, matching the state the other
                    // handlers keep.
                    if (btnConnect != null)
                        btnConnect.Enabled = !isConnected;

                    // Resetting the flag allows the expiry warning to be shown once again for the
                    // newly chosen config.
                    hasShownExpiryWarning = false; // Reset warning for new config
                }
            }
            else
            {
                // The placeholder entry is selected, so there is nothing to delete.
                if (btnDeleteConfig != null)
                    btnDeleteConfig.Enabled = false;
            }
        }

        private void btnAddConfig_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (txtVlessConfig == null) return;

            string url = txtVlessConfig.Text.Trim();
            // The comparison uses the current language's placeholder, so a placeholder left in
            // another language would not match here.
            if (url == T("pasteConfig") || string.IsNullOrEmpty(url))
            {
                MessageBox.Show(
                    T("invalidConfig"),
                    T("status"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            bool isVless = url.Contains("vless://");
            bool isWireGuard = url.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase);
            if (!isVless && !isWireGuard)
            {
                MessageBox.Show(
                    T("invalidConfig"),
                    T("status"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // If this returns false, no message is shown from this method.
            if (ParseAndSaveVlessConfig(url))
            {
                MessageBox.Show(
                    T("configSaved"),
                    T("status"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                RefreshConfigList();
                // With the placeholder at index 0, combo index savedConfigs.Count is the last
                // config in the list.
                if (cmbSavedConfigs != null)
                    cmbSavedConfigs.SelectedIndex = savedConfigs.Count;
            }
        }

        private void btnInspectConfig_Click(object sender, EventArgs e)
        {
            try
            {
                if (txtVlessConfig == null) return;
                string rawInput = txtVlessConfig.Text.Trim();
                if (string.IsNullOrEmpty(rawInput))
                {
                    MessageBox.Show(
                        "Vui lòng dán cấu hình vào ô nhập trước.",
                        "Kiểm tra cấu hình",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                System.Text.StringBuilder details = new System.Text.StringBuilder();
                details.AppendLine("Đang kiểm tra định dạng cấu hình:");
                details.AppendLine();

                // Detection matches btnAddConfig_Click: leading whitespace is ignored and
                // "[Interface]" is compared without regard to case.
                bool looksLikeWireGuard = rawInput.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase);
                if (looksLikeWireGuard)
                {
                    details.AppendLine("- Loại: WireGuard");
                    details.AppendLine("- Định dạng: INI/[Interface]");
                    details.AppendLine();
                    details.AppendLine("App hiện đang đọc theo định dạng WireGuard.");

                    MessageBox.Show(details.ToString(), "Định dạng app", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Collections.Generic.List<string> vlessLinks = new System.Collections.Generic.List<string>();
                int idx = 0;
                while ((idx = rawInput.IndexOf("vless://", idx)) != -1)
                {
                    int end = rawInput.IndexOf("vless://", idx + 8);
                    if (end == -1) end = rawInput.Length;
                    string part = rawInput.Substring(idx, end - idx).Trim();
                    vlessLinks.Add(part);
                    idx = end;
                }

                if (vlessLinks.Count == 0)
                {
                    details.AppendLine("- Không nhận dạng được `vless://`.");
                    details.AppendLine("- Nếu đây là định dạng khác, hãy gửi thêm để mình bổ sung.");
                }
                else
                {
                    details.AppendLine($"- URL nhận dạng được: {vlessLinks.Count}");
                    details.AppendLine();

                    for (int i = 0; i < vlessLinks.Count; i++)
                    {
                        string url = vlessLinks[i];
                        details.AppendLine($"URL #{i + 1}");
                        details.AppendLine(url);

                        VlessConfig parsed = null;
                        string parseError = null;
                        try
                        {
                            // Each URL is parsed on its own, so one bad link does not hide the
                            // others. An exception message becomes the reported reason, while a
                            // null result without an exception is reported as a failure with no
                            // reason.
                            parsed = ParseSingleVlessUrl(url);
                        }
                        catch (Exception ex)
                        {
                            parseError = ex.Message;
                        }

                        if (parsed == null)
                        {
                            details.AppendLine("- Trạng thái: Parse thất bại");
                            if (!string.IsNullOrEmpty(parseError))
                                details.AppendLine("- Lý do: " + parseError);
                            details.AppendLine();
                            continue;
                        }

                        details.AppendLine("- Trạng thái: Parse thành công");
                        details.AppendLine("- App đọc được thành:");
                        details.AppendLine("  + UUID: " + (string.IsNullOrEmpty(parsed.UUID) ? "(trống)" : parsed.UUID));
                        details.AppendLine("  + Server: " + (string.IsNullOrEmpty(parsed.Server) ? "(trống)" : parsed.Server));
                        details.AppendLine("  + Port: " + parsed.Port.ToString());
                        details.AppendLine("  + Type: " + (string.IsNullOrEmpty(parsed.Type) ? "(trống)" : parsed.Type));
                        details.AppendLine("  + Encryption: " + (string.IsNullOrEmpty(parsed.Encryption) ? "(trống)" : parsed.Encryption));
                        details.AppendLine("  + Security: " + (string.IsNullOrEmpty(parsed.Security) ? "(trống)" : parsed.Security));
                        details.AppendLine("  + SNI: " + (string.IsNullOrEmpty(parsed.Sni) ? "(trống)" : parsed.Sni));
                        details.AppendLine("  + PublicKey: " + (string.IsNullOrEmpty(parsed.PublicKey) ? "(trống)" : parsed.PublicKey));
                        details.AppendLine("  + ShortId: " + (string.IsNullOrEmpty(parsed.ShortId) ? "(trống)" : parsed.ShortId));
                        details.AppendLine("  + Fingerprint: " + (string.IsNullOrEmpty(parsed.Fingerprint) ? "(trống)" : parsed.Fingerprint));
                        details.AppendLine("  + ServiceName: " + (string.IsNullOrEmpty(parsed.ServiceName) ? "(trống)" : parsed.ServiceName));
                        details.AppendLine("  + Remark: " + (string.IsNullOrEmpty(parsed.Remark) ? "(trống)" : parsed.Remark));
                        details.AppendLine();

                        if (SingBoxManager != null)
                        {
                            // Copies the parsed fields into SingBoxManager's own config type,
                            // including Flow, SpiderX and Alpn, which are not displayed above,
                            // plus the current game-mode setting. Only success or failure of
                            // generation is reported, never the generated text.
                            SingBoxManager.VlessConfig sbConfig = new SingBoxManager.VlessConfig
                            {
                                UUID = parsed.UUID,
                                Server = parsed.Server,
                                Port = parsed.Port,
                                Type = parsed.Type,
                                Encryption = parsed.Encryption,
                                Security = parsed.Security,
                                Flow = parsed.Flow,
                                Sni = parsed.Sni,
                                PublicKey = parsed.PublicKey,
                                ShortId = parsed.ShortId,
                                Fingerprint = parsed.Fingerprint,
                                SpiderX = parsed.SpiderX,
                                Alpn = parsed.Alpn,
                                ServiceName = parsed.ServiceName,
                                Name = parsed.Remark,
                                GameMode = gameModeEnabled
                            };

                            string generatedConfig = null;
                            string generateError = null;
                            try
                            {
                                generatedConfig = SingBoxManager.GenerateCoreConfig(sbConfig, false);
                            }
                            catch (Exception genEx)
                            {
                                generateError = genEx.Message;
                            }

                            // If generation returns an empty result without throwing, neither line
                            // is added for this URL.
                            if (!string.IsNullOrEmpty(generateError))
                            {
                                details.AppendLine("- Sinh cấu hình kết nối: lỗi");
                                details.AppendLine("  + Lý do: " + generateError);
                            }
                            else if (!string.IsNullOrEmpty(generatedConfig))
                            {
                                details.AppendLine("- Sinh cấu hình kết nối: thành công");
                                details.AppendLine("  + Xem trong file `config.json` được tạo bởi app khi kết nối.");
                            }
                        }
                    }
                }

                MessageBox.Show(details.ToString(), "Định dạng app", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Anything that escapes the per-URL handlers ends up here and is shown with its
                // message instead of crashing the handler.
                MessageBox.Show(
                    "Không kiểm tra được định dạng cấu hình.\n\n" + ex.Message,
                    "Kiểm tra cấu hình",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Needs a real selection (index greater than 0) and a Yes confirmation. It then removes
        /// savedConfigs[SelectedIndex - 1], persists the list, rebuilds the combo, resets the
        /// editor to the gray placeholder and clears currentVlessConfig.
        /// </summary>
        private void btnDeleteConfig_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (cmbSavedConfigs == null) return;
            if (cmbSavedConfigs.SelectedIndex <= 0)
            {
                MessageBox.Show(
                    T("noConfigSelected"),
                    T("status"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show(
                T("confirmDelete"),
                T("status"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The index is read before SaveConfigs and RefreshConfigList run, since rebuilding
                // the combo can change SelectedIndex. This line must stay first.
                savedConfigs.RemoveAt(cmbSavedConfigs.SelectedIndex - 1);
                SaveConfigs();
                RefreshConfigList();

                if (txtVlessConfig != null)
                {
                    txtVlessConfig.Text = T("pasteConfig");
                    txtVlessConfig.ForeColor = Color.Gray;
                }

                currentVlessConfig = null;

                MessageBox.Show(
                    T("configDeleted"),
                    T("status"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Shared by manual clicks and auto-connect, which passes a null sender. Each failure path
        /// reports first, while _isAutoConnecting is still true so auto failures go to a balloon,
        /// then clears the flag, then calls OnAutoConnectFailed to schedule a retry. Changing that
        /// order would make auto-connect failures open modal boxes.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;

            // An existing connection or a transition in progress makes this a no-op.
            if (isConnected || _connectionTransitionInFlight)
            {
                return;
            }

            // A manual connect sets _userDisconnected and the latch through CancelAutoConnect, so
            // every pending or later auto-connect retry exits early.
            if (!_isAutoConnecting)
            {
                // A manual connect should override a pending auto-connect retry.
                _userDisconnected = true;
                CancelAutoConnect();
            }

            // Fetch exactly what string is rendered in cmbServerSelect
            // Backing keeps text<->value alignment airtight vs savedConfigs access (which fails when Free/paid server modes mismatch length)
            if (cmbServerSelect != null)
            {
                ServerItem item = cmbServerSelect.SelectedItem as ServerItem;
                if (item != null)
                {
                    // The selected item has no config string to connect with.
                    if (string.IsNullOrEmpty(item.Config))
                    {
                        ReportConnectFailure(T("selectValidServer"), "status", MessageBoxIcon.Warning);
                        _isAutoConnecting = false;
                        OnAutoConnectFailed();
                        return;
                    }

                    // Parse protocol
                    if (rdoVless != null && rdoVless.Checked)
                    {
                        // With VLESS selected, the item's config must parse as a single vless URL.
                        // The parsed result becomes the current config before the core check runs.
                        VlessConfig cfg = ParseSingleVlessUrl(item.Config);
                        if (cfg == null)
                        {
                            ReportConnectFailure(T("invalidSystemConfig"), "status", MessageBoxIcon.Warning);
                            _isAutoConnecting = false;
                            OnAutoConnectFailed();
                            return;
                        }
                        else
                        {
                            currentVlessConfig = cfg;
                            
                            // Check if core is installed
                            if (SingBoxManager != null && !SingBoxManager.IsCoreInstalled())
                            {
                                ReportConnectFailure(T("coreNotInstalled"), "status", MessageBoxIcon.Error);
                                _isAutoConnecting = false;
                                OnAutoConnectFailed();
                                return;
                            }
                        }
                    }
                    else if (rdoWireguard != null && rdoWireguard.Checked)
                    {
                        // With WireGuard selected, the raw text is wrapped unparsed in a
                        // VlessConfig tagged "wireguard", with the item name as its remark.
                        currentVlessConfig = new VlessConfig 
                        { 
                            Protocol = "wireguard", 
                            RawConfig = item.Config, 
                            Remark = item.Name
                        };
                    }

                    // When neither protocol radio is checked, currentVlessConfig keeps its earlier
                    // value, so this check stops the connect only when no config was ever set.
                    if (currentVlessConfig == null)
                    {
                        _isAutoConnecting = false;
                        OnAutoConnectFailed();
                        return;
                    }

                    // ConnectVLESS is called for both protocols. _isAutoConnecting is left as it
                    // is here.
                    ConnectVLESS();
                    return;
                }
            }

            // Reached when the combo box is absent or no ServerItem is selected.
            ReportConnectFailure(T("selectServerFirst"), "status", MessageBoxIcon.Warning);
            _isAutoConnecting = false;
            OnAutoConnectFailed();
        }

        /// <summary>
        /// After the user confirms, auto-connect is cancelled before the disconnect is awaited.
        /// This keeps a retry tick from starting a new connection while the tunnel is coming down.
        /// </summary>
        private async void btnDisconnect_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (MessageBox.Show(
                T("confirmDisconnect"),
                T("status"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Manual disconnect — don't retry again until the next startup
                _userDisconnected = true;
                CancelAutoConnect();
                await DisconnectVLESS();
            }
        }

        // Raised by the update checker; marshals onto the UI thread.
        private void UpdateChecker_UpdateAvailable(object sender, UpdateCheckResult result)
        {
            // Results without an update are ignored, as are results that arrive while the form is
            // disposed or logging out.
            if (result == null || !result.UpdateAvailable) return;
            if (this.IsDisposed || IsLoggingOut) return;

            try
            {
                // BeginInvoke posts the call to the UI thread without waiting, so the thread that
                // raised the event is not held while the modal prompt is open.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => HandleUpdateAvailable(result)));
                    return;
                }
                HandleUpdateAvailable(result);
            }
            catch (Exception)
            {
            }
        }

        private void HandleUpdateAvailable(UpdateCheckResult result)
        {
            if (this.IsDisposed) return;

            // The message is built from the new version number, optional release notes and a
            // yes/no question.
            string message = "VPN VIET NAM " + result.LatestVersion + " is available (current: 4.2.9).";
            if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
            {
                message = message + "\n\n" + result.ReleaseNotes;
            }
            message += "\n\nDownload and install now?";

            if (MessageBox.Show(
                this,
                message,
                "Update available",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return;
            }

            // This runs synchronously on the UI thread. Afterwards result.Error is read, and a
            // non-empty value there is shown as a failure.
            UpdateChecker.DownloadAndInstall(result);
            if (!string.IsNullOrEmpty(result.Error))
                MessageBox.Show(this, "The update could not be installed: " + result.Error, "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BtnSecurity_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            // The using block disposes the dialog after ShowDialog returns. Every caption is
            // localized before showing, and the status text always starts as the inactive string.
            using (SecurityForm secForm = new SecurityForm())
            {
                // Pass localized strings and current state
                secForm.TitleText = T("securityTitle");
                secForm.KillSwitchText = T("securityKillSwitch");
                secForm.KillSwitchDesc = T("securityKillSwitchDesc");
                secForm.DnsLeakText = T("securityDnsLeak");
                secForm.DnsLeakDesc = T("securityDnsLeakDesc");
                secForm.AutoReconnectText = T("securityAutoReconnect");
                secForm.AutoReconnectDesc = T("securityAutoReconnectDesc");
                secForm.AutoUpdateText = T("securityAutoUpdate");
                secForm.AutoUpdateDesc = T("securityAutoUpdateDesc");
                secForm.CloseText = T("aboutClose");
                secForm.StatusText = T("securityStatusInactive");
                secForm.Text = T("security");

                // Hook change event to apply settings immediately
                secForm.SecuritySettingChanged += (s, args) =>
                {
                    // Each toggle change is applied at once, while the dialog is still open.
                    ApplySecuritySettings();
                };

                secForm.ShowDialog(this);
            }

            // Apply once when it closes too, just in case
            ApplySecuritySettings();
        }

        /// <summary>
        /// Brings runtime protections into line with the four stored toggles. Every branch compares
        /// against current state first, so calling it repeatedly is harmless. The kill switch turns
        /// on only if it is off. Turning it off also disarms any active firewall block. DNS
        /// protection turns on only while connected, but turns off regardless. The update checker
        /// is started or stopped on every call.
        /// </summary>
        private void ApplySecuritySettings()
        {
            bool enableKs = AutoStartManager.IsKillSwitchEnabled();
            bool enableDns = AutoStartManager.IsDnsLeakProtectionEnabled();
            bool enableAr = AutoStartManager.IsAutoReconnectEnabled();
            bool enableAu = AutoStartManager.IsAutoUpdateEnabled();

            // 1. Kill Switch
            if (enableKs)
            {
                if (!killSwitchEnabled)
                {
                    EnableKillSwitch();
                }
            }
            else
            {
                if (killSwitchEnabled)
                {
                    DisableKillSwitch();
                }
                // The block can still be active even when killSwitchEnabled is already false, so
                // it is checked on its own.
                if (KillSwitch.IsBlocking)
                {
                    KillSwitch.Disarm();
                }
                _killSwitchFirewallArmed = false;
            }

            // 2. DNS Leak Protection
            if (enableDns)
            {
                // DNS protection is not applied while disconnected. EnableDnsLeakProtection needs
                // an adapter to resolve.
                if (isConnected)
                {
                    EnableDnsLeakProtection();
                }
            }
            else
            {
                DisableDnsLeakProtection();
            }

            // 3. Auto Reconnect
            // Source of truth is the toggle itself. shouldMaintainConnection must
            // never stay true once the user switches this off — it only ever gets
            // raised again by a successful connection while the toggle is on.
            if (!enableAr)
            {
                shouldMaintainConnection = false;
            }
            else if (isConnected)
            {
                // With the toggle on but no connection, the flag is left unchanged.
                shouldMaintainConnection = true;
            }

            // 4. Auto Update - start or stop background update checker.
            if (enableAu)
            {
                UpdateChecker.Start();
            }
            else
            {
                UpdateChecker.Stop();
            }
        }

        /// <summary>
        /// Applies the fixed resolver pair to the active adapter, then flushes the resolver cache
        /// so earlier cached answers are not reused. The state fields are set only after both steps
        /// succeed. A missing adapter alias or an exception leaves protection marked inactive, so a
        /// later call will try again.
        /// </summary>
        private void EnableDnsLeakProtection()
        {
            if (_dnsLeakProtectionActive)
            {
                return;
            }
            // The toggle is checked again here because callers other than ApplySecuritySettings
            // may reach this method.
            if (!AutoStartManager.IsDnsLeakProtectionEnabled())
            {
                return;
            }

            try
            {
                string alias = ResolveActiveAdapterAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    return;
                }

                string[] servers = new string[] { "1.1.1.1", "8.8.8.8" };
                DnsLeakProtection.Enable(servers, alias);
                DnsLeakProtection.FlushResolverCache();

                _dnsLeakProtectionActive = true;
                // The alias is recorded alongside the active flag, and both are cleared together
                // in DisableDnsLeakProtection.
                _dnsLeakInterfaceAlias = alias;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing unless protection was recorded as active. The finally block clears the
        /// state even if Disable or the flush throws, so a later enable is not blocked by a stuck
        /// flag.
        /// </summary>
        private void DisableDnsLeakProtection()
        {
            if (!_dnsLeakProtectionActive)
            {
                return;
            }

            try
            {
                DnsLeakProtection.Disable();
                DnsLeakProtection.FlushResolverCache();
            }
            catch (Exception)
            {
            }
            finally
            {
                _dnsLeakProtectionActive = false;
                _dnsLeakInterfaceAlias = "";
            }
        }

        /// <summary>
        /// Builds the list of tunnel endpoint IPs. It collects the configured server host and, for
        /// WireGuard, the API client endpoint and the config's Endpoint, with ports stripped. IPv6
        /// literals are kept in canonical form, other values go through ResolveHostToIPv4, and
        /// empty results and duplicates are dropped. With no current config the result is an empty
        /// array.
        /// </summary>
        private string[] GetTunnelEndpointAllowList()
        {
            System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
            try
            {
                if (currentVlessConfig != null && !string.IsNullOrWhiteSpace(currentVlessConfig.Server))
                {
                    values.Add(currentVlessConfig.Server);
                }

                // If an exception occurs while gathering, the values collected so far are kept and
                // still resolved below.
                if (currentVlessConfig != null && currentVlessConfig.Protocol == "wireguard")
                {
                    if (!string.IsNullOrWhiteSpace(apiClientEndpoint))
                    {
                        values.Add(StripPort(apiClientEndpoint));
                    }

                    string cfgEndpoint = ExtractWireGuardEndpoint(currentVlessConfig.RawConfig);
                    if (!string.IsNullOrWhiteSpace(cfgEndpoint))
                    {
                        values.Add(StripPort(cfgEndpoint));
                    }
                }
            }
            catch (Exception)
            {
            }

            System.Collections.Generic.List<string> resolved = new System.Collections.Generic.List<string>();
            foreach (string v in values)
            {
                System.Net.IPAddress ip;
                // IPv6 literals skip IPv4 resolution. ToString gives the canonical form, so the
                // same address written two different ways appears only once.
                if (System.Net.IPAddress.TryParse(v, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    string v6 = ip.ToString();
                    if (!resolved.Contains(v6))
                    {
                        resolved.Add(v6);
                    }
                    continue;
                }
                // Hosts that do not resolve return empty and are left out of the list.
                string r = ResolveHostToIPv4(v);
                if (!string.IsNullOrEmpty(r) && !resolved.Contains(r))
                {
                    resolved.Add(r);
                }
            }

            return resolved.ToArray();
        }

        /// <summary>
        /// Removes a trailing port from an endpoint string and returns "" for null or blank input.
        /// </summary>
        private static string StripPort(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return "";
            }
            string e = endpoint.Trim();

            // Bracketed form: the text between the brackets is returned, so "[v6]:51820" gives
            // "v6". If ']' is absent or directly follows '[', the trimmed input is returned
            // unchanged.
            if (e.StartsWith("["))
            {
                int rb = e.IndexOf(']');
                if (rb > 1)
                {
                    return e.Substring(1, rb - 1);
                }
                return e;
            }

            // A port is stripped only when there is exactly one colon: "host:443" gives "host". An
            // unbracketed IPv6 literal has several colons, so it is returned whole. A leading
            // colon (lastColon 0) is also left alone.
            int lastColon = e.LastIndexOf(':');
            if (lastColon > 0 && e.IndexOf(':') == lastColon)
            {
                return e.Substring(0, lastColon);
            }

            return e;
        }
    }
}
