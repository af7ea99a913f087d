namespace Melvalin.Avalonia.Controls;

/// <summary>
/// Splits the span between the smallest and largest known value into three equal bands. With no
/// values, or all values equal, everything is Medium.
/// </summary>
internal sealed class AiModelQualityValueScale
{
    private readonly decimal _min;
    private readonly decimal _max;

    private AiModelQualityValueScale(decimal min, decimal max)
    {
        _min = min;
        _max = max;
    }

    public static AiModelQualityValueScale Create(IEnumerable<decimal?> values)
    {
        var known = values.Where(value => value.HasValue).Select(value => value!.Value).ToList();
        return known.Count == 0
            ? new AiModelQualityValueScale(0, 0)
            : new AiModelQualityValueScale(known.Min(), known.Max());
    }

    /// <summary>
    /// For a scale of 30..60: below 40 is Low, 40 to under 50 Medium, 50 and above High.
    /// </summary>
    public AiModelQualityBand Classify(decimal value)
    {
        if (_max <= _min)
            return AiModelQualityBand.Medium;

        var position = (value - _min) / (_max - _min);
        return position < 1m / 3 ? AiModelQualityBand.Low
            : position < 2m / 3 ? AiModelQualityBand.Medium
            : AiModelQualityBand.High;
    }
}
