// Stand-in for the Apache POI HWPF classes (Word document model) that SessionHistoryDocWriter calls.
// The document keeps its text (paragraphs end in '\r', '\x01' carries a picture), character runs,
// paragraph and section properties, summary information and the "Data" stream of pictures. It is
// stored in the "WordDocument" entry of this stand-in's POIFSFileSystem, whose file is an RTF
// document that Word and LibreOffice open (see Poifs.cs).
using System.Text.Json;
using java.io;
using java.util;
using org.apache.poi.hwpf.model;
using org.apache.poi.hwpf.usermodel;
using org.apache.poi.poifs.filesystem;

namespace org.apache.poi.hwpf
{
    public class HWPFDocument
    {
        internal const string WordDocumentEntry = "WordDocument";
        internal const string DataEntry = "Data";
        private readonly POIFSFileSystem _filesystem;
        private readonly CHPBinTable _characterTable;

        /// <summary>
        /// POI parses the binary Word streams. Here the "WordDocument" entry is JSON of
        /// StoredDocument, and a missing entry throws an IOException.
        /// </summary>
        public HWPFDocument(Stream input)
        {
            _filesystem = new POIFSFileSystem(input);
            var stored = JsonSerializer.Deserialize<StoredDocument>(
                _filesystem.Entry(WordDocumentEntry) ?? throw new IOException("The file holds no Word document."))!;
            Text = stored.Text;
            Paragraphs = stored.Paragraphs;
            Section = stored.Section;
            Summary = stored.Summary;
            var runs = new ArrayList<CHPX>();
            runs.AddRange(stored.Runs.Select(run => new CHPX(run.Start, run.End, new SprmBuffer(run.Properties))));
            _characterTable = new CHPBinTable(runs);
            Data = _filesystem.Entry(DataEntry) ?? [];
        }

        internal string Text { get; set; }
        internal List<ParagraphProperties> Paragraphs { get; }
        internal SectionProperties Section { get; }
        internal SummaryInformation? Summary { get; private set; }
        internal byte[] Data { get; }
        internal ArrayList<CHPX> Runs => _characterTable.getTextRuns();
        private FileInformationBlock Fib { get; } = new();

        public usermodel.Range getRange() => new(0, Text.Length, this);

        public byte[] getDataStream() => Data;

        public CHPBinTable getCharacterTable() => _characterTable;

        public FileInformationBlock getFileInformationBlock() => Fib;

        /// <summary>
        /// Only SummaryInformation is created here; POI's createInformationProperties also creates
        /// DocumentSummaryInformation when it is missing.
        /// </summary>
        public void createInformationProperties() => Summary ??= new SummaryInformation();

        public SummaryInformation? getSummaryInformation() => Summary;

        /// <summary>
        /// The text, runs, paragraph, section and summary properties are written as one JSON entry,
        /// unlike the binary Word and property-set streams that POI writes.
        /// </summary>
        public void write(Stream output)
        {
            var stored = new StoredDocument
            {
                Text = Text,
                Runs = Runs.Select(run => new StoredRun(run.getStart(), run.getEnd(), run.getSprmBuf().Properties)).ToList(),
                Paragraphs = Paragraphs,
                Section = Section,
                Summary = Summary
            };
            _filesystem.createOrUpdateDocument(new ByteArrayInputStream(JsonSerializer.SerializeToUtf8Bytes(stored)), WordDocumentEntry);
            _filesystem.createOrUpdateDocument(new ByteArrayInputStream(Data), DataEntry);
            _filesystem.writeFilesystem(output);
        }

        /// <summary>
        /// This does nothing here, unlike POI, where closing a document also closes the file system
        /// it was read from.
        /// </summary>
        public void close() { }

        internal sealed class StoredDocument
        {
            public string Text { get; set; } = "\r";
            public List<StoredRun> Runs { get; set; } = [];
            public List<ParagraphProperties> Paragraphs { get; set; } = [];
            public SectionProperties Section { get; set; } = new();
            public SummaryInformation? Summary { get; set; }
        }

        internal sealed record StoredRun(int Start, int End, CharacterProperties Properties);
    }

    public class FileInformationBlock
    {
        private readonly FibBase _fibBase = new();

        public FibBase getFibBase() => _fibBase;
    }

    public class FibBase
    {
        internal bool HasPictures { get; private set; }

        public void setFHasPic(bool hasPictures) => HasPictures = hasPictures;
    }

    public sealed class SummaryInformation
    {
        public string? Title { get; set; }
        public string? Author { get; set; }

        public void setTitle(string title) => Title = title;
        public void setAuthor(string author) => Author = author;
    }
}

