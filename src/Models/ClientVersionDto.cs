namespace Melvalin.Avalonia.Models;

/// <summary>
/// A client version the update check offers.
/// </summary>
public sealed class ClientVersionDto
{
    public string? VersionId { get; set; }
    public string? Description { get; set; }
}
