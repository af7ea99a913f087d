/*
 * One headless test sends a question that mixes inline and display math, a C# block, a mermaid
 * flowchart and a PlantUML class diagram, and checks that the answer in MessagesPanel draws each
 * of them. The check polls the whole visual tree, because blocks are built while the answer
 * streams in. It then right-clicks the answer's border and expects its text, code included, on the
 * clipboard along with the ClipboardToast.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class AnswerRenderingTests
{
    /// <summary>
    /// The language tag of each fenced block picks its renderer; the raw string's indentation up to
    /// the closing quotes' column is removed by the compiler.
    /// </summary>
    private const string Question = """
        Show it: a mutex guards the counter, so $n^2$ steps stay ordered:

        $$
        \frac{a}{b} = c
        $$

        ```csharp
        lock (_gate) { counter++; }
        ```

        ```mermaid
        graph TD
          A[Start] --> B{Ready?}
          B -->|yes| C[Answer]
          B -->|no| D[Wait]
        ```

        ```plantuml
        @startuml
        class Account {
          +Balance : decimal
          +Deposit(amount)
        }
        class Owner
        Owner --> Account
        @enduml
        ```
        """;

    [AvaloniaFact]
    public async Task Answer_RendersCodeMathFlowchartAndUmlAndARightClickCopiesItsText()
    {
        await using var backend = await Backend.StartAsync();
        await Backend.SignUpAsync("render@test.dev");
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        var messages = window.FindControl<StackPanel>("MessagesPanel")!;

        // The stand-in's answer repeats the question, so the answer holds each kind of block.
        window.FindControl<TextBox>("QuestionInputTextBox")!.Text = Question;
        Click(window.FindControl<Button>("PrimaryActionButton")!);
        // The answer streams in, and each block is drawn as its text arrives.
        static bool Drawn(List<Visual> views) => views.Any(view => view is RaTeX.Avalonia.FormulaControl)
            && views.OfType<FlowchartGraphView>().Any(view => view.HasRenderableDiagram)
            && views.OfType<UmlDiagramBlockView>().Any(view => view.GetVisualDescendants().OfType<UmlDiagramCanvas>().Any(canvas => canvas.HasRenderableDiagram && canvas.IsEffectivelyVisible))
            && views.OfType<CodeBlockView>().Any(view => view.RawText.Contains("counter++"));
        // Drawn gets a new list of descendants on each poll, since the tree keeps growing while
        // the answer streams.
        await WaitForAsync(() => Drawn(messages.GetVisualDescendants().ToList()));

        var views = messages.GetVisualDescendants().ToList();
        Assert.Contains(views, view => view is RaTeX.Avalonia.FormulaControl);
        Assert.Contains(views.OfType<FlowchartGraphView>(), view => view.HasRenderableDiagram);
        // Assert.Single also requires that exactly one UML view holds Account and exactly one code
        // view holds counter++, so a block drawn twice fails.
        var uml = Assert.Single(views.OfType<UmlDiagramBlockView>(), view => view.RawText.Contains("Account"));
        Assert.Contains(uml.GetVisualDescendants().OfType<UmlDiagramCanvas>(), canvas => canvas.HasRenderableDiagram && canvas.IsEffectivelyVisible);
        var code = Assert.Single(views.OfType<CodeBlockView>(), view => view.RawText.Contains("counter++"));

        // The nearest Border above the code view, not the view itself, is the area that receives
        // the right-click.
        var answer = code.FindAncestorOfType<Border>(includeSelf: false)!;
        answer.BringIntoView();
        // Running the queued jobs applies the layout from BringIntoView before the point is
        // translated; TranslatePoint gives null for an unrelated visual, and Value would then
        // throw.
        Dispatcher.UIThread.RunJobs();
        // A point 5 by 5 inside the border's corner is turned into window coordinates for the
        // simulated mouse.
        var point = answer.TranslatePoint(new Point(5, 5), window)!.Value;
        window.MouseDown(point, MouseButton.Right);
        window.MouseUp(point, MouseButton.Right);
        await WaitForAsync(() => window.FindControl<Control>("ClipboardToast")!.IsVisible);
        var copied = await window.Clipboard!.TryGetTextAsync();
        // The copied text is passed as the message, so a failure shows what was actually copied.
        Assert.True(copied?.Contains("counter++") == true, copied);
        Assert.True(window.FindControl<Control>("ClipboardToast")!.IsVisible);
        window.Close();
    }
}
