using System;

namespace VPNClient
{
    /// <summary>Bộ điều hợp TUN mà sing-box tạo ra (interface_name trong config).</summary>
    public static class TunnelAdapter
    {
        public const string Name = "VPN Viet Nam";

        public static bool IsOwn(string adapterName)
        {
            return string.Equals(adapterName, Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
