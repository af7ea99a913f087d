/*
 * Reports the signed-in user's client start and logout to the REST server and acts on the server's
 * text reply. On start, SendStartupLoginAsync collects a machine fingerprint and protects it with
 * a secret key from the server config. It posts user, settings and environment data to /doLogin
 * with the saved bearer token. HandleServerResponseAsync then reads the reply and may continue,
 * ask for sign-in again, show news, or show an update notice and shut the app down. When start may
 * continue, an expired-subscription restore offer is checked in the background and the user's
 * choice is posted back. Dialogs and window lookups run on the Avalonia UI thread, and
 * LogSanitizer shortens ids, emails and replies before they are logged.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Utils;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal static class LoginTelemetryService
{
    /// <summary>
    /// Reply prefixes are matched case-sensitively at the very start of the trimmed reply; the text
    /// after them, with leading spaces removed, is what the user sees.
    /// </summary>
    private const string UpdatePrefix = "[UPDATE]";
    private const string NewsPrefix = "[NEWS]";
    private const string StartupLoginServerUnavailableMessage = "Сервер недоступен (скорее всего сетевая проблема)";
    /// <summary>
    /// These are the exact texts, after trimming, that can follow the update prefix to mean the
    /// saved session is rejected; any other text after that prefix is handled as an update notice.
    /// </summary>
    private const string UserNotFoundMessage = "Пользователь не найден. Войдите в аккаунт заново.";
    private const string EnglishUserNotFoundMessage = "User not found. Please sign in again.";
    /// <summary>
    /// One shared client from the provider is used for every request made by this class.
    /// </summary>
    private static readonly System.Net.Http.HttpClient HttpClient = HttpClientProvider.GetClient();

    public static async Task<StartupLoginResult> SendStartupLoginAsync(MainWindow? mainWindow = null)
    {
        // Without authentication nothing is sent, and the caller gets Stopped, the same result as
        // a failure.
        if (!AppState.IsAuthenticated)
        {
            LogHelper.Log("[LoginTelemetry] doLogin skipped: user is not authenticated");
            return StartupLoginResult.Stopped;
        }

        try
        {
            var runtimeConfig = GetRuntimeConfig();
            LogHelper.Log(
                $"[LoginTelemetry] doLogin started. userId={LogSanitizer.ShortId(AppState.UserId)}, email={LogSanitizer.MaskEmail(AppState.Email)}, host={ServerUriManager.RestServerUri}");
            var fingerprint = await ComputerDataUtils.CollectFingerprintAsync().ConfigureAwait(false);
            // The VM flag is stored in AppState so the later logout payload reports the same
            // value.
            AppState.VmDetected = fingerprint.VmDetected;
            var clientOs = ClientEnvironmentService.GetClientOperatingSystem();
            // The key can be null when none is cached and the config fetch fails; the protected id
            // is still built, and the log records only whether it is missing or created, never its
            // value.
            var secretKey = await GetSystemIdSecretKeyAsync().ConfigureAwait(false);
            var protectedSystemId = ComputerDataUtils.CreateProtectedSystemId(fingerprint, secretKey);
            LogHelper.Log($"[LoginTelemetry] Protected system id {(string.IsNullOrWhiteSpace(protectedSystemId) ? "missing" : "created")}");
            // The model fields are always sent as null, and config is a reduced settings snapshot
            // rather than the whole configuration.
            var loginData = new
            {
                userId = AppState.UserId,
                nickName = AppState.NickName,
                email = AppState.Email,
                language = TranslationManager.GetCurrentLanguageTag(),
                config = BuildConfigSubset(runtimeConfig),
                appVersion = Const.VERSION,
                domain = ClientDomainSettings.CurrentDomain,
                modelName = (string?)null,
                modelVersion = (string?)null,
                modelPath = (string?)null,
                systemId = protectedSystemId,
                clientOs,
                vmDetected = AppState.VmDetected
            };

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Passing a factory lets the retry helper call SendLoginAsync again, and each call
            // builds its own request message.
            using var response = await HttpRetryHelper.RunWithRetryAsync(() => SendLoginAsync(loginData)).ConfigureAwait(false);
            stopwatch.Stop();
            // A null body becomes an empty string, which HandleServerResponseAsync treats as
            // success.
            var result = (await response.Content.ReadAsStringAsync().ConfigureAwait(false))?.Trim() ?? string.Empty;
            LogHelper.Log(
                $"[LoginTelemetry] doLogin finished. " +
                $"elapsedMs={stopwatch.ElapsedMilliseconds}, " +
                $"response={LogSanitizer.Truncate(result, 300)}");

            var startupResult = await HandleServerResponseAsync(result).ConfigureAwait(false);
            if (startupResult == StartupLoginResult.Continue)
            {
                // The restore check is not awaited, so the start result is returned without
                // waiting for the server or a dialog; it runs only when start may continue.
                SafeTask.FireAndForget(
                    CheckAndShowExpireRestoreAsync(mainWindow),
                    "Startup checkExpireRestore");
            }

            return startupResult;
        }
        catch (Exception ex) when (IsNetworkOrServerUnavailable(ex))
        {
            // Only connection failures and timeouts show an error chat message; any other
            // exception is just logged below, and both paths end in Stopped.
            LogHelper.Log($"[LoginTelemetry] doLogin network/server unavailable: {ex.Message}", ex);
            await ShowStartupLoginServerUnavailableAsync(mainWindow).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[LoginTelemetry] doLogin failed: {ex.Message}", ex);
        }

        return StartupLoginResult.Stopped;
    }

    public static async Task SendLogoutAsync()
    {
        // Logout depends only on a non-blank user id, not on AppState.IsAuthenticated.
        if (string.IsNullOrWhiteSpace(AppState.UserId))
        {
            LogHelper.Log("[LoginTelemetry] doLogout skipped: user id is empty");
            return;
        }

        try
        {
            var clientOs = ClientEnvironmentService.GetClientOperatingSystem();
            LogHelper.Log($"[LoginTelemetry] doLogout started. userId={LogSanitizer.ShortId(AppState.UserId)}, host={ServerUriManager.RestServerUri}");
            var logoutData = new
            {
                userId = AppState.UserId,
                nickName = AppState.NickName,
                appVersion = Const.VERSION,
                domain = ClientDomainSettings.CurrentDomain,
                clientOs,
                vmDetected = AppState.VmDetected
            };

            // Failures, including those left after retries, are logged and swallowed, so logout
            // never throws to its caller; the reply is only logged.
            using var response = await HttpRetryHelper.RunWithRetryAsync(
                () => HttpClient.PostAsJsonAsync(new Uri(new Uri(Const.REST_SERVER_URI), "/doLogout"), logoutData)).ConfigureAwait(false);
            var result = (await response.Content.ReadAsStringAsync().ConfigureAwait(false))?.Trim() ?? string.Empty;
            LogHelper.Log($"[LoginTelemetry] doLogout finished. response={LogSanitizer.Truncate(result, 300)}");
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[LoginTelemetry] doLogout failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Mixes typed values from the runtime configuration with raw flags read from the config store,
    /// each with its own default when missing: IsTopMost defaults to true and the other flags to
    /// false. Enum values are sent as their names.
    /// </summary>
    private static object BuildConfigSubset(RuntimeConfiguration config)
    {
        return new
        {
            recognizeMode = config.RecognizeMode.ToString(),
            appMode = config.AppMode.ToString(),
            HoverAnswerEnabled = AppState.Config.GetBool("HoverAnswerEnabled", false),
            ShowInTaskBar = AppState.Config.GetBool("ShowInTaskBar", false),
            fontSize = config.FontSize,
            Transparent = AppState.Config.GetBool("Transparent", false),
            IsTopMost = AppState.Config.GetBool("IsTopMost", true),
            sttModel = config.SttModel.ToString(),
            multiLangModelMode = config.MultiLangModelMode.ToString(),
            developerMode = config.DeveloperMode.ToString()
        };
    }

    private static RuntimeConfiguration GetRuntimeConfig()
    {
        // The cached runtime config is used, and it is reloaded only when AppState has none.
        return AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
    }

    private static async Task<string?> GetSystemIdSecretKeyAsync()
    {
        // A non-blank cached key avoids a network call. Otherwise the server config is fetched and
        // applied globally, so later calls find the key cached, and its key is returned.
        var cachedSecretKey = GlobalServerConfig.Instance.Config.SecretKey;
        if (!string.IsNullOrWhiteSpace(cachedSecretKey))
        {
            return cachedSecretKey;
        }

        try
        {
            var serverConfig = await ServerConfigRestService.GetServerConfigAsync().ConfigureAwait(false);
            GlobalServerConfig.Instance.SetConfigAndApply(serverConfig);
            return serverConfig.SecretKey;
        }
        catch (Exception ex)
        {
            // A failed fetch is not rethrown, so login goes on with a null key.
            LogHelper.Log($"[LoginTelemetry] Failed to load system id secret_key: {ex.Message}", ex);
            return null;
        }
    }

    private static bool IsNetworkOrServerUnavailable(Exception ex)
    {
        if (ex is TaskCanceledException)
        {
            // A cancellation counts as unavailability only when ServerUriManager classifies it as
            // a connection problem or timeout.
            return ServerUriManager.IsConnectionOrTimeout(ex);
        }

        // An HttpRequestException without a status code means no HTTP response arrived; one that
        // carries a status code is handled as an ordinary failure.
        return ex is HttpRequestException httpRequestException && !httpRequestException.StatusCode.HasValue;
    }

    private static async Task ShowStartupLoginServerUnavailableAsync(MainWindow? mainWindow)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Falls back to the desktop main window when the caller passed none; with neither, the
            // message is not shown and only a log entry is written.
            var targetWindow = mainWindow ?? GetMainWindow() as MainWindow;
            if (targetWindow == null)
            {
                LogHelper.Log("[LoginTelemetry] Cannot show doLogin server unavailable message: main window not found");
                return;
            }

            targetWindow.ShowChatSystemMessage(StartupLoginServerUnavailableMessage, SystemMessageType.Error);
        });
    }

    internal static async Task<StartupLoginResult> HandleServerResponseAsync(string? result)
    {
        // Trace of the branches: a blank reply or "ok" in any case continues. "[UPDATE] User not
        // found. Please sign in again." asks for sign-in. "[UPDATE] text" shows the text, shuts
        // down and stops. "[NEWS] text" shows the text and continues. Any other reply continues
        // silently.
        if (string.IsNullOrWhiteSpace(result) || string.Equals(result, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return StartupLoginResult.Continue;
        }

        // This check must come before the update branch, because the session-rejected replies also
        // start with the update prefix and would otherwise shut the app down.
        if (IsAuthenticationRequired(result))
        {
            LogHelper.Log("[LoginTelemetry] Saved session rejected by server; authentication is required");
            return StartupLoginResult.AuthenticationRequired;
        }

        if (result.StartsWith(UpdatePrefix, StringComparison.Ordinal))
        {
            var message = result[UpdatePrefix.Length..].TrimStart();
            var title = TranslationManager.GetUiTranslation("update_title");
            LogHelper.Log($"[LoginTelemetry] Update required by server. message={LogSanitizer.Truncate(message, 300)}");
            // Shutdown follows the message; when an owner window exists, the dialog is awaited
            // until the user closes it.
            await ShowServerMessageAsync(title, message).ConfigureAwait(false);
            await ShutdownApplicationAsync().ConfigureAwait(false);
            return StartupLoginResult.Stopped;
        }

        if (result.StartsWith(NewsPrefix, StringComparison.Ordinal))
        {
            var message = result[NewsPrefix.Length..].TrimStart();
            LogHelper.Log($"[LoginTelemetry] Server news: {LogSanitizer.Truncate(message, 300)}");
            await ShowServerMessageAsync(TranslationManager.GetUiTranslation("message_title"), message).ConfigureAwait(false);
        }

        return StartupLoginResult.Continue;
    }

    internal static bool IsAuthenticationRequired(string? result)
    {
        // True only for the update prefix followed by exactly one of the two session texts after
        // trimming. For example, "[UPDATE]  User not found. Please sign in again. " matches, while
        // a lower-case prefix does not.
        return result?.StartsWith(UpdatePrefix, StringComparison.Ordinal) == true &&
               (result[UpdatePrefix.Length..].Trim() is UserNotFoundMessage or EnglishUserNotFoundMessage);
    }

    private static async Task<System.Net.Http.HttpResponseMessage> SendLoginAsync(object loginData)
    {
        // A request message can be sent only once, so a new one, with the token read again, is
        // built on every call.
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(Const.REST_SERVER_URI), "/doLogin"))
        {
            Content = JsonContent.Create(loginData)
        };

        try
        {
            // With no saved token, the request goes out without an Authorization header.
            var token = UserInfoStore.LoadUserInfo()?.Token;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            return await HttpClient.SendAsync(request).ConfigureAwait(false);
        }
        finally
        {
            request.Dispose();
        }
    }

    private static async Task CheckAndShowExpireRestoreAsync(MainWindow? mainWindow)
    {
        // The user id is captured once, so the query, the posted choice and the refresh all use
        // the same id even if AppState changes meanwhile.
        var userId = AppState.UserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            LogHelper.Log("[LoginTelemetry] checkExpireRestore skipped: user id is empty");
            return;
        }

        try
        {
            LogHelper.Log($"[LoginTelemetry] checkExpireRestore started. userId={LogSanitizer.ShortId(userId)}");
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // The id is escaped into the query string; a blank reply means there is no offer
                // to show.
                var requestUri = new Uri(new Uri(Const.REST_SERVER_URI), $"/checkExpireRestore?userId={Uri.EscapeDataString(userId)}");
                return HttpClient.GetAsync(requestUri);
            }).ConfigureAwait(false);

            var result = (await response.Content.ReadAsStringAsync().ConfigureAwait(false))?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(result))
            {
                LogHelper.Log("[LoginTelemetry] checkExpireRestore finished: no restore prompt");
                return;
            }

            LogHelper.Log($"[LoginTelemetry] Expire restore prompt received. message={LogSanitizer.Truncate(result, 300)}");
            var ok = await ShowExpireRestoreDialogAsync(mainWindow, result).ConfigureAwait(false);
            // Null means no owner window was found, so no choice is posted; a dismissed dialog
            // counts as a refusal and is posted as false.
            if (ok is null)
            {
                return;
            }

            await SendExpireRestoreChoiceAsync(userId, ok.Value).ConfigureAwait(false);
            // After OK the main window's status, loaded before the offer, is loaded again from the
            // refreshed subscriptions so it shows the restored one.
            if (ok.Value && mainWindow != null)
            {
                await SubscriptionService.RefreshSubscriptionsAsync(userId).ConfigureAwait(false);
                await mainWindow.LoadAccountStatusAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[LoginTelemetry] checkExpireRestore failed: {ex.Message}", ex);
        }
    }

    private static async Task<bool?> ShowExpireRestoreDialogAsync(MainWindow? mainWindow, string message)
    {
        // The whole dialog runs on the UI thread, and its result is passed back to the awaiting
        // caller.
        return await Dispatcher.UIThread.InvokeAsync<bool?>(async () =>
        {
            Window? ownerWindow = mainWindow ?? GetMainWindow();
            if (ownerWindow == null)
            {
                LogHelper.Log("[LoginTelemetry] Cannot show expire restore dialog: main window not found");
                return null;
            }

            var expireRestoreWindow = MessageDialogWindow.CreateConfirmationWithText(
                TranslationManager.GetUiTranslation("message_title"),
                message);
            var dialogResult = await OwnedDialogHelper.ShowDialogAsync<bool?>(expireRestoreWindow, ownerWindow);
            // A dialog closed without a choice yields false, so only a missing owner window
            // produces null.
            return dialogResult ?? false;
        });
    }

    private static async Task SendExpireRestoreChoiceAsync(string userId, bool okClicked)
    {
        // Posted as JSON with the captured user id and whether OK was clicked; the reply body is
        // never read.
        var agreeData = new
        {
            userId,
            okClicked
        };

        using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            HttpClient.PostAsJsonAsync(new Uri(new Uri(Const.REST_SERVER_URI), "/expireRestoreAgree"), agreeData)).ConfigureAwait(false);

        LogHelper.Log($"[LoginTelemetry] expireRestoreAgree sent. okClicked={okClicked}");
    }

    private static async Task ShowServerMessageAsync(string title, string message)
    {
        // With an owner, the dialog is shown modally and awaited; without one, it opens as a plain
        // window and the call returns without waiting for it to close.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = MessageDialogWindow.CreateWithText(title, message);
            var ownerWindow = GetMainWindow();
            if (ownerWindow != null)
            {
                await OwnedDialogHelper.ShowDialogAsync<bool?>(window, ownerWindow);
            }
            else
            {
                window.Show();
            }
        });
    }

    private static async Task ShutdownApplicationAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A classic desktop lifetime is shut down normally; any other lifetime, or none, ends
            // the process with exit code 0.
            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
            else
            {
                Environment.Exit(0);
            }
        });
    }

    private static Window? GetMainWindow()
    {
        // Returns null outside a classic desktop lifetime, or before a main window is set.
        return global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
    }
}

/// <summary>
/// Formatting helpers that shorten personal values and long texts before they are written to the
/// log.
/// </summary>
internal static class LogSanitizer
{
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "<empty>";
        }

        var normalized = email.Trim();
        var separatorIndex = normalized.IndexOf('@');
        // With no '@', or with '@' as the first character, the value is not masked, only cut to 64
        // characters.
        if (separatorIndex <= 0)
        {
            return Truncate(normalized, 64);
        }

        var local = normalized[..separatorIndex];
        var domain = normalized[(separatorIndex + 1)..];
        return $"{(local.Length <= 2 ? local[..1] : local[..Math.Min(2, local.Length)])}***@{domain}";
    }

    public static string ShortId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "<empty>";
        }

        var normalized = value.Trim();
        // Ids of up to 8 characters are logged whole; longer ones keep their first and last four
        // characters, so the 13-character "abcdef1234567" gives "abcd...4567".
        return normalized.Length <= 8
            ? normalized
            : $"{normalized[..4]}...{normalized[^4..]}";
    }

    public static string Truncate(string? value, int maxLength)
    {
        // Null becomes empty, and a value within the limit is returned unchanged. A longer value
        // is cut to maxLength characters plus "...", so the result can be three characters longer
        // than the limit.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value ?? string.Empty;
        }

        return value[..Math.Max(0, maxLength)] + "...";
    }
}

internal static class LogTailHelper
{
    public static string? TryGetLastLogLines(int lineCount)
    {
        try
        {
            // Any exception while reading the log buffer is swallowed and reported as null.
            return LogHelper.GetLastLogLinesFromBuffer(lineCount);
        }
        catch
        {
            return null;
        }
    }
}
