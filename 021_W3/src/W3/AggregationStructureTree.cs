/*
 * Builds a tree over a layout graph's nodes from their aggregation info and answers parent, child,
 * depth and common-ancestor queries on it. The constructor creates the data maps and calls Build,
 * which gives each graph node a tree node and then links it under the tree nodes of its
 * aggregation's parent chain. Build creates extra tree nodes for aggregations that no graph node
 * carries and hangs top-level entries under a synthetic root. Depths go into a map on the
 * structure graph that GetDepth and CommonAncestorPaths read, and Cleanup disposes the data maps
 * created here.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class AggregationStructureTree
	{
		internal AggregationStructureTree(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregations)
		{
			this.graph = graph;
			this.structureGraph = LayoutGraph.CreateStructureGraph();
			this.nodeToTreeNode = graph.CreateNodeDataMap<Node>();
			this.nodeToAggregation = graph.CreateNodeDataMap<NodeAggregationInfo>();
			this.aggregationToNode = new Myk<NodeAggregationInfo, Node>();
			this.treeNodeToNode = this.structureGraph.CreateNodeDataMap<Node>();
			this.depth = this.structureGraph.CreateNodeDataMap<int>();
			this.treeNodeToAggregation = this.structureGraph.CreateNodeDataMap<NodeAggregationInfo>();
			this.aggregationToTreeNode = new Myk<NodeAggregationInfo, Node>();
			this.Build(graph, aggregations);
		}

		private void Build(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregations)
		{
			// The root has no aggregation and no original node, which is why GetAggregation lets
			// it return null.
			this.root = this.structureGraph.CreateNode(null, null);
			foreach (Node node in graph.Nodes)
			{
				NodeAggregationInfo value = aggregations[node];
				this.nodeToAggregation[node] = value;
				this.aggregationToNode[value] = node;
				Node treeNode = this.structureGraph.CreateNode(null, null);
				this.nodeToTreeNode[node] = treeNode;
				this.treeNodeToNode[treeNode] = node;
				// A graph node's tree node also stands for its aggregation, so parent chains that
				// reach an aggregation carried by a graph node attach to that node's tree node. If
				// several nodes share one aggregation, the last one written is kept here.
				this.aggregationToTreeNode[value] = treeNode;
				this.treeNodeToAggregation[treeNode] = value;
			}
			HashSet<NodeAggregationInfo> visited = new HashSet<NodeAggregationInfo>();
			foreach (Node node in graph.Nodes)
			{
				NodeAggregationInfo aggregation = aggregations[node];
				// Nodes without aggregation are always linked. Otherwise only the first node seen
				// for an aggregation is linked, and none whose aggregation was already reached as
				// an earlier node's parent, because that chain already added an edge to its tree
				// node.
				if (aggregation == null || visited.Add(aggregation))
				{
					Node child = this.nodeToTreeNode[node];
					if (aggregation == null)
					{
						this.structureGraph.CreateEdge(this.root, child, null, RelativePosition.After, null, RelativePosition.After);
					}
					else
					{
						NodeAggregationInfo parent = aggregation.ParentNodeAggregation;
						if (parent == null)
						{
							this.structureGraph.CreateEdge(this.root, child, null, RelativePosition.After, null, RelativePosition.After);
						}
						// Example: A has aggregation a and B has b, both with parent p and no
						// grandparent. For A, a new tree node P is made, then edges P to A and
						// root to P are added. For B, p is already visited, so only P to B is
						// added.
						while (parent != null)
						{
							if (visited.Add(parent))
							{
								Node parentNode = this.aggregationToTreeNode[parent];
								if (parentNode == null)
								{
									parentNode = this.structureGraph.CreateNode(null, null);
									this.aggregationToTreeNode[parent] = parentNode;
									this.treeNodeToAggregation[parentNode] = parent;
								}
								this.structureGraph.CreateEdge(parentNode, child, null, RelativePosition.After, null, RelativePosition.After);
								parent = parent.ParentNodeAggregation;
								child = parentNode;
								if (parent == null)
								{
									this.structureGraph.CreateEdge(this.root, child, null, RelativePosition.After, null, RelativePosition.After);
								}
							}
							else
							{
								// This parent's chain up to the root was linked when it was first
								// visited, so one edge here is enough before stopping.
								Node existingNode = this.aggregationToTreeNode[parent];
								this.structureGraph.CreateEdge(existingNode, child, null, RelativePosition.After, null, RelativePosition.After);
								break;
							}
						}
					}
				}
			}
			// With a single top-level child the synthetic root adds nothing, so that child becomes
			// the root; in the example above P becomes the root.
			if (this.root.OutDegree == 1)
			{
				Node oldRoot = this.root;
				this.root = this.root.FirstOutEdge.Target;
				this.structureGraph.Remove(oldRoot);
			}
			// Depths are layered from the root with undirected traversal into the depth map, which
			// GetDepth and CommonAncestorPaths rely on.
			BfsLayerer.OXn1(this.structureGraph, new YList<Node>
			{
				this.root
			}, this.depth, TraversalDirection.Undirected, 0);
		}

		internal Node GetOriginalNode(Node treeNode)
		{
			return this.treeNodeToNode[treeNode];
		}

		internal Node GetTreeNode(Node node)
		{
			Node treeNode = this.nodeToTreeNode[node];
			// Only nodes of the graph given at construction have tree nodes.
			if (treeNode == null)
			{
				throw new InvalidOperationException();
			}
			return treeNode;
		}

		internal NodeAggregationInfo GetAggregation(Node treeNode)
		{
			NodeAggregationInfo aggregation = this.treeNodeToAggregation[treeNode];
			// Every tree node except the synthetic root carries an aggregation, so a null here for
			// any other node is treated as an error.
			if (treeNode != this.root && aggregation == null)
			{
				throw new InvalidOperationException();
			}
			return aggregation;
		}

		internal Node GetRoot()
		{
			return this.root;
		}

		internal LayoutGraph GetStructureGraph()
		{
			return this.structureGraph;
		}

		internal int GetDepth(Node treeNode)
		{
			return this.depth[treeNode];
		}

		internal AggregationStructureTree.CommonAncestorPaths GetCommonAncestorPaths(Node first, Node second)
		{
			return new AggregationStructureTree.CommonAncestorPaths(this, first, second);
		}

		internal Node GetParent(Node treeNode)
		{
			// Only the root has no incoming edge, so null marks the top of the tree.
			if (treeNode.InDegree == 0)
			{
				return null;
			}
			return treeNode.FirstInEdge.Source;
		}

		internal YList<Node> GetChildren(Node treeNode)
		{
			return treeNode.Successors.ToYList();
		}

		internal void Cleanup()
		{
			this.graph.DisposeDataMap<Node>(this.nodeToTreeNode);
			this.graph.DisposeDataMap<NodeAggregationInfo>(this.nodeToAggregation);
			this.structureGraph.DisposeDataMap<Node>(this.treeNodeToNode);
			this.structureGraph.DisposeDataMap<NodeAggregationInfo>(this.treeNodeToAggregation);
			this.structureGraph.DisposeDataMap<int>(this.depth);
		}

		internal readonly LayoutGraph structureGraph;

		private Node root;

		private readonly LayoutGraph graph;

		private readonly IMapper<Node, Node> nodeToTreeNode;

		private readonly IMapper<Node, Node> treeNodeToNode;

		private readonly IMapper<Node, NodeAggregationInfo> nodeToAggregation;

		private readonly IMapper<Node, NodeAggregationInfo> treeNodeToAggregation;

		private readonly IMapper<Node, int> depth;

		private readonly Myk<NodeAggregationInfo, Node> aggregationToTreeNode;

		private readonly Myk<NodeAggregationInfo, Node> aggregationToNode;

		/// <summary>
		/// Finds the lowest common ancestor of two tree nodes by lifting the deeper one to the
		/// other's depth, then lifting both in step until they meet. FirstAncestor and
		/// SecondAncestor hold the node last reached on each side and stay null when both inputs
		/// are the same node.
		/// </summary>
		internal sealed class CommonAncestorPaths
		{
			public Node CommonAncestor { get; private set; }

			public Node FirstAncestor { get; private set; }

			public Node SecondAncestor { get; private set; }

			internal CommonAncestorPaths(AggregationStructureTree tree, Node first, Node second)
			{
				this.tree = tree;
				this.first = first;
				this.second = second;
				this.Compute();
			}

			private void Compute()
			{
				if (this.first == this.second)
				{
					this.CommonAncestor = this.first;
					return;
				}
				Node node = this.first;
				this.FirstAncestor = node;
				Node node2 = this.second;
				this.SecondAncestor = node2;
				// Example: if first has depth 3 and second depth 1, this loop is skipped, the next
				// lifts first twice to depth 1, and the last loop lifts both until they are the
				// same node.
				while (this.tree.GetDepth(node) < this.tree.GetDepth(node2))
				{
					node2 = node2.FirstInEdge.Source;
					this.SecondAncestor = node2;
				}
				while (this.tree.GetDepth(node) > this.tree.GetDepth(node2))
				{
					node = node.FirstInEdge.Source;
					this.FirstAncestor = node;
				}
				while (node != node2)
				{
					node = node.FirstInEdge.Source;
					this.FirstAncestor = node;
					node2 = node2.FirstInEdge.Source;
					this.SecondAncestor = node2;
				}
				this.CommonAncestor = node;
			}

			private readonly Node first;

			private readonly Node second;

			private readonly AggregationStructureTree tree;
		}
	}
}
