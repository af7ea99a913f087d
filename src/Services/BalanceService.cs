using System.Net.Http;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Reads the user's balance from GET /api/balance/{userId}; a session needs audio seconds left.
/// </summary>
internal sealed class BalanceService
{
    public static BalanceService Instance { get; } = new();

    public async Task<BalanceSnapshot> GetBalanceSnapshotAsync(string userId)
    {
        var snapshot = await BackendRequest.SendAsync<BalanceSnapshot>(
                           HttpMethod.Get, "/api/balance/" + Uri.EscapeDataString(userId ?? string.Empty)).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Empty balance response");
        snapshot.HaveData = true;
        return snapshot;
    }

    /// <summary>
    /// Seconds left for the current recognition model; 0 when the server lists none for it.
    /// </summary>
    public async Task<long> GetBalanceSecondsAsync(string userId)
    {
        var snapshot = await GetBalanceSnapshotAsync(userId).ConfigureAwait(false);
        return snapshot.Balances.TryGetValue(CurrentSttModel(), out var seconds) ? seconds : 0;
    }

    /// <summary>
    /// False when the balance cannot be read, so a failed request never lets a session start.
    /// </summary>
    public async Task<bool> CanStartSession(string userId)
    {
        try
        {
            var snapshot = await GetBalanceSnapshotAsync(userId).ConfigureAwait(false);
            return !snapshot.AudioBalanceLimited
                   || (snapshot.Balances.TryGetValue(CurrentSttModel(), out var seconds) && seconds > 0);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Balance] Balance check failed: " + ex.Message, ex);
            return false;
        }
    }

    private static SttModel CurrentSttModel() => AppState.RuntimeConfig?.SttModel ?? SttModel.MULTI_LANG_STREAM;
}
