/*
 * Adds constraint edges and node merges to a work graph derived from a layered layout of an
 * original graph, in which each work node stands for one or more original nodes or for an original
 * edge. CheckChains drives the pass: it reads layer numbers and in-layer positions from the
 * hierarchical layout context, then finds fans where one candidate node reaches two or more
 * candidate nodes on one side, and, in compress mode, vertical chains of degree-two nodes. Fans
 * are filtered for adjacent ordering, crossings and group-center consistency, then pin their hares
 * around the tortoise with weighted min-length edges, while chains merge consecutive work nodes
 * into one. Each change is validated by a shared GraphChecks.Checker and undone if the work graph
 * becomes invalid. GetOrgNodes and GetOrgEdges expose the mappings, which reflect merges only
 * after CheckChains, and Dispose releases the data maps the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using yNode = zaldaNia.Layout.Graph.Node;
using yEdge = zaldaNia.Layout.Graph.Edge;
using yEdgeMap = zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, System.Int32>;

namespace W3
{
	/// <summary>
	/// Disposable because the constructor creates two data maps on the original graph that Dispose
	/// releases.
	/// </summary>
	internal sealed class Post : IDisposable
	{
		/// <summary>
		/// Graph whose nodes appear in the layout context layers; its node and edge indices key the
		/// bool and int arrays used throughout this class.
		/// </summary>
		private readonly LayoutGraph orgGraph;
		/// <summary>
		/// Receives the offset edges, temporary middle nodes and merged nodes; its edges carry the
		/// values held in weightMap and minLengthMap.
		/// </summary>
		private readonly LayoutGraph workGraph;
		/// <summary>
		/// Keyed by work nodes; every node this class creates is registered here as Default.
		/// </summary>
		private readonly IMapper<yNode, GridNodeType> nodeTypeMap;
		/// <summary>
		/// Work node currently standing for each original node; ChainDelegator rewrites entries
		/// when it merges two work nodes.
		/// </summary>
		private readonly IMapper<yNode, yNode > orgNode;
		/// <summary>
		/// Work node standing for each original edge; set to null when that node is removed and to
		/// a new copy when it is rebuilt.
		/// </summary>
		private readonly IMapper<yEdge, yNode > orgEdge;
		/// <summary>
		/// Multiplies the port offset of a fan's central edge before it is truncated to an int and
		/// used as extra spacing.
		/// </summary>
		private readonly double offsetScale;
		/// <summary>
		/// Layer number per node, filled by SetIndicis; IsAbove and IsBelow compare these, so a
		/// higher number counts as above.
		/// </summary>
		private int[] layerIndexOfWorkGraph;
		/// <summary>
		/// Zero-based position of each node in its layer's node order.
		/// </summary>
		private int[] indexInLayerOfWorkGraph;
		private readonly HierarchicalLayoutLayer[] layers;
		private readonly yEdgeMap weightMap;
		private readonly yEdgeMap minLengthMap;
		/// <summary>
		/// Number of original nodes mapped onto each work node; IsCandidate rejects nodes whose
		/// work node is shared.
		/// </summary>
		private int[] degreeOfOrgNode;
		private readonly HierarchicalLayoutContext layoutContext;

		internal bool CompressMode
		{
			get { return compressMode; }
			set { compressMode = value; }
		}

		/// <summary>
		/// Reverse of orgEdge: the original edge a work node represents, needed when connector
		/// nodes are removed or rebuilt.
		/// </summary>
		private readonly IMapper<yNode, yEdge> tmp2org = new DictionaryMapper<yNode, yEdge>((yEdge)null);
		/// <summary>
		/// Original nodes each work node stands for; starts with one node each and is concatenated
		/// when two work nodes merge.
		/// </summary>
		private readonly IMapper<yNode, List<yNode>> tmp2tmp = new DictionaryMapper<yNode, List<yNode>>((List<yNode>)null);
		/// <summary>
		/// When false, CheckChains skips the chain search and only handles fans.
		/// </summary>
		private bool compressMode = true;

		/// <summary>
		/// orgNode and orgEdge are indexed by original node and edge index and copied into data
		/// maps on orgGraph.
		/// </summary>
		internal Post(LayoutGraph orgGraph, LayoutGraph workGraph, IMapper<yNode, GridNodeType> nodeTypeMap, yNode[] orgNode, yNode[] orgEdge, yEdgeMap weights, yEdgeMap minLengths, HierarchicalLayoutContext context, double offsetScale)
		{
			this.workGraph = workGraph;
			this.nodeTypeMap = nodeTypeMap;
			this.orgGraph = orgGraph;
			weightMap = weights;
			minLengthMap = minLengths;
			layoutContext = context;
			this.offsetScale = offsetScale;

			this.orgNode = orgGraph.CreateNodeDataMap<yNode>();
			this.orgEdge = orgGraph.CreateEdgeDataMap<yNode>();
			layers = context.Layers.ToArray();

			foreach (yNode node in orgGraph.Nodes)
			{
				this.orgNode[node] = orgNode[node.Index];
				tmp2tmp[orgNode[node.Index] ] = new List<yNode> { node };
			}

			foreach (yEdge edge in orgGraph.Edges)
			{
				var v = orgEdge[edge.Index];
				this.orgEdge[edge] = v;
				tmp2org[v] = edge;
			}
		}

		/// <summary>
		/// Initialize must come first because every direction and ordering test reads the arrays it
		/// fills. Fans are searched toward both sides, filtered, and kept before chains are
		/// collected, so chains cannot reuse edges a fan already claims.
		/// </summary>
		internal void CheckChains()
		{
			Initialize();

			var isConnector = CheckNodesForConnectority();
			var tortoiseHares = new List<TortoiseHare>();
			var chains = new List<YList<yNode>>();

			CheckVerticalChains(isConnector, tortoiseHares, true);
			CheckVerticalChains(isConnector, tortoiseHares, false);
			tortoiseHares = FilterTortoiseHares(tortoiseHares);
			tortoiseHares = HandleChains(tortoiseHares);

			// Edge-indexed flags; CollectHeight2Chains will not start or extend a chain over these
			// edges.
			var processed = new bool[orgGraph.Edges.Count];
			foreach (var tortoiseHare in tortoiseHares)
			{
				foreach (var edge in tortoiseHare.hareEdges)
				{
					processed[edge.Index] = true;
				}
			}

			var chains2 = new List<YList<yNode>>();
			if (CompressMode)
			{
				CollectHeight2Chains(chains2, isConnector, processed);
				// Chains pass Filter and are then split into runs sharing group node and column
				// before they are merged.
				chains.AddRange(FindGroups(Filter(chains2)));
			}

			// One checker serves every handler, so each fan or merge is validated against the
			// graph as the earlier ones left it.
			var checker = new GraphChecks.Checker();
			foreach (var tortoiseHare in tortoiseHares)
			{
				tortoiseHare.HandleTortoiseHareChain(this.workGraph, checker);
			}

			foreach (var chain in chains)
			{
				var chain2Delegator = new ChainDelegator(this, chain);
				chain2Delegator.HandleTortoiseHareChain(this.workGraph, checker);
			}
		}

		/// <summary>
		/// Adds a fan for each connector candidate with at least two candidate edges toward the
		/// given side. Straightness is tested the other way: if that walk branches, the node is not
		/// loose and each hare must then have the tortoise as its only neighbor on that side.
		/// </summary>
		private void CheckVerticalChains(bool[] isConnector, List<TortoiseHare> tortoiseHares, bool upward)
		{
			foreach (var node in orgGraph.Nodes)
			{
				if (!IsCandidate(node)) 
					continue;

				if (isConnector[node.Index])
				{
					var outs = GetVerticalCandidates(node, upward);
					if (outs.Count <= 1)
						continue;

					var isLoose = IsLooseOrDefinitelyLooseBend(node, upward);
					var hareEdges = 
						GetTortoiseHareEdges(node, outs, upward, isConnector, !isLoose);
					CreateTortoiseHareChain(tortoiseHares, node, hareEdges, upward);
				}
			}
		}

		/// <summary>
		/// Fans with fewer than two hares are dropped. Hares are sorted by in-layer position within
		/// the first hare's layer, so rabbit lists them in ascending index; GetNode throws if some
		/// hare lies in another layer.
		/// </summary>
		private void CreateTortoiseHareChain(List<TortoiseHare> tortoiseHares, yNode tortoise, YList<yEdge> hareEdges, bool upward)
		{
			if (hareEdges.Count <= 1)
				return;

			var firstHare = hareEdges.First.Opposite(tortoise);
			int layerIndex = layerIndexOfWorkGraph[firstHare.Index];
			Sort(hareEdges, layerIndex);

			var rabbit = new YList<yNode>();
			foreach (var edge in hareEdges)
			{
				rabbit.Add(edge.Opposite(tortoise));
			}
			tortoiseHares.Add(new TortoiseHare(this, tortoise, hareEdges, rabbit, upward));
		}

		/// <summary>
		/// Walks away from the fan while each node has exactly one candidate edge that way; two or
		/// more returns false, none returns true. Each step moves to a strictly different layer, so
		/// the walk ends.
		/// </summary>
		private bool IsLooseOrDefinitelyLooseBend(yNode startNode, bool direction)
		{
			var node = startNode;
			while (node != null)
			{
				var verticalEdges = GetVerticalCandidates(node, !direction);

				if (verticalEdges.Count > 1)
					return false;

				if (verticalEdges.Count == 0)
					return true;

				var nextNode = verticalEdges.First?.Opposite(node);
				node = ReferenceEquals(nextNode, node) ? null : nextNode;
			}

			return true;
		}


		/// <summary>
		/// Fans whose tortoise is not a GroupNode pass unchanged. A GroupNode tortoise without an
		/// exclusive GroupCenter on the far side is kept only if no hare is a Bend. With a center,
		/// all hares must share the first hare's type, Regular or Bend, each Bend hare needs its
		/// own GroupCenter beyond it, and the centers must keep the adjacent order; any other
		/// first-hare type drops the fan.
		/// </summary>
		private List<TortoiseHare> HandleChains(List<TortoiseHare> chains)
		{
			var red = new List<TortoiseHare>();
			foreach (var tortoiseHare in chains)
			{
				var node = tortoiseHare.tortoise;
				if (OrgNodeType(node) != GridNodeType.GroupNode)
				{
					red.Add(tortoiseHare);
					continue;
				}

				var centerGNode = GetGroupCenterCandidate(node, !tortoiseHare.IsUpward());
				if (centerGNode == null)
				{
					bool hasBend = false;
					foreach (var hareNode in tortoiseHare.rabbit)
					{
						if (layoutContext.GetNodeContext(hareNode).Type == HierarchicalLayoutNodeType.Bend)
						{
							hasBend = true;
							break;
						}
					}

					if (!hasBend)
					{
						red.Add(tortoiseHare);
					}
					continue;
				}

				// TortoiseHare.CollectWorkNodes later puts these centers in place of the tortoise
				// and the bend hares.
				tortoiseHare.rabbitGMap[node] = centerGNode;
				bool inconsistent = false;
				var type = layoutContext.GetNodeContext(tortoiseHare.rabbit.First).Type;
				if (type == HierarchicalLayoutNodeType.Regular || type == HierarchicalLayoutNodeType.Bend)
				{
					foreach (var hareNode in tortoiseHare.rabbit)
					{
						var hareType = layoutContext.GetNodeContext(hareNode).Type;
						if (hareType != type)
						{
							inconsistent = true;
							break;
						}
						if (hareType == HierarchicalLayoutNodeType.Bend)
						{
							var cGNode = GetGroupCenterCandidate(hareNode, tortoiseHare.IsUpward());
							if (cGNode == null)
							{
								inconsistent = true;
								break;
							}

							tortoiseHare.rabbitGMap[hareNode] = cGNode;
						}
					}
					if (!inconsistent && IsOrderingMonotone(tortoiseHare))
					{
						red.Add(tortoiseHare);
					}
				}
			}

			return red;
		}

		/// <summary>
		/// Accepts the unique neighbor on the given side only if it is a GroupCenter whose own
		/// unique neighbor back is node, so the two share an exclusive vertical link.
		/// </summary>
		private yNode GetGroupCenterCandidate(yNode node, bool upward)
		{
			var neighbor = GetVerticalNeighbor(node, upward);
			if (neighbor == null)
			{
				return null;
			}

			if (this.OrgNodeType(neighbor) != GridNodeType.GroupCenter)
			{
				return null;
			}


			if (!ReferenceEquals(GetVerticalNeighbor(neighbor, !upward), node))
			{
				return null;
			}

			return neighbor;
		}

		/// <summary>
		/// Null means no neighbor or more than one on that side; same-layer neighbors are ignored.
		/// </summary>
		private yNode GetVerticalNeighbor(yNode node, bool upward)
		{
			yNode candidate = null;
			foreach (var edge in node.Edges)
			{
				var neighbor = edge.Opposite(node);

				if ((upward && IsAbove(neighbor, node)) || (!upward && IsBelow(neighbor, node)))
				{
					if (candidate != null)
					{
						return null;
					}
					candidate = neighbor;
				}
			}

			return candidate;
		}

		/// <summary>
		/// A chain interior node: two edges, one to a higher and one to a lower layer. With
		/// height2TreeEdges given, a node touching an edge claimed by a fan is rejected.
		/// </summary>
		private bool IsTortoise(yNode node, bool[] height2TreeEdges = null)
		{
			if (node.Degree != 2)
				return false;
			if (GetNumOfVerticalCandidates(node, true) != 1 || GetNumOfVerticalCandidates(node, false) != 1)
				return false;

			if (height2TreeEdges != null)
				if (height2TreeEdges[node.FirstEdge.Index] || height2TreeEdges[node.LastEdge.Index])
					return false;
			return true;
		}
		/// <summary>
		/// Counts the original nodes per work node, then refreshes the layer arrays; both must be
		/// current before any candidate test.
		/// </summary>
		private void Initialize()
		{
			degreeOfOrgNode = new int[workGraph.Nodes.Count];
			foreach (var node in orgGraph.Nodes)
			{
				var wNode = ToWorkGraph(node);
				degreeOfOrgNode[wNode.Index] += 1;
			}
			SetIndicis();
		}
		/// <summary>
		/// Arrays are sized by the original graph but filled from the layout layers, so a node
		/// absent from every layer keeps layer 0 and position 0.
		/// </summary>
		private void SetIndicis()
		{
			layerIndexOfWorkGraph = new int[orgGraph.Nodes.Count];
			indexInLayerOfWorkGraph = new int[orgGraph.Nodes.Count];
			var context = this.layoutContext.Layers;
			for (int layerIndex =0; layerIndex < context.Count; layerIndex++)
			{
				var current = context[layerIndex];
				int index = 0;
				foreach (var yNode in current.Nodes)
				{
					layerIndexOfWorkGraph[yNode.Index] = layerIndex;
					indexInLayerOfWorkGraph[yNode.Index] = index;
					index++;
				}
			}
		}

		private yNode ToWorkGraph(yNode node)
		{
			return this.orgNode[node];
		}

		private yEdge GetOrgEdge(yNode node)
		{
			return tmp2org[node];
		}

		/// <summary>
		/// Grid types live on work nodes, so an original node reports the type of whatever node it
		/// currently maps to.
		/// </summary>
		private GridNodeType OrgNodeType(yNode node) 
		{
			return WorkNodeType(ToWorkGraph(node));
		}

		private GridNodeType WorkNodeType(yNode workNode)
		{
			return nodeTypeMap[workNode];
		}

		/// <summary>
		/// Indexed by original node index; after merges several entries can share one work node.
		/// </summary>
		public yNode[] GetOrgNodes()
		{
			var result = new yNode[orgGraph.Nodes.Count];
			foreach (yNode node  in orgGraph.Nodes)
			{
				result[node.Index] = this.orgNode[node];
			}
			return result;
		}
		/// <summary>
		/// Indexed by original edge index; entries can be null for connector nodes removed by a
		/// merge.
		/// </summary>
		public yNode[] GetOrgEdges()
		{
			var result = new yNode[orgGraph.Edges.Count];
			foreach (yEdge edge in orgGraph.Edges)
			{
				result[edge.Index] = this.orgEdge[edge];
			}
			return result;
		}

		/// <summary>
		/// Prefers the source when both ends lie in layerIndex and throws InvalidOperationException
		/// when neither does.
		/// </summary>
		private yNode GetNode(yEdge edge, int layerIndex)
		{
			if (layerIndexOfWorkGraph[edge.Source.Index] == layerIndex)
				return edge.Source;
			if (layerIndexOfWorkGraph[edge.Target.Index] == layerIndex)
				return edge.Target;
			throw new InvalidOperationException("Neither the source nor the target is assigned to the given layer");
		}

		private void Sort(YList<yEdge> list, int layerIndex)
		{
			list.Sort((e1, e2) => IEnumerableExtensions.Compare(indexInLayerOfWorkGraph[GetNode(e1, layerIndex).Index], indexInLayerOfWorkGraph[GetNode(e2, layerIndex).Index]));
		}

		/// <summary>
		/// Strictly lower layer number; IsAbove is the reverse, and nodes in one layer satisfy
		/// neither.
		/// </summary>
		private bool IsBelow(yNode node, yNode other) 
		{
			var nodeIndex = layerIndexOfWorkGraph[node.Index];
			var otherIndex = layerIndexOfWorkGraph[other.Index];
			return nodeIndex < otherIndex;
		}

		private bool IsAbove(yNode node, yNode other)
		{
			var nodeIndex = layerIndexOfWorkGraph[node.Index];
			var otherIndex = layerIndexOfWorkGraph[other.Index];
			return nodeIndex > otherIndex;
		}

		/// <summary>
		/// Only GroupCenter and GroupNode grid types report a column; all others yield null.
		/// </summary>
		private LayoutGrid.Column GetColumn(yNode node)
		{
			switch (OrgNodeType(node))
			{
				case GridNodeType.GroupCenter:
				case GridNodeType.GroupNode:
					return this.layoutContext.GetNodeContext(node)?.Column;
			}

			return null;
		}

		/// <summary>
		/// Two nodes without a column count as the same column, one with and one without do not;
		/// otherwise CompareTo decides.
		/// </summary>
		private bool SameColumn(yNode node1, yNode node2)
		{
			var col1 = GetColumn(node1);
			var col2 = GetColumn(node2);
			if (col1 == null || col2 == null)
			{
				return (col1 == null && col2 == null);
			}

			return col1.CompareTo(col2) == 0;
		}

		private yNode GetGroupNode(yNode node)
		{
			return this.layoutContext.GetNodeContext(node)?.GroupNode;
		}

		/// <summary>
		/// Compared by reference, so two nodes that both lack a group node count as the same group.
		/// </summary>
		private bool SameGroupNode(yNode node1, yNode node2)
		{
			return ReferenceEquals(GetGroupNode(node1), GetGroupNode(node2));
		}

		
		/// <summary>
		/// A node qualifies only if its work node represents it alone and it is a GroupCenter or
		/// GroupNode in the grid, or a Bend, SourceGroupNode or TargetGroupNode in the layout. A
		/// Regular node with the Default grid type never qualifies.
		/// </summary>
		private bool IsCandidate(yNode node)
		{
			if (degreeOfOrgNode[ToWorkGraph(node).Index] != 1)
				return false;

			var type = this.OrgNodeType(node);
			var nodeType = this.layoutContext.GetNodeContext(node).Type;
			if (type == GridNodeType.GroupCenter
				|| type == GridNodeType.GroupNode
				|| nodeType == HierarchicalLayoutNodeType.Bend
				|| nodeType == HierarchicalLayoutNodeType.SourceGroupNode
				|| nodeType == HierarchicalLayoutNodeType.TargetGroupNode
				)
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Collects edges to candidate neighbors in strictly higher layers when upward, strictly
		/// lower ones otherwise, out-edges before in-edges.
		/// </summary>
		private YList<yEdge> GetVerticalCandidates(yNode node, bool upward)
		{
			var result = new YList<yEdge>();
			for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
			{
				var opposite = edge.Target;
				if ((upward && IsAbove(opposite, node)) || (!upward && IsBelow(opposite, node)))
				{
					if (IsCandidate(opposite))
					{
						result.Add(edge);
					}
				}
			}

			for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				var opposite = edge.Source;
				if ((upward && IsAbove(opposite, node)) || (!upward && IsBelow(opposite, node)))
				{
					if (IsCandidate(opposite))
					{
						result.Add(edge);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Counts neighbors on the side opposite to upward, which for a hare is the tortoise's
		/// side; the loop stops once the count passes one, and only exactly one returns true.
		/// </summary>
		private bool IsUniqueVerticalNeighbor(yNode node, bool upward)
		{
			int count = 0;
			foreach (var edge in node.Edges)
			{
				if (count > 1)
					break;
				var opposite = edge.Opposite(node);
				if ((upward && IsBelow(opposite, node)) || (!upward && IsAbove(opposite, node)))
				{
					count += 1;
				}
			}
			return count == 1;
		}

		/// <summary>
		/// Counts every neighbor on one side, candidate or not; parallel edges to one neighbor
		/// count separately.
		/// </summary>
		private int GetNumOfVerticalCandidates(yNode node, bool up)
		{
			int count = 0;
			foreach (var edge in node.Edges)
			{
				var opposite = edge.Opposite(node);
				if (up)
				{
					if (IsAbove(opposite, node))
					{
						count += 1;
					}
				}
				else if (IsBelow(opposite, node)) 
				{
					count += 1;
				}
			}

			return count;
		}

		/// <summary>
		/// True when FindConstraintError reports any node.
		/// </summary>
		private bool IsLooseBend(TortoiseHare tortoiseHare)
		{
			return FindConstraintError(tortoiseHare.tortoise, tortoiseHare.rabbit) != null;
		}

		/// <summary>
		/// Returns the tortoise if its grid type is not Default, otherwise the first hare whose
		/// type is not Default, and null only when all are Default.
		/// </summary>
		private yNode FindConstraintError( yNode tortoise, YList<yNode> rabbits)
		{
			if (OrgNodeType(tortoise) == GridNodeType.Default)
			{
				foreach (var node in rabbits)
				{
					if (OrgNodeType(node) != GridNodeType.Default)
					{
						return node;
					}
				}
			}

			if (OrgNodeType(tortoise) != GridNodeType.Default)
			{
				return tortoise;
			}

			return null;
		}

		/// <summary>
		/// Splits each row into runs of consecutive candidates sharing group node and column; a
		/// non-candidate or a change of group or column ends a run. A row A B x C, with A and B
		/// matching and x no candidate, yields only [A, B].
		/// </summary>
		private List<YList<yNode>> FindGroups(List<YList<yNode>> candidatesByLayer)
		{
			// one-node groups would have no effect on the ordering
			var groups = new List<YList<yNode>>();
			foreach (var row in candidatesByLayer)
			{
				var group = new YList<yNode>();
				yNode previous = null;
				foreach (var node in row)
				{
					if (previous != null)
					{
						if (!SameGroupNode(node, previous) || !SameColumn(node, previous))
						{
							// new group
							if (group.Count > 1)
							{
								groups.Add(group);
							}
							if (group.Count > 0)
							{
								group = new YList<yNode>();
							}
						}
					}

					if (IsCandidate(node))
					{
						group.Add(node);
						previous = node;
					}
					else // it cannot belong to a group
					{
						if (group.Count > 1)
						{
							groups.Add(group);
						}
						if (group.Count > 0)
						{
							group = new YList<yNode>();
						}
						previous = null;
					}
				}

				if (group.Count > 1)
				{
					groups.Add(group);
				}
			}

			return groups;
		}

		/// <summary>
		/// The edge of next that does not lead back to tortoise, that is, the onward step along a
		/// degree-two chain; null when all of next's edges reach tortoise.
		/// </summary>
		private yEdge ConnectorsCommonEdge(yNode tortoise, yNode next)
		{
			foreach (var edge in next.Edges)
			{
				if (!ReferenceEquals(edge.Opposite(next), tortoise))
				{
					return edge;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks through next while it is a connector interior node, marking each in
		/// assignedGroups, and appends the first node failing the test as the end. A missing onward
		/// edge or one flagged in inUse ends the walk with the last interior node as the end. Here
		/// inUse is edge-indexed and assignedGroups node-indexed.
		/// </summary>
		private YList<yNode> FindGroup(yNode start, yNode next, bool[] assignedGroups, bool[] hasConnector, bool[] inUse)
		{
			var group = new YList<yNode>();
			group.Add(start);
			while (hasConnector[next.Index] && IsTortoise(next))
			{
				group.Add(next);
				assignedGroups[next.Index] = true;
				var edge = ConnectorsCommonEdge(start, next);
				if (edge == null || inUse[edge.Index])
				{
					return group;
				}

				var following = edge.Opposite(next);
				start = next;
				next = following;
			}
			group.Add(next);
			return group;
		}

		/// <summary>
		/// Keeps edges whose far node is a connector, or a Bend when the tortoise is a GroupNode,
		/// and shares the tortoise's column and group node. With checkLoose set, the far node must
		/// also have the tortoise as its only neighbor on that side.
		/// </summary>
		private YList<yEdge> GetTortoiseHareEdges(yNode connector, YList<yEdge> candidateEdges, bool upward, bool[] isConnector, bool checkLoose)
		{
			var hareEdges = new YList<yEdge>();

			var isGroupNode = OrgNodeType(connector) == GridNodeType.GroupNode;
			foreach (var edge in candidateEdges)
			{
				var node = edge.Opposite(connector);
				if (!isConnector[node.Index]
					&& !(isGroupNode
					&& layoutContext.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Bend))
				{
					continue;
				}
				if (checkLoose && !IsUniqueVerticalNeighbor(node, upward))
					continue;

				if (SameColumn(connector, node) && SameGroupNode(connector, node))
				{
					hareEdges.Add(edge);
				}
			}
			return hareEdges;
		}

		/// <summary>
		/// Keeps fans whose hares have consecutive positions, that involve a non-Default grid type,
		/// and whose span no other vertical candidate edge from the tortoise's layer crosses.
		/// </summary>
		private List<TortoiseHare> FilterTortoiseHares(List<TortoiseHare> hares)
		{
			var result = new List<TortoiseHare>();
			foreach (var tortoiseHare in hares)
			{
				if (IsOrderingMonotone(tortoiseHare) && IsLooseBend(tortoiseHare) &&
				    !CrossesOtherHares(tortoiseHare))
				{
					result.Add(tortoiseHare);
				}
			}

			return result;
		}

		/// <summary>
		/// Treats each consecutive pair as a one-node span, looking from the first node's layer
		/// toward the second's.
		/// </summary>
		private bool HasAnyCrossing(YList<yNode> group)
		{
			for (var tortoise = group.FirstCell; tortoise != null; tortoise = tortoise.Next)
			{
				var next = tortoise.Next;
				if (next != null)
				{
					var upward = IsBelow(tortoise.Info, next.Info);
					if (CrossesAny(tortoise.Info, next.Info, next.Info, upward))
					{
						return true; // crossing
					}
				}
			}

			return false; // no crossing
		}

		/// <summary>
		/// Scans start's layer: a node left of start with a candidate edge ending right of end1, or
		/// a node right of start with one ending left of end2, crosses. With start at 3 and the
		/// span at 5 to 7, a node at 1 reaching 6 crosses; one reaching 4 does not.
		/// </summary>
		private bool CrossesAny(yNode start, yNode end1, yNode end2, bool upward)
		{
			var startIndex	= indexInLayerOfWorkGraph[start.Index];
			var end1Index	= indexInLayerOfWorkGraph[end1.Index];
			var end2Index	= indexInLayerOfWorkGraph[end2.Index];
			
			foreach (var node in layers[layerIndexOfWorkGraph[start.Index]].Nodes)
			{
				var curIndex = indexInLayerOfWorkGraph[node.Index];
				if (curIndex < startIndex)
				{
					for (var edge = GetVerticalCandidates(node, upward).FirstCell; edge != null; edge = edge.Next)
					{
						var opposite = edge.Info.Opposite(node);
						if (indexInLayerOfWorkGraph[opposite.Index] > end1Index)
						{
							return true;
						}
					}
				}
				else if (curIndex > startIndex)
				{
					for (var edge = GetVerticalCandidates(node, upward).FirstCell; edge != null; edge = edge.Next)
					{
						var opposite = edge.Info.Opposite(node);
						if (indexInLayerOfWorkGraph[opposite.Index] < end2Index)
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The span runs from the first to the last hare in sorted order.
		/// </summary>
		private bool CrossesOtherHares(TortoiseHare tortoiseHare)
		{
			return CrossesAny(tortoiseHare.tortoise, tortoiseHare.rabbit.First, tortoiseHare.rabbit.Last, tortoiseHare.IsUpward());
		}

		/// <summary>
		/// Hare positions must be consecutive, so 4, 5, 6 passes and 4, 6 fails. Mapped group
		/// centers must also be consecutive, and once a hare has a center every later hare needs
		/// one.
		/// </summary>
		private bool IsOrderingMonotone(TortoiseHare tortoiseHare)
		{
			int previousRabbit = -1;
			int previousGNode = -1;
			foreach (var rabbit in tortoiseHare.rabbit)
			{
				var rabbitIndex = this.layoutContext.GetNodeContext(rabbit).Position;
				tortoiseHare.rabbitGMap.TryGetValue(rabbit, out var gNode);
				if (previousRabbit != -1)
				{
					if (rabbitIndex - 1 != previousRabbit)// if rabbits are not adjacent
					{
						return false;
					}
				}

				int gNodeIndex = gNode == null ? -1 : layoutContext.GetNodeContext(gNode).Position;
				if (previousGNode != -1)
				{
					if (gNode == null || gNodeIndex - 1 != previousGNode)
					{
						return false;
					}
				}

				previousRabbit = rabbitIndex;
				previousGNode = gNodeIndex;
			}

			return true;
		}

		/// <summary>
		/// Drops single-node chains, chains starting at a node of degree other than two and ending
		/// at a degree-one node, and chains crossed by other vertical edges.
		/// </summary>
		private List<YList<yNode>> Filter(List<YList<yNode>> chains)
		{
			var result = new List<YList<yNode>>();
			foreach (var group in chains)
			{
				if (group.Count > 1 && !ContainsOneNodeWithDegreeLargerThanOne(group) && !HasAnyCrossing(group))
				{
					result.Add(group);
				}
			}

			return result;
		}

		private bool ContainsOneNodeWithDegreeLargerThanOne(YList<yNode> chain)
		{
			var start = chain.First;
			var end = chain.Last;
			return start.Degree != 2 && end.Degree == 1;
		}

		/// <summary>
		/// Starts a chain at each non-interior node whose single unused edge on one side leads to a
		/// connector interior node, preferring the edge toward a higher layer. inUse marks starts
		/// and interior nodes so no later chain steps onto them.
		/// </summary>
		private void CollectHeight2Chains(List<YList<yNode>> groups, bool[] isConnectorNode, bool[] height2TreeEdges)
		{
			var inUse = new bool[this.orgGraph.Nodes.Count];

			foreach (var node in this.orgGraph.Nodes)
			{				
				if (!IsTortoise(node, height2TreeEdges))
				{
					FindStartEdges(node, height2TreeEdges, out var start, out var next);
					var outEdge = start ?? next;

					if (outEdge != null)
					{
						var nextNode = outEdge.Opposite(node);
						
						if (!inUse[nextNode.Index] && !height2TreeEdges[outEdge.Index] && isConnectorNode[nextNode.Index])
						{
							if (IsTortoise(nextNode))
							{
								var group = FindGroup(node, nextNode, inUse, isConnectorNode, height2TreeEdges);
								
								inUse[node.Index] = true;
								groups.Add(group);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Per side, reports the edge to the only neighbor there if that edge is unused; a second
		/// edge on that side or a used edge clears it. A same-layer neighbor clears both and stops.
		/// The scan also stops once both sides are seen and cleared, since neither can become
		/// non-null again.
		/// </summary>
		private void FindStartEdges(yNode node, bool[] usedEdges, out yEdge downStarting, out yEdge upStarting)
		{
			int up = 0;
			int down = 0;
			upStarting = null;
			downStarting = null;
			for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
			{
				if (IsNotDownOrUp(node, edge, usedEdges, ref downStarting, ref upStarting, ref up, ref down))
				{
					upStarting = null;
					downStarting = null;
					return;
				}

				if (upStarting == null && downStarting == null && up >= 1 && down >= 1)
				{
					return;
				}
			}
			for (yEdge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				if (IsNotDownOrUp(node, edge, usedEdges, ref downStarting, ref upStarting, ref up, ref down))
				{
					upStarting = null;
					downStarting = null;
					return;
				}

				if (upStarting == null && downStarting == null && up >= 1 && down >= 1)
				{
					return;
				}
			}
		}

		/// <summary>
		/// True only for a same-layer neighbor. A lower-layer neighbor counts in up and may set
		/// upStarting, a higher-layer one counts in down and may set downStarting; only the first,
		/// unused edge on a side is kept.
		/// </summary>
		private bool IsNotDownOrUp(yNode node, yEdge edge, bool[] usedEdges, ref yEdge downStarting, ref yEdge upStarting, ref int up, ref int down)
		{
			var opposite = edge.Opposite(node);
			if (IsBelow(opposite, node))
			{
				if (up == 0 && !usedEdges[edge.Index])
				{
					upStarting = edge;
				}
				else
				{
					upStarting = null;
				}

				up = up + 1;
			}
			else if (IsAbove(opposite, node))
			{
				if (down == 0 && !usedEdges[edge.Index])
				{
					downStarting = edge;
				}
				else
				{
					downStarting = null;
				}

				down = down + 1;
			}
			else
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Bend and other layout types are not connectors.
		/// </summary>
		private bool[] CheckNodesForConnectority()
		{
			var nodes = new bool[orgGraph.Nodes.Count];
			foreach (var node in orgGraph.Nodes)
			{
				var type = this.layoutContext.GetNodeContext(node).Type;
				nodes[node.Index] = 
					type == HierarchicalLayoutNodeType.Regular
					|| type == HierarchicalLayoutNodeType.SourceGroupNode
					|| type == HierarchicalLayoutNodeType.TargetGroupNode;
			}

			return nodes;
		}

		private int GetCreatedMinLength(yEdge edge)
		{
			return (this.minLengthMap[edge] );
		}

		/// <summary>
		/// Releases the two data maps the constructor created on orgGraph.
		/// </summary>
		public void Dispose()
		{
			this.orgGraph.DisposeDataMap(orgEdge);
			this.orgGraph.DisposeDataMap(orgNode);
		}

		/// <summary>
		/// Common flow for fans and chains: map the nodes into the work graph, let the subclass add
		/// edges, tag them with the handler, and remove them if the checker rejects the graph.
		/// </summary>
		private abstract class ChainHandler
		{
			protected readonly Post post;
			/// <summary>
			/// Original nodes in order; workNodes receives their work nodes in the same order.
			/// </summary>
			internal readonly YList<yNode> rabbit;

			protected abstract YList<yEdge> CreateEdges(LayoutGraph graph, GraphChecks.Checker checker);

			internal readonly YList<yNode> workNodes = new YList<yNode>();

			protected ChainHandler(Post post, YList<yNode> rabbit)
			{
				this.post = post;
				this.rabbit = rabbit;
			}

			/// <summary>
			/// ChainDelegator returns null because it validates each merge itself, so nothing is
			/// tagged or checked here for it.
			/// </summary>
			public void HandleTortoiseHareChain(LayoutGraph graph, GraphChecks.Checker checker)
			{
				CollectWorkNodes();
				var edges = CreateEdges(graph, checker);
				if (edges == null)
				{
					return;
				}

				foreach (var edge in edges)
				{
					edge.Tag = this;
				}

				// Rollback removes just the edges the subclass returned.
				if (!checker.IsValid(graph))
				{
					foreach (var edge in edges)
					{
						graph.Remove(edge);
					}
				}
			}

			protected virtual void CollectWorkNodes()
			{
				foreach (var node in rabbit)
				{
					workNodes.Add(post.ToWorkGraph(node));
				}
			}
		}

		/// <summary>
		/// A fan: one tortoise linked to two or more hares on one side, in rabbit order. Its offset
		/// edges spread the hares symmetrically outward from the central one.
		/// </summary>
		private class TortoiseHare : ChainHandler
		{
			/// <summary>
			/// Set by CollectWorkNodes, which runs before CreateEdges.
			/// </summary>
			private yNode workTortoise;
			internal readonly yNode tortoise;
			private readonly bool upward;
			internal readonly YList<yEdge> hareEdges;
			/// <summary>
			/// Maps the tortoise or a Bend hare to the GroupCenter that replaces it in the work
			/// graph.
			/// </summary>
			internal readonly Dictionary<yNode, yNode> rabbitGMap = new Dictionary<yNode, yNode>();

			internal TortoiseHare(Post post, yNode tortoise, YList<yEdge> hareEdges, YList<yNode> rabbit, bool upward) : base(post, rabbit)
			{
				this.hareEdges = hareEdges;
				this.tortoise = tortoise;
				this.upward = upward;
			}

			public bool IsUpward()
			{
				return upward;
			}

			public override string ToString()
			{
				return "HTT";
			}

			/// <summary>
			/// An even hare count has no center, so a temporary middle node splits the edge between
			/// the two central work nodes; after the offset edges exist it is removed and that edge
			/// restored.
			/// </summary>
			protected override YList<yEdge> CreateEdges(LayoutGraph graph, GraphChecks.Checker checker)
			{
				yNode middle = null;
				if (workNodes.Count % 2 == 0)
				{
					middle = InsertMiddleNode();
				}

				var edges = CreateOffsetEdges(graph, middle);
				if (middle != null)
				{
					RemoveMiddleNode(middle, graph, edges);
				}
				return edges;
			}

			/// <summary>
			/// Horizontal distance from the tortoise's center to where the edge's path meets it;
			/// First and Last throw if the path has no points.
			/// </summary>
			private double GetPortOffset(yEdge edge)
			{
				if (ReferenceEquals(edge.Source, tortoise))
				{
					return edge.PathPoints.First().Location.X - edge.Source.Layout.Center.X;
				}
				return edge.PathPoints.Last().Location.X - edge.Target.Layout.Center.X;
			}

			/// <summary>
			/// Offsets grow outward from the center index, each step adding the larger min length
			/// of the two edges joining it to its inner neighbor plus the port offset. With three
			/// nodes, min lengths 4 and 6 and offset 2, the offsets are -8, 0 and 8.
			/// </summary>
			private YList<yEdge> CreateOffsetEdges(LayoutGraph graph, yNode middle)
			{
				var edges = new YList<yEdge>();
				var offsets = new int[workNodes.Count];
				int center = workNodes.Count / 2;
				var nodes = workNodes.ToArray();
				int offset;
				if (middle == null)
				{
					var centerEdge = hareEdges[center];
					// Negative port offsets are clamped to zero, so only a positive shift widens
					// spacing.
					offset = Math.Max(0, (int)(GetPortOffset(centerEdge) * post.offsetScale));
				}
				else
				{
					offset = 0;
				}

				for (int i = 1; i <= center; i++)
				{
					int lower = center - i;
					int upper = center + i;
					var lowerNode = nodes[lower];
					var upperNode = nodes[upper];
					var lowerEdge = lowerNode.GetConnectingEdge(nodes[lower + 1]);
					var upperEdge = upperNode.GetConnectingEdge(nodes[upper - 1]);
					int minLength = Math.Max(post.GetCreatedMinLength(lowerEdge), post.GetCreatedMinLength(upperEdge));
					offsets[lower] = offsets[lower + 1] - minLength - offset;
					offsets[upper] = offsets[upper - 1] + minLength + offset;
				}

				int index = 0;
				foreach (var node in workNodes)
				{
					int value = offsets[index];
					// A negative offset gives a hare-to-tortoise edge, a positive one a
					// tortoise-to-hare edge, each with the absolute offset as min length and
					// weight zero.
					if (value < 0)
					{
						var edge = graph.CreateEdge(node, workTortoise, null, RelativePosition.After, null, RelativePosition.After);
						edges.Add(edge);
						post.weightMap[edge] = 0;
						post.minLengthMap[edge] = -value;
					}
					else if (value > 0)
					{
						var edge = graph.CreateEdge(workTortoise, node, null, RelativePosition.After, null, RelativePosition.After);
						edges.Add(edge);
						post.weightMap[edge] = 0;
						post.minLengthMap[edge] = value;
					}
					else if (middle == null)
					{
						var edge = graph.CreateEdge(workTortoise, node, null, RelativePosition.After, null, RelativePosition.After);
						edges.Add(edge);
						post.weightMap[edge] = 1000000;
						post.minLengthMap[edge] = offset;
					}
					index++;
				}
				return edges;
			}

			/// <summary>
			/// Expects middle to still have only the two edges from InsertMiddleNode. The restored
			/// edge takes the in-edge's weight and the summed min lengths, so halves 2 and 3 give
			/// back 5.
			/// </summary>
			private void RemoveMiddleNode(yNode middle, LayoutGraph graph, YList<yEdge> edges)
			{
				workNodes.Remove(middle);
				var inEdge = middle.FirstInEdge;
				var outEdge = middle.FirstOutEdge;
				var source = inEdge.Source;
				var target = outEdge.Target;
				graph.Remove(inEdge);
				graph.Remove(outEdge);
				edges.Remove(inEdge);
				edges.Remove(outEdge);
				graph.Remove(middle);
				var edge = graph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
				post.weightMap[edge] = post.weightMap[inEdge];
				post.minLengthMap[edge] = post.minLengthMap[inEdge] + post.minLengthMap[outEdge];
			}

			/// <summary>
			/// Stops at the cell at half - 1, so with four work nodes the middle goes between the
			/// second and third. Floor and ceiling split the min length, 5 becoming 2 and 3. The
			/// two central work nodes must be joined by an edge.
			/// </summary>
			private yNode InsertMiddleNode()
			{
				int half = workNodes.Count / 2;
				var cell = workNodes.FirstCell;
				for (int i = 0; i < half - 1; i++)
				{
					cell = cell.Next;
				}

				var before = cell.Info;
				cell = cell.Next;
				var after = cell.Info;
				var edge = before.GetConnectingEdge(after);
				post.workGraph.Remove(edge);
				var middle = post.workGraph.CreateNode((yNode)null, (RectD?)null);
				workNodes.InsertBefore(middle, cell);
				post.nodeTypeMap[middle] = GridNodeType.Default;
				var first = post.workGraph.CreateEdge(before, middle, null, RelativePosition.After, null, RelativePosition.After);
				var second = post.workGraph.CreateEdge(middle, after, null, RelativePosition.After, null, RelativePosition.After);
				int weight = post.weightMap[edge];
				int minLength = post.minLengthMap[edge];
				post.minLengthMap[first] = (int)Math.Floor(minLength * 0.5);
				post.minLengthMap[second] = (int)Math.Ceiling(minLength * 0.5);
				post.weightMap[first] = weight;
				post.weightMap[second] = weight;
				return middle;
			}

			/// <summary>
			/// Group centers from rabbitGMap replace their hare or tortoise, so offset edges attach
			/// to the centers.
			/// </summary>
			protected override void CollectWorkNodes()
			{
				foreach (var node in rabbit)
				{
					rabbitGMap.TryGetValue(node, out var center);
					workNodes.Add(post.ToWorkGraph(center ?? node));
				}

				rabbitGMap.TryGetValue(tortoise, out var tortoiseCenter);
				workTortoise = post.ToWorkGraph(tortoiseCenter ?? tortoise);
			}
		}

		/// <summary>
		/// Merges consecutive chain nodes into single work nodes where only zero min-length edges
		/// lie between them and the checker accepts the result.
		/// </summary>
		private class ChainDelegator : ChainHandler
		{
			internal ChainDelegator(Post post, YList<yNode> chain) : base(post, chain)
			{
			}

			public override string ToString()
			{
				return "SC";
			}

			/// <summary>
			/// Walks pairwise with current possibly an earlier merge result, so a mergeable run
			/// collapses into one node. Connectors between current and next are removed first; a
			/// non-zero min length on them or on a direct edge blocks the pair and restores them.
			/// Otherwise both nodes' edges move onto a new Default node, and a checker failure
			/// undoes everything and moves on to next.
			/// </summary>
			protected override YList<yEdge> CreateEdges(LayoutGraph graph, GraphChecks.Checker checker)
			{
				if (workNodes.Count < 2)
				{
					return null;
				}

				var workCursor = workNodes.GetCursor();
				var chainCursor = rabbit.GetCursor();
				var current = workCursor.Current;
				workCursor.Next();
				chainCursor.Next();
				// rabbit and workNodes have equal length, so advancing both cursors keeps next
				// aligned with the chain.
				while (chainCursor.Ok)
				{
					var next = workCursor.Current;
					var between = CollectNodesBetween(current, next);
					var removedEdges = new YList<yEdge>();
					bool blocked = RemoveNodesBetween(between, current, next, removedEdges);
					var directEdges = new YList<yEdge>();
					if (!blocked)
					{
						foreach (var edge in current.Edges)
						{
							if (ReferenceEquals(edge.Opposite(current), next))
							{
								if (post.minLengthMap[edge] > 0)
								{
									blocked = true;
									RecreateEdges(current, next, removedEdges);
								}
								directEdges.Add(edge);
							}
							if (blocked)
							{
								break;
							}
						}
					}

					if (blocked)
					{
						current = next;
					}
					else
					{
						foreach (var edge in directEdges)
						{
							graph.Remove(edge);
						}

						var merged = graph.CreateNode((yNode)null, (RectD?)null);
						post.nodeTypeMap[merged] = GridNodeType.Default;
						var currentEdges = new YList<yEdge>(current.Edges);
						MoveEdges(current, merged, currentEdges);
						var nextEdges = new YList<yEdge>(next.Edges);
						MoveEdges(next, merged, nextEdges);
						if (!checker.IsValid(graph))
						{
							MoveEdges(merged, current, currentEdges);
							MoveEdges(merged, next, nextEdges);
							foreach (var edge in directEdges)
							{
								var restored = graph.CreateEdge(edge.Source, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
								post.weightMap[restored] = post.weightMap[edge];
								post.minLengthMap[restored] = post.minLengthMap[edge];
							}
							RecreateEdges(current, next, removedEdges);
							graph.Remove(merged);
							current = next;
						}
						else
						{
							// On success both work nodes go away; every original node they stood
							// for now maps to merged, which inherits the combined tmp2tmp list.
							graph.Remove(current);
							graph.Remove(next);
							var currentOrgNodes = post.tmp2tmp[current];
							foreach (var node in currentOrgNodes)
							{
								post.orgNode[node] = merged;
							}

							var nextOrgNodes = post.tmp2tmp[next];
							foreach (var node in nextOrgNodes)
							{
								post.orgNode[node] = merged;
							}

							post.tmp2tmp[merged] = new List<yNode>(currentOrgNodes.Concat(nextOrgNodes));
							current = merged;
						}
					}

					chainCursor.Next();
					workCursor.Next();
				}
				return null;
			}

			/// <summary>
			/// Rebuilds each distinct removed connector as one fresh node and re-points its
			/// original edge at the copy. Edges keep direction and weight; min lengths are not
			/// copied, and all these edges had min length zero when RemoveNodesBetween accepted
			/// them.
			/// </summary>
			private void RecreateEdges(yNode first, yNode second, YList<yEdge> edges)
			{
				var copies = new DictionaryMapper<yNode, yNode>((yNode)null);
				foreach (var edge in edges)
				{
					bool fromEnds = ReferenceEquals(edge.Source, first) || ReferenceEquals(edge.Source, second);
					var removed = fromEnds ? edge.Target : edge.Source;
					var copy = copies[removed];
					if (copy == null)
					{
						copy = post.workGraph.CreateNode((yNode)null, (RectD?)null);
						copies[removed] = copy;
						post.orgEdge[post.GetOrgEdge(removed)] = copy;
					}

					yEdge created;
					if (fromEnds)
					{
						created = post.workGraph.CreateEdge(edge.Opposite(removed), copy, null, RelativePosition.After, null, RelativePosition.After);
					}
					else
					{
						created = post.workGraph.CreateEdge(copy, edge.Opposite(removed), null, RelativePosition.After, null, RelativePosition.After);
					}
					post.weightMap[created] = post.weightMap[edge];
				}
			}

			/// <summary>
			/// True for a degree-two Connector in the work graph with an edge to other.
			/// </summary>
			private bool IsConnectorBetween(yNode node, yNode other)
			{
				if (post.WorkNodeType(node) != GridNodeType.Connector || node.Degree != 2)
				{
					return false;
				}

				foreach (var edge in node.Edges)
				{
					if (ReferenceEquals(edge.Opposite(node), other))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Connectors adjacent to both first and second, found through first's edges.
			/// </summary>
			private YList<yNode> CollectNodesBetween(yNode first, yNode second)
			{
				var result = new YList<yNode>();
				foreach (var edge in first.Edges)
				{
					var opposite = edge.Opposite(first);
					if (IsConnectorBetween(opposite, second))
					{
						result.Add(opposite);
					}
				}
				return result;
			}

			/// <summary>
			/// All or nothing: any non-zero min length on a connector's edges blocks and removes
			/// nothing. Otherwise each connector is removed and its original edge mapped to null,
			/// and removedEdges lets RecreateEdges undo this.
			/// </summary>
			private bool RemoveNodesBetween(YList<yNode> nodes, yNode first, yNode second, YList<yEdge> removedEdges)
			{
				bool blocked = false;
				foreach (var node in nodes)
				{
					var firstEdge = first.GetConnectingEdge(node);
					var secondEdge = second.GetConnectingEdge(node);
					if (post.minLengthMap[firstEdge] != 0 || post.minLengthMap[secondEdge] != 0)
					{
						blocked = true;
						break;
					}
					removedEdges.Add(firstEdge);
					removedEdges.Add(secondEdge);
				}

				if (!blocked)
				{
					foreach (var node in nodes)
					{
						post.workGraph.Remove(node);
						post.orgEdge[post.GetOrgEdge(node)] = null;
					}
				}
				return blocked;
			}

			/// <summary>
			/// Moves the endpoint at from onto to, keeping the other end; edges not touching from
			/// are skipped. Lists captured before the move let the same call reverse it.
			/// </summary>
			private void MoveEdges(yNode from, yNode to, YList<yEdge> edges)
			{
				foreach (var edge in edges)
				{
					if (ReferenceEquals(from, edge.Source))
					{
						post.workGraph.ChangeEdge(edge, to, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					}
					else if (ReferenceEquals(from, edge.Target))
					{
						post.workGraph.ChangeEdge(edge, edge.Source, to, null, RelativePosition.After, null, RelativePosition.After);
					}
				}
			}
		}
	}
}
