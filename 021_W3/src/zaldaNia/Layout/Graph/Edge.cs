using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using W3;
using zaldaNia.Layout.Labeling;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Edges of a <see cref="LayoutGraph"/>.
    /// </summary>
    public sealed class Edge : LayoutGraphItem
    {
        /// <summary>
        /// Links for the graph's own edge list; Next and Previous expose them and ClearLinks resets
        /// them.
        /// </summary>
        internal Edge next;
        internal Edge previous;

        /// <summary>
        /// A second, separate pair of links; ClearLinks resets them together with next and
        /// previous.
        /// </summary>
        internal Edge nextLinked;
        internal Edge previousLinked;

        // source and target node
        internal Node source;
        internal Node target;

        // Auxiliary edge properties.
        internal readonly EdgeAuxData auxData;

        internal Edge([NotNull] LayoutGraph graph, int infoSize, [NotNull] Node source, [NotNull] Node target)
            : base(graph, infoSize)
        {
            // The new edge takes the current edge count as its index, so this assumes it has not
            // been added to graph.Edges yet.
            rawIndex = graph.Edges.Count;
            this.source = source;
            this.target = target;
            // When zXLQ() is true every such edge shares the one Empty instance, so port offsets
            // and bend or label lists written through this edge land in shared state.
            auxData = graph.IsStructureOnlyGraph ? EdgeAuxData.Empty : new EdgeAuxData();
        }

        /// <summary>
        ///   Returns the source node of the edge.
        /// </summary>
        [NotNull]
        public Node Source => source;
        /// <summary>
        ///  Returns the target node of the edge.
        /// </summary>
        [NotNull]
        public Node Target => target;

        /// <summary>
        ///  Returns the node opposite the given node along this edge.
        /// </summary>
        /// <param name="node">the given node, must be the source or target of this edge.</param>
        /// <returns>the other node.</returns>
        [NotNull]
        public Node Opposite([NotNull] Node node) => (node != source) ? source : target;

        /// <summary>
        /// Gets whether this is a self-loop.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if this instance is self-loop; otherwise, <see langword="false" />.
        /// </value>
        public bool SelfLoop => target == source;

        /// <summary>
        /// Gets or sets the port offset at the source node for the normalized edge, i.e. the offset relative to the node
        /// center.
        /// </summary>
        /// <value>The port offset.</value>
        public PointD SourcePortOffset {
            get => auxData.sourcePortOffset;
            set => auxData.sourcePortOffset = value;
        }

        /// <summary>
        /// Gets or sets the port offset at the target node for the normalized edge, i.e. the offset relative to the node
        /// center.
        /// </summary>
        /// <value>The port offset.</value>
        public PointD TargetPortOffset {
            get => auxData.targetPortOffset;
            set => auxData.targetPortOffset = value;
        }

        /// <summary>
        /// Port locations are derived from the node center at call time and only the offset is
        /// stored; with center (10, 20) and offset (5, -3) the location is (15, 17), and moving the
        /// node moves the port.
        /// </summary>
        public PointD SourcePortLocation {
            get {
                NodeLayout nodeLayout = source.Layout;
                PointD offset = auxData.sourcePortOffset;
                return new PointD(nodeLayout.CenterX + offset.X, nodeLayout.CenterY + offset.Y);
            }
            // Stores the location as an offset from the current center, so setting (15, 17) on a
            // node centered at (10, 20) stores (5, -3).
            set {
                NodeLayout nodeLayout = source.Layout;
                auxData.sourcePortOffset = new PointD(value.X - nodeLayout.CenterX, value.Y - nodeLayout.CenterY);
            }
        }
        public PointD TargetPortLocation {
            get {
                NodeLayout nodeLayout = target.Layout;
                PointD offset = auxData.targetPortOffset;
                return new PointD(nodeLayout.CenterX + offset.X, nodeLayout.CenterY + offset.Y);
            }
            set {
                NodeLayout nodeLayout = target.Layout;
                auxData.targetPortOffset = new PointD(value.X - nodeLayout.CenterX, value.Y - nodeLayout.CenterY);
            }
        }

        [CanBeNull]
        internal Edge Next => next;

        [CanBeNull]
        internal Edge Previous => previous;

        [CanBeNull]
        internal Edge NextLinked => nextLinked;

        [CanBeNull]
        internal Edge PreviousLinked => previousLinked;


        /// <summary>
        /// Gets labels that belong to this <see cref="Edge"/>.
        /// </summary>
        [NotNull]
        public ILinkedItemEnumerable<EdgeLabel> Labels => auxData.labels;

        [NotNull]
        internal EdgeLabel AddLabel(double w, double h)
        {
            // Negative width or height is clamped to zero, so AddLabel(-4, 8) yields a 0 x 8
            // label.
            EdgeLabel label = new EdgeLabel(this, EdgeLabelPosition.CreateDefault(), new SizeD(Math.Max(0, w), Math.Max(0, h)));
            auxData.labels.Append(label);
            return label;
        }

        [NotNull]
        internal EdgeLabel AddLabel([NotNull] IOrientedRectangle rectangle)
        {
            // The rectangle is passed through IXwg before both the position and the size are read
            // from it, so both come from the same rectangle.
            IOrientedRectangle orientedRectangle = OrientedRectangleExtensions.IXwg(rectangle);
            var label = new EdgeLabel(this, W3.EdgeLabelPosition.FromRectangle(this, orientedRectangle), OrientedRectangleExtensions.GetSize(orientedRectangle));
            auxData.labels.Append(label);
            return label;
        }

        internal void InsertLabel([NotNull] EdgeLabel label)
        {
            // A reference label owned by another edge, or no reference at all, makes the label go
            // to the end of this edge's list instead of before the reference.
            EdgeLabel reference = (EdgeLabel)label.NextItem;
            if (reference == null || reference.Owner != this)
            {
                auxData.labels.Append(label);
            }
            else
            {
                auxData.labels.Insert(label, reference, RelativePosition.Before);
            }
            // The owner is set after the list change in both branches, so the label always ends up
            // owned by this edge.
            label.Owner = this;
        }

        internal void RemoveLabel(EdgeLabel label)
        {
            // Labels owned by another edge are ignored here without an error, unlike RemoveBend,
            // which throws.
            if (label.Owner == this)
            {
                auxData.labels.Remove(label);
                label.Owner = null;
            }
        }

        internal void ClearLabels()
        {
            auxData.labels.Clear();
        }

        internal void ClearLinks()
        {
            previousLinked = null;
            next = previous = nextLinked = null;
        }

        [NotNull]
        public override string ToString() => $"{Source} -> {Target}";

        /// <summary>
        /// Gets a data instance from an edge map registered in this edge's <see cref="LayoutGraph"/>.
        /// </summary>
        /// <typeparam name="TData">the type of the data</typeparam>
        /// <param name="dataKey"> the <see cref="DataKey{T}"/> that is used to find the <see cref="IMapper{TKey,TValue}"/> instance in the current <see cref="LayoutGraph.Context"/></param>
        /// <returns>the edge data or the fallback value</returns>
        /// <exception cref="ArgumentException">if this edge is not part of a <see cref="LayoutGraph"/></exception>
        [CanBeNull]
        public TData GetData<TData>([NotNull] EdgeDataKey<TData> dataKey)
        {
            // Edges outside a graph have no context to read data from.
            if (ownerGraph == null)
            {
                throw new ArgumentException("Cannot get data of an Edge when it is not in a LayoutGraph.");
            }
            IMapper<Edge, TData> mapper = ownerGraph.Context.GetItemData<TData>(dataKey);
            // With no mapper registered for the key, the key's fallback value is returned.
            if (mapper == null)
            {
                return dataKey.FallbackValue;
            }
            return mapper[this];
        }

        /// <summary>
        /// The index of this edge within its containing <see cref="LayoutGraph"/>.
        /// </summary>
        /// <value>The index.</value>
        public int Index {
            get {
                // While rXLn is set the stored index may be stale, so pXLG runs first; RawIndex
                // skips that step.
                if (ownerGraph.edgesChanged)
                {
                    ownerGraph.Perform_Reset_Edge_Changes();
                }
                return rawIndex;
            }
        }

        internal int RawIndex => rawIndex;

        /// <summary>
        /// Gets the <see cref="LayoutGraph"/> that contains this <see cref="Edge"/>.
        /// </summary>
        [CanBeNull]
        public LayoutGraph Graph => ownerGraph;

        /// <summary>
        /// Gets an enumerable of the <see cref="Bend" /> objects of this <see cref="Edge" />.
        /// </summary>
        [NotNull]
        public ILinkedItemEnumerable<Bend> Bends => auxData.bends;

        /// <summary>
        /// Gets all edge path points, including port offsets and bends, in sequential order.
        /// </summary>
        [NotNull]
        public ILinkedItemEnumerable<EdgePathPoint> PathPoints => new EdgePathPoints(this);

        [NotNull]
        internal ILinkedItemEnumerable<EdgePathSegment> Segments => new EdgePathSegments(this);

        /// <summary>
        /// A path with n bends has n + 1 segments, so an edge with no bends has one straight
        /// segment.
        /// </summary>
        internal int SegmentCount => Bends.Count + 1;

        [NotNull]
        internal Bend AddBend(double x, double y, [CanBeNull] Bend refBend = null, RelativePosition pos = RelativePosition.After)
        {
            Bend bend = new Bend(x, y, this);
            if (refBend == null)
            {
                auxData.bends.Append(bend);
            }
            else
            {
                auxData.bends.Insert(bend, refBend, pos);
            }
            return bend;
        }

        [NotNull]
        internal Bend InsertBend(double x, double y, [NotNull] EdgePathPoint refPoint, RelativePosition pos = RelativePosition.After)
        {
            // The source port is not a bend, so a bend "after" it becomes the first bend, placed
            // before the current first bend or added alone if there are none.
            if (refPoint.IsFirst)
            {
                if (pos == RelativePosition.Before)
                {
                    throw new ArgumentOutOfRangeException("refPoint", @"Cannot insert bend before the source port.");
                }
                if (auxData.bends.Count == 0)
                {
                    return AddBend(x, y);
                }
                return AddBend(x, y, auxData.bends.First, RelativePosition.Before);
            }
            // A bend before the target port is appended, so it becomes the last bend.
            if (refPoint.IsLast)
            {
                if (pos == RelativePosition.After)
                {
                    throw new ArgumentOutOfRangeException("refPoint", @"Cannot insert bend after the target port.");
                }
                return AddBend(x, y);
            }
            // Any other path point is a bend and is used directly as the reference.
            return AddBend(x, y, refPoint.bend, pos);
        }

        internal void RemoveBend([NotNull] Bend bend)
        {
            // Unlike RemoveLabel, a bend owned by another edge throws instead of being ignored.
            if (bend.Owner == this)
            {
                auxData.bends.Remove(bend);
                bend.Owner = null;
                return;
            }
            throw new ArgumentException("Edge is not the owner of the given bend.", "bend");
        }

        internal void ClearBends()
        {
            auxData.bends.Clear();
        }

        /// <summary>
        /// Clears bends in both cases; only when resetPorts is true do both ports go back to the
        /// node centers.
        /// </summary>
        public void ResetPath(bool resetPorts = true)
        {
            ClearBends();
            if (resetPorts)
            {
                SourcePortOffset = PointD.Origin;
                TargetPortOffset = PointD.Origin;
            }
        }

        internal void UpdatePath()
        {
            PointD[] points = CalculatePathPoints();
            // An empty point array leaves the current path unchanged.
            if (points.Length > 0)
            {
                GraphPathHelpers.SetPathPoints(this, points);
            }
        }

        [NotNull]
        internal PointD[] CalculatePathPoints() => LayoutGeometry.GetVisiblePath(auxData.CreateSnapshot(), Source.Layout, Target.Layout, 0);
    }
}