namespace org.apache.poi.hwpf.model
{
    /// <summary>Character formatting of a run (font size in half-points).</summary>
    public sealed class CharacterProperties
    {
        public bool Bold { get; set; }
        public int FontSize { get; set; } = 24;
        public bool Special { get; set; }
        public bool Obj { get; set; }
        public bool Data { get; set; }
        public int? PicOffset { get; set; }

        internal CharacterProperties Copy() => (CharacterProperties)MemberwiseClone();
    }

    public sealed class ParagraphProperties
    {
        public int SpacingBefore { get; set; }
        public int SpacingAfter { get; set; }
        public bool KeepWithNext { get; set; }
        public bool WidowControl { get; set; }

        internal ParagraphProperties Copy() => (ParagraphProperties)MemberwiseClone();
    }

    /// <summary>Page size and margins in twips (default A4 with 1-inch margins).</summary>
    public sealed class SectionProperties
    {
        public int PageWidth { get; set; } = 11906;
        public int PageHeight { get; set; } = 16838;
        public int MarginLeft { get; set; } = 1440;
        public int MarginRight { get; set; } = 1440;
        public int MarginTop { get; set; } = 1440;
        public int MarginBottom { get; set; } = 1440;
    }

    /// <summary>Holds the character properties of a run.</summary>
    public sealed class SprmBuffer(CharacterProperties properties)
    {
        internal CharacterProperties Properties => properties;

        public SprmBuffer copy() => new(properties.Copy());
    }

    public class PropertyNode(int start, int end)
    {
        private int _start = start;
        private int _end = end;

        public int getStart() => _start;
        public int getEnd() => _end;
        public void setEnd(int end) => _end = end;
        internal void SetStart(int start) => _start = start;
    }

    /// <summary>A run of characters [start, end) sharing one formatting.</summary>
    public class CHPX(int start, int end, SprmBuffer sprmBuffer) : PropertyNode(start, end)
    {
        public SprmBuffer getSprmBuf() => sprmBuffer;
    }

    /// <summary>The character runs of a document, in text order.</summary>
    public class CHPBinTable
    {
        private readonly ArrayList<CHPX> _textRuns;

        public CHPBinTable() : this(new ArrayList<CHPX>()) { }

        internal CHPBinTable(ArrayList<CHPX> textRuns) => _textRuns = textRuns;

        public ArrayList<CHPX> getTextRuns() => _textRuns;

        /// <summary>Adds an empty run at start; its end is set by the caller.</summary>
        public void insert(int index, int start, SprmBuffer buffer) => _textRuns.Insert(index, new CHPX(start, start, buffer));
    }
}

namespace org.apache.poi.hwpf.model.types
{
    /// <summary>
    /// Picture header in the Data stream, little-endian: lcb (int32), cbHeader (int16), mm, dxaGoal,
    /// dyaGoal, mx, my (int16 each); lcb counts the header and the drawing records after it.
    /// </summary>
    public abstract class PICFAbstractType
    {
        /// <summary>
        /// The header here is 16 bytes, unlike POI's PICF, which is 68 bytes and also holds
        /// metafile, crop and border fields. A cbHeader value set by the caller is written as given
        /// and is not checked against this size.
        /// </summary>
        public static int getSize() => 16;
    }
}

namespace org.apache.poi.hwpf.model
{
    using System.Buffers.Binary;
    using org.apache.poi.hwpf.model.types;

    public class PICF : PICFAbstractType
    {
        private int _lcb, _cbHeader, _mm, _dxaGoal, _dyaGoal, _mx, _my;

        public void setLcb(int lcb) => _lcb = lcb;
        public void setCbHeader(int cbHeader) => _cbHeader = cbHeader;
        public void setMm(int mm) => _mm = mm;
        public void setDxaGoal(short dxaGoal) => _dxaGoal = dxaGoal;
        public void setDyaGoal(short dyaGoal) => _dyaGoal = dyaGoal;
        public void setMx(int mx) => _mx = mx;
        public void setMy(int my) => _my = my;

        public byte[] serialize()
        {
            var bytes = new byte[getSize()];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, _lcb);
            short[] fields = [(short)_cbHeader, (short)_mm, (short)_dxaGoal, (short)_dyaGoal, (short)_mx, (short)_my];
            for (var index = 0; index < fields.Length; index++)
                BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(4 + 2 * index), fields[index]);
            return bytes;
        }
    }
}

namespace org.apache.poi.hwpf.usermodel
{
    /// <summary>
    /// The text [start, end) of a document. Edits through a range change the document at once;
    /// getCharacterRun splits runs at the range ends so its changes stay inside the range.
    /// </summary>
    public class Range(int start, int end, HWPFDocument document)
    {
        private int _end = end;

        public int getStartOffset() => start;
        public int getEndOffset() => _end;

