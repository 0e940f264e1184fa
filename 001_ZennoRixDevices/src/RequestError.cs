namespace ZennoRix.Devices
{
    /// <summary>
    /// Outcome of one request on a port: Busy when the port cannot be opened, ReadWrite when a
    /// read or write on it fails.
    /// </summary>
    public enum RequestError
    {
        Ok,
        Busy,
        ReadWrite
    }
}
