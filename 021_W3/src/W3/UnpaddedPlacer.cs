/*
 * Returns the context's default subtree shape for a node, adding no padding or margins.
 */
using zaldaNia.Layout.Graph;

namespace W3;

internal sealed class UnpaddedPlacer : ISeriesParallelPlacer
{
	public SeriesParallelShape HNG5(Node node, SeriesParallelLayoutContext direction)
	{
		return direction.CreateDefaultSubtreeShape(node);
	}
}
