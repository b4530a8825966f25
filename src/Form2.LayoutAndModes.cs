using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Management;


namespace VPNClient
{
    public partial class Form2 : Form
    {
        private void Form2_Resize(object sender, EventArgs e)
        {
            ReflowDynamicLayout();
        }

        /// <summary>
        /// Căn lại độ rộng và vị trí động của các control theo ClientSize của Form2.
        /// Gọi từ Form2_Resize.
        /// Đảm bảo không control nào tràn khung form.
        /// </summary>
        private void ReflowDynamicLayout()
        {
            // 56 px of horizontal margin is reserved, with a floor of 320. A form 900 wide gives
            // innerW = 844, while a form narrower than 376 still lays out at 320.
            int innerW = Math.Max(320, ClientSize.Width - 56);

            // Header
            if (lblTitle != null)
                lblTitle.Width = Math.Max(200, innerW - 160);
            if (lblWelcome != null)
                lblWelcome.Width = Math.Max(200, innerW - 160);
            if (brandLogo != null)
            {
                // Logo is paired with the title text, so its maximum can be a
                // little wider than the floating chrome buttons.
                brandLogo.Width = Math.Max(160, Math.Min(236, innerW - 380));
            }
            // The button is anchored to the right edge with a 28 px margin, so it follows resizes
            // instead of staying at its design position.
            if (btnNotify != null)
                btnNotify.Left = ClientSize.Width - 28 - 84;
            if (lblAvatar != null)
                lblAvatar.Left = ClientSize.Width - 28 - 38;

            // Card panels
            if (panelSelection != null)
                panelSelection.Width = innerW;
            if (panelButtons != null)
                panelButtons.Width = innerW;
            if (panelStats != null)
                panelStats.Width = innerW;
            if (panelChart != null)
                panelChart.Width = innerW;
            if (grpConnectionInfo != null)
                grpConnectionInfo.Width = innerW;
            if (panelFooter != null)
                panelFooter.Width = innerW;

            // ===== panelSelection: server, refresh, protocol toggle, and checkbox =====
            if (panelSelection != null)
            {
                int pw = panelSelection.Width;
                // Auto-size labels before measuring — text labels can be wider
                // than the design width of 150 px.
                chkAutoStart?.ApplyAutoSize();
                chkAutoConnect?.ApplyAutoSize();
                chkTunMode?.ApplyAutoSize();
                chkGameMode?.ApplyAutoSize();

                if (btnRefresh != null)
                {
                    // Keeping the refresh button at least 120 px from the left leaves room for the
                    // server selector on very narrow panels.
                    btnRefresh.Left = Math.Max(120, pw - btnRefresh.Width - 22);
                    btnRefresh.Top = 14;
                }
                if (serverSelector != null)
                {
                    // The selector stops 12 px before the refresh button, or 22 px from the panel
                    // edge when there is no button.
                    int serverRight = btnRefresh != null ? btnRefresh.Left - 12 : pw - 22;
                    serverSelector.Width = Math.Max(160, serverRight - serverSelector.Left);
                }

                int startW = Math.Max(120, chkAutoStart != null ? chkAutoStart.Width : 150);
                int tunW = Math.Max(100, chkTunMode != null ? chkTunMode.Width : 150);
                // Game Mode shares the TUN column, so the column takes the wider of the two boxes.
                if (chkGameMode != null) tunW = Math.Max(tunW, chkGameMode.Width);
                // Đặt chk từ phải vào trái, không overlap nhau
                int tunLeft = pw - tunW - 22;
                int startLeft = tunLeft - 18 - startW;
                // The extra 22 is the toggle's own Left. That makes toggleRight the width left for
                // the toggle rather than an x coordinate.
                int toggleRight = startLeft - 18 - 22;
                int toggleW = Math.Max(160, Math.Min(300, toggleRight));

                if (protocolToggle != null)
                {
                    protocolToggle.Left = 22;
                    protocolToggle.Top = 124;
                    protocolToggle.Width = toggleW;
                }
                if (chkAutoStart != null)
                {
                    chkAutoStart.Left = startLeft;
                    chkAutoStart.Top = 126;
                }
                if (chkAutoConnect != null)
                {
                    chkAutoConnect.Left = startLeft;
                    chkAutoConnect.Top = 152;
                }
                if (chkTunMode != null)
                {
                    chkTunMode.Left = tunLeft;
                    chkTunMode.Top = 126;
                }
                if (chkGameMode != null)
                {
                    chkGameMode.Left = tunLeft;
                    chkGameMode.Top = 152;
                }
            }

            // ===== panelButtons: power button, status, active node, mode labels =====
            if (panelButtons != null)
            {
                if (powerButton != null)
                {
                    powerButton.Left = 24;
                    powerButton.Top = 10;
                }
                if (picStatus != null)
                {
                    picStatus.Left = 204;
                    picStatus.Top = 26;
                }
                if (lblStatusLabel != null)
                {
                    lblStatusLabel.Left = 222;
                    lblStatusLabel.Top = 20;
                }
                if (lblStatusValue != null)
                {
                    lblStatusValue.Left = 204;
                    lblStatusValue.Top = StatusValueRowTop;
                }
                if (lblActiveServer != null)
                {
                    lblActiveServer.Left = 204;
                    lblActiveServer.Top = ActiveServerRowTop;
                    // The label fills the panel from x = 204 with a 22 px right margin, and is
                    // never narrower than 80.
                    lblActiveServer.Width = Math.Max(80, panelButtons.Width - 204 - 22);
                }
                // Dòng 3: chế độ TUN/System Proxy/TUN-less
                if (lblConnectionMode != null)
                {
                    lblConnectionMode.Left = 204;
                    lblConnectionMode.Top = ConnectionModeRowTop;
                    lblConnectionMode.Width = Math.Max(80, panelButtons.Width - 204 - 22);
                }
                // Dòng 4: Game Mode — caption + node (đồng bộ left 204/300 như
                // lblStatusValue/lblActiveServer)
                if (lblGameNodeCaption != null)
                {
                    lblGameNodeCaption.Left = 204;
                    lblGameNodeCaption.Top = GameNodeRowTop;
                }
                if (lblGameNode != null)
                {
                    lblGameNode.Left = 300;
                    // The value labels sit 2 px above their captions in the same row.
                    lblGameNode.Top = GameNodeRowTop - 2;
                }
                // Dòng 5: Game Mode — packet loss / jitter
                if (lblGameLossCaption != null)
                {
                    lblGameLossCaption.Left = 204;
                    lblGameLossCaption.Top = GameLossRowTop;
                }
                if (lblGameLoss != null)
                {
                    lblGameLoss.Left = 300;
                    lblGameLoss.Top = GameLossRowTop - 2;
                }
            }

            // ===== panelStats: 4 stat tile đều nhau =====
            if (panelStats != null)
            {
                int pad = 16;
                // The 30 px is the three 10 px gaps between four tiles, and pad is used on both
                // sides. At a panel width of 844 this gives 844 - 32 - 30 = 782, so tiles are 195
                // px wide at Left 16, 221, 426 and 631, and the last one ends at 826.
                int availW = panelStats.Width - pad * 2 - 30; // gap = 10 px
                int tileW = availW / 4;
                tileW = Math.Max(80, tileW);

                StatTile[] tiles = { tileDownload, tileUpload, tilePing, tileIP };
                for (int i = 0; i < tiles.Length; i++)
                {
                    if (tiles[i] != null)
                    {
                        tiles[i].Location = new Point(pad + i * (tileW + 10), 14);
                        tiles[i].Width = tileW;
                        tiles[i].Height = 56;
                    }
                }
            }

            // ===== panelChart =====
            if (panelChart != null && trafficChart != null)
            {
                trafficChart.Location = new Point(12, 12);
                trafficChart.Width = Math.Max(120, panelChart.Width - 24);
                trafficChart.Height = Math.Max(80, panelChart.Height - 24);
            }

            // ===== panelFooter: 5 action buttons bên trái + lblFooterNote bên phải =====
            if (panelFooter != null)
            {
                int cursor = 16;
                Button[] buttons = { btnSupport, btnSecurity, btnAbout, btnLanguage, btnLogout };
                foreach (var b in buttons)
                {
                    // Missing buttons leave no gap, and the remaining buttons pack left with 8 px
                    // spacing.
                    if (b == null) continue;
                    b.Left = cursor;
                    b.Top = 12;
                    cursor += b.Width + 8;
                }
                // lblFooterNote fill phần còn lại
                if (lblFooterNote != null)
                {
                    // cursor already includes 8 px after the last button, so the note starts 16 px
                    // after it.
                    int noteLeft = cursor + 8;
                    // Despite its name, noteRight holds the note's width, which is the space left
                    // with a 16 px right margin and at least 60.
                    int noteRight = panelFooter.Width - noteLeft - 16;
                    noteRight = Math.Max(60, noteRight);
                    lblFooterNote.Location = new Point(noteLeft, 12);
                    lblFooterNote.Size = new Size(noteRight, 30);
                }
            }
        }

