using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Shown again on X11, a window with a drawn border reports its size less that border (18 px each
/// show) once it is mapped; the size it had when hidden is put back after that report.
/// </summary>
internal sealed class HiddenWindowSizeKeeper
{
    private readonly Window _window;
    private Size? _sizeToPutBack;

    public HiddenWindowSizeKeeper(Window window)
    {
        _window = window;
        window.Resized += (_, e) =>
        {
            if (_sizeToPutBack is { } size && e.Reason == WindowResizeReason.Unspecified && e.ClientSize != size)
            {
                _sizeToPutBack = null;
                Dispatcher.UIThread.Post(() => (_window.Width, _window.Height) = (size.Width, size.Height), DispatcherPriority.Background);
            }
        };
    }

    /// <summary>
    /// Called right before the window is hidden.
    /// </summary>
    public void Hiding() => _sizeToPutBack = new Size(_window.Width, _window.Height);
}
