/*
 * Wraps the account template REST endpoints and a CV summary endpoint. Each public method builds a
 * path and, where needed, a content factory, then goes through SendJsonAsync, or straight to
 * SendAsync for delete; SendJsonAsync deserializes the body with the shared camelCase options.
 * SendAsync loads the stored user token once per call and throws SessionExpiredException if it is
 * missing or invalid. It then hands the request to HttpRetryHelper with one attempt per known
 * host, or a single attempt when the caller turns retry off. Failed status codes become
 * SessionExpiredException for 401 and 403, and otherwise an HttpRequestException carrying the
 * status code and the server's own message when the body has one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Utils;
using Melvalin.Avalonia.Rest;
using ChatWindow.Localization;
using System.Globalization;

namespace Melvalin.Avalonia.Rest
{
    internal sealed class AssistantTemplateApiService : IAssistantTemplateApiService
    {
        private const string TemplatesPath = "/api/account/templates";
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; the CV reader allocates one byte more than this so it
        /// can tell an oversize file from one that fits exactly.
        /// </summary>
        internal const int MaxCvSizeBytes = 5 * 1024 * 1024;
        /// <summary>
        /// Created once for all instances with a five-second timeout argument; the parameterless
        /// constructor uses it for template calls, while CV uploads go through
        /// HttpClientProvider.GetClient().
        /// </summary>
        private static readonly HttpClient SharedClient = HttpClientProvider.CreateClient(TimeSpan.FromSeconds(5));
        /// <summary>
        /// Reads JSON property names case-insensitively and writes request bodies in camelCase;
        /// used both for JsonContent and for deserializing responses.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        private readonly HttpClient _httpClient;
        private readonly HttpClient _cvClient;
        /// <summary>
        /// Invoked at the start of every request rather than once in the constructor, so a token
        /// stored after construction is picked up.
        /// </summary>
        private readonly Func<UserInfo?> _loadUserInfo;

        public AssistantTemplateApiService()
            : this(SharedClient, UserInfoStore.LoadUserInfo, HttpClientProvider.GetClient())
        {
        }

        /// <summary>
        /// Lets callers supply their own clients and user loader; when cvClient is null the CV
        /// upload shares httpClient.
        /// </summary>
        internal AssistantTemplateApiService(
            HttpClient httpClient,
            Func<UserInfo?> loadUserInfo,
            HttpClient? cvClient = null)
        {
            _httpClient = httpClient;
            _cvClient = cvClient ?? httpClient;
            _loadUserInfo = loadUserInfo;
        }

        public async Task<IReadOnlyList<TemplateModel>> GetTemplatesAsync()
        {
            // SendJsonAsync throws on a null result, so the null-forgiving return below cannot
            // hand back null.
            var templates = await SendJsonAsync<List<TemplateModel>>(HttpMethod.Get, TemplatesPath)
                .ConfigureAwait(false);
            return templates!;
        }

        public async Task<IReadOnlyList<TemplateModel>> ImportLegacyTemplatesAsync(IReadOnlyList<TemplateModel> templates)
        {
            // Import keeps the default retry setting, so the retry helper may be given up to one
            // attempt per known host for the same list.
            var imported = await SendJsonAsync<List<TemplateModel>>(
                    HttpMethod.Post,
                    "/api/account/templates/import",
                    () => JsonContent.Create(templates, options: JsonOptions))
                .ConfigureAwait(false);
            return imported!;
        }

        public Task<TemplateModel> CreateTemplateAsync(TemplateModel template)
        {
            // retry: false hands the retry helper a single attempt for this POST.
            return SendJsonAsync<TemplateModel>(
                HttpMethod.Post,
                TemplatesPath,
                () => JsonContent.Create(template, options: JsonOptions),
                retry: false)!;
        }

        public Task<TemplateModel> UpdateTemplateAsync(TemplateModel template)
        {
            // Checked before any request is built, so a template without a server id fails locally
            // with no network call.
            if (!template.Id.HasValue)
            {
                throw new InvalidOperationException("Серверный промпт не содержит идентификатор.");
            }

            return SendJsonAsync<TemplateModel>(
                HttpMethod.Put,
                GetTemplatePath(template.Id.Value),
                () => JsonContent.Create(template, options: JsonOptions))!;
        }

        public async Task DeleteTemplateAsync(long id)
        {
            // The response body is read but ignored; only a non-success status raises an
            // exception.
            await SendAsync(HttpMethod.Delete, GetTemplatePath(id)).ConfigureAwait(false);
        }

        public async Task<string> GenerateDescriptionFromCvAsync(string fileName, Stream file, string language, CancellationToken cancellationToken)
        {
            // Чтобы не читать весь файл в память — используем фиксированный буфер и проверяем размер
            // не более MaxCvSizeBytes + 1 байт, что гарантирует отлов превышения лимита.
            var buffer = new byte[MaxCvSizeBytes + 1];
            // With minimumBytes equal to the buffer length and throwOnEndOfStream false, this
            // reads until the buffer is full or the stream ends; a 1 MB file gives bytesRead
            // 1,048,576, while any file over the limit fills all 5,242,881 bytes.
            var bytesRead = await file.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken: cancellationToken).ConfigureAwait(false);
            var size = bytesRead;
            // Only a completely filled buffer can exceed the limit, so a file of exactly 5,242,880
            // bytes passes and one byte more is rejected before any network call.
            if (size > MaxCvSizeBytes)
            {
                throw new InvalidDataException(TranslationManager.GetUiTranslation("templates_cv_file_too_large"));
            }

            var summary = await SendJsonAsync<CvSummary>(
                    HttpMethod.Post,
                    "/cv/summary",
                    () =>
                    {
                        // Built inside the factory so each call yields new content: a language
                        // text field plus a file part that holds only the first size bytes of the
                        // buffer.
                        var content = new MultipartFormDataContent
                        {
                            { new StringContent(language), "language" }
                        };
                        var fileContent = new ByteArrayContent(buffer, 0, size);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(fileContent, "file", fileName);
                        return content;
                    },
                    retry: false,
                    client: _cvClient,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A null AnswerText, including one absent from the JSON, becomes an empty string
            // rather than an error.
            return summary!.AnswerText ?? string.Empty;
        }

        private static string GetTemplatePath(long id)
        {
            // Invariant formatting keeps the id as plain digits; for example 42 becomes
            // /api/account/templates/42.
            return $"{TemplatesPath}/{id.ToString(CultureInfo.InvariantCulture)}";
        }

        private async Task<TResponse?> SendJsonAsync<TResponse>(
            HttpMethod method,
            string path,
            Func<HttpContent>? createContent = null,
            bool retry = true,
            HttpClient? client = null,
            CancellationToken cancellationToken = default)
        {
            var json = await SendAsync(method, path, createContent, retry, client, cancellationToken).ConfigureAwait(false);
            // A JSON null body deserializes to null and is turned into an exception below, so
            // callers can treat the result as non-null.
            var result = JsonSerializer.Deserialize<TResponse>(json, JsonOptions);
            if (result is null)
            {
                throw new HttpRequestException("Сервер промптов вернул пустой ответ.");
            }

            return result;
        }

        private async Task<string> SendAsync(
            HttpMethod method,
            string path,
            Func<HttpContent>? createContent = null,
            bool retry = true,
            HttpClient? client = null,
            CancellationToken cancellationToken = default)
        {
            // The token is read and validated once, before any attempt, and every attempt reuses
            // it.
            var userInfo = _loadUserInfo();
            if (userInfo is null || !JwtTokenHelper.IsTokenValid(userInfo.Token))
            {
                throw new SessionExpiredException();
            }

            // Everything inside the lambda runs per attempt, so each attempt builds a new request
            // with the same method, path and token.
            return await HttpRetryHelper.RunWithRetryAsync(async () =>
            {
                // The paths used here start with a slash, so combining them with
                // Const.REST_SERVER_URI keeps only its scheme, host and port and drops any base
                // path.
                using var request = new HttpRequestMessage(method, new Uri(new Uri(Const.REST_SERVER_URI), path));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userInfo.Token);
                // Content comes from a factory because disposing the request also disposes its
                // content, which then could not be sent again on a later attempt.
                request.Content = createContent?.Invoke();

                using var response = await (client ?? _httpClient).SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The body is read even on failure so its error message can go into the exception.
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var exception = CreateRequestException(response.StatusCode, body);
                    // The request URI is attached before throwing so the failing endpoint travels
                    // with the exception.
                    HttpClientProvider.AttachRequestEndpoint(exception, request.RequestUri);
                    throw exception;
                }

                return body;
            }, maxAttempts: retry ? ServerUriManager.HostsCount : 1, cancellationToken).ConfigureAwait(false);
        }

        private static Exception CreateRequestException(HttpStatusCode statusCode, string body)
        {
            // 401 and 403 are reported as an expired session whatever the body says.
            if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new SessionExpiredException();
            }

            var message = TryReadErrorMessage(body);
            // A 500 with no readable message becomes "Сервер промптов вернул ошибку 500
            // (InternalServerError)."; in both cases the status code is kept on the exception.
            return new HttpRequestException(
                string.IsNullOrWhiteSpace(message)
                    ? $"Сервер промптов вернул ошибку {(int)statusCode} ({statusCode})."
                    : message,
                null,
                statusCode);
        }

        private static string TryReadErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return string.Empty;
                }

                // Names are tried in this order and matched case-sensitively, and the first one
                // holding a string wins, so {"message":5,"detail":"x"} yields x.
                foreach (var property in new[] { "message", "detail", "error" })
                {
                    if (document.RootElement.TryGetProperty(property, out var value) &&
                        value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString() ?? string.Empty;
                    }
                }
            }
            catch (JsonException)
            {
            }

            // Reached for invalid JSON, a non-object root or no string match; the empty result
            // makes the caller fall back to the status-code text.
            return string.Empty;
        }

        /// <summary>
        /// Receives the CV summary response; only AnswerText is read from it.
        /// </summary>
        private sealed record CvSummary(string AnswerText);
    }
}
