/*
 * Builds a rounded, bordered card for one day of session history, with one session view per
 * session stacked vertically. Each view is indexed by its session index, so later calls can resize
 * every view or scroll a chosen one into view. Font changes pass to each child view and then force
 * a new layout pass.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryDayView : Border
{
    /// <summary>
    /// Keyed by session index. Dictionary.Add throws on a repeated key, so every session in a day
    /// must have a distinct index.
    /// </summary>
    private readonly Dictionary<int, SessionHistorySessionView> _sessionViews = [];

    internal double CurrentFontSize { get; private set; } = 14;

    public SessionHistoryDayView(
        IReadOnlyList<SessionHistorySessionReference> sessions,
        Action<string> openScreenshot,
        Action<string> copyScreenshot,
        double fontSize = 14,
        ApplicationThemePalette? themePalette = null,
        Action<SessionHistorySessionReference>? copySession = null,
        int? selectedSessionIndex = null)
    {
        CurrentFontSize = fontSize;
        var effectiveThemePalette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        CornerRadius = new CornerRadius(16);
        Padding = new Thickness(24);
        Background = ApplicationThemeService.CreateBrush(effectiveThemePalette.CardBackground, "#000000");
        BorderBrush = ApplicationThemeService.CreateBrush(effectiveThemePalette.ButtonBorder, "#000000");
        BorderThickness = new Thickness(1);
        HorizontalAlignment = HorizontalAlignment.Stretch;

        var stackPanel = new StackPanel
        {
            Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        foreach (var session in sessions)
        {
            // The copy callback captures this local, so each view's callback copies its own
            // session.
            var sessionReference = session;
            var sessionView = new SessionHistorySessionView(
                sessionReference,
                openScreenshot,
                copyScreenshot,
                fontSize,
                effectiveThemePalette,
                copySession is null ? null : () => copySession(sessionReference),
                sessionReference.SessionIndex == selectedSessionIndex);

            _sessionViews.Add(session.SessionIndex, sessionView);
            stackPanel.Children.Add(sessionView);
        }

        Child = stackPanel;
    }

    public void UpdateFontSize(double fontSize)
    {
        CurrentFontSize = fontSize;
        foreach (var sessionView in _sessionViews.Values)
        {
            sessionView.UpdateFontSize(fontSize);
        }

        // Children change size with the font, so this card's layout must be measured again.
        InvalidateMeasure();
    }

    public bool BringSessionIntoView(int sessionIndex)
    {
        if (!_sessionViews.TryGetValue(sessionIndex, out var sessionView))
        {
            // False tells the caller that this day holds no session with that index.
            return false;
        }

        sessionView.BringIntoView();
        return true;
    }
}
