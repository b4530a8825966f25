/*
 * Drives whole connections through Form2. Each test opens the main window with server lists taken
 * from WindowTests.LoginAnswer and presses the power button through Connect. It then checks the
 * core process, the system proxy, the WireGuard service, the firewall and DNS, and tears down
 * through Disconnect or NetworkCleanup. The constructor resets saved session, state and settings
 * before each test, and Dispose runs the full cleanup after it, so a test that fails while
 * connected leaves nothing running. Command lines logged to StandInLog show which external tools
 * ran. Membership in the SessionFiles collection keeps these tests from running in parallel with
 * others in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VPNClient.Tests
{
    /// <summary>
    /// The connection jobs through Form2's power button, with the stand-ins: the sing-box core and
    /// wireguard.exe beside the tests (the csproj lays them), netsh, sc.exe, route... on the PATH.
    /// </summary>
    [Collection("SessionFiles")]
    public class ConnectionTests : IClassFixture<PortalFixture>, IDisposable
    {
        /// <summary>
        /// Log kept in the roaming AppData VPNClient folder. The constructor deletes it, so each
        /// test reads only the lines appended during its own run.
        /// </summary>
        private static readonly string StandInLog =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNClient", "stand-ins.log");
        /// <summary>
        /// Config path the core is started with. VlessPort parses this file to see which server the
        /// app wrote.
        /// </summary>
        private static readonly string CoreConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "singbox", "config.json");
        private static readonly DateTime Expiry = new DateTime(2099, 12, 31);

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one. It
        /// clears the saved session, state and last_session_* files, and sets the asked-autostart
        /// flag. It also turns off TUN, game mode, the kill switch and DNS protection, and a test
        /// that needs one of these turns it on itself.
        /// </summary>
        public ConnectionTests(PortalFixture portal)
        {
            SessionManager.DeleteSavedSession();
            StateManager.ClearState();
            // Directory.CreateDirectory returns the folder whether or not it already exists, so
            // GetFiles never meets a missing directory on a fresh profile.
            foreach (string last in Directory.GetFiles(Directory.CreateDirectory(Path.GetDirectoryName(StandInLog)).FullName, "last_session_*"))
                File.Delete(last);
            AutoStartManager.SetAskedAutoStart();
            AutoStartManager.SetTunModeEnabled(false);
            AutoStartManager.SetGameModeEnabled(false);
            AutoStartManager.SetKillSwitchEnabled(false);
            AutoStartManager.SetDnsLeakProtectionEnabled(false);
            File.Delete(StandInLog);
        }

        // A test may end connected: its window is gone by now, the core, proxy, kill switch and DNS go too.
        public void Dispose() => NetworkCleanup.PerformFullCleanup();

        /// <summary>
        /// Picks one list, such as vless_servers, out of the login answer and returns it as JSON
        /// text, the form OpenMain takes.
        /// </summary>
        private static string Servers(string list) => WindowTests.LoginAnswer()[list].ToString();

        private static string Text(Ui ui, Form2 main, string label) => ui.Run(() => Ui.Get<Label>(main, label).Text);

        /// <summary>
        /// The coreProcess of the form's SingBoxManager. A rebuild replaces it, which the
        /// auto-reconnect test relies on.
        /// </summary>
        private static Process Core(Form2 main) => Ui.Get<Process>(Ui.Get<SingBoxManager>(main, "SingBoxManager"), "coreProcess");

        /// <summary>
        /// Presses the power button, then waits for isConnected or for Ui.FindBox to be non-null. A
        /// box raised instead of a connection therefore ends the wait early, and the status label
        /// check then reports the failure.
        /// </summary>
        private static void Connect(Ui ui, Form2 main)
        {
            ui.Do(() => Ui.Call(main, "PowerButton_Clicked", null, EventArgs.Empty));
            ui.Until(() => Ui.Get<bool>(main, "isConnected") || Ui.FindBox() != null, "connect");
            Assert.Equal("Đã kết nối", Text(ui, main, "lblStatusValue"));
        }

        /// <summary>
        /// Ampersands are stripped before comparing because a WinForms button text such as
        /// "&amp;Yes" carries a mnemonic marker.
        /// </summary>
        private static void AnswerYes(Ui ui) =>
            ui.Do(() => Ui.FindBox().Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());

        // The power button again, its confirmation answered Yes.
        private static void Disconnect(Ui ui, Form2 main)
        {
            ui.Post(() => Ui.Call(main, "PowerButton_Clicked", null, EventArgs.Empty));
            ui.Until(() => Ui.FindBox() != null, "confirmation");
            AnswerYes(ui);
            ui.Until(() => Ui.Get<Label>(main, "lblStatusValue").Text == "Chưa kết nối", "disconnected");
        }

        /// <summary>
        /// Reads server_port from the first vless outbound in the core's config, which reveals the
        /// server the app chose. That is 18443 for the default list and 18444 in the game-mode
        /// test.
        /// </summary>
        private static int VlessPort() =>
            (int)JObject.Parse(File.ReadAllText(CoreConfig))["outbounds"].First(o => (string)o["type"] == "vless")["server_port"];

        [Fact]
        public void Vless_PowerStartsTheCoreOnItsConfig_SetsTheProxy_AgainUndoesBoth()
        {
            // The old config is deleted first, so the file checked below must have been written by
            // this connection.
            File.Delete(CoreConfig);
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, Servers("vless_servers"), "[]", Expiry);
                Connect(ui, main);
                Process core = Core(main);
                Assert.False(core.HasExited);
                // The core is started with only run -c and the quoted config path.
                Assert.Equal("run -c \"" + CoreConfig + "\"", core.StartInfo.Arguments);
                Assert.Equal(18443, VlessPort());
                var proxy = ProxyManager.GetProxyStatus();
                Assert.True(proxy.IsEnabled);
                Assert.Equal("127.0.0.1:10809", proxy.ProxyServer);

                Disconnect(ui, main);
                Assert.False(ProxyManager.IsProxyEnabled());
                // core was captured before disconnecting, so this shows that process ended, not
                // merely that the field was cleared.
                Assert.True(core.HasExited);
            }
        }

        [Fact]
        public void WireGuard_PowerInstallsTheRunningTunnelService_AgainRemovesIt()
        {
            // Runs sc.exe query on the tunnel service and returns its output. Standard output is
            // read to the end before WaitForExit, so a full pipe cannot stall the child process.
            Func<string> query = () =>
            {
                var sc = Process.Start(new ProcessStartInfo("sc.exe", "query \"WireGuardTunnel$wg0\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                return output;
            };
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, "[]", Servers("wireguard_servers"), Expiry);
                // Switches the protocol toggle to index 1 before connecting, for this WireGuard
                // case.
                ui.Do(() => Ui.Get<SegmentedToggle>(main, "protocolToggle").SelectedIndex = 1);
                var wireGuard = Ui.Get<WireGuardManager>(main, "wireGuardManager");
                bool? connectedInEvent = null;
                // Records IsConnected at the moment the up event fires. The assertion below
                // requires it to be true already inside the handler, so code reacting to the event
                // sees the new state.
                wireGuard.OnConnectionStatusChanged += (s, up) => { if (up) connectedInEvent = wireGuard.IsConnected; };
                Connect(ui, main);
                Assert.Contains("RUNNING", query());
                Assert.True(connectedInEvent);

                Disconnect(ui, main);
                // After disconnecting, the query output must carry 1060 where it carried RUNNING
                // before.
                Assert.Contains("1060", query());
                // No VLESS server was set up: the route cleanup leaves this machine's own address alone.
                string log = File.ReadAllText(StandInLog);
                // Dns.GetHostAddresses with an empty name lists this machine's own addresses. The
                // trailing \n makes each check match a whole logged line, not a prefix of a longer
                // address.
                foreach (IPAddress own in Dns.GetHostAddresses(""))
                    Assert.DoesNotContain("route delete " + own + "\n", log);
            }
        }

        [Fact]
        public void GameMode_MeasuresTheVlessNodes_AndConnectsThroughTheBest()
        {
            AutoStartManager.SetGameModeEnabled(true);
            // The first node is built here with a loopback address, and the second is copied from
            // the login answer. The assertions require the second to be selected and its port
            // written into the config.
            var vless = new JArray(
                new JObject { ["name"] = "Máy chủ tắt", ["config"] = "vless://6f1c2a7e-3b7d-4c1e-9a55-2d8e4b1f0a11@127.0.0.1:9?type=tcp&encryption=none&security=none" },
                WindowTests.LoginAnswer()["vless_servers"][1]);
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, vless.ToString(), "[]", Expiry);
                Connect(ui, main);
                Assert.Equal("Việt Nam - TP.HCM", ui.Run(() => Ui.Get<ComboBox>(main, "cmbServerSelect").SelectedItem.ToString()));
                Assert.Equal(18444, VlessPort());
                // Only the prefixes are fixed; the rest of each label depends on the measurement.
                Assert.StartsWith("Việt Nam - TP.HCM  (", Text(ui, main, "lblGameNode"));
                Assert.StartsWith("0%", Text(ui, main, "lblGameLoss"));
            }
        }

        [Fact]
        public void Tun_WithoutWintun_FallsBackToTheSystemProxy_TheModeLineSaysSo()
        {
            // No wintun.dll is placed beside the core in this test, so the TUN setting must end in
            // the system proxy with the mode label saying so.
            AutoStartManager.SetTunModeEnabled(true);
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, Servers("vless_servers"), "[]", Expiry);
                Connect(ui, main);
                Assert.True(ProxyManager.IsProxyEnabled());
                Assert.Equal("⚙ Chế độ System Proxy (TUN không khả dụng, đã tự chuyển)", Text(ui, main, "lblConnectionMode"));
            }
        }

        [Fact]
        public void Tun_AdapterDoesNotComeUp_TheProxyFallbackIsNoTunnelDrop()
        {
            // Wintun present (and, as root, administrator rights): TUN is tried, the stand-in core makes no adapter.
            string wintun = Path.Combine(Path.GetDirectoryName(CoreConfig), "wintun.dll");
            // An empty file is enough for wintun to count as present. The finally block removes it
            // so that later tests see no wintun.
            File.WriteAllText(wintun, "");
            AutoStartManager.SetTunModeEnabled(true);
            try
            {
                using (var ui = new Ui())
                {
                    Form2 main = WindowTests.OpenMain(ui, Servers("vless_servers"), "[]", Expiry);
                    int drops = 0;
                    // Counts OnTunnelDropped during the connect; falling back from TUN to the
                    // proxy must not count as a drop.
                    Ui.Get<SingBoxManager>(main, "SingBoxManager").OnTunnelDropped += (s, e) => drops++;
                    Connect(ui, main);
                    Assert.Equal(0, drops);
                    Assert.False(Core(main).HasExited);
                    Assert.True(ProxyManager.IsProxyEnabled());
                }
            }
            finally { File.Delete(wintun); }
        }

        [Fact]
        public void KillSwitchAndDns_AppliedWhileConnected_ExitCleanupUndoesEverything()
        {
            AutoStartManager.SetKillSwitchEnabled(true);
            AutoStartManager.SetDnsLeakProtectionEnabled(true);
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, Servers("vless_servers"), "[]", Expiry);
                Connect(ui, main);
                Process core = Core(main);
                // With both settings on before Connect, connecting arms the kill switch and sets
                // DNS servers. The logged netsh lines show which commands ran.
                Assert.Equal(KillSwitchState.Armed, KillSwitch.State);
                Assert.True(DnsLeakProtection.IsActive);
                string log = File.ReadAllText(StandInLog);
                Assert.Contains("netsh advfirewall firewall add rule \"name=VPN Viet Nam Kill Switch\"", log);
                Assert.Contains("netsh interface ipv4 set dnsservers", log);

                // Called directly while still connected, without Disconnect, so the checks cover
                // cleanup from a live connection.
                NetworkCleanup.PerformFullCleanup();
                Assert.False(ProxyManager.IsProxyEnabled());
                Assert.True(core.HasExited);
                Assert.Equal(KillSwitchState.Off, KillSwitch.State);
                Assert.False(DnsLeakProtection.IsActive);
            }
        }

        [Fact]
        public void AutoReconnect_CoreKilledWhileConnected_TheTunnelIsRebuilt()
        {
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, Servers("vless_servers"), "[]", Expiry);
                Connect(ui, main);
                Process dropped = Core(main);
                // Killing the core from outside simulates a drop. The wait needs a different
                // process in coreProcess, isConnected still true and the proxy on again. While
                // coreProcess is null, the ?? makes it compare as the dropped process, so the wait
                // goes on.
                dropped.Kill();
                ui.Until(() => (Core(main) ?? dropped) != dropped && Ui.Get<bool>(main, "isConnected") && ProxyManager.IsProxyEnabled(), "tunnel rebuilt");
            }
        }

        [Fact]
        public void Update_NewerVersionInTheManifest_Form2OffersIt_YesStartsTheDownloadedInstaller()
        {
            using (var ui = new Ui())
            {
                Form2 main = WindowTests.OpenMain(ui, "[]", "[]", Expiry);
                // A download that is not on the manifest's own server is not run (checked at the end).
                UpdateChecker.DownloadAndInstall(new UpdateCheckResult
                    { LatestVersion = "4.3.1", DownloadUrl = "http://localhost:" + new Uri(Form2.ApiBaseUrl).Port + "/download/VPNClient-Setup-4.3.0.exe" });
                // The update timer's callback, on a worker thread as the timer runs it.
                Task.Run(() => typeof(UpdateChecker).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null }));
                ui.Until(() => Ui.FindBox() != null, "update offer");
                Assert.Equal("Update available", ui.Run(() => Ui.FindBox().Text));
                Assert.Contains("VPN VIET NAM 4.3.0 is available", ui.Run(() => Ui.Get<string>(Ui.FindBox(), "msgbox_text")));
                AnswerYes(ui);
                // The portal serves the installer stand-in; run from %TEMP%, it logs itself.
                ui.Until(() => File.Exists(StandInLog) && File.ReadAllText(StandInLog).Contains("VPNClient-Setup-4.3.0.exe (installer stand-in)"), "installer started");
                Assert.DoesNotContain("VPNClient-Setup-4.3.1.exe", File.ReadAllText(StandInLog));

                // A download the portal does not have: the failure is shown, not dropped.
                ui.Post(() => Ui.Call(main, "HandleUpdateAvailable", new UpdateCheckResult { LatestVersion = "4.3.2", DownloadUrl = Form2.ApiBaseUrl + "/download/missing.exe" }));
                ui.Until(() => Ui.FindBox() != null, "update offer");
                AnswerYes(ui);
                ui.Until(() => Ui.FindBox()?.Text == "Update failed", "update failure shown");
                ui.Do(() => Ui.FindBox().Close());
            }
        }
    }
}
