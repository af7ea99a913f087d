/*
 * Filters speech recognition results down to one active stream and labels each message of a phrase
 * with the source of the phrase's first message. Begin sets the stream and clears the phrase.
 * Prepare checks the stream, then pins the source until a FINAL_REFINEMENT message ends the
 * phrase.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Chat;

internal sealed class SingleStreamRecognitionState
{
    private Guid? _streamId;
    private AudioSourceType? _phraseSource;

    public void Begin(Guid? streamId)
    {
        _streamId = streamId;
        ResetPhrase();
    }

    public void ResetPhrase()
    {
        _phraseSource = null;
    }

    public bool Accepts(SpeechRecognizeResultMessage message)
    {
        return message.RecognitionStreamId is null
            ? true
            : message.RecognitionStreamId == _streamId;
    }

    public bool Prepare(SpeechRecognizeResultMessage message, string text)
    {
        if (message.RecognitionStreamId is null)
            return true;

        if (!Accepts(message))
            return false;

        if (message.SegmentId is not null)
            return true;

        if (IsProviderStartupStatus(text))
            return true;

        // Only messages that have a stream id, no segment id and no startup status reach this
        // point, and all of them get the pinned source.
        _phraseSource ??= message.Source;
        message.Source = _phraseSource;

        if (string.Equals(message.Type, "FINAL_REFINEMENT", StringComparison.OrdinalIgnoreCase))
            ResetPhrase();

        return true;
    }

    private static bool IsProviderStartupStatus(string text)
    {
        return string.Equals(text, "Принимаю аудио...", StringComparison.Ordinal)
            || text.StartsWith("Соединение с провайдером распознавания речи", StringComparison.Ordinal);
    }
}
