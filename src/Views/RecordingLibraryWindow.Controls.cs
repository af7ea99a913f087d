/*
 * Connects the recording list, search box, playback buttons, sliders, header bar and window keys
 * to their handlers, and lets the video player's state and progress events refresh the playback
 * controls. Each WireEvents call adds the handlers again, so a second call would run every handler
 * twice.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Event wiring for the named controls of RecordingLibraryWindow.axaml.
/// </summary>
internal sealed partial class RecordingLibraryWindow
{
    private void WireEvents()
    {
        // Every list item gets a new view from CreateRecordingListItemView, and the template
        // ignores both of its arguments.
        RecordingListBox.ItemTemplate = new FuncDataTemplate<RecordingLibraryListItem>((_, _) => CreateRecordingListItemView());
        CloseButton.Click += CloseButton_OnClick;
        RefreshButton.Click += RefreshButton_OnClick;
        OpenFolderButton.Click += OpenFolderButton_OnClick;
        RecordingListBox.SelectionChanged += RecordingListBox_OnSelectionChanged;
        SearchTextBox.TextChanged += SearchTextBox_OnTextChanged;
        PlayPauseButton.Click += PlayPauseButton_OnClick;
        RestartButton.Click += RestartButton_OnClick;
        FullScreenButton.Click += FullScreenButton_OnClick;
        PlaybackSlider.ValueChanged += PlaybackSlider_OnValueChanged;
        VolumeSlider.ValueChanged += VolumeSlider_OnValueChanged;
        HeaderBar.PointerPressed += HeaderBar_PointerPressed;
        // Tunnel routing lets Window_KeyDown see a key press before the focused child, such as the
        // search box, handles it.
        AddHandler(KeyDownEvent, Window_KeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        VideoPlayer.PlaybackStateChanged += UpdatePlaybackControls;
        VideoPlayer.PlaybackProgressChanged += UpdatePlaybackProgress;
    }
}
