// Stores a file and sends a message through IStorageProvider and IQueueProvider, then prints what
// the providers give back. A folder selects the file providers; an Azure connection string (such
// as UseDevelopmentStorage=true for Azurite) selects the Azure ones.
using System.Text;
using Cloud.CloudServices.Std;
using Cloud.CloudServices.Std.Azure;
using Cloud.CloudServices.Std.FileProviders;

if (args.Length < 1)
{
    Console.WriteLine("usage: CloudServicesExample <folder | Azure connection string>");
    return 1;
}

IStorageProvider storage;
IQueueProvider queue;
if (args[0].Contains('='))
{
    storage = new AzureBlobProvider("example", args[0]);
    queue = new AzureQueueProvider("example", args[0], "v1");
}
else
{
    storage = new FileStorageProvider(Path.Combine(args[0], "storage"));
    queue = new FileQueueProvider(Path.Combine(args[0], "queue"));
}

var key = $"reports/{DateTime.UtcNow:yyyyMMddHHmmss}.txt";
await storage.UploadFileAsync(key, new MemoryStream(Encoding.UTF8.GetBytes("hello")), "text/plain");
Console.WriteLine("stored: " + string.Join(", ", await storage.ListFilesAsync("reports")));

await queue.SendMessageAsync("report ready: " + key);
Console.WriteLine("messages waiting: " + await queue.GetMessageCountAsync());
foreach (var message in await queue.ReceiveMessagesAsync())
    Console.WriteLine("received: " + message);
return 0;
