/*
 * Runs the desktop app's startup sequence. Initialize registers the Markdown extensions, loads the
 * XAML and applies the theme. OnFrameworkInitializationCompleted then posts RunStartupAsync to the
 * UI thread, which authenticates the user, creates and shows the main window, and starts
 * background jobs (server probe, template sync, account status, login telemetry). If the login
 * telemetry reports that the session is rejected, ReturnToLoginAsync closes the window, waits for
 * the first pass to finish, clears the stored identity and runs startup again without the probe.
 * The shutdown mode stays OnExplicitShutdown while no main window is in place, so closing a window
 * during these transitions does not end the process.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia;

public partial class App : Application
{
    /// <summary>
    /// Static, so RegisterMarkdownExtensions subscribes ConfigurePipeline and registers the math
    /// nodes at most once per process, even if Initialize runs again.
    /// </summary>
    private static bool _markdownExtensionsRegistered;
    /// <summary>
    /// Subscription for the window-opened class handler; it is non-null only after registration on
    /// Windows and blocks a second registration.
    /// </summary>
    private IDisposable? _windowOpenGuard;

    private static async Task ReturnToLoginAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        Views.MainWindow mainWindow,
        Task startupCompleted)
    {
        // If this window is no longer the main window or is no longer open, it has already been
        // torn down or replaced, and returning here prevents a second restart.
        if (!ReferenceEquals(desktop.MainWindow, mainWindow) ||
            !desktop.Windows.Contains(mainWindow))
        {
            return;
        }

        LogHelper.Log("[Startup] Closing the rejected session and returning to login");
        // Switching to explicit shutdown and clearing MainWindow before Close matters here: under
        // OnMainWindowClose, closing the main window would end the app instead of returning to
        // login.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.MainWindow = null;

        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // the window's Closed event.
        var closed = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler onClosed = (_, _) => closed.TrySetResult();

        mainWindow.Closed += onClosed;
        try
        {
            mainWindow.Close();
            await closed.Task;
            // Waits for the first RunStartupAsync pass to reach its finally block, so credentials
            // are not cleared while that pass is still awaiting onboarding or prompts on the
            // closed window.
            await startupCompleted;
        }
        finally
        {
            // Unsubscribes even if an await throws, so the handler does not outlive this call.
            mainWindow.Closed -= onClosed;
        }

        // Clears both the stored user info and the in-memory identity, so the next pass starts
        // without the rejected session.
        UserInfoStore.ClearUserInfo();
        AppState.UserId = string.Empty;
        AppState.Email = string.Empty;
        AppState.NickName = string.Empty;

        LogHelper.Log("[Startup] Local session credentials cleared");
        // probeServers is false, so the server probe from the first pass is not started again.
        await RunStartupAsync(desktop, false);
    }

    public override void Initialize()
    {
        LogHelper.Log("[Startup] Initialize started");
        RegisterMarkdownExtensions();
        AvaloniaXamlLoader.Load(this);
        VelbedexThemeService.Initialize(this);
        ApplicationThemeService.ApplyFromConfig(AppState.Config);
        LogHelper.Log("[Startup] Initialize completed");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        LogHelper.Log("[Startup] Framework initialization completed");
        GlobalExceptionHandler.RegisterUiThreadHandlers();
        RegisterWindowOpenGuard();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // There is no main window yet, so only an explicit Shutdown call or a later switch to
            // OnMainWindowClose can end the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => TaskManagerVisibilityService.StopHelper();

            // Post runs the async flow after this method and the base call return. Its failures
            // are handled inside RunStartupAsync, not by the caller.
            Dispatcher.UIThread.Post(async () =>
            {
                await RunStartupAsync(desktop);
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task RunStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool probeServers = true)
    {
        Views.MainWindow? mainWindow = null;
        // Completed in the finally block whatever the outcome. Login telemetry passes it to
        // ReturnToLoginAsync, which waits on it.
        var startupCompleted = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            LogHelper.Log("[Startup] Startup flow started");

            await StartupOnboardingService.PrepareStartupAsync();
            if (probeServers)
            {
                // The probe runs in the background, in parallel with authentication. Its result is
                // applied later through ApplyStartupServerProbeResult.
                StartStartupServerProbe(desktop);
            }
            TaskManagerVisibilityService.EnsureHelperStarted();

            LogHelper.Log("[Startup] Ensuring authentication");
            var authenticated = await AuthStartupService.EnsureAuthenticatedAsync();
            if (!authenticated)
            {
                LogHelper.Log("[Startup] Authentication was not completed; shutting down");
                desktop.Shutdown();
                return;
            }

            LogHelper.Log(
                "[Startup] Authentication completed. " +
                $"userId={LogSanitizer.ShortId(AppState.UserId)}, " +
                $"email={LogSanitizer.MaskEmail(AppState.Email)}");

            AppState.ReloadRuntimeConfig();
            StartDeferredAiModelsLoad();

            mainWindow = new Views.MainWindow();
            // MainWindow is assigned before the mode switches to OnMainWindowClose. From that
            // point, closing this window shuts the app down.
            desktop.MainWindow = mainWindow;
            await ScreenCaptureProtection.ShowFailureMessageIfNeededAsync(null);
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            mainWindow.Show();
            StartDeferredAssistantTemplateSync(mainWindow);
            mainWindow.StartDeferredStartupServices();
            StartDeferredAccountStatusLoad(mainWindow);
            StartDeferredLoginTelemetry(desktop, mainWindow, startupCompleted.Task);
            await StartupOnboardingService.RunFirstStartAsync(mainWindow);
            // ReturnToLoginAsync clears MainWindow if the session was rejected during onboarding.
            // In that case the session-name prompt is skipped for the closing window.
            if (!ReferenceEquals(desktop.MainWindow, mainWindow))
            {
                return;
            }

            await SessionNamePromptService.ShowAtStartupAsync(mainWindow);

            LogHelper.Log("[Startup] Startup flow completed");
        }
        catch (Exception ex)
        {
            // An exception after the window was replaced is treated as fallout from the return to
            // login: it is only logged, and the app is not shut down.
            if (mainWindow is not null &&
                !ReferenceEquals(desktop.MainWindow, mainWindow))
            {
                LogHelper.Log(
                    "[Startup] Startup interrupted after the main window was replaced",
                    ex);
                return;
            }

            GlobalExceptionHandler.Report("Startup", ex);

            // If the failure came before the window existed, there is nothing to keep open, so the
            // app exits.
            if (mainWindow is null)
            {
                desktop.Shutdown();
                return;
            }

            try
            {
                // Otherwise the app keeps running on the partly started window, showing it if the
                // failure came before Show. If showing also fails, the app exits.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                if (!mainWindow.IsVisible)
                    mainWindow.Show();
            }
            catch (Exception showException)
            {
                GlobalExceptionHandler.Report("Startup fallback", showException);
                desktop.Shutdown();
            }
        }
        finally
        {
            startupCompleted.TrySetResult();
        }
    }

    private static void StartDeferredAiModelsLoad()
    {
        // Uses the runtime config language when it is loaded, and otherwise the "Language" config
        // value, defaulting to "ru".
        var language = AppState.RuntimeConfig?.Language ?? AppState.Config.GetString("Language", "ru");
        AiModelsCache.StartWarmup(AppState.UserId, language);
    }

    private static void StartDeferredAssistantTemplateSync(Views.MainWindow mainWindow)
    {
        SafeTask.Run(async () =>
        {
            LogHelper.Log("[Startup] Synchronizing assistant templates in background");
            var result = await new AssistantTemplateSyncService().SynchronizeAsync().ConfigureAwait(false);

            // If the server load fails, the cached templates stay in effect and any user-facing
            // error goes to the chat. Only a server load refreshes the window's templates, and
            // that refresh is marshalled to the UI thread.
            if (!result.LoadedFromServer)
            {
                LogHelper.Log("[Startup] Cached assistant templates remain active");
                if (!string.IsNullOrWhiteSpace(result.UserFacingErrorMessage))
                {
                    mainWindow.ShowChatSystemMessage(result.UserFacingErrorMessage, SystemMessageType.Error);
                }
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(mainWindow.RefreshAssistantTemplatesFromSavedConfig);
            LogHelper.Log("[Startup] Assistant templates synchronized in background");
        }, "Startup assistant templates");
    }

    private static void StartDeferredAccountStatusLoad(Views.MainWindow mainWindow)
    {
        SafeTask.Run(async () =>
        {
            // The status load starts 300 ms after being queued, on a background task, and asks the
            // window to show the subscription message at startup.
            await Task.Delay(300).ConfigureAwait(false);
            await mainWindow.LoadAccountStatusAsync(showStartupSubscriptionMessage: true).ConfigureAwait(false);
        }, "Startup account status");
    }

    private static void StartDeferredLoginTelemetry(
        IClassicDesktopStyleApplicationLifetime desktop,
        Views.MainWindow mainWindow,
        Task startupCompleted)
    {
        SafeTask.Run(async () =>
        {
            // After a 1500 ms delay the startup login is sent. An AuthenticationRequired result
            // makes the UI thread run ReturnToLoginAsync for this window.
            await Task.Delay(1500).ConfigureAwait(false);
            var result = await LoginTelemetryService.SendStartupLoginAsync(mainWindow)
                .ConfigureAwait(false);
            if (result == StartupLoginResult.AuthenticationRequired)
            {
                await Dispatcher.UIThread.InvokeAsync(
                    () => ReturnToLoginAsync(desktop, mainWindow, startupCompleted));
            }
        }, "Startup doLogin");
    }

    private void RegisterWindowOpenGuard()
    {
        // Registers only on Windows and only once per App instance.
        if (!OperatingSystem.IsWindows() || _windowOpenGuard is not null)
        {
            return;
        }

        // As a class handler, it fires for every Window that opens, so capture protection is
        // applied to each window.
        _windowOpenGuard = Window.WindowOpenedEvent.AddClassHandler<Window>(
            (sender, _) => ScreenCaptureProtection.ProtectBeforeShow(sender));
    }

    private static void RegisterMarkdownExtensions()
    {
        if (_markdownExtensionsRegistered)
        {
            return;
        }

        LiveMarkdown.Avalonia.MarkdownRenderer.ConfigurePipeline +=
            ConfigureMarkdownPipeline;
        LiveMarkdown.Avalonia.MarkdownNode
            .Register<LiveMarkdown.Avalonia.MathInlineNode>();
        LiveMarkdown.Avalonia.MarkdownNode
            .Register<LiveMarkdown.Avalonia.MathBlockNode>();
        _markdownExtensionsRegistered = true;
    }

    internal static void ConfigureMarkdownPipeline(
        Markdig.MarkdownPipelineBuilder builder)
    {
        // Removing Markdig's list parser means lines like "- item" or "1. item" are not built into
        // list blocks.
        builder.BlockParsers.TryRemove<Markdig.Parsers.ListBlockParser>();
    }

    private static void StartStartupServerProbe(
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Builds the candidate server list from the configured ApiWithUserData address.
        var serverUris = ServerUriManager.BeginStartupProbe(
            AppState.Config.GetString("ApiWithUserData", ""));

        SafeTask.Run(async () =>
        {
            Rest.StartupServerProbeResult? result = null;
            try
            {
                result = await Rest.StartupServerProbe
                    .FindAvailableServerAsync(serverUris)
                    .ConfigureAwait(false);
            }
            finally
            {
                // In finally, so the manager's probe state is completed even when the search
                // throws. It gets null when no server was found.
                ServerUriManager.CompleteStartupProbe(result?.ServerUri);
            }

            // Applied at Background priority on the UI thread. If the search threw, the exception
            // leaves the task before this point, so nothing is applied.
            await Dispatcher.UIThread.InvokeAsync(() =>
                    ApplyStartupServerProbeResult(desktop, result),
                DispatcherPriority.Background);
        }, "Startup server probe");
    }

    private static void ApplyStartupServerProbeResult(
        IClassicDesktopStyleApplicationLifetime desktop,
        Rest.StartupServerProbeResult? result)
    {
        var mainWindow = desktop.MainWindow as Views.MainWindow;

        // With no reachable server, the error appears in the chat if the window is visible.
        // Otherwise it is queued in AppState.PendingSystemMessages.
        if (result is null)
        {
            var message = TranslationManager.GetUiTranslation("startup_no_servers_available");
            if (mainWindow is not null && mainWindow.IsVisible)
            {
                mainWindow.ShowChatSystemMessage(message, SystemMessageType.Error);
            }
            else
            {
                AppState.PendingSystemMessages.Enqueue(
                    (message, SystemMessageType.Error));
            }

            return;
        }

        var config = AppState.Config;
        try
        {
            // A false return is logged as keeping the configured localhost address rather than
            // saving the detected one.
            if (config.TrySaveDetectedServer(result.ServerUri))
            {
                LogHelper.Log(
                    "[StartupServerProbe] Saved the selected server to ApiWithUserData.");
            }
            else
            {
                LogHelper.Log(
                    "[StartupServerProbe] Kept the configured localhost address.");
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            LogHelper.Log(
                "[StartupServerProbe] Failed to save the available server.",
                ex);
        }

        // Applies the server's config globally, then lets the main window pick it up. If no main
        // window exists yet, only the global config changes.
        GlobalServerConfig.Instance.SetConfigAndApply(result.Config);
        mainWindow?.ApplyServerConfigFromGlobal();
    }
}
