using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Lets the main window stay usable without taking the focus from the program the user works in
/// (WS_EX_NOACTIVATE, and WS_EX_TOOLWINDOW when it is hidden from the taskbar). The window styles
/// are Windows ones; elsewhere only plain activation applies.
/// </summary>
internal static class NonActivatingWindowHelper
{
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000;
    private const long WsExToolWindow = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Applies the mode once the window has a native handle, and again whenever it is shown.
    /// </summary>
    public static void Attach(MainWindow owner, Func<bool> shouldPreventActivation, bool toolWindow)
    {
        owner.Opened += (_, _) => ApplyMode(owner, shouldPreventActivation(), toolWindow);
    }

    /// <summary>
    /// Over the question input a non-activating window would show the text cursor without being
    /// able to take typing, so the arrow cursor is kept there while the window cannot activate.
    /// </summary>
    public static void AttachArrowCursorOverride(MainWindow owner, Func<PixelPoint, bool> isScreenPointInsideQuestionInput)
    {
        if (!OperatingSystem.IsWindows())
            return;

        owner.PointerMoved += (_, e) =>
        {
            var screenPoint = owner.PointToScreen(e.GetPosition(owner));
            var noActivate = (GetExStyle(owner) & WsExNoActivate) != 0;
            owner.Cursor = noActivate && isScreenPointInsideQuestionInput(screenPoint)
                ? new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Arrow)
                : null;
        };
    }

    public static void ApplyMode(MainWindow owner, bool noActivate, bool toolWindow)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var handle = owner.TryGetPlatformHandle()?.Handle ?? 0;
        if (handle == 0)
            return;

        var style = (long)GetWindowLongPtr(handle, GwlExStyle);
        style = noActivate ? style | WsExNoActivate : style & ~WsExNoActivate;
        style = toolWindow ? style | WsExToolWindow : style & ~WsExToolWindow;
        SetWindowLongPtr(handle, GwlExStyle, (nint)style);
    }

    public static void AllowActivation(MainWindow owner, bool toolWindow) => ApplyMode(owner, false, toolWindow);

    public static void ActivateWindow(Window window)
    {
        window.Activate();
        if (OperatingSystem.IsWindows() && window.TryGetPlatformHandle()?.Handle is { } handle and not 0)
            SetForegroundWindow(handle);
    }

    private static long GetExStyle(Window window)
    {
        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        return handle == 0 ? 0 : GetWindowLongPtr(handle, GwlExStyle);
    }
}
