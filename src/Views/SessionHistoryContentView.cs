/*
 * Builds the Avalonia controls that display saved session history. A message view wraps one entry
 * in a rounded card with a speaker-coloured strip, an optional role label and a rich content view.
 * The content view prepares the entry text, parses it into segments, and turns each segment into a
 * markdown, diagram, math or code block control. Font size changes flow from the message view to
 * the content view and on to each child type that supports them. A screenshot view decodes a
 * stored image into a clickable thumbnail, raises events for left click and right press, and
 * releases the bitmap once it leaves the visual tree.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryMessageView : Border
{
    private readonly SessionHistoryRichContentView _contentView;
    /// <summary>
    /// Stays null when the speaker has no role name, which is why UpdateFontSize checks it before
    /// use.
    /// </summary>
    private readonly TextBlock _roleText;

    public SessionHistoryMessageView(SessionHistoryEntry entry, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        // When no palette is passed, the configured history palette is used, so the card border
        // and the content view share one palette.
        var palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        var foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000");
        var accent = GetAccent(entry.Speaker);
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        BorderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000");
        // The card background is the accent colour at alpha 20 of 255, a faint tint, while the
        // strip in column 0 uses the same colour fully opaque.
        Background = new SolidColorBrush(Color.FromArgb(20, accent.R, accent.G, accent.B));
        ClipToBounds = true;

        // Column 0 is a fixed 4-pixel accent strip and column 1 takes the remaining width for the
        // text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
        var strip = new Border { Background = new SolidColorBrush(accent) };
        Grid.SetColumn(strip, 0);
        grid.Children.Add(strip);

        var content = new StackPanel { Margin = new Thickness(12, 10), Spacing = 4 };
        Grid.SetColumn(content, 1);
        var roleName = GetRoleName(entry.Speaker);
        if (!string.IsNullOrWhiteSpace(roleName))
        {
            // The label is one point smaller than the body text, with a floor of 10: fontSize 14
            // gives 13, and fontSize 9 gives 10.
            _roleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = Math.Max(10, fontSize - 1),
                Foreground = foreground,
            };
            UiSafe.Do(_roleText, () => _roleText.Text = roleName);
            content.Children.Add(_roleText);
        }

        _contentView = new SessionHistoryRichContentView(entry.Text, foreground, fontSize, palette)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.Children.Add(_contentView);
        grid.Children.Add(content);
        Child = grid;
    }

    /// <summary>
    /// Uses the same size-minus-one, floor-of-10 rule as the constructor so the label keeps the
    /// same relation to the body after a resize.
    /// </summary>
    public void UpdateFontSize(double fontSize)
    {
        if (_roleText is not null)
            _roleText.FontSize = Math.Max(10, fontSize - 1);
        _contentView.UpdateFontSize(fontSize);
    }

    /// <summary>
    /// Speaker values not listed here all get the last, shared fallback colour.
    /// </summary>
    private static Color GetAccent(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => Color.Parse("#10B981"),
            SessionHistorySpeaker.Ai => Color.Parse("#6366F1"),
            SessionHistorySpeaker.Interviewer => Color.Parse("#14B8A6"),
            SessionHistorySpeaker.Candidate => Color.Parse("#F97316"),
            SessionHistorySpeaker.Translation => Color.Parse("#8B5CF6"),
            SessionHistorySpeaker.System => Color.Parse("#64748B"),
            _ => Color.Parse("#94A3B8")
        };
    }

    /// <summary>
    /// Unlisted speakers get an empty string, which the constructor treats as having no role label.
    /// </summary>
    private static string GetRoleName(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => "Человек",
            SessionHistorySpeaker.Ai => "ИИ",
            SessionHistorySpeaker.Interviewer => "Интервьюер",
            SessionHistorySpeaker.Candidate => "Кандидат",
            SessionHistorySpeaker.Translation => "Перевод",
            SessionHistorySpeaker.System => "Система",
            _ => string.Empty
        };
    }
}

internal sealed class SessionHistoryRichContentView : StackPanel
{
    public SessionHistoryRichContentView(string text, IBrush foreground, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        CurrentFontSize = fontSize;
        Spacing = 10;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Segments keep their parsed order, and each one becomes exactly one child control in that
        // order.
        var segments = SessionHistoryContentParser.Parse(SessionHistoryMarkdownFormatter.PrepareText(text));
        var palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();

        foreach (var segment in segments)
            Children.Add(CreateSegmentView(segment, foreground, fontSize, palette));
    }

    internal double CurrentFontSize { get; private set; }

    /// <summary>
    /// Only markdown, code and diagram children are resized; any other child keeps its size.
    /// InvalidateMeasure then makes the panel lay out again at the new sizes.
    /// </summary>
    public void UpdateFontSize(double fontSize)
    {
        CurrentFontSize = fontSize;
        foreach (var child in Children)
        {
            if (child is MarkdownChatMessageView markdown)
                markdown.UpdateFontSize(fontSize);
            else if (child is CodeBlockView codeBlock)
                codeBlock.UpdateFontSize(fontSize);
            else if (child is UmlDiagramBlockView diagram)
                diagram.UpdateFontSize(fontSize);
        }
        InvalidateMeasure();
    }

    /// <summary>
    /// The checks run in a fixed order: markdown first, then diagram detection, then math, with a
    /// plain code block as the fallback. Because diagrams are tested before math, a block
    /// recognised as a diagram is never rendered as math.
    /// </summary>
    private static Control CreateSegmentView(
        SessionHistoryContentSegment segment,
        IBrush foreground,
        double fontSize,
        ApplicationThemePalette themePalette)
    {
        if (segment.Kind == SessionHistoryContentKind.Markdown)
            return new MarkdownChatMessageView(segment.Text, foreground, fontSize);

        var language = ResolveLanguage(segment);
        // The runtime setting wins when present; otherwise the saved "CodeColorTheme" value is
        // read, with 0 as the default.
        var selectedCodeTheme = AppState.RuntimeConfig?.CodeColorTheme
            ?? AppState.Config.GetInt("CodeColorTheme", 0);
        if (IsDiagram(segment.Text, language, out var diagramLanguage))
            return new UmlDiagramBlockView(segment.Text, diagramLanguage, fontSize, selectedCodeTheme, applicationPaletteOverride: themePalette);

        if (CodeBlockParser.IsMathLanguage(language))
        {
            return new MarkdownChatMessageView(
                MarkdownChatMessageView.CreateMathBlockMarkdown(segment.Text),
                foreground,
                fontSize);
        }

        return new CodeBlockView(segment.Text, language, fontSize, selectedCodeTheme);
    }

    private static string ResolveLanguage(SessionHistoryContentSegment segment)
    {
        return CodeBlockParser.NormalizeLanguage(segment.Language, null);
    }

    private static bool IsDiagram(string source, string language, out string diagramLanguage)
    {
        diagramLanguage = language;
        if (CodeBlockParser.IsDiagramLanguage(language))
            return true;

        // CRLF and lone CR are turned into LF so the split works with any line ending. Empty or
        // all-blank input yields an empty first line, which matches no prefix.
        var firstLine = source
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0) ?? string.Empty;

        if (firstLine.StartsWith("@startuml", StringComparison.OrdinalIgnoreCase))
        {
            diagramLanguage = "PlantUML";
            return true;
        }

        if (firstLine.StartsWith("flowchart", StringComparison.OrdinalIgnoreCase) ||
            firstLine.StartsWith("graph ", StringComparison.OrdinalIgnoreCase) ||
            firstLine.Equals("graph", StringComparison.OrdinalIgnoreCase) ||
            firstLine.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase) ||
            firstLine.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase))
        {
            diagramLanguage = "Mermaid";
            return true;
        }

        return false;
    }
}

internal sealed class SessionHistoryScreenshotView : Border, IDisposable
{
    private readonly string _filePath;
    private Bitmap? _thumbnail;
    private bool _disposed;

    public SessionHistoryScreenshotView(string filePath)
    {
        _filePath = filePath;
        HorizontalAlignment = HorizontalAlignment.Center;
        MaxWidth = 980;

        try
        {
            // An unrecognised path is rejected before the file is opened. The throw goes to the
            // same catch as decode failures, so the placeholder text is shown instead.
            if (!ScreenshotFileStore.IsStoredScreenshot(filePath))
                throw new FileNotFoundException("Local history screenshot is unavailable.");

            // The stream is disposed at the end of the try block, after decoding. The decoded
            // bitmap is then owned by _thumbnail until Dispose releases it.
            using var stream = File.OpenRead(filePath);
            _thumbnail = Bitmap.DecodeToWidth(stream, 960, BitmapInterpolationMode.HighQuality);
            var button = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#334155")),
                Background = new SolidColorBrush(Color.FromArgb(18, 0, 0, 0)),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MaxWidth = 980,
                Content = new Image
                {
                    Source = _thumbnail,
                    Stretch = Stretch.Uniform,
                    MaxHeight = 520,
                    MaxWidth = 960
                }
            };
            button.Click += (_, _) => ScreenshotRequested?.Invoke(_filePath);
            // A right-button press is marked handled and raises the copy event. Any other button
            // returns early and is left to the Click handler.
            button.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(button).Properties.IsRightButtonPressed)
                    return;

                e.Handled = true;
                ScreenshotCopyRequested?.Invoke(_filePath);
            };
            Child = button;
        }
        catch (Exception ex)
        {
            // Any failure to check, open or decode the file is logged with its message, and the
            // view still gets a child.
            LogHelper.Log($"Session history screenshot load failed: {ex.Message}", ex);
            var unavailableText = new TextBlock
            {
                Margin = new Thickness(24),
                Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            UiSafe.Do(unavailableText, () => unavailableText.Text = "Скриншот недоступен");
            Child = unavailableText;
        }

        // Each detach calls Dispose, and the _disposed flag makes any repeat call, whether from a
        // later detach or a direct call, do nothing.
        DetachedFromVisualTree += (_, _) => Dispose();
    }

    public event Action<string>? ScreenshotRequested;
    public event Action<string>? ScreenshotCopyRequested;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _thumbnail?.Dispose();
        _thumbnail = null;
    }
}
