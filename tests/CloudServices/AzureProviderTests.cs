/*
 * Tests the Azure providers against Azurite through the development storage connection string.
 * Each test gives its container, queue or table a fresh name from UniqueName, so runs never see
 * each other's data. The tests cover blob upload, listing, download, signed URLs and delete;
 * versioned queue messages; table create, merge, project queries and token-guarded writes;
 * recording and reporting singularity operations; and token generation, validation, revocation and
 * cleanup. The token test reads the provider's log through ListLogger.
 */
using System.Text;
using Azure;
using Azure.Storage.Queues;
using Cloud.CloudServices.Std;
using Cloud.CloudServices.Std.Azure;
using Microsoft.Extensions.Logging;

namespace LorriRa.Tests.CloudServices;

/// <summary>
/// Runs against Azurite, which scripts/test.sh starts on its default ports.
/// </summary>
public class AzureProviderTests
{
    /// <summary>
    /// Azurite's shortcut connection string, which points at its default local ports.
    /// </summary>
    private const string ConnectionString = "UseDevelopmentStorage=true";

    /// <summary>
    /// Adds the first 12 of 32 lowercase hex digits. For example, "blobs" gives a 17-character name
    /// made only of lowercase letters and digits.
    /// </summary>
    private static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task Blob_UploadsDownloadsListsSignsAndDeletes()
    {
        IStorageProvider storage = new AzureBlobProvider(UniqueName("blobs"), ConnectionString);
        await storage.UploadFileAsync("img/a.png", new MemoryStream(Encoding.UTF8.GetBytes("png!")), "image/png");
        // Uploaded with no content type.
        await storage.UploadFileAsync("image.png", new MemoryStream(Encoding.UTF8.GetBytes("x")));

        Assert.True(await storage.FileExistsAsync("img/a.png"));
        Assert.Equal(new[] { "img/a.png" }, await storage.ListFilesAsync("img/"));
        // The prefix "im" is matched as plain text, not as a folder, so it finds both "image.png"
        // and "img/a.png".
        Assert.Equal(new[] { "image.png", "img/a.png" }, (await storage.ListFilesAsync("im")).OrderBy(f => f));

        // DownloadFileAsync belongs to the concrete class, so the test casts.
        using (var reader = new StreamReader((await ((AzureBlobProvider)storage).DownloadFileAsync("img/a.png"))!))
            Assert.Equal("png!", await reader.ReadToEndAsync());
        // A missing blob gives null rather than an exception.
        Assert.Null(await ((AzureBlobProvider)storage).DownloadFileAsync("missing"));

        var url = await storage.GetPreSignedUrlAsync("img/a.png", TimeSpan.FromMinutes(5));
        Assert.Contains("sig=", url);
        using (var http = new HttpClient())
        {
            var response = await http.GetAsync(url);
            // The signed URL alone, with no credentials, fetches the bytes and the content type
            // given at upload.
            Assert.Equal("png!", await response.Content.ReadAsStringAsync());
            Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        }

        await storage.DeleteFileAsync("img/a.png");
        // A second delete of a blob that is gone must not throw.
        await storage.DeleteFileAsync("img/a.png");
        Assert.False(await storage.FileExistsAsync("img/a.png"));
    }

    [Fact]
    public async Task Queue_SendsWithVersionReceivesCountsAndDeletes()
    {
        var name = UniqueName("queue");
        IQueueProvider queue = new AzureQueueProvider(name, ConnectionString, "v2");
        // Reads and writes the same queue directly, bypassing the provider.
        var raw = new QueueClient(ConnectionString, name);

        await queue.SendMessageAsync("hello|world");
        Assert.Equal(1, await queue.GetMessageCountAsync());
        var peeked = (await raw.PeekMessagesAsync()).Value.Single();
        // The stored text is base64 of the version, a '|' and the message, so "hello|world" is
        // stored as base64 of "v2|hello|world".
        Assert.Equal("v2|hello|world", Encoding.UTF8.GetString(Convert.FromBase64String(peeked.MessageText)));

        // Takes only a message id from a peek; no pop receipt is passed.
        await queue.DeleteMessageAsync(peeked.MessageId);
        Assert.Equal(0, await queue.GetMessageCountAsync());

        await queue.SendMessageAsync("second");
        // Written directly, with neither the version prefix nor base64, yet the provider still
        // returns it as "plain text".
        await raw.SendMessageAsync("plain text");
        // Deleting a message behind others deletes that one and leaves the others visible.
        await queue.SendMessageAsync("third");
        // 32 is the most messages one peek returns. The last one peeked is the "third" just sent.
        var third = (await raw.PeekMessagesAsync(32)).Value.Last();
        await queue.DeleteMessageAsync(third.MessageId);
        // "second" comes back without its "v2|" prefix. The list is sorted because receive order
        // is not fixed.
        Assert.Equal(new[] { "plain text", "second" }, (await queue.ReceiveMessagesAsync()).OrderBy(m => m));
        // An unknown id must not throw.
        await queue.DeleteMessageAsync("not-an-id");
        // Receiving does not delete, so the two received messages still count.
        Assert.Equal(2, await queue.GetMessageCountAsync());
    }

