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
        Assert.Equal(new byte[] { 1, 1, 1, 0, 1, 2, 3, 4 }, frame);
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            SourcePcmAudioProtocol.Encode(AudioSourceType.SPEAKER_AND_MICROPHONE, Array.Empty<byte>(), false));
    }

    [Fact]
    public void Confirmation_AcceptsOnlyWhatWasAskedFor()
    {
        Assert.Equal((true, true), SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","audioProtocol":"source-pcm-v1","translation":true}""", true, true));
        Assert.Equal((false, false), SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","translation":true}""", true, false));
        Assert.Throws<InvalidOperationException>(() => SourcePcmAudioProtocol.ParseConfirmation(
            """{"type":"CONFIG_CONFIRMED","audioProtocol":"source-pcm-v1"}""", false, false));
        Assert.Throws<InvalidOperationException>(() => SourcePcmAudioProtocol.ParseConfirmation("[CONNECTED]", true, false));
    }
}
