using System.Net.Http;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Sends the user's problem report; throws when the server does not accept it.
/// </summary>
internal sealed class ProblemReportApiService
{
    public async Task SendAsync(string userId, string message)
    {
        await BackendRequest.SendAsync(HttpMethod.Post, "/api/problem-report", new
        {
            userId,
            message,
            appVersion = Const.VERSION,
            domain = Const.CLIENT_DOMAIN.ToString()
        }).ConfigureAwait(false);
    }
}
