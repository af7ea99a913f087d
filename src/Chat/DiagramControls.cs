/*
 * Declares view contracts for diagram panning and wheel input at a pointer position, and for
 * updating or clearing pointer hover.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Input;

namespace Melvalin.Avalonia.Chat;

internal interface IDiagramPanZoomView
{
    bool TryBeginPan(Point point);
    void ContinuePan(Point point);
    void EndPan();
    bool TryHandleWheel(Point point, int delta);
}

internal interface IDiagramHoverView
{
    void UpdatePointerHover(Point point);
    void ClearPointerHover();
}
