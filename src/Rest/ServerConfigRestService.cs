using System.Net.Http;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Reads the client settings the backend serves at GET /api/config.
/// </summary>
internal static class ServerConfigRestService
{
    private static readonly HttpClient ProbeClient = HttpClientProvider.CreateClient(TimeSpan.FromSeconds(5));

    public static async Task<ServerConfig> GetServerConfigAsync()
    {
        return await BackendRequest.SendAsync<ServerConfig>(HttpMethod.Get, "/api/config").ConfigureAwait(false)
               ?? throw new InvalidOperationException("Empty server config");
    }

    /// <summary>
    /// One attempt against the given origin, with a short timeout; used by the startup probe.
    /// </summary>
    internal static async Task<ServerConfig> GetServerConfigAsync(string serverUri, CancellationToken cancellationToken)
    {
        using var response = await ProbeClient.GetAsync(serverUri.TrimEnd('/') + "/api/config", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(text, BackendRequest.JsonOptions)
               ?? throw new InvalidOperationException("Empty server config");
    }
}
