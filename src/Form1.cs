/*
 * Runs the VPN client's login window and hands the main-window role to Form2. Once the window is
 * shown, SessionManager.Decide runs on a worker thread to judge the saved session, unless
 * SkipAutoLogin is set. An accepted session opens Form2 at once; otherwise this window appears
 * with a reason. A manual login posts the credentials to the portal and reads its JSON answer. It
 * then stores the session and cache and switches the main form through AppContext. StartMinimized
 * keeps this window invisible during a background start and tells Form2 to open in the tray. Every
 * await is followed by an IsDisposed check, because the window can close while a request is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VPNClient
{
    /// <summary>
    /// Cửa sổ đăng nhập: kiểm tra phiên đã lưu khi khởi động, đăng nhập với portal
    /// rồi chuyển vai trò cửa sổ chính sang Form2.
    /// </summary>
    public class Form1 : Form
    {
        private Label lblTitle;
        private Label lblUsername;
        private TextBox txtUsername;
        private Label lblPassword;
        private TextBox txtPassword;
        private DarkButton btnLogin;
        private Label lblMessage;
        private bool _startMinimized;

        /// <summary>The application context that owns the message loop; the login hands the main-form role over through it.</summary>
        internal AppContext Context { get; set; }

        /// <summary>
        /// Background start (--minimized): the window stays invisible while the saved
        /// session is checked, and Form2 opens straight to the tray.
        /// </summary>
        public bool StartMinimized
        {
            get { return _startMinimized; }
            set
            {
                _startMinimized = value;
                // Opacity 0 keeps the form shown but invisible, so OnShown still runs the session
                // check without anything appearing on screen.
                Opacity = value ? 0 : 1;
                ShowInTaskbar = !value;
            }
        }

        /// <summary>When set, the window does not restore the saved session by itself once shown (the caller does).</summary>
        public bool SkipAutoLogin { get; set; }

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "VPN Viet Nam - Đăng nhập";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 330);
            BackColor = DarkTheme.AppBg;
            ForeColor = DarkTheme.TextPrimary;
            Font = new Font("Segoe UI", 10F);

            lblTitle = new Label { Text = "VPN Viet Nam", Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = DarkTheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleCenter, Location = new Point(20, 20), Size = new Size(340, 44) };
            lblUsername = new Label { Text = "Tên đăng nhập", ForeColor = DarkTheme.TextSecondary, Location = new Point(40, 80), Size = new Size(300, 22) };
            txtUsername = new TextBox { Location = new Point(40, 104), Size = new Size(300, 26), BackColor = DarkTheme.InputBg,
                ForeColor = DarkTheme.TextPrimary, BorderStyle = BorderStyle.FixedSingle };
            lblPassword = new Label { Text = "Mật khẩu", ForeColor = DarkTheme.TextSecondary, Location = new Point(40, 140), Size = new Size(300, 22) };
            txtPassword = new TextBox { Location = new Point(40, 164), Size = new Size(300, 26), BackColor = DarkTheme.InputBg,
                ForeColor = DarkTheme.TextPrimary, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
            btnLogin = new DarkButton { Text = "Đăng nhập", Location = new Point(40, 208), Size = new Size(300, 40), FillColor = DarkTheme.Primary,
                BorderColor = DarkTheme.Primary, HoverFill = DarkTheme.PrimaryHover, PressFill = DarkTheme.PrimarySoft, ForeColor = DarkTheme.TextOnAccent };
            btnLogin.Click += btnLogin_Click;
            lblMessage = new Label { Location = new Point(20, 260), Size = new Size(340, 56), ForeColor = DarkTheme.TextSecondary,
                TextAlign = ContentAlignment.TopCenter };

            Controls.AddRange(new Control[] { lblTitle, lblUsername, txtUsername, lblPassword, txtPassword, btnLogin, lblMessage });
            AcceptButton = btnLogin;
        }

        /// <summary>
        /// Runs after the first show, so the controls already exist when the busy state and the
        /// "checking" message are set.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!SkipAutoLogin)
                await RestoreStartupSessionAsync();
        }

        /// <summary>
        /// Decides the start-up window: a saved session the portal (or, offline, the cache)
        /// still accepts opens Form2 at once; anything else shows this window with the reason.
        /// </summary>
        public async Task RestoreStartupSessionAsync()
        {
            SetBusy(true);
            ShowMessage("Đang kiểm tra phiên đăng nhập...", DarkTheme.TextSecondary);
            // Decide runs on the thread pool so a slow check does not freeze the UI; the await
            // resumes on the UI thread, which is why controls are touched afterwards.
            SessionManager.StartupSession session = await Task.Run(() => SessionManager.Decide());
            // The window may have been closed during the check, and touching its disposed controls
            // would throw.
            if (IsDisposed) return;
            SetBusy(false);

            if (session.CanStartConnected)
            {
                AppLog.Info("STARTUP", "the saved session opens the main window: " + session.Detail);
                // The startup session supplies no expiry date or package name, so null and an
                // empty string are passed in their place.
                OpenMainWindow(session.Username, session.Password, session.VlessConfig,
                    session.VlessServersJson, session.WireguardServersJson, null, "");
                return;
            }

            AppLog.Info("STARTUP", "login required: " + session.Reason + " (" + session.Detail + ")");
            if (!string.IsNullOrEmpty(session.Username)) txtUsername.Text = session.Username;
            // NoSavedSession is the ordinary first-run case and gets neutral text; every other
            // reason is shown in the warning colour.
            ShowMessage(DescribeReason(session.Reason), session.Reason == SessionManager.LoginReason.NoSavedSession
                ? DarkTheme.TextSecondary : DarkTheme.Warning);
            // A background start left the window at opacity 0 and out of the taskbar, so that must
            // be undone before Show, or the login window would stay invisible.
            RestoreFromLaunchRequest();
            Show();
            Activate();
        }

        /// <summary>Makes a window hidden by a background start visible again (a second launch asks for it).</summary>
        public void RestoreFromLaunchRequest()
        {
            Opacity = 1;
            ShowInTaskbar = true;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// NoSavedSession and any reason not listed here fall through to the generic prompt.
        /// </summary>
        private static string DescribeReason(SessionManager.LoginReason reason)
        {
            switch (reason)
            {
                case SessionManager.LoginReason.SessionExpired:
                    return "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.";
                case SessionManager.LoginReason.LoggedOut:
                    return "Bạn đã đăng xuất. Vui lòng đăng nhập lại.";
                case SessionManager.LoginReason.CorruptSession:
                    return "Không đọc được phiên đã lưu. Vui lòng đăng nhập lại.";
                case SessionManager.LoginReason.IncompleteSession:
                    return "Không kết nối được máy chủ và chưa có phiên lưu sẵn. Vui lòng đăng nhập khi có mạng.";
                default:
                    return "Vui lòng đăng nhập để tiếp tục.";
            }
        }

        private async void btnLogin_Click(object sender, EventArgs e)
        {
            // Only the username is trimmed; the password is sent exactly as typed, so leading or
            // trailing spaces in it are kept.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;
            // A username of only spaces trims to empty and is rejected here without any request
            // being sent.
            if (username.Length == 0 || password.Length == 0)
            {
                ShowMessage("Vui lòng nhập tên đăng nhập và mật khẩu.", DarkTheme.Warning);
                return;
            }

            SetBusy(true);
            ShowMessage("Đang đăng nhập...", DarkTheme.TextSecondary);
            try
            {
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("password", password)
                });
                // A non-success HTTP status does not throw; the body is parsed anyway, and the
                // status code is shown only when the body is not a JSON object.
                var response = await HttpClientProvider.DirectClient.PostAsync(Form2.ApiBaseUrl + "/app/api_login.php", formData);
                string body = await response.Content.ReadAsStringAsync();
                if (IsDisposed) return;

                JObject json = null;
                // A leading byte-order mark and surrounding whitespace are stripped before
                // parsing. A body that parses to something other than an object, such as an array,
                // ends up as null through the as cast.
                try { json = JToken.Parse((body ?? "").Trim('\uFEFF', ' ', '\r', '\n', '\t')) as JObject; }
                catch (JsonException) { }

                if (json == null)
                {
                    AppLog.Warning("LOGIN", "unreadable answer from the portal; status=" + (int)response.StatusCode);
                    ShowMessage("Lỗi kết nối máy chủ (HTTP " + (int)response.StatusCode + ").", DarkTheme.Danger);
                    return;
                }
                // Only a literal true counts as success; a missing, null or false "success" value
                // is treated as a refusal.
                if (json.Value<bool?>("success") != true)
                {
                    string message = (string)json["message"];
                    AppLog.Info("LOGIN", "the portal refused the login for " + username + ": " + message);
                    ShowMessage(string.IsNullOrEmpty(message) ? "Đăng nhập thất bại." : message, DarkTheme.Danger);
                    return;
                }

                string vlessConfig = GetText(json, "vless_config");
                string wireguardConfig = GetText(json, "wireguard_config");
                // Server lists are kept as compact JSON text for Form2; an absent key becomes an
                // empty string.
                string vlessServers = json["vless_servers"]?.ToString(Formatting.None) ?? "";
                string wireguardServers = json["wireguard_servers"]?.ToString(Formatting.None) ?? "";
                DateTime parsedExpiry;
                DateTime? expiry = null;
                // A missing or unparseable expiry_date makes GetText return "" or an unreadable
                // text, so TryParse fails and expiry stays null.
                if (DateTime.TryParse(GetText(json, "expiry_date"), out parsedExpiry)) expiry = parsedExpiry;

                // Both stores are written before OpenMainWindow, because that call closes and
                // disposes this window.
                SessionManager.SaveSession(username, password);
                SessionManager.CacheSuccessfulLogin(username, password, vlessConfig, wireguardConfig, vlessServers, wireguardServers);
                AppLog.Info("LOGIN", "login accepted for " + username);
                OpenMainWindow(username, password, vlessConfig, vlessServers, wireguardServers, expiry, GetText(json, "package_name"));
            }
            catch (Exception ex)
            {
                AppLog.Warning("LOGIN", "login request failed: " + ex.Message);
                if (!IsDisposed) ShowMessage("Không kết nối được máy chủ: " + ex.Message, DarkTheme.Danger);
            }
            finally
            {
                // The finally block also runs after a successful login has already disposed this
                // window, hence the check.
                if (!IsDisposed) SetBusy(false);
            }
        }

        private void OpenMainWindow(string username, string password, string vlessConfig,
            string vlessServersJson, string wireguardServersJson, DateTime? expiryDate, string packageName)
        {
            // StartMinimized is passed along so Form2 knows to go straight to the tray.
            var main = new Form2(username, password, vlessConfig, vlessServersJson, wireguardServersJson,
                expiryDate, packageName, StartMinimized);
            // A tray start stays out of the taskbar; set before the window exists, since changing it
            // later recreates the window (Form2_Load sets it again when it hides to the tray).
            main.ShowInTaskbar = !StartMinimized;
            // Closes and disposes this window; Form2 becomes the form that ends the message loop.
            Context.SwitchTo(main);
            // Form2_Load's HideToTray runs inside Show, which then makes the window visible anyway.
            if (StartMinimized) main.Hide();
        }

        /// <summary>
        /// Returns text for any token. For example, a string "abc" gives abc, the number 30 gives
        /// "30", an object gives its compact JSON, and a missing or null key gives "".
        /// </summary>
        private static string GetText(JObject obj, string key)
        {
            var token = obj[key];
            if (token == null || token.Type == JTokenType.Null) return "";
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        /// <summary>
        /// Disables all inputs and the button while a check or login runs, which also blocks a
        /// second click from sending a parallel request.
        /// </summary>
        private void SetBusy(bool busy)
        {
            txtUsername.Enabled = !busy;
            txtPassword.Enabled = !busy;
            btnLogin.Enabled = !busy;
        }

        private void ShowMessage(string text, Color color)
        {
            lblMessage.ForeColor = color;
            lblMessage.Text = text;
        }
    }
}
