/*
 * Shows a small confirmation window asking whether to open a link and returns the user's choice as
 * a bool. The window, title bar, message and buttons are built in code with brushes from the
 * current theme palette, then passed through TranslationManager before display. Every way of
 * answering sets a shared result flag where needed and closes the window. With an owner, the
 * window goes through OwnedDialogHelper and its close value is the answer. Without one it is shown
 * modelessly and the flag is read when Closed fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Views;
using System;
using System.Threading.Tasks;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services
{
    internal static class ExternalLinkConfirmationDialog
    {
        public static async Task<bool> ConfirmOpenAsync(Window? owner, string? message = null)
        {
            // The button and key handlers capture this flag. It stays false unless Open or Enter
            // sets it, so closing by any other path reports a refusal.
            bool result = false;
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            // System decorations are off, so the title bar below is drawn by hand. Topmost and no
            // taskbar entry keep the prompt in front as a standalone popup.
            var window = new ProtectedWindow
            {
                Title = T("Открыть ссылку?"),
                Width = 430,
                Height = 150,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000")
            };
            // CenterOwner needs an owner, so without one the window centres on the screen instead.
            window.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

            var titleBar = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            var title = new TextBlock
            {
                Text = T("Открыть ссылку?"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var closeButton = CreateCloseButton();
            Grid.SetColumn(closeButton, 1);
            titleBar.Children.Add(title);
            titleBar.Children.Add(closeButton);

            var okButton = new Button { Content = T("Открыть"), Width = 90, Height = 26 };
            var cancelButton = new Button { Content = Tr("cancel"), Width = 90, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
            // With an owner, the value passed to Close becomes the dialog result read at the end.
            // Without one, Close takes no value and the captured result flag carries the answer.
            okButton.Click += (_, _) => { result = true; if (owner != null) { window.Close(true); } else { window.Close(); } };
            cancelButton.Click += (_, _) => { if (owner != null) { window.Close(false); } else { window.Close(); } };
            closeButton.Click += (_, _) => { if (owner != null) { window.Close(false); } else { window.Close(); } };

            var body = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        // A null message falls back to the built-in text, while an empty string is
                        // shown as is.
                        Text = message ?? T("Ссылка на статистику будет открыта в браузере."),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000")
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancelButton, okButton }
                    }
                }
            };

            var root = new Grid { RowDefinitions = new RowDefinitions("28,*") };
            root.Children.Add(titleBar);
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            window.Content = new Border
            {
                BorderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000"),
                BorderThickness = new Thickness(1),
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                Child = root
            };
            TranslationManager.ApplyTranslations(window);
            // Dragging starts only for left-button presses that did not come from a button, so a
            // click on the close button closes the window instead of moving it. The close icon
            // ignores hit testing, so presses on it report the button as source.
            titleBar.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed && e.Source is not Button)
                {
                    window.BeginMoveDrag(e);
                }
            };
            // Enter and Escape mirror the Open and Cancel buttons, including the owner-dependent
            // close call, and mark the key as handled.
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    result = true;
                    if (owner != null) { window.Close(true); } else { window.Close(); }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    if (owner != null) { window.Close(false); } else { window.Close(); }
                    e.Handled = true;
                }
            };
            // Activating on open makes this the active window, so key presses reach the Enter and
            // Escape handler without a click first.
            window.Opened += (_, _) => window.Activate();

            if (owner == null)
            {
                // The Closed event completes the task with whatever result holds at that moment;
                // TrySetResult ignores any repeat.
                var completion = new TaskCompletionSource<bool>();
                window.Closed += (_, _) => completion.TrySetResult(result);
                window.Show();
                return await completion.Task;
            }

            // A null dialog result, as from a close that passes no value, compares unequal to true
            // and gives false.
            return (await OwnedDialogHelper.ShowDialogAsync<bool?>(window, owner)) == true;
        }

        private static Button CreateCloseButton()
        {
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            // Transparent, borderless and zero-padded so only the icon shows. The palette is read
            // again here so the icon matches the current theme.
            var button = new Button { Width = 36, Height = 28, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            var icon = new Path
            {
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
                Width = 13, Height = 13, Stretch = Stretch.Uniform,
                Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground, "#000000"),
                IsHitTestVisible = false
            };
            button.Content = icon;
            return button;
        }

        private static string T(string text) => TranslationManager.TranslateUiText(text);
        private static string Tr(string key) => TranslationManager.GetUiTranslation(key);
    }
}
