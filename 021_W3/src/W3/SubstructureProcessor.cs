using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;

namespace W3
{
	/// <summary>
	/// Abstract base class that generalizes tree- and cycle-like processors for a substructure.
	/// A Processor executes the orthogonal edge routing or component routing for a
	/// substructure that could be routed by tree routing or cycle routing.
	/// <para>The general tasks of a Processor are:</para>
	/// <list>
	/// <item>- to determine the preferred direction for edges at non-fixed nodes</item>
	/// <item>- to calculate new canonical non-fixed nodes by placing all non-fixed nodes of
	/// this structure alone (execution of tree routing or cycle routing)</item>
	/// <item>- to route edge segments by using the edge pattern and  finally</item>
	/// <item>- to restore the nodes (inverse operation of hiding them)</item>
	/// </list>
	/// </summary>
	abstract class SubstructureProcessor
    {
        private IList<object> substructureNodes;
        private LayoutGraphHider hider;
        private IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors;
        private OrthogonalLayoutEdgeDescriptor defaultEdgeDescriptor;
        private TreeSubstructureStyle treeStyle;
        private SubstructureOrientation treeOrientation;
        private int minimumTreeSize;
        private ChainSubstructureStyle chainStyle;
        private int minimumChainSize;
        private bool marked;
        private bool active;

        /// <seealso cref="zaldaNia.Analysis.Substructure"/>
        /// <returns><c>true</c> iff the specified layout algorithm (rootless tree or cycle) can route this structure.</returns>
        public abstract bool UND2(LayoutGraph graph);

        /// <summary>
        /// Restores (reveals / unhides) the nodes of this structure and finally routes the edge segments of the hidden
        /// edges by executing the appropriate layout algorithm (rootless-tree router or cycle router).
        /// </summary>
        public abstract void QNDg(LayoutGraph graph);

        /// <summary>
        /// Calculates the positions of the non-fixed nodes in this substructure by applying
        /// tree routing or cycle routing.
        /// </summary>
        public abstract bool yND7(LayoutGraph graph);

        /// <summary>
        /// Routes the edgesegments of this structure by using an edgepattern generator or using fixed
        /// port constraints at the non-fixed nodes.
        /// </summary>
        public abstract void RNDX(LayoutGraph graph, OrthogonalRepresentation patterns, PlanarizationInfo embedding);

        /// <summary>
        /// Creates an initial configuration of the edge paths on the overall graph.
        /// </summary>
        public abstract void UND5(LayoutGraph graph, OrthogonalRepresentation patterns);

        /// <summary>
        /// Identifies non-fixed nodes, whose connected edges should be considered for determining a preferred direction.
        /// </summary>
        public abstract ICollection<Node> gNDy();

        /// <summary>
        /// Restores the nodes this substructure hides from the given layout graph: Every placed edge between
        /// the restored node and its counterpart is restored at the corresponding pair of sourcePort
        /// and targetPort given by the orientations of the two ports relative to each other.
        /// </summary>
        public abstract void Dispose(LayoutGraph graph);
		/// <summary>
		/// The list all nodes that represent this substructure.
		/// </summary>
		internal IList<object> d2cR()
        {
            return substructureNodes;
        }

        internal void f2ce(IList<object> value)
        {
            substructureNodes = value;
        }

        internal LayoutGraphHider p2cM()
        {
            return hider;
        }

        internal void J2cx(LayoutGraphHider value)
        {
            hider = value;
        }

        public IMapper<Edge, OrthogonalLayoutEdgeDescriptor> Y2ca()
        {
            return edgeDescriptors;
        }

        public void m2c9(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> value)
        {
            edgeDescriptors = value;
        }

        public OrthogonalLayoutEdgeDescriptor q2ct()
        {
            return defaultEdgeDescriptor;
        }

        public void u2cq(OrthogonalLayoutEdgeDescriptor value)
        {
            defaultEdgeDescriptor = value;
        }

        public TreeSubstructureStyle w2ch()
        {
            return treeStyle;
        }

