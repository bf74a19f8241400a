/*
 * Builds and maintains a tree of nested node groups for a layered layout and keeps, for each
 * group, one ordered list per layer it spans. GroupTreeRoot reads the graph's grouping to build
 * the tree. M71G then widens each group's layer span from its children, and r71i or t71Q allocates
 * and fills the per-layer lists; i71j cannot be used before that. Later passes work on one layer
 * at a time through those lists: z71S and T71P reorder entries, o71J inserts group border nodes,
 * Q71v sends ordering constraints to a SelfLoopSegmentPlacer, and H71T removes the border nodes
 * again. T71P relies on the predecessor and successor bit sets that x711 builds and l718 copies.
 */
namespace W3;

using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

/// <summary>
/// One group of nodes that spans the layers from fromLayer to toLayer. l71I keeps one ordered list per
/// spanned layer, holding nodes and nested GroupTreeNode children. The members list holds each node or child
/// only once, across all layers.
/// </summary>
internal class GroupTreeNode
{
	/// <summary>
	/// The enclosing group, set by GroupTreeRoot for every group it creates.
	/// AddSameLayerEdgeConstraints reads it to constrain an edge against the parent of each end
	/// cluster.
	/// </summary>
	internal GroupTreeNode parentTreeNode;

	/// <summary>
	/// The group node this tree node stands for. It is null for the root, which passes no node to
	/// the constructor.
	/// </summary>
	internal Node graphNode;

	/// <summary>
	/// Direct children in insertion order: plain nodes and nested GroupTreeNode instances. r71i
	/// walks this list to fill the per-layer lists, so this order becomes their starting order.
	/// </summary>
	private readonly YList<object> members;

	/// <summary>
	/// First layer of the span. M71G can only move it to a smaller index. While it is null, most
	/// layer methods here return early.
	/// </summary>
	internal HierarchicalLayoutLayer fromLayer;

	/// <summary>
	/// Last layer of the span. M71G can only move it to a larger index.
	/// </summary>
	internal HierarchicalLayoutLayer toLayer;

	/// <summary>
	/// Q71h and M71p hold the weight sum and the count of relevant nodes that have edges toward the
	/// previous layer of the sweep. ComputeWeights fills both.
	/// </summary>
	internal float Q71h;

	/// <summary>
	/// f71V and M71F hold the weight sum and the count of nodes that relevantNodes marks false.
	/// T71P treats a group with M71F &gt; 0 as already placed.
	/// </summary>
	internal float f71V;

	internal int M71p;

	internal int M71F;

	/// <summary>
	/// t71f and c710 hold the weight sum and the count of every relevant node, connected or not.
	/// </summary>
	internal float t71f;

	internal int c710;

	/// <summary>
	/// Per-layer ordered lists, one for each layer from fromLayer to toLayer. i71j indexes them
	/// relative to fromLayer.
	/// </summary>
	internal ScoredList[] l71I;

	/// <summary>
	/// Sort key that WeightComparer uses for this group. ComputeWeights chooses it from the first
	/// non-empty accumulator pair.
	/// </summary>
	private float averageWeight;

	/// <summary>
	/// This group's position among the sibling groups in the layer being processed. M71A sets it to
	/// -1 when the layer lies outside the span. Q71O compares these positions.
	/// </summary>
	internal int Q71s;

	internal ListCell<object> j716;

	/// <summary>
	/// k71B and f71C mark successors and predecessors in x711's cluster ordering graph. Bits are
	/// addressed by each cluster's c7l7.
	/// </summary>
	internal GrowableBitSet k71B;

	internal GrowableBitSet f71C;

	/// <summary>
	/// Y714 and g71z hold the same successors and predecessors as sets of GroupTreeNode instances.
	/// </summary>
	internal FYu<GroupTreeNode> Y714;

	internal FYu<GroupTreeNode> g71z;

	/// <summary>
	/// B7ld and i7lW are the working copies that l718 makes of k71B and f71C. T71P merges
	/// neighbouring clusters into these copies and leaves the originals unchanged.
	/// </summary>
	internal GrowableBitSet B7ld;

	internal GrowableBitSet i7lW;

	internal FYu<GroupTreeNode> B7l2;

	internal FYu<GroupTreeNode> S7lg;

	internal int c7l7;

	internal int o7lX;

	/// <summary>
	/// Set by T71P once this group has a final place in the current layer, so that later sibling
	/// comparisons treat it as fixed.
	/// </summary>
	internal bool n7l5;

	internal MutableRectangle n7ly;

	internal double T7lN;

	internal double S7lL;

	/// <summary>
	/// Group bounds: either the node layout or the alternative bounds, when the graph provides
	/// them.
	/// </summary>
	public IRectangle Q7lm;

	/// <summary>
	/// D7lA and I7lE are the layers where Q71v builds this group's top and bottom segments. M71G
	/// widens them from the children in the same way as fromLayer and toLayer.
	/// </summary>
	public HierarchicalLayoutLayer D7lA;

	public HierarchicalLayoutLayer I7lE;

	internal GroupingSupport groupingSupport;

	internal FYu<object> memberSet;

	internal double D7l1;

	internal bool t7lu;

	/// <summary>
	/// Holds the real layout bounds when Q7lm comes from alternative bounds.
	/// </summary>
	internal RectD f7lR;

	internal IEnumerable<Node> u7le;

	/// <summary>
	/// Sort key for each moved proxy in s71L: the average neighbour position for left proxies and
	/// its negative for right proxies.
	/// </summary>
	internal DefaultingHashMap<Node, double> r7lx;

	internal double r7ll = -1.7976931348623157E+308;

	/// <summary>
	/// Pass a null groupNode to create the root. In that case no bounds are read and only the
	/// collections are set up.
	/// </summary>
	internal GroupTreeNode(GroupingSupport owner, Node groupNode)
	{
		r7lx = new DefaultingHashMap<Node, double>();
		groupingSupport = owner;
		if (groupNode != null)
		{
			graphNode = groupNode;
			IMapper<Node, IRectangle> alternativeBounds = groupNode.Graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
			NodeLayout layout = groupNode.Layout;
			// A group counts as using alternative bounds only when the data key is present and has
			// a value for this node. In that case t7lu turns on, and ComputeWeights then skips the
			// group's children and its non-border nodes.
			if (alternativeBounds == null || alternativeBounds[groupNode] == null)
			{
				Q7lm = new RectD(layout.X, layout.Y, layout.Width, layout.Height);
			}
			else
			{
				t7lu = true;
				Q7lm = alternativeBounds[groupNode];
				f7lR = new RectD(layout.X, layout.Y, layout.Width, layout.Height);
			}
		}
		members = new YList<object>();
		memberSet = new FYu<object>();
	}

	/// <summary>
	/// memberSet mirrors the members list so that an item is never added twice. Adding an item already
	/// present does nothing.
	/// </summary>
	internal void AddMember(object item)
	{
		if (!memberSet.JYr(item))
		{
			members.AddLast(item);
			memberSet.hYP(item);
		}
	}

	/// <summary>
	/// Removes the item from both members and memberSet. An item that memberSet does not report is
	/// left alone, so removing an absent item is a no-op.
	/// </summary>
	internal void M71N(object item)
	{
		if (memberSet.JYr(item))
		{
			members.Remove(item);
			memberSet.sYx(item);
		}
	}

