using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The start-up sign-in gate.
/// </summary>
internal static class AuthStartupService
{
    /// <summary>
    /// A stored user whose token is still valid goes straight on. Otherwise the sign-in window
    /// decides: true once the user has signed in, false when the window is closed.
    /// </summary>
    public static async Task<bool> EnsureAuthenticatedAsync()
    {
        var stored = UserInfoStore.LoadUserInfo();
        if (stored == null || !JwtTokenHelper.IsTokenValid(stored.Token))
        {
            var window = new LoginWindow();
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
            if (window.Result != true)
                return false;

            stored = UserInfoStore.LoadUserInfo();
            if (stored == null)
                return false;
        }

        AppState.UserId = stored.UserId;
        AppState.Email = stored.Email;
        AppState.NickName = stored.Nickname;
        AppState.IsAuthenticated = true;
        return true;
    }
}
