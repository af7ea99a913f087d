/*
 * An immutable piece of session history content: its kind, its text and an optional language.
 */
namespace Melvalin.Avalonia.Services;

internal readonly record struct SessionHistoryContentSegment(
    SessionHistoryContentKind Kind,
    string Text,
    string? Language = null);
