/*
 * Detaches a control from its panel, popup or decorator parent on construction, optionally
 * overriding its width, and keeps a closure that reattaches it. Dispose resets the saved width and
 * then runs that closure, so pairing each construction with one Dispose returns the control to
 * where it was.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Melvalin.Avalonia.Controls;

/// <summary>
/// Temporarily moves a reusable child control out of its current Avalonia tree.
/// Dispose restores the original parent, index and width.
/// </summary>
internal sealed class BorrowedMenuControl : IDisposable
{
    private readonly Control _control;
    private readonly Action _restore;
    private readonly double _width;

    public BorrowedMenuControl(Control control, double? width = null)
    {
        _control = control;
        _width = control.Width;

        switch (control.Parent)
        {
            case Panel panel:
                // The index is captured before removal so the control returns to the same position
                // among its siblings.
                var index = panel.Children.IndexOf(control);
                panel.Children.Remove(control);
                _restore = () => panel.Children.Insert(index, control);
                break;

            case Popup popup:
                popup.Child = null;
                _restore = () => popup.Child = control;
                break;

            case Decorator decorator:
                decorator.Child = null;
                _restore = () => decorator.Child = control;
                break;

            // Any other parent, including none, throws, leaving the control untouched.
            default:
                throw new InvalidOperationException(
                    "Menu control must belong to a panel, popup or decorator.");
        }

        if (width != null)
        {
            control.Width = width.Value;
        }
    }

    public void Dispose()
    {
        _control.Width = _width;
        _restore();
    }
}
