/*
 * Sets or clears the Desktop Window Manager cloak on an Avalonia window's native handle, then
 * reads the cloaked attribute back to confirm the change. TrySet runs every step in order: it
 * rejects non-Windows platforms and layered windows being cloaked, resolves the HWND, writes the
 * attribute and checks the result. At the first step that fails it logs and returns false.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Uses DWM cloaking to hide or show a top-level window.
    /// </summary>
    internal static class DwmWindowCloak
    {
        private const string HwndDescriptor = "HWND";

        // Documented Desktop Window Manager window attributes.
        private const int DwmwaCloak = 13;
        private const int DwmwaCloaked = 14;
        /// <summary>
        /// Only this bit of the read-back state counts as cloaked, so a state of 0x2 reads as not
        /// cloaked and 0x3 reads as cloaked.
        /// </summary>
        private const int DwmCloakedApp = 1;

        /// <summary>
        /// Applies or removes DWM cloaking for a visible top-level window.
        /// </summary>
        /// <param name="window">Target Avalonia window.</param>
        /// <param name="cloaked">Cloaking state to apply.</param>
        /// <returns><c>true</c> when the cloaking state was applied successfully.</returns>
        public static bool TrySet(Window window, bool cloaked)
        {
            ArgumentNullException.ThrowIfNull(window);

            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            // The layered check blocks only cloaking, so uncloaking a layered window goes ahead.
            // If the style cannot be read, TryGetLayeredStyle returns false and cloaking proceeds.
            if (cloaked && Win32DisplayAffinity.TryGetLayeredStyle(window, out bool layered, out long exStyle) &&
                layered)
            {
                LogHelper.Log($"DWM cloak was not applied to a WS_EX_LAYERED source window. exStyle=0x{exStyle:X}");
                return false;
            }

            var handle = TryGetHwnd(window);
            if (handle == IntPtr.Zero)
            {
                LogHelper.Log("DWM cloak failed because the Avalonia HWND is unavailable.");
                return false;
            }

            int value = cloaked ? 1 : 0;

            int result = DwmSetWindowAttribute(handle, DwmwaCloak, ref value, sizeof(int));
            // The call returns an HRESULT, so any negative value is a failure code and zero or any
            // positive value counts as success.
            if (result < 0)
            {
                LogHelper.Log($"DWM cloak update failed. cloaked={cloaked}, hresult=0x{result:X8}");
                return false;
            }

            // A successful write is not taken on its own; the cloaked attribute is read back so
            // the return value reflects the window's real state.
            if (!TryGetCloakedState(handle, out int actualState))
            {
                LogHelper.Log($"DWM cloak state verification failed. requested={cloaked}");
                return false;
            }

            bool actualCloaked = (actualState & DwmCloakedApp) != 0;
            if (actualCloaked != cloaked)
            {
                LogHelper.Log($"DWM cloak state does not match the requested state. requested={cloaked}, actual=0x{actualState:X8}");
                return false;
            }

            LogHelper.Log($"DWM cloak state updated. cloaked={cloaked}, actual=0x{actualState:X8}");
            return true;
        }

        private static bool TryGetCloakedState(IntPtr handle, out int state)
        {
            state = 0;
            return DwmGetWindowAttribute(handle, DwmwaCloaked, out state, sizeof(int)) >= 0;
        }

        private static IntPtr TryGetHwnd(Window window)
        {
            // Yields IntPtr.Zero when the window has no platform handle yet or its handle
            // descriptor is not HWND, ignoring case, which TrySet treats as failure.
            IPlatformHandle? handle = window.TryGetPlatformHandle();
            if (handle == null ||
                !string.Equals(handle.HandleDescriptor, HwndDescriptor, StringComparison.OrdinalIgnoreCase))
            {
                return IntPtr.Zero;
            }

            return handle.Handle;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr handle,
            int attribute,
            ref int value,
            int valueSize);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(
            IntPtr handle,
            int attribute,
            out int value,
            int valueSize);
    }
}
