/*
 * Maps a system message type to a fixed pair of hex color strings for background and foreground,
 * and returns null for any type without an entry.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Chat;

internal readonly record struct SystemMessageColors(
    string Background,
    string Foreground)
{
    public static SystemMessageColors? ForType(SystemMessageType type)
    {
        // Success and Info use white text, and every other listed type uses black.
        return type switch
        {
            SystemMessageType.Success => new SystemMessageColors("#008000", "#FFFFFF"),
            SystemMessageType.Info => new SystemMessageColors("#00008B", "#FFFFFF"),
            SystemMessageType.Warning => new SystemMessageColors("#B8860B", "#000000"),
            SystemMessageType.Error => new SystemMessageColors("#FF0000", "#000000"),
            SystemMessageType.ContextCleared => new SystemMessageColors("#CC6600", "#000000"),
            SystemMessageType.SessionLink => new SystemMessageColors("#4682B4", "#000000"),
            SystemMessageType.KnowledgeStatus => new SystemMessageColors("#FF1493", "#000000"),
            SystemMessageType.MultiShotStarted => new SystemMessageColors("#ADD8E6", "#000000"),
            SystemMessageType.MultiShotStatus => new SystemMessageColors("#94C9E3", "#000000"),
            _ => null
        };
    }
}
