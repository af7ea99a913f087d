/*
 * Saves and restores the session history window's normal-state position, client size and maximized
 * flag in AppState.Config. Handlers attached in the constructor keep the last valid Normal-state
 * bounds and the last non-minimized state up to date. Save writes these values out. Restore reads
 * them back, checks their ranges and that they overlap a current screen, and otherwise opens the
 * window maximized. The _restoring flag stops capture while Restore changes state, so intermediate
 * sizes are not recorded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Melvalin.Avalonia.Services;

internal sealed class SessionHistoryWindowPlacementStore
{
    private const string SavedKey = "SessionHistoryWindowPlacementSaved";
    private const string LeftKey = "SessionHistoryWindowLeft";
    private const string TopKey = "SessionHistoryWindowTop";
    private const string WidthKey = "SessionHistoryWindowWidth";
    private const string HeightKey = "SessionHistoryWindowHeight";
    private const string MaximizedKey = "SessionHistoryWindowMaximized";
    /// <summary>
    /// Width and height below these minimums or above the maximum are rejected both when captured
    /// and when loaded.
    /// </summary>
    private const double MinimumSavedWidth = 320d;
    private const double MinimumSavedHeight = 240d;
    private const double MaximumSavedDimension = 20000d;

    private readonly Window _window;
    /// <summary>
    /// Starts as Maximized, so a window that has no saved placement is maximized.
    /// </summary>
    private WindowState _lastNonMinimizedState = WindowState.Maximized;
    /// <summary>
    /// These hold the last bounds seen in Normal state. Bounds taken while maximized would record
    /// the screen size instead.
    /// </summary>
    private PixelPoint _normalPosition;
    private Size _normalClientSize;
    /// <summary>
    /// Save writes nothing until valid normal bounds have been captured at least once.
    /// </summary>
    private bool _hasNormalBounds;
    private bool _restoring;

    public SessionHistoryWindowPlacementStore(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));

        // Every move or resize tries a capture, and CaptureNormalBounds ignores the event unless
        // the window is in Normal state.
        _window.PositionChanged += delegate
        {
            CaptureNormalBounds();
        };

        _window.SizeChanged += delegate
        {
            CaptureNormalBounds();
        };

        // State changes that Restore causes are ignored, so they do not overwrite the loaded
        // state.
        _window.PropertyChanged += delegate(object? _, AvaloniaPropertyChangedEventArgs change)
        {
            if (!_restoring && change.Property == Window.WindowStateProperty)
                WindowStateChanged();
        };
    }

    public void Restore()
    {
        _restoring = true;
        try
        {
            // Missing, out-of-range or off-screen data falls back to a maximized window.
            if (!TryLoad(out WindowPlacement placement) || !IsVisibleOnCurrentScreens(placement))
            {
                _lastNonMinimizedState = WindowState.Maximized;
                _window.WindowState = WindowState.Maximized;
                return;
            }

            _normalPosition = placement.Position;
            _normalClientSize = placement.ClientSize;
            _hasNormalBounds = true;
            _lastNonMinimizedState = placement.Maximized ? WindowState.Maximized : WindowState.Normal;

            // Avalonia applies Position only to a window in Normal state.
            // Place a light normal window first, then apply the saved maximized state.
            _window.WindowState = WindowState.Normal;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Width = placement.ClientSize.Width;
            _window.Height = placement.ClientSize.Height;
            _window.Position = placement.Position;
            // This reapplies Maximized when the saved flag says so, after the normal bounds are in
            // place.
            _window.WindowState = _lastNonMinimizedState;
        }
        finally
        {
            // Resetting in finally keeps capture working even if a setter throws.
            _restoring = false;
        }
    }

    public void Save()
    {
        // Capture first so the current normal bounds are included. Then nothing is written if no
        // valid bounds exist yet.
        CaptureNormalBounds();
        if (!_hasNormalBounds)
            return;

        try
        {
            JsonConfigStore config = AppState.Config;
            config.SetBool(SavedKey, true);
            config.SetDouble(LeftKey, _normalPosition.X);
            config.SetDouble(TopKey, _normalPosition.Y);
            config.SetDouble(WidthKey, _normalClientSize.Width);
            config.SetDouble(HeightKey, _normalClientSize.Height);
            config.SetBool(MaximizedKey, _lastNonMinimizedState == WindowState.Maximized);
            config.Save();
        }
        catch (Exception error)
        {
            // A failed save is logged and not rethrown.
            LogHelper.Log("Session history window placement save failed: " + error.Message, error);
        }
    }

    private void WindowStateChanged()
    {
        switch (_window.WindowState)
        {
            case WindowState.Normal:
                _lastNonMinimizedState = WindowState.Normal;
                // Avalonia may update Position after WindowState, so publish normal bounds on the next UI-thread turn.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(CaptureNormalBounds, global::Avalonia.Threading.DispatcherPriority.Background);
                break;

            case WindowState.Maximized:
                _lastNonMinimizedState = WindowState.Maximized;
                break;

            // Minimizing keeps the previous state, so a save while minimized records whether the
            // window was maximized before.
            case WindowState.Minimized:
                break;
        }
    }

    private void CaptureNormalBounds()
    {
        if (_restoring || _window.WindowState != WindowState.Normal)
            return;

        Size current = _window.ClientSize;
        // Odd sizes are skipped. For example, a width of 200 is below 320, so the earlier bounds
        // are kept.
        if (!IsValidDimension(current.Width, MinimumSavedWidth) || !IsValidDimension(current.Height, MinimumSavedHeight))
            return;

        _normalPosition = _window.Position;
        _normalClientSize = current;
        _hasNormalBounds = true;
        _lastNonMinimizedState = WindowState.Normal;
    }

    private bool TryLoad(out WindowPlacement placement)
    {
        placement = default;
        JsonConfigStore config = AppState.Config;
        if (!config.GetBool(SavedKey, false))
            return false;

        // NaN defaults make a missing key fail the finiteness check below.
        double left = config.GetDouble(LeftKey, double.NaN);
        double top = config.GetDouble(TopKey, double.NaN);
        double width = config.GetDouble(WidthKey, double.NaN);
        double height = config.GetDouble(HeightKey, double.NaN);
        // Left and top must fit in int because PixelPoint uses integer coordinates.
        if (!double.IsFinite(left) || !double.IsFinite(top)
            || left < int.MinValue || left > int.MaxValue
            || top < int.MinValue || top > int.MaxValue
            || !IsValidDimension(width, MinimumSavedWidth)
            || !IsValidDimension(height, MinimumSavedHeight))
        {
            return false;
        }

        // Coordinates are rounded. For example, 100.6 becomes 101.
        placement = new WindowPlacement(
            new PixelPoint((int)Math.Round(left), (int)Math.Round(top)),
            new Size(width, height),
            config.GetBool(MaximizedKey, false));
        return true;
    }

    private bool IsVisibleOnCurrentScreens(WindowPlacement placement)
    {
        // With no screen information, the placement is assumed visible.
        if (_window.Screens.ScreenCount <= 0)
            return true;

        foreach (Screen screen in _window.Screens.All)
        {
            // The client size is scaled to pixels before the overlap test. For example, a width of
            // 800 at scaling 1.5 becomes 1200 pixels. A non-positive scaling counts as 1, and each
            // dimension is at least 1.
            double scaling = screen.Scaling > 0d ? screen.Scaling : 1d;
            PixelRect clientRect = new(
                placement.Position.X,
                placement.Position.Y,
                Math.Max(1, (int)Math.Round(placement.ClientSize.Width * scaling)),
                Math.Max(1, (int)Math.Round(placement.ClientSize.Height * scaling)));

            // Any overlap with one screen's working area is enough to count as visible.
            if (screen.WorkingArea.Intersects(clientRect))
                return true;
        }

        LogHelper.Log("Saved session history window position is outside the current screens. Default placement will be used.");
        return false;
    }

    private static bool IsValidDimension(double value, double minimum)
        => double.IsFinite(value) && value >= minimum && value <= MaximumSavedDimension;

    private readonly record struct WindowPlacement(
        PixelPoint Position,
        Size ClientSize,
        bool Maximized);
}
