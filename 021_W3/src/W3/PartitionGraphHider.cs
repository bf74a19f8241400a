namespace W3
{
	using System.Collections.Generic;
	using zaldaNia.Annotations;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;
	
	/// <summary>
	/// Hides and restores whole partitions of a layout graph. Nodes are grouped once by the given
	/// mapper, and hidden nodes and edges are kept so that they can be reinserted later.
	/// </summary>
	internal class PartitionGraphHider<TPartition>
	{
		private readonly IList<Edge> hiddenEdges; // contains all edges marked as deleted
		
		// list of the deleted nodes marked as such
		private readonly IList<Node> hiddenNodes;
		
		// maps each node to its partition
		private IMapper<Node, TPartition> partitionIds;
		
		// Contains the nodes, inner edges and cross edges for each partition.
		private IDictionary<object, PartitionData> partitions;
		// layout graph
		private readonly LayoutGraph graph;
		
		public PartitionGraphHider([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, TPartition> partitionId)
		{
			this.graph = graph;
			hiddenEdges = new List<Edge>(graph.Edges.Count);
			hiddenNodes = new List<Node>(graph.Nodes.Count);
			Initialize(partitionId);
		}
		
		public void Initialize([NotNull] IMapper<Node, TPartition> partitionId)
		{
			partitions = new Myk<object, PartitionData>();
			partitionIds = partitionId;
			// iterate over all nodes
			foreach (Node node in Graph.Nodes)
			{
				// get the partitions group id
				object group = partitionId[node];
				// A null partition id cannot serve as a dictionary key, so a private sentinel
				// object stands for it here and in every other lookup.
				PartitionData partition = partitions[group ?? NullPartitionKey];
				if (partition == null)
				{
					// no data for the partition id -> create data for group id
					partition = new PartitionData();
					partitions[group ?? NullPartitionKey] = partition;
				}
				// mark node as in_p
				partition.Nodes.Add(node);
				// get all incoming edges for node
				for (Edge ed = node.FirstInEdge; ed != null; ed = ed.NextLinked)
				{
					// Only the incoming edges of a node can be cross edges here. Inner edges are
					// added once, from the source side, in the outgoing loop, so they never appear
					// twice.
					object sourceGroup = partitionId[ed.Source];
					// if the edge is a cross edge...
					if (sourceGroup != group)
					{
						// The reference test above settles the common case quickly. Equals is only
						// consulted when the references differ, and it is called on the non-null
						// group.
						if (sourceGroup == null || !sourceGroup.Equals(group))
						{
							// ...mark as cross edge
							partition.CrossEdges.Add(ed);
						}
					}
				}
				// get all outgoing edges for nodes
				for (Edge ed = node.FirstOutEdge; ed != null; ed = ed.Next)
				{
					object targetGroup = partitionId[ed.Target];
					// mark all edges with source and target node in subgraph as in_p
					if (targetGroup == group || targetGroup != null && targetGroup.Equals(group))
					{
						// Both ends of this edge lie in the same partition. An edge from a node to
						// itself also lands here, once.
						partition.InnerEdges.Add(ed);
					}
					else
					{
						// if the edge is a cross edge...
						partition.CrossEdges.Add(ed);
					}
				}
			}
		}
		// We can mark edges as inner or cross edges in the beginning,
		// because we only remove inner nodes, thus edges can only become
		// cross edges because of removed nodes. Inner edges will keep their
		// characteristics.
		
		// Removes the nodes of a specific partition from a layout graph,
		// This makes them "invisible" to subsequent algorithms.
		// The removed nodes and edges are stored so that they can be reinserted later.
		public void HidePartition([CanBeNull] object partitionId)
		{
			// Nodes are hidden from the last to the first. If the partition id is unknown, nothing
			// happens.
			PartitionData part = partitions[partitionId ?? NullPartitionKey];
			if (part != null)
			{
				for (int i = part.Nodes.Count - 1; i >= 0; i--)
				{
					var n = part.Nodes[i];
					HideNode(n);
				}
			}
		}

		
		// Restores the previously deleted nodes and edges into the layout graph.
		public void RestorePartition([CanBeNull] object partitionId)
		{
			// Unknown partition ids are ignored. Nodes must come back before any edges, because an
			// edge can only be reinserted once both of its ends are in the graph again.
			PartitionData part = partitions[partitionId ?? NullPartitionKey];
			if (part != null)
			{
				// Do the following steps in _exactly_ this order!
				// 1. re-insert nodes
				for (int i = part.Nodes.Count - 1; i >= 0; i--)
				{
					var v = part.Nodes[i];
					// This check keeps a node that is already in the graph from being reinserted a
					// second time.
					if (!Graph.Contains(v))
					{
						ReinsertNode(v);
					}
				}
				
				// 2. re-insert inner edges
				for (int i = part.InnerEdges.Count - 1; i >= 0; i--)
				{
					var e = part.InnerEdges[i];
					if (!Graph.Contains(e))
					{
						ReinsertEdge(e);
					}
				}
				
				// 3. re-insert cross edges whose end nodes are both in the graph
				for (int i = part.CrossEdges.Count - 1; i >= 0; i--)
				{
					var e = part.CrossEdges[i];
					// A cross edge comes back only when the partition at its other end is visible
					// too. Otherwise it stays hidden until a later restore makes both ends
					// visible.
					if (Graph.Contains(e.Source) && Graph.Contains(e.Target) && !Graph.Contains(e))
					{
						ReinsertEdge(e);
					}
				}
			}
		}
		
		// Remove all nodes except those of the given partition from a layout graph.
		// Removed nodes and edges are stored to be reinserted with a call to <see cref="ReinsertAll"/>.
		public void HideAllExcept([CanBeNull] object partitionId)
		{
			// This hides every node outside the partition, and with them all of their edges,
			// including the cross edges into the kept partition.
			foreach (Node node in Graph.Nodes)
			{
				object group = partitionIds[node];
				if (group != partitionId)
				{
					if (partitionId == null || !partitionId.Equals(group))
					{
						HideNode(node);
					}
				}
			}
			
			// The kept partition's own nodes and inner edges are reinserted in case an earlier
			// hide removed them. Its cross edges stay hidden, because every other partition is now
			// hidden.
			PartitionData part = partitions[partitionId ?? NullPartitionKey];
			if (part != null)
			{
				for (int i = part.Nodes.Count - 1; i >= 0; i--)
				{
					var v = part.Nodes[i];
					if (!Graph.Contains(v))
					{
						ReinsertNode(v);
					}
				}
				
				for (int i = part.InnerEdges.Count - 1; i >= 0; i--)
				{
					var e = part.InnerEdges[i];
					if (!Graph.Contains(e))
					{
						ReinsertEdge(e);
					}
				}
			}
		}
		
		public void HideAll()
		{
			foreach (Node node in Graph.Nodes)
			{
				HideNode(node);
			}
		}

		
		// Restores the deleted nodes and edges into the layout graph.
		public void ReinsertAll()
		{
			// Nodes go back before edges so that every edge finds both of its end nodes in the
			// graph.
			ReinsertNodes();
			ReinsertEdges();
		}
		
		private void ReinsertNodes()
		{
			// reinsert nodes
			for (int i = hiddenNodes.Count - 1; i >= 0; i--)
			{
				var v = hiddenNodes[i];
				if (!Graph.Contains(v))
				{
					ReinsertNode(v);
				}
			}
			// Once the lists are cleared, a later ReinsertAll only restores what was hidden after
			// this call.
			hiddenNodes.Clear();
		}
		
		private void ReinsertEdges()
		{
			// reinsert edges
			for (int i = hiddenEdges.Count - 1; i >= 0; i--)
			{
				var e = hiddenEdges[i];
				if (!Graph.Contains(e))
				{
					ReinsertEdge(e);
				}
			}
			
			hiddenEdges.Clear();
		}
		
		
		/// <summary>
		/// Nodes that are already hidden are skipped, so hiding a node twice never records it
		/// twice.
		/// </summary>
		private void HideNode([NotNull] Node v)
		{
			if (!Graph.Contains(v))
			{
				return;
			}
			// remove all inedges
			Edge ed = v.FirstInEdge;
			while (ed != null)
			{
				Edge e = ed;
				// The next edge is fetched before the current edge is removed, because removing it
				// detaches it from the node's edge list.
				ed = ed.NextLinked;
				hiddenEdges.Add(e);
				Graph.Remove(e);
			}
			
			// remove all outedges
			ed = v.FirstOutEdge;
			while (ed != null)
			{
				Edge e = ed;
				ed = ed.Next;
				hiddenEdges.Add(e);
				Graph.Remove(e);
			}
			
			hiddenNodes.Add(v);
			// The node is removed only after all of its edges, so every edge can later be
			// reinserted after the node.
			Graph.Remove(v);
		}
		#region Nested Types
		
		
		internal sealed class PartitionData
		{
			// saves the entered nodes
			internal IList<Node> Nodes = new List<Node>(32);
			// saves the entered edges with source and target node in this partition
			internal IList<Edge> InnerEdges = new List<Edge>(32);
			// saves the entered cross edges: one node is a member of the
			// subgraph the other not
			internal IList<Edge> CrossEdges = new List<Edge>(16);
			
			public PartitionData()
			{
			}
		}
		
		#endregion
		
		#region Properties
		
		[NotNull]
		public LayoutGraph Graph
		{
			get
			{
				return graph;
			}
		}

		#endregion
		
		#region Methods
		
		private void ReinsertEdge([NotNull] Edge e)
		{
			Graph.Reinsert(e);
		}
		
		private void ReinsertNode([NotNull] Node v)
		{
			Graph.Reinsert(v);
		}
		
		#endregion
		/// <summary>
		/// This sentinel is the key used for nodes whose partition id is null.
		/// </summary>
		private static readonly object NullPartitionKey = new object();
		
	}

	/// <summary>
	/// Collects, for each group, the edges that cross that group's boundary. An edge is kept at
	/// every nesting level it leaves, up to the lowest group that contains both of its ends.
	/// </summary>
	internal sealed class GroupCrossEdges
	{
		// sources/targets of edges that are hidden in combination with smallest enclosing group.
		private YList<Edge> topLevelOutgoing = null;
		
		// sources/targets of edges that are hidden in combination with smallest enclosing group.
		private YList<Edge> topLevelIncoming = null;
		
		// maps groups to sources/targets of edges that
		// are hidden in combination with the group.
		private readonly Dictionary<Node, YList<Edge>> outgoingByGroup = new Dictionary<Node, YList<Edge>>();
		
		// maps groups to sources/targets of edges that
		// are hidden in combination with the group.
		private readonly Dictionary<Node, YList<Edge>> incomingByGroup = new Dictionary<Node, YList<Edge>>();
		
		public GroupCrossEdges([NotNull] LayoutGraphGrouping groupingSupport)
		{
			// A null node stands for the top level. Its result is kept apart from the per-group
			// maps.
			Collect(null, groupingSupport);
		}
		
		private void Collect(Node node, LayoutGraphGrouping grouping)
		{
			// get the nodes of the group we have to traverse
			ILinkedItemEnumerable<Node> childs = grouping.GetChildren(node);
			
			// stop traversing this graph because we reached a leaf node
			if (CollectionUtil.IsEmpty<Node>(childs))
			{
				return;
			}
			
			// will contain the incoming cross edges
			DefaultingHashMap<Edge, ListCell<Edge>> incoming = new DefaultingHashMap<Edge, ListCell<Edge>>();
			
			// will contain the outgoing cross edges
			DefaultingHashMap<Edge, ListCell<Edge>> outgoing = new DefaultingHashMap<Edge, ListCell<Edge>>();
			
			// list for incoming egdes and pointing to them with cells (needed for removing)
			YList<Edge> incomingEdges = new YList<Edge>();
			
			// list for outgoing edges and pointing to them with cells (needed for removing)
			YList<Edge> outgoingEdges = new YList<Edge>();
			
			// traverse children
			foreach (Node child in childs)
			{
				// collect cross edges of child
				for (Edge edge = child.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					// Edges whose other end is a sibling inside the same group are inner edges at
					// this level and are left out.
					if (grouping.GetParent(edge.Source) != node)
					{
						// collect outgoing edge
						outgoing[edge] = outgoingEdges.AddLast(edge);
					}
				}
				for (Edge edge = child.FirstOutEdge; edge != null; edge = edge.Next)
				{
					if (grouping.GetParent(edge.Target) != node)
					{
						// collect incoming edge
						incoming[edge] = incomingEdges.AddLast(edge);
					}
				}
				
				// continue traversing for children of child
				Collect(child, grouping);
			}
			
			// move cross edges one hierarchy level up
			foreach (Node child in childs)
			{
				// get cross edges for child
				YList<Edge> incomingEdgesOfChild;
				// A child's boundary edges move up to this group unless the opposite end was
				// already seen leaving here. In that case the edge stays inside this group and is
				// removed from this level.
				if (incomingByGroup.TryGetValue(child, out incomingEdgesOfChild))
				{
					// inspect edges
					for (ListCell<Edge> cell = incomingEdgesOfChild.FirstCell; cell != null; cell = cell.Next)
					{
						Edge toke = cell.Info;
						ListCell<Edge> otherCell = outgoing[toke];
						// we found an edge that enters the current group more than once
						if (otherCell != null)
						{
							// remove edge at here
							outgoingEdges.RemoveCell(otherCell);
							// The map entry is dropped as well, so a stale cell is never removed
							// twice.
							outgoing.zY2(toke);
						}
						else
						{
							// move to parent
							incoming[toke] = incomingEdges.AddLast(toke);
						}
					}
				}
				
				// get cross edges for child
				YList<Edge> outgoingEdgesOfChild;
				if (outgoingByGroup.TryGetValue(child, out outgoingEdgesOfChild))
				{
					// inspect edges
					for (ListCell<Edge> cell = outgoingEdgesOfChild.FirstCell; cell != null; cell = cell.Next)
					{
						Edge toke = cell.Info;
						ListCell<Edge> otherCell = incoming[toke];
						// we found an edge that enters the current group more than once
						if (otherCell != null)
						{
							// remove at this level
							incomingEdges.RemoveCell(otherCell);
							incoming.zY2(toke);
						}
						else
						{
							// move to parent
							outgoing[toke] = outgoingEdges.AddLast(toke);
						}
					}
				}
			}
			
			// store the edges we found
			if (node == null)
			{
				topLevelOutgoing = outgoingEdges;
				topLevelIncoming = incomingEdges;
			}
			else
			{
				outgoingByGroup[node] = outgoingEdges;
				incomingByGroup[node] = incomingEdges;
			}
		}
		
		// Get the sources/targets of edges that are hidden by the given group.
		[CanBeNull]
		public YList<Edge> GetOutgoing([CanBeNull] Node group)
		{
			// The top-level lists are null if the top level has no children.
			if (group == null) // top-level
			{
				return topLevelOutgoing;
			}
			
			YList<Edge> outgoing;
			if (!outgoingByGroup.TryGetValue(group, out outgoing))
			{
				// A group with no recorded crossings gets a fresh empty list, never one shared
				// with the stored lists.
				return new YList<Edge>();
			}
			return outgoing;
		}
		
		// Get the sources/targets of edges that are hidden by the given group.
		[CanBeNull]
		public YList<Edge> GetIncoming([CanBeNull] Node group)
		{
			if (group == null) // top-level
			{
				return topLevelIncoming;
			}
			
			YList<Edge> incoming;
			if (!incomingByGroup.TryGetValue(group, out incoming))
			{
				return new YList<Edge>();
			}
			return incoming;
		}
	}


	internal static class CursorExtensions
	{
		/// <summary>
		/// Moves to the next element, wrapping around to the first one when the cursor runs past
		/// the end. If the list is empty, the cursor stays invalid.
		/// </summary>
		public static void CyclicNext<T>(this ICursor<T> cursor)
		{
			cursor.Next();
			if (!cursor.Ok)
			{
				cursor.ToFirst();
			}
		}
		
		/// <summary>
		/// Moves to the previous element, wrapping around to the last one when the cursor runs past
		/// the start.
		/// </summary>
		public static void CyclicPrevious<T>(this ICursor<T> cursor)
		{
			cursor.Previous();
			if (!cursor.Ok)
			{
				cursor.ToLast();
			}
		}
	}
}
