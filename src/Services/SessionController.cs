/*
 * Runs the start/stop lifecycle of a recognition session and keeps one or more start buttons'
 * indicators in step with it. A toggle click is debounced and sent to StartAsyncRecognize or
 * StopAsync. The start path checks balance and subscription, may open a billing session, starts
 * the RecognizeService and only then sets AppState.SessionInProgress. StopAsync clears that flag
 * under _stopLock and tears the session down: recognizer, billing, history save and end-of-session
 * messages. Each phase raises an async event for outside handlers, and SetStartIndicator repaints
 * every registered view for the Ready, Starting, Running or Stopping state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;

namespace Melvalin.Avalonia.Services;

internal sealed class SessionController
{
    /// <summary>
    /// Drives IsTransitionInProgress and the indicator colours. Stopping has no brush of its own:
    /// the switches in SetStartIndicator fall through to the Ready brushes for it.
    /// </summary>
    private enum StartIndicatorState
    {
        Ready,
        Starting,
        Running,
        Stopping
    }

    /// <summary>
    /// Every button/indicator pair painted by SetStartIndicator. UsesIconGeometry marks views that
    /// use the mini brushes and swap their Path geometry. A non-null IndicatorBrush overrides any
    /// state colour for that view.
    /// </summary>
    private readonly List<(Button Button, Shape Indicator, bool UsesIconGeometry, IBrush? IndicatorBrush)> _toggleStartViews = new();
    private readonly Button _primaryActionButton;
    private readonly AnswerProcessor _answerProcessor;
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly RuntimeTemplateProvider _templateProvider;
    private readonly ISessionHistoryPersistenceService _sessionHistoryPersistenceService;
    private readonly RecordingStatusController _recordingStatusController;
    private readonly TextBlock _resizeHintText;
    private readonly BillingClient _billingClient = new();
    /// <summary>
    /// Makes checking and clearing AppState.SessionInProgress one step in StopAsync and in the
    /// start failure handler, so only one caller tears down a running session.
    /// </summary>
    private readonly object _stopLock = new();
    /// <summary>
    /// Guards _isStarting and the start-side debounce read and write of _lastClickTime.
    /// </summary>
    private readonly object _startLock = new();
    private RecognizeService? _recognizeService;
    /// <summary>
    /// Shared by the start and stop debounce, so a stop within one second of an accepted start
    /// click is ignored as well.
    /// </summary>
    private System.DateTime _lastClickTime = System.DateTime.MinValue;
    private bool _isStarting;
    private bool _activeSessionManualMultilang;
    private StartIndicatorState _startIndicatorState;
    private static readonly IBrush StartReadyBrush = new SolidColorBrush(Color.Parse("#029A40"));
    private static readonly IBrush StartStartingBrush = new SolidColorBrush(Color.Parse("#FFC107"));
    private static readonly IBrush StartRunningBrush = new SolidColorBrush(Color.Parse("#FF0000"));
    private static readonly IBrush MiniStartReadyBrush = new SolidColorBrush(Color.Parse("#23C483"));
    private static readonly IBrush MiniStartStartingBrush = new SolidColorBrush(Color.Parse("#FFC857"));
    private static readonly IBrush MiniStartRunningBrush = new SolidColorBrush(Color.Parse("#FF5568"));
    private static readonly Geometry MiniPlayIconData = Geometry.Parse("M6,3 L21,12 L6,21 Z");
    private static readonly Geometry MiniPauseIconData = Geometry.Parse("M5,3 H10 V21 H5 Z M14,3 H19 V21 H14 Z");

    public SessionController(
        AnswerProcessor answerProcessor,
        AvaloniaChatMessageHandler chatMessageHandler,
        RuntimeTemplateProvider templateProvider,
        Button toggleStartButton,
        Shape toggleStartIndicator,
        Button primaryActionButton,
        RecordingStatusController recordingStatusController,
        TextBlock resizeHintText,
        ISessionHistoryPersistenceService sessionHistoryPersistenceService)
    {
        // Stamps a new session id from local time down to the second. Two controllers built in the
        // same second get the same id.
        AppState.SessionId = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
        _answerProcessor = answerProcessor;
        _chatMessageHandler = chatMessageHandler;
        _templateProvider = templateProvider;
        _primaryActionButton = primaryActionButton;
        _recordingStatusController = recordingStatusController;
        _resizeHintText = resizeHintText;
        _sessionHistoryPersistenceService = sessionHistoryPersistenceService;
        AddStartView(toggleStartButton, toggleStartIndicator);
        // The first view is registered and painted Ready, and the primary action stays disabled
        // until a session has started.
        SetStartIndicator(false);
        UiSafe.Do(() => _primaryActionButton.IsEnabled = false);
    }

    /// <summary>
    /// These are Func&lt;Task&gt; multicast delegates. When several handlers subscribe, invoking
    /// the event awaits only the task returned by the last handler.
    /// </summary>
    public event Func<Task>? Starting;
    public event Func<Task>? Started;
    public event Func<Task>? StartedError;
    public event Func<Task>? Stopping;
    public event Func<Task>? Stopped;
    public event System.Action? StartIndicatorChanged;

    /// <summary>
    /// True while a start or stop is under way. HandleToggleStartAsync and StartAsyncRecognize drop
    /// requests that arrive in this window.
    /// </summary>
    public bool IsTransitionInProgress => _startIndicatorState is StartIndicatorState.Starting or StartIndicatorState.Stopping;
    public bool IsStopping => _startIndicatorState == StartIndicatorState.Stopping;

    public void SetRecognizeService(RecognizeService? recognizeService)
    {
        _recognizeService = recognizeService;
    }

    /// <summary>
    /// Registering the same Button twice is a no-op, since the check uses reference equality. A
    /// newly added view is painted at once with the current state, so it matches the existing
    /// views.
    /// </summary>
    public void AddStartView(Button button, Shape indicator, bool usesIconGeometry = false, IBrush? indicatorBrush = null)
    {
        if (_toggleStartViews.Any(x => ReferenceEquals(x.Button, button)))
            return;

        _toggleStartViews.Add((button, indicator, usesIconGeometry, indicatorBrush));
        SetStartIndicator(_startIndicatorState);
    }

    /// <summary>
    /// Event-handler entry point. The async work is handed to SafeTask.FireAndForget under a caller
    /// label, so the UI event returns at once.
    /// </summary>
    public void HandleToggleStart(object? sender, System.EventArgs e)
    {
        SafeTask.FireAndForget(() => HandleToggleStartAsync(sender, e),
            nameof(SessionController) + "." + nameof(HandleToggleStart));
    }

    private async Task HandleToggleStartAsync(object? sender, System.EventArgs e)
    {
        if (IsTransitionInProgress)
            return;

        // The resize hint is hidden on every accepted toggle attempt, before the start/stop
        // decision is made.
        UiSafe.Do(_resizeHintText, () =>
        {
            if (_resizeHintText is not null)
                _resizeHintText.IsVisible = false;
        });

        var now = System.DateTime.Now;

        if (!AppState.SessionInProgress)
        {
            LogHelper.Log("[UserAction] Session start requested");
            lock (_startLock)
            {
                // Start is rejected when the last accepted click was under 500 ms ago or another
                // start still holds _isStarting. For example, clicks at 0 ms and 300 ms start only
                // once.
                if (now - _lastClickTime < System.TimeSpan.FromMilliseconds(500) || _isStarting)
                {
                    LogHelper.Log("[Session] Start request ignored: debounce or start already in progress");
                    return;
                }

                _lastClickTime = now;
                _isStarting = true;
            }

            try
            {
                await StartAsyncRecognize().ConfigureAwait(false);
            }
            finally
            {
                lock (_startLock)
                {
                    _isStarting = false;
                }

                // StartAsyncRecognize can return at its own guard before its try block, so its
                // finally does not run there. This step puts the indicator back to Ready when no
                // session came up.
                if (!AppState.SessionInProgress)
                    SetStartIndicator(false);
            }
        }
        else
        {
            LogHelper.Log("[UserAction] Session stop requested");
            lock (_stopLock)
            {
                // The stop path uses a longer 1 s window and no in-progress flag, because
                // StopAsync itself lets only one caller past its SessionInProgress check.
                if (now - _lastClickTime < System.TimeSpan.FromSeconds(1))
                {
                    LogHelper.Log("[Session] Stop request ignored: debounce");
                    return;
                }

                _lastClickTime = now;
            }

            // The reason string is only written to the log, and isManual is true for button-driven
            // stops.
            await StopAsync(true, "Остановка сессии по нажатию кнопки старт/стоп").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Public start routine, also callable without the toggle debounce. Every early exit after the
    /// Starting indicator passes through the finally block, which ends the initialization UI and
    /// restores Ready.
    /// </summary>
    public async Task StartAsyncRecognize()
    {
        if (AppState.SessionInProgress || IsTransitionInProgress)
        {
            LogHelper.Log("[Session] Start skipped: session is active or changing state");
            return;
        }

        try
        {
            SetStartIndicator(StartIndicatorState.Starting);
            if (Starting is not null)
                await Starting().ConfigureAwait(false);

            // Uses the cached runtime config when present and otherwise reloads it. The rest of
            // the start flow reads this single config snapshot.
            var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
            // Waits until the initialization UI has begun on the UI side before continuing. On
            // success that UI stays open until StopAsync ends it.
            await UiSafe.DoAndWaitAsync(() => _chatMessageHandler.SessionInitialization.Begin(ClientDomainSettings.CurrentDomain, config.SttModel)).ConfigureAwait(false);
            LogHelper.Log($"[Session] Start flow started. " +
                          $"sttModel={config.SttModel}, recognizeMode={config.RecognizeMode}, " +
                          $"audioSource={config.AudioSourceType}, appMode={config.AppMode}");

            _templateProvider.UpdateConfig(config);
            var selectedTemplate = _templateProvider.GetSelectedTemplateModelOrEmpty();
            LogHelper.Log("[Session] Template resolved. descriptionLength=" +
                          (selectedTemplate.Description ?? string.Empty).Length);
            _answerProcessor.WarmUp();
            // The balance check runs before the subscription refresh. A user with no balance gets
            // only the balance message and StartedError, and subscriptions are not fetched.
            if (!await BalanceService.Instance.CanStartSession(AppState.UserId).ConfigureAwait(false))
            {
                LogHelper.Log("[Session] Start blocked: zero or insufficient audio balance");
                _chatMessageHandler.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("session_start_zero_balance"),
                    SystemMessageType.Default);

                if (StartedError is not null)
                    await StartedError().ConfigureAwait(false);

                return;
            }

            // Subscriptions are refreshed first, so the COMPLEX check below reads current data
            // rather than a cached result.
            await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId).ConfigureAwait(false);

            if (!SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX))
            {
                LogHelper.Log("[Session] Start blocked: COMPLEX subscription is missing");
                _chatMessageHandler.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("recognition_impossible_no_subscription"),
                    SystemMessageType.Default);

                if (StartedError is not null)
                    await StartedError().ConfigureAwait(false);

                return;
            }

            _recordingStatusController.HideRecordingStatus();
            _answerProcessor.Reset();

            // A missing service throws instead of returning, so the catch block below reports it
            // as a start error.
            if (_recognizeService is null)
            {
                LogHelper.Log("[Session] Start failed: RecognizeService is not configured");
                throw new System.InvalidOperationException("RecognizeService is not configured.");
            }

            var useManualMultilang = IsManualMultilang(config);
            // Stored in a field so that StopAsync and the failure path know whether a billing
            // session must be closed, even after the config changes.
            _activeSessionManualMultilang = useManualMultilang;
            if (useManualMultilang)
            {
                LogHelper.Log("[Session] Starting billing session for manual multilang mode");
                // The billing session opens before the recognizer starts. Each path that abandons
                // the start closes it again through EndSessionAsync.
                await _billingClient.StartSessionAsync(AppState.UserId, config.SttModel).ConfigureAwait(false);
            }

            LogHelper.Log("[Session] Starting recognize service");
            // A false result is a clean refusal, not an exception. The billing session opened
            // above is closed and StartedError is raised without an error message.
            if (!await _recognizeService.StartAsync().ConfigureAwait(false))
            {
                LogHelper.Log("[Session] Recognize service returned false; rolling back session start");
                AppState.SessionInProgress = false;
                if (useManualMultilang)
                    await _billingClient.EndSessionAsync(AppState.UserId, AppState.ApplicationMode, Const.VERSION).ConfigureAwait(false);
                _activeSessionManualMultilang = false;

                if (StartedError is not null)
                    await StartedError().ConfigureAwait(false);

                return;
            }

            // Set only after the recognizer reported success. The catch block relies on this to
            // tell whether the recognizer needs stopping.
            AppState.SessionInProgress = true;
            AppState.SessionHistoryEnabled = config.SaveSessionHistory;
            AppState.SessionHistoryName = SessionNameService.CurrentName;
            AppState.SessionStartedAt = System.DateTime.Now;
            // Times the session from this point. StopAsync stops the stopwatch.
            AppState.Stopwatch.Restart();

            if (Started is not null)
                await Started().ConfigureAwait(false);

            LogHelper.Log($"[Session] Started successfully. sessionId={AppState.SessionId}");
            UiSafe.Do(() => _primaryActionButton.IsEnabled = true);
            // The Running indicator is set only after the Started handlers have finished. If one
            // of them throws, the catch path stops the recognizer instead.
            SetStartIndicator(true);

            // Only MULTI_LANG sessions show the recording-audio status, and StopAsync hides it.
            if (config.SttModel == SttModel.MULTI_LANG)
                _recordingStatusController.ShowRecordingStatus(TranslationManager.GetUiTranslation("status_recording_audio"));
        }
        catch (System.Exception err)
        {
            // SessionInProgress is set only after the recognizer reported a successful start, so
            // a failure after that point stops the running recognizer. The flag drops under the
            // stop lock first, as in StopAsync, so a concurrent stop does not stop it again.
            bool recognizerStarted;
            lock (_stopLock)
            {
                recognizerStarted = AppState.SessionInProgress;
                AppState.SessionInProgress = false;
            }

            if (recognizerStarted && _recognizeService is { } startedService)
            {
                try
                {
                    await startedService.StopAsync(false).ConfigureAwait(false);
                }
                catch (System.Exception stopErr)
                {
                    LogHelper.Log("Stop recognition after failed start failed: " + stopErr);
                }
            }

            // History is switched off so that a session that never fully ran does not reach the
            // save in StopAsync.
            AppState.SessionHistoryEnabled = false;
            if (_activeSessionManualMultilang)
                await _billingClient.EndSessionAsync(AppState.UserId, AppState.ApplicationMode, Const.VERSION).ConfigureAwait(false);
            _activeSessionManualMultilang = false;

            if (StartedError is not null)
                await StartedError().ConfigureAwait(false);

            // The formatted error is shown in chat after the StartedError handlers have run. The
            // full exception goes only to the log.
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(err), SystemMessageType.Error);

            LogHelper.Log("Start recognition failed: " + err);
        }
        finally
        {
            // Runs on success too. There the flag is true, so the initialization UI and Running
            // indicator are left as they are.
            if (!AppState.SessionInProgress)
            {
                await UiSafe.DoAndWaitAsync(_chatMessageHandler.SessionInitialization.End).ConfigureAwait(false);
                SetStartIndicator(false);
            }
        }
    }

    public async Task StopAsync(bool isManual = true, string? stopReason = null)
    {
        // The check-and-clear is atomic, so concurrent or repeated calls after the first return at
        // once. SessionHistoryFinalizing stays true until the finally block clears it.
        lock (_stopLock)
        {
            if (!AppState.SessionInProgress)
                return;

            AppState.SessionHistoryFinalizing = true;
            AppState.SessionInProgress = false;
        }

        try
        {
            SetStartIndicator(StartIndicatorState.Stopping);
            await UiSafe.DoAndWaitAsync(_chatMessageHandler.SessionInitialization.End).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(stopReason))
                LogHelper.Log($"StopAsync called. Reason: {stopReason}. isManual={isManual}");
            else
                LogHelper.Log($"StopAsync called. isManual={isManual}");
            _recordingStatusController.HideRecordingStatus();
            UiSafe.Do(() => _primaryActionButton.IsEnabled = false);

            // Snapshotted before the Stopping handlers run, because the field is reset only at the
            // end of this method.
            var useManualMultilang = _activeSessionManualMultilang;

            if (Stopping is not null)
                await Stopping().ConfigureAwait(false);

            if (_recognizeService is { } recognizeService)
            {
                // The recognizer stop starts on the thread pool so the billing session can close
                // at the same time. Awaiting stopTask afterwards surfaces any stop exception into
                // the catch block.
                var stopTask = Task.Run(() => recognizeService.StopAsync(isManual));
                if (useManualMultilang)
                    await _billingClient.EndSessionAsync(AppState.UserId, AppState.ApplicationMode, Const.VERSION).ConfigureAwait(false);
                await stopTask.ConfigureAwait(false);
            }

            // Stopped handlers run after the recognizer has stopped, and before the history save
            // and the end-of-session messages.
            if (Stopped is not null)
                await Stopped().ConfigureAwait(false);

            AppState.Stopwatch.Stop();
            LogHelper.Log($"Audio chunks duration: {RecognizeClient.TotalAudioDuration}");

            // Stays null when history is disabled or the save produced no date. A null date
            // suppresses the session link message.
            System.DateOnly? savedHistoryDate = null;
            if (AppState.SessionHistoryEnabled)
                savedHistoryDate = await _sessionHistoryPersistenceService.SaveAsync(
                    SessionHistorySaveScope.ActiveSession).ConfigureAwait(false);

            // The billing summary is shown before the session link, and both helpers log their own
            // failures rather than throwing.
            await ShowBillingInfo().ConfigureAwait(false);
            await ShowSessionResultsLinkNotificationAsync(useManualMultilang, savedHistoryDate).ConfigureAwait(false);
            AppState.SessionHistoryEnabled = false;
            _activeSessionManualMultilang = false;
            LogHelper.Log($"[Session] Stop completed. sessionId={AppState.SessionId}");
        }
        catch (System.Exception err)
        {
            // A failure anywhere in the teardown still resets the session flags, and the finally
            // block always returns the indicator to Ready.
            AppState.SessionHistoryEnabled = false;
            _activeSessionManualMultilang = false;
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(err), SystemMessageType.Error);
            LogHelper.Log("Stop recognition failed: " + err);
        }
        finally
        {
            AppState.SessionHistoryFinalizing = false;
            SetStartIndicator(false);
        }
    }

    private void SetStartIndicator(bool running)
    {
        SetStartIndicator(running ? StartIndicatorState.Running : StartIndicatorState.Ready);
    }

    /// <summary>
    /// Can be reached from any thread through ConfigureAwait(false) continuations. The state field
    /// is written directly, while each view change and the StartIndicatorChanged event go through
    /// UiSafe.Do.
    /// </summary>
    private void SetStartIndicator(StartIndicatorState state)
    {
        _startIndicatorState = state;
        // With unified colour design on, one accent brush replaces every state colour. Views then
        // differ only by icon geometry, unless they have their own IndicatorBrush.
        var unifiedFill = ApplicationAppearanceSettings.UseUnifiedColorDesign
            ? ApplicationThemeService.CreateConfiguredMainHeaderAccentBrush()
            : null;
        var fill = state switch
        {
            StartIndicatorState.Starting => StartStartingBrush,
            StartIndicatorState.Running => StartRunningBrush,
            _ => StartReadyBrush
        };
        var miniFill = state switch
        {
            StartIndicatorState.Starting => MiniStartStartingBrush,
            StartIndicatorState.Running => MiniStartRunningBrush,
            _ => MiniStartReadyBrush
        };
        var miniIconData = state == StartIndicatorState.Running ? MiniPauseIconData : MiniPlayIconData;
        foreach (var (button, indicator, usesIconGeometry, indicatorBrush) in _toggleStartViews)
        {
            UiSafe.Do(() =>
            {
                // Fill precedence is the view's own brush, then the unified accent, then the mini
                // or standard brush for the state.
                indicator.Fill = indicatorBrush ?? unifiedFill ?? (usesIconGeometry ? miniFill : fill);
                // The geometry swap applies only when the view asked for icons and its indicator
                // really is a Path. Other shapes only change fill.
                if (usesIconGeometry && indicator is global::Avalonia.Controls.Shapes.Path path)
                    path.Data = miniIconData;
            });
        }

        UiSafe.Do(() => StartIndicatorChanged?.Invoke());
    }

    private Task ShowSessionResultsLinkNotificationAsync(bool isManualMultilang, DateOnly? savedHistoryDate)
    {
        // The link is shown only for non-manual-multilang sessions whose history save returned a
        // date, and only while the ShowSessionStatsLinkAfterSession setting is true. That setting
        // defaults to true.
        if (isManualMultilang || !savedHistoryDate.HasValue ||
            !AppState.Config.GetBool("ShowSessionStatsLinkAfterSession", true))
        {
            return Task.CompletedTask;
        }

        try
        {
            _chatMessageHandler.ShowSystemMessage(
                SessionHistoryChatMessage.Create(savedHistoryDate.Value),
                SystemMessageType.SessionLink);
        }
        catch (System.Exception err)
        {
            // Only the exception message is logged, so a failed link message never breaks
            // StopAsync.
            LogHelper.Log("Session results link failed: " + err.Message);
        }

        return Task.CompletedTask;
    }

    private async Task ShowBillingInfo()
    {
        try
        {
            // Off unless ShowSessionDurationInfo is set, since it defaults to false.
            if (!AppState.Config.GetBool("ShowSessionDurationInfo", false))
                return;

            // Reads the latest DEBIT entry of type ASSISTANT for the user. A null result shows
            // nothing.
            var result = await _billingClient
                .GetLastHistoryAsync(AppState.UserId, "DEBIT", "ASSISTANT")
                .ConfigureAwait(false);

            if (result is null)
                return;

            // Seconds are formatted as hours:minutes:seconds, for example 3725 becomes 01:02:05.
            // The hh specifier holds only the hours within a day, so whole days are not shown.
            var actual = System.TimeSpan.FromSeconds(result.ActualSeconds).ToString(@"hh\:mm\:ss");
            var billing = System.TimeSpan.FromSeconds(result.BillingSeconds).ToString(@"hh\:mm\:ss");

            _chatMessageHandler.ShowSystemMessage(
                $"Длительность сессии: {actual}. Тарифицировано: {billing}.",
                SystemMessageType.Success);
        }
        catch (System.Exception err)
        {
            LogHelper.Log("Billing info load failed: " + err.Message);
        }
    }

    /// <summary>
    /// Manual multilang mode needs both the MULTI_LANG model and MANUAL mode. This decides whether
    /// a separate billing session is opened and closed around the recognizer.
    /// </summary>
    private static bool IsManualMultilang(RuntimeConfiguration config)
    {
        return config.SttModel == SttModel.MULTI_LANG &&
               config.MultiLangModelMode == MultilLangModelMode.MANUAL;
    }
}
