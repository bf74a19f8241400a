/*
 * Narrows the sides on which the edges of one node may attach, so that they fit the subcomponents
 * passed in as candidates, and writes the result as per-edge port candidates into the stage
 * context. n7ku collects the node's edges and then builds a PortSideRestriction for each edge in
 * repeated passes. In each pass, IsSideAllowed removes the sides that cannot be used, and
 * AssignCandidates removes each candidate's external port side in turn. Whenever an edge end would
 * be left without any side, the offending candidate is handed to context.U7hH and dropped, and the
 * whole pass restarts. After a successful pass, ApplyCandidates turns each edge's remaining sides
 * into EdgePortCandidates in U7hZ or H7hs, and self loops are first reduced to a single in/out
 * side pair.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
    /// <summary>
    /// Restricts the port sides that the edges of a node may use.
    /// </summary>
    internal sealed class NodePortSideRestriction {
        private readonly LayoutGraph graph;
        /// <summary>
        /// Supplies the layout orientation, the node and edge port candidates, the subcomponent
        /// lookup and the maps that receive the results.
        /// </summary>
        private readonly SubcomponentStage context;

        /// <summary>
        /// Creates a new instance of <see cref="NodePortSideRestriction"/>.
        /// </summary>
        internal NodePortSideRestriction(LayoutGraph graph, SubcomponentStage context) {
            this.graph = graph;
            this.context = context;
        }

        /// <summary>
        /// Restricts the port candidates of the edges at <paramref name="node"/>.
        /// Removes candidates from <paramref name="sourceCandidates"/> and <paramref name="targetCandidates"/>
        /// if they interfere with the allowed port sides.
        /// </summary>
        internal void n7ku(Node node, SubcomponentInfo sourceCandidates, SubcomponentInfo targetCandidates, IMapper<Node, int?> layering) {
            // When the counts returned by w7qP for the given candidates add up to the node's
            // degree, the method returns without restricting anything.
            int degree = sourceCandidates.w7qP().Count;
            int degree2 = targetCandidates == null ? 0 : targetCandidates.w7qP().Count;
            if (node.Degree == degree + degree2) {
                return;
            }

            ArrayList<Edge> edges = new ArrayList<Edge>(node.Degree);
            // collect all in/outgoing edges, self loops only once
            foreach (Edge edge in node.Edges) {
                // Edges that are not self loops are always appended; a self loop is appended only
                // while X3S returns false for it.
                if (!edge.SelfLoop || !edges.X3S(edge)) {
                    edges.Append(edge);
                }
            }

            // port side restrictions per edge
            DefaultingHashMap<Edge, PortSideRestriction> restrictions = new DefaultingHashMap<Edge, PortSideRestriction>(edges.Size());

            // Candidates are tried in list order, source candidates first. Every failed pass
            // removes exactly one entry, so the loop below needs at most one more pass than there
            // are candidates.
            ArrayList<SubcomponentInfo> candidates = new ArrayList<SubcomponentInfo>();
            candidates.Append(sourceCandidates);
            if (targetCandidates != null) {
                candidates.Append(targetCandidates);
            }
            bool valid = false;
            // valid stays true only after a pass in which every edge kept at least one side at
            // each end it restricts.
            while (!valid) {
                if (candidates.IsEmpty()) {
                    // no candidate left to assign
                    return;
                }
                valid = true;
                // Restrictions are rebuilt from scratch on every pass, because a candidate dropped
                // in the last pass had already removed sides from edges handled before it.
                restrictions.Clear();
                for (int i = 0; i < edges.Size() & valid; i++) {
                    Edge edge = edges.Get(i);
                    PortSideRestriction restriction = new PortSideRestriction();
                    if (!edge.SelfLoop) {
                        bool isSource = node == edge.Source;
                        RemoveInvalidSides(edge, restriction, isSource, layering);
                        // For a normal edge, only the end attached to this node is restricted, and
                        // isSource selects that end.
                        valid = AssignCandidates(edge, candidates, restriction, isSource);
                    } else { // self loop: choose in and out candidates first, and determine the concrete ports later
                        // A self loop is first restricted at its source end like a normal edge.
                        // Only if that succeeds is its target end restricted, with its in sides
                        // limited to the out sides or their neighbours.
                        RemoveInvalidSides(edge, restriction, true, layering);
                        valid = AssignCandidates(edge, candidates, restriction, true);
                        if (!valid) {
                            break;
                        }
                        RemoveInvalidSides(edge, restriction, false, layering);
                        restriction.RestrictInSidesToAdjacent();
                        valid = AssignSelfLoopCandidates(edge, candidates, restriction, layering);
                    }

                    if (valid) {
                        // On a failed pass the loop stops at the failing edge, and whatever was
                        // stored is discarded by Clear at the start of the next pass.
                        restrictions[edge] = restriction;
                    }
                }
            }

            if (!candidates.IsEmpty()) {
                for (int i = 0; i < edges.Size(); i++) {
                    Edge edge = edges.Get(i);

                    if (restrictions.VY7(edge)) {
                        PortSideRestriction restriction = restrictions[edge];
                        if (edge.SelfLoop) {
                            // we use the PortSides to determine out and in candidates, but we want arbitrary in and 
                            // out candidates here, resp. one of them equal to the predominant port direction...
                            restriction.ChooseSelfLoopPair();

                            // candidates are in/out candidates
                            ApplyCandidates(node, edge, restriction, true);
                            ApplyCandidates(node, edge, restriction, false);
                        } else {
                            // The flag is true when this node is the source, so the result is
                            // written for the end that touches this node.
                            ApplyCandidates(node, edge, restriction, node == edge.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GetSides returns a fresh array, so removing sides from the restriction while iterating
        /// over it does not disturb the loop.
        /// </summary>
        private void RemoveInvalidSides(Edge edge, PortSideRestriction restriction, bool atSource, IMapper<Node, int?> layering) {
            PortSides[] sides = restriction.GetSides(atSource);
            for (int i = 0; i < sides.Length; i++) {
                PortSides side = sides[i];
                if (!IsSideAllowed(edge, side, atSource, layering)) {
                    restriction.Remove(side, atSource);
                }
            }
        }

        // UpDown Orientation allows vertical ports
        private bool IsVerticalOrientation() {
            LayoutOrientation layoutOrientation = context.hierarchicalLayout.LayoutOrientation;
            return layoutOrientation == LayoutOrientation.TopToBottom || layoutOrientation == LayoutOrientation.BottomToTop;
        }

        // whether both end nodes of the edge lie in the same layer
        private static bool IsInLayerEdge(Edge e, IMapper<Node, int?> layering) {
            // Without a layering, no edge counts as in-layer; a node without a layer value is
            // treated as layer 0 by GetValueOrDefault.
            if (layering != null) {
                return layering[e.Source].GetValueOrDefault() == layering[e.Target].GetValueOrDefault();
            }
            return false;
        }

        private bool IsSideAllowed(Edge edge, PortSides side, bool atSource, IMapper<Node, int?> layering) {
            // Three cases decide the result: no port candidates at all, node candidates only, or
            // edge candidates. Edge candidates take precedence over node candidates when both
            // exist.
            EdgePortCandidates edgePortCandidates = context.x7hm(edge, atSource);
            bool hasEdgeCandidates = edgePortCandidates != null && edgePortCandidates.CandidateCount() > 0;
            Node node = atSource ? edge.Source : edge.Target;
            NodePortCandidates nodePortCandidates = context.B7hA(node);
            if (nodePortCandidates == null && !hasEdgeCandidates) {
                // Without any candidates, self loops and edges within one layer may use any side.
                // Other edges get Top/Bottom under a vertical orientation and Left/Right
                // otherwise.
                if (edge.SelfLoop || IsInLayerEdge(edge, layering)) {
                    return true;
                }
                if (IsVerticalOrientation()) {
                    return side == PortSides.Top || side == PortSides.Bottom;
                }
                return side == PortSides.Left || side == PortSides.Right;
            }

            if (nodePortCandidates != null && !hasEdgeCandidates) {
                foreach (LayoutPortCandidate layoutPortCandidate in nodePortCandidates.HTB) {
                    // A node candidate only counts if it has a definite side, lies on the queried
                    // side for the direction from w7hL, and has a Capacity of at least the node
                    // degree. For example, a capacity of 2 does not admit a side for a node with 3
                    // edges.
                    if (layoutPortCandidate.Side != PortSides.Any && IsOnSide(layoutPortCandidate, side) && layoutPortCandidate.Capacity >= node.Degree) {
                        return true;
                    }
                }
            } else {
                // This branch is reached only when edge candidates exist, so edgePortCandidates is
                // not null here; any edge candidate on the side admits it.
                foreach (LayoutPortCandidate portCandidate in edgePortCandidates.portCandidates) {
                    if (portCandidate.IsOnSide(side)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Restricts the target end of a self loop. If no in side is left, the first candidate
        /// whose external side is at or next to an out side, and is allowed as a target side, is
        /// dropped. Otherwise AssignCandidates runs with no in sides and drops the first candidate
        /// it checks.
        /// </summary>
        private bool AssignSelfLoopCandidates(Edge edge, ArrayList<SubcomponentInfo> candidates, PortSideRestriction restriction, IMapper<Node, int?> layering) {
            if (!restriction.HasAny(false)) {
                for (int i = 0; i < candidates.Size(); i++) {
                    SubcomponentInfo candidate = candidates.Get(i);
                    if (restriction.HasSideNear(candidate.GetExternalPorts(), true) && IsSideAllowed(edge, candidate.GetExternalPorts(), false, layering)) {
                        candidates.TakeAt(i);
                        context.U7hH(graph, candidate);
                        return false;
                    }
                }
            }
            return AssignCandidates(edge, candidates, restriction, false);
        }

        /// <summary>
        /// Removes each candidate's external port side from the given end, skipping the
        /// subcomponent of the opposite node, of which self loops have none. The first candidate
        /// that empties the end goes to U7hH, is removed and yields false. Example: with only Top
        /// and Bottom left and candidates on Top then Bottom, the Bottom candidate is dropped.
        /// </summary>
        private bool AssignCandidates(Edge edge, ArrayList<SubcomponentInfo> candidates, PortSideRestriction restriction, bool atSource) {
            SubcomponentInfo oppositeCandidate = edge.SelfLoop ? null : context.GetSubcomponent(atSource ? edge.Target : edge.Source);
            for (int i = 0; i < candidates.Size(); i++) {
                SubcomponentInfo candidate = candidates.Get(i);
                if (candidate != oppositeCandidate) {
                    restriction.Remove(candidate.GetExternalPorts(), atSource);
                    if (!restriction.HasAny(atSource)) {
                        context.U7hH(graph, candidate);
                        candidates.TakeAt(i);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Turns the remaining sides at one end into a new EdgePortCandidates, using the same three
        /// cases as IsSideAllowed. The result is stored in U7hZ for the source end or H7hs for the
        /// target end, and nothing is stored when it holds no candidate.
        /// </summary>
        private void ApplyCandidates(Node node, Edge edge, PortSideRestriction restriction, bool atSource) {
            EdgePortCandidates edgePortCandidates = new EdgePortCandidates();

            EdgePortCandidates existingCandidates = context.x7hm(edge, atSource);
            bool hasEdgeCandidates = existingCandidates != null && existingCandidates.CandidateCount() > 0;
            NodePortCandidates nodePortCandidates = context.B7hA(node);
            if (nodePortCandidates == null && !hasEdgeCandidates) {
                PortSides[] sides = restriction.GetSides(atSource);
                for (int i = 0; i < sides.Length; i++) {
                    PortSides side = sides[i];
                    // Without given candidates, each allowed side gets one free candidate with
                    // cost 0.0.
                    edgePortCandidates.AddFreeCandidate(side, 0.0, null);
                }
            } else if (nodePortCandidates != null && !hasEdgeCandidates) {
                PortSides[] sides = restriction.GetSides(atSource);
                for (int j = 0; j < sides.Length; j++) {
                    PortSides side = sides[j];
                    foreach (LayoutPortCandidate layoutPortCandidate in nodePortCandidates.HTB) {
                        // This uses the same filter as IsSideAllowed, so each side that survived
                        // RemoveInvalidSides yields at least one node candidate and the throw
                        // below is not reached for it.
                        if (layoutPortCandidate.Side != PortSides.Any && layoutPortCandidate.Capacity >= node.Degree && IsOnSide(layoutPortCandidate, side)) {
                            edgePortCandidates.AddCandidate(layoutPortCandidate);
                        }
                    }
                }
                if (edgePortCandidates.CandidateCount() == 0) {
                    throw new InvalidOperationException("Should not happen!");
                }
            } else {
                PortSides[] sides = restriction.GetSides(atSource);
                for (int j = 0; j < sides.Length; j++) {
                    PortSides side = sides[j];
                    foreach (LayoutPortCandidate layoutPortCandidate in existingCandidates.portCandidates) {
                        // A candidate with a definite side is copied when it lies on the side. An
                        // Any-side candidate is placed on each allowed side, as a fixed candidate
                        // keeping its Offset when IsConcrete, otherwise as a free one.
                        if (layoutPortCandidate.Side != PortSides.Any) {
                            if (IsOnSide(layoutPortCandidate, side)) {
                                edgePortCandidates.AddCandidate(layoutPortCandidate);
                            }
                        } else {
                            if (layoutPortCandidate.IsConcrete) {
                                edgePortCandidates.AddFixedCandidate(side, (zaldaNia.Geometry.PointD?)layoutPortCandidate.Offset, 0.0, null);
                            } else {
                                edgePortCandidates.AddFreeCandidate(side, 0.0, null);
                            }
                        }
                    }
                }
            }

            if (edgePortCandidates.CandidateCount() > 0) {
                (atSource ? context.U7hZ : context.H7hs)[edge] = edgePortCandidates;
            }
        }

        private bool IsOnSide(LayoutPortCandidate layoutPortCandidate, PortSides side) {
            // Whether a candidate lies on a side is judged with the direction returned by w7hL.
            Direction direction = context.w7hL();
            return layoutPortCandidate.IsOnSide(side, direction);
        }

        /// <summary>
        /// Keeps track of the possible PortSides, given a restriction.
        /// </summary>
        private sealed class PortSideRestriction {
            internal readonly bool[] outSides;
            internal readonly bool[] inSides;

            internal PortSideRestriction() {
                outSides = new bool[] { true, true, true, true };
                inSides = new bool[] { true, true, true, true };
            }

            /// <summary>
            /// Only the four single sides clear a slot; any other PortSides value, such as Any,
            /// leaves the arrays unchanged.
            /// </summary>
            internal void Remove(PortSides portSides, bool outgoing) {
                bool[] array = outgoing ? outSides : inSides;
                if (portSides == PortSides.Top) {
                    array[0] = false;
                } else if (portSides == PortSides.Right) {
                    array[1] = false;
                } else if (portSides == PortSides.Bottom) {
                    array[2] = false;
                } else if (portSides == PortSides.Left) {
                    array[3] = false;
                }
            }

            /// <summary>
            /// Returns a new array of the allowed sides in index order; for example, slots true,
            /// false, true, false give Top, Bottom.
            /// </summary>
            internal PortSides[] GetSides(bool outgoing) {
                bool[] array = outgoing ? outSides : inSides;
                int count = 0;
                for (int i = 0; i < array.Length; i++) {
                    if (array[i]) {
                        count++;
                    }
                }
                if (count == 0) {
                    return new PortSides[0];
                }
                PortSides[] sides = new PortSides[count];
                int index = 0;
                for (int j = 0; j < array.Length; j++) {
                    if (array[j]) {
                        if (j == 0) {
                            sides[index++] = PortSides.Top;
                        } else if (j == 1) {
                            sides[index++] = PortSides.Right;
                        } else if (j == 2) {
                            sides[index++] = PortSides.Bottom;
                        } else if (j == 3) {
                            sides[index++] = PortSides.Left;
                        }
                    }
                }

                return sides;
            }

            internal bool HasAny(bool outgoing) {
                bool[] array = outgoing ? outSides : inSides;
                for (int i = 0; i < array.Length; i++) {
                    if (array[i]) {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Reduces both ends to one side each. The first allowed out side in index order is
            /// paired with an allowed in side at i - 1, else at i + 1; a shared side is used only
            /// if no such pair exists. Example: out Right and Left with in Top and Bottom gives out
            /// Right (1) and in Top (0).
            /// </summary>
            internal void ChooseSelfLoopPair() {
                int outIndex = -1;
                int inIndex = -1;
                for (int i = 0; i < outSides.Length; i++) {
                    if (outSides[i]) {
                        if (inSides[(i + 3) % 4]) {
                            outIndex = i;
                            inIndex = (i + 3) % 4;
                            break;
                        }
                        if (inSides[(i + 1) % 4]) {
                            outIndex = i;
                            inIndex = (i + 1) % 4;
                            break;
                        }
                    }
                }
                if (outIndex == -1) {
                    for (int j = 0; j < outSides.Length; j++) {
                        if (outSides[j] && inSides[j]) {
                            outIndex = j;
                            inIndex = j;
                            break;
                        }
                    }
                }
                // Throws when no allowed out side equals or neighbours an allowed in side, which
                // includes the case where either end has no side left.
                if (outIndex == -1 || inIndex == -1) {
                    throw new InvalidOperationException("Did not find a valid self-loop port pair!");
                }
                for (int k = 0; k < outSides.Length; k++) {
                    if (k != inIndex) {
                        inSides[k] = false;
                    }
                    if (k != outIndex) {
                        outSides[k] = false;
                    }
                }
            }

            /// <summary>
            /// Keeps an in side only if the out side at the same index or at a neighbouring index
            /// is still allowed. For example, with only Top as out side, the in sides Left, Top and
            /// Right remain and Bottom is cleared.
            /// </summary>
            internal void RestrictInSidesToAdjacent() {
                for (int i = 0; i < inSides.Length; i++) {
                    if (inSides[i]) {
                        inSides[i] = (outSides[(i + 3) % 4] || outSides[i] || outSides[(i + 1) % 4]);
                    }
                }
            }

            /// <summary>
            /// Returns true if the given side or one of its two neighbours is allowed at the chosen
            /// end; values other than the four single sides throw.
            /// </summary>
            internal bool HasSideNear(PortSides portSides, bool outgoing) {
                bool[] array = outgoing ? outSides : inSides;
                switch (portSides) {
                    case PortSides.Top: {
                            if (array[3] || array[0] || array[1]) {
                                return true;
                            }
                            break;
                        }
                    case PortSides.Right: {
                            if (array[0] || array[1] || array[2]) {
                                return true;
                            }
                            break;
                        }
                    case PortSides.Bottom: {
                            if (array[1] || array[2] || array[3]) {
                                return true;
                            }
                            break;
                        }
                    case PortSides.Left: {
                            if (array[2] || array[3] || array[0]) {
                                return true;
                            }
                            break;
                        }
                    default: {
                            throw new ArgumentException("Unknown direction for self-loop port restriction");
                        }
                }
                return false;
            }
        }
    }
}
