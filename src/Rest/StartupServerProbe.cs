/*
 * Tries candidate backend origins in the given order by fetching each one's server config, and
 * returns the first origin that answers together with that config. Failed origins are logged and
 * skipped, and null means none answered.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

internal sealed class StartupServerProbeResult
{
    public string? ServerUri { get; set; }

    public ServerConfig Config { get; set; } = new();
}

/// <summary>
/// Asks each candidate origin for its config, in order; the first that answers is the server.
/// </summary>
internal static class StartupServerProbe
{
    public static async Task<StartupServerProbeResult?> FindAvailableServerAsync(IEnumerable<string>? serverUris)
    {
        // A null list is treated as empty, so the method returns null without sending any request.
        foreach (var serverUri in serverUris ?? [])
        {
            try
            {
                // Probes run one after another without cancellation, so a slow origin holds back
                // the next candidate until its request ends.
                var config = await ServerConfigRestService.GetServerConfigAsync(serverUri, CancellationToken.None).ConfigureAwait(false);
                LogHelper.Log($"[StartupServerProbe] Server available. host={serverUri}");
                return new StartupServerProbeResult { ServerUri = serverUri, Config = config };
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[StartupServerProbe] Server not available. host={serverUri}, error={ex.Message}");
            }
        }

        return null;
    }
}
