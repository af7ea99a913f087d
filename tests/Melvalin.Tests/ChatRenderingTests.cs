/*
 * Tests of the chat's diagram and code rendering. UmlDiagramParser turns mermaid or PlantUML text
 * into a model; FlowchartGraphView draws a flowchart model as FlowchartNodeSticker and Connection
 * children of a GraphPanel, and pointer entry on a sticker changes edge brushes. The other tests
 * check the parser's node and edge lists, its choice of a sequence diagram, and the runs a
 * CodeBlockView produces for a commented line.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Melvalin.Avalonia.Chat;
using Xunit;

namespace Melvalin.Tests;

public sealed class ChatRenderingTests
{
    private const string Flowchart = """
        graph TD
          A[Start] --> B{Ready?}
          B -->|yes| C[Answer]
          B -->|no| D[Wait]
        """;

    [AvaloniaFact]
    public void MermaidFlowchart_IsDrawnWithANodePerStepAndHoverHighlightsItsEdges()
    {
        var model = UmlDiagramParser.Parse(Flowchart, "mermaid");
        var view = new FlowchartGraphView();
        var window = new Window { Content = view, Width = 600, Height = 400 };
        window.Show();
        // The model is given after the window is shown, so the view builds its graph while
        // attached to a live window.
        view.Update(model);

        Assert.True(view.HasRenderableDiagram);
        var panel = Assert.Single(view.GetVisualDescendants().OfType<AvaloniaGraphControl.GraphPanel>());
        var stickers = panel.Children.OfType<FlowchartNodeSticker>().ToList();
        Assert.Equal(new[] { "A", "B", "C", "D" }, stickers.Select(s => s.NodeId).OrderBy(id => id));
        var connections = panel.Children.OfType<AvaloniaGraphControl.Connection>().ToList();
        // Three edges: A to B, and B to C and to D through the yes and no labels.
        Assert.Equal(3, connections.Count);

        // Hovering B lights its two outgoing edges, and the edge from A is dimmed.
        var b = stickers.Single(s => s.NodeId == "B");
        // The pointer-entered event is raised on the sticker itself with a default position, so no
        // hit testing is involved.
        b.RaiseEvent(new PointerEventArgs(InputElement.PointerEnteredEvent, b, new Pointer(1, PointerType.Mouse, true), window, default, 0, new PointerPointProperties(), KeyModifiers.None));
        string From(AvaloniaGraphControl.Connection c) => ((FlowchartGraphEdge)c.DataContext!).From;
        var fromA = connections.Single(c => From(c) == "A").Brush;
        // Each edge leaving B must have a brush different from the edge from A.
        Assert.All(connections.Where(c => From(c) == "B"), c => Assert.NotEqual(fromA, c.Brush));
    }

    [Fact]
    public void MermaidFlowchart_KeepsEveryLinkOfAChainAndIdsEndingInOBeforeAnArrow()
    {
        var model = UmlDiagramParser.Parse("""
            graph TD
              Start --> Check --> Done
              Todo-->Start
            """, "mermaid");

        Assert.Equal(new[] { "Start", "Check", "Done", "Todo" }, model.FlowchartNodes.Select(n => n.Id));
        // A chain of two arrows on one line gives two separate edges, one per link.
        Assert.Equal(
            new[] { "Start>Check", "Check>Done", "Todo>Start" },
            model.FlowchartEdges.Select(e => e.From + ">" + e.To));
    }

    [Fact]
    public void PlantUmlSequence_WithADashedReply_IsDrawnAsASequence()
    {
        var model = UmlDiagramParser.Parse("""
            @startuml
            Alice -> Bob: Hello
            Bob --> Alice: Hi
            @enduml
            """, "plantuml");

        // The dashed reply still counts as a message, so both arrows become sequence steps.
        Assert.Equal(UmlDiagramKind.Sequence, model.Kind);
        Assert.Equal(2, model.SequenceSteps.Count);
    }

    [AvaloniaFact]
    public void CodeBlock_ShowsAMarkerInsideACommentOnce()
    {
        var view = new CodeBlockView("```csharp\n// TODO: check\n```", "csharp", 12, 0);

        var code = view.GetLogicalDescendants().OfType<SelectableTextBlock>().Single();
        // Joining all runs must give the line exactly once, so a marker drawn as an extra run
        // would show up as repeated text.
        Assert.Equal("// TODO: check", string.Concat(code.Inlines!.OfType<Run>().Select(run => run.Text)));
    }
}
