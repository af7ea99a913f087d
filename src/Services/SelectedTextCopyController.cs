/*
 * Copies selected text to the clipboard on a right-button press anywhere under a root control. The
 * constructor subscribes a pointer handler and Dispose removes it, once. On a right press the
 * handler uses the GetSelectedText overloads to find the selection, marks the event handled and
 * starts an asynchronous clipboard write. Copied feedback is shown only after that write
 * completes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Handles the context-menu copy gesture for the selected text of a read-only output surface.
/// </summary>
internal sealed class SelectedTextCopyController : IDisposable
{
    private readonly Control _root;
    private readonly Action _showCopiedFeedback;
    private bool _disposed;

    public SelectedTextCopyController(Control root, Action showCopiedFeedback)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _showCopiedFeedback = showCopiedFeedback ?? throw new ArgumentNullException(nameof(showCopiedFeedback));
        // Tunnel routing runs this before the pressed element's own handlers, and handledEventsToo
        // keeps it firing even when another handler has already marked the press handled.
        _root.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// Works from the element that was pressed. Inside a SessionHistoryMessageView, the selections
    /// of every SelectableTextBlock in that message are joined. Otherwise the nearest
    /// SelectableTextBlock at or above the source is used. Returns null when nothing there has a
    /// selection.
    /// </summary>
    internal static string? GetSelectedText(object? eventSource)
    {
        if (eventSource is Visual visual)
        {
            var messageView = visual as SessionHistoryMessageView
                              ?? visual.GetVisualAncestors().OfType<SessionHistoryMessageView>().FirstOrDefault();
            if (messageView is not null)
            {
                var combinedSelection = CombineSelectedText(
                    messageView.GetVisualDescendants().OfType<SelectableTextBlock>());
                if (combinedSelection is not null)
                {
                    return combinedSelection;
                }
            }
        }

        var selectedText = FindSelectableTextBlock(eventSource)?.SelectedText;
        return selectedText is { Length: > 0 } ? selectedText : null;
    }

    internal static string? GetSelectedText(Control selectionRoot, object? eventSource)
    {
        ArgumentNullException.ThrowIfNull(selectionRoot);

        // A copy happens only when the pressed spot itself has selected text, so a right-click
        // elsewhere copies nothing. Only then are selections across the whole root joined, falling
        // back to the local selection if that scan finds none.
        var focusedSelection = GetSelectedText(eventSource);
        if (focusedSelection is null)
        {
            return null;
        }

        return CombineSelectedText(selectionRoot.GetVisualDescendants().OfType<SelectableTextBlock>())
               ?? focusedSelection;
    }

    internal static string? CombineSelectedText(IEnumerable<SelectableTextBlock> textBlocks)
    {
        ArgumentNullException.ThrowIfNull(textBlocks);

        // Blocks keep visual-tree order. For example, selections "a" and "b" in two blocks plus an
        // unselected third give "a", a newline, then "b".
        var selectedSegments = textBlocks
            .Select(textBlock => textBlock.SelectedText)
            .Where(selectedText => !string.IsNullOrEmpty(selectedText))
            .ToList();

        return selectedSegments.Count == 0
            ? null
            : string.Join(Environment.NewLine, selectedSegments);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a second Dispose returns at once and never removes the handler
        // twice.
        _disposed = true;
        _root.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only right-button presses are considered; every other press passes through untouched.
        if (!e.GetCurrentPoint(_root).Properties.IsRightButtonPressed)
        {
            return;
        }

        var selectedText = GetSelectedText(_root, e.Source);
        if (selectedText is null)
        {
            return;
        }

        // Handled is set only when there is text to copy, so presses without a selection carry on
        // normally.
        e.Handled = true;
        SafeTask.FireAndForget(
            CopySelectedTextAsync(selectedText),
            "Copy selected session history text");
    }

    private static SelectableTextBlock? FindSelectableTextBlock(object? eventSource)
    {
        if (eventSource is SelectableTextBlock directTextBlock)
        {
            return directTextBlock;
        }

        if (eventSource is not Visual visual)
        {
            return null;
        }

        return visual.GetVisualAncestors()
            .OfType<SelectableTextBlock>()
            .FirstOrDefault();
    }

    private async Task CopySelectedTextAsync(string selectedText)
    {
        var clipboard = TopLevel.GetTopLevel(_root)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(selectedText);
        // The feedback runs through UiSafe.Do with the root, after the clipboard write finishes;
        // when no clipboard is found, no feedback is shown.
        UiSafe.Do(_root, _showCopiedFeedback);
    }
}
