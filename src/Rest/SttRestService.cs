using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Speech recognition calls made over REST rather than the STT WebSocket.
/// </summary>
internal sealed class SttRestService
{
    private sealed record RecognizeResponse(string? Text);

    /// <summary>
    /// Uploads a recorded WAV with the selected template and returns the recognized text.
    /// </summary>
    public async Task<string?> UploadManualRecognizeAsync(byte[] wavFile, ITemplateProvider templateProvider)
    {
        var template = templateProvider.GetSelectedTemplateModel();
        using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            var audio = new ByteArrayContent(wavFile);
            audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            var form = new MultipartFormDataContent
            {
                { audio, "file", "audio.wav" },
                { JsonContent.Create(template, options: BackendRequest.JsonOptions), "template" }
            };
            return HttpClientProvider.GetClient().SendAsync(BackendRequest.Create(
                HttpMethod.Post, "/stt/manual-recognize" + BackendRequest.Query(("userId", AppState.UserId)), form));
        }).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<RecognizeResponse>(BackendRequest.JsonOptions).ConfigureAwait(false);
        return result?.Text;
    }

    /// <summary>
    /// Asks the server to finish recognition now; the text arrives as a final result on the
    /// open STT WebSocket.
    /// </summary>
    public async Task RecognizeNowAsync(ITemplateProvider templateProvider)
    {
        await BackendRequest.SendAsync(
            HttpMethod.Post,
            "/stt/recognize-now" + BackendRequest.Query(("userId", AppState.UserId)),
            templateProvider.GetSelectedTemplateModel()).ConfigureAwait(false);
    }
}
