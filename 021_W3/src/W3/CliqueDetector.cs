/*
 * Finds cliques of at least Cardinality nodes with a greedy, approximate search. Nodes too weakly
 * connected to belong to such a clique are hidden first. Within each membership value, nodes are
 * then taken in order of falling degree. Each one's unvisited neighbours are checked to see
 * whether they already form a complete graph, or would form one after dropping a single neighbour.
 * Found cliques mark their nodes visited, so no node is reported in two cliques of the same pass.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Detects clique substructures with a minimum cardinality.
    /// </summary>
    internal class CliqueDetector : SubstructureFinderBase
    {
        /// <summary>
        /// Gets/sets the minimum cardinality of the detected structures.
        /// </summary>        
        public int Cardinality
        {
            get
            {
                return cardinality;
            }

            set
            {
                cardinality = value;
            }
        }

        /// <summary>
        /// Detects clique substructures with a minimum cardinality.
        /// </summary>        
        internal override IList<Substructure> iNJd(LayoutGraph graph)
        {
            List<Substructure> result = new List<Substructure>();

            // calculate amount of clique edges
            int nodeAmount = Cardinality * (Cardinality - 1) / 2;
            // abort early
            if (graph.Nodes.Count < Cardinality || graph.Edges.Count < nodeAmount)
            {
                return result;
            }

            LayoutGraphHider hider = new LayoutGraphHider(graph);

            cXpj(graph, hider);
            ClusteringCoefficient.HideSelfLoopsAndMultiEdges(graph, hider, false);

            // Every member of a clique of Cardinality nodes has at least Cardinality − 1
            // neighbours. With cardinality 4, nodes of degree below 3 cannot take part and are
            // hidden.
            int minDegree = Cardinality - 1;
            // hide all nodes with degree < cardinality - 1
            foreach (Node node in graph.Nodes)
            {
                if (node.Degree < minDegree)
                {
                    hider.Hide(node);
                }
            }

            IList<object> membershipColors = PXpw(graph);

            PartitionNodeHider<object> tokenSupport = null;
            // check whether memberships are used
            if (membershipColors.Count > 1)
            {
                IMapper<Node, object> memberships = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
                tokenSupport = new PartitionNodeHider<object>(graph, memberships);
            }

            foreach (object color in membershipColors)
            {
                if (tokenSupport != null)
                {
                    tokenSupport.GXNM(color);
                }

                YList<Node> nodes = LinkedItemEnumerableExtensions.ToYList<Node>(graph.Nodes);
                // sort descending according to their degree
                nodes.Sort(delegate(Node o1, Node o2)
                {
                    return -W3.IEnumerableExtensions.Compare(o1.Degree, o2.Degree);
                });
                // A fresh visited map is created for each membership value.
                IMapper<Node, bool> visited = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();

                foreach (Node start in nodes)
                {
                    if(!visited[start])
                    {
                        // only regard unvisited
                        YList<Node> newly = GetNewlyFoundAdjacent(start, visited);
                        int foundNodes = newly.Count;
                        // Too few unvisited neighbours to complete a clique with start, so this
                        // node is skipped.
                        if (foundNodes < minDegree)
                        {
                            continue;
                        }
                        int maxCliqueEdges = foundNodes * (foundNodes - 1) / 2;
                        // check whether the newly found neighbors already refers to a complete clique
                        int amount = CalculateAmountOfEdgesBetween(newly, null);
                        if (maxCliqueEdges == amount)
                        {
                            // everything found
                            YList<Node> clique = new YList<Node>(start);
                            clique.AddAll(newly);
                            result.Add(new Substructure(clique));
                            SetToVisited(clique, visited);
                        }
                        else if (foundNodes >= Cardinality)
                        {
                            // one node is not contained in one required clique
                            int possibleCliqueSize = (foundNodes - 1) * (foundNodes - 1 - 1) / 2;
                            if (amount > possibleCliqueSize)
                            {
                                // check per removal one neighbor whether the resulting subgraph is complete
                                ICursor<Node> ncursor = newly.GetCursor();
                                while (ncursor.Ok)
                                {
                                    Node node = ncursor.Current;
                                    // The first neighbour whose removal leaves exactly
                                    // possibleCliqueSize edges is dropped, and start plus the rest
                                    // is recorded. Any later candidates are not tried.
                                    if (CalculateAmountOfEdgesBetween(newly, node) == possibleCliqueSize)
                                    {
                                        newly.RemoveAt(ncursor);
                                        YList<Node> clique = new YList<Node>(start);
                                        clique.AddAll(newly);
                                        result.Add(new Substructure(clique));
                                        SetToVisited(clique, visited);
                                        break;
                                    }
                                    ncursor.Next();
                                }
                            }
                        }
                    }
                }
            }
            if (tokenSupport != null)
            {
                tokenSupport.YXNP();
            }
            hider.UnhideAll();
            return result;
        }

        /// <summary>
        /// The default amount of nodes inside the substructures.
        /// </summary>
        private int cardinality = 4;

        private static void SetToVisited(YList<Node> clique, IMapper<Node, bool> map)
        {
            foreach (Node node in clique)
            {
                map[node] = true;
            }
        }

        /// <summary>
        /// Returns all adjacent nodes that are not flagged as visited.
        /// </summary>        
        private static YList<Node> GetNewlyFoundAdjacent(Node current, IMapper<Node, bool> visited)
        {
            YList<Node> list = new YList<Node>();
            foreach (Node adj in current.Neighbors)
            {
                if (!visited[adj])
                {
                    list.Add(adj);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the amount of edges inside this node set.
        /// </summary>        
        private static int CalculateAmountOfEdgesBetween(YList<Node> nodes, Node ignore)
        {
            int amount = 0;
            HashSet<Node> set = new HashSet<Node>(nodes);
            set.Remove(ignore);
            foreach (Node current in nodes)
            {
                if (!current.Equals(ignore))
                {
                    foreach (Edge edge in current.OutEdges)
                    {
                        Node opp = edge.Target;
                        if (set.Contains(opp))
                        {
                            // node is included
                            amount++;
                        }
                    }
                }
            }
            return amount;
        }
    }
}