	/// <summary>
	/// Moves ProxyForEdgeAtGroup nodes that have same-layer edges next to the group's left or right
	/// border, whichever is closer to the average position of their edge partners. The method does
	/// nothing for a layer outside the span. Child groups are handled recursively as the loop meets
	/// them.
	/// </summary>
	public void s71L(int layerIndex, HierarchicalLayoutContext context)
	{
		if (fromLayer != null && toLayer != null && fromLayer.Index <= layerIndex && toLayer.Index >= layerIndex)
		{
			bool hasProxies = false;
			ScoredList y7oI = i71j(layerIndex);
			YList<Node> leftProxies = null;
			YList<Node> rightProxies = null;
			// The end positions are read before any proxy is moved. The first and last entries
			// must be nodes for these casts to succeed.
			int firstPosition = context.GetNodeContext((Node)y7oI.First).Position;
			int lastPosition = context.GetNodeContext((Node)y7oI.Last).Position;
			for (ListCell<object> listCell = y7oI.FirstCell; listCell != null; listCell = listCell.Next)
			{
				object info = listCell.Info;
				if (info is Node)
				{
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext((Node)info);
					if (nodeContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
					{
						continue;
					}
					// r7lx is cleared only when the first proxy in this call is found, so keys
					// from earlier calls stay in place until a new proxy needs the map.
					if (!hasProxies)
					{
						r7lx.Clear();
						leftProxies = new YList<Node>();
						rightProxies = new YList<Node>();
					}
					hasProxies = true;
					// A proxy with no same-layer edges stays where it is. It still marks the layer
					// as having proxies.
					if (nodeContext.SameLayerEdgeCount <= 0)
					{
						continue;
					}
					double positionSum = 0.0;
					for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next)
					{
						Edge edge = edgeCell.Info;
						HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(edge.Opposite((Node)info));
						positionSum += (double)oppositeContext.Position;
					}
					double averagePosition = positionSum / (double)nodeContext.SameLayerEdgeCount;
					// The proxy goes to the side that is nearer. Example: first position 10, last
					// position 20, partner average 12. Then |12-10| = 2 is less than |20-12| = 8,
					// so the proxy goes left with key 12. A tie goes right.
					if (Math.Abs(averagePosition - (double)firstPosition) < Math.Abs((double)lastPosition - averagePosition))
					{
						leftProxies.Add((Node)info);
						r7lx[(Node)info] = averagePosition;
					}
					else
					{
						rightProxies.Add((Node)info);
						// Right keys are stored negated, so the shared ascending comparison orders
						// right proxies by descending partner position.
						r7lx[(Node)info] = 0.0 - averagePosition;
					}
					y7oI.RemoveCell(listCell);
					continue;
				}
				((GroupTreeNode)info).s71L(layerIndex, context);
			}
			if (!hasProxies)
			{
				return;
			}
			// Each popped proxy goes directly after the first cell on the left, or directly before
			// the last cell on the right. Proxies popped later therefore end up closer to the
			// border.
			Comparison<Node> comparison = CompareProxyPositions;
			leftProxies.Sort(comparison);
			rightProxies.Sort(comparison);
			while (leftProxies.Count != 0)
			{
				y7oI.InsertAfter(leftProxies.Pop(), y7oI.FirstCell);
			}
			while (rightProxies.Count != 0)
			{
				y7oI.InsertBefore(rightProxies.Pop(), y7oI.LastCell);
			}
		}
	}

	/// <summary>
	/// Sets each layer list's Score to the tallest entry in it. Children are measured first, so
	/// their values are final before they are read.
	/// </summary>
	internal void x71m(HierarchicalLayoutLayer layer, LayoutGraph graph)
	{
		int index = layer.Index;
		ScoredList y7oI = i71j(index);
		y7oI.Score = 0.0;
		for (ListCell<object> listCell = y7oI.FirstCell; listCell != null; listCell = listCell.Next)
		{
			if (listCell.Info is Node)
			{
				y7oI.Score = Math.Max(y7oI.Score, ((Node)listCell.Info).Layout.Height);
				continue;
			}
			GroupTreeNode child = (GroupTreeNode)listCell.Info;
			child.x71m(layer, graph);
			ScoredList childLayer = child.i71j(index);
			// The child's first and last entries must be nodes. They are stretched to the child's
			// row height so that they match the tallest entry inside the child. Example: node
			// heights 30 and 50 next to a child whose score is 40 give a score of 50 here.
			NodeLayout layout = ((Node)childLayer.First).Layout;
			layout.SetSize(layout.Width, childLayer.Score);
			NodeLayout layout2 = ((Node)childLayer.Last).Layout;
			layout2.SetSize(layout2.Width, childLayer.Score);
			y7oI.Score = Math.Max(y7oI.Score, childLayer.Score);
		}
	}

	/// <summary>
	/// Numbers the child groups in this layer 0, 1, 2 and so on in list order, skipping plain
	/// nodes, and then recurses into each child. Called for a layer outside the span, it sets this
	/// group's own Q71s to -1.
	/// </summary>
	internal void M71A(int layerIndex)
	{
		if (fromLayer.Index <= layerIndex && toLayer.Index >= layerIndex)
		{
			ScoredList y7oI = i71j(layerIndex);
			int position = 0;
			for (ListCell<object> listCell = y7oI.FirstCell; listCell != null; listCell = listCell.Next)
			{
				if (listCell.Info is GroupTreeNode)
				{
					GroupTreeNode child = (GroupTreeNode)listCell.Info;
					child.Q71s = position++;
					child.M71A(layerIndex);
				}
			}
		}
		else
		{
			Q71s = -1;
		}
	}

	/// <summary>
	/// Checks that sibling groups appear in a consistent left-to-right order across all spanned
	/// layers. It builds one structure-graph node per child group and adds an edge from each group
	/// to the next group in the same layer. For example, layer 3 holding A then B and layer 4
	/// holding B then A creates A-&gt;B and then finds that edge when adding B-&gt;A, so it throws.
	/// </summary>
	internal void s71E()
	{
		LayoutGraph layoutGraph = LayoutGraph.CreateStructureGraph();
		IMapper<Node, GroupTreeNode> nodeClusters = layoutGraph.CreateNodeDataMap<GroupTreeNode>();
		if (fromLayer != null && toLayer != null)
		{
			int index = fromLayer.Index;
			int lastIndex = toLayer.Index;
			DefaultingHashMap<GroupTreeNode, Node> clusterNodes = new DefaultingHashMap<GroupTreeNode, Node>();
			for (int i = index; i <= lastIndex; i++)
			{
				ScoredList y7oI = i71j(i);
				Node previousNode = null;
				GroupTreeNode previousCluster = null;
				for (ListCell<object> listCell = y7oI.FirstCell; listCell != null; listCell = listCell.Next)
				{
					object info = listCell.Info;
					if (!(info is GroupTreeNode))
					{
						continue;
					}
					GroupTreeNode cluster = (GroupTreeNode)info;
					Node node = clusterNodes[cluster];
					if (node == null)
					{
						node = layoutGraph.CreateNode((Node)null, default(RectD?));
						clusterNodes[cluster] = node;
						nodeClusters[node] = cluster;
					}
					// Only consecutive groups are linked, and a link is skipped if it already
					// exists. Longer conflicts, such as A<B, B<C and C<A spread over three layers,
					// are caught by the cycle test after the loop.
					if (previousNode != null && previousNode.GetEdgeTo(node) == null)
					{
						if (node.GetEdgeTo(previousNode) != null)
						{
							string text = "grouping inconsistent ";
							GroupTreeNode obj2 = previousCluster;
							string text2 = ((obj2 == null) ? ((string)null) : obj2.ToString());
							string text3 = " <-- ";
							GroupTreeNode obj3 = cluster;
							throw new InvalidOperationException(text + text2 + text3 + ((obj3 == null) ? ((string)null) : obj3.ToString()));
						}
						layoutGraph.CreateEdge(previousNode, node, null, RelativePosition.After, null, RelativePosition.After);
					}
					previousNode = node;
					previousCluster = cluster;
				}
			}
			if (LayoutGraphAlgorithms.HasCycle(layoutGraph))
			{
				throw new InvalidOperationException("grouping inconsistent");
			}
		}
	}

	/// <summary>
	/// Writes this group's plain nodes for the layer, in depth-first list order, into consecutive
	/// cells starting at cell, and returns the first cell it did not use. There must be enough
	/// cells after cell to hold every node, and each node must be a T.
	/// </summary>
	internal ListCell<T> L713<T>(int layerIndex, ListCell<T> cell) where T : class
	{
		for (ListCell<object> listCell = i71j(layerIndex).FirstCell; listCell != null; listCell = listCell.Next)
		{
			object info = listCell.Info;
			if (info is GroupTreeNode)
			{
				cell = ((GroupTreeNode)info).L713(layerIndex, cell);
			}
			else
			{
				cell.Info = (T)info;
				cell = cell.Next;
			}
		}
		return cell;
	}

