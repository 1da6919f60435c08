namespace Cloud.CloudServices.Std;

/// <summary>
/// Records named operations and reports on those recorded.
/// </summary>
public interface ISingularityProvider
{
    Task<bool> ExecuteSingularityAsync(string operation, Dictionary<string, object> parameters);
    Task<Dictionary<string, object>> GetSingularityStatusAsync();
}
