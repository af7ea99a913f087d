/*
 * Builds private pieces for the main window: two small enums that name a main tab and a toast
 * position, and one static control template shared by every control that uses it. Each time the
 * template is applied it makes a new Border, template-bound to the owner's background, brush,
 * thickness, corner radius and padding, with a ContentPresenter inside that shows the owner's
 * content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;
using Melvalin.Avalonia.Services;
using AvAppBuilder = Avalonia.AppBuilder;
using System.Collections.Concurrent;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private enum MainTabKind
    {
        Chat,
        Notes
    }

    private enum ToastPlacement { Top, Center }

    // Bordered, clipped content host whose look follows the templated control.
    private static readonly FuncControlTemplate ClippedContentTemplate = new((owner, scope) =>
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        // Clipping is a fixed template value, not a binding, so content that draws past the
        // border's bounds is always cut off.
        border.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The owner's content alignments become the presenter's own alignment, which positions the
        // content inside the padded border.
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    });
}
