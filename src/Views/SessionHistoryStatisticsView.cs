/*
 * Builds a bordered card that shows interview statistics for a selected day, with a header holding
 * the title, an empty-state hint, a loading indicator and one action button, followed by an error
 * line and a content area. The view fetches nothing itself: the button only raises
 * GenerateRequested, and the outcome is pushed back through SetLoading, ShowStatistics and
 * ShowError. The current statistics and the base font size are kept in fields, so a later
 * UpdateFontSize also rescales the content view built by ShowStatistics.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed partial class SessionHistoryStatisticsView : Border
{
    private readonly Button _actionButton;
    private readonly StackPanel _contentPanel;
    private readonly SelectableTextBlock _emptyDescription;
    private readonly SelectableTextBlock _errorText;
    private readonly StackPanel _loadingPanel;
    private readonly SelectableTextBlock _loadingText;
    private readonly ApplicationThemePalette _palette;
    private readonly SelectableTextBlock _titleText;
    /// <summary>
    /// Base size that all derived sizes come from; new content views are also built with it.
    /// </summary>
    private double _fontSize;
    /// <summary>
    /// Last value passed to ShowStatistics; null means the empty state is shown.
    /// </summary>
    private SessionHistoryStatistics? _statistics;

    public SessionHistoryStatisticsView(SessionHistoryStatistics? statistics = null, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        _fontSize = fontSize;
        // Without an explicit palette, the configured session-history palette is used for every
        // brush below.
        _palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        CornerRadius = new CornerRadius(16);
        Padding = new Thickness(22);
        Background = ApplicationThemeService.CreateBrush(_palette.CardBackground);
        BorderBrush = ApplicationThemeService.CreateBrush(_palette.ButtonBorder);
        BorderThickness = new Thickness(1);
        HorizontalAlignment = HorizontalAlignment.Stretch;

        var root = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The star column lets the title text take the spare width and wrap, while the Auto column
        // keeps the loader and button at their natural size on the right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };
        var titlePanel = new StackPanel { Spacing = 4 };
        _titleText = CreateText("Статистика собеседования", _palette.Foreground, GetTitleFontSize(fontSize), FontWeight.Bold);
        titlePanel.Children.Add(_titleText);
        _emptyDescription = CreateText("Статистика не загружена для выбранного дня.", _palette.MutedForeground, GetSecondaryFontSize(fontSize));
        titlePanel.Children.Add(_emptyDescription);
        Grid.SetColumn(titlePanel, 0);
        header.Children.Add(titlePanel);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12
        };
        // Hidden until SetLoading(true); its visibility is also what IsLoading reports.
        _loadingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            IsVisible = false
        };
        _loadingPanel.Children.Add(new ProgressBar
        {
            Width = 72,
            Height = 5,
            IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Center
        });
        _loadingText = CreateText("Генерируем статистику...", _palette.MutedForeground, GetSmallFontSize(fontSize));
        _loadingPanel.Children.Add(_loadingText);
        actionPanel.Children.Add(_loadingPanel);

        _actionButton = new Button
        {
            Padding = new Thickness(15, 8),
            CornerRadius = new CornerRadius(8),
            Background = ApplicationThemeService.CreateBrush(_palette.Accent),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = GetSecondaryFontSize(fontSize),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Null-conditional invoke, so clicking with no subscriber does nothing.
        _actionButton.Click += (_, _) => GenerateRequested?.Invoke();
        actionPanel.Children.Add(_actionButton);
        Grid.SetColumn(actionPanel, 1);
        header.Children.Add(actionPanel);
        root.Children.Add(header);

        // Created empty and hidden; only ShowError fills and shows it.
        _errorText = CreateText(string.Empty, _palette.ErrorForeground, GetSecondaryFontSize(fontSize), FontWeight.Medium);
        _errorText.IsVisible = false;
        root.Children.Add(_errorText);

        _contentPanel = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false
        };
        root.Children.Add(_contentPanel);

        Child = root;
        // Also required for the button label, which is set nowhere in the constructor.
        ShowStatistics(statistics);
    }

    public event Action? GenerateRequested;

    /// <summary>
    /// Derived from the loader's visibility, so it matches whatever SetLoading last applied.
    /// </summary>
    internal bool IsLoading => _loadingPanel.IsVisible;

    internal SessionHistoryStatistics? Statistics => _statistics;
    internal double CurrentFontSize => _fontSize;

    public void UpdateFontSize(double fontSize)
    {
        UiSafe.Do(this, () =>
        {
            _fontSize = fontSize;
            _titleText.FontSize = GetTitleFontSize(fontSize);
            _emptyDescription.FontSize = GetSecondaryFontSize(fontSize);
            _loadingText.FontSize = GetSmallFontSize(fontSize);
            _errorText.FontSize = GetSecondaryFontSize(fontSize);
            _actionButton.FontSize = GetSecondaryFontSize(fontSize);
            // Only content views are rescaled here; the panel holds at most the one added by
            // ShowStatistics.
            foreach (var statisticsView in _contentPanel.Children.OfType<SessionHistoryStatisticsContentView>())
                statisticsView.UpdateFontSize(fontSize);
            InvalidateMeasure();
        });
    }

    /// <summary>
    /// The button is disabled while loading, so repeated clicks cannot raise GenerateRequested
    /// again until loading ends.
    /// </summary>
    public void SetLoading(bool isLoading)
    {
        UiSafe.Do(this, () =>
        {
            _loadingPanel.IsVisible = isLoading;
            _actionButton.IsEnabled = !isLoading;
            // A new attempt hides the previous error, but nothing resets its text.
            if (isLoading)
                _errorText.IsVisible = false;
        });
    }

    /// <summary>
    /// Passing null returns to the empty state: the hint shows, the content panel hides, and the
    /// button offers to get statistics instead of refreshing them.
    /// </summary>
    public void ShowStatistics(SessionHistoryStatistics? statistics)
    {
        UiSafe.Do(this, () =>
        {
            _statistics = statistics;
            // Each call rebuilds the content from scratch with the current font size and palette,
            // so old content views never accumulate.
            _contentPanel.Children.Clear();
            _contentPanel.IsVisible = statistics is not null;
            _emptyDescription.IsVisible = statistics is null;
            _actionButton.Content = statistics is null ? "Получить статистику" : "Обновить статистику";

            if (statistics is not null)
                _contentPanel.Children.Add(new SessionHistoryStatisticsContentView(statistics, _fontSize, _palette));
        });
    }

    /// <summary>
    /// Ends loading first, which re-enables the button for a retry; existing statistics stay
    /// visible under the error.
    /// </summary>
    public void ShowError()
    {
        UiSafe.Do(this, () =>
        {
            SetLoading(false);
            _errorText.Text = "Не удалось получить статистику. Проверьте соединение и попробуйте снова.";
            _errorText.IsVisible = true;
        });
    }

    /// <summary>
    /// Sets Foreground, wrapping and centring in one place, so every text block in the card looks
    /// the same.
    /// </summary>
    private static SelectableTextBlock CreateText(
        string text,
        string color,
        double fontSize,
        FontWeight fontWeight = FontWeight.Normal)
    {
        // SelectableTextBlock предоставляет контекстное меню «Копировать»,
        // выделение мышью и Ctrl+A / Ctrl+C.
        var block = new SelectableTextBlock
        {
            Foreground = ApplicationThemeService.CreateBrush(color),
            FontSize = fontSize,
            FontWeight = fontWeight,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do<string>(block, () => block.Text = text);
        return block;
    }

    /// <summary>
    /// The title is 7 points larger than the base and never smaller than 14: base 14 gives 21, and
    /// base 5 gives 12, which is raised to 14.
    /// </summary>
    private static double GetTitleFontSize(double fontSize) => Math.Max(14, fontSize + 7);

    /// <summary>
    /// One point below the base, floored at 10: 14 gives 13, and 10 gives 9, which is raised to 10.
    /// </summary>
    private static double GetSecondaryFontSize(double fontSize) => Math.Max(10, fontSize - 1);

    /// <summary>
    /// Two points below the base, floored at 10: 14 gives 12, and 11 gives 9, which is raised to
    /// 10.
    /// </summary>
    private static double GetSmallFontSize(double fontSize) => Math.Max(10, fontSize - 2);
}
