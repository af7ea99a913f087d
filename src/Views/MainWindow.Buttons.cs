/*
 * Wires the main window's buttons to their actions: screenshot and clipboard capture, answer-mode
 * and history buttons, hover hints, answer clarification buttons, the answer-model picker and the
 * tab-switch icon. Most helpers attach handlers once per control. The handlers then route into
 * shared services such as the screenshot service and the hover action controller. Several hint
 * handlers use tunnelling pointer presses so that a hint is hidden before the control itself
 * handles the press. The model picker and the clarification panel are rebuilt from supplied state
 * rather than updated piecemeal.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        /// <summary>
        /// One helper serves the screenshot, code-review and clipboard buttons; the two flags
        /// choose the branch when Click fires.
        /// </summary>
        private void AttachShotButtonHandlers(Button button, bool reviewCode, bool pasteFromClipboard)
        {
            button.Click += async (_, _) =>
            {
                HideResizeHint();
                // Clipboard buttons return here, so the selection setting in AppState only affects
                // the regular screenshot path.
                if (pasteFromClipboard)
                {
                    LogHelper.Log($"[UserAction] Paste screenshot from clipboard clicked. reviewCode={reviewCode}");
                    await _screenShotService.ProcessClipboardAsync(button);
                    return;
                }
                LogHelper.Log($"[UserAction] Screenshot button clicked. bySelection={AppState.ScreenShotBySelection}, reviewCode={reviewCode}");
                await _screenShotService.ProcessScreenShot(button, AppState.ScreenShotBySelection, reviewCode);
            };
            // Tunnel routing runs this on the preview phase, before the button's own press
            // handling, and every press is forwarded regardless of which pointer button was used.
            button.AddHandler(PointerPressedEvent, async (object sender, PointerPressedEventArgs e) =>
            {
                await HandleShotRightClickAsync(e, button, reviewCode);
            }, RoutingStrategies.Tunnel);
        }

        private void ApplyQuestionInputAiModelSelectorVisibility(bool showSelector)
        {
            QuestionInputAiModelButton.IsVisible = showSelector;
            // Hiding the selector also closes its popup and hides the effort box, so neither stays
            // on screen without its button.
            if (!showSelector)
            {
                QuestionInputAiModelPopup.IsOpen = false;
                QuestionInputAiModelEffortComboBox.IsVisible = false;
            }
        }

        private void ApplyQuestionInputAiModelState(IReadOnlyList<AiModelDto> models, bool loaded, List<AnswerModelComboOption> options, string currentModel, List<AnswerModelEffortComboOption> effortOptions, string currentEffort, bool showEffort)
        {
            // Matching is case-insensitive; when nothing matches, selected is null and the display
            // name is taken for a null model.
            AnswerModelComboOption selected = options.FirstOrDefault(x => string.Equals(x.AiModel, currentModel, StringComparison.OrdinalIgnoreCase));
            AnswerModelEffortComboOption selectedEffort = effortOptions.FirstOrDefault(x => string.Equals(x.Value, currentEffort, StringComparison.OrdinalIgnoreCase));
            // The flag stays set only while the controls are repopulated; the finally block clears
            // it even if a step throws.
            _syncingAnswerModelComboBox = true;
            try
            {
                _answerModelOptions = options;
                _selectedAnswerModelOption = selected;
                QuestionInputAiModelText.Text = AiModelPresentation.GetDisplayName(selected?.AiModel);
                QuestionInputAiModelPopupTitle.Text = string.Equals(_currentLanguage, "ru", StringComparison.OrdinalIgnoreCase) ? "Модель для ответов" : "Answer model";
                QuestionInputAiModelStatisticsButtonText.Text = IsRussianLanguage(_currentLanguage) ? "Статистика моделей" : "Model statistics";
                // The picker button is usable only once models are loaded and at least one exists;
                // loaded with an empty list still disables it.
                QuestionInputAiModelButton.IsEnabled = loaded && models.Count > 0;
                QuestionInputAiModelEffortComboBox.ItemsSource = effortOptions;
                QuestionInputAiModelEffortComboBox.SelectedItem = selectedEffort;
                QuestionInputAiModelEffortComboBox.IsVisible = showEffort;
                QuestionInputAiModelEffortComboBox.IsEnabled = showEffort;
                // Fitting runs after the texts are assigned so that it measures the new content.
                double fontSize = GetModelPickerFontSize(_currentVisualSettings.FontSize);
                TextBlockTextFitter.Fit(QuestionInputAiModelText, fontSize);
                ComboBoxTextFitter.FitSelectedText(QuestionInputAiModelEffortComboBox, fontSize);
                RebuildAnswerModelMenu(options, selected);
            }
            finally
            {
                _syncingAnswerModelComboBox = false;
            }
        }

        private void AttachAnswerModeHeaderButtonHandlers(Button button)
        {
            button.PointerEntered += (_, _) => ShowAnswerModeHint(button);
            button.PointerExited += (_, _) => HideAnswerModeHint();
            button.AddHandler(PointerPressedEvent, (object sender, PointerPressedEventArgs e) =>
            {
                HideAnswerModeHint();
                // This is recorded on the tunnelling press, which runs before Click, so
                // ToggleAnswerModePopup can see the popup state from before this click.
                _answerModePopupOpenBeforeHeaderClick = AnswerModePopup.IsOpen;
            }, RoutingStrategies.Tunnel);
            button.Click += (_, _) => ToggleAnswerModePopup();
        }

        private void AttachActionButtonHint(Control control, Func<string> textProvider, PlacementMode placement, double horizontalOffset, double verticalOffset, bool allowDisabled)
        {
            // The text provider is called on each hover, so the hint reflects the current text
            // rather than the text at attach time.
            control.PointerEntered += (_, _) => ShowActionButtonHint(control, textProvider(), placement, horizontalOffset, verticalOffset, allowDisabled);
            control.PointerExited += (_, _) => HideActionButtonHint();
            control.AddHandler(PointerPressedEvent, (object sender, PointerPressedEventArgs e) => HideActionButtonHint(), RoutingStrategies.Tunnel);
        }

        private void AttachHelperButtonHint(Button button, string text)
        {
            button.PointerEntered += (_, _) => ShowHelperButtonHint(button, text);
            button.PointerExited += (_, _) => HideHelperButtonHint();
            button.AddHandler(PointerPressedEvent, (object sender, PointerPressedEventArgs e) => HideHelperButtonHint(), RoutingStrategies.Tunnel);
        }

        private void ConfigureHelperButtonHintPopup(Button button, string text)
        {
            // The hint follows the panel layout: a horizontal panel puts it 6 above the button, a
            // vertical one 6 to its left.
            bool horizontal = HelperButtonsPanel.Orientation == Orientation.Horizontal;
            HelperButtonHintPopup.PlacementTarget = button;
            HelperButtonHintPopup.Placement = horizontal ? PlacementMode.Top : PlacementMode.Left;
            HelperButtonHintPopup.HorizontalOffset = horizontal ? 0 : -6;
            HelperButtonHintPopup.VerticalOffset = horizontal ? -6 : 0;
            HelperButtonHintText.Text = text;
        }

        private void AttachHistoryButtonHandlers(Button button)
        {
            button.PointerEntered += (_, _) => ShowHistoryHint(button);
            button.PointerExited += (_, _) => HideHistoryHint();
            button.AddHandler(PointerPressedEvent, (object sender, PointerPressedEventArgs e) => HideHistoryHint(), RoutingStrategies.Tunnel);
            button.Click += (_, _) => ShowHiddenChatHistory();
        }

        private void SetShowHistoryHintPlacementTarget(Control placementTarget)
        {
            ShowHistoryHintPopup.PlacementTarget = placementTarget;
        }

        private void ApplyRequestModeIndicators(bool isSpeakerAutoMode, bool isMicrophoneAutoMode)
        {
            SpeakerRequestModeText.Text = isSpeakerAutoMode ? "А" : "Р";
            MicrophoneRequestModeText.Text = isMicrophoneAutoMode ? "А" : "Р";
            // If the service is null, null != true is true, so the buttons stay enabled; they are
            // disabled only while a multi-shot request is pending.
            bool enabled = _screenShotService?.HasPendingMultiShotRequest != true;
            SpeakerRequestModeButton.IsEnabled = enabled;
            MicrophoneRequestModeButton.IsEnabled = enabled;
            SpeakerRequestModePopupButton.IsEnabled = enabled;
            MicrophoneRequestModePopupButton.IsEnabled = enabled;
            SpeakerRequestModePopupText.Text = GetAnswerModePopupText(AudioSourceType.SPEAKER, isSpeakerAutoMode);
            MicrophoneRequestModePopupText.Text = GetAnswerModePopupText(AudioSourceType.MICROPHONE, isMicrophoneAutoMode);
        }

        private bool IsEnabledInteractiveVisualUnderPoint(Visual visual, Point windowPoint)
        {
            // Only effectively enabled and visible input elements count; a disabled control under the
            // pointer does not block window dragging.
            if (IsVisualUnderPoint(visual, windowPoint) && visual is InputElement inputElement && inputElement.IsEffectivelyEnabled && visual.IsEffectivelyVisible)
            {
                // Passing the enabled and visible checks is not enough; the final answer comes
                // from IsInteractiveVisualForWindowDrag.
                return IsInteractiveVisualForWindowDrag(visual);
            }
            return false;
        }

        /// <summary>
        /// Each of the six buttons may be null, so each one is set only if present, and the hover
        /// controller then refreshes its visuals.
        /// </summary>
        internal void ApplyShotButtonsEnabled(bool enable)
        {
            if (_screenshotButton != null)
            {
                _screenshotButton.IsEnabled = enable;
            }
            if (_codeReviewButton != null)
            {
                _codeReviewButton.IsEnabled = enable;
            }
            if (_pasteFromClipboardButton != null)
            {
                _pasteFromClipboardButton.IsEnabled = enable;
            }
            if (_miniScreenshotButton != null)
            {
                _miniScreenshotButton.IsEnabled = enable;
            }
            if (_miniCodeReviewButton != null)
            {
                _miniCodeReviewButton.IsEnabled = enable;
            }
            if (_miniPasteFromClipboardButton != null)
            {
                _miniPasteFromClipboardButton.IsEnabled = enable;
            }
            _hoverActionController?.ApplyVisualState();
        }

        private bool IsActiveItemUnderPoint<T>((Control Control, T Item) item, Point windowPoint) where T : class
        {
            // Entries with a null item are ignored; the control's own IsVisible and IsEnabled are
            // checked before hit-testing the point.
            return item.Item != null && item.Control.IsVisible && item.Control.IsEnabled && IsVisualUnderPoint(item.Control, windowPoint);
        }

        private void RebuildAnswerClarificationButtons(RuntimeConfiguration config)
        {
            ClearAnswerClarificationHover();
            // Buttons are unregistered from the hover controller before the panel is cleared, so
            // the controller keeps no entries for removed buttons.
            foreach (Button button in AnswerClarificationsPanel.Children.OfType<Button>().ToList())
            {
                _hoverActionController?.UnregisterButton(button);
            }
            AnswerClarificationsPanel.Children.Clear();
            string placement = RuntimeConfiguration.NormalizeAnswerClarificationsPlacement(config.AnswerClarificationsPlacement);
            bool questionInputHidden = !QuestionInputRow.IsVisible;
            // Alignment and margin are applied even when the panel ends up hidden, so they are
            // already correct when it next becomes visible.
            AnswerClarificationsPanel.HorizontalAlignment = ResolveAnswerClarificationsHorizontalAlignment(placement);
            AnswerClarificationsPanel.Margin = ResolveAnswerClarificationsMargin(placement, questionInputHidden);
            // With clarifications disabled or an empty list, the panel is hidden and no buttons
            // are built.
            bool visible = config.AnswerClarificationsEnabled && config.AnswerClarifications.Count > 0;
            AnswerClarificationsPanel.IsVisible = visible;
            if (!visible)
            {
                return;
            }
            foreach (AnswerClarificationModel clarification in config.AnswerClarifications)
            {
                AnswerClarificationsPanel.Children.Add(BuildAnswerClarificationButton(clarification, config.AnswerClarificationsOpacity));
            }
            // The enabled state and hover visuals are refreshed only after all buttons exist, so
            // they cover the whole new set.
            ApplyAnswerClarificationButtonsEnabledState();
            _hoverActionController?.ApplyVisualState();
        }

        private void AttachAnswerClarificationButtonHandlers(Button button, TextBlock textBlock, string title, string promptText, double restingOpacity)
        {
            ApplyAnswerClarificationBrushes(button, restingOpacity, false);
            // The label starts hidden and appears only while hovered; see
            // ApplyAnswerClarificationHoverVisuals.
            textBlock.Opacity = 0;
            button.PointerEntered += (_, _) => SetAnswerClarificationHoverState(button, title, restingOpacity, true);
            button.PointerExited += (_, _) => SetAnswerClarificationHoverState(button, title, restingOpacity, false);
            // The click does not await the request; the string passed to FireAndForget names this
            // call site.
            button.Click += (_, _) => SafeTask.FireAndForget(() => HandleAnswerClarificationAsync(promptText), "MainWindow.AnswerClarificationButtonOnClick");
        }

        private bool IsAnswerClarificationButtonUnderPoint(Button control, Point windowPoint)
        {
            // A button counts only if it carries the clarification class, has a string Tag, and is
            // visible, enabled and under the point.
            return control.Classes.Contains("answer-clarification-button") && control.Tag is string && control.IsVisible && control.IsEnabled && IsVisualUnderPoint(control, windowPoint);
        }

        private static void ApplyAnswerClarificationHoverVisuals(Button button, string text, double restingOpacity, bool isHovered)
        {
            // Button opacity is reset to 1, so the resting look depends on the brushes built from
            // restingOpacity, not on the button's own opacity.
            button.Opacity = 1;
            // Without an AnswerClarificationButtonState as DataContext, only the opacity reset
            // happens and the text stays untouched.
            if (button.DataContext is AnswerClarificationButtonState state)
            {
                ApplyAnswerClarificationBrushes(button, restingOpacity, isHovered);
                state.TextBlock.Text = text;
                state.TextBlock.Opacity = isHovered ? 1 : 0;
            }
        }

        private static Func<string, Task<string>> CreateBrowserTextProvider(ChromeWebSocketService chromeWebSocketService)
        {
            // Each call passes the mode through with a fixed 10000 and a default value as the last
            // argument.
            return mode => chromeWebSocketService.GetTextFromBrowserAsync(mode, 10000, default);
        }

        private void ApplyVelbedexTabSwitchIcon(string accessibleName)
        {
            HeaderTabSwitchButton.Content = VelbedexTabSwitchIcon;
            // The icon path is chosen by the selected tab: one geometry while Notes is selected,
            // the other for any other tab.
            VelbedexTabSwitchIconPath.Data = Geometry.Parse(_selectedMainTab == MainTabKind.Notes
                ? "M4,4 H20 A2,2 0 0 1 22,6 V16 A2,2 0 0 1 20,18 H9 L4,22 V18 A2,2 0 0 1 2,16 V6 A2,2 0 0 1 4,4 Z M7,9 H17 M7,13 H14"
                : "M12,3 H5 A2,2 0 0 0 3,5 V19 A2,2 0 0 0 5,21 H19 A2,2 0 0 0 21,19 V12 M17,3 A2.12,2.12 0 0 1 20,6 L11,15 L7,16 L8,12 Z M15,5 L18,8");
            AutomationProperties.SetName(HeaderTabSwitchButton, accessibleName);
            HeaderTabSwitchButton.IsVisible = true;
        }

        private void AddVelbedexTabSwitchMenuItem(List<RadialMenuItem> items, Control control, string label, OutlineIconKind icon, Action action, Action rightClick = null)
        {
            // Hidden controls get no menu entry; disabled ones are still added, carrying their
            // disabled state.
            if (!control.IsVisible)
            {
                return;
            }
            items.Add(new RadialMenuItem(label, icon, action, control.IsEnabled, rightClick));
        }

        private void CompleteVelbedexMenu(VelbedexMenuWindow menu, Button button)
        {
            // IsEnabled is checked when the callback runs, not when the menu is built; raising
            // ClickEvent runs the same Click handlers as a real click.
            menu.Complete(delegate { if (button.IsEnabled) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } });
        }

        public async Task AddMultishotByRightClickAsync(Button button, bool reviewCode)
        {
            // When the screenshot service is absent the call does nothing, so the hint and log
            // entry are skipped too.
            if (_screenShotService != null)
            {
                HideResizeHint();
                LogHelper.Log($"[UserAction] Add multishot by right click. reviewCode={reviewCode}");
                await _screenShotService.AddMultishotCaptureAsync(button, reviewCode);
            }
        }
    }
}
