using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The settings window's construction (the shell is built in code by BuildLayout), its named
/// controls, the pages that had no builder, and the small helpers the pages share.
/// </summary>
public partial class SettingsWindow
{
    private readonly Dictionary<string, Button> _navButtons = new();
    private readonly Dictionary<string, Control> _namedPageControls = new();
    private Button _knowledgeUploadButton = null!;
    private Button _telegramConnectButton = null!;
    private Button _buyMultilangButton = null!;

    public SettingsWindow()
    {
        _config = JsonConfigStore.Load();
        _initialTheme = _config.GetString("Theme", ApplicationThemeService.LightTheme);
        _initialWindowTakesFocus = _config.GetWindowTakesFocus();
        _initialHideInTaskManager = _config.GetBool("HideInTaskManager", false);
        _paymentApiService = new PaymentApiService();
        _knowledgeApiService = new KnowledgeApiService();
        _telegramApiClient = new TelegramApiClient();
        ApplicationThemeService.ApplyFromConfig(_config);
        BuildLayout();
        TranslationManager.ApplyTranslations(this);
        SettingsLayoutGrid = this.FindControl<Grid>("SettingsLayoutGrid")!;
        NavPanel = this.FindControl<StackPanel>("NavPanel")!;
        SettingsContentGrid = this.FindControl<Grid>("SettingsContentGrid")!;
        SettingsFooterPanel = this.FindControl<StackPanel>("SettingsFooterPanel")!;
        ContentHost = this.FindControl<ContentControl>("ContentHost")!;
        UiUserIdTextBox = this.FindControl<TextBox>("UiUserIdTextBox")!;
        AppVersionTextBlock = this.FindControl<TextBlock>("AppVersionTextBlock")!;
        CancelButton = this.FindControl<Button>("CancelButton")!;
        OkButton = this.FindControl<Button>("OkButton")!;
        this.FindControl<Button>("CloseButton")!.Click += Close_Click;
        CancelButton.Click += Cancel_Click;
        OkButton.Click += Ok_Click;
        UiSafe.Do(this, () => Title = Tr("settings_window_title"));
        PopulateAppVersionTextBlock();
        PopulateUiUserIdTextBox();
        InitializeVelbedexLayout();
        RegisterPanelFactories();
        BuildNavigation();
        ShowPanel("General");
        AudioDeviceSelectionService.AutomaticallySelected += OnAutomaticAudioDeviceSelected;
        Closing += SettingsWindow_Closing;
        Closed += SettingsWindow_Closed;
    }

    private Grid SettingsLayoutGrid { get; }
    private StackPanel NavPanel { get; }
    private Grid SettingsContentGrid { get; }
    private StackPanel SettingsFooterPanel { get; }
    private ContentControl ContentHost { get; }
    private TextBox UiUserIdTextBox { get; }
    private TextBlock AppVersionTextBlock { get; }
    private Button CancelButton { get; }
    private Button OkButton { get; }

    /// <summary>
    /// True after OK saved the settings, false after Cancel or closing.
    /// </summary>
    public bool? Result { get; private set; }

    /// <summary>
    /// Set when a saved change affects the main window's look, so it re-reads its settings.
    /// </summary>
    public bool MainVisualSettingsSaved { get; private set; }

    public event Action<string>? MainFontFamilyChanged;
    internal event Action<JsonConfigStore>? MainChromeColorsChanged;
    internal event Action<ChatBackgroundColorsPayload>? ChatBackgroundColorsChanged;
    internal Action<IReadOnlyList<HotkeyActionConfig>>? HotkeysChanged { get; set; }

    private void CloseWithResult(bool result)
    {
        Result = result;
        Close(result);
    }

    private void CancelAndClose() => CloseWithResult(false);

    internal void FitToOwnerScreen(MainWindow owner) => DialogScreenPlacement.FitToOwnerScreen(this, owner);

    /// <summary>
    /// Sizes from the layout are multiplied by the interface scale setting.
    /// </summary>
    private double Scale(int value) => value * Math.Clamp(_config.GetDouble("UiScale", 1), 0.5, 3);

    /// <summary>
    /// One list for every hotkey row of the window, written to the config on OK.
    /// </summary>
    private List<HotkeyActionConfig> GetHotkeyActions()
    {
        if (!_hotkeysSaveRegistered)
        {
            _hotkeysSaveRegistered = true;
            _hotkeyActions = _config.GetHotkeyActions();
            Register(() => _config.SetHotkeyActions(_hotkeyActions));
        }

        return _hotkeyActions;
    }

