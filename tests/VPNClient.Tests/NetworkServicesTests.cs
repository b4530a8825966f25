/*
 * Tests network helpers by shaping their surroundings. The app folder's files drive
 * DriverManager's wintun check, and a PATH without netsh serves KillSwitch and DnsLeakProtection.
 * A shell script named schtasks serves the boot cleanup task, and a loopback UDP responder serves
 * SingBoxManager's DNS lookup. WithPath swaps PATH for one body and restores it in finally, so
 * later tests get the original value even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace VPNClient.Tests
{
    public class NetworkServicesTests
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void RunAllChecks_WintunMissingBlocks_AShippedCopyIsRestored()
        {
            string core = Path.Combine(BaseDir, "singbox");
            string shipped = Path.Combine(BaseDir, "xray", "wintun.dll");
            Directory.CreateDirectory(core);
            Directory.CreateDirectory(Path.GetDirectoryName(shipped));
            string exe = Path.Combine(core, "sing-box.exe");
            // ownExe records whether this test created sing-box.exe, so finally deletes it only in
            // that case and a file already there is kept.
            bool ownExe = !File.Exists(exe);
            if (ownExe) File.WriteAllText(exe, "core");
            // Both wintun copies are removed first, so the check must start out blocking with
            // nothing to install from.
            File.Delete(Path.Combine(core, "wintun.dll"));
            File.Delete(shipped);
            try
            {
                Assert.Equal(Path.GetFullPath(core), DriverManager.CoreDirectory);
                DriverCheck wintun = DriverManager.RunAllChecks(null).Checks.Single(c => c.Id == "wintun");
                Assert.True(wintun.IsBlocking);
                Assert.False(wintun.CanAutoInstall);

                // A file at xray\wintun.dll makes the check auto-installable. EnsureDriverReady
                // then restores it to the core folder, after which the check stops blocking.
                File.WriteAllText(shipped, "MZ");
                Assert.True(DriverManager.RunAllChecks(null).Checks.Single(c => c.Id == "wintun").CanAutoInstall);
                Assert.True(DriverManager.EnsureDriverReady(null, null));
                Assert.False(DriverManager.RunAllChecks(null).Checks.Single(c => c.Id == "wintun").IsBlocking);
            }
            finally
            {
                File.Delete(shipped);
                File.Delete(Path.Combine(core, "wintun.dll"));
                if (ownExe) File.Delete(exe);
            }
        }

        [Fact]
        public void KillSwitchAndDns_ReportFailure_WhenNetshCannotRun()
        {
            // A fresh empty directory as the whole PATH means netsh cannot be found. Each call
            // must therefore return false, and IsBlocking and IsActive must stay false.
            string empty = Path.Combine(Path.GetTempPath(), "hS2-nopath-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            WithPath(empty, () =>
            {
                Assert.False(KillSwitch.Arm());
                Assert.False(KillSwitch.Trigger(new[] { "203.0.113.5" }));
                Assert.False(KillSwitch.IsBlocking);
                Assert.False(DnsLeakProtection.Enable(new[] { "1.1.1.1", "8.8.8.8" }, "eth0"));
                Assert.False(DnsLeakProtection.IsActive);
                Assert.False(DnsLeakProtection.FlushResolverCache());
            });
            Directory.Delete(empty, true);
        }

        [Fact]
        public void BootCleanupTask_IsInstalledThroughSchtasks()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hS2-schtasks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "schtasks");
            // On /Create the script appends its arguments to schtasks.log beside itself. On /Query
            // it succeeds only if its third argument is already in that log, so the query fails
            // before the install and succeeds after it.
            File.WriteAllText(script, "#!/bin/sh\ncase \"$1\" in\n/Create) echo \"$*\" >> \"$0.log\" ;;\n"
                + "/Query) grep -qF -- \"$3\" \"$0.log\" 2>/dev/null ;;\nesac\n");
            // The executable bit lets the script be started by name from PATH.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            // The script's folder goes first in PATH, so it is found before any other schtasks.
            WithPath(dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), () =>
            {
                Assert.False(NetworkCleanup.IsBootCleanupTaskInstalled());
                Assert.True(NetworkCleanup.InstallBootCleanupTask());
                Assert.True(NetworkCleanup.IsBootCleanupTaskInstalled());
            });
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ProbeHostLookup_ReadsTheARecordThatFollowsTheQuestion()
        {
            // A resolver on a loopback address answering the query as DNS servers do: the question, then one A record.
            using (var resolver = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.77"), 53)))
            {
                // Serves one query on a pool thread. The reply is built from the received bytes,
                // so its ID and question match the query. The patched header and the appended
                // record make it the answer QueryDnsA must parse.
                Task.Run(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var reply = new List<byte>(resolver.Receive(ref from));
                    reply[2] = 0x81; reply[3] = 0x80; reply[7] = 1;
                    reply.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 198, 51, 100, 7 });
                    resolver.Send(reply.ToArray(), reply.Count, from);
                });
                // QueryDnsA is private static and is reached by reflection with the host name, the
                // resolver address and the 3000 timeout argument. Only the one address in the
                // record may come back.
                var found = (IEnumerable<string>)typeof(SingBoxManager).GetMethod("QueryDnsA", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "probe.example", "127.0.0.77", 3000 });
                Assert.Equal(new[] { "198.51.100.7" }, found);
            }
        }

        private static void WithPath(string path, Action body)
        {
            string saved = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", path);
            try { body(); }
            finally { Environment.SetEnvironmentVariable("PATH", saved); }
        }
    }
}
