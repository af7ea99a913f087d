namespace Melvalin.Avalonia.Views;

/// <summary>
/// The account badge of the main window: a paid subscription or not.
/// </summary>
public enum AccountStatusIndicatorState
{
    Inactive,
    Active
}