        /// <summary>
        /// Tải trạng thái Auto Start và Auto Connect
        /// </summary>
        private void LoadAutoSettings()
        {
            // If the form is disposed, nothing is touched and the handlers are left as they are.
            if (this.IsDisposed) return;
            // Tạm gỡ sự kiện để việc gán Checked khi tải màn hình không ghi lại cấu hình.
            if (chkAutoStart != null) chkAutoStart.CheckedChanged -= ChkAutoStart_CheckedChanged;
            if (chkAutoConnect != null) chkAutoConnect.CheckedChanged -= ChkAutoConnect_CheckedChanged;

            // The handlers are detached here, so these assignments only reflect the stored state.
            // They never call Enable/Disable or SetAutoConnect.
            if (chkAutoStart != null) chkAutoStart.Checked = AutoStartManager.IsAutoStartEnabled();
            if (chkAutoConnect != null) chkAutoConnect.Checked = AutoStartManager.IsAutoConnectEnabled();

            if (chkAutoStart != null) chkAutoStart.CheckedChanged += ChkAutoStart_CheckedChanged;
            if (chkAutoConnect != null) chkAutoConnect.CheckedChanged += ChkAutoConnect_CheckedChanged;
        }

        /// <summary>
        /// Xử lý thay đổi Auto Start
        /// </summary>
        private void ChkAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (chkAutoStart == null) return;

