/*
 * Unit tests for the source-PCM audio protocol and the audio router that merges speaker and
 * microphone capture. One test checks that a frame is the payload behind a four-byte header and
 * that the combined source is rejected. Another feeds confirmation replies with different
 * requested flags and checks which are accepted, reduced or thrown out. The router test uses a
 * detector that hears speech in any non-zero byte and checks how many samples per source come out.
 */
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Xunit;

namespace Melvalin.Tests;

public sealed class RecognitionTests
{
    [Fact]
    public void SourcePcmFrame_CarriesTheSourceAndThePhraseEnd()
    {
        var frame = SourcePcmAudioProtocol.Encode(AudioSourceType.MICROPHONE, new byte[] { 1, 2, 3, 4 }, finalizeAfter: true);
        // The payload bytes follow the four header bytes unchanged.
        Assert.Equal(new byte[] { 1, 1, 1, 0, 1, 2, 3, 4 }, frame);
        // SPEAKER_AND_MICROPHONE is refused, so each frame carries exactly one source.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            SourcePcmAudioProtocol.Encode(AudioSourceType.SPEAKER_AND_MICROPHONE, Array.Empty<byte>(), false));
    }

    [Fact]
    public void Confirmation_AcceptsOnlyWhatWasAskedFor()
    {
        // Traced cases: both flags requested and both confirmed give (true, true). Requested flags
        // (true, false) against a reply without audioProtocol give (false, false). A confirmed
        // audioProtocol with nothing requested throws. A reply that is not JSON throws.
        Assert.Equal((true, true), SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","audioProtocol":"source-pcm-v1","translation":true}""", true, true));
        Assert.Equal((false, false), SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","translation":true}""", true, false));
        Assert.Throws<InvalidOperationException>(() => SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","audioProtocol":"source-pcm-v1"}""", false, false));
        Assert.Throws<InvalidOperationException>(() => SourcePcmAudioProtocol.ParseConfirmation("[CONNECTED]", true, false));
    }

    /// <summary>Hears speech in any frame that is not silent.</summary>
    private sealed class LoudnessVad : ISourceVoiceActivityDetector
    {
        /// <summary>
        /// Any non-zero byte in the frame counts as speech.
        /// </summary>
        public bool HasSpeech(byte[] pcm) => pcm.Any(b => b != 0);
    }

    [Fact]
    public void CombinedRouter_MicrophonePreRollTakesTheQuietFrameBeforeItButNotTheSpeakersWords()
    {
        // Frames of 512 samples: the speaker talks in frames 0-2, frame 3 is quiet on both, the microphone talks from frame 4.
        static byte[] Pcm(int fromFrame, int toFrame) => Enumerable.Range(0, 8 * CombinedAudioRouter.FrameSamples)
            .SelectMany(n => n / CombinedAudioRouter.FrameSamples is var frame && frame >= fromFrame && frame < toFrame ? new byte[] { 0x40, 0x1F } : new byte[2]).ToArray();
        // One detector per source, with 300 ms of pre-roll allowed for a source before it starts
        // speaking.
        var router = new CombinedAudioRouter(new LoudnessVad(), new LoudnessVad(), preRollMs: 300);
        var chunks = new List<SelectedAudioChunk>();
        router.Add(new CapturedAudioPacket(AudioSourceType.SPEAKER, 0, Pcm(0, 3)));
        router.Add(new CapturedAudioPacket(AudioSourceType.MICROPHONE, 0, Pcm(4, 8)));
        // Complete gets the total sample count, eight frames, and passes each selected chunk to
        // the list.
        router.Complete(8 * CombinedAudioRouter.FrameSamples, chunks.Add);

        // Two bytes per sample, so a chunk's sample count is its PCM length divided by 2.
        int Samples(AudioSourceType source) => chunks.Where(chunk => chunk.Source == source).Sum(chunk => chunk.Pcm.Length / 2);
        Assert.Equal(3 * CombinedAudioRouter.FrameSamples, Samples(AudioSourceType.SPEAKER));
        // Five microphone frames: its four spoken frames 4-7 plus quiet frame 3 from the pre-roll,
        // while frames 0-2, where the speaker talks, are left out.
        Assert.Equal(5 * CombinedAudioRouter.FrameSamples, Samples(AudioSourceType.MICROPHONE));
    }
}
