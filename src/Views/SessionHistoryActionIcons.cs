/*
 * Builds the content for session-history action buttons: a localized icon-and-label layout, and an
 * icon-only copy button. Both use CreatePath, which makes the icon's stroke follow the owning
 * button's foreground. Each label is looked up by translation key and also set as the button's
 * automation name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using ChatWindow.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

internal static class SessionHistoryActionIcons
{
    public static void SetLabeledContent(Button button, string translationKey, string path) => UiSafe.Do(button, () =>
    {
        // The same localized string is both shown and used as the accessible name, so they cannot
        // drift apart.
        var label = TranslationManager.GetUiTranslation(translationKey);
        AutomationProperties.SetName(button, label);
        button.Content = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                CreatePath(button, path),
                new TextBlock { Text = label, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center }
            }
        };
    });

    public static Button CopyButton(System.Action copy)
    {
        // The content is icon-only, so the automation name set below is the button's only text.
        var button = new Button { Classes = { "history-copy" } };
        button.Content = CreatePath(
            button,
            "M8,3 H5 A2,2 0 0 0 3,5 V16 H5 M9,8 H19 A2,2 0 0 1 21,10 V20 A2,2 0 0 1 19,22 H9 A2,2 0 0 1 7,20 V10 A2,2 0 0 1 9,8 Z");
        AutomationProperties.SetName(button, TranslationManager.GetUiTranslation("history_copy_session"));
        button.Click += (_, _) => copy();
        return button;
    }

    public static Path CreatePath(Button owner, string path)
    {
        // An invalid path string makes Geometry.Parse throw here. Uniform stretch fits any
        // geometry into the 16x16 box, and only the stroke is drawn.
        var icon = new Path
        {
            Data = Geometry.Parse(path), StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            Width = 16, Height = 16, Stretch = Stretch.Uniform
        };
        // The binding recolors the icon whenever styles or states change the button's foreground.
        icon.Bind(Path.StrokeProperty, owner.GetObservable(TemplatedControl.ForegroundProperty));
        return icon;
    }
}
