using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Organic;

namespace W3
{
	/// <summary>
	/// Routes the configured graph with straight lines and needs no setup, so WNiG does nothing.
	/// </summary>
	internal sealed class StraightLineAreaEdgeRouter : IAreaEdgeRouter
	{
		private readonly StraightLineEdgeRouter router;

		internal StraightLineAreaEdgeRouter()
		{
			router = new StraightLineEdgeRouter(null);
		}
		public void WNiG(AreaEdgeRoutingData mergedConfig)
		{
		}
		public void RouteEdges(AreaEdgeRoutingData configuration)
		{
			router.ApplyLayout(configuration.P2dl());
		}
		public ILayoutAlgorithm XNiS()
		{
			return router;
		}
	}
}
