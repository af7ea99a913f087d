/*
 * Holds compile-time font sizes and minimum heights for settings options, buttons and combo boxes.
 */
namespace ChatWindow;

public static class UiConstants
{
    public const double SettingsOptionFontSize = 14;
    public const double SettingsButtonFontSize = 14;
    public const double SettingsButtonMinHeight = 28;
    public const double SettingsComboBoxFontSize = 14;
    public const double SettingsComboBoxMinHeight = 24;
}
