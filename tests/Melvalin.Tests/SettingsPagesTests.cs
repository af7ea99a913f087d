/*
 * Drives the Settings window the way a user does, then checks what reaches the saved config, the
 * server and the open main window. OpenAsync writes a preset into the config store, reloads the
 * runtime config, shows a main window and opens Settings from its button. Page switches pages by
 * their navigation tag, and Field finds a control through the label text in its row. Most tests
 * start a local backend and sign up a user, and wrap their work in the restore callback from
 * KeepConfig. OK must write the pending values, while Cancel must drop them but keep what the
 * pages save at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class SettingsPagesTests
{
    /// <summary>
    /// Keeps only the signed-up user's id. Some tests use it to set or read the user's linked
    /// nickname on the server.
    /// </summary>
    private static async Task<string> SignUpAsync(string email) => (await Backend.SignUpAsync(email)).UserId!;

    /// <summary>Opens Settings with the main window's settings button, as the user does.</summary>
    private static Task<SettingsWindow> OpenSettingsAsync(MainWindow main)
    {
        Click(main.FindControl<Button>("SettingsButton")!);
        // Settings opens as a dialog owned by the main window, and the helper waits for it to
        // appear.
        return DialogOfAsync<SettingsWindow>(main);
    }

    /// <summary>Clicks OK and waits for the window to close with its result (the settings are written before).</summary>
    private static async Task OkAsync(SettingsWindow settings)
    {
        Click(settings.FindControl<Button>("OkButton")!);
        // Result stays null while the window is open. The tests expect true after OK and false
        // after Cancel.
        await UntilAsync(() => settings.Result is not null);
    }

    private static Control Page(SettingsWindow settings, string tag)
    {
        Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => Equals(button.Tag, tag)));
        // Running the pending dispatcher jobs lets the click build the page, so the content host
        // already holds the clicked page when it is read.
        Dispatcher.UIThread.RunJobs();
        return (Control)settings.FindControl<ContentControl>("ContentHost")!.Content!;
    }

    /// <summary>The control of type T in the row that the label names.</summary>
    private static T Field<T>(Control page, string label) where T : Control
    {
        // A label and its control share a logical parent. The first control of type T under the
        // parent of a matching label is returned, so in a row with two such controls the earlier
        // one wins. First throws when no label matches.
        return page.GetLogicalDescendants().OfType<TextBlock>().Where(block => block.Text == label)
            .SelectMany(block => ((ILogical)block).GetLogicalParent()!.GetLogicalDescendants().OfType<T>()).First();
    }

    /// <summary>
    /// Check boxes are matched on their Content. Single fails when no box, or more than one,
    /// carries that text.
    /// </summary>
    private static CheckBox Check(Control page, string text) =>
        page.GetLogicalDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, text));

    /// <summary>
    /// Items are compared by ToString, so this works both for plain strings and for items whose
    /// ToString gives the shown text.
    /// </summary>
    private static void Pick(ComboBox combo, string shown) =>
        combo.SelectedItem = combo.Items.Cast<object>().Single(item => item.ToString() == shown);

    /// <summary>
    /// Ui translates a Russian source text into the current UI language, while Tr below looks up a
    /// translation key.
    /// </summary>
    private static string Ui(string russian) => TranslationManager.TranslateUiText(russian);

    private static string Tr(string key) => TranslationManager.GetUiTranslation(key);

    /// <summary>A main window over the given settings, with Settings opened from it.</summary>
    private static async Task<(MainWindow Main, SettingsWindow Settings)> OpenAsync(params (string Key, object Value)[] preset)
    {
        var config = JsonConfigStore.Load();
        // Preset values are written by their runtime type: bool, then int, then string. Any other
        // type throws at the string cast.
        foreach (var (key, value) in preset)
        {
            if (value is bool flag) config.SetBool(key, flag);
            else if (value is int number) config.SetInt(key, number);
            else config.SetString(key, (string)value);
        }
        config.Save();
        // The saved store becomes AppState.Config, and the runtime config is rebuilt from it
        // before the main window is created, so the window starts from the preset.
        AppState.Config = config;
        AppState.ReloadRuntimeConfig(true);
        var main = new MainWindow();
        main.Show();
        return (main, await OpenSettingsAsync(main));
    }

    /// <summary>
    /// The starting values that the OK and Cancel tests compare against: Light theme, Russian UI,
    /// font size 16, teleprompter on at speed 70, shot monitor index 1, and the named AI and speech
    /// models.
    /// </summary>
    private static readonly (string Key, object Value)[] Before =
    [
        ("Theme", "Light"), ("Language", "ru"), ("FontSize", 16), ("TelePrompterEnabled", true), ("TelePrompterScrollSpeed", 70),
        ("ShotMonitorIndex", 1), ("AiModel", "GPT_4_1"), ("SttModel", "MULTI_LANG_STREAM")
    ];

    /// <summary>Changes a value on each of several pages, as a user does.</summary>
    private static async Task ChangePagesAsync(SettingsWindow settings, string folder)
    {
        // The teleprompter page writes its sliders at once (the code says so), so it goes first.
        Field<Slider>(Page(settings, "Teleprompter"), Tr("teleprompter_speed")).Value = 120;

        // Dark theme, font size 20 and opacity 0.8 are set here, and the OK test reads them back.
        var appearance = Page(settings, "Appearance");
        Pick(Field<ComboBox>(appearance, Ui("Тема")), Tr("theme_dark"));
        Field<Slider>(appearance, Ui("Размер шрифта чата:")).Value = 20;
        Field<Slider>(appearance, Ui("Прозрачность окна:")).Value = 0.8;

        // Switching the UI to English also lets the OK test check that a template translating into
        // the old language follows it.
        Pick(Field<ComboBox>(Page(settings, "General"), Tr("settings_language")), "en");

        var models = Page(settings, "AiModels");
        var model = Field<ComboBox>(models, Ui("Модель:"));
        // The model list fills in after the page opens. Picking before O3_MINI arrives would make
        // the Single inside Pick throw.
        await UntilAsync(() => model.Items.Cast<object>().Any(item => item.ToString() == "O3_MINI"));
        Pick(model, "O3_MINI");
        // The OK test expects the high thinking level to be saved as AiModelEffort high.
        Pick(Field<ComboBox>(models, Ui("Мышление:")), Tr("thinking_high"));

        var stt = Page(settings, "SttModel");
        // With the silence mode and 900 ms typed, OK is expected to save SttModel MULTI_LANG, mode
        // BY_SILENCE and a silence of 900.
        Pick(Field<ComboBox>(stt, Tr("stt_model_label")), Tr("stt_model_multilang"));
        Pick(Field<ComboBox>(stt, Tr("stt_mode_label")), Ui("По тишине"));
        Field<TextBox>(stt, Tr("stt_silence_label")).Text = "900";

        // The hotkey row's label is the generic hotkey text, then ': ', then the name of the
        // action.
        var hotkey = Field<TextBox>(Page(settings, "Hotkeys"), Tr("hotkeys_hotkey") + ": " + Tr("hotkey_toggle_interview_recording"));
        hotkey.Focus();
        // With the box focused, Ctrl+F9 is captured, and the OK test expects it saved as the
        // gesture text Ctrl+F9.
        settings.KeyPress(Key.F9, RawInputModifiers.Control, PhysicalKey.F9, null);

        // The primary monitor is expected to be saved as ShotMonitorIndex 0, replacing the preset
        // value of 1.
        Pick(Field<ComboBox>(Page(settings, "ShotMonitor"), Ui("Монитор:")), Tr("monitor_primary"));

        Field<TextBox>(Page(settings, "InterviewRecording"), Tr("interview_recording_output_folder")).Text = folder;

        // The page loads the linked name (set by the test before) and the new one is linked when the button counts down.
        var nickname = Field<TextBox>(Page(settings, "Telegram"), Tr("telegram_label"));
        // Waiting for the loaded name first stops the page's load from overwriting the new name
        // typed next.
        await UntilAsync(() => nickname.Text == "@before");
        nickname.Text = "@settings_nick";
        // The connect button sits beside the nickname box, under the same logical parent.
        var connect = ((ILogical)nickname).GetLogicalParent()!.GetLogicalChildren().OfType<Button>().Single();
        Click(connect);
        // The change of caption shows the click was taken. The OK test then checks the server for
        // the new name.
        await UntilAsync(() => !Equals(connect.Content, Tr("telegram_connect")));
    }

    /// <summary>
    /// Empty when no ToggleInterviewRecording action is saved, which is what Cancel should leave.
    /// </summary>
    private static string SavedHotkey(JsonConfigStore config) =>
        config.GetHotkeyActions().SingleOrDefault(action => action.Id == "ToggleInterviewRecording")?.Gesture ?? "";

    /// <summary>
    /// Reads only the first recording template's folder, and is empty when there are no templates.
    /// </summary>
    private static string SavedFolder(JsonConfigStore config) =>
        config.GetList<InterviewRecordingTemplateModel>("InterviewRecordingTemplates").FirstOrDefault()?.OutputDirectory ?? "";

    [AvaloniaFact]
    public async Task Ok_WritesTheChangedPagesToConfigAndTheMainWindowAppliesThemeAndFontSize()
    {
        // The callback from KeepConfig runs in the finally block, so the config is put back even
        // when an assertion fails.
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            var userId = await SignUpAsync("settings-ok@test.dev");
            await new TelegramApiClient().SetTelegramAsync(userId, "@before");
            var templates = JsonConfigStore.Load();
            // A template that translates into ru, the old UI language, lets the test see it follow
            // the switch to English.
            templates.SetList("Templates", new[] { new TemplateModel { Name = "Interview", TranslationLanguage = "ru" } });
            templates.Save();
            var (main, settings) = await OpenAsync(Before);
            // Only the path is compared, so the folder is never created.
            var folder = Path.Combine(Path.GetTempPath(), "melvalin-recordings-ok");

            await ChangePagesAsync(settings, folder);
            await OkAsync(settings);

            Assert.True(settings.Result);
            var saved = JsonConfigStore.Load();
            Assert.Equal("Dark", saved.GetString("Theme"));
            Assert.Equal(20, saved.GetInt("FontSize", 0));
            // Opacity is a double, so it is compared to three decimal places.
            Assert.Equal(0.8, saved.GetDouble("WindowOpacity", 0), 3);
            Assert.Equal("en", saved.GetString("Language"));
            // A template translating into the old interface language follows the new one.
            Assert.Equal("en", saved.GetList<TemplateModel>("Templates").Single().TranslationLanguage);
            Assert.Equal("O3_MINI", saved.GetString("AiModel"));
            Assert.Equal("high", saved.GetString("AiModelEffort"));
            Assert.Equal("MULTI_LANG", saved.GetString("SttModel"));
            Assert.Equal("BY_SILENCE", saved.GetString("MULTILANG_MODEL_MODE"));
            Assert.Equal(900, saved.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 0));
            Assert.Equal("Ctrl+F9", SavedHotkey(saved));
            // -1 as the default makes a missing key fail the check instead of passing as 0.
            Assert.Equal(0, saved.GetInt("ShotMonitorIndex", -1));
            Assert.Equal(120, saved.GetInt("TelePrompterScrollSpeed", 0));
            Assert.Equal(folder, SavedFolder(saved));
            // The nickname is linked on the server by the page's connect button.
            Assert.Equal("@settings_nick", (await new TelegramApiClient().GetTelegramAsync(userId)).Telegram);

            // The main window takes the new theme and chat font size as soon as Settings closes.
            await UntilAsync(() => main.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark && main.CurrentChatFontSize == 20
                && main.FindControl<TextBox>("QuestionInputTextBox")!.FontSize == 20);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task Ok_AppliesTheNewLanguageToTheOpenMainWindow()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-ok-language@test.dev");
            var (main, settings) = await OpenAsync(("Language", "ru"));
            Pick(Field<ComboBox>(Page(settings, "General"), Tr("settings_language")), "en");
            Click(settings.FindControl<Button>("OkButton")!);

            // The label reading in English shows that the open main window took the new language
            // without being reopened.
            await UntilAsync(() => main.FindControl<TextBlock>("RequestModeLabel")!.Text == "Answer mode");
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task GeneralAndAudioRows_WriteTheKeysTheProgramReads()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-keys@test.dev");
            var (main, settings) = await OpenAsync();
            // Unticking these rows must turn off SaveSessionHistory and
            // AutomaticAudioDeviceSelectionEnabled in the rebuilt runtime config.
            Check(Page(settings, "General"), Tr("settings_session_history")).IsChecked = false;
            Check(Page(settings, "Audio"), Tr("settings_automatic_audio_device")).IsChecked = false;
            await OkAsync(settings);

            // Rebuilds the runtime config from the file that OK wrote and returns it for the
            // checks.
            var runtime = AppState.ReloadRuntimeConfig(true);
            Assert.False(runtime.SaveSessionHistory);
            Assert.False(runtime.AutomaticAudioDeviceSelectionEnabled);
            // The stealth page (Windows) reads cursor protection under the key the main window reads.
            foreach (var on in new[] { true, false })
            {
                // Both true and false are tried, so a reader that ignored the key and always gave
                // one value would fail.
                var config = JsonConfigStore.Load();
                config.SetBool(nameof(StartupVisualSettings.AutoChangeMouseCursor), on);
                config.Save();
                Assert.Equal(StartupVisualSettings.Load().AutoChangeMouseCursor, JsonConfigStore.Load().GetAutoChangeStealthMouseCursor());
            }
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task WindowTakesFocus_TheMainWindowTakesItAtOnceAndCancelUndoesIt()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-window-focus@test.dev");
            // Starts with WindowTakesFocus off. Ticking it must reach the main window before OK,
            // and Cancel must switch it back.
            var (main, settings) = await OpenAsync(("WindowTakesFocus", false));
            Check(Page(settings, "General"), Tr("settings_window_takes_focus")).IsChecked = true;
            // The main window's flag changes as soon as the box is ticked, with Settings still
            // open.
            await UntilAsync(() => !main.AskedQuestionsShouldPreventActivation);

            Click(settings.FindControl<Button>("CancelButton")!);
            await UntilAsync(() => main.AskedQuestionsShouldPreventActivation);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task PageRows_FollowWhatTheUserSets()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            var userId = await SignUpAsync("settings-rows@test.dev");
            await new TelegramApiClient().SetTelegramAsync(userId, "@kept");
            // Preset: both audio sources, multilang by period, teleprompter off, and the model
            // picker shown on the main form. The rows checked below depend on these values.
            var (main, settings) = await OpenAsync(("AudioSourceType", "SPEAKER_AND_MICROPHONE"), ("SttModel", "MULTI_LANG"),
                ("MULTILANG_MODEL_MODE", "BY_PERIOD"), ("TelePrompterEnabled", false), ("ShowAnswerModelSelectorOnMainForm", true));
            // The input line stays while the main window's model picker needs it, and a message says why.
            var inputLine = Check(Page(settings, "General"), Tr("settings_show_question_input"));
            // The message dialog is closed without a choice, and the box must already be ticked
            // again by then.
            inputLine.IsChecked = false;
            (await DialogOfAsync<MessageDialogWindow>(settings)).Close();
            Assert.True(inputLine.IsChecked);

            // The speaker priority row shows while both sources are recorded.
            var audio = Page(settings, "Audio");
            // Checked while both audio sources are selected.
            var priority = Check(audio, Tr("settings_speaker_priority"));
            Assert.True(priority.IsVisible);
            // With only the speaker selected, the priority row hides.
            Pick(Field<ComboBox>(audio, Tr("settings_audio_source")), "SPEAKER");
            Assert.False(priority.IsVisible);

            // The period box refuses letters as they are typed.
            var period = Field<TextBox>(Page(settings, "SttModel"), Tr("stt_period_label"));
            // The box is emptied first, so the typed keys make up the whole value.
            period.Text = "";
            // Focus is retried until the box accepts it, because typed text goes to the focused
            // control.
            await UntilAsync(() => period.Focus());
            settings.KeyTextInput("5");
            settings.KeyTextInput("x");
            // The letter is rejected as it is typed, not later when the box is left.
            Assert.Equal("5", period.Text);

            // Ticking the teleprompter shows its settings at once.
            var teleprompter = Page(settings, "Teleprompter");
            var show = teleprompter.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, Tr("show_teleprompter")));
            // The teleprompter is preset off, so the button starts hidden. IsEffectivelyVisible is
            // checked because a hidden parent can hide the button while its own IsVisible stays
            // true.
            Assert.False(show.IsEffectivelyVisible);
            var enable = Check(teleprompter, Tr("teleprompter_enable"));
            enable.IsChecked = true;
            Assert.True(show.IsEffectivelyVisible);
            // Unticked again, so the teleprompter stays off for the rest of the test.
            enable.IsChecked = false;

            // Connect with the name box emptied neither unlinks the linked name nor locks the button.
            var nickname = Field<TextBox>(Page(settings, "Telegram"), Tr("telegram_label"));
            await UntilAsync(() => nickname.Text == "@kept");
            nickname.Text = "";
            var connect = ((ILogical)nickname).GetLogicalParent()!.GetLogicalChildren().OfType<Button>().Single();
            Click(connect);
            // The server still holds @kept and the button stays enabled, so an empty name neither
            // unlinks the nickname nor starts the connect step.
            Assert.Equal("@kept", (await new TelegramApiClient().GetTelegramAsync(userId)).Telegram);
            Assert.True(connect.IsEnabled);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task SttSilence_TakesAValueTypedDigitByDigitAndRaisesOneBelow500WhenTheBoxIsLeft()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-stt-silence@test.dev");
            var (main, settings) = await OpenAsync(("SttModel", "MULTI_LANG"), ("MULTILANG_MODEL_MODE", "BY_SILENCE"));
            var stt = Page(settings, "SttModel");
            var silence = Field<TextBox>(stt, Tr("stt_silence_label"));
            silence.Text = "";
            await UntilAsync(() => silence.Focus());
            // Typing 3 and then moving focus to the mode picker leaves the box. A value below 500
            // is raised then, so 3 becomes 500.
            settings.KeyTextInput("3");
            Field<ComboBox>(stt, Tr("stt_mode_label")).Focus();
            await UntilAsync(() => silence.Text == "500");

            silence.Text = "";
            await UntilAsync(() => silence.Focus());
            // Typed digit by digit, the box goes 8, 80, 800 and keeps each step, so the 500 floor
            // is applied only on leaving the box, not on each key.
            settings.KeyTextInput("8");
            settings.KeyTextInput("0");
            settings.KeyTextInput("0");
            Assert.Equal("800", silence.Text);
            // OK saves the typed 800 as MULTILANG_MODEL_SILENCE_MSEC.
            await OkAsync(settings);
            Assert.Equal(800, JsonConfigStore.Load().GetInt("MULTILANG_MODEL_SILENCE_MSEC", 0));
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task AiModelHotkeysDialog_AHotkeyItAddsSurvivesTheWindowsOk()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-model-hotkey@test.dev");
            var (main, settings) = await OpenAsync(Before);
            var hotkeys = Page(settings, "Hotkeys");
            // A page row has read the hotkey list before the dialog opens.
            Click(hotkeys.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == Ui("Горячие клавиши для ИИ моделей")));
            // The dialog shows once the models are loaded.
            await UntilAsync(() => settings.OwnedWindows.Any(window => window.IsVisible && window.Title == Ui("Горячие клавиши для ИИ моделей")));
            // The dialog is the one visible window that Settings owns.
            var dialog = settings.OwnedWindows.Single(window => window.IsVisible);
            var model = dialog.GetLogicalDescendants().OfType<ComboBox>().First();
            // The first model is chosen, then its gesture box is focused, and Ctrl+F8 is captured
            // before Add.
            model.SelectedIndex = 0;
            await UntilAsync(() => dialog.GetLogicalDescendants().OfType<TextBox>().First().Focus());
            dialog.KeyPress(Key.F8, RawInputModifiers.Control, PhysicalKey.F8, null);
            Click(dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == Ui("Добавить")));
            Click(dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == Ui("Закрыть")));

            // The hotkey added in the dialog must still be there after the dialog is closed and
            // Settings' OK writes the config.
            await OkAsync(settings);
            Assert.Contains(JsonConfigStore.Load().GetHotkeyActions(), action => action.Gesture == "Ctrl+F8");
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task AiModelHotkeysDialog_ListsTheSavedHotkeysWhenItOpens()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-model-hotkeys-saved@test.dev");
            var config = JsonConfigStore.Load();
            // Two model hotkeys, saved under the action ids that AiModelHotkeyActions builds from
            // model names, for the dialog to list when it opens.
            config.SetHotkeyActions([
                new HotkeyActionConfig { Id = AiModelHotkeyActions.CreateActionId("GPT_4_1"), Category = AiModelHotkeyActions.Category, Gesture = "Ctrl+F6" },
                new HotkeyActionConfig { Id = AiModelHotkeyActions.CreateActionId("O3_MINI"), Category = AiModelHotkeyActions.Category, Gesture = "Ctrl+F7" }]);
            config.Save();
            var (main, settings) = await OpenAsync();
            Click(Page(settings, "Hotkeys").GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == Ui("Горячие клавиши для ИИ моделей")));
            await UntilAsync(() => settings.OwnedWindows.Any(window => window.IsVisible));

            var shown = settings.OwnedWindows.Single(window => window.IsVisible).GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text).ToList();
            Assert.Contains("Ctrl+F6", shown);
            Assert.Contains("Ctrl+F7", shown);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task RecordingTemplates_TheDeleteGlyphButtonTakesAMouseClick()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-recording-delete@test.dev");
            var config = JsonConfigStore.Load();
            // Two templates, so deleting one leaves a count of 1 that can be checked.
            config.SetList("InterviewRecordingTemplates", new[] { InterviewRecordingTemplateModel.CreateDefault("First"), InterviewRecordingTemplateModel.CreateDefault("Second") });
            config.Save();
            var (main, settings) = await OpenAsync();
            // The delete button's content is a TextBlock holding the glyph. The template combo
            // sits beside it under the same parent.
            var delete = Page(settings, "InterviewRecording").GetLogicalDescendants().OfType<Button>().Single(button => (button.Content as TextBlock)?.Text == "🗑");
            var templates = ((ILogical)delete).GetLogicalParent()!.GetLogicalChildren().OfType<ComboBox>().Single();
            Assert.Equal(2, templates.ItemCount);

            // A press and release on the glyph, as the mouse gives them, deletes the selected template.
            var point = delete.TranslatePoint(new Point(9, 9), settings)!.Value;
            // The point 9,9 inside the button is translated into window coordinates, because the
            // headless mouse events are given on the window.
            settings.MouseDown(point, MouseButton.Left);
            settings.MouseUp(point, MouseButton.Left);
            // One press-and-release pair removes the selected template, taking the count from 2 to
            // 1.
            Assert.Equal(1, templates.ItemCount);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task TeleprompterPreview_HidesOnAnOutsideClickOnceSettingsCloseAndKeepsItsSizeWhenAnswersShowItAgain()
    {
        var restore = TestUi.KeepConfig();
        Window? preview = null;
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-teleprompter@test.dev");
            var (main, settings) = await OpenAsync();
            var teleprompter = Page(settings, "Teleprompter");
            var enable = Check(teleprompter, Tr("teleprompter_enable"));
            enable.IsChecked = true;
            Click(teleprompter.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, Tr("show_teleprompter"))));
            // The preview window is read by reflection from the private static _window field of
            // TeleprompterManager.
            var window = typeof(TeleprompterManager).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            await UntilAsync(() => (preview = window.GetValue(null) as Window) is { IsVisible: true });
            // The box is unticked and Cancel pressed, while the preview stays on screen after
            // Settings closes.
            enable.IsChecked = false;
            Click(settings.FindControl<Button>("CancelButton")!);
            await UntilAsync(() => settings.Result is not null);

            // At the end of the text the preview no longer starts again from the top.
            var scroll = preview!.GetVisualDescendants().OfType<ScrollViewer>().Single();
            // An offset of 1 stands for a scrolled position. Calling the private ReachedEnd
            // callback must keep it there instead of jumping back to 0.
            scroll.Offset = new Vector(0, 1);
            var reachedEnd = preview.GetType().GetField("ReachedEnd", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            ((Action)reachedEnd.GetValue(preview)!)();
            Assert.Equal(1, scroll.Offset.Y);

            // A click outside the preview: the platform reports that it lost the focus.
            var deactivated = typeof(global::Avalonia.Platform.IWindowBaseImpl).GetProperty("Deactivated", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!;
            ((Action)deactivated.GetValue(preview.PlatformImpl)!)();
            // Invoking the platform's Deactivated callback, read by reflection from
            // IWindowBaseImpl, simulates the loss of focus; the preview must then hide.
            await UntilAsync(() => !preview.IsVisible);

            // Answers show it again; as X11 does, the platform reports it 18 px smaller each time (its drawn border).
            TeleprompterManager.Disabled = false;
            // Disabled is cleared just before this so UpdateText can show the preview, and the
            // finally block sets it back to true. The size taken here must be the same after three
            // shows.
            var size = preview.ClientSize;
            for (var shows = 0; shows < 3; shows++)
            {
                // The headless platform reports the hidden window's focus loss in a job of its own.
                Dispatcher.UIThread.RunJobs();
                TeleprompterManager.UpdateText("Answer", clear: true, start: true, instant: false);
                await UntilAsync(() => preview.IsVisible);
                // On each show the platform reports a size 18 px smaller each way, for example 400
                // by 300 reported as 382 by 282. The window must not take that as its new size.
                ReportPlatformResize(preview, size - new Size(18, 18));
                Dispatcher.UIThread.RunJobs();
                ((Action)deactivated.GetValue(preview.PlatformImpl)!)();
                await UntilAsync(() => !preview.IsVisible);
            }
            // If the window took each report, three shows would leave it 54 px smaller each way (3
            // × 18).
            Assert.Equal(size, preview.ClientSize);
            main.Close();
        }
        finally
        {
            // The teleprompter is disabled again and the preview closed even when an assertion
            // failed.
            TeleprompterManager.Disabled = true;
            preview?.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task EnglishUi_SettingsAndTheAiModelHotkeysDialogShowNoRussianOrKeys()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-english@test.dev");
            var (main, settings) = await OpenAsync(("Language", "en"));
            // Fails on any Cyrillic letter (U+0400 to U+04FF), or on a lowercase key in braces
            // left untranslated, in the window title or its text.
            static void AssertTranslated(Window window) =>
                Assert.DoesNotMatch(@"[\u0400-\u04FF]|\{[a-z_]+\}", window.Title + " " + TextOf(window));

            Page(settings, "Balance");
            // The page's texts are checked once the balance has loaded.
            await UntilAsync(() => !TextOf(settings).Contains(Ui("Загрузка баланса...")));
            // Checked only after the loading text is gone, so the page is tested with the balance
            // in place rather than its loading message.
            AssertTranslated(settings);
            Click(Page(settings, "Hotkeys").GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, Tr("ui_ai_model_hotkeys"))));
            await UntilAsync(() => settings.OwnedWindows.Any(window => window.IsVisible));
            var dialog = settings.OwnedWindows.Single(window => window.IsVisible);
            AssertTranslated(dialog);

            // The rows and the status that Add and Remove rebuild are in English too.
            dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 0;
            await UntilAsync(() => dialog.GetLogicalDescendants().OfType<TextBox>().First().Focus());
            dialog.KeyPress(Key.F8, RawInputModifiers.Control, PhysicalKey.F8, null);
            Click(dialog.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, Ui("Добавить"))));
            // A hotkey row's remove button shows a Path shape as its content, which tells whether
            // any row exists.
            bool HasRow() => dialog.GetLogicalDescendants().OfType<Button>().Any(button => button.Content is global::Avalonia.Controls.Shapes.Path);
            await UntilAsync(HasRow);
            AssertTranslated(dialog);
            Click(dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.Content is global::Avalonia.Controls.Shapes.Path));
            await UntilAsync(() => !HasRow());
            AssertTranslated(dialog);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task Cancel_LosesTheChangedPagesButKeepsWhatThePagesSaveAtOnce()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await new TelegramApiClient().SetTelegramAsync(await SignUpAsync("settings-cancel@test.dev"), "@before");
            var (main, settings) = await OpenAsync(Before);

            await ChangePagesAsync(settings, Path.Combine(Path.GetTempPath(), "melvalin-recordings-cancel"));
            Click(settings.FindControl<Button>("CancelButton")!);

            Assert.False(settings.Result);
            var saved = JsonConfigStore.Load();
            Assert.Equal("Light", saved.GetString("Theme"));
            Assert.Equal("ru", saved.GetString("Language"));
            Assert.Equal("GPT_4_1", saved.GetString("AiModel"));
            Assert.Equal("MULTI_LANG_STREAM", saved.GetString("SttModel"));
            // 600 is both the default and the expected value, so the 900 typed before Cancel must
            // not have been saved.
            Assert.Equal(600, saved.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
            // The Ctrl+F9 captured on the hotkeys page must be dropped, so no gesture is saved for
            // the action.
            Assert.Equal("", SavedHotkey(saved));
            Assert.Equal(1, saved.GetInt("ShotMonitorIndex", -1));
            Assert.Equal("", SavedFolder(saved));
            // Font size, window transparency and the teleprompter sliders are saved as they move.
            Assert.Equal(20, saved.GetInt("FontSize", 0));
            Assert.Equal(0.8, saved.GetDouble("WindowOpacity", 0), 3);
            Assert.Equal(120, saved.GetInt("TelePrompterScrollSpeed", 0));

            // The Dark theme that the page applies to the app at once is undone by Cancel, also when no
            // other look setting was saved: the main window's text is the saved Light theme's again.
            settings = await OpenSettingsAsync(main);
            // Settings is opened a second time from the same main window after the first was
            // cancelled.
            Pick(Field<ComboBox>(Page(settings, "Appearance"), Ui("Тема")), Tr("theme_dark"));
            Assert.Equal(global::Avalonia.Styling.ThemeVariant.Dark, main.ActualThemeVariant);
            Click(settings.FindControl<Button>("CancelButton")!);
            await UntilAsync(() => main.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Light);
            // The text colour must be the Light palette's foreground, so the theme's brushes must
            // come back, not only the theme variant.
            Assert.Equal(global::Avalonia.Media.Color.Parse(ApplicationThemeService.GetPalette("Light").Foreground),
                ((global::Avalonia.Media.ISolidColorBrush)main.FindControl<TextBlock>("SessionNameButtonText")!.Foreground!).Color);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task EveryNavigationEntry_OpensItsPageOrItsWindow()
    {
        var restore = TestUi.KeepConfig();
        var opened = new List<Window>();
        // Every window opened during the test is recorded, so an entry that opens a window instead
        // of a page can be told apart.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-nav@test.dev");
            var (main, settings) = await OpenAsync();
            var content = settings.FindControl<ContentControl>("ContentHost")!;
            // Logout and Templates end the Settings session, so they stay out of the loop.
            // Templates is tested last.
            var entries = settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>()
                .Where(button => button.Tag is not ("Logout" or "Templates")).ToList();
            // HashSet.Add returns false for a page already seen, so two entries showing the same
            // page instance fail with the entry's tag as the message.
            var pages = new HashSet<object>();
            foreach (var entry in entries)
            {
                opened.Clear();
                Click(entry);
                // An entry either marks itself selected or opens a window, and the wait ends at
                // whichever comes first.
                await WaitForAsync(() => entry.Classes.Contains("selected") || opened.Count > 0);
                // A page entry (the sessions page too) shows its own page; the others (tutorials, support,
                // personal account) open a window.
                if (entry.Classes.Contains("selected"))
                    Assert.True(pages.Add(content.Content!), (string)entry.Tag!);
                else
                    Assert.True(opened.Count > 0, (string)entry.Tag!);
                foreach (var window in opened.Where(window => window.IsVisible))
                    window.Close();
                // Pending jobs run here so the closed windows are gone before the next entry is
                // clicked.
                Dispatcher.UIThread.RunJobs();
            }

            // The templates entry opens the template editor, and Settings closes after it.
            opened.Clear();
            // Clicked last because it closes Settings.
            Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => Equals(button.Tag, "Templates")));
            await UntilAsync(() => opened.OfType<AssistantTemplatesWindow>().Any());
            opened.OfType<AssistantTemplatesWindow>().Single().Close();
            await UntilAsync(() => !settings.IsVisible);
            // Leaving Settings through the template editor counts as a cancel.
            Assert.False(settings.Result);
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task CustomApiKeyMode_WithAnEmptyKeyIsRefusedWithTheMissingFieldNamed()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-custom-api@test.dev");
            // English UI, with the custom key off and empty, so ticking the mode leaves the
            // required key blank.
            var (main, settings) = await OpenAsync(("Language", "en"), ("UseCustomApiKey", false), ("CustomApiKey", ""));
            var models = Page(settings, "AiModels");
            models.GetLogicalDescendants().OfType<CheckBox>()
                .Single(box => Equals(box.Content, Ui("Использовать собственный API ключ для ответов и шотов"))).IsChecked = true;
            Field<TextBox>(models, Ui("Модель:")).Text = "my-model";
            // Another page is shown before OK, so the refusal has to bring the models page back.
            Page(settings, "General");

            Click(settings.FindControl<Button>("OkButton")!);
            // The prefix is the English one and keeps its space before the field names.
            var refusal = Tr("ui_fill_in") + " " + Tr("api_key").TrimEnd(':');
            // The expected refusal is the translated fill-in prefix, a space, and the API key
            // label without its trailing colon. It appears in UiUserIdTextBox.
            await WaitForAsync(() => settings.FindControl<TextBox>("UiUserIdTextBox")!.Text == refusal);

            // A null result means the window stayed open. It shows the models page again and has
            // saved nothing.
            Assert.Null(settings.Result);
            Assert.Equal(refusal, settings.FindControl<TextBox>("UiUserIdTextBox")!.Text);
            Assert.Same(models, settings.FindControl<ContentControl>("ContentHost")!.Content);
            Assert.False(JsonConfigStore.Load().GetBool("UseCustomApiKey", false));
            main.Close();
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task Logout_ClearsTheSignedInUserAndTheNextStartAsksToSignIn()
    {
        var restore = TestUi.KeepConfig();
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-logout@test.dev");
            var (main, settings) = await OpenAsync();

            Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => Equals(button.Tag, "Logout")));
            // The owner window closes last.
            await WaitForAsync(() => !main.IsVisible);

            // Logout clears both the stored user info and the user id held in AppState.
            Assert.Null(UserInfoStore.LoadUserInfo());
            Assert.Equal("", AppState.UserId);
            Assert.False(settings.Result);
            Assert.False(main.IsVisible);
            // Without a desktop lifetime the owner window closes; the app's start-up gate then
            // finds no user and shows the sign-in window.
            opened.Clear();
            // Started without awaiting, so the sign-in window it opens can be found and closed.
            // Closing it makes the gate return false.
            var signedIn = AuthStartupService.EnsureAuthenticatedAsync();
            await WaitForAsync(() => opened.OfType<LoginWindow>().Any());
            opened.OfType<LoginWindow>().Single().Close();
            Assert.False(await signedIn);
        }
        finally
        {
            restore();
        }
    }

    [AvaloniaFact]
    public async Task StealthAndHotkeyProtectionPages_SaveTheirValuesAndWindowsOnlyActionsStayWindowsOnly()
    {
        var restore = TestUi.KeepConfig();
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync("settings-stealth@test.dev");
            var (main, settings) = await OpenAsync(("RecognizeMode", "MANUAL"), ("AdvisorMode", "ON_BUTTON"));
            // The stealth entry is listed exactly when the tests run on Windows.
            var tags = settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Select(button => (string)button.Tag!).ToList();
            // The stealth page is offered on Windows only.
            Assert.Equal(OperatingSystem.IsWindows(), tags.Contains("Stealth"));

            var protection = Page(settings, "Advisor");
            // Both answer-generation modes are switched to automatic. OK is expected to save them
            // as RecognizeMode and AdvisorMode AUTO.
            Pick(Field<ComboBox>(protection, Ui("Генерация ответов для фраз из динамика:")), Ui("Автоматически"));
            Pick(Field<ComboBox>(protection, Ui("Генерация ответов для фраз из микрофона:")), Ui("Автоматически"));
            await OkAsync(settings);

            Assert.True(settings.Result);
            var saved = JsonConfigStore.Load();
            Assert.Equal("AUTO", saved.GetString("RecognizeMode"));
            Assert.Equal("AUTO", saved.GetString("AdvisorMode"));
            if (!OperatingSystem.IsWindows())
            {
                // On any other system, the icon and metadata patchers must throw
                // InvalidOperationException with a message that names Windows.
                var executable = Path.Combine(AppContext.BaseDirectory, "melvalin.dll");
                Assert.Contains("Windows", Assert.Throws<InvalidOperationException>(() => WindowsExecutableIconPatcher.Patch(executable, [0, 0, 1, 0])).Message);
                Assert.Contains("Windows", Assert.Throws<InvalidOperationException>(() => WindowsExecutableMetadataPatcher.Patch(executable, "Notes")).Message);
            }
            main.Close();
        }
        finally
        {
            restore();
        }
    }
}
