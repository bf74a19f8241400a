/*
 * Records that a segment, by drawing and entity handle, may carry an allowed type id. It links to
 * both its SegmentTable and a LimitType.
 */
namespace jalnenex.workingdb
{
using System;
    
public class SegmentType
{
    public SegmentType()
    {
    }

    public System.Guid SegmentTypeId { get; set; }
    public Nullable<System.Guid> DrawingId { get; set; }
    public string EntityHandle { get; set; }
    public Nullable<System.Guid> AllowedTypeId { get; set; }
    public Nullable<System.Guid> SegmentId { get; set; }

    public virtual SegmentTable SegmentTable { get; set; }
    public virtual LimitType LimitType { get; set; }
}
}
