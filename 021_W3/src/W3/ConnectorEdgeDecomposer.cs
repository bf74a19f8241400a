/*
 * Replaces every connector edge of the layout graph with a chain of new edges that follow the
 * hierarchy. The chain climbs from the source's tree node through JNDm links and then runs back
 * down to the target's tree node. Each new edge gets a reverse edge and a cell in a path list
 * registered for the original edge. Each new edge is linked to the original edge and chained to
 * its neighbour by partner links. The original edge and its reverse are then removed. Outgoing
 * edges are classified before this and sorted after.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Decomposes each connector edge into a path of edges that follows the tree
    /// structure from the source node up to the common ancestor and down to the target node.
    /// </summary>
    internal sealed class ConnectorEdgeDecomposer
    {
        private readonly PlanarEmbeddingData owner;
        private readonly zaldaNia.Layout.Graph.LayoutGraph layoutGraph;
        private readonly GroupVisitorTree treeManager;

        public ConnectorEdgeDecomposer(PlanarEmbeddingData parent)
        {
            owner = parent;
            layoutGraph = owner.GetGraph();
            treeManager = owner.GetHierarchy();
        }

        public static YList<Edge> UgXM(PlanarEmbeddingData parent)
        {
            ConnectorEdgeDecomposer prepareLocal = new ConnectorEdgeDecomposer(parent);
            return prepareLocal.RgXx();
        }

        public YList<Edge> RgXx()
        {
            YList<Edge> specEdges = new YList<Edge>();
            owner.ClassifyAllOutEdges();
            // The edges are copied into an array first, because each decomposition adds new edges
            // and removes the originals from the graph.
            Edge[] edges = layoutGraph.Collect_All_Edges();
            for (int i = 0; i < edges.Length; i++)
            {
                if (egX8(edges[i]) != null)
                {
                    // Only edges that were actually decomposed are collected; by now they are no
                    // longer in the graph.
                    specEdges.Add(edges[i]);
                }
            }

            owner.SortAllOutEdges();
            return specEdges;
        }

        /// <summary>
        /// Returns null if the edge is not in the graph, or if AgdT already holds for its end
        /// nodes. Otherwise it returns the new path.
        /// </summary>
        public YList<Edge> egX8(Edge edge)
        {
            if (!layoutGraph.Contains(edge))
            {
                return null;
            }

            // A reversed edge is swapped for its reverse, so the source and target used below
            // belong to the stored direction.
            if (owner.IsReversed(edge))
            {
                edge = owner.GetReverseEdge(edge);
            }
            EdgeCrossingBendCosts graph = owner.GetEmbedding().GetWeightProvider();

            // retrieve a source to target tree path
            Edge backEdge = owner.GetReverseEdge(edge);
            YList<Edge> edgePath = null;
            GraphVisitorNode algoAddedSrcNode, algoAddedTgtNode;
            algoAddedSrcNode = treeManager.tgdL(edge.Source);
            algoAddedTgtNode = treeManager.tgdL(edge.Target);
            if (VisitorTreeUtil.AgdT(algoAddedSrcNode, algoAddedTgtNode))
            {
                return null;
            }

            YList<GraphVisitorNode> algoTargetToRoot = new YList<GraphVisitorNode>();
            edgePath = new YList<Edge>();
            // The list is registered empty and filled in place by both loops below.
            owner.SetEdgeList(edge, edgePath);
            // Lifts the target node until its aND3 is no greater than the source's, stacking each
            // node passed. For example, with source 2 and target 4, two nodes are pushed and the
            // target stops at a node with aND3 2.
            while (algoAddedTgtNode.aND3() > algoAddedSrcNode.aND3())
            {
                algoTargetToRoot.Push(algoAddedTgtNode);
                algoAddedTgtNode = (GraphVisitorNode)algoAddedTgtNode.JNDm();
            }

            Edge
            prevEdge = null;
            Edge
            prevBackEdge = null;

            // compute path by subtree structure
            GraphVisitorNode algoAddedNodeTemp;
            // Each step adds an edge from the source node to its JNDm node. While both sides have
            // equal aND3, the target side is lifted as well, so both sides rise together until
            // AgdT holds.
            while (!VisitorTreeUtil.AgdT(algoAddedSrcNode, algoAddedTgtNode))
            {
                algoAddedNodeTemp = (GraphVisitorNode)algoAddedSrcNode.JNDm();

                Edge
                currentEdge = layoutGraph.CreateEdge(algoAddedSrcNode.ggdR(), algoAddedNodeTemp.ggdR(), null,
                    RelativePosition.After, null, RelativePosition.After);
                owner.CreateReverseEdge(currentEdge);
                ListCell<Edge>
                pos = edgePath.AddLast(currentEdge);
                owner.SetEdgeCell(currentEdge, pos);
                owner.SetLinkedEdge(currentEdge, edge);

                if (prevEdge != null)
                {
                    owner.SetPartnerEdge(prevEdge, currentEdge);
                }

                if (algoAddedSrcNode.aND3() == algoAddedTgtNode.aND3())
                {
                    algoTargetToRoot.Push(algoAddedTgtNode);
                    algoAddedTgtNode = (GraphVisitorNode)algoAddedTgtNode.JNDm();
                }

                prevEdge = currentEdge;
                algoAddedSrcNode = algoAddedNodeTemp;
            }

            // The node where the climb stopped is pushed too, so the descent creates an edge into
            // it first.
            algoTargetToRoot.Push(algoAddedTgtNode);

            // now run back down the path to the target
            while (algoTargetToRoot.tRP != 0)
            {
                algoAddedTgtNode = algoTargetToRoot.Pop();

                Edge
                currentEdge = layoutGraph.CreateEdge(algoAddedSrcNode.ggdR(), algoAddedTgtNode.ggdR(), null,
                    RelativePosition.After, null, RelativePosition.After);
                owner.CreateReverseEdge(currentEdge);
                ListCell<Edge>
                pos = edgePath.AddLast(currentEdge);
                owner.SetEdgeCell(currentEdge, pos);
                owner.SetLinkedEdge(currentEdge, edge);

                // On the first step down prevBackEdge is null, so this clears the partner. The
                // check below links the last upward edge to this first downward edge.
                owner.SetPartnerEdge(currentEdge, prevBackEdge);

                if (prevEdge != null && prevBackEdge == null)
                {
                    owner.SetPartnerEdge(prevEdge, currentEdge);
                }

                prevBackEdge = currentEdge;
                prevEdge = currentEdge;
                algoAddedSrcNode = algoAddedTgtNode;
            }

            // connect the path with the edge
            // connect first changed edge with source
            owner.ReplaceNonChildEdge(edge.Source, edge, edgePath.First);
            owner.ReplaceNonChildEdge(edge.Target, backEdge, owner.GetReverseEdge(edgePath.Last));

            // notify the graph about the replaced edge
            if (graph != null)
            {
                graph.N2RW(edge, edgePath);
            }

            // clean up
            layoutGraph.Remove(edge);
            layoutGraph.Remove(backEdge);

            return edgePath;
        }
    }
}
