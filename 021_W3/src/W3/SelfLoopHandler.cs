/*
 * Removes self-loop edges from a layout graph and later puts them back into an orthogonal
 * representation on a side of their node picked by cost. RemoveSelfLoops collects the loops in the
 * shared selfLoops list, and the Representation setter supplies the representation, its planar
 * information and its graph. ReinsertSelfLoops groups the collected loops by source node, and
 * CalculateDirection picks a side for each node. InsertSelfLoops then reinserts the loops, setting
 * their shapes and angles with the help of IsAfter and GetTurns. The calls must run in the order
 * remove, set Representation, reinsert.
 */
using zaldaNia.Layout;
namespace W3
{
    internal sealed class SelfLoopHandler
    {
        private static readonly int UpIndex;
        private static readonly int RightIndex;
        private static readonly int DownIndex;
        private static readonly int LeftIndex;
        /// <summary>
        /// Indexed by direction index; each string starts with the chosen side's character and then
        /// runs through the other three in the same cyclic order as the sequence used by IsAfter
        /// and GetTurns.
        /// </summary>
        private static readonly string[] LoopShapes;
        /// <summary>
        /// Filled by RemoveSelfLoops and read by ReinsertSelfLoops; it is never cleared here, so a
        /// second reinsert would see the same edges again.
        /// </summary>
        private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> selfLoops;
        private PlanarInformation planarInformation;
        private OrthogonalRepresentation representation;
        /// <summary>
        /// Taken from the planar information, not from the graph passed to RemoveSelfLoops, so
        /// reinsertion works on the representation's graph.
        /// </summary>
        private zaldaNia.Layout.Graph.LayoutGraph graph;

        static SelfLoopHandler()
        {
            UpIndex = Direction.Up.GetIndex();
            RightIndex = Direction.Right.GetIndex();
            DownIndex = Direction.Down.GetIndex();
            LeftIndex = Direction.Left.GetIndex();
            LoopShapes = new string[4];
            LoopShapes[UpIndex] = "^>_<";
            LoopShapes[RightIndex] = ">_<^";
            LoopShapes[DownIndex] = "_<^>";
            LoopShapes[LeftIndex] = "<^>_";
        }

        public SelfLoopHandler()
        {
            selfLoops = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
        }

        public void RemoveSelfLoops(zaldaNia.Layout.Graph.LayoutGraph layoutGraph)
        {
            foreach (zaldaNia.Layout.Graph.Edge edge in layoutGraph.Edges)
            {
                // Only self-loops are collected; each is both recorded and removed, so
                // ReinsertSelfLoops can put the same edge objects back.
                if (edge.SelfLoop)
                {
                    selfLoops.Push(edge);
                    layoutGraph.Remove(edge);
                }
            }
        }

        /// <summary>
        ///     Specifies the representation in which the self-loops are reinserted.
        /// </summary>
        public OrthogonalRepresentation Representation
        {
            set
            {
                representation = value;
                // The cast and the graph lookup happen here, so this setter must run before
                // ReinsertSelfLoops, which reads both fields.
                planarInformation = (PlanarInformation) representation.GetPlanarInformation();
                graph = planarInformation.GetGraph();
            }
        }

