/*
 * Draws a translucent red bar from the left edge whose width is Progress times the control's
 * width; each Progress change clamps the value and redraws.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Melvalin.Avalonia.Services;

internal sealed class HoverCountdownOverlay : Control
{
    private double _progress = 1;

    public double Progress
    {
        get => _progress;
        set
        {
            _progress = Math.Clamp(value, 0d, 1d);
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Zero progress or an unmeasured control draws nothing; at 0.5 progress and width 200 the
        // bar is 100 wide.
        if (_progress <= 0d || Bounds.Width <= 0d || Bounds.Height <= 0d)
        {
            return;
        }

        context.DrawRectangle(
            FillBrush,
            null,
            new global::Avalonia.Rect(0d, 0d, Bounds.Width * _progress, Bounds.Height));
    }

    private static readonly IBrush FillBrush = new SolidColorBrush(
        Color.FromArgb(96, 255, 0, 0));
}
