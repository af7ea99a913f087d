/*
 * Shows a user's remaining audio balance in a TextBlock as hours and minutes with a blinking
 * colon, and watches for the balance going below zero during a session. StartAsync fetches the
 * balance once, then starts a one-minute refresh timer and a one-second blink timer, plus a
 * five-second balance check when the runtime config selects the MULTI_LANG model in MANUAL mode.
 * Timer callbacks share the stored hours and minutes, the colon flag, the running flag and the
 * fetch-failed flag under _stateLock. StopAsync disposes the timers and leaves non-blinking text,
 * and Dispose makes later StartAsync calls return at once.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal sealed class AudioBalanceUpdater : IDisposable
{
    private readonly TextBlock _balanceTextBlock;
    private readonly string _userId;
    private Timer? _refreshTimer;
    private Timer? _blinkTimer;
    private Timer? _balanceCheckTimer;
    /// <summary>
    /// Balance split at the last successful fetch, with leftover seconds dropped; the display
    /// rebuilds seconds as hours * 3600 + minutes * 60.
    /// </summary>
    private long _lastHours;
    private long _lastMinutes;
    /// <summary>
    /// Set by StartAsync and cleared by StopAsync; while it is false the blinking display draws
    /// nothing, so a late timer callback cannot overwrite the plain text left by StopAsync.
    /// </summary>
    private bool _running;
    private bool _disposed;
    private readonly object _stateLock = new();
    /// <summary>
    /// Toggled on each blink tick; the colon run gets a transparent brush when this is false, so
    /// the colon keeps its space while hidden.
    /// </summary>
    private bool _colonVisible = true;
    /// <summary>
    /// Set when the last fetch threw; while it is set, blink ticks leave the error text in place
    /// instead of redrawing the balance.
    /// </summary>
    private bool _fetchFailed;

    /// <summary>Вызывается когда баланс уходит ниже нуля во время сессии</summary>
    public event Action? OnZeroBalance;

    public AudioBalanceUpdater(TextBlock balanceTextBlock, string userId)
    {
        _balanceTextBlock = balanceTextBlock;
        _userId = userId;
    }

    public async Task StartAsync()
    {
        if (_disposed)
            return;

        // Drops any timers from an earlier start, so calling StartAsync twice does not leave two
        // sets of callbacks running.
        DisposeTimers();
        lock (_stateLock)
        {
            _running = true;
        }
        await RefreshBalanceFromServerAsync().ConfigureAwait(false);

        // StopAsync or Dispose may run while the first fetch is awaited; returning here keeps
        // timers from being created after that.
        lock (_stateLock)
        {
            if (_disposed || !_running)
                return;
        }

        // The first refresh waits a minute because a fetch has just completed; the blink timer has
        // a zero due time and starts at once.
        _refreshTimer = new Timer(async _ => await RefreshBalanceFromServerAsync().ConfigureAwait(false), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _blinkTimer = new Timer(_ =>
        {
            lock (_stateLock)
            {
                _colonVisible = !_colonVisible;
            }

            UpdateBlinkingBalanceDisplay();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

        // The check timer is created only for MULTI_LANG in MANUAL mode, and its callback tests
        // the same condition again on every tick.
        var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        if (runtimeConfig.SttModel == SttModel.MULTI_LANG &&
            runtimeConfig.MultiLangModelMode == MultilLangModelMode.MANUAL)
            _balanceCheckTimer = new Timer(async _ => await CheckBalanceAndStopIfZeroAsync().ConfigureAwait(false), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Splits the fetched seconds: 7384 gives 7384 / 3600 = 2 hours and (7384 % 3600) / 60 = 184 /
    /// 60 = 3 minutes, and the last 4 seconds are dropped. Division truncates toward zero, so -90
    /// gives 0 hours and -1 minutes. Any exception sets _fetchFailed and shows the formatter's
    /// error text instead.
    /// </summary>
    public async Task RefreshBalanceFromServerAsync()
    {
        try
        {
            var balanceSeconds = await BalanceService.Instance.GetBalanceSecondsAsync(_userId).ConfigureAwait(false);
            lock (_stateLock)
            {
                _lastHours = balanceSeconds / 3600;
                _lastMinutes = (balanceSeconds % 3600) / 60;
                _fetchFailed = false;
            }

            UpdateBlinkingBalanceDisplay();
        }
        catch
        {
            lock (_stateLock)
            {
                _fetchFailed = true;
            }
            TryUpdatePlainText(AudioBalanceTextFormatter.FormatError());
        }
    }

    /// <summary>
    /// Clears _running before disposing the timers, so a callback already in flight finds it false
    /// and draws nothing. It then writes the last stored balance as plain text.
    /// </summary>
    public Task StopAsync()
    {
        lock (_stateLock)
        {
            _running = false;
        }

        DisposeTimers();
        UpdatePlainBalanceDisplay();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets only the flag and disposes the timers; it does not redraw the text.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        DisposeTimers();
    }

    /// <summary>
    /// Does nothing outside a session or in another model mode. OnZeroBalance is raised on every
    /// five-second tick while the balance stays negative, so a handler can be called more than
    /// once. Exceptions from the fetch or from a handler are logged and swallowed.
    /// </summary>
    private async Task CheckBalanceAndStopIfZeroAsync()
    {
        try
        {
            if (!AppState.SessionInProgress)
                return;

            var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
            if (runtimeConfig.SttModel != SttModel.MULTI_LANG ||
                runtimeConfig.MultiLangModelMode != MultilLangModelMode.MANUAL)
                return;

            var balanceSeconds = await BalanceService.Instance.GetBalanceSecondsAsync(_userId).ConfigureAwait(false);
            // A balance of exactly zero does not raise the event; only a strictly negative value
            // does.
            if (balanceSeconds < 0)
            {
                LogHelper.Log($"Баланс ушел ниже нуля ({balanceSeconds} секунд), останавливаем сессию");
                OnZeroBalance?.Invoke();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Ошибка проверки баланса: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the shared state under the lock and does the UI work outside it.
    /// </summary>
    private void UpdateBlinkingBalanceDisplay()
    {
        long hours;
        long minutes;
        bool colonVisible;
        lock (_stateLock)
        {
            if (!_running || _fetchFailed)
                return;
            hours = _lastHours;
            minutes = _lastMinutes;
            colonVisible = _colonVisible;
        }
        var seconds = hours * 3600 + minutes * 60;
        TryUpdateBlinkingText(seconds, colonVisible);
    }

    /// <summary>
    /// Forces the colon back to visible. It ignores _running and _fetchFailed, so it writes the
    /// last stored balance even after a failed fetch.
    /// </summary>
    private void UpdatePlainBalanceDisplay()
    {
        long hours;
        long minutes;
        lock (_stateLock)
        {
            hours = _lastHours;
            minutes = _lastMinutes;
            _colonVisible = true;
        }
        var seconds = hours * 3600 + minutes * 60;
        TryUpdatePlainText(AudioBalanceTextFormatter.Format(seconds));
    }

    /// <summary>
    /// Builds label, hours, colon and minutes runs. If the formatter rejects the value, the control
    /// is emptied instead.
    /// </summary>
    private void TryUpdateBlinkingText(long seconds, bool colonVisible)
    {
        UiSafe.Do(_balanceTextBlock, () =>
        {
            if (!AudioBalanceTextFormatter.TryFormatParts(seconds, out var parts))
            {
                SetPlainText(string.Empty);
                return;
            }

            var inlines = new InlineCollection
            {
                new Run(parts.Label),
                new Run(parts.Hours)
            };

            var colon = new Run(":");
            if (colonVisible)
            {
                // With no foreground set on the control, the visible colon keeps the run's default
                // brush.
                if (_balanceTextBlock.Foreground != null)
                    colon.Foreground = _balanceTextBlock.Foreground;
            }
            else
            {
                colon.Foreground = Brushes.Transparent;
            }

            inlines.Add(colon);
            inlines.Add(new Run(parts.Minutes));

            // Text is cleared before Inlines is assigned, and SetPlainText clears Inlines before
            // setting Text, so only one of the two carries content.
            _balanceTextBlock.Text = null;
            _balanceTextBlock.Inlines = inlines;
        });
    }

    private void TryUpdatePlainText(string text)
    {
        UiSafe.Do(_balanceTextBlock, () => SetPlainText(text));
    }

    private void SetPlainText(string text)
    {
        _balanceTextBlock.Inlines?.Clear();
        _balanceTextBlock.Text = text;
    }

    /// <summary>
    /// Nulls the fields after disposing them, so StopAsync followed by Dispose does not dispose the
    /// same timer twice.
    /// </summary>
    private void DisposeTimers()
    {
        _refreshTimer?.Dispose();
        _blinkTimer?.Dispose();
        _balanceCheckTimer?.Dispose();
        _refreshTimer = null;
        _blinkTimer = null;
        _balanceCheckTimer = null;
    }
}
