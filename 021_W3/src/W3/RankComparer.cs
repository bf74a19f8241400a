/*
 * Orders edges by descending bundle rank, looked up through the edge index map; both fields must
 * be set before comparing.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	sealed class RankComparer
	{
		public ExteriorEdgeBundle Bundle;

		public IMapper<Edge, int> EdgeIndex;

		internal int Compare(Edge o1, Edge o2)
		{
			Edge first = o1;
			Edge second = o2;
			return -IEnumerableExtensions.Compare(Bundle.GetRank(EdgeIndex[first]), Bundle.GetRank(EdgeIndex[second]));
		}
	}
}
