using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// A small colour picker: a hue slider and a brightness slider. The colour being chosen is kept in
/// LatestColor (as #RRGGBB) so the opener can preview it while the dialog is open.
/// </summary>
internal sealed class ColorsDialog : ProtectedWindow
{
    private readonly HueColorSlider _hue = new() { Height = 28, Margin = new Thickness(0, 0, 0, 10) };
    private readonly Slider _brightness = new() { Minimum = 0, Maximum = 1, Value = 1 };
    private readonly Border _preview = new() { Height = 32, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 10) };

    public ColorsDialog(JsonConfigStore config)
    {
        LatestColor = null;
        Title = TranslationManager.GetUiTranslation("colors_dialog_title");
        Width = 320;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var palette = ApplicationThemeService.GetPalette(config.GetString("Theme", ApplicationThemeService.LightTheme));
        Background = ApplicationThemeService.CreateBrush(palette.DialogBackground);
        Foreground = ApplicationThemeService.CreateBrush(palette.Foreground);

        var ok = new Button { Content = TranslationManager.GetUiTranslation("ok"), HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(14),
            Children = { _hue, _brightness, _preview, ok }
        };
        _hue.ColorChanged += (_, _) => UpdateColor();
        _brightness.ValueChanged += (_, _) => UpdateColor();
    }

    /// <summary>
    /// The colour last chosen in an open dialog, or null before any choice.
    /// </summary>
    public static string? LatestColor { get; private set; }

    private void UpdateColor()
    {
        var color = _hue.SelectedColor;
        var factor = _brightness.Value;
        var chosen = Color.FromRgb((byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));
        _preview.Background = new SolidColorBrush(chosen);
        LatestColor = $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}";
    }
}
