using System;
using Microsoft.Win32;

namespace VPNClient
{
    /// <summary>
    /// Puts the machine's network back the way it was without the VPN: system proxy, core processes,
    /// kill switch and DNS. Runs at exit, at Windows shutdown, at start-up for what an earlier run left
    /// behind, and through a scheduled task at logon after a crash or power loss.
    /// </summary>
    public static class NetworkCleanup
    {
        private const string BootTaskName = "VPN Viet Nam Boot Cleanup";

        // The task runs without the program: lift a kill switch block and clear the system proxy.
        private const string BootCleanupCommand =
            "cmd.exe /c netsh advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound"
            + " & reg add \\\"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\\""
            + " /v ProxyEnable /t REG_DWORD /d 0 /f";

        public static void PerformFullCleanup()
        {
            AppLog.Info("CLEANUP", "full network cleanup started");

            try
            {
                if (ProxyManager.IsProxyEnabled() && !ProxyManager.DisableProxy())
                    ProxyManager.ForceClearProxy();
            }
            catch (Exception ex) { AppLog.Warning("CLEANUP", "the proxy could not be cleared: " + ex.Message); }

            try
            {
                CoreProcessCleaner.KillAll("full cleanup");
            }
            catch (Exception ex) { AppLog.Warning("CLEANUP", "the core could not be stopped: " + ex.Message); }

            try
            {
                if (KillSwitch.State != KillSwitchState.Off)
                    KillSwitch.Disarm();
            }
            catch (Exception ex) { AppLog.Warning("CLEANUP", "the kill switch could not be disarmed: " + ex.Message); }

            try
            {
                if (DnsLeakProtection.IsActive && DnsLeakProtection.Disable())
                    DnsLeakProtection.FlushResolverCache();
            }
            catch (Exception ex) { AppLog.Warning("CLEANUP", "the DNS could not be restored: " + ex.Message); }

            AppLog.Info("CLEANUP", "full network cleanup finished");
        }

        /// <summary>Windows may end the process at logoff or shutdown before the normal exit path runs.</summary>
        public static void RegisterShutdownHandlers()
        {
            try
            {
                SystemEvents.SessionEnding += (sender, e) =>
                {
                    AppLog.Info("CLEANUP", "Windows session ending (" + e.Reason + ")");
                    PerformFullCleanup();
                };
            }
            catch (Exception ex)
            {
                AppLog.Warning("CLEANUP", "the shutdown handler could not be registered: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes what a dropped tunnel, a suspend or an earlier run left behind: a kill switch block or
        /// leftover rules, the local system proxy without a core behind it, a dead tunnel adapter and the
        /// resolver cache.
        /// </summary>
        public static void RemoveStaleNetworkState()
        {
            AppLog.Info("CLEANUP", "removing stale network state");

            if (KillSwitch.IsBlocking)
                KillSwitch.Recover();
            else if (KillSwitch.State == KillSwitchState.Off && KillSwitch.HasLeftoverRules())
                KillSwitch.Disarm();

            try
            {
                ProxyManager.ProxyStatus status = ProxyManager.GetProxyStatus();
                string proxy = status.ProxyServer ?? "";
                if (status.IsEnabled && proxy.StartsWith("127.0.0.1:", StringComparison.Ordinal)
                    && !CoreProcessCleaner.IsAnyRunning())
                {
                    AppLog.Info("CLEANUP", "clearing the leftover local proxy " + proxy);
                    ProxyManager.ForceClearProxy();
                }
            }
            catch (Exception ex) { AppLog.Warning("CLEANUP", "the proxy could not be checked: " + ex.Message); }

            DriverManager.RemoveStaleAdapter(message => AppLog.Info("CLEANUP", message));
            DnsLeakProtection.FlushResolverCache();
        }

        public static bool IsBootCleanupTaskInstalled()
        {
            return SystemCommand.Run("CLEANUP", "schtasks", "/Query /TN \"" + BootTaskName + "\"", false);
        }

        public static bool InstallBootCleanupTask()
        {
            bool ok = SystemCommand.Run("CLEANUP", "schtasks",
                "/Create /F /TN \"" + BootTaskName + "\" /SC ONLOGON /RL HIGHEST /TR \"" + BootCleanupCommand + "\"");
            if (ok) AppLog.Info("CLEANUP", "the boot cleanup task was installed");
            return ok;
        }
    }
}
