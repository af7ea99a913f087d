/*
 * Routes unhandled exceptions from the process, unobserved tasks and the Avalonia UI dispatcher
 * into one path that logs them and sends a background client error report. Each registration
 * method attaches its handlers once, guarded by an interlocked flag. UI-thread exceptions are
 * caught and marked handled, and unobserved task exceptions are marked observed after reporting.
 */
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services
{
    internal static class GlobalExceptionHandler
    {
        private static int _processHandlersRegistered;
        private static int _uiHandlersRegistered;

        public static void RegisterProcessHandlers()
        {
            if (Interlocked.Exchange(ref _processHandlersRegistered, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;
        }

        public static void RegisterUiThreadHandlers()
        {
            // A failed registration resets the flag to 0 so a later call can try again; the
            // process handlers have no such reset.
            if (Interlocked.CompareExchange(ref _uiHandlersRegistered, 1, 0) != 0)
            {
                return;
            }

            try
            {
                Dispatcher.UIThread.UnhandledExceptionFilter += DispatcherUnhandledExceptionFilter;
                Dispatcher.UIThread.UnhandledException += DispatcherUnhandledException;
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _uiHandlersRegistered, 0);
                Report("Dispatcher handler registration failed", ex);
            }
        }

        public static void Report(string source, Exception exception)
        {
            // Cancellations, including derived types such as TaskCanceledException, are neither
            // logged nor sent. An AggregateException that wraps one is still reported.
            if (exception is OperationCanceledException)
            {
                return;
            }

            string errorMessage = $"[{source}] {exception}{Environment.NewLine}";
            LogHelper.Log(errorMessage);
            SendReport(errorMessage);
        }

        private static void DispatcherUnhandledExceptionFilter(object? sender, DispatcherUnhandledExceptionFilterEventArgs e)
        {
            // Keep reports alive regardless of Avalonia's OS-level rethrow setting.
            e.RequestCatch = true;
        }

        private static void DispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Report("UI Thread", e.Exception);
            e.Handled = true;
        }

        private static void CurrentDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                Report("Background Thread", exception);
                return;
            }

            // A non-Exception object is formatted, logged and sent the same way Report does it,
            // while a null object is dropped silently.
            if (e.ExceptionObject == null)
            {
                return;
            }

            string errorMessage = $"[Background Thread] {e.ExceptionObject}{Environment.NewLine}";
            LogHelper.Log(errorMessage);
            SendReport(errorMessage);
        }

        private static void TaskSchedulerUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Report("Task", e.Exception);
            e.SetObserved();
        }

        private static void SendReport(string message)
        {
            try
            {
                // The report runs on the thread pool and is not awaited. The empty catch keeps any
                // failure to start it from escaping an exception handler.
                _ = Task.Run(() => ClientErrorReporter.SendClientErrorWithLogAsync(AppState.UserId, message, 60));
            }
            catch
            {
            }
        }
    }
}
