/*
 * Tests stored settings and system helpers against the current user's registry and AppData. The
 * cases cover AutoStartManager toggles and its Run value, and StateManager's connection,
 * last-session and resume files. They also cover ProxyManager's system proxy settings,
 * CoreProcessCleaner's kill count, and small lookups in AppInfo and TunnelAdapter. Where a test
 * depends on a starting value, it sets or clears that value at its own start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace VPNClient.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void Toggles_ReadOffUntilSet_AndPersistEachOnItsOwn()
        {
            // Deleting the whole VPNClient key, with no error if it is missing, makes every toggle
            // read as its default, off.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\VPNClient", false);
            Assert.False(AutoStartManager.IsKillSwitchEnabled());
            Assert.False(AutoStartManager.HasAskedAutoStart());

            AutoStartManager.SetKillSwitchEnabled(true);
            AutoStartManager.SetAskedAutoStart();
            // AutoConnect is set on and then off to show the last write wins. The kill switch
            // stays on, and DNS protection, never written, stays off.
            AutoStartManager.SetAutoConnect(true);
            AutoStartManager.SetAutoConnect(false);

            Assert.True(AutoStartManager.IsKillSwitchEnabled());
            Assert.True(AutoStartManager.HasAskedAutoStart());
            Assert.False(AutoStartManager.IsAutoConnectEnabled());
            Assert.False(AutoStartManager.IsDnsLeakProtectionEnabled());
        }

        [Fact]
        public void AutoStart_WritesRunValueWithMinimizedSwitch_AndRemovesIt()
        {
            Assert.True(AutoStartManager.EnableAutoStart());
            Assert.True(AutoStartManager.IsAutoStartEnabled());
            // The Run value must end with the closing quote of the program path followed by
            // --minimized.
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("\" --minimized", (string)run.GetValue("VPNClient"));

            Assert.True(AutoStartManager.DisableAutoStart());
            Assert.False(AutoStartManager.IsAutoStartEnabled());
        }

        [Fact]
        public void ConnectionState_RoundTripsAndClears_CorruptFileLoadsAsNull()
        {
            StateManager.ClearState();
            Assert.Null(StateManager.LoadState());

            StateManager.SaveState(new ConnectionState { IsConnected = true, ServerAddress = "10.0.0.1", ServerPort = 443, ProxyEnabled = true });
            var s = StateManager.LoadState();
            Assert.True(s.IsConnected && s.ProxyEnabled);
            Assert.Equal("10.0.0.1:443", s.ServerAddress + ":" + s.ServerPort);

            StateManager.ClearState();
            Assert.Null(StateManager.LoadState());

            // Writes broken JSON straight into the state file. LoadState must return null rather
            // than throw, and ClearState removes the file again.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNClient", "connection_state.json");
            File.WriteAllText(path, "{ not json");
            Assert.Null(StateManager.LoadState());
            StateManager.ClearState();
        }

        [Fact]
        public void KeyedStates_AreKeptPerKey_AndCleared()
        {
            // k2 is cleared first so that its null load below cannot depend on earlier runs.
            StateManager.ClearLastSession("k2");
            StateManager.SaveLastSession("k1", new LastSessionState { Protocol = "wireguard", ServerName = "SG 1" });
            Assert.Equal("SG 1", StateManager.LoadLastSession("k1").ServerName);
            Assert.Null(StateManager.LoadLastSession("k2"));
            StateManager.ClearLastSession("k1");
            Assert.Null(StateManager.LoadLastSession("k1"));

            // The resume state takes a key as its second argument and is kept per key, like the
            // last-session files.
            StateManager.SaveHibernateResumeState(new HibernateResumeState { WasConnected = true, SuspendMode = "Sleep" }, "a1b2");
            Assert.Equal("Sleep", StateManager.LoadHibernateResumeState("a1b2").SuspendMode);
            StateManager.ClearHibernateResumeState("a1b2");
            Assert.Null(StateManager.LoadHibernateResumeState("a1b2"));
        }

        [Fact]
        public void Proxy_EnableSetsServerAndBypass_DisableKeepsServer_ForceClearRemovesIt()
        {
            Assert.True(ProxyManager.EnableProxy("127.0.0.1:10809"));
            var st = ProxyManager.GetProxyStatus();
            Assert.True(st.IsEnabled);
            Assert.Equal("127.0.0.1:10809", st.ProxyServer);
            // The bypass list includes <local>, so local host names skip the proxy.
            Assert.Contains("<local>", st.ProxyOverride);

            // DisableProxy only switches the proxy off and keeps ProxyServer. ForceClearProxy also
            // removes the server, so GetCurrentProxyServer then returns null.
            Assert.True(ProxyManager.DisableProxy());
            Assert.False(ProxyManager.IsProxyEnabled());
            Assert.Equal("127.0.0.1:10809", ProxyManager.GetCurrentProxyServer());

            ProxyManager.EnableProxy("127.0.0.1:10809");
            Assert.True(ProxyManager.ForceClearProxy());
            Assert.False(ProxyManager.IsProxyEnabled());
            Assert.Null(ProxyManager.GetCurrentProxyServer());
        }

        [Fact]
        public void CoreProcessCleaner_KillsRegisteredProcess_AndCountsIt()
        {
            // Starts a 30-second sleep process and registers it. KillAll must count it plus any
            // sing-box processes already running, for example 1 + 2 = 3 with two leftover cores. A
            // second call then finds nothing.
            var p = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            CoreProcessCleaner.RegisterOwnedProcess(p);
            Assert.True(CoreProcessCleaner.IsAnyRunning());

            int leftoverCores = Process.GetProcessesByName("sing-box").Length;
            Assert.Equal(1 + leftoverCores, CoreProcessCleaner.KillAll("test"));
            Assert.True(p.HasExited);
            Assert.Equal(0, CoreProcessCleaner.KillAll("test again"));
        }

        [Fact]
        public void LanguageCode_AndOwnAdapter()
        {
            // For en, zh and vi the code comes back in upper case. IsOwn accepts the app's adapter
            // name and rejects Ethernet.
            Assert.Equal("EN", AppInfo.LanguageCode("en"));
            Assert.Equal("ZH", AppInfo.LanguageCode("zh"));
            Assert.Equal("VI", AppInfo.LanguageCode("vi"));
            Assert.True(TunnelAdapter.IsOwn("VPN Viet Nam"));
            Assert.False(TunnelAdapter.IsOwn("Ethernet"));
        }
    }
}
