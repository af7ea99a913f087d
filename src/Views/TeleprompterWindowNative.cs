using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Moves a window to a screen position in physical pixels.
/// </summary>
internal static class TeleprompterWindowNative
{
    public static void MoveTo(Window window, int left, int top) => window.Position = new PixelPoint(left, top);
}
