using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Router;

namespace W3
{
    /// <summary>
    /// This class provides methods that can be used to add constraints.
    /// </summary>
    internal sealed class LayoutConstraintTranslatorContext
    {
        /// <summary>
        /// Key for a set of nodes bound in the graph context.
        /// </summary>
        internal static readonly zaldaNia.Layout.Graph.ValueDataKey<System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>> LgLl = bXdP.yXgA;

        /// <summary>
        /// Returns null after QgNC.
        /// </summary>
        internal OptionalData sgNB()
        {
            return _constraints;
        }

        private OptionalData _constraints;
        /// <summary>
        /// Stays true until one of the add methods succeeds; it decides whether the layout reads
        /// the constraint data at all.
        /// </summary>
        private bool _isEmpty = true;
        internal System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> agL1;
        internal LayoutConstraintTranslatorContext()
        {
            _constraints = new OptionalData();
        }

        /// <summary>
        /// Releases both the constraint data and the node set; after this sgNB returns null.
        /// </summary>
        public void QgNC()
        {
            agL1 = null;
            _constraints = null;
        }

        /// <summary>
        /// Adds a constraint where the vertical or horizontal distance between
        /// <paramref name="node1"/> and <paramref name="node2"/>
        /// is guaranteed to be at least as large as <paramref name="distance"/>.
        /// </summary>
        /// <param name="node1">the first node that is limited by the constraint</param>
        /// <param name="node2">the second node that is limited by the constraint</param>
        /// <param name="distance">the minimal distance between <paramref name="node1"/> and <paramref name="node2"/></param>
        /// <param name="orientation">one of <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/></param>
        public void NgN4([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node1, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node2,  double distance, ConstraintOrientation orientation)
        {
            _isEmpty = false;
            _constraints.VX1c( node1, node2, distance, orientation);
        }

        /// <summary>
        /// Adds a constraint that keeps a minimum distance between two nodes.
        /// </summary>
        /// <remarks>The minimum distance can not be negative</remarks>
        /// <param name="node1">the first node</param>
        /// <param name="node2">the second node</param>
        /// <param name="distance">the minimum distance between the nodes</param>
        public void YgNz([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node1, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node2, double distance)
        {
            // The check comes before _isEmpty changes, so a rejected call leaves the object
            // unchanged.
            if (distance < 0) throw new System.ArgumentException("The minimumDistance can not be negative");
            _isEmpty = false;
            _constraints.AddSeparation(node1, node2, distance);
        }

        /// <summary>
        /// Adds a constraint that limits movement of the supplied nodes to a specified range.
        /// </summary>
        /// <param name="nodes">the nodes to which the constraint applies</param>
        /// <param name="min">the minimum value for the x- or y-position of the given nodes</param>
        /// <param name="max">the maximum value for the x- or y-position of the given nodes</param>
        public void HgLd([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, double min, double max)
        {
            _isEmpty = false;
            _constraints.lX1t(nodes, min, max);
        }

        /// <summary>
        /// Adds a constraint that limits movement of the supplied nodes to a specified range.
        /// </summary>
        /// <param name="nodes">the nodes to which the constraint applies</param>
        /// <param name="minx">the minimum value for the x-position of the given nodes</param>
        /// <param name="miny">the minimum value for the y-position of the given nodes</param>
        /// <param name="maxx">the maximum value for the x-position of the given nodes</param>
        /// <param name="maxy">the maximum value for the y-position of the given nodes</param>
        public void ngLW([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, double minx, double miny, double maxx, double maxy)
        {
            _isEmpty = false;
            _constraints.DX1q(nodes, minx, miny, maxx, maxy);
        }


        /// <summary>
        ///  Adds a <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/> constraint for every pair of nodes in the given collection, which forces all these
        ///  nodes to be placed horizontally or vertically next to each other.
        /// </summary>
        /// <param name="nodes">the nodes to constrain in horizontal or vertical order</param>
        /// <param name="orientation">one of <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/></param>
        public void GgL2([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
        {
            _isEmpty = false;
            _constraints.rX1k(nodes, orientation);
        }

        /// <summary>
        /// Adds a <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/> constraint between two node collections which forces all nodes in collection 1
        /// to be placed before all nodes in the second.
        /// </summary>
        /// <param name="nodes1">The nodes that should be placed before all nodes from <paramref name="nodes2"/></param>
        /// <param name="nodes2">The nodes that should be placed after all nodes from <paramref name="nodes1"/></param>
        /// <param name="orientation">one of <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/></param>
        /// <param name="minDistance">minimum distance between the two collections</param>
        public void cgLg([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes1, [zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes2, ConstraintOrientation orientation, double minDistance)
        {
            _isEmpty = false;
            _constraints.BX1h(nodes1, nodes2, orientation, minDistance);
        }

        /// <summary>
        /// Adds a <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/> constraint for every pair of nodes in the given collection, which forces all these
        /// nodes to be placed horizontally or vertically next to each other.
        /// </summary>
        /// <param name="nodes">the nodes to constrain in horizontal or vertical order</param>
        /// <param name="orientation">one of <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/></param>
        public void fgL7([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
        {
            _isEmpty = false;
            _constraints.eX1V(nodes, orientation);
        }

        /// <summary>
        /// Adds a <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/> constraint for every pair of nodes in the given collection, which forces all these
        /// nodes to be placed with a minimum distance.
        /// </summary>
        /// <param name="nodes">the nodes to constrain in horizontal or vertical order</param>
        /// <param name="orientation">one of <see cref="ConstraintOrientation.Vertical"/> or <see cref="ConstraintOrientation.Horizontal"/></param>
        /// <param name="minDistance">minimum distances between the nodes</param>
        public void AgLX([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation, double minDistance)
        {
            _isEmpty = false;
            _constraints.BX1p(nodes, orientation, minDistance);
        }

        /// <summary>
        /// This constraint rearranges a set of given nodes that originally occur in
        /// arbitrary order vertically or horizontally along a horizontal or a vertical
        /// line of any layout, into a regular sequence based on the supplied ordering.
        /// </summary>
        /// <param name="orderedNodes">the nodes that should be ordered</param>
        /// <param name="orientation">the orientation of the order, either <see cref="ConstraintOrientation.Horizontal"/> for horizontal layout, or <see cref="ConstraintOrientation.Vertical"/> for vertical layout</param>
        public void rgL5([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> orderedNodes, ConstraintOrientation orientation)
        {
            _isEmpty = false;
            _constraints.YX1F(orderedNodes, orientation);
        }

        /// <summary>
        /// Aligns the given nodes horizontally or vertically, depending on the <see cref="ConstraintOrientation"/>.  
        /// </summary>
        /// <param name="nodes">the nodes to align</param>
		/// <param name="orientation">the orientation for the alignment of node centers </param>
		public void SgLy([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
        {
            _isEmpty = false;

            // The nodes are materialized once because two constraints are built from the same
            // sequence.
            var nodess = nodes.ToArray();
            _constraints.KX1f(nodess, orientation);
            _constraints.eX1V(nodess, orientation);
        }

        /// <summary>
        /// Similar to <see cref="SgLy"/> but uses a minimum distances for nodes that touch each other in order to avoid overlaps
        /// </summary>
        /// <param name="nodes">the nodes to align</param>
        /// <param name="orientation">the orientation for the alignment of node centers</param>
        /// <param name="minDistance">the minimum distances between the nodes.</param>
        public void lgLN([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation, double minDistance)
        {
            _isEmpty = false;

            // The nodes are materialized once because two constraints are built from the same
            // sequence.
            var nodess = nodes.ToArray();
            _constraints.vX10(nodess, orientation,minDistance);
            _constraints.eX1V(nodess, orientation);
        }


        /// <summary>
        /// Sets the given aspect ratio to all given nodes and constrains these nodes to keep these aspect ratios during the layout.
        /// </summary>
        /// <param name="nodes">the collection of nodes to apply the given aspect ratio to</param>
        /// <param name="changeWidth">if <c>true</c> the width of the nodes may be changed.</param>
        /// <param name="aspectRatio">a non-negative double value representing width / height.</param>
        public void vgLL([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, bool changeWidth, double aspectRatio = 0.0)
        {
            // The ratio is validated before anything is recorded, so a rejected call adds no
            // nodes.
            if (aspectRatio < 0) throw new System.ArgumentException("Aspect ratio must be non-negative");
            var nodess = nodes.ToArray();
            _isEmpty = false;
            // Every node that gets an aspect ratio is also added to agL1.
            addAspectRatioNodes(nodess);
            var options = new Containment.UnconstrainedContainment(ContainmentMode.Kg8F, aspectRatio);
            options.SetFixOutputRatio( changeWidth);
            _constraints.AddOrder(nodess, options);
        }

        /// <summary>
        /// Changes the size and/or shape of nodes by setting their aspect ratio.
        /// </summary>
        /// <param name="nodes">the nodes for which the aspect ratio should be set</param>
        /// <param name="aspectRatio">the aspect ratio, must be non-negative</param>
        public void ogLm([zaldaNia.Annotations.NotNull] System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes, double aspectRatio = 0.0)
        {
            if (aspectRatio < 0) throw new System.ArgumentException("Aspect ratio must be non-negative");
            _isEmpty = false;

            var nodess = nodes.ToArray();
            addAspectRatioNodes(nodess);
            Containment options = new Containment.CircularContainment(ContainmentMode.Wg8f, aspectRatio);
            _constraints.AddOrder(nodess, options);
        }

        /// <summary>
        /// Creates the set on first use and otherwise adds to it; duplicate nodes are kept once.
        /// </summary>
        private void addAspectRatioNodes(System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node> nodes)
        {
            if (agL1 == null)
            {
                agL1 = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>(nodes);
            }
            else
            {
                CollectionUtil.AddAll<zaldaNia.Layout.Graph.Node>(agL1, nodes);
            }
        }

        internal bool JgLE()
        {
            return _isEmpty;
        }
    }
}
