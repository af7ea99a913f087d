/*
 * Loads the saved configuration into AppState.Config, sets up translations, and runs the one-time
 * first-start onboarding. PrepareStartupAsync picks the saved language, or the detected system
 * language if none is saved. On first start it also fills in language-related defaults, then
 * aligns interview defaults with the current language. RunFirstStartAsync reads the config that
 * PrepareStartupAsync loaded. It runs only while the FirstStart flag is set, showing a fixed
 * sequence of dialogs owned by the main window; each dialog writes and saves its own choices.
 * Afterwards it clears the flag, saves, reloads runtime config, and refreshes the window only if
 * some dialog reported a change.
 */
using System.Threading.Tasks;
using ChatWindow.Localization;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Training;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal static class StartupOnboardingService
{
    public static Task PrepareStartupAsync()
    {
        // The config must be loaded first because every later step here reads or writes
        // AppState.Config.
        AppState.Config = JsonConfigStore.Load();
        // The language is initialized here, and initialized again in
        // PrepareFirstStartLanguageDefaults if it was missing or blank on first start.
        TranslationManager.Initialize(AppState.Config.GetString("Language", TranslationManager.DetectSystemLanguage()));
        // This runs before the interview-default sync so that the sync sees the language chosen
        // for a first start, not a blank one.
        PrepareFirstStartLanguageDefaults();
        // The config is saved only when the sync reports that it changed something.
        if (TemplateUtils.SyncForeignInterviewDefaultsToCurrentLanguage(AppState.Config))
            AppState.Config.Save();
        // All the work above is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    public static async Task RunFirstStartAsync(MainWindow mainWindow)
    {
        // A missing FirstStart key counts as false, so onboarding is skipped unless the flag is
        // explicitly true.
        if (!AppState.Config.GetBool("FirstStart", false))
            return;

        // Changes from all dialogs are OR-ed into this flag, so the main window refreshes at most
        // once, after the whole sequence.
        var settingsChanged = false;
        try
        {
            // Each dialog is awaited, so the next one opens only after the previous one closes;
            // the order is warning, appearance, training, chat direction, then AI model.
            await ShowStartupBluetoothWarningAsync(mainWindow);
            await Task.Delay(100);
            var appearanceChanged = await ShowStartupAppearanceChoiceAsync(mainWindow);
            settingsChanged |= appearanceChanged;
            await Task.Delay(100);
            // Training returns no change flag, so it never triggers the final refresh by itself.
            await TrainingManager.RunTrainingAsync(mainWindow);
            // The chat-direction dialog is skipped entirely when direction selection is
            // unavailable.
            if (ChatDisplayDirectionSettings.IsSelectionAvailable)
            {
                var directionChanged = await ShowChatDisplayDirectionChoiceAsync(mainWindow);
                settingsChanged |= directionChanged;
            }
            var modelChanged = await ShowInitialAiModelChoiceAsync(mainWindow);
            settingsChanged |= modelChanged;
        }
        catch (Exception ex)
        {
            // Any exception stops the remaining dialogs and is only logged; the finally block
            // still runs and clears the flag.
            LogHelper.Log($"[Training] {ex}");
        }
        finally
        {
            // The flag is cleared even after a failure or cancelled dialogs, so once this save
            // succeeds the onboarding is not shown on the next start.
            AppState.Config.SetBool("FirstStart", false);
            AppState.Config.Save();
            // Runtime config is reloaded after the save so it reflects the cleared flag and every
            // choice the dialogs stored.
            AppState.ReloadRuntimeConfig(true);
            // Only dialogs that returned true set settingsChanged; for example, cancelling every
            // dialog skips the refresh.
            if (settingsChanged)
                await mainWindow.RefreshFromSavedSettingsAsync();
        }
    }

    /// <summary>
    /// This acts only on first start. Example: with language "en" and a saved SttModel of "ru", the
    /// model becomes MULTI_LANG_STREAM. With no SttModel saved, the default MULTI_LANG_STREAM
    /// leaves nothing to change.
    /// </summary>
    private static void PrepareFirstStartLanguageDefaults()
    {
        if (!AppState.Config.GetBool("FirstStart", false))
            return;

        // A missing saved language, or one that is blank or whitespace, is replaced with the
        // detected system language and persisted.
        var language = AppState.Config.GetString("Language");
        if (string.IsNullOrWhiteSpace(language))
        {
            language = TranslationManager.DetectSystemLanguage();
            AppState.Config.SetString("Language", language);
        }

        if (!string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase))
        {
            var savedRecognizeMode = AppState.Config.GetString("SttModel", SttModel.MULTI_LANG_STREAM.ToString());
            if (string.Equals(savedRecognizeMode, SttModel.RU.ToString(), StringComparison.OrdinalIgnoreCase))
                AppState.Config.SetString("SttModel", SttModel.MULTI_LANG_STREAM.ToString());
        }

        // The config is saved on every first start, even when neither the language nor the model
        // changed.
        AppState.Config.Save();
        // Translations are initialized again because the language may have just been replaced with
        // the detected one.
        TranslationManager.Initialize(language);
    }

    /// <summary>
    /// Returns true only when the dialog closes with true; a false or null result leaves the config
    /// untouched.
    /// </summary>
    private static async Task<bool> ShowChatDisplayDirectionChoiceAsync(MainWindow mainWindow)
    {
        var choiceWindow = new ChatDisplayDirectionChoiceWindow();
        var result = await OwnedDialogHelper.ShowDialogAsync<bool?>(choiceWindow, mainWindow);
        if (result != true)
            return false;

        var selectedDirection = choiceWindow.SelectedDirection;
        AppState.Config.SetString("ChatDisplayDirection", selectedDirection.ToString());
        // The first-start response colours depend on the chosen direction, and they are set before
        // the single save so both values are stored together.
        ChatBackgroundSettings.ApplyFirstStartAiResponseColors(AppState.Config, selectedDirection);
        AppState.Config.Save();
        return true;
    }

    private static async Task<bool> ShowInitialAiModelChoiceAsync(MainWindow mainWindow)
    {
        // This dialog is opt-in through a config flag that defaults to false.
        if (!AppState.Config.GetBool("ShowInitialAiModelChoiceOnFirstStart", false))
            return false;

        var modelChoiceWindow = new InitialAiModelChoiceWindow();
        var result = await OwnedDialogHelper.ShowDialogAsync<bool?>(modelChoiceWindow, mainWindow);
        if (result != true)
            return false;

        // The ChatGptAuto choice sets only AiModel.
        if (modelChoiceWindow.SelectedChoice == InitialAiModelChoiceWindow.InitialAiModelChoice.ChatGptAuto)
            AppState.Config.SetString("AiModel", "CHAT_GPT_AUTO");
        else
        {
            // Any choice other than ChatGptAuto selects this model with effort "none".
            // Effort is left untouched for the ChatGptAuto choice.
            AppState.Config.SetString("AiModel", "GROK_4_1_FAST");
            AppState.Config.SetString("AiModelEffort", "none");
        }

        AppState.Config.Save();
        return true;
    }

    private static async Task ShowStartupBluetoothWarningAsync(MainWindow mainWindow)
    {
        var window = MessageDialogWindow.CreateWarning(
            "startup_bluetooth_warning_title",
            "startup_bluetooth_warning_message");
        // The dialog's result is ignored; the call only waits for the warning to be closed.
        await OwnedDialogHelper.ShowDialogAsync<bool?>(window, mainWindow);
    }

    private static async Task ShowInitialAiModelsNoticeAsync(MainWindow mainWindow)
    {
        if (ClientDomainSettings.CurrentDomain == Domain.VELBEDEX)
            return;

        var noticeWindow = new StartupAiModelsNoticeWindow();
        await OwnedDialogHelper.ShowDialogAsync<bool?>(noticeWindow, mainWindow);
    }

    private static async Task<bool> ShowStartupAppearanceChoiceAsync(MainWindow mainWindow)
    {
        var window = new StartupAppearanceWindow(mainWindow);
        // Converts the nullable dialog result to a plain bool, so a null result (for example a
        // window closed without a choice) counts as no change.
        return await OwnedDialogHelper.ShowDialogAsync<bool?>(window, mainWindow) == true;
    }
}