            bool isChecked = chkAutoStart.Checked;

            bool success;
            try
            {
                success = isChecked ? AutoStartManager.EnableAutoStart() : AutoStartManager.DisableAutoStart();
            }
            catch (Exception)
            {
                success = false;
            }

            if (!success)
            {
                // Nếu thất bại, cập nhật giao diện để tránh sai lệch, nhưng phải ngắt sự kiện để tránh loop
                try
                {
                    // The handler is detached so the revert does not run
                    // EnableAutoStart/DisableAutoStart again. The finally block re-attaches it
                    // even if setting Checked throws.
                    chkAutoStart.CheckedChanged -= ChkAutoStart_CheckedChanged;
                    chkAutoStart.Checked = !isChecked;
                }
                finally
                {
                    chkAutoStart.CheckedChanged += ChkAutoStart_CheckedChanged;
                }
                return;
            }
        }

        /// <summary>
        /// Xử lý thay đổi Auto Connect
        /// </summary>
        private void ChkAutoConnect_CheckedChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (chkAutoConnect == null) return;

            bool saved;
            try
            {
                saved = AutoStartManager.SetAutoConnect(chkAutoConnect.Checked);
            }
            catch (Exception) { saved = false; /* Bỏ qua lỗi ghi cấu hình để tránh crash UI */ }

            if (!saved)
            {
                // Không lưu được: trả ô về trạng thái đã lưu, ngắt sự kiện để tránh loop
                chkAutoConnect.CheckedChanged -= ChkAutoConnect_CheckedChanged;
                // Inverting the current value undoes the user's click, which returns the box to
                // the last stored state.
                chkAutoConnect.Checked = !chkAutoConnect.Checked;
                chkAutoConnect.CheckedChanged += ChkAutoConnect_CheckedChanged;
            }

