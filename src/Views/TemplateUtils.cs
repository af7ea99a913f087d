using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Template defaults that follow the interface language: a template's answer translation language
/// (the language of a foreign interview's answers for the user) defaults to the interface language.
/// </summary>
internal static class TemplateUtils
{
    private const string TemplatesKey = "Templates";

    /// <summary>
    /// Gives templates without an answer translation language the interface language. Returns
    /// whether any template changed; the caller saves.
    /// </summary>
    public static bool SyncForeignInterviewDefaultsToCurrentLanguage(JsonConfigStore config)
    {
        var language = config.GetString("Language", TranslationManager.GetCurrentLanguageTag());
        var templates = config.GetList<TemplateModel>(TemplatesKey);
        var changed = false;
        foreach (var template in templates.Where(template => string.IsNullOrWhiteSpace(template.TranslationLanguage)))
        {
            template.TranslationLanguage = language;
            changed = true;
        }

        if (changed)
            config.SetList(TemplatesKey, templates);
        return changed;
    }

    /// <summary>
    /// Templates that followed the old interface language follow the new one; a language chosen
    /// on purpose stays.
    /// </summary>
    public static void UpdateForeignInterviewDefaultsOnLanguageChange(JsonConfigStore config, string oldValue, string newValue)
    {
        if (string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
            return;

        var oldCode = WhisperLanguageCodes.GetCode(oldValue);
        var templates = config.GetList<TemplateModel>(TemplatesKey);
        var changed = false;
        foreach (var template in templates.Where(template =>
                     string.IsNullOrWhiteSpace(template.TranslationLanguage) ||
                     string.Equals(WhisperLanguageCodes.GetCode(template.TranslationLanguage), oldCode, StringComparison.OrdinalIgnoreCase)))
        {
            template.TranslationLanguage = newValue;
            changed = true;
        }

        if (changed)
            config.SetList(TemplatesKey, templates);
    }

    /// <summary>
    /// The recognition settings (languages, translation) are taken from the selected template when
    /// a session connects; after a template is saved the runtime configuration is reloaded, once
    /// the dialog has returned, so the next connection uses the saved values.
    /// </summary>
    public static void ScheduleSttPromptProcessing(TemplateModel resultTemplate)
    {
        Dispatcher.UIThread.Post(() => AppState.ReloadRuntimeConfig(false), DispatcherPriority.Background);
    }
}
