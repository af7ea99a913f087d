// The "source-pcm-v1" STT WebSocket protocol (query parameter audioProtocol=source-pcm-v1), which lets
// one connection carry both the speaker and the microphone.
//
// Binary frame, client -> server: a 4-byte header, then the PCM (16 kHz, 16-bit signed little-endian,
// mono; may be empty):
//   byte 0  protocol version, 1
//   byte 1  source: 0 = SPEAKER, 1 = MICROPHONE
//   byte 2  flags: bit 0 (0x01) = finalize after this chunk (the source's phrase ends here; an empty
//           PCM with this bit marks a phrase boundary or the end of the source's stream)
//   byte 3  reserved, 0
//
// Confirmation, server -> client: the text message right after CONFIG, a JSON object
//   {"type":"CONFIG_CONFIRMED","audioProtocol":"source-pcm-v1"|"raw","translation":true|false}
// "audioProtocol" (absent means "raw") says which framing the server accepted; "source-pcm-v1" is
// valid only when the client asked for it. "translation" (absent means false) confirms the
// synchronous translation asked for in CONFIG. Anything else is an unexpected response.
using System.Text.Json;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

internal static class SourcePcmAudioProtocol
{
    public const string Name = "source-pcm-v1";
    private const byte Version = 1;
    private const byte FinalizeAfterFlag = 0x01;
    private const int HeaderBytes = 4;

    /// <summary>
    /// Only the assistant's combined source needs it: one connection then carries both sources,
    /// chosen per phrase by the combined pipeline.
    /// </summary>
    public static bool CanUse(RuntimeConfiguration config, ApplicationMode applicationMode) =>
        config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE && applicationMode == ApplicationMode.ASSISTANT;

    public static byte[] Encode(AudioSourceType source, byte[] pcm, bool finalizeAfter)
    {
        var frame = new byte[HeaderBytes + pcm.Length];
        frame[0] = Version;
        frame[1] = source switch
        {
            AudioSourceType.SPEAKER => 0,
            AudioSourceType.MICROPHONE => 1,
            _ => throw new ArgumentOutOfRangeException(nameof(source), source, "A source PCM frame carries one source")
        };
        frame[2] = finalizeAfter ? FinalizeAfterFlag : (byte)0;
        Buffer.BlockCopy(pcm, 0, frame, HeaderBytes, pcm.Length);
        return frame;
    }

    /// <summary>
    /// Returns (source PCM in use, translation confirmed); throws InvalidOperationException for
    /// anything but a confirmation, or for source PCM that was not asked for.
    /// </summary>
    public static (bool UsesSourcePcm, bool TranslationConfirmed) ParseConfirmation(
        string response, bool sourcePcmRequested, bool translationRequested)
    {
        try
        {
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String
                || type.GetString() != "CONFIG_CONFIRMED")
                throw new InvalidOperationException("Unexpected STT configuration response");

            var protocol = root.TryGetProperty("audioProtocol", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : "raw";
            var usesSourcePcm = protocol switch
            {
                Name when sourcePcmRequested => true,
                "raw" => false,
                _ => throw new InvalidOperationException($"STT server chose an audio protocol that was not requested: {protocol}")
            };
            var translation = root.TryGetProperty("translation", out var t) && t.ValueKind == JsonValueKind.True;
            return (usesSourcePcm, translationRequested && translation);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Unexpected STT configuration response", ex);
        }
    }
}
