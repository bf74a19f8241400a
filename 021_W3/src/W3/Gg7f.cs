using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class Gg7f
    {
        private readonly PlanarEmbeddingData owner;
        private readonly LayoutGraph layoutGraph;
        private readonly GroupVisitorTree treeManager;
        private AuxiliaryShortestPathNetwork pathFollower;
        private Edge nonTreeEdge;
        private Edge routedEdge;
        private Edge reverseEdge;
        private YList<Edge> routedEdgeList;
        private bool noTreeDestruction = true;

        public Gg7f(PlanarEmbeddingData parent)
        {
            owner = parent;
            layoutGraph = owner.GetGraph();
            treeManager = owner.GetHierarchy();
        }

        /// <summary>
        /// Releases the path follower if one is in use.
        /// </summary>
        public void rg70()
        {
            if (pathFollower != null)
            {
                pathFollower.Dispose();
            }
        }

        /// <summary>
        /// Returns whether the initial tree structure has to be maintained. The default value is <c>true</c>.
        /// </summary>
        public bool qgX5()
        {
            return noTreeDestruction;
        }

        /// <summary>
        /// Sets whether the initial tree structure has to be maintained. The default value is <c>true</c>.
        /// </summary>
        public void bgXy(bool value)
        {
            noTreeDestruction = value;
        }

        /// <summary>
        /// Routes a single non tree edge without maintaining the tree structure.
        /// </summary>
        /// <param name="parent">The owning layout context.</param>
        /// <param name="edge">The edge to be routed.</param>
        public static void pg7I(PlanarEmbeddingData parent, Edge edge)
        {
            Gg7f routingAlgorithm = new Gg7f(parent);
            routingAlgorithm.bgXy(false);
            routingAlgorithm.Ug7s(new YList<Edge>(edge));
            routingAlgorithm.rg70();
        }

        /// <summary>
        /// Determines whether the given connector edge can be routed.
        /// </summary>
        /// <param name="parent">The owning layout context.</param>
        /// <param name="edge">The connector edge.</param>
        /// <remarks>
        /// The edge is not routable if the error number determined by the path follower
        /// exceeds the length of the edge's path.
        /// </remarks>
        public static bool vg7Z(PlanarEmbeddingData parent, Edge edge)
        {
            YList<Edge> erroneousTreeEdges = new YList<Edge>();
            YList<Edge> fullPath = parent.GetEdgeList(edge);
            Gg7f routingAlgorithm = new Gg7f(parent);
            routingAlgorithm.pathFollower = new AuxiliaryShortestPathNetwork(parent);
            routingAlgorithm.bgXy(false);
            double errorNumber = routingAlgorithm.pathFollower.QgXf(edge, erroneousTreeEdges);
            routingAlgorithm.rg70();
            if (errorNumber > fullPath.Count)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Routes each connector edge in turn. Self loops are inserted directly at their node;
        /// every other edge is split along the tree path the path follower reports between its end
        /// nodes.
        /// </summary>
        public void Ug7s(YList<Edge> nonTreeEdges)
        {
            foreach (Edge edge in nonTreeEdges)
            {
                // The path follower is created lazily, and again after it was disposed for the
                // previous edge.
                if (pathFollower == null)
                {
                    pathFollower = new AuxiliaryShortestPathNetwork(owner);
                }

                // The routing steps read this field rather than taking the edge as a parameter, so
                // it must be set before the path is routed.
                nonTreeEdge = edge; // store current non tree edge in global reference;
                if (nonTreeEdge.SelfLoop)
                {
                    RouteSelfLoop(nonTreeEdge);
                }
                else
                {
                    YList<Edge> path = pathFollower.igXV(nonTreeEdge.Source, nonTreeEdge.Target);
                    RoutePath(path);
                }
                // When the tree does not have to be kept, the path follower is thrown away after
                // each edge and rebuilt for the next one, so no state carries over between edges.
                if (!qgX5())
                {
                    pathFollower.Dispose();
                    pathFollower = null;
                }
            }
        }

        private void RouteSelfLoop(Edge selfEdge)
        {
            Node node = selfEdge.Source;
            Edge inEdge = owner.CreateReverseEdge(selfEdge);
            YList<Edge> cell = owner.GetNonChildEdges(node);

            // Both AddFirst calls put the edge from Pggr in front of the self loop, so the list
            // starts with that edge followed by the loop.
            cell.AddFirst(selfEdge);

            cell.AddFirst(inEdge);

            if (qgX5()) // if we want to keep the tree, then artificial nodes must be added
            {

                // The cut edge is read after the two insertions, so it is the edge that was last
                // in the list before.
                Edge cutEdge = cell.Last;
                Face place = owner.GetCluster(cutEdge);
                UpdateTreePlaces(place, selfEdge);
            }
        }

        /// <summary>
        /// Routes the current non tree edge along the given path.
        /// </summary>
        private void RoutePath(YList<Edge> path)
        {
            // Stays null if the path is empty, and is null after case 0, which is why the tree
            // places are not updated for that state.
            Edge newEdge = null;
            foreach (Edge currentEdge in path)
            {
                int state = pathFollower.mgXz(currentEdge);

                //uses the state information calculated in PathFollower to determine a suitable routing action.
                switch (state)
                {
                    case 0:
                        newEdge = StartRoute(currentEdge);
                        break;
                    case 1:
                        newEdge = FinishRoute(currentEdge);
                        break;
                    case 2:
                        newEdge = RouteAcrossTreeEdge(currentEdge);
                        break;
                    case 3:
                        newEdge = RouteIntoSplitNode(currentEdge);
                        break;
                    case 4:
                        newEdge = RouteOutOfSplitNode(currentEdge);
                        break;
                    default:
                        // Any state outside 0 to 4 is treated as a fault of the path follower and
                        // stops routing of the remaining edges.
                        throw new Exception("Bad routing edge type!");
                }

                //consider the artificial nodes that have been introduced for a drawing keeping the tree structure
                if (qgX5() && state != 0)
                {
                    Face place = pathFollower.GetClusterForNode(currentEdge.Source);
                    UpdateTreePlaces(place, newEdge); // after new edges have been returned
                }
            }
        }

        //case 0 
        private Edge StartRoute(Edge currentEdge)
        {
            // create and add new edge from the source to the target of the non tree edge
            routedEdge = layoutGraph.CreateEdge(nonTreeEdge.Source, nonTreeEdge.Target, null, RelativePosition.After, null,
                RelativePosition.After);

            // takes the corresponding edge from the node's outEdge list
            Edge edge = FindOutEdge(nonTreeEdge.Source, currentEdge.Target);

            // swaps newEdge with one of its outEdge neighbors
            owner.InsertNonChildEdgeBefore(nonTreeEdge.Source, edge, routedEdge);

            // create new List for newEdge
            routedEdgeList = new YList<Edge>();
            // adds non-tree edge to newEdge List
            ListCell<Edge> cell = routedEdgeList.AddLast(routedEdge);
            //store cell in edge
            owner.SetEdgeCell(routedEdge, cell);
            // set tree edge info
            owner.SetLinkedEdge(routedEdge, nonTreeEdge);

            //ST 0 edges are not required for drawing purposes
            return null;
        }

        //case 1
        private Edge FinishRoute(Edge currentEdge)
        {
            // FinishRoute expects a segment created by an earlier StartRoute or split step,
            // because it reads the reverse edge of the routed edge.
            reverseEdge = owner.CreateReverseEdge(routedEdge);

            // takes the corresponding edge from the node's inEdge list
            Edge inEdge = FindOutEdge(nonTreeEdge.Target, currentEdge.Source);

            // swaps part with edge of current path
            owner.InsertNonChildEdgeBefore(nonTreeEdge.Target, inEdge, reverseEdge);
            // Stores the collected segment list under the connector edge, so the full routed path
            // can be read back from it later.
            owner.SetEdgeList(nonTreeEdge, routedEdgeList);
            return routedEdge;
        }

        //case 3
        private Edge RouteIntoSplitNode(Edge currentEdge)
        {
            // determine the node to split the corridor step of the tree path
            Node node = pathFollower.Kg5W(currentEdge);
            // redirect the routed edge to the split node
            layoutGraph.ChangeEdge(routedEdge, routedEdge.Source, node, null, RelativePosition.After, null, RelativePosition.After);

            reverseEdge = owner.CreateReverseEdge(routedEdge);

            // retrieve the matching edge
            Edge matchingEdge = null;
            // Walks the neighbor sequence from the reverse edge until it meets an edge that starts
            // at the split node. The loop does not end if no such edge exists.
            matchingEdge = FindOutEdgeAround(node, reverseEdge);

            // swaps the reverse edge with one of the matching neighbors
            owner.InsertChildEdgeAfter(node, matchingEdge, reverseEdge);

            // create the remaining part of the edge
            Edge edge = routedEdge;
            routedEdge = layoutGraph.CreateEdge(node, nonTreeEdge.Target, null, RelativePosition.After, null, RelativePosition.After);

            // the remaining edge of the current input edge
            Edge back = owner.GetPartnerEdge(matchingEdge);
            // The edge linked to the matching edge may point into the split node; its reverse is
            // used so the swap at the split node always works on an edge leaving the node.
            if (back.Source != node)
            {
                back = owner.GetReverseEdge(back);
            }

            // swaps remaining part of edge with matching edge
            owner.InsertNonChildEdgeAfter(node, back, routedEdge);

            // export new split path
            owner.SetPartnerEdge(edge, routedEdge);

            // add the new edge to the list
            ListCell<Edge> cell = routedEdgeList.AddLast(routedEdge);
            //store cell in edge
            owner.SetEdgeCell(routedEdge, cell);
            owner.SetLinkedEdge(routedEdge, nonTreeEdge);

            // The finished segment is returned so its tree places can be updated, while the new
            // remaining segment becomes the routed edge.
            return edge;
        }

        //case 4
        private Edge RouteOutOfSplitNode(Edge currentEdge)
        {
            Node node = pathFollower.Kg5W(currentEdge);

            // redirect the routed edge to the split node
            layoutGraph.ChangeEdge(routedEdge, routedEdge.Source, node, null, RelativePosition.After, null, RelativePosition.After);

            reverseEdge = owner.CreateReverseEdge(routedEdge);

            // retrieve the matching edge
            Edge matchingEdge = FindOutEdge(node, currentEdge.Target);

            // retrieve the neighbor edge
            Edge neighborEdge = owner.GetPartnerEdge(matchingEdge);

            // use the direction that starts at the split node
            if (neighborEdge.Source != node)
            {
                neighborEdge = owner.GetReverseEdge(neighborEdge);
            }

            // swap edge with split edge to create non tree edge path
            owner.InsertNonChildEdgeAfter(node, neighborEdge, reverseEdge);

            //  create edge corresponding to the remaining path following part
            Edge edge = routedEdge;
            // split the edges
            routedEdge = layoutGraph.CreateEdge(node, nonTreeEdge.Target, null, RelativePosition.After, null, RelativePosition.After);

            // swaps the edge to keep the tree structure
            owner.InsertChildEdgeAfter(node, matchingEdge, routedEdge);

            // add the new edge to the list
            ListCell<Edge> cell = routedEdgeList.AddLast(routedEdge);
            //store cell in edge
            owner.SetEdgeCell(routedEdge, cell);
            // set tree edge info
            owner.SetLinkedEdge(routedEdge, nonTreeEdge);
            // export path
            owner.SetPartnerEdge(routedEdge, edge);

            // As in RouteIntoSplitNode, the completed segment goes back to the caller and the
            // fresh segment stays as the routed edge for the next step.
            return edge;
        }

        //case 2
        private Edge RouteAcrossTreeEdge(Edge currentEdge)
        {
            // retrieve the tree edge that has to be split
            Edge edge = pathFollower.Dg52(currentEdge);
            Edge backEdge = owner.GetReverseEdge(edge);
            Edge splitToFirst = null;
            Edge splitToSecond = null;
            Edge firstToSplit = null;
            Edge secondToSplit = null;
            Node firstNode = edge.Target;
            Node secondNode = edge.Source;
            Node splitNode = null;
            GraphVisitorNode firstTreeNode = treeManager.tgdL(firstNode);
            GraphVisitorNode secondTreeNode = treeManager.tgdL(secondNode);
            bool swapped = false;
            // Normalizes the tree edge so that firstNode is the parent of secondNode. When the
            // source's tree node is the parent, the nodes, tree nodes and both edge directions are
            // exchanged and swapped is remembered.
            if (secondTreeNode == firstTreeNode.JNDm())
            {
                swapped = true;
                Node tmpNode = firstNode;
                firstNode = secondNode;
                secondNode = tmpNode;
                GraphVisitorNode tmpTreeNode = firstTreeNode;
                firstTreeNode = secondTreeNode;
                secondTreeNode = tmpTreeNode;
                Edge tmpEdge = backEdge;
                backEdge = edge;
                edge = tmpEdge;
            }

            // After normalizing, this branch runs when the first node is the tree parent of the
            // second; otherwise the split node is attached under the first node's parent.
            if (firstTreeNode == secondTreeNode.JNDm())
            {
                splitNode = layoutGraph.CreateNode();
                owner.MarkActive(splitNode);
                GraphVisitorNode splitTreeNode = treeManager.Igdg(firstTreeNode, splitNode);
                firstTreeNode.vgdt(splitTreeNode);
                // Which direction to replace depends on which of the edge and its back edge is the
                // primary one. The new edges are created in that same direction, so their origin
                // paths keep a consistent orientation.
                if (!owner.IsReversed(backEdge))
                {
                    Edge prevEdge = owner.GetPredecessorEdge(backEdge);
                    Edge linkedEdge = owner.GetPartnerEdge(backEdge);
                    Edge originalEdge = owner.GetLinkedEdge(backEdge);
                    YList<Edge> originalPath = owner.GetEdgeList(originalEdge);
                    owner.MarkDeleted(originalEdge);
                    firstToSplit = layoutGraph.CreateEdge(firstNode, splitNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    splitToFirst = owner.CreateReverseEdge(firstToSplit);
                    splitToSecond = layoutGraph.CreateEdge(splitNode, secondNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    secondToSplit = owner.CreateReverseEdge(splitToSecond);
                    owner.SetLinkedEdge(firstToSplit, originalEdge);
                    owner.SetLinkedEdge(splitToSecond, originalEdge);
                    // Both new halves go in before the removed edge, in path order, and every list
                    // cell is stored so later splits can insert relative to it.
                    ListCell<Edge> cell = originalPath.InsertBefore(firstToSplit, owner.GetEdgeCell(backEdge));
                    owner.SetEdgeCell(firstToSplit, cell);
                    cell = originalPath.InsertBefore(splitToSecond, owner.GetEdgeCell(backEdge));
                    owner.SetEdgeCell(splitToSecond, cell);
                    originalPath.Remove(backEdge);
                    owner.SetPartnerEdge(firstToSplit, linkedEdge);
                    // The predecessor is relinked only when it already had a link, so a path start
                    // without a link is not given one.
                    if (prevEdge != null && owner.GetPartnerEdge(prevEdge) != null)
                    {
                        owner.SetPartnerEdge(prevEdge, splitToSecond);
                    }
                }
                else
                {
                    Edge nextEdge = owner.GetSuccessorEdge(edge);
                    Edge linkedEdge = owner.GetPartnerEdge(edge);
                    Edge originalEdge = owner.GetLinkedEdge(edge);
                    YList<Edge> originalPath = owner.GetEdgeList(originalEdge);
                    owner.MarkDeleted(originalEdge);
                    splitToFirst = layoutGraph.CreateEdge(splitNode, firstNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    firstToSplit = owner.CreateReverseEdge(splitToFirst);
                    secondToSplit = layoutGraph.CreateEdge(secondNode, splitNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    splitToSecond = owner.CreateReverseEdge(secondToSplit);
                    owner.SetLinkedEdge(splitToFirst, originalEdge);
                    owner.SetLinkedEdge(secondToSplit, originalEdge);
                    ListCell<Edge> cell = originalPath.InsertBefore(secondToSplit, owner.GetEdgeCell(edge));
                    owner.SetEdgeCell(secondToSplit, cell);
                    cell = originalPath.InsertBefore(splitToFirst, owner.GetEdgeCell(edge));
                    owner.SetEdgeCell(splitToFirst, cell);
                    originalPath.Remove(edge);
                    owner.SetPartnerEdge(splitToFirst, linkedEdge);
                    if (nextEdge != null && owner.GetPartnerEdge(nextEdge) != null)
                    {
                        owner.SetPartnerEdge(nextEdge, secondToSplit);
                    }
                }

                owner.ReplaceChildEdge(firstNode, backEdge, firstToSplit);
                owner.GetNonChildEdges(splitNode).Add(splitToFirst);
                owner.ReplaceNonChildEdge(secondNode, edge, secondToSplit);
                owner.GetNonChildEdges(splitNode).Add(splitToSecond);
                RemoveEdge(backEdge);
                RemoveEdge(edge);
            }
            else
            {
                splitNode = layoutGraph.CreateNode();
                owner.MarkActive(splitNode);
                GraphVisitorNode parentTreeNode = (GraphVisitorNode)firstTreeNode.JNDm();
                GraphVisitorNode splitTreeNode = treeManager.Igdg(parentTreeNode, splitNode);
                parentTreeNode.vgdt(splitTreeNode);
                if (!owner.IsReversed(backEdge))
                {
                    firstToSplit = layoutGraph.CreateEdge(firstNode, splitNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    splitToFirst = owner.CreateReverseEdge(firstToSplit);
                    splitToSecond = layoutGraph.CreateEdge(splitNode, secondNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    secondToSplit = owner.CreateReverseEdge(splitToSecond);
                    Edge originalEdge = owner.GetLinkedEdge(backEdge);
                    // A null original edge means this tree edge was never split before. It then
                    // becomes the origin of a new two-edge path made of its halves.
                    if (originalEdge == null)
                    {
                        YList<Edge> path = new YList<Edge>();
                        owner.SetEdgeList(backEdge, path);
                        ListCell<Edge> cell = path.AddLast(firstToSplit);
                        owner.SetEdgeCell(firstToSplit, cell);
                        cell = path.AddLast(splitToSecond);
                        owner.SetEdgeCell(splitToSecond, cell);
                        owner.SetLinkedEdge(firstToSplit, backEdge);
                        owner.SetLinkedEdge(splitToSecond, backEdge);
                        owner.MarkDeleted(backEdge);
                    }
                    else
                    {
                        owner.MarkDeleted(originalEdge);
                        YList<Edge> originalPath = owner.GetEdgeList(originalEdge);
                        Edge prevEdge = owner.GetPredecessorEdge(backEdge);
                        Edge nextEdge = owner.GetSuccessorEdge(backEdge);
                        ListCell<Edge> cell = originalPath.InsertBefore(firstToSplit, owner.GetEdgeCell(backEdge));
                        owner.SetEdgeCell(firstToSplit, cell);
                        cell = originalPath.InsertBefore(splitToSecond, owner.GetEdgeCell(backEdge));
                        owner.SetEdgeCell(splitToSecond, cell);
                        originalPath.Remove(backEdge);
                        owner.SetLinkedEdge(firstToSplit, originalEdge);
                        owner.SetLinkedEdge(splitToSecond, originalEdge);
                        // Relinks only neighbors that pointed at the edge being removed, so no
                        // link is left pointing at a deleted edge.
                        if (prevEdge != null && owner.GetPartnerEdge(prevEdge) == backEdge)
                        {
                            owner.SetPartnerEdge(prevEdge, splitToSecond);
                        }

                        if (nextEdge != null && owner.GetPartnerEdge(nextEdge) == backEdge)
                        {
                            owner.SetPartnerEdge(nextEdge, firstToSplit);
                        }
                    }
                }
                else
                {
                    secondToSplit = layoutGraph.CreateEdge(secondNode, splitNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    splitToSecond = owner.CreateReverseEdge(secondToSplit);
                    splitToFirst = layoutGraph.CreateEdge(splitNode, firstNode, null, RelativePosition.After, null,
                        RelativePosition.After);
                    firstToSplit = owner.CreateReverseEdge(splitToFirst);
                    Edge originalEdge = owner.GetLinkedEdge(edge);
                    if (originalEdge == null)
                    {
                        YList<Edge> path = new YList<Edge>();
                        owner.SetEdgeList(edge, path);
                        ListCell<Edge> cell = path.AddLast(secondToSplit);
                        owner.SetEdgeCell(secondToSplit, cell);
                        cell = path.AddLast(splitToFirst);
                        owner.SetEdgeCell(splitToFirst, cell);
                        owner.SetLinkedEdge(secondToSplit, edge);
                        owner.SetLinkedEdge(splitToFirst, edge);
                        owner.MarkDeleted(edge);
                    }
                    else
                    {
                        owner.MarkDeleted(originalEdge);
                        YList<Edge> originalPath = owner.GetEdgeList(originalEdge);
                        Edge prevEdge = owner.GetPredecessorEdge(edge);
                        Edge nextEdge = owner.GetSuccessorEdge(edge);
                        ListCell<Edge> cell = originalPath.InsertBefore(secondToSplit, owner.GetEdgeCell(edge));
                        owner.SetEdgeCell(secondToSplit, cell);
                        cell = originalPath.InsertBefore(splitToFirst, owner.GetEdgeCell(edge));
                        owner.SetEdgeCell(splitToFirst, cell);
                        originalPath.Remove(edge);
                        owner.SetLinkedEdge(secondToSplit, originalEdge);
                        owner.SetLinkedEdge(splitToFirst, originalEdge);
                        if (prevEdge != null && owner.GetPartnerEdge(prevEdge) == edge)
                        {
                            owner.SetPartnerEdge(prevEdge, splitToFirst);
                        }

                        if (nextEdge != null && owner.GetPartnerEdge(nextEdge) == edge)
                        {
                            owner.SetPartnerEdge(nextEdge, secondToSplit);
                        }
                    }
                }

                owner.ReplaceNonChildEdge(firstNode, backEdge, firstToSplit);
                owner.GetNonChildEdges(splitNode).Add(splitToFirst);
                owner.ReplaceNonChildEdge(secondNode, edge, secondToSplit);
                owner.GetNonChildEdges(splitNode).Add(splitToSecond);
                RemoveEdge(backEdge);
                RemoveEdge(edge);
            }

            // Run after the tree edge is replaced: the connector's routed segment is redirected
            // into the new split node, then a new segment continues from there to the target.
            owner.MarkDeleted(nonTreeEdge);
            layoutGraph.ChangeEdge(routedEdge, routedEdge.Source, splitNode, null, RelativePosition.After, null,
                RelativePosition.After);
            Edge oldRoutedEdge = routedEdge;
            Edge oldReverseEdge = owner.CreateReverseEdge(oldRoutedEdge);
            // The swapped flag decides which split half each segment is placed next to, so the
            // connector enters and leaves the split node on opposite sides of the tree path.
            if (swapped)
            {
                owner.InsertNonChildEdgeAfter(splitNode, splitToFirst, oldReverseEdge);
            }
            else
            {
                owner.InsertNonChildEdgeAfter(splitNode, splitToSecond, oldReverseEdge);
            }

            routedEdge = layoutGraph.CreateEdge(splitNode, nonTreeEdge.Target, null, RelativePosition.After, null,
                RelativePosition.After);
            if (swapped)
            {
                owner.InsertNonChildEdgeAfter(splitNode, splitToSecond, routedEdge);
            }
            else
            {
                owner.InsertNonChildEdgeAfter(splitNode, splitToFirst, routedEdge);
            }

            owner.SetLinkedEdge(routedEdge, nonTreeEdge);
            ListCell<Edge> routedCell = routedEdgeList.AddLast(routedEdge);
            owner.SetEdgeCell(routedEdge, routedCell);
            // The segment that now ends at the split node is returned, and the new segment from
            // the split node becomes the routed edge.
            return oldRoutedEdge;
        }

        /// <summary>
        /// Retrieves the next neighbor edge of the given edge whose source is the given node.
        /// </summary>
        /// <returns>The tree edge at node <paramref name="node"/>.</returns>
        private Edge FindOutEdgeAround(Node node, Edge edge)
        {
            Edge out_ = owner.GetNextFaceEdge(edge);
            while (out_.Source != node)
            {
                out_ = owner.GetNextFaceEdge(out_);
            }

            return out_;
        }

        /// <summary>
        /// Retrieves the edge of the tree place of <paramref name="node"/> that starts at <paramref name="source"/>.
        /// </summary>
        /// <returns>The tree edge at node <paramref name="source"/>, or <c>null</c>.</returns>
        private Edge FindOutEdge(Node source, Node node)
        {
            Edge out_ = null;
            // Returns the first edge of the node's tree place that starts at the source, or null
            // if none does; callers use the result without a null check.
            foreach (Edge edge in pathFollower.GetClusterForNode(node).GetEdges())
            {
                if (edge.Source == source)
                {
                    out_ = edge;
                    break;
                }
            }

            return out_;
        }

        private void UpdateTreePlaces(Face place, Edge newEdge)
        {
            Face[] edges;
            Node targetNode = newEdge.Target;
            // Target nodes that pass gg7X have their places updated differently, and only they get
            // the target node passed in.
            if (owner.IsActive(targetNode))
            {
                edges = owner.SplitClusterAt(place, newEdge, targetNode);
            }
            else
            {
                edges = owner.SplitCluster(place, newEdge);
            }

            // let the path follower store the modified tree places.
            pathFollower.UgXB(place, edges);
        }

        private void RemoveEdge(Edge edge)
        {
            // Both branches remove the edge, so nggQ decides nothing here.
            if (owner.IsInserted(edge))
            {
                layoutGraph.Remove(edge);
            }
            else
            {
                layoutGraph.Remove(edge);
            }
        }
    }
}
