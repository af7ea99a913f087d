/*
 * Builds the URL of the session-history web page and opens it. The path carries the server URI and
 * the language tag, plus a date when one is given. AuthenticatedWebLinkService supplies the server
 * URI through the callback and turns the path into the final URL.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System;

namespace Melvalin.Avalonia.Services
{
    internal static class SessionHistoryWebLinkService
    {
        public static async Task OpenAsync(DateOnly? date = null)
        {
            AuthenticatedWebLinkService.OpenUrl(await BuildOpenUrlAsync(date).ConfigureAwait(false));
        }

        public static Task<string> BuildOpenUrlAsync(DateOnly? date = null)
        {
            return AuthenticatedWebLinkService.BuildDirectOpenUrlAsync(
                serverUri => BuildHistoryPath(date, serverUri));
        }

        private static string BuildHistoryPath(DateOnly? date, string serverUri)
        {
            var pairs = new List<string>
            {
                "server=" + Uri.EscapeDataString(serverUri),
                "lang=" + ExternalPageContext.EncodeLanguageTag()
            };
            if (date.HasValue)
            {
                // Formatted with the invariant culture, so the user's locale cannot change the
                // digits or separators in the date parameter.
                pairs.Add("date=" + Uri.EscapeDataString(
                    date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            return "/sessions/history?" + string.Join("&", pairs);
        }
    }
}
