/*
 * Produces chat answers either from the answering REST server or, when a custom API key is on and
 * the execution mode is not ViaServer, straight from an OpenAI or OpenRouter client held in static
 * fields shared by all instances. On the server path the JSON payload is read for its question and
 * request id, sent as JSON or as multipart with screenshots to an endpoint picked from those
 * inputs, and the body is decoded as UTF-8 while it arrives. Each decoded piece goes to the
 * caller's callback with the full text so far. RequestAnswerStreamAsync wraps that callback in a
 * channel so callers can iterate the pieces. A second endpoint translates recognized text and
 * returns the server's answerText.
 */
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Класс сервиса для работы с REST-сервером с использованием HttpClient
/// </summary>
internal sealed class AnswerRequestRestService : IAnswerService, IDisposable
{
    /// <summary>
    /// Owned by the instance: Dispose disposes it, so a client passed to the internal constructor
    /// must not be shared elsewhere.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ITemplateProvider _templateProvider;
    /// <summary>
    /// Static, so every instance uses the same direct clients; InitializeCustomApiClients replaces
    /// them and records a construction failure in _customApiInitializationError.
    /// </summary>
    private static DirectOpenAiClient? _customApiOpenAiClient;
    private static DirectOpenRouterClient? _customApiOpenRouterClient;
    private static string? _customApiInitializationError;

    /// <summary>
    /// The timeout comes from the runtime config when the service is created, so later config
    /// changes don't affect this instance.
    /// </summary>
    public AnswerRequestRestService(ITemplateProvider templateProvider)
        : this(templateProvider,
            HttpClientProvider.CreateClient(TimeSpan.FromSeconds(AppState.RuntimeConfig.HttpClientTimeoutSeconds)))
    {
    }

    internal AnswerRequestRestService(ITemplateProvider templateProvider, HttpClient httpClient)
    {
        _httpClient = httpClient;
        _templateProvider = templateProvider;
    }

