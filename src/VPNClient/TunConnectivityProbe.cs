/*
 * Checks that a TUN adapter really carries traffic before it is accepted. Validate first asks
 * Windows which interface would route to a public IPv4 address and a public IPv6 address, and
 * requires the given interface index. It then runs a UDP DNS query and an HTTPS public-IP fetch in
 * parallel, both from sockets bound to the TUN's local address. Every failure surfaces as an
 * IOException, thrown directly or wrapped by Task.WaitAll in an AggregateException, while success
 * only logs timings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VPNClient
{
    internal static class TunConnectivityProbe
    {
        private static readonly string[] PublicIpServices = new[] { "https://api.ipify.org", "https://ifconfig.me/ip", "https://icanhazip.com", "https://ipinfo.io/ip", "https://checkip.amazonaws.com" };
        /// <summary>
        /// Resolvers are tried in order, and the first valid answer ends the DNS check.
        /// </summary>
        private static readonly string[] DnsResolvers = new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9" };

        /// <summary>
        /// Both functions return 0 on success and write the chosen interface index.
        /// </summary>
        [DllImport("iphlpapi.dll")] private static extern uint GetBestInterface(uint destination, out uint index);
        [DllImport("iphlpapi.dll")] private static extern uint GetBestInterfaceEx(IntPtr destination, out uint index);

        private static void CheckIpv6Route(int interfaceIndex)
        {
            /* SOCKADDR_IN6: AF_INET6 family followed by 2606:4700:4700::1111. */
            var destination = new byte[28];
            // Port and flow info in bytes 2 to 7 stay zero, the 16-byte address goes at offset 8
            // and the trailing scope id stays zero, filling the 28-byte structure.
            destination[0] = 23;
            Array.Copy(IPAddress.Parse("2606:4700:4700::1111").GetAddressBytes(), 0, destination, 8, 16);
            var unmanaged = Marshal.AllocHGlobal(destination.Length);
            try
            {
                Marshal.Copy(destination, 0, unmanaged, destination.Length);
                uint selected;
                // A failed lookup, for instance when there is no IPv6 route at all, passes
                // silently. Only a route that resolves to another interface is rejected.
                if (GetBestInterfaceEx(unmanaged, out selected) == 0 && selected != interfaceIndex)
                    throw new IOException("Public IPv6 route bypasses TUN; refusing a potentially leaking connection");
            }
            finally { Marshal.FreeHGlobal(unmanaged); }
        }

        internal static void Validate(string address, int interfaceIndex, string expectedExitIp, Action<string> log)
        {
            var overall = Stopwatch.StartNew();
            /* Route checks first (cheap, no network traffic). */
            var local = IPAddress.Parse(address);
            uint selected;
            // On a little-endian machine, reading the address bytes as a UInt32 keeps network byte
            // order, which is what GetBestInterface takes.
            var destination = BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0);
            // A failed lookup is treated the same as a route through another adapter.
            if (GetBestInterface(destination, out selected) != 0 || selected != interfaceIndex)
                throw new IOException("The active IPv4 route does not select TUN");
            CheckIpv6Route(interfaceIndex);

            /* DNS (UDP) and HTTPS with the public-IP fetch run concurrently;
             * both bind the TUN source address. */
            var dnsTask = Task.Run(() => CheckDns(local, log));
            var httpsTask = Task.Run(() => CheckHttps(local, interfaceIndex, expectedExitIp, log));
            // Both tasks must finish, and a failure in either propagates as an AggregateException
            // wrapping its IOException.
            Task.WaitAll(dnsTask, httpsTask);
            log("[TIMING] TUN real DNS/UDP and TCP/TLS/HTTPS acceptance: " + overall.ElapsedMilliseconds + " ms");
        }

        private static void CheckDns(IPAddress local, Action<string> log)
        {
            var stopwatch = Stopwatch.StartNew();
            Exception failure = null;
            foreach (var resolver in DnsResolvers)
            {
                try
                {
                    using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
                    {
                        socket.ReceiveTimeout = 2500;
                        socket.SendTimeout = 2500;
                        // Binding to the TUN address with port 0 takes an ephemeral port and fixes
                        // the source address, so the query leaves through the adapter.
                        socket.Bind(new IPEndPoint(local, 0));
                        socket.Connect(resolver, 53);
                        /* DNS query for example.com A. */
                        var query = new byte[] { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e', 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1 };
                        // The low 16 bits of the tick count serve as the transaction ID, written
                        // big-endian into the first two bytes.
                        var transactionId = (ushort)Environment.TickCount;
                        query[0] = (byte)(transactionId >> 8); query[1] = (byte)transactionId;
                        socket.Send(query);
                        var response = new byte[4096];
                        var length = socket.Receive(response);
                        // A reply is accepted only if it holds at least the 12-byte header, echoes
                        // the ID, has the response bit set, a zero response code and a nonzero
                        // answer count.
                        if (length < 12 || response[0] != query[0] || response[1] != query[1] || (response[2] & 0x80) == 0 || (response[3] & 0x0f) != 0 || (response[6] == 0 && response[7] == 0))
                            throw new IOException("TUN UDP DNS returned no valid answer");
                    }
                    log("[TIMING] bound TUN UDP/DNS: " + stopwatch.ElapsedMilliseconds + " ms");
                    return;
                }
                catch (Exception exc) { failure = exc; }
            }
            // Every resolver failed, and only the last error is kept as the inner exception.
            throw new IOException("TUN UDP DNS did not answer on any resolver", failure);
        }

        private static void CheckHttps(IPAddress local, int interfaceIndex, string expected, Action<string> log)
        {
            var stopwatch = Stopwatch.StartNew();
            Exception failure = null;
            foreach (var service in PublicIpServices)
            {
                try
                {
                    var response = FetchPublicIp(service, local, interfaceIndex);
                    IPAddress exit;
                    if (!IPAddress.TryParse(response, out exit))
                        throw new IOException("Invalid public IP response from " + service);
                    if (!string.IsNullOrWhiteSpace(expected))
                    {
                        IPAddress expectedIp;
                        // A mismatch, or an expected value that is not an IP, fails this service
                        // and the next one is tried.
                        if (!IPAddress.TryParse(expected, out expectedIp) || !exit.Equals(expectedIp))
                            throw new IOException("VPN public exit IP differs from the expected exit");
                    }
                    log("TUN public exit IP=" + exit + "; expected=" + (string.IsNullOrWhiteSpace(expected) ? "not supplied; identity NOT verified" : expected));
                    log("[TIMING] bound TUN TCP/TLS/HTTPS and public IP: " + stopwatch.ElapsedMilliseconds + " ms");
                    return;
                }
                catch (Exception exc) { failure = exc; }
            }
            throw new IOException("No public IP service answered through the TUN", failure);
        }

        private static string FetchPublicIp(string service, IPAddress local, int interfaceIndex)
        {
            var request = (HttpWebRequest)WebRequest.Create(service);
            // A null proxy forces a direct connection, so the route check in the bind delegate
            // applies to the real target.
            request.Proxy = null;
            request.Timeout = 3500;
            request.ReadWriteTimeout = 3500;
            request.KeepAlive = false;
            // A unique connection group keeps this request off any pooled connection and lets
            // finally close exactly its own connection.
            request.ConnectionGroupName = "tun-acceptance-" + Guid.NewGuid().ToString("N");
            request.ServicePoint.BindIPEndPointDelegate = delegate(ServicePoint point, IPEndPoint remote, int retry)
            {
                // A retry means the first bound connect failed, and throwing stops the
                // ServicePoint from trying again.
                if (retry > 0) throw new IOException("TUN source binding failed");
                uint selected;
                // IPv6 targets are refused outright, and IPv4 targets must route through the TUN
                // interface index.
                if (remote.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    GetBestInterface(BitConverter.ToUInt32(remote.Address.GetAddressBytes(), 0), out selected) != 0 || selected != interfaceIndex)
                    throw new IOException("HTTPS public IP target bypasses TUN");
                // Port 0 lets the system pick the local port while pinning the source to the TUN
                // address.
                return new IPEndPoint(local, 0);
            };
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd().Trim();
            }
            finally { request.ServicePoint.CloseConnectionGroup(request.ConnectionGroupName); }
        }
    }
}
