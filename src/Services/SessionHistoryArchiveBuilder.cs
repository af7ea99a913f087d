/*
 * Builds a zip archive of session history in memory and returns its bytes. The first pass puts
 * each existing .txt path into its own entry, stripping screenshot reference lines when
 * SessionScreenshotReference finds any. The second pass reads the .json paths through
 * SessionHistoryReader and writes one statistics text entry per day. Cancellation is checked for
 * each .txt path and passed on to the reads and writes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Existing .txt files go into the zip, each entry named by file name alone; the .json sessions
/// that the program saves go in as text of the same form, one entry per day. Other paths are
/// skipped.
/// </summary>
internal static class SessionHistoryArchiveBuilder
{
    public static async Task<byte[]> CreateZipAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the archive is disposed at the end of this
        // block; that disposal writes the zip's central directory, so it must happen before
        // ToArray.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var path in filePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var entry = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Fastest);
                await using var entryStream = entry.Open();
                // The whole file is read only to look for references; a file without any is then
                // copied byte for byte from disk, keeping its original encoding.
                var content = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
                if (!SessionScreenshotReference.ContainsReferences(content))
                {
                    await using var source = File.OpenRead(path);
                    await source.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var safeContent = SessionScreenshotReference.RemoveReferenceLines(content);
                // UTF-8 without a BOM; leaveOpen leaves the entry stream to its own using, and the
                // flush pushes buffered text into the entry before that stream closes.
                await using var writer = new StreamWriter(
                    entryStream,
                    new UTF8Encoding(false),
                    bufferSize: 81920,
                    leaveOpen: true);
                await writer.WriteAsync(safeContent.AsMemory(), cancellationToken).ConfigureAwait(false);
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            var saved = await SessionHistoryReader.ReadAsync(
                filePaths.Where(path => string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)),
                cancellationToken).ConfigureAwait(false);
            foreach (var day in saved.Days)
            {
                // The entry name is the day's date in yyyy-MM-dd form plus .txt, and its text
                // comes from SessionHistoryStatisticsTextBuilder.
                var entry = zip.CreateEntry(day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt", CompressionLevel.Fastest);
                await using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                await writer.WriteAsync(SessionHistoryStatisticsTextBuilder.Build(day).AsMemory(), cancellationToken).ConfigureAwait(false);
            }
        }

        return memory.ToArray();
    }
}