        public void P2cV(TreeSubstructureStyle value)
        {
            treeStyle = value;
        }

        public SubstructureOrientation A2cF()
        {
            return treeOrientation;
        }

        public void h2cf(SubstructureOrientation value)
        {
            treeOrientation = value;
        }

        public int B2cI()
        {
            return minimumTreeSize;
        }

        public void j2cZ(int value)
        {
            minimumTreeSize = value;
        }

        public ChainSubstructureStyle e2c6()
        {
            return chainStyle;
        }

        public void m2cB(ChainSubstructureStyle value)
        {
            chainStyle = value;
        }

        public int e2c4()
        {
            return minimumChainSize;
        }

        public void C2cz(int value)
        {
            minimumChainSize = value;
        }

        public bool D2tW()
        {
            return marked;
        }

        public void V2t2(bool value)
        {
            marked = value;
        }

        public bool z2t7()
        {
            return adjustPatterns;
        }

        public void n2tX(bool value)
        {
            adjustPatterns = value;
        }

        public bool F2ty()
        {
            return active;
        }

        public void x2tN(bool value)
        {
            active = value;
        }

        /// <summary>
        /// Unhides all hidden nodes by using <see cref="LayoutGraphHider.UnhideAll"/>.
        /// </summary>
        public void r2c8()
        {
            if (substructureNodes != null && !CollectionUtil.IsNullOrEmpty<object>(substructureNodes))
            {
                p2cM().UnhideAll();
            }
        }

        internal OrthogonalLayoutEdgeDescriptor v2cP(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors, Edge edge)
        {
            if (descriptors != null)
            {
                OrthogonalLayoutEdgeDescriptor descriptor = descriptors[edge];
                if (descriptor != null)
                {
                    return descriptor;
                }
            }
            return q2ct();
        }

        internal Edge g2cO(Node node, OrthogonalRepresentation patterns, PlanarizationInfo embedding, OrthogonalDirection[] directionOut, bool[] flagOut)
        {
            return c2co(node, patterns, embedding, directionOut, flagOut, (LayoutOrientation)A2cF(), z2t7());
        }

        protected bool x2cr(LayoutGraph graph, IList<Substructure> substructures)
        {
            if (substructures.Count != 1 || !TreeAlgorithms.IsTree(graph, false))
            {
                return false;
            }
            return substructures[0].Nodes.Count == graph.Nodes.Count;
        }

