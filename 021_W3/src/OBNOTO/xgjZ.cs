using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace OBNOTO
{
	internal abstract class xgjZ : JgH6
	{
		protected abstract IMapper<Node, List<ggbl>> GNjL(LayoutGraph graph);

		protected override IList<ggbl> ENjN(ggvt.JyAo nodeState, cgjK context)
		{
			LayoutGraph graph = context.aNDC().YgUY();
			IMapper<Node, List<ggbl>> mapper = GNjL(graph);
			if (mapper == null)
			{
				// A missing map or missing entry yields the shared empty list rather than null.
				return YList<ggbl>.EmptyList;
			}
			List<ggbl> list = mapper[nodeState.yyEe()];
			if (list == null)
			{
				return YList<ggbl>.EmptyList;
			}
			return list;
		}
	}
}
