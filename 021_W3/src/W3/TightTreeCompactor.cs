/*
 * Moves node ranks so that a tree of tight edges grows from the first node, slack being target
 * rank minus source rank minus the edge's minimum length, then renumbers ranks from 0.
 * GrowTightTree adds neighbours reached over zero-slack edges; when none is left, ShiftActiveNodes
 * moves the tree by the smallest positive slack to an outside neighbour, making that edge tight.
 * Only tree nodes that still have outside neighbours are moved directly; finished nodes are logged
 * and receive later shifts when mXpk replays the log.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class TightTreeCompactor
    {
        /// <summary>
        /// Tree nodes that still have a neighbour outside the tree; only these are shifted
        /// directly.
        /// </summary>
        private YList<Node> activeNodes = null;
        /// <summary>
        /// Per raw node index, the node's cell in activeNodes once it joins the tree; a non-null
        /// entry marks tree membership and stays set after the node is finished.
        /// </summary>
        private ListCell<Node>[] nodeCells = null;
        /// <summary>
        /// Holds Node entries (a node finished) and int entries (a shift applied to active nodes)
        /// in the order they happened.
        /// </summary>
        private IList<object> shiftLog = null;
        private int finishedCount = 0;
        private int[] ranks = null;
        private int[] minLengths = null;
        /// <summary>
        /// Per node, the mark value under which it was last taken as a candidate; comparing with
        /// currentMark keeps a node from being queued twice for one slack.
        /// </summary>
        private int[] marks = null;
        private int currentMark = 0;
        private RingQueue<Node> queue = null;

        public TightTreeCompactor()
        {
        }

        /// <summary>
        /// x holds ranks by node index and is changed in place; e holds minimum lengths by edge
        /// index. Returns the number of rank levels, e.g. ranks {2, 4, 3} become {0, 2, 1} and the
        /// result is 3.
        /// </summary>
        public int mXpk(LayoutGraph graph, int[] x, int[] e)
        {
            LayoutAbortController l = graph.Context.LayoutAbortController;
            nodeCells = new ListCell<Node>[graph.Nodes.Count];
            activeNodes = new YList<Node>();
            ranks = x;
            minLengths = e;
            marks = new int[graph.Nodes.Count];
            currentMark = 0;
            queue = new RingQueue<Node>(nodeCells.Length);
            shiftLog = new List<object>(graph.Nodes.Count * 2);
            finishedCount = 0;

            // Start with the first node of the graph
            Node first = graph.Nodes.First;
            int firstIndex = first.Index;
            queue.agx(first);
            nodeCells[firstIndex] = activeNodes.AddFirst(first);

            // Must run before the loops below, which read indices through GetRawIndex and BXXZ rather
            // than Index.
            graph.Call_resetChanges();
            // GrowTightTree empties the queue and ShiftActiveNodes refills it; the shift is
            // skipped once every node is active or finished, which ends the loop. The abort
            // controller's Check can also stop it.
            while (!queue.Empty && !l.Check())
            {
                GrowTightTree();
                if (activeNodes.Count + finishedCount < graph.Nodes.Count)
                {
                    ShiftActiveNodes();
                }
            }

            // Apply the logged shifts in reverse order
            int cumulatedShift = 0;
            // Walking backwards, cumulatedShift is the sum of shifts logged after the current
            // entry, which is what a finished node missed. E.g. log [A, +2, B, -1]: B gets -1, A
            // gets -1 + 2 = 1.
            for (int i = shiftLog.Count - 1; i >= 0; i--)
            {
                object obj = shiftLog[i];
                if (obj is int)
                {
                    // A logged shift applies to all nodes that were finished before it
                    int shift = (int)obj;
                    cumulatedShift += shift;
                }
                else
                {
                    ranks[((Node)obj).Index] += cumulatedShift;
                }
            }

            int cMin = int.MaxValue;
            int cMax = 0;
            for (int i = ranks.Length - 1; i >= 0; i--)
            {
                cMin = Math.Min(cMin, ranks[i]);
                cMax = Math.Max(cMax, ranks[i]);
            }

            // ranks and x are the same array, so this makes the smallest rank 0.
            for (int i = x.Length - 1; i >= 0; i--)
            {
                x[i] = x[i] - cMin;
            }

            nodeCells = null;
            activeNodes = null;
            shiftLog = null;
            minLengths = null;
            queue = null;
            ranks = null;

            return cMax - cMin + 1;
        }


        /// <summary>
        /// For every active node, scans non-tree neighbours, keeps those reached over the edge with
        /// the smallest positive slack, finishes nodes with no non-tree neighbour, then shifts all
        /// remaining active nodes so that edge becomes tight.
        /// </summary>
        private void ShiftActiveNodes()
        {
            // Start a new marking round
            currentMark++;

            // Find the unscheduled neighbors that are reached over edges with the smallest slack
            int maxEdge = Int32.MaxValue;
            // Whether the current smallest slack came from an in-edge or an out-edge; ties are
            // taken only from the same direction because the two need shifts of opposite sign.
            bool isIncomingEdge = true;
            #region

            for (ListCell<Node> dataHolderCell = activeNodes.FirstCell; dataHolderCell != null; dataHolderCell = dataHolderCell.Next)
            {
                Node dataHolder = dataHolderCell.Info;
                // The node is finished if it has no unscheduled neighbors
                bool isFreeEdge = true;

                for (Edge edge = dataHolder.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    Node node = edge.Source;
                    if (nodeCells[node.GetRawIndex()] == null)
                    {
                        // if the slot of the connected node is NULL
                        isFreeEdge = false;

                        // For an in-edge from outside node s this is rank(this) - rank(s) -
                        // minLength; only positive slack makes a candidate.
                        int slack = ranks[dataHolder.GetRawIndex()] - ranks[node.GetRawIndex()] - minLengths[edge.Index];
                        if (slack > 0)
                        {
                            if (slack < maxEdge)
                            {
                                // new smallest slack
                                maxEdge = slack;
                                queue.YgP();
                                // Raising currentMark makes every earlier mark stale, so nodes
                                // collected for a larger slack do not block ties at the new one.
                                currentMark++;
                                queue.Rge(node);
                                marks[node.GetRawIndex()] = currentMark;
                                isIncomingEdge = true;
                            }
                            else if (isIncomingEdge && slack == maxEdge && marks[node.GetRawIndex()] < currentMark)
                            {
                                queue.Rge(node);
                                marks[node.GetRawIndex()] = currentMark;
                            }
                        }
                    }
                }

                for (Edge edge = dataHolder.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    Node node = edge.Target;
                    if (nodeCells[node.GetRawIndex()] == null)
                    {
                        // if the slot of the connected node is NULL
                        isFreeEdge = false;
                        int slack = ranks[node.GetRawIndex()] - ranks[dataHolder.GetRawIndex()] - minLengths[edge.Index];
                        if (slack > 0)
                        {
                            if (slack < maxEdge)
                            {
                                // new smallest slack
                                maxEdge = slack;
                                queue.YgP();
                                currentMark++;
                                queue.Rge(node);
                                marks[node.GetRawIndex()] = currentMark;
                                isIncomingEdge = false;
                            }
                            else if (!isIncomingEdge && slack == maxEdge && marks[node.GetRawIndex()] < currentMark)
                            {
                                queue.Rge(node);
                                marks[node.GetRawIndex()] = currentMark;
                            }
                        }
                    }
                }

                // The node is logged before this round's shift, so the replay in mXpk still gives
                // it this shift although the loop below skips it.
                if (isFreeEdge)
                {
                    // log the finished node
                    shiftLog.Add(dataHolder);
                    finishedCount++;

                    // remove it from the active nodes
                    activeNodes.RemoveCell(nodeCells[dataHolder.GetRawIndex()]);
                }
            }
            #endregion
            // Shift all active nodes by the smallest slack

            int minSlack = isIncomingEdge ? -maxEdge : maxEdge;
            // Example: an active node at rank 5 with an in-edge from an outside node at rank 1 and
            // minimum length 1 has slack 3, so minSlack is -3 and the node moves to 2; an out-edge
            // with slack 3 would shift by +3.
            shiftLog.Add(minSlack);

            for (ListCell<Node> dataHolderCell = activeNodes.FirstCell; dataHolderCell != null; dataHolderCell = dataHolderCell.Next)
            {
                ranks[dataHolderCell.Info.GetRawIndex()] += minSlack;
            }

            // Schedule all marked dataHolders
            for (int i = queue.PgO(); i > 0; i--)
            {
                Node node = queue.Ugu();
                // Each candidate joins the tree and is queued again for the next GrowTightTree
                // pass.
                nodeCells[node.GetRawIndex()] = activeNodes.AddFirst(node);
                queue.Rge(node);
            }
        }

        /// <summary>
        /// Queue-driven growth over tight edges: every outside neighbour with slack exactly 0 joins
        /// the tree and is queued. A node whose outside neighbours all joined is finished and
        /// logged; one with a slack edge stays active.
        /// </summary>
        private void GrowTightTree()
        {
            while (!queue.Empty)
            {
                bool isFreeEdge = true;
                Node node = queue.Ugu();
                int nodeIx = node.GetRawIndex();

                // for all dataHolders that are connected by leaving edges
                for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    Node u = edge.Target;
                    if (nodeCells[u.GetRawIndex()] == null)
                    {
                        //  if the slot of the connected dataHolder is NULL
                        if (ranks[u.GetRawIndex()] - ranks[nodeIx] - minLengths[edge.Index] == 0)
                        {
                            // no slack on this edge->schedule dataHolder
                            queue.Rge(u);
                            nodeCells[u.GetRawIndex()] = activeNodes.AddFirst(u);
                        }
                        else
                        {
                            isFreeEdge = false;
                        }
                    }
                }

                // for all dataHolders that are connected by incoming edges
                for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    Node u = edge.Source;
                    if (nodeCells[u.GetRawIndex()] == null)
                    {
                        // if the slot of the connected dataHolder is NULL
                        if (ranks[nodeIx] - ranks[u.GetRawIndex()] - minLengths[edge.Index] == 0)
                        {
                            // no slack on this edge->schedule dataHolder
                            queue.Rge(u);
                            nodeCells[u.GetRawIndex()] = activeNodes.AddFirst(u);
                        }
                        else
                        {
                            isFreeEdge = false;
                        }
                    }
                }

                if (isFreeEdge)
                {
                    // log the finished node
                    shiftLog.Add(node);
                    finishedCount++;
                    activeNodes.RemoveCell(nodeCells[nodeIx]);
                }
            }
        }
    }
}
