/*
 * Finds, names and writes session-history files under the per-user local application data folder.
 * Save writes one JSON file per date and id into a history subfolder, and the name that
 * GetFileName builds is exactly the shape TryParseFileName accepts. FindFiles collects .json and
 * .txt files from the default folder or a given one. Only when no folder is given does it also add
 * .txt files from history folders under the executable's folder and the current directory.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class LocalSessionHistoryStore
{
    internal const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

    internal static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Const.APP_NAME);

    internal static string DirectoryPath { get; } = Path.Combine(DataDirectory, "history");

    /// <summary>
    /// The executable folder and the working directory, with trailing separators trimmed so that
    /// two spellings of one folder collapse into a single entry under case-insensitive comparison.
    /// </summary>
    internal static IReadOnlyList<string> LegacyRoots { get; } = new[]
        {
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        }
        .Select(Path.TrimEndingDirectorySeparator)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    internal static string FormatTimestamp(DateTime value) =>
        value.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    public static IReadOnlyList<string> FindFiles(string? directory = null)
    {
        var files = EnumerateFiles(directory ?? DirectoryPath, "*.json")
            .Concat(EnumerateFiles(directory ?? DirectoryPath, "*.txt"));

        if (directory is null)
        {
            files = files.Concat(LegacyRoots.SelectMany(root =>
                EnumerateFiles(Path.Combine(root, "history"), "*.txt")));
        }

        // Distinct drops a path that was reached twice, and the case-insensitive sort puts the
        // date-prefixed names in date order.
        return files
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static void Save(DateOnly date, Guid id, SessionHistorySession session, string? directory = null)
    {
        directory ??= DirectoryPath;
        Directory.CreateDirectory(directory);

        var path = Path.Combine(directory, GetFileName(date, id));
        // overwrite is false, so an existing file with the same date and id is not to be replaced
        // by this save.
        SessionHistoryFileWriter.Write(
            path,
            overwrite: false,
            stream => JsonSerializer.Serialize(stream, session));
    }

    /// <summary>
    /// Layout is a 10-character date, a hyphen, the id as 32 hex digits without dashes, then .json:
    /// 10 + 1 + 32 + 5 = 48 characters.
    /// </summary>
    internal static string GetFileName(DateOnly date, Guid id) =>
        string.Concat(
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            $"-{id:N}.json");

    internal static bool TryParseFileName(
        ReadOnlySpan<char> fileName,
        out DateOnly date,
        out Guid id)
    {
        date = default;
        id = default;

        // The checks mirror GetFileName: length 48, a hyphen at index 10, the date in characters
        // 0–9 and the id in characters 11–42. Date can already be set when the id fails to parse,
        // so use the outputs only when this returns true.
        return fileName.Length == 48
               && fileName[10] == '-'
               && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
               && DateOnly.TryParseExact(
                   fileName[..10],
                   "yyyy-MM-dd",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out date)
               && Guid.TryParseExact(fileName.Slice(11, 32), "N", out id);
    }

    private static IEnumerable<string> EnumerateFiles(string directory, string pattern) =>
        Directory.Exists(directory) ? Directory.EnumerateFiles(directory, pattern) : Array.Empty<string>();
}
