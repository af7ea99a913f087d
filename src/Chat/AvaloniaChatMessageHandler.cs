/*
 * Builds and maintains the chat transcript as Borders in a StackPanel inside a ScrollViewer; each
 * Border's Child is a text, markdown, code or diagram view, and its Tag holds a CommonChatHistory
 * index or -1. Speech-recognition partials and finals create or update one live Border per audio
 * source, and a final can start an answer through AnswerProcessor. Answer chunks come back through
 * the Begin/Update answer and code methods, and each new answer opens an AnswerPage so FROM_TOP
 * mode can show one answer at a time. Scrolling, teleprompter text, translation previews and
 * right-click copy all work from these same Borders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Melvalin.Avalonia.Models;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Chat;

internal sealed class AvaloniaChatMessageHandler
{
    private readonly StackPanel _messagesPanel;
    private readonly ScrollViewer _scrollViewer;
    /// <summary>
    /// Index-addressed message store. Borders point into it through their Tag, so any removal or
    /// edit of a Border must be mirrored here through that index.
    /// </summary>
    private readonly CommonChatHistory _history = new CommonChatHistory();
    /// <summary>
    /// Filters recognition results to the stream opened by BeginRecognitionStream and prepares the
    /// phrase text. Both Accepts and Prepare must pass before a partial or final result reaches the
    /// chat.
    /// </summary>
    private readonly SingleStreamRecognitionState _singleStreamRecognition = new SingleStreamRecognitionState();
    /// <summary>
    /// Owns the auto-scroll pause state and applies scroll offsets. The constructor gives it a
    /// font-size getter and CanResumeAutoScrollAtEnd as callbacks, so both read the current
    /// configuration each time they run.
    /// </summary>
    private readonly ChatScrollPositionController _scrollPositionController;
    private RuntimeConfiguration _config;
    /// <summary>
    /// Live Border for the current non-microphone phrase. Partials update it in place; a final
    /// fills it and then sets it to null, so the next phrase starts a new Border.
    /// </summary>
    private Border _currentPartialMessage;
    /// <summary>
    /// Same as the speaker partial field, but for microphone input shown with the CANDIDATE role.
    /// </summary>
    private Border _currentPartialMicMessage;
    /// <summary>
    /// Assistant Border last created by BeginAnswerMessage. Teleprompter updates and the FROM_TOP
    /// hide-on-first-content logic react only to this Border or to the group's first Border.
    /// </summary>
    private Border _currentAnswerMessage;
    /// <summary>
    /// Assistant code Border last created by BeginCodeMessage. PrepareNewAnswer clears it, so a
    /// code update that belongs to an earlier answer no longer drives the teleprompter.
    /// </summary>
    private Border _currentCodeMessage;
    /// <summary>
    /// First Border of the current answer, either a text or a code Border. It is the scroll anchor
    /// in FROM_DOWN mode, and an update to it restarts teleprompter accumulation. Null means no
    /// anchor has been chosen yet for this answer.
    /// </summary>
    private Border _currentAnswerGroupFirst;
    private AnswerProcessor _answerProcessor;
    /// <summary>
    /// History index of the question that a speaker final sends to AnswerProcessor; -1 when none.
    /// Partial handling can set it too, for example when a microphone phrase ends with "...".
    /// </summary>
    private int _questionIndex = -1;
    /// <summary>
    /// Number of answer streams open between BeginAnswerReception and FinishAnswerReception. While
    /// it is above zero, new user-side messages do not pull the view to the end, and an empty
    /// active page is not removed.
    /// </summary>
    private int _activeAnswerReceivers;
    /// <summary>
    /// User-side Border that was auto-positioned when it was added. Later updates to this Border
    /// keep the view scrolled to the end while it grows.
    /// </summary>
    private Border _bottomFollowUserMessage;
    /// <summary>
    /// Set once the messages before the current answer have been hidden in FROM_TOP mode, so hiding
    /// and its scroll run only once per answer. PrepareNewAnswer and ShowAllMessagesCore clear it.
    /// </summary>
    private bool _previousMessagesHiddenForCurrentAnswer;
    /// <summary>
    /// Set by PrepareNewAnswer and consumed by TakeTeleprompterStartPending, so only the first
    /// teleprompter update of each answer asks the teleprompter to start.
    /// </summary>
    private bool _teleprompterStartPending;
    private Action<string> _recordingStatusUpdater;
    private readonly Action _showMessageCopiedToast;
    private string _fontFamily;
    private double _surfaceOpacity = 1;
    /// <summary>
    /// Answer pages in creation order. Each page lists the assistant Borders of one answer;
    /// FROM_TOP mode shows a single page at a time.
    /// </summary>
    private readonly List<AnswerPage> _answerPages = new List<AnswerPage>();
    /// <summary>
    /// Index of the page the user sees in FROM_TOP mode; -1 when there are no pages.
    /// NormalizeSelectedAnswerPageIndex moves any out-of-range value back to the last page.
    /// </summary>
    private int _selectedAnswerPageIndex = -1;
    /// <summary>
    /// Page that receives new assistant Borders. It can differ from the selected page when an
    /// automatic answer arrives while the user is reading an older page.
    /// </summary>
    private AnswerPage _activeAnswerPage;
    public RecognitionSessionInitialization SessionInitialization { get; } = new RecognitionSessionInitialization();
    /// <summary>
    /// One-shot flag read by the final-recognition handler: when set, the next final requests a
    /// manual answer. The handler clears it before awaiting the request.
    /// </summary>
    public bool TextFromRecognizeNow { get; set; }
    /// <summary>
    /// Knowledge option passed with the answer request that TextFromRecognizeNow triggers; reset to
    /// null together with that flag.
    /// </summary>
    public bool? UseKnowledgeFromRecognizeNow { get; set; }
    /// <summary>
    /// Raised whenever the page list, the selection or the display mode may have changed;
    /// subscribers re-read GetAnswerPageNavigationState.
    /// </summary>
    public event Action AnswerPageNavigationChanged;
    internal bool HasSpeechTranslationPreview
    {
        // True while at least one segment translation is still a non-final preview.
        get { return _translationPreviews.Count > 0; }
    }

    /// <summary>
    /// Holds the text of each Border of the current answer so the teleprompter can be given the
    /// combined text of all of them.
    /// </summary>
    private readonly TeleprompterAnswerAccumulator _teleprompterAccumulator = new TeleprompterAnswerAccumulator();
    /// <summary>
    /// Maps a recognition segment id to its non-final translation Border, with ordinal key
    /// comparison. Entries leave on the final translation, on an empty translation, or when
    /// previews are finalized or cleared.
    /// </summary>
    private readonly Dictionary<string, Border> _translationPreviews = new Dictionary<string, Border>(StringComparer.Ordinal);
    /// <summary>
    /// Set by FinalizeSpeechTranslationPreviewsAsync and cleared by BeginRecognitionStream; while
    /// set, UpdateSpeechTranslation ignores incoming translations.
    /// </summary>
    private bool _speechTranslationStopped;

    public AvaloniaChatMessageHandler(StackPanel messagesPanel, ScrollViewer scrollViewer, RuntimeConfiguration config, Action showMessageCopiedToast = null)
    {
        _messagesPanel = messagesPanel;
        _scrollViewer = scrollViewer;
        _config = config;
        _showMessageCopiedToast = showMessageCopiedToast;
        // A null or blank configured font becomes "Segoe UI"; every text view created later reads
        // this normalized value.
        _fontFamily = NormalizeFontFamily(config.FontFamily);
        // The font-size getter is a lambda over _config, so after UpdateConfig the controller sees
        // the new size without being rebuilt.
        _scrollPositionController = new ChatScrollPositionController(
            scrollViewer,
            () => _config.FontSize,
            CanResumeAutoScrollAtEnd);
    }

    public void UpdateConfig(RuntimeConfiguration config)
    {
        // The old display direction is read before _config is replaced, because the switch below
        // needs both the old and the new value.
        bool wasFromTopMode = _config.ChatDisplayDirection ==
            ChatDisplayDirection.FROM_TOP;
        string previousFontFamily = _fontFamily;
        _config = config;
        _fontFamily = NormalizeFontFamily(config.FontFamily);

        // Leaving FROM_TOP reveals every message, since page mode may have hidden most of them;
        // entering FROM_TOP shows only the newest answer page. Neither branch scrolls.
        if (wasFromTopMode && _config.ChatDisplayDirection !=
            ChatDisplayDirection.FROM_TOP)
        {
            ShowAllMessages(false);
        }
        else if (!wasFromTopMode && _config.ChatDisplayDirection ==
            ChatDisplayDirection.FROM_TOP)
        {
            ShowLatestAnswerPage(false);
        }

        // Fonts are re-applied only when the family name really changed, compared ignoring case,
        // which avoids relayout of every message on unrelated setting changes.
        if (!string.Equals(previousFontFamily, _fontFamily, StringComparison.OrdinalIgnoreCase))
        {
            UpdateAllMessagesFontFamily(_fontFamily);
        }

        // Code and diagram themes are re-applied on every config update, whether or not the theme
        // index changed.
        UpdateAllEmbeddedContentThemes(_config.CodeColorTheme);
        NotifyAnswerPageNavigationChanged();
    }

    public void UpdateSurfaceOpacity(double surfaceOpacity)
    {
        // Stored first, so messages created later pick up the same opacity, then applied to every
        // existing message.
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        UiSafe.Do(_messagesPanel, () =>
        {
            // Only top-level children are listed here; ApplySurfaceOpacityToControl walks into
            // each Border's content.
            foreach (Control child in _messagesPanel.Children)
            {
                ApplySurfaceOpacityToControl(child, _surfaceOpacity);
            }

            _messagesPanel.InvalidateVisual();
            _scrollViewer.InvalidateVisual();
        });
    }

    /// <summary>
    /// Changes only existing controls. _config.FontSize is not updated here, so new messages keep
    /// using the configured size until UpdateConfig supplies a new one.
    /// </summary>
    public void UpdateAllMessagesFontSize(double fontSize)
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            foreach (Control child in _messagesPanel.Children)
            {
                ApplyFontSizeToControl(child, fontSize);
            }

            _messagesPanel.InvalidateMeasure();
            _scrollViewer.InvalidateMeasure();
        });
    }

    public void UpdateAllMessagesFontFamily(string fontFamily)
    {
        // Stored as well as applied, so messages created afterwards use the same family.
        _fontFamily = NormalizeFontFamily(fontFamily);
        UiSafe.Do(_messagesPanel, () =>
        {
            foreach (Control child in _messagesPanel.Children)
            {
                ApplyFontFamilyToControl(child, _fontFamily);
            }

            _messagesPanel.InvalidateMeasure();
            _scrollViewer.InvalidateMeasure();
        });
    }

    /// <summary>
    /// Only code and diagram views react to the theme; other controls are walked but left
    /// unchanged.
    /// </summary>
    private void UpdateAllEmbeddedContentThemes(int themeIndex)
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            foreach (Control child in _messagesPanel.Children)
            {
                ApplyThemeToControl(child, themeIndex);
            }

            _messagesPanel.InvalidateMeasure();
            _scrollViewer.InvalidateMeasure();
        });
    }

    public void SetAnswerProcessor(AnswerProcessor answerProcessor)
    {
        _answerProcessor = answerProcessor;
    }

    public void SetRecordingStatusUpdater(Action<string> recordingStatusUpdater)
    {
        _recordingStatusUpdater = recordingStatusUpdater;
    }

    public bool CopyMessageAtWindowPoint(Point windowPoint)
    {
        // Returns false when no visible message is under the point or the message has no text;
        // false is also the fallback result given to UiSafe.Do.
        return UiSafe.Do(_messagesPanel, () =>
        {
            var messageBorder = FindMessageAtWindowPoint(windowPoint);
            return messageBorder != null && CopyMessageToClipboard(messageBorder);
        }, default, () => false);
    }

    public Action CreateMessageCopyAction(Point windowPoint)
    {
        // The text is read now, so the returned action copies the message as it was when the
        // action was created, even if the message later changes. Null means there is nothing to
        // copy.
        var messageBorder = FindMessageAtWindowPoint(windowPoint);
        var text = messageBorder == null ? null : GetTextMessageRawText(messageBorder.Child);
        return string.IsNullOrEmpty(text)
            ? null
            : () => SafeTask.FireAndForget(CopyMessageTextAsync(text), "Copy chat message");
    }

    public Border AddMessageToChat(string text, ChatRole chatRole, bool manualRequest = false, bool saveInHistory = true)
    {
        return UiSafe.Do(_messagesPanel, () =>
        {
            // The first assistant message marks the teleprompter as in progress; both teleprompter
            // update methods return early while this flag is false.
            if (chatRole == ChatRole.ASSISTANT && !AppState.TeleprompterInProgress)
            {
                AppState.TeleprompterInProgress = true;
            }

            // Assistant text is not stored in this history here (AnswerProcessor adds the answer
            // once it ends); non-assistant messages get their history index in Tag, and -1 means
            // not stored. Tag is later used for history updates, deletion, question lookup and
            // context-separator placement.
            int historyIndex = -1;
            if (chatRole != ChatRole.ASSISTANT && saveInHistory)
            {
                historyIndex = _history.Add(text, chatRole);
            }

            // Side choice and margin: a left message gets no left margin, a right one a 50 unit
            // left margin so bubbles do not span the full width.
            bool left = ShouldPlaceLeft(chatRole);
            // MaxWidth follows the viewer width minus 32 with a floor of 120; a 400 wide viewer
            // gives 368, a 100 wide one gives 120. MinHeight of 1.5 times the font keeps
            // single-line bubbles from collapsing, and ApplyFontSizeToControl keeps that ratio on
            // size changes.
            Border border = new Border
            {
                Background = GetBackgroundBrush(chatRole),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(5),
                Margin = new Thickness(left ? 0 : 50, 2, 5, 2),
                Tag = historyIndex,
                HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                MinHeight = _config.FontSize * 1.5,
                MaxWidth = Math.Max(120, _scrollViewer.Bounds.Width - 32)
            };
            AttachCopyHandler(border);
            ChatMessageChrome.ApplyMessage(border, left);

            // Read before the child is added, because the new Border enlarges the extent and would
            // otherwise make the view look scrolled away from the end.
            bool wasScrolledToEnd = _scrollPositionController.IsScrolledToEnd();
            // Auto-scroll resumes here only when the view is already at the end and resuming is
            // allowed, so a user who scrolled up is not pulled back by a new message.
            if (wasScrolledToEnd && CanResumeAutoScrollAtEnd())
            {
                _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
            }

            // Content is built after the scroll check and before the Border joins the panel, so it
            // is measured once with its real content.
            border.Child = CreateTextMessageContent(text, chatRole, left);
            _messagesPanel.Children.Add(border);
            // Only assistant Borders join the active answer page; in FROM_TOP mode they are hidden
            // right away when that page is not the selected one.
            RegisterAnswerPageMessage(border, chatRole);

            // Decided once and reused for both follow tracking and scrolling, so the two never
            // disagree for the same message.
            bool shouldAutoPositionNewMessage = ShouldAutoPositionNewMessage(chatRole, wasScrolledToEnd);
            TrackBottomFollowUserMessage(border, chatRole, shouldAutoPositionNewMessage);
            ScrollAfterMessageAdded(border, chatRole, shouldAutoPositionNewMessage);

            return border;
        });
    }

    public void UpdateMessage(Border message, string text, bool shot, ChatRole chatRole, bool manualRequest = false)
    {
        if (message == null)
        {
            return;
        }

        UiSafe.Do(message, () =>
        {
            // These three checks run before the content changes:
            // ShouldHidePreviousForUpdatedAnswer must see the old raw text to detect the first
            // real content, and the scroll position must be read before the new text changes the
            // layout.
            bool wasScrolledToEnd = _scrollPositionController.IsScrolledToEnd();
            bool shouldHidePreviousForUpdatedAnswer = ShouldHidePreviousForUpdatedAnswer(message, text, chatRole);
            bool shouldKeepUpdatedUserMessageAtBottom = ShouldKeepUpdatedUserMessageAtBottom(
                message,
                chatRole,
                wasScrolledToEnd);
            // The background is set again on each update, so an update passing a different role
            // also recolors the bubble.
            message.Background = GetBackgroundBrush(chatRole);

            UpdateTextMessageContent(message, text, chatRole);
            // Only Borders that were stored in history carry a non-negative Tag; assistant Borders
            // and previews created with saveInHistory false have -1 and are skipped.
            if (message.Tag is int historyIndex && historyIndex >= 0)
            {
                _history.Update(historyIndex, text);
            }

            // In FROM_TOP mode, the first real chunk of an automatic answer hides everything above
            // it, replacing the placeholder view that stayed onscreen until now.
            if (shouldHidePreviousForUpdatedAnswer)
            {
                HidePreviousMessages(message);
                _previousMessagesHiddenForCurrentAnswer = true;
            }

            // Keeping a growing user message at the bottom takes priority; otherwise only
            // assistant and translation updates scroll, and only while auto-scroll is not paused.
            if (shouldKeepUpdatedUserMessageAtBottom)
            {
                ScrollToEndSoon();
            }
            else if (ShouldScrollUpdatedMessage(chatRole) && ShouldAutoScroll())
            {
                ScrollMessageSoon(GetScrollAnchor(message, chatRole));
            }

            // Runs last, after the content and the history entry hold the new text.
            UpdateTeleprompterFromTextMessage(message, text, shot, chatRole);
        });
    }

    public Border BeginAnswerMessage(
        string text = "",
        bool manualRequest = false,
        bool automaticRequest = false,
        int questionHistoryIndex = -1,
        bool startNewAnswer = false,
        bool shot = false)
    {
        return UiSafe.Do(_messagesPanel, () =>
        {
            // Text that starts with the request-answer prefix or equals one of the placeholder
            // constants starts a new answer even without startNewAnswer.
            bool isAnswerPlaceholder = IsNewAnswerPlaceholder(text);
            bool beginNewAnswer = startNewAnswer || isAnswerPlaceholder;
            // A manual request outside FROM_TOP jumps to the end first, so the new answer becomes
            // visible even if the user had scrolled up.
            if (beginNewAnswer && manualRequest && !IsFromTopMode())
            {
                ScrollToEndSoon();
            }

            if (beginNewAnswer)
            {
                // Must run before AddMessageToChat: it opens the new page, and AddMessageToChat
                // registers the Border on whichever page is active.
                PrepareNewAnswer(automaticRequest, questionHistoryIndex);
            }

            // With startNewAnswer and real text, the Border starts empty and the text arrives
            // through UpdateMessage below, so the first chunk goes through the same hide, scroll
            // and teleprompter steps as every later chunk.
            _currentAnswerMessage = AddMessageToChat(
                startNewAnswer && !isAnswerPlaceholder ? string.Empty : text,
                ChatRole.ASSISTANT,
                manualRequest);
            if (beginNewAnswer)
            {
                if (IsFromTopMode() && IsActiveAnswerPageAutomatic())
                {
                    // Automatic answers keep their original continuation/placeholder onscreen
                    // until real answer content is available.
                    _currentAnswerGroupFirst = _currentAnswerMessage;
                }
                else
                {
                    AnchorAndScrollNewAnswerIfSelected();
                }
            }
            else if (_currentAnswerGroupFirst == null)
            {
                _currentAnswerGroupFirst = _currentAnswerMessage;
                if (IsFromTopMode() && IsActiveAnswerPageSelected() && !_previousMessagesHiddenForCurrentAnswer)
                {
                    HidePreviousMessages(_currentAnswerMessage);
                    _previousMessagesHiddenForCurrentAnswer = true;
                }
            }

            // Delivers the real text of a started answer; see the empty-text call to
            // AddMessageToChat above.
            if (startNewAnswer && !isAnswerPlaceholder)
            {
                UpdateMessage(_currentAnswerMessage, text, shot, ChatRole.ASSISTANT, manualRequest);
            }

            return _currentAnswerMessage;
        });
    }

    public Border BeginCodeMessage(string text, string language, ChatRole chatRole = ChatRole.ASSISTANT, bool manualRequest = false, bool automaticRequest = false, int questionHistoryIndex = -1, bool startNewAnswer = false)
    {
        return UiSafe.Do(_messagesPanel, () =>
        {
            if (startNewAnswer)
            {
                // Opens a new page and clears the answer state before the Border is created, as
                // BeginAnswerMessage does.
                PrepareNewAnswer(automaticRequest, questionHistoryIndex);
            }

            // Creates a text Border through the usual path, which handles history, page
            // registration and scrolling, then swaps its content for a code view below.
            Border border = AddMessageToChat(text, chatRole, manualRequest);
            // Null when UiSafe.Do did not run the body; the outer fallback also returns null.
            if (border == null)
            {
                return null;
            }

            // The language argument is passed to the parser together with the text; the parsed
            // language decides both the container style and the kind of view.
            CodeBlockContent content = CodeBlockParser.Parse(text, language);
            ApplyCodeMessageContainerStyle(border, chatRole, content.Language);
            border.Child = CreateCodeContentView(content, chatRole);

            if (chatRole == ChatRole.ASSISTANT)
            {
                _currentCodeMessage = border;
                // The code Border becomes the group's first Border when there is none yet, or when
                // the answer so far is only an empty or placeholder text Border, so scrolling and
                // hiding start from real content.
                if (_currentAnswerGroupFirst == null
                    || (_currentAnswerGroupFirst == _currentAnswerMessage && IsEmptyOrPlaceholderMessage(_currentAnswerMessage)))
                {
                    _currentAnswerGroupFirst = border;
                    if (IsFromTopMode() && IsActiveAnswerPageSelected() && !_previousMessagesHiddenForCurrentAnswer)
                    {
                        HidePreviousMessages(border);
                        _previousMessagesHiddenForCurrentAnswer = true;
                    }
                }
            }

            return border;
        }, default, () => null);
    }

    public void UpdateCodeMessage(Border border, string text, bool shot, bool manualRequest = false)
    {
        if (border == null)
        {
            return;
        }

        UiSafe.Do(border, () =>
        {
            // No language is passed here, so the language comes from the text itself, for example
            // from its fence line.
            CodeBlockContent content = CodeBlockParser.Parse(text, null);
            ApplyCodeMessageContainerStyle(border, ChatRole.ASSISTANT, content.Language);
            // The view type follows the parsed language: math becomes markdown, diagram languages
            // a diagram view, everything else a code view. An existing child of the right type is
            // updated; otherwise it is replaced, for example when a block first parsed as plain
            // code turns out to be math.
            if (CodeBlockParser.IsMathLanguage(content.Language))
            {
                string markdown = MarkdownChatMessageView.CreateMathBlockMarkdown(content.Code);
                IBrush textBrush = GetForegroundBrush(ChatRole.ASSISTANT);
                if (border.Child is MarkdownChatMessageView mathView)
                {
                    mathView.Update(markdown, textBrush, _config.FontSize, _surfaceOpacity, _fontFamily);
                }
                else
                {
                    border.Child = new MarkdownChatMessageView(
                        markdown,
                        textBrush,
                        _config.FontSize,
                        _surfaceOpacity,
                        _fontFamily);
                }
            }
            else if (CodeBlockParser.IsDiagramLanguage(content.Language))
            {
                if (border.Child is UmlDiagramBlockView diagramView)
                {
                    diagramView.UpdateSurfaceOpacity(_surfaceOpacity);
                    // Update receives the full text rather than content.Code, while
                    // CreateCodeContentView builds the view from a rebuilt fence.
                    diagramView.Update(text, content.Language, _config.CodeColorTheme);
                }
                else
                {
                    border.Child = new UmlDiagramBlockView(
                        text,
                        content.Language,
                        _config.FontSize,
                        _config.CodeColorTheme,
                        _surfaceOpacity);
                }
            }
            else if (border.Child is CodeBlockView view)
            {
                view.UpdateSurfaceOpacity(_surfaceOpacity);
                view.Update(text, content.Language, _config.CodeColorTheme);
            }
            else
            {
                border.Child = new CodeBlockView(
                    text,
                    content.Language,
                    _config.FontSize,
                    _config.CodeColorTheme,
                    _surfaceOpacity);
            }

            // Same rule as text updates: code chunks of an answer do not scroll in FROM_TOP mode.
            if (ShouldScrollUpdatedMessage(ChatRole.ASSISTANT) && ShouldAutoScroll())
            {
                ScrollMessageSoon(GetScrollAnchor(border, ChatRole.ASSISTANT));
            }

            // Code-only teleprompter path; see UpdateTeleprompterFromCodeMessage for the
            // code-hiding option.
            UpdateTeleprompterFromCodeMessage(border, text, shot);
        });
    }

    private void AttachCopyHandler(Border messageBorder)
    {
        // Tunnel routing with handledEventsToo lets the Border see right presses before child
        // views that mark the event handled.
        messageBorder.AddHandler(
            InputElement.PointerPressedEvent,
            OnMessagePointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    private void OnMessagePointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Right-click copy is disabled in the VELBEDEX domain. Tunnel routing with
        // handledEventsToo sees the press before child views such as code blocks consume it.
        if (ClientDomainSettings.CurrentDomain == Domain.VELBEDEX || sender is not Border border ||
            !e.GetCurrentPoint(border).Properties.IsRightButtonPressed)
        {
            return;
        }

        // The event is marked handled only when something was copied, so a right click on an empty
        // message still reaches the children.
        if (CopyMessageToClipboard(border))
        {
            e.Handled = true;
        }
    }

    private bool CopyMessageToClipboard(Border messageBorder)
    {
        // Raw text is read from the Border's content, so a copy always takes the source text, not
        // the rendered layout.
        var text = GetTextMessageRawText(messageBorder.Child);
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // The clipboard write is asynchronous; true means a copy was started, not that it
        // finished.
        SafeTask.FireAndForget(CopyMessageTextAsync(text), "Copy chat message");
        return true;
    }

    private async Task CopyMessageTextAsync(string text)
    {
        // A panel that is not attached to a top level has no clipboard, and the copy quietly does
        // nothing.
        var clipboard = TopLevel.GetTopLevel(_messagesPanel)?.Clipboard;
        if (clipboard == null)
        {
            return;
        }

        await clipboard.SetTextAsync(text);
        // The toast appears only after SetTextAsync completes.
        UiSafe.Do(_messagesPanel, () => _showMessageCopiedToast?.Invoke());
    }

    private Border FindMessageAtWindowPoint(Point windowPoint)
    {
        // Hit testing needs a Window as the reference for the translated coordinates; any other
        // top level gives null.
        if (TopLevel.GetTopLevel(_messagesPanel) is not Window window)
        {
            return null;
        }

        // Newest messages are checked first. Hidden or zero-sized Borders, such as other answer
        // pages in FROM_TOP mode, are skipped so they cannot be copied.
        foreach (var child in _messagesPanel.Children.OfType<Border>().Reverse())
        {
            if (!child.IsVisible || child.Bounds.Width <= 0 || child.Bounds.Height <= 0)
            {
                continue;
            }

            // TranslatePoint returns null when the Border and the window share no visual root;
            // such Borders are skipped.
            var point = child.TranslatePoint(new Point(0, 0), window);
            if (point != null && new Rect(point.Value, child.Bounds.Size).Contains(windowPoint))
            {
                return child;
            }
        }

        return null;
    }

    private Control CreateCodeContentView(CodeBlockContent content, ChatRole chatRole)
    {
        // Math blocks become markdown built only from the inner code, shown in the role's text
        // color.
        if (CodeBlockParser.IsMathLanguage(content.Language))
        {
            return new MarkdownChatMessageView(
                MarkdownChatMessageView.CreateMathBlockMarkdown(content.Code),
                GetForegroundBrush(chatRole),
                _config.FontSize,
                _surfaceOpacity,
                _fontFamily);
        }

        // Code and diagram views get the code wrapped in a fresh fence with a normalized language.
        string displayText = BuildCodeFence(content.Code, content.Language);
        return CodeBlockParser.IsDiagramLanguage(content.Language)
            ? new UmlDiagramBlockView(
                displayText,
                content.Language,
                _config.FontSize,
                _config.CodeColorTheme,
                _surfaceOpacity)
            : new CodeBlockView(
                displayText,
                content.Language,
                _config.FontSize,
                _config.CodeColorTheme,
                _surfaceOpacity);
    }

    private void ApplyCodeMessageContainerStyle(Border border, ChatRole chatRole, string language)
    {
        // Math is drawn as ordinary bubble content with padding and the role background; code and
        // diagram views draw their own surface, so their container has no padding and a
        // transparent background.
        if (CodeBlockParser.IsMathLanguage(language))
        {
            border.Padding = new Thickness(5);
            border.Background = GetBackgroundBrush(chatRole);
        }
        else
        {
            border.Padding = new Thickness(0);
            border.Background = Brushes.Transparent;
        }
    }

    private static string BuildCodeFence(string code, string language)
    {
        // Example: code "x=1" with language " python " gives a fence opening with ```python, then
        // x=1, then the closing fence; a blank or null language becomes "text".
        string normalizedLanguage = string.IsNullOrWhiteSpace(language)
            ? "text"
            : language.Trim();
        return $"```{normalizedLanguage}\n{code}\n```";
    }

    private Control CreateTextMessageContent(string text, ChatRole chatRole, bool left)
    {
        IBrush foreground = GetForegroundBrush(chatRole);
        // Assistant text always uses the markdown view; other roles use it only when
        // MarkdownChatMessageView asks for the advanced renderer.
        if (ShouldUseMarkdownRenderer(text, chatRole))
        {
            return new MarkdownChatMessageView(text, foreground, _config.FontSize, _surfaceOpacity, _fontFamily);
        }

        var textBlock = new TextBlock
        {
            Foreground = foreground,
            FontFamily = GetConfiguredFontFamily(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = _config.FontSize,
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Left
        };
        // Text with links is laid out by the link helper; otherwise the lighter inline markdown
        // formatter fills the TextBlock.
        if (LinkTextBlockHelper.ContainsLink(text))
        {
            LinkTextBlockHelper.SetTextWithLinks(textBlock, text);
        }
        else
        {
            MarkdownTextBlockFormatter.SetText(textBlock, text);
        }

        return textBlock;
    }

    private void UpdateTextMessageContent(Border message, string text, ChatRole chatRole)
    {
        // The view type is re-decided on every update because streamed text can start needing the
        // markdown renderer only partway through.
        IBrush foreground = GetForegroundBrush(chatRole);
        bool left = ShouldPlaceLeft(chatRole);
        // An existing markdown view is updated in place while the text still needs markdown;
        // otherwise it is replaced by a plain TextBlock.
        if (message.Child is MarkdownChatMessageView markdownView)
        {
            if (ShouldUseMarkdownRenderer(text, chatRole))
            {
                markdownView.Update(text, foreground, _config.FontSize, _surfaceOpacity, _fontFamily);
            }
            else
            {
                message.Child = CreateTextMessageContent(text, chatRole, left);
            }

            return;
        }

        // An existing TextBlock is kept and restyled unless the text now needs markdown, which
        // saves rebuilding the control for each partial.
        if (message.Child is TextBlock textBlock)
        {
            if (ShouldUseMarkdownRenderer(text, chatRole))
            {
                message.Child = new MarkdownChatMessageView(
                    text,
                    foreground,
                    _config.FontSize,
                    _surfaceOpacity,
                    _fontFamily);
            }
            else
            {
                textBlock.Foreground = foreground;
                textBlock.FontFamily = GetConfiguredFontFamily();
                textBlock.FontSize = _config.FontSize;
                textBlock.HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                if (LinkTextBlockHelper.ContainsLink(text))
                {
                    LinkTextBlockHelper.SetTextWithLinks(textBlock, text);
                }
                else
                {
                    MarkdownTextBlockFormatter.SetText(textBlock, text);
                }
            }

            return;
        }

        // Any other child, for example a code view after a role change, is replaced outright.
        message.Child = ShouldUseMarkdownRenderer(text, chatRole)
            ? new MarkdownChatMessageView(text, foreground, _config.FontSize, _surfaceOpacity, _fontFamily)
            : CreateTextMessageContent(text, chatRole, left);
    }

    private static bool ShouldUseMarkdownRenderer(string text, ChatRole chatRole)
    {
        // Assistant text always renders as markdown; other text only when its content needs it.
        return ShouldUseMarkdownRendererByDefault(chatRole)
               || MarkdownChatMessageView.ShouldUseAdvancedRenderer(text);
    }

    private static bool ShouldUseMarkdownRendererByDefault(ChatRole chatRole)
    {
        return chatRole == ChatRole.ASSISTANT;
    }

    public Border ShowSystemMessage(string text, SystemMessageType type = SystemMessageType.Default)
    {
        // Off the UI thread the call is handed to UiSafe.Do to re-enter this method, and the
        // caller receives null instead of the Border.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            UiSafe.Do(_messagesPanel, () => ShowSystemMessage(text, type));
            return null;
        }

        return UiSafe.Do<Border>(_messagesPanel, () => ShowSystemMessageCore(text, type));
    }

    private Border ShowSystemMessageCore(string text, SystemMessageType type, Control insertBefore = null)
    {
        string displayText = text;
        DateOnly? sessionDate;
        // A text that parses as a session history marker is shown as a translated link label with
        // a button that opens that day's session history.
        bool isSessionHistoryLink = SessionHistoryChatMessage.TryParse(text, out sessionDate);
        if (isSessionHistoryLink)
        {
            displayText = TranslationManager.GetUiTranslation("open_daily_session_stats_link");
        }

        Border border = new Border
        {
            Background = GetSystemBackground(type),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(3),
            Margin = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 200
        };
        AttachCopyHandler(border);
        ChatMessageChrome.ApplyNotice(border);

        Control textView = isSessionHistoryLink
            ? CreateSessionResultsLinkButton(displayText, sessionDate, GetSystemForeground(type), _config.FontSize)
            : CreateSystemTextBlock(displayText, type);
        // Same scroll preparation as in AddMessageToChat: check the end before insertion, resume
        // auto-scroll only when allowed.
        bool wasScrolledToEnd = _scrollPositionController.IsScrolledToEnd();
        if (wasScrolledToEnd && CanResumeAutoScrollAtEnd())
        {
            _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
        }

        border.Child = textView;
        // insertBefore lets ClearContext put the separator above a phrase that is still being
        // recognized; a missing or absent control gives -1 and the notice is appended.
        int insertIndex = insertBefore == null ? -1 : _messagesPanel.Children.IndexOf(insertBefore);
        if (insertIndex >= 0)
        {
            _messagesPanel.Children.Insert(insertIndex, border);
        }
        else
        {
            _messagesPanel.Children.Add(border);
        }

        // The INTERVIEWER role is passed so a notice follows the same rule as user-side messages:
        // it auto-scrolls only when nothing is streaming and the view was at the end. FROM_TOP
        // never scrolls for notices.
        if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP &&
            ShouldAutoPositionNewMessage(ChatRole.INTERVIEWER, wasScrolledToEnd) &&
            ShouldAutoScroll())
        {
            ScrollToEndSoon();
        }

        return border;
    }

    private TextBlock CreateSystemTextBlock(string text, SystemMessageType type)
    {
        var textBlock = new TextBlock
        {
            Foreground = GetSystemForeground(type),
            FontFamily = GetConfiguredFontFamily(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = _config.FontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // System text always goes through the link helper so links in notices can be clicked.
        LinkTextBlockHelper.SetTextWithLinks(textBlock, text);
        return textBlock;
    }

    private HyperlinkButton CreateSessionResultsLinkButton(string text, DateOnly? sessionDate, IBrush foreground, double fontSize)
    {
        var linkText = new TextBlock
        {
            Foreground = foreground,
            FontFamily = GetConfiguredFontFamily(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextDecorations = TextDecorations.Underline,
            FontWeight = FontWeight.SemiBold
        };
        // The label text is set through UiSafe.Do instead of in the initializer.
        UiSafe.Do(linkText, () => linkText.Text = text);

        var hyperlink = new HyperlinkButton
        {
            Content = linkText,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = VelbedexThemeService.InteractionCursor,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Handled is set before awaiting, so the click does not also reach the message Border's
        // handlers.
        hyperlink.Click += async (_, e) =>
        {
            e.Handled = true;
            await OpenSessionHistoryAsync(sessionDate);
        };
        return hyperlink;
    }

    public Border ShowSystemFileLinkMessage(string messageFormat, string filePath, SystemMessageType type = SystemMessageType.Default)
    {
        // Same off-thread behavior as ShowSystemMessage: the call is handed to UiSafe.Do and the
        // caller receives null.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            UiSafe.Do(_messagesPanel, () => ShowSystemFileLinkMessage(messageFormat, filePath, type));
            return null;
        }

        return UiSafe.Do<Border>(_messagesPanel, () =>
        {
            Border border = new Border
            {
                Background = GetSystemBackground(type),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(3),
                Margin = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 200
            };
            AttachCopyHandler(border);
            ChatMessageChrome.ApplyNotice(border);

            // The TextBlock stores the fully formatted message in Tag, while its visible inlines
            // are built from separate parts so the path can be a clickable button.
            var textBlock = new TextBlock
            {
                Foreground = GetSystemForeground(type),
                FontFamily = GetConfiguredFontFamily(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = _config.FontSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Tag = string.Format(messageFormat, filePath)
            };
            SetFileLinkText(textBlock, messageFormat, filePath);

            bool wasScrolledToEnd = _scrollPositionController.IsScrolledToEnd();
            if (wasScrolledToEnd && CanResumeAutoScrollAtEnd())
            {
                _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
            }

            border.Child = textBlock;
            _messagesPanel.Children.Add(border);
            if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP &&
                ShouldAutoPositionNewMessage(ChatRole.INTERVIEWER, wasScrolledToEnd) &&
                ShouldAutoScroll())
            {
                ScrollToEndSoon();
            }

            return border;
        });
    }

    public Border ShowUpdateAnnouncement(string text, IReadOnlyCollection<string> versionIds)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            UiSafe.Do(_messagesPanel, () => ShowUpdateAnnouncement(text, versionIds));
            return null;
        }

        return UiSafe.Do<Border>(_messagesPanel, () =>
        {
            // Announcements use fixed colors instead of the configured system colors, and
            // left-aligned stretched text; the version ids are passed on to the link helper.
            Border border = new Border
            {
                Background = CreateBrush("#E6F2ED", "#E6F2ED", _surfaceOpacity),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(3),
                Margin = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 200
            };
            AttachCopyHandler(border);
            ChatMessageChrome.ApplyNotice(border);

            var textBlock = new TextBlock
            {
                Foreground = CreateBrush("#000000", "#000000"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = _config.FontSize,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Left
            };
            LinkTextBlockHelper.SetTextWithLinks(textBlock, text, false, versionIds);

            bool wasScrolledToEnd = _scrollPositionController.IsScrolledToEnd();
            if (wasScrolledToEnd && CanResumeAutoScrollAtEnd())
            {
                _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
            }

            border.Child = textBlock;
            _messagesPanel.Children.Add(border);
            if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP &&
                ShouldAutoPositionNewMessage(ChatRole.INTERVIEWER, wasScrolledToEnd) &&
                ShouldAutoScroll())
            {
                ScrollToEndSoon();
            }

            return border;
        });
    }

    private void SetFileLinkText(TextBlock textBlock, string messageFormat, string filePath)
    {
        // Only the first "{0}" is treated as the link position. Example: "Saved to {0}." gives
        // prefix "Saved to ", the path as a button, and suffix "."; a format with no placeholder
        // gives the format plus a space, then the button, and no suffix.
        int placeholderIndex = messageFormat.IndexOf("{0}", StringComparison.Ordinal);
        string prefix = placeholderIndex >= 0
            ? messageFormat.Substring(0, placeholderIndex)
            : messageFormat + " ";
        string suffix = placeholderIndex >= 0
            ? messageFormat.Substring(placeholderIndex + 3)
            : string.Empty;

        var inlines = new InlineCollection();
        // Empty prefix or suffix parts add no Run at all.
        AddSystemRun(inlines, prefix, textBlock.Foreground);
        // The button sits inline in the TextBlock, so it wraps with the surrounding text.
        inlines.Add(CreateFileLinkButton(filePath, textBlock.FontSize));
        AddSystemRun(inlines, suffix, textBlock.Foreground);
        textBlock.Inlines = inlines;
    }

    private static void AddSystemRun(InlineCollection inlines, string text, IBrush foreground)
    {
        if (!string.IsNullOrEmpty(text))
        {
            inlines.Add(new Run(text) { Foreground = foreground });
        }
    }

    private HyperlinkButton CreateFileLinkButton(string filePath, double fontSize)
    {
        // The link label uses a fixed color rather than the system foreground, which sets the path
        // apart from the text around it.
        var linkText = new TextBlock
        {
            FontFamily = GetConfiguredFontFamily(),
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            TextDecorations = TextDecorations.Underline,
            Foreground = CreateBrush("#FFF176", "#FFF176")
        };
        UiSafe.Do(linkText, () => linkText.Text = filePath);

        var hyperlink = new HyperlinkButton
        {
            Content = linkText,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = VelbedexThemeService.InteractionCursor,
            VerticalAlignment = VerticalAlignment.Center
        };
        hyperlink.Click += (_, e) =>
        {
            e.Handled = true;
            OpenFileLink(filePath);
        };

        return hyperlink;
    }

    private static void OpenFileLink(string filePath)
    {
        try
        {
            // UseShellExecute lets the operating system open the path with its associated
            // application or folder view.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            LogHelper.Log("Open file link failed: " + exception.Message, exception);
        }
    }

    private async Task OpenSessionHistoryAsync(DateOnly? sessionDate)
    {
        try
        {
            // History can only be opened with a MainWindow as owner; any other top level leaves
            // the click without effect.
            var owner = TopLevel.GetTopLevel(_messagesPanel) as MainWindow;
            if (owner != null)
            {
                await SessionHistoryWindowService.OpenAsync(owner, owner, sessionDate);
                return;
            }
        }
        catch (Exception exception)
        {
            LogHelper.Log("Open local session history failed: " + exception.Message, exception);
            // Errors are logged and also shown in the chat as a warning notice that includes the
            // exception message.
            ShowSystemMessage(TranslationManager.TranslateUiText("Не удалось открыть историю: ") + exception.Message, SystemMessageType.Warning);
        }
    }

    private static MainWindow ResolveMainWindow(Window owner)
    {
        if (owner is MainWindow ownerMainWindow)
        {
            return ownerMainWindow;
        }

        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.MainWindow as MainWindow
            : null;
    }
    /// <summary>
    /// Called when a new recognition stream starts: it tells the single-stream filter which stream
    /// to accept, allows translations again, and removes unfinished translation previews.
    /// </summary>
    public void BeginRecognitionStream(Guid? streamId)
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            _singleStreamRecognition.Begin(streamId);
            _speechTranslationStopped = false;
            ClearSpeechTranslationPreviews();
            // The live Borders are forgotten but stay in the chat, so the next result of the new
            // stream starts fresh messages.
            _currentPartialMessage = null;
            _currentPartialMicMessage = null;
        });
    }

    public void HandleSpeechRecognizePartial(SpeechRecognizeResultMessage parsedMessage)
    {
        // Order of filters: no alternatives, then empty text (which also drops the segment's
        // preview), then the stream, suppression and preparation checks, then the duplicate
        // filter.
        if (parsedMessage.Alternatives.Count == 0)
        {
            return;
        }

        string text = parsedMessage.Alternatives[0].Trim();
        if (string.IsNullOrEmpty(text))
        {
            RemoveSpeechTranslationPreview(parsedMessage.SegmentId);
            return;
        }

        if (!_singleStreamRecognition.Accepts(parsedMessage) ||
            SessionInitialization.ShouldSuppress(text) ||
            !_singleStreamRecognition.Prepare(parsedMessage, text))
        {
            return;
        }

        // The duplicate filter applies only to results without a stream id; it compares the text
        // with the last history text of the role, and a match drops both the live Border for that
        // source and its preview.
        if (!parsedMessage.RecognitionStreamId.HasValue &&
            FinalDuplicateFilter.ShouldIgnore(
                text,
                parsedMessage.Source,
                GetLastMessageTextByRole))
        {
            ResetPartialForSource(parsedMessage.Source);
            RemoveSpeechTranslationPreview(parsedMessage.SegmentId);
            return;
        }

        if (parsedMessage.Source == AudioSourceType.MICROPHONE)
        {
            // With both sources active, speaker priority on and the multi-language streaming
            // model, a partial from one source detaches the other source's live Border, so the
            // next result of that source starts a new message.
            if (ShouldResetOtherSourceOnPartial())
            {
                _currentPartialMessage = null;
            }

            if (_currentPartialMicMessage == null)
            {
                _currentPartialMicMessage = AddMessageToChat(text, ChatRole.CANDIDATE);
            }
            else
            {
                UpdateMessage(_currentPartialMicMessage, text, false, ChatRole.CANDIDATE);
            }

            UpdateSpeechTranslation(parsedMessage, false);
            // A streamless, segmentless partial ending in "..." is treated as a finished phrase:
            // its history index becomes the current question and the Border is detached, so the
            // next partial starts a new message. Example: "so what do you think..." closes the
            // phrase.
            if (!parsedMessage.RecognitionStreamId.HasValue &&
                parsedMessage.SegmentId == null &&
                text.TrimEnd().EndsWith("...", StringComparison.Ordinal))
            {
                if (_currentPartialMicMessage?.Tag is int historyIndex && historyIndex >= 0)
                {
                    _questionIndex = historyIndex;
                }

                _currentPartialMicMessage = null;
            }
        }
        else
        {
            if (ShouldResetOtherSourceOnPartial())
            {
                _currentPartialMicMessage = null;
            }

            if (_currentPartialMessage == null)
            {
                // Creating a speaker Border adds a history entry, and its index becomes the
                // current question, so the final handler can ask for an answer to it.
                _currentPartialMessage = AddMessageToChat(text, ChatRole.INTERVIEWER);
                _questionIndex = _history.LastIndex;
            }
            else
            {
                UpdateMessage(_currentPartialMessage, text, false, ChatRole.INTERVIEWER);
            }

            UpdateSpeechTranslation(parsedMessage, false);
        }
    }

    public void HandleSpeechRecognizeFinal(SpeechRecognizeResultMessage parsedMessage, bool autoMode = false)
    {
        // The work is asynchronous because a final may await answer requests; SafeTask gets a
        // label that includes the audio source.
        SafeTask.FireAndForget(
            () => HandleSpeechRecognizeFinalAsync(parsedMessage, autoMode),
            $"AvaloniaChatMessageHandler.HandleSpeechRecognizeFinal[{parsedMessage.Source}]");
    }

    private async Task HandleSpeechRecognizeFinalAsync(SpeechRecognizeResultMessage parsedMessage, bool autoMode)
    {
        if (parsedMessage.Alternatives.Count == 0)
        {
            return;
        }

        // Same first checks as the partial path; an empty final removes its translation preview.
        string text = parsedMessage.Alternatives[0].Trim();
        if (text.Length == 0)
        {
            RemoveSpeechTranslationPreview(parsedMessage.SegmentId);
            return;
        }

        if (!_singleStreamRecognition.Accepts(parsedMessage) ||
            SessionInitialization.ShouldSuppress(text) ||
            !_singleStreamRecognition.Prepare(parsedMessage, text))
        {
            return;
        }

        if (!parsedMessage.RecognitionStreamId.HasValue &&
            FinalDuplicateFilter.ShouldIgnore(
                text,
                parsedMessage.Source,
                GetLastMessageTextByRole))
        {
            ResetPartialForSource(parsedMessage.Source);
            RemoveSpeechTranslationPreview(parsedMessage.SegmentId);
            return;
        }

        if (parsedMessage.Source == AudioSourceType.MICROPHONE)
        {
            // A microphone final detaches any live speaker Border, so speaker text after it starts
            // a new message.
            _currentPartialMessage = null;
            int questionIndex = -1;

            if (_currentPartialMicMessage == null)
            {
                _currentPartialMicMessage = AddMessageToChat(text, ChatRole.CANDIDATE);
            }
            else
            {
                UpdateMessage(_currentPartialMicMessage, text, false, ChatRole.CANDIDATE);
            }

            // Only a Border stored in history gives a question index; without one, neither the
            // advisor request nor the recognize-now request below runs.
            if (_currentPartialMicMessage?.Tag is int historyIndex && historyIndex >= 0)
            {
                questionIndex = historyIndex;
                _questionIndex = historyIndex;
            }

            _currentPartialMicMessage = null;
            UpdateSpeechTranslation(parsedMessage, true);
            // Advisor mode AUTO sends each microphone phrase to AnswerProcessor with fixed flags.
            // Errors are only logged, so the recognize-now request below still runs.
            if (_config.AdvisorEnabled &&
                _config.AdvisorMode == AdvisorMode.AUTO &&
                _answerProcessor != null &&
                questionIndex >= 0)
            {
                try
                {
                    await _answerProcessor.ProcessAnswerStreamAsync(questionIndex, false, null, false, true, true);
                }
                catch (Exception ex)
                {
                    LogHelper.Log($"[Advisor] Error processing advisor response (Avalonia): {ex}");
                }
            }
            // The flags are copied to locals and cleared before awaiting, so a later final cannot
            // reuse them while this request is running.
            if (TextFromRecognizeNow && _answerProcessor != null && questionIndex >= 0)
            {
                bool manualRequest = TextFromRecognizeNow;
                bool? useKnowledge = UseKnowledgeFromRecognizeNow;
                TextFromRecognizeNow = false;
                UseKnowledgeFromRecognizeNow = null;
                await _answerProcessor.ProcessAnswerStreamAsync(
                    questionIndex,
                    manualRequest,
                    useKnowledge);
            }
            // Microphone finals end here: they do not request a regular answer, restore the
            // recording status or start a finalized translation.
            return;
        }

        // A speaker final detaches any live microphone Border, mirroring the microphone path.
        _currentPartialMicMessage = null;

        if (_currentPartialMessage == null)
        {
            _currentPartialMessage = AddMessageToChat(text, ChatRole.INTERVIEWER);
            _questionIndex = _history.LastIndex;
        }
        else
        {
            UpdateMessage(_currentPartialMessage, text, false, ChatRole.INTERVIEWER);
        }

        // Cleared after the final text is written, so the next speaker phrase starts a new Border.
        _currentPartialMessage = null;
        UpdateSpeechTranslation(parsedMessage, true);
        RestoreRecordingStatusAfterMultilangFinal();
        StartFinalizedSpeechTranslation(parsedMessage, text);

        // An answer is requested in automatic recognize mode, except for the multi-language model
        // in MANUAL mode, when autoMode is passed, or when TextFromRecognizeNow is set. Example:
        // AUTO mode with MULTI_LANG in MANUAL, autoMode false, flag false gives no request.
        if (((_config.RecognizeMode == RecognizeMode.AUTO &&
                (_config.SttModel != SttModel.MULTI_LANG ||
                    _config.MultiLangModelMode != MultilLangModelMode.MANUAL)) || autoMode ||
                TextFromRecognizeNow))
        {
            bool manualRequest = TextFromRecognizeNow;
            // automaticRequest is true only for answers that were not requested manually; a
            // recognize-now request always counts as manual, even in automatic mode.
            bool automaticRequest = !manualRequest &&
                ((_config.RecognizeMode == RecognizeMode.AUTO &&
                    (_config.SttModel != SttModel.MULTI_LANG ||
                        _config.MultiLangModelMode != MultilLangModelMode.MANUAL)) || autoMode);
            bool? useKnowledge = UseKnowledgeFromRecognizeNow;
            TextFromRecognizeNow = false;
            UseKnowledgeFromRecognizeNow = null;
            // The flags are cleared even when no processor is set, so they never carry over to a
            // later phrase.
            if (_answerProcessor != null)
            {
                await _answerProcessor.ProcessAnswerStreamAsync(
                    _questionIndex,
                    manualRequest,
                    useKnowledge,
                    false,
                    false,
                    automaticRequest);
            }
        }
    }

    private void RestoreRecordingStatusAfterMultilangFinal()
    {
        // Only the multi-language model in BY_SILENCE or BY_PERIOD mode resets the status text
        // after a final.
        if (_config.SttModel != SttModel.MULTI_LANG ||
            (_config.MultiLangModelMode != MultilLangModelMode.BY_SILENCE &&
             _config.MultiLangModelMode != MultilLangModelMode.BY_PERIOD))
        {
            return;
        }

        _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
    }

    public async Task ProcessAnswerAsync(bool manualRequest, bool? useKnowledge = null)
    {
        if (_answerProcessor == null)
        {
            return;
        }

        // The question index is read through UiSafe.Do with -1 as the fallback; a negative index
        // means there is no valid question.
        int index = UiSafe.Do(_messagesPanel, () => _history.GetValidQuestionIndex(), default, () => -1);
        if (index >= 0)
        {
            // The processor runs on the thread pool, and ConfigureAwait(false) means the rest of
            // this method does not resume on the UI thread.
            await Task.Run(() => _answerProcessor.ProcessAnswerStreamAsync(index, manualRequest, useKnowledge))
                .ConfigureAwait(false);
        }
        else if (AppState.ScreenShotService?.HasPendingMultiShotRequest == true)
        {
            await Task.Run(() => _answerProcessor.ProcessAnswerStreamAsync(
                new List<ChatHistoryMessage>(),
                string.Empty,
                manualRequest,
                false,
                false,
                false,
                useKnowledge,
                false,
                false,
                false,
                -1)).ConfigureAwait(false);
        }
    }

    public void AddMessageToHistoryOnly(string text, ChatRole chatRole)
    {
        // History only: no Border is created, so nothing in the chat points at this entry.
        UiSafe.Do(_messagesPanel, () => _history.Add(text, chatRole));
    }

    public void AddScreenshotToHistoryOnly(string filePath)
    {
        UiSafe.Do(_messagesPanel, () => _history.AddScreenshotReference(filePath));
    }

    public void RemoveMessage(Border message)
    {
        if (message == null)
        {
            return;
        }

        UiSafe.Do(_messagesPanel, () =>
        {
            // History and pages are updated only when the Border really was in the panel; a Border
            // removed twice marks its entry deleted only once.
            if (_messagesPanel.Children.Contains(message))
            {
                _messagesPanel.Children.Remove(message);
                if (message.Tag is int historyIndex && historyIndex >= 0)
                {
                    _history.MarkDeleted(historyIndex);
                }
                RemoveAnswerPageMessage(message);
            }

            // Outside FROM_TOP mode the view returns to the end after every removal call, even
            // when nothing was removed.
            if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP)
            {
                ScrollToEndSoon();
            }
        });
    }

    public IDisposable HighlightPendingAnswerQuestion(int historyIndex)
    {
        if (historyIndex < 0)
        {
            return null;
        }

        return UiSafe.Do(_messagesPanel, () =>
        {
            // The newest Border with this history index is the one highlighted.
            var message = _messagesPanel.Children
                .OfType<Border>()
                .LastOrDefault(child => child.Tag is int tag && tag == historyIndex);
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", string.Empty));
            string configuredBackground = ChatBackgroundSettings.GetEffectiveColor(
                AppState.Config,
                "ChatBackgroundColor",
                palette.ChatBackground);
            // A chat background color that fails to parse or is fully transparent (alpha 0) falls
            // back to the theme palette color, so the highlight is always mixed against a real
            // color.
            if (!Color.TryParse(configuredBackground, out Color chatBackground) || chatBackground.A == 0)
            {
                Color.TryParse(palette.ChatBackground, out chatBackground);
            }

            // The returned IDisposable comes from ChatMessagePendingHighlight; null when no Border
            // matches.
            return message == null
                ? null
                : ChatMessagePendingHighlight.Apply(message, chatBackground);
        });
    }

    public void Reset()
    {
        // A new session id is made from the local time in yyyyMMdd_HHmmss form before the UI is
        // cleared.
        AppState.SessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        UiSafe.Do(_messagesPanel, () =>
        {
            // Clears history, panel and every field that points at a Border or page, so no later
            // update can reach a removed Border through a stale reference.
            _history.Reset();
            _messagesPanel.Children.Clear();
            _translationPreviews.Clear();
            _currentPartialMessage = null;
            _currentPartialMicMessage = null;
            _singleStreamRecognition.ResetPhrase();
            _currentAnswerMessage = null;
            _currentCodeMessage = null;
            _currentAnswerGroupFirst = null;
            _answerPages.Clear();
            _activeAnswerPage = null;
            _selectedAnswerPageIndex = -1;
            _questionIndex = -1;
            _activeAnswerReceivers = 0;
            _bottomFollowUserMessage = null;
            _previousMessagesHiddenForCurrentAnswer = false;
            _teleprompterStartPending = false;
            // Auto-scroll is resumed so the new session starts following the end of the chat.
            _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
            TextFromRecognizeNow = false;
            UseKnowledgeFromRecognizeNow = null;

            _teleprompterAccumulator.Reset();
            NotifyAnswerPageNavigationChanged();
        });
    }

    private void UpdateTeleprompterFromTextMessage(Border message, string text, bool shot, ChatRole chatRole)
    {
        // Text updates reach the teleprompter only when it is enabled, the update is not a
        // screenshot answer, the role is assistant, and an answer is in progress.
        if (!AppState.Config.GetBool("TelePrompterEnabled", false)
            || shot
            || chatRole != ChatRole.ASSISTANT
            || !AppState.TeleprompterInProgress)
        {
            return;
        }

        // Only the current answer Border or the first Border of its group feed the teleprompter;
        // updates to older answers are ignored.
        if (message != _currentAnswerMessage
            && !(_currentAnswerGroupFirst != null && message == _currentAnswerGroupFirst))
        {
            return;
        }

        string clean = text?.Trim() ?? string.Empty;
        // Empty text and the request-answer placeholder prefix are not sent to the teleprompter.
        if (string.IsNullOrEmpty(clean)
            || clean.StartsWith(Const.REQUEST_ANSWER_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // An update to the group's first Border means the answer restarted from its beginning, so
        // accumulated text is dropped before this Border's text is stored.
        if (message == _currentAnswerGroupFirst)
        {
            _teleprompterAccumulator.Reset();
        }

        string combinedText = _teleprompterAccumulator.UpdateCurrentAnswerTextForTeleprompter(message, clean);
        if (!string.IsNullOrEmpty(combinedText))
        {
            // The combined text of the answer replaces the teleprompter content; start is true
            // only on the first update after PrepareNewAnswer.
            TeleprompterManager.UpdateText(
                combinedText,
                clear: true,
                start: TakeTeleprompterStartPending(),
                instant: false);
        }
    }

    private void UpdateTeleprompterFromCodeMessage(Border border, string text, bool shot)
    {
        // Unlike the text path, the role is not checked; code Borders take part whenever the
        // teleprompter is enabled and running.
        if (!AppState.Config.GetBool("TelePrompterEnabled", false)
            || shot
            || !AppState.TeleprompterInProgress)
        {
            return;
        }

        if (border != _currentCodeMessage
            && !(_currentAnswerGroupFirst != null && border == _currentAnswerGroupFirst))
        {
            return;
        }

        string clean = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(clean))
        {
            return;
        }

        // With the hide-code option, any code block that is not a markdown fence is replaced by a
        // fixed placeholder string; markdown fences still pass through in full.
        bool isMarkdown = clean.StartsWith("```markdown", System.StringComparison.OrdinalIgnoreCase);
        string teleprompterText = AppState.Config.GetBool("TelePrompterHideCode", false) && !isMarkdown
            ? "[код опущен]"
            : clean;

        if (border == _currentAnswerGroupFirst)
        {
            _teleprompterAccumulator.Reset();
        }

        string combinedText = _teleprompterAccumulator.UpdateCurrentAnswerTextForTeleprompter(border, teleprompterText);
        if (!string.IsNullOrEmpty(combinedText))
        {
            TeleprompterManager.UpdateText(
                combinedText,
                clear: true,
                start: TakeTeleprompterStartPending(),
                instant: false);
        }
    }
    public void ClearContext(string message = null)
    {
        // A blank message falls back to the default context-cleared text, which is used both in
        // history and in the chat.
        string displayMessage = string.IsNullOrWhiteSpace(message)
            ? Const.CONTEXT_CLEARED_MESSAGE
            : message;

        UiSafe.Do(_messagesPanel, () =>
        {
            // If a phrase is still being recognized, the separator goes before it in both history
            // and the panel, so the unfinished phrase belongs to the new context.
            var earliestPartialMessage = GetEarliestActivePartialMessage();
            var contextSeparatorInsertionIndex = earliestPartialMessage?.Tag is int sourceStartBoundary && sourceStartBoundary >= 0
                ? (int?)sourceStartBoundary
                : null;
            _history.ClearContext(displayMessage, contextSeparatorInsertionIndex);
            ShowSystemMessageCore(
                displayMessage,
                SystemMessageType.ContextCleared,
                earliestPartialMessage);
        });
    }

    private Border GetEarliestActivePartialMessage()
    {
        Border earliestMessage = null;
        int earliestIndex = int.MaxValue;

        // Picks the live Border with the smallest non-negative history index that is still in the
        // panel. Example: speaker Tag 10, microphone Tag 12 gives the speaker Border.
        foreach (var candidate in new[] { _currentPartialMessage, _currentPartialMicMessage })
        {
            if (candidate?.Tag is not int sourceStartBoundary
                || sourceStartBoundary < 0
                || sourceStartBoundary >= earliestIndex
                || !_messagesPanel.Children.Contains(candidate))
            {
                continue;
            }

            earliestMessage = candidate;
            earliestIndex = sourceStartBoundary;
        }

        return earliestMessage;
    }

    public void ShowAllMessages(bool scrollToEndAfter = false)
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            // Also clears the hidden-for-answer flag and keeps the selected page in range.
            ShowAllMessagesCore();
            if (scrollToEndAfter)
            {
                ScrollToEndSoon();
            }
        });
    }

    private void ShowAllMessagesCore()
    {
        foreach (Control child in _messagesPanel.Children)
        {
            child.IsVisible = true;
        }

        _previousMessagesHiddenForCurrentAnswer = false;
        NormalizeSelectedAnswerPageIndex();
        NotifyAnswerPageNavigationChanged();
    }
    public AnswerPageNavigationState GetAnswerPageNavigationState()
    {
        // The fallback state says not FROM_TOP, no previous, no next, no cancellable page, page 0
        // of 0.
        return UiSafe.Do(_messagesPanel, GetAnswerPageNavigationStateCore, default, () =>
            new AnswerPageNavigationState(false, false, false, false, 0, 0));
    }

    public void ShowPreviousAnswerPage()
    {
        UiSafe.Do(_messagesPanel, () => NavigateAnswerPage(-1));
    }

    public void ShowNextAnswerPage()
    {
        UiSafe.Do(_messagesPanel, () => NavigateAnswerPage(1));
    }

    public void ShowLatestAnswerPage()
    {
        // The public version always scrolls to the page's first message; UpdateConfig uses the
        // overload without scrolling.
        ShowLatestAnswerPage(scroll: true);
    }

    public void ScrollToEnd()
    {
        // force ignores a paused auto-scroll, and resumeAutoScroll turns following back on.
        ScrollToEndSoon(force: true, resumeAutoScroll: true);
    }

    public void ScrollToQuestion(int historyIndex)
    {
        if (historyIndex < 0)
        {
            return;
        }

        UiSafe.Do(_messagesPanel, () =>
        {
            // In FROM_TOP mode the jump goes to the newest page answering that question; a
            // question with no page does nothing.
            if (_config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP)
            {
                int pageIndex = _answerPages.FindLastIndex(page => page.QuestionHistoryIndex == historyIndex);
                if (pageIndex >= 0)
                {
                    ShowAnswerPageCore(pageIndex, scroll: true);
                }

                return;
            }

            // Outside FROM_TOP mode the first Border carrying the history index is used.
            var message = _messagesPanel.Children
                .FirstOrDefault(child => child.Tag is int tag && tag == historyIndex);
            if (message == null)
            {
                return;
            }

            // This is a manual jump into history; automatic scrolling must not
            // pull the user back to the live end before this request is handled.
            _scrollPositionController.PauseAutoScroll();
            // The Border may have been hidden by an earlier FROM_TOP session, so it is made
            // visible before its position is measured.
            message.IsVisible = true;
            // Posted at Loaded priority so layout has run with the Border visible; the target is
            // its top, clamped to the scroll range.
            Dispatcher.UIThread.Post(() =>
            {
                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();
                _scrollViewer.UpdateLayout();

                double targetY = Math.Clamp(
                    message.Bounds.Y,
                    0,
                    _scrollPositionController.GetMaxScrollY());
                _scrollPositionController.SetScrollOffset(new Vector(_scrollViewer.Offset.X, targetY));
            }, DispatcherPriority.Loaded);
        });
    }

    public void NotifyUserScrollIntent()
    {
        UiSafe.Do(_scrollViewer, _scrollPositionController.NotifyUserScrollIntent);
    }

    public void BeginAnswerReception()
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            // Only the first stream to open, while the view is already at the end, turns following
            // back on.
            if (_activeAnswerReceivers == 0 && _scrollPositionController.IsScrolledToEnd())
            {
                _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
            }

            _activeAnswerReceivers++;
        });
    }

    public void FinishAnswerReception()
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            // The counter never goes below zero, so an extra Finish call does no harm.
            if (_activeAnswerReceivers > 0)
            {
                _activeAnswerReceivers--;
            }

            if (_activeAnswerReceivers == 0)
            {
                // When the last stream ends, a page that never received a message, for example
                // after a failed request, is dropped.
                RemoveEmptyActiveAnswerPage();
            }
        });
    }

    public IReadOnlyList<SessionHistoryEntry> TakeHistoryEntries()
    {
        // The trailing delegate gives an empty array as the fallback result.
        return UiSafe.Do(_messagesPanel, _history.TakeHistoryEntries, default,
            () => Array.Empty<SessionHistoryEntry>());
    }

    public List<ChatHistoryMessage> GetHistoryBefore(int index, int maxCount)
    {
        return UiSafe.Do(_messagesPanel, () => _history.GetHistoryBefore(index, maxCount), default,
            () => new List<ChatHistoryMessage>());
    }

    public List<ChatHistoryMessage> GetLastChatHistory(int maxCount, bool includeTranslation = false)
    {
        return UiSafe.Do(_messagesPanel, () => _history.GetLastChatHistory(maxCount, includeTranslation), default,
            () => new List<ChatHistoryMessage>());
    }

    public string GetChatMessageByIndex(int index)
    {
        return UiSafe.Do(_messagesPanel, () => _history.GetMessageByIndex(index), default, () => string.Empty);
    }

    public ChatHistoryMessage GetLastMessage(bool includeTranslation)
    {
        return UiSafe.Do(_messagesPanel, () => _history.GetLastMessage(includeTranslation));
    }

    private string GetLastMessageTextByRole(ChatRole role)
    {
        return _history.GetLastMessageTextByRole(role);
    }

    private void ResetPartialForSource(AudioSourceType? source)
    {
        // Detaches the live Border for one source; a null or other source changes nothing.
        if (source == AudioSourceType.MICROPHONE)
        {
            _currentPartialMicMessage = null;
            return;
        }

        if (source == AudioSourceType.SPEAKER)
        {
            _currentPartialMessage = null;
        }
    }

    private static bool ShouldResetOtherSourceOnPartial()
    {
        // Reads AppState.RuntimeConfig rather than _config, since the method is static.
        var runtimeConfig = AppState.RuntimeConfig;
        return runtimeConfig.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE
               && runtimeConfig.SpeakerPriorityWhenBothVoices
               && runtimeConfig.SttModel == SttModel.MULTI_LANG_STREAM;
    }

    private bool IsFromTopMode()
    {
        return _config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP;
    }

    private bool ShouldAutoScroll()
    {
        // Every scroll path checks this flag; the controller pauses it for a manual history jump,
        // and ResumeAutoScroll turns following back on.
        return !_scrollPositionController.IsAutoScrollPaused;
    }

    private bool CanResumeAutoScrollAtEnd()
    {
        // Resuming at the end is allowed when auto-scroll-to-end is configured or when no answer
        // is streaming.
        return ShouldAutoScrollToEnd() || _activeAnswerReceivers == 0;
    }

    private static bool ShouldScrollForRole(ChatRole chatRole)
    {
        return chatRole == ChatRole.ASSISTANT || chatRole == ChatRole.TRANSLATE;
    }

    private bool ShouldScrollUpdatedMessage(ChatRole chatRole)
    {
        // Assistant updates scroll only outside FROM_TOP mode; translation updates always do.
        return ShouldScrollForRole(chatRole)
               && (chatRole != ChatRole.ASSISTANT || _config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP);
    }

    private static bool IsNewAnswerPlaceholder(string text)
    {
        // Matches the prefix, or any of the three placeholder texts exactly, ignoring case.
        return !string.IsNullOrEmpty(text)
               && (text.StartsWith(Const.REQUEST_ANSWER_PREFIX, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, Const.REQUEST_ANSWER_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, Const.REQUEST_ANSWER_THINKING_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, Const.REQUEST_SHOT_PLACEHOLDER, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsEmptyOrPlaceholderMessage(Border border)
    {
        string rawText = GetTextMessageRawText(border?.Child);
        // A child whose raw text cannot be read gives null and does not count as empty.
        return rawText != null && (string.IsNullOrEmpty(rawText) || IsNewAnswerPlaceholder(rawText));
    }

    private void PrepareNewAnswer(bool automaticRequest, int questionHistoryIndex)
    {
        // The page is opened first and the answer state is reset afterwards, because
        // AddMessageToChat and the teleprompter both read these fields.
        BeginAnswerPage(automaticRequest, questionHistoryIndex);
        _currentAnswerGroupFirst = null;
        _currentCodeMessage = null;
        _previousMessagesHiddenForCurrentAnswer = false;
        _teleprompterAccumulator.Reset();
        _teleprompterStartPending = true;

        // Only a manual answer in FROM_TOP mode that lands on the selected page clears the screen
        // now. Automatic answers keep the old view until real content arrives, and
        // ShouldHidePreviousForUpdatedAnswer hides it at that point.
        if (!IsFromTopMode() || automaticRequest || !IsActiveAnswerPageSelected())
        {
            return;
        }

        UiSafe.Do(_messagesPanel, () =>
        {
            foreach (Control child in _messagesPanel.Children)
            {
                child.IsVisible = false;
            }
        });
    }

    private void AnchorAndScrollNewAnswerIfSelected()
    {
        _currentAnswerGroupFirst = _currentAnswerMessage;
        // In FROM_TOP mode the new answer is scrolled to the top of the viewport, but only when
        // its page is the one on screen.
        if (IsFromTopMode() && IsActiveAnswerPageSelected())
        {
            ScrollMessageSoon(_currentAnswerMessage, top: true);
        }
    }

    private bool ShouldHidePreviousForUpdatedAnswer(Border message, string text, ChatRole chatRole)
    {
        // True only for the first real chunk of an automatic answer in FROM_TOP mode on the
        // selected page, sent to the current answer Border and not yet hidden for.
        if (!IsFromTopMode() ||
            !IsActiveAnswerPageAutomatic() ||
            chatRole != ChatRole.ASSISTANT ||
            message == null ||
            message != _currentAnswerMessage ||
            !IsActiveAnswerPageSelected() ||
            string.IsNullOrEmpty(text) ||
            IsNewAnswerPlaceholder(text) ||
            _previousMessagesHiddenForCurrentAnswer)
        {
            return false;
        }

        string rawText = GetTextMessageRawText(message.Child);
        // The Border must still hold nothing, a placeholder, or content with no readable text;
        // once it has real text, later chunks do not hide again.
        return rawText == null || string.IsNullOrEmpty(rawText) || IsNewAnswerPlaceholder(rawText);
    }

    private bool TakeTeleprompterStartPending()
    {
        // Read and clear in one step, so only one caller gets true.
        bool pending = _teleprompterStartPending;
        _teleprompterStartPending = false;
        return pending;
    }

    private static string GetTextMessageRawText(Control control)
    {
        // Walks down the content: known views give their own raw text, Borders and content
        // controls recurse, and plain string content is returned as is; anything else gives null.
        if (control is TextBlock textBlock)
        {
            return MarkdownTextBlockFormatter.GetRawText(textBlock);
        }

        if (control is MarkdownChatMessageView markdownView)
        {
            return markdownView.RawText;
        }

        if (control is CodeBlockView codeBlockView)
        {
            return codeBlockView.RawText;
        }

        if (control is UmlDiagramBlockView diagramView)
        {
            return diagramView.RawText;
        }

        if (control is Border border)
        {
            return GetTextMessageRawText(border.Child);
        }

        object content = (control as ContentControl)?.Content;
        if (content is Control innerControl)
        {
            return GetTextMessageRawText(innerControl);
        }

        return content as string;
    }

    private void HidePreviousMessages(Border currentMessage)
    {
        if (currentMessage == null)
        {
            return;
        }

        UiSafe.Do(_messagesPanel, () =>
        {
            // A Border not in the panel does nothing. Example: a Border at index 5 hides children
            // 0 to 4, leaves later ones visible, then is scrolled to the top.
            int currentIndex = _messagesPanel.Children.IndexOf(currentMessage);
            if (currentIndex < 0)
            {
                return;
            }

            for (int i = 0; i < currentIndex; i++)
            {
                _messagesPanel.Children[i].IsVisible = false;
            }

            ScrollMessageSoon(currentMessage, top: true);
        });
    }

    private void BeginAnswerPage(bool automaticRequest, int questionHistoryIndex)
    {
        // Normalizing first means the keep-selection check below sees a valid index.
        NormalizeSelectedAnswerPageIndex();
        // Example: three pages, the user viewing page 0, and an automatic answer arriving; the new
        // page is added at index 3 and the selection stays on 0, so navigation shows a next page.
        bool keepSelectedPageForNewAnswer = ShouldKeepSelectedPageForNewAnswer(automaticRequest);

        var page = new AnswerPage(automaticRequest, questionHistoryIndex);
        _answerPages.Add(page);
        _activeAnswerPage = page;
        if (!keepSelectedPageForNewAnswer)
        {
            // Otherwise the selection jumps to the new page.
            _selectedAnswerPageIndex = _answerPages.Count - 1;
        }

        NotifyAnswerPageNavigationChanged();
    }

    private bool ShouldKeepSelectedPageForNewAnswer(bool automaticRequest)
    {
        // Automatic answers must not discard the page the user is reading. When
        // the selected page is an older one, prepare a separate hidden target.
        return IsFromTopMode() &&
               automaticRequest &&
               _answerPages.Count > 0 &&
               _selectedAnswerPageIndex >= 0 &&
               _selectedAnswerPageIndex < _answerPages.Count - 1;
    }

    private void RegisterAnswerPageMessage(Border message, ChatRole chatRole)
    {
        if (chatRole != ChatRole.ASSISTANT || _activeAnswerPage == null)
        {
            return;
        }

        // Adding only once keeps a Border from appearing twice when it is registered again.
        if (!_activeAnswerPage.Messages.Contains(message))
        {
            _activeAnswerPage.Messages.Add(message);
        }

        // Border of an answer being written to a page the user is not viewing; it stays hidden
        // until that page is selected.
        if (IsFromTopMode() && !IsActiveAnswerPageSelected())
        {
            message.IsVisible = false;
        }

        NotifyAnswerPageNavigationChanged();
    }

    private void RemoveAnswerPageMessage(Border message)
    {
        for (int index = 0; index < _answerPages.Count; index++)
        {
            var page = _answerPages[index];
            // A Border belongs to at most one page, so the loop stops after the page that held it.
            if (!page.Messages.Remove(message))
            {
                continue;
            }

            if (page.Messages.Count == 0)
            {
                // The active page is kept even when empty, since more messages may still arrive;
                // RemoveEmptyActiveAnswerPage drops it once reception ends.
                if (ReferenceEquals(_activeAnswerPage, page))
                {
                    NotifyAnswerPageNavigationChanged();
                    return;
                }

                // Removing a page moves the selection to keep the same page or its nearest
                // neighbor. Example: pages 0 to 2 with page 2 selected, remove page 1, selection
                // becomes 1.
                _answerPages.RemoveAt(index);
                if (_selectedAnswerPageIndex > index)
                {
                    _selectedAnswerPageIndex--;
                }
                else if (_selectedAnswerPageIndex == index)
                {
                    _selectedAnswerPageIndex = Math.Min(index, _answerPages.Count - 1);
                }
            }

            NormalizeSelectedAnswerPageIndex();
            // In FROM_TOP mode the selected page is shown again without scrolling, because
            // removing a Border can change what should be visible.
            if (IsFromTopMode() && _selectedAnswerPageIndex >= 0)
            {
                ShowAnswerPageCore(_selectedAnswerPageIndex, scroll: false);
            }

            NotifyAnswerPageNavigationChanged();
            return;
        }
    }

    private void RemoveEmptyActiveAnswerPage()
    {
        AnswerPage page = _activeAnswerPage;
        if (page == null || page.Messages.Count > 0)
        {
            return;
        }

        // The active reference is dropped even when the page is no longer in the list.
        int index = _answerPages.IndexOf(page);
        _activeAnswerPage = null;
        if (index < 0)
        {
            NotifyAnswerPageNavigationChanged();
            return;
        }

        _answerPages.RemoveAt(index);
        if (_selectedAnswerPageIndex > index)
        {
            _selectedAnswerPageIndex--;
        }
        else if (_selectedAnswerPageIndex == index)
        {
            _selectedAnswerPageIndex = Math.Min(index, _answerPages.Count - 1);
        }

        NormalizeSelectedAnswerPageIndex();
        // ShowAnswerPageCore raises the change event itself, so it is raised directly only on the
        // other branch.
        if (IsFromTopMode() && _selectedAnswerPageIndex >= 0)
        {
            ShowAnswerPageCore(_selectedAnswerPageIndex, scroll: false);
        }
        else
        {
            NotifyAnswerPageNavigationChanged();
        }
    }

    private void NavigateAnswerPage(int direction)
    {
        if (!IsFromTopMode())
        {
            return;
        }

        NormalizeSelectedAnswerPageIndex();
        if (_selectedAnswerPageIndex < 0 || _answerPages.Count == 0)
        {
            NotifyAnswerPageNavigationChanged();
            return;
        }

        // Out-of-range moves are clamped. Example: five pages with index 4 selected and direction
        // +1 clamps to 4, so nothing changes except a refresh.
        int pageIndex = Math.Clamp(_selectedAnswerPageIndex + direction, 0, _answerPages.Count - 1);
        if (pageIndex == _selectedAnswerPageIndex)
        {
            NotifyAnswerPageNavigationChanged();
            return;
        }

        ShowAnswerPageCore(pageIndex, scroll: true);
    }

    private void ShowLatestAnswerPage(bool scroll)
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            NormalizeSelectedAnswerPageIndex();
            if (_answerPages.Count == 0)
            {
                NotifyAnswerPageNavigationChanged();
                return;
            }

            ShowAnswerPageCore(_answerPages.Count - 1, scroll);
        });
    }

    private void ShowAnswerPageCore(int pageIndex, bool scroll)
    {
        // An invalid index only fixes up the selection and notifies; visibility is left alone.
        if (pageIndex < 0 || pageIndex >= _answerPages.Count)
        {
            NormalizeSelectedAnswerPageIndex();
            NotifyAnswerPageNavigationChanged();
            return;
        }

        _selectedAnswerPageIndex = pageIndex;
        // Every message is hidden first, system notices included, and only this page's Borders
        // that are still in the panel are shown again.
        foreach (Control child in _messagesPanel.Children)
        {
            child.IsVisible = false;
        }

        var page = _answerPages[pageIndex];
        Border firstVisibleMessage = null;
        foreach (Border message in page.Messages)
        {
            if (!_messagesPanel.Children.Contains(message))
            {
                continue;
            }

            message.IsVisible = true;
            firstVisibleMessage ??= message;
        }

        // When the shown page is the active one, its earlier messages count as already hidden, so
        // streaming updates do not hide them again.
        _previousMessagesHiddenForCurrentAnswer = IsActiveAnswerPageSelected();
        NotifyAnswerPageNavigationChanged();
        if (scroll && firstVisibleMessage != null)
        {
            ScrollMessageSoon(firstVisibleMessage, top: true);
        }
    }

    private void NormalizeSelectedAnswerPageIndex()
    {
        // With no pages the selection is -1; any other out-of-range value moves to the last page.
        if (_answerPages.Count == 0)
        {
            _selectedAnswerPageIndex = -1;
        }
        else if (_selectedAnswerPageIndex < 0 || _selectedAnswerPageIndex >= _answerPages.Count)
        {
            _selectedAnswerPageIndex = _answerPages.Count - 1;
        }
    }

    private bool IsActiveAnswerPageSelected()
    {
        // With no active page, or one no longer in the list, the active page counts as selected,
        // so new messages are shown.
        if (_activeAnswerPage == null)
        {
            return true;
        }

        int pageIndex = _answerPages.IndexOf(_activeAnswerPage);
        return pageIndex < 0 || pageIndex == _selectedAnswerPageIndex;
    }

    private AnswerPageNavigationState GetAnswerPageNavigationStateCore()
    {
        NormalizeSelectedAnswerPageIndex();
        bool isFromTopMode = IsFromTopMode();
        bool hasPrevious = isFromTopMode && _selectedAnswerPageIndex > 0;
        bool hasNext = isFromTopMode &&
                       _selectedAnswerPageIndex >= 0 &&
                       _selectedAnswerPageIndex < _answerPages.Count - 1;
        // The newest page can be cancelled only when it came from an automatic request and the
        // user is on an older page. Example: four pages with page 1 selected gives previous and
        // next enabled and "2 of 4".
        bool lastPageCanBeCancelled = hasNext &&
                                      _answerPages.Count > 0 &&
                                      _answerPages[_answerPages.Count - 1].IsAutomaticRequest;
        int currentDisplayNumber = _selectedAnswerPageIndex >= 0 ? _selectedAnswerPageIndex + 1 : 0;
        return new AnswerPageNavigationState(
            isFromTopMode,
            hasPrevious,
            hasNext,
            lastPageCanBeCancelled,
            currentDisplayNumber,
            _answerPages.Count);
    }

    private void NotifyAnswerPageNavigationChanged()
    {
        AnswerPageNavigationChanged?.Invoke();
    }

    private bool IsActiveAnswerPageAutomatic()
    {
        return _activeAnswerPage?.IsAutomaticRequest == true;
    }

    private void ScrollAfterMessageAdded(Border message, ChatRole chatRole, bool shouldAutoPositionNewMessage)
    {
        // Nothing moves while auto-scroll is paused, and nothing moves when this message should
        // not be auto-positioned.
        if (!ShouldAutoScroll())
        {
            return;
        }

        if (!shouldAutoPositionNewMessage)
        {
            return;
        }

        ScrollMessageSoon(GetScrollAnchor(message, chatRole), top: false);
    }

    private bool ShouldAutoPositionNewMessage(ChatRole chatRole, bool wasScrolledToEnd)
    {
        // In FROM_TOP mode, new assistant Borders never move the view on creation; page logic
        // positions them. Elsewhere assistant messages always do, and other roles only when idle
        // and at the end.
        if (_config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP && chatRole == ChatRole.ASSISTANT)
        {
            return false;
        }

        return chatRole == ChatRole.ASSISTANT || (_activeAnswerReceivers == 0 && wasScrolledToEnd);
    }

    private void TrackBottomFollowUserMessage(Border message, ChatRole chatRole, bool shouldAutoPositionNewMessage)
    {
        // Only user-side roles are tracked; any other role leaves the current tracked Border
        // unchanged.
        if (!ChatRoleHelper.IsUserSide(chatRole))
        {
            return;
        }

        _bottomFollowUserMessage = shouldAutoPositionNewMessage ? message : null;
    }

    private bool ShouldKeepUpdatedUserMessageAtBottom(
        Border message,
        ChatRole chatRole,
        bool wasScrolledToEnd)
    {
        // A growing user message pins the view to the end only while no answer streams and
        // auto-scroll is not paused.
        if (!ChatRoleHelper.IsUserSide(chatRole) || _activeAnswerReceivers > 0 || !ShouldAutoScroll())
        {
            return false;
        }

        // In FROM_TOP mode the view must also have been at the end before this update.
        if (_config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP && !wasScrolledToEnd)
        {
            return false;
        }

        // The tracked Border keeps following even if layout changes moved the view slightly off
        // the end.
        return message == _bottomFollowUserMessage || _scrollPositionController.IsScrolledToEnd();
    }

    private Control GetScrollAnchor(Control message, ChatRole chatRole)
    {
        // Non-assistant messages and modes other than FROM_DOWN without auto-scroll-to-end scroll
        // to the message itself.
        if (chatRole != ChatRole.ASSISTANT || !ShouldAnchorAnswerStart())
        {
            return message;
        }

        // Falls back to the message when the group's first Border has left the panel.
        return _currentAnswerGroupFirst != null && _messagesPanel.Children.Contains(_currentAnswerGroupFirst)
            ? _currentAnswerGroupFirst
            : message;
    }

    private bool ShouldAnchorAnswerStart()
    {
        // In FROM_DOWN mode without auto-scroll-to-end, assistant updates keep the start of the
        // answer in view instead of its growing tail.
        return _config.ChatDisplayDirection == ChatDisplayDirection.FROM_DOWN && !ShouldAutoScrollToEnd();
    }

    private bool ShouldAutoScrollToEnd()
    {
        return _config.AutoScrollToEnd;
    }

    /// <summary>
    /// ALL_LEFT puts all messages on the left. INTERVIEWER_LEFT puts user-side and translations on the left.
    /// INTERVIEWER_RIGHT puts only assistant messages on the left. Anything else goes right.
    /// </summary>
    private bool ShouldPlaceLeft(ChatRole role)
    {
        return _config.ChatMessagePosition == ChatMessagePosition.ALL_LEFT
               || (_config.ChatMessagePosition == ChatMessagePosition.INTERVIEWER_LEFT
                   && (ChatRoleHelper.IsUserSide(role)
                       || role == ChatRole.TRANSLATE))
               || (_config.ChatMessagePosition == ChatMessagePosition.INTERVIEWER_RIGHT
                   && role == ChatRole.ASSISTANT);
    }

    internal IBrush GetBackgroundBrush(ChatRole role)
    {
        // A role whose background is disabled gets a transparent brush; roles other than
        // assistant, translation and microphone use the voice message settings.
        bool enabled = role switch
        {
            ChatRole.ASSISTANT => _config.AiResponseBackgroundEnabled,
            ChatRole.TRANSLATE => _config.TranslationMessageBackgroundEnabled,
            ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageBackgroundEnabled,
            _ => _config.VoiceMessageBackgroundEnabled
        };
        if (!enabled)
        {
            return Brushes.Transparent;
        }

        string color = role switch
        {
            ChatRole.ASSISTANT => _config.AiResponseBackgroundColor,
            ChatRole.TRANSLATE => _config.TranslationMessageBackgroundColor,
            ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageBackgroundColor,
            _ => _config.VoiceMessageBackgroundColor
        };
        // An unparsable configured color falls back to a fixed default color, and the surface
        // opacity is applied either way.
        return CreateBrush(color, "#FFE9C8", _surfaceOpacity);
    }

    private IBrush GetForegroundBrush(ChatRole role)
    {
        string color = role switch
        {
            ChatRole.ASSISTANT => _config.AiResponseTextColor,
            ChatRole.TRANSLATE => _config.TranslationMessageTextColor,
            ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageTextColor,
            _ => _config.VoiceMessageTextColor
        };
        // Text brushes always use full opacity, so lowering the surface opacity fades only
        // backgrounds.
        return CreateBrush(color, "#000000");
    }

    internal IBrush GetSystemBackground(SystemMessageType type)
    {
        if (!_config.SystemMessageBackgroundEnabled)
        {
            return Brushes.Transparent;
        }

        // A per-type color from SystemMessageColors overrides the configured color; when it gives
        // none, the configured color is used.
        return CreateBrush(SystemMessageColors.ForType(type)?.Background ?? _config.SystemMessageBackgroundColor, "#C93F3F", _surfaceOpacity);
    }

    private IBrush GetSystemForeground(SystemMessageType type)
    {
        if (!_config.SystemMessageBackgroundEnabled)
        {
            // With backgrounds off, every notice type uses the configured text color.
            return CreateBrush(_config.SystemMessageTextColor, "#FFFFFF");
        }

        return CreateBrush(SystemMessageColors.ForType(type)?.Foreground ?? _config.SystemMessageTextColor, "#FFFFFF");
    }

    private static IBrush CreateBrush(string color, string fallback, double surfaceOpacity = 1.0)
    {
        // When both the color and the fallback fail to parse, the result is Brushes.White without
        // the opacity.
        if (!Color.TryParse(color, out Color parsed))
        {
            return Color.TryParse(fallback, out Color fallbackColor)
                ? new SolidColorBrush(fallbackColor) { Opacity = ChatBackgroundOpacity.Normalize(surfaceOpacity) }
                : Brushes.White;
        }

        return new SolidColorBrush(parsed) { Opacity = ChatBackgroundOpacity.Normalize(surfaceOpacity) };
    }

    private static void ApplySurfaceOpacityToControl(Control control, double surfaceOpacity)
    {
        // Specific view types are tested before the generic Border, Panel and ContentControl
        // cases, so they use their own update methods instead of being walked.
        switch (control)
        {
            case CodeBlockView codeView:
                codeView.UpdateSurfaceOpacity(surfaceOpacity);
                break;
            case UmlDiagramBlockView diagramView:
                diagramView.UpdateSurfaceOpacity(surfaceOpacity);
                break;
            case MarkdownChatMessageView markdownView:
                markdownView.UpdateSurfaceOpacity(surfaceOpacity);
                break;
            case Border border:
                // Each Border's own background is re-faded before its child is visited, so nested
                // Borders are faded at each level.
                border.Background = ChatBackgroundOpacity.Apply(border.Background, surfaceOpacity);
                ApplySurfaceOpacityToControl(border.Child, surfaceOpacity);
                break;
            case Panel panel:
                foreach (Control child in panel.Children)
                {
                    ApplySurfaceOpacityToControl(child, surfaceOpacity);
                }
                break;
            case ContentControl contentControl when contentControl.Content is Control innerControl:
                ApplySurfaceOpacityToControl(innerControl, surfaceOpacity);
                break;
        }
    }

    private static void ApplyFontSizeToControl(Control control, double fontSize)
    {
        switch (control)
        {
            case CodeBlockView codeView:
                codeView.UpdateFontSize(fontSize);
                break;
            case UmlDiagramBlockView diagramView:
                diagramView.UpdateFontSize(fontSize);
                break;
            case MarkdownChatMessageView markdownView:
                markdownView.UpdateFontSize(fontSize);
                break;
            case TextBlock textBlock:
                textBlock.FontSize = fontSize;
                break;
            // A Border holding a TextBlock also gets its MinHeight reset to 1.5 times the size, as
            // in AddMessageToChat; a size of 16 gives 24.
            case Border border when border.Child is TextBlock:
                border.MinHeight = fontSize * 1.5;
                ApplyFontSizeToControl(border.Child, fontSize);
                break;
            case Border border:
                ApplyFontSizeToControl(border.Child, fontSize);
                break;
            case Panel panel:
                foreach (Control child in panel.Children)
                {
                    ApplyFontSizeToControl(child, fontSize);
                }
                break;
            case ContentControl contentControl when contentControl.Content is Control innerControl:
                ApplyFontSizeToControl(innerControl, fontSize);
                break;
        }
    }

    private static void ApplyFontFamilyToControl(Control control, string fontFamily)
    {
        switch (control)
        {
            // Code and diagram views keep their own fonts and are skipped.
            case CodeBlockView:
            case UmlDiagramBlockView:
                break;
            case MarkdownChatMessageView markdownView:
                markdownView.UpdateFontFamily(fontFamily);
                break;
            case TextBlock textBlock:
                textBlock.FontFamily = CreateFontFamily(fontFamily);
                break;
            case Border border:
                ApplyFontFamilyToControl(border.Child, fontFamily);
                break;
            case Panel panel:
                foreach (Control child in panel.Children)
                {
                    ApplyFontFamilyToControl(child, fontFamily);
                }
                break;
            case ContentControl contentControl when contentControl.Content is Control innerControl:
                ApplyFontFamilyToControl(innerControl, fontFamily);
                break;
        }
    }

    private FontFamily GetConfiguredFontFamily()
    {
        return CreateFontFamily(_fontFamily);
    }

    private static FontFamily CreateFontFamily(string fontFamily)
    {
        return new FontFamily(NormalizeFontFamily(fontFamily));
    }

    private static string NormalizeFontFamily(string fontFamily)
    {
        // Null or whitespace becomes "Segoe UI"; anything else is trimmed.
        return string.IsNullOrWhiteSpace(fontFamily)
            ? "Segoe UI"
            : fontFamily.Trim();
    }

    private static void ApplyThemeToControl(Control control, int themeIndex)
    {
        switch (control)
        {
            case CodeBlockView codeView:
                codeView.UpdateTheme(themeIndex);
                break;
            case UmlDiagramBlockView diagramView:
                diagramView.UpdateTheme(themeIndex);
                break;
            // Only code and diagram views take the theme index; containers are walked to find
            // them.
            case Border border:
                ApplyThemeToControl(border.Child, themeIndex);
                break;
            case Panel panel:
                foreach (Control child in panel.Children)
                {
                    ApplyThemeToControl(child, themeIndex);
                }
                break;
            case ContentControl contentControl when contentControl.Content is Control innerControl:
                ApplyThemeToControl(innerControl, themeIndex);
                break;
        }
    }

    private void ScrollMessageSoon(Control message, bool top = false)
    {
        if (message == null)
        {
            return;
        }

        // From a background thread the request is posted to the UI thread at Loaded priority,
        // where the usual two-step scroll runs.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ScrollMessageSoonOnUiThread(message, top),
                DispatcherPriority.Loaded);
            return;
        }

        ScrollMessageSoonOnUiThread(message, top);
    }

    private void ScrollMessageSoonOnUiThread(Control message, bool top)
    {
        // Checked here and again inside the posted action, because the user may scroll away
        // between posting and running.
        if (_scrollPositionController.IsAutoScrollPaused)
        {
            return;
        }

        // Posted at Loaded priority so the message has been laid out and Bounds.Y is current.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_scrollPositionController.IsAutoScrollPaused)
                {
                    return;
                }

                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();

                // With auto-scroll-to-end and no top request, the view simply goes to the end of
                // the content.
                if (ShouldAutoScrollToEnd() && !top)
                {
                    _scrollPositionController.SetScrollOffset(
                        new Vector(_scrollViewer.Offset.X, _scrollPositionController.GetMaxScrollY()));
                }
                else
                {
                    // Otherwise the message top is placed at the configured ratio of the viewport.
                    // Example: Y 900, viewport 400, ratio 0.25 gives 800; with top the target is
                    // 900, clamped to the maximum.
                    double viewportHeight = Math.Max(1, _scrollViewer.Viewport.Height);
                    double maxScrollY = _scrollPositionController.GetMaxScrollY();
                    double ratio = top
                        ? 0
                        : Math.Clamp(_config.ScreenCenterRatio, 0, 1);
                    double targetY = Math.Clamp(
                        message.Bounds.Y - (viewportHeight * ratio),
                        0,
                        maxScrollY);
                    _scrollPositionController.SetScrollOffset(new Vector(_scrollViewer.Offset.X, targetY));
                }
            }
            catch
            {
            }
        }, DispatcherPriority.Loaded);
    }

    private void ScrollToEndSoon(bool force = false, bool resumeAutoScroll = false)
    {
        // Same thread handling as ScrollMessageSoon.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ScrollToEndSoonOnUiThread(force, resumeAutoScroll),
                DispatcherPriority.Loaded);
            return;
        }

        ScrollToEndSoonOnUiThread(force, resumeAutoScroll);
    }

    private void ScrollToEndSoonOnUiThread(bool force, bool resumeAutoScroll)
    {
        // force skips the pause check; without force a paused view stays where the user left it.
        if (!force && _scrollPositionController.IsAutoScrollPaused)
        {
            return;
        }

        // Resumed now and again inside the posted action, so a user gesture in between cannot
        // leave following paused.
        if (resumeAutoScroll)
        {
            _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
        }

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (!force && _scrollPositionController.IsAutoScrollPaused)
                {
                    return;
                }

                if (resumeAutoScroll)
                {
                    _scrollPositionController.ResumeAutoScroll(clearActiveGesture: true);
                }

                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();
                _scrollPositionController.SetScrollOffset(
                    new Vector(_scrollViewer.Offset.X, _scrollPositionController.GetMaxScrollY()));
            }
            catch
            {
            }
        }, DispatcherPriority.Loaded);
    }

    private void UpdateSpeechTranslation(SpeechRecognizeResultMessage message, bool isFinal)
    {
        // Only results with a segment id and a translation are handled, and nothing is handled
        // after translation has been stopped.
        if (_speechTranslationStopped || string.IsNullOrEmpty(message.SegmentId) || message.Translation == null)
        {
            return;
        }

        string text = message.Translation.Trim();
        // An empty translation removes any preview for the segment.
        if (text.Length == 0)
        {
            RemoveSpeechTranslationPreview(message.SegmentId);
            return;
        }

        // The first translation of a segment creates a Border; a partial one is tracked as a
        // preview and not stored, while a final one goes straight into history.
        if (!_translationPreviews.TryGetValue(message.SegmentId, out Border preview))
        {
            Border created = AddMessageToChat(text, ChatRole.TRANSLATE, saveInHistory: isFinal);
            if (!isFinal && created != null)
            {
                _translationPreviews.Add(message.SegmentId, created);
            }

            return;
        }

        // A final translation leaves the preview map and is written with history saving, so the
        // preview becomes a permanent message.
        if (isFinal)
        {
            _translationPreviews.Remove(message.SegmentId);
        }

        SetSpeechTranslationText(preview, text, isFinal);
    }

    private void StartFinalizedSpeechTranslation(SpeechRecognizeResultMessage message, string text)
    {
        AnswerProcessor processor = _answerProcessor;
        // Runs only for results without a segment id, since segmented results bring their own
        // translation, and only when a processor is set.
        if (message.SegmentId != null || processor == null)
        {
            return;
        }

        TemplateModel template = processor.TemplateProvider.GetSelectedTemplateModel();
        // The selected template must name a translation language; otherwise nothing is translated.
        if (template == null || string.IsNullOrWhiteSpace(template.RecognizedPhrasesTranslationLanguage))
        {
            return;
        }

        // The user history is captured before the placeholder is added, and the placeholder Border
        // is not stored in history.
        IReadOnlyList<string> userHistory = _history.GetUserHistoryForTranslation();
        Border preview = AddMessageToChat(
            TranslationManager.GetUiTranslation("translate_in_progress"),
            ChatRole.TRANSLATE,
            saveInHistory: false);
        if (preview != null)
        {
            SafeTask.FireAndForget(
                () => TranslateFinalizedSpeechAsync(processor, template, preview, text, userHistory),
                "TranslateFinalizedSpeechAsync");
        }
    }

    private async Task TranslateFinalizedSpeechAsync(
        AnswerProcessor processor,
        TemplateModel template,
        Border preview,
        string text,
        IReadOnlyList<string> userHistory)
    {
        string translation = null;
        // The error key tells an empty result ("translate_failed") apart from an exception
        // ("translate_error").
        string errorKey = "translate_failed";
        try
        {
            translation = (await processor.TranslateRecognizedTextAsync(text, template, userHistory)
                .ConfigureAwait(false))?.Trim();
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Error requesting recognized text translation: {exception}");
            errorKey = "translate_error";
        }

        UiSafe.Do(_messagesPanel, () =>
        {
            // If Reset or a removal took the placeholder away while the request ran, the result is
            // dropped.
            if (!_messagesPanel.Children.Contains(preview))
            {
                return;
            }

            bool succeeded = !string.IsNullOrWhiteSpace(translation);
            // Only a non-blank translation is saved to history; error texts replace the
            // placeholder without being stored.
            SetSpeechTranslationText(preview, succeeded ? translation : TranslationManager.GetUiTranslation(errorKey), succeeded);
        });
    }

    private void SetSpeechTranslationText(Border message, string text, bool saveInHistory)
    {
        // The Border is stored in history once, only while its Tag is still -1, and the new index
        // is written back to Tag so later edits update that entry.
        if (saveInHistory && message.Tag is int historyIndex && historyIndex == -1)
        {
            message.Tag = _history.Add(text, ChatRole.TRANSLATE);
        }

        UpdateMessage(message, text, false, ChatRole.TRANSLATE);
    }

    private void RemoveSpeechTranslationPreview(string segmentId)
    {
        if (segmentId != null && _translationPreviews.Remove(segmentId, out Border preview))
        {
            RemoveMessage(preview);
        }
    }

    public Task FinalizeSpeechTranslationPreviewsAsync()
    {
        // Stops translation handling and turns every preview still in the panel into a stored
        // message with its current text; returns a task that callers can await.
        return UiSafe.DoAndWaitAsync(() =>
        {
            _speechTranslationStopped = true;
            foreach (Border preview in _translationPreviews.Values)
            {
                if (!_messagesPanel.Children.Contains(preview))
                {
                    continue;
                }

                string rawText = GetTextMessageRawText(preview.Child);
                // Previews without readable text are left as they are, unstored.
                if (!string.IsNullOrEmpty(rawText))
                {
                    SetSpeechTranslationText(preview, rawText, true);
                }
            }

            _translationPreviews.Clear();
        });
    }

    public void ClearSpeechTranslationPreviews()
    {
        UiSafe.Do(_messagesPanel, () =>
        {
            // Removes every preview Border from the chat; RemoveMessage also drops them from their
            // answer pages.
            foreach (Border preview in _translationPreviews.Values)
            {
                RemoveMessage(preview);
            }

            _translationPreviews.Clear();
        });
    }

    /// <summary>
    /// One answer's Borders, plus whether an automatic request started it and which history index
    /// it answers (-1 when unknown).
    /// </summary>
    private sealed class AnswerPage
    {
        public AnswerPage(bool isAutomaticRequest, int questionHistoryIndex)
        {
            IsAutomaticRequest = isAutomaticRequest;
            QuestionHistoryIndex = questionHistoryIndex;
        }

        public bool IsAutomaticRequest { get; }

        public int QuestionHistoryIndex { get; }

        public List<Border> Messages { get; } = new List<Border>();
    }
}
