using System.Collections.Frozen;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Holds answer and shot model lists built from fresh AiModelDto objects, so changes to the
/// caller's objects do not show through the snapshot.
/// </summary>
internal sealed class AiModelsSnapshot
{
    public static AiModelsSnapshot Empty { get; } = new(
        [],
        []);

    public AiModelsSnapshot(
        IEnumerable<AiModelDto> answerModels,
        IEnumerable<AiModelDto> shotModels)
    {
        AnswerModels = CopyModels(answerModels);
        ShotModels = CopyModels(shotModels);
    }

    public IReadOnlyList<AiModelDto> AnswerModels { get; }

    public IReadOnlyList<AiModelDto> ShotModels { get; }

    public static AiModelsSnapshot FromCatalog(IEnumerable<AiModelDto>? models)
    {
        // The catalog is enumerated once, so both lists come from the same items. A null catalog
        // gives two empty lists.
        var catalog = models?.ToList() ?? [];
        // AnswerModels is the whole catalog; ShotModels keeps only models with SupportsShots.
        return new AiModelsSnapshot(
            catalog,
            catalog.Where(static model => model.SupportsShots));
    }

    private static IReadOnlyList<AiModelDto> CopyModels(IEnumerable<AiModelDto>? models)
    {
        // Null names, descriptions and effort lists become empty, so readers need no null checks.
        // ArtificialAnalysis stays null when the source has none.
        return (models ?? [])
            .Select(model => new AiModelDto
            {
                AiModel = model.AiModel ?? string.Empty,
                Description = model.Description ?? string.Empty,
                Efforts = model.Efforts?.ToList() ?? [],
                MaxTemplateSize = model.MaxTemplateSize,
                SupportsShots = model.SupportsShots,
                ArtificialAnalysis = CopyArtificialAnalysis(
                    model.ArtificialAnalysis)
            })
            .ToList();
    }

    private static AiModelQualityRangeDto? CopyArtificialAnalysis(
        AiModelQualityRangeDto? source)
    {
        return source is null ? null : new AiModelQualityRangeDto
        {
            ArtificialAnalysisIntelligenceIndexMin =
                source.ArtificialAnalysisIntelligenceIndexMin,
            ArtificialAnalysisIntelligenceIndexMax =
                source.ArtificialAnalysisIntelligenceIndexMax,
            ArtificialAnalysisCodingIndexMin =
                source.ArtificialAnalysisCodingIndexMin,
            ArtificialAnalysisCodingIndexMax =
                source.ArtificialAnalysisCodingIndexMax
        };
    }
}
