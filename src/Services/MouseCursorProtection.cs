using Avalonia;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Mouse cursor protection keeps the real cursor out of the main window while the user works
/// there through a virtual cursor; it is built on Windows low-level mouse hooks. Off Windows there
/// is no such hook: the window takes ordinary pointer input and these calls change nothing.
/// </summary>
internal static class MouseCursorProtection
{
    /// <summary>
    /// The window edge a mapped point falls on, for resizing through the mirror window.
    /// </summary>
    public enum NativeAuxiliaryResizeEdge
    {
        None,
        Left,
        Top,
        Right,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    private static bool _enabled;

    public static void Attach(
        MainWindow owner,
        Func<bool> isEnabled,
        Func<Point, bool> isProtectedWindowDragPoint,
        Func<Point, bool> handleProtectedClick,
        Action<Point> handleProtectedPointerMove,
        Action handleProtectedPointerLeave,
        Func<Point, bool> handleProtectedMouseDown,
        Func<Point, bool> handleProtectedLeftMouseUp,
        Func<Point, int, bool> handleProtectedWheel,
        Func<Point, bool> handleVirtualCursorMouseDown,
        Func<Point, bool> handleVirtualCursorLeftMouseUp,
        Func<Point, bool> handleProtectedRightClick,
        Action<int, int> handleWindowMoved,
        Action handleWindowDragCompleted)
    {
        _enabled = OperatingSystem.IsWindows() && isEnabled();
    }

    public static void SetEnabled(MainWindow owner, bool enabled) => _enabled = OperatingSystem.IsWindows() && enabled;

    /// <summary>
    /// Ends a press or drag that the protection is tracking.
    /// </summary>
    public static void CancelActiveInput()
    {
    }

    /// <summary>
    /// The virtual cursor's screen position while protection drives one; false otherwise.
    /// </summary>
    public static bool TryGetVirtualCursorPoint(out int x, out int y)
    {
        x = 0;
        y = 0;
        return false;
    }

    public static void HandleVirtualCursorMouseMove(int x, int y)
    {
    }
}
