/*
 * Keeps one TCP connection, optionally wrapped in TLS, and exchanges length-prefixed messages over
 * it: each message travels as a 4-byte big-endian length followed by that many bytes. ConnectAsync
 * opens the socket and stream, sets IsConnected and starts ReceiveDataLoop in the background.
 * SendAsync writes frames, and the loop reassembles incoming frames and raises OnDataReceived once
 * per whole message. Connect, send and non-cancellation receive failures raise OnError and end in
 * DisconnectAsync, which tears down the stream, socket and cancellation source and raises
 * OnDisconnected. All paths share _stream, _tcpClient and _cancellationTokenSource; _lockObject
 * guards only the IsConnected check with creation of the client, and the clearing of IsConnected.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CloudClient.Interfaces;

namespace CloudClient.Connections;

public class LorriRaRawConnection : ILorriRaRawConnection
{
    private readonly ILogger<LorriRaRawConnection>? _logger;
    private TcpClient? _tcpClient;
    private Stream? _stream;
    /// <summary>
    /// Created by each ConnectAsync; cancelling it stops the receive loop's pending read, and
    /// DisconnectAsync disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly object _lockObject = new();

    public bool IsConnected { get; private set; }
    
    public event Action<byte[]>? OnDataReceived;
    public event Action? OnDisconnected;
    public event Action<Exception>? OnError;

    public LorriRaRawConnection(ILogger<LorriRaRawConnection>? logger = null)
    {
        _logger = logger;
    }

    public async Task<bool> ConnectAsync(string host, int port, bool useSSL = false)
    {
        try
        {
            lock (_lockObject)
            {
                // A second call while connected returns true at once, without checking that host,
                // port or useSSL match the live connection.
                if (IsConnected)
                    return true;

                _tcpClient = new TcpClient();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            _logger?.LogInformation("Connecting to {Host}:{Port} with SSL: {UseSSL}", host, port, useSSL);

            // The connect runs outside the lock because C# does not allow await inside a lock
            // statement.
            await _tcpClient.ConnectAsync(host, port);
            
            if (useSSL)
            {
                // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
                // network stream; the callback accepts the server certificate only when there are
                // no policy errors.
                var sslStream = new SslStream(_tcpClient.GetStream(), false, (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
                // Validates against host as the target name, sends no client certificates, allows
                // TLS 1.2 or 1.3 and skips revocation checking.
                await sslStream.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12 | SslProtocols.Tls13, false);
                _stream = sslStream;
            }
            else
            {
                _stream = _tcpClient.GetStream();
            }

            // Set before the loop starts, because the loop's while condition exits at once while
            // IsConnected is false.
            IsConnected = true;
            
            // Start receiving data
            _ = Task.Run(ReceiveDataLoop, _cancellationTokenSource.Token);

            _logger?.LogInformation("Successfully connected to content server");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect to {Host}:{Port}", host, port);
            OnError?.Invoke(ex);
            // Disconnecting clears the half-built client and stream, so by the time false is
            // returned OnDisconnected has also been raised.
            await DisconnectAsync();
            return false;
        }
    }

    public async Task SendAsync(byte[] data)
    {
        // This check sits outside the try, so calling while disconnected throws to the caller
        // instead of raising OnError.
        if (!IsConnected || _stream == null)
            throw new InvalidOperationException("Not connected to server");

        try
        {
            // Send message size first (4 bytes, network byte order)
            var sizeBytes = BitConverter.GetBytes((uint)data.Length);
            // Example: a 300-byte payload has length 0x0000012C, sent as 00 00 01 2C after the
            // reversal on a little-endian machine.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(sizeBytes);
            
            await _stream.WriteAsync(sizeBytes, 0, sizeBytes.Length);
            await _stream.WriteAsync(data, 0, data.Length);
            await _stream.FlushAsync();
            
            _logger?.LogDebug("Sent {DataSize} bytes to content server", data.Length);
        }
        catch (Exception ex)
        {
            // Errors are not rethrown; the caller learns of them only through OnError,
            // OnDisconnected and IsConnected turning false.
            _logger?.LogError(ex, "Failed to send data");
            OnError?.Invoke(ex);
            await DisconnectAsync();
        }
    }

    private async Task ReceiveDataLoop()
    {
        // These locals survive across reads, so a header or body split over several reads is
        // reassembled: sizeBytes counts header bytes gathered so far and messageBuffer holds the
        // body so far.
        var buffer = new byte[8192];
        var messageBuffer = new MemoryStream();
        uint expectedMessageSize = 0;
        bool readingSize = true;
        int sizeBytes = 0;
        var sizeBytesBuffer = new byte[4];
        // This loop's own source: once the caller disconnects, or connects anew, it is cancelled.
        var cancellation = _cancellationTokenSource!;

        try
        {
            // A null source makes the ?? yield true, ending the loop once DisconnectAsync has
            // cleared it.
            while (IsConnected && _stream != null && !(_cancellationTokenSource?.Token.IsCancellationRequested ?? true))
            {
                var bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource!.Token);
                // Zero bytes means the peer closed the stream; nothing was cancelled, so the
                // finally disconnects.
                if (bytesRead == 0)
                {
                    _logger?.LogWarning("Connection closed by server");
                    break;
                }

                var dataOffset = 0;
                while (dataOffset < bytesRead)
                {
                    if (readingSize)
                    {
                        // Reading message size (4 bytes)
                        var bytesToCopy = Math.Min(4 - sizeBytes, bytesRead - dataOffset);
                        // Example: if a read ends after 2 header bytes, sizeBytes is 2 and the
                        // next read copies only the remaining 2 before switching to the body.
                        Array.Copy(buffer, dataOffset, sizeBytesBuffer, sizeBytes, bytesToCopy);
                        sizeBytes += bytesToCopy;
                        dataOffset += bytesToCopy;

                        if (sizeBytes == 4)
                        {
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(sizeBytesBuffer);
                            expectedMessageSize = BitConverter.ToUInt32(sizeBytesBuffer, 0);
                            readingSize = false;
                            sizeBytes = 0;
                            messageBuffer.SetLength(0);
                            _logger?.LogDebug("Expecting message of {Size} bytes", expectedMessageSize);
                        }
                    }
                    else
                    {
                        // Reading message data
                        var bytesToRead = Math.Min((int)(expectedMessageSize - messageBuffer.Length), bytesRead - dataOffset);
                        // Takes no more than the current message still lacks, so bytes after it in
                        // the same read are left for the next header.
                        messageBuffer.Write(buffer, dataOffset, bytesToRead);
                        dataOffset += bytesToRead;

                        if (messageBuffer.Length == expectedMessageSize)
                        {
                            var messageData = messageBuffer.ToArray();
                            OnDataReceived?.Invoke(messageData);
                            readingSize = true;
                            messageBuffer.SetLength(0);
                            _logger?.LogDebug("Received complete message of {Size} bytes", messageData.Length);
                        }
                    }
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

    public async Task DisconnectAsync()
    {
        try
        {
            lock (_lockObject)
            {
                IsConnected = false;
            }

            // Cancelling first makes a pending ReadAsync in the receive loop throw
            // OperationCanceledException, so that loop's finally sees cancellation and does not
            // call back in here.
            _cancellationTokenSource?.Cancel();

            if (_stream != null)
            {
                await _stream.DisposeAsync();
                _stream = null;
            }

            _tcpClient?.Close();
            _tcpClient?.Dispose();
            _tcpClient = null;

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            // A repeated call finds the fields already null and skips disposal, but still raises
            // OnDisconnected again.
            OnDisconnected?.Invoke();
            _logger?.LogInformation("Disconnected from content server");
        }
        catch (Exception ex)
        {
            // An exception here skips the remaining steps, OnDisconnected included, and is only
            // logged.
            _logger?.LogError(ex, "Error during disconnect");
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous disconnect finishes.
        DisconnectAsync().GetAwaiter().GetResult();
    }
}
