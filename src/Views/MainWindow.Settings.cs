/*
 * Opens the settings dialog from the main window and reconciles the window with whatever the
 * dialog changed. Font, chrome-colour and hotkey events are wired before the dialog is shown, so
 * the main window updates while the dialog is still open. When it closes, a save triggers a full
 * refresh from the saved settings, and a cancel reloads only the visual settings that were already
 * saved plus the hotkeys. The invisibility visual state is refreshed before and after.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Styling;
using ChatWindow.Localization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow
{
    private async Task OpenSettingsAsync()
    {
        LogHelper.Log("[UserAction] Settings opened from main window");
        ClearQuestionInputCapture();
        var topmostWasEnabled = _mouseCursorProtectionEnabled;
        var settingsWindow = new SettingsWindow();
        // The dialog's change events are applied through UiSafe.Do, so the main window updates
        // while the dialog stays open.
        settingsWindow.MainFontFamilyChanged += fontFamily => UiSafe.Do(this, () => ApplyFontFamily(fontFamily));
        settingsWindow.MainChromeColorsChanged += config => UiSafe.Do(this, () => ApplyMainSurfaceOpacity(config));
        settingsWindow.HotkeysChanged += ReloadHotkeys;
        RefreshInvisibilityDisabledVisualState();
        try
        {
            settingsWindow.FitToOwnerScreen(this);
            var result = await ShowSettingsWindowAsync(settingsWindow, topmostWasEnabled);
            ClearQuestionInputCapture();
            // The result is a nullable bool, and only true counts as a save. False and null both
            // take the cancel path below.
            if (result == true)
            {
                LogHelper.Log("[UserAction] Settings dialog closed with save");
                await RefreshFromSavedSettingsAsync();
                return;
            }

            LogHelper.Log("[UserAction] Settings dialog closed without save");
            // Even after a cancel, the dialog may already have saved main visual settings. In that
            // case the local settings are reloaded from the saved config.
            if (settingsWindow.MainVisualSettingsSaved)
                RefreshLocalSettingsFromSavedConfig();
            // Hotkeys are reloaded on every cancel path. The save path returns before this line.
            ReloadHotkeys();
        }
        finally
        {
            // Also runs after the early return on save, so both outcomes restore interactivity and
            // the invisibility visual state.
            RestoreMainWindowInteractivityAfterDialog();
            RefreshInvisibilityDisabledVisualState();
        }
    }
}
