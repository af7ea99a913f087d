using System.Collections.Concurrent;
using System.Diagnostics;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia;

/// <summary>
/// Process-wide state shared by windows and services: the settings store, the signed-in user and
/// the state of the running session.
/// </summary>
internal static class AppState
{
    public static JsonConfigStore Config { get; set; } = JsonConfigStore.Load();

    public static RuntimeConfiguration? RuntimeConfig { get; set; }

    public static string UserId { get; set; } = string.Empty;

    public static string Email { get; set; } = string.Empty;

    public static string NickName { get; set; } = string.Empty;

    public static bool IsAuthenticated { get; set; }

    public static bool VmDetected { get; set; }

    public static ApplicationMode ApplicationMode { get; set; }

    /// <summary>
    /// Messages raised before the chat exists; MainWindow shows them once it is ready.
    /// </summary>
    public static ConcurrentQueue<(string Text, SystemMessageType Type)> PendingSystemMessages { get; set; } = new();

    public static List<byte[]> LastScreenShotBytesBatch { get; set; } = new();

    public static byte[]? LastScreenShotBytes { get; set; }

    public static bool ScreenShotBySelection { get; set; }

    public static bool ScreenShotByPlugin { get; set; }

    public static bool ScreenShotCodeReview { get; set; }

    public static bool WindowFullyHidden { get; set; }

    public static string SessionId { get; set; } = string.Empty;

    public static Stopwatch Stopwatch { get; set; } = new();

    public static bool SessionInProgress { get; set; }

    public static bool TeleprompterInProgress { get; set; }

    public static string SessionHistoryName { get; set; } = string.Empty;

    public static DateTime SessionStartedAt { get; set; }

    public static bool SessionHistoryEnabled { get; set; }

    public static bool SessionHistoryFinalizing { get; set; }

    public static int AskedQuestionsCount { get; set; }

    public static AnswerProcessor? AnswerProcessor { get; set; }

    public static ScreenShotService? ScreenShotService { get; set; }

    /// <summary>
    /// The answer model in use: the custom API model when the user's own key is used, else the
    /// selected service model.
    /// </summary>
    public static CurrentAiModel CurrentModel
    {
        get
        {
            var config = RuntimeConfig ?? ReloadRuntimeConfig(false);
            return new CurrentAiModel(config.UseCustomApiKey && !string.IsNullOrWhiteSpace(config.CustomAiModelName)
                ? config.CustomAiModelName
                : config.AiModel);
        }
    }

    /// <summary>
    /// Reads config.json again and makes the result the current runtime configuration. With false
    /// the configured audio device names are taken as stored, without asking the device list.
    /// </summary>
    public static RuntimeConfiguration ReloadRuntimeConfig(bool forceReloadFromFile = true)
    {
        RuntimeConfig = RuntimeConfiguration.Load(forceReloadFromFile);
        return RuntimeConfig;
    }
}

internal sealed record CurrentAiModel(string Name);
