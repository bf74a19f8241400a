/*
 * Gives each edge an integer bend cost and an integer crossing cost, scaled from per-edge values
 * in the graph's context data, and updates that map through edge-change callbacks. The constructor
 * builds the whole map once. When neither data source exists, the map stays null and every query
 * returns the default of 1 for both costs. A lookup with no entry tries the edge's reverse in the
 * planarization, then falls back to the default. The change callbacks copy an existing edge's cost
 * onto the edges passed in and onto their reverses.
 */
using System;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3 {
    sealed class EdgeCrossingBendCosts: IEdgeChangeListener {

        IMapper<Edge, EdgeCost> costs;
        EdgeCost defaultCost;
        PlanarizationInfo planarization;

        public EdgeCrossingBendCosts(LayoutGraph graph, PlanarizationInfo graphPlanarization) {
            defaultCost = new EdgeCost(1, 1);
            planarization = graphPlanarization;
            costs = CreateCosts(graph);
        }

        /// <summary>
        /// A missing data source counts as cost 1 for every edge. Min and max are taken over
        /// positive finite values only; one factor per kind then rescales all values, which are
        /// rounded up.
        /// </summary>
        static IMapper<Edge, EdgeCost> CreateCosts(LayoutGraph layouterGraph) {
            IMapper<Edge, double> context = layouterGraph.Context.GetItemData<double>(OrthogonalLayout.EdgeCrossingCostDataKey);
            IMapper<Edge, double> localContext = layouterGraph.Context.GetItemData<double>(OrthogonalLayout.EdgeBendCostDataKey);
            if(context == null && localContext == null) {
                return null;
                }
            double minCrossingCost = double.MaxValue;
            double maxCrossingCost = 0;
            double minBendCost = double.MaxValue;
            double maxBendCost = 0;
            foreach(Edge edge in layouterGraph.Edges) {
                double crossingCost = context == null ? 1 : context[edge];
                if(crossingCost > 0 && crossingCost < double.MaxValue) {
                    minCrossingCost = Math.Min(minCrossingCost, crossingCost);
                    maxCrossingCost = Math.Max(maxCrossingCost, crossingCost);
                    }
                double bendCost = localContext == null ? 1 : localContext[edge];
                if(bendCost > 0 && bendCost < double.MaxValue) {
                    minBendCost = Math.Min(minBendCost, bendCost);
                    maxBendCost = Math.Max(maxBendCost, bendCost);
                    }
                }
            double bendFactor;
            // max 0 means no positive finite value was found. With max below 100 and a ratio below
            // 100, the cheapest edge maps to 1; otherwise the dearest maps to 100. E.g. costs 2,
            // 5, 10 give factor 0.5 and scaled 1, 3 (2.5 rounded up), 5; costs 1 and 500 give
            // factor 0.2 and scaled 1, 100.
            if(maxBendCost == 0) {
                bendFactor = 0;
                }
            else if(maxBendCost < 100 && maxBendCost / minBendCost < 100) {
                bendFactor = 1 / minBendCost;
                }
            else {
                bendFactor = 100 / maxBendCost;
                }
            double crossingFactor;
            if(maxCrossingCost == 0) {
                crossingFactor = 0;
                }
            else if(maxCrossingCost < 100 && maxCrossingCost / minCrossingCost < 100) {
                crossingFactor = 1 / minCrossingCost;
                }
            else {
                crossingFactor = 100 / maxCrossingCost;
                }
            IMapper<Edge, EdgeCost> result = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeCost>();
            foreach(Edge edge in layouterGraph.Edges) {
                double crossingCost = context == null ? 1 : context[edge];
                double bendCost = localContext == null ? 1 : localContext[edge];
                // MaxValue and infinity become a fixed 1000 instead of being scaled. Zero or
                // negative inputs scale to values that EdgeCost clamps to 0.
                double scaledCrossingCost = crossingCost == double.MaxValue || crossingCost == Double.PositiveInfinity ? 1000 : crossingCost * crossingFactor;
                double scaledBendCost = bendCost == double.MaxValue || bendCost == Double.PositiveInfinity ? 1000 : bendCost * bendFactor;
                result[edge] = (new EdgeCost(Math.Ceiling(scaledBendCost), Math.Ceiling(scaledCrossingCost)));
                }
            return result;
            }

        /// <summary>
        /// Edges created after construction have no entry; the reverse is tried before the default.
        /// </summary>
        EdgeCost GetCost(Edge a) {
            if(costs == null) {
                return defaultCost;
                }
            EdgeCost cost = costs[a];
            if(cost == null && planarization != null) {
                Edge reverse = planarization.GetReverse(a);
                cost = costs[reverse];
                }
            return cost ?? defaultCost;
            }

        public double k2uz(Edge a) {
            return GetCost(a).CrossingCost;
            }

        public double C2Rd(Edge a) {
            return GetCost(a).BendCost;
            }

        public void N2RW(Edge edge, YList<Edge> edges) {
            ANik(edge, edges.ToArray());
            }

        /// <summary>
        /// Every edge in edges takes the current cost of edge, and so does its reverse when it has
        /// one. Nothing is stored while costs is null.
        /// </summary>
        public void ANik(Edge edge, Edge[] edges) {
            if(costs == null) {
                return;
                }
            EdgeCost cost = GetCost(edge);
            for(int i = 0; i < edges.Length; i++) {
                Edge part = edges[i];
                costs[part] = cost;
                Edge reverse = planarization.GetReverse(part);
                if(reverse != null) {
                    costs[reverse] = cost;
                    }
                }
            }

        /// <summary>
        /// The merged edge and its reverse both take the cost of the first edge in edges.
        /// </summary>
        public void nNih(Edge[] edges, Edge merged) {
            if(costs == null) {
                return;
                }
            EdgeCost cost = GetCost(edges[0]);
            costs[merged] = cost;
            costs[planarization.GetReverse(merged)] = cost;
            }

        /// <summary>
        /// Both face callbacks are empty; costs are kept per edge only.
        /// </summary>
        public void DNiV(Edge edge, Face[] oldFaces, Face[] newFaces) {
            }

        public void TNip(Edge edge, Face[] oldFaces, Face[] newFaces) {
            }

        /// <summary>
        /// Immutable cost pair; negative inputs are clamped to 0.
        /// </summary>
        sealed class EdgeCost {
            internal readonly double BendCost;
            internal readonly double CrossingCost;

            internal EdgeCost(double bendCost, double crossingCost) {
                BendCost = Math.Max(0, bendCost);
                CrossingCost = Math.Max(0, crossingCost);
                }
            }
        }
    }
