/*
 * Works as a message queue on a folder: each message is a .msg file named by a new GUID. Receiving
 * reads the oldest files by creation time without removing them. A message leaves the queue only
 * when DeleteMessageAsync is called with that GUID file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Cloud.CloudServices.Std.FileProviders;

public class FileQueueProvider : IQueueProvider
{
    private readonly string _queueFolderPath;
    private readonly ILogger? _logger;

    public FileQueueProvider(string queueFolderPath, ILogger? logger = null)
    {
        _queueFolderPath = queueFolderPath ?? throw new ArgumentNullException(nameof(queueFolderPath));
        _logger = logger;
        
        if (!Directory.Exists(_queueFolderPath))
        {
            Directory.CreateDirectory(_queueFolderPath);
        }
    }

    public Task SendMessageAsync(string message)
    {
        var messageId = Guid.NewGuid().ToString();
        var filePath = Path.Combine(_queueFolderPath, $"{messageId}.msg");
        File.WriteAllText(filePath, message);
        
        _logger?.LogDebug("Message sent to queue: " + messageId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes at most maxMessages files, oldest first, and returns only their text, so repeated
    /// calls return the same messages until they are deleted. A zero or negative count gives an
    /// empty list, and unreadable files are logged and left out.
    /// </summary>
    public Task<IEnumerable<string>> ReceiveMessagesAsync(int maxMessages = 10)
    {
        var files = Directory.GetFiles(_queueFolderPath, "*.msg")
            .OrderBy(f => File.GetCreationTime(f))
            .Take(maxMessages);

        var messages = new List<string>();
        foreach (var file in files)
        {
            try
            {
                var content = File.ReadAllText(file);
                messages.Add(content);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"Failed to read message file {file}: {ex.Message}");
            }
        }

        return Task.FromResult<IEnumerable<string>>(messages);
    }

    public Task DeleteMessageAsync(string messageId)
    {
        var filePath = Path.Combine(_queueFolderPath, $"{messageId}.msg");
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            _logger?.LogDebug("Message deleted from queue: " + messageId);
        }
        return Task.CompletedTask;
    }

    public Task<int> GetMessageCountAsync()
    {
        // Counts every .msg file, including ones already received but not yet deleted.
        var count = Directory.GetFiles(_queueFolderPath, "*.msg").Length;
        return Task.FromResult(count);
    }
}