	/// <summary>
	/// Builds the same sibling ordering graph as s71E but without consistency checks. It records
	/// each child cluster's direct successors and predecessors as bit sets and as sets, then
	/// recurses into each child and finally makes the working copies through l718.
	/// </summary>
	internal void x711()
	{
		if (fromLayer == null || toLayer == null)
		{
			return;
		}
		LayoutGraph layoutGraph = LayoutGraph.CreateStructureGraph();
		IMapper<Node, GroupTreeNode> nodeClusters = layoutGraph.CreateNodeDataMap<GroupTreeNode>();
		int index = fromLayer.Index;
		int lastIndex = toLayer.Index;
		DefaultingHashMap<GroupTreeNode, Node> clusterNodes = new DefaultingHashMap<GroupTreeNode, Node>();
		for (int i = index; i <= lastIndex; i++)
		{
			ScoredList y7oI = i71j(i);
			Node previousNode = null;
			for (ListCell<object> listCell = y7oI.FirstCell; listCell != null; listCell = listCell.Next)
			{
				object info = listCell.Info;
				if (!(info is GroupTreeNode))
				{
					continue;
				}
				GroupTreeNode cluster = (GroupTreeNode)info;
				Node node = clusterNodes[cluster];
				if (node == null)
				{
					node = layoutGraph.CreateNode((Node)null, default(RectD?));
					clusterNodes[cluster] = node;
					nodeClusters[node] = cluster;
					// The successor and predecessor sets are created fresh the first time a
					// cluster is met in this call, so results from an earlier run are replaced.
					cluster.Y714 = new FYu<GroupTreeNode>();
					cluster.g71z = new FYu<GroupTreeNode>();
				}
				if (previousNode != null && previousNode.GetEdgeTo(node) == null)
				{
					layoutGraph.CreateEdge(previousNode, node, null, RelativePosition.After, null, RelativePosition.After);
				}
				previousNode = node;
			}
		}
		// The bit sets below are read from the graph after this call, so they reflect whatever
		// edges the graph has at that point.
		DirectedGraphUtils.EnsureReachability(layoutGraph, null);
		foreach (Node node2 in layoutGraph.Nodes)
		{
			GroupTreeNode cluster2 = nodeClusters[node2];
			// Bit sets are sized to the number of clusters in this graph. Each bit is addressed by
			// the neighbour's c7l7.
			cluster2.k71B = new GrowableBitSet(layoutGraph.Nodes.Count);
			Edge edge = node2.FirstOutEdge;
			while (edge != null)
			{
				GroupTreeNode successor = nodeClusters[edge.Target];
				cluster2.k71B.Cg2(successor.c7l7);
				cluster2.Y714.hYP(successor);
				edge = edge.Next;
			}
			cluster2.f71C = new GrowableBitSet(layoutGraph.Nodes.Count);
			Edge edge2 = node2.FirstInEdge;
			while (edge2 != null)
			{
				GroupTreeNode predecessor = nodeClusters[edge2.Source];
				cluster2.f71C.Cg2(predecessor.c7l7);
				cluster2.g71z.hYP(predecessor);
				edge2 = edge2.NextLinked;
			}
			cluster2.x711();
		}
		l718(index, lastIndex);
	}

	/// <summary>
	/// Orders two groups by their column range: first by the index of element 0, then by element 1.
	/// Example: [2,5] against [2,3] gives 0 on the first index, then 5 - 3 = 2, so the first group
	/// sorts after. The result is 0 when either group has no usable range.
	/// </summary>
	private int CompareColumns(GroupTreeNode first, GroupTreeNode second, DefaultingHashMap<Node, LayoutGrid.Column[]> columns, DefaultingHashMap<Node, LayoutGrid.Column[]> fallbackColumns)
	{
		LayoutGrid.Column[] array = GetColumns(first, columns, fallbackColumns);
		LayoutGrid.Column[] array2 = GetColumns(second, columns, fallbackColumns);
		if (array == null || array2 == null)
		{
			return 0;
		}
		int difference = GetFirstColumnIndex(array) - GetFirstColumnIndex(array2);
		if (difference == 0)
		{
			return GetSecondColumnIndex(array) - GetSecondColumnIndex(array2);
		}
		return difference;
	}

	private static int GetFirstColumnIndex(LayoutGrid.Column[] columnRange)
	{
		return columnRange[0].Index;
	}

	private static int GetSecondColumnIndex(LayoutGrid.Column[] columnRange)
	{
		return columnRange[1].Index;
	}

	/// <summary>
	/// Returns the range from columns when both ends are set. Otherwise it returns the range from
	/// fallbackColumns, or null when that map is null or has no complete range either.
	/// </summary>
	private static LayoutGrid.Column[] GetColumns(GroupTreeNode cluster, DefaultingHashMap<Node, LayoutGrid.Column[]> columns, DefaultingHashMap<Node, LayoutGrid.Column[]> fallbackColumns)
	{
		LayoutGrid.Column[] array = columns[cluster.graphNode];
		if (HasColumns(array))
		{
			return array;
		}
		if (fallbackColumns == null)
		{
			return null;
		}
		LayoutGrid.Column[] array2 = fallbackColumns[cluster.graphNode];
		if (!HasColumns(array2))
		{
			return null;
		}
		return array2;
	}

	/// <summary>
	/// A range counts only if it exists and both element 0 and element 1 are non-null. The array
	/// needs at least two slots.
	/// </summary>
	private static bool HasColumns(LayoutGrid.Column[] columnRange)
	{
		if (columnRange != null && columnRange[0] != null)
		{
			return columnRange[1] != null;
		}
		return false;
	}

