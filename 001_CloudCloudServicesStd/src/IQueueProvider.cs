namespace Cloud.CloudServices.Std;

/// <summary>
/// A message queue of plain text messages.
/// </summary>
public interface IQueueProvider
{
    Task SendMessageAsync(string message);
    Task<IEnumerable<string>> ReceiveMessagesAsync(int maxMessages = 10);
    Task DeleteMessageAsync(string messageId);
    Task<int> GetMessageCountAsync();
}
