/*
 * Runs a step-by-step tutorial over the main window: each step shows translated text, optional
 * videos and a highlight on a control in the main window, and this window moves itself beside that
 * control. Next advances the step index, and ApplyCurrentStep rebuilds the text, button label,
 * video and highlight for the new step. Highlighting and placement are posted to the UI dispatcher
 * and recheck the current step, target and a version counter when they run, so work queued for an
 * earlier step does nothing. Closing disposes the video player, closes any popup this window
 * opened and removes the highlight.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Training;

public partial class TrainingWindow : ProtectedWindow
{
    /// <summary>
    /// Sizes are in device-independent units; TargetGap and ScreenEdgeMargin are turned into pixels
    /// using the screen scaling in PlaceBesideTarget.
    /// </summary>
    private const double WindowScreenMargin = 32d;
    private const double NonTextContentHeight = 95d;
    private const double VideoContentHeight = 323d;
    private const double TargetGap = 16d;
    private const double ScreenEdgeMargin = 12d;
    private const string QuestionDetectionHighlightKey = "training_question_detection_highlight";

    private readonly IReadOnlyList<TrainingStep> _steps;
    private readonly MainWindow? _mainWindow;
    private int _currentStepIndex;
    /// <summary>
    /// Bumped on every scheduled placement and by CloseHighlight; a queued placement only runs if
    /// the value it captured still matches.
    /// </summary>
    private int _placementVersion;
    private string? _currentTargetId;
    /// <summary>
    /// Set only when this window opened the answer-mode popup, so CloseTrainingOwnedPopups never
    /// closes one the user opened.
    /// </summary>
    private bool _answerModePopupOpenedForTraining;

    /// <summary>
    /// With no steps, ApplyCurrentStep closes the window as soon as it opens.
    /// </summary>
    public TrainingWindow()
    {
        _steps = Array.Empty<TrainingStep>();
        _mainWindow = null;
        InitializeWindow();
    }

    public TrainingWindow(IReadOnlyList<TrainingStep> steps, MainWindow mainWindow)
    {
        _steps = steps;
        _mainWindow = mainWindow;
        InitializeWindow();
    }

    private void InitializeWindow()
    {
        ApplicationThemeService.ApplyFromConfig(AppState.Config);
        InitializeComponent();
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("training_window_title");
            SkipButton.Content = TranslationManager.GetUiTranslation("training_skip_button");
            NextButton.Content = TranslationManager.GetUiTranslation("training_next_button");
        });
        TutorialVideoPlayer.VideoUnavailable += TutorialVideoPlayer_VideoUnavailable;
        Opened += (_, _) =>
        {
            AdjustWindowSizeToContent();
            ApplyCurrentStep();
            Activate();
        };
        // The placement depends on this window's pixel size, so any resize re-places it beside the
        // target.
        SizeChanged += (_, _) => ScheduleTrainingWindowPlacement();
        Closed += (_, _) =>
        {
            TutorialVideoPlayer.Dispose();
            CloseTrainingOwnedPopups();
            CloseHighlight();
        };
    }

    private void TutorialVideoPlayer_VideoUnavailable(object? sender, EventArgs e)
    {
        AdjustWindowSizeToContent();
        ScheduleTrainingWindowPlacement();
    }

    private void SkipButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        // Moving past the last step closes the window instead of indexing out of range.
        _currentStepIndex++;
        if (_currentStepIndex >= _steps.Count)
        {
            Close();
            return;
        }

        ApplyCurrentStep();
    }

    private void ApplyCurrentStep()
    {
        // Closes the previous step's popup before the new step decides whether it needs one.
        CloseTrainingOwnedPopups();

        if (_steps.Count == 0)
        {
            Close();
            return;
        }

        var step = _steps[_currentStepIndex];
        UiSafe.Do(this, () =>
        {
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            TrainingStepTextFormatter.SetText(
                StepTextBlock,
                ResolveStepText(step.TextKey),
                ResolveStepText(QuestionDetectionHighlightKey),
                ApplicationThemeService.CreateBrush(palette.Accent, "#000000"));
            // The last step relabels Next; with 3 steps this happens at index 2, and pressing it
            // then closes the window.
            NextButton.Content = _currentStepIndex == _steps.Count - 1
                ? TranslationManager.GetUiTranslation("intro_ok")
                : TranslationManager.GetUiTranslation("training_next_button");
            // Videos are hidden when the client domain turns them off or the step has no assets.
            if (!ClientDomainSettings.ShowsTrainingVideos || step.VideoAssetNames.Count == 0)
                TutorialVideoPlayer.HideVideo();
            else
                TutorialVideoPlayer.ShowVideos(step.VideoAssetNames);
        });
        AdjustWindowSizeToContent();
        UpdateHighlight(step);
    }

    private static string ResolveStepText(string key)
    {
        var text = TranslationManager.GetUiTranslation(key);
        // Only the {CURRENT_LANGUAGE_NAME} placeholder is substituted; other text passes through
        // unchanged.
        return text.Contains("{CURRENT_LANGUAGE_NAME}", StringComparison.Ordinal)
            ? text.Replace("{CURRENT_LANGUAGE_NAME}", GetCurrentLanguageName(), StringComparison.Ordinal)
            : text;
    }

    private static string GetCurrentLanguageName()
    {
        // Uses the runtime language first, then the stored Language setting, which defaults to the
        // translation manager's current tag.
        var tag = AppState.RuntimeConfig?.Language;
        if (string.IsNullOrWhiteSpace(tag))
            tag = AppState.Config.GetString("Language", TranslationManager.GetCurrentLanguageTag());

        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(tag).NativeName;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // An unknown culture tag is shown as the raw tag rather than failing.
            return tag;
        }
    }

    private void UpdateHighlight(TrainingStep step)
    {
        // Clearing first means a step without a target leaves nothing highlighted.
        CloseHighlight();
        _currentTargetId = step.TargetButtonId;
        if (string.IsNullOrWhiteSpace(step.TargetButtonId))
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_mainWindow is null)
                return;
            // Drops the callback if the user moved to another step before it ran, so a stale step
            // never highlights or opens a popup.
            if (_currentStepIndex >= _steps.Count || !ReferenceEquals(_steps[_currentStepIndex], step))
                return;

            _mainWindow.ShowTrainingHighlight(step.TargetButtonId);
            OpenTrainingOwnedPopups(step);
            ScheduleTrainingWindowPlacement();
            Activate();
        }, DispatcherPriority.Loaded);
    }

    private void ScheduleTrainingWindowPlacement()
    {
        var targetId = _currentTargetId;
        if (_mainWindow is null || string.IsNullOrWhiteSpace(targetId) || !IsVisible)
            return;

        // Capturing the incremented version lets only the most recent request place the window.
        var placementVersion = ++_placementVersion;
        Dispatcher.UIThread.Post(() =>
        {
            if (placementVersion != _placementVersion ||
                !string.Equals(_currentTargetId, targetId, StringComparison.Ordinal) ||
                !_mainWindow.TryGetTrainingTargetScreenRect(targetId, out var targetBounds))
            {
                return;
            }

            PlaceBesideTarget(targetBounds);
        }, DispatcherPriority.Render);
    }

    private void PlaceBesideTarget(PixelRect targetBounds)
    {
        var owner = _mainWindow;
        if (owner is null)
            return;

        var targetCenter = new PixelPoint(
            targetBounds.X + targetBounds.Width / 2,
            targetBounds.Y + targetBounds.Height / 2);
        var screen = Screens.ScreenFromPoint(targetCenter) ?? Screens.Primary;
        if (screen is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        // Converts DIPs to pixels; at scaling 1.5 a 400×300 window becomes 600×450 px, the gap 24
        // px and the edge margin 18 px.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1d;
        var windowSize = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(Bounds.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(Bounds.Height * scale)));
        // The owner's corners are mapped to screen pixels; Min and Abs give a valid rectangle
        // whichever way they come out, at least 1 px wide and tall.
        var origin = owner.PointToScreen(new Point(0, 0));
        var corner = owner.PointToScreen(new Point(owner.Bounds.Width, owner.Bounds.Height));
        var ownerBounds = new PixelRect(
            Math.Min(origin.X, corner.X),
            Math.Min(origin.Y, corner.Y),
            Math.Max(1, Math.Abs(corner.X - origin.X)),
            Math.Max(1, Math.Abs(corner.Y - origin.Y)));

        var position = TrainingWindowPlacement.Calculate(
            windowSize,
            ownerBounds,
            targetBounds,
            screen.WorkingArea,
            Math.Max(1, (int)Math.Round(TargetGap * scale)),
            Math.Max(0, (int)Math.Round(ScreenEdgeMargin * scale)));
        // Skips reassigning an unchanged position, which avoids needless window moves.
        if (position == Position)
            return;

        // Manual startup location is set so the assigned Position is used.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = position;
    }

    private void AdjustWindowSizeToContent()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
            if (screen is null)
                return;

            // For example, a 1080 px working area at scaling 1.5 gives 720 − 32 = 688 DIPs, never
            // below MinHeight.
            var availableHeight = Math.Max(
                MinHeight,
                screen.WorkingArea.Height / screen.Scaling - WindowScreenMargin);
            MaxHeight = availableHeight;
            var videoHeight = TutorialVideoPlayer.IsVisible ? VideoContentHeight : 0d;
            // With the video shown, 688 − 95 − 323 = 270 DIPs remain for the text, with a floor of
            // 120 so the text stays readable.
            StepTextScrollViewer.MaxHeight = Math.Max(
                120d,
                availableHeight - NonTextContentHeight - videoHeight);
            InvalidateMeasure();
        }, DispatcherPriority.Loaded);
    }

    private void CloseHighlight()
    {
        // Clearing the target and bumping the version cancel any placement already queued for it.
        _currentTargetId = null;
        _placementVersion++;
        _mainWindow?.HideTrainingHighlight();
    }

    private void OpenTrainingOwnedPopups(TrainingStep step)
    {
        // Only the answer-mode header target needs a popup opened for the tutorial.
        if (_mainWindow is null || !string.Equals(step.TargetButtonId, "AnswerModeHeaderButton", StringComparison.Ordinal))
            return;

        _mainWindow.OpenAnswerModePopupForTraining();
        _answerModePopupOpenedForTraining = true;
    }

    private void CloseTrainingOwnedPopups()
    {
        if (!_answerModePopupOpenedForTraining)
            return;

        _mainWindow?.CloseAnswerModePopupForTraining();
        _answerModePopupOpenedForTraining = false;
    }
}
