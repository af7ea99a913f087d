using System.Net.Http;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Hands out HttpClients: one shared long-lived client, or new ones with their own timeout.
/// </summary>
internal static class HttpClientProvider
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);
    private static readonly Lazy<HttpClient> SharedClient = new(() => CreateClient());

    public static HttpClient GetClient() => SharedClient.Value;

    public static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var handler = new SocketsHttpHandler
        {
            // Connections are recycled so a changed DNS entry or host is picked up.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        return new HttpClient(handler) { Timeout = timeout ?? DefaultTimeout };
    }

    /// <summary>
    /// Records which endpoint failed on the exception, without query string, for logs.
    /// </summary>
    public static void AttachRequestEndpoint(Exception exception, Uri? requestUri)
    {
        if (requestUri != null)
        {
            exception.Data["RequestEndpoint"] = requestUri.GetLeftPart(UriPartial.Path);
        }
    }
}
