/*
 * Puts a REST client and at most one content-server view behind one object. Entity, project and
 * status calls pass straight through to LorriRaRestClient. ConnectToContentServerAsync fetches
 * entity metadata and removes any existing view. It then creates a new LorriRaView, attaches
 * forwarding handlers, connects, and optionally sends authorization and scene requests. The view's
 * cell, disconnect, error and log events are re-raised through this class's own events until
 * DisconnectFromContentServerAsync detaches and disposes the view. LorriRaClientBuilder and
 * CreateWithDefaults both construct a client, then set the base URL and optional token in the same
 * order.
 */
using Microsoft.Extensions.Logging;
using CloudClient.Services;
using CloudClient.LorriRa;

namespace CloudClient
{
    /// <summary>
    /// High-level client interface for LorriRa Cloud
    /// </summary>
    public class LorriRaClient : IDisposable
    {
        /// <summary>
        /// Holds null when the constructor gets no logger, which is why every use goes through ?.
        /// </summary>
        private readonly ILogger<LorriRaClient> _logger;
        /// <summary>
        /// Created once per client and disposed in Dispose; its base URL and token are applied only
        /// later, through the setters below.
        /// </summary>
        private readonly LorriRaRestClient _restClient;
        
        // Content server connections
        private LorriRaView? _contentServerConnection;
        
        // Connection status
        public bool IsConnectedToContentServer => _contentServerConnection?.IsConnected ?? false;
        /// <summary>
        /// Reports RawTcp while no view exists, so this value alone does not show whether a
        /// connection is open; IsConnectedToContentServer does.
        /// </summary>
        public ConnectionType CurrentConnectionType => _contentServerConnection?.CurrentConnectionType ?? ConnectionType.RawTcp;

        // Events
        public event Action<LorriRaCellData>? OnCellReceived;
        /// <summary>
        /// These events are raised by the forwarding handlers at the end of the class, which are
        /// attached only to the current view.
        /// </summary>
        public event Action? OnContentServerDisconnected;
        /// <summary>
        /// Also raised directly by this class when connecting or sending an echo throws.
        /// </summary>
        public event Action<Exception>? OnError;
        public event Action<string>? OnLogMessage;

        /// <summary>
        /// Passes null for both LorriRaRestClient constructor arguments; the builder and
        /// CreateWithDefaults set the base URL right after construction.
        /// </summary>
        public LorriRaClient(ILogger<LorriRaClient>? logger = null)
        {
            _logger = logger;
            _restClient = new LorriRaRestClient(null, null);
        }

        /// <summary>
        /// Set the REST API base URL and authentication token
        /// </summary>
        public void SetRestApiBaseUrl(string baseUrl)
        {
            _restClient.SetBaseUrl(baseUrl);
            _logger?.LogInformation("Set REST API base URL to {BaseUrl}", baseUrl);
        }

        /// <summary>
        /// Set authentication token for REST API
        /// </summary>
        public void SetRestApiAuthToken(string token)
        {
            _restClient.SetAuthToken(token);
            _logger?.LogDebug("Set REST API authentication token");
        }

        /// <summary>
        /// Get entity metadata via REST API
        /// </summary>
        public async Task<EntityMetadata?> GetEntityAsync(string project, string entityId)
        {
            _logger?.LogDebug("Retrieving entity {EntityId} from project {Project}", entityId, project);
            return await _restClient.GetEntityAsync(project, entityId);
        }

