namespace Cloud.CloudServices.Std;

/// <summary>
/// Issues access tokens for a resource and tracks whether they are still valid.
/// </summary>
public interface ITokenProvider
{
    Task<string> GenerateTokenAsync(string resource, TimeSpan expiration);
    Task<bool> ValidateTokenAsync(string token);
    Task RevokeTokenAsync(string token);
}
