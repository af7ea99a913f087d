namespace Melvalin.Avalonia.Services;

/// <summary>
/// One bindable action: its id, where the settings list shows it, and the keyboard and mouse
/// gestures bound to it (empty when unbound).
/// </summary>
internal sealed class HotkeyActionConfig
{
    public HotkeyActionConfig()
    {
    }

    public HotkeyActionConfig(string actionId, string category, string displayName, string gesture)
    {
        Id = actionId;
        Category = category;
        DisplayName = displayName;
        Gesture = gesture;
    }

    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Gesture { get; set; } = string.Empty;
    public string MouseGesture { get; set; } = string.Empty;

    /// <summary>
    /// Position in the settings list.
    /// </summary>
    public int DefaultIndex { get; set; }
}

/// <summary>
/// Reads and writes the hotkey list of the settings file.
/// </summary>
internal static class HotkeysConfigStore
{
    public static IEnumerable<HotkeyActionConfig> Load() => JsonConfigStore.Load().GetHotkeyActions();

    public static void Save(IReadOnlyList<HotkeyActionConfig> actions)
    {
        var config = JsonConfigStore.Load();
        config.SetHotkeyActions(actions);
        config.Save();
        AppState.Config.SetHotkeyActions(actions);
    }
}
