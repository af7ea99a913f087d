using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Notifies the owner that a segmented action was activated.
/// </summary>
internal sealed class BottomSegmentedActionRequestedEventArgs : EventArgs
{
    public BottomSegmentedActionRequestedEventArgs(string actionId)
    {
        ActionId = actionId;
    }

    /// <summary>Activated action identifier.</summary>
    public string ActionId { get; }
}

/// <summary>
/// Bottom action window split into stable clickable regions.
/// </summary>
internal class BottomSegmentedActionWindow : ProtectedWindow
{
    /// <summary>
    /// Action surface height in physical pixels.
    /// </summary>
    private const int WindowHeightPixels = 100;
    private readonly List<BottomSegmentedActionRegion> _regions = [];
    private readonly List<ActionSegment> _segments = [];
    private readonly Canvas _surface;
    private readonly BottomActionPalette _palette;

    /// <summary>Raised when a segment is activated.</summary>
    public event EventHandler<BottomSegmentedActionRequestedEventArgs>? ActionRequested;

    /// <summary>
    /// A borderless topmost bar split into the given regions, each a clickable segment.
    /// </summary>
    public BottomSegmentedActionWindow(IReadOnlyList<BottomSegmentedActionRegion> regions)
    {
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        _palette = VelbedexThemeService.IsEnabled ? BottomActionPalette.VelbeDex() : BottomActionPalette.Orange();
        _regions.AddRange(regions);
        _surface = new Canvas { Background = _palette.NormalBackground };
        for (var i = 0; i < _regions.Count; i++)
        {
            var segment = CreateSegment(_regions[i], drawDivider: i > 0);
            _segments.Add(segment);
            _surface.Children.Add(segment.Host);
        }

        Content = new Border { BorderBrush = _palette.Border, BorderThickness = new Thickness(1), Child = _surface };
        _surface.SizeChanged += OnActionSurfaceSizeChanged;
        KeyDown += OnKeyDown;
        Opened += FocusOwnerOnOpen;
    }

    /// <summary>
    /// Places the action surface on the bottom working area edge.
    /// </summary>
    /// <param name="anchor">Window used to resolve the nearest monitor.</param>
    /// <param name="startShare">Left edge as a share of the target surface.</param>
    /// <param name="endShare">Right edge as a share of the target surface.</param>
    public void PlaceAtBottom(Window anchor, double startShare, double endShare)
    {
        // These are the same bounds rules as a region uses, applied here to the share of the
        // working area the window covers.
        if (startShare is < 0 or > 1 || endShare is > 1 || startShare >= endShare)
            throw new ArgumentOutOfRangeException(nameof(startShare), "Window share must be inside the 0..1 range.");

        // If the anchor's position does not fall on a monitor, the primary screen is used. When
        // neither is available, the window gets a fixed size and is centered.
        var screen = anchor.Screens.ScreenFromPoint(anchor.Position) ?? anchor.Screens.Primary;
        if (screen == null)
        {
            Width = 360;
            Height = WindowHeightPixels;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        var area = screen.WorkingArea;
        // A non-positive scaling value is treated as 1 so that the divisions below stay finite.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        // The working area is in physical pixels. For example, a width of 1920 with shares
        // 0.25..0.75 gives 960 pixels wide, starting 480 pixels from the left.
        var widthPixels = Math.Max(1, (int)Math.Round(area.Width * (endShare - startShare)));
        // On very short working areas the height is capped at the area height, with a minimum of 1
        // pixel.
        var heightPixels = Math.Min(WindowHeightPixels, Math.Max(1, area.Height));
        var leftPixels = area.X + (int)Math.Round(area.Width * startShare);
        // The window's bottom edge sits on the bottom edge of the working area.
        var topPixels = area.Y + Math.Max(0, area.Height - heightPixels);

        // Width and Height are in device-independent units, so the pixel sizes are divided by the
        // scale. At scaling 1.5, 960 pixels becomes 640.
        Width = widthPixels / scale;
        Height = heightPixels / scale;
        Position = new PixelPoint(leftPixels, topPixels);
        // Manual placement is required, otherwise the window would ignore the Position set above.
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    /// <summary>
    /// Creates one clickable segment and draws internal separators on the left side.
    /// </summary>
    /// <param name="region">Action region descriptor.</param>
    /// <param name="drawDivider">When <see langword="true" />, a subtle vertical separator is drawn on the segment's left edge.</param>
    private ActionSegment CreateSegment(BottomSegmentedActionRegion region, bool drawDivider)
    {
        var label = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = _palette.Foreground,
            Margin = new Thickness(18, 0)
        };
        UiSafe.Do(label, () => label.Text = region.Text);

        var host = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = drawDivider ? _palette.Divider : Brushes.Transparent,
            BorderThickness = drawDivider ? new Thickness(1, 0, 0, 0) : new Thickness(0),
            Cursor = VelbedexThemeService.InteractionCursor,
            Child = label
        };
        // The action fires on release rather than press, and only when the gesture began with the
        // left button.
        host.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            RequestAction(region);
            e.Handled = true;
        };
        // The hover overlay replaces the transparent background. Leaving the segment restores
        // transparency rather than any earlier color.
        host.PointerEntered += (_, _) => host.Background = _palette.HoverOverlay;
        host.PointerExited += (_, _) => host.Background = Brushes.Transparent;

