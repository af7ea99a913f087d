/*
 * The owner drives this window through ShowForOwner, HideForOwner and CloseWithOwner, while the
 * constructor reads its saved size and resize setting from AppState.Config. Hiding saves width,
 * height and position back there, and ShowForOwner reads the position again when the window is not
 * attached. A user close is turned into the hideByUser callback, so one window object serves the
 * whole session until CloseWithOwner lets Closing go through. HiddenWindowSizeKeeper is told
 * before each hide so the size it had is restored when shown again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The side window that lists the questions asked in this session; clicking one scrolls the chat
/// to it. Attached, it sits beside the main window; otherwise it keeps its own saved bounds.
/// </summary>
internal sealed class AskedQuestionsWindow : ProtectedWindow
{
    private readonly MainWindow _owner;
    private readonly Action<int> _questionSelected;
    private readonly AskedQuestionsListView _list = new();
    /// <summary>
    /// Set only by CloseWithOwner; once true, the Closing handler no longer cancels and the window
    /// closes for real.
    /// </summary>
    private bool _closingWithOwner;
    /// <summary>
    /// Written by SetProtectedInputMode; the Resized handler reads it to decide whether to raise
    /// the hotkey resize notice.
    /// </summary>
    private bool _mouseCursorProtectionEnabled;
    private readonly HiddenWindowSizeKeeper _sizeKeeper;

    public AskedQuestionsWindow(
        MainWindow owner,
        Action<int> questionSelected,
        Action hideByUser,
        Action showCursorPreservationResizeNotification)
    {
        _owner = owner;
        _questionSelected = questionSelected;
        Title = TranslationManager.GetUiTranslation("asked_questions_title");
        WindowDecorations = WindowDecorations.BorderOnly;
        ShowInTaskbar = false;
        // Resizing can be turned off in config and is on by default; saved width and height are
        // stored as whole numbers, with defaults from the settings class.
        CanResize = AppState.Config.GetBool(AskedQuestionsWindowSettings.ResizeEnabledKey, true);
        MinWidth = AskedQuestionsWindowSettings.MinimumWidth;
        MinHeight = AskedQuestionsWindowSettings.MinimumHeight;
        Width = AppState.Config.GetInt(AskedQuestionsWindowSettings.WidthKey, AskedQuestionsWindowSettings.DefaultWidth);
        Height = AppState.Config.GetInt(AskedQuestionsWindowSettings.HeightKey, AskedQuestionsWindowSettings.DefaultHeight);

        var closeButton = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(6, 2) };
        // The ✕ button neither closes nor hides the window itself; like a user close caught in
        // Closing, it hands off to hideByUser so the owner decides what hiding means.
        closeButton.Click += (_, _) => hideByUser();
        var header = new DockPanel { Margin = new Thickness(8, 4) };
        DockPanel.SetDock(closeButton, Dock.Right);
        header.Children.Add(closeButton);
        header.Children.Add(new TextBlock { Text = Title, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold });
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(_list);
        Content = layout;
        TranslationManager.ApplyTranslations(this);

        // While cursor protection is on, the window is resized with hotkeys only, which the chat says.
        Resized += (_, _) =>
        {
            // The notice is raised only while both this window and its owner are shown, so resizes
            // while either is hidden stay silent.
            if (_mouseCursorProtectionEnabled && IsVisible && owner.IsVisible)
                showCursorPreservationResizeNotification();
        };
        // The keeper attaches its own Resized handler; HideForOwner calls its Hiding right before
        // each Hide.
        _sizeKeeper = new HiddenWindowSizeKeeper(this);
        Closing += (_, e) =>
        {
            // Closing by the user only hides the window; it closes for real with its owner.
            if (!_closingWithOwner && e.CloseReason != WindowCloseReason.OwnerWindowClosing)
            {
                // Cancelling keeps the window object and its question list alive for the next
                // ShowForOwner.
                e.Cancel = true;
                hideByUser();
            }
            // A shown window saves its bounds while it has them; a hidden one saved them when hidden.
            else if (IsVisible)
                SaveBounds();
        };
    }

    /// <summary>
    /// The list is given a callback that passes the clicked question's HistoryIndex to the
    /// selection action from the constructor.
    /// </summary>
    public void AddQuestion(AskedQuestion question) => _list.AddQuestion(question, selected => _questionSelected(selected.HistoryIndex));

    public void ClearQuestions() => _list.ClearQuestions();

    public void SetOwnerAppearance(string theme, double mainSurfaceOpacity, int fontSize, string fontFamily, bool topmost)
    {
        var palette = ApplicationThemeService.GetPalette(theme);
        Background = ApplicationThemeService.CreateBrush(palette.WindowBackground);
        Foreground = ApplicationThemeService.CreateBrush(palette.Foreground);
        Topmost = topmost;
        _list.ApplyAppearance(palette, mainSurfaceOpacity, fontSize, new FontFamily(fontFamily), palette.ContentBackground);
    }

    public void ShowForOwner()
    {
        // Showing an already shown window does nothing, so it is not moved back beside the owner.
        if (IsVisible)
            return;

        if (AppState.Config.GetBool(AskedQuestionsWindowSettings.AttachedKey, AskedQuestionsWindowSettings.DefaultAttached))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Owner Bounds are in device-independent units and Position in pixels, hence the
            // RenderScaling factor: an owner at X 100, 400 wide at scaling 1.5, gives a right edge
            // of 700 and this window at X 708, level with the owner's top.
            var ownerRight = _owner.Position.X + (int)Math.Round(_owner.Bounds.Width * _owner.RenderScaling);
            Position = new PixelPoint(ownerRight + 8, _owner.Position.Y);
        }
        else
        {
            // int.MinValue marks a coordinate never saved; only when both are saved is the
            // position applied, otherwise the default startup placement stays.
            var left = AppState.Config.GetInt(AskedQuestionsWindowSettings.LeftKey, int.MinValue);
            var top = AppState.Config.GetInt(AskedQuestionsWindowSettings.TopKey, int.MinValue);
            if (left != int.MinValue && top != int.MinValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = new PixelPoint(left, top);
            }
        }

        // Shown with the owner passed in, so its close reason can be OwnerWindowClosing when the
        // main window closes.
        Show(_owner);
    }

    public void HideForOwner()
    {
        if (!IsVisible)
            return;

        // Bounds are saved and the keeper told before Hide, while the window still has its shown
        // size and position.
        SaveBounds();
        _sizeKeeper.Hiding();
        Hide();
    }

    /// <summary>
    /// In protected input mode the pointer reaches the window through the owner's mapping, so the
    /// window itself stops taking the focus.
    /// </summary>
    public void SetProtectedInputMode(bool mouseCursorProtectionEnabled, bool virtualCursorEnabled)
    {
        _mouseCursorProtectionEnabled = mouseCursorProtectionEnabled;
        // Either mode alone is enough to make the window unfocusable.
        Focusable = !(mouseCursorProtectionEnabled || virtualCursorEnabled);
    }

    public void CloseWithOwner()
    {
        // The flag must be set before Close so the Closing handler lets this close through and
        // saves bounds if the window is shown.
        _closingWithOwner = true;
        Close();
    }

    private void SaveBounds()
    {
        // Width and Height are rounded because config stores integers; Position is already in
        // whole pixels.
        AppState.Config.SetInt(AskedQuestionsWindowSettings.WidthKey, (int)Math.Round(Width));
        AppState.Config.SetInt(AskedQuestionsWindowSettings.HeightKey, (int)Math.Round(Height));
        AppState.Config.SetInt(AskedQuestionsWindowSettings.LeftKey, Position.X);
        AppState.Config.SetInt(AskedQuestionsWindowSettings.TopKey, Position.Y);
        AppState.Config.Save();
    }
}
