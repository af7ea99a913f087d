/*
 * Starts or observes background work so that its exceptions are reported through
 * GlobalExceptionHandler instead of being lost. Actions are queued straight to the thread pool.
 * Task-returning work goes through ObserveAsync, which awaits it, reports failures and treats
 * cancellation as a normal outcome. Each report carries a label that BuildContext builds from a
 * fixed prefix and the caller's optional context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services
{
    internal static class SafeTask
    {
        public static void Run(Action action, string? context = null)
        {
            if (action == null)
                return;

            // Unlike the task paths, an OperationCanceledException thrown by the action is
            // reported like any other exception.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    GlobalExceptionHandler.Report(BuildContext("SafeTask.Run Action", context), ex);
                }
            });
        }

        public static void Run(Func<Task> func, string? context = null)
        {
            if (func == null)
                return;

            try
            {
                // Task.Run puts the whole delegate on the thread pool, so even throws before its
                // first await land in the task and reach ObserveAsync.
                _ = ObserveAsync(Task.Run(func), BuildContext("SafeTask.Run Func", context));
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.Report(BuildContext("SafeTask.Run Func Immediate", context), ex);
            }
        }

        public static void FireAndForget(Task task, string? context = null)
        {
            if (task == null)
                return;

            _ = ObserveAsync(task, BuildContext("SafeTask.FireAndForget", context));
        }

        public static void FireAndForget(Func<Task> func, string? context = null)
        {
            if (func == null)
                return;

            try
            {
                // func runs here on the caller's thread, so a throw before its first await
                // surfaces from this call rather than from the task; a null returned task is
                // ignored.
                FireAndForget(func(), context);
            }
            catch (OperationCanceledException)
            {
                // Отмена долгой операции и приложения — не авария.
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.Report(BuildContext("SafeTask.FireAndForget Func Immediate", context), ex);
            }
        }

        private static async Task ObserveAsync(Task task, string context)
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the caller's context. This
                // method catches every exception, so the discarded task it returns never faults.
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Отмена долгой операции и приложения — не авария.
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.Report(context, ex);
            }
        }

        private static string BuildContext(string prefix, string? context)
        {
            // Prefix "SafeTask.FireAndForget" with context "load" gives "SafeTask.FireAndForget
            // [load]"; a blank context leaves the prefix alone.
            return string.IsNullOrWhiteSpace(context)
                ? prefix
                : prefix + " [" + context + "]";
        }
    }
}
