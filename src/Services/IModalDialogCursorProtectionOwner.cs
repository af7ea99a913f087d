/*
 * Lets a dialog suspend its owner's mouse cursor protection, then restore it once the dialog
 * closes.
 */
namespace Melvalin.Avalonia.Services;

public interface IModalDialogCursorProtectionOwner
{
    bool IsMouseCursorProtectionEnabledForDialog { get; }

    void SuspendMouseCursorProtectionForDialog();

    void RestoreMouseCursorProtectionAfterDialog();
}
