using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using YNode = zaldaNia.Layout.Graph.Node;

namespace W3 {
    /// <summary>Helper class to count the edge crossings between YLists.</summary>
    internal class LayerCrossingCounter {
        /// <summary>The instance of the layerer this crossing counter belongs to.</summary>
        private readonly LayerSequencingData layerer;

        private readonly System.Comparison<zaldaNia.Layout.Graph.Edge> firstEdgeComparison;
        private readonly System.Comparison<zaldaNia.Layout.Graph.Edge> secondEdgeComparison;

        /// <summary>the helper class to calculate the crossingCost between two particular edges in the layering.</summary>
        private readonly System.Func<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext, double> crossingCostFunction;

        /// <summary>An instance of a crossing counter for flat hierarchies.</summary>
        private readonly RecursiveEdgeSupport flatCrossingCounter;

        /// <summary>Stores the cellpointers to the graph's edges used for Edge-stabbing in topological order.</summary>
        private readonly ListCell<zaldaNia.Layout.Graph.Edge>[] edgeCells;

        /// <summary>The crossing costs for each edge.</summary>
        public readonly double[] U7ch;

        /// <summary>Helper to perform the count*-methods.</summary>
        private readonly YList<zaldaNia.Layout.Graph.Edge> tempList1 = new YList<zaldaNia.Layout.Graph.Edge>();

        /// <summary>Helper to perform the count*-methods.</summary>
        private readonly YList<zaldaNia.Layout.Graph.Edge> tempList2 = new YList<zaldaNia.Layout.Graph.Edge>();

        /// <summary>Helper to perform the count*-methods.</summary>
        private readonly YList<zaldaNia.Layout.Graph.Edge> tempList3 = new YList<zaldaNia.Layout.Graph.Edge>();

        /// <summary>Helper to perform the count*-methods.</summary>
        private readonly YList<zaldaNia.Layout.Graph.Edge> tempList4 = new YList<zaldaNia.Layout.Graph.Edge>();

        /// <summary>Helper to perform the count*-methods.</summary>
        private readonly double[] portCosts = new double[4];

        /// <summary>Initialize the crossing counter.</summary>
        public LayerCrossingCounter(
            LayerSequencingData owner,
            System.Func<zaldaNia.Layout.Graph.Edge,
                zaldaNia.Layout.Graph.Edge,
                zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext,
                double> costFunction) {
            layerer = owner;
            firstEdgeComparison = owner.TargetEdgeComparison;
            secondEdgeComparison = owner.SourceEdgeComparison;
            crossingCostFunction = costFunction;
            // Both arrays are sized by the graph's edge count, so every edge index must stay below
            // Edges.Count for the lifetime of this counter.
            edgeCells = new ListCell<zaldaNia.Layout.Graph.Edge>[owner.Graph.Edges.Count];
            U7ch = new double[owner.Graph.Edges.Count];
            // Each cell is created in this scratch list and popped straight away, leaving a
            // detached cell per slot that later gets linked into and unlinked from the temp lists
            // without any further allocation.
            var edges = new YList<zaldaNia.Layout.Graph.Edge>();
            var j = owner.Graph.Edges.Count - 1;
            foreach (var edge in owner.Graph.Edges) {
                U7ch[edge.Index] = owner.LayoutContext.GetEdgeContext(edge).CrossingCost;
                // A cell whose Info is null marks an edge that is not in any temp list yet; the
                // count methods depend on this to tell the first endpoint visit from the second.
                edgeCells[j] = edges.AddFirst(null);
                edges.Pop();
                j--;
            }

            // This may be null, and then the flat-hierarchy term is left out of the total.
            flatCrossingCounter = RecursiveEdgeSupport.GetInstance(owner.Graph);
        }

        /// <summary>Counts the edge crossings in the graph using the current layering.</summary>
        public double d7cj() {
            // The counts below read each node's edge lists in order, so the edges must be sorted
            // with the current comparisons before any counting starts.
            layerer.Graph.PerformSortEdges(firstEdgeComparison, secondEdgeComparison, layerer.EdgeBuffer);
            var crossings = 0.0d;
            // The loop runs over neighbouring layer pairs from the bottom up; with fewer than two
            // layers it adds nothing.
            for (var i = layerer.Layers.Length - 1; i > 0; i--) {
                crossings += J7cw(layerer.Layers[i - 1], layerer.Layers[i]);
            }

            // compare vs. other layers/YLists

            // note bottom up: at time u is examined, all v with layer(u) < layer(v) have been removed,
            //                 u might still have neighbors in lower layers, but these do not
            //                 interfere with its crossing counts
            tempList1.Clear();
            // Each pass reuses the shared temp lists, so they must start empty; a cell left over
            // from an earlier pass would be counted again.
            tempList2.Clear();
            tempList4.Clear();
            // The same lists are passed in a different role order from the outgoing pass, so an
            // edge put in by one endpoint is taken out when its other endpoint is reached.
            foreach (var node in SequenceEnds.FirstOrDefault<YList<YNode>>(layerer.Layers)) {
                crossings += CountIngoingCrossings(node, tempList2, tempList4, tempList1);
            }

            // also count edge/endpoint interactions caused by the layering
            tempList1.Clear();
            tempList2.Clear();
            tempList3.Clear();
            // This walks the layers in the opposite direction to the pass above.
            foreach (var node in SequenceEnds.Last<YList<YNode>>(layerer.Layers)) {
                crossings += CountOutgoingCrossings(node, tempList1, tempList3, tempList2);
            }

            if (flatCrossingCounter != null) {
                crossings += flatCrossingCounter.G7Hk(layerer.Layers, layerer.SequenceIndices, layerer.LayoutContext);
            }

            return crossings;
        }

