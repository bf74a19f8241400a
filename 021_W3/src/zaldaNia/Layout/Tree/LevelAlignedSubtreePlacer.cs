using System;
using zaldaNia.Annotations;
using W3;
using zaldaNia.Layout.Tree;

namespace zaldaNia.Layout.Tree
{
    /// <summary>
    /// Places subtrees on different levels or columns.
    /// </summary>
    /// <seealso cref="EdgeRoutingStyle"/>
    /// <seealso cref="VerticalAlignment"/>
    /// <seealso cref="BusAlignment"/>
    /// <seealso cref="DendrogramStyle"/>
    /// <seealso cref="Spacing"/>
    /// <seealso cref="LayerSpacing"/>
    public sealed class LevelAlignedSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
    {
        /// <summary>
        /// RootAlignment reads this field, while the setter also passes the converted value on to
        /// ehw.
        /// </summary>
        private SubtreeRootAlignment shD;

        private SubtreeTransform Phj;
        private readonly LevelAlignedSubtreePlacerImpl ehw;

        /// <summary>
        /// Gets or sets where the bus of the outgoing edges is placed.
        /// </summary>
        /// <remarks>
        /// Values smaller than 0 and larger than 1 are not allowed.
        /// </remarks>
        public double BusAlignment
        {
            get => ehw.vhh;
            set
            {
                // Checked here; the range is [0,1].
                if (value < 0 || value > 1)
                {
                    throw new ArgumentException();
                }
                ehw.vhh = value;
            }
        }

        /// <summary>
        /// Gets or sets how the root nodes of subtrees should be aligned.
        /// </summary>
        public SubtreeRootAlignment RootAlignment
        {
            get => shD;
            // The value is stored, then converted for ehw; the getter returns the stored enum.
            set => ehw.ahc = FramedSubtreePlacerBase.RootAligner.ForAlignment(shD = value);
        }

        /// <summary>
        /// Gets or sets whether polyline labeling is enabled.
        /// </summary>
        public bool PolylineLabeling
        {
            get => ehw.OhI;
            set => ehw.OhI = value;
        }

        /// <summary>
        /// Gets or sets the alignment of the child nodes inside a layer or column in relation to
        /// their parents.
        /// </summary>
        /// <remarks>
        /// Values smaller than 0 and larger than 1 are not allowed.
        /// </remarks>
        public double VerticalAlignment
        {
            get => ehw.Sht;
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentException("Vertical alignment must be within [0,1]");
                }
                ehw.Sht = value;
            }
        }

        /// <summary>
        /// Gets or sets how the edges are routed.
        /// </summary>
        public LevelAlignedSubtreePlacerRoutingStyle EdgeRoutingStyle
        {
            get => ehw.ph0;
            set
            {
                // Only the enum range Straight to Bus is accepted; any other numeric value throws.
                if (value >= LevelAlignedSubtreePlacerRoutingStyle.Straight && value <= LevelAlignedSubtreePlacerRoutingStyle.Bus)
                {
                    ehw.ph0 = value;
                }
                else
                {
                    throw new ArgumentException("Unknown edge routing style: " + value);
                }
            }
        }

        [NotNull]
        internal object hhG => ehw.RhF;

        /// <summary>
        /// Gets or sets the distance between subsequent levels or columns.
        /// </summary>
        /// <remarks>
        /// Negative values are not allowed.
        /// </remarks>
        public double LayerSpacing
        {
            get => ehw.Vhf;
            set
            {
                // Zero is allowed.
                if (value < 0)
                {
                    throw new ArgumentException("Negative layer spacing value: " + value);
                }
                ehw.Vhf = value;
            }
        }

        /// <summary>
        /// Gets or sets whether dendrogram style is enabled.
        /// </summary>
        public bool DendrogramStyle
        {
            get => ehw.BhV;
            set => ehw.BhV = value;
        }

        /// <summary>
        /// Instantiate a LevelAlignedSubtreePlacer object that aligns the root nodes centrally to the
        /// children of the node.
        /// </summary>
        public LevelAlignedSubtreePlacer([uXv2] object id = null)
        {
            // The constructor sets center-of-children alignment through the property so ehw gets
            // the converted value.
            ehw = new LevelAlignedSubtreePlacerImpl(null, id);
            RootAlignment = SubtreeRootAlignment.CenterOfChildren;
        }

        /// <summary>
        /// Gets or sets the transformation that is applied to the subtree layout.
        /// </summary>
        public SubtreeTransform Transformation
        {
            get => Phj;
            // Stores the public value and passes the converted one to ehw.
            set => ehw.V03 = FramedSubtreePlacerBase.PlacerMatrix.FromTransform(Phj = value);
        }

        /// <summary>
        /// Gets or sets whether an attempt to assign the edge connector equal to defined ports at nodes
        /// will be made.
        /// </summary>
        public bool AlignPorts
        {
            get => ehw.ohp;
            set => ehw.ohp = value;
        }

        /// <summary>
        /// Gets or sets the distance between siblings at the same tree level.
        /// </summary>
        /// <remarks>
        /// Negative values are not allowed.
        /// </remarks>
        public double Spacing
        {
            get => ehw.Vhq;
            set
            {
                // Zero is allowed.
                if (value < 0)
                {
                    throw new ArgumentException();
                }
                ehw.Vhq = value;
            }
        }

        void ISubtreePlacer.DetermineChildConnectors(Graph.Node localRoot, Utils.IMapper<Graph.Node, ParentConnectorDirection> connectorMap)
        {
            ehw.DetermineChildConnectors(localRoot, connectorMap);
        }

        TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> nodeShapeProvider, Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> subtreeShapeProvider, Graph.LayoutGraph graph, Graph.Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            return Mhr(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
        }
        /// <summary>
        /// All placement goes to ehw; this class mostly checks values before passing them on.
        /// </summary>
        internal TreeLayout.SubtreeShape Mhr(Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> nodeShapeProvider, Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> subtreeShapeProvider, Graph.LayoutGraph graph, Graph.Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            return ehw.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
        }

        ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, Graph.LayoutGraph graph, Graph.Node currentRoot)
        {
            return ehw.CreateProcessor(treeLayout, graph, currentRoot);
        }

        /// <inheritdoc />
        public Comparison<Graph.Edge> CreateFromSketchComparison()
        {
            return ehw.CreateFromSketchComparison();
        }

        [NotNull]
        internal FramedSubtreePlacerBase.PlacerMatrix LhS
        {
            get => ehw.V03;
            set => ehw.V03 = value;
        }
    }
}
