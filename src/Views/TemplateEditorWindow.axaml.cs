/*
 * Builds the whole template editor dialog in code. InitializeComponent sets the window properties
 * and calls AddEditorStyles. It then lays a resource-bound frame and a three-row grid (28-pixel
 * header, scrolling editor, footer) and fills them with every input. Each control it names is
 * stored in a field and registered in one NameScope. Small static helpers attach style classes,
 * names, grid cells and dynamic resources, and the selectors in AddEditorStyles match on those
 * same class and name strings, so a string changed on one side must change on the other. The
 * control fields stay null until InitializeComponent has run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Melvalin.Avalonia.Views
{
    internal partial class TemplateEditorWindow : ProtectedWindow
    {
        /// <summary>
        /// Path markup parsed with Geometry.Parse in CreateLimitHint; it is parsed again on each
        /// call, so every hint row gets its own Path and geometry.
        /// </summary>
        private const string AlertIconData =
            "M13,13H11V7H13M13,17H11V15H13M12,2A10,10 0,0 0,2 12A10,10 0,0 0,12 22A10,10 0,0 0,22 12A10,10 0,0 0,12 2Z";

        /// <summary>
        /// Like every field below, this is null until InitializeComponent assigns it. It is also
        /// registered in the window's NameScope under the same string, so a lookup by name and the
        /// field reach one instance.
        /// </summary>
        internal Grid HeaderBar;
        internal TextBlock TitleTextBlock;
        internal Button CloseButton;
        internal ScrollViewer EditorScroll;
        internal StackPanel EditorContent;
        internal TextBox NameTextBox;
        internal ComboBox AnswerTypeComboBox;
        /// <summary>
        /// Starts hidden. It uses the same 120-pixel label column and 10-pixel spacing as the
        /// general grid above it, so its combo box lines up with the name box.
        /// </summary>
        internal Grid QuestionModePanel;
        internal ComboBox QuestionModeComboBox;
        /// <summary>
        /// Plain Border with no style class set here; it wraps the CV title, hint, controls row and
        /// progress bar in one StackPanel.
        /// </summary>
        internal Border CvSection;
        internal TextBlock CvTitle;
        internal TextBlock CvHint;
        /// <summary>
        /// Five columns of 120, 135, 116, 180 and star; the file path text takes the star column
        /// and trims with an ellipsis when it is longer.
        /// </summary>
        internal Grid CvControls;
        internal TextBlock CvTextSizeLabel;
        internal ComboBox CvTextSizeComboBox;
        internal Button SelectCvFileButton;
        /// <summary>
        /// Created disabled, so it does nothing until something sets IsEnabled to true.
        /// </summary>
        internal Button GenerateCvDescriptionButton;
        internal TextBlock CvFilePathTextBlock;
        /// <summary>
        /// Indeterminate and hidden at start. Its left margin of 130 is the 120-pixel label column
        /// plus 10 of column spacing, so the bar starts under the text size combo box.
        /// </summary>
        internal ProgressBar CvGenerationProgressBar;
        internal StackPanel ForeignSettingsSection;
        internal Border ForeignSettingsSeparator;
        /// <summary>
        /// Its IsChecked drives ForeignSettingsPanel.IsVisible through a binding. A ToggleButton
        /// starts unchecked, so the panel begins collapsed.
        /// </summary>
        internal ToggleButton ForeignSettingsToggle;
        internal StackPanel ForeignSettingsPanel;
        internal TextBox AudioLanguageTextBox;
        /// <summary>
        /// The left margin of 310 equals the 300-pixel label column plus 10 of spacing in the row
        /// above, which lines the items up under AudioLanguageTextBox.
        /// CreateAudioLanguagesItemsPanel supplies the items panel and CreateAudioLanguageItem
        /// supplies the item template.
        /// </summary>
        internal ItemsControl AudioLanguagesItemsControl;
        internal TextBox SourceLanguageTextBox;
        /// <summary>
        /// Shares column 0 of the translation grid with RecognizedTranslationLanguageTextBox, and
        /// it starts hidden. MinimumPrefixLength 0 together with the Custom filter mode means
        /// suggestions do not wait for typed characters.
        /// </summary>
        internal AutoCompleteBox SonioxTranslationLanguageBox;
        internal TextBox RecognizedTranslationLanguageTextBox;
        internal CheckBox SynchronousTranslationCheckBox;
        internal TextBlock SonioxRequiredTextBlock;
        internal TextBlock OtherTranslationLanguageNotice;
        internal TextBox TranslationLanguageTextBox;
        internal TextBlock DescriptionLabel;
        /// <summary>
        /// No text is set during construction; only its muted foreground is bound.
        /// </summary>
        internal TextBlock DescriptionCounterText;
        internal TextBox DescriptionTextBox;
        /// <summary>
        /// Holds two fixed hint rows built by CreateLimitHint.
        /// </summary>
        internal StackPanel LegacyLimitHints;
        /// <summary>
        /// Expander that starts hidden and holds the shot and review prompt blocks.
        /// </summary>
        internal Expander ShotPromptsPanel;
        /// <summary>
        /// Has the "prompt-counter" class. Adding "over-limit" to its Classes switches the
        /// foreground to AppErrorBrush.
        /// </summary>
        internal TextBlock ShotPromptCounterText;
        internal TextBox ShotPromptTextBox;
        internal TextBlock ReviewPromptCounterText;
        internal TextBox ReviewPromptTextBox;
        /// <summary>
        /// Hidden at start, and drawn in AppErrorBrush above ErrorBorder in the footer.
        /// </summary>
        internal TextBlock PromptLengthErrorText;
        /// <summary>
        /// Hidden at start. Unlike most of the window, its brushes are fixed literal colors, so
        /// they do not follow resource changes.
        /// </summary>
        internal Border ErrorBorder;
        internal TextBlock ErrorText;
        internal Button DeleteButton;
        internal Button CancelButton;
        internal Button SaveButton;

        /// <summary>
        /// Builds the visual tree in a fixed order: window properties, then styles, then controls,
        /// then the name scope. The size is 760 by 610 with minimums of 680 by 560, but CanResize
        /// is false. The window has no system decorations and a transparent background, so the
        /// resource-bound Border frame draws the visible edge and HeaderBar with CloseButton stands
        /// in for a title bar. Button Click handlers are attached while each button is created.
        /// NameScope.SetNameScope and Complete come last, after every Named call has registered its
        /// control.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "";
            Width = 760;
            Height = 610;
            MinWidth = 680;
            MinHeight = 560;
            CanResize = false;
            WindowDecorations = WindowDecorations.None;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Blur };
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            AddEditorStyles();

            var frame = new Border { BorderThickness = new Thickness(1) };
            frame.Classes.Add("window-frame");
            BindResource(frame, Border.BorderBrushProperty, "BorderBrush");
            BindResource(frame, Border.BackgroundProperty, "WindowBackgroundBrush");
            BindResource(frame, Border.CornerRadiusProperty, "WindowFrameRadius0");
            Content = frame;

            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*,Auto"),
                ClipToBounds = true
            };
            BindResource(rootGrid, Panel.BackgroundProperty, "ContentBackgroundBrush");
            frame.Child = rootGrid;

            // Header
            HeaderBar = Named(nameScope, "HeaderBar", new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") });
            Grid.SetRow(HeaderBar, 0);
            BindResource(HeaderBar, Panel.BackgroundProperty, "HeaderBackgroundBrush");
            rootGrid.Children.Add(HeaderBar);

            TitleTextBlock = Named(nameScope, "TitleTextBlock", new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(TitleTextBlock, 0);
            BindResource(TitleTextBlock, TextBlock.ForegroundProperty, "ForegroundBrush");
            HeaderBar.Children.Add(TitleTextBlock);

            var closePath = WithClass(new Path
            {
                IsHitTestVisible = false,
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z")
            }, "close-path");
            CloseButton = Named(nameScope, "CloseButton", new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Content = closePath
            });
            Grid.SetColumn(CloseButton, 1);
            HeaderBar.Children.Add(CloseButton);

            // Editor
            EditorScroll = Named(nameScope, "EditorScroll", new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            Grid.SetRow(EditorScroll, 1);
            BindResource(EditorScroll, Layoutable.MarginProperty, "DialogInset12");
            rootGrid.Children.Add(EditorScroll);

            EditorContent = Named(nameScope, "EditorContent", new StackPanel());
            EditorScroll.Content = EditorContent;

            var generalGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            EditorContent.Children.Add(generalGrid);

            generalGrid.Children.Add(Place(FieldLabel("Название:"), 0, 0));

            NameTextBox = Named(nameScope, "NameTextBox", WithClass(new TextBox(), "compact-input"));
            generalGrid.Children.Add(Place(NameTextBox, 0, 1));

            generalGrid.Children.Add(Place(FieldLabel("Длина ответа"), 1, 0));

            AnswerTypeComboBox = Named(nameScope, "AnswerTypeComboBox", WithClass(new ComboBox
            {
                Width = 180,
                HorizontalAlignment = HorizontalAlignment.Left
            }, "compact-combo"));
            generalGrid.Children.Add(Place(AnswerTypeComboBox, 1, 1));

            // Question mode
            QuestionModePanel = Named(nameScope, "QuestionModePanel", new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 5,
                Margin = new Thickness(0, 8, 0, 0),
                IsVisible = false
            });
            EditorContent.Children.Add(QuestionModePanel);

            QuestionModePanel.Children.Add(FieldLabel("{templates_question_mode}"));

            QuestionModeComboBox = Named(nameScope, "QuestionModeComboBox", WithClass(new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            }, "compact-combo"));
            Grid.SetColumn(QuestionModeComboBox, 1);
            QuestionModePanel.Children.Add(QuestionModeComboBox);

            QuestionModePanel.Children.Add(Place(WithClass(new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Text = "{templates_question_mode_hint}"
            }, "muted-text"), 1, 1));

            EditorContent.Children.Add(WithClass(new Border(), "separator"));

            // CV section
            CvSection = Named(nameScope, "CvSection", new Border());
            EditorContent.Children.Add(CvSection);

            var cvPanel = new StackPanel();
            CvSection.Child = cvPanel;

            CvTitle = Named(nameScope, "CvTitle", WithClass(new TextBlock
            {
                Text = "Генерация описания из резюме"
            }, "section-title"));
            cvPanel.Children.Add(CvTitle);

            CvHint = Named(nameScope, "CvHint", WithClass(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Text = "{templates_cv_hint}",
                IsVisible = false
            }, "muted-text"));
            cvPanel.Children.Add(CvHint);

            CvControls = Named(nameScope, "CvControls", new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,135,116,180,*"),
                ColumnSpacing = 10
            });
            cvPanel.Children.Add(CvControls);

            CvTextSizeLabel = Named(nameScope, "CvTextSizeLabel", FieldLabel("Длина описания:"));
            CvControls.Children.Add(Place(CvTextSizeLabel, 0, 0));

            CvTextSizeComboBox = Named(nameScope, "CvTextSizeComboBox", WithClass(new ComboBox(), "compact-combo"));
            CvControls.Children.Add(Place(CvTextSizeComboBox, 0, 1));

            SelectCvFileButton = Named(nameScope, "SelectCvFileButton", WithClass(new Button
            {
                Content = "Выбрать файл"
            }, "compact-button"));
            SelectCvFileButton.Click += SelectCvFileButton_Click;
            CvControls.Children.Add(Place(SelectCvFileButton, 0, 2));

            GenerateCvDescriptionButton = Named(nameScope, "GenerateCvDescriptionButton", WithClass(new Button
            {
                Content = "Сгенерировать",
                IsEnabled = false
            }, "compact-button"));
            GenerateCvDescriptionButton.Click += GenerateCvDescriptionButton_Click;
            CvControls.Children.Add(Place(GenerateCvDescriptionButton, 0, 3));

            CvFilePathTextBlock = Named(nameScope, "CvFilePathTextBlock", new TextBlock
            {
                Text = "Файл не выбран",
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            BindResource(CvFilePathTextBlock, TextBlock.ForegroundProperty, "MutedBrush");
            CvControls.Children.Add(Place(CvFilePathTextBlock, 0, 4));

            CvGenerationProgressBar = Named(nameScope, "CvGenerationProgressBar", new ProgressBar
            {
                Width = 160,
                Height = 16,
                Margin = new Thickness(130, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsIndeterminate = true,
                IsVisible = false
            });
            cvPanel.Children.Add(CvGenerationProgressBar);

            // Foreign interview settings
            ForeignSettingsSection = Named(nameScope, "ForeignSettingsSection", new StackPanel());
            EditorContent.Children.Add(ForeignSettingsSection);

            ForeignSettingsSeparator = Named(nameScope, "ForeignSettingsSeparator", WithClass(new Border(), "separator"));
            ForeignSettingsSection.Children.Add(ForeignSettingsSeparator);

            var toggleHeader = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = 30,
                VerticalAlignment = VerticalAlignment.Center
            };
            toggleHeader.Children.Add(new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Настройки иностранных интервью"
            });
            toggleHeader.Children.Add(WithClass(new Path
            {
                VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse("M0,0 L6,6 L12,0 Z")
            }, "chevron-path"));

            ForeignSettingsToggle = Named(nameScope, "ForeignSettingsToggle", WithClass(new ToggleButton
            {
                Content = toggleHeader
            }, "foreign-toggle"));
            ForeignSettingsSection.Children.Add(ForeignSettingsToggle);

            ForeignSettingsPanel = Named(nameScope, "ForeignSettingsPanel", new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Spacing = 8
            });
            ForeignSettingsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = ForeignSettingsToggle });
            ForeignSettingsSection.Children.Add(ForeignSettingsPanel);

            var audioLanguageGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("300,150,90,*"),
                ColumnSpacing = 10
            };
            ForeignSettingsPanel.Children.Add(audioLanguageGrid);

            audioLanguageGrid.Children.Add(Place(FieldLabel("Языки, которые будут встречаться в аудио:"), 0, 0));

            AudioLanguageTextBox = Named(nameScope, "AudioLanguageTextBox", WithClass(new TextBox(), "compact-input"));
            audioLanguageGrid.Children.Add(Place(AudioLanguageTextBox, 0, 1));

            var addAudioLanguageButton = WithClass(new Button { Content = "Добавить" }, "compact-button");
            addAudioLanguageButton.Click += AddAudioLanguageButton_Click;
            audioLanguageGrid.Children.Add(Place(addAudioLanguageButton, 0, 2));

            AudioLanguagesItemsControl = Named(nameScope, "AudioLanguagesItemsControl", new ItemsControl
            {
                Margin = new Thickness(310, 0, 0, 0)
            });
            AudioLanguagesItemsControl.ItemsPanel = new FuncTemplate<Panel?>(CreateAudioLanguagesItemsPanel);
            AudioLanguagesItemsControl.ItemTemplate = new FuncDataTemplate<object>(CreateAudioLanguageItem);
            ForeignSettingsPanel.Children.Add(AudioLanguagesItemsControl);

            var languagesGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("300,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            ForeignSettingsPanel.Children.Add(languagesGrid);

            languagesGrid.Children.Add(Place(FieldLabel("Язык ответа:"), 0, 0));

            SourceLanguageTextBox = Named(nameScope, "SourceLanguageTextBox", WithClass(new TextBox
            {
                Width = 230,
                HorizontalAlignment = HorizontalAlignment.Left
            }, "compact-input"));
            languagesGrid.Children.Add(Place(SourceLanguageTextBox, 0, 1));

            languagesGrid.Children.Add(Place(FieldLabel("Переводить распознаваемый текст на"), 1, 0));

            var translationPanel = new StackPanel { Spacing = 4 };
            languagesGrid.Children.Add(Place(translationPanel, 1, 1));

            var translationGrid = new Grid { ColumnSpacing = 10 };
            translationGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MaxWidth = 230
            });
            translationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            translationPanel.Children.Add(translationGrid);

            SonioxTranslationLanguageBox = Named(nameScope, "SonioxTranslationLanguageBox", new AutoCompleteBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinimumPrefixLength = 0,
                FilterMode = AutoCompleteFilterMode.Custom,
                IsTextCompletionEnabled = false,
                IsVisible = false
            });
            translationGrid.Children.Add(SonioxTranslationLanguageBox);

            RecognizedTranslationLanguageTextBox = Named(nameScope, "RecognizedTranslationLanguageTextBox", WithClass(new TextBox
            {
                VerticalAlignment = VerticalAlignment.Center
            }, "compact-input"));
            translationGrid.Children.Add(RecognizedTranslationLanguageTextBox);

            SynchronousTranslationCheckBox = Named(nameScope, "SynchronousTranslationCheckBox", new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Content = "{template_synchronous_translation}"
            });
            Grid.SetColumn(SynchronousTranslationCheckBox, 1);
            translationGrid.Children.Add(SynchronousTranslationCheckBox);

            SonioxRequiredTextBlock = Named(nameScope, "SonioxRequiredTextBlock", WithClass(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "{template_translation_requires_soniox}",
                IsVisible = false
            }, "hint"));
            translationPanel.Children.Add(SonioxRequiredTextBlock);

            OtherTranslationLanguageNotice = Named(nameScope, "OtherTranslationLanguageNotice", WithClass(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "{template_other_translation_language_notice}",
                IsVisible = false
            }, "hint"));
            translationPanel.Children.Add(OtherTranslationLanguageNotice);

            languagesGrid.Children.Add(Place(FieldLabel("Также в ответе дать перевод вопроса на"), 2, 0));

            TranslationLanguageTextBox = Named(nameScope, "TranslationLanguageTextBox", WithClass(new TextBox
            {
                Width = 230,
                HorizontalAlignment = HorizontalAlignment.Left
            }, "compact-input"));
            languagesGrid.Children.Add(Place(TranslationLanguageTextBox, 2, 1));

            EditorContent.Children.Add(WithClass(new Border(), "separator"));

            // Description
            var descriptionHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            EditorContent.Children.Add(descriptionHeader);

            DescriptionLabel = Named(nameScope, "DescriptionLabel", WithClass(new TextBlock
            {
                Text = "Описание (используется нейронной сетью для ответа):"
            }, "section-title"));
            descriptionHeader.Children.Add(Place(DescriptionLabel, 0, 0));

            DescriptionCounterText = Named(nameScope, "DescriptionCounterText", new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(10, 0, 0, 8)
            });
            BindResource(DescriptionCounterText, TextBlock.ForegroundProperty, "MutedBrush");
            descriptionHeader.Children.Add(Place(DescriptionCounterText, 0, 1));

            DescriptionTextBox = Named(nameScope, "DescriptionTextBox", new TextBox
            {
                Height = 205,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap
            });
            EditorContent.Children.Add(DescriptionTextBox);

            LegacyLimitHints = Named(nameScope, "LegacyLimitHints", new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(0, 8, 0, 0)
            });
            EditorContent.Children.Add(LegacyLimitHints);

            LegacyLimitHints.Children.Add(CreateLimitHint(
                "Если хотите изменить ограничение на длину - выберите в ⚙->'Модели ИИ' другую модель"));
            LegacyLimitHints.Children.Add(CreateLimitHint(
                "Если хотите убрать ограничение на длину - добавьте в ⚙->'Модели ИИ' свой API ключ"));

            // Shot prompts
            ShotPromptsPanel = Named(nameScope, "ShotPromptsPanel", new Expander
            {
                Header = "{templates_shots}",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 12, 0, 0),
                IsVisible = false
            });
            EditorContent.Children.Add(ShotPromptsPanel);

            var shotsPanel = new StackPanel { Spacing = 10 };
            ShotPromptsPanel.Content = shotsPanel;

            shotsPanel.Children.Add(WithClass(new TextBlock
            {
                Text = "{templates_shots_hint}",
                TextWrapping = TextWrapping.Wrap
            }, "muted-text"));

            ShotPromptCounterText = Named(nameScope, "ShotPromptCounterText", WithClass(new TextBlock(), "prompt-counter"));
            ShotPromptTextBox = Named(nameScope, "ShotPromptTextBox", CreatePromptTextBox());
            shotsPanel.Children.Add(CreatePromptBlock("{templates_shot_prompt}", ShotPromptCounterText, ShotPromptTextBox));

            ReviewPromptCounterText = Named(nameScope, "ReviewPromptCounterText", WithClass(new TextBlock(), "prompt-counter"));
            ReviewPromptTextBox = Named(nameScope, "ReviewPromptTextBox", CreatePromptTextBox());
            shotsPanel.Children.Add(CreatePromptBlock("{templates_review_prompt}", ReviewPromptCounterText, ReviewPromptTextBox));

            // Footer
            var footer = new StackPanel
            {
                Margin = new Thickness(12, 0, 12, 12),
                Spacing = 8
            };
            Grid.SetRow(footer, 2);
            rootGrid.Children.Add(footer);

            PromptLengthErrorText = Named(nameScope, "PromptLengthErrorText", new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                IsVisible = false
            });
            BindResource(PromptLengthErrorText, TextBlock.ForegroundProperty, "AppErrorBrush");
            footer.Children.Add(PromptLengthErrorText);

            ErrorBorder = Named(nameScope, "ErrorBorder", new Border
            {
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFFFFE6E6),
                BorderBrush = new ImmutableSolidColorBrush(0xFFC23B3B),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8)
            });
            footer.Children.Add(ErrorBorder);

            ErrorText = Named(nameScope, "ErrorText", new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF8A1F1F),
                TextWrapping = TextWrapping.Wrap
            });
            ErrorBorder.Child = ErrorText;

            var buttonsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            footer.Children.Add(buttonsGrid);

            DeleteButton = Named(nameScope, "DeleteButton", WithClass(new Button
            {
                Width = 90,
                Height = 32,
                Content = "Удалить"
            }, "logout"));
            DeleteButton.Click += DeleteButton_Click;
            buttonsGrid.Children.Add(Place(DeleteButton, 0, 0));

            var actionButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            buttonsGrid.Children.Add(Place(actionButtons, 0, 2));

            CancelButton = Named(nameScope, "CancelButton", WithClass(new Button
            {
                Content = "Отмена",
                Width = 100,
                Height = 32
            }, "secondary"));
            CancelButton.Click += CancelButton_Click;
            actionButtons.Children.Add(CancelButton);

            SaveButton = Named(nameScope, "SaveButton", new Button
            {
                Content = "Сохранить",
                Width = 110,
                Height = 32
            });
            SaveButton.Click += SaveButton_Click;
            actionButtons.Children.Add(SaveButton);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds styles to this window's Styles collection in a meaningful order. When two matching
        /// styles set the same property, the later one wins. So the AcceptsReturn TextBox style
        /// overrides the base padding and alignment, and compact-input then overrides those for
        /// single-line boxes.
        /// </summary>
        private void AddEditorStyles()
        {
            // Every TextBlock in the window gets ForegroundBrush and vertical centering unless a
            // later style, such as "hint" or "prompt-counter", sets its own foreground.
            Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("ForegroundBrush")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // Bold 14-point titles with an 8-pixel bottom margin; used by CvTitle,
            // DescriptionLabel and the titles made in CreatePromptBlock.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))
                }
            });
            // Labels made by FieldLabel wrap inside their fixed-width grid column instead of
            // spilling into the input beside them.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label"))
            {
                Setters =
                {
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0))
                }
            });
            // Hint text and the alert icon style further down both use AppPositiveBrush, so the
            // icon and its text share one color.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("AppPositiveBrush")),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("prompt-counter"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("AppMutedForegroundBrush")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 8))
                }
            });
            // Matches only when both classes are present. It comes after the plain
            // "prompt-counter" style, so its error brush replaces the muted one.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("prompt-counter").Class("over-limit"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("AppErrorBrush"))
                }
            });
            // Accent colors for buttons carrying the "server-save" class; the hover brush for the
            // same buttons follows in the next style.
            Styles.Add(new Style(x => x.OfType<Button>().Class("server-save"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("AppAccentBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("AppAccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
                }
            });
            // Sets the hover brush on the template's PART_ContentPresenter rather than on the
            // Button, so it applies to the part that paints the hovered background.
            Styles.Add(new Style(x => x.OfType<Button>().Class("server-save").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("AppAccentHoverBrush")),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White)
                }
            });
            // Card look for Borders with "server-cv-section": 1-pixel border, 8-pixel corners and
            // 12 pixels of padding.
            Styles.Add(new Style(x => x.OfType<Border>().Class("server-cv-section"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("AppCardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("AppButtonBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12))
                }
            });
            // Base look for every TextBox, with a 26-pixel minimum height and centered content.
            Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("InputBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ForegroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.MinHeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // Applies to multi-line boxes (DescriptionTextBox and both prompt boxes). It raises
            // the vertical padding to 6 and anchors text to the top so the first line starts at
            // the top edge.
            Styles.Add(new Style(x => x.OfType<TextBox>().PropertyEquals(TextBox.AcceptsReturnProperty, true))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top)
                }
            });
            // Pins single-line inputs to exactly 26 pixels high, matching the base MinHeight so
            // the boxes neither grow nor shrink.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("compact-input"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(Layoutable.MinHeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // Base look for every ComboBox, with a 28-pixel minimum height and medium weight text.
            Styles.Add(new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("InputBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ForegroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.MinHeightProperty, 28d),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
                }
            });
            // Fixes compact combo boxes at 28 pixels, the same height as "compact-button", so
            // combos and buttons in one row line up.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("compact-combo"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(Layoutable.MinHeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0))
                }
            });
            // Targets the Border named "Background" inside the ComboBox template, so the hover
            // brush reaches the part that is drawn.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover")
                .Template().OfType<Border>().Name("Background"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("ButtonHoverBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("ButtonBorderBrush"))
                }
            });
            // Pressed state for the same template Border; it sets only the background and keeps
            // the border brush as it is.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pressed")
                .Template().OfType<Border>().Name("Background"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("ButtonPressedBrush"))
                }
            });
            // 28 pixels high, matching "compact-combo", for buttons in the CV and audio language
            // rows.
            Styles.Add(new Style(x => x.OfType<Button>().Class("compact-button"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(Layoutable.MinHeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0))
                }
            });
            // Selects by Name, which Named sets to "CloseButton" in InitializeComponent. Renaming
            // that string would drop these sizes and colors.
            Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 36d),
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("AppCloseButtonForegroundBrush")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // On hover the foreground turns white, and the close icon follows it because its Fill
            // is bound to the ancestor Button's Foreground.
            Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
                }
            });
            // Red look for buttons with the "logout" class; here that is DeleteButton.
            Styles.Add(new Style(x => x.OfType<Button>().Class("logout"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFDC2626))
                }
            });
            // Hover only changes the background and border; the white foreground stays from the
            // base "logout" style.
            Styles.Add(new Style(x => x.OfType<Button>().Class("logout").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFDC2626)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFB91C1C))
                }
            });
            // Flattens the foreign settings toggle into a full-width, 30-pixel transparent header
            // row. This matches the 30-pixel height of its content panel.
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("foreign-toggle"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
                }
            });
            // Hover background for the foreign settings header.
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("foreign-toggle").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("ButtonHoverBrush"))
                }
            });
            // Bordered 40-pixel look for toggles with the "server-section" class.
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("server-section"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("AppButtonBorderBrush")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6))
                }
            });
            // Unchecked and checked (next style) set the same card brush on the presenter, so
            // checking the toggle does not change its background.
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("server-section")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("AppCardBackgroundBrush"))
                }
            });
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("server-section").Class(":checked")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("AppCardBackgroundBrush"))
                }
            });
            // Hover matches with or without :checked. It is added after the :checked style, so the
            // hover brush wins even while the toggle is checked.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<ToggleButton>().Class("server-section").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                x.OfType<ToggleButton>().Class("server-section").Class(":checked").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("AppButtonHoverBackgroundBrush"))
                }
            });
            // An 18-by-18 button with a corner radius of 9, half its size, so it draws as a
            // circle.
            Styles.Add(new Style(x => x.OfType<Button>().Class("chip-remove"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 18d),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("MutedBrush"))
                }
            });
            // Hover darkens the foreground, and a chip-close-path inside follows through its
            // ancestor Foreground binding.
            Styles.Add(new Style(x => x.OfType<Button>().Class("chip-remove").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("ButtonHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("ForegroundBrush"))
                }
            });
            // A 1-pixel line with 12 pixels of margin above and below, so each separator takes 25
            // pixels of vertical space.
            Styles.Add(new Style(x => x.OfType<Border>().Class("separator"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 1d),
                    new Setter(Border.BackgroundProperty, Resource("BorderBrush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 12))
                }
            });
            // The right and bottom margins of 6 space chips apart when an items panel wraps them
            // onto several lines.
            Styles.Add(new Style(x => x.OfType<Border>().Class("language-chip"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("AppCardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Decorator.PaddingProperty, new Thickness(8, 3, 8, 3)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6))
                }
            });
            // The Fill follows the nearest ancestor Button's Foreground, so the icon takes the
            // close button's normal and hover foreground without its own hover style.
            Styles.Add(new Style(x => x.OfType<Path>().Class("close-path"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 13d),
                    new Setter(Layoutable.HeightProperty, 13d),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, AncestorButtonForeground())
                }
            });
            // A 12-by-8 Path with an 8-pixel left gap from the header text in the foreign settings
            // toggle.
            Styles.Add(new Style(x => x.OfType<Path>().Class("chevron-path"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 12d),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, Resource("ForegroundBrush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 1, 0, 0))
                }
            });
            // A 16-pixel icon with 5 pixels before the hint text, filled with the same brush as
            // "hint".
            Styles.Add(new Style(x => x.OfType<Path>().Class("alert-path"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 16d),
                    new Setter(Layoutable.HeightProperty, 16d),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, Resource("AppPositiveBrush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0))
                }
            });
            // Same ancestor Foreground binding as close-path, at 11 pixels for chip remove
            // buttons.
            Styles.Add(new Style(x => x.OfType<Path>().Class("chip-close-path"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 11d),
                    new Setter(Layoutable.HeightProperty, 11d),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, AncestorButtonForeground())
                }
            });
        }

        /// <summary>
        /// Builds one horizontal row of an alert icon and a "hint" text block. New controls are
        /// created on every call, so rows never share children.
        /// </summary>
        private static StackPanel CreateLimitHint(string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(WithClass(new Path { Data = Geometry.Parse(AlertIconData) }, "alert-path"));
            panel.Children.Add(WithClass(new TextBlock { Text = text }, "hint"));
            return panel;
        }

        /// <summary>
        /// A fresh 132-pixel multi-line box on each call, so the shot and review prompts get
        /// separate instances. AcceptsReturn also brings in the multi-line style.
        /// </summary>
        private static TextBox CreatePromptTextBox()
        {
            return new TextBox
            {
                Height = 132,
                AcceptsReturn = true,
                Watermark = "{templates_shot_placeholder}",
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Stacks a header grid over the text box, with the title in the star column and the
        /// counter in the Auto column. The counter's Grid.Column is changed here, and both counter
        /// and textBox become children of new panels, so they must not already have a parent.
        /// </summary>
        private static StackPanel CreatePromptBlock(string title, TextBlock counter, TextBox textBox)
        {
            var block = new StackPanel();
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(WithClass(new TextBlock
            {
                Text = title,
                TextWrapping = TextWrapping.Wrap
            }, "section-title"));
            Grid.SetColumn(counter, 1);
            header.Children.Add(counter);
            block.Children.Add(header);
            block.Children.Add(textBox);
            return block;
        }

        /// <summary>
        /// Wraps label text in a TextBlock with the "field-label" class, which gives it wrapping
        /// and an 8-pixel right margin.
        /// </summary>
        private static TextBlock FieldLabel(string text)
        {
            return WithClass(new TextBlock { Text = text }, "field-label");
        }

        /// <summary>
        /// Adds the class and returns the same instance, so the call can wrap an object initializer
        /// inline.
        /// </summary>
        private static T WithClass<T>(T element, string className) where T : StyledElement
        {
            element.Classes.Add(className);
            return element;
        }

        /// <summary>
        /// Sets Name before registering so the element's Name and its NameScope key match. Each
        /// name should be used once per scope.
        /// </summary>
        private static T Named<T>(INameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Sets the zero-based Grid row and column and returns the control for inline adding. The
        /// values only take effect when the parent is a Grid. For example, Place(x, 1, 1) puts x in
        /// the second row's input column.
        /// </summary>
        private static T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        /// <summary>
        /// Returns a DynamicResourceExtension to use as a Setter value. The key is looked up when
        /// the style applies and again when the resource changes.
        /// </summary>
        private static DynamicResourceExtension Resource(string key)
        {
            return new DynamicResourceExtension(key);
        }

        /// <summary>
        /// Binds one property of target to a dynamic resource, the same lookup Resource gives
        /// styles, for controls that are not styled through a selector.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Binds to the Foreground of the nearest ancestor Button. Paths inside any button
        /// therefore follow that button's styles, including hover.
        /// </summary>
        private static Binding AncestorButtonForeground()
        {
            return new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            };
        }
    }
}
