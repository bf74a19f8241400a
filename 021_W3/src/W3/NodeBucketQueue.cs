/*
 * Keeps graph nodes in priority buckets, held in a list of Bucket lists whose priorities run in
 * consecutive ascending steps. For each queued node it records both the node's own list cell and
 * its bucket's cell in node maps, so Remove, Increment and Decrement can relink a node without
 * searching. Buckets are added only at the two ends, one priority step at a time, and popping
 * discards only empty end buckets. This keeps priorities consecutive, so neighbouring buckets
 * differ by exactly one. Dispose hands both node maps back to the graph.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class NodeBucketQueue : INodeIntPriorityQueue
	{
		internal IMapper<Node, ListCell<Node>> nodeCells;
		internal IMapper<Node, ListCell<YList<Node>>> bucketCells;
		internal LayoutGraph graph;
		internal YList<YList<Node>> buckets;
		internal int count;

		public NodeBucketQueue(LayoutGraph graph)
		{
			this.graph = graph;
			nodeCells = graph.CreateNodeDataMap<ListCell<Node>>();
			bucketCells = graph.CreateNodeDataMap<ListCell<YList<Node>>>();
			buckets = new YList<YList<Node>>();
			count = 0;
		}

		public NodeBucketQueue(LayoutGraph graph, IMapper<Node, int> mutableDataAcceptor, int minQ, int maxQ) : this(graph, mutableDataAcceptor, minQ, maxQ, null)
		{
		}

		public NodeBucketQueue(LayoutGraph graph, IMapper<Node, int> mutableDataAcceptor, int minQ, int maxQ, IMapper<Node, bool> wantedNodes) : this(graph)
		{
			Initialize(mutableDataAcceptor, minQ, maxQ, wantedNodes);
		}

		/// <summary>
		/// Builds one bucket per priority from minQ to maxQ and files each wanted node by its value
		/// in mutableDataAcceptor: with minQ 2, a node valued 4 goes into array index 2. Every
		/// value must lie between minQ and maxQ, or the array index is out of range. A null
		/// wantedNodes takes every node.
		/// </summary>
		internal void Initialize(IMapper<Node, int> mutableDataAcceptor, int minQ, int maxQ, IMapper<Node, bool> wantedNodes)
		{
		  YList<Node>[] array = new YList<Node>[maxQ - minQ + 1];
		  for (int i = minQ; i <= maxQ; i++)
		  {
			array[i - minQ] = new Bucket(i);
		  }
		  foreach (Node node in graph.Nodes)
		  {
			if (wantedNodes == null || wantedNodes[node])
			{
			  this.nodeCells[node] = array[mutableDataAcceptor[node] - minQ].AddFirst(node);
			  count++;
			}
		  }
		  // A bucket's cell exists only after the bucket is appended to buckets, so bucketCells is
		  // filled in this second pass.
		  for (int i = 0; i < array.Length; i++)
		  {
			YList<Node> yList = array[i];
			ListCell<YList<Node>> listCell = buckets.AddLast(yList);
			foreach (Node node in yList)
			{
			  bucketCells[node] = listCell;
			}
		  }
		}

		public void Dispose()
		{
			graph.DisposeDataMap<ListCell<YList<Node>>>(bucketCells);
			graph.DisposeDataMap<ListCell<Node>>(nodeCells);
		}

		public bool Empty
		{
			get
			{
				return count == 0;
			}
		}

		public bool Contains(Node node)
		{
			// A node counts as queued while it has a bucket cell; Add and Initialize set that
			// cell, and popping and Remove clear it.
			return bucketCells[node] != null;
		}

		public int Size()
		{
			return count;
		}

		public void Add(Node node, int priority)
		{
			count++;
			Bucket yList;
			// When tRP of buckets is 0, a single bucket with exactly this priority is created.
			if (buckets.tRP == 0)
			{
				yList = new Bucket(priority);
				SetCells(buckets.AddFirst(yList), yList.AddLast(node), node);
				return;
			}
			yList = (Bucket) buckets.First;
			// A priority below the front adds buckets one step at a time to keep priorities
			// consecutive. With the front at 3 and priority 1, buckets 2 and 1 are added and the
			// node goes into the new front bucket.
			if (yList.GetPriority() > priority)
			{
				while (yList.GetPriority() > priority)
				{
					yList = new Bucket(yList.GetPriority() - 1);
					buckets.AddFirst(yList);
				}
				SetCells(buckets.FirstCell, yList.AddLast(node), node);
				return;
			}
			yList = (Bucket) buckets.Last;
			// The same happens above the back: with the back at 5 and priority 7, buckets 6 and 7
			// are appended.
			if (yList.GetPriority() < priority)
			{
				while (yList.GetPriority() < priority)
				{
					yList = new Bucket(yList.GetPriority() + 1);
					buckets.AddLast(yList);
				}
				SetCells(buckets.LastCell, yList.AddLast(node), node);
				return;
			}
			ListCell<YList<Node>> listCell = buckets.FirstCell;
			for (; listCell != null; listCell = listCell.NextUnchecked())
			{
				yList = (Bucket) listCell.Info;
				if (yList.GetPriority() == priority)
				{
					break;
				}
			}
			SetCells(listCell, yList.AddLast(node), node);
		}

		private void SetCells(ListCell<YList<Node>> bucketCell, ListCell<Node> nodeCell, Node node)
		{
			bucketCells[node] = bucketCell;
			nodeCells[node] = nodeCell;
		}

		public void gNrR(Node node, int priority)
		{
			// Lowers the priority by one bucket per Decrement call; a target at or above the
			// current priority changes nothing.
			for (int i = ((Bucket) bucketCells[node].Info).GetPriority(); priority < i; i--)
			{
				Decrement(node);
			}
		}

		public int ANrM(Node node)
		{
			return ((Bucket) bucketCells[node].Info).GetPriority();
		}

		public void IncreaseTo(Node node, int priority)
		{
			// Each Increment moves the node up one bucket, so going from 2 to 5 takes three calls.
			for (int i = ((Bucket) bucketCells[node].Info).GetPriority(); priority > i; i++)
			{
				Increment(node);
			}
		}

    /// <summary>
    /// Removes the node with the smallest index from this stack
    /// and returns it.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public Node bNru()
		{
			// Empty front buckets are discarded before a node is taken from the lowest bucket that
			// still holds one.
			while (buckets.First.tRP == 0)
			{
				buckets.Pop();
			}
			count--;
			Node result = buckets.First.Pop();
			bucketCells[result] = null;
			nodeCells[result] = null;
			return result;
		}

		public void Clear()
		{
			buckets.Clear();
			count = 0;
		}

		/// <summary>
		/// The count is decremented here.
		/// </summary>
		public void Remove(Node node)
		{
			// The stored cells unlink the node directly; its bucket stays in place even if it
			// becomes empty.
			ListCell<Node> nodeCell = this.nodeCells[node];
	  
	  ListCell<YList<Node>> bucketCell = this.bucketCells[node];
	  this.nodeCells[node] = null;
	  this.bucketCells[node] = null;
	  bucketCell.Info.RemoveCell(nodeCell);
	  count--;
		}

		public Node yNre()
		{
			return PopFirst();
		}

		public Node PopFirst()
		{
			while (this.buckets.First.tRP == 0)
			{
				this.buckets.Pop();
			}
			this.count--;
			Node result = this.buckets.First.Pop();
			this.bucketCells[result] = null;
			this.nodeCells[result] = null;
			return result;
		}

		public Node PopLast()
		{
			while (this.buckets.Last.tRP == 0)
			{
				this.buckets.PopLast();
			}
			this.count--;
			Node result = this.buckets.Last.Pop();
			this.bucketCells[result] = null;
			this.nodeCells[result] = null;
			return result;
		}

		public void Increment(Node node)
		{
			ListCell<Node> nodeCell = this.nodeCells[node];
			ListCell<YList<Node>> bucketCell = this.bucketCells[node];
			Bucket yList = (Bucket)bucketCell.Info;
			YList<Node> yList2 = null;
			// Because priorities are consecutive, the next bucket cell holds priority plus one; at
			// the back, a new bucket with that priority is appended.
			ListCell<YList<Node>> listCell = bucketCell.NextUnchecked();
			if (listCell != null)
			{
				yList2 = listCell.Info;
				this.bucketCells[node] = listCell;
			}
			else
			{
				yList2 = new Bucket(yList.GetPriority() + 1);
				this.bucketCells[node] = this.buckets.AddLast(yList2);
			}
			yList.RemoveCell(nodeCell);
			this.nodeCells[node] = yList2.AddFirst(node);
		}

		public void Decrement(Node node)
		{
			ListCell<Node> nodeCell = this.nodeCells[node];
			ListCell<YList<Node>> bucketCell = this.bucketCells[node];
			Bucket bucket = (Bucket)bucketCell.Info;
			YList<Node> yList = null;
			// The previous bucket holds priority minus one; at the front, a new bucket with that
			// priority is prepended.
			ListCell<YList<Node>> listCell = bucketCell.PreviousUnchecked();
			if (listCell != null)
			{
				yList = listCell.Info;
				this.bucketCells[node] = listCell;
			}
			else
			{
				yList = new Bucket(bucket.GetPriority() - 1);
				this.bucketCells[node] = this.buckets.AddFirst(yList);
			}
			bucket.RemoveCell(nodeCell);
			this.nodeCells[node] = yList.AddFirst(node);
		}

		/// <summary>
		/// A node list tagged with the fixed priority shared by every node in it.
		/// </summary>
		internal sealed class Bucket : YList<Node>
		{
			internal int priority;

			internal Bucket(int priority)
			{
				this.priority = priority;
			}

			internal int GetPriority()
			{
				return priority;
			}
		}

		/// <summary>The smallest priority that a queued node has; empty front buckets are discarded.</summary>
		public int UAj()
		{
			while (this.buckets.First.tRP == 0)
			{
				this.buckets.Pop();
			}
			return ((Bucket) this.buckets.First).GetPriority();
		}

		/// <summary>Takes the node out of the queue, so it no longer counts.</summary>
		public void sAD(Node node)
		{
			Remove(node);
			this.count--;
		}

		/// <summary>Raises the node's priority to the value, as IncreaseTo does.</summary>
		public void CAi(Node node, int priority)
		{
			IncreaseTo(node, priority);
		}
	}
}
