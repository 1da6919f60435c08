namespace CloudClient.Interfaces;

/// <summary>
/// A framed, bidirectional connection to a content server; every frame is raised whole through
/// OnDataReceived.
/// </summary>
public interface ILorriRaConnection : IDisposable
{
    bool IsConnected { get; }

    event Action<byte[]>? OnDataReceived;
    event Action? OnDisconnected;
    event Action<Exception>? OnError;

    Task<bool> ConnectAsync(string host, int port, bool useSSL = false);
    Task SendAsync(byte[] data);
    Task DisconnectAsync();
}
