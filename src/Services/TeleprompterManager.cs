using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The teleprompter: a borderless topmost window that shows the current answer in large text and
/// scrolls it slowly, so the user can read while looking at the camera. Size, position, opacity,
/// font size, speed and the pause before scrolling come from the TelePrompter* settings; the
/// window is moved by dragging its body and resized from its edge.
/// </summary>
internal static class TeleprompterManager
{
    private static TeleprompterWindow? _window;
    private static bool _closeOnOutsideClick = true;
    private static bool _repeat;

    /// <summary>
    /// While disabled, answers do not open the teleprompter.
    /// </summary>
    public static bool Disabled { get; set; } = !AppState.Config.GetBool("TelePrompterEnabled", false);

    /// <summary>
    /// Shows the text. clear replaces the text shown so far; start restarts scrolling from the
    /// top after the initial pause; instant shows it at once even if the window was hidden.
    /// </summary>
    public static void UpdateText(string text, bool clear, bool start, bool instant)
    {
        if (Disabled || string.IsNullOrWhiteSpace(text))
            return;

        Dispatcher.UIThread.Post(() =>
        {
            var window = _window ??= CreateWindow();
            window.SetText(clear ? text : window.Text + text, restart: start || instant);
            if (!window.IsVisible)
                window.Show();
        });
    }

    public static void EnsureAboveProgramWindows()
    {
        if (_window is { IsVisible: true } window)
        {
            window.Topmost = false;
            window.Topmost = true;
        }
    }

    public static void SetCloseOnOutsideClick(bool enabled) => _closeOnOutsideClick = enabled;

    public static void SetRepeatMode(bool enabled) => _repeat = enabled;

    /// <summary>
    /// Writes the window's current bounds to the stored settings.
    /// </summary>
    public static void SaveBounds()
    {
        if (_window is not { } window)
            return;

        var config = JsonConfigStore.Load();
        config.SetInt("TelePrompterWindowWidth", (int)Math.Round(window.Width));
        config.SetInt("TelePrompterWindowHeight", (int)Math.Round(window.Height));
        config.SetDouble("TelePrompterWindowLeft", window.Position.X);
        config.SetDouble("TelePrompterWindowTop", window.Position.Y);
        config.Save();
    }

    public static void UpdateOpacity(double opacity) => _window?.ApplyOpacity(opacity);

    public static void UpdateFontSize(int fontSize) => _window?.ApplyFontSize(fontSize);

    public static void UpdateScrollSpeed(int speed)
    {
        if (_window != null)
            _window.ScrollSpeed = speed;
    }

    private static TeleprompterWindow CreateWindow()
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(false);
        var window = new TeleprompterWindow(config.TelePrompterScrollSpeed, config.TelePrompterInitialPause)
        {
            Width = config.TelePrompterWindowWidth,
            Height = config.TelePrompterWindowHeight
        };
        window.ApplyOpacity(config.TelePrompterWindowOpacity);
        window.ApplyFontSize(config.TelePrompterFontSize);
        if (config.TelePrompterWindowLeft >= 0 && config.TelePrompterWindowTop >= 0)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new PixelPoint((int)config.TelePrompterWindowLeft, (int)config.TelePrompterWindowTop);
        }

        var sizeKeeper = new HiddenWindowSizeKeeper(window);
        window.Deactivated += (_, _) =>
        {
            if (_closeOnOutsideClick)
            {
                sizeKeeper.Hiding();
                window.Hide();
            }
        };
        window.ReachedEnd += () =>
        {
            if (_repeat)
                window.Restart();
        };
        window.Closed += (_, _) => _window = null;
        return window;
    }

    private sealed class TeleprompterWindow : Window
    {
        private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(16) };
        private readonly ScrollViewer _scroll;
        private readonly Border _surface;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        private readonly double _initialPauseSeconds;
        private readonly WindowBodyDragController _dragController;
        private DateTime _scrollStartsAt;

        public TeleprompterWindow(int scrollSpeed, double initialPauseSeconds)
        {
            ScrollSpeed = scrollSpeed;
            _initialPauseSeconds = initialPauseSeconds;
            Topmost = true;
            ShowInTaskbar = false;
            CanResize = true;
            WindowDecorations = WindowDecorations.BorderOnly;
            Background = Brushes.Transparent;
            _scroll = new ScrollViewer { Content = _text, VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden };
            _surface = new Border { Background = Brushes.Black, Child = _scroll };
            Content = _surface;
            _dragController = new WindowBodyDragController(this, _surface, _ => true, () => { }, SaveBounds);
            _timer.Tick += (_, _) => Step();
            Closed += (_, _) =>
            {
                _timer.Stop();
                _dragController.Dispose();
            };
        }

        public event Action? ReachedEnd;

        /// <summary>
        /// Pixels per second.
        /// </summary>
        public int ScrollSpeed { get; set; }

        public string Text => _text.Text ?? string.Empty;

        public void SetText(string text, bool restart)
        {
            _text.Text = text;
            if (restart)
                Restart();
            _timer.Start();
        }

        public void Restart()
        {
            _scroll.Offset = default;
            _scrollStartsAt = DateTime.Now.AddSeconds(_initialPauseSeconds);
        }

        public void ApplyOpacity(double opacity) => _surface.Opacity = Math.Clamp(opacity, 0.1, 1);

        public void ApplyFontSize(int fontSize) => _text.FontSize = Math.Max(8, fontSize);

        private void Step()
        {
            if (DateTime.Now < _scrollStartsAt)
                return;

            var end = Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height);
            if (_scroll.Offset.Y >= end)
            {
                ReachedEnd?.Invoke();
                return;
            }

            var step = ScrollSpeed * _timer.Interval.TotalSeconds;
            _scroll.Offset = new Vector(0, Math.Min(end, _scroll.Offset.Y + step));
        }
    }
}
