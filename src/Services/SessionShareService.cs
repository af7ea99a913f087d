/*
 * Zips local session files, uploads them under a new id, and builds or opens the web URL for
 * viewing them. SendAndOpenAsync calls SendAndBuildUrlAsync, which makes a 32-hex-digit id, passes
 * it to SendAsync for zipping and the upload POST, and then builds the view URL with BuildViewUrl.
 * The server URI actually used for the upload is passed into that view URL. FindSessionFiles
 * gathers the candidate files, either from the history store or from a given directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services
{
    internal sealed class SessionShareService
    {
        private readonly HttpClient _httpClient;

        public SessionShareService(HttpClient? httpClient = null)
        {
            // When no client is passed in, one comes from the shared provider.
            _httpClient = httpClient ?? Rest.HttpClientProvider.CreateClient();
        }

        public async Task SendAndOpenAsync(IEnumerable<string> filePaths, CancellationToken ct = default)
        {
            var url = await SendAndBuildUrlAsync(filePaths, ct).ConfigureAwait(false);
            OpenUrl(url);
        }

        public async Task<string> SendAndBuildUrlAsync(IEnumerable<string> filePaths, CancellationToken ct = default)
        {
            var uuid = Guid.NewGuid().ToString("N");
            var serverUri = await SendAsync(uuid, filePaths, ct).ConfigureAwait(false);
            return BuildViewUrl(uuid, serverUri);
        }

        public async Task<string> SendAsync(string uuid, IEnumerable<string> filePaths, CancellationToken ct = default)
        {
            var zipBytes = await CreateZipAsync(filePaths, ct).ConfigureAwait(false);

            var uploadedServerUri = string.Empty;
            // The retry helper calls this lambda for each attempt, and every attempt builds new
            // content from the same zip bytes.
            using var response = await Rest.HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // The server URI is read again on each attempt, so the returned value is the one
                // used by the last attempt.
                uploadedServerUri = ExternalPageContext.CurrentServerUri;
                var uploadUrl = $"{uploadedServerUri}/ephemeral/upload/{uuid}?lang={ExternalPageContext.EncodeLanguageTag()}";
                var content = new ByteArrayContent(zipBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                return _httpClient.PostAsync(uploadUrl, content, ct);
            }).ConfigureAwait(false);
            // A non-success final response throws here instead of returning a server URI.
            response.EnsureSuccessStatusCode();
            return uploadedServerUri;
        }

        public static IEnumerable<string> FindSessionFiles(string? directory = null)
        {
            // Without a directory: the sessions the program saves and the older text files it still reads.
            if (directory is null)
            {
                return LocalSessionHistoryStore.FindFiles();
            }

            var sessionDirectory = directory;
            // A directory that does not exist yields an empty list rather than an error.
            if (!Directory.Exists(sessionDirectory))
            {
                return Array.Empty<string>();
            }

            // Only top-level .txt files are included. They are sorted case-insensitively so the
            // order does not depend on the file system.
            var files = Directory.GetFiles(sessionDirectory, "*.txt", SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public static string BuildViewUrl(string uuid, string? serverUri = null)
        {
            // A blank server URI falls back to the current one. A given one is trimmed and loses
            // its trailing slashes before it is escaped.
            var resolvedServerUri = string.IsNullOrWhiteSpace(serverUri)
                ? ExternalPageContext.CurrentServerUri
                : serverUri.Trim().TrimEnd('/');
            // The page itself is on Const.SITE_SERVER_URI, while the server parameter names where
            // the upload was stored.
            return $"{Const.SITE_SERVER_URI}/sessions/view2?uuid={Uri.EscapeDataString(uuid)}&lang={ExternalPageContext.EncodeLanguageTag()}&server={Uri.EscapeDataString(resolvedServerUri)}";
        }

        public static void OpenUrl(string url)
        {
            // Shell execution lets the system open the URL in its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private static Task<byte[]> CreateZipAsync(IEnumerable<string> filePaths, CancellationToken ct)
        {
            return SessionHistoryArchiveBuilder.CreateZipAsync(filePaths, ct);
        }
    }
}
