/*
 * Exercises the file-backed cloud providers (storage, queue, database and singularity) and the
 * folder helpers, each against its own subfolder of a temporary root. Every test builds a provider
 * on a fresh folder and drives it through its interface or concrete type. It then checks the
 * results both through the API and by reading the files left on disk. xUnit creates a new class
 * instance for each test, so every test gets its own root, and Dispose removes that root
 * afterwards.
 */
using System.Text;
using Cloud.CloudServices.Std;
using Cloud.CloudServices.Std.Common;
using Cloud.CloudServices.Std.FileProviders;
using Newtonsoft.Json.Linq;

namespace LorriRa.Tests.CloudServices;

public class FileProviderTests : IDisposable
{
    /// <summary>
    /// The GUID in the folder name keeps separate tests and concurrent runs from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lorrira-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        // The check is needed because a test may fail before anything is written; passing true
        // removes the whole tree.
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    /// <summary>
    /// Wraps text as a UTF-8 stream for upload, so "png!" measures 4 bytes below.
    /// </summary>
    private static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Storage_UploadsListsSizesAndDeletes()
    {
        IStorageProvider storage = new FileStorageProvider(Path.Combine(_root, "storage"));
        await storage.UploadFileAsync("img/a.png", Text("png!"), "image/png");
        await storage.UploadFileAsync("image.png", Text("x"));
        await storage.UploadFileAsync("other.txt", Text("other"));

        Assert.True(await storage.FileExistsAsync("img/a.png"));
        // A slash in the key becomes an underscore in the stored file name, and the content type
        // goes into a sidecar file with the same name plus .meta.
        Assert.Equal("image/png", File.ReadAllText(Path.Combine(_root, "storage", "img_a.png.meta")));
        // Listing returns the flattened names and leaves out the .meta sidecar; no order is
        // promised, hence the sort.
        Assert.Equal(new[] { "image.png", "img_a.png", "other.txt" }, (await storage.ListFilesAsync()).OrderBy(f => f));
        // The prefix is matched against the flattened name, so "img" finds img_a.png but not
        // image.png, while "im" below matches both.
        Assert.Equal(new[] { "img_a.png" }, await storage.ListFilesAsync("img"));
        Assert.Equal(new[] { "image.png", "img_a.png" }, (await storage.ListFilesAsync("im")).OrderBy(f => f));
        Assert.Empty(await storage.ListFilesAsync("zzz"));
        // GetSizeAsync exists only on the concrete type; an absent key reports 0 rather than
        // throwing.
        Assert.Equal(4L, await ((FileStorageProvider)storage).GetSizeAsync("img/a.png"));
        Assert.Equal(0L, await ((FileStorageProvider)storage).GetSizeAsync("missing"));
        // The pre-signed URL here is just the key itself, whatever the lifetime.
        Assert.Equal("img/a.png", await storage.GetPreSignedUrlAsync("img/a.png", TimeSpan.FromMinutes(5)));

        await storage.DeleteFileAsync("img/a.png");
        await storage.DeleteFileAsync("never-there");
        Assert.False(await storage.FileExistsAsync("img/a.png"));
        // Deleting a file also removes its content-type sidecar, and deleting a key that was never
        // stored does not throw.
        Assert.False(File.Exists(Path.Combine(_root, "storage", "img_a.png.meta")));

        // A failed write reaches the caller: here a folder stands where the file would go.
        Directory.CreateDirectory(Path.Combine(_root, "storage", "taken"));
        // .NET raises UnauthorizedAccessException when it is asked to open a directory path as a
        // file.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => storage.UploadFileAsync("taken", Text("data")));
    }

    [Fact]
    public async Task Queue_SendsCountsReceivesAndDeletesById()
    {
        var folder = Path.Combine(_root, "queue");
        // Each message is kept as a .msg file in this folder, and the file name without its
        // extension serves as the message id.
        IQueueProvider queue = new FileQueueProvider(folder);
        await queue.SendMessageAsync("first");
        await queue.SendMessageAsync("second");

        Assert.Equal(2, await queue.GetMessageCountAsync());
        // Receiving does not remove messages: both are still there for the next call, where a
        // limit of 1 returns just one.
        Assert.Equal(new[] { "first", "second" }, (await queue.ReceiveMessagesAsync()).OrderBy(m => m));
        Assert.Single(await queue.ReceiveMessagesAsync(1));

        // The id is recovered from disk by finding the file whose content is "first"; deleting an
        // unknown id is then ignored.
        var firstId = Directory.GetFiles(folder, "*.msg")
            .Single(f => File.ReadAllText(f) == "first");
        await queue.DeleteMessageAsync(Path.GetFileNameWithoutExtension(firstId));
        await queue.DeleteMessageAsync("unknown-id");
        Assert.Equal(new[] { "second" }, await queue.ReceiveMessagesAsync());
    }

