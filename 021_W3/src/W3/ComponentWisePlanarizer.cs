/*
 * Planarizes a graph one biconnected component at a time, using an inner planarizer that works on
 * the same shared PlanarizationInfo. cNit strips every edge from the graph. For each component it
 * reinserts only that component's edges, hides nodes left without edges, runs the inner
 * planarizer, records each node's out-edge order and collects the edges the inner planarizer
 * removed. Afterwards the original and temporary edges are reinserted, the collected removed edges
 * are taken out again, out-edges are sorted back into the recorded order and faces are
 * recalculated. vNiq works only after cNit has finished.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;
using zaldaNia.Annotations;

namespace W3 {
    class ComponentWisePlanarizer: IEdgeRemovalPlanarizer {
        LayoutGraph graph;
        /// <summary>
        /// Edges removed by the inner planarizer, gathered over all components of the last cNit
        /// call and cleared at the start of the next one.
        /// </summary>
        readonly YList<Edge> removedEdges;
        readonly IEdgeRemovalPlanarizer innerPlanarizer;
        PlanarizationInfo planarization;
        /// <summary>
        /// Set once cNit completes; vNiq throws until then.
        /// </summary>
        bool planarized;

        public ComponentWisePlanarizer(IEdgeRemovalPlanarizer planarizer) {
            innerPlanarizer = null;
            innerPlanarizer = planarizer;
            removedEdges = new YList<Edge>();
            planarized = false;
        }
        public void cNit(PlanarizationInfo graphPlanarization) {
            YList<Edge> edgesToRestore = null;
            YList<Edge>[] components = null;
            YList<Node> isolatedNodes = new YList<Node>();
            removedEdges.Clear();
            planarization = graphPlanarization;
            graph = graphPlanarization.GetGraph();
            // Each node's list is appended to after every component, so a node in several
            // components ends up with its out-edges grouped component by component, in processing
            // order.
            IMapper<Node, YList<Edge>> edgeOrder = (graph.CreateNodeDataMap<YList<Edge>>());
            components = W3.GraphConnectivity.FindBiconnectedComponents(graphPlanarization.GetGraph(), null, null);
            // edgesToRestore starts as every original edge, and temporary edges are appended to it
            // later, so one reinsertion pass brings back both.
            edgesToRestore = RemoveAllEdges(graph);
            for(int i = 0; i < components.Length; i++) {
                foreach(Edge edge in components[i]) {
                    graph.Reinsert(edge);
                    }
                isolatedNodes.Clear();
                // Nodes outside the current component have no edges at this point; they are
                // removed so the inner planarizer sees only this component, and are put back after
                // it runs.
                foreach(Node node in graph.Nodes) {
                    if(node.Degree == 0) {
                        isolatedNodes.Add(node);
                        graph.Remove(node);
                        }
                    }
                innerPlanarizer.cNit(planarization);
                // Recorded right after the inner run, so the stored order is the embedding chosen
                // for this component.
                a2uV(edgeOrder);
                foreach(Edge edge in innerPlanarizer.vNiq()) {
                    removedEdges.Add(edge);
                    }
                foreach(Node node in isolatedNodes) {
                    graph.Reinsert(node);
                    }
                // Edges that IsTemporary reports are kept to be restored; the others are only removed so
                // the next component starts from an empty edge set.
                foreach(Edge edge in graph.Edges) {
                    if(planarization.IsTemporary(edge)) {
                        edgesToRestore.Add(edge);
                        }
                    graph.Remove(edge);
                    }
                }
            foreach(Edge edge in edgesToRestore) {
                graph.Reinsert(edge);
                }
            // Removed edges may have come back with edgesToRestore just above, so they are taken
            // out again as the last edge step.
            foreach(Edge edge in removedEdges) {
                graph.Remove(edge);
                }
            // Out-edges are put back into the recorded per-component order before the faces are
            // calculated.
            RestoreEdgeOrder(edgeOrder);
            planarization.CalculateFaces();
            graph.DisposeDataMap<YList<Edge>>(edgeOrder);
            planarized = true;
            f2uf();
            }

        public YList<Edge> vNiq() {
            if(planarized) {
                return removedEdges;
                }
            throw new Exception("Invalid Execution Order: call 'createPlanarization' first!");
            }

        /// <summary>
        /// Appends the current out-edges of every node now in graph to that node's list, creating
        /// the list on first use; hidden isolated nodes get nothing for that round.
        /// </summary>
        protected void a2uV(IMapper<Node, YList<Edge>> edgeOrder) {
            foreach(Node node in graph.Nodes) {
                YList<Edge> outEdges = edgeOrder[node];
                if(outEdges == null) {
                    outEdges = new YList<Edge>();
                    edgeOrder[node] = outEdges;
                    }
                foreach(Edge edge in node.OutEdges) {
                    outEdges.Add(edge);
                    }
                }
            }

        /// <summary>
        /// Orders each node's out-edges by their index in that node's recorded list.
        /// </summary>
        void RestoreEdgeOrder(IMapper<Node, YList<Edge>> edgeOrder) {
            foreach(Node node in graph.Nodes) {
                node.SortOutEdges(delegate (Edge edge, Edge other) {
                                return W3.IEnumerableExtensions.Compare(edgeOrder[node].IndexOf(edge), edgeOrder[node].IndexOf(other));
                                });
                }
            }

        /// <summary>
        /// Edges are collected while they are removed, so the caller can reinsert exactly these
        /// later.
        /// </summary>
        YList<Edge> RemoveAllEdges(LayoutGraph layoutGraph) {
            YList<Edge> edges = new YList<Edge>();
            foreach(Edge edge in layoutGraph.Edges) {
                edges.Add(edge);
                layoutGraph.Remove(edge);
                }
            return edges;
            }

        public void f2uf() {
            }
        }
    }
