/*
 * Runs the main window's answer controls. It builds the answer-model and thinking-effort picker
 * options and saves a picked model. It fills and selects assistant templates, runs the primary and
 * knowledge answer actions, toggles the recognize and advisor modes, and wires hover hints for
 * popups and buttons. A model pick goes from the combo boxes through SelectAnswerModel into
 * RuntimeConfig and AppState.Config, then back into the picker via BuildCurrentAnswerModelDtos.
 * While code refills a combo box, the _syncingAnswerModelComboBox and _syncingTemplateComboBox
 * flags make the selection handlers return early. Recognize-now leaves flags on
 * _chatMessageHandler, and ProcessAnswerWithoutUpdatingTime later reads and clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow
{
    /// <summary>
    /// Turns the model DTOs into combo options and drops entries whose model id is blank. A null
    /// Efforts list becomes an empty list, so later code can read Count and index it without null
    /// checks.
    /// </summary>
    private static List<AnswerModelComboOption> BuildAnswerModelOptions(
        IReadOnlyList<AiModelDto> models,
        string currentModel)
    {
        var options = models
            .Where(model => !string.IsNullOrWhiteSpace(model.AiModel))
            .Select(model => new AnswerModelComboOption(
                model.AiModel,
                model.Description,
                model.Efforts?.ToList() ?? new List<string>(),
                model.SupportsShots,
                model.ArtificialAnalysis))
            .ToList();

        // If the configured model is missing from the list (compared case-insensitively), it is
        // inserted first with no description, no efforts and SupportsShots true. The current
        // selection therefore always has a matching option.
        if (!string.IsNullOrWhiteSpace(currentModel) && options.All(option => !string.Equals(option.AiModel, currentModel, StringComparison.OrdinalIgnoreCase)))
        {
            options.Insert(0, new AnswerModelComboOption(currentModel, string.Empty, Array.Empty<string>(), true, null));
        }

        // Reached only when every DTO had a blank id and currentModel is blank too. A single
        // hard-coded default option is added so the picker is never empty.
        if (options.Count == 0)
        {
            options.Add(new AnswerModelComboOption("GPT_4_1", string.Empty, Array.Empty<string>(), true, null));
        }

        return options;
    }

    /// <summary>
    /// A model with no efforts has no effort choice, so the result is empty even when currentEffort
    /// is set. Otherwise blank entries and case-insensitive duplicates are dropped, and the first
    /// spelling is kept; for example, ["low", "LOW", " ", "high"] gives low and high.
    /// </summary>
    private static List<AnswerModelEffortComboOption> BuildAnswerModelEffortOptions(
        IReadOnlyList<string> efforts,
        string currentEffort)
    {
        if (efforts.Count == 0)
        {
            return new List<AnswerModelEffortComboOption>();
        }

        var options = efforts
            .Where(effort => !string.IsNullOrWhiteSpace(effort))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(effort => new AnswerModelEffortComboOption(effort, EffortDisplayName(effort)))
            .ToList();

        // This mirrors the model list: a current effort that the model does not list is put at
        // index 0 so the stored selection stays visible.
        if (!string.IsNullOrWhiteSpace(currentEffort) && options.All(option => !string.Equals(option.Value, currentEffort, StringComparison.OrdinalIgnoreCase)))
        {
            options.Insert(0, new AnswerModelEffortComboOption(currentEffort, EffortDisplayName(currentEffort)));
        }

        return options;
    }

    /// <summary>
    /// Runs when only the effort combo changes. It re-runs the full model selection with the cached
    /// option, so the new effort is checked against that option's efforts list and saved.
    /// </summary>
    private void SelectAnswerModelEffort()
    {
        if (_syncingAnswerModelComboBox || _selectedAnswerModelOption is null)
        {
            return;
        }

        SelectAnswerModel(_selectedAnswerModelOption);
    }

    private void SelectAnswerModel(AnswerModelComboOption selected)
    {
        if (_syncingAnswerModelComboBox)
        {
            return;
        }

        var config = AppState.RuntimeConfig;
        var selectedEffort = QuestionInputAiModelEffortComboBox.SelectedItem as AnswerModelEffortComboOption;
        // The effort combo's value takes priority over the stored effort. ResolveAnswerModelEffort
        // then maps it onto the picked model's efforts, so switching to a model that lacks that
        // effort falls back to the model's first effort.
        var effort = ResolveAnswerModelEffort(selected.Efforts, selectedEffort?.Value ?? config.AiModelEffort);
        // Nothing is saved while a custom API key is in use, or when both the model and the effort
        // already match the config. Because && binds tighter than ||, the match test only applies
        // when no custom key is in use.
        if (config.UseCustomApiKey ||
            string.Equals(config.AiModel, selected.AiModel, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(config.AiModelEffort, effort, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The runtime config and both stored keys are set before EnsureShotCapableSelection, which
        // receives both configs and the option list. Save runs after it, so any change it makes is
        // written in the same save.
        config.SetAiModel(selected.AiModel, effort);
        AppState.Config.SetString("AiModel", selected.AiModel);
        AppState.Config.SetString("AiModelEffort", effort);
        AiModelSelectionSettings.EnsureShotCapableSelection(config, AppState.Config, BuildCurrentAnswerModelDtos());
        AppState.Config.Save();

        // Refreshes the picker with the new model and effort and keeps the button's current
        // enabled state.
        UpdateAnswerModelPicker(BuildCurrentAnswerModelDtos(), selected.AiModel, effort, QuestionInputAiModelButton.IsEnabled);
        ShowAnswerModelChangeToastIfEnabled(selected.AiModel, effort);
        LogHelper.Log($"[UserAction] Answer model selected from main window. model={selected.AiModel}, effort={effort}");
    }

    /// <summary>
    /// Rebuilds DTOs from the current options, including any option that BuildAnswerModelOptions
    /// inserted for a configured model missing from the list. Each call creates fresh lists.
    /// </summary>
    private IReadOnlyList<AiModelDto> BuildCurrentAnswerModelDtos() =>
        _answerModelOptions
            .Select(option => new AiModelDto
            {
                AiModel = option.AiModel,
                Description = option.Description,
                Efforts = option.Efforts.ToList(),
                SupportsShots = option.SupportsShots,
                ArtificialAnalysis = option.ArtificialAnalysis
            })
            .ToList();

    /// <summary>
    /// Returns the model's own spelling of the matching effort, or its first effort. For example,
    /// with efforts [low, high], "HIGH" gives "high" and "medium" gives "low"; with no efforts the
    /// result is an empty string whatever is passed.
    /// </summary>
    private static string ResolveAnswerModelEffort(IReadOnlyList<string> efforts, string currentEffort) =>
        efforts.Count == 0
            ? string.Empty
            : efforts.FirstOrDefault(effort => string.Equals(
                  effort,
                  currentEffort,
                  StringComparison.OrdinalIgnoreCase))
              ?? efforts[0];

    /// <summary>
    /// Known levels are matched after lowercasing and shown through translation keys. Any other
    /// value is shown exactly as given.
    /// </summary>
    private static string EffortDisplayName(string value) =>
        value.ToLowerInvariant() switch
        {
            "none" => TranslationManager.GetUiTranslation("thinking_none"),
            "minimal" => TranslationManager.GetUiTranslation("thinking_minimal"),
            "low" => TranslationManager.GetUiTranslation("thinking_low"),
            "medium" => TranslationManager.GetUiTranslation("thinking_medium"),
            "high" => TranslationManager.GetUiTranslation("thinking_high"),
            "xhigh" => TranslationManager.GetUiTranslation("thinking_xhigh"),
            _ => value
        };

    /// <summary>
    /// Prefers the live config. When it is null, the stored settings are read, and the selector
    /// defaults to shown. The selector is always hidden while a custom API key is in use.
    /// </summary>
    private static bool ShouldShowAnswerModelSelector(RuntimeConfiguration? config)
    {
        var useCustomApiKey = config?.UseCustomApiKey ?? AppState.Config.GetBool("UseCustomApiKey");
        var showSelector = config?.ShowAnswerModelSelectorOnMainForm ?? AppState.Config.GetBool("ShowAnswerModelSelectorOnMainForm", true);
        return !useCustomApiKey && showSelector;
    }

    private void ShowAnswerModelChangeToastIfEnabled(string aiModel, string effort)
    {
        // Comparing with != true also returns early when RuntimeConfig itself is null.
        if (AppState.RuntimeConfig?.ShowAnswerModelChangeToast != true)
        {
            return;
        }

        var message = BuildAnswerModelChangeToastText(aiModel, effort);
        ShowClipboardToast(message);
    }

    private static string BuildAnswerModelChangeToastText(string aiModel, string effort)
    {
        // The thinking part is left out when the effort is blank, which is the case for models
        // with no efforts.
        return string.IsNullOrWhiteSpace(effort)
            ? $"Модель ИИ: {aiModel}"
            : $"Модель ИИ: {aiModel}, мышление: {EffortDisplayName(effort)}";
    }

    /// <summary>
    /// Template names are computed before the UI call. Blank names are replaced by a translated
    /// placeholder rather than dropped, so combo indexes stay aligned with config.Templates.
    /// </summary>
    private void FillTemplateComboBox(RuntimeConfiguration config)
    {
        var selectedIndex = config.SelectedAssistantTemplateIndex;
        var templateNames = config.Templates
            .Select(t => string.IsNullOrWhiteSpace(t.Name) ? TranslationManager.TranslateUiText("Без названия") : t.Name)
            .ToList();

        UiSafe.Do(this, () =>
        {
            // While set, SelectionChanged events raised by the ItemsSource and SelectedIndex
            // changes are ignored by SelectTemplateFromComboBox. The finally block clears the flag
            // even if the update throws.
            _syncingTemplateComboBox = true;
            try
            {
                UpdateTemplateComboBox(TemplateComboBox, templateNames, selectedIndex);
            }
            finally
            {
                _syncingTemplateComboBox = false;
            }
        });

        // Handlers are attached only on the first call. Later calls only refresh the items, so a
        // selection never fires twice.
        if (_templateComboBoxWired)
        {
            return;
        }

        TemplateComboBox.ContainerPrepared += TemplateComboBoxOnContainerPrepared;
        TemplateComboBox.SelectionChanged += (_, _) => SelectTemplateFromComboBox(TemplateComboBox);
        _templateComboBoxWired = true;
    }

    private static void UpdateTemplateComboBox(
        ComboBox comboBox,
        IReadOnlyList<string> templateNames,
        int selectedIndex)
    {
        comboBox.ItemsSource = templateNames;
        comboBox.IsEnabled = templateNames.Count > 0;
        // An out-of-range stored index clears the selection instead of throwing; for example,
        // index 3 with two templates gives -1.
        comboBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < templateNames.Count
            ? selectedIndex
            : -1;
    }

    private void SelectTemplateFromComboBox(ComboBox comboBox)
    {
        var selectedIndex = comboBox.SelectedIndex;
        // Skips selections made by code, a cleared selection (-1) and a provider that is not yet
        // available.
        if (_syncingTemplateComboBox || selectedIndex < 0 || _templateProvider is null)
        {
            return;
        }

        SelectTemplateIndex(comboBox, selectedIndex, closeDropDown: false);
    }

    /// <summary>
    /// Shared by the SelectionChanged path and the pointer-press path. Bounds are checked again
    /// because the pointer path runs later, after a dispatcher post, when the items may have
    /// changed.
    /// </summary>
    private void SelectTemplateIndex(ComboBox comboBox, int selectedIndex, bool closeDropDown)
    {
        if (selectedIndex < 0 || selectedIndex >= comboBox.ItemCount || _templateProvider is null)
        {
            return;
        }

        if (closeDropDown)
        {
            comboBox.IsDropDownOpen = false;
        }

        // After the provider switches templates, the combo selection and the action buttons are
        // refreshed with the current visual settings and language.
        _templateProvider.SelectTemplate(selectedIndex);
        LogHelper.Log($"[UserAction] Template selected. index={selectedIndex}");
        SelectTemplateComboBox(selectedIndex);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
    }

    private void TemplateComboBoxOnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (e.Container is not ComboBoxItem item)
        {
            return;
        }

        // Removing the handler before adding it keeps a recycled container from getting the
        // handler twice.
        item.RemoveHandler(InputElement.PointerPressedEvent, TemplateComboBoxItemOnPointerPressed);
        // Tunnel routing with handledEventsToo lets this handler see the press before the item or
        // the combo box handles it, even if the event is already marked handled.
        item.AddHandler(InputElement.PointerPressedEvent, TemplateComboBoxItemOnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void TemplateComboBoxItemOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ComboBoxItem item ||
            !e.GetCurrentPoint(item).Properties.IsLeftButtonPressed ||
            !TryResolveTemplateComboBoxItem(item, out var comboBox, out var selectedIndex))
        {
            return;
        }

        // The press is marked handled and the selection is applied later at Input priority, which
        // also closes the drop-down. A click on the item that is already selected therefore still
        // re-applies its template, because SelectTemplateIndex runs for every resolved left click.
        e.Handled = true;
        Dispatcher.UIThread.Post(() => SelectTemplateIndex(comboBox, selectedIndex, closeDropDown: true), DispatcherPriority.Input);
    }

    /// <summary>
    /// Only TemplateComboBox is checked. comboBox is assigned on both paths because out parameters
    /// must be set before returning.
    /// </summary>
    private bool TryResolveTemplateComboBoxItem(ComboBoxItem item, out ComboBox comboBox, out int selectedIndex)
    {
        if (TryGetTemplateComboBoxItemIndex(TemplateComboBox, item, out selectedIndex))
        {
            comboBox = TemplateComboBox;
            return true;
        }

        comboBox = TemplateComboBox;
        selectedIndex = -1;
        return false;
    }

    private static bool TryGetTemplateComboBoxItemIndex(ComboBox comboBox, ComboBoxItem item, out int selectedIndex)
    {
        // IndexFromContainer gives -1 for a control that is not one of the combo's containers, and
        // the range check rejects it.
        selectedIndex = comboBox!.IndexFromContainer(item);
        return selectedIndex >= 0 && selectedIndex < comboBox.ItemCount;
    }

    /// <summary>
    /// Order of work: typed question input is handled first, and when that returns true the click
    /// is finished. Next, multilang speech recognition runs a manual recognition with the default
    /// knowledge setting. Otherwise an answer is requested from the current chat.
    /// </summary>
    private async Task PrimaryActionButtonOnClick()
    {
        LogHelper.Log("[UserAction] Primary answer button clicked");
        if (_chatMessageHandler is null || _answerProcessor is null)
        {
            LogHelper.Log("[UserAction] Primary answer skipped: chat or answer processor is not ready");
            return;
        }

        if (await HandleQuestionInputAsync())
        {
            return;
        }

        // RuntimeConfig may be null, so the config is then reloaded from file.
        var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(forceReloadFromFile: true);
        if (runtimeConfig.SttModel == SttModel.MULTI_LANG)
        {
            LogHelper.Log("[UserAction] Primary answer will run manual multilang recognition");
            await RecognizeMultilangNowAsync(null);
            return;
        }

        LogHelper.Log("[UserAction] Primary answer request started from current chat");
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true, useKnowledge: null);
    }

    /// <summary>
    /// Follows the same path as the primary action, but every branch passes useKnowledge true.
    /// </summary>
    private async Task KnowledgeActionButtonOnClick()
    {
        LogHelper.Log("[UserAction] Knowledge answer button clicked");
        if (_chatMessageHandler is null || _answerProcessor is null)
        {
            LogHelper.Log("[UserAction] Knowledge answer skipped: chat or answer processor is not ready");
            return;
        }

        if (await HandleQuestionInputAsync(knowledgeRequested: true))
        {
            return;
        }

        var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(forceReloadFromFile: true);
        if (runtimeConfig.SttModel == SttModel.MULTI_LANG)
        {
            LogHelper.Log("[UserAction] Knowledge answer will run manual multilang recognition");
            await RecognizeMultilangNowAsync(useKnowledge: true);
            return;
        }

        LogHelper.Log("[UserAction] Knowledge answer request started from current chat");
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true, useKnowledge: true);
    }

    private async Task RecognizeMultilangNowAsync(bool? useKnowledge)
    {
        LogHelper.Log($"[UserAction] Recognize now requested. useKnowledge={useKnowledge?.ToString() ?? "default"}");
        if (_chatMessageHandler is null || _sttRestService is null || _templateProvider is null)
        {
            LogHelper.Log("[UserAction] Recognize now skipped: services are not ready");
            return;
        }

        // These flags are set before the request so that code reading the handler can tell the
        // text came from recognize-now. UseKnowledgeFromRecognizeNow is later consumed by
        // ProcessAnswerWithoutUpdatingTime.
        _chatMessageHandler.TextFromRecognizeNow = true;
        _chatMessageHandler.UseKnowledgeFromRecognizeNow = useKnowledge;
        _recordingStatusController?.ResetRecordingTimer();
        try
        {
            // With ConfigureAwait(false), the continuation and the catch block may not run on the
            // UI thread.
            await _sttRestService.RecognizeNowAsync(_templateProvider).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // On failure both flags are reset, so a later answer does not pick up a stale
            // recognize-now origin or knowledge choice. The formatted error is then shown as a
            // system message.
            LogHelper.Log("Recognize now failed: " + exception);
            _chatMessageHandler.TextFromRecognizeNow = false;
            _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(exception), SystemMessageType.Error);
        }
    }

    private Task ProcessAnswerWithoutUpdatingTime()
    {
        LogHelper.Log("[ProgramAction] Processing answer without updating time");
        if (_chatMessageHandler == null)
        {
            LogHelper.Log("[ProgramAction] Processing answer skipped: chat is not ready");
            return Task.CompletedTask;
        }

        // The knowledge choice is read once and cleared, so it applies to a single answer. Null
        // means the handler's default knowledge behaviour.
        var useKnowledge = _chatMessageHandler.UseKnowledgeFromRecognizeNow;
        if (useKnowledge.HasValue)
        {
            _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
        }

        // Runs the answer through UiSafe.Do at default priority. The last argument is a delegate
        // that returns a completed task.
        return UiSafe.Do(() => _chatMessageHandler.ProcessAnswerAsync(manualRequest: true, useKnowledge: useKnowledge), default(DispatcherPriority), static () => Task.CompletedTask);
    }

    private void ToggleRecognizeMode()
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(forceReloadFromFile: true);
        // Two-state toggle: anything other than AUTO becomes AUTO.
        var nextValue = config.RecognizeMode == RecognizeMode.AUTO ? RecognizeMode.MANUAL : RecognizeMode.AUTO;
        LogHelper.Log($"[UserAction] Toggle recognize mode. from={config.RecognizeMode}, to={nextValue}");
        // The setting is saved first, then applied to runtime with the new recognize mode and the
        // unchanged advisor mode.
        AppState.Config.SetString("RecognizeMode", nextValue.ToString());
        AppState.Config.Save();
        ApplyAnswerModeRuntimeSettings(nextValue, config.AdvisorMode);
    }

    private void ToggleAdvisorMode()
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(forceReloadFromFile: true);
        // ON_BUTTON becomes AUTO, and any other value becomes ON_BUTTON.
        var nextValue = config.AdvisorMode == AdvisorMode.ON_BUTTON ? AdvisorMode.AUTO : AdvisorMode.ON_BUTTON;
        LogHelper.Log($"[UserAction] Toggle advisor mode. from={config.AdvisorMode}, to={nextValue}");
        AppState.Config.SetString("AdvisorMode", nextValue.ToString());
        AppState.Config.Save();
        ApplyAnswerModeRuntimeSettings(config.RecognizeMode, nextValue);
    }

    private void ToggleAnswerModePopup()
    {
        UiSafe.Do(AnswerModePopup, () =>
        {
            AnswerModeHintPopup.IsOpen = false;
            SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
            // The popup opens only if it was closed both when the press began and now. For
            // example, if it was open at press time it ends closed, even if it already closed
            // between the press and the click. The flag is then reset so the next click starts
            // clean.
            AnswerModePopup.IsOpen = !_answerModePopupOpenBeforeHeaderClick && !AnswerModePopup.IsOpen;
            _answerModePopupOpenBeforeHeaderClick = false;
        });
    }

    /// <summary>
    /// Always opens the popup, closes the hint first and anchors it to the active header button, so
    /// the next header click starts clean.
    /// </summary>
    internal void OpenAnswerModePopupForTraining()
    {
        UiSafe.Do(AnswerModePopup, () =>
        {
            AnswerModeHintPopup.IsOpen = false;
            SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
            AnswerModePopup.IsOpen = true;
            _answerModePopupOpenBeforeHeaderClick = false;
        });
    }

    internal void CloseAnswerModePopupForTraining()
    {
        UiSafe.Do(AnswerModePopup, () =>
        {
            AnswerModePopup.IsOpen = false;
            AnswerModeHintPopup.IsOpen = false;
            _answerModePopupOpenBeforeHeaderClick = false;
        });
    }

    /// <summary>
    /// PointerPressed fires before Click and records whether the popup was open, which
    /// ToggleAnswerModePopup needs to decide whether to open it.
    /// </summary>
    private void WireAnswerModeHeaderButton(Button button)
    {
        button.PointerEntered += (_, _) => ShowAnswerModeHint(button);
        button.PointerExited += (_, _) => HideAnswerModeHint();
        button.PointerPressed += (_, _) =>
        {
            HideAnswerModeHint();
            _answerModePopupOpenBeforeHeaderClick = AnswerModePopup.IsOpen;
        };
        button.Click += (_, _) => ToggleAnswerModePopup();
    }

    /// <summary>
    /// The mini header button is used only when unified colour design and mini interface mode are
    /// both on.
    /// </summary>
    private Button GetActiveAnswerModeHeaderButton() =>
        ApplicationAppearanceSettings.UseUnifiedColorDesign && _miniInterfaceMode
            ? MiniAnswerModeHeaderButton
            : AnswerModeHeaderButton;

    /// <summary>
    /// Both popups share one anchor so the hint and the popup appear at the same header button.
    /// </summary>
    private void SetAnswerModePopupPlacementTarget(Control? target)
    {
        AnswerModePopup.PlacementTarget = target;
        AnswerModeHintPopup.PlacementTarget = target;
    }

    private void ShowAnswerModeHint(Control placementTarget)
    {
        SetAnswerModePopupPlacementTarget(placementTarget);
        // The shouldShow predicate is false while the answer-mode popup is open.
        _popupHintController.Show(
            AnswerModeHintPopup,
            placementTarget,
            shouldShow: () => !AnswerModePopup.IsOpen);
    }

    private void HideAnswerModeHint() => PopupHintController.Hide(AnswerModeHintPopup);

    private void WireActionButtonHint(
        Control control,
        string text,
        PlacementMode placement,
        double horizontalOffset,
        double verticalOffset,
        bool allowDisabled = false)
    {
        // Wraps the fixed text in a lambda so both overloads share one wiring path.
        WireActionButtonHint(
            control,
            () => text,
            placement,
            horizontalOffset,
            verticalOffset,
            allowDisabled);
    }

    private void WireActionButtonHint(
        Control control,
        Func<string> textProvider,
        PlacementMode placement,
        double horizontalOffset,
        double verticalOffset,
        bool allowDisabled = false)
    {
        // textProvider is called on each hover, so the hint text reflects the state at that
        // moment.
        control.PointerEntered += (_, _) => ShowActionButtonHint(
            control,
            textProvider(),
            placement,
            horizontalOffset,
            verticalOffset,
            allowDisabled);
        control.PointerExited += (_, _) => HideActionButtonHint();
        control.PointerPressed += (_, _) => HideActionButtonHint();
    }

    private void ShowActionButtonHint(
        Control control,
        string text,
        PlacementMode placement,
        double horizontalOffset,
        double verticalOffset,
        bool allowDisabled)
    {
        // AdjustVelbedexHintPlacement may change the placement and offsets through ref before the
        // lambda below captures them.
        AdjustVelbedexHintPlacement(control, ref placement, ref horizontalOffset, ref verticalOffset);
        _popupHintController.Show(
            ActionButtonHintPopup,
            control,
            () =>
            {
                // The captured values are set on the shared hint popup each time, because one
                // popup serves every action button.
                ActionButtonHintPopup.PlacementTarget = control;
                ActionButtonHintPopup.Placement = placement;
                ActionButtonHintPopup.HorizontalOffset = horizontalOffset;
                ActionButtonHintPopup.VerticalOffset = verticalOffset;
                UiSafe.Do(ActionButtonHintText, () => ActionButtonHintText.Text = text);
            },
            allowDisabled);
    }

    private void HideActionButtonHint() => PopupHintController.Hide(ActionButtonHintPopup);

    private void WireHelperButtonHint(Button button, string text)
    {
        button.PointerEntered += (_, _) => ShowHelperButtonHint(button, text);
        button.PointerExited += (_, _) => HideHelperButtonHint();
        button.PointerPressed += (_, _) => HideHelperButtonHint();
    }

    private void ShowHelperButtonHint(Button button, string text)
    {
        _popupHintController.Show(
            HelperButtonHintPopup,
            button,
            () =>
            {
                // A horizontal panel puts the hint above the button, shifted up 6. A vertical
                // panel puts it to the left, shifted left 6. The hint is shown only while the
                // panel is visible.
                var isHorizontal = HelperButtonsPanel.Orientation == Orientation.Horizontal;
                HelperButtonHintPopup.PlacementTarget = button;
                HelperButtonHintPopup.Placement = isHorizontal ? PlacementMode.Top : PlacementMode.Left;
                HelperButtonHintPopup.HorizontalOffset = isHorizontal ? 0 : -6;
                HelperButtonHintPopup.VerticalOffset = isHorizontal ? -6 : 0;
                HelperButtonHintText.Text = text;
            },
            shouldShow: () => HelperButtonsPanel.IsVisible);
    }

    private void HideHelperButtonHint() => PopupHintController.Hide(HelperButtonHintPopup);
}
