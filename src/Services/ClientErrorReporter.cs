/*
 * Sends client error reports as JSON (user ID, message, app version, OS source) to the REST
 * server's client-error endpoint. The log variant adds the recent log tail to the message and then
 * calls the plain sender. Both methods swallow any exception, so a failed report does not reach
 * the caller.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services
{
    internal static class ClientErrorReporter
    {
        private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();

        public static async Task SendClientErrorAsync(string userId, string message)
        {
            try
            {
                var payload = new
                {
                    userId = userId,
                    message = message,
                    appVersion = Const.VERSION,
                    source = ClientEnvironmentService.GetClientOperatingSystem()
                };
                // Logs only a shortened user ID and the message length, never the message text
                // itself.
                LogHelper.Log($"[ClientErrorReporter] Sending client error. userId={LogSanitizer.ShortId(userId)}, source={payload.source}, messageLength={message.Length}");
                // The post runs through the retry helper with maxAttempts 3, and the response is
                // only disposed.
                using var resp = await HttpRetryHelper.RunWithRetryAsync(
                    () => HttpClient.PostAsJsonAsync(Const.REST_SERVER_URI + "/api/client-error", payload),
                    maxAttempts: 3).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public static async Task SendClientErrorWithLogAsync(string userId, string message, int logLinesCount = 60)
        {
            try
            {
                var logs = LogTailHelper.TryGetLastLogLines(logLinesCount);
                // The whole report is dropped when the recent log contains the Russian phrase for
                // "cancelled by user", compared case-insensitively.
                if (!string.IsNullOrEmpty(logs) && logs.Contains("отменен пользователем", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                var fullMessage = message;
                if (!string.IsNullOrEmpty(logs))
                {
                    // The header shows the requested count, for example "=== Last 60 log lines
                    // ===", not the number of lines actually returned.
                    fullMessage += $"{Environment.NewLine}=== Last {logLinesCount} log lines ==={Environment.NewLine}{logs}";
                }
                await SendClientErrorAsync(userId, fullMessage).ConfigureAwait(false);
            }
            catch
            {

            }
        }
    }
}
