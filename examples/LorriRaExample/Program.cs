// Prints an entity read from the LorriRa REST API, connects to its content server and prints the
// cells and server messages that arrive for a few seconds.
using CloudClient;

if (args.Length < 3)
{
    Console.WriteLine("usage: LorriRaExample <REST URL> <project> <entity id> [seconds]");
    return 1;
}
var (project, entityId) = (args[1], args[2]);
var seconds = args.Length > 3 ? int.Parse(args[3]) : 3;

using var client = new LorriRaClientBuilder().WithRestApi(args[0]).Build();
var entity = await client.GetEntityAsync(project, entityId);
if (entity == null)
{
    Console.WriteLine($"entity {entityId} not found in {project}");
    return 1;
}
var server = entity.ContentServer;
Console.WriteLine($"entity {entity.Id}: {entity.Name} ({entity.Type}), content server {server?.Host}:{server?.Port} ({server?.Protocol})");

client.OnCellReceived += cell => Console.WriteLine($"cell {cell.CellId}");
client.OnLogMessage += message => Console.WriteLine($"server: {message}");
client.OnError += error => Console.WriteLine($"error: {error.Message}");
if (!await client.ConnectToContentServerAsync(project, entityId))
{
    Console.WriteLine("could not connect to the content server");
    return 1;
}
await Task.Delay(TimeSpan.FromSeconds(seconds));
await client.DisconnectFromContentServerAsync();
return 0;