    private static bool CheckBoxValue(CheckBox checkBox) => checkBox.IsChecked == true;

    /// <summary>
    /// Names a page control that first-commit code finds by name once its page is built; the
    /// window's name scope, which BuildLayout seals, takes no names after the shell's.
    /// </summary>
    private T Named<T>(string name, T control) where T : Control
    {
        control.Name = name;
        _namedPageControls[name] = control;
        return control;
    }

    /// <summary>
    /// The window's lookups by name (this.FindControl): a page control named by Named, else the shell's.
    /// </summary>
    private T? FindControl<T>(string name) where T : Control =>
        _namedPageControls.TryGetValue(name, out var control) ? control as T : ControlExtensions.FindControl<T>(this, name);

    // A page is translated as it is built, as the windows are.
    private Control? CreatePanel(string tag)
    {
        if (!_panelFactories.TryGetValue(tag, out var factory))
            return null;
        var panel = factory();
        TranslationManager.ApplyTranslations(panel);
        return panel;
    }

    private Control ColorHeader() => SectionTitle(Tr("appearance_colors"), 14);

    private static Control BuildHeaderIconTemplate(Button button, INameScope nameScope) =>
        HeaderIconBorderTemplate.Build(button)!.Result;

    // ----- Pages that had no builder -----

    private Control BuildGeneralPanel()
    {
        StackPanel panel = Section(Tr("nav_general"));
        AddCombo(panel, "Language", Tr("settings_language"), new[] { new Option("ru", "ru"), new Option("en", "en") }, TranslationManager.GetCurrentLanguageTag());
        ConfigureQuestionInputLineCheckBox(AddCheckBox(panel, "ShowQuestionInputLine", Tr("settings_show_question_input"), true));
        panel.Children.Add(BuildWindowTakesFocusRow());
        InitializeWindowTakesFocusSetting();
        AddCheckBox(panel, "SaveSessionHistory", Tr("settings_session_history"), true);
        return panel;
    }

