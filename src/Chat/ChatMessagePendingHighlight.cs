/*
 * Temporarily recolours a message Border whose background is a solid brush, pushing it toward
 * white when the visible colour is dark or toward black when it is light. A 50 ms DispatcherTimer
 * rebuilds the brush so the effect swells and eases over a 1200 ms cycle. Each tick checks that
 * the Border still shows the animated brush: a same-coloured replacement is adopted for its
 * opacity, and any other replacement stops the animation and is kept. Dispose stops the timer and
 * restores the original. Non-solid backgrounds are left alone and get no timer.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Pulses a temporary message background until the highlight is disposed.
/// </summary>
internal sealed class ChatMessagePendingHighlight : IDisposable
{
    /// <summary>
    /// Largest fraction by which a channel moves toward white or black; progress in 0..1 scales it,
    /// so progress 0.7 gives 0.385.
    /// </summary>
    private const double ContrastStrength = 0.55;
    private static readonly TimeSpan AnimationInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan AnimationPeriod = TimeSpan.FromMilliseconds(1200);

    private readonly Border _message;
    private readonly IBrush _originalBackground;
    private readonly ISolidColorBrush? _originalSolidBrush;
    private readonly Color _surfaceColor;
    private readonly DispatcherTimer? _animationTimer;
    private readonly System.Diagnostics.Stopwatch _animationTime = System.Diagnostics.Stopwatch.StartNew();
    private IBrush? _animatedBackground;
    private double _baseOpacity;
    /// <summary>
    /// Set when a tick finds a brush of another colour on the Border; after that, Dispose restores
    /// nothing.
    /// </summary>
    private bool _backgroundReplacedExternally;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;

    private ChatMessagePendingHighlight(
        Border message,
        IBrush originalBackground,
        Color surfaceColor)
    {
        _message = message;
        _originalBackground = originalBackground;
        _originalSolidBrush = originalBackground as ISolidColorBrush;
        _surfaceColor = surfaceColor;
        // The opacity the animation draws with; it follows same-coloured replacements so that
        // restoring keeps them.
        _baseOpacity = _originalSolidBrush?.Opacity ?? 1;

        if (_originalSolidBrush == null)
            return;

        // Starts at 0.7, the low point of the tick curve, so the first tick does not jump.
        _animatedBackground = CreateAnimatedBrush(_originalSolidBrush, 0.7, _surfaceColor);
        _message.Background = _animatedBackground;

        _animationTimer = new DispatcherTimer
        {
            Interval = AnimationInterval
        };
        _animationTimer.Tick += OnAnimationTick;
        _animationTimer.Start();
    }

    public static ChatMessagePendingHighlight Apply(Border message, Color surfaceColor) =>
        new(message, message.Background, surfaceColor);

    public void Dispose()
    {
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        UiSafe.Do<object?>(_message, () =>
        {
            StopAnimation();
            RestoreBackground();
            return null;
        });
    }

    /// <summary>
    /// Gives the strongest variant (strength 0.55) in one call, against white unless a surface
    /// colour is given; non-solid brushes come back as they are, and null comes back as
    /// transparent.
    /// </summary>
    internal static IBrush CreateHighlightedBrush(IBrush background, Color? surfaceColor = null)
    {
        if (background is not ISolidColorBrush solidBrush)
            return background ?? Brushes.Transparent;

        return CreateAnimatedBrush(solidBrush, 1, surfaceColor ?? Colors.White);
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        if (System.Threading.Volatile.Read(ref _disposed) != 0 || _originalSolidBrush == null)
        {
            StopAnimation();
            return;
        }

        // A different brush means the background was replaced, so the animation stops for good and
        // the replacement stays.
        if (!IsCurrentAnimationBackground())
        {
            _backgroundReplacedExternally = true;
            StopAnimation();
            return;
        }

        var elapsedMilliseconds = _animationTime.Elapsed.TotalMilliseconds;
        var cycleOffset = elapsedMilliseconds % AnimationPeriod.TotalMilliseconds;
        var continuousProgress = cycleOffset / AnimationPeriod.TotalMilliseconds;
        // Cosine ease between 0.7 and 1.0: at 0 ms progress is 0.7, at 600 ms cos(π) = -1 gives
        // 1.0, and at 1200 ms it is back to 0.7.
        var triangleProgress = 0.7 + 0.3 * (1.0 - Math.Cos(continuousProgress * Math.PI * 2.0)) / 2.0;

        _animatedBackground = CreateAnimatedBrush(
            _originalSolidBrush,
            triangleProgress,
            _surfaceColor,
            _baseOpacity);
        _message.Background = _animatedBackground;
    }

    private bool IsCurrentAnimationBackground()
    {
        if (ReferenceEquals(_message.Background, _animatedBackground))
            return true;

        // A new brush of the same colour still counts as ours; its opacity is adopted for later
        // ticks and for the restore.
        if (_message.Background is not ISolidColorBrush current ||
            _animatedBackground is not ISolidColorBrush expected ||
            current.Color != expected.Color)
        {
            return false;
        }

        _baseOpacity = current.Opacity;
        return true;
    }

    private static IBrush CreateAnimatedBrush(
        ISolidColorBrush solidBrush,
        double progress,
        Color surfaceColor,
        double? opacity = null)
    {
        var strength = ContrastStrength * Math.Clamp(progress, 0, 1);
        var color = solidBrush.Color;
        // A fully transparent colour has no hue to shift, so the surface colour is used and alpha
        // rises from 0 with strength, e.g. round(255 × 0.55) = 140.
        var isTransparent = color.A == 0;
        var baseColor = isTransparent
            ? surfaceColor
            : color;
        var baseOpacity = opacity ?? solidBrush.Opacity;
        var highlightedOpacity = double.IsFinite(baseOpacity)
            ? Math.Clamp(baseOpacity, 0, 1)
            : 1;
        // The colour as seen, laid over the surface at alpha times opacity, decides the direction:
        // luminance below 0.5 lightens, so RGB 40,40,40 at strength 0.55 becomes 40 + 215 × 0.55 ≈
        // 158.
        var visibleBase = Composite(
            baseColor,
            surfaceColor,
            color.A / 255d * highlightedOpacity);
        var lightenComponents = GetRelativeLuminance(visibleBase) < 0.5;

        return new SolidColorBrush(
            Color.FromArgb(
                isTransparent
                    ? (byte)Math.Round(255 * strength)
                    : Brighten(color.A, strength),
                Shift(baseColor.R, strength, lightenComponents),
                Shift(baseColor.G, strength, lightenComponents),
                Shift(baseColor.B, strength, lightenComponents)))
        {
            // Opacity is also pulled toward 1, e.g. 0.6 at strength 0.55 becomes 0.6 + 0.4 × 0.55
            // = 0.82.
            Opacity = BrightenOpacity(baseOpacity, strength)
        };
    }

    private static Color Composite(Color foreground, Color background, double coverage)
    {
        static byte Blend(byte front, byte back, double amount) =>
            (byte)Math.Round(front * amount + back * (1 - amount));

        return Color.FromRgb(
            Blend(foreground.R, background.R, coverage),
            Blend(foreground.G, background.G, coverage),
            Blend(foreground.B, background.B, coverage));
    }

    private void RestoreBackground()
    {
        if (_backgroundReplacedExternally)
            return;

        if (ReferenceEquals(_message.Background, _animatedBackground))
        {
            // If the opacity is unchanged within 0.001, the original brush instance goes back;
            // otherwise its colour returns with the adopted opacity.
            _message.Background = Math.Abs(_baseOpacity -
                                           (_originalSolidBrush?.Opacity ?? 1)) < 0.001
                ? _originalBackground
                : RestoreWithCurrentOpacity(_originalBackground, _baseOpacity);
            return;
        }

        // A same-coloured replacement set since the last tick is handled as in
        // IsCurrentAnimationBackground; any other brush is left in place.
        if (_message.Background is ISolidColorBrush current &&
            _animatedBackground is ISolidColorBrush expected &&
            current.Color == expected.Color)
        {
            _baseOpacity = current.Opacity;
            _message.Background = RestoreWithCurrentOpacity(_originalBackground, _baseOpacity);
        }
    }

    private static IBrush RestoreWithCurrentOpacity(IBrush background, double opacity)
    {
        if (background is not ISolidColorBrush solidBrush)
            return background;

        return new SolidColorBrush(solidBrush.Color)
        {
            Opacity = opacity
        };
    }

    private void StopAnimation()
    {
        if (_animationTimer == null)
            return;

        _animationTimer.Stop();
        _animationTimer.Tick -= OnAnimationTick;
        _animationTime.Stop();
    }

    /// <summary>
    /// sRGB relative luminance: each channel is linearized, then the channels are weighted 0.2126,
    /// 0.7152 and 0.0722, giving 0 for black and 1 for white.
    /// </summary>
    private static double GetRelativeLuminance(Color color)
    {
        static double Linearize(byte component)
        {
            var value = component / 255d;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linearize(color.R) +
               0.7152 * Linearize(color.G) +
               0.0722 * Linearize(color.B);
    }

    private static byte Shift(byte component, double strength, bool lighten) =>
        (byte)Math.Clamp(
            Math.Round(lighten
                ? component + (255 - component) * strength
                : component * (1 - strength)),
            0,
            255);

    /// <summary>
    /// Moves alpha toward 255 by strength, e.g. 128 at 0.55 becomes round(128 + 127 × 0.55) = 198.
    /// </summary>
    private static byte Brighten(byte component, double strength) =>
        (byte)Math.Clamp(Math.Round(component + (255 - component) * strength), 0, 255);

    private static double BrightenOpacity(double opacity, double strength)
    {
        var normalizedOpacity = double.IsFinite(opacity)
            ? Math.Clamp(opacity, 0, 1)
            : 1;
        return normalizedOpacity + (1 - normalizedOpacity) * strength;
    }
}
