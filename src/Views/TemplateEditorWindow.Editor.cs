/*
 * A window for editing one assistant template, either a passed template (edit mode) or a new
 * server template. The constructor sets up the code-built parts, then fills the fields from the
 * working template. Save reads the fields back into a new draft based on that template, which lets
 * values the form does not show carry over, and hands the draft to the async save. Delete goes
 * through the async delete. The audio-language list is an observable collection that drives the
 * chip row, and the picked CV file is held until the window closes or another file is picked.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The editor's state and the handlers its code-built layout wires: one template is loaded into
/// the fields, edited, and saved to (or deleted from) the account through the sync service.
/// </summary>
internal partial class TemplateEditorWindow
{
    /// <summary>
    /// The server's limit for one prompt, in characters.
    /// </summary>
    private const int ServerPromptLimit = 20000;

    /// <summary>
    /// Working template that the fields load from and that each save draft starts from.
    /// </summary>
    private readonly TemplateModel _template;
    private readonly bool _isEdit;
    private readonly AssistantTemplateSyncService? _serverService;
    private readonly ObservableCollection<string> _audioLanguages = new();
    private List<SonioxLanguageOption> _sonioxLanguageOptions = new();
    private string _otherLanguageOption = string.Empty;
    private CancellationTokenSource _serverLifetime = new();
    private IDisposable? _selectedCvFile;
    private IStorageFile? _selectedCvStorageFile;
    private bool _serverBusy;
    private bool _serverClosed;
    private bool _generatingServerCv;
    private bool _updatingTranslationFields;

    public TemplateEditorWindow(TemplateModel? template, AssistantTemplateSyncService? syncService = null)
    {
        // Edit mode shows the Delete button, and it keeps an empty audio-language list empty
        // instead of filling in defaults.
        _isEdit = template != null;
        // Falls back to a new server template when CloneTemplate gives null.
        _template = CloneTemplate(template) ?? CreateServerTemplate();
        // Without a passed service, the window creates its own.
        _serverService = syncService ?? new AssistantTemplateSyncService();
        InitializeComponent();
        // Translations are applied after InitializeComponent, once the named controls exist.
        TranslationManager.ApplyTranslations(this);
        SetTitle();
        InitializeServerEditor();
        InitializeRecognizedTranslation();
        ConfigureSonioxLanguageSuggestions();
        // The chip row is bound to the collection itself, so any add or remove redraws the chips.
        AudioLanguagesItemsControl.ItemsSource = _audioLanguages;
        // The fields load last, after the language suggestions and translation controls are set
        // up.
        LoadFields(_template);
        DeleteButton.IsVisible = _isEdit;
        CloseButton.Click += OnCancelClick;
        UpdateServerPromptCounters();
    }

    /// <summary>
    /// The saved template, or null when the editor was cancelled.
    /// </summary>
    public TemplateModel? ResultTemplate { get; private set; }

    /// <summary>
    /// True when the template was deleted from the account.
    /// </summary>
    public bool DeleteRequested { get; private set; }

    private void LoadFields(TemplateModel template)
    {
        NameTextBox.Text = template.Name;
        DescriptionTextBox.Text = template.Description;
        ShotPromptTextBox.Text = template.ShotPrompt;
        ReviewPromptTextBox.Text = template.ReviewCodePrompt;
        SourceLanguageTextBox.Text = template.SourceLanguage;
        TranslationLanguageTextBox.Text = template.TranslationLanguage;
        // LONG maps to index 0 and every other answer type to 1. On reading, only index 1 becomes
        // SHORT.
        AnswerTypeComboBox.SelectedIndex = template.AnswerType == TemplateAnswerType.LONG ? 0 : 1;
        // Only LAST_QUESTION selects index 1, and any other mode shows index 0.
        QuestionModeComboBox.SelectedIndex = template.QuestionAnswerMode == TemplateQuestionAnswerMode.LAST_QUESTION ? 1 : 0;
        ResetAudioLanguages(template.AudioLanguages, useDefaultsWhenEmpty: !_isEdit);
        FillRecognizedTranslation(template);
    }

    /// <summary>
    /// The fields as a template; null (with the message shown) when something is not valid.
    /// </summary>
    private TemplateModel? ReadFields()
    {
        var name = NameTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ShowError(Tr("templates_name_required"));
            return null;
        }

        // The draft starts from the working template, so properties without a field keep their
        // values.
        var draft = CloneTemplate(_template)!;
        draft.Name = name;
        draft.Description = DescriptionTextBox.Text?.Trim() ?? string.Empty;
        draft.ShotPrompt = ShotPromptTextBox.Text?.Trim() ?? string.Empty;
        draft.ReviewCodePrompt = ReviewPromptTextBox.Text?.Trim() ?? string.Empty;
        draft.SourceLanguage = NormalizeEditorLanguage(SourceLanguageTextBox.Text);
        draft.TranslationLanguage = NormalizeEditorLanguage(TranslationLanguageTextBox.Text);
        draft.AnswerType = AnswerTypeComboBox.SelectedIndex == 1 ? TemplateAnswerType.SHORT : TemplateAnswerType.LONG;
        draft.QuestionAnswerMode = GetQuestionAnswerMode();
        draft.AudioLanguages = _audioLanguages.ToList();
        // A failed read of the translation settings abandons the whole draft.
        if (!TryReadRecognizedTranslation(_template, out var language, out var synchronous))
            return null;
        draft.RecognizedPhrasesTranslationLanguage = language;
        draft.SynchronousTranslationEnabled = synchronous;
        return draft;
    }

    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // Clears the earlier message, so only errors from this attempt stay visible.
        HideError();
        // A null draft means validation failed, and nothing is sent.
        if (ReadFields() is { } draft)
            await SaveServerTemplateAsync(draft);
    }

    private async void DeleteButton_Click(object? sender, RoutedEventArgs e) => await DeleteServerTemplateAsync(_template);

    /// <summary>
    /// Closing with false leaves ResultTemplate null, which marks the editor as cancelled.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(false);

    private async void SelectCvFileButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = BuildFileTypes("template_cv_file_filter")
        });
        // Cancelling the picker returns no file, so the earlier selection stays.
        if (files.FirstOrDefault() is not { } file)
            return;

        // Releases the previous file before replacing it. Both fields hold the same file: one for
        // disposal, one for reading.
        _selectedCvFile?.Dispose();
        _selectedCvFile = file;
        _selectedCvStorageFile = file;
        CvFilePathTextBlock.Text = file.Name;
        // Refreshes the generation controls for the not-busy state now that a file is picked.
        SetCvGenerationState(false);
    }

    private async void GenerateCvDescriptionButton_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing until a CV file has been picked.
        if (_selectedCvStorageFile is { } file)
            await GenerateServerCvDescriptionAsync(file);
    }

    private void AddAudioLanguageButton_Click(object? sender, RoutedEventArgs e) => AddAudioLanguage();

    /// <summary>
    /// Adds the typed language once (case-insensitively) and clears the box.
    /// </summary>
    private void AddAudioLanguage()
    {
        // The typed text is normalized first, so the duplicate check compares normalized values.
        var language = NormalizeEditorLanguage(AudioLanguageTextBox.Text);
        if (string.IsNullOrWhiteSpace(language))
            return;
        // With "English" present, typing "english" adds nothing, though the box is still cleared.
        if (!_audioLanguages.Contains(language, StringComparer.OrdinalIgnoreCase))
            _audioLanguages.Add(language);
        AudioLanguageTextBox.Text = string.Empty;
    }

    /// <summary>
    /// Chips wrap onto new lines instead of overflowing sideways.
    /// </summary>
    private static Panel CreateAudioLanguagesItemsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// A chip with the language and a button that removes it; the editor's styles draw both.
    /// </summary>
    private Control CreateAudioLanguageItem(object? item, INameScope nameScope)
    {
        // A non-string item shows as an empty chip.
        var language = item as string ?? string.Empty;
        var closePath = new global::Avalonia.Controls.Shapes.Path
        {
            // The icon ignores hits, so clicks land on the remove button around it.
            IsHitTestVisible = false,
            Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
            Classes = { "chip-close-path" }
        };
        var remove = new Button { Content = closePath, Classes = { "chip-remove" } };
        // Removes by the string captured for this chip. The case-insensitive add check keeps it
        // from matching another entry.
        remove.Click += (_, _) => _audioLanguages.Remove(language);
        return new Border
        {
            Classes = { "language-chip" },
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = language, VerticalAlignment = VerticalAlignment.Center }, remove } }
        };
    }
}