        return new ActionSegment(region, host);
    }

    /// <summary>
    /// Keeps visual segments aligned after the surface is measured.
    /// </summary>
    private void ArrangeSegments()
    {
        // Before the first layout pass the bounds are zero. Clamping to 1 keeps the segment sizes
        // non-negative.
        var surfaceWidth = Math.Max(1, _surface.Bounds.Width);
        var surfaceHeight = Math.Max(1, _surface.Bounds.Height);
        foreach (var segment in _segments)
        {
            // Each edge is rounded on its own, so neighboring segments may overlap or leave a gap
            // of up to one unit.
            var left = Math.Round(surfaceWidth * segment.Region.StartShare);
            var width = Math.Max(1, Math.Round(surfaceWidth * (segment.Region.EndShare - segment.Region.StartShare)));
            segment.Host.Width = width;
            segment.Host.Height = surfaceHeight;
            Canvas.SetLeft(segment.Host, left);
            Canvas.SetTop(segment.Host, 0);
        }

    }

    /// <summary>
    /// Activates the default keyboard action for Enter, Space and Escape.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Space or Key.Enter or Key.Escape))
            return;

        // Falls back to the first region when none is marked default. This throws if no regions
        // exist.
        var region = _regions.FirstOrDefault(region => region.IsDefault) ?? _regions[0];
        RequestAction(region);
        e.Handled = true;
    }

    /// <summary>
    /// Marshals the action completion after the current input gesture drains.
    /// </summary>
    /// <param name="region">Completed action region.</param>
    private void RequestAction(BottomSegmentedActionRegion region)
    {
        // The event is posted at Background priority so that it runs after the current input event
        // has finished. Handlers therefore never run inside the pointer or key handler.
        Dispatcher.UIThread.Post(() => ActionRequested?.Invoke(this, new BottomSegmentedActionRequestedEventArgs(region.Id)), DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps segment geometry aligned after the surface is measured.
    /// </summary>
    private void OnActionSurfaceSizeChanged(object? _, SizeChangedEventArgs __)
    {
        ArrangeSegments();
    }

    /// <summary>
    /// Gives keyboard focus to this window so its keys are handled by this surface.
    /// </summary>
    private void FocusOwnerOnOpen(object? _, EventArgs __)
    {
        // The window is activated and focused on open so that Enter, Space and Escape reach
        // OnKeyDown without a click first.
        Activate();
        Focus();
        // Segments are arranged again here in case the size-changed notification arrived before
        // the segments existed.
        ArrangeSegments();
    }

    private sealed record ActionSegment(BottomSegmentedActionRegion Region, Border Host);

    /// <summary>
    /// Supplies fallback colors without requiring design resources.
    /// </summary>
    private sealed class BottomActionPalette
    {
        /// <summary>
        /// The constructor is private, so palettes come only from the named factories below.
        /// </summary>
        private BottomActionPalette(
            IBrush normalBackground,
            IBrush hoverOverlay,
            IBrush border,
            IBrush divider,
            IBrush foreground)
        {
            NormalBackground = normalBackground;
            HoverOverlay = hoverOverlay;
            Border = border;
            Divider = divider;
            Foreground = foreground;
        }

        public IBrush NormalBackground { get; }
        public IBrush HoverOverlay { get; }
        public IBrush Border { get; }
        public IBrush Divider { get; }
        public IBrush Foreground { get; }

        public static BottomActionPalette Orange()
        {
            return new BottomActionPalette(
                CreateBackground("#FDBA74", "#F97316"),
                new SolidColorBrush(Color.FromArgb(72, 255, 247, 237)),
                new SolidColorBrush(Color.Parse("#C2410C")),
                new SolidColorBrush(Color.FromArgb(130, 124, 45, 18)),
                new SolidColorBrush(Color.Parse("#431407")));
        }

        public static BottomActionPalette VelbeDex()
        {
            return new BottomActionPalette(
                new SolidColorBrush(Color.Parse("#0369A1")),
                new SolidColorBrush(Color.FromArgb(32, 255, 255, 255)),
                new SolidColorBrush(Color.Parse("#075985")),
                new SolidColorBrush(Color.FromArgb(150, 125, 211, 252)),
                Brushes.White);
        }

        /// <summary>
        /// The gradient runs diagonally from the top-left corner to the bottom-right corner of
        /// whatever it fills.
        /// </summary>
        private static IBrush CreateBackground(string start, string end)
        {
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = [new GradientStop(Color.Parse(start), 0), new GradientStop(Color.Parse(end), 1)]
            };
        }
    }
}
