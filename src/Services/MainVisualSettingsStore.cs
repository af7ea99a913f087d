/*
 * Clamps and saves window opacity, font family and font size. Each save loads a fresh config store
 * from disk, changes one key and writes the store back. Opacity and family then replace
 * AppState.Config, while a font size change rebuilds the runtime configuration instead.
 */
namespace Melvalin.Avalonia.Services;

internal static class MainVisualSettingsStore
{
    public const int DefaultFontSize = 16;
    public const int MinFontSize = 8;

    public static double ClampWindowOpacity(double opacity)
    {
        return Math.Clamp(opacity, 0.2, 1.0);
    }

    public static int ClampFontSize(double fontSize, double maxFontSize)
    {
        // A maximum below 8 is raised to 8 first. The size is rounded with Math.Round's default
        // round-to-even rule, so 12.5 becomes 12, and 7.4 with a maximum of 4 becomes 8.
        var normalizedMaxFontSize = Math.Max(MinFontSize, maxFontSize);
        return (int)Math.Clamp(Math.Round(fontSize), MinFontSize, normalizedMaxFontSize);
    }

    public static void SaveWindowOpacity(double opacity)
    {
        var config = JsonConfigStore.Load();
        // Opacity is kept between 0.2 and 1.0 and rounded to three decimals, so 0.1 is stored as
        // 0.2.
        config.SetDouble("WindowOpacity", Math.Round(ClampWindowOpacity(opacity), 3));
        config.Save();
        AppState.Config = config;
    }

    public static void SaveFontFamily(string fontFamily)
    {
        var config = JsonConfigStore.Load();
        config.SetString("FontFamily", NormalizeFontFamily(fontFamily));
        config.Save();
        AppState.Config = config;
    }

    public static RuntimeConfiguration SaveFontSize(int fontSize)
    {
        var config = JsonConfigStore.Load();
        config.SetInt("FontSize", Math.Max(MinFontSize, fontSize));
        config.Save();
        return AppState.ReloadRuntimeConfig(true);
    }

    private static string NormalizeFontFamily(string? fontFamily)
    {
        // A blank name falls back to a fixed default family; any other name is trimmed.
        return string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily.Trim();
    }
}
