namespace Cloud.CloudServices.Std;

/// <summary>
/// Keyed file storage, as served by a blob container or a local folder.
/// </summary>
public interface IStorageProvider
{
    Task UploadFileAsync(string key, Stream fileStream, string? contentType = null);
    Task DeleteFileAsync(string key);
    Task<bool> FileExistsAsync(string key);
    Task<IEnumerable<string>> ListFilesAsync(string? prefix = null);
    Task<string> GetPreSignedUrlAsync(string key, TimeSpan expiration);
}
