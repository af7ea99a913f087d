/*
 * Applies a light or dark look to a window. The theme name is normalized and compared
 * case-insensitively with "Dark", and that choice picks a base palette from
 * ApplicationThemeService. Surface, text, button, accent and slider colors are then overridden for
 * the chosen variant, and the window's requested theme variant is set. Brushes are written under
 * fixed keys into the window's resource dictionary, so styles that look up those keys take the new
 * colors. ResolvePalette and ResolveConfiguredPalette return the base palette without touching any
 * window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryThemeService
{
    /// <summary>
    /// Throws on a null window before any resource is written. It returns the adjusted palette so
    /// callers can use the same colors in code. Fields that are not overridden, such as the
    /// disabled, positive, warning, error and slider thumb colors and the disabled opacity, keep
    /// their values from the base palette.
    /// </summary>
    public static ApplicationThemePalette Apply(Window window, string? applicationTheme)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Uses the same IsDark test as ResolvePalette, so the base palette and the overrides
        // always agree on the variant.
        var isDark = IsDark(applicationTheme);
        // The record `with` expression builds a modified copy, so the palette returned by
        // GetPalette is left unchanged. Accent and AccentHover are the same in both variants.
        var palette = ResolvePalette(applicationTheme) with
        {
            WindowBackground = isDark ? "#070A12" : "#FAFBFD",
            DialogBackground = isDark ? "#0F172A" : "#FFFFFF",
            ContentBackground = isDark ? "#33000000" : "#F8FAFC",
            CardBackground = isDark ? "#0DFFFFFF" : "#D9FFFFFF",
            InputBackground = isDark ? "#33000000" : "#FFFFFF",
            Foreground = isDark ? "#FFFFFF" : "#0F172A",
            MutedForeground = isDark ? "#94A3B8" : "#64748B",
            ButtonBorder = isDark ? "#1AFFFFFF" : "#E2E8F0",
            ButtonBackground = isDark ? "#0DFFFFFF" : "#FFFFFF",
            ButtonHoverBackground = isDark ? "#1AFFFFFF" : "#F1F5F9",
            ButtonPressedBackground = isDark ? "#33FFFFFF" : "#E2E8F0",
            Accent = "#2563EB",
            AccentHover = "#3B82F6",
            SliderTrack = isDark ? "#334155" : "#CBD5E1"
        };

        // Switches the variant so built-in control themes follow the same light or dark choice as
        // the custom brushes below.
        window.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
        // The resources belong to this window only, so other windows keep their own brushes.
        // Assigning through the indexer replaces any brush already stored under a key.
        var resources = window.Resources;
        SetBrush(resources, "AppWindowBackgroundBrush", palette.WindowBackground);
        SetBrush(resources, "HistoryDialogBrush", palette.DialogBackground);
        // These history-specific colors are not part of the palette and are chosen directly from
        // isDark.
        SetBrush(resources, "HistoryBlueSurfaceBrush", isDark ? "#193B82F6" : "#EFF6FF");
        SetBrush(resources, "HistoryBlueBorderBrush", isDark ? "#663B82F6" : "#93C5FD");
        SetBrush(resources, "HistoryBlueTextBrush", isDark ? "#BFDBFE" : "#1D4ED8");
        SetBrush(resources, "HistoryBadgeBrush", isDark ? "#33000000" : "#F1F5F9");
        SetBrush(resources, "HistoryCalendarAccentBrush", isDark ? "#FBBF24" : "#2563EB");
        // The dark variant builds a brush from the window background through CreateBrush. The
        // light variant uses a three-stop gradient that runs from top (0) to bottom (1) of the
        // painted area.
        resources["HistoryPageBrush"] = isDark
            ? ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000")
            : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FAFBFD"), 0),
                    new GradientStop(Color.Parse("#F1F5F9"), .5),
                    new GradientStop(Color.Parse("#E8EEF5"), 1)
                }
            };
        SetBrush(resources, "AppContentBackgroundBrush", palette.ContentBackground);
        SetBrush(resources, "AppCardBackgroundBrush", palette.CardBackground);
        SetBrush(resources, "AppForegroundBrush", palette.Foreground);
        SetBrush(resources, "AppMutedForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppButtonBackgroundBrush", palette.ButtonBackground);
        SetBrush(resources, "AppButtonBorderBrush", palette.ButtonBorder);
        SetBrush(resources, "AppButtonHoverBackgroundBrush", palette.ButtonHoverBackground);
        SetBrush(resources, "AppButtonPressedBackgroundBrush", palette.ButtonPressedBackground);
        SetBrush(resources, "AppDisabledButtonBackgroundBrush", palette.DisabledButtonBackground);
        SetBrush(resources, "AppActionButtonDisabledBackgroundBrush", palette.ActionButtonDisabledBackground);
        SetBrush(resources, "AppDisabledForegroundBrush", palette.DisabledButtonForeground);
        SetBrush(resources, "AppInputBackgroundBrush", palette.InputBackground);
        // The input border reuses the button border color, and the hint foreground below reuses
        // the muted foreground.
        SetBrush(resources, "AppInputBorderBrush", palette.ButtonBorder);
        SetBrush(resources, "AppAccentBrush", palette.Accent);
        SetBrush(resources, "AppAccentHoverBrush", palette.AccentHover);
        SetBrush(resources, "AppHintForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppPositiveBrush", palette.PositiveForeground);
        SetBrush(resources, "AppWarningBrush", palette.WarningForeground);
        SetBrush(resources, "AppWarningBackgroundBrush", palette.WarningBackground);
        SetBrush(resources, "AppErrorBrush", palette.ErrorForeground);
        SetBrush(resources, "AppSliderTrackBrush", palette.SliderTrack);
        SetBrush(resources, "AppSliderThumbBrush", palette.SliderThumb);
        // Stored as the raw palette value rather than as a brush, so styles can bind it to an
        // opacity.
        resources["DisabledButtonOpacity"] = palette.DisabledButtonOpacity;
        return palette;
    }

    /// <summary>
    /// Any name that does not normalize to "Dark", including null, yields the "Light" palette.
    /// </summary>
    public static ApplicationThemePalette ResolvePalette(string? applicationTheme)
        => ApplicationThemeService.GetPalette(IsDark(applicationTheme)
            ? "Dark"
            : "Light");

    /// <summary>
    /// Reads the "Theme" setting, falling back to "Light" when it is absent.
    /// </summary>
    public static ApplicationThemePalette ResolveConfiguredPalette()
        => ResolvePalette(AppState.Config.GetString("Theme", "Light"));

    private static bool IsDark(string? applicationTheme)
        => string.Equals(ApplicationThemeService.NormalizeTheme(applicationTheme), "Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each call creates a new brush. Color.Parse throws on an unparsable string, which stops Apply
    /// partway with earlier keys already replaced.
    /// </summary>
    private static void SetBrush(IResourceDictionary resources, string key, string color)
        => resources[key] = new SolidColorBrush(Color.Parse(color));
}
