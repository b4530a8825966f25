/*
 * Checks whether TUN mode can run on this machine and repairs what it can. RunAllChecks builds a
 * DriverCheckResult from three checks: administrator rights, sing-box.exe in CoreDirectory, and
 * wintun.dll beside it. It adds the machine kind read through WMI, and each failing check is
 * marked blocking. EnsureDriverReady runs the checks again and copies wintun.dll into the core
 * folder from another program folder that FindWintunSource finds. It sets RestartRequired when a
 * Wintun adapter already exists. BuildUserMessage turns a result into text, while
 * RemoveStaleAdapter and RelaunchElevated are separate helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace VPNClient
{
    /// <summary>
    /// The TUN preflight: finds out whether the core folder, the Wintun library and the process rights
    /// allow the TUN mode, restores what the application can restore itself, and says what is left.
    /// </summary>
    internal static class DriverManager
    {
        /// <summary>
        /// Percent counts the items already started and reaches 100 only in the final report.
        /// </summary>
        internal sealed class InstallProgress
        {
            public string Status { get; set; }
            public int Percent { get; set; }
        }

        private const string WintunFileName = "wintun.dll";

        /// <summary>True once an installation needs a restart before the driver can be used.</summary>
        internal static bool RestartRequired { get; private set; }

        /// <summary>
        /// The folder with sing-box.exe, searched in the singbox folders SingBoxManager also searches (not its
        /// xray ones): beside the program, the install folders, then up to four folders above the program.
        /// Without one, the place it belongs.
        /// </summary>
        internal static string CoreDirectory
        {
            get
            {
                // Candidates are tried in the order they are added, and the first one holding
                // sing-box.exe wins.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                List<string> candidates = new List<string> { Path.Combine(baseDir, "singbox") };
                // The app's singbox folder under each of the three system roots is a candidate; a
                // root the system returns as empty is skipped.
                foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData })
                {
                    string rootPath = Environment.GetFolderPath(root);
                    if (!string.IsNullOrEmpty(rootPath))
                        candidates.Add(Path.Combine(rootPath, "VPN VIET NAM", "singbox"));
                }
                DirectoryInfo d = new DirectoryInfo(baseDir);
                // This walks from the program folder up through at most three parents and stops
                // early at a drive root. Step 0 adds the program folder's singbox again, behind
                // the install folders.
                for (int i = 0; i < 4 && d != null; i++, d = d.Parent)
                {
                    candidates.Add(Path.Combine(d.FullName, "singbox"));
                    candidates.Add(Path.Combine(d.FullName, "publish", "singbox"));
                }

                foreach (string candidate in candidates)
                {
                    if (File.Exists(Path.Combine(candidate, "sing-box.exe")))
                        return Path.GetFullPath(candidate);
                }
                // With no match, callers still get a path, and the core check then reports
                // sing-box.exe as missing there.
                return Path.Combine(baseDir, "singbox");
            }
        }

        internal static DriverCheckResult RunAllChecks(Action<string> log)
        {
            DriverCheckResult result = new DriverCheckResult { Checks = new List<DriverCheck>() };

            string adminReason;
            // adminReason becomes the check's Detail in both outcomes, so the log says why rights
            // were or were not found.
            bool admin = TunDiagnostics.IsReallyAdministrator(out adminReason);
            result.NeedsElevation = !admin;
            Add(result, log, new DriverCheck
            {
                Id = "admin",
                IsBlocking = !admin,
                Title = admin ? "Running with elevated administrator rights" : "Not running with administrator rights",
                Detail = adminReason,
                Remedy = admin ? null : "Close the app, right-click the executable and choose \"Run as administrator\"."
            });

            string coreDir = CoreDirectory;
            string singBox = Path.Combine(coreDir, "sing-box.exe");
            // Only the file's presence is checked; it is neither run nor verified.
            bool coreFound = File.Exists(singBox);
            Add(result, log, new DriverCheck
            {
                Id = "core",
                IsBlocking = !coreFound,
                Title = coreFound ? "The sing-box core is present" : "sing-box.exe is missing",
                Detail = coreFound ? singBox : "Not found: " + singBox,
                Remedy = coreFound ? null : "Reinstall the application so the core is restored."
            });

            string wintun = Path.Combine(coreDir, WintunFileName);
            bool wintunFound = File.Exists(wintun);
            // A source is looked up only when the file is missing, and the same result drives the
            // Remedy text, CanAutoInstall and InstallerFileName.
            string source = wintunFound ? null : FindWintunSource(coreDir);
            Add(result, log, new DriverCheck
            {
                Id = "wintun",
                IsBlocking = !wintunFound,
                Title = wintunFound ? "The Wintun driver library is present" : "wintun.dll is missing",
                Detail = wintunFound ? wintun : "Not found: " + wintun,
                Remedy = wintunFound ? null
                    : source != null ? "The application copies it from " + source + "."
                    : "Copy wintun.dll from the official Wintun release (https://www.wintun.net) into the same folder as sing-box.exe.",
                CanAutoInstall = source != null,
                InstallerFileName = source != null ? WintunFileName : null
            });

            // A WMI failure must not stop the preflight, so the machine kind defaults to Physical
            // and the maker and model stay unset.
            try
            {
                string vendor, model;
                result.MachineKind = DetectMachineKind(out vendor, out model);
                result.Manufacturer = vendor;
                result.Model = model;
            }
            catch (Exception ex)
            {
                log?.Invoke("[DRIVER] The machine type could not be detected: " + ex.Message + ". Assuming a physical machine.");
                result.MachineKind = MachineKind.Physical;
            }
            result.IsVirtualMachine = result.MachineKind != MachineKind.Physical;
            // The machine kind adds no check, so only the three checks above decide CanUseTun.
            result.CanUseTun = result.BlockingChecks.Count == 0;
            return result;
        }

        private static void Add(DriverCheckResult result, Action<string> log, DriverCheck check)
        {
            result.Checks.Add(check);
            // Each check is logged through its ToString as it is added, so the log follows the
            // order of the checks.
            log?.Invoke("[DRIVER] " + check);
        }

        /// <summary>A copy of wintun.dll shipped elsewhere with the program (beside it, or in its xray or wireguard folder).</summary>
        private static string FindWintunSource(string coreDir)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, WintunFileName),
                Path.Combine(baseDir, "xray", WintunFileName),
                Path.Combine(baseDir, "wireguard", WintunFileName)
            };
            // A copy already in the core folder does not count as a source, so nothing is copied
            // onto itself; the first existing file in the listed order wins.
            return candidates.FirstOrDefault(c => File.Exists(c)
                && !string.Equals(Path.GetDirectoryName(Path.GetFullPath(c)), Path.GetFullPath(coreDir), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads the maker and model from WMI. Throws where WMI is unavailable; callers assume a physical machine.</summary>
        internal static MachineKind DetectMachineKind(out string vendor, out string model)
        {
            vendor = null;
            model = null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                // Only the first row is read; with no rows, both stay null and the result is
                // Physical.
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    vendor = item["Manufacturer"] as string;
                    model = item["Model"] as string;
                    break;
                }
            }

            // Maker and model are joined, lowercased and matched by substring in this order, and
            // the first match wins. For example, "Microsoft Corporation Virtual Machine" gives
            // HyperV, while a Microsoft model without "virtual" stays Physical.
            string text = ((vendor ?? "") + " " + (model ?? "")).ToLowerInvariant();
            if (text.Contains("vmware")) return MachineKind.VMware;
            if (text.Contains("virtualbox") || text.Contains("innotek")) return MachineKind.VirtualBox;
            if (text.Contains("parallels")) return MachineKind.Parallels;
            if (text.Contains("qemu") || text.Contains("kvm")) return MachineKind.Kvm;
            if (text.Contains("microsoft corporation") && text.Contains("virtual")) return MachineKind.HyperV;
            if (text.Contains("amazon ec2") || text.Contains("google compute") || text.Contains("xen")
                || text.Contains("openstack") || text.Contains("alibaba")) return MachineKind.Cloud;
            return MachineKind.Physical;
        }

        internal static string DescribeMachineKind(MachineKind kind)
        {
            switch (kind)
            {
                case MachineKind.Physical: return "a physical machine";
                case MachineKind.VMware: return "a VMware virtual machine";
                case MachineKind.VirtualBox: return "a VirtualBox virtual machine";
                case MachineKind.HyperV: return "a Hyper-V virtual machine";
                case MachineKind.Kvm: return "a KVM/QEMU virtual machine";
                case MachineKind.Parallels: return "a Parallels virtual machine";
                case MachineKind.Cloud: return "a cloud server";
                // Any kind without its own text falls back to the enum name.
                default: return kind.ToString();
            }
        }

        /// <summary>Removes the application's tunnel adapter when a previous session left it behind not working.</summary>
        internal static void RemoveStaleAdapter(Action<string> log)
        {
            try
            {
                // Only adapters that TunnelAdapter.IsOwn recognises are considered. Up and Unknown
                // adapters are kept, and every other status leads to removal.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!TunnelAdapter.IsOwn(nic.Name)) continue;
                    if (nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Unknown) continue;

                    log?.Invoke("[DRIVER] Removing the stale adapter \"" + nic.Name + "\" (" + nic.OperationalStatus + ")");
                    // Each result is logged and the loop goes on, so one failed removal does not
                    // stop the others.
                    bool removed = SystemCommand.Run("DRIVER", "netsh", "interface delete interface name=\"" + nic.Name + "\"");
                    log?.Invoke(removed ? "[DRIVER] The stale adapter was removed" : "[DRIVER] The stale adapter could not be removed");
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure is logged rather than thrown, so the caller carries on.
                log?.Invoke("[DRIVER] The adapters could not be inspected: " + ex.Message);
            }
        }

        /// <summary>Starts the program again through the Windows elevation prompt.</summary>
        internal static bool RelaunchElevated(out string error)
        {
            error = null;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""))
                };
                // The runas verb must be among those the shell offers for this file before a start
                // is tried.
                if (!psi.Verbs.Contains("runas", StringComparer.OrdinalIgnoreCase))
                {
                    error = "the system offers no administrator prompt for " + psi.FileName;
                    return false;
                }
                // This returns once the copy has started; the current process keeps running.
                Process.Start(psi);
                AppLog.Info("DRIVER", "the elevated copy was started");
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                error = "the administrator prompt was cancelled";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Restores the components the checks found missing and restorable. A Wintun adapter that is still
        /// present keeps the old driver loaded, so the new one needs a restart.
        /// </summary>
        internal static bool EnsureDriverReady(Action<InstallProgress> progress, Action<string> log)
        {
            // Fresh checks mean only items still missing and restorable are handled; an empty list
            // goes straight to 100 percent and returns true.
            List<DriverCheck> installable = RunAllChecks(log).AutoInstallableChecks;
            string coreDir = CoreDirectory;
            bool allInstalled = true;
            for (int i = 0; i < installable.Count; i++)
            {
                string fileName = installable[i].InstallerFileName;
                // The percent is reported before each item; with two items it reports 0, then 50,
                // then 100 at the end.
                progress?.Invoke(new InstallProgress { Status = "Installing " + fileName, Percent = i * 100 / installable.Count });
                try
                {
                    // The source is looked up again here, so if it has vanished the copy throws
                    // and the item counts as failed.
                    string source = FindWintunSource(coreDir);
                    Directory.CreateDirectory(coreDir);
                    // Overwrite is on, so a file that appeared since the check is replaced.
                    File.Copy(source, Path.Combine(coreDir, fileName), true);
                    log?.Invoke("[DRIVER] " + fileName + " was copied from " + source + " to " + coreDir);
                    // RestartRequired is set when any Wintun or own adapter exists, and nothing in
                    // this class clears it again.
                    if (IsWintunAdapterPresent())
                        RestartRequired = true;
                }
                catch (Exception ex)
                {
                    allInstalled = false;
                    log?.Invoke("[DRIVER] " + fileName + " could not be installed: " + ex.Message);
                }
            }
            progress?.Invoke(new InstallProgress { Status = allInstalled ? "Done" : "Finished with errors", Percent = 100 });
            return allInstalled;
        }

        private static bool IsWintunAdapterPresent()
        {
            try
            {
                // An adapter matches by a description containing "Wintun" or by an own name; an
                // enumeration failure counts as no adapter.
                return NetworkInterface.GetAllNetworkInterfaces().Any(nic =>
                    (nic.Description ?? "").IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) >= 0 || TunnelAdapter.IsOwn(nic.Name));
            }
            catch { return false; }
        }

        /// <summary>
        /// The findings as one plain explanation, blocking problems first; the twin of
        /// TunDiagnostics.BuildUserMessage for the preflight checks.
        /// </summary>
        internal static string BuildUserMessage(DriverCheckResult result, bool includeUserInstructions)
        {
            StringBuilder message = new StringBuilder();
            List<DriverCheck> blocking = result.BlockingChecks;
            // With nothing blocking, the message gets one success line and no details.
            if (blocking.Count == 0)
            {
                message.AppendLine("The TUN mode can be used on this machine.");
            }
            else
            {
                message.AppendLine("The TUN mode cannot be used yet:");
                message.AppendLine();
                foreach (DriverCheck check in blocking)
                {
                    message.AppendLine("• " + check.Title);
                    if (!string.IsNullOrEmpty(check.Detail))
                        message.AppendLine("  " + check.Detail);
                    // Title and Detail are always written, but the Remedy only appears when
                    // includeUserInstructions is set.
                    if (includeUserInstructions && !string.IsNullOrEmpty(check.Remedy))
                        message.AppendLine("  → " + check.Remedy);
                    message.AppendLine();
                }
            }

            // The virtual machine note is added whether or not anything is blocking.
            if (result.IsVirtualMachine)
                message.AppendLine("The machine is " + DescribeMachineKind(result.MachineKind) + "; the TUN routes take longer to settle there.");

            if (includeUserInstructions && blocking.Count > 0)
                message.AppendLine("The system proxy mode is used until then.");

            return message.ToString();
        }
    }
}
