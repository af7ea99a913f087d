/*
 * Opens one session history window at a time. A visible window is just activated, and a flag
 * blocks reentry while history files are read asynchronously. The new window is paired with an
 * ExternalPageParkingSession over the anchor and main windows. Closing the window restores the
 * session, and a restored session closes the window.
 */
using Avalonia.Controls;
using Melvalin.Avalonia.Views;
using Melvalin.Avalonia.Models;

using ApplicationWindow = Avalonia.Controls.Window;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryWindowService
{
    private static bool _opening;
    private static SessionHistoryWindow? _window;

    public static async Task OpenAsync(
        ApplicationWindow anchorWindow,
        MainWindow mainWindow,
        DateOnly? selectedDate = null,
        string? applicationTheme = null)
    {
        ArgumentNullException.ThrowIfNull(anchorWindow);

        if (_window?.IsVisible == true)
        {
            _window.Activate();
            return;
        }

        if (_opening)
            return;

        _opening = true;
        try
        {
            SessionHistoryDocument document = await SessionHistoryReader.ReadAsync(
                LocalSessionHistoryStore.FindFiles());

            // If the anchor window was hidden during the read, the open is abandoned.
            if (!anchorWindow.IsVisible)
                return;

            LogHelper.Log($"[SessionHistory] Opening native session history. days={document.Days.Count}");
            var historyWindow = new SessionHistoryWindow(document, applicationTheme: applicationTheme, selectedDate: selectedDate);
            var parkingSession = new ExternalPageParkingSession(anchorWindow, mainWindow);

            _window = historyWindow;
            historyWindow.Closed += delegate
            {
                _window = null;
                parkingSession.Restore();
            };
            parkingSession.Restored += delegate
            {
                // The window is closed only if it is still the current one, which avoids closing a
                // replaced window.
                if (ReferenceEquals(_window, historyWindow))
                    historyWindow.Close();
            };

            try
            {
                parkingSession.Start();
                historyWindow.Show();
                historyWindow.Activate();
            }
            catch
            {
                // If starting or showing fails, the parking session is restored and the exception
                // is rethrown.
                parkingSession.Restore();
                throw;
            }
        }
        finally
        {
            _opening = false;
        }
    }
}
