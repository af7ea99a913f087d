/*
 * Reads a set of history files into sessions grouped by calendar day. A `.json` file is
 * deserialized as one whole session. A `.txt` file is split into session blocks by start, end and
 * name label lines, and each block body is split into speaker entries. A session's day comes from
 * the first `yyyy-MM-dd` in its text, with the file name as fallback. Every session gets a Guid
 * derived from a SHA-256 hash, so rereading the same files gives the same ids. Days come out
 * ascending, and sessions within a day are ordered by the timestamp from
 * `SessionHistorySessionTimeFormatter`.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static partial class SessionHistoryReader
{
    public static async Task<SessionHistoryDocument> ReadAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        // The `SortedDictionary` keeps days in ascending date order, so the final projection needs
        // no extra sort of the days.
        var sessionsByDate = new SortedDictionary<DateOnly, List<SessionHistorySession>>();
        // Paths that differ only in letter case are read once. Missing files are skipped without
        // error, and so is any extension other than `.json` or `.txt`.
        foreach (var filePath in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(filePath))
            {
                continue;
            }

            var fileName = Path.GetFileName(filePath);
            // For `.txt` blocks this file-name date is only the last fallback. For `.json` files
            // it is the only date, so a JSON file whose name holds no `yyyy-MM-dd` is dropped.
            var fileDate = ExtractDate(fileName);

            if (string.Equals(Path.GetExtension(filePath), ".json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await using var stream = File.OpenRead(filePath);
                    var session = await JsonSerializer.DeserializeAsync<SessionHistorySession>(
                        stream,
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                    // A JSON session is kept only when the file date is known, `Entries` is
                    // non-null, and it has at least one entry or a non-blank `Start` or `End`.
                    if (fileDate is { } localFileDate && session?.Entries is { } localEntries &&
                        (localEntries.Count > 0 ||
                         !string.IsNullOrWhiteSpace(session.Start) ||
                         !string.IsNullOrWhiteSpace(session.End)))
                    {
                        // The id comes from the parsed file name when that parse succeeds.
                        // Otherwise it is a hash of the file name, so it stays stable across
                        // reads.
                        var explicitSessionId = LocalSessionHistoryStore.TryParseFileName(fileName, out _, out var parsedSessionId)
                            ? parsedSessionId
                            : CreateSessionId(fileName);
                        AddSession(localFileDate, session with { Id = explicitSessionId }, sessionsByDate);
                    }
                }
                catch (JsonException exception)
                {
                    // Only `JsonException` is caught here; I/O errors from opening or reading the
                    // file propagate to the caller.
                    LogHelper.Log($"Invalid local history file: {Path.GetFileName(filePath)}", exception);
                }

                continue;
            }

            if (!string.Equals(Path.GetExtension(filePath), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var text = await File.ReadAllTextAsync(filePath, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            var blocks = ParseSessionBlocks(text);
            for (var index = 0; index < blocks.Count; index++)
            {
                var block = blocks[index];
                // The date is chosen in this order: start label value, end label value, first date
                // anywhere in the body, file name. A block with none of these is skipped.
                var sessionDate = ExtractDate(block.Start) ?? ExtractDate(block.End) ?? ExtractDate(block.Body) ?? fileDate;
                if (sessionDate is not { } resolvedSessionDate)
                {
                    continue;
                }

                var entries = ParseEntries(block.Body);
                // `ParseSessionBlocks` keeps blocks whose body is non-empty. But a body made only
                // of reference lines yields no entries, so such a block is dropped here unless it
                // has a start or end value.
                if (entries.Count == 0 && string.IsNullOrWhiteSpace(block.Start) && string.IsNullOrWhiteSpace(block.End))
                {
                    continue;
                }

                // The block index is part of the identity, so two textually identical blocks in
                // one file still get distinct ids. Editing any field of a block changes its id.
                var identity = FormattableString.Invariant($"{fileName}\n{index}\n{block.Start}\n{block.End}\n{block.SessionName}\n{block.Body}");
                var session = new SessionHistorySession(
                    block.Start,
                    block.End,
                    entries,
                    block.SessionName)
                {
                    Id = CreateSessionId(identity)
                };

                AddSession(resolvedSessionDate, session, sessionsByDate);
            }
        }

        // `OrderBy` is stable, so sessions with equal timestamps keep file-reading order.
        // `GetTimestamp` reads only the date and session from the reference, so the 0 has no
        // effect on ordering.
        return new SessionHistoryDocument(sessionsByDate
            .Select(pair => new SessionHistoryDay(
                pair.Key,
                pair.Value
                    .OrderBy(session => SessionHistorySessionTimeFormatter.GetTimestamp(new SessionHistorySessionReference(pair.Key, 0, session)))
                    .ToArray()))
            .ToList());
    }

    /// <summary>
    /// The first 16 of the 32 hash bytes become the Guid bytes, so equal identity strings always
    /// map to equal Guids.
    /// </summary>
    private static Guid CreateSessionId(string identity)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// A start label line commits the current block and begins a new one. End and name lines set
    /// fields of the current block, and every other line goes to the body. Lines before the first
    /// start label form a block with an empty start. A repeated end or name line overwrites the
    /// earlier value.
    /// </summary>
    private static List<SessionBlock> ParseSessionBlocks(string content)
    {
        var blocks = new List<SessionBlock>();
        var current = new List<string>();
        var start = string.Empty;
        var end = string.Empty;
        string? sessionName = null;

        void Commit()
        {
            var body = string.Join('\n', current).Trim();
            // A block is kept only if its start, end or body is non-blank; a name alone does not
            // keep it.
            if (!string.IsNullOrWhiteSpace(start) || !string.IsNullOrWhiteSpace(end) || body.Length > 0)
            {
                blocks.Add(new SessionBlock(start.Trim(), end.Trim(), body, sessionName));
            }

            start = string.Empty;
            end = string.Empty;
            sessionName = null;
            current.Clear();
        }

        foreach (var line in NormalizeText(content).Split('\n'))
        {
            var startMatch = SessionStartRegex().Match(line);
            if (startMatch.Success)
            {
                Commit();
                start = startMatch.Groups["value"].Value;
                continue;
            }

            var endMatch = SessionEndRegex().Match(line);
            if (endMatch.Success)
            {
                end = endMatch.Groups["value"].Value;
                continue;
            }

            var nameMatch = SessionNameRegex().Match(line);
            if (nameMatch.Success)
            {
                sessionName = nameMatch.Groups["value"].Value.Trim();
                continue;
            }

            current.Add(line);
        }

        Commit();
        return blocks;
    }

    /// <summary>
    /// A role line begins a new entry, and the following unlabeled lines are appended to it. A
    /// stored-screenshot line closes the pending text and becomes its own entry. Any other line
    /// containing references closes the pending text and is discarded. Text before the first role
    /// line becomes an entry with speaker `None`.
    /// </summary>
    private static List<SessionHistoryEntry> ParseEntries(string body)
    {
        var entries = new List<SessionHistoryEntry>();
        var currentText = new StringBuilder();
        SessionHistorySpeaker currentSpeaker = SessionHistorySpeaker.None;
        DateTime? createdAt = null;

        void AddTextEntry()
        {
            var text = currentText.ToString().Trim();
            if (text.Length > 0)
            {
                entries.Add(new SessionHistoryEntry(currentSpeaker, text, null, createdAt));
            }

            // Speaker and timestamp are reset after each flush, so unlabeled lines that follow a
            // screenshot form an entry with speaker `None`.
            currentSpeaker = SessionHistorySpeaker.None;
            createdAt = null;
            currentText.Clear();
        }

        foreach (var line in NormalizeText(body).Split('\n'))
        {
            if (SessionScreenshotReference.TryGetStoredScreenshotPath(line, out var screenshotPath))
            {
                AddTextEntry();
                entries.Add(new SessionHistoryEntry(
                    SessionHistorySpeaker.None,
                    string.Empty,
                    screenshotPath,
                    ParseTimestamp(line.TrimStart())));
                continue;
            }

            if (SessionScreenshotReference.ContainsReferences(line))
            {
                AddTextEntry();
                continue;
            }

            var roleMatch = RoleLineRegex().Match(line);
            if (roleMatch.Success)
            {
                AddTextEntry();
                currentSpeaker = ParseSpeaker(roleMatch.Groups["role"].Value);
                createdAt = ParseTimestamp(roleMatch.Groups["timestamp"].Value);
                currentText.Append(roleMatch.Groups["text"].Value);
                continue;
            }

            if (currentText.Length > 0)
            {
                // `AppendLine` inserts `Environment.NewLine`, so multi-line entry text uses the
                // platform line break, not the `\n` produced by `NormalizeText`.
                currentText.AppendLine();
            }

            currentText.Append(line);
        }

        AddTextEntry();
        return entries;
    }

    /// <summary>
    /// Only the first 19 characters are parsed, so trailing text is ignored. For example,
    /// `2023-01-02 03:04:05 Human:` parses from its first 19 characters. A shorter value or a
    /// different layout gives null.
    /// </summary>
    private static DateTime? ParseTimestamp(string value)
    {
        return value.Length >= 19 &&
               DateTime.TryParseExact(
                   value.AsSpan(0, 19),
                   "yyyy-MM-dd HH:mm:ss",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out var timestamp)
            ? timestamp
            : null;
    }

    /// <summary>
    /// Matching ignores case. `system` has only the English form, and any unknown role maps to
    /// `None`.
    /// </summary>
    private static SessionHistorySpeaker ParseSpeaker(string role)
    {
        return role.ToLowerInvariant() switch
        {
            "человек" or "human" => SessionHistorySpeaker.Human,
            "ии" or "ai" => SessionHistorySpeaker.Ai,
            "интервьюер" or "interviewer" => SessionHistorySpeaker.Interviewer,
            "кандидат" or "candidate" => SessionHistorySpeaker.Candidate,
            "перевод" or "translation" => SessionHistorySpeaker.Translation,
            "system" => SessionHistorySpeaker.System,
            _ => SessionHistorySpeaker.None
        };
    }

    /// <summary>
    /// Only the first date-shaped match is tried. If it is not a real date, such as month 13, null
    /// is returned without looking at later matches.
    /// </summary>
    private static DateOnly? ExtractDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = IsoDateRegex().Match(text);
        return match.Success &&
               DateOnly.TryParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Line endings and Unicode line or paragraph separators all become `\n`. A non-breaking space
    /// becomes a space, and zero-width characters and a leading BOM are removed, so the anchored
    /// regexes match as typed.
    /// </summary>
    private static string NormalizeText(string? text)
    {
        return (text ?? string.Empty)
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\u2028', '\n')
            .Replace('\u2029', '\n')
            .Replace('\u00A0', ' ')
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\u200C", string.Empty, StringComparison.Ordinal)
            .Replace("\u200D", string.Empty, StringComparison.Ordinal)
            .Replace("\u2060", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// The value runs to the end of the line and must be non-empty. The label match ignores case
    /// and leading whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*Старт\s+сессии:\s*(?<value>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SessionStartRegex();

    [GeneratedRegex(@"^\s*Окончание\s+сессии:\s*(?<value>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SessionEndRegex();

    [GeneratedRegex(@"^\s*Название\s+сессии:\s*(?<value>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SessionNameRegex();

    /// <summary>
    /// An optional leading timestamp is followed by a role and a colon, with the text part
    /// optional. A role line with no text still starts an entry, but that entry is kept only if
    /// later lines add text.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(?<timestamp>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2})\s+)?(?<role>Человек|ИИ|Интервьюер|Кандидат|Перевод|Human|AI|Interviewer|Candidate|Translation|System):(?:\s*(?<text>.*))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RoleLineRegex();

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex IsoDateRegex();

    /// <summary>
    /// Creates the day's list the first time a date is seen, then appends to it in call order.
    /// </summary>
    private static void AddSession(
        DateOnly date,
        SessionHistorySession session,
        SortedDictionary<DateOnly, List<SessionHistorySession>> sessionsByDate)
    {
        if (!sessionsByDate.TryGetValue(date, out var sessions))
        {
            sessions = [];
            sessionsByDate.Add(date, sessions);
        }

        sessions.Add(session);
    }

    private sealed record SessionBlock(string Start, string End, string Body, string? SessionName);
}
