using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;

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

    /// <summary>
    /// Builds the request from the history and question and yields the answer text piece by piece.
    /// </summary>
    IAsyncEnumerable<string> RequestAnswerStreamAsync(
        List<ChatHistoryMessage> chatHistory,
        string question,
        bool manualRequest,
        bool retryQuestion,
        bool screenShot,
        bool advisorRequest,
        bool? useKnowledge,
        bool automaticRequest,
        bool reviewCode = false,
        bool fromInputLine = false,
        CancellationToken cancellationToken = default);
}
