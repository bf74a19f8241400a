/*
 * Holds one bound: its nodes in the order they were added, the node it was built for, a boundType,
 * a type, its neighbouring bounds, a coordinate and several integer distances. Compactors read the
 * coordinates of the bounds returned by E2Bz and H2C2 as the start and end of this bound along the
 * sweep, and they store their result through SetCoordinate.
 */
using System.Text;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> A bound: a sequence of nodes that share one coordinate.
	/// </summary>
	internal class AxisSegment
	{
		private readonly Node node;
		
		public AxisSegment(Node node, int boundType, short type)
		{
			this.node = node;
			this.boundType = boundType;
			this.type = type;
			nodes = new YList<Node>();
		}
		
		/// <summary>
		/// Appends at the end without checking for duplicates, so K2CX and F2Cy return the first
		/// and last node added.
		/// </summary>
		public void a2B9(Node node)
		{
			I2CL().Add(node);
		}
		
		/// <summary> A node representing a port candidate.</summary>
		public Node J2BV()
		{
			return portCandidate;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void G2Bp(Node candidate)
		{
			portCandidate = candidate;
		}
		private Node portCandidate;
		public Node h2Bf()
		{
			return node;
		}
		
		private readonly int boundType;
		public int P2Bc()
		{
			return boundType;
		}
		
		private readonly short type;
		/// <summary> 0 or 1.</summary>
		public short Q2BI()
		{
			return type;
		}
		
		public bool D2B6()
		{
			return type == 1;
		}
		
		public bool N2BC()
		{
			return type == 0;
		}
		
		/// <summary>
		/// Sets both neighbours in one call; SweepLineCompactor builds this bound's start and end
		/// events from their coordinates.
		/// </summary>
		public void c2Bq(AxisSegment from, AxisSegment to)
		{
			SetFrom(from);
			SetTo(to);
		}
		
		private AxisSegment from;
		public AxisSegment E2Bz()
		{
			return from;
		}
		[System.Runtime.CompilerServices.SpecialName]
		private void SetFrom(AxisSegment bound)
		{
			from = bound;
		}
		
		private AxisSegment to;
		public AxisSegment H2C2()
		{
			return to;
		}
		[System.Runtime.CompilerServices.SpecialName]
		private void SetTo(AxisSegment bound)
		{
			to = bound;
		}
		
		public Node K2CX()
		{
			return I2CL().First;
		}
		
		public Node F2Cy()
		{
			return I2CL().Last;
		}
		
		private readonly YList<Node> nodes;
		public YList<Node> I2CL()
		{
			return nodes;
		}
		
		private int coordinate;
		public int GetCoordinate()
		{
			return coordinate;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void SetCoordinate(int value)
		{
			coordinate = value;
		}
		
		/// <summary>
		/// Joins the members with hyphens, so nodes a, b and c give "a-b-c", and a bound with no
		/// nodes gives an empty string.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			string separator = string.Empty;
			foreach (Node member in I2CL()) {
				builder.Append(separator);
				builder.Append(member);
				separator = "-";
			}
			return builder.ToString();
		}
		
		private int height;
		public int u2C1()
		{
			return height;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void u2Cl(int value)
		{
			height = value;
		}
		
		private int lowerDistance;
		public int i2CR()
		{
			return lowerDistance;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void g2Ce(int value)
		{
			lowerDistance = value;
		}
		
		/// <summary>
		/// SweepLineCompactor adds the lower bound's H2CO and the upper bound's T2Cx to the minimum
		/// gap of 1 between two bounds that share no endpoint.
		/// </summary>
		private int preservedDistance;
		public int T2Cx()
		{
			return preservedDistance;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void X2C8(int value)
		{
			preservedDistance = value;
		}
		
		private int upperDistance;
		public int H2CO()
		{
			return upperDistance;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void l2Cr(int value)
		{
			upperDistance = value;
		}
		
		/// <summary>
		/// Returns the node count as a double; AreAlignedNeighbors requires exactly 2.0 for both of
		/// its connecting bounds.
		/// </summary>
		public double A2Bk()
		{
			return I2CL().Count;
		}
	}
}
