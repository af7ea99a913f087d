/*
 * Captures screen images, clipboard text or browser-plugin text and either sends it straight to
 * the answer processor or, in multi-shot mode, queues captured images until the batch is completed
 * or cancelled. Every input path runs through ProcessInputAsync, which disables the shot buttons,
 * calls a supplied text provider, collapses whitespace and then branches on the multi-shot flag. A
 * screen capture returns a fixed marker string and leaves its PNG bytes in
 * AppState.LastScreenShotBytes, so the capture must finish before the marker is acted on. Shot
 * flags shared through AppState are reset by RestoreShotInputState after each attempt.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Views;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Services;

internal sealed class ScreenShotService : IMultiShotRequestState
{
    /// <summary>
    /// One queued multi-shot capture; when the batch is built only ImageBytes is collected, and the
    /// first item's ReviewCode decides the review flag for the whole batch.
    /// </summary>
    private sealed class PendingShotItem
    {
        public string Text { get; init; } = string.Empty;
        public bool ReviewCode { get; init; }
        public byte[]? ImageBytes { get; init; }
    }

    private readonly MainWindow _owner;
    private readonly AnswerProcessor _answerProcessor;
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;

    private bool _multiShotModeEnabled;
    /// <summary>
    /// Items are added only while the flag above is set, and each exit from the mode clears this
    /// list.
    /// </summary>
    private readonly List<PendingShotItem> _pendingShots = new();

    public ScreenShotService(MainWindow owner, AnswerProcessor answerProcessor, AvaloniaChatMessageHandler chatMessageHandler)
    {
        _owner = owner;
        _answerProcessor = answerProcessor;
        _chatMessageHandler = chatMessageHandler;
    }

    public bool IsMultiShotModeEnabled => _multiShotModeEnabled;

    /// <summary>
    /// Mode on with an empty queue, or with only empty images queued, does not count as a pending
    /// request.
    /// </summary>
    public bool HasPendingMultiShotRequest => _multiShotModeEnabled && _pendingShots.Any(x => x.ImageBytes is { Length: > 0 });

    /// <summary>
    /// Leaves the mode and drops the queue, returning how many items were dropped; the AppState
    /// batch and last shot are wiped only when something was queued, so an empty queue leaves a
    /// pending single-shot image in place.
    /// </summary>
    public int ClearAccumulatedMultiShotImages()
    {
        int cleared = _pendingShots.Count;
        _multiShotModeEnabled = false;
        if (cleared > 0)
        {
            AppState.LastScreenShotBytesBatch.Clear();
            AppState.LastScreenShotBytes = null;
        }

        _pendingShots.Clear();
        _owner.RefreshActionButtonsEnable();
        return cleared;
    }

    public Task AddMultishotCaptureAsync(object sender, bool reviewCode)
    {
        // The limit is checked before the mode is switched on, so hitting it leaves both the mode
        // and the queue unchanged.
        int maxShotsPerRequest = GlobalServerConfig.Instance.GetMaxShotsPerRequest();
        if (!CanAddMultiShot(_pendingShots.Count, maxShotsPerRequest))
        {
            _chatMessageHandler.ShowSystemMessage(
                ChatWindow.Localization.TranslationManager.FormatUi("multishot_request_limit_reached", maxShotsPerRequest),
                SystemMessageType.Warning);
            return Task.CompletedTask;
        }

        // The start notice appears only for the first capture of a batch.
        if (!_multiShotModeEnabled)
        {
            _multiShotModeEnabled = true;
            _owner.HideResizeHint();
            _chatMessageHandler.ShowSystemMessage("Включен режим мультишотов в одном запросе", SystemMessageType.MultiShotStarted);
        }

        // Because the mode flag is now set, ProcessInputAsync queues this capture instead of
        // sending it.
        return ProcessScreenShot(sender, AppState.ScreenShotBySelection, reviewCode);
    }

    /// <summary>
    /// With a limit of 3, counts 0, 1 and 2 pass and 3 is refused; a limit of zero or less refuses
    /// every shot.
    /// </summary>
    internal static bool CanAddMultiShot(int accumulatedShots, int maxShotsPerRequest)
    {
        return accumulatedShots < maxShotsPerRequest;
    }

    /// <summary>
    /// Ends multi-shot mode and publishes the queued images to AppState for another sender to use,
    /// returning whether any image made it into the batch plus the first item's review flag. With
    /// the mode off nothing changes and (false, false) is returned.
    /// </summary>
    public (bool HasBatch, bool ReviewCode) CompleteMultiShotModeForExternalRequest()
    {
        if (!_multiShotModeEnabled)
        {
            return (false, false);
        }

        _multiShotModeEnabled = false;
        // The first item's flag stands for the batch, since ProcessInputAsync copies it into every
        // later item.
        bool reviewCode = _pendingShots.FirstOrDefault()?.ReviewCode == true;
        List<byte[]> queuedBatch = _pendingShots
            .Where(x => x.ImageBytes is { Length: > 0 })
            .Select(x => x.ImageBytes!)
            .ToList();
        _pendingShots.Clear();

        AppState.LastScreenShotBytesBatch = queuedBatch;
        // Single-shot readers see the first image, or null for an empty batch.
        AppState.LastScreenShotBytes = queuedBatch.FirstOrDefault();
        _owner.RefreshActionButtonsEnable();

        // Even here the mode has ended and the queue is gone; the caller only learns that nothing
        // should be sent.
        if (queuedBatch.Count == 0)
        {
            return (false, reviewCode);
        }

        _chatMessageHandler.ShowSystemMessage($"Режим мультишотов завершен. Добавлено изображений: {queuedBatch.Count}.", SystemMessageType.MultiShotStatus);
        return (true, reviewCode);
    }

    /// <summary>
    /// Unlike ClearAccumulatedMultiShotImages, this does nothing while the mode is off and, when it
    /// is on, wipes the AppState batch even if the queue is empty.
    /// </summary>
    public Task CancelMultiShotModeWithoutSendingAsync()
    {
        if (!_multiShotModeEnabled)
        {
            return Task.CompletedTask;
        }

        _multiShotModeEnabled = false;
        _pendingShots.Clear();
        AppState.LastScreenShotBytesBatch.Clear();
        AppState.LastScreenShotBytes = null;
        _owner.RefreshActionButtonsEnable();
        _chatMessageHandler.ShowSystemMessage("Режим мультишотов отменен без отправки.", SystemMessageType.MultiShotStatus);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The provider returns a marker instead of text; the image travels through
    /// AppState.LastScreenShotBytes set by CaptureScreenAsync, and ProcessInputAsync recognises the
    /// marker to queue or send it.
    /// </summary>
    public Task ProcessScreenShot(object sender, bool bySelection, bool reviewCode = false) =>
        ProcessInputAsync(sender, reviewCode, async () =>
        {
            if (bySelection)
            {
                // A region pick takes two clicks, so the window may switch on its virtual cursor
                // first; ProcessInputAsync restores it after the provider finishes, even on
                // failure.
                _owner.EnsureVirtualCursorEnabledForRegionShotIfConfigured();
            }

            await CaptureScreenAsync(AppState.RuntimeConfig.ShotMonitorIndex, bySelection);
            return "[SCREENSHOT_IMAGE]";
        });

    /// <summary>
    /// Fetches text for the given mode, echoes it into the chat as a code message with a label
    /// prefix, then sends it through ProcessInputAsync. Empty text, cancellation and plugin
    /// connection errors end with a log line and, except for cancellation, a warning; the finally
    /// resets the shot flags even when ProcessInputAsync is never reached.
    /// </summary>
    public async Task ProcessBrowserTextAsync(
        object sender,
        bool reviewCode,
        Func<string, Task<string>> browserTextProvider,
        string mode = "all")
    {
        _owner.HideResizeHint();
        try
        {
            string fetchedText;
            try
            {
                fetchedText = await browserTextProvider(mode);

                if (string.IsNullOrWhiteSpace(fetchedText))
                {
                    LogHelper.Log($"[PluginText] error getting text, mode={mode}, reason=EmptyResponse: plugin returned empty text");
                    throw new InvalidOperationException("Плагин вернул пустой текст");
                }

                LogHelper.Log($"[PluginText] text received from plugin: mode={mode}, length={fetchedText.Length}");
                // The prefix is added after the emptiness check, and its newline becomes a space
                // once ProcessInputAsync collapses whitespace.
                fetchedText = (reviewCode ? "Шот ревью кода по тексту\n" : "Шот по тексту\n") + fetchedText;
                _chatMessageHandler.BeginCodeMessage(fetchedText, "python", ChatRole.INTERVIEWER, false, false, -1);

                // ProcessInputAsync catches its own failures, so the handlers below mainly see
                // errors from the fetch and the echo.
                await ProcessInputAsync(sender, reviewCode, () => Task.FromResult(fetchedText));
            }
            catch (OperationCanceledException)
            {
                LogHelper.Log($"[PluginText] text fetch cancelled by user, mode={mode}");
                return;
            }
            catch (Exception ex) when (IsBrowserPluginConnectionException(ex))
            {
                LogHelper.Log($"[PluginText] browser plugin connection unavailable, mode={mode}, reason={ex.GetType().Name}: {ex.Message}", ex);
                _chatMessageHandler.ShowSystemMessage(
                    ChatWindow.Localization.TranslationManager.GetTranslation("no_browser_plugin_connection"),
                    SystemMessageType.Warning);
                return;
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[PluginText] error getting text, mode={mode}, reason={ex.GetType().Name}: {ex.Message}", ex);
                _chatMessageHandler.ShowSystemMessage("Ошибка получения текста: " + ex.Message, SystemMessageType.Warning);
                return;
            }
        }
        finally
        {
            RestoreShotInputState();
        }
    }

    /// <summary>
    /// WebSocket errors, disposed objects and InvalidOperationExceptions whose message holds both
    /// "WebSocket" and the connection word stem count as a missing plugin connection; anything else
    /// is reported as a general fetch error.
    /// </summary>
    private static bool IsBrowserPluginConnectionException(Exception ex)
    {
        if (ex is System.Net.WebSockets.WebSocketException or ObjectDisposedException)
        {
            return true;
        }

        return ex is InvalidOperationException &&
               ex.Message.Contains("WebSocket", StringComparison.OrdinalIgnoreCase) &&
               ex.Message.Contains("подключ", StringComparison.OrdinalIgnoreCase);
    }

    public Task ProcessClipboardAsync(object sender) =>
        ProcessInputAsync(sender, false, async () =>
        {
            var clipboard = TopLevel.GetTopLevel(_owner)?.Clipboard;
            // Without a top-level clipboard the text stays null and is handled like an empty
            // clipboard.
            string? clipboardDataString = clipboard is null ? null : await ClipboardExtensions.TryGetTextAsync(clipboard);
            if (string.IsNullOrWhiteSpace(clipboardDataString))
            {
                string translation = ChatWindow.Localization.TranslationManager.GetTranslation("clipboard_empty");
                _chatMessageHandler.ShowSystemMessage(translation, SystemMessageType.Default);
                // Throwing stops the send; ProcessInputAsync catches the exception.
                throw new InvalidOperationException(translation);
            }

            return clipboardDataString;
        });

    /// <summary>
    /// Shared pipeline for every input: returns at once for a disabled button, checks the shot
    /// balance, disables shot buttons and shows "..." on the button while the provider runs. The
    /// text is then either queued as a multi-shot image or sent with recent chat history to the
    /// answer processor. The finally restores the label, re-enables buttons by balance and resets
    /// AppState shot flags on every exit, including the early balance return.
    /// </summary>
    private async Task ProcessInputAsync(object? sender, bool reviewCode, Func<Task<string>> rawTextProvider)
    {
        var button = sender as Button;
        // A null or non-button sender, such as a hotkey call, skips the enabled check and the
        // label swap.
        if (button?.IsEnabled == false)
        {
            return;
        }

        object? originalContent = button?.Content;

        try
        {
            if (!_owner.HasEnoughShotsForRequest())
            {
                _chatMessageHandler.ShowSystemMessage("Недостаточно шотов для выполнения запроса.", SystemMessageType.Warning);
                return;
            }

            _owner.ApplyShotButtonsEnabled(false);
            _owner.HideResizeHint();
            if (button != null)
            {
                UiSafe.Do(button, () => button.Content = "...");
            }

            string rawText;
            try
            {
                rawText = await rawTextProvider();
            }
            finally
            {
                // The cursor comes back as soon as the provider ends, before the possibly long
                // send.
                _owner.RestoreVirtualCursorAfterHotkeyShotIfNeeded();
            }

            // Each whitespace run becomes one space and the ends are trimmed, so "  a\n\tb  "
            // becomes "a b"; whitespace-only input fails here.
            string text = Regex.Replace(rawText ?? string.Empty, @"\s+", " ").Trim();
            if (string.IsNullOrEmpty(text))
            {
                throw new InvalidOperationException("Нечего отправлять в чат.");
            }

            if (_multiShotModeEnabled)
            {
                byte[]? imageBytes;
                // Only the screenshot marker backed by non-empty bytes can be queued; clipboard or
                // plugin text is refused with a notice while the mode is on.
                if (!string.Equals(text, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal) ||
                    (imageBytes = AppState.LastScreenShotBytes) == null ||
                    imageBytes.Length == 0)
                {
                    _chatMessageHandler.ShowSystemMessage("В режиме мультишотов можно добавлять только изображения.", SystemMessageType.Default);
                    return;
                }

                // Later items inherit the first item's review flag, so a batch keeps the first
                // choice.
                bool pendingReviewCode = _pendingShots.FirstOrDefault()?.ReviewCode ?? reviewCode;
                _pendingShots.Add(new PendingShotItem
                {
                    Text = text,
                    ReviewCode = pendingReviewCode,
                    ImageBytes = AppState.LastScreenShotBytes
                });
                _owner.RefreshActionButtonsEnable();
                _chatMessageHandler.ShowSystemMessage(
                    $"Шот добавлен в очередь. Накоплено изображений: {_pendingShots.Count}.",
                    SystemMessageType.MultiShotStatus);
                return;
            }

            int sttModelHistorySize = GlobalServerConfig.Instance.GetScreenShotHistorySize(AppState.RuntimeConfig.SttModel);
            var history = _chatMessageHandler.GetLastChatHistory(sttModelHistorySize);
            // The batch holds LastScreenShotBytes when it is non-empty and is otherwise an empty
            // list.
            AppState.LastScreenShotBytesBatch = AppState.LastScreenShotBytes is { Length: > 0 }
                ? new List<byte[]> { AppState.LastScreenShotBytes }
                : new List<byte[]>();
            await _answerProcessor.ProcessAnswerStreamAsync(history, text, false, screenShot: true, reviewCode: reviewCode);

            await Task.Delay(TimeSpan.FromSeconds(1));
            // After a one-second pause the balance refresh runs in the background without being
            // awaited.
            SafeTask.FireAndForget(_owner.RefreshShotBalanceAsync, "ScreenShotService.RefreshShotBalance");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation, such as an aborted region pick, ends silently in the handler above;
            // other errors are logged and shown.
            LogHelper.Log("Ошибка обработки шота: " + ex.Message, ex);
            _chatMessageHandler.ShowSystemMessage("Ошибка обработки шота: " + ex.Message, SystemMessageType.Warning);
        }
        finally
        {
            if (button != null)
            {
                UiSafe.Do(button, () => button.Content = originalContent);
            }

            // Buttons come back enabled only if the balance still allows a request.
            _owner.ApplyShotButtonsEnabled(_owner.HasEnoughShotsForRequest());
            RestoreShotInputState();
        }
    }

    /// <summary>
    /// Resets the one-shot AppState flags so the next shot starts from defaults; it runs at the end
    /// of every ProcessInputAsync and ProcessBrowserTextAsync call.
    /// </summary>
    private void RestoreShotInputState()
    {
        _owner.RestoreVirtualCursorAfterHotkeyShotIfNeeded();
        AppState.ScreenShotBySelection = false;
        AppState.ScreenShotByPlugin = false;
        AppState.ScreenShotCodeReview = false;
    }

    /// <summary>
    /// Works out the screen rectangle, then captures it on a worker thread, optionally saves it to
    /// disk and leaves the PNG bytes in AppState.LastScreenShotBytes for ProcessInputAsync.
    /// </summary>
    private async Task CaptureScreenAsync(int screenIndex, bool bySelection)
    {
        Rectangle captureRegion;
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            throw new PlatformNotSupportedException("Скриншоты поддерживаются только на Windows.");
        }

        if (bySelection)
        {
            _chatMessageHandler.ShowSystemMessage(
                "Запуск шота по региону экрана. Сделайте два клика: первый в левом верхнем углу региона, второй в правом нижнем углу",
                SystemMessageType.Success);

            var region = await TwoClickRegionSelector.SelectRegionAsync();
            if (region == null)
            {
                _chatMessageHandler.ShowSystemMessage("Операция отменена", SystemMessageType.Success);
                // Raised as cancellation so ProcessInputAsync ends without a warning.
                throw new OperationCanceledException("Выбор отменён");
            }
            captureRegion = region.Value;
            if (captureRegion.Width <= 0 || captureRegion.Height <= 0)
            {
                throw new ArgumentException("Выбранная область имеет нулевой размер. Пожалуйста, выберите область с ненулевой шириной и высотой.");
            }
        }
        else
        {
            var screens = _owner.Screens.All;
            // Index 0 means the primary screen and index n the n-th non-primary screen, so with
            // [primary, A, B] index 2 gives B; an out-of-range index falls back to the first
            // listed screen.
            var screen = (screenIndex != 0)
                ? screens.Where(x => !x.IsPrimary).ElementAtOrDefault(screenIndex - 1)
                : screens.FirstOrDefault(x => x.IsPrimary);
            screen ??= screens.FirstOrDefault();
            if (screen is null)
            {
                throw new InvalidOperationException("Не найден экран для шота.");
            }

            captureRegion = new Rectangle(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
        }

        await Task.Run(() =>
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                throw new PlatformNotSupportedException("Скриншоты поддерживаются только на Windows.");
            }

            using var screenImage = new Bitmap(captureRegion.Width, captureRegion.Height);
            using (var graphics = Graphics.FromImage(screenImage))
            {
                // Copies the region starting at its screen origin into the bitmap's top-left
                // corner at full size.
                graphics.CopyFromScreen(captureRegion.X, captureRegion.Y, 0, 0, new Size(captureRegion.Width, captureRegion.Height));
            }

            // A null path means nothing was saved, and then nothing is added to chat history.
            string? screenshotPath = ScreenshotFileStore.Save(screenImage);
            using var ms = new MemoryStream();
            screenImage.Save(ms, ImageFormat.Png);
            // The bytes are set only after the bitmap is encoded, and the awaiting provider reads
            // them only after this task completes.
            AppState.LastScreenShotBytes = ms.ToArray();

            if (screenshotPath != null)
            {
                _chatMessageHandler.AddScreenshotToHistoryOnly(screenshotPath);
            }
        }).ConfigureAwait(false);
    }
}