        /// <summary>
        /// Chooses the out-edge at node from which edge patterns start and reports the preferred
        /// direction in directionOut[0]. flagOut[0] is true when patterns were rewritten here or a
        /// multi-segment edge was found, false when only a start edge was searched for. Both arrays
        /// must hold at least one element.
        /// </summary>
        internal static Edge c2co(Node node, OrthogonalRepresentation patterns, PlanarizationInfo embedding,
                               OrthogonalDirection[] directionOut, bool[] flagOut, LayoutOrientation orientation, bool adjust)
        {
            Edge result = null;
            int[] directionCounts = new int[4];
            bool rooted = orientation != (LayoutOrientation)SubstructureOrientation.AutoDetect;
            OrthogonalDirection rootDirection = C2cS(orientation);
            // Without an embedding or with no outgoing edges there is nothing to choose; the
            // caller gets the root direction and a null edge.
            if (embedding.GetOuterFace() == null || node.OutDegree == 0)
            {
                flagOut[0] = true;
                directionOut[0] = rootDirection;
                return null;
            }
            foreach (Edge edge in node.OutEdges)
            {
                int length = patterns.GetAngle(edge);
                OrthogonalDirection firstDirection = patterns.GetFirstDirection(edge);
                // Counts how often each first direction is used, so that a rootless layout can
                // later take the least used side.
                directionCounts[firstDirection.GetIndex()]++;
                // Edges of length 1 are single-segment routes and never serve as the start edge
                // here.
                if (length > 1)
                {
                    if (rooted)
                    {
                        // This crazy code tries to find an edge where the simple route can be placed in the direction specified by root where possible
                        if (rootDirection.IsSameAs(firstDirection))
                        {
                            // The exceptional case when the simple route has the default direction
                            continue;
                        }

                        bool suitable = false;
                        // A length of 4 is taken as suitable without checking its turns.
                        if (length == 4)
                        {
                            suitable = true;
                        }
                        else
                        {
                            // Turns the first direction step by step and accepts the edge as soon
                            // as one turned direction meets the side tied to the orientation.
                            for (int step = 0; step < length - 1; step++)
                            {
                                OrthogonalDirection turned = firstDirection.TurnCounterClockwise(step + 1);
                                if (orientation == LayoutOrientation.TopToBottom && OrthogonalDirection.Down.IsSameAs(turned)
                                    || orientation == LayoutOrientation.BottomToTop && OrthogonalDirection.Up.IsSameAs(turned)
                                    || orientation == LayoutOrientation.LeftToRight && OrthogonalDirection.Right.IsSameAs(turned)
                                    || orientation == LayoutOrientation.RightToLeft && OrthogonalDirection.Left.IsSameAs(turned))
                                {
                                    suitable = true;
                                    break;
                                }
                            }
                        }
                        if (suitable)
                        {
                            result = edge;
                            break;
                        }
                    }
                    else
                    {
                        result = edge;
                        break;
                    }
                }
            }
            // No multi-segment edge qualified, so a direction is either forced onto the patterns
            // (adjust) or only a start edge is searched for.
            if (result == null)
            {
                if (rooted) //If root-Tree
                {
                    if (adjust)
                    {
                        result = ApplyDirection(node, rootDirection, patterns, embedding);
                        flagOut[0] = true;
                    }
                    else
                    {
                        result = FindStartEdge(patterns, rootDirection, node.FirstOutEdge);
                        flagOut[0] = false;
                    }
                    directionOut[0] = rootDirection;
                }
                else //If Circle or root (root= "no root" = "center")
                {
                    // IndexOfMinimum returns the lowest index on ties, so with counts {2,0,0,1}
                    // index 1 wins.
                    OrthogonalDirection leastUsed = OrthogonalDirection.FromIndex(IndexOfMinimum(directionCounts));
                    if (adjust)
                    {
                        result = ApplyDirection(node, leastUsed, patterns, embedding);
                        flagOut[0] = true;
                    }
                    else
                    {
                        result = FindStartEdge(patterns, leastUsed, node.FirstOutEdge);
                        flagOut[0] = false;
                    }
                    directionOut[0] = leastUsed;
                }
            }
            else //an edge with more than one segment found
            {
                flagOut[0] = true;
                // For a rootless layout the reported direction is derived from the first direction
                // of the chosen edge through TurnCounterClockwise.
                directionOut[0] = rooted ? rootDirection : patterns.GetFirstDirection(result).TurnCounterClockwise();
            }
            return result;
        }

        /// <summary>
        /// Walks the cyclic edge order from firstEdge and returns the first edge whose direction
        /// differs after one that matched the given direction. Returns null when the walk ends at
        /// firstEdge without a match.
        /// </summary>
        private static Edge FindStartEdge(OrthogonalRepresentation patterns, OrthogonalDirection direction, Edge firstEdge)
        {
            // identify the direction of the longest edge possible
            if (firstEdge.Source.OutDegree == 1)
            {
                return firstEdge;
            }

            // all non root edges at a root have to be found
            // only if edge1 is routed in "save" direction
            // also "save" has to be found
            PlanarEmbedding order = patterns.GetPlanarInformation();
            Edge result = null;
            // Whether firstEdge itself already matched counts toward the "seen" state.
            bool seen = direction.IsSameAs(patterns.GetFirstDirection(firstEdge));
            Edge current = firstEdge.Next;
            while (true)
            {
                OrthogonalDirection currentDirection;
                if (ReferenceEquals(current, firstEdge))
                {
                    // Back at firstEdge: this compares references, unlike the IsSameAs checks
                    // elsewhere. On a match it takes the first edge of length 4 along the tXXh
                    // links, which may still be null.
                    if (ReferenceEquals(patterns.GetFirstDirection(current), direction))
                    {
                        // if only one edge starts at a box-side --> search side wall (save) of box that has 4 edges
                        for (Edge candidate = firstEdge; candidate != null; candidate = candidate.Next)
                        {
                            if (patterns.GetAngle(candidate) == 4)
                            {
                                result = candidate;
                                break;
                            }
                        }
                    }
                    else
                    {
                        result = firstEdge;
                    }
                    break;
                }
                currentDirection = patterns.GetFirstDirection(current);
                if (seen && !direction.IsSameAs(currentDirection))
                {
                    result = current;
                    break;
                }
                if (direction.IsSameAs(currentDirection))
                {
                    seen = true;
                }
                current = order.GetCyclicNextOutEdge(current);
            }
            return result;
        }