        /// <summary>
        /// Compares the edges between a fixed layer (top YList)
        /// and a floating layer (bottom YList).
        /// </summary>
        internal double J7cw(YList<YNode> topLayer, YList<YNode> bottomLayer) {
            // Top and bottom nodes are handled in turns so edges from both layers share one sweep;
            // the argument order of the temp lists must match CountIngoingCrossings exactly.
            var au = topLayer.FirstCell;
            var bu = bottomLayer.FirstCell;
            tempList1.Clear();
            tempList2.Clear();
            tempList3.Clear();
            tempList4.Clear();
            var crossings = 0.0;
            while (au != null && bu != null) {
                crossings += CountOutgoingCrossings(au.Info, tempList1, tempList3, tempList2);
                crossings += CountIngoingCrossings(bu.Info, tempList2, tempList4, tempList1);

                // next iteration
                au = au.Next;
                bu = bu.Next;
            }

            // When the layers differ in size, the remaining nodes of the longer layer are handled
            // alone; for example, 5 top nodes and 3 bottom nodes leave 2 top nodes for this loop.
            while (au != null) {
                crossings += CountOutgoingCrossings(au.Info, tempList1, tempList3, tempList2);
                au = au.Next;
            }

            while (bu != null) {
                crossings += CountIngoingCrossings(bu.Info, tempList2, tempList4, tempList1);
                bu = bu.Next ?? null;
            }

            return crossings;
        }

