using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

internal static class RestErrorMessageFormatter
{
    /// <summary>
    /// Failures where the server never answered (refused or dropped connections, timeouts) get the
    /// wording the REST clients show; any other error is left to the caller.
    /// </summary>
    public static bool TryFormatConnectionError(Exception ex, out string restMessage)
    {
        restMessage = string.Empty;
        if (!ServerUriManager.IsConnectionOrTimeout(ex))
            return false;

        var timeout = ex is TimeoutException or TaskCanceledException || ex.InnerException is TimeoutException;
        restMessage = TranslationManager.TranslateUiText(timeout
            ? "Превышено время ожидания ответа от сервера."
            : "Ошибка подключения к серверу. Проверьте интернет-соединение.");
        return true;
    }
}
