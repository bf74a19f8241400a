namespace W3
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;

	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Grid;
	using zaldaNia.Layout.Organic;
	using zaldaNia.Utils;

	using Edge = zaldaNia.Layout.Graph.Edge;
	using Node = zaldaNia.Layout.Graph.Node;

	/// <summary>
	/// Layout stage that places tree-like nodes touching their parent
	/// within the organic layout style.
	/// <p>
	/// This class is for internal use only.
	/// </p>
	/// </summary>
	internal class LeafNodePlacementStage : LayoutStageBase
	{
		private double leafNodeDistance = 0;

		internal static readonly NodeDataKey<bool> LeafNodeKey = bXdP.dXgE;

		private readonly OrganicLayout layout;

		private double leafNodeOffset = 30;

		private DateTime t0;

		private TimeSpan timeout = TimeSpan.MaxValue;

		/// <summary>
		/// Instantiates a new instance using the provided layout instance for configuration data.
		/// </summary>
		public LeafNodePlacementStage(OrganicLayout layout) : base(null)
		{
			this.layout = layout;
		}

		/// <summary>
		/// Gets the to-parent-distance for leaf nodes.
		/// </summary>
		public double LeafNodeOffset
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => leafNodeOffset;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => leafNodeOffset = value;

		}

		/// <summary>
		/// Gets the current running time limit
		/// </summary>
		public TimeSpan Timeout
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => timeout;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => timeout = value;

		}

		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			t0 = TimeLimitClock.Start();

			ApplyCoreLayout(graph);

			// The leaf pass is skipped when the run was aborted or the first core run used up the
			// time limit.
			if (graph.Context.LayoutAbortController.Check() || !isActive())
			{
				return;
			}

			// Leaves are only moved when at least this far from the parent; with an offset of 30
			// this is 60, and any offset below 25 still gives 50.
			leafNodeDistance = Math.Max(LeafNodeOffset * 2, 50);

			// A second core run is needed only when some leaf moved, so the rest of the layout can
			// adapt to the new leaf positions.
			if (addTouchingLeaves(graph))
			{
				// invoke reconfigured CoreLayout again
				ApplyCoreLayout(graph);
			}
		}

		/// <summary>
		/// Determine if this algorithm still runs within its time budget.
		/// </summary>
		/// <returns><code>true</code> if this algorithm has time left, <code>false</code> otherwise.</returns>
		private bool isActive()
		{
			// TimeSpan.MaxValue means no limit and is checked first, so the elapsed time is never
			// compared against it.
			return Timeout == TimeSpan.MaxValue || Timeout > TimeLimitClock.Elapsed(t0);
		}

		private bool addTouchingLeaves(LayoutGraph graph)
		{
			// Without leaf marks there is nothing to move, so the stage reports no change.
			if (!(graph.Context.GetItemData(LeafNodeKey) is IMapper<Node, bool> leafMapper))
			{
				return false;
			}

			var leaves = new YList<Node>();
			// Indexed by node index; for each node this counts edges to marked leaves, so a parent
			// with many leaves is left alone.
			var degree = new int[graph.Nodes.Count];
			foreach (var node in graph.Nodes)
			{
				if (leafMapper[node])
				{
					leaves.Add(node);
					foreach (var edge in node.Edges)
					{
						var opposite = edge.Opposite(node);
						degree[opposite.Index]++;
					}
				}
			}
			// The star size is capped at 5, so a parent keeps its leaves close only while it has
			// fewer than five leaf neighbours.
			var starSubstructureSize = Math.Min(5, layout.StarSubstructureSize);
			var fixedNodes = graph.Context.GetItemData(RemoveOverlapsStage.FixedNodeDataKey);
			LayoutGraphGrouping grouping = null;
			if (GraphPathHelpers.HasLayoutGrid(graph))
			{
				grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			}

			var griddedLayoutData = graph.Context.
				GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
			var result = false;
			foreach (var leafNode in leaves)
			{
				YList<Node> parents = getNonSelfLoopOpposites(leafNode);
				// Only a leaf with exactly one distinct non-self-loop neighbour has a parent;
				// several parallel edges to that neighbour still count as one.
				Node parentNode = parents.Count == 1 ? parents.First : null;
				if (parentNode != null && !isFixed(leafNode, fixedNodes) &&
					degree[parentNode.Index] < starSubstructureSize)
				{
					var bounds = leafNode.Layout.Bounds;
					var nodeDistance = RectangleGeometry.GetEuclideanDistance(bounds, parentNode.Layout.Bounds);
					if (isApplicable(leafNode, parentNode, nodeDistance, grouping, griddedLayoutData))
					{
						var origin = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
						var v = new MutableVector2D(parentNode.Layout.Center, origin);
						v.Normalize();
						// Shortens the parent-to-leaf vector so that the leaf ends LeafNodeOffset
						// away. For example, with a distance of 100 and an offset of 30, the leaf
						// moves 70 toward its parent.
						v.Scale(nodeDistance - LeafNodeOffset);
						var mp = MutableVector2D.MovePoint(origin, v);

						// set new location
						leafNode.Layout.SetCenter(mp.X, mp.Y);
						result = true;
					}
				}
			}
			return result;
		}

		private static bool isFixed(Node node, IMapper<Node, bool> tagger)
		{
			return tagger != null && tagger[node];
		}

		/// <summary>
		/// Collects the distinct opposite nodes of the given node, ignoring self-loops.
		/// </summary>
		private static YList<Node> getNonSelfLoopOpposites(Node node)
		{
			var nodes = new YList<Node>();
			var set = new System.Collections.Generic.HashSet<Node>();
			foreach (var edge in node.Edges)
			{
				var opposite = edge.Opposite(node);
				if (!edge.SelfLoop && set.Add(opposite))
				{
					nodes.Add(opposite);
				}
			}
			return nodes;
		}

		private bool isApplicable(Node childNode, Node parentNode, double nodeDistance, LayoutGraphGrouping grouping, IMapper<Node, LayoutGrid.CellDescriptor> griddedLayoutData)
		{
			if (nodeDistance < leafNodeDistance)
			{
				return false;
			}
			// A leaf is not moved next to a parent in a different group, so it never leaves its
			// group.
			if (grouping != null && !ReferenceEquals(grouping.GetParent(parentNode), grouping.GetParent(childNode)))
			{
				return false;
			}
			if (griddedLayoutData != null)
			{
				var child = griddedLayoutData[parentNode];
				var parent = griddedLayoutData[childNode];
				// With grid data, either both nodes have no cell descriptor, or both lie in the
				// same cell.
				return child == null ? parent == null : child.Equals(parent);
			}
			return true;
		}

	}

}
