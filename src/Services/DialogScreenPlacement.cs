/*
 * Resizes and positions a dialog so it fits the working area of its owner's screen and is centred
 * over the owner where there is room. CalculateBounds works in physical pixels, and
 * FitToOwnerScreen converts to and from logical units around it.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Keeps resizable dialogs usable on small displays by fitting the whole window into the owner's screen.
    /// </summary>
    internal static class DialogScreenPlacement
    {
        private const double ScreenMargin = 12;

        public static void FitToOwnerScreen(Window dialog, Window owner)
        {
            // Falls back to the primary screen. Without any screen, or with an empty working area,
            // the dialog is left untouched.
            var screen = owner.Screens.ScreenFromVisual(owner) ?? owner.Screens.Primary;
            if (screen is null || screen.WorkingArea.Width <= 0 || screen.WorkingArea.Height <= 0)
                return;

            var scale = screen.Scaling;
            var ownerBounds = new PixelRect(owner.Position, PixelSize.FromSize(owner.ClientSize, owner.RenderScaling));
            var bounds = CalculateBounds(new Size(dialog.Width, dialog.Height), ownerBounds, screen.WorkingArea, scale);

            var logicalWidth = bounds.Width / scale;
            var logicalHeight = bounds.Height / scale;
            // The minimums are lowered first so they cannot exceed the reduced size and override
            // it.
            dialog.MinWidth = Math.Min(dialog.MinWidth, logicalWidth);
            dialog.MinHeight = Math.Min(dialog.MinHeight, logicalHeight);
            dialog.Width = logicalWidth;
            dialog.Height = logicalHeight;
            // Manual startup location makes the window use the computed Position.
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Position = bounds.Position;
        }

        internal static PixelRect CalculateBounds(
            Size desiredSize,
            PixelRect ownerBounds,
            PixelRect workingArea,
            double scale)
        {
            // The margin is capped at half the shorter side minus one, so at least one pixel is
            // left for the window. Example at scale 1.5: the margin is 18, and a 1400×900 request
            // becomes 2100×1350 px, which shrinks to 1884×1004 on a 1920×1040 area at the origin.
            var margin = Math.Min((int)Math.Ceiling(ScreenMargin * scale), (Math.Min(workingArea.Width, workingArea.Height) - 1) / 2);
            var width = (int)Math.Min(Math.Ceiling(desiredSize.Width * scale), workingArea.Width - 2 * margin);
            var height = (int)Math.Min(Math.Ceiling(desiredSize.Height * scale), workingArea.Height - 2 * margin);
            // The dialog is centred on the owner and then clamped inside the margins. In the
            // example, an owner at (100,50) sized 1200×800 gives left −242 and top −52, and both
            // are clamped to 18.
            var left = Math.Clamp(
                ownerBounds.X + (ownerBounds.Width - width) / 2,
                workingArea.X + margin,
                workingArea.Right - margin - width);
            var top = Math.Clamp(
                ownerBounds.Y + (ownerBounds.Height - height) / 2,
                workingArea.Y + margin,
                workingArea.Bottom - margin - height);

            return new PixelRect(left, top, width, height);
        }
    }
}
