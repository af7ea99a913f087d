namespace Melvalin.Avalonia.Models;

/// <summary>
/// An audio device as the settings list shows it.
/// </summary>
internal sealed class AudioDeviceOption
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }

    public override string ToString() => DisplayName;
}
