using System.Net.Http;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Reads and sets the Telegram account linked to the user and whether the link was confirmed.
/// </summary>
internal sealed class TelegramApiClient
{
    private sealed record TelegramResponse(string? Telegram, bool Approved);

    public async Task<(string Telegram, bool Approved)> GetTelegramAsync(string userId)
    {
        var response = await BackendRequest.SendAsync<TelegramResponse>(
            HttpMethod.Get, "/api/telegram" + BackendRequest.Query(("userId", userId))).ConfigureAwait(false);
        return (response?.Telegram ?? string.Empty, response?.Approved == true);
    }

    /// <summary>
    /// Links the Telegram nickname to the account (empty unlinks); the link is approved once the
    /// user writes to the bot from that account.
    /// </summary>
    public Task SetTelegramAsync(string userId, string telegram) =>
        BackendRequest.SendAsync(HttpMethod.Post, "/api/telegram", new { userId, telegram });
}
