/*
 * Decides whether a chat ScrollViewer should keep following new content. Wheel, scroll-key and
 * scrollbar-press input mark a pending user intent. The offset change that follows either pauses
 * auto-scroll or, when the view lands at the end and the optional predicate allows it, resumes it.
 * Offsets set through SetScrollOffset are excluded from this tracking by a depth counter. Off the
 * UI thread, commands are posted to it and queries return fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Melvalin.Avalonia.Chat;

internal sealed class ChatScrollPositionController
{
    private readonly ScrollViewer _scrollViewer;
    private readonly Func<double> _fontSizeProvider;
    private readonly Func<bool> _canResumeAutoScrollAtEndProvider;
    private bool _autoScrollPausedByUser;
    /// <summary>
    /// Set by user input, then cleared one posted dispatch later unless a scrollbar drag is still
    /// active.
    /// </summary>
    private bool _pendingUserScrollIntent;
    private bool _scrollbarDragInProgress;
    /// <summary>
    /// A counter rather than a bool, so nested SetScrollOffset calls keep tracking muted until the
    /// outermost one returns.
    /// </summary>
    private int _programmaticScrollDepth;

    public ChatScrollPositionController(
        ScrollViewer scrollViewer,
        Func<double> fontSizeProvider,
        Func<bool>? canResumeAutoScrollAtEndProvider = null)
    {
        _scrollViewer = scrollViewer;
        _fontSizeProvider = fontSizeProvider;
        _canResumeAutoScrollAtEndProvider = canResumeAutoScrollAtEndProvider ?? (() => true);
        WireManualScrollTracking();
    }

    public bool IsAutoScrollPaused
    {
        get
        {
            // Off the UI thread it reports paused rather than touch the viewer.
            if (!Dispatcher.UIThread.CheckAccess())
                return true;

            // Reading the property has a side effect: being at the end outside a drag clears the
            // pause.
            if (!_scrollbarDragInProgress && IsScrolledToEnd() && CanResumeAutoScrollAtEnd())
                ResumeAutoScroll();

            return _autoScrollPausedByUser || _pendingUserScrollIntent || _scrollbarDragInProgress;
        }
    }

    public void NotifyUserScrollIntent()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(NotifyUserScrollIntent, DispatcherPriority.Input);
            return;
        }

        MarkUserScrollIntent();
    }

    public void ResumeAutoScroll(bool clearActiveGesture = true)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ResumeAutoScroll(clearActiveGesture), DispatcherPriority.Input);
            return;
        }

        _autoScrollPausedByUser = false;
        _pendingUserScrollIntent = false;

        // Passing false keeps a scrollbar drag flagged, so the property still reports paused until
        // the pointer is released.
        if (clearActiveGesture)
            _scrollbarDragInProgress = false;
    }

    public void PauseAutoScroll()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(PauseAutoScroll, DispatcherPriority.Input);
            return;
        }

        _autoScrollPausedByUser = true;
        _pendingUserScrollIntent = false;
    }

    public double GetMaxScrollY()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return 0;

        return Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
    }

    public bool IsScrolledToEnd()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return false;

        // The tolerance is half the font size but at least 2; font 14 gives 7, so offset 993
        // counts as the end when the maximum is 1000.
        var tolerance = Math.Max(2, _fontSizeProvider() * 0.5);
        return _scrollViewer.Offset.Y >= GetMaxScrollY() - tolerance;
    }

    public void SetScrollOffset(Vector offset)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetScrollOffset(offset), DispatcherPriority.Input);
            return;
        }

        // The offset notification raised by this assignment sees the depth above zero and is
        // ignored.
        _programmaticScrollDepth++;
        try
        {
            _scrollViewer.Offset = offset;
        }
        finally
        {
            _programmaticScrollDepth--;
        }
    }

    private void WireManualScrollTracking()
    {
        _scrollViewer.GetObservable(ScrollViewer.OffsetProperty)
            .Subscribe(new ScrollOffsetObserver(HandleScrollOffsetChanged));

        // Tunnel routing lets these handlers see input before the ScrollViewer and its children
        // handle it.
        _scrollViewer.AddHandler(
            InputElement.PointerWheelChangedEvent,
            OnPointerWheelChanged,
            RoutingStrategies.Tunnel);
        _scrollViewer.AddHandler(
            InputElement.KeyDownEvent,
            OnScrollViewerKeyDown,
            RoutingStrategies.Tunnel);
        _scrollViewer.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel);
        _scrollViewer.AddHandler(
            InputElement.PointerReleasedEvent,
            OnPointerReleased,
            RoutingStrategies.Tunnel);
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.Delta.Y != 0)
            MarkUserScrollIntent();
    }

    private void OnScrollViewerKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsScrollKey(e.Key))
            MarkUserScrollIntent();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsFromScrollBar(e.Source))
            return;

        _scrollbarDragInProgress = true;
        MarkUserScrollIntent();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_scrollbarDragInProgress)
            return;

        _scrollbarDragInProgress = false;
        // Releasing a drag at the end resumes auto-scroll; released anywhere else, the pause set
        // by the offset handler stands.
        if (IsScrolledToEnd() && CanResumeAutoScrollAtEnd())
            ResumeAutoScroll();
    }

    private void MarkUserScrollIntent()
    {
        if (_programmaticScrollDepth > 0)
            return;

        _pendingUserScrollIntent = true;

        // When resuming at the end is not allowed, any user scroll pauses at once, before the
        // offset even changes.
        if (!CanResumeAutoScrollAtEnd())
            _autoScrollPausedByUser = true;

        // Deferred check: intent that produced no offset change expires here, and a view that
        // ended up at the end resumes.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_scrollbarDragInProgress)
                _pendingUserScrollIntent = false;

            if (IsScrolledToEnd() && CanResumeAutoScrollAtEnd())
                ResumeAutoScroll(!_scrollbarDragInProgress);
        }, DispatcherPriority.Loaded);
    }

    private void HandleScrollOffsetChanged(Vector _)
    {
        // Only offset changes that follow user input or happen during a scrollbar drag count;
        // programmatic changes are ignored.
        if (_programmaticScrollDepth > 0 || (!_pendingUserScrollIntent && !_scrollbarDragInProgress))
            return;

        if (IsScrolledToEnd() && CanResumeAutoScrollAtEnd())
        {
            ResumeAutoScroll(!_scrollbarDragInProgress);
            return;
        }

        // Any user-driven move that does not finish at the end pauses.
        _autoScrollPausedByUser = true;
        if (!_scrollbarDragInProgress)
            _pendingUserScrollIntent = false;
    }

    private bool CanResumeAutoScrollAtEnd() => _canResumeAutoScrollAtEndProvider();

    private static bool IsScrollKey(Key key) =>
        key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.End or Key.Home;

    private static bool IsFromScrollBar(object? source)
    {
        if (source is not Visual visual)
            return false;

        // Walks up from the event source, so presses on a thumb or an arrow inside a ScrollBar
        // count.
        for (Visual? current = visual; current != null; current = current.GetVisualParent())
        {
            if (current is ScrollBar)
                return true;
        }

        return false;
    }

    private sealed class ScrollOffsetObserver : IObserver<Vector>
    {
        private readonly Action<Vector> _onNext;

        public ScrollOffsetObserver(Action<Vector> onNext)
        {
            _onNext = onNext;
        }

        /// <summary>
        /// Completion and errors from the offset stream are ignored.
        /// </summary>
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(Vector value) => _onNext(value);
    }
}
