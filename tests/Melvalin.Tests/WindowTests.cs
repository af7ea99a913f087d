/*
 * Headless UI tests that open the main and settings windows, find controls by their names and
 * click them with TestUi.Click.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class WindowTests
{
    [AvaloniaFact]
    public void MainWindow_OpensWithItsChatQuestionLineAndActions()
    {
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();

        Assert.NotNull(window.FindControl<StackPanel>("MessagesPanel"));
        Assert.True(window.FindControl<TextBox>("QuestionInputTextBox")!.IsEffectivelyVisible);
        Assert.True(window.FindControl<Button>("PrimaryActionButton")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Settings_EveryNavigationEntryOpensItsPage()
    {
        var window = new SettingsWindow();
        window.Show();
        var navigation = window.FindControl<StackPanel>("NavPanel")!;
        var content = window.FindControl<ContentControl>("ContentHost")!;
        // Only the buttons tagged with one of the six page names count as pages; any other
        // children of the panel are skipped.
        var pages = navigation.Children.OfType<Button>().Where(button => button.Tag is "General" or "Audio" or "Hotkeys" or "Appearance" or "AiModels" or "Teleprompter").ToList();
        Assert.NotEmpty(pages);
        foreach (var page in pages)
        {
            Click(page);
            Assert.NotNull(content.Content);
            // The clicked entry must carry the "selected" class.
            Assert.Contains("selected", page.Classes);
        }

        Click(window.FindControl<Button>("CancelButton")!);
        // Cancel leaves the dialog's Result false.
        Assert.False(window.Result);
    }

    [AvaloniaFact]
    public async Task AudioSourceButton_WhileIdleCyclesAndSavesTheSource()
    {
        var before = AppState.ReloadRuntimeConfig(true).AudioSourceType;
        var window = new MainWindow();
        window.Show();
        Click(window.FindControl<Button>("ToggleAudioSourceButton")!);

        // Reloading the saved settings on each pass shows when the click has written a different
        // source, so the test proves it was saved and not only changed in memory.
        await UntilAsync(() => before != AppState.ReloadRuntimeConfig(true).AudioSourceType);
        window.Close();
    }
}
