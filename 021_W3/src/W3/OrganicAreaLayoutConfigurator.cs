/*
 * Copies the minimum node distance read from the graph configuration through BWzp into the wrapped
 * organic layout's default.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;

namespace W3
{
	internal sealed class OrganicAreaLayoutConfigurator : IAreaLayoutConfigurator
	{
		private readonly OrganicLayout m_layout;

		internal OrganicAreaLayoutConfigurator(OrganicLayout layout)
		{
			m_layout = layout;
		}

		public void WNiG(WWzV graphConfig)
		{
			m_layout.DefaultMinimumNodeDistance = graphConfig.BWzp();
		}
	}
}