    /// <summary>
    /// A plain type with a string and a number, for the typed database calls to store and read
    /// back.
    /// </summary>
    public class Record
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    [Fact]
    public async Task Database_TypedPutGetScanDelete()
    {
        var db = new FileDbProvider(Path.Combine(_root, "db"));
        // A table that was never written reads as null for a key and as empty for a scan.
        Assert.Null(await db.GetAsync<Record>("records", "a"));
        Assert.Empty(await db.ScanAsync<Record>("records"));

        Assert.True(await db.PutAsync("records", "a", new Record { Name = "alpha", Count = 1 }));
        Assert.True(await db.PutAsync("records", "b", new Record { Name = "beta", Count = 2 }));
        // A second put on key "a" overwrites the first record rather than adding another, as the
        // two-name scan shows.
        Assert.True(await db.PutAsync("records", "a", new Record { Name = "alpha", Count = 3 }));

        Assert.Equal(3, (await db.GetAsync<Record>("records", "a"))!.Count);
        Assert.Equal(new[] { "alpha", "beta" }, (await db.ScanAsync<Record>("records")).Select(r => r.Name).OrderBy(n => n));

        Assert.True(await db.DeleteAsync("records", "a"));
        // Deleting a key that is already gone still returns true.
        Assert.True(await db.DeleteAsync("records", "a"));
        Assert.Null(await db.GetAsync<Record>("records", "a"));
    }

    [Fact]
    public void Database_EntitiesCreateUpdateAddSetAndDelete()
    {
        var db = new FileDbProvider(Path.Combine(_root, "db"));
        // Returns a new id for each call; ProjectId is the field that GetProjectEntities filters
        // on later.
        var id = db.CreateEntity("entities", new Dictionary<string, string> { ["ProjectId"] = "p1", ["count"] = "5", ["state"] = "idle" });
        var other = db.CreateEntity("entities", new Dictionary<string, string> { ["ProjectId"] = "p2" });
        Assert.NotEqual(id, other);

        // The stored text is parsed as a number and the amount added: 5 + 2 gives 7, then + 0.5
        // gives 7.5.
        Assert.True(db.AddValueAtomically("entities", id, "count", 2));
        Assert.Equal(7.0, double.Parse(db.GetEntity("entities", id)!["count"]));
        Assert.True(db.AddValueAtomically("entities", id, "count", 0.5));
        Assert.Equal(7.5, double.Parse(db.GetEntity("entities", id)!["count"]));
        // A property that does not exist yet is accepted, and a non-numeric one such as "idle"
        // counts as 0, so adding 1 leaves 1.
        Assert.True(db.AddValueAtomically("entities", id, "fresh", 3));
        Assert.True(db.AddValueAtomically("entities", id, "state", 1));
        Assert.Equal(1.0, double.Parse(db.GetEntity("entities", id)!["state"]));
        Assert.False(db.AddValueAtomically("entities", "missing", "count", 1));

        // A compare-and-set: "busy" is written only because the expected "1.0" matches what the
        // add above left.
        Assert.True(db.SetAtomicProperty("entities", id, "state", "1.0", "busy"));
        // A stale expected value, an absent property or a missing entity all return false and
        // change nothing, so state stays "busy".
        Assert.False(db.SetAtomicProperty("entities", id, "state", "idle", "done"));
        Assert.False(db.SetAtomicProperty("entities", id, "absent", null!, "x"));
        Assert.False(db.SetAtomicProperty("entities", "missing", "state", "busy", "done"));
        Assert.Equal("busy", db.GetEntity("entities", id)!["state"]);

        // Entities are selected when their ProjectId is in the given list; a null list yields
        // nothing rather than throwing.
        Assert.Equal("busy", Assert.Single(db.GetProjectEntities("entities", new[] { "p1" }))["state"]);
        Assert.Equal(2, db.GetProjectEntities("entities", new[] { "p1", "p2" }).Count());
        Assert.Empty(db.GetProjectEntities("entities", null!));

        // The update replaces the whole dictionary: count and state disappear and only the new
        // ProjectId remains.
        Assert.True(db.updateEntity("entities", id, new Dictionary<string, string> { ["ProjectId"] = "p3" }));
        Assert.Equal(new Dictionary<string, string> { ["ProjectId"] = "p3" }, db.GetEntity("entities", id));
        Assert.False(db.UpdateEntity("entities", "missing", new Dictionary<string, string>()));

        // Delete returns true only when something was removed.
        Assert.True(db.DeleteEntity("entities", id));
        Assert.False(db.DeleteEntity("entities", id));
        Assert.Null(db.GetEntity("entities", id));
    }

