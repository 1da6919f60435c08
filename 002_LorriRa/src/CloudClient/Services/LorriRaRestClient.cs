/*
 * Wraps an HttpClient for a JSON REST API of entities, projects and server status, and defines the
 * data classes those calls read and write. Callers set the base address and bearer token first.
 * Each call then builds a path under /api/v2, sends the request, treats any non-success status as
 * an error and deserializes the body with camelCase property names. Every call catches its
 * exceptions, logs them and returns null, or false for delete, so a null result does not tell an
 * HTTP failure from a parse failure or a missing base address. The HttpClient is disposed here
 * only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CloudClient.Services;

public class LorriRaRestClient : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly ILogger<LorriRaRestClient>? _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    public LorriRaRestClient(HttpClient? httpClient = null, ILogger<LorriRaRestClient>? logger = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient == null;
        _logger = logger;
        // CamelCase applies both ways: a property Created is written as created, and when reading,
        // the JSON name must be exactly created, since name matching stays case-sensitive by
        // default. WriteIndented only affects the request bodies sent by create and update.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
    }

    public void SetBaseUrl(string baseUrl)
    {
        _httpClient.BaseAddress = new Uri(baseUrl);
    }

    public void SetAuthToken(string token)
    {
        // Replaces the header on every later request from this HttpClient, including requests by
        // other users of a client passed in to the constructor.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<EntityMetadata?> GetEntityAsync(string project, string entityId)
    {
        try
        {
            // project and entityId go into the path as given; with demo and 42 the path is
            // /api/v2/entity/demo/42.
            var url = $"/api/v2/entity/{project}/{entityId}";
            _logger?.LogDebug("Getting entity from {Url}", url);

            var response = await _httpClient.GetAsync(url);
            // Throws HttpRequestException for any status outside 200–299, which the catch below
            // turns into null.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // A body holding the JSON literal null also yields null here, the same as a failure.
            var entity = JsonSerializer.Deserialize<EntityMetadata>(content, _jsonOptions);
            
            _logger?.LogDebug("Successfully retrieved entity {EntityId}", entityId);
            return entity;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error getting entity {EntityId}", entityId);
            return null;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "JSON error parsing entity {EntityId}", entityId);
            return null;
        }
        catch (Exception ex)
        {
            // Also catches the InvalidOperationException HttpClient throws for a relative path
            // when no base address is set.
            _logger?.LogError(ex, "Unexpected error getting entity {EntityId}", entityId);
            return null;
        }
    }

    public async Task<EntityMetadata?> CreateEntityAsync(string project, EntityMetadata entity)
    {
        try
        {
            var url = $"/api/v2/entity/{project}";
            // The body uses the shared options, so null properties and default dates are written
            // out too.
            var content = new StringContent(
                JsonSerializer.Serialize(entity, _jsonOptions), 
                Encoding.UTF8, 
                "application/json");

            _logger?.LogDebug("Creating entity at {Url}", url);

            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();
            // Returns what the response body holds, not the entity passed in.
            var createdEntity = JsonSerializer.Deserialize<EntityMetadata>(responseContent, _jsonOptions);
            
            _logger?.LogDebug("Successfully created entity");
            return createdEntity;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error creating entity");
            return null;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "JSON error creating entity");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error creating entity");
            return null;
        }
    }

    public async Task<EntityMetadata?> UpdateEntityAsync(string project, string entityId, EntityMetadata entity)
    {
        try
        {
            var url = $"/api/v2/entity/{project}/{entityId}";
            var content = new StringContent(
                JsonSerializer.Serialize(entity, _jsonOptions), 
                Encoding.UTF8, 
                "application/json");

            _logger?.LogDebug("Updating entity at {Url}", url);

            // PUT to the same path GetEntityAsync reads from; the result is the parsed response
            // body.
            var response = await _httpClient.PutAsync(url, content);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();
            var updatedEntity = JsonSerializer.Deserialize<EntityMetadata>(responseContent, _jsonOptions);
            
            _logger?.LogDebug("Successfully updated entity {EntityId}", entityId);
            return updatedEntity;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error updating entity {EntityId}", entityId);
            return null;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "JSON error updating entity {EntityId}", entityId);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error updating entity {EntityId}", entityId);
            return null;
        }
    }

    public async Task<bool> DeleteEntityAsync(string project, string entityId)
    {
        try
        {
            var url = $"/api/v2/entity/{project}/{entityId}";
            _logger?.LogDebug("Deleting entity at {Url}", url);

            // No body is read, so there is no JSON catch, and any success status counts as
            // deleted.
            var response = await _httpClient.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
            
            _logger?.LogDebug("Successfully deleted entity {EntityId}", entityId);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error deleting entity {EntityId}", entityId);
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error deleting entity {EntityId}", entityId);
            return false;
        }
    }

    public async Task<ProjectInfo?> GetProjectInfoAsync(string project)
    {
        try
        {
            var url = $"/api/v2/project/{project}";
            _logger?.LogDebug("Getting project info from {Url}", url);

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            var projectInfo = JsonSerializer.Deserialize<ProjectInfo>(content, _jsonOptions);
            
            _logger?.LogDebug("Successfully retrieved project info for {Project}", project);
            return projectInfo;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error getting project info for {Project}", project);
            return null;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "JSON error parsing project info for {Project}", project);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error getting project info for {Project}", project);
            return null;
        }
    }

    public async Task<ServerStatus?> GetServerStatusAsync()
    {
        try
        {
            // The only call with no path arguments; it still needs the base address set.
            var url = "/api/v2/status";
            _logger?.LogDebug("Getting server status from {Url}", url);

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            var status = JsonSerializer.Deserialize<ServerStatus>(content, _jsonOptions);
            
            _logger?.LogDebug("Successfully retrieved server status");
            return status;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP error getting server status");
            return null;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "JSON error parsing server status");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error getting server status");
            return null;
        }
    }

    public void Dispose()
    {
        // A client handed in by the caller stays open for the caller's other users.
        if (_ownsHttpClient)
            _httpClient?.Dispose();
    }
}

/// <summary>
/// Created and Updated are non-nullable, so a field missing from the JSON stays DateTime.MinValue
/// and is sent back as such on create or update.
/// </summary>
public class EntityMetadata
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Project { get; set; }
    public string? Type { get; set; }
    public string? Description { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public string? Status { get; set; }
    public ContentServerInfo? ContentServer { get; set; }
    /// <summary>
    /// System.Text.Json reads object values as JsonElement, not as strings or numbers, so readers
    /// must inspect the element kind.
    /// </summary>
    public Dictionary<string, object>? Properties { get; set; }
    public SceneMetadata? Scene { get; set; }
}

/// <summary>
/// Host, Port and UseSSL line up with the three parameters of LorriRaRawConnection.ConnectAsync.
/// </summary>
public class ContentServerInfo
{
    public string? Host { get; set; }
    /// <summary>
    /// These defaults apply when the JSON omits a field: port 3333, no TLS, protocol raw.
    /// </summary>
    public int Port { get; set; } = 3333;
    public bool UseSSL { get; set; } = false;
    public string? Protocol { get; set; } = "raw";
    public string? AuthToken { get; set; }
}

public class SceneMetadata
{
    public string? Format { get; set; }
    public Dictionary<string, object>? Parameters { get; set; }
    public ViewConfiguration? View { get; set; }
}

public class ViewConfiguration
{
    /// <summary>
    /// Ranges 0 to 65535; a JSON number outside that range makes deserialization throw
    /// JsonException.
    /// </summary>
    public ushort ViewId { get; set; }
    /// <summary>
    /// Starts as three zeros; a JSON array replaces it whole, whatever its length.
    /// </summary>
    public double[] Origin { get; set; } = new double[3];
    public double Scale { get; set; } = 1.0;
    /// <summary>
    /// A byte array is read and written as a base64 string in JSON, not as an array of numbers.
    /// </summary>
    public byte[] Layers { get; set; } = Array.Empty<byte>();
}

public class ProjectInfo
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public string? Status { get; set; }
    public ContentServerInfo? DefaultContentServer { get; set; }
    /// <summary>
    /// Values arrive as JsonElement, the same as entity Properties.
    /// </summary>
    public Dictionary<string, object>? Settings { get; set; }
}

public class ServerStatus
{
    public string? Version { get; set; }
    public string? Status { get; set; }
    public DateTime ServerTime { get; set; }
    public int ActiveConnections { get; set; }
    /// <summary>
    /// Values arrive as JsonElement, so each metric's kind must be checked before use.
    /// </summary>
    public Dictionary<string, object>? Metrics { get; set; }
}
