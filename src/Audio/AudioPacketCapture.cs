/*
 * Opens a speaker or microphone capture from the saved configuration. The factory reads the device
 * id and name configured for the requested source and searches active render endpoints for
 * speakers or capture endpoints for microphones. If no device is found it throws with a Russian
 * user-facing message; otherwise the static helper builds the capture. The same
 * automatic-selection flag controls both the device lookup and the choice of capture class.
 */
using NAudio.CoreAudioApi;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Audio;

internal static class AudioPacketCapture
{
    public static IAudioPacketCapture Create(
        MMDevice device,
        AudioSourceType source,
        AudioCaptureClock clock,
        bool automaticSelectionEnabled)
    {
        // With automatic selection off, the capture stays bound to the device that was found; with
        // it on, the device is passed to AutomaticAudioDeviceCapture instead.
        if (!automaticSelectionEnabled)
            return new TimestampedWasapiCapture(device, source, clock);

        return new AutomaticAudioDeviceCapture(device, source, clock);
    }
}

internal sealed class DeviceAudioPacketCaptureFactory : IAudioPacketCaptureFactory
{
    /// <summary>
    /// The factory has no fields, so callers can share this one instance.
    /// </summary>
    public static DeviceAudioPacketCaptureFactory Instance { get; } = new();

    public IAudioPacketCapture Create(RuntimeConfiguration config, AudioSourceType source, AudioCaptureClock clock)
    {
        // The enumerator is disposed when Create returns, whether it returns a capture or throws.
        using var enumerator = new MMDeviceEnumerator();
        // Any source value other than SPEAKER takes the microphone settings.
        bool isSpeaker = source == AudioSourceType.SPEAKER;
        string deviceId = isSpeaker ? config.SpeakerSource : config.MicrophoneSource;
        string deviceName = isSpeaker ? config.SpeakerSourceName : config.MicrophoneSourceName;
        var flow = isSpeaker ? DataFlow.Render : DataFlow.Capture;
        var device = AudioDeviceService.FindActiveDevice(enumerator, flow, deviceId, deviceName, config.AutomaticAudioDeviceSelectionEnabled);
        if (device == null)
        {
            // The message says "not selected" when both id and name are blank or whitespace, and
            // "configured device unavailable" when either one was set.
            throw new AudioDeviceUnavailableException(
                isSpeaker
                    ? (string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(deviceName)
                        ? "Не выбрано аудиоустройство для динамиков."
                        : "Настроенное аудиоустройство для динамиков недоступно.")
                    : (string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(deviceName)
                        ? "Не выбрано аудиоустройство для микрофона."
                        : "Настроенное аудиоустройство для микрофона недоступно."));
        }

        return AudioPacketCapture.Create(device, source, clock, config.AutomaticAudioDeviceSelectionEnabled);
    }
}
