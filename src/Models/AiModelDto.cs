namespace Melvalin.Avalonia.Models;

/// <summary>
/// One AI model offered by the backend's model list.
/// </summary>
internal sealed class AiModelDto
{
    public string AiModel { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool SupportsShots { get; set; }
    public List<string>? Efforts { get; set; }
    public int MaxTemplateSize { get; set; }
    public AiModelQualityRangeDto? ArtificialAnalysis { get; set; }
    public string? Hint { get; set; }
    public int PerDay { get; set; }
}

/// <summary>
/// Ranges of the model's independent benchmark indexes, used to group and colour the model menu.
/// </summary>
internal sealed class AiModelQualityRangeDto
{
    public decimal? ArtificialAnalysisIntelligenceIndexMin { get; set; }
    public decimal? ArtificialAnalysisIntelligenceIndexMax { get; set; }
    public decimal? ArtificialAnalysisCodingIndexMin { get; set; }
    public decimal? ArtificialAnalysisCodingIndexMax { get; set; }
}
