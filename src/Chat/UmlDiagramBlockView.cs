/*
 * Shows diagram text as a bordered card with a header (language label and Fit, 1:1, zoom and Code
 * buttons), a zoom hint, a rendered diagram and a collapsible source view. Update parses the text
 * into a model and routes it by kind. Flowcharts reach a graph view through a debounce timer,
 * while other kinds go straight to a canvas. Zoom commands act on the view for the active kind,
 * and for flowcharts they first apply any queued model. The source is shown when toggled on or
 * when the active view cannot render a diagram.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using System.Text;

namespace Melvalin.Avalonia.Chat;

internal sealed class UmlDiagramBlockView : Border
{
    /// <summary>
    /// Flowchart updates that arrive within 450 ms of each other are merged, and only the last one
    /// is drawn after the text stays unchanged that long.
    /// </summary>
    private static readonly TimeSpan FlowchartRenderDebounceInterval = TimeSpan.FromMilliseconds(450);

    private readonly TextBlock _languageTextBlock;
    private readonly TextBlock _zoomHintTextBlock;
    private readonly UmlDiagramCanvas _diagramCanvas;
    private readonly FlowchartGraphView _flowchartView;
    private readonly SelectableTextBlock _sourceTextBlock;
    private readonly ScrollViewer _sourceScrollViewer;
    private readonly DispatcherTimer _flowchartRenderTimer;
    /// <summary>
    /// When set, this replaces the palette read from the configured application theme in
    /// ApplyTheme.
    /// </summary>
    private readonly ApplicationThemePalette? _applicationPaletteOverride;
    private int _themeIndex;
    private UmlDiagramKind _activeDiagramKind;
    /// <summary>
    /// The newest flowchart model waiting for the timer, paired with the source below. Both are
    /// null when nothing is pending.
    /// </summary>
    private UmlDiagramModel? _pendingFlowchartModel;
    private string? _pendingFlowchartSource;
    /// <summary>
    /// The source last drawn in the flowchart view, used to skip redrawing identical text.
    /// </summary>
    private string? _lastRenderedFlowchartSource;
    /// <summary>
    /// Set only by the Code button, this keeps the source visible even when a diagram renders.
    /// </summary>
    private bool _sourceVisible;
    private double _surfaceOpacity;

    public UmlDiagramBlockView(
        string text,
        string? language,
        double fontSize,
        int themeIndex,
        double surfaceOpacity = 1.0,
        ApplicationThemePalette? applicationPaletteOverride = null)
    {
        _themeIndex = themeIndex;
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        _applicationPaletteOverride = applicationPaletteOverride;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        MinWidth = 260;

        // The header text is one point below the body size and the hint two below, neither under
        // 10. For example, fontSize 9 gives 10 for both.
        _languageTextBlock = new TextBlock
        {
            FontSize = Math.Max(10, fontSize - 1),
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };

        _zoomHintTextBlock = new TextBlock
        {
            FontSize = Math.Max(10, fontSize - 2),
            FontFamily = new FontFamily("Segoe UI"),
            Padding = new Thickness(8, 2, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.Wrap
        };

        // Diagram minimum height scales with font size but has a floor of 180. For example,
        // fontSize 14 gives 168, so 180 is used, while fontSize 16 gives 192.
        _diagramCanvas = new UmlDiagramCanvas
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = Math.Max(180, fontSize * 12)
        };

        _flowchartView = new FlowchartGraphView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = Math.Max(180, fontSize * 12),
            IsVisible = false
        };

        _sourceTextBlock = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = fontSize,
            Padding = new Thickness(8, 6),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = Math.Max(24, fontSize * 1.8)
        };

        // The source view starts hidden until UpdateSourceVisibility decides, and it scrolls once
        // its content exceeds 260 units.
        _sourceScrollViewer = new ScrollViewer
        {
            Content = _sourceTextBlock,
            MaxHeight = 260,
            IsVisible = false
        };

        _flowchartRenderTimer = new DispatcherTimer
        {
            Interval = FlowchartRenderDebounceInterval
        };
        // Each tick applies the pending flowchart. ApplyPendingFlowchartUpdate stops the timer, so
        // it fires only once per burst of updates.
        _flowchartRenderTimer.Tick += (_, _) => ApplyPendingFlowchartUpdate();

        // The star column holds the language label, and the Auto column holds the buttons, which
        // BuildButtons places in column 1.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(_languageTextBlock);
        headerGrid.Children.Add(BuildButtons());

        var headerPanel = new StackPanel();
        headerPanel.Children.Add(headerGrid);
        headerPanel.Children.Add(_zoomHintTextBlock);
        headerPanel.Children.Add(_diagramCanvas);
        headerPanel.Children.Add(_flowchartView);
        headerPanel.Children.Add(_sourceScrollViewer);
        Child = headerPanel;

        // The theme is applied before the first Update so every brush exists before content
        // appears. Update reapplies the theme only when the index differs, which it does not here.
        ApplyTheme();
        Update(text, language, themeIndex);
    }

    public string RawText { get; private set; } = string.Empty;

    public void Update(string text, string? language, int themeIndex)
    {
        // Null text is stored as empty here, but the parser still receives the original value.
        RawText = text ?? string.Empty;
        if (_themeIndex != themeIndex)
        {
            _themeIndex = themeIndex;
            ApplyTheme();
        }

        var content = CodeBlockParser.Parse(text, language);
        var normalizedLanguage = UmlDiagramParser.NormalizeDisplayLanguage(content.Language, content.Code);
        var model = UmlDiagramParser.Parse(content.Code, normalizedLanguage);

        UiSafe.Do(this, () =>
        {
            _languageTextBlock.Text = normalizedLanguage;
            _zoomHintTextBlock.Text = TranslationManager.GetUiTranslation("uml_diagram_zoom_hint");
            _sourceTextBlock.Text = content.Code;
            // The kind is recorded before routing so the visibility check and zoom commands pick
            // the matching view.
            _activeDiagramKind = model.Kind;
            if (model.Kind == UmlDiagramKind.Flowchart)
            {
                QueueFlowchartUpdate(model, content.Code);
            }
            else
            {
                // Switching to a non-flowchart kind stops the timer and drops any queued
                // flowchart, so no later tick draws it.
                ClearPendingFlowchartUpdate();
                _diagramCanvas.Update(model);
            }

            // For a flowchart this runs before the timer fires, so it sees the previous flowchart
            // state, and ApplyPendingFlowchartUpdate recomputes it afterwards.
            UpdateSourceVisibility();
        });
    }

    public void UpdateFontSize(double fontSize)
    {
        _languageTextBlock.FontSize = Math.Max(10, fontSize - 1);
        _zoomHintTextBlock.FontSize = Math.Max(10, fontSize - 2);
        _diagramCanvas.MinHeight = Math.Max(180, fontSize * 12);
        _flowchartView.MinHeight = Math.Max(180, fontSize * 12);
        _flowchartView.UpdateFontSize(fontSize);
        _sourceTextBlock.FontSize = fontSize;
        _sourceTextBlock.MinHeight = Math.Max(24, fontSize * 1.8);
        // Remeasures because the minimum heights and text sizes have changed.
        InvalidateMeasure();
    }

    public void UpdateTheme(int themeIndex)
    {
        // Unlike Update, this reapplies the theme even when the index is unchanged.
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

    private void QueueFlowchartUpdate(UmlDiagramModel model, string source)
    {
        _pendingFlowchartModel = model;
        _pendingFlowchartSource = source;
        // Stop followed by Start restarts the interval, so each new text delays drawing by a full
        // 450 ms. For example, updates arriving every 200 ms are not drawn until they stop.
        _flowchartRenderTimer.Stop();
        _flowchartRenderTimer.Start();
    }

    private void ApplyPendingFlowchartUpdate()
    {
        _flowchartRenderTimer.Stop();

        // The pending fields are taken and cleared before drawing, so a repeated tick or command
        // finds nothing left to apply.
        var model = _pendingFlowchartModel;
        var source = _pendingFlowchartSource;
        _pendingFlowchartModel = null;
        _pendingFlowchartSource = null;

        if (model == null || source == null)
            return;

        // If the source matches the last drawn flowchart, the redraw is skipped but visibility is
        // still refreshed.
        if (string.Equals(_lastRenderedFlowchartSource, source, StringComparison.Ordinal))
        {
            UpdateSourceVisibility();
            return;
        }

        _lastRenderedFlowchartSource = source;
        _flowchartView.Update(model);
        UpdateSourceVisibility();
    }

    private void ClearPendingFlowchartUpdate()
    {
        _flowchartRenderTimer.Stop();
        _pendingFlowchartModel = null;
        _pendingFlowchartSource = null;
    }

    private void ApplyPendingFlowchartUpdateBeforeCommand()
    {
        // Lets zoom and fit act on the newest queued flowchart instead of waiting for the timer.
        if (_pendingFlowchartModel != null)
            ApplyPendingFlowchartUpdate();
    }

    private Grid BuildButtons()
    {
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            Margin = new Thickness(0, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };

        var fitButton = CreateHeaderButton("Fit");
        fitButton.Click += (_, _) => FitActiveDiagram();

        var oneToOneButton = CreateHeaderButton("1:1");
        oneToOneButton.Click += (_, _) => ResetActiveDiagramZoom();

        var zoomOutButton = CreateHeaderButton("-");
        zoomOutButton.Click += (_, _) => ZoomOutActiveDiagram();

        var zoomInButton = CreateHeaderButton("+");
        zoomInButton.Click += (_, _) => ZoomInActiveDiagram();

        var codeButton = CreateHeaderButton("Code");
        // The Code button flips the manual toggle, but it cannot hide the source while no diagram
        // renders, because UpdateSourceVisibility shows the source in that case too.
        codeButton.Click += (_, _) =>
        {
            _sourceVisible = !_sourceVisible;
            UpdateSourceVisibility();
        };

        buttons.Children.Add(fitButton);
        buttons.Children.Add(oneToOneButton);
        buttons.Children.Add(zoomOutButton);
        buttons.Children.Add(zoomInButton);
        buttons.Children.Add(codeButton);

        var container = new Grid();
        container.Children.Add(buttons);
        // Column 1 is the Auto column of the header grid.
        Grid.SetColumn(container, 1);
        return container;
    }

    private Button CreateHeaderButton(string text)
    {
        var button = new Button
        {
            MinWidth = 32,
            Height = 22,
            Padding = new Thickness(6, 0),
            FontSize = 11,
            FontFamily = new FontFamily("Segoe UI"),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1)
        };

        UiSafe.Do(button, () => button.Content = text);
        return button;
    }

    private void UpdateSourceVisibility()
    {
        // Renderability is read only from the view that matches the active kind.
        var hasRenderableDiagram = _activeDiagramKind == UmlDiagramKind.Flowchart
            ? _flowchartView.HasRenderableDiagram
            : _diagramCanvas.HasRenderableDiagram;
        // The source is shown when it is toggled on or nothing renders. For example, with the
        // toggle off and a renderable canvas, the canvas is shown and the source is hidden.
        var showSource = _sourceVisible || !hasRenderableDiagram;
        _sourceScrollViewer.IsVisible = showSource;
        // At most one diagram view is visible, and neither is visible while the source is shown.
        _diagramCanvas.IsVisible = !showSource && _activeDiagramKind != UmlDiagramKind.Flowchart && _diagramCanvas.HasRenderableDiagram;
        _flowchartView.IsVisible = !showSource && _activeDiagramKind == UmlDiagramKind.Flowchart && _flowchartView.HasRenderableDiagram;
        // The hint follows renderability rather than the toggle, so it stays visible when Code is
        // pressed over a working diagram.
        _zoomHintTextBlock.IsVisible = hasRenderableDiagram;
    }

    private void FitActiveDiagram()
    {
        // Canvas commands act immediately, and only flowchart commands apply the queued model
        // first.
        if (_activeDiagramKind == UmlDiagramKind.Flowchart)
        {
            ApplyPendingFlowchartUpdateBeforeCommand();
            _flowchartView.FitToViewport();
        }
        else
        {
            _diagramCanvas.FitToViewport();
        }
    }

    private void ResetActiveDiagramZoom()
    {
        if (_activeDiagramKind == UmlDiagramKind.Flowchart)
        {
            ApplyPendingFlowchartUpdateBeforeCommand();
            _flowchartView.ResetZoom();
        }
        else
        {
            _diagramCanvas.ResetZoom();
        }
    }

    private void ZoomOutActiveDiagram()
    {
        if (_activeDiagramKind == UmlDiagramKind.Flowchart)
        {
            ApplyPendingFlowchartUpdateBeforeCommand();
            _flowchartView.ZoomOut();
        }
        else
        {
            _diagramCanvas.ZoomOut();
        }
    }

    private void ZoomInActiveDiagram()
    {
        if (_activeDiagramKind == UmlDiagramKind.Flowchart)
        {
            ApplyPendingFlowchartUpdateBeforeCommand();
            _flowchartView.ZoomIn();
        }
        else
        {
            _diagramCanvas.ZoomIn();
        }
    }

    private void ApplyTheme()
    {
        var diagramPalette = CodeThemePalette.Get(_themeIndex);
        // Without an override, the palette comes from the configured Theme setting, with Light as
        // the default.
        var appPalette = _applicationPaletteOverride
                         ?? ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));

        // Card and header backgrounds are scaled by the surface opacity, while border and text
        // brushes stay opaque.
        Background = ChatBackgroundOpacity.Apply(
            ApplicationThemeService.CreateBrush(appPalette.CardBackground, "#000000"),
            _surfaceOpacity);
        BorderBrush = ApplicationThemeService.CreateBrush(appPalette.ButtonBorder, "#000000");
        _languageTextBlock.Background = ChatBackgroundOpacity.Apply(
            ApplicationThemeService.CreateBrush(appPalette.HeaderBackground, "#000000"),
            _surfaceOpacity);
        _languageTextBlock.Foreground = ApplicationThemeService.CreateBrush(appPalette.Foreground, "#000000");
        _zoomHintTextBlock.Background = ChatBackgroundOpacity.Apply(
            ApplicationThemeService.CreateBrush(appPalette.HeaderBackground, "#000000"),
            _surfaceOpacity);
        _zoomHintTextBlock.Foreground = ApplicationThemeService.CreateBrush(appPalette.Foreground, "#000000");
        // The source text uses the code palette chosen by themeIndex, not the application palette.
        _sourceTextBlock.Background = ChatBackgroundOpacity.Apply(diagramPalette.Background, _surfaceOpacity);
        _sourceTextBlock.Foreground = diagramPalette.Text;
        _sourceScrollViewer.Background = ChatBackgroundOpacity.Apply(diagramPalette.Background, _surfaceOpacity);
        // Both diagram views are themed even though only one is visible, so switching kinds needs
        // no new theme pass.
        _diagramCanvas.ApplyTheme(appPalette, _surfaceOpacity);
        _flowchartView.ApplyTheme(appPalette, _surfaceOpacity);
    }
}