        /// <summary>
        /// Connect to content server using entity metadata from REST API
        /// </summary>
        public async Task<bool> ConnectToContentServerAsync(string project, string entityId, ConnectionType connectionType = ConnectionType.RawTcp)
        {
            // Any exception from the metadata lookup, connect, authorization or scene request is
            // logged, raised through OnError and turned into false.
            try
            {
                // Get entity metadata
                var entity = await GetEntityAsync(project, entityId);
                // Covers both a missing entity and an entity without ContentServer; an existing
                // connection is left alone here, because teardown happens only after this check.
                if (entity?.ContentServer == null)
                {
                    _logger?.LogError("Entity {EntityId} has no content server configuration", entityId);
                    return false;
                }

                // Disconnect existing connection if any
                await DisconnectFromContentServerAsync();

                // Create new content server connection
                _contentServerConnection = new LorriRaView(null);

                // Forward events from View to LorriRaClient
                _contentServerConnection.OnCellReceived += HandleCellReceived;
                // Handlers are attached before ConnectAsync, so events raised while connecting are
                // already forwarded; DisconnectFromContentServerAsync removes exactly these four.
                _contentServerConnection.OnDisconnected += HandleDisconnected;
                _contentServerConnection.OnError += HandleError;
                _contentServerConnection.OnLogMessage += HandleLogMessage;

                // Determine connection type from entity metadata or use provided type
                var actualConnectionType = connectionType;
                // Protocol overrides the connectionType argument only for the exact lowercase
                // strings "websocket" and "raw"; any other value, including null, keeps the
                // argument. Example: Protocol "WebSocket" with the default argument stays RawTcp.
                if (entity.ContentServer.Protocol == "websocket")
                {
                    actualConnectionType = ConnectionType.WebSocket;
                }
                else if (entity.ContentServer.Protocol == "raw")
                {
                    actualConnectionType = ConnectionType.RawTcp;
                }

                // Connect to content server
                var host = entity.ContentServer.Host ?? "localhost";
                // Host falls back to localhost when null; Port and UseSSL are used as stored.
                var port = entity.ContentServer.Port;
                var useSSL = entity.ContentServer.UseSSL;

                _logger?.LogInformation("Connecting to content server {Host}:{Port} using {ConnectionType}", 
                    host, port, actualConnectionType);

                // On false, the new view stays assigned and subscribed until the next connect,
                // DisconnectFromContentServerAsync or Dispose releases it.
                var connected = await _contentServerConnection.ConnectAsync(host, port, useSSL, actualConnectionType);

                if (connected)
                {
                    // Send authorization request if needed
                    if (!string.IsNullOrEmpty(entity.ContentServer.AuthToken))
                    {
                        // Authorization is sent before the scene request, only when a token is
                        // present. The view id falls back to 1 when Scene or View is missing.
                        await _contentServerConnection.RequestAuthorizationAsync((ushort)(entity.Scene?.View?.ViewId ?? 1), 
                            entity.ContentServer.AuthToken);
                    }

                    // Send scene request if specified
                    if (entity.Scene != null)
                    {
                        // The whole Scene object is serialized to JSON with default
                        // System.Text.Json options and sent with the same view id fallback, here
                        // without the ushort cast.
                        var sceneRequest = System.Text.Json.JsonSerializer.Serialize(entity.Scene);
                        await _contentServerConnection.RequestSceneAsync(entity.Scene.View?.ViewId ?? 1, sceneRequest);
                    }

                    _logger?.LogInformation("Successfully connected to content server for entity {EntityId}", entityId);
                }

                return connected;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to connect to content server for entity {EntityId}", entityId);
                OnError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Disconnect from content server
        /// </summary>
        public async Task DisconnectFromContentServerAsync()
        {
            // Does nothing when no view exists, so calls after the first are no-ops.
            if (_contentServerConnection != null)
            {
                // Unsubscribe from events
                _contentServerConnection.OnCellReceived -= HandleCellReceived;
                _contentServerConnection.OnDisconnected -= HandleDisconnected;
                _contentServerConnection.OnError -= HandleError;
                _contentServerConnection.OnLogMessage -= HandleLogMessage;

                // Because the handlers were removed first, a disconnect or error raised by the
                // view during this call is not re-raised by this class. If DisconnectAsync throws,
                // Dispose and clearing the field are skipped.
                await _contentServerConnection.DisconnectAsync();
                _contentServerConnection.Dispose();
                _contentServerConnection = null;

                _logger?.LogInformation("Disconnected from content server");
            }
        }

        /// <summary>
        /// Send echo request to content server
        /// </summary>
        public async Task<bool> SendEchoToContentServerAsync(byte[] data)
        {
            // Returns false without throwing when there is no view or the view reports not
            // connected; only failures from SendEchoAsync reach OnError.
            if (_contentServerConnection == null || !_contentServerConnection.IsConnected)
            {
                _logger?.LogWarning("Not connected to content server");
                return false;
            }

            try
            {
                await _contentServerConnection.SendEchoAsync(data);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send echo to content server");
                OnError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Create a new entity via REST API
        /// </summary>
        public async Task<EntityMetadata?> CreateEntityAsync(string project, EntityMetadata entity)
        {
            _logger?.LogDebug("Creating entity in project {Project}", project);
            return await _restClient.CreateEntityAsync(project, entity);
        }

        /// <summary>
        /// Update an existing entity via REST API
        /// </summary>
        public async Task<EntityMetadata?> UpdateEntityAsync(string project, string entityId, EntityMetadata entity)
        {
            _logger?.LogDebug("Updating entity {EntityId} in project {Project}", entityId, project);
            return await _restClient.UpdateEntityAsync(project, entityId, entity);
        }

        /// <summary>
        /// Delete an entity via REST API
        /// </summary>
        public async Task<bool> DeleteEntityAsync(string project, string entityId)
        {
            _logger?.LogDebug("Deleting entity {EntityId} from project {Project}", entityId, project);
            return await _restClient.DeleteEntityAsync(project, entityId);
        }

        /// <summary>
        /// Get project information via REST API
        /// </summary>
        public async Task<ProjectInfo?> GetProjectInfoAsync(string project)
        {
            _logger?.LogDebug("Getting project info for {Project}", project);
            return await _restClient.GetProjectInfoAsync(project);
        }

        /// <summary>
        /// Get server status via REST API
        /// </summary>
        public async Task<ServerStatus?> GetServerStatusAsync()
        {
            _logger?.LogDebug("Getting server status");
            return await _restClient.GetServerStatusAsync();
        }

        /// <summary>
        /// Create and configure a LorriRaClient with common settings
        /// </summary>
        public static LorriRaClient CreateWithDefaults(string restApiBaseUrl, string? authToken = null, ILogger<LorriRaClient>? logger = null)
        {
            // Same steps as LorriRaClientBuilder.Build, but without its check that the base URL is
            // non-empty.
            var client = new LorriRaClient(logger);
            client.SetRestApiBaseUrl(restApiBaseUrl);
            
            if (!string.IsNullOrEmpty(authToken))
            {
                client.SetRestApiAuthToken(authToken);
            }
            
            return client;
        }

        public void Dispose()
        {
            // Blocks on the async disconnect, so the content view is torn down before the REST
            // client is disposed.
            DisconnectFromContentServerAsync().GetAwaiter().GetResult();
            _restClient?.Dispose();
        }

        /// <summary>
        /// Each handler re-raises the view's event only if this class's event has subscribers; with
        /// none, the event is dropped.
        /// </summary>
        private void HandleCellReceived(LorriRaCellData cellData)
        {
            OnCellReceived?.Invoke(cellData);
        }

        private void HandleDisconnected()
        {
            OnContentServerDisconnected?.Invoke();
        }

        private void HandleError(Exception ex)
        {
            OnError?.Invoke(ex);
        }

        private void HandleLogMessage(string msg)
        {
            OnLogMessage?.Invoke(msg);
        }
    }

    /// <summary>
    /// Builder pattern for LorriRaClient configuration
    /// </summary>
    public class LorriRaClientBuilder
    {
        /// <summary>
        /// Each field stays null until its With method is called; the With calls can come in any
        /// order, and later calls overwrite earlier ones.
        /// </summary>
        private string? _restApiBaseUrl;
        private string? _authToken;
        private ILogger<LorriRaClient>? _logger;

        public LorriRaClientBuilder WithRestApi(string baseUrl)
        {
            _restApiBaseUrl = baseUrl;
            return this;
        }

        public LorriRaClientBuilder WithAuthentication(string authToken)
        {
            _authToken = authToken;
            return this;
        }

        public LorriRaClientBuilder WithLogger(ILogger<LorriRaClient> logger)
        {
            _logger = logger;
            return this;
        }

        public LorriRaClient Build()
        {
            // Only the base URL is required. A null or empty token skips SetRestApiAuthToken, and
            // a null logger makes the client skip its own ILogger output.
            if (string.IsNullOrEmpty(_restApiBaseUrl))
                throw new InvalidOperationException("REST API base URL must be specified");

            var client = new LorriRaClient(_logger);
            client.SetRestApiBaseUrl(_restApiBaseUrl);
            
            if (!string.IsNullOrEmpty(_authToken))
            {
                client.SetRestApiAuthToken(_authToken);
            }

            return client;
        }
    }
}
