using W3;
namespace OBNOTO
{
	internal class QgDL : ForceCoreModuleBase
	{
		internal sealed class cymr : IOrganicStage
		{
			public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
			{
				// Nothing to prepare when the check on the graph returns true.
				if (GraphPathHelpers.IsFlat(state.YgUY()))
				{
					return;
				}
				foreach (zaldaNia.Layout.Graph.Node node in state.YgUY().Nodes)
				{
					OrganicLayoutState.OrganicNodeInfo nodeState = state.Egvf(node);
					// Only group nodes that actually have children are flagged.
					if (state.YgUY().IsGroupNode(node) && state.YgUY().GetChildren(node).Count > 0)
					{
						nodeState.YyAF(true);
					}
					zaldaNia.Layout.Graph.Node parent = state.YgUY().GetParent(node);
					if (parent != null)
					{
						nodeState.WyAh(state.Egvf(parent));
					}
				}
			}
		}

		public override void WNiG(ForceDirectedLayoutCore layouter)
		{
			// The base call runs the duplicate check before the preparation step is registered.
			base.WNiG(layouter);
			layouter.AddInitializer(new cymr());
		}
	}
}
