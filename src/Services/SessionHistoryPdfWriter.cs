/*
 * Renders export paragraphs as an A4 PDF with PDFBox. Text is wrapped to the page width and drawn
 * line by line in runs that switch whenever the chosen font changes. A screenshot paragraph is
 * drawn as its caption above a scaled image. Only one page content stream is open at a time, and
 * _y tracks the baseline as it moves down. EnsureSpace starts a new numbered page whenever the
 * next block would pass the bottom limit. The finished document is saved to a Java byte stream and
 * then copied into the .NET stream.
 */
using System.Runtime.CompilerServices;
using System.Text;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.documentinterchange.markedcontent;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.font;
using org.apache.pdfbox.pdmodel.graphics.image;

namespace Melvalin.Avalonia.Services;

internal sealed class SessionHistoryPdfWriter : IDisposable
{
    private const float Margin = 48;
    private const float PageBottom = 70;
    private const float BodySize = 10.5f;
    /// <summary>
    /// A4 is about 595 points wide, so about 499 points remain between the margins.
    /// </summary>
    private static readonly float LineWidth = PDRectangle.A4.getWidth() - 2 * Margin;
    private readonly PDDocument _document = new();
    private readonly SessionHistoryPdfFonts _fonts;
    private readonly Dictionary<string, PDImageXObject> _images = new(StringComparer.Ordinal);
    /// <summary>
    /// Null between pages; only EnsureSpace opens it and only ClosePage releases it.
    /// </summary>
    private PDPageContentStream? _page;
    /// <summary>
    /// PDF coordinates grow upward, so each drawn line subtracts from this baseline.
    /// </summary>
    private float _y;

    private SessionHistoryPdfWriter()
    {
        _fonts = new(_document);
    }

    public static void Write(Stream output, IReadOnlyList<SessionHistoryExportParagraph> content)
    {
        using var writer = new SessionHistoryPdfWriter();
        // Reading content[0] requires at least one paragraph.
        writer._document.getDocumentInformation().setTitle(content[0].Text);
        writer._document.getDocumentInformation().setAuthor(Const.APP_NAME);
        foreach (var paragraph in content)
        {
            if (paragraph.ScreenshotPath is {} path)
                writer.WriteScreenshot(paragraph.Text, path);
            else
                writer.WriteText(paragraph.Kind, paragraph.Text);
        }
        // The last page stream must be closed before the document is saved.
        writer.ClosePage();
        // PDFBox saves only to a Java OutputStream, so the bytes are buffered and then copied.
        using var destination = new ByteArrayOutputStream();
        writer._document.save(destination);
        output.Write(destination.toByteArray());
    }

    private void WriteText(SessionHistoryExportKind kind, string text)
    {
        var size = kind switch
        {
            SessionHistoryExportKind.Title => 19f,
            SessionHistoryExportKind.Company => 15f,
            SessionHistoryExportKind.Text => BodySize,
            _ => 10f
        };
        var lineHeight = size * 1.55f;
        var lines = Wrap(text, size).ToArray();
        // The block moves to a new page unless this much room is left. Company and session
        // headings need 95 and 65 points. Other paragraphs need two to three line heights; a
        // one-line body paragraph, for example, needs 2 × 16.275 = 32.55.
        var reserve = kind switch
        {
            SessionHistoryExportKind.Company => 95f,
            SessionHistoryExportKind.Session => 65f,
            _ => lineHeight * Math.Clamp(lines.Length, 2, 3)
        };
        EnsureSpace(reserve);
        foreach (var line in lines)
        {
            EnsureSpace(lineHeight);
            var page = _page!;
            // The ActualText entry makes the span expose the whole line as one string, even though
            // it may be drawn as several font runs.
            var properties = new COSDictionary();
            properties.setString(COSName.ACTUAL_TEXT, line);
            page.beginMarkedContent(COSName.getPDFName("Span"), PDPropertyList.create(properties));
            page.beginText();
            var (red, green, blue) = kind switch
            {
                SessionHistoryExportKind.Title or SessionHistoryExportKind.Company => (30, 64, 175),
                SessionHistoryExportKind.Period or SessionHistoryExportKind.Session => (90, 100, 115),
                _ => (20, 30, 45)
            };
            page.setNonStrokingColor(red / 255f, green / 255f, blue / 255f);
            // In a fresh text object this offset is absolute, placing the line at the left margin
            // on the current baseline.
            page.newLineAtOffset(Margin, _y);
            WriteLine(page, line, size);
            page.endText();
            page.endMarkedContent();
            _y -= lineHeight;
        }
        // Messages get a 2-point gap after them; all other kinds get 10.
        _y -= kind == SessionHistoryExportKind.Message ? 2 : 10;
    }

