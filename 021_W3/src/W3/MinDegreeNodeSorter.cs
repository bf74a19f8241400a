using System.Collections.Generic;
using Node = zaldaNia.Layout.Graph.Node;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;
namespace W3
{
	/// <summary>
	/// Produces a node order by repeatedly taking a node of least remaining degree. Ties are broken
	/// by the first or a random candidate.
	/// </summary>
	internal class MinDegreeNodeSorter
	{
		protected LayoutGraph graph;
		protected bool randomOrder = false;
		protected int[] degree;
		protected bool[] removed;
		protected List<Node> remainingNodes;
		protected List<Node> neighbours;
		protected List<Node> candidates;

		protected RandomSource random;

		/// <summary>
		/// Initialize the sorter for the given graph. This method must be called before the SortNodes method can be used and
		/// after all nodes are added to the graph.
		/// </summary>
		public virtual void Initialize(LayoutGraph graph)
		{
			this.graph = graph;
			// Arrays are indexed by Node.Index and sized on this call, so nodes added later would
			// overflow them.
			degree = new int [graph.Nodes.Count];
			removed = new bool [graph.Nodes.Count];
			remainingNodes = new List<Node> (graph.Nodes.Count);
			neighbours = new List<Node> (graph.Nodes.Count);
			candidates = new List<Node> (graph.Nodes.Count);

			// A fixed seed makes random tie-breaking repeat from run to run. Each call to
			// Initialize restarts the sequence.
			random = new RandomSource(randomSeed);
		}

		/// <summary>
		/// Specifies whether the algorithm should pick randomly among nodes of equal degree.
		/// </summary>
		public void SetRandomOrder(bool value)
		{
			this.randomOrder = value;
		}

		/// <summary>
		/// Moves the nodes of the graph into the given list, each time taking a node of smallest remaining degree and
		/// preferring the neighbours of the node taken last.
		/// </summary>
		public virtual void SortNodes(YList<Node> result)
		{
			this.InitDegrees();
			result.Clear();
			remainingNodes.Clear();
			foreach (Node node in graph.Nodes)
			{
				remainingNodes.Add(node);
			}
			// The candidate list is empty only when the graph has no nodes, and then this throws.
			this.FindMinDegreeNodes(remainingNodes, candidates);
			if (CollectionOps.IsNullOrEmpty<Node>(candidates))
			{
				// abort with error
				throw new System.Exception("Graph consists only of directed circles");
			}
			this.RemoveNode(remainingNodes, candidates, neighbours, result);
			while (!CollectionOps.IsNullOrEmpty<Node>(remainingNodes))
			{
				// Neighbours of the last removed node are preferred. The search falls back to all
				// remaining nodes only when the last node had no unremoved neighbours.
				FindMinDegreeNodes(neighbours, candidates);
				if (CollectionOps.IsNullOrEmpty<Node>(candidates))
				{
					FindMinDegreeNodes(remainingNodes, candidates);
				}
				if (CollectionOps.IsNullOrEmpty<Node>(candidates))
				{
					// abort with error
					throw new System.Exception("Graph contains a directed circle");
				}
				RemoveNode(remainingNodes, candidates, neighbours, result);
			}
		}

		protected virtual void InitDegrees()
		{
			for (int i = 0; i < graph.Nodes.Count; ++i)
			{
				this.degree[i] = 0;
				removed[i] = false;
			}
			foreach (Edge edge in graph.Edges)
			{
				// Self-loops count twice toward a node's degree.
				this.degree[edge.Target.Index]++;
				this.degree[edge.Source.Index]++;
			}
		}

		protected virtual void FindMinDegreeNodes(List<Node> nodes, List<Node> result)
		{
			result.Clear();
			int num = int.MaxValue;
			for (int i = 0; i < nodes.Count; i++)
			{
				Node node = nodes[i];
				int num2 = this.degree[node.Index];
				if (num2 < num)
				{
					num = num2;
					result.Clear();
				}
				if (num2 == num)
				{
					result.Add(node);
				}
			}
		}

		public virtual void RemoveNode(List<Node> remaining, List<Node> candidates, List<Node> neighbours, YList<Node> result)
		{
			Node node = this.randomOrder ? PickRandom(candidates) : candidates [0];
			int num = remaining.IndexOf(node);
			if (num >= 0)
			{
				remaining.RemoveAt(num);
			}
			result.Add(node);
			neighbours.Clear();

			removed[node.Index] = true;

			foreach (Edge edge in node.Edges)
			{
				Node node2 = edge.Opposite(node);
				int index = node2.Index;
				if (!removed[index])
				{
					// A neighbour joined by several edges is decremented once per edge and listed
					// once per edge.
					degree[index]--;
					neighbours.Add(node2);
				}
			}
		}

		protected Node PickRandom(List<Node> nodes)
		{
			if (nodes.Count == 0)
			{
				throw new System.Exception("Given an empty list!");
			}
			int num = this.random.PNoX(nodes.Count);
			return nodes[num];
		}
		protected long randomSeed = 1306737L;
	}
}
