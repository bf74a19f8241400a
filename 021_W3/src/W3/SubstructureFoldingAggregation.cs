/*
 * Collapses groups of nodes found by SubstructureAnalyzer into one representative node each, runs
 * the wrapped IAggregationAlgorithm on the reduced graph, then puts the groups back. kNoy builds a
 * node-type mapper, queries parallels, chains, cycles and systems according to the four flags, and
 * wraps each group in a CollapsedSubstructure whose constructor edits the graph at once. After the
 * wrapped call, each CollapsedSubstructure gives its members the representative's aggregation info
 * and restores every edge it recorded through an EdgeState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using static zaldaNia.Utils.Mappers;

namespace W3
{

    /// <summary>
    /// Wraps another IAggregationAlgorithm and, around its kNoy call, folds parallel groups, chains, cycles and
    /// systems into one node each, then restores them afterwards.
    /// </summary>
    internal class SubstructureFoldingAggregation : IAggregationAlgorithm
    {
        /// <summary>
        /// Node flag read in kNoy; a node mapped to true is given its own type string instead of
        /// its node type.
        /// </summary>
        internal static readonly NodeDataKey<bool> lXpO = bXdP.qXdv;

        private readonly IAggregationAlgorithm core;
        /// <summary>
        /// Systems stay off unless WXp3(true) is called; parallels, chains and cycles start
        /// enabled.
        /// </summary>
        private bool aggregateSystems;
        private bool aggregateParallels = true;
        private bool aggregateChains = true;
        private bool aggregateCycles = true;


        internal SubstructureFoldingAggregation(IAggregationAlgorithm h)
        {
            this.core = h;
        }


        public bool vXpE()
        {
            return aggregateSystems;
        }


        public void WXp3(bool z)
        {
            aggregateSystems = z;
        }


        public bool RXp1()
        {
            return aggregateParallels;
        }


        public void PXpl(bool z)
        {
            aggregateParallels = z;
        }


        public bool mXpR()
        {
            return aggregateChains;
        }


        public void DXpe(bool z)
        {
            aggregateChains = z;
        }


        public bool oXpx()
        {
            return aggregateCycles;
        }


        public void UXp8(bool z)
        {
            aggregateCycles = z;
        }

        /// <summary>
        /// Delegates unchanged to the wrapped algorithm; only kNoy adds folding.
        /// </summary>
        public bool bNJN(NodeAggregationSettings context)
        {
            return core.bNJN(context);
        }

        public bool kNoy(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> nodeInfos, NodeAggregationSettings ctx)
        {
            // When WXVu() is 0, node types are not used and every node not flagged in lXpO maps to
            // null, so types never split groups.
            var nodeTypes = ctx.WXVu() == 0
                ? null
                : graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            var ignoredNodes = graph.Context.GetItemData<bool>(lXpO);
            // A flagged node gets "ignore-" joined with the node instead of its type, so it is not
            // given the type shared by the other nodes.
            var nodeTypeMapper = Mappers.FromDelegate<Node, object>(node =>
            {
                if (ignoredNodes != null && ignoredNodes[node])
                {
                    return "ignore-" + node;
                }

                return nodeTypes?[node];
            }, null);
            var edgeDirectedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            var substructures = new YList<CollapsedSubstructure>();
            // Determine the minimum substructure size
            var minSize = Math.Max(3, ctx.LXV3());

            // minSize is at least 3, e.g. LXV3() of 2 gives 3. Each query sees the graph as left
            // by the collapses before it, because every CollapsedSubstructure constructor removes
            // its members right away.
            if (RXp1())
            {
                foreach (var substructure in SubstructureAnalyzer.SXpa(graph, minSize, nodeTypeMapper, edgeDirectedness))
                {
                    substructures.AddFirst(new CollapsedSubstructure(substructure, graph, SubstructureType.sXnB));
                }
            }

            if (mXpR())
            {
                foreach (var substructure in SubstructureAnalyzer.HXpK(graph, minSize, nodeTypeMapper, edgeDirectedness))
                {
                    substructures.AddFirst(new CollapsedSubstructure(substructure, graph, SubstructureType.rXnk));
                }
            }

            if (oXpx())
            {
                foreach (var substructure in SubstructureAnalyzer.zXpb(graph, minSize, nodeTypeMapper, edgeDirectedness))
                {
                    substructures.AddFirst(new CollapsedSubstructure(substructure, graph, SubstructureType.uXna));
                }
            }

            if (vXpE())
            {
                foreach (var substructure in SubstructureAnalyzer.PXpn(graph, minSize, nodeTypeMapper))
                {
                    substructures.AddFirst(new CollapsedSubstructure(substructure, graph, SubstructureType.tXnC));
                }
            }
            
            if (RXp1())
            {
                foreach (var substructure in SubstructureAnalyzer.SXpa(graph, minSize, nodeTypeMapper, edgeDirectedness))
                {
                    substructures.AddFirst(new CollapsedSubstructure(substructure, graph, SubstructureType.sXnB));
                }
            }
            
            // The wrapped algorithm sees only the representatives in place of the collapsed
            // groups.
            var result = core.kNoy(graph, nodeInfos, ctx);
            
            // Every collapse was added at the front, so this loop undoes them newest first; an
            // edge moved by two collapses returns first to where the earlier collapse left it,
            // then to its original endpoints.
            foreach (var substructure in substructures)
            {
                substructure.Expand(graph, nodeInfos, ctx);
            }

            return result;
        }

        public override string ToString()
        {
            return "SubstructureAggregationAlgorithm{" +
                   "core=" + core +
                   '}';
        }

        #region Nested type: Substructure

        /// <summary>
        /// Holds what is needed to undo one collapse: the member nodes, the representative standing
        /// in for them, and the recorded endpoints of each edge that was moved or removed.
        /// </summary>
        private sealed class CollapsedSubstructure
        {
            private readonly Node representative;
            private readonly SubstructureType substructureType;
            private readonly YList<Node> substructureNodes;
            private readonly List<EdgeState> edgeStates;

            internal CollapsedSubstructure(Substructure substructureInfo, LayoutGraph lg, SubstructureType type)
                : this(substructureInfo.Nodes, null, lg, type)
            {
            }

            /// <summary>
            /// If rep is null the first node of n is the representative. It keeps its own edges;
            /// every other member's edges are recorded, then moved or removed, and the member is
            /// removed from the graph.
            /// </summary>
            internal CollapsedSubstructure(YList<Node> n, Node rep, LayoutGraph lg, SubstructureType t)
            {
                substructureNodes = n;
                substructureType = t;
                var repDataHolder = rep ?? n.First;
                representative = repDataHolder;
                edgeStates = new List<EdgeState>();
                // Move all edges of the substructure to the representative (and reinsert them if necessary)
                var substructureSet = new HashSet<Node>(n);

                foreach (var nodeInSubstructure in n)
                {
                    if (nodeInSubstructure != repDataHolder)
                    {
                        // The edges are copied into a list first because ChangeEdge and Remove
                        // alter the node's edge list during the loop; Distinct keeps an edge
                        // listed more than once from being recorded and handled twice.
                        foreach (var edge in nodeInSubstructure.Edges.Distinct().ToList())
                        {
                            edgeStates.Add(new EdgeState(edge));

                            if (edge.SelfLoop)
                            {
                                lg.ChangeEdge(edge, repDataHolder, repDataHolder, null, RelativePosition.After,
                                    null,
                                    RelativePosition.After);
                            }
                            else
                            {
                                var opposite = edge.Opposite(nodeInSubstructure);
                                // An edge between two members is removed rather than redirected;
                                // its EdgeState reinserts it on expansion.
                                if (substructureSet.Contains(opposite))
                                {
                                    lg.Remove(edge);
                                }
                                else
                                {
                                    // Direction is kept: an edge from outside node x into the
                                    // member becomes x to representative, and an edge leaving the
                                    // member becomes representative to the outside target.
                                    var isIncoming = !(edge.Source == nodeInSubstructure);

                                    var newSource =
                                        isIncoming
                                            ? edge.Source
                                            : repDataHolder;
                                    var newTarget =
                                        isIncoming
                                            ? repDataHolder
                                            : edge.Target;

                                    lg.ChangeEdge(edge, newSource, newTarget, null,
                                        RelativePosition.After, null, RelativePosition.After);
                                }
                            }
                        }

                        lg.Remove(nodeInSubstructure);
                    }
                }
            }

            /// <summary>
            /// Must run after the wrapped algorithm so n2i holds the representative's result. Nodes
            /// are reinserted before edges are restored, so each recorded endpoint is back when its
            /// edge is reattached.
            /// </summary>
            internal void Expand(LayoutGraph lg, IMapper<Node, NodeAggregationInfo> n2i, NodeAggregationSettings ctx)
            {
                // Put the nodes back into the graph and give them the representative's info.
                NodeAggregationInfo nodeInfo = n2i[representative];
                foreach (Node originalDataHolder in substructureNodes)
                {
                    if (!lg.Contains(originalDataHolder))
                    {
                        lg.Reinsert(originalDataHolder);
                    }

                    // Each member, the representative included, receives a new NodeAggregationInfo
                    // built from the representative's info.
                    n2i[originalDataHolder] = new NodeAggregationInfo(nodeInfo);
                }

                foreach (EdgeState edgeInfo in edgeStates)
                {
                    edgeInfo.Restore(lg);
                }

                // Move the node info to the first node with more than one edge.
                if (ctx.WXVm() && substructureType == SubstructureType.tXnC)
                {
                    // Only for systems with WXVm() set: once edges are back, the representative's
                    // original info object goes to the first member, in substructureNodes order,
                    // with degree above 1; if none exists, all members keep their copies.
                    Node firstBranchNode = null;
                    foreach (Node branchDataHolder in substructureNodes)
                    {
                        if (branchDataHolder.Degree > 1)
                        {
                            firstBranchNode = branchDataHolder;
                            break;
                        }
                    }

                    if (firstBranchNode != null)
                    {
                        n2i[firstBranchNode] = nodeInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Records an edge with the endpoints it had when the collapse began, so Restore can undo
        /// both removal and endpoint moves.
        /// </summary>
        private sealed class EdgeState
        {
            private readonly Edge edge;
            private readonly Node source;
            private readonly Node target;

            internal EdgeState(Edge dataHolder)
            {
                edge = dataHolder;
                source = dataHolder.Source;
                target = dataHolder.Target;
            }

            internal void Restore(LayoutGraph lg)
            {
                // A removed edge is reinserted first; endpoints are changed only when they differ
                // from the recorded ones.
                if (!lg.Contains(edge))
                {
                    lg.Reinsert(edge);
                }

                if (edge.Source != source || edge.Target != target)
                {
                    lg.ChangeEdge(edge, source, target, null, RelativePosition.After, null, RelativePosition.After);
                }
            }
        }

        #endregion
    }
}
