/*
 * Defines an audio capture contract that raises packet and failure events once started, and a
 * factory that builds one from configuration, source and clock.
 */
using System;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Audio;

internal interface IAudioPacketCapture : IDisposable
{
    event Action<CapturedAudioPacket>? PacketAvailable;
    event Action<Exception>? Failed;
    void Start();
}
internal interface IAudioPacketCaptureFactory
{
    IAudioPacketCapture Create(
        RuntimeConfiguration config,
        AudioSourceType source,
        AudioCaptureClock clock
    );
}
