/*
 * Immutable snapshot of answer paging: whether the pager is shown, which of the back, forward and
 * latest moves are possible, and the current page number out of the total.
 */
namespace Melvalin.Avalonia.Chat;

internal readonly struct AnswerPageNavigationState(
    bool isVisible,
    bool canGoBack,
    bool canGoForward,
    bool canGoLatest,
    int currentPageNumber,
    int pageCount)
{
    public bool IsVisible { get; } = isVisible;

    public bool CanGoBack { get; } = canGoBack;

    public bool CanGoForward { get; } = canGoForward;

    public bool CanGoLatest { get; } = canGoLatest;

    public int CurrentPageNumber { get; } = currentPageNumber;

    public int PageCount { get; } = pageCount;
}
