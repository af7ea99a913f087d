/*
 * Picks an embedded font for each character of a PDF export and measures character widths. Font
 * files are unzipped from a resource at most once per process. The family chosen for each code
 * point is cached for the whole process. Each document loads each family into its PDF once and
 * caches widths per rune. Families are tried in a fixed order, so the first one with the glyph
 * wins.
 */
using java.io;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.font;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal sealed class SessionHistoryPdfFonts(PDDocument document)
{
    private static readonly string[] Families =
    [
        "NotoSans",
        "NotoSansSC",
        "NotoEmoji",
        "UnicodeBMP",
        "UnicodeUpper"
    ];
    /// <summary>
    /// Lazy delays unzipping a family until some code point first needs it.
    /// </summary>
    private static readonly Dictionary<string, Lazy<FontData>> FontDataByFamily = Families.ToDictionary(
        family => family,
        family => new Lazy<FontData>(() => ReadFont(family)),
        StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<int, string> FamiliesByCodePoint = new();
    private readonly Dictionary<string, PDType0Font> _documentFonts = new(StringComparer.Ordinal);
    private readonly Dictionary<Rune, float> _widths = [];

    public PDType0Font ForRune(Rune rune)
    {
        // If no family has the glyph, the factory throws, so nothing is cached and a later call
        // searches again.
        var family = FamiliesByCodePoint.GetOrAdd(rune.Value, codePoint => Families
            .FirstOrDefault(candidate => FontDataByFamily[candidate].Value.Typeface.ContainsGlyph(codePoint))
            ?? throw new System.IO.IOException($"No export font has a glyph for U+{codePoint:X}."));
        if (!_documentFonts.TryGetValue(family, out var font))
        {
            // The true argument embeds only the subset of glyphs the document actually uses.
            font = PDType0Font.load(document, new ByteArrayInputStream(FontDataByFamily[family].Value.Bytes), true);
            _documentFonts.Add(family, font);
        }
        return font;
    }

    /// <summary>
    /// PDFBox reports widths in thousandths of a unit of font size, so dividing by 1000 gives the
    /// width per point of size, which Wrap multiplies by the size. Non-rendering runes measure 0
    /// and never reach ForRune.
    /// </summary>
    public float Width(Rune rune) => IsNonRendering(rune) ? 0 : _widths.TryGetValue(rune, out var width)
        ? width : (_widths[rune] = ForRune(rune).getStringWidth(rune.ToString()) / 1000);

    public static bool IsNonRendering(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        // Control and format characters, and the variation selectors FE00–FE0F and E0100–E01EF,
        // are treated as invisible, matching how WriteLine skips them.
        return category is UnicodeCategory.Control or UnicodeCategory.Format
            || rune.Value is >= 0xFE00 and <= 0xFE0F or >= 0xE0100 and <= 0xE01EF;
    }

    private static FontData ReadFont(string family)
    {
        using var bundle = typeof(SessionHistoryPdfFonts).Assembly.GetManifestResourceStream(
            "SessionHistory.ExportFonts")!;
        using var archive = new ZipArchive(bundle);
        using var source = archive.GetEntry($"{family}.ttf")!.Open();
        using var destination = new MemoryStream();
        source.CopyTo(destination);
        var bytes = destination.ToArray();
        // The Skia typeface is used only for ContainsGlyph checks; the raw bytes are what PDFBox
        // embeds.
        using var data = SKData.CreateCopy(bytes);
        return new FontData(bytes, SKTypeface.FromData(data));
    }

    private sealed record FontData(byte[] Bytes, SKTypeface Typeface);
}
