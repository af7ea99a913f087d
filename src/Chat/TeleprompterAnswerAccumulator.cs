/*
 * Builds one combined answer text from several message borders, with parts separated by blank
 * lines, and rewrites a border's part in place when its text changes. Each border's latest text is
 * stored in a dictionary, and the dictionary's enumeration order gives the offset where that part
 * starts. Reset clears both the text and the dictionary.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Chat;

internal sealed class TeleprompterAnswerAccumulator
{
    private readonly System.Text.StringBuilder _currentAnswerText = new();
    private readonly Dictionary<Border, string> _answerSegments = new();

    public void Reset()
    {
        _currentAnswerText.Clear();
        _answerSegments.Clear();
    }

    public string UpdateCurrentAnswerTextForTeleprompter(Border? messageBorder, string text)
    {
        // With no border, the current combined text is returned unchanged.
        if (messageBorder == null)
            return _currentAnswerText.ToString();

        if (!_answerSegments.TryGetValue(messageBorder, out var oldSegment))
        {
            if (_currentAnswerText.Length > 0)
                _currentAnswerText.Append("\n\n");
            _currentAnswerText.Append(text);
            _answerSegments[messageBorder] = text;
            return _currentAnswerText.ToString();
        }

        var currentText = _currentAnswerText.ToString();
        var segmentStart = 0;
        foreach (var pair in _answerSegments)
        {
            if (pair.Key == messageBorder)
                break;
            // Each earlier part adds its own length plus the two-character separator. For example,
            // earlier parts of lengths 5 and 3 put this part's start at 12.
            segmentStart += pair.Value.Length + 2;
        }
        // Ordinal search starts at this message's position, so identical text earlier from another
        // message is skipped.
        var indexOfSegment = currentText.IndexOf(oldSegment, segmentStart, StringComparison.Ordinal);

        _currentAnswerText.Clear();
        if (indexOfSegment >= 0)
        {
            _currentAnswerText.Append(currentText[..indexOfSegment]);
            _currentAnswerText.Append(text);
            _currentAnswerText.Append(currentText[(indexOfSegment + oldSegment.Length)..]);
        }
        else
        {
            // Если не нашли старый сегмент (например, его заменили),
            // просто соединяем старое с новым.
            foreach (var seg in _answerSegments.Values)
            {
                if (_currentAnswerText.Length > 0) _currentAnswerText.Append("\n\n");
                _currentAnswerText.Append(seg);
            }
            if (_currentAnswerText.Length > 0) _currentAnswerText.Append("\n\n");
            _currentAnswerText.Append(text);
        }

        // The stored text is updated last, so the next call searches for this new text.
        _answerSegments[messageBorder] = text;
        return _currentAnswerText.ToString();
    }
}
