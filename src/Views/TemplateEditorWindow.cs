/*
 * Shared helpers for the template editor: localization shortcuts, language normalization and
 * defaults, the multipart form for CV upload, template cloning, and the controls for translating
 * recognized phrases. Those controls switch between a Soniox language picker, used when
 * synchronous translation is on and the speech model is MULTI_LANG_STREAM, and a free-text
 * language box. While code fills these controls, _updatingTranslationFields makes their change
 * handlers return early so they don't overwrite each other. When _serverService is set, language
 * values are only trimmed; otherwise they are mapped to display names through
 * WhisperLanguageCodes.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal partial class TemplateEditorWindow : ProtectedWindow
{
    /// <summary>
    /// Entries follow CvTextSizePercentOptions order, and the plain limit label is appended last,
    /// so its index equals the number of percent options.
    /// </summary>
    private static string[] BuildCvTextSizeOptions() =>
        CvTextSizePercentOptions.Select(percent => Tf("template_cv_percent_limit", percent))
            .Concat([Tr("template_cv_limit")])
            .ToArray();

    private void SetCvGenerationState(bool isGenerating)
    {
        UiSafe.Do(GenerateCvDescriptionButton, () =>
        {
            // Generation also needs a selected CV file, so the button stays off after generation
            // ends if no file was chosen.
            GenerateCvDescriptionButton.IsEnabled = !isGenerating && _selectedCvFile != null;
            SelectCvFileButton.IsEnabled = !isGenerating;
            CvGenerationProgressBar.IsVisible = isGenerating;
            GenerateCvDescriptionButton.Content = isGenerating
                ? T("Генерация...")
                : Tr("template_cv_generate");
        });
    }

    private void HideError()
    {
        UiSafe.Do(ErrorBorder, () => ErrorBorder.IsVisible = false);
    }

    /// <summary>
    /// Returns early once the window is closed, so late async failures don't touch its controls;
    /// the message is passed through TranslateUiText before display.
    /// </summary>
    private void ShowError(string message)
    {
        if (_serverClosed)
            return;

        UiSafe.Do(ErrorBorder, () =>
        {
            ErrorText.Text = T(message);
            ErrorBorder.IsVisible = true;
        });
    }

    /// <summary>
    /// Clears the list, then normalizes, drops blanks and removes case-insensitive duplicates,
    /// keeping the first; for example ["English", "english", " "] ends as ["English"]. Defaults are
    /// used only when nothing is left and useDefaultsWhenEmpty is true.
    /// </summary>
    private void ResetAudioLanguages(IEnumerable<string> audioLanguages, bool useDefaultsWhenEmpty)
    {
        _audioLanguages.Clear();
        var languages = (audioLanguages ?? [])
            .Select(language => NormalizeEditorLanguage(language))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (languages.Count == 0 && useDefaultsWhenEmpty)
        {
            languages = GetDefaultAudioLanguages(GetDefaultSourceLanguage());
        }

        foreach (var language in languages)
        {
            _audioLanguages.Add(language);
        }
    }

    private static MultipartFormDataContent BuildCvMultipartContent(
        byte[] fileBytes,
        string fileName,
        int textSize)
    {
        // The form holds three parts: the current UI language tag, the file as octet-stream under
        // "file", and textSize formatted with the invariant culture so its digits are never
        // localized.
        var form = new MultipartFormDataContent
        {
            { new StringContent(TranslationManager.GetCurrentLanguageTag()), "language" }
        };

        var fileContent = new ByteArrayContent(fileBytes);
        fileContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", fileName);
        form.Add(new StringContent(textSize.ToString(CultureInfo.InvariantCulture)), "textSize");
        return form;
    }

    private static TemplateModel CreateDefaultTemplate()
    {
        var sourceLanguage = GetDefaultSourceLanguage();
        return new TemplateModel
        {
            SourceLanguage = sourceLanguage,
            AnswerType = TemplateAnswerType.SHORT,
            AudioLanguages = GetDefaultAudioLanguages(sourceLanguage),
            RecognizedTranslationMode = RecognizedTranslationMode.AUTO,
            TranslateAnswerToSourceLanguage = true
        };
    }

    private static bool IsUnlimitedTemplateMode()
    {
        // Counts as unlimited with a custom API key or developer mode LLM or LLM_STT; a null
        // RuntimeConfig makes each check false.
        return AppState.RuntimeConfig?.UseCustomApiKey == true
            || AppState.RuntimeConfig?.DeveloperMode == DeveloperMode.LLM
            || AppState.RuntimeConfig?.DeveloperMode == DeveloperMode.LLM_STT;
    }

    /// <summary>
    /// AudioLanguages is copied into a new list, so editing the clone's languages leaves the source
    /// template's list unchanged.
    /// </summary>
    private static TemplateModel? CloneTemplate(TemplateModel? template) => template == null
        ? null
        : new TemplateModel
        {
            Id = template.Id,
            Name = template.Name,
            Description = template.Description,
            ShotPrompt = template.ShotPrompt,
            ReviewCodePrompt = template.ReviewCodePrompt,
            SourceLanguage = template.SourceLanguage,
            TranslationLanguage = template.TranslationLanguage,
            RecognizedPhrasesTranslationLanguage = template.RecognizedPhrasesTranslationLanguage,
            SynchronousTranslationEnabled = template.SynchronousTranslationEnabled,
            TranslateAnswerToSourceLanguage = template.TranslateAnswerToSourceLanguage,
            RecognizedTranslationMode = template.RecognizedTranslationMode,
            AnswerType = template.AnswerType,
            QuestionAnswerMode = template.QuestionAnswerMode,
            AudioLanguages = [.. template.AudioLanguages]
        };

    private static string NormalizeLanguage(string? value, string fallback)
    {
        // Null, empty or whitespace input returns the fallback; anything else is trimmed and
        // mapped to its display name.
        var language = value?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(language)
            ? WhisperLanguageCodes.CodeOrNameToDisplayName(language)
            : fallback;
    }

    /// <summary>
    /// In server mode the raw trimmed value is kept and legacyFallback is ignored; a null value
    /// becomes an empty string.
    /// </summary>
    private string NormalizeEditorLanguage(string? value, string legacyFallback = "")
        => _serverService == null
            ? NormalizeLanguage(value, legacyFallback)
            : value?.Trim() ?? string.Empty;

    private static string GetDefaultSourceLanguage()
    {
        return WhisperLanguageCodes.CodeOrNameToDisplayName(
            AppState.Config.GetString("DefaultForeignInterviewAnswerLanguage", "Русский"));
    }

    private static List<string> GetDefaultAudioLanguages(string sourceLanguage)
    {
        // A non-empty configured list wins; otherwise the literal pair is built with the source
        // language, and duplicates collapse, so when the source language equals the literal only
        // one entry remains.
        var configured = AppState.Config.GetList<string>("DefaultForeignInterviewAudioLanguages")
            .Select(WhisperLanguageCodes.CodeOrNameToDisplayName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (configured.Count > 0)
            return configured;

        return new[] { "Английский", sourceLanguage }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// "#,0" groups digits with commas in the invariant culture, and those commas become dots:
    /// 1234567 gives "1,234,567" and then "1.234.567".
    /// </summary>
    private static string FormatNumber(int value) =>
        value.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", ".");

    private static string T(string text) => TranslationManager.TranslateUiText(text);
    private static string Tr(string key) => TranslationManager.GetUiTranslation(key);
    private static string Tf(string key, params object[] args) => TranslationManager.FormatUi(key, args);

    private static IReadOnlyList<FilePickerFileType> BuildFileTypes(string filterKey)
    {
        // The translated filter alternates a name and a ';'-separated pattern list, split on '|';
        // for example "Docs|*.pdf;*.docx|All|*.*" yields two file types. The i + 1 bound drops a
        // trailing name that has no patterns.
        var parts = TranslationManager.GetTranslation(filterKey)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<FilePickerFileType>();
        for (var i = 0; i + 1 < parts.Length; i += 2)
        {
            var patterns = parts[i + 1].Split(
                ';',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            result.Add(new FilePickerFileType(TranslationManager.TranslateUiText(parts[i]))
            {
                Patterns = patterns
            });
        }

        // If the filter yields no pairs, the picker falls back to a single CV type with document
        // patterns.
        return result.Count > 0 ? result : [new FilePickerFileType("CV") { Patterns = ["*.pdf", "*.doc", "*.docx", "*.rtf"] }];
    }

    private void InitializeRecognizedTranslation()
    {
        // The option names are loaded in the current UI language, so name lookups below compare
        // against localized names.
        _sonioxLanguageOptions = SonioxTranslationLanguages.GetOptions(TranslationManager.GetCurrentLanguageTag());
        _otherLanguageOption = Tr("template_other_translation_language");

        UiSafe.Do(SonioxTranslationLanguageBox, () =>
        {
            SonioxTranslationLanguageBox.ItemsSource = _sonioxLanguageOptions.Select(option => option.Name)
                .Append(_otherLanguageOption).ToArray();
            // Shows options whose names start with the trimmed search, ignoring case; the "other"
            // entry always stays visible so the user can switch to free text.
            SonioxTranslationLanguageBox.ItemFilter = (search, item) =>
                item is string value && (value == _otherLanguageOption
                    || value.StartsWith((search?.Trim() ?? string.Empty), StringComparison.OrdinalIgnoreCase));
        });
        SynchronousTranslationCheckBox.IsCheckedChanged += (_, _) => UpdateRecognizedTranslationMode();
        SonioxTranslationLanguageBox.SelectionChanged += SonioxTranslationLanguageBox_SelectionChanged;
        SonioxTranslationLanguageBox.GotFocus += (_, _) => ReopenSonioxLanguageSuggestions();
        // handledEventsToo lets this handler run even when the picker or its inner parts have
        // already marked the press as handled.
        SonioxTranslationLanguageBox.AddHandler(
            InputElement.PointerPressedEvent,
            SonioxTranslationLanguageBox_PointerPressed,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private void SonioxTranslationLanguageBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(SonioxTranslationLanguageBox).Properties.IsLeftButtonPressed)
            ReopenSonioxLanguageSuggestions();
    }

    private void ReopenSonioxLanguageSuggestions()
    {
        var box = SonioxTranslationLanguageBox;
        // Reopens only for partial text: the box is visible and closed, and its text is non-empty
        // but not an exact option name.
        if (box.IsEffectivelyVisible && !box.IsDropDownOpen
            && !string.IsNullOrWhiteSpace(box.Text)
            && FindSonioxOptionByName(box.Text) == null)
        {
            box.IsDropDownOpen = true;
        }
    }

    private void FillRecognizedTranslation(TemplateModel template)
    {
        // Programmatic changes below would fire the change handlers; the flag makes them return,
        // and finally resets it even if a step throws.
        _updatingTranslationFields = true;
        try
        {
            var soniox = IsSonioxSelected();
            RecognizedTranslationLanguageTextBox.Text =
                NormalizeEditorLanguage(template.RecognizedPhrasesTranslationLanguage);
            var option = FindSonioxOptionByCode(template.RecognizedPhrasesTranslationLanguage);
            SonioxTranslationLanguageBox.Text = option?.Name ?? string.Empty;
            SynchronousTranslationCheckBox.IsEnabled = soniox;
            // Checked only when Soniox is the model, the template asked for synchronous
            // translation and its language maps to a known Soniox option.
            SynchronousTranslationCheckBox.IsChecked =
                soniox && template.SynchronousTranslationEnabled && option != null;
            SonioxRequiredTextBlock.IsVisible = !soniox;
            // Tells the user the stored synchronous language is not in the Soniox list.
            OtherTranslationLanguageNotice.IsVisible =
                template.SynchronousTranslationEnabled && option == null;
            SetRecognizedTranslationFieldVisibility();
        }
        finally
        {
            _updatingTranslationFields = false;
        }
    }

    private void UpdateRecognizedTranslationMode()
    {
        if (_updatingTranslationFields)
            return;

        UiSafe.Do(this, () =>
        {
            // Turning synchronous on looks up the free-text language as a Soniox code and shows
            // its name; turning it off copies an exact Soniox name back into the free-text box.
            if (SynchronousTranslationCheckBox.IsChecked == true)
            {
                var option = FindSonioxOptionByCode(RecognizedTranslationLanguageTextBox.Text);
                SonioxTranslationLanguageBox.SelectedItem = null;
                SonioxTranslationLanguageBox.Text = option?.Name ?? string.Empty;
                OtherTranslationLanguageNotice.IsVisible = false;
            }
            else
            {
                var selectedOption = FindSonioxOptionByName(SonioxTranslationLanguageBox.Text);
                if (selectedOption != null)
                    RecognizedTranslationLanguageTextBox.Text = selectedOption.Name;
            }

            SetRecognizedTranslationFieldVisibility();
        });
    }

    private void SonioxTranslationLanguageBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Reacts only when the "other" entry is picked while synchronous translation is on; every
        // other selection is left to the picker itself.
        if (_updatingTranslationFields
            || SynchronousTranslationCheckBox.IsChecked != true
            || SonioxTranslationLanguageBox.SelectedItem is not string selectedText
            || selectedText != _otherLanguageOption)
        {
            return;
        }

        UiSafe.Do(this, () =>
        {
            var search = SonioxTranslationLanguageBox.SearchText?.Trim();
            _updatingTranslationFields = true;
            try
            {
                // This runs under the flag, so UpdateRecognizedTranslationMode does not copy
                // values back when the checkbox changes.
                SynchronousTranslationCheckBox.IsChecked = false;
                // The typed search carries over to the free-text box unless it is blank, the
                // "other" label itself, or an exact Soniox name.
                if (!string.IsNullOrWhiteSpace(search) && search != _otherLanguageOption
                    && FindSonioxOptionByName(search) == null)
                {
                    RecognizedTranslationLanguageTextBox.Text = search;
                }

                SetRecognizedTranslationFieldVisibility();
                OtherTranslationLanguageNotice.IsVisible = true;
                RecognizedTranslationLanguageTextBox.Focus();
            }
            finally
            {
                _updatingTranslationFields = false;
            }
        });
    }

    private void SetRecognizedTranslationFieldVisibility()
    {
        var synchronous = SynchronousTranslationCheckBox.IsChecked == true;
        SonioxTranslationLanguageBox.IsVisible = synchronous;
        RecognizedTranslationLanguageTextBox.IsVisible = !synchronous;
        if (!synchronous)
            SonioxTranslationLanguageBox.IsDropDownOpen = false;
    }

    private bool TryReadRecognizedTranslation(
        TemplateModel? existing,
        out string language,
        out bool synchronous)
    {
        // Returns false only when synchronous mode is on and the picker text matches no Soniox
        // option, after showing an error; otherwise the language comes from the free-text box.
        var soniox = IsSonioxSelected();
        synchronous = soniox && SynchronousTranslationCheckBox.IsChecked == true;
        language = NormalizeEditorLanguage(RecognizedTranslationLanguageTextBox.Text);

        if (synchronous)
        {
            var option = FindSonioxOptionByName(SonioxTranslationLanguageBox.Text);
            if (option == null)
            {
                ShowError(Tr("template_soniox_translation_language_invalid"));
                return false;
            }

            language = option.Code;
        }
        else if (!soniox && existing?.SynchronousTranslationEnabled == true
            && language == NormalizeEditorLanguage(existing.RecognizedPhrasesTranslationLanguage))
        {
            var existingOption = FindSonioxOptionByCode(existing.RecognizedPhrasesTranslationLanguage);
            if (existingOption != null)
            {
                synchronous = true;
                language = existingOption.Code;
            }
        }

        return true;
    }

    private SonioxLanguageOption? FindSonioxOptionByCode(string? language)
    {
        // An input that GetCode cannot map gives null, and then no option is searched.
        var code = SonioxTranslationLanguages.GetCode(language);
        return code == null ? null : _sonioxLanguageOptions.FirstOrDefault(option => option.Code == code);
    }

    private SonioxLanguageOption? FindSonioxOptionByName(string? name) =>
        _sonioxLanguageOptions.FirstOrDefault(option =>
            string.Equals(option.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool IsSonioxSelected() =>
        (AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(false)).SttModel
        == SttModel.MULTI_LANG_STREAM;

}
