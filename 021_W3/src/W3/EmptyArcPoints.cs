using System.Collections;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Radial;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// defines an arc without any intermediate points.
	/// </summary>
	internal sealed class EmptyArcPoints : tWZc
	{
		/// <summary>
		/// Always returns the shared empty list, so the arc adds no points. Callers must not modify
		/// the result.
		/// </summary>
		public IList<PointD> VNiP(IList<RadialItem> descs, RadialCircle[] nodePlacements)
		{
			return YList<PointD>.EmptyList;
		}
	}
}
