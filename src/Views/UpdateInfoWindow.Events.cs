/*
 * Attaches the header-bar press handler, four button click handlers and the window key handler;
 * each call to WireEvents adds another subscription of every one.
 */
namespace Melvalin.Avalonia.Views
{
    public partial class UpdateInfoWindow
    {
        private void WireEvents()
        {
            HeaderBar.PointerPressed += HeaderBarOnPointerPressed;
            DownloadButton.Click += DownloadButtonOnClick;
            DontShowAgainButton.Click += DontShowAgainButtonOnClick;
            CloseXButton.Click += CloseXButtonOnClick;
            CloseButton.Click += CloseButtonOnClick;
            KeyDown += WindowOnKeyDown;
        }
    }
}
