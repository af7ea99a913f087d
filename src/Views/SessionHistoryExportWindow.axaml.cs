/*
 * Runs a three-step dialog (period, then companies, then sessions) that exports part of the local
 * session history as a document, a clipboard text or an archive. All sessions are copied from the
 * document once, filtered by the inclusive date range in FromPicker and ToPicker into
 * _periodSessions, and the ticks on later steps are kept as exclusions in two hash sets. ShowStep
 * rebuilds the checkboxes from those sets on each step change, and ExportAsync applies both sets
 * to _periodSessions. The two date pickers hold the range, and the calendar months beside them are
 * redrawn from the picker values.
 */
using System.Diagnostics.CodeAnalysis;

namespace Melvalin.Avalonia.Views;

using System.Linq;

using System.Globalization;


using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Input.Platform;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Platform.Storage;
using global::Avalonia.Styling;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

using ChatWindow.Localization;

public partial class SessionHistoryExportWindow : ProtectedWindow
{
    /// <summary>
    /// Every session in the document, copied once in the constructor; date filtering and the
    /// all-dates button both read from this array.
    /// </summary>
    private readonly SessionHistorySessionReference[] _sessions;

    /// <summary>
    /// Holds company keys from SessionHistoryExportContent.CompanyKey, compared with
    /// OrdinalIgnoreCase here, as grouping does.
    /// </summary>
    private readonly HashSet<string> _excludedCompanies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sessions unticked on the sessions step, matched by the reference type's default equality.
    /// UpdatePeriod clears it whenever the range changes.
    /// </summary>
    private readonly HashSet<SessionHistorySessionReference> _excludedSessions = [];

    /// <summary>
    /// Checkboxes of the step now shown; ShowStep clears and refills it, and SelectAll and the
    /// counts in RefreshButtons work only over it.
    /// </summary>
    private readonly List<CheckBox> _options = [];

    /// <summary>
    /// Sessions dated inside the inclusive From..To range. It is empty when either date is missing
    /// or From is after To, since the filter then matches nothing.
    /// </summary>
    private SessionHistorySessionReference[] _periodSessions;

    /// <summary>
    /// BackClicked and ContinueClicked move this by one, and the indicators compare it with &lt;
    /// and &gt;, so the enum values must stay consecutive and in step order.
    /// </summary>
    private Step _step;

    /// <summary>
    /// True while ExportAsync runs; buttons, the selection panel and Escape are all blocked until
    /// its finally block resets it.
    /// </summary>
    private bool _exporting;

    /// <summary>
    /// First day of the month shown in the first calendar; the second calendar shows the month
    /// after it.
    /// </summary>
    private DateOnly _rangeMonth;

    /// <summary>
    /// Whether the calendar card is wide enough to show two months.
    /// </summary>
    private bool _twoRangeMonths;

    /// <summary>
    /// Set while SetRange writes both pickers, so the picker change events don't each recompute the
    /// period from a half-written range; SetRange then recomputes once itself.
    /// </summary>
    private bool _updatingDates;

    /// <summary>
    /// The picker index is cast straight to the enum, so the item order set in ApplyTranslations
    /// must match the enum's numbering.
    /// </summary>
    private Melvalin.Avalonia.Services.SessionHistoryExportFormat Format => (Melvalin.Avalonia.Services.SessionHistoryExportFormat)FormatPicker.SelectedIndex;

    /// <summary>
    /// Opens with no sessions, today's date as the range and the light brushes, because a null
    /// theme variant is not Dark.
    /// </summary>
    public SessionHistoryExportWindow()
        : this(
            new SessionHistoryDocument(Array.Empty<SessionHistoryDay>()),
            DateOnly.FromDateTime(DateTime.Today),
            null)
    {
    }

