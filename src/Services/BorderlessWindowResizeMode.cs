/*
 * Switches a window between resizable with only a border and fixed with no decorations, from one
 * flag; a null window throws.
 */
using Avalonia.Controls;
using System;

namespace Melvalin.Avalonia.Services;

internal static class BorderlessWindowResizeMode
{
    public static void Apply(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.CanResize = enabled;
        window.WindowDecorations = enabled
            ? WindowDecorations.BorderOnly
            : WindowDecorations.None;
    }
}
