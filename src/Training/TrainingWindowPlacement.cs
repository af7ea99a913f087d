using System;
using Avalonia;

namespace Melvalin.Avalonia.Training;

/// <summary>
/// Chooses where the tour window goes beside the highlighted control: to its right, else its left,
/// else below, else above, always kept inside the working area.
/// </summary>
internal static class TrainingWindowPlacement
{
    public static PixelPoint Calculate(
        PixelSize windowSize,
        PixelRect ownerBounds,
        PixelRect targetBounds,
        PixelRect workingArea,
        int gap,
        int edgeMargin)
    {
        var minX = workingArea.X + edgeMargin;
        var minY = workingArea.Y + edgeMargin;
        var maxX = Math.Max(minX, workingArea.Right - edgeMargin - windowSize.Width);
        var maxY = Math.Max(minY, workingArea.Bottom - edgeMargin - windowSize.Height);
        var centeredY = targetBounds.Y + (targetBounds.Height - windowSize.Height) / 2;
        var centeredX = targetBounds.X + (targetBounds.Width - windowSize.Width) / 2;

        // The window goes outside the owner where it fits, so it does not cover the main window.
        var right = Math.Max(ownerBounds.Right, targetBounds.Right) + gap;
        var left = Math.Min(ownerBounds.X, targetBounds.X) - gap - windowSize.Width;
        PixelPoint candidate;
        if (right + windowSize.Width <= workingArea.Right - edgeMargin)
            candidate = new PixelPoint(right, centeredY);
        else if (left >= minX)
            candidate = new PixelPoint(left, centeredY);
        else if (targetBounds.Bottom + gap + windowSize.Height <= workingArea.Bottom - edgeMargin)
            candidate = new PixelPoint(centeredX, targetBounds.Bottom + gap);
        else
            candidate = new PixelPoint(centeredX, targetBounds.Y - gap - windowSize.Height);

        return new PixelPoint(Math.Clamp(candidate.X, minX, maxX), Math.Clamp(candidate.Y, minY, maxY));
    }
}
