/*
 * Runs a Windows-only mirror of a source window. When enabled, it lazily creates a
 * RenderTargetBitmapMirrorWindow, shows it, and then cloaks the real source window through DWM so
 * that only the mirror is visible. Every pointer, wheel, resize, move and drag callback given to
 * the constructor is forwarded unchanged to that mirror window. _sourceWindowCloaked is the shared
 * state that gates the positioning and z-order calls. The disable, Hide and Dispose paths uncloak
 * the source before hiding or disposing the mirror.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services
{
    internal sealed class CursorPreservationMirrorController : IDisposable
    {
        private readonly Window _sourceWindow;
        private readonly Func<Point, bool> _canStartMirrorDrag;
        private readonly Func<bool> _shouldProcessMouseInput;
        private readonly Func<Point, bool> _handleMappedClick;
        private readonly Func<Point, bool> _handleMappedReleasedClick;
        private readonly Func<Point, int, bool> _handleMappedWheel;
        private readonly Action<Point> _handleMappedPointerMove;
        private readonly Action _handleMappedPointerLeave;
        private readonly Func<Point, MouseCursorProtection.NativeAuxiliaryResizeEdge> _getMappedResizeEdge;
        private readonly Action<int, int> _handlePositionChanged;
        private readonly Action<int, int, int, int> _handleResized;
        private readonly Action _handleDragCompleted;
        private readonly Action _ensureOverlayAboveMirror;
        private RenderTargetBitmapMirrorWindow? _mirrorWindow;
        private bool _enabled;
        private bool _sourceWindowCloaked;
        private bool _disposed;

        public CursorPreservationMirrorController(
            Window sourceWindow,
            Func<Point, bool> canStartMirrorDrag,
            Func<bool> shouldProcessMouseInput,
            Func<Point, bool> handleMappedClick,
            Func<Point, bool> handleMappedReleasedClick,
            Func<Point, int, bool> handleMappedWheel,
            Action<Point> handleMappedPointerMove,
            Action handleMappedPointerLeave,
            Func<Point, MouseCursorProtection.NativeAuxiliaryResizeEdge> getMappedResizeEdge,
            Action<int, int> handlePositionChanged,
            Action<int, int, int, int> handleResized,
            Action handleDragCompleted,
            Action ensureOverlayAboveMirror)
        {
            // Every callback is required, so a null argument throws ArgumentNullException here
            // instead of failing later inside the mirror window.
            _sourceWindow = sourceWindow ?? throw new ArgumentNullException(nameof(sourceWindow));
            _canStartMirrorDrag = canStartMirrorDrag ?? throw new ArgumentNullException(nameof(canStartMirrorDrag));
            _shouldProcessMouseInput = shouldProcessMouseInput ?? throw new ArgumentNullException(nameof(shouldProcessMouseInput));
            _handleMappedClick = handleMappedClick ?? throw new ArgumentNullException(nameof(handleMappedClick));
            _handleMappedReleasedClick = handleMappedReleasedClick ?? throw new ArgumentNullException(nameof(handleMappedReleasedClick));
            _handleMappedWheel = handleMappedWheel ?? throw new ArgumentNullException(nameof(handleMappedWheel));
            _handleMappedPointerMove = handleMappedPointerMove ?? throw new ArgumentNullException(nameof(handleMappedPointerMove));
            _handleMappedPointerLeave = handleMappedPointerLeave ?? throw new ArgumentNullException(nameof(handleMappedPointerLeave));
            _getMappedResizeEdge = getMappedResizeEdge ?? throw new ArgumentNullException(nameof(getMappedResizeEdge));
            _handlePositionChanged = handlePositionChanged ?? throw new ArgumentNullException(nameof(handlePositionChanged));
            _handleResized = handleResized ?? throw new ArgumentNullException(nameof(handleResized));
            _handleDragCompleted = handleDragCompleted ?? throw new ArgumentNullException(nameof(handleDragCompleted));
            _ensureOverlayAboveMirror = ensureOverlayAboveMirror ?? throw new ArgumentNullException(nameof(ensureOverlayAboveMirror));
        }

        public bool IsSourceWindowCloaked => _sourceWindowCloaked;

        public void SetEnabled(bool enabled)
        {
            // On non-Windows platforms the call does nothing; it does not even record the enabled
            // flag.
            if (_disposed || !OperatingSystem.IsWindows()) return;
            _enabled = enabled;

            if (enabled)
            {
                ShowOrUpdate(alignWithSourceWindow: true);
            }
            else
            {
                RestoreSourceWindow();
                _mirrorWindow?.Hide();
            }
        }

        public void ShowOrUpdate(bool alignWithSourceWindow)
        {
            // Nothing happens while the mirror is disabled or the source window is hidden, so a
            // hidden source is never cloaked.
            if (_disposed || !_enabled || !_sourceWindow.IsVisible || !OperatingSystem.IsWindows())
            {
                return;
            }

            EnsureMirrorWindow();
            // The mirror is shown first. Cloaking is attempted until it succeeds, and after that,
            // later calls only refresh the mirror and its z-order.
            _mirrorWindow!.ShowOrUpdate(alignWithSourceWindow);
            if (!_sourceWindowCloaked)
            {
                _sourceWindowCloaked = DwmWindowCloak.TrySet(_sourceWindow, true);
                // If cloaking fails, the mirror is hidden again and the method returns before the
                // z-order steps, which leaves the uncloaked source as the visible window. The next
                // ShowOrUpdate tries again.
                if (!_sourceWindowCloaked)
                {
                    _mirrorWindow.Hide();
                    LogHelper.Log("Cursor preservation mirror was hidden because its source window could not be cloaked.");
                    return;
                }
            }
            // The overlay callback runs after the mirror is raised, so the overlay is placed
            // relative to the mirror's new z-order.
            _mirrorWindow.EnsureAboveProgramWindows();
            _ensureOverlayAboveMirror();
        }

        public void Hide()
        {
            if (_disposed) return;
            RestoreSourceWindow();
            _mirrorWindow?.Hide();
        }

        public void EnsureAboveProgramWindows()
        {
            // Z-order is kept up only while the source is cloaked, that is, while the mirror
            // stands in for the source.
            if (!_sourceWindowCloaked) return;
            _mirrorWindow?.EnsureAboveProgramWindows();
            _ensureOverlayAboveMirror();
        }

        public void MoveVisibleMirrorTo(int left, int top)
        {
            if (_disposed || !_sourceWindowCloaked) return;
            _mirrorWindow?.MoveTo(left, top);
        }

        public bool EnsureCaptureProtection()
        {
            // Returns true when no mirror is visible, since there is nothing to protect; otherwise
            // it returns the mirror window's result. Removal below follows the same rule.
            return _mirrorWindow?.Visible != true || _mirrorWindow.EnsureCaptureProtection();
        }

        public bool TryRemoveCaptureProtection()
        {
            return _mirrorWindow?.Visible != true || _mirrorWindow.TryRemoveCaptureProtection();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Uncloaking is tried before _disposed is set and the mirror is released, so the
            // source gets its chance to become visible again.
            RestoreSourceWindow();
            _disposed = true;
            _mirrorWindow?.Dispose();
            _mirrorWindow = null;
        }

        private void EnsureMirrorWindow()
        {
            // Created once, on the first show, and reused until Dispose.
            if (_mirrorWindow is not null) return;
            // Scaling below 1 is treated as 1. Minimum sizes are converted to physical pixels, so
            // MinWidth 400 at scaling 1.5 becomes 600, and they never fall below 1.
            var scale = Math.Max(1, _sourceWindow.RenderScaling);
            _mirrorWindow = new RenderTargetBitmapMirrorWindow(
                _sourceWindow,
                _canStartMirrorDrag,
                _shouldProcessMouseInput,
                () => 1,
                _handlePositionChanged,
                () => true,
                null,
                _handleMappedClick,
                _handleMappedWheel,
                _handleMappedPointerMove,
                _handleMappedPointerLeave,
                _getMappedResizeEdge,
                _handleResized,
                _handleDragCompleted,
                Math.Max(1, (int)Math.Round(_sourceWindow.MinWidth * scale)),
                Math.Max(1, (int)Math.Round(_sourceWindow.MinHeight * scale)),
                inputTransparent: false,
                handleMappedReleasedClick: _handleMappedReleasedClick,
                topMostOrder: 5);
        }

        private void RestoreSourceWindow()
        {
            // Only a successful DWM uncloak clears the flag, so a failed attempt is retried on the
            // next Hide or disable call. A hidden source just has its flag cleared, with no DWM
            // call.
            if (!_sourceWindowCloaked) return;
            if (!_sourceWindow.IsVisible)
            {
                _sourceWindowCloaked = false;
                return;
            }

            if (DwmWindowCloak.TrySet(_sourceWindow, false))
            {
                _sourceWindowCloaked = false;
            }
        }
    }
}
