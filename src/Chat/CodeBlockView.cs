/*
 * Shows one chat code block as a bordered, clipped panel: a monospaced language label above a
 * selectable code area that does not wrap. The constructor builds both text blocks, paints them
 * once, then passes the text to Update, which parses it with CodeBlockParser and has
 * CodeTextHighlighter fill the code area. The theme index and surface opacity are kept in fields,
 * so each repaint by ApplyTheme uses the current pair, whether it comes from Update, UpdateTheme
 * or UpdateSurfaceOpacity.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

internal sealed class CodeBlockView : Border
{
    private readonly TextBlock _languageTextBlock;
    private readonly SelectableTextBlock _codeTextBlock;
    /// <summary>
    /// Update compares against this index, so a call with an unchanged index does not repaint the
    /// brushes.
    /// </summary>
    private int _themeIndex;
    private double _surfaceOpacity;

    public CodeBlockView(string text, string language, double fontSize, int themeIndex, double surfaceOpacity = 1)
    {
        // Set before Update runs, so Update's index check matches and only the ApplyTheme call
        // below paints the theme.
        _themeIndex = themeIndex;
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        MinWidth = 260;

        _languageTextBlock = new TextBlock
        {
            FontSize = Math.Max(10, fontSize - 1),
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(8, 3),
            TextWrapping = TextWrapping.NoWrap
        };

        // The minimum height is the larger of 24 and 1.8 times the font size: size 12 gives 24 and
        // size 16 gives 28.8. UpdateFontSize repeats these formulas.
        _codeTextBlock = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = fontSize,
            Padding = new Thickness(8, 6),
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = Math.Max(24, fontSize * 1.8)
        };

        var panel = new StackPanel();
        panel.Children.Add(_languageTextBlock);
        panel.Children.Add(_codeTextBlock);
        Child = panel;

        ApplyTheme();
        Update(text, language, themeIndex);
    }

    public string RawText { get; private set; } = string.Empty;

    public void Update(string text, string language, int themeIndex)
    {
        // RawText keeps the text as given, before parsing, with null stored as empty.
        RawText = text ?? string.Empty;
        if (_themeIndex != themeIndex)
        {
            _themeIndex = themeIndex;
            ApplyTheme();
        }

        var block = CodeBlockParser.Parse(text, language);
        _languageTextBlock.Text = block.Language;
        // The label is hidden when the parsed language is "text" in any letter case, but its Text
        // is still set.
        _languageTextBlock.IsVisible = !string.Equals(block.Language, "text", StringComparison.OrdinalIgnoreCase);
        CodeTextHighlighter.Apply(_codeTextBlock, block.Code, block.Language, _themeIndex);
    }

    public void UpdateFontSize(double fontSize)
    {
        _languageTextBlock.FontSize = Math.Max(10, fontSize - 1);
        _codeTextBlock.FontSize = fontSize;
        _codeTextBlock.MinHeight = Math.Max(24, fontSize * 1.8);
        InvalidateMeasure();
    }

    public void UpdateTheme(int themeIndex)
    {
        _themeIndex = themeIndex;
        ApplyTheme();
        InvalidateVisual();
    }

    public void UpdateSurfaceOpacity(double surfaceOpacity)
    {
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        ApplyTheme();
        InvalidateVisual();
    }

    private void ApplyTheme()
    {
        var palette = CodeThemePalette.Get(_themeIndex);
        // Only the fill brushes go through the opacity, while the border and foreground brushes
        // stay fully opaque.
        Background = ChatBackgroundOpacity.Apply(palette.Background, _surfaceOpacity);
        BorderBrush = palette.Border;
        _languageTextBlock.Background = ChatBackgroundOpacity.Apply(palette.HeaderBackground, _surfaceOpacity);
        _languageTextBlock.Foreground = palette.HeaderForeground;
        _codeTextBlock.Background = ChatBackgroundOpacity.Apply(palette.Background, _surfaceOpacity);
        _codeTextBlock.Foreground = palette.Text;
    }
}
