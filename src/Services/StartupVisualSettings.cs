/*
 * Holds the visual and startup settings read straight from config/config.json, so the window can
 * be set up from the file alone. Load tries each candidate path in turn and returns the first file
 * that reads and parses. If no file exists or every attempt fails, it returns a fresh instance
 * with all defaults. JSON names match properties case-insensitively, and any property absent from
 * the file keeps its initializer value. InterfaceMode and ChatDisplayDirection are normalized
 * after loading; every other value is returned as read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Services;

internal sealed class StartupVisualSettings
{
    public string Theme { get; set; } = ApplicationThemeService.DefaultTheme;

    public string InterfaceMode { get; set; } = InterfaceModeSettings.DefaultMode;

    /// <summary>
    /// 1000 × 600 are also the fallback size that StartupWindowPositionService uses when a stored
    /// size is not a positive finite number.
    /// </summary>
    public double WindowWidth { get; set; } = 1000;

    public double WindowHeight { get; set; } = 600;

    /// <summary>
    /// -1 for either coordinate means no saved position, and StartupWindowPositionService then
    /// leaves the position alone.
    /// </summary>
    public double WindowLeft { get; set; } = -1;

    public double WindowTop { get; set; } = -1;

    public bool IsTopMost { get; set; } = true;

    public double WindowOpacity { get; set; } = 1.0;

    public string FontFamily { get; set; } = "Segoe UI";

    public int FontSize { get; set; } = 16;

    public int MaxFontSize { get; set; } = 26;

    public string SttModel { get; set; } = "MULTI_LANG_STREAM";

    /// <summary>
    /// In the JSON this value is stored under MULTILANG_MODEL_MODE, not under the property name.
    /// </summary>
    [JsonPropertyName("MULTILANG_MODEL_MODE")]
    public string MultiLangModelMode { get; set; } = "BY_PERIOD";

    public string RecognizeMode { get; set; } = ClientDomainSettings.DefaultRecognizeMode.ToString();

    public string AdvisorMode { get; set; } = "ON_BUTTON";

    public bool ShowQuestionInputLine { get; set; } = true;

    public bool ShowKnowledgeButton { get; set; } = false;

    public bool AnswerClarificationsEnabled { get; set; } = true;

    public double AnswerClarificationsOpacity { get; set; } = 0.5;

    public string AnswerClarificationsPlacement { get; set; } = "Center";

    public bool ShowPopupHints { get; set; } = true;

    public bool ShowTransparencySlider { get; set; } = true;

    /// <summary>
    /// The defaults for this property and for ChatBackgroundColor are derived from the default
    /// theme each time an instance is created.
    /// </summary>
    public string TextRenderingMode { get; set; } = ApplicationThemeService.GetDefaultTextRenderingMode(ApplicationThemeService.DefaultTheme);

    public bool ShowFontSizeSlider { get; set; } = true;

    public string HelperButtonsPlacement { get; set; } = "BottomRightVertical";

    public double HelperButtonsOpacity { get; set; } = 0.5;

    public string ChatDisplayDirection { get; set; } = ChatDisplayDirectionSettings.DefaultDirection.ToString();

    public string ChatBackgroundColor { get; set; } = ApplicationThemeService.GetPalette(ApplicationThemeService.DefaultTheme).ChatBackground;

    public bool KnowledgeEnabled { get; set; } = false;

    public bool HoverAnswerEnabled { get; set; } = false;

    public bool HoverShotEnabled { get; set; } = false;

    public bool ShowInTaskBar { get; set; } = false;

    public bool WindowTakesFocus { get; set; } = false;

    public bool ShowCodeInSeparateTab { get; set; } = false;

    /// <summary>
    /// With no initializer this defaults to false.
    /// </summary>
    public bool AutoChangeMouseCursor { get; set; }

    public string Language { get; set; } = "ru";

    public double VirtualCursorSensitivity { get; set; } = 1.0;

    public static StartupVisualSettings Load()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Duplicate paths that differ only in letter case are read once.
        foreach (var path in CandidateConfigPaths().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path))
                continue;

            // A read or parse failure is swallowed and the next path is tried; if every path
            // fails, Load returns defaults.
            try
            {
                // A file whose whole content is the JSON literal null deserializes to null, so it
                // yields an all-defaults instance.
                var settings = JsonSerializer.Deserialize<StartupVisualSettings>(File.ReadAllText(path), options)
                               ?? new StartupVisualSettings();
                // Only these two strings are normalized, so an invalid value in the file does not
                // reach the interface mode or chat direction.
                settings.InterfaceMode = InterfaceModeSettings.Normalize(settings.InterfaceMode);
                settings.ChatDisplayDirection = ChatDisplayDirectionSettings.Normalize(settings.ChatDisplayDirection);
                return settings;
            }
            catch
            {
            }
        }

        // Reached when no candidate file exists or none of them parsed.
        return new StartupVisualSettings();
    }

    private static IEnumerable<string> CandidateConfigPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "config", "config.json");
    }
}