        /// <summary>
        /// Rewrites the bend patterns of the out-edges that start in the given direction so that
        /// exactly one of them, the returned one, keeps a length of 1 and the others get 0. Returns
        /// null when no edge was aligned.
        /// </summary>
        private static Edge ApplyDirection(Node node, OrthogonalDirection direction, OrthogonalRepresentation patterns, PlanarizationInfo embedding)
        {
            Edge deviating = null, last;
            /*******************************************************
                set parse localEdgeDirectionPreferences to first edge
                deviating from root direction
                set all edges which have the route in root direction (1,1)
            *******************************************************/
            foreach (Edge edge in node.OutEdges)
            {
                // Finds the first out-edge whose route leaves in another direction; the embedding
                // walk below begins right after it.
                if (!patterns.GetFirstDirection(edge).IsSameAs(direction))
                {
                    //ups, somebody did not take the root direction for
                    //his local processing path ... ok
                    deviating = edge;
                    break;
                }
            }
            last = null;
            YList<Edge> aligned = new YList<Edge>();
            if (deviating == null)
            {
                foreach (Edge edge in node.OutEdges)
                {
                    aligned.Add(edge);
                }
            }
            else
            {
                // Walks the cyclic embedding from the deviating edge back to itself and collects
                // only the edges that start in the given direction, keeping their circular order.
                for (Edge current = embedding.GetCyclicNextOutEdge(deviating); !ReferenceEquals(current, deviating); current = embedding.GetCyclicNextOutEdge(current))
                {
                    if (patterns.GetFirstDirection(current).IsSameAs(direction))
                    {
                        aligned.Add(current);
                    }
                }
                // Needs at least one aligned edge; with none, aligned.Last is read on an empty
                // list.
                last = embedding.GetCyclicNextOutEdge(aligned.Last);
            }
            bool started = false;
            foreach (Edge edge in aligned)
            {
                string pattern = patterns.GetShape(edge);
                // A one-character pattern is a straight route, so the direction is prefixed as a
                // two-character turn.
                if (pattern.Length == 1)
                {
                    // the edge route is of simple pattern LL,TT, RR or BB
                    // we still have to insert the direction
                    if (OrthogonalDirection.Up.IsSameAs(direction))
                    {
                        patterns.SetShape(edge, ">^");
                    }
                    else if (OrthogonalDirection.Right.IsSameAs(direction))
                    {
                        patterns.SetShape(edge, "_>");
                    }
                    else if (OrthogonalDirection.Down.IsSameAs(direction))
                    {
                        patterns.SetShape(edge, "<_");
                    }
                    else if (OrthogonalDirection.Left.IsSameAs(direction))
                    {
                        patterns.SetShape(edge, "^<");
                    }
                    // The newest straight edge takes length 1 and the previous holder loses one,
                    // so only one edge keeps the extra segment.
                    patterns.SetAngle(edge, 1);
                    if (last != null)
                    {
                        patterns.SetAngle(last, patterns.GetAngle(last) - 1);
                    }
                    last = edge;
                    started = true;
                }
                else
                {
                    if (!started)
                    {
                        // start with simple pattern
                        started = OrthogonalDirection.FromCharacter(pattern[1]).IsSameAs(direction.TurnClockwise());
                        if (started)
                        {
                            if (last != null)
                            {
                                patterns.SetAngle(last, patterns.GetAngle(last) - 1);
                            }
                            last = edge;
                        }
                    }
                    if (started)
                    {
                        // insert the direction LL, BB, RR or TT
                        patterns.SetShape(edge, direction.TurnClockwise()?.ToString() + pattern);
                        // Every rewritten edge except the current holder of the extra segment gets
                        // length 0.
                        if (!ReferenceEquals(edge, last))
                        {
                            patterns.SetAngle(edge, 0);
                        }
                    }
                    else
                    {
                        patterns.SetShape(edge, direction.TurnCounterClockwise()?.ToString() + pattern);
                        patterns.SetAngle(edge, 0);
                        if (last == null)
                        {
                            last = edge;
                        }
                    }
                }
                // UpdateReverseShape runs for every aligned edge after its pattern and length have been set.
                patterns.UpdateReverseShape(edge);
            }
            return last;
        }

