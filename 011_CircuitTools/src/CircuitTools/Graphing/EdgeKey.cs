using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace CircuitTools.Graphing
{
    /// <summary>
    /// Describes one circuit line as an edge in the drawing graph, with the identity of both end
    /// nodes.
    /// </summary>
    public class EdgeKey
    {
        /// <summary>
        /// ObjectId is the local database identifier.
        /// DrawingId + EntityHandle are additional identifiers for cross-database/linking scenarios.
        /// </summary>
        public EdgeKey()
        {
            // Lists start empty so callers can add to them without null checks.
            AllowedCircuitTypes = new List<Guid>();
            AllowedCircuitIds = new List<Guid>();
            AssignedCircuitIds = new List<Guid>();
        }

        /// <summary>
        /// Valid only while the drawing is open; use DrawingId and EntityHandle to find the entity
        /// again later.
        /// </summary>
        public ObjectId ObjectId { get; set; }

        /// <summary>Identifies which drawing this edge belongs to</summary>
        public Guid DrawingId { get; set; }

        /// <summary>Persistent entity handle (stable across ObjectId changes on save/close)</summary>
        public string EntityHandle { get; set; }

        /// <summary>Source Node's drawing id</summary>
        public Guid DrawingId1 { get; set; }

        /// <summary>Source Node's entity handle as string</summary>
        public string EntityHandle1 { get; set; }

        /// <summary>Target Node's drawing id</summary>
        public Guid DrawingId2 { get; set; }

        /// <summary>Target Node's entity handle as string</summary>
        public string EntityHandle2 { get; set; }

        /// <summary>
        /// Null leaves the entity's own colour unchanged.
        /// </summary>
        public int? ColorIndex { get; set; }
        public string Layer { get; set; }
        /// <summary>
        /// A virtual edge may have no drawn entity behind it.
        /// </summary>
        public bool IsVirtual { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Links the edge to its segment record.
        /// </summary>
        public Guid SegmentId { get; set; }
        public string Label { get; set; }
        public bool ShowLabel { get; set; }

        public List<Guid> AllowedCircuitTypes { get; set; }
        /// <summary>
        /// Nullable, so an edge may carry no circuit type.
        /// </summary>
        public Guid? TypeId { get; set; }
        public List<Guid> AllowedCircuitIds { get; set; }
        public List<Guid> AssignedCircuitIds { get; set; }

        /// <summary>
        /// Source and target devices matching the nodes in DrawingId1/EntityHandle1 and
        /// DrawingId2/EntityHandle2.
        /// </summary>
        public Guid SourceCircuitDeviceId { get; set; }
        public Guid TargetCircuitDeviceId { get; set; }

        public string LineTypeLabel { get; set; }
        /// <summary>
        /// Drawing units of the line entity.
        /// </summary>
        public double Length { get; set; }
        public bool SetNodesToSameLayer { get; set; }
        /// <summary>
        /// When set, an existing segment is used instead of creating one.
        /// </summary>
        public bool ReuseExistingSegment { get; set; }

        /// <summary>
        /// True when the entity already carries circuit identity and should keep its appearance.
        /// </summary>
        public bool KeepEntityStyle { get; set; }
        /// <summary>
        /// New edges have no stored segment yet.
        /// </summary>
        public bool IsNew { get; set; }
        public bool IsTypical { get; set; }
    }
}
