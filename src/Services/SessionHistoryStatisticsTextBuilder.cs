/*
 * Builds plain text for one day in the same labeled layout the reader parses: start and end label
 * lines, role-prefixed entries, and a blank line between sessions. Screenshot entries, reference
 * lines and entry timestamps are not written. The outer trim removes the trailing blank line.
 */
using System.Text;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryStatisticsTextBuilder
{
    public static string Build(SessionHistoryDay day)
    {
        ArgumentNullException.ThrowIfNull(day);

        var result = new StringBuilder();
        foreach (var session in day.Sessions)
        {
            AppendLine(result, "Старт сессии", session.Start);
            AppendLine(result, "Окончание сессии", session.End);
            foreach (var entry in session.Entries)
            {
                // Screenshot entries and blank texts are skipped, as are texts that become empty
                // once reference lines are removed.
                if (entry.IsScreenshot || string.IsNullOrWhiteSpace(entry.Text))
                {
                    continue;
                }

                var export = SessionScreenshotReference.RemoveReferenceLines(entry.Text).Trim();
                if (export.Length == 0)
                {
                    continue;
                }

                var role = GetRoleName(entry.Speaker);
                if (role.Length > 0)
                {
                    result.Append(role).Append(": ");
                }

                result.AppendLine(export);
            }

            result.AppendLine();
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// Blank values produce no line at all.
    /// </summary>
    private static void AppendLine(StringBuilder result, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            result.Append(label).Append(": ").AppendLine(value.Trim());
        }
    }

    /// <summary>
    /// These are the same names `ParseSpeaker` accepts. `None` gets no prefix, so when the text is
    /// read back such a line joins the previous entry.
    /// </summary>
    private static string GetRoleName(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => "Человек",
            SessionHistorySpeaker.Ai => "ИИ",
            SessionHistorySpeaker.Interviewer => "Интервьюер",
            SessionHistorySpeaker.Candidate => "Кандидат",
            SessionHistorySpeaker.Translation => "Перевод",
            SessionHistorySpeaker.System => "System",
            _ => string.Empty
        };
    }
}
