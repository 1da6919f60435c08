/*
 * Implements the storage interface on the local disk, keeping every object as a flat file directly
 * under one root folder. Each key passes through GetFilePath, which replaces invalid file-name and
 * path characters with '_', so keys with separators become single file names. An optional content
 * type is kept beside the data in a ".meta" file, which deletion also removes and listing hides.
 * Methods run synchronously and wrap their outcome in a completed task. Pre-signed URLs are not
 * supported, and the key itself is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cloud.CloudServices.Std.Common;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.FileProviders;

public class FileStorageProvider : IStorageProvider
{
    private readonly string _storageFolderPath;
    private readonly ILogger _logger;

    public FileStorageProvider(string storageFolderPath, ILogger? logger = null)
    {
        _storageFolderPath = storageFolderPath ?? throw new ArgumentNullException(nameof(storageFolderPath));
        _logger = logger;

        if (!Directory.Exists(_storageFolderPath))
        {
            // The root is created up front so that later writes and listings have a folder to work
            // in.
            Directory.CreateDirectory(_storageFolderPath);
        }
    }

    public Task UploadFileAsync(string key, Stream fileStream, string? contentType = null)
    {
        try
        {
            var filePath = GetFilePath(key);
            var directory = Path.GetDirectoryName(filePath);
            
            // Because sanitized keys have no separators, this directory is normally the root
            // folder itself. This step only recreates it if it was removed.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // With a null stream no data file is written, but a given content type is still saved
            // to the .meta file.
            if (fileStream != null)
            {
                // File.Create truncates an existing file, so uploading to an existing key replaces
                // its content.
                using var output = File.Create(filePath);
                fileStream.CopyTo(output);
            }

            // Store content type in a separate file if provided
            if (!string.IsNullOrEmpty(contentType))
            {
                var metaFilePath = filePath + ".meta";
                File.WriteAllText(metaFilePath, contentType);
            }

            _logger?.LogDebug($"File uploaded: {key}");
            // Failures are logged and handed to the caller as a faulted task.
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to upload file {key}: {ex.Message}");
            return Task.FromException(ex);
        }
    }

    public Task DeleteFileAsync(string key)
    {
        try
        {
            var filePath = GetFilePath(key);
            // The .meta file is removed only when the data file exists. Deleting an absent key
            // does nothing and still completes successfully.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                
                // Also delete metadata file if it exists
                var metaFilePath = filePath + ".meta";
                if (File.Exists(metaFilePath))
                {
                    File.Delete(metaFilePath);
                }

                _logger?.LogDebug($"File deleted: {key}");
            }
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to delete file {key}: {ex.Message}");
            return Task.FromException(ex);
        }
    }

    public Task<bool> FileExistsAsync(string key)
    {
        // There is no try/catch here, so a failure in GetFilePath, such as a null key, throws
        // straight from the call instead of returning a faulted task.
        var filePath = GetFilePath(key);
        return Task.FromResult(File.Exists(filePath));
    }

    public Task<IEnumerable<string>> ListFilesAsync(string? prefix = null)
    {
        try
        {
            // The prefix is a plain name prefix, sanitized as keys are, so "img" matches
            // "img/a.png" (stored as "img_a.png") and "im" also matches "image.png".
            var namePrefix = string.IsNullOrEmpty(prefix) ? string.Empty : Path.GetFileName(GetFilePath(prefix));

            // Any file whose name ends in ".meta" is hidden, including a user file stored under
            // such a key. The result is a lazy sequence filtered with ordinal, case-sensitive
            // matching.
            var files = Directory.GetFiles(_storageFolderPath, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta")) // Exclude metadata files
                .Select(f => Path.GetRelativePath(_storageFolderPath, f))
                .Select(f => f.Replace(Path.DirectorySeparatorChar, '/')) // Normalize path separators
                .Where(f => f.StartsWith(namePrefix, StringComparison.Ordinal));

            return Task.FromResult(files);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to list files with prefix {prefix}: {ex.Message}");
            // Errors raised before the sequence is returned give an empty list instead of a fault.
            return Task.FromResult<IEnumerable<string>>(new List<string>());
        }
    }

    public Task<long> GetSizeAsync(string key)
    {
        try
        {
            var filePath = GetFilePath(key);
            if (!File.Exists(filePath))
            {
                // A missing file reports a size of 0, the same as an empty file or a failed
                // lookup.
                return Task.FromResult(0L);
            }

            var fileInfo = new FileInfo(filePath);
            return Task.FromResult(fileInfo.Length);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to get size for file {key}: {ex.Message}");
            return Task.FromResult(0L);
        }
    }

    public Task<string> GetPreSignedUrlAsync(string key, TimeSpan expiration)
    {
        // For file storage, we'll just return the key as there's no concept of pre-signed URLs
        _logger?.LogWarning($"Pre-signed URLs not supported for file storage, returning key: {key}");
        // Callers get the bare key back, not a URL, and the expiration is ignored.
        return Task.FromResult(key);
    }

    /// <summary>
    /// Each character that is invalid in a file name or path acts as a split point and is replaced
    /// by '_', so "a/b.txt" maps to "a_b.txt" under the root. Both '/' and '\' are invalid in file
    /// names on Windows, but only '/' is on Unix-like systems.
    /// </summary>
    private string GetFilePath(string key)
    {
        // Sanitize the key to prevent directory traversal attacks
        var sanitizedKey = string.Join("_", key.Split(Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).ToArray()));
        return Path.Combine(_storageFolderPath, sanitizedKey);
    }
}
