/*
 * Keeps five boolean edge marks in step when edges are split or merged. On a split, each piece
 * takes the original's marks and each piece's reverse takes the marks of the original's reverse.
 * On a merge, both directions take their marks from the first piece and its reverse. The shared
 * mark is copied to both directions from the forward edge alone.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class EdgeMarkTransfer : IEdgeChangeListener
	{
		/// <summary>
		/// The mappers are the caller's instances, so every write here changes the maps the caller
		/// reads.
		/// </summary>
		private readonly IMapper<Edge, bool> firstMarks;

		private readonly IMapper<Edge, bool> secondMarks;

		private readonly IMapper<Edge, bool> sharedMarks;

		private readonly IMapper<Edge, bool> thirdMarks;

		private readonly IMapper<Edge, bool> fourthMarks;

		private readonly PlanarizationInfo graphData;

		public EdgeMarkTransfer(PlanarizationInfo data, IMapper<Edge, bool> first, IMapper<Edge, bool> second, IMapper<Edge, bool> shared, IMapper<Edge, bool> third, IMapper<Edge, bool> fourth)
		{
			firstMarks = first;
			secondMarks = second;
			sharedMarks = shared;
			thirdMarks = third;
			fourthMarks = fourth;
			graphData = data;
		}

		/// <summary>
		/// For example, with three parts, all three forward pieces get the original's marks, and
		/// all three reverse pieces get the reverse's marks, or false where the original had no
		/// reverse.
		/// </summary>
		public void ANik(Edge original, Edge[] parts)
		{
			bool flag = firstMarks[original];
			bool flag2 = secondMarks[original];
			bool flag3 = sharedMarks[original];
			bool flag4 = thirdMarks[original];
			bool flag5 = fourthMarks[original];
			// The partner edge from GetReverse may be null; its four marks then count as false instead
			// of being read.
			Edge edge = graphData.GetReverse(original);
			bool flag6 = edge != null && firstMarks[edge];
			bool flag7 = edge != null && secondMarks[edge];
			bool flag8 = edge != null && thirdMarks[edge];
			bool flag9 = edge != null && fourthMarks[edge];
			Edge edge2 = null;
			for (int i = 0; i < parts.Length; i++)
			{
				Edge edge3 = parts[i];
				edge2 = graphData.GetReverse(edge3);
				firstMarks[edge3] = flag;
				firstMarks[edge2] = flag6;
				thirdMarks[edge3] = flag4;
				thirdMarks[edge2] = flag8;
				secondMarks[edge3] = flag2;
				secondMarks[edge2] = flag7;
				fourthMarks[edge3] = flag5;
				fourthMarks[edge2] = flag9;
				sharedMarks[edge3] = flag3;
				// The reverse's own shared mark is never read; both directions take the original's
				// value.
				sharedMarks[edge2] = flag3;
			}
		}

		/// <summary>
		/// Only parts[0] is read, so marks held by any other part are dropped; parts must contain
		/// at least one edge.
		/// </summary>
		public void nNih(Edge[] parts, Edge merged)
		{
			bool flag = firstMarks[parts[0]];
			bool flag2 = sharedMarks[parts[0]];
			bool flag3 = thirdMarks[parts[0]];
			bool flag4 = secondMarks[parts[0]];
			bool flag5 = fourthMarks[parts[0]];
			Edge edge = graphData.GetReverse(parts[0]);
			bool flag6 = firstMarks[edge];
			bool flag7 = thirdMarks[edge];
			bool flag8 = secondMarks[edge];
			bool flag9 = fourthMarks[edge];
			Edge edge2 = graphData.GetReverse(merged);
			firstMarks[merged] = flag;
			firstMarks[edge2] = flag6;
			secondMarks[merged] = flag4;
			secondMarks[edge2] = flag8;
			thirdMarks[merged] = flag3;
			thirdMarks[edge2] = flag7;
			sharedMarks[merged] = flag2;
			sharedMarks[edge2] = flag2;
			fourthMarks[merged] = flag5;
			fourthMarks[edge2] = flag9;
		}

		/// <summary>
		/// Both face callbacks leave every mark unchanged.
		/// </summary>
		public void DNiV(Edge edge, Face[] first, Face[] second)
		{
		}

		public void TNip(Edge edge, Face[] first, Face[] second)
		{
		}
	}
}
