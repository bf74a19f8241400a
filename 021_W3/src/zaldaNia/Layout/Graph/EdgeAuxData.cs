/*
 * Stores an edge's port offsets, bends and labels, and takes fixed copies of the path data. Edge
 * creates its own instance unless its graph is structure-only, in which case it uses the shared
 * Empty instance. Edge.CalculatePathPoints passes a snapshot from CreateSnapshot to
 * LayoutGeometry.GetVisiblePath, which computes the drawn path.
 */
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;
using zaldaNia.Utils.Collections;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Auxiliary edge data.
    /// </summary>
    sealed class EdgeAuxData
    {
        /// <summary>
        /// Port Offset at source/target node.
        /// </summary>
        internal PointD sourcePortOffset;

        /// <summary>
        /// Like the source offset, this is added to the node's layout center to get the absolute
        /// port location.
        /// </summary>
        internal PointD targetPortOffset;

        /// <summary>
        /// Edge bends.
        /// </summary>
        internal readonly LayoutNodePairList<Bend> bends;

        /// <summary>
        /// Labels attached to the edge.
        /// </summary>
        internal readonly LayoutNodePairList<EdgeLabel> labels;

        /// <summary>
        /// Empty data structure for allocation savings.
        /// </summary>
        public static readonly EdgeAuxData Empty = new EdgeAuxData(LayoutNodePairList<Bend>.Empty, LayoutNodePairList<EdgeLabel>.Empty);

        /// <summary>
        /// Each edge gets its own bend and label lists here, whereas Empty uses the shared
        /// LayoutNodePairList Empty lists.
        /// </summary>
        internal EdgeAuxData()
            : this(new LayoutNodePairList<Bend>(), new LayoutNodePairList<EdgeLabel>()) { }

        EdgeAuxData(LayoutNodePairList<Bend> bends, LayoutNodePairList<EdgeLabel> labels)
        {
            // Both offsets start at the origin, so a new edge's ports sit at its node centers.
            sourcePortOffset = targetPortOffset = PointD.Origin;
            this.bends = bends;
            this.labels = labels;
        }

        internal EdgePathSnapshot CreateSnapshot()
        {
            return new EdgePathSnapshot(this);
        }
    }

    sealed class EdgePathSnapshot
    {
        internal PointD sourcePortOffset;
        internal PointD targetPortOffset;
        internal PointD[] bendLocations;

        public EdgePathSnapshot(EdgeAuxData auxData)
        {
            sourcePortOffset = auxData.sourcePortOffset;
            targetPortOffset = auxData.targetPortOffset;
            // The array is sized to the bend count and filled in list order; an edge with no bends
            // gives an empty array.
            var points = new PointD[auxData.bends.Count];
            int i = 0;
            foreach (Bend bend in auxData.bends)
            {
                points[i++] = bend.Location;
            }
            bendLocations = points;
        }
    }
}
