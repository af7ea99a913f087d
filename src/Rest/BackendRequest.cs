using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Shared plumbing of the small backend clients: URL on the current origin, Bearer token when one
/// is stored, retries on connection failures, Web JSON both ways.
/// </summary>
internal static class BackendRequest
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpRequestMessage Create(HttpMethod method, string pathAndQuery, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, ServerUriManager.RestServerUri + pathAndQuery) { Content = content };
        var token = UserInfoStore.LoadUserInfo()?.Token;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// Sends the request (rebuilt on each attempt), throws on a non-2xx status and reads the JSON
    /// body as T (default when the body is empty).
    /// </summary>
    public static async Task<T?> SendAsync<T>(
        HttpMethod method,
        string pathAndQuery,
        object? body = null,
        HttpClient? client = null,
        CancellationToken cancellationToken = default)
    {
        var text = await SendForTextAsync(method, pathAndQuery, body, client, cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }

    /// <summary>
    /// Like SendAsync&lt;T&gt;, for calls whose reply body is not read.
    /// </summary>
    public static Task SendAsync(HttpMethod method, string pathAndQuery, object? body = null) =>
        SendForTextAsync(method, pathAndQuery, body, null, CancellationToken.None);

    private static async Task<string> SendForTextAsync(
        HttpMethod method, string pathAndQuery, object? body, HttpClient? client, CancellationToken cancellationToken)
    {
        using var response = await HttpRetryHelper.RunWithRetryAsync(
            () => (client ?? HttpClientProvider.GetClient()).SendAsync(
                Create(method, pathAndQuery, body is null ? null : JsonContent.Create(body, options: JsonOptions)),
                cancellationToken),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public static string Query(params (string Name, string? Value)[] parameters) =>
        "?" + string.Join("&", parameters.Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));

    /// <summary>
    /// The top-level "message" (or "error") string of an error body, else the raw text.
    /// </summary>
    public static string? ReadErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "message", "error" })
                {
                    if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return body.Trim();
    }
}
