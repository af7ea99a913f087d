/*
 * Posts the given input text, with the current user id and UI language tag, to the statistics
 * endpoint through this service's own HttpClient, and unwraps the statistics from the reply.
 */
using System.Net.Http;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Asks the backend to evaluate one day of session history; the reply is the statistics model.
/// </summary>
internal sealed class SessionHistoryStatisticsApiService : IDisposable
{
    private readonly HttpClient _httpClient = HttpClientProvider.CreateClient(TimeSpan.FromMinutes(3));

    public async Task<SessionHistoryStatistics> GenerateAsync(string input, CancellationToken cancellationToken)
    {
        var response = await BackendRequest.SendAsync<SessionHistoryStatisticsResponse>(
            HttpMethod.Post,
            "/api/session-history/statistics",
            new { userId = AppState.UserId, language = TranslationManager.GetCurrentLanguageTag(), input },
            _httpClient,
            cancellationToken).ConfigureAwait(false);
        // A null reply, or one without statistics, throws InvalidOperationException instead of
        // returning null, so callers always get a model or an exception.
        return response?.Statistics ?? throw new InvalidOperationException("Empty statistics response");
    }

    public void Dispose() => _httpClient.Dispose();
}
