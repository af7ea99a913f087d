using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The server config last received, with the values the client derives from it.
/// </summary>
internal sealed class GlobalServerConfig
{
    public static GlobalServerConfig Instance { get; } = new();

    public ServerConfig Config { get; private set; } = new();

    public void SetConfigAndApply(ServerConfig? config)
    {
        if (config is null)
        {
            return;
        }

        Config = config;
        LogHelper.Log($"[GlobalServerConfig] Applied. historySize={config.HistorySize}, maxShots={config.MaxShotsPerRequest}");
    }

    public int GetCombinedSttPreRollMs() => Math.Max(0, Config.CombinedSttPreRollMs);

    public int GetEffectiveQuestionInputMaxLength() => Config.QuestionInputMaxLength;

    public int GetMaxShotsPerRequest() => Math.Max(1, Config.MaxShotsPerRequest);

    public int GetScreenShotHistorySize(SttModel sttModel) =>
        Math.Max(0, Config.ScreenShotHistorySizes is { } sizes && sizes.TryGetValue(sttModel, out var size)
            ? size
            : Config.ScreenShotHistorySize);

    /// <summary>
    /// With the user's own API key a stored CustomApiHistorySize (0 or more) wins over the server's.
    /// </summary>
    public int GetEffectiveHistorySize(SttModel sttModel)
    {
        var runtime = AppState.RuntimeConfig;
        if (runtime is { UseCustomApiKey: true, CustomApiHistorySize: >= 0 })
        {
            return runtime.CustomApiHistorySize;
        }

        return Math.Max(0, Config.HistorySizes is { } sizes && sizes.TryGetValue(sttModel, out var size)
            ? size
            : Config.HistorySize);
    }
}
