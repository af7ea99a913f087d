using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.SessionHistory.Models;

/// <summary>
/// Body of one uploaded session; its DateTime fields use the fixed local-time format only when
/// written with SessionHistoryJson.Options.
/// </summary>
internal sealed class SessionHistoryUpload
{
    [JsonPropertyName("sessionName")]
    public string? SessionName { get; set; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("startedAt")]
    public DateTime StartedAt { get; init; }

    [JsonPropertyName("endedAt")]
    public DateTime EndedAt { get; init; }

    [JsonPropertyName("messages")]
    public List<SessionHistoryUploadMessage> Messages { get; init; } = [];
}
