using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Orders client versions by their dotted number ("1.4.10" after "1.4.9"); unreadable ids last.
/// </summary>
internal static class UpdateVersionHelper
{
    public static IEnumerable<ClientVersionDto> SortVersions(IReadOnlyList<ClientVersionDto> availableVersions) =>
        availableVersions.OrderByDescending(version => Parse(version.VersionId));

    public static ClientVersionDto? GetLatest(List<ClientVersionDto> availableVersions) =>
        SortVersions(availableVersions).FirstOrDefault();

    internal static Version Parse(string? versionId)
    {
        var text = versionId?.Trim().TrimStart('v', 'V') ?? string.Empty;
        return Version.TryParse(text, out var version) ? version : new Version(0, 0);
    }
}
