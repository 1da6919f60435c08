/*
 * Stores, fetches, deletes, lists and signs blobs in one Azure Storage container, each keyed by
 * its blob name. The constructor builds a container client from the connection string and makes
 * sure the container exists before any method runs. Every method then derives a per-key blob
 * client from that shared container client. On success a method logs at debug level. On failure it
 * logs the exception and rethrows it, so callers still see the storage error. The logger is
 * optional, and when it is null nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Azure;

public class AzureBlobProvider : IStorageProvider
{
    private readonly BlobContainerClient _containerClient;
    private readonly ILogger _logger;

    public AzureBlobProvider(string containerName, string connectionString, ILogger? logger = null)
    {
        _logger = logger;
        _containerClient = new BlobContainerClient(connectionString, containerName);
        // A synchronous network call made once per instance: an absent container is created and an
        // existing one is left as it is, so later calls can assume it exists.
        _containerClient.CreateIfNotExists();
    }

    public async Task UploadFileAsync(string key, Stream fileStream, string? contentType = null)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(key);

            var options = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = contentType ?? "application/octet-stream"
                }
            };

            await blobClient.UploadAsync(fileStream, options);
            _logger?.LogDebug("Uploaded file to Azure Blob: {Key}", key);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to upload file to Azure Blob: {Key}", key);
            throw;
        }
    }

    public async Task<Stream?> DownloadFileAsync(string key)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(key);

            // Existence is checked first so that a missing key gives null instead of a not-found
            // exception. The check and the download are separate requests, so if the blob is
            // deleted between them the download throws and the error is rethrown.
            if (await blobClient.ExistsAsync())
            {
                var response = await blobClient.DownloadStreamingAsync();
                _logger?.LogDebug("Downloaded file from Azure Blob: {Key}", key);
                // The caller receives the live response stream and is responsible for disposing
                // it.
                return response.Value.Content;
            }
            else
            {
                _logger?.LogWarning("File not found in Azure Blob: {Key}", key);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to download file from Azure Blob: {Key}", key);
            throw;
        }
    }

    public async Task DeleteFileAsync(string key)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(key);
            // A missing blob is not an error here, so deleting an absent key still succeeds and
            // still writes the debug line.
            await blobClient.DeleteIfExistsAsync();
            _logger?.LogDebug("Deleted file from Azure Blob: {Key}", key);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete file from Azure Blob: {Key}", key);
            throw;
        }
    }

    public async Task<bool> FileExistsAsync(string key)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(key);
            var response = await blobClient.ExistsAsync();
            return response.Value;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to check if file exists in Azure Blob: {Key}", key);
            throw;
        }
    }

    public async Task<IEnumerable<string>> ListFilesAsync(string? prefix = null)
    {
        try
        {
            var blobs = new List<string>();

            // The async enumeration pages through every matching blob, so the whole listing is
            // held in memory. A null prefix lists the whole container.
            await foreach (var blobItem in _containerClient.GetBlobsAsync(prefix: prefix))
            {
                blobs.Add(blobItem.Name);
            }

            _logger?.LogDebug("Listed {Count} files from Azure Blob with prefix: {Prefix}", blobs.Count, prefix);
            return blobs;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list files from Azure Blob with prefix: {Prefix}", prefix);
            throw;
        }
    }

    public async Task<string> GetPreSignedUrlAsync(string key, TimeSpan expiration)
    {
        // Signing is computed locally, so the work runs on a thread-pool thread only to fit the
        // async signature.
        return await Task.Run(() =>
        {
            try
            {
                // Generate a SAS token for the blob
                var blobClient = _containerClient.GetBlobClient(key);

                // A SAS can only be signed when the client holds the account key, as with a
                // connection string that includes it. Otherwise the method logs a warning and
                // returns null.
                if (blobClient.CanGenerateSasUri)
                {
                    // Resource "b" scopes the token to this single blob. The expiry is absolute:
                    // an expiration of 15 minutes gives a URL that stops working 15 minutes after
                    // this call.
                    var sasBuilder = new global::Azure.Storage.Sas.BlobSasBuilder
                    {
                        BlobContainerName = _containerClient.Name,
                        BlobName = key,
                        Resource = "b",
                        ExpiresOn = DateTimeOffset.UtcNow.Add(expiration)
                    };

                    // Only read access is granted, so the URL allows downloading but not writing
                    // or deleting.
                    sasBuilder.SetPermissions(global::Azure.Storage.Sas.BlobSasPermissions.Read);

                    var sasUri = blobClient.GenerateSasUri(sasBuilder);
                    _logger?.LogDebug("Generated pre-signed URL for Azure Blob: {Key}", key);
                    return sasUri.ToString();
                }

                _logger?.LogWarning("Cannot generate SAS URI for blob client");
                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to generate pre-signed URL for Azure Blob: {Key}", key);
                throw;
            }
        });
    }
}
