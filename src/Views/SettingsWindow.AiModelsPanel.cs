/*
 * Builds the AI-model section of the settings window as three framed blocks: custom API key
 * settings, the answer model and the shot model. Controls bound to config keys save through
 * callbacks handed to Register, so each saved value is read from its control when saving runs
 * rather than when the panel is built. The model combos are first filled from a cached snapshot
 * and are refilled when LoadAiModelsPanelAsync finishes, with _updatingAiModelsUi raised while
 * their items are replaced. The shot selection either mirrors the answer model or keeps its own
 * saved value, depending on the ShotAiModelMatchesAnswer checkbox. The option builders never
 * return an empty list, so the combos always have at least one item.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using AvaloniaApplication = Avalonia.Application;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    private Control BuildAiModelsPanel()
    {
        // Runs before any combo is built so ModelOptions and BuildShotModelOptions below use
        // cached lists. On a cache miss the model fields keep whatever they already hold.
        InitializeAiModelsFromCache();
        var panel = Section("Модели ИИ");
        var customApiSettings = Vertical();
        _useCustomApiCheckBox = CheckRow("UseCustomApiKey", "Использовать собственный API ключ для ответов и шотов", false, 0, true);
        // Turning the custom key on or off re-evaluates which custom API controls are shown.
        _useCustomApiCheckBox.IsCheckedChanged += (_, _) => UpdateCustomApiVisibility();
        customApiSettings.Children.Add(_useCustomApiCheckBox);

        _customApiFieldsPanel = Vertical();
        _customApiWarningText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Green,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        UiSafe.Do(_customApiWarningText, () => _customApiWarningText.Text =
            $"Собственный API ключ применяется к ответам и шотам. Лимиты и предупреждения {Const.APP_NAME} для шотов не применяются.");
        _customApiFieldsPanel.Children.Add(_customApiWarningText);

        _customApiProviderCombo = BoundCombo(
            "CustomApiProvider",
            new[]
            {
                new Option("OpenAI", "OpenAI"),
                new Option("OpenRouter", "OpenRouter")
            },
            "OpenRouter",
            180);
        _customApiFieldsPanel.Children.Add(LabeledControl("Провайдер:", _customApiProviderCombo, 180));

        _customApiKeyTextBox = new TextBox
        {
            Text = _config.GetString("CustomApiKey", string.Empty),
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The lambda reads the TextBox when the registered save runs, so edits made after the
        // panel is built are the ones stored.
        Register(() => _config.SetString("CustomApiKey", _customApiKeyTextBox.Text));
        _customApiFieldsPanel.Children.Add(LabeledControl("API ключ:", _customApiKeyTextBox, 180));

        _customApiHistorySizeTextBox = new TextBox
        {
            Width = 100,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        UiSafe.Do(_customApiHistorySizeTextBox, () => _customApiHistorySizeTextBox.Text = GetCustomApiHistorySizeText());
        Register(() =>
        {
            // The saved UseCustomApiKey value is checked here, not the checkbox, and the size is
            // stored only if it also parses. Otherwise the existing CustomApiHistorySize stays
            // unchanged.
            if (_config.GetBool("UseCustomApiKey", false) &&
                TryParseCustomApiHistorySize(_customApiHistorySizeTextBox.Text, out var historySize))
            {
                _config.SetInt("CustomApiHistorySize", historySize);
            }
        });
        _customApiFieldsPanel.Children.Add(LabeledControl("Объем контекста (сообщения):", _customApiHistorySizeTextBox, 180));

        _customApiExecutionModeCombo = BoundCombo(
            "CustomApiExecutionMode",
            new[]
            {
                new Option("ViaServer", $"Через сервер {Const.APP_NAME}"),
                new Option("ViaProxy", "Напрямую через прокси"),
                new Option("Direct", "Напрямую")
            },
            "ViaServer",
            300);
        // Changing the execution mode also re-runs the visibility update, as toggling the custom
        // key does.
        _customApiExecutionModeCombo.SelectionChanged += (_, _) => UpdateCustomApiVisibility();
        _customApiFieldsPanel.Children.Add(LabeledControl("Запрос выполнять:", _customApiExecutionModeCombo, 180));

        _customProxySettingsTextBox = new TextBox
        {
            Text = _config.GetString("CustomProxySettings", string.Empty),
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        UiSafe.Do(_customProxySettingsTextBox,
            () => _customProxySettingsTextBox.Watermark = "host:port:username:password");
        Register(() => _config.SetString("CustomProxySettings", _customProxySettingsTextBox.Text));
        // The proxy row is kept in a field rather than added anonymously, so other methods can
        // reach it.
        _customProxySettingsRow = LabeledControl("Параметры прокси:", _customProxySettingsTextBox, 180);
        _customApiFieldsPanel.Children.Add(_customProxySettingsRow);
        _customApiFieldsPanel.Children.Add(Hint(
            "Параметры прокси обязательны только для режима «напрямую через прокси».",
            0));
        customApiSettings.Children.Add(_customApiFieldsPanel);

        panel.Children.Add(Frame(customApiSettings));

        var answerSettings = Vertical();
        answerSettings.Children.Add(SectionTitle("Модель ИИ для ответов:"));
        // ModelOptions receives the saved AiModel value together with the current answer list, so
        // the initial options are built with the stored choice.
        _aiModelCombo = BoundCombo("AiModel", ModelOptions(_answerModels, _config.GetString("AiModel", "GPT_4_1")), "GPT_4_1", 260);
        ComboBoxTextFitter.FitSelectedText(_aiModelCombo, 13);
        _aiModelCombo.SelectionChanged += (_, _) => UpdateAnswerModelDetails();
        // The combo row and the free-text row below share the "Модель:" label, and both are kept
        // in fields so other methods can reach either one.
        answerSettings.Children.Add(_aiModelRow = LabeledControl("Модель:", _aiModelCombo, 180));
        _customAiModelTextBox = new TextBox
        {
            Text = _config.GetString("CustomAiModelName", string.Empty),
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Register(() => _config.SetString("CustomAiModelName", _customAiModelTextBox.Text));
        answerSettings.Children.Add(_customAiModelRow = LabeledControl("Модель:", _customAiModelTextBox, 180));
        answerSettings.Children.Add(_aiModelHintText = Hint(string.Empty, 180));
        answerSettings.Children.Add(_aiModelLimitText = Hint(string.Empty, 180));
        _aiModelEffortCombo = new ComboBox {Width = 180, HorizontalAlignment = HorizontalAlignment.Right};
        // An effort change refits the displayed text and saves at once. The Register call further
        // down saves the selection again when the whole form is saved.
        _aiModelEffortCombo.SelectionChanged += (_, _) =>
        {
            ComboBoxTextFitter.FitSelectedText(_aiModelEffortCombo, 13);
            SaveSelectedAnswerEffort();
        };
        answerSettings.Children.Add(_aiModelEffortRow = LabeledControl("Мышление:", _aiModelEffortCombo, 180));
        answerSettings.Children.Add(_aiModelEffortHintText = Hint(
            "Уровень мышления напрямую влияет на скорость получения ответа"));
        _aiModelEffortHintText.FontStyle = FontStyle.Italic;
        answerSettings.Children.Add(BuildAiModelHotkeysButton());
        answerSettings.Children.Add(BuildAnswerModelMainFormOptionsRow());
        Register(SaveSelectedAnswerEffort);
        panel.Children.Add(Frame(answerSettings));

        var shotSettings = Vertical();
        shotSettings.Children.Add(SectionTitle(ShotAiModelTitle));
        _shotAiModelMatchesAnswerCheckBox = CheckRow(
            "ShotAiModelMatchesAnswer",
            "Модель шотов совпадает с моделью ответов в чате",
            true);
        shotSettings.Children.Add(_shotAiModelMatchesAnswerCheckBox);
        // The checkbox state is copied once here. Later changes reach the field through
        // OnShotAiModelMatchesAnswerChanged, which is attached further down.
        _shotAiModelMatchesAnswer = _shotAiModelMatchesAnswerCheckBox.IsChecked == true;
        _unsupportedShotModelWarningText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = ApplicationThemeService.WarningBrush,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 2, 0, 8),
            IsVisible = false
        };
        UiSafe.Do(_unsupportedShotModelWarningText,
            () => _unsupportedShotModelWarningText.Text =
                "Данная модель не поддерживает обработку изображений. Сервер выберет другую модель для шотов.");
        shotSettings.Children.Add(_unsupportedShotModelWarningText);
        _shotAiModel = _config.GetString("ShotAiModel", "GPT_4_1");
        // An empty default means no shot effort has been stored yet.
        _shotAiModelEffort = _config.GetString("ShotAiModelEffort", "");
        _shotAiModelSettingsPanel = Vertical();
        var shotOptions = BuildShotModelOptions(_shotModels);
        // The selection is found in three steps: the saved value compared case-insensitively, then
        // GPT_4_1, then the first option. For example, a saved "gpt_4_1" matches the "GPT_4_1"
        // option. Because BuildShotModelOptions adds an empty entry to an empty list, the last
        // step always finds an item.
        _shotAiModelCombo = new ComboBox
        {
            ItemsSource = shotOptions,
            SelectedItem = shotOptions.FirstOrDefault(option => string.Equals(option.Value, _shotAiModel, StringComparison.OrdinalIgnoreCase))
                ?? shotOptions.FirstOrDefault(option => string.Equals(option.Value, "GPT_4_1", StringComparison.OrdinalIgnoreCase))
                ?? shotOptions.FirstOrDefault(),
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ComboBoxTextFitter.FitSelectedText(_shotAiModelCombo, 13);
        _shotAiModelCombo.SelectionChanged += (_, _) => UpdateShotModelDetails();
        _shotAiModelSettingsPanel.Children.Add(_shotAiModelRow = LabeledControl("Модель:", _shotAiModelCombo, 180));
        _customShotAiModelTextBox = new TextBox
        {
            Text = _config.GetString("CustomShotAiModelName", string.Empty),
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Register(() => _config.SetString("CustomShotAiModelName", _customShotAiModelTextBox.Text));
        _shotAiModelSettingsPanel.Children.Add(_customShotAiModelRow = LabeledControl("Модель:", _customShotAiModelTextBox, 180));
        _shotAiModelHintText = Hint(string.Empty, 180);
        _shotAiModelSettingsPanel.Children.Add(_shotAiModelHintText);
        _shotAiModelEffortCombo = new ComboBox {Width = 180, HorizontalAlignment = HorizontalAlignment.Right};
        _shotAiModelEffortCombo.SelectionChanged += (_, _) =>
        {
            ComboBoxTextFitter.FitSelectedText(_shotAiModelEffortCombo, 13);
            SaveSelectedShotEffort();
        };
        _shotAiModelSettingsPanel.Children.Add(_shotAiModelEffortRow = LabeledControl("Мышление:", _shotAiModelEffortCombo, 180));
        _shotAiModelEffortHintText = Hint("Уровень мышления напрямую влияет на скорость получения ответа");
        _shotAiModelEffortHintText.FontStyle = FontStyle.Italic;
        _shotAiModelSettingsPanel.Children.Add(_shotAiModelEffortHintText);
        Register(SaveShotSelection);
        shotSettings.Children.Add(_shotAiModelSettingsPanel);

        AddCheckBox(shotSettings, "ShowAiReasoning", "Показывать процесс рассуждений");
        // This handler is attached only after every shot control has been created, so it can use
        // all of them.
        _shotAiModelMatchesAnswerCheckBox.IsCheckedChanged += (_, _) => OnShotAiModelMatchesAnswerChanged();
        panel.Children.Add(Frame(shotSettings));
        UpdateCustomApiVisibility();
        // Initial shot state. In mirroring mode the shot selection is synced from the answer
        // combo. Otherwise the shot options are rebuilt from the saved shot model and its details
        // are refreshed.
        if (_shotAiModelMatchesAnswer)
            SyncShotSelectionWithAnswer();
        else
        {
            ApplyShotModels();
            UpdateShotModelDetails();
        }
        return panel;
    }

    /// <summary>
    /// Places the two main-form checkboxes side by side. The right margin on the first checkbox
    /// keeps a gap between them.
    /// </summary>
    private Control BuildAnswerModelMainFormOptionsRow()
    {
        var showSelectorCheckBox = CheckRow(
            "ShowAnswerModelSelectorOnMainForm",
            "Выбор модели на главной форме",
            true);
        ConfigureAnswerModelSelectorCheckBox(showSelectorCheckBox);

        var showChangeToastCheckBox = CheckRow(
            "ShowAnswerModelChangeToast",
            "Показывать уведомление о смене модели",
            false);

        showSelectorCheckBox.Margin = new Thickness(0, 0, 18, 5);
        showChangeToastCheckBox.Margin = new Thickness(0, 0, 0, 5);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0)
        };
        row.Children.Add(showSelectorCheckBox);
        row.Children.Add(showChangeToastCheckBox);

        return row;
    }

    /// <summary>
    /// Uses only an already cached snapshot for the current user and language, so building the
    /// panel does not wait on loading. The cache key falls back to "ru" when no language is stored.
    /// </summary>
    private void InitializeAiModelsFromCache()
    {
        var language = _config.GetString("Language", "ru");
        if (!AiModelsCache.TryGetCached(AppState.UserId, language, out var snapshot))
            return;
        _answerModels = snapshot.AnswerModels.ToList();
        _shotModels = snapshot.ShotModels.ToList();
    }

    private async Task LoadAiModelsPanelAsync()
    {
        // The flag is set before the await, so a second call made while loading is still running
        // returns at once instead of loading twice.
        if (_aiModelsLoaded)
            return;
        _aiModelsLoaded = true;
        var language = _config.GetString("Language", "ru");
        // ConfigureAwait(false) lets the code after the await resume on any thread. For that
        // reason every control update is grouped into the single UiSafe.Do call below.
        var snapshot = await AiModelsCache.EnsureLoadedAsync(AppState.UserId, language).ConfigureAwait(false);
        _answerModels = snapshot.AnswerModels.ToList();
        _shotModels = snapshot.ShotModels.ToList();
        // Both combos are refilled first and the visibility and detail texts are updated
        // afterwards, so those updates work with the new options.
        UiSafe.Do(this, () =>
        {
            ApplyAnswerModels();
            ApplyShotModels();
            UpdateCustomApiVisibility();
            UpdateAnswerModelDetails();
            UpdateShotModelDetails();
        });
    }

    private void ApplyAnswerModels()
    {
        // Returns early if the panel has not been built yet.
        if (_aiModelCombo == null)
            return;
        var savedModel = _config.GetString("AiModel", "GPT_4_1");
        var options = BuildModelOptionsPreservingSaved(_answerModels, savedModel);
        // The saved model is always placed in the options unless it is blank, so the index is
        // found in every other case. For example, saving "X" while the list holds [A, B] gives [X,
        // A, B] and index 0. A blank saved value falls back to index 0.
        var selectedIndex = options.FindIndex(x => string.Equals(x.Value, savedModel, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex < 0)
            selectedIndex = 0;
        // The flag stays raised while ItemsSource and SelectedItem are replaced, and it is cleared
        // afterwards.
        _updatingAiModelsUi = true;
        _aiModelCombo.ItemsSource = options;
        _aiModelCombo.SelectedItem = options[selectedIndex];
        ComboBoxTextFitter.FitSelectedText(_aiModelCombo, 13);
        _updatingAiModelsUi = false;
    }

    private void ApplyShotModels()
    {
        if (_shotAiModelCombo == null)
            return;
        // In mirroring mode the answer model is shown, and EnsureOption receives it so it can be
        // added as an option. In independent mode nothing is forced. A saved shot model that no
        // longer supports shots then falls back to GPT_4_1, and then to index 0.
        var displayedModel = _shotAiModelMatchesAnswer ? GetSelectedAnswerModel() : _shotAiModel;
        var options = EnsureOption(BuildShotModelOptions(_shotModels), _shotAiModelMatchesAnswer ? displayedModel : null);
        var selectedIndex = options.FindIndex(x => string.Equals(x.Value, displayedModel, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex < 0)
        {
            selectedIndex = options.FindIndex(x => string.Equals(x.Value, "GPT_4_1", StringComparison.OrdinalIgnoreCase));
            if (selectedIndex < 0)
                selectedIndex = 0;
        }
        // The earlier flag value is restored rather than set to false. A caller that already
        // raised it therefore keeps it raised, and the finally block restores it even if the
        // assignment throws.
        var previousUiState = _updatingAiModelsUi;
        _updatingAiModelsUi = true;
        try
        {
            _shotAiModelCombo.ItemsSource = options;
            _shotAiModelCombo.SelectedItem = options[selectedIndex];
            ComboBoxTextFitter.FitSelectedText(_shotAiModelCombo, 13);
        }
        finally
        {
            _updatingAiModelsUi = previousUiState;
        }
        // Runs after the refill so the availability check sees the new selection.
        UpdateShotAiModelAvailability();
    }

    private static List<Option> BuildShotModelOptions(IReadOnlyList<AiModelDto> models) =>
        BuildShotModelValues(models)
            .Select(value => new Option(value, value))
            .ToList();

    /// <summary>
    /// Keeps only models that support shots and have a non-blank name. Duplicates are removed
    /// case-insensitively and the first spelling wins: ["m1", "M1", "m2"] becomes ["m1", "m2"]. If
    /// no model qualifies, the result is [""], so callers can always index 0.
    /// </summary>
    internal static List<string> BuildShotModelValues(IReadOnlyList<AiModelDto> models)
    {
        var result = models
            .Where(model => model.SupportsShots && !string.IsNullOrWhiteSpace(model.AiModel))
            .Select(model => model.AiModel)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (result.Count == 0)
            result.Add(string.Empty);
        return result;
    }

    private static List<Option> BuildModelOptionsPreservingSaved(
        IReadOnlyList<AiModelDto> models,
        string? savedModel)
        => BuildModelValuesPreservingSaved(models, savedModel)
            .Select(value => new Option(value, value))
            .ToList();

    /// <summary>
    /// Builds dropdown values and keeps the saved model at the top even when it is missing
    /// from the loaded list.
    /// </summary>
    internal static List<string> BuildModelValuesPreservingSaved(
        IReadOnlyList<AiModelDto> models,
        string? savedModel)
    {
        // Unlike the shot values, answer models are neither filtered by SupportsShots nor
        // deduplicated.
        var result = models
            .Where(model => !string.IsNullOrWhiteSpace(model.AiModel))
            .Select(model => model.AiModel)
            .ToList();
        // The saved model is added only when no entry matches it case-insensitively. With [A, B],
        // a saved "a" leaves [A, B] as it is, while a saved "C" gives [C, A, B].
        if (!string.IsNullOrWhiteSpace(savedModel) &&
            result.All(option => !string.Equals(option, savedModel, StringComparison.OrdinalIgnoreCase)))
            result.Insert(0, savedModel);
        // Same empty-list rule as the shot values: a single empty entry keeps index 0 valid.
        if (result.Count == 0)
            result.Add(string.Empty);
        return result;
    }
}
