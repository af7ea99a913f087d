/*
 * Holds config keys and default colors for chat message backgrounds, and derives an on/off key for
 * each color key in the same JsonConfigStore. A disabled background resolves to a transparent
 * color. On first start in bottom-up chat mode, the AI response colors are seeded from the current
 * theme.
 */
using Melvalin.Avalonia.Models;
using System;
using System.Collections.Generic;

namespace Melvalin.Avalonia.Services;

internal static class ChatBackgroundSettings
{
    public const string TransparentColor = "#00000000";
    public const string ChatBackgroundColorKey = "ChatBackgroundColor";
    public const string VoiceMessageBackgroundColorKey = "VoiceMessageBackgroundColor";
    public const string MicrophoneVoiceMessageBackgroundColorKey = "MicrophoneVoiceMessageBackgroundColor";
    public const string AiResponseBackgroundColorKey = "AiResponseBackgroundColor";
    public const string AiResponseTextColorKey = "AiResponseTextColor";
    public const string TranslationMessageBackgroundColorKey = "TranslationMessageBackgroundColor";
    public const string SystemMessageBackgroundColorKey = "SystemMessageBackgroundColor";
    public const string FirstStartFromDownDarkAiResponseBackgroundColor = "#000000";
    public const string FirstStartFromDownDarkAiResponseTextColor = "#FFFFFF";
    public const string FirstStartFromDownLightAiResponseBackgroundColor = "#FFFFFF";
    public const string FirstStartFromDownLightAiResponseTextColor = "#000000";

    /// <summary>
    /// Lists the six keys that have on/off flags; AiResponseTextColorKey is not among them.
    /// </summary>
    public static IReadOnlyList<string> ColorKeys { get; } =
    [
        VoiceMessageBackgroundColorKey,
        MicrophoneVoiceMessageBackgroundColorKey,
        AiResponseBackgroundColorKey,
        TranslationMessageBackgroundColorKey,
        SystemMessageBackgroundColorKey,
        ChatBackgroundColorKey
    ];

    public static string GetEnabledKey(string colorKey)
    {
        if (!colorKey.EndsWith("Color", StringComparison.Ordinal))
        {
            throw new ArgumentException("Background color key must end with 'Color'.", nameof(colorKey));
        }

        // Strips the trailing "Color" and appends "Enabled", so "ChatBackgroundColor" becomes
        // "ChatBackgroundEnabled"; a key without that suffix throws.
        return colorKey[..^"Color".Length] + "Enabled";
    }

    public static bool IsEnabled(JsonConfigStore config, string colorKey)
    {
        // A flag never written counts as enabled, because true is passed as the default.
        return config.GetBool(GetEnabledKey(colorKey), defaultValue: true);
    }

    public static void SetEnabled(JsonConfigStore config, string colorKey, bool enabled)
    {
        config.SetBool(GetEnabledKey(colorKey), enabled);
    }

    public static string GetEffectiveColor(JsonConfigStore config, string colorKey, string defaultColor)
    {
        // When the flag is off, the stored color is ignored and TransparentColor is returned; when
        // it is on, defaultColor covers a missing stored value.
        return IsEnabled(config, colorKey)
            ? config.GetString(colorKey, defaultColor)
            : TransparentColor;
    }

    public static void ApplyFirstStartAiResponseColors(JsonConfigStore config, ChatDisplayDirection direction)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Top-down layouts keep whatever AI response colors are already stored.
        if (direction != ChatDisplayDirection.FROM_DOWN)
            return;

        // Only a normalized theme equal to "Light" picks the light pair; an empty or any other
        // theme gets the dark pair.
        bool isLightTheme = string.Equals(
            ApplicationThemeService.NormalizeTheme(config.GetString("Theme", "")),
            "Light",
            StringComparison.Ordinal);
        config.SetString(
            AiResponseBackgroundColorKey,
            isLightTheme ? FirstStartFromDownLightAiResponseBackgroundColor : FirstStartFromDownDarkAiResponseBackgroundColor);
        config.SetString(
            AiResponseTextColorKey,
            isLightTheme ? FirstStartFromDownLightAiResponseTextColor : FirstStartFromDownDarkAiResponseTextColor);
        // Turning the flag on keeps GetEffectiveColor from replacing the seeded background with
        // TransparentColor; the text color has no flag to set.
        SetEnabled(config, AiResponseBackgroundColorKey, true);
    }
}
