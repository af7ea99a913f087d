/*
 * Supplies the recording library window's list rows and playback controls. A record wraps each
 * recording with a company name and exposes flat properties for binding. A code-built row view
 * binds to those properties by name. Two window methods keep the play/pause icon, buttons and
 * sliders in step with the player's state and progress.
 */
using System;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using Melvalin.Avalonia.Services;

using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// The forwarding properties give bindings one-level paths; the row view binds to
    /// "DisplayName", "RecordedAtText", "FileSizeText" and "CompanyDisplayName" as strings, so
    /// renaming any of them breaks that binding without a compile error.
    /// </summary>
    internal sealed record RecordingLibraryListItem(
        RecordingLibraryItem Recording,
        string CompanyDisplayName)
    {
        public string DisplayName => Recording.DisplayName;
        public string FullPath => Recording.FullPath;
        public string RecordedAtText => Recording.RecordedAtText;
        public string FileSizeText => Recording.FileSizeText;
    }

    internal sealed partial class RecordingLibraryWindow : ProtectedWindow
    {
        /// <summary>
        /// Playing shows the pause icon, Ended shows replay, and every other state, Loading
        /// included, shows play.
        /// </summary>
        private void SetPlaybackState(RecordingVideoPlaybackState state)
        {
            PlayPausePath.Data = state switch
            {
                RecordingVideoPlaybackState.Playing => PauseIcon,
                RecordingVideoPlaybackState.Ended => ReplayIcon,
                _ => PlayIcon
            };

            // Both buttons need a loaded source and a finished load; for example, HasSource true
            // while Loading still disables them.
            PlayPauseButton.IsEnabled =
                VideoPlayer.HasSource &&
                state != RecordingVideoPlaybackState.Loading;

            RestartButton.IsEnabled =
                VideoPlayer.HasSource &&
                state != RecordingVideoPlaybackState.Loading;

            // Unlike the buttons, this ignores HasSource and is later overwritten by
            // SetPlaybackProgress, so whichever of the two methods runs last decides whether the
            // slider is enabled.
            PlaybackSlider.IsEnabled =
                state is RecordingVideoPlaybackState.Ready or
                RecordingVideoPlaybackState.Playing or
                RecordingVideoPlaybackState.Ended;

            // Volume also needs the player to report volume support, so it can stay disabled
            // during normal playback.
            VolumeSlider.IsEnabled =
                VideoPlayer.SupportsVolumeControl &&
                VideoPlayer.HasSource &&
                state != RecordingVideoPlaybackState.Loading;
        }

        /// <summary>
        /// Pushes one progress sample into the slider and the time label, and re-derives the
        /// slider's enabled state from the player's current State rather than from a passed-in
        /// state.
        /// </summary>
        private void SetPlaybackProgress(
            Training.VideoPlaybackProgress progress)
        {
            PlaybackSlider.Value = progress.NormalizedPosition;
            PlaybackTimeText.Text =
                $"{FormatPlaybackTime(progress.Position)} / " +
                $"{FormatPlaybackTime(progress.Duration)}";

            // A zero duration keeps seeking disabled even in Ready, so a media length that has not
            // been reported yet cannot be scrubbed.
            PlaybackSlider.IsEnabled =
                progress.Duration > TimeSpan.Zero &&
                VideoPlayer.State is
                RecordingVideoPlaybackState.Ready or
                RecordingVideoPlaybackState.Playing or
                RecordingVideoPlaybackState.Ended;
        }

        /// <summary>
        /// Lays out a 36-pixel icon column beside a star-sized text column with three auto rows:
        /// company, date and size, then file name. All bindings resolve against the row's
        /// DataContext.
        /// </summary>
        private static Control CreateRecordingListItemView()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("36,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(10, 9, 10, 9)
            };

            var iconPath = new ShapePath
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(
                    "M6,4 H18 C19.1,4 20,4.9 20,6 V18 C20,19.1 19.1,20 18,20 H6 " +
                    "C4.9,20 4,19.1 4,18 V6 C4,4.9 4.9,4 6,4 M10,8 V16 L16,12 Z")
            };
            // A dynamic resource lets the icon fill follow changes to the app's accent brush.
            iconPath[!Shape.FillProperty] =
                new DynamicResourceExtension("AppAccentBrush");

            var iconBorder = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.Parse("#142563EB")),
                BorderBrush = new SolidColorBrush(Color.Parse("#382563EB")),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = iconPath
            };
            // Spanning all three rows lets the centered icon sit midway beside the whole text
            // block.
            Grid.SetRowSpan(iconBorder, 3);
            grid.Children.Add(iconBorder);

            var companyText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            companyText[!TextBlock.TextProperty] =
                new Binding("CompanyDisplayName");
            Grid.SetColumn(companyText, 1);
            grid.Children.Add(companyText);

            var detailsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            Grid.SetRow(detailsPanel, 1);
            Grid.SetColumn(detailsPanel, 1);

            var recordedAtText = new TextBlock { FontSize = 10 };
            recordedAtText[!TextBlock.TextProperty] =
                new Binding("RecordedAtText");
            recordedAtText[!TextBlock.ForegroundProperty] =
                new DynamicResourceExtension("AppMutedForegroundBrush");
            detailsPanel.Children.Add(recordedAtText);

            // The separator is fixed text; only its colour tracks the muted resource.
            var separatorText = new TextBlock { Text = "•", FontSize = 10 };
            separatorText[!TextBlock.ForegroundProperty] =
                new DynamicResourceExtension("AppMutedForegroundBrush");
            detailsPanel.Children.Add(separatorText);

            var fileSizeText = new TextBlock { FontSize = 10 };
            fileSizeText[!TextBlock.TextProperty] =
                new Binding("FileSizeText");
            fileSizeText[!TextBlock.ForegroundProperty] =
                new DynamicResourceExtension("AppMutedForegroundBrush");
            detailsPanel.Children.Add(fileSizeText);

            // Adding the panel after its children changes nothing visually, because grid placement
            // comes from the row and column already set.
            grid.Children.Add(detailsPanel);

            var nameText = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 9,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The file name gets the smallest font and ellipsis trimming so long names stay on one
            // line.
            nameText[!TextBlock.TextProperty] = new Binding("DisplayName");
            nameText[!TextBlock.ForegroundProperty] =
                new DynamicResourceExtension("AppMutedForegroundBrush");
            Grid.SetRow(nameText, 2);
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            // The grid has no DataContext of its own, so its bindings show nothing until one is
            // supplied.
            return grid;
        }
    }
}
