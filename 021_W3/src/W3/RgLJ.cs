/*
 * Runs a force-directed simulation in phases and, after each simulation step, corrects the node
 * positions with a constraint solver. A caller first sets the simulation through Ngmx and the
 * provider through Agma, then calls fgLn and keeps calling Run until DgmM reports true. Run
 * advances the phase (None, fgLi, then AgLS only when sequence constraints exist, EgLD, mgLj,
 * FgLw) and sets spacingFactor for it. It then initializes, iterates or finishes, using the shared
 * OrganicNodeInfo array that the simulation exposes through mNTW(). Constraints are gathered in
 * advance: shape, cluster, chain and node-pair constraints in fgLn, and alignment, sequence and
 * group-box constraints in the xNDx, IND8, lNDP and ugmR overrides. Grid forces and grid cell
 * filters come into play only when the graph carries a layout grid with at least one non-dynamic
 * cell.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Utils;

namespace W3
{
    internal class RgLJ : ConstraintCollectingStageBase
    {
        /// <summary>
        /// Per-node sizes read by OrganicGraphNode as its original size; a node without a value
        /// gets a 0 by 0 size.
        /// </summary>
        private readonly IMapper<Node, SizeD?> nodeSizes;

        // bounds around the nodes, used to compute the margins of the node shapes
        private readonly IMapper<Node, RectD?> nodeBounds;

        /// <summary>
        /// Boxes created by ugmR and lNDP; they are walked every iteration to prepare, solve and
        /// write back group bounds.
        /// </summary>
        private readonly ArrayList<GroupBox> groupBoxes;

        /// <summary>
        /// Holds only boxes created through ugmR; AdjustGroupBounds looks up group nodes here and
        /// treats a null result as "no box".
        /// </summary>
        private readonly DefaultingHashMap<Node, GroupBox> groupBoxByOwner;

        /// <summary>
        /// Counts Run calls; UpdatePhase leaves None once this is above zero, and CheckConvergence
        /// needs more than 200.
        /// </summary>
        private int iterationCount;

        /// <summary>
        /// One OrganicGraphNode per entry of the node info array, filled once in Initialize and
        /// used for position recording and temperature updates.
        /// </summary>
        private readonly ArrayList<OrganicGraphNode> nodeShapes;

        /// <summary>
        /// Stays null unless InitializeGrid finds a layout grid with a fixed cell; every grid force
        /// and grid edge step tests it first.
        /// </summary>
        internal LgxW AgmI;

        /// <summary>
        /// Set by IND8 when a sequence of two or more nodes is registered; it routes UpdatePhase
        /// from fgLi through AgLS.
        /// </summary>
        private bool hasSequenceConstraints;

        /// <summary>
        /// Incremented after each AgLS iteration; it ramps SequenceConstraint distances and forces
        /// AgLS to end after more than 300 iterations.
        /// </summary>
        private int orderingIterations;

        /// <summary>
        /// Incremented after each EgLD iteration; it ramps spacingFactor and gates the move from
        /// EgLD to mgLj.
        /// </summary>
        private int spacingIterations;

        /// <summary>
        /// Set by CheckConvergence or DgmM and consumed by UpdatePhase, which clears it after
        /// acting on it.
        /// </summary>
        private bool phaseCompleted;

        private LayoutPhase phase;

        /// <summary>
        /// Created by AssignGridCells when SgmG runs with a grid; Initialize, RunIteration and
        /// Finish use it only when it is non-null.
        /// </summary>
        private cgxQ gridHandler;

        /// <summary>
        /// Keeps the last 15 values of simulation.aNTX(), one per Run; DgmM ends a phase when the
        /// history is full and its average is below 20.
        /// </summary>
        private readonly ValueHistory progressHistory;

        /// <summary>
        /// Set by AssignComponents when the graph has more than one connected component; RgmH then
        /// limits interactions across components.
        /// </summary>
        private bool hasSeveralComponents;

        private IOrbitContext simulation;

        private bool clusterNodes;

        private bool straightenChains;

        /// <summary>
        /// Preferred edge lengths; every positive value becomes a minimum-distance pair between the
        /// edge's end nodes.
        /// </summary>
        private IMapper<Edge, double> preferredEdgeLengths;

        /// <summary>
        /// Filled by the two xNDx overloads and applied only inside ApplyAdditionalConstraints.
        /// </summary>
        private readonly ArrayList<IArrangementConstraint> alignmentConstraints;
        private readonly ArrayList<ShapeArrangementConstraint> shapeConstraints;

        /// <summary>
        /// Chains of nodes to be kept on a straight line; the list stays empty unless
        /// straightenChains was on when fgLn ran.
        /// </summary>
        private IList<YList<Node>> chains;
        private readonly ShapeArrangementConstraint.IShapeContext shapeContext;

        private LayoutConstraintTranslatorContext constraintProvider;
        /// <summary>
        /// Deduplicated minimum-distance pairs; EnterSpacingPhase replaces the list with its
        /// structural subset.
        /// </summary>
        private ArrayList<MinDistanceNodePair> nodePairs;

        /// <summary>
        /// Sized at twice the node count and passed to every Solve call in this class.
        /// </summary>
        private readonly BlockManager solverQueue;

        /// <summary>
        /// Read through Tgmc; together with a zero spacingFactor it decides the flag passed to
        /// solver.LXRa.
        /// </summary>
        private bool allowOverlaps;

        /// <summary>
        /// Must be called before fgLn, because CollectNodePairs reads these lengths only at that
        /// point.
        /// </summary>
        internal void QgLT(IMapper<Edge, double> lengths) {
            preferredEdgeLengths = lengths;
        }

        /// <summary>
        /// Must be set before fgLn; when true, CreateShapeConstraints also builds unconstrained
        /// shape constraints for clusters found by FindClusters.
        /// </summary>
        internal void WgLv(bool enabled) {
          clusterNodes = enabled;
        }

        /// <summary>
        /// Must be set before fgLn; when true, fgLn finds degree-two chains and later iterations
        /// try to keep each chain straight.
        /// </summary>
        internal void SgLU(bool enabled) {
          straightenChains = enabled;
        }

        /// <summary>
        /// fgLn and CollectNodePairs both call sgNB() on this provider, so it has to be set before
        /// fgLn.
        /// </summary>
        public void Agma(LayoutConstraintTranslatorContext provider) {
            constraintProvider = provider;
        }

        public bool Tgmc() {
            return allowOverlaps;
        }

        public void Bgmt(bool allow) {
            allowOverlaps = allow;
        }

        /// <summary>
        /// Stays 0 through None, fgLi and AgLS, ramps linearly to 1 over the first 30 EgLD
        /// iterations, and is 1 in mgLj.
        /// </summary>
        private double spacingFactor = 1;

        internal RgLJ(LayoutGraph graph, IMapper<Node, PointD> positions, IMapper<Node, SizeD?> sizes, IMapper<Node, RectD?> bounds, IMapper<Node, bool> fixedNodes) : base(graph, positions, fixedNodes) {
            groupBoxes = new ArrayList<GroupBox>();
            groupBoxByOwner = new DefaultingHashMap<Node, GroupBox>();
            nodeShapes = new ArrayList<OrganicGraphNode>();
            progressHistory = new ValueHistory(15);
            alignmentConstraints = new ArrayList<IArrangementConstraint>();
            shapeConstraints = new ArrayList<ShapeArrangementConstraint>();
            chains = new List<YList<Node>>();
            shapeContext = new ShapeContext(this);
            nodePairs = new ArrayList<MinDistanceNodePair>();
            // The queue is sized from the node count at construction time.
            solverQueue = new BlockManager(graph.Nodes.Count * 2);
            nodeSizes = sizes;
            nodeBounds = bounds;
        }

        /// <summary>
        /// Collects every constraint that does not depend on simulated positions: the provider's
        /// data goes to the base through gXlm, shape and cluster constraints are built from the
        /// provider's order mapper, then node pairs are collected and chains are optionally found.
        /// </summary>
        internal void fgLn(kgGu layoutData) {
            gXlm(constraintProvider.sgNB());
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
            IMapper<Node, Containment> shapes = constraintProvider.sgNB().GetOrderMapper();
            CreateShapeConstraints(layoutData, grouping, shapes);
            CollectNodePairs();
            if (straightenChains) {
                object rootKey = new object();
                // A null key excludes group nodes, nodes inside a substructure and nodes with
                // their own Containment from chains. Other nodes are keyed by their parent group,
                // and nodes whose parent is null share rootKey, so FindChains joins only
                // neighbours with the same parent.
                IMapper<Node, object> chainKeys = Mappers.FromDelegate<Node, object>(
                    node => grouping.IsGroupNode(node) || layoutData.IsInSubstructure(node) || shapes?[node] != null ? null : (grouping.GetParent(node) ?? rootKey),
                    null);
                // FindChains keeps chains of any length here; ExtendChains then adds one outer
                // neighbour per end and drops results shorter than three nodes.
                chains = ExtendChains(grouping, FindChains(layoutGraph, chainKeys, 1));
            }
        }

        // returns the other neighbor of a node of degree two
        private Node GetOtherNeighbor(Node neighbor, Node node) {
            // Requires a node with exactly two edges. The cursor starts at the first edge, and if
            // that edge leads back to the given neighbour it moves to the second one. For a chain
            // a-b-c at node b with neighbour a, the result is c.
            ICursor<Edge> edges = node.GetEdgeCursor();
            if (edges.Current.Opposite(node) == neighbor) {
                edges.Next();
            }
            return edges.Current.Opposite(node);
        }

        // groups the nodes into chains of degree two nodes that share the same key,
        // the chains follow the path through the nodes
        private ArrayList<YList<Node>> FindChains(LayoutGraph graph, IMapper<Node, object> chainKeys, int minLength) {
            // Each node is visited once. Only unvisited degree-two nodes with a non-null key start
            // a chain, which then grows in both directions from that seed.
            ArrayList<YList<Node>> result = new ArrayList<YList<Node>>();
            // Marks nodes already placed in a chain, or already tried as a seed, so that no node
            // ends up in two chains.
            IMapper<Node, bool> visited = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
            foreach (Node node in graph.Nodes) {
                if (!visited[node] && chainKeys[node] != null) {
                    visited[node] = true;
                    if (node.Degree == 2) {
                        YList<Node> chain = new YList<Node>();
                        chain.Add(node);
                        // The cursor is taken before the first walk; the walk uses
                        // GetOtherNeighbor, which reads its own cursor, so this one still points
                        // at the first edge for the Next() call below.
                        ICursor<Edge> edges = node.GetEdgeCursor();
                        {
                            Node current = edges.Current.Opposite(node);
                            Node next;
                            // Extends at the tail while the next node has degree two, is unvisited
                            // and has the same key object as the current tail. Keys are compared
                            // by reference. In a ring made only of degree-two nodes, the walk
                            // stops when it reaches the seed again, because the seed is already
                            // visited.
                            for (; current.Degree == 2 && !visited[current] && chainKeys[current] != null && chainKeys[current] == chainKeys[chain.Last]; current = next) {
                                next = GetOtherNeighbor(chain.Last, current);
                                chain.AddLast(current);
                                visited[current] = true;
                            }
                        }
                        // Switches to the seed's second edge and grows the chain at its head in
                        // the same way.
                        edges.Next();
                        {
                            Node current = edges.Current.Opposite(node);
                            Node next;
                            for (; current.Degree == 2 && !visited[current] && chainKeys[current] != null && chainKeys[current] == chainKeys[chain.First]; current = next) {
                                next = GetOtherNeighbor(chain.First, current);
                                chain.AddFirst(current);
                                visited[current] = true;
                            }
                        }
                        // Chains shorter than minLength are dropped, but their nodes stay marked
                        // as visited.
                        if (chain.Count >= minLength) {
                            result.Append(chain);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds to each candidate chain the neighbour beyond each end when that neighbour lies in
        /// the same parent group, and keeps only chains that reach at least three nodes.
        /// ApplyChainConstraint depends on this, since it needs two distinct end nodes and at least
        /// one inner node.
        /// </summary>
        private static IList<YList<Node>> ExtendChains(LayoutGraphGrouping grouping, ArrayList<YList<Node>> candidates) {
            List<YList<Node>> result = new List<YList<Node>>();
            for (int i = 0; i < candidates.Size(); i++) {
                YList<Node> chain = candidates.Get(i);
                // if possible, build a longer tip for all chains
                Node before = FindChainExtension(grouping, chain, true);
                Node after = FindChainExtension(grouping, chain, false);
                // check whether we found the same node for both ends
                if ((before == null) || (!before.Equals(after))) {
                    if (before != null) {
                        chain.AddFirst(before);
                    }
                    if (after != null) {
                        chain.Add(after);
                    }
                    if (chain.Count >= 3) {
                        result.Add(chain);
                    }
                }
            }
            return result;
        }

        // finds the neighbor at one end of a chain that lies in the same group as the chain.
        // if there is no such neighbor, null is returned.
        private static Node FindChainExtension(LayoutGraphGrouping grouping, YList<Node> chain, bool atStart) {
            // A one-node chain has no inner neighbour to exclude, so the first or second neighbour
            // from the cursor is taken directly depending on atStart.
            Node first = chain.First;
            Node last = chain.Last;
            if (chain.Count == 1) {
                ICursor<Node> neighbors = first.GetNeighborCursor();
                if (!atStart) {
                    neighbors.Next();
                }
                if (!IsValidExtension(grouping, first, last, neighbors.Current)) {
                    return null;
                }
                return neighbors.Current;
            }
            Node end, inner;
            if (atStart) {
                end = first;
                inner = chain.FirstCell.Next.Info;
            } else {
                end = last;
                inner = chain.LastCell.Previous.Info;
            }
            // Only the first neighbour of the end node that is not the adjacent inner node is
            // checked. If that neighbour fails IsValidExtension the method returns null without
            // looking further.
            foreach (Edge edge in end.Edges) {
                Node neighbor = edge.Opposite(end);
                if (neighbor != inner) {
                    return IsValidExtension(grouping, first, last, neighbor) ? neighbor : null;
                }
            }
            return null;
        }

        private static bool IsValidExtension(LayoutGraphGrouping grouping, Node first, Node last, Node candidate) {
            // A candidate equal to either end node would fold the chain back onto itself. Parents
            // are compared by reference with the parent of the chain's first node.
            return candidate != first && candidate != last && grouping.GetParent(candidate) == grouping.GetParent(first);
        }

        // checks whether the nodes have no own shape, are not excluded and share the same parent group
        private bool IsClusterable(YList<Node> nodes, IMapper<Node, Containment> shapes, LayoutGraphGrouping grouping, kgGu layoutData) {
            // hasParent separates "no node seen yet" from a node whose parent is null, so nodes
            // with a null parent can still form a cluster. An empty list counts as clusterable.
            Node parent = null;
            bool hasParent = false;
            foreach (Node node in nodes) {
                if (shapes != null && shapes[node] != null) {
                    return false;
                }
                if (layoutData.IsInSubstructure(node)) {
                    return false;
                }
                Node nodeParent = grouping.GetParent(node);
                if (!hasParent) {
                    parent = nodeParent;
                    hasParent = true;
                } else if (nodeParent != parent) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Nodes sharing the same Containment object are put into one constraint. Clustering constraints
        /// are added after the explicit shapes, and only for clusters in which no node has a shape,
        /// none is excluded and all share one parent.
        /// </summary>
        private void CreateShapeConstraints(kgGu layoutData, LayoutGraphGrouping grouping, IMapper<Node, Containment> shapes) {
            // Nodes whose mapped Containment is the same object share one constraint, created the
            // first time that Containment is met.
            if (shapes != null) {
                DefaultingHashMap<Containment, ShapeArrangementConstraint> constraintByShape = new DefaultingHashMap<Containment, ShapeArrangementConstraint>();
                foreach (Node node in layoutGraph.Nodes) {
                    Containment shape = shapes[node];
                    if (shape != null) {
                        ShapeArrangementConstraint constraint = constraintByShape[shape];
                        if (constraint == null) {
                            constraint = CreateShapeConstraint(shape);
                            constraintByShape[shape] = constraint;
                        }
                        constraint.lg84(node);
                    }
                }
                // The map's values are copied into shapeConstraints through an explicit enumerator
                // that is disposed in the finally block.
                var values = constraintByShape.Values.GetEnumerator();
                try {
                    while (values.MoveNext()) {
                        shapeConstraints.Append(values.Current);
                    }
                } finally {
                    values.Dispose();
                }
            }

            if (clusterNodes) {
                // Candidate clusters come from substructures and from rings of degree-two nodes;
                // IsClusterable filters out any that would clash with explicit shapes,
                // substructure nodes or group boundaries.
                ArrayList<YList<Node>> clusters = FindClusters();
                ArrayList<YList<Node>> accepted = new ArrayList<YList<Node>>();
                // remove those groups that don't seem to be clustered well enough
                for (int i = 0; i < clusters.Size(); i++) {
                    YList<Node> cluster = clusters.Get(i);
                    if (IsClusterable(cluster, shapes, grouping, layoutData)) {
                        accepted.Append(cluster);
                    }
                }
                for (int i = 0; i < accepted.Size(); i++) {
                    YList<Node> cluster = accepted.Get(i);
                    // Each accepted cluster gets its own constraint built from an unconstrained
                    // containment. This also goes through CreateShapeConstraint, so its mode has
                    // to match one of the modes handled there.
                    ShapeArrangementConstraint constraint = CreateShapeConstraint(Containment.CreateUnconstrained(true, 1));
                    foreach (Node node in cluster) {
                        constraint.lg84(node);
                    }
                    shapeConstraints.Append(constraint);
                }
            }
        }

        private ArrayList<YList<Node>> FindClusters() {
            // Substructures are kept when they have edges leaving them, or when one substructure
            // covers the whole graph.
            IList<Substructure> substructures = SubstructureAnalyzer.zXpb(layoutGraph, 5, null, null);
            ArrayList<YList<Node>> clusters = new ArrayList<YList<Node>>();
            for (int i = 0; i < substructures.Count; i++) {
                Substructure substructure = substructures[i];
                if (substructure.InterEdges.Count > 0 || substructure.Nodes.Count == layoutGraph.Nodes.Count) {
                    clusters.Append(substructure.Nodes);
                }
            }
            // Rings are looked for only when the graph has several components. A component becomes
            // a cluster when its nodes form a ring of degree-two nodes with at least five members.
            YList<Node>[] cycles = W3.GraphConnectivity.FindConnectedComponents(layoutGraph, null);
            if (cycles.Length > 1) {
                for (int i = 0; i < cycles.Length; i++) {
                    YList<Node> cycle = cycles[i];
                    YList<Node> cycleNodes = GetCycleNodes(cycle);
                    if (cycleNodes != null && cycleNodes.Count >= 5) {
                        clusters.Append(cycleNodes);
                    }
                }
            }
            return clusters;
        }

        // if all nodes of the cycle have degree two, this method returns the nodes of the cycle.
        // otherwise null is returned
        private YList<Node> GetCycleNodes(YList<Node> cycle) {
            // The walk starts at the first node of the component and returns null as soon as it
            // meets a node whose degree is not two.
            if (cycle.First.Degree != 2) {
                return null;
            }
            YList<Node> result = new YList<Node>();
            Node current = cycle.First;
            // Each step leaves the current node by the edge it did not arrive on, and the loop
            // ends on returning to the start node. For a ring a-b-c the body adds a, b and c, and
            // the third step returns to a.
            for (Edge edge = null; current != cycle.First || edge == null; edge = GetOtherEdge(current, edge), current = edge.Opposite(current)) {
                if (current.Degree != 2) {
                    return null;
                }
                result.Add(current);
            }
            return result;
        }

        // returns the first edge that is incident to the node and not the same as the given edge
        private Edge GetOtherEdge(Node node, Edge edge) {
            // With a null edge the first incident edge is returned. Otherwise the first incident
            // edge that is a different object from the given one is returned. The exception is
            // raised when no such edge exists.
            foreach (Edge incident in node.Edges) {
                if (edge == null || incident != edge) {
                    return incident;
                }
            }
            throw new InvalidOperationException("Node is not degree two");
        }

        private void CollectNodePairs() {
            // Separations from the provider come first, and pairs for preferred edge lengths are
            // appended after them; lengths of zero or less add nothing.
            ArrayList<MinDistanceNodePair> pairs = constraintProvider.sgNB().GetSeparations(layoutGraph);
            if (preferredEdgeLengths != null) {
                foreach (Edge edge in layoutGraph.Edges) {
                    double length = preferredEdgeLengths[edge];
                    if (length > 0) {
                        pairs.Append(new MinDistanceNodePair(edge.Source, edge.Target, length));
                    }
                }
            }
            // sort by node indices and larger distances first, so that of duplicate pairs the largest distance is kept
            pairs.StableSort((first, second) => {
                    int bySource = W3.IEnumerableExtensions.Compare(first.sy28.Index, second.sy28.Index);
                    if (bySource != 0) {
                        return bySource;
                    }
                    int byTarget = W3.IEnumerableExtensions.Compare(first.Ty2P.Index, second.Ty2P.Index);
                    return byTarget != 0 ? byTarget : W3.IEnumerableExtensions.Compare(second.Ny2O, first.Ny2O);
                }
            );
            // Equal node pairs are adjacent after sorting, so comparing each pair with the last
            // one kept is enough. Hy2x ignores distances, so only the first and largest distance
            // of each run is kept.
            MinDistanceNodePair previous = null;
            for (int i = 0; i < pairs.Size(); i++) {
                MinDistanceNodePair pair = pairs.Get(i);
                if (!pair.Hy2x(previous)) {
                    previous = pair;
                    nodePairs.Append(previous);
                }
            }
        }

        // only keep those node pairs where at least one node is marked as structural
        private ArrayList<MinDistanceNodePair> FilterStructuralPairs(ArrayList<MinDistanceNodePair> pairs) {
            // Called once, on entering EgLD. Pairs in which neither node has eydn.dgLx set are
            // dropped for the rest of the run.
            ArrayList<MinDistanceNodePair> result = new ArrayList<MinDistanceNodePair>();
            for (int i = 0; i < pairs.Size(); i++) {
                MinDistanceNodePair pair = pairs.Get(i);
                if (IsStructuralPair(pair.sy28, pair.Ty2P)) {
                    result.Append(pair);
                }
            }
            return result;
        }

        private bool IsStructuralPair(Node first, Node second) {
            // Reads the simulation's node info array by node Index, so Ngmx must have been called
            // before this runs.
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            OrganicLayoutCore.OrganicNodeInfo firstInfo = infos[first.Index];
            OrganicLayoutCore.OrganicNodeInfo secondInfo = infos[second.Index];
            return firstInfo.eydn.dgLx || secondInfo.eydn.dgLx;
        }

        private ShapeArrangementConstraint CreateShapeConstraint(Containment shape) {
            // Kg8F and lg8M modes get an EllipsePeripheryPlacer and Wg8f gets a
            // RectangularArrangement. Both cast the shape to RatioContainment, and any other mode
            // throws.
            if (shape.GetMode() == ContainmentMode.Kg8F || shape.GetMode() == ContainmentMode.lg8M) {
                return new EllipsePeripheryPlacer((Containment.RatioContainment) shape, shapeContext);
            }
            if (shape.GetMode() == ContainmentMode.Wg8f) {
                return new RectangularArrangement((Containment.RatioContainment) shape, shapeContext);
            }
            throw new Exception("This given type of shape is not supported");
        }

        private void EnterSpacingPhase() {
            // Raises node temperatures so nodes can move again once spacing starts, resets the
            // periphery shape constraints, and narrows the node pairs to structural ones.
            RaiseTemperatures(simulation.mNTW());
            ResetShapeConstraints();
            nodePairs = FilterStructuralPairs(nodePairs);
        }

        private void UpdatePhase() {
            // The first Run sees iterationCount 0 and stays in None, so it runs Initialize. The
            // second Run enters fgLi and returns before any completion flag is read.
            if (phase == LayoutPhase.None && iterationCount > 0) {
                phase = LayoutPhase.fgLi;
                progressHistory.Clear();
                phaseCompleted = false;
                return;
            }
            if (phaseCompleted) {
                // After fgLi completes, the next phase is AgLS when sequence constraints exist and
                // EgLD otherwise. Entering AgLS only raises temperatures; entering EgLD also runs
                // EnterSpacingPhase.
                if (phase == LayoutPhase.fgLi) {
                    if (hasSequenceConstraints) {
                        phase = LayoutPhase.AgLS;
                        RaiseTemperatures(simulation.mNTW());
                    } else {
                        phase = LayoutPhase.EgLD;
                        EnterSpacingPhase();
                    }
                } else if (phase == LayoutPhase.AgLS) {
                    phase = LayoutPhase.EgLD;
                    EnterSpacingPhase();
                } else if (phase == LayoutPhase.EgLD && spacingIterations > 30) {
                    phase = LayoutPhase.mgLj;
                }
                progressHistory.Clear();
                phaseCompleted = false;
            } else if (phase == LayoutPhase.AgLS && orderingIterations > 30 && orderingIterations > 300) {
                phase = LayoutPhase.EgLD;
                EnterSpacingPhase();
                progressHistory.Clear();
            } else if (phase == LayoutPhase.EgLD && spacingIterations > 30 && spacingIterations > 60) {
                phase = LayoutPhase.mgLj;
                progressHistory.Clear();
            }
        }

        private void ResetShapeConstraints() {
            for (int i = 0; i < shapeConstraints.Size(); i++) {
                ShapeArrangementConstraint constraint = shapeConstraints.Get(i);
                // Only PeripheryShapeConstraint instances are reset; other shape constraints keep
                // their state.
                if (constraint is ShapeArrangementConstraint.PeripheryShapeConstraint resettable) {
                    resettable.DyN9();
                }
            }
        }

        public override void Run() {
            // The progress value is recorded before UpdatePhase, so DgmM's average includes the
            // current step.
            progressHistory.Add(simulation.aNTX());
            UpdatePhase();
            // The spacing factor is updated after the phase change, so a newly entered phase uses
            // its own factor in this same call.
            UpdateSpacingFactor();
            if (phase == LayoutPhase.None) {
                Initialize();
            } else if (phase == LayoutPhase.fgLi) {
                RunIteration();
            } else if (phase == LayoutPhase.AgLS) {
                RunIteration();
                orderingIterations++;
            } else if (phase == LayoutPhase.EgLD) {
                RunIteration();
                spacingIterations++;
            } else if (phase == LayoutPhase.mgLj) {
                // Finish runs exactly once. Later calls in FgLw do no solver work but still count
                // iterations and call oNT5.
                Finish();
                phase = LayoutPhase.FgLw;
            }
            iterationCount++;
            // oNT5 is called with true after every step; RaiseTemperatures calls it with false.
            simulation.oNT5(true);
            CheckConvergence();
        }

        private void CheckConvergence() {
            // Convergence is checked only in fgLi and only after 200 iterations, so the per-node
            // histories in GetStableFraction start filling only then. For example, 100 nodes with
            // 97 stable gives 0.97 and completes the phase.
            if (phase == LayoutPhase.fgLi && iterationCount > 200 && GetStableFraction() >= 0.97) {
                MarkPhaseCompleted();
            }
        }

        internal void TgL6() {
            // Jumps straight to mgLj, so the next Run calls Finish whatever the current phase is.
            phase = LayoutPhase.mgLj;
        }

        private void Initialize() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            ArrayList<IConstraintLayoutNode> shapes = new ArrayList<IConstraintLayoutNode>();
            for (int i = 0; i < infos.Length; i++) {
                OrganicLayoutCore.OrganicNodeInfo info = infos[i];
                // Nodes flagged RydS in the simulation become non-movable shapes for the solver.
                bool movable = !info.RydS;
                OrganicGraphNode shape = new OrganicGraphNode(this, layoutGraph, info, info.mydY, movable);
                shapes.Append(shape);
                nodeShapes.Append(shape);
            }

            // Each group box adds its start and end shapes, plus sgu6 when present, to the shapes
            // handed to the base through xXlE.
            for (int i = 0; i < groupBoxes.Size(); i++) {
                GroupBox box = groupBoxes.Get(i);
                shapes.Append(box.PguF());
                shapes.Append(box.uguf());
                if (box.sgu6 != null) {
                    shapes.Append(box.sgu6);
                }
            }
            xXlE(shapes);
            // gridHandler is set only if SgmG ran with a grid before this point. Its path cost and
            // the base's filter get separate GridCellFilter instances.
            if (gridHandler != null) {
                gridHandler.Pgxw(nodeShapes);
                gridHandler.PathCost = new GridCellFilter(layoutGraph);
                nXli(new GridCellFilter(layoutGraph));
            }
            // Initialize also runs the first solver iteration, so the None phase moves nodes as
            // well.
            RunIteration();
        }

        private void RunIteration() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            // Group box contents are prepared from the current simulated positions before anything
            // is solved.
            PrepareGroupBoxes();
            // Positions are recorded before solving and again afterwards, so the three-entry
            // history in each OrganicGraphNode holds both pre-solve and post-solve positions.
            RecordPositions(false, infos);
            if (phase == LayoutPhase.EgLD) {
                // In EgLD the additional constraints are solved by a separate solver first; the
                // main solver from pXl3 then works on the result.
                ApplyAdditionalConstraints();
            }
            ConstraintLayouter solver = pXl3();
            solver.Solve(solverQueue);
            // The main solver's LXux result is passed to each box's wguk, which decides when a box
            // stops being held at a fixed size.
            UpdateGroupBoxes(infos, solver.LXux());
            RecordPositions(true, infos);
            UpdateTemperatures();
            if (gridHandler != null) {
                gridHandler.SolveConstraints(false);
            }
        }

        private void Finish() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            // The phase is set to mgLj again so that the flags derived from it below (CXRw in
            // ApplyAdditionalConstraints and CNDe) take their final-phase values.
            phase = LayoutPhase.mgLj;
            // Group nodes are fitted to their children before the final solve, and JXlv is set so
            // that Kgm3 can enlarge groups whose content no longer fits.
            ShrinkGroupNodes(infos);
            JXlv = true;
            ApplyAdditionalConstraints();
            pXl3().Solve(solverQueue);
            UpdateTemperatures();
            LayoutGraphGrouping grouping = simulation.rNTd();
            if (grouping != null) {
                // AdjustGroupBounds recurses into nested groups first, so each group is fitted
                // around children that are already final.
                foreach (Node node in grouping.GetChildren(grouping.Root)) {
                    AdjustGroupBounds(grouping, node, infos);
                }
            }
            if (gridHandler != null) {
                gridHandler.Rgxi();
            }
        }

        private void ApplyAdditionalConstraints() {
            // Builds a separate solver over the base's addedWrappers, calling rNwr on each wrapper
            // first. That solver gets the alignment, chain, shape and node-pair constraints, and
            // it is solved straight away.
            if (!HasAdditionalConstraints()) {
                return;
            }
            for (int i = 0; i < addedWrappers.Size(); i++) {
                addedWrappers.Get(i).rNwr();
            }
            ConstraintLayouter solver = new ConstraintLayouter(layoutGraph.Context.LayoutAbortController).QXuP<ConstraintLayoutNodeBase>(addedWrappers);
            if (gridHandler != null) {
                solver.vXRT(new GridCellFilter(layoutGraph));
            }
            // CXRw is switched on only in the final mgLj phase.
            solver.CXRw(phase == LayoutPhase.mgLj);
            for (int i = 0; i < alignmentConstraints.Size(); i++) {
                alignmentConstraints.Get(i).ENDR(solver);
            }
            // The flag for LXRa is true when overlaps are allowed or no spacing is enforced yet;
            // CNDe computes the same flag for the main solver.
            bool needsReducedNodeSizes = Tgmc() || spacingFactor == 0;
            solver.LXRa(needsReducedNodeSizes);
            solver.sXRK(spacingFactor);
            for (int i = 0; i < chains.Count; i++) {
                ApplyChainConstraint(solver, chains[i]);
            }
            for (int i = 0; i < shapeConstraints.Size(); i++) {
                shapeConstraints.Get(i).ng8z(solver);
            }
            ApplyNodePairConstraints(solver);
            solver.Solve(solverQueue);
        }

        private bool HasAdditionalConstraints() {
            return !alignmentConstraints.IsEmpty() || !CollectionUtil.IsNullOrEmpty(chains) || !shapeConstraints.IsEmpty() || !nodePairs.IsEmpty();
        }

        // minimum distance constraints between node pairs
        private void ApplyNodePairConstraints(ConstraintLayouter solver) {
            // Nothing is added while spacingFactor is 0, so pairs act only during EgLD and mgLj.
            if (nodePairs.IsEmpty() || spacingFactor == 0) {
                return;
            }
            for (int i = 0; i < nodePairs.Size(); i++) {
                MinDistanceNodePair pair = nodePairs.Get(i);
                double minDistance = pair.Ny2O;
                // scale the requested distance with the current spacing factor
                minDistance *= spacingFactor;
                // The requested distance gets 1 percent of slack on top of the spacing factor. For
                // example, 20 at factor 0.5 gives 10.1.
                minDistance *= 1.01;
                Node first = pair.sy28;
                Node second = pair.Ty2P;
                OrganicLayoutCore.OrganicNodeInfo firstInfo = ggmg(first);
                OrganicLayoutCore.OrganicNodeInfo secondInfo = ggmg(second);
                // Each node's box is built from its centre (AydM, bydx) plus or minus half of RydP
                // and VydO.
                PointD firstMin = new PointD(firstInfo.AydM - firstInfo.RydP * 0.5, firstInfo.bydx - firstInfo.VydO * 0.5);
                PointD firstMax = new PointD(firstInfo.AydM + firstInfo.RydP * 0.5, firstInfo.bydx + firstInfo.VydO * 0.5);
                PointD secondMin = new PointD(secondInfo.AydM - secondInfo.RydP * 0.5, secondInfo.bydx - secondInfo.VydO * 0.5);
                PointD secondMax = new PointD(secondInfo.AydM + secondInfo.RydP * 0.5, secondInfo.bydx + secondInfo.VydO * 0.5);
                double currentDistance = GetRectangleDistance(firstMin, firstMax, secondMin, secondMax);
                MutableVector2D vector = new MutableVector2D(new PointD(secondInfo.AydM, secondInfo.bydx), new PointD(firstInfo.AydM, firstInfo.bydx));
                double centerDistance = vector.Length();
                vector.Normalize();
                // Scaling the unit vector to the requested gap plus the part of the centre
                // distance taken up by the shapes gives the wanted centre offset. Two 20 by 20
                // nodes with centres 50 apart horizontally have a gap of 30; a gap of 10.1 then
                // yields a vector of length 10.1 + 20 = 30.1.
                vector.Scale(minDistance + (centerDistance - currentDistance));
                double dx = vector.GetX();
                double dy = vector.GetY();
                // The sign of each component picks which node is the source of that axis'
                // constraint, and the magnitude becomes the constraint's distance.
                Node sourceX = dx > 0 ? first : second;
                Node targetX = dx > 0 ? second : first;
                solver.zXR2(cXlM(sourceX), cXlM(targetX), ConstraintOrientation.Horizontal, Math.Abs(dx));
                Node sourceY = dy > 0 ? first : second;
                Node targetY = dy > 0 ? second : first;
                solver.zXR2(cXlM(sourceY), cXlM(targetY), ConstraintOrientation.Vertical, Math.Abs(dy));
            }
        }

        // distance between two rectangles, negative if they overlap
        private static double GetRectangleDistance(PointD firstMin, PointD firstMax, PointD secondMin, PointD secondMax) {
            // On each axis the distance is the gap when the intervals are apart. When they overlap
            // it is a negative penetration, measured toward the side where the first centre lies.
            double distanceX = 0;
            bool overlapX = false;
            if (firstMax.X < secondMin.X) {
                distanceX += Math.Abs(secondMin.X - firstMax.X);
            } else if (firstMin.X > secondMax.X) {
                distanceX += Math.Abs(secondMax.X - firstMin.X);
            } else {
                overlapX = true;
                double firstCenter = firstMin.X + (firstMax.X - firstMin.X) * 0.5;
                double secondCenter = secondMin.X + (secondMax.X - secondMin.X) * 0.5;
                // For example, first X interval [0,10] and second [6,16] have centres 5 and 11, so
                // the value is 6 - 10 = -4.
                distanceX = firstCenter >= secondCenter ? firstMin.X - secondMax.X : secondMin.X - firstMax.X;
            }
            double distanceY = 0;
            bool overlapY = false;
            if (firstMax.Y < secondMin.Y) {
                distanceY += Math.Abs(secondMin.Y - firstMax.Y);
            } else if (firstMin.Y > secondMax.Y) {
                distanceY += Math.Abs(secondMax.Y - firstMin.Y);
            } else {
                overlapY = true;
                double firstCenter = firstMin.Y + (firstMax.Y - firstMin.Y) * 0.5;
                double secondCenter = secondMin.Y + (secondMax.Y - secondMin.Y) * 0.5;
                distanceY = firstCenter >= secondCenter ? firstMin.Y - secondMax.Y : secondMin.Y - firstMax.Y;
            }
            // A negative result comes only when both axes overlap. Penetrations of -4 and -2
            // return -sqrt(20), about -4.47.
            if (overlapX & overlapY) {
                return -Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
            }
            // If only one axis overlaps, its negative value is clamped to zero. For [0,10] and
            // [15,25] on X with Y overlapping, the result is 5.
            distanceX = Math.Max(0.0, distanceX);
            distanceY = Math.Max(0.0, distanceY);
            return Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
        }

        internal OrganicLayoutCore.OrganicNodeInfo ggmg(Node node) {
            // The simulation's info array is indexed by node Index; ShapeContext and the
            // constraint code rely on this lookup.
            return simulation.mNTW()[node.Index];
        }

        // keeps the inner nodes of a nearly straight chain on the line between its end nodes
        private void ApplyChainConstraint(ConstraintLayouter solver, YList<Node> chain) {
            OrganicLayoutCore.OrganicNodeInfo start = ggmg(chain.First);
            OrganicLayoutCore.OrganicNodeInfo end = ggmg(chain.Last);
            // Starts at the most negative double so that the first inner node's deviation always
            // replaces it.
            double maxDeviation = Double.MinValue;
            double chainLength = PointD.Distance(start.AydM, start.bydx, end.AydM, end.bydx);
            double totalSize = 0;
            ArrayList<PointD> projections = new ArrayList<PointD>();
            YList<Node> followers = new YList<Node>();
            PointD startPoint = new PointD(start.AydM, start.bydx);
            PointD endPoint = new PointD(end.AydM, end.bydx);
            foreach (Node node in chain) {
                if (node != chain.First && node != chain.Last) {
                    OrganicLayoutCore.OrganicNodeInfo info = ggmg(node);
                    PointD projection = new PointD(info.AydM, info.bydx).GetProjectionOnSegment(startPoint, endPoint);
                    projections.Append(projection);
                    // If an inner node projects exactly onto an end node, it lies at or beyond
                    // that end, and the whole chain is left unconstrained.
                    if ((projection.X == start.AydM && projection.Y == start.bydx) || (projection.X == end.AydM && projection.Y == end.bydx)) {
                        return;
                    }
                    double deviation = projection.DistanceTo(info.AydM, info.bydx);
                    totalSize += GetDiagonal(node);
                    maxDeviation = Math.Max(maxDeviation, deviation);
                    followers.Add(node);
                }
            }
            // The chain is skipped when an inner node is off the line by more than 20 percent of
            // the chain length, or when the inner nodes' diagonals add up to more than that
            // length. For example, ends at (0,0) and (100,0) with an inner node at (40,8) give a
            // deviation of 8, within the limit of 20.
            if (maxDeviation > 0.2 * chainLength || totalSize > chainLength) {
                return;
            }
            // The last node joins the followers with its current offset, so the solver keeps the
            // whole chain rigid relative to its first node.
            followers.Add(chain.Last);
            projections.Append(endPoint);
            double[] offsetsX = new double[followers.Count];
            double[] offsetsY = new double[followers.Count];
            for (int i = 0; i < projections.Size(); i++) {
                PointD projection = projections.Get(i);
                // Offsets are taken relative to the first node's centre; in the example above they
                // are (40,0) for the inner node and (100,0) for the end node.
                offsetsX[i] = projection.X - start.AydM;
                offsetsY[i] = projection.Y - start.bydx;
            }
            solver.AddRelativePositionConstraints<IConstraintLayoutNode>(cXlM(chain.First), eXle(followers), offsetsX, offsetsY);
        }

        private double GetDiagonal(Node node) {
            ConstraintLayoutNodeBase shape = cXlM(node);
            RectD bounds = shape.CNwD();
            // The solver bounds are widened by the side margins, qNwG and HNwo horizontally and
            // FNwi and ENwQ vertically, as fgml and SNDM also do.
            double width = shape.qNwG() + bounds.Width + shape.HNwo();
            double height = shape.FNwi() + bounds.Height + shape.ENwQ();
            return Math.Sqrt(width * width + height * height);
        }

        private void MarkPhaseCompleted() {
            phaseCompleted = true;
        }

        protected override void WNDu(LayoutGraphGrouping grouping, LayoutGraph graph) {
            base.WNDu(grouping, graph);
            for (int i = 0; i < groupBoxes.Size(); i++) {
                GroupBox box = groupBoxes.Get(i);
                // Boxes with contents attach their start, end and optional sgu6 shapes to the
                // parent shape of their first content node. The cast assumes that parent is an
                // OrganicGraphNode.
                if (box.AguB.tRP != 0) {
                    Node firstNode = box.AguB.First;
                    OrganicGraphNode parentShape = (OrganicGraphNode) cXlM(firstNode).GetParent();
                    if (parentShape != null) {
                        box.uguf().hXum(parentShape);
                        box.PguF().hXum(parentShape);
                        if (box.sgu6 != null) {
                            box.sgu6.hXum(parentShape);
                        }
                    }
                }
            }
        }

        private void UpdateGroupBoxes(OrganicLayoutCore.OrganicNodeInfo[] infos, bool solverResult) {
            for (int i = 0; i < groupBoxes.Size(); i++) {
                GroupBox box = groupBoxes.Get(i);
                // While a box is still FgRy, wguk decides whether to let it go. Once released, its
                // owner's shape gets KNwb(false) and xXuy(false).
                if (box.FgRy && box.wguk(spacingFactor, solverResult, infos)) {
                    box.FgRy = false;
                    if (box.rguc() != null) {
                        OrganicGraphNode ownerShape = (OrganicGraphNode) cXlM(box.rguc());
                        ownerShape.KNwb(false);
                        ownerShape.xXuy(false);
                    }
                }
                OrganicGraphNode shape = (OrganicGraphNode) box.PguF().GetParent();
                if (shape != null) {
                    InsetsD padding = shape.GetInsets();
                    OrganicLayoutCore.OrganicNodeInfo info = shape.NodeInfo;
                    // The parent node takes the box size plus padding, and its centre is put back
                    // from the box corner. For example, jgR7 = 100, ugu4 = 200 and padding 10 on
                    // each side give RydP = 220 and AydM = 100 - 10 + 110 = 200.
                    info.RydP = box.ugu4 + padding.Left + padding.Right;
                    info.VydO = box.fguz + padding.Top + padding.Bottom;
                    info.AydM = box.jgR7 - padding.Left + info.RydP / 2;
                    info.bydx = box.XgRX - padding.Top + info.VydO / 2;
                }
            }
        }

        private void ShrinkGroupNodes(OrganicLayoutCore.OrganicNodeInfo[] infos) {
            for (int i = 0; i < infos.Length; i++) {
                OrganicLayoutCore.OrganicNodeInfo info = infos[i];
                Node node = info.mydY;
                GraphNodeLayoutNodeBase shape = (GraphNodeLayoutNodeBase) cXlM(node);
                // Only shapes for which xXlz() holds and neither MNwa() nor pNwK() holds are
                // fitted to their children.
                if (shape.xXlz() && !shape.MNwa() && !shape.pNwK()) {
                    FitToContent(shape, info);
                }
            }
        }

        private void FitToContent(GraphNodeLayoutNodeBase shape, OrganicLayoutCore.OrganicNodeInfo info) {
            // Uses the solver bounds of the children (SNDM), not their simulated positions.
            // Content at x = 50 with width 100 and padding 10 gives RydP = 120 and AydM = 100.
            RectD content = SNDM(shape.GetChildren());
            InsetsD padding = shape.GetInsets();
            double left = content.X - padding.Left;
            double top = content.Y - padding.Top;
            info.RydP = content.Width + padding.Right + padding.Left;
            info.VydO = content.Height + padding.Bottom + padding.Top;
            info.AydM = left + info.RydP / 2;
            info.bydx = top + info.VydO / 2;
        }

        private void RecordPositions(bool notify, OrganicLayoutCore.OrganicNodeInfo[] infos) {
            for (int i = 0; i < nodeShapes.Size(); i++) {
                if (nodeShapes.Get(i) is OrganicGraphNode shape) {
                    shape.NyWf();
                    if (notify) {
                        OrganicLayoutCore.OrganicNodeInfo info = infos[shape.lXlZ().Index];
                        // After solving, nodes with eydn.dgLx pass their info to eydn.LgLR.LyWv.
                        if (info.eydn.dgLx) {
                            info.eydn.LgLR.LyWv(info);
                        }
                    }
                }
            }
        }

        private void UpdateTemperatures() {
            for (int i = 0; i < nodeShapes.Size(); i++) {
                // Lowers node temperatures based on the last recorded moves; see FyW0.
                nodeShapes.Get(i)?.FyW0();
            }
        }

        protected override void ENDR(ConstraintLayouter solver, IArrangementConstraint constraint) {
            // layer constraints are ignored during the first phases
            if (phase < LayoutPhase.AgLS && IsLayerConstraint(constraint)) {
                return;
            }
            // Constraints whose eNwL() is 9 are never applied through this override.
            if (constraint.eNwL() != 9) {constraint.ENDR(solver);}
        }

        private void UpdateSpacingFactor() {
            if (phase == LayoutPhase.None) {
                // No spacing in None and fgLi. AgLS has no branch here and keeps the 0 left by
                // fgLi.
                spacingFactor = 0;
            } else if (phase == LayoutPhase.fgLi) {
                spacingFactor = 0;
            } else if (phase == LayoutPhase.EgLD) {
              if (spacingIterations <= 30) {
                // The factor is set before the iteration counter goes up, so the first EgLD
                // iteration uses 0, the sixteenth uses 15/30 = 0.5, and the thirty-first reaches
                // 1.
                spacingFactor = spacingIterations / 30.0;
              } else {
                spacingFactor = 1.0;
              }
            } else if (phase == LayoutPhase.mgLj) {
                spacingFactor = 1;
            }
        }

        protected override void CNDe(ConstraintLayouter solver) {
            // Gives the main solver the same overlap flag and spacing factor as the additional
            // solver. It also adds a size adjuster that calls back into Kgm3, and enables CXRw
            // only after Finish has set JXlv in mgLj.
            base.CNDe(solver);
            solver.LXRa((Tgmc() || spacingFactor == 0));
            solver.sXRK(spacingFactor);
            solver.rXRq(new SizeAdjuster(this));
            solver.CXRw(JXlv && phase == LayoutPhase.mgLj);
        }

        internal SizeD Kgm3(IConstraintLayoutNode shape, double width, double height, RectD? contentBounds) {
            // Only MNwa shapes are adjusted, and only once JXlv is set and content bounds are
            // known. All other sizes pass through unchanged.
            if (shape.MNwa() && JXlv && contentBounds.HasValue) {
                OrganicGraphNode nodeShape = (OrganicGraphNode) shape;
                InsetsD padding = shape.GetInsets();
                double innerWidth = width - padding.Left - padding.Right;
                double innerHeight = height - padding.Top - padding.Bottom;
                // The 0.001 tolerance keeps rounding from triggering growth. With width 100 and
                // padding 10 on each side, the inner width is 80; content 85 wide yields width
                // 105, and the shape's KNwb and xXuy are switched off.
                if (contentBounds.Value.Width > innerWidth + 0.001 || contentBounds.Value.Height > innerHeight + 0.001) {
                    nodeShape.KNwb(false);
                    nodeShape.xXuy(false);
                    innerWidth = Math.Max(innerWidth, contentBounds.Value.Width);
                    innerHeight = Math.Max(innerHeight, contentBounds.Value.Height);
                    return new SizeD(innerWidth + padding.Right + padding.Left, innerHeight + padding.Top + padding.Bottom);
                }
            }
            return new SizeD(width, height);
        }

        // fraction of the nodes whose distance to the barycenter hardly changes anymore
        private double GetStableFraction() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            for (int i = 0; i < infos.Length; i++) {
                OrganicLayoutCore.OrganicNodeInfo info = infos[i];
                // The barycenter vector is divided by the length of pNT2() to get a mean position.
                OrganicLayoutCore.Vector3D barycenter = simulation.QNJz();
                double count = simulation.pNT2().Length;
                double dx = info.AydM - barycenter.Vyd7 / count;
                double dy = info.bydx - barycenter.KydX / count;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // Each node's 10-entry history of distance changes is created on first use, and
                // zgLO keeps the previous distance for the next difference.
                if (info.eydn.mgLr == null) {
                    info.eydn.mgLr = new ValueHistory(10);
                }
                double change = distance - info.eydn.zgLO;
                info.eydn.mgLr.Add(change);
                info.eydn.zgLO = distance;
            }
            int stableCount = 0;
            for (int i = 0; i < infos.Length; i++) {
                // A node counts as stable when its last recorded changes add up to at most 10 in
                // absolute value.
                if (Math.Abs(infos[i].eydn.mgLr.Sum()) <= 10) {
                    stableCount++;
                }
            }
            return (double)stableCount / infos.Length;
        }

        private bool IsLayerConstraint(IArrangementConstraint constraint) {
            int type = constraint.eNwL();
            // Types 5 and 11 are treated as layer constraints, so ENDR skips them before AgLS.
            return type == 5 || type == 11;
        }

        /// <summary>
        /// This measures the current simulated positions with the CurrentSize size plus margins. SNDM
        /// measures the solver bounds instead. Shapes for which MNw8 is set are skipped in both.
        /// </summary>
        internal RectD fgml(ArrayList<IConstraintLayoutNode> shapes) {
            double minX = Double.MaxValue;
            double maxX = Double.MinValue;
            double minY = Double.MaxValue;
            double maxY = Double.MinValue;
            for (int i = 0; i < shapes.Size(); i++) {
                // Shapes that are not OrganicGraphNode instances, such as group box shapes, do not
                // contribute to the bounds.
                if (shapes.Get(i) is OrganicGraphNode shape) {
                    OrganicLayoutCore.OrganicNodeInfo info = shape.NodeInfo;
                    if (shape.MNw8()) {
                        continue;
                    }
                    // Bounds come from the simulated centre and CurrentSize plus the side margins,
                    // not from the cached solver bounds.
                    minX = Math.Min(info.AydM - shape.CurrentSize.Width / 2 - shape.qNwG(), minX);
                    maxX = Math.Max(info.AydM + shape.CurrentSize.Width / 2 + shape.HNwo(), maxX);
                    minY = Math.Min(info.bydx - shape.CurrentSize.Height / 2 - shape.FNwi(), minY);
                    maxY = Math.Max(info.bydx + shape.CurrentSize.Height / 2 + shape.ENwQ(), maxY);
                }
            }
            double width = maxX - minX;
            double height = maxY - minY;
            return new RectD(minX, minY, width, height);
        }

        protected override RectD SNDM(ArrayList<IConstraintLayoutNode> shapes) {
            double minX = Double.MaxValue;
            double maxX = Double.MinValue;
            double minY = Double.MaxValue;
            double maxY = Double.MinValue;
            for (int i = 0; i < shapes.Size(); i++) {
                if (shapes.Get(i) is OrganicGraphNode shape) {
                    if (shape.MNw8()) {
                        continue;
                    }
                    // Bounds come from CNwD plus the side margins, so FitToContent and CNwD see
                    // what the solver last placed.
                    RectD bounds = shape.CNwD();
                    minX = Math.Min(bounds.X - shape.qNwG(), minX);
                    maxX = Math.Max(bounds.X + bounds.Width + shape.HNwo(), maxX);
                    minY = Math.Min(bounds.Y - shape.FNwi(), minY);
                    maxY = Math.Max(bounds.Y + bounds.Height + shape.ENwQ(), maxY);
                }
            }
            double width = maxX - minX;
            double height = maxY - minY;
            return new RectD(minX, minY, width, height);
        }

        private RectD GetContentBounds(YList<Node> nodes) {
            // Measures children at their simulated positions; AdjustGroupBounds uses it to fit
            // groups in Finish.
            return fgml(eXle(nodes));
        }

        public override void xNDx(YList<Node> nodes, ConstraintOrientation orientation) {
            alignmentConstraints.Append(new AlignmentConstraint(this, nodes, orientation));
        }

        public override void xNDx(YList<Node> nodes, ConstraintOrientation orientation, double distance) {
            alignmentConstraints.Append(new AlignmentWithDistanceConstraint(this, nodes, orientation, distance));
        }

        public override void IND8(YList<Node> nodes, ConstraintOrientation orientation) {
            // Sequences of zero or one node are ignored. This also keeps SequenceConstraint from
            // allocating a distances array of negative length.
            if (nodes.Count <= 1) {
                return;
            }
            registeredConstraints.Append(new SequenceConstraint(this, nodes, orientation));
            hasSequenceConstraints = true;
        }

        public void ugmR(Node owner, YList<Node> nodes, double x, double y, double width, double height) {
            // Empty node lists are ignored. The box is created in its fixed state and registered
            // under its owner, which is null when called through lNDP.
            if (nodes.tRP == 0) {
                return;
            }
            GroupBox box = new GroupBox(owner, layoutGraph, nodes, x, y, width, height, true);
            box.dgub(x, y, width, height);
            groupBoxes.Append(box);
            groupBoxByOwner[owner] = box;
            registeredConstraints.Append(new GroupBoxConstraint(this, box));
        }

        public override void lNDP(YList<Node> nodes, double x, double y, double width, double height) {
            ugmR(null, nodes, x, y, width, height);
        }

        public override void lNDP(YList<Node> nodes, double width, double height) {
            if (nodes.tRP == 0) {
                return;
            }
            // Boxes created here get a BoxConstraint and no owner entry, so AdjustGroupBounds
            // never finds them.
            GroupBox box = new GroupBox(layoutGraph, nodes, width, height);
            groupBoxes.Append(box);
            registeredConstraints.Append(new BoxConstraint(this, box));
        }

        public override void GNDO() {
        }

        private void AdjustGroupBounds(LayoutGraphGrouping grouping, Node group, OrganicLayoutCore.OrganicNodeInfo[] infos) {
            ILinkedItemEnumerable<Node> children = grouping.GetChildren(group);
            // Groups without children keep their bounds.
            if (children == null || children.Count == 0) {
                return;
            }
            foreach (Node child in children) {
                if (grouping.IsGroupNode(child)) {
                    AdjustGroupBounds(grouping, child, infos);
                }
            }
            // inner groups may have been resized
            GroupBox box = groupBoxByOwner[group];
            // A group is refitted when it has no box and is marked dgLx, or when its box is no
            // longer held at a fixed size.
            if (box == null && infos[group.Index].eydn.dgLx || box != null && !box.FgRy) {
                RectD content = GetContentBounds(children.ToYList());
                OrganicGraphNode shape = (OrganicGraphNode) cXlM(group);
                SizeD minimumSize = shape.GetMinimumSize();
                InsetsD padding = shape.GetInsets();
                OrganicLayoutCore.OrganicNodeInfo info = infos[group.Index];
                // prefer original padding insets
                double width = Math.Max(content.Width + padding.Left + padding.Right, minimumSize.Width);
                double height = Math.Max(content.Height + padding.Bottom + padding.Top, minimumSize.Height);
                double left = content.X - padding.Left;
                double right = content.X + content.Width + padding.Right;
                double top = content.Y - padding.Top;
                double bottom = content.Y + content.Height + padding.Bottom;
                double currentLeft = info.AydM - info.RydP * 0.5;
                double currentRight = info.AydM + info.RydP * 0.5;
                double currentTop = info.bydx - info.VydO * 0.5;
                double currentBottom = info.bydx + info.VydO * 0.5;
                double extraWidth = info.RydP - width;
                double extraHeight = info.VydO - height;
                double spaceLeft = left - currentLeft;
                double spaceRight = currentRight - right;
                double spaceTop = top - currentTop;
                double spaceBottom = currentBottom - bottom;
                double offsetX;
                double offsetY;
                // The extra width is split to shrink toward the content. Current [0,200] with
                // needed [30,130] gives extra 100, spaceLeft 30 and spaceRight 70, so offsetX =
                // min(30,50) = 30 and the bounds become [30,130].
                if (spaceLeft < spaceRight) {
                    offsetX = Math.Min(spaceLeft, extraWidth * 0.5);
                } else {
                    // Otherwise the right side is trimmed first. With spaceLeft 70 and spaceRight
                    // 30, rightOffset = 30 and offsetX = 70, so the bounds become [70,170].
                    double rightOffset = Math.Min(spaceRight, extraWidth * 0.5);
                    offsetX = extraWidth - rightOffset;
                }
                left = currentLeft + offsetX;
                if (spaceTop < spaceBottom) {
                    offsetY = Math.Min(spaceTop, extraHeight * 0.5);
                } else {
                    double bottomOffset = Math.Min(spaceBottom, extraHeight * 0.5);
                    offsetY = extraHeight - bottomOffset;
                }
                top = currentTop + offsetY;
                MutableRectangle bounds = new MutableRectangle(left, top, width, height);
                // Bounds also grow to cover the box's sgu6 shape bounds widened by the padding.
                if (box != null && box.sgu6 != null) {
                    IRectangle boxBounds = new MutableRectangle(box.sgu6.shapeBounds.X - padding.Left, box.sgu6.shapeBounds.Y - padding.Top, box.sgu6.shapeBounds.Width + padding.Left + padding.Right, box.sgu6.shapeBounds.Height + padding.Top + padding.Bottom);
                    RectangleOps.SetToUnion(bounds, boxBounds, bounds);
                }
                // The result goes both into CurrentSize and into the node info's size and centre.
                shape.CurrentSize = new SizeD(bounds.Width, bounds.Height);
                info.RydP = bounds.Width;
                info.VydO = bounds.Height;
                info.AydM = bounds.X + info.RydP * 0.5;
                info.bydx = bounds.Y + info.VydO * 0.5;
            }
        }

        public bool DgmM(double threshold, long iteration, long maxIterations) {
            // Completion is reported when aNTX() reaches the threshold or the iteration limit is
            // hit, but that only lets UpdatePhase move on. The method returns true only after
            // Finish has led to FgLw, so callers keep calling Run until then.
            if (simulation.aNTX() <= threshold || iteration >= maxIterations) {
                MarkPhaseCompleted();
            }
            if (progressHistory.IsFull() && progressHistory.Average() < 20) {
                MarkPhaseCompleted();
            }
            return phase == LayoutPhase.FgLw;
        }

        public void Ngmx(IOrbitContext model) {
            // The simulation must be set first, because CreateGroupBoxes asks it through JNTy
            // which group nodes to box.
            simulation = model;
            InitializeGrid();
            PrepareGroups();
        }

        // invoked on each node force calculation
        internal void qgm8(OrganicLayoutCore.OrganicNodeInfo info, OrganicLayoutCore.Vector3D force) {
            if (AgmI != null) {
                // Only adds grid forces when a grid with fixed cells was found.
                ApplyGridForces(info, force);
            }
        }

        private void InitializeGrid() {
            // Requires a layout grid on the graph and at least one node with a non-dynamic cell
            // descriptor.
            if (GraphPathHelpers.GetLayoutGrid(layoutGraph) == null) {
                return;
            }
            if (!HasFixedGridCells()) {
                return;
            }
            AgmI = LgxW.jgx2(layoutGraph);
        }

        private bool HasFixedGridCells() {
            // Returns true as soon as one node has a descriptor that is not dynamic.
            IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = layoutGraph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            if (cellDescriptors == null) {
                return false;
            }
            foreach (Node node in layoutGraph.Nodes) {
                if (cellDescriptors[node] != null && !cellDescriptors[node].IsDynamic) {
                    return true;
                }
            }
            return false;
        }
        
        private void PrepareGroups() {
            CreateGroupBoxes();
        }

        private void CreateGroupBoxes() {
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
            foreach (Node node in layoutGraph.Nodes) {
                // Only group nodes accepted by the simulation's JNTy get a box.
                if (grouping.IsGroupNode(node) && simulation.JNTy(node)) {
                    InsetsD padding = GetGroupPadding(node);
                    double width = node.Layout.Width;
                    double height = node.Layout.Height;
                    double x = node.Layout.CenterX - width / 2;
                    double y = node.Layout.CenterY - height / 2;
                    YList<Node> children = grouping.GetChildren(node).ToYList();
                    // The box is the node's layout rectangle minus its padding. A 200 by 100 node
                    // centred at (100,50) with padding 10 on each side gives a box at (10,10) of
                    // size 180 by 80.
                    ugmR(node, children, x + padding.Left, y + padding.Top, width - padding.Left - padding.Right, height - padding.Bottom - padding.Top);
                }
            }
        }

        internal void SgmG() {
            if (AgmI != null) {
                // Grid edges and cells must be set up before the group boxes are synced;
                // MarkGridEdges also creates gridHandler.
                MarkGridEdges();
            }
            SyncGroupBoxes();
        }

        private void SyncGroupBoxes() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            for (int i = 0; i < groupBoxes.Size(); i++) {
                GroupBox box = groupBoxes.Get(i);
                box.Dgua(infos);
                // Boxes without VgR5 are synced through ugu9; boxes with VgR5 through kgut, using
                // the simulation's barycenter.
                if (!box.VgR5) {
                    box.ugu9(infos);
                } else {
                    box.kgut(infos, simulation.QNJz());
                }
            }
        }

        private void PrepareGroupBoxes() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            for (int i = 0; i < groupBoxes.Size(); i++) {
                GroupBox box = groupBoxes.Get(i);
                // Only boxes without VgR5 are prepared before each solve.
                if (!box.VgR5) {
                    box.SguI(infos, simulation.QNJz());
                }
            }
        }

        private void MarkGridEdges() {
            OrganicEdgeType[] edgeTypes = simulation.INTg();
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            foreach (Edge edge in layoutGraph.Edges) {
                AgLu sourceData = infos[edge.Source.Index].eydn;
                AgLu targetData = infos[edge.Target.Index].eydn;
                // An edge whose end nodes differ in FgLe or zgLM crosses cells and is typed vgRn.
                if (sourceData.FgLe != targetData.FgLe || sourceData.zgLM != targetData.zgLM) {
                    edgeTypes[edge.Index] = OrganicEdgeType.vgRn;
                }
            }
            AssignGridCells(infos);
        }

        private void AssignGridCells(OrganicLayoutCore.OrganicNodeInfo[] infos) {
            // A new handler is built on each call, replacing any earlier one.
            gridHandler = new cgxQ(simulation, this);
            gridHandler.Initialize();
            IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = layoutGraph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            foreach (Node node in layoutGraph.Nodes) {
                // Nodes flagged RydS are not placed into grid cells.
                if (infos[node.Index].RydS) {
                    continue;
                }
                LayoutGrid.CellDescriptor descriptor = cellDescriptors?[node];
                if (descriptor is { IsDynamic: false }) {
                    OrganicLayoutCore.OrganicNodeInfo info = infos[node.Index];
                    LayoutGraphGrouping grouping = simulation.rNTd();
                    // Only top-level nodes, or all nodes when there is no grouping, are added to
                    // their fixed cell.
                    if (grouping == null || grouping.GetParent(info.mydY) == grouping.Root) {
                        ((LgxW.NodeGridCell) gridHandler.GetCell(info.eydn.FgLe, info.eydn.zgLM)).cyyV(info);
                    }
                }
            }
        }

        private void ApplyGridForces(OrganicLayoutCore.OrganicNodeInfo info, OrganicLayoutCore.Vector3D force) {
            int column = info.eydn.zgLM;
            int row = info.eydn.FgLe;
            // A movable node with both a row and a column is pushed away from its cell borders.
            // Other nodes fall through to the neighbour-cell forces below.
            if (!info.RydS && column != -1 && row != -1) {
                OrganicLayoutCore.OrganicNodeInfo leftBorder = AgmI.TgxA(column);
                OrganicLayoutCore.OrganicNodeInfo rightBorder = AgmI.TgxA(column + 1);
                OrganicLayoutCore.OrganicNodeInfo topBorder = AgmI.LgxE(row);
                OrganicLayoutCore.OrganicNodeInfo bottomBorder = AgmI.LgxE(row + 1);
                LayoutGrid.Row rowInfo = AgmI.egxo[row];
                LayoutGrid.Column columnInfo = AgmI.sgxG[column];
                double left = leftBorder.AydM;
                double right = rightBorder.AydM;
                double top = topBorder.bydx;
                double bottom = bottomBorder.bydx;
                double toLeft = info.AydM - left;
                double toTop = info.bydx - top;
                double toRight = right - info.AydM;
                double toBottom = bottom - info.bydx;
                double halfWidth = info.RydP / 2;
                double halfHeight = info.VydO / 2;
                // The push grows as the node nears the border. With the left border at 0, centre
                // at 15, half width 10 and left padding 10, toLeft is 15 < 20, so 400 - 225 = 175
                // is added to Vyd7.
                if (toLeft < columnInfo.LeftPadding + halfWidth) {
                    double limit = (columnInfo.LeftPadding + halfWidth) * (columnInfo.LeftPadding + halfWidth);
                    force.Vyd7 += Math.Abs(limit - toLeft * toLeft);
                }
                if (toRight < columnInfo.RightPadding + halfWidth) {
                    double limit = (columnInfo.RightPadding + halfWidth) * (columnInfo.RightPadding + halfWidth);
                    force.Vyd7 -= Math.Abs(limit - toRight * toRight);
                }
                if (toTop < rowInfo.TopPadding + halfHeight) {
                    double limit = (rowInfo.TopPadding + halfHeight) * (rowInfo.TopPadding + halfHeight);
                    force.KydX += Math.Abs(limit - toTop * toTop);
                }
                if (toBottom < rowInfo.BottomPadding + halfHeight) {
                    double limit = (rowInfo.BottomPadding + halfHeight) * (rowInfo.BottomPadding + halfHeight);
                    force.KydX -= Math.Abs(limit - toBottom * toBottom);
                }
                return;
            }
            if (row != -1) {
                // For each column, nodes of the cell in this row and of the cell in the row above
                // push on this node.
                for (int j = 0; j < AgmI.YgxP; j++) {
                    if (row < AgmI.VgxO) {
                        ApplyRowForces(info, AgmI.Dgxx[row][j], force, true);
                    }
                    if (row > 0) {
                        ApplyRowForces(info, AgmI.Dgxx[row - 1][j], force, false);
                    }
                }
            }
            // Nodes without a column get no column forces.
            if (column == -1) {
                return;
            }
            for (int i = 0; i < AgmI.VgxO; i++) {
                if (column < AgmI.YgxP) {
                    ApplyColumnForces(info, AgmI.Dgxx[i][column], force, true);
                }
                if (column > 0) {
                    ApplyColumnForces(info, AgmI.Dgxx[i][column - 1], force, false);
                }
            }
        }

        private void ApplyRowForces(OrganicLayoutCore.OrganicNodeInfo info, ArrayList<OrganicLayoutCore.OrganicNodeInfo> others, OrganicLayoutCore.Vector3D force, bool below) {
            // The border is the top border of the row held in info.eydn.FgLe.
            double border = AgmI.LgxE(info.eydn.FgLe).bydx;
            for (int i = 0; i < others.Size(); i++) {
                OrganicLayoutCore.OrganicNodeInfo other = others.Get(i);
                double halfHeight = other.VydO / 2;
                double distance = below ? other.bydx - border : border - other.bydx;
                double padding = below ? AgmI.egxo[other.eydn.FgLe].TopPadding : AgmI.egxo[other.eydn.FgLe].BottomPadding;
                // A neighbour counts when its centre lies closer to the border than its half
                // height plus padding. Border 100, centre 105, half height 10 and top padding 5
                // give distance 5 < 15, so Vector3D KydX is changed by 25.
                if (distance < halfHeight + padding) {
                    force.KydX -= Math.Abs(distance * distance) * (below ? 1 : -1);
                }
            }
        }

        private void ApplyColumnForces(OrganicLayoutCore.OrganicNodeInfo info, ArrayList<OrganicLayoutCore.OrganicNodeInfo> others, OrganicLayoutCore.Vector3D force, bool right) {
            // Mirrors ApplyRowForces horizontally, using the left border of the column in
            // info.eydn.zgLM and the column paddings.
            double border = AgmI.TgxA(info.eydn.zgLM).AydM;
            for (int i = 0; i < others.Size(); i++) {
                OrganicLayoutCore.OrganicNodeInfo other = others.Get(i);
                double halfWidth = other.RydP / 2;
                double distance = right ? other.AydM - border : border - other.AydM;
                double padding = right ? AgmI.sgxG[other.eydn.zgLM].LeftPadding : AgmI.sgxG[other.eydn.zgLM].RightPadding;
                if (distance < halfWidth + padding) {
                    force.Vyd7 -= Math.Abs(distance * distance) * (right ? 1 : -1);
                }
            }
        }

        internal void FgmT() {
            OrganicLayoutCore.OrganicNodeInfo[] infos = simulation.mNTW();
            if (AgmI != null) {
                // The grid model gets the node infos, the simulation's random source and its
                // grouping through agxX.
                AgmI.agxX(infos, simulation.zNT7(), simulation.rNTd());
            }
            AssignComponents(infos);
        }

        private void AssignComponents(OrganicLayoutCore.OrganicNodeInfo[] infos) {
            IMapper<Node, int> componentIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            // Component ids are written into each node's eydn.lgLo only when the graph has more
            // than one component; otherwise RgmH returns true for every pair.
            if (W3.GraphConnectivity.FindConnectedComponents(layoutGraph, componentIds).Length > 1) {
                hasSeveralComponents = true;
                foreach (Node node in layoutGraph.Nodes) {
                    infos[node.Index].eydn.lgLo = componentIds[node];
                }
            }
        }

        internal void TgmU() {
            if (AgmI != null) {
                AgmI.JgxY();
            }
        }

        internal bool Hgmn(Node node) {
            return AgmI != null && AgmI.BgxM.JYr(node);
        }

        // prevents interactions between distant nodes of disconnected subgraphs
        internal bool RgmH(OrganicLayoutCore.OrganicNodeInfo first, OrganicLayoutCore.OrganicNodeInfo second) {
            if (!hasSeveralComponents) {
                return true;
            }
            int firstComponent = first.eydn.lgLo;
            int secondComponent = second.eydn.lgLo;
            // Nodes of different components interact only when their centres are close on both
            // axes. Two 30 wide nodes allow a horizontal distance of up to 60/1.5 = 40, so centres
            // 50 apart do not interact.
            return firstComponent == secondComponent || (!(Math.Abs(first.AydM - second.AydM) > (first.RydP + second.RydP) / 1.5) && !(Math.Abs(first.bydx - second.bydx) > (first.VydO + second.VydO) / 1.5));
        }

        private void RaiseTemperatures(OrganicLayoutCore.OrganicNodeInfo[] infos) {
            for (int i = 0; i < infos.Length; i++) {
                OrganicLayoutCore.OrganicNodeInfo info = infos[i];
                // Each node's Hyde becomes at least a quarter of eydn.ngL8. For example, ngL8 = 4
                // and Hyde = 0.5 give 1.0, with Jydv = 0.5 and LydU = 0.25.
                double temperature = Math.Max(info.eydn.ngL8 * 0.25, info.Hyde);
                double change = temperature - info.Hyde;
                info.Jydv = change;
                info.LydU = change * change;
                info.Hyde = temperature;
            }
            // The changes are visible to the simulation only during this oNT5(false) call and are
            // cleared right after it.
            simulation.oNT5(false);
            for (int i = 0; i < infos.Length; i++) {
                infos[i].Jydv = 0.0;
                infos[i].LydU = 0.0;
            }
        }

        private InsetsD GetGroupPadding(Node group) {
            IMapper<Node, InsetsD?> paddings = layoutGraph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
            GroupBoundsCalculator calculator = new GroupBoundsCalculator();
            InsetsD? padding = paddings?[group];
            // Falls back to the default padding of a GroupBoundsCalculator when the graph gives no
            // padding for this group.
            if (!padding.HasValue) {
                InsetsD defaultPadding = calculator.DefaultPadding;
                return new InsetsD(defaultPadding.Left, defaultPadding.Top, defaultPadding.Right, defaultPadding.Bottom);
            }
            return padding.Value;
        }
        private class AlignmentWithDistanceConstraint : IArrangementConstraint {
            private readonly YList<Node> nodes;
            private readonly ConstraintOrientation orientation;
            private readonly double distance;
            private readonly RgLJ algorithm;
            public AlignmentWithDistanceConstraint(RgLJ owner, YList<Node> constrainedNodes, ConstraintOrientation direction, double spacing) {
                algorithm = owner;
                nodes = constrainedNodes;
                orientation = direction;
                distance = spacing;
            }
            public void ENDR(ConstraintLayouter solver) {
                solver.yXRY(algorithm.eXle(nodes), orientation, distance);
            }
            /// <summary>
            /// Returns 11, which IsLayerConstraint counts as a layer constraint.
            /// </summary>
            public int eNwL() {
                return 11;
            }
        }
        /// <summary>
        /// Solver shape for one graph node. It reads its centre and size from the shared
        /// OrganicNodeInfo, writes solver results back there, and adjusts the node's temperature
        /// from its recent moves.
        /// </summary>
        internal class OrganicGraphNode : GraphNodeLayoutNodeBase {
            private readonly SizeD originalSize;
            internal SizeD CurrentSize;
            internal OrganicLayoutCore.OrganicNodeInfo NodeInfo;
            /// <summary>
            /// Holds at most three positions, added twice per iteration by RecordPositions.
            /// </summary>
            private readonly YList<PointD> recentPositions;
            private readonly RgLJ algorithm;
            /// <summary>
            /// NaN until the first full three-position history has been evaluated, which stops the
            /// first evaluation from changing the temperature.
            /// </summary>
            private double lastDirection = double.NaN;
            internal OrganicGraphNode(RgLJ owner, LayoutGraph graph, OrganicLayoutCore.OrganicNodeInfo info, Node node, bool movable) : base(graph, node, movable) {
                algorithm = owner;
                NodeInfo = info;
                recentPositions = new YList<PointD>();
                SizeD? size = algorithm.nodeSizes[node];
                originalSize = size.HasValue ? size.GetValueOrDefault() : new SizeD(0, 0);
                CurrentSize = new SizeD(originalSize.Width, originalSize.Height);
                MXu7 = ComputeMargins(node);
            }

            // margins between the node and its bounds
            private InsetsD ComputeMargins(Node node) {
                // Margins stay zero when no bounds are given. Centre (50,50), size 20 by 20 and
                // bounds (30,35,50,40) give left 10, top 5, right 20 and bottom 15.
                if (algorithm.nodeBounds == null || !algorithm.nodeBounds[node].HasValue) {
                    return new InsetsD(0, 0, 0, 0);
                }
                RectD bounds = algorithm.nodeBounds[node].Value;
                PointD center = algorithm.gXlU[node];
                double top = center.Y - originalSize.Height / 2 - bounds.Y;
                double left = center.X - originalSize.Width / 2 - bounds.X;
                double bottom = bounds.Y + bounds.Height - (center.Y + originalSize.Height / 2);
                double right = bounds.X + bounds.Width - (center.X + originalSize.Width / 2);
                return new InsetsD(left, top, right, bottom);
            }

            public override bool PNwR() {
                return NodeInfo.eydn.dgLx;
            }

            public override bool ONwe() {
                return NodeInfo.gydm();
            }

            public override RectD CNwD() {
                // The result is cached in TXu2 and only rebuilt when TXu2 is null.
                if (TXu2 == null) {
                    // Shapes where xXlz() is false, and MNwa shapes, use their original size at
                    // the simulated centre.
                    if (!xXlz() || MNwa()) {
                        TXu2 = new RectD(NodeInfo.AydM - originalSize.Width / 2, NodeInfo.bydx - originalSize.Height / 2, originalSize.Width, originalSize.Height);
                    } else {
                        RectD content = algorithm.fgml(GetChildren());
                        InsetsD padding = GetInsets();
                        // Other group shapes grow to cover their content plus padding. With pNwK
                        // they stay centred on the node, otherwise they are anchored at the
                        // content's top-left corner less the padding.
                        double width = Math.Max(NodeInfo.RydP, content.Width + padding.Left + padding.Right);
                        double height = Math.Max(NodeInfo.VydO, content.Height + padding.Top + padding.Bottom);
                        if (pNwK()) {
                            TXu2 = new RectD(NodeInfo.AydM - width / 2, NodeInfo.bydx - height / 2, width, height);
                        } else {
                            TXu2 = new RectD(content.X - padding.Left, content.Y - padding.Top, width, height);
                        }
                    }
                }
                return TXu2.Value;
            }

            public override void CNwj(RectD bounds) {
                // The movement vector in eydn.ggLP is zeroed first, so it ends up holding only
                // this call's displacement.
                OrganicLayoutCore.Vector3D movement = NodeInfo.eydn.ggLP;
                movement.Vyd7 = 0;
                movement.KydX = 0;
                if (!xXlz() || MNwa()) {
                    double centerX = bounds.X + bounds.Width / 2;
                    double centerY = bounds.Y + bounds.Height / 2;
                    // Shapes with pNwK or MNwa keep their centre; the others move to the solver
                    // centre, which is passed through IXlx with 10000.0.
                    if (!pNwK() && !MNwa()) {
                        movement.Vyd7 = centerX - NodeInfo.AydM;
                        movement.KydX = centerY - NodeInfo.bydx;
                        NodeInfo.AydM = ConstraintCollectingStageBase.IXlx(centerX, 10000.0);
                        NodeInfo.bydx = ConstraintCollectingStageBase.IXlx(centerY, 10000.0);
                    }
                } else {
                    double width = ConstraintCollectingStageBase.IXlx(bounds.Width, 10000.0);
                    double height = ConstraintCollectingStageBase.IXlx(bounds.Height, 10000.0);
                    // For group shapes, MNwa keeps the size and pNwK keeps the centre; each part
                    // is written back independently.
                    if (!MNwa()) {
                        CurrentSize = new SizeD(width, height);
                        NodeInfo.RydP = width;
                        NodeInfo.VydO = height;
                    }
                    if (!pNwK()) {
                        double centerX = bounds.X + width / 2;
                        double centerY = bounds.Y + height / 2;
                        movement.Vyd7 = centerX - NodeInfo.AydM;
                        movement.KydX = centerY - NodeInfo.bydx;
                        NodeInfo.AydM = ConstraintCollectingStageBase.IXlx(centerX, 10000.0);
                        NodeInfo.bydx = ConstraintCollectingStageBase.IXlx(centerY, 10000.0);
                    }
                }
            }

            internal void NyWf() {
                recentPositions.Add(new PointD(NodeInfo.AydM, NodeInfo.bydx));
                // Drops one entry whenever a fourth position is added, keeping the history at
                // three entries.
                if (recentPositions.Count > 3) {
                    recentPositions.Pop();
                }
            }

            // adapts the temperature to the direction changes of the last movements
            internal void FyW0() {
                double minTemperature = 0.1;
                // Nodes marked dgLx start each update with zero Jydv and LydU.
                if (NodeInfo.eydn.dgLx) {
                  NodeInfo.Jydv = 0.0;
                  NodeInfo.LydU = 0.0;
                }
                if (recentPositions.Count != 3) {
                    return;
                }
                PointD first = recentPositions[0];
                PointD second = recentPositions[1];
                PointD third = recentPositions[2];
                double dx1 = second.X - first.X;
                double dy1 = second.Y - first.Y;
                double dx2 = third.X - second.X;
                double dy2 = third.Y - second.Y;
                double norm = ConstraintCollectingStageBase.IXlx(Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2)), 1000.0);
                // The direction is the dot product of the two consecutive moves divided by the
                // product of their lengths after IXlx, so reversals give negative values.
                double direction = (dx1 * dx2 + dy1 * dy2) / norm;
                if (!Double.IsNaN(lastDirection) && norm > 0) {
                    double temperature = NodeInfo.Hyde;
                    // Moves in the same sign of direction as last time change the temperature by
                    // 0.4 times the direction, others by 0.2 times it. With Hyde 1.0, direction -1
                    // and last direction -0.5, the temperature drops to 0.6.
                    if (direction * lastDirection > 0) {
                        temperature += 0.4 * direction;
                    } else {
                        temperature += 0.2 * direction;
                    }
                    // Math.Min with Hyde means this step never raises the temperature above its
                    // current value, and Math.Max keeps it at 0.1 or more.
                    temperature = Math.Max(minTemperature, Math.Min(temperature, NodeInfo.Hyde));
                    NodeInfo.Jydv += temperature - NodeInfo.Hyde;
                    NodeInfo.LydU += (temperature - NodeInfo.Hyde) * (temperature - NodeInfo.Hyde);
                    NodeInfo.Hyde = temperature;
                }
                lastDirection = direction;
            }
        }
        private class GroupBoxConstraint : IArrangementConstraint {
            private readonly GroupBox box;
            private readonly RgLJ algorithm;
            internal GroupBoxConstraint(RgLJ owner, GroupBox groupBox) {
                algorithm = owner;
                box = groupBox;
            }
            /// <summary>
            /// Keeps the box contents between the start and end shapes on both axes. When sgu6
            /// exists, cXRL ties it to the two box shapes.
            /// </summary>
            public void ENDR(ConstraintLayouter solver) {
                ArrayList<GroupBox.BoxShape> starts = new ArrayList<GroupBox.BoxShape>();
                ArrayList<GroupBox.BoxShape> ends = new ArrayList<GroupBox.BoxShape>();
                starts.Append(box.PguF());
                ends.Append(box.uguf());
                ArrayList<IConstraintLayoutNode> contents = algorithm.eXle(box.AguB);
                solver.AddSeparationConstraint<GroupBox.BoxShape, IConstraintLayoutNode>(starts, contents, ConstraintOrientation.Horizontal, 0);
                solver.AddSeparationConstraint<IConstraintLayoutNode, GroupBox.BoxShape>(contents, ends, ConstraintOrientation.Horizontal, 0);
                solver.AddSeparationConstraint<GroupBox.BoxShape, IConstraintLayoutNode>(starts, contents, ConstraintOrientation.Vertical, 0);
                solver.AddSeparationConstraint<IConstraintLayoutNode, GroupBox.BoxShape>(contents, ends, ConstraintOrientation.Vertical, 0);
                if (box.sgu6 != null) {
                    solver.cXRL(box.PguF(), box.uguf(), box.sgu6);
                }
                // A box still held at a fixed size gets exact start-to-end offsets; otherwise ugu4
                // and fguz are only minimum separations.
                if (box.FgRy) {
                    solver.AddRelativePositionConstraint(box.PguF(), ends, new []{box.ugu4}, ConstraintOrientation.Horizontal);
                    solver.AddRelativePositionConstraint(box.PguF(), ends, new []{box.fguz}, ConstraintOrientation.Vertical);
                } else {
                    solver.AddSeparationConstraint<GroupBox.BoxShape, GroupBox.BoxShape>(starts, ends, ConstraintOrientation.Horizontal, box.ugu4);
                    solver.AddSeparationConstraint<GroupBox.BoxShape, GroupBox.BoxShape>(starts, ends, ConstraintOrientation.Vertical, box.fguz);
                }
            }
            /// <summary>
            /// Returns 10; ENDR in the outer class applies every type except 9.
            /// </summary>
            public int eNwL() {
                return 10;
            }
        }
        private class BoxConstraint : IArrangementConstraint {
            private readonly GroupBox box;
            private readonly RgLJ algorithm;
            internal BoxConstraint(RgLJ owner, GroupBox groupBox) {
                algorithm = owner;
                box = groupBox;
            }
            /// <summary>
            /// Same as GroupBoxConstraint except that no sgu6 shape is handled.
            /// </summary>
            public void ENDR(ConstraintLayouter solver) {
                ArrayList<GroupBox.BoxShape> starts = new ArrayList<GroupBox.BoxShape>();
                ArrayList<GroupBox.BoxShape> ends = new ArrayList<GroupBox.BoxShape>();
                starts.Append(box.PguF());
                ends.Append(box.uguf());
                ArrayList<IConstraintLayoutNode> contents = algorithm.eXle(box.AguB);
                solver.AddSeparationConstraint<GroupBox.BoxShape, IConstraintLayoutNode>(starts, contents, ConstraintOrientation.Horizontal, 0);
                solver.AddSeparationConstraint<IConstraintLayoutNode, GroupBox.BoxShape>(contents, ends, ConstraintOrientation.Horizontal, 0);
                solver.AddSeparationConstraint<GroupBox.BoxShape, IConstraintLayoutNode>(starts, contents, ConstraintOrientation.Vertical, 0);
                solver.AddSeparationConstraint<IConstraintLayoutNode, GroupBox.BoxShape>(contents, ends, ConstraintOrientation.Vertical, 0);
                if (box.FgRy) {
                    solver.AddRelativePositionConstraint(box.PguF(), ends, new []{box.ugu4}, ConstraintOrientation.Horizontal);
                    solver.AddRelativePositionConstraint(box.PguF(), ends, new []{box.fguz}, ConstraintOrientation.Vertical);
                } else {
                    solver.AddSeparationConstraint<GroupBox.BoxShape, GroupBox.BoxShape>(starts, ends, ConstraintOrientation.Horizontal, box.ugu4);
                    solver.AddSeparationConstraint<GroupBox.BoxShape, GroupBox.BoxShape>(starts, ends, ConstraintOrientation.Vertical, box.fguz);
                }
            }
            public int eNwL() {
                return 1;
            }
        }
        /// <summary>
        /// Keeps its nodes ordered along one axis through jXRg. During AgLS it also adds
        /// separations computed once from sizes, margins and spacing.
        /// </summary>
        private class SequenceConstraint : IArrangementConstraint {
            private readonly YList<Node> nodes;
            private readonly double[] distances;
            private readonly ConstraintOrientation orientation;
            private bool prepared;
            private readonly RgLJ algorithm;
            internal SequenceConstraint(RgLJ owner, YList<Node> sequence, ConstraintOrientation direction) {
                algorithm = owner;
                nodes = sequence;
                distances = new double[sequence.Count - 1];
                orientation = direction;
            }
            public void ENDR(ConstraintLayouter solver) {
                solver.jXRg(algorithm.eXle(nodes), orientation);

                // during the ordering phase the nodes are also kept apart by their current distances
                if (algorithm.phase == LayoutPhase.AgLS) {
                    // Sorting and distances are computed on the first AgLS application, from the
                    // positions at that moment, and are reused afterwards.
                    if (!prepared) {
                        SortByPosition();
                        ComputeDistances();
                        prepared = true;
                    }
                    ApplyDistances(solver);
                }
            }

            private void SortByPosition() {
                OrganicLayoutCore.OrganicNodeInfo[] infos = algorithm.simulation.mNTW();
                // Orders the nodes by their current X or Y centre, depending on the orientation.
                nodes.Sort((first, second) => {
                    OrganicLayoutCore.OrganicNodeInfo firstInfo = infos[first.Index];
                    OrganicLayoutCore.OrganicNodeInfo secondInfo = infos[second.Index];
                    double firstCoordinate = orientation == ConstraintOrientation.Horizontal ? firstInfo.AydM : firstInfo.bydx;
                    double secondCoordinate = orientation == ConstraintOrientation.Horizontal ? secondInfo.AydM : secondInfo.bydx;
                    return W3.IEnumerableExtensions.Compare(firstCoordinate, secondCoordinate);
                });
            }

            // computes the desired distance between consecutive nodes from the node sizes
            private void ComputeDistances() {
                OrganicLayoutCore.OrganicNodeInfo[] infos = algorithm.simulation.mNTW();
                Node previous = null;
                int index = -1;
                foreach (Node node in nodes) {
                    if (previous != null) {
                        OrganicLayoutCore.OrganicNodeInfo previousInfo = infos[previous.Index];
                        OrganicGraphNode previousShape = (OrganicGraphNode) algorithm.cXlM(previous);
                        double previousMargin = orientation == ConstraintOrientation.Horizontal ? previousShape.HNwo() : previousShape.ENwQ();
                        double previousExtent = (orientation == ConstraintOrientation.Horizontal ? previousInfo.RydP * 0.5 : previousInfo.VydO * 0.5) + previousMargin;
                        OrganicLayoutCore.OrganicNodeInfo info = infos[node.Index];
                        OrganicGraphNode shape = (OrganicGraphNode) algorithm.cXlM(node);
                        double margin = orientation == ConstraintOrientation.Horizontal ? shape.qNwG() : shape.FNwi();
                        double halfSize = orientation == ConstraintOrientation.Horizontal ? info.RydP * 0.5 : info.VydO * 0.5;
                        double extent = margin + halfSize;
                        // The gap is half of each node's extent plus the facing margins plus
                        // PXl8() or JXlr(). Horizontally, widths 40 and 20 with margins 5 and 3
                        // give 20 + 5 + 3 + 10 plus the spacing.
                        distances[index] = previousExtent + extent
                                  + (orientation == ConstraintOrientation.Horizontal ? algorithm.PXl8() : algorithm.JXlr());
                    }
                    previous = node;
                    index++;
                }
            }

            private void ApplyDistances(ConstraintLayouter solver) {
                Node previous = null;
                int index = -1;
                double maxInitApplyPosition = 30;
                // The distances ramp in over the AgLS iterations. The first iteration uses 1/30,
                // the fifteenth uses 0.5, and from the thirtieth on the full distance applies.
                double factor = Math.Min(1, (algorithm.orderingIterations + 1.0) / maxInitApplyPosition);
                foreach (Node node in nodes) {
                    if (previous != null) {
                        ArrayList<ConstraintLayoutNodeBase> sources = new ArrayList<ConstraintLayoutNodeBase>();
                        sources.Append(algorithm.cXlM(previous));
                        ArrayList<ConstraintLayoutNodeBase> targets = new ArrayList<ConstraintLayoutNodeBase>();
                        targets.Append(algorithm.cXlM(node));
                        solver.AddSeparationConstraint(sources, targets, orientation, factor * distances[index], ConstraintPriority.gPm, true);
                    }
                    previous = node;
                    index++;
                }
            }
            public int eNwL() {
                return 3;
            }
        }
        private class SizeAdjuster : ConstraintLayouter.ISizeAdjuster {
            private readonly RgLJ algorithm;
            public SizeD PNTN(IConstraintLayoutNode shape, double width, double height, RectD? contentBounds) {
                // Delegates to Kgm3, which grows MNwa shapes to fit their content once JXlv is
                // set.
                return algorithm.Kgm3(shape, width, height, contentBounds);
            }
            internal SizeAdjuster(RgLJ owner) {
                algorithm = owner;
            }
        }
        private class AlignmentConstraint : IArrangementConstraint {
            private readonly YList<Node> nodes;
            private readonly ConstraintOrientation orientation;
            private readonly RgLJ algorithm;
            internal AlignmentConstraint(RgLJ owner, YList<Node> constrainedNodes, ConstraintOrientation direction) {
                algorithm = owner;
                nodes = constrainedNodes;
                orientation = direction;
            }
            public void ENDR(ConstraintLayouter solver) {
                // Aligns the nodes' shapes through sXR3 along the given orientation; it is applied
                // only in ApplyAdditionalConstraints.
                solver.sXR3(algorithm.eXle(nodes), orientation);
            }
            public int eNwL() {
                return 11;
            }
        }

        // node pair with a minimum distance, used to find duplicate pairs
        internal sealed class MinDistanceNodePair {
            // the node with the smaller index
            internal readonly Node sy28;

            // the node with the larger index
            internal readonly Node Ty2P;

            // minimum distance for the node pair
            internal readonly double Ny2O;

            internal MinDistanceNodePair(Node first, Node second, double distance) {
                // Stores the lower-index node in sy28 and the other in Ty2P, so (a,b) and (b,a)
                // are treated as the same pair.
                sy28 = (first.Index < second.Index) ? first : second;
                Ty2P = (first.Index < second.Index) ? second : first;
                Ny2O = distance;
            }

            /// <summary>
            /// Equality is by node pair only and ignores Ny2O, which lets CollectNodePairs drop the
            /// smaller duplicate distances.
            /// </summary>
            public bool Hy2x(object other) {
                if (ReferenceEquals(this, other)) {
                    return true;
                }
                if (other == null || GetType() != other.GetType()) {
                    return false;
                }
                MinDistanceNodePair pair = (MinDistanceNodePair)other;
                if ((sy28 != null) ? !sy28.Equals(pair.sy28) : (pair.sy28 != null)) {
                    return false;
                }
                if ((Ty2P != null) ? !Ty2P.Equals(pair.Ty2P) : (pair.Ty2P != null)) {
                    return false;
                }
                return true;
            }
        }
        private class GridCellFilter : ConstraintLayouter.IGridCellFilter {
            private readonly IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors;
            internal GridCellFilter(LayoutGraph graph) {
                cellDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            }

            /// <summary>
            /// Constraint kinds EPl and cPY are allowed across grid cells.
            /// </summary>
            private bool IsIgnored(LayouterConstraintKind type) {
                return type == LayouterConstraintKind.EPl || type == LayouterConstraintKind.cPY;
            }

            public bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode first, IConstraintLayoutNode second) {
                // Without cell descriptors every constraint is allowed; otherwise both shapes must
                // share a cell.
                return cellDescriptors == null || IsIgnored(type) || InSameCell(first, second);
            }

            public bool ENTL(LayouterConstraintKind type, ArrayList<IConstraintLayoutNode> first, ArrayList<IConstraintLayoutNode> second) {
                // When the first list is empty the constraint is allowed; otherwise its first
                // shape is the reference for both lists.
                if (first.IsEmpty() || cellDescriptors == null || IsIgnored(type)) {
                    return true;
                }
                IConstraintLayoutNode reference = first.Get(0);
                return AllInSameCell(reference, first) && AllInSameCell(reference, second);
            }

            public bool ENTL(LayouterConstraintKind type, ArrayList<IConstraintLayoutNode> shapes) {
                if (shapes.Size() == 0 || cellDescriptors == null || IsIgnored(type)) {
                    return true;
                }
                IConstraintLayoutNode reference = shapes.Get(0);
                return AllInSameCell(reference, shapes);
            }

            public bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode[] shapes) {
                if (shapes.Length == 0 || cellDescriptors == null || IsIgnored(type)) {
                    return true;
                }
                IConstraintLayoutNode reference = shapes[0];
                for (int i = 1; i < shapes.Length; i++) {
                    if (!InSameCell(reference, shapes[i])) {
                        return false;
                    }
                }
                return true;
            }

            public bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode reference, ArrayList<IConstraintLayoutNode> shapes) {
                return cellDescriptors == null || IsIgnored(type) || AllInSameCell(reference, shapes);
            }

            private bool AllInSameCell(IConstraintLayoutNode reference, ArrayList<IConstraintLayoutNode> shapes) {
                for (int i = 0; i < shapes.Size(); i++) {
                    IConstraintLayoutNode shape = shapes.Get(i);
                    if (!ReferenceEquals(shape, reference) && !InSameCell(reference, shape)) {
                        return false;
                    }
                }
                return true;
            }

            private bool InSameCell(IConstraintLayoutNode first, IConstraintLayoutNode second) {
                object firstNode = first.JNww();
                object secondNode = second.JNww();
                // Shapes without a node, and nodes without a descriptor, never block a constraint;
                // descriptors are compared with Equals.
                if (firstNode == null || secondNode == null) {
                    return true;
                }
                LayoutGrid.CellDescriptor firstCell = cellDescriptors[(Node) firstNode];
                LayoutGrid.CellDescriptor secondCell = cellDescriptors[(Node) secondNode];
                return firstCell == null || secondCell == null || firstCell.Equals(secondCell);
            }
        }
        private class ShapeContext : ShapeArrangementConstraint.IShapeContext {
            private readonly RgLJ algorithm;
            /// <summary>
            /// Gives shape constraints the solver shape and the node info of a graph node, both
            /// looked up through the owning instance.
            /// </summary>
            public IConstraintLayoutNode HNTm(Node node) {
                return algorithm.cXlM(node);
            }
            public OrganicLayoutCore.OrganicNodeInfo mNTW(Node node) {
                return algorithm.ggmg(node);
            }
            internal ShapeContext(RgLJ owner) {
                algorithm = owner;
            }
        }

        internal interface IOrbitContext {
            /// <summary>
            /// GetStableFraction divides the result's components by the length of pNT2() to get a
            /// mean position.
            /// </summary>
            OrganicLayoutCore.Vector3D QNJz();
            LayoutGraphGrouping rNTd();
            OrganicLayoutCore.OrganicNodeInfo[] mNTW();
            void oNT5(bool updateAll);
            OrganicLayoutCore.OrganicNodeInfo[] pNT2();
            OrganicEdgeType[] INTg();
            RandomSource zNT7();
            bool JNTy(Node node);
            double aNTX();
        }
    }
}
