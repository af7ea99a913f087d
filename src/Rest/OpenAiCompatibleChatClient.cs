/*
 * Sends a streaming chat completion request to a provider chosen by the subclass, which supplies
 * the base URL and the way reasoning effort is written into the body. Each instance builds its own
 * HttpClient, with an optional proxy, in the constructor and disposes it with itself.
 * StreamChatAsync builds the JSON body and posts it with the caller's key. It then reads the
 * server-sent event lines one by one, passing each text delta to the callback while also
 * collecting the whole answer.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Streams a chat completion from an OpenAI-compatible API with the user's own key
/// (POST {base}/chat/completions, server-sent events), optionally through an HTTP proxy given as
/// host:port[:username:password].
/// </summary>
internal abstract class OpenAiCompatibleChatClient : IDisposable
{
    /// <summary>
    /// This is the instance's own client instead of the shared one, since its handler carries this
    /// instance's proxy.
    /// </summary>
    private readonly HttpClient _httpClient;

    protected OpenAiCompatibleChatClient(string? proxySettings)
    {
        var handler = new SocketsHttpHandler();
        if (!string.IsNullOrWhiteSpace(proxySettings))
        {
            // Malformed settings make construction fail, with the parse error text as the
            // ArgumentException message.
            if (!TryParseProxy(proxySettings, out var proxy, out var error))
            {
                throw new ArgumentException(error);
            }

            handler.Proxy = proxy;
            handler.UseProxy = true;
        }

        // The timeout comes from the runtime config, is 180 seconds when no config is loaded, and
        // is never below 1 second; a setting of 0 gives 1 second.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Max(1, AppState.RuntimeConfig?.HttpClientTimeoutSeconds ?? 180)) };
    }

    /// <summary>
    /// Base URL ending before /chat/completions, e.g. "https://host/v1".
    /// </summary>
    protected abstract string BaseUrl { get; }

    /// <summary>
    /// Adds the provider's way of passing the reasoning effort to the request body.
    /// </summary>
    protected abstract void AddEffort(JsonObject body, string effort);

    /// <summary>
    /// Checks a proxy string with the same rules the constructor uses, without building a client.
    /// </summary>
    public static bool TryValidateProxySettings(string proxySettings, out string? error) =>
        TryParseProxy(proxySettings, out _, out error);

    /// <summary>
    /// Calls handleChunk with each piece of text as it arrives and returns the whole answer.
    /// </summary>
    public async Task<string> StreamChatAsync(
        string apiKey,
        string model,
        List<ChatHistoryMessage> messages,
        List<string> imageDataUrls,
        string? effort,
        Action<string> handleChunk,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(BuildBody(model, messages, imageDataUrls, effort).ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // ResponseHeadersRead returns once the headers arrive, so the body can be read as a stream
        // while the provider is still sending it.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The message is the provider's error.message, else a message or error field, else the
            // raw body. Only an empty body falls back to the status text, for example "API error
            // 429 (TooManyRequests)".
            throw new HttpRequestException(ReadErrorMessage(errorBody) ?? $"API error {(int)response.StatusCode} ({response.StatusCode})", null, response.StatusCode);
        }

        var answer = new StringBuilder();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Reads until the stream ends; a stream that closes without [DONE] still returns the text
        // gathered so far.
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Lines that do not start with "data:" are skipped, including blank separators, event
            // lines and lines starting with a colon.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Trim drops the optional space after the colon.
            var data = line["data:".Length..].Trim();
            if (data == "[DONE]")
            {
                break;
            }

            // Only the first choice's delta content is used; chunks with no content, such as
            // role-only or closing chunks, give null and are skipped. A data line that is not JSON
            // throws JsonException out of the method.
            var chunk = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(chunk))
            {
                answer.Append(chunk);
                // The callback runs on whatever thread resumed the read, because every await here
                // uses ConfigureAwait(false).
                handleChunk(chunk);
            }
        }

        return answer.ToString();
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Images go with the last user message as image_url parts.
    /// </summary>
    private JsonObject BuildBody(string model, List<ChatHistoryMessage> messages, List<string> imageDataUrls, string? effort)
    {
        var wireMessages = new JsonArray();
        // FindLastIndex gives -1 when no message maps to the user role, and then no images are
        // attached at all.
        var lastUserIndex = messages.FindLastIndex(message => ChatRoleHelper.ToApiRole(message.Role) == "user");
        for (var i = 0; i < messages.Count; i++)
        {
            // A plain string becomes a JSON string node through an implicit conversion. When
            // images are present, it is replaced with a parts array that holds the text first and
            // then one image_url part per data URL, in order.
            JsonNode content = messages[i].Content;
            if (i == lastUserIndex && imageDataUrls.Count > 0)
            {
                var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = messages[i].Content } };
                foreach (var url in imageDataUrls)
                {
                    parts.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = url } });
                }

                content = parts;
            }

            wireMessages.Add(new JsonObject { ["role"] = ChatRoleHelper.ToApiRole(messages[i].Role), ["content"] = content });
        }

        // Streaming is always on, because StreamChatAsync parses only the event stream.
        var body = new JsonObject { ["model"] = model, ["stream"] = true, ["messages"] = wireMessages };
        if (!string.IsNullOrWhiteSpace(effort))
        {
            AddEffort(body, effort);
        }

        return body;
    }

    /// <summary>
    /// Tries the nested error.message shape first and otherwise falls back to the backend reader.
    /// An error given as a plain string makes the indexer throw InvalidOperationException; that is
    /// caught, and the fallback then returns the string.
    /// </summary>
    private static string? ReadErrorMessage(string body)
    {
        try
        {
            return JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>() ?? BackendRequest.ReadErrorMessage(body);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return BackendRequest.ReadErrorMessage(body);
        }
    }

    private static bool TryParseProxy(string proxySettings, out WebProxy? proxy, out string? error)
    {
        proxy = null;
        error = null;
        // Only two or four colon-separated parts are accepted, so host:8080:user (three parts) or
        // a password that itself contains a colon fails this check.
        var parts = proxySettings.Trim().Split(':');
        if (parts.Length is not (2 or 4) || string.IsNullOrWhiteSpace(parts[0]))
        {
            error = "Прокси: ожидается формат host:port или host:port:username:password";
            return false;
        }

        // The port must parse as an int from 1 to 65535; for example "proxy:0" or "proxy:http"
        // fails here.
        if (!int.TryParse(parts[1], out var port) || port is < 1 or > 65535)
        {
            error = "Прокси: порт должен быть числом от 1 до 65535";
            return false;
        }

        proxy = new WebProxy(parts[0].Trim(), port);
        if (parts.Length == 4)
        {
            // Credentials are attached only in the four-part form, and the user name and password
            // are used as written, without trimming.
            proxy.Credentials = new NetworkCredential(parts[2], parts[3]);
        }

        return true;
    }
}
