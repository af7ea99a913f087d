/*
 * Supplies the server base address and the configured UI language for external pages, both raw and
 * percent-escaped for use inside a URI.
 */
using System;

namespace Melvalin.Avalonia.Services
{
    internal static class ExternalPageContext
    {
        public static string CurrentServerUri => NormalizeBaseUri(Const.REST_SERVER_URI);
        public static string CurrentLanguageTag => AppState.Config.GetString("Language", "ru");

        public static string EncodeServerUri()
        {
            return Uri.EscapeDataString(CurrentServerUri);
        }

        public static string EncodeLanguageTag()
        {
            return Uri.EscapeDataString(CurrentLanguageTag);
        }

        private static string NormalizeBaseUri(string? value)
        {
            // Null becomes empty, then surrounding spaces and every trailing slash are removed, so
            // "  host/api//  " becomes "host/api".
            return (value ?? string.Empty).Trim().TrimEnd('/');
        }
    }
}
