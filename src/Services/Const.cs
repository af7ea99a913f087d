using ChatWindow.Localization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Application constants. The backend and site addresses are not fixed: they follow the host that
/// ServerUriManager currently uses (the setting ApiWithUserData).
/// </summary>
internal static class Const
{
    public const string APP_NAME = "Melvalin";

#if VELBEDEX
    public const Domain CLIENT_DOMAIN = Domain.VELBEDEX;
#else
    public const Domain CLIENT_DOMAIN = Domain.MELVALIN;
#endif

    public static string VERSION { get; } = typeof(Const).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The current backend origin, without a trailing slash.
    /// </summary>
    public static string REST_SERVER_URI => (ServerUriManager.RestServerUri ?? string.Empty).TrimEnd('/');

    /// <summary>
    /// The browser pages (registration, instructions, shared sessions) are served by the same host.
    /// </summary>
    public static string SITE_SERVER_URI => REST_SERVER_URI;

    // Texts the chat shows; the placeholder texts are also compared with message texts to find
    // answer bubbles that have not received anything yet.
    public static string CONTEXT_CLEARED_MESSAGE => TranslationManager.GetUiTranslation("context_cleared_message");

    public static string REQUEST_ANSWER_PREFIX => TranslationManager.GetUiTranslation("request_answer_prefix");

    public static string REQUEST_ANSWER_PLACEHOLDER => TranslationManager.GetUiTranslation("request_answer_placeholder");

    public static string REQUEST_ANSWER_THINKING_PLACEHOLDER => TranslationManager.GetUiTranslation("request_answer_thinking_placeholder");

    public static string REQUEST_SHOT_PLACEHOLDER => TranslationManager.GetUiTranslation("request_shot_placeholder");
}
