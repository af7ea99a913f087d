/*
 * Builds a two-pane settings view for assistant templates, with template names on the left and, on
 * the right, either a read-only view of the selected template or an empty-state panel. The
 * templates and the selected index are stored in JsonConfigStore under "Templates" and
 * "SelectedAssistantTemplateIndex". Each add, edit or delete reloads the list from the store,
 * changes it and writes it back together with the index. It then calls RefreshTemplates, which
 * rebinds the ListBox and then calls UpdateDetails. Editing and delete confirmation run as modal
 * dialogs shown for the owner window, and only a dialog result of true commits a change.
 */
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views
{
    internal sealed partial class AssistantTemplatesSettingsControl : UserControl
    {
        /// <summary>
        /// Icon geometry in SVG path syntax, parsed by Geometry.Parse in ActionButton into 16x16
        /// icons for the add, edit and delete buttons.
        /// </summary>
        private const string TemplateAddPathData = "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z";
        private const string TemplateEditPathData = "M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z";
        private const string TemplateDeletePathData = "M6,19C6,20.1 6.9,21 8,21H16C17.1,21 18,20.1 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z";
        /// <summary>
        /// The store is the source of truth for templates and selection, and each mutating method
        /// re-reads it before changing anything.
        /// </summary>
        private readonly JsonConfigStore _config;
        /// <summary>
        /// Window passed to the dialog helper as owner of the editor and delete-confirmation
        /// dialogs.
        /// </summary>
        private readonly Window _owner;
        private readonly ListBox _templatesList;
        private readonly TextBlock _emptyStateTitle;
        private readonly TextBlock _emptyStateText;
        private readonly TextBlock _selectedNameText;
        private readonly TextBlock _selectedBadgeText;
        private readonly TextBlock _answerTypeText;
        private readonly TextBlock _sourceLanguageText;
        private readonly TextBlock _translationLanguageText;
        private readonly TextBlock _recognizedTranslationLanguageText;
        private readonly TextBlock _audioLanguagesText;
        private readonly TextBlock _descriptionCounterText;
        private readonly TextBox _descriptionTextBox;
        private readonly StackPanel _detailsPanel;
        private readonly StackPanel _emptyPanel;
        /// <summary>
        /// Snapshot from the last RefreshTemplates. ListBox items are built from it in the same
        /// order, so a list index is also an index into this list.
        /// </summary>
        private List<TemplateModel> _templates = new();
        /// <summary>
        /// Set while RefreshTemplates swaps ItemsSource and sets SelectedIndex. Selection changes
        /// raised during that swap are then ignored instead of being written to the store.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Controls are created before BuildLayout because it places these instances. WireEvents
        /// runs before RefreshTemplates, so the selection handler is already attached when
        /// RefreshTemplates sets SelectedIndex, which is why the _refreshing guard exists.
        /// </summary>
        public AssistantTemplatesSettingsControl(JsonConfigStore config, Window owner)
        {
            // Height stays between 330 and 360 pixels.
            _templatesList = new ListBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 330,
                MaxHeight = 360
            };

            _emptyStateTitle = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            _emptyStateText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            _selectedNameText = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
            _selectedBadgeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
            _answerTypeText = DetailValue();
            _sourceLanguageText = DetailValue();
            _translationLanguageText = DetailValue();
            _recognizedTranslationLanguageText = DetailValue();
            _audioLanguagesText = DetailValue();
            _descriptionCounterText = DetailValue();

            // Read-only, multi-line, monospaced view of the template description, fixed at 190
            // pixels high.
            _descriptionTextBox = new TextBox
            {
                AcceptsReturn = true,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 190,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };

            _detailsPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 12 };
            _emptyPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24),
                MaxWidth = 360
            };

            _config = config;
            _owner = owner;
            _addButton = ActionButton(TemplateAddPathData, Tr("templates_add"));
            _editButton = ActionButton(TemplateEditPathData, Tr("templates_edit"));
            _deleteButton = ActionButton(TemplateDeletePathData, Tr("templates_delete"));
            // The delete button gets the same "logout" style class as the delete button in the
            // confirmation dialog.
            _deleteButton.Classes.Add("logout");
            _templatesList.Classes.Add("templates-list");

            Content = BuildLayout();
            WireEvents();
            RefreshTemplates();
        }

        /// <summary>
        /// T passes a literal UI text through the translator, while Tr looks up a translation by
        /// key.
        /// </summary>
        private static string T(string text) => TranslationManager.TranslateUiText(text);

        private static string Tr(string key) => TranslationManager.GetUiTranslation(key);

        /// <summary>
        /// Grid with a fixed 220-pixel left column for the list and a right column that takes the
        /// remaining width.
        /// </summary>
        private Grid BuildLayout()
        {
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("220,*")
            };

            var leftPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Children =
                {
                    SectionCaption(Tr("templates_list_title")),
                    _templatesList,
                    _addButton
                }
            };
            var leftFrame = Frame(leftPanel);
            Grid.SetColumn(leftFrame, 0);
            grid.Children.Add(leftFrame);

            var headerGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            headerGrid.Children.Add(_selectedNameText);

            var badgeBorder = new Border
            {
                Padding = new Thickness(8, 3),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.Parse("#1F22C55E")),
                BorderBrush = new SolidColorBrush(Color.Parse("#5022C55E")),
                BorderThickness = new Thickness(1),
                Child = _selectedBadgeText,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(badgeBorder, 1);
            headerGrid.Children.Add(badgeBorder);

            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    _editButton,
                    _deleteButton
                }
            };

            _detailsPanel.Children.Add(headerGrid);
            _detailsPanel.Children.Add(actionRow);
            _detailsPanel.Children.Add(DetailsGrid());
            _detailsPanel.Children.Add(SectionCaption(Tr("templates_prompt_title")));
            _detailsPanel.Children.Add(_descriptionTextBox);
            _detailsPanel.Children.Add(_descriptionCounterText);

            _emptyPanel.Children.Add(_emptyStateTitle);
            _emptyPanel.Children.Add(_emptyStateText);
            // This add button in the empty-state panel receives its handler through ActionButton's
            // onClick parameter, unlike the three field buttons, which are wired in WireEvents.
            _emptyPanel.Children.Add(ActionButton(TemplateAddPathData, Tr("templates_add"), async () => await AddTemplateAsync(), 18));

            // Both panels share one grid cell and overlap. UpdateDetails makes exactly one of them
            // visible.
            var rightPanel = new Grid();
            rightPanel.Children.Add(_detailsPanel);
            rightPanel.Children.Add(_emptyPanel);

            var rightFrame = Frame(rightPanel);
            rightFrame.Margin = new Thickness(12, 0, 0, 15);
            Grid.SetColumn(rightFrame, 1);
            grid.Children.Add(rightFrame);

            return grid;
        }

        /// <summary>
        /// Five auto-height rows, with a 190-pixel label column and values in the second column.
        /// </summary>
        private Grid DetailsGrid()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("190,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
            };

            AddDetailRow(grid, 0, Tr("templates_answer_type_label"), _answerTypeText);
            AddDetailRow(grid, 1, Tr("templates_source_language_label"), _sourceLanguageText);
            AddDetailRow(grid, 2, Tr("templates_translation_language_label"), _translationLanguageText);
            AddDetailRow(grid, 3, Tr("templates_recognized_translation_language_label"), _recognizedTranslationLanguageText);
            AddDetailRow(grid, 4, Tr("templates_audio_languages_label"), _audioLanguagesText);
            return grid;
        }

        /// <summary>
        /// Puts a muted label in column 0 and the given value block in column 1 of the same row.
        /// The value blocks are shared fields and a control can have only one parent, so
        /// DetailsGrid is called once, from BuildLayout.
        /// </summary>
        private static void AddDetailRow(Grid grid, int row, string label, TextBlock value)
        {
            var labelBlock = new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 12, 8)
            };
            labelBlock.Classes.Add("muted-text");
            Grid.SetRow(labelBlock, row);
            grid.Children.Add(labelBlock);

            value.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        private void WireEvents()
        {
            // Saves the user's selection at once; any negative index is stored as -1.
            _templatesList.SelectionChanged += (_, _) =>
            {
                if (_refreshing) return;
                var selected = _templatesList.SelectedIndex;
                _config.SetInt("SelectedAssistantTemplateIndex", selected >= 0 ? selected : -1);
                UpdateDetails();
            };

            // Handlers for the three field buttons; each awaits the matching async operation.
            _addButton.Click += async (_, _) => await AddTemplateAsync();
            _editButton.Click += async (_, _) => await EditSelectedTemplateAsync();
            _deleteButton.Click += async (_, _) => await DeleteSelectedTemplateAsync();
        }

        /// <summary>
        /// An explicit selectIndex takes priority over the stored index. The result is clamped:
        /// with no templates it becomes -1, and out of range becomes 0 (stored 5 with 3 templates
        /// gives 0). The clamped value is always written back to the store.
        /// </summary>
        private void RefreshTemplates(int? selectIndex = null)
        {
            _templates = _config.GetList<TemplateModel>("Templates");
            var selectedIndex = selectIndex ?? _config.GetInt("SelectedAssistantTemplateIndex", -1);
            if (_templates.Count == 0)
                selectedIndex = -1;
            else if (selectedIndex < 0 || selectedIndex >= _templates.Count)
                selectedIndex = 0;

            _config.SetInt("SelectedAssistantTemplateIndex", selectedIndex);

            UiSafe.Do(this, () =>
            {
                _refreshing = true;
                // Items are display strings, not models, so the selected index is the only link
                // back to _templates.
                _templatesList.ItemsSource = _templates.Select(TemplateDisplayName).ToList();
                _templatesList.SelectedIndex = selectedIndex;
                _refreshing = false;
            });
            // Runs after rebinding, so the details are read from the selection the list now shows.
            UpdateDetails();
        }

        /// <summary>
        /// Reads the selection from the ListBox, not from the store, and checks it against the
        /// _templates snapshot before indexing.
        /// </summary>
        private void UpdateDetails()
        {
            var selectedIndex = _templatesList.SelectedIndex;
            var hasSelection = selectedIndex >= 0 && selectedIndex < _templates.Count;
            var template = hasSelection ? _templates[selectedIndex] : null;

            UiSafe.Do(this, () =>
            {
                _detailsPanel.IsVisible = hasSelection;
                _emptyPanel.IsVisible = !hasSelection;
                _editButton.IsEnabled = hasSelection;
                _deleteButton.IsEnabled = hasSelection;

                // The empty state tells apart having no templates at all from having templates
                // with none selected.
                _emptyStateTitle.Text = _templates.Count == 0 ? Tr("templates_empty_title") : Tr("templates_select_title");
                _emptyStateText.Text = _templates.Count == 0 ? Tr("templates_empty_description") : Tr("templates_select_description");

                // With no template, only the description and counter are cleared. The name, badge
                // and detail rows keep their old text but are hidden along with the details panel.
                if (template == null)
                {
                    _descriptionTextBox.Text = string.Empty;
                    _descriptionCounterText.Text = string.Empty;
                    return;
                }

                _selectedNameText.Text = TemplateDisplayName(template);
                _selectedBadgeText.Text = Tr("templates_current");
                // Any answer type other than LONG is shown with the short-answer label.
                _answerTypeText.Text = template.AnswerType == TemplateAnswerType.LONG ? Tr("template_answer_standard") : Tr("template_answer_short");
                _sourceLanguageText.Text = FormatValue(template.SourceLanguage);
                _translationLanguageText.Text = FormatValue(template.TranslationLanguage);
                // With synchronous translation on, the code is first resolved through
                // SonioxTranslationLanguages in the current UI language. FormatValue then still
                // maps it through WhisperLanguageCodes, or shows "not set" when it is blank.
                _recognizedTranslationLanguageText.Text = FormatValue(template.SynchronousTranslationEnabled
                    ? SonioxTranslationLanguages.GetDisplayName(template.RecognizedPhrasesTranslationLanguage, TranslationManager.GetCurrentLanguageTag())
                    : template.RecognizedPhrasesTranslationLanguage);
                // Each audio language code or name is converted to a display name, and the results
                // are joined with ", ".
                _audioLanguagesText.Text = template.AudioLanguages.Count == 0 ? Tr("templates_not_set") : string.Join(", ", template.AudioLanguages.Select(WhisperLanguageCodes.CodeOrNameToDisplayName));
                _descriptionTextBox.Text = string.IsNullOrWhiteSpace(template.Description) ? Tr("templates_no_description") : template.Description;
                // The counter counts the raw description, whitespace included, even when the
                // placeholder text is shown: a description of two spaces shows the placeholder and
                // a count of 2. A null description counts as 0.
                _descriptionCounterText.Text = string.Format(CultureInfo.CurrentCulture, Tr("templates_prompt_length"), template.Description?.Length ?? 0);
            });
        }

        /// <summary>
        /// Opens the editor with null, meaning a new template. It commits only on result true with
        /// a non-null ResultTemplate and no delete request.
        /// </summary>
        private async Task AddTemplateAsync()
        {
            var editor = new TemplateEditorWindow(null);
            var result = await ShowTemplateEditorAsync(editor);

            if (result != true || editor.ResultTemplate == null || editor.DeleteRequested)
                return;

            // Appends to a fresh copy from the store. The new item's index is Count - 1, so with 3
            // existing templates it is selected at index 3.
            var templates = _config.GetList<TemplateModel>("Templates");
            templates.Add(editor.ResultTemplate);
            var selectedIndex = templates.Count - 1;
            SaveTemplates(templates, selectedIndex);
            // Runs after saving, for the template just stored.
            TemplateUtils.ScheduleSttPromptProcessing(editor.ResultTemplate);
            RefreshTemplates(selectedIndex);
        }

        /// <summary>
        /// Edits the selected template in the editor. The editor can also ask to delete it; that
        /// goes straight to DeleteTemplateAt with no second confirmation.
        /// </summary>
        private async Task EditSelectedTemplateAsync()
        {
            var selectedIndex = _templatesList.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= _templates.Count)
                return;

            var editor = new TemplateEditorWindow(_templates[selectedIndex]);
            var result = await ShowTemplateEditorAsync(editor);
            if (result != true)
                return;

            if (editor.DeleteRequested)
            {
                DeleteTemplateAt(selectedIndex);
                return;
            }

            if (editor.ResultTemplate == null)
                return;

            // Re-reads the store. If the stored list no longer has the selected index, the edit is
            // dropped without saving.
            var templates = _config.GetList<TemplateModel>("Templates");
            if (selectedIndex >= templates.Count)
                return;

            templates[selectedIndex] = editor.ResultTemplate;
            SaveTemplates(templates, selectedIndex);
            TemplateUtils.ScheduleSttPromptProcessing(editor.ResultTemplate);
            RefreshTemplates(selectedIndex);
        }

        /// <summary>
        /// Deletes the selected template only after the user confirms in a separate dialog.
        /// </summary>
        private async Task DeleteSelectedTemplateAsync()
        {
            var selectedIndex = _templatesList.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= _templates.Count)
                return;

            var confirmed = await ConfirmDeleteAsync();
            if (!confirmed)
                return;

            DeleteTemplateAt(selectedIndex);
        }

        /// <summary>
        /// Removes one template and moves the stored selection to match. Deleting the selected item
        /// keeps the same position, clamped to the end: with 3 items, deleting selected index 2
        /// gives min(2, 1) = 1. A selection after the removed item shifts down (selected 3, delete
        /// 1 gives 2), one before it is unchanged, and an empty list gives -1. If no index is
        /// stored, the deleted index is treated as the selection.
        /// </summary>
        private void DeleteTemplateAt(int index)
        {
            var templates = _config.GetList<TemplateModel>("Templates");
            if (index < 0 || index >= templates.Count)
                return;

            var selectedIndex = _config.GetInt("SelectedAssistantTemplateIndex", index);
            templates.RemoveAt(index);
            if (templates.Count == 0)
                selectedIndex = -1;
            else if (selectedIndex == index)
                selectedIndex = System.Math.Min(index, templates.Count - 1);
            else if (selectedIndex > index)
                selectedIndex--;

            // RefreshTemplates then re-validates the saved index and reloads the snapshot.
            SaveTemplates(templates, selectedIndex);
            RefreshTemplates(selectedIndex);
        }

        /// <summary>
        /// Writes the list and then the selected index, keeping both store keys consistent after
        /// each change.
        /// </summary>
        private void SaveTemplates(IReadOnlyList<TemplateModel> templates, int selectedIndex)
        {
            _config.SetList("Templates", templates);
            _config.SetInt("SelectedAssistantTemplateIndex", selectedIndex);
        }

        /// <summary>
        /// Builds a small fixed-size confirmation dialog. It returns true only when the delete
        /// button closed it; Cancel or closing the window any other way returns false.
        /// </summary>
        private async Task<bool> ConfirmDeleteAsync()
        {
            var text = new TextBlock
            {
                Text = Tr("template_delete_confirm"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            };

            var deleteButton = new Button
            {
                Content = Tr("template_delete"),
                Width = 100,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            deleteButton.Classes.Add("logout");

            var cancelButton = new Button
            {
                Content = Tr("cancel"),
                Width = 100,
                Height = 30
            };
            cancelButton.Classes.Add("secondary");

            var dialog = new ProtectedWindow
            {
                Title = Tr("template_delete"),
                Width = 380,
                Height = 160,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    Padding = new Thickness(18),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            text,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Children = { deleteButton, cancelButton }
                            }
                        }
                    }
                }
            };

            // The value passed to Close becomes the result awaited from ShowDialogAsync.
            deleteButton.Click += (_, _) => dialog.Close(true);
            cancelButton.Click += (_, _) => dialog.Close(false);

            var result = await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, _owner);
            return result == true;
        }

        /// <summary>
        /// Shows the editor as a dialog for _owner; true means the user accepted it.
        /// </summary>
        private async Task<bool?> ShowTemplateEditorAsync(TemplateEditorWindow editor)
        {
            return await OwnedDialogHelper.ShowDialogAsync<bool?>(editor, _owner);
        }

        /// <summary>
        /// Builds a full-width button with an icon and a label. When onClick is given, it is
        /// attached as an awaited Click handler. topMargin sets only the top margin.
        /// </summary>
        private static Button ActionButton(string iconPathData, string text, Func<Task> onClick = null, double topMargin = 0)
        {
            var icon = new Path
            {
                Data = Geometry.Parse(iconPathData),
                Classes = { "header-path-icon" },
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 6, 0)
            };

            var button = new Button
            {
                Height = 30,
                MinHeight = 30,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, topMargin, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        icon,
                        new TextBlock
                        {
                            Text = text,
                            FontSize = 13,
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };

            if (onClick != null)
                button.Click += async (_, _) => await onClick();

            return button;
        }

        /// <summary>
        /// Wraps a pane in a Border with the "settings-frame" style class.
        /// </summary>
        private static Border Frame(Control child) => new Border
        {
            Child = child,
            Classes = { "settings-frame" }
        };

        private static TextBlock SectionCaption(string text) => new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 2)
        };

        private static TextBlock DetailValue() => new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };

        /// <summary>
        /// Uses the trimmed name, or a fixed fallback label passed through T when the name is null,
        /// empty or only whitespace.
        /// </summary>
        private static string TemplateDisplayName(TemplateModel template)
        {
            if (!string.IsNullOrWhiteSpace(template.Name))
                return template.Name.Trim();
            return T("Без названия");
        }

        /// <summary>
        /// Blank values show the "not set" text; anything else is treated as a language code or
        /// name and converted to its display name.
        /// </summary>
        private static string FormatValue(string value) => string.IsNullOrWhiteSpace(value)
            ? Tr("templates_not_set")
            : WhisperLanguageCodes.CodeOrNameToDisplayName(value);
    }
}
