using System.Globalization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Models;

/// <summary>
/// The languages recognized phrases can be translated into, as two-letter codes. Templates may
/// store either the code or a language name; both resolve to the code.
/// </summary>
internal static class SonioxTranslationLanguages
{
    private static readonly string[] Codes =
    [
        "en", "ru", "de", "fr", "es", "it", "pt", "nl", "pl", "uk", "tr", "ar", "he", "hi", "ja", "ko",
        "zh", "id", "vi", "th", "sv", "da", "fi", "no", "cs", "sk", "ro", "hu", "el", "bg", "sr", "hr",
        "kk", "uz", "az", "ka", "hy", "be", "lt", "lv", "et", "ms", "fa"
    ];

    /// <summary>
    /// "de", "German" and "Deutsch" all give "de"; anything unknown gives null.
    /// </summary>
    public static string? GetCode(string? language)
    {
        var text = language?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;

        return Codes.FirstOrDefault(code =>
            string.Equals(code, text, StringComparison.OrdinalIgnoreCase) ||
            Names(code).Any(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase)));
    }

    public static string GetDisplayName(string language, string currentLanguageTag)
    {
        var code = GetCode(language);
        return code == null ? language : DisplayName(code, currentLanguageTag);
    }

    public static List<SonioxLanguageOption> GetOptions(string currentLanguageTag) =>
        Codes.Select(code => new SonioxLanguageOption(code, DisplayName(code, currentLanguageTag)))
            .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The language's name as the interface language writes it, e.g. "немецкий" for "de" in
    /// Russian, with a capital first letter.
    /// </summary>
    private static string DisplayName(string code, string currentLanguageTag)
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(currentLanguageTag);
            var name = CultureInfo.GetCultureInfo(code).DisplayName;
            return name.Length == 0 ? code : char.ToUpper(name[0], CultureInfo.CurrentUICulture) + name[1..];
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo(code).EnglishName;
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    private static IEnumerable<string> Names(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code);
        return [culture.EnglishName, culture.NativeName, DisplayName(code, "ru")];
    }
}
