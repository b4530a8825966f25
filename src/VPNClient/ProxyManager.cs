/*
 * Reads and writes the current user's WinINet proxy settings under the key InternetProxy names,
 * then calls InternetProxy.NotifySystem so running programs pick up the change. Enabling writes
 * the flag, the server and a local bypass list. Disabling clears only the flag, and force clearing
 * also deletes the server value. Every public method catches its own exceptions and logs them,
 * returning false or an empty status instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace VPNClient
{
    /// <summary>
    /// Proxy hệ thống của Windows (HTTP inbound của core), qua cùng khóa registry
    /// và thông báo làm mới mà InternetProxy dùng.
    /// </summary>
    public static class ProxyManager
    {
        private const string ProxyEnableValue = InternetProxy.PROXY_ENABLE_VALUE;
        private const string ProxyServerValue = InternetProxy.PROXY_SERVER_VALUE;
        private const string ProxyOverrideValue = InternetProxy.PROXY_OVERRIDE_VALUE;
        /// <summary>
        /// Semicolon-separated bypass entries; &lt;local&gt; is the WinINet token for host names
        /// without a dot, so loopback and intranet names skip the proxy.
        /// </summary>
        private const string LocalBypassList = "localhost;127.0.0.1;<local>";

        public class ProxyStatus
        {
            public bool IsEnabled { get; set; }
            public string ProxyServer { get; set; }
            public string ProxyOverride { get; set; }
        }

        /// <summary>Bật proxy hệ thống tới "host:port", bỏ qua các địa chỉ cục bộ.</summary>
        public static bool EnableProxy(string proxyServer)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so enabling also works on a profile
                // that has never had proxy settings.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetProxy.REGISTRY_KEY))
                {
                    key.SetValue(ProxyEnableValue, 1, RegistryValueKind.DWord);
                    key.SetValue(ProxyServerValue, proxyServer, RegistryValueKind.String);
                    key.SetValue(ProxyOverrideValue, LocalBypassList, RegistryValueKind.String);
                }
                InternetProxy.NotifySystem();
                AppLog.Info("PROXY", "system proxy enabled: " + proxyServer);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("PROXY", "enabling the system proxy failed: " + ex.Message);
                return false;
            }
        }

        public static bool DisableProxy()
        {
            // Leaves ProxyServer and ProxyOverride in place, so GetCurrentProxyServer still
            // returns the old address after disabling.
            return TurnOff(false);
        }

        /// <summary>Tắt proxy và xóa luôn địa chỉ máy chủ proxy đã ghi.</summary>
        public static bool ForceClearProxy()
        {
            return TurnOff(true);
        }

        public static bool IsProxyEnabled()
        {
            return GetProxyStatus().IsEnabled;
        }

        public static string GetCurrentProxyServer()
        {
            return GetProxyStatus().ProxyServer;
        }

        public static ProxyStatus GetProxyStatus()
        {
            var status = new ProxyStatus();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetProxy.REGISTRY_KEY, false))
                {
                    // With no key, the status keeps its defaults: disabled, with a null server and
                    // override.
                    if (key != null)
                    {
                        object enabled = key.GetValue(ProxyEnableValue);
                        // Only a DWORD reads back as int, so a missing value or one stored as a
                        // string counts as disabled, while any non-zero number counts as enabled.
                        status.IsEnabled = enabled is int && (int)enabled != 0;
                        status.ProxyServer = key.GetValue(ProxyServerValue) as string;
                        status.ProxyOverride = key.GetValue(ProxyOverrideValue) as string;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning("PROXY", "reading the system proxy failed: " + ex.Message);
            }
            return status;
        }

        private static bool TurnOff(bool clearServer)
        {
            try
            {
                // The key is opened writable without being created. If it is absent, nothing is
                // written, yet the system is still notified and the call reports success.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetProxy.REGISTRY_KEY, true))
                {
                    if (key != null)
                    {
                        key.SetValue(ProxyEnableValue, 0, RegistryValueKind.DWord);
                        // DeleteValue with false does not throw when ProxyServer is already gone;
                        // ProxyOverride is never removed here.
                        if (clearServer)
                            key.DeleteValue(ProxyServerValue, false);
                    }
                }
                InternetProxy.NotifySystem();
                AppLog.Info("PROXY", clearServer ? "system proxy force cleared" : "system proxy disabled");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("PROXY", "disabling the system proxy failed: " + ex.Message);
                return false;
            }
        }
    }
}
