/*
 * Splits a fenced Markdown code block into its code and a display language name. Parse unifies
 * line endings and recognizes a leading ``` or ~~~ fence. It takes the first word of the info
 * string as the language and strips a trailing closing fence. Text without a fence is returned as
 * given, with the fallback language. NormalizeLanguage maps aliases case-insensitively to display
 * names and also backs the diagram and math checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Chat;

internal readonly record struct CodeBlockContent(string Code, string Language);

internal static class CodeBlockParser
{
    /// <summary>
    /// Keys match case-insensitively; tokens that are not listed pass through as written, e.g. rust
    /// stays rust.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["c#"] = "C#",
        ["cs"] = "C#",
        ["csharp"] = "C#",
        ["dotnet"] = "C#",
        ["py"] = "Python",
        ["python"] = "Python",
        ["js"] = "JavaScript",
        ["javascript"] = "JavaScript",
        ["node"] = "JavaScript",
        ["jsx"] = "JavaScript",
        ["ts"] = "TypeScript",
        ["typescript"] = "TypeScript",
        ["tsx"] = "TypeScript",
        ["java"] = "Java",
        ["kt"] = "Kotlin",
        ["kotlin"] = "Kotlin",
        ["cpp"] = "C++",
        ["c++"] = "C++",
        ["cc"] = "C++",
        ["c"] = "C",
        ["html"] = "HTML",
        ["xml"] = "XML",
        ["xaml"] = "XAML",
        ["css"] = "CSS",
        ["json"] = "JSON",
        ["sql"] = "SQL",
        ["sh"] = "Shell",
        ["bash"] = "Shell",
        ["shell"] = "Shell",
        ["ps1"] = "PowerShell",
        ["powershell"] = "PowerShell",
        ["md"] = "Markdown",
        ["markdown"] = "Markdown",
        ["latex"] = "LaTeX",
        ["tex"] = "LaTeX",
        ["math"] = "LaTeX",
        ["formula"] = "LaTeX",
        ["katex"] = "LaTeX",
        ["mermaid"] = "Mermaid",
        ["mmd"] = "Mermaid",
        ["flowchart"] = "Mermaid",
        ["graph"] = "Mermaid",
        ["plantuml"] = "PlantUML",
        ["puml"] = "PlantUML",
        ["uml"] = "UML",
        ["text"] = "text",
        ["txt"] = "text",
        ["plain"] = "text",
        ["plaintext"] = "text"
    };

    public static CodeBlockContent Parse(string? text, string? fallbackLanguage = null)
    {
        var normalized = text ?? string.Empty;
        // The unfenced return uses the original text, so line-ending and leading-whitespace
        // changes apply only to fenced blocks.
        var working = normalized
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .TrimStart();

        if (TryGetFenceMarker(working, out var marker))
        {
            var firstNewLine = working.IndexOf('\n');
            var fenceLine = firstNewLine >= 0 ? working[..firstNewLine] : working;
            // For example, "```cs title=x" gives the info "cs title=x", whose first token cs maps
            // to C#.
            var info = fenceLine.Length > marker.Length
                ? fenceLine[marker.Length..].Trim()
                : string.Empty;
            // A fence with no newline yields empty code.
            var code = firstNewLine >= 0 ? working[(firstNewLine + 1)..] : string.Empty;

            // Blank lines around the code are trimmed after the closing fence is removed.
            return new CodeBlockContent(
                RemoveClosingFence(code, marker).Trim('\n'),
                NormalizeLanguage(GetFirstLanguageToken(info), fallbackLanguage));
        }

        // Unfenced text gets the fallback language, or text when that is empty.
        return new CodeBlockContent(normalized, NormalizeLanguage(fallbackLanguage, null));
    }

    public static string NormalizeLanguage(string? language, string? fallbackLanguage = "text")
    {
        var token = GetFirstLanguageToken(language);
        if (string.IsNullOrWhiteSpace(token))
            token = GetFirstLanguageToken(fallbackLanguage);

        // An empty language and an empty fallback always give text.
        if (string.IsNullOrWhiteSpace(token))
            return "text";

        return LanguageAliases.TryGetValue(token, out var displayName)
            ? displayName
            : token;
    }

    public static bool IsDiagramLanguage(string? language)
    {
        // A null fallback makes an empty language normalize to text, so it is not treated as a
        // diagram.
        var normalized = NormalizeLanguage(language, fallbackLanguage: null);
        return string.Equals(normalized, "Mermaid", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "PlantUML", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "UML", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMathLanguage(string? language) =>
        string.Equals(NormalizeLanguage(language, null), "LaTeX", StringComparison.OrdinalIgnoreCase);

    private static bool TryGetFenceMarker(string text, out string marker)
    {
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            marker = "```";
            return true;
        }

        if (text.StartsWith("~~~", StringComparison.Ordinal))
        {
            marker = "~~~";
            return true;
        }

        marker = string.Empty;
        return false;
    }

    private static string RemoveClosingFence(string code, string marker)
    {
        if (string.IsNullOrEmpty(code))
            return string.Empty;

        var lines = code.Split('\n');
        var last = lines.Length - 1;
        // Trailing blank lines are skipped, so a closing fence followed by empty lines is still
        // found; only the last non-blank line is checked, and it may be indented.
        while (last >= 0 && string.IsNullOrWhiteSpace(lines[last]))
            last--;

        // Everything from the closing fence onward is dropped, including any blank lines after it.
        if (last >= 0 && lines[last].TrimStart().StartsWith(marker, StringComparison.Ordinal))
            return string.Join('\n', lines.Take(last));

        return code;
    }

    private static string GetFirstLanguageToken(string? info)
    {
        if (string.IsNullOrWhiteSpace(info))
            return string.Empty;

        // Splitting on braces and brackets lets attributes sit right after the name, e.g.
        // python{linenos} gives python.
        return info
            .Trim()
            .Split([' ', '\t', '{', '['], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()
            ?.Trim() ?? string.Empty;
    }
}
