/*
 * Drives slider values directly from window-coordinate pointer positions instead of relying on the
 * sliders' own dragging. TryBegin picks the slider under the point, sets its value and remembers
 * it; TryUpdate keeps moving that same slider; Finish applies one last update and ends the drag,
 * while Cancel drops it without applying anything. The slider being dragged is the only state kept
 * between calls, so at most one slider is dragged at a time.
 */
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Protects grouped slider dragging from global Avalonia window hooks.
/// </summary>
internal sealed class ProtectedSliderDragController
{
    /// <summary>
    /// Points up to 8 units outside a slider's rectangle still hit it, which makes thin tracks
    /// easier to grab.
    /// </summary>
    private const double HitTestHorizontalPadding = 8;
    private const double HitTestVerticalPadding = 8;

    private readonly Window _window;
    private readonly Slider[] _sliders;
    private Slider? _draggedSlider;

    public ProtectedSliderDragController(Window window, params Slider[] sliders)
    {
        _window = window;
        _sliders = sliders;
    }

    public bool TryBegin(Point windowPoint)
    {
        var slider = FindSlider(windowPoint);
        if (slider is null)
        {
            return false;
        }

        SetSliderValueFromWindowPoint(slider, windowPoint);
        _draggedSlider = slider;
        return true;
    }

    public bool TryUpdate(Point windowPoint)
    {
        var slider = _draggedSlider;
        if (slider is null)
        {
            return false;
        }

        // A slider that becomes hidden or disabled mid-drag ends the drag instead of receiving
        // further values.
        if (!CanUseSlider(slider))
        {
            _draggedSlider = null;
            return false;
        }

        SetSliderValueFromWindowPoint(slider, windowPoint);
        return true;
    }

    public bool Finish(Point windowPoint)
    {
        if (_draggedSlider is null)
        {
            return false;
        }

        // The result of this update is ignored, so Finish reports true whenever a drag was active,
        // even if the slider had become unusable.
        TryUpdate(windowPoint);
        _draggedSlider = null;
        return true;
    }

    public void Cancel()
    {
        _draggedSlider = null;
    }

    private Slider? FindSlider(Point windowPoint)
    {
        // Later sliders in the array are checked first, so they win where padded areas overlap.
        for (var index = _sliders.Length - 1; index >= 0; index--)
        {
            var slider = _sliders[index];
            if (CanUseSlider(slider)
                && TryGetVisualRect(slider, out var rect)
                && ContainsWithPadding(rect, windowPoint))
            {
                return slider;
            }
        }

        return null;
    }

    private static bool CanUseSlider(Slider? slider)
    {
        return slider is { IsVisible: true, IsEnabled: true, IsEffectivelyVisible: true };
    }

    private bool TryGetVisualRect(Visual visual, out Rect rect)
    {
        rect = default;
        var origin = visual.TranslatePoint(new Point(0, 0), _window);
        if (origin is not { } translatedOrigin)
        {
            return false;
        }

        rect = new Rect(translatedOrigin, visual.Bounds.Size);
        // Zero-size rectangles are rejected, so an unmeasured slider can be neither hit nor moved.
        return rect.Width > 0 && rect.Height > 0;
    }

    private static bool ContainsWithPadding(Rect rect, Point point)
    {
        return point.X >= rect.Left - HitTestHorizontalPadding
            && point.X <= rect.Right + HitTestHorizontalPadding
            && point.Y >= rect.Top - HitTestVerticalPadding
            && point.Y <= rect.Bottom + HitTestVerticalPadding;
    }

    private bool SetSliderValueFromWindowPoint(Slider slider, Point windowPoint)
    {
        if (!TryGetVisualRect(slider, out var rect))
        {
            return false;
        }

        // Maps position along the track to a 0..1 fraction, with Y inverted for vertical sliders
        // so the bottom is 0; dividing by at least 1 avoids division by zero. Example: left 10,
        // width 200, X 60 gives 0.25, which on a 0..100 range becomes 25.
        var relativeValue = slider.Orientation == global::Avalonia.Layout.Orientation.Vertical
            ? 1 - ((windowPoint.Y - rect.Top) / Math.Max(1, rect.Height))
            : (windowPoint.X - rect.Left) / Math.Max(1, rect.Width);

        if (slider.IsDirectionReversed)
        {
            relativeValue = 1 - relativeValue;
        }

        relativeValue = Math.Clamp(relativeValue, 0, 1);
        var value = slider.Minimum + (relativeValue * (slider.Maximum - slider.Minimum));
        // Snaps to the nearest tick counted from Minimum: with Minimum 0 and TickFrequency 10, a
        // value of 27 becomes 30.
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            var tickIndex = Math.Round((value - slider.Minimum) / slider.TickFrequency);
            value = slider.Minimum + (tickIndex * slider.TickFrequency);
        }

        // The final clamp keeps a snapped value that lands past Maximum inside the range.
        slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
        return true;
    }
}
