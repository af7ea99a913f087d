/*
 * On Windows, and unless CheckSingleInstance is turned off in the config, ends other running
 * processes that use the same executable file. A named mutex built from a SHA-256 hash of the
 * executable path serializes startups of that executable within the user's session. Candidates are
 * found by process name and then kept only if their executable path matches. Any failure along the
 * way, such as an unreadable path, a gate timeout or a failed kill, is logged or skipped so that
 * startup goes on.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal static class SingleInstanceStartupService
{
    /// <summary>
    /// The wait on the gate is capped, so a stuck holder delays startup by at most 10 seconds.
    /// </summary>
    private static readonly TimeSpan StartupGateTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromSeconds(5);

    public static void KillOtherInstancesIfEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (!AppState.Config.GetBool("CheckSingleInstance", true))
        {
            LogHelper.Log("[Startup] Single instance check skipped by config");
            return;
        }

        using var currentProcess = Process.GetCurrentProcess();
        var currentPath = GetExecutablePath(currentProcess);
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            LogHelper.Log("[Startup] Single instance check skipped: current executable path is unavailable");
            return;
        }

        var startupGateName = BuildStartupGateName(currentPath);
        // The mutex is created without initial ownership; ownership comes only from the WaitOne
        // below.
        using var startupGate = new Mutex(false, startupGateName);
        var acquired = false;
        try
        {
            try
            {
                acquired = startupGate.WaitOne(StartupGateTimeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its last holder exited without releasing it. The wait
                // still grants ownership, so it is treated as acquired.
                acquired = true;
            }

            if (!acquired)
            {
                LogHelper.Log("[Startup] Single instance check skipped: startup gate timeout");
                // On timeout, other instances are left running instead of blocking startup.
                return;
            }

            KillProcessesWithSameExecutablePath(currentProcess.Id, currentProcess.ProcessName, currentPath);
        }
        finally
        {
            if (acquired)
            {
                try
                {
                    // Exceptions from the release are ignored so they cannot escape the startup
                    // path.
                    startupGate.ReleaseMutex();
                }
                catch
                {
                }
            }
        }
    }

    private static void KillProcessesWithSameExecutablePath(
        int currentProcessId,
        string currentProcessName,
        string currentPath)
    {
        // Name matching alone would also catch other installs, so the executable path is compared
        // as well. A process whose path cannot be read returns null and never matches.
        foreach (var process in Process.GetProcessesByName(currentProcessName))
        {
            // Every Process returned by the lookup is disposed, including the current one, which
            // is skipped.
            using (process)
            {
                if (process.Id == currentProcessId)
                {
                    continue;
                }

                var processPath = GetExecutablePath(process);
                if (!string.Equals(processPath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                KillProcess(process, processPath);
            }
        }
    }

    private static void KillProcess(Process process, string processPath)
    {
        try
        {
            if (process.HasExited)
            {
                return;
            }

            LogHelper.Log($"[Startup] Killing previous instance. pid={process.Id}, path={processPath}");
            // The whole process tree is killed. If it has not exited after 5 seconds, this is only
            // logged and the loop continues.
            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit((int)ProcessExitTimeout.TotalMilliseconds))
            {
                LogHelper.Log($"[Startup] Previous instance did not exit within timeout. pid={process.Id}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Startup] Failed to kill previous instance. pid={SafeGetProcessId(process)}", ex);
        }
    }

    private static string? GetExecutablePath(Process process)
    {
        try
        {
            // Reading MainModule can throw for processes this process cannot inspect; those give
            // null.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static int SafeGetProcessId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch
        {
            // -1 is a placeholder used only in the log message when the Id cannot be read.
            return -1;
        }
    }

    private static string BuildStartupGateName(string executablePath)
    {
        // Upper-casing makes paths that differ only in letter case share one mutex. The hex hash
        // keeps backslashes from the path out of the name.
        var normalizedPath = executablePath.ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath)));
        // The Local\ prefix scopes the mutex to the current user's session.
        return "Local\\" + Const.APP_NAME + ".SingleInstanceStartup." + hash;
    }
}
