using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
    /// <summary>
    /// Represents a chunk of available ports on a node.
    /// </summary>
    internal class PortChunk
    {
        private readonly List<Edge> edges;

        private readonly int portCount;

        private readonly double thickness;

        private readonly double? fixedWidth;

        private PortChunk([NotNull] List<Edge> edges, int portCount, double thickness, double? fixedWidth = null)
        {
            this.edges = edges;
            this.portCount = portCount;
            this.thickness = thickness;
            this.fixedWidth = fixedWidth;
        }

        /// <summary>
        /// The edges that should be connected to the ports in this chunk.
        /// </summary>
        [NotNull]
        public List<Edge> Edges
        {
            get { return edges; }
        }

        /// <summary>
        /// The total number of ports that can be taken from this chunk.
        /// </summary>
        public int GetPortCount()
        {
            return portCount;
        }

        /// <summary>
        /// The total number of gaps between the ports in this chunk.
        /// </summary>
        public int GetGapCount()
        {
            // A chunk with n ports has n - 1 gaps; a chunk with zero ports yields -1, which
            // callers summing gaps have to allow for.
            return GetPortCount() - 1;
        }

        /// <summary>
        /// The total width of all ports in this chunk, without the gaps in between.
        /// </summary>
        public double GetThickness()
        {
            return thickness;
        }

        /// <summary>
        /// The exact width of this chunk if it can only be realized with one possible value, or <c>null</c>.
        /// </summary>
        public double? GetFixedWidth()
        {
            return fixedWidth;
        }

        /// <summary>
        /// Whether the width of this chunk is fixed at a certain value. The alternative is that it is a stretchable chunk.
        /// </summary>
        public bool IsFixed()
        {
            return GetFixedWidth() != null;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return string.Format("PortChunk ({0}size={1}, thickness={2}, edges={3})", IsFixed() ? $"fixed ({GetFixedWidth()}), " : "",
                GetPortCount(), GetThickness(), Edges.Count);
        }

        /// <summary>
        /// Creates a port chunk that is only applicable to the given edge.
        /// </summary>
        [NotNull]
        public static PortChunk CreateForEdge([NotNull] Edge edge, [NotNull] HierarchicalLayoutContext layoutContext, double portGap)
        {
            double thickness = layoutContext.GetEdgeContext(edge).Thickness;
            return CreateForEdge(edge, thickness, portGap);
        }

        /// <summary>
        /// Creates a port chunk that is only applicable to the given edge.
        /// </summary>
        [NotNull]
        public static PortChunk CreateForEdge([NotNull] Edge edge, double thickness, double portGap)
        {
            // One edge becomes a single fixed port whose width is the port gap, not the edge
            // thickness.
            return CreateFixed(new List<Edge> { edge }, thickness, portGap);
        }

        /// <summary>
        /// Creates a chunk with a single port of the given fixed width that is only applicable to exactly the given edges.
        /// </summary>
        [NotNull]
        public static PortChunk CreateFixed([NotNull] List<Edge> edges, double thickness, double width)
        {
            // The port count is always 1 here, whatever the number of edges, so all given edges
            // share one port of the given width.
            return new PortChunk(edges, 1, thickness, width);
        }

        /// <summary>
        /// Creates a chunk that contains exactly <c>edges.Count</c> ports.
        /// </summary>
        [NotNull]
        public static PortChunk CreateForEdges([NotNull] List<Edge> edges, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            int edgeCount = edges.Count;
            // Example: edges of thickness 1, 2 and 3 give a chunk of 3 ports with total thickness
            // 6; gaps are not included.
            double totalThickness = edges.Sum(edge => layoutContext.GetEdgeContext(edge).Thickness);
            return new PortChunk(edges, edgeCount, totalThickness);
        }

        /// <summary>
        /// Creates a chunk that contains exactly the given number of ports.
        /// </summary>
        [NotNull]
        public static PortChunk Create([NotNull] List<Edge> edges, int portCount, double thickness)
        {
            return new PortChunk(edges, portCount, thickness);
        }

        /// <summary>
        /// Creates a chunk without edges that contains exactly the given number of ports.
        /// </summary>
        [NotNull]
        public static PortChunk CreateWithoutEdges(int portCount, double thickness)
        {
            return new PortChunk(new List<Edge>(), portCount, thickness);
        }
    }

    /// <summary>
    /// Holds a distribution of ports for a certain node side.
    /// </summary>
    internal sealed class PortDistribution
    {
        private readonly Node node;

        private readonly O7DV side;

        private readonly bool flag;

        private readonly List<PortChunk> chunks = new List<PortChunk>();

        private double totalThickness;

        private int portCount;

        public PortDistribution([NotNull] Node node, [NotNull] O7DV side, bool flag)
        {
            this.node = node;
            this.side = side;
            this.flag = flag;
        }

        [NotNull]
        public Node OwnerNode
        {
            get { return node; }
        }

        [NotNull]
        public O7DV Side
        {
            get { return side; }
        }

        public bool GetFlag()
        {
            return flag;
        }

        [NotNull]
        public List<PortChunk> Chunks
        {
            get { return chunks; }
        }

        public double GetTotalThickness()
        {
            return totalThickness;
        }

        private void SetTotalThickness(double value)
        {
            totalThickness = value;
        }

        public int GetPortCount()
        {
            return portCount;
        }

        private void SetPortCount(int value)
        {
            portCount = value;
        }

        /// <summary>
        /// The totals are only kept up to date when chunks are added here; adding to Chunks
        /// directly leaves them stale.
        /// </summary>
        public void AddChunk([NotNull] PortChunk chunk)
        {
            Chunks.Add(chunk);
            // Totals only grow; no removal path adjusts them back.
            SetTotalThickness(GetTotalThickness() + chunk.GetThickness());
            SetPortCount(GetPortCount() + chunk.GetPortCount());
        }
    }

    /// <summary>
    /// Holds the port distribution for one node side.
    /// </summary>
    internal abstract class SidePortDistribution
    {
        protected readonly Node node;

        protected readonly O7DV nodeSide;

        protected readonly HierarchicalLayoutContext layoutContext;

        protected readonly SelectedPortCandidateSupport spcSupport;

        protected IList<Edge> edges;

        protected NumberLineInterval interval;

        private PortDistribution distribution;

        private bool edgesChanged = true;

        private bool intervalChanged = true;

        protected SidePortDistribution([NotNull] Node node, [NotNull] O7DV nodeSide, [NotNull] HierarchicalLayoutContext layoutContext,
            [NotNull] SelectedPortCandidateSupport spcSupport)
        {
            this.node = node;
            this.nodeSide = nodeSide;
            this.layoutContext = layoutContext;
            this.spcSupport = spcSupport;
            // The starting interval spans from zero to the value taken from the side, so a side
            // can be built without an explicit SetInterval call.
            interval = new NumberLineInterval(0, nodeSide.NodeSize(), false, false);
        }

        public void SetEdges([NotNull] IList<Edge> edges)
        {
            // OR-ing keeps a pending change until the next read, so setting a new list and then
            // the old one again still forces a rebuild; passing the same list instance does not.
            edgesChanged |= !ReferenceEquals(edges, this.edges);
            this.edges = edges;
        }

        public void SetInterval([NotNull] NumberLineInterval interval)
        {
            intervalChanged |= !ReferenceEquals(interval, this.interval);
            this.interval = interval;
        }

        [NotNull]
        public PortDistribution Distribution
        {
            get
            {
                // A changed edge list always means a full rebuild, which also covers any interval
                // change; only an interval change alone takes the cheaper update path.
                if (edgesChanged)
                {
                    // On the first read this runs with whatever list was set, so SetEdges must be
                    // called before Distribution is read.
                    distribution = CreatePortDistribution(edges, interval);
                    edgesChanged = false;
                    intervalChanged = false;
                }
                else if (intervalChanged)
                {
                    distribution = UpdatePortDistribution(edges, interval, distribution);
                    intervalChanged = false;
                }

                return distribution;
            }
        }

        /// <summary>
        /// Determines the port allocation when executed from the scratch.
        /// </summary>
        [NotNull]
        protected abstract PortDistribution CreatePortDistribution([NotNull] IList<Edge> edges, [NotNull] NumberLineInterval interval);

        /// <summary>
        /// Modifies the <see cref="oldPortDistribution"/> in an efficient way to reflect the changes in <see cref="edges"/> and <see cref="interval"/>.
        /// </summary>
        [NotNull]
        protected abstract PortDistribution UpdatePortDistribution([NotNull] IList<Edge> edges, [NotNull] NumberLineInterval interval, [NotNull] PortDistribution oldPortDistribution);

        /// <summary>
        /// Sets a new port distribution directly.
        /// </summary>
        protected void SetPortDistribution([NotNull] PortDistribution portDistribution)
        {
            // Both flags are cleared, so a distribution set here is returned as is until SetEdges
            // or SetInterval passes a different instance.
            distribution = portDistribution;
            edgesChanged = false;
            intervalChanged = false;
        }
    }
}
