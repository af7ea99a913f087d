/*
 * Shows a bottom bar split into two action regions: return to the program, or close it. The base
 * class reports which region was chosen through ActionRequested with the region's id.
 * OnActionRequested turns that id into one of two public events. Each event fires at most once per
 * window instance.
 */
using System;
using Avalonia.Controls;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class ProgramReturnActionWindow : BottomSegmentedActionWindow
{
    private const string ReturnActionId = "return";
    private const string CloseProgramActionId = "close-program";

    /// <summary>
    /// Latches that stop a repeated activation of the same region from raising its event again.
    /// </summary>
    private bool _returnRequested;
    private bool _closeProgramRequested;

    public event EventHandler? ReturnRequested;
    public event EventHandler? CloseProgramRequested;

    public ProgramReturnActionWindow()
        : base(CreateActionRegions())
    {
        ActionRequested += OnActionRequested;
    }

    public void PlaceAtBottom(Window anchor)
    {
        PlaceAtBottom(anchor, 0.4, 0.6);
    }

    private void OnActionRequested(object? sender, BottomSegmentedActionRequestedEventArgs e)
    {
        // Ids other than the two defined here are ignored.
        switch (e.ActionId)
        {
            case ReturnActionId:
                RequestReturn();
                return;
            case CloseProgramActionId:
                RequestCloseProgram();
                return;
        }
    }

    private void RequestReturn()
    {
        if (_returnRequested)
        {
            return;
        }

        _returnRequested = true;
        ReturnRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestCloseProgram()
    {
        if (_closeProgramRequested)
        {
            return;
        }

        _closeProgramRequested = true;
        CloseProgramRequested?.Invoke(this, EventArgs.Empty);
    }

    private static BottomSegmentedActionRegion[] CreateActionRegions()
    {
        // This is the shared boundary between the regions. With the theme on, return covers 0–0.65
        // and close covers 0.65–1. Otherwise the boundary is 0.8.
        var split = VelbedexThemeService.IsEnabled ? 0.65 : 0.8;

        return new[]
        {
            new BottomSegmentedActionRegion(
                ReturnActionId,
                TranslationManager.GetUiTranslation("return_to_program"),
                0,
                split,
                true),
            new BottomSegmentedActionRegion(
                CloseProgramActionId,
                TranslationManager.GetUiTranslation("close_program"),
                split,
                1,
                false),
        };
    }
}
