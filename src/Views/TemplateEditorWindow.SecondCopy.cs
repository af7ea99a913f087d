/*
 * Runs part of the template editor window. The constructor loads the markup, then reworks the
 * sections for the server-template layout and connects the handlers for closing, Escape and the
 * prompt counters. The CV section lets the user pick one résumé file and send it, with the current
 * prompt settings, to a generator service; the returned text replaces the editor text. The chosen
 * file stays in _selectedCvFile until the window closes, and UpdateCvGenerationState keeps the CV
 * buttons and progress bar in step with the request. A borderless dialog built in code confirms
 * deletion, and templates built here show audio languages as removable chips.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaHorizontalAlignment = Avalonia.Layout.HorizontalAlignment;

namespace Melvalin.Avalonia.Views
{
    internal partial class TemplateEditorWindow : ProtectedWindow
    {
        /// <summary>
        /// Only the answerText field of the generator's JSON reply is read. Other fields are
        /// ignored, and a missing field leaves AnswerText null.
        /// </summary>
        private sealed class AnswerResponseDto
        {
            [JsonPropertyName("answerText")]
            public string? AnswerText { get; set; }
        }

        private async void SelectCvFileButton_Click(object? sender, RoutedEventArgs e)
        {
            // The picker allows a single file. If the user cancels, the result is empty or null,
            // and both cases end up as null here.
            var file = (await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Выберите файл резюме",
                AllowMultiple = false
            }))?.FirstOrDefault();

            // Cancelling keeps whatever file was chosen before.
            if (file == null) return;

            // The generate handler reads this file, and the Closed handler disposes it.
            _selectedCvFile = file;
            CvFilePathTextBlock.Text = file.Name;
            GenerateCvDescriptionButton.IsEnabled = true;
        }

        private async void GenerateCvDescriptionButton_Click(object? sender, RoutedEventArgs e)
        {
            // The button is only enabled once a file is chosen, but the handler still returns
            // early when there is none.
            if (_selectedCvFile == null) return;

            try
            {
                var currentSnapshot = GetCurrentSnapshot();
                // The chat resolver gets empty strings and zero for its extra arguments. So only
                // the template snapshot and the question mode shape the prompt, settings, context
                // and token limit. Index 1 is LAST_QUESTION, going by the order the constructor
                // fills the combo box.
                var promptObject = AssistantTemplateResolver.ResolveForChat(currentSnapshot, QuestionModeComboBox.SelectedIndex == 1, "", "", 0);
                var generatorRequest = new
                {
                    prompt = promptObject.Prompt,
                    foreignSettings = promptObject.ForeignSettings,
                    context = promptObject.Context,
                    maxOutputTokens = promptObject.MaxOutputTokens
                };
                // The lower-case property names of the anonymous object become the JSON keys of
                // the request part.
                var requestJson = JsonSerializer.Serialize(generatorRequest);

                // If the three-minute timeout runs out, PostAsync throws. The outer catch logs
                // that and shows it like any other failure.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                using var stream = await _selectedCvFile.OpenReadAsync();
                using var form = new MultipartFormDataContent();
                using var fileContent = new StreamContent(stream);
                // The content type comes from the extension alone. For example, "cv.PDF" is sent
                // as application/pdf, and any other name is labelled as a Word document.
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(_selectedCvFile.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
                // The service receives two multipart parts: the JSON named "request" and the file
                // named "file" under its own name.
                form.Add(new StringContent(requestJson), "request");
                form.Add(fileContent, "file", _selectedCvFile.Name);
                var serviceBaseUrl = ServiceUrlResolver.ResolveTrainingGeneratorBaseUrl();
                // In test mode the URL ends with "/generate-template-from-cv?environment=TEST";
                // otherwise it has no query string.
                var environmentSuffix = IsTestMode ? "?environment=TEST" : "";
                var requestUrl = $"{serviceBaseUrl}/generate-template-from-cv{environmentSuffix}";

                // The busy state is set only just before the request. If an earlier step throws,
                // the finally block still resets the state, which does no harm.
                _isCvDescriptionGenerating = true;
                UpdateCvGenerationState(true);
                using var response = await httpClient.PostAsync(requestUrl, form);
                var json = await response.Content.ReadAsStringAsync();

                // A failed status becomes an exception. Its message is the JSON "message"
                // property, a fixed fallback when that property is null, or the raw body when the
                // property is missing or the body is not JSON.
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        using var errorDocument = JsonDocument.Parse(json);
                        var message = errorDocument.RootElement.TryGetProperty("message", out var messageElement)
                            ? messageElement.GetString() ?? "Сервер вернул ошибку."
                            : json;

                        throw new InvalidOperationException(message);
                    }
                    catch (JsonException)
                    {
                        // The InvalidOperationException thrown inside the try is not a
                        // JsonException, so it skips this catch and reaches the outer one.
                        throw new InvalidOperationException(json);
                    }
                }

                // A success status with a blank body is treated as an error and reports the
                // numeric status code.
                if (string.IsNullOrWhiteSpace(json))
                    throw new InvalidOperationException($"Пустой ответ сервера. Status: {(int)response.StatusCode}");

                var responseDto = JsonSerializer.Deserialize<AnswerResponseDto>(json);
                // The external id and name come from the current editor state. Body starts empty
                // and the trimmed answer goes in as AnswerText before the result is normalized.
                var result = AssistantTemplateResolver.NormalizeForServer(new AssistantTemplateSyncResult
                {
                    ExternalId = SelectedTemplateExternalId ?? "",
                    Name = NameTextBox.Text?.Trim() ?? "",
                    Body = "",
                    AnswerText = responseDto?.AnswerText?.Trim() ?? ""
                });

                if (string.IsNullOrWhiteSpace(result.AnswerText))
                    throw new InvalidOperationException("Сервер не вернул описание резюме.");

                // Server-category templates take the normalized Body; all others take AnswerText.
                // Counters are then refreshed and the template is marked as changed.
                SetEditorText(SelectedTemplateCategory == TemplateCategory.Server ? result.Body : result.AnswerText);
                UpdateServerPromptCounters();
                MarkServerDirty();
            }
            catch (Exception ex)
            {
                // The log gets the whole exception text, while the dialog shows only ex.Message.
                StaticMethods.logger?.writeLog($"[TemplateEditor/CV] {ex}", true);
                await MessageWindow.ShowErrorDialog(
                    $"Не удалось создать описание резюме.{Environment.NewLine}{ex.Message}",
                    TranslationManager.GetTranslation("warning"),
                    owner: this,
                    bringToPrimaryScreen: true);
            }
            finally
            {
                // This runs after success or failure, so the CV buttons are always usable again.
                _isCvDescriptionGenerating = false;
                UpdateCvGenerationState(false);
            }
        }

        private void UpdateCvGenerationState(bool isGenerating)
        {
            // Even after generation ends, the generate button stays disabled until a file has been
            // chosen.
            GenerateCvDescriptionButton.IsEnabled = !isGenerating && _selectedCvFile != null;
            SelectCvFileButton.IsEnabled = !isGenerating;
            CvGenerationProgressBar.IsVisible = isGenerating;
            GenerateCvDescriptionButton.Content = isGenerating ? T("Генерация...") : Tr("template_cv_generate");
        }

        /// <summary>
        /// Builds a borderless modal dialog coloured from the configured theme, "Light" by default,
        /// with its own title bar. It returns true only when Yes is clicked.
        /// </summary>
        private async Task<bool> ConfirmDeleteAsync()
        {
            var pal = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var yes = new Button { Content = Tr("yes"), Width = 80, Height = 26 };
            yes.Classes.Add("logout");
            var no = new Button { Content = Tr("no"), Width = 80, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
            var close = new Button
            {
                Width = 36,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new Path
                {
                    Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    Fill = ApplicationThemeService.CreateBrush(pal.MutedForeground),
                    IsHitTestVisible = false
                }
            };
            var title = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(pal.HeaderBackground),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            title.Children.Add(new TextBlock
            {
                Text = Tr("template_delete"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(pal.Foreground),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The close button sits in the Auto column, to the right of the title text.
            Grid.SetColumn(close, 1);
            title.Children.Add(close);
            var panel = new StackPanel { Margin = new Thickness(14), Spacing = 12 };
            panel.Children.Add(new TextBlock
            {
                Text = Tr("template_delete_confirm"),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = AvaloniaHorizontalAlignment.Right,
                Children = { no, yes }
            });
            // The body panel goes into row 1, under the 28-pixel title row.
            Grid.SetRow(panel, 1);
            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*"),
                Children = { title, panel }
            };
            // Topmost copies the owner's setting, so the dialog is not left behind a topmost
            // editor.
            var window = new ProtectedWindow
            {
                Title = Tr("template_delete"),
                Width = 420,
                Height = 150,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = Topmost,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(pal.WindowBackground),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateBrush(pal.ButtonBorder),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(pal.WindowBackground),
                    Child = content
                }
            };
            // Translations are applied once the whole tree is built, so they reach every control
            // created above.
            TranslationManager.ApplyTranslations(window);
            yes.Click += (_, _) => window.Close(true);
            no.Click += (_, _) => window.Close(false);
            close.Click += (_, _) => window.Close(false);
            // The dialog has no system decorations, so dragging the custom title grid moves it.
            // Presses on buttons or text boxes are left out so the close button still responds to
            // clicks.
            title.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed
                    && e.Source is not Button
                    && e.Source is not TextBox)
                {
                    window.BeginMoveDrag(e);
                }
            };
            window.Opened += (_, _) => window.Activate();
            // Closing without a result gives null, and comparing with true turns that into false.
            return await window.ShowDialog<bool?>(this) == true;
        }

        public TemplateEditorWindow()
        {
            // This must run first, because every following line uses controls defined in the
            // markup.
            LoadComponent();
            AutomationProperties.SetName(CloseButton, Tr("close"));
            Width = 1040;
            Height = 820;
            EditorContent.Margin = new Thickness(4, 4, 12, 6);
            NameTextBox.MaxLength = 255;
            DescriptionLabel.Text = Tr("templates_prompt_title");
            DescriptionCounterText.ClearValue(TextBlock.ForegroundProperty);
            DescriptionCounterText.Classes.Add("prompt-counter");
            DescriptionTextBox.Height = 200;
            DescriptionTextBox.Watermark = Tr("templates_main_placeholder");
            QuestionModePanel.IsVisible = true;
            // The order here is the mode mapping: index 0 is ALL_UNANSWERED and index 1 is
            // LAST_QUESTION, which the CV generator checks.
            QuestionModeComboBox.ItemsSource = new[] { QuestionModeLabel(TemplateQuestionAnswerMode.ALL_UNANSWERED), QuestionModeLabel(TemplateQuestionAnswerMode.LAST_QUESTION) };

            CvSection.Classes.Add("server-cv-section");
            CvTitle.Text = Tr("templates_cv_title");
            CvHint.IsVisible = true;
            CvTextSizeLabel.IsVisible = false;
            CvTextSizeComboBox.IsVisible = false;
            // Three columns: the file picker, the generate button, then the file name, which takes
            // the remaining width.
            CvControls.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*");
            Grid.SetColumn(SelectCvFileButton, 0);
            Grid.SetColumn(GenerateCvDescriptionButton, 1);
            Grid.SetColumn(CvFilePathTextBlock, 2);
            CvGenerationProgressBar.Margin = new Thickness(0, 8, 0, 0);
            ShotPromptsPanel.IsVisible = true;
            LegacyLimitHints.IsVisible = false;
            // Moves the foreign settings section to the end of the editor's children.
            EditorContent.Children.Move(EditorContent.Children.IndexOf(ForeignSettingsSection), EditorContent.Children.Count - 1);
            ForeignSettingsSection.Margin = new Thickness(0, 10, 0, 0);
            ForeignSettingsSeparator.IsVisible = false;
            ForeignSettingsToggle.Classes.Add("server-section");
            ForeignSettingsToggle.IsChecked = true;
            SaveButton.Classes.Add("server-save");
            CancelButton.IsCancel = true;
            var lifetime = new CancellationTokenSource();
            Closing += (_, e) =>
            {
                // While a server operation is running and no ServerSnapshot exists yet, a
                // user-initiated window close is cancelled. Closes with other reasons go ahead.
                if (_serverBusy && ServerSnapshot == null && e.CloseReason == WindowCloseReason.WindowClosing)
                    e.Cancel = true;
            };
            Closed += (_, _) =>
            {
                _serverClosed = true;
                // The token source is cancelled and disposed exactly once, when the window closes.
                lifetime.Cancel();
                lifetime.Dispose();
                _selectedCvFile?.Dispose();
            };
            // Because the handler is registered for the tunnel phase, Escape reaches the window
            // before any focused child can consume the key.
            AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Key.Escape) this.Close(); }, RoutingStrategies.Tunnel);
            DescriptionTextBox.TextChanged += (_, _) => UpdateServerPromptCounters();
            AnswerTextBox.TextChanged += (_, _) => UpdateServerPromptCounters();
            GenerateAnswerPromptButton.IsVisible = false;
            GenerateAnswerPromptButton.Content = null;
            AiViaAssistantCheckBox.IsVisible = false;
            UpdateAnswerGenerationState(true);
            AudioLanguageTextBox.KeyDown += (_, e) =>
            {
                // Marking Enter as handled stops it travelling further once the language has been
                // added.
                if (e.Key == Key.Enter) { e.Handled = true; AddAudioLanguage(); }
            };
        }

        /// <summary>
        /// Disables the scroll area and every button that could close or delete the template while
        /// a server action runs. The save button shows the action's caption, or the default save
        /// caption when actionKey is null.
        /// </summary>
        private void SetEditorBusy(bool busy, string? actionKey)
        {
            EditorScroll.IsEnabled = !busy;
            CancelButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;
            DeleteButton.IsEnabled = !busy;
            SaveButton.Content = Tr(actionKey ?? "template_save");
            UpdateServerPromptCounters();
        }

        /// <summary>
        /// Chips go in a WrapPanel, so they flow onto new lines when the width runs out.
        /// </summary>
        private static FuncTemplate<Panel?> CreateAudioLanguagesPanelTemplate() => new(() => new WrapPanel());

        private FuncDataTemplate<object> CreateAudioLanguageChipTemplate() => new((_, _) =>
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // A Binding with no path binds to the data context, so the chip shows the language
            // item itself.
            text.Bind(TextBlock.TextProperty, new Binding());
            // Because the path ignores hit testing, clicks on the icon reach the remove button.
            var closePath = new Path
            {
                IsHitTestVisible = false,
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z")
            };
            closePath.Classes.Add("chip-close-path");
            var removeButton = new Button { Content = closePath };
            removeButton.Classes.Add("chip-remove");
            // Every chip's remove button uses the same handler.
            removeButton.Click += RemoveAudioLanguageButton_Click;
            var chip = new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { text, removeButton }
                }
            };
            chip.Classes.Add("language-chip");
            return chip;
        });

        /// <summary>
        /// Loads this window's markup, which creates the named controls the constructor sets up.
        /// </summary>
        private void LoadComponent() => AvaloniaXamlLoader.Load(this);
    }
}
