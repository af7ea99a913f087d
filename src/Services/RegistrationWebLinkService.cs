namespace Melvalin.Avalonia.Services;

/// <summary>
/// Builds links to the website registration page.
/// </summary>
internal static class RegistrationWebLinkService
{
    private const string RegistrationPath = "/register";

    public static string BuildUrl()
    {
        // A trailing slash on the base URI is trimmed first, so the result never contains a double
        // slash before "register".
        return Const.SITE_SERVER_URI.TrimEnd('/') + RegistrationPath;
    }
}
