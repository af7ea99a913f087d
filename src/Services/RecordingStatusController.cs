/*
 * Shows a shared recording status with an elapsed-time counter across one or more panel and text
 * pairs. The pair given to the constructor is the first view and is passed to UiSafe.Do for every
 * update. A one-second DispatcherTimer rewrites every view's text as mm:ss elapsed since the start
 * time. ShowRecordingStatus sets the prefix and start time and shows the panels,
 * ResetRecordingTimer restarts counting without changing visibility, and HideRecordingStatus stops
 * the timer and hides the panels.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Keeps recording timer and status panel behavior out of MainWindow.
/// </summary>
internal sealed class RecordingStatusController
{
    private readonly DispatcherTimer _recordingTimer;
    private string _recordingPrefix;
    private DateTime _recordingStartTime;
    private readonly List<RecordingStatusView> _views = [];

    public RecordingStatusController(
        Border recordingStatusPanel,
        TextBlock recordingSecondsTextBlock)
    {
        AddView(recordingStatusPanel, recordingSecondsTextBlock);
        _recordingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _recordingPrefix = TranslationManager.GetUiTranslation("recording_prefix");

        _recordingTimer.Tick += (_, _) =>
        {
            // Hours are not shown, so the counter wraps after an hour: 65 minutes elapsed prints
            // 05:00.
            var elapsed = DateTime.Now - _recordingStartTime;
            UpdateText(elapsed.ToString(@"mm\:ss"));
        };
    }

    public void AddView(
        Border recordingStatusPanel,
        TextBlock recordingSecondsTextBlock,
        bool includePrefix = true)
    {
        _views.Add(new RecordingStatusView(
            recordingStatusPanel,
            recordingSecondsTextBlock,
            includePrefix));
    }

    public void ShowRecordingStatus(string text)
    {
        UiSafe.Do(_views[0].TextBlock, () =>
        {
            _recordingStartTime = DateTime.Now;
            _recordingPrefix = text;
            // Text is reset at once so the views do not keep showing the previous elapsed time
            // until the first tick a second later.
            UpdateText("00:00");
            foreach (var view in _views)
            {
                view.Panel.IsVisible = true;
            }
            // Stopping before starting restarts the interval, so the next tick comes a full second
            // after this call even if the timer was already running.
            _recordingTimer.Stop();
            _recordingTimer.Start();
        });
    }

    public void HideRecordingStatus()
    {
        UiSafe.Do(_views[0].Panel, () =>
        {
            _recordingTimer.Stop();
            foreach (var view in _views)
            {
                view.Panel.IsVisible = false;
            }
        });
    }

    public void ResetRecordingTimer()
    {
        UiSafe.Do(_views[0].TextBlock, () =>
        {
            _recordingTimer.Stop();
            _recordingStartTime = DateTime.Now;
            _recordingTimer.Start();
        });
    }

    private void UpdateText(string elapsedTime)
    {
        UiSafe.Do(_views[0].TextBlock, () =>
        {
            foreach (var view in _views)
            {
                view.TextBlock.Text =
                    (view.IncludePrefix ? _recordingPrefix : string.Empty) + elapsedTime;
            }
        });
    }

    private sealed class RecordingStatusView
    {
        public RecordingStatusView(
            Border panel,
            TextBlock textBlock,
            bool includePrefix)
        {
            Panel = panel;
            TextBlock = textBlock;
            IncludePrefix = includePrefix;
        }

        public Border Panel { get; }
        public TextBlock TextBlock { get; }
        public bool IncludePrefix { get; }
    }
}
