/*
 * Builds the knowledge settings page URL by handing a path builder and a timeout to the shared
 * authenticated link service.
 */
namespace Melvalin.Avalonia.Services;

internal static class KnowledgeBaseWebLinkService
{
    private const string KnowledgePath = "/lk/settings/knowledge";

    public static Task<string> BuildOpenUrlAsync()
    {
        return AuthenticatedWebLinkService.BuildDirectOpenUrlAsync(
            BuildKnowledgePath,
            AuthenticatedWebLinkService.AccountPageTicketTimeout);
    }

    internal static string BuildKnowledgePath(string serverUri)
    {
        // Escaping keeps the server URI's own reserved characters inside its single query
        // parameter.
        return $"{KnowledgePath}?server={Uri.EscapeDataString(serverUri)}&lang={ExternalPageContext.EncodeLanguageTag()}";
    }
}
