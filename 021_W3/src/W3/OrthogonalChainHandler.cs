/*
 * Temporarily takes long node chains out of a layout graph so an orthogonal layout can be computed
 * for the rest. Afterwards it puts them back as straight rows or serpentines in the finished
 * orthogonal representation. f2tw finds chains through SubstructureAnalyzer and hides their nodes;
 * for a chain attached at both ends it redirects the last outer edge so it joins the two outside
 * neighbours directly, while a dangling chain keeps only its attached end node visible. n2tn later
 * lays each chain out by edge shapes and angles, adding helper edges between rows, and I2th
 * removes those helpers and resets the state. p2tp and I2tF remove and reinsert the redirected
 * edges, and p2tC must supply the edge descriptor mapper before any helper edge is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3
{
    sealed class OrthogonalChainHandler
    {
        /// <summary>
        /// Per-chain state filled by f2tw. For a chain with a degree-one end, R56f is the attached
        /// end node popped from S56V and m56k is its outside neighbour. reversedEdges holds the
        /// edges that point against the walk from R56f, or from m56k when the whole graph is one
        /// chain. For a chain attached at both ends, w56h is true, M560 and H56I are the outer
        /// edges at the first and last node, and D56Z records whether H56I originally started at
        /// the last neighbour.
        /// </summary>
        internal class ChainInfo
        {
            internal Node m56k;
            internal bool w56h;
            internal readonly YList<Node> S56V;
            internal readonly YList<Edge> d56p;
            private ISet<Edge> reversedEdges;
            internal Node R56f;
            internal Edge M560;
            internal Edge H56I;
            internal bool D56Z;
            public ChainInfo(YList<Node> nodes, YList<Edge> edges) { S56V = nodes; d56p = edges; }
            /// <summary>
            /// Creates the set lazily, so a chain without reversed edges keeps it null; C56q treats
            /// null as empty.
            /// </summary>
            internal void t56t(Edge edge) { if (reversedEdges == null) { reversedEdges = new HashSet<Edge>(); } reversedEdges.Add(edge); }
            internal bool C56q(Edge edge) { return reversedEdges != null && reversedEdges.Contains(edge); }
        }
        /// <summary>
        /// Shares the analyzer's node-data key; f2tw temporarily installs its own marks under it
        /// and restores the previous mapper afterwards.
        /// </summary>
        internal static readonly NodeDataKey<bool> L2q3 = SubstructureAnalyzer.eXpc;
        private bool wholeGraphIsChain;
        private LayoutGraphHider graphHider;
        /// <summary>
        /// Null until f2tw runs; I2th sets it back to null, which makes l2tU run detection again.
        /// </summary>
        private List<ChainInfo> chains;
        /// <summary>
        /// Every helper edge created during chain layout, removed from the graph by I2th.
        /// </summary>
        private YList<Edge> helperEdges;
        private IMapper<Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> edgeDescriptors;
        readonly ChainSubstructureStyle chainStyle;
        readonly int minimumChainSize;
        /// <summary>
        /// The H56I edges redirected by f2tw, queried through D2tj.
        /// </summary>
        private HashSet<Edge> changedEdges;
        private CycleSubstructureStyle cycleStyle;
        private int minimumCycleSize;
        private OrthogonalRepresentation representation;
        private PlanarizationInfo embedding;
        /// <summary>
        /// Nodes that may not be an end of a dangling chain; set through Q2tS.
        /// </summary>
        private ISet<Node> excludedNodes;
        private TreeSubstructureStage groupInfo;
        public OrthogonalChainHandler(ChainSubstructureStyle style, int minimumSize) { chainStyle = style; minimumChainSize = minimumSize; }
        /// <summary>
        /// Group info whose q2hw set, when present, supplies the node marks handed to the analyzer
        /// in f2tw.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public TreeSubstructureStage z2tf() { return groupInfo; }
        [System.Runtime.CompilerServices.SpecialName]
        public void C2t0(TreeSubstructureStage value) { groupInfo = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public void p2tZ(CycleSubstructureStyle value) { cycleStyle = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public void b2t6(int value) { minimumCycleSize = value; }
        internal IList<ChainInfo> GetChains() { return chains; }
        [System.Runtime.CompilerServices.SpecialName]
        public void p2tC(IMapper<Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> value) { edgeDescriptors = value; }
        internal void Q2tS(ISet<Node> nodes) { excludedNodes = nodes; }
        /// <summary>
        /// Collects R56f of each chain in chain order; without chains it returns the shared empty
        /// list.
        /// </summary>
        internal ICollection<Node> e2tD() { if (chains != null && !CollectionUtil.IsNullOrEmpty(chains)) { List<Node> result = new List<Node>(); foreach (ChainInfo chain in chains) { result.Add(chain.R56f); }

                return result; } return YList<Node>.EmptyList; }
        /// <summary>
        /// True only for H56I edges that f2tw redirected; false before any chain was found.
        /// </summary>
        public bool D2tj(Edge edge) { return changedEdges != null && changedEdges.Contains(edge); }
        /// <summary>
        /// Detects and prepares chains. chains is always replaced with a new list, so a style of
        /// None or a graph with fewer nodes than minimumChainSize leaves it empty and hides
        /// nothing. While the analyzer runs it sees the group marks under L2q3, along with node
        /// types and directedness. isEndpoint then flags the first and last node of every
        /// substructure, so a chain that meets another chain's end can be dropped.
        /// wholeGraphIsChain holds when one chain covers every node. Removals below use index-- so
        /// the loop revisits the entry that shifted into place.
        /// </summary>
        public void f2tw(LayoutGraph graph) { chains = new List<ChainInfo>(); if (chainStyle == ChainSubstructureStyle.None) { return; } if (graph.Nodes.Count < minimumChainSize) { return; } ISet<Node> markedNodes = z2tf() != null ? z2tf().q2hw() : null; int nodeCount = graph.Nodes.Count; IMapper<Node, bool> oldMarks = graph.Context.GetItemData(L2q3); if (markedNodes != null) { graph.Context.AddItemData(L2q3, new DataGetter<Node, bool>(node => markedNodes.Contains(node)), null); } IMapper<Edge, double?> directedness = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey); IMapper<Node, object> nodeTypes = graph.Context.GetItemData(LayoutKeys.NodeTypeDataKey); IList<Substructure> substructures = SubstructureAnalyzer.SXpa(graph, minimumChainSize, nodeTypes, directedness); if (markedNodes != null) { if (oldMarks == null) { graph.Context.Remove(L2q3); } else { graph.Context.AddItemData(L2q3, oldMarks); } }IMapper<Node, bool> isEndpoint = graph.CreateNodeDataMap<bool>(); foreach (Substructure substructure in substructures) { YList<Node> substructureNodes = substructure.Nodes; isEndpoint[substructureNodes.First] = true; isEndpoint[substructureNodes.Last] = true; chains.Add(new ChainInfo(substructureNodes, substructure.Edges)); } graphHider = new LayoutGraphHider(graph); wholeGraphIsChain = chains.Count == 1 && chains[0].S56V.Count == nodeCount; for (int index = 0; index < chains.Count; index++) { ChainInfo chain = chains[index]; YList<Node> nodes = chain.S56V; Node first = nodes.First; Node last = nodes.Last; YList<Edge> edges = chain.d56p; if (first.Degree == 1 || last.Degree == 1) { chain.w56h = false;
                        // A dangling chain whose first or last node is excluded is dropped, and
                        // the whole-graph case is cancelled.
                        if (excludedNodes != null) { if (excludedNodes.Contains(first) || excludedNodes.Contains(last)) { isEndpoint[first] = false; isEndpoint[last] = false; chains.RemoveAt(index--); wholeGraphIsChain = false; continue; } }
// A whole-graph chain is walked from its first node. Otherwise the lists are reversed when needed,
// so the degree-one node comes last and the attached end comes first.
if (wholeGraphIsChain) { chain.m56k = nodes.First; } else { if (first.Degree == 1) { nodes.Reverse(); edges.Reverse(); }
// The attached end is popped into R56f and stays visible; its other edge gives the anchor m56k. If
// the anchor is itself an end of some chain, this chain is dropped. The edges list still starts
// with the edge from R56f into the remaining nodes.
chain.R56f = nodes.Pop(); Edge anchorEdge = FindNonChainEdge(chain.R56f, edges.First); chain.m56k = anchorEdge.Opposite(chain.R56f); if (isEndpoint[chain.m56k]) { isEndpoint[first] = false; isEndpoint[last] = false; chains.RemoveAt(index--); continue; } }
// Walks the edges from the walk start and records each edge whose source is not the current node.
// Example: from a with edges a→b and c→b, the second edge is recorded.
Node current = wholeGraphIsChain ? chain.m56k : chain.R56f; foreach (Edge edge in edges) { if (edge.Source != current) { chain.t56t(edge); } current = edge.Opposite(current); }
} else { chain.w56h = true; Edge firstOuterEdge = FindNonChainEdge(first, edges.First); Node firstNeighbor = firstOuterEdge.Opposite(first); Edge lastOuterEdge = FindNonChainEdge(last, edges.Last); Node lastNeighbor = lastOuterEdge.Opposite(last);
// Both ends have another edge. If the two edges lead to the same neighbour, the chain closes a
// cycle. When cycles are not handled (style None or fewer than minimumCycleSize nodes) and two
// fewer nodes still reach minimumChainSize, the end nodes are trimmed to become the neighbours,
// and the trimmed chain edges become the outer edges; otherwise the chain is dropped. Example:
// with minimumChainSize 3, a 5-node chain becomes a 3-node chain. A chain whose neighbour is
// marked as another chain's end is dropped, and its marks are cleared, so the other chain may
// stay.
Node start = first; Node end = last; if (firstNeighbor == lastNeighbor) { isEndpoint[first] = false; isEndpoint[last] = false; if ((cycleStyle == CycleSubstructureStyle.None || nodes.Count < minimumCycleSize) && nodes.Count - 2 >= minimumChainSize) { firstNeighbor = nodes.Pop(); start = nodes.First; lastNeighbor = nodes.PopLast(); end = nodes.Last; isEndpoint[start] = true; isEndpoint[end] = true; firstOuterEdge = edges.Pop(); lastOuterEdge = edges.PopLast(); } else { chains.RemoveAt(index--); continue; } } if (isEndpoint[firstNeighbor] || isEndpoint[lastNeighbor]) { isEndpoint[start] = false; isEndpoint[end] = false; chains.RemoveAt(index--); } else { chain.M560 = firstOuterEdge; chain.H56I = lastOuterEdge;
// Keeps the chain: H56I is redirected to run from the first neighbour to the last, standing in for
// the hidden chain, and is remembered in changedEdges. D56Z keeps its original orientation for
// LayoutConnectingChain.
chain.D56Z = lastOuterEdge.Source == lastNeighbor; if (changedEdges == null) { changedEdges = new HashSet<Edge>(); } changedEdges.Add(chain.H56I); graph.ChangeEdge(chain.H56I, firstNeighbor, lastNeighbor); }
} }
// Hides the nodes of every chain that remains.
graph.DisposeDataMap(isEndpoint); A2tT(); }
        /// <summary>
        /// Returns the first incident edge other than chainEdge, and throws
        /// InvalidOperationException when the node has no other edge.
        /// </summary>
        private static Edge FindNonChainEdge(Node node, Edge chainEdge) { foreach (Edge edge in node.Edges) { if (edge != chainEdge) { return edge; } }

            throw new InvalidOperationException("Did not find non-chain edge!"); }
        /// <summary>
        /// Restores all hidden nodes, then hides the S56V nodes of each chain; popped R56f nodes
        /// stay in the graph.
        /// </summary>
        public void A2tT() { if (chains != null && !CollectionUtil.IsNullOrEmpty(chains)) { graphHider.UnhideAll(); foreach (ChainInfo chain in chains) { foreach (Node node in chain.S56V) { graphHider.Hide(node); } } } }
        /// <summary>
        /// Unhides every node hidden by graphHider; does nothing when there are no chains.
        /// </summary>
        public void U2tv() { if (chains != null && !CollectionUtil.IsNullOrEmpty(chains)) { graphHider.UnhideAll(); } }
        /// <summary>
        /// Runs detection only once, because f2tw assigns chains even when it finds none.
        /// </summary>
        internal void l2tU(LayoutGraph graph) { if (chains == null) { f2tw(graph); } }
        /// <summary>
        /// Reinserts chains into the finished representation rep and embedding emb, which the
        /// layout helpers read through fields. A single whole-graph chain is unhidden and laid out
        /// from m56k heading down, and the outer face becomes the face of its first edge. Otherwise
        /// the outer-face edges are saved before each chain is laid out. After the faces are
        /// recomputed, the outer face is set again from the first saved edge whose endpoints are
        /// still in a graph, or else from the first saved edge.
        /// </summary>
        internal void n2tn(OrthogonalRepresentation rep, PlanarizationInfo emb) { if (chains == null || CollectionUtil.IsNullOrEmpty(chains)) { return; } representation = rep; embedding = emb; if (wholeGraphIsChain) { ChainInfo chain = chains[0]; Node anchor = chain.m56k; U2tv(); LayoutChain(chain, null, OrthogonalDirection.Down); rep.SetBend(anchor); foreach (Node node in chain.S56V) { rep.SetBend(node); } emb.CalculateFaces(); emb.SetOuterFace(emb.GetFace(chain.d56p.First)); } else { foreach (ChainInfo chain in chains) { ILinkedItemEnumerable<Edge> faceEdges = rep.GetOuterFace().GetEdges();
                    if (chain.w56h) { LayoutConnectingChain(chain); } else { LayoutDanglingChain(chain); }
emb.CalculateFaces(); emb.SetOuterFace(emb.GetFace(faceEdges.FirstOrDefault(e => e.Source.Graph != null && e.Target.Graph != null) ?? faceEdges.First)); } }
}
        /// <summary>
        /// Replaces the shortcut H56I by the chain. If H56I is not in the graph, planarization
        /// split it into segments. When the first segment ends at a bend node, the run of segments
        /// through bend nodes is merged into one edge whose shape concatenates theirs. If no
        /// segments remain after that run, H56I itself is reinserted and its recovery info updated;
        /// otherwise the first segment is redirected to the first non-bend node.
        /// </summary>
        private void LayoutConnectingChain(ChainInfo chain) { LayoutGraph graph = representation.GetGraph(); Edge edge = chain.H56I; Edge reverseEdge = representation.GetReverseEdge(edge); YList<Edge> path = null; if (edge.Graph == null) { path = new YList<Edge>(embedding.GetSegments(edge)); edge = path.First; reverseEdge = representation.GetReverseEdge(edge); if (representation.IsBend(edge.Target)) { Edge current = path.Pop(); Edge firstEdge = current; int firstPort = representation.GetAngle(current); string shape = representation.GetShape(current); YList<Node> dummies = new YList<Node>(); while (representation.IsBend(current.Target)) { dummies.Add(current.Target); current = path.Pop(); shape += representation.GetShape(current); } Node endNode = current.Target; int lastPort = representation.GetAngle(representation.GetReverseEdge(current)); ILinkedItemEnumerable<Edge> faceEdges = representation.GetOuterFace().GetEdges(); if (path.Count == 0) { path = null; graph.Reinsert(chain.H56I); graph.Reinsert(representation.GetReverseEdge(chain.H56I)); edge = chain.H56I; reverseEdge = representation.GetReverseEdge(chain.H56I); representation.SetAngle(edge, firstPort); SubstructureProcessor.r2cj(firstEdge.Source, edge, firstEdge, false); YList<Edge> originalPath = new YList<Edge>(embedding.GetSegments(chain.H56I)); embedding.UpdateRecoveryInfo(chain.H56I, originalPath, u2en.R2eH); } else { graph.ChangeEdge(edge, edge.Source, endNode); graph.ChangeEdge(reverseEdge, endNode, edge.Source); }
// Sets the port and placement at endNode and the merged shape, then removes the bend nodes.
representation.SetAngle(reverseEdge, lastPort); SubstructureProcessor.r2cj(endNode, reverseEdge, representation.GetReverseEdge(current), false); representation.SetShape(edge, shape); representation.UpdateReverseShape(edge); foreach (Node dummy in dummies) { graph.Remove(dummy); }
// Recomputes faces and restores the outer face the same way n2tn does.
embedding.CalculateFaces(); embedding.SetOuterFace(embedding.GetFace(faceEdges.FirstOrDefault(e => e.Graph != null) ?? faceEdges.First)); } }
// The chain runs along edge, between its two faces. rowLength is the ceiling of the square root of
// the node count, so 10 nodes give rows of 4. The shape of edge decides the direction and the
// shapes of the first and last chain edges. A one-letter shape is used for both; a two-letter one
// goes through DetermineTurn; for a longer shape xyz the chain heads in y, the first edge gets xy
// and the last gets yz. M560 is placed at the source with edge's angle. In wrapped styles the
// first row runs counterclockwise of direction, and each row end turns twice into the opposite
// direction.
Face edgeFace = representation.GetFace(edge); Face reverseFace = representation.GetFace(reverseEdge); string edgeShape = representation.GetShape(edge); Node source = edge.Source; Node target = edge.Target; bool straight = chainStyle == ChainSubstructureStyle.Straight; bool bendsAtTurns = chainStyle == ChainSubstructureStyle.WrappedWithBendsAtTurns; YList<Node> nodes = chain.S56V; int rowLength = (int)Math.Ceiling(Math.Sqrt(nodes.Count)); graphHider.UnhideNodes(nodes, true); IMapper<Node, Edge> previousEdges = graph.CreateNodeDataMap<Edge>(); string firstShape; string lastShape; OrthogonalDirection direction; if (edgeShape.Length > 1) { if (edgeShape.Length == 2) { string[] shapes = new string[2]; direction = DetermineTurn(chain, edge, shapes); firstShape = shapes[0]; lastShape = shapes[1]; } else { direction = OrthogonalDirection.FromCharacter(edgeShape[1]); firstShape = edgeShape.Substring(0, 2); lastShape = edgeShape.Substring(1, edgeShape.Length - 1); } } else { direction = OrthogonalDirection.FromCharacter(edgeShape[0]); firstShape = edgeShape; lastShape = edgeShape; } Edge firstChainEdge = chain.M560; bool reversed = firstChainEdge.Source != source; embedding.MarkOriginal(firstChainEdge); embedding.AddEdgeToFace(firstChainEdge, nodes.First, reversed ? reverseFace : edgeFace); Edge orientedEdge = reversed ? representation.GetReverseEdge(firstChainEdge) : firstChainEdge; representation.SetShape(orientedEdge, firstShape); representation.UpdateReverseShape(orientedEdge); representation.SetAngle(orientedEdge, representation.GetAngle(edge)); SubstructureProcessor.r2cj(source, orientedEdge, edge, false); int count = 0; OrthogonalDirection currentDirection = straight ? direction : direction.TurnCounterClockwise(); Node currentNode = nodes.First; previousEdges[currentNode] = firstChainEdge; bool clockwise = true; YList<Edge> chainEdges = chain.d56p; Node previousRowStart = null; Node rowStart = nodes.First; foreach (Edge chainEdge in chainEdges) { Node next = chainEdge.Opposite(currentNode); previousEdges[next] = chainEdge; bool forward = chainEdge.Source == currentNode; embedding.MarkOriginal(chainEdge); embedding.AddEdgeToFace(chainEdge, next, forward ? reverseFace : edgeFace); Edge directed = chainEdge.Source == currentNode ? chainEdge : representation.GetReverseEdge(chainEdge); if (!straight && count == rowLength - 1) { OrthogonalDirection turn = clockwise ? currentDirection.TurnClockwise() : currentDirection.TurnCounterClockwise(); OrthogonalDirection nextDirection = clockwise ? turn.TurnClockwise() : turn.TurnCounterClockwise(); if (bendsAtTurns) { representation.SetShape(directed, (currentDirection == null ? null : currentDirection.ToString()) + turn.ToString() + (nextDirection == null ? null : nextDirection.ToString())); } else { representation.SetShape(directed, turn.ToString()); }
// Helper edges tie the turning node back to the start of the previous row and, with bends at
// turns, tie the new row's start to the turning node, both pointing against the turn.
if (previousRowStart != null) { CreateHelperEdge(currentNode, previousRowStart, turn.Opposite(), clockwise, previousEdges); } if (bendsAtTurns) { CreateHelperEdge(next, currentNode, turn.Opposite(), !clockwise, previousEdges); }
// The turn alternates orientation so the rows snake back and forth; edges inside a row keep
// currentDirection.
previousRowStart = rowStart; rowStart = next; currentDirection = nextDirection; count = 0; clockwise = !clockwise; } else { representation.SetShapeDirection(directed, currentDirection); count++; } representation.UpdateReverseShape(directed); currentNode = next; }
// When H56I did not start at the last neighbour, edge now runs from the chain's last node to the
// original target with the last shape, and the recovery path gains edge at its front.
if (!chain.D56Z) { graph.ChangeEdge(edge, nodes.Last, target); graph.ChangeEdge(reverseEdge, target, nodes.Last); representation.SetShape(edge, lastShape); representation.UpdateReverseShape(edge); if (path != null) { graph.ChangeEdge(chain.H56I, nodes.Last, path.Last.Target); if (path.First != edge) { path.AddFirst(edge); embedding.UpdateRecoveryInfo(chain.H56I, path, u2en.u2eK); } } }
else { int reversePort = representation.GetAngle(reverseEdge); if (path != null) { graph.ChangeEdge(chain.H56I, path.Last.Target, nodes.Last); foreach (Edge pathEdge in path) { if (pathEdge != edge) { Edge twin = representation.GetReverseEdge(pathEdge); Edge pathNext = embedding.GetCyclicNextOutEdge(pathEdge); Edge twinNext = embedding.GetCyclicNextOutEdge(twin); int pathPort = representation.GetAngle(pathEdge); int twinPort = representation.GetAngle(twin); string twinShape = representation.GetShape(twin); GraphPathHelpers.ReverseEdge(graph, pathEdge); GraphPathHelpers.ReverseEdge(graph, twin); representation.SetShape(pathEdge, twinShape); representation.UpdateReverseShape(pathEdge); representation.SetAngle(pathEdge, twinPort); representation.SetAngle(twin, pathPort); SubstructureProcessor.r2cj(pathEdge.Source, pathEdge, twinNext, false); SubstructureProcessor.r2cj(twin.Source, twin, pathNext, false); } } }
// Otherwise each path segment other than edge has been reversed, swapping shapes and ports with
// its twin. Now edge runs from target to the chain's last node, and the reversed path ends with
// edge.
graph.ChangeEdge(edge, target, nodes.Last); SubstructureProcessor.r2cj(target, edge, reverseEdge, false); graph.ChangeEdge(reverseEdge, nodes.Last, target); if (path != null) { path.Reverse(); if (path.Last != edge) { path.Add(edge); } embedding.UpdateRecoveryInfo(chain.H56I, path, u2en.u2eK); }
// The reverse edge leaving the last node takes the last shape and the saved port. A closing helper
// edge is added when the final row ended exactly at a turn position.
representation.SetShape(reverseEdge, lastShape); representation.UpdateReverseShape(reverseEdge); representation.SetAngle(edge, reversePort); } if (!straight && previousRowStart != null && count == rowLength - 1) { OrthogonalDirection closingDirection = clockwise ? currentDirection.TurnCounterClockwise() : currentDirection.TurnClockwise(); CreateHelperEdge(currentNode, previousRowStart, closingDirection, clockwise, previousEdges); }
foreach (Node node in chain.S56V) { representation.SetBend(node); }
graph.DisposeDataMap(previousEdges); }
        /// <summary>
        /// Chooses where the bend of a one-bend edge goes when the chain splits it. The chain edges
        /// are removed during the tests so the out-edge scans skip them, then reinserted in reverse
        /// removal order. If the source can leave in the first direction, the chain starts there:
        /// the first edge gets just that direction and the last edge gets the full shape.
        /// Otherwise, if the target side is free, the split is mirrored. If neither side is free,
        /// the first edge gets the shape followed by the first direction.
        /// </summary>
        private OrthogonalDirection DetermineTurn(ChainInfo chain, Edge edge, String[] shapes) { string shape = representation.GetShape(edge); LayoutGraph graph = representation.GetGraph(); OrthogonalDirection firstDirection = OrthogonalDirection.FromCharacter(shape[0]); OrthogonalDirection secondDirection = OrthogonalDirection.FromCharacter(shape[1]); graph.Remove(chain.M560);
foreach (Edge chainEdge in chain.d56p) { graph.Remove(chainEdge); } bool sourceFree = IsDirectionFree(edge, firstDirection, secondDirection, true); bool targetFree = IsDirectionFree(edge, firstDirection, secondDirection, false);
foreach (Edge chainEdge in chain.d56p) { graph.Reinsert(chainEdge); } graph.Reinsert(chain.M560); if (sourceFree) { shapes[0] = firstDirection.ToString(); shapes[1] = shape; return firstDirection; } if (targetFree) { shapes[0] = shape; shapes[1] = secondDirection.ToString(); return secondDirection; } shapes[0] = shape + (firstDirection == null ? null : firstDirection.ToString()); shapes[1] = shape;
return firstDirection; }
        /// <summary>
        /// Tests whether the node at one end of edge can take a straight chain edge along the
        /// bend's leg. At the target the legs are reversed: out is the opposite of the second
        /// direction, and the turn is the opposite of the first.
        /// </summary>
        private bool IsDirectionFree(Edge edge, OrthogonalDirection firstDirection, OrthogonalDirection secondDirection, bool atSource) { OrthogonalDirection outDirection, turnDirection;
if (atSource) { outDirection = firstDirection; turnDirection = secondDirection; } else { outDirection = secondDirection.Opposite(); turnDirection = firstDirection.Opposite(); }
// Blocked if another out edge already leaves straight in that direction to a non-bend node.
foreach (Edge outEdge in (atSource ? edge.Source : edge.Target).OutEdges) { if (representation.GetFirstDirection(outEdge).IsSameAs(outDirection) && !representation.IsBend(outEdge.Target) && (representation.GetShape(outEdge).Length == 1)) { return false; } }
// Then inspects the neighbouring out edge on the side the turn goes: the cyclic next one when the
// turn rotated clockwise gives the out direction, else the cyclic previous one. A neighbour
// leaving the same way conflicts if its second leg turns the same way. It also conflicts if it
// turns the opposite way with exactly two legs and its far end has an out edge in its first
// direction.
if (turnDirection.TurnClockwise().IsSameAs(outDirection)) { Edge nextEdge = embedding.GetCyclicNextOutEdge(atSource ? edge : representation.GetReverseEdge(edge)); if (representation.GetFirstDirection(nextEdge).IsSameAs(outDirection)) { string nextShape = GetFullShape(nextEdge); OrthogonalDirection nextDirection = OrthogonalDirection.FromCharacter(nextShape[1]); if (nextDirection.IsSameAs(turnDirection)) { return false; } if (nextDirection.IsSameAs(turnDirection.Opposite()) && nextShape.Length == 2 && HasParallelOutEdge(representation.GetReverseEdge(nextEdge))) { return false; } } } else { Edge previousEdge = embedding.GetCyclicPreviousOutEdge(atSource ? edge : representation.GetReverseEdge(edge)); if (representation.GetFirstDirection(previousEdge).IsSameAs(outDirection)) { string previousShape = GetFullShape(previousEdge); OrthogonalDirection previousDirection = OrthogonalDirection.FromCharacter(previousShape[1]); if (previousDirection.IsSameAs(turnDirection)) { return false; } if (previousDirection.IsSameAs(turnDirection.Opposite()) && previousShape.Length == 2 && HasParallelOutEdge(representation.GetReverseEdge(previousEdge))) { return false; } } }
return true; }
        /// <summary>
        /// Shape of the edge plus, when it ends at a bend node, the shape of that node's other out
        /// edge, so a segment split at a bend reads as one shape.
        /// </summary>
        private string GetFullShape(Edge edge) { Node target = edge.Target; if (representation.IsBend(target)) { Edge continuation = (target.FirstOutEdge == representation.GetReverseEdge(edge)) ? target.LastOutEdge : target.FirstOutEdge; return representation.GetShape(edge) + representation.GetShape(continuation); } return representation.GetShape(edge); }
        /// <summary>
        /// Looks for an out edge at edge's source whose first direction matches edge's own.
        /// </summary>
        private bool HasParallelOutEdge(Edge edge) { foreach (Edge outEdge in edge.Source.OutEdges) { if (representation.GetFirstDirection(outEdge).IsSameAs(representation.GetFirstDirection(edge))) { return true; } }
return false; }
        /// <summary>
        /// Reattaches a dangling chain. The anchor is read again as the source of R56f's first
        /// in-edge. The chain continues in the last letter of the anchor edge's shape, the
        /// direction in which it arrives at R56f.
        /// </summary>
        private void LayoutDanglingChain(ChainInfo chain) { graphHider.UnhideNodes(chain.S56V, true); chain.m56k = chain.R56f.FirstInEdge.Source; Edge anchorEdge = chain.m56k.GetEdgeTo(chain.R56f); string shape = representation.GetShape(anchorEdge); OrthogonalDirection direction = OrthogonalDirection.FromCharacter(shape[shape.Length - 1]); LayoutChain(chain, anchorEdge, direction); representation.SetBend(chain.R56f); foreach (Node node in chain.S56V) { representation.SetBend(node); } }
        /// <summary>
        /// Lays out a chain from m56k as straight or serpentine rows, using a countdown. For a
        /// dangling chain, refEdge is prepended for the walk; it gets no new shape but moves the
        /// first row start. remaining starts at rowLength (rowLength - 1 for a whole-graph chain),
        /// drops by one per edge and wraps from 1 back to rowLength. A turn is placed whenever
        /// remaining equals rowLength: with rowLength 3, refEdge and the next two edges go
        /// straight, and the fourth edge turns.
        /// </summary>
        private void LayoutChain(ChainInfo chain, Edge refEdge, OrthogonalDirection startDirection) { bool straight = chainStyle == ChainSubstructureStyle.Straight; bool bendsAtTurns = chainStyle == ChainSubstructureStyle.WrappedWithBendsAtTurns;
Node current = chain.m56k; if (wholeGraphIsChain) { chain.S56V.Add(chain.m56k); } int rowLength = (int)Math.Ceiling(Math.Sqrt(chain.S56V.Count)); int remaining = 0; IMapper<Node, Edge> previousEdges = null; if (!straight) { if (wholeGraphIsChain) { remaining = rowLength - 1; } else { remaining = rowLength; }
previousEdges = representation.GetGraph().CreateNodeDataMap<Edge>(); } Node previousRowStart = null; Node rowStart = null; bool clockwise = true;
// Each shaped edge is marked original and placed in refEdge's face, or given a reverse edge when
// there is no refEdge. It is then oriented along the walk using the edges recorded in f2tw.
OrthogonalDirection direction = startDirection; if (!wholeGraphIsChain && (refEdge != null)) { chain.d56p.AddFirst(refEdge); } foreach (Edge chainEdge in chain.d56p) { Node next = chainEdge.Opposite(current); if (previousEdges != null) { previousEdges[next] = chainEdge; } if (current == chain.m56k) { rowStart = wholeGraphIsChain ? chain.m56k : next; } if (current != chain.m56k || wholeGraphIsChain) { embedding.MarkOriginal(chainEdge); if (refEdge != null) { embedding.AddEdgeToFace(chainEdge, next, representation.GetFace(refEdge)); } else { embedding.CreateReverseEdge(chainEdge); } Edge directed = chain.C56q(chainEdge) ? representation.GetReverseEdge(chainEdge) : chainEdge; if (remaining == rowLength) { OrthogonalDirection turn = clockwise ? direction.TurnClockwise() : direction.TurnCounterClockwise(); OrthogonalDirection nextDirection = clockwise ? turn.TurnClockwise() : turn.TurnCounterClockwise(); if (bendsAtTurns) { representation.SetShape(directed, (direction == null ? null : direction.ToString()) + turn.ToString() + (nextDirection == null ? null : nextDirection.ToString())); } else { representation.SetShape(directed, turn.ToString()); }
if (previousRowStart != null) { CreateHelperEdge(current, previousRowStart, turn.Opposite(), clockwise, previousEdges); } if (bendsAtTurns) { CreateHelperEdge(next, current, turn.Opposite(), !clockwise, previousEdges); }
previousRowStart = rowStart; rowStart = next; direction = nextDirection; clockwise = !clockwise; } else { representation.SetShape(directed, direction.ToString()); } representation.UpdateReverseShape(directed); } current = next; if (remaining == 1) { remaining = rowLength; } else { remaining--; } }
// Pops the prepended refEdge so d56p again holds only chain edges.
if (!wholeGraphIsChain && refEdge != null) { chain.d56p.Pop(); }
if (previousEdges != null) { representation.GetGraph().DisposeDataMap(previousEdges); } }
        /// <summary>
        /// Adds an edge between two chain nodes that holds adjacent rows together. At each end with
        /// a recorded chain edge, it is placed next to that edge (oriented out of the end node) on
        /// the side given by clockwise. The helper is marked original only when from has such an
        /// edge.
        /// </summary>
        private void CreateHelperEdge(Node from, Node to, OrthogonalDirection direction, bool clockwise, IMapper<Node, Edge> previousEdges) { Edge helper = embedding.GetGraph().CreateEdge(from, to);
Edge reverseHelper; OrthogonalLayoutEdgeDescriptor descriptor; if (previousEdges[from] != null) { Edge fromEdge = previousEdges[from]; if (fromEdge.Target == from) { fromEdge = representation.GetReverseEdge(fromEdge); } SubstructureProcessor.r2cj(from, helper, fromEdge, clockwise); embedding.MarkOriginal(helper); }
reverseHelper = embedding.CreateReverseEdge(helper); if (previousEdges[to] != null) { Edge toEdge = previousEdges[to]; if (toEdge.Target == to) { toEdge = representation.GetReverseEdge(toEdge); } SubstructureProcessor.r2cj(to, reverseHelper, toEdge, clockwise); }
// The descriptor allows zero segment lengths so the helper adds no spacing; edgeDescriptors must
// have been set through p2tC.
representation.SetShape(helper, direction.ToString()); representation.UpdateReverseShape(helper); if (helperEdges == null) { helperEdges = new YList<Edge>(); } helperEdges.Add(helper); descriptor = new OrthogonalLayoutEdgeDescriptor(); descriptor.MinimumFirstSegmentLength = 0; descriptor.MinimumLastSegmentLength = 0; descriptor.MinimumSegmentLength = 0; edgeDescriptors[helper] = descriptor; }
        /// <summary>
        /// Removes the helper edges and clears chains and the hider, so a later l2tU detects chains
        /// again.
        /// </summary>
        public void I2th(LayoutGraph graph) { RemoveHelperEdges(graph); chains = null; graphHider = null; }
        private void RemoveHelperEdges(LayoutGraph graph) { if (helperEdges != null && helperEdges.Count != 0) { foreach (Edge helper in helperEdges) { graph.Remove(helper); } } }
        /// <summary>
        /// Takes out each redirected H56I of the chains attached at both ends; I2tF puts them back
        /// with Reinsert, so the two calls go in pairs.
        /// </summary>
        public void p2tp(LayoutGraph graph) { if (chains != null && !CollectionUtil.IsNullOrEmpty(chains)) { foreach (ChainInfo chain in chains) { if (chain.w56h) { graph.Remove(chain.H56I); } } } }
        public void I2tF(LayoutGraph graph) { if (chains != null && !CollectionUtil.IsNullOrEmpty(chains)) { foreach (ChainInfo chain in chains) { if (chain.w56h) { graph.Reinsert(chain.H56I); } } } }
    }
}
