/*
 * Turns a code string into coloured inline runs for a TextBlock, using AvaloniaEdit highlighting
 * definitions to split each line into sections. Apply normalises line endings. The line loop then
 * walks each line's sections in offset order, writing gaps in the palette's plain text brush and
 * each section in a brush that the palette picks from the section colour's name. Language lookup
 * renames a few display names, tries the definition by name and then by file extension, and falls
 * back to the Python definition.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;

namespace Melvalin.Avalonia.Chat;

internal static class CodeTextHighlighter
{
    public static void Apply(TextBlock textBlock, string code, string language, int themeIndex)
    {
        var palette = CodeThemePalette.Get(themeIndex);
        var inlines = new InlineCollection();
        // All line endings become \n so that document lines match the \n runs added between them;
        // "a\r\nb" yields two lines.
        var normalized = (code ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        if (normalized.Length == 0)
        {
            textBlock.Text = string.Empty;
            textBlock.Inlines = inlines;
            return;
        }

        AppendAvaloniaEditHighlightedText(inlines, normalized, language, palette);
        // Text is cleared so that the built inline runs alone supply the content.
        textBlock.Text = null;
        textBlock.Inlines = inlines;
    }

    private static void AppendAvaloniaEditHighlightedText(
        InlineCollection inlines,
        string text,
        string language,
        CodeThemePalette palette)
    {
        var definition = GetHighlightingDefinition(language);
        // Reached only when no definition is registered, not even Python, so the whole text
        // becomes one plain run.
        if (definition is null)
        {
            AddRun(inlines, text, palette.Text);
            return;
        }

        var document = new TextDocument(text);
        var highlighter = new DocumentHighlighter(document, definition);

        for (var lineNumber = 1; lineNumber <= document.LineCount; lineNumber++)
        {
            var line = document.GetLineByNumber(lineNumber);
            var lineText = document.GetText(line.Offset, line.Length);
            var sections = highlighter.HighlightLine(lineNumber)
                .Sections
                .Where(section => section.Length > 0)
                .OrderBy(section => section.Offset)
                .ToList();
            var position = 0;

            foreach (var section in sections)
            {
                // Section offsets count from the start of the document, so they are shifted to
                // count from the line start and clamped to the line. For "x = 1" with a section at
                // 4 of length 1, "x = " is added plain, "1" is coloured, and position ends at 5.
                var relativeStart = Math.Clamp(section.Offset - line.Offset, 0, lineText.Length);
                var relativeEnd = Math.Clamp(relativeStart + section.Length, 0, lineText.Length);
                if (relativeStart > position)
                    AddRun(inlines, lineText[position..relativeStart], palette.Text);

                // Trims a section that starts inside text already written, so overlapping or
                // nested sections never repeat characters, and a section ending at or before
                // position adds nothing.
                var emitStart = Math.Max(relativeStart, position);
                if (relativeEnd > emitStart)
                {
                    var run = new Run(lineText[emitStart..relativeEnd])
                    {
                        Foreground = palette.GetForeground(section.Color.Name)
                    };

                    if (section.Color.FontWeight.HasValue)
                        run.FontWeight = section.Color.FontWeight.Value;
                    if (section.Color.FontStyle.HasValue)
                        run.FontStyle = section.Color.FontStyle.Value;

                    inlines.Add(run);
                }

                position = Math.Max(position, relativeEnd);
            }

            if (position < lineText.Length)
                AddRun(inlines, lineText[position..], palette.Text);
            // Separators go only between lines, so no newline follows the last line.
            if (lineNumber < document.LineCount)
                AddRun(inlines, "\n", palette.Text);
        }
    }

    private static IHighlightingDefinition? GetHighlightingDefinition(string language)
    {
        IHighlightingDefinition? pythonDefinition = GetPythonHighlightingDefinition();
        // A blank or "text" language still gets Python highlighting rather than plain output.
        if (string.IsNullOrWhiteSpace(language) || string.Equals(language, "text", StringComparison.OrdinalIgnoreCase))
            return pythonDefinition;

        var languageName = GetAvaloniaEditLanguageName(language);
        return HighlightingManager.Instance.GetDefinition(languageName) ??
               HighlightingManager.Instance.GetDefinitionByExtension(GetCommonExtension(languageName)) ??
               pythonDefinition;
    }

    private static IHighlightingDefinition? GetPythonHighlightingDefinition()
        => HighlightingManager.Instance.GetDefinition("Python") ??
           HighlightingManager.Instance.GetDefinitionByExtension(".py");

    /// <summary>
    /// The match is case-sensitive: only these exact spellings are renamed, and any other name
    /// passes through unchanged.
    /// </summary>
    private static string GetAvaloniaEditLanguageName(string language)
        => language switch
        {
            "JSON" => "Json",
            "SQL" => "TSQL",
            "Markdown" => "MarkDown",
            _ => language
        };

    private static string GetCommonExtension(string language)
        => language switch
        {
            "C#" => ".cs",
            "C++" => ".cpp",
            "C" => ".c",
            "CSS" => ".css",
            "HTML" => ".html",
            "Java" => ".java",
            "JavaScript" => ".js",
            "Json" => ".json",
            "MarkDown" => ".md",
            "PowerShell" => ".ps1",
            "Python" => ".py",
            "TSQL" => ".sql",
            "TypeScript" => ".ts",
            "XML" => ".xml",
            _ => string.Empty
        };

    private static void AddRun(InlineCollection inlines, string text, IBrush brush)
    {
        // Skips empty slices so that zero-length gaps add no runs.
        if (text.Length == 0)
            return;
        inlines.Add(new Run(text)
        {
            Foreground = brush
        });
    }
}
