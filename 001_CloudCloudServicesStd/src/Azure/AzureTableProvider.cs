/*
 * Maps a string-keyed dictionary model onto the entities of one Azure table, with a project name
 * as the partition key and the entity id as the row key. Every method except CreateEntity turns an
 * empty project into the "default" partition. CreateEntity reads its partition from a "project"
 * entry in the dictionary. Reads flatten each entity's properties to strings, drop the system
 * columns and add the row key back under "ID". Writes copy the dictionary entries except ID,
 * PartitionKey and RowKey. The two atomic methods read an entity, change one property and write it
 * back with a Replace tied to an ETag, so a write in between makes the update fail. Most errors
 * are logged and rethrown, but the atomic methods report failure through their return values.
 */
using System.Globalization;
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Azure;

public class AzureTableProvider : IDataBaseProvider
{
    /// <summary>
    /// Bound to a single table for the lifetime of the instance. Every method goes through this
    /// client.
    /// </summary>
    private readonly TableClient _tableClient;
    private readonly ILogger? _logger;

    /// <summary>
    /// The constructor makes a blocking service call to create the table when it is missing, so
    /// construction fails if the service cannot be reached or the connection string is rejected.
    /// </summary>
    public AzureTableProvider(string tableName, string connectionString, ILogger? logger = null)
    {
        _logger = logger;
        _tableClient = new TableClient(connectionString, tableName);
        
        // Create table if it doesn't exist
        _tableClient.CreateIfNotExists();
    }

    /// <summary>
    /// Returns null when no row has this id in the partition. Stored values come back as their
    /// ToString text, and null values become empty strings.
    /// </summary>
    public IDictionary<string, string>? GetEntity(string id, string project = "")
    {
        try
        {
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            var response = _tableClient.GetEntityIfExists<TableEntity>(partitionKey, id);
            
            if (response.HasValue)
            {
                var entity = response.Value!;
                var result = new Dictionary<string, string>();
                
                foreach (var property in entity)
                {
                    // Skips the key columns, the timestamp and the ETag entry, so only user
                    // properties reach the result.
                    if (property.Key != "PartitionKey" && property.Key != "RowKey" && 
                        property.Key != "Timestamp" && property.Key != "odata.etag")
                    {
                        result[property.Key] = property.Value?.ToString() ?? string.Empty;
                    }
                }
                
                // Add the ID field
                result["ID"] = entity.RowKey;
                // ID is written after the loop, so a stored user property named ID is replaced by
                // the row key.
                return result;
            }
            
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get entity {Id} from project {Project}", id, project);
            throw;
        }
    }

    /// <summary>
    /// Query returns a pageable result that fetches further pages as the loop advances, so a large
    /// partition costs several service calls before the list is returned.
    /// </summary>
    public IEnumerable<IDictionary<string, string>> GetProjectEntities(string project, string[] propertiesToRetrieve)
    {
        try
        {
            var results = new List<IDictionary<string, string>>();
            
            // CreateQueryFilter writes project as an escaped string literal. An empty project reads
            // the "default" partition, as in the other methods.
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            var query = _tableClient.Query<TableEntity>(TableClient.CreateQueryFilter($"PartitionKey eq {partitionKey}"));
            
            foreach (var entity in query)
            {
                var result = new Dictionary<string, string>();
                
                foreach (var property in entity)
                {
                    if (property.Key != "PartitionKey" && property.Key != "RowKey" && 
                        property.Key != "Timestamp" && property.Key != "odata.etag")
                    {
                        result[property.Key] = property.Value?.ToString() ?? string.Empty;
                    }
                }
                
                // Add the ID field
                result["ID"] = entity.RowKey;
                results.Add(result);
            }
            
            _logger?.LogDebug("Retrieved {Count} entities from project {Project}", results.Count, project);
            return results;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get project entities for {Project}", project);
            throw;
        }
    }

