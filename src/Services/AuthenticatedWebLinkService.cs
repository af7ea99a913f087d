using System.Diagnostics;
using System.Net.Http;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Opens site pages of the signed-in user's account. The link carries a one-time ticket from
/// POST /api/account/web-ticket so the page can sign the user in; without a ticket the page asks
/// for the login itself.
/// </summary>
internal static class AuthenticatedWebLinkService
{
    private sealed record TicketResponse(string? Ticket);

    public static TimeSpan AccountPageTicketTimeout { get; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// buildPath gets the current backend origin and returns the site path with its query.
    /// </summary>
    public static async Task<string> BuildDirectOpenUrlAsync(Func<string, string> buildPath, TimeSpan? ticketTimeout = null)
    {
        var url = Const.SITE_SERVER_URI.TrimEnd('/') + buildPath(ExternalPageContext.CurrentServerUri);
        try
        {
            using var cancellation = new CancellationTokenSource(ticketTimeout ?? AccountPageTicketTimeout);
            var response = await BackendRequest.SendAsync<TicketResponse>(
                HttpMethod.Post, "/api/account/web-ticket", cancellationToken: cancellation.Token).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(response?.Ticket))
            {
                url += (url.Contains('?') ? "&" : "?") + "ticket=" + Uri.EscapeDataString(response.Ticket);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("[WebLink] Account page ticket request failed: " + ex.Message, ex);
        }

        return url;
    }

    public static void OpenUrl(string url)
    {
        LogHelper.Log("[WebLink] Opening external page.");
        // Shell execute is needed for a URL to open in the default browser on .NET Core.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
