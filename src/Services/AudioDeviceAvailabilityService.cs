/*
 * Builds user-facing messages for configured microphone and speaker devices that cannot be found
 * among active audio endpoints enumerated through NAudio. Each flow is looked up with
 * AudioDeviceService.FindActiveDevice, which falls back to the default device when nothing is
 * configured, so a message appears only when no device is found at all. An empty list means both
 * devices were found, and an enumeration failure returns the exception message instead.
 */
using Melvalin.Avalonia.Audio;

namespace Melvalin.Avalonia.Services;

internal static class AudioDeviceAvailabilityService
{
    /// <summary>
    /// Both lookups share one enumerator. If the capture lookup throws, the render lookup is
    /// skipped and the exception message is added after any messages already collected.
    /// </summary>
    public static IReadOnlyList<string> GetUnavailableDeviceMessages(RuntimeConfiguration config)
    {
        var messages = new List<string>();

        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            AddUnavailableDeviceMessage(
                messages,
                enumerator,
                NAudio.CoreAudioApi.DataFlow.Capture,
                config.MicrophoneSource,
                config.MicrophoneSourceName,
                "микрофона");
            AddUnavailableDeviceMessage(
                messages,
                enumerator,
                NAudio.CoreAudioApi.DataFlow.Render,
                config.SpeakerSource,
                config.SpeakerSourceName,
                "динамиков");
        }
        catch (Exception ex)
        {
            LogHelper.Log("[AudioDeviceAvailability] Device availability check failed: " + ex.Message, ex);
            messages.Add(ex.Message);
        }

        return messages;
    }

    private static void AddUnavailableDeviceMessage(
        ICollection<string> messages,
        NAudio.CoreAudioApi.MMDeviceEnumerator enumerator,
        NAudio.CoreAudioApi.DataFlow dataFlow,
        string? configuredDeviceId,
        string? configuredDeviceName,
        string deviceType)
    {
        var device = AudioDeviceService.FindActiveDevice(
            enumerator,
            dataFlow,
            configuredDeviceId,
            configuredDeviceName);
        if (device != null)
            return;

        // The wording tells a missing selection apart from a selected device that is absent. With
        // both the ID and the name blank, the lookup fails only when there is no default device.
        var message = IsDeviceSelectionEmpty(configuredDeviceId, configuredDeviceName)
            ? $"Не выбрано аудиоустройство для {deviceType}."
            : $"Настроенное аудиоустройство для {deviceType} недоступно.";
        // Both variants of the message go through the same helper before they are added.
        messages.Add(AudioDeviceUnavailableException.AppendBluetoothRecommendation(message));
    }

    private static bool IsDeviceSelectionEmpty(string? configuredDeviceId, string? configuredDeviceName)
    {
        return string.IsNullOrWhiteSpace(configuredDeviceId) &&
               string.IsNullOrWhiteSpace(configuredDeviceName);
    }
}
