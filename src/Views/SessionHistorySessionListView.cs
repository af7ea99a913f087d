/*
 * Shows a list of session rows, newest first, where each row has a select button and a copy
 * button, and tracks which date or single session is highlighted. SetSessions rebuilds the rows
 * and the lookup keyed by date and session index, then reapplies the stored selection. Select
 * stores the date and optional index before touching the UI, so a selection made before any rows
 * exist still applies on the next rebuild. Clicking a row's select button highlights it without
 * scrolling and then raises SessionSelected. The copy button raises CopyRequested with the same
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SessionHistorySessionListView : UserControl
{
    /// <summary>
    /// Rows are keyed by date and session index. A repeated key replaces the earlier entry here,
    /// but both rows stay in the panel.
    /// </summary>
    private readonly Dictionary<(DateOnly Date, int SessionIndex), Border> _buttons = new();
    /// <summary>
    /// Time strings are kept in panel order, so index 0 is the newest row.
    /// </summary>
    private readonly List<string> _displayedSessionTimes = new();
    private DateOnly _selectedDate;
    /// <summary>
    /// Null highlights every session on _selectedDate. A value highlights only that session.
    /// </summary>
    private int? _selectedSessionIndex;

    public SessionHistorySessionListView()
    {
        InitializeComponent();
        UiSafe.Do(SessionsTitle, () => SessionsTitle.Text = TranslationManager.GetUiTranslation("history_sessions"));
    }

    internal event Action<SessionHistorySessionReference>? SessionSelected;

    internal event Action<SessionHistorySessionReference>? CopyRequested;

    /// <summary>
    /// This counts distinct keys, so it can be lower than the number of panel children.
    /// </summary>
    internal int ItemCount => _buttons.Count;

    internal IReadOnlyList<string> DisplayedSessionTimes => _displayedSessionTimes;

    internal DateOnly SelectedDate => _selectedDate;

    internal int? SelectedSessionIndex => _selectedSessionIndex;

    internal void SetDocument(SessionHistoryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        SetSessions(document.Sessions);
    }

    internal void SetScrollHeight(double height)
    {
        SessionsScrollViewer.MaxHeight = height;
    }

    internal void SetSessions(IEnumerable<SessionHistorySessionReference> sessions)
    {
        UiSafe.Do(this, new Action(delegate
        {
            _buttons.Clear();
            _displayedSessionTimes.Clear();
            SessionsPanel.Children.Clear();

            // Rows are ordered by newest timestamp first. For equal timestamps, indexes 2 and 1
            // show with 2 above 1.
            var sorted = sessions
                .OrderByDescending(SessionHistorySessionTimeFormatter.GetTimestamp)
                .ThenByDescending(reference => reference.SessionIndex)
                .ToList();

            foreach (var reference in sorted)
            {
                var displayTime = SessionHistorySessionTimeFormatter.Format(reference);
                var button = CreateSessionRow(reference, displayTime);
                _buttons[(reference.Date, reference.SessionIndex)] = button;
                _displayedSessionTimes.Add(displayTime);
                SessionsPanel.Children.Add(button);
            }

            // The count comes from the sorted list, so it includes repeated keys.
            SessionCountText.Text = sorted.Count.ToString(CultureInfo.InvariantCulture);
            // The stored selection is reapplied to the new rows without scrolling.
            UpdateSelection(scrollIntoView: false);
        }));
    }

    public void SelectDate(DateOnly date, bool bringIntoView = true)
    {
        Select(date, sessionIndex: null, bringIntoView);
    }

    public void Select(DateOnly date, int? sessionIndex, bool bringIntoView = true)
    {
        // The fields are set before the UI update, so a later SetSessions call reapplies this
        // selection.
        _selectedDate = date;
        _selectedSessionIndex = sessionIndex;

        UiSafe.Do(this, new Action(delegate
        {
            UpdateSelection(bringIntoView);
        }));
    }

    private Border CreateSessionRow(SessionHistorySessionReference reference, string displayTime)
    {
        var timeText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text takes the Foreground of the enclosing Button, so any style that changes the
        // button's colour, such as the "selected" class, also recolours the time.
        timeText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            Mode = BindingMode.Default,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button)
            }
        });
        UiSafe.Do(timeText, () => timeText.Text = displayTime);

        var selectButton = new Button
        {
            Classes = { "history-session" },
            Content = timeText
        };
        // The click highlights the row without scrolling and only then notifies listeners, so
        // handlers already see the updated selection.
        selectButton.Click += delegate
        {
            Select(reference.Date, reference.SessionIndex, bringIntoView: false);
            SessionSelected?.Invoke(reference);
        };

        var copyButton = SessionHistoryActionIcons.CopyButton(() => CopyRequested?.Invoke(reference));
        DockPanel.SetDock(copyButton, Dock.Right);

        // The copy button is added first and docked right, so the select button, added last, fills
        // the remaining width. UpdateSelection expects the select button at child index 1.
        var row = new DockPanel();
        row.Children.Add(copyButton);
        row.Children.Add(selectButton);

        return new Border
        {
            Classes = { "history-session-row" },
            Child = row
        };
    }

    /// <summary>
    /// Marks the rows of the selected date, or only the selected session when one is chosen, and
    /// optionally scrolls the first marked row into view.
    /// </summary>
    private void UpdateSelection(bool scrollIntoView)
    {
        Border? first = null;
        foreach (var ((date, sessionIndex), row) in _buttons)
        {
            // With no session index, every row of the date matches. With index 3, only the row
            // with that date and index 3 matches.
            var selected = date == _selectedDate
                && (_selectedSessionIndex is null || _selectedSessionIndex == sessionIndex);
            SetClass(row, "selected", selected);
            // Matches only a DockPanel with exactly two children whose second child is a Button,
            // which is the layout CreateSessionRow builds.
            if (row.Child is DockPanel { Children: [_, Button selectButton] })
                SetClass(selectButton, "selected", selected);
            // Dictionary order is not panel order, so the smallest panel index is compared to pick
            // the topmost marked row.
            if (selected && (first is null || SessionsPanel.Children.IndexOf(row) < SessionsPanel.Children.IndexOf(first)))
                first = row;
        }
        if (scrollIntoView)
            first?.BringIntoView();
    }

    /// <summary>
    /// The class is added only when absent so it is never duplicated. Removing a missing class does
    /// nothing.
    /// </summary>
    private static void SetClass(Control control, string className, bool enabled)
    {
        if (enabled)
        {
            if (!control.Classes.Contains(className))
            {
                control.Classes.Add(className);
            }
        }
        else
        {
            control.Classes.Remove(className);
        }
    }
}
