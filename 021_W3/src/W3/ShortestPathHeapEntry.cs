/*
 * Pairs a node with its index as one reusable heap entry per node for shortest-path searches.
 */
namespace W3
{
	internal sealed class ShortestPathHeapEntry
	{
		internal int x2Ub;
		internal zaldaNia.Layout.Graph.Node Node;
		internal int NodeIndex;
		internal int o2Uc;
		internal ShortestPathHeapEntry(zaldaNia.Layout.Graph.Node node, int nodeIndex)
		{
			Node = node;
			NodeIndex = nodeIndex;
		}
	}
}
