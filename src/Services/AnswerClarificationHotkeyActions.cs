/*
 * Builds and parses hotkey action ids for answer clarifications by putting a fixed prefix before
 * the trimmed clarification id. It also builds a short display label from the clarification text.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class AnswerClarificationHotkeyActions
{
    public const string ActionIdPrefix = "AnswerClarification:";
    public const string Category = "Уточнения";

    public static string CreateActionId(string clarificationId)
    {
        var normalizedId = NormalizeId(clarificationId);
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            throw new ArgumentException("Clarification id cannot be empty.", nameof(clarificationId));
        }

        return ActionIdPrefix + normalizedId;
    }

    /// <summary>
    /// The prefix is matched case-insensitively, so a differently cased prefix still counts as a
    /// clarification action.
    /// </summary>
    public static bool IsActionId(string? actionId)
    {
        return !string.IsNullOrWhiteSpace(actionId) &&
               actionId.StartsWith(ActionIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetClarificationId(string? actionId, out string clarificationId)
    {
        clarificationId = string.Empty;
        if (!IsActionId(actionId))
        {
            return false;
        }

        var action = actionId!;
        // Strips the prefix and trims the rest. "AnswerClarification: x " yields "x", while the
        // prefix alone yields false.
        clarificationId = NormalizeId(action[ActionIdPrefix.Length..]);
        return !string.IsNullOrWhiteSpace(clarificationId);
    }

    public static string CreateDisplayName(string? text)
    {
        var preview = (text ?? string.Empty).Trim();
        // Text longer than 45 characters keeps its first 45 and gains "...", giving at most 48
        // characters of preview.
        if (preview.Length > 45)
        {
            preview = string.Concat(preview.AsSpan(0, 45), "...");
        }

        // Blank text gives the bare label without a colon.
        return string.IsNullOrWhiteSpace(preview)
            ? "Уточнение"
            : "Уточнение: " + preview;
    }

    private static string NormalizeId(string? value)
    {
        return (value ?? string.Empty).Trim();
    }
}
