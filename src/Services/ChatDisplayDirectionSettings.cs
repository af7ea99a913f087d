/*
 * Chooses the chat layout direction from the client domain: where a choice is allowed the default
 * is bottom-up, otherwise top-down is forced.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class ChatDisplayDirectionSettings
{
    public const string ConfigKey = "ChatDisplayDirection";

    /// <summary>
    /// VELBEDEX builds allow no choice and always use the top-down layout.
    /// </summary>
    public static bool IsSelectionAvailable => ClientDomainSettings.CurrentDomain != Domain.VELBEDEX;

    public static ChatDisplayDirection DefaultDirection => IsSelectionAvailable
        ? ChatDisplayDirection.FROM_DOWN
        : ChatDisplayDirection.FROM_TOP;

    public static string Normalize(string? direction)
    {
        // A non-null stored string is returned as is, without checking that it names a direction;
        // null falls back to FROM_DOWN.
        return IsSelectionAvailable
            ? direction ?? DefaultDirection.ToString()
            : ChatDisplayDirection.FROM_TOP.ToString();
    }
}
