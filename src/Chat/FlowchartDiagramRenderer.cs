/*
 * Lays out and paints flowchart diagrams held in a UmlDiagramModel onto an Avalonia
 * DrawingContext. The static Layout pass sizes every node from its label and groups nodes into
 * clusters, one per subgraph or one per lone node. It stacks each cluster's nodes in rows by their
 * depth along directed edges, places the clusters in layers ranked the same way, and then fits
 * subgraph boxes around their members. All positions are written back into the model objects in
 * unscaled diagram units, so Layout must run before Draw. Draw paints those boxes, each edge's
 * stored RoutePoints and the node shapes, converting every coordinate through the instance's scale
 * and offset. The routing helpers build orthogonal polylines that leave nodes through short stubs,
 * look for a clear corridor, detour around padded node rectangles and spread edges that share a
 * node across lanes.
 */
namespace Melvalin.Avalonia.Chat;

using System.Globalization;
using global::Avalonia.Media;
using Point = global::Avalonia.Point;
using Rect = global::Avalonia.Rect;
using Size = global::Avalonia.Size;
using Vector = global::Avalonia.Vector;

internal sealed partial class FlowchartDiagramRenderer(double scale, Vector offset)
{
    /// <summary>
    /// Base label size in diagram units. It drives text-width estimates and wrapping, and it also
    /// serves as a minimum stub length and as label padding.
    /// </summary>
    private const double FontSize = 12;
    /// <summary>
    /// Outer blank border in diagram units. LayoutClusters starts placing clusters at this offset,
    /// and CalculateDiagramSize adds it again past the far edges.
    /// </summary>
    private const double Margin = 38;
    private const double NodeGap = 34;
    /// <summary>
    /// Greedy row-width limit for nodes inside one cluster, passed to BuildNodeRows. A single node
    /// wider than this still gets a row of its own.
    /// </summary>
    private const double MaxClusterContentWidth = 460;
    /// <summary>
    /// Greedy row-width limit used when several clusters of the same level are placed side by side.
    /// </summary>
    private const double MaxClusterRowWidth = 980;
    private const double ClusterGap = 70;
    private const double ClusterRowGap = 54;
    /// <summary>
    /// Vertical space after the last row of a cluster level. It is larger than ClusterRowGap, so
    /// that wrapped rows within one level read as a group.
    /// </summary>
    private const double ClusterLayerGap = 86;
    private const double SubgraphPaddingX = 30;
    private const double SubgraphPaddingTop = 44;
    private const double SubgraphPaddingBottom = 30;
    private const double NodeTextPaddingX = 14;
    private const double NodeTextPaddingY = 9;
    private const double MaxNodeWidth = 240;
    private const double MaxDiamondTextWidth = 150;
    /// <summary>
    /// Spacing between neighbouring edge ports on a node. It is also reused as a shape inset for
    /// hexagons, parallelograms and database caps.
    /// </summary>
    private const double EdgePortGap = 18;
    /// <summary>
    /// Spacing between parallel edge corridors and the step size of the lane search. It also serves
    /// as the horizontal text padding inside nodes when sizes are estimated.
    /// </summary>
    private const double EdgeCorridorGap = 28;
    private const double EdgeStubLength = 26;
    /// <summary>
    /// Clearance added around every non-endpoint node before a route is tested against it. Detours
    /// step a further amount of this size beyond the padded edge.
    /// </summary>
    private const double EdgeObstaclePadding = 16;
    /// <summary>
    /// Two parallel axis-aligned segments count as overlapping only when they lie within this many
    /// units of each other and share at least EdgeMinimumOverlap of length. EdgeMinimumOverlap also
    /// sets the arrowhead stroke length.
    /// </summary>
    private const double EdgeOverlapTolerance = 5;
    private const double EdgeMinimumOverlap = 10;
    /// <summary>
    /// Number of corridor offsets BuildEdgeRoutes tries before it accepts a route that still
    /// overlaps an earlier one.
    /// </summary>
    private const int MaximumRouteLaneAttempts = 34;
    private const int RouteCorridorSearchAttempts = 24;
    /// <summary>
    /// Consecutive route points closer than this are merged, and arrowheads skip any final segment
    /// shorter than this.
    /// </summary>
    private const double DistanceTolerance = 0.1;
    private const double SegmentOrientationEpsilon = 0.001;
    private const double NearZeroEpsilon = 0.001;
    private const double ArrowHeadAngle = Math.PI / 6;
    /// <summary>
    /// Ratios used by ShouldPreferHorizontal. Left-right charts switch to side ports early, while
    /// top-down charts need a clearly wider gap before they do.
    /// </summary>
    private const double HorizontalPreferenceForLeftRight = 0.65;
    private const double HorizontalPreferenceForTopDown = 1.25;
    /// <summary>
    /// Average glyph width as a fraction of font size. All text measurement during layout is this
    /// estimate, not real font metrics.
    /// </summary>
    private const double TextWidthEstimationFactor = 0.58;
    /// <summary>
    /// Alpha byte (out of 255) applied to a subgraph's category fill when the subgraph sets no fill
    /// colour of its own, so that the box stays translucent.
    /// </summary>
    private const byte SubgraphFallbackAlpha = 42;

    /// <summary>
    /// Sizes and places every node and subgraph of the model, then returns the canvas size. An
    /// empty model gets a fixed 360 by 220 canvas, and no positions are touched. The steps depend
    /// on each other in order: rows need node widths, cluster placement needs each cluster's own
    /// size, and subgraph boxes need the final node positions.
    /// </summary>
    public static Size Layout(UmlDiagramModel model)
    {
        if (model.FlowchartNodes.Count == 0)
        {
            return new Size(360, 220);
        }

        // Node sizes must exist first, because both row splitting and cluster sizes read Width and
        // Height.
        foreach (var node in model.FlowchartNodes)
        {
            var size = EstimateNodeSize(node);
            node.Width = size.Width;
            node.Height = size.Height;
        }

        // nodeClusterIds maps each node id to its cluster id. Cluster ranking uses it to turn node
        // edges into edges between clusters.
        var clusters = BuildClusters(model, out var nodeClusterIds);
        foreach (var cluster in clusters)
        {
            // Positions each node relative to its own cluster's origin at (0,0). LayoutClusters
            // later adds the cluster's absolute offset.
            LayoutClusterNodes(cluster, model);
        }

        LayoutClusters(model, clusters, nodeClusterIds);
        // Subgraph rectangles are recomputed from the final node positions rather than taken from
        // the cluster boxes.
        LayoutSubgraphs(model);
        return CalculateDiagramSize(model);
    }

    /// <summary>
    /// Paints in back-to-front order: subgraph boxes first, then edges, then nodes. Nodes are drawn
    /// last so their fill covers edge ends that reach into them. Edges are not routed here; each
    /// edge's RoutePoints is drawn as it stands.
    /// </summary>
    public void Draw(DrawingContext context, UmlDiagramModel model)
    {
        foreach (var subgraph in model.FlowchartSubgraphs)
        {
            DrawSubgraph(context, subgraph);
        }

        // ToDictionary throws if two node ids differ only in letter case, so node ids are expected
        // to be unique under OrdinalIgnoreCase.
        var nodes = model.FlowchartNodes.ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        // Skips edges whose endpoints are not nodes of the model, and edges with fewer than two
        // route points, since they have no segment to draw.
        foreach (var route in model.FlowchartEdges
                     .Where(edge => nodes.ContainsKey(edge.From) && nodes.ContainsKey(edge.To))
                     .ToList()
                     .Where(edge => edge.RoutePoints.Count > 1)
                     .Select(edge => new EdgeRoute(edge, edge.RoutePoints
                         .Select(point => new Point(point.X, point.Y))
                         .ToList()))
                     .ToList())
        {
            DrawEdge(context, route.Edge, route.Points);
        }

        foreach (var node in model.FlowchartNodes)
        {
            DrawNode(context, node);
        }
    }

    /// <summary>
    /// Assigns every node to exactly one cluster and returns the clusters sorted by Order, then by
    /// Id. Nodes are visited in their Order, so the node list of each cluster also keeps that
    /// order.
    /// </summary>
    private static List<LayoutCluster> BuildClusters(UmlDiagramModel model, out Dictionary<string, string> nodeClusterIds)
    {
        nodeClusterIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Throws on duplicate subgraph ids under case-insensitive comparison.
        var subgraphById = model.FlowchartSubgraphs.ToDictionary(subgraph => subgraph.Id, StringComparer.OrdinalIgnoreCase);
        var clustersById = new Dictionary<string, LayoutCluster>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in model.FlowchartNodes.OrderBy(node => node.Order))
        {
            FlowchartSubgraph? subgraph = null;
            if (!string.IsNullOrWhiteSpace(node.SubgraphId))
            {
                // An explicit SubgraphId that names no known subgraph leaves subgraph null, and
                // the membership lookup below is tried instead.
                subgraphById.TryGetValue(node.SubgraphId, out subgraph);
            }

            // When a node is listed by several subgraphs, the smallest one (fewest NodeIds) wins,
            // with ties broken by subgraph Order. With nesting, this picks the innermost group.
            subgraph ??= model.FlowchartSubgraphs
                .Where(subgraph => subgraph.NodeIds.Contains(node.Id))
                .OrderBy(subgraph => subgraph.NodeIds.Count)
                .ThenBy(subgraph => subgraph.Order)
                .FirstOrDefault();

            var clusterId = subgraph == null ? $"node:{node.Id}" : $"subgraph:{subgraph.Id}";
            if (!clustersById.TryGetValue(clusterId, out var cluster))
            {
                // A lone node's cluster gets order 100000 plus its node order. Standalone nodes
                // therefore sort after any subgraph cluster whose Order is below 100000, in their
                // own node order.
                var order = subgraph == null ? 100000 + node.Order : subgraph.Order;
                cluster = new LayoutCluster(clusterId, order, subgraph);
                clustersById[clusterId] = cluster;
            }

            cluster.Nodes.Add(node);
            nodeClusterIds[node.Id] = clusterId;
        }

