using Avalonia;

namespace Melvalin.Avalonia.Views;

internal static class PointerGestureClassifier
{
    /// <summary>
    /// A press and release no more than the tolerance apart on either axis is a click, not a drag.
    /// </summary>
    public static bool IsClick(PixelPoint pressedScreenPoint, PixelPoint currentScreenPoint, int tolerance) =>
        Math.Abs(currentScreenPoint.X - pressedScreenPoint.X) <= tolerance &&
        Math.Abs(currentScreenPoint.Y - pressedScreenPoint.Y) <= tolerance;
}
