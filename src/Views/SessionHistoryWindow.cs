/*
 * Shows locally stored session history grouped by company, with a calendar and a session list for
 * choosing a day, a statistics panel per day, and an adjustable text size. SetDocument is where
 * new data enters: it clears cached statistics and calls SetCompanies, which rebuilds the company
 * buttons and picks one through SelectCompany; that fills _availableDates and calls
 * ShowSelectedDate, which rebuilds the day panel. Statistics are cached per company key and date,
 * and a concurrent key set blocks duplicate requests. Delete and import share the _changingHistory
 * flag, and closing the window cancels pending requests and disposes owned resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views;

public partial class SessionHistoryWindow : ProtectedWindow
{
	/// <summary>
	/// Distinct dates of the selected company in ascending order; previous/next navigation indexes
	/// into it, and an empty list disables export and delete.
	/// </summary>
	private readonly List<DateOnly> _availableDates = [];
	/// <summary>
	/// Cancelled on Closed so in-flight statistics requests stop; that cancellation is swallowed
	/// instead of logged.
	/// </summary>
	private readonly CancellationTokenSource _lifetimeCancellation = new();
	/// <summary>
	/// Used as a concurrent set of keys whose statistics request is in flight (the byte value is
	/// ignored); TryAdd rejects a second request for the same key.
	/// </summary>
	private readonly ConcurrentDictionary<(string Company, DateOnly Date), byte> _statisticsLoadingDates = new();
	/// <summary>
	/// Generated statistics per company key and date; cleared whenever SetDocument installs a new
	/// document.
	/// </summary>
	private readonly ConcurrentDictionary<(string Company, DateOnly Date), SessionHistoryStatistics> _statisticsByDate = new();
	/// <summary>
	/// Async statistics work captures this reference and drops its result if SetDocument has
	/// replaced it meanwhile.
	/// </summary>
	private SessionHistoryDocument _document;
	private readonly SessionHistoryStatisticsApiService _statisticsApiService;
	private readonly ApplicationThemePalette _themePalette;
#pragma warning disable IDE0069
	private readonly SessionHistoryWindowPlacementStore _windowPlacementStore;
#pragma warning restore IDE0069
	/// <summary>
	/// The window owns this bitmap and disposes it when it is replaced, hidden or the window
	/// closes.
	/// </summary>
	private Bitmap _expandedScreenshot;
	/// <summary>
	/// Kept so a right-click on the expanded image can copy the same file.
	/// </summary>
	private string _expandedScreenshotPath;
	private int _historyFontSize;
	/// <summary>
	/// Set while the handler writes a clamped value back to the slider, so the ValueChanged raised
	/// by that write returns early instead of recursing.
	/// </summary>
	private bool _syncingHistoryFontSizeSlider;
	private SessionHistoryDayView _currentDayView;
	private SessionHistoryStatisticsView _currentStatisticsView;
	private SelectedTextCopyController _selectedTextCopyController;
	private DateOnly _selectedDate;
	/// <summary>
	/// Null means no particular session; set only by the session list and used to scroll that
	/// session into view.
	/// </summary>
	private int? _selectedSessionIndex;
	/// <summary>
	/// True while delete or import runs; a second run returns at once and the action buttons stay
	/// disabled.
	/// </summary>
	private bool _changingHistory;
	private IGrouping<string, SessionHistorySessionReference> _selectedCompany;
	/// <summary>
	/// Last toolbar layout applied, so the grid is rebuilt only when the width crosses the
	/// threshold.
	/// </summary>
	private bool _wideToolbar;

	public SessionHistoryWindow()
		: this(new SessionHistoryDocument(Array.Empty<SessionHistoryDay>()))
	{
	}

	internal SessionHistoryWindow(
		SessionHistoryDocument document,
		SessionHistoryStatisticsApiService statisticsApiService = null,
		string applicationTheme = null,
		DateOnly? selectedDate = null)
	{
		_document = document;
		_statisticsApiService = statisticsApiService ?? new SessionHistoryStatisticsApiService();
		// Loaded before the slider is configured so its initial value and button states match the
		// stored size.
		_historyFontSize = SessionHistoryFontSizeStore.Load();
		InitializeComponent();
		_themePalette = SessionHistoryThemeService.Apply(this, applicationTheme ?? AppState.Config.GetString("Theme", "Light"));
		_windowPlacementStore = new SessionHistoryWindowPlacementStore(this);
		DwmWindowTransitionHelper.TryDisable(this);
		// Maximized is set before placement is restored, so whatever Restore applies comes last.
		WindowState = WindowState.Maximized;
		_windowPlacementStore.Restore();
		ConfigureHistoryLayout();
		ConfigureHistoryFontSizeSlider();
		// Disposed and set to null on Closed.
		_selectedTextCopyController = new SelectedTextCopyController(RootGrid, ClipboardToast.ShowCopied);
		WireEvents();
		WireExport();
		WireDeleteHistory();
		// Runs after all handlers are wired, so filling the calendar and session list happens with
		// every view configured.
		SetDocument(document, selectedDate);
		Opened += (_, _) =>
		{
			Activate();
			// Transitions disabled above are re-enabled at Background priority, after the open has
			// been processed.
			Dispatcher.UIThread.Post(() => DwmWindowTransitionHelper.TryEnable(this), DispatcherPriority.Background);
		};
		Closing += (_, _) => _windowPlacementStore.Save();
		Closed += (_, _) =>
		{
			// Cancel comes before disposing the service and token source, so pending GenerateAsync
			// calls exit through the filtered cancellation catch.
			_lifetimeCancellation.Cancel();
			_selectedTextCopyController?.Dispose();
			_selectedTextCopyController = null;
			_statisticsApiService.Dispose();
			_lifetimeCancellation.Dispose();
			DisposeExpandedScreenshot();
		};
	}

	/// <summary>
	/// Installs a document and rebuilds companies, dates and panel from it; selectedDate is kept
	/// only if the chosen company has sessions on it.
	/// </summary>
	private void SetDocument(SessionHistoryDocument document, DateOnly? selectedDate)
	{
		_document = document;
		_statisticsByDate.Clear();
		SetCompanies(selectedDate);
		UpdateHistoryActions();
	}

	/// <summary>
	/// Export and delete need at least one date for the selected company; import needs only that no
	/// delete or import is running.
	/// </summary>
	private void UpdateHistoryActions()
	{
		var hasSessions = _availableDates.Count > 0;
		ExportHistoryButton.IsEnabled = !_changingHistory && hasSessions;
		ImportHistoryButton.IsEnabled = !_changingHistory;
		DeleteHistoryButton.IsEnabled = !_changingHistory && hasSessions;
	}

	private void ConfigureHistoryFontSizeSlider()
	{
		UiSafe.Do(this, () =>
		{
			HistoryFontSizeLabel.Text = TranslationManager.GetUiTranslation("history_text_size");
			HistoryFontSizeSlider.Minimum = 8;
			HistoryFontSizeSlider.Maximum = SessionHistoryFontSizeStore.MaximumFontSize;
			HistoryFontSizeSlider.TickFrequency = 1;
			HistoryFontSizeSlider.Value = _historyFontSize;
			HistoryFontSizeValueText.Text = _historyFontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
			UpdateHistoryFontSizeButtons();
		});
	}

	/// <summary>
	/// Only sets the slider value; the resulting ValueChanged does the clamping, storing and view
	/// updates.
	/// </summary>
	private void ChangeHistoryFontSize(int delta)
	{
		UiSafe.Do(this, () => HistoryFontSizeSlider.Value = SessionHistoryFontSizeStore.Clamp(HistoryFontSizeSlider.Value + delta));
	}

	/// <summary>
	/// Clamps the slider value to an integer size, writes it back if it differed, then updates the
	/// label, buttons and both views and persists it.
	/// </summary>
	private void HistoryFontSizeSliderOnValueChanged()
	{
		if (_syncingHistoryFontSizeSlider)
			return;

		// Clamp yields an int while the slider holds a double, so a fractional slider value is
		// snapped and written back under the guard flag.
		var fontSize = SessionHistoryFontSizeStore.Clamp(HistoryFontSizeSlider.Value);
		if (Math.Abs(HistoryFontSizeSlider.Value - fontSize) > 0.001)
		{
			_syncingHistoryFontSizeSlider = true;
			try
			{
				HistoryFontSizeSlider.Value = fontSize;
			}
			finally
			{
				_syncingHistoryFontSizeSlider = false;
			}
		}
		_historyFontSize = fontSize;
		UiSafe.Do(this, () =>
		{
			HistoryFontSizeValueText.Text = fontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
			UpdateHistoryFontSizeButtons();
			_currentStatisticsView?.UpdateFontSize(fontSize);
			_currentDayView?.UpdateFontSize(fontSize);
		});
		SessionHistoryFontSizeStore.Save(fontSize);
	}

	private void UpdateHistoryFontSizeButtons()
	{
		// 8 matches the slider Minimum set in ConfigureHistoryFontSizeSlider.
		HistoryFontSizeDecreaseButton.IsEnabled = _historyFontSize > 8;
		HistoryFontSizeIncreaseButton.IsEnabled = _historyFontSize < SessionHistoryFontSizeStore.MaximumFontSize;
	}

	/// <summary>
	/// Steps through _availableDates by delta. With three dates and the third selected, delta +1
	/// gives index 3, which equals Count, so nothing changes; an unknown current date gives index
	/// -1 and also does nothing.
	/// </summary>
	private void MoveSelectedDate(int delta)
	{
		var index = _availableDates.IndexOf(_selectedDate);
		var nextIndex = index + delta;
		if (index < 0 || nextIndex < 0 || nextIndex >= _availableDates.Count)
			return;

		_selectedDate = _availableDates[nextIndex];
		// Moving by day drops any session selection, so no session is scrolled into view.
		_selectedSessionIndex = null;
		CalendarView.SelectDate(_selectedDate);
		ShowSelectedDate();
	}

	/// <summary>
	/// Rebuilds the whole panel on every call; new statistics and day views replace the old ones,
	/// which are simply dropped.
	/// </summary>
	private void ShowSelectedDate()
	{
		UiSafe.Do(this, () =>
		{
			// A default date means no company or no dates, shown as a dash.
			SelectedDateText.Text = _selectedDate == default ? "—" : _selectedDate.ToString("yyyy-MM-dd");
			HistoryPanel.Children.Clear();

			// Sessions of the selected company on the selected date, in session order; empty when
			// no company is selected.
			var references = _selectedCompany?.Where(reference => reference.Date == _selectedDate)
				.OrderBy(reference => reference.SessionIndex)
				.ToArray() ?? [];
			EmptyState.IsVisible = references.Length == 0;

			if (references.Length > 0 && _selectedCompany is not null)
			{
				var key = (_selectedCompany.Key, _selectedDate);
				var day = new SessionHistoryDay(
					_selectedDate,
					references.Select(reference => reference.Session).ToArray());
				// A missing cache entry leaves statistics null for the view.
				_statisticsByDate.TryGetValue(key, out var statistics);
				_currentStatisticsView = new SessionHistoryStatisticsView(statistics, _historyFontSize, _themePalette);
				// Loading state comes from the in-flight set, so returning to a day whose request
				// is still running shows it as loading.
				_currentStatisticsView.SetLoading(_statisticsLoadingDates.ContainsKey(key));
				// The handler captures this render's key and day, so a later click generates
				// statistics for the day that was shown.
				_currentStatisticsView.GenerateRequested += () => SafeTask.FireAndForget(
					GenerateStatisticsAsync(key, day),
					"Generate session history statistics");
				HistoryPanel.Children.Add(_currentStatisticsView);
				_currentDayView = new SessionHistoryDayView(
					references,
					ShowExpandedScreenshot,
					CopyScreenshot,
					_historyFontSize,
					_themePalette,
					CopySession,
					_selectedSessionIndex);
				HistoryPanel.Children.Add(_currentDayView);
			}
			else
			{
				_currentStatisticsView = null;
				_currentDayView = null;
			}

			var index = _availableDates.IndexOf(_selectedDate);
			PreviousDayButton.IsEnabled = index > 0;
			// Next is enabled only when a later date exists; -1 (date not in the list) disables
			// both buttons.
			NextDayButton.IsEnabled = index >= 0 && index < _availableDates.Count - 1;
			SessionListView.Select(_selectedDate, _selectedSessionIndex, true);
			HistoryScrollViewer.Offset = default;
			if (_selectedSessionIndex is { } sessionIndex)
			{
				var selectedDate = _selectedDate;
				// Posted at Loaded priority so the new day view exists before scrolling; the check
				// skips the scroll if the selection changed in between.
				Dispatcher.UIThread.Post(() =>
				{
					if (_selectedDate == selectedDate && _selectedSessionIndex == sessionIndex)
						_currentDayView?.BringSessionIntoView(sessionIndex);
				}, DispatcherPriority.Loaded);
			}
		});
	}

	/// <summary>
	/// Requests statistics for one day and shows them only if the same company and day are still on
	/// screen. The document captured first lets stale results be dropped after delete or import.
	/// </summary>
	private async Task GenerateStatisticsAsync((string CompanyKey, DateOnly Date) key, SessionHistoryDay day)
	{
		var document = _document;
		// A key already in flight means another call owns the request; this one returns without
		// touching the loading state.
		if (!_statisticsLoadingDates.TryAdd(key, 0))
			return;

		UiSafe.Do(this, () =>
		{
			if (IsSelectedStatisticsDate(key))
				_currentStatisticsView?.SetLoading(true);
		});

		try
		{
			var input = SessionHistoryStatisticsTextBuilder.Build(day);
			// The continuation may resume off the UI thread; each UI step after it goes through
			// UiSafe.Do.
			var statistics = await _statisticsApiService.GenerateAsync(input, _lifetimeCancellation.Token)
				.ConfigureAwait(false);
			UiSafe.Do(this, () =>
			{
				// The document was replaced while waiting, so the result is neither cached nor
				// shown.
				if (!ReferenceEquals(_document, document))
					return;

				_statisticsByDate[key] = statistics;
				if (IsSelectedStatisticsDate(key))
					_currentStatisticsView?.ShowStatistics(statistics);
			});
		}
		catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
		{
		}
		catch (Exception ex)
		{
			// Cancellation not caused by window closing also lands here and is logged as a
			// failure.
			LogHelper.Log("Session history statistics generation failed: " + ex.Message, ex);
			UiSafe.Do(this, () =>
			{
				if (ReferenceEquals(_document, document) && IsSelectedStatisticsDate(key))
					_currentStatisticsView?.ShowError();
			});
		}
		finally
		{
			// Removal in finally lets the same day be requested again after success, failure or
			// cancellation.
			_statisticsLoadingDates.TryRemove(key, out _);
			UiSafe.Do(this, () =>
			{
				if (IsSelectedStatisticsDate(key))
					_currentStatisticsView?.SetLoading(false);
			});
		}
	}

	private bool IsSelectedStatisticsDate((string CompanyKey, DateOnly Date) key)
	{
		// Checked at each UI step because the user can change company or date while the request is
		// awaited.
		return _selectedDate == key.Date && _selectedCompany?.Key == key.CompanyKey;
	}

	/// <summary>
	/// Accepts only paths ScreenshotFileStore recognizes; the bitmap is decoded before the UI step,
	/// and a failed load is only logged, leaving any current overlay as it was.
	/// </summary>
	private void ShowExpandedScreenshot(string filePath)
	{
		if (!ScreenshotFileStore.IsStoredScreenshot(filePath))
			return;

		try
		{
			var bitmap = new Bitmap(filePath);
			UiSafe.Do(this, () =>
			{
				// The previous bitmap is disposed before the new one takes its place, so only one
				// is held at a time.
				DisposeExpandedScreenshot();
				_expandedScreenshot = bitmap;
				_expandedScreenshotPath = filePath;
				ExpandedScreenshotImage.Source = bitmap;
				ScreenshotOverlay.IsVisible = true;
			});
		}
		catch (Exception ex)
		{
			LogHelper.Log("Expanded session screenshot load failed: " + ex.Message, ex);
		}
	}

	private void HideExpandedScreenshot()
	{
		UiSafe.Do(this, () =>
		{
			ScreenshotOverlay.IsVisible = false;
			// Source is cleared before disposing so the image no longer points at the bitmap being
			// released.
			ExpandedScreenshotImage.Source = null;
			_expandedScreenshotPath = null;
			DisposeExpandedScreenshot();
		});
	}

	private void CopyScreenshot(string filePath)
	{
		SafeTask.FireAndForget(CopyScreenshotAsync(filePath), "Copy session history screenshot");
	}

	private async Task CopyScreenshotAsync(string filePath)
	{
		// The toast appears only when CopyAsync reports success.
		if (await ScreenshotClipboardService.CopyAsync(this, filePath).ConfigureAwait(false))
			UiSafe.Do(this, ClipboardToast.ShowImageCopied);
	}

	private void DisposeExpandedScreenshot()
	{
		_expandedScreenshot?.Dispose();
		_expandedScreenshot = null;
	}

	private void SetCompanies(DateOnly? preferredDate)
	{
		var previousCompany = _selectedCompany?.Key;
		// Sorting newest first before GroupBy, which keeps first-appearance order, lists companies
		// by their most recent session and keeps each group newest first.
		var companies = _document.Sessions
			.OrderByDescending(SessionHistorySessionTimeFormatter.GetTimestamp)
			.GroupBy(reference => SessionHistoryExportContent.CompanyKey(reference.Session.SessionName), StringComparer.OrdinalIgnoreCase)
			.ToArray();
		CompaniesPanel.Children.Clear();
		UiSafe.Do(CompanyCountText, () => CompanyCountText.Text = companies.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
		foreach (var company in companies)
		{
			var name = new TextBlock
			{
				TextTrimming = TextTrimming.CharacterEllipsis,
				FontWeight = FontWeight.SemiBold
			};
			var count = new TextBlock
			{
				FontFamily = new FontFamily("Consolas"),
				FontSize = 12
			};
			UiSafe.Do(name, () => name.Text = SessionHistoryExportContent.CompanyLabel(company.Key));
			UiSafe.Do(count, () => count.Text = company.Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
			var badge = new Border { Classes = { "history-badge" }, Child = count };
			DockPanel.SetDock(badge, Dock.Right);
			var button = new Button
			{
				Classes = { "history-company" },
				Tag = company.Key,
				Content = new DockPanel
				{
					Children = { badge, name }
				}
			};
			// Text colour follows the button's Foreground, so button styles such as selected
			// recolour both blocks.
			name.Bind(TextBlock.ForegroundProperty, button.GetObservable(ForegroundProperty));
			count.Bind(TextBlock.ForegroundProperty, button.GetObservable(ForegroundProperty));
			button.Click += (_, _) => SelectCompany(company);
			CompaniesPanel.Children.Add(button);
		}

		// The previous company is kept if it still exists. If a preferred date is given and that
		// company has no session on it, the first company that does is chosen; if none does, the
		// previous one stays. Without any match the first company is used.
		var selectedCompany = previousCompany == null
			? null
			: companies.FirstOrDefault(company =>
				StringComparer.OrdinalIgnoreCase.Equals(company.Key, previousCompany));
		if (preferredDate is { } date
			&& (selectedCompany is null || selectedCompany.All(reference => reference.Date != date)))
			selectedCompany = companies.FirstOrDefault(company => company.Any(reference => reference.Date == date))
				?? selectedCompany;
		SelectCompany(selectedCompany ?? companies.FirstOrDefault(), preferredDate);
	}

	private void SelectCompany(IGrouping<string, SessionHistorySessionReference> company, DateOnly? preferredDate = null)
	{
		_selectedCompany = company;
		// A null company yields no dates, a default selected date and an empty session list.
		var references = company?.ToArray() ?? Array.Empty<SessionHistorySessionReference>();
		_availableDates.Clear();
		_availableDates.AddRange(references.Select(reference => reference.Date).Distinct().Order());
		// The preferred date is used only if this company has it; otherwise the latest date, the
		// last in ascending order.
		_selectedDate = preferredDate is { } date && _availableDates.Contains(date)
			? date
			: _availableDates.LastOrDefault();
		_selectedSessionIndex = null;
		CalendarView.SetDates(_availableDates, _selectedDate);
		SessionListView.SetSessions(references);
		foreach (var button in CompaniesPanel.Children.OfType<Button>())
		{
			// Buttons are matched by their Tag, case-insensitively, as in grouping.
			button.Classes.Set(
				"selected",
				StringComparer.OrdinalIgnoreCase.Equals(button.Tag as string, company?.Key));
		}
		UiSafe.Do(SelectedCompanyText, () =>
		{
			SelectedCompanyText.IsVisible = company != null;
			SelectedCompanyText.Text = company == null ? null : SessionHistoryExportContent.CompanyLabel(company.Key);
		});
		ShowSelectedDate();
	}

	private void ConfigureHistoryLayout()
	{
		UiSafe.Do(this, () =>
		{
			HistoryHeading.Text = TranslationManager.GetUiTranslation("history_title");
			Title = HistoryHeading.Text;
			LocalHistoryNoticeText.Text = TranslationManager.GetUiTranslation("history_local_notice");
			RecordsForText.Text = TranslationManager.GetUiTranslation("history_records_for");
			CompaniesTitle.Text = TranslationManager.GetUiTranslation("history_companies");
			EmptyHistoryText.Text = TranslationManager.GetUiTranslation("history_empty");
		});
		HistoryBody.SizeChanged += (_, args) =>
		{
			var height = args.NewSize.Height;
			// Both lists take a share of the body height with a 48 px floor; a 600 px body gives
			// 144 for companies and 180 for sessions.
			CompaniesScrollViewer.MaxHeight = Math.Max(48, height * 0.24);
			SessionListView.SetScrollHeight(Math.Max(48, height * 0.30));
		};
		HistoryToolbar.SizeChanged += (_, args) =>
		{
			// At 995 px or wider the toolbar uses one row with three columns; narrower widths
			// stack date navigation and text tools below the actions in three rows.
			var wide = args.NewSize.Width >= 995;
			if (wide == _wideToolbar)
				return;

			_wideToolbar = wide;
			HistoryToolbar.ColumnDefinitions = new ColumnDefinitions(wide ? "*,Auto,*" : "*");
			HistoryToolbar.RowDefinitions = new RowDefinitions(wide ? "Auto" : "Auto,Auto,Auto");
			Grid.SetColumn(HistoryDateNavigation, wide ? 1 : 0);
			Grid.SetColumn(HistoryTextTools, wide ? 2 : 0);
			Grid.SetRow(HistoryDateNavigation, wide ? 0 : 1);
			Grid.SetRow(HistoryTextTools, wide ? 0 : 2);
			HistoryActions.HorizontalAlignment = wide ? HorizontalAlignment.Left : HorizontalAlignment.Center;
			HistoryTextTools.HorizontalAlignment = wide ? HorizontalAlignment.Right : HorizontalAlignment.Center;
		};
	}

	private void WireEvents()
	{
		PreviousDayButton.Click += PreviousDayButtonOnClick;
		NextDayButton.Click += NextDayButtonOnClick;
		HistoryFontSizeDecreaseButton.Click += HistoryFontSizeDecreaseButtonOnClick;
		HistoryFontSizeIncreaseButton.Click += HistoryFontSizeIncreaseButtonOnClick;
		HistoryFontSizeSlider.ValueChanged += HistoryFontSizeSliderValueChanged;
		CalendarView.DateSelected += CalendarViewOnDateSelected;
		SessionListView.SessionSelected += SessionListViewOnSessionSelected;
		SessionListView.CopyRequested += CopySession;
		CloseScreenshotButton.Click += CloseScreenshotButtonOnClick;
		ExpandedScreenshotImage.PointerPressed += ExpandedScreenshotImageOnPointerPressed;
		ScreenshotOverlay.PointerPressed += ScreenshotOverlayOnPointerPressed;
		KeyDown += WindowOnKeyDown;
	}

	private void WireDeleteHistory()
	{
		SessionHistoryActionIcons.SetLabeledContent(
			DeleteHistoryButton,
			"history_delete",
			"M3,6 H21 M9,6 V3 H15 V6 M5,6 L6,21 H18 L19,6 M10,10 V17 M14,10 V17");
		// DeleteHistoryAsync catches its own exceptions, so none escapes this async handler.
		DeleteHistoryButton.Click += async (_, _) => await DeleteHistoryAsync();
	}

	private async Task DeleteHistoryAsync()
	{
		if (_changingHistory || _availableDates.Count == 0)
			return;

		// Set before the confirmation is shown, so a second click while the dialog is open is
		// ignored.
		_changingHistory = true;
		UpdateHistoryActions();
		try
		{
			var confirmation = MessageDialogWindow.CreateDestructiveConfirmation(
				TranslationManager.GetUiTranslation("history_delete"),
				TranslationManager.GetUiTranslation("history_delete_warning"),
				TranslationManager.GetUiTranslation("history_delete_confirm"));
			confirmation.RequestedThemeVariant = RequestedThemeVariant;
			// The shade is hidden again in finally on every path, including a declined
			// confirmation.
			HistoryDialogShade.IsVisible = true;
			var confirmed = await OwnedDialogHelper.ShowDialogAsync<bool?>(confirmation, this);
			if (confirmed != true)
				return;

			HistoryBody.IsEnabled = false;
			// Deletion and rereading run on the thread pool; the store is reread even when
			// deletion reports failure, so the view shows what remains.
			var (deleted, document) = await Task.Run(async () =>
			{
				var deleted = await SessionHistoryDeletion.TryDeleteAsync(LocalSessionHistoryStore.FindFiles());
				var document = await SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles());
				return (deleted, document);
			});
			// Skips refreshing and the toast if the window was hidden or closed while waiting.
			if (IsVisible)
			{
				SetDocument(document, _selectedDate);
				ClipboardToast.Show(TranslationManager.GetUiTranslation(
					deleted ? "history_delete_done" : "history_delete_error"));
			}
		}
		catch (Exception ex)
		{
			LogHelper.Log("Delete local session history failed: " + ex.Message, ex);
			if (IsVisible)
				ClipboardToast.Show(TranslationManager.GetUiTranslation("history_delete_error"));
		}
		finally
		{
			HistoryDialogShade.IsVisible = false;
			HistoryBody.IsEnabled = true;
			_changingHistory = false;
			UpdateHistoryActions();
		}
	}

	private void WireExport()
	{
		SessionHistoryActionIcons.SetLabeledContent(
			ExportHistoryButton,
			"history_export",
			"M4,16 V20 H20 V16 M12,3 V15 M7,10 L12,15 L17,10");
		UiSafe.Do(ImportHistoryButton, () => ImportHistoryButton.Content = TranslationManager.GetUiTranslation("history_import"));
		ExportHistoryButton.Click += async (_, _) =>
		{
			try
			{
				// The dialog gets the current document and date and is sized 48 px smaller than
				// this window, but not below its minimums.
				var dialog = new SessionHistoryExportWindow(_document, _selectedDate, RequestedThemeVariant);
				dialog.Width = Math.Max(dialog.MinWidth, ClientSize.Width - 48);
				dialog.Height = Math.Max(dialog.MinHeight, ClientSize.Height - 48);
				HistoryDialogShade.IsVisible = true;
				await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, this);
			}
			catch (Exception ex)
			{
				LogHelper.Log("Open local session history export failed: " + ex.Message, ex);
				ClipboardToast.Show(TranslationManager.GetUiTranslation("history_export_error"));
			}
			finally
			{
				HistoryDialogShade.IsVisible = false;
			}
		};
		ImportHistoryButton.Click += async (_, _) => await ImportHistoryAsync();
	}

	private async Task ImportHistoryAsync()
	{
		if (_changingHistory)
			return;

		_changingHistory = true;
		UpdateHistoryActions();
		try
		{
			// Only the first picked file is used; cancelling the picker returns through finally
			// and clears the flag.
			var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = TranslationManager.GetUiTranslation("history_import"),
				FileTypeFilter = [new FilePickerFileType("ZIP") { Patterns = ["*.zip"] }]
			});
			if (files.Count == 0)
				return;

			using var file = files[0];
			await using var input = await file.OpenReadAsync();
			// IDs of local sessions are passed to Import; OfType<Guid> drops sessions without an
			// ID.
			var localDocument = await SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles());
			var ids = localDocument.Sessions.Select(reference => reference.Session.Id).OfType<Guid>();
			var count = await Task.Run(() => SessionHistoryTransferArchive.Import(
				input,
				ids,
				LocalSessionHistoryStore.DirectoryPath,
				ScreenshotFileStore.DirectoryPath));
			// The store is reread only when something was imported; a count of zero shows the
			// already-present message.
			if (count > 0 && IsVisible)
			{
				var document = await SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles());
				if (IsVisible)
					SetDocument(document, _selectedDate);
			}
			ClipboardToast.Show(count > 0
				? TranslationManager.FormatUi("history_import_done", count)
				: TranslationManager.GetUiTranslation("history_import_already_present"));
		}
		catch (Exception ex)
		{
			LogHelper.Log("Import local session history failed: " + ex.Message, ex);
			ClipboardToast.Show(TranslationManager.GetUiTranslation("history_import_error"));
		}
		finally
		{
			_changingHistory = false;
			UpdateHistoryActions();
		}
	}

	/// <summary>
	/// Copies one session as text built like a single-day export, in Russian when the UI language
	/// tag is "ru"; all failures are caught and shown as a toast.
	/// </summary>
	private async void CopySession(SessionHistorySessionReference reference)
	{
		try
		{
			var clipboard = Clipboard ?? throw new InvalidOperationException("Clipboard unavailable.");
			var isRussian = TranslationManager.GetCurrentLanguageTag() == "ru";
			var paragraphs = SessionHistoryExportContent.Build(
				reference.Date,
				reference.Date,
				[reference],
				isRussian);
			await clipboard.SetTextAsync(SessionHistoryExportContent.BuildText(paragraphs));
			ClipboardToast.ShowCopied();
		}
		catch (Exception ex)
		{
			LogHelper.Log("Copy local history failed: " + ex.Message, ex);
			ClipboardToast.Show(TranslationManager.GetUiTranslation("history_copy_error"));
		}
	}

	private void PreviousDayButtonOnClick(object sender, RoutedEventArgs e)
	{
		MoveSelectedDate(-1);
	}

	private void NextDayButtonOnClick(object sender, RoutedEventArgs e)
	{
		MoveSelectedDate(1);
	}

	private void HistoryFontSizeDecreaseButtonOnClick(object sender, RoutedEventArgs e)
	{
		ChangeHistoryFontSize(-1);
	}

	private void HistoryFontSizeIncreaseButtonOnClick(object sender, RoutedEventArgs e)
	{
		ChangeHistoryFontSize(1);
	}

	private void HistoryFontSizeSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
	{
		HistoryFontSizeSliderOnValueChanged();
	}

	private void CalendarViewOnDateSelected(DateOnly date)
	{
		// A calendar pick clears any session selection.
		_selectedDate = date;
		_selectedSessionIndex = null;
		ShowSelectedDate();
	}

	private void SessionListViewOnSessionSelected(SessionHistorySessionReference reference)
	{
		// A session pick sets both date and index and moves the calendar to match.
		_selectedDate = reference.Date;
		_selectedSessionIndex = reference.SessionIndex;
		CalendarView.SelectDate(_selectedDate);
		ShowSelectedDate();
	}

	private void CloseScreenshotButtonOnClick(object sender, RoutedEventArgs e)
	{
		HideExpandedScreenshot();
	}

	private void ExpandedScreenshotImageOnPointerPressed(object sender, PointerPressedEventArgs e)
	{
		// Only a right-button press with a known path copies the image; the event is marked
		// handled so it goes no further.
		if (!e.GetCurrentPoint(ExpandedScreenshotImage).Properties.IsRightButtonPressed
			|| string.IsNullOrWhiteSpace(_expandedScreenshotPath))
			return;

		e.Handled = true;
		CopyScreenshot(_expandedScreenshotPath);
	}

	private void ScreenshotOverlayOnPointerPressed(object sender, PointerPressedEventArgs e)
	{
		// Only presses on the backdrop itself close the overlay; presses on the image have a
		// different Source.
		if (ReferenceEquals(e.Source, ScreenshotOverlay))
			HideExpandedScreenshot();
	}

	private void WindowOnKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape)
			return;

		// Escape closes the screenshot overlay first and closes the window only when no overlay is
		// open.
		if (ScreenshotOverlay.IsVisible)
			HideExpandedScreenshot();
		else
			Close(false);
		e.Handled = true;
	}
}
