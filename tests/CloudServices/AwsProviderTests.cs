/*
 * Tests AwsDynamoProvider and AwsEc2Provider against the AWS-compatible endpoint named in
 * AWS_ENDPOINT_URL, using fixed test credentials in us-east-1. Each Dynamo test builds its own
 * table under a fresh name, so the tests share no rows. The Dynamo tests cover create, read, merge
 * update, project queries, double delete, guarded set and atomic add. The EC2 test covers launch,
 * status, listing, termination, an unknown id and a launch that fails on too many tags.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Cloud.CloudServices.Std;
using Cloud.CloudServices.Std.Aws;

namespace LorriRa.Tests.CloudServices;

/// <summary>
/// Runs against moto's server, which scripts/test.sh starts and names in AWS_ENDPOINT_URL.
/// </summary>
public class AwsProviderTests
{
    private const string Region = "us-east-1";
    private static readonly string MotoUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") ?? "http://127.0.0.1:5000";
    private static readonly AWSCredentials Credentials = new BasicAWSCredentials("test", "test");

    /// <summary>
    /// Blocks until the table exists. The table has ID as its hash key and a project-index on
    /// project, the layout these tests give the provider. The provider is then pointed at the same
    /// endpoint.
    /// </summary>
    private static AwsDynamoProvider CreateDynamoTable()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call makes a table name no
        // other test uses.
        var tableName = "entities-" + Guid.NewGuid().ToString("N");
        using var client = new AmazonDynamoDBClient(Credentials, new AmazonDynamoDBConfig { ServiceURL = MotoUrl, AuthenticationRegion = Region });
        client.CreateTableAsync(new CreateTableRequest
        {
            TableName = tableName,
            BillingMode = BillingMode.PAY_PER_REQUEST,
            AttributeDefinitions = new List<AttributeDefinition>
            {
                new() { AttributeName = "ID", AttributeType = ScalarAttributeType.S },
                new() { AttributeName = "project", AttributeType = ScalarAttributeType.S }
            },
            KeySchema = new List<KeySchemaElement> { new() { AttributeName = "ID", KeyType = KeyType.HASH } },
            GlobalSecondaryIndexes = new List<GlobalSecondaryIndex>
            {
                new()
                {
                    IndexName = "project-index",
                    KeySchema = new List<KeySchemaElement> { new() { AttributeName = "project", KeyType = KeyType.HASH } },
                    Projection = new Projection { ProjectionType = ProjectionType.ALL }
                }
            }
        }).GetAwaiter().GetResult();
        return new AwsDynamoProvider(Region, tableName, Credentials, MotoUrl);
    }

    [Fact]
    public void Dynamo_CreatesGetsUpdatesQueriesAndDeletes()
    {
        IDataBaseProvider db = CreateDynamoTable();
        // The dictionary's own "ID" entry loses to the id argument, as the check for "e1" below
        // shows.
        db.CreateEntity("e1", new Dictionary<string, string> { ["project"] = "p1", ["name"] = "first", ["ID"] = "ignored" });
        db.CreateEntity("e2", new Dictionary<string, string> { ["project"] = "p1", ["name"] = "second" });
        db.CreateEntity("e3", new Dictionary<string, string> { ["project"] = "p2", ["name"] = "third" });

        var entity = db.GetEntity("e1")!;
        Assert.Equal("first", entity["name"]);
        Assert.Equal("e1", entity["ID"]);

        // Merges rather than replaces: name changes, status is added and project stays p1.
        db.updateEntity("p1", "e1", new Dictionary<string, string> { ["name"] = "renamed", ["status"] = "new" });
        entity = db.GetEntity("e1")!;
        Assert.Equal("renamed", entity["name"]);
        Assert.Equal("new", entity["status"]);
        Assert.Equal("p1", entity["project"]);

        // An empty property list still returns the ID of each entity. The result is sorted because
        // query order is not fixed.
        Assert.Equal(new[] { "e1", "e2" }, db.GetProjectEntities("p1", Array.Empty<string>()).Select(e => e["ID"]).OrderBy(i => i));

        db.DeleteEntity("p1", "e2");
        // Deleting an entity that is already gone must not throw.
        db.DeleteEntity("p1", "e2");
        Assert.Null(db.GetEntity("e2"));
    }

    [Fact]
    public void Dynamo_AtomicSetAndAdd()
    {
        IDataBaseProvider db = CreateDynamoTable();
        db.CreateEntity("e1", new Dictionary<string, string> { ["project"] = "p1", ["state"] = "idle" });

        // Succeeds on an existing entity and hands back a token that differs from the one passed
        // in.
        var set = db.SetAtomicProperty("p1", "e1", "state", "busy", "caller-token");
        Assert.True(set.Result);
        Assert.NotEqual("caller-token", set.Token);
        Assert.Equal("busy", db.GetEntity("e1")!["state"]);

        // On a missing entity the result is false, the caller's token comes back unchanged, and no
        // entity is created.
        var missing = db.SetAtomicProperty("p1", "nope", "state", "busy", "caller-token");
        Assert.False(missing.Result);
        Assert.Equal("caller-token", missing.Token);
        Assert.Null(db.GetEntity("nope"));

        // An absent property counts as 0, so 0 + 1.5 = 1.5, then 1.5 + 2.5 = 4.0. The sum is
        // stored as a string that parses back to 4.0.
        Assert.Equal(1.5, db.AddValueAtomically("p1", "e1", "count", 1.5));
        Assert.Equal(4.0, db.AddValueAtomically("p1", "e1", "count", 2.5));
        Assert.Equal(4.0, double.Parse(db.GetEntity("e1")!["count"]));
        // Here adding to the non-numeric value "busy" gives null rather than a number.
        Assert.Null(db.AddValueAtomically("p1", "e1", "state", 1));
    }

    [Fact]
    public async Task Ec2_LaunchesListsReportsAndTerminates()
    {
        // Set for the whole process before the provider is built, because its constructor takes
        // only a region and credentials.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_EC2", MotoUrl);
        IInstanceProvider ec2 = new AwsEc2Provider(Region, Credentials);

        var id = await ec2.LaunchInstanceAsync("ami-12345678", "t2.micro", new Dictionary<string, string> { ["Name"] = "worker" });
        Assert.StartsWith("i-", id);
        // Right after launch the instance may still be pending.
        Assert.Contains(await ec2.GetInstanceStatusAsync(id), new[] { "pending", "running" });

        var listed = (await ec2.ListInstancesAsync()).Single(i => i["InstanceId"] == id);
        Assert.Equal("t2.micro", listed["InstanceType"]);
        Assert.Equal("ami-12345678", listed["ImageId"]);

        await ec2.TerminateInstanceAsync(id);
        Assert.Contains(await ec2.GetInstanceStatusAsync(id), new[] { "shutting-down", "terminated" });
        // An unknown instance id throws instead of returning a status.
        await Assert.ThrowsAnyAsync<Exception>(() => ec2.GetInstanceStatusAsync("i-0000000000000000"));

        // More than 50 tags fail after the launch; the launched instance does not stay running.
        var tooMany = Enumerable.Range(0, 51).ToDictionary(i => "tag" + i, i => "v");
        await Assert.ThrowsAnyAsync<Exception>(() => ec2.LaunchInstanceAsync("ami-12345678", "t2.micro", tooMany));
        // Checks every listed instance, including the one terminated above.
        Assert.DoesNotContain(await ec2.ListInstancesAsync(), i => i["State"] is "pending" or "running");
    }
}
