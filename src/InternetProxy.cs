/*
 * Turns the current user's WinINet proxy on or off by writing Internet Settings registry values,
 * then tells WinINet to reload them so running processes pick up the change. Every step swallows
 * exceptions, so callers get no sign that a call failed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VPNClient
{
    /// <summary>
    /// مدیریت پروکسی سیستم ویندوز - تنظیم و بازیابی پروکسی
    /// </summary>
    public static class InternetProxy
    {
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Both calls pass a null handle and no buffer; the settings-changed notice is sent before
        /// the refresh.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        internal const string REGISTRY_KEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        internal const string PROXY_ENABLE_VALUE = "ProxyEnable";
        internal const string PROXY_SERVER_VALUE = "ProxyServer";
        internal const string PROXY_OVERRIDE_VALUE = "ProxyOverride";

        /// <summary>
        /// The empty catch also absorbs a failure to load wininet.dll.
        /// </summary>
        internal static void NotifySystem()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }

        public static void SetSystemProxy(string socksHost, int socksPort, string httpHost, int httpPort)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    // If the key cannot be opened, nothing is written, but NotifySystem still
                    // runs.
                    if (key != null)
                    {
                        key.SetValue(PROXY_ENABLE_VALUE, 1);
                        key.SetValue(PROXY_SERVER_VALUE, $"socks={socksHost}:{socksPort};http={httpHost}:{httpPort}");
                        key.SetValue(PROXY_OVERRIDE_VALUE, "localhost;127.0.0.1;<local>");
                    }
                }
                NotifySystem();
            }
            catch { }
        }

        public static void ClearSystemProxy()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    if (key != null)
                    {
                        // Only ProxyEnable is reset, so ProxyServer and ProxyOverride keep the
                        // values from the last SetSystemProxy call.
                        key.SetValue(PROXY_ENABLE_VALUE, 0);
                    }
                }
                NotifySystem();
            }
            catch { }
        }
    }
}
