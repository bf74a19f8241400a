/*
 * Lays out a local root's children in a bus arrangement. DetermineChildConnectors and
 * PlaceSubtreeCore both split the out-edges at OutDegree / 2 in edge order. The first half gets
 * Down connectors and the second half Up. PlaceSubtreeCore splits each half again into two groups
 * and places each child against border lines built from the root's shape and the spacing. It
 * merges every child into the result, then routes the connector to the parent according to the
 * connector direction and the side of the parent port. From-sketch layout is rejected.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
namespace W3 {
	
	/// <summary>
	/// Implementation of the <see cref="BusSubtreePlacer" /> using the delegate approach.
	/// </summary>
	internal sealed class BusSubtreePlacerDelegate : FramedSubtreePlacerBase {
		/// <summary>
		/// Gap used for every border offset below; BusSubtreePlacer writes it directly after
		/// rejecting negative values.
		/// </summary>
		internal double spacing = 20;

		/// <summary>
		/// A null matrix falls back to PlacerMatrix.Identity; BusSubtreePlacer passes null and may
		/// later replace V03 through its Transformation property.
		/// </summary>
		public BusSubtreePlacerDelegate([CanBeNull] FramedSubtreePlacerBase.PlacerMatrix modificationMatrix = null) : base(modificationMatrix ?? FramedSubtreePlacerBase.PlacerMatrix.Identity) {
		}

		/// <summary>
		/// Is not supposed to be called.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns>An exception of type <see cref="InvalidOperationException" />.
		///</returns>
		protected override ParentConnectorDirection GetChildConnectorDirection(Node node) {
			// DetermineChildConnectors below fills the connector map itself and never calls this
			// method.
			throw new InvalidOperationException("Should not reach");
		}

		public override void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap) {
			// Integer division: with 5 children halfDegree is 2, so edges 0 and 1 get Down and
			// edges 2 to 4 get Up, matching the split in PlaceSubtreeCore.
			int halfDegree = localRoot.OutDegree / 2;
			S0Y = localRoot.Graph;
			// S0Y is set to the graph only for this loop and is cleared in finally, even when s0N
			// or the mapper throws.
			try {
				var cnt = 0;
				var e = localRoot.FirstOutEdge;
				while (e != null) {
					{
						var target = e.Target;
						var point = cnt < halfDegree ? ParentConnectorDirection.Down : ParentConnectorDirection.Up;
						var direction = s0N(point);
						connectorMap[target] = direction;
						cnt++;
						e = e.Next;
					}
				}
			} finally {
				S0Y = null;
			}
		}

		/// <summary>
		/// Places the subtree of the given local root in the bus structure.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="relativeDirection">The parent connector direction.</param>
		/// <returns>The combined shape of the subtree.</returns>
		[NotNull]
		protected override D0e PlaceSubtreeCore([NotNull] Node localRoot, ParentConnectorDirection relativeDirection) {
			// A leaf needs no child placement; only its parent connector is routed on the shape
			// from L0g.
			var result = L0g(localRoot);
			if (localRoot.OutDegree == 0) {
				PlaceParentConnector(localRoot, relativeDirection, result);
				return result;
			}
			var mostLeftLine = new BorderLine(result.s0i());
			// With the default spacing of 20, this line sits 40 beyond the s0i value, while the
			// two lines below sit 10 either side of the I0G value.
			var leftChildLine = new BorderLine(result.s0i() + spacing + spacing);
			var right = new BorderLine(result.k0w());
			var left = new BorderLine(result.c0J());
			var mostLeftChildLine = new BorderLine(result.I0G() - spacing / 2);
			var mostRightChildLine = new BorderLine(result.I0G() + spacing / 2);
			// adjust offsets for parent ports that are outside the below structure
			var cp = z0X(localRoot);
			// Right and Bottom both widen the right border; only Left widens the left border, by a
			// negative offset.
			if (cp.Side == PortSides.Right || cp.Side == PortSides.Bottom) {
				right.AddValueOffset(spacing);
			}
			if (cp.Side == PortSides.Left) {
				left.AddValueOffset(-spacing);
			}
			var top = new OrthogonalBoundedRoute.PointBound(new PointD(result.I0G(), result.s0i() + spacing));
			// Example with 7 out-edges: halfDegree 3, halfDegreeRest 4, quarterDegree 1,
			// quarterDegreeRest 2. Edge 0 goes to the left group, edges 1 and 2 to the right
			// group, edges 3 and 4 to the most-left group, and edges 5 and 6 to the most-right
			// group.
			int halfDegree = localRoot.OutDegree / 2;
			int halfDegreeRest = localRoot.OutDegree - halfDegree;
			int quarterDegree = halfDegree / 2;
			int quarterDegreeRest = halfDegreeRest / 2;
			YList<Edge> leftChildEdges = new YList<Edge>();
			YList<Edge> rightChildEdges = new YList<Edge>();
			YList<Edge> mostLeftChildEdges = new YList<Edge>();
			YList<Edge> mostRightChildEdges = new YList<Edge>();
			int cnt = 0;
			foreach (var edge in localRoot.OutEdges) {
				if (cnt < halfDegree) {
					if (cnt < quarterDegree) {
						leftChildEdges.Add(edge);
					} else {
						rightChildEdges.Add(edge);
					}
				} else {
					if (cnt < halfDegree + quarterDegreeRest) {
						mostLeftChildEdges.Add(edge);
					} else {
						mostRightChildEdges.Add(edge);
					}
				}
				cnt++;
			}
			{
				// lastLast keeps the final shape of the right group so the gap check after the
				// left group can compare it with that group's final shape.
				D0e lastLast = null;
				D0e last;
				// The right group is placed before the left group. Each child is finished with n0n
				// and merged into result with G09.
				foreach (var edge in rightChildEdges) {
					var childShape = D07(edge.Target);
					var candidate = P0W(edge, childShape);
					candidate.s9H(top);
					childShape.r06(mostLeftLine);
					var tline = candidate.GetBorderLineToMaxY(1);
					childShape.oIu(tline);
					var lastBorder = right.CreateCopy(false, false);
					lastBorder.Enlarge(spacing, spacing, true);
					childShape.O0s(lastBorder, spacing);
					childShape.VI7(right);
					candidate.l9s(1);
					candidate.A9p(0);
					candidate.R53D();
					lastLast = childShape;
					childShape.n0n();
					result.G09(childShape);
				}
				{
					last = null;
					foreach (var edge in leftChildEdges) {
						var childShape = D07(edge.Target);
						var candidate = P0W(edge, childShape);
						candidate.s9H(top);
						childShape.r06(mostLeftLine);
						var candidateLine = candidate.GetBorderLineToMaxY(1);
						childShape.oIu(candidateLine);
						var lastBorder = left.CreateCopy(false, false);
						lastBorder.Enlarge(spacing, spacing, false);
						childShape.j0Z(lastBorder, spacing);
						childShape.xI5(left);
						candidate.l9s(1);
						candidate.A9p(0);
						candidate.R53D();
						last = childShape;
						childShape.n0n();
						result.G09(childShape);
					}
					// The added border line spans from the left shape's k0w value to the right
					// shape's c0J value, one spacing beyond mostLeftLine.MaxValue. It is added
					// only when a real gap exists between two different shapes.
					if (lastLast != null && last != null && last != lastLast) {
						// sizes may differ - make equal
						var r = last.k0w();
						var l = lastLast.c0J();
						if (r < l) {
							result.fIm(new BorderLine(r, l, mostLeftLine.MaxValue + spacing));
						}
					}
					// Reset so the second gap check compares only the most-right and most-left
					// groups.
					lastLast = null;
					foreach (var edge in mostRightChildEdges) {
						var childShape = D07(edge.Target);
						var candidate = P0W(edge, childShape);
						candidate.s9H(top);
						// Unlike the first pair, these groups use m04 with leftChildLine,
						// GetBorderLineFromMinY and N90 instead of r06, GetBorderLineToMaxY and
						// l9s.
						childShape.m04(leftChildLine, 0, false);
						var tline = candidate.GetBorderLineFromMinY(1);
						childShape.oIu(tline);
						var lastBorder = mostLeftChildLine.CreateCopy(false, false);
						lastBorder.Enlarge(spacing, spacing, true);
						childShape.O0s(lastBorder, spacing);
						childShape.VI7(mostLeftChildLine);
						candidate.N90(1);
						candidate.A9p(0);
						candidate.R53D();
						lastLast = childShape;
						childShape.n0n();
						result.G09(childShape);
					}
					{
						last = null;
						foreach (var edge in mostLeftChildEdges) {
							var childShape = D07(edge.Target);
							var candidate = P0W(edge, childShape);
							candidate.s9H(top);
							childShape.m04(leftChildLine, 0, false);
							var tline = candidate.GetBorderLineFromMinY(1);
							childShape.oIu(tline);
							var lastBorder = mostRightChildLine.CreateCopy(false, false);
							lastBorder.Enlarge(spacing, spacing, false);
							childShape.j0Z(lastBorder, spacing);
							childShape.xI5(mostRightChildLine);
							candidate.N90(1);
							candidate.A9p(0);
							candidate.R53D();
							last = childShape;
							childShape.n0n();
							result.G09(childShape);
						}
						if (lastLast != null && last != null && last != lastLast) {
							// sizes may differ - make equal
							var r = last.k0w();
							var l = lastLast.c0J();
							if (r < l) {
								result.fIm(new BorderLine(r, l, mostLeftLine.MaxValue + spacing));
							}
						}
						// The parent connector is routed only after all four groups are merged, so
						// it sees the complete shape.
						PlaceParentConnector(localRoot, relativeDirection, result);
						return result;
					}
				}
			}
		}

		/// <summary>
		/// Routes the connector to the parent according to the given direction and the parent port side.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="relativeDirection">The parent connector direction.</param>
		/// <param name="result">The shape of the subtree.</param>
		private void PlaceParentConnector(Node localRoot, ParentConnectorDirection relativeDirection, D0e result) {
			// n0n runs before the early return, so a root without a parent still has its shape
			// updated once.
			var connector = e02(localRoot, result);
			result.n0n();
			// A root without an incoming edge has no parent connector to route.
			if (localRoot.FirstInEdge == null) {
				return;
			}
			var cp = z0X(localRoot);
			// Each case first applies side-specific steps for the parent port, then one final call
			// per direction: Up N90, Right N9k, Down l9s, Left A9p.
			switch (relativeDirection) {
			case ParentConnectorDirection.Up:
				// Up has no Top branch and no leaf exception, unlike the other three directions.
				if (cp.Side == PortSides.Right) {
					connector.a9h(0, true);
				} else if (cp.Side == PortSides.Bottom) {
					connector.h96(0, true);
					connector.a9h(0, true);
				} else if (cp.Side == PortSides.Left) {
					connector.E9F(0, true);
				}
				connector.N90(1);
				break;
			case ParentConnectorDirection.Right:
				// A leaf whose parent port already lies on the Right side skips the side-specific
				// steps and gets only the final N9k call; Down and Left do the same for Bottom and
				// Left.
				if (!(localRoot.OutDegree == 0 && cp.IsOnSide(PortSides.Right))) {
					if (cp.IsOnSide(PortSides.Top)) {
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Right) {
						connector.a9h(0, true);
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Bottom) {
						connector.h96(0, true);
						connector.a9h(0, true);
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Left) {
						connector.E9F(0, true);
						connector.s9I(1, true);
					}
				}
				connector.N9k(1);
				break;
			case ParentConnectorDirection.Down:
				if (!(localRoot.OutDegree == 0 && cp.IsOnSide(PortSides.Bottom))) {
					if (cp.IsOnSide(PortSides.Top)) {
						connector.s9I(1, true);
						connector.E9F(1, true);
					} else if (cp.Side == PortSides.Right) {
						connector.a9h(0, true);
						connector.s9I(1, true);
						connector.a9h(1, true);
					} else if (cp.Side == PortSides.Bottom) {
						connector.h96(0, true);
						connector.a9h(0, true);
						connector.s9I(1, true);
						connector.a9h(1, true);
					} else if (cp.Side == PortSides.Left) {
						connector.E9F(0, true);
						connector.s9I(1, true);
						connector.E9F(1, true);
					}
				}
				connector.l9s(1);
				break;
			case ParentConnectorDirection.Left:
				if (!(localRoot.OutDegree == 0 && cp.IsOnSide(PortSides.Left))) {
					if (cp.IsOnSide(PortSides.Top)) {
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Right) {
						connector.a9h(0, true);
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Bottom) {
						connector.h96(0, true);
						connector.a9h(0, true);
						connector.s9I(1, true);
					} else if (cp.Side == PortSides.Left) {
						connector.E9F(0, true);
						connector.s9I(1, true);
					}
				}
				connector.A9p(1);
				break;
			}
			result.n0n();
		}

		/// <summary>
		/// Any from-sketch request for this placer fails with NotSupportedException.
		/// </summary>
		public override Comparison<Edge> CreateFromSketchComparison() {
			throw new NotSupportedException("BusSubtreePlaces does not support from-sketch");
		}
	}
}
