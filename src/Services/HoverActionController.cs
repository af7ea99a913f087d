/*
 * Turns hovering over registered buttons into clicks, whether the hover comes from the real
 * pointer or from a virtual cursor point polled on a timer. The buttons fall into three groups:
 * answer, delayed answer and shot. Pointer enter, exit and press events,
 * HandleProtectedPointerMove and the poll tick all lead into BeginHover and EndCurrentHover, which
 * keep at most one current button. An answer button is clicked on a later dispatcher pass right
 * away. Shot and delayed answer buttons swap their content for a one-second countdown driven by a
 * 16 ms timer, then restore it and click. Usable buttons get a green border and the hovered one a
 * red border, and each button's original border is captured once so it can be put back. Nothing
 * highlights or fires until ApplySettings turns a group on.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Управляет подсветкой кнопок по координате и нажимает выбранную кнопку.
/// Для кнопки ответа задержка не запускается: рамка окрашивается мгновенно и клик
/// выполняется на следующем UI-цикле, иначе Avalonia может не успеть показать hover-стиль.
/// </summary>
internal sealed partial class HoverActionController
{
    /// <summary>
    /// After a button's hover action fires, hovering that button again within this span only
    /// repaints its border (see BeginHover); the time stamps it is compared against are UTC.
    /// </summary>
    private static readonly TimeSpan HoverActionCooldown = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan VirtualCursorHoverInterval = TimeSpan.FromMilliseconds(33);
    private readonly Window _owner;
    private readonly Func<bool> _isSessionInProgress;
    /// <summary>
    /// Drives the countdown of shot and delayed answer buttons; StartCountdown stops any earlier
    /// countdown, so only one runs at a time.
    /// </summary>
    private readonly DispatcherTimer _shotTimer;
    private readonly DispatcherTimer _virtualCursorHoverTimer;
    private readonly List<Button> _answerButtons = new();
    private readonly List<Button> _delayedAnswerButtons = new();
    private readonly List<Button> _shotButtons = new();
    /// <summary>
    /// Border as first seen at registration or first recolor; later captures are skipped, so red or
    /// green never overwrites it.
    /// </summary>
    private readonly Dictionary<Button, ButtonBorderState> _originalBorders = new();
    private readonly Dictionary<Button, DateTime> _lastHoverActionAt = new();
    /// <summary>
    /// The single hovered button, or null; every hover path goes through BeginHover and
    /// EndCurrentHover to change it.
    /// </summary>
    private Button? _currentButton;
    /// <summary>
    /// Normally the same as _currentButton, but the tick clears it when the countdown finishes
    /// while the hover itself stays.
    /// </summary>
    private Button? _countdownButton;

    private bool _answerEnabled;
    private bool _shotEnabled;
    /// <summary>
    /// Set once an answer click is queued for the current hover and reset when that hover ends, so
    /// one hover gives at most one answer click.
    /// </summary>
    private bool _answerFired;
    /// <summary>
    /// True only while a poll tick forwards the virtual cursor point, letting BeginHover tag hovers
    /// that start during that call.
    /// </summary>
    private bool _processingVirtualCursorHover;
    /// <summary>
    /// Losing the virtual cursor or stopping its timer ends only a hover tagged here, never one
    /// from the real pointer.
    /// </summary>
    private bool _currentHoverStartedByVirtualCursor;

    private object? _countdownOriginalContent;
    /// <summary>
    /// Set only for delayed answer buttons, whose size is frozen while their countdown shows.
    /// </summary>
    private ButtonLayoutState? _countdownOriginalLayout;
    private HoverCountdownOverlay? _countdownOverlay;
    /// <summary>
    /// Local clock time; the tick measures the one-second countdown from it.
    /// </summary>
    private DateTime _countdownStartedAt;
    private Point? _disabledRestPoint;

    /// <summary>
    /// Neither timer runs yet: the poll timer starts from ApplySettings and the countdown timer
    /// from StartCountdown.
    /// </summary>
    public HoverActionController(Window owner, Func<bool> isSessionInProgress)
    {
        _owner = owner;
        _isSessionInProgress = isSessionInProgress;

        _shotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _shotTimer.Tick += ShotTimerOnTick;
        _virtualCursorHoverTimer = new DispatcherTimer { Interval = VirtualCursorHoverInterval };
        _virtualCursorHoverTimer.Tick += VirtualCursorHoverTimerOnTick;
        _owner.Closed += (_, _) => StopVirtualCursorHoverTracking();
    }

    /// <summary>
    /// Answer buttons fire as soon as they are hovered, but only while the session callback returns
    /// true.
    /// </summary>
    public void RegisterAnswerButton(Button? button)
    {
        RegisterButton(button, _answerButtons);
    }

    /// <summary>
    /// Delayed answer buttons fire after the countdown and keep their size during it; they follow
    /// the answer setting but do not check the session.
    /// </summary>
    public void RegisterDelayedAnswerButton(Button? button)
    {
        RegisterButton(button, _delayedAnswerButtons);
    }

    /// <summary>
    /// Shot buttons fire after the countdown and depend only on the shot setting.
    /// </summary>
    public void RegisterShotButton(Button? button)
    {
        RegisterButton(button, _shotButtons);
    }

    public void UnregisterButton(Button? button)
    {
        if (button == null)
        {
            return;
        }

        // Cleanup comes before removal because EndCurrentHover and StopCountdown choose what to
        // restore by group membership, which is gone once the button is removed.
        if (ReferenceEquals(_currentButton, button))
        {
            EndCurrentHover();
        }
        else if (ReferenceEquals(_countdownButton, button))
        {
            StopCountdown(restoreContent: true);
        }

        _answerButtons.Remove(button);
        _delayedAnswerButtons.Remove(button);
        _shotButtons.Remove(button);
        _originalBorders.Remove(button);
        _lastHoverActionAt.Remove(button);

        button.PointerEntered -= ButtonOnPointerEntered;
        button.PointerExited -= ButtonOnPointerExited;
        button.RemoveHandler(InputElement.PointerPressedEvent, ButtonOnPointerPressed);
    }

    /// <summary>
    /// Example: answerEnabled false and shotEnabled true while an answer button is hovered ends
    /// that hover, puts back the answer buttons' original borders, paints the shot buttons green
    /// and keeps the poll timer running.
    /// </summary>
    public void ApplySettings(bool answerEnabled, bool shotEnabled)
    {
        _answerEnabled = answerEnabled;
        _shotEnabled = shotEnabled;

        if (!_answerEnabled && (IsAnswerButton(_currentButton) || IsDelayedAnswerButton(_currentButton))
            || !_shotEnabled && IsShotButton(_currentButton))
        {
            EndCurrentHover();
        }

        if (_countdownButton != null && ShouldDropCurrentHover(_countdownButton))
        {
            StopCountdown(restoreContent: true);
        }

        RefreshVirtualCursorHoverTracking();
        ApplyVisualState();
    }

    /// <summary>
    /// The controller does not watch the session state or button visibility, so this must be called
    /// after they change; it may be called from any thread.
    /// </summary>
    public void ApplyVisualState()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ApplyVisualState);
            return;
        }

        if (_currentButton != null && ShouldDropCurrentHover(_currentButton))
        {
            EndCurrentHover();
        }

        foreach (var button in _answerButtons)
        {
            ApplyBorderState(button, ShouldShowAnswerHover(button));
        }

        foreach (var button in _delayedAnswerButtons)
        {
            ApplyBorderState(button, ShouldShowDelayedAnswerHover(button));
        }

        foreach (var button in _shotButtons)
        {
            ApplyBorderState(button, ShouldShowShotHover(button));
        }
    }

    /// <summary>
    /// Hit-tests the window point itself instead of waiting for pointer events. The current button
    /// is kept while the point stays inside it, even where another registered button overlaps it.
    /// </summary>
    public void HandleProtectedPointerMove(Point windowPoint)
    {
        if (_currentButton != null
            && !ShouldDropCurrentHover(_currentButton)
            && IsVisualUnderPoint(_currentButton, windowPoint))
        {
            return;
        }

        var button = GetButtonAtPoint(windowPoint);
        if (ReferenceEquals(button, _currentButton))
        {
            return;
        }

        if (button == null)
        {
            EndCurrentHover();
            return;
        }

        BeginHover(button);
    }

    /// <summary>
    /// The current button is cleared before repainting, so ApplyBorderState treats it as not
    /// hovered: green if still usable, otherwise its original border.
    /// </summary>
    public void EndCurrentHover()
    {
        var currentButton = _currentButton;
        if (currentButton == null)
        {
            return;
        }

        _currentButton = null;
        _currentHoverStartedByVirtualCursor = false;

        if (IsAnswerButton(currentButton))
        {
            // Resetting the flag lets the next hover fire again, still subject to the cooldown.
            _answerFired = false;
            ApplyBorderState(currentButton, ShouldShowAnswerHover(currentButton));
        }
        else if (IsShotButton(currentButton))
        {
            StopCountdown(restoreContent: true);
            ApplyBorderState(currentButton, ShouldShowShotHover(currentButton));
        }
        else if (IsDelayedAnswerButton(currentButton))
        {
            StopCountdown(restoreContent: true);
            ApplyBorderState(currentButton, ShouldShowDelayedAnswerHover(currentButton));
        }
    }

    /// <summary>
    /// A button already in the target list is ignored. The press handler uses tunnel routing, so it
    /// sees a press before the button itself handles it.
    /// </summary>
    private void RegisterButton(Button? button, List<Button> target)
    {
        if (button == null || target.Contains(button))
        {
            return;
        }

        target.Add(button);
        // Captured before any recoloring, so the stored border is the button's own.
        CaptureOriginalBorder(button);

        button.PointerEntered += ButtonOnPointerEntered;
        button.PointerExited += ButtonOnPointerExited;
        button.AddHandler(
            InputElement.PointerPressedEvent,
            ButtonOnPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    private void ButtonOnPointerEntered(object? sender, PointerEventArgs e)
    {
        // The entry that Avalonia raises at the point where it took the pointer off a disabled
        // button, once the button is enabled again, is the same rest and starts no new hover.
        var sameRest = e.GetPosition(_owner) == _disabledRestPoint;
        _disabledRestPoint = null;
        if (sender is Button button && !sameRest)
        {
            _currentHoverStartedByVirtualCursor = false;
            BeginHover(button);
        }
    }

    /// <summary>
    /// Avalonia also raises this when it disables the hovered button under a resting pointer (a
    /// shot disables the shot buttons while it runs); that point is kept so the entry it raises
    /// when the button is enabled again gives no second click.
    /// </summary>
    private void ButtonOnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Button button && ReferenceEquals(_currentButton, button))
        {
            _disabledRestPoint = button.IsEnabled ? null : e.GetPosition(_owner);
            EndCurrentHover();
        }
    }

    /// <summary>
    /// A press ends the hover, which cancels a running countdown and restores the content; the
    /// press itself stays with the button.
    /// </summary>
    private void ButtonOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Button button && ReferenceEquals(_currentButton, button))
        {
            EndCurrentHover();
        }
    }

    /// <summary>
    /// Priority is shot, then delayed answer, then answer, and within each list the most recently
    /// registered button wins; for example, a shot button overlapping an answer button is chosen.
    /// </summary>
    private Button? GetButtonAtPoint(Point windowPoint)
    {
        for (var i = _shotButtons.Count - 1; i >= 0; i--)
        {
            var button = _shotButtons[i];
            if (CanUseHover(button) && IsVisualUnderPoint(button, windowPoint))
            {
                return button;
            }
        }

        for (var i = _delayedAnswerButtons.Count - 1; i >= 0; i--)
        {
            var button = _delayedAnswerButtons[i];
            if (CanUseHover(button) && IsVisualUnderPoint(button, windowPoint))
            {
                return button;
            }
        }

        for (var i = _answerButtons.Count - 1; i >= 0; i--)
        {
            var button = _answerButtons[i];
            if (CanUseHover(button) && IsVisualUnderPoint(button, windowPoint))
            {
                return button;
            }
        }

        return null;
    }

    /// <summary>
    /// On cooldown the button only gets a green border and does not become current. The real
    /// pointer then needs a fresh entry to retry, while HandleProtectedPointerMove retries on every
    /// move.
    /// </summary>
    private void BeginHover(Button button)
    {
        if (!CanUseHover(button) || ReferenceEquals(_currentButton, button))
        {
            return;
        }

        EndCurrentHover();

        if (IsHoverActionCoolingDown(button))
        {
            ApplyBorderState(button, CanUseHover(button));
            return;
        }

        _currentButton = button;
        // Marks the hover as virtual only when BeginHover runs inside a poll tick.
        _currentHoverStartedByVirtualCursor = _processingVirtualCursorHover;

        if (IsAnswerButton(button))
        {
            BeginAnswerHover(button);
            return;
        }

        // This branch does not return, so the delayed answer check below also runs for this
        // button.
        if (IsShotButton(button))
        {
            BeginShotHover(button);
        }

        if (IsDelayedAnswerButton(button))
        {
            BeginDelayedAnswerHover(button);
        }
    }

    /// <summary>
    /// The poll timer runs whenever either group is enabled and is stopped only when both are off.
    /// </summary>
    private void RefreshVirtualCursorHoverTracking()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshVirtualCursorHoverTracking);
            return;
        }

        if (_answerEnabled || _shotEnabled)
        {
            if (!_virtualCursorHoverTimer.IsEnabled)
            {
                _virtualCursorHoverTimer.Start();
            }

            return;
        }

        StopVirtualCursorHoverTracking();
    }

    private void StopVirtualCursorHoverTracking()
    {
        _virtualCursorHoverTimer.Stop();
        if (_currentHoverStartedByVirtualCursor)
        {
            EndCurrentHover();
        }
    }

    /// <summary>
    /// With no virtual cursor point, only a virtual-started hover is ended. Otherwise the point
    /// goes to MouseCursorProtection with the flag raised, and the finally block lowers the flag
    /// even if that call throws.
    /// </summary>
    private void VirtualCursorHoverTimerOnTick(object? sender, EventArgs e)
    {
        if (!_answerEnabled && !_shotEnabled)
        {
            StopVirtualCursorHoverTracking();
            return;
        }

        if (!MouseCursorProtection.TryGetVirtualCursorPoint(out var x, out var y))
        {
            if (_currentHoverStartedByVirtualCursor)
            {
                EndCurrentHover();
            }

            return;
        }

        _processingVirtualCursorHover = true;
        try
        {
            MouseCursorProtection.HandleVirtualCursorMouseMove(x, y);
        }
        finally
        {
            _processingVirtualCursorHover = false;
        }
    }

    /// <summary>
    /// The cooldown is stamped when the click is queued. The queued check drops the click if this
    /// hover ended or changed before the dispatcher runs it.
    /// </summary>
    private void BeginAnswerHover(Button button)
    {
        if (!ShouldShowAnswerHover(button))
        {
            return;
        }

        SetBorder(button, Brushes.Red);

        if (_answerFired)
        {
            return;
        }

        _answerFired = true;
        MarkHoverActionFired(button);
        QueueClick(button, () => ReferenceEquals(_currentButton, button) && _answerFired);
    }

    private void BeginShotHover(Button button)
    {
        if (!ShouldShowShotHover(button))
        {
            return;
        }

        SetBorder(button, Brushes.Red);
        StartCountdown(button);
    }

    private void BeginDelayedAnswerHover(Button button)
    {
        if (!ShouldShowDelayedAnswerHover(button))
        {
            return;
        }

        // Keeps the thickness because StartCountdown sizes the content slot from the current
        // border thickness while the layout is frozen.
        SetBorder(button, Brushes.Red, preserveThickness: true);
        StartCountdown(button);
    }

    /// <summary>
    /// Size falls back from laid-out Bounds to the explicit Width and Height, then to 40; an
    /// unmeasured button with no Width is treated as 40 wide. Delayed answer buttons get a slot of
    /// size minus padding and border, for example 120 minus 8+8 padding and 2+2 border gives 100,
    /// with their size frozen so the new content cannot resize them. Shot buttons use the full
    /// size, at least 1.
    /// </summary>
    private void StartCountdown(Button button)
    {
        StopCountdown(restoreContent: true);

        _countdownButton = button;
        _countdownOriginalContent = button.Content;

        var delayedAnswer = IsDelayedAnswerButton(button);
        var buttonWidth = button.Bounds.Width > 0
            ? button.Bounds.Width
            : double.IsNaN(button.Width) ? 40 : button.Width;
        var buttonHeight = button.Bounds.Height > 0
            ? button.Bounds.Height
            : double.IsNaN(button.Height) ? 40 : button.Height;
        if (delayedAnswer)
        {
            _countdownOriginalLayout = CaptureLayout(button);
            FreezeLayout(button, buttonWidth, buttonHeight);
        }

        var contentSlotWidth = delayedAnswer
            ? GetContentSlotWidth(button, buttonWidth)
            : Math.Max(1, buttonWidth);
        var contentSlotHeight = delayedAnswer
            ? GetContentSlotHeight(button, buttonHeight)
            : Math.Max(1, buttonHeight);

        // Starts full at Progress 1 and ignores hit tests, so pointer events still reach the
        // button.
        _countdownOverlay = new HoverCountdownOverlay
        {
            Progress = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };

        button.Content = new Grid
        {
            Width = contentSlotWidth,
            Height = contentSlotHeight,
            ClipToBounds = true,
            IsHitTestVisible = false,
            Children =
            {
                new ContentControl
                {
                    // A copy is used because the original content stays stored for restoring;
                    // non-TextBlock controls show nothing during the countdown.
                    Content = CreateHoverContent(_countdownOriginalContent),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                },
                _countdownOverlay
            }
        };

        _countdownStartedAt = DateTime.Now;
        _shotTimer.Start();
    }

    /// <summary>
    /// A TextBlock becomes a new TextBlock with its text, font, layout values and style classes.
    /// Any other Control gives null, and non-control content such as a string is used as is.
    /// </summary>
    private static object? CreateHoverContent(object? content)
    {
        if (content is TextBlock text)
        {
            var clone = new TextBlock
            {
                Text = text.Text,
                FontFamily = text.FontFamily,
                FontSize = text.FontSize,
                FontStyle = text.FontStyle,
                FontWeight = text.FontWeight,
                Foreground = text.Foreground,
                TextAlignment = text.TextAlignment,
                HorizontalAlignment = text.HorizontalAlignment,
                VerticalAlignment = text.VerticalAlignment,
                Margin = text.Margin,
                Padding = text.Padding,
                Width = text.Width,
                Height = text.Height,
                MinWidth = text.MinWidth,
                MinHeight = text.MinHeight
            };

            foreach (var className in text.Classes)
            {
                if (!IsPseudoClass(className))
                {
                    clone.Classes.Add(className);
                }
            }

            return clone;
        }

        return content is Control ? null : content;
    }

    /// <summary>
    /// Class names starting with a colon are left out of the copy, so only plain style classes
    /// carry over.
    /// </summary>
    private static bool IsPseudoClass(string className)
    {
        return className.StartsWith(":", StringComparison.Ordinal);
    }

    /// <summary>
    /// Background priority runs after pending input and render work. At run time the button must
    /// still be enabled, visible and accepted by canClick before a Click event is raised on it.
    /// </summary>
    private static void QueueClick(Button button, Func<bool> canClick)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (button.IsEnabled && button.IsVisible && canClick())
            {
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Stops the timer and clears all countdown state; with restoreContent the original content and
    /// any frozen layout are put back first.
    /// </summary>
    private void StopCountdown(bool restoreContent)
    {
        _shotTimer.Stop();

        if (restoreContent && _countdownButton != null)
        {
            _countdownButton.Content = _countdownOriginalContent;
            if (_countdownOriginalLayout is { } originalLayout)
            {
                RestoreLayout(_countdownButton, originalLayout);
            }
        }

        _countdownButton = null;
        _countdownOriginalContent = null;
        _countdownOriginalLayout = null;
        _countdownOverlay = null;
    }

    /// <summary>
    /// Progress is 1 minus the clamped elapsed seconds: at 250 ms it is 0.75, and from 1 s on it is
    /// 0. At 0 the content is restored, the cooldown stamped and a click queued that is dropped
    /// only if this same button has started a new countdown by then.
    /// </summary>
    private void ShotTimerOnTick(object? sender, EventArgs e)
    {
        var button = _countdownButton;
        var overlay = _countdownOverlay;

        if (button == null || overlay == null)
        {
            _shotTimer.Stop();
            return;
        }

        var elapsed = DateTime.Now - _countdownStartedAt;
        var progress = 1 - Math.Clamp(elapsed.TotalSeconds, 0, 1);
        overlay.Progress = progress;

        if (progress > 0)
        {
            return;
        }

        StopCountdown(restoreContent: true);
        MarkHoverActionFired(button);
        QueueClick(button, () => !ReferenceEquals(_countdownButton, button));
    }

    /// <summary>
    /// Example: fired at time t, hovered again at t+0.4 s gives true, while at t+1.2 s it gives
    /// false.
    /// </summary>
    private bool IsHoverActionCoolingDown(Button button)
    {
        return _lastHoverActionAt.TryGetValue(button, out var lastFiredAt)
            && DateTime.UtcNow - lastFiredAt < HoverActionCooldown;
    }

    private void MarkHoverActionFired(Button button)
    {
        _lastHoverActionAt[button] = DateTime.UtcNow;
    }

    /// <summary>
    /// When not enabled, the current button keeps its border here; EndCurrentHover repaints it once
    /// it is no longer current. When enabled, the current button is red and others green, and
    /// delayed answer buttons keep their thickness.
    /// </summary>
    private void ApplyBorderState(Button button, bool enabled)
    {
        if (!enabled)
        {
            if (!ReferenceEquals(_currentButton, button))
            {
                RestoreBorder(button);
            }

            return;
        }

        SetBorder(
            button,
            ReferenceEquals(_currentButton, button) ? Brushes.Red : Brushes.LimeGreen,
            preserveThickness: IsDelayedAnswerButton(button));
    }

    private bool CanUseHover(Button button)
    {
        return (IsAnswerButton(button) && ShouldShowAnswerHover(button))
            || (IsDelayedAnswerButton(button) && ShouldShowDelayedAnswerHover(button))
            || (IsShotButton(button) && ShouldShowShotHover(button));
    }

    /// <summary>
    /// Unlike the ShouldShow checks, this ignores IsEnabled, so a hovered button that gets disabled
    /// is dropped through its exit event instead. A button in no group always returns true.
    /// </summary>
    private bool ShouldDropCurrentHover(Button button)
    {
        if (IsAnswerButton(button))
        {
            return !_answerEnabled || !_isSessionInProgress() || !button.IsVisible;
        }

        if (IsShotButton(button))
        {
            return !_shotEnabled || !button.IsVisible;
        }

        return !IsDelayedAnswerButton(button) || !_answerEnabled || !button.IsVisible;
    }

    private bool ShouldShowAnswerHover(Button button)
    {
        return _answerEnabled && _isSessionInProgress() && button.IsVisible && button.IsEnabled;
    }

    private bool ShouldShowShotHover(Button button)
    {
        return _shotEnabled && button.IsVisible && button.IsEnabled;
    }

    private bool ShouldShowDelayedAnswerHover(Button button)
    {
        return _answerEnabled && button.IsVisible && button.IsEnabled;
    }

    private bool IsAnswerButton(Button? button)
    {
        return button != null && _answerButtons.Contains(button);
    }

    private bool IsDelayedAnswerButton(Button? button)
    {
        return button != null && _delayedAnswerButtons.Contains(button);
    }

    private bool IsShotButton(Button? button)
    {
        return button != null && _shotButtons.Contains(button);
    }

    /// <summary>
    /// Captures the original border before the first change; without preserveThickness the border
    /// becomes 2 on every side.
    /// </summary>
    private void SetBorder(Button button, IBrush brush, bool preserveThickness = false)
    {
        CaptureOriginalBorder(button);
        if (!preserveThickness)
        {
            button.BorderThickness = new Thickness(2);
        }

        button.BorderBrush = brush;
    }

    private static ButtonLayoutState CaptureLayout(Button button)
    {
        return new ButtonLayoutState(
            button.Width,
            button.MinWidth,
            button.MaxWidth,
            button.Height,
            button.MinHeight,
            button.MaxHeight);
    }

    /// <summary>
    /// Width, MinWidth and MaxWidth, and the matching height values, are all set to the same value
    /// so the parent layout can neither stretch nor shrink the button; values are at least 1.
    /// </summary>
    private static void FreezeLayout(Button button, double width, double height)
    {
        var frozenWidth = Math.Max(1, width);
        var frozenHeight = Math.Max(1, height);

        button.Width = frozenWidth;
        button.MinWidth = frozenWidth;
        button.MaxWidth = frozenWidth;
        button.Height = frozenHeight;
        button.MinHeight = frozenHeight;
        button.MaxHeight = frozenHeight;
    }

    /// <summary>
    /// Puts back the exact captured values, including unset NaN sizes, so the button resumes its
    /// normal layout.
    /// </summary>
    private static void RestoreLayout(Button button, ButtonLayoutState state)
    {
        button.Width = state.Width;
        button.MinWidth = state.MinWidth;
        button.MaxWidth = state.MaxWidth;
        button.Height = state.Height;
        button.MinHeight = state.MinHeight;
        button.MaxHeight = state.MaxHeight;
    }

    private static double GetContentSlotWidth(Button button, double width)
    {
        return Math.Max(
            1,
            width
            - button.Padding.Left
            - button.Padding.Right
            - button.BorderThickness.Left
            - button.BorderThickness.Right);
    }

    private static double GetContentSlotHeight(Button button, double height)
    {
        return Math.Max(
            1,
            height
            - button.Padding.Top
            - button.Padding.Bottom
            - button.BorderThickness.Top
            - button.BorderThickness.Bottom);
    }

    private void CaptureOriginalBorder(Button button)
    {
        if (!_originalBorders.ContainsKey(button))
        {
            _originalBorders[button] = new ButtonBorderState(button.BorderThickness, button.BorderBrush);
        }
    }

    private void RestoreBorder(Button button)
    {
        if (!_originalBorders.TryGetValue(button, out var originalBorder))
        {
            return;
        }

        button.BorderThickness = originalBorder.Thickness;
        button.BorderBrush = originalBorder.Brush;
    }

    /// <summary>
    /// Tests the visual's bounds rectangle at its window position; it does not check whether
    /// another element covers that spot.
    /// </summary>
    private bool IsVisualUnderPoint(Visual visual, Point windowPoint)
    {
        if (!visual.IsVisible)
        {
            return false;
        }

        var translated = visual.TranslatePoint(new Point(0, 0), _owner);
        if (translated == null)
        {
            return false;
        }

        var topLeft = translated.Value;
        var bounds = visual.Bounds;
        var rect = new Rect(topLeft, bounds.Size);
        return rect.Contains(windowPoint);
    }

    /// <summary>
    /// Captured by CaptureOriginalBorder and put back by RestoreBorder.
    /// </summary>
    private readonly record struct ButtonBorderState(Thickness Thickness, IBrush Brush);

    private readonly record struct ButtonLayoutState(
        double Width,
        double MinWidth,
        double MaxWidth,
        double Height,
        double MinHeight,
        double MaxHeight);
}
