using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3 {
    internal sealed class PathSegment {
        // adjust the bend positions further towards center after first layout
        private bool adjustAfterFirstLayout = false;

        // adjust the bend positions further towards center after second layout
        private bool adjustAfterSecondLayout = false;

        // switch between first or last segment being determining for placing intermediate bends
        // false: first segment for placing intermediate bends is used
        // true: last segment for placing intermediate bends is used
        private bool useLastSegment = false;

        // the first and the last edge of the path segment
        private Edge firstEdge, lastEdge;

        // insertion policy when the path is later restored
        private int insertionPolicy;

        // True iff this path is reversed in addition to its edges being changed.
        private bool reversed;

        // nodes at source and target of path segment
        private Node source, target;

        // edges contained in the path segment in order, and the top-level path of generalization edges
        private readonly YList<Edge> edges, subPath;

        /// <summary>
        /// Each value starts at 0.0 until its setter is called.
        /// </summary>
        private double scaleX, scaleY, offsetX, offsetY; // individual scaling and offset values

        private Edge directionEdge;

        /// <summary>
        /// source of a path segment that needs its bends adjusted
        /// </summary>
        /// <param name="sourceNode">
        /// <see cref="Node"/>
        /// </param>
        /// <param name="targetNode">
        /// <see cref="Node"/>
        /// </param>
        /// <param name="firstSubPathEdge">
        /// <see cref="Edge"/>
        /// </param>
        /// <param name="pathEdges">
        /// <see cref="YList{T}"/>
        /// </param>
        internal PathSegment(Node sourceNode, Node targetNode, Edge firstSubPathEdge, YList<Edge> pathEdges) {
            SetSource(sourceNode);
            SetTarget(targetNode);
            // The list is stored as given rather than copied, so later changes by the caller show
            // up in this path.
            edges = pathEdges;
            // The sub-path starts with exactly one edge; more are appended through AddSubPathEdge.
            subPath = new YList<Edge>(firstSubPathEdge);
        }

        /**
    * Returns the first edge of the path from the first node of the path segment.
    */
        public Edge GetFirstEdge() { return firstEdge; }

        /**
    * Sets the first edge of the path from the first node of the path segment.
    */
        public void SetFirstEdge(Edge edge) { firstEdge = edge; }

        /**
    * Returns the last edge of the path from the last node of the path segment.
    */
        public Edge GetLastEdge() { return lastEdge; }

        /**
    * Sets the last edge of the path from the last node of the path segment.
    */
        public void SetLastEdge(Edge edge) { lastEdge = edge; }

        /**
    * Returns the insertion policy used when this path is later restored.
    */
        public int GetInsertionPolicy() { return insertionPolicy; }

        /**
    * Sets the insertion policy when this path is later restored.
    */
        public void SetInsertionPolicy(int policy) { insertionPolicy = policy; }

        /**
    * Returns the information whether this path is reversed in addition to its edges being changed.
    * @return True iff this path is reversed in addition to its edges being changed.
    */
        public bool IsReversed() { return reversed; }

        /**
    * Sets whether this path is reversed in addition to its edges being changed.
    */
        public void SetReversed(bool value) { reversed = value; }

        /**
    * Returns the node at source of path segment.
    */
        public Node GetSource() { return source; }

        /**
    * Sets the node at source of path segment.
    */
        private void SetSource(Node node) { source = node; }
        /// <summary>
        /// Returns the node at target of path segment.
        /// </summary>
        public Node GetTarget() { return target; }
        private void SetTarget(Node node) { target = node; }

        /**
    * Returns the edges contained in this path segment in order.
    */
        public YList<Edge> GetEdges() { return edges; }

        /**
    * Returns the edges of the top-level path which consists of generalization edges.
    */
        public YList<Edge> GetSubPath() { return subPath; }

        /// <summary>
        /// Looks up the descriptor used for one edge during merging.
        /// </summary>
        private static OrthogonalLayoutEdgeDescriptor GetDescriptor(Edge edge, IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors, OrthogonalLayoutEdgeDescriptor defaultDescriptor) {
            // An edge with no entry, or a null entry, falls back to the default descriptor, which
            // may itself be null.
            return descriptors == null || descriptors[edge] == null ? defaultDescriptor : descriptors[edge];
        }

        /// <summary>
        /// Merges the minimum first, last and general segment lengths of all path edges into one
        /// new descriptor for the path.
        /// </summary>
        internal void MergeDescriptors(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors, OrthogonalLayoutEdgeDescriptor defaultDescriptor) {
            // Without a mapper there is nowhere to store the merged result, so nothing is merged.
            if (descriptors == null) return;
            // The sub-path always holds the edge given to the constructor, so First is set
            // whenever that edge was non-null.
            Edge first = GetSubPath().First;
            OrthogonalLayoutEdgeDescriptor firstDescriptor = GetDescriptor(first, descriptors, defaultDescriptor);
            // Seeds the three minimums from the descriptor of the first sub-path edge; a null
            // descriptor (no mapped value and no default) starts each one at 0.0.
            double minFirst = firstDescriptor == null ? 0.0 : firstDescriptor.MinimumFirstSegmentLength, minLast = firstDescriptor == null ? 0.0 : firstDescriptor.MinimumLastSegmentLength, minSegment = firstDescriptor == null ? 0.0 : firstDescriptor.MinimumSegmentLength;
            OrthogonalLayoutEdgeDescriptor merged;
            foreach (Edge edge in GetEdges()) {
                OrthogonalLayoutEdgeDescriptor descriptor = GetDescriptor(edge, descriptors, defaultDescriptor);
                if (descriptor != null) {
                    // An edge whose source differs from the first sub-path edge's source counts as
                    // running against the path, so its first and last minimums are swapped before
                    // merging. Example: first 10 and last 30 on such an edge raise minLast to at
                    // least 10 and minFirst to at least 30.
                    bool opposite = edge.Source != first.Source;
                    // Each merged minimum is the largest value found on any edge, so no edge ends
                    // up with a shorter segment than it asked for.
                    minFirst = Math.Max(minFirst, opposite ? descriptor.MinimumLastSegmentLength : descriptor.MinimumFirstSegmentLength);
                    minLast = Math.Max(minLast, opposite ? descriptor.MinimumFirstSegmentLength : descriptor.MinimumLastSegmentLength);
                    minSegment = Math.Max(minSegment, descriptor.MinimumSegmentLength);
                }
            }
            merged = new OrthogonalLayoutEdgeDescriptor();
            merged.MinimumFirstSegmentLength = minFirst;
            merged.MinimumLastSegmentLength = minLast;
            merged.MinimumSegmentLength = minSegment;
            // The merged descriptor replaces the entry of the first sub-path edge only; entries of
            // the other edges stay as they were.
            descriptors[first] = merged;
        }

        /**
    * Add an edge to the top-level path which consists of generalization edges.
    */
        internal void AddSubPathEdge(Edge edge) { GetSubPath().Add(edge); }

        /**
    * Returns the number of edges in this path segment.
    */
        public int GetEdgeCount() { return GetEdges().Count; }

        public double GetScaleX() { return scaleX; }
        public void SetScaleX(double value) { scaleX = value; }
        public double GetScaleY() { return scaleY; }
        public void SetScaleY(double value) { scaleY = value; }
        public double GetOffsetX() { return offsetX; }
        public void SetOffsetX(double value) { offsetX = value; }
        public double GetOffsetY() { return offsetY; }
        public void SetOffsetY(double value) { offsetY = value; }

        /// <summary>
        /// These flags can only be switched on, never back off.
        /// </summary>
        public void EnableUseLastSegment() { useLastSegment = true; }

        public void EnableAdjustAfterFirstLayout() { adjustAfterFirstLayout = true; }

        public void EnableAdjustAfterSecondLayout() { adjustAfterSecondLayout = true; }

        public bool IsAdjustAfterFirstLayout() { return adjustAfterFirstLayout; }

        public bool IsAdjustAfterSecondLayout() { return adjustAfterSecondLayout; }

        public bool IsUseLastSegment() { return useLastSegment; }

        /// <summary>
        /// Swaps only the end nodes; edges, first and last edge and the reversed flag stay
        /// unchanged.
        /// </summary>
        public void SwapEnds() {
            Node oldTarget = GetTarget();
            SetTarget(GetSource());
            SetSource(oldTarget);
        }

        /**
    * Returns the preferred direction for inserting a node at the source of path.
    */
        public Edge GetDirectionEdge() { return directionEdge; }

        /**
    * Sets the preferred direction for inserting a node at the source of path.
    */
        public void SetDirectionEdge(Edge edge) { directionEdge = edge; }

        // As a bus of parallel edges: the slot range and the master edge at each end, as the
        // orthogonal compaction measured them, and how many edges changed their port order.
        private double sourceMin, sourceMax, targetMin, targetMax;
        private Edge sourceMaster, targetMaster;
        private int changedPortOrderCount;

        internal void X2pN(double value) { sourceMin = value; }
        internal void x2pA(double value) { sourceMax = value; }
        internal void a2Vc(Edge edge) { sourceMaster = edge; }
        internal void f2pY(double value) { targetMin = value; }
        internal void n2pu(double value) { targetMax = value; }
        internal void F2Vk(Edge edge) { targetMaster = edge; }
        internal double d2py() { return sourceMin; }
        internal double B2pm() { return sourceMax; }
        internal double Q2p3() { return targetMin; }
        internal double c2pl() { return targetMax; }
        internal Edge GetSourceMaster() { return sourceMaster; }
        internal Edge GetTargetMaster() { return targetMaster; }
        internal void T2Vp(int count) { changedPortOrderCount = count; }

        /// <summary>The edge the bus was created with, which keeps its straight shape.</summary>
        internal Edge R2pM() { return subPath.First; }

        /// <summary>
        /// Swaps the source-side and target-side data (end nodes, spacing bounds, master edges), for
        /// when the bundle's master edge is reversed.
        /// </summary>
        internal void Reverse()
        {
            (source, target) = (target, source);
            (sourceMin, targetMin) = (targetMin, sourceMin);
            (sourceMax, targetMax) = (targetMax, sourceMax);
            (sourceMaster, targetMaster) = (targetMaster, sourceMaster);
        }
    }

    /// <summary>
    /// Exposes the shared data key that marks path segment flags per path element.
    /// </summary>
    internal static class PathSegmentKeys {
        public static readonly ValueDataKey<IMapper<IPathElement, bool>> PathSegmentFlagKey = new ValueDataKey<IMapper<IPathElement, bool>>("W3.PathSegmentKeys.PathSegmentFlagKey");
    }
}
