using System;
using W3;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
    /// <summary>
    /// Class for a subtree placement.
    /// </summary>
    public sealed class DoubleLayerSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
    {

        private SubtreeRootAlignment rootAlignment; //  root alignment for the double layer layout
        private SubtreeTransform transformation;
        private readonly DoubleLayerPlacementStrategy placerCore;

        /// <summary>
        /// Gets or sets the alignment of the root node on the first layer
        /// </summary>
        public SubtreeRootAlignment RootAlignment
        {
            get { return rootAlignment; }
            set
            {
                // The field is assigned first, then the converted value is passed to the core, so
                // the getter and core stay in step.
                placerCore.Ptb = FramedSubtreePlacerBase.RootAligner.ForAlignment(rootAlignment = value);
            }
        }

        /// <summary>
        /// Gets or sets the ratio for the distance between layers
        /// </summary>
        public double LayerSpacingRatio
        {
            // No range check, so a negative ratio reaches the core and shrinks pair gaps below
            // zero.
            set { placerCore.vtK = value; }
            get { return placerCore.vtK; }
        }

        /// <summary>
        /// Instantiates the strategy.
        /// </summary>
        public DoubleLayerSubtreePlacer()
        {
            // The core must exist before RootAlignment is set, since the setter writes to it.
            placerCore= new DoubleLayerPlacementStrategy(null);
            RootAlignment = SubtreeRootAlignment.Center;
        }

        /// <summary>
        /// Gets or sets the relative position of the root border lines with respect
        /// to their connector point.
        /// </summary>
        ///<value>The relative border line locations.</value>
        public SubtreeTransform Transformation
        {
            get { return transformation; }
            set {
                placerCore.V03 = FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transformation = value);
            }
        }

        /// <summary>
        /// Gets or sets whether port alignment should be enforced.
        /// </summary>
        ///<value>The switch.</value>
        public bool AlignPorts
        {
            get { return placerCore.Kt9; }
            set {
                placerCore.Kt9 = value;
            }
        }
        /// <summary>
        /// Gets or sets the minimum distance between the root and the child nodes, which are connected with the root.
        /// </summary>
        ///<value>The minimum distance.</value>
        public double Spacing
        {
            get { return placerCore.lta; }
            set
            {
                // Negative spacing is rejected; zero is allowed.
                if (value < 0.0)
                {
                    throw new ArgumentException();
                }
                placerCore.lta = value;
            }
        }

        /// <summary>
        /// Every ISubtreePlacer member forwards to the core; this class only holds the
        /// configuration.
        /// </summary>
        void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap)
        {
            placerCore.DetermineChildConnectors(localRoot, connectorMap);
        }

        TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            return placerCore.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
        }
        ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot)
        {
            return placerCore.CreateProcessor(treeLayout, graph, currentRoot);
        }
        /// <inheritdoc/>

        public Comparison<Edge> CreateFromSketchComparison()
        {
            return placerCore.CreateFromSketchComparison();
        }
    }
}
