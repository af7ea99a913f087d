/*
 * Rearranges the main window into the Velbedex layout and runs its header toolbar and right-click
 * radial menu; most entry points return at once unless UsesVelbedexLayout is set.
 * InitializeVelbedexLayout moves existing controls out of their panels into Velbedex surfaces and
 * a scrollable toolbar strip, then wires the workspace, the toolbar toggle and the hover hints.
 * Right presses are caught in the tunnel phase and open a VelbedexMenuWindow built from whichever
 * header controls are visible and enabled. _velbedexMenuWindow and _velbedexToolbarVisibleOverride
 * are the shared state: one keeps a second menu from opening, the other holds the saved toolbar
 * visibility that wins over the height rule.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.VisualTree;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Data.Converters;
using Avalonia.Collections;
using Avalonia.Media.Transformation;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvalin.Avalonia.Controls;
using static Melvalin.Avalonia.AppState;
using Avalonia.Controls.Converters;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        private void InitializeVelbedexLayout()
        {
            // Every later step depends on this one, so in the standard layout no control is moved
            // and no handler is attached.
            if (!UsesVelbedexLayout)
                return;

            InitializeVelbedexIcons();
            SettingsButton.IsVisible = false;
            VelbedexBrandButton.Click += SettingsButton_OnOnClick;
            MoveControlToBorder(MiniToggleStartButton, VelbedexStartSurface);
            MoveControlToBorder(MiniScreenshotButton, VelbedexScreenshotSurface);
            // Each of these is detached from its current Panel and appended to the toolbar in this
            // order, so the array order is the toolbar order; each one must currently sit in a
            // Panel or the cast in MoveControlToPanel throws.
            Control[] contextControls =
            [
                QuestionInputAiModelButton,
                QuestionInputAiModelEffortComboBox,
                TemplateComboBox,
                MiniAnswerModeHeaderButton,
                MiniToggleAudioSourceButton,
                MiniAskedQuestionsToggleButton,
                HeaderTabSwitchButton,
                HeaderTransparencyPanel,
                SessionNameButton
            ];
            foreach (Control control in contextControls)
            {
                MoveControlToPanel(control, VelbedexToolbarControls);
                control.Classes.Add("velbedex-context-tool");
            }
            VelbedexPrimaryHeaderGrid.IsVisible = true;
            HeaderControls.IsVisible = false;
            VelbedexToolbarPanel.IsVisible = true;
            MoveControlToPanel(QuestionInputAiModelPopup, VelbedexToolbarControls);
            MoveControlToPanel(AnswerModePopup, VelbedexToolbarControls);
            MoveControlToPanel(AnswerModeHintPopup, VelbedexToolbarControls);

            // The old icon is cleared from the button before it is reused, since an Avalonia
            // control can have only one parent; the status panel is removed from its parent for
            // the same reason before both go into the new session content.
            Control originalMiniStartIcon = (Control)MiniToggleStartButton.Content!;
            MiniToggleStartButton.Content = null;
            ((Panel)MiniRecordingStatusPanel.Parent!).Children.Remove(MiniRecordingStatusPanel);
            _velbedexSessionButtonContent = new VelbedexSessionButtonContent(originalMiniStartIcon, MiniRecordingStatusPanel, MiniRecordingSecondsTextBlock);
            MiniToggleStartButton.Content = _velbedexSessionButtonContent;
            // Registered for the tunnel phase with handledEventsToo set, so the window sees a
            // right press before any child, even one that marks the event handled.
            AddHandler(PointerPressedEvent, VelbedexContextMenuOnPointerPressed, RoutingStrategies.Tunnel, true);
            // A menu still open when the window closes would otherwise outlive it.
            Closed += (_, _) => _velbedexMenuWindow?.Close();
            // The input row collapses to one star column, so the counter shares column 0 with the
            // text box and is right-aligned over it.
            QuestionInputRow.ColumnDefinitions = new ColumnDefinitions("*");
            Grid.SetColumn(QuestionInputTextBox, 0);
            Grid.SetColumn(QuestionCounterText, 0);
            QuestionCounterText.HorizontalAlignment = HorizontalAlignment.Right;
            QuestionInputAiModelPopup.Placement = PlacementMode.Bottom;
            QuestionInputAiModelPopup.VerticalOffset = 5;
            InitializeVelbedexWorkspace();
            InitializeVelbedexToolbarToggle();
            WireVelbedexToolbarHints();
        }
        /// <summary>
        /// Shrinks the header to 44 pixels and forces one control height on the listed controls and
        /// on every Button found anywhere inside the toolbar strip, then reflows for the current
        /// window size.
        /// </summary>
        private void ApplyVelbedexCompactHeaderChrome()
        {
            if (!UsesVelbedexLayout)
                return;

            HeaderBar.Height = 44;
            HeaderBar.BorderThickness = new Thickness(0);
            Control[] itemsToResize =
            [
                HeaderControls,
                StandardHeaderControls,
                WindowButtonsPanel,
                MiniHeaderControls,
                MiniShotContainerHost,
                SettingsButton,
                MiniToggleStartButton,
                MiniScreenshotButton,
                VelbedexToolbarToggleButton,
                QuestionInputAiModelButton,
                QuestionInputAiModelEffortComboBox,
                TemplateComboBox,
                SessionNameButton,
                ScreenRecordingIndicatorPanel,
                CpuUsagePanel,
                ResizeButton,
                RestoreButton,
                CloseButton
            ];

            foreach (Control control in itemsToResize.Concat(VelbedexToolbarControls.GetLogicalDescendants().OfType<Button>()))
            {
                ApplyControlHeight(control, VelbedexHeaderControlHeight);
                // A Grid used as a button's content, or as a border's child, gets the same height
                // so the inner layout cannot push the control taller.
                if (control is Button { Content: Grid buttonGrid })
                    ApplyControlHeight(buttonGrid, VelbedexHeaderControlHeight);
                else if (control is Border { Child: Grid borderGrid })
                    ApplyControlHeight(borderGrid, VelbedexHeaderControlHeight);
            }

            if (CpuUsagePanel.Child is Grid cpuGrid)
            {
                cpuGrid.RowDefinitions = new RowDefinitions("Auto,*");
            }

            foreach (Button button in new[] { MiniToggleStartButton, MiniScreenshotButton })
            {
                // Width NaN means automatic width; with no min or max and stretch alignment, the
                // start and screenshot buttons fill whichever surface border they were moved into.
                button.Width = double.NaN;
                button.MinWidth = 0;
                button.MaxWidth = double.PositiveInfinity;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.Padding = new Thickness(8, 0);
                button.CornerRadius = new CornerRadius(8);
            }

            UpdateVelbedexResponsiveLayout(Bounds.Size);
        }

        /// <summary>
        /// Picker text is one point below the given size, never under 10, and in the Velbedex
        /// layout never over 16: 20 gives 19 then 16; 8 gives 7 then 10; outside Velbedex 20 gives
        /// 19.
        /// </summary>
        private static double GetModelPickerFontSize(double fontSize)
        {
            double pickerFontSize = Math.Max(10, fontSize - 1);
            if (!UsesVelbedexLayout)
                return pickerFontSize;

            return Math.Min(16, pickerFontSize);
        }

        /// <summary>
        /// Without an index the control is appended. Moving within the same panel to a later slot
        /// needs one less, because removing the control first shifts later children down: a control
        /// at 1 sent to 3 lands at 2. A null index fails the comparison and stays null.
        /// </summary>
        private static void MoveControlToPanel(Control control, Panel destination, int? index = null)
        {
            var source = (Panel)control.Parent!;
            int currentIndex = source.Children.IndexOf(control);
            source.Children.Remove(control);
            if (ReferenceEquals(source, destination) && index > currentIndex)
                index--;

            destination.Children.Insert(index ?? destination.Children.Count, control);
        }

        /// <summary>
        /// Whatever child the border held before is replaced.
        /// </summary>
        private static void MoveControlToBorder(Control control, Border destination)
        {
            ((Panel)control.Parent!).Children.Remove(control);
            destination.Child = control;
        }

        /// <summary>
        /// Hint text is passed as lambdas, so language and tab are read when the hint shows, not
        /// when it is wired.
        /// </summary>
        private void WireVelbedexToolbarHints()
        {
            if (!UsesVelbedexLayout)
                return;

            WireActionButtonHint(HeaderTabSwitchButton, () => UiText.Get(_currentLanguage, _selectedMainTab == MainTabKind.Notes ? "chat_tab" : "notes_label"), PlacementMode.Bottom, 0, 4, false);
            WireActionButtonHint(SettingsButton, () => UiText.Get(_currentLanguage, "settings_window_title"), PlacementMode.Bottom, 0, 4, false);
            WireActionButtonHint(VelbedexToolbarToggleButton, GetVelbedexToolbarToggleDescription, PlacementMode.Bottom, 0, 4, false);
        }

        /// <summary>
        /// The geometry follows the selected tab, like the tab-switch hint, which names the tab the
        /// button switches to; the accessible name comes from the caller.
        /// </summary>
        private void UpdateVelbedexTabSwitchIcon(string accessibleName)
        {
            UiSafe.Do(HeaderTabSwitchButton, () =>
            {
                HeaderTabSwitchButton.Content = VelbedexTabSwitchIcon;
                VelbedexTabSwitchIconPath.Data = Geometry.Parse(_selectedMainTab == MainTabKind.Notes
                    ? "M4,4 H20 A2,2 0 0 1 22,6 V16 A2,2 0 0 1 20,18 H9 L4,22 V18 A2,2 0 0 1 2,16 V6 A2,2 0 0 1 4,4 Z M7,9 H17 M7,13 H14"
                    : "M12,3 H5 A2,2 0 0 0 3,5 V19 A2,2 0 0 0 5,21 H19 A2,2 0 0 0 21,19 V12 M17,3 A2.12,2.12 0 0 1 20,6 L11,15 L7,16 L8,12 Z M15,5 L18,8");
                AutomationProperties.SetName(HeaderTabSwitchButton, accessibleName);
                HeaderTabSwitchButton.IsVisible = true;
            });
        }

        /// <summary>
        /// Only primary toolbar controls are changed: hints drop 4 pixels below the control with no
        /// horizontal shift. The model button and effort box count by reference whatever their
        /// visual ancestors.
        /// </summary>
        private void AdjustVelbedexHintPlacement(Control control, ref PlacementMode placement, ref double horizontalOffset, ref double verticalOffset)
        {
            if (!UsesVelbedexLayout)
                return;

            bool primaryToolbarControl = control.GetVisualAncestors().Contains(VelbedexPrimaryHeaderGrid)
                || ReferenceEquals(control, QuestionInputAiModelButton)
                || ReferenceEquals(control, QuestionInputAiModelEffortComboBox);
            if (!primaryToolbarControl)
                return;

            placement = PlacementMode.Bottom;
            horizontalOffset = 0;
            verticalOffset = 4;
        }

        /// <summary>
        /// Turns a vertical wheel delta over the toolbar into horizontal scrolling. Each 120 units
        /// is one notch, with at least one step, and each step moves 38 pixels; positive delta
        /// moves left. Delta 240 moves 76 left; delta 60 still moves 38. The offset is clamped to
        /// zero and extent minus viewport. Returns false when nothing was consumed.
        /// </summary>
        private bool TryHandleVelbedexToolbarWheel(Point windowPoint, int delta)
        {
            if (!UsesVelbedexLayout || delta == 0 || !VelbedexToolbarScrollViewer.IsEffectivelyVisible || !IsVisualUnderPoint(VelbedexToolbarScrollViewer, windowPoint))
                return false;

            double wheelSteps = Math.Max(1, Math.Abs(delta) / 120.0);
            double maximumOffset = Math.Max(0, VelbedexToolbarScrollViewer.Extent.Width - VelbedexToolbarScrollViewer.Viewport.Width);
            Vector currentOffset = VelbedexToolbarScrollViewer.Offset;
            double newX = Math.Clamp(currentOffset.X - (Math.Sign(delta) * 38 * wheelSteps), 0, maximumOffset);
            VelbedexToolbarScrollViewer.Offset = new Vector(newX, currentOffset.Y);
            return true;
        }

        private void VelbedexContextMenuOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only right presses open the menu; left presses pass through.
            if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                return;

            Point point = e.GetPosition(this);
            // The screenshot button is left alone here so its own right-press behaviour runs.
            if (IsVisualUnderPoint(MiniScreenshotButton, point))
                return;

            e.Handled = TryShowVelbedexMenu(point);
        }

        /// <summary>
        /// Returns true whenever the layout is active, so a right press is also swallowed while a
        /// menu is already open. The copy action is taken from the message under the point now,
        /// before the async menu opens.
        /// </summary>
        private bool TryShowVelbedexMenu(Point point)
        {
            if (!UsesVelbedexLayout)
                return false;

            if (!IsVisualUnderPoint(MiniScreenshotButton, point) && _velbedexMenuWindow == null)
            {
                Action? copyMessage = _chatMessageHandler?.CreateMessageCopyAction(point);
                SafeTask.FireAndForget(() => ShowVelbedexMenuAsync(point, copyMessage), "MainWindow.VelbedexMenu");
            }
            return true;
        }

        private async Task ShowVelbedexMenuAsync(Point point, Action? copyMessage)
        {
            // Input capture, hints, combo drop-downs and the toolbar popups are closed first so
            // none stays open over the menu.
            ClearQuestionInputCapture();
            HideActionButtonHint();
            HideHelperButtonHint();

            _protectedComboBoxController.CloseActive();
            AnswerModePopup.IsOpen = false;
            QuestionInputAiModelPopup.IsOpen = false;

            var menu = new VelbedexMenuWindow();
            // Set before awaiting, so further right presses and the window's Closed handler see
            // the open menu.
            _velbedexMenuWindow = menu;
            Action? selectedAction;
            try
            {
                menu.Configure(this.PointToScreen(point), BuildVelbedexMenuItems(menu, copyMessage), MenuText("Закрыть", "Close"));
                selectedAction = await menu.ShowMenuAsync(this);
            }
            finally
            {
                menu.Close();
                _velbedexMenuWindow = null;
            }
            // The chosen action runs only after the menu window is closed and the field cleared.
            selectedAction?.Invoke();
        }

        /// <summary>
        /// Item order follows the calls below. Items do not run their action directly: each hands
        /// it to menu.Complete, and ShowVelbedexMenuAsync invokes the action that ShowMenuAsync
        /// returns.
        /// </summary>
        private IReadOnlyList<RadialMenuItem> BuildVelbedexMenuItems(VelbedexMenuWindow menu, Action? copyMessage)
        {
            var items = new List<RadialMenuItem>();
            void addControl(Control? control, string fallback, OutlineIconKind fallbackIcon, Action action, Action? secondaryAction = null)
            {
                // Controls that are hidden, disabled or null add no item, so the menu mirrors what
                // the toolbar currently offers.
                if (control?.IsVisible != true || control.IsEnabled != true)
                    return;
                items.Add(VelbedexMenuWindow.CreateMenuItem(control, fallback, fallbackIcon, () => menu.Complete(action), secondaryAction == null ? null : () => menu.Complete(secondaryAction)));
            }

            addControl(QuestionInputAiModelButton, MenuText("Модель ИИ", "AI model"), OutlineIconKind.Brain, () => QuestionInputAiModelButton_OnOnClick(QuestionInputAiModelButton, new RoutedEventArgs()));
            addControl(QuestionInputAiModelEffortComboBox, MenuText("Мышление", "Thinking"), OutlineIconKind.Sparkles, () => QuestionInputAiModelEffortComboBox.IsDropDownOpen = true);
            addControl(TemplateComboBox, MenuText("Промпт", "Prompt"), OutlineIconKind.Clipboard, () => TemplateComboBox.IsDropDownOpen = true);
            addControl(SessionNameButton, MenuText("Компания", "Company"), OutlineIconKind.Building, () => CompanyPromptEditor.Activate());
            // The audio source item does not go through addControl; it needs the button visible
            // and a controller present.
            if (MiniToggleAudioSourceButton.IsVisible && _audioSourceToggleController is { } audioController)
                items.Add(new RadialMenuItem(MenuText("Источник звука", "Audio source"), OutlineIconKind.Volume, () => menu.Complete(() => audioController.Activate(SilenceDetectionService.CanHandleFirstEvent)), true));
            addControl(MiniAskedQuestionsToggleButton, MenuText("Заданные вопросы", "Asked questions"), OutlineIconKind.Clipboard, ToggleAskedQuestionsWindowByHeader);
            addControl(MiniAnswerModeHeaderButton, MenuText("Режим ответов", "Answer mode"), OutlineIconKind.Brain, () => AnswerModePopup.IsOpen = !AnswerModePopup.IsOpen);
            addControl(MiniShowHistoryButton, MenuText("История сессии", "Session history"), OutlineIconKind.History, () => ShowHistoryButton_Click(MiniShowHistoryButton, new RoutedEventArgs()));
            addControl(HeaderTabSwitchButton, MenuText(_selectedMainTab == MainTabKind.Notes ? "Чат" : "Заметки", _selectedMainTab == MainTabKind.Notes ? "Chat" : "Notes"), OutlineIconKind.Scroll, () => SelectMainTab(_selectedMainTab == MainTabKind.Notes ? MainTabKind.Chat : MainTabKind.Notes));
            // Code review is the only item given a secondary action, which opens the entry menu
            // instead of starting a review.
            addControl(MiniCodeReviewButton, MenuText("Код-ревью", "Code review"), OutlineIconKind.Code, () => _ = StartCodeReviewFromAsync(MiniCodeReviewButton), () => ShowCodeReviewEntryMenu(MiniCodeReviewButton));
            addControl(MiniPasteFromClipboardButton, MenuText("Шот из буфера", "Paste screenshot"), OutlineIconKind.Clipboard, () => _ = PasteScreenshotFromClipboardAsync());
            addControl(MiniUpdateButton, MenuText("Обновление", "Update"), OutlineIconKind.Download, () => _ = StartUpdatePipelineAsync());
            // The copy item is always added; its last argument is false when no message copy
            // action was found at the point.
            items.Add(new RadialMenuItem(MenuText("Копировать", "Copy message"), OutlineIconKind.Copy, () => menu.Complete(() => copyMessage?.Invoke()), copyMessage != null));

            return items;
        }

        /// <summary>
        /// Chooses between the two literals given by the caller, not through UiText.
        /// </summary>
        private string MenuText(string russian, string english)
        {
            return IsRussianLanguage(_currentLanguage) ? russian : english;
        }

        /// <summary>
        /// A blank or missing stored value leaves the override null, which means the toolbar
        /// follows window height.
        /// </summary>
        private void InitializeVelbedexToolbarToggle()
        {
            if (!string.IsNullOrWhiteSpace(AppState.Config.GetString(VelbedexToolbarVisibleKey, "")))
            {
                _velbedexToolbarVisibleOverride = AppState.Config.GetBool(VelbedexToolbarVisibleKey, false);
            }

            VelbedexToolbarToggleButton.Click += (_, _) =>
            {
                HideActionButtonHint();
                // The new value is the opposite of what is shown now, so one click always flips
                // the visible state and makes it a saved override that the height rule no longer
                // changes.
                _velbedexToolbarVisibleOverride = !VelbedexToolbarPanel.IsVisible;
                AppState.Config.SetBool(VelbedexToolbarVisibleKey, _velbedexToolbarVisibleOverride.Value);
                AppState.Config.Save();
                // Bounds is zero before the first layout pass, so the Height property is used
                // then.
                UpdateVelbedexToolbarVisibility(Bounds.Height > 0 ? Bounds.Height : Height);
            };
            UpdateVelbedexToolbarVisibility(Bounds.Height > 0 ? Bounds.Height : Height);
        }

        /// <summary>
        /// A saved override wins; otherwise the toolbar shows at heights of 300 or more, so 280
        /// hides it and 300 shows it.
        /// </summary>
        private void UpdateVelbedexToolbarVisibility(double height)
        {
            bool shouldBeVisible = _velbedexToolbarVisibleOverride ?? height >= 300;
            if (!shouldBeVisible && VelbedexToolbarPanel.IsVisible)
            {
                // Popups and drop-downs opened from the toolbar are closed before it is hidden,
                // only when it goes from shown to hidden.
                QuestionInputAiModelPopup.IsOpen = false;
                AnswerModePopup.IsOpen = false;
                AnswerModeHintPopup.IsOpen = false;
                QuestionInputAiModelEffortComboBox.IsDropDownOpen = false;
                TemplateComboBox.IsDropDownOpen = false;
            }
            VelbedexToolbarPanel.IsVisible = shouldBeVisible;
            UpdateVelbedexToolbarToggleAppearance();
        }

        private string GetVelbedexToolbarToggleDescription()
        {
            // The text names the action the click would take: the hide hint while the toolbar is
            // shown.
            return UiText.Get(_currentLanguage, VelbedexToolbarPanel.IsVisible ? "velbedex_toolbar_hide_hint" : "velbedex_toolbar_show_hint");
        }

        private void UpdateVelbedexToolbarToggleAppearance()
        {
            UiSafe.Do(VelbedexToolbarToggleButton, () =>
            {
                // Chevron up while the toolbar is shown, down while hidden; the accessible name is
                // refreshed with the same description as the hint.
                VelbedexToolbarToggleIcon.Kind = VelbedexToolbarPanel.IsVisible ? OutlineIconKind.ChevronUp : OutlineIconKind.ChevronDown;
                AutomationProperties.SetName(VelbedexToolbarToggleButton, GetVelbedexToolbarToggleDescription());
            });
        }
    }
