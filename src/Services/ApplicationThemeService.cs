/*
 * Maps a theme name to a palette of hex color strings and pushes those colors into the Avalonia
 * application's resources as SolidColorBrushes. Names are normalized first: LightGray folds into
 * Light, and an unknown name falls back to a default chosen by the unified-design flag. That flag
 * also decides whether the Velbedex palettes or the built-in ones are used.
 * ApplyThemeAndDefaultChatColors writes the theme, rendering mode and chat colors to the config,
 * then calls ApplyFromConfig. That method sets the theme variant and every brush key, applies
 * unified border and icon overrides, adds alias keys and finally hands the palette to
 * VelbedexThemeService.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Melvalin.Avalonia.Services;

internal static class ApplicationThemeService
{
    public const string DarkTheme = "Dark";
    public const string LightTheme = "Light";
    /// <summary>
    /// Saved value that NormalizeTheme folds into Light; its own palette is reached only through
    /// GetLegacyLightGrayChatColorValues.
    /// </summary>
    public const string LegacyLightGrayTheme = "LightGray";
    /// <summary>
    /// Config keys holding hex colors; an empty or invalid value falls back to the theme's default
    /// interface color (black for Light, white for Dark).
    /// </summary>
    public const string BorderColorConfigKey = "InterfaceBorderColor";
    public const string MainIconColorConfigKey = "MainWindowIconColor";
    public const string DefaultBorderColor = "#FFFFFF";
    public const string DefaultMainIconColor = "#FFFFFF";
    public const string AntialiasTextRenderingMode = "Antialias";
    public const string SubpixelAntialiasTextRenderingMode = "SubpixelAntialias";

    /// <summary>
    /// Light when unified design is on, Dark otherwise; NormalizeTheme returns this for any
    /// unrecognized name, null included.
    /// </summary>
    public static string DefaultTheme => ApplicationAppearanceSettings.UseUnifiedColorDesign ? LightTheme : DarkTheme;
    /// <summary>
    /// Reads the brush that ApplyFromConfig stores under AppWarningBrush, so it reflects the last
    /// applied theme.
    /// </summary>
    public static IBrush WarningBrush => (IBrush)Application.Current.Resources["AppWarningBrush"];

    /// <summary>
    /// Case-insensitive: "light" and "lightgray" give Light, "DARK" gives Dark, and anything else,
    /// including null, gives DefaultTheme.
    /// </summary>
    public static string NormalizeTheme(string theme)
    {
        if (string.Equals(theme, LightTheme, StringComparison.OrdinalIgnoreCase)
            || string.Equals(theme, LegacyLightGrayTheme, StringComparison.OrdinalIgnoreCase))
            return LightTheme;

        return string.Equals(theme, DarkTheme, StringComparison.OrdinalIgnoreCase) ? DarkTheme : DefaultTheme;
    }

    /// <summary>
    /// Passes the live unified-design flag to the overload that takes it explicitly.
    /// </summary>
    public static ApplicationThemePalette GetPalette(string theme) =>
        GetPalette(theme, ApplicationAppearanceSettings.UseUnifiedColorDesign);

    /// <summary>
    /// The palette of the theme saved in the settings.
    /// </summary>
    public static ApplicationThemePalette GetPalette() => GetPalette(AppState.Config.GetString("Theme", LightTheme));

    /// <summary>
    /// Muted text in the current theme, for secondary lines such as empty-list notes.
    /// </summary>
    public static IBrush SecondaryTextBrush => CreateBrush(GetPalette().MutedForeground);

    /// <summary>
    /// Chooses among four palettes: Velbedex light or dark when unified design is on, otherwise
    /// LightPalette or DarkPalette. For example, ("lightgray", false) normalizes to Light and
    /// returns LightPalette, not LegacyLightGrayPalette.
    /// </summary>
    internal static ApplicationThemePalette GetPalette(string theme, bool useUnifiedColorDesign)
    {
        var normalizedTheme = NormalizeTheme(theme);
        if (normalizedTheme == LightTheme)
            return useUnifiedColorDesign ? VelbedexThemePalette.Light : LightPalette;

        return useUnifiedColorDesign ? VelbedexThemePalette.Dark : DarkPalette;
    }

    /// <summary>
    /// Light gets Antialias and Dark gets SubpixelAntialias; an ordinal comparison is enough
    /// because NormalizeTheme already returns a canonical constant.
    /// </summary>
    public static string GetDefaultTextRenderingMode(string theme) =>
        string.Equals(NormalizeTheme(theme), LightTheme, StringComparison.Ordinal)
            ? AntialiasTextRenderingMode
            : SubpixelAntialiasTextRenderingMode;

    /// <summary>
    /// Chat colors follow the palette that GetPalette picks, so they also depend on the
    /// unified-design flag.
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> GetDefaultChatColorValues(string theme) =>
        GetChatColorValues(GetPalette(theme));

    /// <summary>
    /// Uses the LightGray palette directly, because passing "LightGray" through GetPalette would
    /// normalize to Light and never reach it.
    /// </summary>
    internal static IReadOnlyList<(string Key, string Value)> GetLegacyLightGrayChatColorValues() =>
        GetChatColorValues(LegacyLightGrayPalette);

    /// <summary>
    /// Pairs eleven config keys with palette fields; these are the keys ApplyDefaultChatColors
    /// overwrites, and ChatBackgroundColor is read back in ApplyFromConfig.
    /// </summary>
    private static IReadOnlyList<(string Key, string Value)> GetChatColorValues(ApplicationThemePalette palette)
    {
        return new[]
        {
            ("ChatBackgroundColor", palette.ChatBackground),
            ("VoiceMessageBackgroundColor", palette.VoiceMessageBackground),
            ("VoiceMessageTextColor", palette.VoiceMessageText),
            ("MicrophoneVoiceMessageBackgroundColor", palette.MicrophoneMessageBackground),
            ("MicrophoneVoiceMessageTextColor", palette.MicrophoneMessageText),
            ("AiResponseBackgroundColor", palette.AiMessageBackground),
            ("AiResponseTextColor", palette.AiMessageText),
            ("TranslationMessageBackgroundColor", palette.TranslationMessageBackground),
            ("TranslationMessageTextColor", palette.TranslationMessageText),
            ("SystemMessageBackgroundColor", palette.SystemMessageBackground),
            ("SystemMessageTextColor", palette.SystemMessageText)
        };
    }

    /// <summary>
    /// Overwrites every chat color key unconditionally, so any customized chat colors are
    /// discarded.
    /// </summary>
    public static void ApplyDefaultChatColors(JsonConfigStore config, string theme)
    {
        foreach (var (key, value) in GetDefaultChatColorValues(theme))
            config.SetString(key, value);
    }

    /// <summary>
    /// Rendering mode and chat colors are always overwritten. Border and icon colors are cleared
    /// only with unified design on, when the theme actually changes and the stored value still
    /// equals the old theme's default.
    /// </summary>
    public static void ApplyThemeAndDefaultChatColors(JsonConfigStore config, string theme)
    {
        var normalizedTheme = NormalizeTheme(theme);
        // Must be read before Theme is overwritten below; reading it afterwards would make the old
        // and new themes equal.
        var previousTheme = GetConfiguredTheme(config);
        if (ApplicationAppearanceSettings.UseUnifiedColorDesign
            && normalizedTheme != previousTheme)
        {
            // Example: switching Dark to Light with unified design on makes previousDefault
            // #FFFFFF. A stored border of "ffffff" normalizes to #FFFFFF, matches and is cleared,
            // while a custom #FF0000 is kept.
            var previousDefault = GetDefaultInterfaceColor(previousTheme);
            foreach (var key in new[] { BorderColorConfigKey, MainIconColorConfigKey })
            {
                if (TryNormalizeOpaqueHex(config.GetString(key, string.Empty), out var currentColor)
                    && currentColor == previousDefault)
                {
                    // An empty value fails TryNormalizeOpaqueHex, so GetConfiguredColor falls back
                    // to the new theme's default, #000000 for Light.
                    config.SetString(key, string.Empty);
                }
            }
        }

        config.SetString("Theme", normalizedTheme);
        config.SetString("TextRenderingMode", GetDefaultTextRenderingMode(normalizedTheme));
        ApplyDefaultChatColors(config, normalizedTheme);
        // Runs only after all config writes, so it reads the new theme and chat colors.
        ApplyFromConfig(config);
    }

    /// <summary>
    /// Accepts a null config: the theme becomes DefaultTheme, the chat background and border colors
    /// come from their defaults, and the null-conditional calls skip config access.
    /// </summary>
    public static void ApplyFromConfig(JsonConfigStore config)
    {
        var theme = GetConfiguredTheme(config);
        // Writes back the normalized name, so a stored "LightGray" or an unknown value is replaced
        // even when no application is running.
        config?.SetString("Theme", theme);
        var palette = GetPalette(theme);

        var app = Application.Current;
        // Without a running Application there are no resources to update; only the config
        // normalization above takes effect.
        if (app == null)
            return;

        // After normalization, anything other than Dark is Light, so it selects the Light variant.
        app.RequestedThemeVariant = string.Equals(theme, DarkTheme, StringComparison.OrdinalIgnoreCase)
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        var resources = app.Resources;
        // The configured chat background may override the palette value; ChatBackgroundSettings
        // decides the effective color, with the palette color as the default.
        var chatBackground = config == null
            ? palette.ChatBackground
            : ChatBackgroundSettings.GetEffectiveColor(
                config,
                "ChatBackgroundColor",
                palette.ChatBackground);

        // The Dark-prefixed keys receive the current palette whatever the theme, so under Light
        // they hold light colors.
        SetBrush(resources, "DarkWindowBackground", palette.WindowBackground);
        SetBrush(resources, "DarkForeground", palette.Foreground);
        SetBrush(resources, "DarkButtonBackground", palette.ButtonBackground);
        SetBrush(resources, "DarkButtonBorder", palette.ButtonBorder);
        SetBrush(resources, "DarkHeaderBackground", palette.HeaderBackground);
        SetBrush(resources, "DarkSidebarBackground", palette.SidebarBackground);
        SetBrush(resources, "DarkButtonHoverBackground", palette.ButtonHoverBackground);
        SetBrush(resources, "DarkButtonPressedBackground", palette.ButtonPressedBackground);
        SetBrush(resources, "DarkAccentColor", palette.Accent);
        SetBrush(resources, "DarkAccentHoverColor", palette.AccentHover);
        SetBrush(resources, "MutedForeground", palette.MutedForeground);
        SetBrush(resources, "TabBackground", palette.TabBackground);
        SetBrush(resources, "TabForeground", palette.TabForeground);
        SetBrush(resources, "TabSelectedBackground", palette.TabSelectedBackground);
        SetBrush(resources, "TabSelectedForeground", palette.TabSelectedForeground);
        SetBrush(resources, "DisabledButtonForeground", palette.DisabledButtonForeground);
        SetBrush(resources, "DisabledButtonBorder", palette.DisabledButtonBorder);
        // The only non-brush resource; the raw double replaces any prior value.
        SetDouble(resources, "DisabledButtonOpacity", palette.DisabledButtonOpacity);
        SetBrush(resources, "PositiveForeground", palette.PositiveForeground);
        SetBrush(resources, "WarningForeground", palette.WarningForeground);
        SetBrush(resources, "ErrorForeground", palette.ErrorForeground);
        SetBrush(resources, "SliderAccentColor", palette.SliderAccent);
        SetBrush(resources, "SliderThumbColor", palette.SliderThumb);
        SetBrush(resources, "SliderAccentHoverColor", palette.SliderAccentHover);
        SetBrush(resources, "SliderThumbPressedColor", palette.SliderThumbPressed);
        SetBrush(resources, "SliderTrackColor", palette.SliderTrack);

        // Several keys share one palette field; for example, AppInputBorderBrush uses ButtonBorder
        // and AppHintForegroundBrush uses MutedForeground.
        SetBrush(resources, "AppWindowBackgroundBrush", palette.WindowBackground);
        SetBrush(resources, "AppDialogBackgroundBrush", palette.DialogBackground);
        SetBrush(resources, "AppDialogHeaderBackgroundBrush", palette.DialogHeaderBackground);
        SetBrush(resources, "AppTrainingDialogBackgroundBrush", palette.TrainingDialogBackground);
        SetBrush(resources, "AppContentBackgroundBrush", palette.ContentBackground);
        SetBrush(resources, "AppCardBackgroundBrush", palette.CardBackground);
        SetBrush(resources, "AppForegroundBrush", palette.Foreground);
        SetBrush(resources, "AppMutedForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppHeaderBackgroundBrush", palette.HeaderBackground);
        SetBrush(resources, "AppSidebarBackgroundBrush", palette.SidebarBackground);
        SetBrush(resources, "AppButtonBackgroundBrush", palette.ButtonBackground);
        SetBrush(resources, "AppButtonBorderBrush", palette.ButtonBorder);
        SetBrush(resources, "AppBottomControlBorderBrush", palette.BottomControlBorder);
        SetBrush(resources, "AppBottomControlHoverBackgroundBrush", palette.BottomControlHoverBackground);
        SetBrush(resources, "AppBottomControlPressedBackgroundBrush", palette.BottomControlPressedBackground);
        SetBrush(resources, "AppButtonHoverBackgroundBrush", palette.ButtonHoverBackground);
        SetBrush(resources, "AppButtonPressedBackgroundBrush", palette.ButtonPressedBackground);
        SetBrush(resources, "AppDisabledButtonBackgroundBrush", palette.DisabledButtonBackground);
        SetBrush(resources, "AppActionButtonDisabledBackgroundBrush", palette.ActionButtonDisabledBackground);
        SetBrush(resources, "AppDisabledForegroundBrush", palette.DisabledButtonForeground);
        SetBrush(resources, "AppInputBackgroundBrush", palette.InputBackground);
        SetBrush(resources, "AppInputBorderBrush", palette.ButtonBorder);
        // Uses the effective chat background computed above, not the raw palette value.
        SetBrush(resources, "AppChatBackgroundBrush", chatBackground);
        SetBrush(resources, "AppQuestionInputBackgroundBrush", palette.QuestionInputBackground);
        SetBrush(resources, "AppOverlayButtonBackgroundBrush", palette.OverlayButtonBackground);
        SetBrush(resources, "AppOverlayButtonForegroundBrush", palette.OverlayButtonForeground);
        SetBrush(resources, "AppOverlayButtonBorderBrush", palette.OverlayButtonBorder);
        SetBrush(resources, "AppTabBackgroundBrush", palette.TabBackground);
        SetBrush(resources, "AppTabSelectedBackgroundBrush", palette.TabSelectedBackground);
        SetBrush(resources, "AppAccentBrush", palette.Accent);
        SetBrush(resources, "AppAccentHoverBrush", palette.AccentHover);
        SetBrush(resources, "AppHintForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppResizeHintForegroundBrush", palette.ResizeHintForeground);
        SetBrush(resources, "AppCloseButtonForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppPositiveBrush", palette.PositiveForeground);
        SetBrush(resources, "AppWarningBrush", palette.WarningForeground);
        SetBrush(resources, "AppWarningBackgroundBrush", palette.WarningBackground);
        SetBrush(resources, "AppErrorBrush", palette.ErrorForeground);
        SetBrush(resources, "AppSliderTrackBrush", palette.SliderTrack);
        SetBrush(resources, "AppSliderThumbBrush", palette.SliderThumb);
        SetBrush(resources, "PrimaryButtonBackgroundBrush", palette.ButtonBackground);
        SetBrush(resources, "PrimaryButtonHoverBrush", palette.ButtonHoverBackground);
        SetBrush(resources, "PrimaryButtonPressedBrush", palette.ButtonPressedBackground);
        SetBrush(resources, "MainSidebarBlockBackgroundBrush", palette.MainSidebarBlockBackground);
        // Overrides the border-related brushes just set with configured colors, so it has to come
        // after the palette pass.
        if (ApplicationAppearanceSettings.UseUnifiedColorDesign)
        {
            ApplyUnifiedInterfaceColors(
                resources,
                palette,
                GetConfiguredBorderColor(config),
                GetConfiguredMainIconColor(config),
                GetControlBorderColor(config, palette));
        }

        // Runs after every source brush is set, because Alias stores the object currently under
        // the source key.
        SetCompatibilityAliases(resources);
        VelbedexThemeService.ApplyControlPalette(resources, palette);
    }

    /// <summary>
    /// Re-applies only the configured border and icon colors, leaving the theme and other brushes
    /// alone; does nothing unless unified design is on and an application exists.
    /// </summary>
    internal static void ApplyInterfaceColorsFromConfig(JsonConfigStore config)
    {
        if (!ApplicationAppearanceSettings.UseUnifiedColorDesign || Application.Current == null)
            return;

        var palette = GetPalette(GetConfiguredTheme(config));
        ApplyUnifiedInterfaceColors(
            Application.Current.Resources,
            palette,
            GetConfiguredBorderColor(config),
            GetConfiguredMainIconColor(config),
            GetControlBorderColor(config, palette));
        // Repeats the alias pass so alias keys also point at any border brush that SetBrush had to
        // create anew.
        SetCompatibilityAliases(Application.Current.Resources);
        VelbedexThemeService.ApplyControlPalette(Application.Current.Resources, palette);
    }

    /// <summary>
    /// frameBorderColor and iconColor feed only the main chrome brushes, while borderColor recolors
    /// every control border key and the combo box borders.
    /// </summary>
    private static void ApplyUnifiedInterfaceColors(
        IResourceDictionary resources,
        ApplicationThemePalette palette,
        string frameBorderColor,
        string iconColor,
        string borderColor)
    {
        SetBrush(resources, "DarkButtonBorder", borderColor);
        SetBrush(resources, "DisabledButtonBorder", borderColor);
        SetBrush(resources, "AppButtonBorderBrush", borderColor);
        SetBrush(resources, "AppBottomControlBorderBrush", borderColor);
        SetBrush(resources, "AppInputBorderBrush", borderColor);
        SetBrush(resources, "AppOverlayButtonBorderBrush", borderColor);
        ApplyComboBoxPalette(resources, palette, borderColor);
        ApplyMainChromeAccents(resources, frameBorderColor, iconColor);
    }

    /// <summary>
    /// Unlike GetConfiguredBorderColor, this falls back to the palette's ButtonBorder rather than
    /// the black or white interface default. An empty setting in Light therefore yields
    /// ButtonBorder here but #000000 for the frame.
    /// </summary>
    private static string GetControlBorderColor(JsonConfigStore config, ApplicationThemePalette palette) =>
        TryNormalizeOpaqueHex(config?.GetString(BorderColorConfigKey, string.Empty), out var color)
            ? color
            : palette.ButtonBorder;

    /// <summary>
    /// A null configuredBorderColor falls back to the palette's ButtonBorder. Selected states use
    /// the tab selection colors, and disabled items use the disabled foreground.
    /// </summary>
    internal static void ApplyComboBoxPalette(
        IResourceDictionary resources,
        ApplicationThemePalette palette,
        string configuredBorderColor = null)
    {
        var borderColor = configuredBorderColor ?? palette.ButtonBorder;
        SetBrush(resources, "ComboBoxDropDownBackground", palette.InputBackground);
        SetBrush(resources, "ComboBoxDropDownBorderBrush", borderColor);
        SetBrush(resources, "ComboBoxItemBackground", palette.InputBackground);
        SetBrush(resources, "ComboBoxItemForeground", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundPointerOver", palette.ButtonHoverBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushPointerOver", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundPointerOver", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundPressed", palette.ButtonPressedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushPressed", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundPressed", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundDisabled", palette.InputBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushDisabled", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundDisabled", palette.DisabledButtonForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelected", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelected", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundSelected", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedPointerOver", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedPointerOver", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundSelectedPointerOver", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedPressed", palette.ButtonPressedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedPressed", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundSelectedPressed", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedDisabled", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedDisabled", borderColor);
        SetBrush(resources, "ComboBoxItemForegroundSelectedDisabled", palette.DisabledButtonForeground);
    }

    /// <summary>
    /// Hover and pressed brushes reuse the icon color's RGB with alpha 33 and 51 out of 255, about
    /// 13% and 20% opacity; for example, #FFFFFF gives #21FFFFFF and #33FFFFFF.
    /// </summary>
    internal static void ApplyMainChromeAccents(
        IResourceDictionary resources,
        string frameAccentColor,
        string iconAccentColor)
    {
        SetBrush(resources, "MainFrameAccentBrush", frameAccentColor);
        SetBrush(resources, "MainHeaderForegroundBrush", iconAccentColor);
        SetTintBrush(resources, "MainHeaderHoverBrush", iconAccentColor, 33);
        SetTintBrush(resources, "MainHeaderPressedBrush", iconAccentColor, 51);
    }

    /// <summary>
    /// Gives extra key names the same brush objects as the App* keys, so a later in-place recolor
    /// of a source brush shows under both names.
    /// </summary>
    private static void SetCompatibilityAliases(IResourceDictionary resources)
    {
        Alias(resources, "WindowBackgroundBrush", "AppWindowBackgroundBrush");
        Alias(resources, "ContentBackgroundBrush", "AppContentBackgroundBrush");
        Alias(resources, "ForegroundBrush", "AppForegroundBrush");
        Alias(resources, "MutedForegroundBrush", "AppMutedForegroundBrush");
        Alias(resources, "MutedBrush", "AppMutedForegroundBrush");
        Alias(resources, "HeaderBackgroundBrush", "AppHeaderBackgroundBrush");
        Alias(resources, "SidebarBackgroundBrush", "AppSidebarBackgroundBrush");
        Alias(resources, "ButtonBrush", "AppButtonBackgroundBrush");
        Alias(resources, "ButtonBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "ButtonHoverBrush", "AppButtonHoverBackgroundBrush");
        Alias(resources, "ButtonPressedBrush", "AppButtonPressedBackgroundBrush");
        Alias(resources, "DisabledButtonBrush", "AppDisabledButtonBackgroundBrush");
        Alias(resources, "DisabledForegroundBrush", "AppDisabledForegroundBrush");
        Alias(resources, "ChatBackgroundBrush", "AppChatBackgroundBrush");
        Alias(resources, "QuestionInputBrush", "AppQuestionInputBackgroundBrush");
        Alias(resources, "OverlayButtonBrush", "AppOverlayButtonBackgroundBrush");
        Alias(resources, "TabSelectedBrush", "AppTabSelectedBackgroundBrush");
        Alias(resources, "BorderBrush", "AppButtonBorderBrush");

        Alias(resources, "InputBorderBrush", "AppInputBorderBrush");
        Alias(resources, "InputBackgroundBrush", "AppInputBackgroundBrush");
        Alias(resources, "SettingsWindowBackgroundBrush", "AppWindowBackgroundBrush");
        Alias(resources, "SettingsContentBackgroundBrush", "AppContentBackgroundBrush");
        Alias(resources, "SettingsHeaderBackgroundBrush", "AppHeaderBackgroundBrush");
        Alias(resources, "SettingsForegroundBrush", "AppForegroundBrush");
        Alias(resources, "SettingsMutedBrush", "AppMutedForegroundBrush");
        Alias(resources, "SettingsBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "SettingsButtonBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "SettingsButtonHoverBrush", "AppButtonHoverBackgroundBrush");
        Alias(resources, "SettingsButtonPressedBrush", "AppButtonPressedBackgroundBrush");
        Alias(resources, "SettingsNavSelectedBrush", "AppTabSelectedBackgroundBrush");
        Alias(resources, "SettingsInputBackgroundBrush", "AppInputBackgroundBrush");
    }

    private static void Alias(IResourceDictionary resources, string key, string sourceKey)
    {
        // Both keys end up referencing one object, so SetBrush's in-place recolor of the source
        // also changes the alias. A newly created source brush needs Alias to run again.
        resources[key] = resources[sourceKey];
    }

    /// <summary>
    /// A null config or a missing Theme value gives DefaultTheme after normalization.
    /// </summary>
    internal static string GetConfiguredTheme(JsonConfigStore config) =>
        NormalizeTheme(config?.GetString("Theme", DefaultTheme));

    /// <summary>
    /// Recolors an existing SolidColorBrush in place, so every holder of that object, alias keys
    /// included, updates. Any other existing value is replaced with a new brush.
    /// </summary>
    internal static void SetBrush(IResourceDictionary resources, string key, string color)
    {
        var brushColor = ToColor(color);
        if (resources.TryGetValue(key, out var existing)
            && existing is SolidColorBrush solidBrush)
        {
            solidBrush.Color = brushColor;
            return;
        }

        resources[key] = new SolidColorBrush(brushColor);
    }

    private static void SetTintBrush(IResourceDictionary resources, string key, string color, byte alpha)
    {
        var baseColor = ToColor(color);
        // The given alpha replaces the base color's own alpha; for example, #80FF0000 with alpha
        // 33 keeps pure red but at alpha 33.
        var tintColor = Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
        if (resources.TryGetValue(key, out var existing)
            && existing is SolidColorBrush solidBrush)
        {
            solidBrush.Color = tintColor;
            return;
        }

        resources[key] = new SolidColorBrush(tintColor);
    }

    private static void SetDouble(IResourceDictionary resources, string key, double value)
    {
        resources[key] = value;
    }

    /// <summary>
    /// Invalid input becomes black: NormalizeHexColor substitutes #000000 for wrong lengths, and a
    /// parse failure such as #GGGGGG is caught.
    /// </summary>
    private static Color ToColor(string color)
    {
        try
        {
            return Color.Parse(NormalizeHexColor(color, "#000000"));
        }
        catch
        {
            return Colors.Black;
        }
    }

    /// <summary>
    /// Checks only for a leading # and a total length of 7 or 9, not for hex digits. For example,
    /// "FF0000" becomes "#FF0000", while "#FFF" returns defaultValue.
    /// </summary>
    public static string NormalizeHexColor(string value, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;

        var color = value.StartsWith("#", StringComparison.Ordinal) ? value : "#" + value;
        return color.Length is 7 or 9 ? color : defaultValue;
    }

    /// <summary>
    /// Null becomes empty, so NormalizeHexColor returns the fallback; a fallback that itself cannot
    /// be parsed ends up black in ToColor.
    /// </summary>
    public static IBrush CreateBrush(string color, string fallback = "#000000")
    {
        return new SolidColorBrush(ToColor(NormalizeHexColor(color ?? string.Empty, fallback)));
    }

    /// <summary>
    /// Prefers the live resource so it matches what ApplyMainChromeAccents last set; otherwise
    /// builds a new brush from the saved icon color.
    /// </summary>
    internal static IBrush CreateConfiguredMainHeaderAccentBrush()
    {
        if (Application.Current?.Resources.TryGetValue("MainHeaderForegroundBrush", out var brush) == true
            && brush is IBrush appBrush)
        {
            return appBrush;
        }

        return CreateBrush(GetConfiguredMainIconColor(AppState.Config));
    }

    /// <summary>
    /// Same lookup order as the header accent brush, using AppButtonBorderBrush, which unified
    /// design overrides with the configured border color.
    /// </summary>
    internal static IBrush CreateConfiguredBorderBrush()
    {
        if (Application.Current?.Resources.TryGetValue("AppButtonBorderBrush", out var brush) == true
            && brush is IBrush appBrush)
        {
            return appBrush;
        }

        return CreateBrush(GetConfiguredBorderColor(AppState.Config));
    }

    internal static string GetConfiguredBorderColor(JsonConfigStore config) =>
        GetConfiguredColor(config, BorderColorConfigKey, GetDefaultInterfaceColor(GetConfiguredTheme(config)));

    internal static string GetConfiguredMainIconColor(JsonConfigStore config) =>
        GetConfiguredColor(config, MainIconColorConfigKey, GetDefaultInterfaceColor(GetConfiguredTheme(config)));

    /// <summary>
    /// Black for Light and white for Dark; this is the fallback for both the border and the icon
    /// color.
    /// </summary>
    internal static string GetDefaultInterfaceColor(string theme) =>
        NormalizeTheme(theme) == LightTheme ? "#000000" : DefaultBorderColor;

    /// <summary>
    /// Drops alpha and prints uppercase RRGGBB, a form TryNormalizeOpaqueHex accepts.
    /// </summary>
    internal static string ToOpaqueHex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Accepts exactly six hex digits after trimming and removing one optional leading #. For
    /// example, " abc123 " gives #ABC123, while an eight-digit value or "#FFF" is rejected with an
    /// empty result.
    /// </summary>
    internal static bool TryNormalizeOpaqueHex(string value, out string normalizedColor)
    {
        var color = (value ?? string.Empty).Trim();
        if (color.StartsWith("#", StringComparison.Ordinal))
            color = color[1..];

        if (color.Length != 6 || !color.All(Uri.IsHexDigit))
        {
            normalizedColor = string.Empty;
            return false;
        }

        normalizedColor = "#" + color.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// A null config or an invalid stored value returns the fallback.
    /// </summary>
    private static string GetConfiguredColor(JsonConfigStore config, string key, string fallback) =>
        TryNormalizeOpaqueHex(config?.GetString(key, string.Empty), out var color)
            ? color
            : fallback;

    /// <summary>
    /// Takes every field from ApplicationThemePalette's own default values.
    /// </summary>
    private static readonly ApplicationThemePalette DarkPalette = new();

    /// <summary>
    /// The non-unified Light palette; LegacyLightGrayPalette is derived from it.
    /// </summary>
    private static readonly ApplicationThemePalette LightPalette = new()
    {
        WindowBackground = "#FFFFFF",
        DialogBackground = "#FCFCFC",
        DialogHeaderBackground = "#FCFCFC",
        TrainingDialogBackground = "#FCFCFC",
        Foreground = "#000000",
        ButtonBackground = "#FFFFFF",
        ButtonBorder = "#E1E5EA",
        BottomControlBorder = "#E1E5EA",
        BottomControlHoverBackground = "#ECEFF3",
        BottomControlPressedBackground = "#D7DDE5",
        HeaderBackground = "#FFFFFF",
        SidebarBackground = "#F9FAFB",
        ContentBackground = "#F9FAFB",
        CardBackground = "#FFFFFF",
        InputBackground = "#FFFFFF",
        ButtonHoverBackground = "#ECEFF3",
        ButtonPressedBackground = "#E1E6EC",
        Accent = "#2563EB",
        AccentHover = "#1D4ED8",
        ChatBackground = "#FFFFFF",
        VoiceMessageBackground = "#FFE9C8",
        VoiceMessageText = "#000000",
        MicrophoneMessageBackground = "#FFD799",
        MicrophoneMessageText = "#000000",
        AiMessageBackground = "#FFFFFF",
        AiMessageText = "#000000",
        TranslationMessageBackground = "#DFF3EA",
        TranslationMessageText = "#123C2A",
        SystemMessageBackground = "#C93F3F",
        SystemMessageText = "#FFFFFF",
        QuestionInputBackground = "#FFFFFF",
        OverlayButtonBackground = "#FFFFFF",
        OverlayButtonForeground = "#20242A",
        OverlayButtonBorder = "#E1E5EA",
        MutedForeground = "#6B7280",
        ResizeHintForeground = "#666666",
        TabBackground = "#FFFFFF",
        TabForeground = "#20242A",
        TabSelectedBackground = "#F5F7FA",
        TabSelectedForeground = "#20242A",
        DisabledButtonBackground = "#E8E8E8",
        ActionButtonDisabledBackground = "#FFFFFF",
        DisabledButtonForeground = "#8A8A8A",
        DisabledButtonBorder = "#D0D0D0",
        DisabledButtonOpacity = 0.65,
        PositiveForeground = "#2F7D32",
        WarningForeground = "#A64B00",
        WarningBackground = "#FFF4D6",
        ErrorForeground = "#8A1F1F",
        SliderAccent = "#A0A0A0",
        SliderThumb = "#9C9C9C",
        SliderAccentHover = "#787878",
        SliderThumbPressed = "#666666",
        SliderTrack = "#B8B8B8",
        MainChromeBackground = "#FFFFFF",
        MainSidebarBlockBackground = "#FFFFFF",
        MainHeaderForeground = "#111827",
        MainHeaderNeutralAccent = "#334155",
        MainHeaderAudioAccent = "#0369A1",
        MainHeaderAudioIcon = "#0369A1",
        MainHeaderAnswerAccent = "#6D28D9",
        MainHeaderStartAccent = "#047857",
        MainHeaderShotAccent = "#7C3AED"
    };
    /// <summary>
    /// Copies LightPalette and overrides only the fields listed; unlisted fields, such as Accent,
    /// keep their Light values.
    /// </summary>
    private static readonly ApplicationThemePalette LegacyLightGrayPalette = LightPalette with
    {
        WindowBackground = "#F7F7F7",
        DialogBackground = "#FCFCFC",
        DialogHeaderBackground = "#FCFCFC",
        TrainingDialogBackground = "#FCFCFC",
        ContentBackground = "#F1F1F1",
        CardBackground = "#FFFFFF",
        HeaderBackground = "#E4E4E4",
        ButtonBorder = "#D1D5DB",
        ChatBackground = "#F7F7F7",
        VoiceMessageBackground = "#E0E0E0",
        MicrophoneMessageBackground = "#CFCFCF",
        AiMessageBackground = "#EAEAEA",
        AiMessageText = "#000000",
        TranslationMessageBackground = "#E4E4E4",
        TranslationMessageText = "#000000",
        SystemMessageBackground = "#D9534F",
        SystemMessageText = "#FFFFFF",
        QuestionInputBackground = "#FFFFFF",
        TabSelectedBackground = "#DADADA"
    };

}
