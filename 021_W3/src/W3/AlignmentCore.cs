/*
 * Lays out the nodes of a layout graph on shared alignment lanes and, when a layout grid is
 * registered, keeps them inside their grid cells. ApplyLayout clamps the per-node snap offsets,
 * hands control to the subclass's ComputeLayoutInternal, writes the lane indices into item data,
 * rebuilds group bounds when grouping is present, and finally clears all per-run fields in
 * CleanUp. Between those steps, helpers wrap nodes as NodeConstraint/NodeLine items and group them
 * into lanes through LaneAssigner. They also create grid-line constraints and separation
 * constraints on a ConstraintLayouter, and copy the solved grid-line positions back into the grid.
 * CollectNeededItems must run before the lane and grid helpers, because it allocates
 * vertexToColumn/vertexToRow and loads the grid, cell data and grouping view that those helpers
 * read.
 */
#nullable disable
namespace W3
{
	using System;
	using zaldaNia.Geometry;
	using zaldaNia.Layout.Graph;
	using Geometry = zaldaNia.Geometry;
	using Grid = zaldaNia.Layout.Grid;

	/// <summary>
	/// Subclasses supply the layout run and the per-lane rules through the four abstract members.
	/// This base class holds the state for one run and the shared constraint-building steps.
	/// </summary>
	abstract class AlignmentCore
	{
		protected LayoutGraph graph;
		protected LayoutAbortController abortController;
		protected LayoutGraphGrouping groupLayoutHelper;

		/// <summary>
		/// True when the graph is not flat. Only then are groupLayoutHelper and the two offset
		/// arrays created.
		/// </summary>
		protected bool hasGroups;
		// per-node offsets, accumulated while nodes are moved
		internal double[] xoffsets;
		internal double[] yoffsets;
		/// <summary>
		/// True when GraphPathHelpers finds a layout grid; it gates all grid and cell-descriptor
		/// loading in CollectNeededItems.
		/// </summary>
		protected bool considerGrid;

		protected Grid.LayoutGrid grid;
		/// <summary>
		/// Read-only cell data handed to each NodeLine. It stays null when no grid is considered,
		/// so GetFixedLanes then returns -1 for both indices.
		/// </summary>
		protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cellInfo;

		/// <summary>
		/// Writable mapper for the same data key, which PropagateCellDescriptor updates. CleanUp
		/// calls Restore on it and then drops it, so the next run fetches it again.
		/// </summary>
		private MapperBase<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> gridNodesCellInfo;

		/// <summary>
		/// Each array holds one more entry than there are rows or columns, and entry k is the grid
		/// line before row or column k. An array is set to null when no lane carries cell data, and
		/// ApplyGridResult then leaves that direction of the grid unchanged.
		/// </summary>
		protected GridLineConstraint[] columnConstraints;
		protected GridLineConstraint[] rowConstraints;
		/// <summary>
		/// Lane index per node.Index, filled by ProcessVerticalBusGroups and published by
		/// StoreRowAndColumnIndices. Nodes that belong to no lane keep the default 0.
		/// </summary>
		protected internal int[] vertexToColumn;
		protected internal int[] vertexToRow;
		/// <summary>
		/// Set by FilterLines: horizontalLines keeps only the y lanes, verticalLines only the x
		/// lanes, each with items filtered by CanSnap.
		/// </summary>
		protected LaneAssigner.Result horizontalLines;
		protected LaneAssigner.Result verticalLines;
		protected bool intraCompBAMode;

		protected bool keepOriginalEdgePorts;
		/// <summary>
		/// Clamped snap offset per node, filled once per run by InitSnappingOffsets and read by
		/// CreateNode through GetSnappingOffset.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.PointD> snappingNodeOffsetMapper;

		protected abstract void ComputeLayoutInternal(LayoutGraph graph);

		/// <summary>
		/// Decides per lane whether RestrictOuterLines, ApplyEdgeDistanceConstraints and
		/// FixBacklines take the lane into account.
		/// </summary>
		protected abstract bool IsHorizontalAlignmentCompGroup(LaneAssigner.Lane component);

		/// <summary>
		/// May return null; GetCellDataPerLine fills such gaps from neighbouring lanes.
		/// </summary>
		protected abstract zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor GetCellLocation(LaneAssigner.Lane component);

		/// <summary>
		/// Called by CreateInterConstraints once per lane member, after
		/// LaneAssigner.ComputeOverlaps has run on the lanes.
		/// </summary>
		protected abstract void CreateIntraConstraints(ConstraintLayouter layouter, zaldaNia.Layout.ConstraintOrientation orientation, LaneAssigner.Item line, IConstraintLayoutNode constrainePartner);

