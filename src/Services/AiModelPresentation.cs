using System.Collections.Frozen;
using System.Globalization;

namespace Melvalin.Avalonia.Services;

internal static class AiModelPresentation
{
    private static readonly FrozenSet<string> Acronyms = new HashSet<string>(
        ["AI", "GPT", "GLM", "K", "M", "OSS"],
        StringComparer.OrdinalIgnoreCase).ToFrozenSet();

    public static AiModelFamily GetFamily(string modelName)
    {
        // Upper-cased so prefixes match in any case. Each prefix includes the underscore, so a
        // name such as "GPT5" falls to Other.
        string normalized = (modelName ?? string.Empty).Trim().ToUpperInvariant();

        if (normalized.StartsWith("CLAUDE_", StringComparison.Ordinal))
        {
            return AiModelFamily.Claude;
        }

        if (normalized.StartsWith("GEMINI_", StringComparison.Ordinal))
        {
            return AiModelFamily.Gemini;
        }

        if (normalized.StartsWith("GROK_", StringComparison.Ordinal))
        {
            return AiModelFamily.Grok;
        }

        if (normalized.StartsWith("YANDEX_", StringComparison.Ordinal))
        {
            return AiModelFamily.Yandex;
        }

        if (normalized.StartsWith("GPT_", StringComparison.Ordinal) ||
            normalized.StartsWith("CHAT_GPT_", StringComparison.Ordinal) ||
            normalized.StartsWith("O1_", StringComparison.Ordinal) ||
            normalized.StartsWith("O3_", StringComparison.Ordinal) ||
            normalized.StartsWith("O4_", StringComparison.Ordinal))
        {
            return AiModelFamily.OpenAi;
        }

        return AiModelFamily.Other;
    }

    /// <summary>
    /// Only the Other title is localized: "ru", in any case, gives Russian and every other language
    /// gives English.
    /// </summary>
    public static string GetFamilyTitle(AiModelFamily family, string language)
    {
        return family switch
        {
            AiModelFamily.OpenAi => "OpenAI",
            AiModelFamily.Claude => "Claude",
            AiModelFamily.Gemini => "Gemini",
            AiModelFamily.Grok => "Grok",
            AiModelFamily.Yandex => "Yandex",
            _ => string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
                ? "Другие"
                : "Other"
        };
    }

    public static string GetDisplayName(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return string.Empty;
        }

        // Example: "GPT_4_1_MINI" becomes "GPT 4.1 Mini", and "CHAT_GPT_4O" becomes "ChatGPT 4O"
        // after the final Replace.
        string[] parts = modelName.Trim().Split('_', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>(parts.Length);

        for (int index = 0; index < parts.Length; index++)
        {
            string current = parts[index];

            // Only two neighbouring all-digit parts merge into a version, so "1_2_3" gives "1.2
            // 3". NumberStyles.None rejects signs and spaces, and parts too large for int are not
            // merged.
            if (index + 1 < parts.Length &&
                int.TryParse(current, NumberStyles.None, CultureInfo.InvariantCulture, out int _) &&
                int.TryParse(parts[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int _))
            {
                result.Add(current + "." + parts[++index]);
                continue;
            }

            result.Add(FormatToken(current));
        }

        return string.Join(" ", result)
            .Replace("Chat GPT", "ChatGPT", StringComparison.Ordinal);
    }

    private static string FormatToken(string token)
    {
        // Parts are never empty because of RemoveEmptyEntries, so token[0] is always present.
        // Parts starting with a digit are fully upper-cased, so "4o" becomes "4O".
        if (Acronyms.Contains(token) || token.All(char.IsDigit) || char.IsDigit(token[0]))
        {
            return token.ToUpperInvariant();
        }

        string lower = token.ToLowerInvariant();
        // Other parts are title-cased, so "SONNET" becomes "Sonnet".
        return char.ToUpperInvariant(lower[0]) + lower[1..];
    }
}
