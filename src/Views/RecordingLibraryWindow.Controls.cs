using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The named controls that InitializeComponent looks up, and the event wiring for them.
/// </summary>
internal sealed partial class RecordingLibraryWindow
{
    private Border? WindowFrame { get; set; }
    private Grid? WindowLayout { get; set; }
    private Grid? HeaderBar { get; set; }
    private TextBlock? TitleText { get; set; }
    private TextBlock? FolderPathText { get; set; }
    private Button? RefreshButton { get; set; }
    private TextBlock? RefreshButtonText { get; set; }
    private Button? OpenFolderButton { get; set; }
    private TextBlock? OpenFolderButtonText { get; set; }
    private Button? CloseButton { get; set; }
    private Grid? BodyGrid { get; set; }
    private Border? LibraryPane { get; set; }
    private TextBlock? LibraryHeadingText { get; set; }
    private TextBlock? RecordingCountText { get; set; }
    private TextBox? SearchTextBox { get; set; }
    private ListBox? RecordingListBox { get; set; }
    private Border? ListLoadingOverlay { get; set; }
    private TextBlock? ListLoadingText { get; set; }
    private Border? EmptyListOverlay { get; set; }
    private TextBlock? EmptyListTitleText { get; set; }
    private TextBlock? EmptyListDescriptionText { get; set; }
    private TextBlock? LibraryErrorText { get; set; }
    private GridSplitter? PaneSplitter { get; set; }
    private Grid? PlayerPane { get; set; }
    private Grid? PlayerHeading { get; set; }
    private TextBlock? SelectedCompanyCaptionText { get; set; }
    private TextBlock? SelectedCompanyNameText { get; set; }
    private TextBlock? SelectedRecordingTitleText { get; set; }
    private TextBlock? SelectedRecordingMetadataText { get; set; }
    private Border? PlayerSurfaceBorder { get; set; }
    private RecordingVideoPlayer? VideoPlayer { get; set; }
    private Border? PlayerControlsBorder { get; set; }
    private Button? PlayPauseButton { get; set; }
    private ShapePath? PlayPausePath { get; set; }
    private Button? RestartButton { get; set; }
    private Slider? PlaybackSlider { get; set; }
    private TextBlock? PlaybackTimeText { get; set; }
    private StackPanel? VolumeControlPanel { get; set; }
    private Slider? VolumeSlider { get; set; }
    private TextBlock? VolumePercentText { get; set; }
    private Button? FullScreenButton { get; set; }
    private ShapePath? FullScreenPath { get; set; }
    private TextBlock? KeyboardHintText { get; set; }

    private void WireEvents()
    {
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
        AddHandler(KeyDownEvent, Window_KeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        VideoPlayer.PlaybackStateChanged += UpdatePlaybackControls;
        VideoPlayer.PlaybackProgressChanged += UpdatePlaybackProgress;
    }
}
