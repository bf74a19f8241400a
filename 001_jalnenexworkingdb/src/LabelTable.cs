/*
 * Holds a label's id and drawing id, plus an optional entity handle, two nullable status flags and
 * an optional segment.
 */
using System;

namespace jalnenex.workingdb;

public class LabelTable
{
    public Guid LabelId { get; set; }

    public Guid DrawingId { get; set; }

    public string? EntityHandle { get; set; }

    public bool? IsMissing { get; set; }

    public bool? IsErased { get; set; }

    public Guid? SegmentId { get; set; }

    public virtual SegmentTable? SegmentTable { get; set; }
}
