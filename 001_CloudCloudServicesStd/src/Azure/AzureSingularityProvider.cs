/*
 * Records named operations in an Azure table and reads them back as a status report. Each
 * execution upserts one row in the fixed partition "singularity", keyed by operation name. The row
 * holds the parameters as JSON, the configured metadata, a UTC timestamp and a status. The status
 * method reads every row of that partition back into plain dictionaries, alongside the metadata
 * and the provider name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Data.Tables;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Cloud.CloudServices.Std.Azure;

public class AzureSingularityProvider : ISingularityProvider
{
    private readonly TableClient _tableClient;
    private readonly string _singularityMeta;
    private readonly ILogger _logger;

    public AzureSingularityProvider(string tableName, string connectionString, string singularityMeta, ILogger? logger = null)
    {
        _singularityMeta = singularityMeta ?? throw new ArgumentNullException(nameof(singularityMeta));
        _logger = logger;

        _tableClient = new TableClient(connectionString, tableName);
        // The table is created synchronously at construction if it is missing.
        _tableClient.CreateIfNotExists();
    }

    public async Task<bool> ExecuteSingularityAsync(string operation, Dictionary<string, object> parameters)
    {
        try
        {
            // The operation name is the row key, so running the same operation again replaces its
            // earlier row instead of adding a new one; the latest parameters and time win.
            var entity = new TableEntity("singularity", operation)
            {
                ["Operation"] = operation,
                ["Parameters"] = JsonConvert.SerializeObject(parameters),
                ["Metadata"] = _singularityMeta,
                ["ExecutedAt"] = DateTime.UtcNow,
                ["Status"] = "executed"
            };

            await _tableClient.UpsertEntityAsync(entity);
            _logger?.LogDebug("Executed singularity operation: {Operation}", operation);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to execute singularity operation: {Operation}", operation);
            // Failures are reported as false rather than thrown, unlike the status query below.
            return false;
        }
    }

    public async Task<Dictionary<string, object>> GetSingularityStatusAsync()
    {
        try
        {
            var result = new Dictionary<string, object>
            {
                ["metadata"] = _singularityMeta,
                ["provider"] = "Azure",
                ["timestamp"] = DateTime.UtcNow
            };

            var recentOperations = new List<Dictionary<string, object>>();
            // maxPerPage only sets the page size. The await foreach below follows every page, so
            // all rows in the partition are returned, not just ten.
            var query = _tableClient.QueryAsync<TableEntity>(
                filter: "PartitionKey eq 'singularity'",
                maxPerPage: 10);

            await foreach (var entity in query)
            {
                // Missing columns fall back to an empty string or DateTime.MinValue, so each entry
                // always has these three keys.
                var operation = new Dictionary<string, object>
                {
                    ["operation"] = entity.GetString("Operation") ?? string.Empty,
                    ["executedAt"] = entity.GetDateTime("ExecutedAt") ?? DateTime.MinValue,
                    ["status"] = entity.GetString("Status") ?? string.Empty
                };

                if (entity.ContainsKey("Parameters"))
                {
                    try
                    {
                        // Parameters make a round trip through JSON, so nested values come back as
                        // Json.NET token objects rather than their original types. Unparsable JSON
                        // leaves an empty dictionary, and rows without the column get no
                        // parameters key.
                        var parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(entity.GetString("Parameters") ?? "{}");
                        operation["parameters"] = parameters;
                    }
                    catch
                    {
                        operation["parameters"] = new Dictionary<string, object>();
                    }
                }

                recentOperations.Add(operation);
            }

            result["recentOperations"] = recentOperations;
            // The count equals the number of rows read, that is, every stored operation.
            result["operationCount"] = recentOperations.Count;

            _logger?.LogDebug("Retrieved singularity status with {Count} operations", recentOperations.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get singularity status");
            throw;
        }
    }
}
