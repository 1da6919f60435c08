namespace CloudClient
{
    /// <summary>
    /// How a view reaches its content server.
    /// </summary>
    public enum ConnectionType
    {
        RawTcp,
        WebSocket
    }
}
