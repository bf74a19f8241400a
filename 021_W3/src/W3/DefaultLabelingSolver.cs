/*
 * Selects one candidate node per label greedily. Candidates are taken in order of descending
 * weight, and each pick lowers the weights of conflicting candidates of labels that are still
 * open. SelectCandidates copies the candidate weights into a temporary node map, runs
 * SelectGreedily and disposes of the map. The annealing solver also calls it when its stop
 * duration is zero.
 */
using System.Collections.Generic;
using zaldaNia.Utils;
using Layout = zaldaNia.Layout;

namespace W3
{
	internal class DefaultLabelingSolver : ConflictGraphLabelingBase
	{
		public DefaultLabelingSolver()
			: base()
		{
		}

		private static YList<Layout.Graph.Node> SelectGreedily(
			LabelVariable[] labels,
			Layout.Graph.LayoutGraph candidateGraph,
			Layout.Graph.LayoutGraph layoutGraph,
			IMapper<Layout.Graph.Node, int> labelIndex,
			IMapper<Layout.Graph.Edge, double> edgeCosts,
			IMapper<Layout.Graph.Node, double> weights,
			double costFactor)
		{
			YList<Layout.Graph.Node> result = new YList<Layout.Graph.Node>();
			bool[] labelDone = new bool[labels.Length];
			// Keys are -100 - weight, so RemoveMin returns the highest weight first: weights 0.8
			// and 0.3 give keys -100.8 and -100.3.
			Ng0N queue = new WeightedNodeQueue(candidateGraph, weights);
			queue.Add(candidateGraph.Nodes.ToYList());
			bool[] visited = new bool[candidateGraph.Nodes.Count];
			Layout.Graph.LayoutAbortController abortController = layoutGraph.Context.LayoutAbortController;
			while (!queue.Empty)
			{
				Layout.Graph.Node node = queue.tNjj();
				abortController.Check();
				// Only the first popped candidate of each label is chosen; later ones for the same
				// label are just marked visited.
				if (!labelDone[labelIndex[node]])
				{
					result.Add(node);
					labelDone[labelIndex[node]] = true;
					foreach (Layout.Graph.Edge edge in node.Edges)
					{
						Layout.Graph.Node neighbor = edge.Opposite(node);
						if (!visited[neighbor.Index] && !labelDone[labelIndex[neighbor]])
						{
							// The penalty is the edge value times the cost factor; a neighbour
							// whose weight drops below -100 leaves the queue for good.
							double newWeight = weights[neighbor] - edgeCosts[edge]*costFactor;
							if (newWeight < -100)
							{
								queue.Remove(neighbor);
								visited[neighbor.Index] = true;
							}
							else
							{
								queue.iNjw(neighbor, newWeight);
							}
						}
					}
				}
				// A node is marked visited after its edges are handled, so later picks never
				// adjust a popped node again.
				visited[node.Index] = true;
			}
			return result;
		}

		protected override YList<Layout.Graph.Node> HNjD(LabelVariable[] labels)
		{
			return SelectCandidates(labels, this);
		}

		/// <summary>
		/// Default implementation for label candidate selection
		/// </summary>
		/// <param name="labels">the labels</param>
		/// <param name="context">the current context</param>
		/// <returns>list of nodes which are the selected candidates</returns>
		internal static YList<Layout.Graph.Node> SelectCandidates(LabelVariable[] labels, ConflictGraphLabelingBase context)
		{
			// A separate map lets iNjw lower weights during the greedy pass without changing each
			// candidate's own Weight.
			IMapper<Layout.Graph.Node, double> weights = context.bg6j.CreateNodeDataMap<double>();
			foreach (Layout.Graph.Node node in context.bg6j.Nodes)
			{
				Layout.Labeling.LabelCandidate candidate = context.Mg6w[node];
				weights[node] = candidate.Weight;
			}
			YList<Layout.Graph.Node> result = SelectGreedily(labels, context.bg6j, context.rg6D, context.Qg6T, context.Ag6G, weights, context.Og6Y());
			context.bg6j.DisposeDataMap(weights);
			return result;
		}

		internal sealed class WeightedNodeQueue : Ng0N
		{
			private readonly IMapper<Layout.Graph.Node, double> weights;
			private readonly NodePriorityQueue heap;

			public WeightedNodeQueue(Layout.Graph.LayoutGraph graph, IMapper<Layout.Graph.Node, double> weights)
			{
				this.weights = weights;
				heap = new NodePriorityQueue(graph);
			}

			public void Add(YList<Layout.Graph.Node> nodes)
			{
				foreach (Layout.Graph.Node node in nodes)
				{
					Add(node);
				}
			}

			public void Add(Layout.Graph.Node node)
			{
				heap.Add(node, -100-weights[node]);
			}

			public void Remove(Layout.Graph.Node node)
			{
				heap.Remove(node);
			}

			public bool Empty
			{
				get { return heap.Empty; }
			}

			public Layout.Graph.Node tNjj()
			{
				return heap.RemoveMin();
			}

			public void iNjw(Layout.Graph.Node node, double weight)
			{
				weights[node] = weight;
				heap.ChangePriority(node, -100-weight);
			}
		}
	}
}
