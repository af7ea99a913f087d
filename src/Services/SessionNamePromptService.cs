/*
 * Shows the session-name dialog, owned by the given window. At startup it is shown only when the
 * config has not suppressed the prompt.
 */
using Avalonia.Controls;
using Melvalin.Avalonia.Views;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services
{
    internal static class SessionNamePromptService
    {
        public static async Task ShowAtStartupAsync(Window owner)
        {
            // Reads the suppression flag that SessionNameService stores in the config.
            if (!SessionNameService.ShouldShowStartupPrompt)
            {
                return;
            }

            await ShowEditorAsync(owner);
        }

        public static Task<bool?> ShowEditorAsync(Window owner)
        {
            return OwnedDialogHelper.ShowDialogAsync<bool?>(new SessionNameWindow(), owner);
        }
    }
}