        /// <summary>
        ///     Calculates orientation to be used for a node depending on start and end points of incident edges.
        /// </summary>
        private Direction CalculateDirection(zaldaNia.Layout.Graph.Node node)
        {
            int[][] sideAngles = representation.GetSideAngles(node);
            int[] sideEdgeCounts = representation.GetSideEdgeCounts(node);
            // Each side's cost adds the first angle entry of that side and the third entry of the
            // next side clockwise, and its edge count adds the counts of those same two sides.
            int upCost = sideAngles[UpIndex][0] + sideAngles[RightIndex][2];
            int upEdges = sideEdgeCounts[UpIndex] + sideEdgeCounts[RightIndex];
            int rightCost = sideAngles[RightIndex][0] + sideAngles[DownIndex][2];
            int rightEdges = sideEdgeCounts[RightIndex] + sideEdgeCounts[DownIndex];
            int downCost = sideAngles[DownIndex][0] + sideAngles[LeftIndex][2];
            int downEdges = sideEdgeCounts[DownIndex] + sideEdgeCounts[LeftIndex];
            int leftCost = sideAngles[LeftIndex][0] + sideAngles[UpIndex][2];
            int leftEdges = sideEdgeCounts[LeftIndex] + sideEdgeCounts[UpIndex];
            int minCost = upCost;
            int minEdges = upEdges;
            int bestIndex = UpIndex;
            // Strict comparisons keep the earlier side on a full tie, so the order Up, Right,
            // Down, Left decides. For example, costs of 2, 1, 1 and 3 with right edges 2 and down
            // edges 0 give Down, because it ties on cost and has fewer edges.
            if (rightCost < minCost || (rightCost == minCost && rightEdges < minEdges))
            {
                minCost = rightCost;
                minEdges = rightEdges;
                bestIndex = RightIndex;
            }
            if (downCost < minCost || (downCost == minCost && downEdges < minEdges))
            {
                minCost = downCost;
                minEdges = downEdges;
                bestIndex = DownIndex;
            }
            if (leftCost < minCost || (leftCost == minCost && leftEdges < minEdges))
            {
                minCost = leftCost;
                minEdges = leftEdges;
                bestIndex = LeftIndex;
            }
            return Direction.FromIndex(bestIndex);
        }

        /// <summary>
        ///     Inserts the self-loops of a node in sequence at the given side of the node.
        /// </summary>
        private void InsertSelfLoops(zaldaNia.Layout.Graph.Node node, Direction direction, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> loops)
        {
            if (loops == null || loops.Count == 0)
            {
                return;
            }
            // The first out-edge with a positive angle serves as the anchor for the walk; if none
            // exists, the loop is placed as the node's only structure.
            zaldaNia.Layout.Graph.Edge firstEdge = null;
            foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
            {
                if (representation.GetAngle(edge) > 0)
                {
                    firstEdge = edge;
                    break;
                }
            }
            zaldaNia.Layout.Graph.Edge previousEdge = null;
            zaldaNia.Layout.Graph.Edge nextEdge = null;
            if (firstEdge != null)
            {
                previousEdge = null;
                Direction firstDirection = representation.GetDirection(firstEdge);
                zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.CreateOutEdgeCursor(firstEdge);
                // Walks the out-edges cyclically from the anchor and stops at the first edge whose
                // direction falls after the target side, so previousEdge becomes the last edge
                // before the place where the loops go.
                for (int count = 0; count < cursor.Count; count++)
                {
                    zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                    if (IsAfter(firstDirection, representation.GetDirection(edge), direction))
                    {
                        break;
                    }
                    previousEdge = edge;
                    Cursors.CyclicNext<zaldaNia.Layout.Graph.Edge>(cursor);
                }
                // nextEdge is the edge that follows previousEdge cyclically; the first loop is
                // inserted next to it.
                cursor = node.CreateOutEdgeCursor(previousEdge);
                Cursors.CyclicNext<zaldaNia.Layout.Graph.Edge>(cursor);
                nextEdge = cursor.Current;
            }
            zaldaNia.Layout.Graph.Edge firstLoop = loops.Pop();
            graph.Reinsert(firstLoop);

            zaldaNia.Layout.Graph.Edge reverseEdge;
            if (firstEdge == null)
            {
                // With no anchor edge, the reverse edge is created here, and the faces are built
                // from scratch instead of updated.
                reverseEdge = planarInformation.CreateReverseEdge(firstLoop);
                representation.SetShape(firstLoop, LoopShapes[direction.GetIndex()]);
                representation.ApplyShape(firstLoop);
                // A loop drawn with four clockwise segments gets angle 3 on the loop side and 1 on
                // the reverse side.
                representation.SetAngle(firstLoop, 3);
                representation.SetAngle(reverseEdge, 1);
                planarInformation.CalculateFaces();
                planarInformation.SetOuterFace(planarInformation.GetFaces().First);
            }
            else
            {
                planarInformation.InsertEdgeAfter(nextEdge, firstLoop);
                reverseEdge = representation.GetReverseEdge(firstLoop);
                representation.SetShape(firstLoop, LoopShapes[direction.GetIndex()]);
                representation.ApplyShape(firstLoop);
                // The angles around the new loop are the turn counts between the shapes of the
                // neighbouring edges, so the edges already at the node keep consistent angles.
                representation.SetAngle(firstLoop, GetTurns(previousEdge, firstLoop));
                representation.SetAngle(reverseEdge, 1);
                representation.SetAngle(nextEdge, GetTurns(reverseEdge, nextEdge));
                planarInformation.UpdateFaces();
            }
            // Each further loop is inserted after the reverse edge of the previous one, which
            // stacks the loops side by side on the same side of the node.
            previousEdge = firstLoop;
            nextEdge = reverseEdge;
            foreach (zaldaNia.Layout.Graph.Edge loop in loops)
            {
                graph.Reinsert(loop);
                planarInformation.InsertEdgeAfter(nextEdge, loop);
                zaldaNia.Layout.Graph.Edge loopReverse = representation.GetReverseEdge(loop);
                representation.SetShape(loop, LoopShapes[direction.GetIndex()]);
                representation.ApplyShape(loop);
                // The chained loops share the first loop's shape, so there are no turns between
                // them: the loop and the edge before it get 0 and the reverse side gets 1.
                representation.SetAngle(loop, 0);
                representation.SetAngle(loopReverse, 1);
                representation.SetAngle(nextEdge, 0);
                planarInformation.UpdateFaces();
                previousEdge = loop;
                nextEdge = loopReverse;
            }
        }

