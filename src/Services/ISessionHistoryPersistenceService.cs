using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Whether a save covers the active session or a single interaction outside one.
/// </summary>
internal enum SessionHistorySaveScope
{
    ActiveSession,
    StandaloneInteraction
}

/// <summary>
/// Returns a DateOnly for a save, or null when there is no date to report.
/// </summary>
internal interface ISessionHistoryPersistenceService
{
    Task<DateOnly?> SaveAsync(
        SessionHistorySaveScope scope,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Called when an answer request starts.
    /// </summary>
    Task SaveSessionAnswerAsync(SessionHistoryAnswerSave answer);

    /// <summary>
    /// Called when the answer to question has been received in full.
    /// </summary>
    Task SaveQuestionContextAsync(List<ChatHistoryMessage> chatHistory, string question, string answer);
}

/// <summary>
/// The request an answer is asked with: endpoint, model, question, where it came from and the chat
/// context sent along.
/// </summary>
internal sealed record SessionHistoryAnswerSave(
    string Url,
    string? ModelName,
    string Question,
    bool FromInputLine,
    bool AdvisorRequest,
    bool ScreenShot,
    bool ReviewCode,
    List<ChatHistoryMessage> ChatHistory,
    int QuestionIndex);
