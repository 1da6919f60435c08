// STAND-IN, NOT THE REAL SERVICE: a small loopback replacement for the LorriRa REST API and the
// LorriRa content server, which are the maker's servers and can't be had here. It keeps entities
// in memory and streams only the cells that a scene request lists, for the tests and examples.
//
// usage: LorriRaStandIn <http port> <raw tcp port> <content auth token>
//   REST under /api/v2 and the content server's WebSocket at / share the http port; the raw TCP
//   content server (a 4-byte big-endian length before each frame) listens on the second port.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudClient.LorriRa;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: LorriRaStandIn <http port> <raw tcp port> <content auth token>");
    return 1;
}
var httpPort = int.Parse(args[0]);
var tcpPort = int.Parse(args[1]);
var authToken = args[2];

var entities = new ConcurrentDictionary<(string Project, string Id), JsonObject>();
var activeConnections = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, httpPort));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/v2/entity/{project}", (string project, JsonObject entity) =>
{
    var id = entity["id"]?.GetValue<string>();
    if (string.IsNullOrEmpty(id))
        entity["id"] = id = Guid.NewGuid().ToString();
    entities[(project, id)] = entity;
    return Results.Json(entity);
});
app.MapGet("/api/v2/entity/{project}/{id}", (string project, string id) =>
    entities.TryGetValue((project, id), out var entity) ? Results.Json(entity) : Results.NotFound());
app.MapPut("/api/v2/entity/{project}/{id}", (string project, string id, JsonObject entity) =>
{
    if (!entities.ContainsKey((project, id)))
        return Results.NotFound();
    entity["id"] = id;
    entities[(project, id)] = entity;
    return Results.Json(entity);
});
app.MapDelete("/api/v2/entity/{project}/{id}", (string project, string id) =>
    entities.TryRemove((project, id), out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("/api/v2/project/{project}", (string project) => Results.Json(new JsonObject
{
    ["name"] = project,
    ["description"] = $"{entities.Keys.Count(k => k.Project == project)} entities",
    ["status"] = "active",
    ["defaultContentServer"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = tcpPort, ["protocol"] = "raw" }
}));
app.MapGet("/api/v2/status", () => Results.Json(new JsonObject
{
    ["version"] = "stand-in",
    ["status"] = "ok",
    ["serverTime"] = DateTime.UtcNow,
    ["activeConnections"] = activeConnections
}));

app.Map("/", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    Interlocked.Increment(ref activeConnections);
    try
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            foreach (var reply in Answer(message.ToArray()))
                await socket.SendAsync(reply, WebSocketMessageType.Binary, true, CancellationToken.None);
            message.SetLength(0);
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (WebSocketException)
    {
    }
    finally
    {
        Interlocked.Decrement(ref activeConnections);
    }
});

var listener = new TcpListener(IPAddress.Loopback, tcpPort);
listener.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeRawAsync(client));
    }
});

Console.WriteLine($"LorriRa stand-in: http://127.0.0.1:{httpPort}/ (REST, WebSocket), raw TCP 127.0.0.1:{tcpPort}");
await app.RunAsync();
return 0;

async Task ServeRawAsync(TcpClient client)
{
    Interlocked.Increment(ref activeConnections);
    try
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var frame = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
                await stream.ReadExactlyAsync(frame);
                foreach (var reply in Answer(frame))
                {
                    var length = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(length, (uint)reply.Length);
                    await stream.WriteAsync(length);
                    await stream.WriteAsync(reply);
                }
            }
        }
    }
    catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
    {
    }
    finally
    {
        Interlocked.Decrement(ref activeConnections);
    }
}

