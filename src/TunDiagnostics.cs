/*
 * Diagnoses why the TUN mode cannot start and turns the findings into text a person can act on.
 * RunAll calls each check in a fixed order and collects one TunDiagnostic per finding into a list.
 * It hands every finding to the optional log callback as soon as the finding is added.
 * BuildUserMessage later turns that same list into the text shown to the person. The checks read
 * the process token, files in the core folder, WMI, netsh output, the registry, running processes
 * and network adapters, and the helper checks catch their own exceptions, so a failing probe
 * yields a finding or nothing instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace VPNClient
{
    /// <summary>
    /// Finds out why the TUN mode cannot start on a machine, and reports it in a form a person can act
    /// on. The most important tool here is Wintun: it needs a driver and a working adapter, which can
    /// fail on older Windows builds and whenever a security suite or a leftover adapter is in the way.
    /// </summary>
    internal static class TunDiagnostics
    {
        /// <summary>
        /// Value of the TokenElevation member of the Windows TOKEN_INFORMATION_CLASS enumeration,
        /// which asks GetTokenInformation for a TOKEN_ELEVATION structure; that structure holds a
        /// single 32-bit flag, so it can be read straight into an int.
        /// </summary>
        private const int TokenElevation = 20;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the failure code inside
        /// IsReallyAdministrator.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass,
            ref int tokenInformation, int tokenInformationLength, out int returnLength);
        
        /// <summary>
        /// Sets wow64Process to true when a 32-bit process runs on 64-bit Windows;
        /// Is64BitOperatingSystem only calls it from a 32-bit process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr process, out bool wow64Process);

        /// <summary>Reported Windows version (e.g. 6.1 for Windows 7, 6.3 for 8.1).</summary>
        internal static double WindowsVersion
        {
            get
            {
                // Folds major and minor into one number for comparisons: 6.1 gives 6 + 1/10.0 =
                // 6.1, and 10.0 gives 10.0. If reading the version throws, 10.0 is returned, so
                // the machine is treated as not legacy.
                try { return Environment.OSVersion.Version.Major + Environment.OSVersion.Version.Minor / 10.0; }
                catch { return 10.0; }
            }
        }

        /// <summary>Windows versions older than 8.1 (reported version below 6.3), which get their own
        /// warnings.</summary>
        internal static bool IsLegacyWindows { get { return WindowsVersion < 6.3; } }

        /// <summary>
        /// Real elevation check. WindowsPrincipal.IsInRole alone is not enough on Vista and later: under
        /// UAC the token of an administrator who did not start the app elevated is a split token that
        /// still claims Administrators membership. TokenElevation returns the state of the active token.
        /// </summary>
        internal static bool IsReallyAdministrator(out string reason)
        {
            // reason stays null only on success; each false return sets it to a sentence that
            // RunAll uses as the admin finding's Detail.
            reason = null;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    // Group membership is tested first, so a token outside Administrators fails at
                    // once without the native call.
                    if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        reason = "The process token does not belong to the Administrators group.";
                        return false;
                    }

                    // The handle belongs to identity, so it is used only inside the using block
                    // that disposes of it.
                    IntPtr token = identity.Token;
                    int elevation = 0;
                    int returnLength;
                    // A false return means the call failed; the Win32 error code is added to the
                    // reason.
                    if (!GetTokenInformation(token, TokenElevation, ref elevation, sizeof(int), out returnLength))
                    {
                        reason = "The elevation state of the token could not be read (error " +
                                 Marshal.GetLastWin32Error() + ").";
                        return false;
                    }

                    // elevation holds the TokenIsElevated flag: nonzero means the active token is
                    // elevated, zero means the limited half of a split token.
                    if (elevation == 0)
                    {
                        reason = "The account is an administrator, but the process is running with a split " +
                                 "(not elevated) token. Start the app with \"Run as administrator\".";
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = "The administrator check failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs every check that is relevant when TUN fails, in the order a person should fix them.
        /// <paramref name="coreDirectory"/> is the folder with sing-box.exe and wintun.dll;
        /// <paramref name="log"/> receives one line per finding so the launch log explains itself.
        /// </summary>
        internal static List<TunDiagnostic> RunAll(string coreDirectory, Action<string> log)
        {
            List<TunDiagnostic> findings = new List<TunDiagnostic>();

            string adminReason;
            // The admin check always comes first, so findings is never empty and findings[Count -
            // 1] below always refers to the entry just added.
            bool admin = IsReallyAdministrator(out adminReason);
            findings.Add(new TunDiagnostic
            {
                Id = "admin",
                IsBlocking = !admin,
                Title = admin ? "Running with elevated administrator rights" : "Not running with administrator rights",
                Detail = adminReason,
                Remedy = admin ? null : "Close the app, right-click the executable and choose \"Run as administrator\"."
            });
            // Each finding is logged right after it is added, so the log keeps the same order as
            // the returned list.
            Log(log, findings[findings.Count - 1]);

            // Without a folder there is no path to test, so one blocking core-dir finding takes
            // the place of the core, wintun and wintun-load checks.
            if (string.IsNullOrEmpty(coreDirectory))
            {
                findings.Add(new TunDiagnostic
                {
                    Id = "core-dir",
                    IsBlocking = true,
                    Title = "The core directory is unknown",
                    Detail = "The application could not locate the folder that holds sing-box.exe.",
                    Remedy = "Reinstall the application."
                });
                Log(log, findings[findings.Count - 1]);
            }
            else
            {
                string singBox = Path.Combine(coreDirectory, "sing-box.exe");
                string wintun = Path.Combine(coreDirectory, "wintun.dll");

                bool coreFound = File.Exists(singBox);
                findings.Add(new TunDiagnostic
                {
                    Id = "core",
                    IsBlocking = !coreFound,
                    Title = coreFound ? "The sing-box core is present" : "sing-box.exe is missing",
                    Detail = coreFound ? singBox : "Not found: " + singBox,
                    Remedy = coreFound ? null : "Reinstall the application so the core is restored."
                });
                Log(log, findings[findings.Count - 1]);

                bool wintunFound = File.Exists(wintun);
                // Detail shows the size in whole kilobytes by integer division, e.g. 430000 bytes
                // gives 419 KB; for a missing file on Windows below 6.3 it appends a hint.
                findings.Add(new TunDiagnostic
                {
                    Id = "wintun",
                    IsBlocking = !wintunFound,
                    Title = wintunFound ? "The Wintun driver library is present" : "wintun.dll is missing",
                    Detail = wintunFound
                        ? wintun + " (" + (new FileInfo(wintun).Length / 1024) + " KB)"
                        : "Not found: " + wintun +
                          (IsLegacyWindows ? " — this is the most common cause of the TUN mode failing on Windows 7 and 8."
                                           : string.Empty),
                    Remedy = wintunFound
                        ? null
                        : "Copy wintun.dll from the official Wintun release (https://www.wintun.net) into the same folder as sing-box.exe."
                });
                Log(log, findings[findings.Count - 1]);

                // The header and bitness test only runs on a file that exists. CheckWintunFile
                // returns null when the file passes, and that null decides IsBlocking, the title,
                // and whether Detail falls back to the path.
                if (wintunFound)
                {
                    string badWintun = CheckWintunFile(wintun);
                    findings.Add(new TunDiagnostic
                    {
                        Id = "wintun-load",
                        IsBlocking = badWintun != null,
                        Title = badWintun == null ? "wintun.dll can be loaded" : "wintun.dll cannot be used",
                        Detail = badWintun ?? wintun,
                        Remedy = badWintun == null
                            ? null
                            : "Replace wintun.dll with the official build. On a 64-bit Windows use the 64-bit DLL, on a 32-bit Windows the 32-bit one."
                    });
                    Log(log, findings[findings.Count - 1]);
                }
            }

            // The Wintun driver is signed with a SHA-256 certificate, so older Windows versions need the
            // updates that let them validate SHA-256 signatures.
            if (IsLegacyWindows)
            {
                // Added only when the version is below 6.3 and never blocking; because it has a
                // Remedy, BuildUserMessage lists it among the warnings.
                findings.Add(new TunDiagnostic
                {
                    Id = "legacy-os",
                    IsBlocking = false,
                    Title = "Running on Windows " + DescribeWindowsVersion(),
                    Detail = "Windows 7 and 8 have a stricter driver signing policy. The Wintun driver is " +
                             "signed with a SHA-256 certificate, so the machine must be able to validate " +
                             "SHA-256 signatures, which means the root certificate updates have to be installed.",
                    Remedy = "Install the latest root certificate update for Windows 7 and 8 " +
                             "(kb3033929 or the sha256 root certificate update from Microsoft Update)."
                });
                Log(log, findings[findings.Count - 1]);
            }

            // The firewall and security checks may each return several findings, while the runtime
            // and adapter checks return at most one and signal nothing found with null.
            foreach (TunDiagnostic finding in CheckFirewall())
            {
                findings.Add(finding);
                Log(log, finding);
            }

            // null means the runtime was found or the registry could not be read; either way
            // nothing is reported.
            TunDiagnostic vcRuntime = CheckVcRuntime();
            if (vcRuntime != null)
            {
                findings.Add(vcRuntime);
                Log(log, vcRuntime);
            }

            foreach (TunDiagnostic finding in CheckSecuritySoftware())
            {
                findings.Add(finding);
                Log(log, finding);
            }

            // Only the first unusable tunnel adapter is reported.
            TunDiagnostic staleAdapter = CheckAdapterState();
            if (staleAdapter != null)
            {
                findings.Add(staleAdapter);
                Log(log, staleAdapter);
            }

            return findings;
        }

        private static void Log(Action<string> log, TunDiagnostic finding)
        {
            // A null callback turns logging off; the text after the prefix is the finding's own
            // string form.
            if (log == null) return;
            log("[DIAG] " + finding);
        }

        private static string DescribeWindowsVersion()
        {
            // Called only for the legacy-os title, which RunAll adds when the folded version is
            // below 6.3. Versions 6.1 and 6.2 get the names 7 and 8, any other version is printed
            // in full, and a failure gives unknown.
            try
            {
                Version v = Environment.OSVersion.Version;
                if (v.Major == 6 && v.Minor == 1) return "7";
                if (v.Major == 6 && v.Minor == 2) return "8";
                if (v.Major == 6 && v.Minor == 3) return "8.1";
                return v.ToString();
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Checks that the DLL starts with a PE (MZ) header, and that a 64-bit application is not
        /// running on a 32-bit operating system.
        /// </summary>
        private static string CheckWintunFile(string path)
        {
            // Returns null when the file passes and otherwise a sentence for Detail; any I/O error
            // becomes such a sentence instead of an exception.
            try
            {
                byte[] header = new byte[2];
                using (FileStream stream = File.OpenRead(path))
                {
                    // Fewer than two bytes read is treated as an empty or truncated file.
                    if (stream.Read(header, 0, 2) != 2) return "The file is empty or truncated.";
                    // Every PE image begins with the two ASCII letters M and Z; anything else is
                    // rejected before the bitness test.
                    if (header[0] != (byte)'M' || header[1] != (byte)'Z')
                        return "The file is not a Windows DLL (the MZ header is missing). The download was " +
                               "probably corrupted.";
                }

                // IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one; the only
                // combination rejected here is a 64-bit process on a 32-bit OS.
                bool appIs64Bit = IntPtr.Size == 8;
                bool osIs64Bit = Is64BitOperatingSystem();
                if (appIs64Bit && !osIs64Bit)
                    return "The application is 64-bit but the operating system is 32-bit. Use the 32-bit " +
                           "build of the application on this machine.";

                return null;
            }
            catch (Exception ex)
            {
                return "The file could not be read: " + ex.Message;
            }
        }

        internal static bool Is64BitOperatingSystem()
        {
            try
            {
                // A 64-bit process can only run on 64-bit Windows, so the native call is skipped.
                if (IntPtr.Size == 8) return true;
                bool wow64;
                // A 32-bit process running under WOW64 means the OS is 64-bit, and a native 32-bit
                // process leaves wow64 false; any exception is read as a 32-bit OS.
                IsWow64Process(Process.GetCurrentProcess().Handle, out wow64);
                return wow64;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reports whether the Windows Firewall service appears to run, and which firewall profiles are
        /// enabled and may filter the tunnel's traffic.
        /// </summary>
        private static IEnumerable<TunDiagnostic> CheckFirewall()
        {
            // The list is built before the try, so findings added before an exception are still
            // returned together with the extra firewall finding from the catch.
            List<TunDiagnostic> findings = new List<TunDiagnostic>();
            try
            {
                // The WMI query has its own catch, so a failing query just leaves serviceRunning
                // false and is reported like a stopped service, not as an inspection failure.
                bool serviceRunning = false;
                try
                {
                    // The firewall service runs inside a shared svchost.exe, so it is asked for by service name.
                    using (var services = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='MpsSvc'"))
                        serviceRunning = services.Get().Cast<ManagementBaseObject>().Any(s => "Running".Equals(s["State"]));
                }
                catch { }

                // Added whether or not the service runs; when it runs, its Remedy is null, so
                // BuildUserMessage leaves it out of the warnings.
                findings.Add(new TunDiagnostic
                {
                    Id = "firewall-service",
                    IsBlocking = false,
                    Title = serviceRunning ? "The Windows Firewall service is running" : "The Windows Firewall service is not running",
                    Detail = serviceRunning
                        ? "The firewall is active and may filter the tunnel's traffic."
                        : "The firewall service was not found. Some antivirus suites replace it with their " +
                          "own driver, which can drop the tunnel's packets.",
                    Remedy = serviceRunning
                        ? null
                        : "Start the \"Windows Defender Firewall\" service, or add an exception for " +
                          "sing-box.exe in the antivirus suite."
                });

                // Which firewall profiles are switched on?
                string[] profiles = { "Domain", "Private", "Public" };
                // Each enabled profile adds its own finding, with id firewall-domain,
                // firewall-private or firewall-public.
                foreach (string profile in profiles)
                {
                    bool enabled = IsFirewallProfileEnabled(profile);
                    if (enabled)
                    {
                        findings.Add(new TunDiagnostic
                        {
                            Id = "firewall-" + profile.ToLowerInvariant(),
                            IsBlocking = false,
                            Title = "The " + profile + " firewall profile is enabled",
                            Detail = "The firewall is active on the " + profile + " profile. sing-box.exe may " +
                                     "not be allowed through it, which silently drops the tunnel's traffic.",
                            Remedy = "Add an inbound and an outbound rule for sing-box.exe, or switch the " +
                                     "network profile to Private."
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                findings.Add(new TunDiagnostic
                {
                    Id = "firewall",
                    IsBlocking = false,
                    Title = "The firewall could not be inspected",
                    Detail = ex.Message,
                    Remedy = null
                });
            }
            return findings;
        }

        private static bool IsFirewallProfileEnabled(string profile)
        {
            try
            {
                // netsh prints the profile's settings; for Public the command is advfirewall show
                // publicprofile.
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "advfirewall show " + profile.ToLowerInvariant() + "profile",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                p.Start();
                // All output is read before WaitForExit, because waiting first could block once
                // netsh fills the redirected pipe; the wait is then capped at five seconds.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                // A profile counts as enabled when a State line is present and the text OFF
                // appears nowhere: State ON gives true and State OFF gives false. An exception
                // gives true, so the profile is then reported as enabled.
                return output.IndexOf("State", StringComparison.OrdinalIgnoreCase) >= 0
                    && output.IndexOf("OFF", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Looks for the Visual C++ 2015-2022 runtime (x64, then x86) in the registry and reports it when
        /// neither is installed.
        /// </summary>
        private static TunDiagnostic CheckVcRuntime()
        {
            try
            {
                // An Installed value of 1 under either the x64 or the x86 key counts as installed
                // and ends the check with null.
                using (RegistryKey key =
                    Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
                {
                    if (key != null)
                    {
                        object installed = key.GetValue("Installed");
                        // A DWORD value of 1 comes back boxed as an int, whose ToString is 1; a
                        // missing key or value falls through to the next test.
                        if (installed != null && installed.ToString() == "1") return null;
                    }
                }

                using (RegistryKey key =
                    Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x86"))
                {
                    if (key != null)
                    {
                        object installed = key.GetValue("Installed");
                        if (installed != null && installed.ToString() == "1") return null;
                    }
                }

                // Reached only when neither key reports Installed as 1; this finding is never
                // blocking.
                return new TunDiagnostic
                {
                    Id = "vc-runtime",
                    IsBlocking = false,
                    Title = "The Visual C++ 2015-2022 runtime is not installed",
                    Detail = "The runtime is missing. The tunnel itself does not need it, but a missing " +
                             "runtime makes helper libraries fail with \"entry point not found\", which looks " +
                             "like a driver problem.",
                    Remedy = "Install the \"Microsoft Visual C++ Redistributable 2015-2022\" for x64 (and " +
                             "x86 on a 32-bit machine) from Microsoft's website."
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Security suites with a network filter can block the Wintun adapter; the application cannot
        /// turn them off, so it tells the person instead.
        /// </summary>
        private static IEnumerable<TunDiagnostic> CheckSecuritySoftware()
        {
            List<TunDiagnostic> findings = new List<TunDiagnostic>();
            try
            {
                // The names are compared with process names without the .exe extension, which is
                // the form Process.GetProcessesByName expects.
                string[] watch = { "mpssvc", "avp", "avgui", "mbam", "mcafee", "symantec", "kaspersky" };
                foreach (string name in watch)
                {
                    Process[] processes;
                    // A failed lookup skips only that name.
                    try { processes = Process.GetProcessesByName(name); }
                    catch { continue; }

                    if (processes.Length == 0) continue;

                    // Adds one finding for each name that has at least one running process. They
                    // all share the id security-software, so one run can hold several.
                    findings.Add(new TunDiagnostic
                    {
                        Id = "security-software",
                        IsBlocking = false,
                        Title = "Security software is running (" + name + ")",
                        Detail = "Security suites with a network filter can block the Wintun adapter and " +
                                 "silently drop the tunnel's packets.",
                        Remedy = "Add sing-box.exe to the exclusion list of the security suite, or " +
                                 "temporarily disable its network filter while gaming."
                    });
                }
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Detects a tunnel adapter left behind by a previous session that exists but is not up.
        /// </summary>
        private static TunDiagnostic CheckAdapterState()
        {
            try
            {
                // An adapter matches when its description mentions Wintun or its name contains the
                // fixed adapter name that also appears in the Remedy, ignoring case.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string description = nic.Description ?? string.Empty;
                    if (description.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nic.Name.IndexOf("VPN Viet Nam", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Up and Unknown are left alone, and any other state is reported; e.g. an
                        // adapter in Down gives a title with Down in quotes.
                        if (nic.OperationalStatus != OperationalStatus.Up &&
                            nic.OperationalStatus != OperationalStatus.Unknown)
                        {
                            return new TunDiagnostic
                            {
                                Id = "stale-adapter",
                                IsBlocking = false,
                                Title = "A tunnel adapter is present in the state \"" +
                                        nic.OperationalStatus + "\"",
                                Detail = "The adapter \"" + nic.Name + "\" exists but is not usable. It has " +
                                         "to be removed before a new one can be created.",
                                Remedy = "The application removes it automatically. If the problem persists, " +
                                         "remove it by hand: netsh interface delete name=\"VPN Viet Nam\""
                            };
                        }
                    }
                }
            }
            catch { }
            // null means no matching adapter was found outside Up or Unknown, or the enumeration
            // failed.
            return null;
        }

        /// <summary>
        /// Turns the findings into a single, plain-language explanation that can be shown to a person who
        /// has never heard of Wintun. The blocking findings come first, then the warnings with a remedy,
        /// and the last line says whether the system proxy mode is running instead.
        /// </summary>
        internal static string BuildUserMessage(List<TunDiagnostic> findings, bool fallbackAvailable)
        {
            // findings must be non-null, since it is filtered with Where right away.
            StringBuilder message = new StringBuilder();

            // Each blocking finding is listed with its title, an optional detail and an optional
            // remedy, and each block ends with a blank line.
            List<TunDiagnostic> blocking = findings.Where(f => f.IsBlocking).ToList();
            if (blocking.Count == 0)
            {
                message.AppendLine("The TUN mode could not be started, but no blocking problem was found.");
                message.AppendLine();
            }
            else
            {
                message.AppendLine("The TUN mode could not be started:");
                message.AppendLine();
                foreach (TunDiagnostic finding in blocking)
                {
                    message.AppendLine("• " + finding.Title);
                    if (!string.IsNullOrEmpty(finding.Detail))
                        message.AppendLine("  " + finding.Detail);
                    if (!string.IsNullOrEmpty(finding.Remedy))
                        message.AppendLine("  → " + finding.Remedy);
                    message.AppendLine();
                }
            }

            // Warnings are the non-blocking findings that carry a Remedy, one line each; findings
            // with no remedy, such as a running firewall service, are left out. E.g. a blocking
            // admin finding plus firewall-public gives the admin block, then one warning line for
            // the Public profile.
            List<TunDiagnostic> warnings = findings.Where(f => !f.IsBlocking && !string.IsNullOrEmpty(f.Remedy)).ToList();
            if (warnings.Count > 0)
            {
                message.AppendLine("Points to check if the connection is still unstable:");
                foreach (TunDiagnostic finding in warnings)
                {
                    message.AppendLine("• " + finding.Title + " → " + finding.Remedy);
                }
                message.AppendLine();
            }

            // fallbackAvailable only picks the closing sentence; the method does not test for a
            // fallback itself.
            if (fallbackAvailable)
                message.AppendLine("The system proxy mode was used instead, so the connection is still working.");
            else
                message.AppendLine("No fallback was possible. Run the application as administrator and try again.");

            return message.ToString();
        }
    }
}
