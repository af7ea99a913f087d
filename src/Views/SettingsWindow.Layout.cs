/*
 * Builds the settings window's whole visual tree in code: the window chrome, a set of styles, and
 * a fixed grid holding a header, a navigation column, a separator and a content area with a
 * footer. BuildLayout first configures the borderless window. It then adds styles to the window's
 * Styles collection and nests controls from the outer frame down, registering the named ones in
 * one NameScope. The two static helpers supply recurring pieces: theme-resource references used
 * both as setter values and as direct bindings, and a binding that lets icon paths take their fill
 * from the enclosing button. The scope is attached to the window and completed only after all
 * registrations.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Melvalin.Avalonia.Services;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Wraps a resource key so it can serve both as a Setter value and as the source passed to
    /// Bind. The key is resolved through the control's resource lookup rather than copied once, so
    /// a later change to that resource, such as a theme switch, flows through to every property
    /// using it.
    /// </summary>
    private static DynamicResourceExtension DynamicResource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Binds to the Foreground of the nearest Button ancestor. Path shapes are filled through this
    /// binding, so their colour follows the button's current foreground, including hover overrides.
    /// For example, the close glyph turns white when the CloseButton pointerover style sets the
    /// button's foreground to white. A new Binding is created on each call, so each setter gets its
    /// own instance.
    /// </summary>
    private static Binding ButtonForegroundBinding() => new Binding("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };

    /// <summary>
    /// Builds the window in three phases: window properties, then styles, then the control tree.
    /// The NameScope is attached only at the very end, after every named control has been
    /// registered.
    /// </summary>
    private void BuildLayout()
    {
        // Collects the controls registered by name below. Setting a control's Name property alone
        // does not add it here; only the Register calls do. Controls left unregistered, such as
        // the title text, the separator and the content scroll viewer, cannot be found by name
        // through this scope.
        var nameScope = new NameScope();

        // The fixed 900×750 size combined with CanResize = false makes the sizes worked out below
        // constant.
        Title = "Настройки";
        Width = 900;
        Height = 750;
        CanResize = false;
        // Without system decorations there is no native title bar. The HeaderBar row and
        // CloseButton built below take its place.
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The alpha byte is 00, so the window surface itself is fully transparent and the Blur
        // hint can show through. The visible background and border come from SettingsFrame
        // instead.
        Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Blur };
        // The base Uri gives DefaultFontFamilyName a location against which a relative font family
        // name is resolved as an avares resource.
        FontFamily = new FontFamily(new Uri("avares://melvalin/Views/SettingsWindow.axaml"), DefaultFontFamilyName);
        FontSize = 13;

        // This sets the default for every TextBlock in the window. Later styles with a class
        // selector, such as header-icon-text, override the foreground for their own blocks.
        Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsForegroundBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // This matches only the button named CloseButton. Its 28 px height equals the 28 px header
        // row, so the button fills the whole header height.
        Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 36d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("AppCloseButtonForegroundBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // This is added after the base CloseButton style, so on hover its background and
        // foreground replace the base values. The foreground change reaches the glyph through
        // ButtonForegroundBinding.
        Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE81123)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });

        // The close glyph is scaled uniformly into a 13×13 box, whatever the size of its path
        // data.
        Styles.Add(new Style(x => x.OfType<Path>().Class("close-path"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 13d),
                new Setter(Layoutable.HeightProperty, 13d),
                new Setter(Shape.StretchProperty, Stretch.Uniform),
                new Setter(Shape.FillProperty, ButtonForegroundBinding())
            }
        });

        // Header icon buttons get a replacement control template built by BuildHeaderIconTemplate
        // for each button. As a result, the look of these buttons depends on that template and not
        // on the theme's default Button template.
        Styles.Add(new Style(x => x.OfType<Button>().Class("header-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsInputBackgroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("SettingsButtonBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("SettingsForegroundBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildHeaderIconTemplate))
            }
        });

        // The hover and pressed styles below change only brushes, keeping the size and template
        // from the base header-icon style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("header-icon").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsButtonHoverBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("header-icon").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsButtonPressedBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("SettingsButtonBorderBrush"))
            }
        });

        // Hit testing is turned off so that pointer events pass through the label to the
        // header-icon button underneath, keeping hover and press states working.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("header-icon-text"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsForegroundBrush")),
                new Setter(InputElement.IsHitTestVisibleProperty, false)
            }
        });

        // Like close-path, but in a 14×14 box, with the fill again taken from the enclosing
        // button's foreground.
        Styles.Add(new Style(x => x.OfType<Path>().Class("header-path-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(Shape.StretchProperty, Stretch.Uniform),
                new Setter(Shape.FillProperty, ButtonForegroundBinding())
            }
        });

        // Navigation buttons stretch across the nav column with left-aligned content. The fully
        // transparent background leaves only the selected and hover states visible.
        Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6))
            }
        });

        // Applies only when code elsewhere adds the "selected" class to a nav button. Removing
        // that class returns the button to the transparent base style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsNavSelectedBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("SettingsBorderBrush"))
            }
        });

        // Shared look for all text boxes. The multi-line rule that follows overrides only padding
        // and vertical content alignment.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsInputBackgroundBrush")),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("SettingsForegroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("SettingsButtonBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Matches text boxes with AcceptsReturn set to true. It gives them more vertical padding
        // and aligns text to the top, so that multi-line input starts at the top rather than
        // centred.
        Styles.Add(new Style(x => x.OfType<TextBox>().PropertyEquals(TextBox.AcceptsReturnProperty, true))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top)
            }
        });

        // Base look for every ComboBox in the window.
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("SettingsInputBackgroundBrush")),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("SettingsForegroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("SettingsButtonBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
            }
        });

        // Reaches into the ComboBox template for a Border part named "Background". If the active
        // theme's template has no such part, this style and the pressed one below match nothing.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource("SettingsButtonHoverBrush")),
                new Setter(Border.BorderBrushProperty, DynamicResource("SettingsButtonBorderBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pressed").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource("SettingsButtonPressedBrush"))
            }
        });

        // Targets every ListBoxItem nested anywhere under a ListBox with the templates-list class,
        // fixing each row at 30 px.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("templates-list").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // The colours are ARGB values. The card fill (alpha 0x14) and border (alpha 0x55) are
        // translucent versions of the same RGB used by the action button below.
        Styles.Add(new Style(x => x.OfType<Border>().Class("recording-library-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x142563EB)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x552563EB)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("recording-library-title"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsForegroundBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("recording-library-description"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsMutedBrush"))
            }
        });

        // The action button uses fixed colours rather than theme resources, so it looks the same
        // in every theme. The hover and pressed styles that follow replace both background and
        // border together.
        Styles.Add(new Style(x => x.OfType<Button>().Class("recording-library-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2563EB)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2563EB)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("recording-library-action").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF3B75E8)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF3B75E8))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("recording-library-action").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1D4ED8)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF1D4ED8))
            }
        });

        // Settings cards take their fill from the theme input brush but use a fixed translucent
        // border colour.
        Styles.Add(new Style(x => x.OfType<Border>().Class("recording-settings-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource("SettingsInputBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x5964748B)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(14))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("recording-settings-title"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsForegroundBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("recording-settings-description"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource("SettingsMutedBrush"))
            }
        });

        // Outer frame that takes the place of the window chrome: a 1 px border around everything,
        // with brushes and corner radius supplied by theme resources.
        var settingsFrame = new Border
        {
            Name = "SettingsFrame",
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0)
        };
        // Registered under the same string as its Name, so lookups by name return this instance.
        nameScope.Register("SettingsFrame", settingsFrame);
        settingsFrame.Classes.Add("window-frame");
        settingsFrame.Bind(Border.BorderBrushProperty, DynamicResource("SettingsBorderBrush"));
        settingsFrame.Bind(Border.BackgroundProperty, DynamicResource("SettingsWindowBackgroundBrush"));
        settingsFrame.Bind(Border.CornerRadiusProperty, DynamicResource("WindowFrameRadius0"));
        // The frame becomes the window's sole content, and the rest of the tree hangs beneath it.
        Content = settingsFrame;

        // Rows are the 28 px header and the rest of the height. Columns are a 220 px nav column, a
        // 1 px separator column and the remaining width. With the 900 px window minus the frame's
        // 2 px border, the star column is 898 − 220 − 1 = 677 px.
        var layoutGrid = new Grid
        {
            Name = "SettingsLayoutGrid",
            RowDefinitions = new RowDefinitions("28,*"),
            ColumnDefinitions = new ColumnDefinitions("220,1,*"),
            ClipToBounds = true
        };
        nameScope.Register("SettingsLayoutGrid", layoutGrid);
        layoutGrid.Bind(Panel.BackgroundProperty, DynamicResource("SettingsContentBackgroundBrush"));
        settingsFrame.Child = layoutGrid;

        // The header grid gives the title panel the leftover width, while the user-id box and
        // close button size to their content.
        var headerBar = new Grid
        {
            Name = "HeaderBar",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        nameScope.Register("HeaderBar", headerBar);
        Grid.SetRow(headerBar, 0);
        // Spanning all three columns lets the header run across the nav column, separator and
        // content.
        Grid.SetColumnSpan(headerBar, 3);
        headerBar.Bind(Panel.BackgroundProperty, DynamicResource("SettingsHeaderBackgroundBrush"));
        layoutGrid.Children.Add(headerBar);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        headerBar.Children.Add(titlePanel);

        var titleText = new TextBlock
        {
            Text = "Настройки",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        titleText.Bind(TextBlock.ForegroundProperty, DynamicResource("SettingsForegroundBrush"));
        titlePanel.Children.Add(titleText);

        var appVersionTextBlock = new TextBlock
        {
            Name = "AppVersionTextBlock",
            Margin = new Thickness(5, 0, 0, 0),
            FontSize = 12
        };
        nameScope.Register("AppVersionTextBlock", appVersionTextBlock);
        appVersionTextBlock.Bind(TextBlock.ForegroundProperty, DynamicResource("SettingsMutedBrush"));
        titlePanel.Children.Add(appVersionTextBlock);

        // The read-only box has a transparent background and no border, so it reads like a label
        // while still letting its text be selected. Its fixed 340 px width sets the size of the
        // Auto column it sits in.
        var uiUserIdTextBox = new TextBox
        {
            Name = "UiUserIdTextBox",
            Width = 340,
            MaxWidth = 520,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10,
            Margin = new Thickness(0, 0, 5, 0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            IsReadOnly = true
        };
        nameScope.Register("UiUserIdTextBox", uiUserIdTextBox);
        Grid.SetColumn(uiUserIdTextBox, 1);
        uiUserIdTextBox.Bind(TemplatedControl.ForegroundProperty, DynamicResource("SettingsMutedBrush"));
        headerBar.Children.Add(uiUserIdTextBox);

        // The glyph's geometry is parsed from HotkeyClearPathData. Hit testing is off so that
        // clicks on the glyph go to the button.
        var closePath = new Path
        {
            IsHitTestVisible = false,
            Data = Geometry.Parse(HotkeyClearPathData)
        };
        closePath.Classes.Add("close-path");

        // Stretch lets the button fill its Auto column and the 28 px header row. Its size comes
        // from the CloseButton style.
        var closeButton = new Button
        {
            Name = "CloseButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = closePath
        };
        nameScope.Register("CloseButton", closeButton);
        Grid.SetColumn(closeButton, 2);
        headerBar.Children.Add(closeButton);

        // The StackPanel grows to fit all nav buttons, and the surrounding ScrollViewer scrolls it
        // when the list is taller than the window.
        var navPanel = new StackPanel
        {
            Name = "NavPanel",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Margin = new Thickness(8, 8, 6, 8)
        };
        nameScope.Register("NavPanel", navPanel);

        // Disabling horizontal scrolling keeps the panel constrained to the 220 px column width,
        // so nav buttons stretch instead of growing sideways. Turning off AllowAutoHide keeps the
        // vertical bar shown whenever scrolling is possible.
        var navScrollViewer = new ScrollViewer
        {
            Name = "NavScrollViewer",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = false,
            Content = navPanel
        };
        nameScope.Register("NavScrollViewer", navScrollViewer);
        Grid.SetRow(navScrollViewer, 1);
        Grid.SetColumn(navScrollViewer, 0);
        layoutGrid.Children.Add(navScrollViewer);

        // The 1 px vertical line drawn between navigation and content.
        var separator = new Border
        {
            Width = 1,
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetRow(separator, 1);
        Grid.SetColumn(separator, 1);
        separator.Bind(Border.BackgroundProperty, DynamicResource("SettingsBorderBrush"));
        layoutGrid.Children.Add(separator);

        // Worked size: the star column is 677 px wide, and the 12 px side margins leave 653 px.
        // Height is 750 − 2 for the frame border − 28 for the header = 720 px, and the margins (12
        // top, 20 bottom) leave 688 px. The Auto row holds the footer, and the star row scrolls
        // the page content.
        var contentGrid = new Grid
        {
            Name = "SettingsContentGrid",
            Margin = new Thickness(12, 12, 12, 20),
            RowDefinitions = new RowDefinitions("*,Auto"),
            ClipToBounds = true
        };
        nameScope.Register("SettingsContentGrid", contentGrid);
        Grid.SetRow(contentGrid, 1);
        Grid.SetColumn(contentGrid, 2);
        layoutGrid.Children.Add(contentGrid);

        // Page content is placed here by other code. MaxWidth caps it at 600 px even though the
        // column offers about 653 px.
        var contentHost = new ContentControl
        {
            Name = "ContentHost",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 600,
            ClipToBounds = true
        };
        nameScope.Register("ContentHost", contentHost);

        // The vertical scroll area fills the star row. With the footer taking 32 px of button
        // height plus a 10 px top margin, the row has 688 − 42 = 646 px.
        var contentScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ClipToBounds = true,
            Content = contentHost
        };
        Grid.SetRow(contentScrollViewer, 0);
        contentGrid.Children.Add(contentScrollViewer);

        // The footer sits right-aligned below the scroll area, so it stays visible however long
        // the page content is.
        var footerPanel = new StackPanel
        {
            Name = "SettingsFooterPanel",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 10, 0, 0)
        };
        nameScope.Register("SettingsFooterPanel", footerPanel);
        Grid.SetRow(footerPanel, 1);
        contentGrid.Children.Add(footerPanel);

        // Buttons are added in order, placing Cancel to the left of OK with a 6 px gap between
        // them.
        var cancelButton = new Button
        {
            Name = "CancelButton",
            Content = "Отмена",
            Width = 100,
            Height = 32,
            Margin = new Thickness(0, 0, 6, 0)
        };
        nameScope.Register("CancelButton", cancelButton);
        cancelButton.Classes.Add("secondary");
        footerPanel.Children.Add(cancelButton);

        var okButton = new Button
        {
            Name = "OkButton",
            Content = "OK",
            Width = 100,
            Height = 32
        };
        nameScope.Register("OkButton", okButton);
        footerPanel.Children.Add(okButton);

        // The scope is attached to the window only after every Register call above, so lookups by
        // name on this window resolve through it.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope comes last, marking that all names have been registered.
        nameScope.Complete();
    }
}
