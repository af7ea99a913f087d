/*
 * Builds the templates window: picks its sync service, loads the layout, applies translations,
 * then wires each header, button, list and window event to its handler.
 */
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed partial class AssistantTemplatesWindow
{
    /// <summary>
    /// A null service gives the window its own, over the saved templates of the account.
    /// </summary>
    public AssistantTemplatesWindow(AssistantTemplateSyncService? syncService)
    {
        _syncService = syncService ?? new AssistantTemplateSyncService();
        // Must run before any handler is attached, since the named controls such as HeaderBar and
        // TemplateList only exist after it.
        InitializeComponent();
        TranslationManager.ApplyTranslations(this);
        ApplyLocalization();
        HeaderBar.PointerPressed += HeaderBar_PointerPressed;
        CloseButton.Click += CloseButton_Click;
        RefreshButton.Click += RefreshButton_Click;
        CreateButton.Click += CreateButton_Click;
        EditButton.Click += EditButton_Click;
        DeleteButton.Click += DeleteButton_Click;
        TemplateList.SelectionChanged += TemplateList_SelectionChanged;
        KeyDown += Window_KeyDown;
        Opened += Window_Opened;
        Closing += Window_Closing;
        Closed += Window_Closed;
    }
}
