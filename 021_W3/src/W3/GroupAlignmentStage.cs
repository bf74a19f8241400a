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


	/// <summary>
	/// Snaps nodes and group-node borders onto shared horizontal and/or vertical lines. It then
	/// spreads the lines apart so that nodes, group borders and fixed grid cells keep their
	/// spacing. Finally it moves the nodes by their line's offset and resizes the grid rows and
	/// columns.
	/// </summary>
	internal class GroupAlignmentStage : pwF {
		private double lineSpacing;
		private i34<Node, GroupAlignmentStage.GroupFrame> groupFrames;
		internal double GetLineSpacing() {
			return this.lineSpacing;
		}
		internal void SetLineSpacing(double a) {
			this.lineSpacing = a;
		}
		/// <summary>
		/// Order matters: lines are solved first, then JJ5 runs when a grid exists. Distribution
		/// runs only if the check after that does not stop the run.
		/// </summary>
		protected override void vNoP(LayoutGraph a) {
			// Frames are rebuilt only when jJq is set, and only then are group borders created.
			if (this.jJq) {
				groupFrames = new i34<Node, GroupAlignmentStage.GroupFrame>();
			}
			ArrangeLines(a, IJV, tTd);
			if (gJp != null) {
				JJ5();
			}
			if (wJc.Check()) {
				return;
			}
			DistributeLines(xJC, IJV);
		}
		private YList<Node> CollectNodes(GMH.cX4E a) {
			YList<Node> list = new YList<Node>();
			for (int i = 0; i < a.hX43.S3H(); i = i + 1) {
				GMH.hX4S c = (GMH.hX4S)(a.hX43.G39(i));
				if (c.pX4p == 0) {
					list.Add(((pwF.t5Xb)c.KNJL()).lXlZ());
				}
			}
			return list;
		}
		private DRv.rXCD CreateRoutingData(GMH.eX4R a) {
			YList<Node>[] array = new YList<Node>[a.QX4e.S3H()];
			YList<Node>[] array2 = new YList<Node>[a.eX4M.S3H()];
			for (int i = 0; i < a.QX4e.S3H(); i = i + 1) {
				GMH.cX4E b = a.QX4e.G39(i);
				array[i] = CollectNodes(b);
			}
			for (int j = 0; j < a.eX4M.S3H(); j = j + 1) {
				GMH.cX4E d = a.eX4M.G39(j);
				array2[j] = CollectNodes(d);
			}
			return new DRv.rXCD(array, array2);
		}
		private DRv CreateEdgeRouter(GMH.eX4R a) {
			DRv router = new DRv();
			router.tRU(xJ9, CreateRoutingData(a));
			return router;
		}
		private void ArrangeLines(LayoutGraph a, bool b, bool c) {
			GroupAlignmentStage.ElementSet elements;
			GMH.eX4R assignment;
			DRv edgeRouter;
			VXuM solver;
			// A single combined pass is used unless the policy is SnapXY without c. In that case Y
			// is solved first and X second, because the vertical borders are built from the
			// already solved top and bottom borders.
			if (c || xTW != AlignmentPolicy.SnapXY) {
				elements = CreateElements(a, xTW);
				assignment = BuildLines(elements, xTW);
				edgeRouter = (OT2 ? CreateEdgeRouter(assignment) : null);
				solver = CreateSolver(elements.GetAllElements(), xTW, b, assignment.QX4e, assignment.eX4M, c, edgeRouter);
				if (wJc.Check()) {
					return;
				}
				solver.rXuo(null);
				if (edgeRouter != null) {
					edgeRouter.Aen();
				}
				FJ7(assignment, assignment);
				return;
			}
			elements = CreateElements(a, AlignmentPolicy.SnapY);
			YJ6 = BuildLines(elements, AlignmentPolicy.SnapY);
			VXuM solver2 = CreateSolver(elements.GetHorizontalElements(), AlignmentPolicy.SnapY, b, YJ6.QX4e, YJ6.eX4M, false, null);
			if (wJc.Check()) {
				return;
			}
			solver2.rXuo(null);
			// This must follow solver2.rXuo. The left and right borders take their extent from the
			// top and bottom borders at their moved positions.
			CreateVerticalBorders(elements);
			GMH.eX4R assignment2 = BuildLines(elements, AlignmentPolicy.SnapX);
			VXuM solver3 = CreateSolver(elements.GetVerticalElements(), AlignmentPolicy.SnapX, b, assignment2.QX4e, assignment2.eX4M, false, null);
			if (wJc.Check()) {
				return;
			}
			solver3.rXuo(null);
			FJ7(YJ6, assignment2);
		}
		private void DistributeLines(double a, bool b) {
			i34<object, mO5.W5Wn> map = new i34<object, mO5.W5Wn>();
			// In SnapX only pJB holds the solved elements; every other policy uses YJ6.
			W3e<IPlaneObject> list = CreateNodeObstacles((xTW == AlignmentPolicy.SnapX) ? pJB.zX48 : YJ6.zX48, map);
			if (HJt != null) {
				if (xTW == AlignmentPolicy.SnapXY) {
					// In SnapXY every frame has all four sides, which Normalize requires.
					// Normalizing first makes the four borders agree before they become obstacles.
					Dictionary<i34<Node, GroupAlignmentStage.GroupFrame>.xXsZ, GroupAlignmentStage.GroupFrame>.ValueCollection.Enumerator enumerator = groupFrames.AY1.VX6j();
					try {
						while (enumerator.MoveNext()) {
							enumerator.Current.Normalize();
						}
					} finally {
						enumerator.Dispose();
					}
				}
				if (xTW == AlignmentPolicy.SnapY || xTW == AlignmentPolicy.SnapXY) {
					y3p.u30<IPlaneObject, mO5.W5Wn>(list, CreateBorderObstacles(YJ6.zX48, map));
				}
				if (xTW == AlignmentPolicy.SnapX || xTW == AlignmentPolicy.SnapXY) {
					y3p.u30<IPlaneObject, mO5.W5Wn>(list, CreateBorderObstacles(pJB.zX48, map));
				}
			}
			W3e<GMH.cX4E> horizontalGroups = YJ6.QX4e;
			W3e<GMH.cX4E> verticalGroups = pJB.eX4M;
			W3e<mO5.x5Wi> list2 = CreateLines(horizontalGroups, true, map);
			W3e<mO5.x5Wi> list3 = CreateLines(verticalGroups, false, map);
			if (b && sJF != null) {
				AddGridLines(horizontalGroups, list2, true);
				AddGridLines(verticalGroups, list3, false);
			}
			mO5 distributor = new mO5(xJ9, a, list, list2, list3);
			// Zero keeps the distributor's own spacing.
			if (lineSpacing != 0.0) {
				distributor.kOy(lineSpacing);
			}
			distributor.kON();
			ApplyLineOffsets(list2);
			ApplyLineOffsets(list3);
			if (b) {
				UpdateGrid(list2, list3);
			}
		}
		private PointD GetNodeCenter(Node a) {
			PointD center = a.Layout.Center;
			PointD point = this.VJU(a);
			return new PointD(center.X + point.X, center.Y + point.Y);
		}
		private W3e<IPlaneObject> CreateNodeObstacles(W3e<GMH.hX4S> a, i34<object, mO5.W5Wn> b) {
			W3e<IPlaneObject> list = new W3e<IPlaneObject>();
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GMH.hX4S c = a.G39(i);
				if (c.cX4j() != aM3.mMl) {
					Node node = ((pwF.t5Xb)c.KNJL()).lXlZ();
					RectD rectD = this.GetEnlargedBounds(xJC, node);
					PointD point = GetNodeCenter(node);
					mO5.W5Wn obstacle = new mO5.W5Wn(node, rectD, point);
					obstacle.f5Wp = jOr.NOo;
					list.K3x(obstacle);
					b[node] = obstacle;
				}
			}
			return list;
		}
		private W3e<mO5.W5Wn> CreateBorderObstacles(W3e<GMH.hX4S> a, i34<object, mO5.W5Wn> b) {
			W3e<mO5.W5Wn> list = new W3e<mO5.W5Wn>();
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GMH.hX4S c = a.G39(i);
				if (c.cX4j() == aM3.mMl) {
					GroupAlignmentStage.GroupBorder border = (GroupAlignmentStage.GroupBorder)(c.KNJL());
					RectD bounds = border.Bounds;
					PointD point = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
					Node node = border.GetGroupNode();
					GroupAlignmentStage.GroupFrame frame = groupFrames[node];
					RectD rectangle;
					// The obstacle takes its rectangle from the group's frame, so normalized
					// bounds are used when SnapXY ran.
					if (border.BorderSide == Side.Right) {
						rectangle = this.GetExtendedBorderBounds(frame.Right, xJC * 0.5);
					} else if (border.BorderSide == Side.Bottom) {
						rectangle = this.GetExtendedBorderBounds(frame.Bottom, xJC * 0.5);
					} else if (border.BorderSide == Side.Top) {
						rectangle = this.GetExtendedBorderBounds(frame.Top, xJC * 0.5);
					} else {
						rectangle = this.GetExtendedBorderBounds(frame.Left, xJC * 0.5);
					}
					mO5.W5Wn obstacle = new mO5.W5Wn(border.GetGroupNode(), rectangle, point);
					this.SetBorderOrientation(obstacle, border.BorderSide);
					list.K3x(obstacle);
					b[c] = obstacle;
				}
			}
			return list;
		}
		private void SetBorderOrientation(mO5.W5Wn a, Side b) {
			if (b == Side.Left) {
				a.f5Wp = jOr.iOQ;
				return;
			}
			if (b == Side.Right) {
				a.f5Wp = jOr.eOS;
				return;
			}
			if (b == Side.Top) {
				a.f5Wp = jOr.FOG;
				return;
			}
			if (b == Side.Bottom) {
				a.f5Wp = jOr.nOi;
			}
		}
		/// <summary>
		/// Grows the border by b on every side except the one facing the group's interior. Example:
		/// a right border at X 100 with width 10 and b = 5 becomes X 100, width 15, with Y reduced
		/// by 5 and height increased by 10.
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
		private RectD ExtendRect(RectD a, Side b, double c) {
			if (b == Side.Left || b == Side.Right) {
				// Growing toward Left or Top moves the origin back by c. Growing toward Right or
				// Bottom only adds to the size.
				double num = (b == Side.Left) ? (-c) : 0.0;
				return new RectD(a.X + num, a.Y, a.Width + c, a.Height);
			}
			double num2 = ((b == Side.Top) ? (-c) : 0.0);
			return new RectD(a.X, a.Y + num2, a.Width, a.Height + c);
		}
		/// <summary>
		/// Half of a is added on each side. Example: a = 10 turns (0, 0, 30, 20) into (-5, -5, 40,
		/// 30).
		/// </summary>
		private RectD GetEnlargedBounds(double a, Node b) {
			RectD rectD = Kwt.ywh(xJ9, b);
			return new RectD(rectD.X - a * 0.5, rectD.Y - a * 0.5, rectD.Width + a, rectD.Height + a);
		}
		private W3e<mO5.x5Wi> CreateLines(W3e<GMH.cX4E> a, bool b, i34<object, mO5.W5Wn> c) {
			W3e<mO5.x5Wi> list = new W3e<mO5.x5Wi>();
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GMH.cX4E group = a.G39(i);
				// Each line keeps its group index i, which the sort in AddGridLines compares
				// against.
				GroupAlignmentStage.Line line = new GroupAlignmentStage.Line(group.FX4u.HasValue && group.FX4u.GetValueOrDefault() == aM3.oM1 ? IML.xMm : IML.lMA, i, b);
				for (int j = 0; j < group.hX43.S3H(); j = j + 1) {
					GMH.hX4S e = (GMH.hX4S)(group.hX43.G39(j));
					mO5.W5Wn obstacle = this.RegisterObstacle(c, line, e);
					// b marks a horizontal line, so the row-side fields are set. Otherwise the
					// column-side fields are set.
					if (b) {
						obstacle.c5Wc = i;
						obstacle.j5Wk = line;
					} else {
						obstacle.b5Wq = i;
						obstacle.Y5Wh = line;
					}
				}
				list.K3x(line);
			}
			return list;
		}
		/// <summary>
		/// Adds one grid line per row or column boundary, placed among the group lines, so the
		/// distributor moves grid boundaries together with the content. Nothing is added when no
		/// group lies in a fixed cell.
		/// </summary>
		private void AddGridLines(W3e<GMH.cX4E> a, W3e<mO5.x5Wi> b, bool c) {
			CellDescriptor[] array = FJY(a);
			if (array == null) {
				return;
			}
			CellDescriptor cellDescriptor = array[0];
			// Boundaries up to and including the first group's cell get negative indices (i -
			// num), so they sort before every group line. Example: with 4 rows and the first group
			// in row 2, the indices are -4, -3 and -2.
			int k = c ? cellDescriptor.Row.Index : cellDescriptor.Column.Index;
			int num = c ? gJp.Rows.Count<Row>() : gJp.Columns.Count<Column>();
			for (int i = 0; i <= k; i = i + 1) {
				b.K3x(new GroupAlignmentStage.Line(IML.sME, i - num, c));
			}
			for (int j = 1; j < a.S3H(); j = j + 1) {
				CellDescriptor cellDescriptor2 = array[j - 1];
				CellDescriptor cellDescriptor3 = array[j];
				// When consecutive groups change row or column, one boundary is added per crossed
				// row. Each gets index j, so it lands just before group j.
				if ((c && cellDescriptor2.Row != cellDescriptor3.Row) || (!c && cellDescriptor2.Column != cellDescriptor3.Column)) {
					int l = c ? cellDescriptor2.Row.Index : cellDescriptor2.Column.Index;
					int num2 = c ? cellDescriptor3.Row.Index : cellDescriptor3.Column.Index;
					for (int k2 = l; k2 < num2; k2 = k2 + 1) {
						b.K3x(new GroupAlignmentStage.Line(IML.sME, j, c));
					}
				}
			}
			CellDescriptor cellDescriptor4 = array[a.S3H() - 1];
			// Boundaries after the last group's cell get indices past all group lines. The line
			// added at a.S3H() closes the last occupied cell.
			int num3 = c ? (cellDescriptor4.Row.Index + 1) : (cellDescriptor4.Column.Index + 1);
			int num4 = c ? gJp.Rows.Count<Row>() : gJp.Columns.Count<Column>();
			for (int l2 = num3; l2 < num4; l2 = l2 + 1) {
				b.K3x(new GroupAlignmentStage.Line(IML.sME, a.S3H() + l2, c));
			}
			b.K3x(new GroupAlignmentStage.Line(IML.sME, a.S3H(), c));
			// At equal index a grid line sorts before a group line, so a boundary stays above or
			// left of the group it precedes.
			b.C3T((line1, line2) => {
				if (line1.g5WT == line2.g5WT) {
					if (line1.B5Wv == IML.sME && line1.B5Wv != line2.B5Wv) {
						return -1;
					}
					if (line2.B5Wv == IML.sME && line1.B5Wv != line2.B5Wv) {
						return 1;
					}
				}
				return W3.IEnumerableExtensions.Compare(line1.g5WT, line2.g5WT);
			});
		}
		private W3e<GroupAlignmentStage.Line> GetGridLines(W3e<mO5.x5Wi> a) {
			W3e<GroupAlignmentStage.Line> list = new W3e<GroupAlignmentStage.Line>();
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GroupAlignmentStage.Line line = (GroupAlignmentStage.Line)(a.G39(i));
				if (line.B5Wv == IML.sME) {
					list.K3x(line);
				}
			}
			return list;
		}
		/// <summary>
		/// Grid line r is taken as the top or left edge of row or column r, and line r + 1 as its
		/// bottom or right edge. Example: a row at 100 with height 50, with offsets 10 and 30,
		/// becomes position 110 with height 70.
		/// </summary>
		private void UpdateGrid(W3e<mO5.x5Wi> a, W3e<mO5.x5Wi> b) {
			YList<Row> yList = gJp.x7zk();
			YList<Column> yList2 = gJp.a7zh();
			W3e<GroupAlignmentStage.Line> list = GetGridLines(a);
			// The list is empty when no grid lines were added, and the grid is then left as it is.
			if (!list.q3k()) {
				foreach (Row row in yList) {
					GroupAlignmentStage.Line a2 = list.G39(row.Index);
					GroupAlignmentStage.Line a3 = list.G39(row.Index + 1);
					double num = row.Position + a2.o5Ww;
					double num2 = row.Position + row.Height + a3.o5Ww;
					row.Position = num;
					row.Height = num2 - num;
				}
			}
			W3e<GroupAlignmentStage.Line> list2 = GetGridLines(b);
			if (list2.q3k()) {
				return;
			}
			foreach (Column column in yList2) {
				GroupAlignmentStage.Line a4 = list2.G39(column.Index);
				GroupAlignmentStage.Line a5 = list2.G39(column.Index + 1);
				double num3 = column.Position + a4.o5Ww;
				double num4 = column.Position + column.Width + a5.o5Ww;
				column.Position = num3;
				column.Width = num4 - num3;
			}
		}
		private void ApplyLineOffsets(W3e<mO5.x5Wi> a) {
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GroupAlignmentStage.Line a2 = (GroupAlignmentStage.Line)(a.G39(i));
				this.ApplyLineOffset(a2);
			}
		}
		private void ApplyLineOffset(GroupAlignmentStage.Line a) {
			double offset = a.o5Ww;
			for (int i = 0; i < a.M5WJ.S3H(); i = i + 1) {
				Node node = a.M5WJ.G39(i).x5Wb;
				// A horizontal line (s5Wj) moves nodes in Y only. A vertical line moves them in X
				// only.
				double x = node.Layout.CenterX + ((!a.s5Wj) ? offset : 0.0);
				double y = node.Layout.CenterY + (a.s5Wj ? offset : 0.0);
				node.Layout.SetCenter(x, y);
			}
		}
		private mO5.W5Wn RegisterObstacle(i34<object, mO5.W5Wn> a, GroupAlignmentStage.Line b, GMH.hX4S c) {
			mO5.W5Wn obstacle;
			if (c.cX4j() == aM3.mMl) {
				obstacle = a[c];
			} else {
				pwF.t5Xb nodeElement = (pwF.t5Xb)(c.KNJL());
				obstacle = a[nodeElement.lXlZ()];
			}
			b.M5WJ.K3x(obstacle);
			return obstacle;
		}
		private void CreateVerticalBorders(GroupAlignmentStage.ElementSet a) {
			// Relies on AddGroupBorders adding each group's top border and then its bottom border
			// back to back, so the borders form pairs (i, i+1). If a pair mixes two groups, this
			// throws. Example: a top border at Y 0 with height 10 and a bottom border at Y 90 with
			// height 10 give a frame from Y 0 with height 100.
			for (int i = 0; i < a.HorizontalBorders.S3H(); i += 2) {
				GroupAlignmentStage.GroupBorder border = a.HorizontalBorders.G39(i);
				GroupAlignmentStage.GroupBorder border2 = a.HorizontalBorders.G39(i + 1);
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
		private InsetsD GetGroupPadding(Node a) {
			// Missing padding gives zero-thickness borders.
			InsetsD? insetsD = xJ9.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)?[a];
			if (insetsD == null) {
				return InsetsD.Empty;
			}
			return insetsD.GetValueOrDefault();
		}
		private void AddGroupBorders(GroupAlignmentStage.ElementSet a, Node b, RectD c, AlignmentPolicy d) {
			InsetsD insetsD = this.GetGroupPadding(b);
			double x = c.X;
			double y = c.Y;
			double num = c.X + c.Width;
			double num2 = c.Y + c.Height;
			double width = c.Width;
			double height = c.Height;
			InsetsD insetsD2 = Kwt.Iwk(xJ9, b);
			if (!groupFrames.VY7(b)) {
				groupFrames[b] = new GroupAlignmentStage.GroupFrame();
			}
			GroupAlignmentStage.GroupFrame frame = groupFrames[b];
			if (d == AlignmentPolicy.SnapY || d == AlignmentPolicy.SnapXY) {
				// Top and bottom borders are as thick as the padding. Their insets drop the side
				// facing the interior, and left and right borders below do the same.
				RectD topBounds = new RectD(x, y, width, insetsD.Top);
				RectD bottomBounds = new RectD(x, num2 - insetsD.Bottom, width, insetsD.Bottom);
				GroupAlignmentStage.GroupBorder top = new GroupAlignmentStage.GroupBorder(b, Side.Top, topBounds, new InsetsD(insetsD2.Left, insetsD2.Top, insetsD2.Right, 0.0));
				GroupAlignmentStage.GroupBorder bottom = new GroupAlignmentStage.GroupBorder(b, Side.Bottom, bottomBounds, new InsetsD(insetsD2.Left, 0.0, insetsD2.Right, insetsD2.Bottom));
				a.HorizontalBorders.K3x(top);
				a.HorizontalBorders.K3x(bottom);
				frame.Top = top;
				frame.Bottom = bottom;
			}
			if (d == AlignmentPolicy.SnapX || d == AlignmentPolicy.SnapXY) {
				RectD leftBounds = new RectD(x, y, insetsD.Left, height);
				RectD rightBounds = new RectD(num - insetsD.Right, y, insetsD.Right, height);
				GroupAlignmentStage.GroupBorder left = new GroupAlignmentStage.GroupBorder(b, Side.Left, leftBounds, new InsetsD(insetsD2.Left, insetsD2.Top, 0.0, insetsD2.Bottom));
				GroupAlignmentStage.GroupBorder right = new GroupAlignmentStage.GroupBorder(b, Side.Right, rightBounds, new InsetsD(0.0, insetsD2.Top, insetsD2.Right, insetsD2.Bottom));
				a.VerticalBorders.K3x(left);
				a.VerticalBorders.K3x(right);
				frame.Left = left;
				frame.Right = right;
			}
		}
		private bool IsNonEmptyGroup(Node a) {
			return this.jJq && HJt.IsGroupNode(a) && HJt.HasChildren(a);
		}
		/// <summary>
		/// Adds separation constraints from c to its neighbours. Unrelated neighbours get the full
		/// spacing xJC. Parent and child pairs get only 0.01, so a child can sit close to its
		/// group's border. A group's own other borders get no constraint.
		/// </summary>
		protected override void jNoo(VXuM a, ConstraintOrientation b, GMH.hX4S c, TXuR d) {
			W3e<TXuR> sources = new W3e<TXuR>();
			sources.K3x(d);
			W3e<TXuR> originBorders = new W3e<TXuR>();
			W3e<TXuR> list = new W3e<TXuR>();
			W3e<GMH.hX4S> neighbors = c.qX4a;
			if (c.cX4j() == aM3.mMl) {
				Node group = ((GroupAlignmentStage.GroupBorder)c.KNJL()).GetGroupNode();
				for (int i = 0; i < neighbors.S3H(); i = i + 1) {
					GMH.hX4S other = neighbors.G39(i);
					if (other.cX4j() != aM3.mMl) {
						HXlV nodeElement = (HXlV)(other.KNJL());
						Node node = nodeElement.lXlZ();
						Node parent = HJt.GetParent(node);
						if (parent == group) {
							list.K3x(nodeElement);
						} else {
							originBorders.K3x(nodeElement);
						}
					} else {
						GroupAlignmentStage.GroupBorder border = (GroupAlignmentStage.GroupBorder)(other.KNJL());
						Node node2 = border.GetGroupNode();
						if (node2 != group) {
							Node parent2 = HJt.GetParent(node2);
							// Borders of a child group or of the parent group count as nested, not
							// as unrelated.
							if (parent2 == group || HJt.GetParent(group) == node2) {
								list.K3x(border);
							} else {
								originBorders.K3x(border);
							}
						}
					}
				}
			} else {
				Node node3 = ((pwF.t5Xb)c.KNJL()).lXlZ();
				for (int j = 0; j < neighbors.S3H(); j = j + 1) {
					GMH.hX4S other2 = neighbors.G39(j);
					if (other2.cX4j() != aM3.mMl) {
						HXlV nodeElement2 = (HXlV)(other2.KNJL());
						originBorders.K3x(nodeElement2);
					} else {
						GroupAlignmentStage.GroupBorder border2 = (GroupAlignmentStage.GroupBorder)(other2.KNJL());
						Node group2 = border2.GetGroupNode();
						Node parent3 = HJt.GetParent(node3);
						if (parent3 == group2) {
							list.K3x(border2);
						} else {
							originBorders.K3x(border2);
						}
					}
				}
			}
			if (!originBorders.q3k()) {
				a.kXuZ<TXuR, TXuR>(sources, originBorders, b, xJC);
			}
			if (!list.q3k()) {
				a.kXuZ<TXuR, TXuR>(sources, list, b, 0.01);
			}
		}
		/// <summary>
		/// Returns the first fixed cell among the members of the group. Dynamic cells are ignored.
		/// The result is null when no member has one or when there is no mapping.
		/// </summary>
		protected override CellDescriptor INor(GMH.cX4E a) {
			for (int i = 0; i < a.hX43.S3H(); i = i + 1) {
				GMH.hX4S c = (GMH.hX4S)(a.hX43.G39(i));
				Node node = null;
				if (a.FX4u.HasValue && a.FX4u.GetValueOrDefault() == aM3.mMl) {
					node = ((GroupAlignmentStage.GroupBorder)c.KNJL()).GetGroupNode();
				} else {
					pwF.t5Xb nodeElement = (pwF.t5Xb)(c.KNJL());
					node = nodeElement.lXlZ();
				}
				CellDescriptor cellDescriptor = sJF?[node];
				if (cellDescriptor != null && !cellDescriptor.IsDynamic) {
					return cellDescriptor;
				}
			}
			return null;
		}
		protected override bool UNoO(GMH.cX4E a) {
			return a.FX4u.HasValue && a.FX4u.GetValueOrDefault() == aM3.oM1;
		}
		/// <summary>
		/// Frames belong to one run and must not carry into the next.
		/// </summary>
		protected override void CleanUp(LayoutGraph a) {
			base.CleanUp(a);
			groupFrames = new i34<Node, GroupAlignmentStage.GroupFrame>();
		}
		private W3e<GroupAlignmentStage.BorderElement> CreateBorderElements(W3e<GroupAlignmentStage.GroupBorder> a) {
			W3e<GroupAlignmentStage.BorderElement> list = new W3e<GroupAlignmentStage.BorderElement>();
			for (int i = 0; i < a.S3H(); i = i + 1) {
				GroupAlignmentStage.GroupBorder border = a.G39(i);
				RectD bounds = border.Bounds;
				double x = bounds.X + bounds.Width * 0.5;
				double y = bounds.Y + bounds.Height * 0.5;
				InsetsD insets = border.Insets;
				// The element's rectangle is the border grown by its insets, and its center stays
				// the border's own center.
				RectD rectD = new RectD(bounds.X - insets.Left, bounds.Y - insets.Top, bounds.Width + insets.Left + insets.Right, bounds.Height + insets.Top + insets.Bottom);
				list.K3x(new GroupAlignmentStage.BorderElement(rectD, x, y, border, this.sJF));
			}
			return list;
		}
		/// <summary>
		/// Cell elements and grid constraints are added only when c is set and a cell mapping
		/// exists. When g is set, both axes are constrained in one solver.
		/// </summary>
		private VXuM CreateSolver(W3e<TXuR> a, AlignmentPolicy b, bool c, W3e<GMH.cX4E> d, W3e<GMH.cX4E> e, bool g, DRv edgeRouter) {
			if (c && sJF != null) {
				W3e<pwF.f5XU> cells = this.rJN(gJp.x7zk().Count, gJp.a7zh().Count, b);
				y3p.u30<TXuR, pwF.f5XU>(a, cells);
			}
			VXuM solver = new VXuM(a, wJc);
			solver.CXRw(false);
			if (c && sJF != null) {
				this.QJm(solver, e, d, b, g);
			}
			this.iJx(solver, e, d, edgeRouter);
			this.oJ8(solver, e, d);
			if (!g) {
				this.zJL(solver, e, d, b);
			} else {
				this.zJL(solver, e, d, AlignmentPolicy.SnapX);
				this.zJL(solver, e, d, AlignmentPolicy.SnapY);
				this.lJe(solver, e, d);
			}
			return solver;
		}
		private GroupAlignmentStage.ElementSet CreateElements(LayoutGraph a, AlignmentPolicy b) {
			GroupAlignmentStage.ElementSet elements = new GroupAlignmentStage.ElementSet();
			foreach (Node i in a.Nodes) {
				if (this.IsNonEmptyGroup(i)) {
					this.AddGroupBorders(elements, i, i.Layout.Bounds, b);
				} else {
					// -1 marks a node with no parent, or a run where grouping is off.
					int num = this.jJq && this.HJt.GetParent(i) != null ? this.HJt.GetParent(i).Index : -1;
					pwF.t5Xb nodeElement = EJn(a, i, num);
					elements.Nodes.K3x(nodeElement);
				}
			}
			return elements;
		}
		private GMH.eX4R BuildLines(GroupAlignmentStage.ElementSet a, AlignmentPolicy b) {
			W3e<GMH.hX4S> list = uJy(a.Nodes);
			bTv.YTU(list, b);
			// Vertical borders take part only in X snapping, and horizontal borders only in Y
			// snapping.
			if (b == AlignmentPolicy.SnapXY || b == AlignmentPolicy.SnapX) {
				y3p.u30<GMH.hX4S, GroupAlignmentStage.BorderElement>(list, CreateBorderElements(a.VerticalBorders));
			}
			if (b == AlignmentPolicy.SnapXY || b == AlignmentPolicy.SnapY) {
				y3p.u30<GMH.hX4S, GroupAlignmentStage.BorderElement>(list, CreateBorderElements(a.HorizontalBorders));
			}
			return vw6(b, list);
		}
		public GroupAlignmentStage() {
			groupFrames = new i34<Node, GroupAlignmentStage.GroupFrame>();
		}
		internal class GroupBorder : XXu5 {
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
		private sealed class BorderElement : GMH.hX4S {
			private readonly GroupAlignmentStage.GroupBorder border;
			private readonly IMapper<Node, CellDescriptor> cellDescriptors;
			internal BorderElement(RectD a, double b, double c, GroupAlignmentStage.GroupBorder d, IMapper<Node, CellDescriptor> e) : base(a, new PointD(b, c), aM3.mMl, d.GetPolicy(), -1) {
				this.border = d;
				this.cellDescriptors = e;
			}
			public override TXuR KNJL() {
				return this.border;
			}
			/// <summary>
			/// (-1, -1) stands for a border whose group has no fixed cell.
			/// </summary>
			public override int[] NNJm() {
				Node node = ((GroupAlignmentStage.GroupBorder)this.KNJL()).GetGroupNode();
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
		internal sealed class GroupFrame {
			internal GroupAlignmentStage.GroupBorder Left;
			internal GroupAlignmentStage.GroupBorder Top;
			internal GroupAlignmentStage.GroupBorder Right;
			internal GroupAlignmentStage.GroupBorder Bottom;
			/// <summary>
			/// Left and right are stretched from the top edge of Top to the bottom edge of Bottom.
			/// Top and bottom then span from Left to Right. Insets are applied last, so each call
			/// grows the bounds once more.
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
		internal sealed class ElementSet {
			internal W3e<pwF.t5Xb> Nodes;
			internal W3e<GroupAlignmentStage.GroupBorder> VerticalBorders;
			internal W3e<GroupAlignmentStage.GroupBorder> HorizontalBorders;
			internal W3e<TXuR> GetHorizontalElements() {
				W3e<TXuR> list = new W3e<TXuR>();
				y3p.u30<TXuR, pwF.t5Xb>(list, Nodes);
				y3p.u30<TXuR, GroupAlignmentStage.GroupBorder>(list, HorizontalBorders);
				return list;
			}
			internal W3e<TXuR> GetVerticalElements() {
				W3e<TXuR> list = new W3e<TXuR>();
				y3p.u30<TXuR, pwF.t5Xb>(list, Nodes);
				y3p.u30<TXuR, GroupAlignmentStage.GroupBorder>(list, VerticalBorders);
				return list;
			}
			public W3e<TXuR> GetAllElements() {
				W3e<TXuR> list = new W3e<TXuR>();
				y3p.u30<TXuR, pwF.t5Xb>(list, Nodes);
				y3p.u30<TXuR, GroupAlignmentStage.GroupBorder>(list, HorizontalBorders);
				y3p.u30<TXuR, GroupAlignmentStage.GroupBorder>(list, VerticalBorders);
				return list;
			}
			public ElementSet() {
				this.Nodes = new W3e<pwF.t5Xb>();
				this.VerticalBorders = new W3e<GroupAlignmentStage.GroupBorder>();
				this.HorizontalBorders = new W3e<GroupAlignmentStage.GroupBorder>();
			}
		}
		private sealed class Line : mO5.x5Wi {
			internal Line(IML a, int b, bool c) : base(c, b, a) {
			}
		}
	}
}
