/*
 * Renders a flowchart model as a zoomable, pannable Avalonia view. A graph panel with absolute
 * layout is scaled by a ScaleTransform and sits on a canvas inside a ScrollViewer. Update rebuilds
 * the data templates and the graph, measures the graph's natural size, and then fits it to the
 * viewport unless the user has already zoomed or panned. Tunnelling pointer handlers and the
 * public pan, zoom and hover methods share _scale, _isPanning, _userAdjustedView and
 * _hoveredNodeId. The hovered node and the _outgoingTargets map decide which nodes, edges, groups
 * and labels are highlighted or dimmed. ApplyTheme recomputes the brushes and rebuilds the graph
 * only when the dark style or the surface opacity changes.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Melvalin.Avalonia.Services;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Chat;

internal sealed class FlowchartGraphView : Border, IDiagramPanZoomView, IDiagramHoverView
{
    /// <summary>
    /// MinScale bounds every zoom and fit from below. MaxScale limits only ZoomAt; FitToViewport
    /// caps at 1.25 and MeasureOverride caps at 1.0.
    /// </summary>
    private const double MinScale = 0.04;
    private const double MaxScale = 3.0;

    private readonly ScrollViewer _scrollViewer;
    private readonly Canvas _scaledHost;
    private readonly AvaloniaGraphControl.GraphPanel _graphPanel;
    private readonly ScaleTransform _scaleTransform;
    /// <summary>
    /// Maps each source node id to the ids it has edges to. Keys and sets both compare
    /// case-insensitively, and the map is rebuilt on every Update for hover highlighting.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _outgoingTargets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Light-theme defaults used until ApplyTheme replaces them.
    /// </summary>
    private IBrush _surfaceBrush = new SolidColorBrush(Color.Parse("#FFF8FAFC"));
    private IBrush _edgeBrush = new SolidColorBrush(Color.Parse("#FF1F2937"));
    private IBrush _dimmedEdgeBrush = new SolidColorBrush(Color.Parse("#331F2937"));
    private IBrush _highlightEdgeBrush = new SolidColorBrush(Color.Parse("#FF2563EB"));
    private IBrush _edgeLabelBackgroundBrush = Brushes.White;
    private IBrush _edgeLabelBorderBrush = new SolidColorBrush(Color.Parse("#FFE2E8F0"));
    private IBrush _edgeLabelTextBrush = new SolidColorBrush(Color.Parse("#FF334155"));
    /// <summary>
    /// Remembered so that ApplyTheme rebuilds only when the dark/light choice flips, because
    /// FlowchartGraphBuilder receives this flag.
    /// </summary>
    private bool _useDarkDiagramStyle;
    private double _surfaceOpacity = 1.0;
    /// <summary>
    /// Starts as an unsupported model, so HasRenderableDiagram is false before the first Update.
    /// </summary>
    private UmlDiagramModel _model = UmlDiagramModel.Unsupported("Mermaid", string.Empty);
    private string? _hoveredNodeId;
    /// <summary>
    /// Default size of 360x220, which is also the minimum that RefreshNaturalSize enforces.
    /// </summary>
    private Size _naturalSize = new(360, 220);
    private double _scale = 1.0;
    private double _fontSize = 12;
    private bool _isPanning;
    /// <summary>
    /// Set by any pan or zoom, and it suppresses automatic fitting on resize and after Update. Only
    /// FitToViewport clears it.
    /// </summary>
    private bool _userAdjustedView;
    private Point _lastPointerPoint;

    public FlowchartGraphView()
    {
        ClipToBounds = true;
        Focusable = true;
        Background = _surfaceBrush;
        MinHeight = 180;

        // The panel keeps its unscaled layout size and is scaled only visually from its top-left
        // corner. UpdateScale resizes the host canvas to the scaled size so the ScrollViewer
        // extent matches what is drawn.
        _scaleTransform = new ScaleTransform(1, 1);
        _graphPanel = new AvaloniaGraphControl.GraphPanel
        {
            LayoutMethod = AvaloniaGraphControl.GraphPanel.LayoutMethods.Absolute,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            RenderTransform = _scaleTransform,
            RenderTransformOrigin = RelativePoint.TopLeft,
        };

        _scaledHost = new Canvas
        {
            Background = _surfaceBrush,
            ClipToBounds = false,
            Children = { _graphPanel },
        };

        _scrollViewer = new ScrollViewer
        {
            Content = _scaledHost,
            Background = _surfaceBrush,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Child = _scrollViewer;

        // Tunnel routing lets this view see pointer events before the node stickers do, so
        // dragging and Ctrl+wheel work even when the pointer is over a node.
        AddHandler(PointerWheelChangedEvent, OnPointerWheelChanged, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnPointerPressed, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnPointerMoved, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnPointerReleased, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerCaptureLostEvent, OnPointerCaptureLost, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Resizing refits the diagram only while the user has not zoomed or panned.
        SizeChanged += (_, _) =>
        {
            if (!_userAdjustedView)
            {
                FitToViewport();
            }
        };
    }

    /// <summary>
    /// True only for a flowchart with at least one node. It gates panning, zooming, hover and every
    /// rebuild.
    /// </summary>
    public bool HasRenderableDiagram => _model.Kind == UmlDiagramKind.Flowchart && _model.FlowchartNodes.Count > 0;

    public void ApplyTheme(ApplicationThemePalette palette, double surfaceOpacity = 1.0)
    {
        // A tolerance of 0.001 keeps floating-point noise from triggering a full rebuild.
        var normalizedOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        var surfaceOpacityChanged = Math.Abs(_surfaceOpacity - normalizedOpacity) > 0.001;
        _surfaceOpacity = normalizedOpacity;
        _surfaceBrush = ChatBackgroundOpacity.Apply(
            ApplicationThemeService.CreateBrush(palette.ContentBackground, "#000000"),
            _surfaceOpacity);
        // The dark style is derived from the luminance of the resulting surface brush. A non-solid
        // brush counts as light.
        var useDarkStyle = IsDarkBrush(_surfaceBrush);

        _edgeBrush = ApplicationThemeService.CreateBrush(useDarkStyle ? "#CBD5E1" : "#1F2937", "#000000");
        // Alpha 0.24 becomes round(61.2) = 61 out of 255 on the edge colour.
        _dimmedEdgeBrush = WithOpacity(_edgeBrush, 0.24, "#331F2937");
        _highlightEdgeBrush = ApplicationThemeService.CreateBrush(useDarkStyle ? "#38BDF8" : "#2563EB", "#000000");
        _edgeLabelBackgroundBrush = ChatBackgroundOpacity.Apply(
            ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
            _surfaceOpacity);
        _edgeLabelBorderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000");
        _edgeLabelTextBrush = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000");

        Background = _surfaceBrush;
        _scaledHost.Background = _surfaceBrush;
        _scrollViewer.Background = _surfaceBrush;

        // Node and group colours come from FlowchartGraphBuilder, which takes the dark flag and
        // the opacity, so only a change in either needs a rebuild. Otherwise UpdateHoverFocus
        // reassigns the new edge brushes to the existing connections.
        if (_useDarkDiagramStyle != useDarkStyle || surfaceOpacityChanged)
        {
            _useDarkDiagramStyle = useDarkStyle;
            if (HasRenderableDiagram)
            {
                // Update calls UpdateHoverFocus itself, hence the early return.
                Update(_model);
                return;
            }
        }

        UpdateHoverFocus();
        InvalidateVisual();
    }

    public void Update(UmlDiagramModel model)
    {
        _model = model;
        // Hover is reset because the old node id may not exist in the new model.
        _hoveredNodeId = null;
        RebuildOutgoingTargets(model);
        if (!HasRenderableDiagram)
        {
            // An empty graph at the default size replaces any previous diagram when the model
            // cannot be drawn.
            _graphPanel.Graph = new AvaloniaGraphControl.Graph();
            _naturalSize = new Size(360, 220);
            UpdateScale();
            return;
        }

        // Cleared first so that repeated Update calls (theme and font changes) do not stack
        // duplicate templates. The lambdas read _fontSize and the brush fields when they run.
        _graphPanel.DataTemplates.Clear();
        // The brush set here is only initial; UpdateConnectionFocus overwrites it whenever the
        // hover state changes.
        _graphPanel.DataTemplates.Add(new FuncDataTemplate<FlowchartGraphEdge>((edge, _) =>
            edge is null
                ? null
                : new AvaloniaGraphControl.Connection
                {
                    // AvaloniaGraphControl.Connection draws the source connector itself.
                    // Keep it hidden for layout-only helper edges so those connectors never render.
                    Brush = edge.IsLayoutOnly ? Brushes.Transparent : _edgeBrush,
                }));
        _graphPanel.DataTemplates.Add(new FuncDataTemplate<FlowchartGraphNode>((node, _) =>
            node is null
                ? null
                : new FlowchartNodeSticker(node, _fontSize, OnNodeHoverStarted, OnNodeHoverEnded)));
        _graphPanel.DataTemplates.Add(new FuncDataTemplate<FlowchartGraphGroup>((group, _) =>
            group is null ? null : BuildGroupLabel(group, _fontSize)));
        _graphPanel.DataTemplates.Add(new FuncDataTemplate<FlowchartGraphEdgeLabel>((label, _) =>
            label is null ? null : BuildEdgeLabel(label, _fontSize)));

        var graph = FlowchartGraphBuilder.Build(model, _useDarkDiagramStyle, _surfaceOpacity);
        LogHelper.Log($"[FlowchartGraph] build started. nodes={model.FlowchartNodes.Count}, edges={model.FlowchartEdges.Count}, subgraphs={model.FlowchartSubgraphs.Count}, graphEdges={graph.Edges.Count}");
        _graphPanel.Graph = graph;
        // Measured right after the graph is assigned, so the fit and scale below use the new
        // graph's size.
        RefreshNaturalSize();
        LogHelper.Log($"[FlowchartGraph] measured. naturalWidth={_naturalSize.Width:0.#}, naturalHeight={_naturalSize.Height:0.#}, panelChildren={_graphPanel.Children.Count}");
        InvalidateMeasure();
        UpdateHoverFocus();

        // The fit is posted at both Loaded and Render priority so that it runs again once layout
        // has produced bounds. A fit while Bounds is still zero falls back to scale 1.
        if (!_userAdjustedView)
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(FitToViewport, global::Avalonia.Threading.DispatcherPriority.Loaded);
            global::Avalonia.Threading.Dispatcher.UIThread.Post(FitToViewport, global::Avalonia.Threading.DispatcherPriority.Render);
        }
        else
        {
            // Keeps the user's zoom but resizes the host canvas for the new natural size.
            UpdateScale();
        }
    }

    /// <summary>
    /// When the width is unbounded it is the natural width clamped to 360..760. For a natural size
    /// of 1000x800: width 760, fittedScale (760-24)/1000 = 0.736, height 800*0.736+24 = 612.8,
    /// which lies within 340..620.
    /// </summary>
    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? Math.Min(760, Math.Max(360, _naturalSize.Width))
            : availableSize.Width;
        // Capped at 1.0, so a small diagram never requests more height than its natural height
        // plus the 24 px margin.
        var fittedScale = Math.Clamp((width - 24) / Math.Max(1, _naturalSize.Width), MinScale, 1.0);
        var naturalHeight = (_naturalSize.Height * fittedScale) + 24;
        // The height is never below 340, even when the available height is smaller.
        var maxHeight = double.IsInfinity(availableSize.Height) || availableSize.Height <= 0 ? 620 : Math.Max(340, availableSize.Height);
        return new Size(width, Math.Clamp(naturalHeight, 340, maxHeight));
    }

    /// <summary>
    /// Stickers and labels take the font size when they are created, so the whole graph is rebuilt.
    /// </summary>
    public void UpdateFontSize(double fontSize)
    {
        _fontSize = fontSize;
        if (HasRenderableDiagram)
        {
            Update(_model);
        }
    }

    /// <summary>
    /// The zoom buttons step by 1.18 around the view centre, while the wheel steps by 1.12 at the
    /// pointer.
    /// </summary>
    public void ZoomIn() => ZoomAt(1.18, new Point(Bounds.Width / 2, Bounds.Height / 2));

    public void ZoomOut() => ZoomAt(1 / 1.18, new Point(Bounds.Width / 2, Bounds.Height / 2));

    /// <summary>
    /// Counts as a user adjustment, so later resizes do not refit. The scroll offset is left as it
    /// is.
    /// </summary>
    public void ResetZoom()
    {
        _scale = 1.0;
        _userAdjustedView = true;
        UpdateScale();
    }

    /// <summary>
    /// Fits the whole diagram by taking the smaller of the two axis ratios. For bounds of 600x400
    /// and a natural size of 1000x500: min(576/1000, 376/500) = 0.576.
    /// </summary>
    public void FitToViewport()
    {
        RefreshNaturalSize();
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            _scale = 1.0;
            UpdateScale();
            return;
        }

        // A 24 px margin, floored at 24 so the ratios stay positive in tiny views.
        var available = Math.Max(24, Bounds.Width - 24);
        var availableHeight = Math.Max(24, Bounds.Height - 24);
        _scale = Math.Clamp(Math.Min(available / Math.Max(1, _naturalSize.Width), availableHeight / Math.Max(1, _naturalSize.Height)), MinScale, 1.25);
        _userAdjustedView = false;
        UpdateScale();
        // Posted so that centering reads the ScrollViewer extent after the host canvas has been
        // re-measured at the new scale.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(CenterContent, global::Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// For external callers. Unlike OnPointerPressed, it checks no mouse button and captures no
    /// pointer.
    /// </summary>
    public bool TryBeginPan(Point point)
    {
        if (!CanPanAt(point))
        {
            return false;
        }

        BeginPan(point);
        return true;
    }

    public void ContinuePan(Point point)
    {
        if (_isPanning)
        {
            ContinuePanInternal(point);
        }
    }

    public void EndPan() => _isPanning = false;

    /// <summary>
    /// Only the sign of delta matters: each call is one 1.12 step in or out.
    /// </summary>
    public bool TryHandleWheel(Point point, int delta)
    {
        return delta != 0 && TryZoomAt(point, delta > 0);
    }

    /// <summary>
    /// Finds the hovered node by geometry rather than by the stickers' own hover events. The early
    /// return skips restyling when the pointer stays on the same node (case-insensitive).
    /// </summary>
    public void UpdatePointerHover(Point point)
    {
        if (!CanPanAt(point))
        {
            ClearPointerHover();
            return;
        }

        // Null over empty canvas, which clears the highlight below.
        var hoveredNode = FindNodeStickerAtPoint(point)?.NodeId;
        if (string.Equals(_hoveredNodeId, hoveredNode, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _hoveredNodeId = hoveredNode;
        UpdateHoverFocus();
    }

    public void ClearPointerHover()
    {
        if (string.IsNullOrWhiteSpace(_hoveredNodeId))
        {
            return;
        }

        _hoveredNodeId = null;
        UpdateHoverFocus();
    }

    /// <summary>
    /// Duplicate edges collapse into one target, and a self-loop puts a node into its own target
    /// set.
    /// </summary>
    private void RebuildOutgoingTargets(UmlDiagramModel model)
    {
        _outgoingTargets.Clear();
        foreach (var edge in model.FlowchartEdges)
        {
            if (!_outgoingTargets.TryGetValue(edge.From, out var targets))
            {
                targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _outgoingTargets[edge.From] = targets;
            }

            targets.Add(edge.To);
        }
    }

    /// <summary>
    /// Hover callbacks from the stickers. The end callback clears the hover only if that node is
    /// still the hovered one, so a late end from the previous node cannot wipe a newer hover.
    /// </summary>
    private void OnNodeHoverStarted(FlowchartGraphNode node)
    {
        _hoveredNodeId = node.Id;
        UpdateHoverFocus();
    }

    private void OnNodeHoverEnded(FlowchartGraphNode node)
    {
        if (string.Equals(_hoveredNodeId, node.Id, StringComparison.OrdinalIgnoreCase))
        {
            _hoveredNodeId = null;
            UpdateHoverFocus();
        }
    }

    /// <summary>
    /// With no hovered node, or one without outgoing edges, the target set is empty. The loop then
    /// restyles every panel child: nodes by focus state, connections by brush, and groups and
    /// labels by opacity.
    /// </summary>
    private void UpdateHoverFocus()
    {
        IReadOnlySet<string> targets = !string.IsNullOrWhiteSpace(_hoveredNodeId) &&
                      _outgoingTargets.TryGetValue(_hoveredNodeId, out var outgoingTargets)
            ? outgoingTargets
            : EmptyStringSet.Instance;

        foreach (var child in _graphPanel.Children.OfType<Control>())
        {
            switch (child)
            {
                case FlowchartNodeSticker node:
                    node.SetFocusState(GetNodeFocusState(node.NodeId, targets));
                    break;

                case AvaloniaGraphControl.Connection { DataContext: FlowchartGraphEdge edge } connection:
                    UpdateConnectionFocus(connection, edge);
                    break;

                default:
                    UpdateAuxiliaryControlFocus(child, targets);
                    break;
            }
        }
    }

    /// <summary>
    /// Example for edges A-&gt;B with A hovered: A is Source, B is Target and C is Dimmed. The
    /// Source check comes first, so a self-loop node stays Source.
    /// </summary>
    private FlowchartNodeFocusState GetNodeFocusState(string nodeId, IReadOnlySet<string> targets)
    {
        if (string.IsNullOrWhiteSpace(_hoveredNodeId))
        {
            return FlowchartNodeFocusState.Normal;
        }

        if (nodeId.Equals(_hoveredNodeId, StringComparison.OrdinalIgnoreCase))
        {
            return FlowchartNodeFocusState.Source;
        }

        return targets.Contains(nodeId)
            ? FlowchartNodeFocusState.Target
            : FlowchartNodeFocusState.Dimmed;
    }

    /// <summary>
    /// Layout-only edges are always transparent. While a node is hovered, only edges leaving it are
    /// highlighted and edges coming into it are dimmed.
    /// </summary>
    private void UpdateConnectionFocus(AvaloniaGraphControl.Connection connection, FlowchartGraphEdge edge)
    {
        if (edge.IsLayoutOnly)
        {
            connection.Brush = Brushes.Transparent;
        }
        else if (string.IsNullOrWhiteSpace(_hoveredNodeId))
        {
            connection.Brush = _edgeBrush;
        }
        else
        {
            connection.Brush = edge.From.Equals(_hoveredNodeId, StringComparison.OrdinalIgnoreCase)
                ? _highlightEdgeBrush
                : _dimmedEdgeBrush;
        }

        // Requested so the connection redraws with the brush just assigned.
        connection.InvalidateArrange();
        connection.InvalidateVisual();
    }

    /// <summary>
    /// Groups stay opaque when they contain the hovered node or any of its targets, and otherwise
    /// drop to 0.28. Edge labels stay opaque only for edges leaving the hovered node, and otherwise
    /// drop to 0.20. Any other control keeps its current opacity.
    /// </summary>
    private void UpdateAuxiliaryControlFocus(Control control, IReadOnlySet<string> targets)
    {
        if (string.IsNullOrWhiteSpace(_hoveredNodeId))
        {
            control.Opacity = 1;
            return;
        }

        double opacity;
        switch (control.DataContext)
        {
            case FlowchartGraphGroup group:
                opacity = group.NodeIds.Contains(_hoveredNodeId) || group.NodeIds.Overlaps(targets)
                    ? 1.0
                    : 0.28;
                break;

            case FlowchartGraphEdgeLabel label:
                opacity = label.From.Equals(_hoveredNodeId, StringComparison.OrdinalIgnoreCase)
                    ? 1.0
                    : 0.20;
                break;

            default:
                opacity = control.Opacity;
                break;
        }

        control.Opacity = opacity;
    }

    /// <summary>
    /// The group caption is one point below the base font with a floor of 10, and it wraps at 260
    /// px.
    /// </summary>
    private static Control BuildGroupLabel(FlowchartGraphGroup group, double fontSize)
    {
        var style = group.Style;
        var border = new Border
        {
            Background = style.Fill,
            BorderBrush = style.Stroke,
            BorderThickness = new Thickness(Math.Max(1, style.StrokeWidth)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4),
        };

        border.Child = new TextBlock
        {
            Text = group.Label,
            Foreground = style.Text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = Math.Max(10, fontSize - 1),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
        };

        return border;
    }

    /// <summary>
    /// Takes the theme brushes current at build time; the font is two points below the base with a
    /// floor of 9.
    /// </summary>
    private Control BuildEdgeLabel(FlowchartGraphEdgeLabel label, double fontSize)
    {
        var border = new Border
        {
            Background = _edgeLabelBackgroundBrush,
            BorderBrush = _edgeLabelBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
        };

        border.Child = new TextBlock
        {
            Text = label.Text,
            Foreground = _edgeLabelTextBrush,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = Math.Max(9, fontSize - 2),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 170,
        };

        return border;
    }

    /// <summary>
    /// Without Ctrl the event is left unhandled, so the ScrollViewer scrolls normally. It is marked
    /// handled only when a zoom was accepted.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        if (TryZoomAt(e.GetPosition(this), e.Delta.Y > 0))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Capture keeps move and release events arriving after the pointer leaves the view, and
    /// Handled stops the press from reaching the node stickers.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed || !CanPanAt(point.Position))
        {
            return;
        }

        BeginPan(point.Position);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        ContinuePanInternal(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Releases the capture taken in OnPointerPressed.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        _isPanning = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag so that a later move cannot continue a stale pan.
    /// </summary>
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _isPanning = false;
    }

    /// <summary>
    /// Walks the stickers in reverse child order, so the last-added one wins where stickers
    /// overlap. Its layout size is unscaled and is multiplied by _scale to match the drawn area.
    /// </summary>
    private FlowchartNodeSticker? FindNodeStickerAtPoint(Point point)
    {
        foreach (var child in _graphPanel.Children.OfType<FlowchartNodeSticker>().Reverse())
        {
            if (!child.IsVisible || !child.IsEnabled)
            {
                continue;
            }

            var topLeft = child.TranslatePoint(new Point(0, 0), this);
            if (topLeft is null)
            {
                continue;
            }

            var bounds = new Rect(topLeft.Value, child.Bounds.Size * _scale);
            if (bounds.Contains(point))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The point must lie inside this view's own bounds in local coordinates.
    /// </summary>
    private bool CanPanAt(Point point) => HasRenderableDiagram && new Rect(Bounds.Size).Contains(point);

    private void BeginPan(Point point)
    {
        Focus();
        _isPanning = true;
        _lastPointerPoint = point;
    }

    /// <summary>
    /// The offset moves opposite to the drag and is floored at 0. Dragging 30 px right from offset
    /// 100 gives an offset of 70.
    /// </summary>
    private void ContinuePanInternal(Point point)
    {
        var delta = point - _lastPointerPoint;
        _lastPointerPoint = point;
        _scrollViewer.Offset = new global::Avalonia.Vector(
            Math.Max(0, _scrollViewer.Offset.X - delta.X),
            Math.Max(0, _scrollViewer.Offset.Y - delta.Y));
        _userAdjustedView = true;
    }

    private bool TryZoomAt(Point point, bool zoomIn)
    {
        if (!CanPanAt(point))
        {
            return false;
        }

        ZoomAt(zoomIn ? 1.12 : 1.0 / 1.12, point);
        return true;
    }

    /// <summary>
    /// Keeps the content point under viewportPoint fixed on screen. At scale 1 with offset (0,0),
    /// the point (100,50) and a factor of 1.12 give the new offset (12,6). Changes below 0.001,
    /// such as those at the clamps, are ignored.
    /// </summary>
    private void ZoomAt(double factor, Point viewportPoint)
    {
        var oldScale = _scale;
        var newScale = Math.Clamp(_scale * factor, MinScale, MaxScale);
        if (Math.Abs(oldScale - newScale) < 0.001)
        {
            return;
        }

        var offset = _scrollViewer.Offset;
        var contentPoint = new Point((offset.X + viewportPoint.X) / oldScale, (offset.Y + viewportPoint.Y) / oldScale);
        _scale = newScale;
        _userAdjustedView = true;
        UpdateScale();
        _scrollViewer.Offset = new global::Avalonia.Vector(
            Math.Max(0, (contentPoint.X * newScale) - viewportPoint.X),
            Math.Max(0, (contentPoint.Y * newScale) - viewportPoint.Y));
    }

    /// <summary>
    /// Width and height go back to NaN so the unbounded measure reports the graph's own desired
    /// size rather than the fixed size set by UpdateScale. An unusable result keeps the previous
    /// size, and every result is floored at 360x220.
    /// </summary>
    private void RefreshNaturalSize()
    {
        _graphPanel.Width = double.NaN;
        _graphPanel.Height = double.NaN;
        _graphPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = _graphPanel.DesiredSize;
        if (IsUsable(desired))
        {
            _naturalSize = new Size(Math.Max(360, desired.Width), Math.Max(220, desired.Height));
        }
    }

    /// <summary>
    /// The panel gets a fixed natural size and is scaled only visually. The host canvas gets the
    /// scaled size (at least 1 px), which becomes the ScrollViewer's scrollable extent.
    /// </summary>
    private void UpdateScale()
    {
        _scaleTransform.ScaleX = _scale;
        _scaleTransform.ScaleY = _scale;
        _graphPanel.Width = _naturalSize.Width;
        _graphPanel.Height = _naturalSize.Height;
        _scaledHost.Width = Math.Max(1, _naturalSize.Width * _scale);
        _scaledHost.Height = Math.Max(1, _naturalSize.Height * _scale);
        _scaledHost.InvalidateMeasure();
        _scrollViewer.InvalidateMeasure();
        _graphPanel.InvalidateVisual();
    }

    /// <summary>
    /// Puts the offset at half of the overflow on each axis, which is zero on any axis where the
    /// content fits.
    /// </summary>
    private void CenterContent()
    {
        var widthExtra = Math.Max(0, _scrollViewer.Extent.Width - _scrollViewer.Viewport.Width);
        var heightExtra = Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        _scrollViewer.Offset = new global::Avalonia.Vector(widthExtra / 2, heightExtra / 2);
    }

    /// <summary>
    /// Rejects NaN, infinite and near-empty (≤1 px) measurements.
    /// </summary>
    private static bool IsUsable(Size size)
    {
        return !double.IsNaN(size.Width)
            && !double.IsNaN(size.Height)
            && !double.IsInfinity(size.Width)
            && !double.IsInfinity(size.Height)
            && size.Width > 1
            && size.Height > 1;
    }

    /// <summary>
    /// Replaces the alpha and keeps the RGB; an opacity of 0.24 gives alpha 61. A non-solid brush
    /// yields the fallback colour.
    /// </summary>
    private static IBrush WithOpacity(IBrush brush, double opacity, string fallback)
    {
        if (brush is ISolidColorBrush solid)
        {
            var alpha = (byte)Math.Clamp((int)Math.Round(opacity * 255), 0, 255);
            var color = solid.Color;
            return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        return new SolidColorBrush(Color.Parse(fallback));
    }

    /// <summary>
    /// Weighted luminance on the 0..255 channels, with weights summing to 1 and alpha ignored. A
    /// grey of 100,100,100 gives 100, which is below 120 and therefore dark.
    /// </summary>
    private static bool IsDarkBrush(IBrush brush)
    {
        if (brush is not ISolidColorBrush solid)
        {
            return false;
        }

        var color = solid.Color;
        var luminance = (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
        return luminance < 120;
    }
}
