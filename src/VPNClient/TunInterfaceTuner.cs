/*
 * Sets the named adapter's IPv4 interface metric to 1 with netsh, then checks whether any of its
 * IPv4 addresses shares a subnet with the tunnel gateway. Both outcomes come back as a summary
 * line plus a flag. A metric failure is only reported through the caller's callback, and the
 * on-link check still runs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VPNClient
{
    /// <summary>
    /// Prepares the TUN adapter once the core has created it: gives it the lowest interface metric so
    /// its routes win over the physical adapter, and finds out whether the tunnel's next hop (10.0.0.1)
    /// is on-link through the adapter's own subnet.
    /// </summary>
    internal static class TunInterfaceTuner
    {
        private const string NextHop = SingBoxManager.TunGateway;

        internal sealed class Result
        {
            public string Summary { get; set; }
            public bool NextHopReachable { get; set; }
        }

        internal static Result Tune(string interfaceName, Action<string> log)
        {
            bool metricSet = SystemCommand.Run("TUN", "netsh",
                "interface ipv4 set interface \"" + interfaceName + "\" metric=1");
            if (!metricSet)
                log?.Invoke("   ⚠️ The interface metric of \"" + interfaceName + "\" could not be set");

            bool onLink = IsNextHopOnLink(interfaceName);
            // For example, when netsh fails and no subnet matches, the summary reads "metric
            // unchanged, next hop <gateway> not on-link".
            return new Result
            {
                Summary = (metricSet ? "metric 1" : "metric unchanged") + ", next hop " + NextHop
                          + (onLink ? " on-link" : " not on-link"),
                NextHopReachable = onLink
            };
        }

        private static bool IsNextHopOnLink(string interfaceName)
        {
            try
            {
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Name, interfaceName, StringComparison.OrdinalIgnoreCase));
                if (nic == null) return false;

                byte[] hop = IPAddress.Parse(NextHop).GetAddressBytes();
                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork || info.IPv4Mask == null) continue;
                    byte[] address = info.Address.GetAddressBytes();
                    byte[] mask = info.IPv4Mask.GetAddressBytes();
                    bool sameSubnet = true;
                    for (int i = 0; i < 4; i++)
                        sameSubnet &= (address[i] & mask[i]) == (hop[i] & mask[i]);
                    if (sameSubnet) return true;
                }
            }
            catch { }
            // Any exception, such as a gateway string that is not an IP address, ends as false, so
            // "not on-link" also covers failures.
            return false;
        }
    }
}
