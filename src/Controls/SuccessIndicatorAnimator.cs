/*
 * Shows a control and plays a 900 ms opacity animation that holds it fully visible until 35%
 * (about 315 ms), then fades it to zero and hides it. Each Show cancels any running fade first,
 * and each run keeps its own cancellation source so that, on finishing, it can tell whether it is
 * still the current run.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Styling;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Controls;

internal sealed class SuccessIndicatorAnimator : IDisposable
{
    private readonly Control _indicator;
    private readonly Animation _fadeOut;
    /// <summary>
    /// Source of the run in progress, or null when idle. Only the run whose source is still stored
    /// here hides the indicator and disposes the source.
    /// </summary>
    private CancellationTokenSource? _animationCancellation;
    private bool _disposed;

    public SuccessIndicatorAnimator(Control indicator)
    {
        _indicator = indicator;
        _fadeOut = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(900),
            Easing = new CubicEaseInOut(),
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0.0),
                    Setters = { new Setter(Visual.OpacityProperty, 1.0) }
                },
                new KeyFrame
                {
                    Cue = new Cue(0.35),
                    Setters = { new Setter(Visual.OpacityProperty, 1.0) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1.0),
                    Setters = { new Setter(Visual.OpacityProperty, 0.0) }
                }
            }
        };
    }

    public void Show()
    {
        if (_disposed)
            return;

        Hide();

        var cancellation = new CancellationTokenSource();
        _animationCancellation = cancellation;
        // The first key frame sets opacity to 1 once the animation runs.
        _indicator.Opacity = 0;
        _indicator.IsVisible = true;

        SafeTask.FireAndForget(() => FadeOutAsync(cancellation), "SessionInitialization.SuccessIndicator");
    }

    public void Hide()
    {
        var cancellation = _animationCancellation;
        // The field is cleared before cancelling, so the cancelled run's finally block sees a
        // different source and leaves hiding and disposal to this method.
        _animationCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        _indicator.IsVisible = false;
    }

    private async System.Threading.Tasks.Task FadeOutAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await _fadeOut.RunAsync(_indicator, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // A run that Hide cancelled, or that a later Show replaced, finds a different value
            // here and does nothing, so it cannot hide a newer indicator.
            if (ReferenceEquals(_animationCancellation, cancellation))
            {
                _animationCancellation = null;
                _indicator.IsVisible = false;
                cancellation.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        Hide();
    }
}
