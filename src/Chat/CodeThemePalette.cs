/*
 * Holds the brushes for one code colour theme and maps highlighter colour names onto them. Get
 * turns a theme index into a new palette on each call, parsing every hex string into a fresh
 * SolidColorBrush. CodeBlockView uses the surface and label brushes. CodeTextHighlighter uses Text
 * and GetForeground, which sorts an AvaloniaEdit colour name into one of seven syntax categories
 * by substring.
 */
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

internal sealed class CodeThemePalette
{
    /// <summary>
    /// Private, so palettes come only from Get; each argument is a hex colour string that becomes a
    /// brush here.
    /// </summary>
    private CodeThemePalette(
        string background,
        string border,
        string headerBackground,
        string headerForeground,
        string text,
        string keyword,
        string type,
        string stringLiteral,
        string comment,
        string number,
        string preprocessor,
        string punctuation)
    {
        // Each brush is created once here and never replaced, because every property is get-only.
        Background = Brush(background);
        Border = Brush(border);
        HeaderBackground = Brush(headerBackground);
        HeaderForeground = Brush(headerForeground);
        Text = Brush(text);
        Keyword = Brush(keyword);
        Type = Brush(type);
        StringLiteral = Brush(stringLiteral);
        Comment = Brush(comment);
        Number = Brush(number);
        Preprocessor = Brush(preprocessor);
        Punctuation = Brush(punctuation);
    }

    /// <summary>
    /// Background fills both the outer border and the code area; HeaderBackground and
    /// HeaderForeground paint the language label.
    /// </summary>
    public IBrush Background { get; }
    public IBrush Border { get; }
    public IBrush HeaderBackground { get; }
    public IBrush HeaderForeground { get; }
    /// <summary>
    /// Text is the default foreground for gaps between sections and for colour names that match no
    /// category.
    /// </summary>
    public IBrush Text { get; }
    public IBrush Keyword { get; }
    public IBrush Type { get; }
    public IBrush StringLiteral { get; }
    public IBrush Comment { get; }
    public IBrush Number { get; }
    public IBrush Preprocessor { get; }
    public IBrush Punctuation { get; }

