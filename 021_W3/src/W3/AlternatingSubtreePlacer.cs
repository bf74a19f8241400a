/*
 * Lays out a tree node's children alternately to the right and left of its outgoing connectors,
 * and when AhY is set (and not one-sided) places the last child below the others. It can also
 * first split a node's children into several columns. DetermineChildConnectors picks each child's
 * connector direction, and PlaceSubtreeCore packs the child shapes against a separate bottom
 * border line for each side. When Ph8 allows more than one column, CreateProcessor records the
 * node in splitRoots and returns a SplitProcessor. That processor inserts one small dummy node per
 * column before layout and removes it afterwards, joining the edge paths. Split roots are laid out
 * by PlaceSplitRoot.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using Node = zaldaNia.Layout.Graph.Node;
using Edge = zaldaNia.Layout.Graph.Edge;
using Math = System.Math;

namespace W3
{
	/// <summary>
	/// oneSided and splitRoots are mutable state read across processor creation, connector choice
	/// and placement, so one instance carries them between those calls.
	/// </summary>
	internal sealed class AlternatingSubtreePlacer : FramedSubtreePlacerBase
	{
		public AlternatingSubtreePlacer() : base(FramedSubtreePlacerBase.PlacerMatrix.Identity)
		{
		}

		public override void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
		{
			// S0Y holds the graph only during this call; the finally block clears it even if a
			// mapper throws.
			this.S0Y = localRoot.Graph;
			try
			{
				int lastIndex = localRoot.OutDegree - 1;
				int index = 0;
				// In one-sided mode placeRight starts false and the toggle below keeps it false,
				// so each child gets Left unless AhY makes the last one Up. Otherwise, with 4
				// children, AhY set and no item data, the result is Right, Left, Right, Up.
				bool placeRight = !this.oneSided;
				IMapper<Node, bool> leftRightData = this.S0Y.Context.GetItemData<bool>(LeftRightSubtreePlacer.LeftRightDataKey);
				for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next)
				{
					Node target = edge.Target;
					// Registered left/right item data decides the side per child, so the toggle at
					// the end of the loop only matters when no data is present.
					if (leftRightData != null && !this.oneSided)
					{
						placeRight = leftRightData[target];
					}
					ParentConnectorDirection direction;
					if (this.AhY && index == lastIndex)
					{
						direction = ParentConnectorDirection.Up;
					}
					else if (placeRight)
					{
						direction = ParentConnectorDirection.Right;
					}
					else
					{
						direction = ParentConnectorDirection.Left;
					}
					placeRight = (!this.oneSided && !placeRight);
					connectorMap[target] = base.s0N(direction);
					index++;
				}
			}
			finally
			{
				this.S0Y = null;
			}
		}

		protected override ParentConnectorDirection GetChildConnectorDirection([NotNull] Node child)
		{
			// All connectors are set in DetermineChildConnectors, so this per-child hook of the
			// base is not meant to run.
			throw new InvalidOperationException("Should not be called");
		}

		[NotNull]
		protected override D0e PlaceSubtreeCore([NotNull] Node localRoot, ParentConnectorDirection a)
		{
			// Split roots take their own path, because their children are the column dummies.
			if (this.splitRoots != null && this.splitRoots.Contains(localRoot))
			{
				return this.PlaceSplitRoot(localRoot, a);
			}
			// Two results are taken: shape collects the children through G09, while rootShape is
			// only read for s0i to seed the bottom lines.
			D0e shape = this.L0g(localRoot);
			D0e rootShape = this.L0g(localRoot);
			if (localRoot.OutDegree == 0)
			{
				this.AssignParentConnector(localRoot, a, shape);
				return shape;
			}
			// True for a column dummy under a split root. The first child on each side then uses
			// spacing ghl*0.5-0.5, e.g. 9.5 for the default 20. PlaceSplitRoot shifts by
			// ghl*0.5+0.5, i.e. 10.5, so the two parts add up to 20.
			bool parentIsSplit = localRoot.InDegree > 0 && this.splitRoots != null && this.splitRoots.Contains(localRoot.FirstInEdge.Source);
			Edge firstEdge = localRoot.FirstOutEdge;
			if (firstEdge == null)
			{
				return shape;
			}
			IMapper<Node, bool> leftRightData = this.S0Y.Context.GetItemData<bool>(LeftRightSubtreePlacer.LeftRightDataKey);
			// minY, minX and maxX come only from the connector points returned by x0d; maxY comes
			// only from the placed children's s0Q.
			double maxY = double.NegativeInfinity;
			double minY = double.PositiveInfinity;
			double minX = double.PositiveInfinity;
			double maxX = double.NegativeInfinity;
			for (Edge edge = firstEdge; edge != null; edge = edge.Next)
			{
				PointD connector = this.x0d(edge);
				if (minY > connector.Y)
				{
					minY = connector.Y;
				}
				if (minX > connector.X)
				{
					minX = connector.X;
				}
				if (maxX < connector.X)
				{
					maxX = connector.X;
				}
			}
			// phu adds only its excess over ghl: phu 30 with ghl 20 gives 10, and phu 15 gives 0.
			double extraSpacing = (this.phu > this.ghl) ? (this.phu - this.ghl) : 0.0;
			// Each side has its own bottom line, so left and right children stack independently.
			// leftBarrier sits at minX and rightBarrier at maxX.
			BorderLine rightBottom = new BorderLine(double.MinValue, double.MaxValue, rootShape.s0i() + extraSpacing);
			BorderLine leftBottom = new BorderLine(double.MinValue, double.MaxValue, rootShape.s0i() + extraSpacing);
			BorderLine leftBarrier = new BorderLine(double.MinValue, double.MaxValue, minX);
			BorderLine rightBarrier = new BorderLine(double.MinValue, double.MaxValue, maxX);
			int leftCount = 0;
			int rightCount = 0;
			// Without item data the first child goes right, then sides alternate. oneSided is
			// checked in the branches instead.
			bool placeRight = true;
			int lastIndex = localRoot.OutDegree - 1;
			int index = 0;
			foreach (Edge edge in localRoot.OutEdges)
			{
				Node target = edge.Target;
				if (leftRightData != null)
				{
					placeRight = leftRightData[target];
				}
				D0e childShape = this.D07(target);
				double spacing = this.ghl;
				// Only the last child with AhY set and not one-sided takes this branch. In
				// one-sided mode every child, the last included, goes to the left branch.
				if (this.AhY && index == lastIndex && !this.oneSided)
				{
					// Offset between the connector's X and the child's I0G value: connector X 50
					// with I0G 30 gives 20.
					double offset = this.x0d(edge).X - childShape.I0G();
					childShape.a0V(offset);
					// index 0 here means the last child is also the only child.
					if (parentIsSplit && index == 0)
					{
						spacing = spacing * 0.5 - 0.5;
					}
					// The copies are enlarged by qh1 so the side bottom lines themselves keep
					// their values. This child does not update either bottom line.
					BorderLine leftCopy = leftBottom.CreateCopy(false, false);
					leftCopy.Enlarge(this.qh1, this.qh1, true);
					BorderLine rightCopy = rightBottom.CreateCopy(false, false);
					rightCopy.Enlarge(this.qh1, this.qh1, true);
					double rightDistance = childShape.bI2(ParentConnectorDirection.Up, rightCopy);
					double leftDistance = childShape.bI2(ParentConnectorDirection.Up, leftCopy);
					// The smaller of the two distances wins, minus spacing. For example, distances
					// 40 and 25 with spacing 20 move the child by 5.
					double move = Math.Min(rightDistance, leftDistance) - spacing;
					childShape.s0t(move);
					OrthogonalBoundedRoute.ChildEdgeRoute route = this.P0W(edge, childShape);
					childShape.n0n();
					route.R53D();
				}
				else if (placeRight && !this.oneSided)
				{
					// Right children are measured against leftBarrier at a distance of at least
					// qh1 and at least KhR.
					double distance = Math.Max(this.qh1, this.KhR);
					childShape.j0Z(leftBarrier, distance);
					OrthogonalBoundedRoute.ChildEdgeRoute route = this.P0W(edge, childShape);
					route.N9k(0);
					if (parentIsSplit && rightCount == 0)
					{
						spacing = spacing * 0.5 - 0.5;
					}
					childShape.n0n();
					BorderLine bottomCopy = rightBottom.CreateCopy(false, false);
					bottomCopy.Enlarge(this.qh1, this.qh1, true);
					childShape.m04(bottomCopy, spacing, false);
					route.R53D();
					// rightBottom is updated only after placement, so later right-side children
					// are measured against this one.
					childShape.XIX(rightBottom);
					placeRight = !placeRight;
					rightCount++;
				}
				else
				{
					double distance = Math.Max(this.qh1, this.KhR);
					childShape.O0s(rightBarrier, distance);
					OrthogonalBoundedRoute.ChildEdgeRoute route = this.P0W(edge, childShape);
					route.A9p(0);
					if (parentIsSplit && leftCount == 0)
					{
						spacing = spacing * 0.5 - 0.5;
					}
					childShape.n0n();
					BorderLine bottomCopy = leftBottom.CreateCopy(false, false);
					bottomCopy.Enlarge(this.qh1, this.qh1, true);
					childShape.m04(bottomCopy, spacing, false);
					route.R53D();
					// Same as the right branch, mirrored onto rightBarrier and leftBottom.
					childShape.XIX(leftBottom);
					placeRight = !placeRight;
					leftCount++;
				}
				maxY = Math.Max(maxY, childShape.s0Q());
				shape.G09(childShape);
				index++;
			}
			// The bounds span the connectors and the lowest child; with a single connector X the
			// width is 0.
			shape.D08(minX, minY, maxX - minX, maxY - minY);
			this.AssignParentConnector(localRoot, a, shape);
			return shape;
		}

		/// <summary>
		/// Places the column dummies of a split root one after another against a shared left line.
		/// A second pass routes every dummy edge through one bus point once all positions are
		/// final.
		/// </summary>
		private D0e PlaceSplitRoot(Node root, ParentConnectorDirection direction)
		{
			D0e shape = this.L0g(root);
			// Moves the root by -(s0i + ghl*0.5 + 0.5), which complements the halved spacing that
			// dummy columns use.
			shape.b0q(-shape.s0i() - this.ghl * 0.5 - 0.5);
			BorderLine left = new BorderLine(double.MinValue, double.MaxValue, 0.0);
			BorderLine bottom = new BorderLine(double.MinValue, double.MaxValue, 0.0);
			foreach (Edge edge in root.OutEdges)
			{
				D0e childShape = this.D07(edge.Target);
				childShape.m04(bottom, 0.0, false);
				childShape.E0P(Side.Left).SetMinValue(0.0, childShape.s0Q(), childShape.I0G());
				BorderLine leftCopy = left.CreateCopy(false, false);
				leftCopy.Enlarge(this.EhM, this.EhM, true);
				childShape.O0s(leftCopy, this.EhM);
				// Raising left over the child's range makes the next column be placed against it
				// with gap EhM.
				left.SetMaxValue(0.0, childShape.s0Q(), childShape.I0G());
				childShape.VI7(left);
				childShape.w0f();
			}
			FramedSubtreePlacerBase.RootAligner.Center.AlignRootAndPorts(shape, this.M0R, this.EhM, this.Che, this.S0Y);
			shape.w0f();
			// After this reset the bus point lies at (0, 0).
			bottom.SetValue(double.MinValue, double.MaxValue, 0.0);
			OrthogonalBoundedRoute.PointBound busPoint = new OrthogonalBoundedRoute.PointBound(new PointD(0.0, bottom.MaxValue));
			foreach (Edge edge in root.OutEdges)
			{
				D0e childShape = this.D07(edge.Target);
				OrthogonalBoundedRoute.ChildEdgeRoute route = this.P0W(edge, childShape);
				route.s9H(busPoint);
				route.N90(1);
				route.A9p(0);
				route.u53w();
			}
			shape.gIY(this.M0R);
			this.AssignParentConnector(root, direction, shape);
			return shape;
		}

		/// <summary>
		/// Does nothing for a node with no incoming edge. Otherwise, the direction and the port
		/// candidate's side decide which methods run on the route from e02, with index 0 or 1.
		/// Pairs not listed, such as Up with Top or Left with Left, add nothing. Down tests Right
		/// with IsOnSide, while every other test compares Side exactly. shape.n0n runs after the
		/// switch for every handled node.
		/// </summary>
		private void AssignParentConnector(Node node, ParentConnectorDirection direction, D0e shape)
		{
			if (node.FirstInEdge == null)
			{
				return;
			}
			LayoutPortCandidate candidate = this.z0X(node);
			OrthogonalBoundedRoute.TwoShapeRoute portPartner = this.e02(node, shape);
			switch (direction)
			{
			case ParentConnectorDirection.Up:
				if (candidate.Side == PortSides.Right)
				{
					portPartner.a9h(0, true);
				}
				else if (candidate.Side == PortSides.Bottom)
				{
					portPartner.h96(0, true);
					portPartner.a9h(0, true);
				}
				else if (candidate.Side == PortSides.Left)
				{
					portPartner.E9F(0, true);
				}
				break;
			case ParentConnectorDirection.Right:
				if (candidate.Side == PortSides.Top)
				{
					portPartner.s9I(0, true);
				}
				else if (candidate.Side == PortSides.Bottom)
				{
					portPartner.h96(0, true);
				}
				else if (candidate.Side == PortSides.Left)
				{
					portPartner.E9F(0, true);
					portPartner.s9I(1, true);
				}
				break;
			case ParentConnectorDirection.Down:
				if (candidate.Side == PortSides.Top)
				{
					portPartner.s9I(0, true);
					portPartner.E9F(1, true);
				}
				else if (candidate.IsOnSide(PortSides.Right))
				{
					portPartner.a9h(1, true);
				}
				else if (candidate.Side == PortSides.Bottom)
				{
					portPartner.h96(0, true);
					portPartner.a9h(1, true);
				}
				else if (candidate.Side == PortSides.Left)
				{
					portPartner.E9F(1, true);
				}
				break;
			case ParentConnectorDirection.Left:
				if (candidate.Side == PortSides.Top)
				{
					portPartner.s9I(0, true);
				}
				else if (candidate.Side == PortSides.Right)
				{
					portPartner.a9h(0, true);
					portPartner.s9I(0, true);
				}
				else if (candidate.Side == PortSides.Bottom)
				{
					portPartner.h96(0, true);
				}
				break;
			}
			shape.n0n();
		}

		public override Comparison<Edge> CreateFromSketchComparison()
		{
			return new Comparison<Edge>(this.CompareFromSketch);
		}

		public override ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
		{
			// splitRoots is created on first use. A node whose parent is a split root (a column
			// dummy) never gets its own processor, so splitting does not recurse.
			if (this.splitRoots == null)
			{
				this.splitRoots = new HashSet<Node>();
			}
			else if (currentRoot.InDegree > 0 && this.splitRoots.Contains(currentRoot.FirstInEdge.Source))
			{
				return null;
			}
			// The default Ph8 of 1 never splits. Ph8 3 gives 3 columns for 5 children and 2
			// columns for 2 children.
			int columnCount = Math.Min(this.Ph8, currentRoot.OutDegree);
			if (columnCount > 1)
			{
				this.splitRoots.Add(currentRoot);
				return new AlternatingSubtreePlacer.SplitProcessor(this, graph, currentRoot, columnCount, treeLayout);
			}
			return null;
		}

		internal void yhm(bool oneSided)
		{
			this.oneSided = oneSided;
		}

		internal bool whA()
		{
			return this.oneSided;
		}

		/// <summary>
		/// Wraps a node-to-placer map in a LeftRightMapper whose values are computed from current
		/// coordinates.
		/// </summary>
		public static IMapper<Node, bool> JhE([NotNull] IMapper<Node, object> subtreePlacerMap)
		{
			return new AlternatingSubtreePlacer.LeftRightMapper(subtreePlacerMap);
		}

		/// <summary>
		/// Only the transformed Y difference of the target centres decides, and equal Y gives 0
		/// whatever the X values. With j01 leaving Y unchanged, targets at Y 10 and 40 give -1.
		/// </summary>
		private int CompareFromSketch(Edge first, Edge second)
		{
			Node target = first.Target;
			Node target2 = second.Target;
			PointD delta = new PointD(target2.Layout.CenterX - target.Layout.CenterX, target2.Layout.CenterY - target.Layout.CenterY);
			delta = FramedSubtreePlacerBase.TransformPoint(this.j01, delta);
			if (delta.Y != 0.0)
			{
				if (!(delta.Y > 0.0))
				{
					return 1;
				}
				return -1;
			}
			else
			{
				return 0;
			}
		}

		internal double phu;

		internal double KhR;

		/// <summary>
		/// When true (the default), the last child is placed apart from the alternating sides.
		/// </summary>
		internal bool AhY = true;

		internal bool Che;

		/// <summary>
		/// Padding added to the bottom-line copies, and the minimum distance to the barriers.
		/// </summary>
		internal double qh1 = 20.0;

		internal double ghl = 20.0;

		internal double EhM = 20.0;

		/// <summary>
		/// Upper bound on the number of columns a node's children are split into.
		/// </summary>
		internal int Ph8 = 1;

		private bool oneSided;

		/// <summary>
		/// Shared with SplitProcessor.PostProcess, which removes its root and resets the set to
		/// null once it is empty.
		/// </summary>
		private HashSet<Node> splitRoots;

		private sealed class LeftRightMapper : IMapper<Node, bool>
		{
			public LeftRightMapper([NotNull] IMapper<Node, object> subtreePlacerMap)
			{
				this.subtreePlacerMap = subtreePlacerMap;
			}

			/// <summary>
			/// True when the parent lies to the right of the child after applying the parent
			/// placer's transform; false when the parent's placer is not a FramedSubtreePlacerBase. The setter always
			/// throws.
			/// </summary>
			public bool this[Node key]
			{
				get
				{
					// Uses only the first incoming edge, and the key must have one. It compares
					// top-left X/Y, not centres. Parent X 100 and child X 40 with an identity V03
					// give delta.X 60, so the result is true.
					Node source = key.FirstInEdge.Source;
					NodeLayout layout = key.Layout;
					NodeLayout layout2 = source.Layout;
					PointD delta = new PointD(layout2.X - layout.X, layout2.Y - layout.Y);
					object placer = this.subtreePlacerMap[source];
					if (placer is FramedSubtreePlacerBase)
					{
						delta = FramedSubtreePlacerBase.TransformPoint(((FramedSubtreePlacerBase)placer).V03, delta);
						return delta.X > 0.0;
					}
					return false;
				}
				set => throw new InvalidOperationException("Setting values not supported");
			}

			private readonly IMapper<Node, object> subtreePlacerMap;
		}

		private sealed class SplitProcessor : ISubtreePlacerProcessor
		{
			internal SplitProcessor(AlternatingSubtreePlacer placer, LayoutGraph graph, Node root, int columnCount, TreeLayout treeLayout)
			{
				this.placer = placer;
				this.graph = graph;
				this.root = root;
				this.columnCount = columnCount;
				this.treeLayout = treeLayout;
			}

			public void PreProcess(IMapper<Node, ISubtreePlacer> placerMap, IMapper<Node, ITreeLayoutPortAssigner> assignerMap, IMapper<Node, Comparison<Edge>> fromSketchComparatorMap)
			{
				// Children are counted round-robin: 5 children in 3 columns give counts 2, 2, 1.
				int[] counts = new int[this.columnCount];
				int column = 0;
				for (int i = 0; i < this.root.OutDegree; i++)
				{
					counts[column]++;
					column = (column + 1) % this.columnCount;
				}
				YList<Edge> edges = this.root.OutEdges.ToYList<Edge>();
				// Edges are sorted first, so consecutive sorted edges fill one column. With counts
				// 2, 2, 1, edges 1 and 2 go to the first dummy, 3 and 4 to the second, and 5 to
				// the third.
				this.treeLayout.SortOutEdges(this.root, edges, null);
				ICursor<Edge> cursor = edges.GetCursor();
				for (int j = 0; j < this.columnCount; j++)
				{
					Node dummy = this.graph.CreateNode((Node)null, (RectD?)null);
					dummy.Layout.SetSize(1.0, 1.0);
					this.graph.CreateEdge(this.root, dummy, null, RelativePosition.After, null, RelativePosition.After);
					for (int k = 0; k < counts[j]; k++)
					{
						Edge current = cursor.Current;
						this.graph.ChangeEdge(current, dummy, current.Target, null, RelativePosition.After, null, RelativePosition.After);
						// The dummy inherits the root's placer, assigner and comparator, so it is
						// laid out by this same placer, which gives it no processor of its own.
						placerMap[dummy] = placerMap[this.root];
						assignerMap[dummy] = assignerMap[this.root];
						fromSketchComparatorMap[dummy] = fromSketchComparatorMap[this.root];
						cursor.Next();
					}
				}
			}

			public void PostProcess()
			{
				this.placer.splitRoots.Remove(this.root);
				if (W3.CollectionUtil.IsNullOrEmpty<Node>(this.placer.splitRoots))
				{
					this.placer.splitRoots = null;
				}
				// Both loops iterate over copied lists because ChangeEdge and Remove modify the
				// edge lists.
				foreach (Edge edge in this.root.OutEdges.ToYList<Edge>())
				{
					Node dummy = edge.Target;
					YList<PointD> points = GraphPathHelpers.GetPathList(edge);
					foreach (Edge edge2 in dummy.OutEdges.ToYList<Edge>())
					{
						YList<PointD> combined = new YList<PointD>((IEnumerable<PointD>)points);
						YList<PointD> childPoints = GraphPathHelpers.GetPathList(edge2);
						// One point is popped from the child path before it is spliced after the
						// root-to-dummy points. The joined path is then set on the edge reattached
						// to the root.
						childPoints.Pop();
						combined.Splice(childPoints);
						this.graph.ChangeEdge(edge2, this.root, edge2.Target, null, RelativePosition.After, null, RelativePosition.After);
						GraphPathHelpers.SetPath(edge2, combined);
					}
					// Removing the dummy also removes its edge from the root.
					this.graph.Remove(dummy);
				}
			}

			private readonly LayoutGraph graph;

			private readonly Node root;

			private readonly int columnCount;

			private readonly TreeLayout treeLayout;

			private readonly AlternatingSubtreePlacer placer;
		}
	}
}
