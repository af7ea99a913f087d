/*
 * Shows a radial menu in a small owned window centred on a screen pointer position, and can swap
 * the menu for a detail card that hosts another control. Configure must run first: it records the
 * pointer, the screen's working area and scaling, sizes the menu and builds it. ShowMenuAsync then
 * shows the window, waits for it to close, and returns the action stored by Complete, or null.
 * Every size change goes through ResizeAroundPointer so the window stays inside the working area,
 * and closing releases any detail control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal partial class VelbedexMenuWindow : ProtectedWindow
{
    private const double CompactMenuSize = 300;

    private RadialMenu? _menu;
    private BorrowedMenuControl? _borrowedControl;
    private Action? _selectedAction;
    private PixelPoint _pointer;
    private PixelRect _workingArea;
    private double _screenScaling;
    private Size _menuWindowSize;

    public VelbedexMenuWindow()
    {
        InitializeComponent();
        UiSafe.Do(this, () => Title = "VelbeDex");
        BackButton.Click += BackButton_OnClick;
        DismissButton.Click += DismissButton_OnClick;
        KeyDown += Window_OnKeyDown;
        Deactivated += Window_OnDeactivated;
        PointerPressed += Window_OnPointerPressed;
        Closed += Window_OnClosed;
    }

    public void Configure(
        PixelPoint pointer,
        IReadOnlyList<RadialMenuItem> items,
        string closeText)
    {
        Screen? screen = Screens.ScreenFromPoint(pointer) ?? Screens.Primary;
        _pointer = pointer;
        _workingArea = screen.WorkingArea;
        _screenScaling = screen.Scaling;

        // The menu diameter is the smaller of 300 and the working area's shorter side in scaled
        // units minus 40; a 1920x1080 area at scaling 1.5 gives 720 - 40 = 680, so 300 wins.
        double menuSize = Math.Min(
            CompactMenuSize,
            Math.Min(_workingArea.Width, _workingArea.Height) / _screenScaling - 40);
        _menuWindowSize = new Size(menuSize + 16, menuSize + 16);
        ResizeAroundPointer(_menuWindowSize);

        // The menu's close callback only closes the window, so ShowMenuAsync returns null unless
        // Complete ran first.
        _menu = new RadialMenu(menuSize, items, closeText, () => Close());
        MenuRoot.Children.Insert(0, _menu);
    }

    public async Task<Action?> ShowMenuAsync(Window owner)
    {
        // Asynchronous continuations keep the code after the await from running inline inside the
        // Closed event.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler closedHandler = (_, __) => completion.TrySetResult();
        // Closing the owner also closes this window, so the awaited task still completes.
        EventHandler<WindowClosingEventArgs> closingHandler = (_, __) => Close();
        Closed += closedHandler;
        owner.Closing += closingHandler;
        // The tunnel handler on the owner catches context requests before they reach the owner's
        // controls while the menu is open.
        owner.AddHandler(ContextRequestedEvent, SuppressPointerContextMenu, RoutingStrategies.Tunnel);
        try
        {
            OwnedDialogHelper.Configure(this, owner);
            Show(owner);
            await completion.Task;
            return _selectedAction;
        }
        finally
        {
            Closed -= closedHandler;
            owner.Closing -= closingHandler;
            owner.RemoveHandler(ContextRequestedEvent, SuppressPointerContextMenu);
            // On the normal path the window is already closed; this covers leaving through an
            // exception.
            Close();
            OwnedDialogHelper.RestoreOwnerInteractivity(owner, false);
        }
    }

    private static void SuppressPointerContextMenu(object? sender, ContextRequestedEventArgs e)
    {
        // Only requests that carry a pointer position are swallowed; requests without one pass
        // through.
        if (e.TryGetPosition(null, out _))
            e.Handled = true;
    }

    public void ShowDetail(
        string title,
        Control control,
        double? width = null,
        Size? preferredSize = null)
    {
        ReleaseDetail();
        // A control that already has a parent is wrapped in BorrowedMenuControl, which
        // ReleaseDetail disposes; an unparented control only gets the width applied.
        if (control.Parent is not null)
            _borrowedControl = new BorrowedMenuControl(control, width);
        else if (width is not null)
            control.Width = width.Value;

        // The default detail size is 320 high and at least the menu window's width; with no width
        // given it is 260 + 56 = 316.
        ResizeAroundPointer(preferredSize ?? new Size(
            Math.Max(_menuWindowSize.Width, (width ?? 260) + 56),
            320));
        DetailContent.Content = control;
        UiSafe.Do(DetailTitle, () => DetailTitle.Text = title);
        _menu!.IsVisible = false;
        DetailCard.IsVisible = true;
        BackButton.Focus();
    }

    public void Complete(Action action)
    {
        _selectedAction = action;
        Close();
    }

    private void ShowMenu()
    {
        ReleaseDetail();
        DetailCard.IsVisible = false;
        _menu!.IsVisible = true;
        ResizeAroundPointer(_menuWindowSize);
    }

    private void ResizeAroundPointer(Size size)
    {
        Width = Math.Min(size.Width, _workingArea.Width / _screenScaling - 24);
        Height = Math.Min(size.Height, _workingArea.Height / _screenScaling - 24);
        // The size is converted to device pixels, rounded up, then the window is centred on the
        // pointer and clamped to the area; Math.Max keeps the clamp range valid when the window is
        // wider than the area.
        int width = (int)Math.Ceiling(Width * _screenScaling);
        int height = (int)Math.Ceiling(Height * _screenScaling);
        Position = new PixelPoint(
            Math.Clamp(_pointer.X - width / 2, _workingArea.X, Math.Max(_workingArea.X, _workingArea.Right - width)),
            Math.Clamp(_pointer.Y - height / 2, _workingArea.Y, Math.Max(_workingArea.Y, _workingArea.Bottom - height)));
    }

    private void BackButton_OnClick(object? sender, RoutedEventArgs e) => ShowMenu();

    private void DismissButton_OnClick(object? sender, RoutedEventArgs e) => Close();

    private void Window_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DetailCard.IsVisible)
                ShowMenu();
            else
                Close();
            e.Handled = true;
        }
    }

    private void Window_OnDeactivated(object? sender, EventArgs e)
    {
        // Opening a ComboBox drop-down deactivates the window, so that case must not dismiss it.
        if (!this.GetVisualDescendants().OfType<ComboBox>().Any(combo => combo.IsDropDownOpen))
            Close();
    }

    private void Window_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Point point = e.GetPosition(MenuRoot);
        if (DetailCard.IsVisible)
        {
            if (!DetailCard.Bounds.Contains(point))
                Close();
        }
        else if (_menu is not null)
        {
            // Comparing squared distance from the menu centre with the squared radius (Width²/4)
            // closes the window only for presses outside the circle.
            Point offset = e.GetPosition(_menu) - new Point(_menu.Width / 2, _menu.Height / 2);
            if (offset.X * offset.X + offset.Y * offset.Y > _menu.Width * _menu.Width / 4)
                Close();
        }
    }

    private void Window_OnClosed(object? sender, EventArgs e) => ReleaseDetail();

    private void ReleaseDetail()
    {
        // An open drop-down is closed before its ComboBox is removed from the card.
        if (DetailContent.Content is ComboBox combo)
            combo.IsDropDownOpen = false;
        DetailContent.Content = null;
        _borrowedControl?.Dispose();
        _borrowedControl = null;
    }
}
