/*
 * Lists the non-empty .mp4 files directly inside a directory, newest last write time first, as
 * library items carrying a company name parsed from each file name. A missing directory yields an
 * empty list rather than an exception.
 */
using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Loads available MP4 recordings from the local output directory.
/// </summary>
internal static class RecordingLibraryCatalog
{
    public static IReadOnlyList<RecordingLibraryItem> Load(string outputDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        // A relative path resolves against the current working directory.
        var directory = Path.GetFullPath(outputDirectory);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<RecordingLibraryItem>();
        }

        return Directory
            .EnumerateFiles(directory, "*.mp4", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .Where(file => file.Length > 0)
            .OrderByDescending(file => file.LastWriteTime)
            .Select(file => new RecordingLibraryItem(
                file.Name,
                file.FullName,
                file.LastWriteTime,
                file.Length,
                ScreenRecordingFileNameParser.GetCompanyName(file.Name)))
            .ToArray();
    }
}
