/*
 * Stores screenshots as PNG files in a screenshots folder under the session data directory and
 * decides whether a given path is one of them. A path counts only if it has an image extension,
 * lies under the current or a legacy screenshots folder, and exists; deletion repeats that check
 * and throws when a folder between the file and its root is a reparse point.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Melvalin.Avalonia.Services;

internal static class ScreenshotFileStore
{
    private static readonly string ScreenshotsDirectoryPath = Path.Combine(
        LocalSessionHistoryStore.DataDirectory,
        "screenshots");

    private static readonly string[] LegacyDirectories = LocalSessionHistoryStore.LegacyRoots
        .Select(root => Path.Combine(root, "screenshots"))
        .ToArray();

    /// <summary>
    /// Case-insensitive, so ".PNG" and ".png" both match.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp",
        ".gif",
        ".bmp"
    };

    public static string DirectoryPath => ScreenshotsDirectoryPath;

    internal static bool IsSupportedExtension(string extension)
    {
        return SupportedExtensions.Contains(extension);
    }

    /// <summary>
    /// Returns null without writing when saving is off or not on Windows 6.1 or later; the name
    /// joins local time to the millisecond with a GUID, so two shots in the same millisecond still
    /// get separate files.
    /// </summary>
    public static string? Save(Bitmap bitmap)
    {
        if (!AppState.RuntimeConfig.SaveScreenShots)
        {
            return null;
        }

        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            return null;
        }

        Directory.CreateDirectory(DirectoryPath);
        string fileName = $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.png";
        string fullPath = Path.Combine(DirectoryPath, fileName);
        bitmap.Save(fullPath, ImageFormat.Png);
        LogHelper.Log($"Screenshot saved: {fullPath}");
        return fullPath;
    }

    public static bool IsStoredScreenshot(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            // Normalising first resolves ".." segments before the containment test; any exception
            // from a malformed path yields false.
            string fullPath = Path.GetFullPath(filePath);
            return SupportedExtensions.Contains(Path.GetExtension(fullPath)) &&
                   (IsUnderDirectory(fullPath, DirectoryPath) ||
                    LegacyDirectories.Any(directory => IsUnderDirectory(fullPath, directory))) &&
                   File.Exists(fullPath);
        }
        catch
        {
            return false;
        }
    }

    internal static void DeleteStoredScreenshot(string filePath)
    {
        if (!IsStoredScreenshot(filePath))
        {
            return;
        }

        var fullPath = Path.GetFullPath(filePath);
        // Walks from the file's folder up to the matching screenshots root and throws if any
        // folder on the way is a junction or symbolic link.
        for (var directory = new FileInfo(fullPath).Directory;
             directory != null &&
             !directory.FullName.Equals(DirectoryPath, StringComparison.OrdinalIgnoreCase) &&
             !LegacyDirectories.Contains(directory.FullName, StringComparer.OrdinalIgnoreCase);
             directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The screenshot path traverses a redirected folder.");
            }
        }

        File.Delete(fullPath);
    }

    /// <summary>
    /// A rooted relative result (another drive) or one starting with ".." lies outside; against
    /// C:\data\screenshots, C:\data\screenshots\a.png gives "a.png" while C:\data\x.png gives
    /// "..\x.png".
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var relative = Path.GetRelativePath(directory, path);
        return !Path.IsPathRooted(relative) &&
               !relative.Equals("..", StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
