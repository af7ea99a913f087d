using Avalonia.Automation;
using Avalonia.Controls;
using Melvalin.Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

internal partial class VelbedexMenuWindow
{
    /// <summary>
    /// A menu wedge for a header control: it carries the control's accessible name when it has
    /// one (else the fallback text), the fallback icon, and the control's enabled state.
    /// </summary>
    public static RadialMenuItem CreateMenuItem(Control control, string fallback, OutlineIconKind fallbackIcon, Action action, Action? secondaryAction)
    {
        var name = AutomationProperties.GetName(control);
        return new RadialMenuItem(string.IsNullOrWhiteSpace(name) ? fallback : name, fallbackIcon, action, control.IsEnabled, secondaryAction);
    }
}