// The frames that answer one received frame.
List<byte[]> Answer(byte[] frame)
{
    var replies = new List<byte[]>();
    if (frame.Length == 0)
        return replies;
    switch ((LorriRaCommandType)frame[0])
    {
        case LorriRaCommandType.EchoRequest:
            var echo = (byte[])frame.Clone();
            echo[0] = (byte)LorriRaCommandType.EchoResponse;
            replies.Add(echo);
            break;
        case LorriRaCommandType.Authorization:
            if (Encoding.UTF8.GetString(frame, 5, frame.Length - 5) != authToken)
                replies.Add(TextFrame(LorriRaCommandType.ErrorMessage, "authorization refused: unknown token"));
            break;
        case LorriRaCommandType.RequestScene:
            var viewId = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(1));
            var scene = JsonNode.Parse(Encoding.UTF8.GetString(frame, 5, frame.Length - 5));
            var cells = scene?["Parameters"]?["cells"]?.AsArray() ?? new JsonArray();
            foreach (var cell in cells)
                replies.Add(CellFrame(viewId, cell!));
            replies.Add(TextFrame(LorriRaCommandType.PrintMessage, $"sent {cells.Count} cells"));
            break;
        default:
            replies.Add(TextFrame(LorriRaCommandType.ErrorMessage, $"unsupported request {frame[0]}"));
            break;
    }
    return replies;
}

static byte[] TextFrame(LorriRaCommandType type, string text)
{
    return [(byte)type, .. Encoding.UTF8.GetBytes(text)];
}

// A mesh frame: type, operator (1-2), view id (5-6), cell id (7-14), layer (15), submesh (16),
// compressed flag (17), payload. A point-cloud frame has no submesh: its flag is at 16.
// Mesh payload: vertex and face counts, the X, Y then Z coordinates, a colour flag with RGBA per
// vertex, then the first, second and third index of every face. Point payload: the count, the
// coordinates, a colour flag with RGBA per point.
static byte[] CellFrame(ushort viewId, JsonNode cell)
{
    var isMesh = cell["kind"]!.GetValue<string>() == "mesh";
    var compressed = cell["compressed"]?.GetValue<bool>() ?? false;
    var coordinates = Values<double>(cell[isMesh ? "vertices" : "positions"]);
    var colors = Values<byte>(cell["colors"]);
    var faces = Values<int>(cell["faces"]);
    var count = coordinates.Length / 3;

    var payload = new BinaryWriter(new MemoryStream());
    payload.Write(count);
    if (isMesh)
        payload.Write(faces.Length / 3);
    for (var axis = 0; axis < 3; axis++)
        for (var i = 0; i < count; i++)
            payload.Write(Quantise(coordinates[3 * i + axis]));
    payload.Write((byte)(colors.Length > 0 ? 1 : 0));
    payload.Write(colors);
    for (var corner = 0; corner < 3; corner++)
        for (var i = 0; i < faces.Length / 3; i++)
            payload.Write(faces[3 * i + corner]);
    var body = ((MemoryStream)payload.BaseStream).ToArray();
    if (compressed)
    {
        var zlib = new MemoryStream();
        using (var deflate = new ZLibStream(zlib, CompressionLevel.Optimal))
            deflate.Write(body);
        body = zlib.ToArray();
    }

    var header = new byte[isMesh ? 18 : 17];
    header[0] = (byte)(isMesh ? LorriRaCommandType.Mesh : LorriRaCommandType.PointCloud);
    BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(5), viewId);
    BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(7), cell["cellId"]!.GetValue<ulong>());
    header[15] = cell["layer"]?.GetValue<byte>() ?? 0;
    if (isMesh)
        header[16] = cell["submesh"]?.GetValue<byte>() ?? 0;
    header[^1] = (byte)(compressed ? 1 : 0);
    return [.. header, .. body];
}

// The inverse of the client's (1.05 * q - 80532636.7625) / 2147483647.
static int Quantise(double value)
{
    return (int)Math.Round((value * 2147483647.0 + 80532636.7625) / 1.05);
}

static T[] Values<T>(JsonNode? node)
{
    return node?.AsArray().Select(v => v!.GetValue<T>()).ToArray() ?? [];
}
