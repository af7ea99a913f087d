/*
 * Lays out a session button's contents as a 26-pixel icon cell and a text cell. The icon cell
 * overlays the session icon with a spinner arc that replaces it while busy. The text cell stacks a
 * start/stop caption and a caller-supplied recording panel, and the caption is hidden whenever
 * that panel is visible. SetCaptions measures both captions once, so ExpandedWidth stays the same
 * whichever caption shows; call it before reading ExpandedWidth, or the text width counts as 0.
 * SetCompact collapses the text column down to the icon alone.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;

namespace Melvalin.Avalonia.Controls;

internal sealed class VelbedexSessionButtonContent : Grid
{
	private const double IconSize = 26;
	private const double TextSpacing = 6;
	private readonly Control _sessionIcon;
	private readonly Path _progressIcon;
	private readonly TextBlock _caption;
	private readonly Grid _textSlot;
	private readonly Border _recordingPanel;
	private string _startCaption;
	private string _stopCaption;
	private double _textWidth;

	public VelbedexSessionButtonContent(Control sessionIcon, Border recordingPanel,
		TextBlock recordingText)
	{
		_sessionIcon = sessionIcon;
		_recordingPanel = recordingPanel;
		ColumnDefinitions = new ColumnDefinitions("26,*");
		ColumnSpacing = TextSpacing;
		Height = IconSize;
		IsHitTestVisible = false;
		// Draws a three-quarter arc from the top round to the left. The centre origin makes any
		// render transform, such as one applied through the "busy" class, pivot on the arc's
		// middle.
		_progressIcon = new Path
		{
			Width = 18,
			Height = 18,
			Stretch = Stretch.Uniform,
			Stroke = Brushes.White,
			StrokeThickness = 2.5,
			StrokeLineCap = PenLineCap.Round,
			Data = Geometry.Parse("M12,3 A9,9 0 1 1 3,12"),
			RenderTransformOrigin = RelativePoint.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsVisible = false
		};
		_progressIcon.Classes.Add("velbedex-session-progress");
		_caption = new TextBlock
		{
			FontSize = 12,
			FontWeight = FontWeight.SemiBold,
			Foreground = Brushes.White,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		_textSlot = new Grid();
		_startCaption = string.Empty;
		_stopCaption = string.Empty;

		var iconSlot = new Grid { Width = IconSize, Height = IconSize };
		iconSlot.Children.Add(sessionIcon);
		iconSlot.Children.Add(_progressIcon);

		// The recording text is moved out of its previous panel first, because a control can have
		// only one parent.
		if (recordingText.Parent is Panel parent) parent.Children.Remove(recordingText);
		recordingPanel.Child = recordingText;
		// NaN clears any fixed width, so the panel sizes to its text inside the text cell.
		recordingPanel.Width = double.NaN;
		recordingText.TextTrimming = TextTrimming.CharacterEllipsis;
		_textSlot.Children.Add(_caption);
		_textSlot.Children.Add(recordingPanel);
		SetColumn(_textSlot, 1);

		Children.Add(iconSlot);
		Children.Add(_textSlot);
		// Keeps the caption and the recording panel from both showing when the panel's visibility
		// changes outside SetState.
		recordingPanel.PropertyChanged += (_, args) =>
		{
			if (args.Property == IsVisibleProperty)
				_caption.IsVisible = !recordingPanel.IsVisible;
		};
	}

	/// <summary>
	/// 32 is the 26-pixel icon column plus the 6-pixel column spacing.
	/// </summary>
	public double ExpandedWidth => 32 + _textWidth;
	public double CompactWidth => IconSize;
	public bool IsBusy => _progressIcon.IsVisible;

	public void SetCaptions(string start, string stop)
	{
		_startCaption = start;
		_stopCaption = stop;
		// Taking the larger of the two widths and rounding up keeps the button from resizing when
		// the caption flips. For example, widths of 54.3 and 61.7 give 62, so ExpandedWidth is 94.
		_textWidth = Math.Ceiling(Math.Max(MeasureCaption(start), MeasureCaption(stop)));
	}

	public void SetState(bool running, bool busy)
	{
		UiSafe.Do(this, () => _caption.Text = running ? _stopCaption : _startCaption);
		_sessionIcon.IsVisible = !busy;
		_progressIcon.IsVisible = busy;
		_progressIcon.Classes.Set("busy", busy);
		// Re-applied here as well, because the caption may have just been set while the recording
		// panel is showing.
		_caption.IsVisible = !_recordingPanel.IsVisible;
	}

	public void SetCompact(bool compact)
	{
		_textSlot.IsVisible = !compact;
		// Without zeroing the star column and the spacing, the collapsed grid would still reserve
		// room beside the icon.
		ColumnDefinitions[1].Width =
			compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
		ColumnSpacing = compact ? 0 : TextSpacing;
	}

	private double MeasureCaption(string text)
	{
		// Uses the caption's current font and the UI culture, so the result matches how the
		// caption will render unless its font changes later.
		var formatted = new FormattedText(
			text,
			CultureInfo.CurrentUICulture,
			FlowDirection.LeftToRight,
			new Typeface(_caption.FontFamily, _caption.FontStyle, _caption.FontWeight,
				_caption.FontStretch),
			_caption.FontSize,
			Brushes.White);
		return formatted.Width;
	}
}
