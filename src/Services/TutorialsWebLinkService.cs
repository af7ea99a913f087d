using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Opens the site's video tutorials after the user confirms, parking the app windows meanwhile.
/// </summary>
internal static class TutorialsWebLinkService
{
    public static async Task OpenAsync(SettingsWindow owner, MainWindow? mainWindow)
    {
        if (!await ExternalLinkConfirmationDialog.ConfirmOpenAsync(owner, ChatWindow.Localization.TranslationManager.GetUiTranslation("tutorials_open_browser_message")))
        {
            return;
        }

        var url = Const.SITE_SERVER_URI.TrimEnd('/') + "/tutorials?lang=" + ExternalPageContext.EncodeLanguageTag();
        var session = new ExternalPageParkingSession(owner, mainWindow);
        session.Start();
        try
        {
            AuthenticatedWebLinkService.OpenUrl(url);
        }
        catch
        {
            session.Restore(activateAnchorWindow: true);
            throw;
        }
    }
}
