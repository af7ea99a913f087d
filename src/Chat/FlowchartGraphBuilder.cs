/*
 * Turns a flowchart model into an AvaloniaGraphControl Graph that is laid out vertically, with
 * wrapper objects for nodes, subgraph groups, edges and edge labels. Build wraps every model node
 * and subgraph, parents nodes to their groups and adds the model's edges. It then adds edges
 * flagged IsLayoutOnly so that group members and isolated nodes still take part in layout. The
 * dark-mode flag and surface opacity pass from Build through the wrapper constructors into
 * FlowchartGraphStyle. That class turns explicit style strings, or keyword-chosen fallback colors,
 * into brushes adjusted for the current mode.
 */
using Avalonia.Media;
using AvaloniaGraphControl;
using System.Collections;

namespace Melvalin.Avalonia.Chat;

internal static class FlowchartGraphBuilder
{
    /// <summary>
    /// The steps run in a fixed order because the model edges must fill connectedNodeIds before the
    /// group and orphan passes use it to decide which nodes still need a layout edge.
    /// </summary>
    public static Graph Build(UmlDiagramModel model, bool useDarkDiagramStyle, double surfaceOpacity)
    {
        var graph = new Graph
        {
            Orientation = Graph.Orientations.Vertical
        };
        // Ids are matched case-insensitively everywhere. ToDictionary throws if two nodes share an
        // Id that differs only in case, and the same holds for subgraphs below.
        var nodes = model.FlowchartNodes
            .OrderBy(node => node.Order)
            .Select(node => new FlowchartGraphNode(node, useDarkDiagramStyle, surfaceOpacity))
            .ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        var groups = model.FlowchartSubgraphs
            .OrderBy(group => group.Order)
            .Select(group => new FlowchartGraphGroup(group, useDarkDiagramStyle, surfaceOpacity))
            .ToDictionary(group => group.Id, StringComparer.OrdinalIgnoreCase);
        var connectedNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Parenting uses each node's own SubgraphId. A SubgraphId that is blank or names no known
        // group leaves the node at the top level.
        foreach (var node in nodes.Values)
        {
            if (!string.IsNullOrWhiteSpace(node.SubgraphId) &&
                groups.TryGetValue(node.SubgraphId, out var group))
            {
                graph.Parent[node] = group;
            }
        }
        // An edge is dropped if either end names an unknown node. A blank label becomes null, so
        // no label object is attached to that edge.
        foreach (var edge in model.FlowchartEdges)
        {
            if (!nodes.TryGetValue(edge.From, out var from) ||
                !nodes.TryGetValue(edge.To, out var to))
            {
                continue;
            }
            var labelText = string.IsNullOrWhiteSpace(edge.Label)
                ? null
                : new FlowchartGraphEdgeLabel(edge.Label, from.Id, to.Id);
            graph.Edges.Add(new FlowchartGraphEdge(
                from,
                to,
                labelText,
                isLayoutOnly: false,
                tailSymbol: Edge.Symbol.None,
                headSymbol: edge.HasArrow ? Edge.Symbol.Arrow : Edge.Symbol.None));
            // Only endpoints of model edges are recorded here. The later passes rely on this set
            // to avoid adding layout edges to nodes already placed by real connections.
            connectedNodeIds.Add(from.Id);
            connectedNodeIds.Add(to.Id);
        }
        // Group membership for layout comes from the subgraph's NodeIds list, not from the nodes'
        // SubgraphId used for parenting above. Unknown ids in that list are filtered out, and
        // members are sorted by Order.
        foreach (var group in groups.Values)
        {
            // The model subgraph with the same Id is looked up again because the group wrapper
            // does not keep its source object.
            var source = model.FlowchartSubgraphs
                .FirstOrDefault(subgraph => subgraph.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase));
            var members = source?.NodeIds
                .Select(id => nodes.TryGetValue(id, out var member) ? member : null)
                .Where(member => member != null)
                .Cast<FlowchartGraphNode>()
                .OrderBy(member => member.Order)
                .ToList();
            // A subgraph that is missing, has no NodeIds or whose ids all fail to resolve gets no
            // layout edges.
            if (members is not { Count: > 0 })
            {
                continue;
            }
            // The lowest-Order member always gets a group-to-member layout edge, even if model
            // edges already connect it. Later members get one only if they are still unconnected.
            // For example, with members A, B and C, where only B has a model edge, the layout
            // edges are group→A and group→C.
            AddLayoutEdge(graph, group, members[0]);
            connectedNodeIds.Add(members[0].Id);
            foreach (var member in members.Where(member => !connectedNodeIds.Contains(member.Id)))
            {
                AddLayoutEdge(graph, group, member);
                connectedNodeIds.Add(member.Id);
            }
        }
        // A node still unconnected, with no model edge and not reached by any group pass, gets a
        // self-loop layout edge.
        foreach (var node in nodes.Values.Where(node => !connectedNodeIds.Contains(node.Id)))
        {
            AddLayoutEdge(graph, node, node);
        }
        return graph;
    }
    /// <summary>
    /// Layout edges carry an empty-string label and no end symbols. Their ends may be a node or a
    /// group, which is why the parameters are typed as object.
    /// </summary>
    private static void AddLayoutEdge(Graph graph, object from, object to)
    {
        graph.Edges.Add(new FlowchartGraphEdge(from, to, string.Empty, isLayoutOnly: true));
    }
}
/// <summary>
/// Extends the library Edge with the IsLayoutOnly flag and string ids for both ends, computed once
/// at construction.
/// </summary>
internal sealed class FlowchartGraphEdge(
    object tail,
    object head,
    object? label,
    bool isLayoutOnly,
    Edge.Symbol tailSymbol = Edge.Symbol.None,
    Edge.Symbol headSymbol = Edge.Symbol.None) : Edge(tail, head, label, tailSymbol, headSymbol)
{
    public bool IsLayoutOnly { get; } = isLayoutOnly;

    public string From { get; } = GetEndpointId(tail);
    public string To { get; } = GetEndpointId(head);

    /// <summary>
    /// Nodes and groups report their Id. Any other endpoint falls back to its ToString, or to an
    /// empty string if that returns null.
    /// </summary>
    private static string GetEndpointId(object value)
    {
        return value switch
        {
            FlowchartGraphNode node => node.Id,
            FlowchartGraphGroup group => group.Id,
            _ => value.ToString() ?? string.Empty
        };
    }
}
/// <summary>
/// Snapshot of a model node taken at build time, with its style already resolved. ToString returns
/// the label, not the Id.
/// </summary>
internal sealed class FlowchartGraphNode
{
    public FlowchartGraphNode(FlowchartNode source, bool useDarkDiagramStyle, double surfaceOpacity)
    {
        Id = source.Id;
        Label = source.Label;
        Shape = source.Shape;
        Order = source.Order;
        SubgraphId = source.SubgraphId;
        Style = FlowchartGraphStyle.ForNode(source, useDarkDiagramStyle, surfaceOpacity);
    }
    public string Id { get; }
    public string Label { get; }
    public FlowchartNodeShape Shape { get; }
    public int Order { get; }
    public string SubgraphId { get; }
    public FlowchartGraphStyle Style { get; }
    public override string ToString() => Label;
}
/// <summary>
/// NodeIds is copied into a case-insensitive set. Later changes to the source list do not affect
/// it.
/// </summary>
internal sealed class FlowchartGraphGroup
{
    public FlowchartGraphGroup(FlowchartSubgraph source, bool useDarkDiagramStyle, double surfaceOpacity)
    {
        Id = source.Id;
        Label = source.Label;
        Order = source.Order;
        Style = FlowchartGraphStyle.ForSubgraph(source, useDarkDiagramStyle, surfaceOpacity);
        NodeIds = source.NodeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    public string Id { get; }
    public string Label { get; }
    public int Order { get; }
    public FlowchartGraphStyle Style { get; }
    public HashSet<string> NodeIds { get; }
    public override string ToString() => Label;
}
/// <summary>
/// Keeps the ids of both ends beside the text. ToString returns only the text.
/// </summary>
internal sealed record FlowchartGraphEdgeLabel(string Text, string From, string To)
{
    public override string ToString() => Text;
}
/// <summary>
/// Shared instance that is always empty. IsSubsetOf is always true. IsProperSubsetOf and
/// SetEquals/IsSupersetOf depend only on whether the other sequence has any element. Every Contains
/// call returns false.
/// </summary>
internal sealed class EmptyStringSet : IReadOnlySet<string>
{
    public static readonly EmptyStringSet Instance = new();
    private EmptyStringSet()
    {
    }
    public int Count => 0;
    public bool Contains(string item) => false;
    public IEnumerator<string> GetEnumerator()
    {
        yield break;
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public bool IsProperSubsetOf(IEnumerable<string> other) => other.Any();
    public bool IsProperSupersetOf(IEnumerable<string> other) => false;
    public bool IsSubsetOf(IEnumerable<string> other) => true;
    public bool IsSupersetOf(IEnumerable<string> other) => !other.Any();
    public bool Overlaps(IEnumerable<string> other) => false;
    public bool SetEquals(IEnumerable<string> other) => !other.Any();
}
/// <summary>
/// Defaults apply only when the object is built without Build. Build sets all four properties.
/// </summary>
internal sealed class FlowchartGraphStyle
{
    /// <summary>
    /// Node styles use a fallback stroke width of 1.2, while subgraphs use 1.1.
    /// </summary>
    public static FlowchartGraphStyle ForNode(FlowchartNode node, bool useDarkDiagramStyle, double surfaceOpacity)
    {
        var fallback = GetNodeCategoryColors(node, useDarkDiagramStyle);
        return Build(node.Style, fallback.Fill, fallback.Stroke, fallback.Text, 1.2,
            useDarkDiagramStyle, surfaceOpacity);
    }
    public static FlowchartGraphStyle ForSubgraph(FlowchartSubgraph subgraph, bool useDarkDiagramStyle, double surfaceOpacity)
    {
        var fallback = GetSubgraphCategoryColors(subgraph, useDarkDiagramStyle);
        return Build(subgraph.Style, fallback.Fill, fallback.Stroke, fallback.Text, 1.1,
            useDarkDiagramStyle, surfaceOpacity);
    }
    private static FlowchartGraphStyle Build(
        FlowchartStyle source,
        string fallbackFill,
        string fallbackStroke,
        string fallbackText,
        double fallbackStrokeWidth,
        bool useDarkDiagramStyle,
        double surfaceOpacity)
    {
        // In dark mode, a light fill that is not transparent is mixed 72% toward black. In light
        // mode, a dark fill is mixed 82% toward white. For a 255 channel in dark mode, the result
        // is round(255×0.28) = 71. For a 0 channel in light mode, it is round(255×0.82) = 209.
        // Transparent fills are never adjusted.
        var fill = ColorFromText(source.FillColor, fallbackFill);
        var darkFill = IsDark(fill);
        if (useDarkDiagramStyle && fill.A > 0 && !darkFill)
        {
            fill = Mix(fill, Colors.Black, 0.72);
            darkFill = true;
        }
        else if (!useDarkDiagramStyle && darkFill)
        {
            fill = Mix(fill, Colors.White, 0.82);
            darkFill = false;
        }
        // When no text color is given and the fill ends up dark, a fixed light color replaces the
        // fallback text color.
        var textColor = string.IsNullOrWhiteSpace(source.TextColor) && darkFill
            ? Color.Parse("#F8FAFC")
            : ColorFromText(source.TextColor, fallbackText);
        // In light mode, light text on a light fill is forced to a fixed dark color, even when the
        // text color was set explicitly.
        if (!useDarkDiagramStyle && !darkFill && !IsDark(textColor))
        {
            textColor = Color.Parse("#0F172A");
        }
        // Only the fill brush gets the normalized surface opacity. The stroke color is used as
        // parsed, with no mode adjustment.
        return new FlowchartGraphStyle
        {
            Fill = new SolidColorBrush(fill) { Opacity = ChatBackgroundOpacity.Normalize(surfaceOpacity) },
            Stroke = new SolidColorBrush(ColorFromText(source.StrokeColor, fallbackStroke)),
            Text = new SolidColorBrush(textColor),
            StrokeWidth = source.StrokeWidth ?? fallbackStrokeWidth
        };
    }
    /// <summary>
    /// Matching works on lowercased substrings of id, label and subgraph id, and the first matching
    /// branch wins. "user" appears in both the service and client lists, so it always gets the
    /// service colors. Short needles match inside longer words, for example "db" inside "feedback".
    /// </summary>
    private static (string Fill, string Stroke, string Text) GetNodeCategoryColors(FlowchartNode node, bool useDarkDiagramStyle)
    {
        var key = $"{node.Id} {node.Label} {node.SubgraphId}".ToLowerInvariant();
        if (useDarkDiagramStyle)
        {
            return GetDarkNodeCategoryColors(key);
        }
        if (ContainsAny(key, "redis", "postgres", "postgresql", "sql", "database", "db", "storage", "object storage", "search index", "index", "cache", "хранил", "база", "индекс", "кэш"))
        {
            return ("#FFF7ED", "#F97316", "#0F172A");
        }
        if (ContainsAny(key, "broker", "queue", "message", "kafka", "rabbit", "event", "очеред", "сообщ"))
        {
            return ("#FEF3C7", "#D97706", "#0F172A");
        }
        if (ContainsAny(key, "gateway", "load balancer", "balancer", "proxy", "ingress", "cdn", "waf", "шлюз", "баланс"))
        {
            return ("#EFF6FF", "#2563EB", "#0F172A");
        }
        if (ContainsAny(key, "external", "provider", "third", "payment provider", "внеш", "провайдер"))
        {
            return ("#F5F3FF", "#7C3AED", "#0F172A");
        }
        if (ContainsAny(key, "worker", "service", "api", "auth", "payment", "order", "user", "application", "сервис", "служба", "воркер"))
        {
            return ("#ECFDF5", "#059669", "#0F172A");
        }
        if (ContainsAny(key, "client", "web", "mobile", "user", "клиент", "пользователь"))
        {
            return ("#EFF6FF", "#2563EB", "#0F172A");
        }
        return ("#FFFFFF", "#94A3B8", "#0F172A");
    }
    /// <summary>
    /// Subgraphs use a shorter keyword set built from id and label only.
    /// </summary>
    private static (string Fill, string Stroke, string Text) GetSubgraphCategoryColors(FlowchartSubgraph subgraph, bool useDarkDiagramStyle)
    {
        var key = $"{subgraph.Id} {subgraph.Label}".ToLowerInvariant();
        if (useDarkDiagramStyle)
        {
            return GetDarkSubgraphCategoryColors(key);
        }
        if (ContainsAny(key, "storage", "database", "хранил", "база"))
        {
            return ("#DBEAFE", "#60A5FA", "#1D4ED8");
        }
        if (ContainsAny(key, "external", "provider", "внеш", "провайдер"))
        {
            return ("#F5F3FF", "#A78BFA", "#6D28D9");
        }
        if (ContainsAny(key, "service", "backend", "сервис", "бекенд", "бэкенд"))
        {
            return ("#DCFCE7", "#86EFAC", "#047857");
        }
        return ("#EFF6FF", "#93C5FD", "#2563EB");
    }
    /// <summary>
    /// Uses the same keyword order as the light palette, so a given key lands in the same category
    /// in both modes.
    /// </summary>
    private static (string Fill, string Stroke, string Text) GetDarkNodeCategoryColors(string key)
    {
        if (ContainsAny(key, "redis", "postgres", "postgresql", "sql", "database", "db", "storage", "object storage", "search index", "index", "cache", "хранил", "база", "индекс", "кэш"))
        {
            return ("#7C2D12", "#FB923C", "#FFF7ED");
        }
        if (ContainsAny(key, "broker", "queue", "message", "kafka", "rabbit", "event", "очеред", "сообщ"))
        {
            return ("#78350F", "#FBBF24", "#FFFBEB");
        }
        if (ContainsAny(key, "gateway", "load balancer", "balancer", "proxy", "ingress", "cdn", "waf", "шлюз", "баланс"))
        {
            return ("#1E3A8A", "#60A5FA", "#EFF6FF");
        }
        if (ContainsAny(key, "external", "provider", "third", "payment provider", "внеш", "провайдер"))
        {
            return ("#581C87", "#C084FC", "#F5F3FF");
        }
        if (ContainsAny(key, "worker", "service", "api", "auth", "payment", "order", "user", "application", "сервис", "служба", "воркер"))
        {
            return ("#064E3B", "#34D399", "#ECFDF5");
        }
        if (ContainsAny(key, "client", "web", "mobile", "user", "клиент", "пользователь"))
        {
            return ("#1E40AF", "#93C5FD", "#EFF6FF");
        }
        return ("#1F2937", "#64748B", "#F8FAFC");
    }
    private static (string Fill, string Stroke, string Text) GetDarkSubgraphCategoryColors(string key)
    {
        if (ContainsAny(key, "storage", "database", "хранил", "база"))
        {
            return ("#182334", "#60A5FA", "#93C5FD");
        }
        if (ContainsAny(key, "external", "provider", "внеш", "провайдер"))
        {
            return ("#241632", "#A78BFA", "#C4B5FD");
        }
        if (ContainsAny(key, "service", "backend", "сервис", "бекенд", "бэкенд"))
        {
            return ("#102820", "#86EFAC", "#86EFAC");
        }
        return ("#172033", "#93C5FD", "#93C5FD");
    }
    private static bool ContainsAny(string text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Surrounding whitespace and one layer of quotes are stripped. "none" or "transparent", in any
    /// case, gives a fully transparent color. If parsing fails, the fallback is parsed instead, so
    /// the fallback must be a valid color string.
    /// </summary>
    private static Color ColorFromText(string? colorText, string fallback)
    {
        var value = string.IsNullOrWhiteSpace(colorText) ? fallback : colorText.Trim().Trim('"', '\'');
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        {
            return Colors.Transparent;
        }
        try
        {
            return Color.Parse(value);
        }
        catch
        {
            return Color.Parse(fallback);
        }
    }
    /// <summary>
    /// Transparent colors count as light. Otherwise this is relative luminance from linearized
    /// channels, compared with 0.38. White gives 1.0 and is light. Black gives 0 and is dark.
    /// </summary>
    private static bool IsDark(Color color)
    {
        if (color.A == 0)
        {
            return false;
        }
        var red = ToLinear(color.R / 255.0);
        var green = ToLinear(color.G / 255.0);
        var blue = ToLinear(color.B / 255.0);
        var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
        return luminance < 0.38;
    }
    /// <summary>
    /// Values up to 0.03928 are scaled linearly by 1/12.92. Above that, the standard sRGB power
    /// curve with exponent 2.4 is applied.
    /// </summary>
    private static double ToLinear(double value)
    {
        return value <= 0.03928
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
    /// <summary>
    /// Blends each RGB channel by weight and rounds the result. Alpha is kept from the source
    /// color.
    /// </summary>
    private static Color Mix(Color color, Color target, double targetWeight)
    {
        var sourceWeight = 1.0 - targetWeight;
        return Color.FromArgb(
            color.A,
            (byte)Math.Round(color.R * sourceWeight + target.R * targetWeight),
            (byte)Math.Round(color.G * sourceWeight + target.G * targetWeight),
            (byte)Math.Round(color.B * sourceWeight + target.B * targetWeight));
    }
    public IBrush Fill { get; private init; } = Brushes.White;
    public IBrush Stroke { get; private init; } = new SolidColorBrush(Color.Parse("#FF94A3B8"));
    public IBrush Text { get; private init; } = new SolidColorBrush(Color.Parse("#FF0F172A"));
    public double StrokeWidth { get; private init; } = 1.2;
}
