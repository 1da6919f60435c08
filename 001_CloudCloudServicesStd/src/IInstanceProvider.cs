/*
 * Declares asynchronous launch, termination, status lookup and listing of compute instances, each
 * named by the string id that LaunchInstanceAsync returns.
 */
namespace Cloud.CloudServices.Std;

/// <summary>
/// Launches and manages compute instances.
/// </summary>
public interface IInstanceProvider
{
    Task<string> LaunchInstanceAsync(string imageId, string instanceType, Dictionary<string, string>? tags = null);
    Task TerminateInstanceAsync(string instanceId);
    Task<string> GetInstanceStatusAsync(string instanceId);
    Task<IEnumerable<Dictionary<string, string>>> ListInstancesAsync();
}
