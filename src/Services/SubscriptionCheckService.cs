using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Builds the account status from the user's COMPLEX subscription (GET /api/subscriptions/v2).
/// </summary>
internal static class SubscriptionCheckService
{
    private static string? _loadedUserId;

    /// <summary>
    /// useCache reuses subscriptions already loaded; endDateSelector formats the end date.
    /// </summary>
    public static async Task<T> GetSubscriptionAccountStatusAsync<T>(bool useCache, Func<DateTime, string>? endDateSelector)
        where T : SubscriptionStatus, new()
    {
        if (!useCache || _loadedUserId != AppState.UserId)
        {
            await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId).ConfigureAwait(false);
            _loadedUserId = AppState.UserId;
        }

        var subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
        var active = SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX);
        return new T
        {
            State = active ? AccountStatusIndicatorState.Active : AccountStatusIndicatorState.Inactive,
            StatusDate = active ? subscription?.EndDate : null,
            FormattedEndDate = active && subscription != null
                ? endDateSelector?.Invoke(subscription.EndDate) ?? subscription.EndDate.ToString("dd.MM.yyyy")
                : string.Empty,
            HasActiveExpiry = active
        };
    }
}
