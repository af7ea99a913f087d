/*
 * Shrinks a TextBlock's font so its text fits the block's current width, and fits it again
 * whenever the block is resized. Fit stores the preferred size for each block and hooks
 * SizeChanged only once. Each fit measures the text at the preferred size and passes that width
 * and the available width to ComboBoxTextFitter.CalculateFontSize, with 1 as the minimum.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace Melvalin.Avalonia.Controls;

internal static class TextBlockTextFitter
{
    private const double MinimumFontSize = 1;

    /// <summary>
    /// The weak table does not keep a TextBlock alive. Repeated Fit calls reuse the block's one
    /// entry and only update its preferred size.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, FontState> FontStates = new();

    public static void Fit(TextBlock textBlock, double preferredFontSize)
    {
        var state = FontStates.GetOrCreateValue(textBlock);
        state.PreferredFontSize = preferredFontSize;

        if (!state.SizeChangedAttached)
        {
            textBlock.SizeChanged += OnSizeChanged;
            state.SizeChangedAttached = true;
        }

        ApplyFit(textBlock, preferredFontSize);
    }

    private static void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is TextBlock textBlock && FontStates.TryGetValue(textBlock, out var state))
        {
            ApplyFit(textBlock, state.PreferredFontSize);
        }
    }

    private static void ApplyFit(TextBlock textBlock, double preferredFontSize)
    {
        var text = textBlock.Text ?? string.Empty;
        var availableWidth = textBlock.Bounds.Width;
        // Blank text, or a block that has not been laid out yet (zero width), falls back to the
        // preferred size.
        if (string.IsNullOrWhiteSpace(text) || availableWidth <= 0)
        {
            textBlock.FontSize = preferredFontSize;
            return;
        }

        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
            preferredFontSize,
            Brushes.Black);

        textBlock.FontSize = ComboBoxTextFitter.CalculateFontSize(
            preferredFontSize,
            MinimumFontSize,
            formattedText.Width,
            availableWidth);
    }

    private sealed class FontState
    {
        public double PreferredFontSize { get; set; }

        public bool SizeChangedAttached { get; set; }
    }
}
