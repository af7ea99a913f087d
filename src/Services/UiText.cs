using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Main-window texts. The language argument names the interface language the caller shows;
/// TranslationManager holds the texts of the loaded language.
/// </summary>
internal static class UiText
{
    public static string Get(string? language, string key) => TranslationManager.GetUiTranslation(key);

    public static string GetTemplatePlaceholder(string language) => Get(language, "template_placeholder");

    public static string BalanceNotAvailable(string language) => Get(language, "balance_not_available");

    public static string AnswerModeHint(string language) => Get(language, "answer_mode_hint");

    public static string AnswerModeLabel(string language) => Get(language, "answer_mode_label");

    public static string AskedQuestionsSummary(string language, object? askedQuestionsCount) =>
        string.Format(Get(language, "asked_questions_summary"), askedQuestionsCount ?? 0);
}
