// Missing from the first commit; written from its caller in PartialLayout, beside its organic and
// orthogonal counterparts (OrganicAreaLayoutConfigurator, GridSpacingConfigurator).
using zaldaNia.Layout.Hierarchical;

namespace W3
{
	/// <summary>
	/// Passes the minimum node distance from the configuration to the hierarchical layout.
	/// </summary>
	internal sealed class HierarchicalCoreLayoutConfigurator : IAreaLayoutConfigurator
	{
		private readonly HierarchicalLayout layout;

		internal HierarchicalCoreLayoutConfigurator(HierarchicalLayout layout)
		{
			this.layout = layout;
		}

		public void WNiG(WWzV graphConfig)
		{
			layout.NodeDistance = graphConfig.BWzp();
		}
	}
}
