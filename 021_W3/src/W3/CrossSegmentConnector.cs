/*
 * Ties the horizontal and vertical segment sets together and measures a layout's total edge length
 * from segment coordinates. The constructor gives each segment in both sets the perpendicular
 * segments that hold its first and last node.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal class CrossSegmentConnector
	{
		protected OrthogonalRepresentation t26f;
		protected AxisSegments b260;
		protected AxisSegments O26I;
		protected LayoutGraph w26Z;
		protected IMapper<Node, AxisSegment> G26s;

		public CrossSegmentConnector(AxisSegments first, AxisSegments second)
		{
			b260 = first;
			O26I = second;
			LinkSegments();
		}

		public void E26h(OrthogonalRepresentation value)
		{
			t26f = value;
		}

		/// <summary>
		/// Builds one two-element array per edge of w26Z, holding the segments that G26s assigns to
		/// the edge's source and target.
		/// </summary>
		public YList<AxisSegment[]> d26p()
		{
			YList<AxisSegment[]> result = new YList<AxisSegment[]>();
			foreach (Edge edge in w26Z.Edges)
			{
				AxisSegment[] pair = new AxisSegment[2];
				pair[0] = S26c(edge.Source);
				pair[1] = S26c(edge.Target);
				result.Add(pair);
			}
			return result;
		}

		protected AxisSegment S26c(Node node)
		{
			return G26s[node];
		}

		private void LinkSegments()
		{
			LinkSegmentEnds(b260, O26I);
			LinkSegmentEnds(O26I, b260);
		}

		private void LinkSegmentEnds(AxisSegments segments, AxisSegments crossSegments)
		{
			foreach (AxisSegment segment in segments.GetSegments())
			{
				// Reads the segment's node list from both ends; the cross set then maps each end
				// node to its perpendicular segment.
				ICursor<Node> cursor = segment.I2CL().GetCursor();
				Node first = cursor.Current;
				cursor.ToLast();
				Node last = cursor.Current;
				segment.c2Bq(crossSegments.W26N(first), crossSegments.W26N(last));
			}
		}

		/// <summary>
		/// Sums the coordinate gaps between segments over Right edges in the horizontal set and
		/// Down edges in the vertical set; Left and Up edges are not counted. Example: a Right edge
		/// from a segment at 2 to one at 7 adds 5.
		/// </summary>
		public static int p26k(OrthogonalRepresentation data, AxisSegments horizontal, AxisSegments vertical)
		{
			int total = 0;
			foreach (Edge edge in data.GetGraph().Edges)
			{
				if (data.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Right))
				{
					AxisSegment source = horizontal.W26N(edge.Source);
					AxisSegment target = horizontal.W26N(edge.Target);
					total += target.GetCoordinate() - source.GetCoordinate();
				}
				if (data.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Down))
				{
					AxisSegment source = vertical.W26N(edge.Source);
					AxisSegment target = vertical.W26N(edge.Target);
					total += target.GetCoordinate() - source.GetCoordinate();
				}
			}
			return total;
		}
	}
}
