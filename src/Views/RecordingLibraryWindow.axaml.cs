/*
 * Shows the recordings found in an output directory and lets the user search them and play one in
 * an embedded player. On open, RefreshRecordingsAsync loads the catalog on a worker thread and
 * returns to the UI thread to build list items. ApplyRecordingFilter then rebuilds the list from
 * the search text, picks a selection and passes it to ShowSelectedRecording, which opens the file
 * in VideoPlayer. A version counter discards stale loads, a guard flag stops programmatic list
 * changes from being handled twice, and a cancellation source marks the window as closed. Keyboard
 * shortcuts drive playback, seeking and a full-screen mode that collapses the library pane.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Automation;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views;

internal sealed partial class RecordingLibraryWindow : ProtectedWindow
{
    /// <summary>
    /// Cancelled and disposed when the window closes; the refresh checks it so results that arrive
    /// after closing are dropped.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly string _outputDirectory;
    private IReadOnlyList<RecordingLibraryListItem> _allRecordings = [];
    /// <summary>
    /// Each refresh takes the next number, and a finished load only applies its result while its
    /// number is still the latest.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// True while ApplyRecordingFilter replaces ItemsSource and SelectedItem, so
    /// RecordingSelectionChanged ignores those changes and the recording is not opened twice.
    /// </summary>
    private bool _updatingListSelection;
    /// <summary>
    /// True only while UpdatePlaybackProgress writes the slider value from playback progress.
    /// </summary>
    private bool _updatingPlaybackSlider;
    /// <summary>
    /// Read by ApplyRecordingFilter so the empty-list overlay stays hidden while a load is in
    /// progress.
    /// </summary>
    private bool _isListLoading;
    private bool _isFullScreen;
    /// <summary>
    /// Captured on entering full screen and restored on leaving it.
    /// </summary>
    private WindowState _windowStateBeforeFullScreen;

    public RecordingLibraryWindow(string outputDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        _outputDirectory = outputDirectory;

        InitializeComponent();
        ApplyLocalizedText();
        WireEvents();
        // The volume panel is shown only when the player supports volume control.
        UiSafe.Do(VolumeControlPanel, () => VolumeControlPanel.IsVisible = VideoPlayer.SupportsVolumeControl);
        // Starts the controls from the slider's initial volume, the Empty state and a zero
        // progress, which shows "0:00 / 0:00".
        UpdatePlaybackVolume(VolumeSlider.Value);
        UpdatePlaybackControls(RecordingVideoPlaybackState.Empty);
        UpdatePlaybackProgress(default);

        Opened += (_, _) => SafeTask.FireAndForget(RefreshRecordingsAsync, "RecordingLibrary.Refresh");
        Closed += (_, _) =>
        {
            // Cancelling first makes pending UI callbacks see the window as closed before the
            // player and the token source are disposed.
            _lifetimeCancellation.Cancel();
            VideoPlayer.Dispose();
            _lifetimeCancellation.Dispose();
        };
    }

    private async Task RefreshRecordingsAsync()
    {
        // With two refreshes numbered 1 and 2, if load 1 finishes last its callback sees 1 != 2
        // and leaves the list alone.
        var refreshVersion = Interlocked.Increment(ref _refreshVersion);
        // The current selection's path is kept so the same recording can be reselected after the
        // reload.
        var selectedPath = (RecordingListBox.SelectedItem as RecordingLibraryListItem)?.FullPath;
        SetListLoading(true);
        ClearLibraryError();

        try
        {
            // The token only stops the task if cancellation comes before it starts; Load itself
            // gets no token. ConfigureAwait(false) lets the continuation run off the UI thread, so
            // list updates go through InvokeAsync.
            var recordings = await Task
                .Run(() => RecordingLibraryCatalog.Load(_outputDirectory), _lifetimeCancellation.Token)
                .ConfigureAwait(false);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (refreshVersion != Volatile.Read(ref _refreshVersion) || _lifetimeCancellation.IsCancellationRequested)
                    return;

                // Recordings with a blank company name are shown under the localized
                // unknown-company label.
                var unknownCompanyName = TranslationManager.GetUiTranslation("recording_library_unknown_company");
                _allRecordings = recordings
                    .Select(recording => new RecordingLibraryListItem(
                        recording,
                        string.IsNullOrWhiteSpace(recording.CompanyName) ? unknownCompanyName : recording.CompanyName))
                    .ToArray();

                SetListLoading(false);
                ApplyRecordingFilter(selectedPath);
            });
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // The library window closed before loading finished.
        }
        catch (Exception exception)
        {
            LogHelper.Log($"[Recordings] Failed to load library. directory={_outputDirectory}: {exception.Message}", exception);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The error path checks only the version, so a newer refresh still wins over this
                // failure.
                if (refreshVersion != Volatile.Read(ref _refreshVersion))
                    return;

                _allRecordings = [];
                SetListLoading(false);
                ShowLibraryError(exception.Message);
                ApplyRecordingFilter();
            });
        }
    }

    private void ApplyRecordingFilter(string? preferredSelectionPath = null)
    {
        // The trimmed query matches company or display name as a culture-aware, case-insensitive
        // substring; for example "  acme " matches "Acme Corp".
        var query = SearchTextBox.Text?.Trim() ?? string.Empty;
        var filteredRecordings = string.IsNullOrWhiteSpace(query)
            ? _allRecordings
            : _allRecordings
                .Where(item =>
                    item.CompanyDisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || item.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();

        // A preferred path wins over the current selection and paths compare case-insensitively.
        // If the path is not in the filtered set, the first item is chosen, or null when the set
        // is empty.
        var selectedPath = preferredSelectionPath
                           ?? (RecordingListBox.SelectedItem as RecordingLibraryListItem)?.FullPath;
        var selectedRecording = filteredRecordings.FirstOrDefault(item =>
                                  string.Equals(item.FullPath, selectedPath, StringComparison.OrdinalIgnoreCase))
                              ?? filteredRecordings.FirstOrDefault();

        // The flag is reset in finally so a failure here cannot leave selection handling switched
        // off.
        _updatingListSelection = true;
        try
        {
            RecordingListBox.ItemsSource = filteredRecordings;
            RecordingListBox.SelectedItem = selectedRecording;
        }
        finally
        {
            _updatingListSelection = false;
        }

        UiSafe.Do(this, () =>
        {
            RecordingCountText.Text = TranslationManager.FormatUi("recording_library_count", filteredRecordings.Count);
            // The overlay appears only when loading has ended and nothing matches. Its texts tell
            // an empty library apart from a search with no results.
            EmptyListOverlay.IsVisible = !_isListLoading && filteredRecordings.Count == 0;
            EmptyListTitleText.Text = TranslationManager.GetUiTranslation(
                string.IsNullOrWhiteSpace(query) ? "recording_library_empty_title" : "recording_library_no_results_title");
            EmptyListDescriptionText.Text = TranslationManager.GetUiTranslation(
                string.IsNullOrWhiteSpace(query)
                    ? "recording_library_empty_description"
                    : "recording_library_no_results_description");
        });

        // Called directly because the selection-changed handler was suppressed while the list was
        // replaced.
        ShowSelectedRecording(selectedRecording);
    }

    private void RecordingSelectionChanged()
    {
        if (_updatingListSelection)
            return;

        ShowSelectedRecording(RecordingListBox.SelectedItem as RecordingLibraryListItem);
    }

    private void ShowSelectedRecording(RecordingLibraryListItem? recording)
    {
        // With no recording, the preview shows the generic title and the player is cleared.
        if (recording is null)
        {
            UiSafe.Do(this, () =>
            {
                SelectedCompanyCaptionText.IsVisible = false;
                SelectedCompanyNameText.Text = TranslationManager.GetUiTranslation("recording_library_preview_title");
                SelectedRecordingTitleText.Text = string.Empty;
                SelectedRecordingMetadataText.Text = string.Empty;
            });
            VideoPlayer.Clear();
            return;
        }

        UiSafe.Do(this, () =>
        {
            SelectedCompanyCaptionText.IsVisible = true;
            SelectedCompanyNameText.Text = recording.CompanyDisplayName;
            SelectedRecordingTitleText.Text = recording.DisplayName;
            SelectedRecordingMetadataText.Text = recording.RecordedAtText + "  •  " + recording.FileSizeText;
        });

        VideoPlayer.Open(recording.FullPath);
    }

    private void UpdatePlaybackControls(RecordingVideoPlaybackState state)
    {
        UiSafe.Do(this, () =>
        {
            // Playing shows the pause icon, Ended the replay icon, and every other state the play
            // icon.
            PlayPausePath.Data = state switch
            {
                RecordingVideoPlaybackState.Playing => PauseIcon,
                RecordingVideoPlaybackState.Ended => ReplayIcon,
                _ => PlayIcon
            };

            // Play and restart need a loaded source and a state other than Loading; seeking is
            // allowed only while paused or playing.
            PlayPauseButton.IsEnabled = VideoPlayer.HasSource && state != RecordingVideoPlaybackState.Loading;
            RestartButton.IsEnabled = VideoPlayer.HasSource && state != RecordingVideoPlaybackState.Loading;
            PlaybackSlider.IsEnabled = state is RecordingVideoPlaybackState.Paused or RecordingVideoPlaybackState.Playing;
            VolumeSlider.IsEnabled = VideoPlayer.SupportsVolumeControl
                && VideoPlayer.HasSource
                && state != RecordingVideoPlaybackState.Loading;
        });
    }

    private void UpdatePlaybackVolume(double volume)
    {
        // The label shows VideoPlayer.Volume after the set, not the raw slider value, so it
        // reflects the volume the player actually holds.
        VideoPlayer.SetVolume(volume);

        UiSafe.Do(VolumePercentText, () =>
            VolumePercentText.Text = $"{VideoPlaybackVolume.ToPercentage(VideoPlayer.Volume)}%");
    }

    private void UpdatePlaybackProgress(VideoPlaybackProgress progress)
    {
        _updatingPlaybackSlider = true;
        try
        {
            UiSafe.Do(this, () =>
            {
                PlaybackSlider.Value = progress.NormalizedPosition;
                PlaybackTimeText.Text = FormatPlaybackTime(progress.Position) + " / "
                                        + FormatPlaybackTime(progress.Duration);
                // The slider is enabled only for a positive duration while paused or playing.
                PlaybackSlider.IsEnabled = progress.Duration > TimeSpan.Zero
                                           && VideoPlayer.State is RecordingVideoPlaybackState.Paused or RecordingVideoPlaybackState.Playing;
            });
        }
        finally
        {
            _updatingPlaybackSlider = false;
        }
    }

    private static string FormatPlaybackTime(TimeSpan value)
    {
        // Negative times are clamped to zero. For example, 75 minutes formats as "1:15:00" and 95
        // seconds as "1:35".
        value = value < TimeSpan.Zero ? TimeSpan.Zero : value;
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void SetListLoading(bool loading)
    {
        // While loading, refresh, search and the list are disabled, so a new query cannot filter a
        // half-loaded catalog.
        _isListLoading = loading;
        UiSafe.Do(this, () =>
        {
            ListLoadingOverlay.IsVisible = loading;
            EmptyListOverlay.IsVisible = false;
            RefreshButton.IsEnabled = !loading;
            SearchTextBox.IsEnabled = !loading;
            RecordingListBox.IsEnabled = !loading;
        });
    }

    private void OpenRecordingsFolder()
    {
        try
        {
            // The folder is created first so the shell can open it even before any recording
            // exists; success clears any earlier error.
            var path = Path.GetFullPath(_outputDirectory);
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            ClearLibraryError();
        }
        catch (Exception exception)
        {
            LogHelper.Log($"[Recordings] Failed to open directory. directory={_outputDirectory}: {exception.Message}", exception);
            ShowLibraryError(exception.Message);
        }
    }

    private void ShowLibraryError(string message)
    {
        UiSafe.Do(LibraryErrorText, () =>
        {
            LibraryErrorText.Text = message;
            LibraryErrorText.IsVisible = true;
        });
    }

    private void ClearLibraryError()
    {
        UiSafe.Do(LibraryErrorText, () =>
        {
            LibraryErrorText.Text = string.Empty;
            LibraryErrorText.IsVisible = false;
        });
    }

    private void ToggleFullScreen()
    {
        // The flag is flipped before the layout changes, and both branches read it. Leaving full
        // screen restores fixed sizes (54 header, 320 and 17 columns), with margins and corners
        // depending on the theme.
        _isFullScreen = !_isFullScreen;
        UiSafe.Do(this, () =>
        {
            if (_isFullScreen)
            {
                _windowStateBeforeFullScreen = WindowState;
                WindowState = WindowState.FullScreen;
                // Zero-height and zero-width tracks collapse the header and library columns so the
                // player fills the window.
                WindowLayout.RowDefinitions[0].Height = new GridLength(0);
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(0);
                BodyGrid.ColumnDefinitions[1].Width = new GridLength(0);
                LibraryPane.IsVisible = false;
                PaneSplitter.IsVisible = false;
                PlayerHeading.IsVisible = false;
                BodyGrid.Margin = new Thickness(0);
                WindowFrame.BorderThickness = new Thickness(0);
                WindowFrame.CornerRadius = new CornerRadius(0);
                PlayerSurfaceBorder.CornerRadius = new CornerRadius(0);
                PlayerControlsBorder.Margin = new Thickness(12, 8, 12, 12);
                FullScreenPath.Data = ExitFullScreenIcon;
            }
            else
            {
                WindowState = _windowStateBeforeFullScreen;
                WindowLayout.RowDefinitions[0].Height = new GridLength(54);
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(320);
                BodyGrid.ColumnDefinitions[1].Width = new GridLength(17);
                LibraryPane.IsVisible = true;
                PaneSplitter.IsVisible = true;
                PlayerHeading.IsVisible = true;
                BodyGrid.Margin = new Thickness(VelbedexThemeService.IsEnabled ? 8 : 16);
                WindowFrame.BorderThickness = new Thickness(1);
                WindowFrame.CornerRadius = new CornerRadius(VelbedexThemeService.IsEnabled ? 0 : 14);
                PlayerSurfaceBorder.CornerRadius = new CornerRadius(13);
                PlayerControlsBorder.Margin = new Thickness(0, 10, 0, 0);
                FullScreenPath.Data = EnterFullScreenIcon;
            }

            // The button's accessible name follows the mode it will switch to.
            FullScreenButton.SetValue(AutomationProperties.NameProperty,
                TranslationManager.GetUiTranslation(_isFullScreen ? "recording_library_exit_fullscreen" : "recording_library_enter_fullscreen"));
        });
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // While a TextBox has focus only F11 and Escape get through, so space and arrows keep
        // typing and moving the caret in the search box.
        if (e.Source is TextBox) switch (e.Key)
        {
            case Key.F11:
            case Key.Escape:
                break;

            default:
                return;
        }

        switch (e.Key)
        {
            case Key.Space:
                VideoPlayer.TogglePlayback();
                e.Handled = true;
                break;
            case Key.Left:
                // Left and Right seek 5 seconds back or forward.
                VideoPlayer.SeekBy(TimeSpan.FromSeconds(-5));
                e.Handled = true;
                break;
            case Key.Right:
                VideoPlayer.SeekBy(TimeSpan.FromSeconds(5));
                e.Handled = true;
                break;
            case Key.F11:
                ToggleFullScreen();
                e.Handled = true;
                break;
            // In full screen, Escape only leaves full screen; a second Escape closes the window.
            case Key.Escape when _isFullScreen:
                ToggleFullScreen();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void HeaderBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Dragging starts only on a left press that did not come from a button or text box, so
        // header controls keep working.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && e.Source is not Button
            && e.Source is not TextBox)
            BeginMoveDrag(e);
    }
}
