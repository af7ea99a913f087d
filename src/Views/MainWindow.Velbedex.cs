/*
 * Builds and maintains the Velbedex layout of the main window. Setup swaps in outline icons, loads
 * the layout's stylesheet from the app assembly, and moves and restyles existing controls. It also
 * subscribes to message-list changes, window resizes and toolbar wheel input. The later methods
 * localise texts from _currentLanguage, decide when the welcome panel shows, apply size
 * breakpoints, and turn the theme palette into brush resources. Most methods return at once when
 * UsesVelbedexLayout is false, so shared code can call them in any layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using CSharpMath.Avalonia;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using Markdig.Extensions.TaskLists;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow
{
    private void InitializeVelbedexIcons()
    {
        // Each button gets an icon of size 18 tinted by the MainHeaderForegroundBrush resource,
        // replacing its existing content. The mini and full variants of the same action get the
        // same icon.
        foreach (var (button, icon) in new (Button Button, OutlineIconKind Icon)[]
                 {
                     (SettingsButton, OutlineIconKind.Settings),
                     (MiniAskedQuestionsToggleButton, OutlineIconKind.List),
                     (MiniScreenshotButton, OutlineIconKind.Camera),
                     (MiniCodeReviewButton, OutlineIconKind.Code),
                     (MiniPasteFromClipboardButton, OutlineIconKind.Clipboard),
                     (MiniUpdateButton, OutlineIconKind.Download),
                     (ScreenshotButton, OutlineIconKind.Camera),
                     (CodeReviewButton, OutlineIconKind.Code),
                     (PasteFromClipboardButton, OutlineIconKind.Clipboard)
                 })
        {
            button.Content = VelbedexIconFactory.Create(icon, 18, "MainHeaderForegroundBrush");
        }
    }

    private void InitializeVelbedexWorkspace()
    {
        // The avares URI is built from the name of the assembly that holds App, so the stylesheet
        // resolves wherever that assembly is loaded.
        var styleUri = new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Themes/Velbedex/MainWindow.axaml");
        Styles.Add(new StyleInclude(styleUri) { Source = styleUri });

        // The current content must be a Control, such as the icon set above, or the cast throws.
        // It is reused inside a panel next to the caption.
        var screenshotIcon = (Control)MiniScreenshotButton.Content!;
        // Clearing the content first detaches the icon from the button, because an Avalonia
        // control can have only one parent before it is added to the panel.
        MiniScreenshotButton.Content = null;
        // The panel ignores hit testing, so pointer input reaches the button itself.
        MiniScreenshotButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Children =
            {
                screenshotIcon,
                _velbedexScreenshotCaption
            }
        };
        // Binding to a dynamic resource lets the caption colour follow later changes to the header
        // brush.
        _velbedexScreenshotCaption.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("MainHeaderForegroundBrush"));

        // The hint is removed from its old panel before being added to the welcome instructions,
        // for the same single-parent reason.
        ChatDragPanel.Children.Remove(ResizeHintText);
        VelbedexWelcomeInstructions.Children.Add(ResizeHintText);
        ResizeHintText.FontSize = 11;
        ResizeHintText.LineHeight = 16;
        ResizeHintText.Margin = new Thickness(0, 6, 0, 0);
        ResizeHintText.MaxWidth = 420;

        // The welcome panel depends on the message count being zero, so it is re-evaluated
        // whenever messages are added or removed.
        MessagesPanel.Children.CollectionChanged += (_, _) => UpdateVelbedexWelcome();
        ConversationSurface.CornerRadius = new(0);
        ConversationSurface.ClipToBounds = true;
        ConversationSurface.BorderThickness = new(0);
        ChatScrollViewer.Margin = new(8, 6, 36, 6);
        HelperButtonsPanel.Spacing = 3;
        HelperButtonsPanel.Margin = new(0, 0, 6, 6);
        NotesEditor.Padding = new(8);
        VelbedexComposerSurface.IsVisible = true;
        VelbedexComposerSurface.BorderThickness = new(0, 1, 0, 0);
        VelbedexComposerSurface.Bind(
            Border.BorderBrushProperty,
            new DynamicResourceExtension("VelbedexControlBorderBrush"));
        VelbedexStartSurface.Background = Brushes.Transparent;
        VelbedexStartSurface.BorderThickness = new(0);
        VelbedexScreenshotSurface.Background = Brushes.Transparent;
        VelbedexScreenshotSurface.BorderThickness = new(0);
        MiniToggleStartButton.Classes.Add("velbedex-session-action");
        MiniScreenshotButton.Classes.Add("velbedex-screenshot-action");
        MiniAskedQuestionsToggleButton.Width = 32;
        MiniAnswerModeHeaderButton.Width = 32;
        MiniAnswerModeHeaderButton.MinWidth = 32;
        MiniAnswerModeHeaderButton.Padding = new(0);
        MiniToggleAudioSourceButton.Width = 44;
        MiniToggleAudioSourceButton.MinWidth = 44;
        MiniToggleAudioSourceButton.Padding = new(0);
        HeaderTabSwitchButton.Width = 32;
        HeaderTabSwitchButton.MinWidth = 32;
        HeaderTabSwitchButton.Padding = new(0);
        SessionNameButton.Margin = new(0);
        BottomPanel.Background = Brushes.Transparent;
        BottomPanel.RowDefinitions = new("Auto,Auto,Auto,Auto");
        BottomPanel.RowSpacing = 2;
        QuestionInputRow.Margin = new(8, 3, 8, 0);
        QuestionInputTextBox.Background = Brushes.Transparent;
        QuestionInputTextBox.BorderThickness = new(0);
        ActionButtonGrid.Margin = new(6, 0, 6, 5);
        ActionButtonGrid.Height = 32;
        ActionButtonGrid.ColumnSpacing = 4;
        VelbedexToolbarPanel.Margin = new(
            6,
            0,
            6,
            6);
        VelbedexToolbarPanel.Height = VelbedexHeaderControlHeight;
        VelbedexToolbarPanel.BorderThickness = new(0);
        VelbedexToolbarPanel.Background = Brushes.Transparent;
        VelbedexToolbarControls.HorizontalAlignment = HorizontalAlignment.Left;
        VelbedexToolbarControls.Spacing = 6;
        QuestionInputAiModelButton.Width = 136;
        QuestionInputAiModelEffortComboBox.Width = 100;
        TemplateComboBox.Width = 124;
        // All eight toolbar controls get a 1-pixel border.
        foreach (var toolbarControl in new TemplatedControl[]
                 {
                     QuestionInputAiModelButton,
                     QuestionInputAiModelEffortComboBox,
                     TemplateComboBox,
                     SessionNameButton,
                     MiniAnswerModeHeaderButton,
                     MiniToggleAudioSourceButton,
                     MiniAskedQuestionsToggleButton,
                     HeaderTabSwitchButton
                 })
        {
            toolbarControl.BorderThickness = new Thickness(1);
            // Clearing the local values lets the Velbedex stylesheet supply the background and
            // border brush.
            toolbarControl.ClearValue(TemplatedControl.BackgroundProperty);
            toolbarControl.ClearValue(TemplatedControl.BorderBrushProperty);
        }
        HeaderTransparencyPanel.Margin = new(4, 0, 0, 0);
        // Zero vertical deltas are ignored. Other deltas are scaled by 120 and truncated, so 1.0
        // becomes 120 and -0.5 becomes -60. The event is marked handled only when
        // TryHandleVelbedexToolbarWheel accepts it, so otherwise it keeps propagating.
        VelbedexToolbarScrollViewer.PointerWheelChanged += (_, args) =>
        {
            if (args.Delta.Y == 0)
                return;

            var position = args.GetPosition(this);
            var scrollAmount = (int)(args.Delta.Y * 120);
            if (!TryHandleVelbedexToolbarWheel(position, scrollAmount))
                return;

            args.Handled = true;
        };
        // Each resize re-runs the breakpoints with the new size.
        SizeChanged += (_, args) => UpdateVelbedexResponsiveLayout(args.NewSize);
        // Texts and the welcome state are applied once here, after all controls are in place.
        UpdateVelbedexTexts();
        UpdateVelbedexWelcome();
    }

    private void UpdateVelbedexTexts()
    {
        if (!UsesVelbedexLayout)
            return;

        UiSafe.Do(this, () =>
        {
            // The brand title is fixed text, while the brand button's accessible name comes from
            // the settings window title key.
            VelbedexBrandTitle.Text = "VelbeDex";
            AutomationProperties.SetName(
                VelbedexBrandButton,
                UiText.Get(_currentLanguage, "settings_window_title"));
            VelbedexBrandSubtitle.Text = UiText.Get(_currentLanguage, "velbedex_workspace_subtitle");
            VelbedexWelcomeTitle.Text = UiText.Get(_currentLanguage, "velbedex_ready_title");
            VelbedexWelcomeDescription.Text = UiText.Get(_currentLanguage, "velbedex_ready_description");
            // Captions are set only once the session button content exists, and the button state
            // is then reapplied.
            _velbedexSessionButtonContent?.SetCaptions(
                UiText.Get(_currentLanguage, "velbedex_start_session"),
                UiText.Get(_currentLanguage, "velbedex_stop_session"));
            UpdateVelbedexSessionButton();
            _velbedexScreenshotCaption.Text = UiText.Get(_currentLanguage, "nav_screenshot");
            QuestionInputTextBox.Watermark = UiText.Get(_currentLanguage, "velbedex_question_placeholder");
            UpdateVelbedexToolbarToggleAppearance();
        });
    }

    /// <summary>
    /// Does nothing outside Velbedex. Otherwise it sets the dismissed flag, after which
    /// UpdateVelbedexWelcome keeps the panel hidden, and hides the panel, with the returned task
    /// waiting for that work.
    /// </summary>
    private Task DismissVelbedexWelcomeAsync()
    {
        if (!UsesVelbedexLayout)
            return Task.CompletedTask;

        return UiSafe.DoAndWaitAsync(() =>
        {
            _velbedexWelcomeDismissed = true;
            VelbedexWelcomePanel.IsVisible = false;
        });
    }

    private void UpdateVelbedexWelcome()
    {
        if (!UsesVelbedexLayout)
            return;

        UiSafe.Do(VelbedexWelcomePanel, () =>
        {
            // Before layout, Bounds.Height is 0, so the requested Height is used instead.
            var height = Bounds.Height > 0 ? Bounds.Height : Height;
            // All conditions must hold: the panel was not dismissed, there are no messages, no
            // session is in progress, initialization is not waiting (a null handler counts as not
            // waiting) and the height is at least 300. A 280-pixel-high window therefore never
            // shows it.
            VelbedexWelcomePanel.IsVisible = !_velbedexWelcomeDismissed
                && MessagesPanel.Children.Count == 0
                && !AppState.SessionInProgress
                && _chatMessageHandler?.SessionInitialization.IsWaiting != true
                && height >= 300;
        });
    }

    private void UpdateVelbedexResponsiveLayout(Size size)
    {
        if (!UsesVelbedexLayout)
            return;

        // A zero dimension in the new size falls back to the window's Width or Height.
        var width = size.Width > 0 ? size.Width : Width;
        var height = size.Height > 0 ? size.Height : Height;
        // The brand text needs a width of at least 640, and the screenshot caption needs at least
        // 600.
        VelbedexBrandTextPanel.IsVisible = width >= 640;
        UpdateVelbedexSessionButton();
        _velbedexScreenshotCaption.IsVisible = width >= 600;

        // The header is compact if either the width or the height is small. Example: a 500×350
        // window is compact because 350 < 360, giving a 36-pixel header and an 18-point welcome
        // title.
        var compactHeader = width < 480
            || height < 360;
        HeaderBar.Height = compactHeader ? 36 : 44;
        VelbedexPrimaryHeaderGrid.Margin = new(6, 0, 6, 0);
        UpdateVelbedexToolbarVisibility(height);
        ContentPanel.Margin = new(0);
        BottomPanel.Margin = new(0);

        // The description needs a height of at least 400 and the instructions at least 480. A
        // 420-high window shows the title and description but no instructions.
        VelbedexWelcomeDescription.IsVisible = height >= 400;
        VelbedexWelcomeInstructions.IsVisible =
            height >= 480;
        VelbedexWelcomeTitle.FontSize = compactHeader ? 18 : 22;
        // Composer buttons and the welcome panel are reapplied after the breakpoints change.
        ApplyVelbedexComposerActions();
        UpdateVelbedexWelcome();
    }

    private void ApplyVelbedexSurfacePalette(
        ApplicationThemePalette palette,
        JsonConfigStore config,
        double opacity)
    {
        if (!UsesVelbedexLayout)
            return;

        // A configured InterfaceBorderColor is used only if it normalises to an opaque hex value.
        // Otherwise the palette's button border is used, and this colour also becomes the frame
        // border below.
        var border = ApplicationThemeService.TryNormalizeOpaqueHex(
            config.GetString("InterfaceBorderColor", ""),
            out var configuredBorder)
            ? configuredBorder
            : palette.ButtonBorder;
        // Each palette entry becomes a named brush resource at the same opacity. The control
        // border brush always uses palette.ButtonBorder, not the configured border.
        SetMainSurfaceBrush("VelbedexSurfaceBorderBrush", border, opacity);
        SetMainSurfaceBrush("VelbedexCardSurfaceBrush", palette.CardBackground, opacity);
        SetMainSurfaceBrush("VelbedexAccentSurfaceBrush", palette.Accent, opacity);
        SetMainSurfaceBrush("VelbedexWelcomeSurfaceBrush", palette.TabSelectedBackground, opacity);
        SetMainSurfaceBrush("VelbedexControlBackgroundBrush", palette.ButtonBackground, opacity);
        SetMainSurfaceBrush("VelbedexControlBorderBrush", palette.ButtonBorder, opacity);
        MainFrameBorder.CornerRadius = new(0);
        MainFrameBorder.Margin = new(0);
        MainContentBorder.CornerRadius = new(0);
        HeaderBar.CornerRadius = new(0);
        // The frame border uses the same colour and opacity as the VelbedexSurfaceBorderBrush
        // resource.
        MainFrameBorder.BorderBrush = CreateMainSurfaceBrush(border, opacity);
        HeaderBar.BorderThickness = new(0);
    }

    private void ApplyVelbedexComposerActions()
    {
        if (!UsesVelbedexLayout)
            return;

        // Both composer buttons get the same stretched, 32-pixel, 8-radius style, so they share
        // the action row evenly.
        foreach (var button in new[] { PrimaryActionButton, KnowledgeActionButton })
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.MinWidth = 0;
            ApplyControlHeight(button, 32);
            button.CornerRadius = new(8);
            button.BorderThickness = new(1);
            button.Margin = new(0);
            button.Padding = new(8, 0);
        }
    }

    /// <summary>
    /// Read from ClientDomainSettings.CurrentDomain on every access, never cached.
    /// </summary>
    private static bool UsesVelbedexLayout =>
        ClientDomainSettings.CurrentDomain == Models.Domain.VELBEDEX;
}
