using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Фильтр для игнорирования финальных событий с текстом, совпадающим с началом предыдущего финального сообщения от того же источника.
/// </summary>
internal static class FinalDuplicateFilter
{
    public static bool ShouldIgnore(
        string finalText,
        AudioSourceType? source,
        Func<ChatRole, string> getLastMessageTextByRole)
    {
        if (!source.HasValue || getLastMessageTextByRole == null)
        {
            return false;
        }
        
        // Any source other than the microphone counts as the interviewer.
        var role = source == AudioSourceType.MICROPHONE
            ? ChatRole.CANDIDATE
            : ChatRole.INTERVIEWER;
        
        var lastMessage = getLastMessageTextByRole(role);
        
        if (string.IsNullOrWhiteSpace(lastMessage))
        {
            return false;
        }
        
        lastMessage = lastMessage.Trim();
        
        // Previous texts shorter than 3 chars are not used, so a short word said again is not
        // suppressed.
        if (lastMessage.Length < 3)
        {
            return false;
        }
        
        // Only a prefix match with the earlier final is dropped; a new final that extends it with
        // more text is kept.
        if (!lastMessage.StartsWith(finalText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        LogHelper.Log($"[FinalDuplicateFilter] ignored final from {source}; previous role {role}");
        return true;
    }
}
