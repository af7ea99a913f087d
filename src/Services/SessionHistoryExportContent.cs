/*
 * Builds the ordered list of export paragraphs that the text and Word exports share, with English
 * or Russian labels. Build emits a title and a date range, then groups sessions by their trimmed
 * session name. Under each group it lists every session, with a labelled line for each entry,
 * followed by that entry's text and any screenshot. BuildText flattens the same list into plain
 * text, using the spacing rule the Word writer also follows.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// ScreenshotPath is set only on Screenshot paragraphs, and it tells the Word writer where to place
/// an image.
/// </summary>
internal sealed record SessionHistoryExportParagraph(
    SessionHistoryExportKind Kind,
    string Text,
    string? ScreenshotPath = null);

internal static class SessionHistoryExportContent
{
    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed, so " Acme " and "Acme" share a
    /// group.
    /// </summary>
    public static string CompanyKey(string? name) => name?.Trim() ?? string.Empty;

    public static string CompanyLabel(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? TranslationManager.GetUiTranslation("session_name_button_empty")
            : name.Trim();

    public static IReadOnlyList<SessionHistoryExportParagraph> Build(
        DateOnly from,
        DateOnly to,
        IEnumerable<SessionHistorySessionReference> sessions,
        bool russian)
    {
        var fromText = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var toText = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var content = new List<SessionHistoryExportParagraph>
        {
            new(
                SessionHistoryExportKind.Title,
                (russian ? "История сессий" : "Session history") + " - " + Const.APP_NAME),
            new(
                SessionHistoryExportKind.Period,
                (russian ? "Период: " : "Date range: ") + fromText + " - " + toText)
        };
        // Sessions are sorted by timestamp before grouping, so each group keeps time order and its
        // key is the spelling of its earliest session. For example, "Acme" at 09:00 and "ACME" at
        // 10:00 form one group labelled Acme. Groups are then ordered by name, ignoring case.
        foreach (var company in sessions
            .OrderBy(SessionHistorySessionTimeFormatter.GetTimestamp)
            .GroupBy(reference => CompanyKey(reference.Session.SessionName), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            // An empty key, which comes from a missing or blank name, gets a fixed unnamed label.
            var label = company.Key.Length > 0 ? company.Key : russian ? "Без названия" : "Without a name";
            content.Add(new SessionHistoryExportParagraph(
                SessionHistoryExportKind.Company,
                (russian ? "Компания: " : "Company: ") + label));
            foreach (var reference in company)
            {
                var session = reference.Session;
                content.Add(new SessionHistoryExportParagraph(
                    SessionHistoryExportKind.Session,
                    (russian ? "Сессия: " : "Session: ") + session.Start + " - " + session.End));
                foreach (var entry in session.Entries)
                {
                    var prefix = entry.CreatedAt is { } timestamp
                        ? "[" + LocalSessionHistoryStore.FormatTimestamp(timestamp) + "] "
                        : string.Empty;
                    // Screenshot entries are always labelled as the interviewer, whatever speaker
                    // is stored.
                    var speaker = entry.IsScreenshot ? SessionHistorySpeaker.Interviewer : entry.Speaker;
                    content.Add(new SessionHistoryExportParagraph(
                        SessionHistoryExportKind.Message,
                        prefix + RoleLabel(speaker, russian)));
                    // Empty text adds no paragraph, so an entry with only a screenshot becomes its
                    // label followed by the image line.
                    if (!string.IsNullOrEmpty(entry.Text))
                        content.Add(new SessionHistoryExportParagraph(
                            SessionHistoryExportKind.Text,
                            entry.Text));
                    if (entry.ScreenshotPath is { } screenshot)
                    {
                        var imageLabel = russian ? "Скриншот" : "Screenshot";
                        content.Add(new SessionHistoryExportParagraph(
                            SessionHistoryExportKind.Screenshot,
                            $"[{imageLabel}: {Path.GetFileName(screenshot)}]",
                            screenshot));
                    }
                }
            }
        }
        return content;
    }

    public static string BuildText(IReadOnlyList<SessionHistoryExportParagraph> paragraphs)
    {
        var builder = new StringBuilder();
        foreach (var paragraph in paragraphs)
        {
            // Every paragraph ends a line, and all but Message add a blank line, so a label stays
            // next to its text; "AI" then "hi" give "AI\nhi\n\n".
            builder.Append(paragraph.Text).Append('\n');
            if (paragraph.Kind != SessionHistoryExportKind.Message)
                builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Any speaker not listed, including values outside the enum, is labelled as the system.
    /// </summary>
    private static string RoleLabel(SessionHistorySpeaker speaker, bool russian)
        => speaker switch
        {
            SessionHistorySpeaker.Ai => russian ? "ИИ" : "AI",
            SessionHistorySpeaker.Candidate => russian ? "Кандидат" : "Candidate",
            SessionHistorySpeaker.Interviewer => russian ? "Интервьюер" : "Interviewer",
            SessionHistorySpeaker.Translation => russian ? "Перевод" : "Translation",
            SessionHistorySpeaker.Human => russian ? "Человек" : "Human",
            _ => russian ? "Система" : "System"
        };
}
