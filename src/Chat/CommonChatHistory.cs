/*
 * Keeps one ordered list of chat messages, covering interviewer, candidate, AI, translation and
 * screenshot entries, and builds the context windows and session records that other code reads
 * from it. Callers add a message, keep the returned index, and later update or mark that entry
 * deleted by index. Reads that feed a model start at a context cutoff index moved by ClearContext.
 * Before reading, most of these reads mark AI placeholder messages as deleted. Reset moves
 * surviving messages into a persistent buffer, and TakeHistoryEntries later drains that buffer
 * together with the live list.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Единая история диалога: собеседник + ИИ + перевод.
/// </summary>
internal sealed class CommonChatHistory
{
    public IReadOnlyList<ChatMessage> History => _history;

    /// <summary>
    /// Is -1 when the history is empty.
    /// </summary>
    public int LastIndex => _history.Count - 1;

    /// <summary>
    /// Messages longer than this count as weight 1 in weighted selection; shorter ones count as a
    /// fraction of it.
    /// </summary>
    private const int MessageLengthUnit = 150;
    private const double MinMessageWeight = 0.1;
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// Holds messages from earlier Reset calls until TakeHistoryEntries clears it; translation
    /// lookups also read it.
    /// </summary>
    private readonly List<ChatMessage> _persistent = new();
    /// <summary>
    /// Reads that build model context skip history entries before this index.
    /// </summary>
    private int _contextCutoffIndex;

    /// <summary>
    /// The returned index is what Update, MarkDeleted and GetHistoryBefore expect.
    /// </summary>
    public int Add(string text, ChatRole role)
    {
        _history.Add(new ChatMessage(text, role));
        return _history.Count - 1;
    }

    public ChatMessage AddScreenshotReference(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // Path.GetFullPath resolves a relative path against the current directory at call time.
        var msg = new ChatMessage(string.Empty, ChatRole.INTERVIEWER) { LocalScreenshotPath = Path.GetFullPath(filePath) };
        _history.Add(msg);
        return msg;
    }

    /// <summary>
    /// An out-of-range index is silently ignored, and MarkDeleted below behaves the same way.
    /// </summary>
    public void Update(int index, string text)
    {
        if (index >= 0 && index < _history.Count)
        {
            _history[index].Text = text;
        }
    }

    public void MarkDeleted(int index)
    {
        if (index >= 0 && index < _history.Count)
        {
            _history[index].IsDeleted = true;
        }
    }

    /// <summary>
    /// Deleted messages are dropped for good, and the cutoff returns to 0 because indexes restart
    /// on the emptied list.
    /// </summary>
    public void Reset()
    {
        _persistent.AddRange(_history.Where(x => !x.IsDeleted));
        _history.Clear();
        _contextCutoffIndex = 0;
    }

    /// <summary>
    /// The index is exclusive. With cutoff 3 and index 7, positions 3 to 6 are taken before
    /// translation and screenshot entries are filtered out.
    /// </summary>
    public List<ChatHistoryMessage> GetHistoryBefore(int index, int maxCount)
    {
        MarkPlaceholderMessagesAsDeleted();
        if (index <= _contextCutoffIndex || maxCount <= 0)
        {
            return new List<ChatHistoryMessage>();
        }

        var messages = _history
            .Skip(_contextCutoffIndex)
            .Take(index - _contextCutoffIndex)
            .Where(x => x.Role != ChatRole.TRANSLATE && !x.IsScreenshotReference)
            .ToList();

        return SelectHistory(messages, maxCount);
    }

    public List<ChatHistoryMessage> GetLastChatHistory(int maxCount, bool includeTranslation = false)
    {
        MarkPlaceholderMessagesAsDeleted();
        if (maxCount <= 0)
        {
            return new List<ChatHistoryMessage>();
        }

        var messages = _history
            .Skip(_contextCutoffIndex)
            .Where(x =>
                (includeTranslation || x.Role != ChatRole.TRANSLATE)
                && !x.IsScreenshotReference)
            .ToList();

        return SelectHistory(messages, maxCount);
    }

    /// <summary>
    /// Scans persistent and live messages from newest to oldest and stops at the first assistant or
    /// translation message. It keeps the non-blank user-side texts in that last run in
    /// chronological order.
    /// </summary>
    public List<string> GetUserHistoryForTranslation()
    {
        MarkPlaceholderMessagesAsDeleted(_persistent);
        MarkPlaceholderMessagesAsDeleted(_history);

        return _persistent.Concat(_history)
            .Reverse()
            .Where(message => !message.IsDeleted && !message.IsScreenshotReference)
            .TakeWhile(message => message.Role != ChatRole.ASSISTANT
                && message.Role != ChatRole.TRANSLATE)
            .Where(message => message.Role.IsUserSide() && !string.IsNullOrWhiteSpace(message.Text))
            .Select(message => message.Text)
            .Reverse()
            .ToList();
    }

    /// <summary>
    /// This read ignores the context cutoff and searches the whole live list. The returned text is
    /// trimmed.
    /// </summary>
    public string GetLastMessageTextByRole(ChatRole role)
    {
        MarkPlaceholderMessagesAsDeleted();
        for (var index = _history.Count - 1; index >= 0; index--)
        {
            var message = _history[index];
            if (!message.IsDeleted && !message.IsScreenshotReference && message.Role == role && !string.IsNullOrWhiteSpace(message.Text))
            {
                return message.Text.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the other reads, this does not mark placeholders first. It skips user-side texts
    /// starting with the given prefix.
    /// </summary>
    public int GetValidQuestionIndex()
    {
        for (var i = _history.Count - 1; i >= 0; i--)
        {
            var msg = _history[i];
            if (msg.Role.IsUserSide() && !msg.IsDeleted && !msg.IsScreenshotReference && !msg.Text.StartsWith("Слушаю.", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
    public ChatHistoryMessage GetLastMessage(bool includeTranslation)
    {
        MarkPlaceholderMessagesAsDeleted();
        var last = _history.LastOrDefault(x => !x.IsDeleted
                                               && !x.IsScreenshotReference
                                               && (includeTranslation || x.Role != ChatRole.TRANSLATE));
        return last == null ? null : new ChatHistoryMessage { Role = last.Role, Content = last.Text };
    }

    /// <summary>
    /// An out-of-range index yields an empty string rather than null.
    /// </summary>
    public string GetMessageByIndex(int index)
    {
        if (index < 0 || index >= _history.Count)
        {
            return string.Empty;
        }

        return _history[index].Text;
    }


    /// <summary>
    /// Each message is returned only once, because IsQueuedForHistory is set on it and filtered out
    /// on later calls. The output is ordered by CreatedAt across both lists.
    /// </summary>
    public IReadOnlyList<SessionHistoryEntry> TakeHistoryEntries()
    {
        MarkPlaceholderMessagesAsDeleted(_persistent);
        MarkPlaceholderMessagesAsDeleted(_history);

        var entries = _persistent.Concat(_history)
            .Where(x => !x.IsDeleted && !x.IsQueuedForHistory)
            .OrderBy(x => x.CreatedAt)
            .ToList();
        var result = new List<SessionHistoryEntry>(entries.Count);

        foreach (var message in entries)
        {
            // A screenshot reference gets no speaker whatever its role, and any role not listed
            // maps to Interviewer.
            var speaker = message.IsScreenshotReference
                ? SessionHistorySpeaker.None : message.Role switch
                {
                    ChatRole.ASSISTANT => SessionHistorySpeaker.Ai,
                    ChatRole.TRANSLATE => SessionHistorySpeaker.Translation,
                    ChatRole.CANDIDATE => SessionHistorySpeaker.Candidate,
                    ChatRole.SYSTEM => SessionHistorySpeaker.System,
                    _ => SessionHistorySpeaker.Interviewer
                };

            result.Add(new SessionHistoryEntry(
                speaker,
                message.Text,
                message.LocalScreenshotPath,
                message.CreatedAt));

            message.IsQueuedForHistory = true;
        }

        // Persistent messages are now flagged, so clearing the buffer loses nothing that has not
        // been reported.
        _persistent.Clear();
        return result;
    }

    /// <summary>
    /// Moves the cutoff and then appends a marker message. The marker lies inside the new window
    /// but is filtered out by both selection paths. With 10 messages and preserveFromIndex 12, the
    /// cutoff clamps to 10.
    /// </summary>
    public void ClearContext(string message = null, int? preserveFromIndex = null)
    {
        var contextMessage = string.IsNullOrWhiteSpace(message) ? Const.CONTEXT_CLEARED_MESSAGE : message;
        _contextCutoffIndex = preserveFromIndex.HasValue
            ? Math.Clamp(preserveFromIndex.Value, 0, _history.Count)
            : _history.Count;
        _history.Add(new ChatMessage(contextMessage, ChatRole.ASSISTANT) { IsContextCutoffMarker = true });
    }

    private void MarkPlaceholderMessagesAsDeleted()
    {
        MarkPlaceholderMessagesAsDeleted(_history);
    }

    /// <summary>
    /// Only assistant messages that are not already deleted are checked; matching is trimmed and
    /// case-insensitive.
    /// </summary>
    private static void MarkPlaceholderMessagesAsDeleted(IEnumerable<ChatMessage> messages)
    {
        foreach (var message in messages)
        {
            if (message.Role == ChatRole.ASSISTANT && !message.IsDeleted && IsPlaceholder(message.Text))
            {
                message.IsDeleted = true;
            }
        }
    }

    private static bool IsPlaceholder(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmedText = text.Trim();
        return string.Equals(trimmedText, Const.REQUEST_ANSWER_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmedText, Const.REQUEST_ANSWER_THINKING_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmedText, Const.REQUEST_SHOT_PLACEHOLDER, StringComparison.OrdinalIgnoreCase);
    }

    private static List<ChatHistoryMessage> SelectHistory(List<ChatMessage> messages, int maxCount)
    {
        if (!ShouldUseWeightedHistory())
        {
            return TakeLastSimple(messages, maxCount);
        }

        return TakeLastWeighted(messages, maxCount);
    }

    /// <summary>
    /// Weighted selection applies only when the runtime config uses the multi-language speech model
    /// in silence mode. A null config falls back to simple selection.
    /// </summary>
    private static bool ShouldUseWeightedHistory()
    {
        var config = AppState.RuntimeConfig;
        return config != null && config.SttModel == SttModel.MULTI_LANG && config.MultiLangModelMode == MultilLangModelMode.BY_SILENCE;
    }

    /// <summary>
    /// Here maxCount is a plain message count.
    /// </summary>
    private static List<ChatHistoryMessage> TakeLastSimple(List<ChatMessage> messages, int maxCount)
    {
        var filtered = messages
            .Where(x => !x.IsDeleted
                        && !x.IsContextCutoffMarker
                        && !x.IsScreenshotReference)
            .ToList();

        return filtered
            .TakeLast(Math.Max(0, maxCount))
            .Select(x => new ChatHistoryMessage { Role = x.Role, Content = x.Text })
            .ToList();
    }

    /// <summary>
    /// Here maxCount is a weight budget. Selection walks from the newest message and keeps the one
    /// that reaches the budget. With a budget of 2, a 300-character newest message weighs 1 and a
    /// 150-character one before it weighs 1.0, so the total of 2.0 stops after two messages.
    /// </summary>
    private static List<ChatHistoryMessage> TakeLastWeighted(List<ChatMessage> messages, int maxCount)
    {
        if (messages.Count == 0 || maxCount <= 0)
        {
            return new List<ChatHistoryMessage>();
        }

        var filtered = messages
            .Where(x => !x.IsDeleted
                        && !x.IsContextCutoffMarker
                        && !x.IsScreenshotReference)
            .ToList();

        var selected = new List<ChatMessage>();
        var totalWeight = 0d;

        for (var i = filtered.Count - 1; i >= 0; i--)
        {
            var msg = filtered[i];
            var weight = CalculateMessageWeight(msg.Text?.Length ?? 0);
            totalWeight += weight;
            selected.Add(msg);

            if (totalWeight >= maxCount)
            {
                break;
            }
        }

        // Selection ran newest first, so reversing restores chronological order for the caller.
        selected.Reverse();
        return selected
            .Select(x => new ChatHistoryMessage { Role = x.Role, Content = x.Text })
            .ToList();
    }

    /// <summary>
    /// A 30-character text weighs 0.2. A 10-character text computes to about 0.067 and is raised to
    /// the 0.1 floor, and empty or null text also weighs 0.1, so even blank messages use up budget.
    /// </summary>
    private static double CalculateMessageWeight(int length)
    {
        if (length > MessageLengthUnit)
        {
            return 1;
        }

        if (length > 0)
        {
            return Math.Max(MinMessageWeight, length / (double)MessageLengthUnit);
        }

        return MinMessageWeight;
    }
}
