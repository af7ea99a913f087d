// Stand-in for the Apache POI POIFS compound file (org.apache.poi.poifs.filesystem.POIFSFileSystem)
// that SessionHistoryDocWriter calls. No served package writes Word 97 binary files, so this
// stand-in's file is an RTF document, which Word and LibreOffice open also under a .doc name: the
// visible body is rendered from the "WordDocument" entry (text, paragraphs, character runs,
// section, summary) and the pictures of the "Data" entry; every entry is also kept, base64, in an
// ignorable {\*\poifsentry NAME ...} group, so the file can be read back and changed.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using org.apache.poi.ddf;
using org.apache.poi.hwpf;
using org.apache.poi.hwpf.model;
using org.apache.poi.hwpf.model.types;

namespace org.apache.poi.poifs.filesystem
{
    public partial class POIFSFileSystem
    {
        private readonly Dictionary<string, byte[]> _entries = new(StringComparer.Ordinal);

        /// <summary>
        /// Apache POI parses an OLE2 compound file here and rejects other data with an IOException.
        /// This stub instead accepts only text that opens with {\rtf, and it takes each entry from
        /// its base64 poifsentry group. A file without such groups leaves the stub with no entries
        /// instead of failing, and malformed base64 in a group throws a FormatException.
        /// </summary>
        public POIFSFileSystem(Stream input)
        {
            using var reader = new StreamReader(input, Encoding.Latin1);
            var file = reader.ReadToEnd();
            if (!file.StartsWith(@"{\rtf", StringComparison.Ordinal))
                throw new IOException("The file is not a document of this format.");
            foreach (Match entry in EntryPattern().Matches(file))
                _entries[entry.Groups[1].Value] = Convert.FromBase64String(string.Concat(entry.Groups[2].Value.Where(character => !char.IsWhiteSpace(character))));
        }

        internal byte[]? Entry(string name) => _entries.GetValueOrDefault(name);

        public void createOrUpdateDocument(Stream input, string name)
        {
            using var bytes = new MemoryStream();
            input.CopyTo(bytes);
            _entries[name] = bytes.ToArray();
        }

        /// <summary>
        /// Apache POI writes the entries as a binary compound file with its own directory, and any
        /// entry name round-trips. Here the output is ASCII RTF, and an entry whose name is not
        /// made only of ASCII letters, digits and underscores is still written. The constructor's
        /// pattern does not read such an entry back.
        /// </summary>
        public void writeFilesystem(Stream output)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0\uc1").Append('\n')
                .Append(@"{\fonttbl{\f0\fswiss\fcharset0 Arial;}}").Append('\n');
            if (Entry(HWPFDocument.WordDocumentEntry) is { } word)
                RenderDocument(rtf, JsonSerializer.Deserialize<HWPFDocument.StoredDocument>(word)!, Entry(HWPFDocument.DataEntry) ?? []);
            foreach (var (name, bytes) in _entries)
            {
                rtf.Append(@"{\*\poifsentry ").Append(name).Append('\n');
                var base64 = Convert.ToBase64String(bytes);
                for (var index = 0; index < base64.Length; index += 76)
                    rtf.Append(base64, index, Math.Min(76, base64.Length - index)).Append('\n');
                rtf.Append("}\n");
            }
            rtf.Append("}\n");
            output.Write(Encoding.ASCII.GetBytes(rtf.ToString()));
        }

        /// <summary>
        /// Apache POI's close releases the file or channel behind the file system. This stub keeps
        /// everything in memory, so the call does nothing; the stream passed to the constructor was
        /// already disposed together with its reader.
        /// </summary>
        public void close() { }

