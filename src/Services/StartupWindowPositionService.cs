/*
 * At startup, checks that the saved main-window position still falls on a connected screen. If it
 * does not, both coordinates are reset to -1 in the settings object and in AppState.Config, the
 * config is saved, and the reset is logged. Returns true only when such a reset happened.
 */
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal static class StartupWindowPositionService
{
    public static bool ResetMainWindowPositionIfOutsideScreens(StartupVisualSettings settings, Screens screens)
    {
        if (!HasConfiguredPosition(settings) || IsConfiguredPositionVisible(settings, screens))
            return false;

        settings.WindowLeft = -1;
        settings.WindowTop = -1;
        AppState.Config.SetDouble("WindowLeft", -1);
        AppState.Config.SetDouble("WindowTop", -1);
        AppState.Config.Save();
        LogHelper.Log("[Startup] Saved main window position is outside current screens. Position reset to defaults.");
        return true;
    }

    private static bool HasConfiguredPosition(StartupVisualSettings settings)
    {
        // Either coordinate at -1 means no saved position. Example: (-1, 200) counts as unset, so
        // nothing is checked or reset.
        return settings.WindowLeft != -1 && settings.WindowTop != -1;
    }

    private static bool IsConfiguredPositionVisible(StartupVisualSettings settings, Screens screens)
    {
        // A NaN or infinite coordinate counts as off-screen, which forces a reset.
        if (!double.IsFinite(settings.WindowLeft) || !double.IsFinite(settings.WindowTop))
            return false;

        // When no screens are reported, the saved position is kept rather than reset.
        if (screens.ScreenCount <= 0)
            return true;

        var position = new PixelPoint(
            (int)Math.Round(settings.WindowLeft),
            (int)Math.Round(settings.WindowTop));
        var width = double.IsFinite(settings.WindowWidth) && settings.WindowWidth > 0
            ? settings.WindowWidth
            : 1000;
        var height = double.IsFinite(settings.WindowHeight) && settings.WindowHeight > 0
            ? settings.WindowHeight
            : 600;
        // Width and height are rounded and kept at least 1 pixel so the rectangle never has zero
        // size.
        var bounds = new PixelRect(
            position.X,
            position.Y,
            Math.Max(1, (int)Math.Round(width)),
            Math.Max(1, (int)Math.Round(height)));

        // The window is visible if its top-left corner lies on any screen or its rectangle
        // overlaps one. Example: left -500 with width 1000 still overlaps a screen at x 0.
        return screens.All.Any(screen =>
            screen.Bounds.Contains(position) || screen.Bounds.Intersects(bounds));
    }
}
