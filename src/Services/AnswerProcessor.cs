/*
 * Streams an answer to one chat question from an answer service and renders it live as chat
 * bubbles, splitting the incoming text into prose and fenced code segments. The index overload of
 * ProcessAnswerStreamAsync drops repeats, fetches history and the question, and hands them to the
 * main overload. That overload saves the request to the session, pulls chunks, and runs each one
 * on the UI thread through UiSafe.DoAndWaitAsync. It screens for a "NOQ" rejection prefix, then
 * passes the chunk to AppendAndParseChunkIntoSegments, which keeps its parse and render progress
 * in a per-request AnswerState and throttles redraws. At the end FlushPending draws what is left,
 * and the non-retry requests that increment the counter behind IsProcessing are limited to two at
 * a time by a semaphore.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Melvalin.Avalonia.Services;

internal sealed partial class AnswerProcessor : IDisposable
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly ITemplateProvider _templateProvider;
    private readonly Func<string, SubscriptionType, bool> _subscriptionExists;
    private readonly ISessionHistoryPersistenceService _sessionHistoryPersistenceService;
    private readonly bool _recreateAnswerServiceForRuntime;
    private IAnswerService _answerService;
    /// <summary>
    /// Limits normal (non-retry) answer streams to two running at once; a third caller waits in
    /// WaitAsync, and the slot is released in the finally block of the main overload.
    /// </summary>
    private readonly SemaphoreSlim _normalAnswerSemaphore = new(2, 2);

    /// <summary>
    /// Which buffer the parser is filling: Text goes to CurrentText and becomes prose bubbles, Code
    /// goes to CurrentCode and becomes code bubbles.
    /// </summary>
    private enum SegmentKind { Text, Code }

    /// <summary>
    /// Count of normal requests that hold a semaphore slot; it is changed only through Interlocked
    /// and read through Volatile by IsProcessing.
    /// </summary>
    private int _activeNormalAnswerCount;
    /// <summary>
    /// Index of the last question sent for an answer, or -1 when there is none; it lets the index
    /// overload skip a non-manual repeat, and Reset puts it back to -1.
    /// </summary>
    private int _lastQuestionIndexForAnswer = -1;

    /// <summary>
    /// Production constructor: builds the answer service from the template provider, takes the
    /// subscription check from SubscriptionService and sets the recreate flag to true.
    /// </summary>
    public AnswerProcessor(
        AvaloniaChatMessageHandler chatMessageHandler,
        ITemplateProvider templateProvider,
        ISessionHistoryPersistenceService sessionHistoryPersistenceService)
        : this(
            chatMessageHandler,
            templateProvider,
            AnswerServiceFactory.Create(templateProvider),
            SubscriptionService.IsSubscriptionExists,
            sessionHistoryPersistenceService,
            recreateAnswerServiceForRuntime: true)
    {
    }

    /// <summary>
    /// Constructor with every dependency passed in; the recreate flag defaults to false here.
    /// </summary>
    internal AnswerProcessor(
        AvaloniaChatMessageHandler chatMessageHandler,
        ITemplateProvider templateProvider,
        IAnswerService answerService,
        Func<string, SubscriptionType, bool> subscriptionExists,
        ISessionHistoryPersistenceService sessionHistoryPersistenceService,
        bool recreateAnswerServiceForRuntime = false)
    {
        _chatMessageHandler = chatMessageHandler;
        _templateProvider = templateProvider;
        _answerService = answerService;
        _subscriptionExists = subscriptionExists;
        _sessionHistoryPersistenceService = sessionHistoryPersistenceService;
        _recreateAnswerServiceForRuntime = recreateAnswerServiceForRuntime;
    }

    /// <summary>
    /// True while at least one normal request sits between acquiring and releasing the semaphore;
    /// retry requests never change the count.
    /// </summary>
    public bool IsProcessing => Volatile.Read(ref _activeNormalAnswerCount) > 0;
    public ITemplateProvider TemplateProvider => _templateProvider;
    public event Action<AskedQuestion>? QuestionAsked;

    /// <summary>
    /// Reuses the current answer service when it is the REST type; otherwise a temporary REST
    /// service is built for this single call.
    /// </summary>
    public async Task<string> TranslateRecognizedTextAsync(
        string text,
        TemplateModel? template,
        IReadOnlyList<string>? userHistory)
    {
        if (_answerService is AnswerRequestRestService restAnswerService)
        {
            return await restAnswerService.TranslateRecognizedTextAsync(text, template, userHistory).ConfigureAwait(false);
        }

        // The using declaration covers the awaited call, so the temporary service is disposed only
        // after the translation finishes.
        using var translationService = new AnswerRequestRestService(_templateProvider);
        return await translationService.TranslateRecognizedTextAsync(text, template, userHistory).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a log line when the answer service is the REST one and takes no other action in
    /// either case.
    /// </summary>
    public void WarmUp()
    {
        if (_answerService is AnswerRequestRestService)
        {
            LogHelper.Log("AnswerProcessor warm-up skipped in Avalonia port");
            return;
        }
    }

    /// <summary>
    /// Entry point by chat index: a negative index is ignored, and unless manualRequest is set, a
    /// second request for the same index is ignored too. For example, two automatic calls for index
    /// 5 run once, while a manual call for 5 still goes through.
    /// </summary>
    public async Task ProcessAnswerStreamAsync(
        int currentQuestionIndex,
        bool manualRequest = false,
        bool? useKnowledge = null,
        bool fromInputLine = false,
        bool advisorRequest = false,
        bool automaticRequest = false)
    {
        if (currentQuestionIndex < 0)
        {
            return;
        }

        if (!manualRequest && _lastQuestionIndexForAnswer == currentQuestionIndex)
        {
            return;
        }

        // The index is recorded before streaming starts, so an automatic call for the same index
        // that arrives mid-stream is also dropped.
        _lastQuestionIndexForAnswer = currentQuestionIndex;

        // History is shorter or longer depending on whether a multishot screenshot request is
        // waiting.
        var historySize = ResolveHistorySizeForCurrentQuestion(AppState.RuntimeConfig.SttModel, AppState.ScreenShotService);
        var chatHistory = _chatMessageHandler.GetHistoryBefore(currentQuestionIndex, historySize);
        var question = _chatMessageHandler.GetChatMessageByIndex(currentQuestionIndex);

        await ProcessAnswerStreamAsync(
            chatHistory,
            question,
            manualRequest: manualRequest,
            useKnowledge: useKnowledge,
            fromInputLine: fromInputLine,
            advisorRequest: advisorRequest,
            automaticRequest: automaticRequest,
            currentQuestionIndex: currentQuestionIndex).ConfigureAwait(false);
    }

    /// <summary>
    /// Text of the answer bubble until the first piece arrives; with AI reasoning shown it is the
    /// "thinking" placeholder.
    /// </summary>
    private static string BuildPlaceholderText() =>
        (AppState.RuntimeConfig.ShowAiReasoning
            ? Const.REQUEST_ANSWER_THINKING_PLACEHOLDER
            : Const.REQUEST_ANSWER_PLACEHOLDER) ?? string.Empty;

    /// <summary>
    /// Takes the screenshot history size while a multishot request is pending and the general
    /// effective size otherwise; both depend on the STT model.
    /// </summary>
    internal static int ResolveHistorySizeForCurrentQuestion(SttModel sttModel, IMultiShotRequestState? multiShotRequestState)
    {
        if (multiShotRequestState is not null && multiShotRequestState.HasPendingMultiShotRequest)
        {
            return GlobalServerConfig.Instance.GetScreenShotHistorySize(sttModel);
        }

        return GlobalServerConfig.Instance.GetEffectiveHistorySize(sttModel);
    }

    public async Task ProcessAnswerStreamAsync(
        List<ChatHistoryMessage> chatHistory,
        string question,
        bool manualRequest,
        bool screenShot = false,
        bool retryQuestion = false,
        bool reviewCode = false,
        bool? useKnowledge = null,
        bool fromInputLine = false,
        bool advisorRequest = false,
        bool automaticRequest = false,
        int currentQuestionIndex = -1)
    {
        // An answer asked for while multishot shots wait ends the mode and sends them with it, as a
        // screenshot request.
        var (hasShotBatch, shotBatchReviewCode) = AppState.ScreenShotService?.CompleteMultiShotModeForExternalRequest() ?? (false, false);
        // Without a screenshot service the call yields (false, false), so the flags passed by the
        // caller are kept.
        if (hasShotBatch)
        {
            screenShot = true;
            reviewCode = shotBatchReviewCode;
        }

        // Retry requests skip the semaphore, do not count toward IsProcessing and never raise
        // QuestionAsked.
        bool isNormalRequest = !retryQuestion;

        if (isNormalRequest)
        {
            // The counter is incremented only after a slot is acquired, so a request that is still
            // queued does not show as processing.
            await _normalAnswerSemaphore.WaitAsync().ConfigureAwait(false);
            Interlocked.Increment(ref _activeNormalAnswerCount);
        }

        // Every UI callback below checks this token before acting; it is disposed in finally.
        var currentCts = new CancellationTokenSource();
        var questionReported = false;
        var firstChunkReceived = false;
        // Used only to log the time to the first non-empty chunk.
        var requestStartTime = DateTime.UtcNow;
        // The raw answer exactly as received, including fence markers and any "NOQ" prefix; it
        // drives the rejection check, the history entry and the saved context.
        var finalFullText = new StringBuilder();

        // Despite the name, these flags apply to every request: resolved turns true once enough
        // text has arrived to tell whether it starts with "NOQ", and rejected records that it did.
        bool automaticResponseResolved = false;
        bool automaticResponseRejected = false;

        // Raises QuestionAsked at most once per request, and only for a normal request with a
        // non-negative index and a non-blank question. The ref flag keeps that one-time rule
        // across chunks, and a subscriber exception is logged instead of ending the stream.
        static void NotifyQuestionAsked(
            AnswerProcessor processor,
            bool isNormalRequest,
            int currentQuestionIndex,
            string question,
            ref bool questionReported)
        {
            if (questionReported || !isNormalRequest || currentQuestionIndex < 0 || string.IsNullOrWhiteSpace(question))
            {
                return;
            }

            questionReported = true;
            try
            {
                processor.QuestionAsked?.Invoke(new AskedQuestion(currentQuestionIndex, question.Trim(), DateTime.Now));
            }
            catch (Exception ex)
            {
                LogHelper.Log("Asked question notification failed: " + ex.Message, ex);
            }
        }

        try
        {
            // A setting of 0 or below gives a 1 ms interval.
            var throttleMs = AppState.RuntimeConfig.RestTextUpdateThrottleMs;
            var throttleInterval = TimeSpan.FromMilliseconds(Math.Max(1, throttleMs));

            var state = new AnswerState { QuestionHistoryIndex = currentQuestionIndex };

            // Paired with FinishAnswerReception in finally, which runs on success, cancellation
            // and failure alike.
            _chatMessageHandler.BeginAnswerReception();
            // The placeholder bubble stays until the first real content clears its text or, if
            // code arrives first, removes it.
            Border messageControl = _chatMessageHandler.BeginAnswerMessage(
                BuildPlaceholderText(),
                manualRequest,
                automaticRequest,
                currentQuestionIndex);

            state.ManualRequest = manualRequest;
            state.AutomaticRequest = automaticRequest;
            state.NormalMessage = messageControl;

            // Формируем URL для сохранения сессии
            string normalUrl = AppState.RuntimeConfig.IsLocalSttModel()
                ? AppState.RuntimeConfig.GetEffectiveBaseUrl()
                : AppState.RuntimeConfig.GetEffectiveApiServerUrl();
            // TrimEnd removes every trailing slash, so a base URL with or without them ends up
            // with exactly one slash before v1/chat/completions.
            normalUrl = normalUrl.TrimEnd('/') + "/v1/chat/completions";

            // The session entry is written before the stream starts, so it exists even when
            // streaming later fails.
            await _sessionHistoryPersistenceService.SaveSessionAnswerAsync(
                new SessionHistoryAnswerSave(
                    normalUrl,
                    AppState.CurrentModel.Name,
                    question,
                    fromInputLine,
                    advisorRequest,
                    false,
                    false,
                    chatHistory,
                    currentQuestionIndex)).ConfigureAwait(false);

            // Запускаем REST стриминг
            await foreach (var chunk in _answerService.RequestAnswerStreamAsync(
                               chatHistory,
                               question,
                               manualRequest,
                               retryQuestion,
                               screenShot,
                               advisorRequest,
                               useKnowledge,
                               automaticRequest,
                               reviewCode,
                               fromInputLine).ConfigureAwait(false))
            {
                // Each chunk is handled on the UI thread and awaited before the next one is
                // pulled, so chunks are processed in order and AnswerState is never touched by two
                // callbacks at once.
                await UiSafe.DoAndWaitAsync(() =>
                {
                    if (currentCts.Token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Empty chunks are dropped before the first-byte timing, so they do not count
                    // as the first byte.
                    if (string.IsNullOrEmpty(chunk))
                    {
                        return;
                    }

                    if (!firstChunkReceived)
                    {
                        firstChunkReceived = true;
                        var timeToFirstByte = DateTime.UtcNow - requestStartTime;
                        LogHelper.Log($"[Time to first byte] REST: {timeToFirstByte.TotalMilliseconds:F0} ms");
                    }

                    finalFullText.Append(chunk);

                    // Text is held back until the prefix decides the case. With first chunk "N"
                    // the method waits; if "OQ" follows, "NOQ" rejects the answer. With first
                    // chunk "No" the check fails, because the comparison is ordinal and "No" is
                    // not a prefix of "NOQ", so the text is shown.
                    if (!automaticResponseResolved)
                    {
                        var currentText = finalFullText.ToString();
                        if (currentText.Length < "NOQ".Length && "NOQ".StartsWith(currentText, StringComparison.Ordinal))
                        {
                            return;
                        }

                        automaticResponseResolved = true;

                        // On rejection the placeholder bubble is removed, later chunks are ignored
                        // and nothing is added to history.
                        if (currentText.StartsWith("NOQ", StringComparison.Ordinal))
                        {
                            automaticResponseRejected = true;
                            LogHelper.Log("AI answer not received. Reason: " + currentText);
                            _chatMessageHandler.RemoveMessage(state.NormalMessage);
                            return;
                        }

                        NotifyQuestionAsked(this, isNormalRequest, currentQuestionIndex, question, ref questionReported);
                        // The whole buffered text is parsed here, because earlier chunks were only
                        // held and never parsed.
                        AppendAndParseChunkIntoSegments(state, currentText, useThrottling: true, throttleInterval: throttleInterval);
                        return;
                    }

                    if (automaticResponseRejected)
                    {
                        return;
                    }

                    // Фильтруем NOQ которые могут прийти в середине ответа
                    if (!automaticRequest &&
                        finalFullText.Length >= "NOQ".Length &&
                        finalFullText.ToString().StartsWith("NOQ", StringComparison.Ordinal))
                    {
                        LogHelper.Log("AI answer not received. Reason: " + finalFullText);
                        _chatMessageHandler.RemoveMessage(state.NormalMessage);
                        return;
                    }

                    // Only the new chunk is parsed; AnswerState carries unfinished backtick runs
                    // and language lines across chunk boundaries.
                    AppendAndParseChunkIntoSegments(state, chunk, true, throttleInterval);
                }).ConfigureAwait(false);
            }

            // After the last chunk, throttled text is drawn and an open code block is drawn with
            // its closing fence.
            await UiSafe.DoAndWaitAsync(() =>
            {
                if (currentCts.Token.IsCancellationRequested)
                {
                    return;
                }

                FlushPending(state);
                _chatMessageHandler.ScrollToEnd();
            }).ConfigureAwait(false);
            // The answer as it ended is kept in the chat history (its bubbles are not), so the saved
            // session and the next request's context hold it; a rejected (NOQ) answer is not.
            if (!automaticResponseRejected && finalFullText.Length > 0)
            {
                // Only the raw text goes into history; the bubbles built from it do not.
                _chatMessageHandler.AddMessageToHistoryOnly(finalFullText.ToString(), ChatRole.ASSISTANT);
            }
            // This runs for a rejected answer too, with the raw "NOQ…" text or an empty string.
            await _sessionHistoryPersistenceService.SaveQuestionContextAsync(chatHistory, question, finalFullText.ToString()).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Other failures are only logged; whatever was drawn stays in the chat, and nothing is
            // added to history.
            LogHelper.Log("Answer processing failed: " + e.Message, e);
        }
        finally
        {
            // Releases only when the slot was taken, matching the same isNormalRequest guard used
            // at the start.
            if (isNormalRequest)
            {
                Interlocked.Decrement(ref _activeNormalAnswerCount);
                _normalAnswerSemaphore.Release();
            }
            _chatMessageHandler.FinishAnswerReception();
            currentCts?.Dispose();
        }
    }

    /// <summary>
    /// Parses one chunk one character at a time. Backticks are counted and decided when the next
    /// non-backtick character arrives. A run of three or more in text opens a fence whose language
    /// is read up to the line break, and in code it closes the block. A language line cut off by
    /// the end of the chunk waits in PendingLang and resumes at the start of the next call, and
    /// each call ends with a throttled redraw.
    /// </summary>
    private void AppendAndParseChunkIntoSegments(
        AnswerState state,
        string chunk,
        bool useThrottling,
        TimeSpan throttleInterval)
    {
        for (int i = 0; i < chunk.Length; i++)
        {
            // Continues a fence language line that started in an earlier chunk.
            if (state.PendingLang is not null)
            {
                int endLine = i;
                while (endLine < chunk.Length && chunk[endLine] != '\n' && chunk[endLine] != '\r')
                {
                    state.PendingLang.Append(chunk[endLine]);
                    endLine++;
                }

                // Still no line break in this chunk, so the partial language stays buffered for
                // the next call.
                if (endLine >= chunk.Length)
                {
                    ApplyUiUpdate(state, useThrottling, throttleInterval);
                    return;
                }

                var candidate = state.PendingLang.ToString();
                var lang = candidate.Trim();
                state.PendingLang = null;

                // A language must be made only of letters, digits, _, + or -. For example,
                // "python" opens a code block, while an empty tag or "c sharp" puts the backticks
                // and the raw line back into the text.
                if (string.IsNullOrEmpty(lang) || !System.Text.RegularExpressions.Regex.IsMatch(lang, @"^[a-zA-Z0-9_+\-]+$"))
                {
                    state.CurrentText.Append("```");
                    state.CurrentText.Append(candidate);
                    // Setting i to endLine - 1 makes the loop's i++ land on the line break, which
                    // is then handled as an ordinary character.
                    i = endLine - 1;
                    continue;
                }

                // Text gathered so far is drawn at once, ignoring the throttle, so it is not lost
                // when the parser switches to code.
                ForceApplyTextNow(state);

                state.CurrentKind = SegmentKind.Code;
                state.CurrentCodeLang = lang;
                state.CurrentCode.Clear();
                state.CodeMessage = null;
                // The code bubble is created on the first non-empty draw of this block.
                state.NeedNewCodeMessage = true;
                i = endLine - 1;
                continue;
            }

            char c = chunk[i];

            // Backticks are never written directly; only the length of the run is kept, and it may
            // span chunks.
            if (c == '`')
            {
                state.BacktickRun++;
                continue;
            }

            // The run ends at c, and HandleBackticks decides what the run means and consumes c as
            // well.
            if (state.BacktickRun > 0)
            {
                HandleBackticks(state, state.BacktickRun, c, ref i, chunk);
                state.BacktickRun = 0;
                continue;
            }

            AppendCharToCurrent(state, c);
        }

        ApplyUiUpdate(state, useThrottling, throttleInterval);
    }

    /// <summary>
    /// Decides a finished backtick run. In text, three or more backticks followed directly by a
    /// line break stay literal; otherwise they start reading a fence language from the run's next
    /// character. In code, three or more close the block whatever follows. Fewer than three are
    /// always literal.
    /// </summary>
    private void HandleBackticks(
        AnswerState state,
        int count,
        char nextNonBacktickChar,
        ref int index,
        string chunk)
    {
        if (count >= 3)
        {
            if (state.CurrentKind == SegmentKind.Text)
            {
                if (nextNonBacktickChar == '\n' || nextNonBacktickChar == '\r')
                {
                    state.CurrentText.Append("```");
                    AppendCharToCurrent(state, nextNonBacktickChar);
                    return;
                }

                var langBuffer = state.PendingLang ?? new StringBuilder();
                state.PendingLang = langBuffer;

                int endLine = index;
                bool foundEnd = false;
                while (endLine < chunk.Length)
                {
                    char c = chunk[endLine];
                    if (c == '\n' || c == '\r')
                    {
                        foundEnd = true;
                        break;
                    }
                    langBuffer.Append(c);
                    endLine++;
                }

                // No line break in this chunk: PendingLang keeps the partial language, and moving
                // index to the last character ends the caller's loop. The next call then resumes
                // in the PendingLang branch.
                if (!foundEnd)
                {
                    index = chunk.Length - 1;
                    return;
                }

                var candidate = langBuffer.ToString().Trim();
                state.PendingLang = null;

                if (string.IsNullOrEmpty(candidate) || !System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[a-zA-Z0-9_+\-]+$"))
                {
                    state.CurrentText.Append("```");
                    state.CurrentText.Append(langBuffer.ToString());
                    index = endLine - 1;
                    return;
                }

                ForceApplyTextNow(state);

                state.CurrentKind = SegmentKind.Code;
                state.CurrentCodeLang = candidate;
                state.CurrentCode.Clear();
                state.CodeMessage = null;
                state.NeedNewCodeMessage = true;
                // Leaves index just before the line break, so the caller's loop continues at the
                // break.
                index = endLine - 1;
            }
            else
            {
                // Draws the block with its closing fence; the text that follows gets a new bubble
                // through NeedNewTextMessage.
                ForceApplyCodeNow(state, closed: true);

                state.CurrentKind = SegmentKind.Text;
                state.CurrentCodeLang = null;
                state.CurrentText.Clear();
                state.NeedNewTextMessage = true;

                // The character after the closing run starts the new text; a line break here is
                // later trimmed by NormalizeBlock.
                AppendCharToCurrent(state, nextNonBacktickChar);
            }

            return;
        }

        // fallback
        for (int i = 0; i < count; i++)
        {
            AppendCharToCurrent(state, '`');
        }

        AppendCharToCurrent(state, nextNonBacktickChar);
    }

    private static void AppendCharToCurrent(AnswerState state, char c)
    {
        if (state.CurrentKind == SegmentKind.Text)
        {
            state.CurrentText.Append(c);
        }
        else
        {
            state.CurrentCode.Append(c);
        }
    }

    /// <summary>
    /// The first real text clears the placeholder's content and reuses that bubble instead of
    /// opening a new one.
    /// </summary>
    private void StartRealContentIfNeeded(AnswerState state)
    {
        if (state.StartedRealContent)
        {
            return;
        }

        state.StartedRealContent = true;

        if (state.NormalMessage is not null)
        {
            _chatMessageHandler.UpdateMessage(
                state.NormalMessage,
                string.Empty,
                state.Shot,
                ChatRole.ASSISTANT,
                state.ManualRequest);
        }
    }

    /// <summary>
    /// Used when code comes first: the placeholder bubble is removed, since code gets its own
    /// bubble, and it is marked as started so the text path does not try to clear it.
    /// </summary>
    private void RemovePlaceholderIfNeeded(AnswerState state)
    {
        if (state.PlaceholderRemoved)
        {
            return;
        }

        if (state.NormalMessage is not null)
        {
            _chatMessageHandler.RemoveMessage(state.NormalMessage);
            state.NormalMessage = null;
        }

        state.PlaceholderRemoved = true;
        state.StartedRealContent = true;
    }

    /// <summary>
    /// Draws the whole current text segment, trimmed, replacing the bubble's content rather than
    /// adding to it. An empty or all-whitespace segment is skipped.
    /// </summary>
    private void ForceApplyTextNow(AnswerState state)
    {
        var text = NormalizeBlock(state.CurrentText.ToString());
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        StartRealContentIfNeeded(state);

        if (state.NeedNewTextMessage)
        {
            // Text after a code block continues in a fresh bubble with index -1 that is not a new
            // answer.
            state.NormalMessage = _chatMessageHandler.BeginAnswerMessage(
                string.Empty,
                state.ManualRequest,
                state.AutomaticRequest,
                -1,
                startNewAnswer: false,
                shot: false);

            state.NeedNewTextMessage = false;
        }

        if (state.NormalMessage is null && state.StartNewAnswerWithContent)
        {
            state.NormalMessage = _chatMessageHandler.BeginAnswerMessage(
                text,
                state.ManualRequest,
                state.AutomaticRequest,
                state.QuestionHistoryIndex,
                startNewAnswer: true,
                shot: state.Shot);
            state.StartNewAnswerWithContent = false;
        }
        else
        {
            // Creates a bubble when none exists, for example after code came first and its
            // placeholder was removed.
            state.NormalMessage ??= _chatMessageHandler.BeginAnswerMessage(
                string.Empty,
                state.ManualRequest,
                state.AutomaticRequest,
                -1,
                startNewAnswer: false,
                shot: false);

            _chatMessageHandler.UpdateMessage(
                state.NormalMessage,
                text,
                state.Shot,
                ChatRole.ASSISTANT,
                state.ManualRequest);
        }

        // Restarts the throttle clock, and the pending snapshot is cleared because everything is
        // now drawn.
        state.LastAppliedAt = DateTime.UtcNow;
        state.PendingText = string.Empty;
    }

    /// <summary>
    /// Draws the current code as markdown with a fence; closed adds the closing fence. For example,
    /// language "py" and code "x=1" give "```py\nx=1" while the block is open. The first draw
    /// creates the code bubble and later draws update it.
    /// </summary>
    private void ForceApplyCodeNow(AnswerState state, bool closed)
    {
        var code = NormalizeBlock(state.CurrentCode.ToString());
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        if (!state.StartedRealContent)
        {
            RemovePlaceholderIfNeeded(state);
        }

        var fullBlock = BuildMarkdownFence(state.CurrentCodeLang, code, closed);
        if (state.NeedNewCodeMessage || state.CodeMessage is null)
        {
            // The language is detected from the whole fenced block, not only from the fence tag.
            state.CodeMessage = _chatMessageHandler.BeginCodeMessage(
                fullBlock,
                DetectCodeLanguage(fullBlock),
                ChatRole.ASSISTANT,
                state.ManualRequest,
                state.AutomaticRequest,
                state.QuestionHistoryIndex,
                state.StartNewAnswerWithContent);
            state.StartNewAnswerWithContent = false;

            state.NeedNewCodeMessage = false;
        }
        else
        {
            _chatMessageHandler.UpdateCodeMessage(
                state.CodeMessage,
                fullBlock,
                state.Shot,
                state.ManualRequest);
        }

        state.LastAppliedAt = DateTime.UtcNow;
        state.PendingCode = string.Empty;
    }

    /// <summary>
    /// If the last draw was less than one interval ago, only a snapshot of the current segment is
    /// stored; otherwise the segment is drawn now. For example, with 50 ms and a last draw 20 ms
    /// ago, this update is skipped, and the snapshot waits for the next chunk or FlushPending.
    /// </summary>
    private void ApplyUiUpdate(AnswerState state, bool useThrottling, TimeSpan throttleInterval)
    {
        var now = DateTime.UtcNow;

        if (useThrottling && (now - state.LastAppliedAt) < throttleInterval)
        {
            if (state.CurrentKind == SegmentKind.Text)
            {
                state.PendingText = state.CurrentText.ToString();
            }
            else
            {
                state.PendingCode = state.CurrentCode.ToString();
            }
            return;
        }

        if (state.CurrentKind == SegmentKind.Text)
        {
            ForceApplyTextNow(state);
        }
        else
        {
            ForceApplyCodeNow(state, closed: false);
        }
    }

    private void FlushPending(AnswerState state)
    {
        // A trailing run of backticks at the end of the stream is kept as literal characters,
        // unless three or more of them close an open code block.
        if (state.BacktickRun > 0)
        {
            // For example, an answer ending "…code```" inside code drops the three backticks and
            // lets the flush close the block, while "``" at the end of text is kept.
            if (!(state.CurrentKind == SegmentKind.Code && state.BacktickRun >= 3))
            {
                for (int i = 0; i < state.BacktickRun; i++)
                {
                    AppendCharToCurrent(state, '`');
                }
            }
            state.BacktickRun = 0;
        }

        if (state.CurrentKind == SegmentKind.Text)
        {
            if (!string.IsNullOrEmpty(state.PendingText))
            {
                // Replaces the buffer with the last throttled snapshot when one is held, then
                // draws.
                state.CurrentText.Clear();
                state.CurrentText.Append(state.PendingText);
                state.PendingText = string.Empty;
            }

            ForceApplyTextNow(state);
        }
        else
        {
            if (!string.IsNullOrEmpty(state.PendingCode))
            {
                state.CurrentCode.Clear();
                state.CurrentCode.Append(state.PendingCode);
                state.PendingCode = string.Empty;
            }

            // Code still open at the end of the stream is drawn with a closing fence.
            ForceApplyCodeNow(state, closed: true);
        }
    }

    /// <summary>
    /// FlushPending on the UI thread, with a token passed through to UiSafe.
    /// </summary>
    private Task FlushPendingAsync(AnswerState state, CancellationToken cancellationToken)
    {
        return UiSafe.DoAndWaitAsync(() => FlushPending(state), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Trims both ends, which removes the line break after an opening fence; a block that is only
    /// whitespace counts as empty and is not drawn.
    /// </summary>
    private static string NormalizeBlock(string text)
    {
        return text.Trim();
    }

    /// <summary>
    /// A missing or blank language becomes "text"; for example, a null language with code "a"
    /// closed gives "```text\na\n```".
    /// </summary>
    private static string BuildMarkdownFence(string? lang, string code, bool closed)
    {
        var safeLang = string.IsNullOrWhiteSpace(lang) ? "text" : lang.Trim();
        if (!closed)
        {
            return $"```{safeLang}\n{code}";
        }

        return $"```{safeLang}\n{code}\n```";
    }

    /// <summary>
    /// Uses CodeBlockParser's language unless it reports "text" (ignoring case). Then it checks
    /// keywords in order (Python, then JavaScript, then Java) and falls back to C#. Because of that
    /// order, a snippet containing "import " is reported as Python even when it also contains
    /// "public class".
    /// </summary>
    private static string DetectCodeLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "C#";
        }

        var detected = CodeBlockParser.Parse(code).Language;
        if (!string.Equals(detected, "text", StringComparison.OrdinalIgnoreCase))
        {
            return detected;
        }

        if (code.Contains("def ", StringComparison.Ordinal) ||
            code.Contains("import ", StringComparison.Ordinal) ||
            code.Contains("print(", StringComparison.Ordinal))
        {
            return "Python";
        }

        if (code.Contains("function", StringComparison.Ordinal) ||
            code.Contains("let ", StringComparison.Ordinal) ||
            code.Contains("const ", StringComparison.Ordinal))
        {
            return "JavaScript";
        }

        if (code.Contains("public class", StringComparison.Ordinal) ||
            code.Contains("System.out.println", StringComparison.Ordinal))
        {
            return "Java";
        }

        return "C#";
    }

    /// <summary>
    /// Overwrites log/requestHistory.txt, relative to the working directory, with the question and
    /// history on each call; any I/O failure is logged and swallowed.
    /// </summary>
    private static void SaveRequestHistory(
        List<ChatHistoryMessage> chatHistory,
        string question)
    {
        try
        {
            Directory.CreateDirectory("log");

            using var writer = new StreamWriter(Path.Combine("log", "requestHistory.txt"), false, Encoding.UTF8);
            writer.WriteLine($"Запрос: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            writer.WriteLine("Вопрос: " + question);
            writer.WriteLine();
            writer.WriteLine("=== История чата ===");
            foreach (var m in chatHistory)
            {
                writer.WriteLine($"{ChatRoleHelper.GetHistoryRoleName(m.Role)}: {m.Content}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Save request history failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes only when the LogQuestionContext setting is true. It appends to context/&lt;session
    /// id&gt;.txt, using "unknown_session" when there is no id, and skips an answer that is exactly
    /// "NOQ".
    /// </summary>
    private static void SaveQuestion(
        List<ChatHistoryMessage> chatHistory,
        string question,
        string finalAnswer)
    {
        if (!AppState.Config.GetBool("LogQuestionContext", false))
        {
            return;
        }

        try
        {
            if (string.Equals("NOQ", finalAnswer, StringComparison.Ordinal))
            {
                return;
            }

            Directory.CreateDirectory("context");

            var sessionId = string.IsNullOrEmpty(AppState.SessionId) ? "unknown_session" : AppState.SessionId;
            using (var writer = new StreamWriter(Path.Combine("context", $"{sessionId}.txt"), true, Encoding.UTF8))
            {
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine("=== Chat History ===");
                foreach (var m in chatHistory)
                {
                    writer.WriteLine($"{m.Role}: {m.Content}");
                }
                writer.WriteLine();
                writer.WriteLine("=== Question ===");
                writer.WriteLine(question);
                writer.WriteLine();
                writer.WriteLine("=== Final Answer ===");
                writer.WriteLine(finalAnswer);
                writer.WriteLine();
                writer.WriteLine("-----------------------------------------------------------------");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Save question context failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the last answered index, so the next automatic request for any index, including the
    /// previous one, is processed.
    /// </summary>
    public void Reset()
    {
        _lastQuestionIndexForAnswer = -1;
    }

    /// <summary>
    /// Disposes the answer service only if it implements IDisposable, then the semaphore.
    /// </summary>
    public void Dispose()
    {
        (_answerService as IDisposable)?.Dispose();
        _normalAnswerSemaphore.Dispose();
    }

    /// <summary>
    /// Parse and render progress for one request, created in each call of the main overload and
    /// used inside its UI-thread callbacks.
    /// </summary>
    private sealed class AnswerState
    {
        /// <summary>
        /// Bubble for the current prose segment; it starts as the placeholder and becomes null when
        /// that placeholder is removed.
        /// </summary>
        public Border? NormalMessage { get; set; }

        /// <summary>
        /// Bubble for the current code block; set to null when a new block opens so the next draw
        /// creates one.
        /// </summary>
        public Border? CodeMessage { get; set; }

        public bool Shot { get; set; }
        public bool ManualRequest { get; set; }
        public bool AutomaticRequest { get; set; }
        public bool StartNewAnswerWithContent { get; set; }

        public SegmentKind CurrentKind { get; set; } = SegmentKind.Text;

        public StringBuilder CurrentText { get; } = new();
        public StringBuilder CurrentCode { get; } = new();

        public string? CurrentCodeLang { get; set; }

        /// <summary>
        /// Backticks seen but not yet decided; the run can continue into the next chunk.
        /// </summary>
        public int BacktickRun { get; set; }
        /// <summary>
        /// Not null only while a fence language line is waiting for its line break across chunks.
        /// </summary>
        public StringBuilder? PendingLang { get; set; }

        /// <summary>
        /// Set one second in the past, so the first draw is not throttled unless the interval is at
        /// least one second.
        /// </summary>
        public DateTime LastAppliedAt { get; set; } = DateTime.UtcNow.AddSeconds(-1);
        /// <summary>
        /// Snapshot of CurrentText taken by a throttled update; FlushPending draws it, and every
        /// real draw clears it.
        /// </summary>
        public string PendingText { get; set; } = string.Empty;
        public string PendingCode { get; set; } = string.Empty;

        public bool StartedRealContent { get; set; }

        /// <summary>
        /// Set when a code block closes, so the next text is drawn in a new bubble.
        /// </summary>
        public bool NeedNewTextMessage { get; set; }
        public bool NeedNewCodeMessage { get; set; }

        /// <summary>
        /// Stops the placeholder bubble from being removed twice.
        /// </summary>
        public bool PlaceholderRemoved { get; set; }

        /// <summary>
        /// Question index attached to bubbles begun for this answer; -1 means none.
        /// </summary>
        public int QuestionHistoryIndex { get; set; } = -1;
    }
}
