namespace Melvalin.Avalonia.Models;

/// <summary>
/// ShouldShow is true when some of AvailableVersions (all versions newer than this one) were
/// neither announced nor ignored yet.
/// </summary>
internal sealed class UpdateCheckResult
{
    public bool ShouldShow { get; set; }

    public List<ClientVersionDto> AvailableVersions { get; set; } = new();
}
