using Melvalin.Avalonia.Models;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Services;

internal static class ClientDomainSettings
{
    /// <summary>
    /// This matches "Melvalin" only when it is not followed by a letter or digit, so "Melvalin's" is
    /// rebranded but "MelvalinX" is not.
    /// </summary>
    private static readonly Regex DisplayNameRegex = new(
        @"Melvalin(?![A-Za-z0-9])",
        RegexOptions.Compiled);

    public static Domain CurrentDomain => Const.CLIENT_DOMAIN;

    public static string DisplayName => GetDisplayName(CurrentDomain);

    public static string PublicSiteBaseUrl => GetPublicSiteBaseUrl(CurrentDomain);

    public static string WindowsDownloadUrl => GetWindowsDownloadUrl(CurrentDomain);

    public static string DownloadCenterUrl => $"{PublicSiteBaseUrl}/download-center";

    public static bool UsesUnifiedColorDesign => UsesUnifiedColorDesignFor(CurrentDomain);

    public static bool ShowsTrainingVideos => ShowsTrainingVideosFor(CurrentDomain);

    /// <summary>
    /// Training is enabled only for the MELVALIN domain, not for all non-VELBEDEX domains.
    /// </summary>
    public static bool IsTrainingEnabled => CurrentDomain == Domain.MELVALIN;

    public static RecognizeMode DefaultRecognizeMode => CurrentDomain == Domain.VELBEDEX
        ? RecognizeMode.AUTO
        : RecognizeMode.MANUAL;

    internal static string GetDisplayName(Domain domain)
    {
        // Any domain other than VELBEDEX shows the Melvalin name and site.
        return domain == Domain.VELBEDEX ? "VelbeDex" : "Melvalin";
    }

    internal static string GetPublicSiteBaseUrl(Domain domain)
    {
        return domain == Domain.VELBEDEX ? "https://partner-brand.example" : "https://main-brand.example";
    }

    internal static string GetWindowsDownloadUrl(Domain domain)
    {
        var fileName = domain == Domain.VELBEDEX ? "velbedex-setup.exe" : "melvalin-setup.exe";
        return $"{GetPublicSiteBaseUrl(domain)}/downloads/{fileName}";
    }

    internal static bool UsesUnifiedColorDesignFor(Domain domain)
    {
        return domain == Domain.VELBEDEX;
    }

    internal static bool ShowsTrainingVideosFor(Domain domain)
    {
        return domain == Domain.MELVALIN;
    }

    public static string ApplyBrand(string text)
    {
        return ApplyBrand(text, CurrentDomain);
    }

    internal static string ApplyBrand(string text, Domain domain)
    {
        // Null or empty text and the MELVALIN domain return the input unchanged.
        if (string.IsNullOrEmpty(text) || domain == Domain.MELVALIN)
            return text;

        return DisplayNameRegex.Replace(text, GetDisplayName(domain));
    }
}
