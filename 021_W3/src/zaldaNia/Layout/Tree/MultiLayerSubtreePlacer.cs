/*
 * Public tree placer that keeps its settings in a MultiLayerPlacerCore and forwards all
 * ISubtreePlacer and from-sketch calls to it. Property setters check their value, store the public
 * setting where a getter returns it, and translate it into the core's own form: the root alignment
 * becomes a leading-end flag and the transform becomes a placer matrix.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Tree {
    public sealed class MultiLayerSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer {
        internal static readonly NodeDataKey<int> ahZ = W3.bXdP.tXX3;

        [NotNull]
        public static readonly NodeDataKey<int> LayerIndexDataKey = W3.bXdP.YXXY;

        /// <summary>
        /// The alignment reaches the core twice: through the core's constructor and as the
        /// leading-end flag set by RootAlignment.
        /// </summary>
        public MultiLayerSubtreePlacer(MultiLayerSubtreePlacerRootAlignment rootAlignment = MultiLayerSubtreePlacerRootAlignment.BusAligned) {
            RhB = new W3.MultiLayerPlacerCore(rootAlignment);
            RootAlignment = rootAlignment;
        }
        public BusAlignment BusAlignment {
            get => RhB.SVx;
            set {
                // Rejects any other value, including undefined values cast to the enum.
                if (value != BusAlignment.Leading && value != BusAlignment.Trailing && value != BusAlignment.Center) {
                    throw new ArgumentException("Unknown bus placement setting.");
                }
                RhB.SVx = value;
            }
        }
        public MultiLayerSubtreePlacerRootAlignment RootAlignment {
            get => rootAlignmentSetting;
            // Stores the value, and the core receives only whether the root sits at the leading
            // end.
            set => RhB.oVi = W3.MultiLayerPlacerCore.IsRootAtLeadingEnd(rootAlignmentSetting = value);
        }

        public SubtreeTransform Transformation {
            get => transformation;
            // The getter returns the stored transform, while the core receives only the derived
            // matrix.
            set => RhB.V03 = W3.FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transformation = value);
        }

        public double Spacing {
            get => RhB.yVG;
            set {
                // Zero is allowed; negative spacing throws.
                if (value < 0) {
                    throw new ArgumentException();
                }
                RhB.yVG = value;
            }
        }
        void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap) {
            RhB.DetermineChildConnectors(localRoot, connectorMap);
        }

        TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection) {
            return RhB.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
        }

        ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot) {
            return RhB.CreateProcessor(treeLayout, graph, currentRoot);
        }
        [NotNull]
        public Comparison<Edge> CreateFromSketchComparison() {
            return RhB.CreateFromSketchComparison();
        }
        private MultiLayerSubtreePlacerRootAlignment rootAlignmentSetting = MultiLayerSubtreePlacerRootAlignment.BusAligned;
        private SubtreeTransform transformation;

        internal readonly W3.MultiLayerPlacerCore RhB;
    }
}
