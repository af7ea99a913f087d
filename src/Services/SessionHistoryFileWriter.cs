/*
 * Writes a file through a callback into a fresh temporary file in the target directory. That file
 * is flushed to disk and then moved over the destination.
 */
namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryFileWriter
{
    public static void Write(string path, bool overwrite, Action<Stream> write)
    {
        var directory = Path.GetDirectoryName(path)!;
        var temporaryPath = Path.Combine(directory, $".history-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(output);
                output.Flush(true);
            }
            // When overwrite is false and the destination exists, Move throws. The finally block
            // still removes the temporary file, and Delete does nothing once the move has
            // succeeded.
            File.Move(temporaryPath, path, overwrite);
        }
        finally { File.Delete(temporaryPath); }
    }
}
