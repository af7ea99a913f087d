namespace Melvalin.Avalonia.Services;

/// <summary>
/// The virtual cursor that stands in for the real one while mouse cursor protection runs, a
/// Windows feature (see MouseCursorProtection); the main window keeps one reference for it.
/// </summary>
internal sealed class VirtualCursorService
{
}
