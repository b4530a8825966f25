/*
 * Confirms that HTTP traffic through a given proxy reaches the internet by asking public-IP echo
 * services, one at a time, which address the request came from. Validate stops at the first
 * service whose answer parses as an IP and, when an expected exit is supplied, equals it.
 * Otherwise it moves to the next service and finally throws an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace VPNClient
{
    internal static class ProxyConnectivityProbe
    {
        /// <summary>
        /// Setting VPNCLIENT_PUBLIC_IP_URL replaces the whole list with that single URL, so no
        /// fallback service is tried.
        /// </summary>
        private static readonly string[] PublicIpServices = Environment.GetEnvironmentVariable("VPNCLIENT_PUBLIC_IP_URL") != null
            ? new[] { Environment.GetEnvironmentVariable("VPNCLIENT_PUBLIC_IP_URL") } : new[]
        {
            "https://api.ipify.org",
            "https://ifconfig.me/ip",
            "https://icanhazip.com",
            "https://ipinfo.io/ip",
            "https://checkip.amazonaws.com"
        };

        internal static string Validate(string proxyAddress, string expectedExitIp, Action<string> log)
        {
            var stopwatch = Stopwatch.StartNew();
            Exception failure = null;
            foreach (var service in PublicIpServices)
            {
                try
                {
                    var response = FetchPublicIp(service, proxyAddress);
                    IPAddress exit;
                    if (!IPAddress.TryParse(response, out exit))
                        throw new IOException("Invalid public IP response from " + service);
                    if (!string.IsNullOrWhiteSpace(expectedExitIp))
                    {
                        IPAddress expected;
                        // A mismatch, or an expected value that is not an IP at all, fails this
                        // service and the loop tries the next one, so a wrong exit fails only
                        // after every service has been asked.
                        if (!IPAddress.TryParse(expectedExitIp, out expected) || !exit.Equals(expected))
                            throw new IOException("VPN public exit IP differs from the expected exit");
                    }
                    log("Proxy public exit IP=" + exit + "; expected=" + (string.IsNullOrWhiteSpace(expectedExitIp) ? "not supplied; identity NOT verified" : expectedExitIp));
                    /* Browser proxy acceptance must not be reported as TUN routing acceptance. */
                    log("[TIMING] proxy TCP/TLS/HTTPS and public IP: " + stopwatch.ElapsedMilliseconds + " ms");
                    return exit.ToString();
                }
                catch (Exception exc) { failure = exc; }
            }
            // Only the last service's exception is kept as the inner exception.
            throw new IOException("No public IP service answered through the proxy", failure);
        }

        private static string FetchPublicIp(string service, string proxyAddress)
        {
            var request = (HttpWebRequest)WebRequest.Create(service);
            request.Proxy = new WebProxy(proxyAddress);
            // Each attempt is capped at 4 s for the response and for stream reads. Keep-alive is
            // off, so no connection is held open for reuse.
            request.Timeout = 4000;
            request.ReadWriteTimeout = 4000;
            request.KeepAlive = false;
            // Trim removes surrounding whitespace, such as a trailing newline, before the caller
            // parses the text as an IP.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().Trim();
        }
    }
}
