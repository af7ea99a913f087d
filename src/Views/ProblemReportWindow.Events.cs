/*
 * Connects the header bar, the close, cancel and send buttons, the report text box and window key
 * presses to their handlers.
 */
namespace Melvalin.Avalonia.Views;

public partial class ProblemReportWindow
{
    private void WireEvents()
    {
        HeaderBar.PointerPressed += HeaderBarOnPointerPressed;
        CloseXButton.Click += CloseXButtonOnClick;
        CancelButton.Click += CancelButtonOnClick;
        SendButton.Click += SendButtonOnClick;
        ReportTextBox.TextChanged += ReportTextBoxOnTextChanged;
        KeyDown += WindowOnKeyDown;
    }
}