    /// <summary>
    /// Opens on the period step with the day selected in the history window as the range.
    /// </summary>
    internal SessionHistoryExportWindow(
        SessionHistoryDocument document,
        DateOnly selectedDate,
        ThemeVariant? requestedThemeVariant)
    {
        _sessions = document.Sessions.ToArray();
        _periodSessions = [];
        InitializeComponent();
        // The dialog is a window of its own, so it gets the history window's brushes for the same
        // light or dark variant.
        SessionHistoryThemeService.Apply(this, requestedThemeVariant == ThemeVariant.Dark ? "Dark" : "Light");
        ApplyTranslations();
        CloseExportButton.Click += CloseClicked;
        KeyDown += HandleKeyDown;
        FormatPicker.SelectionChanged += HandleFormatChanged;
        SelectAllButton.Click += SelectAllClicked;
        SelectNoneButton.Click += SelectNoneClicked;
        BackButton.Click += BackClicked;
        ContinueButton.Click += ContinueClicked;
        // The calendar handlers and _rangeMonth are set up before SetRange fills both pickers and
        // computes the first period.
        ConfigureRangeCalendar(selectedDate);
        SetRange(selectedDate, selectedDate, true);
        ShowStep();
    }

    /// <summary>
    /// Recomputes the period from the pickers, then clears both exclusion sets so that ticks chosen
    /// for an older range can't carry over into a new one.
    /// </summary>
    private void UpdatePeriod()
    {
        var from = FromPicker.SelectedDate;
        var to = ToPicker.SelectedDate;
        _periodSessions = [];
        if (from is not null && to is not null)
        {
            var first = DateOnly.FromDateTime(from.Value);
            // FromDateTime drops the time part; SetRange writes the pickers at midnight, so the
            // range compares whole days.
            var last = DateOnly.FromDateTime(to.Value);
            _periodSessions = _sessions
                .Where(session => session.Date >= first && session.Date <= last)
                .ToArray();
        }
        _excludedCompanies.Clear();
        _excludedSessions.Clear();
        RefreshRangeCalendar();
        // The checks run in order: no start, no end, reversed range, empty range, then a count.
        // For example, a start with no end shows choose_end_date, and 12 sessions in range shows
        // session_count with 12.
        UiSafe.Do(PeriodSummary, () => PeriodSummary.Text = from is null
            ? Tr("period")
            : to is null
                ? Tr("choose_end_date")
                : from.Value > to.Value
                    ? Tr("invalid_period")
                    : _periodSessions.Length == 0
                        ? Tr("no_sessions")
                        : Tr("session_count", _periodSessions.Length));
        RefreshButtons();
    }

    /// <summary>
    /// Sets panel visibility and step indicators, then rebuilds the checkboxes for the current step
    /// from _periodSessions and the exclusion sets.
    /// </summary>
    private void ShowStep()
    {
        UiSafe.Do(this, () =>
        {
            StepTitle.Text = Tr(_step switch
            {
                Step.Period => "period",
                Step.Companies => "companies",
                _ => "sessions",
            });
            PeriodPanel.IsVisible = _step == Step.Period;
            SelectionPanel.IsVisible = _step != Step.Period;
            CompanyOptionsPanel.IsVisible = _step == Step.Companies;
            OptionsPanel.IsVisible = _step == Step.Sessions;
            FormatPanel.IsVisible = _step == Step.Sessions;
            StatusText.IsVisible = false;
            UpdateStepIndicator(PeriodStep, PeriodStepNumber, PeriodStepValue, Step.Period);
            UpdateStepIndicator(CompaniesStep, CompaniesStepNumber, CompaniesStepValue, Step.Companies);
            UpdateStepIndicator(SessionsStep, SessionsStepNumber, SessionsStepValue, Step.Sessions);
        });
        // Old checkboxes are dropped first, so the button state and counts refer only to the
        // options of this step.
        _options.Clear();
        OptionsPanel.Children.Clear();
        CompanyOptionsPanel.Children.Clear();
        if (_step != Step.Period)
        {
            // Grouping and sorting ignore case, so names whose company keys differ only in case
            // fall into one company entry.
            var companies = _periodSessions
                .GroupBy(reference => SessionHistoryExportContent.CompanyKey(reference.Session.SessionName), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var company in companies)
            {
                var companyName = SessionHistoryExportContent.CompanyLabel(company.Key);
                // The companies step gets one checkbox per company, with its session count docked
                // to the right, and nothing else.
                if (_step == Step.Companies)
                {
                    var countBadge = OptionText(company.Count().ToString(CultureInfo.InvariantCulture), muted: true);
                    DockPanel.SetDock(countBadge, Dock.Right);
                    var label = OptionText(companyName);
                    label.FontWeight = FontWeight.SemiBold;
                    var content = new DockPanel();
                    content.Children.Add(countBadge);
                    content.Children.Add(label);
                    AddOption(CompanyOptionsPanel, content, company.Key, _excludedCompanies);
                    continue;
                }
                // Companies unticked on the previous step are left out of the sessions step
                // entirely, so their sessions are neither shown nor counted.
                if (_excludedCompanies.Contains(company.Key))
                {
                    continue;
                }
                var badge = OptionText(companyName);
                badge.FontWeight = FontWeight.SemiBold;
                OptionsPanel.Children.Add(new Border { Classes = { "history-badge" }, Child = badge });
                foreach (var reference in company)
                {
                    var sessionName = OptionText(SessionHistorySessionTimeFormatter.Format(reference));
                    sessionName.FontWeight = FontWeight.Medium;
                    var ending = OptionText($"{Tr("session_end")} {reference.Session.End}", muted: true);
                    ending.FontSize = 12;
                    var content = new StackPanel { Spacing = 4 };
                    content.Children.Add(sessionName);
                    content.Children.Add(ending);
                    AddOption(OptionsPanel, content, reference, _excludedSessions);
                }
            }
        }
        RefreshButtons();
    }