        return clustersById.Values
            .OrderBy(cluster => cluster.Order)
            .ThenBy(cluster => cluster.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lays out one cluster in local coordinates and stores the cluster's Width and Height.
    /// Subgraph clusters reserve padding of 30 on each side, 44 above for the title and 30 below.
    /// Example: two rows 200 and 120 wide inside a subgraph give contentWidth 200. The second row
    /// then starts at x = 30 + (200 - 120) / 2 = 70, and the cluster is 260 wide.
    /// </summary>
    private static void LayoutClusterNodes(LayoutCluster cluster, UmlDiagramModel model)
    {
        if (cluster.Nodes.Count == 0)
        {
            cluster.Width = 0;
            cluster.Height = 0;
            return;
        }

        var hasSubgraph = cluster.Subgraph != null;
        var sidePadding = hasSubgraph ? SubgraphPaddingX : 0;
        var topPadding = hasSubgraph ? SubgraphPaddingTop : 0;
        var bottomPadding = hasSubgraph ? SubgraphPaddingBottom : 0;
        // A lone node without a subgraph needs no rows or padding. The cluster is exactly the
        // node's size, with the node at the origin.
        if (!hasSubgraph && cluster.Nodes.Count == 1)
        {
            var singleNode = cluster.Nodes[0];
            singleNode.X = 0;
            singleNode.Y = 0;
            cluster.Width = singleNode.Width;
            cluster.Height = singleNode.Height;
            return;
        }

        var rows = BuildNodeRows(cluster.Nodes, model.FlowchartEdges, MaxClusterContentWidth);
        var rowWidths = rows.Select(RowWidth).ToList();
        var rowHeights = rows
            .Select(row => row.Max(node => node.Height))
            .ToList();
        // contentWidth is at least 1, so a cluster never ends up with zero width.
        var contentWidth = Math.Max(1, rowWidths.Count == 0 ? 0 : rowWidths.Max());
        var sectionY = topPadding;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            var rowHeight = rowHeights[rowIndex];
            // Each row is centred horizontally within the widest row, after the left padding.
            var x = sidePadding + (contentWidth - rowWidths[rowIndex]) / 2;
            foreach (var node in row)
            {
                node.X = x;
                // Nodes shorter than the tallest node in their row are centred vertically within
                // that row.
                node.Y = sectionY + (rowHeight - node.Height) / 2;
                x += node.Width + NodeGap;
            }

            sectionY += rowHeight + NodeGap;
        }

        if (rows.Count > 0)
        {
            // Removes the gap added after the last row, so bottomPadding starts right at the final
            // row's bottom edge.
            sectionY -= NodeGap;
        }

        cluster.Width = contentWidth + sidePadding * 2;
        cluster.Height = sectionY + bottomPadding;
    }

    /// <summary>
    /// Splits a cluster's nodes into display rows. When at least one directed, non-self edge joins
    /// two nodes of this cluster, nodes are grouped by their level from CalculateNodeLevels, in
    /// level order, and each level is wrapped at maxRowWidth. Otherwise nodes are simply wrapped in
    /// Order sequence. Edges that touch nodes outside the cluster are ignored.
    /// </summary>
    private static List<List<FlowchartNode>> BuildNodeRows(
        IReadOnlyList<FlowchartNode> nodes,
        IReadOnlyCollection<FlowchartEdge> edges,
        double maxRowWidth)
    {
        var sourceNodes = nodes.OrderBy(node => node.Order).ToList();
        var levels = CalculateNodeLevels(sourceNodes, edges);
        var hasApprovedFlow = edges.Any(edge =>
            edge.HasArrow &&
            levels.ContainsKey(edge.From) &&
            levels.ContainsKey(edge.To) &&
            !edge.From.Equals(edge.To, StringComparison.OrdinalIgnoreCase));
        if (!hasApprovedFlow)
        {
            return SplitNodeRows(sourceNodes, maxRowWidth);
        }

        var rows = new List<List<FlowchartNode>>();
        foreach (var row in sourceNodes
                     .GroupBy(node => levels.TryGetValue(node.Id, out var level) ? level : 0)
                     .OrderBy(group => group.Key)
                     .Select(group => group.OrderBy(node => node.Order).ToList()))
        {
            rows.AddRange(SplitNodeRows(row, maxRowWidth));
        }

        // rows can only be empty when there are no nodes, and then the fallback also returns an
        // empty list.
        return rows.Count == 0 ? SplitNodeRows(sourceNodes, maxRowWidth) : rows;
    }

    /// <summary>
    /// Ranks the cluster's nodes with a Kahn-style topological walk over directed, non-self edges
    /// whose two ends both lie in the cluster. Each node's level becomes one more than its deepest
    /// predecessor. Example: A→B, A→C, B→C gives A 0, B 1 and C 2. Nodes on a cycle never reach
    /// indegree zero, so they keep level 0 or whatever partial level a predecessor gave them.
    /// </summary>
    private static Dictionary<string, int> CalculateNodeLevels(
        IReadOnlyList<FlowchartNode> clusterNodes,
        IReadOnlyCollection<FlowchartEdge> allEdges)
    {
        // Throws if the cluster holds two nodes whose ids are equal under case-insensitive
        // comparison.
        var nodes = clusterNodes.ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        var levels = nodes.Keys.ToDictionary(id => id, _ => 0, StringComparer.OrdinalIgnoreCase);
        var indegree = nodes.Keys.ToDictionary(id => id, _ => 0, StringComparer.OrdinalIgnoreCase);
        var outgoing = nodes.Keys
            .ToDictionary(id => id, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);

        // Parallel edges are all counted, both in outgoing and in indegree. Each copy is
        // decremented once later, so the counts still balance.
        foreach (var edge in allEdges.Where(edge => edge.HasArrow &&
                                                    !edge.From.Equals(edge.To, StringComparison.OrdinalIgnoreCase) &&
                                                    nodes.ContainsKey(edge.From) &&
                                                    nodes.ContainsKey(edge.To)))
        {
            outgoing[edge.From].Add(edge.To);
            indegree[edge.To]++;
        }

        var ready = clusterNodes
            .Where(node => indegree[node.Id] == 0)
            .OrderBy(node => node.Order)
            .ToList();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // ready grows while it is being walked. Indexing by position, rather than using foreach,
        // lets newly freed nodes be processed in this same loop.
        for (var index = 0; index < ready.Count; index++)
        {
            var node = ready[index];
            if (!visited.Add(node.Id))
            {
                continue;
            }

            // Successors are visited in node Order, so nodes freed at the same moment join the
            // queue in a stable order.
            foreach (var nextId in outgoing[node.Id].OrderBy(id => nodes[id].Order))
            {
                levels[nextId] = Math.Max(levels[nextId], levels[node.Id] + 1);
                indegree[nextId]--;
                if (indegree[nextId] == 0)
                {
                    ready.Add(nodes[nextId]);
                }
            }
        }

        return levels;
    }

    /// <summary>
    /// Places every cluster on the canvas. Clusters are ranked by CalculateClusterLevels and
    /// grouped by level. Each level is wrapped into rows no wider than MaxClusterRowWidth, and each
    /// row is centred within the widest row, starting at Margin. Rows of one level are separated by
    /// ClusterRowGap, and levels by ClusterLayerGap. Clusters in a row share a top edge and are not
    /// centred vertically.
    /// </summary>
    private static void LayoutClusters(
        UmlDiagramModel model,
        IReadOnlyList<LayoutCluster> clusters,
        IReadOnlyDictionary<string, string> nodeClusterIds)
    {
        if (clusters.Count == 0)
        {
            return;
        }

        var clusterLevels = CalculateClusterLevels(clusters, model.FlowchartEdges, nodeClusterIds);
        var layers = new List<(List<LayoutCluster> Clusters, bool EndsLayer)>();
        foreach (var layer in clusters.GroupBy(cluster => clusterLevels.TryGetValue(cluster.Id, out var level) ? level : 0)
                     .OrderBy(group => group.Key)
                     .Select(group => group.OrderBy(cluster => cluster.Order).ToList()))
        {
            var rows = SplitClusterRows(layer, MaxClusterRowWidth);
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                // The flag is true only for the last wrapped row of a level. It selects the larger
                // gap before the next level.
                layers.Add((rows[rowIndex], rowIndex == rows.Count - 1));
            }
        }