    public async Task StreamAnswerAsync(AvaloniaChatMessageHandler chatMessageHandler, string jsonPayload,
        bool screenShot, bool reviewCode, Action<string, string> onPartialUpdate, CancellationToken cancellationToken = default)
    {
        // In ViaServer mode the request goes to the answering server as usual; the custom key rides
        // in the payload's customApiConfig.
        if (AppState.RuntimeConfig.UseCustomApiKey && AppState.RuntimeConfig.CustomApiExecutionMode != CustomApiExecutionMode.ViaServer)
        {
            // Review-code requests count as shot requests here, so they use the shot model and
            // carry the screenshots.
            await StreamAnswerWithDirectClient(jsonPayload, screenShot || reviewCode, onPartialUpdate, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A payload that can't be parsed gives two empty strings rather than throwing, so the
        // request is still sent and the log shows an empty requestId.
        var (question, requestId) = ExtractRequestData(jsonPayload);
        var isScreenshotImageQuestion = string.Equals(question, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal);
        var hasImageBatch = AppState.LastScreenShotBytesBatch is { Count: > 0 };
        // Multipart is needed only for a screenshot request that carries an image: the marker
        // question or a stored batch. A screenshot request with neither goes as plain JSON to the
        // clipboard-text endpoint.
        var needsMultipart = screenShot && (isScreenshotImageQuestion || hasImageBatch);
        var imageBytesBatch = needsMultipart
            ? AppState.LastScreenShotBytesBatch?.Where(x => x is { Length: > 0 }).ToList() ?? new List<byte[]>()
            : new List<byte[]>();

        // Falls back to the single last screenshot when the batch is missing or every entry is
        // empty. With the marker question and no image at all, the form holds only the requestDto
        // part.
        if (needsMultipart && imageBytesBatch.Count == 0 && AppState.LastScreenShotBytes is { Length: > 0 })
        {
            imageBytesBatch.Add(AppState.LastScreenShotBytes);
        }

        try
        {
            // The lambda builds new content and a new request on each attempt, because an
            // HttpRequestMessage can be sent only once.
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                HttpContent requestContent;
                if (needsMultipart)
                {
                    var form = new MultipartFormDataContent();
                    form.Add(new StringContent(jsonPayload, Encoding.UTF8, "application/json"), "requestDto");
                    for (var i = 0; i < imageBytesBatch.Count; i++)
                    {
                        var pngContent = new ByteArrayContent(imageBytesBatch[i]);
                        pngContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        // Every image is a "screenshots" part, numbered from 1: two images give
                        // screenshot_1.png and screenshot_2.png.
                        form.Add(pngContent, "screenshots", $"screenshot_{i + 1}.png");
                    }

                    requestContent = form;
                }
                else
                {
                    requestContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                }

                var requestUri = BuildRequestUri(question, screenShot, hasImageBatch);
                LogHelper.Log($"Sending answer request. requestId={requestId}, uri={requestUri}");

                var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Content = requestContent
                };

                // The token is read again on each attempt.
                var token = UserInfoStore.LoadUserInfo()?.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body can be read
                // piece by piece below instead of being buffered whole.
                return _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }).ConfigureAwait(false);

            // A non-success status throws HttpRequestException, which is logged and rethrown by
            // the first catch.
            response.EnsureSuccessStatusCode();

            await ProcessAsyncResponse(onPartialUpdate, response, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"HTTP error while streaming answer: {ex.Message}");
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LogHelper.Log("[AnswerRequestRestService.StreamAnswerAsync Cancellation] Answer stream request was cancelled by user or a newer request.");
            throw;
        }
        catch (OperationCanceledException ex)
        {
            var cancelMessageSource = cancellationToken.IsCancellationRequested
                ? "Запрос отменен пользователем или новым запросом"
                : "Операция была отменена";
            var errorText = $"[AnswerRequestRestService.StreamAnswerAsync Cancellation] {cancelMessageSource}. Message: {ex.Message}{Environment.NewLine}{ex}";
            ClientErrorReporter.SendClientErrorAsync(AppState.UserId, errorText);
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Unexpected error while streaming answer: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Joins the payload builder to StreamAnswerAsync: the pieces it reports are handed to the
    /// caller in order, and a failure of the request ends the enumeration with that exception.
    /// </summary>
    public async IAsyncEnumerable<string> RequestAnswerStreamAsync(
        List<ChatHistoryMessage> chatHistory,
        string question,
        bool manualRequest,
        bool retryQuestion,
        bool screenShot,
        bool advisorRequest,
        bool? useKnowledge,
        bool automaticRequest,
        bool reviewCode = false,
        bool fromInputLine = false,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var jsonPayload = AnswerRequestPayloadBuilder.BuildPayload(
            _templateProvider,
            question,
            manualRequest,
            retryQuestion,
            chatHistory,
            reviewCode,
            screenShot,
            useKnowledge: useKnowledge,
            fromInputLine: fromInputLine,
            advisorRequest: advisorRequest);
        // The channel is unbounded, so TryWrite in the callback always accepts the piece and never
        // blocks the UI-thread callback.
        var chunks = Channel.CreateUnbounded<string>();
        // The task is started with CancellationToken.None so that it always runs and always
        // completes the channel. Cancellation reaches the request through the token passed to
        // StreamAnswerAsync.
        var streaming = Task.Run(async () =>
        {
            try
            {
                // The handler argument is never read by StreamAnswerAsync, so null is passed.
                await StreamAnswerAsync(null!, jsonPayload, screenShot, reviewCode,
                    (_, chunk) => chunks.Writer.TryWrite(chunk), cancellationToken).ConfigureAwait(false);
                chunks.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // Completing with the exception makes ReadAllAsync throw it to the consumer once
                // the pieces already written have been read.
                chunks.Writer.TryComplete(ex);
            }
        }, CancellationToken.None);

        await foreach (var chunk in chunks.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
        {
            yield return chunk;
        }

        // The channel is complete by now; this waits for the background task to finish.
        await streaming.ConfigureAwait(false);
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Picks the endpoint. Not a screenshot: getAnswerStream2, or the adapter's /answer/stream in
    /// developer LLM mode. A screenshot with the marker question or a batch: the image endpoint or
    /// /answer/shot/stream. Any other screenshot: the clipboard-text endpoint, which has no adapter
    /// variant.
    /// </summary>
    private static string BuildRequestUri(string question, bool screenShot, bool hasImageBatch = false)
    {
        var baseUri = Const.REST_SERVER_URI;
        var requestUri = IsDeveloperModeLlm()
            ? AppState.RuntimeConfig.DeveloperModeLlmAdapterUrl + "/answer/stream"
            : $"{baseUri}/getAnswerStream2";
        if (screenShot)
        {
            if (string.Equals(question, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal) || hasImageBatch)
            {
                requestUri = IsDeveloperModeLlm()
                    ? AppState.RuntimeConfig.DeveloperModeLlmAdapterUrl + "/answer/shot/stream"
                    : $"{baseUri}/getAnswerStreamByScreenShotWithImage";
            }
            else
            {
                requestUri = $"{baseUri}/getAnswerStreamByClipboardText";
            }
        }

        return requestUri;
    }

    /// <summary>
    /// Matches property names without regard to case. A null body or missing fields give empty
    /// strings.
    /// </summary>
    private static (string question, string requestId) ExtractRequestData(string jsonPayload)
    {
        try
        {
            var body = JsonSerializer.Deserialize<AnswerRequestModel>(jsonPayload, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return (body?.Text ?? string.Empty, body?.RequestId ?? string.Empty);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Error extracting question from payload: {ex.Message}");
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The decoder keeps an incomplete UTF-8 sequence between reads. If a two-byte letter is split
    /// across two 1024-byte reads, the first call leaves it out and the next call emits it whole.
    /// </summary>
    private static async Task ProcessAsyncResponse(Action<string, string> onPartialUpdate, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var accumulatedAnswer = new StringBuilder();
        var buffer = new byte[1024];
        // Sized for the largest char count 1024 bytes can decode to, so GetChars never runs out of
        // room.
        var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();

        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked after every read, so a cancel stops delivery before the next piece reaches
            // the callback.
            cancellationToken.ThrowIfCancellationRequested();
            var charsRead = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0, false);
            if (charsRead > 0)
            {
                await ApplyChunkAsync(onPartialUpdate, accumulatedAnswer, new string(charBuffer, 0, charsRead), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // The flush call emits any bytes still held at the end of the body. Trailing bytes that
        // are not a complete character become replacement characters.
        var finalCharsRead = decoder.GetChars(Array.Empty<byte>(), 0, 0, charBuffer, 0, true);
        if (finalCharsRead > 0)
        {
            await ApplyChunkAsync(onPartialUpdate, accumulatedAnswer,
                new string(charBuffer, 0, finalCharsRead), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The callback gets the full text so far and the new piece. Waiting for the UI thread before
    /// the next read keeps pieces in order and keeps reading in step with the UI.
    /// </summary>
    private static async Task ApplyChunkAsync(Action<string, string> onPartialUpdate, StringBuilder accumulatedAnswer, string chunk, CancellationToken cancellationToken)
    {
        accumulatedAnswer.Append(chunk);
        // Copied to a string before the UI call, so later appends can't change what the callback
        // sees.
        var accumulated = accumulatedAnswer.ToString();
        await UiSafe.DoAndWaitAsync(() => onPartialUpdate(accumulated, chunk), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True in either LLM developer mode. The URI builder then uses the adapter URL for plain and
    /// image requests.
    /// </summary>
    private static bool IsDeveloperModeLlm()
    {
        var mode = AppState.RuntimeConfig.DeveloperMode;
        return mode is DeveloperMode.LLM or DeveloperMode.LLM_STT;
    }

    /// <summary>
    /// Builds the messages and images from the payload and calls the selected provider's client,
    /// passing each piece to the callback with the text so far. An unparsable payload, a blank
    /// model or a failed client setup throw before any request is made.
    /// </summary>
    private async Task StreamAnswerWithDirectClient(
        string jsonPayload,
        bool isShotRequest,
        Action<string, string> onPartialUpdate,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Deserialize<AnswerRequestModel>(jsonPayload, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Не удалось распарсить payload");

        var runtime = AppState.RuntimeConfig;
        var model = isShotRequest ? runtime.EffectiveCustomShotAiModelName : runtime.CustomAiModelName;
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new InvalidOperationException(
                isShotRequest
                    ? "Не указана модель custom API для шотов."
                    : "Не указана модель custom API для ответов.");
        }

        // An effort of "none", in any case, sends no effort. Example: "None" gives null and "high"
        // is passed through as is.
        var effort = string.Equals(runtime.CustomAiModelEffort, "none", StringComparison.OrdinalIgnoreCase)
            ? null
            : runtime.CustomAiModelEffort;

        var messages = BuildDirectMessages(payload);
        var imageDataUrls = isShotRequest ? BuildDirectImageDataUrls() : [];
        var accumulatedText = string.Empty;

        // The clients are rebuilt on every direct request, so the current provider and proxy
        // settings apply. A failure stored by that rebuild is thrown just below.
        InitializeCustomApiClients();

        if (!string.IsNullOrWhiteSpace(_customApiInitializationError))
        {
            throw new InvalidOperationException(_customApiInitializationError);
        }

        // Runs in the provider's call; text builds up in a local string, and the callback is
        // handed over through UiSafe.Do instead of the awaited DoAndWaitAsync of the server path.
        void HandleChunk(string chunk)
        {
            accumulatedText += chunk;
            UiSafe.Do<object?>(() => { onPartialUpdate(accumulatedText, chunk); return null; });
        }

        // Any provider other than OpenAI uses the OpenRouter client, the same split
        // InitializeCustomApiClients uses when it creates only the selected client.
        if (runtime.CustomApiProvider == CustomApiProvider.OpenAI)
        {
            if (_customApiOpenAiClient is null)
            {
                throw new InvalidOperationException("Клиент OpenAI для custom API не инициализирован.");
            }

            await _customApiOpenAiClient.StreamChatAsync(
                runtime.CustomApiKey,
                model,
                messages,
                imageDataUrls,
                effort,
                HandleChunk,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            if (_customApiOpenRouterClient is null)
            {
                throw new InvalidOperationException("Клиент OpenRouter для custom API не инициализирован.");
            }

            await _customApiOpenRouterClient.StreamChatAsync(
                runtime.CustomApiKey,
                model,
                messages,
                imageDataUrls,
                effort,
                HandleChunk,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Order: at most one system message, then the payload's history, then the question as an
    /// INTERVIEWER message. The shot or review description beats the general template and is picked
    /// by the payload's ReviewCode flag, not by whether this is a shot request. An empty question
    /// adds no message.
    /// </summary>
    internal static List<ChatHistoryMessage> BuildDirectMessages(AnswerRequestModel payload)
    {
        var messages = new List<ChatHistoryMessage>();
        var questionInstruction = BuildDirectShotTemplateInstruction(payload) ;

        if (string.IsNullOrWhiteSpace(questionInstruction))
        {
            questionInstruction = BuildDirectTemplateInstruction(payload.TemplateData);
        }

        if (!string.IsNullOrWhiteSpace(questionInstruction))
        {
            messages.Add(new ChatHistoryMessage
            {
                Role = ChatRole.SYSTEM,
                Content = questionInstruction
            });
        }

        if (payload.ChatHistory != null)
        {
            messages.AddRange(payload.ChatHistory);
        }
        if (!string.IsNullOrEmpty(payload.Text))
        {
            messages.Add(new ChatHistoryMessage
            {
                Role = ChatRole.INTERVIEWER,
                Content = payload.Text
            });
        }

        return messages;
    }

    /// <summary>
    /// Uses the same filtering and single-screenshot fallback as the multipart path. Each image
    /// becomes a PNG base64 data URL.
    /// </summary>
    private static List<string> BuildDirectImageDataUrls()
    {
        var images = AppState.LastScreenShotBytesBatch?.Where(bytes => bytes is { Length: > 0 }).ToList() ?? [];
        if (images.Count == 0 && AppState.LastScreenShotBytes is { Length: > 0 })
        {
            images.Add(AppState.LastScreenShotBytes);
        }

        return images
            .Select(bytes => "data:image/png;base64," + Convert.ToBase64String(bytes))
            .ToList();
    }

    /// <summary>
    /// A blank description gives an empty string, so the caller falls back to the general template.
    /// </summary>
    private static string BuildDirectShotTemplateInstruction(AnswerRequestModel payload)
    {
        var description = payload.ReviewCode
            ? payload.ReviewCodeTemplateData?.Description
            : payload.ShotTemplateData?.Description;
        return string.IsNullOrWhiteSpace(description) ? string.Empty : description.Trim();
    }

    /// <summary>
    /// Builds an instruction from a fixed preamble, the trimmed description and one line per set
    /// setting. Every answer type other than LONG is written as SHORT. A template with no
    /// description and no languages still yields the preamble and the answer-type line.
    /// </summary>
    private static string BuildDirectTemplateInstruction(TemplateModelDto? templateData)
    {
        if (templateData == null) return string.Empty;

        var lines = new List<string>()
        {
            "Use the following assistant template and settings for the whole conversation.",
            "Treat the template description as primary instructions. Do not mention the template unless the user asks about it."
        };

        if (!string.IsNullOrWhiteSpace(templateData.TemplateDescription))
        {
            lines.Add(string.Empty);
            lines.Add("Template description:");
            lines.Add(templateData.TemplateDescription.Trim());
        }

        lines.Add(string.Empty);
        lines.Add("Template settings:");
        lines.Add(templateData.TemplateAnswerType == TemplateAnswerType.LONG
            ? "- Answer type: LONG. Provide a complete answer with the necessary context."
            : "- Answer type: SHORT. Keep the answer concise and direct.");

        AddTemplateSetting(lines, "Source language", templateData.SourceLanguage);
        AddTemplateSetting(lines, "Answer translation language", templateData.TranslationLanguage);
        AddTemplateSetting(lines, "Recognized phrases translation language", templateData.RecognizedPhrasesTranslationLanguage);

        if (templateData.TranslateAnswerToSourceLanguage)
        {
            lines.Add("- Translate the final answer to the source language.");
        }

        if (templateData.AudioLanguages is { Count: > 0 })
        {
            lines.Add("- Audio languages: " + string.Join(", ", templateData.AudioLanguages));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Blank values add no line. ("Source language", " English ") adds "- Source language:
    /// English".
    /// </summary>
    private static void AddTemplateSetting(List<string> lines, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        lines.Add($"- {label}: {value.Trim()}");
    }

    /// <summary>
    /// Disposes the old clients and clears the stored error first, then creates only the client for
    /// the selected provider. The proxy is used only in ViaProxy mode. With the custom key off no
    /// client is created. On failure the message is kept for the next direct request instead of
    /// being thrown.
    /// </summary>
    public static void InitializeCustomApiClients()
    {
        DisposeCustomApiClients();
        _customApiInitializationError = null;
        var runtime = AppState.RuntimeConfig;
        if (!runtime.UseCustomApiKey)
        {
            return;
        }

        var proxySettings = runtime.CustomApiExecutionMode == CustomApiExecutionMode.ViaProxy
            ? runtime.CustomProxySettings
            : null;

        try
        {
            if (runtime.CustomApiProvider == CustomApiProvider.OpenAI)
            {
                _customApiOpenAiClient = new DirectOpenAiClient(proxySettings);
            }
            else
            {
                _customApiOpenRouterClient = new DirectOpenRouterClient(proxySettings);
            }
        }
        catch (Exception ex)
        {
            DisposeCustomApiClients();
            _customApiInitializationError = ex.Message;
            LogHelper.Log($"Custom API clients initialization failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fields are nulled after disposal, so repeated calls do nothing more and the direct path sees
    /// a missing client.
    /// </summary>
    public static void DisposeCustomApiClients()
    {
        _customApiOpenAiClient?.Dispose();
        _customApiOpenAiClient = null;
        _customApiOpenRouterClient?.Dispose();
        _customApiOpenRouterClient = null;
    }

    /// <summary>
    /// Posts the text, template and history to the translation endpoint with the same retry and
    /// bearer token handling. Returns the server's answerText, which is null when the field is
    /// absent.
    /// </summary>
    public async Task<string?> TranslateRecognizedTextAsync(string text, TemplateModel template, IReadOnlyList<string> history)
    {
        var payload = BuildRecognizedTextTranslationPayload(AppState.UserId, text, template, history);
        using var response = await HttpRetryHelper.RunWithRetryAsync(async () =>
        {
            // A new request per attempt, disposed when the attempt ends.
            using var request = new HttpRequestMessage(HttpMethod.Post, Const.REST_SERVER_URI + "/translateRecognizedText")
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            var token = UserInfoStore.LoadUserInfo()?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            // No cancellation token or completion option is given, so the whole response is
            // buffered before it is parsed.
            return await _httpClient.SendAsync(request).ConfigureAwait(false);
        }).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var translated = await JsonSerializer.DeserializeAsync<RecognizedTextTranslationResponse>(content, JsonOptions).ConfigureAwait(false);
        return translated?.Text;
    }

    /// <summary>
    /// The anonymous object gives the top-level names userId, text, template and history. Language
    /// codes or names become display names, and blank languages become null.
    /// </summary>
    internal static string BuildRecognizedTextTranslationPayload(string userId, string text, TemplateModel template, IReadOnlyList<string> history)
    {
        return JsonSerializer.Serialize(new
        {
            userId,
            text,
            template = new TemplateModelDto
            {
                TemplateDescription = template.Description,
                TemplateAnswerType = template.AnswerType,
                SourceLanguage = TranslationLanguageName(template.SourceLanguage),
                TranslationLanguage = TranslationLanguageName(template.TranslationLanguage),
                RecognizedPhrasesTranslationLanguage = TranslationLanguageName(template.RecognizedPhrasesTranslationLanguage),
                TranslateAnswerToSourceLanguage = template.TranslateAnswerToSourceLanguage,
                AudioLanguages = template.AudioLanguages.Select(Services.WhisperLanguageCodes.CodeOrNameToDisplayName).ToList()
            },
            history
        }, JsonOptions);
    }

    private static string? TranslationLanguageName(string? language)
        => string.IsNullOrWhiteSpace(language) ? null : Services.WhisperLanguageCodes.CodeOrNameToDisplayName(language);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Only the answerText field of the response is read.
    /// </summary>
    private sealed record RecognizedTextTranslationResponse(
        [property: JsonPropertyName("answerText")] string Text);
}
