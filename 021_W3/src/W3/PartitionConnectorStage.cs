/*
 * Wraps an inner layout stage so that, while it runs, the nodes of each partition are tied
 * together by temporary edges. ApplyLayoutImpl creates those edges and flags them in an edge map,
 * then installs a TemporaryEdgeHidingStage as the inner stage's core layout and runs the inner
 * stage. Afterwards it deletes the edges and restores the previous core layout. When hiding is
 * switched on, the nested stage takes the flagged edges out just around the core layout, so only
 * the inner stage's own work sees them.
 */
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// This layout stage introduces a temporary edge between nodes of the same partition if no edge exists between.
	/// This helps the layout algorithm to detect the correct cycles for different partitions.
	/// </summary>
	internal class PartitionConnectorStage : LayoutStageBase
	{
		internal bool IsHidingTemporaryEdges()
		{
			return hideTemporaryEdges;
		}


		internal void SetHidingTemporaryEdges(bool hide)
		{
			hideTemporaryEdges = hide;
		}


		public PartitionConnectorStage(ILayoutStage stage)
			: base(null)
		{
			InnerStage = stage;
		}


		protected override void ApplyLayoutImpl([NotNull]
		LayoutGraph graph)
		{
			IMapper<Edge, bool> temporaryEdgeMap = graph.CreateEdgeDataMap<bool>();
			YList<Edge> temporaryEdges = new YList<Edge>();
			IMapper<Node, object> partitions = graph.Context.GetItemData<object>(CircularLayout.PartitionDataKey);
			if (partitions != null)
			{
				// The first node met in a partition becomes its representative, and later members
				// are joined to it to form a star: members a, b and c yield edges b-a and c-a
				// unless those pairs are already adjacent. Nodes with a null partition are left
				// alone.
				Myk<object, Node> representatives = new Myk<object, Node>();
				foreach (Node node in graph.Nodes)
				{
					object partition = partitions[node];
					if (partition != null)
					{
						if (representatives.ContainsKey(partition))
						{
							Node representative = representatives[partition];
							if (node.GetConnectingEdge(representative) == null)
							{
								Edge edge = graph.CreateEdge(node, representative, null, RelativePosition.After, null, RelativePosition.After);
								temporaryEdgeMap[edge] = true;
								temporaryEdges.Add(edge);
							}
						}
						else
						{
							representatives[partition] = node;
						}
					}
				}
			}
			ILayoutAlgorithm coreLayout = CoreLayout;
			InnerStage.CoreLayout = new TemporaryEdgeHidingStage(this, temporaryEdgeMap, coreLayout);
			InnerStage.ApplyLayout(graph);
			foreach (Edge temporaryEdge in temporaryEdges)
			{
				graph.Remove(temporaryEdge);
			}
			// The map is disposed only after the inner stage returns, because the nested stage
			// reads it during the run.
			graph.DisposeDataMap<bool>(temporaryEdgeMap);
			InnerStage.CoreLayout = coreLayout;
		}


		internal ILayoutStage InnerStage;


		private bool hideTemporaryEdges;


		private sealed class TemporaryEdgeHidingStage : LayoutStageBase
		{
			private readonly IMapper<Edge, bool> temporaryEdges;


			private readonly ILayoutAlgorithm coreLayout;


			private readonly PartitionConnectorStage owner;


			public TemporaryEdgeHidingStage(PartitionConnectorStage owner, IMapper<Edge, bool> temporaryEdges, ILayoutAlgorithm coreLayout)
				: base(null)
			{
				this.owner = owner;
				this.temporaryEdges = temporaryEdges;
				this.coreLayout = coreLayout;
			}


			protected override void ApplyLayoutImpl(LayoutGraph graph)
			{
				YList<Edge> hiddenEdges = new YList<Edge>();
				// The setting is read from the owner at run time, so a change takes effect on the
				// next layout.
				if (owner.hideTemporaryEdges)
				{
					foreach (Edge edge in graph.Edges)
					{
						if (temporaryEdges[edge])
						{
							hiddenEdges.Add(edge);
							graph.Remove(edge);
						}
					}
				}
				coreLayout.ApplyLayout(graph);
				if (owner.hideTemporaryEdges)
				{
					foreach (Edge hiddenEdge in hiddenEdges)
					{
						graph.Reinsert(hiddenEdge);
					}
				}
			}
		}
	}
}
