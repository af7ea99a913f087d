/*
 * Enumerates flowchart directions, node outline shapes and per-node focus states; each enum's
 * first member is its zero default.
 */
using Avalonia;

namespace Melvalin.Avalonia.Chat;

internal enum FlowchartDirection
{
    TopDown,
    LeftRight,
}

internal enum FlowchartNodeShape
{
    Rectangle,
    Rounded,
    Circle,
    Diamond,
    Database,
    Subroutine,
    Hexagon,
    Parallelogram,
}

internal enum FlowchartNodeFocusState
{
    Normal,
    Source,
    Target,
    Dimmed,
}