    private void WriteScreenshot(string caption, string path)
    {
        // Images are cached by path, so a screenshot that appears more than once is decoded and
        // stored in the PDF only once.
        if (!_images.TryGetValue(path, out var image))
        {
            var screenshot = SessionHistoryExportWriter.ReadScreenshot(path);
            image = PDImageXObject.createFromByteArray(_document, screenshot.Png, Path.GetFileName(path));
            _images.Add(path, image);
        }
        // Matches WriteText's line height of 1.55 × size plus its 10-point trailing gap.
        var captionHeight = Wrap(caption, BodySize).Count() * BodySize * 1.55f + 10;
        // A4 height is about 842 points. With a one-line caption this is 842 - 48 - 70 - 26.3 - 16
        // ≈ 681.6 points.
        var availableHeight = PDRectangle.A4.getHeight() - Margin - PageBottom - captionHeight - 16;
        // The scale is capped at 0.75 points per pixel. For a 1920x1080 image, 499/1920 ≈ 0.26 and
        // 681.6/1080 ≈ 0.63, so the scale is 0.26 and the height is about 281 points.
        var scale = Math.Min(0.75f, Math.Min(LineWidth / image.getWidth(), availableHeight / image.getHeight()));
        var height = image.getHeight() * scale;
        // Caption and image are reserved together so that they start on the same page.
        EnsureSpace(captionHeight + height);
        WriteText(SessionHistoryExportKind.Text, caption);
        // drawImage takes the lower-left corner, so the image hangs below the caption's last
        // baseline.
        _page!.drawImage(image, Margin, _y - height, image.getWidth() * scale, height);
        _y -= height + 16;
    }

    private IEnumerable<string> Wrap(string text, float size)
    {
        // Line endings are normalised and tabs become four spaces, then each hard line is wrapped
        // on its own. An empty line yields an empty string, so blank lines survive.
        foreach (var line in text.ReplaceLineEndings("\n").Replace("\t", "    ", StringComparison.Ordinal).Split('\n'))
        {
            if (line.Length == 0)
            {
                yield return string.Empty;
                continue;
            }
            for (var start = 0; start < line.Length;)
            {
                var end = start;
                var lastBreak = start;
                float currentWidth = 0;
                // Rune widths are added until the next rune would overflow. The end > start test
                // always admits the first rune, so even an over-wide rune moves the loop forward.
                while (end < line.Length)
                {
                    var rune = Rune.GetRuneAt(line, end);
                    currentWidth += _fonts.Width(rune) * size;
                    if (currentWidth > LineWidth && end > start)
                        break;
                    end += rune.Utf16SequenceLength;
                    // lastBreak sits just after the latest whitespace, so that space stays at the
                    // end of the current line.
                    if (Rune.IsWhiteSpace(rune))
                        lastBreak = end;
                }
                // The line backs up to the last space only when it was cut early and a space was
                // found. A single word wider than the line is split mid-word.
                if (end < line.Length && lastBreak > start)
                    end = lastBreak;
                yield return line[start..end];
                start = end;
            }
        }
    }

    private void WriteLine(PDPageContentStream page, string line, float size)
    {
        PDType0Font? font = null;
        var run = new StringBuilder();
        // Sets the font once per run rather than once per rune, and skips empty runs.
        void FlushRun()
        {
            if (run.Length == 0)
                return;
            page.setFont(font!, size);
            page.showText(run.ToString());
            run.Clear();
        }
        foreach (var rune in line.EnumerateRunes())
        {
            // These runes are dropped here, matching the zero width Wrap gave them.
            if (SessionHistoryPdfFonts.IsNonRendering(rune))
                continue;
            var runeFont = _fonts.ForRune(rune);
            // A reference comparison works because ForRune returns the same cached font object per
            // family within one document.
            if (!ReferenceEquals(font, runeFont))
            {
                FlushRun();
                font = runeFont;
            }
            run.Append(rune.ToString());
        }
        FlushRun();
    }

    private void EnsureSpace(float height)
    {
        // A new page is needed when none is open or when the block would end below PageBottom.
        if (_page != null && _y - height >= PageBottom)
            return;
        ClosePage();
        var page = new PDPage(PDRectangle.A4);
        _document.addPage(page);
        _page = new(_document, page);
        // The first baseline sits one margin below the top, about 794 points.
        _y = page.getMediaBox().getHeight() - Margin;
        _page.beginText();
        // The footer uses whichever family first has a glyph for 'H'.
        _page.setFont(_fonts.ForRune(new('H')), 8);
        _page.setNonStrokingColor(110 / 255f, 120 / 255f, 135 / 255f);
        // The footer sits at y = 30, below PageBottom, so body text never reaches it. Its number
        // is the page count right after this page is added, so the first page reads 1.
        _page.newLineAtOffset(Margin, 30);
        _page.showText($"{Const.APP_NAME} - {_document.getNumberOfPages()}");
        _page.endText();
    }

    private void ClosePage()
    {
        _page?.close();
        _page = null;
    }

    public void Dispose()
    {
        // The document is closed even if closing the page stream throws.
        try { ClosePage(); } finally { _document.close(); }
    }
}
