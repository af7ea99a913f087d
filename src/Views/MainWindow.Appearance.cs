/*
 * Manages the main window's appearance and the account figures shown in its header. Theme surface
 * brushes are painted at one shared paint opacity, taken from `_mainSurfaceOpacity` unless
 * `_clickThroughMirrorSourceOpaque` forces 1.0. Header accent brushes come either from per-role
 * palette colours or from one configured accent in the unified colour design. A transparency
 * slider change flows through `ApplyWindowOpacity` into `ApplyMainSurfaceOpacity`, the chat
 * handler and the asked-questions window, and is then saved. Font settings size the question box
 * and model picker, action buttons are laid out in a rebuilt grid, and the subscription and
 * shot-balance loaders update the `_shotBalanceLimited` and `_currentShotBalance` fields that gate
 * the screenshot buttons.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Markdig;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Repaints every themed surface brush at the current paint opacity and then reapplies the
        /// header palette, the Velbedex surfaces and the per-control opacity. Each surface is
        /// written under two resource keys, an App-prefixed one and a plain one, so styles that
        /// look up either key receive the same brush.
        /// </summary>
        private void ApplyMainSurfaceOpacity(JsonConfigStore? interfaceColorConfig = null)
        {
            // The paint opacity is read once and passed to every brush below, so all surfaces fade
            // together. When the click-through mirror source must be opaque, this is 1.0 whatever
            // the slider says.
            var paintOpacity = GetMainSurfacePaintOpacity();
            var palette = ApplicationThemeService.GetPalette(_currentVisualSettings.Theme);
            var chrome = palette.MainChromeBackground;
            // The chat surface colour is looked up through the "ChatBackgroundColor" config entry,
            // with the theme's chat colour passed in alongside it, so the chat area can differ
            // from the palette.
            var chat = ChatBackgroundSettings.GetEffectiveColor(AppState.Config, "ChatBackgroundColor", palette.ChatBackground);
            SetMainSurfaceBrush("AppWindowBackgroundBrush", palette.WindowBackground, paintOpacity);
            SetMainSurfaceBrush("WindowBackgroundBrush", palette.WindowBackground, paintOpacity);
            SetMainSurfaceBrush("AppContentBackgroundBrush", palette.ContentBackground, paintOpacity);
            SetMainSurfaceBrush("ContentBackgroundBrush", palette.ContentBackground, paintOpacity);
            // The header and sidebar are painted with the same chrome colour under all four keys.
            SetMainSurfaceBrush("AppHeaderBackgroundBrush", chrome, paintOpacity);
            SetMainSurfaceBrush("HeaderBackgroundBrush", chrome, paintOpacity);
            SetMainSurfaceBrush("AppSidebarBackgroundBrush", chrome, paintOpacity);
            SetMainSurfaceBrush("SidebarBackgroundBrush", chrome, paintOpacity);
            SetMainSurfaceBrush("AppButtonBackgroundBrush", palette.ButtonBackground, paintOpacity);
            SetMainSurfaceBrush("ButtonBrush", palette.ButtonBackground, paintOpacity);
            SetMainSurfaceBrush("AppButtonHoverBackgroundBrush", palette.ButtonHoverBackground, paintOpacity);
            SetMainSurfaceBrush("ButtonHoverBrush", palette.ButtonHoverBackground, paintOpacity);
            SetMainSurfaceBrush("AppButtonPressedBackgroundBrush", palette.ButtonPressedBackground, paintOpacity);
            SetMainSurfaceBrush("ButtonPressedBrush", palette.ButtonPressedBackground, paintOpacity);
            SetMainSurfaceBrush("AppDisabledButtonBackgroundBrush", palette.DisabledButtonBackground, paintOpacity);
            SetMainSurfaceBrush("DisabledButtonBrush", palette.DisabledButtonBackground, paintOpacity);
            SetMainSurfaceBrush("AppActionButtonDisabledBackgroundBrush", palette.ActionButtonDisabledBackground, paintOpacity);
            SetMainSurfaceBrush("AppInputBackgroundBrush", palette.InputBackground, paintOpacity);
            SetMainSurfaceBrush("InputBackgroundBrush", palette.InputBackground, paintOpacity);
            SetMainSurfaceBrush("AppQuestionInputBackgroundBrush", palette.QuestionInputBackground, paintOpacity);
            SetMainSurfaceBrush("QuestionInputBrush", palette.QuestionInputBackground, paintOpacity);
            SetMainSurfaceBrush("AppOverlayButtonBackgroundBrush", palette.OverlayButtonBackground, paintOpacity);
            SetMainSurfaceBrush("OverlayButtonBrush", palette.OverlayButtonBackground, paintOpacity);
            SetMainSurfaceBrush("AppTabBackgroundBrush", palette.TabBackground, paintOpacity);
            SetMainSurfaceBrush("TabBackground", palette.TabBackground, paintOpacity);
            SetMainSurfaceBrush("AppTabSelectedBackgroundBrush", palette.TabSelectedBackground, paintOpacity);
            SetMainSurfaceBrush("TabSelectedBrush", palette.TabSelectedBackground, paintOpacity);
            SetMainSurfaceBrush("AppChatBackgroundBrush", chat, paintOpacity);
            SetMainSurfaceBrush("ChatBackgroundBrush", chat, paintOpacity);
            SetMainSurfaceBrush("MainSidebarBlockBackgroundBrush", palette.MainSidebarBlockBackground, paintOpacity);
            // The primary-button keys reuse the ordinary button colours, so primary buttons match
            // the other buttons in every state.
            SetMainSurfaceBrush("PrimaryButtonBackgroundBrush", palette.ButtonBackground, paintOpacity);
            SetMainSurfaceBrush("PrimaryButtonHoverBrush", palette.ButtonHoverBackground, paintOpacity);
            SetMainSurfaceBrush("PrimaryButtonPressedBrush", palette.ButtonPressedBackground, paintOpacity);
            // The brush resources are written first. The header palette and the Velbedex surfaces
            // then take the same paint opacity, and the unified path reads it again for the frame
            // background.
            ApplyMainHeaderPalette(palette, interfaceColorConfig);
            ApplyVelbedexSurfacePalette(palette, interfaceColorConfig, paintOpacity);
            ApplyMainInteractiveControlsOpacity(paintOpacity);
            // In phantom mode the fresh chrome brush is only stored in
            // `_headerBackgroundBeforePhantom` and is not painted, so the stored value still
            // tracks the latest theme and opacity.
            var brush = CreateMainSurfaceBrush(chrome, paintOpacity);
            if (_phantomWindowEnabled)
            {
                _headerBackgroundBeforePhantom = brush;
                return;
            }

            // While the invisibility-disabled visual state is active, the header background is
            // left untouched.
            if (!IsInvisibilityDisabledVisualStateActive())
            {
                ApplyHeaderBackground(brush);
            }
        }

        private double GetMainSurfacePaintOpacity()
        {
            // Example: with the slider at 0.6, surfaces paint at 0.6; once
            // `_clickThroughMirrorSourceOpaque` is set they paint at 1.0 while
            // `_mainSurfaceOpacity` keeps 0.6.
            return _clickThroughMirrorSourceOpaque ? 1.0 : _mainSurfaceOpacity;
        }

        private void SetMainSurfaceBrush(string key, string color, double opacity)
        {
            // Each call builds a new brush and replaces whatever was stored under the key, so
            // repeated theme or opacity changes never stack.
            Resources[key] = CreateMainSurfaceBrush(color, opacity);
        }

        private void ApplyMainHeaderPalette(ApplicationThemePalette palette, JsonConfigStore? interfaceColorConfig)
        {
            // The unified design returns early, so none of the classic per-role brushes or button
            // accents below are set. `MainFrameAccentBrush` and
            // `MainHeaderTransparencyAccentBrush` are written only on that path.
            if (ApplicationAppearanceSettings.UseUnifiedColorDesign)
            {
                ApplyUnifiedColorHeaderPalette(interfaceColorConfig);
                return;
            }

            SetMainHeaderBrush("MainHeaderForegroundBrush", palette.MainHeaderForeground);
            // Hover and pressed tints keep the accent's RGB with a fixed alpha: 33 out of 255 is
            // about 13% coverage for hover, and 51 out of 255 is 20% for pressed.
            SetMainHeaderTintBrush("MainHeaderHoverBrush", palette.MainHeaderNeutralAccent, 33);
            SetMainHeaderTintBrush("MainHeaderPressedBrush", palette.MainHeaderNeutralAccent, 51);
            SetMainHeaderBrush("MainHeaderAnswerAccentBrush", palette.MainHeaderAnswerAccent);
            SetMainHeaderTintBrush("MainHeaderAnswerHoverBrush", palette.MainHeaderAnswerAccent, 33);
            SetMainHeaderTintBrush("MainHeaderAnswerPressedBrush", palette.MainHeaderAnswerAccent, 51);
            SetMainHeaderTintBrush("MainHeaderAudioHoverBrush", palette.MainHeaderAudioAccent, 33);
            SetMainHeaderTintBrush("MainHeaderAudioPressedBrush", palette.MainHeaderAudioAccent, 51);
            SetMainHeaderBrush("MainHeaderStartAccentBrush", palette.MainHeaderStartAccent);
            SetMainHeaderTintBrush("MainHeaderStartHoverBrush", palette.MainHeaderStartAccent, 33);
            SetMainHeaderTintBrush("MainHeaderStartPressedBrush", palette.MainHeaderStartAccent, 51);
            SetMainHeaderBrush("MainHeaderShotAccentBrush", palette.MainHeaderShotAccent);
            SetMainHeaderTintBrush("MainHeaderShotHoverBrush", palette.MainHeaderShotAccent, 33);
            SetMainHeaderTintBrush("MainHeaderShotPressedBrush", palette.MainHeaderShotAccent, 51);

            // The accents are parsed back into colours because `AccentColor` on the buttons takes
            // a `Color`, not a brush.
            var neutralColor = ParseMainHeaderColor(palette.MainHeaderNeutralAccent);
            var audioColor = ParseMainHeaderColor(palette.MainHeaderAudioAccent);
            var answerColor = ParseMainHeaderColor(palette.MainHeaderAnswerAccent);
            var startColor = ParseMainHeaderColor(palette.MainHeaderStartAccent);
            var shotColor = ParseMainHeaderColor(palette.MainHeaderShotAccent);

            SettingsButton.AccentColor = neutralColor;
            MiniToggleStartButton.AccentColor = startColor;
            MiniToggleAudioSourceButton.AccentColor = audioColor;
            MiniScreenshotButton.AccentColor = shotColor;
            // The code review button shares the screenshot accent.
            MiniCodeReviewButton.AccentColor = shotColor;
            MiniShowHistoryButton.AccentColor = neutralColor;
            MiniAskedQuestionsToggleButton.AccentColor = neutralColor;
            MiniUpdateButton.AccentColor = neutralColor;
            ToggleAudioSourceButton.AccentColor = audioColor;
            AnswerModeHeaderButton.AccentColor = answerColor;
            AskedQuestionsToggleButton.AccentColor = neutralColor;
            ResizeButton.AccentColor = neutralColor;
            // The classic path leaves `MiniAnswerModeHeaderButton`, `ShowHistoryButton` and
            // `CloseButton` without an accent assignment; the unified list does include them.
            RestoreButton.AccentColor = neutralColor;
        }

        private void ApplyUnifiedColorHeaderPalette(JsonConfigStore? interfaceColorConfig)
        {
            var frameColor = ApplicationThemeService.GetConfiguredBorderColor(interfaceColorConfig);
            var accentColor = ApplicationThemeService.GetConfiguredMainIconColor(interfaceColorConfig);
            // Every header accent key gets the single configured accent, so each button role looks
            // the same in unified mode. The tints still use alpha 33 and 51.
            SetMainHeaderBrush("MainFrameAccentBrush", frameColor);
            SetMainHeaderBrush("MainHeaderForegroundBrush", accentColor);
            SetMainHeaderBrush("MainHeaderTransparencyAccentBrush", accentColor);
            SetMainHeaderTintBrush("MainHeaderHoverBrush", accentColor, 33);
            SetMainHeaderTintBrush("MainHeaderPressedBrush", accentColor, 51);
            SetMainHeaderBrush("MainHeaderAnswerAccentBrush", accentColor);
            SetMainHeaderTintBrush("MainHeaderAnswerHoverBrush", accentColor, 33);
            SetMainHeaderTintBrush("MainHeaderAnswerPressedBrush", accentColor, 51);
            SetMainHeaderTintBrush("MainHeaderAudioHoverBrush", accentColor, 33);
            SetMainHeaderTintBrush("MainHeaderAudioPressedBrush", accentColor, 51);
            SetMainHeaderBrush("MainHeaderStartAccentBrush", accentColor);
            SetMainHeaderTintBrush("MainHeaderStartHoverBrush", accentColor, 33);
            SetMainHeaderTintBrush("MainHeaderStartPressedBrush", accentColor, 51);
            SetMainHeaderBrush("MainHeaderShotAccentBrush", accentColor);
            SetMainHeaderTintBrush("MainHeaderShotHoverBrush", accentColor, 33);
            SetMainHeaderTintBrush("MainHeaderShotPressedBrush", accentColor, 51);

            var accentParsedColor = ParseMainHeaderColor(accentColor);
            var accentBrush = ApplicationThemeService.CreateBrush(accentColor);
            // This brush is the accent's RGB at `RecordingIndicatorAccentBlurAlpha`, a translucent
            // fill behind the recording status panels.
            var accentBlurBrush = new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(
                RecordingIndicatorAccentBlurAlpha,
                accentParsedColor.R,
                accentParsedColor.G,
                accentParsedColor.B));
            // In the Velbedex layout the mini start icon sits on an accent fill, so it is drawn
            // white instead of in the accent colour.
            var accentContentBrush = UsesVelbedexLayout ? Brushes.White : accentBrush;

            ToggleStartIndicator.Fill = accentBrush;
            MiniToggleStartIcon.Fill = accentContentBrush;

            foreach (var button in GetUnifiedColorAccentButtons())
            {
                button.AccentColor = accentParsedColor;
            }

            // Margin and corner radius both come from `AnswerModelPopupWindowMargin`. The frame
            // background is repainted with the theme's window colour at the current paint opacity,
            // so it follows the slider like the other surfaces.
            MainFrameBorder.Margin = new Thickness(AnswerModelPopupWindowMargin);
            MainFrameBorder.CornerRadius = new CornerRadius(AnswerModelPopupWindowMargin);
            MainFrameBorder.BorderThickness = new Thickness(1);
            MainFrameBorder.BorderBrush = ApplicationThemeService.CreateBrush(frameColor);
            MainFrameBorder.Background = CreateMainSurfaceBrush(
                ApplicationThemeService.GetPalette(_currentVisualSettings.Theme).WindowBackground,
                GetMainSurfacePaintOpacity());
            // Clipping keeps children from drawing past the rounded corners of the frame and of
            // the content border.
            MainFrameBorder.ClipToBounds = true;
            MainContentBorder.CornerRadius = new CornerRadius(ContentFrameCornerRadius);
            MainContentBorder.ClipToBounds = true;
            // Only the header's top corners are rounded. A 1-pixel bottom border in the frame
            // colour separates the header from the content.
            HeaderBar.CornerRadius = new CornerRadius(ContentFrameCornerRadius, ContentFrameCornerRadius, 0, 0);
            HeaderBar.BorderBrush = ApplicationThemeService.CreateBrush(frameColor);
            HeaderBar.BorderThickness = new Thickness(0, 0, 0, 1);

            CloseIconPath.Stroke = accentBrush;
            ScreenRecordingIconPath.Fill = accentBrush;
            RecordingStatusPanel.Background = accentBlurBrush;
            RecordingStatusPanel.BorderBrush = accentBrush;
            RecordingStatusPanel.BorderThickness = new Thickness(1);
            RecordingSecondsTextBlock.Foreground = accentBrush;
            MiniRecordingStatusPanel.Background = accentBlurBrush;
            MiniRecordingStatusPanel.BorderBrush = accentBrush;
            MiniRecordingStatusPanel.BorderThickness = new Thickness(1);
            MiniRecordingSecondsTextBlock.Foreground = accentBrush;
            ResetDateText.Foreground = accentBrush;

            // The clear-context, clear-chat and scroll-to-bottom buttons lose their border and
            // take the accent as foreground, so their unified icons are drawn in the accent.
            foreach (var button in new[] { ClearContextButton, ClearChatButton, ScrollToBottomButton })
            {
                button.BorderBrush = Brushes.Transparent;
                button.BorderThickness = new Thickness(0);
                button.Foreground = accentBrush;
            }

            // The unified icon variants are shown and the classic ones hidden, and the mini
            // answer-mode button is made visible.
            ClassicAnswerModeIcon.IsVisible = false;
            UnifiedAnswerModeIcon.IsVisible = true;
            MiniAnswerModeHeaderButton.IsVisible = true;

            ClassicClearContextIcon.IsVisible = false;
            UnifiedClearContextIcon.IsVisible = true;
            ClassicClearChatIcon.IsVisible = false;
            UnifiedClearChatIcon.IsVisible = true;
            ClassicScrollToBottomIcon.IsVisible = false;
            UnifiedScrollToBottomIcon.IsVisible = true;
        }

        /// <summary>
        /// Yields the 16 buttons that receive the unified accent, lazily in the order listed.
        /// </summary>
        private IEnumerable<AccentIconButton> GetUnifiedColorAccentButtons()
        {
            yield return SettingsButton;
            yield return MiniToggleStartButton;
            yield return MiniToggleAudioSourceButton;
            yield return MiniScreenshotButton;
            yield return MiniCodeReviewButton;
            yield return MiniShowHistoryButton;
            yield return MiniAskedQuestionsToggleButton;
            yield return MiniUpdateButton;
            yield return MiniAnswerModeHeaderButton;
            yield return ToggleAudioSourceButton;
            yield return AnswerModeHeaderButton;
            yield return AskedQuestionsToggleButton;
            yield return ShowHistoryButton;
            yield return ResizeButton;
            yield return RestoreButton;
            yield return CloseButton;
        }

        private void SetMainHeaderBrush(string key, string color)
        {
            // Header brushes are created at full strength; the surface paint opacity is not
            // applied to them.
            Resources[key] = ApplicationThemeService.CreateBrush(color);
        }

        private void SetMainHeaderTintBrush(string key, string color, byte alpha)
        {
            // Example: an accent of #FF3366 with alpha 51 gives ARGB(51, 0xFF, 0x33, 0x66). Any
            // alpha in the source colour is discarded.
            var parsedColor = ParseMainHeaderColor(color);
            Resources[key] = new SolidColorBrush(
                global::Avalonia.Media.Color.FromArgb(
                    alpha,
                    parsedColor.R,
                    parsedColor.G,
                    parsedColor.B));
        }

        private static global::Avalonia.Media.Color ParseMainHeaderColor(string color)
        {
            // The explicit cast throws `InvalidCastException` if `CreateBrush` returns a brush
            // that is not a `SolidColorBrush`.
            return ((SolidColorBrush)ApplicationThemeService.CreateBrush(color)).Color;
        }

        private static SolidColorBrush CreateMainSurfaceBrush(string color, double opacity)
        {
            var brush = (SolidColorBrush)ApplicationThemeService.CreateBrush(color);
            // Opacity is set on the brush, not on a control, so only the fill painted with it
            // fades while text and icons drawn over it stay fully visible.
            brush.Opacity = ClampWindowOpacity(opacity);
            return brush;
        }

        private void ApplyMainInteractiveControlsOpacity(double opacity)
        {
            // The two control lists share no control, so their order does not matter. Header and
            // mini buttons always stay fully opaque, and the five standard header controls follow
            // the requested opacity.
            var requestedOpacity = ClampWindowOpacity(opacity);

            foreach (var control in GetAlwaysOpaqueHeaderControls())
            {
                control.Opacity = 1.0;
            }

            foreach (var control in GetMainOpacityAwareControls())
            {
                // Example: at slider 0.5, `ToggleStartButton` and the other four standard controls
                // draw at half opacity while `SettingsButton` and the mini buttons stay at 1.0.
                control.Opacity = requestedOpacity;
            }
        }

        private IEnumerable<global::Avalonia.Controls.Control> GetAlwaysOpaqueHeaderControls()
        {
            yield return SettingsButton;
            yield return ResizeButton;
            yield return RestoreButton;
            yield return CloseButton;
            yield return MiniToggleStartButton;
            yield return MiniToggleAudioSourceButton;
            yield return MiniScreenshotButton;
            yield return MiniCodeReviewButton;
            yield return MiniShowHistoryButton;
            yield return MiniAskedQuestionsToggleButton;
            yield return MiniUpdateButton;
        }

        private IEnumerable<global::Avalonia.Controls.Control> GetMainOpacityAwareControls()
        {
            yield return ToggleStartButton;
            yield return ToggleAudioSourceButton;
            yield return AnswerModeHeaderButton;
            yield return AskedQuestionsToggleButton;
            yield return ShowHistoryButton;
        }

        private async Task<SubscriptionAccountStatus?> LoadSubscriptionDateAsync()
        {
            try
            {
                // Cached status is allowed here, and `GetSubscriptionEndDateLabel` is passed to
                // produce the end-date label.
                var status = await SubscriptionCheckService.GetSubscriptionAccountStatusAsync<SubscriptionStatus>(
                    useCache: true,
                    endDateSelector: GetSubscriptionEndDateLabel);
                // State and date are stored before the UI update, so a later failed load can fall
                // back to these last known values.
                AccountStatusState = status.State;
                AccountStatusDate = status.StatusDate.HasValue
                    ? TrialActivationService.GetEffectiveSubscriptionExpiryTimestampFromAccountStatus(status.StatusDate)
                    : null;
                Melvalin.Avalonia.Services.LogHelper.Log(
                    $"[AccountStatus] State={status.State}, date={status.FormattedEndDate}", null);

                UiSafe.Do(this, () =>
                {
                    // The "continue without restrictions" button appears only while the trial
                    // banner is visible and the status reports an active expiry. The countdown is
                    // then refreshed as well.
                    if (_trialBanner.IsVisible && status.HasActiveExpiry)
                    {
                        ContinueWithoutRestrictionsButton.IsVisible = true;
                        UpdateTrialCountdownText();
                    }

                    UpdateAccountStatusText(status);
                });

                return status;
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[AccountStatus] Subscription status load failed: " + ex.Message, ex);
                // The fallback reuses the last stored state and drops the date when that state is
                // `Inactive`. Example: an earlier Active state with a stored timestamp keeps the
                // date, formatted as "dd MMMM yyyy" in the current culture. All trial flags are
                // false and the trial days remaining are 0.
                var statusDate = AccountStatusState == AccountStatusIndicatorState.Inactive ? null : AccountStatusDate;
                var fallback = new SubscriptionAccountStatus(
                    AccountStatusState,
                    statusDate,
                    statusDate.HasValue
                        ? DateTimeOffset.FromUnixTimeMilliseconds(statusDate.Value).ToString("dd MMMM yyyy")
                        : string.Empty,
                    TrialEligible: false,
                    TrialActive: false,
                    TrialEnded: false,
                    TrialDaysRemaining: 0);
                UiSafe.Do(this, () => UpdateAccountStatusText(fallback));
                return fallback;
            }
        }

        private async Task LoadBalanceSnapshotAsync()
        {
            try
            {
                // A missing shot balance is treated as 0, so a limited account with no count
                // disables the shot buttons.
                var snapshot = await BalanceService.Instance.GetBalanceSnapshotAsync(AppState.UserId);
                ApplyShotBalance(snapshot.ShotBalanceLimited, snapshot.ShotBalance ?? 0);

                Melvalin.Avalonia.Services.LogHelper.Log(
                    $"[AccountStatus] Usage balances loaded. audioLimited={snapshot.AudioBalanceLimited}, " +
                    $"shotLimited={snapshot.ShotBalanceLimited}, shots={snapshot.ShotBalance}",
                    null);
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[AccountStatus] Usage balance load failed: " + ex.Message, ex);
                // On failure only the counter text is hidden. `_shotBalanceLimited`,
                // `_currentShotBalance` and the buttons' enabled state keep their previous values.
                UiSafe.Do(this, () => ShotBalanceText.IsVisible = false);
            }
        }

        private void ApplyShotBalance(bool limited, long balance)
        {
            // The fields are written before the UI callback, so `HasEnoughShotsForRequest` sees
            // the new values at once. Negative balances are clamped to 0.
            _shotBalanceLimited = limited;
            _currentShotBalance = Math.Max(0L, balance);

            UiSafe.Do(this, () =>
            {
                ShotBalanceText.Text = _currentShotBalance.ToString(CultureInfo.InvariantCulture);
                ShotBalanceText.IsVisible = _shotBalanceLimited;
                // Example: limited with balance 0 disables the shot buttons; limited with 3
                // enables them and shows "3"; unlimited enables them and hides the counter
                // whatever the balance.
                ApplyShotButtonsEnabled(!_shotBalanceLimited || _currentShotBalance > 0);
            });
        }

        public bool HasEnoughShotsForRequest()
        {
            // Uses the same rule as the button enablement in `ApplyShotBalance`: an unlimited
            // account always passes, and a limited one passes only with at least one shot left.
            return !_shotBalanceLimited || _currentShotBalance > 0;
        }

        public async Task RefreshShotBalanceAsync()
        {
            // Unlike `LoadBalanceSnapshotAsync`, this has no try/catch, so a failed balance
            // request reaches the caller and leaves the current values unchanged.
            var snapshot = await BalanceService.Instance.GetBalanceSnapshotAsync(AppState.UserId);
            ApplyShotBalance(snapshot.ShotBalanceLimited, snapshot.ShotBalance ?? 0);
        }

        private void ApplyFontFamily(string fontFamily)
        {
            // A null or blank family falls back to "Segoe UI"; other names are trimmed. The
            // resolved name is stored in the visual settings and then pushed to the window, the
            // chat messages and the asked-questions window.
            var resolvedFontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily.Trim();
            _currentVisualSettings.FontFamily = resolvedFontFamily;

            FontFamily = new FontFamily(resolvedFontFamily);
            _chatMessageHandler?.UpdateAllMessagesFontFamily(resolvedFontFamily);
            ApplyAskedQuestionsWindowAppearance();
        }

        private void ConfigureTransparencySlider(double windowOpacity)
        {
            // The slider runs from 0.2 to 1.0 in steps of 0.05.
            HeaderTransparencySlider.Minimum = 0.2;
            HeaderTransparencySlider.Maximum = 1.0;
            HeaderTransparencySlider.TickFrequency = 0.05;

            // The handler is attached only on the first call, so repeated calls only resync the
            // value and never add duplicate handlers.
            if (!_transparencySliderWired)
            {
                HeaderTransparencySlider.ValueChanged += (_, _) => HeaderTransparencySliderOnValueChanged();
                _transparencySliderWired = true;
            }

            // The guard makes the handler ignore this programmatic update, so syncing neither
            // reapplies nor saves the opacity. The `finally` block clears the guard even if
            // setting the value throws.
            _syncingTransparencySlider = true;
            try
            {
                HeaderTransparencySlider.Value = ClampWindowOpacity(windowOpacity);
            }
            finally
            {
                _syncingTransparencySlider = false;
            }
        }

        private void HeaderTransparencySliderOnValueChanged()
        {
            if (_syncingTransparencySlider)
            {
                return;
            }

            // A user move is clamped, applied live and then persisted.
            var opacity = ClampWindowOpacity(HeaderTransparencySlider.Value);
            ApplyWindowOpacity(opacity);
            SaveWindowOpacity(opacity);
        }

        private void ApplyWindowOpacity(double opacity)
        {
            _mainSurfaceOpacity = ClampWindowOpacity(opacity);
            // The window itself stays fully opaque; transparency comes only from the brush opacity
            // applied to surfaces and to selected controls.
            base.Opacity = 1.0;
            ApplyMainSurfaceOpacity();
            // The chat handler gets the effective paint opacity, which may be 1.0 while the mirror
            // source is opaque.
            _chatMessageHandler?.UpdateSurfaceOpacity(GetMainSurfacePaintOpacity());
            ApplyAskedQuestionsWindowAppearance();
            ScheduleClickThroughMirrorWindowUpdate();
        }

        private static double ClampWindowOpacity(double opacity)
        {
            return MainVisualSettingsStore.ClampWindowOpacity(opacity);
        }

        private static void SaveWindowOpacity(double opacity)
        {
            MainVisualSettingsStore.SaveWindowOpacity(opacity);
        }

        /// <summary>
        /// Sizes the question box from the font size. In the Velbedex layout the box is never
        /// shorter than VelbedexComposerHeight, and the model picker uses the fixed Velbedex header
        /// height instead of the box height.
        /// </summary>
        private void ApplyFontSize(int fontSize)
        {
            _currentVisualSettings.FontSize = fontSize;
            // Example: if the computed line height plus vertical padding and border comes to less
            // than `QuestionInputMinControlHeight`, the minimum is used; otherwise the sum is
            // rounded up.
            var sourceHeight = CalculateQuestionInputControlHeight(fontSize);
            var questionInputControlHeight = UsesVelbedexLayout
                ? Math.Max(VelbedexComposerHeight, sourceHeight)
                : sourceHeight;
            var questionInputLineHeight = CalculateQuestionInputLineHeight(fontSize);
            var questionInputRightPadding = CalculateQuestionInputRightPadding(fontSize);
            UiSafe.Do(this, () =>
            {
                QuestionInputTextBox.FontSize = fontSize;
                QuestionInputTextBox.LineHeight = questionInputLineHeight;
                QuestionInputTextBox.Padding = new Thickness(
                    QuestionInputHorizontalPaddingLeft,
                    QuestionInputVerticalPadding,
                    questionInputRightPadding,
                    QuestionInputVerticalPadding);
                // Setting both `Height` and `MinHeight` keeps layout from shrinking the box below
                // the computed height.
                ApplyControlHeight(QuestionInputTextBox, questionInputControlHeight);
                var modelPickerFontSize = GetModelPickerFontSize(fontSize);
                TextBlockTextFitter.Fit(QuestionInputAiModelText, modelPickerFontSize);
                // The model button and the effort combo box always share one height, so they line
                // up.
                var modelControlHeight = UsesVelbedexLayout ? VelbedexHeaderControlHeight : questionInputControlHeight;
                ApplyControlHeight(QuestionInputAiModelButton, modelControlHeight);
                ComboBoxTextFitter.FitSelectedText(QuestionInputAiModelEffortComboBox, modelPickerFontSize);
                ApplyControlHeight(QuestionInputAiModelEffortComboBox, modelControlHeight);
                // The counter font is two points smaller with a floor of 10: a font size of 14
                // gives 12, and 11 gives 10.
                QuestionCounterText.FontSize = Math.Max(10, fontSize - 2);
            });
            _chatMessageHandler?.UpdateAllMessagesFontSize(fontSize);
            ApplyAskedQuestionsWindowAppearance();
        }

        private static double CalculateQuestionInputControlHeight(int fontSize)
        {
            // The result is rounded up to whole pixels and never drops below
            // `QuestionInputMinControlHeight`.
            return Math.Ceiling(Math.Max(
                QuestionInputMinControlHeight,
                CalculateQuestionInputLineHeight(fontSize) + QuestionInputVerticalPadding + QuestionInputBorderHeight));
        }

        private static double CalculateQuestionInputLineHeight(int fontSize)
        {
            // Font sizes of 0 or below are treated as 1 before `QuestionInputLineHeightMultiplier`
            // is applied and the result is rounded up.
            return Math.Ceiling(Math.Max(1, fontSize) * QuestionInputLineHeightMultiplier);
        }

        private static double CalculateQuestionInputRightPadding(int fontSize)
        {
            // The right padding grows only above `QuestionInputBaseFontSize`. At or below it the
            // offset is 0 and the base counter padding is used, rounded up.
            var fontOffset = Math.Max(0, fontSize - QuestionInputBaseFontSize);
            return Math.Ceiling(QuestionInputBaseCounterPadding + (fontOffset * QuestionInputCounterPaddingPerExtraFontPixel));
        }

        private static void ApplyControlHeight(Layoutable control, double height)
        {
            control.Height = height;
            control.MinHeight = height;
        }

        internal void ApplyServerConfigFromGlobal()
        {
            // The global maximum is stored for the counter and applied as the text box's
            // `MaxLength`.
            _questionMaxLength = GlobalServerConfig.Instance.GetEffectiveQuestionInputMaxLength();
            UiSafe.Do(QuestionInputTextBox, () => QuestionInputTextBox.MaxLength = _questionMaxLength);
            UpdateQuestionCounterText();
        }

        private void UpdateQuestionCounterText()
        {
            UiSafe.Do(QuestionCounterText, () =>
            {
                // Null text counts as length 0. A positive maximum gives "12 / 500" style text;
                // otherwise only the length is shown.
                var length = QuestionInputTextBox.Text?.Length ?? 0;
                QuestionCounterText.Text = _questionMaxLength > 0
                    ? $"{length} / {_questionMaxLength}"
                    : length.ToString(CultureInfo.InvariantCulture);
            });
        }

        private void SaveFontSize(int fontSize)
        {
            // The store returns the updated config, which the template provider and chat handler
            // receive so they share the new font size.
            var config = MainVisualSettingsStore.SaveFontSize(fontSize);
            _templateProvider?.UpdateConfig(config);
            _chatMessageHandler?.UpdateConfig(config);
        }

        private static int ClampFontSize(double fontSize, double maxFontSize)
        {
            return MainVisualSettingsStore.ClampFontSize(fontSize, maxFontSize);
        }

        private void ApplyActionButtons(StartupVisualSettings settings, string language)
        {
            // The model name is compared case-insensitively. The multi-language STT model switches
            // the primary label to the "recognize_and_answer" text.
            var isMultiLang = string.Equals(settings.SttModel, SttModelCatalog.MultiLang, StringComparison.OrdinalIgnoreCase);
            var showKnowledge = ShouldShowKnowledgeAction(settings);
            UiSafe.Do(ActionButtonGrid, () =>
            {
                ConfigureActionButtonContentHost(PrimaryActionButton, PrimaryActionButtonContentHost);
                ConfigureActionButtonContentHost(KnowledgeActionButton, KnowledgeActionButtonContentHost);
                PrimaryActionButton.Content = UiText.Get(language, isMultiLang ? "recognize_and_answer" : "get_answer");
                KnowledgeActionButton.Content = UiText.Get(language, "get_answer_with_knowledge");
                PrimaryActionButton.IsVisible = true;
                KnowledgeActionButton.IsVisible = showKnowledge;
                // When the knowledge button is shown, the primary button's right edge uses the
                // separator thickness between the two buttons.
                PrimaryActionButton.BorderThickness = new Thickness(ActionButtonLeftBorderThickness, ActionButtonBorderThickness, showKnowledge ? ActionButtonSeparatorThickness : ActionButtonBorderThickness, ActionButtonBorderThickness);
                KnowledgeActionButton.BorderThickness = new Thickness(ActionButtonBorderThickness);
                ApplyActionButtonsEnabledState();
                // Columns are rebuilt on every call. `columnIndex` advances as each button is
                // placed, giving the order back, forward, latest, primary and then knowledge.
                ActionButtonGrid.ColumnDefinitions.Clear();
                var columnIndex = 0;
                PlaceAnswerHistoryButton(AnswerHistoryBackButton, ref columnIndex);
                PlaceAnswerHistoryButton(AnswerHistoryForwardButton, ref columnIndex);
                PlaceAnswerHistoryButton(AnswerHistoryLatestButton, ref columnIndex);
                PlaceActionButton(PrimaryActionButton, ref columnIndex);
                if (showKnowledge)
                {
                    PlaceActionButton(KnowledgeActionButton, ref columnIndex);
                }
                else
                {
                    // The hidden knowledge button is moved to column 0 so it does not keep a
                    // column index that no longer exists.
                    Grid.SetColumn(KnowledgeActionButton, 0);
                }
                ApplyVelbedexComposerActions();
            });
        }

        private void ApplyInterfaceMode(StartupVisualSettings settings, bool miniInterface)
        {
            // The mode flag is set before the UI callback, so code running later sees the new
            // mode.
            _miniInterfaceMode = miniInterface;
            UiSafe.Do(this, () =>
            {
                StandardHeaderControls.IsVisible = !miniInterface;
                MiniHeaderControls.IsVisible = miniInterface;
                // The answer-mode popup is re-anchored to whichever header button the new mode
                // shows.
                SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
                TemplateComboBox.IsVisible = true;
                ApplyInterfaceHeaderChrome();
                HeaderTransparencyPanel.IsVisible = settings.ShowTransparencySlider;
                ActionButtonHintPopup.IsOpen = false;
                // The action hint popup closes in both modes. Switching to mini also closes the
                // answer-mode popup and its hint popups.
                if (miniInterface)
                {
                    AnswerModePopup.IsOpen = false;
                    AnswerModeHintPopup.IsOpen = false;
                    ShowHistoryHintPopup.IsOpen = false;
                }
                UpdateHeaderTabSwitchButton();
            });
        }

    }
}
