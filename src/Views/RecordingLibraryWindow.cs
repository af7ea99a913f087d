/*
 * Code-behind for a window that lists recordings and plays the selected one. Click, selection,
 * text and slider handlers mostly forward straight to helpers or to VideoPlayer, so the logic here
 * is mainly in full-screen layout switching and localized text setup. The shared fields
 * _isFullScreen, _windowStateBeforeFullScreen, _updatingPlaybackSlider and _outputDirectory tie
 * these members together. ApplyFullScreenLayout treats _isFullScreen as the state to show, so that
 * flag has to be set before it runs.
 */
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.IO;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views
{
    internal sealed partial class RecordingLibraryWindow : ProtectedWindow
    {
        // FluentIcons.Avalonia is not referenced by this project, so these
        // compact media glyphs are kept as local path data.
        private static readonly Geometry PlayIcon = Geometry.Parse("M7,4 L20,12 L7,20 Z");
        private static readonly Geometry PauseIcon = Geometry.Parse("M6,5 H10 V19 H6 Z M14,5 H18 V19 H14 Z");
        private static readonly Geometry ReplayIcon = Geometry.Parse("M12,5 V2 L7,7 L12,12 V9 C15.3,9 18,11.7 18,15 C18,18.3 15.3,21 12,21 C8.7,21 6,18.3 6,15 H3 C3,20 7,24 12,24 C17,24 21,20 21,15 C21,10 17,6 12,6 Z");
        /// <summary>
        /// Both full-screen glyphs go into FullScreenPath.Data, so the button always shows the
        /// action it will perform next: enter while windowed, exit while full screen.
        /// </summary>
        private static readonly Geometry EnterFullScreenIcon = Geometry.Parse("M4,4 H10 V6 H6 V10 H4 Z M14,4 H20 V10 H18 V6 H14 Z M4,14 H6 V18 H10 V20 H4 Z M18,14 H20 V20 H14 V18 H18 Z");
        private static readonly Geometry ExitFullScreenIcon = Geometry.Parse("M4,10 H10 V4 H8 V8 H4 Z M14,4 V10 H20 V8 H16 V4 Z M4,16 H8 V20 H10 V14 H4 Z M16,20 V16 H20 V14 H14 V20 Z");

        private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RefreshButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // The refresh runs without being awaited, so the click returns at once. The string
            // passed along names this operation for SafeTask.
            SafeTask.FireAndForget(RefreshRecordingsAsync, "RecordingLibrary.Refresh");
        }

        private void OpenFolderButton_OnClick(object? sender, RoutedEventArgs e)
        {
            OpenRecordingsFolder();
        }

        private void RecordingListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            RecordingSelectionChanged();
        }

        private void SearchTextBox_OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Every keystroke in the search box runs the filter again. The null argument is passed
            // through as it stands.
            ApplyRecordingFilter(null);
        }

        private void PlayPauseButton_OnClick(object? sender, RoutedEventArgs e)
        {
            VideoPlayer.TogglePlayback();
        }

        private void RestartButton_OnClick(object? sender, RoutedEventArgs e)
        {
            VideoPlayer.Restart();
        }

        private void FullScreenButton_OnClick(object? sender, RoutedEventArgs e)
        {
            ToggleFullScreen();
        }

        private void PlaybackSlider_OnValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            // While _updatingPlaybackSlider is set, value changes are not sent to Seek. This lets
            // code move the slider without the video jumping to that spot.
            if (!_updatingPlaybackSlider)
            {
                VideoPlayer.Seek(e.NewValue);
            }
        }

        private void VolumeSlider_OnValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            // Each volume slider change goes to UpdatePlaybackVolume with the new value. Nothing
            // here checks whether the value really changed.
            UpdatePlaybackVolume(e.NewValue);
        }

        private void ApplyFullScreenLayout()
        {
            // Entering full screen saves the current WindowState before switching, and leaving
            // restores it. The save happens every time this branch runs, so running it twice while
            // already full screen would store FullScreen as the state to return to.
            if (_isFullScreen)
            {
                _windowStateBeforeFullScreen = WindowState;
                WindowState = WindowState.FullScreen;
                // Setting the header row and the first two body columns to zero, and hiding the
                // library pane, splitter and heading, leaves only the player surface and its
                // control bar on screen.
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
                // In full screen the control bar gets its own 12/8/12/12 inset, because the body
                // margin and frame border are now zero and the controls would otherwise touch the
                // screen edges.
                PlayerControlsBorder.Margin = new Thickness(12, 8, 12, 12);
                FullScreenPath.Data = ExitFullScreenIcon;
            }
            else
            {
                WindowState = _windowStateBeforeFullScreen;
                // These values rebuild the windowed layout: a 54-unit header row, a 320-unit
                // library column and a 17-unit splitter column. Any column width the user changed
                // by dragging the splitter is not kept.
                WindowLayout.RowDefinitions[0].Height = new GridLength(54);
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(320);
                BodyGrid.ColumnDefinitions[1].Width = new GridLength(17);
                LibraryPane.IsVisible = true;
                PaneSplitter.IsVisible = true;
                PlayerHeading.IsVisible = true;
                // The body margin and frame corner depend on the theme. When
                // VelbedexThemeService.IsEnabled is true, the margin is 8 and the corners are
                // square (0). When it is false, the margin is 16 and the corners are rounded to
                // 14.
                BodyGrid.Margin = new Thickness(VelbedexThemeService.IsEnabled ? 8 : 16);
                WindowFrame.BorderThickness = new Thickness(1);
                WindowFrame.CornerRadius = new CornerRadius(VelbedexThemeService.IsEnabled ? 0 : 14);
                PlayerSurfaceBorder.CornerRadius = new CornerRadius(13);
                PlayerControlsBorder.Margin = new Thickness(0, 10, 0, 0);
                FullScreenPath.Data = EnterFullScreenIcon;
            }

            // The button's accessible name changes along with its icon, so screen readers announce
            // the action that the next click will take.
            FullScreenButton.SetValue(
                AutomationProperties.NameProperty,
                TranslationManager.GetUiTranslation(_isFullScreen
                    ? "recording_library_exit_fullscreen"
                    : "recording_library_enter_fullscreen"));
        }

        private void ApplyLocalizedText()
        {
            // All text updates run inside UiSafe.Do with this window. The body sets the same
            // controls as ApplyLocalizedTextCore, which makes the same assignments without the
            // wrapper.
            UiSafe.Do(this, () =>
            {
                Title = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_title");
                // Title is set first because TitleText copies it. Reversing these two lines would
                // show the old title in the header.
                TitleText.Text = Title;
                FolderPathText.Text = _outputDirectory;
                RefreshButtonText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_refresh");
                OpenFolderButtonText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_open_folder");
                LibraryHeadingText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_list_title");
                SearchTextBox.Watermark = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_search_placeholder");
                ListLoadingText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_loading_list");
                SelectedCompanyCaptionText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_company_label");
                // The company name slot shows the generic preview heading and the recording title
                // is cleared. This is what the panel shows when no recording's details have been
                // written in yet.
                SelectedCompanyNameText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_preview_title");
                SelectedRecordingTitleText.Text = string.Empty;
                KeyboardHintText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_keyboard_hint");
                // Playback time, the play/pause icon and the full-screen icon are reset to their
                // idle values. After this call the controls show a stopped, windowed player,
                // whatever the video is actually doing.
                PlaybackTimeText.Text = "0:00 / 0:00";
                // The percentage label is built from the slider's current value using
                // VideoPlaybackVolume.ToPercentage. This keeps the label matched to the volume the
                // slider already holds.
                VolumePercentText.Text = $"{Melvalin.Avalonia.Training.VideoPlaybackVolume.ToPercentage(VolumeSlider.Value)}%";
                FullScreenPath.Data = EnterFullScreenIcon;
                PlayPausePath.Data = PlayIcon;
                CloseButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("close"));
                RefreshButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_refresh"));
                OpenFolderButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_open_folder"));
                PlayPauseButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_play_pause"));
                RestartButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_restart"));
                VolumeSlider.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_volume"));
                // The accessible name is always reset to the enter-full-screen text here. This
                // matches the EnterFullScreenIcon set a few lines above.
                FullScreenButton.SetValue(
                    AutomationProperties.NameProperty,
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("recording_library_enter_fullscreen"));
            });
        }

        private void ApplyLocalizedTextCore()
        {
            // The same text, icon and accessible-name assignments are made directly on the calling
            // thread, with no UiSafe wrapper.
            Title = TranslationManager.GetUiTranslation("recording_library_title");
            TitleText.Text = Title;
            FolderPathText.Text = _outputDirectory;
            RefreshButtonText.Text = TranslationManager.GetUiTranslation("recording_library_refresh");
            OpenFolderButtonText.Text = TranslationManager.GetUiTranslation("recording_library_open_folder");
            LibraryHeadingText.Text = TranslationManager.GetUiTranslation("recording_library_list_title");
            SearchTextBox.Watermark = TranslationManager.GetUiTranslation("recording_library_search_placeholder");
            ListLoadingText.Text = TranslationManager.GetUiTranslation("recording_library_loading_list");
            SelectedCompanyCaptionText.Text = TranslationManager.GetUiTranslation("recording_library_company_label");
            SelectedCompanyNameText.Text = TranslationManager.GetUiTranslation("recording_library_preview_title");
            SelectedRecordingTitleText.Text = string.Empty;
            KeyboardHintText.Text = TranslationManager.GetUiTranslation("recording_library_keyboard_hint");
            // This shows the same zeroed time label and idle icons as ApplyLocalizedText, so
            // either method leaves the player controls in the same state.
            PlaybackTimeText.Text = "0:00 / 0:00";
            VolumePercentText.Text = $"{VideoPlaybackVolume.ToPercentage(VolumeSlider.Value)}%";
            FullScreenPath.Data = EnterFullScreenIcon;
            PlayPausePath.Data = PlayIcon;
            CloseButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("close"));
            RefreshButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_refresh"));
            OpenFolderButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_open_folder"));
            PlayPauseButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_play_pause"));
            RestartButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_restart"));
            VolumeSlider.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_volume"));
            FullScreenButton.SetValue(AutomationProperties.NameProperty, TranslationManager.GetUiTranslation("recording_library_enter_fullscreen"));
        }
    }
}
