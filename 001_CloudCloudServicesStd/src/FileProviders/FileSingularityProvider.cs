/*
 * Records requests and their results as JSON files in one folder, pairing request_{id}.json with
 * response_{id}.json by a shared id. Processing is simulated: each request method writes its
 * request file and then at once its response file, so a response normally exists as soon as the
 * call returns. The status and listing methods report only what these files show, and the
 * configured meta text goes into every request file and every successful result. On errors,
 * ProcessRequestAsync and GetStatusAsync log and rethrow, while the other methods log and return
 * an empty list or an error dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Cloud.CloudServices.Std.FileProviders;

public class FileSingularityProvider : ISingularityProvider
{
    private readonly string _singularityFolderPath;
    /// <summary>
    /// Text put into every request and result; a null value is rejected in the constructor.
    /// </summary>
    private readonly string _singularityMeta;
    private readonly ILogger? _logger;

    public FileSingularityProvider(string singularityFolderPath, string singularityMeta, ILogger? logger = null)
    {
        _singularityFolderPath = singularityFolderPath ?? throw new ArgumentNullException(nameof(singularityFolderPath));
        _singularityMeta = singularityMeta ?? throw new ArgumentNullException(nameof(singularityMeta));
        _logger = logger;
        
        // Ensure the singularity folder exists
        if (!Directory.Exists(_singularityFolderPath))
        {
            Directory.CreateDirectory(_singularityFolderPath);
        }
    }

    /// <summary>
    /// The id is generated here, and the caller learns it from the RequestId field of the returned
    /// JSON and can pass it to GetStatusAsync.
    /// </summary>
    public Task<string> ProcessRequestAsync(string requestData)
    {
        try
        {
            var requestId = Guid.NewGuid().ToString();
            var requestFilePath = Path.Combine(_singularityFolderPath, $"request_{requestId}.json");
            var responseFilePath = Path.Combine(_singularityFolderPath, $"response_{requestId}.json");

            // Save the request
            var request = new { RequestId = requestId, Timestamp = DateTime.UtcNow, Meta = _singularityMeta, Data = requestData };
            File.WriteAllText(requestFilePath, JsonConvert.SerializeObject(request, Formatting.Indented));

            // Simulate processing and create response
            var response = new { RequestId = requestId, Status = "Processed", Result = $"Processed request with meta: {_singularityMeta}", Timestamp = DateTime.UtcNow };
            File.WriteAllText(responseFilePath, JsonConvert.SerializeObject(response, Formatting.Indented));

            _logger?.LogDebug($"Singularity request {requestId} processed");
            // The returned string is the same response as the file, but without indentation.
            return Task.FromResult(JsonConvert.SerializeObject(response));
        }
        catch (Exception ex)
        {
            _logger?.LogError("Failed to process singularity request: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the stored response text as it is when the file exists; otherwise it returns a
    /// Pending object, even for an id that was never submitted, because only the response file is
    /// checked.
    /// </summary>
    public Task<string> GetStatusAsync(string requestId)
    {
        try
        {
            var responseFilePath = Path.Combine(_singularityFolderPath, $"response_{requestId}.json");
            
            if (File.Exists(responseFilePath))
            {
                var responseData = File.ReadAllText(responseFilePath);
                return Task.FromResult(responseData);
            }
            else
            {
                var status = new { RequestId = requestId, Status = "Pending", Message = "Request is being processed" };
                return Task.FromResult(JsonConvert.SerializeObject(status));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError("Failed to get status for request " + requestId + ": " + ex.Message);
            throw;
        }
    }

    public Task<IEnumerable<string>> ListRequestsAsync()
    {
        try
        {
            var requestFiles = Directory.GetFiles(_singularityFolderPath, "request_*.json");
            var requestIds = new List<string>();
            
            foreach (var file in requestFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                // Strips the "request_" prefix after the extension is removed, so
                // "request_abc.json" yields "abc"; ids written by both request methods are listed.
                var requestId = fileName.Substring("request_".Length);
                requestIds.Add(requestId);
            }
            
            return Task.FromResult<IEnumerable<string>>(requestIds);
        }
        catch (Exception ex)
        {
            _logger?.LogError("Failed to list requests: " + ex.Message);
            return Task.FromResult<IEnumerable<string>>(new List<string>());
        }
    }

    /// <summary>
    /// The caller supplies the id, so reusing one overwrites both files from an earlier call. The
    /// same parameters object goes into the returned dictionary and is serialized into both files.
    /// </summary>
    public Task<Dictionary<string, object>> ExecuteSingularityAsync(string requestId, Dictionary<string, object> parameters)
    {
        try
        {
            var requestFilePath = Path.Combine(_singularityFolderPath, $"request_{requestId}.json");
            var responseFilePath = Path.Combine(_singularityFolderPath, $"response_{requestId}.json");

            // Save the execution request
            var request = new { RequestId = requestId, Timestamp = DateTime.UtcNow, Meta = _singularityMeta, Parameters = parameters };
            File.WriteAllText(requestFilePath, JsonConvert.SerializeObject(request, Formatting.Indented));

            // Simulate execution and create response
            var response = new Dictionary<string, object>
            {
                ["RequestId"] = requestId,
                ["Status"] = "Completed",
                ["Result"] = $"Executed with meta: {_singularityMeta}",
                ["ExecutedAt"] = DateTime.UtcNow,
                ["Parameters"] = parameters
            };
            File.WriteAllText(responseFilePath, JsonConvert.SerializeObject(response, Formatting.Indented));

            _logger?.LogDebug($"Singularity execution {requestId} completed");
            return Task.FromResult(response);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to execute singularity request {requestId}: {ex.Message}");
            // On failure the caller gets a dictionary with Status "Error" and the exception
            // message instead of an exception, and the request file may already have been written.
            return Task.FromResult(new Dictionary<string, object>
            {
                ["RequestId"] = requestId,
                ["Status"] = "Error",
                ["Error"] = ex.Message,
                ["ExecutedAt"] = DateTime.UtcNow
            });
        }
    }

    public Task<Dictionary<string, object>> GetSingularityStatusAsync()
    {
        try
        {
            var totalRequests = Directory.GetFiles(_singularityFolderPath, "request_*.json").Length;
            var completedRequests = Directory.GetFiles(_singularityFolderPath, "response_*.json").Length;
            // Pending is the count of request files minus response files, floored at 0: 5 requests
            // and 3 responses give 2, while 2 requests and 4 responses give 0.
            var pendingRequests = Math.Max(0, totalRequests - completedRequests);

            var status = new Dictionary<string, object>();
            status["TotalRequests"] = totalRequests;
            status["CompletedRequests"] = completedRequests;
            status["PendingRequests"] = pendingRequests;
            status["LastUpdated"] = DateTime.UtcNow;
            status["StoragePath"] = _singularityFolderPath;
            status["Meta"] = _singularityMeta;

            _logger?.LogDebug($"Singularity status retrieved: {totalRequests} total requests");
            return Task.FromResult(status);
        }
        catch (Exception ex)
        {
            _logger?.LogError("Failed to get singularity status: " + ex.Message);
            return Task.FromResult(new Dictionary<string, object>
            {
                ["Status"] = "Error",
                ["Error"] = ex.Message,
                ["LastUpdated"] = DateTime.UtcNow
            });
        }
    }

    // Explicit interface implementation
    Task<bool> ISingularityProvider.ExecuteSingularityAsync(string operation, Dictionary<string, object> parameters)
    {
        // Calls through ISingularityProvider with this signature throw NotSupportedException; the
        // public method returning a dictionary is the one that works.
        throw new NotSupportedException();
    }
}
