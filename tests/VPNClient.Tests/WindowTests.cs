/*
 * Drives the real login and main windows end to end against a local HTTP server started from
 * stubs/portal.py. StandInsFramework runs first: it picks a free loopback port, points every
 * configured URL at it, and puts stubs/path ahead of PATH. PortalFixture then starts the server on
 * the port read back from Form2.ApiBaseUrl. Ui owns one background STA thread with a message loop;
 * every window action goes onto it through Run, Do or Post, while Until polls from the test
 * thread. Private controls are reached through reflection by field name, so renaming a field in
 * Form1 or Form2 breaks these tests only at run time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace VPNClient.Tests
{
    /// <summary>
    /// Set before any test, as the program reads some settings only once per process: every setting
    /// points at the portal stand-in's loopback port, and stubs/path comes first on the PATH, so the
    /// program's netsh, sc.exe, route... reach the stand-ins, never the machine's own.
    /// </summary>
    public sealed class StandInsFramework : XunitTestFramework
    {
        public StandInsFramework(IMessageSink sink) : base(sink)
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped at
            // once so the Python server can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("VPNCLIENT_API_BASE", "http://" + address);
            Environment.SetEnvironmentVariable("VPNCLIENT_PUBLIC_IP_URL", "http://" + address + "/ip");
            Environment.SetEnvironmentVariable("VPNCLIENT_PROBE_TARGET", address);
            Environment.SetEnvironmentVariable("VPNCLIENT_UPDATE_MANIFEST", "http://" + address + "/updates/vpnclient.xml");
            string stubs = Path.Combine(PortalFixture.RepoDir(), "stubs", "path");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The prefix check keeps stubs/path from being added a second time if PATH already
            // starts with it.
            if (!path.StartsWith(stubs + Path.PathSeparator)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
    }

    /// <summary>The portal stand-in (stubs/portal.py) on the port the settings point at.</summary>
    public sealed class PortalFixture : IDisposable
    {
        private readonly Process _portal;

        /// <summary>
        /// CallerFilePath fills source with this file's compile-time path. The loop climbs from
        /// that directory until one holds stubs/portal.py; if no ancestor does, GetDirectoryName
        /// reaches null and Path.Combine throws.
        /// </summary>
        internal static string RepoDir([CallerFilePath] string source = "")
        {
            string dir = Path.GetDirectoryName(source);
            while (!File.Exists(Path.Combine(dir, "stubs", "portal.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public PortalFixture()
        {
            // The port comes from Form2.ApiBaseUrl rather than straight from the environment, so
            // the server listens wherever the program will send its requests.
            int port = new Uri(Form2.ApiBaseUrl).Port;
            _portal = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoDir(), "stubs", "portal.py") + "\" --port " + port)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _portal.StandardOutput.ReadLine(); // "portal stand-in on ..." once it listens
            // Stderr is read asynchronously so the child process cannot block on a full error
            // pipe.
            _portal.BeginErrorReadLine();
        }

        public void Dispose()
        {
            // Kill throws if the process has already ended; such errors are swallowed so disposing
            // the fixture never fails the test class.
            try { _portal.Kill(); _portal.WaitForExit(); } catch { }
        }
    }

    /// <summary>
    /// One UI thread for all window tests, its message loop restarted after Logout's Application.Exit;
    /// each test builds the login window and its AppContext on it, as Program does.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        // Async continuations of the handlers come back through this loop (Mono's own
        // WinForms context posts to whichever thread first made a control).
        private sealed class LoopContext : SynchronizationContext
        {
            /// <summary>
            /// Post queues the callback without waiting and Send blocks until it has run. Both wrap
            /// the callback so it runs with a LoopContext installed, which makes its own awaits
            /// return to this loop too.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => Loop.BeginInvoke(Within(() => d(state)));
            public override void Send(SendOrPostCallback d, object state) => Loop.Invoke(Within(() => d(state)));
        }

        /// <summary>
        /// The context is installed inside each queued action because the loop thread does not keep
        /// LoopContext as its current context on its own.
        /// </summary>
        private static Action Within(Action a) => () =>
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext());
            a();
        };

        /// <summary>
        /// Being static, the thread and its control are created once per test run, on first use of
        /// Ui, and are shared by every window test.
        /// </summary>
        private static readonly Control Loop = StartLoop();
        public Form1 Login;

        private static Control StartLoop()
        {
            Control loop = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // With AutoInstall off, WinForms does not replace the thread's context when
                // controls are created, so continuations go through LoopContext only.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                loop = new Control();
                // Reading Handle forces the window handle to be created on this thread; Invoke and
                // BeginInvoke from other threads throw while a control has no handle.
                var discard = loop.Handle;
                // The event is set only after the handle exists, so StartLoop never returns a
                // control that cannot be invoked. Application.Run is restarted forever so the
                // thread keeps pumping after an Application.Exit.
                ready.Set();
                while (true) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // Being a background thread, the endless loop does not keep the test process alive
            // after the tests end.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return loop;
        }

        public Ui()
        {
            Do(() =>
            {
                Login = new Form1 { SkipAutoLogin = true };
                // The AppContext is built around this login form so that OpenMain can later call
                // Context.SwitchTo on it.
                Login.Context = new AppContext(Login);
            });
        }

        public T Run<T>(Func<T> f)
        {
            T result = default(T);
            // Invoke blocks until f has run on the loop thread, so result is set before it is
            // returned, and an exception thrown by f reaches the caller.
            Loop.Invoke(Within(() => result = f()));
            return result;
        }

        /// <summary>
        /// Do wraps the action as a function returning 0, so it gets Run's blocking and exception
        /// behavior.
        /// </summary>
        public void Do(Action a) => Run(() => { a(); return 0; });

        /// <summary>Runs without waiting, for a handler that opens a modal box.</summary>
        public void Post(Action a) => Loop.BeginInvoke(Within(a));

        /// <summary>
        /// Evaluates the condition on the UI thread every 50 ms and throws a TimeoutException
        /// carrying the text in what once 20 seconds have passed; for example, Until(() =&gt;
        /// main.Visible, "main window shown").
        /// </summary>
        public void Until(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!Run(condition))
            {
                if (sw.ElapsedMilliseconds > 20000) throw new TimeoutException(what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Evaluated again on every access: the first undisposed Form2 among the open forms, or
        /// null when there is none.
        /// </summary>
        public Form2 Main => Run(() => Application.OpenForms.OfType<Form2>().FirstOrDefault(f => !f.IsDisposed));

        /// <summary>The open message box, if any (on the UI thread).</summary>
        public static Form FindBox() =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && !f.IsDisposed);

        /// <summary>
        /// Waits for a refresh to finish, closing the result message box it shows (after an
        /// Application.Exit in this shared loop, Mono may end that box's modal loop by itself).
        /// </summary>
        public void WaitForRefresh(Form2 main)
        {
            // The first wait ends when either a box appears or the button is enabled again,
            // because the box may already have closed by itself; only then is any remaining box
            // closed.
            Until(() => FindBox() != null || Get<Button>(main, "btnRefresh").Enabled, "refresh");
            Do(() => FindBox()?.Close());
            Until(() => Get<Button>(main, "btnRefresh").Enabled, "refresh finished");
        }

        public void Dispose()
        {
            Do(() =>
            {
                // ToArray copies the list first, because disposing a form removes it from
                // Application.OpenForms while the loop would still be walking it.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
            });
        }

        /// <summary>
        /// Get, Set and Call find private instance members by name. A wrong name makes GetField or
        /// GetMethod return null, and the call then throws NullReferenceException.
        /// </summary>
        public static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static void Set(object o, string field, object value) =>
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        public static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }

    [Collection("SessionFiles")]
    public class WindowTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// The fixture parameter makes xUnit start the portal server once for the class, before the
        /// first test; the body only clears any saved session.
        /// </summary>
        public WindowTests(PortalFixture portal)
        {
            SessionManager.DeleteSavedSession();
        }

        private static void Login(Ui ui, string user, string password)
        {
            // Both fields are filled and the button clicked in a single UI call, so the login
            // handler has started before the test reads anything.
            ui.Do(() =>
            {
                Ui.Get<TextBox>(ui.Login, "txtUsername").Text = user;
                Ui.Get<TextBox>(ui.Login, "txtPassword").Text = password;
                Ui.Get<Button>(ui.Login, "btnLogin").PerformClick();
            });
        }

        private static string Message(Ui ui) => ui.Run(() => Ui.Get<Label>(ui.Login, "lblMessage").Text);

        private static string[] Servers(Ui ui, Form2 main) =>
            ui.Run(() => Ui.Get<ComboBox>(main, "cmbServerSelect").Items.Cast<object>().Select(i => i.ToString()).ToArray());

        /// <summary>
        /// Reads the selector's private _entries list, which can hold header rows (IsHeader) as
        /// well as server rows, and copies it on the UI thread.
        /// </summary>
        private static DarkServerSelector.ServerEntry[] Selector(Ui ui, Form2 main) => ui.Run(() =>
            Ui.Get<List<DarkServerSelector.ServerEntry>>(Ui.Get<DarkServerSelector>(main, "serverSelector"), "_entries").ToArray());

        // The account's login answer, as the portal gives it.
        internal static JObject LoginAnswer()
        {
            // Logs in to the portal directly with the demo account and blocks on Result. Tests
            // take server entries from this answer so their expectations match what the portal
            // serves.
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", "demo" }, { "password", "demo123" } });
                return JObject.Parse(client.PostAsync(Form2.ApiBaseUrl + "/app/api_login.php", form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        // Form2 as the login opens it, handed the main-form role through the context.
        internal static Form2 OpenMain(Ui ui, string vlessServers, string wireguardServers, DateTime? expiry)
        {
            Form2 main = null;
            ui.Do(() =>
            {
                // Form2 receives the server lists as JSON strings plus an expiry, as the login
                // would hand them over; SwitchTo then gives it the main-form role.
                main = new Form2("demo", "demo123", "", vlessServers, wireguardServers, expiry, "Premium 12 tháng", false);
                ui.Login.Context.SwitchTo(main);
            });
            // Visibility is polled instead of being assumed right after SwitchTo.
            ui.Until(() => main.Visible, "main window shown");
            return main;
        }

        [Fact]
        public void Login_EmptyFieldRefusedWithoutRequest_WrongPasswordShowsPortalMessage()
        {
            using (var ui = new Ui())
            {
                ui.Do(() => ui.Login.Show());
                Login(ui, "demo", "");
                Assert.Equal("Vui lòng nhập tên đăng nhập và mật khẩu.", Message(ui)); // set at once: no request made
                // The button being enabled at once shows that no request was started, since it
                // stays disabled while a login is in progress.
                Assert.True(ui.Run(() => Ui.Get<Button>(ui.Login, "btnLogin").Enabled));

                Login(ui, "demo", "wrong");
                // The button is enabled again once the portal's answer has been handled, which
                // marks the refusal as complete.
                ui.Until(() => Ui.Get<Button>(ui.Login, "btnLogin").Enabled, "refusal");
                Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Message(ui));
                Assert.Null(ui.Main);
                // A refused login must leave no saved credentials behind.
                Assert.Equal(SessionManager.LoginReason.NoSavedSession, SessionManager.Decide(false).Reason);
            }
        }

        [Fact]
        public void Login_Accepted_SavesSession_HandsOverToForm2WithTheAccountsServers()
        {
            using (var ui = new Ui())
            {
                ui.Do(() => ui.Login.Show());
                Login(ui, "demo", "demo123");
                ui.Until(() => ui.Main != null, "main window");
                Form2 main = ui.Main;
                // By the time Form2 exists, the login form has been disposed by the handover.
                Assert.True(ui.Run(() => ui.Login.IsDisposed));
                ui.Until(() => main.Visible, "main window shown");
                Assert.Equal(new[] { "Việt Nam - Hà Nội", "Việt Nam - TP.HCM" }, Servers(ui, main));

                var saved = SessionManager.Decide(false);
                Assert.True(saved.CanStartConnected);
                Assert.Equal("demo", saved.Username);
            }
        }

        [Fact]
        public void Startup_SavedSessionOpensForm2_LoggedOutShowsLoginWithReason()
        {
            SessionManager.SaveSession("demo", "demo123");
            using (var ui = new Ui())
            {
                // Do returns as soon as the async lambda reaches its first pending await, so the
                // outcome is awaited by polling with Until.
                ui.Do(async () => await ui.Login.RestoreStartupSessionAsync());
                ui.Until(() => ui.Main != null, "main window");
                Assert.True(ui.Run(() => ui.Login.IsDisposed));
                Assert.Equal(2, Servers(ui, ui.Main).Length);
            }

            // Marking the session as logged out between the two Ui instances makes the second
            // restore show the login window with its logged-out message instead of Form2.
            SessionManager.MarkLoggedOut();
            using (var ui = new Ui())
            {
                ui.Do(async () => await ui.Login.RestoreStartupSessionAsync());
                ui.Until(() => ui.Login.Visible && Ui.Get<Button>(ui.Login, "btnLogin").Enabled, "login window");
                Assert.Equal("Bạn đã đăng xuất. Vui lòng đăng nhập lại.", Message(ui));
                Assert.Null(ui.Main);
            }
        }

        [Fact]
        public void ServerTabs_ListTheirServers_ExpiredLeftOut_RefreshFetchesAgain()
        {
            // Three VLESS entries: the portal's first server, one whose expiry_date has passed,
            // and one holding a trojan link. Only the first is expected in the list.
            var vless = new JArray(LoginAnswer()["vless_servers"][0],
                new JObject { ["name"] = "Hết hạn", ["config"] = "vless://u@10.0.0.9:443", ["expiry_date"] = "2020-01-01 00:00:00" },
                new JObject { ["name"] = "Không phải VLESS", ["config"] = "trojan://u@10.0.0.8:443" });
            using (var ui = new Ui())
            {
                Form2 main = OpenMain(ui, vless.ToString(), "[]", new DateTime(2099, 12, 31));
                Assert.Equal(new[] { "Việt Nam - Hà Nội" }, Servers(ui, main));

                // Index 1 of the toggle is expected to select WireGuard. No WireGuard list was
                // given, so the selector shows a single placeholder entry.
                ui.Do(() => Ui.Get<SegmentedToggle>(main, "protocolToggle").SelectedIndex = 1);
                Assert.True(ui.Run(() => Ui.Get<RadioButton>(main, "rdoWireguard").Checked));
                Assert.Empty(Servers(ui, main));
                Assert.Equal("Không có máy chủ", Selector(ui, main).Single().Name);

                // A refresh fetches both lists again from the portal. It supplies the WireGuard
                // server and also replaces the VLESS list, so switching back then shows both
                // portal servers.
                ui.Do(() => Ui.Get<Button>(main, "btnRefresh").PerformClick());
                ui.WaitForRefresh(main);
                Assert.Equal(new[] { "WG Việt Nam 1" }, Servers(ui, main));
                Assert.Contains("Premium 12 tháng", Selector(ui, main).Single(e => !e.IsHeader).SubText);

                ui.Do(() => Ui.Get<SegmentedToggle>(main, "protocolToggle").SelectedIndex = 0);
                Assert.Equal(new[] { "Việt Nam - Hà Nội", "Việt Nam - TP.HCM" }, Servers(ui, main));
                string sub = Selector(ui, main).First(e => !e.IsHeader).SubText;
                // The sub-text begins with the server's host from its config; the portal serves
                // loopback hosts.
                Assert.StartsWith("127.0.0.1", sub);
                Assert.Contains("Premium 12 tháng", sub);
                Assert.Contains("ngày: ", sub);
            }
        }

        [Fact]
        public void ServerSelector_PickingOneOfTwoSameNamedServers_SelectsThatOne()
        {
            // Both entries share a name and differ only in their host, so looking an entry up by
            // name alone could pick the wrong one.
            var vless = new JArray(
                new JObject { ["name"] = "Cùng tên", ["config"] = "vless://u@10.0.0.1:443" },
                new JObject { ["name"] = "Cùng tên", ["config"] = "vless://u@10.0.0.2:443" });
            using (var ui = new Ui())
            {
                Form2 main = OpenMain(ui, vless.ToString(), "[]", new DateTime(2099, 12, 31));
                ComboBox combo = ui.Run(() => Ui.Get<ComboBox>(main, "cmbServerSelect"));
                DarkServerSelector selector = ui.Run(() => Ui.Get<DarkServerSelector>(main, "serverSelector"));
                // Selector index 2 maps to combo index 1 (and 1 to 0), so the selector has one row
                // ahead of the server rows.
                ui.Do(() => selector.SelectByIndex(2));
                Assert.Equal(1, ui.Run(() => combo.SelectedIndex));
                ui.Do(() => selector.SelectByIndex(1));
                ui.Do(() => Ui.Call(main, "PopulateServerDropdown")); // as a refresh or a tab switch fills it again
                // The choice made just before refilling, combo index 0, must still be selected
                // after the list is filled again.
                Assert.Equal(0, ui.Run(() => combo.SelectedIndex));
            }
        }

        [Fact]
        public void LanguageButton_CyclesViEnZh_AndTheTextsFollow()
        {
            using (var ui = new Ui())
            {
                Form2 main = OpenMain(ui, "[]", "[]", new DateTime(2099, 12, 31));
                Button language = ui.Run(() => Ui.Get<Button>(main, "btnLanguage"));
                Button logout = ui.Run(() => Ui.Get<Button>(main, "btnLogout"));
                // Each click moves one step: EN, then ZH, then back to VI, and the logout text
                // must follow every time. Since the first click gives EN, the form opens in VI.
                foreach (var expected in new[] { new[] { "EN", "Logout" }, new[] { "ZH", "登出" }, new[] { "VI", "Đăng xuất" } })
                {
                    ui.Do(() => language.PerformClick());
                    Assert.Equal(expected, ui.Run(() => new[] { language.Text, logout.Text }));
                }
            }
        }

        [Fact]
        public void Logout_ClearsSessionAndHibernateState_AndCloses()
        {
            SessionManager.SaveSession("demo", "demo123");
            using (var ui = new Ui())
            {
                Form2 main = OpenMain(ui, "[]", "[]", new DateTime(2099, 12, 31));
                // The hibernate state is keyed by the form's hashed user name. The form's own
                // private method builds the key so it matches what Logout clears.
                string userKey = ui.Run(() => (string)Ui.Call(main, "GetHashedUsername", "demo"));
                StateManager.SaveHibernateResumeState(new HibernateResumeState { WasConnected = true }, userKey);

                ui.Do(() => Ui.Get<Button>(main, "btnLogout").PerformClick());
                // Either outcome counts as the window being closed.
                ui.Until(() => main.IsDisposed || !main.Visible, "main window closed");
                Assert.Equal(SessionManager.LoginReason.LoggedOut, SessionManager.Decide(false).Reason);
                Assert.Null(StateManager.LoadHibernateResumeState(userKey));
            }
        }

        [Fact]
        public void Rules_VlessLinkParsing_ExpiryDisplay()
        {
            using (var ui = new Ui())
            {
                // The expiry is three days and one hour ahead, so the whole-day count stays at 3
                // even as time passes during the test, instead of dropping to 2.
                Form2 main = OpenMain(ui, "[]", "[]", DateTime.Now.AddDays(3).AddHours(1));
                // The parsed value's type is private to the form, so p reads its properties by
                // reflection.
                object parsed = ui.Run(() => Ui.Call(main, "ParseSingleVlessUrl", (string)LoginAnswer()["vless_servers"][1]["config"]));
                Func<string, object> p = name => parsed.GetType().GetProperty(name).GetValue(parsed);
                Assert.Equal(new object[] { "6f1c2a7e-3b7d-4c1e-9a55-2d8e4b1f0a11", "127.0.0.1", 18444, "ws", "demo", new DateTime(2099, 12, 31, 23, 59, 59) },
                    new[] { p("UUID"), p("Server"), p("Port"), p("Type"), p("Username"), p("ExpireDate") });
                // A link with no '@' separating user from host yields null.
                Assert.Null(ui.Run(() => Ui.Call(main, "ParseSingleVlessUrl", "vless://no-host-part")));
                // Only the first '=' splits a query pair, so pbk=key= gives the value key=.
                parsed = ui.Run(() => Ui.Call(main, "ParseSingleVlessUrl", "vless://u@10.0.0.1:443?pbk=key="));
                Assert.Equal("key=", p("PublicKey")); // a value holding '='

                Label expiry = ui.Run(() => Ui.Get<Label>(main, "lblExpiryValue"));
                ui.Do(() => Ui.Call(main, "UpdateExpiryDisplay"));
                Assert.Equal("Gói Premium 12 tháng  •  3 ngày", ui.Run(() => expiry.Text));
                // Moving apiExpiryDate one minute into the past replaces the day count with the
                // expired wording.
                ui.Do(() => { Ui.Set(main, "apiExpiryDate", (DateTime?)DateTime.Now.AddMinutes(-1)); Ui.Call(main, "UpdateExpiryDisplay"); });
                Assert.Equal("Gói Premium 12 tháng  •  HẾT HẠN", ui.Run(() => expiry.Text));
            }
        }
    }
}
