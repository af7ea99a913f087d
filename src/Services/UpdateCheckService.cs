using System.Net.Http;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Asks the backend for newer client versions and remembers which were announced
/// (config ShownUpdateVersions) so each is announced once.
/// </summary>
internal sealed class UpdateCheckService
{
    private const string ShownVersionsKey = "ShownUpdateVersions";

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var response = await BackendRequest.SendAsync<UpdateResponseDto>(HttpMethod.Get, "/api/client-versions" + BackendRequest.Query(
                ("version", Const.VERSION),
                ("domain", Const.CLIENT_DOMAIN.ToString()),
                ("os", ClientEnvironmentService.GetClientOperatingSystem()))).ConfigureAwait(false);
            var current = UpdateVersionHelper.Parse(Const.VERSION);
            var newer = (response?.AvailableVersions ?? new())
                .Where(version => UpdateVersionHelper.Parse(version.VersionId) > current)
                .ToList();
            var ignored = UpdateVersionHelper.Parse(AppState.Config.GetString("LastIgnoredUpdateVersion", string.Empty));
            var shown = GetShownVersionIds();
            var unseen = newer.Where(version =>
                UpdateVersionHelper.Parse(version.VersionId) > ignored && !shown.Contains(version.VersionId?.Trim() ?? string.Empty));
            return new UpdateCheckResult
            {
                ShouldShow = response?.NewVersionAvailable == true && unseen.Any(),
                AvailableVersions = newer
            };
        }
        catch (Exception ex)
        {
            LogHelper.Log("[UpdateCheck] Update check failed: " + ex.Message, ex);
            return new UpdateCheckResult();
        }
    }

    public void MarkUpdatesShown(List<ClientVersionDto> availableUpdateVersions)
    {
        var shown = GetShownVersionIds();
        shown.UnionWith(availableUpdateVersions
            .Select(version => version.VersionId?.Trim())
            .Where(id => !string.IsNullOrEmpty(id))
            .Cast<string>());
        AppState.Config.SetString(ShownVersionsKey, string.Join(",", shown));
        AppState.Config.Save();
    }

    private static HashSet<string> GetShownVersionIds() =>
        AppState.Config.GetString(ShownVersionsKey, string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
