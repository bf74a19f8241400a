/*
 * Chooses a subtree placer for each node without placing anything itself, and hands every call on
 * to the placer it has chosen. The chosen placer is kept in a DelegatingPlacerProcessor, which
 * CreateProcessor registers as layout data for a node on the TreeLayout. The TreeLayout is found
 * again through the graph context under the key ltY, and atA throws InvalidOperationException if
 * it is missing. PlaceSubtree keeps the shape providers and the graph in fields only for the
 * length of one call. NtE builds concrete placers for a SubtreePlacement value from this object's
 * distance and segment settings.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using W3;

namespace zaldaNia.Layout.Tree
{
   
    public sealed class CompactSubtreePlacer : ISubtreePlacer
    {
        private double verticalDistance;
        private double horizontalDistance;
        private double minimumFirstSegmentLength;
        private double minimumLastSegmentLength;
        /// <summary>
        /// Set only while PlaceSubtree runs and reset to null in its finally block, so
        /// PlaceWithAssignedPlacer can pass them on to the delegate placer.
        /// </summary>
        private Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> subtreeShapes;
        private Utils.IMapper<Graph.Node, TreeLayout.SubtreeShape> nodeShapes;
        [CanBeNull]
        private Graph.LayoutGraph currentGraph;
        [NotNull]
        public static readonly NodeDataKey<object> StrategyMementoDataKey =
            W3.bXdP.xXXE;

        /// <summary>
        /// Context key under which the graph holds the TreeLayout instance that owns the per-node
        /// layout data.
        /// </summary>
        [NotNull]
        internal static readonly ValueDataKey<TreeLayout> ltY =
            W3.bXdP.jXXA;

        private double preferredAspectRatio = 1.0d;

        /// <summary>
        /// Instantiates the strategy.
        /// </summary>
        public CompactSubtreePlacer()
        {
            // Every setter rejects negative values. These defaults of 1.0 and 20 are non-negative,
            // so the constructor never throws.
            PreferredAspectRatio = 1.0;
            VerticalDistance = 20.0D;
            HorizontalDistance = 20.0D;
            MinimumFirstSegmentLength = 20.0D;
            MinimumLastSegmentLength = 20.0D;
        }


        /// <summary>
        /// the horizontal distance between two adjacent nodes in horizontal
        /// layouts.
        /// </summary>
        public double HorizontalDistance
        {
            get
            {
                return horizontalDistance;
            }
            set
            {
                // Zero is accepted; only values below zero throw.
                if (value < 0.0d)
                {
                    throw new ArgumentException("Negative horizontal distance (" + value + ")");
                }
                horizontalDistance = value;
            }
        }


        /// <summary>
        /// The vertical distance between two adjacent nodes in horizontal layouts.
        /// </summary>
        public double VerticalDistance
        {
            get
            {
                return verticalDistance;
            }
            set
            {
                if (value < 0.0d)
                {
                    throw new ArgumentException("Negative vertical distance (" + value + ")");
                }
                verticalDistance = value;
            }
        }

        /// <inheritdoc/>
        public void DetermineChildConnectors([NotNull]Graph.Node localRoot, [NotNull]Utils.IMapper<Graph.Node,ParentConnectorDirection> connectorMap)
        {
            // If no placer has been assigned to the node, the connector map is left unchanged.
            var placer = wtL(localRoot, localRoot.Graph);
            if (placer != null)
            {
                placer.DetermineChildConnectors(localRoot, connectorMap);
            }
        }

        /// <inheritdoc/>
        [NotNull]
        public TreeLayout.SubtreeShape PlaceSubtree([NotNull]Utils.IMapper<Graph.Node,TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull]Utils.IMapper<Graph.Node,TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull]Graph.LayoutGraph graph, [NotNull]Graph.Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            subtreeShapes = subtreeShapeProvider;
            nodeShapes = nodeShapeProvider;
            currentGraph = graph;
            // The finally block clears the per-call state even when the delegate throws, so a
            // later call never sees stale providers or a stale graph.
            try
            {
                return PlaceWithAssignedPlacer(localRoot, parentConnectorDirection);
            }
            finally
            {
                subtreeShapes = null;
                nodeShapes = null;
                currentGraph = null;
            }
        }

        /// <summary>
        /// Returns null when the node has no assigned placer.
        /// </summary>
        private TreeLayout.SubtreeShape PlaceWithAssignedPlacer(Graph.Node child, ParentConnectorDirection parentDirection)
        {
            var subTreeRootPolicy = wtL(child, child.Graph);
            if (subTreeRootPolicy != null)
            {
                return subTreeRootPolicy.PlaceSubtree(nodeShapes, subtreeShapes, currentGraph, child, parentDirection);
            }
            return null;
        }

        internal ISubtreePlacer wtL(Graph.Node node, Graph.LayoutGraph graph)
        {
            if (node == null)
            {
                return null;
            }
            // The layout data attached to the node is read from the TreeLayout found in the graph
            // context, and n530 returns the placer it holds. With no TreeLayout in the context,
            // atA throws before any lookup is made.
            return CompactSubtreePlacer.atA(graph).GetLayoutData(node).n530();
        }

        internal static TreeLayout atA(Graph.LayoutGraph graph)
        {
            // With a null graph, the null-conditional operator yields null, so the method throws
            // the same exception as when the key is absent.
            var tl = graph?.Context.GetData(ltY);
            if (tl == null)
            {
                throw new InvalidOperationException("CompactSubtreePlacer: layouter instance not found!");
            }
            return tl;
        }

        [CanBeNull]
        public ISubtreePlacerProcessor CreateProcessor([NotNull]TreeLayout treeLayout, [NotNull]LayoutGraph graph, [NotNull]Node currentRoot)
        {
            // The new processor starts with no placer and no inner processor, so its PreProcess
            // and PostProcess do nothing until n53I assigns a placer and C53F is called.
            var preProcessor = new DelegatingPlacerProcessor
                (
                    this,
                    treeLayout,
                    graph,
                    currentRoot
                );
            // Registering the processor as the root's layout data is what lets wtL find the placer
            // again later.
            treeLayout.SetLayoutData(currentRoot, preProcessor);
            return preProcessor;
        }

        /// <summary>
        /// isSketch only matters for Horizontal and Vertical, where it selects a multi-layer placer
        /// instead of the fixed placer. Stacked always gets a multi-layer placer. Assistant yields
        /// null, so no placer is assigned. Any other value throws.
        /// </summary>
        internal ISubtreePlacer NtE(Graph.Node node, W3.SubtreePlacement arrangement, bool isSketch)
        {
            switch (arrangement)
            {
                case W3.SubtreePlacement.Horizontal:
                    if (isSketch)
                    {
                        var hp = CreateMultiLayerPlacer();
                        hp.RhB.SetLayerSpreadMode(W3.LayerSpreadMode.BVw);
                        return hp;
                    }
                    else
                    {
                        return new SingleLayerSubtreePlacer(SubtreeTransform.None,
                            SingleLayerSubtreePlacerRootAlignment.Median, 
                            SingleLayerSubtreePlacerRoutingStyle.Orthogonal,
                            VerticalDistance, 
                            HorizontalDistance, 
                            MinimumFirstSegmentLength, 
                            MinimumLastSegmentLength, 
                            0, 
                            0);
                    }
                case W3.SubtreePlacement.Vertical:
                    if (isSketch)
                    {
                        var vp = CreateMultiLayerPlacer();
                        vp.RhB.SetLayerSpreadMode(W3.LayerSpreadMode.MVJ);
                        return vp;
                    }
                    else
                    {
                        var result = new LeftRightSubtreePlacer
                        {
                            PlaceLastOnBottom = false,
                            VerticalDistance = VerticalDistance,
                            HorizontalDistance = HorizontalDistance,
                            MinimumFirstSegmentLength = MinimumFirstSegmentLength,
                            MinimumLastSegmentLength = MinimumLastSegmentLength
                        };
                        // The flag is set on the placer's core after the object initializer has
                        // run. VerticalLeafs builds the same placer without this call.
                        result.corePlacer.yhm(true);
                        return result;
                    }
                case W3.SubtreePlacement.Chain:
                    // The larger of the two minimum segment lengths becomes the first segment and
                    // the last segment is 0. For example, first 20 and last 30 give 30 and 0.
                    return 
                        new SingleLayerSubtreePlacer(SubtreeTransform.None,
                        SingleLayerSubtreePlacerRootAlignment.Median,
                        SingleLayerSubtreePlacerRoutingStyle.Orthogonal,
                        VerticalDistance, 
                        HorizontalDistance, 
                        Math.Max(MinimumFirstSegmentLength, MinimumLastSegmentLength), 
                        0, 
                        0, 
                        0);
                case W3.SubtreePlacement.VerticalLeafs:
                    return
                        new LeftRightSubtreePlacer
                        {
                            PlaceLastOnBottom = false,
                            VerticalDistance = VerticalDistance,
                            HorizontalDistance = HorizontalDistance,
                            MinimumFirstSegmentLength = MinimumFirstSegmentLength,
                            MinimumLastSegmentLength = MinimumLastSegmentLength
                         };
                case W3.SubtreePlacement.Assistant:
                    return null;
                case W3.SubtreePlacement.Stacked:
                    var sp = CreateMultiLayerPlacer();
                    sp.RhB.SetLayerSpreadMode(W3.LayerSpreadMode.LVT);
                    return sp;
                default:
                    throw new InvalidOperationException("CompactSubtreePlacer: unknown strategy!");
            }
        }

        /// <summary>
        /// The object initializer runs after the constructor, so RootAlignment ends up as Leading
        /// and not as BusAligned.
        /// </summary>
        private MultiLayerSubtreePlacer CreateMultiLayerPlacer()
        {
            var result = new MultiLayerSubtreePlacer(MultiLayerSubtreePlacerRootAlignment.BusAligned)
            {
                RootAlignment = MultiLayerSubtreePlacerRootAlignment.Leading
            };
            result.RhB.cV7(MinimumFirstSegmentLength); 
            result.RhB.xV5(MinimumLastSegmentLength);
            result.RhB.UVl(true);
            // Spacing is half the vertical distance. With the default of 20 it is 10.
            result.Spacing = 0.5 * VerticalDistance;
            result.RhB.UVd(HorizontalDistance);
            return result;
        }

        /// <summary>
        /// Gets or sets the preferred aspect ratio.
        /// </summary>
        public double PreferredAspectRatio
        {
            get
            {
                return preferredAspectRatio;
            }
            set
            {
                // Zero passes this check even though the message asks for a positive value.
                if (value < 0.0d)
                {
                    throw new ArgumentException("The aspect ratio needs to be positive!");
                }
                preferredAspectRatio = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum length for the first segment of the connection
        /// which connects the outgoing edges with the parent node.
        /// </summary>
        ///<value>The minimum length for the first segment, must not be negative.</value>
        public double MinimumFirstSegmentLength
        {
            get
            {
                return minimumFirstSegmentLength;
            }
            set
            {
                if (value < 0.0d)
                {
                    throw new ArgumentException("Minimum first segment length must not be negative.");
                }
                minimumFirstSegmentLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum length for the last segment of the connection which
        /// connect the outgoing edges with the parent node.
        /// </summary>
        /// <value>The minimum length for the last segment, must not be negative.</value>
        public double MinimumLastSegmentLength
        {
            get
            {
                return minimumLastSegmentLength;
            }
            set
            {
                if (value < 0.0d)
                {
                    throw new ArgumentException("Minimum last segment length must not be negative.");
                }
                minimumLastSegmentLength = value;
            }
        }

        /// <summary>
        /// Creates a clone of this object.
        /// </summary>
        /// <returns>The clone.</returns>
        [NotNull]
        public Object Clone()
        {
            // The copy is shallow, so it shares any per-call references. Between PlaceSubtree
            // calls these are null.
            return MemberwiseClone();
        }

        /// <summary>
        /// Holds the placer chosen for one root and forwards preprocessing and postprocessing to
        /// that placer's own processor, if it has one.
        /// </summary>
        internal sealed class DelegatingPlacerProcessor : ISubtreePlacerProcessor
        {
            private readonly TreeLayout treeLayout;
            private readonly Node root;
            private readonly CompactSubtreePlacer owner;
            private readonly LayoutGraph graph;
            private ISubtreePlacer placer;
            private ISubtreePlacerProcessor processor;

            internal DelegatingPlacerProcessor(CompactSubtreePlacer owner, TreeLayout treeLayout, LayoutGraph graph, Node root)
            {
                this.owner = owner;
                this.treeLayout = treeLayout;
                this.graph = graph;
                this.root = root;
            }

            /// <summary>
            /// Must run after n53I for PreProcess and PostProcess to forward anything. If the
            /// placer returns no processor, both stay no-ops.
            /// </summary>
            internal void C53F()
            {
                if (placer != null)
                {
                    processor = placer.CreateProcessor(treeLayout, graph, root);
                }
            }

            public void PreProcess(Utils.IMapper<Node, ISubtreePlacer> subtreePlacers, Utils.IMapper<Node, ITreeLayoutPortAssigner> portAssigners, Utils.IMapper<Node, Comparison<Edge>> outEdgeComparers)
            {
                if (processor != null)
                {
                    processor.PreProcess(subtreePlacers, portAssigners, outEdgeComparers);
                }
            }

            public void PostProcess()
            {
                if (processor != null)
                {
                    processor.PostProcess();
                }
            }

            /// <summary>
            /// Reads the owner's current value on each call, so later changes to
            /// PreferredAspectRatio are seen.
            /// </summary>
            internal double D53f()
            {
                return owner.PreferredAspectRatio;
            }

            internal ISubtreePlacer n530()
            {
                return placer;
            }

            internal void n53I(ISubtreePlacer value)
            {
                placer = value;
            }

            internal CompactSubtreePlacer c53Z()
            {
                return owner;
            }

            /// <summary>Forgets the placer and processor chosen in an earlier layout.</summary>
            internal void Reset()
            {
                // After a reset, wtL returns null for this root until a placer is assigned again.
                placer = null;
                processor = null;
            }
        }

        /// <summary>
        /// Holds one SubtreePlacement value, fixed when the object is built.
        /// </summary>
        internal sealed class s5YW
        {
            internal readonly W3.SubtreePlacement N5Y2;

            internal s5YW(W3.SubtreePlacement strategy)
            {
                N5Y2 = strategy;
            }
        }
    }

}
