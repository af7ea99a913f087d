/*
 * Builds a rounded, bordered card for one session. The header centres the start–end clock range
 * and can hold a copy button on the right. Below it, each entry is added in order: screenshots
 * become screenshot views wired to the open and copy callbacks, and other entries become message
 * views. Only the message views are kept, so UpdateFontSize resizes their text and leaves
 * screenshots unchanged.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistorySessionView : Border
{
    /// <summary>
    /// This list holds only message views, in entry order, and never screenshot views.
    /// </summary>
    private readonly List<SessionHistoryMessageView> _messageViews;

    public SessionHistorySessionView(
        SessionHistorySessionReference reference,
        Action<string> openScreenshot,
        Action<string> copyScreenshot,
        double fontSize = 14,
        ApplicationThemePalette? themePalette = null,
        Action? copySession = null,
        bool selected = false)
    {
        _messageViews = new List<SessionHistoryMessageView>();

        // When no palette is passed, the palette configured for session history is used.
        var resolvedThemePalette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        var session = reference.Session;

        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(18);
        Background = ApplicationThemeService.CreateBrush(resolvedThemePalette.ContentBackground);
        // A selected card gets the accent border here and an extra shadow ring below, so it stands
        // out from unselected cards.
        BorderBrush = ApplicationThemeService.CreateBrush(selected ? resolvedThemePalette.AccentHover : resolvedThemePalette.ButtonBorder);
        BorderThickness = new Thickness(1);
        if (selected)
        {
            BoxShadow = BoxShadows.Parse("0 0 0 2 #333B82F6");
        }

        var content = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The two equal star columns on either side keep the time centred whether or not the copy
        // button fills the right column.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var timeText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = ApplicationThemeService.CreateBrush(resolvedThemePalette.MutedForeground)
        };

        // Both start and end are formatted against the same reference.Date.
        var start = SessionHistorySessionTimeFormatter.FormatClock(reference.Date, session.Start);
        var end = SessionHistorySessionTimeFormatter.FormatClock(reference.Date, session.End);
        UiSafe.Do(timeText, () => timeText.Text = $"{start} — {end}");
        Grid.SetColumn(timeText, 1);
        header.Children.Add(timeText);

        // Without a copySession callback the header has no copy button.
        if (copySession is not null)
        {
            var copyButton = SessionHistoryActionIcons.CopyButton(copySession);
            copyButton.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(copyButton, 2);
            header.Children.Add(copyButton);
        }

        content.Children.Add(header);

        foreach (var entry in session.Entries)
        {
            if (entry.IsScreenshot)
            {
                var view = new SessionHistoryScreenshotView(entry.ScreenshotPath);
                view.ScreenshotRequested += openScreenshot;
                view.ScreenshotCopyRequested += copyScreenshot;
                content.Children.Add(view);
                // Screenshot entries skip message view creation, so they are not added to
                // _messageViews.
                continue;
            }

            var messageView = new SessionHistoryMessageView(entry, fontSize, resolvedThemePalette);
            _messageViews.Add(messageView);
            content.Children.Add(messageView);
        }

        Child = content;
    }

    public void UpdateFontSize(double fontSize)
    {
        foreach (var view in _messageViews)
        {
            view.UpdateFontSize(fontSize);
        }

        // The measure is invalidated so the card lays itself out again for the new text sizes.
        InvalidateMeasure();
    }
}
