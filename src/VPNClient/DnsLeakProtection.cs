/*
 * Sets the given adapter's IPv4 DNS servers through netsh while protection is on, and hands them
 * back to DHCP on Disable. _alias records the adapter that was changed and is the only state.
 * Enable and Disable hold Sync while they read or write it. A failed Enable resets the adapter to
 * DHCP at once and leaves _alias as it was.
 */
namespace VPNClient
{
    /// <summary>
    /// Pins the active adapter's DNS servers to trusted resolvers while the tunnel is up, so queries
    /// do not go to the network's own resolver, and hands them back to DHCP afterwards.
    /// </summary>
    public static class DnsLeakProtection
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Null means protection is off; otherwise it names the adapter that Disable must reset.
        /// </summary>
        private static string _alias;

        public static bool IsActive
        {
            get { return _alias != null; }
        }

        public static bool Enable(string[] servers, string alias)
        {
            lock (Sync)
            {
                if (servers == null || servers.Length == 0 || string.IsNullOrEmpty(alias))
                    return false;

                // The first server replaces the adapter's list with a static entry. The
                // register=none and validate=no options skip DNS registration and netsh's
                // reachability check.
                bool ok = Netsh("interface ipv4 set dnsservers name=\"" + alias + "\" source=static address="
                                + servers[0] + " register=none validate=no");
                // The remaining servers are appended at index i+1, so three servers end up at
                // positions 1, 2 and 3; the loop stops at the first failure.
                for (int i = 1; ok && i < servers.Length; i++)
                {
                    ok = Netsh("interface ipv4 add dnsservers name=\"" + alias + "\" address=" + servers[i]
                               + " index=" + (i + 1) + " validate=no");
                }

                if (!ok)
                {
                    AppLog.Error("DNS", "DNS leak protection could not be enabled on '" + alias + "'");
                    // A partial change is undone by going back to DHCP. The result of the reset is
                    // ignored, and Enable returns false either way.
                    ResetDnsToDhcp(alias);
                    return false;
                }

                // _alias is set only after every netsh call has succeeded, so IsActive being true
                // means the full list was applied.
                _alias = alias;
                AppLog.Info("DNS", "DNS leak protection enabled on '" + alias + "': " + string.Join(", ", servers));
                return true;
            }
        }

        public static bool Disable()
        {
            lock (Sync)
            {
                if (_alias == null)
                    return true;
                // If the reset fails, _alias is kept, so IsActive stays true and a later Disable
                // tries again.
                if (!ResetDnsToDhcp(_alias))
                    return false;
                AppLog.Info("DNS", "DNS leak protection disabled on '" + _alias + "'");
                _alias = null;
                return true;
            }
        }

        /// <summary>
        /// This does not depend on _alias and resets any named adapter; an empty name returns false
        /// without running netsh.
        /// </summary>
        public static bool ResetDnsToDhcp(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return false;
            return Netsh("interface ipv4 set dnsservers name=\"" + alias + "\" source=dhcp");
        }

        public static bool FlushResolverCache()
        {
            return SystemCommand.Run("DNS", "ipconfig", "/flushdns");
        }

        private static bool Netsh(string arguments)
        {
            return SystemCommand.Run("DNS", "netsh", arguments);
        }
    }
}
