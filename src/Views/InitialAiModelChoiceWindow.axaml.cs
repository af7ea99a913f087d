/*
 * Shows a dialog with two clickable option panels for choosing an initial AI model. A left-button
 * press on a panel stores the choice and redraws both panels, so that only the chosen one is
 * highlighted. The theme's palette supplies the panel brushes. Texts come from the UI translations
 * when the window is built. The caller reads SelectedChoice after the save button closes the
 * dialog with a true result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class InitialAiModelChoiceWindow : ProtectedWindow
{
    /// <summary>
    /// Because the field starts at the enum's default, the first member, the left panel is selected
    /// before any click.
    /// </summary>
    public enum InitialAiModelChoice
    {
        GrokFast,
        ChatGptAuto
    }

    private static readonly global::Avalonia.Media.IBrush SelectedBorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#FF4DA6FF"));
    private static readonly global::Avalonia.Media.IBrush SelectedBackground = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#334DA6FF"));
    /// <summary>
    /// Changed only by the two pointer handlers and read by UpdateSelectionVisual and
    /// SelectedChoice.
    /// </summary>
    private InitialAiModelChoice _selectedChoice;

    public InitialAiModelChoiceWindow()
    {
        // This must run first, because ApplyTexts and UpdateSelectionVisual write to the named
        // controls it creates.
        InitializeComponent();
        ApplyTexts();
        // Highlights the left panel at once to match the default value of _selectedChoice.
        UpdateSelectionVisual();
        // Brings the dialog to the foreground each time it opens.
        Opened += (_, _) => Activate();
    }

    public InitialAiModelChoice SelectedChoice => _selectedChoice;

    private void ApplyTexts()
    {
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("initial_ai_model_choice_title");
            // The header repeats the translated window title instead of using a translation key of
            // its own.
            HeaderText.Text = Title;
            GrokDescriptionText.Text = TranslationManager.GetUiTranslation("initial_ai_model_choice_grok_description");
            GrokModelText.Text = TranslationManager.GetUiTranslation("initial_ai_model_choice_grok_model");
            ChatGptDescriptionText.Text = TranslationManager.GetUiTranslation("initial_ai_model_choice_chatgpt_description");
            ChatGptModelText.Text = TranslationManager.GetUiTranslation("initial_ai_model_choice_chatgpt_model");
            HintText.Text = TranslationManager.GetUiTranslation("initial_ai_model_choice_hint");
            SaveButton.Content = TranslationManager.GetUiTranslation("initial_ai_model_choice_save");
        });
    }

    private void LeftOption_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses without the left button, such as a right-click, leave the selection as it is.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        _selectedChoice = InitialAiModelChoice.GrokFast;
        UpdateSelectionVisual();
    }

    private void RightOption_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        _selectedChoice = InitialAiModelChoice.ChatGptAuto;
        UpdateSelectionVisual();
    }

    private void UpdateSelectionVisual()
    {
        UiSafe.Do(this, () =>
        {
            // Falls back to the "Light" theme name when the config holds no Theme entry.
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var borderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000");
            var defaultBackground = ApplicationThemeService.CreateBrush(palette.CardBackground, "#000000");
            // Under the Velbedex theme the highlight follows the palette; otherwise the fixed blue
            // brushes are used.
            var selectedBorder = VelbedexThemeService.IsEnabled
                ? ApplicationThemeService.CreateBrush(palette.Accent, "#000000")
                : SelectedBorderBrush;
            var selectedBackground = VelbedexThemeService.IsEnabled
                ? ApplicationThemeService.CreateBrush(palette.TabSelectedBackground, "#000000")
                : SelectedBackground;
            // A panel gets the selected brushes only when its value matches, so exactly one panel
            // is highlighted at a time.
            LeftOptionBorder.BorderBrush = _selectedChoice == InitialAiModelChoice.GrokFast ? selectedBorder : borderBrush;
            LeftOptionBorder.Background = _selectedChoice == InitialAiModelChoice.GrokFast ? selectedBackground : defaultBackground;
            RightOptionBorder.BorderBrush = _selectedChoice == InitialAiModelChoice.ChatGptAuto ? selectedBorder : borderBrush;
            RightOptionBorder.Background = _selectedChoice == InitialAiModelChoice.ChatGptAuto ? selectedBackground : defaultBackground;
        });
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // Passes true as the dialog result, so the caller can tell a save apart from other ways of
        // closing.
        Close(true);
    }
}
