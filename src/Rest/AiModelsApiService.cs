/*
 * Fetches the answer AI model list from the REST server for one user and language. The GET goes
 * through HttpRetryHelper, and any failure falls back to an empty list.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Melvalin.Avalonia.Rest;

internal sealed class AiModelsApiService
{
    private readonly HttpClient _httpClient = HttpClientProvider.CreateClient();

    public async Task<List<AiModelDto>> GetAnswerModelsAsync(string userId, string language)
    {
        // Both query values are escaped, so spaces or ampersands in a user id or language cannot
        // break the query string.
        string url = $"/ai-models/v4?userId={Uri.EscapeDataString(userId)}&language={Uri.EscapeDataString(language)}";
        return await GetModelsAsync(url).ConfigureAwait(false);
    }

    private async Task<List<AiModelDto>> GetModelsAsync(string relativeUrl)
    {
        try
        {
            var response = await HttpRetryHelper.RunWithRetryAsync(
                () => _httpClient.GetAsync(Const.REST_SERVER_URI + relativeUrl)).ConfigureAwait(false);
            // Property names match case-insensitively, and a JSON null body becomes an empty list.
            return await response.Content.ReadFromJsonAsync<List<AiModelDto>>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false)
                ?? new List<AiModelDto>();
        }
        catch
        {
            // Any exception thrown while requesting or parsing yields an empty list instead of
            // reaching the caller.
            return new List<AiModelDto>();
        }
    }
}
