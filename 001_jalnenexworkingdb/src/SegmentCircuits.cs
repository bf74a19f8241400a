/*
 * Records that a segment, identified by drawing and entity handle, may carry a given circuit id.
 * Every link id is nullable, so a row need not reference a segment.
 */
namespace jalnenex.workingdb
{
    using System;
    
    public class SegmentCircuits
    {
        public SegmentCircuits()
        {
        }
    
        public System.Guid SegmentCircuitId { get; set; }
        public Nullable<System.Guid> DrawingId { get; set; }
        public string EntityHandle { get; set; }
        public Nullable<System.Guid> AllowedCircuitId { get; set; }
        public Nullable<System.Guid> SegmentId { get; set; }
    
        /// <summary>
        /// Navigation to the owning segment, matched through SegmentId; when SegmentId is null
        /// there is nothing for it to resolve to.
        /// </summary>
        public virtual SegmentTable SegmentTable { get; set; }
    }
}
