/*
 * Maps each audio source type to a localized display name and to an icon path string. Names come
 * from UiText by key for the given language, and icons are constant path-data strings. Both
 * methods throw ArgumentOutOfRangeException for any value outside the three listed sources, so a
 * new source type needs a case in each method.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class AudioSourcePresentation
{
    /// <summary>
    /// The language is handed to UiText.Get unchanged along with the key, so a null language is
    /// passed on as is.
    /// </summary>
    public static string GetName(string? language, AudioSourceType source)
    {
        var key = source switch
        {
            AudioSourceType.SPEAKER => "audio_source_speakers",
            AudioSourceType.MICROPHONE => "audio_source_microphone",
            AudioSourceType.SPEAKER_AND_MICROPHONE => "audio_source_speakers_and_mic",
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };

        return UiText.Get(language, key);
    }

    /// <summary>
    /// Returns the same constant geometry string for a given source each time, for use as the
    /// icon's path data.
    /// </summary>
    public static string GetIconData(AudioSourceType source)
    {
        return source switch
        {
            AudioSourceType.SPEAKER =>
                "M3,9H7L12,4V20L7,15H3V9M15,8L16.4,6.6A7.6,7.6 0 0 1 16.4,17.4L15,16A5.6,5.6 0 0 0 15,8M18,5L19.4,3.6A11.8,11.8 0 0 1 19.4,20.4L18,19A9.8,9.8 0 0 0 18,5",
            AudioSourceType.MICROPHONE =>
                "M12,2A3,3 0 0 0 9,5V12A3,3 0 0 0 15,12V5A3,3 0 0 0 12,2M7,10H5V12A7,7 0 0 0 11,18.9V21H8V23H16V21H13V18.9A7,7 0 0 0 19,12V10H17V12A5,5 0 0 1 7,12V10",
            AudioSourceType.SPEAKER_AND_MICROPHONE =>
                "M1,9H4L9,4V20L4,15H1V9M17,3A3,3 0 0 0 14,6V11A3,3 0 0 0 20,11V6A3,3 0 0 0 17,3M12,10H11V12A6,6 0 0 0 16,17.9V20H13V22H21V20H18V17.9A6,6 0 0 0 23,12V10H21V12A4,4 0 0 1 13,12V10H12",
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
    }
}
