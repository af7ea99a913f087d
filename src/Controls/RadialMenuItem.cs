using System;

namespace Melvalin.Avalonia.Controls;

/// <summary>
/// One wedge of the radial menu: its label, icon, action and an optional right-click action.
/// </summary>
public sealed class RadialMenuItem
{
    private readonly Action _action;

    public RadialMenuItem(string label, OutlineIconKind icon, Action action, bool isEnabled = true, Action? rightClick = null)
    {
        Label = label;
        Icon = icon;
        _action = action;
        IsEnabled = isEnabled;
        RightClick = rightClick;
    }

    public string? Label { get; }
    public OutlineIconKind Icon { get; }
    public bool IsEnabled { get; }
    public Action? RightClick { get; }

    public void Invoke() => _action();
}
