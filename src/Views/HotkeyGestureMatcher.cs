using Avalonia.Input;

namespace Melvalin.Avalonia.Views;

internal static class HotkeyGestureMatcher
{
    /// <summary>
    /// True when the key press is the gesture written like "Alt+W"; a blank or unreadable gesture
    /// matches nothing.
    /// </summary>
    public static bool Matches(KeyEventArgs e, string gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture))
            return false;

        try
        {
            return KeyGesture.Parse(gesture).Matches(e);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
