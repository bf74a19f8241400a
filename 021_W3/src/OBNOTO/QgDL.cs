/*
 * Module that adds an initializer stage, which copies the graph's grouping into the organic node
 * states. Unless the graph is flat, the stage marks group nodes that have children as folded and
 * links each node's state to its parent's state.
 */
using W3;
namespace OBNOTO
{
	internal class QgDL : ForceCoreModuleBase
	{
		internal sealed class cymr : IOrganicStage
		{
			public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
			{
				if (GraphPathHelpers.IsFlat(state.GetLayoutGraph()))
				{
					return;
				}
				foreach (zaldaNia.Layout.Graph.Node node in state.GetLayoutGraph().Nodes)
				{
					OrganicLayoutState.OrganicNodeInfo nodeState = state.Egvf(node);
					if (state.GetLayoutGraph().IsGroupNode(node) && state.GetLayoutGraph().GetChildren(node).Count > 0)
					{
						nodeState.SetFolded(true);
					}
					zaldaNia.Layout.Graph.Node parent = state.GetLayoutGraph().GetParent(node);
					if (parent != null)
					{
						nodeState.SetParent(state.Egvf(parent));
					}
				}
			}
		}

		public override void WNiG(ForceDirectedLayoutCore layouter)
		{
			// The base call runs the duplicate-type check first, so a rejected module throws
			// before its initializer is added.
			base.WNiG(layouter);
			layouter.AddInitializer(new cymr());
		}
	}
}
