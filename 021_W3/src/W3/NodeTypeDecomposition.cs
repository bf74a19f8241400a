/*
 * Orders nodes by running an inner ear decomposition on each group of nodes that share a node
 * type, one group at a time. The results are joined in the order in which the types first appear.
 * Without node type data, the inner sequencer runs on the whole graph instead. In both cases all
 * but one edge of each parallel group stays hidden during the run and is shown again at the end.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class NodeTypeDecomposition : INodeSequencer
	{
		private readonly INodeSequencer innerDecomposition;


		public IEnumerable<Node> GetNodeSequence(LayoutGraph graph)
		{
			LayoutGraphHider parallelEdgeHider = HideParallelEdges(graph);
			IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
			IEnumerable<Node> result;
			if (nodeTypes == null)
			{
				result = innerDecomposition.GetNodeSequence(graph);
			}
			else
			{
				YList<Node> order = new YList<Node>();
				List<YList<Node>> groups = GroupByNodeType(graph, nodeTypes);
				LayoutGraphHider groupHider = new LayoutGraphHider(graph);
				groupHider.HideAll();
				foreach (YList<Node> group in groups)
				{
					// Only the current group is visible while the inner sequencer runs, so its
					// order covers that group alone; the group is then hidden again.
					groupHider.UnhideNodes(group, true);
					order.AddAll(innerDecomposition.GetNodeSequence(graph));
					groupHider.HideNodes(group);
				}
				groupHider.UnhideAll();
				result = order;
			}
			if (parallelEdgeHider != null)
			{
				parallelEdgeHider.UnhideAll();
			}
			return result;
		}


		/// <summary>
		/// Serves as the grouping key for nodes whose type is null, which puts all such nodes into
		/// one group.
		/// </summary>
		private static readonly object NoTypeKey = new object();


		private static List<YList<Node>> GroupByNodeType(LayoutGraph graph, IMapper<Node, object> nodeTypes)
		{
			List<YList<Node>> list = new List<YList<Node>>();
			Myk<object, YList<Node>> groupsByType = new Myk<object, YList<Node>>();
			foreach (Node item in graph.Nodes)
			{
				object key = nodeTypes[item] ?? NoTypeKey;
				YList<Node> group = groupsByType[key];
				if (group != null)
				{
					group.Add(item);
				}
				else
				{
					YList<Node> newGroup = new YList<Node>(new[] { item });
					list.Add(newGroup);
					groupsByType[key] = newGroup;
				}
			}
			return list;
		}


		private static LayoutGraphHider HideParallelEdges(LayoutGraph graph)
		{
			YList<Edge>[] edgeGroups = ParallelEdges.FindParallelEdges(graph, false, null);
			LayoutGraphHider layoutGraphHider = null;
			if (edgeGroups.Length != 0)
			{
				layoutGraphHider = new LayoutGraphHider(graph);
				for (int i = 0; i < edgeGroups.Length; i = i + 1)
				{
					YList<Edge> edges = edgeGroups[i];
					foreach (Edge edge in edges)
					{
						// The first edge of each parallel group stays visible, so adjacency is
						// kept while duplicates are hidden. When no parallel groups exist, null is
						// returned.
						if ((object)edge != (object)edges.First)
						{
							layoutGraphHider.Hide(edge);
						}
					}
				}
			}
			return layoutGraphHider;
		}


		public NodeTypeDecomposition()
		{
			innerDecomposition = new EarDecomposition();
		}
	}
}
