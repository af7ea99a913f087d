/*
 * Checks whether the screenshot AI model and effort mirror the answer selection. When they are set
 * separately and the chosen shot model is known not to support shots, it switches the shot
 * selection to a fixed fallback model. The change is written to both the runtime configuration and
 * the persisted store.
 */
using Melvalin.Avalonia.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Services;

internal static class AiModelSelectionSettings
{
    public const string ShotMatchesAnswerKey = "ShotAiModelMatchesAnswer";

    /// <summary>
    /// Both values are trimmed and compared case-insensitively. Two nulls match, but null and an
    /// empty string do not, because trimming keeps null as null.
    /// </summary>
    public static bool SelectionsMatch(
        string? answerModel,
        string? answerEffort,
        string? shotModel,
        string? shotEffort)
    {
        return string.Equals(answerModel?.Trim(), shotModel?.Trim(), StringComparison.OrdinalIgnoreCase)
               && string.Equals(answerEffort?.Trim(), shotEffort?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool EnsureShotCapableSelection(
        RuntimeConfiguration config,
        JsonConfigStore store,
        IReadOnlyList<AiModelDto> models)
    {
        if (config.UseCustomApiKey)
        {
            return false;
        }

        var selectedShotModel = models.FirstOrDefault(model =>
            string.Equals(model.AiModel, config.ShotAiModel, StringComparison.OrdinalIgnoreCase));
        // The null-conditional makes a missing or unlisted shot model count as fine. Only a listed
        // model with SupportsShots false moves on to the fallback.
        if (config.ShotAiModelMatchesAnswer || selectedShotModel?.SupportsShots != false)
        {
            return false;
        }

        var fallbackModel = models.FirstOrDefault(model =>
            model.SupportsShots &&
            string.Equals(model.AiModel, "GPT_4_1", StringComparison.OrdinalIgnoreCase));
        if (fallbackModel is null)
        {
            return false;
        }

        var efforts = fallbackModel.Efforts;
        // Effort preference is Minimal if the fallback offers it, then the first listed effort,
        // then an empty string.
        var effort = efforts.FirstOrDefault(item =>
                         string.Equals(item, ScreenshotAiEffortValues.Minimal, StringComparison.OrdinalIgnoreCase)) ??
                     efforts.FirstOrDefault() ??
                     string.Empty;
        // The runtime config and the store are updated together so the choice persists. Returning
        // true tells the caller a replacement happened.
        config.SetShotAiModel(fallbackModel.AiModel, effort);
        store.SetString("ShotAiModel", fallbackModel.AiModel);
        store.SetString("ShotAiModelEffort", effort);
        return true;
    }
}
