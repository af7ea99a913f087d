/*
 * Shows a dialog where the user picks whether chat messages appear from the bottom or from the
 * top. The constructor fills in localized texts, loads preview animations and highlights the
 * current choice. A left click on either option card stores that direction and repaints both
 * cards. Save closes the window with a true result, and the caller then reads SelectedDirection.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class ChatDisplayDirectionChoiceWindow : ProtectedWindow
{
    /// <summary>
    /// Shared by all instances; used for the highlighted card only when Velbedex theming is off.
    /// </summary>
    private static readonly IBrush SelectedBorderBrush = new SolidColorBrush(Color.Parse("#FF4DA6FF"));
    private static readonly IBrush SelectedBackground = new SolidColorBrush(Color.Parse("#334DA6FF"));
    /// <summary>
    /// Starts at the enum's default value, so the constructor's UpdateSelectionVisual highlights
    /// whichever card matches that value, if any.
    /// </summary>
    private ChatDisplayDirection _selectedDirection;

    public ChatDisplayDirectionChoiceWindow()
    {
        InitializeComponent();
        ApplyTexts();
        LoadPreviewImages();
        // Runs after InitializeComponent because it writes to the named card borders that it
        // creates.
        UpdateSelectionVisual();
        // Activating on Opened brings the dialog to the foreground once it is actually shown.
        Opened += (_, _) => Activate();
    }

    /// <summary>
    /// Meant to be read after the window closes, together with its result.
    /// </summary>
    internal ChatDisplayDirection SelectedDirection => _selectedDirection;

    private void ApplyTexts()
    {
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("chat_direction_title");
            HeaderText.Text = TranslationManager.GetUiTranslation("chat_direction_choose");
            LeftTitleText.Text = TranslationManager.GetUiTranslation("chat_direction_from_bottom");
            RightTitleText.Text = TranslationManager.GetUiTranslation("chat_direction_from_top");
            LeftDescText.Text = TranslationManager.GetUiTranslation("chat_direction_desc_bottom");
            RightDescText.Text = TranslationManager.GetUiTranslation("chat_direction_desc_top");
            HintText.Text = TranslationManager.GetUiTranslation("chat_direction_hint");
            SaveButton.Content = TranslationManager.GetUiTranslation("chat_direction_save");
        });
    }

    private void LoadPreviewImages()
    {
        // Preview animations are shown only when the UI language tag is "ru" (case-insensitive);
        // for any other language both image controls are hidden.
        if (!string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase))
        {
            LeftGifImage.IsVisible = false;
            RightGifImage.IsVisible = false;
            return;
        }

        TrySetImage(LeftGifImage, "down2up.gif");
        TrySetImage(RightGifImage, "up2down.gif");
    }

    /// <summary>
    /// Tries the packaged asset first, then a file in an Assets folder beside the executable. The
    /// using disposes the asset stream when the method returns.
    /// </summary>
    private static void TrySetImage(Image image, string fileName)
    {
        try
        {
            var assetUri = AppResourceUris.Asset(fileName);
            if (AssetLoader.Exists(assetUri))
            {
                using var stream = AssetLoader.Open(assetUri);
                image.Source = new Bitmap(stream);
                return;
            }

            var filePath = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (File.Exists(filePath))
            {
                image.Source = new Bitmap(filePath);
                return;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"ChatDisplayDirectionChoiceWindow image load failed: {ex.Message}", ex);
        }

        // Reached when neither source exists or loading threw, so a failed preview leaves no empty
        // image box.
        image.IsVisible = false;
    }

    private void LeftOption_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button changes the choice; right and middle clicks leave it unchanged.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _selectedDirection = ChatDisplayDirection.FROM_DOWN;
        UpdateSelectionVisual();
    }

    private void RightOption_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _selectedDirection = ChatDisplayDirection.FROM_TOP;
        UpdateSelectionVisual();
    }

    private void UpdateSelectionVisual()
    {
        UiSafe.Do(this, () =>
        {
            // The theme name comes from config and defaults to "Light" when it is not set.
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var defaultBorder = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000");
            var defaultBackground = ApplicationThemeService.CreateBrush(palette.CardBackground, "#000000");
            // Velbedex uses palette colours; otherwise the fixed blue brushes above apply.
            var selectedBorder = VelbedexThemeService.IsEnabled
                ? ApplicationThemeService.CreateBrush(palette.Accent, "#000000")
                : SelectedBorderBrush;
            var selectedBackground = VelbedexThemeService.IsEnabled
                ? ApplicationThemeService.CreateBrush(palette.TabSelectedBackground, "#000000")
                : SelectedBackground;

            // Each card gets the selected brushes only when its own direction is stored, so at
            // most one card is highlighted and the other reverts to the palette defaults.
            LeftOptionBorder.BorderBrush = _selectedDirection == ChatDisplayDirection.FROM_DOWN ? selectedBorder : defaultBorder;
            LeftOptionBorder.Background = _selectedDirection == ChatDisplayDirection.FROM_DOWN ? selectedBackground : defaultBackground;

            RightOptionBorder.BorderBrush = _selectedDirection == ChatDisplayDirection.FROM_TOP ? selectedBorder : defaultBorder;
            RightOptionBorder.Background = _selectedDirection == ChatDisplayDirection.FROM_TOP ? selectedBackground : defaultBackground;
        });
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // Passing true lets the caller tell Save apart from closing the window another way, which
        // does not produce this result.
        Close(true);
    }
}
