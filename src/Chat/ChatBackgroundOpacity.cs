/*
 * Builds solid background brushes whose opacity is kept finite and between 0.2 and 1.0. Non-solid
 * brushes pass through, and null becomes transparent.
 */
using System;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

internal static class ChatBackgroundOpacity
{
    public static double Normalize(double opacity)
    {
        // NaN or infinity means fully opaque; 0.05 becomes 0.2 and 1.5 becomes 1.0.
        if (double.IsNaN(opacity) || double.IsInfinity(opacity))
            return 1.0;

        return Math.Clamp(opacity, 0.2, 1.0);
    }

    public static IBrush Apply(IBrush brush, double opacity)
    {
        if (brush is ISolidColorBrush solidBrush)
        {
            return new SolidColorBrush(solidBrush.Color)
            {
                Opacity = Normalize(opacity)
            };
        }

        return brush ?? Brushes.Transparent;
    }

    public static IBrush Create(string color, string fallback, double opacity)
    {
        // If neither string parses, white is used.
        if (!Color.TryParse(color, out var parsedColor)
            && !Color.TryParse(fallback, out parsedColor))
        {
            parsedColor = Colors.White;
        }

        return new SolidColorBrush(parsedColor)
        {
            Opacity = Normalize(opacity)
        };
    }
}
