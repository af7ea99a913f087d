using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// A short notice at the bottom of the session history window (copied text, copied image, results
/// of delete, import and export); it hides itself after a moment and never takes clicks.
/// </summary>
public sealed class ClipboardToastView : UserControl
{
    private readonly TextBlock _text = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    public ClipboardToastView()
    {
        IsHitTestVisible = false;
        IsVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(24, 0, 24, 40);
        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E61E293B")),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 10),
            MaxWidth = 520,
            Child = _text
        };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            IsVisible = false;
        };
    }

    public void ShowCopied() => Show(TranslationManager.GetUiTranslation("history_copied"));

    public void ShowImageCopied() => Show(TranslationManager.GetUiTranslation("history_image_copied"));

    public void Show(string text)
    {
        UiSafe.Do(this, () =>
        {
            _text.Text = text;
            IsVisible = true;
            // Each notice restarts the timer, so the latest one stays for the full time.
            _hideTimer.Stop();
            _hideTimer.Start();
        });
    }
}
