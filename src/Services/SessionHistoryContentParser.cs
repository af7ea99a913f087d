/*
 * Splits chat text into alternating Markdown and fenced code segments. Parse normalises every line
 * break to \n, walks the lines with an in-code flag, and sends each finished buffer through
 * AddSegment, which trims outer line breaks and drops blank segments. TryReadOpeningFence and
 * IsClosingFence decide which lines are fences, using CountLeadingSpaces and CountFenceCharacters.
 * The fence lines themselves never reach a segment.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryContentParser
{
    public static IReadOnlyList<SessionHistoryContentSegment> Parse(string? source)
    {
        // Text is rejoined with CRLF if the source contains any CRLF, and with LF otherwise; a
        // lone CR counts as a break when splitting but is never written back.
        var lineEnding = source?.Contains("\r\n", StringComparison.Ordinal) == true ? "\r\n" : "\n";
        var lines = (source ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var segments = new List<SessionHistoryContentSegment>();
        var markdown = new StringBuilder();
        var code = new StringBuilder();
        var codeLanguage = string.Empty;
        var fenceCharacter = '\0';
        var fenceLength = 0;
        var inCode = false;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];

            // Fences are checked only outside code, so a fence-like line inside a block is content
            // unless it closes that block. The out values are overwritten on every Markdown line,
            // which does no harm because they are read only while inCode is true.
            if (!inCode && TryReadOpeningFence(line, out fenceCharacter, out fenceLength, out codeLanguage))
            {
                AddSegment(segments, SessionHistoryContentKind.Markdown, markdown, string.Empty);
                inCode = true;
                continue;
            }

            if (inCode && IsClosingFence(line, fenceCharacter, fenceLength))
            {
                // For "a\n```cs\nx\n```" the parser yields Markdown "a" when the opening fence is
                // seen, then Code "x" with language "cs" here.
                AddSegment(segments, SessionHistoryContentKind.Code, code, codeLanguage);
                codeLanguage = string.Empty;
                fenceCharacter = '\0';
                fenceLength = 0;
                inCode = false;
                continue;
            }

            (inCode ? code : markdown).Append(line);
            // The last line gets no separator, so the output never gains a trailing break that the
            // source lacked.
            if (index < lines.Length - 1)
                (inCode ? code : markdown).Append(lineEnding);
        }

        // An unclosed fence still yields its collected text as a Code segment, with the language
        // from the opening line.
        AddSegment(segments, inCode ? SessionHistoryContentKind.Code : SessionHistoryContentKind.Markdown, inCode ? code : markdown, codeLanguage);
        return segments;
    }

    private static void AddSegment(
        ICollection<SessionHistoryContentSegment> segments,
        SessionHistoryContentKind kind,
        StringBuilder buffer,
        string language)
    {
        // Only CR and LF are trimmed, so the leading indentation of the first code line is kept.
        var text = buffer.ToString().Trim('\r', '\n');
        buffer.Clear();
        if (string.IsNullOrWhiteSpace(text))
            return;

        segments.Add(new SessionHistoryContentSegment(kind, text, language));
    }

    private static bool TryReadOpeningFence(string line, out char fenceCharacter, out int fenceLength, out string language)
    {
        fenceCharacter = '\0';
        fenceLength = 0;
        language = string.Empty;

        var offset = CountLeadingSpaces(line);
        // At most three leading spaces are allowed and tabs are not counted; an empty or all-space
        // line is never a fence.
        if (offset > 3 || offset >= line.Length)
            return false;

        var character = line[offset];
        if (character is not ('`' or '~'))
            return false;

        fenceCharacter = character;
        fenceLength = CountFenceCharacters(line, offset, character);
        if (fenceLength < 3)
            return false;

        var info = line[(offset + fenceLength)..].Trim();
        // A backtick fence whose info text contains a backtick is rejected, so a line like
        // "```a`b" stays Markdown.
        if (fenceCharacter == '`' && info.Contains('`'))
            return false;

        language = info;
        return true;
    }

    private static bool IsClosingFence(string line, char fenceCharacter, int openingFenceLength)
    {
        var offset = CountLeadingSpaces(line);
        if (offset > 3 || offset >= line.Length || line[offset] != fenceCharacter)
            return false;

        var fenceLength = CountFenceCharacters(line, offset, fenceCharacter);
        // The closing run may be longer than the opening one (four backticks close three) but not
        // shorter, and only whitespace may follow it.
        return fenceLength >= openingFenceLength
            && string.IsNullOrWhiteSpace(line[(offset + fenceLength)..]);
    }

    private static int CountLeadingSpaces(string line)
    {
        var count = 0;
        while (count < line.Length && line[count] == ' ')
            count++;
        return count;
    }

    private static int CountFenceCharacters(string line, int offset, char fenceCharacter)
    {
        var count = offset;
        while (count < line.Length && line[count] == fenceCharacter)
            count++;
        return count - offset;
    }
}
