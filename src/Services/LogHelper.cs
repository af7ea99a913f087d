/*
 * Appends timestamped messages, with any exception text, to one log file per run in a "log" folder
 * under the application directory. The latest 500 entries are also kept in memory for
 * GetLastLogLinesFromBuffer. One lock orders file writes and buffer changes across threads.
 */
using System.Globalization;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal static class LogHelper
{
    private const int MaxLogBufferSize = 500;
    private static readonly object Sync = new();
    private static readonly string LogDir = Path.Combine(AppContext.BaseDirectory, "log");
    /// <summary>
    /// The file name is fixed when the type is initialized, so every message of a run goes to the
    /// same file.
    /// </summary>
    private static readonly string LogPath = Path.Combine(LogDir, DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss", CultureInfo.InvariantCulture) + ".log");
    private static readonly Queue<string> LogBuffer = new();

    public static void Log(string message, Exception? exception = null)
    {
        // Any failure is swallowed, so Log does not throw to callers; an entry whose file write
        // fails never reaches the buffer.
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDir);
                var value = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
                if (exception is not null)
                {
                    value += $"{Environment.NewLine}{exception}";
                }

                File.AppendAllText(LogPath, value + Environment.NewLine, Encoding.UTF8);
                LogBuffer.Enqueue(value);
                while (LogBuffer.Count > MaxLogBufferSize)
                {
                    LogBuffer.Dequeue();
                }
            }
        }
        catch
        {
        }
    }

    public static string CurrentLogFile => LogPath;

    internal static string? GetLastLogLinesFromBuffer(int lineCount)
    {
        lock (Sync)
        {
            if (LogBuffer.Count == 0)
            {
                return null;
            }

            // An entry that carries an exception spans several text lines but counts as one toward
            // lineCount.
            var lines = LogBuffer.TakeLast(lineCount).ToArray();
            return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
        }
    }
}
