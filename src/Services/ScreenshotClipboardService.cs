/*
 * Copies a stored session screenshot to the clipboard of the window that hosts the given control.
 * It returns false instead of throwing when the path is not a stored screenshot or no clipboard
 * can be reached. A failure while loading or copying also returns false, and that failure is
 * logged.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;

namespace Melvalin.Avalonia.Services;

internal static class ScreenshotClipboardService
{
    public static async Task<bool> CopyAsync(Control owner, string filePath)
    {
        ArgumentNullException.ThrowIfNull(owner);

        if (!ScreenshotFileStore.IsStoredScreenshot(filePath))
        {
            return false;
        }

        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        try
        {
            using var bitmap = new Bitmap(filePath);
            await clipboard.SetBitmapAsync(bitmap);
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Session screenshot clipboard copy failed: {exception.Message}", exception);
            return false;
        }
    }
}
