using ChatWindow.Localization;

namespace Melvalin.Avalonia.Rest;

/// <summary>
/// The stored sign-in is missing, expired or refused (401/403); the user has to sign in again.
/// </summary>
internal sealed class SessionExpiredException : Exception
{
    public SessionExpiredException()
        : base(TranslationManager.GetUiTranslation("templates_session_expired"))
    {
    }
}