    /// <summary>
    /// The focus check box, its info button and the popup with the info text: the controls
    /// InitializeWindowTakesFocusSetting finds, which applies a change at once (Cancel rolls it back).
    /// </summary>
    private Control BuildWindowTakesFocusRow()
    {
        var info = new TextBlock { MaxWidth = 360, TextWrapping = TextWrapping.Wrap };
        ApplyWindowTakesFocusInfoText(info);
        var infoButton = Named("WindowTakesFocusInfoButton", new Button { Content = "?", Padding = new Thickness(7, 0), Margin = new Thickness(6, 0, 0, 5) });
        var popup = new Popup { PlacementTarget = infoButton, Child = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), Child = info } };
        popup.Child.Bind(Border.BackgroundProperty, this.GetResourceObservable("AppCardBackgroundBrush"));
        popup.Child.Bind(Border.BorderBrushProperty, this.GetResourceObservable("SettingsBorderBrush"));
        var checkBox = new CheckBox { Content = Tr("settings_window_takes_focus"), Margin = new Thickness(0, 0, 0, VelbedexThemeService.IsEnabled ? 3 : 5) };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { Named("WindowTakesFocusCheckBox", checkBox), infoButton, Named("WindowTakesFocusPopup", popup) } };
    }

    /// <summary>
    /// Windows only: hiding the app from captures and Task Manager.
    /// </summary>
    private Control BuildStealthPanel()
    {
        StackPanel panel = Section(Tr("nav_stealth"));
        AddCheckBox(panel, "HideInTaskManager", Tr("settings_hide_in_task_manager"));
        Named("AutoChangeMouseCursorCheckBox", AddCheckBox(panel, "AutoChangeMouseCursor", Tr("settings_mouse_cursor_protection")));
        var fps = Named("MouseCursorProtectionFpsTextBox", new TextBox { Width = 60 });
        panel.Children.Add(Named("MouseCursorProtectionPanel", new StackPanel { Children = { LabeledControl(Tr("settings_mouse_cursor_protection_fps"), fps) } }));
        InitializeMouseCursorProtectionSetting();
        var disableInvisibility = new Button { Content = Tr("settings_disable_invisibility"), Margin = new Thickness(0, 6, 0, 0) };
        disableInvisibility.Click += DisableInvisibilityButton_Click;
        panel.Children.Add(disableInvisibility);
        return panel;
    }

    private Control BuildAudioPanel()
    {
        StackPanel panel = Section(Tr("nav_audio"));
        _audioSourceCombo = BoundStringCombo("AudioSourceType", Enum.GetNames<AudioSourceType>(), nameof(AudioSourceType.SPEAKER_AND_MICROPHONE));
        panel.Children.Add(LabeledControl(Tr("settings_audio_source"), _audioSourceCombo));
        _speakerCombo = BoundAudioDeviceCombo("SpeakerSource", "SpeakerSourceName", NAudio.CoreAudioApi.DataFlow.Render, string.Empty);
        panel.Children.Add(LabeledControl(Tr("settings_speaker"), _speakerCombo));
        _microphoneCombo = BoundAudioDeviceCombo("MicrophoneSource", "MicrophoneSourceName", NAudio.CoreAudioApi.DataFlow.Capture, string.Empty);
        panel.Children.Add(LabeledControl(Tr("settings_microphone"), _microphoneCombo));
        _automaticAudioDeviceSelectionCheckBox = AddCheckBox(panel, AudioDeviceSelectionService.EnabledConfigKey, Tr("settings_automatic_audio_device"), AudioDeviceSelectionService.DefaultEnabled);
        _speakerPriorityCheckBox = AddCheckBox(panel, "SpeakerPriorityWhenBothVoices", Tr("settings_speaker_priority"));
        _audioSourceCombo.SelectionChanged += (_, _) => UpdateSpeakerPriorityVisibility();
        UpdateSpeakerPriorityVisibility();
        return panel;
    }

    private Control BuildHotkeysPanel()
    {
        StackPanel panel = Section(Tr("nav_hotkeys"));
        panel.Children.Add(BuildInterviewRecordingHotkeyRow());
        var aiModelHotkeysButton = new Button { Margin = new Thickness(0, 10, 0, 0) };
        InitializeAiModelHotkeysButton(aiModelHotkeysButton);
        panel.Children.Add(aiModelHotkeysButton);
        return panel;
    }

    private Control BuildHotkeyProtectionPanel()
    {
        StackPanel panel = Section(Tr("nav_advisor"));
        panel.Children.Add(BuildAdvisorSettingsFrame());
        return panel;
    }

    /// <summary>
    /// Speaker priority matters only when both sources are recorded.
    /// </summary>
    private void UpdateSpeakerPriorityVisibility()
    {
        if (_speakerPriorityCheckBox is null || _audioSourceCombo is null)
            return;
        _speakerPriorityCheckBox.IsVisible = string.Equals((_audioSourceCombo.SelectedItem as Option)?.Value, nameof(AudioSourceType.SPEAKER_AND_MICROPHONE), StringComparison.Ordinal);
    }

    private void OnAutomaticAudioDeviceSelected(AudioDeviceSelection selection) =>
        Dispatcher.UIThread.Post(() => _panels.Remove("Audio"));

    // ----- Window focus, stealth and invisibility -----

    private void ApplyMacOsPlatformStateVisibility()
    {
    }

    private void ApplyWindowTakesFocusLive(bool takesFocus)
    {
        _windowTakesFocusChangedLive = true;
        _config.SetBool("WindowTakesFocus", takesFocus);
        (Owner as MainWindow)?.ApplyWindowTakesFocusSetting(takesFocus);
    }

    private void RollbackWindowTakesFocusLiveChangeIfCanceled()
    {
        if (_windowTakesFocusChangedLive && Result != true)
            (Owner as MainWindow)?.ApplyWindowTakesFocusSetting(_initialWindowTakesFocus);
    }

    /// <summary>
    /// The Appearance page applies a picked theme to the whole app at once; without OK the app goes
    /// back to the saved settings' theme and colours, and the main window repaints its surfaces.
    /// </summary>
    private void RollbackThemeLiveChangeIfCanceled()
    {
        if (Result == true || _config.GetString("Theme", _initialTheme) == _initialTheme)
            return;
        JsonConfigStore saved = JsonConfigStore.Load();
        ApplicationThemeService.ApplyFromConfig(saved);
        MainChromeColorsChanged?.Invoke(saved);
    }

    private void DisposeStealthIconPreview()
    {
        _stealthIconPreviewBitmap?.Dispose();
        _stealthIconPreviewBitmap = null;
    }

    private MainWindow ResolveMainWindowForInvisibilityDisable() => Owner as MainWindow ?? null!;

    // ----- Prompts and confirmations -----

    private async Task<bool> ConfirmAsync(string title, string message) =>
        await OwnedDialogHelper.ShowDialogAsync<bool?>(MessageDialogWindow.CreateConfirmationWithText(title, message), this) == true;

    /// <summary>
    /// Asks for one line of text; null when cancelled.
    /// </summary>
    private async Task<string?> PromptTextAsync(string title, string label, string initialValue = "")
    {
        var input = new TextBox { Text = initialValue, Width = 300 };
        var ok = new Button { Content = Tr("ok"), IsDefault = true, Width = 90 };
        var cancel = new Button { Content = Tr("cancel"), IsCancel = true, Width = 90 };
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 },
                    input,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, ok } }
                }
            }
        };
        ok.Click += (_, _) => dialog.Close(input.Text?.Trim());
        cancel.Click += (_, _) => dialog.Close(null);
        TranslationManager.ApplyTranslations(dialog);
        var text = await dialog.ShowDialog<string?>(this);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ----- Support and Telegram -----

    /// <summary>
    /// The support page lets the user write to support from the app (problem report window) or
    /// open the account's support page in the browser.
    /// </summary>
    private async Task OpenAccountSupportAsync()
    {
        var report = new ProblemReportWindow();
        await OwnedDialogHelper.ShowDialogAsync<bool?>(report, this);
    }

    /// <summary>
    /// Links the Telegram nickname typed on the page to the account, or unlinks it.
    /// </summary>
    private async Task ConnectOrDisconnectTelegramAsync()
    {
        // Connect needs a name; only Disconnect (the linked name, locked in the box) unlinks.
        if (string.IsNullOrWhiteSpace(_telegramInputBox?.Text))
            return;
        _telegramConnectButton.IsEnabled = false;
        try
        {
            var (linked, approved) = await _telegramApiClient.GetTelegramAsync(AppState.UserId);
            var typed = _telegramInputBox?.Text?.Trim() ?? string.Empty;
            // The approved nickname (the button reads Disconnect) unlinks; anything else links the typed one.
            var connect = !approved || !string.Equals(linked, typed, StringComparison.OrdinalIgnoreCase);
            await _telegramApiClient.SetTelegramAsync(AppState.UserId, connect ? typed : string.Empty);
            if (connect)
                StartTelegramCooldown();
            _telegramInitialized = false;
            await InitializeTelegramPanelAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Telegram] Link failed: {ex.Message}", ex);
        }
        finally
        {
            UpdateTelegramControls();
        }
    }

    // ----- Knowledge base -----

    private void ApplyKnowledgeSettingsState() => UpdateKnowledgeControls();

    /// <summary>
    /// Files are uploaded as soon as they are picked, so none wait locally.
    /// </summary>
    private static long GetDeferredKnowledgeTotalSizeBytes() => 0;

    private static void RenderDeferredKnowledgeFiles()
    {
    }

    private sealed record KnowledgeFileListItem(Border Container);

    /// <summary>
    /// A row for one uploaded file: name, size and a delete button.
    /// </summary>
    private KnowledgeFileListItem CreateFileListItem(KnowledgeFileInfo file)
    {
        var delete = new Button { Content = Tr("delete"), Margin = new Thickness(8, 0, 0, 0) };
        delete.Click += async (_, _) => await DeleteKnowledgeFileAsync(file.Id);
        var row = new DockPanel();
        DockPanel.SetDock(delete, Dock.Right);
        row.Children.Add(delete);
        row.Children.Add(new TextBlock { Text = $"{file.Filename} ({FormatFileSize(file.DataSizeBytes)})", TextTrimming = TextTrimming.CharacterEllipsis });
        return new KnowledgeFileListItem(new Border { Padding = new Thickness(4), Child = row });
    }

    private string ToKnowledgeStatusText(KnowledgeStatusResponse status) => Tr(status.Status switch
    {
        "IN_PROGRESS" => "knowledge_status_in_progress",
        "FINISHED" => "knowledge_status_finished",
        "ERROR" => "knowledge_status_error",
        _ => "knowledge_status_not_found"
    });

    /// <summary>
    /// "1.5 MB", "12 KB" or "300 B".
    /// </summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        >= 1024 * 1024 => $"{bytes / 1024d / 1024d:0.#} MB",
        >= 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes} B"
    };
}

/// <summary>
/// The chat colours the appearance page changed, for the main window to apply at once.
/// </summary>
internal sealed class ChatBackgroundColorsPayload(JsonConfigStore config)
{
    public JsonConfigStore Config { get; } = config;
}

/// <summary>
/// One of the Windows executable looks (name and icon) the stealth page offers.
/// </summary>
internal sealed record WindowsAppVariant(string Id, string DisplayName, string? IconPath);
