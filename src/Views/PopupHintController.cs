using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Opens the small hint popups next to controls, unless the user turned hints off.
/// </summary>
internal sealed class PopupHintController
{
    private bool _enabled = true;

    public void SetEnabled(bool enabled) => _enabled = enabled;

    /// <summary>
    /// configure runs just before opening; allowDisabled shows the hint even when hints are off;
    /// shouldShow can refuse at the last moment.
    /// </summary>
    public void Show(Popup popup, Control placementTarget, Action? configure = null, bool allowDisabled = false, Func<bool>? shouldShow = null)
    {
        if ((!_enabled && !allowDisabled) || shouldShow?.Invoke() == false)
            return;

        popup.PlacementTarget = placementTarget;
        configure?.Invoke();
        popup.IsOpen = true;
    }

    public static void Hide(Popup popup) => popup.IsOpen = false;
}
