/*
 * Runs an asynchronous request in a retry loop, pausing longer after each attempt. The two public
 * overloads share one private loop and differ only in whether an HttpResponseMessage with a 5xx
 * status counts as a failure. Each connection failure also asks ServerUriManager to switch to
 * another host, so later attempts can reach a different origin when the action reads the current
 * host anew.
 */
using System.Net;
using System.Net.Http;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Runs a request again when the server could not be reached (connection error or timeout) and,
/// for raw responses, when it answered 5xx. Other errors and caller cancellation end at once.
/// </summary>
internal static class HttpRetryHelper
{
    public static Task<HttpResponseMessage> RunWithRetryAsync(
        Func<Task<HttpResponseMessage>> action,
        int maxAttempts = 3,
        CancellationToken cancellationToken = default)
        => RunWithRetryAsync(action, maxAttempts, cancellationToken, retryResponse: true);

    /// <summary>
    /// Generic callers get no retries based on status, because the result is not treated as a
    /// response; only thrown connection errors and timeouts are retried.
    /// </summary>
    public static Task<T> RunWithRetryAsync<T>(
        Func<Task<T>> action,
        int maxAttempts = 3,
        CancellationToken cancellationToken = default)
        => RunWithRetryAsync(action, maxAttempts, cancellationToken, retryResponse: false);

    private static async Task<T> RunWithRetryAsync<T>(
        Func<Task<T>> action,
        int maxAttempts,
        CancellationToken cancellationToken,
        bool retryResponse)
    {
        // A maxAttempts of zero or below still runs the action once.
        var attempts = Math.Max(1, maxAttempts);
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read before the call, so that the alternate-host switch is told which origin this
            // attempt used.
            var host = ServerUriManager.RestServerUri;
            try
            {
                var result = await action().ConfigureAwait(false);
                // On the last attempt a 5xx response is returned instead of retried, so the caller
                // sees the status. Earlier 5xx responses are disposed here, because the caller
                // never receives them.
                if (retryResponse && attempt < attempts && result is HttpResponseMessage { StatusCode: >= HttpStatusCode.InternalServerError } response)
                {
                    LogHelper.Log($"[HttpRetry] Attempt {attempt}/{attempts} got {(int)response.StatusCode}; retrying.");
                    response.Dispose();
                }
                else
                {
                    return result;
                }
            }
            catch (Exception ex) when (attempt < attempts
                                       && !cancellationToken.IsCancellationRequested
                                       && ServerUriManager.IsConnectionOrTimeout(ex))
            {
                // The exception filter lets an error pass unwrapped when it happens on the last
                // attempt, after cancellation, or when it is not a connection or timeout failure.
                LogHelper.Log($"[HttpRetry] Attempt {attempt}/{attempts} failed: {ex.Message}");
                ServerUriManager.TryUseAlternateHost(host, "HTTP retry", ex);
            }

            // The pause grows linearly: 300 ms after attempt 1 and 600 ms after attempt 2, so the
            // default three attempts wait 900 ms in total. Cancelling during the pause throws from
            // Task.Delay.
            await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), cancellationToken).ConfigureAwait(false);
        }
    }
}
