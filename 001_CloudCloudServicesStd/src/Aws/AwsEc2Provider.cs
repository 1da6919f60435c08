/*
 * Manages EC2 instances in one region through the async SDK client. It can launch a single
 * instance with optional tags, terminate an instance, read one instance's state, and list all
 * instances as flat string dictionaries. Every method logs a failure and rethrows it to the
 * caller. LaunchInstanceAsync relies on TerminateInstanceAsync to remove an instance whose tagging
 * failed, so a failed launch does not leave an untagged instance running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Aws;

public class AwsEc2Provider : IInstanceProvider
{
    /// <summary>
    /// Built once in the constructor, shared by every call and released by Dispose.
    /// </summary>
    private readonly AmazonEC2Client _client;
    private readonly string _zone;
    private readonly ILogger? _logger;

    /// <summary>
    /// zone goes to RegionEndpoint.GetBySystemName, so it must be a region system name such as
    /// "us-west-2". A null zone throws before the client is built.
    /// </summary>
    public AwsEc2Provider(string zone, AWSCredentials credentials, ILogger? logger = null)
    {
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
        _logger = logger;
        var config = new AmazonEC2Config
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(_zone)
        };
        _client = new AmazonEC2Client(credentials, config);
    }

    /// <summary>
    /// MinCount and MaxCount of 1 ask for exactly one instance, so First() takes the only instance
    /// in the reservation. instanceType is looked up by its API name, such as "t3.micro". Null or
    /// empty tags skip the tagging step.
    /// </summary>
    public async Task<string> LaunchInstanceAsync(string imageId, string instanceType, Dictionary<string, string>? tags = null)
    {
        try
        {
            var request = new RunInstancesRequest
            {
                ImageId = imageId,
                InstanceType = InstanceType.FindValue(instanceType),
                MinCount = 1,
                MaxCount = 1
            };
            var response = await _client.RunInstancesAsync(request);
            var instanceId = response.Reservation.Instances.First().InstanceId;

            // Tags go on in a second call. If tagging fails the instance is terminated, since its ID
            // never reaches the caller, and the exception rises to the caller.
            if (tags?.Any() == true)
            {
                var tagRequest = new CreateTagsRequest
                {
                    Resources = new List<string> { instanceId },
                    Tags = tags.Select(kvp => new Tag { Key = kvp.Key, Value = kvp.Value }).ToList()
                };
                try
                {
                    await _client.CreateTagsAsync(tagRequest);
                }
                catch
                {
                    // If termination itself throws, that exception replaces the tagging error and
                    // reaches the outer catch instead.
                    await TerminateInstanceAsync(instanceId);
                    throw;
                }
            }

            _logger?.LogDebug("Launched EC2 instance: {InstanceId}", instanceId);
            return instanceId;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to launch EC2 instance with image {ImageId}", imageId);
            throw;
        }
    }

    public async Task TerminateInstanceAsync(string instanceId)
    {
        try
        {
            var request = new TerminateInstancesRequest { InstanceIds = new List<string> { instanceId } };
            await _client.TerminateInstancesAsync(request);
            _logger?.LogDebug("Terminated EC2 instance: {InstanceId}", instanceId);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to terminate EC2 instance: {InstanceId}", instanceId);
            throw;
        }
    }

    /// <summary>
    /// Returns the state name of the first instance in the response, such as "pending", "running"
    /// or "stopped". An empty response throws InvalidOperationException, which the catch logs and
    /// rethrows the same way as SDK errors.
    /// </summary>
    public async Task<string> GetInstanceStatusAsync(string instanceId)
    {
        try
        {
            var request = new DescribeInstancesRequest { InstanceIds = new List<string> { instanceId } };
            var response = await _client.DescribeInstancesAsync(request);
            var instance = response.Reservations.SelectMany(r => r.Instances).FirstOrDefault();
            return instance != null ? instance.State.Name.Value : throw new InvalidOperationException($"Instance {instanceId} not found");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get status for EC2 instance: {InstanceId}", instanceId);
            throw;
        }
    }

    public async Task<IEnumerable<Dictionary<string, string>>> ListInstancesAsync()
    {
        try
        {
            // An unfiltered describe call covers every instance the credentials can see in the
            // region, and each instance of each reservation becomes one dictionary.
            var request = new DescribeInstancesRequest();
            var response = await _client.DescribeInstancesAsync(request);
            var result = new List<Dictionary<string, string>>();

            foreach (var reservation in response.Reservations)
            {
                foreach (var instance in reservation.Instances)
                {
                    // LaunchTime is converted to this machine's local time zone and formatted as
                    // yyyy-MM-dd HH:mm:ss, or "N/A" when the launch time is absent.
                    var dict = new Dictionary<string, string>
                    {
                        ["InstanceId"] = instance.InstanceId,
                        ["InstanceType"] = instance.InstanceType.Value,
                        ["State"] = instance.State.Name.Value,
                        ["LaunchTime"] = instance.LaunchTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A",
                        ["ImageId"] = instance.ImageId
                    };
                    // The IP keys are present only when the address is non-empty, so readers must
                    // check for the key instead of expecting an empty value.
                    if (!string.IsNullOrEmpty(instance.PublicIpAddress))
                        dict["PublicIpAddress"] = instance.PublicIpAddress;
                    if (!string.IsNullOrEmpty(instance.PrivateIpAddress))
                        dict["PrivateIpAddress"] = instance.PrivateIpAddress;
                    result.Add(dict);
                }
            }

            _logger?.LogDebug("Listed {Count} EC2 instances", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list EC2 instances");
            throw;
        }
    }

    /// <summary>
    /// Releases the client created in the constructor.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
    }
}