    /// <summary>
    /// On the companies step, for example, the period indicator shows a check mark, companies shows
    /// 2 and is current, and sessions shows 3; numbers are marked reached up to the current step.
    /// </summary>
    private void UpdateStepIndicator(Border step, Border number, TextBlock value, Step target)
    {
        step.Classes.Set("current", _step == target);
        number.Classes.Set("reached", _step >= target);
        UiSafe.Do(value, () => value.Text = _step > target
            ? "✓"
            : ((int)target + 1).ToString(CultureInfo.InvariantCulture));
    }

    private static TextBlock OptionText(string text, bool muted = false)
    {
        var caption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        caption.Classes.Set("history-muted", muted);
        UiSafe.Do(caption, () => caption.Text = text);
        return caption;
    }

    /// <summary>
    /// Each checkbox starts ticked unless its value is in the exclusion set, so going back and
    /// forth keeps earlier choices. Toggling edits the shared set itself, not a copy.
    /// </summary>
    private void AddOption<T>(Panel host, Control caption, T value, HashSet<T> excluded)
    {
        var option = new CheckBox
        {
            Classes = { "history-option" },
            Content = caption,
            IsChecked = !excluded.Contains(value),
        };
        // The handler is attached after IsChecked is first set, so building the option doesn't
        // change the set.
        option.IsCheckedChanged += (_, _) =>
        {
            if (option.IsChecked == true)
            {
                excluded.Remove(value);
            }
            else
            {
                excluded.Add(value);
            }
            SetStatus(null);
            RefreshButtons();
        };
        _options.Add(option);
        host.Children.Add(option);
    }

    /// <summary>
    /// Each assignment fires the checkbox handler, which updates the exclusion set and refreshes
    /// the buttons once per box.
    /// </summary>
    private void SelectAll(bool selected)
    {
        foreach (var option in _options)
        {
            option.IsChecked = selected;
        }
    }

    /// <summary>
    /// On the period step Continue needs at least one session in range; on later steps it needs at
    /// least one ticked box. Every control that could change the selection is disabled during an
    /// export.
    /// </summary>
    private void RefreshButtons()
    {
        UiSafe.Do(this, () =>
        {
            BackButton.Content = _step == Step.Period ? TranslationManager.GetUiTranslation("cancel") : Tr("back");
            ContinueButton.Content = _step != Step.Sessions
                ? Tr("next")
                : Format == Melvalin.Avalonia.Services.SessionHistoryExportFormat.Clipboard
                    ? Tr("copy")
                    : Tr("save");
            ContinueButton.IsEnabled = !_exporting && (_step == Step.Period
                ? _periodSessions.Length > 0
                : _options.Any(option => option.IsChecked == true));
            BackButton.IsEnabled = !_exporting;
            CloseExportButton.IsEnabled = !_exporting;
            SelectionPanel.IsEnabled = !_exporting;
            if (_step != Step.Period)
            {
                // Passes the from date, the to date, the number of ticked boxes and the total
                // number of boxes, with dates in yyyy-MM-dd form.
                SelectionSummary.Text = Tr("selection_count",
                    FromPicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    ToPicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    _options.Count(option => option.IsChecked == true),
                    _options.Count);
            }
        });
    }