        private static int IndexOfMinimum(int[] counts)
        {
            int minimumIndex = 0, minimum = counts[0];
            for (int index = 1; index < counts.Length; index++)
            {
                if (counts[index] < minimum)
                {
                    minimumIndex = index;
                    minimum = counts[index];
                }
            }
            return minimumIndex;
        }

        /// <summary>
        /// Maps each of the four orientations to its side; any other value, including AutoDetect,
        /// throws.
        /// </summary>
        internal static OrthogonalDirection C2cS(LayoutOrientation orientation)
        {
            if (orientation == LayoutOrientation.TopToBottom)
            {
                return OrthogonalDirection.Down;
            }
            if (orientation == LayoutOrientation.BottomToTop)
            {
                return OrthogonalDirection.Up;
            }
            if (orientation == LayoutOrientation.LeftToRight)
            {
                return OrthogonalDirection.Right;
            }
            if (orientation == LayoutOrientation.RightToLeft)
            {
                return OrthogonalDirection.Left;
            }
            throw new ArgumentException("Illegal tree orientation");
        }

        /// <summary>
        /// Inverse of C2cS; throws for a direction that is none of the four sides.
        /// </summary>
        internal static LayoutOrientation u2cD(OrthogonalDirection direction)
        {
            if (OrthogonalDirection.Up.IsSameAs(direction))
            {
                return LayoutOrientation.BottomToTop;
            }
            if (OrthogonalDirection.Down.IsSameAs(direction))
            {
                return LayoutOrientation.TopToBottom;
            }
            if (OrthogonalDirection.Right.IsSameAs(direction))
            {
                return LayoutOrientation.LeftToRight;
            }
            if (OrthogonalDirection.Left.IsSameAs(direction))
            {
                return LayoutOrientation.RightToLeft;
            }
            throw new ArgumentException("Illegal direction.");
        }

        /// <summary>
        /// Puts an edge directly before or after a reference edge in the order of outgoing edges of a node.
        /// </summary>
        /// <param name="node">The start node of the edges.</param>
        /// <param name="edge">The edge to order.</param>
        /// <param name="reference">The reference edge.</param>
        /// <param name="after">indicates whether the edge comes after the reference edge</param>
        internal static void r2cj(Node node, Edge edge, Edge reference, bool after)
        {
            // Numbers the out-edges 0, 1, 2, … in their current order and gives the moved edge the
            // reference's number ±0.5, so the sort places it directly next to the reference. With
            // reference at 2 and after true, the edge gets 2.5 and lands between 2 and 3.
            IMapper<Edge, double> mappedOutEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, double>();

            double position = 0.0, referencePosition, newPosition;
            foreach (Edge outEdge in node.OutEdges)
            {
                mappedOutEdges[outEdge] = position++;
            }
            referencePosition = mappedOutEdges[reference];
            newPosition = after ? referencePosition + 0.5 : referencePosition - 0.5;
            mappedOutEdges[edge] = newPosition;
            // The reference must be an out-edge of node, otherwise its lookup has no assigned
            // position.
            node.SortOutEdges((o1, o2) => System.Math.Sign(mappedOutEdges[o1] - mappedOutEdges[o2]));
        }

