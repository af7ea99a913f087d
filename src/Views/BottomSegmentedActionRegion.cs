namespace Melvalin.Avalonia.Views;

/// <summary>
/// Describes one clickable segment inside the bottom action bar.
/// </summary>
internal sealed class BottomSegmentedActionRegion
{
    /// <summary>
    /// Initializes a region from normalized horizontal bounds.
    /// </summary>
    /// <param name="id">Stable action identifier.</param>
    /// <param name="text">Visible segment text.</param>
    /// <param name="startShare">Left edge offset in the 0..1 range.</param>
    /// <param name="endShare">Right edge offset in the 0..1 range.</param>
    /// <param name="isDefault">Marks the segment used by keyboard activation.</param>
    public BottomSegmentedActionRegion(string id, string text, double startShare, double endShare, bool isDefault = false)
    {
        // Blank or whitespace ids are rejected because the id is the only value handed to the
        // owner when the segment is activated.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Action id is required.", nameof(id));
        // Zero-width or reversed segments are rejected. A negative end share is rejected too,
        // because it is already below a valid start share.
        if (startShare is < 0 or > 1 || endShare is > 1 || startShare >= endShare)
            throw new ArgumentOutOfRangeException(nameof(startShare), "Action region must be inside the 0..1 range.");

        // Text is stored as given and may be null or empty. Only the id and the bounds are
        // validated.
        Id = id;
        Text = text;
        StartShare = startShare;
        EndShare = endShare;
        IsDefault = isDefault;
    }

    /// <summary>Stable action identifier.</summary>
    public string Id { get; }

    /// <summary>Visible segment text.</summary>
    public string Text { get; }

    /// <summary>Left edge as a share of the bottom surface width.</summary>
    public double StartShare { get; }

    /// <summary>Right edge as a share of the bottom surface width.</summary>
    public double EndShare { get; }

    /// <summary>Whether keyboard activation triggers this action.</summary>
    public bool IsDefault { get; }
}
