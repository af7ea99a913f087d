using System.Drawing;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Lets the user pick a screen region with two left clicks (one corner, then the opposite one);
/// Escape cancels. Windows only: it reads the global mouse state, which elsewhere gives null.
/// </summary>
internal static class TwoClickRegionSelector
{
    private const int VkLeftButton = 0x01;
    private const int VkEscape = 0x1B;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    public static async Task<Rectangle?> SelectRegionAsync()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        var first = await WaitForClickAsync();
        if (first == null)
            return null;
        var second = await WaitForClickAsync();
        if (second == null)
            return null;

        return Rectangle.FromLTRB(
            Math.Min(first.Value.X, second.Value.X),
            Math.Min(first.Value.Y, second.Value.Y),
            Math.Max(first.Value.X, second.Value.X),
            Math.Max(first.Value.Y, second.Value.Y));
    }

    /// <summary>
    /// The cursor position at the next left-button release, or null on Escape.
    /// </summary>
    private static async Task<Point?> WaitForClickAsync()
    {
        var wasDown = IsDown(VkLeftButton);
        while (true)
        {
            await Task.Delay(15);
            if (IsDown(VkEscape))
                return null;

            var down = IsDown(VkLeftButton);
            if (wasDown && !down && GetCursorPos(out var point))
                return new Point(point.X, point.Y);
            wasDown = down;
        }
    }

    private static bool IsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
}
