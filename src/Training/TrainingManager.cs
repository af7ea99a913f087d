/*
 * Shows the training window as a modal dialog owned by the main window, and only one at a time. It
 * returns at once when training is disabled or there are no steps. If a window is already visible,
 * that window is brought to the front instead of opening another. The static field holds the
 * current window while its dialog is open.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Training;

internal static class TrainingManager
{
    static TrainingWindow? _currentTrainingWindow;

    public static bool IsTrainingRunning => _currentTrainingWindow?.IsVisible == true;

    public static async Task RunTrainingAsync(MainWindow mainWindow)
    {
        ArgumentNullException.ThrowIfNull(mainWindow);
        if (!ClientDomainSettings.IsTrainingEnabled)
        {
            return;
        }

        var steps = TrainingSteps.GetSteps();
        if (steps.Count == 0)
            return;

        if (_currentTrainingWindow?.IsVisible == true)
        {
            _currentTrainingWindow.Activate();
            return;
        }

        var win = new TrainingWindow(steps, mainWindow);
        _currentTrainingWindow = win;

        try
        {
            await OwnedDialogHelper.ShowDialogAsync<bool?>(win, mainWindow);
        }
        finally
        {
            // The field is cleared only if it still refers to this window, so a different window
            // registered in the meantime keeps its reference.
            if (ReferenceEquals(_currentTrainingWindow, win))
                _currentTrainingWindow = null;
        }
    }
}
