using System.IO;
using System.Linq;

namespace VPNClient
{
    /// <summary>
    /// Windows Firewall kill switch. Arming adds the allow rules that must survive a block (the core and
    /// the local network); triggering lets the tunnel endpoints through and switches the outbound policy
    /// to block, so nothing leaks while the tunnel is down; recovering switches the policy back.
    /// </summary>
    public static class KillSwitch
    {
        private const string RuleName = "VPN Viet Nam Kill Switch";
        private const string EndpointRuleName = "VPN Viet Nam Kill Switch Endpoint";
        private const string BlockPolicy = "advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound";
        private const string AllowPolicy = "advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound";

        private static readonly object Sync = new object();

        public static KillSwitchState State { get; private set; } = KillSwitchState.Off;

        /// <summary>True while the outbound block is in place.</summary>
        public static bool IsBlocking
        {
            get { return State == KillSwitchState.Triggered; }
        }

        public static bool Arm()
        {
            lock (Sync)
            {
                string core = Path.Combine(DriverManager.CoreDirectory, "sing-box.exe");
                Netsh("advfirewall firewall delete rule name=\"" + RuleName + "\"", false);
                bool ok = Netsh("advfirewall firewall add rule name=\"" + RuleName
                              + "\" dir=out action=allow program=\"" + core + "\" enable=yes")
                          & Netsh("advfirewall firewall add rule name=\"" + RuleName
                              + "\" dir=out action=allow remoteip=LocalSubnet,DHCP enable=yes");
                if (!ok)
                {
                    AppLog.Error("KILLSWITCH", "arming failed");
                    return false;
                }
                if (State != KillSwitchState.Triggered)
                    State = KillSwitchState.Armed;
                AppLog.Info("KILLSWITCH", "armed");
                return true;
            }
        }

        /// <summary>Blocks all outbound traffic except to <paramref name="allowedIps"/> (the tunnel endpoints).</summary>
        public static bool Trigger(string[] allowedIps)
        {
            lock (Sync)
            {
                string[] ips = (allowedIps ?? new string[0]).Where(ip => !string.IsNullOrWhiteSpace(ip)).Distinct().ToArray();
                Netsh("advfirewall firewall delete rule name=\"" + EndpointRuleName + "\"", false);
                if (ips.Length > 0 && !Netsh("advfirewall firewall add rule name=\"" + EndpointRuleName
                        + "\" dir=out action=allow remoteip=" + string.Join(",", ips) + " enable=yes"))
                {
                    AppLog.Error("KILLSWITCH", "the tunnel endpoints could not be allowed; the block is not applied");
                    return false;
                }
                if (!Netsh(BlockPolicy))
                {
                    AppLog.Error("KILLSWITCH", "the outbound block could not be applied");
                    return false;
                }
                State = KillSwitchState.Triggered;
                AppLog.Warning("KILLSWITCH", "triggered: outbound traffic blocked except " + (ips.Length > 0 ? string.Join(", ", ips) : "the core"));
                return true;
            }
        }

        /// <summary>Lifts the block (also one left by an earlier run); the armed rules stay.</summary>
        public static bool Recover()
        {
            lock (Sync)
            {
                if (!Netsh(AllowPolicy))
                {
                    AppLog.Error("KILLSWITCH", "the outbound block could not be lifted");
                    return false;
                }
                Netsh("advfirewall firewall delete rule name=\"" + EndpointRuleName + "\"", false);
                if (State != KillSwitchState.Off)
                    State = KillSwitchState.Recovered;
                AppLog.Info("KILLSWITCH", "recovered: outbound traffic allowed again");
                return true;
            }
        }

        public static bool Disarm()
        {
            lock (Sync)
            {
                if (!Recover())
                    return false;
                Netsh("advfirewall firewall delete rule name=\"" + RuleName + "\"", false);
                State = KillSwitchState.Off;
                AppLog.Info("KILLSWITCH", "disarmed");
                return true;
            }
        }

        /// <summary>True when the firewall still holds the kill switch rules (e.g. after a crash).</summary>
        internal static bool HasLeftoverRules()
        {
            return Netsh("advfirewall firewall show rule name=\"" + RuleName + "\"", false);
        }

        private static bool Netsh(string arguments, bool logExitCode = true)
        {
            return SystemCommand.Run("KILLSWITCH", "netsh", arguments, logExitCode);
        }
    }
}
