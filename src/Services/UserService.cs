using System.Net.Http;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Looks up the short user number shown in the settings (the id support staff asks for).
/// </summary>
internal sealed class UserService
{
    private sealed record UiUserIdResponse(string? UiUserId);

    public async Task<string?> GetUiUserIdAsync(string userId)
    {
        var response = await BackendRequest.SendAsync<UiUserIdResponse>(
            HttpMethod.Get, "/api/users/ui-id" + BackendRequest.Query(("userId", userId))).ConfigureAwait(false);
        return response?.UiUserId;
    }
}
