using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed partial class WindowBodyDragController : IDisposable
{
    /// <summary>
    /// The surface gets pointer handlers only, so the window moves by its body without a title bar;
    /// one gesture at a time is tracked through _pointer.
    /// </summary>
    private readonly Window _window;
    private readonly Func<Point, bool> _canStart;
    private readonly Action _dragStarted;
    private readonly Action _dragCompleted;

    private IPointer? _pointer;
    private PixelPoint _pressedScreenPoint;
    private PixelPoint _startWindowPosition;
    private bool _dragging;
    private bool _disposed;

    public WindowBodyDragController(
        Window window,
        InputElement gestureSurface,
        Func<Point, bool> canStart,
        Action dragStarted,
        Action dragCompleted)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _gestureSurface = gestureSurface ?? throw new ArgumentNullException(nameof(gestureSurface));
        _canStart = canStart ?? throw new ArgumentNullException(nameof(canStart));
        _dragStarted = dragStarted ?? throw new ArgumentNullException(nameof(dragStarted));
        _dragCompleted = dragCompleted ?? throw new ArgumentNullException(nameof(dragCompleted));

        // Tunnel routing with handledEventsToo set lets the surface see presses, moves and
        // releases before child controls, even ones those children already marked handled.
        _gestureSurface.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
        _gestureSurface.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, true);
        _gestureSurface.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);
        _gestureSurface.PointerCaptureLost += OnPointerCaptureLost;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gestureSurface.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _gestureSurface.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _gestureSurface.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _gestureSurface.PointerCaptureLost -= OnPointerCaptureLost;

        IPointer? pointer = _pointer;
        _pointer = null;
        _dragging = false;

        if (pointer is not null)
        {
            pointer.Capture(null);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Point windowPoint = e.GetPosition(_window);
        // A gesture starts only on a left press the canStart predicate accepts, and only when no
        // other pointer is tracked; a second pointer pressing meanwhile is ignored.
        if (_disposed || _pointer is not null || !e.GetCurrentPoint(_window).Properties.IsLeftButtonPressed ||
            !_canStart(windowPoint))
        {
            return;
        }

        _pointer = e.Pointer;
        _pressedScreenPoint = ToScreenPoint(windowPoint);
        _startWindowPosition = _window.Position;
        _dragging = false;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pointer != e.Pointer)
        {
            return;
        }

        // If the left button is already up on a move, the release was missed, so the gesture ends
        // here instead of dragging a button-less pointer.
        if (!e.GetCurrentPoint(_window).Properties.IsLeftButtonPressed)
        {
            FinishGesture(releaseCapture: true);
            return;
        }

        PixelPoint currentScreenPoint = ToScreenPoint(e.GetPosition(_window));
        // While the pointer stays within IsClick's 5-pixel tolerance nothing is captured or
        // handled, so a child under the pointer still receives a plain click.
        if (!_dragging && PointerGestureClassifier.IsClick(_pressedScreenPoint, currentScreenPoint, 5))
        {
            return;
        }

        if (!_dragging)
        {
            e.Pointer.Capture(_gestureSurface);
            _dragging = true;
            _dragStarted();
        }

        // The position is the start position plus the total screen delta since the press, not a
        // per-move step, so rounding never piles up: start (100,200), press (150,230), now
        // (170,225) gives (120,195).
        TeleprompterWindowNative.MoveTo(
            _window,
            _startWindowPosition.X + currentScreenPoint.X - _pressedScreenPoint.X,
            _startWindowPosition.Y + currentScreenPoint.Y - _pressedScreenPoint.Y);
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pointer != e.Pointer || e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        bool wasClick = PointerGestureClassifier.IsClick(
            _pressedScreenPoint,
            ToScreenPoint(e.GetPosition(_window)),
            5);
        // Capture is released only if the drag took it; a click never captured.
        FinishGesture(releaseCapture: _dragging);

        // A click stays unhandled so the control under it reacts; a drag's release is consumed.
        if (!wasClick)
        {
            e.Handled = true;
        }
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // A capture-lost event while the surface still holds capture does not end the drag. When
        // capture really is gone there is nothing to release, hence releaseCapture false.
        if (_pointer != e.Pointer || !_dragging || e.Pointer.Captured == _gestureSurface)
        {
            return;
        }

        FinishGesture(releaseCapture: false);
    }

    private PixelPoint ToScreenPoint(Point windowPoint)
    {
        // Scaling below 1 is treated as 1. Window at (100,50), point (10.4,20), scaling 1.5 gives
        // (116,80).
        double renderScaling = Math.Max(1, _window.RenderScaling);
        return new PixelPoint(
            _window.Position.X + (int)Math.Round(windowPoint.X * renderScaling),
            _window.Position.Y + (int)Math.Round(windowPoint.Y * renderScaling));
    }

    private void FinishGesture(bool releaseCapture)
    {
        // State is cleared before _dragCompleted runs, so the callback sees no active gesture.
        IPointer? pointer = _pointer;
        bool wasDragging = _dragging;
        _pointer = null;
        _dragging = false;

        if (releaseCapture && pointer is not null)
        {
            pointer.Capture(null);
        }

        if (wasDragging)
        {
            _dragCompleted();
        }
    }
}
