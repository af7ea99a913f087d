/*
 * Tracks a three-state start-up gate (Idle, Waiting, Ready) that callers check before showing
 * recognized text, raising Changed on each transition.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// Hides recognition text until the service's start-up notice arrives, only for the VELBEDEX domain
/// with the multilingual stream model.
/// </summary>
internal sealed class RecognitionSessionInitialization
{
    private const string AudioReadyMessage = "Принимаю аудио...";
    private bool _enabled;
    private InitializationState _state;

    public bool IsWaiting => _state == InitializationState.Waiting;
    public bool IsReady => _state == InitializationState.Ready;

    public event Action? Changed;

    public void Begin(Domain domain, SttModel model)
    {
        // Any other domain or model leaves the gate disabled and Idle, so nothing is suppressed.
        _enabled = domain == Domain.VELBEDEX && model == SttModel.MULTI_LANG_STREAM;
        SetState(_enabled ? InitializationState.Waiting : InitializationState.Idle);
    }

    public void End()
    {
        _enabled = false;
        SetState(InitializationState.Idle);
    }

    /// <summary>
    /// The ready notice itself is always hidden and moves the state to Ready. Other text is hidden
    /// only while Waiting. The text is trimmed and compared ordinally.
    /// </summary>
    public bool ShouldSuppress(string text)
    {
        if (!_enabled) return false;
        if (string.Equals(text.Trim(), AudioReadyMessage, StringComparison.Ordinal))
        {
            SetState(InitializationState.Ready);
            return true;
        }

        return IsWaiting;
    }

    private void SetState(InitializationState value)
    {
        // Setting the current state again raises no event.
        if (_state == value) return;
        _state = value;
        Changed?.Invoke();
    }

    private enum InitializationState { Idle, Waiting, Ready }
}
