namespace Melvalin.Avalonia.Services;

/// <summary>
/// Converts account-status dates to the stored form (Unix milliseconds).
/// </summary>
internal static class TrialActivationService
{
    /// <summary>
    /// The expiry as Unix milliseconds; null when there is no date.
    /// </summary>
    public static long? GetEffectiveSubscriptionExpiryTimestampFromAccountStatus(DateTime? statusDate) =>
        statusDate.HasValue ? new DateTimeOffset(statusDate.Value).ToUnixTimeMilliseconds() : null;
}
