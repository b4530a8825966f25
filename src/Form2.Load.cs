/*
 * Builds the main window's dark card layout when the form loads, then restores session and
 * connection state. Form2_Load creates the header, the server-selection card, the connection hero
 * card, the stats tiles, the chart and the footer at fixed pixel positions. It keeps older hidden
 * controls alive next to the new ones because other handlers still read them. After the layout it
 * sizes the window, applies the theme, restores the last server, decides whether the cached server
 * list is stale, and starts session validation and a server refresh as background tasks. Any
 * failure that escapes is logged with the current loadStep number, and the server selector is then
 * locked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Timer = System.Windows.Forms.Timer;

namespace VPNClient
{
    public partial class Form2 : Form
    {
/// <summary>
/// Load handler for the form. The whole body sits in one try block, so an exception in any
/// construction stage ends up in the catch at the bottom, which reports loadStep and disables the
/// selector. The restore calls near the end each catch their own errors instead.
/// </summary>
private void Form2_Load(object sender, EventArgs e)
        {
            // Stage marker, raised before each block of construction and read only by the catch.
            // It is not raised for every block. For example, an exception while creating the stat
            // tiles reports step 9, because loadStep stays 9 until the chart card sets it to 10.
            int loadStep = 0;
            try
            {
                // Must run before the chkGameMode block, which copies gameModeEnabled into
                // Checked. The AutoReconnectManager lambdas below are evaluated on each call, so
                // they read the live isConnected and shouldMaintainConnection fields rather than
                // their values at load time. The manager treats the user as connected only while
                // both are true.
                loadStep = 1;
                // Pre-load startup state so the UI renders the real toggle state
                // immediately instead of painting an unchecked board and flipping it later.
                gameModeEnabled = AutoStartManager.IsGameModeEnabled();

                // Auto-reconnect state machine (post wake / network)
                autoReconnect = new AutoReconnectManager(
                    log: WriteLog,
                    isUserConnected: () => isConnected && shouldMaintainConnection,
                    rebuildTunnel: () => ReconnectForGameMode());

// Hide legacy panels we do not use directly in the new layout.
                foreach (Control legacy in new Control[] { grpSavedConfigs, grpVlessConfig, grpConnectionInfo, lblCopyright })
                {
                    // The array can contain null entries when any of these fields was never
                    // assigned. Skipping them keeps the loop from throwing before the new layout
                    // exists.
                    if (legacy == null) continue;
                    legacy.Visible = false;
                    // Detach from parent so they can't leak through the new layout
                    if (legacy.Parent != null) legacy.Parent.Controls.Remove(legacy);
                }

                loadStep = 2;
                BackColor = DarkTheme.AppBg;
                // This 880x900 size is provisional. Once the footer is placed, the height is
                // recomputed from the card stack and the window frame. MinimumSize still limits
                // how far the user can shrink the window.
                Size = new Size(880, 900);
                MinimumSize = new Size(760, 700);

                loadStep = 3;
                // ---- Header (logo + greeting + bell + avatar) ----
                // Brand logo only. We still create a small hidden lblTitle so the
                // existing positioning code (which references lblTitle.Right) doesn't crash.
                brandLogo = new BrandLogo();
                brandLogo.Name = "brandLogo";
                brandLogo.ImagePath = "brandlogo.png";  // application-relative path
                brandLogo.FallbackText = "VPN VIET NAM";
                // Recolor the wordmark so it stays readable on the dark surface.
                brandLogo.DarkTextRecolor = DarkTheme.TextPrimary;
                // 236x56 at (22, 12) keeps the logo in the header strip above the selection card,
                // which starts at y 92.
                brandLogo.Size = new Size(236, 56);
                brandLogo.Location = new Point(22, 12);
                brandLogo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                Controls.Add(brandLogo);

                // Hidden label kept so the legacy layout math (which anchors other
                // controls off lblTitle.Right) doesn't NPE. The brand logo alone is
                // the visible title now.
                lblTitle = new Label();
                lblTitle.Name = "lblTitle";
                lblTitle.Text = "VPN VIET NAM";
                lblTitle.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
                lblTitle.ForeColor = DarkTheme.TextPrimary;
                lblTitle.AutoSize = false;
                lblTitle.Size = new Size(420, 32);
                lblTitle.Location = new Point(28, 22);
                lblTitle.TextAlign = ContentAlignment.MiddleLeft;
                lblTitle.BackColor = Color.Transparent;
                lblTitle.Visible = false;
                Controls.Add(lblTitle);

                loadStep = 4;
                // lblWelcome already exists on the form and is only restyled here, not added. Its
                // text is set further down from loggedInUsername, after the data has loaded.
                lblWelcome.TextAlign = ContentAlignment.MiddleLeft;
                lblWelcome.AutoSize = false;
                lblWelcome.Size = new Size(420, 22);
                lblWelcome.Location = new Point(28, ActiveServerRowTop);
                lblWelcome.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                lblWelcome.ForeColor = DarkTheme.TextMuted;
                lblWelcome.BackColor = Color.Transparent;

                loadStep = 5;
                btnNotify = new IconButton();
                btnNotify.Name = "btnNotify";
                btnNotify.Glyph = "🔔";  // bell
                btnNotify.GlyphColor = DarkTheme.TextSecondary;
                btnNotify.Size = new Size(38, 38);
                // The header icons are anchored top-right so they stay pinned to the right edge
                // when the window is resized. The bell spans x 756–794 and the avatar spans x
                // 802–840.
                btnNotify.Location = new Point(756, 26);
                btnNotify.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                btnNotify.Click += BtnNotify_Click;
                Controls.Add(btnNotify);

                lblAvatar = new Label();
                lblAvatar.Name = "lblAvatar";
                lblAvatar.Text = "VN";
                lblAvatar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                lblAvatar.ForeColor = DarkTheme.TextOnAccent;
                lblAvatar.TextAlign = ContentAlignment.MiddleCenter;
                lblAvatar.AutoSize = false;
                lblAvatar.Size = new Size(38, 38);
                lblAvatar.Location = new Point(802, 26);
                lblAvatar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                lblAvatar.BackColor = DarkTheme.Primary;
                Controls.Add(lblAvatar);

                loadStep = 6;
                // ---- Hero "Chọn server VPN" card ----
                panelSelection = new DarkCard
                {
                    Radius = 16,
                    BorderColor = DarkTheme.CardBorder,
                    FillColor = DarkTheme.CardBg,
                    Glow = true
                };
                panelSelection.Name = "panelSelection";
                // The selection card spans x 28–852 and y 92–268. Each following card starts 16 px
                // below the previous one: the hero at 284, stats at 518, chart at 618 and footer
                // at 850. The final window height is derived from this stack.
                panelSelection.Size = new Size(824, 176);
                panelSelection.Location = new Point(28, 92);
                panelSelection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(panelSelection);

                loadStep = 7;
                lblServerSelect = new Label();
                // Captions come from T(key) in the language current at load time, so every text
                // built in this method reflects that language.
                lblServerSelect.Text = T("selectServer");
                lblServerSelect.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                lblServerSelect.AutoSize = true;
                lblServerSelect.Location = new Point(22, 20);
                lblServerSelect.ForeColor = DarkTheme.TextSecondary;
                lblServerSelect.BackColor = Color.Transparent;
                panelSelection.Controls.Add(lblServerSelect);

                // Legacy ComboBox is no longer the visible control — the DarkServerSelector
                // card replaces it. The ComboBox is kept hidden because other handlers still
                // read .SelectedIndex / .Items on it.
                cmbServerSelect = new ComboBox();
                cmbServerSelect.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbServerSelect.Font = new Font("Segoe UI", 11F, FontStyle.Regular);
                cmbServerSelect.Size = new Size(380, 30);
                cmbServerSelect.Location = new Point(140, 55);
                // cmbServerSelect is never added to any Controls collection here, so it has no
                // parent and never renders. It still holds Items and SelectedIndex for code that
                // reads them.
                cmbServerSelect.Visible = false;

                serverSelector = new DarkServerSelector();
                serverSelector.Name = "serverSelector";
                serverSelector.Size = new Size(560, 46);
                serverSelector.Location = new Point(22, 50);
                // Only the visible selector's event is wired at this point. The hidden combo's
                // SelectedIndexChanged handler is attached later, after both radio buttons exist.
                serverSelector.SelectionChanged += ServerSelector_SelectionChanged;
                panelSelection.Controls.Add(serverSelector);

                // Server count footer under the selector
                lblServerCount = new Label();
                lblServerCount.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
                lblServerCount.ForeColor = DarkTheme.TextMuted;
                lblServerCount.AutoSize = true;
                lblServerCount.Location = new Point(22, 100);
                lblServerCount.Text = "";
                lblServerCount.BackColor = Color.Transparent;
                panelSelection.Controls.Add(lblServerCount);

                btnRefresh = new DarkButton();
                // Placed at x 694–798, close to the right edge of the 824-wide card and level with
                // the card's heading row.
                btnRefresh.Text = "⟳  " + T("refreshBtn");
                btnRefresh.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                btnRefresh.ForeColor = DarkTheme.TextSecondary;
                btnRefresh.FillColor = DarkTheme.CardBgAlt;
                btnRefresh.BorderColor = DarkTheme.CardBorder;
                btnRefresh.Size = new Size(104, 30);
                btnRefresh.Location = new Point(694, 14);
                btnRefresh.Click += BtnRefresh_Click;
                panelSelection.Controls.Add(btnRefresh);

                // VLESS / WIREGUARD segmented toggle instead of two radio buttons.
                // The legacy radioButtons are kept (hidden) because the rest of
                // the codebase still sets/reads them.
                protocolToggle = new SegmentedToggle();
                protocolToggle.Name = "protocolToggle";
                protocolToggle.Size = new Size(300, StatusValueRowTop);
                protocolToggle.Location = new Point(22, 124);
                protocolToggle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                // Each segment pairs a short localized caption with a Tag of "vless" or
                // "wireguard". The tag identifies the protocol independently of the display
                // language.
                protocolToggle.SetItems(new List<SegmentedToggle.SegmentItem>
                {
                    new SegmentedToggle.SegmentItem { Text = T("vlessModeShort"),    Tag = "vless" },
                    new SegmentedToggle.SegmentItem { Text = T("wireguardModeShort"), Tag = "wireguard" }
                });
                // Attached after SetItems, so any event raised while the items are being set has
                // no listener yet.
                protocolToggle.SegmentChanged += ProtocolToggle_SegmentChanged;
                panelSelection.Controls.Add(protocolToggle);

                // Legacy radios permanently hidden; the toggle drives state.
                rdoVless = new RadioButton();
                rdoVless.Text = T("vlessMode");
                rdoVless.AutoSize = true;
                rdoVless.Location = new Point(22, 168);
                rdoVless.Visible = false;
                // Checked is set before CheckedChanged is attached, so Protocol_CheckedChanged
                // does not run for this initial value. VLESS is the starting protocol until
                // something switches it.
                rdoVless.Checked = true;
                rdoVless.CheckedChanged += Protocol_CheckedChanged;
                panelSelection.Controls.Add(rdoVless);

                // Both radios have panelSelection as their parent, so WinForms automatic radio
                // grouping unchecks one whenever the other is checked, even though both are
                // hidden.
                rdoWireguard = new RadioButton();
                rdoWireguard.Text = T("wireguardMode");
                rdoWireguard.AutoSize = true;
                rdoWireguard.Location = new Point(200, 168);
                rdoWireguard.Visible = false;
                rdoWireguard.CheckedChanged += Protocol_CheckedChanged;
                panelSelection.Controls.Add(rdoWireguard);

                // Attached only after both radio buttons have been created, so they exist whenever
                // this handler can first run.
                cmbServerSelect.SelectedIndexChanged += CmbServerSelect_SelectedIndexChanged;

                chkAutoStart = new DarkCheckBox();
                chkAutoStart.Text = T("autoStart");
                chkAutoStart.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                chkAutoStart.AutoSizeToText = true;
                chkAutoStart.Size = new Size(170, 20);
                // Auto-start and auto-connect form a column at x 340 on rows y 126 and 152, beside
                // the TUN and game-mode column at x 560. Their checked state is not set here.
                chkAutoStart.Location = new Point(340, 126);
                chkAutoStart.ForeColor = DarkTheme.TextSecondary;
                chkAutoStart.Cursor = Cursors.Hand;
                chkAutoStart.CheckedChanged += ChkAutoStart_CheckedChanged;
                panelSelection.Controls.Add(chkAutoStart);

                chkAutoConnect = new DarkCheckBox();
                chkAutoConnect.Text = T("autoConnect");
                chkAutoConnect.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                chkAutoConnect.AutoSizeToText = true;
                chkAutoConnect.Size = new Size(170, 20);
                chkAutoConnect.Location = new Point(340, 152);
                chkAutoConnect.ForeColor = DarkTheme.TextSecondary;
                chkAutoConnect.Cursor = Cursors.Hand;
                chkAutoConnect.CheckedChanged += ChkAutoConnect_CheckedChanged;
                panelSelection.Controls.Add(chkAutoConnect);

                // "TUN Mode" and "Game Mode" checkboxes.
                chkTunMode = new DarkCheckBox();
                chkTunMode.Text = T("tunMode");
                chkTunMode.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                chkTunMode.AutoSizeToText = true;
                chkTunMode.Size = new Size(150, 20);
                chkTunMode.Location = new Point(560, 126);
                chkTunMode.ForeColor = DarkTheme.TextSecondary;
                chkTunMode.Cursor = Cursors.Hand;
                // preferTunMode is assigned before CheckedChanged is attached, so
                // ChkTunMode_CheckedChanged does not run for the initial value.
                chkTunMode.Checked = preferTunMode;
                // Visibility is refined later in Form2_Load depending on the VLESS selection.
                chkTunMode.Visible = true;
                chkTunMode.CheckedChanged += ChkTunMode_CheckedChanged;
                panelSelection.Controls.Add(chkTunMode);

                chkGameMode = new DarkCheckBox();
                chkGameMode.Text = T("gameMode");
                chkGameMode.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                chkGameMode.AutoSizeToText = true;
                chkGameMode.Size = new Size(190, 20);
                chkGameMode.Location = new Point(560, 152);
                chkGameMode.ForeColor = DarkTheme.TextSecondary;
                chkGameMode.Cursor = Cursors.Hand;
                // Preserve persisted checkbox state.
                chkGameMode.Checked = gameModeEnabled;
                chkGameMode.Visible = true;
                // Attached after the persisted value has been assigned above, so loading that
                // value does not invoke ChkGameMode_CheckedChanged.
                chkGameMode.CheckedChanged += ChkGameMode_CheckedChanged;
                panelSelection.Controls.Add(chkGameMode);

                loadStep = 8;
                // ---- Connection status & action card ----
                var existingActionPanel = panelButtons;
                // Any existing panelButtons is detached before the new card takes over the same
                // field. The form then never holds two action panels, and later code that uses
                // panelButtons reaches the new card.
                if (existingActionPanel != null && existingActionPanel.Parent != null)
                    existingActionPanel.Parent.Controls.Remove(existingActionPanel);

                var newHero = new DarkCard
                {
                    Radius = 16,
                    BorderColor = DarkTheme.CardBorder,
                    FillColor = DarkTheme.CardBg
                };
                newHero.Name = "panelButtons";
                newHero.Size = new Size(824, HeroCardHeight);
                newHero.Location = new Point(28, 284);
                newHero.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(newHero);

                panelButtons = newHero;
                panelButtons.BorderStyle = BorderStyle.None;

                // Power button visual is the primary connect/disconnect control. The hidden
                // legacy buttons remain (off-screen) because other code still wires up
                // btnConnect.Click etc.
                powerButton = new PowerButton();
                powerButton.Name = "powerButton";
                powerButton.Size = new Size(150, 172);
                powerButton.Location = new Point(24, 10);
                powerButton.Caption = T("connectCaption");
                powerButton.Clicked += PowerButton_Clicked;
                panelButtons.Controls.Add(powerButton);

                btnConnect = new Button();
                btnConnect.Name = "btnConnect";
                btnConnect.Text = T("connect");
                // At 1x1, placed at (-200, -200) and invisible, these buttons keep their Click
                // wiring but take no space and never show in the hero card.
                btnConnect.Size = new Size(1, 1);
                btnConnect.Location = new Point(-200, -200);
                btnConnect.Visible = false;
                btnConnect.Click += btnConnect_Click;
                panelButtons.Controls.Add(btnConnect);

                btnDisconnect = new Button();
                btnDisconnect.Name = "btnDisconnect";
                btnDisconnect.Text = T("disconnect");
                btnDisconnect.Size = new Size(1, 1);
                btnDisconnect.Location = new Point(-200, -200);
                btnDisconnect.Visible = false;
                btnDisconnect.Click += btnDisconnect_Click;
                panelButtons.Controls.Add(btnDisconnect);

                picStatus = new PictureBox();
                // The status dot starts in the muted color, matching the initial "notConnected"
                // status text.
                picStatus.BackColor = DarkTheme.TextMuted;
                picStatus.Location = new Point(204, 26);
                picStatus.Size = new Size(10, 10);
                picStatus.Name = "picStatus";
                picStatus.TabStop = false;
                panelButtons.Controls.Add(picStatus);

                loadStep = 9;
                lblStatusLabel = new Label();
                lblStatusLabel.Name = "lblStatusLabel";
                lblStatusLabel.Text = T("status");
                lblStatusLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
                lblStatusLabel.AutoSize = true;
                lblStatusLabel.Location = new Point(222, 20);
                lblStatusLabel.ForeColor = DarkTheme.TextMuted;
                lblStatusLabel.BackColor = Color.Transparent;
                panelButtons.Controls.Add(lblStatusLabel);

                lblStatusValue = new Label();
                lblStatusValue.Name = "lblStatusValue";
                lblStatusValue.Text = T("notConnected");
                lblStatusValue.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
                lblStatusValue.AutoSize = true;
                lblStatusValue.Location = new Point(204, StatusValueRowTop);
                lblStatusValue.ForeColor = DarkTheme.TextPrimary;
                lblStatusValue.BackColor = Color.Transparent;
                panelButtons.Controls.Add(lblStatusValue);

                lblActiveServer = new Label();
                lblActiveServer.Name = "lblActiveServer";
                lblActiveServer.Text = "";
                lblActiveServer.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                lblActiveServer.AutoSize = false;
                lblActiveServer.Size = new Size(560, 22);
                // The text column at x 204 takes its rows from shared constants
                // (StatusValueRowTop, ActiveServerRowTop, ConnectionModeRowTop, GameNodeRowTop,
                // GameLossRowTop). To move a row, change the constant, not these lines.
                lblActiveServer.Location = new Point(204, ActiveServerRowTop);
                lblActiveServer.ForeColor = DarkTheme.TextMuted;
                lblActiveServer.BackColor = Color.Transparent;
                panelButtons.Controls.Add(lblActiveServer);

                lblConnectionMode = new Label();
                lblConnectionMode.Name = "lblConnectionMode";
                lblConnectionMode.Text = "";
                lblConnectionMode.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
                lblConnectionMode.AutoSize = false;
                lblConnectionMode.Size = new Size(560, 20);
                lblConnectionMode.Location = new Point(204, ConnectionModeRowTop);
                lblConnectionMode.ForeColor = DarkTheme.TextMuted;
                lblConnectionMode.BackColor = Color.Transparent;
                lblConnectionMode.Visible = false;
                panelButtons.Controls.Add(lblConnectionMode);

                // Game mode node / loss rows (caption + value), hidden until used.
                lblGameNodeCaption = new Label();
                lblGameNodeCaption.Name = "lblGameNodeCaption";
                lblGameNodeCaption.Text = T("gameModeNode") + ":";
                lblGameNodeCaption.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
                lblGameNodeCaption.AutoSize = true;
                lblGameNodeCaption.Location = new Point(204, GameNodeRowTop);
                lblGameNodeCaption.ForeColor = DarkTheme.TextMuted;
                lblGameNodeCaption.BackColor = Color.Transparent;
                lblGameNodeCaption.Visible = false;
                panelButtons.Controls.Add(lblGameNodeCaption);

                lblGameNode = new Label();
                lblGameNode.Name = "lblGameNode";
                lblGameNode.Text = "--";
                lblGameNode.Font = new Font("Consolas", 10F, FontStyle.Bold);
                lblGameNode.AutoSize = true;
                // The game value labels use fixed y 112 and 136 at x 300 beside their captions.
                // They do not follow if GameNodeRowTop or GameLossRowTop changes.
                lblGameNode.Location = new Point(300, 112);
                lblGameNode.ForeColor = DarkTheme.Cyan;
                lblGameNode.BackColor = Color.Transparent;
                lblGameNode.Visible = false;
                panelButtons.Controls.Add(lblGameNode);

                lblGameLossCaption = new Label();
                lblGameLossCaption.Name = "lblGameLossCaption";
                lblGameLossCaption.Text = T("gameModeLoss") + ":";
                lblGameLossCaption.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
                lblGameLossCaption.AutoSize = true;
                lblGameLossCaption.Location = new Point(204, GameLossRowTop);
                lblGameLossCaption.ForeColor = DarkTheme.TextMuted;
                lblGameLossCaption.BackColor = Color.Transparent;
                lblGameLossCaption.Visible = false;
                panelButtons.Controls.Add(lblGameLossCaption);

                lblGameLoss = new Label();
                lblGameLoss.Name = "lblGameLoss";
                lblGameLoss.Text = "--";
                lblGameLoss.Font = new Font("Consolas", 10F, FontStyle.Bold);
                lblGameLoss.AutoSize = true;
                lblGameLoss.Location = new Point(300, 136);
                lblGameLoss.ForeColor = DarkTheme.Success;
                lblGameLoss.BackColor = Color.Transparent;
                lblGameLoss.Visible = false;
                panelButtons.Controls.Add(lblGameLoss);

                // ---- Stats row (4 tiles) ----
                panelStats = new DarkCard
                {
                    Radius = 16,
                    BorderColor = DarkTheme.CardBorder,
                    FillColor = DarkTheme.CardBg
                };
                panelStats.Name = "panelStats";
                // The stats card spans y 518–602. The four 190-wide tiles step 200 px apart (x 16,
                // 216, 416, 616), so the last tile ends at x 806 inside the 824-wide card.
                panelStats.Size = new Size(824, 84);
                panelStats.Location = new Point(28, 518);
                panelStats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(panelStats);

                tileDownload = new StatTile();
                tileDownload.Name = "tileDownload";
                tileDownload.Label  = T("downloadMbps");
                // Tile values are plain strings, so the unit is part of the text. These are the
                // placeholders shown before any traffic figures arrive.
                tileDownload.Value  = "0.00 Mbps";
                tileDownload.Accent = DarkTheme.Success;
                tileDownload.Location = new Point(16, 14);
                tileDownload.Size = new Size(190, 56);
                panelStats.Controls.Add(tileDownload);

                tileUpload = new StatTile();
                tileUpload.Name = "tileUpload";
                tileUpload.Label  = T("uploadMbps");
                tileUpload.Value  = "0.00 Mbps";
                tileUpload.Accent = DarkTheme.Warning;
                tileUpload.Location = new Point(216, 14);
                tileUpload.Size = new Size(190, 56);
                panelStats.Controls.Add(tileUpload);

                tilePing = new StatTile();
                tilePing.Name = "tilePing";
                tilePing.Label  = T("pingLabel");
                tilePing.Value  = "--";
                tilePing.Accent = DarkTheme.Cyan;
                tilePing.Location = new Point(416, 14);
                tilePing.Size = new Size(190, 56);
                panelStats.Controls.Add(tilePing);

                tileIP = new StatTile();
                tileIP.Name = "tileIP";
                tileIP.Label  = T("ipAddress");
                tileIP.Value  = "N/A";
                tileIP.Accent = DarkTheme.Primary;
                tileIP.Location = new Point(616, 14);
                tileIP.Size = new Size(190, 56);
                panelStats.Controls.Add(tileIP);

                loadStep = 10;
                // ---- Chart card ----
                panelChart = new DarkCard
                {
                    Radius = 16,
                    BorderColor = DarkTheme.CardBorder,
                    FillColor = DarkTheme.CardBg
                };
                panelChart.Name = "panelChart";
                panelChart.Size = new Size(824, 216);
                panelChart.Location = new Point(28, 618);
                panelChart.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(panelChart);

                trafficChart = new TrafficChartControl();
                trafficChart.Name = "trafficChart";
                // 800 wide at x 12 leaves 12 px of padding on each side of the 824-wide card. The
                // chart spans y 630–822 of the form.
                trafficChart.Size = new Size(800, 192);
                trafficChart.Location = new Point(12, 12);
                trafficChart.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                trafficChart.ChartTitle = T("chartTitle");
                trafficChart.DurationLabel = T("durationLabel");
                trafficChart.DownloadLabel = T("downloadMbps");
                trafficChart.UploadLabel = T("uploadMbps");
                trafficChart.NoDataLabel = T("noTrafficData");
                trafficChart.TrafficTabLabel = T("trafficTab");
                trafficChart.DurationTabLabel = T("timeTab");
                panelChart.Controls.Add(trafficChart);

                loadStep = 11;
                // ---- Legacy connection info panel — kept hidden.
                grpConnectionInfo.Location = new Point(28, 820);
                grpConnectionInfo.Size = new Size(824, 130);
                grpConnectionInfo.Visible = false;   // hidden by default — chart is the new view
                grpConnectionInfo.BackColor = DarkTheme.CardBg;
                lblDownloadLabel.Location = new Point(50, 110);
                lblDownloadValue.Location = new Point(180, 110);
                lblDownloadValue.ForeColor = DarkTheme.Success;
                lblDownloadValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                lblUploadLabel.Location = new Point(350, 110); lblUploadLabel.Visible = true;
                lblUploadValue.Location = new Point(480, 110); lblUploadValue.Visible = true;
                lblUploadValue.ForeColor = DarkTheme.Warning;
                lblUploadValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                lblIPLabel.Location = new Point(50, 70);
                lblIPValue.Location = new Point(180, 70);
                lblIPValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                lblStatusLabel.Location = new Point(50, 30);
                lblStatusValue.Location = new Point(180, 30);
                lblStatusValue.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                lblExpiryLabel.Location = new Point(350, 30);
                lblExpiryValue.Location = new Point(440, 30);
                lblExpiryValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                lblPingLabel.Location = new Point(350, 70);
                lblPingValue.Location = new Point(395, 70);
                lblPingValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                // The duration label and value are created fresh inside the hidden group, so any
                // code that writes to lblDurationLabel or lblDurationValue has a non-null target.
                lblDurationLabel = new Label();
                lblDurationLabel.Text = T("durationLabel");
                lblDurationLabel.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
                lblDurationLabel.ForeColor = DarkTheme.TextMuted;
                lblDurationLabel.AutoSize = true;
                lblDurationLabel.Location = new Point(350, 140);
                lblDurationLabel.Name = "lblDurationLabel";
                grpConnectionInfo.Controls.Add(lblDurationLabel);

                lblDurationValue = new Label();
                lblDurationValue.Text = "00:00:00";
                lblDurationValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
                lblDurationValue.ForeColor = DarkTheme.Primary;
                lblDurationValue.AutoSize = true;
                lblDurationValue.Location = new Point(440, 140);
                lblDurationValue.Name = "lblDurationValue";
                grpConnectionInfo.Controls.Add(lblDurationValue);

                loadStep = 12;
                // ---- Footer row ----
                var existingFooter = panelFooter;
                // Same swap as for panelButtons: the old footer is detached and the panelFooter
                // field is pointed at the new card at y 850–904.
                if (existingFooter != null && existingFooter.Parent != null)
                    existingFooter.Parent.Controls.Remove(existingFooter);

                var newFooter = new DarkCard
                {
                    Radius = 16,
                    BorderColor = DarkTheme.CardBorder,
                    FillColor = DarkTheme.CardBg
                };
                newFooter.Name = "panelFooter";
                newFooter.Size = new Size(824, 54);
                newFooter.Location = new Point(28, 850);
                newFooter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(newFooter);

                panelFooter = newFooter;
                panelFooter.BorderStyle = BorderStyle.None;

                // Footer buttons; language shows the current code as short text (VI / EN).
                StyleFooterButton(btnSupport,  T("support"));
                StyleFooterButton(btnAbout,    T("about"));
                StyleFooterButton(btnLanguage, AppInfo.LanguageCode(currentLanguage));
                StyleFooterButton(btnLogout,   T("logout"));

                // Fresh security button
                if (btnSecurity == null)
                {
                    btnSecurity = new Button();
                    btnSecurity.Name = "btnSecurity";
                    btnSecurity.Click += BtnSecurity_Click;
                    btnSecurityTip = new ToolTip();
                    btnSecurityTip.AutoPopDelay = 4000;
                    btnSecurityTip.InitialDelay = 350;
                }
                StyleFooterButton(btnSecurity, T("security"));

                var footerKids = new Button[] { btnSupport, btnSecurity, btnAbout, btnLanguage, btnLogout };
                foreach (var c in footerKids)
                {
                    // Adds each non-null footer button that is not already inside panelFooter. A
                    // button that was inside the old footer is moved into the new one by this Add.
                    if (c != null && c.Parent != panelFooter) panelFooter.Controls.Add(c);
                }

                // Buttons step 124 px apart (x 16, 140, 264, 388). btnSecurity is not given a
                // position here.
                btnSupport.Location  = new Point(16,  12);
                btnAbout.Location    = new Point(140, 12);
                btnLanguage.Location = new Point(264, 12);
                btnLogout.Location   = new Point(388, 12);

                // Created once and reused, like btnSecurityTip, so repeated loads do not pile up
                // tooltip components.
                if (btnLanguageTip == null)
                {
                    btnLanguageTip = new ToolTip();
                    btnLanguageTip.AutoPopDelay = 4000;
                    btnLanguageTip.InitialDelay = 350;
                }
                if (btnLanguage != null)
                    btnLanguageTip.SetToolTip(btnLanguage, T("language") + " — " + AppInfo.LanguageCode(currentLanguage));

                lblFooterNote = new Label();
                lblFooterNote.Text = T("copyright");
                lblFooterNote.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
                lblFooterNote.ForeColor = DarkTheme.TextMuted;
                lblFooterNote.AutoSize = false;
                lblFooterNote.Size = new Size(300, 30);
                // The note is right-aligned in the box from x 504 to 804, so its text ends near
                // the footer's right edge.
                lblFooterNote.Location = new Point(504, 12);
                lblFooterNote.TextAlign = ContentAlignment.MiddleRight;
                lblFooterNote.BackColor = Color.Transparent;
                panelFooter.Controls.Add(lblFooterNote);

                // Compute content extent (footer bottom + margin) and size the window — height only.
                int newContentHeight = 850 + 54 + 16;
                // 850 + 54 + 16 = 920 px is the footer bottom plus a 16 px margin. Adding the
                // frame difference (Size minus ClientSize) makes the client area exactly 920 px
                // tall whatever the border and caption size. For example, a 39 px frame gives a
                // 959 px window. The width stays 880.
                Size = new Size(880, newContentHeight + (Size.Height - ClientSize.Height));

                // Apply the theme after every control has been created.
                ApplyPremiumTheme();

                // ---- Populate data ----
                LastSessionState last = null;
                // The session restore starts before the dropdown is populated and finishes after
                // it, so RestoreServer works on the filled server list. A failure in either call
                // is swallowed and leaves the default selection.
                try { last = BeginLastSessionRestore(); }
                catch (Exception) { }

                PopulateServerDropdown();

                if (last != null)
                {
                    // _restoringLastSession is cleared in finally, so it is reset even if
                    // RestoreServer throws. It is only touched when BeginLastSessionRestore
                    // returned a state.
                    try { RestoreServer(last); }
                    catch (Exception) { }
                    finally { _restoringLastSession = false; }
                }

                // A refresh is needed when both cached JSON lists are blank. Otherwise, when the
                // fetch time is known (not DateTime.MinValue), a refresh is needed once the cache
                // is older than six hours: a cache fetched 7 hours ago gives 7h > 6h, so it
                // refreshes, while one fetched 5 hours ago does not. A missing apiExpiryDate also
                // forces a refresh.
                bool needsServerRefresh =
                    string.IsNullOrWhiteSpace(apiVlessServersJson) &&
                    string.IsNullOrWhiteSpace(apiWireguardServersJson);
                if (!needsServerRefresh && serverCacheFetchedAtUtc != DateTime.MinValue)
                    needsServerRefresh = DateTime.UtcNow - serverCacheFetchedAtUtc > TimeSpan.FromHours(6);
                // If the cache says logged in but there's no valid expiry, force a
                // server-list refresh.
                if (!needsServerRefresh && !apiExpiryDate.HasValue)
                    needsServerRefresh = true;

                // Validate session against server in the background.
                if (!IsDisposed && !string.IsNullOrWhiteSpace(loggedInUsername))
                {
                    // Runs on the thread pool without being awaited, while Load continues.
                    // Validation can therefore finish before or after the restore steps below. An
                    // exception from it is only written to the log.
                    _ = Task.Run(async () =>
                    {
                        try { await ValidateSessionAsync(); }
                        catch (Exception ex) { WriteLog("Form2_Load: session validation skipped: " + ex.Message); }
                    });
                }

                if (needsServerRefresh && !IsDisposed)
                {
                    // Started only when needsServerRefresh is true, and like validation it is not
                    // awaited. An exception is discarded, which leaves whatever server lists were
                    // already loaded.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await RefreshServersAsync(false);
                        }
                        catch (Exception)
                        {
                        }
                    });
                }

                // Apply cached per-account VLESS config.
                if (!string.IsNullOrEmpty(apiVlessConfig))
                {
                    try
                    {
                        // currentVlessConfig is replaced only when parsing returns a config. A
                        // null result or an exception keeps the previous value.
                        var parsed = ParseSingleVlessUrl(apiVlessConfig);
                        if (parsed != null) currentVlessConfig = parsed;
                    }
                    catch (Exception) { }
                }

                // Update welcome message
                if (!IsDisposed && lblWelcome != null)
                {
                    // String concatenation treats a null loggedInUsername as empty, so the
                    // greeting is still built without throwing.
                    lblWelcome.Text = T("welcome") + ", " + loggedInUsername + "!";
                }

                // Initialize UI state
                if (!IsDisposed) UpdateConnectionStatus(T("notConnected"));
                // The placeholder is applied only when txtVlessConfig exists, and uses the
                // localized "pasteConfig" text.
                if (!IsDisposed && txtVlessConfig != null) SetPlaceholder(txtVlessConfig, T("pasteConfig"));

                // Check system proxy state for info only — do NOT disable it here.
                if (ProxyManager.IsProxyEnabled())
                {
                    ProxyManager.GetCurrentProxyServer();
                }
                AutoStartManager.IsAutoStartEnabled();

                // ============================================================
                // RESTORE PERSISTED CONNECTION STATE
                // ============================================================
                if (!IsDisposed)
                {
                    // Each restore step has its own try, so one failing step does not skip the
                    // next. The repeated IsDisposed checks stop the sequence once the form has
                    // been disposed.
                    try { RestoreConnectionState(); }
                    catch (Exception) { }
                }

                if (IsDisposed) return;

                // Minimizing, leaving the taskbar and moving to the tray happen after
                // RestoreConnectionState has run, so a start into the tray still goes through the
                // connection restore first.
                if (startMinimized)
                {
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                    HideToTray();
                }

                if (!IsDisposed)
                {
                    try { CheckConfigExpiry(); }
                    catch (Exception) { }
                }
                if (!IsDisposed)
                {
                    // Runs after CheckConfigExpiry and before ScheduleAutoConnect in this
                    // sequence. Each of the three calls is guarded the same way.
                    try { LoadAutoSettings(); }
                    catch (Exception) { }
                }
                if (!IsDisposed)
                {
                    try { ScheduleAutoConnect(); }
                    catch (Exception) { }
                }

                if (this.IsDisposed) { return; }
                if (!this.IsDisposed)
                {
                    // The last of the guarded restore calls. The check on the line above already
                    // returns when the form is disposed.
                    try { CheckHibernateResumeOnStartup(); }
                    catch (Exception) { }
                }

// Initialize TUN checkbox state — only shown for VLESS.
                if (chkTunMode != null)
                {
                    // Overrides the Visible = true set while building the checkbox, now that
                    // restoring may have changed the protocol. The TUN box is shown only while
                    // rdoVless is checked, and hidden for WireGuard or when rdoVless is null.
                    bool vlessOn = rdoVless != null && rdoVless.Checked;
                    chkTunMode.Visible = vlessOn;
                }

                // ---- Responsive layout: wire Resize so the cards stretch with the window ----
                Resize -= Form2_Resize;
                // Removing the handler before adding it keeps Form2_Resize subscribed exactly
                // once, even if Load runs again. The direct ReflowDynamicLayout call fits the
                // cards to the current window size without waiting for a resize.
                Resize += Form2_Resize;
                ReflowDynamicLayout();

                // Layout debug line
                {
                try
                {
                    string layoutLog = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log");
                    // Appends one line with the bounds of the main layout controls to
                    // vpnclient.log in the application folder. A null control is written as "?",
                    // and any I/O error is ignored so logging cannot break the load.
                    System.IO.File.AppendAllText(layoutLog,
                        "[LAYOUT] card=" + (panelSelection == null ? "?" : panelSelection.Width + "x" + panelSelection.Height) +
                        " toggle=" + (protocolToggle == null ? "?" : protocolToggle.Left + "," + protocolToggle.Top + " " + protocolToggle.Width + "x" + protocolToggle.Height) +
                        " tun=" + (chkTunMode == null ? "?" : chkTunMode.Left + "," + chkTunMode.Top + " " + chkTunMode.Width + "x" + chkTunMode.Height) +
                        " autoStart=" + (chkAutoStart == null ? "?" : chkAutoStart.Left + "," + chkAutoStart.Top) +
                        " autoConn=" + (chkAutoConnect == null ? "?" : chkAutoConnect.Left + "," + chkAutoConnect.Top) +
                        " refresh=" + (btnRefresh == null ? "?" : btnRefresh.Left + "," + btnRefresh.Top) +
                        " selector=" + (serverSelector == null ? "?" : serverSelector.Left + "," + serverSelector.Top + " " + serverSelector.Width + "x" + serverSelector.Height) +
                        " logo=" + (brandLogo == null ? "?" : brandLogo.Left + "," + brandLogo.Top + " " + brandLogo.Width + "x" + brandLogo.Height) +
                        Environment.NewLine);
                }
                catch { }
                }
            }
            catch (Exception ex)
            {
                // Log full traceback to file
                try
                {
                    string logPath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log");
                    // Records the stage number, the exception message and the stack trace,
                    // separated by blank lines, in the same vpnclient.log used for the layout
                    // line. A failure to write is swallowed.
                    System.IO.File.AppendAllText(logPath,
                        string.Format("[FORM2-LOAD-ERROR step {0}] {1}\r\n{2}\r\n\r\n",
                            loadStep, ex.Message, ex.StackTrace));
                }
                catch { }

                try
                {
                    // A message box needs a live window, so when the handle has not been created
                    // or the form is disposed, the error exists only in the log file. The dialog
                    // shows loadStep and the exception message.
                    if (IsHandleCreated && !IsDisposed)
                    {
                        MessageBox.Show(
                            string.Format("Lỗi khởi tạo Form2 ở bước {0}:\n\n{1}\n\nChi tiết đã được ghi vào Debug output.",
                                loadStep, ex.Message),
                            "Lỗi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
                catch { }
                try
                {
                    // After a failed load the selector stays disabled and locked, so no server can
                    // be picked from a partly built form. The null check covers failures that
                    // happen before step 7 creates it.
                    if (serverSelector != null) { serverSelector.Enabled = false; serverSelector.Locked = true; }
                }
                catch { }
            }
        }
    }
}
