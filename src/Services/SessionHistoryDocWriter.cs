/*
 * Produces a Word .doc file from export paragraphs. SessionHistoryDocWriter.Write turns the
 * paragraphs into a body string with one recorded kind per paragraph. InsertBody places that
 * string into the embedded empty template, and Write then sets paragraph, run and margin
 * formatting before handing the document to SessionHistoryDocPictures. While the body was built,
 * that class received the offset of each picture's carrier character. Its Write splits the
 * character runs so each carrier has its own run, appends picture records to a copy of the Data
 * stream, points each carrier's run at its picture and swaps the new Data stream into the written
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvalin.Avalonia.Services;
using org.apache.poi.ddf;
using org.apache.poi.hwpf;
using org.apache.poi.hwpf.model;
using org.apache.poi.hwpf.model.types;
using org.apache.poi.poifs.filesystem;
using java.io;
using System.Security.Cryptography;
using System.Text;

namespace Melvalin.Avalonia.Services;

// Pictures go into the Data stream; each carrier character gets a CHPX of its own so that
// the picture offset does not spread over the neighbouring text.
internal sealed class SessionHistoryDocPictures
{
    /// <summary>
    /// Keys are the character offsets of carrier characters, kept sorted so IsolatePictureRuns gets
    /// ascending boundaries; Add throws on a repeated offset.
    /// </summary>
    private readonly SortedDictionary<int, string> _placements = new();

    public void Add(int textOffset, string path) => _placements.Add(textOffset, path);

    public byte[] Write(HWPFDocument document)
    {
        var result = new ByteArrayOutputStream();
        if (_placements.Count == 0)
        {
            document.write(result);
            return result.toByteArray();
        }
        // The new Data stream starts with the existing bytes, so offsets already stored in the
        // document stay valid and pictures are appended after them.
        using var data = new MemoryStream();
        data.Write(document.getDataStream());
        IsolatePictureRuns(document);
        var section = document.getRange().getSection(0);
        // The area inside the page margins, with a further 800 taken off the height, bounds the
        // picture size that WritePicture computes.
        var width = section.getPageWidth() - section.getMarginLeft() - section.getMarginRight();
        var height = section.getPageHeight() - section.getMarginTop()
            - section.getMarginBottom() - 800;
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (textOffset, path) in _placements)
        {
            // Each distinct path is written once, and later placements of the same screenshot
            // reuse its offset. The offset is the stream position just before the PICF header, and
            // shape ids count up from 1025.
            if (!offsets.TryGetValue(path, out var picOffset))
            {
                picOffset = checked((int)data.Position);
                offsets.Add(path, picOffset);
                var image = SessionHistoryExportWriter.ReadScreenshot(path);
                WritePicture(data, image, width, height, 1024 + offsets.Count);
            }
            // The range covers only the carrier character; after IsolatePictureRuns its run spans
            // that character alone, so the picture properties do not spread to neighbouring text.
            var characters = new org.apache.poi.hwpf.usermodel.Range(
                textOffset, textOffset + 1, document);
            var run = characters.getCharacterRun(0);
            run.setSpecialCharacter(true);
            run.setObj(false);
            run.setData(false);
            run.setPicOffset(picOffset);
        }
        document.getFileInformationBlock().getFibBase().setFHasPic(true);
        document.write(result);
        // document.write emits its own Data stream, so the written file is reopened and its Data
        // entry is replaced with the assembled bytes.
        var filesystem = new POIFSFileSystem(
            new ByteArrayInputStream(result.toByteArray()));
        try
        {
            filesystem.createOrUpdateDocument(
                new ByteArrayInputStream(data.ToArray()), "Data");
            var final = new ByteArrayOutputStream();
            filesystem.writeFilesystem(final);
            return final.toByteArray();
        }
        finally
        {
            filesystem.close();
        }
    }

    private void IsolatePictureRuns(HWPFDocument document)
    {
        // Each carrier needs a cut before and after it; offsets 10 and 20 give the boundaries 10,
        // 11, 20 and 21.
        var boundaries = _placements.Keys
            .SelectMany(offset => new[] { offset, offset + 1 })
            .ToArray();
        var runs = document.getCharacterTable().getTextRuns();
        var split = new CHPBinTable();
        // Adds to split a copy of the source run's properties covering start to end; insert fixes
        // the start, and the end is then set on the node it just added.
        void AppendRun(CHPX source, int start, int end)
        {
            var copies = split.getTextRuns();
            var index = copies.size();
            split.insert(index, start, source.getSprmBuf().copy());
            ((PropertyNode)copies.get(index)).setEnd(end);
        }
        var next = 0;
        for (var index = 0; index < runs.size(); index++)
        {
            var run = (CHPX)runs.get(index);
            var start = run.getStart();
            var end = run.getEnd();
            // Runs are walked in text order, and boundaries are consumed while they fall before
            // the run's end; a boundary at or before the start makes no cut. A run [5,30) with
            // boundaries 10 and 11 becomes [5,10), [10,11) and [11,30). A boundary equal to end is
            // left for the next run, where it is skipped.
            while (next < boundaries.Length && boundaries[next] < end)
            {
                var boundary = boundaries[next++];
                if (boundary <= start)
                    continue;
                AppendRun(run, start, boundary);
                start = boundary;
            }
            AppendRun(run, start, end);
        }
        // The original run list is emptied and refilled with the split runs.
        runs.clear();
        runs.addAll(split.getTextRuns());
    }

    private static void WritePicture(
        Stream stream,
        SessionHistoryExportWriter.Screenshot image,
        int maxWidth,
        int maxHeight,
        int shapeId)
    {
        // Builds a shape container holding a shape record and an option table whose BLIP property
        // refers to the first picture entry.
        var shape = new EscherSpRecord();
        shape.setRecordId(EscherSpRecord.RECORD_ID);
        shape.setShapeType(75);
        shape.setVersion(0x2);
        shape.setShapeId(shapeId);
        shape.setFlags(0xA00);
        var options = new EscherOptRecord();
        options.setRecordId(EscherOptRecord.RECORD_ID);
        options.setVersion(0x3);
        options.addEscherProperty(new EscherSimpleProperty(
            EscherPropertyTypes.BLIP__BLIPTODISPLAY, false, true, 1));
        var container = new EscherContainerRecord();
        container.setRecordId(EscherContainerRecord.SP_CONTAINER);
        container.setOptions(0xF);
        container.addChildRecord(shape);
        container.addChildRecord(options);
        // The PNG blip is keyed by the MD5 of its bytes; the BSE entry copies that UID and the
        // blip's record size, and wraps the blip.
        var blip = new EscherBitmapBlip();
        blip.setRecordId(EscherBitmapBlip.RECORD_ID_PNG);
        blip.setOptions(0x6E00);
        blip.setUID(MD5.HashData(image.Png));
        blip.setMarker(255);
        blip.setPictureData(image.Png);
        var bse = new EscherBSERecord();
        bse.setRecordId(EscherBSERecord.RECORD_ID);
        bse.setOptions(0x10 * 6 + 2);
        bse.setBlipTypeWin32(6);
        bse.setBlipTypeMacOS(6);
        bse.setUid(blip.getUID());
        bse.setTag(255);
        bse.setSize(blip.getRecordSize());
        bse.setRef(1);
        bse.setBlipRecord(blip);
        var drawing = container.serialize();
        var drawingGroup = bse.serialize();
        var picture = new PICF();
        // lcb covers the header plus both Escher blocks, which matches what the three writes at
        // the end put into the stream.
        picture.setCbHeader(PICFAbstractType.getSize());
        picture.setMm(100);
        picture.setLcb(PICFAbstractType.getSize() + drawing.Length + drawingGroup.Length);
        // The goal size is the screenshot size multiplied by the scale FitScale returns for the
        // available area, and it is never below 1.
        var scale = image.FitScale(maxWidth, maxHeight, 15d);
        picture.setDxaGoal((short)Math.Max(1, Math.Round(image.Width * scale)));
        picture.setDyaGoal((short)Math.Max(1, Math.Round(image.Height * scale)));
        picture.setMx(1000);
        picture.setMy(1000);
        stream.Write(picture.serialize());
        stream.Write(drawing);
        stream.Write(drawingGroup);
    }
}

internal static class SessionHistoryDocWriter
{
    public static void Write(
        Stream output,
        IReadOnlyList<SessionHistoryExportParagraph> content)
    {
        var pictures = new SessionHistoryDocPictures();
        var body = new StringBuilder();
        var kinds = new List<SessionHistoryExportKind>();
        foreach (var item in content)
        {
            // Each line becomes its own paragraph ending in \r, and kinds gets exactly one entry
            // per paragraph, so kinds[i] describes paragraph i in the formatting loop.
            foreach (var line in item.Text.ReplaceLineEndings("\n").Split('\n'))
            {
                body.Append(line).Append('\r');
                kinds.Add(item.Kind);
            }
            if (item.ScreenshotPath is { } screenshot)
            {
                // The recorded offset is the position of \x01, the carrier character, which sits
                // in a paragraph of its own. Offsets in body equal document positions because
                // InsertBody inserts the text at the start of the range.
                pictures.Add(body.Length, screenshot);
                body.Append('\x01').Append('\r');
                kinds.Add(SessionHistoryExportKind.Text);
            }
            // Message labels get no blank paragraph after them, so they stay attached to the text
            // that follows; every other item is followed by an empty Text paragraph.
            if (item.Kind == SessionHistoryExportKind.Message)
                continue;
            body.Append('\r');
            kinds.Add(SessionHistoryExportKind.Text);
        }
        var document = new HWPFDocument(new ByteArrayInputStream(InsertBody(body.ToString())));
        try
        {
            var range = document.getRange();
            for (var index = 0; index < kinds.Count; index++)
            {
                var paragraph = range.getParagraph(index);
                if (kinds[index] is SessionHistoryExportKind.Title or SessionHistoryExportKind.Company)
                    paragraph.setSpacingBefore(180);
                else
                    paragraph.setSpacingBefore(0);
                paragraph.setSpacingAfter(80);
                // Everything except body text is kept with the next paragraph, so a heading or
                // label is not left alone at the bottom of a page.
                paragraph.setKeepWithNext(kinds[index] != SessionHistoryExportKind.Text);
                paragraph.setWidowControl(true);
            }
            for (var characterRun = 0; characterRun < range.numCharacterRuns(); characterRun++)
            {
                var run = range.getCharacterRun(characterRun);
                run.setBold(false);
                run.setFontSize(22);
            }

            var section = range.getSection(0);
            section.setMarginLeft(1134);
            section.setMarginRight(1134);
            section.setMarginTop(1134);
            section.setMarginBottom(1134);
            document.createInformationProperties();
            document.getSummaryInformation().setAuthor(Const.APP_NAME);
            // content must not be empty; its first paragraph, which Build always makes the title,
            // becomes the document title.
            document.getSummaryInformation().setTitle(content[0].Text);
            output.Write(pictures.Write(document));
        }
        finally
        {
            document.close();
        }
    }

    private static byte[] InsertBody(string text)
    {
        using var template = typeof(SessionHistoryDocWriter).Assembly
            .GetManifestResourceStream("SessionHistory.EmptyDoc")!;
        using var source = new MemoryStream();
        template.CopyTo(source);
        var document = new HWPFDocument(new ByteArrayInputStream(source.ToArray()));
        try
        {
            var range = document.getRange();
            // Removes all template text except the final character, which leaves the closing
            // paragraph mark in place; a range of only one character is left as it is.
            if (range.getEndOffset() - range.getStartOffset() > 1)
                new org.apache.poi.hwpf.usermodel.Range(
                    range.getStartOffset(),
                    range.getEndOffset() - 1,
                    document).delete();
            // The body goes in before that mark, so the template's last paragraph follows the
            // inserted ones and receives no paragraph spacing from Write's loop.
            document.getRange().insertBefore(text);
            var result = new ByteArrayOutputStream();
            document.write(result);
            return result.toByteArray();
        }
        finally
        {
            document.close();
        }
    }
}
