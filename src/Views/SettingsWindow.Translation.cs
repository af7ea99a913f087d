using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Interface text by translation key.
    /// </summary>
    private static string Tr(string key) => TranslationManager.GetUiTranslation(key);

    /// <summary>
    /// A translated pattern filled with the arguments.
    /// </summary>
    private static string Tf(string key, params object[] args) => TranslationManager.FormatUi(key, args);

    /// <summary>
    /// Russian interface text as written in the code, shown in the interface language.
    /// </summary>
    private static string T(string text) => TranslationManager.TranslateUiText(text);
}
