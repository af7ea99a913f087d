/*
 * Handles part of the settings window: it saves the configuration, builds the left navigation,
 * swaps cached content panels, and runs the balance and subscription purchase flow. Each
 * navigation button is keyed by a tag. A click either runs its own action or calls ShowPanel,
 * which builds a panel on first request from the factories that RegisterPanelFactories stores, so
 * those must be registered before any click. A purchase either applies a coupon or opens a payment
 * link in the browser after parking windows. It then polls the payment status each second while a
 * 300 ms timer animates dots. On success it restores the windows and refreshes the balances and
 * the main window's account status, sharing the payment flags, timers and parking session through
 * fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// Settings shell with navigation and content panels.
    /// </summary>
    public partial class SettingsWindow : ProtectedWindow
    {
        /// <summary>
        /// Сохраняет общие настройки приложения и закрывает окно настроек.
        /// </summary>
        private async Task SaveAndCloseAsync()
        {
            LogHelper.Log("[UserAction] Settings save clicked");
            UpdateSpeakerPriorityVisibility();
            // Each registered save action returns null or whitespace on success, or an error
            // message. The first error stops the loop, so later actions, validation and the config
            // save are skipped and the window stays open, while earlier actions have already run.
            foreach (Func<string?> saveAction in _saveActions)
            {
                string? error = saveAction();
                if (!string.IsNullOrWhiteSpace(error))
                {
                    // Any save error is shown in UiUserIdTextBox in dark red, whichever panel
                    // produced it.
                    UiSafe.Do(UiUserIdTextBox, () =>
                    {
                        UiUserIdTextBox.Text = error;
                        UiUserIdTextBox.Foreground = Brushes.DarkRed;
                    });
                    LogHelper.Log("[UserAction] Settings save validation failed: " + error);
                    return;
                }
            }

            // Custom API settings are checked only after every save action passes. On failure the
            // AiModels panel is shown so the problem is visible, and nothing is written to disk.
            if (!ValidateCustomApiSettings())
            {
                LogHelper.Log("[UserAction] Settings save validation failed: custom API settings");
                ShowPanel("AiModels");
                return;
            }

            SyncTeleprompterWindowBounds();
            // The delegate is optional. A null delegate or a null result means the host is
            // unchanged, and only a non-null URI is stored and later applied as the current host.
            string? newUri = _getChangedServerUri?.Invoke();
            if (newUri != null) _config.SetString("ApiWithUserData", newUri);
            _config.Save();
            // The saved config is published to AppState (and the runtime settings, whose language
            // the texts follow) before the host and theme are applied from it.
            AppState.Config = _config;
            AppState.ReloadRuntimeConfig(true);
            if (newUri != null)
                ServerUriManager.SetCurrentHost(newUri, true);
            ApplicationThemeService.ApplyFromConfig(_config);

            // The restart message is awaited before closing, then CloseWithResult(true) reports a
            // successful save to the caller.
            await ShowRestartMessageIfNeededAsync();
            LogHelper.Log("[UserAction] Settings saved");
            CloseWithResult(true);
        }

        /// <summary>
        /// Добавляет кнопки навигации в левую панель настроек.
        /// </summary>
        private void BuildNavigation()
        {
            // Top-level sections.
            AddNavButton("Balance", "💰", "nav_balance");
            AddNavButton("General", "⚙", "nav_general");
            // Templates has its own click action, so its button runs OpenAssistantTemplatesAsync
            // instead of ShowPanel even though a Templates factory is registered.
            AddNavButton("Templates", "📋", "nav_templates", onClick: OpenAssistantTemplatesAsync);
            AddNavButton("AiModels", "🧠", "nav_ai_models");
            AddNavButton("SttModel", "🎙", "nav_stt_model");
            AddNavButton("Appearance", "🎨", "nav_appearance");
            // The Chat button is added under the same condition that registers the Chat factory,
            // so this button always has a factory to build from.
            if (ChatDisplayDirectionSettings.IsSelectionAvailable)
                AddNavButton("Chat", "💬", "nav_chat");
            AddNavButton("Clarifications", "✦", "nav_clarifications");
            // The tag stays "ShotMonitor" in every domain; only the translation key of the label
            // depends on the current domain.
            AddNavButton("ShotMonitor", "📷", ClientDomainSettings.CurrentDomain == Domain.VELBEDEX ? "nav_screenshots" : "nav_shot_monitor");
            AddNavButton("InterviewRecording", "⏺\uFE0F", "nav_interview_recording");
            AddNavButton("Audio", "🔊", "nav_audio");
            AddNavButton("Hotkeys", "⌨", "nav_hotkeys");
            AddNavButton("Advisor", "🔒", "nav_advisor");
            AddNavButton("Telegram", "✈", "nav_telegram");
            AddNavButton("Teleprompter", "📜", "nav_teleprompter");
            // The Knowledge factory is registered in every domain, but its button is left out for
            // Domain.VELBEDEX, so there the panel is not reachable from navigation.
            if (ClientDomainSettings.CurrentDomain != Domain.VELBEDEX)
                AddNavButton("Knowledge", "📖", "nav_knowledge");
            // Stealth appears only on Windows, matching the Windows-only factory registration.
            if (OperatingSystem.IsWindows())
                AddNavButton("Stealth", "◉", "nav_stealth");
            AddNavButton("ShareSessions", "💬", "nav_sessions");

            // The last login email appears as small muted text between the sections and the bottom
            // actions; an empty or whitespace value adds nothing.
            string lastActiveUser = _config.GetString("LastLoginEmail", string.Empty);
            if (!string.IsNullOrWhiteSpace(lastActiveUser))
            {
                TextBlock lastActive = new()
                {
                    Text = lastActiveUser,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 10,
                    Margin = new Thickness(5, 10, 5, 0)
                };
                lastActive.Classes.Add("muted-text");
                NavPanel.Children.Add(lastActive);
            }

            // Bottom utility actions.
            if (ClientDomainSettings.CurrentDomain == Domain.MELVALIN)
            {
                // Every bottom action passes a click delegate, so none of them opens a content
                // panel; the 6 px top margin separates them from the sections above.
                AddNavButton("Tutorials", "🎬", "nav_tutorials", 6, OpenTutorialsAsync);
            }
            AddNavButton("Support", "🎧", "nav_support", 6, OpenAccountSupportAsync);
            // The 10 px gap belongs to whichever button comes first in the last group. It goes on
            // PersonalAccount when that button is shown, otherwise on Logout, which then takes it
            // instead of the default 1.
            if (PersonalAccountLinkService.IsSupportedLanguage(TranslationManager.GetCurrentLanguageTag()))
            {
                AddNavButton("PersonalAccount", "👤", "nav_personal_account", 10, OpenPersonalAccountAsync);
                AddNavButton("Logout", "⇥", "nav_logout", onClick: LogoutAsync);
            }
            else
            {
                AddNavButton("Logout", "⇥", "nav_logout", 10, LogoutAsync);
            }
        }

        /// <summary>
        /// Создаёт одну кнопку навигации с иконкой и переводом.
        /// </summary>
        private void AddNavButton(string tag, string icon, string translationKey, double topMargin = 1, Func<Task>? onClick = null)
        {
            TextBlock label = new()
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label text comes from the translation key inside UiSafe.Do; the icon is built
            // separately below.
            UiSafe.Do(label, () => label.Text = Tr(translationKey));

            // When the themed icon set is enabled, an icon chosen by tag replaces the emoji text.
            // Emoji size uses icon.Length in UTF-16 units, so "💰" (a surrogate pair, length 2)
            // gets font size 16.
            Button button = new()
            {
                Tag = tag,
                Margin = new Thickness(0, topMargin, 0, 1),
                Content = new StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Children =
                    {
                        VelbedexThemeService.IsEnabled
                            ? VelbedexIconFactory.Navigation(tag)
                            : new TextBlock
                            {
                                Text = icon,
                                Width = 24,
                                FontSize = icon.Length > 2 ? 12 : 16,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            },
                        label
                    }
                }
            };
            button.Classes.Add("nav-button");
            // A click delegate, when given, is awaited and the content panel is left unchanged;
            // only buttons without one switch panels.
            button.Click += async (_, _) =>
            {
                LogHelper.Log("[UserAction] Settings navigation clicked: " + tag);
                if (onClick != null)
                {
                    await onClick();
                    return;
                }

                ShowPanel(tag);
            };

            // The indexer overwrites an earlier button with the same tag, but that earlier button
            // stays in NavPanel and is no longer tracked for highlighting.
            _navButtons[tag] = button;
            NavPanel.Children.Add(button);
        }

        /// <summary>
        /// Регистрирует ленивые фабрики всех панелей настроек.
        /// </summary>
        private void RegisterPanelFactories()
        {
            // Factories are stored, not called; each panel is built on its first ShowPanel
            // request, so unvisited panels cost nothing.
            _panelFactories["Balance"] = BuildBalancePanel;
            _panelFactories["General"] = BuildGeneralPanel;
            // The platform and availability conditions here mirror those in BuildNavigation.
            if (OperatingSystem.IsWindows())
            {
                _panelFactories["Stealth"] = BuildStealthPanel;
            }
            _panelFactories["Templates"] = BuildTemplatesPanel;
            _panelFactories["AiModels"] = BuildAiModelsPanel;
            _panelFactories["SttModel"] = BuildSttModelPanel;
            _panelFactories["Appearance"] = BuildAppearancePanel;
            if (ChatDisplayDirectionSettings.IsSelectionAvailable)
                _panelFactories["Chat"] = BuildChatPanel;
            _panelFactories["Clarifications"] = BuildClarificationsPanel;
            _panelFactories["ShotMonitor"] = BuildShotMonitorPanel;
            _panelFactories["InterviewRecording"] = BuildInterviewRecordingPanel;
            _panelFactories["Audio"] = BuildAudioPanel;
            _panelFactories["Hotkeys"] = BuildHotkeysPanel;
            _panelFactories["Telegram"] = BuildTelegramPanel;
            _panelFactories["Teleprompter"] = BuildTeleprompterPanel;
            // The "Advisor" tag is served by BuildHotkeyProtectionPanel.
            _panelFactories["Advisor"] = BuildHotkeyProtectionPanel;
            _panelFactories["Knowledge"] = BuildKnowledgePanel;
            _panelFactories["ShareSessions"] = BuildSessionsPanel;
        }

        /// <summary>
        /// Показывает нужную панель содержимого.
        /// </summary>
        private void ShowPanel(string tag)
        {
            // A panel is built once through CreatePanel and cached, so returning to a tag shows
            // the same control with its current state.
            if (!_panels.TryGetValue(tag, out Control? panel))
            {
                // A tag without a factory is logged and ignored; the current content and button
                // highlighting stay as they were.
                if (!_panelFactories.ContainsKey(tag))
                {
                    LogHelper.Log("[Settings] Unknown panel requested: " + tag);
                    return;
                }

                panel = CreatePanel(tag);
                _panels[tag] = panel;
            }

            LogHelper.Log("[Settings] Showing panel: " + tag);
            ContentHost.Content = panel;
            foreach (KeyValuePair<string, Button> navigationButton in _navButtons)
            {
                // Highlight matching ignores case, so exactly one tracked button (the one for this
                // tag) carries the "selected" class.
                if (navigationButton.Key.Equals(tag, StringComparison.OrdinalIgnoreCase))
                {
                    if (!navigationButton.Value.Classes.Contains("selected"))
                        navigationButton.Value.Classes.Add("selected");
                }
                else
                {
                    navigationButton.Value.Classes.Remove("selected");
                }
            }

            // These tag checks are exact, case-sensitive comparisons. The loads start without
            // being awaited, so ShowPanel returns at once; the balance load itself returns early
            // after the first run unless forced.
            if (tag == "Balance")
            {
                _ = LoadBalancePanelAsync();
            }
            else if (tag == "AiModels")
            {
                _ = LoadAiModelsPanelAsync();
            }
            else if (tag == "Telegram")
            {
                _ = InitializeTelegramPanelAsync();
            }
        }
        /// <summary>
        /// Строит блок баланса и подписки.
        /// </summary>
        private Control BuildBalancePanel()
        {
            // Controls built here are stored in fields that LoadBalancePanelAsync and
            // SetBalanceStatus update later. Those fields stay null until this runs, which is why
            // the update code checks for null.
            StackPanel panel = Section("Баланс и подписки");
            _balanceStatusText = new TextBlock
            {
                Text = string.Empty,
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_balanceStatusText);

            _buyMultilangButton = new Button { Content = "Приобрести", Width = 100, Height = 26 };
            // The buy button starts the coupon or browser purchase flow.
            _buyMultilangButton.Click += async (_, _) => await OnBuySubscriptionAsync();

            _audioBalanceFrame = Frame(
                SectionTitle("Аудио", 14),
                GridRows(DataActionRow("Осталось:", out _audioBalanceText, "—"))
            );
            // The audio and shot frames stay hidden until a balance snapshot with data arrives.
            _audioBalanceFrame.IsVisible = false;
            panel.Children.Add(_audioBalanceFrame);

            _shotBalanceFrame = Frame(
                SectionTitle("Шоты", 14),
                GridRows(DataActionRow("Доступно:", out _shotBalanceText, "—"))
            );
            _shotBalanceFrame.IsVisible = false;
            panel.Children.Add(_shotBalanceFrame);

            TextBlock autoRenewalStatusText = new()
            {
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // The auto-renewal text starts hidden; this method only sets its translated text and
            // keeps a field reference.
            UiSafe.Do(autoRenewalStatusText, () => autoRenewalStatusText.Text = Tr("subscription_auto_renewal_enabled"));
            _autoRenewalStatusText = autoRenewalStatusText;

            // DataActionRow assigns _multilangEndDateText through its out parameter and places the
            // buy button on the same row.
            panel.Children.Add(Frame(
                SectionTitle("Подписка", 14),
                GridRows(DataActionRow("Действует до:", out _multilangEndDateText, "—", _buyMultilangButton)),
                autoRenewalStatusText
            ));

            return panel;
        }

        /// <summary>
        /// Обновляет блок баланса и подписок на странице настроек.
        /// </summary>
        private async Task<bool> LoadBalancePanelAsync(bool force = false, bool preserveStatus = false)
        {
            // Unless forced, only the first call fetches. Later calls, such as reopening Balance,
            // return true immediately, while the purchase refresh passes force = true.
            if (_balanceLoaded && !force)
            {
                return true;
            }

            // The flag is set before the request, so a failed first load also counts as loaded;
            // later unforced calls return true without retrying.
            _balanceLoaded = true;
            if (!preserveStatus)
            {
                // With preserveStatus the current status text, such as a payment success message,
                // is left in place.
                SetBalanceStatus(T("Загрузка баланса..."), StatusPendingBrush, true);
            }

            try
            {
                // The balance and the subscription refresh run at the same time; WhenAll throws if
                // either fails, which leads to the catch below and a false result.
                Task<BalanceSnapshot> balanceTask = BalanceService.Instance.GetBalanceSnapshotAsync(AppState.UserId);
                Task refreshTask = SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);
                await Task.WhenAll(balanceTask, refreshTask);
                BalanceSnapshot snapshot = await balanceTask;

                // The COMPLEX subscription is read after the refresh has finished, so the end date
                // shown matches the new data.
                UserSubscriptionResponse? subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
                UiSafe.Do(this, () =>
                {
                    bool haveData = snapshot.HaveData;
                    if (_audioBalanceFrame != null)
                    {
                        _audioBalanceFrame.IsVisible = haveData;
                    }

                    if (_shotBalanceFrame != null)
                    {
                        _shotBalanceFrame.IsVisible = haveData;
                    }

                    if (_multilangEndDateText != null)
                    {
                        // The end date is shown as day.month.year hours:minutes, or "—" when there
                        // is no COMPLEX subscription.
                        _multilangEndDateText.Text = subscription != null
                            ? subscription.EndDate.ToString("dd.MM.yyyy HH:mm")
                            : "—";
                    }

                    if (_audioBalanceText != null)
                    {
                        _audioBalanceText.Text = FormatAudioBalance(snapshot);
                    }

                    if (_shotBalanceText != null)
                    {
                        // A missing shot balance shows "—" instead of an empty line.
                        _shotBalanceText.Text = snapshot.ShotBalance?.ToString() ?? "—";
                    }
                });

                if (!preserveStatus)
                {
                    SetBalanceStatus(string.Empty, Brushes.Gray, false);
                }
                return true;
            }
            catch
            {
                if (!preserveStatus)
                {
                    SetBalanceStatus(Tr("error_subscription_load_failed"), StatusErrorBrush, true);
                }
                return false;
            }
        }

        /// <summary>
        /// Форматирует оставшийся баланс аудио для выбранной модели распознавания.
        /// </summary>
        private static string FormatAudioBalance(BalanceSnapshot snapshot)
        {
            // The model is read from AppState.Config, which reflects the last saved settings, not
            // unsaved edits in this window. Parsing ignores case, and unknown text falls back to
            // MULTI_LANG_STREAM.
            string modelText = AppState.Config.GetString("SttModel", SttModel.MULTI_LANG_STREAM.ToString());
            SttModel selectedModel = Enum.TryParse(modelText, true, out SttModel model)
                ? model
                : SttModel.MULTI_LANG_STREAM;
            // If the selected model has no entry, the first balance value in dictionary order is
            // used, or 0 when there are no balances.
            long amount = snapshot.Balances.TryGetValue(selectedModel, out long modelAmount)
                ? modelAmount
                : snapshot.Balances.Values.FirstOrDefault();
            // "—" is shown when the formatter cannot turn the amount into a duration.
            return AudioBalanceTextFormatter.TryFormatRemainingDuration(amount, out string text) ? text : "—";
        }

        /// <summary>
        /// Обновляет верхнюю строку ошибки/загрузки баланса.
        /// </summary>
        private void SetBalanceStatus(string text, IBrush brush, bool visible)
        {
            UiSafe.Do(_balanceStatusText, () =>
            {
                // The null check runs inside the UI callback, so status calls made before
                // BuildBalancePanel has run change nothing.
                if (_balanceStatusText == null)
                {
                    return;
                }

                _balanceStatusText.Text = text;
                _balanceStatusText.Foreground = brush;
                _balanceStatusText.IsVisible = visible;
            });
        }

        /// <summary>
        /// Возвращает кисть активной палитры для успешного состояния.
        /// </summary>
        private IBrush GetStatusSuccessBrush() =>
            ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).PositiveForeground, "#2F7D32");
        /// <summary>
        /// Запускает оплату подписки и последующую проверку её статуса.
        /// </summary>
        private async Task OnBuySubscriptionAsync()
        {
            // Delegates to StartPurchaseAsync.
            await StartPurchaseAsync();
        }

        /// <summary>
        /// Запускает новую покупку и продолжает проверку статуса оплаты.
        /// </summary>
        private async Task StartPurchaseAsync()
        {
            // The end date is captured before paying so it can be compared afterwards; it is null
            // when there is no active COMPLEX subscription.
            DateTime? subscriptionEndDateBeforePayment = GetActiveComplexSubscriptionEndDate();
            PaymentTypeResponseDto? paymentType = await _paymentApiService.CheckPaymentTypeAsync();
            // Only an explicit coupon flag from the server takes the coupon path; a null response
            // falls through to the browser link.
            if (paymentType?.Coupon == true)
            {
                await ProcessCouponPaymentAsync(paymentType.Message, subscriptionEndDateBeforePayment);
                return;
            }

            // Polling starts only when the browser was actually opened.
            if (await OpenPurchaseLinkInBrowserAsync())
            {
                StartPaymentStatusCheck(subscriptionEndDateBeforePayment);
            }
        }

        /// <summary>
        /// Запрашивает код купона, применяет его и обновляет отображаемые балансы.
        /// </summary>
        private async Task ProcessCouponPaymentAsync(string? message, DateTime? subscriptionEndDateBeforePayment)
        {
            // The server message, when present, replaces the default coupon prompt. A cancelled or
            // blank entry returns without touching the status line.
            string? coupon = await PromptTextAsync("Купон", string.IsNullOrWhiteSpace(message) ? T("Введите код купона") : message);
            if (string.IsNullOrWhiteSpace(coupon))
            {
                return;
            }

            SetBalanceStatus(T("Проверка купона..."), StatusPendingBrush, true);
            // The code is trimmed before it is sent. On failure the user sees a dialog and the
            // status line turns to the error colour.
            if (!await _paymentApiService.ApplyCouponAsync(coupon.Trim()))
            {
                await ShowMessageAsync("Купон", T("Не удалось применить купон."));
                SetBalanceStatus(T("Купон не применен"), StatusErrorBrush, true);
                return;
            }

            // preserveStatus is false, so the forced reload replaces the "checking coupon" text
            // with loading and then clears it.
            await RefreshBalancesAfterPaymentAsync(false, subscriptionEndDateBeforePayment);
            await ShowMessageAsync("Купон", T("Подписка обновлена."));
        }

        /// <summary>
        /// Получает ссылку оплаты и открывает её во внешнем браузере.
        /// </summary>
        private async Task<bool> OpenPurchaseLinkInBrowserAsync()
        {
            // A missing link is reported in a dialog and returns false, so no status polling
            // starts.
            string? link = await _paymentApiService.GetPurchaseLinkAsync(AppState.UserId, TranslationManager.GetCurrentLanguageTag(), false);
            if (string.IsNullOrWhiteSpace(link))
            {
                await ShowMessageAsync("Оплата", Tr("error_payment_link_failed"));
                return false;
            }

            try
            {
                // Windows are parked before the browser is launched. On failure they are restored,
                // while after success they stay parked until payment succeeds or another session
                // starts.
                MainWindow? mainWindow = ResolveMainWindow();
                ParkExternalPageWindows(mainWindow);
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                RestoreExternalPageWindows();
                await ShowMessageAsync("Оплата", Tr("error_open_link") + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Запускает таймер и анимацию точек для ожидания завершения оплаты.
        /// </summary>
        private void StartPaymentStatusCheck(DateTime? subscriptionEndDateBeforePayment)
        {
            // Existing timers are stopped first (keeping the status text), so repeated purchases
            // never leave two polling loops running.
            StopPaymentStatusCheck(false);

            // Start time is local DateTime.Now; CheckPaymentStatusAsync sends the whole seconds
            // elapsed since then.
            _paymentStartTime = DateTime.Now;
            _isCheckingPaymentStatus = true;
            _paymentSucceeded = false;
            _currentPaymentSucceeded = false;
            _subscriptionEndDateBeforePayment = subscriptionEndDateBeforePayment;
            _currentPaymentStatusText = Tr("payment_status_checking");
            _dotAnimationCounter = 0;
            SetBalanceStatus(Tr("balance_status_label") + " " + _currentPaymentStatusText, StatusPendingBrush, true);

            // DispatcherTimer ticks on the UI thread, so status updates from the ticks need no
            // marshalling.
            _paymentStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Ticks keep coming every second even while an earlier check is still waiting for the
            // server, so checks can overlap; _paymentSucceeded keeps the success handling to one
            // run.
            _paymentStatusTimer.Tick += async (_, _) => await CheckPaymentStatusAsync();
            _paymentStatusTimer.Start();

            // A separate 300 ms timer only redraws dots on the last known status text.
            _dotAnimationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _dotAnimationTimer.Tick += (_, _) => UpdatePaymentDotAnimation();
            _dotAnimationTimer.Start();
        }

        /// <summary>
        /// Останавливает проверку статуса оплаты и сбрасывает связанные таймеры.
        /// </summary>
        private void StopPaymentStatusCheck(bool hideStatus = true)
        {
            _paymentStatusTimer?.Stop();
            _dotAnimationTimer?.Stop();
            // Both timer fields are cleared so the next StartPaymentStatusCheck creates fresh
            // timers.
            _paymentStatusTimer = null;
            _dotAnimationTimer = null;
            _isCheckingPaymentStatus = false;
            _subscriptionEndDateBeforePayment = null;

            // The status is hidden only when asked and no payment succeeded, so a success message
            // survives a later stop.
            if (hideStatus && !_paymentSucceeded)
            {
                SetBalanceStatus(string.Empty, Brushes.Gray, false);
            }
        }

        /// <summary>
        /// Обновляет анимацию точек в сообщении статуса оплаты.
        /// </summary>
        private void UpdatePaymentDotAnimation()
        {
            // Animation stops once checking ends or the latest status reports success.
            if (!_isCheckingPaymentStatus || _currentPaymentSucceeded)
            {
                return;
            }

            _dotAnimationCounter++;
            // The counter modulo 4 cycles through 1, 2, 3 and 0 dots; for example, a counter of 5
            // gives 1 dot, and a full cycle takes 1.2 s.
            int dotCount = _dotAnimationCounter % 4;
            SetBalanceStatus(Tr("balance_status_label") + " " + _currentPaymentStatusText + new string('.', dotCount), StatusPendingBrush, true);
        }

        /// <summary>
        /// Запрашивает фактический статус оплаты и при успехе обновляет балансы.
        /// </summary>
        private async Task CheckPaymentStatusAsync()
        {
            // A tick that arrives after StopPaymentStatusCheck does nothing.
            if (!_isCheckingPaymentStatus)
            {
                return;
            }

            // Elapsed time is truncated to whole seconds, so 12.8 s is sent as 12.
            long secondsSinceStart = (long)(DateTime.Now - _paymentStartTime).TotalSeconds;
            var response = await _paymentApiService.GetLastPaymentStatusAsync(AppState.UserId, secondsSinceStart);
            string status = response?.Status ?? "unknown";
            string statusText = GetPaymentStatusText(status);
            // Success is detected ignoring case, while GetPaymentStatusText matches exact
            // lower-case codes, so "Succeeded" counts as success but gets the unknown-status text.
            bool succeeded = string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase);

            _currentPaymentStatusText = statusText;
            _currentPaymentSucceeded = succeeded;

            // Statuses other than success keep polling; a second success seen by an overlapping
            // tick is ignored because _paymentSucceeded is already set.
            if (!succeeded || _paymentSucceeded)
            {
                return;
            }

            // The end date is copied before StopPaymentStatusCheck, which clears the field.
            DateTime? subscriptionEndDateBeforePayment = _subscriptionEndDateBeforePayment;
            _paymentSucceeded = true;
            StopPaymentStatusCheck(false);
            SetBalanceStatus(Tr("balance_status_label") + " " + statusText, GetStatusSuccessBrush(), true);
            // Parked windows come back once payment is confirmed.
            RestoreExternalPageWindows();

            // preserveStatus keeps the success message visible while balances reload.
            await RefreshBalancesAfterPaymentAsync(true, subscriptionEndDateBeforePayment);
        }

        /// <summary>
        /// Перечитывает балансы после успешной оплаты и при необходимости обновляет статус аккаунта.
        /// </summary>
        private async Task RefreshBalancesAfterPaymentAsync(bool preserveStatus = false, DateTime? subscriptionEndDateBeforePayment = null)
        {
            // The forced reload bypasses the once-only guard in LoadBalancePanelAsync.
            bool subscriptionsLoaded = await LoadBalancePanelAsync(true, preserveStatus);
            // A subscription change is checked only when the reload succeeded, so stale cached
            // data cannot trigger the chat message.
            bool subscriptionUpdated = subscriptionsLoaded && IsActiveComplexSubscriptionUpdated(subscriptionEndDateBeforePayment);
            MainWindow? mainWindow = ResolveMainWindow();
            if (mainWindow != null)
            {
                // Account status is reloaded whenever the main window is found; the chat message
                // appears only when the subscription end date changed.
                await mainWindow.LoadAccountStatusAsync(false);
                if (subscriptionUpdated)
                {
                    mainWindow.ShowChatSystemMessage(Tr("subscription_purchased_chat_message"), SystemMessageType.Success);
                }
            }
        }

        /// <summary>
        /// Возвращает дату окончания активной комплексной подписки, если она доступна сейчас.
        /// </summary>
        private static DateTime? GetActiveComplexSubscriptionEndDate()
        {
            UserSubscriptionResponse? subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
            // An expired subscription counts as absent and returns null.
            return subscription != null && subscription.EndDate > DateTime.Now
                ? subscription.EndDate
                : null;
        }

        /// <summary>
        /// Определяет, что активная комплексная подписка была продлена или приобретена.
        /// </summary>
        private static bool IsActiveComplexSubscriptionUpdated(DateTime? previousEndDate)
        {
            // No active subscription after payment means nothing was updated.
            DateTime? currentEndDate = GetActiveComplexSubscriptionEndDate();
            if (currentEndDate == null)
            {
                return false;
            }

            // Having no active subscription before and one now counts as a new purchase.
            if (previousEndDate == null)
            {
                return true;
            }

            // Any shift of more than one second counts, in either direction. A 30-day extension
            // returns true, while an identical date returns false.
            return Math.Abs((currentEndDate.Value - previousEndDate.Value).TotalSeconds) > 1;
        }

        /// <summary>
        /// Определяет главное окно приложения независимо от того, как именно оно создано.
        /// </summary>
        private MainWindow? ResolveMainWindow()
        {
            // The owner is preferred. Otherwise the desktop lifetime's main window is used, and
            // null is returned under any other lifetime or window type.
            if (Owner is MainWindow mainWindow)
            {
                return mainWindow;
            }

            return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                ? lifetime.MainWindow as MainWindow
                : null;
        }

        /// <summary>
        /// Отодвигает окна, мешающие пользователю увидеть внешнюю страницу оплаты.
        /// </summary>
        /// <param name="mainWindow">Главное окно приложения.</param>
        /// <returns>Параметры для последующего возврата скрытых окон.</returns>
        private ExternalPageParkingSession ParkExternalPageWindows(MainWindow? mainWindow)
        {
            // Если предыдущий сеанс не был явно завершён, сначала возвращаем его окна.
            RestoreExternalPageWindows();

            // The session receives this window, the main window (possibly null) and true, and
            // becomes the current session before it starts.
            ExternalPageParkingSession session = new(this, mainWindow, true);
            // The field is cleared only if it still holds this session, so a stale session
            // finishing late cannot erase a newer one.
            session.Restored += (_, _) =>
            {
                if (ReferenceEquals(_externalPageParkingSession, session))
                {
                    _externalPageParkingSession = null;
                }
            };
            _externalPageParkingSession = session;
            session.Start();
            return session;
        }

        /// <summary>
        /// Возвращает окнам видимость, зафиксированную в текущем сеансе.
        /// </summary>
        private void RestoreExternalPageWindows()
        {
            // The field is cleared before Restore, so the Restored handler and any repeated call
            // find no session; a second call does nothing.
            ExternalPageParkingSession? session = _externalPageParkingSession;
            if (session == null)
            {
                return;
            }

            _externalPageParkingSession = null;
            session.Restore(false);
        }

        /// <summary>
        /// Преобразует код статуса оплаты в сообщение для интерфейса.
        /// </summary>
        private static string GetPaymentStatusText(string? status)
        {
            // "processing" and "pending" share one text; null and any other code map to the
            // unknown text.
            return status switch
            {
                "processing" => Tr("payment_status_pending"),
                "pending" => Tr("payment_status_pending"),
                "succeeded" => Tr("payment_status_succeeded"),
                "canceled" => Tr("payment_status_canceled"),
                _ => Tr("payment_status_unknown")
            };
        }
    }
}