    /// <summary>
    /// Indexes 1 to 8 select fixed colour sets, and any other value, including 0 and negatives,
    /// falls to the default arm. Index 5 builds the same colours as index 1. Each call constructs a
    /// new palette, so repeated calls allocate new brushes.
    /// </summary>
    public static CodeThemePalette Get(int themeIndex)
        => themeIndex switch
        {
            1 => new CodeThemePalette(
                background: "#FFFFFF",
                border: "#D0D7DE",
                headerBackground: "#F6F8FA",
                headerForeground: "#57606A",
                text: "#24292F",
                keyword: "#CF222E",
                type: "#8250DF",
                stringLiteral: "#0A3069",
                comment: "#6E7781",
                number: "#0550AE",
                preprocessor: "#953800",
                punctuation: "#24292F"),
            2 => new CodeThemePalette(
                background: "#333333",
                border: "#555555",
                headerBackground: "#2A2A2A",
                headerForeground: "#E6E6E6",
                text: "#FFFFFF",
                keyword: "#FFCC66",
                type: "#6C99BB",
                stringLiteral: "#A8FF60",
                comment: "#888888",
                number: "#FF73FD",
                preprocessor: "#FFCC66",
                punctuation: "#FFFFFF"),
            3 => new CodeThemePalette(
                background: "#282B2E",
                border: "#3C3F41",
                headerBackground: "#232629",
                headerForeground: "#A9B7C6",
                text: "#A9B7C6",
                keyword: "#CC7832",
                type: "#FFC66D",
                stringLiteral: "#6A8759",
                comment: "#808080",
                number: "#6897BB",
                preprocessor: "#BBB529",
                punctuation: "#A9B7C6"),
            4 => new CodeThemePalette(
                background: "#282C34",
                border: "#3E4451",
                headerBackground: "#21252B",
                headerForeground: "#ABB2BF",
                text: "#ABB2BF",
                keyword: "#C678DD",
                type: "#E5C07B",
                stringLiteral: "#98C379",
                comment: "#5C6370",
                number: "#D19A66",
                preprocessor: "#56B6C2",
                punctuation: "#ABB2BF"),
            5 => new CodeThemePalette(
                background: "#FFFFFF",
                border: "#D0D7DE",
                headerBackground: "#F6F8FA",
                headerForeground: "#57606A",
                text: "#24292F",
                keyword: "#CF222E",
                type: "#8250DF",
                stringLiteral: "#0A3069",
                comment: "#6E7781",
                number: "#0550AE",
                preprocessor: "#953800",
                punctuation: "#24292F"),
            6 => new CodeThemePalette(
                background: "#272822",
                border: "#49483E",
                headerBackground: "#1E1F1C",
                headerForeground: "#F8F8F2",
                text: "#F8F8F2",
                keyword: "#F92672",
                type: "#66D9EF",
                stringLiteral: "#E6DB74",
                comment: "#75715E",
                number: "#AE81FF",
                preprocessor: "#A6E22E",
                punctuation: "#F8F8F2"),
            7 => new CodeThemePalette(
                background: "#FFFFFF",
                border: "#D4D4D4",
                headerBackground: "#F3F3F3",
                headerForeground: "#444444",
                text: "#000000",
                keyword: "#0000FF",
                type: "#2B91AF",
                stringLiteral: "#A31515",
                comment: "#008000",
                number: "#098658",
                preprocessor: "#808000",
                punctuation: "#000000"),
            8 => new CodeThemePalette(
                background: "#1E1E1E",
                border: "#3C3C3C",
                headerBackground: "#252526",
                headerForeground: "#CCCCCC",
                text: "#D4D4D4",
                keyword: "#569CD6",
                type: "#4EC9B0",
                stringLiteral: "#CE9178",
                comment: "#6A9955",
                number: "#B5CEA8",
                preprocessor: "#C586C0",
                punctuation: "#D4D4D4"),
            _ => new CodeThemePalette(
                background: "#2B2B2B",
                border: "#4A4A4A",
                headerBackground: "#202020",
                headerForeground: "#F8F8F2",
                text: "#F8F8F2",
                keyword: "#FFB86C",
                type: "#8BE9FD",
                stringLiteral: "#ABE338",
                comment: "#D4D0AB",
                number: "#F5AB35",
                preprocessor: "#FFB86C",
                punctuation: "#F8F8F2")
        };

    /// <summary>
    /// Checks run in a fixed order and the first substring hit wins, so the order settles ties.
    /// "StringLiteral" hits "string" before "literal" and gets StringLiteral, "TypeKeywords" hits
    /// "keyword" before "type" and gets Keyword, and "CommentDirective" gets Comment. The name is
    /// lower-cased first, so letter case is ignored.
    /// </summary>
    public IBrush GetForeground(string colorName)
    {
        // Null, empty or whitespace names fall back to plain Text.
        if (string.IsNullOrWhiteSpace(colorName))
            return Text;

        var normalized = colorName.ToLowerInvariant();
        if (normalized.Contains("comment"))
            return Comment;
        // "char" also catches names such as "Char" or "Character", which share the string colour.
        if (normalized.Contains("string") || normalized.Contains("char"))
            return StringLiteral;
        // "literal" lands here only when the name has no "string" or "char", as in
        // "BooleanLiteral".
        if (normalized.Contains("number") || normalized.Contains("digit") || normalized.Contains("literal"))
            return Number;
        if (normalized.Contains("preprocessor") || normalized.Contains("directive"))
            return Preprocessor;
        if (normalized.Contains("keyword"))
            return Keyword;
        // These are substring tests, so "class" or "type" anywhere in a name that passed the
        // earlier checks selects Type, as in "ClassName" or "TypeName".
        if (normalized.Contains("type") || normalized.Contains("class") || normalized.Contains("interface") || normalized.Contains("struct"))
            return Type;
        if (normalized.Contains("punctuation") || normalized.Contains("operator") || normalized.Contains("delimiter"))
            return Punctuation;

        // Names that match none of the words, such as "MethodCall", use the default text brush.
        return Text;
    }

    /// <summary>
    /// Parses whatever colour string Color.Parse accepts; every palette here passes six-digit hex.
    /// </summary>
    private static IBrush Brush(string color)
        => new SolidColorBrush(Color.Parse(color));
}