        /// <summary>
        /// Compares the outgoing edges of an node in a fixed layer
        /// to the edges in all other layers.
        /// </summary>
        /// <param name="node">The YNode in the upper YLayer.</param>
        /// <param name="vLayer">Edges between the upper Layer node and a floating Layernode.</param>
        /// <param name="vSameLayerEdges">Edges connecting two YNodes in the upper Layer.</param>
        /// <param name="wLayer">Edges connecting the upper Layer node with a node in a downward floating Layer.</param>
        /// <returns>The number of outgoing edge crossings caused by the node.</returns>
        private double CountOutgoingCrossings(YNode node, YList<zaldaNia.Layout.Graph.Edge> vLayer, YList<zaldaNia.Layout.Graph.Edge> vSameLayerEdges, YList<zaldaNia.Layout.Graph.Edge> wLayer) {
            // u is the position of this node in the order; it is compared with positions of other
            // edge ends to decide which edges must cross.
            var u = layerer.SequenceIndices[node.GetRawIndex()];
            // portCosts is shared between calls and must be zeroed per node. Index k holds the
            // cost of edges whose source port value is k - 2, so a value of -2 goes to slot 0 and
            // 1 goes to slot 3.
            double crossings = portCosts[0] = portCosts[1] = portCosts[2] = portCosts[3] = 0;

            sbyte lastDefaultYPortCandidateYPosOrDefault = -128;
            var lastDefaultBoxIndex = 0;
            var lastDefaultBoxCost = 0.0;
            var currentDefaultBoxCost = 0.0;
            for (var edge = node.FirstOutEdge; edge != null; edge = edge.next ?? null) {
                var edgeindex = edge.Index;

                var w = layerer.SequenceIndices[edge.Target.GetRawIndex()];

                var sourceYPortCandidateYPosOrDefault = layerer.PrimaryFlags[edgeindex];
                var targetYPortCandidateYPosOrDefault = layerer.SecondaryFlags[edgeindex];

                // check for default port box change
                if (sourceYPortCandidateYPosOrDefault != lastDefaultYPortCandidateYPosOrDefault) {
                    // default port box change
                    lastDefaultYPortCandidateYPosOrDefault = sourceYPortCandidateYPosOrDefault;
                    // A new port value starts a new group, so the box costs gathered for the
                    // previous group must not carry over.
                    lastDefaultBoxCost = 0.0;
                    currentDefaultBoxCost = 0.0;
                    lastDefaultBoxIndex = 0;
                }

                // check for source port box change
                var edgeSourcePortCandidateBox = layerer.GroupInfo.GetSourceOrientationId(edge);
                var edgeTargetPortCandidateBox = layerer.GroupInfo.GetTargetOrientationId(edge);
                // Box 0 means no box. When the box changes, the cost of the finished box moves
                // into lastDefaultBoxCost, which case 2 adds back below.
                if (edgeSourcePortCandidateBox != lastDefaultBoxIndex) {
                    // default box change
                    lastDefaultBoxCost += currentDefaultBoxCost;
                    currentDefaultBoxCost = 0.0;
                    lastDefaultBoxIndex = edgeSourcePortCandidateBox;
                }

                var edgeCost = y7cH(edgeindex);

                //a) gegen andere object-YEdges
                if (edgeCells[edgeindex].Info == null) {
                    if (layerer.LayerIndices[edge.Target.GetRawIndex()] < 0) {
                        // selfloop
                        var delegate2 = edge.NextLinked ?? edge.PreviousLinked;
                        var normal = edgeCells[delegate2.Index];
                        vSameLayerEdges.AddLastCell(normal);
                        normal.Info = delegate2;
                    } else {
                        // handle crossing costs of normal edge
                        crossings += CountCrossings(edge, vSameLayerEdges);
                        var normal = edgeCells[edgeindex];
                        wLayer.AddLastCell(normal);
                        normal.Info = edge;
                    }

                    if (edgeSourcePortCandidateBox != 0) {
                        currentDefaultBoxCost += edgeCost;
                    }

                    // This relies on port values being between -2 and 1; any other value would go
                    // outside the four slots.
                    portCosts[layerer.PrimaryFlags[edgeindex] + 2] += edgeCost;
                }
                else if (layerer.LayerIndices[edge.Target.GetRawIndex()] < 0) {
                    // if edge is a self-loop insert crossing cost with all edges
                    // which are crossing this loop
                    vSameLayerEdges.RemoveCell(edgeCells[edgeindex]);
                    // Info must go back to null so that this cell counts as free again for the
                    // next pass.
                    edgeCells[edgeindex].Info = null;
                    for (var edgePointer2 = edgeCells[edgeindex].Next; edgePointer2 != null; edgePointer2 = edgePointer2.Next) {
                        crossings += GetCrossingCost(edgePointer2.Info, edge, layerer.LayoutContext);
                    }
                } else {
                    // nach den Endpoints der object-YEdges, die bei w-edgeCells eingefügt wurden
                    vLayer.RemoveCell(edgeCells[edgeindex]);
                    edgeCells[edgeindex].Info = null;

                    var toTargetPortCandidateYPosOrDefault = layerer.PrimaryValues[edgeindex];
                    // Values above 0 mark an explicit target port, which may cross any open edge,
                    // so every candidate is tested instead of relying on order.
                    if (toTargetPortCandidateYPosOrDefault > 0) {
                        // case 1. target port candidates are given and off default -> check ALL edges whether they cross 'edge'
                        var fromSourcePortCandidateYPosOrDefault = layerer.SecondaryValues[edgeindex];

                        // crossings with already inserted edges
                        var hasTargetYLayer = false;
                        for (var edgePointer = edgeCells[edgeindex].Previous; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            // Once one earlier edge ends above w, all edges before it also cross,
                            // so the flag stays set for the rest of the walk.
                            hasTargetYLayer = hasTargetYLayer || layerer.SequenceIndices[edge2.Target.GetRawIndex()] < w;
                            if (hasTargetYLayer
                                || !(layerer.SecondaryFlags[edge2.Index] == -2 || layerer.SecondaryFlags[edge2.Index] >= targetYPortCandidateYPosOrDefault)
                                || !(layerer.SecondaryValues[edge2.Index] == 0 || layerer.SecondaryValues[edge2.Index] >= fromSourcePortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetTargetOrientationId(edge2) != 0 && layerer.GroupInfo.GetTargetOrientationId(edge2) < edgeTargetPortCandidateBox)) {
                                crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                            }
                        }

                        // crossings with not yet inserted edges
                        var hasSourceYLayer = false;
                        // This walks backwards from the newest open edge; the same sticky-flag
                        // rule applies, using the source position against u.
                        for (var edgePointer = wLayer.LastCell; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            hasSourceYLayer = hasSourceYLayer || layerer.SequenceIndices[edge2.Source.GetRawIndex()] < u;
                            if (hasSourceYLayer
                                || !(layerer.PrimaryFlags[edge2.Index] == -2 || layerer.PrimaryFlags[edge2.Index] >= sourceYPortCandidateYPosOrDefault)
                                || !(layerer.PrimaryValues[edge2.Index] == 0 || layerer.PrimaryValues[edge2.Index] >= toTargetPortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetSourceOrientationId(edge2) != 0 && layerer.GroupInfo.GetSourceOrientationId(edge2) < edgeSourcePortCandidateBox)) {
                                crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                            }
                        }

                        // Same-layer edges that are still open cross this edge whatever its ports
                        // are.
                        crossings += CountCrossings(edge, vSameLayerEdges);
                    } else {
                        // case 2.......OBDACHLOS. ein Endpoint kreuzt selbst wenn nur Endpoints kreuzungsrelevant
                        // welche in u liegen und für die nachfolger gilt: defaultTargetBox<=defaultTargetBox<=e, da
                        // die ausgehenden default<Y-Ports alle zusammen liegen! also hier zählen, dann cost abziehen.
                        // check all edges which might cross 'edge' till
                        var hasTargetYLayer = false;
                        // Only edges before this one in the list can cross it here; the inner test
                        // then drops pairs whose source side keeps them apart.
                        for (var edgePointer = edgeCells[edgeindex].Previous; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            hasTargetYLayer = hasTargetYLayer || layerer.SequenceIndices[edge2.Target.GetRawIndex()] < w;
                            if (hasTargetYLayer
                                || !(layerer.SecondaryFlags[edge2.Index] == -2 || layerer.SecondaryFlags[edge2.Index] >= targetYPortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetTargetOrientationId(edge2) != 0 && layerer.GroupInfo.GetTargetOrientationId(edge2) < edgeTargetPortCandidateBox)) {
                                if (layerer.SequenceIndices[edge2.Source.GetRawIndex()] > u
                                    || !(sourceYPortCandidateYPosOrDefault == -2 || layerer.PrimaryFlags[edge2.Index] <= sourceYPortCandidateYPosOrDefault)
                                    || (edgeSourcePortCandidateBox != 0 && layerer.GroupInfo.GetSourceOrientationId(edge2) > edgeSourcePortCandidateBox)) {
                                    crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                                }
                            }
                        }

                        // Every open edge is first counted as a crossing; the following lines take
                        // back the pairs that port grouping keeps apart.
                        crossings += CountCrossings(edge, wLayer); // crossings with all unhandled normal or self-loops
                        // Default-port edges opened at this node sit together and do not cross
                        // each other, so their collected cost is subtracted.
                        crossings -= portCosts[0]; // don't count normal<=>normal
                        if (sourceYPortCandidateYPosOrDefault != -2) {
                            // Edges with the same port value are also grouped; for example, with a
                            // value of 1 the cost in slot 3 is removed, and the cost of earlier
                            // boxes in that group is added back because those do cross.
                            crossings -= portCosts[sourceYPortCandidateYPosOrDefault + 2];
                            crossings += lastDefaultBoxCost;
                        }

                        crossings += CountCrossings(edge, vSameLayerEdges);
                    }
                }
            }

            return crossings;
        }

