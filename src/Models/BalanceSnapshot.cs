namespace Melvalin.Avalonia.Models;

/// <summary>
/// The user's remaining usage: audio seconds per recognition model and screenshot requests.
/// </summary>
internal sealed class BalanceSnapshot
{
    /// <summary>
    /// False until the server has answered.
    /// </summary>
    public bool HaveData { get; set; }

    public Dictionary<SttModel, long> Balances { get; set; } = new();

    public bool AudioBalanceLimited { get; set; } = true;

    public long? ShotBalance { get; set; }

    public bool ShotBalanceLimited { get; set; } = true;
}
