using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CloudClient.Interfaces;

namespace CloudClient.Connections;

/// <summary>
/// Content server connection over a WebSocket at ws://host:port/ (wss:// with SSL); each binary
/// message carries one frame, so no length prefix is sent.
/// </summary>
public class LorriRaWebSocketConnection : ILorriRaConnection
{
    /// <summary>
    /// Optional; every log call is null-conditional, so a null logger only silences logging.
    /// </summary>
    private readonly ILogger<LorriRaWebSocketConnection>? _logger;
    /// <summary>
    /// A new socket is made on each ConnectAsync; DisconnectAsync takes it out of the field and
    /// sets the field to null.
    /// </summary>
    private ClientWebSocket? _webSocket;
    /// <summary>
    /// Its token stops the receive loop; DisconnectAsync cancels it, disposes it and sets it to
    /// null.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Guards the IsConnected check and the creation of socket and token source in ConnectAsync,
    /// and the clearing of IsConnected in DisconnectAsync.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// Becomes true only after the WebSocket handshake completes, and the receive loop keeps
    /// running only while it stays true.
    /// </summary>
    public bool IsConnected { get; private set; }

    public event Action<byte[]>? OnDataReceived;
    public event Action? OnDisconnected;
    public event Action<Exception>? OnError;

    public LorriRaWebSocketConnection(ILogger<LorriRaWebSocketConnection>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Never throws. It returns true at once if already connected. On any failure it raises
    /// OnError, tears down the partly made socket and returns false.
    /// </summary>
    public async Task<bool> ConnectAsync(string host, int port, bool useSSL = false)
    {
        try
        {
            lock (_lockObject)
            {
                if (IsConnected)
                    return true;

                // A ClientWebSocket can connect only once, so each attempt needs a new one.
                _webSocket = new ClientWebSocket();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            var uri = new Uri($"{(useSSL ? "wss" : "ws")}://{host}:{port}/");
            _logger?.LogInformation("Connecting to {Uri}", uri);

            await _webSocket.ConnectAsync(uri, _cancellationTokenSource.Token);
            IsConnected = true;

            // Started without awaiting; the loop catches its own exceptions. The token passed here
            // only stops a loop that has not started yet.
            _ = Task.Run(ReceiveDataLoop, _cancellationTokenSource.Token);

            _logger?.LogInformation("Successfully connected to content server");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect to {Host}:{Port}", host, port);
            OnError?.Invoke(ex);
            // Also raises OnDisconnected, even though the connection was never open.
            await DisconnectAsync();
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException only when not connected. A failure during the send is not
    /// rethrown: it is reported through OnError and closes the connection, so the returned task
    /// still completes normally.
    /// </summary>
    public async Task SendAsync(byte[] data)
    {
        if (!IsConnected || _webSocket == null)
            throw new InvalidOperationException("Not connected to server");

        // A WebSocket allows one send at a time.
        await _sendLock.WaitAsync();
        try
        {
            // endOfMessage is true, so each call sends the array as exactly one message, which the
            // receiver treats as one frame.
            await _webSocket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);
            _logger?.LogDebug("Sent {DataSize} bytes to content server", data.Length);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to send data");
            OnError?.Invoke(ex);
            // Runs while the send lock is still held; the finally releases the lock afterwards.
            await DisconnectAsync();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Runs until the connection ends. It disconnects only when it stops by itself, through a
    /// server close or an error.
    /// </summary>
    private async Task ReceiveDataLoop()
    {
        var buffer = new byte[8192];
        // Collects chunks until EndOfMessage. For example, a 20000-byte message might arrive as
        // chunks of 8192, 8192 and 3616 bytes and be raised once as 20000 bytes.
        var messageBuffer = new MemoryStream();
        // This loop's own source: once the caller disconnects, or connects anew, it is cancelled.
        var cancellation = _cancellationTokenSource!;

        try
        {
            // A null token source counts as cancelled, so the loop also stops once DisconnectAsync
            // has disposed the source and set it to null.
            while (IsConnected && _webSocket != null && !(_cancellationTokenSource?.Token.IsCancellationRequested ?? true))
            {
                var result = await _webSocket.ReceiveAsync(buffer, _cancellationTokenSource!.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _logger?.LogWarning("Connection closed by server");
                    break;
                }

                messageBuffer.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    var messageData = messageBuffer.ToArray();
                    // Empties the stream so the next message starts at zero length.
                    messageBuffer.SetLength(0);
                    // Handlers run on the loop's own thread, so the next receive waits until they
                    // return.
                    OnDataReceived?.Invoke(messageData);
                    _logger?.LogDebug("Received complete message of {Size} bytes", messageData.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Receive loop cancelled");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in receive loop");
            OnError?.Invoke(ex);
        }
        finally
        {
            // Only a loop that ended by itself disconnects; a cancelled one was already
            // disconnected by the caller, and may no longer own the connection.
            if (!cancellation.IsCancellationRequested)
                await DisconnectAsync();
        }
    }

    /// <summary>
    /// Can run more than once, from the caller, a failed send or the end of the loop. A later run
    /// finds no socket or token source to close, but still raises OnDisconnected again.
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            lock (_lockObject)
            {
                IsConnected = false;
            }

            // Cancelling first makes a pending ReceiveAsync end with OperationCanceledException,
            // so the loop's finally does not start a second disconnect.
            _cancellationTokenSource?.Cancel();

            // Taken out of the field first, since the receive loop also disconnects when it ends.
            var webSocket = Interlocked.Exchange(ref _webSocket, null);
            if (webSocket != null)
            {
                // A close frame is sent only while the socket is still open.
                if (webSocket.State == WebSocketState.Open)
                {
                    // CloseOutputAsync sends the close frame without waiting for the server's
                    // reply, and the timeout limits it to two seconds.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
                }
                webSocket.Dispose();
            }

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            OnDisconnected?.Invoke();
            _logger?.LogInformation("Disconnected from content server");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during disconnect");
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread until the disconnect finishes.
        DisconnectAsync().GetAwaiter().GetResult();
    }
}
