using Microsoft.Win32;
using System;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// Tìm ServerPackageInfo từ item. Thử 2 cách:
        /// 1. Match theo tên (case-insensitive, exact)
        /// 2. Match theo tên (case-insensitive, contains)
        /// </summary>
        private ServerPackageInfo FindServerPackage(ServerItem item)
        {
            // Returns null when there is no item, or when the package map is null or empty;
            // callers must handle a null package.
            if (item == null || serverPackages == null || serverPackages.Count == 0)
                return null;

            // Any exception during matching is swallowed and ends in null, the same result as "no
            // match".
            try
            {
                // Cách 1: Match theo tên exact (case-insensitive)
                string itemNameKey = (item.Name ?? "").ToLower().Trim();
                // A blank or whitespace-only name stops here and never reaches the contains-based
                // search below.
                if (string.IsNullOrEmpty(itemNameKey)) return null;

                ServerPackageInfo pkg;
                // The lookup key is lowercased and trimmed, so it hits only keys stored in that
                // form, unless the dictionary's comparer ignores case.
                if (serverPackages.TryGetValue(itemNameKey, out pkg))
                    return pkg;

                // Cách 2: Match contains (fuzzy)
                foreach (var kvp in serverPackages)
                {
                    // Containment is tested in both directions, and the first hit in enumeration
                    // order wins. For example, item "sg" matches key "sg vip", and item "sg vip 2"
                    // matches key "sg vip".
                    if (itemNameKey.Contains(kvp.Key) || kvp.Key.Contains(itemNameKey))
                        return kvp.Value;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Style footer button: rounded (DarkTheme.ApplyRegion round=10),
        /// AutoSize theo text (min 80, max 170). Nút ngôn ngữ override size riêng (56x30).
        /// </summary>
        private void StyleFooterButton(Button btn, string text)
        {
            if (btn == null)
                return;
            try
            {
                btn.Text = text;
                btn.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
                btn.ForeColor = DarkTheme.TextSecondary;
                btn.BackColor = DarkTheme.CardBgAlt;
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(30, 41, 59);
                btn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(37, 51, 74);
                btn.AutoSize = false;
                btn.Cursor = Cursors.Hand;
                btn.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                btn.UseVisualStyleBackColor = false;

                // Dynamic width từ text size
                using (System.Drawing.Graphics g = btn.CreateGraphics())
                {
                    System.Drawing.SizeF textSize = g.MeasureString(text, btn.Font);
                    // Width is the measured text plus 28 px of padding, clamped to 80..170. A 40
                    // px text gives 68, raised to 80. A 100 px text gives 128. A 200 px text gives
                    // 228, cut to 170. Height is always 30.
                    int padded = (int)textSize.Width + 28;
                    int clampedWidth = Math.Max(80, Math.Min(170, padded));
                    btn.Size = new System.Drawing.Size(clampedWidth, 30);
                }

                // The rounded region is applied after the width is fixed, because it is built from
                // the button's current size.
                DarkTheme.ApplyRegion(btn, 10);
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Left;

                // Nút Ngôn ngữ: override size/font để giống mock (56x30, bolder)
                if (btn == btnLanguage)
                {
                    // The language button ends at 56 px wide, below the 80 px minimum used for the
                    // other footer buttons.
                    btn.Size = new System.Drawing.Size(56, 30);
                    btn.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
                    btn.ForeColor = DarkTheme.TextPrimary;
                }
            }
            catch (Exception) { }
        }




        /// <summary>
        /// Xử lý click nút Thông báo - hiển thị BalloonTip trên Windows tray.
        /// NotifyIcon được tạo tạm 1 lần khi bấm nút, tránh dính resource leak.
        /// </summary>
        private void BtnNotify_Click(object sender, EventArgs e)
        {
            if (this.IsDisposed)
                return;

            try
            {
                string title = T("notification");
                object serverLabel = cmbServerSelect?.SelectedItem;
                string body = isConnected
                    ? string.Format("{0} — {1}", T("connected"), serverLabel)
                    : T("notConnected");

                NotifyIcon tmp = null;
                try
                {
                    tmp = new NotifyIcon();
                    // The icon and Visible are set before ShowBalloonTip, so the tray has an icon
                    // to attach the balloon to.
                    tmp.Icon = SystemIcons.Application;
                    tmp.Visible = true;
                    tmp.BalloonTipTitle = title;
                    tmp.BalloonTipText = body;
                    tmp.ShowBalloonTip(2500);
                }
                finally
                {
                    // This runs from finally, so the temporary icon is still scheduled for removal
                    // if showing the balloon throws.
                    if (tmp != null)
                    {
                        // Giữ icon ít nhất 3.5s vì balloon tip timeout 2.5s + đệm animation.
                        var holder = tmp;
                        // A WinForms timer ticks on the UI thread, so the icon is hidden and
                        // disposed on the thread that created it.
                        var disposeTimer = new System.Windows.Forms.Timer();
                        disposeTimer.Interval = 3500;
                        disposeTimer.Tick += (s, args) =>
                        {
                            // The timer is stopped and disposed on its first tick, so the cleanup
                            // runs only once.
                            disposeTimer.Stop();
                            disposeTimer.Dispose();
                            holder.Visible = false;
                            holder.Dispose();
                        };
                        disposeTimer.Start();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Khóa UI server/protocol khi đang kết nối hoặc đang chuyển trạng thái —
        /// tránh user đổi server/giao thức giữa chừng.
        /// </summary>
        private void ApplyConnectionLocks()
        {
            try
            {
                bool connected = isConnected;
                // "Busy" covers three cases: connected, a transition flag, or status text that
                // shows a connect, disconnect or reconnect in progress.
                bool busy = connected || _connectionTransitionInFlight || isConnectingOrDisconnecting;

                // Kiểm tra có server nào hợp lệ để chạy không (Config không trống).
                // Đây là điều kiện quyết định có mở dropdown được hay không.
                bool serversAvailable = false;
                try
                {
                    if (cmbServerSelect != null && cmbServerSelect.Items.Count > 0)
                    {
                        for (int i = 0; i < cmbServerSelect.Items.Count; i++)
                        {
                            var si = cmbServerSelect.Items[i] as ServerItem;
                            // Only ServerItem entries with a non-empty Config count as usable;
                            // other entries are ignored.
                            if (si != null && !string.IsNullOrEmpty(si.Config))
                            {
                                serversAvailable = true;
                                break;
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // enableSelector: true chỉ khi không bận và có server → quyết định UI server.
                bool enableSelector = !busy && serversAvailable;

                if (serverSelector != null)
                {
                    // Locked and Enabled are always set as a pair; SyncServerSelectorEnabled
                    // follows the same rule and must stay consistent with this method.
                    serverSelector.Locked = !enableSelector;
                    serverSelector.Enabled = enableSelector;
                }

                // ComboBox ẩn vẫn phải sync để các code path khác (đếm server, find
                // selected item, ...) tiếp tục dùng được.
                if (cmbServerSelect != null)
                {
                    cmbServerSelect.Enabled = enableSelector;
                }

                if (protocolToggle != null)
                {
                    // Khóa đổi giao thức khi đã connected.
                    protocolToggle.SetSegmentLocked("vless", connected);
                    protocolToggle.SetSegmentLocked("wireguard", connected);
                }
                // Hidden RadioButton (backing store, các luồng khác
                // đọc .Checked mới quyết định chạy tunnel nào).
                if (rdoVless != null) rdoVless.Enabled = !busy;
                if (rdoWireguard != null) rdoWireguard.Enabled = !busy;

                if (btnRefresh != null) btnRefresh.Enabled = !busy;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Kiểm tra trạng thái đang chuyển giữa connecting/disconnecting (dựa trên text trạng thái).
        /// </summary>
        private bool isConnectingOrDisconnecting
        {
            get
            {
                try
                {
                    string txt = lblStatusValue != null ? lblStatusValue.Text : "";
                    if (string.IsNullOrEmpty(txt)) return false;
                    // The result depends on the status label's text. It matches the translated
                    // "connecting" and "disconnecting" strings, plus fixed Vietnamese and English
                    // reconnect phrases, whatever the current language. Changing those texts or
                    // translations changes this result.
                    return txt.IndexOf(T("connecting"), StringComparison.OrdinalIgnoreCase) >= 0
                        || txt.IndexOf(T("disconnecting"), StringComparison.OrdinalIgnoreCase) >= 0
                        || txt.IndexOf("kết nối lại", StringComparison.OrdinalIgnoreCase) >= 0
                        || txt.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// SegmentedToggle SegmentChanged — sync 2 hidden RadioButton (vless vs wireguard)
        /// để luồng connect hoạt động giống như dùng RadioButton thường.
        /// </summary>
        private void ProtocolToggle_SegmentChanged(object sender, System.EventArgs e)
        {
            if (this.IsDisposed) return;
            try
            {
                var t = sender as SegmentedToggle;
                if (t == null) return;
                var tag = t.SelectedTag as string;
                // While the last session is being restored, toggle changes do not touch the radio
                // buttons.
                if (_restoringLastSession) return; // không flip giữa chừng khi đang khôi phục phiên
                // Tags other than "wireguard" and "vless" are ignored. Checked is set only when it
                // differs, so no redundant CheckedChanged fires.
                if (tag == "wireguard")
                {
                    if (rdoWireguard != null && !rdoWireguard.Checked) rdoWireguard.Checked = true;
                }
                else if (tag == "vless")
                {
                    if (rdoVless != null && !rdoVless.Checked) rdoVless.Checked = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cập nhật DarkServerSelector.Enabled + Locked cùng lúc.
        /// Không dùng được (bận hoặc enabled=false) → khóa và đóng dropdown.
        /// enabled=true và không bận → mở bình thường.
        /// </summary>
        private void SyncServerSelectorEnabled(bool enabled)
        {
            try
            {
                if (serverSelector == null) return;
                // Passing enabled=true is not enough; any busy state still locks the selector.
                bool busy = isConnected || _connectionTransitionInFlight || isConnectingOrDisconnecting;
                bool usable = enabled && !busy;
                serverSelector.Enabled = usable;
                serverSelector.Locked = !usable;
                if (!usable)
                {
                    // Đảm bảo dropdown không treo khi lock.
                    serverSelector.CloseDropDown();
                }
                // Sync ẩn ComboBox cùng để đường xử lý chạy được bình thường
                if (cmbServerSelect != null)
                {
                    cmbServerSelect.Enabled = usable;
                }
            }
            catch { }
        }

        /// <summary>
        /// Lưu trạng thái hiện tại trước khi thoát
        /// </summary>
        private void SaveCurrentState()
        {
            // State is saved only for a connection with a VLESS config. When currentVlessConfig is
            // null, nothing is written.
            if (isConnected && currentVlessConfig != null)
            {
                try
                {
                    StateManager.SaveState(new ConnectionState
                    {
                        IsConnected = true,
                        ConfigName = currentVlessConfig.DisplayName,
                        ServerAddress = currentVlessConfig.Server,
                        ServerPort = currentVlessConfig.Port,
                        LastConnected = DateTime.Now,
                        VlessUrl = currentVlessConfig.RawConfig,
                        UUID = currentVlessConfig.UUID,
                        ProxyEnabled = autoProxyEnabled,
                        TunModeActive = SingBoxManager != null && SingBoxManager.IsTunModeActive()
                    });
                }
                catch (Exception) { }
            }
        }

        private void Logout()
        {
            // This guards against re-entry, since Close() below raises FormClosing again.
            if (IsLoggingOut)
                return;

            IsLoggingOut = true;
            // TẮT KILL SWITCH
            shouldMaintainConnection = false;

            // With allowClose set, FormClosing takes the full-exit path instead of hiding to the
            // tray.
            allowClose = true;
            SessionManager.DeleteSavedSession();
            SessionManager.MarkLoggedOut();
            StateManager.ClearState();
            StateManager.ClearHibernateResumeState(GetHashedUsername(loggedInUsername ?? ""));
            StateManager.ClearServerCache(serverCacheKey);
            isConnected = false;
            AppLog.Info("LOGOUT", "session cleared; exiting application and disconnecting owned tunnels");

            try { StateManager.ClearLastSession(serverCacheKey); } catch (Exception) { }

            // Dừng các timer an toàn và dispose chúng để free resource.
            if (speedTimer != null) { speedTimer.Stop(); speedTimer.Dispose(); }
            if (expiryCheckTimer != null) { expiryCheckTimer.Stop(); expiryCheckTimer.Dispose(); }
            if (pingTimer != null) { pingTimer.Stop(); pingTimer.Dispose(); }
            if (killSwitchTimer != null) { killSwitchTimer.Stop(); killSwitchTimer.Dispose(); }
            if (animationTimer != null) { animationTimer.Stop(); animationTimer.Dispose(); }
            if (networkCheckTimer != null) { networkCheckTimer.Stop(); networkCheckTimer.Dispose(); }

            if (dnsRefreshTimer != null)
            {
                try { dnsRefreshTimer.Stop(); } catch { }
                try { dnsRefreshTimer.Dispose(); } catch { }
                dnsRefreshTimer = null;
            }

            if (_autoConnectTimer != null)
            {
                try { _autoConnectTimer.Stop(); } catch { }
                try { _autoConnectTimer.Dispose(); } catch { }
                _autoConnectTimer = null;
            }
            // Marking auto-connect as handled stops any pending auto-connect from firing during
            // shutdown.
            _pendingAutoConnect = false;
            _autoConnectHandled = true;

            try
            {
                // NetworkChange events are static and keep the form reachable until the handlers
                // are removed.
                NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            }
            catch { }

            // IsLoggingOut and allowClose are set again right before closing.
            IsLoggingOut = true;
            allowClose = true;
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Xử lý khi đóng form - Giờ sẽ TỰ ĐỘNG NGẮT KẾT NỐI khi tắt ứng dụng
        /// </summary>
        private void Form2_FormClosing(object sender, FormClosingEventArgs e)
        {
            bool windowsExiting;
            
            // Chỉ xử lý nếu chưa logout (tức là user chỉ muốn ẩn ứng dụng)
            if (!allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                // Cho phép ẩn ứng dụng thay vì thoát hoàn toàn khi user nhấn dấu X
                // Nhưng không ngắt kết nối để duy trì VPN
                e.Cancel = true; // Không cho đóng form

                if (isConnected)
                {
                    SaveCurrentState();
                }

                // Ẩn ứng dụng lên tray
                HideToTray();

                // Hiển thị thông báo để user biết ứng dụng vẫn chạy ẩn
                string hideMessage = currentLanguage == "vi"
                    ? "Ứng dụng đang chạy trong nền.\n\nDouble-click icon trong System Tray để mở lại."
                    : "App is running in background.\n\nDouble-click System Tray icon to show.";

                if (notifyIcon != null)
                {
                    notifyIcon.ShowBalloonTip(3000, "VPN Viet Nam", hideMessage, ToolTipIcon.Info);
                }
                return;
            }

            // Windows shutdown/restart or task-manager close — guaranteed cleanup
            windowsExiting = (e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing);

            // Cleanup timers trước tiên
            try
            {
                if (_autoConnectTimer != null)
                {
                    _autoConnectTimer.Stop();
                    _autoConnectTimer.Dispose();
                    _autoConnectTimer = null;
                }
                _pendingAutoConnect = false;
                _autoConnectHandled = true;
            }
            catch { /* Ignore timer cleanup errors */ }

            if (animationTimer != null)
            {
                try
                {
                    animationTimer.Stop();
                    animationTimer.Dispose();
                }
                catch { /* Ignore animation timer cleanup errors */ }
            }

            // Cleanup network timers
            if (networkCheckTimer != null)
            {
                try
                {
                    networkCheckTimer.Stop();
                    networkCheckTimer.Dispose();
                }
                catch { /* Ignore network timer cleanup errors */ }
            }

            // Clean network event handlers
            try
            {
                NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            }
            catch { /* Ignore event handler cleanup errors */ }

            // Clean sleep/resume listener
            try
            {
                // SystemEvents is static. Removing a handler that was never added does nothing.
                Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            }
            catch { /* EventHandler not subscribed or already removed */ }

            // TỰ ĐỘNG NGẮT KẾT NỐI VPN khi tắt ứng dụng (cho mọi reason kể cả
            // Windows shutdown/restart — khác với background-ẩn bên trên).
            if (isConnected)
            {
                try
                {
                    // Disable proxy trước
                    if (autoProxyEnabled)
                    {
                        ProxyManager.DisableProxy();
                        autoProxyEnabled = false;
                    }

                    // Ngắt kết nối VPN
                    if (SingBoxManager != null)
                    {
                        SingBoxManager.Disconnect();
                    }

                    if (wireGuardManager != null)
                    {
                        // Both tunnel managers are told to disconnect, whichever one was active.
                        wireGuardManager.Disconnect("wg0", true);
                    }

                    // Chờ shutdown complete
                    System.Threading.Thread.Sleep(500);
                }
                catch
                {
                }
            }

            // Final shutdown/restart safety net: clean up leftover kill-switch, DNS
            // override, or half-dead tunnel state.
            try
            {
                // The full network cleanup runs only on Windows shutdown or Task Manager close,
                // whether or not a tunnel was connected.
                if (windowsExiting)
                {
                    NetworkCleanup.PerformFullCleanup();
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning("EXIT", "shutdown cleanup failed: " + ex.Message);
            }

            // Cuối cùng cleanup các timers còn lại
            if (speedTimer != null)
            {
                try
                {
                    speedTimer.Stop();
                    speedTimer.Dispose();
                }
                catch { }
            }

            if (expiryCheckTimer != null)
            {
                try
                {
                    expiryCheckTimer.Stop();
                    expiryCheckTimer.Dispose();
                }
                catch { }
            }

            if (pingTimer != null)
            {
                try
                {
                    pingTimer.Stop();
                    pingTimer.Dispose();
                }
                catch { }
            }

            if (killSwitchTimer != null)
            {
                try
                {
                    killSwitchTimer.Stop();
                    killSwitchTimer.Dispose();
                }
                catch { }
            }

            if (dnsRefreshTimer != null)
            {
                try
                {
                    dnsRefreshTimer.Stop();
                    dnsRefreshTimer.Dispose();
                }
                catch { }
                dnsRefreshTimer = null;
            }

            // Cleanup notifyIcon and its icon handle
            if (notifyIcon != null)
            {
                try
                {
                    notifyIcon.Visible = false;
                    Icon iconToDispose = notifyIcon.Icon;
                    // The native handle is destroyed first and then the Icon object is disposed; a
                    // zero handle skips both.
                    if (iconToDispose != null && iconToDispose.Handle != IntPtr.Zero)
                    {
                        DestroyIcon(iconToDispose.Handle);
                        iconToDispose.Dispose();
                    }
                    notifyIcon.Dispose();
                }
                catch { }
            }

            // FINAL SAFETY: Ensure proxy is disabled even if other cleanup failed
            try
            {
                // This runs even when isConnected was false or an earlier step failed. A 200 ms
                // pause follows the disable.
                if (ProxyManager.IsProxyEnabled())
                {
                    ProxyManager.DisableProxy();
                    Thread.Sleep(200);
                }
            }
            catch { }
        }
        private void lblVersion_Click(object sender, EventArgs e)
        {
        }

        private void lblCopyright_Click(object sender, EventArgs e)
        {

        }


        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on explicit disposal, not during
            // finalization.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
