/*
 * Immutable record of a model name, selection flag and optional quality range.
 */
namespace Melvalin.Avalonia.Controls;

internal sealed record AiModelMenuEntry(
    string ModelName,
    bool IsSelected,
    Melvalin.Avalonia.Models.AiModelQualityRangeDto? ArtificialAnalysis = null);
