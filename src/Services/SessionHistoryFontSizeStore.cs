/*
 * Loads and saves the history font size in the app config, always clamped between 8 and the
 * configured maximum.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryFontSizeStore
{
    private const string ConfigKey = "SessionHistoryFontSize";
    public const int DefaultFontSize = 14;
    public const int MinimumFontSize = 8;
    /// <summary>
    /// Falls back to 26 and never drops below the minimum, so Clamp always has a valid range.
    /// </summary>
    public static int MaximumFontSize => Math.Max(MinimumFontSize, AppState.Config.GetInt("MaxFontSize", 26));

    public static int Load() => Clamp(AppState.Config.GetInt(ConfigKey, DefaultFontSize));

    public static void Save(int fontSize)
    {
        // Reloads the config from disk before changing one key, then makes it the current
        // in-memory config.
        var config = JsonConfigStore.Load();
        config.SetInt(ConfigKey, Clamp(fontSize));
        config.Save();
        AppState.Config = config;
    }

    /// <summary>
    /// Rounds first: 13.6 becomes 14, and 40 becomes 26 under the default maximum.
    /// </summary>
    public static int Clamp(double fontSize) =>
        (int)Math.Clamp(Math.Round(fontSize), MinimumFontSize, MaximumFontSize);
}
