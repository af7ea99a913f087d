// Stand-in for the Apache PDFBox classes (org.apache.pdfbox.*) that SessionHistoryPdfWriter and
// SessionHistoryPdfFonts call. Pages are recorded with SkiaSharp and written by SKDocument.CreatePdf,
// so the output is a real PDF with embedded (subset) fonts, selectable text and pictures.
// PDF coordinates (origin bottom-left) are turned into Skia's (origin top-left) when drawing.
using SkiaSharp;

namespace org.apache.pdfbox.cos
{
    public sealed class COSName
    {
        public static readonly COSName ACTUAL_TEXT = new("ActualText");

        private COSName(string name) => Name = name;

        public string Name { get; }

        public static COSName getPDFName(string name) => new(name);
    }

    public class COSDictionary
    {
        internal Dictionary<string, string> Strings { get; } = new(StringComparer.Ordinal);

        public void setString(COSName key, string value) => Strings[key.Name] = value;
    }
}

namespace org.apache.pdfbox.pdmodel.documentinterchange.markedcontent
{
    using org.apache.pdfbox.cos;

    public sealed class PDPropertyList
    {
        private PDPropertyList(COSDictionary properties) => Properties = properties;

        internal COSDictionary Properties { get; }

        public static PDPropertyList create(COSDictionary properties) => new(properties);
    }
}

namespace org.apache.pdfbox.pdmodel.common
{
    /// <summary>A page size in points (1/72 inch).</summary>
    public sealed class PDRectangle(float width, float height)
    {
        public static readonly PDRectangle A4 = new(210 / 25.4f * 72, 297 / 25.4f * 72);

        public float getWidth() => width;
        public float getHeight() => height;
    }
}

namespace org.apache.pdfbox.pdmodel.font
{
    /// <summary>A TrueType/OpenType font loaded from its file bytes; Skia embeds the used glyphs.</summary>
    public sealed class PDType0Font
    {
        private PDType0Font(SKTypeface typeface) => Typeface = typeface;

        internal SKTypeface Typeface { get; }

        public static PDType0Font load(pdmodel.PDDocument document, Stream input, bool embedSubset)
        {
            using var data = SKData.Create(input);
            var typeface = SKTypeface.FromData(data) ?? throw new IOException("The font data cannot be read.");
            return document.Keep(new PDType0Font(typeface));
        }

        /// <summary>Advance width of the text in thousandths of the font size.</summary>
        public float getStringWidth(string text)
        {
            using var font = new SKFont(Typeface, 1000);
            return font.MeasureText(text);
        }
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.image
{
    /// <summary>A decoded picture; its size is in pixels.</summary>
    public sealed class PDImageXObject
    {
        private PDImageXObject(SKImage image) => Image = image;

        internal SKImage Image { get; }

        public static PDImageXObject createFromByteArray(pdmodel.PDDocument document, byte[] bytes, string name)
            => document.Keep(new PDImageXObject(SKImage.FromEncodedData(bytes)
                ?? throw new IOException($"The picture {name} cannot be decoded.")));

        public int getWidth() => Image.Width;
        public int getHeight() => Image.Height;
    }
}

namespace org.apache.pdfbox.pdmodel
{
    using org.apache.pdfbox.cos;
    using org.apache.pdfbox.pdmodel.common;
    using org.apache.pdfbox.pdmodel.documentinterchange.markedcontent;
    using org.apache.pdfbox.pdmodel.font;
    using org.apache.pdfbox.pdmodel.graphics.image;

    public sealed class PDDocumentInformation
    {
        internal string? Title { get; private set; }
        internal string? Author { get; private set; }

        public void setTitle(string title) => Title = title;
        public void setAuthor(string author) => Author = author;
    }

    public class PDDocument
    {
        private readonly List<PDPage> _pages = [];
        private readonly List<object> _resources = [];
        private readonly PDDocumentInformation _information = new();

        public PDDocumentInformation getDocumentInformation() => _information;

        public void addPage(PDPage page) => _pages.Add(page);

        public int getNumberOfPages() => _pages.Count;

        /// <summary>Writes every page (its closed content) into a PDF through SkiaSharp.</summary>
        public void save(Stream destination)
        {
            var metadata = SKDocumentPdfMetadata.Default;
            metadata.Title = _information.Title;
            metadata.Author = _information.Author;
            using var pdf = SKDocument.CreatePdf(destination, metadata)
                ?? throw new IOException("The PDF document cannot be created.");
            foreach (var page in _pages)
            {
                var box = page.getMediaBox();
                var canvas = pdf.BeginPage(box.getWidth(), box.getHeight());
                if (page.Content is { } content)
                    canvas.DrawPicture(content);
                pdf.EndPage();
            }
            pdf.Close();
        }

        public void close()
        {
            foreach (var page in _pages)
                page.Content?.Dispose();
            foreach (var resource in _resources)
                (resource as PDType0Font)?.Typeface.Dispose();
            foreach (var resource in _resources)
                (resource as PDImageXObject)?.Image.Dispose();
            _pages.Clear();
            _resources.Clear();
        }

        internal T Keep<T>(T resource) where T : class
        {
            _resources.Add(resource);
            return resource;
        }
    }

    public class PDPage(PDRectangle mediaBox)
    {
        internal SKPicture? Content { get; set; }

        public PDRectangle getMediaBox() => mediaBox;
    }

    /// <summary>Records the drawing of one page; close() hands it to the page.</summary>
    public class PDPageContentStream
    {
        private readonly PDPage _page;
        private readonly float _height;
        private readonly SKPictureRecorder _recorder = new();
        private readonly SKCanvas _canvas;
        private readonly SKPaint _paint = new() { IsAntialias = true, Color = SKColors.Black };
        private PDType0Font? _font;
        private float _fontSize;
        private float _lineX, _lineY, _x;

        public PDPageContentStream(PDDocument document, PDPage page)
        {
            _page = page;
            var box = page.getMediaBox();
            _height = box.getHeight();
            _canvas = _recorder.BeginRecording(SKRect.Create(box.getWidth(), _height));
        }

        /// <summary>
        /// Skia's PDF output has no marked-content operators; the text inside is written as real
        /// text with its Unicode mapping, so copying it still gives the characters.
        /// </summary>
        public void beginMarkedContent(COSName tag, PDPropertyList properties) { }

        public void endMarkedContent() { }

        public void beginText() => _lineX = _lineY = _x = 0;

        public void endText() { }

        public void newLineAtOffset(float tx, float ty)
        {
            _lineX += tx;
            _lineY += ty;
            _x = _lineX;
        }

        public void setFont(PDType0Font font, float size)
        {
            _font = font;
            _fontSize = size;
        }

        public void setNonStrokingColor(float red, float green, float blue)
            => _paint.Color = new SKColor((byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255));

        /// <summary>Draws the text at the current position and moves past it, as a PDF Tj does.</summary>
        public void showText(string text)
        {
            if (_font is null)
                throw new InvalidOperationException("setFont must come before showText.");
            using var font = new SKFont(_font.Typeface, _fontSize);
            _canvas.DrawText(text, _x, _height - _lineY, SKTextAlign.Left, font, _paint);
            _x += font.MeasureText(text);
        }

        /// <summary>(x, y) is the picture's lower-left corner in PDF coordinates.</summary>
        public void drawImage(PDImageXObject image, float x, float y, float width, float height)
            => _canvas.DrawImage(image.Image, SKRect.Create(x, _height - y - height, width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

        public void close()
        {
            if (_page.Content is not null)
                return;
            _page.Content = _recorder.EndRecording();
            _recorder.Dispose();
            _paint.Dispose();
        }
    }
}
