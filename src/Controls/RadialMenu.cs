/*
 * Builds a circular menu: one wedge-shaped button per item around a central close button, with the
 * shapes computed by RadialMenuGeometry. Every item button covers the whole square canvas, and its
 * clip geometry limits drawing and hit testing to its own wedge. Inside each button, a same-sized
 * canvas draws an inset ring segment and places the icon and label at a point on the wedge's
 * middle angle. Item 0 is centred at the top and later items go clockwise, each taking 360/count
 * degrees. Child order sets stacking, so the hub ring and close button drawn last sit above every
 * wedge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Controls;

internal sealed class RadialMenu : Canvas
{
	public RadialMenu(double diameter, IReadOnlyList<RadialMenuItem> items, string closeText,
		Action close)
	{
		Width = Height = diameter;

		// Full circle behind the wedges; it ignores hit testing so clicks reach the wedge buttons.
		Border surface = new()
		{
			Width = diameter,
			Height = diameter,
			CornerRadius = new CornerRadius(diameter / 2),
			IsHitTestVisible = false
		};
		surface.Classes.Add("radial-surface");
		Children.Add(surface);

		double labelWidth = RadialMenuGeometry.LabelWidth(diameter, items.Count);
		for (int index = 0; index < items.Count; index++)
		{
			RadialMenuItem item = items[index];
			Geometry sector = RadialMenuGeometry.CreateSector(diameter, items.Count, index);
			Geometry visibleSector = RadialMenuGeometry.CreateSectorSurface(diameter, items.Count,
				index);
			global::Avalonia.Point labelCenter = RadialMenuGeometry.LabelCenter(diameter, items.Count,
				index);
			// Smaller canvases get smaller text, and 8 rather than 9 when more than 12 wedges
			// share the circle; from a diameter of 400 upward the size is 12.
			var label = new TextBlock
			{
				FontSize = diameter < 400
					? (items.Count > 12 ? 8 : 9)
					: 12,
				FontWeight = FontWeight.Medium,
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = labelWidth,
				IsHitTestVisible = false
			};
			UiSafe.Do(label, () => label.Text = item.Label);

			OutlineIcon icon = VelbedexIconFactory.Create(item.Icon, 17, "MainHeaderForegroundBrush");
			var content = new StackPanel
			{
				Width = labelWidth,
				Spacing = 3,
				HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
				Children =
				{
					icon,
					label
				},
				IsHitTestVisible = false
			};
			// Measuring first gives DesiredSize.Height, so the stack can be centred vertically on
			// the label point as well as horizontally.
			content.Measure(new global::Avalonia.Size(labelWidth, double.PositiveInfinity));
			Canvas.SetLeft(content, labelCenter.X - labelWidth / 2);
			Canvas.SetTop(content, labelCenter.Y - content.DesiredSize.Height / 2);
			var geometryClip = new Canvas
			{
				Width = diameter,
				Height = diameter,
				IsHitTestVisible = false
			};
			var surfaceOutline = new Path { Data = visibleSector, IsHitTestVisible = false };
			surfaceOutline.Classes.Add("radial-outline");
			geometryClip.Children.Add(surfaceOutline);
			var lensHighlight = new Path { Data = visibleSector, IsHitTestVisible = false };
			lensHighlight.Classes.Add("radial-glow");
			geometryClip.Children.Add(lensHighlight);
			geometryClip.Children.Add(content);

			// The button spans the full canvas so that every wedge shares one coordinate system,
			// and Clip cuts its visible and clickable area down to the wedge.
			var button = new Button
			{
				Width = diameter,
				Height = diameter,
				Content = geometryClip,
				Clip = sector,
				IsEnabled = item.IsEnabled
			};
			button.Classes.Add("radial-sector");
			AutomationProperties.SetName(button, item.Label);
			button.Click += (_, _) => item.Invoke();
			if (item.RightClick != null)
				button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
				{
					// A disabled item ignores right presses as well as clicks.
					if (!button.IsEnabled) return;
					if (e.GetCurrentPoint(button).Properties.IsRightButtonPressed)
					{
						e.Handled = true;
						item.RightClick();
					}
				}, RoutingStrategies.Tunnel);

			Children.Add(button);
		}

		// The 54-pixel ring (radius 27) sits just inside the 28-pixel inner edge of the drawn ring
		// segments.
		var hubRing = new Ellipse { Width = 54, Height = 54, IsHitTestVisible = false };
		hubRing.Classes.Add("radial-hub-ring");
		Canvas.SetLeft(hubRing, (diameter - 54) / 2);
		Canvas.SetTop(hubRing, (diameter - 54) / 2);
		Children.Add(hubRing);

		// Added after the wedges, so the close button is on top and takes clicks at the centre,
		// where every wedge clip meets.
		var closeButton = new Button
		{
			Width = 42,
			Height = 42,
			CornerRadius = new CornerRadius(21),
			HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
			VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
			Content = VelbedexIconFactory.Create(OutlineIconKind.Close, 16,
				"MainHeaderForegroundBrush")
		};
		AutomationProperties.SetName(closeButton, closeText);
		closeButton.Classes.Add("radial-close");
		Canvas.SetLeft(closeButton, (diameter - 42) / 2);
		Canvas.SetTop(closeButton, (diameter - 42) / 2);
		closeButton.Click += (_, _) => close();
		Children.Add(closeButton);
	}
}

internal static class RadialMenuGeometry
{
	/// <summary>
	/// Outlines the full pie slice from the centre to the rim and is used as the hit area. For 4
	/// items the sweep is 90, so item 0 runs from -135 to -45 degrees. Splitting the rim into two
	/// half-sweep arcs keeps each arc at 180 degrees or less, so the large-arc flag can stay 0 even
	/// with a single item.
	/// </summary>
	public static Geometry CreateSector(double diameter, int count, int index)
	{
		double radius = diameter / 2;
		double sweep = 360d / count;
		global::Avalonia.Point start = PointOnCircle(radius, radius, -90 - sweep / 2 + index * sweep);
		global::Avalonia.Point outerEnd = PointOnCircle(radius, radius, -90 + index * sweep);
		global::Avalonia.Point end = PointOnCircle(radius, radius, -90 + sweep / 2 + index * sweep);
		// Invariant culture keeps a dot as the decimal separator, which the path syntax needs.
		return Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
			$"M {radius},{radius} L {start.X},{start.Y} " +
			$"A {radius},{radius} 0 0,1 {outerEnd.X},{outerEnd.Y} " +
			$"A {radius},{radius} 0 0,1 {end.X},{end.Y} Z"));
	}

	/// <summary>
	/// Outlines the visible band of a wedge: the outer edge sits 5 pixels inside the rim, and the
	/// inner edge is a 28-pixel radius around the hub. Trimming 0.4 degrees from each side leaves a
	/// small gap between neighbours. The outer arcs run clockwise (flag 1) and the inner ones
	/// counter-clockwise (flag 0), tracing the band back to its start.
	/// </summary>
	public static Geometry CreateSectorSurface(double diameter, int count, int index)
	{
		const int innerRadius = 28;
		double center = diameter / 2;
		double outerRadius = center - 5;
		double sweep = 360d / count;
		double startAngle = -90 - sweep / 2 + index * sweep + 0.4;
		double centerAngle = -90 + index * sweep;
		double endAngle = -90 + sweep / 2 + index * sweep - 0.4;
		global::Avalonia.Point outerStart = PointOnCircle(center, outerRadius, startAngle);
		global::Avalonia.Point outerCenter = PointOnCircle(center, outerRadius, centerAngle);
		global::Avalonia.Point outerEnd = PointOnCircle(center, outerRadius, endAngle);
		global::Avalonia.Point innerEnd = PointOnCircle(center, innerRadius, endAngle);
		global::Avalonia.Point innerCenter = PointOnCircle(center, innerRadius, centerAngle);
		global::Avalonia.Point innerStart = PointOnCircle(center, innerRadius, startAngle);
		return Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
			$"M {outerStart.X},{outerStart.Y} " +
			$"A {outerRadius},{outerRadius} 0 0,1 {outerCenter.X},{outerCenter.Y} " +
			$"A {outerRadius},{outerRadius} 0 0,1 {outerEnd.X},{outerEnd.Y} " +
			$"L {innerEnd.X},{innerEnd.Y} " +
			$"A {innerRadius},{innerRadius} 0 0,0 {innerCenter.X},{innerCenter.Y} " +
			$"A {innerRadius},{innerRadius} 0 0,0 {innerStart.X},{innerStart.Y} Z"));
	}

	public static global::Avalonia.Point LabelCenter(double diameter, int count, int index)
	{
		// The label sits at 76% of the radius, on the wedge's middle angle.
		double labelRadius = diameter * 0.38;
		return PointOnCircle(diameter / 2, labelRadius, -90 + index * 360d / count);
	}

	public static double LabelWidth(double diameter, int count)
	{
		// Uses the chord width across the wedge at 82% of the diameter, minus 2. Capping the angle
		// at π/2 keeps 1 or 2 items at a full-width sine. For a diameter of 300 and 8 items: 246 ×
		// sin(22.5°) − 2 ≈ 92.1; with 6 items it gives 121, which the cap cuts to 112.
		double tangentWidth = diameter * 0.82 * Math.Sin(Math.Min(Math.PI / count, Math.PI / 2)) - 2;
		return Math.Min(112, tangentWidth);
	}

	/// <summary>
	/// Angles are in degrees, clockwise from the positive x axis because screen y points down, so
	/// -90 is straight up.
	/// </summary>
	private static global::Avalonia.Point PointOnCircle(double center, double radius, double degrees)
	{
		double radians = degrees * Math.PI / 180;
		return new global::Avalonia.Point(center + radius * Math.Cos(radians),
			center + radius * Math.Sin(radians));
	}
}
