/*
 * Partial main window logic that loads notes into a display-only editor, toggles the
 * asked-questions view from the header, and toggles maximize/restore while rescheduling bounds
 * saving. It also holds a close until the session and recording stop. The flags
 * _closingStopInProgress and _closingAfterStop carry that deferred close across two passes through
 * the closing handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private static readonly TimeSpan WindowSizeSaveDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan WindowPositionSaveDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan QuestionInputDoubleClickDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan QuestionInputFocusClearDelay = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan ClipboardToastVisibleDuration = TimeSpan.FromSeconds(3);

    private void OnHeaderToggleAskedQuestionsClick(object? sender, RoutedEventArgs e)
    {
        ToggleAskedQuestionsWindowByHeader();
    }

    private void LoadNotes()
    {
        // The editor is made display-only before its text is set: it is not editable or focusable,
        // and its caret is hidden.
        NotesEditor.IsReadOnly = true;
        NotesEditor.Focusable = false;
        NotesEditor.CaretBrush = global::Avalonia.Media.Brushes.Transparent;
        NotesEditor.Text = NotesStore.Load();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Main close button clicked");
        Close();
    }

    private void MainWindow_OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // A close with no session, stop or recording running goes through; otherwise it waits for
        // the session's stop (its history saved, its billing ended) and the recording's, and the
        // window closes when both have finished.
        if (_closingAfterStop || !AppState.SessionInProgress && !AppState.SessionHistoryFinalizing
            && _screenRecordingService is not { IsRecording: true } && !_closingStopInProgress)
            return;

        // Every close that reaches this point is cancelled; a repeated close while the stop runs
        // is just swallowed, so only one stop task is started.
        e.Cancel = true;
        if (_closingStopInProgress)
            return;

        _closingStopInProgress = true;
        LogHelper.Log("[MainWindow] Close waits for the session and recording to stop");
        SafeTask.FireAndForget(async () =>
        {
            await _sessionController!.StopAsync(true, "Остановка сессии при закрытии окна");
            // A stop the user started before the close is waited for as well.
            while (AppState.SessionHistoryFinalizing)
                await System.Threading.Tasks.Task.Delay(50);
            if (_screenRecordingService is { IsRecording: true } recording)
                await recording.StopAsync(reportErrors: false);
            // The second Close runs on the UI thread with _closingAfterStop set, so the first
            // check lets it through instead of starting another stop.
            UiSafe.Do(this, () =>
            {
                _closingAfterStop = true;
                Close();
            });
        }, "MainWindow.StopSessionBeforeClose");
    }

    private void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log($"[UserAction] Main restore/maximize clicked. expanded={_windowBoundsMaximizer.IsExpanded}");
        // Pending saves are stopped before the toggle so they don't store expanded bounds; saves
        // are rescheduled only after returning to normal size.
        _windowSizeSaveTimer.Stop();
        _windowPositionSaveTimer.Stop();
        _windowBoundsMaximizer.Toggle();
        if (!_windowBoundsMaximizer.IsExpanded)
        {
            ScheduleWindowSizeSave();
            ScheduleWindowPositionSave();
        }

        UpdateRestoreIcon();
    }
}
