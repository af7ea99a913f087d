/*
 * Declares the controller's input element field, which is read-only and so set only during
 * construction.
 */
using Avalonia.Input;

namespace Melvalin.Avalonia.Views;

internal sealed partial class WindowBodyDragController
{
    private readonly InputElement _gestureSurface;
}