        /// <summary>
        /// The document here always holds exactly one section, so any index but 0 throws.
        /// </summary>
        public Section getSection(int index) => index == 0 ? new(document.Section) : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// Here an index past the stored paragraph list appends default properties until it exists.
        /// POI throws IndexOutOfBoundsException for a paragraph outside the range.
        /// </summary>
        public Paragraph getParagraph(int index)
        {
            var paragraph = ParagraphsBefore(start) + index;
            while (document.Paragraphs.Count <= paragraph)
                document.Paragraphs.Add(new());
            return new(document.Paragraphs[paragraph]);
        }

        public int numCharacterRuns() => RunsInRange().Count;

        public CharacterRun getCharacterRun(int index)
        {
            SplitAt(start);
            SplitAt(_end);
            return new(RunsInRange()[index].getSprmBuf().Properties);
        }

        /// <summary>
        /// This returns nothing here, unlike POI's insertBefore, which returns a CharacterRun for
        /// the inserted text.
        /// </summary>
        public void insertBefore(string text)
        {
            document.Text = document.Text.Insert(start, text);
            foreach (var run in document.Runs)
            {
                if (run.getStart() > start)
                    run.SetStart(run.getStart() + text.Length);
                if (run.getEnd() > start)
                    run.setEnd(run.getEnd() + text.Length);
            }
            var paragraph = ParagraphsBefore(start);
            var template = paragraph < document.Paragraphs.Count ? document.Paragraphs[paragraph] : new();
            document.Paragraphs.InsertRange(Math.Min(paragraph, document.Paragraphs.Count),
                Enumerable.Range(0, text.Count(character => character == '\r')).Select(_ => template.Copy()));
            _end += text.Length;
        }

        public void delete()
        {
            var length = _end - start;
            var paragraph = ParagraphsBefore(start);
            var removed = document.Text.Substring(start, length).Count(character => character == '\r');
            document.Paragraphs.RemoveRange(Math.Min(paragraph, document.Paragraphs.Count),
                Math.Max(0, Math.Min(removed, document.Paragraphs.Count - paragraph)));
            document.Text = document.Text.Remove(start, length);
            int Map(int offset) => offset <= start ? offset : offset < _end ? start : offset - length;
            foreach (var run in document.Runs)
            {
                run.SetStart(Map(run.getStart()));
                run.setEnd(Map(run.getEnd()));
            }
            document.Runs.RemoveAll(run => run.getEnd() <= run.getStart());
            _end = start;
        }

        private int ParagraphsBefore(int offset) => document.Text.AsSpan(0, offset).Count('\r');

        private List<CHPX> RunsInRange() => document.Runs
            .Where(run => run.getEnd() > start && run.getStart() < _end)
            .ToList();

        private void SplitAt(int offset)
        {
            var index = document.Runs.FindIndex(run => run.getStart() < offset && offset < run.getEnd());
            if (index < 0)
                return;
            var run = document.Runs[index];
            document.Runs.Insert(index + 1, new CHPX(offset, run.getEnd(), run.getSprmBuf().copy()));
            run.setEnd(offset);
        }
    }

    public class Section(SectionProperties properties)
    {
        public int getPageWidth() => properties.PageWidth;
        public int getPageHeight() => properties.PageHeight;
        public int getMarginLeft() => properties.MarginLeft;
        public int getMarginRight() => properties.MarginRight;
        public int getMarginTop() => properties.MarginTop;
        public int getMarginBottom() => properties.MarginBottom;
        public void setMarginLeft(int twips) => properties.MarginLeft = twips;
        public void setMarginRight(int twips) => properties.MarginRight = twips;
        public void setMarginTop(int twips) => properties.MarginTop = twips;
        public void setMarginBottom(int twips) => properties.MarginBottom = twips;
    }

    /// <summary>Spacing is in twips.</summary>
    public class Paragraph(ParagraphProperties properties)
    {
        public void setSpacingBefore(int twips) => properties.SpacingBefore = twips;
        public void setSpacingAfter(int twips) => properties.SpacingAfter = twips;
        public void setKeepWithNext(bool keep) => properties.KeepWithNext = keep;
        public void setWidowControl(bool widowControl) => properties.WidowControl = widowControl;
    }

    /// <summary>
    /// Font size in half-points. A special character with a picture offset is the picture stored at
    /// that offset of the Data stream.
    /// </summary>
    public class CharacterRun(CharacterProperties properties)
    {
        public void setBold(bool bold) => properties.Bold = bold;
        public void setFontSize(int halfPoints) => properties.FontSize = halfPoints;
        public void setSpecialCharacter(bool special) => properties.Special = special;
        public void setObj(bool obj) => properties.Obj = obj;
        public void setData(bool data) => properties.Data = data;
        public void setPicOffset(int offset) => properties.PicOffset = offset;
    }
}