		[System.Runtime.CompilerServices.SpecialName]
		public bool KeepOriginalEdgePorts()
		{
			return keepOriginalEdgePorts;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public void KeepOriginalEdgePorts(bool value)
		{
			keepOriginalEdgePorts = value;
		}

		/// <summary> Entry point for concrete sub classes. </summary>
		internal void ApplyLayout([zaldaNia.Annotations.NotNull] LayoutGraph graph)
		{
			this.graph = graph;
			abortController = graph.Context.LayoutAbortController;

			// Offsets must exist before ComputeLayoutInternal, because CreateNode reads them
			// through GetSnappingOffset while building NodeConstraints.
			InitSnappingOffsets();

			ComputeLayoutInternal(graph);

			// Runs after the layout so that vertexToColumn/vertexToRow hold the final lane
			// indices, and before CleanUp, which sets those arrays to null.
			StoreRowAndColumnIndices();

			// groupLayoutHelper is set only when CollectNeededItems found groups, so flat graphs
			// skip the group-bounds pass.
			if (groupLayoutHelper != null)
			{
				RecalculateGroupNodeBoundsAndProcessEdges();
			}

			// Must come last: it resets edge paths, restores the cell mapper and clears every
			// per-run field, so no helper can be used after this call.
			CleanUp(graph);
		}

		private void InitSnappingOffsets()
		{
			// Null when no snap offsets are registered. In that case every node gets (0,0), so
			// GetSnappingOffset finds an entry for each node present now.
			var offsetMapper = this.graph.Context.GetItemData<IPoint>(zaldaNia.Layout.AlignmentStage.SnapOffsetDataKey);
			this.snappingNodeOffsetMapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.PointD>();
			foreach (Node node in this.graph.Nodes)
			{
				PointD offset = GetClampedSnappingNodeOffset(offsetMapper, node);
				this.snappingNodeOffsetMapper[node] = offset;
			}
		}

		/// <summary>
		/// Clamps the requested offset to the node's half extents so the snap point stays inside
		/// the node. For example, a 40×20 node with offset (30,-5) gets (20,-5). A missing offset,
		/// or a group node with children, yields (0,0).
		/// </summary>
		private PointD GetClampedSnappingNodeOffset(zaldaNia.Utils.IMapper<Node, IPoint> offsetMapper, Node node)
		{
			if (offsetMapper == null)
			{
				return new PointD(0.0, 0.0);
			}
			var offset = offsetMapper[node];
			if (offset == null || (groupLayoutHelper != null && groupLayoutHelper.HasChildren(node)))
			{
				return new PointD(0.0, 0.0);
			}
			double halfWidth = node.Layout.Width * 0.5;
			double halfHeight = node.Layout.Height * 0.5;
			var snappingX = Math.Max(-halfWidth, Math.Min(halfWidth, offset.X));
			var snappingY = Math.Max(-halfHeight, Math.Min(halfHeight, offset.Y));
			return new PointD(snappingX, snappingY);
		}

		/// <summary>
		/// Collects all items from the graph which we will need to know during the layouting procedure.
		/// </summary>
		internal void CollectNeededItems(LayoutGraph graph)
		{
			// Indexed by node.Index, so these are sized to the node count before any lane index is
			// written.
			vertexToColumn = new int[graph.Nodes.Count];
			vertexToRow = new int[graph.Nodes.Count];

			// get and cache needed items:
			considerGrid = GraphPathHelpers.GetLayoutGrid(graph) != null;
			hasGroups = !GraphPathHelpers.IsFlat(graph);

			// The grouping view and offset arrays exist only for grouped graphs.
			// NodeConstraint.CNwj and CleanUp check groupLayoutHelper before touching them.
			if (hasGroups)
			{
				groupLayoutHelper = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
				xoffsets = new double[graph.Nodes.Count];
				yoffsets = new double[graph.Nodes.Count];
			}

			if (considerGrid)
			{
				grid = GraphPathHelpers.GetLayoutGrid(graph);

				// cellInfo is the read-side data; gridNodesCellInfo is fetched as a mapper for the
				// same key and is the one PropagateCellDescriptor writes into.
				cellInfo = graph.Context.GetItemData<zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor>(zaldaNia.Layout.Grid.LayoutGrid.LayoutGridCellDescriptorDataKey);
				if (gridNodesCellInfo == null)
				{
					gridNodesCellInfo = graph.Context.GetItemMapper<zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor>(zaldaNia.Layout.Grid.LayoutGrid.LayoutGridCellDescriptorDataKey, true);
				}

				// Propagation needs both the grid mapper and the grouping view. On flat graphs
				// groupLayoutHelper is null, so nothing happens.
				PropagateGridCellInfoToGroups();
			}
		}

		/// <summary>
		/// Propagates the grid info attached to group nodes to all their children.
		/// </summary>
		private void PropagateGridCellInfoToGroups()
		{
			// Starts at the root's direct children. Each top-level subtree is resolved recursively
			// and its result is not needed here.
			if (groupLayoutHelper != null)
			{
				foreach (var rootChild in groupLayoutHelper.GetChildren((this.groupLayoutHelper.Root)))
				{
					PropagateCellDescriptor(rootChild, this.groupLayoutHelper, this.gridNodesCellInfo);
				}
			}
		}

		/// <summary>
		/// Assigns lanes with the current snapDistance, then records each node's lane position. Y
		/// lanes go into vertexToColumn when the policy is SnapXY or has value 0; x lanes go into
		/// vertexToRow when it is SnapX or SnapXY.
		/// </summary>
		internal LaneAssigner.Result GenerateLines(zaldaNia.Layout.AlignmentPolicy alignmentPolicy, ArrayList<LaneAssigner.Item> lines)
		{
			var baComp = new LaneAssigner(lines, snapDistance, alignmentPolicy, this.abortController);
			LaneAssigner.Result baCompGroups = baComp.AssignLanes();
			if (alignmentPolicy == 0 || alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapXY)
			{
				ProcessVerticalBusGroups(baCompGroups.yLanes, true);
			}

			if (alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapX || alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapXY)
			{
				ProcessVerticalBusGroups(baCompGroups.xLanes, false);
			}

			return baCompGroups;
		}

		/// <summary>
		/// Two descriptors conflict only when both are fixed (non-null, not dynamic) and differ in
		/// row or column index. For example, (1,2) against a dynamic cell passes, and (1,2) against
		/// (0,2) fails.
		/// </summary>
		private static bool AreCompatibleWithGroupedNodePartOfGridCell(zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor a, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor b)
		{
			return
				a == null || a.IsDynamic
				|| b == null || b.IsDynamic
				|| (a.Row.Index == b.Row.Index && a.Column.Index == b.Column.Index);
		}

		/// <summary>
		/// Retrieve the grid info of all the children of group nodes directly from the group nodes themselves.
		/// </summary>
		private zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor PropagateCellDescriptor(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraphGrouping helper, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cellDataMapper)
		{
			// Leaves and empty groups return their own descriptor. A group returns the fixed cell
			// it ends up with, possibly taken from its children, or its own descriptor when no
			// child is fixed.
			if (!helper.IsGroupNode(node) || !helper.HasChildren(node))
			{
				return cellDataMapper[node];
			}

			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor groupDataCell = cellDataMapper[node];
			zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> children = helper.GetChildren(node);
			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor childDataCell = null;

			// Children are resolved first, bottom-up. Each child's effective cell must match the
			// group's cell and the first fixed cell seen among its siblings, or an
			// InvalidOperationException is thrown.
			foreach (var child in children)
			{
				zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor childDescriptor = PropagateCellDescriptor(child, helper, cellDataMapper);

				if (!AreCompatibleWithGroupedNodePartOfGridCell(groupDataCell, childDescriptor))
				{
					throw new System.InvalidOperationException("Node in a group node must be assigned to the same cell as the group node");
				}
				if (!AreCompatibleWithGroupedNodePartOfGridCell(childDataCell, childDescriptor))
				{
					throw new System.InvalidOperationException("Child nodes of group node must be assigned to the same cell.");
				}
				// Only the first fixed descriptor is kept. Later fixed ones have already been
				// checked against it above.
				if (childDataCell == null && childDescriptor != null && childDescriptor.IsDynamic == false)
				{
					childDataCell = childDescriptor;
				}
			}

			// The second pass fills children that are still unplaced. A child group that adopted a
			// fixed cell from its own children in the first pass is not null any more and is left
			// alone. For example, group G with children A at (1,2) and B with no cell gives B and
			// all of B's descendants (1,2).
			foreach (var child in children)
			{
				if (cellDataMapper[child] == null || cellDataMapper[child].IsDynamic)
				{
					PropagateEffectiveGroupCellDescriptorToItsDescendents(child, helper, cellDataMapper, childDataCell);
				}
			}

			// The group adopts its children's fixed cell only when it had none of its own. A fixed
			// group cell was already checked against every child above.
			if (childDataCell != null)
			{
				if (groupDataCell == null || groupDataCell.IsDynamic)
				{
					groupDataCell = childDataCell;
					cellDataMapper[node] = groupDataCell;
				}
			}
			return groupDataCell;
		}

		/// <summary>
		/// Overwrites the whole subtree unconditionally, including with null when no sibling had a
		/// fixed cell.
		/// </summary>
		private static void PropagateEffectiveGroupCellDescriptorToItsDescendents(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraphGrouping helper, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cellDataMapper, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor childDataCell)
		{
			cellDataMapper[node] = childDataCell; // inner group nodes also need the right cellInfo
			if (helper.HasChildren(node))
			{
				foreach (var child in helper.GetChildren(node))
				{
					PropagateEffectiveGroupCellDescriptorToItsDescendents(child, helper, cellDataMapper, childDataCell);
				}
			}
		}

		/// <summary>
		/// Recalculates the bounds of group nodes based on the final node layout.
		/// </summary>
		private void RecalculateGroupNodeBoundsAndProcessEdges()
		{
			// Unless original ports are kept, edge paths are reset before the group layout runs.
			if (!this.keepOriginalEdgePorts)
			{
				foreach (var e in this.graph.Edges)
				{
					e.ResetPath(true);
				}
			}
			var gb = new zaldaNia.Layout.Grouping.GroupBoundsCalculator();
			// Zero padding so the recomputed bounds come only from the children and, if enabled,
			// their labels.
			gb.DefaultPadding = new InsetsD(0, 0, 0, 0); // no automatic padding
			gb.ConsiderNodeLabels = considerNodeLabels;
			// Hides any per-group layout algorithm registered in item data, so the
			// RecursiveGroupLayout built with a null core layout only fits group bounds around the
			// placed children. The data is restored right after.
			var clean = this.graph.Context.HideItemData<zaldaNia.Layout.ILayoutAlgorithm>(zaldaNia.Layout.Grouping.RecursiveGroupLayout.GroupNodeLayoutDataKey);
			using (graph.Context.PushLayer(null))
			{
				zaldaNia.Layout.Grouping.RecursiveGroupLayout recursiveGroupLayout = new zaldaNia.Layout.Grouping.RecursiveGroupLayout(null, gb) { ConsiderEmptyGroups = false };
				recursiveGroupLayout.ApplyLayout(this.graph);
			}
			clean.Restore();
		}

		/// <summary>
		/// Stores the column and row index of each node in the corresponding item data.
		/// </summary>
		private void StoreRowAndColumnIndices()
		{
			// Either key may be unregistered. Only the registered mappers are filled, and the node
			// loop is skipped when neither is.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> columnToVertex = this.graph.Context.GetItemData<int>(zaldaNia.Layout.AlignmentStage.PrimaryIndexDataKey);
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> rowToVertex = this.graph.Context.GetItemData<int>(zaldaNia.Layout.AlignmentStage.SecondaryIndexDataKey);
			if ((columnToVertex != null) || (rowToVertex != null))
			{
				foreach (var node in this.graph.Nodes)
				{
					if (columnToVertex != null)
					{
						columnToVertex[node] = vertexToColumn[node.Index];
					}

					if (rowToVertex != null)
					{
						rowToVertex[node] = vertexToRow[node.Index];
					}
				}
			}
		}

		/// <summary>
		/// The lane's position i in the list becomes the index stored for each member node, so the
		/// list order defines the numbering. With horizontal true the index is written to
		/// vertexToColumn, otherwise to vertexToRow.
		/// </summary>
		protected void ProcessVerticalBusGroups(ArrayList<LaneAssigner.Lane> groups, bool horizontal)
		{
			for (int i = 0; i < groups.Size(); i++)
			{
				LaneAssigner.Lane group = groups.Get(i);
				for (int j = 0; j < group.members.Size(); j++)
				{
					LaneAssigner.Item helper = (LaneAssigner.Item)group.members.Get(j);
					// Only items owned by a NodeConstraint map to a graph node. Other owners in a
					// lane are skipped.
					if (helper.GetOwner() is NodeConstraint)
					{
						NodeConstraint t = ((NodeConstraint)helper.GetOwner());
						if (horizontal)
						{
							vertexToColumn[t.lXlZ().Index] = i;
						}
						else
						{
							vertexToRow[t.lXlZ().Index] = i;
						}
					}
				}
			}
		}

		/// <summary>
		/// Subclasses overriding this must call it, since it releases every per-run field including
		/// the offset arrays and the grid.
		/// </summary>
		protected virtual void CleanUp(LayoutGraph graph)
		{
			var hider = new LayoutGraphHider(graph);
			// Self-loops are hidden while paths are reset, so the reset loop below does not touch
			// them; UnhideAll brings them back afterwards.
			foreach (var edge in graph.Edges)
			{
				if (edge.SelfLoop)
				{
					hider.Hide(edge);
				}
			}
			if (!this.keepOriginalEdgePorts)
			{
				// restore all edge ends to node centers:
				foreach (var e in graph.Edges)
				{
					e.ResetPath(true);
				}
			}
			hider.UnhideAll();

			// Restore is called on the mapper that PropagateCellDescriptor wrote into, before the
			// reference is dropped below.
			gridNodesCellInfo?.Restore();

			if (groupLayoutHelper != null)
			{
				this.yoffsets = null;
				this.xoffsets = null;
				groupLayoutHelper = null;
			}

			columnConstraints = null;
			rowConstraints = null;
			grid = null;
			cellInfo = null;
			xoffsets = null;
			yoffsets = null;

			vertexToColumn = null;
			vertexToRow = null;
			horizontalLines = null;
			verticalLines = null;

			abortController = null;
			gridNodesCellInfo = null;
			snappingNodeOffsetMapper = null;
		}

		internal void FilterLines(LaneAssigner.Result h, LaneAssigner.Result v)
		{
			// The two results are split by direction: the horizontal one keeps only y lanes and
			// the vertical one only x lanes, each with a freshly filtered item list.
			horizontalLines = FilterLines(h, true);
			verticalLines = FilterLines(v, false);
		}

		private LaneAssigner.Result FilterLines(LaneAssigner.Result lines, bool horizontal)
		{
			LaneAssigner.Result retval;

			if (horizontal)
			{
				retval = new LaneAssigner.Result(lines.yLanes, new ArrayList<LaneAssigner.Lane>(), new ArrayList<LaneAssigner.Item>());
			}
			else
			{
				retval = new LaneAssigner.Result(new ArrayList<LaneAssigner.Lane>(), lines.xLanes, new ArrayList<LaneAssigner.Item>());
			}
			ArrayList<LaneAssigner.Item> cs = lines.items;
			for (int i = 0; i < cs.Size(); i++)
			{
				LaneAssigner.Item c = cs.Get(i);
				// An item stays only if it can snap in the requested direction; items keep their
				// original order.
				if (c.CanSnap(horizontal))
				{
					retval.items.Append(c);
				}
			}
			return retval;
		}

		protected void ApplyGridResult()
		{
			// Row k spans from grid line k to grid line k+1. For example, solved positions 40 and
			// 160 give Position 40 and Height 120. A null constraint array leaves that direction
			// unchanged.
			var rows = grid.GetRows();
			var columns = grid.GetColumns();
			if (rowConstraints != null)
			{
				foreach (var row in rows)
				{
					double start = rowConstraints[row.Index].Position;
					double end = rowConstraints[row.Index + 1].Position;
					row.Position = start;
					row.Height = end - start;
				}
			}
			if (columnConstraints != null)
			{
				foreach (var column in columns)
				{
					double start = columnConstraints[column.Index].Position;
					double end = columnConstraints[column.Index + 1].Position;
					column.Position = start;
					column.Width = end - start;
				}
			}
		}

		internal ArrayList<LaneAssigner.Item> GenerateSourceTargetLines(ArrayList<NodeConstraint> nodes)
		{
			ArrayList<LaneAssigner.Item> retval = new ArrayList<LaneAssigner.Item>();
			for (int i = 0; i < nodes.Size(); i++)
			{
				NodeConstraint hc = nodes.Get(i);
				// The rectangle is the node's extent around its current, snapped center. With
				// extents left 25, right 15 and center x 105, it spans x from 80 to 120.
				Geometry.RectD r = new Geometry.RectD(hc.GetCenterX() - hc.GetLeftExtent(), hc.GetCenterY() - hc.GetTopExtent(), hc.GetLeftExtent() + hc.GetRightExtent(), hc.GetTopExtent() + hc.GetBottomExtent());
				retval.Append(new NodeLine(r, hc, cellInfo));
			}
			return retval;
		}

		/// <summary>
		/// Creates rows+1 horizontal lines for SnapXY or the value 0, and columns+1 vertical lines
		/// for SnapX or SnapXY. These arrays must exist before the layouter overload of
		/// CreateGridConstraints and Place1DConstraintsInGrid use them.
		/// </summary>
		protected ArrayList<GridLineConstraint> CreateGridConstraints(int rows, int columns, zaldaNia.Layout.AlignmentPolicy gridType)
		{
			ArrayList<GridLineConstraint> retval = new ArrayList<GridLineConstraint>();
			if (gridType == zaldaNia.Layout.AlignmentPolicy.SnapXY || gridType == 0)
			{
				rowConstraints = new GridLineConstraint[rows + 1];
				for (int i = 0; i < rowConstraints.Length; i++)
				{
					rowConstraints[i] = new GridLineConstraint(zaldaNia.Layout.ConstraintOrientation.Horizontal, i);
					retval.Append(rowConstraints[i]);
				}
			}
			if (gridType == zaldaNia.Layout.AlignmentPolicy.SnapXY || gridType == zaldaNia.Layout.AlignmentPolicy.SnapX)
			{
				columnConstraints = new GridLineConstraint[columns + 1];
				for (int i = 0; i < columnConstraints.Length; i++)
				{
					columnConstraints[i] = new GridLineConstraint(zaldaNia.Layout.ConstraintOrientation.Vertical, i);
					retval.Append(columnConstraints[i]);
				}
			}
			return retval;
		}

		internal void CreateInterConstraints(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> vertical, ArrayList<LaneAssigner.Lane> horizontal, zaldaNia.Layout.AlignmentPolicy folding)
		{
			// Only one direction can be interleaved. SnapY selects the horizontal lanes with
			// Vertical orientation; any other policy selects the vertical lanes with Horizontal
			// orientation.
			if (folding == zaldaNia.Layout.AlignmentPolicy.SnapXY)
			{
				throw new System.InvalidOperationException("Can't interleave in both directions at once");
			}
			bool horizontalOnly = folding == zaldaNia.Layout.AlignmentPolicy.SnapY;
			zaldaNia.Layout.ConstraintOrientation orientation = horizontalOnly ? zaldaNia.Layout.ConstraintOrientation.Vertical : zaldaNia.Layout.ConstraintOrientation.Horizontal;

			ArrayList<LaneAssigner.Lane> lines = horizontalOnly ? horizontal : vertical;
			// Overlaps must be computed before the subclass creates its intra-lane constraints
			// from them.
			LaneAssigner.ComputeOverlaps(lines, horizontalOnly);

			for (int i = 0; i < lines.Size(); i++)
			{
				ArrayList<object> helperList = lines.Get(i).members;
				for (int j = 0; j < helperList.Size(); j++)
				{
					LaneAssigner.Item line = (LaneAssigner.Item)helperList.Get(j);

					IConstraintLayoutNode constraintPartner = line.GetOwner();
					CreateIntraConstraints(layouter, orientation, line, constraintPartner);
				}
			}
		}

		/// <summary>
		/// Each direction is first tied to its lanes. If that fails for lack of cell data, the
		/// direction's array is nulled and no column or row size constraints are added for it.
		/// </summary>
		protected void CreateGridConstraints(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> vertical, ArrayList<LaneAssigner.Lane> horizontal, zaldaNia.Layout.AlignmentPolicy folding, bool onlyMinimumPadding)
		{
			if (folding == zaldaNia.Layout.AlignmentPolicy.SnapX || folding == zaldaNia.Layout.AlignmentPolicy.SnapXY)
			{
				if (!Place1DConstraintsInGrid(columnConstraints, vertical, layouter, true, onlyMinimumPadding))
				{
					columnConstraints = null;
				}
				else
				{
					// Column k is bounded by lines k and k+1, separated by at least its
					// MinimumWidth. This assumes GetColumns enumerates columns in index order,
					// matching the array.
					int i = 1;
					foreach (Grid.LayoutGrid.Column column in grid.GetColumns())
					{
						ArrayList<IConstraintLayoutNode> lowerConstraintPartner = AsList(columnConstraints[i - 1]);
						ArrayList<IConstraintLayoutNode> upperConstraintPartner = AsList(columnConstraints[i]);

						layouter.AddSeparationConstraint(lowerConstraintPartner, upperConstraintPartner, zaldaNia.Layout.ConstraintOrientation.Horizontal, column.MinimumWidth);
						i++;
					}
				}
			}

			// Rows are handled for SnapXY or the policy value 0, mirroring the row array creation
			// in the other CreateGridConstraints overload.
			if (folding == 0 || folding == zaldaNia.Layout.AlignmentPolicy.SnapXY)
			{
				if (!Place1DConstraintsInGrid(rowConstraints, horizontal, layouter, false, onlyMinimumPadding))
				{
					rowConstraints = null;
					// Leaving here skips only the row size constraints; the columns have already
					// been handled.
					return;
				}
				int i = 1;
				foreach (Grid.LayoutGrid.Row row in grid.GetRows())
				{
					ArrayList<IConstraintLayoutNode> lowerConstraintPartner = AsList(rowConstraints[i - 1]);
					ArrayList<IConstraintLayoutNode> upperConstraintPartner = AsList(rowConstraints[i]);

					layouter.AddSeparationConstraint(lowerConstraintPartner, upperConstraintPartner, zaldaNia.Layout.ConstraintOrientation.Vertical, row.MinimumHeight);
					i++;
				}
			}
		}

		private static ArrayList<MergeEntry> MergeBasedOnRowOrColumnIndices(GridLineConstraint[] constraints, ArrayList<LaneAssigner.Lane> lines, bool horizontal, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor[] cellData)
		{
			ArrayList<MergeEntry> mergeList = new ArrayList<MergeEntry>();
			foreach (var constraint in constraints)
			{
				mergeList.Append(new MergeEntry(constraint.Index, 2, constraint, null));
			}
			for (int i = 0; i < lines.Size(); i++)
			{
				LaneAssigner.Lane line = lines.Get(i);
				zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor cell = cellData[i];

				int index = horizontal ? cell.Column.Index : cell.Row.Index;
				mergeList.Append(new MergeEntry(index, 1, line, cell));
			}
			mergeList.StableSort(
				delegate (MergeEntry line1, MergeEntry line2)
				{
					if (line1.Index == line2.Index)
					{
						if (line1.Kind == 2)
						{
							return -1;
						}
						if (line2.Kind == 2)
						{
							return 1;
						}
						return W3.IEnumerableExtensions.Compare(((LaneAssigner.Lane)line1.Item).index, ((LaneAssigner.Lane)line2.Item).index);
					}
					return W3.IEnumerableExtensions.Compare(line1.Index, line2.Index);
				});
			return mergeList;
		}

		/// <summary>
		/// Walks the merged list. For each grid line it constrains the run of lanes just before it
		/// (the previous cell) and the run just after it (its own cell), stopping at the next grid
		/// line. It returns false when no lane has any cell descriptor.
		/// </summary>
		private bool Place1DConstraintsInGrid(GridLineConstraint[] constraints, ArrayList<LaneAssigner.Lane> lines, ConstraintLayouter layouter, bool horizontal, bool onlyMinimumPadding)
		{
			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor[] cellData = GetCellDataPerLine(lines);
			if (cellData == null)
			{
				return false;
			}
			zaldaNia.Layout.ConstraintOrientation orientation = horizontal ? zaldaNia.Layout.ConstraintOrientation.Horizontal : zaldaNia.Layout.ConstraintOrientation.Vertical;
			ArrayList<MergeEntry> mergeList = MergeBasedOnRowOrColumnIndices(constraints, lines, horizontal, cellData);
			for (int i = 0; i < mergeList.Size(); i++)
			{
				MergeEntry l = mergeList.Get(i);
				if (l.Kind == 2)
				{
					GridLineConstraint constraint = (GridLineConstraint)l.Item;
					// look down
					for (int j = i - 1; j >= 0; j--)
					{
						MergeEntry l2 = mergeList.Get(j);
						if (l2.Kind != 1)
						{
							break;
						}
						LaneAssigner.Lane line = (LaneAssigner.Lane)l2.Item;

						// A lane before the line must end, at its farMost owner, at least the
						// cell's right or bottom padding before the grid line.
						IConstraintLayoutNode lineConstraint = GetConstraint(line, true);

						double minimumPaddingHorizontal = GetUpperPaddingFromGridCell(l2.Cell, horizontal);
						layouter.AddSeparationConstraint(AsList(lineConstraint), AsList(constraint), orientation, minimumPaddingHorizontal);
						// With minimum padding only, just the nearest lane on this side is
						// constrained and the scan stops.
						if (onlyMinimumPadding)
						{
							break;
						}
					}
					// look up
					for (int j = i + 1; j < mergeList.Size(); j++)
					{
						MergeEntry l2 = mergeList.Get(j);
						if (l2.Kind != 1)
						{
							break;
						}
						LaneAssigner.Lane line = (LaneAssigner.Lane)l2.Item;

						// A lane after the line must start, at its nearMost owner, at least the
						// cell's left or top padding after it.
						IConstraintLayoutNode lineConstraint = GetConstraint(line, false);
						double minimumPaddingVertical = GetLowerPaddingFromGridCell(l2.Cell, horizontal);
						layouter.AddSeparationConstraint(AsList(constraint), AsList(lineConstraint), orientation, minimumPaddingVertical);
						if (onlyMinimumPadding)
						{
							break;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Gives each lane a cell. A lane without one copies the previous lane's cell, and leading
		/// gaps copy the first non-null cell. For example, [null, A, null, B] becomes [A, A, A, B].
		/// Returns null when no lane has a cell.
		/// </summary>
		internal zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor[] GetCellDataPerLine(ArrayList<LaneAssigner.Lane> lines)
		{
			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor[] cellData = new zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor[lines.Size()];
			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor lastValidCellDescriptor = null;
			zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor firstValidCellDescriptor = null;
			for (int i = 0; i < lines.Size(); i++)
			{
				LaneAssigner.Lane line = lines.Get(i);
				zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor descriptor = GetCellLocation(line);
				// The null check keeps reassigning until the first non-null descriptor appears, so
				// this ends up holding the first non-null cell, not the first lane's cell.
				if (firstValidCellDescriptor == null)
				{
					firstValidCellDescriptor = descriptor;
				}

				if (descriptor == null)
				{
					descriptor = lastValidCellDescriptor;
				}

				cellData[i] = descriptor;
				lastValidCellDescriptor = descriptor;
			}

			if (firstValidCellDescriptor == null)
			{
				// no valid cell info at all.
				return null;
			}
			// there was cellinfo at least at one line but not at the first one (at least). let's fill the holes
			for (int i = 0; i < lines.Size(); i++)
			{
				if (cellData[i] != null) break; // we've reached the first line with cell info.
				cellData[i] = firstValidCellDescriptor;
			}
			return cellData;
		}

		/// <summary>
		/// Horizontal lanes use column paddings and vertical lanes use row paddings. The upper side
		/// is the right or bottom padding and the lower side the left or top padding.
		/// </summary>
		private double GetUpperPaddingFromGridCell(zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor cell, bool horizontal)
		{
			if (horizontal)
			{
				return cell.Column.RightPadding;
			}
			return cell.Row.BottomPadding;
		}

		private double GetLowerPaddingFromGridCell(zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor cell, bool horizontal)
		{
			if (horizontal)
			{
				return cell.Column.LeftPadding;
			}
			return cell.Row.TopPadding;
		}

		/// <summary>
		/// The lower side is taken from farMost and the upper side from nearMost.
		/// </summary>
		private IConstraintLayoutNode GetConstraint(LaneAssigner.Lane line, bool lower)
		{
			return (lower ? line.farMost : line.nearMost).GetOwner();
		}

		protected static ArrayList<IConstraintLayoutNode> AsList(IConstraintLayoutNode c)
		{
			ArrayList<IConstraintLayoutNode> retval = new ArrayList<IConstraintLayoutNode>();
			retval.Append(c);
			return retval;
		}

		/// <summary>
		/// Chains qualifying lanes in list order. The farMost owner of one lane must precede the
		/// nearMost owner of the next qualifying lane by minimumNodeDistance, and lanes rejected by
		/// IsHorizontalAlignmentCompGroup are skipped without breaking the chain.
		/// </summary>
		protected void RestrictOuterLines(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> vertical, ArrayList<LaneAssigner.Lane> horizontal)
		{
			ArrayList<IConstraintLayoutNode> last = null;
			for (int i = 0; i < vertical.Size(); i++)
			{
				LaneAssigner.Lane c = vertical.Get(i);
				if (IsHorizontalAlignmentCompGroup(c))
				{
					ArrayList<IConstraintLayoutNode> constraintPartners = new ArrayList<IConstraintLayoutNode>();
					for (int j = 0; j < c.members.Size(); j++)
					{
						LaneAssigner.Item hc = (LaneAssigner.Item)c.members.Get(j);
						constraintPartners.Append(hc.GetOwner());
					}
					ArrayList<IConstraintLayoutNode> end = new ArrayList<IConstraintLayoutNode>();
					end.Append(c.nearMost.GetOwner());
					if (last != null)
					{
						layouter.AddSeparationConstraint(last, end, zaldaNia.Layout.ConstraintOrientation.Horizontal, minimumNodeDistance);
					}
					last = new ArrayList<IConstraintLayoutNode>();
					last.Append(c.farMost.GetOwner());
				}
			}
			ArrayList<IConstraintLayoutNode> last2 = null;
			for (int i = 0; i < horizontal.Size(); i++)
			{
				LaneAssigner.Lane c = horizontal.Get(i);
				if (IsHorizontalAlignmentCompGroup(c))
				{
					ArrayList<IConstraintLayoutNode> constraintPartners = new ArrayList<IConstraintLayoutNode>();
					for (int j = 0; j < c.members.Size(); j++)
					{
						LaneAssigner.Item hc = (LaneAssigner.Item)c.members.Get(j);
						constraintPartners.Append(hc.GetOwner());
					}
					ArrayList<IConstraintLayoutNode> end = new ArrayList<IConstraintLayoutNode>();
					end.Append(c.nearMost.GetOwner());
					if (last2 != null)
					{
						layouter.AddSeparationConstraint(last2, end, zaldaNia.Layout.ConstraintOrientation.Vertical, minimumNodeDistance);
					}
					last2 = new ArrayList<IConstraintLayoutNode>();
					last2.Append(c.farMost.GetOwner());
				}
			}
		}

		internal void ApplyEdgeDistanceConstraints(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> h, ArrayList<LaneAssigner.Lane> v)
		{
			ApplyEdgeDistanceConstraints(layouter, h, v, null);
		}

		internal void ApplyEdgeDistanceConstraints(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> h, ArrayList<LaneAssigner.Lane> v, RowColumnEdgeRouter edgeRouter)
		{
			// Unlike RestrictOuterLines, only lanes directly next to each other in the list are
			// paired. A non-qualifying lane between two lanes prevents the pair.
			double pos;
			// apply edge distance constraints for vertical bus-lines
			for (int i = 1; i < v.Size(); i++)
			{
				LaneAssigner.Lane group1 = v.Get(i - 1);
				LaneAssigner.Lane group2 = v.Get(i);
				if (IsHorizontalAlignmentCompGroup(group1) && IsHorizontalAlignmentCompGroup(group2))
				{
					// The first member of each lane stands for the lane, and its owner is cast to
					// NodeConstraint, so a lane whose first member is owned by a grid line would
					// throw here.
					LaneAssigner.Item line1 = (LaneAssigner.Item)group1.members.Get(0);
					LaneAssigner.Item line2 = (LaneAssigner.Item)group2.members.Get(0);
					NodeConstraint c1 = (NodeConstraint)line1.GetOwner();
					NodeConstraint c2 = (NodeConstraint)line2.GetOwner();
					// The default gap is 0.01. With an edge router, the gap for pair (i-1, i)
					// comes from the router at index i-1.
					pos = 0.01;
					if (edgeRouter != null)
					{
						pos = edgeRouter.BRn(i - 1);
					}
					layouter.AddSeparationConstraint(AsList(c1), AsList(c2), zaldaNia.Layout.ConstraintOrientation.Vertical, pos, ConstraintPriority.gPm, true);
				}
			}
			// apply edge distance constraints for horizontal bus-lines
			for (int i = 1; i < h.Size(); i++)
			{
				LaneAssigner.Lane group1 = h.Get(i - 1);
				LaneAssigner.Lane group2 = h.Get(i);
				if (IsHorizontalAlignmentCompGroup(group1) && IsHorizontalAlignmentCompGroup(group2))
				{
					LaneAssigner.Item line1 = (LaneAssigner.Item)group1.members.Get(0);
					LaneAssigner.Item line2 = (LaneAssigner.Item)group2.members.Get(0);
					NodeConstraint c1 = (NodeConstraint)line1.GetOwner();
					NodeConstraint c2 = (NodeConstraint)line2.GetOwner();
					pos = 0.01;
					if (edgeRouter != null)
					{
						pos = edgeRouter.cRH(i - 1);
					}
					layouter.AddSeparationConstraint(AsList(c1), AsList(c2), zaldaNia.Layout.ConstraintOrientation.Horizontal, pos, ConstraintPriority.gPm, true);
				}
			}
		}

		/// <summary>
		/// Hands all member owners of each qualifying lane to the layouter's jXRg, vertical lanes
		/// with Vertical orientation and horizontal lanes with Horizontal orientation.
		/// </summary>
		protected void FixBacklines(ConstraintLayouter layouter, ArrayList<LaneAssigner.Lane> vertical, ArrayList<LaneAssigner.Lane> horizontal)
		{
			for (int i = 0; i < vertical.Size(); i++)
			{
				LaneAssigner.Lane gc = vertical.Get(i);
				if (IsHorizontalAlignmentCompGroup(gc))
				{
					ArrayList<IConstraintLayoutNode> constraintPartners = new ArrayList<IConstraintLayoutNode>();
					for (int j = 0; j < gc.members.Size(); j++)
					{
						LaneAssigner.Item hc = (LaneAssigner.Item)gc.members.Get(j);
						constraintPartners.Append(hc.GetOwner());
					}
					layouter.jXRg(constraintPartners, zaldaNia.Layout.ConstraintOrientation.Vertical);
				}
			}
			for (int i = 0; i < horizontal.Size(); i++)
			{
				LaneAssigner.Lane gc = horizontal.Get(i);
				if (IsHorizontalAlignmentCompGroup(gc))
				{
					ArrayList<IConstraintLayoutNode> constraintPartners = new ArrayList<IConstraintLayoutNode>();
					for (int j = 0; j < gc.members.Size(); j++)
					{
						LaneAssigner.Item hc = (LaneAssigner.Item)gc.members.Get(j);
						constraintPartners.Append(hc.GetOwner());
					}
					layouter.jXRg(constraintPartners, zaldaNia.Layout.ConstraintOrientation.Horizontal);
				}
			}
		}

		internal bool GetIntraCompBAMode()
		{
			return this.intraCompBAMode;
		}

		internal void SetIntraCompBAMode(bool b)
		{
			intraCompBAMode = b;
		}

		internal void SetConsiderNodeLabels(bool b)
		{
			considerNodeLabels = b;
		}

		internal bool GetConsiderNodeLabels()
		{
			return considerNodeLabels;
		}

		internal double GetMinimumNodeDistance()
		{
			return minimumNodeDistance;
		}

		internal void SetMinimumNodeDistance(double value)
		{
			if (snapDistance < 0)
			{
				throw new System.ArgumentException("The minimum node distance must be at least 0.");
			}
			minimumNodeDistance = value;
		}

		internal zaldaNia.Layout.AlignmentPolicy GetAlignmentPolicy()
		{
			return policyPolicyPolicy;
		}

		internal void SetAlignmentPolicy(zaldaNia.Layout.AlignmentPolicy value)
		{
			policyPolicyPolicy = value;
		}

		internal double GetSnapDistance()
		{
			return snapDistance;
		}

		/// <summary>
		/// Passed to each new LaneAssigner in GenerateLines. Zero is accepted and negative values
		/// throw.
		/// </summary>
		internal void SetSnapDistance(double value)
		{
			if (value < 0)
			{
				throw new System.ArgumentException("The snap distance must be at least 0.");
			}
			snapDistance = value;
		}

		/// <summary>
		/// Only nodes present when InitSnappingOffsets ran have an entry.
		/// </summary>
		protected zaldaNia.Geometry.PointD GetSnappingOffset(Node node)
		{
			return this.snappingNodeOffsetMapper[node];
		}

		/// <summary>
		/// For a node with children the NodeConstraint keeps the node's real bounds. Other nodes
		/// become a zero-size rectangle at the snapped center, with all extent moved into the
		/// insets.
		/// </summary>
		internal NodeConstraint CreateNode(LayoutGraph graph, Node node, int index)
		{
			Geometry.RectD r = node.Layout.Bounds;
			InsetsD insets = GetSpecialInsets(graph, node, considerNodeLabels);
			Geometry.PointD realCenter = node.Layout.Center;
			double w2p = r.Width / 2 + insets.Right;
			double h2p = r.Height / 2 + insets.Bottom;
			double w2n = r.Width / 2 + insets.Left;
			double h2n = r.Height / 2 + insets.Top;
			PointD snappingOffset = GetSnappingOffset(node);
			// group nodes keep their bounds
			if (groupLayoutHelper != null && groupLayoutHelper.HasChildren(node))
			{
				return new NodeConstraint(this, graph, node, index, r, insets, realCenter, snappingOffset);
			}
			else
			{
				// For example, a 40×20 node with zero insets and offset (5,0) gets left 25 and
				// right 15 around a center shifted by +5. Its extent still covers exactly the
				// node's original left and right edges.
				double right = w2p - snappingOffset.X;
				double left = w2n + snappingOffset.X;
				double bottom = h2p - snappingOffset.Y;
				double top = h2n + snappingOffset.Y;

				InsetsD newInsets = new InsetsD(left, top, right, bottom);
				PointD newCenter = new PointD(realCenter.X + snappingOffset.X, realCenter.Y + snappingOffset.Y);
				Geometry.RectD newRect = new Geometry.RectD(newCenter.X, newCenter.Y, 0, 0);
				return new NodeConstraint(this, graph, node, index, newRect, newInsets, newCenter, snappingOffset);
			}
		}

		/// <summary>
		/// Returns how far the bounds from iXlF reach beyond the node rectangle on each side. For
		/// example, a 20×20 node centered at (50,50) with bounds x 30, y 40, w 40, h 20 gives left
		/// 10, top 0, right 10, bottom 0.
		/// </summary>
		protected static InsetsD GetSpecialInsets(LayoutGraph graph, Node node, bool considerNodeLabels)
		{
			PointD realCenter = node.Layout.Center;
			SizeD nodeSize = new SizeD(node.Layout.Width, node.Layout.Height);
			Geometry.RectD bounds = GraphNodeLayoutNodeBase.iXlF(graph, node, considerNodeLabels);
			double l = bounds.X;
			double t = bounds.Y;
			double h = bounds.Height;
			double w = bounds.Width;
			return new InsetsD(realCenter.X - nodeSize.Width / 2 - l, realCenter.Y - nodeSize.Height / 2 - t, l + w - (realCenter.X + nodeSize.Width / 2), t + h - (realCenter.Y + nodeSize.Height / 2));
		}

		// settings:
		protected double minimumNodeDistance = 15.0;
		/// <summary>
		/// Default snap distance handed to LaneAssigner. The default minimum node distance above is
		/// the gap used by RestrictOuterLines.
		/// </summary>
		protected double snapDistance = 50.0;
		protected bool considerNodeLabels = true;
		protected zaldaNia.Layout.AlignmentPolicy policyPolicyPolicy = zaldaNia.Layout.AlignmentPolicy.SnapXY;

		protected AlignmentCore()
		{
		}

		/// <summary>
		/// Lane item for a single node. Its owner is the NodeConstraint, and it reports the node's
		/// fixed grid cell, if any, to LaneAssigner.
		/// </summary>
		private sealed class NodeLine : LaneAssigner.Item
		{
			private readonly NodeConstraint nodeConstraint;
			private readonly zaldaNia.Utils.IMapper<Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cellDescriptors;

			/// <summary>
			/// The item's point is the constraint's current center, and its id is the index given
			/// to CreateNode.
			/// </summary>
			internal NodeLine(Geometry.RectD bounds, NodeConstraint constraint, zaldaNia.Utils.IMapper<Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cells) : base(bounds, new Geometry.PointD(constraint.GetCenterX(), constraint.GetCenterY()), AlignmentLineKind.oM1, zaldaNia.Layout.AlignmentPolicy.SnapXY, constraint.GetIndex())
			{
				nodeConstraint = constraint;
				cellDescriptors = cells;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override IConstraintLayoutNode GetOwner()
			{
				return nodeConstraint;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override int[] GetFixedLanes()
			{
				Node node = nodeConstraint.lXlZ();
				zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor cell = cellDescriptors?[node];
				if (cell == null || cell.IsDynamic)
				{
					return new int[] { -1, -1 };
				}
				else
				{
					return new int[] { cell.Row.Index , cell.Column.Index };
				}
			}
		}

		/// <summary>
		/// Entry of the merged list in MergeBasedOnRowOrColumnIndices. Kind 2 holds a
		/// GridLineConstraint with no cell; Kind 1 holds a lane with its cell descriptor.
		/// </summary>
		private sealed class MergeEntry
		{
			internal readonly int Index;
			internal readonly sbyte Kind;
			internal readonly object Item;
			internal readonly zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor Cell;

			public MergeEntry(int index, sbyte kind, object item, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor cell)
			{
				Index = index;
				Kind = kind;
				Item = item;
				Cell = cell;
			}
		}

		/// <summary>
		/// Zero-size node that stands for one grid line. Separation constraints are attached to it,
		/// and it records the coordinate the layouter assigns to it.
		/// </summary>
		internal class GridLineConstraint : ConstraintLayoutNodeBase
		{
			internal double Position;
			internal readonly zaldaNia.Layout.ConstraintOrientation Orientation;
			internal readonly int Index;

			internal GridLineConstraint(zaldaNia.Layout.ConstraintOrientation orientation, int index) : base(null)
			{
				Orientation = orientation;
				Index = index;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override bool MNw8()
			{
				return true;
			}

			public override double bNwT()
			{
				return 0;
			}

			public override Geometry.RectD CNwD()
			{
				return new Geometry.RectD(0, 0, 0, 0);
			}

			/// <summary>
			/// Stores r.Y when Orientation has the enum value 0 and r.X otherwise. ApplyGridResult
			/// reads this Position back.
			/// </summary>
			public override void CNwj(Geometry.RectD r)
			{
				if (Orientation == 0)
				{
					Position = r.Y;
				}
				else
				{
					Position = r.X;
				}
			}
		}

		/// <summary>
		/// Node wrapper whose bounds and center may be shifted by the snap offset. CNwj undoes that
		/// shift when the layouter's result is written back to the graph node.
		/// </summary>
		internal class NodeConstraint : GraphNodeLayoutNodeBase
		{
			private Geometry.RectD bounds;
			private Geometry.PointD center;
			private readonly Geometry.PointD snappingOffset;
			private readonly AlignmentCore owner;
			private readonly int index = -1;

			internal NodeConstraint(AlignmentCore owner, LayoutGraph graph, Node node, int index, Geometry.RectD bounds, Geometry.InsetsD insets, Geometry.PointD center, Geometry.PointD snappingOffset) : base(graph, node, true)
			{
				this.owner = owner;
				this.index = index;
				MXu7 = insets;
				this.bounds = bounds;
				this.center = center;
				this.snappingOffset = snappingOffset;
			}

			[System.Runtime.CompilerServices.SpecialName]
			protected internal int GetIndex()
			{
				return index;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override bool wNwP()
			{
				return true;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override bool PNwR()
			{
				return true;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public override bool ONwe()
			{
				return false;
			}

			public override Geometry.RectD CNwD()
			{
				return bounds;
			}

			public override Geometry.InsetsD xNwS()
			{
				return MXu7;
			}

			/// <summary>
			/// Same rectangle as GenerateSourceTargetLines builds, computed from the stored center
			/// and the four extents.
			/// </summary>
			[System.Runtime.CompilerServices.SpecialName]
			public Geometry.RectD GetBoundsWithInsets()
			{
				double x = center.X - GetLeftExtent();
				double y = center.Y - GetTopExtent();
				double width = GetLeftExtent() + GetRightExtent();
				double height = GetTopExtent() + GetBottomExtent();
				return new Geometry.RectD(x, y, width, height);
			}

			/// <summary>
			/// The layouter's rectangle is centered on the snapped point, so the snap offset is
			/// subtracted before the node is moved. For example, a result centered at (105,50) with
			/// offset (5,0) places the node center at (100,50).
			/// </summary>
			public override void CNwj(Geometry.RectD a)
			{
				double newCenterX = a.X + a.Width / 2;
				double newCenterY = a.Y + a.Height / 2;

				double oldNodeX = gXuW.Layout.CenterX;
				double oldNodeY = gXuW.Layout.CenterY;

				double nodeOffsetX = newCenterX - this.snappingOffset.X;
				double nodeOffsetY = newCenterY - this.snappingOffset.Y;

				// With grouping, the movement relative to the node's previous center is added to
				// its offset entry. Group nodes also take the result's size, since their
				// constraint carries real bounds.
				if (owner.groupLayoutHelper != null)
				{
					owner.xoffsets[gXuW.Index] += (nodeOffsetX - oldNodeX);
					owner.yoffsets[gXuW.Index] += (nodeOffsetY - oldNodeY);

					if (owner.groupLayoutHelper.HasChildren(gXuW))
					{
						lXlZ().Layout.SetSize(a.Width, a.Height);
					}
				}

				lXlZ().Layout.SetCenter(nodeOffsetX, nodeOffsetY);

				// The new rectangle and center are kept, so later extent and center queries
				// reflect the solved position.
				bounds = a;
				center = new Geometry.PointD(newCenterX, newCenterY);
			}

			[System.Runtime.CompilerServices.SpecialName]
			public double GetCenterX()
			{
				return center.X;
			}

			[System.Runtime.CompilerServices.SpecialName]
			public double GetCenterY()
			{
				return center.Y;
			}

			/// <summary>
			/// Each extent is half the stored size plus that side's inset. For a non-group node the
			/// size is zero, so the extent is the inset alone.
			/// </summary>
			[System.Runtime.CompilerServices.SpecialName]
			public double GetRightExtent()
			{
				return bounds.Width / 2 + MXu7.Right;
			}

			internal double GetLeftExtent()
			{
				return bounds.Width / 2 + MXu7.Left;
			}

			internal double GetBottomExtent()
			{
				return bounds.Height / 2 + MXu7.Bottom;
			}

			internal double GetTopExtent()
			{
				return bounds.Height / 2 + MXu7.Top;
			}
		}
	}
}
