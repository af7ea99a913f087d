using Avalonia.Input;

namespace Melvalin.Avalonia.Views;

internal static class HotkeyGestureMatcher
{
    /// <summary>
    /// True when the key press is the gesture written like "Alt+W" (a digit as "2", the brackets as
    /// "[" and "]", as the hotkey box writes them); a blank or unreadable gesture matches nothing.
    /// </summary>
    public static bool Matches(KeyEventArgs e, string gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture))
            return false;

        try
        {
            var plus = gesture.LastIndexOf('+');
            var key = gesture[(plus + 1)..] switch
            {
                "[" => "OemOpenBrackets",
                "]" => "OemCloseBrackets",
                [var digit] when char.IsDigit(digit) => "D" + digit,
                var name => name
            };
            return KeyGesture.Parse(gesture[..(plus + 1)] + key).Matches(e);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
