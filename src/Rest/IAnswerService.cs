using Melvalin.Avalonia.Chat;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Streams one answer and reports partial text through onPartialUpdate while it arrives.
/// </summary>
internal interface IAnswerService
{
    /// <summary>
    /// screenShot and reviewCode pick the request kind; cancellation stops the stream early.
    /// </summary>
    Task StreamAnswerAsync(
        AvaloniaChatMessageHandler chatMessageHandler, 
        string jsonPayload, 
        bool screenShot,
        bool reviewCode,
        Action<string, string> onPartialUpdate,
        CancellationToken cancellationToken = default
    );
}
