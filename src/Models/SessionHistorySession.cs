namespace Melvalin.Avalonia.Models;

/// <summary>
/// One saved session: its start and end (local time text), the messages and the session name.
/// </summary>
internal sealed record SessionHistorySession(
    string Start,
    string End,
    IReadOnlyList<SessionHistoryEntry> Entries,
    string? SessionName)
{
    public Guid? Id { get; init; }
}

/// <summary>
/// One message of a session; a screenshot entry carries the path of its picture.
/// </summary>
internal sealed record SessionHistoryEntry(
    SessionHistorySpeaker Speaker,
    string? Text,
    string? ScreenshotPath,
    DateTime? CreatedAt)
{
    public bool IsScreenshot => !string.IsNullOrWhiteSpace(ScreenshotPath);
}

/// <summary>
/// A session as the history window lists it: its day and its place among that day's sessions.
/// </summary>
internal sealed record SessionHistorySessionReference(DateOnly Date, int SessionIndex, SessionHistorySession Session);
