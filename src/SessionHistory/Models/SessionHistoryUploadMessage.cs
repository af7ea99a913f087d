using System.Text.Json.Serialization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.SessionHistory.Models;

internal sealed class SessionHistoryUploadMessage
{
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Written as the member name only under SessionHistoryJson.Options, which adds
    /// JsonStringEnumConverter.
    /// </summary>
    [JsonPropertyName("role")]
    public ChatRole Role { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("screenshotId")]
    public string? ScreenshotId { get; init; }
}
