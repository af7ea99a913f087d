/*
 * Shrinks a ComboBox's font so the text of its selected item fits the closed box, while the open
 * popup uses the preferred size. FitSelectedText stores the preferred size in per-box state and
 * hooks the drop-down events once. After that, opening restores the preferred size and closing
 * refits the text. CalculateFontSize turns the measured and available widths into the final size.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Controls;

/// <summary>
/// Keeps a ComboBox selected value visible without changing the font size of
/// its popup rows.
/// </summary>
internal static class ComboBoxTextFitter
{
    private const double DropDownChromeWidth = 17;
    private const double MinimumFontSize = 1;

    /// <summary>
    /// Weak keys let each state entry go away with its ComboBox instead of keeping the box alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, FontState> FontStates = new();

    public static void FitSelectedText(ComboBox comboBox, double preferredFontSize)
    {
        var state = FontStates.GetOrCreateValue(comboBox);
        state.PreferredFontSize = preferredFontSize;

        // This guard keeps repeated calls from stacking duplicate handlers.
        if (!state.EventsAttached)
        {
            comboBox.DropDownOpened += OnDropDownOpened;
            comboBox.DropDownClosed += OnDropDownClosed;
            state.EventsAttached = true;
        }

        // While the drop-down is open, only the preferred size is applied, and OnDropDownClosed
        // fits the text later.
        if (comboBox.IsDropDownOpen)
        {
            comboBox.FontSize = preferredFontSize;
            return;
        }

        ApplySelectedTextFit(comboBox, preferredFontSize);
    }

    private static void OnDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox &&
            FontStates.TryGetValue(comboBox, out var state))
        {
            comboBox.FontSize = state.PreferredFontSize;
        }
    }

    private static void OnDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox &&
            FontStates.TryGetValue(comboBox, out var state))
        {
            ApplySelectedTextFit(comboBox, state.PreferredFontSize);
        }
    }

    private static void ApplySelectedTextFit(ComboBox comboBox, double preferredFontSize)
    {
        var selectedText = comboBox.SelectedItem?.ToString() ?? string.Empty;
        // An unset or non-positive Width falls back to the laid-out bounds.
        var availableWidth = double.IsFinite(comboBox.Width) && comboBox.Width > 0
            ? comboBox.Width
            : comboBox.Bounds.Width;
        if (string.IsNullOrWhiteSpace(selectedText) || availableWidth <= 0)
        {
            comboBox.FontSize = preferredFontSize;
            return;
        }

        // Padding and arrow chrome are excluded, and the result never drops below one.
        var availableTextWidth = Math.Max(
            MinimumFontSize,
            availableWidth - comboBox.Padding.Left - comboBox.Padding.Right - DropDownChromeWidth);
        var measuredText = new FormattedText(
            selectedText,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(comboBox.FontFamily, comboBox.FontStyle, comboBox.FontWeight, comboBox.FontStretch),
            preferredFontSize,
            Brushes.Black);

        comboBox.FontSize = CalculateFontSize(
            preferredFontSize,
            MinimumFontSize,
            measuredText.Width,
            availableTextWidth);
    }

    internal static double CalculateFontSize(
        double preferredFontSize,
        double minimumFontSize,
        double measuredTextWidth,
        double availableTextWidth)
    {
        // Unusable inputs, or text that already fits, keep the preferred size.
        if (preferredFontSize <= 0 ||
            measuredTextWidth <= 0 ||
            availableTextWidth <= 0 ||
            measuredTextWidth <= availableTextWidth)
        {
            return preferredFontSize;
        }

        // The size scales linearly and is floored to one decimal. For example, preferred 14,
        // measured 200 and available 133 give 9.31, which floors to 9.3 and is then clamped
        // between the minimum and the preferred size.
        var scaledFontSize = Math.Floor(
            preferredFontSize * availableTextWidth / measuredTextWidth * 10) / 10;
        return Math.Max(minimumFontSize, Math.Min(preferredFontSize, scaledFontSize));
    }

    /// <summary>
    /// Per-ComboBox record of the last preferred size and whether handlers are attached.
    /// </summary>
    private sealed class FontState
    {
        public double PreferredFontSize { get; set; }
        public bool EventsAttached { get; set; }
    }
}
