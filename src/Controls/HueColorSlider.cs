/*
 * An HSV color picker control that draws a saturation/brightness palette above a horizontal hue
 * track. Hue lives in a styled property, while saturation, brightness and the cached selected
 * color are private fields. Pointer drags, keys, SetSaturationBrightness and Hue changes rebuild
 * that color from HSV, redraw and raise ColorChanged. SetColor stores the given color as is and
 * raises no event. A press chooses the palette or the track, captures the pointer, and releasing
 * it, losing capture or a handled key raises ChangeCommitted. Render and hit testing share
 * GetPickerRects, so drawing and input use the same layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Controls;

public sealed class HueColorSlider : Control
{
	public static readonly StyledProperty<double> HueProperty = AvaloniaProperty.Register<HueColorSlider, double>(nameof(Hue), 0d);
	/// <summary>
	/// Fully saturated, full-brightness rainbow for the hue track, shared by every instance.
	/// </summary>
	private static readonly LinearGradientBrush HueBrush = CreateHueBrush(1d, 1d);
	private static readonly LinearGradientBrush WhiteFadeBrush = CreateWhiteFadeBrush();
	private static readonly LinearGradientBrush BlackFadeBrush = CreateBlackFadeBrush();
	private static readonly Pen PaletteBorderPen = new Pen(Brushes.Gray, 1d, null, PenLineCap.Flat, PenLineJoin.Miter, 10d);
	private static readonly Pen SelectionOuterPen = new Pen(Brushes.Black, 3d, null, PenLineCap.Flat, PenLineJoin.Miter, 10d);
	private static readonly Pen SelectionInnerPen = new Pen(Brushes.White, 1.5, null, PenLineCap.Flat, PenLineJoin.Miter, 10d);
	private static readonly Pen HueThumbPen = new Pen(Brushes.White, 2d, null, PenLineCap.Flat, PenLineJoin.Miter, 10d);
	/// <summary>
	/// Saturation and brightness stay in 0..1, and _selectedColor must be rebuilt whenever they or
	/// Hue change.
	/// </summary>
	private double _saturation;
	private double _brightness;
	private Color _selectedColor;
	private const double Inset = 7d;
	private const double ThumbWidth = 8d;
	private const double ThumbHeight = 18d;
	private const double TrackHeight = 12d;
	private const double TrackGap = 12d;
	/// <summary>
	/// None means no drag is in progress, so pointer moves are ignored.
	/// </summary>
	private PickerRegion _dragRegion;
	/// <summary>
	/// True only inside SetColor, so OnPropertyChanged keeps the exact incoming color instead of
	/// rebuilding it from HSV and raises no ColorChanged.
	/// </summary>
	private bool _settingColor;
	public event EventHandler ColorChanged;
	public event EventHandler ChangeCommitted;
	public double Hue
	{
		get
		{
			return GetValue(HueProperty);
		}
		set
		{
			// Only this CLR setter clamps, and a direct SetValue on HueProperty skips it.
			SetValue(HueProperty, Math.Clamp(value, 0d, 360d));
		}
	}
	public Color SelectedColor => _selectedColor;
	public HueColorSlider()
	{
		_saturation = 0.65;
		_brightness = 0.9;
		_selectedColor = FromHsv(0d, _saturation, _brightness);
		base.Focusable = true;
		base.Cursor = VelbedexThemeService.InteractionCursor;
		base.MinHeight = 80d;
	}
	/// <summary>
	/// A gray input has zero chroma, so ToHsv returns hue 0 and the earlier hue is replaced.
	/// </summary>
	public void SetColor(Color color)
	{
		(double hue, double saturation, double brightness) = ToHsv(color);
		_settingColor = true;
		try
		{
			Hue = hue;
			_saturation = saturation;
			_brightness = brightness;
			_selectedColor = color;
		}
		finally
		{
			_settingColor = false;
		}
		// Redraws even when Hue did not change, which would raise no property change.
		InvalidateVisual();
	}
	/// <summary>
	/// Clamps before storing, so Up at brightness 1.0 keeps 1.0 but still raises ColorChanged.
	/// </summary>
	public void SetSaturationBrightness(double saturation, double brightness)
	{
		_saturation = Math.Clamp(saturation, 0d, 1d);
		_brightness = Math.Clamp(brightness, 0d, 1d);
		_selectedColor = FromHsv(Hue, _saturation, _brightness);
		InvalidateVisual();
		ColorChanged?.Invoke(this, EventArgs.Empty);
	}
	public override void Render(DrawingContext context)
	{
		base.Render(context);
		// 14 is two insets, and 38 is two insets plus track height plus gap, so the palette needs
		// positive width and height.
		if (base.Bounds.Width <= 14d || base.Bounds.Height <= 38d)
		{
			return;
		}
		(Rect paletteRect, Rect hueRect) = GetPickerRects();
		// Layers a pure hue fill, a left-to-right white fade and a top-to-bottom black fade, with
		// the border drawn only on the last layer.
		context.DrawRectangle(new SolidColorBrush(FromHsv(Hue, 1d, 1d)), null, paletteRect, 4d, 4d);
		context.DrawRectangle(WhiteFadeBrush, null, paletteRect, 4d, 4d);
		context.DrawRectangle(BlackFadeBrush, PaletteBorderPen, paletteRect, 4d, 4d);
		// On a 186x42 palette at (7,7), saturation 0.65 and brightness 0.9 put the marker at about
		// (127.9, 11.2).
		Point point = new Point(paletteRect.X + _saturation * paletteRect.Width, paletteRect.Y + (1.0 - _brightness) * paletteRect.Height);
		context.DrawEllipse(null, SelectionOuterPen, point, 5d, 5d);
		context.DrawEllipse(null, SelectionInnerPen, point, 5d, 5d);
		context.DrawRectangle(HueBrush, null, hueRect, 6d, 6d);
		double thumbX = hueRect.X + Hue / 360d * hueRect.Width;
		// Offsets of 4 and 9 are half of ThumbWidth and ThumbHeight, which centers the thumb on
		// the hue position.
		Rect thumbRect = new Rect(thumbX - 4d, hueRect.Center.Y - 9d, ThumbWidth, ThumbHeight);
		context.DrawRectangle(new SolidColorBrush(SelectedColor), HueThumbPen, thumbRect, 4d, 4d);
	}
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			Focus();
			Rect hueRect = GetPickerRects().Item2;
			Point position = e.GetPosition(this);
			// Presses from 6 pixels above the track downward count as hue, and everything higher
			// counts as palette.
			_dragRegion = ((position.Y < hueRect.Y - 6d) ? PickerRegion.SaturationValue : PickerRegion.Hue);
			// Capture keeps moves coming outside the bounds, where later clamping pins the value
			// to an edge.
			e.Pointer.Capture(this);
			UpdateColor(e.GetPosition(this));
			e.Handled = true;
		}
	}
	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (_dragRegion != PickerRegion.None)
		{
			UpdateColor(e.GetPosition(this));
			e.Handled = true;
		}
	}
	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (_dragRegion != PickerRegion.None)
		{
			// Applies the final position before ending the drag and committing.
			UpdateColor(e.GetPosition(this));
			_dragRegion = PickerRegion.None;
			e.Pointer.Capture(null);
			ChangeCommitted?.Invoke(this, EventArgs.Empty);
			e.Handled = true;
		}
	}
	/// <summary>
	/// Losing capture in mid-drag ends it and still commits the last value.
	/// </summary>
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		if (_dragRegion != PickerRegion.None)
		{
			_dragRegion = PickerRegion.None;
			ChangeCommitted?.Invoke(this, EventArgs.Empty);
		}
	}
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Left and Right step 1 degree, PageUp and PageDown step 10, and the Hue setter clamps at
		// 0 and 360 without wrapping.
		int hueStep = e.Key switch
		{
			Key.Left => -1,
			Key.Right => 1,
			Key.PageUp => 10,
			Key.PageDown => -10,
			_ => 0,
		};
		if (hueStep != 0)
		{
			Hue += hueStep;
		}
		else if (e.Key == Key.Up)
		{
			SetSaturationBrightness(_saturation, _brightness + 0.01);
		}
		else
		{
			// Other keys stay unhandled and commit nothing.
			if (e.Key != Key.Down)
			{
				return;
			}
			SetSaturationBrightness(_saturation, _brightness - 0.01);
		}
		// Raised even when clamping left the value unchanged.
		ChangeCommitted?.Invoke(this, EventArgs.Empty);
		e.Handled = true;
	}
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != HueProperty)
		{
			return;
		}
		// A hue change from outside SetColor keeps saturation and brightness and rebuilds the
		// color.
		if (!_settingColor)
		{
			_selectedColor = FromHsv(Hue, _saturation, _brightness);
			ColorChanged?.Invoke(this, EventArgs.Empty);
		}
		InvalidateVisual();
	}
	private (Rect paletteRect, Rect hueRect) GetPickerRects()
	{
		// In an 200x80 control, hueTop is 61, the palette is (7,7,186,42) and the track is
		// (7,61,186,12).
		double hueTop = base.Bounds.Height - Inset - TrackHeight;
		double width = base.Bounds.Width - 14.0;
		Rect paletteRect = new Rect(Inset, Inset, width, hueTop - TrackGap - Inset);
		Rect hueRect = new Rect(Inset, hueTop, width, TrackHeight);
		return (paletteRect: paletteRect, hueRect: hueRect);
	}
	private void UpdateColor(Point pointer)
	{
		(Rect paletteRect, Rect hueRect) = GetPickerRects();
		if (_dragRegion == PickerRegion.SaturationValue)
		{
			// Ratios fall outside 0..1 once the pointer leaves the palette, and
			// SetSaturationBrightness clamps them.
			SetSaturationBrightness((pointer.X - paletteRect.X) / paletteRect.Width, 1.0 - (pointer.Y - paletteRect.Y) / paletteRect.Height);
			return;
		}
		double hue = Math.Clamp((pointer.X - hueRect.X) / hueRect.Width, 0d, 1d) * 360.0;
		// Setting an equal Hue raises no property change, so the color is rebuilt and announced
		// here.
		if (Math.Abs(hue - Hue) < double.Epsilon)
		{
			_selectedColor = FromHsv(hue, _saturation, _brightness);
			InvalidateVisual();
			ColorChanged?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			Hue = hue;
		}
	}
	/// <summary>
	/// Maps any angle to [0,360): -30 gives 330, and 360 or 720 give 0.
	/// </summary>
	private static double NormalizeHue(double hue)
	{
		hue %= 360.0;
		if (!(hue < 0.0))
		{
			return hue;
		}
		return hue + 360.0;
	}
	private static (double hue, double saturation, double brightness) ToHsv(Color color)
	{
		double red = color.R / 255.0;
		double green = color.G / 255.0;
		double blue = color.B / 255.0;
		double max = Math.Max(red, Math.Max(green, blue));
		double min = Math.Min(red, Math.Min(green, blue));
		double delta = max - min;
		double hue = 0.0;
		if (delta > 0.0)
		{
			if (Math.Abs(max - red) < double.Epsilon)
			{
				// With R=255, G=0, B=128 this gives about -30.1 degrees, which NormalizeHue turns
				// into about 329.9.
				hue = 60.0 * ((green - blue) / delta % 6.0);
			}
			else if (Math.Abs(max - green) < double.Epsilon)
			{
				hue = 60.0 * ((blue - red) / delta + 2.0);
			}
			else
			{
				hue = 60.0 * ((red - green) / delta + 4.0);
			}
		}
		// Black gets saturation 0, which avoids dividing by a zero max.
		return (hue: NormalizeHue(hue), saturation: (max <= 0.0) ? 0.0 : (delta / max), brightness: max);
	}
	private static Color FromHsv(double hue, double saturation, double brightness)
	{
		hue = NormalizeHue(hue);
		double chroma = brightness * saturation;
		double sector = hue / 60.0;
		double secondary = chroma * (1.0 - Math.Abs(sector % 2.0 - 1.0));
		(double r, double g, double b) tuple = ((!(sector < 1.0)) ? ((sector < 2.0) ? (secondary, chroma, 0.0) : ((sector < 3.0) ? (0.0, chroma, secondary) : ((sector < 4.0) ? (0.0, secondary, chroma) : ((sector < 5.0) ? (secondary, 0.0, chroma) : (chroma, 0.0, secondary))))) : (chroma, secondary, 0.0));
		double red = tuple.r;
		double green = tuple.g;
		double blue = tuple.b;
		// Adds brightness minus chroma to each channel, then scales it to 0..255 and rounds.
		double match = brightness - chroma;
		return Color.FromRgb((byte)Math.Round((red + match) * 255.0), (byte)Math.Round((green + match) * 255.0), (byte)Math.Round((blue + match) * 255.0));
	}
	private static LinearGradientBrush CreateHueBrush(double saturation, double brightness)
	{
		LinearGradientBrush linearGradientBrush = new LinearGradientBrush
		{
			StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
			EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative)
		};
		// Seven stops at 0, 60, up to 360, with the last stop equal to the first, so the track
		// starts and ends red.
		for (int i = 0; i <= 6; i++)
		{
			linearGradientBrush.GradientStops.Add(new GradientStop(FromHsv(i * 60, saturation, brightness), i / 6.0));
		}
		return linearGradientBrush;
	}
	private static LinearGradientBrush CreateWhiteFadeBrush()
	{
		LinearGradientBrush linearGradientBrush = new LinearGradientBrush
		{
			StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
			EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative)
		};
		linearGradientBrush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
		// Fading to transparent white lets the hue fill show fully at the right edge, so
		// saturation grows from left to right.
		linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, byte.MaxValue, byte.MaxValue, byte.MaxValue), 1.0));
		return linearGradientBrush;
	}
	private static LinearGradientBrush CreateBlackFadeBrush()
	{
		LinearGradientBrush linearGradientBrush = new LinearGradientBrush
		{
			StartPoint = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
			EndPoint = new RelativePoint(0.5, 1.0, RelativeUnit.Relative)
		};
		// Transparent at the top and black at the bottom, so brightness falls from top to bottom.
		linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0));
		linearGradientBrush.GradientStops.Add(new GradientStop(Colors.Black, 1.0));
		return linearGradientBrush;
	}
	private enum PickerRegion
	{
		None,
		/// <summary>
		/// Palette area, where x sets saturation and y sets brightness.
		/// </summary>
		SaturationValue,
		Hue
	}
}
