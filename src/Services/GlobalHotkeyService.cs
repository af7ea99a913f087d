namespace Melvalin.Avalonia.Services;

/// <summary>
/// System-wide hotkeys (RegisterHotKey) are a Windows feature; the main window keeps one
/// reference for them. Its local hotkeys work on every platform through the window's own key
/// handling.
/// </summary>
internal sealed class GlobalHotkeyService
{
}
