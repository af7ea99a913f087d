/*
 * Describes a training step as a text key, an optional name of the element to highlight and a list
 * of video asset names. It also builds the fixed, ordered list of steps from three parallel arrays
 * matched by index. GetSteps walks StepKeys and takes the entry at the same index from each of the
 * other two arrays, so the arrays must stay aligned. The model step is the only step with two
 * videos.
 */
using System.Collections.Generic;

namespace Melvalin.Avalonia.Training;

public sealed class TrainingStep
{
    public TrainingStep(
        string textKey,
        string? targetButtonId = null,
        IReadOnlyList<string>? videoAssetNames = null)
    {
        TextKey = textKey;
        TargetButtonId = targetButtonId;
        // A null list becomes an empty array, so callers never have to check VideoAssetNames for
        // null.
        VideoAssetNames = videoAssetNames ?? System.Array.Empty<string>();
    }

    public string TextKey { get; }

    public string? TargetButtonId { get; }

    public IReadOnlyList<string> VideoAssetNames { get; }

    /// <summary>
    /// Gives the first video or null, ignoring any further clips.
    /// </summary>
    public string? VideoAssetName => VideoAssetNames.Count > 0 ? VideoAssetNames[0] : null;
}

internal static class TrainingSteps
{
    /// <summary>
    /// The array order is the display order, which is not the numeric order of the key suffixes.
    /// Entry i belongs with TargetButtonIds[i] and VideoAssetNames[i].
    /// </summary>
    private static readonly string[] StepKeys =
    {
        "training_step_0",
        "training_step_15",
        "training_step_1",
        "training_step_2",
        "training_step_3",
        "training_step_4",
        "training_step_5",
        "training_step_6",
        "training_step_7",
        "training_step_13",
        "training_step_14",
        "training_step_8",
        "training_step_9",
        "training_step_10",
        "training_step_16"
    };

    /// <summary>
    /// This array must have at least as many entries as StepKeys, because GetSteps indexes it using
    /// the length of StepKeys.
    /// </summary>
    private static readonly string?[] TargetButtonIds =
    {
        "AnswerModeHeaderButton",
        "AskedQuestionsToggleButton",
        "ToggleAudioSourceButton",
        "HelperButtonsPanel",
        "TemplateComboBox",
        "WindowButtonsPanel",
        "ClearContextButton",
        "ClearChatButton",
        "ScrollToBottomButton",
        "AnswerClarificationsPanel",
        "QuestionInputAiModelButton",
        "QuestionInputTextBox",
        "SettingsButton",
        "ToggleStartButton",
        "TrainingButton"
    };

    /// <summary>
    /// Each entry is one step's clips, in playback order.
    /// </summary>
    private static readonly IReadOnlyList<string>[] VideoAssetNames =
    {
        new[] { "answer_btn_1.mp4" },
        new[] { "answer_list_btn_1.mp4" },
        new[] { "audio_source_btn_1.mp4" },
        new[] { "shots_btn_1.mp4" },
        new[] { "prompt_btn_1.mp4" },
        new[] { "windows_btn_1.mp4" },
        new[] { "context_btn_1.mp4" },
        new[] { "chat_clear_btn.mp4" },
        new[] { "end_chat_btn_1.mp4" },
        new[] { "utochnenie_btn_1.mp4" },
        new[] { "model_btn_1.mp4", "model_btn_2.mp4" },
        new[] { "stroka_vvoda_1.mp4" },
        new[] { "settings_btn_1.mp4" },
        new[] { "start_btn_1.mp4" },
        new[] { "tutorial_btn_1.mp4" }
    };

    public static IReadOnlyList<TrainingStep> GetSteps()
    {
        // A new list is built on every call and sized to the number of step keys, which is 15.
        var steps = new List<TrainingStep>(StepKeys.Length);
        for (var i = 0; i < StepKeys.Length; i++)
        {
            steps.Add(
                new TrainingStep(
                    StepKeys[i],
                    TargetButtonIds[i],
                    VideoAssetNames[i]));
        }

        return steps;
    }
}
