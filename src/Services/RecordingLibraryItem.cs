/*
 * Holds one recording's file facts and derives display strings from them: the name without its
 * extension, the time in the current culture's general short format, and a readable size.
 */
using System.Globalization;
using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Describes one recording item shown in the recordings library popup.
/// </summary>
internal sealed record RecordingLibraryItem(
    string FileName,
    string FullPath,
    DateTime RecordedAt,
    long FileSizeBytes,
    string? CompanyName)
{
    public string DisplayName => Path.GetFileNameWithoutExtension(FileName);
    public string RecordedAtText => RecordedAt.ToString("g", CultureInfo.CurrentCulture);
    public string FileSizeText => FormatFileSize(FileSizeBytes);

    private static string FormatFileSize(long byteCount)
    {
        const double kb = 1024;
        const double mb = 1024 * 1024;
        const double gb = 1024 * 1024 * 1024;

        // Picks the largest unit the size reaches, with KB as the floor: 1536 bytes gives "1.5
        // KB", 500 bytes "0.5 KB" and 3221225472 bytes "3 GB".
        var (unit, value) = byteCount switch
        {
            >= (long)gb => ("GB", byteCount / gb),
            >= (long)mb => ("MB", byteCount / mb),
            _ => ("KB", byteCount / kb)
        };

        return string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", value, unit);
    }
}
