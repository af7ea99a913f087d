using System.Diagnostics;
using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Windows only: runs the helper program that keeps the app's process out of Task Manager's list,
/// when the build ships it in plugins/windows. Elsewhere, and without the helper, it does nothing.
/// </summary>
internal static class TaskManagerVisibilityService
{
    private static Process? _helper;

    private static string HelperPath => Path.Combine(AppContext.BaseDirectory, "plugins", "windows", "taskmanager-helper.exe");

    public static void EnsureHelperStarted()
    {
        if (!OperatingSystem.IsWindows() || !AppState.Config.GetBool("HideInTaskManager", false) || _helper is { HasExited: false } || !File.Exists(HelperPath))
            return;

        try
        {
            _helper = Process.Start(new ProcessStartInfo(HelperPath, Environment.ProcessId.ToString()) { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[TaskManager] Helper did not start: {ex.Message}", ex);
        }
    }

    public static void StopHelper()
    {
        try
        {
            if (_helper is { HasExited: false })
                _helper.Kill();
        }
        catch (InvalidOperationException)
        {
        }

        _helper = null;
    }
}
