using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Applies Velbedex-specific resources, styles and Fluent accent colors. Every member is a no-op
/// when another domain is active, apart from the cursor resource.
/// </summary>
internal static class VelbedexThemeService
{
    internal static bool IsEnabled => ClientDomainSettings.CurrentDomain == Models.Domain.VELBEDEX;

    /// <summary>
    /// The hand cursor is created lazily, only once and only if a non-Velbedex domain needs it.
    /// </summary>
    private static readonly Lazy<Cursor> HandCursor = new(() => new Cursor(StandardCursorType.Hand));

    /// <summary>
    /// Velbedex keeps the default arrow cursor on interactive elements. Other domains get the hand
    /// cursor.
    /// </summary>
    public static Cursor InteractionCursor => IsEnabled
        ? Cursor.Default
        : HandCursor.Value;

    public static void Initialize(Application application)
    {
        // This is set before the domain check, so the InteractionCursor resource exists for every
        // domain.
        application.Resources["InteractionCursor"] = InteractionCursor;
        if (!IsEnabled)
            return;

        // Every window frame radius key is overridden to square corners, so a style that picks any
        // of these radii gets 0.
        foreach (var radius in new[] { 0, 4, 8, 14 })
            application.Resources[$"WindowFrameRadius{radius}"] = new CornerRadius(0);

        application.Resources["WindowFrameThickness2"] = new Thickness(1);
        application.Resources["ChoiceCardRadius"] = new CornerRadius(6);
        application.Resources["ChoiceCardBorderThickness"] = new Thickness(1);
        foreach (var margin in new[] { 8, 12, 14, 16 })
            application.Resources[$"DialogInset{margin}"] = new Thickness(margin == 8 ? 6 : 8);
        foreach (var gap in new[] { 16, 18, 22 })
            application.Resources[$"AuthFieldGap{gap}"] = new Thickness(0, 0, 0, 8);
        application.Resources["AuthWindowWidth"] = 400d;
        // NaN leaves the height unset so that SizeToContent.Height can size auth windows to their
        // content.
        application.Resources["AuthWindowHeight"] = double.NaN;
        application.Resources["RegistrationWindowHeight"] = double.NaN;
        application.Resources["AuthWindowSizing"] = SizeToContent.Height;
        // Single() throws unless exactly one FluentTheme is registered in application styles.
        var fluentTheme = application.Styles.OfType<FluentTheme>().Single();
        fluentTheme.DensityStyle = DensityStyle.Compact;
        fluentTheme.Palettes[ThemeVariant.Light] = new ColorPaletteResources
        {
            Accent = Color.Parse(VelbedexThemePalette.Light.Accent)
        };
        fluentTheme.Palettes[ThemeVariant.Dark] = new ColorPaletteResources
        {
            Accent = Color.Parse(VelbedexThemePalette.Dark.Accent)
        };
    }

    /// <summary>
    /// This is idempotent. The "velbedex" class marks a window that already has the font and the
    /// Controls.axaml styles, so calling it again never adds the include twice.
    /// </summary>
    public static void Apply(Window window)
    {
        if (!IsEnabled || window.Classes.Contains("velbedex"))
            return;

        window.Classes.Add("velbedex");
        window.SetCurrentValue(
            global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
            new FontFamily("fonts:Inter#Inter"));
        // The avares URI is built from the running assembly name, so the theme file must be
        // embedded as an Avalonia resource in that assembly.
        var uri = new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Themes/Velbedex/Controls.axaml");
        window.Styles.Add(new StyleInclude(uri) { Source = uri });
    }

    /// <summary>
    /// Call this again after each theme switch with the matching palette, because the brushes are
    /// rebuilt from its strings.
    /// </summary>
    public static void ApplyControlPalette(IResourceDictionary resources, ApplicationThemePalette palette)
    {
        if (!IsEnabled)
            return;
        resources["VelbedexControlBackgroundBrush"] = new SolidColorBrush(
            Color.Parse(palette.ButtonBackground));
        resources["VelbedexControlBorderBrush"] = new SolidColorBrush(
            Color.Parse(palette.ButtonBorder));
        resources["VelbedexModelQualityLowBrush"] = new SolidColorBrush(
            Color.Parse(palette.ModelQualityLowForeground));
    }
}
