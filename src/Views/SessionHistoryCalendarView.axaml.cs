/*
 * Draws a month grid of day buttons for picking session dates, and it works in two modes. In
 * browse mode, fed by SetDates, only dates in the available set can be clicked. Navigation in that
 * mode stays between the earliest and latest available months, and the control keeps its own
 * selection. Once SetRangeMonth has been called, _range is non-null and the control only displays
 * a range managed elsewhere: every day can be clicked, the arrows raise RangeMonthRequested
 * instead of moving, and clicks just raise DateSelected. Every state change ends in
 * RebuildCalendar, which recreates all the cells.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

public partial class SessionHistoryCalendarView : UserControl
{
    private readonly HashSet<DateOnly> _availableDates = [];
    private CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Null means browse mode. Any non-null value switches to range mode, even when both endpoints
    /// are null.
    /// </summary>
    private (DateOnly? Start, DateOnly? End)? _range;
    private DateOnly _selectedDate;
    private DateOnly _visibleMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public SessionHistoryCalendarView()
    {
        InitializeComponent();
        PreviousMonthButton.Click += (_, _) => ChangeMonth(-1);
        NextMonthButton.Click += (_, _) => ChangeMonth(1);
        SetWeekdays();
        RebuildCalendar();
    }

    public event Action<DateOnly>? DateSelected;

    internal DateOnly SelectedDate => _selectedDate;
    internal DateOnly DisplayedMonth => _visibleMonth;
    internal int AvailableDateCount => _availableDates.Count;
    internal event Action<int>? RangeMonthRequested;

    public void SetDates(IEnumerable<DateOnly> dates, DateOnly selectedDate)
    {
        _availableDates.Clear();
        foreach (var date in dates)
            _availableDates.Add(date);

        // Falls back to the latest available date. With an empty set this yields
        // default(DateOnly), and the check below then leaves the visible month unchanged.
        _selectedDate = _availableDates.Contains(selectedDate)
            ? selectedDate
            : _availableDates.Order().LastOrDefault();
        if (_selectedDate != default)
            _visibleMonth = StartOfMonth(_selectedDate);
        RebuildCalendar();
    }

    internal void SetRangeMonth(
        DateOnly month,
        DateOnly? start,
        DateOnly? end,
        CultureInfo culture,
        bool showPrevious,
        bool showNext)
    {
        if (!_culture.Equals(culture))
        {
            _culture = culture;
            SetWeekdays();
        }

        _range = (start, end);
        _visibleMonth = StartOfMonth(month);
        PreviousMonthButton.IsVisible = showPrevious;
        NextMonthButton.IsVisible = showNext;
        RebuildCalendar();
    }

    private void SetWeekdays()
    {
        WeekdaysGrid.Children.Clear();
        var format = _culture.DateTimeFormat;
        for (var index = 0; index < 7; index++)
        {
            // Rotates the labels so they start from the culture's first weekday. With Monday (1)
            // first, index 6 gives (1+6)%7 = 0, so Sunday comes last.
            var day = (DayOfWeek)(((int)format.FirstDayOfWeek + index) % 7);
            var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            label.Classes.Add("history-muted");
            UiSafe.Do(label, () => label.Text = format.GetShortestDayName(day));
            WeekdaysGrid.Children.Add(label);
        }
    }

    public void SelectDate(DateOnly date)
    {
        if (!_availableDates.Contains(date)) return;
        _selectedDate = date;
        _visibleMonth = StartOfMonth(date);
        RebuildCalendar();
    }

    private void ChangeMonth(int monthDelta)
    {
        if (_range is not null)
        {
            RangeMonthRequested?.Invoke(monthDelta);
            return;
        }

        var next = _visibleMonth.AddMonths(monthDelta);
        if (!CanDisplayMonth(next)) return;
        _visibleMonth = next;
        RebuildCalendar();
    }

    private void RebuildCalendar()
    {
        UiSafe.Do(this, () =>
        {
            MonthTitle.Text = _visibleMonth.ToDateTime(TimeOnly.MinValue).ToString("MMMM yyyy", _culture);
            DaysGrid.Children.Clear();

            // Counts the blank cells before day 1. For a month starting on Wednesday (3) with
            // weeks starting on Monday (1), (3-1+7)%7 = 2 leading blanks.
            var offset = ((int)_visibleMonth.DayOfWeek - (int)_culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            var daysInMonth = DateTime.DaysInMonth(_visibleMonth.Year, _visibleMonth.Month);
            // Range mode always uses 42 cells (six rows), which covers the worst case of 6 blanks
            // plus 31 days. Browse mode rounds up to whole weeks, e.g. offset 2 plus 31 days is
            // 33, and (33+6)/7*7 = 35 cells, or five rows.
            var cellCount = _range is not null ? 42 : (offset + daysInMonth + 6) / 7 * 7;
            DaysGrid.Rows = cellCount / 7;
            for (var index = 0; index < cellCount; index++)
            {
                var day = index - offset + 1;
                DaysGrid.Children.Add(day < 1 || day > daysInMonth
                    ? new Border()
                    : CreateDayButton(_visibleMonth.AddDays(day - 1)));
            }

            // The MinValue and MaxValue comparisons keep AddMonths from stepping outside
            // DateOnly's range. In range mode the limits otherwise come from the button visibility
            // set by SetRangeMonth.
            PreviousMonthButton.IsEnabled =
                _visibleMonth > DateOnly.MinValue && (_range is not null || CanDisplayMonth(_visibleMonth.AddMonths(-1)));
            NextMonthButton.IsEnabled =
                _visibleMonth < StartOfMonth(DateOnly.MaxValue) && (_range is not null || CanDisplayMonth(_visibleMonth.AddMonths(1)));
        });
    }

    private Button CreateDayButton(DateOnly date)
    {
        // In range mode every day is clickable. In browse mode only days that have sessions can be
        // clicked.
        var enabled = _range is not null || _availableDates.Contains(date);
        var button = new Button { IsEnabled = enabled, Tag = date };
        button.Classes.Add("calendar-day");
        if (enabled)
        {
            if (_range is null) button.Classes.Add("available");
            button.Click += (_, _) =>
            {
                // In range mode the click only reports the date, and the highlighting changes only
                // when SetRangeMonth is called again with new endpoints.
                if (_range is not null)
                {
                    DateSelected?.Invoke(date);
                    return;
                }
                _selectedDate = date;
                _visibleMonth = StartOfMonth(date);
                RebuildCalendar();
                DateSelected?.Invoke(date);
            };
        }
        // Marks days strictly between both endpoints. If either endpoint is null, no day gets the
        // "range" class.
        button.Classes.Set("range", _range is { Start: { } start, End: { } end } && date > start && date < end);
        var selected = _range is { } range
            ? date == range.Start || date == range.End
            : date == _selectedDate;
        button.Classes.Set("selected", selected);
        button.Classes.Set("range-endpoint", _range is not null && selected);
        UiSafe.Do(button, () => button.Content = date.Day.ToString(CultureInfo.InvariantCulture));
        return button;
    }

    private bool CanDisplayMonth(DateOnly month)
    {
        // With no available dates, browse-mode navigation to every month is refused.
        if (_availableDates.Count == 0) return false;
        var start = StartOfMonth(month);
        var first = StartOfMonth(_availableDates.Min());
        var last = StartOfMonth(_availableDates.Max());
        return start >= first && start <= last;
    }

    private static DateOnly StartOfMonth(DateOnly date) => new(date.Year, date.Month, 1);
}
