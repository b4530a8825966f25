using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VPNClient
{
    /// <summary>
    /// A true internet-check based network snapshot.
    ///
    /// Link alone is not enough: a phone USB hotspot or a LAN can have an adapter
    /// with a gateway while the upstream cannot reach the internet. Autoconnect
    /// must only connect VPN when the route can be proven.
    /// </summary>
    public sealed class NetworkSnapshot
    {
        public bool HasLink { get; set; }
        public bool HasInternet { get; set; }
        public NetworkLinkKind Kind { get; set; }
        public string AdapterName { get; set; }
        public string AdapterDescription { get; set; }
        public string Gateway { get; set; }
        public string IPv4Address { get; set; }
        public string IPv6Address { get; set; }
        public string[] DnsServers { get; set; }
        public bool HasPublicIPv4 { get; set; }

        /// <summary>
        /// Stable identity for the physical network route + adapter fingerprint.
        /// </summary>
        public string Signature
        {
            get
            {
                // IPv4Address, Kind and HasInternet are left out, so a new DHCP lease on the same
                // adapter and gateway keeps the signature. A changed IPv6 address or a reordered
                // DNS list gives a new one. With no adapter resolved it is "||||".
                return string.Format("{0}|{1}|{2}|{3}|{4}",
                    AdapterName ?? "",
                    AdapterDescription ?? "",
                    Gateway ?? "",
                    IPv6Address ?? "",
                    string.Join(",", DnsServers ?? new string[0]));
            }
        }

        public string Describe()
        {
            return string.Format("{0} on '{1}' [{2}] gw={3} ip={4} ipv6={5} dns={6} internet={7}",
                Kind,
                AdapterName,
                AdapterDescription,
                Gateway,
                IPv4Address,
                IPv6Address ?? "",
                string.Join(",", DnsServers ?? new string[0]),
                HasInternet);
        }
    }

    public static class NetworkStateMonitor
    {
        /// <summary>Known virtual / non-user adapter name markers.</summary>
        private static readonly string[] VirtualAdapterMarkers =
        {
            "wintun", "xray", "xraytun", "vpn viet nam", "wireguard",
            "tunnel", "tap", "tap-windows", "hyper-v", "vethernet",
            "vmware", "virtualbox", "zerotier", "tailscale",
            "npcap", "radmin", "hamachi", "loopback", "pseudo",
            "routing and bridge", "teredo", "isatap", "6to4"
        };

        /// <summary>
        /// Adapter-name markers that strongly indicate a phone/tablet hotspot or
        /// mobile tethering.
        /// </summary>
        private static readonly string[] HotspotMarkers =
        {
            "android", "samsung", "iphone", "apple", "huawei", "xiaomi",
            "oppo", "vivo", "realme", "oneplus", "motorola", "nokia",
            "sony", "zte", "hotspot", "tether", "tethering", "mobile hotspot",
            "personal hotspot"
        };

        private static readonly string[] CellularMarkers =
        {
            "cellular", "lte", "5g", "4g", "huawei mobile", "qualcomm", "unv",
            "wwan", "mobile broadband", "sahara", "generic mobile",
            "rmnet", "mbim", "ncm", "mhi", "option", "telit", "fibocom",
            "quectel", "rndis", "cdm", "usb modem", "wwan"
        };

        private static readonly string[] BluetoothMarkers =
        {
            "bluetooth", "bthenet", "bt pan", "personal area"
        };

        private static readonly string[] UsbTetherMarkers =
        {
            "usb tether", "usb ethernet", "iphone usb", "rndis",
            "cdc ethernet"
        };

        /// <summary>
        /// How long a single TCP probe may take. Kept short so offline checks do not
        /// make autoconnect/killswitch feel stuck.
        /// </summary>
        private const int ProbeTimeoutMs = 1500;

        // VPNCLIENT_PROBE_TARGET ("host:port") points the probe at one other host; unset, the resolvers below are probed on port 443.
        private static readonly string ProbeTargetSetting = Environment.GetEnvironmentVariable("VPNCLIENT_PROBE_TARGET");
        internal static readonly int ProbePort = ProbeTargetSetting == null ? 443 : int.Parse(ProbeTargetSetting.Substring(ProbeTargetSetting.LastIndexOf(':') + 1));

        /// <summary>
        /// Cloudflare and Google DNS resolvers, plus dual-stack equivalents. Reaching
        /// any one of these over TCP is the canonical "do we really have internet?"
        /// signal. An adapter holding only an APIPA/link-local address or routing into
        /// a dead upstream will fail every probe even though Windows still considers
        /// the interface "Up".
        /// </summary>
        internal static readonly string[] ProbeTargets = ProbeTargetSetting != null
            ? new[] { ProbeTargetSetting.Substring(0, ProbeTargetSetting.LastIndexOf(':')) } : new[]
        {
            "1.1.1.1", "1.0.0.1",
            "8.8.8.8",
            "2606:4700:4700::1111", "2001:4860:4860::8888"
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public uint dwForwardMetric1;
            public uint dwForwardMetric2;
            public uint dwForwardMetric3;
            public uint dwForwardMetric4;
            public uint dwForwardMetric5;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetIpForwardTable(
            IntPtr pIpForwardTable,
            ref int pdwSize,
            bool bOrder);

        /// <summary>
        /// Full snapshot of the currently resolved internet adapter.
        /// </summary>
        public static NetworkSnapshot GetSnapshot()
        {
            // Every string starts as "" and DnsServers as an empty array, and the getters below
            // return "" or an empty array rather than null. Describe and Signature therefore never
            // see null on a returned snapshot.
            NetworkSnapshot snap = new NetworkSnapshot
            {
                Kind = NetworkLinkKind.None,
                AdapterName = "",
                AdapterDescription = "",
                Gateway = "",
                IPv4Address = "",
                IPv6Address = "",
                DnsServers = new string[0]
            };

            try
            {
                NetworkInterface nic = ResolveInternetAdapter();
                if (nic == null)
                    return snap;

                // HasLink is set before the details are read. An exception part-way through
                // returns HasLink true with the remaining fields at their defaults.
                snap.HasLink = true;
                snap.AdapterName = nic.Name ?? "";
                snap.AdapterDescription = nic.Description ?? "";
                snap.Gateway = GetGateway(nic);
                snap.IPv4Address = GetIPv4Address(nic);
                snap.IPv6Address = GetIPv6Address(nic);
                snap.DnsServers = GetDnsServers(nic);
                snap.HasPublicIPv4 = IsPublicAddress(snap.IPv4Address);
                // HasInternet is never set here and stays false; only HasInternet() runs the TCP
                // probes.
                snap.Kind = ClassifyLink(nic);
            }
            catch (Exception)
            {
            }

            return snap;
        }

        /// <summary>
        /// A usable internet-capable adapter exists, regardless of TCP probes.
        /// </summary>
        public static bool HasUsableLink()
        {
            try
            {
                // Any exception during resolution reports no link.
                return ResolveInternetAdapter() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when we can reach the internet (TCP to any Cloudflare/Google resolver
        /// on port 443). Runs the probes in parallel and returns as soon as one wins,
        /// so the caller never blocks for the sum of the timeouts.
        /// </summary>
        public static bool HasInternet()
        {
            try
            {
                // While the kill switch is up, the real upstream adapter is often
                // gone/blocked, so TCP probes would never "see" the internet again
                // even after the user resumed connectivity. Accept any selectable
                // internet-capable adapter instead.
                if (KillSwitch.IsBlocking)
                    return HasUsableLink();

                // No resolvable adapter means no probes are started.
                if (!HasUsableLink())
                    return false;

                var tasks = new Task<bool>[ProbeTargets.Length];
                for (int i = 0; i < ProbeTargets.Length; i++)
                {
                    string target = ProbeTargets[i];
                    // target is declared inside the loop, so each lambda captures its own host
                    // rather than the shared loop index.
                    tasks[i] = Task.Run(() => IsTcpReachable(target, ProbePort, ProbeTimeoutMs));
                }

                try
                {
                    var pending = new List<Task<bool>>(tasks);
                    // A 2000 ms cap across all probes, on top of each probe's own 1500 ms limit.
                    // Probes still running when this returns are not cancelled and finish on their
                    // own.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(2000);
                    while (pending.Count > 0)
                    {
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0)
                            break;

                        // WaitAny returns -1 on timeout. The index refers to the array built from
                        // pending on this pass.
                        int winner = Task.WaitAny(pending.ToArray(), remaining);
                        if (winner < 0 || winner >= pending.Count)
                            break;

                        // The task at winner has completed, so Result does not block. A failed
                        // probe is dropped and the wait continues on the rest.
                        if (pending[winner].Result)
                            return true;

                        pending.RemoveAt(winner);
                    }
                }
                catch
                {
                    // WaitAny can throw if a task was disposed; treat as no internet.
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts a TCP connect to <paramref name="host"/>:<paramref name="port"/>.
        /// Unlike ICMP ping this works through most captive/hotspot gateways and
        /// actually exercises the upstream path the VPN would use.
        /// </summary>
        public static bool IsTcpReachable(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var ar = client.BeginConnect(host, port, null, null);
                    // On timeout the client is closed, which abandons the pending connect.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false))
                    {
                        try { client.Close(); } catch { }
                        return false;
                    }

                    try
                    {
                        // EndConnect throws for a refused or failed connect, so only a completed
                        // handshake counts as reachable.
                        client.EndConnect(ar);
                    }
                    catch
                    {
                        return false;
                    }

                    try { client.Close(); } catch { }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the first successfully reachable target (or false) plus a human
        /// readable detail.
        /// </summary>
        public static bool IsTcpReachable(out string detail)
        {
            // Unlike HasInternet, this skips the link and kill-switch checks. detail stays null
            // when nothing is reached within 2000 ms.
            detail = null;

            var tasks = new Task<bool>[ProbeTargets.Length];
            for (int i = 0; i < ProbeTargets.Length; i++)
            {
                string target = ProbeTargets[i];
                tasks[i] = Task.Run(() => IsTcpReachable(target, ProbePort, ProbeTimeoutMs));
            }

            try
            {
                var pending = new List<Task<bool>>(tasks);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(2000);
                while (pending.Count > 0)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                        break;

                    int winner = Task.WaitAny(pending.ToArray(), remaining);
                    if (winner < 0 || winner >= pending.Count)
                        break;

                    if (pending[winner].Result)
                    {
                        detail = ProbeTargets[Array.IndexOf(tasks, pending[winner])] + ":" + ProbePort;
                        return true;
                    }

                    pending.RemoveAt(winner);
                }
            }
            catch
            {
            }

            return false;
        }

        public static NetworkInterface ResolveInternetAdapter()
        {
            // Strongly prefer the ACTIVE default route from the Windows IP routing
            // table (GetIpForwardTable). Adapter enumeration order is unreliable and
            // can pick Ethernet or Wi-Fi even when a hotspot is the real uplink.
            try
            {
                uint defaultIfIndex;
                string routeGateway;
                if (TryGetDefaultRouteGateway(out routeGateway, out defaultIfIndex))
                {
                    // This pass ignores OperationalStatus. It takes the first non-tunnel adapter
                    // whose IPv4 interface index equals the route's index.
                    foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // When the lowest-metric default route belongs to a tunnel adapter, that
                        // adapter is skipped here. Only the gateway-string match below can then
                        // still resolve the route.
                        if (candidate == null || IsTunnelAdapter(candidate))
                            continue;

                        if (GetInterfaceIndex(candidate) == defaultIfIndex)
                            return candidate;
                    }

                    // Some adapters report gateway without a stable ifindex in .NET;
                    // fall back to matching the gateway string.
                    foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (candidate == null || IsTunnelAdapter(candidate))
                            continue;

                        if (GetGateway(candidate) == routeGateway)
                            return candidate;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when there is no default route, the route lookup throws, or no non-tunnel
            // adapter matches the route.
            return ResolveByProbe();
        }

        private static NetworkInterface ResolveByProbe()
        {
            List<NetworkInterface> candidates = new List<NetworkInterface>();

            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    if (nic == null)
                        continue;

                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (IsTunnelAdapter(nic))
                        continue;

                    if (!HasUsableAddress(nic))
                        continue;

                    // A usable adapter without either an IPv4 or IPv6 gateway is a
                    // passive LAN endpoint, not an internet uplink.
                    if (string.IsNullOrEmpty(GetGateway(nic)) &&
                        string.IsNullOrEmpty(GetIPv6Gateway(nic)))
                        continue;

                    candidates.Add(nic);
                }
            }
            catch
            {
                // GetAllNetworkInterfaces can throw during USB hotplug churn.
            }

            // Each ping may take up to 600 ms, so this scan costs up to 600 ms for every candidate
            // that does not reply.
            foreach (NetworkInterface nic in candidates)
            {
                string gw = GetGateway(nic);
                if (!string.IsNullOrEmpty(gw) && IsGatewayReachable(gw))
                    return nic;
            }

            // IPv6 gateways are pinged only when no candidate has any IPv4 gateway.
            if (!HasAnyIPv4Gateway(candidates))
            {
                foreach (NetworkInterface nic in candidates)
                {
                    string ipv6Gw = GetIPv6Gateway(nic);
                    // An empty IPv6 gateway makes IsGatewayReachable return false without pinging.
                    if (IsGatewayReachable(ipv6Gw))
                        return nic;
                }
            }

            // No gateway answered, so the first candidate in enumeration order that still has an
            // address is taken.
            foreach (NetworkInterface nic in candidates)
            {
                if (HasUsableAddress(nic))
                    return nic;
            }

            return null;
        }

        private static bool HasAnyIPv4Gateway(List<NetworkInterface> candidates)
        {
            foreach (NetworkInterface nic in candidates)
            {
                if (!string.IsNullOrEmpty(GetGateway(nic)))
                    return true;
            }

            return false;
        }

        public static bool IsTunnelAdapter(NetworkInterface nic)
        {
            // null counts as a tunnel so that every caller skips it.
            if (nic == null)
                return true;

            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                return true;

            if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                return true;

            // Description and name are lowercased together, so every marker must be written in
            // lowercase.
            string text = (nic.Description + " " + nic.Name).ToLowerInvariant();
            foreach (string marker in VirtualAdapterMarkers)
            {
                // Markers match only as whole words. "tap" matches "tap-windows adapter" because
                // '-' is a boundary, but "xray" does not match "xraytun", which has its own
                // marker.
                if (ContainsMarker(text, marker))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the compact word <paramref name="marker"/> appears in
        /// <paramref name="text"/> as its own word instead of as part of a larger
        /// word.
        /// </summary>
        private static bool ContainsMarker(string text, string marker)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(marker))
                return false;

            // The search resumes one character past each hit, so a standalone occurrence after an
            // embedded one is still found. In "myvpn vpn", the hit at 2 fails the boundary test
            // and the hit at 6 passes.
            for (int at = text.IndexOf(marker, StringComparison.Ordinal);
                 at >= 0;
                 at = text.IndexOf(marker, at + 1, StringComparison.Ordinal))
            {
                bool boundaryBefore = at == 0 || !IsWordCharacter(text[at - 1]);
                int after = at + marker.Length;
                bool boundaryAfter = after >= text.Length || !IsWordCharacter(text[after]);
                if (boundaryBefore && boundaryAfter)
                    return true;
            }

            return false;
        }

        private static bool IsWordCharacter(char c)
        {
            // Only ASCII letters and digits count as word characters, so '-', '_', '(', spaces and
            // non-ASCII letters all act as boundaries.
            return (c >= 'a' && c <= 'z') ||
                   (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9');
        }

        /// <summary>
        /// Classify an adapter by name/type heuristics.
        /// </summary>
        public static NetworkLinkKind ClassifyLink(NetworkInterface nic)
        {
            if (nic == null)
                return NetworkLinkKind.None;

            string text = (nic.Description + " " + nic.Name).ToLowerInvariant();

            // The first matching list wins, in the order Bluetooth, USB tether, cellular, hotspot.
            // "rndis" is in both the USB tether and cellular lists and yields UsbTethering;
            // "huawei mobile" yields Cellular before the hotspot marker "huawei" is reached.
            foreach (string marker in BluetoothMarkers)
            {
                if (ContainsMarker(text, marker))
                    return NetworkLinkKind.BluetoothTethering;
            }

            foreach (string marker in UsbTetherMarkers)
            {
                if (ContainsMarker(text, marker))
                    return NetworkLinkKind.UsbTethering;
            }

            // "5g" does not match the "5ghz" in a Wi-Fi description, because 'h' continues the
            // word.
            foreach (string marker in CellularMarkers)
            {
                if (ContainsMarker(text, marker))
                    return NetworkLinkKind.Cellular;
            }

            foreach (string marker in HotspotMarkers)
            {
                if (ContainsMarker(text, marker))
                    return NetworkLinkKind.PhoneHotspot;
            }

            // Adapter type is checked only after every marker list fails, so a Wi-Fi adapter whose
            // name holds a phone brand is classed as PhoneHotspot.
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                return NetworkLinkKind.WiFi;

            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                return NetworkLinkKind.Ethernet;

            return NetworkLinkKind.Unknown;
        }

        /// <summary>
        /// Returns the first default IPv4 gateway of an adapter (e.g. 172.25.224.1),
        /// or an empty string when none is configured.
        /// </summary>
        public static string GetGateway(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null)
                    return "";

                GatewayIPAddressInformationCollection gateways = props.GatewayAddresses;
                if (gateways == null)
                    return "";

                foreach (GatewayIPAddressInformation gw in gateways)
                {
                    if (gw == null || gw.Address == null)
                        continue;

                    // Config must remain IPv4-only. Never treat IPv6/link-local
                    // as a valid gateway value.
                    if (gw.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;

                    string value = gw.Address.ToString();
                    if (value == "0.0.0.0")
                        continue;

                    return value;
                }
            }
            catch
            {
                // Adapter may momentarily disappear; caller treats "" as "not ready".
            }

            return "";
        }

        /// <summary>
        /// Returns the first non-APIPA IPv4 address assigned to an adapter, or empty.
        /// </summary>
        public static string GetIPv4Address(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null)
                    return "";

                UnicastIPAddressInformationCollection unicast = props.UnicastAddresses;
                if (unicast == null)
                    return "";

                foreach (UnicastIPAddressInformation info in unicast)
                {
                    if (info == null || info.Address == null)
                        continue;

                    if (info.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;

                    string value = info.Address.ToString();

                    // 169.254.x.x is APIPA, not a usable real adapter address.
                    if (value.StartsWith("169.254.", StringComparison.Ordinal))
                        continue;

                    // 0.0.0.0 is not a real adapter address. Treat it as no
                    // usable address and keep looking.
                    if (value == "0.0.0.0")
                        continue;

                    return value;
                }
            }
            catch
            {
                // Adapter may not have a usable IPv4 yet.
            }

            return "";
        }

        /// <summary>
        /// Returns the first unique-local/global IPv6 address. Link-local fe80::/10
        /// and loopback are deliberately ignored because every working NIC can have a
        /// link-local IPv6 address even when no real uplink exists.
        /// </summary>
        public static string GetIPv6Address(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null || props.UnicastAddresses == null)
                    return "";

                foreach (UnicastIPAddressInformation info in props.UnicastAddresses)
                {
                    if (info == null || info.Address == null)
                        continue;

                    if (info.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                        continue;

                    string value = info.Address.ToString();
                    if (value.StartsWith("fe80:", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (value == "::1")
                        continue;

                    return value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns the first non-link-local IPv6 default gateway, or "".
        /// </summary>
        public static string GetIPv6Gateway(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null || props.GatewayAddresses == null)
                    return "";

                foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                {
                    if (gw == null || gw.Address == null)
                        continue;

                    if (gw.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                        continue;

                    string value = gw.Address.ToString();
                    if (value.StartsWith("fe80:", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (value == "::")
                        continue;

                    return value;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// True when the adapter has at least one IPv4 or IPv6 address.
        /// </summary>
        public static bool HasUsableAddress(NetworkInterface nic)
        {
            return !string.IsNullOrEmpty(GetIPv4Address(nic)) ||
                   !string.IsNullOrEmpty(GetIPv6Address(nic));
        }

        /// <summary>
        /// DNS servers for the adapter (IPv4/IPv6), in preference order.
        /// </summary>
        public static string[] GetDnsServers(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return new string[0];

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null || props.DnsAddresses == null)
                    return new string[0];

                // Two passes put IPv4 servers first while keeping the adapter's order within each
                // family. Duplicates are kept.
                List<string> servers = new List<string>();
                foreach (IPAddress dns in props.DnsAddresses)
                {
                    if (dns == null)
                        continue;

                    // Keep IPv4 first so Hostname resolution stays IPv4-first.
                    if (dns.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        servers.Add(dns.ToString());
                }

                foreach (IPAddress dns in props.DnsAddresses)
                {
                    if (dns == null)
                        continue;

                    if (dns.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                        servers.Add(dns.ToString());
                }

                return servers.ToArray();
            }
            catch
            {
            }

            return new string[0];
        }

        /// <summary>
        /// True for a globally-routable IPv4 address (not RFC1918, not APIPA, not
        /// loopback). A DHCP-assigned private address on a phone hotspot is NOT public.
        /// </summary>
        public static bool IsPublicAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;

            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
                return false;

            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;

            // For IPv4 this gives 4 bytes in written order, so b[0] is the first octet.
            byte[] b = ip.GetAddressBytes();

            // Loopback 127.0.0.0/8
            if (b[0] == 127) return false;

            // RFC1918 private ranges
            if (b[0] == 10) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;

            // Link-local / APIPA
            if (b[0] == 169 && b[1] == 254) return false;

            // 0.0.0.0/8
            if (b[0] == 0) return false;

            return true;
        }

        /// <summary>
        /// Best-effort ICMP ping to a gateway.
        /// </summary>
        public static bool IsGatewayReachable(string gateway)
        {
            if (string.IsNullOrEmpty(gateway))
                return false;

            try
            {
                using (var ping = new Ping())
                {
                    // 600 ms timeout. Any exception counts as unreachable.
                    PingReply reply = ping.Send(gateway, 600);
                    return (reply != null && reply.Status == IPStatus.Success);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the stable Windows interface index for an adapter, or 0.
        /// </summary>
        public static uint GetInterfaceIndex(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return 0;

                IPInterfaceProperties props = nic.GetIPProperties();
                if (props == null)
                    return 0;

                IPv4InterfaceProperties ipv4 = props.GetIPv4Properties();
                if (ipv4 == null)
                    return 0;

                // Only IPv4 properties are consulted. A null result or an exception yields 0,
                // which route matching treats as no index.
                return (uint)ipv4.Index;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// A stable signature for the current internet route.
        /// Changes when the user switches between Ethernet / WiFi / hotspot.
        /// </summary>
        public static string GetAdapterSignature()
        {
            // Runs full adapter resolution on every call, which may ping gateways through
            // ResolveByProbe.
            return GetSnapshot().Signature;
        }

        private static bool TryGetDefaultRouteGateway(out string gateway, out uint interfaceIndex)
        {
            gateway = null;
            interfaceIndex = 0;

            try
            {
                int bufferSize = 0;
                GetIpForwardTable(IntPtr.Zero, ref bufferSize, true);
                if (bufferSize <= 0)
                    return false;

                IntPtr table = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    uint status = GetIpForwardTable(table, ref bufferSize, true);
                    if (status != 0)
                        return false;

                    uint count = (uint)Marshal.ReadInt32(table);
                    int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                    uint bestMetric = uint.MaxValue;

                    for (uint i = 0; i < count; i++)
                    {
                        // Same layout as the native table: a 4-byte count, then 56-byte rows.
                        IntPtr rowPtr = IntPtr.Add(table, 4 + (int)(i * rowSize));
                        MIB_IPFORWARDROW row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(
                            rowPtr, typeof(MIB_IPFORWARDROW));

                        // Default IPv4 route: 0.0.0.0/0 with nonzero next hop.
                        if (row.dwForwardDest != 0 || row.dwForwardMask != 0)
                            continue;

                        if (row.dwForwardNextHop == 0)
                            continue;

                        // Lowest Metric1 wins, and ties keep the earlier row.
                        if (row.dwForwardMetric1 < bestMetric)
                        {
                            bestMetric = row.dwForwardMetric1;
                            gateway = NextHopToAddress(row.dwForwardNextHop);
                            interfaceIndex = row.dwForwardIfIndex;
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(table);
                }
            }
            catch
            {
                // Fall back to adapter-based detection.
            }

            return !string.IsNullOrEmpty(gateway);
        }

        private static string NextHopToAddress(uint nextHop)
        {
            try
            {
                // The next hop is stored in network byte order; on little-endian hosts these bytes
                // are already in written order.
                byte[] bytes = BitConverter.GetBytes(nextHop);
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);

                return new IPAddress(bytes).ToString();
            }
            catch
            {
            }

            return "";
        }
    }
}
