/*
 * Runs a WireGuard tunnel on Windows by driving wireguard.exe and sc.exe as child processes,
 * keeping its files in a wireguard folder under the application's base directory. Connect first
 * makes sure wireguard.exe and wintun.dll are present, copying or installing them if needed. It
 * then force-removes any old tunnel service of the same name, writes the .conf text from
 * WireGuardConfig.GenerateConf, installs it as a tunnel service and polls sc.exe until the service
 * reports RUNNING. Disconnect uninstalls that service unless the static PreserveConnectionOnExit
 * flag keeps it running. State lives in _isConnected and is announced through
 * OnConnectionStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using VPNClient;
using VPNClient.Properties;

namespace VPNClient
{
    public class WireGuardManager
    {
        /// <summary>
        /// Set to true only after Connect sees the service running; every Disconnect call clears
        /// it, including calls that return early without stopping the service.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Subfolder of the application base directory that holds wireguard.exe, wintun.dll, the
        /// downloaded installer and the generated .conf files.
        /// </summary>
        private const string WG_DIR = "wireguard";

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Raised with true only when Connect succeeds and with false on each forced Disconnect, so
        /// a successful Connect first raises false from its own cleanup call and then true.
        /// </summary>
        public event EventHandler<bool> OnConnectionStatusChanged;

        /// <summary>
        /// Only the local copy counts; a system-wide install is not detected until Connect or
        /// InstallWireGuard copies it here.
        /// </summary>
        public bool IsWireGuardInstalled()
        {
            string wgExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
            return File.Exists(wgExe);
        }

        /// <summary>
        /// Downloads the MSI into the wireguard folder if it is not already there, installs it
        /// silently with elevation, then copies the installed wireguard.exe into the local folder;
        /// returns true only when that copy succeeds.
        /// </summary>
        public bool InstallWireGuard()
        {
            try
            {
                string msiPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard-installer.msi");
                if (!File.Exists(msiPath))
                {
                    MessageBox.Show("Đang tải xuống bộ cài đặt WireGuard...", "Tải xuống", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            wc.DownloadFile("https://download.wireguard.com/windows-client/wireguard-amd64-0.5.3.msi", msiPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Lỗi tải xuống: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                MessageBox.Show("Hệ thống sẽ tự động cài đặt WireGuard. Vui lòng cấp quyền (Yes) nếu được hỏi.", "Cài đặt WireGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "msiexec.exe";
                psi.Arguments = "/i \"" + msiPath + "\" /quiet /norestart";
                // UseShellExecute must be true for the runas verb to raise the elevation prompt;
                // if the user refuses it, Process.Start throws and the outer catch reports the
                // error and returns false.
                psi.UseShellExecute = true;
                psi.Verb = "runas";

                Process p = Process.Start(psi);
                // Waits with no timeout, so the calling thread blocks until the installer exits.
                p?.WaitForExit();
                // Only this fixed path is checked; if the install lands anywhere else, the method
                // returns false even when msiexec succeeded.
                string sysWg = @"C:\Program Files\WireGuard\wireguard.exe";
                if (File.Exists(sysWg))
                {
                    string localWg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                    try { File.Copy(sysWg, localWg, true); } catch { return false; }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi cài đặt WireGuard: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Queries the service manager for the WireGuardTunnel$ service named after the interface
        /// and treats any RUNNING text in the output as running; failing to start sc.exe counts as
        /// not running.
        /// </summary>
        private bool IsTunnelServiceRunning(string interfaceName)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo { FileName = "sc.exe", Arguments = "query \"WireGuardTunnel$" + interfaceName + "\"", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                Process p = Process.Start(psi);
                // Reading all output before WaitForExit keeps sc.exe from stalling on a full pipe;
                // the 2000 ms wait only bounds the exit once output has ended.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(2000);
                p.Dispose();
                return output.Contains("RUNNING");
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike IsTunnelServiceRunning, any reported state counts as existing, including
        /// starting, stopping and stopped, which lets Disconnect skip the uninstall when there is
        /// nothing to remove.
        /// </summary>
        private bool DoesTunnelServiceExist(string interfaceName)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo 
                { 
                    FileName = "sc.exe", 
                    Arguments = "query \"WireGuardTunnel$" + interfaceName + "\"", 
                    UseShellExecute = false, 
                    RedirectStandardOutput = true, 
                    RedirectStandardError = true,
                    CreateNoWindow = true 
                };
                Process p = Process.Start(psi);
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit(2000);
                p.Dispose();
                
                // Nếu lỗi do không tìm thấy service (mã lỗi 1060)
                if (error.Contains("1060") || output.Contains("1060")) return false;
                
                // Nếu có service (có thể đang start/stop/running/stopped)
                return output.Contains("STATE");
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the tunnel service for interfaceName. With force false and
        /// PreserveConnectionOnExit set, which is its default, the early return still runs the
        /// finally block: _isConnected becomes false while the service keeps running, and no event
        /// is raised. All errors are swallowed.
        /// </summary>
        public void Disconnect(string interfaceName = "wg0", bool force = false)
        {
            try
            {
                // Nếu bật chế độ giữ kết nối khi tắt App và không phải lệnh ngắt kết nối thực sự của người dùng
                // Thì ta chỉ cập nhật trạng thái và KHÔNG gửi lệnh dừng tới WireGuard Service
                if (PreserveConnectionOnExit && !force)
                {
                    return; // Giữ kết nối WireGuard chạy ngầm
                }

                // Chỉ thực hiện /uninstalltunnelservice nếu service thực sự tồn tại
                if (!DoesTunnelServiceExist(interfaceName)) return;

                // Without the local wireguard.exe nothing is uninstalled, but the finally block
                // still clears the state.
                string wgExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                if (File.Exists(wgExe))
                {
                    // Gọi wireguard.exe /uninstalltunnelservice tên_tunnel ở chế độ ẩn
                    ProcessStartInfo psi = new ProcessStartInfo(); 
                    psi.FileName = wgExe; 
                    psi.Arguments = "/uninstalltunnelservice " + interfaceName; 
                    psi.WorkingDirectory = Path.GetDirectoryName(wgExe);
                    // No runas verb is set here, unlike in Connect, so the uninstall runs with the
                    // application's current rights.
                    psi.UseShellExecute = true; 
                    psi.CreateNoWindow = true; 
                    psi.WindowStyle = ProcessWindowStyle.Hidden; 
                    Process p = Process.Start(psi);
                    // Waits at most 3 seconds; the method goes on whether or not the uninstall has
                    // finished.
                    p?.WaitForExit(3000);
                }
            }
            catch { }
            finally { 
                _isConnected = false;
                if (force) OnConnectionStatusChanged?.Invoke(this, false); 
            }
        }

        /// <summary>
        /// Returns true only if the tunnel service reaches RUNNING within the polling window; on
        /// failure or any exception it force-disconnects the same name so no half-installed service
        /// is left behind.
        /// </summary>
        public bool Connect(WireGuardConfig config)
        {
            try
            {
                string wgExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wireguard.exe");
                string wgDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, "wintun.dll");
                
                // Nếu thiếu wintun.dll trong wireguard dir, copy từ xray dir sang
                string xrayDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xray", "wintun.dll");
                // wintun.dll is copied only when missing, and copy errors are ignored here.
                if (!File.Exists(wgDll) && File.Exists(xrayDll))
                {
                    try { File.Copy(xrayDll, wgDll, true); } catch { }
                }

                if (!File.Exists(wgExe))
                {
                    // Falls back to copying a system install from a fixed Program Files path
                    // before offering to download and install.
                    if (File.Exists(@"C:\Program Files\WireGuard\wireguard.exe"))
                    {
                        try { File.Copy(@"C:\Program Files\WireGuard\wireguard.exe", wgExe, true); } catch { }
                    }

                    if (!File.Exists(wgExe))
                    {
                        DialogResult res = MessageBox.Show("Chưa cài đặt WireGuard (thiếu wireguard.exe).\n\nBạn có muốn hệ thống tự động tải và cài đặt WireGuard ngay bây giờ không?", "Cài đặt WireGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res == DialogResult.Yes)
                        {
                            if (!InstallWireGuard())
                            {
                                MessageBox.Show("Cài đặt WireGuard thất bại. Vui lòng cài đặt thủ công.", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                        else return false;
                    }
                }

                // Removing any service with the same name first lets /installtunnelservice start
                // from a clean state; because the call is forced, subscribers get a false event
                // here even when nothing was connected.
                Disconnect(config.Name, true); // Force cleanup

                // The file name comes from config.Name, and the service checks query
                // WireGuardTunnel$ plus the same name, so the two stay in step; an existing file
                // of that name is overwritten.
                string confPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WG_DIR, config.Name + ".conf");
                File.WriteAllText(confPath, config.GenerateConf());

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = wgExe;
                psi.Arguments = "/installtunnelservice \"" + confPath + "\"";
                psi.WorkingDirectory = Path.GetDirectoryName(wgExe);
                psi.UseShellExecute = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Elevation is requested for the install; a refused prompt makes Process.Start
                // throw, which lands in the catch below.
                psi.Verb = "runas";

                Process p = Process.Start(psi);
                p?.WaitForExit(5000);

                bool success = false;
                // Makes up to five checks 500 ms apart, after waiting up to 5 seconds for
                // wireguard.exe to exit. For example, a service that reaches RUNNING 1.2 s after
                // the process exits is seen on the fourth check, at about 1.5 s, not counting
                // sc.exe's own run time.
                for (int i = 0; i < 5; i++)
                {
                    if (IsTunnelServiceRunning(config.Name)) { success = true; break; }
                    System.Threading.Thread.Sleep(500);
                }

                if (!success)
                {
                    Disconnect(config.Name, true); // Force cleanup
                    return false;
                }

                _isConnected = true;
                OnConnectionStatusChanged?.Invoke(this, true);
                return true;
            }
            catch (Exception)
            {
                // Subscribers can receive false twice on this path, once from the finally block in
                // Disconnect and once here.
                _isConnected = false;
                Disconnect(config.Name, true); // Force cleanup
                OnConnectionStatusChanged?.Invoke(this, false);
                return false;
            }
        }

        /// <summary>
        /// Cờ bật/tắt chế độ giữ kết nối VPN khi đóng ứng dụng (Prevent Unintended Disconnection)
        /// </summary>
        public static bool PreserveConnectionOnExit { get; set; } = true;

        /// <summary>
        /// Holds the fields of a single-peer tunnel; a non-empty RawConfig replaces all of them.
        /// </summary>
        public class WireGuardConfig
        {
            public string Name { get; set; } = "wg0";
            public string PrivateKey { get; set; }
            public string Address { get; set; }
            public string DNS { get; set; }
            public string PublicKey { get; set; }
            public string Endpoint { get; set; }
            /// <summary>
            /// Routes all IPv4 and IPv6 traffic through the tunnel unless changed.
            /// </summary>
            public string AllowedIPs { get; set; } = "0.0.0.0/0, ::/0";
            public string PresharedKey { get; set; }
            /// <summary>
            /// Kept as a string and written into the .conf exactly as given.
            /// </summary>
            public string MTU { get; set; } = "1280";
            public string RawConfig { get; set; } // Cho phép nhập thô toàn bộ nội dung .conf

            /// <summary>
            /// Builds the .conf text with \n line endings and a fixed PersistentKeepalive of 25;
            /// null fields are written as empty values, so a null DNS gives the line "DNS = ".
            /// </summary>
            public string GenerateConf()
            {
                if (!String.IsNullOrEmpty(RawConfig))
                {
                    return OptimizeRawConfig(RawConfig);
                }
                
                string conf = "[Interface]\n" +
                    "PrivateKey = " + PrivateKey + "\n" +
                    "Address = " + Address + "\n" +
                    "DNS = " + DNS + "\n" +
                    "MTU = " + MTU + "\n" +
                    "\n" +
                    "[Peer]\n" +
                    "PublicKey = " + PublicKey + "\n" +
                    "Endpoint = " + Endpoint + "\n" +
                    "AllowedIPs = " + AllowedIPs + "\n" +
                    "PersistentKeepalive = 25\n";
                // PresharedKey goes after PersistentKeepalive, still inside the [Peer] section,
                // and is left out when it is null or empty.
                if (!String.IsNullOrEmpty(PresharedKey)) conf += "PresharedKey = " + PresharedKey + "\n";
                return conf;
            }

            /// <summary>
            /// Forces MTU 1280 and PersistentKeepalive 25 on a pasted config, rewriting existing
            /// lines or inserting new ones under the section headers; on any exception the raw text
            /// is returned unchanged.
            /// </summary>
            private string OptimizeRawConfig(string raw)
            {
                try
                {
                    List<string> lines = raw.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
                    bool hasMtu = false;
                    bool hasKeepalive = false;
                    int interfaceSectionIdx = -1;
                    int peerSectionIdx = -1;

                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Matching is by prefix on the trimmed line and ignores case, so an
                        // indented "mtu=1420" is replaced too; the replacement line drops the
                        // indentation.
                        string line = lines[i].Trim();
                        // When a header appears more than once, the index of its last occurrence
                        // is kept.
                        if (line.StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase)) interfaceSectionIdx = i;
                        if (line.StartsWith("[Peer]", StringComparison.OrdinalIgnoreCase)) peerSectionIdx = i;

                        if (line.StartsWith("MTU", StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = "MTU = 1280";
                            hasMtu = true;
                        }
                        if (line.StartsWith("PersistentKeepalive", StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = "PersistentKeepalive = 25";
                            hasKeepalive = true;
                        }
                    }

                    // Keepalive is inserted before MTU. With [Interface] above [Peer], this means
                    // the later insertion point is used first, so the earlier MTU index stays
                    // valid. If there is no [Peer] or [Interface] header, the matching line is not
                    // added.
                    if (!hasKeepalive && peerSectionIdx != -1) lines.Insert(peerSectionIdx + 1, "PersistentKeepalive = 25");
                    if (!hasMtu && interfaceSectionIdx != -1) lines.Insert(interfaceSectionIdx + 1, "MTU = 1280");

                    // Rejoins the lines with \n, so CRLF input comes back with LF line endings.
                    return String.Join("\n", lines);
                }
                catch { return raw; }
            }
        }
    }
}
