/*
 * Builds a read-only, top-to-bottom view of one session's interview statistics: two card grids for
 * the overall level, summary and three evaluation scores, then optional sections for key topics,
 * insights, themes, recurring patterns and improvements. The constructor does all construction
 * once, and each text element goes through CreateText, which records its size offset from a base
 * of 14. UpdateFontSize uses those records to rescale everything later. Sections whose input list
 * is null or empty are left out entirely, while missing single values show a placeholder or a dash
 * score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryStatisticsContentView : StackPanel
{
    /// <summary>
    /// Placeholder shown in text cards and labeled values when the source string is null, empty or
    /// whitespace.
    /// </summary>
    private const string InsufficientData = "Недостаточно данных";
    private readonly ApplicationThemePalette _palette;
    /// <summary>
    /// Every block made by CreateText is appended here with its offset from 14, so UpdateFontSize
    /// can keep relative sizes; the list only grows.
    /// </summary>
    private readonly List<(SelectableTextBlock TextBlock, double DeltaFromBase)> _sizedTextBlocks = [];
    private double _fontSize;

    public SessionHistoryStatisticsContentView(SessionHistoryStatistics statistics, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        ArgumentNullException.ThrowIfNull(statistics);
        // Must be set before any child is built, because CreateText reads _fontSize to size each
        // block.
        _fontSize = fontSize;
        // The palette is resolved once; brushes are created from it during construction, so a
        // later palette change does not reach this view.
        _palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        Spacing = 16;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // Both grids are always added, even when Summary or Evaluation is null, so these cards
        // show placeholders instead of disappearing.
        Children.Add(CreateCardGrid([
            CreateScoreCard("Общий уровень кандидата", statistics.Summary?.CandidateLevel),
            CreateTextCard("Краткое резюме", statistics.Summary?.TopicsOverview)
        ], columnCount: 2));
        Children.Add(CreateCardGrid([
            CreateScoreCard("Коммуникация", statistics.Evaluation?.Communication),
            CreateScoreCard("Технические знания", statistics.Evaluation?.TechnicalSkills),
            CreateScoreCard("Решение задач", statistics.Evaluation?.ProblemSolving)
        ], columnCount: 3));

        AddListSection("Ключевые темы", statistics.Summary?.KeyTopics);
        AddListSection("Ключевые инсайты", statistics.Patterns?.KeyInsights);
        AddThemes(statistics.Patterns?.Themes);
        AddPatterns(statistics.Patterns?.RecurringPatterns);
        AddImprovements(statistics.Improvements);
    }

    /// <summary>
    /// Reapplies each block's stored offset to the new base and clamps at 10; for example, a score
    /// line (offset +5) at base 12 becomes 17, and a label (offset -3) becomes 10 rather than 9.
    /// </summary>
    public void UpdateFontSize(double fontSize)
    {
        _fontSize = fontSize;
        foreach (var (textBlock, deltaFromBase) in _sizedTextBlocks)
            textBlock.FontSize = Math.Max(10, fontSize + deltaFromBase);
        // Asks the panel to measure again so wrapped text heights match the new sizes.
        InvalidateMeasure();
    }

    private void AddListSection(string title, IReadOnlyList<string>? values)
    {
        // Blank entries are dropped and the rest trimmed; if nothing survives, the whole section,
        // title included, is skipped.
        var items = NonEmpty(values).ToList();
        if (items.Count == 0)
            return;

        var section = CreateSection(title);
        foreach (var item in items)
            section.Children.Add(CreateText($"• {item}", 13));

        Children.Add(section);
    }

    private void AddThemes(IReadOnlyList<SessionHistoryStatisticsTheme>? themes)
    {
        if (themes == null || themes.Count == 0)
            return;

        var section = CreateSection("Оценка по темам");
        var cards = themes
            .Select(theme => CreateTextCard($"{ValueOrFallback(theme.Name, "Тема")} · {FormatScore(theme.Score)}", theme.Comment))
            .ToList<Border>();
        section.Children.Add(CreateCardGrid(cards, columnCount: 2));
        Children.Add(section);
    }

    private void AddPatterns(IReadOnlyList<SessionHistoryStatisticsPattern>? patterns)
    {
        if (patterns == null || patterns.Count == 0)
            return;

        var section = CreateSection("Повторяющиеся паттерны");
        foreach (var pattern in patterns)
        {
            // Only a Type equal to "strength", ignoring case, counts as a strength; any other
            // value, including null, is shown as a growth area with the other accent.
            var isStrength = string.Equals(pattern.Type, "strength", StringComparison.OrdinalIgnoreCase);
            var accent = Color.Parse(isStrength ? "#10B981" : "#F97316");
            var item = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Background = new SolidColorBrush(Color.FromArgb(18, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(95, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1)
            };
            var content = new StackPanel { Spacing = 7 };
            content.Children.Add(CreateText($"{(isStrength ? "Сильная сторона" : "Зона роста")}: {ValueOrFallback(pattern.Pattern, "Паттерн")}", 13, FontWeight.SemiBold));
            // The explanation line is added only when present, so a pattern may show just its
            // headline.
            if (!string.IsNullOrWhiteSpace(pattern.Explanation))
                content.Children.Add(CreateText(pattern.Explanation.Trim(), 13, foreground: _palette.MutedForeground));
            item.Child = content;
            section.Children.Add(item);
        }

        Children.Add(section);
    }

    private void AddImprovements(IReadOnlyList<SessionHistoryStatisticsImprovement>? improvements)
    {
        if (improvements == null || improvements.Count == 0)
            return;

        var section = CreateSection("Что улучшить");
        foreach (var improvement in improvements)
        {
            var card = CreateCard();
            var content = new StackPanel { Spacing = 10 };
            // All four fields are always shown; any missing one displays the insufficient-data
            // placeholder.
            AddLabeledValue(content, "Вопрос", improvement.Question);
            AddLabeledValue(content, "Ответ кандидата", improvement.CandidateAnswer);
            AddLabeledValue(content, "Более сильный ответ", improvement.BetterAnswer);
            AddLabeledValue(content, "Комментарий", improvement.Comment);
            card.Child = content;
            section.Children.Add(card);
        }

        Children.Add(section);
    }

    private void AddLabeledValue(StackPanel panel, string label, string? value)
    {
        var container = new StackPanel { Spacing = 3 };
        // Labels are upper-cased with the invariant culture and drawn smaller and muted, so they
        // stand apart from the value below.
        container.Children.Add(CreateText(label.ToUpperInvariant(), 11, FontWeight.SemiBold, _palette.MutedForeground));
        container.Children.Add(CreateText(ValueOrFallback(value, InsufficientData), 13));
        panel.Children.Add(container);
    }

    private Border CreateScoreCard(string title, SessionHistoryStatisticsScore? score)
    {
        var card = CreateCard();
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(CreateText(title, 13, FontWeight.SemiBold, _palette.MutedForeground));
        content.Children.Add(CreateText(FormatScore(score?.Score), 19, FontWeight.SemiBold));
        // The comment line appears only when the score object exists and its comment has text; the
        // score line above always appears.
        if (!string.IsNullOrWhiteSpace(score?.Comment))
            content.Children.Add(CreateText(score.Comment.Trim(), 13));
        card.Child = content;
        return card;
    }

    private Border CreateTextCard(string title, string? value)
    {
        var card = CreateCard();
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(CreateText(title, 13, FontWeight.SemiBold, _palette.MutedForeground));
        content.Children.Add(CreateText(ValueOrFallback(value, InsufficientData), 13));
        card.Child = content;
        return card;
    }

    private Border CreateCard()
    {
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Background = ApplicationThemeService.CreateBrush(_palette.ContentBackground, "#000000"),
            BorderBrush = ApplicationThemeService.CreateBrush(_palette.ButtonBorder, "#000000"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    private StackPanel CreateSection(string title)
    {
        var section = new StackPanel { Spacing = 9 };
        section.Children.Add(CreateText(title, 15, FontWeight.SemiBold));
        return section;
    }

    /// <summary>
    /// Columns share width equally; cards fill row by row, left to right.
    /// </summary>
    private Grid CreateCardGrid(IReadOnlyList<Border> cards, int columnCount)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        for (var i = 0; i < columnCount; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        // Ceiling division: 5 cards in 2 columns gives (5 + 1) / 2 = 3 rows, and card index 4
        // lands at column 0, row 2.
        var rowCount = (cards.Count + columnCount - 1) / columnCount;
        for (var i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var i = 0; i < cards.Count; i++)
        {
            Grid.SetColumn(cards[i], i % columnCount);
            Grid.SetRow(cards[i], i / columnCount);
            grid.Children.Add(cards[i]);
        }

        return grid;
    }

    private SelectableTextBlock CreateText(string text, double defaultFontSize, FontWeight fontWeight = FontWeight.Normal, string? foreground = null)
    {
        // Sizes are stored as offsets from 14 so that the default base reproduces the requested
        // size exactly, and a new base shifts every block equally.
        var deltaFromBase = defaultFontSize - 14;
        var textBlock = new SelectableTextBlock
        {
            Foreground = ApplicationThemeService.CreateBrush(foreground ?? _palette.Foreground, "#000000"),
            FontSize = Math.Max(10, _fontSize + deltaFromBase),
            FontWeight = fontWeight,
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap
        };
        // The text is assigned through UiSafe.Do rather than in the initializer above.
        UiSafe.Do(textBlock, () => textBlock.Text = text);
        _sizedTextBlocks.Add((textBlock, deltaFromBase));
        return textBlock;
    }

    private static IEnumerable<string> NonEmpty(IReadOnlyList<string>? values)
    {
        // A null list yields an empty sequence rather than null, so callers can enumerate without
        // checking.
        return values?.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()) ?? [];
    }

    private static string FormatScore(double? score)
    {
        // A null score shows a dash in place of the number, keeping the "/100" suffix.
        if (score is not { } value)
            return "—/100";

        var rounded = Math.Round(value, 1);
        // Whole values drop the decimal: 87.04 rounds to 87.0 and prints "87/100", while 73.46
        // rounds to 73.5 and prints "73.5/100"; the invariant culture keeps a dot as the
        // separator.
        return rounded.ToString(rounded % 1 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + "/100";
    }

    private static string ValueOrFallback(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
