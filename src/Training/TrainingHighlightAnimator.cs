/*
 * Draws two rings over a target rectangle, one steady and one pulsing, and animates the pulsing
 * one. Show places both rings, restarts a stopwatch and starts a timer; on each tick,
 * CalculateFrame turns the elapsed time into a frame, and ApplyFrame sets that frame as the pulse
 * ring's scale and opacity. The pulse starts with three fast, strong attention pulses, then
 * repeats slower, fainter breathing pulses until Hide stops it. Dispose hides the rings and
 * unhooks the tick handler; after that, Show throws.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Training;

internal sealed class TrainingHighlightAnimator : IDisposable
{
    private const int AttentionPulseCount = 3;
    private const double AttentionPulseMilliseconds = 650;
    private const double BreathingPulseMilliseconds = 1400;
    private const double InitialExpansion = 2;

    private readonly Border _steadyRing;
    private readonly Border _pulseRing;
    /// <summary>
    /// A 16 ms interval gives about 60 frame updates per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _stopwatch = new Stopwatch();
    private readonly ScaleTransform _pulseScale = new ScaleTransform(1, 1);
    /// <summary>
    /// ApplyFrame reads this size to turn a pixel expansion into scale factors.
    /// </summary>
    private Rect _targetBounds;
    private bool _disposed;

    public TrainingHighlightAnimator(Border steadyRing, Border pulseRing)
    {
        _steadyRing = steadyRing ?? throw new ArgumentNullException(nameof(steadyRing));
        _pulseRing = pulseRing ?? throw new ArgumentNullException(nameof(pulseRing));
        // Scaling around the centre makes the ring grow by the same amount on every side.
        _pulseRing.RenderTransform = _pulseScale;
        _pulseRing.RenderTransformOrigin = RelativePoint.Center;
        _timer.Tick += Timer_Tick;
    }

    public void Show(Rect targetBounds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _targetBounds = targetBounds;
        ApplyBounds(_steadyRing, targetBounds);
        ApplyBounds(_pulseRing, targetBounds);
        _steadyRing.IsVisible = true;
        _pulseRing.IsVisible = true;
        _stopwatch.Restart();
        // The frame for zero elapsed time is applied at once, so the ring does not show its old
        // scale or opacity before the first tick.
        ApplyFrame(CalculateFrame(TimeSpan.Zero));
        _timer.Start();
    }

    public void Hide()
    {
        _timer.Stop();
        _stopwatch.Reset();
        _steadyRing.IsVisible = false;
        _pulseRing.IsVisible = false;
        _pulseRing.Opacity = 0;
    }

    internal static TrainingHighlightPulseFrame CalculateFrame(TimeSpan elapsed)
    {
        var elapsedMilliseconds = Math.Max(0, elapsed.TotalMilliseconds);
        // The attention phase lasts 3 × 650 = 1950 ms, and everything after it is breathing.
        var attentionDurationMilliseconds = AttentionPulseCount * AttentionPulseMilliseconds;
        var isAttentionPhase = elapsedMilliseconds < attentionDurationMilliseconds;
        var phaseMilliseconds = isAttentionPhase
            ? AttentionPulseMilliseconds
            : BreathingPulseMilliseconds;
        var phaseElapsed = isAttentionPhase
            ? elapsedMilliseconds
            : elapsedMilliseconds - attentionDurationMilliseconds;
        // Example: at 2500 ms the breathing phase is active, phaseElapsed is 550 and progress is
        // 550 / 1400 ≈ 0.393.
        var phaseProgress = (phaseElapsed % phaseMilliseconds) / phaseMilliseconds;
        // The quadratic ease-out grows fast at first and then slows: 1 − 0.607² ≈ 0.632.
        var easedProgress = 1 - Math.Pow(1 - phaseProgress, 2);
        var maximumExpansion = isAttentionPhase ? 18 : 12;
        var maximumOpacity = isAttentionPhase ? 0.95 : 0.52;

        // Continuing the example, expansion is 2 + 10 × 0.632 ≈ 8.3 px and opacity is 0.52 ×
        // 0.607^1.35 ≈ 0.27. Opacity falls to zero at the end of each cycle and then jumps back to
        // its maximum.
        return new TrainingHighlightPulseFrame(
            InitialExpansion + (maximumExpansion - InitialExpansion) * easedProgress,
            maximumOpacity * Math.Pow(1 - phaseProgress, 1.35),
            isAttentionPhase);
    }

    private static void ApplyBounds(Border ring, Rect bounds)
    {
        // Only the top-left margin positions the ring, and negative coordinates are clamped to
        // zero.
        ring.Margin = new Thickness(Math.Max(0, bounds.X), Math.Max(0, bounds.Y), 0, 0);
        ring.Width = Math.Max(1, bounds.Width);
        ring.Height = Math.Max(1, bounds.Height);
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        ApplyFrame(CalculateFrame(_stopwatch.Elapsed));
    }

    private void ApplyFrame(TrainingHighlightPulseFrame frame)
    {
        var width = Math.Max(1, _targetBounds.Width);
        var height = Math.Max(1, _targetBounds.Height);

        // Expansion is added on each side, so the scale is (width + 2·expansion) / width; for
        // example, width 100 and expansion 8 give 1.16.
        _pulseScale.ScaleX = 1 + frame.Expansion * 2 / width;
        _pulseScale.ScaleY = 1 + frame.Expansion * 2 / height;
        _pulseRing.Opacity = frame.Opacity;
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;

        _disposed = true;
        Hide();
        _timer.Tick -= Timer_Tick;
    }
}

/// <summary>
/// Expansion is the extra pixels on each side of the target, and Opacity is for the pulse ring.
/// </summary>
internal readonly record struct TrainingHighlightPulseFrame(
    double Expansion,
    double Opacity,
    bool IsAttentionPhase);
