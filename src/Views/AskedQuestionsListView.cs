/*
 * Shows the asked questions as a scrollable list of buttons, newest first, with a centered
 * placeholder text while the list is empty. AddQuestion and ClearQuestions switch between the
 * placeholder and the panel and reset the scroll position to the top. ApplyAppearance stores the
 * palette, opacity, font and size in fields that ApplyQuestionButtonAppearance reads, so buttons
 * created later get the latest look too. The button-to-question map lets the window-point methods
 * hit-test buttons and scroll bars by translating control origins into window coordinates, so
 * callers can route clicks and wheel input by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class AskedQuestionsListView : Grid
{
    private readonly ScrollViewer _scrollViewer;
    private readonly StackPanel _questionsPanel;
    private readonly TextBlock _emptyStateText;
    /// <summary>
    /// Maps each created button to its question; it is walked for re-theming and hit-testing, and
    /// emptied together with the panel.
    /// </summary>
    private readonly Dictionary<Button, AskedQuestion> _questionButtons = new();
    /// <summary>
    /// Theme defaults used until ApplyAppearance is first called.
    /// </summary>
    private ApplicationThemePalette _palette = ApplicationThemeService.GetPalette();
    private double _surfaceOpacity = 1.0;
    private double _fontSize = 14;
    private FontFamily _fontFamily = new("Segoe UI");

    public AskedQuestionsListView()
    {
        _emptyStateText = new TextBlock
        {
            Margin = new Thickness(20),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        UiSafe.Do(_emptyStateText, () => _emptyStateText.Text = "Здесь появятся вопросы, на которые был запрошен ответ");

        // Hidden at first, so the placeholder shows until the first question is added.
        _questionsPanel = new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 7,
            IsVisible = false,
        };

        // Placeholder and panel share one grid cell; only one of them is visible at a time.
        var contentGrid = new Grid();
        contentGrid.Children.Add(_emptyStateText);
        contentGrid.Children.Add(_questionsPanel);

        // Horizontal scrolling is disabled, so the buttons are measured to the viewport width and
        // their question text wraps.
        _scrollViewer = new ScrollViewer
        {
            Content = contentGrid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
        };
        Children.Add(_scrollViewer);
    }

    public void ApplyAppearance(
        ApplicationThemePalette palette,
        double surfaceOpacity,
        double fontSize,
        FontFamily fontFamily,
        string backgroundColor)
    {
        _palette = palette;
        // Opacity is normalized once and stored here; CreateSurfaceBrush normalizes it again for
        // each brush.
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        _fontSize = fontSize;
        _fontFamily = fontFamily;
        _scrollViewer.Background = CreateSurfaceBrush(backgroundColor, _surfaceOpacity);
        _emptyStateText.Foreground = ApplicationThemeService.CreateBrush(palette.MutedForeground);
        _emptyStateText.FontFamily = fontFamily;
        // Placeholder is one point smaller than body text but never below 11, e.g. 14 gives 13 and
        // 11 stays 11.
        _emptyStateText.FontSize = Math.Max(11, fontSize - 1);

        // Buttons that already exist are re-themed here; new ones pick up the same fields in
        // CreateQuestionButton.
        foreach (var button in _questionButtons.Keys)
        {
            ApplyQuestionButtonAppearance(button);
        }
    }

    public void AddQuestion(AskedQuestion question, Action<AskedQuestion> selected)
    {
        var button = CreateQuestionButton(question, selected);
        _questionButtons[button] = question;
        // Inserting at index 0 puts the newest question on top, and the vertical offset is reset
        // to 0 so it is in view.
        _questionsPanel.Children.Insert(0, button);
        _emptyStateText.IsVisible = false;
        _questionsPanel.IsVisible = true;
        _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, 0);
    }

    public void ClearQuestions()
    {
        _questionButtons.Clear();
        _questionsPanel.Children.Clear();
        _questionsPanel.IsVisible = false;
        _emptyStateText.IsVisible = true;
        _scrollViewer.Offset = new Vector(0, 0);
    }

    public bool TrySelectAtWindowPoint(Window window, Point windowPoint, Action<AskedQuestion> selected)
    {
        // Selects the first visible button, in reverse dictionary enumeration order, whose
        // window-space bounds contain the point; returns false when none matches.
        foreach (var pair in _questionButtons.Reverse())
        {
            if (!pair.Key.IsVisible || !IsVisualAtWindowPoint(pair.Key, window, windowPoint))
            {
                continue;
            }

            selected(pair.Value);
            return true;
        }

        return false;
    }

    public bool HandleWheelAtWindowPoint(Window window, Point windowPoint, int delta, double fontSize)
    {
        // Scrolls only when the point lies over the scroll viewer; the && short-circuits
        // otherwise.
        return IsVisualAtWindowPoint(_scrollViewer, window, windowPoint) && ScrollByWheel(delta, fontSize);
    }

    public bool IsScrollBarAtWindowPoint(Window window, Point windowPoint)
    {
        // Scroll bars live in the ScrollViewer template, so they are found among its visual
        // descendants; hidden or disabled ones don't count as hits.
        return _scrollViewer.GetVisualDescendants()
            .OfType<ScrollBar>()
            .Any(scrollBar => scrollBar.IsVisible && scrollBar.IsEnabled && IsVisualAtWindowPoint(scrollBar, window, windowPoint));
    }

    public bool ScrollByWheel(int delta, double fontSize)
    {
        if (delta == 0)
        {
            return false;
        }

        // A notch is 120 units, and smaller deltas count as one full notch. With delta 240 and
        // fontSize 14, notchCount is 2 and distance is max(28, 63) * 2 = 126. A positive delta
        // moves the offset 126 toward the top, clamped to [0, extent - viewport].
        var notchCount = Math.Max(1, Math.Abs(delta) / 120.0);
        var distance = Math.Max(28, fontSize * 4.5) * notchCount;
        var direction = Math.Sign(delta);
        var maxOffset = Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        var targetOffset = Math.Clamp(_scrollViewer.Offset.Y - direction * distance, 0, maxOffset);
        _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, targetOffset);
        // Returns true for any nonzero delta, even when clamping leaves the offset unchanged.
        return true;
    }

    private Button CreateQuestionButton(AskedQuestion question, Action<AskedQuestion> selected)
    {
        var timeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        // 24-hour time with seconds.
        UiSafe.Do(timeText, () => timeText.Text = question.AskedAt.ToString("HH:mm:ss"));

        var questionText = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        UiSafe.Do(questionText, () => questionText.Text = question.Text.Trim());

        var content = new StackPanel();
        content.Children.Add(timeText);
        content.Children.Add(questionText);

        // Tag carries the question's HistoryIndex.
        var button = new Button
        {
            Padding = new Thickness(11, 9),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(7),
            Tag = question.HistoryIndex,
        };
        UiSafe.Do(button, () => button.Content = content);
        button.Click += (_, _) => selected(question);
        ApplyQuestionButtonAppearance(button);
        return button;
    }

    private void ApplyQuestionButtonAppearance(Button button)
    {
        button.Background = CreateSurfaceBrush(_palette.CardBackground, _surfaceOpacity);
        button.BorderBrush = CreateSurfaceBrush(_palette.ButtonBorder, _surfaceOpacity);
        button.BorderThickness = new Thickness(1);

        // Content is built in CreateQuestionButton as a panel with the time and then the question
        // TextBlock; if that shape is absent, only background and border are themed.
        if (button.Content is not StackPanel content ||
            content.Children.Count < 2)
        {
            return;
        }

        if (content.Children[0] is TextBlock timeText)
        {
            // The time keeps its fixed size of 10; only its color and family follow the theme.
            timeText.Foreground = ApplicationThemeService.CreateBrush(_palette.MainHeaderAnswerAccent);
            timeText.FontFamily = _fontFamily;
        }

        if (content.Children[1] is TextBlock questionText)
        {
            questionText.Foreground = ApplicationThemeService.CreateBrush(_palette.Foreground);
            questionText.FontFamily = _fontFamily;
            questionText.FontSize = Math.Max(11, _fontSize);
        }
    }

    private static bool IsVisualAtWindowPoint(Control control, Window window, Point windowPoint)
    {
        // The control's origin is mapped into window coordinates; null means it can't be mapped to
        // that window, which counts as a miss.
        var translated = control.TranslatePoint(new Point(0, 0), window);
        if (translated is null)
        {
            return false;
        }

        // The rectangle uses the translated origin and the control's own size, so clipping by the
        // scroll viewer is not taken into account.
        var controlBounds = new Rect(translated.Value, control.Bounds.Size);
        return controlBounds.Contains(windowPoint);
    }

    private static IBrush CreateSurfaceBrush(string color, double opacity)
    {
        // The cast requires CreateBrush to return a SolidColorBrush. Opacity is set on the brush,
        // not in the color's alpha.
        var brush = (SolidColorBrush)ApplicationThemeService.CreateBrush(color);
        brush.Opacity = ChatBackgroundOpacity.Normalize(opacity);
        return brush;
    }
}