        private static void RenderDocument(StringBuilder rtf, HWPFDocument.StoredDocument document, byte[] data)
        {
            if (document.Summary is { } summary)
                rtf.Append(@"{\info{\title ").Append(Escape(summary.Title ?? "")).Append(@"}{\author ")
                    .Append(Escape(summary.Author ?? "")).Append("}}\n");
            var section = document.Section;
            rtf.Append(CultureInfo.InvariantCulture, $@"\paperw{section.PageWidth}\paperh{section.PageHeight}\margl{section.MarginLeft}\margr{section.MarginRight}\margt{section.MarginTop}\margb{section.MarginBottom}").Append('\n');
            var paragraph = 0;
            var paragraphStart = true;
            var text = document.Text;
            var runs = document.Runs.OrderBy(run => run.Start).ToList();
            var runIndex = 0;
            for (var offset = 0; offset < text.Length; offset++)
            {
                if (paragraphStart)
                {
                    var properties = paragraph < document.Paragraphs.Count ? document.Paragraphs[paragraph] : new();
                    rtf.Append(CultureInfo.InvariantCulture, $@"\pard\plain\sb{properties.SpacingBefore}\sa{properties.SpacingAfter}")
                        .Append(properties.KeepWithNext ? @"\keepn" : "")
                        .Append(properties.WidowControl ? @"\widctlpar" : @"\nowidctlpar").Append(' ');
                    paragraphStart = false;
                }
                // Runs are in text order, so the one holding offset is found by moving forward.
                while (runIndex < runs.Count && runs[runIndex].End <= offset)
                    runIndex++;
                var run = runIndex < runs.Count && runs[runIndex].Start <= offset ? runs[runIndex] : null;
                var characters = run?.Properties ?? new CharacterProperties();
                if (text[offset] == '\r')
                {
                    rtf.Append(@"\par").Append('\n');
                    paragraph++;
                    paragraphStart = true;
                    continue;
                }
                if (text[offset] == '\x01' && characters.Special && characters.PicOffset is { } picture)
                {
                    RenderPicture(rtf, data, picture);
                    continue;
                }
                // Characters up to the end of the run or paragraph share one group.
                var end = offset + 1;
                var runEnd = Math.Min(text.Length, run?.End ?? text.Length);
                while (end < runEnd && text[end] is not '\r' and not '\x01')
                    end++;
                rtf.Append('{').Append(characters.Bold ? @"\b" : @"\b0").Append(@"\fs").Append(characters.FontSize)
                    .Append(' ').Append(Escape(text[offset..end])).Append('}');
                offset = end - 1;
            }
        }

        /// <summary>Writes the PNG found in the drawing records after the picture header at offset.</summary>
        private static void RenderPicture(StringBuilder rtf, byte[] data, int offset)
        {
            // The Data stream may not hold the picture yet (it is replaced after the document is
            // written); the picture is drawn once it does.
            if (offset < 0 || offset + PICFAbstractType.getSize() > data.Length)
                return;
            var lcb = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
            int Field(int index) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset + 4 + 2 * index));
            var cbHeader = Field(0);
            if (lcb < cbHeader || offset + lcb > data.Length
                || FindPng(data.AsSpan(offset + cbHeader, lcb - cbHeader)) is not { } png)
                return;
            var (width, height) = png.Length >= 24
                ? (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)))
                : (0, 0);
            rtf.Append(CultureInfo.InvariantCulture, $@"{{\pict\pngblip\picw{width}\pich{height}\picwgoal{Field(2)}\pichgoal{Field(3)}\picscalex{Field(4) / 10}\picscaley{Field(5) / 10}").Append('\n');
            var hex = Convert.ToHexString(png);
            for (var index = 0; index < hex.Length; index += 128)
                rtf.Append(hex, index, Math.Min(128, hex.Length - index)).Append('\n');
            rtf.Append('}');
        }

        private static byte[]? FindPng(ReadOnlySpan<byte> records)
        {
            while (records.Length >= 8)
            {
                var options = BinaryPrimitives.ReadUInt16LittleEndian(records);
                var id = unchecked((short)BinaryPrimitives.ReadUInt16LittleEndian(records[2..]));
                var body = records.Slice(8, Math.Min(BinaryPrimitives.ReadInt32LittleEndian(records[4..]), records.Length - 8));
                if (id == EscherBitmapBlip.RECORD_ID_PNG && body.Length > 17)
                    return body[17..].ToArray();
                var children = id == EscherBSERecord.RECORD_ID
                    ? body[Math.Min(EscherBSERecord.HeaderSize, body.Length)..]
                    : (options & 0xF) == 0xF ? body : [];
                if (!children.IsEmpty && FindPng(children) is { } png)
                    return png;
                records = records[(8 + body.Length)..];
            }
            return null;
        }

        private static string Escape(string text)
        {
            var escaped = new StringBuilder(text.Length);
            foreach (var character in text)
            {
                switch (character)
                {
                    case '\\' or '{' or '}':
                        escaped.Append('\\').Append(character);
                        break;
                    case '\t':
                        escaped.Append(@"\tab ");
                        break;
                    case '\v' or '\n':
                        escaped.Append(@"\line ");
                        break;
                    case < ' ':
                        break;
                    case > '\x7e':
                        escaped.Append(@"\u").Append((short)character).Append('?');
                        break;
                    default:
                        escaped.Append(character);
                        break;
                }
            }
            return escaped.ToString();
        }

        [GeneratedRegex(@"\{\\\*\\poifsentry ([A-Za-z0-9_]+)\s([A-Za-z0-9+/=\s]*)\}")]
        private static partial Regex EntryPattern();
    }
}
