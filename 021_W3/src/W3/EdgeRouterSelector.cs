using System;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Layout.Tree;

namespace W3
{
	/// <summary>
	/// Keeps the router chosen by the last WNiG call. RouteEdges and GetRouter depend on WNiG
	/// having run first, because router is null until then.
	/// </summary>
	internal class EdgeRouterSelector : IAreaEdgeRouter
	{
		private IAreaEdgeRouter router;

		/// <summary>
		/// chooses an edge router for the given data and routes the edges with it.
		/// </summary>
		/// <param name="data">the routing data</param>
		public void WNiG(AreaEdgeRoutingData data)
		{   // choose the right edge router
			router = ChooseRouter(data.P2dl(), data);

			// do the actual routing
			router.WNiG(data);
		}

		// routing the edges
		public void RouteEdges(AreaEdgeRoutingData data)
		{
			router.RouteEdges(data);
		}

		internal IAreaEdgeRouter GetRouter()
		{
			return router;
		}

		// dispatches between routing algorithms depending on the current data
		protected virtual IAreaEdgeRouter ChooseRouter(zaldaNia.Layout.Graph.LayoutGraph graph, AreaEdgeRoutingData data)
		{
			// The scope masks come from partial layout data. A missing key leaves the mapper null,
			// and that counts as no restriction.
			EdgeRouterSelector.ScopeFilter ctx = new EdgeRouterSelector.ScopeFilter();
			ctx.nodeScope = graph.Context.GetItemData<bool>(zaldaNia.Layout.Partial.PartialLayout.NodeScopeDataKey);
			ctx.edgeScope = graph.Context.GetItemData<bool>(zaldaNia.Layout.Partial.PartialLayout.EdgeScopeDataKey);

			// The mapper answers true for edges outside both scopes, so the style detection looks
			// only at the fixed, existing edges.
			IMapper<zaldaNia.Layout.Graph.Edge, bool> scope = Mappers.FromDelegate<zaldaNia.Layout.Graph.Edge, bool>(ctx.IsOutOfScope, null);

			bool orthogonal = IsOrthogonal(graph, scope);
			// Orthogonal is tested first, so a graph that meets both tests is treated as
			// orthogonal.
			if (orthogonal || IsOctilinear(graph, scope))
			{
				// if the existing edges are orthogonal or octilinear, keep that routing style
				data.J2dg(orthogonal ? zaldaNia.Layout.Partial.RoutingStyle.Orthogonal : zaldaNia.Layout.Partial.RoutingStyle.Octilinear);
				return new PartialEdgeRouter();
			}

			// Otherwise straight-line routing is most appropriate.
			data.J2dg(zaldaNia.Layout.Partial.RoutingStyle.StraightLine);
			return new StraightLineAreaEdgeRouter();
		}

		// check graph properties
		/// <summary>
		/// Checks whether the edges are routed orthogonally.
		/// </summary>
		/// <param name="graph"></param>
		/// <param name="scope">if scope is null all edges are consideres, otherwise only the subset for wich the mapper
		/// provides true.</param>
		internal static bool IsOrthogonal(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<Edge, bool> scope)
		{
			return LayoutGraphUtil.IsOrthogonal(graph, scope, 1e-4);
		}

		internal static bool IsOctilinear(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<Edge, bool> scope)
		{
			// Despite their names, these counters hold the number of edges in scope, the number of
			// octilinear edges and the number of edges without bends.
			int orthogonalModel = 0;
			int straightLineModel = 0;
			int numberOfEdgesWithoutBends = 0;

			foreach (Edge edge in graph.Edges)
			{
				if (scope != null && !scope[edge])
				{
					continue;
				}
				++orthogonalModel;
				if (edge.Bends.Count == 0)
				{
					++numberOfEdgesWithoutBends;
				}
				bool isToLine = true;
				foreach (LineSegment lineSegment in GraphPathHelpers.GetPathSegments(edge))
				{
					double xLen = Math.Abs(lineSegment.DeltaX);
					double yLen = Math.Abs(lineSegment.DeltaY);

					// check for axis-parallel or diagonal segments with a small epsilon value
					if (xLen > 0.001 && yLen > 0.001 && Math.Abs(xLen - yLen) > 0.001)
					{
						// found a segment that is neither axis-parallel nor diagonal
						isToLine = false;
						break;
					}
				}
				// count the edges whose segments are all octilinear
				if (isToLine)
				{
					++straightLineModel;
				}
			}

			// the graph has an octilinear-like structure when all edges are octilinear, or when more than half
			// of its edges are octilinear and they outnumber the edges without bends.
			return orthogonalModel == straightLineModel || straightLineModel > numberOfEdgesWithoutBends && straightLineModel > 0.5 * orthogonalModel;
		}

		/// <summary>
		/// Returns <c>null</c>.
		/// </summary>
		public ILayoutAlgorithm XNiS()
		{
			return null;
		}

		private sealed class ScopeFilter
		{
			public IMapper<zaldaNia.Layout.Graph.Node, bool> nodeScope;
			public IMapper<zaldaNia.Layout.Graph.Edge, bool> edgeScope;
			
			public ScopeFilter() { }

			/// <summary>
			/// True when neither endpoint is in the node scope and the edge is not in the edge
			/// scope. A null scope counts as not covering the edge.
			/// </summary>
			internal bool IsOutOfScope(Edge edge)
			{
				return (nodeScope == null || 
						! nodeScope[edge.Source] && 
						! nodeScope[edge.Target]) && 
						(edgeScope == null || 
						! edgeScope[edge]);
			}
		}
	}
}