        /// <summary>
        /// Compares the outgoing edges of an node in a floating layer
        /// to the edges in a fixed layer below.
        /// </summary>
        /// <param name="node">The YNode in the lower YLayer.</param>
        /// <param name="vLayer">Edges that go from upper Layer nodes to a floating Layernode.</param>
        /// <param name="vSameLayerEdges">Edges that go between two YNodes in the upper fixedLayer.</param>
        /// <param name="wLayer">Edges that go from the lower YLayer node to a node in another floating Layer.</param>
        /// <returns>The number of ingoing edge crossings caused by the node.</returns>
        private double CountIngoingCrossings(YNode node, YList<zaldaNia.Layout.Graph.Edge> vLayer, YList<zaldaNia.Layout.Graph.Edge> vSameLayerEdges, YList<zaldaNia.Layout.Graph.Edge> wLayer) {
            // iterate over ingoing edges and calc the crossing cost
            // new crossing caused by neighbour edges reaching the same position

            var u = layerer.SequenceIndices[node.GetRawIndex()];
            // Same layout as the outgoing pass, with source and target roles swapped: slot k holds
            // the cost of edges whose target port value is k - 2.
            double crossings = portCosts[0] = portCosts[1] = portCosts[2] = portCosts[3] = 0;

            sbyte lastDefaultYPortCandidateYPosOrDefault = -128;
            var lastDefaultBoxIndex = 0;
            var lastDefaultBoxCost = 0.0;
            var currentDefaultBoxCost = 0.0;
            // Incoming edges are walked in the sorted order set by d7cj, so the box and port
            // groups form runs.
            for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked ?? null) {
                var edgeindex = edge.Index;

                var u2 = layerer.SequenceIndices[edge.Source.GetRawIndex()];

                var targetYPortCandidateYPosOrDefault = layerer.SecondaryFlags[edgeindex];
                var sourceYPortCandidateYPosOrDefault = layerer.PrimaryFlags[edgeindex];

                // check for default port box change
                if (targetYPortCandidateYPosOrDefault != lastDefaultYPortCandidateYPosOrDefault) {
                    // default port box change
                    lastDefaultYPortCandidateYPosOrDefault = targetYPortCandidateYPosOrDefault;
                    lastDefaultBoxCost = 0.0;
                    currentDefaultBoxCost = 0.0;
                    lastDefaultBoxIndex = 0;
                }

                // check for source port box change
                var edgeSourcePortCandidateBox = layerer.GroupInfo.GetTargetOrientationId(edge);
                var edgeTargetPortCandidateBox = layerer.GroupInfo.GetSourceOrientationId(edge);
                if (edgeSourcePortCandidateBox != lastDefaultBoxIndex) {
                    // default box change
                    lastDefaultBoxCost += currentDefaultBoxCost;
                    currentDefaultBoxCost = 0.0;
                    lastDefaultBoxIndex = edgeSourcePortCandidateBox;
                }

                var edgiCost = y7cH(edgeindex);

                //a) gegen andere object-YEdges
                if (edgeCells[edgeindex].Info == null) {
                    if (layerer.LayerIndices[edge.Source.GetRawIndex()] < 0) {
                        //selfloop
                        var edgePointer2 = edge.Next ?? edge.Previous;
                        var normal = edgeCells[edgePointer2.Index];
                        vSameLayerEdges.AddLastCell(normal);
                        normal.Info = edgePointer2;
                    } else {
                        // handle crossing costs of normal edge
                        crossings += CountCrossings(edge, vSameLayerEdges);
                        var normal = edgeCells[edgeindex];
                        wLayer.AddLastCell(normal);
                        normal.Info = edge;
                    }

                    if (edgeSourcePortCandidateBox != 0) {
                        currentDefaultBoxCost += edgiCost;
                    }

                    portCosts[layerer.SecondaryFlags[edgeindex] + 2] += edgiCost;
                }
                else if (layerer.LayerIndices[edge.Source.GetRawIndex()] < 0) {
                    // if edge is a self-loop insert crossing cost with all edges
                    // which are crossing this loop

                    vSameLayerEdges.RemoveCell(edgeCells[edgeindex]);
                    edgeCells[edgeindex].Info = null;
                    for (var edgePointer2 = edgeCells[edgeindex].Next; edgePointer2 != null; edgePointer2 = edgePointer2.Next) {
                        crossings += GetCrossingCost(edgePointer2.Info, edge, layerer.LayoutContext);
                    }
                } else {
                    // nach den Endpoints der object-YEdges, die bei w-edgeCells eingefügt wurden
                    vLayer.RemoveCell(edgeCells[edgeindex]);
                    edgeCells[edgeindex].Info = null;
                    var toSourcePortCandidateYPosOrDefault = layerer.SecondaryValues[edgeindex];
                    // Values above 0 mark an explicit source port, so every open edge is tested.
                    if (toSourcePortCandidateYPosOrDefault > 0) {
                        // case 1. target port candidates are given and off default -> check ALL edges whether they cross 'edge'
                        var fromTargetPortCandidateYPosOrDefault = layerer.PrimaryValues[edgeindex];

                        // crossings with already inserted edges
                        var hasSourceYLayer = false;
                        for (var edgePointer = edgeCells[edgeindex].Previous; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            hasSourceYLayer = hasSourceYLayer || layerer.SequenceIndices[edge2.Source.GetRawIndex()] < u2;
                            if (hasSourceYLayer
                                || !(layerer.PrimaryFlags[edge2.Index] == -2 || layerer.PrimaryFlags[edge2.Index] >= sourceYPortCandidateYPosOrDefault)
                                || !(layerer.PrimaryValues[edge2.Index] == 0 || layerer.PrimaryValues[edge2.Index] >= fromTargetPortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetSourceOrientationId(edge2) != 0 && layerer.GroupInfo.GetSourceOrientationId(edge2) < edgeTargetPortCandidateBox)) {
                                crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                            }
                        }

                        // crossings with not yet inserted edges
                        var hasTargetYLayer = false;
                        for (var edgePointer = wLayer.LastCell; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            hasTargetYLayer = hasTargetYLayer || layerer.SequenceIndices[edge2.Target.GetRawIndex()] < u;
                            if (hasTargetYLayer
                                || !(layerer.SecondaryFlags[edge2.Index] == -2 || layerer.SecondaryFlags[edge2.Index] >= targetYPortCandidateYPosOrDefault)
                                || !(layerer.SecondaryValues[edge2.Index] == 0 || layerer.SecondaryValues[edge2.Index] >= toSourcePortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetTargetOrientationId(edge2) != 0 && layerer.GroupInfo.GetTargetOrientationId(edge2) < edgeSourcePortCandidateBox)) {
                                crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                            }
                        }

                        crossings += CountCrossings(edge, vSameLayerEdges);
                    } else {
                        // case 2.......OBDACHLOS. ein Endpoint kreuzt selbst wenn nur Endpoints kreuzungsrelevant
                        // welche in u liegen und für die nachfolger gilt: defaultSourceBox<=defaultSourceBox<=e, da
                        // die eingehenden default>Y-Ports alle zusammen liegen! also hier zählen, dann cost abziehen.
                        // check all edges which might cross 'edge' till
                        var hasSourceYLayer = false;
                        for (var edgePointer = edgeCells[edgeindex].Previous; edgePointer != null; edgePointer = edgePointer.Previous) {
                            var edge2 = edgePointer.Info;
                            hasSourceYLayer = hasSourceYLayer || layerer.SequenceIndices[edge2.Source.GetRawIndex()] < u2;
                            if (hasSourceYLayer
                                || !(layerer.PrimaryFlags[edge2.Index] == -2 || layerer.PrimaryFlags[edge2.Index] >= sourceYPortCandidateYPosOrDefault)
                                || (layerer.GroupInfo.GetSourceOrientationId(edge2) != 0 && layerer.GroupInfo.GetSourceOrientationId(edge2) < edgeTargetPortCandidateBox)) {
                                if (layerer.SequenceIndices[edge2.Target.GetRawIndex()] > u
                                    || !(targetYPortCandidateYPosOrDefault == -2 || layerer.SecondaryFlags[edge2.Index] <= targetYPortCandidateYPosOrDefault)
                                    || (edgeSourcePortCandidateBox != 0 && layerer.GroupInfo.GetTargetOrientationId(edge2) > edgeSourcePortCandidateBox)) {
                                    crossings += GetCrossingCost(edge2, edge, layerer.LayoutContext);
                                }
                            }
                        }

                        // Count against all open edges, then take back the grouped port pairs that
                        // do not cross.
                        crossings += CountCrossings(edge, wLayer); //crossings with all unhandled normal or self-loops
                        crossings -= portCosts[0]; // don't count normal<=>normal
                        if (targetYPortCandidateYPosOrDefault != -2) {
                            crossings -= portCosts[targetYPortCandidateYPosOrDefault + 2];
                            crossings += lastDefaultBoxCost;
                        }

                        crossings += CountCrossings(edge, vSameLayerEdges);
                    }
                }
            }

