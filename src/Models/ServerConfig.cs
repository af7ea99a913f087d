namespace Melvalin.Avalonia.Models;

/// <summary>
/// Client settings served by the backend (GET /api/config). Every field is optional; a missing
/// per-model size falls back to the general one.
/// </summary>
internal sealed class ServerConfig
{
    public string? SecretKey { get; set; }

    public int HistorySize { get; set; } = 20;

    public int ScreenShotHistorySize { get; set; } = 4;

    public int CombinedSttPreRollMs { get; set; } = 300;

    public int QuestionInputMaxLength { get; set; } = 4000;

    public int MaxShotsPerRequest { get; set; } = 5;

    public Dictionary<SttModel, int>? HistorySizes { get; set; }

    public Dictionary<SttModel, int>? ScreenShotHistorySizes { get; set; }
}
