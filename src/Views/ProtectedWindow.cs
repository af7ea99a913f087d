/*
 * Base window that turns on screen-capture protection in its constructor, before it can be shown,
 * and applies the theme once initialized. Derived classes can skip the owned-dialog behavior that
 * the public constructor attaches.
 */
using Avalonia;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views
{
    public class ProtectedWindow : Window
    {
        protected override void OnInitialized()
        {
            base.OnInitialized();
            VelbedexThemeService.Apply(this);
        }

        public ProtectedWindow()
            : this(true)
        {
        }

        protected ProtectedWindow(bool attachOwnedDialogBehavior)
        {
            ScreenCaptureProtection.ProtectBeforeShow(this);
            if (attachOwnedDialogBehavior)
            {
                OwnedDialogHelper.AttachOwnedDialogBehavior(this);
            }
        }
    }
}
