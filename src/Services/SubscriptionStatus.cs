using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Account state shown in the main window: active or not, and until when.
/// </summary>
internal class SubscriptionStatus
{
    public AccountStatusIndicatorState State { get; set; } = AccountStatusIndicatorState.Inactive;

    /// <summary>
    /// End of the subscription in local time; null without one.
    /// </summary>
    public DateTime? StatusDate { get; set; }

    public string FormattedEndDate { get; set; } = string.Empty;

    /// <summary>
    /// True while a subscription with a future end date exists.
    /// </summary>
    public bool HasActiveExpiry { get; set; }
}
