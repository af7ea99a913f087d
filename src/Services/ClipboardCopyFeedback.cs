/*
 * Russian notices shown after a message or an image is copied to the clipboard.
 */
namespace Melvalin.Avalonia.Services;

internal static class ClipboardCopyFeedback
{
    public const string Message = "Сообщение скопировано в буфер обмена";
    public const string ImageMessage = "Изображение скопировано в буфер обмена";
}
