namespace W3 {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;
	using CellDescriptor = zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor;
	using Column = zaldaNia.Layout.Grid.LayoutGrid.Column;
	using Row = zaldaNia.Layout.Grid.LayoutGrid.Row;


	internal class GroupAlignmentStage : AlignmentCore {
		/// <summary>
		/// Spacing handed to the separator as grid spacing; the value 0 leaves the separator's own
		/// setting untouched.
		/// </summary>
		private double lineSpacing;
		/// <summary>
		/// Holds the frame of borders for each group node; AddGroupBorders fills it, and
		/// CreateBorderObstacles and the SnapXY normalization in DistributeLines read it.
		/// </summary>
		private DefaultingHashMap<Node, GroupAlignmentStage.GroupFrame> groupFrames;
		internal double GetLineSpacing() {
			return this.lineSpacing;
		}
		internal void SetLineSpacing(double a) {
			this.lineSpacing = a;
		}
		/// <summary>
		/// DistributeLines reads the lane sets that ArrangeLines leaves behind, so the two must run
		/// in this order; an abort after arranging skips distribution entirely.
		/// </summary>
		protected override void ComputeLayoutInternal(LayoutGraph a) {
			// Frames are rebuilt only when hasGroups is set, and only then are group borders created.
			if (this.hasGroups) {
				groupFrames = new DefaultingHashMap<Node, GroupAlignmentStage.GroupFrame>();
			}
			ArrangeLines(a, considerGrid, intraCompBAMode);
			if (grid != null) {
				ApplyGridResult();
			}
			if (abortController.Check()) {
				return;
			}
			DistributeLines(minimumNodeDistance, considerGrid);
		}
		/// <summary>
		/// Returns, in member order, the nodes of the lane's members whose groupId field is 0; all
		/// other members are skipped.
		/// </summary>
		private YList<Node> CollectNodes(LaneAssigner.Lane a) {
			YList<Node> list = new YList<Node>();
			for (int i = 0; i < a.members.Size(); i = i + 1) {
				LaneAssigner.Item c = (LaneAssigner.Item)(a.members.Get(i));
				if (c.groupId == 0) {
					list.Add(((NodeConstraint)c.GetOwner()).lXlZ());
				}
			}
			return list;
		}
		/// <summary>
		/// Builds one node list per y lane and one per x lane, index-aligned with the lanes, and
		/// passes the y lists first and the x lists second.
		/// </summary>
		private RowColumnEdgeRouter.DenseRowsAndColumns CreateRoutingData(LaneAssigner.Result a) {
			YList<Node>[] array = new YList<Node>[a.yLanes.Size()];
			YList<Node>[] array2 = new YList<Node>[a.xLanes.Size()];
			for (int i = 0; i < a.yLanes.Size(); i = i + 1) {
				LaneAssigner.Lane b = a.yLanes.Get(i);
				array[i] = CollectNodes(b);
			}
			for (int j = 0; j < a.xLanes.Size(); j = j + 1) {
				LaneAssigner.Lane d = a.xLanes.Get(j);
				array2[j] = CollectNodes(d);
			}
			return new RowColumnEdgeRouter.DenseRowsAndColumns(array, array2);
		}
		/// <summary>
		/// The router gets the graph and the per-lane node lists here; ArrangeLines calls Aen on it
		/// only after the solver has run.
		/// </summary>
		private RowColumnEdgeRouter CreateEdgeRouter(LaneAssigner.Result a) {
			RowColumnEdgeRouter router = new RowColumnEdgeRouter();
			router.tRU(graph, CreateRoutingData(a));
			return router;
		}
		/// <summary>
		/// b is considerGrid and c is intraCompBAMode. With c set, or with any policy other than
		/// SnapXY, all elements go through a single lane build and solve. Otherwise SnapXY is split
		/// into a SnapY pass on nodes plus top and bottom borders, then a SnapX pass on nodes plus
		/// left and right borders. Every pass checks the abort controller before solving and
		/// returns early if it fires.
		/// </summary>
		private void ArrangeLines(LayoutGraph a, bool b, bool c) {
			GroupAlignmentStage.ElementSet elements;
			LaneAssigner.Result assignment;
			RowColumnEdgeRouter edgeRouter;
			ConstraintLayouter solver;
			if (c || policyPolicyPolicy != AlignmentPolicy.SnapXY) {
				elements = CreateElements(a, policyPolicyPolicy);
				assignment = BuildLines(elements, policyPolicyPolicy);
				// The edge router is built only in the single-pass path, and there only when
				// original edge ports are kept.
				edgeRouter = (keepOriginalEdgePorts ? CreateEdgeRouter(assignment) : null);
				solver = CreateSolver(elements.GetAllElements(), policyPolicyPolicy, b, assignment.yLanes, assignment.xLanes, c, edgeRouter);
				if (abortController.Check()) {
					return;
				}
				solver.Solve(null);
				if (edgeRouter != null) {
					edgeRouter.Aen();
				}
				// The same assignment is passed as both arguments because this one pass produced
				// both lane directions.
				FilterLines(assignment, assignment);
				return;
			}
			// CreateElements with SnapY creates only top and bottom borders; the side borders are
			// added after this pass is solved.
			elements = CreateElements(a, AlignmentPolicy.SnapY);
			horizontalLines = BuildLines(elements, AlignmentPolicy.SnapY);
			ConstraintLayouter solver2 = CreateSolver(elements.GetHorizontalElements(), AlignmentPolicy.SnapY, b, horizontalLines.yLanes, horizontalLines.xLanes, false, null);
			if (abortController.Check()) {
				return;
			}
			solver2.Solve(null);
			// This must follow solver2.Solve. The left and right borders take their extent from the
			// top and bottom borders at their moved positions.
			CreateVerticalBorders(elements);
			// This second lane build sees the left and right borders that CreateVerticalBorders
			// has just appended.
			LaneAssigner.Result assignment2 = BuildLines(elements, AlignmentPolicy.SnapX);
			ConstraintLayouter solver3 = CreateSolver(elements.GetVerticalElements(), AlignmentPolicy.SnapX, b, assignment2.yLanes, assignment2.xLanes, false, null);
			if (abortController.Check()) {
				return;
			}
			solver3.Solve(null);
			FilterLines(horizontalLines, assignment2);
		}
		/// <summary>
		/// a is the minimum node distance and b tells whether the grid is considered. The map links
		/// each node, keyed by Node, and each border item, keyed by its lane item, to its box. It
		/// must be complete before CreateLines, which looks boxes up through RegisterObstacle.
		/// </summary>
		private void DistributeLines(double a, bool b) {
			DefaultingHashMap<object, OverlapSeparator.NodeBox> map = new DefaultingHashMap<object, OverlapSeparator.NodeBox>();
			// In SnapX only verticalLines holds the solved elements; every other policy uses horizontalLines.
			ArrayList<IPlaneObject> list = CreateNodeObstacles((policyPolicyPolicy == AlignmentPolicy.SnapX) ? verticalLines.items : horizontalLines.items, map);
			if (groupLayoutHelper != null) {
				if (policyPolicyPolicy == AlignmentPolicy.SnapXY) {
					// Normalize turns each frame's four strips into a closed rectangle before the
					// border obstacles read their bounds from the frames.
					foreach (GroupAlignmentStage.GroupFrame frame in groupFrames.Values) {
						frame.Normalize();
					}
				}
				if (policyPolicyPolicy == AlignmentPolicy.SnapY || policyPolicyPolicy == AlignmentPolicy.SnapXY) {
					ListOps.AddAll<IPlaneObject>(list, CreateBorderObstacles(horizontalLines.items, map));
				}
				if (policyPolicyPolicy == AlignmentPolicy.SnapX || policyPolicyPolicy == AlignmentPolicy.SnapXY) {
					ListOps.AddAll<IPlaneObject>(list, CreateBorderObstacles(verticalLines.items, map));
				}
			}
			// Rows for the separator come from the y lanes of horizontalLines and columns from the
			// x lanes of verticalLines, whichever pass produced them.
			ArrayList<LaneAssigner.Lane> horizontalGroups = horizontalLines.yLanes;
			ArrayList<LaneAssigner.Lane> verticalGroups = verticalLines.xLanes;
			ArrayList<OverlapSeparator.ScanLine> list2 = CreateLines(horizontalGroups, true, map);
			ArrayList<OverlapSeparator.ScanLine> list3 = CreateLines(verticalGroups, false, map);
			// Grid boundary lines are added only when the grid is considered and cell data exists;
			// UpdateGrid later finds them by row and column index.
			if (b && cellInfo != null) {
				AddGridLines(horizontalGroups, list2, true);
				AddGridLines(verticalGroups, list3, false);
			}
			OverlapSeparator distributor = new OverlapSeparator(graph, a, list, list2, list3);
			if (lineSpacing != 0.0) {
				distributor.SetGridSpacing(lineSpacing);
			}
			distributor.Run();
			// Offsets reach the nodes only after the separator has processed all lines, so each
			// line's separation is final when it is applied.
			ApplyLineOffsets(list2);
			ApplyLineOffsets(list3);
			if (b) {
				UpdateGrid(list2, list3);
			}
		}
		/// <summary>
		/// Adds the snapping offset to the current layout center; e.g. center (50, 30) with offset
		/// (2, -1) gives (52, 29).
		/// </summary>
		private PointD GetNodeCenter(Node a) {
			PointD center = a.Layout.Center;
			PointD point = this.GetSnappingOffset(a);
			return new PointD(center.X + point.X, center.Y + point.Y);
		}
		/// <summary>
		/// Makes one box for each non-border item from the node's margin bounds, grown on every
		/// side by half the minimum distance. Each box is registered under the Node itself, so an
		/// item from either lane set that belongs to the same node reaches the same box.
		/// </summary>
		private ArrayList<IPlaneObject> CreateNodeObstacles(ArrayList<LaneAssigner.Item> a, DefaultingHashMap<object, OverlapSeparator.NodeBox> b) {
			ArrayList<IPlaneObject> list = new ArrayList<IPlaneObject>();
			for (int i = 0; i < a.Size(); i = i + 1) {
				LaneAssigner.Item c = a.Get(i);
				if (c.GetGroupId() != AlignmentLineKind.mMl) {
					Node node = ((NodeConstraint)c.GetOwner()).lXlZ();
					RectD rectD = this.GetEnlargedBounds(minimumNodeDistance, node);
					PointD point = GetNodeCenter(node);
					OverlapSeparator.NodeBox obstacle = new OverlapSeparator.NodeBox(node, rectD, point);
					obstacle.kind = ObstacleKind.NOo;
					list.Append(obstacle);
					b[node] = obstacle;
				}
			}
			return list;
		}
		/// <summary>
		/// Makes one box for each border item. The box's point is the center of the item's own
		/// border bounds, but its rectangle comes from the frame's border on the same side, grown
		/// by half the minimum distance except toward the group's inside. Boxes are keyed by lane
		/// item rather than by node because all borders of a group carry the same group node.
		/// </summary>
		private ArrayList<OverlapSeparator.NodeBox> CreateBorderObstacles(ArrayList<LaneAssigner.Item> a, DefaultingHashMap<object, OverlapSeparator.NodeBox> b) {
			ArrayList<OverlapSeparator.NodeBox> list = new ArrayList<OverlapSeparator.NodeBox>();
			for (int i = 0; i < a.Size(); i = i + 1) {
				LaneAssigner.Item c = a.Get(i);
				if (c.GetGroupId() == AlignmentLineKind.mMl) {
					GroupAlignmentStage.GroupBorder border = (GroupAlignmentStage.GroupBorder)(c.GetOwner());
					RectD bounds = border.Bounds;
					PointD point = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
					Node node = border.GetGroupNode();
					GroupAlignmentStage.GroupFrame frame = groupFrames[node];
					RectD rectangle;
					if (border.BorderSide == Side.Right) {
						rectangle = this.GetExtendedBorderBounds(frame.Right, minimumNodeDistance * 0.5);
					} else if (border.BorderSide == Side.Bottom) {
						rectangle = this.GetExtendedBorderBounds(frame.Bottom, minimumNodeDistance * 0.5);
					} else if (border.BorderSide == Side.Top) {
						rectangle = this.GetExtendedBorderBounds(frame.Top, minimumNodeDistance * 0.5);
					} else {
						rectangle = this.GetExtendedBorderBounds(frame.Left, minimumNodeDistance * 0.5);
					}
					OverlapSeparator.NodeBox obstacle = new OverlapSeparator.NodeBox(border.GetGroupNode(), rectangle, point);
					this.SetBorderOrientation(obstacle, border.BorderSide);
					list.Append(obstacle);
					b[c] = obstacle;
				}
			}
			return list;
		}
		/// <summary>
		/// Gives each of the four sides its own obstacle kind; any other side value leaves the kind
		/// unchanged.
		/// </summary>
		private void SetBorderOrientation(OverlapSeparator.NodeBox a, Side b) {
			if (b == Side.Left) {
				a.kind = ObstacleKind.iOQ;
				return;
			}
			if (b == Side.Right) {
				a.kind = ObstacleKind.eOS;
				return;
			}
			if (b == Side.Top) {
				a.kind = ObstacleKind.FOG;
				return;
			}
			if (b == Side.Bottom) {
				a.kind = ObstacleKind.nOi;
			}
		}
		/// <summary>
		/// Grows the rectangle by b on every side except the one facing the group's inside.
		/// Example: a Left border (0, 0, 5, 100) with b = 5 grows left, down and up to (-5, -5, 10,
		/// 110), while its right edge stays at 5.
		/// </summary>
		private RectD GetExtendedBorderBounds(GroupAlignmentStage.GroupBorder a, double b) {
			RectD rectD = a.Bounds;
			if (a.BorderSide != Side.Right) {
				rectD = this.ExtendRect(rectD, Side.Left, b);
			}
			if (a.BorderSide != Side.Top) {
				rectD = this.ExtendRect(rectD, Side.Bottom, b);
			}
			if (a.BorderSide != Side.Left) {
				rectD = this.ExtendRect(rectD, Side.Right, b);
			}
			if (a.BorderSide != Side.Bottom) {
				rectD = this.ExtendRect(rectD, Side.Top, b);
			}
			return rectD;
		}
		/// <summary>
		/// Moves only the named edge outward by c: Left and Top shift the origin by -c and grow the
		/// size, while Right and Bottom grow only the size.
		/// </summary>
		private RectD ExtendRect(RectD a, Side b, double c) {
			if (b == Side.Left || b == Side.Right) {
				double num = (b == Side.Left) ? (-c) : 0.0;
				return new RectD(a.X + num, a.Y, a.Width + c, a.Height);
			}
			double num2 = ((b == Side.Top) ? (-c) : 0.0);
			return new RectD(a.X, a.Y + num2, a.Width, a.Height + c);
		}
		/// <summary>
		/// Grows the margin bounds by a / 2 on each side, so two enlarged boxes that just touch
		/// keep a gap of a; e.g. (0, 0, 40, 20) with a = 10 becomes (-5, -5, 50, 30).
		/// </summary>
		private RectD GetEnlargedBounds(double a, Node b) {
			RectD rectD = NodeMarginSupport.GetBoundsWithMargins(graph, b);
			return new RectD(rectD.X - a * 0.5, rectD.Y - a * 0.5, rectD.Width + a, rectD.Height + a);
		}
		/// <summary>
		/// Makes one scan line per lane, indexed by lane position, and writes that index and line
		/// into each member's box. With b true the box's vertical fields are set, otherwise its
		/// horizontal ones. Lanes whose groupId is oM1 get orientation xMm, and all others get lMA.
		/// </summary>
		private ArrayList<OverlapSeparator.ScanLine> CreateLines(ArrayList<LaneAssigner.Lane> a, bool b, DefaultingHashMap<object, OverlapSeparator.NodeBox> c) {
			ArrayList<OverlapSeparator.ScanLine> list = new ArrayList<OverlapSeparator.ScanLine>();
			for (int i = 0; i < a.Size(); i = i + 1) {
				LaneAssigner.Lane group = a.Get(i);
				GroupAlignmentStage.Line line = new GroupAlignmentStage.Line(group.groupId.HasValue && group.groupId.GetValueOrDefault() == AlignmentLineKind.oM1 ? IML.xMm : IML.lMA, i, b);
				for (int j = 0; j < group.members.Size(); j = j + 1) {
					LaneAssigner.Item e = (LaneAssigner.Item)(group.members.Get(j));
					OverlapSeparator.NodeBox obstacle = this.RegisterObstacle(c, line, e);
					if (b) {
						obstacle.verticalIndex = i;
						obstacle.verticalLine = line;
					} else {
						obstacle.horizontalIndex = i;
						obstacle.horizontalLine = line;
					}
				}
				list.Append(line);
			}
			return list;
		}
		/// <summary>
		/// Mixes grid boundary lines of kind sME into the lane lines so that, after sorting, the
		/// grid lines of this direction appear in grid order, count + 1 in all, as long as the cell
		/// indices do not decrease along the lanes. Example with 3 rows and two lanes in rows 0 and
		/// 2: one line gets index -3, two get index 1 ahead of the second lane, and one closing
		/// line gets index 2, making 4.
		/// </summary>
		private void AddGridLines(ArrayList<LaneAssigner.Lane> a, ArrayList<OverlapSeparator.ScanLine> b, bool c) {
			CellDescriptor[] array = GetCellDataPerLine(a);
			if (array == null) {
				return;
			}
			CellDescriptor cellDescriptor = array[0];
			int k = c ? cellDescriptor.Row.Index : cellDescriptor.Column.Index;
			int num = c ? grid.Rows.Count<Row>() : grid.Columns.Count<Column>();
			// Boundaries up to and including the first lane's cell get indices i - count, which
			// are below 0, so they sort ahead of every lane line.
			for (int i = 0; i <= k; i = i + 1) {
				b.Append(new GroupAlignmentStage.Line(IML.sME, i - num, c));
			}
			// Between two lanes in different cells, one line is added for each crossed boundary,
			// all carrying the later lane's index so that they land just before that lane.
			for (int j = 1; j < a.Size(); j = j + 1) {
				CellDescriptor cellDescriptor2 = array[j - 1];
				CellDescriptor cellDescriptor3 = array[j];
				if ((c && cellDescriptor2.Row != cellDescriptor3.Row) || (!c && cellDescriptor2.Column != cellDescriptor3.Column)) {
					int l = c ? cellDescriptor2.Row.Index : cellDescriptor2.Column.Index;
					int num2 = c ? cellDescriptor3.Row.Index : cellDescriptor3.Column.Index;
					for (int k2 = l; k2 < num2; k2 = k2 + 1) {
						b.Append(new GroupAlignmentStage.Line(IML.sME, j, c));
					}
				}
			}
			CellDescriptor cellDescriptor4 = array[a.Size() - 1];
			// Boundaries after the last group's cell get indices past all group lines. The line
			// added at a.Size() closes the last occupied cell.
			int num3 = c ? (cellDescriptor4.Row.Index + 1) : (cellDescriptor4.Column.Index + 1);
			int num4 = c ? grid.Rows.Count<Row>() : grid.Columns.Count<Column>();
			for (int l2 = num3; l2 < num4; l2 = l2 + 1) {
				b.Append(new GroupAlignmentStage.Line(IML.sME, a.Size() + l2, c));
			}
			b.Append(new GroupAlignmentStage.Line(IML.sME, a.Size(), c));
			// At equal indices a grid line sorts before a lane line, and the stable sort keeps
			// grid lines that share an index in the order they were appended.
			b.StableSort((line1, line2) => {
				if (line1.index == line2.index) {
					if (line1.orientation == IML.sME && line1.orientation != line2.orientation) {
						return -1;
					}
					if (line2.orientation == IML.sME && line1.orientation != line2.orientation) {
						return 1;
					}
				}
				return W3.IEnumerableExtensions.Compare(line1.index, line2.index);
			});
		}
		/// <summary>
		/// Keeps only the grid lines in their sorted order, so position i holds grid boundary i.
		/// </summary>
		private ArrayList<GroupAlignmentStage.Line> GetGridLines(ArrayList<OverlapSeparator.ScanLine> a) {
			ArrayList<GroupAlignmentStage.Line> list = new ArrayList<GroupAlignmentStage.Line>();
			for (int i = 0; i < a.Size(); i = i + 1) {
				GroupAlignmentStage.Line line = (GroupAlignmentStage.Line)(a.Get(i));
				if (line.orientation == IML.sME) {
					list.Append(line);
				}
			}
			return list;
		}
		/// <summary>
		/// Line row.Index is a row's leading boundary and line row.Index + 1 its trailing one, and
		/// each end moves by its own line's separation. Example: position 100, height 50 and
		/// separations 10 and 30 give position 110 and height 70. An axis with no grid lines is
		/// left untouched.
		/// </summary>
		private void UpdateGrid(ArrayList<OverlapSeparator.ScanLine> a, ArrayList<OverlapSeparator.ScanLine> b) {
			YList<Row> yList = grid.GetRows();
			YList<Column> yList2 = grid.GetColumns();
			ArrayList<GroupAlignmentStage.Line> list = GetGridLines(a);
			if (!list.IsEmpty()) {
				foreach (Row row in yList) {
					GroupAlignmentStage.Line a2 = list.Get(row.Index);
					GroupAlignmentStage.Line a3 = list.Get(row.Index + 1);
					double num = row.Position + a2.separation;
					double num2 = row.Position + row.Height + a3.separation;
					row.Position = num;
					row.Height = num2 - num;
				}
			}
			ArrayList<GroupAlignmentStage.Line> list2 = GetGridLines(b);
			if (list2.IsEmpty()) {
				return;
			}
			foreach (Column column in yList2) {
				GroupAlignmentStage.Line a4 = list2.Get(column.Index);
				GroupAlignmentStage.Line a5 = list2.Get(column.Index + 1);
				double num3 = column.Position + a4.separation;
				double num4 = column.Position + column.Width + a5.separation;
				column.Position = num3;
				column.Width = num4 - num3;
			}
		}
		private void ApplyLineOffsets(ArrayList<OverlapSeparator.ScanLine> a) {
			for (int i = 0; i < a.Size(); i = i + 1) {
				GroupAlignmentStage.Line a2 = (GroupAlignmentStage.Line)(a.Get(i));
				this.ApplyLineOffset(a2);
			}
		}
		/// <summary>
		/// Moves the node of every box on the line by the line's separation, along Y when
		/// isVertical is set and along X otherwise. Border boxes carry the group node, so the group
		/// node is moved as well.
		/// </summary>
		private void ApplyLineOffset(GroupAlignmentStage.Line a) {
			double offset = a.separation;
			for (int i = 0; i < a.boxes.Size(); i = i + 1) {
				Node node = a.boxes.Get(i).node;
				double x = node.Layout.CenterX + ((!a.isVertical) ? offset : 0.0);
				double y = node.Layout.CenterY + (a.isVertical ? offset : 0.0);
				node.Layout.SetCenter(x, y);
			}
		}
		/// <summary>
		/// Fetches the box that CreateNodeObstacles or CreateBorderObstacles registered, keyed by
		/// the item for border items and by the node for all others, and appends it to the line.
		/// </summary>
		private OverlapSeparator.NodeBox RegisterObstacle(DefaultingHashMap<object, OverlapSeparator.NodeBox> a, GroupAlignmentStage.Line b, LaneAssigner.Item c) {
			OverlapSeparator.NodeBox obstacle;
			if (c.GetGroupId() == AlignmentLineKind.mMl) {
				obstacle = a[c];
			} else {
				NodeConstraint nodeElement = (NodeConstraint)(c.GetOwner());
				obstacle = a[nodeElement.lXlZ()];
			}
			b.boxes.Append(obstacle);
			return obstacle;
		}
		/// <summary>
		/// Borders are read in pairs because AddGroupBorders appends a group's top and bottom one
		/// after the other; a pair that spans two groups throws. The union of each pair becomes the
		/// rectangle for that group's left and right borders. Example: top (10, 0, 100, 5) and
		/// bottom (12, 80, 96, 5) give (10, 0, 100, 85). The loop bound stays fixed because SnapX
		/// appends only to VerticalBorders.
		/// </summary>
		private void CreateVerticalBorders(GroupAlignmentStage.ElementSet a) {
			for (int i = 0; i < a.HorizontalBorders.Size(); i += 2) {
				GroupAlignmentStage.GroupBorder border = a.HorizontalBorders.Get(i);
				GroupAlignmentStage.GroupBorder border2 = a.HorizontalBorders.Get(i + 1);
				if (border.GetGroupNode() != border2.GetGroupNode()) {
					throw new InvalidOperationException("The borders of the group nodes are not in the right order.");
				}
				double num = Math.Min(border.Bounds.X, border2.Bounds.X);
				double num2 = Math.Min(border.Bounds.Y, border2.Bounds.Y);
				double num3 = Math.Max(border.Bounds.X + border.Bounds.Width, border2.Bounds.X + border2.Bounds.Width);
				double num4 = Math.Max(border.Bounds.Y + border.Bounds.Height, border2.Bounds.Y + border2.Bounds.Height);
				RectD a2 = new RectD(num, num2, num3 - num, num4 - num2);
				this.AddGroupBorders(a, border.GetGroupNode(), a2, AlignmentPolicy.SnapX);
			}
		}
		/// <summary>
		/// Reads the group padding from the graph context and returns InsetsD.Empty when the data
		/// map is missing or the entry is null.
		/// </summary>
		private InsetsD GetGroupPadding(Node a) {
			InsetsD? insetsD = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)?[a];
			if (insetsD == null) {
				return InsetsD.Empty;
			}
			return insetsD.GetValueOrDefault();
		}
		/// <summary>
		/// Cuts strips as thick as the padding from c along the sides that d selects and stores
		/// them in the group's frame. Example: c = (0, 0, 200, 100) with top padding 20 and bottom
		/// padding 10 gives top (0, 0, 200, 20) and bottom (0, 90, 200, 10). Each border keeps the
		/// node margins of its own side and of the two adjacent sides, with zero on the side toward
		/// the group's inside.
		/// </summary>
		private void AddGroupBorders(GroupAlignmentStage.ElementSet a, Node b, RectD c, AlignmentPolicy d) {
			InsetsD insetsD = this.GetGroupPadding(b);
			double x = c.X;
			double y = c.Y;
			double num = c.X + c.Width;
			double num2 = c.Y + c.Height;
			double width = c.Width;
			double height = c.Height;
			InsetsD insetsD2 = NodeMarginSupport.GetMargins(graph, b);
			if (!groupFrames.VY7(b)) {
				groupFrames[b] = new GroupAlignmentStage.GroupFrame();
			}
			// A second call for the same group, as CreateVerticalBorders makes, reuses the frame
			// and overwrites only the sides selected by d.
			GroupAlignmentStage.GroupFrame frame = groupFrames[b];
			if (d == AlignmentPolicy.SnapY || d == AlignmentPolicy.SnapXY) {
				RectD topBounds = new RectD(x, y, width, insetsD.Top);
				RectD bottomBounds = new RectD(x, num2 - insetsD.Bottom, width, insetsD.Bottom);
				GroupAlignmentStage.GroupBorder top = new GroupAlignmentStage.GroupBorder(b, Side.Top, topBounds, new InsetsD(insetsD2.Left, insetsD2.Top, insetsD2.Right, 0.0));
				GroupAlignmentStage.GroupBorder bottom = new GroupAlignmentStage.GroupBorder(b, Side.Bottom, bottomBounds, new InsetsD(insetsD2.Left, 0.0, insetsD2.Right, insetsD2.Bottom));
				a.HorizontalBorders.Append(top);
				a.HorizontalBorders.Append(bottom);
				frame.Top = top;
				frame.Bottom = bottom;
			}
			if (d == AlignmentPolicy.SnapX || d == AlignmentPolicy.SnapXY) {
				RectD leftBounds = new RectD(x, y, insetsD.Left, height);
				RectD rightBounds = new RectD(num - insetsD.Right, y, insetsD.Right, height);
				GroupAlignmentStage.GroupBorder left = new GroupAlignmentStage.GroupBorder(b, Side.Left, leftBounds, new InsetsD(insetsD2.Left, insetsD2.Top, 0.0, insetsD2.Bottom));
				GroupAlignmentStage.GroupBorder right = new GroupAlignmentStage.GroupBorder(b, Side.Right, rightBounds, new InsetsD(0.0, insetsD2.Top, insetsD2.Right, insetsD2.Bottom));
				a.VerticalBorders.Append(left);
				a.VerticalBorders.Append(right);
				frame.Left = left;
				frame.Right = right;
			}
		}
		/// <summary>
		/// groupLayoutHelper is consulted only when hasGroups is set, and an empty group node is
		/// treated like an ordinary node.
		/// </summary>
		private bool IsNonEmptyGroup(Node a) {
			return this.hasGroups && groupLayoutHelper.IsGroupNode(a) && groupLayoutHelper.HasChildren(a);
		}
		/// <summary>
		/// Adds separation constraints from c to its neighbours. Unrelated neighbours get the full
		/// spacing minimumNodeDistance. Parent and child pairs get only 0.01, so a child can sit close to its
		/// group's border. A group's own other borders get no constraint.
		/// </summary>
		protected override void CreateIntraConstraints(ConstraintLayouter a, ConstraintOrientation b, LaneAssigner.Item c, IConstraintLayoutNode d) {
			ArrayList<IConstraintLayoutNode> sources = new ArrayList<IConstraintLayoutNode>();
			sources.Append(d);
			ArrayList<IConstraintLayoutNode> originBorders = new ArrayList<IConstraintLayoutNode>();
			ArrayList<IConstraintLayoutNode> list = new ArrayList<IConstraintLayoutNode>();
			ArrayList<LaneAssigner.Item> neighbors = c.overlapping;
			// For a border item, child nodes of its group and borders of a directly nested or
			// directly enclosing group get the small gap; all other nodes and borders get the full
			// distance.
			if (c.GetGroupId() == AlignmentLineKind.mMl) {
				Node group = ((GroupAlignmentStage.GroupBorder)c.GetOwner()).GetGroupNode();
				for (int i = 0; i < neighbors.Size(); i = i + 1) {
					LaneAssigner.Item other = neighbors.Get(i);
					if (other.GetGroupId() != AlignmentLineKind.mMl) {
						GraphNodeLayoutNodeBase nodeElement = (GraphNodeLayoutNodeBase)(other.GetOwner());
						Node node = nodeElement.lXlZ();
						Node parent = groupLayoutHelper.GetParent(node);
						if (parent == group) {
							list.Append(nodeElement);
						} else {
							originBorders.Append(nodeElement);
						}
					} else {
						GroupAlignmentStage.GroupBorder border = (GroupAlignmentStage.GroupBorder)(other.GetOwner());
						Node node2 = border.GetGroupNode();
						if (node2 != group) {
							Node parent2 = groupLayoutHelper.GetParent(node2);
							// Matches the border of a child group or of this group's own parent;
							// groups further up or down the nesting count as unrelated.
							if (parent2 == group || groupLayoutHelper.GetParent(group) == node2) {
								list.Append(border);
							} else {
								originBorders.Append(border);
							}
						}
					}
				}
			} else {
				// For a node item, other nodes always get the full distance, even siblings in the
				// same group; only the borders of the node's own parent group get the small gap.
				Node node3 = ((NodeConstraint)c.GetOwner()).lXlZ();
				for (int j = 0; j < neighbors.Size(); j = j + 1) {
					LaneAssigner.Item other2 = neighbors.Get(j);
					if (other2.GetGroupId() != AlignmentLineKind.mMl) {
						GraphNodeLayoutNodeBase nodeElement2 = (GraphNodeLayoutNodeBase)(other2.GetOwner());
						originBorders.Append(nodeElement2);
					} else {
						GroupAlignmentStage.GroupBorder border2 = (GroupAlignmentStage.GroupBorder)(other2.GetOwner());
						Node group2 = border2.GetGroupNode();
						Node parent3 = groupLayoutHelper.GetParent(node3);
						if (parent3 == group2) {
							list.Append(border2);
						} else {
							originBorders.Append(border2);
						}
					}
				}
			}
			if (!originBorders.IsEmpty()) {
				a.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(sources, originBorders, b, minimumNodeDistance);
			}
			if (!list.IsEmpty()) {
				a.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(sources, list, b, 0.01);
			}
		}
		/// <summary>
		/// Returns the first fixed, non-dynamic cell among the lane's members, looking at the group
		/// node for border lanes. It returns null when cellInfo is null or no member has such a
		/// cell.
		/// </summary>
		protected override CellDescriptor GetCellLocation(LaneAssigner.Lane a) {
			for (int i = 0; i < a.members.Size(); i = i + 1) {
				LaneAssigner.Item c = (LaneAssigner.Item)(a.members.Get(i));
				Node node = null;
				if (a.groupId.HasValue && a.groupId.GetValueOrDefault() == AlignmentLineKind.mMl) {
					node = ((GroupAlignmentStage.GroupBorder)c.GetOwner()).GetGroupNode();
				} else {
					NodeConstraint nodeElement = (NodeConstraint)(c.GetOwner());
					node = nodeElement.lXlZ();
				}
				CellDescriptor cellDescriptor = cellInfo?[node];
				if (cellDescriptor != null && !cellDescriptor.IsDynamic) {
					return cellDescriptor;
				}
			}
			return null;
		}
		protected override bool IsHorizontalAlignmentCompGroup(LaneAssigner.Lane a) {
			return a.groupId.HasValue && a.groupId.GetValueOrDefault() == AlignmentLineKind.oM1;
		}
		/// <summary>
		/// The frames are reset after the base cleanup so the next run starts with an empty map.
		/// </summary>
		protected override void CleanUp(LayoutGraph a) {
			base.CleanUp(a);
			groupFrames = new DefaultingHashMap<Node, GroupAlignmentStage.GroupFrame>();
		}
		/// <summary>
		/// Wraps each border as a lane item whose center is the middle of its bounds and whose
		/// rectangle is those bounds grown by the border's insets. Example: bounds (0, 0, 200, 20)
		/// with left, top and right insets of 5 and bottom 0 give (-5, -5, 210, 25) with center
		/// (100, 10).
		/// </summary>
		private ArrayList<GroupAlignmentStage.BorderElement> CreateBorderElements(ArrayList<GroupAlignmentStage.GroupBorder> a) {
			ArrayList<GroupAlignmentStage.BorderElement> list = new ArrayList<GroupAlignmentStage.BorderElement>();
			for (int i = 0; i < a.Size(); i = i + 1) {
				GroupAlignmentStage.GroupBorder border = a.Get(i);
				RectD bounds = border.Bounds;
				double x = bounds.X + bounds.Width * 0.5;
				double y = bounds.Y + bounds.Height * 0.5;
				InsetsD insets = border.Insets;
				RectD rectD = new RectD(bounds.X - insets.Left, bounds.Y - insets.Top, bounds.Width + insets.Left + insets.Right, bounds.Height + insets.Top + insets.Bottom);
				list.Append(new GroupAlignmentStage.BorderElement(rectD, x, y, border, this.cellInfo));
			}
			return list;
		}
		/// <summary>
		/// Grid constraint nodes are appended to a before the solver is built, because the solver
		/// receives its node list at construction. d holds the y lanes and e the x lanes, and the
		/// helpers take the x lanes first. With g set, both axes get inter-lane constraints in the
		/// same solver, followed by FixBacklines; otherwise only policy b gets them.
		/// </summary>
		private ConstraintLayouter CreateSolver(ArrayList<IConstraintLayoutNode> a, AlignmentPolicy b, bool c, ArrayList<LaneAssigner.Lane> d, ArrayList<LaneAssigner.Lane> e, bool g, RowColumnEdgeRouter edgeRouter) {
			if (c && cellInfo != null) {
				ArrayList<GridLineConstraint> cells = this.CreateGridConstraints(grid.GetRows().Count, grid.GetColumns().Count, b);
				ListOps.AddAll<IConstraintLayoutNode>(a, cells);
			}
			ConstraintLayouter solver = new ConstraintLayouter(a, abortController);
			solver.CXRw(false);
			if (c && cellInfo != null) {
				this.CreateGridConstraints(solver, e, d, b, g);
			}
			this.ApplyEdgeDistanceConstraints(solver, e, d, edgeRouter);
			this.RestrictOuterLines(solver, e, d);
			if (!g) {
				this.CreateInterConstraints(solver, e, d, b);
			} else {
				this.CreateInterConstraints(solver, e, d, AlignmentPolicy.SnapX);
				this.CreateInterConstraints(solver, e, d, AlignmentPolicy.SnapY);
				this.FixBacklines(solver, e, d);
			}
			return solver;
		}
		/// <summary>
		/// Non-empty groups become borders cut from their current layout bounds, only along the
		/// sides that policy b selects. Every other node becomes a NodeConstraint carrying its
		/// parent's index, or -1 when it has no parent or groups are off.
		/// </summary>
		private GroupAlignmentStage.ElementSet CreateElements(LayoutGraph a, AlignmentPolicy b) {
			GroupAlignmentStage.ElementSet elements = new GroupAlignmentStage.ElementSet();
			foreach (Node i in a.Nodes) {
				if (this.IsNonEmptyGroup(i)) {
					this.AddGroupBorders(elements, i, i.Layout.Bounds, b);
				} else {
					int num = this.hasGroups && this.groupLayoutHelper.GetParent(i) != null ? this.groupLayoutHelper.GetParent(i).Index : -1;
					NodeConstraint nodeElement = CreateNode(a, i, num);
					elements.Nodes.Append(nodeElement);
				}
			}
			return elements;
		}
		/// <summary>
		/// Node items come first, and border items are then appended for the axes of b, so SnapY
		/// sees only top and bottom borders and SnapX only left and right ones.
		/// </summary>
		private LaneAssigner.Result BuildLines(GroupAlignmentStage.ElementSet a, AlignmentPolicy b) {
			ArrayList<LaneAssigner.Item> list = GenerateSourceTargetLines(a.Nodes);
			FreeNodeSnapper.YTU(list, b);
			if (b == AlignmentPolicy.SnapXY || b == AlignmentPolicy.SnapX) {
				ListOps.AddAll<LaneAssigner.Item>(list, CreateBorderElements(a.VerticalBorders));
			}
			if (b == AlignmentPolicy.SnapXY || b == AlignmentPolicy.SnapY) {
				ListOps.AddAll<LaneAssigner.Item>(list, CreateBorderElements(a.HorizontalBorders));
			}
			return GenerateLines(b, list);
		}
		/// <summary>
		/// Starting with an empty map keeps groupFrames non-null even when ComputeLayoutInternal
		/// skips resetting it.
		/// </summary>
		public GroupAlignmentStage() {
			groupFrames = new DefaultingHashMap<Node, GroupAlignmentStage.GroupFrame>();
		}
		/// <summary>
		/// One side strip of a group node. Left and Right borders use SnapX, Top and Bottom use
		/// SnapY, and the four inset overrides return the node margins given by AddGroupBorders.
		/// Bounds is the mutable geometry: the rectangle overrides read and replace it, and
		/// GroupFrame rewrites it.
		/// </summary>
		internal class GroupBorder : ConstraintLayoutNodeBase {
			internal RectD Bounds;
			internal readonly Side BorderSide;
			internal readonly InsetsD Insets;
			private readonly AlignmentPolicy policy;
			internal GroupBorder(object a, Side b, RectD c, InsetsD d) : base(a) {
				this.Bounds = c;
				this.BorderSide = b;
				this.Insets = d;
				if (b == Side.Left || b == Side.Right) {
					this.policy = AlignmentPolicy.SnapX;
					return;
				}
				this.policy = AlignmentPolicy.SnapY;
			}
			public override double ENwQ() {
				return this.Insets.Bottom;
			}
			public override double FNwi() {
				return this.Insets.Top;
			}
			public override double qNwG() {
				return this.Insets.Left;
			}
			public override double HNwo() {
				return this.Insets.Right;
			}
			public override bool MNw8() {
				return false;
			}
			public AlignmentPolicy GetPolicy() {
				return this.policy;
			}
			public Side GetSide() {
				return this.BorderSide;
			}
			public Node GetGroupNode() {
				return (Node)this.JNww();
			}
			public override RectD CNwD() {
				return this.Bounds;
			}
			public override void CNwj(RectD a) {
				this.Bounds = a;
			}
		}
		/// <summary>
		/// Lane item of border kind mMl that takes its border's policy and returns the border as
		/// its owner.
		/// </summary>
		private sealed class BorderElement : LaneAssigner.Item {
			private readonly GroupAlignmentStage.GroupBorder border;
			private readonly IMapper<Node, CellDescriptor> cellDescriptors;
			internal BorderElement(RectD a, double b, double c, GroupAlignmentStage.GroupBorder d, IMapper<Node, CellDescriptor> e) : base(a, new PointD(b, c), AlignmentLineKind.mMl, d.GetPolicy(), -1) {
				this.border = d;
				this.cellDescriptors = e;
			}
			public override IConstraintLayoutNode GetOwner() {
				return this.border;
			}
			/// <summary>
			/// Returns the row and column index of the group's fixed cell, or -1, -1 when there is
			/// no cell data or the cell is dynamic.
			/// </summary>
			public override int[] GetFixedLanes() {
				Node node = ((GroupAlignmentStage.GroupBorder)this.GetOwner()).GetGroupNode();
				CellDescriptor cellDescriptor = this.cellDescriptors?[node];
				if (cellDescriptor == null || cellDescriptor.IsDynamic) {
					return new int[] {
						-1,
						-1
					};
				}
				return new int[] {
					cellDescriptor.Row.Index,
					cellDescriptor.Column.Index
				};
			}
		}
		/// <summary>
		/// The borders of one group. Normalize is called only under SnapXY, where either lane path
		/// has set all four sides.
		/// </summary>
		internal sealed class GroupFrame {
			internal GroupAlignmentStage.GroupBorder Left;
			internal GroupAlignmentStage.GroupBorder Top;
			internal GroupAlignmentStage.GroupBorder Right;
			internal GroupAlignmentStage.GroupBorder Bottom;
			/// <summary>
			/// Stretches Left and Right to run from Top's upper edge to Bottom's lower edge, then
			/// stretches Top and Bottom from Left's left edge to Right's right edge, and finally
			/// grows every border by its insets. Example: Top (0, 0, 100, 10), Bottom (5, 90, 90,
			/// 10), Left (2, 0, 10, 100) and Right (95, 0, 10, 100) give Top and Bottom a span from
			/// 2 to 105. Each call grows the bounds by the insets again.
			/// </summary>
			internal void Normalize() {
				double y = this.Top.Bounds.Y;
				double num = this.Bottom.Bounds.Y + this.Bottom.Bounds.Height;
				this.Left.Bounds = new RectD(this.Left.Bounds.X, y, this.Left.Bounds.Width, num - y);
				this.Right.Bounds = new RectD(this.Right.Bounds.X, y, this.Right.Bounds.Width, num - y);
				double x = this.Left.Bounds.X;
				double num2 = this.Right.Bounds.X + this.Right.Bounds.Width;
				this.Top.Bounds = new RectD(x, this.Top.Bounds.Y, num2 - x, this.Top.Bounds.Height);
				this.Bottom.Bounds = new RectD(x, this.Bottom.Bounds.Y, num2 - x, this.Bottom.Bounds.Height);
				this.ApplyInsets(this.Left);
				this.ApplyInsets(this.Right);
				this.ApplyInsets(this.Top);
				this.ApplyInsets(this.Bottom);
			}
			internal void ApplyInsets(GroupAlignmentStage.GroupBorder a) {
				InsetsD insets = a.Insets;
				RectD bounds = a.Bounds;
				a.Bounds = new RectD(bounds.X - insets.Left, bounds.Y - insets.Top, bounds.Width + insets.Left + insets.Right, bounds.Height + insets.Top + insets.Bottom);
			}
		}
		/// <summary>
		/// Holds one run's node elements and group borders; each getter returns a new list with the
		/// nodes first.
		/// </summary>
		internal sealed class ElementSet {
			internal ArrayList<NodeConstraint> Nodes;
			internal ArrayList<GroupAlignmentStage.GroupBorder> VerticalBorders;
			internal ArrayList<GroupAlignmentStage.GroupBorder> HorizontalBorders;
			internal ArrayList<IConstraintLayoutNode> GetHorizontalElements() {
				ArrayList<IConstraintLayoutNode> list = new ArrayList<IConstraintLayoutNode>();
				ListOps.AddAll<IConstraintLayoutNode>(list, Nodes);
				ListOps.AddAll<IConstraintLayoutNode>(list, HorizontalBorders);
				return list;
			}
			internal ArrayList<IConstraintLayoutNode> GetVerticalElements() {
				ArrayList<IConstraintLayoutNode> list = new ArrayList<IConstraintLayoutNode>();
				ListOps.AddAll<IConstraintLayoutNode>(list, Nodes);
				ListOps.AddAll<IConstraintLayoutNode>(list, VerticalBorders);
				return list;
			}
			public ArrayList<IConstraintLayoutNode> GetAllElements() {
				ArrayList<IConstraintLayoutNode> list = new ArrayList<IConstraintLayoutNode>();
				ListOps.AddAll<IConstraintLayoutNode>(list, Nodes);
				ListOps.AddAll<IConstraintLayoutNode>(list, HorizontalBorders);
				ListOps.AddAll<IConstraintLayoutNode>(list, VerticalBorders);
				return list;
			}
			public ElementSet() {
				this.Nodes = new ArrayList<NodeConstraint>();
				this.VerticalBorders = new ArrayList<GroupAlignmentStage.GroupBorder>();
				this.HorizontalBorders = new ArrayList<GroupAlignmentStage.GroupBorder>();
			}
		}
		private sealed class Line : OverlapSeparator.ScanLine {
			internal Line(IML a, int b, bool c) : base(c, b, a) {
			}
		}
	}
}
