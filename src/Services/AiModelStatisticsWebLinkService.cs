/*
 * Builds the link that opens the AI model statistics page. BuildStatisticsPath and the account
 * page ticket timeout are passed to the authenticated link service.
 */
using System;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services;

internal static class AiModelStatisticsWebLinkService
{
    private const string StatisticsPath = "/lk/settings/ai-model-statistics";

    public static Task<string> BuildOpenUrlAsync()
    {
        return AuthenticatedWebLinkService.BuildDirectOpenUrlAsync(
            BuildStatisticsPath,
            AuthenticatedWebLinkService.AccountPageTicketTimeout);
    }

    /// <summary>
    /// Escapes the server URI so its own query characters cannot break the path's query string.
    /// </summary>
    internal static string BuildStatisticsPath(string serverUri)
    {
        return StatisticsPath +
               "?server=" + Uri.EscapeDataString(serverUri) +
               "&lang=" + ExternalPageContext.EncodeLanguageTag();
    }
}
