/*
 * Handles raw text from a speech-recognition server for one audio source. Each message is
 * processed off the caller's path. Structured results, either JSON or "key=value" text, are parsed
 * into SpeechRecognizeResultMessage and raised as partial or final events. Bracketed control
 * tokens instead update the recording status, show system messages, request an answer, or stop the
 * session through the SessionController supplied by SetSessionController. Several branches depend
 * on AppState runtime settings and on the chat handler's TextFromRecognizeNow flag, which
 * [NO_TEXT] clears.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioMessageProcessor
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly Action<string> _recordingStatusUpdater;
    /// <summary>
    /// Used only by [NO_TEXT] in multi-language modes; may be null, in which case no answer is
    /// requested.
    /// </summary>
    private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
    private readonly AudioSourceType _source;
    /// <summary>
    /// Null until SetSessionController is called. Until then the stop-session tokens still show
    /// their messages but stop nothing.
    /// </summary>
    private SessionController _sessionController;

    public AudioMessageProcessor(
        AvaloniaChatMessageHandler chatMessageHandler,
        Action<string> recordingStatusUpdater,
        Func<Task> requestAnswerWithoutUpdatingTime,
        AudioSourceType source,
        bool singleRecognitionStream = false)
    {
        _chatMessageHandler = chatMessageHandler;
        _recordingStatusUpdater = recordingStatusUpdater;
        _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
        _source = source;
        // With a single stream, one id is made per processor and stamped on every parsed message;
        // otherwise messages carry null.
        RecognitionStreamId = singleRecognitionStream ? Guid.NewGuid() : null;
    }
    public Guid? RecognitionStreamId { get; }
    public event Action<SpeechRecognizeResultMessage> PartialMessageReceived;
    public event Action<SpeechRecognizeResultMessage> FinalMessageReceived;
    public void SetSessionController(SessionController sessionController) => _sessionController = sessionController;

    /// <summary>
    /// The work is handed to SafeTask.FireAndForget with a label that includes the source, so the
    /// caller does not wait for handling to finish.
    /// </summary>
    public void ProcessServerMessage(string rawMessage) => SafeTask.FireAndForget(() => ProcessServerMessageAsync(rawMessage), $"AudioMessageProcessor.ProcessServerMessage[{_source}]");

    private async Task ProcessServerMessageAsync(string rawMessage)
    {
        if (string.IsNullOrEmpty(rawMessage))
            return;

        // Text without a recognizable type marker is treated as a control token.
        if (!IsStructuredRecognizeMessage(rawMessage))
        {
            await ProcessTechnicalMessage(rawMessage).ConfigureAwait(false);
            return;
        }

        var stt = ParseMessage(rawMessage);

        // Unparseable structured messages are dropped; ParseMessage has already logged why.
        if (stt is null)
            return;

        // Upper-casing lets "partial" and "PARTIAL" match alike. NormalizeType has already
        // stripped quotes and punctuation.
        switch (stt.Type.ToUpperInvariant())
        {
            case "PARTIAL":
                PartialMessageReceived?.Invoke(stt);
                break;

            case "FINAL_REFINEMENT":
                FinalMessageReceived?.Invoke(stt);
                break;

            case "FINISH_RECOGNIZE":
                // Outside the multi-language model this type is accepted but nothing is done.
                if (AppState.RuntimeConfig.SttModel == SttModel.MULTI_LANG)
                {
                    _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
                    LogHelper.Log("[AudioMessageProcessor] FINISH_RECOGNIZE received", null);
                }
                break;

            default:
                LogHelper.Log($"[STT unknown type][{_source}] type={stt.Type}, raw={rawMessage}", null);
                break;
        }
    }

    /// <summary>
    /// Unmatched text falls through every check and is ignored.
    /// </summary>
    private async Task ProcessTechnicalMessage(string rawMessage)
    {
        var message = rawMessage.Trim();

        // Only this token is matched by substring and case-insensitively; the others must equal
        // the trimmed text exactly.
        if (message.Contains("[INACTIVITY_WARNING]", StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Log("[AudioMessageProcessor] Received [INACTIVITY_WARNING]", null);
            _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("session_will_close_inactive"), SystemMessageType.Default);
            // Unlike the other stop tokens, this one also requires a session to be in progress.
            if (AppState.SessionInProgress && _sessionController is not null)
            {
                await _sessionController.StopAsync(false, "Остановка сессии по [INACTIVITY_WARNING]").ConfigureAwait(false);
            }
            return;
        }

        if (message == "[ZERO_BALANCE]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [ZERO_BALANCE]", null);
            if (_sessionController is not null)
            {
                // Here the session is stopped before the message is shown, whereas the other stop
                // tokens show the message first.
                await _sessionController.StopAsync(false, "Остановка сессии по [ZERO_BALANCE]").ConfigureAwait(false);
            }
            _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("stt_closed_zero_balance"), SystemMessageType.Default);
            return;
        }

        if (message == "[NO_SUBSCRIPTION]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [NO_SUBSCRIPTION]", null);
            _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("stt_closed_no_subscription"), SystemMessageType.Default);
            if (_sessionController is not null)
            {
                await _sessionController.StopAsync(false, "Остановка сессии по [NO_SUBSCRIPTION]").ConfigureAwait(false);
            }
            return;
        }

        if (message == "[START_RECOGNIZE]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [START_RECOGNIZE]", null);
            _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recognizing"));
            return;
        }

        if (message == "[NO_TEXT]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [NO_TEXT]", null);

            // An answer is requested only when all three hold: the multi-language model, text
            // recognized in this cycle, and a silence- or period-driven mode.
            if (AppState.RuntimeConfig.SttModel == SttModel.MULTI_LANG &&
                _chatMessageHandler.TextFromRecognizeNow &&
                AppState.RuntimeConfig.MultiLangModelMode is MultilLangModelMode.BY_SILENCE or MultilLangModelMode.BY_PERIOD)
            {
                if (AppState.AnswerProcessor?.IsProcessing == true)
                {
                    LogHelper.Log("[AudioMessageProcessor] Answer request is already being processed, skipping [NO_TEXT]", null);
                    // This early return also leaves TextFromRecognizeNow set, since the reset
                    // below is skipped.
                    return;
                }

                _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));

                if (_requestAnswerWithoutUpdatingTime is not null)
                    await _requestAnswerWithoutUpdatingTime().ConfigureAwait(false);
            }

            _chatMessageHandler.TextFromRecognizeNow = false;
        }
    }

    /// <summary>
    /// JSON is tried first, then key=value text. Any exception, including one from the key=value
    /// scanners, is logged and yields null.
    /// </summary>
    internal SpeechRecognizeResultMessage? ParseMessage(string rawMessage)
    {
        try
        {
            if (TryParseJsonMessage(rawMessage, out var jsonMessage))
            {
                jsonMessage.RecognitionStreamId = RecognitionStreamId;
                return jsonMessage;
            }

            var message = ParseKeyValueMessage(rawMessage);
            if (message is not null)
            {
                message.RecognitionStreamId = RecognitionStreamId;
            }

            return message;
        }
        catch (Exception exception)
        {
            LogHelper.Log($"[STT parse error][{_source}] {exception.Message}. Raw={rawMessage}", null);
            return null;
        }
    }

    /// <summary>
    /// Source is always this processor's own here; only JSON messages can override it.
    /// </summary>
    private SpeechRecognizeResultMessage? ParseKeyValueMessage(string rawMessage)
    {
        var type = ExtractSimpleValue(rawMessage, "type=");
        if (string.IsNullOrWhiteSpace(type))
            return null;

        var alternatives = ExtractAlternatives(rawMessage);

        return new SpeechRecognizeResultMessage
        {
            Type = NormalizeType(type),
            Alternatives = alternatives,
            Source = _source
        };
    }

    /// <summary>
    /// Only text starting with '{' is tried. Malformed JSON is logged and returns false, so
    /// ParseMessage then scans the same text as key=value.
    /// </summary>
    private bool TryParseJsonMessage(string rawMessage, out SpeechRecognizeResultMessage message)
    {
        message = null;
        var trimmed = rawMessage.Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
            return false;

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;

            if (!TryGetStringProperty(root, "type", out var type) || string.IsNullOrWhiteSpace(type))
                return false;

            // A "source" field counts only if it names MICROPHONE or SPEAKER, case-insensitively;
            // anything else falls back to this processor's source.
            message = new SpeechRecognizeResultMessage
            {
                Type = NormalizeType(type),
                Alternatives = ExtractAlternatives(root),
                Source = TryGetStringProperty(root, "source", out var sourceText) && Enum.TryParse<AudioSourceType>(sourceText, true, out var source)
                    && source is (AudioSourceType.MICROPHONE or AudioSourceType.SPEAKER)
                    ? source
                    : _source,
                SegmentId = TryGetStringProperty(root, "segmentId", out var segmentId) ? segmentId : null,
                Translation = TryGetStringProperty(root, "translation", out var translation) ? translation : null
            };
            return true;
        }
        catch (JsonException exception)
        {
            LogHelper.Log($"[STT JSON parse error][{_source}] {exception.Message}. Raw={rawMessage}", null);
            return false;
        }
    }

    private static bool IsStructuredRecognizeMessage(string rawMessage)
    {
        var trimmed = rawMessage.TrimStart();
        // Example: "[START_RECOGNIZE]" has neither marker, so it goes to the control-token path.
        // So does a JSON object without a "type" key. "type=" is matched case-sensitively.
        return rawMessage.Contains("type=", StringComparison.Ordinal) ||
            (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.Contains("\"type\"", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: 'type=FINAL_REFINEMENT, alternatives=["hi, there"]' yields the bracketed value,
    /// which parses as JSON into one alternative "hi, there".
    /// </summary>
    private static List<string> ExtractAlternatives(string rawMessage)
    {
        var alternativesRaw = ExtractBracketAwareValue(rawMessage, "alternatives=");
        if (string.IsNullOrWhiteSpace(alternativesRaw))
        {
            // A present but empty text= gives "" rather than null, so transcript= is not tried.
            // These simple values end at the first comma, so a text with commas is cut short.
            alternativesRaw = ExtractSimpleValue(rawMessage, "text=") ?? ExtractSimpleValue(rawMessage, "transcript=");
        }

        if (string.IsNullOrWhiteSpace(alternativesRaw))
        {
            return new List<string>();
        }

        var parsedJsonAlternatives = TryParseJsonArrayAlternatives(alternativesRaw);
        if (parsedJsonAlternatives.Count > 0)
        {
            return parsedJsonAlternatives;
        }

        // Non-array text, or an array that is invalid JSON or empty, becomes one cleaned
        // alternative. Example: "[]" cleans to a single empty string.
        return new List<string> { CleanAlternativeText(alternativesRaw) };
    }

    /// <summary>
    /// Each fallback applies only while the list is still empty, so "text" is ignored when
    /// "alternatives" produced anything.
    /// </summary>
    private static List<string> ExtractAlternatives(JsonElement root)
    {
        var alternatives = new List<string>();
        if (TryGetProperty(root, "alternatives", out var alternativesElement))
            AddAlternativesFromJsonElement(alternatives, alternativesElement);

        if (alternatives.Count == 0 && TryGetStringProperty(root, "text", out var text))
            alternatives.Add(text);
        if (alternatives.Count == 0 && TryGetStringProperty(root, "transcript", out var transcript))
            alternatives.Add(transcript);

        return alternatives;
    }

    /// <summary>
    /// Flattens recursively. Example: [["a"],{"text":"b"},null,3] gives "a", "b", "3". An object
    /// with neither key contributes its raw JSON.
    /// </summary>
    private static void AddAlternativesFromJsonElement(List<string> alternatives, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    AddAlternativesFromJsonElement(alternatives, item);
                break;
            case JsonValueKind.String:
                alternatives.Add(element.GetString() ?? string.Empty);
                break;
            case JsonValueKind.Object:
                if (TryGetStringProperty(element, "text", out var text))
                    alternatives.Add(text);
                else if (TryGetStringProperty(element, "transcript", out var transcript))
                    alternatives.Add(transcript);
                else
                    alternatives.Add(element.ToString());
                break;
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                break;
            default:
                alternatives.Add(element.ToString());
                break;
        }
    }

    /// <summary>
    /// Returns an empty list for anything that is not a well-formed JSON array, and the caller then
    /// falls back.
    /// </summary>
    private static List<string> TryParseJsonArrayAlternatives(string alternativesRaw)
    {
        var trimmed = alternativesRaw.Trim();
        if (!trimmed.StartsWith("[", StringComparison.Ordinal) || !trimmed.EndsWith("]", StringComparison.Ordinal))
            return new List<string>();

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var alternatives = new List<string>();
            AddAlternativesFromJsonElement(alternatives, document.RootElement);
            return alternatives;
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Names match case-insensitively and the first match wins. A non-object root never matches.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string propertyName, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns true for any present property; a non-string value such as 5 comes back as its JSON
    /// text "5". On false the output is an empty string.
    /// </summary>
    private static bool TryGetStringProperty(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        if (!TryGetProperty(root, propertyName, out var element))
            return false;

        value = element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.ToString();
        return true;
    }

    /// <summary>
    /// Example: "Result(type=PARTIAL, text=hi)" with key "type=" gives "PARTIAL". A key followed
    /// directly by a delimiter gives "".
    /// </summary>
    private static string ExtractSimpleValue(string rawMessage, string key)
    {
        var index = rawMessage.IndexOf(key, StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        index += key.Length;
        var end = rawMessage.Length;
        for (var i = index; i < rawMessage.Length; i++)
        {
            var ch = rawMessage[i];
            if (ch is ')' or ',' or '}' || char.IsControl(ch))
            {
                end = i;
                break;
            }
        }

        return rawMessage[index..end].Trim();
    }

    /// <summary>
    /// Unlike ExtractSimpleValue, a bracketed value keeps its inner commas, and a plain value runs
    /// past commas up to ')' or '}'.
    /// </summary>
    private static string ExtractBracketAwareValue(string rawMessage, string key)
    {
        var index = rawMessage.IndexOf(key, StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        index += key.Length;
        while (index < rawMessage.Length && char.IsWhiteSpace(rawMessage[index]))
        {
            index++;
        }

        if (index >= rawMessage.Length)
        {
            return string.Empty;
        }

        // Example: "[[a],[b]])" has depth 1,2,1,2,1,0, so it returns "[[a],[b]]". Unbalanced
        // brackets fall through to the plain scan below.
        if (rawMessage[index] == '[')
        {
            var depth = 0;
            for (var i = index; i < rawMessage.Length; i++)
            {
                if (rawMessage[i] == '[')
                {
                    depth++;
                }
                else if (rawMessage[i] == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return rawMessage[index..(i + 1)].Trim();
                    }
                }
            }
        }

        var end = rawMessage.Length;
        for (var i = index; i < rawMessage.Length; i++)
        {
            var ch = rawMessage[i];
            if (ch is ')' or '}' || char.IsControl(ch))
            {
                end = i;
                break;
            }
        }

        // A trailing comma is dropped, e.g. "hello," becomes "hello".
        return rawMessage[index..end].Trim().TrimEnd(',');
    }

    private static string NormalizeType(string type)
    {
        // Example: '"PARTIAL",' becomes PARTIAL.
        return type.Trim().Trim(',', ')', '}', '"', '\'').Trim();
    }

    /// <summary>
    /// Example: "['hello']" loses the outer brackets, then the quotes, leaving hello.
    /// </summary>
    private static string CleanAlternativeText(string text)
    {
        var cleaned = text.Trim();
        if (cleaned.StartsWith("[", StringComparison.Ordinal) && cleaned.EndsWith("]", StringComparison.Ordinal))
        {
            cleaned = cleaned[1..^1].Trim();
        }

        return cleaned.Trim().Trim(',', ')', '}', '"', '\'').Trim();
    }

    private static string GetFirstAlternativeForLog(SpeechRecognizeResultMessage message)
    {
        // Empty string when there are no alternatives.
        return message.Alternatives.Count > 0 ? message.Alternatives[0] : string.Empty;
    }
}
