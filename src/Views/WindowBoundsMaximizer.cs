using Avalonia;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Expands the borderless main window to its screen's working area and back to the bounds it had
/// before. While it moves the window, SuppressBoundsPersistence tells the window not to save the
/// temporary bounds.
/// </summary>
internal sealed class WindowBoundsMaximizer
{
    private readonly MainWindow _owner;
    private PixelPoint _restorePosition;
    private Size _restoreSize;

    public WindowBoundsMaximizer(MainWindow owner)
    {
        _owner = owner;
    }

    public bool IsExpanded { get; private set; }

    public bool SuppressBoundsPersistence { get; private set; }

    public bool TryGetRestoreBounds(out PixelPoint restorePosition, out Size restoreSize)
    {
        restorePosition = _restorePosition;
        restoreSize = _restoreSize;
        return IsExpanded;
    }

    public void Toggle()
    {
        SuppressBoundsPersistence = true;
        try
        {
            if (IsExpanded)
            {
                _owner.Position = _restorePosition;
                _owner.Width = _restoreSize.Width;
                _owner.Height = _restoreSize.Height;
                IsExpanded = false;
                return;
            }

            var screen = _owner.Screens.ScreenFromWindow(_owner) ?? _owner.Screens.Primary;
            if (screen == null)
                return;

            _restorePosition = _owner.Position;
            _restoreSize = _owner.Bounds.Size;
            var area = screen.WorkingArea;
            _owner.Position = area.Position;
            _owner.Width = area.Width / screen.Scaling;
            _owner.Height = area.Height / screen.Scaling;
            IsExpanded = true;
        }
        finally
        {
            // Size and position change events arrive after layout, so the flag is cleared once
            // they have been handled.
            Dispatcher.UIThread.Post(() => SuppressBoundsPersistence = false, DispatcherPriority.Background);
        }
    }
}