        /// <summary>
        /// Returns <c>true</c> if the nodes, starting with the second one, may be routed as a chain.
        /// </summary>
        internal bool L2cw(YList<Node> nodes, IMapper<Edge, double?> edgeValues, IMapper<Node, object> tags)
        {
            // The first node is skipped on purpose; the check applies from the second node on.
            ICursor<Node> cursor = nodes.GetCursor();
            cursor.Next();
            return T2cJ(cursor, edgeValues, tags);
        }

        /// <summary>
        /// The cursor is consumed while checking, so the tag and degree loops below advance the
        /// same cursor and rely on it still being positioned where the previous check left it.
        /// </summary>
        internal bool T2cJ(ICursor<Node> cursor, IMapper<Edge, double?> edgeValues, IMapper<Node, object> tags)
        {
            if (e2c6() == ChainSubstructureStyle.None)
            {
                return false;
            }
            // Paths shorter than the minimum chain size are rejected, as is a chain style of None.
            if (cursor.Count < e2c4())
            {
                return false;
            }
            if (!HaveSameTag(cursor, tags))
            {
                return false;
            }

            // Without edge values only the degree bound is checked.
            if (edgeValues == null)
            {
                return HasNoHighDegreeNode(cursor);
            }

            Node end = null;
            while (cursor.Ok)
            {
                Node current = cursor.Current;
                // Any node with a degree above two means the nodes are not a simple path.
                if (current.Degree > 2)
                {
                    return false;
                }
                if (current.Degree == 1)
                {
                    end = current;
                }
                cursor.Next();
            }
            // A path needs an end of degree 1; a pure cycle has none and is rejected.
            if (end == null)
            {
                // The substructure did not consist of a path.
                return false;
            }

            Edge firstEdge = end.FirstEdge;
            // If the first edge has no value or a value of zero, every edge along the path must
            // also be unset or zero; otherwise all edges must point the same way.
            if (IsUnsetOrZero(edgeValues, firstEdge))
            {
                //test if all edges are parallel
                Edge edge = firstEdge;
                Node node = end;
                while (edge != null)
                {
                    //follow one direction
                    if (!IsUnsetOrZero(edgeValues, edge))
                    {
                        return false;
                    }
                    Node next = edge.Opposite(node);
                    // Stops at the far end, where the degree is no longer 2.
                    if (next.Degree != 2)
                    {
                        break;
                    }
                    // Of the two edges at a degree-2 node, takes the one that was not just
                    // traversed.
                    ICursor<Edge> edges = next.GetEdgeCursor();
                    if (ReferenceEquals(edges.Current, edge))
                    {
                        edges.Next();
                    }
                    edge = edges.Current;
                    node = next;
                }
                return true;
            }
            else
            {
                return IsEquallyDirected(end, firstEdge, edgeValues);
            }
        }

        private static bool IsUnsetOrZero(IMapper<Edge, double?> values, Edge edge)
        {
            // An absent value and an explicit 0.0 are treated the same.
            if (values[edge].HasValue)
                return values[edge].Value == 0.0;
            return true;
        }

        private static bool HaveSameTag(ICursor<Node> cursor, IMapper<Node, object> tags)
        {
            // Shortcut if no tags are specified
            if (tags == null)
            {
                return true;
            }
            object tag = GetTag(cursor.Current, tags);
            while (cursor.Ok)
            {
                if (!tag.Equals(GetTag(cursor.Current, tags)))
                {
                    return false;
                }
                cursor.Next();
            }
            return true;
        }

        private static object GetTag(Node node, IMapper<Node, object> tags)
        {
            if (tags != null)
            {
                object tag = tags[node];
                if (tag != null)
                {
                    return tag;
                }
            }
            return NoTag;
        }

