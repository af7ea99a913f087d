/*
 * Builds an authenticated link to the template settings web page. It passes the path builder and
 * the account-page ticket timeout to AuthenticatedWebLinkService.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Melvalin.Avalonia.Services;

internal static class AssistantTemplateWebLinkService
{
    private const string TemplatesPath = "/lk/settings/templates";

    [NotNull]
    [ItemNotNull]
    public static Task<string> BuildOpenUrlAsync()
        => AuthenticatedWebLinkService.BuildDirectOpenUrlAsync(
            BuildTemplatesPath,
            AuthenticatedWebLinkService.AccountPageTicketTimeout);

    /// <summary>
    /// The server URI is percent-escaped so its own '?' or '&amp;' cannot split the query string.
    /// </summary>
    [NotNull]
    internal static string BuildTemplatesPath([NotNull] string serverUri)
        => TemplatesPath + "?server=" + Uri.EscapeDataString(serverUri) +
           "&lang=" + ExternalPageContext.EncodeLanguageTag();
}
