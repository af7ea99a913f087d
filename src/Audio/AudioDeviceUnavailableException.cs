/*
 * Signals that an audio device cannot be used, and builds user messages that end with two fixed
 * hints: one about Bluetooth devices and one about reselecting devices in the audio settings.
 */
using System;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioDeviceUnavailableException : InvalidOperationException
{
    private const string BluetoothDeviceRecommendation = "Если вы используете bluetooth устройство и ошибка часто повторяется, то рекомендуется использовать проводную гарнитуру.";
    private const string AudioSettingsRecommendation = "Также попробуйте зайти в Настройки->Аудио и повторно выбрать устройства";

    public AudioDeviceUnavailableException(string message) : base(message)
    {
    }

    public static string AppendBluetoothRecommendation(string message)
    {
        var result = AppendRecommendation(message, BluetoothDeviceRecommendation);
        return AppendRecommendation(result, AudioSettingsRecommendation);
    }

    /// <summary>
    /// Blank input yields the hint alone. A hint already in the text is not added again, so
    /// repeated calls do not stack it. Otherwise it is joined on a new line.
    /// </summary>
    private static string AppendRecommendation(string message, string recommendation)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return recommendation;
        }

        if (message.Contains(recommendation, StringComparison.Ordinal))
        {
            return message;
        }

        return $"{message}{Environment.NewLine}{recommendation}";
    }
}
