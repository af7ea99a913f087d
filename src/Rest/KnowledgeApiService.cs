/*
 * Wraps the knowledge-base endpoints for one user id. Each call catches every exception, logs it
 * and returns a result object instead of throwing. Reads go through BackendRequest.SendAsync,
 * which throws on a non-2xx status. Upload and delete send through HttpRetryHelper directly, so
 * they can keep the status code and the server's error text. Success is set here once a reply
 * arrives, whatever the body held.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Filled from the status reply body; GetStatusAsync overwrites Success with true after a non-empty
/// reply.
/// </summary>
internal sealed class KnowledgeStatusResponse
{
    /// <summary>
    /// False when the request failed; Status is then null.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// IN_PROGRESS, FINISHED, ERROR or NOT_FOUND.
    /// </summary>
    public string? Status { get; set; }

    public long? DataSizeBytes { get; set; }
}

internal sealed class KnowledgeFileInfo
{
    public long Id { get; set; }

    public string Filename { get; set; } = string.Empty;

    public long DataSizeBytes { get; set; }
}

internal sealed class KnowledgeFilesResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// Starts as an empty list, so a reply without files gives no entries; GetFilesAsync also
    /// replaces an explicit null.
    /// </summary>
    public List<KnowledgeFileInfo> Files { get; set; } = new();

    public long TotalSizeBytes { get; set; }

    /// <summary>
    /// The user's storage quota in bytes; 0 when unknown.
    /// </summary>
    public long MaxSizeBytes { get; set; }
}

internal sealed class KnowledgeUploadResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Set only when the server answered with a non-success status; it is null on success and after
    /// an exception.
    /// </summary>
    public HttpStatusCode? StatusCode { get; set; }

    /// <summary>
    /// The request did not complete (no reply, file unreadable); Error holds the exception text.
    /// </summary>
    public bool IsException { get; set; }
}

/// <summary>
/// Same shape as the upload result, but the status is held as an int and Error is never null.
/// </summary>
internal sealed class KnowledgeDeleteResponse
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int? StatusCode { get; set; }

    public bool IsException { get; set; }
}

/// <summary>
/// The user's knowledge base files on the backend (/api/knowledge/...).
/// </summary>
internal sealed class KnowledgeApiService
{
    /// <summary>
    /// Bound to the remaining reply; a missing field stays null.
    /// </summary>
    private sealed record RemainingResponse(int? Remaining);

    public async Task<int?> GetRemainingRequestsAsync(string userId)
    {
        try
        {
            var response = await BackendRequest.SendAsync<RemainingResponse>(
                HttpMethod.Get, "/api/knowledge/remaining" + BackendRequest.Query(("userId", userId))).ConfigureAwait(false);
            // An empty body gives a null response and so returns null, the same value a failure
            // returns.
            return response?.Remaining;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Knowledge] Remaining requests failed: " + ex.Message, ex);
            return null;
        }
    }

    public async Task<KnowledgeStatusResponse> GetStatusAsync(string userId)
    {
        try
        {
            var response = await BackendRequest.SendAsync<KnowledgeStatusResponse>(
                HttpMethod.Get, "/api/knowledge/status" + BackendRequest.Query(("userId", userId))).ConfigureAwait(false);
            // An empty body is reported as a failure, not as a success with no status.
            if (response is null)
            {
                return new KnowledgeStatusResponse();
            }

            response.Success = true;
            return response;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Knowledge] Status request failed: " + ex.Message, ex);
            return new KnowledgeStatusResponse();
        }
    }

    public async Task<KnowledgeFilesResponse> GetFilesAsync(string userId)
    {
        try
        {
            var response = await BackendRequest.SendAsync<KnowledgeFilesResponse>(
                HttpMethod.Get, "/api/knowledge/files" + BackendRequest.Query(("userId", userId))).ConfigureAwait(false);
            if (response is null)
            {
                return new KnowledgeFilesResponse();
            }

            response.Success = true;
            response.Files ??= new();
            return response;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Knowledge] Files request failed: " + ex.Message, ex);
            return new KnowledgeFilesResponse();
        }
    }

    public async Task<KnowledgeUploadResponse> UploadAsync(string userId, string filePath)
    {
        try
        {
            // The whole file is read into memory once, before any attempt, so retries resend the
            // same bytes without reading the disk again. A missing or locked file ends in the
            // catch with IsException set.
            var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // A fresh form and request are built for each attempt, because an
                // HttpRequestMessage can be sent only once.
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var form = new MultipartFormDataContent { { file, "file", Path.GetFileName(filePath) } };
                return HttpClientProvider.GetClient().SendAsync(BackendRequest.Create(
                    HttpMethod.Post, "/api/knowledge/upload" + BackendRequest.Query(("userId", userId)), form));
            }).ConfigureAwait(false);
            // Non-2xx answers are not thrown; a 5xx that remains after the last retry also ends up
            // here.
            if (response.IsSuccessStatusCode)
            {
                return new KnowledgeUploadResponse { Success = true };
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // ReadErrorMessage returns the body's message or error field, else the trimmed body,
            // or null when the body is empty.
            return new KnowledgeUploadResponse { StatusCode = response.StatusCode, Error = BackendRequest.ReadErrorMessage(body) };
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Knowledge] Upload failed: " + ex.Message, ex);
            return new KnowledgeUploadResponse { IsException = true, Error = ex.Message };
        }
    }

    public async Task<KnowledgeDeleteResponse?> DeleteFileAsync(string userId, long fileId)
    {
        try
        {
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
                HttpClientProvider.GetClient().SendAsync(BackendRequest.Create(
                    HttpMethod.Delete, $"/api/knowledge/files/{fileId}" + BackendRequest.Query(("userId", userId))))).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return new KnowledgeDeleteResponse { Success = true };
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Error falls back to empty text when the body is empty, unlike the upload result,
            // whose Error can be null.
            return new KnowledgeDeleteResponse
            {
                StatusCode = (int)response.StatusCode,
                Error = BackendRequest.ReadErrorMessage(body) ?? string.Empty
            };
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Knowledge] Delete failed: " + ex.Message, ex);
            return new KnowledgeDeleteResponse { IsException = true, Error = ex.Message };
        }
    }
}
