/*
 * Resolves the interface mode to either Standard or Mini, and forces Mini whenever the unified
 * color design is on. ApplyConstraint reads the stored mode from the config store, normalizes it,
 * and writes it back only when the value changes.
 */
namespace Melvalin.Avalonia.Services;

internal static class InterfaceModeSettings
{
    public const string ConfigKey = "InterfaceMode";
    public const string Standard = "Standard";
    public const string Mini = "Mini";
    public static bool IsSelectionAvailable
        => !ApplicationAppearanceSettings.UseUnifiedColorDesign;
    public static string DefaultMode
        => ApplicationAppearanceSettings.UseUnifiedColorDesign
            ? Mini
            : Standard;

    public static string Normalize(string mode)
        => Normalize(mode, ApplicationAppearanceSettings.UseUnifiedColorDesign);

    /// <summary>
    /// Any value other than Mini, in any letter case, becomes Standard, including null or unknown
    /// text.
    /// </summary>
    internal static string Normalize(string mode, bool forceMini)
    {
        if (forceMini)
        {
            return Mini;
        }

        return string.Equals(mode, Mini, StringComparison.OrdinalIgnoreCase)
            ? Mini
            : Standard;
    }

    public static bool IsMini(string mode)
        => string.Equals(
            Normalize(mode),
            Mini,
            StringComparison.OrdinalIgnoreCase);

    public static bool ApplyConstraint(JsonConfigStore config)
    {
        string current = config.GetString(ConfigKey, DefaultMode);
        string normalized = Normalize(current);

        // The comparison ignores case, so a stored "mini" is left as it is; the method returns
        // true only when it rewrote the setting.
        if (string.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        config.SetString(ConfigKey, normalized);
        return true;
    }
}
