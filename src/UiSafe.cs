using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;

/// <summary>
/// Entry points never throw for null inputs or dispatch failures; they skip the work or return a
/// fallback instead.
/// </summary>
public static class UiSafe
{
    public static void Do(AvaloniaObject? owner, Action action, DispatcherPriority priority = default)
    {
        // A null owner means nothing runs, even when action is set.
        if (owner is null || action is null)
        {
            return;
        }

        Do(action, priority);
    }

    public static void Do(Action? action, DispatcherPriority priority = default)
    {
        if (action is null)
        {
            return;
        }

        // On the UI thread the action runs synchronously and ignores priority.
        if (Dispatcher.UIThread.CheckAccess())
        {
            RunAction(action);
            return;
        }

        try
        {
            Dispatcher.UIThread.Post(() => RunAction(action), priority);
        }
        catch
        {
            // UI may already be gone during shutdown.
        }
    }

    /// <summary>
    /// Despite the name, this posts without waiting and returns nothing to await.
    /// </summary>
    public static void DoAsync(AvaloniaObject? owner, Action action, DispatcherPriority priority = default)
        => Do(owner, action, priority);

    public static async Task DoAndWaitAsync(Action? action, DispatcherPriority priority = default, System.Threading.CancellationToken cancellationToken = default)
    {
        // An already-cancelled token skips the action entirely; the token is not passed to the
        // dispatcher.
        if (action is null || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            RunAction(action);
            return;
        }

        try
        {
            await Dispatcher.UIThread.InvokeAsync(() => RunAction(action), priority);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogHelper.Log("UI invoke failed: " + ex.Message, ex);
        }
    }

    public static T? Do<T>(AvaloniaObject? owner, Func<T>? func, DispatcherPriority priority = default, Func<T?>? fallbackFactory = null)
    {
        if (owner is null || func is null)
        {
            return CreateFallback(fallbackFactory);
        }

        return Do(func, priority, fallbackFactory);
    }

    public static T? Do<T>(Func<T>? func, DispatcherPriority priority = default, Func<T?>? fallbackFactory = null)
    {
        if (func is null)
        {
            return CreateFallback(fallbackFactory);
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            return RunFunc(func, fallbackFactory);
        }

        try
        {
            // Blocks the calling thread until the UI thread has run func; a caller that the UI
            // thread is itself waiting on would never return. Exceptions from func or dispatch are
            // logged and turned into the fallback.
            return Dispatcher.UIThread.InvokeAsync(func, priority).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogHelper.Log("UI function failed: " + ex.Message, ex);
            return CreateFallback(fallbackFactory);
        }
    }

    public static void Do(AvaloniaObject? owner, Func<Task>? asyncAction, DispatcherPriority priority = default)
    {
        if (owner is null || asyncAction is null)
        {
            return;
        }

        Do(asyncAction, priority);
    }

    public static void Do(Func<Task>? asyncAction, DispatcherPriority priority = default)
    {
        if (asyncAction is null)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            RunAsyncAction(asyncAction);
            return;
        }

        try
        {
            // Fire-and-forget: the posted delegate returns no task to the caller, so completion
            // and failures are not observable here.
            Dispatcher.UIThread.Post(async () => await RunAsyncAction(asyncAction), priority);
        }
        catch
        {
            // UI may already be gone during shutdown.
        }
    }

    private static async Task RunAsyncAction(Func<Task> asyncAction)
    {
        try
        {
            // Exceptions from the async action are swallowed without logging, unlike RunAction and
            // RunFunc.
            await asyncAction();
        }
        catch
        {
        }
    }

    private static void RunAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogHelper.Log("UI action failed: " + ex.Message, ex);
        }
    }

    private static T? RunFunc<T>(Func<T> func, Func<T?>? fallbackFactory)
    {
        try
        {
            return func();
        }
        catch (Exception ex)
        {
            LogHelper.Log("UI function failed: " + ex.Message, ex);
            return CreateFallback(fallbackFactory);
        }
    }

    private static T? CreateFallback<T>(Func<T?>? fallbackFactory)
    {
        if (fallbackFactory is null)
        {
            return default;
        }

        try
        {
            // The fallback factory always runs on the UI thread, like func, so it may touch UI
            // objects; if that fails too, default is returned.
            return Dispatcher.UIThread.CheckAccess()
                ? fallbackFactory()
                : Dispatcher.UIThread.InvokeAsync(fallbackFactory).GetAwaiter().GetResult();
        }
        catch
        {
            return default;
        }
    }
}
