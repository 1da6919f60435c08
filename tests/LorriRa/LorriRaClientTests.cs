/*
 * Drives LorriRaClient and the raw and WebSocket connections against the server supplied by
 * StandInFixture, which xUnit builds once and shares across this class. One test walks the REST
 * entity lifecycle. The others create an entity whose content-server settings point back at the
 * fixture's TCP or HTTP port, then connect and collect cells, errors and log messages through the
 * client's events. Every awaited event is bounded by Wait, so a silent server fails the test
 * instead of hanging it.
 */
using System.Collections.Concurrent;
using CloudClient;
using CloudClient.Connections;
using CloudClient.Interfaces;
using CloudClient.Services;

namespace LorriRa.Tests;

public class LorriRaClientTests : IClassFixture<StandInFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly StandInFixture _standIn;

    public LorriRaClientTests(StandInFixture standIn)
    {
        _standIn = standIn;
    }

    /// <summary>
    /// Every client talks to the fixture's REST URL with the token "rest-token".
    /// </summary>
    private LorriRaClient NewClient() => new LorriRaClientBuilder().WithRestApi(_standIn.BaseUrl).WithAuthentication("rest-token").Build();

    [Fact]
    public async Task Rest_CreatesGetsUpdatesDeletesAndReports()
    {
        using var client = NewClient();
        var created = await client.CreateEntityAsync("p1", new EntityMetadata { Name = "terrain", Type = "mesh" });
        Assert.False(string.IsNullOrEmpty(created!.Id));
        Assert.Equal("terrain", created.Name);

        var fetched = await client.GetEntityAsync("p1", created.Id!);
        Assert.Equal("mesh", fetched!.Type);
        // Entities are scoped to their project: the same id under p2 is not found.
        Assert.Null(await client.GetEntityAsync("p2", created.Id!));

        fetched.Name = "renamed";
        var updated = await client.UpdateEntityAsync("p1", created.Id!, fetched);
        Assert.Equal("renamed", updated!.Name);
        Assert.Equal("renamed", (await client.GetEntityAsync("p1", created.Id!))!.Name);
        // Updating an unknown id gives null rather than throwing.
        Assert.Null(await client.UpdateEntityAsync("p1", "unknown", fetched));

        var project = await client.GetProjectInfoAsync("p1");
        Assert.Equal("p1", project!.Name);
        Assert.Equal("ok", (await client.GetServerStatusAsync())!.Status);

        Assert.True(await client.DeleteEntityAsync("p1", created.Id!));
        // The second delete finds nothing and returns false.
        Assert.False(await client.DeleteEntityAsync("p1", created.Id!));
        Assert.Null(await client.GetEntityAsync("p1", created.Id!));

        // Build requires a REST API; authentication alone throws.
        Assert.Throws<InvalidOperationException>(() => new LorriRaClientBuilder().WithAuthentication("t").Build());
    }

    private async Task<string> CreateStreamingEntityAsync(LorriRaClient client, string protocol, string authToken)
    {
        // The cell descriptions travel in the scene parameters. The streaming test expects ids 42
        // and 43 back, so they must match the ids set here.
        var cells = new object[]
        {
            new { kind = "mesh", cellId = 42, layer = 1, submesh = 0, compressed = true,
                  vertices = new[] { 0.0, 0.0, 0.0, 0.5, 0.0, 0.0, 0.0, 0.5, 0.25 }, faces = new[] { 0, 1, 2 },
                  colors = new[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255 } },
            new { kind = "points", cellId = 43, layer = 2, compressed = false,
                  positions = new[] { 0.1, 0.2, 0.3, -0.1, -0.2, -0.3 } }
        };
        var entity = await client.CreateEntityAsync("p1", new EntityMetadata
        {
            Name = "streamed",
            ContentServer = new ContentServerInfo
            {
                Host = "127.0.0.1",
                Port = protocol == "websocket" ? _standIn.HttpPort : _standIn.TcpPort,
                Protocol = protocol,
                AuthToken = authToken
            },
            Scene = new SceneMetadata
            {
                Format = "cells",
                View = new ViewConfiguration { ViewId = 7 },
                Parameters = new Dictionary<string, object> { ["cells"] = cells }
            }
        });
        return entity!.Id!;
    }

    [Theory]
    [InlineData("raw", ConnectionType.RawTcp)]
    [InlineData("websocket", ConnectionType.WebSocket)]
    public async Task ContentServer_StreamsCellsAndMessages(string protocol, ConnectionType expectedType)
    {
        using var client = NewClient();
        var entityId = await CreateStreamingEntityAsync(client, protocol, StandInFixture.AuthToken);
        var cells = new ConcurrentQueue<ulong>();
        var errors = new ConcurrentQueue<Exception>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises the event, and TrySetResult lets only the first message count.
        var printed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnCellReceived += cell => cells.Enqueue(cell.CellId);
        client.OnError += errors.Enqueue;
        client.OnLogMessage += message => printed.TrySetResult(message);

        // The caller asks for the other transport; the entity's protocol decides.
        var requested = expectedType == ConnectionType.RawTcp ? ConnectionType.WebSocket : ConnectionType.RawTcp;
        Assert.True(await client.ConnectToContentServerAsync("p1", entityId, requested));
        Assert.True(client.IsConnectedToContentServer);
        Assert.Equal(expectedType, client.CurrentConnectionType);

        // The test waits for the log message and then expects both cells to be queued already.
        Assert.Equal("sent 2 cells", await printed.Task.WaitAsync(Wait));
        Assert.Equal(new ulong[] { 42, 43 }, cells.OrderBy(c => c));
        Assert.Empty(errors);

        Assert.True(await client.SendEchoToContentServerAsync(new byte[] { 1, 2, 3 }));
        await client.DisconnectFromContentServerAsync();
        Assert.False(client.IsConnectedToContentServer);
        // After disconnecting, an echo reports false instead of throwing.
        Assert.False(await client.SendEchoToContentServerAsync(new byte[] { 1 }));
    }

    [Theory]
    [InlineData(ConnectionType.RawTcp)]
    [InlineData(ConnectionType.WebSocket)]
    public async Task Connection_DisconnectsOnceAndStaysUpWhenReconnected(ConnectionType type)
    {
        using ILorriRaConnection connection = type == ConnectionType.RawTcp ? new LorriRaRawConnection() : new LorriRaWebSocketConnection();
        var port = type == ConnectionType.RawTcp ? _standIn.TcpPort : _standIn.HttpPort;
        var disconnects = 0;
        // Interlocked keeps the count exact if the event is raised on another thread.
        connection.OnDisconnected += () => Interlocked.Increment(ref disconnects);

        Assert.True(await connection.ConnectAsync("127.0.0.1", port));
        await connection.DisconnectAsync();
        Assert.True(await connection.ConnectAsync("127.0.0.1", port));
        // The pause lets any late notification from the first connection arrive before counting:
        // exactly one disconnect, with the second connection still up.
        await Task.Delay(500);
        Assert.Equal(1, disconnects);
        Assert.True(connection.IsConnected);
    }

    [Fact]
    public async Task ContentServer_ReportsRefusedTokenAndMissingServer()
    {
        using var client = NewClient();
        var entityId = await CreateStreamingEntityAsync(client, "raw", "wrong-token");
        var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnError += ex => error.TrySetResult(ex);

        // The connect itself succeeds, and the refused token is reported afterwards through
        // OnError.
        Assert.True(await client.ConnectToContentServerAsync("p1", entityId));
        Assert.Contains("authorization refused", (await error.Task.WaitAsync(Wait)).Message);
        await client.DisconnectFromContentServerAsync();

        var plain = await client.CreateEntityAsync("p1", new EntityMetadata { Name = "no server" });
        // An entity without content-server settings and an unknown entity both fail to connect.
        Assert.False(await client.ConnectToContentServerAsync("p1", plain!.Id!));
        Assert.False(await client.ConnectToContentServerAsync("p1", "unknown"));

        var closed = await client.CreateEntityAsync("p1", new EntityMetadata
        {
            ContentServer = new ContentServerInfo { Host = "127.0.0.1", Port = 1, Protocol = "raw" }
        });
        // Nothing is expected to accept on port 1, so this connect returns false.
        Assert.False(await client.ConnectToContentServerAsync("p1", closed!.Id!));
    }
}