	/// <summary>
	/// With fromTop, returns true when the group starts above layerIndex. Otherwise it returns true
	/// when the group ends below layerIndex. Example: span 2..6 at layer 4 is true either way, but
	/// at layer 2 with fromTop it is false.
	/// </summary>
	private static bool ExtendsBeyondLayer(GroupTreeNode cluster, int layerIndex, bool fromTop)
	{
		if ((!fromTop || cluster.fromLayer.Index >= layerIndex) && (fromTop || cluster.toLayer.Index <= layerIndex))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Gives every distinct child group in the layer range its own copies of its predecessor and
	/// successor data, so that T71P can merge into the copies. The set stops a group that spans
	/// several layers from being copied again.
	/// </summary>
	internal void l718(int firstLayer, int lastLayer)
	{
		HashSet<GroupTreeNode> hashSet = new HashSet<GroupTreeNode>();
		for (int i = firstLayer; i <= lastLayer; i++)
		{
			for (ListCell<object> listCell = i71j(i).FirstCell; listCell != null; listCell = listCell.Next)
			{
				GroupTreeNode cluster = listCell.Info as GroupTreeNode;
				if (cluster != null && hashSet.Add(cluster))
				{
					if (cluster.f71C != null)
					{
						cluster.i7lW = (GrowableBitSet)cluster.f71C.Clone();
						cluster.S7lg = new FYu<GroupTreeNode>(cluster.g71z);
					}
					if (cluster.k71B != null)
					{
						cluster.B7ld = (GrowableBitSet)cluster.k71B.Clone();
						cluster.B7l2 = new FYu<GroupTreeNode>(cluster.Y714);
					}
				}
			}
		}
	}

	/// <summary>
	/// Orders child groups in one layer, then recurses into them. Groups with M71F &gt; 0 start as
	/// placed. Each unplaced group is compared only with placed siblings: first by Q71O, then by
	/// column range. It moves past the farthest sibling it must precede (scanning left) or follow
	/// (scanning right), and the scan stops at the first sibling that points the other way.
	/// </summary>
	internal void T71P(int layerIndex, bool fromTop, DefaultingHashMap<Node, LayoutGrid.Column[]> columns, DefaultingHashMap<Node, LayoutGrid.Column[]> fallbackColumns)
	{
		YList<object> yList = i71j(layerIndex);
		ListCell<object> listCell = yList.FirstCell;
		while (listCell != null)
		{
			object info = listCell.Info;
			if (info is GroupTreeNode)
			{
				GroupTreeNode cluster = (GroupTreeNode)info;
				cluster.n7l5 = cluster.M71F > 0;
			}
			listCell = listCell.Next;
		}
		listCell = yList.FirstCell;
		while (listCell != null)
		{
			object info2 = listCell.Info;
			if (info2 is GroupTreeNode)
			{
				GroupTreeNode current = (GroupTreeNode)info2;
				if (current.n7l5)
				{
					// Groups already placed are not moved again. This also skips a group that was
					// moved to the right earlier in this pass and is met again later in the scan.
					listCell = listCell.Next;
					continue;
				}
				ListCell<object> targetCell = null;
				ListCell<object> otherCell = listCell.Previous;
				while (otherCell != null)
				{
					if (otherCell.Info is GroupTreeNode)
					{
						GroupTreeNode other = (GroupTreeNode)otherCell.Info;
						int order = other.n7l5 ? current.Q71O(other, layerIndex, fromTop) : 0;
						if (order == 0)
						{
							order = ((!other.n7l5) ? 0 : CompareColumns(current, other, columns, fallbackColumns));
						}
						if (order == 0)
						{
							otherCell = otherCell.Previous;
							continue;
						}
						if (order > 0)
						{
							break;
						}
						// targetCell keeps being overwritten as the scan moves left, so the group
						// ends up before the leftmost sibling it must precede, as long as no
						// blocking sibling lies in between.
						targetCell = otherCell;
					}
					otherCell = otherCell.Previous;
				}
				if (targetCell != null)
				{
					// The original successor is saved before the cell moves, so the walk continues
					// where it would have gone anyway.
					ListCell<object> next = listCell.Next;
					yList.RemoveCell(listCell);
					yList.InsertCellBefore(listCell, targetCell);
					listCell = next;
					current.n7l5 = true;
					continue;
				}
				// The right scan runs only when the left scan found no target. It mirrors the left
				// scan and inserts after the rightmost sibling that must come before this group.
				otherCell = listCell.Next;
				while (otherCell != null)
				{
					if (otherCell.Info is GroupTreeNode)
					{
						GroupTreeNode other2 = (GroupTreeNode)otherCell.Info;
						int order2 = other2.n7l5 ? current.Q71O(other2, layerIndex, fromTop) : 0;
						if (order2 == 0)
						{
							order2 = ((!other2.n7l5) ? 0 : CompareColumns(current, other2, columns, fallbackColumns));
						}
						if (order2 == 0)
						{
							otherCell = otherCell.Next;
							continue;
						}
						if (order2 < 0)
						{
							break;
						}
						targetCell = otherCell;
					}
					otherCell = otherCell.Next;
				}
				if (targetCell != null)
				{
					ListCell<object> next2 = listCell.Next;
					yList.RemoveCell(listCell);
					yList.InsertCellAfter(listCell, targetCell);
					listCell = next2;
					current.n7l5 = true;
					continue;
				}
				current.n7l5 = true;
			}
			listCell = listCell.Next;
		}
		// Groups without a column range borrow one, and the borrowed range is written into
		// fallbackColumns. A group takes the nearest range to its left; groups before any ranged
		// group take the first range found. Example: A without, B with [1,2], C without, so A and
		// C both get [1,2].
		YList<Node> pendingNodes = new YList<Node>();
		LayoutGrid.Column[] lastColumns = null;
		YList<GroupTreeNode> clusters = new YList<GroupTreeNode>();
		ListCell<object> listCell4 = yList.FirstCell;
		while (listCell4 != null)
		{
			if (listCell4.Info is GroupTreeNode)
			{
				GroupTreeNode cluster5 = (GroupTreeNode)listCell4.Info;
				clusters.Add(cluster5);
				LayoutGrid.Column[] clusterColumns = GetColumns(cluster5, columns, fallbackColumns);
				if (clusterColumns == null)
				{
					if (lastColumns != null)
					{
						fallbackColumns[cluster5.graphNode] = lastColumns;
					}
					else
					{
						pendingNodes.Add(cluster5.graphNode);
					}
				}
				else
				{
					lastColumns = clusterColumns;
					if (pendingNodes.Count != 0)
					{
						foreach (Node item in pendingNodes)
						{
							fallbackColumns[item] = lastColumns;
						}
						pendingNodes.Clear();
					}
				}
			}
			listCell4 = listCell4.Next;
		}
		// Predecessor data flows from left to right. Each group is combined with its left
		// neighbour's accumulated i7lW and S7lg, or receives a copy of them when it has none of
		// its own.
		if (clusters.Count > 1)
		{
			for (ListCell<GroupTreeNode> listCell5 = clusters.FirstCell.Next; listCell5 != null; listCell5 = listCell5.Next)
			{
				GroupTreeNode info3 = listCell5.Info;
				GroupTreeNode info4 = listCell5.Previous.Info;
				if (info4.i7lW == null)
				{
					continue;
				}
				if (info3.i7lW == null)
				{
					info3.i7lW = (GrowableBitSet)info4.i7lW.Clone();
					info3.S7lg = new FYu<GroupTreeNode>(info4.S7lg);
					continue;
				}
				info3.i7lW.Q2z(info4.i7lW);
				info3.S7lg.QYG(info4.S7lg);
			}
			// Successor data flows the other way, from right to left. Each group takes in its
			// right neighbour's accumulated B7ld and B7l2.
			for (ListCell<GroupTreeNode> listCell6 = clusters.LastCell; listCell6 != null && listCell6.Previous != null; listCell6 = listCell6.Previous)
			{
				GroupTreeNode info5 = listCell6.Previous.Info;
				GroupTreeNode info6 = listCell6.Info;
				if (info6.B7ld == null)
				{
					continue;
				}
				if (info5.B7ld == null)
				{
					info5.B7ld = (GrowableBitSet)info6.B7ld.Clone();
					info5.B7l2 = new FYu<GroupTreeNode>(info6.B7l2);
				}
				else
				{
					info5.B7ld.Q2z(info6.B7ld);
					info5.B7l2.QYG(info6.B7l2);
				}
			}
		}
		// Positions are renumbered after the moves, before recursing, so that Q71O at the next
		// depth reads current sibling positions.
		int position = 0;
		ListCell<object> listCell7 = yList.FirstCell;
		while (listCell7 != null)
		{
			object info7 = listCell7.Info;
			if (info7 is GroupTreeNode)
			{
				GroupTreeNode child = (GroupTreeNode)info7;
				child.Q71s = position++;
				child.T71P(layerIndex, fromTop, columns, fallbackColumns);
			}
			listCell7 = listCell7.Next;
		}
	}

	/// <summary>
	/// Returns -1 when this group must come before other and 1 when it must come after, judged
	/// first by the four bit sets at the other cluster's c7l7 and then by positions. Example: this
	/// group's nearest successor that extends past the layer sits at 2, and other's farthest such
	/// predecessor sits at 3. Since 2 &lt; 3, the result is -1.
	/// </summary>
	internal int Q71O(GroupTreeNode other, int layerIndex, bool fromTop)
	{
		if (B7ld != null && B7ld.ogW(other.c7l7))
		{
			return -1;
		}
		if (other.B7ld != null && other.B7ld.ogW(c7l7))
		{
			return 1;
		}
		if (i7lW != null && i7lW.ogW(other.c7l7))
		{
			return 1;
		}
		if (other.i7lW != null && other.i7lW.ogW(c7l7))
		{
			return -1;
		}
		int maxPredecessor = GetMaxPredecessorIndex(this, layerIndex, fromTop);
		int otherMaxPredecessor = GetMaxPredecessorIndex(other, layerIndex, fromTop);
		int minSuccessor = GetMinSuccessorIndex(this, layerIndex, fromTop);
		int otherMinSuccessor = GetMinSuccessorIndex(other, layerIndex, fromTop);
		// The defaults of int.MaxValue and -1 keep these tests false when a side has no neighbours
		// that extend beyond the layer.
		if (minSuccessor < otherMaxPredecessor)
		{
			return -1;
		}
		if (otherMinSuccessor < maxPredecessor)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// A group that itself extends beyond the layer uses its own position. Otherwise it uses the
	/// largest position among its recorded predecessors that extend beyond the layer, or -1 when
	/// there are none.
	/// </summary>
	private static int GetMaxPredecessorIndex(GroupTreeNode cluster, int layerIndex, bool fromTop)
	{
		if (ExtendsBeyondLayer(cluster, layerIndex, fromTop))
		{
			return cluster.Q71s;
		}
		int result = -1;
		if (cluster.S7lg != null)
		{
			using HashSet<GroupTreeNode>.Enumerator enumerator = cluster.S7lg.CYQ();
			while (enumerator.MoveNext())
			{
				GroupTreeNode current = enumerator.Current;
				if (ExtendsBeyondLayer(current, layerIndex, fromTop))
				{
					result = Math.Max(result, current.Q71s);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Mirror of GetMaxPredecessorIndex. It uses the smallest position among successors that extend
	/// beyond the layer, or int.MaxValue when there are none.
	/// </summary>
	private static int GetMinSuccessorIndex(GroupTreeNode cluster, int layerIndex, bool fromTop)
	{
		if (ExtendsBeyondLayer(cluster, layerIndex, fromTop))
		{
			return cluster.Q71s;
		}
		int result = int.MaxValue;
		if (cluster.B7l2 != null)
		{
			using HashSet<GroupTreeNode>.Enumerator enumerator = cluster.B7l2.CYQ();
			while (enumerator.MoveNext())
			{
				GroupTreeNode current = enumerator.Current;
				if (ExtendsBeyondLayer(current, layerIndex, fromTop))
				{
					result = Math.Min(result, current.Q71s);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Post-order pass: each child is processed before it is read, so every group's span covers all
	/// of its descendants. Spans only widen, and a null bound takes the child's bound. This must
	/// run before t71Q or r71i size the per-layer lists.
	/// </summary>
	internal void M71G()
	{
		foreach (object item in members)
		{
			if (!(item is GroupTreeNode))
			{
				continue;
			}
			GroupTreeNode child = (GroupTreeNode)item;
			child.M71G();
			if (child.fromLayer != null && (fromLayer == null || child.fromLayer.Index < fromLayer.Index))
			{
				fromLayer = child.fromLayer;
			}
			if (child.D7lA != null && (D7lA == null || child.D7lA.Index < D7lA.Index))
			{
				D7lA = child.D7lA;
			}
			if (child.toLayer != null && (toLayer == null || child.toLayer.Index > toLayer.Index))
			{
				toLayer = child.toLayer;
			}
			if (child.I7lE != null && (I7lE == null || child.I7lE.Index > I7lE.Index))
			{
				I7lE = child.I7lE;
			}
		}
	}

	/// <summary>
	/// Allocates one empty list per spanned layer. The list for layer k sits at k - fromLayer.Index. For
	/// example, a span of 3..5 gives 3 lists, and layer 4 uses index 1.
	/// </summary>
	internal void t71Q()
	{
		if (fromLayer != null && toLayer != null)
		{
			int index = fromLayer.Index;
			int index2 = toLayer.Index;
			l71I = new ScoredList[index2 - index + 1];
			for (int i = index; i <= index2; i++)
			{
				l71I[i - index] = new ScoredList();
			}
		}
	}

	/// <summary>
	/// Allocates the per-layer lists and fills them from members. A node is added only to the list
	/// of its own layer, and only if it is still in a graph, is owned directly by this group
	/// according to helper, and lies within the span. A child group is added to every layer of its
	/// span; a span of 3..5 adds it to lists 3, 4 and 5.
	/// </summary>
	internal void r71i(HierarchicalLayoutContext context, GroupTreeRoot helper)
	{
		if (fromLayer == null || toLayer == null)
		{
			return;
		}
		int index = fromLayer.Index;
		int index2 = toLayer.Index;
		l71I = new ScoredList[index2 - index + 1];
		for (int i = index; i <= index2; i++)
		{
			l71I[i - index] = new ScoredList();
		}
		foreach (object item in members)
		{
			if (item is Node)
			{
				Node node = (Node)item;
				if (node.Graph != null && helper.y7Rc(node) == this)
				{
					int layer = context.GetNodeContext(node).Layer;
					if (fromLayer.Index <= layer && toLayer.Index >= layer)
					{
						i71j(layer).Add(node);
					}
				}
				continue;
			}
			GroupTreeNode child = (GroupTreeNode)item;
			// Children without a span are left out of the lists and are not filled themselves.
			if (child.fromLayer != null && child.toLayer != null)
			{
				child.r71i(context, helper);
				int index3 = child.fromLayer.Index;
				int index4 = child.toLayer.Index;
				for (int j = index3; j <= index4; j++)
				{
					i71j(j).Add(child);
				}
			}
		}
	}

	/// <summary>
	/// Computes weights for every group on this layer, then sorts the layer's lists by weight.
	/// Nodes use the weights array through their raw index, and groups use their averageWeight.
	/// </summary>
	internal void z71S(int layerIndex, float[] weights, IMapper<Node, bool> relevantNodes, HierarchicalLayoutContext context, bool downward)
	{
		WeightComparer weightComparer = new WeightComparer();
		weightComparer.Weights = weights;
		ComputeWeights(layerIndex, weightComparer.Weights, relevantNodes, downward);
		groupingSupport.graph.Call_resetChanges();
		Comparison<object> comparison = weightComparer.Compare;
		System.Collections.Generic.IComparer<object> comparer = W3.IEnumerableExtensions.CreateComparer(comparison);
		SortLayer(layerIndex, comparer, context);
	}

	/// <summary>
	/// Sorts this list and each child's list for the layer. It then moves a GroupBegin node to the
	/// front and a GroupEnd node to the back, so the borders enclose the content whatever the
	/// weights are. Q71v relies on this order: it reads the begin node when it reaches GroupEnd.
	/// </summary>
	private void SortLayer(int layerIndex, System.Collections.Generic.IComparer<object> comparer, HierarchicalLayoutContext context)
	{
		YList<object> yList = i71j(layerIndex);
		yList.Sort(comparer);
		ListCell<object> beginCell = null;
		ListCell<object> endCell = null;
		ListCell<object> listCell = yList.FirstCell;
		while (listCell != null)
		{
			object info = listCell.Info;
			if (info is GroupTreeNode)
			{
				((GroupTreeNode)info).SortLayer(layerIndex, comparer, context);
			}
			else
			{
				Node node = (Node)info;
				HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
				if (type == HierarchicalLayoutNodeType.GroupBegin)
				{
					beginCell = listCell;
				}
				else if (type == HierarchicalLayoutNodeType.GroupEnd)
				{
					endCell = listCell;
				}
			}
			listCell = listCell.Next;
		}
		if (beginCell != null && beginCell != yList.FirstCell)
		{
			yList.RemoveCell(beginCell);
			yList.InsertCellBefore(beginCell, yList.FirstCell);
		}
		if (endCell != null && endCell != yList.LastCell)
		{
			yList.RemoveCell(endCell);
			yList.InsertCellAfter(endCell, yList.LastCell);
		}
	}

	/// <summary>
	/// Precondition: fromLayer is set, the lists exist, and layerIndex lies within the span. Otherwise
	/// the array index is out of range.
	/// </summary>
	internal ScoredList i71j(int layerIndex)
	{
		return l71I[layerIndex - fromLayer.Index];
	}

	private void ComputeWeights(int layerIndex, float[] weights, IMapper<Node, bool> relevantNodes, bool downward)
	{
		// All accumulators are reset, so each call reflects only this layer.
		Q71h = (f71V = (t71f = 0f));
		M71p = (M71F = (c710 = 0));
		foreach (object item in i71j(layerIndex))
		{
			if (item is GroupTreeNode)
			{
				GroupTreeNode child = (GroupTreeNode)item;
				child.ComputeWeights(layerIndex, weights, relevantNodes, downward);
				// With alternative bounds, the children are still computed, because their own
				// averages are needed, but they add nothing to this group's totals.
				if (t7lu)
				{
					continue;
				}
				Q71h += child.Q71h;
				M71p += child.M71p;
				f71V += child.f71V;
				M71F += child.M71F;
				t71f += child.t71f;
				c710 += child.c710;
				continue;
			}
			Node node = (Node)item;
			HierarchicalLayoutNodeType type = groupingSupport.context.GetNodeContext(node).Type;
			if (t7lu && type != HierarchicalLayoutNodeType.GroupBegin && type != HierarchicalLayoutNodeType.GroupEnd)
			{
				continue;
			}
			// Nodes that relevantNodes marks false only count toward M71F and f71V, and are left
			// out of every other total.
			if (relevantNodes != null && !relevantNodes[node])
			{
				M71F++;
				f71V += weights[node.GetRawIndex()];
				continue;
			}
			// downward counts nodes with incoming edges, and upward counts nodes with outgoing
			// edges.
			if (downward && node.InDegree > 0 || !downward && node.OutDegree > 0)
			{
				M71p++;
				Q71h += weights[node.GetRawIndex()];
			}
			c710++;
			t71f += weights[node.GetRawIndex()];
		}
		// The average prefers the nodes marked false, then connected nodes, then all nodes.
		// Example: two connected relevant nodes with weights 2 and 4 and an unconnected one with
		// weight 9 give M71F = 0 and M71p = 2, so the average is 6 / 2 = 3.
		if (M71F > 0)
		{
			averageWeight = f71V / (float)M71F;
		}
		else if (M71p > 0)
		{
			averageWeight = Q71h / (float)M71p;
		}
		else if (c710 > 0)
		{
			averageWeight = t71f / (float)c710;
		}
		else
		{
			averageWeight = 0f;
		}
	}

	/// <summary>
	/// Walks this group's list for the layer alongside the layer's node list. cell points at the
	/// next layer node. Each plain node advances cell by one, so the two lists must hold the nodes
	/// in the same order. For each child, it inserts a GroupBegin node before cell, recurses,
	/// inserts a GroupEnd node, and adds both nodes to the ends of the child's list. It returns the
	/// cell that follows this group's content.
	/// </summary>
	internal ListCell<Node> o71J(HierarchicalLayoutLayer layer, ListCell<Node> cell, HierarchicalLayoutContext context, GroupTreeRoot helper)
	{
		if (fromLayer == null || fromLayer.Index > layer.Index || toLayer == null || toLayer.Index < layer.Index)
		{
			return cell;
		}
		YList<Node> yList = layer.Nodes;
		YList<object> yList2 = i71j(layer.Index);
		bool createBorders = true;
		// When this list already starts with GroupBegin and ends with GroupEnd, no new border
		// nodes are created for the children and only the recursion runs.
		if (yList2.Count > 1 && yList2.First is Node && yList2.Last is Node)
		{
			HierarchicalLayoutNodeContext nodeContext = helper.I7RB.GetNodeContext((Node)yList2.First);
			HierarchicalLayoutNodeContext nodeContext2 = helper.I7RB.GetNodeContext((Node)yList2.Last);
			if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin && nodeContext2.Type == HierarchicalLayoutNodeType.GroupEnd)
			{
				createBorders = false;
			}
		}
		ItemFactory itemFactory = context.ItemFactory;
		ListCell<object> listCell = yList2.FirstCell;
		while (listCell != null)
		{
			object info = listCell.Info;
			if (info is GroupTreeNode)
			{
				GroupTreeNode child = (GroupTreeNode)info;
				if (createBorders)
				{
					Node beginNode = itemFactory.CreateGroupBorderNode(child.graphNode, layer, HierarchicalLayoutNodeType.GroupBegin);
					yList.InsertBefore(beginNode, cell);
					cell = child.o71J(layer, cell, context, helper);
					Node endNode = itemFactory.CreateGroupBorderNode(child.graphNode, layer, HierarchicalLayoutNodeType.GroupEnd);
					// A null cell means the layer has no nodes left, so the end border is appended
					// instead.
					if (cell != null)
					{
						yList.InsertBefore(endNode, cell);
					}
					else
					{
						yList.AddLast(endNode);
					}
					child.i71j(layer.Index).AddFirst(beginNode);
					child.i71j(layer.Index).AddLast(endNode);
				}
				else
				{
					cell = child.o71J(layer, cell, context, helper);
				}
			}
			else
			{
				cell = cell.Next;
			}
			listCell = listCell.Next;
		}
		return cell;
	}

	/// <summary>
	/// Removes every GroupBegin and GroupEnd node from members, memberSet and all per-layer lists,
	/// recursing into child groups. This removes the kind of nodes that o71J inserts.
	/// </summary>
	public void H71T(HierarchicalLayoutContext context)
	{
		ListCell<object> listCell = members.FirstCell;
		while (listCell != null)
		{
			object info = listCell.Info;
			if (info is Node)
			{
				Node node = (Node)info;
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
				{
					members.RemoveCell(listCell);
					memberSet.sYx(info);
				}
			}
			else
			{
				((GroupTreeNode)info).H71T(context);
			}
			listCell = listCell.Next;
		}
		if (l71I == null)
		{
			return;
		}
		for (int i = 0; i < l71I.Length; i++)
		{
			YList<object> yList = l71I[i];
			ListCell<object> listCell2 = yList.FirstCell;
			while (listCell2 != null)
			{
				if (listCell2.Info is Node)
				{
					Node node2 = (Node)listCell2.Info;
					HierarchicalLayoutNodeContext nodeContext2 = context.GetNodeContext(node2);
					if (nodeContext2.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext2.Type == HierarchicalLayoutNodeType.GroupEnd)
					{
						yList.RemoveCell(listCell2);
					}
				}
				listCell2 = listCell2.Next;
			}
		}
	}

	/// <summary>
	/// Registers ordering constraints for this group's top segment (when top is set and the layer
	/// is D7lA) or its bottom segment (when the layer is I7lE). Children are processed first and
	/// their segment data is collected, so that when GroupEnd is reached this group's segment can
	/// be kept clear of its children. Argument order is mirrored between top and bottom.
	/// </summary>
	public void Q71v(SelfLoopSegmentPlacer constraints, HierarchicalLayoutLayer layer, bool top, double offset)
	{
		HierarchicalLayoutContext context = groupingSupport.context;
		LayoutGraph graph = groupingSupport.graph;
		bool useInsets = NodeMarginSupport.HasMargins(graph);
		ScoredList y7oI = i71j(layer.Index);
		Node beginNode = null;
		YList<SelfLoopSegmentPlacer.SegmentData> childBounds = new YList<SelfLoopSegmentPlacer.SegmentData>();
		ListCell<object> listCell = y7oI.FirstCell;
		while (listCell != null)
		{
			object info = listCell.Info;
			if (info is GroupTreeNode)
			{
				GroupTreeNode child = (GroupTreeNode)info;
				child.Q71v(constraints, layer, top, offset);
				if (top && D7lA == layer)
				{
					constraints.N7Qc(this, child, 2);
					childBounds.Add(constraints.GetSegmentData(child));
				}
				else if (!top && I7lE == layer)
				{
					constraints.N7Qc(child, this, 2);
					childBounds.Add(constraints.GetSegmentData(child));
				}
			}
			else
			{
				Node node = (Node)info;
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				RecursiveEdgeSupport v7Hm = RecursiveEdgeSupport.GetInstance(graph);
				// Recursive-edge handling applies only when the graph has a RecursiveEdgeSupport
				// instance and its j7Hc call returns true.
				bool hasConstraints = v7Hm != null && v7Hm.j7Hc();
				if (top && D7lA == layer)
				{
					if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
					{
						beginNode = node;
						if (hasConstraints)
						{
							ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
							while (edgeCell != null)
							{
								Edge edge = edgeCell.Info;
								Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
								if (v7Hm.E7Ht(associatedEdge) && !InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(edge, cluster, 1);
								}
								edgeCell = edgeCell.Next;
							}
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
					{
						// The segment runs from the right edge of the begin border to the left
						// edge of the end border. A GroupBegin node must come earlier in the list,
						// which SortLayer ensures.
						double left = beginNode.Layout.X + beginNode.Layout.Width;
						double right = node.Layout.X;
						Node associatedNode = nodeContext.AssociatedNode;
						InsetsD insets = groupingSupport.GetGroupPadding(associatedNode);
						double borderDistance = GetBorderDistance(associatedNode, context, top);
						InsetsD? extraInsets = GroupingSupport.GetGroupInsets(nodeContext, context);
						SelfLoopSegmentPlacer.SegmentData kynP = ((!useInsets) ? constraints.o7Qv(this, 0.0, borderDistance, insets.Top, left, !top, right, !top) : constraints.l7QH(this, 0.0, borderDistance, insets.Top, extraInsets.Value.Top, 0.0, left - extraInsets.Value.Left, !top, right + extraInsets.Value.Right, !top, false, 0.0));
						// The top limit is the lowest of three values. Example: border Y values
						// 100 and 104 with offset -10 give 90. If GetMinValue gives 95 and the top
						// padding is 5, that also gives 90. A child with Dynp 92 and vynb 3 gives
						// 92 - max(3, 5) = 87, so the limit becomes 87.
						kynP.Dynp = Math.Min(beginNode.Layout.Y, node.Layout.Y) + offset;
						kynP.Dynp = Math.Min(kynP.Dynp, constraints.k7ik().GetMinValue(left, right) - insets.Top);
						foreach (SelfLoopSegmentPlacer.SegmentData item in childBounds)
						{
							double limit = item.Dynp - Math.Max(item.vynb, insets.Top);
							kynP.Dynp = Math.Min(kynP.Dynp, limit);
						}
						if (hasConstraints)
						{
							ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
							while (edgeCell != null)
							{
								Edge edge = edgeCell.Info;
								Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
								if (v7Hm.E7Ht(associatedEdge) && !InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(edge, cluster, 1);
								}
								edgeCell = edgeCell.Next;
							}
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
					{
						// Edges that recursive-edge support does not handle are still constrained
						// against this group: the edge before the group at the top, and the group
						// before the edge at the bottom.
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (hasConstraints && v7Hm.E7Ht(associatedEdge))
							{
								if (!InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(edge, cluster, 1);
								}
							}
							else
							{
								constraints.N7Qc(edge, this, 1);
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Node opposite = edge.Opposite(node);
							HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (v7Hm.E7Ht(associatedEdge))
							{
								// Edges whose category is not x7Kr and whose partner is not a
								// bend, or edges that leave the bend's group, get full
								// constraints. An x7Kr edge between bends of the same group is
								// only constrained against that group.
								if ((v7Hm.S7Hq(associatedEdge) != EdgeCategory.x7Kr && oppositeContext.Type != HierarchicalLayoutNodeType.RecursiveEdgeBend) || oppositeContext.GroupNode != nodeContext.GroupNode)
								{
									AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, true);
								}
								else if (v7Hm.S7Hq(associatedEdge) == EdgeCategory.x7Kr)
								{
									GroupTreeNode cluster = groupingSupport.GetGroupData(oppositeContext.GroupNode);
									constraints.N7Qc(cluster, edge, 1);
								}
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.SameLayerCenterNode & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Node opposite = edge.Opposite(node);
							if (context.GetNodeContext(opposite).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
							{
								AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, true);
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.Regular & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (v7Hm.E7Ht(associatedEdge))
							{
								Node opposite = edge.Opposite(node);
								HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
								if (oppositeContext.Type != HierarchicalLayoutNodeType.RecursiveEdgeBend || oppositeContext.GroupNode != nodeContext.GroupNode)
								{
									AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, true);
								}
							}
							edgeCell = edgeCell.Next;
						}
					}
				}
				else if (!top && I7lE == layer)
				{
					if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
					{
						beginNode = node;
						if (hasConstraints)
						{
							ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
							while (edgeCell != null)
							{
								Edge edge = edgeCell.Info;
								Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
								if (v7Hm.E7Ht(associatedEdge) && !InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(cluster, edge, 1);
								}
								edgeCell = edgeCell.Next;
							}
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
					{
						double left = beginNode.Layout.X + beginNode.Layout.Width;
						double right = node.Layout.X;
						Node associatedNode = nodeContext.AssociatedNode;
						InsetsD insets = groupingSupport.GetGroupPadding(associatedNode);
						double borderDistance = GetBorderDistance(associatedNode, context, top);
						InsetsD? extraInsets = GroupingSupport.GetGroupInsets(nodeContext, context);
						// The bottom case mirrors the top case, but Dynp becomes fynV and minima
						// become maxima.
						SelfLoopSegmentPlacer.SegmentData kynP = ((!useInsets) ? constraints.o7Qv(this, 0.0, insets.Bottom, borderDistance, left, !top, right, !top) : constraints.l7QH(this, 0.0, insets.Bottom, borderDistance, 0.0, extraInsets.Value.Bottom, left - extraInsets.Value.Left, !top, right + extraInsets.Value.Right, !top, false, 0.0));
						IMapper<Node, SizeD?> itemData = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
						if (itemData != null)
						{
							SizeD? sizeD = itemData[graphNode];
							// A minimum group height, when one is given, is added to D7l1.
							// Example: D7l1 = 200 and a minimum height of 50 give fynV = 250
							// before it is raised by the range maximum and the children.
							kynP.fynV = ((!sizeD.HasValue) ? D7l1 : (D7l1 + sizeD.Value.Height));
						}
						else
						{
							kynP.fynV = D7l1;
						}
						kynP.fynV = Math.Max(kynP.fynV, constraints.m7iF().GetMaxValue(left, right) + insets.Bottom);
						foreach (SelfLoopSegmentPlacer.SegmentData item2 in childBounds)
						{
							double val = item2.fynV + Math.Max(item2.Uyna, insets.Bottom);
							kynP.fynV = Math.Max(kynP.fynV, val);
						}
						if (hasConstraints)
						{
							ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
							while (edgeCell != null)
							{
								Edge edge = edgeCell.Info;
								Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
								if (v7Hm.E7Ht(associatedEdge) && !InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(cluster, edge, 1);
								}
								edgeCell = edgeCell.Next;
							}
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (hasConstraints && v7Hm.E7Ht(associatedEdge))
							{
								if (!InSameGroup(edge.Source, edge.Target, context))
								{
									GroupTreeNode cluster = v7Hm.O7HG(edge, edge.Source == node, context);
									constraints.N7Qc(cluster, edge, 1);
								}
							}
							else
							{
								constraints.N7Qc(this, edge, 1);
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Node opposite = edge.Opposite(node);
							HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (v7Hm.E7Ht(associatedEdge))
							{
								if ((v7Hm.S7Hq(associatedEdge) != EdgeCategory.x7Kr && oppositeContext.Type != HierarchicalLayoutNodeType.RecursiveEdgeBend) || oppositeContext.GroupNode != nodeContext.GroupNode)
								{
									AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, false);
								}
								else if (v7Hm.S7Hq(associatedEdge) == EdgeCategory.x7Kr)
								{
									GroupTreeNode cluster = groupingSupport.GetGroupData(oppositeContext.GroupNode);
									constraints.N7Qc(edge, cluster, 1);
								}
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.SameLayerCenterNode & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Node opposite = edge.Opposite(node);
							if (context.GetNodeContext(opposite).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
							{
								AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, false);
							}
							edgeCell = edgeCell.Next;
						}
					}
					else if (nodeContext.Type == HierarchicalLayoutNodeType.Regular & hasConstraints)
					{
						ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell;
						while (edgeCell != null)
						{
							Edge edge = edgeCell.Info;
							Edge associatedEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
							if (v7Hm.E7Ht(associatedEdge))
							{
								Node opposite = edge.Opposite(node);
								HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
								if (oppositeContext.Type != HierarchicalLayoutNodeType.RecursiveEdgeBend || oppositeContext.GroupNode != nodeContext.GroupNode)
								{
									AddSameLayerEdgeConstraints(constraints, context, v7Hm, edge, false);
								}
							}
							edgeCell = edgeCell.Next;
						}
					}
				}
			}
			listCell = listCell.Next;
		}
	}

	/// <summary>
	/// For an edge that joins different groups, constrains the edge against each end's cluster and
	/// against each cluster's parent, on opposite sides. At the top, the edge comes before both
	/// clusters, and the parents come before the edge. At the bottom, both directions are reversed.
	/// Parents are added only for clusters that are not null.
	/// </summary>
	private void AddSameLayerEdgeConstraints(SelfLoopSegmentPlacer constraints, HierarchicalLayoutContext context, RecursiveEdgeSupport helper, Edge edge, bool top)
	{
		if (InSameGroup(edge.Source, edge.Target, context))
		{
			return;
		}
		GroupTreeNode sourceCluster = helper.O7HG(edge, true, context);
		GroupTreeNode targetCluster = helper.O7HG(edge, false, context);
		if (top)
		{
			constraints.N7Qc(edge, sourceCluster, 1);
			constraints.N7Qc(edge, targetCluster, 1);
		}
		else
		{
			constraints.N7Qc(sourceCluster, edge, 1);
			constraints.N7Qc(targetCluster, edge, 1);
		}
		if (sourceCluster != null)
		{
			GroupTreeNode sourceParent = sourceCluster.parentTreeNode;
			if (top)
			{
				constraints.N7Qc(sourceParent, edge, 1);
			}
			else
			{
				constraints.N7Qc(edge, sourceParent, 1);
			}
		}
		if (targetCluster == null)
		{
			return;
		}
		GroupTreeNode targetParent = targetCluster.parentTreeNode;
		if (top)
		{
			constraints.N7Qc(targetParent, edge, 1);
			return;
		}
		constraints.N7Qc(edge, targetParent, 1);
	}

	/// <summary>
	/// A proxy or border node does not count as sharing a group with a node for which IsDescendant holds
	/// against the proxy's group node.
	/// </summary>
	private bool InSameGroup(Node source, Node target, HierarchicalLayoutContext context)
	{
		HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(source);
		if ((nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd) && groupingSupport.IsDescendant(target, nodeContext.GroupNode))
		{
			return false;
		}
		HierarchicalLayoutNodeContext nodeContext2 = context.GetNodeContext(target);
		if ((nodeContext2.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || nodeContext2.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext2.Type == HierarchicalLayoutNodeType.GroupEnd) && groupingSupport.IsDescendant(source, nodeContext2.GroupNode))
		{
			return false;
		}
		// Otherwise, the nodes share a group only when both direct groups map to the same
		// GroupTreeNode. A shared ancestor further up does not count.
		GroupTreeNode sourceCluster = groupingSupport.GetGroupData(context.GetNodeContext(source).GroupNode);
		GroupTreeNode targetCluster = groupingSupport.GetGroupData(context.GetNodeContext(target).GroupNode);
		if (sourceCluster.Equals(targetCluster))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Starts from the larger of the group's descriptor minimum distance (0 when there is no
	/// descriptor) and the grouping minimum. When grouping is enabled, it raises that value to the
	/// matching minimum segment length of each same-layer edge at a ProxyForEdgeAtGroup node in the
	/// top or bottom layer.
	/// </summary>
	private double GetBorderDistance(Node groupNode, HierarchicalLayoutContext context, bool top)
	{
		double distance = Math.Max(context.GetNodeContext(groupNode).NodeDescriptor?.MinimumDistance ?? 0.0, groupingSupport.MinimumDistance);
		double extraDistance;
		if (groupingSupport.IsEnabled())
		{
			extraDistance = 0.0;
			foreach (object item in i71j(top ? D7lA.Index : I7lE.Index))
			{
				if (!(item is Node))
				{
					continue;
				}
				Node node = (Node)item;
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
				{
					continue;
				}
				ListCell<Edge> listCell = nodeContext.FirstSameLayerEdgeCell;
				while (listCell != null)
				{
					Edge info = listCell.Info;
					HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(info);
					HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
					if (edgeContext.UpperSameLayerEdge == top)
					{
						// The first segment length applies when the proxy is the edge's source and
						// the edge is not reversed, or when it is the target and the edge is
						// reversed. In the other cases the last segment length applies.
						if (node == info.Source != edgeContext.Reversed)
						{
							distance = Math.Max(distance, edgeDescriptor.MinimumFirstSegmentLength);
						}
						else
						{
							distance = Math.Max(distance, edgeDescriptor.MinimumLastSegmentLength);
						}
					}
					listCell = listCell.Next;
				}
			}
		}
		else
		{
			extraDistance = 0.0;
		}
		return Math.Max(distance, extraDistance);
	}

	/// <summary>
	/// Returns the members list itself, so changes made through it do not update memberSet.
	/// </summary>
	public System.Collections.Generic.ICollection<object> G71b()
	{
		return members;
	}

	private int CompareProxyPositions(Node first, Node second)
	{
		return W3.IEnumerableExtensions.Compare(r7lx[first], r7lx[second]);
	}

	/// <summary>
	/// Orders entries by ascending weight. A pair involving NaN compares as equal, because NaN is
	/// neither less than nor greater than any value.
	/// </summary>
	private sealed class WeightComparer
	{
		public float[] Weights;

		public WeightComparer()
		{
		}

		internal int Compare(object first, object second)
		{
			float firstWeight = ((first is GroupTreeNode firstCluster) ? firstCluster.averageWeight : Weights[((Node)first).GetRawIndex()]);
			float secondWeight = ((second is GroupTreeNode secondCluster) ? secondCluster.averageWeight : Weights[((Node)second).GetRawIndex()]);
			if (!(firstWeight < secondWeight))
			{
				if (!(firstWeight > secondWeight))
				{
					return 0;
				}
				return 1;
			}
			return -1;
		}
	}
}

/// <summary>
/// The root of the group tree: it holds every top-level node and group and indexes all groups by
/// their group node.
/// </summary>
internal partial class GroupTreeRoot : GroupTreeNode
{
	/// <summary>
	/// Every group in graph order. B7RZ reports whether there are any.
	/// </summary>
	internal readonly List<GroupTreeNode> W7R4 = new List<GroupTreeNode>();
	/// <summary>
	/// Looks up the GroupTreeNode for a group node. Plain nodes have no entry.
	/// </summary>
	internal readonly IMapper<Node, GroupTreeNode> G7RC = Mappers.CreateMapper<Node, GroupTreeNode>();
	/// <summary>
	/// The layout context that o71J reads through helper to check border node types.
	/// </summary>
	internal readonly HierarchicalLayoutContext I7RB;
	/// <summary>
	/// The direct owner of every graph node, group nodes included, as y7Rc returns it.
	/// </summary>
	private readonly Dictionary<Node, GroupTreeNode> owners = new Dictionary<Node, GroupTreeNode>();

	internal GroupTreeRoot(GroupingSupport owner, LayoutGraph graph, HierarchicalLayoutContext context) : base(owner, null)
	{
		I7RB = context;
		LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
		// The first pass creates every group before any parent lookup, so the second pass finds a
		// node's parent group no matter how the nodes are ordered.
		foreach (Node node in graph.Nodes)
		{
			if (grouping.IsGroupNode(node))
			{
				GroupTreeNode group = new GroupTreeNode(owner, node);
				G7RC[node] = group;
				W7R4.Add(group);
			}
		}
		foreach (Node node in graph.Nodes)
		{
			Node parent = grouping.GetParent(node);
			// A node with no parent, or with a parent that has no GroupTreeNode, is attached to
			// the root.
			GroupTreeNode parentGroup = (parent != null ? G7RC[parent] : null) ?? this;
			owners[node] = parentGroup;
			GroupTreeNode group = G7RC[node];
			if (group != null)
			{
				group.parentTreeNode = parentGroup;
				parentGroup.AddMember(group);
			}
			else
			{
				parentGroup.AddMember(node);
			}
		}
	}

	/// <summary>The group that directly holds the node; the root for top-level nodes.</summary>
	internal GroupTreeNode y7Rc(Node node)
	{
		return owners.TryGetValue(node, out GroupTreeNode group) ? group : this;
	}

	/// <summary>
	/// True when the graph has at least one group node.
	/// </summary>
	internal bool B7RZ()
	{
		return W7R4.Count > 0;
	}
}