        /// <summary>
        ///     Checks if, turning clockwise from the reference orientation, the given orientation
        ///     comes after the target orientation.
        /// </summary>
        private bool IsAfter(Direction reference, Direction direction, Direction target)
        {
            // The doubled sequence lets IndexOf search one full clockwise lap from the reference.
            // For example, reference '>' starts at 1, '<' is found at 3 and '_' at 2, so '<' comes
            // after '_' and the result is true.
            string sequence = "^>_<^>_<";
            int start = sequence.IndexOf(reference.ToString());
            int directionPosition = sequence.IndexOf(direction.ToString(), start);
            int targetPosition = sequence.IndexOf(target.ToString(), start);
            return directionPosition > targetPosition;
        }

        /// <summary>
        ///     Calculates the number of clockwise turns from the first edge's orientation
        ///     to the second edge's orientation (0 = same).
        /// </summary>
        private int GetTurns(zaldaNia.Layout.Graph.Edge from, zaldaNia.Layout.Graph.Edge to)
        {
            string sequence = "^>_<^>_<";
            // Only the first character of each shape is used, which is the direction in which the
            // edge leaves the node.
            char fromChar = representation.GetShape(from)[0];
            char toChar = representation.GetShape(to)[0];
            int start = sequence.IndexOf(fromChar);
            // The result is always between 0 and 3. For example, from '<' (index 3) to '>' (found
            // at 5) gives 2 clockwise turns.
            return sequence.IndexOf(toChar, start) - start;
        }

        /// <summary>
        ///     Reinserts each node's self-loop edges so that they are located
        ///     at the most appropriate side of the node.
        /// </summary>
        public void ReinsertSelfLoops()
        {
            // Nothing was removed, so there is nothing to reinsert; the representation fields are
            // not touched.
            if (selfLoops == null || selfLoops.Count == 0)
            {
                return;
            }
            // The array is sized by the node count and indexed by each loop's source index, which
            // assumes the indices lie below that count.
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[] loopsPerNode = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[
                graph.Nodes.Count];
            foreach (zaldaNia.Layout.Graph.Edge loop in selfLoops)
            {
                // Each loop is unregistered from the planar information before any reinsertion, so
                // that InsertSelfLoops can register it again.
                planarInformation.UnregisterEdge(loop);
                int index = loop.Source.Index;
                if (loopsPerNode[index] == null)
                {
                    loopsPerNode[index] = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
                }
                loopsPerNode[index].Add(loop);
            }
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                if (loopsPerNode[node.Index] != null)
                {
                    // Each node's side is chosen before any of its loops are added, so the loops
                    // of one node do not affect that node's own cost calculation.
                    InsertSelfLoops(node, CalculateDirection(node), loopsPerNode[node.Index]);
                }
            }
        }
    }
}