        /// <summary>
        /// A positive value means the edge runs forward from its source, a negative one from its
        /// target. All edges along the chain must agree with the first one's sense, and any unset
        /// or zero edge fails the check.
        /// </summary>
        private static bool IsEquallyDirected(Node start, Edge firstEdge, IMapper<Edge, double?> values)
        {
            double value = values[firstEdge] ?? 0.0;
            bool forward = value > 0.0 && ReferenceEquals(firstEdge.Source, start) || value < 0.0 && ReferenceEquals(firstEdge.Target, start);
            Edge previous = firstEdge;
            Node current = firstEdge.Opposite(start);
            while (current != null)
            {
                // Walking stops at the first node of degree other than 2, except when it returns
                // to start on a closed chain.
                if (!ReferenceEquals(current, start) && current.Degree != 2)
                {
                    break;
                }
                Edge next;
                ICursor<Edge> edges = current.GetEdgeCursor();
                if (ReferenceEquals(edges.Current, previous))
                {
                    edges.Next();
                }
                next = edges.Current;
                if (IsUnsetOrZero(values, next))
                {
                    //only edges that are routed by the tree router are allowed here
                    return false;
                }
                double nextValue = values[next] ?? 0.0;
                if ((nextValue > 0.0 && ReferenceEquals(next.Source, current) || nextValue < 0.0 && ReferenceEquals(next.Target, current)) != forward)
                {
                    // arcs that conclude the chain have to be equally directed
                    return false;
                }
                current = next.Opposite(current);
                previous = next;
            }
            return true;
        }

        /// <summary>
        /// Returns true iff no node has a degree above two.
        /// </summary>
        private static bool HasNoHighDegreeNode(ICursor<Node> cursor)
        {
            while (cursor.Ok)
            {
                if (cursor.Current.Degree > 2)
                {
                    return false;
                }
                cursor.Next();
            }
            return true;
        }

        /// <summary>
        /// Returns the outgoing edges met while traversing the graph from the given start node.
        /// </summary>
        internal static YList<Edge> Q2cK(LayoutGraph graph, Node start)
        {
            YList<Edge> edges = new YList<Edge>();
            OutEdgeCollector collector = new OutEdgeCollector(edges);

            collector.SetDirected(false);
            collector.Start(graph, start);
            return edges;
        }

        /// <summary>
        /// Returns for each path the edges that connect two of its nodes, self-loops excluded.
        /// </summary>
        /// <param name="paths">paths of non-cutnodes</param>
        internal static List<YList<Edge>> p2cb(LayoutGraph graph, List<YList<Node>> paths)
        {
            List<YList<Edge>> result =
              new List<YList<Edge>>(paths.Count);
            // get the marks for the in-path test
            int[] marks = new int[graph.Nodes.Count];
            int mark = 1;
            for (int index = 0; index < paths.Count; index++)
            {
                YList<Node> path = paths[index];
                YList<Edge> pathEdges =
                  new YList<Edge>();
                foreach (Node node in path)
                {
                    marks[node.Index] = mark;
                }
                // get the edges between nodes of the path
                foreach (Node node in path)
                {
                    foreach (Edge edge in node.OutEdges)
                    {
                        // Only out-edges are scanned, so each edge within the path is added once,
                        // from its source.
                        if (marks[edge.Opposite(node).Index] == mark &&
                                !edge.SelfLoop)
                        {
                            pathEdges.Push(edge);
                        }
                    }
                }
                result.Add(pathEdges);
                mark++;
            }
            return result;
        }

        private bool adjustPatterns = true;

        protected SubstructureProcessor()
        {
        }

        internal static readonly EdgeDataKey<bool> P2tm = bXdP.eXgh;
        private static readonly object NoTag = new object();

        private sealed class OutEdgeCollector : DepthFirstSearch
        {
            private readonly YList<Edge> edges;

            public OutEdgeCollector(YList<Edge> edges)
            {
                this.edges = edges;
            }

            protected override void EncounterEdge(
                Edge edge, Node node, bool outgoing)
            {
                if (outgoing && ReferenceEquals(edge.Source, node))
                {
                    edges.Push(edge);
                }
            }
        }
    }
}