            return crossings;
        }

        /// <summary>
        /// Calculate the number of edge crossings between the outgoing edges
        /// of node <paramref name="u"/>
        /// and outgoing edges of node <paramref name="v"/>.
        /// </summary>
        public int t7cU(YNode u, YNode v, int[] nodeIndices) {
            // This is a merge of the two sorted outgoing lists. selfloopcountv holds how many v
            // edges have been placed so far, and each u edge placed after them adds that many
            // crossings.
            var preferredEdgesU = u.FirstOutEdge;
            var preferredEdgesV = v.FirstOutEdge;
            var selfloopcountv = 0;
            var crossings = 0;

            while (preferredEdgesU != null && preferredEdgesV != null) {
                var increase = true;

                //normal*/loop-edge? -> get opp edge
                if (layerer.LayerIndices[preferredEdgesU.Target.GetRawIndex()] < 0) {
                    // A loop edge is compared through its partner edge, and the partner's source
                    // decides the order.
                    var edgePointer = preferredEdgesU.NextLinked ?? preferredEdgesU.PreviousLinked;
                    // wups... lets assume here that source=v and target=u, edge is the slef-loop one
                    var s = edgePointer.Source;
                    // A loop that joins u and v adds no crossing between them, so it is skipped
                    // without being placed.
                    if (s == v) {
                        preferredEdgesU = preferredEdgesU.Next;
                        continue;
                    }

                    // get (top) layerofEnd, and determine if it is the same as u (the first node)
                    var t = nodeIndices[s.GetRawIndex()] < nodeIndices[u.GetRawIndex()];

                    if (layerer.LayerIndices[preferredEdgesV.Target.GetRawIndex()] < 0) {
                        // both edges-to-u are loops
                        var edgePointer2 = preferredEdgesV.NextLinked ?? preferredEdgesV.PreviousLinked;
                        s = edgePointer2.Source;
                        if (s == u) {
                            preferredEdgesV = preferredEdgesV.Next;
                            continue;
                        }

                        var r = nodeIndices[s.GetRawIndex()] < nodeIndices[v.GetRawIndex()];
                        // Both loops end on the same side: compare the far ends first, then source
                        // port, then target port, then source box.
                        if (r == t) {
                            var diff = nodeIndices[edgePointer.Source.GetRawIndex()] - nodeIndices[edgePointer2.Source.GetRawIndex()];
                            if (diff == 0) {
                                // check 2nd preference
                                int edgeindex2,
                                    edgeindex3;
                                var s1 = layerer.PrimaryFlags[edgeindex2 = edgePointer.Index];
                                var s2 = layerer.PrimaryFlags[edgeindex3 = edgePointer2.Index];
                                if (s1 != -2 && s2 != -2) {
                                    if (s1 < s2)
                                        increase = false;
                                    else if (s1 == s2) {
                                        var t1 = layerer.PrimaryValues[edgeindex2];
                                        var t2 = layerer.PrimaryValues[edgeindex3];
                                        if (t1 != 0 && t2 != 0 && t1 < t2) {
                                            increase = false;
                                        }
                                        else {
                                            // check 3rd preference
                                            var defaultSourceBox1 = layerer.GroupInfo.GetSourceOrientationId(edgePointer);
                                            var defaultSourceBox2 = layerer.GroupInfo.GetSourceOrientationId(edgePointer2);
                                            if (defaultSourceBox1 > 0 && defaultSourceBox2 > 0 && defaultSourceBox1 < defaultSourceBox2) {
                                                increase = false;
                                            }
                                        }
                                    }
                                }
                            } else {
                                // The edge whose far end lies further along is placed first, which
                                // counts crossings with the v edges already placed.
                                increase = diff > 0;
                            }
                        } else {
                            increase = t;
                        }
                    } else {
                        increase = t;
                    }
                } else if (layerer.LayerIndices[preferredEdgesV.Target.GetRawIndex()] < 0) {
                    // case only v has an edge leading to node u
                    YNode s = preferredEdgesV.NextLinked != null ? preferredEdgesV.NextLinked.Source : preferredEdgesV.PreviousLinked.Source;

                    if (s == u) {
                        // skip edge...
                        preferredEdgesV = preferredEdgesV.Next;
                        continue;
                    }

                    // A v loop whose far end is at or after u keeps the u edge first.
                    var t = nodeIndices[s.GetRawIndex()] >= nodeIndices[u.GetRawIndex()];
                    increase = t;
                } else {
                    // normal edge left
                    var layerOfEnd1 = nodeIndices[preferredEdgesU.Target.GetRawIndex()];
                    var layerOfEnd2 = nodeIndices[preferredEdgesV.Target.GetRawIndex()];
                    // Same target position: ties are broken by target port, then source port, then
                    // target box. A value of -2, 0 or box 0 leaves that criterion unused.
                    if (layerOfEnd1 == layerOfEnd2) {
                        int edgeindex2,
                            edgeindex3;
                        var @default = layerer.SecondaryFlags[edgeindex2 = preferredEdgesU.Index];
                        var default2 = layerer.SecondaryFlags[edgeindex3 = preferredEdgesV.Index];
                        if (@default != -2 && default2 != -2) {
                            if (@default > default2)
                                increase = false;
                            else if (@default == default2) {
                                var port1 = layerer.SecondaryValues[edgeindex2];
                                var port2 = layerer.SecondaryValues[edgeindex3];
                                if (port1 != 0 && port2 != 0 && port1 > port2) {
                                    increase = false;
                                }
                                else {
                                    // check 3rd preference
                                    var defaultBox1 = layerer.GroupInfo.GetTargetOrientationId(preferredEdgesU);
                                    var defaultBox2 = layerer.GroupInfo.GetTargetOrientationId(preferredEdgesV);

                                    if (defaultBox1 > 0 && defaultBox2 > 0 && defaultBox1 > defaultBox2) {
                                        increase = false;
                                    }
                                }
                            }
                        }
                    } else {
                        increase = layerOfEnd1 < layerOfEnd2;
                    }
                }

                // Example: if v's edges x and y both come before u's edge a, a adds 2.
                if (increase) {
                    crossings += selfloopcountv; //mutiply with inversions ;)
                    preferredEdgesU = preferredEdgesU.Next;
                }
                else {
                    ++selfloopcountv;
                    preferredEdgesV = preferredEdgesV.Next;
                }
            }

            // Any u edges left after v runs out cross all placed v edges, except loops back to v.
            if (selfloopcountv > 0) {
                while (preferredEdgesU != null) {
                    if (layerer.LayerIndices[preferredEdgesU.Target.GetRawIndex()] < 0) {
                        if ((preferredEdgesU.NextLinked != null ? preferredEdgesU.NextLinked.Source : preferredEdgesU.PreviousLinked.Source) != v) {
                            crossings += selfloopcountv;
                        }
                    }
                    else {
                        crossings += selfloopcountv;
                    }

                    preferredEdgesU = preferredEdgesU.Next;
                }
            }

            return crossings;
        }

