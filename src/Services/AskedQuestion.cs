namespace Melvalin.Avalonia.Services;

/// <summary>
/// A question sent for an answer: its place in the chat history, its text and when it was asked.
/// </summary>
internal sealed record AskedQuestion(int HistoryIndex, string Text, DateTime AskedAt);
