/*
 * Turns the Desktop Window Manager's open and close animations off or back on for an Avalonia
 * window by setting a DWM attribute on its native HWND. The two public methods forward to one
 * worker. That worker checks the platform and the handle, makes the native call, logs any failure
 * and reports the outcome as a bool instead of throwing.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal static class DwmWindowTransitionHelper
{
    private const string HwndDescriptor = "HWND";
    /// <summary>
    /// Index of the DWM attribute that forces window transitions off; its value is a 4-byte BOOL,
    /// hence sizeof(int) below.
    /// </summary>
    private const int DwmwaTransitionsForcedDisabled = 3;

    public static bool TryDisable(Window window) => TrySetDisabled(window, true);

    public static bool TryEnable(Window window) => TrySetDisabled(window, false);

    private static bool TrySetDisabled(Window window, bool disabled)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var platformHandle = window.TryGetPlatformHandle();
        // A null platform handle gives a null Handle, which does not equal Zero, so the descriptor
        // test catches it: a null descriptor never equals HWND.
        if (platformHandle?.Handle == nint.Zero ||
            !string.Equals(platformHandle?.HandleDescriptor, HwndDescriptor, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Log(
                "DWM window transitions were not updated because the Avalonia HWND is unavailable.");
            return false;
        }

        var value = disabled ? 1 : 0;
        var result = DwmSetWindowAttribute(
            platformHandle.Handle,
            DwmwaTransitionsForcedDisabled,
            ref value,
            sizeof(int));

        // DwmSetWindowAttribute returns an HRESULT: zero or positive means success, and a negative
        // value is an error code, logged as 8 hex digits.
        if (result >= 0)
        {
            return true;
        }

        LogHelper.Log($"DWM window transition update failed. disabled={disabled}, hresult=0x{result:X8}");
        return false;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint handle,
        int attribute,
        ref int value,
        int valueSize);
}
