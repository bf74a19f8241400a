using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Radial;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Describes the layout of a subcircle of a certain node.
	/// </summary>
	internal sealed class SubCircleDescriptor : RadialItem
	{
		/// <summary>
		/// The top ring node of this subcircle, stored so callers can find the node the subcircle
		/// hangs from.
		/// </summary>
		private readonly zaldaNia.Layout.Graph.Node topRingNode;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SubCircleDescriptor"/> class.
		/// </summary>
		/// <param name="childCount">The number of children (i.e. the number of sub-rings).</param>
		/// <param name="topRingCount">The number of nodes on the top ring.</param>
		/// <param name="topRingNode">The top most node.</param>
		internal SubCircleDescriptor( int childCount, int topRingCount, zaldaNia.Layout.Graph.Node topRingNode) : base( topRingCount, childCount)
		{
			// The base receives the counts in the order top ring count, then child count, which is
			// the reverse of this constructor's parameters.
			this.topRingNode = topRingNode;
		}

		/// <summary>
		/// gets the top most node.
		/// </summary>
		/// <returns></returns>
		internal zaldaNia.Layout.Graph.Node GetTopRingNode()
		{
			return topRingNode;
		}
	}
}
