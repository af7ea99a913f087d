/*
 * Data shapes for the client's chat state and its JSON traffic with the server. ChatRoleHelper
 * converts ChatRole values into three string forms: history display labels, lowercase wire names,
 * and the collapsed system/user/assistant roles. ChatMessage holds a message in local chat state.
 * ChatHistoryMessage is the serialized form placed in AnswerRequestModel.ChatHistory, and its
 * "role" property is translated through ChatRoleHelper in both directions. AnswerRequestModel
 * bundles the question text, template data, model choices, flags and images, with defaults filled
 * in when it is constructed; the remaining types are request envelopes and response shapes for
 * templates, updates, subscriptions and session statistics.
 */
using Melvalin.Avalonia.Services;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models {

    /// <summary>
    /// Static conversions for ChatRole, with no state. Unknown or unlisted values never throw; each
    /// switch falls back to the interviewer form, or to assistant in ToApiRole.
    /// </summary>
    internal static class ChatRoleHelper {

        /// <summary>
        /// True only for INTERVIEWER and CANDIDATE; SYSTEM, ASSISTANT and TRANSLATE are false. It
        /// is an extension method, but ToApiRole calls it as a plain static method.
        /// </summary>
        public static bool IsUserSide(this ChatRole role) {
            return role is ChatRole.INTERVIEWER or ChatRole.CANDIDATE;
        }

        /// <summary>
        /// SYSTEM is handled before the switch. The switch's default arm returns the interviewer
        /// label, so INTERVIEWER and any value not listed share that label.
        /// </summary>
        public static string GetHistoryRoleName(ChatRole role) {
            if (role == ChatRole.SYSTEM) {
                return "System";
            }

            return role switch {
                ChatRole.ASSISTANT => "ИИ",
                ChatRole.TRANSLATE => "Перевод",
                ChatRole.CANDIDATE => "Кандидат",
                _ => "Интервьюер",
            };
        }

        /// <summary>
        /// Wire names are the lowercase enum names, and unknown values become "interviewer". Each
        /// listed role round-trips through FromWireRole, for example CANDIDATE to "candidate" to
        /// CANDIDATE.
        /// </summary>
        public static string ToWireRole(ChatRole role) {
            return role switch {
                ChatRole.SYSTEM => "system",
                ChatRole.ASSISTANT => "assistant",
                ChatRole.INTERVIEWER => "interviewer",
                ChatRole.CANDIDATE => "candidate",
                ChatRole.TRANSLATE => "translate",
                _ => "interviewer",
            };
        }

        /// <summary>
        /// Collapses the roles into three strings. SYSTEM gives "system"; INTERVIEWER, CANDIDATE
        /// and TRANSLATE give "user"; ASSISTANT and any other value give "assistant", because they
        /// are neither user-side nor TRANSLATE.
        /// </summary>
        public static string ToApiRole(ChatRole role) {
            if (role == ChatRole.SYSTEM) {
                return "system";
            }

            return IsUserSide(role) || role == ChatRole.TRANSLATE ? "user" : "assistant";
        }

        /// <summary>
        /// Null is treated as empty, and the text is trimmed and lower-cased, so " Candidate " maps
        /// to CANDIDATE. Empty, "interviewer" and any unmatched text all map to INTERVIEWER.
        /// </summary>
        public static ChatRole FromWireRole(string? role) {
            return (role ?? string.Empty).Trim().ToLowerInvariant() switch {
                "system" => ChatRole.SYSTEM,
                "assistant" => ChatRole.ASSISTANT,
                "candidate" => ChatRole.CANDIDATE,
                "translate" => ChatRole.TRANSLATE,
                _ => ChatRole.INTERVIEWER,
            };
        }
    }

    /// <summary>
    /// One speech-recognition result. Every identifying field is nullable. Alternatives starts as
    /// an empty list rather than null.
    /// </summary>
    internal sealed class SpeechRecognizeResultMessage {
        public AudioSourceType? Source { get; set; }

        public Guid? RecognitionStreamId { get; set; }

        public string? SegmentId { get; set; }

        public string Type { get; set; } = string.Empty;

        public List<string> Alternatives { get; set; } = new();

        public string? Translation { get; set; }
    }

    /// <summary>
    /// A message held in local chat state. Role and Text stay mutable after construction, but
    /// CreatedAt is fixed.
    /// </summary>
    internal sealed class ChatMessage {

        public ChatMessage(string text, ChatRole role) {
            Text = text;
            Role = role;
            // Captured once, in local time rather than UTC, because the property has no setter.
            CreatedAt = DateTime.Now;
        }

        public ChatRole Role { get; set; }

        public string Text { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsContextCutoffMarker { get; set; }

        public bool IsQueuedForHistory { get; set; }

        /// <summary>Локальный путь к файлу-скрину. Задан, если сообщение — ссылка на скрин.</summary>
        public string? LocalScreenshotPath { get; init; }

        /// <summary>True для сообщений, которые ссылаются на локальный файл-скрин.</summary>
        public bool IsScreenshotReference => LocalScreenshotPath != null;

        public DateTime CreatedAt { get; }
    }

    /// <summary>
    /// Role is excluded from JSON, and WireRole carries it under "role" instead. Reading that key
    /// sets Role through FromWireRole, so an unrecognized role arrives as INTERVIEWER.
    /// </summary>
    internal sealed class ChatHistoryMessage {

        [JsonIgnore]
        public ChatRole Role { get; set; }

        [JsonPropertyName("role")]
        public string WireRole {
            get => ChatRoleHelper.ToWireRole(Role);
            set => Role = ChatRoleHelper.FromWireRole(value);
        }

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no JSON name attributes, so serialization uses the property names as declared. Strings
    /// default to empty and AudioLanguages defaults to an empty list, so none of them start null.
    /// </summary>
    internal sealed class TemplateModel {
        public long? Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string ShotPrompt { get; set; } = string.Empty;

        public string ReviewCodePrompt { get; set; } = string.Empty;

        public string SourceLanguage { get; set; } = string.Empty;

        public string TranslationLanguage { get; set; } = string.Empty;

        public string RecognizedPhrasesTranslationLanguage { get; set; } = string.Empty;

        public List<string> AudioLanguages { get; set; } = new();

        public bool SynchronousTranslationEnabled { get; set; }

        public bool TranslateAnswerToSourceLanguage { get; set; }

        public RecognizedTranslationMode RecognizedTranslationMode { get; set; }

        public TemplateAnswerType AnswerType { get; set; }

        public TemplateQuestionAnswerMode QuestionAnswerMode { get; set; }
    }

    /// <summary>
    /// Sent as AnswerRequestModel.TemplateData. Its language strings are nullable, unlike the
    /// matching strings in TemplateModel, while AudioLanguages still defaults to an empty list.
    /// </summary>
    internal sealed class TemplateModelDto {

        [JsonPropertyName("templateDescription")]
        public string? TemplateDescription { get; set; }

        [JsonPropertyName("templateAnswerType")]
        public TemplateAnswerType TemplateAnswerType { get; set; }

        [JsonPropertyName("sourceLanguage")]
        public string? SourceLanguage { get; set; }

        [JsonPropertyName("translationLanguage")]
        public string? TranslationLanguage { get; set; }

        [JsonPropertyName("recognizedPhrasesTranslationLanguage")]
        public string? RecognizedPhrasesTranslationLanguage { get; set; }

        [JsonPropertyName("translateAnswerToSourceLanguage")]
        public bool TranslateAnswerToSourceLanguage { get; set; }

        [JsonPropertyName("audioLanguages")]
        public List<string> AudioLanguages { get; set; } = new();
    }

    /// <summary>
    /// Has the same name/description shape as ReviewCodeTemplateModel. It is kept as a separate
    /// type so each request field has its own type.
    /// </summary>
    internal sealed class ShotTemplateModel {

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }

    internal sealed class ReviewCodeTemplateModel {

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Payload for an answer request. Every property initializer runs per instance at construction,
    /// so the defaults apply unless a caller overwrites them.
    /// </summary>
    internal sealed class AnswerRequestModel {

        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = string.Empty;

        [JsonPropertyName("userId")]
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// Read from ClientDomainSettings.CurrentDomain when the instance is created. A later
        /// change to that setting does not alter requests that already exist.
        /// </summary>
        [JsonPropertyName("domain")]
        public Domain Domain { get; set; } = ClientDomainSettings.CurrentDomain;

        [JsonPropertyName("templateId")]
        public long? TemplateId { get; set; }

        [JsonPropertyName("chatHistory")]
        public List<ChatHistoryMessage> ChatHistory { get; set; } = new();

        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// The mode and model fields are free strings, not enums, so a misspelled value is not
        /// caught before sending. Both effort fields default to an empty string.
        /// </summary>
        [JsonPropertyName("answerMode")]
        public string AnswerMode { get; set; } = "ASSISTANT";

        [JsonPropertyName("aiModel")]
        public string AiModel { get; set; } = "GPT_4_1";

        [JsonPropertyName("aiModelEffort")]
        public string AiModelEffort { get; set; } = "";

        [JsonPropertyName("shotAiModel")]
        public string ShotAiModel { get; set; } = "GPT_4_1";

        [JsonPropertyName("shotAiModelEffort")]
        public string ShotAiModelEffort { get; set; } = "";

        /// <summary>
        /// Nullable, so it can be set to null and serialized that way, even though it starts as the
        /// WPF member.
        /// </summary>
        [JsonPropertyName("chatType")]
        public ChatType? ChatType { get; set; } = Models.ChatType.WPF;

        [JsonPropertyName("language")]
        public string Language { get; set; } = "ru";

        [JsonPropertyName("shotRequest")]
        public bool ShotRequest { get; set; }

        /// <summary>
        /// The null! initializer leaves this null until a caller assigns it, and an unassigned
        /// value serializes as null.
        /// </summary>
        [JsonPropertyName("templateData")]
        public TemplateModelDto TemplateData { get; set; } = null!;

        [JsonPropertyName("manualRequest")]
        public bool ManualRequest { get; set; }

        [JsonPropertyName("retryQuestion")]
        public bool RetryQuestion { get; set; }

        [JsonPropertyName("sendToTelegram")]
        public bool SendToTelegram { get; set; }

        [JsonPropertyName("reviewCode")]
        public bool ReviewCode { get; set; }

        [JsonPropertyName("showAiReasoning")]
        public bool ShowAiReasoning { get; set; }

        [JsonPropertyName("useKnowledge")]
        public bool UseKnowledge { get; set; }

        [JsonPropertyName("fromInputLine")]
        public bool FromInputLine { get; set; }

        [JsonPropertyName("vmDetected")]
        public bool VmDetected { get; set; }

        [JsonPropertyName("advisorRequest")]
        public bool AdvisorRequest { get; set; }

        [JsonPropertyName("customApiConfig")]
        public CustomApiConfig? CustomApiConfig { get; set; }

        [JsonPropertyName("shotTemplateData")]
        public ShotTemplateModel? ShotTemplateData { get; set; }

        [JsonPropertyName("reviewCodeTemplateData")]
        public ReviewCodeTemplateModel? ReviewCodeTemplateData { get; set; }

        /// <summary>
        /// A single image and a list of images travel as separate nullable fields, and either one,
        /// both or neither may be set.
        /// </summary>
        [JsonPropertyName("imageBase64")]
        public string? ImageBase64 { get; set; }

        [JsonPropertyName("imagesBase64")]
        public List<string>? ImagesBase64 { get; set; }
    }

    /// <summary>
    /// Settings for a caller-supplied provider. Provider has a non-empty default and ApiKey starts
    /// empty. The three model fields are nullable, so they are omitted from the object unless set.
    /// </summary>
    internal sealed class CustomApiConfig {

        [JsonPropertyName("provider")]
        public string Provider { get; set; } = "OpenAI";

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = string.Empty;

        [JsonPropertyName("aiModelName")]
        public string? AiModelName { get; set; }

        [JsonPropertyName("shotAiModelName")]
        public string? ShotAiModelName { get; set; }

        [JsonPropertyName("aiModelEffort")]
        public string? AiModelEffort { get; set; }
    }

    /// <summary>
    /// Payload is a string, so any structured content has to be text already. RequestType is the
    /// only field naming what it holds.
    /// </summary>
    internal sealed class RequestDto {

        [JsonPropertyName("requestType")]
        public RequestType RequestType { get; set; }

        [JsonPropertyName("payload")]
        public string Payload { get; set; } = null!;
    }

    /// <summary>
    /// Has no JSON name attribute, so the key follows the property name and the serializer's naming
    /// policy.
    /// </summary>
    internal sealed class TaskManagerPluginConfigDto {
        public string? DownloadUrl { get; set; }
    }

    /// <summary>
    /// Declared public, unlike the other types here. AvailableVersions starts as an empty list.
    /// </summary>
    public sealed class UpdateResponseDto {

        public bool NewVersionAvailable { get; set; }

        public List<ClientVersionDto> AvailableVersions { get; set; } = new();
    }

    /// <summary>
    /// EndDate is a plain DateTime, so its kind depends on how it is deserialized.
    /// </summary>
    internal sealed class UserSubscriptionResponse {
        public SubscriptionType SubscriptionType { get; set; }

        public DateTime EndDate { get; set; }

        public bool AutoRenewalEnabled { get; set; }
    }

    /// <summary>
    /// These records use init-only, non-nullable reference properties with no initializers. A key
    /// missing from the JSON leaves the property null despite its annotation.
    /// </summary>
    internal sealed record SessionHistoryStatisticsResponse {

        [JsonPropertyName("statistics")]
        public SessionHistoryStatistics Statistics { get; init; }
    }

    internal sealed record SessionHistoryStatistics {

        [JsonPropertyName("summary")]
        public SessionHistoryStatisticsSummary Summary { get; init; }

        [JsonPropertyName("evaluation")]
        public SessionHistoryStatisticsEvaluation Evaluation { get; init; }

        [JsonPropertyName("patterns")]
        public SessionHistoryStatisticsPatterns Patterns { get; init; }

        [JsonPropertyName("improvements")]
        public IReadOnlyList<SessionHistoryStatisticsImprovement> Improvements { get; init; }
    }

    /// <summary>
    /// The statistics records use snake_case JSON names, unlike the camelCase used by the request
    /// models above.
    /// </summary>
    internal sealed record SessionHistoryStatisticsSummary {

        [JsonPropertyName("topics_overview")]
        public string TopicsOverview { get; init; }

        [JsonPropertyName("key_topics")]
        public IReadOnlyList<string> KeyTopics { get; init; }

        [JsonPropertyName("candidate_level")]
        public SessionHistoryStatisticsScore CandidateLevel { get; init; }
    }

    /// <summary>
    /// Its three scores share the SessionHistoryStatisticsScore type that the summary also uses for
    /// CandidateLevel.
    /// </summary>
    internal sealed record SessionHistoryStatisticsEvaluation {

        [JsonPropertyName("communication")]
        public SessionHistoryStatisticsScore Communication { get; init; }

        [JsonPropertyName("technical_skills")]
        public SessionHistoryStatisticsScore TechnicalSkills { get; init; }

        [JsonPropertyName("problem_solving")]
        public SessionHistoryStatisticsScore ProblemSolving { get; init; }
    }
}
