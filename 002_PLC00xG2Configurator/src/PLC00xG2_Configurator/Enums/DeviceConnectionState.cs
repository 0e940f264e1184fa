/*
 * Device connection states, from unknown through connecting, connected and disconnecting.
 */
namespace PLC00xG2_Configurator.Enums
{
    public enum DeviceConnectionState
    {
        Unknown,
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
