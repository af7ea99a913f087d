/*
 * Turns an audio balance in seconds into localized hour and minute text, either as one string or
 * as separate parts. Every routine returns empty text or false when the hour count is exactly 999.
 */
using System;
using System.Globalization;
using ChatWindow.Localization;
using JetBrains.Annotations;

namespace Melvalin.Avalonia.Services;

internal static class AudioBalanceTextFormatter
{
    [NotNull]
    public static string Format(long seconds, bool blinkSeparator = false, bool colonVisible = true)
    {
        if (!TryFormatParts(seconds, out var parts))
            return string.Empty;

        // A colon appears only when blinking is on and colonVisible is true; otherwise a space is
        // used. Toggling colonVisible therefore makes the colon blink.
        var separator = blinkSeparator
            ? colonVisible ? ":" : " "
            : " ";
        return parts.Label + parts.Hours + separator + parts.Minutes;
    }

    [NotNull]
    public static string FormatRemaining(long seconds)
    {
        if (!TryFormatRemainingDuration(seconds, out var duration))
            return string.Empty;

        return WithLabel(TranslationManager.GetUiTranslation("audio_label"), duration);
    }

    public static bool TryFormatRemainingDuration(long seconds, [CanBeNull] out string? duration)
    {
        // Negative input is clamped to zero, so it formats as 00 hours 00 minutes.
        var totalSeconds = Math.Max(0, seconds);
        var hours = totalSeconds / 3600;
        if (hours == 999)
        {
            duration = string.Empty;
            return false;
        }

        var minutes = (totalSeconds % 3600) / 60;
        // A period follows each unit suffix. Example: 3725 seconds gives hours 1 and minutes 2,
        // formatted as "01", hour suffix, ". 02", minute suffix, ".".
        duration = string.Format(
            CultureInfo.InvariantCulture,
            "{0:00}{1}. {2:00}{3}.",
            hours,
            TranslationManager.GetUiTranslation("hours_short"),
            minutes,
            TranslationManager.GetUiTranslation("minutes_short"));
        return true;
    }

    /// <summary>
    /// Example: 3725 seconds gives Hours "01" plus the hour suffix and Minutes "02" plus the minute
    /// suffix. The label always ends with a space unless it is empty.
    /// </summary>
    public static bool TryFormatParts(long seconds, out BalanceParts parts)
    {
        var hours = seconds / 3600;
        if (hours == 999)
        {
            parts = default;
            return false;
        }

        var minutes = (seconds % 3600) / 60;
        parts = new BalanceParts(
            NormalizeLabel(TranslationManager.GetUiTranslation("audio_label")),
            $"{hours:00}{TranslationManager.GetUiTranslation("hours_short")}",
            $"{minutes:00}{TranslationManager.GetUiTranslation("minutes_short")}");
        return true;
    }

    /// <summary>
    /// Shown where a date or balance would be when the subscription has no limit.
    /// </summary>
    public static string UnlimitedBalance => "∞";

    [NotNull]
    public static string FormatError()
        => WithLabel(
            TranslationManager.GetUiTranslation("audio_label"),
            TranslationManager.GetUiTranslation("balance_error"));

    [NotNull]
    public static string WithLabel([CanBeNull] string label, [NotNull] string value)
        => string.IsNullOrEmpty(label)
            ? value
            : label.EndsWith(" ", StringComparison.Ordinal)
                ? label + value
                : label + " " + value;

    [NotNull]
    private static string NormalizeLabel([CanBeNull] string label)
        => string.IsNullOrEmpty(label)
            ? string.Empty
            : label.EndsWith(" ", StringComparison.Ordinal)
                ? label
                : label + " ";

    public readonly record struct BalanceParts(
        [NotNull] string Label,
        [NotNull] string Hours,
        [NotNull] string Minutes);
}
