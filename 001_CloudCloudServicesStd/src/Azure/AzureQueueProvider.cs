/*
 * Sends, receives, deletes and counts messages on one Azure Storage queue. Outgoing text gets the
 * configured version and a '|' separator as a prefix, and is then Base64-encoded from its UTF-8
 * bytes. The receive path undoes both steps, so callers see only their original text. The queue is
 * created on construction if it is missing. Failures are logged and rethrown, except for messages
 * that cannot be decoded, which are passed through raw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using Microsoft.Extensions.Logging;

namespace Cloud.CloudServices.Std.Azure;

public class AzureQueueProvider : IQueueProvider
{
    private readonly QueueClient _queueClient;
    private readonly string _version;
    private readonly ILogger _logger;

    public AzureQueueProvider(string queueName, string connectionString, string version, ILogger? logger = null)
    {
        // The version is required because every sent message carries it as a prefix.
        _version = version ?? throw new ArgumentNullException(nameof(version));
        _logger = logger;

        _queueClient = new QueueClient(connectionString, queueName);
        _queueClient.CreateIfNotExists();
    }

    public async Task SendMessageAsync(string message)
    {
        try
        {
            // Create a message with version information
            var messageWithVersion = $"{_version}|{message}";
            // Example: version "v2" and message "hi" become "v2|hi", which is sent as the Base64
            // of its UTF-8 bytes.
            var base64Message = Convert.ToBase64String(Encoding.UTF8.GetBytes(messageWithVersion));

            await _queueClient.SendMessageAsync(base64Message);
            _logger?.LogDebug("Sent message to Azure Queue");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to send message to Azure Queue");
            throw;
        }
    }

    public async Task<IEnumerable<string>> ReceiveMessagesAsync(int maxMessages = 10)
    {
        try
        {
            // Receiving hides the returned messages from other consumers for the service's
            // visibility timeout. They are not deleted here, and their ids and pop receipts are
            // not passed back to the caller.
            var response = await _queueClient.ReceiveMessagesAsync(maxMessages);
            var messages = new List<string>();

            foreach (var message in response.Value)
            {
                try
                {
                    var base64Content = message.MessageText;
                    var messageBytes = Convert.FromBase64String(base64Content);
                    var fullMessage = Encoding.UTF8.GetString(messageBytes);

                    // Extract the actual message (remove version prefix)
                    if (fullMessage.Contains('|'))
                    {
                        // Splitting into at most two parts removes only the version, so a '|'
                        // inside the payload survives: "v2|a|b" yields "a|b". Text without any '|'
                        // is kept whole.
                        var parts = fullMessage.Split('|', 2);
                        if (parts.Length == 2)
                        {
                            var actualMessage = parts[1];
                            messages.Add(actualMessage);
                        }
                        else
                        {
                            messages.Add(fullMessage);
                        }
                    }
                    else
                    {
                        messages.Add(fullMessage);
                    }
                }
                catch
                {
                    // If we can't decode the message, add it as-is for backward compatibility
                    messages.Add(message.MessageText);
                }
            }

            _logger?.LogDebug("Received {Count} messages from Azure Queue", messages.Count);
            return messages;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to receive messages from Azure Queue");
            throw;
        }
    }

    public async Task DeleteMessageAsync(string messageId)
    {
        try
        {
            // For Azure Storage Queue, we need to receive messages to delete them. The first 32
            // visible messages (the service's maximum) are searched, and the others received are
            // made visible again.
            var response = await _queueClient.ReceiveMessagesAsync(32);
            // The message is matched by id among at most 32 received messages. If it is not among
            // them, nothing is deleted and no error is raised.
            var message = response.Value.FirstOrDefault(m => m.MessageId == messageId);
            // When nothing matches, message is null and every received message is released.
            foreach (var other in response.Value.Where(m => m != message))
                await _queueClient.UpdateMessageAsync(other.MessageId, other.PopReceipt, other.Body, TimeSpan.Zero);

            if (message != null)
            {
                // Deletion uses the pop receipt from the receive above, because the service
                // requires the receipt from the latest dequeue.
                await _queueClient.DeleteMessageAsync(message.MessageId, message.PopReceipt);
                _logger?.LogDebug("Deleted message from Azure Queue: {MessageId}", messageId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete message {MessageId} from Azure Queue", messageId);
            throw;
        }
    }

    public async Task<int> GetMessageCountAsync()
    {
        try
        {
            var properties = await _queueClient.GetPropertiesAsync();
            // The count comes from the queue properties and is approximate, so it can lag behind
            // recent sends and deletes.
            return properties.Value.ApproximateMessagesCount;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get message count from Azure Queue");
            throw;
        }
    }
}