        /// <summary>
        /// Calculate the number of edge crossings between the ingoing edges of node <paramref name="u"/> and
        /// ingoing edges of node <paramref name="v"/>.
        /// </summary>
        public int o7cn(YNode u, YNode v, int[] nodeIndices) {
            // This mirrors t7cU for incoming edges, with source and target swapped and lists
            // walked through the incoming links.
            var preferredEdgesU = u.FirstInEdge;
            var preferredEdgesV = v.FirstInEdge;
            var selfloopcountv = 0;
            var crossings = 0;

            while (preferredEdgesU != null && preferredEdgesV != null) {
                var increase = true;

                //normal*/loop-edge? -> get opp edge
                if (layerer.LayerIndices[preferredEdgesU.Source.GetRawIndex()] < 0) {
                    // A loop edge is compared through its partner edge, and the partner's target
                    // decides the order.
                    var edgePointer = preferredEdgesU.Next ?? preferredEdgesU.Previous;
                    // wups... lets assume here that source=node1 and target=node0, edge is the slef-loop one
                    var t = edgePointer.Target;
                    // A loop that joins u and v adds no crossing between them, so it is skipped.
                    if (t == v) {
                        preferredEdgesU = preferredEdgesU.NextLinked;
                        continue;
                    }

                    // get (top) layerofEnd, and determine if it is the same as node0 (the first node)
                    var s = nodeIndices[t.GetRawIndex()] < nodeIndices[u.GetRawIndex()];

                    if (layerer.LayerIndices[preferredEdgesV.Source.GetRawIndex()] < 0) {
                        // both edges-to-node1 are loops
                        var edgePointer2 = preferredEdgesV.Next ?? preferredEdgesV.Previous;
                        t = edgePointer2.Target;
                        if (t == u) {
                            preferredEdgesV = preferredEdgesV.NextLinked;
                            continue;
                        }

                        var r = nodeIndices[t.GetRawIndex()] < nodeIndices[v.GetRawIndex()];
                        // Both loops end on the same side: compare the far ends first, then target
                        // port, then source port, then target box.
                        if (r == s) {
                            var diff = nodeIndices[edgePointer.Target.GetRawIndex()] - nodeIndices[edgePointer2.Target.GetRawIndex()];
                            if (diff == 0) {
                                // check 2nd preference
                                int edgeindex2,
                                    edgeindex3;
                                var default1 = layerer.SecondaryFlags[edgeindex2 = edgePointer.Index];
                                var default2 = layerer.SecondaryFlags[edgeindex3 = edgePointer2.Index];
                                if (default1 != -2 && default2 != -2) {
                                    if (default1 < default2)
                                        increase = false;
                                    else if (default1 == default2) {
                                        var sourcePort1 = layerer.SecondaryValues[edgeindex2];
                                        var sourcePort2 = layerer.SecondaryValues[edgeindex3];
                                        if (sourcePort1 != 0 && sourcePort2 != 0 && sourcePort1 < sourcePort2) {
                                            increase = false;
                                        }
                                        else {
                                            // check 3rd preference
                                            var defaultTargetBox1 = layerer.GroupInfo.GetTargetOrientationId(edgePointer);
                                            var defaultTargetBox2 = layerer.GroupInfo.GetTargetOrientationId(edgePointer2);
                                            if (defaultTargetBox1 > 0 && defaultTargetBox2 > 0 && defaultTargetBox1 < defaultTargetBox2) {
                                                increase = false;
                                            }
                                        }
                                    }
                                }
                            } else {
                                increase = diff > 0;
                            }
                        } else {
                            increase = s;
                        }
                    } else {
                        increase = s;
                    }
                } else if (layerer.LayerIndices[preferredEdgesV.Source.GetRawIndex()] < 0) {
                    // case only node1 has an edge leading node0
                    YNode t = preferredEdgesV.Next == null ? preferredEdgesV.Previous.Target : preferredEdgesV.Next.Target;

                    // A v loop whose far end is u is skipped.
                    if (t == u) {
                        // skip edge...
                        preferredEdgesV = preferredEdgesV.NextLinked;
                        continue;
                    }

                    var s = nodeIndices[t.GetRawIndex()] >= nodeIndices[u.GetRawIndex()];
                    increase = s;
                } else {
                    // normal edge left
                    var layerOfEnd1 = nodeIndices[preferredEdgesU.Source.GetRawIndex()];
                    var layerOfEnd2 = nodeIndices[preferredEdgesV.Source.GetRawIndex()];
                    // Same source position: ties are broken by source port, then target port, then
                    // source box.
                    if (layerOfEnd1 == layerOfEnd2) {
                        //pick edge with less useful target preference
                        int edgeindex2,
                            edgeindex3;
                        var source1 = layerer.PrimaryFlags[edgeindex2 = preferredEdgesU.Index];
                        var source2 = layerer.PrimaryFlags[edgeindex3 = preferredEdgesV.Index];
                        if (source1 != -2 && source2 != -2) {
                            if (source1 > source2)
                                increase = false;
                            else if (source1 == source2) {
                                var port1 = layerer.PrimaryValues[edgeindex2];
                                var port2 = layerer.PrimaryValues[edgeindex3];
                                if (port1 != 0 && port2 != 0 && port1 > port2) {
                                    increase = false;
                                }
                                else {
                                    // check 3th preference
                                    var defaultBox1 = layerer.GroupInfo.GetSourceOrientationId(preferredEdgesU);
                                    var defaultBox2 = layerer.GroupInfo.GetSourceOrientationId(preferredEdgesV);
                                    if (defaultBox1 > 0 && defaultBox2 > 0 && defaultBox1 > defaultBox2) {
                                        increase = false;
                                    }
                                }
                            }
                        }
                    } else {
                        increase = layerOfEnd1 < layerOfEnd2;
                    }
                }

                if (increase) {
                    crossings += selfloopcountv; //mutiply with inversions ;)
                    preferredEdgesU = preferredEdgesU.NextLinked;
                }
                else {
                    ++selfloopcountv;
                    preferredEdgesV = preferredEdgesV.NextLinked;
                }
            }

            // Any u edges left after v runs out cross all placed v edges, except loops back to v.
            if (selfloopcountv > 0) {
                while (preferredEdgesU != null) {
                    if (layerer.LayerIndices[preferredEdgesU.Source.GetRawIndex()] < 0) {
                        if ((preferredEdgesU.Next == null ? preferredEdgesU.Previous.Target : preferredEdgesU.Next.Target) != v) {
                            crossings += selfloopcountv;
                        }
                    }
                    else {
                        crossings += selfloopcountv;
                    }

                    preferredEdgesU = preferredEdgesU.NextLinked;
                }
            }

            return crossings;
        }

