using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Holds the grouping state for one LayoutGraph and one HierarchicalLayoutContext. The
	/// constructor creates the GroupTreeRoot that HasGroups, GetGroupData and all tree queries
	/// read. Cleanup sets it to null, so no step may follow Cleanup.
	/// </summary>
	internal sealed class GroupingSupport
	{
		/// <summary>
		/// Visitor that climbs from each visited node to its topmost ancestor through
		/// GroupingSupport.GetParent and adds that ancestor to the result; a node at top level adds
		/// itself. Every node under the same top-level group adds that group again, so the result
		/// can hold duplicates, and SeparateGroupsByColumns filters them with a visited set.
		/// </summary>
		private sealed class RootGroupCollector : GroupingSupport.INodeVisitor
		{
			private readonly IList<Node> result;

			private readonly GroupingSupport owner;

			public RootGroupCollector(GroupingSupport owner, IList<Node> result)
			{
				this.owner = owner;
				this.result = result;
			}

			/// <summary>
			/// Worked trace: node n in group g1, and g1 in top-level group g2. Visit(n, g1) calls
			/// Visit(g1, g2), which calls Visit(g2, null), and that call adds g2. The recursion
			/// depth equals the nesting depth.
			/// </summary>
			public void Visit(Node node, Node parent)
			{
				if (parent == null)
				{
					this.result.Add(node);
				}
				else
				{
					this.Visit(parent, this.owner.GetParent(parent));
				}
			}
		}

		/// <summary>
		/// This comparer orders layer items by position. A Node has one position. A group (GroupTreeNode)
		/// covers the range from min to max of its members' positions in the current layer. Items
		/// that overlap or touch return 0, so a stable sort keeps their existing relative order.
		/// </summary>
		private sealed class PositionRangeComparer : IComparer<object>
		{
			/// <summary>
			/// Position of each node in the current layer, indexed by Node.Index;
			/// AdjustPositionsForGroups updates it while shifting.
			/// </summary>
			private readonly int[] positions;

			/// <summary>
			/// Lowest member position per tree node, indexed by the tree node's o7lX slot, which
			/// AdjustPositionsForGroups assigns before any comparison.
			/// </summary>
			private readonly int[] minPositions;

			private readonly int[] maxPositions;

			public PositionRangeComparer(int[] positions, int[] minPositions, int[] maxPositions)
			{
				this.positions = positions;
				this.minPositions = minPositions;
				this.maxPositions = maxPositions;
			}

			/// <summary>
			/// Reduces each item to an interval: a plain node to the single value [p, p], a tree
			/// node to its [min, max] slots. Then it compares the two intervals case by case.
			/// </summary>
			public int Compare(object x, object y)
			{
				int min1;
				int max1;
				bool isRange1;
				if (x is Node)
				{
					min1 = (max1 = this.positions[((Node)x).Index]);
					isRange1 = false;
				}
				else
				{
					// Any item that is not a Node is cast to GroupTreeNode, so the compared lists
					// may contain only these two kinds.
					GroupTreeNode group1 = (GroupTreeNode)x;
					min1 = this.minPositions[group1.o7lX];
					max1 = this.maxPositions[group1.o7lX];
					// A group whose members all sit at one position is compared like a single
					// node.
					isRange1 = (min1 != max1);
				}
				int min2;
				int max2;
				bool isRange2;
				if (y is Node)
				{
					min2 = (max2 = this.positions[((Node)y).Index]);
					isRange2 = false;
				}
				else
				{
					GroupTreeNode group2 = (GroupTreeNode)y;
					min2 = this.minPositions[group2.o7lX];
					max2 = this.maxPositions[group2.o7lX];
					isRange2 = (min2 != max2);
				}
				// Two single positions compare by value. For example, 2 against 4 gives a negative
				// result.
				if (!isRange1 && !isRange2)
				{
					return W3.IEnumerableExtensions.Compare(max1, max2);
				}
				// Disjoint intervals are ordered by position. For example, [1,2] against [4,6]
				// returns -1 here, and the reverse order returns 1 in the next test.
				if (max1 < min2)
				{
					return -1;
				}
				if (max2 < min1)
				{
					return 1;
				}
				// When both items are real ranges, touching ends still give an order: [1,3]
				// against [3,6] returns -1 because 3 <= 3. Only a true overlap, such as [1,4]
				// against [3,6], gives 0, and the stable sort then keeps the list order.
				if (isRange1 && isRange2)
				{
					if (max1 <= min2)
					{
						return -1;
					}
					if (max2 <= min1)
					{
						return 1;
					}
					return 0;
				}
				// Range against single position. With range [2,5], position 5 (at or past the end)
				// sorts after the range and position 2 (at or before the start) sorts before it. A
				// position strictly inside, such as 3, gives 0.
				if (isRange1)
				{
					if (min2 >= max1)
					{
						return -1;
					}
					if (max2 <= min1)
					{
						return 1;
					}
					return 0;
				}
				// Mirror of the previous case with the single position on the left. Position 5
				// against range [2,5] returns 1, position 2 returns -1, and position 3 returns 0.
				if (min1 >= max2)
				{
					return 1;
				}
				if (max1 <= min2)
				{
					return -1;
				}
				return 0;
			}
		}

		/// <summary>
		/// Visitor that appends each visited node to the list in visit order. GetDescendants uses
		/// it to collect a group's leaf content.
		/// </summary>
		private sealed class NodeCollector : GroupingSupport.INodeVisitor
		{
			private readonly YList<Node> nodes;

			public NodeCollector(YList<Node> nodes)
			{
				this.nodes = nodes;
			}

			public void Visit(Node node, Node parent)
			{
				this.nodes.Add(node);
			}
		}

		/// <summary>
		/// Records one endpoint change made by RouteSideEdgesToBorders: the edge that was moved,
		/// the node it touched before, and the border node it was moved onto.
		/// RestoreEdgeReconnections replays these records through Restore.
		/// </summary>
		internal sealed class EdgeReconnection
		{
			internal readonly Edge edge;

			internal readonly Node originalNode;

			internal readonly Node borderNode;

			private readonly GroupingSupport owner;

			internal EdgeReconnection(GroupingSupport owner, Edge edge, Node originalNode, Node borderNode)
			{
				this.owner = owner;
				this.edge = edge;
				this.originalNode = originalNode;
				this.borderNode = borderNode;
			}

			/// <summary>
			/// Puts the original node back in place of the border node at whichever end of the edge
			/// the border node still occupies. The original node takes over the border node's final
			/// geometry.
			/// </summary>
			internal void Restore()
			{
				// The border node must still hold one end of the edge. Otherwise another step has
				// moved that end since the record was made, and this record can't tell which end
				// to restore, so it throws.
				if (this.edge.Source != this.borderNode && this.edge.Target != this.borderNode)
				{
					throw new Exception("Edge should contain endpoint " + this.borderNode?.ToString());
				}
				// RouteSideEdgesToBorders removes a proxy from the graph once it has no edges
				// left, so the proxy is reinserted before an edge can attach to it again.
				if (!this.owner.graph.Contains(this.originalNode))
				{
					this.owner.graph.Reinsert(this.originalNode);
				}
				// The original node takes the border node's size and center, so the reattached end
				// lies where the layout placed the border node.
				this.originalNode.Layout.SetSize(this.borderNode.Layout.Width, this.borderNode.Layout.Height);
				this.originalNode.Layout.SetCenter(this.borderNode.Layout.Center.X, this.borderNode.Layout.Center.Y);
				// For a side edge turned into a self-loop on the border node, two records exist
				// for the same edge. The first restores the source here, because the source still
				// equals the border node. The second then finds only the target on the border node
				// and restores that end in the last line.
				if (this.edge.Source == this.borderNode)
				{
					this.owner.graph.ChangeEdge(this.edge, this.originalNode, this.edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					return;
				}
				this.owner.graph.ChangeEdge(this.edge, this.edge.Source, this.originalNode, null, RelativePosition.After, null, RelativePosition.After);
			}
		}

		/// <summary>
		/// Value key for the proxy dictionary in CreateGroupProxies: a group node paired with an
		/// edge group. Equal pairs map to one shared connector proxy.
		/// </summary>
		internal class GroupKey
		{
			internal readonly object first;

			internal readonly object second;

			internal GroupKey(object first, object second)
			{
				this.first = first;
				this.second = second;
			}

			public override bool Equals(object obj)
			{
				if (this == obj)
				{
					return true;
				}
				// The exact runtime type must match, so an instance of a derived key type never
				// equals a plain GroupKey even when the components match.
				if (obj == null || base.GetType() != obj.GetType())
				{
					return false;
				}
				GroupingSupport.GroupKey other = (GroupingSupport.GroupKey)obj;
				// Each component is compared with Equals, and null matches only null.
				if (this.first != null ? !this.first.Equals(other.first) : other.first != null)
				{
					return false;
				}
				return this.second != null ? this.second.Equals(other.second) : other.second == null;
			}

			public override int GetHashCode()
			{
				// HashCode.Combine accepts null components, so keys with null parts still hash
				// consistently with Equals.
				return HashCode.Combine(this.first, this.second);
			}
		}

		/// <summary>
		/// Callback for Visit. It receives each node found under a group together with the graph
		/// node of the group being walked. RootGroupCollector treats a null parent as top level.
		/// </summary>
		public interface INodeVisitor
		{
			void Visit(Node node, Node parent);
		}

		/// <summary>
		/// Edges that RemoveSideProxyEdges took out of the graph. RouteSideEdgesToBorders reinserts
		/// them as self-loops on a border node. The list is cleared at the start of each
		/// RemoveSideProxyEdges call.
		/// </summary>
		internal readonly YList<Edge> hiddenSideEdges;

		internal LayoutGraph graph;

		internal HierarchicalLayoutContext context;

		/// <summary>
		/// Optional grid column per node. When this is null, HasColumns is false and the
		/// column-based steps return early or report no columns.
		/// </summary>
		internal IMapper<Node, LayoutGrid.Column> nodeColumns;

		/// <summary>
		/// Used instead of groupHider when the graph has no groups: HideGroups creates it, and
		/// UnhideGroups restores the groups through it.
		/// </summary>
		internal GroupHidingStage groupHidingStage;

		/// <summary>
		/// Set only when the graph has a layout grid. Cleanup restores it and then clears it.
		/// </summary>
		private LayoutGraphGrouping replacedGrouping;

		/// <summary>
		/// Filled by RouteSideEdgesToBorders and cleared at its start. RestoreEdgeReconnections
		/// replays the entries in insertion order.
		/// </summary>
		private readonly YList<GroupingSupport.EdgeReconnection> edgeReconnections;

		/// <summary>
		/// Non-null only between HideGroups and UnhideGroups when groups exist. UnhideGroups resets
		/// it to null.
		/// </summary>
		private LayoutGraphHider groupHider;

		private GroupTreeRoot rootGroup;

		/// <summary>
		/// The MinimumDistance setter keeps this value non-negative.
		/// </summary>
		private double minimumDistance;

		/// <summary>
		/// Same-layer edge mapped to the proxy that held its source before
		/// ConnectSameLayerEdgesToBorders moved that end to a border node. RestoreSameLayerProxies
		/// reads it to move the end back.
		/// </summary>
		private readonly IMapper<Edge, Node> originalSourceProxies;

		/// <summary>
		/// Same as originalSourceProxies, for the target end.
		/// </summary>
		private readonly IMapper<Edge, Node> originalTargetProxies;

		/// <summary>
		/// Cache of the [first, last] grid column per group node, filled lazily by
		/// ComputeColumnRange. Once a group has an entry, it is not recomputed.
		/// </summary>
		private readonly DefaultingHashMap<Node, LayoutGrid.Column[]> groupColumnRanges;

		/// <summary>
		/// Connector layers added through InsertConnectorLayers. RemoveConnectorLayers deletes them
		/// and resets this list to null.
		/// </summary>
		private IList<HierarchicalLayoutLayer> insertedConnectorLayers;

		/// <summary>
		/// Set when any proxy serves a group content edge. Without it, InsertGroupConnectorLayers
		/// does nothing unless all proxies are requested.
		/// </summary>
		private bool hasContentEdgeProxies;

		/// <summary>
		/// Bounds captured for every node by ApplyAlternativeGroupBounds before it moves anything.
		/// RestoreOriginalBounds puts them back.
		/// </summary>
		private readonly IMapper<Node, RectD?> originalBounds;

		/// <summary>
		/// Null unless MarkAlternativeEdges finds alternative group bounds; IsAlternativeEdge
		/// returns false while it is null.
		/// </summary>
		private IMapper<Edge, bool> alternativeEdges;

		/// <summary>
		/// Null unless CollectAlternativePathEdges finds alternative path data in the graph
		/// context.
		/// </summary>
		private YList<Edge> edgesWithAlternativePath;

		/// <summary>
		/// Side code per connector proxy, written in CreateGroupProxies: 0 for the group's first
		/// layer (top), 1 for its last layer (bottom), 2 for the opposite node's own layer. The
		/// value stays -1 when the proxy goes to the middle of two overlapping group spans.
		/// </summary>
		private readonly IMapper<Node, int> proxySides;

		/// <summary>
		/// Fixed seed 0, so the random sort values in SortLayers repeat for the same sequence of
		/// calls.
		/// </summary>
		private readonly SeededRandom random;

		internal IMapper<Node, bool> nodeFilter;

		private bool enabled = true;

		/// <summary>
		/// Builds an empty group tree for graph and context, handing this instance to
		/// GroupTreeRoot. If the graph has a layout grid, its grouping is replaced by one that uses
		/// IsGroupNode as the group test and graph.GetParent as the parent lookup, and Cleanup
		/// restores the original grouping.
		/// </summary>
		internal GroupingSupport(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Node, LayoutGrid.Column> nodeColumns)
		{
			this.hiddenSideEdges = new YList<Edge>();
			this.edgeReconnections = new YList<GroupingSupport.EdgeReconnection>();
			this.random = new SeededRandom(0L);
			this.graph = graph;
			this.context = context;
			this.nodeColumns = nodeColumns;
			// rootGroup must exist before the grouping is replaced, because IsGroupNode, which the
			// replacement uses, reads it.
			this.rootGroup = new GroupTreeRoot(this, graph, context);
			this.groupColumnRanges = new DefaultingHashMap<Node, LayoutGrid.Column[]>();
			this.originalSourceProxies = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();
			this.originalTargetProxies = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();
			this.originalBounds = zaldaNia.Utils.Mappers.CreateMapper<Node, RectD?>();
			this.proxySides = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
			if (GraphPathHelpers.HasLayoutGrid(graph))
			{
				this.replacedGrouping = LayoutGraphGrouping.ReplaceGrouping(graph, new Func<Node, bool>(this.IsGroupNode), new Func<Node, Node>(graph.GetParent));
			}
		}

		internal bool HasColumns()
		{
			return null != this.nodeColumns;
		}

		/// <summary>
		/// Hides group nodes so that phases working on leaf nodes don't see them. Without groups, a
		/// GroupHidingStage hides whatever the graph treats as groups.
		/// </summary>
		public void HideGroups()
		{
			if (!this.HasGroups)
			{
				this.groupHidingStage = new GroupHidingStage(null);
				this.groupHidingStage.HideGroups(this.graph);
				return;
			}
			this.groupHider = new LayoutGraphHider(this.graph);
			LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
			// Each group's children are stored on its tree node (u7le) before the node is hidden,
			// because hiding loses the parent relation that UnhideGroups must rebuild.
			for (int i = 0; i < this.rootGroup.W7R4.Count; i++)
			{
				GroupTreeNode group = this.rootGroup.W7R4[i];
				// Tree nodes without a graph node, and group nodes no longer in a graph, are
				// skipped. A second HideGroups call therefore hides nothing already hidden.
				if (group.graphNode != null && group.graphNode.Graph != null)
				{
					group.u7le = grouping.GetChildren(group.graphNode);
					this.groupHider.Hide(group.graphNode);
				}
			}
		}

		/// <summary>
		/// Reverses HideGroups. It unhides every hidden group node, marks it as a group again, and
		/// reattaches saved children that are still in the graph and currently have no parent.
		/// Children that already have a parent are left alone. The saved lists and the hider are
		/// dropped, so a second call without a new HideGroups restores nothing.
		/// </summary>
		public void UnhideGroups()
		{
			if (!this.HasGroups)
			{
				this.groupHidingStage.RestoreGroups();
				return;
			}
			if (this.groupHider != null)
			{
				// The hidden nodes are copied before UnhideAll, so the loop below uses the set
				// that was hidden and does not depend on the hider's contents afterwards.
				Node[] hiddenNodes = System.Linq.Enumerable.ToArray<Node>(this.groupHider.HiddenNodes);
				this.groupHider.UnhideAll();
				this.groupHider = null;
				foreach (Node groupNode in hiddenNodes)
				{
					this.graph.SetIsGroupNode(groupNode, true);
					GroupTreeNode group = this.rootGroup.G7RC[groupNode];
					if (group != null && group.u7le != null)
					{
						foreach (Node child in group.u7le)
						{
							if (this.graph.Contains(child) && this.graph.GetParent(child) == null)
							{
								this.graph.SetParent(child, groupNode);
							}
						}
						group.u7le = null;
					}
				}
			}
		}

		internal void UpdateGroupLayers(HierarchicalLayoutContext context)
		{
			this.UpdateGroupLayers(context, null);
		}

		/// <summary>
		/// Recomputes each group's first and last layer through the tree. MarkBorderNodesToIgnore
		/// passes the border nodes it has marked as ignoredNodes; other callers pass none.
		/// </summary>
		internal void UpdateGroupLayers(HierarchicalLayoutContext context, IMapper<Node, bool> ignoredNodes)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.Y7Rv(context, ignoredNodes);
		}

		/// <summary>
		/// Layering of group content is delegated to the tree together with the bus bundle handler.
		/// Without groups nothing changes.
		/// </summary>
		internal void AssignLayers(BusBundleHandler layering)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.b7Rn(this.context, layering);
		}

		internal void PrepareLayers(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.Q7RU(context);
		}

		internal void UpdateNesting(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.r71i(context, this.rootGroup);
		}

		internal void RebuildStructure(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.z7RI(context);
		}

		/// <summary>
		/// Derives each group's rectangle from its GroupBegin and GroupEnd border nodes. Begin
		/// nodes contribute their left X, end nodes their right X (X plus width), and every border
		/// node contributes its Y. In the group's first layer (D7lA) and last layer (I7lE), the
		/// begin node also extends the rectangle by T7lN and S7lL, which UpdateGroupBorderDistances
		/// sets. The result (n7ly) is written to the group node.
		/// </summary>
		internal void CalculateGroupBounds(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				// Layers holding source or target group nodes are skipped; only layers with
				// regular border nodes define the bounds.
				if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes && layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes)
				{
					for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
					{
						Node node = cell.Info;
						HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
						if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
						{
							double x = node.Layout.X;
							// Example: an end node at X 100 and width 5 contributes X 105, so with
							// a begin node at X 10 the rectangle spans 10 to 105.
							if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
							{
								x += node.Layout.Width;
							}
							GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
							// The first border point starts a zero-size rectangle, and each later
							// point grows it with Add.
							if (group.n7ly == null)
							{
								group.n7ly = new MutableRectangle(x, node.Layout.Y, 0.0, 0.0);
							}
							else
							{
								group.n7ly.Add(x, node.Layout.Y);
							}
							// Only the begin node adds the vertical extension, so each layer's
							// extra height is applied once per group, not once for each border
							// node.
							if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin && group.D7lA == layer)
							{
								group.n7ly.Add(x, node.Layout.Y - group.T7lN);
							}
							if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin && group.I7lE == layer)
							{
								group.n7ly.Add(x, node.Layout.Y + group.S7lL);
							}
						}
					}
				}
			}
			// The root tree node has no rectangle of its own and is skipped. Every other group is
			// given its collected rectangle, with width and height clamped to at least 1, so a
			// group whose border points are all at one spot still gets a 1 by 1 box.
			foreach (GroupTreeNode group in this.rootGroup.W7R4)
			{
				if (group != this.rootGroup)
				{
					double height = System.Math.Max(1.0, group.n7ly.Height);
					group.graphNode.Layout.SetSize(System.Math.Max(1.0, group.n7ly.Width), height);
					group.graphNode.Layout.SetLocation(group.n7ly.X, group.n7ly.Y);
				}
			}
		}

		/// <summary>
		/// With a layout grid, separates groups from foreign nodes placed in columns that the group
		/// covers within its layer span, by moving group content or the other groups into newly
		/// inserted layers. The walk starts from the top-level ancestors found by
		/// RootGroupCollector and recurses into child groups. Afterwards, layers emptied by the
		/// moves are removed.
		/// </summary>
		internal void SeparateGroupsByColumns(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups || !this.HasColumns())
			{
				return;
			}
			IList<Node> rootGroups = new YList<Node>();
			this.Visit(this.rootGroup, new GroupingSupport.RootGroupCollector(this, rootGroups));
			// RootGroupCollector reports a top-level group once per descendant, so this set
			// ensures each group is processed only once.
			FYu<Node> visited = new FYu<Node>();
			foreach (Node node in rootGroups)
			{
				if (!visited.JYr(node))
				{
					visited.hYP(node);
					// A top-level leaf node can also appear in the list and is skipped.
					if (this.IsGroupNode(node))
					{
						this.SeparateGroupByColumns(node, context);
					}
				}
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			// Empty layers are removed from the last index down, so a removal doesn't shift the
			// indices still to be checked.
			for (int i = layers.Count - 1; i >= 0; i--)
			{
				if (layers[i].Nodes.Count == 0)
				{
					context.RemoveLayer(i);
				}
			}
		}

		/// <summary>
		/// Handles one group. Per layer of its span, it collects the group's descendants and the
		/// foreign nodes placed in a column the group covers. If any such foreign node exists, the
		/// group's content is moved into new layers between the foreign nodes that feed it and
		/// those it feeds. Other overlapping groups are moved into extra layers above or below. The
		/// method then recurses into child groups, including after a move.
		/// </summary>
		private void SeparateGroupByColumns(Node groupNode, HierarchicalLayoutContext context)
		{
			GroupTreeNode group = this.GetGroupData(groupNode);
			if (group == null)
			{
				return;
			}
			Node parent = this.GetParent(groupNode);
			LayoutGrid.Column column = this.GetFirstColumn(groupNode);
			// A group without column data is treated as covering column 0 only.
			int firstColumn = (column != null) ? column.Index : 0;
			column = this.GetLastColumn(groupNode);
			int lastColumn = (column != null) ? column.Index : 0;
			int lastLayer = group.toLayer.Index;
			int firstLayer = group.fromLayer.Index;
			// One list per layer of the group's span: a group on layers 4 to 6 gets three lists,
			// with groupLayers[0] for layer 4.
			YList<Node>[] groupLayers = new YList<Node>[lastLayer - firstLayer + 1];
			int minLayer = int.MaxValue;
			int maxLayer = int.MinValue;
			bool hasLayerRange = false;
			IList<Node> overlapping = new YList<Node>();
			FYu<Node> overlappingSet = new FYu<Node>();
			IList<Node> overlappingGroups = new YList<Node>();
			FYu<Node> overlappingGroupSet = new FYu<Node>();
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = firstLayer; i < lastLayer + 1; i++)
			{
				groupLayers[i - firstLayer] = new YList<Node>();
				foreach (Node node in layers[i].Nodes)
				{
					LayoutGrid.Column nodeColumn = context.GetNodeContext(node).Column;
					if (this.IsDescendant(node, groupNode))
					{
						groupLayers[i - firstLayer].Add(node);
					}
					else if (nodeColumn != null)
					{
						int columnIndex = nodeColumn.Index;
						bool overlaps = false;
						// A node strictly inside the group's column range always overlaps. For
						// example, range 2 to 5 and column 3.
						if (firstColumn < columnIndex && lastColumn > columnIndex)
						{
							overlaps = true;
						}
						else if (firstColumn != lastColumn)
						{
							Node nodeParent = this.GetParent(node);
							if (nodeParent != null)
							{
								if (firstColumn == columnIndex)
								{
									LayoutGrid.Column parentLastColumn = this.GetLastColumn(nodeParent);
									overlaps |= (parentLastColumn != null && parentLastColumn.Index > firstColumn);
								}
								if (lastColumn == columnIndex)
								{
									LayoutGrid.Column parentFirstColumn = this.GetFirstColumn(nodeParent);
									overlaps |= (parentFirstColumn != null && parentFirstColumn.Index < lastColumn);
								}
							}
						}
						// Each overlapping node is recorded once. Its parent group is recorded
						// once if it differs from this group's parent, and minLayer and maxLayer
						// widen to cover that group's layer span.
						if (overlaps && !overlappingSet.JYr(node))
						{
							overlapping.Add(node);
							overlappingSet.hYP(node);
							Node otherParent = this.GetParent(node);
							if (otherParent != null && otherParent != parent && !overlappingGroupSet.JYr(otherParent))
							{
								overlappingGroups.Add(otherParent);
								overlappingGroupSet.hYP(otherParent);
								GroupTreeNode otherGroup = this.GetGroupData(otherParent);
								if (otherGroup != null)
								{
									if (minLayer > otherGroup.fromLayer.Index)
									{
										minLayer = otherGroup.fromLayer.Index;
										hasLayerRange = true;
									}
									if (maxLayer < otherGroup.toLayer.Index)
									{
										maxLayer = otherGroup.toLayer.Index;
										hasLayerRange = true;
									}
								}
							}
						}
					}
				}
			}
			if (!CollectionUtil.IsNullOrEmpty<Node>(overlapping))
			{
				bool hasSources = false;
				bool hasTargets = false;
				int maxSourceLayer = int.MinValue;
				int minTargetLayer = int.MaxValue;
				// Set of all the group's own nodes across its span, used to decide on which side
				// each overlapping node lies.
				FYu<Node> groupContent = new FYu<Node>();
				for (int j = 0; j < groupLayers.Length; j++)
				{
					YList<Node> groupLayer = groupLayers[j];
					for (int k = 0; k < groupLayer.Count; k++)
					{
						groupContent.hYP(groupLayer[k]);
					}
				}
				foreach (Node node in overlapping)
				{
					// Only overlapping nodes that sit beside this group (same parent, or top
					// level) decide where the content goes. Nodes inside other groups move with
					// those groups instead.
					Node nodeParent = this.GetParent(node);
					if (nodeParent == null || nodeParent == parent)
					{
						int layerIndex = context.GetNodeContext(node).Layer;
						if (this.IsSourceSide(groupContent, node))
						{
							hasSources = true;
							if (maxSourceLayer < layerIndex)
							{
								maxSourceLayer = layerIndex;
							}
						}
						else
						{
							hasTargets = true;
							if (minTargetLayer > layerIndex)
							{
								minTargetLayer = layerIndex;
							}
						}
					}
				}
				// Without an overlapping group that has a span, one extra layer is still reserved
				// above and one below. With overlapping groups covering layers 3 to 7, five are
				// reserved.
				int layerCount = hasLayerRange ? (maxLayer - minLayer + 1) : 1;
				YList<object>[] upperLayers = new YList<object>[layerCount];
				YList<object>[] lowerLayers = new YList<object>[layerCount];
				for (int l = 0; l < layerCount; l++)
				{
					upperLayers[l] = new YList<object>();
					lowerLayers[l] = new YList<object>();
				}
				foreach (Node otherGroupNode in overlappingGroups)
				{
					// Only the outermost overlapping groups are moved directly; nested ones come
					// along through MoveDescendantsToLayers' recursion. The side depends on
					// whether the group's outside edges lead mostly out of it (above) or into it
					// (below).
					if (!this.HasAncestorIn(otherGroupNode, overlappingGroupSet))
					{
						if (this.IsSourceSideGroup(this.GetDescendants(otherGroupNode), firstLayer, lastLayer))
						{
							this.MoveDescendantsToLayers(otherGroupNode, layers, upperLayers, minLayer);
						}
						else
						{
							this.MoveDescendantsToLayers(otherGroupNode, layers, lowerLayers, minLayer);
						}
					}
				}
				int insertIndex;
				// Example: the last source-side layer 4 and the first target-side layer 9 give the
				// sum 13, which is odd, so content goes to 13/2 + 1 = 7. Layers 4 and 8 give 6.
				// With only sources, content goes after the last source layer; with only targets,
				// at the first target layer.
				if (hasSources & hasTargets)
				{
					int sum = maxSourceLayer + minTargetLayer;
					insertIndex = ((sum % 2 == 0) ? (sum / 2) : (sum / 2 + 1));
				}
				else if (hasSources)
				{
					insertIndex = maxSourceLayer + 1;
				}
				else if (hasTargets)
				{
					insertIndex = minTargetLayer;
				}
				else
				{
					insertIndex = firstLayer;
				}
				int nextIndex;
				// Content moves only when foreign nodes beside this group vote for a side.
				// Non-empty group layers are first taken out of their old layers, then added in
				// order as consecutive new layers from insertIndex, and empty group layers are
				// dropped.
				if (hasSources | hasTargets)
				{
					for (int m = 0; m < groupLayers.Length; m++)
					{
						if (groupLayers[m].Count != 0)
						{
							HierarchicalLayoutLayer oldLayer = layers[firstLayer + m];
							foreach (Node node in groupLayers[m])
							{
								oldLayer.Remove(node);
							}
						}
					}
					nextIndex = 0;
					for (int m = 0; m < groupLayers.Length; m++)
					{
						if (groupLayers[m].Count != 0)
						{
							HierarchicalLayoutLayer newLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, insertIndex + nextIndex);
							foreach (Node node in groupLayers[m])
							{
								newLayer.Add(node);
							}
							nextIndex++;
						}
					}
					// nextIndex now points just past the relocated content, where the lower layers
					// go.
					nextIndex += insertIndex;
				}
				else
				{
					// Content stays where it is, so the lower layers follow the group's last
					// layer.
					nextIndex = lastLayer + 1;
				}
				// Lower layers are inserted before the upper ones. Inserting the upper layers at
				// insertIndex afterwards pushes the content and the lower layers down together,
				// which gives the order upper, content, lower.
				for (int n = 0; n < layerCount; n++)
				{
					HierarchicalLayoutLayer newLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, nextIndex + n);
					foreach (Node node in lowerLayers[n])
					{
						newLayer.Add(node);
					}
				}
				for (int n = 0; n < layerCount; n++)
				{
					HierarchicalLayoutLayer newLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, insertIndex + n);
					foreach (Node node in upperLayers[n])
					{
						newLayer.Add(node);
					}
				}
				// Group spans are stale after the inserts and are recomputed before the children
				// are examined.
				this.UpdateGroupLayers(context);
			}
			foreach (Node child in this.GetChildren(groupNode))
			{
				if (this.IsGroupNode(child))
				{
					this.SeparateGroupByColumns(child, context);
				}
			}
		}

		/// <summary>
		/// Votes whether node lies before the group's content. It counts edges arriving from
		/// content at the same or an earlier layer and edges leaving to content at the same or a
		/// later layer. A tie counts as source side. For example, one incoming and two outgoing
		/// edges give true.
		/// </summary>
		private bool IsSourceSide(FYu<Node> groupContent, Node node)
		{
			int inCount = 0;
			int outCount = 0;
			int layer = this.context.GetNodeContext(node).Layer;
			foreach (Edge edge in node.InEdges)
			{
				Node source = edge.Source;
				if (groupContent.JYr(source) && this.context.GetNodeContext(source).Layer <= layer)
				{
					inCount++;
				}
			}
			foreach (Edge edge in node.OutEdges)
			{
				Node target = edge.Target;
				if (groupContent.JYr(target) && this.context.GetNodeContext(target).Layer >= layer)
				{
					outCount++;
				}
			}
			return inCount <= outCount;
		}

		/// <summary>
		/// Same vote for a whole set of nodes, ignoring edges inside the set. An incoming edge
		/// counts only if its source lies between firstLayer and the receiving node's layer; an
		/// outgoing edge counts only if its target lies between the sending node's layer and
		/// lastLayer.
		/// </summary>
		private bool IsSourceSideGroup(YList<Node> nodes, int firstLayer, int lastLayer)
		{
			int inCount = 0;
			int outCount = 0;
			FYu<Node> nodeSet = new FYu<Node>(nodes);
			foreach (Node node in nodes)
			{
				int layer = this.context.GetNodeContext(node).Layer;
				foreach (Edge edge in node.InEdges)
				{
					Node source = edge.Source;
					if (!nodeSet.JYr(source))
					{
						int sourceLayer = this.context.GetNodeContext(source).Layer;
						if (sourceLayer >= firstLayer && sourceLayer <= layer)
						{
							inCount++;
						}
					}
				}
				foreach (Edge edge in node.OutEdges)
				{
					Node target = edge.Target;
					if (!nodeSet.JYr(target))
					{
						int targetLayer = this.context.GetNodeContext(target).Layer;
						if (targetLayer <= lastLayer && targetLayer >= layer)
						{
							outCount++;
						}
					}
				}
			}
			return inCount <= outCount;
		}

		/// <summary>
		/// Removes every leaf under groupNode from its current layer and appends it to targetLayers
		/// at index layer minus offset, so relative layer distances are kept. With offset 3, a
		/// member in layer 5 goes to slot 2. Nested groups are entered recursively.
		/// </summary>
		private void MoveDescendantsToLayers(Node groupNode, IReadOnlyList<HierarchicalLayoutLayer> layers, YList<object>[] targetLayers, int offset)
		{
			foreach (Node child in this.GetChildren(groupNode))
			{
				if (this.IsGroupNode(child))
				{
					this.MoveDescendantsToLayers(child, layers, targetLayers, offset);
				}
				else
				{
					int layer = this.context.GetNodeContext(child).Layer;
					layers[layer].Remove(child);
					targetLayers[layer - offset].Add(child);
				}
			}
		}

		/// <summary>
		/// True if any proper ancestor of node, found by following GetParent, is in the set. The
		/// node itself is not tested.
		/// </summary>
		private bool HasAncestorIn(Node node, FYu<Node> set)
		{
			for (Node ancestor = this.GetParent(node); ancestor != null; ancestor = this.GetParent(ancestor))
			{
				if (set.JYr(ancestor))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Leftmost grid column used by any leaf under the group, or null without a grid or when no
		/// descendant has a column. The range is computed once and then cached.
		/// </summary>
		internal LayoutGrid.Column GetFirstColumn(Node groupNode)
		{
			if (this.HasColumns())
			{
				this.ComputeColumnRange(groupNode);
				return this.groupColumnRanges[groupNode][0];
			}
			return null;
		}

		internal LayoutGrid.Column GetLastColumn(Node groupNode)
		{
			if (this.HasColumns())
			{
				this.ComputeColumnRange(groupNode);
				return this.groupColumnRanges[groupNode][1];
			}
			return null;
		}

		/// <summary>
		/// Lists all group nodes with every group placed before its ancestors: a group is prepended
		/// when it is reached, and its children are reached only afterwards.
		/// ApplyAlternativeGroupBounds depends on this order to size inner groups first. Returns
		/// null when there are no groups.
		/// </summary>
		internal YList<Node> GetGroupNodesBottomUp()
		{
			YList<Node> topLevel = this.GetChildren(null);
			if (topLevel == null)
			{
				return null;
			}
			YList<Node> result = new YList<Node>();
			YList<Node> pending = new YList<Node>(topLevel);
			while (pending.Count != 0)
			{
				Node node = pending.Pop();
				if (this.IsGroupNode(node))
				{
					result.AddFirst(node);
					pending.AddAll(this.GetChildren(node));
				}
			}
			return result;
		}

		/// <summary>
		/// Stores the lowest and highest column over all leaves under groupNode, computing child
		/// groups first and merging their ranges. A leaf's column comes from its node context,
		/// falling back to nodeColumns. For example, leaves in columns 3, 1 and 4 give [column 1,
		/// column 4]; a slot stays null when nothing has a column.
		/// </summary>
		private void ComputeColumnRange(Node groupNode)
		{
			if (this.groupColumnRanges.VY7(groupNode))
			{
				return;
			}
			LayoutGrid.Column[] range = new LayoutGrid.Column[2];
			foreach (Node child in this.GetChildren(groupNode))
			{
				if (this.IsGroupNode(child))
				{
					this.ComputeColumnRange(child);
					LayoutGrid.Column[] childRange = this.groupColumnRanges[child];
					if (childRange[0] != null && (range[0] == null || range[0].Index > childRange[0].Index))
					{
						range[0] = childRange[0];
					}
					if (childRange[1] != null && (range[1] == null || range[1].Index < childRange[1].Index))
					{
						range[1] = childRange[1];
					}
				}
				else
				{
					LayoutGrid.Column column = this.context.GetNodeContext(child).Column;
					if (column == null)
					{
						LayoutGrid.Column assignedColumn = this.nodeColumns[child];
						if (assignedColumn != null)
						{
							column = assignedColumn;
						}
					}
					if (column != null)
					{
						if (range[0] == null || range[0].Index > column.Index)
						{
							range[0] = column;
						}
						if (range[1] == null || range[1].Index < column.Index)
						{
							range[1] = column;
						}
					}
				}
			}
			this.groupColumnRanges[groupNode] = range;
		}

		/// <summary>
		/// Reorders each layer the group tree spans so that group members stay together, using each
		/// node's current index in its layer as its sort value. For every layer the tree calls
		/// z71S, T71P and L713 in that order, the last receiving the layer's node list. Group order
		/// marks are reset first and the group caches are cleared at the end.
		/// </summary>
		internal void SortLayersByGroups(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			// Indexed by Node.Index and therefore sized by the graph's node count. Entries for
			// nodes in layers not yet visited keep their default.
			float[] positions = new float[this.graph.Nodes.Count];
			this.ResetGroupOrder(0, layers.Count);
			// A tree without a layer span has nothing to sort.
			if (this.rootGroup.fromLayer == null || this.rootGroup.toLayer == null)
			{
				return;
			}
			int firstLayer = this.rootGroup.fromLayer.Index;
			int lastLayer = this.rootGroup.toLayer.Index;
			DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache = new DefaultingHashMap<Node, LayoutGrid.Column[]>();
			this.rootGroup.l718(firstLayer, lastLayer);
			for (int j = firstLayer; j <= lastLayer; j++)
			{
				YList<Node> nodes = layers[j].Nodes;
				int position = 0;
				ListCell<Node> cell = nodes.FirstCell;
				while (cell != null)
				{
					Node node = cell.Info;
					positions[node.Index] = (float)position;
					cell = cell.Next;
					position++;
				}
				this.rootGroup.z71S(j, positions, this.GetNodeFilter(), context, true);
				this.rootGroup.T71P(j, true, this.groupColumnRanges, columnCache);
				this.rootGroup.L713<Node>(j, nodes.FirstCell);
			}
			this.ResetGroupCaches();
		}

		internal void SetNodeFilter(IMapper<Node, bool> filter)
		{
			this.nodeFilter = filter;
		}

		internal IMapper<Node, bool> GetNodeFilter()
		{
			return this.nodeFilter;
		}

		internal void ProcessLayer(int layer)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.M71A(layer);
		}

		/// <summary>
		/// Same per-layer sequence as SortLayersByGroups over the given layer lists. Sort values
		/// come from positions when usePositions is set, otherwise from the seeded random
		/// generator. After each layer is sorted, its new positions are written back into
		/// positions, which must be indexed by Node.Index and cover every node.
		/// </summary>
		internal void SortLayers(YList<Node>[] layers, int[] positions, bool usePositions)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IMapper<Node, bool> filter = this.GetNodeFilter();
			float[] values = new float[this.graph.Nodes.Count];
			if (usePositions)
			{
				for (int i = 0; i < values.Length; i++)
				{
					values[i] = (float)positions[i];
				}
			}
			else
			{
				for (int j = 0; j < values.Length; j++)
				{
					values[j] = this.random.yEZ();
				}
			}
			this.ResetGroupOrder(0, layers.Length);
			int firstLayer = this.rootGroup.fromLayer.Index;
			int lastLayer = this.rootGroup.toLayer.Index;
			DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache = new DefaultingHashMap<Node, LayoutGrid.Column[]>();
			this.rootGroup.l718(firstLayer, lastLayer);
			for (int k = firstLayer; k <= lastLayer; k++)
			{
				YList<Node> layer = layers[k];
				this.rootGroup.z71S(k, values, filter, this.context, true);
				this.rootGroup.T71P(k, true, this.groupColumnRanges, columnCache);
				this.rootGroup.L713<Node>(k, layer.FirstCell);
				this.StorePositions(layer, positions);
			}
			this.ResetGroupCaches();
		}

		/// <summary>
		/// Sets Q71s to -1 on each tree node whose whole layer span lies within
		/// firstLayer..lastLayer. Nodes without a span are left alone. Callers pass the layer count
		/// as the upper bound, which includes every group.
		/// </summary>
		internal void ResetGroupOrder(int firstLayer, int lastLayer)
		{
			if (!this.HasGroups)
			{
				return;
			}
			List<GroupTreeNode> groups = this.rootGroup.W7R4;
			for (int i = groups.Count - 1; i >= 0; i--)
			{
				GroupTreeNode group = groups[i];
				if (group.fromLayer != null && group.toLayer != null && group.fromLayer.Index >= firstLayer && group.toLayer.Index <= lastLayer)
				{
					group.Q71s = -1;
				}
			}
		}

		/// <summary>
		/// Writes each node's index in the layer list into positions. For example, a layer holding
		/// a, b and c sets them to 0, 1 and 2.
		/// </summary>
		private void StorePositions(YList<Node> layer, int[] positions)
		{
			if (!this.HasGroups)
			{
				return;
			}
			int position = 0;
			ListCell<Node> cell = layer.FirstCell;
			while (cell != null)
			{
				Node node = cell.Info;
				positions[node.Index] = position;
				cell = cell.Next;
				position++;
			}
		}

		/// <summary>
		/// Single-layer form of SortLayers for a caller that keeps its own sort values and column
		/// cache. useColumns goes to both z71S and T71P.
		/// </summary>
		internal void SortLayer(YList<Node> layer, int layerIndex, float[] values, int[] positions, bool useColumns, DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IMapper<Node, bool> filter = this.GetNodeFilter();
			this.rootGroup.z71S(layerIndex, values, filter, this.context, useColumns);
			this.rootGroup.T71P(layerIndex, useColumns, this.groupColumnRanges, columnCache);
			this.rootGroup.L713<Node>(layerIndex, layer.FirstCell);
			this.StorePositions(layer, positions);
		}

		internal void FinishSequencing()
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.x711();
		}

		/// <summary>
		/// Drops the group tree and restores any grouping replaced in the constructor. Because
		/// HasGroups reads rootGroup, this must be the last call on the instance.
		/// </summary>
		internal void Cleanup()
		{
			this.rootGroup = null;
			if (this.replacedGrouping != null)
			{
				this.replacedGrouping.Restore();
				this.replacedGrouping = null;
			}
		}

		/// <summary>
		/// Deletes every edge at GroupBegin and GroupEnd nodes: the chain edges from
		/// CreateGroupBorderEdges and anything else attached there. The first edge is removed
		/// repeatedly until the degree reaches zero.
		/// </summary>
		internal void RemoveGroupBorderEdges()
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeType type = this.context.GetNodeContext(node).Type;
				if (type != HierarchicalLayoutNodeType.GroupBegin && type != HierarchicalLayoutNodeType.GroupEnd)
				{
					continue;
				}
				while (node.InDegree > 0)
				{
					this.graph.Remove(node.FirstInEdge);
				}
				while (node.OutDegree > 0)
				{
					this.graph.Remove(node.FirstOutEdge);
				}
			}
		}

		/// <summary>
		/// Chains each group's border nodes vertically by walking layers top to bottom. Each
		/// GroupBegin node gets an edge from the previous GroupBegin of the same group, and
		/// GroupEnd nodes are chained the same way. Each edge leaves the upper node at the bottom
		/// and enters the lower one at the top. For example, a group on layers 2 to 4 gets begin
		/// edges 2 to 3 and 3 to 4, and the same on its end side.
		/// </summary>
		internal void CreateGroupBorderEdges(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			ItemFactory itemFactory = context.ItemFactory;
			DefaultingHashMap<Node, Node> lastBegin = new DefaultingHashMap<Node, Node>();
			DefaultingHashMap<Node, Node> lastEnd = new DefaultingHashMap<Node, Node>();
			for (int j = 0; j < layers.Count; j++)
			{
				ListCell<Node> cell = layers[j].Nodes.FirstCell;
				while (cell != null)
				{
					Node node = cell.Info;
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
					{
						Node groupNode = nodeContext.AssociatedNode;
						Node previous = lastBegin[groupNode];
						// An existing edge between the pair is not duplicated.
						if (previous != null && previous.GetEdgeTo(node) == null)
						{
							Edge edge = itemFactory.CreateGroupBorderEdge(previous, node);
							itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
							itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
						}
						lastBegin[groupNode] = node;
					}
					if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
					{
						Node groupNode = nodeContext.AssociatedNode;
						Node previous = lastEnd[groupNode];
						if (previous != null && previous.GetEdgeTo(node) == null)
						{
							Edge edge = itemFactory.CreateGroupBorderEdge(previous, node);
							itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
							itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
						}
						lastEnd[groupNode] = node;
					}
					cell = cell.Next;
				}
			}
		}

		internal void ApplyGroupOrder(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.ResetGroupCaches();
			this.rootGroup.L7RT(context);
		}

		internal void ResetGroupCaches()
		{
			this.rootGroup.s71E();
			foreach (GroupTreeNode group in this.rootGroup.W7R4)
			{
				group.s71E();
			}
		}

		/// <summary>
		/// Drops GroupBegin and GroupEnd nodes from every layer list and stores the filtered order.
		/// The tree is then updated through H71T, and finally the border nodes are deleted from the
		/// graph.
		/// </summary>
		internal void RemoveGroupBorderNodes(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (HierarchicalLayoutLayer layer in context.Layers)
			{
				YList<Node> nodes = layer.Nodes;
				ListCell<Node> cell = nodes.FirstCell;
				while (cell != null)
				{
					Node node = cell.Info;
					HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
					if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
					{
						nodes.RemoveCell(cell);
					}
					cell = cell.Next;
				}
				layer.SetNodeOrder(nodes);
			}
			this.rootGroup.H71T(context);
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
				if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
				{
					this.graph.Remove(node);
				}
			}
		}

		/// <summary>
		/// Padding from GroupNodePaddingDataKey for the group node. Zero insets are returned when
		/// there are no groups, no such data, or no value for this node.
		/// </summary>
		internal InsetsD GetGroupPadding(Node groupNode)
		{
			InsetsD result = new InsetsD(0.0, 0.0, 0.0, 0.0);
			if (!this.HasGroups)
			{
				return result;
			}
			IMapper<Node, InsetsD?> paddings = this.graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			if (paddings != null)
			{
				InsetsD? padding = paddings[groupNode];
				result = (padding.HasValue ? padding.GetValueOrDefault() : result);
			}
			return result;
		}

		/// <summary>
		/// Without hint data, every node counts as incremental. With hints, only LayerIncrementally
		/// and IncrementalGroup qualify.
		/// </summary>
		private static bool IsIncremental(Node node, IMapper<Node, IncrementalNodeHint> hints)
		{
			if (hints == null)
			{
				return true;
			}
			IncrementalNodeHint hint = hints[node];
			return hint == IncrementalNodeHint.LayerIncrementally || hint == IncrementalNodeHint.IncrementalGroup;
		}

		/// <summary>
		/// Prepares incremental layouts that give alternative bounds for some nodes. It saves every
		/// node's bounds, then places nodes that have alternative bounds: a group takes its
		/// rectangle directly, and a leaf is snapped onto a fixed node (not a group and not
		/// incremental) that fits its vertical band. Groups without alternative bounds are then
		/// resized to enclose their children that were moved, fixed or already resized. This runs
		/// even without groups.
		/// </summary>
		internal void ApplyAlternativeGroupBounds(IMapper<Node, IncrementalNodeHint> hints)
		{
			IMapper<Node, IRectangle> alternativeBounds = this.graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
			YList<Node> alternativeNodes = new YList<Node>();
			IMapper<Node, bool> hasAlternative = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
			IMapper<Node, bool> isFixed = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
			YList<Node> fixedNodes = new YList<Node>();
			foreach (Node node in this.graph.Nodes)
			{
				// alternativeBounds may be null, in which case no node counts as having
				// alternative bounds.
				if (alternativeBounds != null && alternativeBounds[node] != null)
				{
					hasAlternative[node] = true;
					alternativeNodes.Add(node);
				}
				else if (!this.IsGroupNode(node) && !GroupingSupport.IsIncremental(node, hints))
				{
					fixedNodes.Add(node);
					isFixed[node] = true;
				}
				// Saved for every node, including those left unchanged, so RestoreOriginalBounds
				// can put all of them back.
				this.originalBounds[node] = new RectD?(node.Layout.Bounds);
			}
			foreach (Node node in alternativeNodes)
			{
				IRectangle bounds = alternativeBounds[node];
				if (this.IsGroupNode(node))
				{
					node.Layout.Bounds = bounds.ToRectD();
				}
				else
				{
					Node best = null;
					double bestY = double.MaxValue;
					bool contained = false;
					foreach (Node fixedNode in fixedNodes)
					{
						RectD fixedBounds = fixedNode.Layout.Bounds;
						// Containment in either direction beats overlap: after one contained
						// candidate is found, merely overlapping ones are ignored. Among contained
						// candidates, the topmost wins. For example, bounds y 10..50 choose a
						// fixed node at y 20..40 over one at y 0..15, even though the first lies
						// lower.
						if (GroupingSupport.ContainsVertically(bounds, fixedBounds))
						{
							if (!contained || fixedNode.Layout.Y < bestY)
							{
								best = fixedNode;
								bestY = fixedNode.Layout.Y;
								contained = true;
							}
						}
						else if (!contained && GroupingSupport.OverlapsVertically(bounds, fixedBounds) && fixedNode.Layout.Y < bestY)
						{
							best = fixedNode;
							bestY = fixedNode.Layout.Y;
						}
					}
					// The leaf takes the chosen node's size and top-left corner, so it lands
					// exactly on it. Without a candidate, it uses its own alternative rectangle.
					if (best != null)
					{
						node.Layout.SetSize(best.Layout.Width, best.Layout.Height);
						node.Layout.TopLeft = best.Layout.TopLeft;
					}
					else
					{
						node.Layout.Bounds = bounds.ToRectD();
					}
				}
			}
			IMapper<Node, bool> updated = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
			// Inner groups come first, so once a group is marked in updated, it counts as a child
			// when its parent group is sized in the same pass.
			YList<Node> groupNodes = this.GetGroupNodesBottomUp();
			if (groupNodes != null)
			{
				foreach (Node groupNode in groupNodes)
				{
					if (!hasAlternative[groupNode])
					{
						double minX = double.MaxValue;
						double minY = double.MaxValue;
						double maxX = double.MinValue;
						double maxY = double.MinValue;
						foreach (Node child in this.GetChildren(groupNode))
						{
							if (updated[child] || hasAlternative[child] || isFixed[child])
							{
								RectD childBounds = child.Layout.Bounds;
								minX = System.Math.Min(minX, childBounds.X);
								minY = System.Math.Min(minY, childBounds.Y);
								maxX = System.Math.Max(maxX, childBounds.X + childBounds.Width);
								maxY = System.Math.Max(maxY, childBounds.Y + childBounds.Height);
							}
						}
						// minX is still double.MaxValue when no child qualified, and the group
						// keeps its bounds.
						if (minX < double.MaxValue)
						{
							groupNode.Layout.SetSize(maxX - minX, maxY - minY);
							groupNode.Layout.SetLocation(minX, minY);
							updated[groupNode] = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// True if either rectangle's vertical extent lies within the other's. For example, y
		/// 0..100 and y 20..30 give true in either order.
		/// </summary>
		private static bool ContainsVertically(IRectangle first, IRectangle second)
		{
			return (first.Y <= second.Y && first.Y + first.Height >= second.Y + second.Height) || (second.Y <= first.Y && second.Y + second.Height >= first.Y + first.Height);
		}

		/// <summary>
		/// Touching counts as overlap: y 0..10 and y 10..20 give true, because neither bottom is
		/// strictly above the other's top.
		/// </summary>
		private static bool OverlapsVertically(IRectangle first, IRectangle second)
		{
			double top1 = first.Y;
			double bottom1 = first.Y + first.Height;
			double top2 = second.Y;
			double bottom2 = second.Y + second.Height;
			return !(bottom1 < top2) && !(bottom2 < top1);
		}

		/// <summary>
		/// Group nodes are unhidden so they are back in the graph to receive their saved bounds,
		/// then hidden again, so the method expects groups to be hidden when it is called.
		/// </summary>
		internal void RestoreOriginalBounds()
		{
			this.UnhideGroups();
			foreach (Node node in this.graph.Nodes)
			{
				RectD? bounds = this.originalBounds[node];
				if (bounds.HasValue)
				{
					node.Layout.Bounds = bounds.Value;
				}
			}
			this.HideGroups();
		}

		internal void UpdateBorderLine(SelfLoopSegmentPlacer borders, HierarchicalLayoutLayer layer, bool top, double offset)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.Q71v(borders, layer, top, offset);
		}

		/// <summary>
		/// For each GroupBegin node in the layer whose group the placer knows (f7Qq), stores the
		/// border distance from C7ie. On the top side in the group's first layer, T7lN becomes node
		/// Y plus offset minus distance, and D7l1 the distance. For example, Y 200, offset 10 and
		/// distance 30 give 180. On the bottom side in the last layer, r7ll and S7lL are set. The
		/// upper border line then gets SetMaxValue over the group's segment range.
		/// </summary>
		internal void UpdateGroupBorderDistances(SelfLoopSegmentPlacer borders, HierarchicalLayoutLayer layer, bool top, double offset)
		{
			if (!this.HasGroups)
			{
				return;
			}
			BorderLine borderLine = borders.m7iF();
			for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
			{
				Node node = cell.Info;
				HierarchicalLayoutNodeContext nodeContext = this.context.GetNodeContext(node);
				if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
				{
					GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
					if (borders.f7Qq(group))
					{
						double distance = borders.C7ie(group);
						InsetsD padding = this.GetGroupPadding(group.graphNode);
						InsetsD? insets = GroupingSupport.GetGroupInsets(nodeContext, this.context);
						if (top && group.D7lA == layer)
						{
							group.T7lN = node.Layout.Y + offset - distance;
							group.D7l1 = distance;
							if (borderLine != null)
							{
								SelfLoopSegmentPlacer.SegmentData range = borders.GetSegmentData(group);
								// On the top side, the border line must leave room for the
								// distance plus the group's top padding.
								borderLine.SetMaxValue(range.wynD, range.oynj, distance + padding.Top);
							}
						}
						else if (!top && group.I7lE == layer)
						{
							group.r7ll = distance + offset;
							group.S7lL = distance - offset - node.Layout.Y;
							if (borderLine != null)
							{
								SelfLoopSegmentPlacer.SegmentData range = borders.GetSegmentData(group);
								// On the bottom side, the bottom inset from GetGroupInsets is used
								// instead of the padding.
								borderLine.SetMaxValue(range.wynD, range.oynj, distance + insets.Value.Bottom);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the PortConstraint value of the group node's context as the group's insets. The
		/// result is null when that context has none.
		/// </summary>
		internal static InsetsD? GetGroupInsets(HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext context)
		{
			return context.GetNodeContext(nodeContext.GroupNode).PortConstraint;
		}

		public double MinimumDistance
		{
			get
			{
				return this.minimumDistance;
			}
			set
			{
				// Zero is allowed; only negative values throw.
				if (value < 0.0)
				{
					throw new ArgumentException("Minimum distance must be non-negative: " + value.ToString());
				}
				this.minimumDistance = value;
			}
		}

		internal bool IsEnabled()
		{
			return this.enabled;
		}

		internal void SetEnabled(bool value)
		{
			this.enabled = value;
		}

		internal void UpdateGroupStarts()
		{
			if (this.HasGroups)
			{
				this.rootGroup.s7Rk(this.context);
			}
		}

		internal void UpdateGroupEnds()
		{
			if (this.HasGroups)
			{
				this.rootGroup.s7Rh(this.context);
			}
		}

		/// <summary>
		/// Marks as ignored the border nodes of groups whose t7lu flag is false, and recomputes
		/// group spans and nesting without them. It then clears the mark on every border node whose
		/// layer still falls within its group's new span. Border nodes outside the new span stay
		/// ignored. The second loop must follow the update because it reads the recomputed
		/// fromLayer and toLayer.
		/// </summary>
		internal void MarkBorderNodesToIgnore(HierarchicalLayoutContext context, IMapper<Node, bool> ignoredNodes)
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
				{
					if (!this.GetGroupData(nodeContext.GroupNode).t7lu)
					{
						ignoredNodes[node] = true;
					}
				}
			}
			this.UpdateGroupLayers(context, ignoredNodes);
			this.UpdateNesting(context);
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
				{
					GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
					if (group.fromLayer != null && group.toLayer != null && group.fromLayer.Index <= nodeContext.Layer && group.toLayer.Index >= nodeContext.Layer)
					{
						ignoredNodes[node] = false;
					}
				}
			}
		}

		public void RegisterGroups(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.o7R0(context);
		}

		/// <summary>
		/// Removes SourceGroupNode and TargetGroupNode helper nodes from their groups: each context
		/// loses its group, and the node is passed to y7R9 together with the root. Group spans and
		/// nesting are recomputed afterwards.
		/// </summary>
		public void DetachGroupConnectorNodes(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.Type == HierarchicalLayoutNodeType.SourceGroupNode || nodeContext.Type == HierarchicalLayoutNodeType.TargetGroupNode)
				{
					nodeContext.GroupNode = null;
					this.rootGroup.y7R9(node, this.rootGroup);
				}
			}
			this.UpdateGroupLayers(context);
			this.UpdateNesting(context);
		}

		/// <summary>
		/// A node is a group only if the tree holds a record for it; without groups, this is false
		/// for every node.
		/// </summary>
		public bool IsGroupNode(Node node)
		{
			return this.HasGroups && this.rootGroup.G7RC[node] != null;
		}

		/// <summary>
		/// Replaces each edge end at a group node with a connector proxy placed in one of the
		/// group's layers, so later phases route to an ordinary node. Edges with the same edge
		/// group or port group at the same group node share one proxy. The layer is chosen from the
		/// selected port side first, then from the recursive edge category, then from where the
		/// other end lies relative to the group's layer span, with special rules for edges between
		/// a group and its own content. Groups are unhidden while edges are reconnected and hidden
		/// again at the end.
		/// </summary>
		internal void CreateGroupProxies(HierarchicalLayoutContext context, IMapper<Edge, bool> sourceContentEdges, IMapper<Edge, bool> targetContentEdges)
		{
			if (!this.HasGroups)
			{
				return;
			}
			ItemFactory itemFactory = context.ItemFactory;
			this.UnhideGroups();
			IDictionary<object, Node> proxies = new Myk<object, Node>();
			YList<Node> createdProxies = new YList<Node>();
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			IMapper<Node, NodePortCandidates> nodePortCandidates = this.graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
			PortCandidateAssigner portCandidateHelper = new PortCandidateAssigner(context, nodePortCandidates);
			RecursiveEdgeSupport edgeCategories = RecursiveEdgeSupport.GetInstance(this.graph);
			foreach (Edge edge in this.graph.Edges)
			{
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
				Node source = edge.Source;
				Node target = edge.Target;
				// Only edges that RecursiveEdgeSupport recognizes carry a category that can decide
				// the proxy layer.
				bool isCategorized = edgeCategories != null && edgeCategories.E7Ht(edge);
				if (this.IsGroupNode(source))
				{
					Node proxy = null;
					object key = null;
					// The edge group is looked up first, then the port group. key keeps whichever
					// lookup was tried last, so a new proxy is registered under the port group key
					// when both exist.
					if (edgeContext.SourceGroup != null)
					{
						key = new GroupingSupport.GroupKey(source, edgeContext.SourceGroup);
						proxy = proxies[key];
					}
					if (proxy == null && edgeContext.SourcePortGroup != null)
					{
						key = new J7v6.Tyar(source, edgeContext.SourcePortGroup);
						proxy = proxies[key];
					}
					bool toContent = false;
					if (proxy == null)
					{
						GroupTreeNode sourceGroup = this.GetGroupData(source);
						HierarchicalLayoutLayer firstLayer = sourceGroup.fromLayer;
						HierarchicalLayoutLayer lastLayer = sourceGroup.toLayer;
						HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
						int side = -1;
						if (targetContext != null)
						{
							LayoutPortCandidate candidate = edgeContext.SelectedSourcePortCandidate;
							// A candidate for which IsOnAllSides is true is treated as no fixed side.
							if (candidate != null && candidate.IsOnAllSides)
							{
								candidate = null;
							}
							// A candidate is assigned here only when none is selected yet and the
							// helper reports modifiable candidates at the source.
							if (edgeContext.SelectedSourcePortCandidate == null && portCandidateHelper.HasModifiablePortCandidates(edge, true))
							{
								candidate = portCandidateHelper.AssignPortCandidateForEdge(edge, context, true);
							}
							// The chosen side is fixed as a free candidate on that side.
							if (candidate != null)
							{
								itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(candidate.Side, 0.0, 1, null));
							}
							HierarchicalLayoutLayer proxyLayer;
							// A top or bottom port decides directly: the first layer with side 0,
							// or the last layer with side 1.
							if (candidate != null && candidate.IsOnTopSide)
							{
								proxyLayer = firstLayer;
								side = 0;
							}
							else if (candidate != null && candidate.IsOnBottomSide)
							{
								proxyLayer = lastLayer;
								side = 1;
							}
							else if (isCategorized)
							{
								// For category Y7KG, a missing port is set to the bottom and the
								// proxy goes to the last layer, while a left or right port keeps
								// the first layer. J7Kx, s7KO and x7Kr use the last layer; every
								// other category uses the first. For an edge into the group's own
								// content, a bottom or top port is then fixed accordingly.
								EdgeCategory category = edgeCategories.S7Hq(edge);
								if (category == EdgeCategory.Y7KG)
								{
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
										proxyLayer = lastLayer;
										side = 1;
									}
									else
									{
										proxyLayer = firstLayer;
										side = 0;
									}
								}
								else if (category == EdgeCategory.J7Kx || category == EdgeCategory.s7KO || category == EdgeCategory.x7Kr)
								{
									proxyLayer = lastLayer;
									side = 1;
									if (candidate == null && this.IsDescendant(target, source))
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
									}
								}
								else
								{
									proxyLayer = firstLayer;
									side = 0;
									if (candidate == null && this.IsDescendant(target, source))
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
									}
								}
							}
							else if (!this.IsGroupNode(target))
							{
								// A leaf target outside the group's span picks the nearer end. For
								// example, a group on layers 3 to 6 with the target on layer 1
								// gets a proxy in layer 3 with side 0; a target on layer 8 gets
								// layer 6 with side 1.
								if (firstLayer.Index > targetContext.Layer)
								{
									proxyLayer = firstLayer;
									side = 0;
								}
								else if (lastLayer.Index < targetContext.Layer)
								{
									proxyLayer = lastLayer;
									side = 1;
								}
								else
								{
									// Target within the span. A descendant target that has no
									// fixed source port, or any content edge, gets a proxy in the
									// first layer (content edge, side 0, toContent) or in the last
									// layer (side 1). The source port is set to the bottom, and
									// the target port to the top unless the target already has a
									// fixed side. Any other target gets a proxy in its own layer
									// with side 2.
									bool isContentEdge = sourceContentEdges[edge];
									if (this.IsDescendant(target, source) && (candidate == null || isContentEdge))
									{
										proxyLayer = isContentEdge ? firstLayer : lastLayer;
										side = isContentEdge ? 0 : 1;
										toContent = isContentEdge;
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
										LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate;
										if (targetCandidate == null && portCandidateHelper.HasModifiablePortCandidates(edge, false))
										{
											targetCandidate = portCandidateHelper.AssignPortCandidateForEdge(edge, context, false);
										}
										if (targetCandidate == null)
										{
											itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
										}
										else if (targetCandidate.IsOnAllSides)
										{
											itemFactory.SetSelectedPortCandidate(edge, false, targetCandidate.WithSide(PortSides.Top));
										}
									}
									else
									{
										proxyLayer = layers[targetContext.Layer];
										side = 2;
									}
								}
							}
							else
							{
								GroupTreeNode targetGroup = this.GetGroupData(target);
								// The source group contains the target group: the last layer is
								// used, or the first layer for a content edge without a fixed
								// port, which then leads into the content.
								if (this.IsDescendant(target, source))
								{
									bool isContentEdge = sourceContentEdges[edge];
									proxyLayer = ((isContentEdge && candidate == null) ? firstLayer : lastLayer);
									side = ((isContentEdge && candidate == null) ? 0 : 1);
									toContent = (isContentEdge && candidate == null);
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
									}
								}
								else if (this.IsDescendant(source, targetGroup.graphNode))
								{
									proxyLayer = lastLayer;
									side = 1;
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
									}
								}
								else if (source == targetGroup.graphNode)
								{
									// An edge from a group to itself stays in the first layer,
									// unless the source port is on the left or right and the
									// target port at the bottom.
									LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate;
									if (targetCandidate != null && targetCandidate.IsOnAllSides)
									{
										targetCandidate = null;
									}
									if (candidate != null && targetCandidate != null && targetCandidate.IsOnBottomSide && (candidate.IsOnRightSide || candidate.IsOnLeftSide))
									{
										proxyLayer = lastLayer;
										side = 1;
									}
									else
									{
										proxyLayer = firstLayer;
										side = 0;
									}
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
									}
								}
								else if (firstLayer.Index > targetGroup.toLayer.Index)
								{
									proxyLayer = firstLayer;
									side = 0;
								}
								else if (lastLayer.Index < targetGroup.fromLayer.Index)
								{
									proxyLayer = lastLayer;
									side = 1;
								}
								else
								{
									// Overlapping spans put the proxy in the middle of the shared
									// layers; side stays -1. For example, spans 2..8 and 5..10
									// share layers 5..8, giving layer (5+8)/2 = 6.
									int from = System.Math.Max(firstLayer.Index, targetGroup.fromLayer.Index);
									int to = System.Math.Min(lastLayer.Index, targetGroup.toLayer.Index);
									if (to < from)
									{
										throw new InvalidOperationException("huh?");
									}
									int middle = (from + to) / 2;
									proxyLayer = layers[middle];
								}
							}
							// The proxy is created in the chosen layer, its side is recorded, and
							// it is passed to t7Rt together with the source's group.
							proxy = itemFactory.CreateConnectorProxyForGroup(source, proxyLayer, edge, toContent);
							this.proxySides[proxy] = side;
							this.hasContentEdgeProxies |= toContent;
							if (key != null)
							{
								proxies[key] = proxy;
							}
							createdProxies.Add(proxy);
							this.rootGroup.t7Rt(proxy, sourceGroup);
						}
						else
						{
							throw new InvalidOperationException("nodeData == null for node " + target?.ToString());
						}
					}
					// When an edge is marked as a source content edge but its proxy was not
					// created for content (shared, or placed by another rule), the proxy becomes a
					// content proxy and the source port faces into the group: bottom for a top
					// proxy, top otherwise.
					if (!toContent && sourceContentEdges[edge])
					{
						this.hasContentEdgeProxies = true;
						HierarchicalLayoutNodeContext proxyContext = context.GetNodeContext(proxy);
						if (proxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
						{
							proxyContext.Type = HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup;
						}
						if (this.proxySides[proxy] == 0)
						{
							itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
						}
						else
						{
							itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
						}
					}
					// Source port candidate lists are cleared, so only the selected candidate set
					// above applies to the proxy end.
					if (edgeContext.SourcePortCandidates != null)
					{
						edgeContext.SourcePortCandidates = null;
					}
					// The port location is read before ChangeEdge. The proxy is centered on it and
					// the offset is zeroed, so the edge starts at the proxy's center, where the
					// port was.
					PointD sourcePortLocation = edge.SourcePortLocation;
					this.graph.ChangeEdge(edge, proxy, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					proxy.Layout.SetCenter(sourcePortLocation.X, sourcePortLocation.Y);
					edge.SourcePortOffset = PointD.Origin;
				}
				// The target end is handled like the source end, with top and bottom swapped:
				// edges into a group arrive at the top unless ports or categories say otherwise.
				if (this.IsGroupNode(target))
				{
					Node proxy = null;
					object key = null;
					if (edgeContext.TargetGroup != null)
					{
						key = new GroupingSupport.GroupKey(target, edgeContext.TargetGroup);
						proxy = proxies[key];
					}
					if (proxy == null && edgeContext.TargetPortGroup != null)
					{
						key = new J7v6.Tyar(target, edgeContext.TargetPortGroup);
						proxy = proxies[key];
					}
					// A shared proxy that already serves as this edge's new source is not reused
					// for the target, so a group-to-itself edge doesn't become a loop on one
					// proxy.
					if (proxy == edge.Source)
					{
						proxy = null;
					}
					bool toContent = false;
					if (proxy == null)
					{
						GroupTreeNode targetGroup = this.GetGroupData(target);
						HierarchicalLayoutLayer firstLayer = targetGroup.fromLayer;
						HierarchicalLayoutLayer lastLayer = targetGroup.toLayer;
						HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
						int side = -1;
						if (sourceContext != null)
						{
							HierarchicalLayoutLayer proxyLayer = null;
							LayoutPortCandidate candidate = edgeContext.SelectedTargetPortCandidate;
							if (candidate != null && candidate.IsOnAllSides)
							{
								candidate = null;
							}
							if (edgeContext.SelectedTargetPortCandidate == null && portCandidateHelper.HasModifiablePortCandidates(edge, false))
							{
								candidate = portCandidateHelper.AssignPortCandidateForEdge(edge, context, false);
							}
							if (candidate != null)
							{
								itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(candidate.Side, 0.0, 1, null));
							}
							if (candidate != null && candidate.IsOnTopSide)
							{
								proxyLayer = firstLayer;
								side = 0;
							}
							else if (candidate != null && candidate.IsOnBottomSide)
							{
								proxyLayer = lastLayer;
								side = 1;
							}
							else if (isCategorized)
							{
								EdgeCategory category = edgeCategories.S7Hq(edge);
								if (category == EdgeCategory.Y7KG)
								{
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
										proxyLayer = firstLayer;
										side = 0;
									}
									else if (candidate.Side != PortSides.Top)
									{
										LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
										if (sourceCandidate != null && sourceCandidate.IsOnAllSides)
										{
											sourceCandidate = null;
										}
										if (sourceCandidate == null || sourceCandidate.Side == PortSides.Bottom)
										{
											proxyLayer = lastLayer;
											side = 1;
										}
										else
										{
											proxyLayer = firstLayer;
											side = 0;
										}
									}
									else
									{
										proxyLayer = firstLayer;
										side = 0;
									}
								}
								else if (category == EdgeCategory.J7Kx || category == EdgeCategory.C7KP || category == EdgeCategory.x7Kr)
								{
									proxyLayer = firstLayer;
									side = 0;
									if (candidate == null && this.IsDescendant(source, target))
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
									}
								}
								else
								{
									proxyLayer = lastLayer;
									side = 1;
									if (candidate == null && this.IsDescendant(source, target))
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
									}
								}
							}
							else if (!this.IsGroupNode(source))
							{
								// A leaf source outside the group's span picks the nearer end. A
								// source above the span gives the first layer; a source below it
								// gives the last layer.
								if (firstLayer.Index > sourceContext.Layer)
								{
									proxyLayer = firstLayer;
									side = 0;
								}
								else if (lastLayer.Index < sourceContext.Layer)
								{
									proxyLayer = lastLayer;
									side = 1;
								}
								else
								{
									bool isContentEdge = targetContentEdges[edge];
									// A descendant source without a fixed target port, or any
									// content edge, gets a proxy at the top, or at the bottom for
									// content edges (side 1, toContent). The target port is set to
									// the top, and the source port to the bottom unless it already
									// has a fixed side.
									if ((this.IsDescendant(source, target) && candidate == null) || isContentEdge)
									{
										proxyLayer = isContentEdge ? lastLayer : firstLayer;
										side = isContentEdge ? 1 : 0;
										toContent = isContentEdge;
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
										LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
										if (sourceCandidate == null && portCandidateHelper.HasModifiablePortCandidates(edge, true))
										{
											sourceCandidate = portCandidateHelper.AssignPortCandidateForEdge(edge, context, true);
										}
										if (sourceCandidate == null)
										{
											itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
										}
										else if (sourceCandidate.IsOnAllSides)
										{
											itemFactory.SetSelectedPortCandidate(edge, true, sourceCandidate.WithSide(PortSides.Bottom));
										}
									}
									else
									{
										proxyLayer = layers[sourceContext.Layer];
										side = 2;
									}
								}
							}
							else
							{
								GroupTreeNode sourceGroup = this.GetGroupData(source);
								if (this.IsDescendant(source, target))
								{
									bool isContentEdge = targetContentEdges[edge];
									proxyLayer = ((isContentEdge && candidate == null) ? lastLayer : firstLayer);
									toContent = (isContentEdge && candidate == null);
									side = toContent ? 1 : 0;
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
									}
								}
								else if (this.IsDescendant(target, sourceGroup.graphNode))
								{
									proxyLayer = firstLayer;
									side = 0;
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
									}
								}
								else if (target == sourceGroup.graphNode)
								{
									LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
									if (sourceCandidate != null && sourceCandidate.IsOnAllSides)
									{
										sourceCandidate = null;
									}
									if (sourceCandidate != null && candidate != null && sourceCandidate.IsOnBottomSide && (candidate.IsOnRightSide || candidate.IsOnLeftSide))
									{
										proxyLayer = lastLayer;
										side = 1;
									}
									else
									{
										proxyLayer = firstLayer;
										side = 0;
									}
									if (candidate == null)
									{
										itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
									}
								}
								else if (firstLayer.Index > sourceGroup.toLayer.Index)
								{
									proxyLayer = firstLayer;
									side = 0;
								}
								else if (lastLayer.Index < sourceGroup.fromLayer.Index)
								{
									proxyLayer = lastLayer;
									side = 1;
								}
								else
								{
									// Overlapping spans again use the middle shared layer. For
									// example, 4..9 and 6..12 share 6..9, giving layer 7.
									int from = System.Math.Max(firstLayer.Index, sourceGroup.fromLayer.Index);
									int to = System.Math.Min(lastLayer.Index, sourceGroup.toLayer.Index);
									if (to < from)
									{
										throw new InvalidOperationException("huh?");
									}
									int middle = (from + to) / 2;
									proxyLayer = layers[middle];
								}
							}
							proxy = itemFactory.CreateConnectorProxyForGroup(target, proxyLayer, edge, toContent);
							this.proxySides[proxy] = side;
							this.hasContentEdgeProxies |= toContent;
							if (key != null)
							{
								proxies[key] = proxy;
							}
							createdProxies.Add(proxy);
							this.rootGroup.t7Rt(proxy, targetGroup);
						}
						else
						{
							throw new InvalidOperationException("nodeData == null for node " + source?.ToString());
						}
					}
					// When an edge is marked as a target content edge but its proxy was not
					// created for content, the proxy is turned into a content proxy and the target
					// port faces into the group.
					if (!toContent && targetContentEdges[edge])
					{
						this.hasContentEdgeProxies = true;
						HierarchicalLayoutNodeContext proxyContext = context.GetNodeContext(proxy);
						if (proxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
						{
							proxyContext.Type = HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup;
						}
						if (this.proxySides[proxy] == 0)
						{
							itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
						}
						else
						{
							itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
						}
					}
					if (edgeContext.TargetPortCandidates != null)
					{
						edgeContext.TargetPortCandidates = null;
					}
					PointD targetPortLocation = edge.TargetPortLocation;
					this.graph.ChangeEdge(edge, edge.Source, proxy, null, RelativePosition.After, null, RelativePosition.After);
					proxy.Layout.SetCenter(targetPortLocation.X, targetPortLocation.Y);
					edge.TargetPortOffset = PointD.Origin;
				}
			}
			// Groups are hidden again only after every edge has been reconnected.
			this.HideGroups();
			SizeD? proxySize = this.GetProxySize();
			if (proxySize.HasValue)
			{
				// Each new proxy gets half the configured proxy width as its left and right
				// distance. For example, a width of 10 gives 5 on each side.
				double halfWidth = proxySize.Value.Width * 0.5;
				IMapper<Node, double> leftDistances = this.graph.Context.GetItemData<double>(bXdP.kXWv);
				IMapper<Node, double> rightDistances = this.graph.Context.GetItemData<double>(bXdP.CXWn);
				foreach (Node proxy in createdProxies)
				{
					leftDistances[proxy] = halfWidth;
					rightDistances[proxy] = halfWidth;
				}
			}
		}

		/// <summary>
		/// Optional proxy size from the graph context; null when it is not set.
		/// </summary>
		private SizeD? GetProxySize()
		{
			return this.graph.Context.GetNullableData<SizeD>(HierarchicalLayoutCore.GroupSizeDataKey);
		}

		private bool HasLeftPort(Node node, Edge edge, HierarchicalLayoutContext context)
		{
			return this.HasPortSide(node, edge, context, PortSides.Left);
		}

		private bool HasRightPort(Node node, Edge edge, HierarchicalLayoutContext context)
		{
			return this.HasPortSide(node, edge, context, PortSides.Right);
		}

		/// <summary>
		/// True when the selected candidate at the end of edge that node occupies has exactly this
		/// side. For a self-loop, the source end is checked.
		/// </summary>
		private bool HasPortSide(Node node, Edge edge, HierarchicalLayoutContext context, PortSides side)
		{
			bool atSource = node == edge.Source;
			HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
			LayoutPortCandidate candidate = atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
			return candidate != null && candidate.Side == side;
		}

		/// <summary>
		/// Fast path: the first item of the group's layer list is tried first, and the cast
		/// requires it to be a Node. Otherwise the list is searched.
		/// </summary>
		private Node FindGroupBegin(Node groupNode, YList<object> groupLayer, HierarchicalLayoutContext context)
		{
			Node node = (Node)groupLayer.First;
			if (context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.GroupBegin)
			{
				return node;
			}
			return this.FindBorderNode(groupNode, groupLayer, context, HierarchicalLayoutNodeType.GroupBegin);
		}

		private Node FindGroupEnd(Node groupNode, YList<object> groupLayer, HierarchicalLayoutContext context)
		{
			Node node = (Node)groupLayer.Last;
			if (context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.GroupEnd)
			{
				return node;
			}
			return this.FindBorderNode(groupNode, groupLayer, context, HierarchicalLayoutNodeType.GroupEnd);
		}

		/// <summary>
		/// Returns the first Node item whose context names this group and border type, skipping
		/// nested GroupTreeNode items; null if there is none.
		/// </summary>
		private Node FindBorderNode(Node groupNode, YList<object> groupLayer, HierarchicalLayoutContext context, HierarchicalLayoutNodeType type)
		{
			for (ListCell<object> cell = groupLayer.FirstCell; cell != null; cell = cell.Next)
			{
				if (cell.Info is Node)
				{
					Node node = (Node)cell.Info;
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext.GroupNode == groupNode && nodeContext.Type == type)
					{
						return node;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Replays the reconnections in the order they were recorded. For a side edge, the source
		/// record precedes the target record, which Restore depends on.
		/// </summary>
		internal void RestoreEdgeReconnections()
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (GroupingSupport.EdgeReconnection reconnection in this.edgeReconnections)
			{
				reconnection.Restore();
			}
		}

		/// <summary>
		/// Takes out edges between two ProxyForEdgeAtGroup nodes of the same group whose two ends
		/// share the very same selected candidate object on the left or right side. Such edges run
		/// along one side of the group. They are kept in hiddenSideEdges for
		/// RouteSideEdgesToBorders.
		/// </summary>
		internal void RemoveSideProxyEdges(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			this.hiddenSideEdges.Clear();
			foreach (Edge edge in graph.Edges)
			{
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
				HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(edge.Source);
				HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(edge.Target);
				LayoutPortCandidate candidate = edgeContext.SelectedSourcePortCandidate;
				if (sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && targetContext.Type == sourceContext.Type && sourceContext.GroupNode == targetContext.GroupNode && candidate != null && candidate == edgeContext.SelectedTargetPortCandidate && (candidate.IsOnRightSide || candidate.IsOnLeftSide))
				{
					this.hiddenSideEdges.Add(edge);
					graph.Remove(edge);
				}
			}
		}

		/// <summary>
		/// Horizontal room a border node needs for a side edge: half the proxy width, plus the
		/// edge's minimum distance, plus the larger of its widest label and its longer minimum end
		/// segment. Without a descriptor the defaults are segment 15 and distance 5. For example,
		/// with no labels and proxy width 10, the result is 5 + 5 + 15 = 25.
		/// </summary>
		private double GetSideEdgeDistance(Edge edge)
		{
			HierarchicalLayoutEdgeDescriptor descriptor = this.context.GetEdgeContext(edge).EdgeDescriptor;
			double segmentLength = (descriptor != null) ? System.Math.Max(descriptor.MinimumFirstSegmentLength, descriptor.MinimumLastSegmentLength) : 15.0;
			double labelWidth = 0.0;
			foreach (EdgeLabel edgeLabel in edge.Labels)
			{
				labelWidth = System.Math.Max(labelWidth, edgeLabel.Layout.GetBounds().Width);
			}
			double distance = (descriptor != null) ? descriptor.MinimumDistance : 5.0;
			SizeD? proxySize = this.GetProxySize();
			double halfWidth = (proxySize != null) ? (proxySize.Value.Width * 0.5) : 0.0;
			return halfWidth + distance + System.Math.Max(labelWidth, segmentLength);
		}

		/// <summary>
		/// Like GetSideEdgeDistance, but only the minimum segment at node's end counts, taking
		/// reversal into account, and labels are ignored. Without a descriptor the segment is 0, so
		/// proxy width 10 gives 5 + 5 + 0 = 10.
		/// </summary>
		private double GetSegmentDistance(Edge edge, Node node)
		{
			double segmentLength = 0.0;
			HierarchicalLayoutEdgeDescriptor descriptor = this.context.GetEdgeContext(edge).EdgeDescriptor;
			if (descriptor != null)
			{
				bool reversed = this.context.GetEdgeContext(edge).Reversed;
				if ((edge.Source == node && !reversed) || (edge.Target == node && reversed))
				{
					segmentLength = descriptor.MinimumFirstSegmentLength;
				}
				else
				{
					segmentLength = descriptor.MinimumLastSegmentLength;
				}
			}
			double distance = (descriptor != null) ? descriptor.MinimumDistance : 5.0;
			SizeD? proxySize = this.GetProxySize();
			double halfWidth = (proxySize != null) ? (proxySize.Value.Width * 0.5) : 0.0;
			return halfWidth + distance + segmentLength;
		}

		/// <summary>
		/// Moves edge ends that leave a group proxy to the left or right onto the group's
		/// GroupBegin (left) or GroupEnd (right) node in that layer. Each move is recorded for
		/// RestoreEdgeReconnections, and the border node's left or right distance is widened so the
		/// edge has room. Hidden side edges come first, as self-loops; then every
		/// ProxyForEdgeAtGroup is scanned for ordinary and same-layer edges with side ports.
		/// </summary>
		internal void RouteSideEdgesToBorders(HierarchicalLayoutContext context, HierarchicalSelfLoopRouter router)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			this.edgeReconnections.Clear();
			IMapper<Node, double> leftDistances = this.graph.Context.GetItemData<double>(bXdP.kXWv);
			IMapper<Node, double> rightDistances = this.graph.Context.GetItemData<double>(bXdP.CXWn);
			YList<Edge> reinsertedEdges = new YList<Edge>();
			foreach (Edge edge in this.hiddenSideEdges)
			{
				this.graph.Reinsert(edge);
				Node source = edge.Source;
				HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
				Node target = edge.Target;
				HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
				// The side is read at the source; RemoveSideProxyEdges accepted only edges whose
				// two ends share one side candidate.
				bool left = this.HasLeftPort(source, edge, context);
				Node groupNode = sourceContext.AssociatedNode;
				YList<object> groupLayer = this.GetGroupData(groupNode).i71j(sourceContext.Layer);
				Node borderNode = left ? this.FindGroupBegin(groupNode, groupLayer, context) : this.FindGroupEnd(groupNode, groupLayer, context);
				this.edgeReconnections.Add(new GroupingSupport.EdgeReconnection(this, edge, source, borderNode));
				this.edgeReconnections.Add(new GroupingSupport.EdgeReconnection(this, edge, target, borderNode));
				// Both ends move onto the same border node, which turns the edge into a self-loop
				// there.
				this.graph.ChangeEdge(edge, borderNode, borderNode, null, RelativePosition.After, null, RelativePosition.After);
				HierarchicalLayoutLayer sourceLayer = layers[sourceContext.Layer];
				// A proxy with no edges left is removed from the graph, its layer list and its
				// group layer list. Restore reinserts it later.
				if (source.Degree == 0 && sourceContext.SameLayerEdgeCount == 0)
				{
					this.graph.Remove(source);
					sourceLayer.Nodes.Remove(source);
					this.GetGroupData(sourceContext.GroupNode).i71j(sourceContext.Layer).Remove(source);
				}
				// SetNodeOrder is called even when nothing was removed, so the layer's stored
				// order matches its list.
				sourceLayer.SetNodeOrder(sourceLayer.Nodes);
				HierarchicalLayoutLayer targetLayer = layers[targetContext.Layer];
				if (target.Degree == 0 && targetContext.SameLayerEdgeCount == 0)
				{
					this.graph.Remove(target);
					targetLayer.Nodes.Remove(target);
					this.GetGroupData(targetContext.GroupNode).i71j(targetContext.Layer).Remove(target);
				}
				targetLayer.SetNodeOrder(targetLayer.Nodes);
				if (left)
				{
					// Distances only grow: a border node keeps the largest requirement among all
					// edges moved onto it.
					double current = leftDistances[borderNode];
					leftDistances[borderNode] = System.Math.Max(current, this.GetSideEdgeDistance(edge));
				}
				else
				{
					double current = rightDistances[borderNode];
					rightDistances[borderNode] = System.Math.Max(current, this.GetSideEdgeDistance(edge));
				}
				router.H7aD(this.graph, edge);
				reinsertedEdges.Add(edge);
			}
			// The new self-loops are hidden and registered with the router together, after all
			// side edges are moved.
			router.HideSelfLoops(this.graph, reinsertedEdges, context, false);
			router.RegisterSelfLoops(this.graph, reinsertedEdges, context, false);
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				bool removed = false;
				for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
				{
					Node node = cell.Info;
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
					{
						// The edges are copied first, because ChangeEdge detaches them from node
						// during the loop.
						foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(node.Edges))
						{
							bool left = this.HasLeftPort(node, edge, context);
							bool right = this.HasRightPort(node, edge, context);
							if (left || right)
							{
								Node groupNode = nodeContext.AssociatedNode;
								YList<object> groupLayer = this.GetGroupData(groupNode).i71j(nodeContext.Layer);
								Node borderNode = left ? this.FindGroupBegin(groupNode, groupLayer, context) : this.FindGroupEnd(groupNode, groupLayer, context);
								this.edgeReconnections.Add(new GroupingSupport.EdgeReconnection(this, edge, node, borderNode));
								if (edge.Source == node)
								{
									this.graph.ChangeEdge(edge, borderNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
								}
								else
								{
									this.graph.ChangeEdge(edge, edge.Source, borderNode, null, RelativePosition.After, null, RelativePosition.After);
								}
								if (left)
								{
									double current = leftDistances[borderNode];
									leftDistances[borderNode] = System.Math.Max(current, this.GetSegmentDistance(edge, node));
								}
								else
								{
									double current = rightDistances[borderNode];
									rightDistances[borderNode] = System.Math.Max(current, this.GetSegmentDistance(edge, node));
								}
								if (node.Degree == 0 && nodeContext.SameLayerEdgeCount == 0)
								{
									this.graph.Remove(node);
									layer.Nodes.RemoveCell(cell);
									removed = true;
									this.GetGroupData(nodeContext.GroupNode).i71j(nodeContext.Layer).Remove(node);
								}
							}
						}
						// Same-layer edges live in the proxy context's own list, not among
						// node.Edges. Each one with a side port is registered on the border node's
						// context and removed from the proxy's list through R7ZZ before its end is
						// moved.
						for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next)
						{
							Edge sameLayerEdge = edgeCell.Info;
							bool left = this.HasLeftPort(node, sameLayerEdge, context);
							bool right = this.HasRightPort(node, sameLayerEdge, context);
							if (left || right)
							{
								Node groupNode = nodeContext.AssociatedNode;
								YList<object> groupLayer = this.GetGroupData(groupNode).i71j(nodeContext.Layer);
								Node borderNode = left ? this.FindGroupBegin(groupNode, groupLayer, context) : this.FindGroupEnd(groupNode, groupLayer, context);
								HierarchicalLayoutNodeContext borderContext = context.GetNodeContext(borderNode);
								ItemFactory.RegisterSameLayerEdge(sameLayerEdge, borderContext);
								((EdgeListNodeContext)nodeContext).R7ZZ(edgeCell);
								this.edgeReconnections.Add(new GroupingSupport.EdgeReconnection(this, sameLayerEdge, node, borderNode));
								if (sameLayerEdge.Source == node)
								{
									this.graph.ChangeEdge(sameLayerEdge, borderNode, sameLayerEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
								}
								else
								{
									this.graph.ChangeEdge(sameLayerEdge, sameLayerEdge.Source, borderNode, null, RelativePosition.After, null, RelativePosition.After);
								}
								if (left)
								{
									double current = leftDistances[borderNode];
									leftDistances[borderNode] = System.Math.Max(current, this.GetSegmentDistance(sameLayerEdge, node));
								}
								else
								{
									double current = rightDistances[borderNode];
									rightDistances[borderNode] = System.Math.Max(current, this.GetSegmentDistance(sameLayerEdge, node));
								}
								if (node.Degree == 0 && nodeContext.SameLayerEdgeCount == 0)
								{
									this.graph.Remove(node);
									layer.Nodes.RemoveCell(cell);
									removed = true;
									this.GetGroupData(nodeContext.GroupNode).i71j(nodeContext.Layer).Remove(node);
								}
							}
						}
					}
				}
				// The layer order is refreshed only when a proxy was removed from this layer.
				if (removed)
				{
					layer.SetNodeOrder(layer.Nodes);
				}
			}
		}

		/// <summary>
		/// Undoes ConnectSameLayerEdgesToBorders. For each edge with a recorded proxy, the proxy is
		/// reinserted if it was removed and centered on the node now holding the end, and the end
		/// is moved back. The port location from before the move is then set again.
		/// </summary>
		internal void RestoreSameLayerProxies(LayoutGraph graph)
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (Edge edge in graph.Edges)
			{
				Node sourceProxy = this.originalSourceProxies[edge];
				if (sourceProxy != null)
				{
					if (!graph.Contains(sourceProxy))
					{
						graph.Reinsert(sourceProxy);
					}
					PointD sourcePortLocation = edge.SourcePortLocation;
					sourceProxy.Layout.SetCenter(edge.Source.Layout.Center.X, edge.Source.Layout.Center.Y);
					graph.ChangeEdge(edge, sourceProxy, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					edge.SourcePortLocation = sourcePortLocation;
				}
				Node targetProxy = this.originalTargetProxies[edge];
				if (targetProxy != null)
				{
					if (!graph.Contains(targetProxy))
					{
						graph.Reinsert(targetProxy);
					}
					PointD targetPortLocation = edge.TargetPortLocation;
					targetProxy.Layout.SetCenter(edge.Target.Layout.Center.X, edge.Target.Layout.Center.Y);
					graph.ChangeEdge(edge, edge.Source, targetProxy, null, RelativePosition.After, null, RelativePosition.After);
					edge.TargetPortLocation = targetPortLocation;
				}
			}
		}

		/// <summary>
		/// Moves same-layer edges of group proxies onto the group's left or right border node in
		/// that layer, choosing the side by where the opposite node lies. A proxy is handled only
		/// if its first same-layer edge leads out of the group to a node that is not a back-loop
		/// proxy and has no top or bottom port. Upper same-layer edges in the group's first layer
		/// and lower ones in its last layer are skipped, unless the edge is direct or the proxy is
		/// a uniform-group middle proxy. The layers are reordered at the end.
		/// </summary>
		internal void ConnectSameLayerEdgesToBorders(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IMapper<Node, bool> uniformGroups = this.graph.Context.GetItemData<bool>(HierarchicalLayout.UniformPortAssignmentGroupsDataKey);
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			ItemFactory itemFactory = context.ItemFactory;
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				YList<object> groupLayer = null;
				bool removed = false;
				for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
				{
					Node node = cell.Info;
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
					{
						continue;
					}
					ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
					if (edgeCell == null)
					{
						continue;
					}
					EdgeListNodeContext proxyContext = (EdgeListNodeContext)nodeContext;
					GroupTreeNode group = this.GetGroupData(proxyContext.GroupNode);
					Edge edge = edgeCell.Info;
					HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
					LayoutPortCandidate candidate = (edge.Source == node) ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
					HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(edge.Opposite(node));
					if (oppositeContext.GroupNode == group.graphNode || oppositeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy || oppositeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy)
					{
						continue;
					}
					if (candidate != null && (candidate.IsOnTopSide || candidate.IsOnBottomSide))
					{
						continue;
					}
					if (!(edgeContext.Type == HierarchicalLayoutEdgeType.DirectSameLayerEdge || this.IsUniformMiddleProxy(group.graphNode, node, uniformGroups) || ((group.fromLayer.Index != proxyContext.Layer || !edgeContext.UpperSameLayerEdge) && (group.toLayer.Index != proxyContext.Layer || edgeContext.UpperSameLayerEdge))))
					{
						continue;
					}
					groupLayer = group.i71j(proxyContext.Layer);
					Node beginNode = (Node)groupLayer.First;
					Node endNode = (Node)groupLayer.Last;
					HierarchicalLayoutNodeContext beginContext = context.GetNodeContext(beginNode);
					HierarchicalLayoutNodeContext endContext = context.GetNodeContext(endNode);
					for (; edgeCell != null; edgeCell = edgeCell.Next)
					{
						edge = edgeCell.Info;
						Node opposite = edge.Opposite(node);
						HierarchicalLayoutNodeContext otherContext = context.GetNodeContext(opposite);
						Node borderNode;
						HierarchicalLayoutNodeContext borderContext;
						// The opposite node left of the begin node goes to the left border, and
						// right of the end node to the right border. Between them, the border on
						// the opposite node's far side is used: a proxy at position 7 with the
						// opposite node at 5 takes the right border.
						if (otherContext.Position < beginContext.Position)
						{
							borderNode = beginNode;
							borderContext = beginContext;
							itemFactory.SetSelectedPortCandidate(edge, node == edge.Source, LayoutPortCandidate.CreateFree(PortSides.Left, 0.0, 1, null));
						}
						else if (otherContext.Position > endContext.Position)
						{
							borderNode = endNode;
							borderContext = endContext;
							itemFactory.SetSelectedPortCandidate(edge, node == edge.Source, LayoutPortCandidate.CreateFree(PortSides.Right, 0.0, 1, null));
						}
						else if (proxyContext.Position > otherContext.Position)
						{
							borderNode = endNode;
							borderContext = endContext;
							itemFactory.SetSelectedPortCandidate(edge, node == edge.Source, LayoutPortCandidate.CreateFree(PortSides.Right, 0.0, 1, null));
						}
						else
						{
							borderNode = beginNode;
							borderContext = beginContext;
							itemFactory.SetSelectedPortCandidate(edge, node == edge.Source, LayoutPortCandidate.CreateFree(PortSides.Left, 0.0, 1, null));
						}
						ItemFactory.RegisterSameLayerEdge(edge, borderContext);
						// The edge is taken out of the proxy's same-layer list, and its original
						// proxy is recorded for RestoreSameLayerProxies.
						proxyContext.R7ZZ(edgeCell);
						if (edge.Source == node)
						{
							this.graph.ChangeEdge(edge, borderNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
							this.originalSourceProxies[edge] = node;
						}
						else
						{
							this.graph.ChangeEdge(edge, edge.Source, borderNode, null, RelativePosition.After, null, RelativePosition.After);
							this.originalTargetProxies[edge] = node;
						}
					}
					// A proxy left with no edges is deleted from the graph, its layer and its
					// group layer list.
					if (node.Degree == 0 && proxyContext.SameLayerEdgeCount == 0)
					{
						this.graph.Remove(node);
						layer.Nodes.RemoveCell(cell);
						groupLayer.Remove(node);
						removed = true;
					}
				}
				if (removed)
				{
					layer.SetNodeOrder(layer.Nodes);
					// Entries whose node has left the graph are also dropped from groupLayer.
					for (ListCell<object> cell = groupLayer.FirstCell; cell != null; cell = cell.Next)
					{
						if (cell.Info is Node && ((Node)cell.Info).Graph == null)
						{
							groupLayer.RemoveCell(cell);
						}
					}
				}
			}
			this.ReorderLayers(context);
		}

		/// <summary>
		/// True only for a proxy in the opposite node's layer (side 2) of a group marked for
		/// uniform port assignment.
		/// </summary>
		private bool IsUniformMiddleProxy(Node groupNode, Node proxy, IMapper<Node, bool> uniformGroups)
		{
			if (uniformGroups == null || !uniformGroups[groupNode])
			{
				return false;
			}
			return this.proxySides[proxy] == 2;
		}

		/// <summary>
		/// After P7Rp updates the tree order, each layer's list is passed to L713 and the result is
		/// stored with SetNodeOrder.
		/// </summary>
		internal void ReorderLayers(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			this.rootGroup.P7Rp(context);
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				YList<Node> nodes = layers[i].Nodes;
				this.rootGroup.L713<Node>(i, nodes.FirstCell);
				layers[i].SetNodeOrder(nodes);
			}
		}

		/// <summary>
		/// Final step: reattaches each edge end held by a group proxy or border node to the group
		/// node itself, and clips the path at the group rectangle (n7ly) so it ends on the border.
		/// Proxies are deleted afterwards; border nodes stay, and only their non-border edges move.
		/// For content proxies, an edge that should continue into the group is not clipped; its
		/// port is instead placed on the top or bottom border.
		/// </summary>
		internal void ConnectEdgesToGroups()
		{
			if (!this.HasGroups)
			{
				return;
			}
			// Edge directions are recorded first, while both ends are still the layered nodes.
			IMapper<Edge, bool> isUpward = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
			foreach (Edge edge in this.graph.Edges)
			{
				bool upward = this.context.GetNodeContext(edge.Target).Layer < this.context.GetNodeContext(edge.Source).Layer;
				isUpward[edge] = upward;
			}
			foreach (Node node in this.graph.Nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = this.context.GetNodeContext(node);
				bool isContentProxy = nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup;
				bool atTop = this.proxySides[node] == 0;
				if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || isContentProxy)
				{
					foreach (Edge edge in new List<Edge>(node.InEdges))
					{
						GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
						Node groupNode = group.graphNode;
						MutableRectangle bounds = group.n7ly;
						YList<PointD> path = GraphPathHelpers.GetPathList(edge);
						// An incoming edge stays inside when the proxy's side agrees with the edge
						// direction: a top proxy with an upward edge, or a bottom proxy with a
						// downward one. Its end is then set on the top border (upward) or the
						// bottom border.
						bool upward = isContentProxy && isUpward[edge];
						bool keepInside = isContentProxy && atTop == upward;
						if (!keepInside)
						{
							this.ClipPathAtRectangle(path, false, true, new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height));
						}
						// The path is read before ChangeEdge and set again afterwards, so the
						// computed bends survive the endpoint change.
						this.graph.ChangeEdge(edge, edge.Source, groupNode, null, RelativePosition.After, null, RelativePosition.After);
						GraphPathHelpers.SetPath(edge, path);
						if (keepInside)
						{
							PointD last = path.Last;
							edge.TargetPortLocation = new PointD(last.X, upward ? bounds.Y : RectangleOps.MaxY(bounds));
						}
					}
					foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(node.OutEdges))
					{
						GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
						Node groupNode = group.graphNode;
						YList<PointD> path = GraphPathHelpers.GetPathList(edge);
						MutableRectangle bounds = group.n7ly;
						this.graph.ChangeEdge(edge, groupNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
						bool upward = isContentProxy && isUpward[edge];
						// For outgoing edges the rule is reversed: the edge stays inside when the
						// side and the direction disagree, and it starts at the bottom border
						// (upward) or the top border.
						bool keepInside = isContentProxy && atTop != upward;
						if (!keepInside)
						{
							this.ClipPathAtRectangle(path, true, false, new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height));
						}
						GraphPathHelpers.SetPath(edge, path);
						if (keepInside)
						{
							PointD first = path.First;
							edge.SourcePortLocation = new PointD(first.X, upward ? RectangleOps.MaxY(bounds) : bounds.Y);
						}
					}
					this.graph.Remove(node);
				}
				else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
				{
					foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(node.Edges))
					{
						// Border edges between border nodes are not moved; RemoveGroupBorderEdges
						// handles them.
						if (this.context.GetEdgeContext(edge).Type != HierarchicalLayoutEdgeType.BorderEdge)
						{
							GroupTreeNode group = this.GetGroupData(nodeContext.GroupNode);
							Node groupNode = group.graphNode;
							if (edge.Target == node)
							{
								YList<PointD> path = GraphPathHelpers.GetPathList(edge);
								MutableRectangle bounds = group.n7ly;
								this.ClipPathAtRectangle(path, false, true, new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height));
								this.graph.ChangeEdge(edge, edge.Source, groupNode, null, RelativePosition.After, null, RelativePosition.After);
								GraphPathHelpers.SetPath(edge, path);
							}
							else if (edge.Source == node)
							{
								YList<PointD> path = GraphPathHelpers.GetPathList(edge);
								MutableRectangle bounds = group.n7ly;
								this.graph.ChangeEdge(edge, groupNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
								this.ClipPathAtRectangle(path, true, false, new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height));
								GraphPathHelpers.SetPath(edge, path);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Lets the tree size border nodes per layer through x71m. When a proxy size is set, each
		/// border node is then made tall enough for its non-border edges: for example, 3 such edges
		/// with proxy height 8 give at least 24, and a taller node keeps its height.
		/// </summary>
		internal void ResizeBorderNodes(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				this.rootGroup.x71m(layers[i], this.graph);
			}
			SizeD? proxySize = this.GetProxySize();
			if (proxySize.HasValue)
			{
				foreach (Node node in this.graph.Nodes)
				{
					HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
					if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
					{
						int edgeCount = 0;
						foreach (Edge edge in node.Edges)
						{
							if (context.GetEdgeContext(edge).Type != HierarchicalLayoutEdgeType.BorderEdge)
							{
								edgeCount++;
							}
						}
						double height = System.Math.Max((double)edgeCount * proxySize.Value.Height, node.Layout.Height);
						SizeD size = new SizeD(node.Layout.Width, height);
						node.Layout.SetSize(size.Width, size.Height);
					}
				}
			}
		}

		/// <summary>
		/// Renumbers each node's context Position from 0 by its place in the layer list. A node
		/// without a context is skipped but still uses up a number.
		/// </summary>
		internal void UpdatePositions(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				int position = 0;
				ListCell<Node> cell = layer.Nodes.FirstCell;
				while (cell != null)
				{
					Node node = cell.Info;
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext != null)
					{
						nodeContext.Position = position;
					}
					cell = cell.Next;
					position++;
				}
			}
		}

		/// <summary>
		/// Removes leading and/or trailing points that lie inside the rectangle and replaces each
		/// removed run with one point on the border. For example, with rectangle 0..10 by 0..10,
		/// the path (2,3),(5,3),(20,3) clipped at the start becomes (10,3),(20,3). If fewer than
		/// two points would remain, the original path is restored, so a path lying wholly inside is
		/// kept unchanged.
		/// </summary>
		internal void ClipPathAtRectangle(YList<PointD> path, bool clipStart, bool clipEnd, RectD rectangle)
		{
			if (path.Count < 2)
			{
				return;
			}
			// Copy kept to restore the path if clipping leaves fewer than two points.
			YList<PointD> copy = new YList<PointD>(path.GetCursor());
			if (clipStart)
			{
				PointD? inside = null;
				PointD? outside = null;
				while (path.Count != 0)
				{
					PointD first = path.First;
					if (rectangle.Contains(first, 0.0))
					{
						inside = new PointD?(path.Pop());
					}
					else
					{
						outside = new PointD?(first);
						break;
					}
				}
				// No border point is added when the path already starts outside, because nothing
				// was removed.
				if (inside != null)
				{
					PointD? clipPoint = this.GetClipPoint(inside, outside, rectangle);
					if (clipPoint != null)
					{
						path.AddFirst(clipPoint.Value);
					}
				}
			}
			if (clipEnd)
			{
				PointD? inside = null;
				PointD? outside = null;
				while (path.Count != 0)
				{
					PointD last = path.Last;
					if (rectangle.Contains(last, 0.0))
					{
						inside = new PointD?(path.PopLast());
					}
					else
					{
						outside = new PointD?(last);
						break;
					}
				}
				if (inside != null)
				{
					PointD? clipPoint = this.GetClipPoint(inside, outside, rectangle);
					if (clipPoint != null)
					{
						path.AddLast(clipPoint.Value);
					}
				}
			}
			if (path.Count < 2)
			{
				path.Clear();
				path.Splice(copy);
			}
		}

		/// <summary>
		/// A segment at 45 degrees has equal x and y extent within 0.001. Two equal points also
		/// give true.
		/// </summary>
		private static bool IsDiagonal(PointD first, PointD second)
		{
			double dx = Math.Abs(first.X - second.X);
			double dy = Math.Abs(first.Y - second.Y);
			return Math.Abs(dx - dy) < 0.001;
		}

		/// <summary>
		/// Diagonal segments use an exact rectangle intersection. Otherwise, the inside point is
		/// pushed onto the border along each axis where the outside point lies beyond the
		/// rectangle, which is exact for horizontal and vertical segments. For example, inside
		/// (5,3), outside (20,3) and rectangle 0..10 give (10,3). The result is null when either
		/// point is missing.
		/// </summary>
		private PointD? GetClipPoint(PointD? inside, PointD? outside, RectD rectangle)
		{
			if (inside != null && outside != null)
			{
				if (GroupingSupport.IsDiagonal(inside.Value, outside.Value))
				{
					return new OrientedRectangle((IRectangle)rectangle).IntersectionPoint(inside.Value, outside.Value, 0.001);
				}
				double x = inside.Value.X;
				double y = inside.Value.Y;
				if (outside.Value.X < rectangle.X)
				{
					x = rectangle.X;
				}
				else if (outside.Value.X > rectangle.X + rectangle.Width)
				{
					x = rectangle.X + rectangle.Width;
				}
				if (outside.Value.Y < rectangle.Y)
				{
					y = rectangle.Y;
				}
				else if (outside.Value.Y > rectangle.Y + rectangle.Height)
				{
					y = rectangle.Y + rectangle.Height;
				}
				return new PointD?(new PointD(x, y));
			}
			return null;
		}

		/// <summary>
		/// In label layers, assigns each Bend node to the innermost group whose GroupBegin precedes
		/// it in the layer. A stack tracks the groups: it is pushed at each GroupBegin and popped
		/// at each GroupEnd. If any label layer exists, the tree structure and the node positions
		/// are rebuilt afterwards.
		/// </summary>
		public void AssignLabelLayerBends(HierarchicalLayoutContext context)
		{
			if (!this.HasGroups)
			{
				return;
			}
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			bool hasLabelLayers = false;
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				if (layer.Type == HierarchicalLayoutLayerType.Label)
				{
					hasLabelLayers = true;
					GroupTreeNode currentGroup = this.rootGroup;
					YList<GroupTreeNode> groupStack = new YList<GroupTreeNode>();
					groupStack.Add(currentGroup);
					for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
					{
						Node node = cell.Info;
						HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
						if (nodeContext.Type == HierarchicalLayoutNodeType.Bend)
						{
							// The tree and the node context both get the new group before the node
							// is added as a member.
							this.rootGroup.J7RH(currentGroup.graphNode, nodeContext);
							nodeContext.GroupNode = currentGroup.graphNode;
							currentGroup.AddMember(node);
						}
						else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
						{
							currentGroup = this.GetGroupData(nodeContext.GroupNode);
							groupStack.Push(currentGroup);
						}
						else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
						{
							groupStack.Pop();
							currentGroup = groupStack.First;
						}
					}
				}
			}
			if (hasLabelLayers)
			{
				this.RebuildStructure(context);
				this.UpdatePositions(context);
			}
		}

		internal bool IsBorderNode(Node node)
		{
			HierarchicalLayoutNodeType type = this.context.GetNodeContext(node).Type;
			return type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd;
		}

		/// <summary>
		/// Measures the gap between copies of the upper (m7iF) and lower (k7ik) border lines. If
		/// the gap is below minDistance, O7il is called with the shortfall and offset grows by the
		/// same amount. For example, gap 12 and minimum 20 give delta 8, so offset 5 becomes 13.
		/// Without groups, offset is returned unchanged.
		/// </summary>
		internal double EnsureDistance(SelfLoopSegmentPlacer borders, double minDistance, double offset)
		{
			if (this.HasGroups)
			{
				BorderLine upper = borders.m7iF().CreateCopy(false, false);
				BorderLine lower = borders.k7ik().CreateCopy(false, false);
				double distance = upper.GetDistanceTo(lower);
				if (distance < minDistance)
				{
					double delta = minDistance - distance;
					borders.O7il(delta);
					offset += delta;
				}
			}
			return offset;
		}

		/// <summary>
		/// Spreads node positions in each layer so that group ranges don't share a slot with
		/// neighbouring items. Each tree node is first given a slot o7lX in the min and max arrays.
		/// Then, for each layer, the ranges are computed and ShiftPositions walks the tree
		/// inserting gaps. The number of gaps inserted is added to that layer's width in
		/// layerWidths.
		/// </summary>
		internal void AdjustPositionsForGroups(YList<Node>[] layers, int[] positions, int[] layerWidths)
		{
			int[] minPositions = new int[this.rootGroup.W7R4.Count];
			int[] maxPositions = new int[this.rootGroup.W7R4.Count];
			GroupingSupport.PositionRangeComparer comparer = new GroupingSupport.PositionRangeComparer(positions, minPositions, maxPositions);
			for (int i = 0; i < this.rootGroup.W7R4.Count; i++)
			{
				this.rootGroup.W7R4[i].o7lX = i;
			}
			for (int j = 0; j < layers.Length; j++)
			{
				GroupTreeNode root = this.rootGroup;
				this.ComputePositionRanges(root, positions, j, minPositions, maxPositions);
				layerWidths[j] = layerWidths[j] + this.ShiftPositions(root, j, positions, minPositions, maxPositions, comparer, 0);
			}
		}

		/// <summary>
		/// Stable-sorts a group's items in the layer with the comparer, so ties keep their list
		/// order, then walks them and adds the running shift to every node position. A gap is added
		/// before a multi-position child group when the previous item touches its start, and after
		/// it when the next item reaches back into its end. The final shift is returned so later
		/// siblings and ancestors continue from it.
		/// </summary>
		private int ShiftPositions(GroupTreeNode group, int layer, int[] positions, int[] minPositions, int[] maxPositions, IComparer<object> comparer, int shift)
		{
			List<object> items = new List<object>(group.i71j(layer));
			ListHelpers.StableSort<object>(items, comparer);
			for (int i = 0; i < items.Count; i++)
			{
				object item = items[i];
				if (item is GroupTreeNode)
				{
					GroupTreeNode child = (GroupTreeNode)item;
					bool isRange = minPositions[child.o7lX] != maxPositions[child.o7lX];
					if (isRange && i > 0)
					{
						object previous = items[i - 1];
						if (previous is Node)
						{
							Node node = (Node)previous;
							int position = positions[node.Index] - shift;
							// The previous node has already been shifted in this loop, so
							// subtracting shift recovers its original slot. For example, with
							// shift 0, a preceding node at 2 and a child range starting at 2 raise
							// shift to 1 before the child's members are shifted.
							if (position == -1 || position == minPositions[child.o7lX])
							{
								shift++;
							}
						}
						else if (minPositions[((GroupTreeNode)previous).o7lX] == maxPositions[child.o7lX])
						{
							shift++;
						}
					}
					shift = this.ShiftPositions(child, layer, positions, minPositions, maxPositions, comparer, shift);
					if (isRange && i < items.Count - 1)
					{
						object next = items[i + 1];
						if (next is Node)
						{
							Node node = (Node)next;
							// The next item is not shifted yet, so its original position is
							// compared with the child's end.
							if (positions[node.Index] <= maxPositions[child.o7lX])
							{
								shift++;
							}
						}
						else if (minPositions[((GroupTreeNode)next).o7lX] <= maxPositions[child.o7lX])
						{
							shift++;
						}
					}
				}
				else
				{
					Node node = (Node)item;
					int position = positions[node.Index];
					// Nodes with a negative position are left unchanged; ComputePositionRanges
					// ignores them too.
					if (position >= 0)
					{
						position += shift;
						positions[node.Index] = position;
					}
				}
			}
			return shift;
		}

		/// <summary>
		/// Computes each tree node's range bottom-up: the min and max over its direct nodes and
		/// over the ranges of its child groups, skipping negative positions. For example, nodes at
		/// 4 and 7 plus a child range [5,9] give [4,9]. A group with nothing placed keeps min
		/// int.MaxValue and max -1, and such a child changes neither bound of its parent.
		/// </summary>
		private void ComputePositionRanges(GroupTreeNode group, int[] positions, int layer, int[] minPositions, int[] maxPositions)
		{
			minPositions[group.o7lX] = int.MaxValue;
			maxPositions[group.o7lX] = -1;
			for (ListCell<object> cell = group.i71j(layer).FirstCell; cell != null; cell = cell.Next)
			{
				if (cell.Info is GroupTreeNode)
				{
					GroupTreeNode child = (GroupTreeNode)cell.Info;
					this.ComputePositionRanges(child, positions, layer, minPositions, maxPositions);
					int childMin = minPositions[child.o7lX];
					if (childMin >= 0)
					{
						minPositions[group.o7lX] = System.Math.Min(minPositions[group.o7lX], childMin);
					}
					int childMax = maxPositions[child.o7lX];
					if (childMax >= 0)
					{
						maxPositions[group.o7lX] = System.Math.Max(maxPositions[group.o7lX], childMax);
					}
				}
				else
				{
					Node node = (Node)cell.Info;
					int position = positions[node.Index];
					if (position >= 0)
					{
						minPositions[group.o7lX] = System.Math.Min(minPositions[group.o7lX], position);
						maxPositions[group.o7lX] = System.Math.Max(maxPositions[group.o7lX], position);
					}
				}
			}
		}

		/// <summary>
		/// True when the edge's descriptor asks for direct group content routing and the edge links
		/// a group with one of its own descendants, in either direction.
		/// </summary>
		internal static bool IsDirectContentEdge(Edge edge, GroupingSupport support, HierarchicalLayoutContext context)
		{
			if (context.GetEdgeContext(edge).EdgeDescriptor.DirectGroupContentEdgeRouting)
			{
				Node source = edge.Source;
				Node target = edge.Target;
				return (support.IsGroupNode(source) && support.IsDescendant(target, source)) || (support.IsGroupNode(target) && support.IsDescendant(source, target));
			}
			return false;
		}

		/// <summary>
		/// True when a content proxy's selected port faces away from its own border, checked at
		/// either end: a top proxy with a bottom port, or a bottom proxy with a top port.
		/// </summary>
		internal bool HasOppositeContentPort(Edge edge, HierarchicalLayoutContext context)
		{
			HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
			if (edgeContext.EdgeDescriptor.DirectGroupContentEdgeRouting)
			{
				if (context.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
				{
					bool atTop = this.proxySides[edge.Source] == 0;
					LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
					if (sourceCandidate != null && ((atTop && sourceCandidate.IsOnBottomSide) || (!atTop && sourceCandidate.IsOnTopSide)))
					{
						return true;
					}
				}
				if (context.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
				{
					bool atTop = this.proxySides[edge.Target] == 0;
					LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate;
					if (targetCandidate != null && ((atTop && targetCandidate.IsOnBottomSide) || (!atTop && targetCandidate.IsOnTopSide)))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Moves proxies at group borders out of their layer into new connector layers inserted
		/// right after it, which gives edges room to turn between a group border and its content.
		/// By default this happens only for layers where content proxies have same-layer edges.
		/// With allProxies, every top or bottom proxy (not side 2) is moved. If allProxies is set
		/// and proxies of different groups in one layer are connected, proxies are collected per
		/// group instead, and each group gets one layer after its first layer and one after its
		/// last.
		/// </summary>
		internal void InsertGroupConnectorLayers(HierarchicalLayoutContext context, bool allProxies)
		{
			if (!this.hasContentEdgeProxies && !allProxies)
			{
				return;
			}
			this.insertedConnectorLayers = new List<HierarchicalLayoutLayer>();
			bool perGroup = allProxies && this.HasCrossGroupSameLayerProxies(context);
			DefaultingHashMap<Node, YList<Node>> topProxies = null;
			DefaultingHashMap<Node, YList<Node>> bottomProxies = null;
			YList<Node> groupNodes = null;
			if (perGroup)
			{
				topProxies = new DefaultingHashMap<Node, YList<Node>>();
				bottomProxies = new DefaultingHashMap<Node, YList<Node>>();
				groupNodes = new YList<Node>();
			}
			IList<Node> topList = new List<Node>();
			IList<Node> bottomList = new List<Node>();
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int j = 0; j < layers.Count; j++)
			{
				HierarchicalLayoutLayer layer = layers[j];
				topList.Clear();
				bottomList.Clear();
				int topSameLayerCount = 0;
				int bottomSameLayerCount = 0;
				foreach (Node node in layer.Nodes)
				{
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					Node groupNode = nodeContext.GroupNode;
					if (perGroup)
					{
						if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
						{
							if (!topProxies.VY7(groupNode))
							{
								topProxies[groupNode] = new YList<Node>();
								bottomProxies[groupNode] = new YList<Node>();
								groupNodes.Add(groupNode);
							}
						}
					}
					// Content proxies follow their recorded side. Edges to nodes in the same layer
					// are counted, because only such edges make new layers necessary when
					// allProxies is off.
					if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
					{
						bool atTop = this.proxySides[node] == 0;
						if (atTop)
						{
							topList.Add(node);
						}
						else
						{
							bottomList.Add(node);
						}
						foreach (Edge edge in node.Edges)
						{
							Node opposite = edge.Opposite(node);
							if (j == context.GetNodeContext(opposite).Layer)
							{
								if (atTop)
								{
									topSameLayerCount++;
								}
								else
								{
									bottomSameLayerCount++;
								}
							}
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && this.proxySides[node] != 2)
					{
						GroupTreeNode group = this.GetGroupData(groupNode);
						if (group.fromLayer.Index == group.toLayer.Index)
						{
							if (allProxies)
							{
								if (this.proxySides[node] == 0)
								{
									topList.Add(node);
								}
								else
								{
									bottomList.Add(node);
								}
							}
							else
							{
								Edge associatedEdge = nodeContext.AssociatedEdge;
								HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(associatedEdge);
								Node opposite = associatedEdge.Opposite(node);
								// The proxy's own port and the port at the other end are read at
								// the matching ends of the associated edge.
								LayoutPortCandidate ownCandidate = (associatedEdge.Source == node) ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
								LayoutPortCandidate otherCandidate = (associatedEdge.Source == node) ? edgeContext.SelectedTargetPortCandidate : edgeContext.SelectedSourcePortCandidate;
								if (ownCandidate != null && ownCandidate.Side == PortSides.Top)
								{
									topList.Add(node);
								}
								else if (ownCandidate != null && ownCandidate.Side == PortSides.Bottom)
								{
									bottomList.Add(node);
								}
								else
								{
									HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
									if (oppositeContext.Type == HierarchicalLayoutNodeType.Regular)
									{
										// An opposite leaf below the group goes to the bottom,
										// above it to the top, and inside it to the top. A leaf in
										// the group's layer but outside the group adds the proxy
										// to neither list.
										if (oppositeContext.Layer > group.toLayer.Index)
										{
											bottomList.Add(node);
										}
										else if (oppositeContext.Layer < group.fromLayer.Index)
										{
											topList.Add(node);
										}
										else if (this.IsDescendant(opposite, groupNode))
										{
											topList.Add(node);
										}
									}
									else
									{
										GroupTreeNode oppositeGroup = this.GetGroupData(oppositeContext.GroupNode);
										// Both ends at proxies of the same group: the top, unless
										// the own port is on the left or right and the other one
										// at the bottom.
										if (oppositeGroup == group)
										{
											if (ownCandidate != null && otherCandidate != null && (ownCandidate.Side == PortSides.Right || ownCandidate.Side == PortSides.Left) && otherCandidate.Side == PortSides.Bottom)
											{
												bottomList.Add(node);
											}
											else
											{
												topList.Add(node);
											}
										}
										else if (oppositeGroup.toLayer.Index < group.fromLayer.Index)
										{
											topList.Add(node);
										}
										else if (oppositeGroup.fromLayer.Index > group.toLayer.Index)
										{
											bottomList.Add(node);
										}
										else if (this.IsDescendant(opposite, groupNode))
										{
											if (associatedEdge.Source == node)
											{
												bottomList.Add(node);
											}
											else
											{
												topList.Add(node);
											}
										}
										else if (otherCandidate != null)
										{
											if (otherCandidate.Side == PortSides.Top)
											{
												topList.Add(node);
											}
											else if (otherCandidate.Side == PortSides.Bottom)
											{
												bottomList.Add(node);
											}
										}
									}
								}
							}
						}
						else if (nodeContext.Layer == group.fromLayer.Index)
						{
							topList.Add(node);
						}
						else if (nodeContext.Layer == group.toLayer.Index)
						{
							bottomList.Add(node);
						}
					}
				}
				// In per-group mode the lists are only collected here; the layers are inserted
				// after the scan.
				if (perGroup)
				{
					foreach (Node node in topList)
					{
						Node groupNode = context.GetNodeContext(node).GroupNode;
						topProxies[groupNode].Add(node);
					}
					foreach (Node node in bottomList)
					{
						Node groupNode = context.GetNodeContext(node).GroupNode;
						bottomProxies[groupNode].Add(node);
					}
				}
				else
				{
					LayoutGrid.Row row = layer.Row;
					// Inserting layers shifts later indices, so j skips the new layers and the
					// loop doesn't visit them. DistributeToNewLayers returns how many it inserted.
					if (topSameLayerCount > 0 || (allProxies && topList.Count > 0))
					{
						j += this.DistributeToNewLayers(topList, j, layer, row, context, true, allProxies);
					}
					if (bottomSameLayerCount > 0 || (allProxies && bottomList.Count > 0))
					{
						j += this.DistributeToNewLayers(bottomList, j, layer, row, context, false, allProxies);
					}
				}
			}
			if (perGroup)
			{
				foreach (Node groupNode in groupNodes)
				{
					GroupTreeNode group = this.GetGroupData(groupNode);
					YList<Node> tops = topProxies[groupNode];
					if (tops.Count != 0)
					{
						HierarchicalLayoutLayer sourceLayer = layers[context.GetNodeContext(tops.First).Layer];
						// Each group's top proxies move to one layer inserted right after the
						// group's first layer, and its bottom proxies to one after its last layer.
						// Spans are recomputed after each insert because later groups read them.
						this.MoveToNewLayer(tops, group.fromLayer.Index, sourceLayer, sourceLayer.Row, context, true);
						this.UpdateGroupLayers(context);
					}
					YList<Node> bottoms = bottomProxies[groupNode];
					if (bottoms.Count != 0)
					{
						HierarchicalLayoutLayer sourceLayer = layers[context.GetNodeContext(bottoms.First).Layer];
						this.MoveToNewLayer(bottoms, group.toLayer.Index, sourceLayer, sourceLayer.Row, context, false);
						this.UpdateGroupLayers(context);
					}
				}
				return;
			}
			this.UpdateGroupLayers(context);
		}

		/// <summary>
		/// True when a ProxyForEdgeAtGroup has an edge to a node in the same layer that belongs to
		/// a different group which also has a proxy in that layer.
		/// </summary>
		private bool HasCrossGroupSameLayerProxies(HierarchicalLayoutContext context)
		{
			IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				HierarchicalLayoutLayer layer = layers[i];
				FYu<Node> proxyGroups = new FYu<Node>();
				foreach (Node node in layer.Nodes)
				{
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
					{
						proxyGroups.hYP(nodeContext.GroupNode);
					}
				}
				if (proxyGroups.IYi() != 0)
				{
					foreach (Node node in layer.Nodes)
					{
						HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
						if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
						{
							foreach (Edge edge in node.Edges)
							{
								Node opposite = edge.Opposite(node);
								HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
								if (oppositeContext.Layer == nodeContext.Layer && oppositeContext.GroupNode != nodeContext.GroupNode && proxyGroups.JYr(oppositeContext.GroupNode))
								{
									return true;
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Inserts one connector layer right after index and moves all given nodes from sourceLayer
		/// into it.
		/// </summary>
		private void MoveToNewLayer(IList<Node> nodes, int index, HierarchicalLayoutLayer sourceLayer, LayoutGrid.Row row, HierarchicalLayoutContext context, bool top)
		{
			HierarchicalLayoutLayer[] newLayers = this.InsertConnectorLayers(1, index, row, context, top);
			foreach (Node node in nodes)
			{
				sourceLayer.Remove(node);
				newLayers[0].Add(node);
			}
		}

		/// <summary>
		/// Inserts as many connector layers after index as AssignConnectorLayers asks for, and
		/// moves each node with a level of 0 or more into the layer for that level. Nodes with
		/// level -1 stay where they are. Returns the number of inserted layers, so the caller can
		/// skip them.
		/// </summary>
		private int DistributeToNewLayers(IList<Node> nodes, int index, HierarchicalLayoutLayer sourceLayer, LayoutGrid.Row row, HierarchicalLayoutContext context, bool top, bool allProxies)
		{
			IMapper<Node, int> levels = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
			int layerCount = this.AssignConnectorLayers(nodes, levels, top, allProxies);
			HierarchicalLayoutLayer[] newLayers = this.InsertConnectorLayers(layerCount, index, row, context, top);
			foreach (Node node in nodes)
			{
				int level = levels[node];
				if (level >= 0)
				{
					sourceLayer.Remove(node);
					newLayers[level].Add(node);
				}
			}
			return layerCount;
		}

		/// <summary>
		/// Assigns each proxy a connector layer level based on group nesting, using a small
		/// structure graph with one node per group. Edges between proxies of nested groups become
		/// structure edges from the inner group to the outer one, and each group is chained upward
		/// to its ancestors that also have proxies. A topological pass then gives levels. For top
		/// proxies the levels are reversed. Returns maxLevel + 1, the number of layers needed.
		/// </summary>
		private int AssignConnectorLayers(IList<Node> nodes, IMapper<Node, int> levels, bool top, bool allProxies)
		{
			IMapper<Node, Node> groupToStructure = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
			IMapper<Node, Node> structureToGroup = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
			IMapper<Node, YList<Node>> structureMembers = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Node>>();
			IMapper<Node, bool> structureFlags = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
			FYu<Node> nodeSet = new FYu<Node>(nodes);
			LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
			FYu<Edge> nestingEdges = new FYu<Edge>();
			foreach (Node node in nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = this.context.GetNodeContext(node);
				Node groupNode = nodeContext.GroupNode;
				Node structureNode = groupToStructure[groupNode];
				if (structureNode == null)
				{
					structureNode = structureGraph.CreateNode(null, null);
					groupToStructure[groupNode] = structureNode;
					structureToGroup[structureNode] = groupNode;
				}
				YList<Node> members = structureMembers[structureNode];
				if (members == null)
				{
					members = new YList<Node>(node);
					structureMembers[structureNode] = members;
				}
				else
				{
					members.Add(node);
				}
				if (node.OutDegree > 0)
				{
					foreach (Edge edge in node.OutEdges)
					{
						Node opposite = edge.Opposite(node);
						if (nodeSet.JYr(opposite))
						{
							Node otherGroupNode = this.context.GetNodeContext(opposite).GroupNode;
							Node otherStructureNode = groupToStructure[otherGroupNode];
							if (otherStructureNode == null)
							{
								otherStructureNode = structureGraph.CreateNode(null, null);
								groupToStructure[otherGroupNode] = otherStructureNode;
								structureToGroup[otherStructureNode] = otherGroupNode;
							}
							if (structureNode != otherStructureNode && structureNode.GetConnectingEdge(otherStructureNode) == null)
							{
								// Direction is always inner group to outer group, so levels grow
								// outward.
								if (this.IsDescendant(otherGroupNode, groupNode))
								{
									structureGraph.CreateEdge(otherStructureNode, structureNode, null, RelativePosition.After, null, RelativePosition.After);
								}
								else if (this.IsDescendant(groupNode, otherGroupNode))
								{
									structureGraph.CreateEdge(structureNode, otherStructureNode, null, RelativePosition.After, null, RelativePosition.After);
								}
							}
						}
					}
				}
				bool flagged = structureFlags[structureNode];
				// A group is flagged when any of its proxies is a content proxy; with allProxies,
				// every group is flagged.
				bool isContent = nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup || allProxies;
				structureFlags[structureNode] = (flagged || isContent);
			}
			foreach (Node structureNode in structureGraph.Nodes)
			{
				Node current = structureToGroup[structureNode];
				// Walks up the parents. A missing ancestor is passed over, so the chain links each
				// group to the next ancestor that has proxies. Without allProxies these nesting
				// edges are remembered so they add no level.
				for (Node ancestor = this.GetParent(current); ancestor != null; ancestor = this.GetParent(ancestor))
				{
					Node from = groupToStructure[current];
					Node to = groupToStructure[ancestor];
					if (from != null && to != null && to.GetConnectingEdge(from) == null)
					{
						Edge nestingEdge = structureGraph.CreateEdge(from, to, null, RelativePosition.After, null, RelativePosition.After);
						if (!allProxies)
						{
							nestingEdges.hYP(nestingEdge);
						}
						current = ancestor;
					}
				}
			}
			YList<Node> sortedNodes = W3.TopologicalSorting.SortTopologically(structureGraph);
			IMapper<Node, int> structureLevels = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
			int maxLevel = 0;
			foreach (Node structureNode in sortedNodes)
			{
				if (structureNode.InDegree > 0)
				{
					int level = 0;
					foreach (Edge edge in structureNode.InEdges)
					{
						Node source = edge.Source;
						int sourceLevel = structureLevels[source];
						// A proxy edge adds one level, a remembered nesting edge adds none. For
						// example, an inner group at 0 has its parent at 1 when linked by a proxy
						// edge, but at 0 when linked only by nesting.
						level = System.Math.Max(level, sourceLevel + (nestingEdges.JYr(edge) ? 0 : 1));
						structureLevels[structureNode] = level;
					}
					foreach (Node member in structureMembers[structureNode])
					{
						levels[member] = level;
					}
					structureLevels[structureNode] = level;
					maxLevel = System.Math.Max(maxLevel, level);
				}
				else
				{
					// A group with no predecessor is level 0 if flagged, otherwise -1, meaning its
					// proxies stay in the original layer.
					int level = structureFlags[structureNode] ? 0 : -1;
					foreach (Node member in structureMembers[structureNode])
					{
						levels[member] = level;
					}
					structureLevels[structureNode] = level;
					maxLevel = System.Math.Max(maxLevel, level);
				}
			}
			// Top proxies get mirrored levels: with levels 0 to 2, level 0 becomes 2 and level 2
			// becomes 0. Level -1 is kept.
			if (top)
			{
				foreach (Node node in nodes)
				{
					int level = levels[node];
					if (level >= 0)
					{
						levels[node] = maxLevel - level;
					}
				}
			}
			return maxLevel + 1;
		}

		/// <summary>
		/// Inserts count layers at index+1, index+2 and so on through the item factory, gives them
		/// the row, and records them for RemoveConnectorLayers. Returns null when count is 0.
		/// </summary>
		private HierarchicalLayoutLayer[] InsertConnectorLayers(int count, int index, LayoutGrid.Row row, HierarchicalLayoutContext context, bool top)
		{
			ItemFactory itemFactory = context.ItemFactory;
			if (count > 0)
			{
				HierarchicalLayoutLayer[] newLayers = new HierarchicalLayoutLayer[count];
				for (int i = 0; i < count; i++)
				{
					index++;
					HierarchicalLayoutLayer layer = itemFactory.InsertGroupConnectorLayer(top, index);
					layer.Row = row;
					newLayers[i] = layer;
					this.insertedConnectorLayers.Add(layer);
				}
				return newLayers;
			}
			return null;
		}

		/// <summary>
		/// Removes each recorded layer by its current index, which already reflects earlier
		/// removals, then clears the record so a second call does nothing.
		/// </summary>
		internal void RemoveConnectorLayers(HierarchicalLayoutContext context)
		{
			if (this.insertedConnectorLayers == null)
			{
				return;
			}
			foreach (HierarchicalLayoutLayer layer in this.insertedConnectorLayers)
			{
				context.RemoveLayer(layer.Index);
			}
			this.insertedConnectorLayers = null;
		}

		/// <summary>
		/// Collects edges that have an alternative path in the graph context; without that data,
		/// the list stays as it was.
		/// </summary>
		internal void CollectAlternativePathEdges(LayoutGraph graph)
		{
			IMapper<Edge, IEnumerable<PointD>> alternativePaths = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);
			if (alternativePaths != null)
			{
				this.edgesWithAlternativePath = new YList<Edge>();
				foreach (Edge edge in graph.Edges)
				{
					if (alternativePaths[edge] != null)
					{
						this.edgesWithAlternativePath.Add(edge);
					}
				}
			}
		}

		internal YList<Edge> GetAlternativePathEdges()
		{
			return this.edgesWithAlternativePath;
		}

		/// <summary>
		/// The tree record for a group node. Returns null for a node that is not a group, and null
		/// for every node when there are no groups.
		/// </summary>
		internal GroupTreeNode GetGroupData(Node groupNode)
		{
			if (!this.HasGroups)
			{
				return null;
			}
			return this.rootGroup.G7RC[groupNode];
		}

		public bool HasGroups
		{
			get
			{
				return this.rootGroup.B7RZ();
			}
		}

		public void VisitDescendants(Node groupNode, GroupingSupport.INodeVisitor visitor)
		{
			if (!this.HasGroups)
			{
				return;
			}
			GroupTreeNode group = this.GetGroupData(groupNode);
			this.Visit(group, visitor);
		}

		/// <summary>
		/// Depth-first walk over the items G71b returns for each group. Nodes still in a graph are
		/// passed to the visitor with the walked group's graph node as parent; nested tree nodes
		/// are entered recursively and are not reported themselves. Nodes removed from the graph
		/// are skipped.
		/// </summary>
		private void Visit(GroupTreeNode group, GroupingSupport.INodeVisitor visitor)
		{
			if (!this.HasGroups)
			{
				return;
			}
			foreach (object item in group.G71b())
			{
				if (item is Node)
				{
					Node node = (Node)item;
					if (node.Graph != null)
					{
						visitor.Visit(node, group.graphNode);
					}
				}
				else if (item is GroupTreeNode)
				{
					GroupTreeNode child = (GroupTreeNode)item;
					this.Visit(child, visitor);
				}
			}
		}

		/// <summary>
		/// Nodes under the group in depth-first order, including those of nested groups. Returns
		/// null when there are no groups.
		/// </summary>
		public YList<Node> GetDescendants(Node groupNode)
		{
			if (!this.HasGroups)
			{
				return null;
			}
			YList<Node> result = new YList<Node>();
			this.Visit(this.GetGroupData(groupNode), new GroupingSupport.NodeCollector(result));
			return result;
		}

		/// <summary>
		/// Direct items of the group, with nested tree nodes replaced by their graph nodes. Unlike
		/// Visit, nodes no longer in a graph are kept. Passing null gives the top level, as
		/// GetGroupNodesBottomUp relies on.
		/// </summary>
		public YList<Node> GetChildren(Node groupNode)
		{
			if (!this.HasGroups)
			{
				return null;
			}
			GroupTreeNode group = this.GetGroupData(groupNode);
			YList<Node> result = new YList<Node>();
			foreach (object item in group.G71b())
			{
				Node node = item as Node;
				if (node != null)
				{
					result.Add(node);
				}
				else
				{
					GroupTreeNode child = (GroupTreeNode)item;
					result.Add(child.graphNode);
				}
			}
			return result;
		}

		/// <summary>
		/// Graph node of the tree node that y7Rc returns for node. SeparateGroupByColumns and
		/// RootGroupCollector treat null as top level.
		/// </summary>
		public Node GetParent(Node node)
		{
			if (!this.HasGroups)
			{
				return null;
			}
			return this.rootGroup.y7Rc(node).graphNode;
		}

		/// <summary>
		/// Walks the parent chain and returns true when ancestor is met. A node is not its own
		/// descendant. With null as ancestor, every node counts as a descendant, because the chain
		/// ends at null; IsInsideGroup handles null before calling this.
		/// </summary>
		public bool IsDescendant(Node node, Node ancestor)
		{
			Node current = this.GetParent(node);
			while (ancestor != current && current != null)
			{
				current = this.GetParent(current);
			}
			return current == ancestor;
		}

		/// <summary>
		/// Lowest common group of two layered nodes. Group proxies stand for their group node, then
		/// each side is mapped to the group that owns it. The first group's chain is collected,
		/// stopping early if it meets the second group, and the second group's chain is then
		/// searched for the first shared entry. When one side is the root tree node, the root is
		/// returned. Returns null if either owner has no record.
		/// </summary>
		internal GroupTreeNode GetCommonGroup(Node first, Node second)
		{
			HierarchicalLayoutNodeContext firstContext = this.context.GetNodeContext(first);
			HierarchicalLayoutNodeContext secondContext = this.context.GetNodeContext(second);
			Node firstNode = (firstContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) ? firstContext.GroupNode : first;
			Node secondNode = (secondContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) ? secondContext.GroupNode : second;
			GroupTreeNode firstGroup = this.GetGroupData(this.GetOwnerGroupNode(firstNode));
			GroupTreeNode secondGroup = this.GetGroupData(this.GetOwnerGroupNode(secondNode));
			if (firstGroup == null || secondGroup == null)
			{
				return null;
			}
			if (firstGroup == secondGroup)
			{
				return firstGroup;
			}
			FYu<GroupTreeNode> ancestors = new FYu<GroupTreeNode>();
			if (firstGroup.parentTreeNode == null)
			{
				ancestors.hYP(firstGroup);
			}
			else
			{
				for (GroupTreeNode group = firstGroup; group != null; group = group.parentTreeNode)
				{
					if (group == secondGroup)
					{
						return group;
					}
					ancestors.hYP(group);
				}
			}
			if (secondGroup.parentTreeNode == null)
			{
				return secondGroup;
			}
			for (GroupTreeNode group = secondGroup; group != null; group = group.parentTreeNode)
			{
				if (ancestors.JYr(group))
				{
					return group;
				}
			}
			return this.GetGroupData(null);
		}

		/// <summary>
		/// Proxies and border nodes sit on their group's border, so their owner is that group's
		/// parent. Other nodes report the group named in their context.
		/// </summary>
		internal Node GetOwnerGroupNode(Node node)
		{
			HierarchicalLayoutNodeContext nodeContext = this.context.GetNodeContext(node);
			HierarchicalLayoutNodeType type = nodeContext.Type;
			if (type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
			{
				return this.GetGroupData(nodeContext.GroupNode).parentTreeNode.graphNode;
			}
			return nodeContext.GroupNode;
		}

		internal bool IsAlternativeEdge(Edge edge)
		{
			return this.alternativeEdges != null && this.alternativeEdges[edge];
		}

		/// <summary>
		/// With alternative group bounds present, an edge is alternative when exactly one end is an
		/// alternative node, or when one end is a proxy of a group with alternative bounds and the
		/// edge is not just between two proxies of that same group.
		/// </summary>
		internal void MarkAlternativeEdges(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			IMapper<Node, IRectangle> alternativeBounds = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
			if (alternativeBounds != null)
			{
				this.alternativeEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
				IMapper<Node, bool> alternativeNodes = this.GetAlternativeNodes(graph, context, alternativeBounds, null);
				foreach (Edge edge in graph.Edges)
				{
					Node source = edge.Source;
					Node target = edge.Target;
					if (alternativeNodes[source] != alternativeNodes[target])
					{
						this.alternativeEdges[edge] = true;
					}
					else
					{
						HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
						HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
						Node sourceGroup = context.GetNodeContext(source).GroupNode;
						Node targetGroup = context.GetNodeContext(target).GroupNode;
						if (sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && alternativeBounds[sourceGroup] != null && (targetContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || sourceGroup != targetGroup))
						{
							this.alternativeEdges[edge] = true;
						}
						else if (targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && alternativeBounds[targetGroup] != null && (sourceContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || sourceGroup != targetGroup))
						{
							this.alternativeEdges[edge] = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Follows each edge's AssociatedEdge chain until it finds an alternative edge, reaches the
		/// end, or meets an edge associated with itself. The starting edge becomes alternative if
		/// the search found one.
		/// </summary>
		internal void PropagateAlternativeEdges(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			if (this.alternativeEdges != null)
			{
				foreach (Edge edge in graph.Edges)
				{
					bool isAlternative = this.IsAlternativeEdge(edge);
					Edge current = edge;
					for (Edge associated = context.GetEdgeContext(current).AssociatedEdge; associated != null && associated != current && !isAlternative; associated = context.GetEdgeContext(current).AssociatedEdge)
					{
						current = associated;
						isAlternative = this.IsAlternativeEdge(current);
						this.alternativeEdges[current] = isAlternative;
					}
					this.alternativeEdges[edge] = isAlternative;
				}
			}
		}

		/// <summary>
		/// Marks every descendant of each group that has alternative bounds, looking at each group
		/// found in node contexts once. When RecursiveEdgeSupport applies (j7Hc), o7HB may add
		/// entries and fill node2Category. The result is empty without groups or bounds.
		/// </summary>
		internal IMapper<Node, bool> GetAlternativeNodes(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Node, IRectangle> alternativeBounds, IMapper<Node, int> node2Category)
		{
			IMapper<Node, bool> result = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
			if (this.HasGroups && alternativeBounds != null)
			{
				FYu<Node> visitedGroups = new FYu<Node>();
				YList<Node> nodes = new YList<Node>();
				foreach (Node node in graph.Nodes)
				{
					Node groupNode = context.GetNodeContext(node).GroupNode;
					if (groupNode != null && !visitedGroups.JYr(groupNode))
					{
						visitedGroups.hYP(groupNode);
						if (alternativeBounds[groupNode] != null)
						{
							nodes.AddAll(this.GetDescendants(groupNode));
						}
					}
				}
				RecursiveEdgeSupport edgeCategories = RecursiveEdgeSupport.GetInstance(graph);
				if (edgeCategories != null && edgeCategories.j7Hc())
				{
					edgeCategories.o7HB(graph, context, nodes, result, node2Category);
				}
				foreach (Node node in nodes)
				{
					result[node] = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Null stands for the whole graph, so every edge is inside it. Otherwise both ends must be
		/// strict descendants of the group.
		/// </summary>
		internal bool IsInsideGroup(Node groupNode, Edge edge)
		{
			if (groupNode == null)
			{
				return true;
			}
			Node source = edge.Source;
			Node target = edge.Target;
			return this.IsDescendant(source, groupNode) && this.IsDescendant(target, groupNode);
		}

		// The names the hierarchical core calls these steps by.
		internal void PrepareGroupSizes(IMapper<Node, IncrementalNodeHint> hints) => this.ApplyAlternativeGroupBounds(hints);

		/// <summary>
		/// Puts back the bounds ApplyAlternativeGroupBounds saved, unhiding groups for the
		/// duration.
		/// </summary>
		internal void RestoreGroupSizes() => this.RestoreOriginalBounds();

		internal void MarkGroupEdges(HierarchicalLayoutContext context, IMapper<Edge, bool> sourceContentEdges, IMapper<Edge, bool> targetContentEdges)
			=> this.CreateGroupProxies(context, sourceContentEdges, targetContentEdges);

		internal IMapper<Node, bool> MarkNodesInsideGroups(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Node, IRectangle> alternativeBounds, IMapper<Node, int> node2Category)
			=> this.GetAlternativeNodes(graph, context, alternativeBounds, node2Category);

		internal void AfterSequencing(HierarchicalLayoutContext context) => this.FinishSequencing();

		internal void SetMinimumGroupDistance(double distance) => this.MinimumDistance = distance;

		internal void RestoreEdges(HierarchicalLayoutContext context) => this.RestoreEdgeReconnections();

		/// <summary>
		/// Runs Cleanup, so it must be the last call on the instance.
		/// </summary>
		internal void Dispose() => this.Cleanup();

		/// <summary>An edge between nodes of different groups.</summary>
		internal bool IsInterGroupEdge(Edge edge) => this.GetParent(edge.Source) != this.GetParent(edge.Target);

		/// <summary>The first and last layer of a group (null for a node that is no group).</summary>
		internal GroupLayerRange GetLayerRange(Node groupNode)
		{
			// Also null when the graph has no groups.
			GroupTreeNode group = this.GetGroupData(groupNode);
			return group == null ? null : new GroupLayerRange(group.fromLayer, group.toLayer);
		}
	

		// Settings and steps the hierarchical core hands over; the grouping steps above read the
		// uniform port groups, edge groups and sequence constraints from the graph themselves.
		private BusBundleHandler layeringSupport;

		private bool minimumFirstLastSegmentLengthConsidered;

		private bool uniformPortAssignment;

		internal void SetLayeringSupport(BusBundleHandler support) => this.layeringSupport = support;

		internal void SetMinimumFirstLastSegmentLengthConsidered(bool value) => this.minimumFirstLastSegmentLengthConsidered = value;

		internal void PrepareUniformPortAssignment(HierarchicalLayoutContext context, bool containsUniformGroups) => this.uniformPortAssignment = containsUniformGroups;

		/// <summary>
		/// Runs RouteSideEdgesToBorders, which reinserts the edges that RemoveSideProxyEdges
		/// collected earlier.
		/// </summary>
		internal void RegisterSelfLoops(HierarchicalLayoutContext context, HierarchicalSelfLoopRouter router) => this.RouteSideEdgesToBorders(context, router);

		/// <summary>Group layers and nesting are brought up to date before edge groups are formed.</summary>
		internal void AssignEdgeGroups(HierarchicalLayoutContext context) => this.UpdateNesting(context);

		/// <summary>Group layers are brought up to date before sequence constraints are read.</summary>
		internal void PrepareSequenceConstraints(HierarchicalLayoutContext context) => this.UpdateGroupLayers(context);
	}
}
