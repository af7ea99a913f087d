using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Melvalin.Avalonia.Chat;

internal static class ChatMessageChrome
{
    /// <summary>
    /// Does nothing unless the Velbedex theme is enabled. Left-side messages get no left margin,
    /// and the others are indented by 32.
    /// </summary>
    public static void ApplyMessage(Border border, bool left)
    {
        if (!Services.VelbedexThemeService.IsEnabled)
            return;

        border.CornerRadius = new CornerRadius(6);
        border.Padding = new Thickness(8, 6);
        border.Margin = new Thickness(left ? 0 : 32, 4, 4, 4);
    }

    /// <summary>
    /// Like ApplyMessage, this is a no-op when the theme is off.
    /// </summary>
    public static void ApplyNotice(Border border)
    {
        if (!Services.VelbedexThemeService.IsEnabled)
            return;

        border.CornerRadius = new CornerRadius(4);
        border.Padding = new Thickness(8, 5);
        border.Margin = new Thickness(0, 4);
        border.HorizontalAlignment = HorizontalAlignment.Stretch;
        border.MinWidth = 0;
    }
}