    [Fact]
    public void Table_CreatesGetsMergesAndDeletesEntities()
    {
        IDataBaseProvider table = new AzureTableProvider(UniqueName("table"), ConnectionString);
        table.CreateEntity("e1", new Dictionary<string, string> { ["project"] = "p1", ["name"] = "first", ["count"] = "5" });
        table.CreateEntity("e2", new Dictionary<string, string> { ["project"] = "p1", ["name"] = "second" });
        // Stored with no project and found again under the default project argument below.
        table.CreateEntity("e3", new Dictionary<string, string> { ["name"] = "default" });
        // The same id in the same project throws RequestFailedException.
        Assert.Throws<RequestFailedException>(() => table.CreateEntity("e1", new Dictionary<string, string> { ["project"] = "p1" }));

        // The result holds the stored properties plus "ID" set to the entity id.
        Assert.Equal(new Dictionary<string, string> { ["project"] = "p1", ["name"] = "first", ["count"] = "5", ["ID"] = "e1" }, table.GetEntity("e1", "p1"));
        Assert.Equal(new Dictionary<string, string> { ["name"] = "default", ["ID"] = "e3" }, table.GetEntity("e3"));
        Assert.Null(table.GetEntity("never"));
        // The same id under another project is not found, so the project is part of the lookup.
        Assert.Null(table.GetEntity("e1", "p2"));

        // The "ID" entry is ignored. The merge keeps project and count and changes only name.
        table.updateEntity("p1", "e1", new Dictionary<string, string> { ["name"] = "renamed", ["ID"] = "ignored" });
        var renamed = new Dictionary<string, string> { ["project"] = "p1", ["name"] = "renamed", ["count"] = "5", ["ID"] = "e1" };
        Assert.Equal(renamed, table.GetEntity("e1", "p1"));

        // An empty property list still returns whole entities.
        Assert.Equal(new IDictionary<string, string>[] { renamed, new Dictionary<string, string> { ["project"] = "p1", ["name"] = "second", ["ID"] = "e2" } },
            table.GetProjectEntities("p1", Array.Empty<string>()).OrderBy(e => e["ID"]));

        table.DeleteEntity("p1", "e2");
        table.DeleteEntity("p1", "e2");
        Assert.Null(table.GetEntity("e2", "p1"));
    }

