/*
 * Shows a window listing available update versions with their descriptions, and lets the user open
 * a download page for the current OS, close the window, or stop future update prompts. The
 * constructor sets the translated labels, fills the version list from the response, and wires
 * events, in that order. Every close path passes false, except the don't-show button, which passes
 * true. UpdatesIgnored stays readable after closing and is true only when the ignore settings were
 * actually saved.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views
{
    public partial class UpdateInfoWindow : ProtectedWindow
    {
        private readonly UpdateResponseDto _response;

        internal static string DownloadUrlWIN => ClientDomainSettings.WindowsDownloadUrl;

        internal static string DownloadUrlMAC => ClientDomainSettings.DownloadCenterUrl;

        public UpdateInfoWindow() : this(new UpdateResponseDto())
        {
        }

        public UpdateInfoWindow(UpdateResponseDto response)
        {
            _response = response;

            InitializeComponent();

            ApplyText();
            BuildMessage(response);
            WireEvents();

            // Activation waits for Opened, when the window exists on screen, so it comes to the
            // front when shown.
            Opened += (_, _) => Activate();
        }

        public bool UpdatesIgnored { get; private set; }

        private void ApplyText()
        {
            UiSafe.Do(this, () =>
            {
                Title = TranslationManager.GetUiTranslation("update_title");
                TitleText.Text = TranslationManager.GetUiTranslation("update_heading");
                DownloadButton.Content = TranslationManager.GetUiTranslation("update_download");
                DontShowAgainButton.Content = TranslationManager.GetUiTranslation("update_dont_show");
                CloseButton.Content = TranslationManager.GetUiTranslation("close");
                StatusText.Text = string.Empty;
            });
        }

        private void BuildMessage(UpdateResponseDto response)
        {
            UiSafe.Do(VersionsPanel, () =>
            {
                // Clearing first keeps a rebuild from adding the same versions twice.
                VersionsPanel.Children.Clear();

                // Each sorted version adds two blocks: a bold id, then a wrapped description whose
                // 12-pixel bottom margin separates it from the next entry. Both take their
                // foreground from the palette of the configured Theme, which defaults to Light.
                var sortedVersions = UpdateVersionHelper.SortVersions(response.AvailableVersions);
                foreach (var version in sortedVersions)
                {
                    VersionsPanel.Children.Add(new TextBlock
                    {
                        Text = version.VersionId,
                        FontWeight = FontWeight.Bold,
                        Foreground = ApplicationThemeService.CreateBrush(
                            ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light")).Foreground,
                            "#000000")
                    });

                    VersionsPanel.Children.Add(new TextBlock
                    {
                        Text = version.Description,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 12),
                        Foreground = ApplicationThemeService.CreateBrush(
                            ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light")).Foreground,
                            "#000000")
                    });
                }
            });
        }

        private void HeaderBarOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Dragging starts only on a left press that did not begin on a Button, so the header's
            // buttons still receive their clicks.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                e.Source is not Button)
            {
                BeginMoveDrag(e);
            }
        }

        private void DownloadButtonOnClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the OS open the URL with its default handler instead of
                // trying to run it as an executable.
                var psi = new ProcessStartInfo(GetDownloadUrlForCurrentOs())
                {
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // On failure the window stays open and shows the translated error text followed by
                // the exception message.
                LogHelper.Log("Error opening update download link.", ex);

                UiSafe.Do(StatusText, () =>
                {
                    StatusText.Text = TranslationManager.GetUiTranslation("error_open_link")
                                      + Environment.NewLine
                                      + ex.Message;
                });
            }
        }

        private void DontShowAgainButtonOnClick(object? sender, RoutedEventArgs e)
        {
            // Settings are written only when a latest version exists: its id is stored,
            // ShowUpdates is turned off, and Save persists both. The window closes with true
            // either way.
            var latest = UpdateVersionHelper.GetLatest(_response.AvailableVersions);
            if (latest != null)
            {
                AppState.Config.SetString("LastIgnoredUpdateVersion", latest.VersionId);
                AppState.Config.SetBool("ShowUpdates", false);
                AppState.Config.Save();
                UpdatesIgnored = true;
            }

            Close(true);
        }

        private void CloseXButtonOnClick(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void CloseButtonOnClick(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void WindowOnKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape acts like the Close buttons, and marking the event handled stops it from
            // routing further.
            if (e.Key == Key.Escape)
            {
                Close(false);
                e.Handled = true;
            }
        }

        internal static string GetDownloadUrlForCurrentOs()
        {
            // Only macOS gets the download center URL; every other OS, Linux included, gets the
            // Windows URL.
            return OperatingSystem.IsMacOS()
                ? DownloadUrlMAC
                : DownloadUrlWIN;
        }
    }
}
