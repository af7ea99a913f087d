/*
 * Turns recognition exceptions into localized user messages and decides which errors are reported
 * to the server.
 */
using System;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Rest;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Recognize;

internal static class RecognitionErrorMessageFormatter
{
    /// <summary>
    /// Checked in order: denied device access gets a fixed message, connection errors use the REST
    /// formatter's text, and anything else is the generic prefix plus the exception message.
    /// Unavailable devices also get a Bluetooth recommendation.
    /// </summary>
    public static string Format(Exception ex)
    {
        if (ex is AudioDeviceAccessException)
            return TranslationManager.GetUiTranslation("error_audio_device_access");
        if (RestErrorMessageFormatter.TryFormatConnectionError(ex, out var restMessage))
            return restMessage;
        var builder =
            TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message;
        return ex is AudioDeviceUnavailableException
            ? AudioDeviceUnavailableException.AppendBluetoothRecommendation(builder)
            : builder;
    }

    /// <summary>
    /// Every error except an unavailable audio device is reported.
    /// </summary>
    public static bool ShouldReportToServer(Exception ex)
        => ex is not AudioDeviceUnavailableException;
}
