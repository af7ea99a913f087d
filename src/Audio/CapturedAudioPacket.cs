/*
 * Audio from one source with its start on the 16 kHz timeline; EndSample counts two bytes per
 * sample.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Audio;

internal sealed record CapturedAudioPacket(AudioSourceType Source, long StartSample, byte[] Pcm,
    bool Discontinuity = false, bool IsDeviceSwitchReplay = false)
{
    public long EndSample => StartSample + Pcm.Length / 2;
}
