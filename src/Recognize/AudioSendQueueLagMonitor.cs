using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// Watches how far audio sending and capture processing fall behind real time, and tells the user
/// about lag and connection trouble: a finding of each kind is logged and shown in the chat at most
/// once per 30 seconds.
/// </summary>
internal sealed class AudioSendQueueLagMonitor
{
    /// <summary>Three seconds of 16 kHz 16-bit mono PCM.</summary>
    private const long LagBytes = 3 * 32000;
    private static readonly TimeSpan LagAge = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WarningInterval = TimeSpan.FromSeconds(30);

    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly string _owner;
    private readonly Dictionary<string, DateTime> _lastWarningAt = new();

    public AudioSendQueueLagMonitor(AvaloniaChatMessageHandler chatMessageHandler, string owner)
    {
        _chatMessageHandler = chatMessageHandler;
        _owner = owner;
    }

    public void WarnConnectionIssue(string? reason)
    {
        Warn("connection", $"STT connection issue: {reason ?? "not specified"}", "Проблемы с соединением: распознавание речи может задерживаться.");
    }

    /// <summary>After an enqueue: lag when three seconds of audio wait, or the oldest chunk waited three seconds.</summary>
    public void CheckQueue(long queuedBytes, long oldestEnqueuedAtTicks)
    {
        var age = oldestEnqueuedAtTicks > 0 ? DateTime.UtcNow - new DateTime(oldestEnqueuedAtTicks, DateTimeKind.Utc) : TimeSpan.Zero;
        if (queuedBytes >= LagBytes || age >= LagAge)
            WarnSendLag($"queuedBytes={queuedBytes}, oldestAgeMs={(long)age.TotalMilliseconds}");
    }

    /// <summary>After a dequeue: lag when the chunk waited three seconds before being sent.</summary>
    public void CheckDequeuedChunk(long enqueuedAtTicks, long remainingQueuedBytes)
    {
        if (enqueuedAtTicks <= 0) return;
        var age = DateTime.UtcNow - new DateTime(enqueuedAtTicks, DateTimeKind.Utc);
        if (age >= LagAge || remainingQueuedBytes >= LagBytes)
            WarnSendLag($"chunkAgeMs={(long)age.TotalMilliseconds}, remainingQueuedBytes={remainingQueuedBytes}");
    }

    public void WarnCaptureProcessingLag(string detail)
    {
        Warn("capture", "Audio capture processing lags: " + detail, "Обработка звука не успевает за записью: распознавание может задерживаться.");
    }

    private void WarnSendLag(string detail)
    {
        Warn("send", "Audio sending lags: " + detail, "Отправка звука на сервер отстаёт. Проверьте интернет-соединение.");
    }

    private void Warn(string kind, string logText, string russianText)
    {
        var now = DateTime.UtcNow;
        lock (_lastWarningAt)
        {
            if (_lastWarningAt.TryGetValue(kind, out var last) && now - last < WarningInterval) return;
            _lastWarningAt[kind] = now;
        }
        LogHelper.Log($"[{_owner}] {logText}");
        _chatMessageHandler.ShowSystemMessage(TranslationManager.TranslateUiText(russianText), SystemMessageType.Warning);
    }
}