        // layers is never empty here, because at least one cluster exists and SplitRows returns a
        // row for any non-empty input.
        var contentWidth = layers.Count == 0 ? 0 : layers.Max(row => ClusterRowWidth(row.Clusters));
        var y = Margin;
        foreach (var row in layers)
        {
            var rowWidth = ClusterRowWidth(row.Clusters);
            var rowHeight = row.Clusters.Max(cluster => cluster.Height);
            var x = Margin + Math.Max(0, (contentWidth - rowWidth) / 2);
            foreach (var cluster in row.Clusters)
            {
                // Adds the row position to the cluster's local node coordinates, making them
                // absolute.
                ShiftClusterNodes(cluster, x, y);
                x += cluster.Width + ClusterGap;
            }

            y += rowHeight + (row.EndsLayer ? ClusterLayerGap : ClusterRowGap);
        }
    }

    /// <summary>
    /// Same topological ranking as CalculateNodeLevels, applied to clusters. A directed edge
    /// between nodes of two different clusters becomes a cluster edge. Edges inside one cluster,
    /// and edges naming unknown nodes, are ignored. Clusters joined in a cycle stay at level 0 or
    /// at a partial level.
    /// </summary>
    private static Dictionary<string, int> CalculateClusterLevels(
        IReadOnlyList<LayoutCluster> clusters,
        IReadOnlyCollection<FlowchartEdge> edges,
        IReadOnlyDictionary<string, string> nodeClusterIds)
    {
        var clusterById = clusters.ToDictionary(cluster => cluster.Id, StringComparer.OrdinalIgnoreCase);
        var levels = clusterById.Keys.ToDictionary(id => id, _ => 0, StringComparer.OrdinalIgnoreCase);
        var indegree = clusterById.Keys.ToDictionary(id => id, _ => 0, StringComparer.OrdinalIgnoreCase);
        var outgoing = clusterById.Keys.ToDictionary(id => id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (var edge in edges.Where(edge => edge.HasArrow))
        {
            if (!nodeClusterIds.TryGetValue(edge.From, out var fromClusterId) ||
                !nodeClusterIds.TryGetValue(edge.To, out var toClusterId) ||
                fromClusterId.Equals(toClusterId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // outgoing is a set, so many node edges between the same two clusters count as a
            // single dependency. Without this, indegree would be incremented more times than the
            // walk decrements it.
            if (outgoing[fromClusterId].Add(toClusterId))
            {
                indegree[toClusterId]++;
            }
        }

        var ready = clusters.Where(cluster => indegree[cluster.Id] == 0).OrderBy(cluster => cluster.Order).ToList();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ready.Count; index++)
        {
            var cluster = ready[index];
            if (!visited.Add(cluster.Id))
            {
                continue;
            }

            // Successors are visited in cluster Order, so clusters freed together are queued in a
            // stable sequence.
            foreach (var nextId in outgoing[cluster.Id].OrderBy(id => clusterById[id].Order))
            {
                levels[nextId] = Math.Max(levels[nextId], levels[cluster.Id] + 1);
                indegree[nextId]--;
                if (indegree[nextId] == 0)
                {
                    ready.Add(clusterById[nextId]);
                }
            }
        }

        return levels;
    }

    private static List<List<FlowchartNode>> SplitNodeRows(IReadOnlyList<FlowchartNode> nodes, double maxRowWidth)
    {
        return SplitRows(nodes, maxRowWidth, node => node.Width, NodeGap);
    }

    private static List<List<LayoutCluster>> SplitClusterRows(IReadOnlyList<LayoutCluster> clusters, double maxRowWidth)
    {
        return SplitRows(clusters, maxRowWidth, cluster => cluster.Width, ClusterGap);
    }

    /// <summary>
    /// Greedy line breaking. Items are appended while the running width, counted as item widths
    /// plus one gap between neighbours, stays within maxRowWidth. An item that alone exceeds the
    /// limit still gets a row of its own. Example with limit 460 and gap 34: widths 200, 200 and
    /// 100 give rows [200, 200] (434 wide) and [100], because 434 + 34 + 100 = 568 is too wide.
    /// </summary>
    private static List<List<T>> SplitRows<T>(IReadOnlyList<T> items, double maxRowWidth, Func<T, double> getWidth, double gap)
    {
        var rows = new List<List<T>>();
        var current = new List<T>();
        var currentWidth = 0.0;
        foreach (var item in items)
        {
            var itemWidth = getWidth(item);
            var nextWidth = current.Count == 0 ? itemWidth : currentWidth + gap + itemWidth;
            if (current.Count > 0 && nextWidth > maxRowWidth)
            {
                rows.Add(current);
                current = [];
                currentWidth = 0;
                nextWidth = itemWidth;
            }

            current.Add(item);
            currentWidth = nextWidth;
        }

        if (current.Count > 0)
        {
            rows.Add(current);
        }

        return rows;
    }

    /// <summary>
    /// Width of a node row: the sum of the widths plus NodeGap between each pair. It must match the
    /// spacing LayoutClusterNodes uses to place nodes.
    /// </summary>
    private static double RowWidth(IReadOnlyList<FlowchartNode> row)
    {
        return row.Count == 0 ? 0 : row.Sum(node => node.Width) + NodeGap * (row.Count - 1);
    }

    /// <summary>
    /// Width of a cluster row, with ClusterGap between neighbours. It matches the step
    /// LayoutClusters adds after each cluster.
    /// </summary>
    private static double ClusterRowWidth(IReadOnlyList<LayoutCluster> row)
    {
        return row.Count == 0 ? 0 : row.Sum(cluster => cluster.Width) + ClusterGap * (row.Count - 1);
    }

    private static void ShiftClusterNodes(LayoutCluster cluster, double dx, double dy)
    {
        foreach (var node in cluster.Nodes)
        {
            node.X += dx;
            node.Y += dy;
        }
    }

    /// <summary>
    /// Builds a route for each edge whose endpoints are both present. Edges are handled in list
    /// order, and each one is checked only against routes accepted earlier, so earlier edges keep
    /// their preferred corridor. The corridor offset is widened step by step through
    /// LaneSearchOffset until the route no longer overlaps an earlier one. After
    /// MaximumRouteLaneAttempts tries, the last candidate is kept even if it still overlaps.
    /// </summary>
    private static List<EdgeRoute> BuildEdgeRoutes(
        FlowchartDirection direction,
        IReadOnlyList<FlowchartEdge> edges,
        IReadOnlyDictionary<string, FlowchartNode> nodes)
    {
        var routes = new List<EdgeRoute>();
        var lanes = BuildEdgeLanes(edges);
        var allNodes = nodes.Values.ToList();
        for (var index = 0; index < edges.Count; index++)
        {
            var edge = edges[index];
            if (!nodes.TryGetValue(edge.From, out var from) || !nodes.TryGetValue(edge.To, out var to))
            {
                continue;
            }

            var baseLane = lanes[index];
            var points = BuildEdgePoints(direction, from, to, baseLane, allNodes);
            for (var attempt = 0; attempt < MaximumRouteLaneAttempts; attempt++)
            {
                var lane = new EdgeRouteLane(
                    baseLane.SourceOffset,
                    baseLane.TargetOffset,
                    baseLane.CorridorOffset + LaneSearchOffset(attempt));
                points = BuildEdgePoints(direction, from, to, lane, allNodes);
                if (!OverlapsAnyRoute(points, routes))
                {
                    break;
                }
            }

            routes.Add(new EdgeRoute(edge, points));
        }

        return routes;
    }

    /// <summary>
    /// Yields corridor shifts that alternate sides with growing distance. Attempts 0 to 4 give 0,
    /// +28, −28, +56 and −56.
    /// </summary>
    private static double LaneSearchOffset(int attempt)
    {
        if (attempt == 0)
        {
            return 0;
        }

        var pairIndex = (attempt + 1) / 2;
        var direction = attempt % 2 == 1 ? 1 : -1;
        return direction * pairIndex * EdgeCorridorGap;
    }

    /// <summary>
    /// Computes per-edge port and corridor offsets. Edges leaving the same node fan out along the
    /// source side, and edges entering the same node fan out along the target side. Corridor
    /// offsets add up three spreads: one for edges joining the same unordered pair of nodes, one
    /// per source and one per target. Because the offsets add up, an edge in several groups moves
    /// by the sum of its shares.
    /// </summary>
    private static EdgeRouteLane[] BuildEdgeLanes(IReadOnlyList<FlowchartEdge> edges)
    {
        var sourceOffsets = new double[edges.Count];
        var targetOffsets = new double[edges.Count];
        var corridorOffsets = new double[edges.Count];
        var indexedEdges = edges
            .Select((edge, index) => (Edge: edge, Index: index))
            .ToList();

        ApplyLaneGroup(indexedEdges.GroupBy(item => item.Edge.From), sourceOffsets, EdgePortGap);
        ApplyLaneGroup(indexedEdges.GroupBy(item => item.Edge.To), targetOffsets, EdgePortGap);
        ApplyLaneGroup(indexedEdges.GroupBy(item => GetEdgeLaneKey(item.Edge)), corridorOffsets, EdgeCorridorGap);
        ApplyLaneGroup(indexedEdges.GroupBy(item => $"from:{item.Edge.From}"), corridorOffsets, NodeTextPaddingX);
        ApplyLaneGroup(indexedEdges.GroupBy(item => $"to:{item.Edge.To}"), corridorOffsets, NodeTextPaddingX);

        return sourceOffsets
            .Select((sourceOffset, index) => new EdgeRouteLane(
                sourceOffset,
                targetOffsets[index],
                corridorOffsets[index]))
            .ToArray();
    }

    /// <summary>
    /// Spreads the members of each group symmetrically around zero in their original edge order.
    /// With three members and gap 18, the offsets added are −18, 0 and +18. A group of one adds 0.
    /// </summary>
    private static void ApplyLaneGroup(
        IEnumerable<IGrouping<string, (FlowchartEdge Edge, int Index)>> groups,
        double[] lanes,
        double gap)
    {
        foreach (var group in groups)
        {
            var items = group.OrderBy(item => item.Index).ToList();
            var center = (items.Count - 1) / 2.0;
            for (var laneIndex = 0; laneIndex < items.Count; laneIndex++)
            {
                lanes[items[laneIndex].Index] += (laneIndex - center) * gap;
            }
        }
    }

    /// <summary>
    /// Builds a direction-independent key, so A→B and B→A land in the same lane group. A
    /// control-character separator keeps the two ids apart.
    /// </summary>
    private static string GetEdgeLaneKey(FlowchartEdge edge)
    {
        return string.Compare(edge.From, edge.To, StringComparison.OrdinalIgnoreCase) <= 0
            ? $"{edge.From}\u001F{edge.To}"
            : $"{edge.To}\u001F{edge.From}";
    }

    /// <summary>
    /// Fits each subgraph box around the nodes it lists, padded 30 on the sides, 44 on top and 30
    /// below. The top-left corner is kept at 6 or more, and the box is at least 120 by 90. Width
    /// and Height are measured from the clamped corner, so a box moved by the clamp still reaches
    /// its members' far edge. Subgraphs with no known members keep whatever bounds they already
    /// had.
    /// </summary>
    private static void LayoutSubgraphs(UmlDiagramModel model)
    {
        var nodes = model.FlowchartNodes.ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var subgraph in model.FlowchartSubgraphs)
        {
            var members = subgraph.NodeIds
                .Where(nodes.ContainsKey)
                .Select(id => nodes[id])
                .ToList();
            if (members.Count == 0)
            {
                continue;
            }

            var left = members.Min(node => node.X) - SubgraphPaddingX;
            var top = members.Min(node => node.Y) - SubgraphPaddingTop;
            var right = members.Max(node => node.X + node.Width) + SubgraphPaddingX;
            var bottom = members.Max(node => node.Y + node.Height) + SubgraphPaddingBottom;
            subgraph.X = Math.Max(6, left);
            subgraph.Y = Math.Max(6, top);
            subgraph.Width = Math.Max(120, right - subgraph.X);
            subgraph.Height = Math.Max(90, bottom - subgraph.Y);
        }
    }

    /// <summary>
    /// Shifts all nodes right and/or down so that the smallest X and Y become at least Margin. It
    /// never moves nodes up or left, and it leaves subgraph boxes untouched.
    /// </summary>
    private static void NormalizePositions(UmlDiagramModel model)
    {
        if (model.FlowchartNodes.Count == 0)
        {
            return;
        }

        var minX = model.FlowchartNodes.Min(node => node.X);
        var minY = model.FlowchartNodes.Min(node => node.Y);
        var dx = minX < Margin ? Margin - minX : 0;
        var dy = minY < Margin ? Margin - minY : 0;
        if (dx <= 0 && dy <= 0)
        {
            return;
        }

        foreach (var node in model.FlowchartNodes)
        {
            node.X += dx;
            node.Y += dy;
        }
    }

    /// <summary>
    /// Canvas size: the furthest right and bottom extent of nodes and subgraph boxes, plus Margin,
    /// with a floor of 360 by 220.
    /// </summary>
    private static Size CalculateDiagramSize(UmlDiagramModel model)
    {
        var width = model.FlowchartNodes.Count == 0
            ? 360
            : model.FlowchartNodes.Max(node => node.X + node.Width);
        var height = model.FlowchartNodes.Count == 0
            ? 220
            : model.FlowchartNodes.Max(node => node.Y + node.Height);
        if (model.FlowchartSubgraphs.Count > 0)
        {
            width = Math.Max(width, model.FlowchartSubgraphs.Max(subgraph => subgraph.X + subgraph.Width));
            height = Math.Max(height, model.FlowchartSubgraphs.Max(subgraph => subgraph.Y + subgraph.Height));
        }

        return new Size(Math.Max(360, width + Margin), Math.Max(220, height + Margin));
    }

    /// <summary>
    /// Estimates a node's box from its label using the character-width heuristic. Example: label
    /// "Auth" as a rectangle wraps at 212, giving one line with text width 4 × 12 × 0.58 = 27.84.
    /// Adding 28 gives 55.84, which is clamped up to 104. The label is re-wrapped at 76 and still
    /// fits. The height is max(50, 17 + 18) = 50, so the result is 104 by 50.
    /// </summary>
    private static Size EstimateNodeSize(FlowchartNode node)
    {
        var wrapWidth = node.Shape == FlowchartNodeShape.Diamond ? MaxDiamondTextWidth : 212;
        var lines = WrapLabel(node.Label, wrapWidth);
        var textWidth = lines.Count == 0
            ? FontSize
            : lines.Max(line => EstimateTextWidth(line, FontSize));
        var width = Math.Clamp(textWidth + EdgeCorridorGap, 104, MaxNodeWidth);
        // Multi-line labels widen the node toward the full wrap width (capped at 240), so wrapped
        // text is not squeezed into the 104 minimum.
        if (lines.Count > 1)
        {
            width = Math.Max(width, Math.Min(MaxNodeWidth, wrapWidth + EdgeCorridorGap));
        }

        // Wraps again at the chosen inner width. WrapLabel hard-splits long words, so the widest
        // resulting line is checked once more below.
        lines = WrapLabel(node.Label, Math.Max(24, width - EdgeCorridorGap));
        textWidth = lines.Count == 0
            ? FontSize
            : lines.Max(line => EstimateTextWidth(line, FontSize));
        if (textWidth > width - EdgeCorridorGap)
        {
            width = Math.Min(MaxNodeWidth, textWidth + EdgeCorridorGap);
        }

        // 17 units per text line plus 18 of vertical padding, with at least 50.
        var height = Math.Max(50, lines.Count * 17 + EdgePortGap);
        switch (node.Shape)
        {
            case FlowchartNodeShape.Circle:
                // Circles become square, with a diameter clamped between 74 and 150. Long labels
                // can therefore run past the drawn circle.
                var diameter = Math.Clamp(Math.Max(width, height), 74, MaxDiamondTextWidth);
                return new Size(diameter, diameter);
            case FlowchartNodeShape.Diamond:
                // Diamonds get extra width (44) and height (28), because only their central area
                // can hold text. The minimum is 130 by 82.
                return new Size(Math.Max(130, width + SubgraphPaddingTop), Math.Max(82, height + EdgeCorridorGap));
            case FlowchartNodeShape.Database:
                return new Size(width, Math.Max(66, height + NodeTextPaddingX));
            case FlowchartNodeShape.Hexagon:
            case FlowchartNodeShape.Parallelogram:
                return new Size(Math.Max(126, width + 22), height);
            default:
                return new Size(width, height);
        }
    }

    /// <summary>
    /// Node style: explicit style colours win. Otherwise a palette is picked from keywords in the
    /// node's text, with stroke width 1.2 unless one is set.
    /// </summary>
    private static FlowchartRenderStyle GetNodeRenderStyle(FlowchartNode node)
    {
        return BuildRenderStyle(node.Style, GetNodeCategoryColors(node), 1.2);
    }

    /// <summary>
    /// When the subgraph sets no fill, its category fill is drawn at the translucent
    /// SubgraphFallbackAlpha. An explicit fill colour is used with its own alpha.
    /// </summary>
    private static FlowchartRenderStyle GetSubgraphRenderStyle(FlowchartSubgraph subgraph)
    {
        var fallbackFillAlpha = string.IsNullOrWhiteSpace(subgraph.Style.FillColor)
            ? SubgraphFallbackAlpha
            : (byte?)null;
        return BuildRenderStyle(subgraph.Style, GetSubgraphCategoryColors(subgraph), 1.1, fallbackFillAlpha);
    }

    /// <summary>
    /// Resolves each brush in order: explicit style colour, then fallback palette colour, then a
    /// static default brush. An explicit colour that fails to parse falls back to the palette
    /// brush, not to the static default.
    /// </summary>
    private static FlowchartRenderStyle BuildRenderStyle(
        FlowchartStyle style,
        FlowchartColors fallback,
        double defaultStrokeWidth,
        byte? fallbackFillAlpha = null)
    {
        var fallbackFill = BrushFromColor(fallback.Fill, SubgraphBrush, fallbackFillAlpha);
        var fallbackStroke = BrushFromColor(fallback.Stroke, BorderBrush);
        var fallbackText = BrushFromColor(fallback.Text, TextBrush);
        return new FlowchartRenderStyle
        {
            Fill = string.IsNullOrWhiteSpace(style.FillColor)
                ? fallbackFill
                : BrushFromColor(style.FillColor!, fallbackFill),
            Stroke = string.IsNullOrWhiteSpace(style.StrokeColor)
                ? fallbackStroke
                : BrushFromColor(style.StrokeColor!, fallbackStroke),
            Text = string.IsNullOrWhiteSpace(style.TextColor)
                ? fallbackText
                : BrushFromColor(style.TextColor!, fallbackText),
            StrokeWidth = style.StrokeWidth ?? defaultStrokeWidth
        };
    }

    /// <summary>
    /// Picks a palette from case-insensitive substring matches over the id, label and subgraph id,
    /// including Russian keyword stems. The categories are tested in a fixed order and the first
    /// hit wins: storage/data, then messaging, then gateways, then external parties, then services.
    /// Because matching is by substring, short keys such as "db", "api" or "order" also match
    /// inside longer words.
    /// </summary>
    private static FlowchartColors GetNodeCategoryColors(FlowchartNode node)
    {
        var text = $"{node.Id} {node.Label} {node.SubgraphId}".ToLowerInvariant();
        if (ContainsAny(text, "redis", "postgres", "postgresql", "sql", "database", "db", "storage", "object storage",
                "search index", "index", "cache", "хран", "база", "индекс", "кэш"))
        {
            return new FlowchartColors("#FFF7ED", "#F97316", "#0F172A");
        }

        if (ContainsAny(text, "broker", "queue", "message", "kafka", "rabbit", "event", "очеред", "сообщ"))
        {
            return new FlowchartColors("#FEF3C7", "#D97706", "#0F172A");
        }

        if (ContainsAny(text, "gateway", "load balancer", "balancer", "proxy", "ingress", "шлюз", "баланс"))
        {
            return new FlowchartColors("#EFF6FF", "#2563EB", "#0F172A");
        }

        if (ContainsAny(text, "external", "provider", "worker", "third", "payment provider", "внеш", "провайдер", "воркер"))
        {
            return new FlowchartColors("#F5F3FF", "#7C3AED", "#0F172A");
        }

        if (ContainsAny(text, "service", "api", "auth", "payment", "order", "user", "application", "сервис", "служба"))
        {
            return new FlowchartColors("#ECFDF5", "#059669", "#0F172A");
        }

        return new FlowchartColors(
            "#FFFFFF",
            "#94A3B8",
            "#0F172A");
    }

    /// <summary>
    /// Subgraph palette, chosen the same way from the subgraph's id and label: storage, then
    /// external, then services, with a blue default.
    /// </summary>
    private static FlowchartColors GetSubgraphCategoryColors(FlowchartSubgraph subgraph)
    {
        var text = $"{subgraph.Id} {subgraph.Label}".ToLowerInvariant();
        if (ContainsAny(text, "storage", "database", "хран", "база"))
        {
            return new FlowchartColors("#DBEAFE", "#60A5FA", "#1D4ED8");
        }

        if (ContainsAny(text, "external", "provider", "внеш", "провайдер"))
        {
            return new FlowchartColors("#F5F3FF", "#A78BFA", "#6D28D9");
        }

        if (ContainsAny(text, "service", "backend", "сервис", "бекенд"))
        {
            return new FlowchartColors("#DCFCE7", "#86EFAC", "#047857");
        }

        return new FlowchartColors("#EFF6FF", "#93C5FD", "#2563EB");
    }

    private static bool ContainsAny(string text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Converts colour text to a brush. Surrounding whitespace and quotes are trimmed, and "none"
    /// or "transparent" give a transparent brush. Otherwise Color.Parse is tried, and any parse
    /// exception returns the fallback. When alphaOverride is given, only the alpha channel is
    /// replaced; the parsed RGB is kept.
    /// </summary>
    private static IBrush BrushFromColor(string colorText, IBrush fallback, byte? alphaOverride = null)
    {
        if (string.IsNullOrWhiteSpace(colorText))
        {
            return fallback;
        }

        var value = colorText.Trim().Trim('"', '\'');
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        {
            return Brushes.Transparent;
        }

        try
        {
            var color = Color.Parse(value);
            if (alphaOverride is { } alpha)
            {
                color = Color.FromArgb(
                    alpha,
                    color.R,
                    color.G,
                    color.B);
            }

            return new SolidColorBrush(color);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Draws a subgraph box with corners of radius 8 (scaled) and its label centred in a 30-unit
    /// band along the top. The band lies inside the 44-unit top padding that layout reserves. Boxes
    /// with no positive size are skipped.
    /// </summary>
    private void DrawSubgraph(DrawingContext context, FlowchartSubgraph subgraph)
    {
        if (subgraph.Width <= 0 || subgraph.Height <= 0)
        {
            return;
        }

        var style = GetSubgraphRenderStyle(subgraph);
        var rect = Map(new Rect(subgraph.X, subgraph.Y, subgraph.Width, subgraph.Height));
        context.DrawRectangle(style.Fill, Pen(style.Stroke, style.StrokeWidth), rect, 8 * scale, 8 * scale);
        DrawCenteredLines(context, WrapLabel(subgraph.Label, Math.Max(40, subgraph.Width - EdgePortGap)),
            new Rect(subgraph.X + 8, subgraph.Y + 7, Math.Max(20, subgraph.Width - EdgeObstaclePadding), Math.Max(EdgePortGap, 30)),
            11.5,
            style.Text,
            FontWeight.SemiBold);
    }

    /// <summary>
    /// Draws the shape outline for the node's Shape, then its label on top. Polygon corners are
    /// computed in diagram units and mapped later inside DrawPolygon. Unrecognised shapes fall back
    /// to a rectangle with radius 5.
    /// </summary>
    private void DrawNode(DrawingContext context, FlowchartNode node)
    {
        var style = GetNodeRenderStyle(node);
        switch (node.Shape)
        {
            case FlowchartNodeShape.Circle:
                context.DrawEllipse(style.Fill, Pen(style.Stroke, style.StrokeWidth),
                    Map(new Rect(node.X, node.Y, node.Width, node.Height)));
                break;
            case FlowchartNodeShape.Diamond:
                DrawPolygon(context, style.Fill, Pen(style.Stroke, style.StrokeWidth),
                    new Point(node.X + node.Width / 2, node.Y),
                    new(node.X + node.Width, node.Y + node.Height / 2),
                    new(node.X + node.Width / 2, node.Y + node.Height),
                    new(node.X, node.Y + node.Height / 2));
                break;
            case FlowchartNodeShape.Database:
                DrawDatabase(context, node, style);
                break;
            case FlowchartNodeShape.Subroutine:
                DrawRoundedRect(context, node, style, 5);
                // Subroutine nodes get two vertical bars 16 units inside the left and right edges,
                // drawn with a 1-unit pen.
                DrawLine(context, new(node.X + EdgeObstaclePadding, node.Y), new(node.X + EdgeObstaclePadding, node.Y + node.Height), Pen(style.Stroke, 1));
                DrawLine(context, new(node.X + node.Width - EdgeObstaclePadding, node.Y), new(node.X + node.Width - EdgeObstaclePadding, node.Y + node.Height), Pen(style.Stroke, 1));
                break;
            case FlowchartNodeShape.Hexagon:
                DrawPolygon(context, style.Fill, Pen(style.Stroke, style.StrokeWidth),
                    new Point(node.X + EdgePortGap, node.Y),
                    new(node.X + node.Width - EdgePortGap, node.Y),
                    new(node.X + node.Width, node.Y + node.Height / 2),
                    new(node.X + node.Width - EdgePortGap, node.Y + node.Height),
                    new(node.X + EdgePortGap, node.Y + node.Height),
                    new(node.X, node.Y + node.Height / 2));
                break;
            case FlowchartNodeShape.Parallelogram:
                DrawPolygon(context, style.Fill, Pen(style.Stroke, style.StrokeWidth),
                    new Point(node.X + EdgePortGap, node.Y),
                    new(node.X + node.Width, node.Y),
                    new(node.X + node.Width - EdgePortGap, node.Y + node.Height),
                    new(node.X, node.Y + node.Height));
                break;
            case FlowchartNodeShape.Rounded:
                DrawRoundedRect(context, node, style, EdgePortGap);
                break;
            default:
                DrawRoundedRect(context, node, style, 5);
                break;
        }

        DrawNodeText(context, node, style.Text);
    }

    /// <summary>
    /// Rounded rectangle over the node's bounds. The corner radius is given in diagram units and
    /// scaled with the drawing.
    /// </summary>
    private void DrawRoundedRect(DrawingContext context, FlowchartNode node, FlowchartRenderStyle style, double radius)
    {
        var rect = Map(new Rect(node.X, node.Y, node.Width, node.Height));
        context.DrawRectangle(style.Fill, Pen(style.Stroke, style.StrokeWidth), rect, radius * scale, radius * scale);
    }

    /// <summary>
    /// Cylinder look: a rounded body plus two unfilled ellipses 18 units tall along the top and
    /// bottom edges.
    /// </summary>
    private void DrawDatabase(DrawingContext context, FlowchartNode node, FlowchartRenderStyle style)
    {
        var rect = Map(new Rect(node.X, node.Y, node.Width, node.Height));
        context.DrawRectangle(style.Fill, Pen(style.Stroke, style.StrokeWidth), rect, 6 * scale, 6 * scale);
        context.DrawEllipse(null, Pen(style.Stroke, 1), Map(new Rect(node.X, node.Y, node.Width, EdgePortGap)));
        context.DrawEllipse(null, Pen(style.Stroke, 1), Map(new Rect(node.X, node.Y + node.Height - EdgePortGap, node.Width, EdgePortGap)));
    }

    /// <summary>
    /// Re-wraps the label for the final node width. Diamonds use at most 62% of their width (never
    /// more than 150), because the slanted sides leave less room. Other shapes use width minus 28,
    /// matching the padding EstimateNodeSize assumed.
    /// </summary>
    private void DrawNodeText(DrawingContext context, FlowchartNode node, IBrush textBrush)
    {
        var wrapWidth = node.Shape == FlowchartNodeShape.Diamond
            ? Math.Min(MaxDiamondTextWidth, node.Width * 0.62)
            : node.Width - EdgeCorridorGap;
        var lines = WrapLabel(node.Label, wrapWidth);
        if (lines.Count == 0)
        {
            return;
        }

        DrawCenteredLines(context, lines, new Rect(node.X, node.Y, node.Width, node.Height), FontSize,
            textBrush, FontWeight.SemiBold);
    }

    /// <summary>
    /// Draws an edge as a polyline, thicker when IsThick and dashed when IsDashed. The arrowhead at
    /// the last point and the label reuse the same pen and points.
    /// </summary>
    private void DrawEdge(DrawingContext context, FlowchartEdge edge, IReadOnlyList<Point> points)
    {
        var pen = Pen(LineBrush, edge.IsThick ? 2.4 : 1.65);
        DrawPolyline(context, points, pen, edge.IsDashed);
        if (edge.HasArrow)
        {
            DrawArrowHead(context, points, pen);
        }

        if (!string.IsNullOrWhiteSpace(edge.Label))
        {
            DrawEdgeLabel(context, points, edge.Label!);
        }
    }

    /// <summary>
    /// Builds an orthogonal route between two nodes. It chooses side ports or top/bottom ports with
    /// ShouldPreferHorizontal and moves each port by the lane offsets, clamped to stay 8 units
    /// inside the node edge. It adds a short stub out of each port, then joins the stubs through a
    /// corridor placed halfway between them and shifted by the corridor offset. The corridor is
    /// slid clear of other nodes, and the finished polyline is detoured around any node it still
    /// crosses.
    /// </summary>
    private static List<Point> BuildEdgePoints(
        FlowchartDirection direction,
        FlowchartNode from,
        FlowchartNode to,
        EdgeRouteLane lane,
        IReadOnlyCollection<FlowchartNode> obstacles)
    {
        // Self-loop: leaves the right side (moved by the source offset), runs 34 right, drops 34
        // and returns horizontally to the node's centre X. The obstacle checks are skipped for
        // loops.
        if (from.Id.Equals(to.Id, StringComparison.OrdinalIgnoreCase))
        {
            var loopStart = new Point(from.X + from.Width, from.Y + from.Height / 2 + lane.SourceOffset);
            return
            [
                loopStart,
                new(loopStart.X + NodeGap, loopStart.Y),
                new(loopStart.X + NodeGap, loopStart.Y + NodeGap),
                new(from.X + from.Width / 2, loopStart.Y + NodeGap)
            ];
        }

        var fromCenter = Center(from);
        var toCenter = Center(to);
        if (ShouldPreferHorizontal(direction, fromCenter, toCenter))
        {
            var start = toCenter.X >= fromCenter.X
                ? new Point(from.X + from.Width, Clamp(fromCenter.Y + lane.SourceOffset, from.Y + 8, from.Y + from.Height - 8))
                : new Point(from.X, Clamp(fromCenter.Y + lane.SourceOffset, from.Y + 8, from.Y + from.Height - 8));
            var end = toCenter.X >= fromCenter.X
                ? new Point(to.X, Clamp(toCenter.Y + lane.TargetOffset, to.Y + 8, to.Y + to.Height - 8))
                : new Point(to.X + to.Width, Clamp(toCenter.Y + lane.TargetOffset, to.Y + 8, to.Y + to.Height - 8));
            var horizontalDirection = end.X >= start.X ? 1 : -1;
            // Stub length is a quarter of the horizontal gap, kept between 12 and 26. Example:
            // ports 100 apart give a stub of 25.
            var stub = Math.Min(EdgeStubLength, Math.Max(FontSize, Math.Abs(end.X - start.X) / 4));
            var startExit = new Point(start.X + horizontalDirection * stub, start.Y);
            var endEntry = new Point(end.X - horizontalDirection * stub, end.Y);
            // Despite its name, this is the Y of the horizontal crossing segment. The route runs
            // out along the stub, vertically to this Y, across, and vertically again to the entry
            // stub.
            var verticalCorridorY = (startExit.Y + endEntry.Y) / 2 + lane.CorridorOffset;
            verticalCorridorY = FindClearHorizontalCorridor(
                verticalCorridorY,
                Math.Min(startExit.X, endEntry.X),
                Math.Max(startExit.X, endEntry.X),
                obstacles,
                from,
                to,
                lane.CorridorOffset);
            return RouteAroundObstacles(
            [
                start,
                startExit,
                new(startExit.X, verticalCorridorY),
                new(endEntry.X, verticalCorridorY),
                endEntry,
                end
            ], from, to, obstacles);
        }

        // Top-down case: the source leaves from its bottom edge when the target lies below,
        // otherwise from its top edge. The target is entered from the facing edge.
        var verticalStart = toCenter.Y >= fromCenter.Y
            ? new Point(Clamp(fromCenter.X + lane.SourceOffset, from.X + 8, from.X + from.Width - 8), from.Y + from.Height)
            : new Point(Clamp(fromCenter.X + lane.SourceOffset, from.X + 8, from.X + from.Width - 8), from.Y);
        var verticalEnd = toCenter.Y >= fromCenter.Y
            ? new Point(Clamp(toCenter.X + lane.TargetOffset, to.X + 8, to.X + to.Width - 8), to.Y)
            : new Point(Clamp(toCenter.X + lane.TargetOffset, to.X + 8, to.X + to.Width - 8), to.Y + to.Height);
        var verticalDirection = verticalEnd.Y >= verticalStart.Y ? 1 : -1;
        var verticalStub = Math.Min(EdgeStubLength, Math.Max(FontSize, Math.Abs(verticalEnd.Y - verticalStart.Y) / 4));
        var verticalStartExit = new Point(verticalStart.X, verticalStart.Y + verticalDirection * verticalStub);
        var verticalEndEntry = new Point(verticalEnd.X, verticalEnd.Y - verticalDirection * verticalStub);
        // X of the vertical middle segment joining the two stubs' horizontal runs, searched clear
        // of obstacles like the horizontal case.
        var corridorX = (verticalStartExit.X + verticalEndEntry.X) / 2 + lane.CorridorOffset;
        corridorX = FindClearVerticalCorridor(
            corridorX,
            Math.Min(verticalStartExit.Y, verticalEndEntry.Y),
            Math.Max(verticalStartExit.Y, verticalEndEntry.Y),
            obstacles,
            from,
            to,
            lane.CorridorOffset);
        return RouteAroundObstacles(
        [
            verticalStart,
            verticalStartExit,
            new(corridorX, verticalStartExit.Y),
            new(corridorX, verticalEndEntry.Y),
            verticalEndEntry,
            verticalEnd
        ], from, to, obstacles);
    }

    /// <summary>
    /// Returns true when the route should use side ports. Example: dx 100 and dy 120 give side
    /// ports in a left-right chart (100 ≥ 78) but vertical ports top-down (100 is not above 150).
    /// </summary>
    private static bool ShouldPreferHorizontal(FlowchartDirection direction, Point fromCenter, Point toCenter)
    {
        var dx = Math.Abs(toCenter.X - fromCenter.X);
        var dy = Math.Abs(toCenter.Y - fromCenter.Y);
        return direction == FlowchartDirection.LeftRight
            ? dx >= dy * HorizontalPreferenceForLeftRight
            : dx > dy * HorizontalPreferenceForTopDown;
    }

    /// <summary>
    /// Draws each consecutive point pair as its own segment. When dashed, the dash pattern restarts
    /// at every corner.
    /// </summary>
    private void DrawPolyline(DrawingContext context, IReadOnlyList<Point> points, Pen pen, bool dashed)
    {
        for (var index = 1; index < points.Count; index++)
        {
            if (dashed)
            {
                DrawDashedLine(context, points[index - 1], points[index], pen);
            }
            else
            {
                DrawLine(context, points[index - 1], points[index], pen);
            }
        }
    }

    /// <summary>
    /// Moves a vertical corridor at routeX sideways until no padded obstacle (other than the two
    /// endpoint nodes) covers it over [top, bottom]. Each blocker pushes the candidate 16 past the
    /// padded edge, that is 32 past the node itself, to the side given by bias; a zero bias goes
    /// right. After 24 attempts the last candidate is returned even if it is still blocked.
    /// </summary>
    private static double FindClearVerticalCorridor(
        double routeX,
        double top,
        double bottom,
        IEnumerable<FlowchartNode> obstacles,
        FlowchartNode from,
        FlowchartNode to,
        double bias)
    {
        var candidate = routeX;
        var direction = bias < 0 ? -1 : 1;
        for (var attempt = 0; attempt < RouteCorridorSearchAttempts; attempt++)
        {
            Rect? blocker = null;
            foreach (var node in obstacles)
            {
                if (node.Id.Equals(from.Id, StringComparison.OrdinalIgnoreCase) ||
                    node.Id.Equals(to.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rect = ExpandRect(new Rect(node.X, node.Y, node.Width, node.Height), EdgeObstaclePadding);
                if (candidate < rect.Left || candidate > rect.Right ||
                    RangeOverlap(top, bottom, rect.Top, rect.Bottom) <= 0)
                {
                    continue;
                }

                blocker = rect;
                break;
            }

            if (blocker == null)
            {
                return candidate;
            }

            // Only the first blocker found in this pass is used. The loop then rechecks all nodes
            // at the new position, because the jump may land inside another node.
            candidate = direction >= 0
                ? blocker.Value.Right + EdgeObstaclePadding
                : blocker.Value.Left - EdgeObstaclePadding;
        }

        return candidate;
    }

    /// <summary>
    /// Horizontal counterpart of FindClearVerticalCorridor. It moves a corridor at routeY up or
    /// down past padded obstacles that overlap [left, right].
    /// </summary>
    private static double FindClearHorizontalCorridor(
        double routeY,
        double left,
        double right,
        IEnumerable<FlowchartNode> obstacles,
        FlowchartNode from,
        FlowchartNode to,
        double bias)
    {
        var candidate = routeY;
        var direction = bias < 0 ? -1 : 1;
        for (var attempt = 0; attempt < RouteCorridorSearchAttempts; attempt++)
        {
            Rect? blocker = null;
            foreach (var node in obstacles)
            {
                if (node.Id.Equals(from.Id, StringComparison.OrdinalIgnoreCase) ||
                    node.Id.Equals(to.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rect = ExpandRect(new Rect(node.X, node.Y, node.Width, node.Height), EdgeObstaclePadding);
                if (candidate < rect.Top || candidate > rect.Bottom ||
                    RangeOverlap(left, right, rect.Left, rect.Right) <= 0)
                {
                    continue;
                }

                blocker = rect;
                break;
            }

            if (blocker == null)
            {
                return candidate;
            }

            candidate = direction >= 0
                ? blocker.Value.Bottom + EdgeObstaclePadding
                : blocker.Value.Top - EdgeObstaclePadding;
        }

        return candidate;
    }

    /// <summary>
    /// Repeatedly finds the first segment that crosses a padded non-endpoint node and replaces it
    /// with a detour, starting over after each change. It stops after a pass with no crossing or
    /// after 48 passes. A route can still cross nodes when the limit is hit, or when a crossing
    /// segment is diagonal, because those are left unchanged.
    /// </summary>
    private static List<Point> RouteAroundObstacles(
        IReadOnlyList<Point> points,
        FlowchartNode from,
        FlowchartNode to,
        IEnumerable<FlowchartNode> obstacles)
    {
        var route = NormalizeRoutePoints(points);
        for (var attempt = 0; attempt < 48; attempt++)
        {
            var changed = false;
            foreach (var node in obstacles)
            {
                if (node.Id.Equals(from.Id, StringComparison.OrdinalIgnoreCase) ||
                    node.Id.Equals(to.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rect = ExpandRect(new Rect(node.X, node.Y, node.Width, node.Height), EdgeObstaclePadding);
                for (var index = 1; index < route.Count; index++)
                {
                    if (!SegmentIntersectsRect(route[index - 1], route[index], rect))
                    {
                        continue;
                    }

                    // Normalizing after each detour merges collinear points before the next scan.
                    // Segment indices are only valid for the current route, which is why the scan
                    // restarts.
                    route = NormalizeRoutePoints(RouteAroundSegment(route, index, rect));
                    changed = true;
                    break;
                }

                if (changed)
                {
                    break;
                }
            }

            if (!changed)
            {
                break;
            }
        }

        return NormalizeRoutePoints(route);
    }

    /// <summary>
    /// Replaces one crossing axis-aligned segment with a three-segment detour around the padded
    /// obstacle, stepping a further 16 outside it. The side is chosen by ChooseDetour from the
    /// segment's own coordinate and the previous and next points. Diagonal segments are returned
    /// unchanged.
    /// </summary>
    private static List<Point> RouteAroundSegment(
        IReadOnlyList<Point> route,
        int segmentIndex,
        Rect obstacle)
    {
        var start = route[segmentIndex - 1];
        var end = route[segmentIndex];
        if (IsVerticalSegment(start, end))
        {
            var left = obstacle.Left - EdgeObstaclePadding;
            var right = obstacle.Right + EdgeObstaclePadding;
            var detourX = ChooseDetour(left, right, start.X,
                segmentIndex > 1 ? route[segmentIndex - 2].X : start.X,
                segmentIndex + 1 < route.Count ? route[segmentIndex + 1].X : end.X);
            return ReplaceSegment(route, segmentIndex, new Point(detourX, start.Y), new Point(detourX, end.Y));
        }

        if (IsHorizontalSegment(start, end))
        {
            var top = obstacle.Top - EdgeObstaclePadding;
            var bottom = obstacle.Bottom + EdgeObstaclePadding;
            var detourY = ChooseDetour(top, bottom, start.Y,
                segmentIndex > 1 ? route[segmentIndex - 2].Y : start.Y,
                segmentIndex + 1 < route.Count ? route[segmentIndex + 1].Y : end.Y);
            return ReplaceSegment(route, segmentIndex, new Point(start.X, detourY), new Point(end.X, detourY));
        }

        return route.ToList();
    }

    /// <summary>
    /// Scores each candidate by its distance from the current line, plus a quarter of its distance
    /// from the neighbouring points, and picks the lower score. Ties go to first. Example: first
    /// 50, second 150, current 120, previous 100, next 140 gives 105 against 45, so 150 is chosen.
    /// </summary>
    private static double ChooseDetour(
        double first,
        double second,
        double current,
        double previous,
        double next)
    {
        var firstScore = Math.Abs(current - first) + Math.Abs(previous - first) * 0.25 + Math.Abs(next - first) * 0.25;
        var secondScore = Math.Abs(current - second) + Math.Abs(previous - second) * 0.25 + Math.Abs(next - second) * 0.25;
        return firstScore <= secondScore ? first : second;
    }

    /// <summary>
    /// Inserts two detour points between route[segmentIndex − 1] and route[segmentIndex], so the
    /// result has two more points. For a vertical segment, for example, the path becomes start →
    /// (detourX, start.Y) → (detourX, end.Y) → end.
    /// </summary>
    private static List<Point> ReplaceSegment(
        IReadOnlyList<Point> route,
        int segmentIndex,
        Point firstDetour,
        Point secondDetour)
    {
        var result = new List<Point>(route.Count + 2);
        for (var index = 0; index < segmentIndex; index++)
        {
            result.Add(route[index]);
        }

        result.Add(firstDetour);
        result.Add(secondDetour);
        for (var index = segmentIndex; index < route.Count; index++)
        {
            result.Add(route[index]);
        }

        return result;
    }

    /// <summary>
    /// Cleans a route in two passes. First, points within 0.1 of the last kept point are dropped.
    /// Then, walking backwards, any middle point between two vertical or two horizontal segments is
    /// removed, which also folds a path that doubles back on the same line. Walking backwards keeps
    /// the indices still to be visited valid after a removal.
    /// </summary>
    private static List<Point> NormalizeRoutePoints(IReadOnlyList<Point> points)
    {
        var result = new List<Point>(points.Count);
        foreach (var point in points)
        {
            if (result.Count == 0 || Distance(result[^1], point) > DistanceTolerance)
            {
                result.Add(point);
            }
        }

        for (var index = result.Count - 2; index >= 1; index--)
        {
            var previous = result[index - 1];
            var current = result[index];
            var next = result[index + 1];
            if ((IsVerticalSegment(previous, current) && IsVerticalSegment(current, next)) ||
                (IsHorizontalSegment(previous, current) && IsHorizontalSegment(current, next)))
            {
                result.RemoveAt(index);
            }
        }

        return result;
    }

    private static bool OverlapsAnyRoute(IReadOnlyList<Point> points, IEnumerable<EdgeRoute> routes)
    {
        return routes.Any(route => RoutesOverlap(points, route.Points));
    }

    /// <summary>
    /// Compares every segment pair, costing the product of the two segment counts. Only parallel
    /// axis-aligned segments can count as overlapping; crossings do not.
    /// </summary>
    private static bool RoutesOverlap(IReadOnlyList<Point> first, IReadOnlyList<Point> second)
    {
        for (var firstIndex = 1; firstIndex < first.Count; firstIndex++)
        {
            for (var secondIndex = 1; secondIndex < second.Count; secondIndex++)
            {
                if (SegmentsOverlap(first[firstIndex - 1], first[firstIndex], second[secondIndex - 1], second[secondIndex]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Overlap means both segments are vertical (or both horizontal), lie within 5 units of each
    /// other and share at least 10 units of length. Example: x = 100 and x = 103 spanning y 0 to 50
    /// and 40 to 90 share 10 units, which counts as an overlap.
    /// </summary>
    private static bool SegmentsOverlap(Point firstStart, Point firstEnd, Point secondStart, Point secondEnd)
    {
        if (IsVerticalSegment(firstStart, firstEnd) && IsVerticalSegment(secondStart, secondEnd))
        {
            return Math.Abs(firstStart.X - secondStart.X) <= EdgeOverlapTolerance &&
                   RangeOverlap(firstStart.Y, firstEnd.Y, secondStart.Y, secondEnd.Y) >= EdgeMinimumOverlap;
        }

        return IsHorizontalSegment(firstStart, firstEnd) && IsHorizontalSegment(secondStart, secondEnd) &&
               Math.Abs(firstStart.Y - secondStart.Y) <= EdgeOverlapTolerance &&
               RangeOverlap(firstStart.X, firstEnd.X, secondStart.X, secondEnd.X) >= EdgeMinimumOverlap;
    }

    /// <summary>
    /// Places the label at the midpoint of the middle segment, on a rounded background box 22 tall
    /// whose top edge is 12 units above that point. Example: with 6 points, middleIndex is 3, so
    /// the midpoint of points 2 and 3 is used. The box width is the estimated text width plus 12,
    /// between 30 and 180, and the text starts 6 units inside its left edge.
    /// </summary>
    private void DrawEdgeLabel(DrawingContext context, IReadOnlyList<Point> points, string label)
    {
        var middleIndex = Math.Max(1, points.Count / 2);
        var a = points[middleIndex - 1];
        var b = points[middleIndex];
        var point = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var width = Math.Clamp(EstimateTextWidth(label, 11) + FontSize, 30, 180);
        var background = Map(new Rect(point.X - width / 2, point.Y - FontSize, width, 22));
        context.DrawRectangle(LabelBackgroundBrush, null, background, 4 * scale, 4 * scale);
        DrawText(context, label, point.X - (width - FontSize) / 2, point.Y - 8, 11, MutedTextBrush);
    }

    /// <summary>
    /// Finds the last segment longer than DistanceTolerance, so that a zero-length tail left by
    /// routing cannot produce an undefined direction. Nothing is drawn if every segment is
    /// degenerate.
    /// </summary>
    private void DrawArrowHead(DrawingContext context, IReadOnlyList<Point> points, Pen pen)
    {
        for (var index = points.Count - 1; index > 0; index--)
        {
            if (Distance(points[index - 1], points[index]) <= DistanceTolerance)
            {
                continue;
            }

            DrawArrowHead(context, points[index - 1], points[index], pen);
            return;
        }
    }

    /// <summary>
    /// Draws two strokes 10 units long from the tip, angled 30° either side of the reversed segment
    /// direction.
    /// </summary>
    private void DrawArrowHead(DrawingContext context, Point start, Point end, Pen pen)
    {
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        var left = new Point(end.X - EdgeMinimumOverlap * Math.Cos(angle - ArrowHeadAngle), end.Y - EdgeMinimumOverlap * Math.Sin(angle - ArrowHeadAngle));
        var right = new Point(end.X - EdgeMinimumOverlap * Math.Cos(angle + ArrowHeadAngle), end.Y - EdgeMinimumOverlap * Math.Sin(angle + ArrowHeadAngle));
        DrawLine(context, end, left, pen);
        DrawLine(context, end, right, pen);
    }

    /// <summary>
    /// Builds a closed, filled figure from the mapped points and draws it with the given fill and
    /// pen.
    /// </summary>
    private void DrawPolygon(DrawingContext context, IBrush fill, Pen pen, params Point[] points)
    {
        if (points.Length == 0)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            geometryContext.BeginFigure(Map(points[0]), true);
            for (var index = 1; index < points.Length; index++)
            {
                geometryContext.LineTo(Map(points[index]));
            }

            geometryContext.EndFigure(true);
        }

        context.DrawGeometry(fill, pen, geometry);
    }

    /// <summary>
    /// Splits a segment into 8-unit dashes with 5-unit gaps, measured in diagram units before
    /// mapping. The final dash is cut at the segment end, and zero-length segments draw nothing.
    /// </summary>
    private void DrawDashedLine(DrawingContext context, Point start, Point end, Pen pen)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return;
        }

        var unitX = dx / length;
        var unitY = dy / length;
        const double DashLength = 8;
        const double GapLength = 5;
        const double Step = DashLength + GapLength;
        for (double distance = 0; distance < length; distance += Step)
        {
            var segmentEnd = Math.Min(length, distance + DashLength);
            DrawLine(context,
                new(start.X + unitX * distance, start.Y + unitY * distance),
                new(start.X + unitX * segmentEnd, start.Y + unitY * segmentEnd),
                pen);
        }
    }

    private void DrawLine(DrawingContext context, Point start, Point end, Pen pen)
    {
        context.DrawLine(pen, Map(start), Map(end));
    }

    /// <summary>
    /// Draws text with its top-left at (x, y) in diagram units. The font size is scaled, with a
    /// minimum of 8 device units.
    /// </summary>
    private void DrawText(DrawingContext context, string text, double x, double y, double size, IBrush brush,
        FontWeight weight = FontWeight.Normal)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        context.DrawText(CreateText(text, Math.Max(8, size * scale), brush, weight), Map(new Point(x, y)));
    }

    /// <summary>
    /// Stacks non-empty lines centred in rect, each taking the height of the tallest line. Text
    /// sizes are measured in device units and divided by scale for layout, then mapped back when
    /// drawn. When the lines are taller or wider than rect, they start at its top or left edge
    /// instead of centring.
    /// </summary>
    private void DrawCenteredLines(
        DrawingContext context,
        IReadOnlyList<string> lines,
        Rect rect,
        double size,
        IBrush brush,
        FontWeight weight)
    {
        var formattedLines = lines
            .Where(line => line.Length > 0)
            .Select(line => CreateText(line, Math.Max(8, size * scale), brush, weight))
            .ToList();
        if (formattedLines.Count == 0)
        {
            return;
        }

        var lineHeight = formattedLines.Max(line => line.Height) / scale;
        var totalHeight = lineHeight * formattedLines.Count;
        var y = rect.Y + Math.Max(0, (rect.Height - totalHeight) / 2);
        foreach (var formattedLine in formattedLines)
        {
            var width = formattedLine.Width / scale;
            var x = rect.X + Math.Max(0, (rect.Width - width) / 2);
            context.DrawText(formattedLine, Map(new Point(x, y)));
            y += lineHeight;
        }
    }

    /// <summary>
    /// Pen thickness scales with the drawing, but is never thinner than 1 device unit. Miter joins
    /// keep route corners sharp.
    /// </summary>
    private Pen Pen(IBrush brush, double thickness)
    {
        return new Pen(brush, Math.Max(1, thickness * scale), lineJoin: PenLineJoin.Miter);
    }

    /// <summary>
    /// Maps a rectangle from diagram units to device units. Its position is scaled and offset, but
    /// its size is only scaled.
    /// </summary>
    private Rect Map(Rect rect)
    {
        return new Rect(Map(rect.Position), rect.Size * scale);
    }

    private Point Map(Point point)
    {
        // Diagram to device: multiply by scale, then add offset. Example: with scale 2 and offset
        // (10, 5), the point (3, 4) maps to (16, 13).
        return new Point(point.X * scale + offset.X, point.Y * scale + offset.Y);
    }

    private static Point Center(FlowchartNode node)
    {
        return new Point(node.X + node.Width / 2, node.Y + node.Height / 2);
    }

    /// <summary>
    /// Returns where the ray from the node's centre toward target leaves the node's bounding box.
    /// The scale is the smaller of halfWidth/|dx| and halfHeight/|dy|. A zero dx or dy divides to
    /// infinity, so the other axis decides. Example: a 100 by 50 node at the origin with target
    /// (250, 25) gives 0.25 and the point (100, 25).
    /// </summary>
    private static Point IntersectNode(FlowchartNode node, Point target)
    {
        var center = Center(node);
        var dx = target.X - center.X;
        var dy = target.Y - center.Y;
        if (Math.Abs(dx) < NearZeroEpsilon && Math.Abs(dy) < NearZeroEpsilon)
        {
            return center;
        }

        var halfWidth = node.Width / 2;
        var halfHeight = node.Height / 2;
        var scale = Math.Min(Math.Abs(halfWidth / dx), Math.Abs(halfHeight / dy));
        return new Point(center.X + dx * scale, center.Y + dy * scale);
    }

    private static double Distance(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool IsVerticalSegment(Point a, Point b)
    {
        // A segment counts as vertical only if it has length. A pair of coincident points is
        // neither vertical nor horizontal.
        return Math.Abs(a.X - b.X) < SegmentOrientationEpsilon && Math.Abs(a.Y - b.Y) > SegmentOrientationEpsilon;
    }

    private static bool IsHorizontalSegment(Point a, Point b)
    {
        return Math.Abs(a.Y - b.Y) < SegmentOrientationEpsilon && Math.Abs(a.X - b.X) > SegmentOrientationEpsilon;
    }

    /// <summary>
    /// Length shared by two 1-D ranges given in either order. Disjoint or merely touching ranges
    /// return 0.
    /// </summary>
    private static double RangeOverlap(double firstStart, double firstEnd, double secondStart, double secondEnd)
    {
        var firstLow = Math.Min(firstStart, firstEnd);
        var firstHigh = Math.Max(firstStart, firstEnd);
        var secondLow = Math.Min(secondStart, secondEnd);
        var secondHigh = Math.Max(secondStart, secondEnd);
        return Math.Max(0, Math.Min(firstHigh, secondHigh) - Math.Max(firstLow, secondLow));
    }

    /// <summary>
    /// Returns true when either endpoint lies inside rect, or when an axis-aligned segment runs
    /// through it. For a segment that is neither vertical nor horizontal, meeting the segment's
    /// bounding box is enough to return true.
    /// </summary>
    private static bool SegmentIntersectsRect(Point a, Point b, Rect rect)
    {
        if (rect.Contains(a) || rect.Contains(b))
        {
            return true;
        }

        var bounds = new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        if (!bounds.Intersects(rect))
        {
            return false;
        }

        if (Math.Abs(a.X - b.X) < SegmentOrientationEpsilon)
        {
            return a.X >= rect.Left && a.X <= rect.Right &&
                   Math.Max(a.Y, b.Y) >= rect.Top && Math.Min(a.Y, b.Y) <= rect.Bottom;
        }

        return Math.Abs(a.Y - b.Y) >= SegmentOrientationEpsilon ||
               (a.Y >= rect.Top && a.Y <= rect.Bottom &&
                Math.Max(a.X, b.X) >= rect.Left && Math.Min(a.X, b.X) <= rect.Right);
    }

    private static Rect ExpandRect(Rect rect, double value)
    {
        return new Rect(
            rect.X - value,
            rect.Y - value,
            rect.Width + value * 2,
            rect.Height + value * 2);
    }

    /// <summary>
    /// Clamps like Math.Clamp, except that when the node is too small for the 8-unit inset (max
    /// below min), it returns the midpoint. Example: for a node 10 tall at y = 0, min 8 and max 2
    /// give 5.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        return max < min ? (min + max) / 2 : Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Wraps a label by character count. maxChars is maxWidth / 6.96, rounded down, with at least
    /// 8. Newlines start new paragraphs, and blank paragraphs are dropped. Words longer than
    /// maxChars are cut into maxChars pieces, and the remaining words are packed greedily. Example:
    /// at width 76 (10 chars), "Payment Gateway Service" becomes three lines. When no words are
    /// found at all, the label itself is returned as the only line.
    /// </summary>
    private static IReadOnlyList<string> WrapLabel(string label, double maxWidth)
    {
        var maxChars = Math.Max(8, (int)(maxWidth / (FontSize * 0.58)));
        var lines = new List<string>();
        foreach (var paragraph in label.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }

            var current = string.Empty;
            foreach (var word in words)
            {
                var remaining = word;
                while (remaining.Length > maxChars)
                {
                    if (current.Length > 0)
                    {
                        lines.Add(current);
                        current = string.Empty;
                    }

                    // The loop above leaves a remainder of at most maxChars characters, which is
                    // then packed like a normal word.
                    lines.Add(remaining[..maxChars]);
                    remaining = remaining[maxChars..];
                }

                if (remaining.Length == 0)
                {
                    continue;
                }

                if (current.Length == 0)
                {
                    current = remaining;
                }
                else if (current.Length + 1 + remaining.Length <= maxChars)
                {
                    current += " " + remaining;
                }
                else
                {
                    lines.Add(current);
                    current = remaining;
                }
            }

            if (current.Length > 0)
            {
                lines.Add(current);
            }
        }

        return lines.Count == 0 ? [label] : lines;
    }

    /// <summary>
    /// Formats text in the current culture, left-to-right, using the default font family and the
    /// given weight.
    /// </summary>
    private static FormattedText CreateText(string text, double fontSize, IBrush brush, FontWeight weight)
    {
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight), fontSize, brush);
    }

    /// <summary>
    /// Estimates width from the longest line's character count: count × fontSize × 0.58, but never
    /// below 12. Example: 10 characters at size 12 give 69.6.
    /// </summary>
    private static double EstimateTextWidth(string text, double fontSize)
    {
        if (string.IsNullOrEmpty(text))
        {
            return FontSize;
        }

        var longest = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Max(line => line.Length);
        return Math.Max(FontSize, longest * fontSize * TextWidthEstimationFactor);
    }

    /// <summary>
    /// Default brushes, parsed from ARGB hex. BuildRenderStyle and the edge and label drawing fall
    /// back to these when no usable colour is given.
    /// </summary>
    private static readonly IBrush SubgraphBrush = new SolidColorBrush(Color.Parse("#22BFDBFE"));
    private static readonly IBrush LabelBackgroundBrush = new SolidColorBrush(Color.Parse("#EEFFFFFF"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#FF0F172A"));
    private static readonly IBrush MutedTextBrush = new SolidColorBrush(Color.Parse("#FF475569"));
    private static readonly IBrush LineBrush = new SolidColorBrush(Color.Parse("#FF1F2937"));
    private static readonly IBrush BorderBrush = new SolidColorBrush(Color.Parse("#FF94A3B8"));
    private static readonly IBrush SubgraphBorderBrush = new SolidColorBrush(Color.Parse("#FF93C5FD"));

    /// <summary>
    /// Colour strings for one palette entry. BrushFromColor parses them later, so an invalid string
    /// only affects that single brush.
    /// </summary>
    private readonly record struct FlowchartColors(string Fill, string Stroke, string Text);

    /// <summary>
    /// Resolved brushes and stroke width for one node or subgraph. The initializer values apply
    /// only when a property is not set.
    /// </summary>
    private sealed class FlowchartRenderStyle
    {
        public IBrush Fill { get; init; } = Brushes.White;
        public IBrush Stroke { get; init; } = BorderBrush;
        public IBrush Text { get; init; } = TextBrush;
        public double StrokeWidth { get; init; } = 1.2;
    }

    /// <summary>
    /// One layout unit: a subgraph's directly assigned nodes or a single free node. Width and
    /// Height are filled in by LayoutClusterNodes. Node coordinates stay relative to the cluster
    /// until ShiftClusterNodes moves them.
    /// </summary>
    private sealed class LayoutCluster(string id, int order, FlowchartSubgraph? subgraph)
    {
        public string Id { get; } = id;
        public int Order { get; } = order;
        public FlowchartSubgraph? Subgraph { get; } = subgraph;
        public List<FlowchartNode> Nodes { get; } = [];
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Offsets along the source port, along the target port, and of the middle corridor, all in
    /// diagram units. BuildEdgeLanes produces them and BuildEdgePoints applies them.
    /// </summary>
    private readonly record struct EdgeRouteLane(double SourceOffset, double TargetOffset, double CorridorOffset);

    /// <summary>
    /// Pairs an edge with its final polyline in diagram units. The points are still unmapped;
    /// DrawEdge maps them when painting.
    /// </summary>
    private sealed record EdgeRoute(FlowchartEdge Edge, IReadOnlyList<Point> Points);
}
