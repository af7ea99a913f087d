/*
 * Converts language identifiers between two-letter Whisper codes and Russian display names.
 * LanguageNames gives display names for twelve codes. LanguageCodes accepts any of twenty codes,
 * or their Russian or English names, and returns the code. Both tables compare keys ignoring case.
 * GetCode is the lenient lookup that always yields some code and defaults to "ru", while
 * TryGetKnownCode reports whether the input is known.
 */
using System;
using System.Collections.Generic;

namespace Melvalin.Avalonia.Services
{
    internal static class WhisperLanguageCodes
    {
        /// <summary>
        /// Only these twelve codes have a display name; other codes such as "pt" are shown as
        /// entered by CodeOrNameToDisplayName.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ru"] = "Русский",
            ["en"] = "Английский",
            ["es"] = "Испанский",
            ["fr"] = "Французский",
            ["de"] = "Немецкий",
            ["it"] = "Итальянский",
            ["tr"] = "Турецкий",
            ["ja"] = "Японский",
            ["ko"] = "Корейский",
            ["zh"] = "Китайский",
            ["pl"] = "Польский",
            ["nl"] = "Нидерландский"
        };

        /// <summary>
        /// Codes, Russian names and English names share one table, so a single case-insensitive
        /// lookup resolves "EN", "Английский" or "english" to "en".
        /// </summary>
        private static readonly Dictionary<string, string> LanguageCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ru"] = "ru",
            ["en"] = "en",
            ["es"] = "es",
            ["fr"] = "fr",
            ["de"] = "de",
            ["it"] = "it",
            ["tr"] = "tr",
            ["ja"] = "ja",
            ["ko"] = "ko",
            ["zh"] = "zh",
            ["pl"] = "pl",
            ["nl"] = "nl",
            ["pt"] = "pt",
            ["uk"] = "uk",
            ["hi"] = "hi",
            ["ar"] = "ar",
            ["sv"] = "sv",
            ["no"] = "no",
            ["cs"] = "cs",
            ["vi"] = "vi",

            ["Русский"] = "ru",
            ["Английский"] = "en",
            ["Испанский"] = "es",
            ["Французский"] = "fr",
            ["Немецкий"] = "de",
            ["Итальянский"] = "it",
            ["Турецкий"] = "tr",
            ["Японский"] = "ja",
            ["Корейский"] = "ko",
            ["Китайский"] = "zh",
            ["Польский"] = "pl",
            ["Нидерландский"] = "nl",
            ["Португальский"] = "pt",
            ["Украинский"] = "uk",
            ["Хинди"] = "hi",
            ["Арабский"] = "ar",
            ["Шведский"] = "sv",
            ["Норвежский"] = "no",
            ["Чешский"] = "cs",
            ["Вьетнамский"] = "vi",

            ["Russian"] = "ru",
            ["English"] = "en",
            ["Spanish"] = "es",
            ["French"] = "fr",
            ["German"] = "de",
            ["Italian"] = "it",
            ["Turkish"] = "tr",
            ["Japanese"] = "ja",
            ["Korean"] = "ko",
            ["Chinese"] = "zh",
            ["Polish"] = "pl",
            ["Dutch"] = "nl",
            ["Portuguese"] = "pt",
            ["Ukrainian"] = "uk",
            ["Hindi"] = "hi",
            ["Arabic"] = "ar",
            ["Swedish"] = "sv",
            ["Norwegian"] = "no",
            ["Czech"] = "cs",
            ["Vietnamese"] = "vi"
        };

        public static string CodeOrNameToDisplayName(string? codeOrName)
        {
            if (string.IsNullOrWhiteSpace(codeOrName))
                return string.Empty;

            string value = codeOrName.Trim();
            // The lookup uses the trimmed text, so " EN " yields "Английский"; an unknown value
            // such as "Finnish" comes back trimmed but otherwise unchanged.
            return LanguageNames.TryGetValue(value, out string? displayName)
                ? displayName
                : value;
        }

        public static bool TryGetKnownCode(string? languageName, out string code)
        {
            // The input is not trimmed, so " en" is rejected here although GetCode accepts it;
            // null is looked up as an empty string and fails.
            return LanguageCodes.TryGetValue(languageName ?? string.Empty, out code!);
        }

        public static string GetCode(string? languageName)
        {
            // Blank or null input defaults to Russian rather than failing.
            if (string.IsNullOrWhiteSpace(languageName))
                return "ru";

            string value = languageName.Trim();
            if (LanguageCodes.TryGetValue(value, out string? code))
                return code;

            foreach (KeyValuePair<string, string> item in LanguageNames)
            {
                if (string.Equals(item.Value, value, StringComparison.OrdinalIgnoreCase))
                    return item.Key;
            }

            // An unrecognised two-letter value is passed through in lower case, so "FI" gives
            // "fi"; anything else, such as "Finnish", falls back to "ru".
            return value.Length == 2 ? value.ToLowerInvariant() : "ru";
        }
    }
}
