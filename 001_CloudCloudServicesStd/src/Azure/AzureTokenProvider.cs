/*
 * Issues read-and-write SAS query strings for single blobs in one container and records each one
 * so later calls can check or revoke it. GenerateTokenAsync builds the SAS and stores its expiry.
 * ValidateTokenAsync and RevokeTokenAsync look up that record by the exact token string, and
 * CleanupExpiredTokens drops records past their expiry. The async methods run their synchronous
 * work on the thread pool through Task.Run.
 */
using System.Collections.Concurrent;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Azure;

/// <summary>
/// Issues blob SAS tokens and tracks them in an in-process concurrent dictionary. Validation and
/// revocation see only tokens issued by this instance, and all of them are lost when the process
/// ends.
/// </summary>
public class AzureTokenProvider : ITokenProvider
{
    private readonly BlobContainerClient _containerClient;
    private readonly int _expirationMinutes;
    private readonly ILogger? _logger;
    /// <summary>
    /// Keyed by the exact query string handed to callers, including its leading question mark.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenInfo> _tokenStore;

    public AzureTokenProvider(string connectionString, string containerName, int expirationMinutes, ILogger? logger = null)
    {
        _expirationMinutes = expirationMinutes;
        _logger = logger;
        _tokenStore = new ConcurrentDictionary<string, TokenInfo>();
        
        // Creating the container is a blocking service call made during construction.
        _containerClient = new BlobContainerClient(connectionString, containerName);
        
        // Create container if it doesn't exist
        _containerClient.CreateIfNotExists();
    }

    public async Task<string> GenerateTokenAsync(string resource, TimeSpan expiration)
    {
        return await Task.Run(() =>
        {
            try
            {
                var blobClient = _containerClient.GetBlobClient(resource);
                
                // CanGenerateSasUri is true only when the client was built with a shared key
                // credential, such as a connection string that carries the account key. Otherwise
                // this method throws.
                if (blobClient.CanGenerateSasUri)
                {
                    var sasBuilder = new BlobSasBuilder
                    {
                        BlobContainerName = _containerClient.Name,
                        BlobName = resource,
                        Resource = "b",
                        ExpiresOn = DateTimeOffset.UtcNow.Add(expiration)
                    };
                    
                    sasBuilder.SetPermissions(BlobSasPermissions.Read | BlobSasPermissions.Write);
                    
                    var sasUri = blobClient.GenerateSasUri(sasBuilder);
                    // Uri.Query keeps the leading '?', so callers must pass the token back in that
                    // exact form to validate or revoke it.
                    var token = sasUri.Query; // Extract just the SAS token part
                    
                    // Store token for validation and management
                    _tokenStore[token] = new TokenInfo
                    {
                        ExpiresAt = DateTime.UtcNow.Add(expiration),
                        Resource = resource,
                        IsRevoked = false
                    };
                    
                    _logger?.LogDebug("Generated Azure token for resource: {Resource}", resource);
                    
                    return token;
                }
                else
                {
                    throw new InvalidOperationException("Cannot generate SAS URI for the blob client");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to generate Azure token for resource: {Resource}", resource);
                throw;
            }
        });
    }

    public async Task<bool> ValidateTokenAsync(string token)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (_tokenStore.TryGetValue(token, out var tokenInfo))
                {
                    // The comparison is strict, so at exactly ExpiresAt the token is already
                    // invalid. ExpiresAt comes from a second clock read after the SAS was built,
                    // so it can trail the SAS expiry slightly.
                    var isValid = !tokenInfo.IsRevoked && DateTime.UtcNow < tokenInfo.ExpiresAt;
                    _logger?.LogDebug("Token validation result: {IsValid}", isValid);
                    return isValid;
                }
                
                _logger?.LogDebug("Token not found in store");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to validate Azure token");
                return false;
            }
        });
    }

    public async Task RevokeTokenAsync(string token)
    {
        await Task.Run(() =>
        {
            try
            {
                if (_tokenStore.TryGetValue(token, out var tokenInfo))
                {
                    // TokenInfo is a class, so setting the flag on the looked-up instance changes
                    // the stored record without replacing the entry.
                    tokenInfo.IsRevoked = true;
                    _logger?.LogDebug("Revoked Azure token");
                }
                else
                {
                    // An unknown token only logs a warning, and the call still completes normally.
                    _logger?.LogWarning("Attempted to revoke non-existent token");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to revoke Azure token");
                throw;
            }
        });
    }

    // Clean up expired tokens
    public void CleanupExpiredTokens()
    {
        // This test is strict, so a token whose ExpiresAt equals now is already invalid to
        // ValidateTokenAsync but stays stored until a later cleanup.
        var now = DateTime.UtcNow;
        // Keys are copied first, then removed. Revoked tokens stay in the store until they expire.
        var expiredTokens = _tokenStore
            .Where(kvp => kvp.Value.ExpiresAt < now)
            .Select(kvp => kvp.Key)
            .ToList();
            
        foreach (var expiredToken in expiredTokens)
        {
            _tokenStore.TryRemove(expiredToken, out _);
        }
        
        if (expiredTokens.Any())
        {
            _logger?.LogDebug("Cleaned up {Count} expired tokens", expiredTokens.Count);
        }
    }

    /// <summary>
    /// Mutable record shared by reference between the store and the methods that update it.
    /// </summary>
    private class TokenInfo
    {
        public DateTime ExpiresAt { get; set; }
        public string Resource { get; set; } = string.Empty;
        public bool IsRevoked { get; set; }
    }
}
