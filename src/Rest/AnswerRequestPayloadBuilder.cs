/*
 * Builds the JSON body of an answer request from the caller's flags, the selected template and the
 * runtime configuration in AppState. When the template protocol is in use, the template content is
 * sent inline, and at most one of shot, review-code or general template data is attached.
 * Screenshots from AppState can be added as PNG data URIs. BuildTemplateData turns the template
 * into a DTO with display-name languages and, for server-side models, a description trimmed to the
 * model's size limit.
 */
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Rest;

internal static class AnswerRequestPayloadBuilder
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = null,
        // WhenWritingNull keeps explicit false and still drops genuinely unset nullable values.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string BuildPayload(
        ITemplateProvider templateProvider,
        string question,
        bool manualRequest,
        bool retryQuestion,
        List<ChatHistoryMessage> chatHistory,
        bool reviewCode,
        bool screenShot,
        bool includeImageBase64 = false,
        bool? useKnowledge = null,
        bool fromInputLine = false,
        bool advisorRequest = false,
        string? requestId = null)
    {
        // A missing selection becomes an empty TemplateModel so later reads need no null checks.
        // The original null is kept for the sync check below.
        TemplateModel? selectedTemplate = templateProvider.GetSelectedTemplateModel();
        TemplateModel templateModel = selectedTemplate ?? new TemplateModel();
        RuntimeConfiguration config = AppState.RuntimeConfig;
        bool customApiApplies = config.UseCustomApiKey;
        bool targetedScreenshotRequest = screenShot || reviewCode;
        // The custom model applies only when the user's own key is in use and execution mode is
        // not ViaServer.
        bool screenshotCustomModelApplies = customApiApplies && config.CustomApiExecutionMode != CustomApiExecutionMode.ViaServer;

        // Under the template protocol the request carries template text inline. Otherwise the
        // server has only TemplateId to resolve the template.
        bool useTemplateProtocol = screenshotCustomModelApplies || (config.DeveloperMode is DeveloperMode.LLM or DeveloperMode.LLM_STT);
        // Outside the template protocol, a selected template with a null Id cannot be resolved, so
        // building fails with InvalidOperationException. With no selection at all, TemplateId is
        // simply null.
        if (!useTemplateProtocol && selectedTemplate != null && selectedTemplate.Id == null)
            throw new InvalidOperationException("Выбранный промпт не синхронизирован с сервером.");
        // Screenshot and code-review requests use the effective custom shot model name, and every
        // other request uses the custom text model name.
        string customModel = targetedScreenshotRequest ? config.EffectiveCustomShotAiModelName : config.CustomAiModelName;

        // A blank ShotPrompt yields null, so a screenshot request falls through to general
        // TemplateData below.
        ShotTemplateModel? shotTemplate = string.IsNullOrWhiteSpace(templateModel.ShotPrompt)
            ? null
            : new ShotTemplateModel
            {
                Name = templateModel.Name,
                Description = templateModel.ShotPrompt
            };

        ReviewCodeTemplateModel? reviewCodeTemplate = string.IsNullOrWhiteSpace(templateModel.ReviewCodePrompt)
            ? null
            : new ReviewCodeTemplateModel
            {
                Name = templateModel.Name,
                Description = templateModel.ReviewCodePrompt
            };

        // A fresh GUID is used when no requestId is given. With the user's key, both efforts come
        // from CustomAiModelEffort. SendToTelegram is true only if sending is enabled and the mode
        // is ALWAYS, or WHEN_HIDDEN while the window is fully hidden. An explicit useKnowledge
        // wins; otherwise knowledge is on when enabled and either the button is hidden or STT is
        // MULTI_LANG in MANUAL mode.
        var cmd = new AnswerRequestModel
        {
            RequestId = requestId ?? Guid.NewGuid().ToString(),
            UserId = AppState.UserId,
            Domain = ClientDomainSettings.CurrentDomain,
            ChatHistory = chatHistory,
            TemplateId = templateModel.Id,
            ShotRequest = targetedScreenshotRequest,
            Text = question,
            AnswerMode = "ASSISTANT",
            ManualRequest = manualRequest,
            RetryQuestion = retryQuestion,
            ReviewCode = reviewCode,
            AiModel = config.AiModel,
            AiModelEffort = customApiApplies ? config.CustomAiModelEffort : config.AiModelEffort,
            ShotAiModel = config.EffectiveShotAiModel,
            ShotAiModelEffort = customApiApplies ? config.CustomAiModelEffort : config.EffectiveShotAiModelEffort,
            SendToTelegram = config.SendAnswersToTelegram
                && (config.SendAnswersToTelegramMode is SendAnswersToTelegramMode.ALWAYS
                    || config.SendAnswersToTelegramMode == SendAnswersToTelegramMode.WHEN_HIDDEN && AppState.WindowFullyHidden),
            ShowAiReasoning = config.ShowAiReasoning,
            UseKnowledge = useKnowledge ?? (config.KnowledgeEnabled
                && (!config.ShowKnowledgeButton
                    || config.SttModel is SttModel.MULTI_LANG && config.MultiLangModelMode is MultilLangModelMode.MANUAL)),
            CustomApiConfig = customApiApplies
                ? new CustomApiConfig
                {
                    Provider = config.CustomApiProvider.ToString(),
                    ApiKey = config.CustomApiKey,
                    AiModelName = customModel,
                    ShotAiModelName = config.EffectiveCustomShotAiModelName,
                    AiModelEffort = config.CustomAiModelEffort
                }
                : null,
            ChatType = config.ChatType,
            FromInputLine = fromInputLine,
            VmDetected = AppState.VmDetected,
            AdvisorRequest = advisorRequest,
            Language = TranslationManager.GetCurrentLanguageTag()
        };

        // A plain screenshot gets the shot template, and a screenshot with review gets the review
        // template. With reviewCode but no screenShot neither is set here, although ShotRequest is
        // still true.
        if (useTemplateProtocol && screenShot && !reviewCode)
        {
            cmd.ShotTemplateData = shotTemplate;
        }
        else if (useTemplateProtocol && screenShot && reviewCode)
        {
            cmd.ReviewCodeTemplateData = reviewCodeTemplate;
        }

        // General template data is the fallback when no specific template was attached, either
        // because the prompt was blank or because the request is not a screenshot.
        if (useTemplateProtocol && cmd.ShotTemplateData == null && cmd.ReviewCodeTemplateData == null)
            cmd.TemplateData = BuildTemplateData(templateModel, config, customApiApplies);

        // Empty captures in the batch are skipped. A null or empty batch leaves ImagesBase64
        // unset, so it is omitted from the JSON.
        if (includeImageBase64)
        {
            var screenshotsBatch = AppState.LastScreenShotBytesBatch;
            if (screenshotsBatch is { Count: > 0 })
            {
                cmd.ImagesBase64 = screenshotsBatch
                    .Where(static x => x is { Length: > 0 })
                    .Select(static x => $"data:image/png;base64,{Convert.ToBase64String(x)}")
                    .ToList();
            }
        }

        // The single ImageBase64 field is filled only when the question is exactly the
        // [SCREENSHOT_IMAGE] marker, compared ordinally and case-sensitively.
        if (includeImageBase64
            && screenShot
            && string.Equals(question, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal))
        {
            var screenShotBytes = AppState.LastScreenShotBytes;
            if (screenShotBytes is { Length: > 0 })
            {
                cmd.ImageBase64 = $"data:image/png;base64,{Convert.ToBase64String(AppState.LastScreenShotBytes)}";
            }
        }

        return JsonSerializer.Serialize(cmd, JsonOptions);
    }

    /// <summary>
    /// Trims inline text-prompt data to the selected AI model limit.
    /// This keeps the request under the model restriction when the user changes models.
    /// </summary>
    private static TemplateModelDto BuildTemplateData(TemplateModel templateModel, RuntimeConfiguration config, bool customApiApplies)
    {
        // Each code or name becomes its display name. An empty source list still sends an empty
        // list rather than null.
        List<string> audioLanguages = new();

        if (templateModel.AudioLanguages.Count > 0)
        {
            foreach (var language in templateModel.AudioLanguages)
            {
                audioLanguages.Add(WhisperLanguageCodes.CodeOrNameToDisplayName(language));
            }
        }

        // A null description becomes empty so the length check and slicing below are safe.
        string description = templateModel.Description ?? string.Empty;

        // Requests made with the user's own API key are not trimmed.
        if (!customApiApplies)
        {
            // Trimming counts characters. For example, a 5000-character description with a limit
            // of 4000 keeps its first 4000 characters.
            int maxSizeForModel = AiModelHelper.GetMaxTemplateSize(config.AiModel);
            if (description.Length > maxSizeForModel)
                description = description[..maxSizeForModel];
        }

        // A blank source language falls back to the current UI language tag.
        string sourceLanguageDisplayName = string.IsNullOrWhiteSpace(templateModel.SourceLanguage)
            ? WhisperLanguageCodes.CodeOrNameToDisplayName(TranslationManager.GetCurrentLanguageTag())
            : WhisperLanguageCodes.CodeOrNameToDisplayName(templateModel.SourceLanguage);

        // Blank translation languages become null, and the serializer options then leave them out.
        return new TemplateModelDto
        {
            TemplateDescription = description,
            TemplateAnswerType = templateModel.AnswerType,
            SourceLanguage = sourceLanguageDisplayName,
            TranslationLanguage = string.IsNullOrWhiteSpace(templateModel.TranslationLanguage) ? null : WhisperLanguageCodes.CodeOrNameToDisplayName(templateModel.TranslationLanguage),
            RecognizedPhrasesTranslationLanguage = string.IsNullOrWhiteSpace(templateModel.RecognizedPhrasesTranslationLanguage)
                ? null
                : WhisperLanguageCodes.CodeOrNameToDisplayName(templateModel.RecognizedPhrasesTranslationLanguage),
            TranslateAnswerToSourceLanguage = templateModel.TranslateAnswerToSourceLanguage,
            AudioLanguages = audioLanguages
        };
    }
}
