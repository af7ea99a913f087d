/*
 * Drives the answer and shot AI model and effort pickers in the settings window, stores the
 * choices in `_config`, and shows or hides rows for custom API mode. Selection handlers write to
 * config. The `_updatingAiModelsUi` flag makes them return early while combo items are being
 * replaced in code. When `_shotAiModelMatchesAnswer` is set, the shot model and effort are copied
 * from the answer selection; otherwise they live in `_shotAiModel` and `_shotAiModelEffort` until
 * `SaveShotSelection` writes them. `ValidateCustomApiSettings` checks the stored custom API values
 * and reports problems in `UiUserIdTextBox`.
 */
using System.Globalization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
  /// <summary>
  /// Refills the answer effort combo and selects `currentValue`, or the first option if it isn't
  /// listed. `enabled` applies to the combo only, while `visible` applies to both the row and the
  /// hint. Nothing changes when the combo is missing.
  /// </summary>
  private void UpdateAnswerEffortCombo(IReadOnlyList<SettingsWindow.Option> options, string currentValue, bool enabled, bool visible)
  {
    if (_aiModelEffortCombo is null)
    {
      return;
    }

    // Goes through the guarded wrapper so that handlers checking `_updatingAiModelsUi`, such as
    // `SaveSelectedAnswerEffort`, return early while the items are swapped.
    UpdateStrictOptionComboItems(_aiModelEffortCombo, options, currentValue);
    ComboBoxTextFitter.FitSelectedText(_aiModelEffortCombo, 13);
    _aiModelEffortCombo.IsEnabled = enabled;

    if (_aiModelEffortRow is not null)
    {
      _aiModelEffortRow.IsVisible = visible;
    }

    if (_aiModelEffortHintText is not null)
    {
      _aiModelEffortHintText.IsVisible = visible;
    }
  }

  /// <summary>
  /// Mirrors `UpdateAnswerEffortCombo` for the shot controls, using the same selection fallback and
  /// visibility rules.
  /// </summary>
  private void UpdateShotEffortCombo(IReadOnlyList<SettingsWindow.Option> options, string currentValue, bool enabled, bool visible)
  {
    if (_shotAiModelEffortCombo is null)
    {
      return;
    }

    UpdateStrictOptionComboItems(_shotAiModelEffortCombo, options, currentValue);
    ComboBoxTextFitter.FitSelectedText(_shotAiModelEffortCombo, 13);
    _shotAiModelEffortCombo.IsEnabled = enabled;

    if (_shotAiModelEffortRow is not null)
    {
      _shotAiModelEffortRow.IsVisible = visible;
    }

    if (_shotAiModelEffortHintText is not null)
    {
      _shotAiModelEffortHintText.IsVisible = visible;
    }
  }

  /// <summary>
  /// In custom API mode, any selected value goes to `CustomAiModelEffort` unchecked. Otherwise the
  /// value is checked against the selected model's efforts, compared case-insensitively.
  /// </summary>
  private void SaveSelectedAnswerEffort()
  {
    if (_updatingAiModelsUi || _aiModelEffortCombo?.SelectedItem is not SettingsWindow.Option selected)
    {
      return;
    }

    if (_useCustomApiCheckBox?.IsChecked.GetValueOrDefault() == true)
    {
      _config.SetString("CustomAiModelEffort", selected.Value);
      return;
    }

    if (_aiModelCombo?.SelectedItem is not SettingsWindow.Option selectedModel)
    {
      return;
    }

    AiModelDto? model = _answerModels.FirstOrDefault(x => string.Equals(x.AiModel, selectedModel.Value, StringComparison.OrdinalIgnoreCase));
    // A model that is unknown or has no efforts clears `AiModelEffort` to an empty string, which
    // is the value of the optional "standard" row in `EffortOptions`.
    if (model?.Efforts is null || model.Efforts.Count <= 0)
    {
      _config.SetString("AiModelEffort", string.Empty);
      SyncShotSelectionWithAnswer();
      return;
    }

    // An effort the model doesn't list writes nothing and skips the sync. For example, efforts
    // ["low","high"] with "medium" selected leaves the stored value as it was.
    if (model.Efforts.Any(x => string.Equals(x, selected.Value, StringComparison.OrdinalIgnoreCase)))
    {
      _config.SetString("AiModelEffort", selected.Value);
      SyncShotSelectionWithAnswer();
    }
  }

  /// <summary>
  /// Stores only in the `_shotAiModelEffort` field, not in config; `SaveShotSelection` persists it
  /// later. While matching is on, the answer effort drives the shot effort, so this returns early.
  /// </summary>
  private void SaveSelectedShotEffort()
  {
    if (_updatingAiModelsUi || _shotAiModelMatchesAnswer || _shotAiModelEffortCombo?.SelectedItem is not SettingsWindow.Option selected)
    {
      return;
    }

    if (_shotAiModelCombo?.SelectedItem is not SettingsWindow.Option selectedModel)
    {
      return;
    }

    AiModelDto? model = _shotModels.FirstOrDefault(x => string.Equals(x.AiModel, selectedModel.Value, StringComparison.OrdinalIgnoreCase));
    if (model?.Efforts is null || model.Efforts.Count <= 0)
    {
      _shotAiModelEffort = string.Empty;
      return;
    }

    if (model.Efforts.Any(x => string.Equals(x, selected.Value, StringComparison.OrdinalIgnoreCase)))
    {
      _shotAiModelEffort = selected.Value;
    }
  }

  /// <summary>
  /// Stores the flag and refreshes the warning first. It then takes one of three paths: custom mode
  /// recomputes row visibility, matching copies the answer selection, and independent mode
  /// reapplies the shot model list.
  /// </summary>
  private void OnShotAiModelMatchesAnswerChanged()
  {
    if (_updatingAiModelsUi)
    {
      return;
    }

    _shotAiModelMatchesAnswer = _shotAiModelMatchesAnswerCheckBox?.IsChecked.GetValueOrDefault() ?? false;
    _config.SetBool("ShotAiModelMatchesAnswer", _shotAiModelMatchesAnswer);
    UpdateUnsupportedShotModelWarning();
    if (_useCustomApiCheckBox?.IsChecked.GetValueOrDefault() == true)
    {
      UpdateCustomApiVisibility();
    }
    else if (_shotAiModelMatchesAnswer)
    {
      SyncShotSelectionWithAnswer();
    }
    else
    {
      ApplyShotModels();
      UpdateShotModelDetails();
    }
  }

  /// <summary>
  /// Copies the answer model and effort into the shot fields and config. It does nothing while
  /// combos are being refilled, so a half-updated answer selection is never copied.
  /// </summary>
  private void SyncShotSelectionWithAnswer()
  {
    if (!_shotAiModelMatchesAnswer || _updatingAiModelsUi)
    {
      return;
    }

    _shotAiModel = GetSelectedAnswerModel();
    _shotAiModelEffort = GetSelectedAnswerEffort();
    _config.SetString("ShotAiModel", _shotAiModel);
    _config.SetString("ShotAiModelEffort", _shotAiModelEffort);
    ApplyShotModels();
    UpdateShotModelDetails();
  }

  /// <summary>
  /// With no option selected, falls back to the stored `AiModel`, defaulting to `GPT_4_1`.
  /// </summary>
  private string GetSelectedAnswerModel() =>
    (_aiModelCombo?.SelectedItem as SettingsWindow.Option)?.Value ?? _config.GetString("AiModel", "GPT_4_1");

  /// <summary>
  /// Custom mode reads the stored `CustomAiModelEffort` (default "low") instead of the combo.
  /// </summary>
  private string GetSelectedAnswerEffort()
  {
    if (_useCustomApiCheckBox?.IsChecked.GetValueOrDefault() == true)
    {
      return _config.GetString("CustomAiModelEffort", "low");
    }

    return _aiModelEffortCombo?.SelectedItem is SettingsWindow.Option option
      ? option.Value
      : _config.GetString("AiModelEffort", string.Empty);
  }

  /// <summary>
  /// The shot settings panel is disabled while the shot choice follows the answer.
  /// </summary>
  private void UpdateShotAiModelAvailability()
  {
    if (_shotAiModelSettingsPanel is null)
    {
      return;
    }

    UiSafe.Do(_shotAiModelSettingsPanel, () => _shotAiModelSettingsPanel.IsEnabled = !_shotAiModelMatchesAnswer);
  }

  private void UpdateUnsupportedShotModelWarning()
  {
    if (_unsupportedShotModelWarningText is null)
    {
      return;
    }

    bool isVisible = ShouldShowUnsupportedShotModelWarning(
      _shotAiModelMatchesAnswer,
      _useCustomApiCheckBox?.IsChecked.GetValueOrDefault() == true,
      GetSelectedAnswerModel(),
      _answerModels);
    UiSafe.Do(_unsupportedShotModelWarningText, () => _unsupportedShotModelWarningText.IsVisible = isVisible);
  }

  /// <summary>
  /// True only when matching is on, custom API is off, and the answer model is found in `models`
  /// with `SupportsShots` false. An answer model missing from the list yields null, which is not
  /// equal to false, so no warning appears. For example, answerModel "GPT_5_4" matches an entry
  /// "gpt_5_4" with `SupportsShots` false and gives true.
  /// </summary>
  internal static bool ShouldShowUnsupportedShotModelWarning(
    bool shotModelMatchesAnswer,
    bool useCustomApi,
    string answerModel,
    IReadOnlyList<AiModelDto> models)
  {
    return shotModelMatchesAnswer
      && !useCustomApi
      && models.FirstOrDefault(model => string.Equals(model.AiModel, answerModel, StringComparison.OrdinalIgnoreCase))?.SupportsShots == false;
  }

  /// <summary>
  /// In matching mode the sync re-derives the values. Because the sync returns early while
  /// `_updatingAiModelsUi` is set, only the flag reaches config in that case.
  /// </summary>
  private void SaveShotSelection()
  {
    if (_shotAiModelMatchesAnswer)
    {
      SyncShotSelectionWithAnswer();
    }
    else
    {
      _config.SetString("ShotAiModel", _shotAiModel);
      _config.SetString("ShotAiModelEffort", _shotAiModelEffort);
    }

    _config.SetBool("ShotAiModelMatchesAnswer", _shotAiModelMatchesAnswer);
  }

  private void UpdateStrictOptionComboItems(ComboBox combo, IReadOnlyList<SettingsWindow.Option> options, string currentValue)
  {
    // Restores the previous value rather than clearing it, so a call made inside an outer update
    // keeps the flag set afterward.
    bool previous = _updatingAiModelsUi;
    _updatingAiModelsUi = true;
    try
    {
      SetStrictOptionComboItems(combo, options, currentValue);
    }
    finally
    {
      _updatingAiModelsUi = previous;
    }
  }

  /// <summary>
  /// Matches `currentValue` case-insensitively and falls back to the first row. Empty options leave
  /// the selection null.
  /// </summary>
  private static void SetStrictOptionComboItems(ComboBox combo, IReadOnlyList<SettingsWindow.Option> options, string currentValue)
  {
    List<SettingsWindow.Option> rows = options.ToList();
    combo.ItemsSource = rows;
    combo.SelectedItem = rows.FirstOrDefault(x => string.Equals(x.Value, currentValue, StringComparison.OrdinalIgnoreCase))
      ?? rows.FirstOrDefault();
  }

  /// <summary>
  /// Values outside the known levels are shown unchanged.
  /// </summary>
  private static string EffortDisplayName(string value) => value.ToLowerInvariant() switch
  {
    "none" => Tr("thinking_none"),
    "minimal" => Tr("thinking_minimal"),
    "low" => Tr("thinking_low"),
    "medium" => Tr("thinking_medium"),
    "high" => Tr("thinking_high"),
    "xhigh" => Tr("thinking_xhigh"),
    _ => value
  };

  private void UpdateCustomApiVisibility()
  {
    if (_customApiFieldsPanel is null || _useCustomApiCheckBox is null)
    {
      return;
    }

    // Everything below runs through `UiSafe.Do` on this window. The detail refreshes after it run
    // outside that block.
    UiSafe.Do(this, () =>
    {
      bool isCustom = _useCustomApiCheckBox.IsChecked.GetValueOrDefault();
      _customApiFieldsPanel.IsVisible = isCustom;
      if (_customApiWarningText is not null)
      {
        _customApiWarningText.IsVisible = isCustom;
      }

      if (_aiModelRow is not null)
      {
        // In server mode the row stays visible until models are loaded, then hides if the loaded
        // list is empty.
        _aiModelRow.IsVisible = !isCustom && (_answerModels.Count > 0 || !_aiModelsLoaded);
      }

      if (_customAiModelRow is not null)
      {
        _customAiModelRow.IsVisible = isCustom;
      }

      if (_customShotAiModelRow is not null)
      {
        // The custom shot model field only matters when the shot model doesn't follow the answer.
        _customShotAiModelRow.IsVisible = isCustom && !_shotAiModelMatchesAnswer;
      }

      if (_shotAiModelRow is not null)
      {
        _shotAiModelRow.IsVisible = !isCustom && (_shotModels.Count > 0 || !_aiModelsLoaded);
      }

      if (_customProxySettingsRow is not null)
      {
        SettingsWindow.Option? selectedMode = _customApiExecutionModeCombo?.SelectedItem as SettingsWindow.Option;
        // With no execution mode selected, the proxy row keeps whatever visibility it already had.
        if (selectedMode is not null)
        {
          _customProxySettingsRow.IsVisible = isCustom
            && string.Equals(
              selectedMode.Value,
              "ViaProxy",
              StringComparison.OrdinalIgnoreCase);
        }
      }

      // The hint texts are cleared only in custom mode; in server mode this block leaves them
      // alone. The shot hint is also cleared when there are no shot models.
      if (_aiModelHintText is not null && isCustom)
      {
        _aiModelHintText.Text = string.Empty;
        _aiModelHintText.IsVisible = false;
      }

      if (_aiModelLimitText is not null && isCustom)
      {
        _aiModelLimitText.Text = string.Empty;
        _aiModelLimitText.IsVisible = false;
      }

      if (_shotAiModelHintText is not null && (isCustom || _shotModels.Count == 0))
      {
        _shotAiModelHintText.Text = string.Empty;
        _shotAiModelHintText.IsVisible = false;
      }
    });
    UpdateShotAiModelAvailability();
    UpdateAnswerModelDetails();
    UpdateShotModelDetails();
  }

  /// <summary>
  /// Checks stored config values, except the history size, which prefers the live text box. It
  /// returns true when custom API use is off or every check passes. Field labels come from `Tr`
  /// with a trailing colon trimmed, so "Provider:" is listed as "Provider".
  /// </summary>
  private bool ValidateCustomApiSettings()
  {
    if (!_config.GetBool("UseCustomApiKey", false))
    {
      return true;
    }

    List<string> missing = [];
    List<string> errors = [];
    if (string.IsNullOrWhiteSpace(_config.GetString("CustomApiProvider", string.Empty)))
    {
      missing.Add(Tr("provider").TrimEnd(':'));
    }

    if (string.IsNullOrWhiteSpace(_config.GetString("CustomAiModelName", string.Empty)))
    {
      missing.Add(Tr("ai_model_for_answers").TrimEnd(':'));
    }

    // The separate shot model name is required only when matching is off, and matching defaults to
    // on when unset.
    if (!_config.GetBool("ShotAiModelMatchesAnswer", true)
        && string.IsNullOrWhiteSpace(_config.GetString("CustomShotAiModelName", string.Empty)))
    {
      missing.Add(ShotAiModelTitle.TrimEnd(':'));
    }

    if (string.IsNullOrWhiteSpace(_config.GetString("CustomApiKey", string.Empty)))
    {
      missing.Add(Tr("api_key").TrimEnd(':'));
    }

    string historyText = _customApiHistorySizeTextBox?.Text ?? GetCustomApiHistorySizeText();
    if (string.IsNullOrWhiteSpace(historyText))
    {
      // An empty history size counts as missing; non-empty text that fails
      // `TryParseCustomApiHistorySize` counts as an error instead.
      missing.Add("Объем контекста (сообщения)");
    }
    else if (!TryParseCustomApiHistorySize(historyText, out _))
    {
      errors.Add("Объем контекста (сообщения) должен быть числом");
    }

    if (string.Equals(
        _config.GetString("CustomApiExecutionMode", "ViaServer"),
        "ViaProxy",
        StringComparison.OrdinalIgnoreCase))
    {
      // Proxy settings are required and validated only when the execution mode is `ViaProxy`. The
      // mode defaults to `ViaServer` when unset.
      string proxySettings = _config.GetString("CustomProxySettings", string.Empty);
      if (string.IsNullOrWhiteSpace(proxySettings))
      {
        missing.Add(Tr("proxy_settings").TrimEnd(':'));
      }
      else if (!DirectOpenAiClient.TryValidateProxySettings(proxySettings, out string? error))
      {
        errors.Add(error!);
      }
    }

    if (missing.Count == 0 && errors.Count == 0)
    {
      return true;
    }

    UiSafe.Do(UiUserIdTextBox, () =>
    {
      // For example, missing [A, B] with errors [E] produces "Заполните: A, B. E". Errors alone
      // are joined with "; ".
      string message = missing.Count > 0
        ? T("Заполните: ") + string.Join(", ", missing)
        : string.Empty;
      if (errors.Count > 0)
      {
        message = string.IsNullOrEmpty(message)
          ? string.Join("; ", errors)
          : message + ". " + string.Join("; ", errors);
      }

      UiUserIdTextBox.Text = message;
      UiUserIdTextBox.Foreground = Brushes.DarkRed;
    });
    return false;
  }

  /// <summary>
  /// A stored negative value (the default is -1) means unset and falls back to the global
  /// `HistorySize`, clamped at 0. So stored -1 with a server value of 20 gives "20", and stored 5
  /// gives "5".
  /// </summary>
  private string GetCustomApiHistorySizeText()
  {
    int storedValue = _config.GetInt("CustomApiHistorySize", -1);
    int displayedValue = storedValue >= 0
      ? storedValue
      : Math.Max(0, GlobalServerConfig.Instance.Config.HistorySize);
    return displayedValue.ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Trims the input and parses it in invariant culture, rejecting negatives. " 12 " gives 12 and
  /// true; "-3" and "abc" give false.
  /// </summary>
  private static bool TryParseCustomApiHistorySize(string? rawValue, out int value) =>
    int.TryParse(
      rawValue?.Trim(),
      NumberStyles.Integer,
      CultureInfo.InvariantCulture,
      out value)
    && value >= 0;

  /// <summary>
  /// A fixed list used when the server supplies no models, passed through `EnsureOption` together
  /// with `current`.
  /// </summary>
  private IReadOnlyList<SettingsWindow.Option> ModelOptions(string current)
  {
    return EnsureOption(
    [
      new("CHAT_GPT_AUTO", "Автоматически"),
      new("GPT_5_4", "GPT 5.4"),
      new("GPT_5_3", "GPT 5.3"),
      new("GPT_5_2", "GPT 5.2"),
      new("GPT_4_1", "GPT 4.1"),
      new("CUSTOM", "Своя модель"),
    ], current);
  }

  private IReadOnlyList<SettingsWindow.Option> ModelOptions(IReadOnlyList<AiModelDto> models, string current)
  {
    // Server models map one to one, with the model id serving as both value and label.
    return models.Count <= 0
      ? ModelOptions(current)
      : EnsureOption(models
        .Select(x => new SettingsWindow.Option(x.AiModel, x.AiModel))
        .ToList(), current);
  }

  /// <summary>
  /// Lists six effort levels in order. `includeStandard` prepends a row with an empty value, so an
  /// empty stored effort has a row it can select.
  /// </summary>
  private static IReadOnlyList<SettingsWindow.Option> EffortOptions(bool includeStandard)
  {
    List<SettingsWindow.Option> options =
    [
      new("none", Tr("thinking_none")),
      new("minimal", Tr("thinking_minimal")),
      new("low", Tr("thinking_low")),
      new("medium", Tr("thinking_medium")),
      new("high", Tr("thinking_high")),
      new("xhigh", Tr("thinking_xhigh")),
    ];
    if (includeStandard)
    {
      options.Insert(0, new(string.Empty, Tr("thinking_standard")));
    }

    return options;
  }
}