        /// <summary>
        /// Get the cost of an edge.
        /// </summary>
        /// <param name="e">the index of the edge in the graph</param>
        /// <see cref="U7ch"/>
        public double y7cH(int e) {
            // The cost array is filled once in the constructor from each edge's context and is
            // indexed by edge index.
            return U7ch[e];
        }

        /// <summary>
        /// Count the number of crossings of an edge <code>e</code> with a list of other edges.
        /// </summary>
        /// <param name="edge">the edge to check for crossings</param>
        /// <param name="otherEdges">the list of edges to check for crossings</param>
        /// <returns>the number of edge crossings between edge e and all edges in otherEdges</returns>
        private double CountCrossings(zaldaNia.Layout.Graph.Edge edge, YList<zaldaNia.Layout.Graph.Edge> otherEdges) {
            var nCrossings = 0.0;

            // The result is the sum of pairwise costs, so it is 0 for an empty list.
            for (var edgePointer = otherEdges.FirstCell; edgePointer != null; edgePointer = edgePointer.Next) {
                nCrossings += GetCrossingCost(edgePointer.Info, edge, layerer.LayoutContext);
            }

            return nCrossings;
        }

        private double GetCrossingCost(
            zaldaNia.Layout.Graph.Edge edge1,
            zaldaNia.Layout.Graph.Edge edge2,
            zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
            // The argument order is listed edge first, then the edge being checked; any cost
            // function passed in should not depend on this order.
            return crossingCostFunction(edge1, edge2, context);
        }
    }
}
