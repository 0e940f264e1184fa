namespace ZennoRix.Devices
{
    public enum DevFamily
    {
        Unknown,
        PLC001
    }

    /// <summary>
    /// Device type codes as the device reports them. Unknown (0) means nothing answered.
    /// </summary>
    public enum DevTypes
    {
        Unknown = 0,
        PLC001 = 12,
        PLC002 = 23,
        UnsupportedDevice = 255
    }

    public enum DevMediaType
    {
        UART
    }
}
