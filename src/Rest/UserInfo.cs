using System.Buffers.Text;
using System.Text.Json;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// The signed-in user and the backend token of the session.
/// </summary>
internal sealed class UserInfo
{
    public string UserId { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

internal static class JwtTokenHelper
{
    /// <summary>
    /// True for a token of three dot-separated parts whose payload is JSON with an "exp" (Unix
    /// seconds) still in the future. The signature is the backend's to check.
    /// </summary>
    public static bool IsTokenValid(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
            return false;

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            return payload.RootElement.TryGetProperty("exp", out var exp) &&
                   exp.TryGetInt64(out var seconds) &&
                   DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
