/*
 * Runs one sing-box core process that carries a VLESS connection, either behind the Windows system
 * proxy or through a TUN adapter whose IPv4 and IPv6 routes are installed by hand. Connect waits
 * for the startup cleanup, resolves the server, picks a mode and writes config.json into the core
 * directory. It then starts the core and checks that it stays up. In TUN mode it runs
 * SetupTunRouting on a pool thread and waits on _tunRoutingDone, then validates connectivity,
 * retrying without the Vision flow or falling back to proxy mode. Disconnect increments
 * _routingGeneration first so any routing task still running gives up, then clears the proxy,
 * kills cores and deletes routes. Route state is read through GetIpForwardTable and changed by
 * launching route.exe and netsh.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VPNClient
{
    /// <summary>
    /// Members are reached from three kinds of thread: the caller of Connect and Disconnect, pool
    /// threads started with Task.Run for startup cleanup and routing, and the threads that raise
    /// Process events. The volatile flags below are how these coordinate, and Log can raise OnLog
    /// from any of them.
    /// </summary>
    public class SingBoxManager
    {
        /// <summary>
        /// When true, OnApplicationExit returns before touching anything, so the core process,
        /// routes and system proxy outlive the app. ResetBackgroundServices sets it back to false
        /// before it disconnects.
        /// </summary>
        public bool PreserveConnectionOnExit { get; set; } = false;

        /// <summary>
        /// Receives every line passed to Log, already prefixed with the time, on whatever thread
        /// produced it, including core output threads and routing tasks.
        /// </summary>
        public event EventHandler<string> OnLog;
        /// <summary>
        /// Raised with true at the end of a successful Connect and by TryAttachExistingCore, and
        /// with false at the end of Disconnect and ResetBackgroundServices, so a reset can deliver
        /// two false notifications.
        /// </summary>
        public event EventHandler<bool> OnConnectionStatusChanged;
        /// <summary>
        /// Raised only from the core's Exited handler, and only when the exit is neither a
        /// deliberate restart nor part of a Connect still in progress. Disconnect runs right after
        /// it.
        /// </summary>
        public event EventHandler OnTunnelDropped;

        /// <summary>
        /// Filled by RecordCoreError from the core's stderr lines. It is cleared at the start of
        /// each Connect and before a flow-less retry, so it only describes the current attempt.
        /// </summary>
        public string LastCoreError { get; private set; }

        /// <summary>
        /// Set by DiagnoseTunFailure to a user-facing message, or to a short "The TUN mode failed"
        /// text when the diagnostics themselves throw; reset to null at the start of each Connect.
        /// </summary>
        public string LastTunFailureReason { get; private set; }

        /// <summary>
        /// Results of the last TunDiagnostics run; null after Connect starts until
        /// DiagnoseTunFailure succeeds.
        /// </summary>
        public List<TunDiagnostic> LastTunDiagnostics { get; private set; }

        /// <summary>
        /// True when TUN was requested but Wintun or admin rights were missing, or when
        /// FallbackToProxyMode got the core running in proxy mode. While it is true, Connect's
        /// proxy branch skips its own proxy probe.
        /// </summary>
        public bool UsedTunFallback { get; private set; }

        /// <summary>
        /// Tun is set just before the routes are configured, SystemProxy in the proxy branch and
        /// after a fallback, and None in Disconnect. TryAttachExistingCore leaves it unchanged.
        /// </summary>
        public ConnectionMode ActiveMode { get; private set; }

        /// <summary>
        /// Refreshed by DetectMachineKind on each Connect; every kind other than Physical counts as
        /// virtual and lengthens the routing wait.
        /// </summary>
        public bool IsVirtualMachine { get; private set; }

        public MachineKind MachineKind { get; private set; }

        /// <summary>
        /// How long Connect and RetryWithoutFlow wait on _tunRoutingDone: 15000 ms on a virtual
        /// machine, 8000 ms otherwise.
        /// </summary>
        private int TunRoutingTimeoutMs => IsVirtualMachine ? 15000 : 8000;

        /// <summary>
        /// Classifies the machine for the routing timeout. If detection throws, it falls back to
        /// Physical, which gives the shorter 8 s wait.
        /// </summary>
        private void DetectMachineKind()
        {
            try
            {
                // Vendor and model are used only in the log line; "?" stands in for a null value.
                MachineKind kind = DriverManager.DetectMachineKind(out string vendor, out string model);
                MachineKind = kind;
                IsVirtualMachine = kind != MachineKind.Physical;
                Log("🖥️ The machine is " + DriverManager.DescribeMachineKind(kind)
                    + " (" + (vendor ?? "?") + " / " + (model ?? "?") + ").");
            }
            catch (Exception ex)
            {
                Log("⚠️ The machine type could not be detected: " + ex.Message + ". Assuming a physical machine.");
                MachineKind = MachineKind.Physical;
                IsVirtualMachine = false;
            }
        }

        /// <summary>
        /// Called for each non-empty stderr line of the core. It keeps the most telling line for
        /// LastCoreError and notes REALITY rejections for the flow-less retry.
        /// </summary>
        private void RecordCoreError(string line)
        {
            if (string.IsNullOrEmpty(line)) return;

            try
            {
                // Strips ANSI colour sequences (ESC, '[', digits or semicolons, 'm') so the
                // substring checks below see plain text; "\x1b[31mERROR\x1b[0m dial" becomes
                // "ERROR dial". A line made only of such codes is dropped.
                string cleaned = Regex.Replace(line, @"\x1b\[[0-9;]*m", "").Trim();
                if (string.IsNullOrEmpty(cleaned)) return;

                // The flag stays set even if a later FATAL or ERROR line replaces LastCoreError,
                // so IsRealityVerificationFailure still sees the rejection. Only Connect's start
                // and RetryWithoutFlow clear it.
                if (IsRealityVerificationMessage(cleaned))
                {
                    _realityVerificationFailed = true;
                }

                // A FATAL or ERROR line always replaces the stored text, so the newest error wins.
                // A plain line is kept only while nothing is stored, giving Connect at least some
                // output to report.
                if (cleaned.Contains("FATAL") || cleaned.Contains("ERROR"))
                {
                    LastCoreError = cleaned;
                }
                else if (string.IsNullOrEmpty(LastCoreError))
                {
                    LastCoreError = cleaned;
                }
            }
            catch { }
        }

        /// <summary>
        /// Full path to sing-box.exe; stays null when no executable was found, which makes
        /// IsCoreInstalled false and Connect fail early.
        /// </summary>
        private string corePath;
        /// <summary>
        /// Directory that holds the core. Config.json is written here and the core runs with it as
        /// working directory; null only when even the fallback directory could not be created.
        /// </summary>
        private string coreDirectory;
        /// <summary>
        /// The single process this class tracks. It is replaced by StartCoreProcess and
        /// TryAttachExistingCore and set to null by StopCoreProcess and Disconnect; IsConnected
        /// reads it.
        /// </summary>
        private Process coreProcess;
        /// <summary>
        /// Text used in log prefixes and version strings. It is "sing-box" once an executable was
        /// searched for, and null when no core directory exists.
        /// </summary>
        private string coreType;
        /// <summary>
        /// Intent to run in TUN mode. It is set before the core starts, cleared on every failure
        /// path and on proxy fallback; IsTunModeActive also requires a live process.
        /// </summary>
        private bool tunModeActive;
        /// <summary>
        /// Set only around StopCoreProcess inside RetryWithoutFlow, so the Exited handler, which
        /// runs on another thread, does not treat that deliberate stop as a dropped tunnel.
        /// </summary>
        private volatile bool _coreRestartInProgress;
        /// <summary>
        /// True for the whole body of Connect; the Exited handler returns early while it is set,
        /// because Connect checks for an exited core itself.
        /// </summary>
        private volatile bool _connectInProgress;

        /// <summary>
        /// Host name or address from the last generated config, set in GenerateCoreConfigCore.
        /// Disconnect resolves it again to delete the server host route, then clears it.
        /// </summary>
        private string currentServerAddress;
        /// <summary>
        /// IPv4 address resolved at the start of Connect, or the host name unchanged when
        /// resolution failed. It is used as the outbound server and as the target of the server
        /// host route.
        /// </summary>
        private string currentServerIp;

        /// <summary>
        /// Next hop of both split routes and the second address in the TUN inbound. The same
        /// 10.0.0.x literals are written out in RemoveOwnSplitRoutes and in the netsh commands, so
        /// a change here has to be copied there.
        /// </summary>
        internal const string TunGateway = "10.0.0.1";
        /// <summary>
        /// Address the core assigns to the adapter; SetupTunRouting and Connect test for it with
        /// VerifyTunAdapterIp and assign it themselves if it is absent.
        /// </summary>
        private const string TunAdapterIp = "10.0.0.2";
        private const string TunClientAddress = "10.0.0.2/24";
        private const string TunClientAddressV6 = "fd00:10::2/64";

        /// <summary>
        /// Used only by ReadIpForwardTable through the two-call size-then-fill pattern.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Called with the same index as both arguments by ForceImmediateConnectivityProbe; its
        /// return value is ignored.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int SetInterfaceIndex(uint ifIndex, uint newIfIndex);

        /// <summary>
        /// Called only from NotifyConnectionProfileChanged with zero item pointers; the result is
        /// ignored.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Called with all-zero arguments from pool threads in the connectivity refresh methods, so
        /// the calling thread never waits on them.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int NotifyAddrChange(IntPtr handle, IntPtr callback, IntPtr context);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int NotifyRouteChange(IntPtr handle, IntPtr callback, IntPtr context);

        /// <summary>
        /// Incremented only by Disconnect. Each SetupTunRouting run captures the value and returns
        /// at its checkpoints once it differs, so a routing task of an earlier connection cannot
        /// add routes after teardown has removed them.
        /// </summary>
        private volatile int _routingGeneration = 0;
        /// <summary>
        /// Handle to CleanupOnStartup; WaitForStartupCleanup waits on it so a connect does not race
        /// with the kill-and-clear of leftovers.
        /// </summary>
        private Task _startupCleanupTask;
        /// <summary>
        /// Set from any REALITY rejection line of the core; see RecordCoreError for when it is
        /// cleared.
        /// </summary>
        private volatile bool _realityVerificationFailed = false;

        /// <summary>
        /// The cleanup task starts first so it overlaps the directory search. If no core directory
        /// is found, the constructor returns before registering the exit handler, so no cleanup
        /// then runs on process exit.
        /// </summary>
        public SingBoxManager()
        {
            Log("🧹 Scheduling the leftover process/proxy check...");
            // Runs on a pool thread; its log lines reach OnLog from that thread, possibly before
            // the caller has subscribed.
            _startupCleanupTask = Task.Run(() => CleanupOnStartup());

            // FindCoreDirectory creates base\singbox when nothing is found, so a non-null result
            // does not mean sing-box.exe exists.
            coreDirectory = FindCoreDirectory();
            if (string.IsNullOrEmpty(coreDirectory))
            {
                Log("❌ Cannot find sing-box directory");
                return;
            }

            Log("✅ Core directory: " + coreDirectory);

            // FindCoreExecutable also sets coreType when it succeeds.
            corePath = FindCoreExecutable(coreDirectory);
            if (string.IsNullOrEmpty(corePath))
            {
                Log("❌ Cannot find sing-box.exe");
                // Keeps coreType non-null so log lines and GetCoreVersion still name the core when
                // it is absent.
                coreType = "sing-box";
            }
            else
            {
                Log("✅ Found: " + corePath);
            }

            // Registered once per instance; if several instances exist, each runs its own exit
            // cleanup.
            AppDomain.CurrentDomain.ProcessExit += OnApplicationExit;
        }

        /// <summary>
        /// Blocks for at most 5 s. If cleanup is still running after that, the caller proceeds
        /// anyway, and any exception from the wait is swallowed.
        /// </summary>
        private void WaitForStartupCleanup()
        {
            try
            {
                Task t = _startupCleanupTask;
                if (t != null && !t.IsCompleted)
                {
                    // Wait rethrows an exception from the task; the empty catch below absorbs it.
                    t.Wait(5000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs once per instance on a pool thread. It keeps a session whose saved state says
        /// connected while a core is still running; otherwise it kills core processes, clears a
        /// leftover system proxy and erases the saved state.
        /// </summary>
        private void CleanupOnStartup()
        {
            try
            {
                var savedState = StateManager.LoadState();
                // IsCoreProcessRunning also counts processes named wireguard, so one of those
                // alone is enough to keep the saved session.
                if (savedState != null && savedState.IsConnected && IsCoreProcessRunning())
                {
                    Log("ℹ️ Existing connected state found → skip startup cleanup to preserve session");
                    return;
                }
                // State claims connected but nothing runs: the code falls through to the full
                // cleanup, only the log line differs.
                if (savedState != null && savedState.IsConnected)
                {
                    Log("⚠️ Saved state claims 'connected' but the core process is gone → cleaning up");
                }

                Log("🔧 Killing leftover core processes...");
                // Runs before the proxy check, so the proxy is never cleared while a core is still
                // serving it.
                KillAllCoreProcesses();

                if (ProxyManager.IsProxyEnabled())
                {
                    Log("⚠️ Found enabled proxy settings from previous session!");

                    var currentProxy = ProxyManager.GetCurrentProxyServer();
                    if (!string.IsNullOrEmpty(currentProxy))
                    {
                        Log("   Current proxy: " + currentProxy);
                    }

                    Log("🔧 Force clearing proxy settings...");
                    if (ProxyManager.ForceClearProxy())
                    {
                        // The setting is read back after 500 ms to report whether it actually
                        // stayed off.
                        Thread.Sleep(500);

                        if (ProxyManager.IsProxyEnabled())
                        {
                            Log("⚠️ Proxy still enabled after force clear!");
                            Log("   You may need to disable it manually in Windows Settings");
                        }
                        else
                        {
                            Log("✅ Proxy successfully cleared");
                        }
                    }
                    else
                    {
                        Log("⚠️ Failed to clear proxy automatically");
                    }
                }
                else
                {
                    Log("✅ No leftover proxy settings found");
                }

                // Reached whether or not the proxy could be cleared, so a stale connected flag
                // never survives a non-preserving start.
                StateManager.ClearState();

                Log("✅ Startup cleanup completed");
            }
            catch (Exception ex)
            {
                Log("⚠️ Cleanup warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Hooked to ProcessExit. It disconnects when a core is live, or else just clears a
        /// leftover proxy, then kills every core process and checks the proxy once more.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            // When Program.ExitCleanupStarted is set, this handler does nothing at all.
            if (Program.ExitCleanupStarted)
                return;

            try
            {
                if (PreserveConnectionOnExit)
                {
                    Log("ℹ️ PreserveConnectionOnExit=true → skip cleanup on exit");
                    return;
                }

                Log("🔔 Application is closing - performing cleanup...");

                // Disconnect already disables the proxy and kills cores; the else branch covers a
                // proxy left behind with no live core.
                if (IsConnected())
                {
                    Log("🔧 Disconnecting VPN...");
                    Disconnect();
                }
                else if (ProxyManager.IsProxyEnabled())
                {
                    Log("🔧 Disabling leftover proxy...");
                    ProxyManager.ForceClearProxy();
                }

                Log("🔧 Killing all core processes...");
                // Also catches cores that coreProcess does not track, such as ones started by an
                // earlier run.
                KillAllCoreProcesses();

                // Re-checked after everything else, because Disconnect only logs when its own
                // proxy disable fails.
                if (ProxyManager.IsProxyEnabled())
                {
                    Log("🔧 Final proxy cleanup...");
                    ProxyManager.ForceClearProxy();
                }

                Log("✅ Cleanup completed successfully");
            }
            catch (Exception ex)
            {
                Log("⚠️ Cleanup error: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the directory for cache.db: the core directory (or the base directory if none),
        /// then a folder under LocalApplicationData, then the temp directory. Each candidate is
        /// tested by actually writing a file.
        /// </summary>
        private string GetWritableDataDirectory()
        {
            string preferred = coreDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                if (Directory.Exists(preferred) && IsDirectoryWritable(preferred))
                    return preferred;
            }
            catch { }

            // Created on demand; if creation or the write test throws, the temp path is used.
            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VPN VIET NAM");
            try
            {
                if (!Directory.Exists(fallback))
                    Directory.CreateDirectory(fallback);
                if (IsDirectoryWritable(fallback))
                    return fallback;
            }
            catch { }

            // Last resort; it is returned without a write test.
            return Path.GetTempPath();
        }

        /// <summary>
        /// Writes one byte to a uniquely named file opened with DeleteOnClose, so the probe is
        /// removed on close. Any exception, such as access denied or a missing directory, means not
        /// writable.
        /// </summary>
        private static bool IsDirectoryWritable(string directory)
        {
            try
            {
                // The GUID makes concurrent probes in the same directory use different names.
                string probe = Path.Combine(
                    directory,
                    ".vpnclient-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream fs = new FileStream(probe, FileMode.Create,
                    FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    fs.WriteByte(0);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first candidate directory that contains sing-box.exe: eight fixed locations,
        /// singbox before xray, then walk-up candidates from the base directory. If none has it,
        /// base\singbox is created and returned.
        /// </summary>
        private string FindCoreDirectory()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Log("🔍 Base directory: " + baseDir);

            // Order matters: the first match wins, so a copy next to the app beats an installed
            // one.
            string[] searchPaths = new[]
            {
                Path.Combine(baseDir, "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPN VIET NAM", "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN VIET NAM", "singbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN VIET NAM", "singbox"),
                Path.Combine(baseDir, "xray"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPN VIET NAM", "xray"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN VIET NAM", "xray"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN VIET NAM", "xray"),
            };

            // Up to 16 more candidates: four names under the base directory and each of its next
            // three ancestors. A failure while walking up keeps what was collected so far.
            List<string> walkUpPaths = new List<string>();
            try
            {
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(baseDir);
                // i runs 0 to 3, so the base directory plus at most three parents; d becomes null
                // at the drive root and ends the loop early.
                for (int i = 0; i < 4 && d != null; i++, d = d.Parent)
                {
                    walkUpPaths.Add(System.IO.Path.Combine(d.FullName, "singbox"));
                    walkUpPaths.Add(System.IO.Path.Combine(d.FullName, "publish", "singbox"));
                    walkUpPaths.Add(System.IO.Path.Combine(d.FullName, "xray"));
                    walkUpPaths.Add(System.IO.Path.Combine(d.FullName, "publish", "xray"));
                }
            }
            catch { }

            // With the walk-up list there can be up to 24 paths; base\singbox appears twice
            // because the walk-up starts at the base directory itself.
            searchPaths = searchPaths.Concat(walkUpPaths).ToArray();

            Log($"🔍 Searching for sing-box directory in {searchPaths.Length} locations:");

            foreach (string path in searchPaths)
            {
                try
                {
                    string full = Path.GetFullPath(path);
                    // Array.IndexOf returns the first position, so a repeated path prints the
                    // number of its first occurrence.
                    Log($"   [{Array.IndexOf(searchPaths, path) + 1}] {full}");
                    if (Directory.Exists(full))
                    {
                        string exePath = Path.Combine(full, "sing-box.exe");
                        if (File.Exists(exePath))
                        {
                            FileInfo fi = new FileInfo(exePath);
                            // Integer division gives whole megabytes: 5,767,168 bytes logs as 5 MB
                            // and a 900 KB file as 0 MB.
                            Log($"   ✅ Found sing-box.exe ({fi.Length / 1024 / 1024} MB)");

                            // Under 5 MiB (5,242,880 bytes) only produces a warning; the directory
                            // is still returned.
                            if (fi.Length < 5 * 1024 * 1024)
                            {
                                Log($"   ⚠️ WARNING: sing-box.exe is too small ({fi.Length / 1024 / 1024} MB)!");
                            }

                            return full;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"   ❌ Error: {ex.Message}");
                }
            }

            Log("⚠️ sing-box.exe not found in any location!");

            // Returned even though it holds no executable, so corePath stays null; null comes back
            // only if creating it throws.
            string fallbackDir = Path.Combine(baseDir, "singbox");
            try
            {
                if (!Directory.Exists(fallbackDir))
                {
                    Directory.CreateDirectory(fallbackDir);
                    Log($"✅ Created directory: {fallbackDir}");
                }
                return fallbackDir;
            }
            catch (Exception ex)
            {
                Log($"❌ Error creating directory: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Looks for sing-box.exe directly in the directory and then in any subfolder, returning
        /// the first file the recursive search yields. Returns null for an empty or absent
        /// directory, no match, or a search error.
        /// </summary>
        private string FindCoreExecutable(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return null;

            // The direct path is preferred over copies in subfolders.
            string singBoxPath = Path.Combine(directory, "sing-box.exe");
            if (File.Exists(singBoxPath))
            {
                coreType = "sing-box";
                try
                {
                    FileInfo fi = new FileInfo(singBoxPath);
                    Log($"Found sing-box.exe - Size: {fi.Length / 1024 / 1024} MB");
                }
                catch { }
                return singBoxPath;
            }

            try
            {
                // The loop body returns on its first element, so only the first search result is
                // used.
                string[] found = Directory.GetFiles(directory, "sing-box.exe", SearchOption.AllDirectories);
                foreach (string file in found)
                {
                    coreType = "sing-box";
                    Log($"Found sing-box.exe in subfolder: {file}");
                    return file;
                }
            }
            catch (Exception ex)
            {
                Log($"Error searching subfolders: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Checks the file on every call, so an executable deleted after startup is noticed.
        /// </summary>
        public bool IsCoreInstalled()
        {
            return !string.IsNullOrEmpty(corePath) && File.Exists(corePath);
        }

        /// <summary>
        /// Runs the core with "version" and returns its first output line followed by the core type
        /// in brackets. When not installed or when the run fails, a fixed text comes back instead.
        /// </summary>
        public string GetCoreVersion()
        {
            try
            {
                if (!IsCoreInstalled())
                    return "Not installed";

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = corePath,
                    Arguments = "version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using (Process process = Process.Start(psi))
                {
                    // Reading stdout to the end before WaitForExit keeps the child from blocking
                    // on a full output pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Only the first line is kept; for example "sing-box version 1.x\n..." yields
                    // "sing-box version 1.x (sing-box)".
                    string[] lines = output.Split('\n');
                    if (lines.Length > 0)
                        return lines[0].Trim() + " (" + coreType + ")";

                    return coreType + " (Unknown version)";
                }
            }
            catch (Exception ex)
            {
                Log("Error getting version: " + ex.Message);
                return coreType + " (Version check failed)";
            }
        }

        /// <summary>
        /// True when wintun.dll is found in the core directory, the base directory, one of three
        /// install folders, or a singbox, xray or wireguard folder beside the base directory or one
        /// of its first three ancestors. Every call logs its result, and Connect calls it several
        /// times.
        /// </summary>
        private bool IsWintunInstalled()
        {
            try
            {
                // Both spellings are tried in the first three searches; the walk-up search only
                // tries the lowercase name.
                string[] fileNames = new string[] { "wintun.dll", "Wintun.dll" };

                if (!string.IsNullOrEmpty(coreDirectory))
                {
                    foreach (string fileName in fileNames)
                    {
                        string path = Path.Combine(coreDirectory, fileName);
                        if (File.Exists(path))
                        {
                            FileInfo fi = new FileInfo(path);
                            Log($"✅ Wintun found: {path} ({fi.Length / 1024} KB)");
                            return true;
                        }
                    }
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string fileName in fileNames)
                {
                    string path = Path.Combine(baseDir, fileName);
                    if (File.Exists(path))
                    {
                        FileInfo fi = new FileInfo(path);
                        Log($"✅ Wintun found (baseDir): {path} ({fi.Length / 1024} KB)");
                        return true;
                    }
                }

                string[] installDirs = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VPN VIET NAM", "singbox"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN VIET NAM", "singbox"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN VIET NAM", "singbox"),
                };
                foreach (string installDir in installDirs)
                {
                    if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir))
                        continue;
                    foreach (string fileName in fileNames)
                    {
                        string path = Path.Combine(installDir, fileName);
                        if (File.Exists(path))
                        {
                            FileInfo fi = new FileInfo(path);
                            Log($"✅ Wintun found (install): {path} ({fi.Length / 1024} KB)");
                            return true;
                        }
                    }
                }

                // Any error during the walk-up skips only that search; the method then reports not
                // found.
                try
                {
                    string[] siblingSubDirs = new[] { "singbox", "xray", "wireguard" };
                    System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(baseDir);
                    for (int i = 0; i < 4 && d != null; i++, d = d.Parent)
                    {
                        foreach (string sub in siblingSubDirs)
                        {
                            string cand = System.IO.Path.Combine(d.FullName, sub, "wintun.dll");
                            if (File.Exists(cand))
                            {
                                FileInfo fi = new FileInfo(cand);
                                Log($"✅ Wintun found (sibling): {cand} ({fi.Length / 1024} KB)");
                                return true;
                            }
                        }
                    }
                }
                catch { }

                Log("ℹ️ Wintun not found. Searched: " + coreDirectory + ", " + baseDir + ", install dirs, sibling dirs.");
                return false;
            }
            catch (Exception ex)
            {
                Log($"❌ Error checking Wintun: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the Administrators role; any exception
        /// counts as not elevated. TUN mode needs both this and Wintun.
        /// </summary>
        private bool IsRunningAsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Intent alone is not enough: a core that has exited makes this false even before
        /// Disconnect resets the flag.
        /// </summary>
        public bool IsTunModeActive()
        {
            return tunModeActive && IsConnected();
        }

        public class VlessConfig
        {
            public string UUID { get; set; }
            public string Server { get; set; }
            public int Port { get; set; }
            public string Type { get; set; }
            public string Encryption { get; set; }
            public string Security { get; set; }
            public string Name { get; set; }
            public string Flow { get; set; }
            public string Sni { get; set; }
            public string PublicKey { get; set; }
            public string ShortId { get; set; }
            public string Fingerprint { get; set; }
            public string SpiderX { get; set; }
            public string Alpn { get; set; }
            public string ServiceName { get; set; }
            public string ExpectedExitIp { get; set; }

            /// <summary>
            /// Changes generation: MTU 1500 instead of 1400, no UDP fragmentation on SOCKS, no
            /// multiplexing, explicit connect timeout and keep-alive, and no ad blocking.
            /// </summary>
            public bool GameMode { get; set; }

            public double MeasuredLossPercent { get; set; }

            public bool MeasuredUdpReachable { get; set; }

            public long MeasuredPingMs { get; set; } = -1;

            /// <summary>
            /// Builds the link from the fields. Type, encryption and security always appear with
            /// defaults tcp, none and none; every other parameter appears only when non-empty and
            /// is percent-escaped. UUID and server are inserted as they are.
            /// </summary>
            public string ToVlessUrl()
            {
                var paramList = new List<string>
                {
                    $"type={Type ?? "tcp"}",
                    $"encryption={Encryption ?? "none"}",
                    $"security={Security ?? "none"}"
                };

                if (!string.IsNullOrEmpty(Flow))
                    paramList.Add($"flow={Uri.EscapeDataString(Flow)}");

                if (!string.IsNullOrEmpty(PublicKey))
                    paramList.Add($"pbk={Uri.EscapeDataString(PublicKey)}");

                if (!string.IsNullOrEmpty(Sni))
                    paramList.Add($"sni={Uri.EscapeDataString(Sni)}");

                if (!string.IsNullOrEmpty(ShortId))
                    paramList.Add($"sid={Uri.EscapeDataString(ShortId)}");

                if (!string.IsNullOrEmpty(Fingerprint))
                    paramList.Add($"fp={Uri.EscapeDataString(Fingerprint)}");

                if (!string.IsNullOrEmpty(SpiderX))
                    paramList.Add($"spx={Uri.EscapeDataString(SpiderX)}");

                if (!string.IsNullOrEmpty(Alpn))
                    paramList.Add($"alpn={Uri.EscapeDataString(Alpn)}");

                if (!string.IsNullOrEmpty(ServiceName))
                    paramList.Add($"serviceName={Uri.EscapeDataString(ServiceName)}");

                // The name goes into the fragment after '#', escaped, so FromVlessUrl can read it
                // back with UnescapeDataString.
                string url = $"vless://{UUID}@{Server}:{Port}?{string.Join("&", paramList)}";
                if (!string.IsNullOrEmpty(Name))
                    url += "#" + Uri.EscapeDataString(Name);

                return url;
            }

            /// <summary>
            /// Splits the link in a fixed order: scheme, then fragment, then the first '@', then
            /// the first '?', then the last ':'. Defaults are filled in and query keys are applied
            /// on top. Every failure, including int.Parse errors, is rethrown as ArgumentException
            /// with an "Error parsing VLESS URL:" prefix.
            /// </summary>
            public static VlessConfig FromVlessUrl(string vlessUrl)
            {
                try
                {
                    if (string.IsNullOrEmpty(vlessUrl) || !vlessUrl.StartsWith("vless://"))
                        throw new ArgumentException("Invalid VLESS URL format");

                    string url = vlessUrl.Substring(8);
                    string displayName = "";

                    // The fragment is cut off first, so a '#' anywhere after the scheme, even
                    // inside the query, starts the display name.
                    int fragmentIndex = url.IndexOf('#');
                    if (fragmentIndex >= 0)
                    {
                        displayName = Uri.UnescapeDataString(url.Substring(fragmentIndex + 1));
                        url = url.Substring(0, fragmentIndex);
                    }

                    // The first '@' ends the UUID, so the UUID itself cannot contain '@'.
                    int atIndex = url.IndexOf('@');
                    if (atIndex < 0)
                        throw new ArgumentException("Invalid VLESS URL: missing @");

                    string uuid = url.Substring(0, atIndex);
                    string serverWithPort = url.Substring(atIndex + 1);

                    int queryIndex = serverWithPort.IndexOf('?');
                    string serverAndPort;
                    string queryString = "";

                    if (queryIndex >= 0)
                    {
                        serverAndPort = serverWithPort.Substring(0, queryIndex);
                        queryString = serverWithPort.Substring(queryIndex + 1);
                    }
                    else
                    {
                        serverAndPort = serverWithPort;
                    }

                    // The last colon splits host from port, so "[::1]:443" yields server "[::1]"
                    // and port 443, and a bare IPv6 address without a port splits at its own last
                    // colon.
                    int lastColon = serverAndPort.LastIndexOf(':');
                    if (lastColon < 0)
                        throw new ArgumentException("Invalid VLESS URL: missing port");

                    string server = serverAndPort.Substring(0, lastColon);
                    // A non-numeric or out-of-range port throws here and is rewrapped by the catch
                    // below.
                    int port = int.Parse(serverAndPort.Substring(lastColon + 1));

                    VlessConfig config = new VlessConfig
                    {
                        UUID = uuid,
                        Server = server,
                        Port = port,
                        Name = displayName,
                        Type = "tcp",
                        Encryption = "none",
                        Security = "none",
                        Fingerprint = null
                    };

                    if (!string.IsNullOrEmpty(queryString))
                    {
                        string[] parameters = queryString.Split('&');
                        foreach (string param in parameters)
                        {
                            // A pair must split into exactly two parts: "pbk=abc=" gives three and
                            // is ignored, and so is a key with no '='.
                            string[] keyValue = param.Split('=');
                            if (keyValue.Length == 2)
                            {
                                // Keys are lowercased, so "SNI" and "sni" match; when a key
                                // repeats, the later value wins.
                                string key = keyValue[0].ToLower();
                                string value = Uri.UnescapeDataString(keyValue[1]);

                                switch (key)
                                {
                                    case "type":
                                        config.Type = value;
                                        break;
                                    case "encryption":
                                        config.Encryption = value;
                                        break;
                                    case "security":
                                        config.Security = value;
                                        break;
                                    case "flow":
                                        config.Flow = value;
                                        break;
                                    // Three spellings feed the same field; a "host" parameter
                                    // after "sni" overrides it.
                                    case "sni":
                                    case "servername":
                                    case "host":
                                        config.Sni = value;
                                        break;
                                    case "pbk":
                                    case "publickey":
                                        config.PublicKey = value;
                                        break;
                                    case "sid":
                                    case "shortid":
                                        config.ShortId = value;
                                        break;
                                    case "fp":
                                    case "fingerprint":
                                        config.Fingerprint = value;
                                        break;
                                    case "spx":
                                    case "spiderx":
                                        config.SpiderX = value;
                                        break;
                                    case "alpn":
                                        config.Alpn = value;
                                        break;
                                    case "servicename":
                                        config.ServiceName = value;
                                        break;
                                }
                            }
                        }
                    }

                    if ((string.IsNullOrEmpty(config.Security) || config.Security == "none") && !string.IsNullOrEmpty(config.PublicKey))
                    {
                        config.Security = "reality";
                    }

                    // The chrome default is set here only for REALITY; for tls the field stays
                    // null until GenerateCoreConfigCore supplies chrome itself.
                    if (string.IsNullOrEmpty(config.Fingerprint) && string.Equals(config.Security, "reality", StringComparison.OrdinalIgnoreCase))
                    {
                        config.Fingerprint = "chrome";
                    }

                    return config;
                }
                catch (Exception ex)
                {
                    // Wrapping loses the original exception type, so callers see ArgumentException
                    // for every kind of failure.
                    throw new ArgumentException("Error parsing VLESS URL: " + ex.Message);
                }
            }

            /// <summary>
            /// Runs the full parser and discards the result, so validity means FromVlessUrl would
            /// succeed.
            /// </summary>
            public static bool IsValidVlessUrl(string url)
            {
                if (string.IsNullOrEmpty(url) || !url.StartsWith("vless://"))
                    return false;

                try
                {
                    FromVlessUrl(url);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            public bool IsRunningAsAdministrator()
            {
                try
                {
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Falls back to "server:port", for example "h:443", when the name is empty; Connect
            /// stores this as the saved config name.
            /// </summary>
            public string GetDisplayName()
            {
                if (string.IsNullOrEmpty(Name))
                    return $"{Server}:{Port}";
                return Name;
            }
        }

        /// <summary>
        /// Signals that a SetupTunRouting run has finished. It is reset at the start of each run
        /// and set only when that run's generation is still current, so after a Disconnect a waiter
        /// simply runs out its timeout.
        /// </summary>
        private readonly ManualResetEventSlim _tunRoutingDone = new ManualResetEventSlim(false);

        /// <summary>
        /// Looks for a leftover own adapter and toggles it off and on through netsh, 500 ms apart,
        /// then judges the outcome by what is present afterwards: gone, Up (treated as live and
        /// left alone), or some other state. Errors are logged and ignored.
        /// </summary>
        private void RemoveStaleTunAdapter()
        {
            try
            {
                NetworkInterface stale = null;
                // Only the first adapter that TunnelAdapter.IsOwn accepts is handled.
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (TunnelAdapter.IsOwn(iface.Name))
                    {
                        stale = iface;
                        break;
                    }
                }

                if (stale == null)
                {
                    Log("ℹ️ No stale tunnel adapter present — nothing to clean up");
                    return;
                }

                string staleName = stale.Name ?? TunnelAdapter.Name;
                Log($"⚠️ Found leftover adapter '{staleName}' (status: {stale.OperationalStatus}). Removing…");

                // netsh errors are not reported, and RunSystemCommand never checks exit codes, so
                // success is judged only by the re-scan below.
                RunSystemCommand("netsh", $"interface set interface \"{staleName}\" admin=disable", true);
                Thread.Sleep(500);
                RunSystemCommand("netsh", $"interface set interface \"{staleName}\" admin=enable", true);
                Thread.Sleep(500);

                // The re-scan matches by name, case-insensitively, instead of calling IsOwn again.
                NetworkInterface after = null;
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(iface.Name, staleName, StringComparison.OrdinalIgnoreCase))
                    {
                        after = iface;
                        break;
                    }
                }

                // An adapter that is no longer listed counts as removed.
                if (after == null)
                {
                    Log("✅ Stale adapter removed");
                }
                else if (after.OperationalStatus == OperationalStatus.Up)
                {
                    Log("ℹ️ Adapter is now Up — looks like a live tunnel, leaving it alone");
                }
                else
                {
                    Log($"⚠️ Adapter still present but {after.OperationalStatus}. " +
                        "The core may need to reuse it");
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Stale XrayTun cleanup failed (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the IPv4 default gateway as text, or "" when none is found. SetupTunRouting
        /// treats "" as offline and refuses to install routes.
        /// </summary>
        private string GetDefaultIPv4Gateway()
        {
            try
            {
                string gw, iface;
                // NetworkHelper is asked first; its answer is used as returned.
                if (NetworkHelper.TryGetActiveGateway(out gw, out iface))
                    return gw;
            }
            catch { }

            try
            {
                NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface iface in ifaces)
                {
                    if (iface.OperationalStatus != OperationalStatus.Up)
                        continue;
                    if (NetworkHelper.IsVirtualAdapter(iface))
                        continue;

                    IPInterfaceProperties ipProps = iface.GetIPProperties();
                    foreach (GatewayIPAddressInformation gw in ipProps.GatewayAddresses)
                    {
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                            gw.Address.ToString() != "0.0.0.0")
                        {
                            return gw.Address.ToString();
                        }
                    }
                }
            }
            catch
            {

            }

            return "";
        }

        /// <summary>
        /// Returns the first IPv4 address for a host name. The input comes back unchanged when it
        /// is empty, already an address, has only IPv6 addresses, or the lookup fails, so callers
        /// test the result with IPAddress.TryParse before using it as a route target.
        /// </summary>
        private string ResolveDomainToIp(string domain)
        {
            try
            {
                IPAddress ip;
                // An address literal skips DNS entirely.
                if (string.IsNullOrEmpty(domain) || IPAddress.TryParse(domain, out ip))
                    return domain;

                IPAddress[] addresses = Dns.GetHostAddresses(domain);
                foreach (IPAddress addr in addresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return addr.ToString();
                    }
                }
            }
            catch
            {

            }

            return domain;
        }

        private static int GetPhysicalEffectiveMetric()
        {
            try
            {
                List<ForwardRoute> routes = ReadIpForwardTable();
                if (routes != null)
                {
                    foreach (ForwardRoute r in routes)
                    {
                        if (!r.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (r.PrefixLength != 0)
                            continue;
                        if (r.NextHop == "0.0.0.0")
                            continue;
                        if (IsTunInterfaceIndex(r.InterfaceIndex))
                            continue;
                        return r.EffectiveMetric;
                    }
                }
            }
            catch
            {
            }
            // 25 is the value used when nothing can be measured.
            return 25;
        }

        /// <summary>
        /// Picks a metric one below the physical default route, never below 1: physical 25 gives
        /// 24, physical 1 gives 1.
        /// </summary>
        private static int ComputeSplitRouteMetric()
        {
            int physicalMetric = GetPhysicalEffectiveMetric();

            int tunMetric = physicalMetric - 1;
            if (tunMetric < 1) tunMetric = 1;
            return tunMetric;
        }

        /// <summary>
        /// True when any own adapter's IPv4 index equals the given one; index 0 is never treated as
        /// the tunnel.
        /// </summary>
        private static bool IsTunInterfaceIndex(uint interfaceIndex)
        {
            if (interfaceIndex == 0) return false;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni == null) continue;
                    if (!TunnelAdapter.IsOwn(ni.Name)) continue;
                    IPv4InterfaceProperties ipv4 = ni.GetIPProperties().GetIPv4Properties();
                    if (ipv4 != null && ipv4.Index == interfaceIndex) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// IPv4 interface index of the first own adapter, or 0 when there is none, its IPv4
        /// properties are null, or enumeration fails. Every caller treats 0 or less as no adapter.
        /// </summary>
        private static int GetTunInterfaceIndex()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni == null) continue;
                    if (!TunnelAdapter.IsOwn(ni.Name)) continue;
                    IPv4InterfaceProperties ipv4 = ni.GetIPProperties().GetIPv4Properties();
                    // Returns on the first own adapter even when its index is unavailable; later
                    // own adapters are not tried.
                    return ipv4 != null ? ipv4.Index : 0;
                }
            }
            catch { }
            return 0;
        }

        private void RemoveOwnSplitRoutes(bool preserveNextHop = false)
        {
            int idx = GetTunInterfaceIndex();
            if (idx > 0)
            {
                RunSystemCommand("netsh", "interface ipv4 delete route 0.0.0.0/1 interface=" + idx + " store=active", true);
                RunSystemCommand("netsh", "interface ipv4 delete route 128.0.0.0/1 interface=" + idx + " store=active", true);
                RunSystemCommand("netsh", "interface ipv4 delete route 0.0.0.0/0 interface=" + idx + " store=active", true);
                if (!preserveNextHop)
                {
                    RunSystemCommand("netsh", "interface ipv4 delete route 10.0.0.0/24 interface=" + idx + " store=active", true);
                    RunSystemCommand("netsh", "interface ipv4 delete route 10.0.0.1/32 interface=" + idx + " store=active", true);
                }
            }
            // These route.exe deletions work without an index, so they also catch routes left when
            // the adapter is already gone.
            RunSystemCommand("route", "delete 0.0.0.0 mask 128.0.0.0 10.0.0.1", true);
            RunSystemCommand("route", "delete 128.0.0.0 mask 128.0.0.0 10.0.0.1", true);
            RunSystemCommand("route", "delete 0.0.0.0 mask 0.0.0.0 10.0.0.1", true);
        }

        /// <summary>
        /// Runs a command-line tool hidden and synchronously, waiting up to 8 s and killing it
        /// after that. The exit code is never read, so a failed route or netsh change is silent;
        /// ignoreError only hides exceptions from launching the process.
        /// </summary>
        private void RunSystemCommand(string fileName, string arguments, bool ignoreError = false)
        {
            try
            {
                Log($"   > {fileName} {arguments}");
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Process.Start can return null; then only Dispose is skipped.
                if (p != null && !p.WaitForExit(8000))
                {
                    Log("   ⚠️ '" + fileName + "' did not finish in 8 s — continuing");
                    try { p.Kill(); } catch { }
                }
                p?.Dispose();
            }
            catch (Exception ex)
            {
                // Launch failures, such as a missing executable, are logged only when ignoreError
                // is false.
                if (!ignoreError)
                    Log($"   ❌ Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns at once; all work happens on a pool thread. The thread waits for the adapter,
        /// clears old routes, adds bypass, server host and split routes, verifies them and sets
        /// _tunRoutingDone. It checks the generation at several points so a Disconnect in the
        /// meantime stops it.
        /// </summary>
        private void SetupTunRouting(string serverIp)
        {
            // Captured before the reset: any Disconnect after this point increments the counter
            // and every comparison below then fails.
            int generation = _routingGeneration;
            // Clears the previous run's signal so Connect cannot mistake it for this run.
            _tunRoutingDone.Reset();

            // Exceptions inside the task never reach Connect; they are logged, and Connect judges
            // the outcome by re-reading the adapter and routes.
            Task.Run(() =>
            {
                try
                {
                    Log("🔧 Waiting for the TUN adapter to come up...");
                    bool adapterReady = false;
                    for (int i = 0; i < 40; i++)
                    {
                        if (generation != _routingGeneration)
                            return;

                        if (VerifyTunAdapterIp(TunAdapterIp) && GetTunInterfaceIndex() > 0)
                        {
                            adapterReady = true;
                            break;
                        }
                        Thread.Sleep(100);
                    }

                    if (!adapterReady)
                        Log("⚠️ TUN adapter did not come up within 4s — configuring routes anyway");

                    // Checked again after the wait, since the wait is the longest step and the
                    // likeliest window for a Disconnect.
                    if (generation != _routingGeneration)
                    {
                        Log("⚠️ The tunnel was torn down while the adapter was initializing — route setup cancelled");
                        return;
                    }

                    string gateway = GetDefaultIPv4Gateway();
                    // False when ResolveDomainToIp returned a host name; no server host route is
                    // then deleted or added.
                    bool serverIpValid = IPAddress.TryParse(serverIp, out _);

                    Log("🔧 Configuring TUN routing...");
                    Log($"   Default Gateway: {(string.IsNullOrEmpty(gateway) ? "<none - offline>" : gateway)}");
                    Log($"   VPN Server IP: {serverIp}");

                    if (!VerifyTunAdapterIp(TunAdapterIp))
                    {
                        Log($"⚠️ The TUN adapter does not have {TunAdapterIp} yet — assigning it as fallback");
                        RunSystemCommand("netsh", $"interface ip set address name=\"VPN Viet Nam\" source=static addr={TunAdapterIp} mask=255.255.255.0", false);
                    }
                    else
                    {
                        Log($"✅ The TUN adapter has {TunAdapterIp} (assigned by the core)");
                    }

                    // Only the summary and NextHopReachable are used from the result.
                    TunInterfaceTuner.Result tuneResult =
                        TunInterfaceTuner.Tune(TunnelAdapter.Name, Log);
                    Log("   ℹ️ TUN adapter prepared (" + tuneResult.Summary + ")");
                    if (!tuneResult.NextHopReachable)
                    {
                        Log("   🔧 Installing the tunnel subnet route explicitly");
                        RunSystemCommand(
                            "netsh",
                            "interface ipv4 add route 10.0.0.0/24 interface=\"VPN Viet Nam\" store=active",
                            ignoreError: true);
                        RunSystemCommand(
                            "netsh",
                            "interface ipv4 add route 10.0.0.1/32 interface=\"VPN Viet Nam\" store=active",
                            ignoreError: true);
                    }

                    // No DNS servers are set on the adapter; name resolution for TUN traffic is
                    // left to the core's DNS hijack rule.
                    Log("ℹ️ Skipping DNS server push on the TUN adapter (prevents NCSI 'No internet' false negative)");

                    // Last checkpoint before existing routes are deleted.
                    if (generation != _routingGeneration) return;

                    // Four cleanups run in parallel and all must finish: old server host routes
                    // with and without the gateway, earlier split routes (keeping the next-hop
                    // routes), bypass routes by destination, and the IPv6 default on the tunnel.
                    // The adds below therefore start from an empty slate.
                    Task.WaitAll(
                        Task.Run(() =>
                        {
                            if (serverIpValid)
                            {
                                RunSystemCommand("route", $"delete {serverIp} mask 255.255.255.255 {gateway}", ignoreError: true);
                                RunSystemCommand("route", $"delete {serverIp} mask 255.255.255.255", ignoreError: true);
                            }
                        }),
                        Task.Run(() => RemoveOwnSplitRoutes(preserveNextHop: true)),
                        Task.Run(() => RemoveNcsiBypassRoutes(null)),
                        Task.Run(() => RunSystemCommand("netsh", "interface ipv6 delete route ::/0 interface=\"VPN Viet Nam\"", ignoreError: true))
                    );

                    // Read again after cleanup; a missing index is logged here, and the check a
                    // few steps below then refuses to continue.
                    int tunIfIndex = GetTunInterfaceIndex();
                    if (tunIfIndex <= 0)
                    {
                        Log("⚠️ The TUN adapter has no interface index — the split routes are skipped");
                    }

                    // Pins the split routes to the adapter: index 23 gives " if 23", and an
                    // unknown index gives an empty clause.
                    string ifClause = tunIfIndex > 0 ? " if " + tunIfIndex : "";

                    // The log line reads the table a second time, so it can show a different
                    // physical value if routes changed in between.
                    int splitMetric = ComputeSplitRouteMetric();
                    Log($"   Split route metric: {splitMetric} (physical effective metric: {GetPhysicalEffectiveMetric()})");

                    List<Task> routeTasks = new List<Task>();

                    // Throwing here, after the cleanup, lands in the catch below; the finally then
                    // sets the event, so Connect stops waiting early and its own route checks
                    // fail.
                    if (string.IsNullOrEmpty(gateway) || tunIfIndex <= 0)
                    {
                        throw new InvalidOperationException(
                            "No usable physical gateway or TUN interface; refusing to install incomplete routing");
                    }

                    // Bypass routes go through the physical gateway before the split routes exist,
                    // so those destinations never pass through the tunnel.
                    AddNcsiBypassRoutes(gateway);

                    // A /32 to the server through the physical gateway keeps the core's own
                    // connection off the split routes, which would otherwise send it back into the
                    // tunnel.
                    if (serverIpValid)
                        RunSystemCommand("route", $"add {serverIp} mask 255.255.255.255 {gateway} metric 1", false);

                    if (generation != _routingGeneration) return;

                    routeTasks.Add(Task.Run(() =>
                        RunSystemCommand("route", $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {splitMetric}{ifClause}", false)));

                    routeTasks.Add(Task.Run(() =>
                        RunSystemCommand("route", $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {splitMetric}{ifClause}", false)));

                    // The IPv6 default points at fd00:10::1 with metric 5; errors are ignored, so
                    // IPv4-only setups still complete.
                    routeTasks.Add(Task.Run(() =>
                        RunSystemCommand("netsh", "interface ipv6 add route ::/0 interface=\"VPN Viet Nam\" nexthop=fd00:10::1 metric=5", ignoreError: true)));

                    Task.WaitAll(routeTasks.ToArray());
                    Log("🔧 IPv6 default route added through the TUN (fd00:10::1)");

                    // Re-reads the table, reinstalls missing halves and repairs the next hop and
                    // metrics.
                    EnsureSplitRoutesInstalled(generation);

                    if (generation != _routingGeneration)
                        return;

                    // Set before the indicator refresh so Connect stops waiting as soon as the
                    // routes are in place.
                    _tunRoutingDone.Set();

                    Log("✅ TUN routing configured; refreshing Windows classification separately");

                    if (generation == _routingGeneration)
                    {
                        RefreshNetworkConnectivityIndicator();
                    }

                    // Runs outside the generation check above; it does nothing when no tunnel
                    // index exists.
                    ForceImmediateConnectivityProbe();
                }
                catch (Exception ex)
                {
                    Log("❌ Error setting up TUN routes: " + ex.Message);
                }
                finally
                {
                    // Runs on every exit path, including early returns. When the generation has
                    // changed, the event stays unset and the waiter runs out its timeout.
                    if (generation == _routingGeneration)
                        _tunRoutingDone.Set();
                }
            });
        }

        /// <summary>
        /// Confirms both /1 halves exist on the tunnel with next hop 10.0.0.1. If either is
        /// missing, it removes and re-adds them once and checks again; only when both are present
        /// does it go on to the next-hop and metric checks.
        /// </summary>
        private void EnsureSplitRoutesInstalled(int generation)
        {
            try
            {
                if (generation != _routingGeneration)
                    return;

                int tunIf = GetTunInterfaceIndex();
                if (tunIf <= 0)
                {
                    Log("⚠️ The TUN adapter has no interface index — the split routes cannot be verified");
                    return;
                }

                string ifClause = " if " + tunIf;
                bool present0 = IsSplitRoutePresent("0.0.0.0", 1, tunIf);
                bool present128 = IsSplitRoutePresent("128.0.0.0", 1, tunIf);

                if (!present0 || !present128)
                {
                    Log("⚠️ The split default routes are missing — reinstalling them");

                    // The next-hop routes are kept because the re-added halves depend on them.
                    RemoveOwnSplitRoutes(preserveNextHop: true);

                    RunSystemCommand("route", $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {ComputeSplitRouteMetric()}" + ifClause, false);
                    RunSystemCommand("route", $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {ComputeSplitRouteMetric()}" + ifClause, false);

                    present0 = IsSplitRoutePresent("0.0.0.0", 1, tunIf);
                    present128 = IsSplitRoutePresent("128.0.0.0", 1, tunIf);
                }

                // After one failed reinstall it only logs; Connect's own acceptance check will
                // then reject TUN mode.
                if (!present0 || !present128)
                {
                    Log("⚠️ The split default routes could not be restored — the traffic may bypass the tunnel");
                    return;
                }

                Log("✅ The split default routes are in place");
                // Order matters: the gateway must be reachable before the metric comparison, whose
                // correction re-adds routes through that gateway.
                EnsureTunnelNextHopReachable(tunIf);
                EnsureTunnelRouteWins(tunIf);
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not verify the split routes: " + ex.Message);
            }
        }

        private void EnsureTunnelNextHopReachable(int index)
        {
            try
            {
                List<ForwardRoute> routes = ReadIpForwardTable();
                bool has24 = false, has32 = false;
                if (routes != null)
                {
                    foreach (ForwardRoute r in routes)
                    {
                        if ((int)r.InterfaceIndex != index)
                            continue;

                        if (r.Destination.Equals("10.0.0.0", StringComparison.OrdinalIgnoreCase) &&
                            r.PrefixLength == 24 && r.NextHop == "0.0.0.0")
                        {
                            has24 = true;
                        }
                        // For the gateway host route any next hop is accepted.
                        if (r.Destination.Equals(TunGateway, StringComparison.OrdinalIgnoreCase) &&
                            r.PrefixLength == 32)
                        {
                            has32 = true;
                        }
                    }
                }

                if (has24 && has32)
                {
                    Log("✅ The tunnel gateway is reachable as a next hop");
                    return;
                }

                if (!has24)
                {
                    RunSystemCommand("netsh",
                        "interface ipv4 add route 10.0.0.0/24 interface=\"VPN Viet Nam\" store=active",
                        ignoreError: true);
                    Log("   🔧 Added the on-link route for the tunnel subnet (10.0.0.0/24)");
                }
                if (!has32)
                {
                    RunSystemCommand("netsh",
                        "interface ipv4 add route 10.0.0.1/32 interface=\"VPN Viet Nam\" store=active",
                        ignoreError: true);
                    Log("   🔧 Added the host route for the tunnel gateway (10.0.0.1/32)");
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not make the tunnel gateway reachable: " + ex.Message);
            }
        }

        private void EnsureTunnelRouteWins(int index)
        {
            try
            {
                List<ForwardRoute> routes = ReadIpForwardTable();
                if (routes == null)
                    return;

                int tunMetric = int.MaxValue;
                int physicalMetric = int.MaxValue;

                foreach (ForwardRoute r in routes)
                {
                    int metric = r.EffectiveMetric;

                    if ((int)r.InterfaceIndex == index &&
                        r.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase) &&
                        r.PrefixLength == 1)
                    {
                        if (metric < tunMetric) tunMetric = metric;
                        continue;
                    }

                    // Same filter as GetPhysicalEffectiveMetric: a /0 route with a real gateway
                    // that is not on the tunnel.
                    if (r.Destination.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase) &&
                        r.PrefixLength == 0 &&
                        r.NextHop != "0.0.0.0" &&
                        !IsTunInterfaceIndex(r.InterfaceIndex))
                    {
                        if (metric < physicalMetric) physicalMetric = metric;
                    }
                }

                if (tunMetric == int.MaxValue)
                {
                    Log("⚠️ The tunnel's split route is not in the routing table");
                    return;
                }
                if (physicalMetric == int.MaxValue)
                {
                    Log("✅ The tunnel route is the only default route — it carries the traffic");
                    return;
                }
                // A tie counts as a loss: tunnel 25 against physical 25 is corrected.
                if (tunMetric < physicalMetric)
                {
                    Log($"✅ The tunnel route wins the metric comparison " +
                        $"(tunnel={tunMetric}, physical={physicalMetric})");
                    return;
                }

                // Example: tunnel 35, physical 25 gives corrected 24; physical 1 gives 1 again,
                // since metrics below 1 are not used.
                int corrected = physicalMetric - 1;
                if (corrected < 1) corrected = 1;

                Log($"⚠️ The physical route wins the metric comparison " +
                    $"(tunnel={tunMetric}, physical={physicalMetric}) — correcting it");

                // This removal also drops the tunnel subnet and gateway host routes.
                RemoveOwnSplitRoutes(preserveNextHop: false);

                string ifClause = " if " + index;
                RunSystemCommand("route",
                    $"add 0.0.0.0 mask 128.0.0.0 {TunGateway} metric {corrected}{ifClause}",
                    ignoreError: false);
                RunSystemCommand("route",
                    $"add 128.0.0.0 mask 128.0.0.0 {TunGateway} metric {corrected}{ifClause}",
                    ignoreError: false);

                Log($"✅ The tunnel route was corrected to metric {corrected}");
            }
            catch (Exception ex)
            {
                Log("⚠️ Could not verify the metric comparison: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when a route on the given interface has exactly this destination, prefix
        /// length and next hop 10.0.0.1. An unreadable table counts as absent.
        /// </summary>
        private bool IsSplitRoutePresent(string destination, int prefixLength, int interfaceIndex)
        {
            try
            {
                List<ForwardRoute> routes = ReadIpForwardTable();
                if (routes == null)
                {
                    return false;
                }

                foreach (ForwardRoute r in routes)
                {
                    if (r.InterfaceIndex != interfaceIndex)
                    {
                        continue;
                    }

                    if (!r.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (r.PrefixLength != prefixLength)
                    {
                        continue;
                    }

                    if (!r.NextHop.Equals(TunGateway, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Copies the IPv4 routing table into managed structs, or returns null when it cannot be
        /// read; an empty list means a readable table with no rows. The unmanaged buffer is freed
        /// in every case.
        /// </summary>
        private static List<ForwardRoute> ReadIpForwardTable()
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                int size = 0;
                // The first call, with no buffer, only reports the required size; any status other
                // than 122, or a size of zero, ends with null.
                int first = GetIpForwardTable(IntPtr.Zero, ref size, true);

                if (first != 122 || size <= 0)
                {
                    return null;
                }

                // The table can change between the two calls; a second call that fails, for
                // example because the table grew, also ends with null.
                buf = Marshal.AllocHGlobal(size);
                int rc = GetIpForwardTable(buf, ref size, true);
                if (rc != 0)
                {
                    return null;
                }

                // The buffer starts with a 4-byte row count; the rows follow right after it.
                int count = Marshal.ReadInt32(buf);
                if (count <= 0)
                {
                    return new List<ForwardRoute>();
                }

                // Rows start 4 bytes into the buffer, right after the count.
                IntPtr rows = IntPtr.Add(buf, 4);
                List<ForwardRoute> list = new List<ForwardRoute>();

                for (int i = 0; i < count; i++)
                {
                    // Each row is 56 bytes, fourteen 4-byte fields; the code reads offsets 0, 4,
                    // 12, 16 and 36.
                    IntPtr row = IntPtr.Add(rows, i * 56);

                    // Addresses are read as raw 32-bit values and turned into text by FormatIp;
                    // the metric at offset 36 is stored as EffectiveMetric.
                    uint rawDest = (uint)Marshal.ReadInt32(row, 0);
                    uint rawMask = (uint)Marshal.ReadInt32(row, 4);
                    uint rawNext = (uint)Marshal.ReadInt32(row, 12);
                    uint rawIf = (uint)Marshal.ReadInt32(row, 16);
                    uint rawMetric = (uint)Marshal.ReadInt32(row, 36);

                    ForwardRoute fr = new ForwardRoute
                    {
                        Destination = FormatIp(rawDest),
                        NetMask = FormatIp(rawMask),
                        PrefixLength = PrefixLengthOf(rawMask),
                        NextHop = FormatIp(rawNext),
                        InterfaceIndex = rawIf,
                        EffectiveMetric = (int)rawMetric
                    };

                    list.Add(fr);
                }
                return list;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Routes are compared as dotted-decimal strings, so every match in this class is string
        /// equality on FormatIp output.
        /// </summary>
        private struct ForwardRoute
        {
            public string Destination;
            public string NetMask;
            public int PrefixLength;
            public string NextHop;
            public uint InterfaceIndex;
            public int EffectiveMetric;
        }

        private static string FormatIp(uint raw)
        {
            try
            {
                byte[] b = new byte[]
                {
                    (byte)(raw & 0xFF),
                    (byte)((raw >> 8) & 0xFF),
                    (byte)((raw >> 16) & 0xFF),
                    (byte)((raw >> 24) & 0xFF),
                };
                return new IPAddress(b).ToString();
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Counts leading one bits, starting from the first octet's top bit, and stops at the first
        /// zero. Raw 0x0080FFFF gives bytes FF FF 80 00 and so 8 + 8 + 1 = 17; a mask of 0 gives 0
        /// and all ones give 32.
        /// </summary>
        private static int PrefixLengthOf(uint rawMask)
        {
            byte[] maskBytes = new byte[]
            {
                (byte)(rawMask & 0xFF),
                (byte)((rawMask >> 8) & 0xFF),
                (byte)((rawMask >> 16) & 0xFF),
                (byte)((rawMask >> 24) & 0xFF),
            };

            int bits = 0;
            foreach (byte b in maskBytes)
            {
                for (int i = 7; i >= 0; i--)
                {
                    if ((b & (1 << i)) != 0)
                        bits++;
                    else
                        return bits;
                }
            }
            return bits;
        }

        /// <summary>
        /// True when any own adapter lists exactly this unicast address. Errors are logged and
        /// reported as false, which callers treat as the adapter not being ready.
        /// </summary>
        private bool VerifyTunAdapterIp(string expectedIp)
        {
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface iface in interfaces)
                {
                    if (!TunnelAdapter.IsOwn(iface.Name))
                        continue;

                    IPInterfaceProperties props = iface.GetIPProperties();

                    foreach (UnicastIPAddressInformation ipInfo in props.UnicastAddresses)
                    {
                        if (ipInfo.Address != null)
                        {
                            string assignedIp = ipInfo.Address.ToString();
                            if (assignedIp == expectedIp)
                                return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ VerifyTunAdapterIp failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Adds a /32 route through the physical gateway, metric 1, for every bypass target: three
        /// fixed addresses, the addresses resolved for the connectivity-check hosts, and the
        /// physical DNS servers. Their traffic then stays outside the tunnel. Per the log line,
        /// this lets Windows keep reporting Internet access.
        /// </summary>
        private void AddNcsiBypassRoutes(string gateway)
        {

            if (string.IsNullOrEmpty(gateway))
            {

                Log("⚠️ NCSI bypass skipped: no physical gateway detected");
                return;
            }

            List<string> targets = GetNcsiBypassTargets();

            Log("🔧 Adding NCSI bypass routes (so Windows reports 'Internet access')...");

            // Without a matching interface the clause is empty and route.exe chooses the interface
            // from the gateway.
            int physicalIfIndex = GetPhysicalInterfaceIndexForGateway(gateway);
            string ifClause = physicalIfIndex > 0 ? " if " + physicalIfIndex : "";

            foreach (string ip in targets)
            {

                // Deleting first keeps the add from failing on an identical route left by an
                // earlier run.
                RunSystemCommand("route", $"delete {ip} mask 255.255.255.255 {gateway}", ignoreError: true);
                RunSystemCommand("route", $"add {ip} mask 255.255.255.255 {gateway} metric 1{ifClause}", ignoreError: false);
            }

            Log($"✅ NCSI bypass routes added ({targets.Count} target(s)" +
                (physicalIfIndex > 0 ? $", pinned to the physical interface {physicalIfIndex}" : "") + ")");
        }

        /// <summary>
        /// Index of the first Up, non-tunnel interface whose gateway text equals the given one
        /// exactly; 0 when none matches or enumeration fails.
        /// </summary>
        private static int GetPhysicalInterfaceIndexForGateway(string gateway)
        {
            if (string.IsNullOrEmpty(gateway)) return 0;

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni == null) continue;
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (TunnelAdapter.IsOwn(ni.Name)) continue;

                    IPv4InterfaceProperties ipv4 = ni.GetIPProperties().GetIPv4Properties();
                    if (ipv4 == null || ipv4.Index <= 0) continue;

                    foreach (GatewayIPAddressInformation gw in ni.GetIPProperties().GatewayAddresses)
                    {
                        if (gw == null || gw.Address == null) continue;
                        // Plain string comparison, so the gateway must be written in the same form
                        // that IPAddress.ToString produces.
                        if (gw.Address.ToString() == gateway)
                            return ipv4.Index;
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Collects the IPv4 DNS servers of every Up, non-tunnel interface, in interface order
        /// without duplicates. An interface whose properties cannot be read is skipped rather than
        /// ending the scan.
        /// </summary>
        private static List<string> GetPhysicalDnsServers()
        {
            List<string> servers = new List<string>();

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni == null) continue;
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (TunnelAdapter.IsOwn(ni.Name)) continue;

                    IPInterfaceProperties ipProps;
                    try
                    {
                        ipProps = ni.GetIPProperties();
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        IPAddressCollection dns = ipProps.DnsAddresses;
                        foreach (IPAddress addr in dns)
                        {
                            if (addr == null) continue;
                            if (addr.AddressFamily != AddressFamily.InterNetwork) continue;

                            string ip = addr.ToString();
                            if (string.IsNullOrEmpty(ip) || ip == "0.0.0.0")
                                continue;

                            // Duplicates are dropped, so a resolver shared by two adapters is
                            // queried and routed once.
                            if (!servers.Contains(ip))
                                servers.Add(ip);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return servers;
        }

        /// <summary>
        /// Builds the full bypass list: three fixed addresses, then the probe-host addresses, then
        /// the DNS servers, keeping the first occurrence of each. Every call sends live DNS
        /// queries, so the teardown in RemoveNcsiBypassRoutes deletes routes for whatever the hosts
        /// resolve to at that moment.
        /// </summary>
        private static List<string> GetNcsiBypassTargets()
        {
            List<string> targets = new List<string>();

            string[] staticTargets = new[]
            {

                "131.107.255.255",

                "23.53.42.42",

                "64.112.222.137",
            };
            foreach (string ip in staticTargets)
            {
                if (!targets.Contains(ip))
                    targets.Add(ip);
            }

            // This list starts with the same three fixed addresses; the duplicate check keeps the
            // output unchanged.
            foreach (string ip in GetNcsiBypassProbeAddresses())
            {
                if (!targets.Contains(ip))
                    targets.Add(ip);
            }

            // DNS servers come last, so a server is routed around the tunnel along with the probe
            // targets.
            foreach (string dns in GetPhysicalDnsServers())
            {
                if (!targets.Contains(dns))
                    targets.Add(dns);
            }

            return targets;
        }

        /// <summary>
        /// Resolves four connectivity-check host names in parallel, querying the physical
        /// interfaces' DNS servers directly over UDP rather than through Dns, and returns the three
        /// fixed addresses plus every IPv4 answer.
        /// </summary>
        private static List<string> GetNcsiBypassProbeAddresses()
        {
            List<string> addresses = new List<string>();

            try
            {
                // Added first, so the list is never empty even when every lookup fails.
                addresses.Add("131.107.255.255");
                addresses.Add("23.53.42.42");
                addresses.Add("64.112.222.137");

                string[] hosts = new[]
                {
                    "www.msftconnecttest.com",
                    "dns.msftconnecttest.com",
                    "www.msftncsi.com",
                    "dns.msftncsi.com",
                };
                // One task per host; each can take up to 1.2 s for every resolver it tries.
                Task<string[]>[] resolveTasks = new Task<string[]>[hosts.Length];
                for (int i = 0; i < hosts.Length; i++)
                {
                    string host = hosts[i];
                    resolveTasks[i] = Task.Run(() => ResolveHostAddresses(host).ToArray());
                }
                // QueryDnsA catches its own errors, so the tasks complete normally; any other
                // exception ends the method with what has been added so far.
                Task.WaitAll(resolveTasks);
                foreach (Task<string[]> rt in resolveTasks)
                {
                    if (rt == null) continue;
                    string[] list = rt.Result;
                    foreach (string ip in list)
                    {
                        if (string.IsNullOrEmpty(ip)) continue;
                        if (!addresses.Contains(ip))
                            addresses.Add(ip);
                    }
                }
            }
            catch { }

            return addresses;
        }

        /// <summary>
        /// Asks the physical DNS servers in order and stops at the first that returns any A record,
        /// so with one working resolver only that one's answers are used.
        /// </summary>
        private static IEnumerable<string> ResolveHostAddresses(string host)
        {
            List<string> results = new List<string>();

            List<string> resolvers = GetPhysicalDnsServers();
            foreach (string resolver in resolvers)
            {
                foreach (string ip in QueryDnsA(host, resolver, 1200))
                {
                    if (!results.Contains(ip))
                        results.Add(ip);
                }
                // Stopping here means a slow first resolver delays the next one by up to its full
                // timeout.
                if (results.Count > 0)
                    break;
            }

            return results;
        }

        /// <summary>
        /// Sends one A query for the host to the resolver on UDP port 53 and reads one reply. It
        /// returns the IPv4 addresses found in the answer section, or whatever was parsed before an
        /// error or timeout. The reply's ID and flags are not examined.
        /// </summary>
        private static IEnumerable<string> QueryDnsA(string host, string resolver, int timeoutMs)
        {
            List<string> results = new List<string>();

            try
            {
                byte[] query = BuildDnsQuery(host);

                byte[] response;
                using (UdpClient udp = new UdpClient())
                {
                    // Receive throws a SocketException after this many milliseconds; the catch
                    // below turns that into an empty result.
                    udp.Client.ReceiveTimeout = timeoutMs;
                    udp.Client.SendTimeout = timeoutMs;
                    udp.Send(query, query.Length, resolver, 53);

                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    response = udp.Receive(ref remote);
                }

                // Header counts are big-endian 16-bit values: bytes 6 and 7 hold the answer count,
                // so 0x00 0x02 means two answers.
                int answers = (response[6] << 8) | response[7];
                int idx = 12;
                // Each question is a name followed by 4 bytes of type and class, so the answers
                // start after those.
                for (int q = (response[4] << 8) | response[5]; q > 0; q--)
                    idx = SkipDnsName(response, idx) + 4;

                int i = 0;
                while (i < answers)
                {

                    idx = SkipDnsName(response, idx);
                    // Each answer needs 10 fixed bytes after its name: type 2, class 2, TTL 4,
                    // data length 2.
                    if (idx + 10 > response.Length) break;

                    // Only the type is checked; class and TTL are skipped.
                    int type = (response[idx] << 8) | response[idx + 1];

                    int rdlength = (response[idx + 8] << 8) | response[idx + 9];
                    idx += 10;

                    if (type == 0x0001 && rdlength == 4 && idx + 4 <= response.Length)
                    {
                        string ip = new IPAddress(
                            new byte[] { response[idx], response[idx + 1], response[idx + 2], response[idx + 3] }).ToString();
                        if (!results.Contains(ip))
                            results.Add(ip);
                    }

                    idx += rdlength;
                    i++;
                }
            }
            catch
            {

            }

            return results;
        }

        /// <summary>
        /// Builds a standard DNS query packet: a 12-byte header with a fixed ID, recursion
        /// requested and one question, then the length-prefixed labels of the host, a zero
        /// terminator, and type A, class IN.
        /// </summary>
        private static byte[] BuildDnsQuery(string host)
        {
            List<byte> q = new List<byte>();

            // Two bytes of ID, then flags 0x0100 with only the recursion-desired bit set.
            q.Add(0x4b); q.Add(0x33);
            q.Add(0x01); q.Add(0x00);
            q.Add(0x00); q.Add(0x01);
            q.Add(0x00); q.Add(0x00);
            q.Add(0x00); q.Add(0x00);
            q.Add(0x00); q.Add(0x00);

            // "a.bc" becomes 01 'a' 02 'b' 'c'; empty labels, such as from a trailing dot, are
            // skipped.
            string[] labels = host.Split(new[] { '.' });
            foreach (string lbl in labels)
            {
                if (lbl.Length == 0)
                    continue;
                byte[] labelBytes = Encoding.ASCII.GetBytes(lbl);
                // A label longer than 63 bytes cannot be length-prefixed in one byte under the DNS
                // format, so it is left out and the query names a different host.
                if (labelBytes.Length > 63) continue;
                q.Add((byte)labelBytes.Length);
                q.AddRange(labelBytes);
            }

            q.Add(0x00);

            // Type 1 (A) followed by class 1 (IN), each two bytes big-endian.
            q.Add(0x00); q.Add(0x01);

            q.Add(0x00); q.Add(0x01);

            return q.ToArray();
        }

        /// <summary>
        /// Returns the offset just past a DNS name. A zero byte ends it (+1); a byte with both top
        /// bits set is a 2-byte compression pointer, which also ends it; any other byte is a label
        /// length to jump over. At offset 12, 03 'w' 'w' 'w' 00 returns 17.
        /// </summary>
        private static int SkipDnsName(byte[] data, int offset)
        {
            while (offset < data.Length)
            {
                byte len = data[offset];
                if (len == 0)
                    return offset + 1;
                // A pointer is not followed; the name always ends after its two bytes, for example
                // C0 0C at offset 30 returns 32.
                if ((len & 0xC0) == 0xC0)
                    return offset + 2;
                offset += len + 1;
            }
            return offset;
        }

        /// <summary>
        /// Deletes the /32 bypass routes for the current bypass list. With a gateway it first
        /// deletes the gateway-specific route, then in all cases every route to that destination.
        /// </summary>
        private void RemoveNcsiBypassRoutes(string gateway)
        {
            foreach (string ip in GetNcsiBypassTargets())
            {
                if (!string.IsNullOrEmpty(gateway))
                    RunSystemCommand("route", $"delete {ip} mask 255.255.255.255 {gateway}", ignoreError: true);

                // Both callers pass null, so only this destination-wide delete runs.
                RunSystemCommand("route", $"delete {ip}", ignoreError: true);
            }
        }

        /// <summary>
        /// Guards the refresh with a log-only catch so a failure never ends route setup.
        /// </summary>
        private void RefreshNetworkConnectivityIndicator()
        {
            try
            {
                RefreshConnectivityViaShell();
            }
            catch (Exception ex)
            {
                Log("   ⚠️ Could not refresh the connectivity indicator: " + ex.Message);
            }
        }

        /// <summary>
        /// Queues the change notifications on a pool thread and logs right away; the log line does
        /// not wait for them to run.
        /// </summary>
        private void RefreshConnectivityViaShell()
        {
            try
            {
                // Not awaited; any exception inside is swallowed.
                Task.Run(() =>
                {
                    try
                    {
                        NotifyAddrChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        NotifyRouteChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                });
                Log("   🔄 Connectivity indicator refreshed (adapter left untouched)");
            }
            catch (Exception ex)
            {
                Log("   ⚠️ Could not refresh the connectivity indicator: " + ex.Message);
            }
        }

        /// <summary>
        /// With no tunnel index it does nothing. Otherwise a pool thread re-sets the tunnel's own
        /// interface index and sends a shell change notice and the address and route change calls,
        /// each wrapped so a failure does not skip the rest.
        /// </summary>
        private void ForceImmediateConnectivityProbe()
        {
            try
            {
                int tunIndex = GetTunInterfaceIndex();
                if (tunIndex <= 0) return;

                Task.Run(() =>
                {
                    try
                    {
                        // Both arguments are the same index, so the interface is not renumbered.
                        SetInterfaceIndex((uint)tunIndex, (uint)tunIndex);
                    }
                    catch { }

                    try { NotifyConnectionProfileChanged(); }
                    catch { }

                    try
                    {
                        NotifyAddrChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        NotifyRouteChange(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The event constant is passed through without flags or items.
        /// </summary>
        private static void NotifyConnectionProfileChanged()
        {
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Removes what SetupTunRouting added: the server host route when the address resolves to
        /// IPv4, all own split and next-hop routes, the IPv6 default on the tunnel, and the bypass
        /// routes. Every error is swallowed.
        /// </summary>
        private void CleanupTunRouting(string serverAddress)
        {
            try
            {

                // The address is resolved again here; if it no longer resolves to IPv4, the server
                // host route is left in place.
                string serverIp = ResolveDomainToIp(serverAddress);
                Log("🔧 Cleaning up TUN routes...");

                // Deletes every route to the server address, whatever gateway it uses.
                if (IPAddress.TryParse(serverIp, out _))
                    RunSystemCommand("route", $"delete {serverIp}", ignoreError: false);

                RemoveOwnSplitRoutes(preserveNextHop: false);

                RunSystemCommand("netsh", "interface ipv6 delete route ::/0 interface=\"VPN Viet Nam\"", ignoreError: true);

                RemoveNcsiBypassRoutes(null);
                Log("✅ TUN routing cleaned up.");
            }
            catch { }
        }

        /// <summary>
        /// Returns true only after the core runs, the chosen mode is verified, state is saved and
        /// the status event has fired; every failure disconnects and returns false. config must not
        /// be null. With killExisting false, running cores are neither disconnected nor killed
        /// first.
        /// </summary>
        public bool Connect(VlessConfig config, bool killExisting = true, bool forceTunMode = false)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Waits for CleanupOnStartup so it cannot kill the core started below.
            WaitForStartupCleanup();
            Log($"[TIMING] startup cleanup wait done: {sw.ElapsedMilliseconds} ms");

            try
            {
                // While this is true, the core's Exited handler leaves failures to the checks in
                // this method.
                _connectInProgress = true;
                Log("=== START CONNECTION PROCESS ===");
                Log($"[TUN-DEBUG] forceTunMode param received: {forceTunMode}");

                LastCoreError = null;
                _realityVerificationFailed = false;
                UsedTunFallback = false;
                LastTunFailureReason = null;
                LastTunDiagnostics = null;

                Log($"🔍 Resolving IP for server: {config.Server}...");
                // Resolution happens before any Disconnect below, and Disconnect clears
                // currentServerIp.
                currentServerIp = ResolveDomainToIp(config.Server);
                Log($"[TIMING] DNS resolve done: {sw.ElapsedMilliseconds} ms");
                Log($"✅ Server IP resolved: {currentServerIp}");

                // Disconnect also raises OnConnectionStatusChanged with false before the new
                // attempt.
                if (IsConnected() && killExisting)
                {
                    Log("⚠️ Already connected. Disconnecting old connection...");
                    Disconnect();
                }

                if (killExisting)
                {
                    Log("🔧 Killing all existing core processes...");
                    KillAllCoreProcesses();
                }

                // Disconnect still runs so no proxy or routes from the killed session remain.
                if (!IsCoreInstalled())
                {
                    Log($"❌ {coreType}.exe not found at: {corePath}");
                    Disconnect();
                    return false;
                }

                Log($"✅ Using {coreType}: {corePath}");
                Log($"✅ Core directory: {coreDirectory}");

                DetectMachineKind();
                // The driver results are only logged; the TUN decision below uses
                // IsWintunInstalled and IsRunningAsAdministrator.
                DriverCheckResult driverCheck = DriverManager.RunAllChecks(Log);
                Log("[DRIVER] The driver check finished: "
                    + $"TUN usable = {driverCheck.CanUseTun}, "
                    + $"virtual machine = {driverCheck.IsVirtualMachine}, "
                    + $"needs elevation = {driverCheck.NeedsElevation}");

                // Runs in both modes, before RemoveStaleTunAdapter's own check in TUN mode.
                DriverManager.RemoveStaleAdapter(Log);

                Log($"[TUN-DEBUG] coreDirectory contains wintun.dll: {File.Exists(Path.Combine(coreDirectory ?? "", "wintun.dll"))}");
                Log($"[TUN-DEBUG] IsWintunInstalled: {IsWintunInstalled()}");
                Log($"[TUN-DEBUG] IsRunningAsAdministrator: {IsRunningAsAdministrator()}");

                bool enableTunMode = false;
                bool proxyFallbackDone = false;

                // TUN needs all three: the caller's request, Wintun and admin rights. A request
                // without the prerequisites becomes proxy mode with UsedTunFallback set.
                if (forceTunMode)
                {

                    if (IsWintunInstalled() && IsRunningAsAdministrator())
                    {
                        Log("✅ User requested TUN Mode + Wintun + Admin → ENABLING TUN");
                        enableTunMode = true;
                    }
                    else
                    {

                        if (!IsWintunInstalled())
                            Log("⚠️ User requested TUN Mode but wintun.dll not found!");
                        if (!IsRunningAsAdministrator())
                            Log("⚠️ User requested TUN Mode but not running as Admin!");

                        Log("   TUN Mode requires wintun.dll next to sing-box.exe AND Admin rights.");
                        Log("   Falling back to Proxy Mode");
                        enableTunMode = false;

                        // Because this is set, the proxy branch later skips its connectivity
                        // probe.
                        UsedTunFallback = true;
                    }
                }
                else
                {

                    Log("ℹ️ User did not request TUN Mode → using Proxy Mode");

                    if (IsWintunInstalled() && IsRunningAsAdministrator())
                    {
                        Log("   (TUN could be enabled via the checkbox if desired.)");
                    }
                    else
                    {
                        if (!IsWintunInstalled())
                            Log("   Reason: Wintun not found");
                        if (!IsRunningAsAdministrator())
                            Log("   Reason: Not running as Administrator");
                    }

                    enableTunMode = false;
                }

                if (enableTunMode && IsVirtualMachine)
                {
                    Log($"🖥️ This is a virtual machine — the TUN setup gets {TunRoutingTimeoutMs / 1000} s "
                        + "instead of 8 s, because the hypervisor has to create the virtual adapter first.");
                }

                // Set before the core starts so a failure path can clear it and the acceptance
                // check below can test it.
                tunModeActive = enableTunMode;

                if (enableTunMode)
                {

                    RemoveStaleTunAdapter();
                    Log($"[TIMING] stale adapter cleanup done: {sw.ElapsedMilliseconds} ms");
                }

                Log("🔧 Generating config.json...");

                // Also stores the server in currentServerAddress for later route cleanup.
                string configContent = GenerateCoreConfig(config, enableTunMode);

                // The file is overwritten on every attempt, including the retries and fallbacks
                // below.
                string configPath = Path.Combine(coreDirectory, "config.json");

                try
                {
                    File.WriteAllText(configPath, configContent);
                    Log("✅ Config created: " + configPath);
                }
                catch (Exception ex)
                {
                    Log("❌ Cannot write config.json: " + ex.Message);
                    Disconnect();
                    return false;
                }

                if (!File.Exists(configPath))
                {
                    Log("❌ Config file not found after creation: " + configPath);
                    Disconnect();
                    return false;
                }

                long fileSize = new FileInfo(configPath).Length;
                Log($"✅ Config file verified: {fileSize} bytes");

                Log($"✅ Connecting to {config.Server}:{config.Port}...");

                Log("🚀 Starting core process...");

                // DiagnoseTunFailure runs even in proxy mode, so the TUN diagnostics also explain
                // plain start failures.
                if (!StartCoreProcess(configPath))
                {
                    Log("❌ Failed to start core process");
                    tunModeActive = false;
                    DiagnoseTunFailure("the core process could not be started");
                    Disconnect();
                    return false;
                }

                Log("⏳ Checking that the core stays alive...");
                // Up to 4 × 100 ms, about 400 ms, to catch a core that rejects its config; the
                // loop ends early on exit.
                for (int i = 0; i < 4 && coreProcess != null && !coreProcess.HasExited; i++)
                {
                    Thread.Sleep(100);
                }

                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("❌ Core process exited immediately");
                    if (coreProcess != null)
                        Log($"   Exit code: {coreProcess.ExitCode}");

                    // Only TUN mode gets a retry; in proxy mode an early exit is final.
                    if (enableTunMode)
                    {

                        Log("⚠️ TUN Mode failed. Retrying with minimal routing (no geosite rules)...");
                        // The same settings without the ad rule set. If rewriting fails, the old
                        // file is started again.
                        configContent = GenerateCoreConfigSafe(config, true);
                        try
                        {
                            File.WriteAllText(configPath, configContent);
                            Log($"   Regenerated config (TUN, no geosite): {configContent.Length} chars");
                        }
                        catch (Exception wex)
                        {
                            Log("   ❌ Failed to rewrite config: " + wex.Message);
                        }

                        if (StartCoreProcess(configPath))
                        {
                            // A fixed 2 s, longer than the first check, before trusting the
                            // retried core.
                            Thread.Sleep(2000);
                            if (coreProcess != null && !coreProcess.HasExited)
                            {
                                Log("✅ Retry successful! TUN Mode ACTIVE (minimal routing)");
                                goto ProcessStarted;
                            }
                        }

                        Log("❌ Minimal-routing TUN retry failed as well.");
                        DiagnoseTunFailure("the core exited immediately with a TUN configuration");
                        // Proxy fallback stops the core, rewrites the config without TUN and
                        // validates the proxy; on success the flow continues at ProcessStarted in
                        // proxy mode.
                        if (CanFallbackToProxy() && FallbackToProxyMode(config, configPath))
                        {
                            Log("✅ Continued in the system proxy mode.");
                            proxyFallbackDone = true;
                        }
                        else
                        {
                            Disconnect();
                            return false;
                        }
                    }
                    else
                    {
                        // tunModeActive is already false in proxy mode; this keeps the reset
                        // explicit on this path.
                        tunModeActive = false;
                        DiagnoseTunFailure("the core exited immediately");
                        Disconnect();
                        return false;
                    }
                }

// Reached by falling through, or by the goto after a successful retry; on every path coreProcess
// refers to a running core.
ProcessStarted:

                Log($"✅ {coreType} started successfully (PID: {coreProcess.Id})!");
                Log("✅ ════════════════════════════════════");

                // A successful retry leaves tunModeActive true, so it takes this branch; after a
                // proxy fallback the proxy branch runs instead.
                if (tunModeActive && enableTunMode && !proxyFallbackDone)
                {
                    Log("✅ TUN Mode: ACTIVE (VPN thực - route TẤT CẢ traffic)");
                    Log($"✅ Virtual Network: {TunClientAddress}");
                    Log($"✅ Gateway: {TunGateway}");
                    Log("✅ ALL applications will use VPN (including games)");

                    // SetupTunRouting returns immediately; the wait on the next line is the real
                    // synchronization.
                    ActiveMode = ConnectionMode.Tun;
                    SetupTunRouting(currentServerIp);

                    // false means the timeout ran out; the adapter and routes are still checked
                    // below either way.
                    bool routingReady = _tunRoutingDone.Wait(TunRoutingTimeoutMs);
                    Log($"[TIMING] TUN routing wait done: {sw.ElapsedMilliseconds} ms (ready={routingReady})");

                    // Re-reads the state the routing task should have produced: address present
                    // and both /1 halves with next hop 10.0.0.1. Any gap means TUN is not
                    // accepted.
                    int tunAcceptIfIndex = GetTunInterfaceIndex();
                    if (!routingReady
                        || tunAcceptIfIndex <= 0
                        || !VerifyTunAdapterIp(TunAdapterIp)
                        || !IsSplitRoutePresent("0.0.0.0", 1, tunAcceptIfIndex)
                        || !IsSplitRoutePresent("128.0.0.0", 1, tunAcceptIfIndex))
                    {
                        Log("❌ TUN routing is not ready; refusing to report a proxy-only connection as a working tunnel");
                        DiagnoseTunFailure("the TUN adapter or its routes could not be created");
                        if (CanFallbackToProxy() && FallbackToProxyMode(config, configPath))
                        {
                            Log("✅ Continued in the system proxy mode.");
                            proxyFallbackDone = true;
                        }
                        else
                        {
                            Disconnect();
                            return false;
                        }
                    }

                    if (!proxyFallbackDone)
                    {
                        Log("✅ TUN address and both IPv4 split routes are ready");

                        // Captured before the probe; if a Disconnect happens while the probe runs,
                        // the comparison below notices.
                        int acceptanceGeneration = _routingGeneration;
                        try
                        {
                            // Validate is treated as throwing on failure: any exception that is
                            // not a REALITY rejection goes to the outer catch, which disconnects
                            // and returns false.
                            TunConnectivityProbe.Validate(
                                TunAdapterIp,
                                tunAcceptIfIndex,
                                config.ExpectedExitIp,
                                Log);
                        }
                        catch (Exception tunAcceptEx)
                        {
                            // The rejection is detected either from the sticky flag or from the
                            // text of LastCoreError.
                            if (!IsRealityVerificationFailure())
                                throw;

                            Log("⚠️ REALITY handshake was rejected by the server.");
                            Log("   ↩ Retrying without the XTLS Vision flow (REALITY stays enabled)...");

                            if (!RetryWithoutFlow(config, configPath, enableTunMode))
                            {
                                Log("❌ The retry without XTLS Vision failed as well.");
                                throw tunAcceptEx;
                            }

                            // The retry restarts the core, so the adapter index is read again
                            // before the second probe.
                            int retryIfIndex = GetTunInterfaceIndex();
                            if (retryIfIndex <= 0)
                            {
                                Log("❌ The TUN adapter did not come back after the fallback restart.");
                                throw tunAcceptEx;
                            }

                            tunAcceptIfIndex = retryIfIndex;
                            acceptanceGeneration = _routingGeneration;
                            TunConnectivityProbe.Validate(
                                TunAdapterIp,
                                tunAcceptIfIndex,
                                config.ExpectedExitIp,
                                Log);
                        }

                        // Even a passing probe is rejected if the generation moved or the core
                        // died meanwhile.
                        if (acceptanceGeneration != _routingGeneration
                            || coreProcess == null
                            || coreProcess.HasExited)
                        {
                            throw new InvalidOperationException("TUN disconnected during network acceptance");
                        }

                        Log($"[TIMING] TUN accepted before connected notification: {sw.ElapsedMilliseconds} ms");
                    }
                }

                // Runs for proxy mode chosen up front and after a fallback from TUN.
                if (proxyFallbackDone || !(tunModeActive && enableTunMode))
                {
                    Log("✅ Proxy Mode: ACTIVE");
                    ActiveMode = ConnectionMode.SystemProxy;

                    Log("🔧 Enabling Windows system proxy...");
                    // Points the system proxy at the HTTP inbound on port 10809, which
                    // GenerateCoreConfigCore always adds; failure only logs.
                    if (ProxyManager.EnableProxy("127.0.0.1:10809"))
                    {

                        var proxyStatus = ProxyManager.GetProxyStatus();
                        Log("✅ Windows proxy enabled: " + proxyStatus.ProxyServer);
                        Log("   Bypass: " + proxyStatus.ProxyOverride);
                        Log("✅ Proxy will auto-disable on disconnect");
                    }
                    else
                    {
                        Log("⚠️ Could not enable Windows proxy automatically");
                        Log("   You may need to set it manually in Windows Settings");
                    }

                    Log("⚠️ Only apps supporting proxy will work");
                    Log("💡 To enable TUN Mode: Run as Admin + Install wintun.dll");

                    // Skipped when UsedTunFallback is set: FallbackToProxyMode has already probed,
                    // and a requested-but-unavailable TUN goes without a probe.
                    if (!UsedTunFallback)
                    {
                        try
                        {
                            ProxyConnectivityProbe.Validate(
                                "127.0.0.1:10809",
                                config.ExpectedExitIp,
                                Log);
                        }
                        catch (Exception proxyAcceptEx)
                        {
                            if (!IsRealityVerificationFailure())
                                throw;

                            Log("⚠️ REALITY handshake was rejected by the server.");
                            Log("   ↩ Retrying without the XTLS Vision flow (REALITY stays enabled)...");

                            if (!RetryWithoutFlow(config, configPath, enableTunMode))
                            {
                                Log("❌ The retry without XTLS Vision failed as well.");
                                throw proxyAcceptEx;
                            }

                            ProxyConnectivityProbe.Validate(
                                "127.0.0.1:10809",
                                config.ExpectedExitIp,
                                Log);
                        }
                    }
                }

                Log("✅ SOCKS5 Proxy: 127.0.0.1:10808");
                Log("✅ HTTP Proxy:   127.0.0.1:10809");
                Log("✅ ════════════════════════════════════");

                // VlessUrl is rebuilt with ToVlessUrl, so link parameters this class does not
                // model are not saved. CleanupOnStartup later reads IsConnected from this state.
                var state = new ConnectionState
                {
                    IsConnected = true,
                    ConfigName = config.GetDisplayName(),
                    ServerAddress = config.Server,
                    ServerPort = config.Port,
                    LastConnected = DateTime.Now,
                    VlessUrl = config.ToVlessUrl(),
                    UUID = config.UUID
                };
                StateManager.SaveState(state);

                // Raised only after the state is saved.
                OnConnectionStatusChanged?.Invoke(this, true);
                Log("=== CONNECTION SUCCESSFUL ===");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from probing, file writes or routing ends here; Disconnect removes
                // whatever was set up.
                Log("❌ EXCEPTION in Connect(): " + ex.Message);
                Log("❌ Stack Trace: " + ex.StackTrace);
                tunModeActive = false;

                Disconnect();
                return false;
            }
            finally
            {
                // From here on, a core exit counts as a dropped tunnel and triggers the Exited
                // handler's Disconnect.
                _connectInProgress = false;
            }
        }

        /// <summary>
        /// True when a REALITY rejection was seen on stderr at any point since the last reset, or
        /// when the last stored error says so.
        /// </summary>
        private bool IsRealityVerificationFailure()
        {
            if (_realityVerificationFailed)
                return true;

            return IsRealityVerificationMessage(LastCoreError);
        }

        /// <summary>
        /// Case-insensitive match on four rejection phrases; null or empty never matches.
        /// </summary>
        private static bool IsRealityVerificationMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            return message.IndexOf("reality verification failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("reality handshake failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("reality authentication failed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("failed to verify reality", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Restarts the core without the Vision flow, keeping REALITY, and restores TUN routing
        /// when needed. Returns false at once when no Vision flow applies, so configs without one
        /// rethrow the original error.
        /// </summary>
        private bool RetryWithoutFlow(VlessConfig config, string configPath, bool enableTunMode)
        {
            if (string.IsNullOrEmpty(EffectiveFlow(config)))
                return false;

            try
            {
                // The flag makes the Exited handler ignore this deliberate stop.
                _coreRestartInProgress = true;
                try
                {
                    StopCoreProcess();
                }
                finally
                {
                    _coreRestartInProgress = false;
                }

                // Clears both error signals so a rejection on the new run can be recognised.
                LastCoreError = null;
                _realityVerificationFailed = false;
                string noFlowConfig = GenerateCoreConfigWithoutFlow(config, enableTunMode, useGeositeRules: true);
                File.WriteAllText(configPath, noFlowConfig);
                Log($"   Regenerated config without the Vision flow: {noFlowConfig.Length} chars");

                if (!StartCoreProcess(configPath))
                {
                    Log("   ❌ The core did not start with the fallback configuration.");
                    return false;
                }

                // Up to 20 × 100 ms, about 2 s, for the new core to prove it stays up.
                for (int i = 0; i < 20 && coreProcess != null && !coreProcess.HasExited; i++)
                {
                    Thread.Sleep(100);
                }

                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("   ❌ The core exited immediately with the fallback configuration.");
                    return false;
                }

                // Restarting the core rebuilds the adapter, so the routes have to be set up again.
                if (tunModeActive && enableTunMode)
                {
                    SetupTunRouting(currentServerIp);
                    // The wait result is ignored; the checks below decide.
                    _tunRoutingDone.Wait(TunRoutingTimeoutMs);
                    int tunIf = GetTunInterfaceIndex();
                    if (tunIf <= 0
                        || !VerifyTunAdapterIp(TunAdapterIp)
                        || !IsSplitRoutePresent("0.0.0.0", 1, tunIf)
                        || !IsSplitRoutePresent("128.0.0.0", 1, tunIf))
                    {
                        Log("   ❌ The TUN routing was not restored for the fallback attempt.");
                        return false;
                    }
                }

                Log("   ✅ The fallback configuration is running.");
                return true;
            }
            catch (Exception ex)
            {
                Log("   ❌ The fallback attempt failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the TUN diagnostics, stores the results and a user message, and logs the message
        /// with every line prefixed by [DIAG].
        /// </summary>
        private void DiagnoseTunFailure(string reason)
        {
            Log("[DIAG] The TUN mode failed: " + reason);
            try
            {
                LastTunDiagnostics = TunDiagnostics.RunAll(coreDirectory, Log);
                LastTunFailureReason = TunDiagnostics.BuildUserMessage(LastTunDiagnostics, UsedTunFallback);
                Log("[DIAG] " + LastTunFailureReason.Replace("\n", "\n[DIAG] "));
            }
            catch (Exception ex)
            {
                Log("[DIAG] The diagnostics could not be run: " + ex.Message);
                // LastTunDiagnostics keeps its previous value here, which is null within a
                // Connect.
                LastTunFailureReason = "The TUN mode failed: " + reason;
            }
        }

        /// <summary>
        /// The only precondition is an installed core.
        /// </summary>
        public bool CanFallbackToProxy()
        {
            if (!IsCoreInstalled())
                return false;

            return true;
        }

        /// <summary>
        /// Stops the core, writes a proxy-only config, starts it, waits up to 2 s, sets the
        /// proxy-mode flags and validates the HTTP proxy. Returns false on any failure; Connect
        /// then disconnects.
        /// </summary>
        private bool FallbackToProxyMode(VlessConfig config, string configPath)
        {
            Log("🔄 Falling back to the system proxy mode so the connection still works...");
            try
            {
                StopCoreProcess();

                // The full variant: geosite rules and the Vision flow are kept.
                string proxyConfig = GenerateCoreConfig(config, enableTunMode: false);
                File.WriteAllText(configPath, proxyConfig);
                Log($"   Regenerated config for the proxy mode: {proxyConfig.Length} chars");

                if (!StartCoreProcess(configPath))
                {
                    Log("   ❌ The core did not start in the proxy mode.");
                    return false;
                }

                for (int i = 0; i < 20 && coreProcess != null && !coreProcess.HasExited; i++)
                {
                    Thread.Sleep(100);
                }
                if (coreProcess == null || coreProcess.HasExited)
                {
                    Log("   ❌ The core exited immediately in the proxy mode.");
                    return false;
                }

                // Set before the probe, so a failed probe leaves these values as Connect tears
                // down.
                tunModeActive = false;
                UsedTunFallback = true;
                ActiveMode = ConnectionMode.SystemProxy;

                // Throws on failure, which the catch turns into false.
                ProxyConnectivityProbe.Validate(
                    "127.0.0.1:10809",
                    config.ExpectedExitIp,
                    Log);

                Log("   ✅ The proxy mode is working.");
                return true;
            }
            catch (Exception ex)
            {
                Log("   ❌ The fallback to the proxy mode failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Kills the tracked core, waits up to 3 s, then disposes it and clears the field in every
        /// case. Routes and the system proxy are not touched.
        /// </summary>
        private void StopCoreProcess()
        {
            if (coreProcess == null)
                return;

            try
            {
                if (!coreProcess.HasExited)
                {
                    Log($"   Stopping the core process (PID: {coreProcess.Id})...");
                    coreProcess.Kill();
                    coreProcess.WaitForExit(3000);
                }
            }
            catch (Exception ex)
            {
                Log("   ⚠️ Error while stopping the core: " + ex.Message);
            }
            finally
            {
                // Runs even when Kill threw.
                try { coreProcess.Dispose(); } catch { }
                coreProcess = null;
            }
        }

        /// <summary>
        /// Checks the files, builds a hidden process with redirected output, wires the log and exit
        /// handlers, starts it and registers it with CoreProcessCleaner. Returns false on a missing
        /// file, Start returning false, or any exception.
        /// </summary>
        private bool StartCoreProcess(string configPath)
        {
            try
            {
                Log("🔧 Starting " + coreType + " process...");
                Log("   Executable: " + corePath);
                Log("   Config: " + configPath);
                Log("   Working Dir: " + coreDirectory);

                if (!File.Exists(corePath))
                {
                    Log("❌ Executable not found: " + corePath);
                    return false;
                }

                FileInfo coreInfo = new FileInfo(corePath);
                Log($"   Executable size: {coreInfo.Length / 1024 / 1024} MB");

                if (!File.Exists(configPath))
                {
                    Log("❌ Config not found: " + configPath);
                    return false;
                }

                FileInfo configInfo = new FileInfo(configPath);
                Log($"   Config size: {configInfo.Length} bytes");

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = corePath,
                    Arguments = "run -c \"" + configPath + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = coreDirectory
                };

                Log("   Command: \"" + psi.FileName + "\" " + psi.Arguments);

                // Overwrites coreProcess, so any earlier handle is no longer tracked by this
                // class.
                coreProcess = new Process { StartInfo = psi };

                coreProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Log("[" + coreType + " OUT] " + e.Data);
                };

                // Only stderr lines feed RecordCoreError; stdout is just logged.
                coreProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        RecordCoreError(e.Data);
                        Log("[" + coreType + " ERR] " + e.Data);
                    }
                };

                // Runs on a thread-pool thread after the core ends. A deliberate restart and an
                // exit during Connect only log; any other exit raises OnTunnelDropped and then
                // calls Disconnect.
                coreProcess.Exited += (s, e) =>
                {
                    int exitCode = -1;
                    try { exitCode = coreProcess?.ExitCode ?? -1; } catch { }
                    Log(string.Format("⚠️ {0} process exited unexpectedly (Exit code: {1})", coreType, exitCode));

                    // Checked first so a restart is not reported as a drop even while Connect is
                    // running.
                    if (_coreRestartInProgress)
                    {
                        Log("   (the core was stopped on purpose for the REALITY fallback)");
                        return;
                    }

                    // Connect's own liveness checks handle the exit and choose retry, fallback or
                    // failure.
                    if (_connectInProgress)
                    {
                        Log("   (the connection is still being set up: Connect checks the core and handles its exit)");
                        return;
                    }

                    try
                    {
                        OnTunnelDropped?.Invoke(this, EventArgs.Empty);
                    }
                    catch { }

                    // Runs on this event thread and clears routes, proxy and state.
                    Disconnect();
                };

                // Set before Start so the Exited handler is attached for the whole process life.
                coreProcess.EnableRaisingEvents = true;

                Log("🚀 Launching process...");
                bool started = coreProcess.Start();

                if (started)
                {
                    // Registered right after Start; output reading must also begin, or the
                    // DataReceived handlers never fire.
                    CoreProcessCleaner.RegisterOwnedProcess(coreProcess);
                    coreProcess.BeginOutputReadLine();
                    coreProcess.BeginErrorReadLine();

                    Log("✅ Process started successfully!");
                    Log($"   Process ID (PID): {coreProcess.Id}");
                    Log("   Process name: " + coreProcess.ProcessName);

                    return true;
                }
                else
                {
                    Log("❌ Process.Start() returned false");
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Covers failures such as a blocked or inaccessible executable; the native code is
                // logged to tell them apart.
                Log($"❌ Win32Exception: {ex.Message}");
                Log($"   Error Code: {ex.NativeErrorCode}");
                return false;
            }
            catch (Exception ex)
            {
                Log($"❌ Exception starting process: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tears everything down in a fixed order and never throws. The generation comes first,
        /// then the proxy, then core processes before and after the tracked one. Routes are always
        /// removed, even in proxy mode. The fields, mode and saved state are reset last, and the
        /// false event is raised only when no exception occurs.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Log("=== DISCONNECTING ===");

                // Incremented before anything is removed, so a routing task still running stops at
                // its next checkpoint instead of re-adding routes.
                _routingGeneration++;

                Log("🔧 Disabling Windows proxy...");
                if (ProxyManager.DisableProxy())
                {
                    Log("✅ Proxy disabled successfully");
                }
                else
                {
                    Log("⚠️ Normal disable failed, trying force clear...");
                    if (ProxyManager.ForceClearProxy())
                    {
                        Log("✅ Proxy force cleared");
                    }
                    else
                    {
                        Log("⚠️ Could not disable proxy automatically");
                    }
                }

                // Kills cores by name first, including untracked ones.
                KillAllCoreProcesses();

                if (coreProcess != null && !coreProcess.HasExited)
                {
                    Log($"Stopping {coreType} process (PID: {coreProcess.Id})...");
                    try
                    {
                        coreProcess.Kill();
                        coreProcess.WaitForExit(3000);
                    }
                    catch (Exception ex)
                    {
                        Log("⚠️ Error killing process: " + ex.Message);
                    }
                    finally
                    {
                        coreProcess.Dispose();
                        coreProcess = null;
                    }
                }

                // A second pass catches a core that appeared while the tracked one was stopped.
                KillAllCoreProcesses();

                Log("🔧 Cleaning up TUN routes (unconditional)...");
                // Unconditional: routes from an earlier TUN session are cleared even when this
                // session was proxy-only.
                CleanupTunRouting(currentServerAddress ?? "");

                tunModeActive = false;
                currentServerAddress = null;
                currentServerIp = null;
                ActiveMode = ConnectionMode.None;

                StateManager.ClearState();

                Log("✅ Disconnected successfully");
                OnConnectionStatusChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                Log("❌ Disconnect error: " + ex.Message);
            }
        }

        /// <summary>
        /// Best-effort reset where each step runs even if the one before it threw. The false event
        /// fires at the end whether or not Disconnect already raised it.
        /// </summary>
        public void ResetBackgroundServices()
        {

            try { PreserveConnectionOnExit = false; Disconnect(); } catch { }
            try { KillAllCoreProcesses(); } catch { }
            try { ProxyManager.ForceClearProxy(); } catch { }
            try { StateManager.ClearState(); } catch { }

            tunModeActive = false;
            // Raised again after Disconnect's own notification.
            OnConnectionStatusChanged?.Invoke(this, false);
            Log("✅ Reset background services completed");
        }

        /// <summary>
        /// Live process check only; it says nothing about routes or the proxy.
        /// </summary>
        public bool IsConnected()
        {
            return coreProcess != null && !coreProcess.HasExited;
        }

        /// <summary>
        /// Adopts the first running process named sing-box, whoever started it, as the tracked
        /// core. It does not set tunModeActive, ActiveMode or the server fields, so IsTunModeActive
        /// stays false and Disconnect has no server address to clean up.
        /// </summary>
        public bool TryAttachExistingCore()
        {
            WaitForStartupCleanup();
            try
            {
                string[] coreExeNames = new[] { "sing-box" };
                foreach (string exeName in coreExeNames)
                {
                    Process[] procs = Process.GetProcessesByName(exeName);
                    if (procs.Length > 0)
                    {
                        // When several cores run, only the first returned is adopted.
                        Process candidate = procs[0];
                        if (!candidate.HasExited)
                        {
                            coreProcess = candidate;
                            coreType = exeName;
                            Log($"ℹ️ Attached to existing {exeName}.exe (PID: {candidate.Id})");
                            OnConnectionStatusChanged?.Invoke(this, true);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ Cannot attach existing core: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Delegates to CoreProcessCleaner and logs only when at least one process was killed.
        /// </summary>
        private void KillAllCoreProcesses()
        {
            int killed = CoreProcessCleaner.KillAll("sing-box manager");

            if (killed > 0)
                Log($"🧹 {killed} core process(es) terminated");
        }

        /// <summary>
        /// Counts either any core known to CoreProcessCleaner or any process named wireguard;
        /// CleanupOnStartup uses this to keep a session.
        /// </summary>
        private static bool IsCoreProcessRunning()
        {

            if (CoreProcessCleaner.IsAnyRunning())
                return true;

            try
            {
                // The returned Process objects are disposed whatever the answer.
                Process[] procs = Process.GetProcessesByName("wireguard");
                try
                {
                    return procs.Length > 0;
                }
                finally
                {
                    foreach (var p in procs) try { p.Dispose(); } catch { }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Standard config: geosite ad blocking when available, Vision flow when applicable.
        /// </summary>
        public string GenerateCoreConfig(VlessConfig config, bool enableTunMode = false)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules: true, omitFlow: false);
        }

        /// <summary>
        /// Same without the ad rule set; used for the TUN retry after an immediate exit.
        /// </summary>
        public string GenerateCoreConfigSafe(VlessConfig config, bool enableTunMode = true)
        {
            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules: false, omitFlow: false);
        }

        internal string GenerateCoreConfigWithoutFlowForTest(VlessConfig config, bool enableTunMode, bool useGeositeRules = true)
            => GenerateCoreConfigWithoutFlow(config, enableTunMode, useGeositeRules);

        /// <summary>
        /// Makes the TUN inbound appear without Wintun or admin rights.
        /// </summary>
        internal bool ForceTunForTest { get; set; }

        internal string GenerateCoreConfigForTest(VlessConfig config, bool enableTunMode, bool useGeositeRules = true)
            => GenerateCoreConfigCore(config, enableTunMode, useGeositeRules, omitFlow: false);

        /// <summary>
        /// Same as the standard config but always without the flow; used by RetryWithoutFlow.
        /// </summary>
        private string GenerateCoreConfigWithoutFlow(VlessConfig config, bool enableTunMode, bool useGeositeRules)
        {

            return GenerateCoreConfigCore(config, enableTunMode, useGeositeRules, omitFlow: true);
        }

        /// <summary>
        /// Builds the whole sing-box JSON: inbounds, the VLESS outbound with transport and TLS,
        /// DNS, route rules and cache file. It stores config.Server in currentServerAddress as a
        /// side effect.
        /// </summary>
        private string GenerateCoreConfigCore(VlessConfig config, bool enableTunMode, bool useGeositeRules, bool omitFlow)
        {
            // Set on every generation, including test calls.
            currentServerAddress = config.Server;

            bool gameMode = config != null && config.GameMode;

            Log($"🔧 Generating config for: {config.Server}:{config.Port}");
            Log("   TUN Mode: " + (enableTunMode ? "ENABLED ✅" : "DISABLED (Proxy Mode)"));
            Log("   Game Mode: " + (gameMode ? "ON 🎮 (optimized for games)" : "OFF"));

            var inbounds = new JArray();

            bool tunConfigured = false;
            // The TUN inbound needs the request plus Wintun and admin rights, or the test flag.
            // tunConfigured then switches on fake-IP DNS, the static hosts and the wider direct
            // rule.
            if (enableTunMode && (ForceTunForTest || (IsWintunInstalled() && IsRunningAsAdministrator())))
            {

                Log("🔧 Adding REAL TUN inbound (type: tun) ...");

                inbounds.Add(new JObject
                {
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = TunnelAdapter.Name,
                    ["address"] = new JArray(TunClientAddress, "10.0.0.1/24"),
                    ["mtu"] = gameMode ? 1500 : 1400,
                    ["stack"] = "system",
                    ["strict_route"] = false,
                    ["auto_route"] = false
                });

                Log($"✅ TUN inbound added (interface=VPN Viet Nam, address=10.0.0.2/24 + 10.0.0.1/24, stack=system, mtu={(gameMode ? 1500 : 1400)})");
                tunConfigured = true;
            }

            // SOCKS on 10808 and HTTP on 10809 exist in every mode; the system proxy and the proxy
            // probe use 10809.
            inbounds.Add(new JObject
            {
                ["type"] = "socks",
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = 10808,
                ["udp_fragment"] = !gameMode
            });

            // Connect logs both ports and points the system proxy here, so these numbers must
            // match those calls.
            inbounds.Add(new JObject
            {
                ["type"] = "http",
                ["tag"] = "http-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = 10809
            });

            // Uses the resolved IP when Connect found one, so the core does not need DNS to reach
            // the server; otherwise the host name.
            var proxyOutbound = new JObject
            {
                ["type"] = "vless",
                ["tag"] = "proxy",
                ["server"] = currentServerIp ?? config.Server,
                ["server_port"] = config.Port,
                ["uuid"] = config.UUID,
                ["packet_encoding"] = "xudp"
            };

            // With omitFlow the flow is dropped, and the log line appears only when a flow would
            // otherwise apply.
            var effectiveFlow = omitFlow ? null : EffectiveFlow(config);
            if (!string.IsNullOrEmpty(effectiveFlow))
            {
                proxyOutbound["flow"] = effectiveFlow;
            }
            else if (omitFlow && !string.IsNullOrEmpty(EffectiveFlow(config)))
            {
                Log("   ↩ Omitting the XTLS Vision flow (REALITY authentication stays enabled)");
            }

            // null for plain TCP, in which case no transport key is written.
            var transport = BuildTransport(config);
            if (transport != null)
            {
                proxyOutbound["transport"] = transport;
            }

            // Case-insensitive; any other value, such as none, produces no tls block.
            bool useReality = string.Equals(config.Security, "reality", StringComparison.OrdinalIgnoreCase);
            bool useTls = string.Equals(config.Security, "tls", StringComparison.OrdinalIgnoreCase);
            if (useReality || useTls)
            {
                // server_name is the SNI when set, otherwise the server host.
                var tlsObj = new JObject
                {
                    ["enabled"] = true,
                    ["server_name"] = !string.IsNullOrEmpty(config.Sni) ? config.Sni : config.Server
                };

                if (useReality)
                {
                    // A missing public key becomes an empty string; the short ID goes through
                    // EffectiveShortId, so an invalid one is sent as empty.
                    var realityObj = new JObject
                    {
                        ["enabled"] = true,
                        ["public_key"] = config.PublicKey ?? string.Empty,
                        ["short_id"] = EffectiveShortId(config.ShortId)
                    };
                    tlsObj["utls"] = new JObject
                    {
                        ["enabled"] = true,
                        ["fingerprint"] = !string.IsNullOrEmpty(config.Fingerprint) ? config.Fingerprint : "chrome"
                    };
                    tlsObj["reality"] = realityObj;
                }
                else
                {
                    // ALPN applies only to tls: "h2, http/1.1" becomes ["h2", "http/1.1"], and
                    // empty entries are dropped.
                    if (!string.IsNullOrWhiteSpace(config.Alpn))
                    {
                        var alpn = new JArray();
                        foreach (var a in config.Alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            alpn.Add(a.Trim());
                        }
                        if (alpn.Count > 0)
                        {
                            tlsObj["alpn"] = alpn;
                        }
                    }
                    tlsObj["utls"] = new JObject
                    {
                        ["enabled"] = true,
                        ["fingerprint"] = !string.IsNullOrEmpty(config.Fingerprint) ? config.Fingerprint : "chrome"
                    };
                }

                proxyOutbound["tls"] = tlsObj;
            }

            var effectiveNetwork = EffectiveNetwork(config);
            // Multiplexing applies only to ws, httpupgrade, http and grpc transports and never in
            // game mode: at most 4 connections with at least 4 streams each.
            if (!gameMode && ShouldUseMultiplex(effectiveNetwork))
            {
                proxyOutbound["multiplex"] = new JObject
                {
                    ["enabled"] = true,
                    ["protocol"] = "h2mux",
                    ["max_connections"] = 4,
                    ["min_streams"] = 4,
                    ["max_streams"] = 0,
                    ["padding"] = false
                };
            }
            else if (gameMode)
            {
                Log("   ↩ Multiplexing is off (Game Mode)");
            }

            // Game mode sets a 10 s connect timeout and 25 s keep-alive on the outbound.
            if (gameMode)
            {
                proxyOutbound["connect_timeout"] = "10s";
                proxyOutbound["tcp_keep_alive"] = "25s";
                Log("   ↩ TCP keep-alive is on, interval = 25 s (Game Mode)");
            }

            // Tags proxy, direct and block are what the route rules and route.final refer to.
            var outbounds = new JArray
            {
                proxyOutbound,
                new JObject
                {
                    ["type"] = "direct",
                    ["tag"] = "direct"
                },
                new JObject
                {
                    ["type"] = "block",
                    ["tag"] = "block"
                }
            };

            // Two DNS-over-HTTPS servers sent through the proxy, plus the system resolver under
            // tag dns-local; unmatched queries use dns-resolver.
            var dnsServers = new JArray()
            {
                new JObject
                {
                    ["type"] = "https",
                    ["tag"] = "dns-resolver",
                    ["server"] = "1.1.1.1",
                    ["server_port"] = 443,
                    ["path"] = "/dns-query",
                    ["detour"] = "proxy"
                },
                new JObject
                {
                    ["type"] = "https",
                    ["tag"] = "dns-resolver-2",
                    ["server"] = "8.8.8.8",
                    ["server_port"] = 443,
                    ["path"] = "/dns-query",
                    ["detour"] = "proxy"
                },
                new JObject
                {
                    ["type"] = "local",
                    ["tag"] = "dns-local"
                }
            };

            var dnsRules = new JArray();
            var dns = new JObject
            {
                ["servers"] = dnsServers,
                ["strategy"] = "prefer_ipv4",
                ["final"] = "dns-resolver",
            };

            // Only in TUN mode: the fake-IP server at index 0 and the hosts server at index 1.
            if (tunConfigured)
            {

                dnsServers.Insert(0, new JObject
                {
                    ["type"] = "fakeip",
                    ["tag"] = "fakeip-pool",
                    ["inet4_range"] = "198.18.0.0/15",
                    ["inet6_range"] = "fc00::/18"
                });

                // Answers the four connectivity-check names with one fixed address that
                // AddNcsiBypassRoutes also routes through the physical gateway, so those checks
                // leave outside the tunnel.
                var staticHosts = new JObject
                {
                    ["dns.msftncsi.com"] = "131.107.255.255",
                    ["www.msftncsi.com"] = "131.107.255.255",
                    ["dns.msftconnecttest.com"] = "131.107.255.255",
                    ["www.msftconnecttest.com"] = "131.107.255.255",
                };
                dnsServers.Insert(1, new JObject
                {
                    ["type"] = "hosts",
                    ["tag"] = "static-hosts",
                    ["predefined"] = staticHosts
                });

                // Sends only those four names to the static hosts server.
                dnsRules.Add(new JObject
                {
                    ["domain"] = new JArray
                    {
                        "dns.msftncsi.com",
                        "www.msftncsi.com",
                        "dns.msftconnecttest.com",
                        "www.msftconnecttest.com",
                    },
                    ["action"] = "route",
                    ["server"] = "static-hosts"
                });
            }

            // Proxy mode adds no rules, so the key is left out.
            if (dnsRules.Count > 0)
            {
                dns["rules"] = dnsRules;
            }

            var routeRules = new JArray();

            // The ad rule set must sit next to the core; its existence is checked once and reused
            // by both places below.
            string adsSrsPath = Path.Combine(coreDirectory ?? AppDomain.CurrentDomain.BaseDirectory, "geosite-category-ads-all.srs");
            bool adsSrsExists = false;
            try { adsSrsExists = File.Exists(adsSrsPath); }
            catch { }

            // Rules are checked in order: sniff, DNS hijack, local ranges direct, the DoH server
            // IPs and listed ports to the proxy, optional ad block, then everything else to the
            // proxy.
            routeRules.Add(new JObject
            {
                ["action"] = "sniff"
            });

            routeRules.Add(new JObject
            {
                ["action"] = "hijack-dns",
                ["protocol"] = "dns"
            });

            if (tunConfigured)
            {
                routeRules.Add(new JObject
                {
                    ["ip_cidr"] = new JArray
                    {
                        "127.0.0.0/8",
                        "10.0.0.0/8",
                        "172.16.0.0/12",
                        "192.168.0.0/16",
                        "169.254.0.0/16",
                        "224.0.0.0/4",
                        "255.255.255.255/32"
                    },
                    ["outbound"] = "direct"
                });
            }
            else
            {
                routeRules.Add(new JObject
                {
                    ["ip_cidr"] = new JArray
                    {
                        "127.0.0.0/8",
                        "10.0.0.0/8",
                        "172.16.0.0/12",
                        "192.168.0.0/16",
                        "169.254.0.0/16"
                    },
                    ["outbound"] = "direct"
                });
            }

            // Pins the two DoH server addresses to the proxy, matching the detour of their DNS
            // entries.
            routeRules.Add(new JObject
            {
                ["ip_cidr"] = new JArray
                {
                    "1.1.1.1/32",
                    "8.8.8.8/32"
                },
                ["outbound"] = "proxy"
            });

            // Listed ports and ranges over TCP and UDP go to the proxy.
            routeRules.Add(new JObject
            {
                ["port"] = new JArray
                {
                    2099, 3074, 3458, 3658, 3659,
                    7777, 7778,
                    11111, 11112,
                    20001, 20101,
                    40100,
                    80, 443
                },
                ["port_range"] = new JArray
                {
                    "3000:3010", "5000:5500", "5222:5223", "5222:5230",
                    "6000:6020", "6881:6889", "8393:8400",
                    "20000:20100", "25565:25570",
                    "27000:27020", "27000:27031", "27015:27050",
                    "27035:27036", "30000:30050"
                },
                ["network"] = "tcp,udp",
                ["outbound"] = "proxy"
            });

            // Same condition as the rule_set definition further down, so the rule refers to the
            // tag only when the set is defined.
            if (useGeositeRules && adsSrsExists && !gameMode)
            {
                routeRules.Add(new JObject
                {
                    ["rule_set"] = new JArray("geosite-category-ads-all"),
                    ["outbound"] = "block"
                });
            }
            else if (gameMode)
            {
                Log("   ↩ Ad blocking is off (Game Mode)");
            }

            routeRules.Add(new JObject
            {
                ["network"] = "tcp,udp",
                ["outbound"] = "proxy"
            });

            // auto_detect_interface lets the core bind its own outbound traffic to the physical
            // interface; dns-resolver resolves outbound domain names.
            var route = new JObject
            {
                ["rules"] = routeRules,
                ["final"] = "proxy",
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = new JObject { ["server"] = "dns-resolver" }
            };

            // Must stay in step with the condition of the ad rule above.
            if (useGeositeRules && adsSrsExists && !gameMode)
            {
                route["rule_set"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "local",
                        ["tag"] = "geosite-category-ads-all",
                        ["format"] = "binary",
                        ["path"] = adsSrsPath
                    }
                };
            }
            else if (useGeositeRules && !gameMode)
            {
                Log("ℹ️ The ad-blocking rule set is missing (" + adsSrsPath + ") — continuing without ad blocking");
            }

            // Logging is at warn with timestamps. The cache file goes to GetWritableDataDirectory,
            // which may differ from the directory holding config.json.
            var config_json = new JObject
            {
                ["log"] = new JObject
                {
                    ["level"] = "warn",
                    ["timestamp"] = true
                },
                ["inbounds"] = inbounds,
                ["outbounds"] = outbounds,
                ["route"] = route,
                ["dns"] = dns,
                ["experimental"] = new JObject
                {
                    ["cache_file"] = new JObject
                    {
                        ["enabled"] = true,
                        ["path"] = Path.Combine(GetWritableDataDirectory(), "cache.db")
                    }
                }
            };

            string result = config_json.ToString(Newtonsoft.Json.Formatting.Indented);
            Log($"✅ Config generated ({result.Length} chars)");
            return result;
        }

        /// <summary>
        /// Normalises the transport type: it is trimmed and lowercased, "WebSocket " gives "ws",
        /// "xhttp" and "quic" give "http", and unknown values such as "kcp", like empty or null,
        /// give "tcp".
        /// </summary>
        private static string EffectiveNetwork(VlessConfig config)
        {
            string type = (config.Type ?? "tcp").Trim().ToLowerInvariant();
            switch (type)
            {
                case "tcp":
                case "raw":
                case "":
                    return "tcp";
                case "ws":
                case "websocket":
                    return "ws";
                case "httpupgrade":
                    return "httpupgrade";
                case "grpc":
                    return "grpc";
                case "splithttp":
                case "xhttp":

                    return "http";
                case "h2":
                case "http":
                case "quic":

                    return "http";
                default:
                    return "tcp";
            }
        }

        /// <summary>
        /// Turns the normalised network into a sing-box transport with path "/" and the SNI, or
        /// else the server, as host. Returns null for tcp.
        /// </summary>
        private static JObject BuildTransport(VlessConfig config)
        {
            string net = EffectiveNetwork(config);
            // The same host value goes into the WebSocket Host header and the HTTP host list.
            string host = !string.IsNullOrEmpty(config.Sni) ? config.Sni : config.Server;

            switch (net)
            {
                case "ws":
                    return new JObject
                    {
                        ["type"] = "ws",
                        ["path"] = "/",
                        ["headers"] = new JObject
                        {
                            ["Host"] = host
                        }
                    };

                case "httpupgrade":
                    return new JObject
                    {
                        ["type"] = "httpupgrade",
                        ["path"] = "/",
                        ["headers"] = new JObject
                        {
                            ["Host"] = host
                        }
                    };

                case "grpc":
                    return new JObject
                    {
                        ["type"] = "grpc",
                        ["service_name"] = !string.IsNullOrEmpty(config.ServiceName) ?
                            config.ServiceName : ""
                    };

                case "http":

                    return new JObject
                    {
                        ["type"] = "http",
                        ["host"] = new JArray { host },
                        ["path"] = "/"
                    };

                default:

                    return null;
            }
        }

        /// <summary>
        /// Returns the lowercased flow only for TLS or REALITY security and a Vision value.
        /// "XTLS-RPRX-VISION" with reality gives "xtls-rprx-vision"; the same flow with security
        /// none gives null.
        /// </summary>
        private static string EffectiveFlow(VlessConfig config)
        {
            if (string.IsNullOrEmpty(config.Flow))
                return null;
            string security = (config.Security ?? "none").Trim().ToLowerInvariant();
            if (security != "tls" && security != "reality")
                return null;
            string flow = config.Flow.Trim().ToLowerInvariant();
            if (flow == "xtls-rprx-vision" || flow == "xtls-rprx-vision-udp443")
                return flow;
            return null;
        }

        /// <summary>
        /// Keeps a short ID only when it is an even-length hex string: "0a1B" is kept, while "abc"
        /// and "zz" become empty.
        /// </summary>
        private static string EffectiveShortId(string shortId)
        {
            if (string.IsNullOrWhiteSpace(shortId))
                return string.Empty;
            string s = shortId.Trim();
            if (s.Length == 0 || s.Length % 2 != 0)
                return string.Empty;
            foreach (char c in s)
            {
                bool isHex = (c >= '0' && c <= '9')
                          || (c >= 'a' && c <= 'f')
                          || (c >= 'A' && c <= 'F');
                if (!isHex)
                    return string.Empty;
            }
            return s;
        }

        /// <summary>
        /// Only these four transports get multiplexing; tcp never does.
        /// </summary>
        private static bool ShouldUseMultiplex(string network)
        {

            if (network == "ws" || network == "httpupgrade" || network == "http" || network == "grpc")
                return true;
            return false;
        }

        /// <summary>
        /// Builds a text report. It runs the core's version command and the Wintun search, which
        /// also log, so calling it has side effects.
        /// </summary>
        public string GetDebugInfo()
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine("=== SING-BOX DEBUG INFO ===");
            info.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            info.AppendLine("Core Type: " + (coreType ?? "null"));
            info.AppendLine("Core Directory: " + (coreDirectory ?? "null"));
            info.AppendLine("Core Path: " + (corePath ?? "null"));
            info.AppendLine($"Directory Exists: {coreDirectory != null && Directory.Exists(coreDirectory)}");
            info.AppendLine($"Executable Exists: {corePath != null && File.Exists(corePath)}");
            info.AppendLine($"Wintun Installed: {IsWintunInstalled()}");
            info.AppendLine($"Running as Admin: {IsRunningAsAdministrator()}");
            info.AppendLine($"TUN Mode Active: {IsTunModeActive()}");

            info.AppendLine("\n=== PROXY STATUS ===");
            var proxyStatus = ProxyManager.GetProxyStatus();
            info.AppendLine($"Windows Proxy Enabled: {proxyStatus.IsEnabled}");
            if (proxyStatus.IsEnabled)
            {
                info.AppendLine("Proxy Server: " + proxyStatus.ProxyServer);
                info.AppendLine("Proxy Override: " + proxyStatus.ProxyOverride);
            }

            if (coreDirectory != null && Directory.Exists(coreDirectory))
            {
                info.AppendLine("\n=== FILES IN CORE DIRECTORY ===");
                try
                {
                    string[] files = Directory.GetFiles(coreDirectory);
                    foreach (string file in files)
                    {
                        FileInfo fi = new FileInfo(file);
                        // Integer division: files under 1 MB show 0 MB.
                        info.AppendLine($"   - {fi.Name} ({fi.Length / 1024 / 1024} MB)");
                    }
                }
                catch (Exception ex)
                {
                    info.AppendLine($"   Error listing files: {ex.Message}");
                }
            }

            info.AppendLine("\n=== CONNECTION STATUS ===");
            info.AppendLine($"Is Installed: {IsCoreInstalled()}");
            info.AppendLine("Version: " + GetCoreVersion());
            info.AppendLine($"Is Connected: {IsConnected()}");
            if (IsConnected() && coreProcess != null)
            {
                info.AppendLine($"Process PID: {coreProcess.Id}");
                info.AppendLine("Process Name: " + coreProcess.ProcessName);
            }
            info.AppendLine("========================");

            return info.ToString();
        }

        /// <summary>
        /// Adds a HH:mm:ss timestamp, raises OnLog synchronously on the caller's thread, then
        /// appends to vpnclient.log in the base directory; file errors are ignored.
        /// </summary>
        private void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // A handler that throws propagates to the caller of Log, unlike the file write below.
            OnLog?.Invoke(this, line);

            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpnclient.log"), line + Environment.NewLine);
            }
            catch { }
        }
    }
}
