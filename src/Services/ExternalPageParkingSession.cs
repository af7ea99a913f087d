/*
 * Parks the anchor window, plus the main window when it is a separate window, far offscreen while
 * an external page is in use. Later it moves them back to the positions captured when the session
 * was created. An optional return-action window offers two actions: going back restores the
 * windows, and closing the program restores them and then asks the application to exit. Start and
 * Restore each act at most once, and main-window position saving stays suspended from Start until
 * the windows are back. Failures while moving windows, closing the return window or ending the
 * scope are logged and swallowed so later steps still run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;
using System;

namespace Melvalin.Avalonia.Services
{
    internal sealed class ExternalPageParkingSession
    {
        /// <summary>
        /// Subtracted from both coordinates, so a window at (120, 80) is parked at (-9880, -9920).
        /// </summary>
        private const int HiddenOffset = 10000;

        private readonly WindowPositionSnapshot _anchorWindow;
        private readonly WindowPositionSnapshot? _mainWindow;
        private readonly ProgramReturnActionWindow? _returnWindow;
        private IDisposable? _mainPositionSaveScope;
        private bool _started;
        private bool _restored;
        private bool _shutdownRequested;

        public event EventHandler? Restored;

        public ExternalPageParkingSession(Window anchorWindow, MainWindow? mainWindow, bool showReturnActions = true)
        {
            _anchorWindow = new WindowPositionSnapshot(anchorWindow);
            // Null when no main window is given or when it is the anchor itself, so the same
            // window is never parked or restored twice.
            _mainWindow = mainWindow != null && !ReferenceEquals(anchorWindow, mainWindow)
                ? new WindowPositionSnapshot(mainWindow)
                : null;

            if (!showReturnActions)
            {
                return;
            }

            _returnWindow = new ProgramReturnActionWindow();
            _returnWindow.ReturnRequested += (_, _) => Restore(activateAnchorWindow: true);
            _returnWindow.CloseProgramRequested += (_, _) => RequestProgramShutdown();
            // Closing the return window some other way still brings the windows back. The flags
            // stop this from running after Restore or a shutdown request, since both set their
            // flag before closing this window themselves.
            _returnWindow.Closed += (_, _) =>
            {
                if (!_restored && !_shutdownRequested)
                {
                    Restore(activateAnchorWindow: true);
                }
            };
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            // The return window is placed against the anchor while the anchor is still on screen,
            // and saving is suspended before either window moves.
            _returnWindow?.PlaceAtBottom(_anchorWindow.Window);
            // ResolveMainWindow covers both cases: the anchor is the main window, or the main
            // window is separate. A null result leaves no scope to dispose.
            _mainPositionSaveScope = ResolveMainWindow()?.SuspendExternalPageWindowPositionSaving();
            MoveOffscreen(_mainWindow);
            MoveOffscreen(_anchorWindow);
            _returnWindow?.Show();
        }

        public void Restore(bool activateAnchorWindow = false)
        {
            if (_restored)
            {
                return;
            }

            // Set before the return window is closed, so its Closed handler sees the session as
            // restored and does not call Restore again.
            _restored = true;
            CloseReturnWindow();
            RestoreWindow(_mainWindow);
            RestoreWindow(_anchorWindow);
            // The save scope ends only after both windows are back at their captured positions.
            DisposeMainPositionSaveScope();
            Restored?.Invoke(this, EventArgs.Empty);
            if (activateAnchorWindow)
            {
                // Activation is posted at background priority so it runs after pending dispatcher
                // work, and only if the anchor is visible by then.
                ActivateAnchorWindowWhenReady();
            }
        }

        private void RequestProgramShutdown()
        {
            if (_shutdownRequested)
            {
                return;
            }

            _shutdownRequested = true;
            // Marking the session restored as well makes any later Restore a no-op, so Restored is
            // never raised on this path.
            _restored = true;
            CloseReturnWindow();
            RestoreWindow(_mainWindow);
            RestoreWindow(_anchorWindow);
            DisposeMainPositionSaveScope();
            ShutdownApplication();
        }

        private void CloseReturnWindow()
        {
            try
            {
                if (_returnWindow?.IsVisible == true)
                {
                    _returnWindow.Close();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"External page return window close failed: {ex.Message}", ex);
            }
        }

        private void DisposeMainPositionSaveScope()
        {
            try
            {
                _mainPositionSaveScope?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log($"External page window position save scope dispose failed: {ex.Message}", ex);
            }
            finally
            {
                _mainPositionSaveScope = null;
            }
        }

        private void ActivateAnchorWindowWhenReady()
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var anchorWindow = _anchorWindow.Window;
                    if (anchorWindow.IsVisible)
                    {
                        NonActivatingWindowHelper.ActivateWindow(anchorWindow);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Log($"External page anchor window activation failed: {ex.Message}", ex);
                }
            }, DispatcherPriority.Background);
        }

        private void ShutdownApplication()
        {
            try
            {
                var mainWindow = ResolveMainWindow();
                if (mainWindow != null)
                {
                    // A main window handles the exit itself. The desktop lifetime is shut down
                    // directly only when no main window is found, and any other lifetime is left
                    // running.
                    mainWindow.RequestApplicationExit();
                    return;
                }

                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"External page close program action failed: {ex.Message}", ex);
            }
        }

        private MainWindow? ResolveMainWindow()
        {
            if (_anchorWindow.Window is MainWindow anchor)
            {
                return anchor;
            }

            return _mainWindow?.Window as MainWindow;
        }

        private static void MoveOffscreen(WindowPositionSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            try
            {
                snapshot.Window.Position = new PixelPoint(
                    snapshot.Position.X - HiddenOffset,
                    snapshot.Position.Y - HiddenOffset);
            }
            catch (Exception ex)
            {
                LogHelper.Log($"External page window parking failed: {ex.Message}", ex);
            }
        }

        private static void RestoreWindow(WindowPositionSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            try
            {
                snapshot.Window.Position = snapshot.Position;
            }
            catch (Exception ex)
            {
                LogHelper.Log($"External page window restore failed: {ex.Message}", ex);
            }
        }

        private sealed class WindowPositionSnapshot
        {
            public WindowPositionSnapshot(Window window)
            {
                Window = window;
                // Captured once at construction, so Restore returns windows to where they were
                // then, not to where they were at Start.
                Position = window.Position;
            }

            public Window Window { get; }
            public PixelPoint Position { get; }
        }
    }
}
