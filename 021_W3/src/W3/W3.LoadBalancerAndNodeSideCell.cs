// O7DV and NodeSide, a node side in the other versions' port code, are this NodeSideCell.
global using O7DV = W3.NodeSideCell;
global using NodeSide = W3.NodeSideCell;
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class HierarchicalLayouter_LoadBalancer
	{
		private readonly IHierarchicalConstraintSupport _comparer;
		private readonly int[] _predecessor;
		private readonly int[] _successor;
		private readonly double[] _edgeWeights;
		private readonly zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext _context;
		private readonly int[] _rankArray;
		private readonly zaldaNia.Layout.Graph.LayoutGraph _graph;
		internal zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> hasTwoKeys;

		internal HierarchicalLayouter_LoadBalancer(zaldaNia.Layout.Graph.LayoutGraph graph, int[] rankArray, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context, IHierarchicalConstraintSupport comparer, int[] predecessor, int[] successor, double[] edgeWeights)
		{
			this._rankArray = rankArray;
			this._context = context;
			this._graph = graph;
			this._comparer = comparer;
			this._predecessor = predecessor;
			this._successor = successor;
			this._edgeWeights = edgeWeights;
		}

		/// <summary>
		/// True when a must not be placed before b, which blocks a swap in Check. Nodes of
		/// different groups, a group end before anything, anything before a group begin, columns
		/// out of order, the comparer or a reversed x order inside a chain each block it.
		/// </summary>
		internal bool IsLess(Node a, Node b)
		{
			HierarchicalLayoutNodeContext nodeContext = _context.GetNodeContext(a);
			HierarchicalLayoutNodeContext nodeContext2 = _context.GetNodeContext(b);
			if (nodeContext.GroupNode != nodeContext2.GroupNode)
			{
				return true;
			}
			if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd ||
			    nodeContext2.Type == HierarchicalLayoutNodeType.GroupBegin)
			{
				return true;
			}
			zaldaNia.Layout.Grid.LayoutGrid.Column columnA = nodeContext.Column;
			zaldaNia.Layout.Grid.LayoutGrid.Column columnB = nodeContext2.Column;
			if (columnA != null && columnB != null && columnA.CompareTo(columnB) > 0)
			{
				return true;
			}
			if (_comparer != null)
			{
				if (_comparer.XNjI(_graph, b, a))
				{
					return true;
				}
			}
			if (IsInConstraintChain(a, b))
			{
				if (a.Layout.X > b.Layout.X)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks whether neither of the given nodes is marked in the key mapper.
		/// </summary>
		/// <param name="a">Node A.</param>
		/// <param name="b">Node B.</param>
		/// <returns>True if a mapper is set and both nodes are unmarked, otherwise false.</returns>
		bool IsInConstraintChain(Node a, Node b)
		{
			if (hasTwoKeys == null)
			{
				return false;
			}
			else
			{
				return !hasTwoKeys[a] && !hasTwoKeys[b];
			}
		}

		/// <summary>
		/// True when the node can move by moved positions in its column without leaving the list or
		/// passing a node it must keep its order with; zero is always allowed.
		/// </summary>
		internal bool Check(ListCell<Node> current, int moved)
		{
			if (moved == 0)
			{
				return true;
			}

			bool isBackward = moved < 0;

			Node currentNode = current.Info;

			ListCell<Node> endcell = current;

			for (int m = 0; m < Math.Abs(moved); m++)
			{
				endcell = (isBackward) ? endcell.Previous : endcell.Next;
				if (endcell == null)
				{
					return false; // swapping would lead outside of column
				}

				var otherNode = endcell.Info;

				// The arguments are given in list order after the move, so the same IsLess test
				// covers both directions.
				if (IsLess(isBackward ? currentNode : otherNode, isBackward ? otherNode : currentNode))
				{
					return false; // swapping would violate partitioning order
				}
			}

			return true;
		}

		/// <summary>
		/// A missing array or a value of zero or less means the edge has no order value on that
		/// side.
		/// </summary>
		bool GetValue(zaldaNia.Layout.Graph.Edge edge, bool isPredecessor)
		{
			if (isPredecessor)
			{
				return _predecessor != null && _predecessor[edge.Index] > 0;
			}
			else
			{
				return _successor != null && _successor[edge.Index] > 0;
			}
		}

		int GetInt(zaldaNia.Layout.Graph.Edge edge, bool isPredecessor)
		{
			if (isPredecessor)
			{
				return _predecessor[edge.Index];
			}
			else
			{
				return _successor[edge.Index];
			}
		}

		/// <summary>
		/// Calculates the cost for moving the specified node by the given number of positions for the
		/// predecessor or successor edges.
		/// </summary>
		/// <param name="current">The node.</param>
		/// <param name="moved">The number of moved positions.</param>
		/// <param name="predecessor">If set to <c>true</c> use predecessor set.</param>
		/// <returns>The accumulated change of the weighted crossings caused by the move.</returns>
		internal double Cost(ListCell<Node> current, int moved, bool predecessor)
		{
			if (moved == 0)
			{
				return 0.0;
			}

			Node node = current.Info;

			// A node without edges on this side cannot gain or lose crossings there, so the cost
			// is zero.
			ILinkedItemEnumerable<Edge> outerEdges = EdgesFor(node, predecessor);
			if (outerEdges == null)
			{
				return 0.0;
			}

			YList<Node> bendNodes = new YList<Node>();
			ListCell<Node> nextnode = current;

			// A move longer than the rest of the column stops at its end, so only the nodes really
			// passed are counted.
			for (int m = 0; m < Math.Abs(moved); m++)
			{
				nextnode = (moved < 0) ? nextnode.Previous : nextnode.Next;
				if (nextnode == null)
				{
					break; // traversed complete column
				}
				bendNodes.Add(nextnode.Info);
			}
			// newCell lies one slot beyond the last passed node, so the moved node's rank never
			// ties with a passed node's rank. Example: oldCell 4, moved 2 gives newCell 7, past
			// nodes at 5 and 6; moved -2 gives 1, past nodes at 3 and 2.
			int oldCell = _rankArray[node.Index];
			int newCell;
			if (moved > 0)
			{
				newCell = oldCell + moved + 1;
			}
			else
			{
				newCell = oldCell + moved - 1;
			}

			double ci = 0.0;
			foreach (Node nm in bendNodes)
			{
				ILinkedItemEnumerable<Edge> innerEdges = EdgesFor(nm, predecessor);
				if (innerEdges != null)
				{
					ci += ComputeCi(node, oldCell, newCell, outerEdges, innerEdges, predecessor);
				}
			}

			return ci;
		}

		/// <summary>
		/// Returns the edges from the passed node. Which edge set to use depends on the direction.
		/// </summary>
		ILinkedItemEnumerable<Edge> EdgesFor(Node node, bool predecessor)
		{
			if ((predecessor && node.InDegree == 0) || (!predecessor && node.OutDegree == 0))
			{
				return null;
			}
			else
			{
				if (predecessor)
				{
					return node.InEdges;
				}
				else
				{
					return node.OutEdges;
				}
			}
		}

		/// <summary>
		/// This Method computes the change of the crossings between the edges of the moved node and the
		/// edges of a node it is moved past.
		/// </summary>
		/// <param name="node">The node to consider.</param>
		/// <param name="oldCell">The old cell of the node.</param>
		/// <param name="newCell">The new cell of the node.</param>
		/// <param name="nodeEdges">Specifies the Edges of the given node.</param>
		/// <param name="nodeMarker">The edges of the node that is passed.</param>
		/// <param name="predecessor">Specifies if predecessor set should be used.</param>
		/// <returns>The accumulated crossing weight difference.</returns>
		double ComputeCi(Node node, int oldCell, int newCell, ILinkedItemEnumerable<Edge> nodeEdges, ILinkedItemEnumerable<Edge> nodeMarker, bool predecessor)
		{
			double bend = 0.0;

			foreach (Edge edge in nodeEdges)
			{
				// find the index of the endpoint of that edge that is not node
				int otherNodeRank = _rankArray[edge.Opposite(node).Index];
				bool tryingToMoveThroughRankStart = false;

				// A rank of -1 marks an opposite endpoint with no index in this rank, so the edge
				// is replaced by an ExtendedEdge that follows on to its normal edge.
				if (otherNodeRank == -1)
				{
					tryingToMoveThroughRankStart = true;
				}
				foreach (Edge otherEdge in nodeMarker)
				{
					// find the indices of the other node's edges endpoints
					int globalOtherSource = _rankArray[predecessor ? otherEdge.Target.Index : otherEdge.Source.Index];
					int globalOtherTarget = _rankArray[predecessor ? otherEdge.Source.Index : otherEdge.Target.Index];
					bool otherTryingToMoveThroughRankEnd = globalOtherTarget == -1;

					bool oldPos;
					bool newPos;
					if (!tryingToMoveThroughRankStart && !otherTryingToMoveThroughRankEnd)
					{
						oldPos = IsAbove(edge, oldCell, otherNodeRank, otherEdge, globalOtherSource, globalOtherTarget, predecessor);
						newPos = IsAbove(edge, newCell, otherNodeRank, otherEdge, globalOtherSource, globalOtherTarget, predecessor);
					}
					else if (tryingToMoveThroughRankStart && otherTryingToMoveThroughRankEnd)
					{ // case 1: both tried to move through the start / end of the rank

						var extendedEdge1 = new ExtendedEdge(this, edge, predecessor);
						var extendedEdge2 = new ExtendedEdge(this, otherEdge, predecessor);
						// Two extended edges sharing their first edge have no crossing between
						// them, so the pair adds nothing.
						if (extendedEdge1.IsSpecial(extendedEdge2))
						{
							continue;
						}

						oldPos = IsAbove(extendedEdge1, extendedEdge2, predecessor);
						// Both spans must be updated for the move before the second comparison;
						// the old relation is taken first because Swap changes the indices in
						// place.
						extendedEdge1.Swap(node, oldCell, newCell);
						extendedEdge2.Swap(node, oldCell, newCell);
						newPos = IsAbove(extendedEdge1, extendedEdge2, predecessor);
					}
					else if (tryingToMoveThroughRankStart)
					{ /* normal edge extended edge, edge 1 tried to move through start */
						var edge1 = new ExtendedEdge(this, edge, predecessor);
						oldPos = IsAbove(edge1, otherEdge, globalOtherSource, predecessor);
						edge1.Swap(node, oldCell, newCell);
						newPos = IsAbove(edge1, otherEdge, globalOtherSource, predecessor);
					}
					else
					{
						/* extended edge normal edge, edge 2 tried to move through start */

						var otherEdge1 = new ExtendedEdge(this, otherEdge, predecessor);
						oldPos = IsAbove(otherEdge1, edge, oldCell, predecessor);

						otherEdge1.Swap(node, oldCell, newCell);
						newPos = IsAbove(otherEdge1, edge, newCell, predecessor);
					}
					// Only a flip of the above relation changes crossings; a pair that starts
					// crossing adds its weight product, one that stops crossing subtracts it.
					if (oldPos != newPos)
					{
						// Example: weights 2 and 3 give 6, added when the pair becomes crossed and
						// subtracted when it is no longer crossed.
						double cij = ComputeCij(edge, otherEdge);
						bend += newPos ? cij : -cij;
					}
				}
			}
			return bend;
		}

		/// <summary>
		/// Gets the weight for the given edge.
		/// </summary>
		/// <param name="first">The first.</param>
		/// <param name="second">The second.</param>
		/// <returns>A product of weights.</returns>
		double ComputeCij(Edge first, Edge second)
		{
			return _edgeWeights[first.Index] * _edgeWeights[second.Index];
		}

		/// <summary>
		/// determines if the given edges are crossed due to their endpoints
		/// </summary>
		/// <param name="edge">The edge.</param>
		/// <param name="edgeSource">The edge source.</param>
		/// <param name="edgeTarget">The edge target.</param>
		/// <param name="otherEdge">The other edge.</param>
		/// <param name="otherEdgeSource">The other edge source.</param>
		/// <param name="otherEdgeTarget">The other edge target.</param>
		/// <param name="predecessor">Specifies if it is the default order or the opposite.</param>
		/// <returns>If IsAbove returns <c>true</c> edge crosses otherEdge, otherwise <c>false</c>. </returns>
		bool IsAbove(Edge edge, int edgeSource, int edgeTarget,
		             Edge otherEdge, int otherEdgeSource, int otherEdgeTarget,
		             bool predecessor)
		{
			if (edgeSource < otherEdgeSource)
			{
				if (edgeTarget > otherEdgeTarget)
				{
					return true;
				}
				else if (edgeTarget == otherEdgeTarget)
				{
					return !Compare(edge, otherEdge, predecessor);
				}
			}
			else if (edgeSource > otherEdgeSource)
			{
				if (edgeTarget < otherEdgeTarget)
				{
					return true;
				}
				if (edgeTarget == otherEdgeTarget)
				{
					return !Compare(otherEdge, edge, predecessor);
				}
			}
			return false;
		}

		/// <summary>
		/// Determines whether the given edge and the otherEdge cross due to their endpoints
		/// given by the port constraint values.
		/// </summary>
		/// <param name="edge">The edge.</param>
		/// <param name="otherEdge">The other edge.</param>
		/// <param name="otherNodeIndex">Index of the other node.</param>
		/// <param name="predecessor">If set to <c>true</c>, specifies if predecessor set should be used.</param>
		/// <returns>Given by the port constraints if the first edge lies above the second edge.</returns>
		bool IsAbove(ExtendedEdge edge, Edge otherEdge, int otherNodeIndex, bool predecessor)
		{
			int edgeSource = edge.FirstEdgeIndex();
			int edgeTarget = edge.LastEdgeIndex();
			// Outside the span the other edge never meets this one; at an endpoint the order
			// values of the shared node decide.
			if (otherNodeIndex < edgeSource || otherNodeIndex > edgeTarget)
			{
				return false; // node does not lie within edgespan, no crossings
			}
			else
			{ // node lies within edgespan. check how port constraints would affect bend
				if (otherNodeIndex == edgeSource)
				{ // node is starting point
					return !Compare(otherEdge, edge.FirstEdge(), !predecessor);
				}
				else if (otherNodeIndex == edgeTarget)
				{ // node is ending point
					return !Compare(edge.LastEdge(), otherEdge, !predecessor);
				}

			}
			return true;
		}

		/// <summary>
		/// Determines whether the given edge and the otherEdge cross due to their endpoints
		/// given by the port constraint values.
		/// </summary>
		/// <param name="edge">The edge.</param>
		/// <param name="otherEdge">The other edge.</param>
		/// <param name="predecessor">If set to <c>true</c>, specifies if predecessor set should be used.</param>
		/// <returns>Given by the port constraints if the first edge lies above the second edge.</returns>
		bool IsAbove(ExtendedEdge edge, ExtendedEdge otherEdge, bool predecessor)
		{
			int edgeSource = edge.FirstEdgeIndex();
			int otherEdgeSource = otherEdge.FirstEdgeIndex();
			int edgeTarget = edge.LastEdgeIndex();
			int otherEdgeTarget = otherEdge.LastEdgeIndex();
			// Disjoint spans never cross and a span strictly inside the other is not counted;
			// shared endpoints fall to the order values at that node.
			if (edgeSource > otherEdgeTarget || edgeTarget < otherEdgeSource)
			{
				return false;   // endpoints do not lie within other edgespan, no crossings
			}
			else
			{
				if (edgeSource < otherEdgeSource && edgeTarget > otherEdgeTarget ||
				    otherEdgeSource < edgeSource && otherEdgeTarget > edgeTarget)
				{
					return false;   // one edge extends the other, no crossings
				}
				else if (edgeSource == otherEdgeSource && edgeTarget == otherEdgeTarget)
				{ // same span
					if (Compare(edge.FirstEdge(), otherEdge.FirstEdge(), !predecessor))
					{
						return !Compare(otherEdge.LastEdge(), edge.LastEdge(), !predecessor);
					}
					else
					{
						return !Compare(edge.LastEdge(), otherEdge.LastEdge(), !predecessor);
					}
				}
				else
				{
					if (edgeSource == otherEdgeSource)
					{ // same starting points
						Edge firstEdge = edge.FirstEdge();
						Edge firstOtherEdge = otherEdge.FirstEdge();
						if (otherEdgeTarget < edgeTarget)
						{
							return !Compare(firstEdge, firstOtherEdge, !predecessor);
						}
						else
						{
							return !Compare(firstOtherEdge, firstEdge, !predecessor);
						}
					}
					else if (edgeTarget == otherEdgeTarget)
					{ // same ending points
						Edge lastEdge = edge.LastEdge();
						Edge lastOtherEdge = otherEdge.LastEdge();

						if (otherEdgeSource < edgeSource)
						{
							return ! Compare(lastEdge, lastOtherEdge, !predecessor);
						}
						else
						{
							return ! Compare(lastOtherEdge, lastEdge, !predecessor);
						}
					}
					else if (edgeSource == otherEdgeTarget)
					{
						return ! Compare(otherEdge.LastEdge(), edge.FirstEdge(), !predecessor);
					}
					else if (otherEdgeSource == edgeTarget)
					{
						return ! Compare(edge.LastEdge(), otherEdge.FirstEdge(), !predecessor);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Compares the order values of the given two edges.
		/// </summary>
		/// <param name="e1">The first edge.</param>
		/// <param name="e2">The second edge.</param>
		/// <param name="predecessor">if true use predecessor arrays.</param>
		bool Compare(Edge e1, Edge e2, bool predecessor)
		{
			if (GetValue(e1, predecessor) && GetValue(e2, predecessor))
			{
				return GetInt(e1, predecessor) < GetInt(e2, predecessor);
			}
			return true;
		}

		/// <summary>
		/// Takes the first of the two fields that is not null for the side chosen by predecessor.
		/// </summary>
		internal static Edge FindNormalEdge(Edge extendedEdge, bool predecessor)
		{
			if (predecessor)
			{
				return extendedEdge.Next ?? extendedEdge.Previous;
			}
			else
			{
				return extendedEdge.NextLinked ?? extendedEdge.PreviousLinked;
			}
		}

		private sealed class EdgeEdgeSource
		{
			internal Edge Edge;
			internal Node Source;
			internal int Index;
		}

		private sealed class ExtendedEdge
		{
			EdgeEdgeSource left;

			EdgeEdgeSource right;

			readonly HierarchicalLayouter_LoadBalancer enclosingInstance;

			internal ExtendedEdge(HierarchicalLayouter_LoadBalancer enclosingInstance, Edge edge, bool predecessor)
			{
				this.enclosingInstance = enclosingInstance;
				Edge normalEdge = FindNormalEdge(edge, predecessor);
				Node source = predecessor ? edge.Target : edge.Source;
				Node otherSource = predecessor ? normalEdge.Target : normalEdge.Source;

				int xIndex = this.enclosingInstance._rankArray[source.Index];
				int yIndex = this.enclosingInstance._rankArray[otherSource.Index];

				this.left = new EdgeEdgeSource();
				this.right = new EdgeEdgeSource();

				// Left always holds the smaller rank index, so FirstEdgeIndex is never greater
				// than LastEdgeIndex; Swap keeps this.
				if (xIndex < yIndex)
				{
					this.left.Edge = edge;
					this.left.Source = source;
					this.left.Index = xIndex;
					this.right.Edge = normalEdge;
					this.right.Source = otherSource;
					this.right.Index = yIndex;
				}
				else
				{
					this.left.Edge = normalEdge;
					this.left.Source = otherSource;
					this.left.Index = yIndex;
					this.right.Edge = edge;
					this.right.Source = source;
					this.right.Index = xIndex;
				}
			}

			internal Edge FirstEdge()
			{
				return left.Edge;
			}

			internal Edge LastEdge()
			{
				return right.Edge;
			}

			internal int FirstEdgeIndex()
			{
				return left.Index;
			}

			internal int LastEdgeIndex()
			{
				return right.Index;
			}

			/// <summary>
			/// Moves an index of this span to match the node's move. If the node is an endpoint,
			/// its index becomes newIndex and the ends are swapped again so left keeps the smaller
			/// index. Otherwise an end sitting on newIndex is pushed one further past it, so it
			/// keeps its side of the moved node.
			/// </summary>
			internal void Swap(Node node, int oldIndex, int newIndex)
			{
				if (node == left.Source || node == right.Source)
				{
					if (left.Index == oldIndex)
					{
						left.Index = newIndex;
					}
					else if (right.Index == oldIndex)
					{
						right.Index = newIndex;
					}

					if (left.Index > right.Index)
					{
						var swap = right;
						right = left;
						left = swap;
					}
				}
				else if (left.Index == newIndex || right.Index == newIndex)
				{
					// Example: oldIndex 4, newIndex 7 gives 8; oldIndex 4, newIndex 1 gives 0.
					int newBackupIndex = newIndex < oldIndex ? newIndex - 1 : newIndex + 1;
					if (left.Index == newIndex)
					{
						left.Index = newBackupIndex;
					}
					else
					{
						right.Index = newBackupIndex;
					}
				}
			}

			/// <summary>
			/// Determines whether the first edge of this edge is the first or last edge of the given one.
			/// </summary>
			/// <param name="edge">The edge.</param>
			/// <returns>true if the edges share that edge, otherwise false.</returns>
			internal bool IsSpecial(ExtendedEdge edge)
			{
				return FirstEdge() == edge.FirstEdge() || FirstEdge() == edge.LastEdge();
			}
		}

	}
	/// <summary>
	/// Holds the layers and tracks at one side of a node.
	/// </summary>
	internal sealed class NodeSideCell
	{
		private const int Top = 0;
		private const int Right = 1;
		private const int Bottom = 2;
		private const int Left = 3;

		public YList<EdgeBucket> Layers()
		{
			return _layers;
		}
		readonly YList<EdgeBucket> _layers;
		public YList<EdgeBucket> Tracks()
		{
			return _tracks;
		}
		readonly YList<EdgeBucket> _tracks;
		public EdgeBucket FirstLayer()
		{
			return _firstLayer;
		}
		readonly EdgeBucket _firstLayer;
		public EdgeBucket SecondLayer()
		{
			return _secondLayer;
		}
		readonly EdgeBucket _secondLayer;
		public EdgeBucket FirstTrack()
		{
			return _firstTrack;
		}
		readonly EdgeBucket _firstTrack;

		/// <summary>
		/// The side represented by this cell.
		/// </summary>
		/// <value>The side.</value>
		public int Side()
		{
			return _side;
		}
		readonly int _side;

		/// <summary>
		/// True, if the node is placed at the top or at the bottom.
		/// </summary>
		/// <value>True, if this cell is horizontal for this node.</value>
		public bool IsHorizontal()
		{
			// Top and Bottom are the even side values, so the low bit separates horizontal from
			// vertical sides.
			return (Side() & 1) == 0;
		}

		/// <summary>
		/// Initializes a new instance of this NodeSideCell class.
		/// </summary>
		/// <param name="side">The side represented by this cell.</param>
		/// <param name="layout">The actual layout of the corresponding node.</param>
		public NodeSideCell(int side, zaldaNia.Layout.Graph.NodeLayout layout)
		{
			_side = side;
			_layout = layout;
			_layers = new YList<EdgeBucket>();
			_tracks = new YList<EdgeBucket>();
			// The first and second layer and the first track always exist, so these lists are
			// never empty.
			_firstLayer = new EdgeBucket();
			Layers().Add(FirstLayer());
			_secondLayer = new EdgeBucket();
			Layers().Add(SecondLayer());
			_firstTrack = new EdgeBucket();
			Tracks().Add(FirstTrack());
		}

		/// <summary>
		/// Inserts all layers and tracks of the given cell in front of the
		/// layers and tracks of this cell.
		/// </summary>
		/// <param name="rhs">The cell whose layers and tracks should be added.</param>
		public void AddLayersAndTracks(NodeSideCell rhs)
		{
			ListCell<EdgeBucket> cell = Layers().FirstCell;
			foreach (EdgeBucket otherTrack in rhs.Layers())
			{
				Layers().InsertBefore(otherTrack, cell);
			}
			cell = Tracks().FirstCell;
			foreach (EdgeBucket otherTrack in rhs.Tracks())
			{
				Tracks().InsertBefore(otherTrack, cell);
			}
		}

		public void Reset()
		{
			foreach (EdgeBucket layer in Layers())
			{
				layer.Clear();
			}
			foreach (EdgeBucket track in Tracks())
			{
				track.Clear();
			}
		}

		/// <summary>
		/// Returns the size of the node in this cell.
		/// </summary>
		/// <value>The width of the node for the top and bottom side, otherwise its height.</value>
		public double NodeSize()
		{
			// Even sides (Top, Bottom) use the width, odd sides the height.
			return (Side() & 1) != 1 ? _layout.Width : _layout.Height;
		}
		/// <summary>
		/// Returns the distance from the border of the node in this cell to a point in space.
		/// </summary>
		/// <value>The distance to the border in the direction perpendicular to the cell's layer</value>
		public double DistanceToBorder(PointD p, bool useCurrentLayout)
		{

			double x = IsHorizontal() ? p.X : p.Y;
			return DistanceToBorderAt(x, useCurrentLayout);
		}

		/// <summary>
		/// Returns the distance from the border of the node in this cell to a point in space.
		/// </summary>
		/// <param name="x">A coordinate relative to the center of this node along this side.</param>
		/// <param name="useCurrentLayout">Whether the coordinate is measured in the opposite direction.</param>
		/// <value>The distance to the border in the direction perpendicular to the cell's layer</value>
		public double DistanceToBorderAt(double x, bool useCurrentLayout)
		{
			double half = NodeSize() / 2.0;
			// Bottom and Left count along the side in the opposite direction, so the sign of x
			// flips for them.
			bool bottomOrLeft = Side() == Bottom || Side() == Left;

			if (useCurrentLayout)
			{
				// Example: size 40, x 5, Top gives 15 with the current layout and 25 otherwise.
				return bottomOrLeft ? half + x : half - x;
			}
			return bottomOrLeft ? half - x : half + x;
		}
		/// <summary>
		/// Computes the offset from the center of this cell's node to a given index along
		/// the side of this cell.
		/// </summary>
		public PointD GetOffset(double index, bool useNewLayout)
		{
			return new PointD(GetOffsetX(index, useNewLayout), GetOffsetY(index, useNewLayout));
		}
		/// <summary>
		/// Computes the horizontal offset from the center of this cell's node to a given index along
		/// the side of this cell.
		/// </summary>
		double GetOffsetX(double index, bool useCurrentLayout)
		{
			// Both branches walk the side in opposite directions; the fixed coordinate of a side
			// is the same in both.
			if (useCurrentLayout)
			{
				switch (Side())
				{
					case Top:
						// Example: width 40, index 10 on Top gives 10 here and -10 otherwise.
						return _layout.Width * 0.5 - index;
					case Right:
						return _layout.Width * 0.5;
					case Bottom:
						return _layout.Width * -0.5 + index;
					case Left:
						return _layout.Width * -0.5;
					default:
						throw new Exception("Cannot be!");
				}
			}
			switch (Side())
			{
				case Top:
					return _layout.Width * -0.5 + index;
				case Right:
					return _layout.Width * 0.5;
				case Bottom:
					return _layout.Width * 0.5 - index;
				case Left:
					return _layout.Width * -0.5;
				default:
					throw new Exception("Cannot be!");
			}
		}
		/// <summary>
		/// Computes the vertical offset from the center of this cell's node to a given index along
		/// the side of this cell.
		/// </summary>
		public double GetOffsetY(double index, bool useCurrentLayout)
		{
			if (useCurrentLayout)
			{
				switch (Side())
				{
					case Top:
						return _layout.Height * -0.5;
					case Right:
						return _layout.Height * 0.5 - index;
					case Bottom:
						return _layout.Height * 0.5;
					case Left:
						return _layout.Height * -0.5 + index;
					default:
						throw new Exception("Cannot be!");
				}
			}
			switch (Side())
			{
				case Top:
					return _layout.Height * -0.5;
				case Right:
					return _layout.Height * -0.5 + index;
				case Bottom:
					return _layout.Height * 0.5;
				case Left:
					return _layout.Height * 0.5 - index;
				default:
					throw new Exception("Cannot be!");
			}
		}

		/// <summary>
		/// Gets the distance between the border for the given node and the
		/// end point of the given edge in this side.
		/// </summary>
		/// <param name="edge">The edge to check.</param>
		/// <param name="node">The node at which the port is located to
		/// which the distance should be examined.</param>
		/// <param name="useCurrentLayout">Whether to use the current layout.</param>
		/// <returns>A <see cref="double"/> value representing the distance to the port from the border of this node.</returns>
		public double GetPortDistance(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Node node, bool useCurrentLayout)
		{
			PointD offset = (edge.Source == node) ? edge.SourcePortOffset : edge.TargetPortOffset;
			bool horizontal = Side() == Top || Side() == Bottom;
			if (horizontal)
			{
				double width = node.Layout.Width;
				// Example: width 40, offset.X 5 gives 25 without the current layout; on Bottom the
				// result is 40 - 25 = 15.
				double dist = (!useCurrentLayout) ? width * 0.5 + offset.X : width * 0.5 - offset.X;
				if (Side() == Top)
				{
					return dist;
				}
				else
				{
					return width - dist;
				}
			}
			else
			{
				double height = node.Layout.Height;
				double dist = (!useCurrentLayout) ? height * 0.5 + offset.Y : height * 0.5 - offset.Y;
				if (Side() == Right)
				{
					return dist;
				}
				else
				{
					return height - dist;
				}
			}
		}

		/// <summary>
		/// Gets a list with the edges of all layers and tracks of this cell
		/// </summary>
		/// <returns>List with the edges in sorted order</returns>
		public List<zaldaNia.Layout.Graph.Edge> GetEdges(bool reverse = false)
		{
			List<zaldaNia.Layout.Graph.Edge> edges = new List<zaldaNia.Layout.Graph.Edge>();
			//Attention the order is important
			if (reverse)
			{
				foreach (EdgeBucket jtrack in Tracks())
				{
					edges.AddRange(jtrack.GetEdges());
				}
				for (ListCell<EdgeBucket> cell = Layers().LastCell;
				     cell != null;
				     cell = cell.Previous)
				{
					for (ListCell<zaldaNia.Layout.Graph.Edge> edgeCell = cell.Info.GetEdges().LastCell;
					     edgeCell != null;
					     edgeCell = edgeCell.Previous)
					{
						edges.Add(edgeCell.Info);
					}
				}
			}
			else
			{
				foreach (EdgeBucket track in Layers())
				{
					edges.AddRange(track.GetEdges());
				}
				for (ListCell<EdgeBucket> cell = Tracks().LastCell;
				     cell != null;
				     cell = cell.Previous)
				{
					for (ListCell<zaldaNia.Layout.Graph.Edge> edgeCell = cell.Info.GetEdges().LastCell;
					     edgeCell != null;
					     edgeCell = edgeCell.Previous)
					{
						edges.Add(edgeCell.Info);
					}
				}
			}
			return edges;
		}

		static string SideToString(int side)
		{
			switch (side)
			{
				case Top:
					return "Top";
				case Right:
					return "Right";
				case Bottom:
					return "Bottom";
				case Left:
					return "Left";
				default:
					return side.ToString();
			}
		}

		readonly zaldaNia.Layout.Graph.NodeLayout _layout;

		public override string ToString()
		{
			return "NodeSide (" + SideToString(Side()) + ")";
		}
	}
}
