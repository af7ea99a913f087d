using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models;

/// <summary>
/// A score with an optional comment from the whole-history analysis.
/// </summary>
internal sealed record SessionHistoryStatisticsScore
{
    /// <summary>
    /// Accepts the score as a JSON number or a numeric string, so both 7.5 and "7.5" read as 7.5. A
    /// missing or null score stays null.
    /// </summary>
    [JsonPropertyName("score")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public double? Score { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }
}

/// <summary>
/// Recurring patterns the whole-history analysis found in the Q&amp;A.
/// </summary>
internal sealed record SessionHistoryStatisticsPatterns
{
    /// <summary>
    /// These lists have no default, so a key absent from the JSON leaves its property null despite
    /// the non-nullable type.
    /// </summary>
    [JsonPropertyName("themes")]
    public IReadOnlyList<SessionHistoryStatisticsTheme> Themes { get; init; }

    [JsonPropertyName("recurring_patterns")]
    public IReadOnlyList<SessionHistoryStatisticsPattern> RecurringPatterns { get; init; }

    [JsonPropertyName("key_insights")]
    public IReadOnlyList<string> KeyInsights { get; init; }
}

/// <summary>
/// One theme found across the history, with a score.
/// </summary>
internal sealed record SessionHistoryStatisticsTheme
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("score")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public double? Score { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }
}

/// <summary>
/// A recurring pattern in the answers, with its type and an explanation.
/// </summary>
internal sealed record SessionHistoryStatisticsPattern
{
    [JsonPropertyName("pattern")]
    public string? Pattern { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("explanation")]
    public string? Explanation { get; init; }
}

/// <summary>
/// A question, the candidate's answer and a better answer for it.
/// </summary>
internal sealed record SessionHistoryStatisticsImprovement
{
    [JsonPropertyName("question")]
    public string? Question { get; init; }

    [JsonPropertyName("candidate_answer")]
    public string? CandidateAnswer { get; init; }

    [JsonPropertyName("better_answer")]
    public string? BetterAnswer { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }
}

/// <summary>
/// The recorded sessions, grouped by day.
/// </summary>
internal sealed record SessionHistoryDocument(IReadOnlyList<SessionHistoryDay> Days)
{
    /// <summary>
    /// The dates of the days in the document.
    /// </summary>
    public IReadOnlyList<DateOnly> AvailableDates => Days.Select(day => day.Date).ToList();

    /// <summary>
    /// Each reference carries the session's position within its own day. The index restarts at 0
    /// for every day, so it is unique only together with the date. The sequence is lazy and rebuilt
    /// on every enumeration.
    /// </summary>
    public IEnumerable<SessionHistorySessionReference> Sessions =>
        Days.SelectMany(day => day.Sessions.Select((session, index) =>
            new SessionHistorySessionReference(day.Date, index, session)));
}

/// <summary>
/// The sessions saved on one day.
/// </summary>
internal sealed record SessionHistoryDay(DateOnly Date, IReadOnlyList<SessionHistorySession> Sessions);
