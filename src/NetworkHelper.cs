using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VPNClient
{
    /// <summary>
    /// Windows network adapter helpers.
    ///
    /// The stable identity for autoconnect is the actual IPv4 default route
    /// chosen by Windows, mapped back to its usable physical adapter. That keeps
    /// Wi-Fi, Ethernet and hotspot switches distinct without treating Wintun or
    /// VPN helper adapters as the user network.
    /// </summary>
    internal static class NetworkHelper
    {
        private static readonly string[] VirtualAdapterMarkers =
        {
            "wintun", "xray", "wireguard", "tunnel", "tap", "vpn", "virtual",
            "hyper-v", "vmware", "virtualbox", "zerotier", "tailscale",
            "loopback", "pseudo", "npcap", "radmin", "hamachi",
            "routing and bridge", "bluetooth", "ndis bridge"
        };

        /// <summary>
        /// Field order and sizes must match the native routing row so that PtrToStructure reads it
        /// correctly. Fourteen sequential uint fields give a row size of 56 bytes, which the table
        /// walk uses as its stride.
        /// </summary>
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

        /// <summary>
        /// A return of 0 means success. It is called twice: first with no buffer to learn the
        /// required size, then with a buffer of that size.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetIpForwardTable(
            IntPtr pIpForwardTable,
            ref int pdwSize,
            bool bOrder);

        /// <summary>
        /// NetworkStateMonitor.IsTunnelAdapter treats these as virtual: null, loopback and tunnel
        /// interface types, and any marker found as a whole word in the description plus name.
        /// </summary>
        public static bool IsVirtualAdapter(NetworkInterface nic)
        {
            // Kept for existing callers. Uses the stricter tunnel classifier.
            return NetworkStateMonitor.IsTunnelAdapter(nic);
        }

        /// <summary>
        /// Returns the first IPv4 gateway that is not 0.0.0.0. It returns "" for a null adapter,
        /// when there is no such gateway, or when reading the properties throws.
        /// </summary>
        public static string GetGateway(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                var props = nic.GetIPProperties();
                if (props == null || props.GatewayAddresses == null)
                    return "";

                foreach (var gw in props.GatewayAddresses)
                {
                    if (gw == null || gw.Address == null)
                        continue;

                    // Config must remain IPv4-only.
                    // Never use IPv6/link-local as a real gateway value.
                    if (gw.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    string value = gw.Address.ToString();
                    if (value == "0.0.0.0")
                        continue;

                    return value;
                }
            }
            catch
            {
                // Best effort: adapter may appear/disappear while this runs.
            }

            return "";
        }

        /// <summary>
        /// Returns the first IPv4 unicast address that is neither APIPA nor 0.0.0.0. Otherwise it
        /// returns "", including when reading the properties throws.
        /// </summary>
        public static string GetIPv4Address(NetworkInterface nic)
        {
            try
            {
                if (nic == null)
                    return "";

                var props = nic.GetIPProperties();
                if (props == null || props.UnicastAddresses == null)
                    return "";

                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast == null || unicast.Address == null)
                        continue;

                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    string value = unicast.Address.ToString();

                    // 169.254.x.x is APIPA, not a usable real adapter address.
                    if (value.StartsWith("169.254.", StringComparison.Ordinal))
                        continue;

                    if (value == "0.0.0.0")
                        continue;

                    return value;
                }
            }
            catch
            {
                // Best effort: adapter may not have usable IPv4 yet.
            }

            return "";
        }

        /// <summary>
        /// Keeps adapters that are Up, are not virtual, and have both an IPv4 address and an IPv4
        /// gateway, in enumeration order. If enumeration throws partway through, the adapters
        /// collected so far are still returned.
        /// </summary>
        public static List<NetworkInterface> GetUsablePhysicalAdapters()
        {
            var result = new List<NetworkInterface>();

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null)
                        continue;

                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (IsVirtualAdapter(nic))
                        continue;

                    // A real gateway is required for an effective IPv4 candidate.
                    // This prevents selecting a random local/virtual interface.
                    if (string.IsNullOrEmpty(GetIPv4Address(nic)) ||
                        string.IsNullOrEmpty(GetGateway(nic)))
                    {
                        continue;
                    }

                    result.Add(nic);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Reports the default route with the lowest first metric and its interface index. It
        /// returns true only when a non-empty gateway string was produced.
        /// </summary>
        private static bool TryGetDefaultRouteGateway(out string gateway, out uint interfaceIndex)
        {
            gateway = null;
            interfaceIndex = 0;

            try
            {
                int bufferSize = 0;
                // With a zero size and no buffer, the call only writes the required byte count
                // into bufferSize.
                GetIpForwardTable(IntPtr.Zero, ref bufferSize, true);
                if (bufferSize <= 0)
                    return false;

                IntPtr table = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    uint status = GetIpForwardTable(table, ref bufferSize, true);
                    if (status != 0)
                        return false;

                    // The buffer starts with a 4-byte row count, and the rows follow. Row i starts
                    // at 4 + i × rowSize, so row 2 is at byte 116.
                    uint count = (uint)Marshal.ReadInt32(table);
                    int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                    uint bestMetric = uint.MaxValue;

                    for (uint i = 0; i < count; i++)
                    {
                        IntPtr rowPtr = IntPtr.Add(table, 4 + (int)(i * rowSize));
                        MIB_IPFORWARDROW row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(
                            rowPtr, typeof(MIB_IPFORWARDROW));

                        // Default IPv4 route: 0.0.0.0/0 with nonzero next hop.
                        if (row.dwForwardDest != 0 || row.dwForwardMask != 0)
                            continue;

                        if (row.dwForwardNextHop == 0)
                            continue;

                        // The comparison is strict, so when two default routes have equal metrics,
                        // the earlier row in the table wins.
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
                    // Runs even on the early return after a failed second call, so the buffer is
                    // always released.
                    Marshal.FreeHGlobal(table);
                }
            }
            catch
            {
                // Fall back to adapter-based detection.
            }

            return !string.IsNullOrEmpty(gateway);
        }

        /// <summary>
        /// The next hop is held in network byte order. On a little-endian machine the uint
        /// 0x0101A8C0 gives the bytes C0 A8 01 01, which is 192.168.1.1. If conversion throws, it
        /// returns "".
        /// </summary>
        private static string NextHopToAddress(uint nextHop)
        {
            try
            {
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

        /// <summary>
        /// Works in three stages: the routing-table match, then the first adapter whose gateway
        /// answers a ping, then the first usable adapter. Both out values stay null when it returns
        /// false.
        /// </summary>
        public static bool TryGetActiveGateway(out string gateway, out string adapterName)
        {
            gateway = null;
            adapterName = null;

            string routeGateway;
            uint routeIfIndex;
            if (TryGetDefaultRouteGateway(out routeGateway, out routeIfIndex))
            {
                // Sorting on the boolean puts the adapter with the route's interface index first,
                // but any adapter is accepted only if its gateway string equals the route's
                // gateway. An index match with a different gateway is skipped.
                var nic = GetUsablePhysicalAdapters()
                    .OrderByDescending(n => NetworkStateMonitor.GetInterfaceIndex(n) == routeIfIndex)
                    .FirstOrDefault(n => GetGateway(n) == routeGateway);

                if (nic != null)
                {
                    gateway = routeGateway;
                    adapterName = nic.Name;
                    return true;
                }
            }

            // Enumerates the adapters again, so the list can differ from the one used in the route
            // match.
            List<NetworkInterface> usable = GetUsablePhysicalAdapters();

            // Prefer adapters whose gateway responds (Wi-Fi / Ethernet uplink),
            // over a hotspot adapter that may not have internet yet.
            foreach (var nic in usable)
            {
                string g = GetGateway(nic);
                if (string.IsNullOrEmpty(g))
                    continue;

                // Pings run one after another, each waiting up to 600 ms. Three adapters with
                // silent gateways can therefore take about 1.8 seconds before the last stage is
                // reached.
                if (IsGatewayReachable(g))
                {
                    gateway = g;
                    adapterName = nic.Name;
                    return true;
                }
            }

            // The gateway is read again here. If it disappeared since filtering, the name is still
            // set but the method returns false.
            if (usable.Count > 0)
            {
                var nic = usable[0];
                gateway = GetGateway(nic);
                adapterName = nic.Name;
                return !string.IsNullOrEmpty(gateway);
            }

            return false;
        }

        /// <summary>
        /// Returns "" when no gateway could be chosen.
        /// </summary>
        public static string GetActiveDefaultGateway()
        {
            string gw;
            string name;
            return TryGetActiveGateway(out gw, out name) ? gw : "";
        }

        /// <summary>
        /// Builds a full NetworkStateMonitor snapshot. The signature joins the adapter name,
        /// description, gateway, IPv6 address and DNS list with '|', and leaves out the IPv4
        /// address.
        /// </summary>
        public static string GetAdapterSignature()
        {
            return NetworkStateMonitor.GetAdapterSignature();
        }

        /// <summary>
        /// Sends one ICMP echo with a 600 ms timeout. An empty input, a timeout, a non-success
        /// status or an exception all give false.
        /// </summary>
        public static bool IsGatewayReachable(string gateway)
        {
            if (string.IsNullOrEmpty(gateway))
                return false;

            try
            {
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(gateway, 600);
                    return (reply != null && reply.Status == IPStatus.Success);
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
