/*
 * Sends a history export to a writer chosen by format. Text is encoded as UTF-8 and written
 * directly, while PDF and Doc output go to their own writers. It also loads a stored screenshot,
 * re-encodes it as PNG and reports its pixel size, so document writers can embed and scale it.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryExportWriter
{
    public static void Write(
        Stream output,
        SessionHistoryExportFormat format,
        IReadOnlyList<SessionHistoryExportParagraph> paragraphs)
    {
        switch (format)
        {
            case SessionHistoryExportFormat.Txt:
                output.Write(Encoding.UTF8.GetBytes(SessionHistoryExportContent.BuildText(paragraphs)));
                break;
            case SessionHistoryExportFormat.Pdf:
                SessionHistoryPdfWriter.Write(output, paragraphs);
                break;
            case SessionHistoryExportFormat.Doc:
                SessionHistoryDocWriter.Write(output, paragraphs);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    internal static Screenshot ReadScreenshot(string path)
    {
        if (!ScreenshotFileStore.IsStoredScreenshot(path))
            throw new FileNotFoundException("Local history screenshot is unavailable.", Path.GetFileName(path));
        // Decode returns null for data it cannot read, and that case throws the same exception
        // type as a missing file.
        using var bitmap = SkiaSharp.SKBitmap.Decode(path) ?? throw new FileNotFoundException(
            "Local history screenshot cannot be read.",
            Path.GetFileName(path));
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return new Screenshot(png.ToArray(), bitmap.Width, bitmap.Height);
    }

    internal sealed record Screenshot(byte[] Png, int Width, int Height)
    {
        /// <summary>
        /// The result never exceeds unitsPerPixel, so small images are not enlarged. For example,
        /// 1600x900 into 400x400 at 0.75 gives min(0.75, 0.25, 0.44) = 0.25.
        /// </summary>
        public double FitScale(double maxWidth, double maxHeight, double unitsPerPixel) =>
            Math.Min(unitsPerPixel, Math.Min(maxWidth / Width, maxHeight / Height));
    }
}