    [Fact]
    public async Task Singularity_ProcessesExecutesAndReports()
    {
        // The second argument comes back as the meta value in execution results and status.
        var singularity = new FileSingularityProvider(Path.Combine(_root, "singularity"), "meta-1");
        var processed = JObject.Parse(await singularity.ProcessRequestAsync("payload"));
        var requestId = (string)processed["RequestId"]!;
        Assert.Equal("Processed", (string)processed["Status"]!);

        Assert.Equal("Processed", (string)JObject.Parse(await singularity.GetStatusAsync(requestId))["Status"]!);
        // An id that was never seen reports Pending rather than failing.
        Assert.Equal("Pending", (string)JObject.Parse(await singularity.GetStatusAsync("unknown"))["Status"]!);

        // Running under a caller-chosen id records a second request, so the listing and totals
        // below count two, both completed.
        var executed = await singularity.ExecuteSingularityAsync("run-1", new Dictionary<string, object> { ["depth"] = 3 });
        Assert.Equal("Completed", executed["Status"]);
        Assert.Equal("Executed with meta: meta-1", executed["Result"]);

        Assert.Equal(new[] { requestId, "run-1" }.OrderBy(r => r), (await singularity.ListRequestsAsync()).OrderBy(r => r));
        var status = await singularity.GetSingularityStatusAsync();
        Assert.Equal(2, status["TotalRequests"]);
        Assert.Equal(2, status["CompletedRequests"]);
        Assert.Equal(0, status["PendingRequests"]);
        Assert.Equal("meta-1", status["Meta"]);
    }

    [Fact]
    public void FolderHelpers_ClearMoveAndCopyKeepTheTree()
    {
        var src = Path.Combine(_root, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "top.txt"), "top");
        File.WriteAllText(Path.Combine(src, "sub", "x.txt"), "x");

        var copy = Path.Combine(_root, "copy");
        Directory.CreateDirectory(copy);
        File.WriteAllText(Path.Combine(copy, "top.txt"), "kept");
        // Files already at the target are kept: top.txt stays "kept" while the subfolder is copied
        // in.
        FileUtil.CopyFolderTree(src, copy);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(copy, "top.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(copy, "sub", "x.txt")));

        var dst = Path.Combine(_root, "dst");
        // The tree shape is kept, so x.txt lands in dst/sub and not at the top of dst, and src is
        // left with no files.
        FileUtil.MoveFolder(src, dst);
        Assert.Equal("top", File.ReadAllText(Path.Combine(dst, "top.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(dst, "sub", "x.txt")));
        Assert.False(File.Exists(Path.Combine(dst, "x.txt")));
        Assert.Empty(Directory.GetFiles(src, "*", SearchOption.AllDirectories));

        // The folder is emptied but left in place, since listing it afterwards still works.
        FileUtil.ClearFolder(dst);
        Assert.Empty(Directory.GetFileSystemEntries(dst));
        // Moving from a folder that does not exist does nothing and does not create it.
        FileUtil.MoveFolder(Path.Combine(_root, "none"), dst);
        Assert.False(Directory.Exists(Path.Combine(_root, "none")));

        // AtomicResult pairs a success flag with the token passed in, for both outcomes.
        var ok = AtomicResult.Success("t1");
        var failed = AtomicResult.Failure("t2");
        Assert.True(ok.Result);
        Assert.Equal("t1", ok.Token);
        Assert.False(failed.Result);
        Assert.Equal("t2", failed.Token);
    }
}
