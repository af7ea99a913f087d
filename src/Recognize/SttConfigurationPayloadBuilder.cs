/*
 * Turns the runtime configuration, the chosen template model, the audio source and the domain into
 * the JSON text sent as the CONFIG message of a recognition connection. It keeps no state, so each
 * call serializes the values as they are at that moment.
 */
using System.Text.Json;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

internal static class SttConfigurationPayloadBuilder
{
    /// <summary>
    /// The CONFIG payload: a JSON object, as a string, of the recognition settings, e.g.
    /// {"sttModel":"MULTI_LANG_STREAM","multiLangModelMode":"BY_SILENCE","multiLangModelVersion":"WHISPER_TURBO",
    ///  "periodSec":15,"silenceMs":600,"vadFilter":true,"sonioxUseVad":true,"sonioxVadSilenceMs":500,
    ///  "audioSource":"MICROPHONE","domain":"MELVALIN","sourceLanguage":"ru","audioLanguages":["ru","en"],
    ///  "translationLanguage":"en"}.
    /// Languages are Whisper codes; translationLanguage is null unless synchronous translation is asked.
    /// </summary>
    public static string Build(RuntimeConfiguration config, TemplateModel selectedModel, AudioSourceType audioSource,
        Domain currentDomain, string? sonioxTranslationLanguage)
    {
        // An anonymous object is serialized with default options, so property names go out exactly
        // as written here, and the model, mode, version, source and domain values are sent as
        // their ToString text. A blank SourceLanguage still writes sourceLanguage as null instead
        // of leaving it out. Blank audio languages are dropped before conversion, so ["ru", "", "
        // "] becomes a one-element list.
        return JsonSerializer.Serialize(new
        {
            sttModel = config.SttModel.ToString(),
            multiLangModelMode = config.MultiLangModelMode.ToString(),
            multiLangModelVersion = config.MultiLangModelVersion.ToString(),
            periodSec = config.MultiLangModelPeriodSec,
            silenceMs = config.MultiLangModelSilenceMsec,
            vadFilter = config.MultiLangModelVadFilter,
            sonioxUseVad = config.SonioxUseVad,
            sonioxVadSilenceMs = config.SonioxVadSilenceMsec,
            audioSource = audioSource.ToString(),
            domain = currentDomain.ToString(),
            sourceLanguage = string.IsNullOrWhiteSpace(selectedModel.SourceLanguage) ? null : WhisperLanguageCodes.GetCode(selectedModel.SourceLanguage),
            audioLanguages = selectedModel.AudioLanguages.Where(l => !string.IsNullOrWhiteSpace(l)).Select(WhisperLanguageCodes.GetCode).ToList(),
            translationLanguage = sonioxTranslationLanguage
        });
    }
}
