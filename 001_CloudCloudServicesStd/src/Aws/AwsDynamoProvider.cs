/*
 * Stores and reads entities as items in one DynamoDB table keyed by the string attribute "ID", and
 * hands them to callers as string-to-string dictionaries. Each method builds a low-level request
 * and blocks on the async SDK call with GetAwaiter().GetResult(), so every public method here is
 * synchronous. Writes store every value as a DynamoDB string, and reads turn string or number
 * attributes back into text. Most methods log a failure and rethrow it; SetAtomicProperty and
 * AddValueAtomically instead log it and report it through their return values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Aws;

public class AwsDynamoProvider : IDataBaseProvider
{
    /// <summary>
    /// Built once in the constructor, shared by every call and released by Dispose.
    /// </summary>
    private readonly AmazonDynamoDBClient _client;
    /// <summary>
    /// Every request targets this one table, using "ID" as its key attribute.
    /// </summary>
    private readonly string _tableName;
    private readonly ILogger? _logger;

    /// <summary>
    /// region goes to RegionEndpoint.GetBySystemName, so it must be a region system name such as
    /// "us-east-1". A null tableName throws before any client is created.
    /// </summary>
    public AwsDynamoProvider(string region, string tableName, AWSCredentials credentials, string? serviceUrl = null, ILogger? logger = null)
    {
        _tableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
        _logger = logger;
        var config = new AmazonDynamoDBConfig
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(region)
        };
        // A non-empty serviceUrl sends requests to that endpoint, such as a local DynamoDB,
        // instead of the regional one. Null or empty keeps the region endpoint.
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            config.ServiceURL = serviceUrl;
        }
        _client = new AmazonDynamoDBClient(credentials, config);
    }

    /// <summary>
    /// Fetches one item by ID and flattens it. A string attribute keeps its text, a number keeps
    /// its decimal text, and any other type (boolean, list, map) becomes an empty string. When no
    /// item has the ID, the response holds no attributes and the method returns null, not an empty
    /// dictionary.
    /// </summary>
    public IDictionary<string, string> GetEntity(string id, string project = "")
    {
        try
        {
            var request = new GetItemRequest
            {
                TableName = _tableName,
                Key = new Dictionary<string, AttributeValue>
                {
                    ["ID"] = new AttributeValue { S = id }
                }
            };
            var response = _client.GetItemAsync(request).GetAwaiter().GetResult();
            if (response.Item?.Count > 0)
            {
                var dict = new Dictionary<string, string>();
                foreach (var kvp in response.Item)
                {
                    dict[kvp.Key] = kvp.Value.S ?? kvp.Value.N ?? string.Empty;
                }
                return dict;
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get entity {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Queries the secondary index "project-index" for items whose "project" attribute equals the
    /// argument. Each returned item is flattened the same way as in GetEntity. No match gives an
    /// empty list, not null.
    /// </summary>
    public IEnumerable<IDictionary<string, string>> GetProjectEntities(string project, string[] propertiesToRetrieve)
    {
        var result = new List<IDictionary<string, string>>();
        try
        {
            var request = new QueryRequest
            {
                TableName = _tableName,
                IndexName = "project-index",
                KeyConditionExpression = "#project = :v_projectid",
                ExpressionAttributeNames = new Dictionary<string, string> { { "#project", "project" } },
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { { ":v_projectid", new AttributeValue { S = project } } }
            };
            var response = _client.QueryAsync(request).GetAwaiter().GetResult();
            foreach (var item in response.Items)
            {
                var dict = new Dictionary<string, string>();
                foreach (var kvp in item)
                {
                    dict[kvp.Key] = kvp.Value.S ?? kvp.Value.N ?? string.Empty;
                }
                result.Add(dict);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get project entities for {Project}", project);
            throw;
        }
    }

    /// <summary>
    /// Writes the whole item with PutItem, which replaces any existing item with the same ID
    /// instead of merging into it. Every value is stored as a string attribute.
    /// </summary>
    public void CreateEntity(string id, IDictionary<string, string> entity)
    {
        try
        {
            var item = new Dictionary<string, AttributeValue>();
            foreach (var kvp in entity)
            {
                // A caller's "ID" entry is dropped so the key always comes from the id argument.
                // For example, {ID:"x", name:"a"} with id "y" stores ID "y" and name "a". Without
                // the skip, the later Add of "ID" would throw on a duplicate key.
                if (kvp.Key != "ID")
                {
                    item.Add(kvp.Key, new AttributeValue { S = kvp.Value });
                }
            }
            item.Add("ID", new AttributeValue { S = id });
            var request = new PutItemRequest { TableName = _tableName, Item = item };
            _client.PutItemAsync(request).GetAwaiter().GetResult();
            _logger?.LogDebug("Created entity {Id}", id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to create entity {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Builds one SET expression over the given keys only, so attributes not in the dictionary stay
    /// as they are. For {name:"a", size:"3"} it sends "SET #name = :name, #size = :size", and the
    /// placeholders map to the real names and to string values. "ID" is skipped because an update
    /// cannot change the key attribute.
    /// </summary>
    public void UpdateEntity(string project, string id, IDictionary<string, string> entity)
    {
        try
        {
            var updateExpression = "SET ";
            var expressionAttributeValues = new Dictionary<string, AttributeValue>();
            var expressionAttributeNames = new Dictionary<string, string>();
            var updates = new List<string>();
            foreach (var kvp in entity)
            {
                if (kvp.Key != "ID")
                {
                    var attrName = "#" + kvp.Key;
                    var attrValue = ":" + kvp.Key;
                    updates.Add($"{attrName} = {attrValue}");
                    expressionAttributeNames[attrName] = kvp.Key;
                    expressionAttributeValues[attrValue] = new AttributeValue { S = kvp.Value };
                }
            }
            // An entity that is empty or holds only "ID" sends no request and returns without
            // logging.
            if (updates.Count > 0)
            {
                updateExpression += string.Join(", ", updates);
                var request = new UpdateItemRequest
                {
                    TableName = _tableName,
                    Key = new Dictionary<string, AttributeValue>
                    {
                        ["ID"] = new AttributeValue { S = id }
                    },
                    UpdateExpression = updateExpression,
                    ExpressionAttributeNames = expressionAttributeNames,
                    ExpressionAttributeValues = expressionAttributeValues
                };
                _client.UpdateItemAsync(request).GetAwaiter().GetResult();
                _logger?.LogDebug("Updated entity {Id} in project {Project}", id, project);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update entity {Id} in project {Project}", id, project);
            throw;
        }
    }

    /// <summary>
    /// Deletes by ID alone; project appears only in the log messages. DynamoDB reports no error
    /// when no item has the ID, so a second delete of the same ID also succeeds.
    /// </summary>
    public void DeleteEntity(string project, string id)
    {
        try
        {
            var request = new DeleteItemRequest
            {
                TableName = _tableName,
                Key = new Dictionary<string, AttributeValue> { { "ID", new AttributeValue { S = id } } }
            };
            _client.DeleteItemAsync(request).GetAwaiter().GetResult();
            _logger?.LogDebug("Deleted entity {Id} from project {Project}", id, project);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete entity {Id} from project {Project}", id, project);
            throw;
        }
    }

    /// <summary>
    /// Sets the property with an UpdateItem conditioned on the item existing: success gives a fresh
    /// token, and a missing item or a failed write gives Result false with the caller's token.
    /// </summary>
    public AtomicResult SetAtomicProperty(string project, string id, string property, string value, string token)
    {
        try
        {
            // attribute_exists on the key makes the write fail with a conditional-check error when
            // no item has this ID, so no new item is created. That exception is caught below and
            // becomes the false result.
            var request = new UpdateItemRequest
            {
                TableName = _tableName,
                Key = new Dictionary<string, AttributeValue> { { "ID", new AttributeValue { S = id } } },
                UpdateExpression = "SET #property = :value",
                ConditionExpression = "attribute_exists(#id)",
                ExpressionAttributeNames = new Dictionary<string, string> { { "#property", property }, { "#id", "ID" } },
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { { ":value", new AttributeValue { S = value } } }
            };
            _client.UpdateItemAsync(request).GetAwaiter().GetResult();
            // The new token is a random GUID that is returned to the caller but not written to the
            // item.
            var result = new AtomicResult { Result = true, Time = DateTime.UtcNow, Token = Guid.NewGuid().ToString() };
            _logger?.LogDebug("Set atomic property {Property} for entity {Id} in project {Project}", property, id, project);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set atomic property {Property} for entity {Id} in project {Project}", property, id, project);
            return new AtomicResult { Result = false, Time = DateTime.UtcNow, Token = token }; // Preserve token on failure
        }
    }

    /// <summary>
    /// Adds value to a numeric attribute with DynamoDB's ADD, which runs on the server, so
    /// concurrent callers do not overwrite each other's additions. A missing attribute counts as 0:
    /// adding 2.5 to nothing stores and returns 2.5, and adding -1 to 4 returns 3. Any failure,
    /// including an existing non-numeric attribute, is logged and returns null instead of throwing.
    /// </summary>
    public double? AddValueAtomically(string project, string id, string property, double value)
    {
        try
        {
            // The invariant culture keeps the decimal point as '.', so 2.5 is sent as "2.5" even
            // where the local culture writes "2,5".
            var request = new UpdateItemRequest
            {
                TableName = _tableName,
                Key = new Dictionary<string, AttributeValue> { { "ID", new AttributeValue { S = id } } },
                UpdateExpression = "ADD #property :value",
                ExpressionAttributeNames = new Dictionary<string, string> { { "#property", property } },
                ExpressionAttributeValues = new Dictionary<string, AttributeValue> { { ":value", new AttributeValue { N = value.ToString(CultureInfo.InvariantCulture) } } },
                ReturnValues = ReturnValue.UPDATED_NEW
            };
            var response = _client.UpdateItemAsync(request).GetAwaiter().GetResult();
            // UPDATED_NEW returns only the changed attribute after the addition, and its number
            // text is parsed back with the same invariant culture. If it cannot be read, the
            // method returns null even though the addition was already applied.
            if (response.Attributes.TryGetValue(property, out var attrValue) && double.TryParse(attrValue.N, NumberStyles.Float, CultureInfo.InvariantCulture, out var newValue))
            {
                _logger?.LogDebug("Atomically added {Value} to property {Property} for entity {Id}", value, property, id);
                return newValue;
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add value atomically to property {Property} for entity {Id}", property, id);
            return null;
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
    }

    /// <summary>
    /// Lower-case alias that forwards its arguments unchanged to GetEntity.
    /// </summary>
    public IDictionary<string, string> getEntity(string id, string project = "")
    {
        return GetEntity(id, project);
    }

    /// <summary>
    /// Lower-case alias that forwards its arguments unchanged to UpdateEntity.
    /// </summary>
    public void updateEntity(string project, string id, IDictionary<string, string> entity)
    {
        UpdateEntity(project, id, entity);
    }
}
