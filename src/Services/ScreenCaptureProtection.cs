/*
 * Excludes application windows, raw native window handles and ComboBox drop-down popups from
 * screen capture on Windows by applying a display affinity through Win32DisplayAffinity. All
 * callers share one process-wide state kept under Sync. The first failed attempt switches
 * protection off for everything after it and keeps the exception. A later successful
 * EnsureProtected call switches it back on, while a deliberate removal switches it off until
 * restart. Attached properties record per-control facts so that each event handler is hooked only
 * once. ShowFailureMessageIfNeededAsync tells the user, on the UI thread, at most once, when a
 * failure has switched protection off.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Views;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services
{
    public static class ScreenCaptureProtection
    {
        /// <summary>
        /// Template part name used both for the name-scope lookup in TemplateApplied and for the
        /// preferred match among visual descendants when a drop-down opens.
        /// </summary>
        private const string ComboBoxPopupPartName = "PART_Popup";

        /// <summary>
        /// Lock taken whenever the state fields below are written, so that several of them always
        /// change together.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Set by any failure or removal. While it is true, ShouldProtect is false and new windows,
        /// handles and popups are skipped. It is cleared only by a successful retry when no removal
        /// has happened.
        /// </summary>
        private static bool _protectionDisabled;
        /// <summary>
        /// Set only by a deliberate removal and never cleared. It blocks retries and suppresses the
        /// failure dialog.
        /// </summary>
        private static bool _protectionDisabledUntilRestart;
        /// <summary>
        /// Makes the failure dialog appear at most once per process, even if protection fails again
        /// after a successful retry.
        /// </summary>
        private static bool _failureMessageShown;
        /// <summary>
        /// Exception from the first failure, whose message is appended to the dialog text. It is
        /// reset to null after a removal or a successful retry.
        /// </summary>
        private static Exception? _protectionFailure;

        /// <summary>
        /// Public attached property meant for markup. Setting it to true runs the class handler
        /// registered in the static constructor.
        /// </summary>
        public static readonly AttachedProperty<bool> ProtectPopupFromCaptureProperty =
            AvaloniaProperty.RegisterAttached<ComboBox, bool>(
                "ProtectPopupFromCapture",
                typeof(ScreenCaptureProtection));

        /// <summary>
        /// Marks a ComboBox whose TemplateApplied and DropDownOpened handlers are already hooked,
        /// so that repeat calls add no duplicates.
        /// </summary>
        private static readonly AttachedProperty<bool> ComboBoxProtectionAttachedProperty =
            AvaloniaProperty.RegisterAttached<ComboBox, bool>(
                "ComboBoxProtectionAttached",
                typeof(ScreenCaptureProtection));

        /// <summary>
        /// Marks a Popup whose Opened handler is already hooked.
        /// </summary>
        private static readonly AttachedProperty<bool> PopupProtectionAttachedProperty =
            AvaloniaProperty.RegisterAttached<Popup, bool>(
                "PopupProtectionAttached",
                typeof(ScreenCaptureProtection));

        /// <summary>
        /// Marks a window that has had its first attempt, so that ProtectBeforeShow never tries it
        /// twice. EnsureProtected ignores this flag.
        /// </summary>
        private static readonly AttachedProperty<bool> WindowProtectionAttemptedProperty =
            AvaloniaProperty.RegisterAttached<Window, bool>(
                "WindowProtectionAttempted",
                typeof(ScreenCaptureProtection));

        /// <summary>
        /// Windows carrying this flag are skipped by both ProtectBeforeShow and EnsureProtected.
        /// Only the failure dialog sets it.
        /// </summary>
        private static readonly AttachedProperty<bool> WindowProtectionExemptProperty =
            AvaloniaProperty.RegisterAttached<Window, bool>(
                "WindowProtectionExempt",
                typeof(ScreenCaptureProtection));

        public static bool ComboBoxPopupProtectionEnabled => true;

        public static bool IsDisabledUntilRestart
        {
            get
            {
                lock (Sync)
                {
                    return _protectionDisabledUntilRestart;
                }
            }
        }

        static ScreenCaptureProtection()
        {
            // Runs on every change, including a change to false, so the new value is checked
            // first. Handlers that are already hooked stay in place when the value goes back to
            // false.
            ProtectPopupFromCaptureProperty.Changed.AddClassHandler<ComboBox>((combo, _) =>
            {
                if (GetProtectPopupFromCapture(combo) &&
                    ShouldProtectComboBoxPopups())
                {
                    ProtectComboBoxFromCapture(combo);
                }
            });
        }

        public static bool GetProtectPopupFromCapture(ComboBox combo)
        {
            return combo.GetValue(ProtectPopupFromCaptureProperty);
        }

        public static void SetProtectPopupFromCapture(ComboBox combo, bool value)
        {
            combo.SetValue(ProtectPopupFromCaptureProperty, value);
        }

        /// <summary>
        /// Makes a single first attempt for a window. A failure here switches protection off
        /// globally and stores the exception for the dialog; no retry is made.
        /// </summary>
        public static void ProtectBeforeShow(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);

            if (!ShouldProtectWindow(window))
            {
                return;
            }

            // The window is marked before the call, so a window whose first attempt threw is not
            // retried by this method.
            window.SetValue(WindowProtectionAttemptedProperty, true);

            try
            {
                Win32DisplayAffinity.ApplyOrThrow(window);
            }
            catch (Exception ex) when (IsProtectionFailure(ex))
            {
                DisableProtectionAfterFailure(ex);
            }
        }

        /// <summary>
        /// Retry path. Its gate does not check the global disabled flag, so it still runs after a
        /// failure. A success turns protection back on for everything, unless a removal happened. A
        /// failure is only logged and leaves the stored failure unchanged. It returns false when
        /// the window is skipped or the retry fails.
        /// </summary>
        public static bool EnsureProtected(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);

            if (!ShouldAttemptProtectionRetry(window))
            {
                return false;
            }

            try
            {
                Win32DisplayAffinity.ApplyOrThrow(window);
                window.SetValue(WindowProtectionAttemptedProperty, true);
                ClearProtectionFailureAfterSuccess();
                return true;
            }
            catch (Exception ex) when (IsProtectionFailure(ex))
            {
                LogHelper.Log("Screen capture protection retry failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// No per-handle bookkeeping is kept, so each call applies the affinity again while
        /// protection is on. A failure switches protection off globally, as ProtectBeforeShow does.
        /// </summary>
        public static bool ProtectNativeHandle(nint handle)
        {
            if (!ShouldProtect())
            {
                return false;
            }

            try
            {
                Win32DisplayAffinity.ApplyHandleOrThrow(handle);
                return true;
            }
            catch (Exception ex) when (IsProtectionFailure(ex))
            {
                DisableProtectionAfterFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// A successful removal switches off all protection until restart and drops the stored
        /// failure, so no failure dialog appears. If nothing was removed, the state is left as it
        /// was.
        /// </summary>
        public static bool TryRemove(Window window)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            bool removed = Win32DisplayAffinity.TryRemove(window);
            if (removed)
            {
                DisableProtectionUntilRestart();
            }

            return removed;
        }

        public static bool TryRemoveNativeHandle(nint handle)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            bool removed = Win32DisplayAffinity.TryRemoveHandle(handle);
            if (removed)
            {
                DisableProtectionUntilRestart();
            }

            return removed;
        }

        /// <summary>
        /// Shows the dialog only when protection was switched off by a failure rather than by a
        /// removal, and only once.
        /// </summary>
        public static async Task ShowFailureMessageIfNeededAsync(Window? owner = null)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            // Off the UI thread, the method calls itself again on the UI thread. It then waits on
            // the TaskCompletionSource, so the caller sees the dialog finish or sees its
            // exception.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                var completion = new TaskCompletionSource();
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        await ShowFailureMessageIfNeededAsync(owner);
                        completion.TrySetResult();
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                });
                await completion.Task;
                return;
            }

            Exception? failure;
            lock (Sync)
            {
                if (!_protectionDisabled || _failureMessageShown || _protectionDisabledUntilRestart)
                {
                    return;
                }

                // The flag is set inside the lock before the await, so two concurrent callers
                // cannot both show the dialog.
                _failureMessageShown = true;
                failure = _protectionFailure;
            }

            await ShowFailureDialogAsync(owner, failure);
        }

        /// <summary>
        /// Hooks two handlers once per combo. The first configures the template's PART_Popup when
        /// the template is applied. The second applies the affinity to the popup's top level each
        /// time the drop-down opens. Nothing is hooked if protection is off when this is called.
        /// </summary>
        public static void ProtectComboBoxFromCapture(ComboBox combo)
        {
            if (!ShouldProtectComboBoxPopups() ||
                combo.GetValue(ComboBoxProtectionAttachedProperty))
            {
                return;
            }

            combo.SetValue(ComboBoxProtectionAttachedProperty, true);

            combo.TemplateApplied += (_, e) =>
            {
                if (e.NameScope.Find(ComboBoxPopupPartName) is Popup popup)
                {
                    ProtectPopupFromCapture(popup);
                }
            };

            combo.DropDownOpened += (_, _) =>
            {
                ProtectComboBoxPopup(combo);
            };
        }

        /// <summary>
        /// Builds a borderless, themed message window in code. It finishes when the user closes it
        /// by button, Enter or Escape.
        /// </summary>
        private static async Task ShowFailureDialogAsync(Window? owner, Exception? failure)
        {
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var title = TranslationManager.GetUiTranslation("error_title");
            var message = TranslationManager.GetUiTranslation("error_protect_window_failed") +
                          Environment.NewLine + Environment.NewLine +
                          TranslationManager.GetUiTranslation("info_screen_protect_disabled");
            // The failure text goes on its own line after the translated explanation.
            if (failure != null)
            {
                message += Environment.NewLine + failure.Message;
            }

            var titleText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            var messageText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000")
            };
            var okButton = new Button
            {
                Width = 90,
                Height = 26,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
            };

            UiSafe.Do(titleText, () => titleText.Text = title);
            UiSafe.Do(messageText, () => messageText.Text = message);
            UiSafe.Do(okButton, () => okButton.Content = TranslationManager.GetUiTranslation("ok"));

            var titleBar = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
                Children =
                {
                    titleText
                }
            };

            var content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 12,
                Children =
                {
                    messageText,
                    okButton
                }
            };

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*"),
                Children =
                {
                    titleBar
                }
            };
            Grid.SetRow(content, 1);
            root.Children.Add(content);

            var window = new ProtectedWindow
            {
                Width = 480,
                Height = 190,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                WindowStartupLocation = owner?.IsVisible == true
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000"),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                    Child = root
                }
            };
            // Exempting the dialog makes ProtectBeforeShow and EnsureProtected skip it.
            window.SetValue(WindowProtectionExemptProperty, true);
            UiSafe.Do(window, () => window.Title = title);

            okButton.Click += (_, _) => window.Close(true);
            window.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Escape)
                {
                    window.Close(true);
                    e.Handled = true;
                }
            };
            // The window has no decorations, so the custom title bar drags it. Presses that start
            // on a Button are ignored.
            titleBar.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed &&
                    e.Source is not Button)
                {
                    window.BeginMoveDrag(e);
                }
            };

            // With a visible owner, the dialog is shown modally through the helper. Otherwise it
            // is shown modeless, and the Closed event completes the wait.
            if (owner?.IsVisible == true)
            {
                await OwnedDialogHelper.ShowDialogAsync<bool?>(window, owner);
                return;
            }

            var completion = new TaskCompletionSource();
            window.Closed += (_, _) => completion.TrySetResult();
            window.Show();
            await completion.Task;
        }

        /// <summary>
        /// Gate for the first attempt. It needs Windows, protection still on, no design mode, no
        /// exemption and no earlier attempt on this window.
        /// </summary>
        private static bool ShouldProtectWindow(Window window)
        {
            return ShouldProtect() &&
                   !global::Avalonia.Controls.Design.IsDesignMode &&
                   !window.GetValue(WindowProtectionExemptProperty) &&
                   !window.GetValue(WindowProtectionAttemptedProperty);
        }

        /// <summary>
        /// Unlike ShouldProtectWindow, this ignores both the global disabled flag and the attempted
        /// mark, so only non-Windows, design mode, a removal or an exemption stop a retry.
        /// </summary>
        private static bool ShouldAttemptProtectionRetry(Window window)
        {
            return OperatingSystem.IsWindows() &&
                   !global::Avalonia.Controls.Design.IsDesignMode &&
                   !IsDisabledUntilRestart &&
                   !window.GetValue(WindowProtectionExemptProperty);
        }

        private static bool ShouldProtect()
        {
            return OperatingSystem.IsWindows() && !_protectionDisabled;
        }

        private static bool ShouldProtectComboBoxPopups()
        {
            return ComboBoxPopupProtectionEnabled && ShouldProtect();
        }

        /// <summary>
        /// Only these exception types count as protection failures. Any other exception thrown by
        /// Win32DisplayAffinity reaches the caller.
        /// </summary>
        private static bool IsProtectionFailure(Exception ex)
        {
            return ex is
                Win32Exception or
                InvalidOperationException or
                PlatformNotSupportedException or
                ExternalException;
        }

        /// <summary>
        /// The first failure wins: while protection is off, later failures are neither stored nor
        /// logged here.
        /// </summary>
        private static void DisableProtectionAfterFailure(Exception exception)
        {
            lock (Sync)
            {
                if (_protectionDisabled)
                {
                    return;
                }

                _protectionDisabled = true;
                _protectionFailure = exception;
            }

            LogHelper.Log("Screen capture protection disabled because WDA_EXCLUDEFROMCAPTURE could not be applied.", exception);
        }

        private static void DisableProtectionUntilRestart()
        {
            lock (Sync)
            {
                _protectionDisabled = true;
                _protectionDisabledUntilRestart = true;
                _protectionFailure = null;
            }
        }

        /// <summary>
        /// After a removal, a success only clears the stored failure, and protection stays off.
        /// Otherwise protection is turned back on.
        /// </summary>
        private static void ClearProtectionFailureAfterSuccess()
        {
            lock (Sync)
            {
                if (_protectionDisabledUntilRestart)
                {
                    _protectionFailure = null;
                    return;
                }

                _protectionDisabled = false;
                _protectionFailure = null;
            }
        }

        /// <summary>
        /// Prefers the descendant Popup named PART_Popup and falls back to the first Popup of any
        /// name. It both hooks the popup and protects its current top level straight away.
        /// </summary>
        private static void ProtectComboBoxPopup(ComboBox combo)
        {
            if (!ShouldProtectComboBoxPopups())
            {
                return;
            }

            var popup = combo.GetVisualDescendants()
                .OfType<Popup>()
                .FirstOrDefault(x => string.Equals(x.Name, ComboBoxPopupPartName, StringComparison.Ordinal)) ??
                combo.GetVisualDescendants().OfType<Popup>().FirstOrDefault();

            if (popup != null)
            {
                ProtectPopupFromCapture(popup);
                ProtectPopupTopLevel(popup);
            }
        }

        /// <summary>
        /// Sets ShouldUseOverlayLayer on every call, even when the Opened handler is already
        /// hooked, so the popup draws in the host's overlay layer instead of its own window.
        /// </summary>
        public static void ProtectPopupFromCapture(Popup popup)
        {
            if (!ShouldProtectComboBoxPopups())
            {
                return;
            }

            popup.ShouldUseOverlayLayer = true;

            if (popup.GetValue(PopupProtectionAttachedProperty))
            {
                return;
            }

            popup.SetValue(PopupProtectionAttachedProperty, true);
            popup.Opened += (_, _) =>
            {
                ProtectPopupTopLevel(popup);
            };
        }

        /// <summary>
        /// Posted at Loaded priority so that the popup content is attached before its TopLevel is
        /// looked up. The gate is checked again because protection may have switched off in the
        /// meantime.
        /// </summary>
        private static void ProtectPopupTopLevel(Popup popup)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!ShouldProtectComboBoxPopups() || popup.Child is not Visual popupRoot)
                {
                    return;
                }

                try
                {
                    var topLevel = TopLevel.GetTopLevel(popupRoot);
                    if (topLevel != null)
                    {
                        Win32DisplayAffinity.ApplyOrThrow(topLevel);
                    }
                }
                catch (Exception ex) when (IsProtectionFailure(ex))
                {
                    DisableProtectionAfterFailure(ex);
                }
            }, DispatcherPriority.Loaded);
        }
    }
}
