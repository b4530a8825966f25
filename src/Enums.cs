/*
 * Declares the value sets the client shares for routing mode, kill switch and tunnel state,
 * network link and machine kind, and log level.
 */
namespace VPNClient
{
    public enum ConnectionMode
    {
        /// <summary>
        /// Being first, None is value 0, the default of any unset ConnectionMode field.
        /// </summary>
        None,
        Tun,
        SystemProxy,
        TunLess
    }

    public enum KillSwitchState
    {
        Off,
        Armed,
        Triggered,
        Recovered
    }

    public enum NetworkLinkKind
    {
        None,
        WiFi,
        Ethernet,
        PhoneHotspot,
        UsbTethering,
        BluetoothTethering,
        Cellular,
        Unknown
    }

    public enum MachineKind
    {
        Physical,
        VMware,
        VirtualBox,
        HyperV,
        Kvm,
        Parallels,
        Cloud
    }

    public enum TunnelState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting,
        WaitingForNetwork,
        NetworkUnavailable,
        KillSwitchActive,
        ConnectionFailed
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
