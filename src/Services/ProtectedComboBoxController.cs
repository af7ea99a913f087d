/*
 * Decides whether pointer input at a window point should be forwarded natively because a
 * registered ComboBox is involved, and can close any open dropdowns. Callers register combo boxes,
 * then query with window-relative points. While any registered dropdown is open, every point
 * qualifies; otherwise only a point inside an enabled, visible registered box does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Protects ComboBox popup interactions from global Avalonia window hooks.
/// </summary>
internal sealed class ProtectedComboBoxController
{
    private readonly Window _owner;
    private readonly Func<bool> _isEnabled;
    private readonly List<ComboBox> _comboBoxes = new();

    public ProtectedComboBoxController(Window owner, Func<bool> isEnabled)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _isEnabled = isEnabled ?? throw new ArgumentNullException(nameof(isEnabled));
    }

    /// <summary>
    /// Null entries and boxes already registered are skipped, so repeated calls keep one entry per
    /// box in first-registered order.
    /// </summary>
    public void Register(params ComboBox?[] comboBoxes)
    {
        foreach (var comboBox in comboBoxes)
        {
            if (comboBox is not null && !_comboBoxes.Contains(comboBox))
            {
                _comboBoxes.Add(comboBox);
            }
        }
    }

    public bool ShouldForwardNativeInput(Point windowPoint)
    {
        // The callback is evaluated on every query, so protection can be toggled without
        // re-registering; while it returns false nothing is forwarded, even with a dropdown open.
        if (!_isEnabled())
        {
            return false;
        }

        foreach (var comboBox in _comboBoxes)
        {
            if (comboBox.IsDropDownOpen)
            {
                return true;
            }
        }

        return FindComboBoxAtPoint(windowPoint) is not null;
    }

    public void CloseActive()
    {
        foreach (var comboBox in _comboBoxes)
        {
            if (comboBox.IsDropDownOpen)
            {
                comboBox.IsDropDownOpen = false;
            }
        }
    }

    private ComboBox? FindComboBoxAtPoint(Point windowPoint)
    {
        // Scans the most recently registered box first, so where boxes overlap the later
        // registration wins.
        for (var index = _comboBoxes.Count - 1; index >= 0; index--)
        {
            var comboBox = _comboBoxes[index];
            if (comboBox.IsEnabled && IsVisualUnderPoint(comboBox, windowPoint))
            {
                return comboBox;
            }
        }

        return null;
    }

    private bool IsVisualUnderPoint(Visual visual, Point windowPoint)
    {
        if (!visual.IsVisible)
        {
            return false;
        }

        // A null translation counts as a miss rather than an error.
        var origin = visual.TranslatePoint(new Point(0, 0), _owner);
        if (origin is not { } translatedOrigin)
        {
            return false;
        }

        var bounds = new Rect(translatedOrigin, visual.Bounds.Size);
        return bounds.Contains(windowPoint);
    }
}
