namespace Melvalin.Avalonia.Services;

internal static class AccountSupportWebLinkService
{
    private const string SupportPath = "/lk/settings/support";

    public static Task<string> BuildOpenUrlAsync() =>
        AuthenticatedWebLinkService.BuildDirectOpenUrlAsync(
            BuildSupportPath,
            AuthenticatedWebLinkService.AccountPageTicketTimeout);

    /// <summary>
    /// serverUri is percent-escaped so its own '?', '&amp;' or '/' cannot break the query string;
    /// the caller supplies it when building the link.
    /// </summary>
    internal static string BuildSupportPath(string serverUri) =>
        $"{SupportPath}?server={Uri.EscapeDataString(serverUri)}&lang={ExternalPageContext.EncodeLanguageTag()}";
}
