using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Priority queue for nodes.
	/// Nodes are ordered by the given values, ties are broken using the node index.
	/// </summary>
	internal sealed class NodePriorityQueue : INodeIntPriorityQueue
	{
		/// <summary>
		/// Drives the queue's comparer, so a node's priority must not change while the node is
		/// queued except through gNrR.
		/// </summary>
		private IMapper<Node, int> priorities;
		/// <summary>
		/// True when this instance created the priority map itself and must dispose it; mappers
		/// passed in by the caller are never disposed here.
		/// </summary>
		private readonly bool ownsPriorities;
		private readonly LayoutGraph layoutGraph = null;
		private AvlTree<Node> queue = null;

		/// <summary>
		/// Creates a new instance of <see cref="NodePriorityQueue"/>
		/// </summary>
		/// <param name="graph">the underlying graph</param>
		public NodePriorityQueue(LayoutGraph graph)
		{
			layoutGraph = graph;
			priorities = graph.CreateNodeDataMap<int>();
			Initialize(priorities);
			ownsPriorities = true;
		}

		/// <summary>
		/// Creates a new instance of <see cref="NodePriorityQueue"/>
		/// </summary>
		/// <param name="graph">the underlying graph</param>
		/// <param name="values">the mapping of nodes to values indicating their priority</param>
		public NodePriorityQueue(LayoutGraph graph, IMapper<Node, int> values)
		{
			layoutGraph = graph;
			priorities = graph.CreateNodeDataMap<int>();
			Initialize(priorities);
			foreach (Node n in layoutGraph.Nodes)
			{
				// Every node of the graph is queued at construction, each with a priority copied
				// from the given values.
				Add(n, values[n]);
			}
			ownsPriorities = true;
		}

		/// <summary>
		/// Creates a new instance of <see cref="NodePriorityQueue"/>
		/// </summary>
		/// <param name="values">the mapping of nodes to values indicating their priority</param>
		public NodePriorityQueue(IMapper<Node, int> values)
		{
			Initialize(values);
			layoutGraph = null; // unknown graph
			ownsPriorities = false;
		}

		private void Initialize(IMapper<Node, int> values)
		{
			priorities = values;
			// Ordering is ascending by priority, and equal priorities fall back to the node index,
			// so no two distinct nodes of one graph compare as equal.
			queue = new AvlTree<Node>(W3.IEnumerableExtensions.CreateComparer<Node>(delegate(Node n1, Node n2)
				{
					int p1 = priorities[n1], p2 = priorities[n2];
					if (p1 == p2)
					{
						return W3.IEnumerableExtensions.Compare(n1.Index, n2.Index);
					}
					if (p1 < p2)
					{
						return -1;
					}
					return 1;
				}));
		}

		#region PriorityQueue Members

		public bool Empty
		{
			get { return queue.Empty; }
		}

		public bool Contains(Node node)
		{
			return queue.g2w(node);
		}

		public void Add(Node node, int queueValue)
		{
			priorities[node] = queueValue;
			queue.Insert(node);
		}

		public void Remove(Node node)
		{
			queue.INrO(node);
		}

		public Node bNru()
		{
			return queue.p2f();
		}

		public Node yNre()
		{
			// Reads the head and then removes it, so on an empty queue this fails the same way
			// bNru does.
			Node n = bNru();
			Remove(n);
			return n;
		}

		/// <summary>
		/// The node is taken out before its priority changes, because removal has to find it under
		/// the ordering it was inserted with.
		/// </summary>
		public void gNrR(Node node, int value)
		{
			queue.INrO(node);
			priorities[node] = value;
			queue.Insert(node);
		}

		public void Clear()
		{
			queue.X2D();
		}

		public int ANrM(Node node)
		{
			return priorities[node];
		}

		public void Dispose()
		{
			queue.X2D();
			// Without a known graph there is nothing to dispose the map with.
			if (ownsPriorities && layoutGraph != null)
			{
				layoutGraph.DisposeDataMap(priorities);
			}
		}

		#endregion
	}
}
