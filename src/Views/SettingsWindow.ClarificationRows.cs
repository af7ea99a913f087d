using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Views
{
    public partial class SettingsWindow : ProtectedWindow
    {
        private Grid BuildClarificationRow(
            int index,
            Panel rows,
            TextBlock statusText,
            List<HotkeyActionConfig> hotkeyActions)
        {
            AnswerClarificationModel clarification = _answerClarifications[index]; 
            HotkeyActionConfig hotkeyAction = GetOrAddClarificationHotkeyAction(clarification, hotkeyActions);
            Grid row = new()
            {
                ColumnDefinitions = new ColumnDefinitions("64,130,*,150,32"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            row.Children.Add(CreateClarificationOrderControl(index, rows, statusText, hotkeyActions));

            TextBlock title = new()
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            UiSafe.Do(title, () => title.Text = clarification.Title);
            Grid.SetColumn(title, 1);
            row.Children.Add(title);

            TextBlock prompt = new()
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            UiSafe.Do(prompt, () => prompt.Text = clarification.PromptText);
            Grid.SetColumn(prompt, 2);
            row.Children.Add(prompt);

            Grid editor = BuildClarificationHotkeyEditor(hotkeyAction, hotkeyActions);
            Grid.SetColumn(editor, 3);
            row.Children.Add(editor);

            Button delete = CreateClarificationDeleteButton();
            // The handler captures the index from when the row was built. It stays valid only
            // because every change to the list rebuilds all rows through RefreshClarificationRows.
            delete.Click += (_, _) =>
            {
                // The hotkey action is removed before the list entry, while the clarification's Id
                // can still be read to build the action id.
                RemoveClarificationHotkeyAction(clarification, hotkeyActions);
                // After RemoveAt, every later item shifts down by one, so rows built earlier hold
                // stale indexes until the refresh below runs.
                _answerClarifications.RemoveAt(index);
                NotifyHotkeysChanged(hotkeyActions);
                RefreshClarificationRows(rows, statusText, hotkeyActions);
                ShowClarificationStatus(statusText, T("Уточнение удалено"), false);
            };
            Grid.SetColumn(delete, 4);
            row.Children.Add(delete);

            return row;
        }

        private Button CreateClarificationDeleteButton()
        {
            Button button = new()
            {
                Width = 28,
                Height = 24,
                Padding = new Thickness(0)
            };

            button.Content = new global::Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(HotkeyClearPathData),
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                Classes = { "header-path-icon" },
                Fill = ApplicationThemeService.CreateBrush(
                    ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).Foreground,
                    "#000000"),
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return button;
        }

        private Grid BuildClarificationHotkeyEditor(
            HotkeyActionConfig action,
            IReadOnlyList<HotkeyActionConfig> hotkeyActions)
        {
            Grid grid = new()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            TextBox textBox = CreateHotkeyTextBox(action, hotkeyActions, 130, 24, false);
            grid.Children.Add(textBox);
            return grid;
        }

        /// <summary>
        /// Keeps the hotkey list in step with the clarifications. Each valid clarification gets an
        /// action, and clarification actions whose clarification is gone are dropped. Actions that
        /// are not clarification ids are never touched.
        /// </summary>
        private void SyncClarificationHotkeyActions(List<HotkeyActionConfig> actions)
        {
            HashSet<string> activeActionIds = new(StringComparer.OrdinalIgnoreCase);

            foreach (AnswerClarificationModel clarification in _answerClarifications)
            {
                // Normalize runs before IsValid and before the id is built, so validity and the
                // action id both come from the normalized values.
                clarification.Normalize();
                if (!clarification.IsValid())
                {
                    continue;
                }

                HotkeyActionConfig action = GetOrAddClarificationHotkeyAction(clarification, actions);
                activeActionIds.Add(action.Id);
            }

            // Only ids recognized by AnswerClarificationHotkeyActions.IsActionId are candidates
            // for removal, so other hotkey actions survive.
            int removed = actions.RemoveAll(action =>
                AnswerClarificationHotkeyActions.IsActionId(action.Id) &&
                !activeActionIds.Contains(action.Id));

            // Listeners are notified only when something was removed. Actions added by
            // GetOrAddClarificationHotkeyAction in the loop above do not trigger this call.
            if (removed > 0)
            {
                NotifyHotkeysChanged(actions);
            }
        }

        private static IReadOnlyList<Option> BuildAnswerClarificationPlacementOptions()
        {
            return new[]
            {
                new Option("Left", "Слева"),
                new Option("Center", "Центр"),
                new Option("Right", "Справа")
            };
        }

        /// <summary>
        /// Ids are matched case-insensitively, so a stored id that differs only in case is reused
        /// rather than duplicated. Category and DisplayName are rewritten on every call, so a
        /// renamed title updates an existing action.
        /// </summary>
        private static HotkeyActionConfig GetOrAddClarificationHotkeyAction(
            AnswerClarificationModel clarification,
            List<HotkeyActionConfig> actions)
        {
            clarification.Normalize();
            string actionId = AnswerClarificationHotkeyActions.CreateActionId(clarification.Id);
            string displayName = AnswerClarificationHotkeyActions.CreateDisplayName(clarification.Title);
            HotkeyActionConfig? action = actions.FirstOrDefault(x => string.Equals(x.Id, actionId, StringComparison.OrdinalIgnoreCase));

            if (action is null)
            {
                action = new HotkeyActionConfig
                {
                    Id = actionId,
                    DefaultIndex = actions.Count
                };

                actions.Add(action);
            }

            action.Category = "Уточнения";
            action.DisplayName = displayName;
            return action;
        }

        private static void RemoveClarificationHotkeyAction(
            AnswerClarificationModel clarification,
            List<HotkeyActionConfig> actions)
        {
            clarification.Normalize();
            string actionId = AnswerClarificationHotkeyActions.CreateActionId(clarification.Id);
            // RemoveAll removes every case-insensitive match, so duplicates differing only in case
            // are removed too. When nothing matches, the list is left unchanged.
            actions.RemoveAll(action => string.Equals(action.Id, actionId, StringComparison.OrdinalIgnoreCase));
        }

        private Control CreateClarificationOrderControl(
            int index,
            Panel rows,
            TextBlock statusText,
            List<HotkeyActionConfig> hotkeyActions)
        {
            IBrush iconBrush = ApplicationThemeService.CreateBrush(
                ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).Foreground,
                "#000000");

            StackPanel controls = new()
            {
                Orientation = Orientation.Horizontal,
                Width = 58,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };

            Button moveUp = CreateClarificationMoveButton(ClarificationChevronUpPathData, iconBrush);
            // The first row cannot move up and the last cannot move down. With one item, both
            // buttons are disabled.
            moveUp.IsEnabled = index > 0;
            moveUp.Opacity = moveUp.IsEnabled ? 1 : 0.35;
            moveUp.Click += (_, _) =>
            {
                // MoveClarification also rejects out-of-range moves itself, so a stale index from
                // an old row is ignored rather than throwing.
                MoveClarification(index, -1);
                RefreshClarificationRows(rows, statusText, hotkeyActions);
            };

            controls.Children.Add(moveUp);

            Button moveDown = CreateClarificationMoveButton(ClarificationChevronDownPathData, iconBrush);
            // For an empty list, Count - 1 is -1, but no rows are built for an empty list, so this
            // comparison never runs with that value.
            moveDown.IsEnabled = index < _answerClarifications.Count - 1;
            moveDown.Opacity = moveDown.IsEnabled ? 1 : 0.35;
            moveDown.Click += (_, _) =>
            {
                MoveClarification(index, 1);
                RefreshClarificationRows(rows, statusText, hotkeyActions);
            };

            controls.Children.Add(moveDown);

            return controls;
        }

        private static Button CreateClarificationMoveButton(string pathData, IBrush iconBrush)
        {
            Button button = new()
            {
                Width = 28,
                Height = 24,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(5),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            Viewbox iconViewbox = new()
            {
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconViewbox.Child = new global::Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(pathData),
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                Fill = Brushes.Transparent,
                Stroke = iconBrush,
                StrokeThickness = 2.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Content = iconViewbox;
            return button;
        }

        private void MoveClarification(int index, int delta)
        {
            int target = index + delta;
            // Both the source and the target must lie inside the list. For example, moving index 0
            // by -1 gives target -1, so nothing is swapped.
            if (index < 0 || index >= _answerClarifications.Count || target < 0 || target >= _answerClarifications.Count)
            {
                return;
            }

            (_answerClarifications[index], _answerClarifications[target]) =
                (_answerClarifications[target], _answerClarifications[index]);
        }

        private void SaveClarificationsToConfig()
        {
            foreach (AnswerClarificationModel clarification in _answerClarifications)
            {
                clarification.Normalize();
            }

            // Invalid entries are dropped only here, on save. Until then, rows can still show
            // entries that will not be persisted.
            _answerClarifications = _answerClarifications
                .Where(clarification => clarification.IsValid())
                .ToList();
            _config.SetList("AnswerClarifications", _answerClarifications);
        }

        private static void ShowClarificationStatus(TextBlock statusText, string message, bool isError)
        {
            UiSafe.Do(statusText, () =>
            {
                statusText.Text = message;
                statusText.Foreground = ApplicationThemeService.CreateBrush(isError ? "#EF4444" : "#22C55E", "#000000");
            });
        }

        private async Task ShowRestartMessageIfNeededAsync()
        {
            // The restart message appears only when HideInTaskManager differs from its value at
            // the time the window opened. Toggling it off and back on shows nothing.
            if (_initialHideInTaskManager != _config.GetBool("HideInTaskManager", false))
            {
                await ShowMessageAsync(Tr("settings_saved_title"), Tr("settings_restart_required_admin"));
            }
        }

        private async Task ShowMessageAsync(string title, string message)
        {
            MessageDialogWindow dialog = MessageDialogWindow.CreateWithText(title, message);
            await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, this);
        }

        private Task ShowInvisibilityDisabledNotificationAsync()
        {
            string message =
                Tr("invisibility_disabled_warning") +
                Environment.NewLine +
                Tr("invisibility_until_restart");
            return ShowMessageAsync(Tr("attention"), message);
        }

        private async Task ShowTaskManagerPluginDownloadMessageAsync(string title, string message)
        {
            MessageDialogWindow? messageWindow = null;
            messageWindow = MessageDialogWindow.CreateWithText(title, message, async uri =>
            {
                // The dialog is closed before the page opens, so the browser does not come up
                // behind a modal owned by this window. messageWindow is assigned before the
                // callback can run, so the null-forgiving access holds once the dialog is shown.
                messageWindow!.Close(true);
                // Yielding at Background priority lets the dialog close and the layout settle
                // before the shell launch and the window parking run.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                await OpenTaskManagerPluginDownloadPageAsync(uri);
            });
            await OwnedDialogHelper.ShowDialogAsync<bool?>(messageWindow, this);
        }

        private async Task OpenTaskManagerPluginDownloadPageAsync(Uri uri)
        {
            try
            {
                ParkExternalPageWindows(ResolveMainWindow());
                // UseShellExecute hands the URL to the system's default handler. Without it, .NET
                // would try to run the URL as an executable and fail.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Windows parked for the external page are restored when the launch throws.
                // Otherwise they would stay parked with no browser opened.
                RestoreExternalPageWindows();
                await ShowMessageAsync(Tr("attention"), Tr("error_open_link") + ": " + ex.Message);
            }
        }
    }
}
