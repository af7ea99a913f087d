/*
 * Builds a grouped model-picker menu inside an Avalonia Grid. Populate clears the grid and groups
 * entries by model family, keeping the order in which each family first appears. It then creates
 * the columns and spreads the groups across them with AssignColumns, so that column heights stay
 * roughly balanced. Each group gets a title and one button per entry, and each button shows the
 * display name, an optional quality badge and a check mark when the entry is selected. Quality
 * values are coloured by a single scale computed from all entries, so badges compare models
 * against each other. Clicking a button reports the entry's model name through selectModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using CultureInfo = System.Globalization.CultureInfo;

namespace Melvalin.Avalonia.Controls;

internal static class GroupedAiModelMenuBuilder
{
    /// <summary>
    /// Upper bound for the column count; RecommendedColumnCount also returns at most this value.
    /// </summary>
    private const int MaximumColumnCount = 3;

    public static void Populate(
        Grid panel,
        IReadOnlyList<AiModelMenuEntry> entries,
        string language,
        Action<string> selectModel,
        Action<Control, string>? showHint = null,
        Action? hideHint = null,
        int columnCount = MaximumColumnCount)
    {
        // Clearing children, columns and rows together lets Populate be called again on the same
        // grid without leftover layout from the previous build.
        panel.Children.Clear();
        panel.ColumnDefinitions.Clear();
        panel.RowDefinitions.Clear();

        var groups = GroupInServerOrder(entries);
        // The scale is fed every entry's minimum and maximum in one pass, so a given value gets
        // the same band on every button rather than being judged within its own group.
        var intelligenceScale = AiModelQualityValueScale.Create(
            entries.SelectMany(entry => new[]
            {
                entry.ArtificialAnalysis?.ArtificialAnalysisIntelligenceIndexMin,
                entry.ArtificialAnalysis?.ArtificialAnalysisIntelligenceIndexMax
            }));
        // The requested count is clamped to 1..3 and then capped by the number of groups, so no
        // empty column is created. For example, a request of 3 with 2 groups gives 2, and empty
        // entries give 0, which adds no columns and skips the group loop.
        var effectiveColumnCount = Math.Min(Math.Clamp(columnCount, 1, MaximumColumnCount), groups.Count);
        var columns = new List<StackPanel>(effectiveColumnCount);
        for (var column = 0; column < effectiveColumnCount; column++)
        {
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var columnPanel = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
            var columnBorder = new Border { Child = columnPanel, VerticalAlignment = VerticalAlignment.Stretch };
            columnBorder.Classes.Add("answer-model-group");
            Grid.SetColumn(columnBorder, column);
            panel.Children.Add(columnBorder);
            columns.Add(columnPanel);
        }

        // The result is indexed in parallel with groups, so groupIndex picks that group's column.
        var columnAssignments = AssignColumns(groups.Select(group => group.Count).ToList(), effectiveColumnCount);
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            var column = columns[columnAssignments[groupIndex]];
            // A divider goes only between groups that share a column, never above the first group
            // in a column.
            if (column.Children.Count > 0)
            {
                var divider = new Border();
                divider.Classes.Add("answer-model-group-divider");
                column.Children.Add(divider);
            }

            var block = new StackPanel { Spacing = 1 };
            var title = new TextBlock
            {
                Text = AiModelPresentation.GetFamilyTitle(AiModelPresentation.GetFamily(group[0].ModelName), language)
            };
            title.Classes.Add("answer-model-group-title");
            block.Children.Add(title);

            foreach (var entry in group)
            {
                block.Children.Add(BuildModelButton(entry, language, selectModel, intelligenceScale, showHint, hideHint));
            }

            column.Children.Add(block);
        }
    }

    /// <summary>
    /// The first columnCount groups take columns 0, 1, 2 in order, and each later group goes to the
    /// lightest column. Weight is group size plus one, and the extra unit accounts for the title
    /// row. For example, sizes [3,1,2,2] with 2 columns give weights 4 and 2. The third group then
    /// goes to column 1 (weight 5), the fourth to column 0, and the result is [0,1,1,0].
    /// </summary>
    internal static IReadOnlyList<int> AssignColumns(IReadOnlyList<int> groupSizes, int columnCount)
    {
        if (columnCount <= 0 || groupSizes.Count == 0)
        {
            return Array.Empty<int>();
        }

        var columnWeights = new int[columnCount];
        var assignments = new int[groupSizes.Count];
        for (var groupIndex = 0; groupIndex < groupSizes.Count; groupIndex++)
        {
            var columnIndex = groupIndex < columnCount
                ? groupIndex
                : FindShortestColumn(columnWeights);
            assignments[groupIndex] = columnIndex;

            columnWeights[columnIndex] += groupSizes[groupIndex] + 1;
        }

        return assignments;
    }

    private static int FindShortestColumn(IReadOnlyList<int> columnWeights)
    {
        var shortest = 0;
        for (var columnIndex = 1; columnIndex < columnWeights.Count; columnIndex++)
        {
            // Using <= sends ties to the highest index, so weights [2,2,2] return 2.
            if (columnWeights[columnIndex] <= columnWeights[shortest])
            {
                shortest = columnIndex;
            }
        }

        return shortest;
    }

    internal static IReadOnlyList<IReadOnlyList<AiModelMenuEntry>> GroupInServerOrder(IEnumerable<AiModelMenuEntry> entries)
    {
        // LINQ GroupBy yields groups in the order their key first appears, with members kept in
        // source order. This preserves the incoming order at both levels.
        return entries.GroupBy(entry => AiModelPresentation.GetFamily(entry.ModelName))
            .Select(group => (IReadOnlyList<AiModelMenuEntry>)group.ToList())
            .ToList();
    }

    private static Button BuildModelButton(
        AiModelMenuEntry entry,
        string language,
        Action<string> selectModel,
        AiModelQualityValueScale intelligenceScale,
        Action<Control, string>? showHint,
        Action? hideHint)
    {
        // The name column stretches and the metrics column sizes to content. The fixed 14-pixel
        // third column is kept even when unselected, so metrics line up across all buttons.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,14"),
            ColumnSpacing = 5
        };
        var name = new TextBlock
        {
            Text = AiModelPresentation.GetDisplayName(entry.ModelName),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(name);

        var metrics = BuildMetrics(entry.ArtificialAnalysis, language, intelligenceScale, showHint, hideHint);
        if (metrics is not null)
        {
            Grid.SetColumn(metrics, 1);
            content.Children.Add(metrics);
        }

        if (entry.IsSelected)
        {
            var selectedMark = new TextBlock { Text = "✓", Margin = new Thickness(3, 0, 1, 0) };
            selectedMark.Classes.Add("answer-model-selected-mark");
            Grid.SetColumn(selectedMark, 2);
            content.Children.Add(selectedMark);
        }

        var button = new Button { Content = content };
        button.Classes.Add("answer-model-choice");
        if (entry.IsSelected)
        {
            button.Classes.Add("selected");
        }

        // The lambda captures this entry, so each button reports its own model name.
        button.Click += (_, _) => selectModel(entry.ModelName);
        return button;
    }

    /// <summary>
    /// Width thresholds: 700 gives 3 columns, 500 gives 2, and anything below 460 gives 1.
    /// </summary>
    internal static int RecommendedColumnCount(double popupWidth)
    {
        if (popupWidth >= 680)
        {
            return 3;
        }

        return popupWidth >= 460 ? 2 : 1;
    }

    private static readonly IBrush LowValueBrush = new SolidColorBrush(Color.Parse("#EAB308"), 1);
    private static readonly IBrush MediumValueBrush = new SolidColorBrush(Color.Parse("#22C55E"), 1);
    private static readonly IBrush HighValueBrush = new SolidColorBrush(Color.Parse("#EF4444"), 1);

    private static Control? BuildMetrics(
        AiModelQualityRangeDto? quality,
        string language,
        AiModelQualityValueScale intelligenceScale,
        Action<Control, string>? showHint,
        Action? hideHint)
    {
        if (quality is null)
        {
            return null;
        }

        var metric = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        AddMetric(metric, "🧠", quality.ArtificialAnalysisIntelligenceIndexMin, quality.ArtificialAnalysisIntelligenceIndexMax,
            intelligenceScale, IsRussian(language) ? "Индекс качества" : "Quality index", showHint, hideHint);
        // Null is returned when AddMetric added nothing (both bounds missing), so BuildModelButton
        // leaves column 1 empty.
        return metric.Children.Count == 0 ? null : metric;
    }

    private static void AddMetric(
        Panel parent,
        string icon,
        decimal? minimum,
        decimal? maximum,
        AiModelQualityValueScale scale,
        string hint,
        Action<Control, string>? showHint,
        Action? hideHint)
    {
        // A missing bound is filled from the other one. For example, minimum null and maximum 42
        // shows a single 42.
        if (!minimum.HasValue && !maximum.HasValue) return;
        var minValue = minimum ?? maximum!.Value;
        var maxValue = maximum ?? minValue;
        var iconText = new TextBlock
        {
            Text = icon,
            FontSize = icon == "</>" ? 8 : 10,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center
        };
        var metricContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        metricContent.Children.Add(iconText);
        metricContent.Children.Add(ValueText(minValue, scale));
        // The dash and second value appear only for a real range. With "0.#", 42.0 shows as "42"
        // and 42.5 as "42.5".
        if (maxValue != minValue)
        {
            metricContent.Children.Add(new TextBlock { Text = "–", FontSize = 9, Foreground = Brushes.Gray });
            metricContent.Children.Add(ValueText(maxValue, scale));
        }

        var badge = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(1, 0),
            Child = metricContent
        };
        badge.PointerEntered += (_, _) => showHint?.Invoke(badge, hint);
        badge.PointerExited += (_, _) => hideHint?.Invoke();
        // The hint is hidden on press as well as on exit, so it is already gone when the click
        // selects a model.
        badge.PointerPressed += (_, _) => hideHint?.Invoke();
        parent.Children.Add(badge);
    }

    private static TextBlock ValueText(decimal value, AiModelQualityValueScale scale)
    {
        var band = scale.Classify(value);
        var text = new TextBlock
        {
            Text = value.ToString("0.#", CultureInfo.CurrentCulture),
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            Foreground = BrushFor(band),
            VerticalAlignment = VerticalAlignment.Center
        };
        // When the theme is enabled, a Low value's foreground is bound to a dynamic resource. This
        // replaces the brush set above and follows later resource changes.
        if (VelbedexThemeService.IsEnabled && band == AiModelQualityBand.Low)
        {
            text.Bind(TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("VelbedexModelQualityLowBrush"));
        }
        return text;
    }

    /// <summary>
    /// Any band other than Low or High falls to the medium brush.
    /// </summary>
    private static IBrush BrushFor(AiModelQualityBand band) => band switch
    {
        AiModelQualityBand.Low => LowValueBrush,
        AiModelQualityBand.High => HighValueBrush,
        _ => MediumValueBrush
    };

    /// <summary>
    /// A prefix test, so "ru", "RU" and "ru-RU" all match; every other language gets the English
    /// hint.
    /// </summary>
    private static bool IsRussian(string language) => language.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
}
