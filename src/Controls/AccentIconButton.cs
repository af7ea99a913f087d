/*
 * A button that tints its background with a see-through copy of AccentColor while the pointer
 * hovers or presses it. Each pointer override calls the base handler first and then adjusts
 * Background. Hover and a release over the button apply alpha 89, a left-button press applies the
 * stronger alpha 122, and leaving or losing capture resets to transparent. UseAccentHover gates
 * every change, so with it false the button keeps whatever Background it was given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Melvalin.Avalonia.Controls;

public sealed class AccentIconButton : Button
{
    /// <summary>
    /// Only the red, green and blue of this color are used, because ApplyAccent swaps in its own
    /// alpha.
    /// </summary>
    public static readonly StyledProperty<Color> AccentColorProperty =
        AvaloniaProperty.Register<AccentIconButton, Color>(nameof(AccentColor), Color.Parse("#EEF2FF"));

    public static readonly StyledProperty<bool> UseAccentHoverProperty =
        AvaloniaProperty.Register<AccentIconButton, bool>(nameof(UseAccentHover), true);

    public bool UseAccentHover
    {
        get => GetValue(UseAccentHoverProperty);
        set => SetValue(UseAccentHoverProperty, value);
    }

    public Color AccentColor
    {
        get => GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // 89 of 255 is about 35% opacity, the lighter hover tint.
        ApplyAccent(89);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (UseAccentHover)
        {
            Background = Brushes.Transparent;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // 122 of 255 is about 48% opacity, so a press shows darker than a hover; other buttons
            // leave the tint unchanged.
            ApplyAccent(122);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Returns to the hover tint only if the pointer is still over the button; otherwise
        // nothing is set here.
        if (IsPointerOver)
        {
            ApplyAccent(89);
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A capture loss while the pointer is still over the button keeps the tint.
        if (UseAccentHover && !IsPointerOver)
        {
            Background = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Keeps the accent's RGB and replaces its alpha, e.g. the default #EEF2FF with alpha 89 gives
    /// ARGB(89, 0xEE, 0xF2, 0xFF).
    /// </summary>
    private void ApplyAccent(byte alpha)
    {
        if (!UseAccentHover)
        {
            return;
        }

        var accent = AccentColor;
        Background = new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B));
    }
}