    /// <summary>
    /// Writes or copies the ticked sessions in the chosen format and reports the result in the
    /// status text. Any exception is logged and turned into a status message, so the caller only
    /// awaits.
    /// </summary>
    private async Task ExportAsync()
    {
        // Both dates are set here, because the sessions step is reached through a non-empty
        // period, and UpdatePeriod only fills _periodSessions when both dates are present.
        var from = DateOnly.FromDateTime(FromPicker.SelectedDate!.Value);
        var to = DateOnly.FromDateTime(ToPicker.SelectedDate!.Value);
        // Sessions keep the order of _periodSessions, not the grouped order shown on screen.
        // Companies are filtered again by key, because excluding a company doesn't add its
        // sessions to _excludedSessions.
        var selection = _periodSessions
            .Where(reference => !_excludedSessions.Contains(reference)
                && !_excludedCompanies.Contains(SessionHistoryExportContent.CompanyKey(reference.Session.SessionName)))
            .ToArray();
        var format = Format;
        _exporting = true;
        RefreshButtons();
        SetStatus(null);
        try
        {
            // The language is read at the moment of export, not when the window opens.
            var russian = TranslationManager.GetCurrentLanguageTag() == "ru";
            if (format == Melvalin.Avalonia.Services.SessionHistoryExportFormat.Clipboard)
            {
                // A missing clipboard throws here, and the catch below turns that into the error
                // status.
                var clipboard = Clipboard ?? throw new InvalidOperationException("Clipboard unavailable.");
                await clipboard.SetTextAsync(SessionHistoryExportContent.BuildText(
                    SessionHistoryExportContent.Build(from, to, selection, russian)));
                SetStatus(Tr("copied"));
                return;
            }
            // Archive uses zip; every other file format uses its enum member name in lower case as
            // the extension.
            var extension = format == Melvalin.Avalonia.Services.SessionHistoryExportFormat.Archive
                ? "zip"
                : format.ToString().ToLowerInvariant();
            var files = StorageProvider;
            var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Tr("title"),
                SuggestedFileName = $"session-history-{from:yyyy-MM-dd}-{to:yyyy-MM-dd}.{extension}",
                DefaultExtension = extension,
                FileTypeChoices =
                [
                    new FilePickerFileType(extension.ToUpperInvariant())
                    {
                        Patterns = ["*." + extension],
                    },
                ],
                ShowOverwritePrompt = true,
            });
            // A cancelled picker returns without a status; the finally block still re-enables the
            // buttons.
            if (file is null)
            {
                return;
            }
            var missingScreenshots = 0;
            using (file)
            {
                // Only destinations with a local file path can be written; other destinations
                // throw and end in the error status.
                var path = file.TryGetLocalPath()
                    ?? throw new IOException("The export destination has no local path.");
                SetStatus(Tr("preparing"));
                // The writing runs on a worker thread so the window stays responsive.
                // missingScreenshots is assigned inside the lambda and read only after the await.
                await Task.Run(() => SessionHistoryFileWriter.Write(path, true, output =>
                {
                    if (format == Melvalin.Avalonia.Services.SessionHistoryExportFormat.Archive)
                    {
                        missingScreenshots = SessionHistoryTransferArchive.Export(output, selection);
                    }
                    else
                    {
                        var paragraphs = SessionHistoryExportContent.Build(from, to, selection, russian);
                        SessionHistoryExportWriter.Write(output, format, paragraphs);
                    }
                }));
            }
            // Only the archive branch counts missing screenshots, so other formats always report
            // saved on success.
            SetStatus(missingScreenshots > 0 ? Tr("archive_missing", missingScreenshots) : Tr("saved"));
        }
        catch (Exception error)
        {
            LogHelper.Log("Export local session history failed: " + error.Message, error);
            // A FileNotFoundException gets its own screenshot message; every other failure shows
            // the general error text.
            SetStatus(Tr(error is FileNotFoundException ? "screenshot_unavailable" : "error"));
        }
        finally
        {
            _exporting = false;
            RefreshButtons();
        }
    }

    /// <summary>
    /// Null hides the status line; any other text shows it.
    /// </summary>
    private void SetStatus(string? text)
    {
        UiSafe.Do(StatusText, () =>
        {
            StatusText.Text = text;
            StatusText.IsVisible = text != null;
        });
    }

    /// <summary>
    /// Prefixes the key, so Tr("copy") looks up history_export_copy and fills in the arguments.
    /// </summary>
    private static string Tr(string key, params object[] args) =>
        TranslationManager.FormatUi("history_export_" + key, args);

    private void ApplyTranslations()
    {
        Title = Tr("title");
        ExportTitle.Text = Title;
        ExportDescription.Text = Tr("description");
        PeriodStepLabel.Text = Tr("period_step");
        CompaniesStepLabel.Text = TranslationManager.GetUiTranslation("history_companies");
        SessionsStepLabel.Text = TranslationManager.GetUiTranslation("history_sessions");
        PeriodTitle.Text = Tr("period");
        PeriodHint.Text = Tr("period_hint");
        FromLabel.Text = Tr("from");
        ToLabel.Text = Tr("to");
        AllDatesButton.Content = Tr("all_dates");
        SelectAllButton.Content = Tr("select_all");
        SelectNoneButton.Content = Tr("select_none");
        FormatLabel.Text = Tr("format");
        FormatHelp.Text = Tr("format_help");
        // This order defines the index-to-format mapping read by Format.
        FormatPicker.ItemsSource = new[] { "PDF (.pdf)", "TXT (.txt)", "DOC (.doc)", Tr("clipboard"), Tr("archive") };
        FormatPicker.SelectedIndex = 0;
    }

    private void CloseClicked(object? sender, RoutedEventArgs args)
    {
        Close(false);
    }

    private void HandleKeyDown(object? sender, KeyEventArgs args)
    {
        // Escape does nothing during an export, matching the disabled close button.
        if (args.Key == Key.Escape && !_exporting)
        {
            Close(false);
        }
    }

    private void HandleFormatChanged(object? sender, SelectionChangedEventArgs args)
    {
        // The archive format gets its own help text; the other formats share the general text.
        UiSafe.Do(FormatHelp, () => FormatHelp.Text = Tr(Format == Melvalin.Avalonia.Services.SessionHistoryExportFormat.Archive
            ? "archive_help"
            : "format_help"));
        SetStatus(null);
        RefreshButtons();
    }

    private void SelectAllClicked(object? sender, RoutedEventArgs args)
    {
        SelectAll(true);
    }

    private void SelectNoneClicked(object? sender, RoutedEventArgs args)
    {
        SelectAll(false);
    }

    /// <summary>
    /// On the first step Back acts as Cancel and closes the dialog.
    /// </summary>
    private void BackClicked(object? sender, RoutedEventArgs args)
    {
        if (_step == Step.Period)
        {
            Close(false);
            return;
        }
        _step--;
        ShowStep();
    }

    /// <summary>
    /// Continue advances the step, and on the last step it starts the export instead.
    /// </summary>
    private async void ContinueClicked(object? sender, RoutedEventArgs args)
    {
        if (_step == Step.Sessions)
        {
            await ExportAsync();
            return;
        }
        _step++;
        ShowStep();
    }

    /// <summary>
    /// Sets the starting month and wires the quick buttons, the date inputs, the calendar clicks,
    /// month paging and the width-based layout.
    /// </summary>
    private void ConfigureRangeCalendar(DateOnly selectedDate)
    {
        _rangeMonth = new DateOnly(selectedDate.Year, selectedDate.Month, 1);
        UiSafe.Do(TodayButton, () => TodayButton.Content = Tr("today"));
        TodayButton.Click += (_, _) =>
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            SetRange(today, today, true);
        };
        // Min and Max throw on an empty sequence, so the all-dates button stays disabled without
        // sessions.
        AllDatesButton.IsEnabled = _sessions.Length > 0;
        AllDatesButton.Click += (_, _) => SetRange(
            _sessions.Min(reference => reference.Date),
            _sessions.Max(reference => reference.Date),
            true);
        FromPicker.PropertyChanged += HandleDateInputPropertyChanged;
        ToPicker.PropertyChanged += HandleDateInputPropertyChanged;
        FirstRangeMonth.DateSelected += SelectRangeDate;
        SecondRangeMonth.DateSelected += SelectRangeDate;
        FirstRangeMonth.RangeMonthRequested += MoveRangeMonth;
        SecondRangeMonth.RangeMonthRequested += MoveRangeMonth;
        RangeCalendarCard.SizeChanged += (_, args) =>
        {
            var twoMonths = args.NewSize.Width >= 566;
            // The calendar is redrawn only when the width crosses the threshold, not on every
            // resize.
            if (_twoRangeMonths != twoMonths)
            {
                _twoRangeMonths = twoMonths;
                RefreshRangeCalendar();
            }
        };
    }

    /// <summary>
    /// Only SelectedDate changes count, and only a change of the start date moves the calendar.
    /// </summary>
    private void HandleDateInputPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == CalendarDatePicker.SelectedDateProperty)
        {
            HandleDateInputChanged(sender == FromPicker);
        }
    }

    private void HandleDateInputChanged(bool moveCalendar)
    {
        if (_updatingDates)
        {
            return;
        }
        // The calendar jumps to the month of the start date, so a typed date shows up in view.
        if (moveCalendar && FromPicker.SelectedDate is { } selected)
        {
            _rangeMonth = new DateOnly(selected.Year, selected.Month, 1);
        }
        UpdatePeriod();
    }

    /// <summary>
    /// A click starts a new open range when no start exists or a full range is already set;
    /// otherwise it closes the range in date order. For example, a start of 10 March and a click on
    /// 4 March give 4–10 March.
    /// </summary>
    private void SelectRangeDate(DateOnly date)
    {
        if (FromPicker.SelectedDate is not { } start || ToPicker.SelectedDate is not null)
        {
            SetRange(date, null, false);
            return;
        }
        var first = DateOnly.FromDateTime(start);
        SetRange(date < first ? date : first, date < first ? first : date, false);
    }

    /// <summary>
    /// Writes both pickers under the guard, then recomputes once; a null end leaves the range open
    /// and the period empty.
    /// </summary>
    private void SetRange(DateOnly start, DateOnly? end, bool moveCalendar)
    {
        _updatingDates = true;
        try
        {
            FromPicker.SelectedDate = start.ToDateTime(TimeOnly.MinValue);
            ToPicker.SelectedDate = end?.ToDateTime(TimeOnly.MinValue);
        }
        finally
        {
            _updatingDates = false;
        }
        HandleDateInputChanged(moveCalendar);
    }

    private void MoveRangeMonth(int delta)
    {
        // Paging stops at the first supported month and at December 9999, so AddMonths never
        // leaves the DateOnly range.
        if ((delta < 0 && _rangeMonth == DateOnly.MinValue)
            || (delta > 0 && _rangeMonth >= new DateOnly(9999, 12, 1)))
        {
            return;
        }
        _rangeMonth = _rangeMonth.AddMonths(delta);
        RefreshRangeCalendar();
    }

    /// <summary>
    /// Redraws the calendar months from the picker values in Russian or English date format,
    /// following the current language.
    /// </summary>
    private void RefreshRangeCalendar()
    {
        var start = FromPicker.SelectedDate is { } startValue
            ? DateOnly.FromDateTime(startValue)
            : (DateOnly?) null;
        var end = ToPicker.SelectedDate is { } endValue
            ? DateOnly.FromDateTime(endValue)
            : (DateOnly?) null;
        var culture = CultureInfo.GetCultureInfo(TranslationManager.GetCurrentLanguageTag() == "ru" ? "ru-RU" : "en-US");
        // In December 9999 no next month exists, so the second calendar is hidden even when there
        // is room for it.
        var secondMonth = _twoRangeMonths && _rangeMonth < new DateOnly(9999, 12, 1);
        FirstRangeMonth.SetRangeMonth(_rangeMonth, start, end, culture, true, !secondMonth);
        SecondRangeMonth.IsVisible = secondMonth;
        if (secondMonth)
        {
            SecondRangeMonth.SetRangeMonth(_rangeMonth.AddMonths(1), start, end, culture, false, true);
        }
    }

    /// <summary>
    /// The values double as indicator numbers: the value plus one is the number shown, so Period is
    /// shown as 1.
    /// </summary>
    private enum Step
    {
        Period = 0,
        Companies = 1,
        Sessions = 2,
    }
}
