using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace W3
{
	///<summary>
	/// An algorithm that determines whether a graph is bipartite and potentially computes the
	/// resulting bipartition.
	/// </summary>
	/// <remarks>
	/// A graph is said to be <em>bipartite</em>, if its nodes can be divided into two disjoint subsets such
	/// that each edge connects nodes from different subsets.
	/// </remarks>
	internal static class BipartiteGraphs
	{
		/// <summary>
		///  Checks whether the given graph is bipartite or not.
		///  The bipartition will be ignored.
		/// </summary>
		public static bool IsBipartite([NotNull] LayoutGraph graph)
		{
			return SXne(graph, new List<Node>(), new List<Node>());
		}
		// the colors for marking nodes in the visitor's node map.
		[NotNull]
		private static readonly object Red = "RED";
		[NotNull]
		private static readonly object Blue = "BLUE";
		/// <summary>
		///  Checks whether the given graph is a bipartite graph.
		///  If the graph actually is bipartite then the two partitions will be computed and
		///  returned as the result.
		/// </summary>
		public static bool SXne([NotNull] LayoutGraph graph, [NotNull] ICollection<Node> partition1, [NotNull] ICollection<Node> partition2)
		{
			// Colours are stored as object references and compared by identity, which is why Red
			// and Blue are separate fields.
			Visitor visitor = new Visitor(Mappers.CreateMapper<Node, object>(), partition1, partition2);
			visitor.Start(graph);
			// On failure both output collections are cleared, even if the caller passed in
			// existing contents.
			if (!visitor.isBipartite)
			{
				partition1.Clear();
				partition2.Clear();
			}
			return visitor.isBipartite;
		}
		internal class Visitor : BfsGraphVisitor
		{
			internal readonly IMapper<Node, object> nodeMap;
			private readonly ICollection<Node> colorRed;
			private readonly ICollection<Node> colorBlue;
			internal bool isBipartite = true;
			internal Visitor(IMapper<Node, object> nodeMap, ICollection<Node> colorRed, ICollection<Node> colorBlue)
			{
				this.nodeMap = nodeMap;
				this.colorRed = colorRed;
				this.colorBlue = colorBlue;
			}
			/// <summary>
			/// A node that is still uncoloured when a traversal starts from it begins a new
			/// component and is coloured red.
			/// </summary>
			protected override void _startNodeVisit(Node v, int depth)
			{
				if (nodeMap[v] == null)
				{
					nodeMap[v] = BipartiteGraphs.Red;
					colorRed.Add(v);
				}
			}
			/// <summary>
			/// If v is not coloured yet, it takes the colour opposite to other. Two ends with the
			/// same colour mean an odd cycle, and the graph is not bipartite.
			/// </summary>
			protected override void _exploreEdge(Edge e, Node v, bool forward)
			{
				Node other = e.Opposite(v);
				if (nodeMap[v] == null)
				{
					if (nodeMap[other] == BipartiteGraphs.Red)
					{
						nodeMap[v] = BipartiteGraphs.Blue;
						colorBlue.Add(v);
					}
					else
					{
						nodeMap[v] = BipartiteGraphs.Red;
						colorRed.Add(v);
					}
				}
				else if (nodeMap[v] == nodeMap[other])
				{
					isBipartite = false;
				}
			}
	   }
	}
}
