namespace zaldaNia.Analysis
{
	using System.Collections.Generic;
	using zaldaNia.Annotations;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;


	/// <summary>
	/// A very simple class for grouping collapsed structural components of the layout graph, hence substructures.
	/// </summary>
	/// <seealso cref="LayoutGraphNodeAggregation"/>
	public sealed class Substructure
	{
		// implicitly defines the induced subgraph
		private readonly YList<Node> nodes;
		private readonly YList<Edge> substructureEdges;
		// also needed for nested collapsed structures
		private readonly YList<Edge> interstructureEdges;

		internal Substructure(YList<Node> nodes, YList<Edge> edges, YList<Edge> interEdges = null)
		{
			this.nodes = nodes;
			substructureEdges = edges ?? new YList<Edge>();
			interstructureEdges = new YList<Edge>();
			if (interEdges != null)
			{
				foreach (Edge interstructureEdge in interEdges)
				{
					AddInterstructureEdge(interstructureEdge);
				}
			}
		}

		/// <summary>
		/// Sorts the edges touching treeNodes into internal edges and edges that leave the set.
		/// Self-loops are skipped, and each edge is counted once even if both of its ends are
		/// members.
		/// </summary>
		internal Substructure(YList<Node> treeNodes)
		{
			nodes = treeNodes;
			HashSet<Node> set = new HashSet<Node>(treeNodes);
			substructureEdges = new YList<Edge>();
			interstructureEdges = new YList<Edge>();
			HashSet<Edge> visited = new HashSet<Edge>();
			foreach (Node node in treeNodes)
			{
				foreach (Edge edge in node.Edges)
				{
					if (!edge.SelfLoop && (visited.Add(edge)))
					{
						Node opposite = edge.Opposite(node);
						if (set.Contains(opposite))
						{
							Edges.Add(edge);
						}
						else
						{
							AddInterstructureEdge(edge);
						}
					}
				}
			}
		}

		internal void AddInterstructureEdge(Edge edge)
		{
			InterEdges.Add(edge);
		}

		/// <summary>
		/// Gets the list of <see cref="Node">nodes</see> that were aggregated as a single element, hence a substructure.
		/// If this substructure aggregation is nested, i.e., a collapsed substructure is again aggregated at a higher level,
		/// this list represents the nodes of the nested structure using their distinct collapse representative.
		/// </summary>
		/// <value>the collection of nodes that are members of this collapsed substructure.</value>
		[NotNull]
		public YList<Node> Nodes
		{
			get { return nodes; }
		}

		/// <summary>
		/// Gets the substructure <see cref="Edge">edges</see>. These edges are internal edges of the induced subgraph.
		/// </summary>
		/// <value>the collection of edges that connect nodes of this collapsed substructure.</value>
		[NotNull]
		public YList<Edge> Edges
		{
			get { return substructureEdges; }
		}

		/// <summary>
		/// Gets the set of <see cref="Edge">edges</see> that are adjacent to a member <see cref="Node"/> of the collapsed substructure
		/// and whose other endpoint is located outside the boundary of the collapsed substructure.
		/// </summary>
		/// <value>the collection of edges that are adjacent both <see cref="Nodes">nodes</see> of this collapsed substructure and nodes outside this substructure.</value>
		[NotNull]
		public YList<Edge> InterEdges
		{
			get { return interstructureEdges; }
		}
	}
}
