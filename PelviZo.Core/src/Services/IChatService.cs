namespace PelviZo.Core.Services;

/// <summary>
/// Service for multi-turn conversational AI with tool use support.
/// </summary>
public interface IChatService : IDisposable
{
    /// <summary>
    /// Stores the key used for later requests; HasApiKey reports whether one has been set.
    /// </summary>
    void SetApiKey(string apiKey);
    void SetModel(string model);
    bool HasApiKey { get; }
    /// <summary>
    /// Drops earlier turns, so the next message starts a new conversation.
    /// </summary>
    void ClearHistory();

    /// <summary>Send a text message and get AI response (may include tool calls)</summary>
    Task<ChatResponse> SendMessageAsync(string userMessage, string worksheetContext, CancellationToken ct = default);

    /// <summary>Send a message with an image attachment</summary>
    Task<ChatResponse> SendMessageWithImageAsync(string userMessage, byte[] imageData, string mediaType, string worksheetContext, CancellationToken ct = default);

    /// <summary>Send tool results back to continue the conversation loop</summary>
    Task<ChatResponse> SendToolResultsAsync(List<(string toolUseId, string resultJson)> toolResults, string worksheetContext, CancellationToken ct = default);
}
