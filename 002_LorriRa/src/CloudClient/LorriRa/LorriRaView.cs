/*
 * Keeps one streaming connection to a content server, either raw TCP or WebSocket depending on the
 * type chosen at connect time. It sends small binary request frames and routes each incoming frame
 * to a handler selected by its first byte. Mesh and point-cloud frames are read from fixed
 * headers, optionally decompressed, then decoded and merged into a cache that holds one cell
 * object per cell id; OnCellReceived is then raised with that cell. Server text frames become log
 * or error events. ConnectAsync must succeed before any request method is called, and
 * disconnecting, which also happens at the start of every connect and in Dispose, drops the
 * connection and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using CloudClient.LorriRa;
using CloudClient.LorriRa.SpatialLambda;
using CloudClient.Interfaces;
using CloudClient.Connections;

namespace CloudClient.LorriRa
{
    /// <summary>
    /// Main client class for receiving streamed cell data from a LorriRa content server.
    /// </summary>
    public class LorriRaView : IDisposable
    {
        #region Fields

        /// <summary>
        /// Optional; every log call goes through ?. so a null logger simply disables logging.
        /// </summary>
        private readonly ILogger<LorriRaView>? _logger;
        /// <summary>
        /// Null whenever there is no connection; a new instance is created on every ConnectAsync.
        /// </summary>
        private ILorriRaConnection? _connection;
        /// <summary>
        /// Holds one entry per cell id, so mesh and point frames for the same cell add to the same
        /// entry. It is emptied on every disconnect.
        /// </summary>
        private readonly Dictionary<ulong, LorriRaCellData> _cellCache;
        /// <summary>
        /// Guards only the cache dictionary itself, in GetOrCreateCellData and in the clear on
        /// disconnect; the Set calls on a cell run outside this lock.
        /// </summary>
        private readonly object _lockObject = new object();
        #endregion
        #region Properties

        /// <summary>
        /// False when there is no connection object at all, as well as when the connection reports
        /// itself closed.
        /// </summary>
        public bool IsConnected => _connection?.IsConnected ?? false;
        /// <summary>
        /// Assigned before the connect attempt, so it holds the requested type even when connecting
        /// fails, and it is not reset on disconnect.
        /// </summary>
        public ConnectionType CurrentConnectionType { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Called for each piece of geometry returned from the content server
        /// </summary>
        public event Action<LorriRaCellData>? OnCellReceived;

        /// <summary>
        /// Called when connection is lost
        /// </summary>
        public event Action? OnDisconnected;

        /// <summary>
        /// Called when an error occurs
        /// </summary>
        public event Action<Exception>? OnError;

        /// <summary>
        /// Called when log messages are received from the server
        /// </summary>
        public event Action<string>? OnLogMessage;

        #endregion

        #region Constructor

        public LorriRaView(ILogger<LorriRaView>? logger = null)
        {
            _logger = logger;
            _cellCache = new Dictionary<ulong, LorriRaCellData>();
        }

        #endregion

        #region Connection Methods

        /// <summary>
        /// Connect to LorriRa content server
        /// </summary>
        /// <param name="host">Server host address</param>
        /// <param name="port">Server port (default 3333)</param>
        /// <param name="useSSL">Use SSL encryption</param>
        /// <param name="connectionType">Type of connection to use</param>
        public async Task<bool> ConnectAsync(string host, int port = 3333, bool useSSL = false, ConnectionType connectionType = ConnectionType.RawTcp)
        {
            try
            {
                // Tears down any earlier connection and empties the cache first, so a reconnect
                // never mixes cells from two sessions.
                await DisconnectAsync();

                CurrentConnectionType = connectionType;
                // An unknown enum value throws here; the catch below turns it into an OnError call
                // and a false result instead of an exception.
                _connection = connectionType switch
                {
                    ConnectionType.RawTcp => new LorriRaRawConnection(),
                    ConnectionType.WebSocket => new LorriRaWebSocketConnection(),
                    _ => throw new ArgumentException($"Unsupported connection type: {connectionType}")
                };

                // The data handler is a named method so DisconnectAsync can detach it; the two
                // lambdas below forward the connection's disconnect and error events to this
                // view's subscribers.
                _connection.OnDataReceived += HandleDataReceived;
                _connection.OnDisconnected += () => OnDisconnected?.Invoke();
                _connection.OnError += (ex) => OnError?.Invoke(ex);

                _logger?.LogInformation("Attempting to connect using {ConnectionType} to {Host}:{Port}", 
                    connectionType, host, port);

                // The connection's own result is returned unchanged; a false result is not logged
                // as an error and does not raise OnError.
                var success = await _connection.ConnectAsync(host, port, useSSL);
                
                if (success)
                {
                    _logger?.LogInformation("Successfully connected to content server using {ConnectionType}", connectionType);
                }

                return success;
            }
            catch (Exception ex)
            {
                // Any exception during setup or connect is both logged and raised through OnError,
                // and the caller gets false rather than an exception.
                _logger?.LogError(ex, "Failed to connect to content server");
                OnError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Disconnect from content server
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Safe to call with no connection; in that case only the cache is cleared.
            if (_connection != null)
            {
                // Detached before disconnecting, so data events this connection raises from here
                // on are not handled.
                _connection.OnDataReceived -= HandleDataReceived;
                await _connection.DisconnectAsync();
                _connection.Dispose();
                _connection = null;
            }
            
            // Runs whether or not a connection existed, so every call leaves the cache empty.
            lock (_lockObject)
            {
                _cellCache.Clear();
            }
        }

        #endregion

        #region Request Methods

        /// <summary>
        /// Request scene data with metadata
        /// </summary>
        /// <param name="viewId">View identifier</param>
        /// <param name="sceneMetadata">JSON metadata string</param>
        public async Task RequestSceneAsync(ushort viewId, string sceneMetadata)
        {
            // Unlike ConnectAsync, the request methods throw when not connected, and send failures
            // are logged and rethrown to the caller rather than raised through OnError.
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to content server");

            try
            {
                var message = CreateSceneRequestMessage(viewId, sceneMetadata);
                // The null-forgiving operator relies on the IsConnected check above, which is
                // false whenever _connection is null.
                await _connection!.SendAsync(message);
                _logger?.LogDebug("Sent scene request for view {ViewId}", viewId);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send scene request");
                throw;
            }
        }

        /// <summary>
        /// Request authorization with a token
        /// </summary>
        /// <param name="viewId">View identifier</param>
        /// <param name="authToken">Authorization token</param>
        public async Task RequestAuthorizationAsync(ushort viewId, string authToken)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to content server");

            try
            {
                var message = CreateAuthorizationMessage(viewId, authToken);
                await _connection!.SendAsync(message);
                _logger?.LogDebug("Sent authorization request for view {ViewId}", viewId);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send authorization request");
                throw;
            }
        }

        /// <summary>
        /// Send echo message (for connectivity testing)
        /// </summary>
        /// <param name="data">Echo data</param>
        public async Task SendEchoAsync(byte[] data)
        {
            // Same contract as the other request methods: throws when not connected and rethrows
            // send failures.
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to content server");

            try
            {
                var message = CreateEchoMessage(data);
                await _connection!.SendAsync(message);
                _logger?.LogDebug("Sent echo message with {DataSize} bytes", data.Length);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send echo message");
                throw;
            }
        }

        #endregion

        #region Message Processing

        /// <summary>
        /// Called by the connection for each received frame. Byte 0 picks the handler. Exceptions
        /// that escape a handler are logged here and raised through OnError; the mesh, point, log
        /// and error handlers catch their own exceptions and only log them.
        /// </summary>
        private void HandleDataReceived(byte[] data)
        {
            try
            {
                // An empty frame carries no type byte and is dropped without logging.
                if (data.Length < 1) return;

                byte messageType = data[0];

                _logger?.LogDebug("Received message type {MessageType} with {DataSize} bytes", 
                    messageType, data.Length);

                switch (messageType)
                {
                    // Mesh and point cloud are the only frame types that update the cell cache and
                    // raise OnCellReceived.
                    case (byte)LorriRaCommandType.Mesh:
                        HandleMeshMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.PointCloud:
                        HandlePointCloudMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.Voxel:
                        HandleVoxelMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.Density:
                        HandleDensityMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.BlockTree:
                        HandleBlockTreeMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.Vector:
                        HandleVectorMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.Composite:
                        HandleCompositeMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.Texture:
                        HandleTextureMessage(data);
                        break;
                    
                    // Both print variants are handled the same way: the rest of the frame is
                    // treated as log text.
                    case (byte)LorriRaCommandType.PrintMessage:
                    case (byte)LorriRaCommandType.PrintMessageWithLock:
                        HandleLogMessage(data);
                        break;
                    
                    case (byte)LorriRaCommandType.ErrorMessage:
                        HandleErrorMessage(data);
                        break;
                    
                    // Echo requests and echo responses both go to the same handler, which only
                    // logs the size and sends no reply.
                    case (byte)LorriRaCommandType.EchoRequest:
                    case (byte)LorriRaCommandType.EchoResponse:
                        HandleEchoResponse(data);
                        break;
                    
                    // An unknown type is logged as a warning only and does not raise OnError.
                    default:
                        _logger?.LogWarning("Unknown message type: {MessageType}", messageType);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing received data");
                OnError?.Invoke(ex);
            }
        }

        /// <summary>
        /// A frame shorter than the header returns silently. Parse and decode failures are logged
        /// but not raised through OnError, so subscribers are not told about a bad mesh frame.
        /// </summary>
        private void HandleMeshMessage(byte[] data)
        {
            try
            {
                // Header layout: type at 0, operator at 1, view id at 5, cell id at 7 to 14, layer
                // at 15, submesh at 16, compressed flag at 17; payload starts at 18.
                if (data.Length < 18) return; // Minimum header size

                ushort operatorType = LorriRaUtility.raw_byte_to_short(data, 1);
                ushort viewId = LorriRaUtility.raw_byte_to_short(data, 5);
                ulong cellId = LorriRaUtility.raw_byte_to_long(data, 7);
                byte layer = data[15];
                byte submesh = data[16];
                byte compressed = data[17];

                // A frame of exactly 18 bytes yields an empty payload, which is still passed to
                // decompression and the decoder.
                var messageData = new byte[data.Length - 18];
                // Example: a 100-byte frame gives an 82-byte payload copied from offset 18.
                Array.Copy(data, 18, messageData, 0, messageData.Length);

                // Only a flag value of exactly 1 triggers decompression; any other value treats
                // the payload as raw bytes.
                if (compressed == 1)
                {
                    messageData = LorriRaCompression.DecompressBytes(messageData);
                }

                // A null result leaves the cache untouched and raises no event, but the debug line
                // below is still written.
                var meshData = LorriRaCodec.DecodeMeshData(viewId, cellId, layer, submesh, 0, messageData);
                if (meshData != null)
                {
                    // The cell is looked up or created under the lock. Mesh data is stored by
                    // layer and submesh, so one cell can collect several layers and submeshes
                    // across frames.
                    var cellData = GetOrCreateCellData(cellId);
                    cellData.SetMeshData(layer, submesh, meshData);
                    
                    // Subscribers get the whole cell each time any one layer or submesh of it
                    // arrives, not only the part that just arrived.
                    OnCellReceived?.Invoke(cellData);
                }

                _logger?.LogDebug("Processed mesh for cell {CellId}, layer {Layer}, submesh {Submesh}", 
                    cellId, layer, submesh);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing mesh message");
            }
        }

        /// <summary>
        /// Same flow as the mesh handler, but the header has no operator or submesh fields and is
        /// one byte shorter.
        /// </summary>
        private void HandlePointCloudMessage(byte[] data)
        {
            try
            {
                // Header layout: type at 0, view id at 5, cell id at 7 to 14, layer at 15,
                // compressed flag at 16; payload starts at 17.
                if (data.Length < 17) return;

                ushort viewId = LorriRaUtility.raw_byte_to_short(data, 5);
                ulong cellId = LorriRaUtility.raw_byte_to_long(data, 7);
                byte layer = data[15];
                byte compressed = data[16];

                // Example: a frame of exactly 17 bytes gives an empty payload, which is still
                // passed on to the decoder.
                var messageData = new byte[data.Length - 17];
                Array.Copy(data, 17, messageData, 0, messageData.Length);

                // The same rule as for meshes applies: only a flag of exactly 1 means compressed.
                if (compressed == 1)
                {
                    messageData = LorriRaCompression.DecompressBytes(messageData);
                }

                var pointData = LorriRaCodec.DecodePointData(viewId, cellId, layer, messageData);
                if (pointData != null)
                {
                    var cellData = GetOrCreateCellData(cellId);
                    // Point data is stored by layer only; a later frame for the same cell and
                    // layer is passed to SetPointData with the same key.
                    cellData.SetPointData(layer, pointData);
                    
                    OnCellReceived?.Invoke(cellData);
                }

                _logger?.LogDebug("Processed point cloud for cell {CellId}, layer {Layer}", cellId, layer);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing point cloud message");
            }
        }

        private void HandleVoxelMessage(byte[] data)
        {
            _logger?.LogDebug("Received voxel message (not implemented)");
        }

        private void HandleDensityMessage(byte[] data)
        {
            _logger?.LogDebug("Received density message (not implemented)");
        }

        private void HandleBlockTreeMessage(byte[] data)
        {
            _logger?.LogDebug("Received block tree message (not implemented)");
        }

        private void HandleVectorMessage(byte[] data)
        {
            _logger?.LogDebug("Received vector message (not implemented)");
        }

        private void HandleCompositeMessage(byte[] data)
        {
            _logger?.LogDebug("Received composite message (not implemented)");
        }

        private void HandleTextureMessage(byte[] data)
        {
            _logger?.LogDebug("Received texture message (not implemented)");
        }

        /// <summary>
        /// The text is every byte after the type byte, decoded as UTF-8. A frame holding only the
        /// type byte is ignored.
        /// </summary>
        private void HandleLogMessage(byte[] data)
        {
            try
            {
                if (data.Length > 1)
                {
                    var logText = Encoding.UTF8.GetString(data, 1, data.Length - 1);
                    OnLogMessage?.Invoke(logText);
                    _logger?.LogInformation("Server log: {LogText}", logText);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing log message");
            }
        }

        /// <summary>
        /// The server's text is wrapped in a plain Exception and passed to OnError; nothing is
        /// thrown, and the connection is left open.
        /// </summary>
        private void HandleErrorMessage(byte[] data)
        {
            try
            {
                if (data.Length > 1)
                {
                    var errorText = Encoding.UTF8.GetString(data, 1, data.Length - 1);
                    var error = new Exception($"Server error: {errorText}");
                    OnError?.Invoke(error);
                    _logger?.LogError("Server error: {ErrorText}", errorText);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing error message");
            }
        }

        private void HandleEchoResponse(byte[] data)
        {
            _logger?.LogDebug("Received echo response with {DataSize} bytes", data.Length);
        }

        #endregion

        #region Cell Data Management

        /// <summary>
        /// The lookup and the insert happen under one lock, so two frames for a new cell id cannot
        /// create two entries; a repeated id returns the existing entry.
        /// </summary>
        private LorriRaCellData GetOrCreateCellData(ulong cellId)
        {
            lock (_lockObject)
            {
                if (!_cellCache.TryGetValue(cellId, out var cellData))
                {
                    cellData = new LorriRaCellData(cellId);
                    _cellCache[cellId] = cellData;
                }
                return cellData;
            }
        }

        #endregion

        #region Message Creation

        /// <summary>
        /// Frame layout: the type byte, the view id low byte first in bytes 1–2, two zero bytes,
        /// then the UTF-8 metadata with no length or terminator. Example: view id 0x0102 with
        /// metadata "{}" gives the 7 bytes [type, 0x02, 0x01, 0, 0, '{', '}'].
        /// </summary>
        private byte[] CreateSceneRequestMessage(ushort viewId, string sceneMetadata)
        {
            var metadataBytes = Encoding.UTF8.GetBytes(sceneMetadata);
            var message = new byte[1 + 2 + 2 + metadataBytes.Length]; // Type + ViewId + Priority + Metadata
            
            message[0] = (byte)LorriRaCommandType.RequestScene;
            message[1] = (byte)(viewId & 0xFF);
            message[2] = (byte)((viewId >> 8) & 0xFF);
            message[3] = 0; // Priority low byte
            message[4] = 0; // Priority high byte
            
            Array.Copy(metadataBytes, 0, message, 5, metadataBytes.Length);
            
            return message;
        }

        /// <summary>
        /// Uses the same five-byte header as the scene request but with the Authorization type. The
        /// token runs to the end of the frame, so its length is given only by the frame size.
        /// </summary>
        private byte[] CreateAuthorizationMessage(ushort viewId, string authToken)
        {
            var tokenBytes = Encoding.UTF8.GetBytes(authToken);
            var message = new byte[1 + 2 + 2 + tokenBytes.Length];
            
            message[0] = (byte)LorriRaCommandType.Authorization;
            message[1] = (byte)(viewId & 0xFF);
            message[2] = (byte)((viewId >> 8) & 0xFF);
            message[3] = 0; // Size low byte
            message[4] = 0; // Size high byte
            
            Array.Copy(tokenBytes, 0, message, 5, tokenBytes.Length);
            
            return message;
        }

        /// <summary>
        /// The type byte is followed by the caller's bytes unchanged; an empty array gives a
        /// one-byte frame.
        /// </summary>
        private byte[] CreateEchoMessage(byte[] data)
        {
            var message = new byte[1 + data.Length];
            message[0] = (byte)LorriRaCommandType.EchoRequest;
            Array.Copy(data, 0, message, 1, data.Length);
            return message;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Blocks the calling thread until DisconnectAsync finishes, so after Dispose the
        /// connection is closed and the cache is empty.
        /// </summary>
        public void Dispose()
        {
            DisconnectAsync().GetAwaiter().GetResult();
        }

        #endregion
    }
}
