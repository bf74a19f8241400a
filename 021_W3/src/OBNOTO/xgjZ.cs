/*
 * Composite node force whose per-node list of weighted calculators comes from a mapper supplied by
 * the subclass. The mapper is fetched again on every call for the context's current graph.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace OBNOTO
{
	internal abstract class xgjZ : CompositeNodeForce
	{
		protected abstract IMapper<Node, List<WeightedCalculator>> GNjL(LayoutGraph graph);

		protected override IList<WeightedCalculator> ENjN(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context)
		{
			LayoutGraph graph = context.aNDC().GetLayoutGraph();
			IMapper<Node, List<WeightedCalculator>> mapper = GNjL(graph);
			// A missing mapper or a node without a list both yield the shared empty list, so the
			// node gets no contributions.
			if (mapper == null)
			{
				return YList<WeightedCalculator>.EmptyList;
			}
			List<WeightedCalculator> list = mapper[nodeState.GetNode()];
			if (list == null)
			{
				return YList<WeightedCalculator>.EmptyList;
			}
			return list;
		}
	}
}