    public void CreateEntity(string id, IDictionary<string, string> entity)
    {
        try
        {
            string project;
            // The partition comes from the dictionary's "project" entry, and only its absence
            // falls back to "default". An empty value is used as given. The project entry is also
            // stored as a property, because the loop below filters out only ID, PartitionKey and
            // RowKey.
            var partitionKey = entity.TryGetValue("project", out project) ? project : "default";
            var tableEntity = new TableEntity(partitionKey, id);
            
            foreach (var kvp in entity)
            {
                if (kvp.Key != "ID" && kvp.Key != "PartitionKey" && kvp.Key != "RowKey")
                {
                    tableEntity[kvp.Key] = kvp.Value;
                }
            }
            
            // AddEntity fails when the partition already holds this id, and that failure is logged
            // and rethrown.
            _tableClient.AddEntity(tableEntity);
            _logger?.LogDebug("Created entity {Id}", id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to create entity {Id}", id);
            throw;
        }
    }

    public void UpdateEntity(string project, string id, IDictionary<string, string> entity)
    {
        try
        {
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            var tableEntity = new TableEntity(partitionKey, id);
            
            foreach (var kvp in entity)
            {
                if (kvp.Key != "ID" && kvp.Key != "PartitionKey" && kvp.Key != "RowKey")
                {
                    tableEntity[kvp.Key] = kvp.Value;
                }
            }
            
            // Merge upsert creates the row if it is absent. Otherwise it overwrites only the given
            // properties and leaves the others intact, so properties cannot be removed through
            // this method.
            _tableClient.UpsertEntity(tableEntity, TableUpdateMode.Merge);
            _logger?.LogDebug("Updated entity {Id} in project {Project}", id, project);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update entity {Id} in project {Project}", id, project);
            throw;
        }
    }

    /// <summary>
    /// Lower-case variant that forwards to UpdateEntity with the same arguments.
    /// </summary>
    public void updateEntity(string project, string id, IDictionary<string, string> entity)
    {
        UpdateEntity(project, id, entity);
    }

    public void DeleteEntity(string project, string id)
    {
        try
        {
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            _tableClient.DeleteEntity(partitionKey, id);
            _logger?.LogDebug("Deleted entity {Id} from project {Project}", id, project);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete entity {Id} from project {Project}", id, project);
            throw;
        }
    }

    /// <summary>
    /// Writes one property under optimistic concurrency. The token is the ETag that an earlier call
    /// returned; an empty token uses the ETag just read. Every failure, including a token that no
    /// longer matches or a conflicting write between the read and the update, gives Result false
    /// with the caller's token echoed back, instead of an exception.
    /// </summary>
    public AtomicResult SetAtomicProperty(string project, string id, string property, string value, string token)
    {
        try
        {
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            var response = _tableClient.GetEntityIfExists<TableEntity>(partitionKey, id);
            
            if (response.HasValue)
            {
                var entity = response.Value!;
                // Replace mode writes back the whole entity as read, so the other properties keep
                // the values from this read. The new value is stored as a string.
                entity[property] = value;
                
                // Update with ETag to ensure atomicity
                var update = _tableClient.UpdateEntity(entity, string.IsNullOrEmpty(token) ? entity.ETag : new ETag(token), TableUpdateMode.Replace);
                
                _logger?.LogDebug("Set atomic property {Property} for entity {Id} in project {Project}", 
                    property, id, project);
                
                // The returned token is the new ETag from the update response, which can be passed
                // as the token on the next call. If the header is absent, a new GUID string is
                // returned instead.
                return new AtomicResult
                {
                    Result = true,
                    Time = DateTime.UtcNow,
                    Token = update.Headers.ETag?.ToString() ?? Guid.NewGuid().ToString()
                };
            }
            
            // A missing entity is not created. The call reports false with the caller's token.
            return new AtomicResult
            {
                Result = false,
                Time = DateTime.UtcNow,
                Token = token
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set atomic property {Property} for entity {Id} in project {Project}", 
                property, id, project);
            
            return new AtomicResult
            {
                Result = false,
                Time = DateTime.UtcNow,
                Token = token
            };
        }
    }

    /// <summary>
    /// Returns the new total. It returns null when the entity is absent or any step fails,
    /// including an ETag conflict when another writer changed the row after it was read. The call
    /// is not retried here.
    /// </summary>
    public double? AddValueAtomically(string project, string id, string property, double value)
    {
        try
        {
            var partitionKey = string.IsNullOrEmpty(project) ? "default" : project;
            var response = _tableClient.GetEntityIfExists<TableEntity>(partitionKey, id);
            
            if (response.HasValue)
            {
                var entity = response.Value!;
                
                // Get current value and add to it
                var currentValue = 0.0;
                // A missing property counts as 0. A stored double is used directly, and other
                // values are parsed as text in the invariant culture. Text that won't parse also
                // counts as 0, e.g. "2.5" + 1 stores 3.5, but "abc" + 1 stores 1.
                if (entity.ContainsKey(property))
                {
                    if (entity[property] is double doubleVal)
                        currentValue = doubleVal;
                    else if (double.TryParse(entity[property]?.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsedValue))
                        currentValue = parsedValue;
                }
                
                var newValue = currentValue + value;
                // Stored as a double, so later calls take the direct double path above instead of
                // parsing.
                entity[property] = newValue;
                
                // Update with ETag to ensure atomicity
                _tableClient.UpdateEntity(entity, entity.ETag, TableUpdateMode.Replace);
                
                _logger?.LogDebug("Atomically added {Value} to property {Property} for entity {Id}", 
                    value, property, id);
                
                return newValue;
            }
            
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add value atomically to property {Property} for entity {Id}", 
                property, id);
            return null;
        }
    }
}
