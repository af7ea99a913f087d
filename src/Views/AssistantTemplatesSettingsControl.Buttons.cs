/*
 * Declares the add, edit and delete buttons as fields of the control.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

internal sealed partial class AssistantTemplatesSettingsControl
{
    private readonly Button _addButton;
    private readonly Button _editButton;
    private readonly Button _deleteButton;
}
