/*
 * Routes screenshot requests from button right-clicks and hotkeys to the screenshot service or the
 * browser plugin, refreshes the complex subscription status for the account display, and builds
 * content templates for buttons and containers. A hotkey first writes its flags into AppState,
 * then picks the plugin path, a multishot capture or a normal screenshot, in that order of
 * precedence. The plugin path checks a config switch and a live connection before asking the
 * service for browser text. The template helpers all delegate to one builder that wraps the
 * content presenter in a Border bound to the control's own brush, thickness and corner properties.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using Windows.Win32;
using Windows.Win32.Foundation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Windows.Win32.UI.WindowsAndMessaging;
using CSharpMath;
using CSharpMath.Avalonia;
using SkiaSharp;
using LocalizationTranslationManager = ChatWindow.Localization.TranslationManager;
namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        /// <summary>
        /// Acts only on a right-button press and only once the screenshot service exists; marking
        /// the event handled stops later handlers on the route from treating the press as
        /// unhandled.
        /// </summary>
        private async Task HandleShotButtonRightPressAsync(Button button, PointerPressedEventArgs e, bool reviewCode)
        {
            if (_screenShotService == null)
                return;

            // Properties come from the pointer point relative to the button, so the check reflects
            // which buttons were down when this press fired.
            var props = e.GetCurrentPoint(button).Properties;
            if (!props.IsRightButtonPressed)
                return;

            e.Handled = true;

            await AddMultishotByRightClickAsync(button, reviewCode);
        }

        /// <summary>
        /// Precedence is byPlugin, then addMultishot, then a plain screenshot: with byPlugin and
        /// addMultishot both true, only the plugin path runs, and bySelection is passed on only in
        /// the plain case.
        /// </summary>
        private async Task HandleHotkeyShotActionAsync(bool bySelection = false, bool byPlugin = false, bool reviewCode = false, bool addMultishot = false)
        {
            if (_screenShotService == null)
            {
                LogHelper.Log("[UserAction] Hotkey shot skipped: screenshot service is not ready");
                return;
            }

            LogHelper.Log(
                "[UserAction] Hotkey shot action. " +
                $"bySelection={bySelection}, byPlugin={byPlugin}, reviewCode={reviewCode}, addMultishot={addMultishot}");

            // The flags are stored before branching, so they are set whichever path runs; the
            // plugin path resets them through ResetShotActionState when it gives up.
            AppState.ScreenShotBySelection = bySelection;
            AppState.ScreenShotByPlugin = byPlugin;
            AppState.ScreenShotCodeReview = reviewCode;

            Button button = reviewCode ? _codeReviewButton : _screenshotButton;
            if (byPlugin)
            {
                await RunPluginShotActionAsync(button, reviewCode);
                return;
            }

            if (addMultishot)
                await _screenShotService.AddMultishotCaptureAsync(button, reviewCode);
            else
                await _screenShotService.ProcessScreenShot(button, bySelection, reviewCode);
        }

        /// <summary>
        /// Gives up at three gates: no screenshot service, the TextChromePluginEnabled switch off
        /// (it defaults to false when unset), or no connected plugin; the last two show the same
        /// localized message.
        /// </summary>
        private async Task RunPluginShotActionAsync(Button button, bool reviewCode)
        {
            if (_screenShotService == null)
            {
                ResetShotActionState();
                return;
            }

            if (!AppState.Config.GetBool("TextChromePluginEnabled", false))
            {
                LogHelper.Log("[UserAction] Browser plugin shot skipped: plugin feature is disabled");
                _chatMessageHandler?.ShowSystemMessage(
                    LocalizationTranslationManager.GetTranslation("no_browser_plugin_connection"),
                    SystemMessageType.Default);
                ResetShotActionState();
                return;
            }

            // The service field is refreshed and then copied to a local, so the connection check
            // and the text-fetch lambda both use the same instance.
            RefreshChromeWebSocketService();
            var pluginService = _chromeWebSocketService;
            // Comparing with true covers both a null service and one that is not connected.
            if (pluginService?.IsConnected != true)
            {
                LogHelper.Log("[UserAction] Browser plugin shot skipped: plugin is not connected");
                _chatMessageHandler?.ShowSystemMessage(
                    LocalizationTranslationManager.GetTranslation("no_browser_plugin_connection"),
                    SystemMessageType.Default);
                ResetShotActionState();
                return;
            }

            await _screenShotService.ProcessBrowserTextAsync(
                button,
                reviewCode,
                mode => pluginService.GetTextFromBrowserAsync(mode, 10000),
                BrowserPluginComplexMode);
        }
        /// <summary>
        /// On success the label always shows the unlimited-balance text, whatever the subscription
        /// holds; on any exception it shows a dash placeholder date and the existence flag comes
        /// back as null rather than false.
        /// </summary>
        private async Task<SubscriptionAccountStatus> RefreshSubscriptionAccountStatusAsync()
        {
            try
            {
                await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);
                var subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
                var isExists = SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX);
                UiSafe.Do(this, () =>
                {
                    ResetDateText.Text = AudioBalanceTextFormatter.WithLabel(
                        LocalizationTranslationManager.GetUiTranslation("until_prefix"),
                        AudioBalanceTextFormatter.UnlimitedBalance);
                });
                LogHelper.Log(subscription == null
                    ? "[AccountStatus] Complex subscription not found"
                    : $"[AccountStatus] Complex subscription loaded. endDate={subscription.EndDate:O}");
                // The end date is kept only when the existence check passes: a found subscription
                // with isExists false yields a null date but still reports its AutoRenewalEnabled
                // value.
                return new SubscriptionAccountStatus(
                    isExists,
                    isExists ? subscription?.EndDate : null,
                    subscription?.AutoRenewalEnabled ?? false);
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[AccountStatus] Subscription load failed: {ex.Message}", ex);
                UiSafe.Do(this, () =>
                    ResetDateText.Text = AudioBalanceTextFormatter.WithLabel(
                        LocalizationTranslationManager.GetUiTranslation("until_prefix"),
                        "--.--.----"));
                // A null first value marks an unknown state, so callers can tell a failed load
                // from a confirmed absence.
                return new SubscriptionAccountStatus(null, null, false);
            }
        }

        private static IBrush CreateAccentBrush()
        {
            return new SolidColorBrush(Color.FromUInt32(0xFF9B7BFF));
        }

        private static FuncControlTemplate<ContentControl> CreateBorderedContentTemplate()
        {
            return CreateContentTemplate(null, false, false);
        }

        private static FuncControlTemplate<ContentControl> CreateStartSessionButtonTemplate()
        {
            return CreateContentTemplate("StartSessionHoverSurface", true, false);
        }

        private static FuncControlTemplate<ContentControl> CreatePaddedContentTemplate()
        {
            return CreateContentTemplate(null, false, true);
        }

        /// <summary>
        /// The three wrappers differ only in these flags: the bordered template sets none, the
        /// start-session template names the surface and centers its transform origin, and the
        /// padded template turns Padding into the presenter's margin.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreateContentTemplate(string? surfaceName, bool centerTransformOrigin, bool usePaddingAsMargin)
        {
            return new FuncControlTemplate<ContentControl>((control, scope) =>
            {
                var surface = new Border();
                if (surfaceName != null)
                {
                    surface.Name = surfaceName;
                    // Registering the surface in the template's name scope lets it be found by
                    // that name once the template is applied.
                    scope.Register(surfaceName, surface);
                }

                surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                surface.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                surface.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                if (centerTransformOrigin)
                    surface.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

                var presenter = new ContentPresenter();
                surface.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                // The Border is given no padding of its own, so without this binding a control's
                // Padding would have no effect in the other two templates.
                if (usePaddingAsMargin)
                    presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                return surface;
            });
        }
    }
}
