namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Generator for segment (wire sequence) labels.
/// Produces strings describing start/length/end positions for each wire in a segment.
/// </summary>
public interface ISegmentLabelGenerator
{
    /// <summary>
    /// Generates the labels for wires in a segment.
    /// </summary>
    /// <param name="segmentId">The segment ID</param>
    /// <returns>Labels result containing the computed values for each wire</returns>
    SegmentLabelResult GenerateSegmentLabels(Guid segmentId);

    /// <summary>
    /// Invalidates cached label data for a segment.
    /// </summary>
    void InvalidateSegment(Guid segmentId);

    /// <summary>
    /// Invalidates all cached label data.
    /// </summary>
    void InvalidateAll();
}
#endregion