    [Fact]
    public void Table_AtomicSetAndAdd()
    {
        IDataBaseProvider table = new AzureTableProvider(UniqueName("table"), ConnectionString);
        table.CreateEntity("e1", new Dictionary<string, string> { ["project"] = "p1", ["count"] = "5", ["word"] = "abc" });

        // An empty token is accepted for the first write.
        var set = table.SetAtomicProperty("p1", "e1", "state", "busy", "");
        Assert.True(set.Result);
        Assert.Equal("busy", table.GetEntity("e1", "p1")!["state"]);

        // The returned token guards the next write; a stale or unknown one is refused.
        var next = table.SetAtomicProperty("p1", "e1", "state", "done", set.Token);
        Assert.True(next.Result);
        Assert.False(table.SetAtomicProperty("p1", "e1", "state", "lost", set.Token).Result);
        Assert.False(table.SetAtomicProperty("p1", "e1", "state", "lost", "caller-token").Result);
        // The two refused writes left the value as "done".
        Assert.Equal("done", table.GetEntity("e1", "p1")!["state"]);

        // As in the AWS test, a missing entity gives false and the caller's token unchanged.
        var missing = table.SetAtomicProperty("p1", "nope", "state", "busy", "caller-token");
        Assert.False(missing.Result);
        Assert.Equal("caller-token", missing.Token);

        // "5" + 2 = 7.0, then 7.0 + 0.5 = 7.5.
        Assert.Equal(7.0, table.AddValueAtomically("p1", "e1", "count", 2));
        Assert.Equal(7.5, table.AddValueAtomically("p1", "e1", "count", 0.5));
        // The non-numeric "abc" counts as 0, giving 1.0. The AWS provider gives null in this case.
        Assert.Equal(1.0, table.AddValueAtomically("p1", "e1", "word", 1));
        // A property that does not exist yet starts at 0.
        Assert.Equal(3.0, table.AddValueAtomically("p1", "e1", "fresh", 3));
        Assert.Null(table.AddValueAtomically("p1", "nope", "count", 1));
    }

    [Fact]
    public async Task Singularity_RecordsOperationsAndReportsThem()
    {
        ISingularityProvider singularity = new AzureSingularityProvider(UniqueName("sing"), ConnectionString, "meta-1");
        Assert.True(await singularity.ExecuteSingularityAsync("build", new Dictionary<string, object> { ["depth"] = 3 }));
        Assert.True(await singularity.ExecuteSingularityAsync("build", new Dictionary<string, object> { ["depth"] = 4 }));
        // An operation name containing '/' is refused with false rather than an exception.
        Assert.False(await singularity.ExecuteSingularityAsync("bad/key", new Dictionary<string, object>()));

        var status = await singularity.GetSingularityStatusAsync();
        Assert.Equal("meta-1", status["metadata"]);
        // Two runs of "build" count as one operation, and the later parameters, depth 4, are kept.
        Assert.Equal(1, status["operationCount"]);
        var operation = Assert.Single((List<Dictionary<string, object>>)status["recentOperations"]);
        Assert.Equal("build", operation["operation"]);
        // The int parameter comes back as a long.
        Assert.Equal(4L, ((Dictionary<string, object>)operation["parameters"])["depth"]);
    }

    [Fact]
    public async Task Token_GeneratesValidatesRevokesAndCleansUp()
    {
        var logger = new ListLogger();
        var tokens = new AzureTokenProvider(ConnectionString, UniqueName("tokens"), 15, logger);
        ITokenProvider provider = tokens;

        var token = await provider.GenerateTokenAsync("doc.txt", TimeSpan.FromMinutes(10));
        // The token is a query string that starts with "?" and carries a signature.
        Assert.StartsWith("?", token);
        Assert.Contains("sig=", token);
        Assert.True(await provider.ValidateTokenAsync(token));
        // Validation needs the exact string, so the token without its "?" fails.
        Assert.False(await provider.ValidateTokenAsync(token.TrimStart('?')));

        await provider.RevokeTokenAsync(token);
        Assert.False(await provider.ValidateTokenAsync(token));

        // A negative lifetime gives a token that has already expired.
        var expired = await provider.GenerateTokenAsync("old.txt", TimeSpan.FromSeconds(-1));
        Assert.False(await provider.ValidateTokenAsync(expired));

        tokens.CleanupExpiredTokens();
        // Exactly one token is cleaned up, the one generated with a negative lifetime.
        Assert.Contains("Cleaned up 1 expired tokens", logger.Messages);
        await provider.RevokeTokenAsync(expired);
        // Revoking the expired token after cleanup logs it as non-existent, so cleanup removed it
        // from the store.
        Assert.Contains("Attempted to revoke non-existent token", logger.Messages);
    }

    /// <summary>
    /// Keeps the formatted text of every entry. IsEnabled is always true, so every level is kept,
    /// and BeginScope returns null.
    /// </summary>
    private class ListLogger : ILogger
    {
        public List<string> Messages { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// The formatter renders the provider's message template with its arguments. The tests
        /// compare that text exactly, for example "Cleaned up 1 expired tokens".
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Messages.Add(formatter(state, exception));
    }
}
