/*
 * Reports a pending multi-shot request and ends that mode, returning two flags.
 */
namespace Melvalin.Avalonia.Services;

public interface IMultiShotRequestState
{
    bool HasPendingMultiShotRequest { get; }

    (bool HasBatch, bool ReviewCode) CompleteMultiShotModeForExternalRequest();
}