            // Lưu lại phiên hiện tại để Auto-connect dùng đúng máy chủ
            SaveLastSession();
        }

        /// <summary>
        /// Anything other than a checked WireGuard radio counts as vless, including when
        /// rdoWireguard is null.
        /// </summary>
        private string CurrentProtocolTag =>
            (rdoWireguard != null && rdoWireguard.Checked)
                ? "wireguard" : "vless";

        /// <summary>
        /// Cập nhật phiên kết nối cuối cùng để tự động kết nối (Ghi nhớ tự động)
        /// </summary>
        private void SaveLastSession()
        {
            try
            {
                // While a restore is in progress, selection changes come from code and must not
                // overwrite the session that is being restored.
                if (this.IsDisposed || _restoringLastSession) return;

                var item = cmbServerSelect?.SelectedItem as ServerItem;
                // Entries without config text are never saved, so any earlier saved session is
                // kept.
                if (item == null || string.IsNullOrEmpty(item.Config))
                    return;
                LastSessionState last = new LastSessionState
                {
                    Protocol = CurrentProtocolTag,
                    ServerName = item.Name ?? "",
                    ServerConfig = item.Config ?? "",
                    SavedAtUtc = DateTime.UtcNow
                };

                StateManager.SaveLastSession(serverCacheKey, last);
            }
            catch (Exception) { /* Bỏ qua lỗi ghi cấu hình */ }
        }

        /// <summary>
        /// Khôi phục phiên kết nối cuối cùng (giao thức và máy chủ)
        /// </summary>
        private bool RestoreLastSession()
        {
            try
            {
                if (this.IsDisposed) return false;

                var last = StateManager.LoadLastSession(serverCacheKey);
                // The server is restored only after the protocol change has actually taken effect.
                if (last == null || !RestoreProtocol(last.Protocol))
                    return false;
                
                return RestoreServer(last);
            }
            catch (Exception) { return false; }
        }

        private bool RestoreProtocol(string protocol)
        {
            try
            {
                if (this.IsDisposed) return false;
                bool wireguard = string.Equals(
                    protocol, "wireguard", StringComparison.OrdinalIgnoreCase);

                // Khôi phục bằng code không được lưu lại như thao tác của người dùng.
                bool prev = _restoringLastSession;
                _restoringLastSession = true;
                try
                {
                    if (wireguard)
                    {
                        if (rdoWireguard == null) return false;
                        if (!rdoWireguard.Checked) rdoWireguard.Checked = true;
                    }
                    else
                    {
                        if (rdoVless == null) return false;
                        if (!rdoVless.Checked) rdoVless.Checked = true;
                    }
                    SyncProtocolToggleToRadios();
                }
                finally
                {
                    _restoringLastSession = prev;
                }

                // This reports whether the radio actually ended up on the requested protocol. If a
                // handler reverted the change, it returns false and the server is not restored.
                return string.Equals(
                    CurrentProtocolTag,
                    wireguard ? "wireguard" : "vless",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private bool RestoreServer(LastSessionState last)
        {
            try
            {
                if (this.IsDisposed) return false;
                if (last == null || cmbServerSelect == null) return false;

                bool prev = _restoringLastSession;
                _restoringLastSession = true;
                try
                {
                    // Find by Name or Config
                    for (int i = 0; i < cmbServerSelect.Items.Count; i++)
                    {
                        var item = cmbServerSelect.Items[i] as ServerItem;
                        if (item == null || string.IsNullOrEmpty(item.Config))
                            continue;

                        // A saved entry matches by name (case-insensitive) or by exact config
                        // text, and either one is enough. The first matching item in list order
                        // wins.
                        bool nameMatch = !string.IsNullOrEmpty(last.ServerName)
                            && string.Equals(item.Name, last.ServerName,
                                StringComparison.OrdinalIgnoreCase);
                        bool configMatch = !string.IsNullOrEmpty(last.ServerConfig)
                            && string.Equals(
                                item.Config, last.ServerConfig,
                                StringComparison.Ordinal);
                        if (!nameMatch && !configMatch)
                            continue;

                        // Setting SelectedIndex to the index it already has raises no
                        // SelectedIndexChanged. In that case the handler is called directly so the
                        // selection side effects still run.
                        if (cmbServerSelect.SelectedIndex != i) cmbServerSelect.SelectedIndex = i;
                        else CmbServerSelect_SelectedIndexChanged(
                            cmbServerSelect, EventArgs.Empty);
                        return true;
                    }
                }
                finally
                {
                    _restoringLastSession = prev;
                }

                // Server đã lưu không có trong danh sách đã tải -> không crash,
                // giữ nguyên selection hiện tại.
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Bắt đầu khôi phục phiên cuối: chọn lại giao thức và giữ cờ khôi phục
        /// để việc chọn giao thức không ghi đè phiên đã lưu.
        /// </summary>
        private LastSessionState BeginLastSessionRestore()
        {
            try
            {
                if (this.IsDisposed) return null;

                var last = StateManager.LoadLastSession(serverCacheKey);
                if (last == null) return null;

                if (!RestoreProtocol(last.Protocol))
                    return null;

                // Cờ giữ nguyên đến khi máy chủ được khôi phục xong.
                _restoringLastSession = true;
                // On success the flag is deliberately left true. The caller must clear it once the
                // server has been restored, or SaveLastSession stays suppressed.
                return last;
            }
            catch (Exception)
            {
                // On failure the flag is cleared so later user selections are saved again. The
                // null-return paths above never set it.
                _restoringLastSession = false;
                return null;
            }
        }

        private void SyncProtocolToggleToRadios()
        {
            try
            {
                if (protocolToggle == null)
                    return;

                // Toggle index 1 stands for WireGuard and 0 for vless. This mapping must match the
                // order of the toggle's segments.
                int want = (rdoWireguard != null && rdoWireguard.Checked) ? 1 : 0;
                // Returning early when the toggle is already in sync avoids raising its change
                // event at all.
                if (protocolToggle.SelectedIndex == want)
                    return;

                // Đổi im lặng, không lưu lại phiên.
                bool prev = _restoringLastSession;
                _restoringLastSession = true;
                try
                {
                    protocolToggle.SelectedIndex = want;
                }
                finally
                {
                    _restoringLastSession = prev;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Xử lý thay đổi TUN Mode — lưu vào cấu hình + biến toàn cục ngay để
        /// lần Connect tiếp theo áp dụng đúng.
        /// </summary>
        private void ChkTunMode_CheckedChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (chkTunMode == null) return;

            // The field is updated before persisting, so the next Connect uses the new choice even
            // if the stored setting is not written.
            preferTunMode = chkTunMode.Checked;
            AutoStartManager.SetTunModeEnabled(preferTunMode);
        }

        /// <summary>
        /// Quét các node VLESS trong danh sách, chọn node tối ưu cho chế độ game
        /// (ổn định + độ trễ thấp) và chuyển sang node đó nếu tốt hơn node đang dùng.
        /// </summary>
        private async Task ApplyGameModeSelectionAsync()
        {
            if (this.IsDisposed) return;

            try
            {
                // Collect plausible candidates from the loaded server list.
                var candidates = CollectVlessProfiles();
                if (candidates.Count == 0)
                {
                    WriteLog("[GAME] No VLESS server to measure.");
                    return;
                }

                WriteLog("[GAME] " + T("gameModeScanning"));
                var measurements = await Task.Run(() => GameModeService.MeasureAll(candidates, WriteLog));
                // The form may have been closed while the measurement ran on the thread pool.
                if (this.IsDisposed) return;

                gameMeasurements = measurements;

                var best = GameModeService.SelectBest(measurements);
                if (best == null)
                {
                    WriteLog("[GAME] " + T("gameModeNoServer"));
                    UpdateGameModeLabels();
                    return;
                }

                // Keep the current node if it is already good enough — avoid needless switching.
                var current = GameModeService.FindByServer(measurements, currentVlessConfig.Server, currentVlessConfig.Port);
                if (!GameModeService.ShouldSwitchNode(current, best))
                {
                    WriteLog("[GAME] The current node is already good enough — it is kept.");
                    currentGameMeasurement = current ?? best;
                    UpdateGameModeLabels();
                    return;
                }

                // Find the matching ServerItem in the list.
                var targetItem = FindServerItemByAddress(best.Server, best.Port);
                if (targetItem == null)
                {
                    WriteLog("[GAME] The best node was not found in the server list.");
                    UpdateGameModeLabels();
                    return;
                }

                WriteLog("[GAME] " + string.Format(T("gameModeSelected"), best.Name, best.PingMs));
                SelectServerItem(targetItem);
                // The config is re-parsed from the selected item, so the next scan compares
                // against the node that was switched to.
                currentVlessConfig = ParseSingleVlessUrl(targetItem.Config);
                currentGameMeasurement = best;
                UpdateGameModeLabels();
            }
            catch (Exception ex)
            {
                WriteLog("[GAME] The node scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Thu thập các cấu hình VLESS từ combo list để đưa vào GameModeService scan.
        /// </summary>
        private List<SingBoxManager.VlessConfig> CollectVlessProfiles()
        {
            var list = new List<SingBoxManager.VlessConfig>();
            try
            {
                for (int i = 0; i < cmbServerSelect.Items.Count; i++)
                {
                    var item = cmbServerSelect.Items[i] as ServerItem;
                    if (item == null || string.IsNullOrEmpty(item.Config)) continue;
                    // Configs with WireGuard-style markers are skipped, so only VLESS links reach
                    // the parser.
                    if (item.Config.StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase)) continue;
                    if (item.Config.TrimStart().StartsWith("privatekey", StringComparison.OrdinalIgnoreCase)) continue;
                    if (item.Config.Contains("[Peer]")) continue;

                    // Chép từng trường của cấu hình đã parse sang SingBoxManager.VlessConfig.
                    var parsed = ParseSingleVlessUrl(item.Config);
                    if (parsed == null) continue;

                    // Name comes from the list item, not from the parsed config, so measurements
                    // carry the label shown in the list.
                    list.Add(new SingBoxManager.VlessConfig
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
                        Name = item.Name
                    });
                }
            }
            catch (Exception ex)
            {
                // On an error the candidates collected so far are still returned.
                WriteLog("[GAME] The server list could not be read: " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Tìm ServerItem trong combo box có host/port trùng khớp với node VLESS đã chọn.
        /// </summary>
        private ServerItem FindServerItemByAddress(string server, int port)
        {
            for (int i = 0; i < cmbServerSelect.Items.Count; i++)
            {
                if (!(cmbServerSelect.Items[i] is ServerItem item)) continue;
                if (string.IsNullOrEmpty(item.Config)) continue;
                try
                {
                    VlessConfig parsed = ParseSingleVlessUrl(item.Config);
                    if (parsed == null) continue;
                    // The host is compared case-insensitively and the port exactly. The first
                    // matching item wins, and items that fail to parse are skipped.
                    if (string.Equals(parsed.Server, server, StringComparison.OrdinalIgnoreCase) && parsed.Port == port)
                        return item;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Chọn node trong list kéo thả và kích hoạt sự kiện thay đổi (UI đồng bộ + log).
        /// </summary>
        private void SelectServerItem(ServerItem item)
        {
            if (item == null) return;
            int index = cmbServerSelect.Items.IndexOf(item);
            if (index < 0) return;
            // Same rule as the restore path. Re-selecting the current index calls the handler
            // directly, because the combo box raises no event for it.
            if (cmbServerSelect.SelectedIndex != index) cmbServerSelect.SelectedIndex = index;
            else CmbServerSelect_SelectedIndexChanged(cmbServerSelect, EventArgs.Empty);
        }

        /// <summary>
        /// Cập nhật thời gian trễ TCP gần đây + thống kê Loss/Jitter cho hai ô trạng thái.
        /// </summary>
        private void UpdateGameModeLiveStats(long pingMs)
        {
            try
            {
                // The window keeps the last 20 samples, and a negative sample counts as a failed
                // probe. With 3 failures out of 20, loss is 15%.
                _gamePingWindow.Enqueue(pingMs);
                while (_gamePingWindow.Count > 20) _gamePingWindow.Dequeue();

                long success = 0, failures = 0, min = long.MaxValue, max = long.MinValue;
                foreach (var v in _gamePingWindow)
                {
                    if (v < 0) { failures++; continue; }
                    success++;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }

                int total = _gamePingWindow.Count;
                double loss = total > 0 ? 100.0 * failures / total : 0;
                // Jitter is the spread between the fastest and slowest successful samples, not an
                // average deviation. Samples of 40, 55 and 48 ms give a jitter of 15.
                long jitter = success > 0 ? max - min : 0;

                if (currentGameMeasurement != null)
                {
                    currentGameMeasurement.PacketLossPercent = loss;
                    currentGameMeasurement.JitterMs = jitter;
                    // Failed probes change loss but leave the smoothed ping as it is.
                    if (pingMs >= 0) currentGameMeasurement.PingMs = GameModeService.SmoothPing(currentGameMeasurement.PingMs, pingMs);
                }

                UpdateGameModeLabels();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Kiểm tra driver TUN trước khi kết nối ở chế độ TUN.
        /// Driver Windows cần quyền admin, nên nếu đang
        /// chạy không elevate còn cố tự khởi động lại ứng dụng.
        /// </summary>
        private void PreflightTunCheck()
        {
            try
            {
                WriteLog("[PREFLIGHT] Checking the environment for the TUN mode...");

                var result = DriverManager.RunAllChecks(WriteLog);
                WriteLog($"[PREFLIGHT] TUN usable = {result.CanUseTun}; "
                    + $"machine = {DriverManager.DescribeMachineKind(result.MachineKind)}; "
                    + $"elevated = {!result.NeedsElevation}");

                // Cần admin -> khởi động lại ứng dụng. Chỉ dừng nếu khởi động lại thành công
                if (result.NeedsElevation)
                {
                    WriteLog("[PREFLIGHT] The application is not elevated — restarting it with administrator rights.");
                    // A successful relaunch ends this process. A cancelled UAC prompt or a failed
                    // launch falls through and preflight continues without elevation.
                    if (DriverManager.RelaunchElevated(out string relaunchError))
                    {
                        WriteLog("[PREFLIGHT] The elevated copy was started. This window closes now.");
                        UpdateConnectionStatus("Đang khởi động lại với quyền Administrator...");
                        // The method returns here so that no installs or checks run in the process
                        // that is exiting.
                        Application.Exit();
                        return;
                    }

                    // UAC cancelled or launch failed — continue in non-elevated proxy mode.
                    WriteLog("[PREFLIGHT] The elevated restart was not possible: " + relaunchError
                        + " — continuing in the proxy mode.");
                }

                // Cài các thành phần còn thiếu.
                var installableChecks = result.AutoInstallableChecks;
                if (installableChecks.Count > 0)
                {
                    WriteLog("[PREFLIGHT] " + installableChecks.Count + " component(s) have to be installed before the TUN mode can be used.");
                    DriverManager.EnsureDriverReady(
                        progress => WriteLog($"[PREFLIGHT] {progress.Status} ({progress.Percent}%)"),
                        WriteLog);

                    if (DriverManager.RestartRequired)
                    {
                        WriteLog("[PREFLIGHT] Cần restart máy để nhận driver mới.");
                        try
                        {
                            // The dialog is shown only when the form can own it. Otherwise the
                            // restart need is logged and nothing more.
                            if (this.IsHandleCreated && !this.IsDisposed && this.Visible)
                            {
                                MessageBox.Show(this,
                                    "Cần restart máy để nhận driver mới.\n\n"
                                    + "Bạn vẫn có thể dùng chế độ System Proxy, nhưng chế độ TUN sẽ hoạt động đầy đủ sau khi restart máy.",
                                    "Cần restart máy",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }
                        }
                        catch { }
                    }

                    // The checks are re-run so that the blocking count below reflects the state
                    // after installation.
                    result = DriverManager.RunAllChecks(WriteLog);
                    WriteLog("[PREFLIGHT] After the installation: TUN usable = " + result.CanUseTun);
                }

                // Chẩn đoán sâu driver & môi trường.

                string coreDir = null;
                // If CoreDirectory throws, the diagnostics receive null.
                try { coreDir = DriverManager.CoreDirectory; } catch { }
                var diag = TunDiagnostics.RunAll(coreDir, WriteLog);
                int diagBlocking = diag.FindAll(d => d.IsBlocking).Count;
                int checkBlocking = result.BlockingChecks.Count;
                // The total counts blocking results from both sources, but the user message below
                // is built only from the driver check result.
                int totalBlocking = diagBlocking + checkBlocking;

                if (totalBlocking == 0)
                {
                    WriteLog("[PREFLIGHT] No blocking problem was found.");
                    return;
                }

                WriteLog($"[PREFLIGHT] {totalBlocking} blocking problem(s) found.");
                string userMessage = DriverManager.BuildUserMessage(result, includeUserInstructions: true);
                // Each line of the multi-line message gets the log prefix.
                WriteLog("[PREFLIGHT] " + userMessage.Replace("\n", "\n[PREFLIGHT] "));
            }
            catch (Exception ex)
            {
                WriteLog("[PREFLIGHT] The check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mode đang bật (TUN / Proxy) cho label trên status bar.
        /// </summary>
        private string GetActiveModeText()
        {
            try
            {
                // An empty string makes UpdateConnectionModeLabel hide the label.
                if (SingBoxManager == null) return "";
                switch (SingBoxManager.ActiveMode)
                {
                    case ConnectionMode.Tun:
                        return "Chế độ TUN (toàn bộ traffic qua đường hầm)";
                    case ConnectionMode.SystemProxy:
                        return SingBoxManager.UsedTunFallback
                            ? "Chế độ System Proxy (TUN không khả dụng, đã tự chuyển)"
                            : "Chế độ System Proxy";
                    case ConnectionMode.TunLess:
                        return "Chế độ TUN-less (chỉ proxy cục bộ)";
                    default:
                        return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Cập nhật label trạng thái mode đang bật (TUN / Proxy / fallback).
        /// </summary>
        private void UpdateConnectionModeLabel()
        {
            try
            {
                if (lblConnectionMode == null) return;
                string modeText = GetActiveModeText();
                if (string.IsNullOrEmpty(modeText))
                {
                    lblConnectionMode.Visible = false;
                    lblConnectionMode.Text = "";
                    return;
                }
                lblConnectionMode.Text = "⚙ " + modeText;
                // The warning colour marks a connection that fell back from TUN to System Proxy.
                lblConnectionMode.ForeColor = SingBoxManager != null && SingBoxManager.UsedTunFallback
                    ? DarkTheme.Warning
                    : DarkTheme.TextMuted;
                lblConnectionMode.Visible = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Xử lý thay đổi Game Mode — lưu vào cấu hình và kết nối lại nếu đang kết nối.
        /// </summary>
        private void ChkGameMode_CheckedChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (chkGameMode == null) return;

            gameModeEnabled = chkGameMode.Checked;
            AutoStartManager.SetGameModeEnabled(gameModeEnabled);

            if (gameModeEnabled)
            {
                WriteLog("[GAME] Game Mode enabled");
                UpdateGameModeLabels();
            }
            else
            {
                WriteLog("[GAME] Game Mode disabled");
                UpdateGameModeLabels();
            }

            // Auto reconnect, so the server selection can be updated without
            // manual action from the user.
            if (isConnected && SingBoxManager != null)
            {
                WriteLog("[GAME] Reconnecting with the game settings...");
                try { ReconnectForGameMode(); }
                catch (Exception ex) { WriteLog("[GAME] The reconnect failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Cập nhật nhãn Loss / Node ở panel thông tin cho chế độ game.
        /// </summary>
        private void UpdateGameModeLabels()
        {
            try
            {
                // Show/hide the caption + value label pairs used for game mode.
                if (lblGameLossCaption != null) lblGameLossCaption.Visible = gameModeEnabled;
                if (lblGameLoss != null) lblGameLoss.Visible = gameModeEnabled;
                if (lblGameNodeCaption != null) lblGameNodeCaption.Visible = gameModeEnabled;
                if (lblGameNode != null) lblGameNode.Visible = gameModeEnabled;

                // When Game Mode is off, the values are reset so stale numbers are not shown the
                // next time it is turned on.
                if (!gameModeEnabled)
                {
                    if (lblGameLoss != null) lblGameLoss.Text = "--";
                    if (lblGameNode != null) lblGameNode.Text = "--";
                    return;
                }

                string nodeName = null;
                if (currentGameMeasurement != null) nodeName = currentGameMeasurement.Name;
                else if (currentVlessConfig != null)
                    nodeName = string.IsNullOrEmpty(currentVlessConfig.DisplayName)
                        ? currentVlessConfig.Server
                        : currentVlessConfig.DisplayName;

                if (lblGameNode != null)
                {
                    lblGameNode.Text = string.IsNullOrEmpty(nodeName) ? "--" : nodeName;
                    // A negative PingMs means no successful measurement, so no ms suffix is shown.
                    if (currentGameMeasurement != null && currentGameMeasurement.PingMs >= 0)
                        lblGameNode.Text += $"  ({currentGameMeasurement.PingMs} ms)";
                }

                if (lblGameLoss != null)
                {
                    if (currentGameMeasurement == null)
                    {
                        lblGameLoss.Text = "--";
                        lblGameLoss.ForeColor = DarkTheme.TextMuted;
                    }
                    else
                    {
                        lblGameLoss.Text = $"{currentGameMeasurement.PacketLossPercent:F0}%   jitter {currentGameMeasurement.JitterMs} ms";
                        // The label rounds to whole percent but the colour uses the raw value. So
                        // a loss of 1.4 shows "1%" and still turns the label to the warning
                        // colour.
                        lblGameLoss.ForeColor = currentGameMeasurement.PacketLossPercent > 1
                            ? DarkTheme.Warning
                            : DarkTheme.Success;
                    }
                }
            }
            catch (Exception) { }
        }

        // Xử lý Resume đã bắt đầu ở phiên Hibernate (cờ RAM mất sau khi restart).
        private async void CheckHibernateResumeOnStartup()
        {
            if (this.IsDisposed) return;

            // The resume state is keyed by the hashed user name, and a missing name is hashed as
            // an empty string.
            string userKey = GetHashedUsername(loggedInUsername ?? "");
            HibernateResumeState st = StateManager.LoadHibernateResumeState(userKey);
            if (st == null)
                return;

            // File quá 30 phút thì bỏ đi luôn để tránh false-positive.
            if ((DateTime.UtcNow - st.SuspendedAtUtc).TotalMinutes > 30)
            {
                StateManager.ClearHibernateResumeState(userKey);
                return;
            }

            // If no connection was active, or no link was saved, there is nothing to resume and
            // the file is removed.
            if (!st.WasConnected || string.IsNullOrWhiteSpace(st.VlessUrl))
            {
                StateManager.ClearHibernateResumeState(userKey);
                return;
            }

            _lastSuspendMode = string.IsNullOrEmpty(st.SuspendMode) ? "Hibernate" : st.SuspendMode;

            // When a connection or reconnect is already in progress, the file is kept rather than
            // cleared.
            if (isConnected || isReconnecting || _reconnectLock)
                return;

            // Nếu bật Auto-connect thì bỏ qua resume.
            if (AutoStartManager.IsAutoConnectEnabled())
            {
                // Auto-connect takes precedence, so the resume file is removed and not used.
                StateManager.ClearHibernateResumeState(userKey);
                return;
            }

            // Chờ UI/SingBoxManager/network ổn định rồi reconnect.
            await Task.Delay(2000);
            // The early return after the delay keeps the file for a later start.
            if (this.IsDisposed || IsLoggingOut) return;

            await HandleHibernateResumeAsync();
            // The state is cleared once the resume attempt has completed, whatever its result.
            StateManager.ClearHibernateResumeState(userKey);
        }

        private void SetPlaceholder(TextBox textBox, string placeholderText)
        {
            if (textBox == null) return;
            if (this.IsDisposed) return;

            textBox.Text = placeholderText;
            textBox.ForeColor = Color.Gray;

            textBox.GotFocus += (s, e) =>
            {
                // Text equal to the placeholder is treated as empty, so a real entry that matches
                // it is cleared on focus.
                if (textBox.Text == placeholderText)
                {
                    textBox.Text = "";
                    textBox.ForeColor = Color.Black;
                }
            };

            textBox.LostFocus += (s, e) =>
            {
                // Whitespace-only text counts as empty and is replaced by the placeholder.
                if (string.IsNullOrWhiteSpace(textBox.Text))
                {
                    textBox.Text = placeholderText;
                    textBox.ForeColor = Color.Gray;
                }
            };
        }
    }
}
