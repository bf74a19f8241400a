/*
 * Assigns every node of a layout graph to a layer of a hierarchical layout, using network simplex
 * ranking. AssignLayers first calls PreprocessCyclic, which reverses a weighted choice of cycle
 * edges so the graph becomes acyclic. A temporary super root is then linked to every source node,
 * and the nodes are ranked. After ranking, the root is removed, the reversed edges are turned
 * back, and NormalizeLayerAssignment packs the raw ranks into consecutive layer indices. Those
 * indices decide which layers are inserted into the context and which layer receives each node.
 */
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using TraversalDirection = zaldaNia.Analysis.TraversalDirection;

namespace CircuitTools.Graphing.Flowchart
{
    public class RiserSimplexLayerAssigner : ILayerAssigner
    {
        // Simple Network Simplex Layering
        public void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            int i;
            DictionaryMapper<Node, int> layerID;
            DictionaryMapper<Edge, int> minLength;
            DictionaryMapper<Edge, int> weight;
            if (!graph.Nodes.Any())
            {
                return;
            }

            // This must run before ranking, because the simplex step works on an acyclic graph.
            // The returned list holds exactly the edges that must be reversed back afterwards.
            List<Edge> reverseEdges = PreprocessCyclic(graph);
            layerID = new DictionaryMapper<Node, int>(0);
            minLength = new DictionaryMapper<Edge, int>(0);
            weight = new DictionaryMapper<Edge, int>(0);
            foreach (Edge edge in graph.Edges)
            {
                // Every real edge asks for a rank gap of at least 3 and has weight 1.
                // NormalizeLayerAssignment later collapses these gaps, so only the relative order
                // of the ranks reaches the layers.
                minLength[edge] = 3;
                weight[edge] = 1;
            }

            // The InDegree test below runs after the cycle reversal, so the root is linked to the
            // sources of the acyclic graph. Zero length lets a source share the root's rank, and
            // zero weight keeps these edges out of the cost.
            Node superRoot = graph.CreateNode();
            foreach (Node node in graph.Nodes)
            {
                if (!node.Equals(superRoot) && node.InDegree == 0)
                {
                    Edge superRootEdge = graph.CreateEdge(superRoot, node);
                    minLength[superRootEdge] = 0;
                    weight[superRootEdge] = 0;
                }
            }

            // Rank Assignment
            LayoutGraphAlgorithms.SimplexRankAssignment(graph, layerID, minLength, weight);
            // The root is removed before normalizing, so it is never counted as a rank or added to
            // a layer.
            graph.Remove(superRoot);

            // Postprocessing after acyclic layout
            foreach (Edge edge_rev in reverseEdges)
            {
                // Layer numbers are kept as computed, so each restored edge now points from a
                // higher rank to a lower one.
                graph.ReverseEdge(edge_rev);
            }

            // Example: raw ranks 0, 3, 3 and 9 become 0, 1, 1 and 2, and 3 layers are returned.
            int layers = NormalizeLayerAssignment(graph, layerID);
            // create layers
            // NOTE: If the graph is empty, none of the layers will be filled. No need to case/check
            for (i = 0; i < layers; i++)
            {
                // requests a layer to be inserted at this point, if none already exists
                layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, i);
            }

            // fill layers with nodes
            foreach (Node node in graph.Nodes)
            {
                // layerID now holds only the indices 0 to layers-1, and each of them matches a
                // layer inserted above.
                layoutContext.Layers[layerID[node]].Add(node);
            }
        }

        private static List<Edge> PreprocessCyclic(LayoutGraph graph)
        {
            // The roots are the nodes with no incoming edge; for a node that also has no outgoing
            // edge, an extra test on its total edge count is applied.
            List<Node> roots = graph.Nodes.Where(delegate (Node n)
            {
                if (n.InDegree != 0)
                {
                    return false;
                }
                if (n.OutDegree == 0)
                {
                    return n.Edges.Count() <= 2;
                }
                return true;
            }).ToList();
            // When every node has an incoming edge, as in a pure cycle, the BFS starts from the
            // first node.
            if (roots.Count == 0 && graph.Nodes.Any())
            {
                roots.Add(graph.Nodes.First());
            }
            DictionaryMapper<Node, int> bfsNumbers = new DictionaryMapper<Node, int>(0);
            LayoutGraphAlgorithms.Bfs(graph, roots, bfsNumbers, TraversalDirection.Successor);
            DictionaryMapper<Edge, double> weights = new DictionaryMapper<Edge, double>(0.0);
            foreach (Edge edge in graph.Edges)
            {
                // An edge from a higher BFS value to a lower one costs 1, and every other edge,
                // including edges between equal values, costs 5. Cycle edges that run back against
                // the traversal are therefore the cheaper ones for FindCycleEdges to select.
                weights[edge] = ((bfsNumbers[edge.Source] > bfsNumbers[edge.Target]) ? 1 : 5);
            }

            DictionaryMapper<Edge, bool> cycleEdges = new DictionaryMapper<Edge, bool>(false);
            LayoutGraphAlgorithms.FindCycleEdges(graph, cycleEdges, weights);
            List<Edge> reverseEdges = new List<Edge>();
            // Iterating over a snapshot, because reversing edges changes the graph's edge
            // collection during the loop.
            foreach (Edge edge2 in graph.Edges.ToList())
            {
                if (cycleEdges[edge2])
                {
                    graph.ReverseEdge(edge2);
                    reverseEdges.Add(edge2);
                }
            }

            return reverseEdges;
        }

        private static int NormalizeLayerAssignment(LayoutGraph g, DictionaryMapper<Node, int> layer)
        {
            if (!g.Nodes.Any())
            {
                return 0;
            }

            Node[] nodesByRank = g.Nodes.ToArray();
            // Sorts ascending by rank: the comparer returns -1, 0 or 1 as r1 is below, equal to or
            // above r2.
            Array.Sort(nodesByRank, delegate (Node n1, Node n2)
            {
                int r1 = layer[n1];
                int r2 = layer[n2];
                if (r1 >= r2)
                {
                    if (r1 <= r2)
                    {
                        return 0;
                    }
                    return 1;
                }
                return -1;
            });
            // The graph is non-empty here, so index 0 exists. A new index starts only when the
            // rank changes, so equal ranks share an index.
            int lastRank = layer[nodesByRank[0]];
            int newLayerIndex = 0;
            for (int i = 0; i < nodesByRank.Length; i++)
            {
                int rank = layer[nodesByRank[i]];
                if (rank != lastRank)
                {
                    newLayerIndex++;
                    lastRank = rank;
                }
                layer[nodesByRank[i]] = newLayerIndex;
            }

            return newLayerIndex + 1;
        }
    }
}
