/*
 * Places a tree node's children on one or more horizontal busses (layers) stacked below the root,
 * puts each child's subtree to the left or right of a vertical bus line at x = 0, then aligns the
 * root and routes the edges. PlaceChildren drives the work. It gets each child's layer from
 * GetLayerIndices, sorts the out-edges by layer, and groups them into busses with Split. It then
 * lays out each bus with PlaceSubtreeOnBus, which grows per-side contour lines as it goes. Split
 * depends on that sort, because it starts a new bus only when the layer index rises. The spacing,
 * layering and alignment fields are set before layout and read throughout.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;
using zaldaNia.Layout;

namespace zaldaNia.Layout.Tree
{
    /// <summary>
    /// Subtree placer that stacks children on layered busses; children always connect upward to
    /// their bus, and the parent connector is shaped by PlaceConnector.
    /// </summary>
    internal sealed class MultiLayerChildPlacer : RotatableSubtreePlacerBase
    {
        /// <summary>
        /// Leading puts every child right of the bus, Trailing puts every child left, and Center
        /// splits each bus between the two sides.
        /// </summary>
        internal BusAlignment busPlacement;
        /// <summary>
        /// When true, PlaceChildren puts the root's right edge at x = 0 instead of calling
        /// rootAligner.
        /// </summary>
        private bool childAlignmentSet;
        /// <summary>
        /// Vertical gap between the root and the first bus; values below defaultSpacing are raised
        /// to defaultSpacing.
        /// </summary>
        private double rootSpacing;
        /// <summary>
        /// Gap from a bus line to the subtrees hung on it; like rootSpacing, it is never less than
        /// defaultSpacing.
        /// </summary>
        private double nodeToBusSpacing;
        /// <summary>
        /// Horizontal gap between neighbours on one side of a bus; zero or negative means
        /// defaultSpacing is used instead.
        /// </summary>
        private double spacing;
        /// <summary>
        /// Picks the strategy that GetLayerIndices uses to assign children to busses.
        /// </summary>
        private ChildLayering layering;
        /// <summary>
        /// Aligns the root over its children whenever childAlignmentSet is false.
        /// </summary>
        internal RotatableSubtreePlacerBase.RootAligner rootAligner;

        /// <summary>
        /// Creates the root aligner for the given root alignment.
        /// </summary>
        internal static RotatableSubtreePlacerBase.RootAligner CreateRootAligner(MultiLayerSubtreePlacerRootAlignment rootAlignment)
        {
            // BusAligned returns the shared BusAlignedPlacer; every other value is cast by its
            // numeric value to SubtreeRootAlignment, so the two enums must agree on those values.
            if (rootAlignment == MultiLayerSubtreePlacerRootAlignment.BusAligned)
            {
                return BusAlignedPlacer;
            }
            return RotatableSubtreePlacerBase.RootAligner.Create((SubtreeRootAlignment)rootAlignment);
        }

        /// <summary>
        /// Serves as the floor for rootSpacing and nodeToBusSpacing, the vertical gap between
        /// successive busses, and the horizontal fallback when spacing is not positive.
        /// </summary>
        internal double defaultSpacing = 20d;

        public MultiLayerChildPlacer(MultiLayerSubtreePlacerRootAlignment rootAlignment) : base(null)
        {
            rootAligner = CreateRootAligner(rootAlignment);
        }

        internal double Spacing
        {
            get { return spacing; }
            set { spacing = value; }
        }

        internal ChildLayering Layering
        {
            get { return layering; }
            set { layering = value; }
        }

        internal double RootSpacing
        {
            get { return rootSpacing; }
            set { rootSpacing = value; }
        }

        internal double NodeToBusSpacing
        {
            get { return nodeToBusSpacing; }
            set { nodeToBusSpacing = value; }
        }

        /// <summary>
        /// Determines the layer index of each child of the given node.
        /// </summary>
        private IMapper<Node, int> GetLayerIndices(Node localRoot)
        {
            // SingleLayer maps every child to layer 0, so Split produces exactly one bus.
            if (layering == ChildLayering.SingleLayer)
            {
                return Mappers.FromConstant<Node, int>(0);
            }
            // Numbers the successors 0, 1, 2, … in enumeration order, giving each child its own
            // bus.
            if (layering == ChildLayering.OneChildPerLayer)
            {
                IMapper<Node, int> layers = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                int layer = 0;
                foreach (Node child in localRoot.Successors)
                {
                    layers[child] = layer++;
                }
                return layers;
            }
            IMapper<Node, int> layerIndices;
            // UserDefined reads the layer data registered under LayerIndexDataKey, and any other
            // mode reads the sketch key; if no such data exists, the code falls through to the
            // grid fallback.
            if (layering == ChildLayering.UserDefined)
            {
                layerIndices = localRoot.Graph.Context.GetItemData<int>(MultiLayerSubtreePlacer.LayerIndexDataKey);
            }
            else
            {
                layerIndices = localRoot.Graph.Context.GetItemData<int>(MultiLayerSubtreePlacer.SketchLayerIndexDataKey);
            }
            if (layerIndices != null)
            {
                return layerIndices;
            }
            // distribute the children onto a square-like grid
            int childCount = localRoot.OutDegree;
            int columns = (int)Math.Ceiling(Math.Sqrt(childCount));
            IMapper<Node, int> gridLayers = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            int currentLayer = 0;
            int nodesInLayer = 0;
            foreach (Edge outEdge in localRoot.OutEdges)
            {
                Node child = outEdge.Target;
                if (nodesInLayer >= columns)
                {
                    currentLayer++;
                    nodesInLayer = 0;
                }
                gridLayers[child] = currentLayer;
                nodesInLayer++;
            }
            return gridLayers;
        }

        public BusAlignment BusAlignment
        {
            get { return busPlacement; }
            set
            {
                // Only the three known alignments are accepted; anything else leaves busPlacement
                // unchanged and throws.
                if (value != BusAlignment.Leading && value != BusAlignment.Trailing && value != BusAlignment.Center)
                {
                    throw new ArgumentException("Unknown bus placement setting.");
                }
                busPlacement = value;
            }
        }

        /// <summary>
        /// Children are always connected from above, that is, from their bus.
        /// </summary>
        protected override ParentConnectorDirection GetChildConnectorDirection([NotNull] Node child)
        {
            return ParentConnectorDirection.Up;
        }

        /// <summary>
        /// Places all children of the given node and returns the contour shape.
        /// </summary>
        [NotNull]
        protected override RotatedSubtreeShape PlaceChildren([NotNull] Node localRoot, ParentConnectorDirection parentLocation)
        {
            // The result starts as the root's own shape; the children's shapes are merged into it
            // at the end.
            RotatedSubtreeShape result = CreateRootShape(localRoot);
            // A leaf has no busses, so only the connector toward its own parent is added.
            if (localRoot.OutDegree == 0)
            {
                // there are no children
                PlaceConnector(localRoot, parentLocation, result);
                return result;
            }
            IMapper<Node, int> layerIndices = GetLayerIndices(localRoot);
            // sort edges by the layer of their targets
            localRoot.SortOutEdges((Edge e1, Edge e2) =>
            {
                int layer1 = layerIndices[e1.Target];
                int layer2 = layerIndices[e2.Target];
                if (layer1 == layer2)
                {
                    return 0;
                }
                if (layer1 >= layer2)
                {
                    return 1;
                }
                return -1;
            });
            // Lifts the root so its bottom sits the root spacing above y = 0, where the first bus
            // lies; for example, maxY 30 with rootSpacing 10 moves it by -50, putting its bottom
            // at -20.
            result.TranslateVertical(-result.GetMaxY() - Math.Max(defaultSpacing, rootSpacing));

            // Tracks the lowest extent of every subtree placed so far; each following bus starts
            // defaultSpacing below it.
            double bussesMaxY = double.MinValue;
            List<Node[]> busses = Split(localRoot, layerIndices);
            for (int busIndex = 0; busIndex < busses.Count; busIndex++)
            {
                Node[] bus = busses[busIndex];
                // get maximum bus thickness of this bus
                double maxBusThickness = GetMaxBusThickness(bus);
                // each bus starts below the subtrees of the previous busses
                BorderLine busLine = CreateMinusInfinityToInfinityLine(busIndex == 0 ? 0.0 : (bussesMaxY + defaultSpacing));

                // Each side has its own contour, reset for every bus; it collects the outlines of
                // the subtrees already placed on that side so the next one is pushed past them.
                BorderLine rightContourLine = CreateMinusInfinityToInfinityLine(0.0);
                BorderLine leftContourLine = CreateMinusInfinityToInfinityLine(0.0);
                bool rightBusOccupied = false;
                bool leftBusOccupied = false;
                // For 5 children, 5 - 2 = 3, so indices 0–2 go right and 3–4 go left; together
                // with Split's Center reordering, the children nearest the middle of the original
                // order are placed first next to the bus.
                int leftBusStartIndex = bus.Length - (bus.Length / 2);      // for odd sizes, more nodes are on the right
                for (int busNodes = 0; busNodes < bus.Length; busNodes++)
                {
                    Node busChild = bus[busNodes];
                    bool placeLeft;
                    if (busPlacement == BusAlignment.Leading)
                    {
                        placeLeft = false;
                    }
                    else if (busPlacement == BusAlignment.Trailing)
                    {
                        placeLeft = true;
                    }
                    else
                    {
                        placeLeft = busNodes >= leftBusStartIndex;
                    }
                    RotatedSubtreeShape childContour = GetSubtreeShape(busChild);
                    // The first subtree on each side of the bus gets only half the horizontal gap
                    // from the bus line.
                    bool isFirstNodeOnSide = placeLeft && !leftBusOccupied || !placeLeft && !rightBusOccupied;

                    PlaceSubtreeOnBus(maxBusThickness, busLine, placeLeft ? leftContourLine : rightContourLine,
                                      childContour, placeLeft, isFirstNodeOnSide);

                    // Reads the contour after PlaceSubtreeOnBus has moved it, so this is the
                    // child's final bottom.
                    bussesMaxY = Math.Max(bussesMaxY, childContour.GetMaxY());
                    if (placeLeft)
                    {
                        leftBusOccupied = true;
                    }
                    else
                    {
                        rightBusOccupied = true;
                    }
                }
            }

            // Either the root is pinned so its right edge lies on the bus at x = 0, or the
            // configured aligner positions it relative to ChildShapes.
            if (childAlignmentSet)
            {
                result.TranslateHorizontal(-result.GetRootArea().GetMaxX());
            }
            else
            {
                rootAligner.Align(result, ChildShapes, defaultSpacing);
            }
            // Bounds must be refreshed after the translation, before the heights below are
            // measured.
            result.UpdateBounds();

            BorderLine parentLine = CreateMinusInfinityToInfinityLine(0.0);
            // Reset so the second pass recomputes each bus position just as the placement loop
            // did, keeping the connector offsets in step with the bus lines.
            bussesMaxY = double.MinValue;
            double bottomThickness = GetBusThickness(result, false);
            double topThickness = GetBusThickness(result, true);
            // Subtracting the bus thicknesses above and below leaves the height of the root node
            // itself.
            double rootHeight = result.GetHeight() - topThickness - bottomThickness;
            // Vertical position of the root node's centre: root bottom at -spacing, minus the
            // bottom thickness, minus half the node height.
            ConnectorPath.Offset rootOffset = new ConnectorPath.Offset(
                new PointD(0d, parentLine.MaxValue - rootHeight * 0.5 - bottomThickness - Math.Max(defaultSpacing, rootSpacing)));
            ConnectorPath.Offset originOffset = new ConnectorPath.Offset(PointD.Origin);

            for (int busIndex = 0; busIndex < busses.Count; busIndex++)
            {
                Node[] bus = busses[busIndex];
                ConnectorPath.Offset busOffset = new ConnectorPath.Offset(
                    new PointD(0d, busIndex == 0 ? 0d : parentLine.MaxValue + bussesMaxY + defaultSpacing));
                for (int childIndex = 0; childIndex < bus.Length; childIndex++)
                {
                    Node child = bus[childIndex];
                    // The connector is built from the child's first incoming edge, which links it
                    // to this root.
                    Edge childEdge = child.FirstInEdge;
                    RotatedSubtreeShape childSubtree = GetSubtreeShape(child);

                    ConnectorPath.ChildConnector connector = CreateConnector(childEdge, childSubtree);
                    connector.AddOffset(busOffset);
                    connector.AddOffset(originOffset);
                    connector.AddOffset(rootOffset);
                    connector.SetHorizontal(1);
                    connector.SetVertical(2);
                    connector.SetHorizontal(3);
                    connector.Complete();
                    bussesMaxY = Math.Max(bussesMaxY, childSubtree.GetMaxY());
                }
            }

            // Merging happens only after every connector is created, so the returned contour
            // covers all child subtrees.
            result.Merge(ChildShapes);
            // The parent connector comes last because it is computed from the complete merged
            // shape.
            PlaceConnector(localRoot, parentLocation, result);
            return result;
        }

        /// <summary>
        /// Places the subtree onto a bus.
        /// </summary>
        /// <param name="busThickness">The maximum bus thickness for the current depth layer.</param>
        /// <param name="busLine">The border line of the bus.</param>
        /// <param name="otherContourLine">The border line to update with the subtree's contour.</param>
        /// <param name="subtree">The subtree.</param>
        /// <param name="placeLeftOfBus">Whether to place the subtree left of the bus.</param>
        /// <param name="setEuclideanMinimumDistance">Whether the subtree is the first one on its side of the bus,
        /// which halves its distance.</param>
        /// <remarks>The subtree will be translated after this call so that it is placed left/right of the bus.</remarks>
        private void PlaceSubtreeOnBus(double busThickness, BorderLine busLine, BorderLine otherContourLine, RotatedSubtreeShape subtree,
                                       bool placeLeftOfBus, bool setEuclideanMinimumDistance)
        {
            // translate subtree to be on top of the bus
            subtree.MoveToBorderLine(busLine, Math.Max(defaultSpacing, nodeToBusSpacing) + (busThickness - GetBusThickness(subtree, true)), false);
            // set border to update to eucl. path
            BorderLine newLine = otherContourLine.CreateCopy(false, false);
            // Works on an enlarged copy, grown by defaultSpacing, so the side contour itself keeps
            // only the exact outlines for the steps that follow.
            newLine.Enlarge(defaultSpacing, defaultSpacing, !placeLeftOfBus);

            // With spacing 0, for example, the gap is 20, and the first subtree on a side sits 10
            // from the bus.
            double offsetX = spacing > 0.0 ? spacing : defaultSpacing;
            if (placeLeftOfBus)
            {
                // Extends the subtree's bus-facing border to x = 0 across the connector's span, so
                // the link to the bus counts as part of the contour.
                subtree.GetBorderLine(Side.Right).SetMaxValue(0.0, subtree.GetConnectorEnd(), subtree.GetConnectorPosition());
                subtree.AdjustEuclideanMinimumPathRight(newLine, setEuclideanMinimumDistance ? offsetX*0.5 : offsetX);
                // Records this subtree's outline in the shared side contour, so later subtrees on
                // the left are kept clear of it.
                otherContourLine.SetMinValue(0.0, subtree.GetConnectorEnd(), subtree.GetConnectorPosition());
                subtree.CutRight(otherContourLine);
            }
            else
            {
                // Mirror of the left case: the left border is drawn to the bus, and the subtree is
                // then pushed right of the existing contour.
                subtree.GetBorderLine(Side.Left).SetMinValue(0.0, subtree.GetConnectorEnd(), subtree.GetConnectorPosition());
                subtree.AdjustEuclideanMinimumPathLeft(newLine, setEuclideanMinimumDistance ? offsetX*0.5 : offsetX);
                otherContourLine.SetMaxValue(0.0, subtree.GetConnectorEnd(), subtree.GetConnectorPosition());
                subtree.CutLeft(otherContourLine);
            }
            // Bounds are refreshed because the moves and border edits above have changed the
            // shape.
            subtree.UpdateBounds();
        }

        /// <summary>
        /// Splits the children of the given <see cref="Node"/> into several collections holding children that are placed onto
        /// the same layer. The sub lists are ordered by the bus layer index.
        /// </summary>
        private List<Node[]> Split([NotNull] Node localRoot, [NotNull] IMapper<Node, int> layerIndices)
        {
            // First, split them all up onto separate layers
            List<Node[]> busses = new List<Node[]>();
            // Needs at least one out-edge; PlaceChildren makes sure of this by returning early for
            // leaves.
            int currentLayer = layerIndices[localRoot.FirstOutEdge.Target];
            // Remembered so the final bus can be flushed inside the loop once the last edge is
            // reached.
            Edge lastEdge = localRoot.LastOutEdge;
            YList<Node> currentBus = new YList<Node>();
            foreach (Edge outEdge in localRoot.OutEdges)
            {
                Node node = outEdge.Target;
                // If node is on a lower layer than current node, prepare a new layer
                int nodeLayer = layerIndices[node];
                // A new bus starts only when the layer rises, so gaps in the indices, such as 0
                // then 2, create no empty bus, and the list depends on edges already being sorted
                // by layer.
                if (nodeLayer > currentLayer)
                {
                    busses.Add(currentBus.ToArray());
                    currentLayer = nodeLayer;
                    currentBus = new YList<Node>();
                }
                currentBus.Add(node);
                // Add the last layer after the last edge
                if (lastEdge == outEdge)
                {
                    // Without this flush, the last bus would never be added.
                    busses.Add(currentBus.ToArray());
                }
            }
            // If bus placement should be centered, reorder nodes in busses
            if (busPlacement == BusAlignment.Center)
            {
                // Center reordering, for example [a,b,c,d,e] with limit 2 becomes [c,d,e,b,a]: the
                // upper half goes first in order, then the lower half in reverse.
                for (int i = 0; i < busses.Count; i++)
                {
                    Node[] children = busses[i];
                    Node[] deque = new Node[children.Length];
                    int limit = children.Length / 2;
                    int index = 0;
                    for (int j = limit; j < children.Length; j++)
                    {
                        deque[index] = children[j];
                        ++index;
                    }
                    for (int j = limit - 1; j >= 0; j--)
                    {
                        deque[index] = children[j];
                        ++index;
                    }
                    busses[i] = deque;
                }
            }
            return busses;
        }

        /// <summary>
        /// Computes the maximum bus thickness of the given nodes.
        /// </summary>
        private double GetMaxBusThickness([NotNull] Node[] nodes)
        {
            double result = 0;
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                // Measures only the node's own shape, not its whole subtree, so the result is the
                // largest space above any child node on this bus.
                RotatedSubtreeShape contour = new RotatedSubtreeShape(ModificationMatrix, NodeShapes[node]);
                result = Math.Max(result, GetBusThickness(contour, true));
            }
            return result;
        }

        /// <summary>
        /// Computes the thickness of the bus of the given contour.
        /// </summary>
        private double GetBusThickness([NotNull] RotatedSubtreeShape contour, bool top)
        {
            if (top)
            {
                // Top thickness is how far the contour reaches above the node's bounds; bottom
                // thickness is how far it reaches below them.
                return contour.GetNodeBounds().Y - contour.GetMinY();
            }
            return contour.GetMaxY() - RectangleHelper.GetMaxY(contour.GetNodeBounds());
        }

        /// <summary>
        /// Creates a new border line that is infinitely wide.
        /// </summary>
        private BorderLine CreateMinusInfinityToInfinityLine(double location)
        {
            // Spans the full double range, so the line covers every coordinate at the given
            // location.
            return new BorderLine(double.MinValue, double.MaxValue, location);
        }

        #region CreateFromSketchComparison()
        /// <summary>
        /// Creates a comparison that sorts edges by the layer and the x-coordinate of their targets.
        /// </summary>
        /// <returns>A comparison that sorts edges by the layer and the x-coordinate of their targets.</returns>
        [NotNull]
        public override Comparison<Edge> CreateFromSketchComparison()
        {
            return (Edge e1, Edge e2) =>
            {
                Node target1 = e1.Target;
                Node target2 = e2.Target;
                // If no layer data is registered, every pair compares as equal, leaving the order
                // to the caller's sort.
                IMapper<Node, int> layerMap = target1.Graph.Context.GetItemData<int>(MultiLayerSubtreePlacer.LayerIndexDataKey);
                if (layerMap == null)
                {
                    return 0;
                }
                // Sort by layer
                int layer1 = layerMap[target1];
                int layer2 = layerMap[target2];
                int result;
                if (layer1 == layer2)
                {
                    // Sort nodes in same layer from left to right
                    PointD v1 = ApplyModification(ModificationMatrix, new PointD(target1.Layout.X, target1.Layout.Y));
                    PointD v2 = ApplyModification(ModificationMatrix, new PointD(target2.Layout.X, target2.Layout.Y));
                    // Equal x still yields 1, so ties are never reported as equal.
                    result = v1.X < v2.X ? -1 : 1;
                }
                else
                {
                    result = layer1 < layer2 ? -1 : 1;
                }
                // Trailing alignment reverses the whole order, including the layer order.
                return (BusAlignment != BusAlignment.Trailing) ? result : -result;
            };
        }
        #endregion

        /// <summary>
        /// Places the connector of the given node towards its parent.
        /// </summary>
        private void PlaceConnector(Node localRoot, ParentConnectorDirection parentLocation, RotatedSubtreeShape shape)
        {
            // A node with no incoming edge, such as the tree root, gets no parent connector.
            if (localRoot.FirstInEdge == null)
            {
                return;
            }
            LayoutPortCandidate nodePort = GetNodePort(localRoot);
            ConnectorPath.ParentConnector connector = CreateParentConnector(localRoot, shape);
            // Exit steps are chosen from the parent's direction and the node's port side;
            // combinations not listed add no exits before the shape's connector is updated.
            switch (parentLocation)
            {
                case ParentConnectorDirection.Up:
                    if (nodePort.Side == PortSides.Top)
                    {
                        connector.ExitTop(0, true);
                    }
                    else if (nodePort.Side == PortSides.Bottom)
                    {
                        connector.ExitBottom(0, true);
                    }
                    else if (nodePort.Side == PortSides.Left)
                    {
                        connector.ExitLeft(0, true);
                        connector.ExitTop(1, true);
                    }
                    break;
                case ParentConnectorDirection.Right:
                    if (nodePort.Side == PortSides.Right)
                    {
                        connector.ExitRight(0, true);
                    }
                    else if (nodePort.Side == PortSides.Bottom)
                    {
                        connector.ExitBottom(0, true);
                        connector.ExitLeft(0, true);
                    }
                    else if (nodePort.Side == PortSides.Left)
                    {
                        connector.ExitLeft(0, true);
                    }
                    break;
                case ParentConnectorDirection.Down:
                    if (nodePort.Side == PortSides.Top)
                    {
                        connector.ExitTop(0, true);
                        connector.ExitLeft(1, true);
                    }
                    else if (nodePort.IsOnSide(PortSides.Right))
                    {
                        connector.ExitRight(1, true);
                    }
                    else if (nodePort.Side == PortSides.Bottom)
                    {
                        connector.ExitBottom(0, true);
                        connector.ExitRight(1, true);
                    }
                    else if (nodePort.Side == PortSides.Left)
                    {
                        connector.ExitLeft(1, true);
                    }
                    break;
                case ParentConnectorDirection.Left:
                    if (nodePort.Side == PortSides.Top)
                    {
                        connector.ExitTop(0, true);
                    }
                    else if (nodePort.Side == PortSides.Right)
                    {
                        connector.ExitRight(0, true);
                        connector.ExitTop(0, true);
                    }
                    else if (nodePort.Side == PortSides.Bottom)
                    {
                        connector.ExitBottom(0, true);
                    }
                    break;
            }
            shape.UpdateConnector();
        }

        /// <summary>
        /// Set before layout; PlaceChildren reads it to choose between pinning the root and using
        /// rootAligner.
        /// </summary>
        internal bool ChildAlignmentSet
        {
            get { return childAlignmentSet; }
            set { childAlignmentSet = value; }
        }

        /// <summary>
        /// Holds no per-layout state, so one shared instance is handed to every placer that uses
        /// BusAligned.
        /// </summary>
        [NotNull]
        public static readonly RotatableSubtreePlacerBase.RootAligner BusAlignedPlacer = new BusAlignedChildPlacer();

        /// <summary>
        /// Centers the root above the bus.
        /// </summary>
        private sealed class BusAlignedChildPlacer : RotatableSubtreePlacerBase.RootAligner
        {
            /// <summary>
            /// Centres the root area on x = 0, the bus line; for example, minX 10 with width 40
            /// moves it by -30, so it spans -20 to 20.
            /// </summary>
            protected override void AlignRoot(RotatedSubtreeShape shape, IList<RotatedSubtreeShape> children, RectD childBounds, double spacing)
            {
                TreeLayout.SubtreeShape.Area rootArea = shape.GetRootArea();
                shape.TranslateHorizontal(-rootArea.GetMinX() - rootArea.Width * 0.5);
            }
        }
    }
}
