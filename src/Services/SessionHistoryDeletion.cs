/*
 * Deletes a set of session history files together with the screenshots their entries reference,
 * and reports success as a bool. Each file is first read through SessionHistoryReader so that its
 * screenshot paths are known before anything is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryDeletion
{
    internal static async Task<bool> TryDeleteAsync(IReadOnlyList<string> historyFiles)
    {
        try
        {
            var filesToDelete = new List<string>();
            var screenshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in historyFiles)
            {
                var document = await SessionHistoryReader.ReadAsync([file]).ConfigureAwait(false);
                // A file is skipped, and therefore kept, only when it yields no days and its name
                // also does not parse as a history file name.
                if (document.Days.Count == 0 && !LocalSessionHistoryStore.TryParseFileName(
                    Path.GetFileName(file),
                    out _,
                    out _))
                    continue;
                filesToDelete.Add(file);
                screenshots.UnionWith(document.Sessions
                    .SelectMany(reference => reference.Session.Entries)
                    .Select(entry => entry.ScreenshotPath)
                    .OfType<string>());
            }

            // Screenshots are removed before the history files, so an I/O failure part-way leaves
            // the files that still point at them; whatever was deleted before the failure stays
            // deleted.
            foreach (var screenshot in screenshots)
                ScreenshotFileStore.DeleteStoredScreenshot(screenshot);
            foreach (var file in filesToDelete)
                File.Delete(file);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogHelper.Log("Could not delete all local session history: " + ex.Message, ex);
            return false;
        }
    }
}
