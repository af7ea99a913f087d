/*
 * Turns a language code or a language name into a display name in the UI language, using two fixed
 * tables of Russian and English names keyed by two-letter code. Inputs are first reduced to a
 * lowercase primary subtag. Values found in neither table come back trimmed, as given.
 */
namespace Melvalin.Avalonia.Services;

internal static class LanguageDisplayNames
{
    private static readonly IReadOnlyDictionary<string, string> RuNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = "Русский",
        ["en"] = "Английский",
        ["es"] = "Испанский",
        ["fr"] = "Французский",
        ["de"] = "Немецкий",
        ["tr"] = "Турецкий",
        ["ja"] = "Японский",
        ["ko"] = "Корейский",
        ["zh"] = "Китайский",
        ["it"] = "Итальянский",
        ["pl"] = "Польский",
        ["nl"] = "Нидерландский",
    };

    private static readonly IReadOnlyDictionary<string, string> EnNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = "Russian",
        ["en"] = "English",
        ["es"] = "Spanish",
        ["fr"] = "French",
        ["de"] = "German",
        ["tr"] = "Turkish",
        ["ja"] = "Japanese",
        ["ko"] = "Korean",
        ["zh"] = "Chinese",
        ["it"] = "Italian",
        ["pl"] = "Polish",
        ["nl"] = "Dutch",
    };

    public static string GetDisplayName(string? codeOrName, string? uiLanguage)
    {
        var uiCode = NormalizeLanguage(uiLanguage);
        if (string.IsNullOrWhiteSpace(codeOrName))
        {
            // Blank input names the UI language itself; with both arguments null, both normalize
            // to "ru", and the result is the Russian entry for "ru".
            return GetLocalizedName(uiCode, uiCode);
        }

        var languageCode = TryResolveLanguageCode(codeOrName);
        // A value that is neither a known code nor a known name passes through trimmed, e.g.
        // "Esperanto" stays "Esperanto".
        return languageCode is not null ? GetLocalizedName(languageCode, uiCode) : codeOrName.Trim();
    }

    private static string GetLocalizedName(string languageCode, string uiLanguageCode)
    {
        if (string.Equals(uiLanguageCode, "ru", StringComparison.OrdinalIgnoreCase)
            && RuNames.TryGetValue(languageCode, out var ruName))
        {
            return ruName;
        }

        if (string.Equals(uiLanguageCode, "en", StringComparison.OrdinalIgnoreCase)
            && EnNames.TryGetValue(languageCode, out var enName))
        {
            return enName;
        }

        // Any other UI language falls back to the English name and then to the bare code, e.g.
        // blank input with UI language "fi-FI" returns "fi".
        return EnNames.TryGetValue(languageCode, out var fallbackEnName) ? fallbackEnName : languageCode;
    }

    private static string? TryResolveLanguageCode(string codeOrName)
    {
        var normalized = NormalizeLanguage(codeOrName);
        if (RuNames.ContainsKey(normalized) || EnNames.ContainsKey(normalized))
        {
            return normalized;
        }

        // Otherwise the value is matched as a display name, Russian table first; FirstOrDefault on
        // a dictionary yields a default pair whose Key is null when nothing matches.
        var ruKey = RuNames.FirstOrDefault(x => string.Equals(x.Value, codeOrName.Trim(), StringComparison.OrdinalIgnoreCase)).Key;
        return ruKey ?? EnNames.FirstOrDefault(x => string.Equals(x.Value, codeOrName.Trim(), StringComparison.OrdinalIgnoreCase)).Key;
    }

    private static string NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "ru";
        }

        var value = language.Trim();
        var separatorIndex = value.IndexOfAny(['-', '_']);
        // Only the part before the first '-' or '_' is kept, so "en-US" and "EN_gb" both become
        // "en"; a separator at index 0 keeps the whole string.
        return (separatorIndex > 0 ? value[..separatorIndex] : value).ToLowerInvariant();
    }
}
