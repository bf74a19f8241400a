using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
	/// <summary>
	/// Holds the routing state that all steps share. HKR must build gb1 and edgeSegments before
	/// kHa, zKo, RemoveObsoleteBends, RelocatePorts or CreateCurves run. forcedBends collects the
	/// points that later steps must keep as bends.
	/// </summary>
	internal class iHw {
		/// <summary>
		/// Three flags that describe how an edge segment relates to another obstacle; the jNJG
		/// overrides set them and the QNJo overrides read them. l5Am removes the pair from sweep
		/// links and from collision candidates. m5AA drops the extra margin between edge segments,
		/// makes nodes use marginBounds and makes labels use their ungrown rectangle. F5AE makes
		/// nodes use extendedBounds, and m5AA together with F5AE makes nodes use their raw bounds.
		/// </summary>
		internal class PathAdjacency {
			internal bool l5Am;
			internal bool m5AA;
			internal bool F5AE;

			internal PathAdjacency()
				: this(false, false, false) {
			}

			internal PathAdjacency(bool l, bool t, bool r) {
				this.l5Am = l;
				this.m5AA = t;
				this.F5AE = r;
			}

			/// <summary>
			/// Merges by OR, so a flag set by any pair of sweep nodes stays set; a null argument
			/// changes nothing.
			/// </summary>
			internal virtual void b5AL(PathAdjacency e) {
				if (e != null) {
					l5Am = l5Am || e.l5Am;
					m5AA = m5AA || e.m5AA;
					F5AE = F5AE || e.F5AE;
				}
			}
		}

		/// <summary>
		/// Pairs an edge with the end point of its path at the node being examined; CollectPortInfo
		/// creates these and AddOrderConstraints sorts them by location.
		/// </summary>
		private class PortInfo {
			internal readonly Edge edge;
			internal readonly PointD location;

			internal PortInfo(Edge edge, PointD location) {
				this.edge = edge;
				this.location = location;
			}
		}
		
		/// <summary>
		/// Holds, for one node side, the ports split into two groups by the way the path turns
		/// after leaving the node (see CollectPortInfo). A list is created on the first add, so a
		/// null list means that group is empty.
		/// </summary>
		private class SideInfo {
			internal ArrayList<PortInfo> first;
			internal ArrayList<PortInfo> second;

			internal void AddFirst(PortInfo info) {
				if (this.first == null) {
					this.first = new ArrayList<PortInfo>();
				}
				this.first.Append(info);
			}

			internal void AddSecond(PortInfo info) {
				if (this.second == null) {
					this.second = new ArrayList<PortInfo>();
				}
				this.second.Append(info);
			}
		}

		/// <summary>
		/// Per-edge state for qNob: the curve groups built so far, whether each end is fixed in
		/// place, the highest retry count of the current curves, and whether the last CreateCurves
		/// run hit a routed edge.
		/// </summary>
		private class EdgeData {
			private readonly Edge edge;
			private List<CurveGroup> curves;
			private bool sourceFixed;
			private bool targetFixed;
			private int iterations;
			private bool blocked;

			public EdgeData(Edge edge) {
				this.edge = edge;
			}

			public Edge GetEdge() {
				return this.edge;
			}

			public List<CurveGroup> GetCurves() {
				return this.curves;
			}

			public void SetCurves(List<CurveGroup> value) {
				this.curves = value;
			}

			public bool IsSourceFixed() {
				return this.sourceFixed;
			}

			public void SetSourceFixed(bool value) {
				this.sourceFixed = value;
			}

			public bool IsTargetFixed() {
				return this.targetFixed;
			}

			public void SetTargetFixed(bool value) {
				this.targetFixed = value;
			}

			public int GetIterations() {
				return this.iterations;
			}

			public void SetIterations(int value) {
				this.iterations = value;
			}

			public bool IsBlocked() {
				return this.blocked;
			}

			public void SetBlocked(bool value) {
				this.blocked = value;
			}
		}

		/// <summary>
		/// Curve segments that together stand in for a run of straight EdgeSubpaths (originals),
		/// which RestoreSegments can put back. iterations keeps the largest retry count passed to
		/// Add, and GetMaxIterations reads it to decide whether the edge is retried.
		/// </summary>
		private class CurveGroup {
			internal readonly List<CurveSegment> curves;
			internal int iterations;
			internal readonly List<EdgeSubpath> originals;

			internal CurveGroup(EdgeSubpath firstSegment, EdgeSubpath secondSegment) {
				curves = new List<CurveSegment>(3);
				originals = new List<EdgeSubpath>(3);
				originals.Add(firstSegment);
				if (secondSegment != null) {
					originals.Add(secondSegment);
				}
			}

			internal CurveGroup(EdgeSubpath firstSegment, EdgeSubpath secondSegment, EdgeSubpath thirdSegment)
				: this(firstSegment, secondSegment) {
				if (thirdSegment != null) {
					originals.Add(thirdSegment);
				}
			}

			/// <summary>
			/// iterations only grows: Add with sc 3 after sc 7 leaves it at 7.
			/// </summary>
			internal void Add(CurveSegment item, int sc) {
				curves.Add(item);
				iterations = Math.Max(sc, iterations);
			}

			/// <summary>
			/// Gives the point where the next piece of the edge starts. Needs at least one curve in
			/// the group.
			/// </summary>
			internal PointD GetEnd() {
				return curves[curves.Count - 1].curve.GxE(3);
			}
		}

		/// <summary>
		/// One sweep event. Each obstacle gets a begin object (beginObject null) and an end object
		/// that points back to it. mirrored picks the axis: true reads x extents, false reads y
		/// extents. Sweep flips the flag on both objects after handling the end, so the next Sweep
		/// call uses the other axis.
		/// </summary>
		private class SweepObject {
			internal readonly SweepLineObstacle obstacle;
			internal readonly SweepObject begin;
			internal readonly bool isBegin;
			internal bool mirrored = true;

			internal SweepObject(SweepLineObstacle sweepable, SweepObject beginObject) {
				obstacle = sweepable;
				isBegin = (beginObject == null);
				begin = beginObject;
			}

			public double GetStart() {
				return obstacle.n5A1(mirrored);
			}

			public double GetEnd() {
				return obstacle.m5Al(mirrored);
			}
		}

		/// <summary>
		/// Common base of everything a curve must avoid. The overrides show that the four extent
		/// methods give min x, max x, min y and max y. dNJr gives a type code the router switches
		/// on: 0 node, 4 label, 5 edge segment, 6 grid line, 7 group padding. S5AR lists the
		/// sweep-graph nodes that currently stand for the obstacle.
		/// </summary>
		internal abstract class SweepLineObstacle : IPlaneObject {

			/// <summary>
			/// Adjacency to the segments of the current query. zKo or RelocatePorts writes it just
			/// before FindObstacle or Collides passes it back into QNJo, and each new query
			/// overwrites it.
			/// </summary>
			internal PathAdjacency t5Au;

			internal readonly ArrayList<SweepGraphNode> S5AR;

			protected SweepLineObstacle() {
				S5AR = new ArrayList<SweepGraphNode>(2);
			}

			/// <summary>
			/// Combines the stored adjacencies of every pair of sweep nodes of this obstacle and
			/// other, so a flag stored between any of them counts. An obstacle with an empty S5AR
			/// yields all flags false.
			/// </summary>
			public PathAdjacency o5AY(SweepLineObstacle other) {
				PathAdjacency result = new PathAdjacency();
				for (int i = 0; i < S5AR.Size(); i++) {
					SweepGraphNode e1 = S5AR.Get(i);
					for (int j = 0; j < other.S5AR.Size(); j++) {
						SweepGraphNode e2 = other.S5AR.Get(j);
						result.b5AL(e1.X5ET(e2));
					}
				}
				return result;
			}

			public abstract double pNJx();
			public abstract double mNJ8();
			public abstract double HNJP();
			public abstract double CNJO();
			public abstract int dNJr();

			public abstract bool QNJo(Edge edge, double edgeThickness, double nodeMargin, CubicBezierCurve actualLine, PathAdjacency pathAdjacency);

			/// <summary>
			/// Start of the extent on the axis a sweep uses: true selects x, false selects y. m5Al
			/// does the same for the end.
			/// </summary>
			internal double n5A1(bool sweepMirrored) {
				return sweepMirrored ? pNJx() : HNJP();
			}

			internal double m5Al(bool sweepMirrored) {
				return sweepMirrored ? mNJ8() : CNJO();
			}


			/// <summary>
			/// Actual segment test for the corresponding segment geometry
			/// </summary>
			/// <param name="edge">Parameter not in use</param>
			/// <param name="edgeThickness">The thickness of the edge that is currently routed</param>
			/// <param name="nodeMargin">Additional space around the node bounds</param>
			/// <param name="p0">Start of the tested edge segment</param>
			/// <param name="p1">End of the tested edge segment</param>
			/// <param name="pathAdjacency">Specifies whether the path has a node or edge adjacency</param>
			internal abstract bool QNJo(Edge edge, double edgeThickness, double nodeMargin, PointD p0, PointD p1,
			PathAdjacency pathAdjacency);

			/// <summary>
			/// Classifies how an EdgeSubpath relates to this obstacle, where null means no relation
			/// to store. IntersectionCollector calls it once per overlapping pair; segmentMap holds
			/// each edge's current subpaths by edge index.
			/// </summary>
			internal abstract PathAdjacency jNJG(EdgeSubpath other, EdgeSubpath[][] fbl);

			public abstract RectD Bounds { get; }
		}

		/// <summary>
		/// Represents the computed path for a subpath of an edge.
		/// A list of these paths defines the final edge routing.
		/// </summary>
		internal class EdgeSubpath : SweepLineObstacle {

			internal double EdgeThickness;
			internal double SideSegmentNodeMargin;
			/// <summary>
			/// Extent of the segment grown by thickness and margin, computed in b5Ar; the sweeps
			/// compare these values.
			/// </summary>
			private double minX;
			private double minY;
			private double maxX;
			private double maxY;

			private readonly Edge edge;
			private PointD start;
			private PointD end;

			internal EdgeSubpath(Edge edge, double edgeThickness, double sideSegmentNodeMargin) {
				this.edge = edge;
				EdgeThickness = edgeThickness;
				SideSegmentNodeMargin = sideSegmentNodeMargin;
			}

			internal EdgeSubpath(Edge edge, PointD begin, PointD end, double edgeThickness,
				double sideSegmentNodeMargin)
				: this(edge, edgeThickness, sideSegmentNodeMargin) {
				b5Ar(begin, end, edgeThickness, sideSegmentNodeMargin);
			}

			/// <summary>
			/// Sets the end points and recomputes the sweep extent. Axis-parallel segments, whose
			/// coordinates differ by under 0.99, grow by half the thickness; other segments grow by
			/// the full thickness. The side margin is added in every direction. Example: begin
			/// (0,0), end (100,0), thickness 2, margin 10 gives x from -11 to 111 and y from -11 to
			/// 11.
			/// </summary>
			internal void b5Ar(PointD begin, PointD end, double edgeThickness, double sideSegmentNodeMargin) {
				SetStart(begin);
				SetEnd(end);

				double thicknessSub = dHB(begin, end) || FHC(begin, end) ?
					(edgeThickness * 0.5) : edgeThickness;

				minX = Math.Min(begin.X, end.X) - thicknessSub - sideSegmentNodeMargin;
				minY = Math.Min(begin.Y, end.Y) - thicknessSub - sideSegmentNodeMargin;
				maxX = Math.Max(begin.X, end.X) + thicknessSub + sideSegmentNodeMargin;
				maxY = Math.Max(begin.Y, end.Y) + thicknessSub + sideSegmentNodeMargin;
			}

			public Edge k5Ai() {
				return edge;
			}

			public PointD Y5AD() {
				return start;
			}

			private void SetStart(PointD value) {
				start = value;
			}

			public PointD i5AJ() {
				return end;
			}

			private void SetEnd(PointD value) {
				end = value;
			}

			public double I5AU() {
				return this.EdgeThickness;
			}

			public double V5AH() {
				return this.SideSegmentNodeMargin;
			}

			public override double pNJx() {
				return minX;
			}

			public override double mNJ8() {
				return maxX;
			}

			public override double HNJP() {
				return minY;
			}

			public override double CNJO() {
				return maxY;
			}

			/// <summary>
			/// Tests a candidate curve against this straight segment. The required clearance is
			/// I5AQ, with the margin part dropped when the stored adjacency has m5AA; hxM on the
			/// curve does the geometry test.
			/// </summary>
			public override bool QNJo(Edge edge, double edgeThickness, double nodeMargin, CubicBezierCurve p, PathAdjacency pathAdjacency) {
				bool hasPathMargin = pathAdjacency == null || !pathAdjacency.m5AA;
				double margin = I5AQ(edgeThickness, nodeMargin, hasPathMargin);
				return p.hxM(Y5AD(), i5AJ(), margin);
			}

			/// <summary>
			/// Straight-line variant: two segments collide when they intersect or come closer than
			/// the clearance. Example: thicknesses 0, margins 10 and no m5AA give a clearance of 10
			/// - 0.5 = 9.5, so parallel segments 9 apart collide and segments 10 apart do not.
			/// </summary>
			internal override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,
				PointD p0, PointD p1, PathAdjacency pathAdjacency) {
				bool hasPathMargin = pathAdjacency == null || !pathAdjacency.m5AA;
				double margin = I5AQ(edgeThickness, nodeMargin, hasPathMargin);
				double a = iHw.PKw(
					Y5AD().X, Y5AD().Y,
					i5AJ().X, i5AJ().Y,
					p0.X, p0.Y,
					p1.X, p1.Y);
				return a == 0 || a < margin;
			}

			/// <summary>
			/// Only segments of different edges relate. Closer than 1e-3 (touching or crossing)
			/// sets l5Am and m5AA, which keeps the pair out of later collision checks. Closer than
			/// the clearance I5AQ computes with the other's thickness and margin, or meeting at
			/// ports of edges that share a node, sets only m5AA, so the pair is checked without the
			/// extra margin. Segments of the same edge return null.
			/// </summary>
			internal override PathAdjacency jNJG(EdgeSubpath other, EdgeSubpath[][] segmentMap) {
				if (other.k5Ai() != k5Ai()) {
					double k = iHw.PKw(Y5AD().X, Y5AD().Y,
						i5AJ().X, i5AJ().Y,
						other.Y5AD().X, other.Y5AD().Y,
						other.i5AJ().X, other.i5AJ().Y);
					if (k < 1e-3) {
						return new PathAdjacency{ l5Am = true, m5AA = true };
					}
					double margin = Math.Max(1e-3, I5AQ(other.I5AU(), other.V5AH(), true));
					if (k < margin || SharesPort(this, other)) {
						return new PathAdjacency{ m5AA = true };
					}
				}
				return null;
			}

			/// <summary>
			/// True when the two edges share an end node and each segment has an end point within
			/// 1e-3 of one of its own edge's port locations. A null edge, as grid lines have, gives
			/// false.
			/// </summary>
			private bool SharesPort(EdgeSubpath c, EdgeSubpath d) {
				Edge edge1 = c.k5Ai();
				Edge edge2 = d.k5Ai();
				if (edge1 != null && edge2 != null) {
					if (edge1.Source == edge2.Source ||
						edge1.Source == edge2.Target ||
						edge1.Target == edge2.Source ||
						edge1.Target == edge2.Target) {
						PointD pt1 = edge1.SourcePortLocation;
						PointD pt2 = edge1.TargetPortLocation;
						PointD pt3 = edge2.SourcePortLocation;
						PointD pt4 = edge2.TargetPortLocation;
						return (PointD.Distance(pt1, c.Y5AD()) < 1e-3 || PointD.Distance(pt1, c.i5AJ()) < 1e-3
							|| PointD.Distance(pt2, c.Y5AD()) < 1e-3 || PointD.Distance(pt2, c.i5AJ()) < 1e-3)
							&& (PointD.Distance(pt3, d.Y5AD()) < 1e-3 || PointD.Distance(pt3, d.i5AJ()) < 1e-3
							|| PointD.Distance(pt4, d.Y5AD()) < 1e-3 || PointD.Distance(pt4, d.i5AJ()) < 1e-3);
					}
				}
				return false;
			}

			/// <summary>
			/// Required distance between two segment center lines: half of each thickness plus,
			/// when isAdjacent is true, the larger side margin less 0.5 (never negative).
			/// Thicknesses 2 and 4 with margins 10 and 6 give 1 + 2 + 9.5 = 12.5; with isAdjacent
			/// false the result is 3.
			/// </summary>
			internal double I5AQ(double otherThickness, double otherMargin, bool isAdjacent) {
				double adjacent = isAdjacent ? Math.Max(0, Math.Max(SideSegmentNodeMargin, otherMargin) - 0.5) : 0;
				return EdgeThickness * 0.5 + otherThickness * 0.5 + adjacent;
			}

			public override int dNJr() {
				return 5;
			}

			/// <summary>
			/// Built on first read and then cached.
			/// </summary>
			private RectD? boundHolder;
			public override RectD Bounds {
				get {
					if (boundHolder == null) {
						RectD bounds = new RectD(pNJx(), HNJP(), mNJ8() - pNJx(), CNJO() - HNJP());
						boundHolder = bounds;
					}
					return boundHolder.Value;
				}
			}
		}

		/// <summary>
		/// A routed piece of an edge, straight or curved, that stands in for the one to three
		/// EdgeSubpaths in replaced. ReplaceSegments moves their sweep nodes to it and then clears
		/// the list. Its four extent methods throw, so it may enter the sweep graph only through
		/// ReplaceSegments, never through AddSweepObjects or Sweep. Thickness and margin are copied
		/// from the first original.
		/// </summary>
		private class CurveSegment : EdgeSubpath {

			internal EdgeSubpath[] replaced;

			internal readonly CubicBezierCurve curve;

			internal CurveSegment(Edge edge1, CubicBezierCurve path, EdgeSubpath original1)
				: base(edge1, original1.I5AU(), original1.V5AH()) {
				curve = path;
				replaced = new EdgeSubpath[] { original1 };
			}

			internal CurveSegment(Edge edge1, CubicBezierCurve path, EdgeSubpath original1, EdgeSubpath original2)
				: base(edge1, original1.I5AU(), original1.V5AH()) {
				if (original2 == null) {
					throw new ArgumentException("Replaced segment(s) must not be null");
				}
				curve = path;
				replaced = new EdgeSubpath[] { original1, original2 };
			}

			internal CurveSegment(Edge edge1, CubicBezierCurve path, EdgeSubpath original1, EdgeSubpath original2,
				EdgeSubpath original3)
				: base(edge1, original1.I5AU(), original1.V5AH()) {
				if (original2 == null || original3 == null) {
					throw new ArgumentException("Replaced segment(s) must not be null");
				}
				curve = path;
				replaced = new EdgeSubpath[] { original1, original2, original3 };
			}

			public override double pNJx() {
				throw new NotSupportedException("Not supported for bezier element type.");
			}

			public override double mNJ8() {
				throw new NotSupportedException("Not supported for bezier element type.");
			}

			public override double HNJP() {
				throw new NotSupportedException("Not supported for bezier element type.");
			}

			public override double CNJO() {
				throw new NotSupportedException("Not supported for bezier element type.");
			}

			/// <summary>
			/// Tests curve against curve with the same clearance rule as EdgeSubpath.QNJo; zxx on
			/// this segment's curve does the geometry test.
			/// </summary>
			public override bool QNJo(Edge edge, double edgeThickness, double nodeMargin, CubicBezierCurve cubicBezier, PathAdjacency pathAdjacency) {
				bool hasPathMargin = pathAdjacency == null || !pathAdjacency.m5AA;
				double margin = I5AQ(edgeThickness, nodeMargin, hasPathMargin);
				return curve.zxx(cubicBezier, margin);
			}


			/// <summary>
			/// Tests a straight segment against this curve, using hxM on this segment's curve with
			/// the same clearance.
			/// </summary>
			internal override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,
				PointD p0, PointD p1, PathAdjacency pathAdjacency) {


				bool hasPathMargin = pathAdjacency == null || !pathAdjacency.m5AA;
				double margin = I5AQ(edgeThickness, nodeMargin, hasPathMargin);

				return curve.hxM(p0, p1, margin);
			}

			/// <summary>
			/// The Cxu rectangle of the curve, grown on each side by half the edge thickness (see
			/// iKj).
			/// </summary>
			public override RectD Bounds {
				get {
					return iHw.iKj(curve.Cxu(), I5AU() * 0.5d);
				}
			}
		}

		/// <summary>
		/// A strip of a group node's padding, built by AddPaddingObstacles. Edges keep off it by
		/// half their thickness less 1e-3, whatever the adjacency. jNJG gives any segment that
		/// touches the strip all three flags, which excludes the pair, so a segment that already
		/// crosses the padding is not blocked by it.
		/// </summary>
		private class PaddingObstacle : SweepLineObstacle {

			private readonly double minX;
			private readonly double maxX;
			private readonly double minY;
			private readonly double maxY;
			private readonly RectD rect;

			internal PaddingObstacle(RectD frameRect) {
				rect = frameRect;
				minX = frameRect.X;
				maxX = frameRect.X + frameRect.Width;
				minY = frameRect.Y;
				maxY = frameRect.Y + frameRect.Height;
			}

			public override double pNJx() {
				return minX;
			}

			public override double mNJ8() {
				return maxX;
			}

			public override double HNJP() {
				return minY;
			}

			public override double CNJO() {
				return maxY;
			}

			public override int dNJr() {
				return 7;
			}

			public override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,CubicBezierCurve p,PathAdjacency pathAdjacency) {
				return p.Bxr(rect, edgeThickness * 0.5 - 1e-3);
			}

			internal override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,
				PointD p0, PointD p1, PathAdjacency pathAdjacency) {
				double margin = edgeThickness * 0.5 - 1e-3;
				return LineSegment.BoxIntersectsSegment(rect.X - margin, rect.Y - margin,
					rect.X + rect.Width + margin, rect.Y + rect.Height + margin,
					p0.X, p0.Y, p1.X, p1.Y);
			}

			internal override PathAdjacency jNJG(EdgeSubpath other, EdgeSubpath[][] segmentMap) {
				double margin = other.I5AU() * 0.5 - 1e-3;
				PointD p0 = other.Y5AD();
				PointD p1 = other.i5AJ();

				if (LineSegment.BoxIntersectsSegment(rect.X - margin, rect.Y - margin, rect.X + rect.Width + margin,
					 rect.Y + rect.Height + margin, p0.X, p0.Y, p1.X, p1.Y)) {
					return new PathAdjacency(true, true, true);
				}
				return null;
			}

			public override RectD Bounds {
				get {
					return rect;
				}
			}

		}

		/// <summary>
		/// Obstacle for a node, with four boxes. d5E5 is the raw layout box, marginBounds grows it
		/// by the node's insets, extendedBounds grows it by one distance on every side, and
		/// outerBounds grows it by the larger of the two on each side. outerBounds is the sweep
		/// extent; the adjacency stored for each segment picks which box a collision test uses
		/// (GetBounds).
		/// </summary>
		internal class i5A6 : SweepLineObstacle {
			private readonly double minX;
			private readonly double maxX;
			private readonly double minY;
			private readonly double maxY;

			private readonly RectD outerBounds;
			private readonly RectD? marginBounds;
			private readonly RectD? extendedBounds;

			internal readonly RectD d5E5;
			private readonly Node node;

			/// <summary>
			/// An extra box is null when its growth is zero (empty insets, or nodeMargin 0); with
			/// both null, every box equals d5E5. Example: insets left 5, right 0 and nodeMargin 10
			/// make outerBounds extend 10 past the node on both the left and the right.
			/// </summary>
			internal i5A6(Node node, InsetsD nodeMargins, double nodeMargin) {
				this.node = node;
				d5E5 = node.Layout.Bounds;

				marginBounds = InsetsD.Empty.Equals(nodeMargins) ? (RectD?) null : new RectD(
					d5E5.X - nodeMargins.Left, d5E5.Y - nodeMargins.Top,
					d5E5.Width + nodeMargins.Left + nodeMargins.Right,
					d5E5.Height + nodeMargins.Top + nodeMargins.Bottom);

				extendedBounds = nodeMargin == 0 ? (RectD?) null : new RectD(
					d5E5.X - nodeMargin, d5E5.Y - nodeMargin,
					d5E5.Width + 2 * nodeMargin, d5E5.Height + 2 * nodeMargin);

				if (marginBounds == null && extendedBounds == null) {
					outerBounds = d5E5;
				} else {
					outerBounds = new RectD(d5E5.X - Math.Max(nodeMargins.Left, nodeMargin),
						d5E5.Y - Math.Max(nodeMargins.Top, nodeMargin),
						d5E5.Width + Math.Max(nodeMargins.Left, nodeMargin) + Math.Max(nodeMargins.Right, nodeMargin),
						d5E5.Height + Math.Max(nodeMargins.Top, nodeMargin) + Math.Max(nodeMargins.Bottom, nodeMargin));
				}

				minX = outerBounds.X;
				maxX = outerBounds.X + outerBounds.Width;
				minY = outerBounds.Y;
				maxY = outerBounds.Y + outerBounds.Height;
			}

			public Node b5AC() {
				return node;
			}

			public override double pNJx() {
				return minX;
			}

			public override double mNJ8() {
				return maxX;
			}

			public override double HNJP() {
				return minY;
			}

			public override double CNJO() {
				return maxY;
			}

			public override int dNJr() {
				return 0;
			}

			public override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,CubicBezierCurve p,PathAdjacency pathAdjacency) {
				double margin = edgeThickness * 0.5 - 0.001d;
				return p.Bxr(GetBounds(pathAdjacency), margin);
			}

			

			internal override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,
				PointD p0, PointD p1, PathAdjacency pathAdjacency) {
				double margin = edgeThickness * 0.5 - 0.001;
				RectD bds = GetBounds(pathAdjacency);
				return LineSegment.BoxIntersectsSegment(bds.X - margin, bds.Y - margin, bds.X + bds.Width + margin,
					bds.Y + bds.Height + margin, p0.X, p0.Y, p1.X, p1.Y);
			}

			/// <summary>
			/// m5AA and F5AE together give the raw box, m5AA alone the inset box and F5AE alone the
			/// distance box, each falling back to the raw box when absent; neither flag gives the
			/// outer box. pathAdjacency must not be null.
			/// </summary>
			private RectD GetBounds(PathAdjacency pathAdjacency) {
				if (pathAdjacency.F5AE && pathAdjacency.m5AA) {
					return d5E5;
				}
				if (pathAdjacency.m5AA) {
					return marginBounds ?? d5E5;
				}
				if (pathAdjacency.F5AE) {
					return extendedBounds ?? d5E5;
				}
				return outerBounds;
			}

			/// <summary>
			/// A segment that starts or ends at this node (lKi) gets all flags and is never checked
			/// against the node. Otherwise, a segment within half its thickness of outerBounds also
			/// gets all flags if the node has no extra boxes or the segment reaches the raw box. If
			/// not, it gets m5AA for reaching extendedBounds and F5AE for reaching marginBounds, so
			/// later tests use the other box. A segment that reaches outerBounds but neither box
			/// gets an all-false result; one that misses outerBounds gets null.
			/// </summary>
			internal override PathAdjacency jNJG(EdgeSubpath a, EdgeSubpath[][] segmentMap) {
				if (lKi(a, this, segmentMap[a.k5Ai().Index])) {
					return new PathAdjacency(true, true, true);
				}
				double margin = a.I5AU() * 0.5 - 1e-3;
				PointD p0 = a.Y5AD();
				PointD p1 = a.i5AJ();
				if (LineSegment.BoxIntersectsSegment(outerBounds.X - margin, outerBounds.Y - margin, outerBounds.X + outerBounds.Width + margin,
					outerBounds.Y + outerBounds.Height + margin, p0.X, p0.Y, p1.X, p1.Y)) {
					PathAdjacency result = new PathAdjacency();
					if (extendedBounds == null && marginBounds == null
						|| LineSegment.BoxIntersectsSegment(d5E5.X - margin, d5E5.Y - margin,
							d5E5.X + d5E5.Width + margin, d5E5.Y + d5E5.Height + margin, p0.X, p0.Y, p1.X, p1.Y)) {
						result.l5Am = true;
						result.F5AE = true;
						result.m5AA = true;
					} else {
						if (extendedBounds != null && LineSegment.BoxIntersectsSegment(extendedBounds.Value.X - margin, extendedBounds.Value.Y - margin,
							extendedBounds.Value.X + extendedBounds.Value.Width + margin, extendedBounds.Value.Y + extendedBounds.Value.Height + margin, p0.X, p0.Y, p1.X, p1.Y)) {
							result.m5AA = true;
						}
						if (marginBounds != null && LineSegment.BoxIntersectsSegment(marginBounds.Value.X - margin, marginBounds.Value.Y - margin,
							marginBounds.Value.X + marginBounds.Value.Width + margin, marginBounds.Value.Y + marginBounds.Value.Height + margin, p0.X, p0.Y, p1.X, p1.Y)) {
							result.F5AE = true;
						}
					}
					return result;
				}
				return null;
			}

			public override RectD Bounds {
				get {
					return outerBounds;
				}
			}
		}

		/// <summary>
		/// A node or edge label as an oriented rectangle, plus a copy grown by obsMar on every side
		/// around the same center; when obsMar is not positive the copy is the same instance. The
		/// grown copy gives the sweep extent, and edges avoid it unless the stored adjacency has
		/// m5AA.
		/// </summary>
		private class LabelObstacle : SweepLineObstacle {

			private readonly OrientedRectangle enlarged;
			private readonly OrientedRectangle actual;
			private readonly object owner;

			internal LabelObstacle(OrientedRectangle actR, object representative, double obsMar) {
				// Width 40, height 20 and obsMar 10 give a 60 by 40 rectangle with the same
				// center.
				this.enlarged = obsMar > 0 ? new OrientedRectangle(actR){ Size = new SizeD(actR.Width + 2 * obsMar, actR.Height + 2 * obsMar ), Center = actR.Center} : actR;
				actual = actR;
				owner = representative;
			}

			public object GetOwner() {
				return owner;
			}

			public override double pNJx() {
				return enlarged.Bounds.X;
			}

			public override double mNJ8() {
				return enlarged.Bounds.X + enlarged.Bounds.Width;
			}

			public override double HNJP() {
				return enlarged.Bounds.Y;
			}

			public override double CNJO() {
				return enlarged.Bounds.Y + enlarged.Bounds.Height;
			}

			public override int dNJr() {
				return 4;
			}

			public override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,CubicBezierCurve p,PathAdjacency pathAdjacency) {
				double margin = edgeThickness * 0.5 - 0.001;
				if (!pathAdjacency.m5AA) {
					return p.Mxo(enlarged, margin);
				}
				return p.Mxo(actual, margin);
			}

			internal override bool QNJo(Edge edge, double edgeThickness, double nodeMargin,
				PointD p0, PointD p1, PathAdjacency pathAdjacency) {
				double margin = edgeThickness * 0.5 - 0.001;
				if (!pathAdjacency.m5AA) {
					return enlarged.Intersects(p0, p1, margin);
				}
				return actual.Intersects(p0, p1, margin);
			}

			/// <summary>
			/// A segment that crosses the label itself gets l5Am and m5AA, which keeps it out of
			/// later checks. A segment that only reaches the grown copy gets m5AA, so later tests
			/// use the label itself.
			/// </summary>
			internal override PathAdjacency jNJG(EdgeSubpath a, EdgeSubpath[][] fbl) {
				double margin = a.I5AU() * 0.5 - 1e-3;
				if (actual.Intersects(a.Y5AD(), a.i5AJ(), margin)) {
					return new PathAdjacency { l5Am = true, m5AA = true };
				}
				if (!ReferenceEquals(enlarged, actual) && enlarged.Intersects(a.Y5AD(), a.i5AJ(), margin)) {
					return new PathAdjacency { m5AA = true };
				}
				return null;
			}

			public override RectD Bounds {
				get {
					return enlarged.Bounds;
				}
			}
		}

		/// <summary>
		/// Each element that has to be proceeded by the sweepline stores itself inside an Info-object.
		/// </summary>
		internal class I5EG {
			/// <summary>
			/// Represents the initialized sweepline graph.
			/// </summary>
			[NotNull]
			public LayoutGraph R5ED {
				get { return graph; }
			}

			/// <summary>
			/// Creates a sweep-graph node for an obstacle and links the two both ways. The graph
			/// node's Tag holds the wrapper so K5Ei can find it, the wrapper lists the obstacle,
			/// and the obstacle lists the wrapper in S5AR.
			/// </summary>
			[NotNull]
			public SweepGraphNode A5EQ(SweepLineObstacle observable) {
				SweepGraphNode node = new SweepGraphNode(R5ED.CreateNode((Node) null, (RectD?) null));
				node.j5Ev.Tag = node;
				node.p5En.Append(observable);
				observable.S5AR.Append(node);
				return node;
			}

			/// <summary>
			/// Only meaningful for nodes created by A5EQ, whose Tag holds the wrapper.
			/// </summary>
			public static SweepGraphNode K5Ei([NotNull] Node node) {
				return (SweepGraphNode) node.Tag;
			}
			
			private readonly LayoutGraph graph = LayoutGraph.CreateStructureGraph();
		}

		/// <summary>
		/// Node of the sweep graph. j5Ev is its graph node, and p5En lists the obstacles it
		/// currently stands for: one at first, then curve segments after ReplaceSegments or a
		/// merged segment after MergeSegments. adjacencies holds the PathAdjacency that mbX stores
		/// for each other node.
		/// </summary>
		internal class SweepGraphNode {
			/// <summary>
			/// Representative inside the sweepgraph.
			/// </summary>
			[NotNull]
			public readonly Node j5Ev;
			private readonly Myk<SweepGraphNode, PathAdjacency> adjacencies;

			internal readonly ArrayList<SweepLineObstacle> p5En;

			public SweepGraphNode(Node node) {
				j5Ev = node;
				adjacencies = new Myk<SweepGraphNode, PathAdjacency>();
				p5En = new ArrayList<SweepLineObstacle>(3);
			}

			/// <summary>
			/// Overwrites any earlier value stored for the same node.
			/// </summary>
			public void y5EJ(SweepGraphNode info, PathAdjacency obs) {
				adjacencies[info] = obs;
			}

			public PathAdjacency X5ET(SweepGraphNode info) {
				return adjacencies[info];
			}
		}

		/// <summary>
		/// Overlap handler for the EdgeLines built in EKV. It acts on two axis-parallel segments of
		/// the same orientation whose edges share a group id and records the group's edges. If the
		/// segments are not identical but share an end point, it also files both lines under that
		/// point in the horizontal or vertical map.
		/// </summary>
		private class SharedSegmentCollector : OverlapSweep.IOverlapHandler {
			private readonly Dictionary<PointD, HashSet<EdgeLine>> horizontalLines;
			private readonly Dictionary<PointD, HashSet<EdgeLine>> verticalLines;
			private readonly Myk<object, HashSet<Edge>> groups;

			internal SharedSegmentCollector(Dictionary<PointD, HashSet<EdgeLine>> horizontalLines,
				Dictionary<PointD, HashSet<EdgeLine>> verticalLines, Myk<object, HashSet<Edge>> groups) {
				this.horizontalLines = horizontalLines;
				this.verticalLines = verticalLines;
				this.groups = groups;
			}

			public void OnOverlap(object p0, object p1) {
				EdgeLine line1 = (EdgeLine) p0;
				EdgeLine line2 = (EdgeLine) p1;
				LineSegment segment1 = line1.segment;
				LineSegment segment2 = line2.segment;
				bool horizontal1 = xK9(segment1);
				bool horizontal2 = xK9(segment2);
				bool vertical1 = eKa(segment1);
				bool vertical2 = eKa(segment2);
				// Skips pairs with a diagonal segment or with one horizontal and one vertical
				// segment. A zero-length segment counts as both, so it pairs with either.
				if (!horizontal1 && !vertical1 || !horizontal2 && !vertical2 || horizontal1 != horizontal2 && vertical1 != vertical2) {
					return;
				}
				PointD first1 = segment1.FirstEndPoint;
				PointD second1 = segment1.SecondEndPoint;
				PointD first2 = segment2.FirstEndPoint;
				PointD second2 = segment2.SecondEndPoint;
				object group;
				// The group is the first of line1's ids, source before target, that equals either
				// id of line2; if none match, the pair is ignored.
				if (line1.sourceGroup != null && (line1.sourceGroup.Equals(line2.sourceGroup) || line1.sourceGroup.Equals(line2.targetGroup))) {
					group = line1.sourceGroup;
				} else if (line1.targetGroup != null && (line1.targetGroup.Equals(line2.sourceGroup) || line1.targetGroup.Equals(line2.targetGroup))) {
					group = line1.targetGroup;
				} else {
					group = null;
				}
				if (group == null) {
					return;
				}
				// Identical segments, in either direction (kKf), share no single point, so only
				// the group record below is made for them.
				PointD? shared = null;
				if (!kKf(segment1, segment2)) {
					if (first1.Equals(first2) || first1.Equals(second2)) {
						shared = first1;
					} else if (second1.Equals(first2) || second1.Equals(second2)) {
						shared = second1;
					}
				}
				if (shared.HasValue) {
					// line1's orientation chooses the map, so a zero-length line1 goes to the
					// horizontal map.
					Dictionary<PointD, HashSet<EdgeLine>> lines = horizontal1 ? horizontalLines : verticalLines;
					HashSet<EdgeLine> set;
					if (!lines.TryGetValue(shared.Value, out set)) {
						set = new HashSet<EdgeLine>();
						lines[shared.Value] = set;
					}
					set.Add(line1);
					set.Add(line2);
				}
				HashSet<Edge> edges;
				if (!groups.TryGetValue(group, out edges)) {
					edges = new HashSet<Edge>();
					groups[group] = edges;
				}
				edges.Add(line1.edge);
				edges.Add(line2.edge);
			}
		}

		/// <summary>
		/// Overlap handler for obstacle bounds in HKR. For a pair that includes an edge segment
		/// (code 5), it asks the other obstacle's jNJG about that segment and stores a non-null
		/// answer on both sweep nodes. Pairs without a segment, such as a grid line with a node,
		/// store nothing. If both are segments, the first argument is the one classified.
		/// </summary>
		private class IntersectionCollector : OverlapSweep.IOverlapHandler {
			private readonly iHw router;

			public void OnOverlap(object p0, object p1) {
				SweepLineObstacle head = (SweepLineObstacle) p0;
				SweepLineObstacle mid = (SweepLineObstacle) p1;
				int fStype = head.dNJr();
				int sStype = mid.dNJr();

				if (fStype == 5 || sStype == 5) {
					EdgeSubpath cs = fStype == 5 ? (EdgeSubpath) head : (EdgeSubpath) mid;
					PathAdjacency o = ((fStype == 5 ? mid : head)).jNJG(cs, router.edgeSegments);
					if (o != null) {
						router.mbX(head, mid, o);
					}
				}
			}

			internal IntersectionCollector(iHw router) {
				this.router = router;
			}
		}

		/// <summary>
		/// One path leg of a grouped edge, with its neighboring legs on the path (null at the ends)
		/// and the edge's source and target group ids; its bounds are the leg's own.
		/// </summary>
		private class EdgeLine : IPlaneObject {
			internal readonly LineSegment segment;
			internal readonly LineSegment previous;
			internal readonly LineSegment next;
			internal readonly object sourceGroup;
			internal readonly object targetGroup;
			internal readonly Edge edge;

			internal EdgeLine(LineSegment segment, LineSegment lastSegment, LineSegment nextSegment, object s,
				object t, Edge e) {
				this.segment = segment;
				previous = lastSegment;
				next = nextSegment;
				sourceGroup = s;
				targetGroup = t;
				edge = e;
			}

			public RectD Bounds {
				get {
					return segment.Bounds;
				}
			}
		}

		/// <summary>
		/// A row or column line of the layout grid, treated as a segment of thickness a with no
		/// side margin and no edge. Its code 6 keeps every sweep link that touches it
		/// (IsIgnorableEdge).
		/// </summary>
		private class GridLine : EdgeSubpath {
			internal GridLine(PointD p0, PointD p1, double a)
				: base(null, p0, p1, a, 0) {
			}

			public override int dNJr() {
				return 6;
			}
		}


		protected readonly LayoutGraph Tb5;
		private readonly IMapper<Node, InsetsD?> nodeMargins;
		private readonly IMapper<Edge, EdgePortCandidates> sourcePortCandidates;
		private readonly IMapper<Edge, EdgePortCandidates> targetPortCandidates;
		/// <summary>
		/// Label geometry lookups set in Prepare; either may be null.
		/// </summary>
		private IMapper<Node, EQJ[]> nodeLabels;
		protected IMapper<Edge, EQJ[]> xbA;
		/// <summary>
		/// Points each edge's path must keep as bends. The map is created on the first yHK and
		/// nothing here removes entries. Bends added by one step (port bends, splits, label or
		/// group helpers) therefore stay in force for every later step.
		/// </summary>
		private Myk<Edge,ISet<PointD>> forcedBends;
		/// <summary>
		/// Largest UNoi over the routed edges. HKR uses it as the minimum node distance and as the
		/// distance edge labels grow by, so qNob's first loop must set it before HKR runs.
		/// </summary>
		private double maxEdgeDistance;
		protected LayoutGrid obY;
		internal I5EG gb1;

		/// <summary>
		/// Holds, per edge index, the current pieces of the path in order. These are straight
		/// EdgeSubpaths from HKR, merged ones after RemoveObsoleteBends, CurveSegments after
		/// CreateCurves, and the originals again after RestoreSegments.
		/// </summary>
		private EdgeSubpath[][] edgeSegments;

		/// <summary>
		/// Edges registered with OHn; tKY tests membership, and qNob reroutes only these.
		/// </summary>
		private readonly FYu<Edge> routedEdges;
		private LayoutAbortController abortController;
		/// <summary>
		/// Collides sets this when it hits a segment of a routed edge and rNoJ holds for the edge
		/// being built. CreateCurves resets it, so after each run it tells whether that edge was
		/// blocked by another.
		/// </summary>
		private bool hitRoutedEdge;

		/// <summary>
		/// Creates a new instance of <see cref="iHw"/>.
		/// </summary>
		public iHw(LayoutGraph graph) {
			Tb5 = graph;
			nodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
			sourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
			targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
			routedEdges = new FYu<Edge>();
		}

		/// <summary>
		/// Overridable defaults, by their use here. xNoQ is the margin passed to every collision
		/// test and the side margin of edge segments. UNoi is the node distance and LNoS the edge
		/// thickness. tNoD and JNoj are the straight end lengths at source and target under
		/// KeepPort (see zNoF). tNoU above 0 turns on smoothing of two-corner steps and sets its
		/// blend factor.
		/// </summary>
		protected virtual double xNoQ(Edge e) {
			return 10;
		}

		protected virtual double UNoi(Node n) {
			return 10;
		}

		protected virtual double UNoi(Edge e) {
			return 10;
		}

		protected virtual double LNoS(Edge e) {
			return 0;
		}

		protected virtual double tNoD(Edge e) {
			return 10;
		}

		protected virtual double JNoj(Edge e) {
			return 15;
		}

		/// <summary>
		/// uNow selects curve output (ToCurvePath) over a polyline. rNoJ lets hitRoutedEdge be set
		/// and, for edges that are not rerouted, allows conversion to curve form.
		/// </summary>
		protected virtual bool uNow(Edge e) {
			return false;
		}

		protected virtual bool rNoJ(Edge e) {
			return true;
		}

		/// <summary>
		/// ONoT returning KeepPort fixes an end and adds the perpendicular inset in zNoF. kNov true
		/// makes zKo skip edge segments. bNon lets forced end points stay curve ends in
		/// CreateCurves. qNoH true suppresses group padding obstacles.
		/// </summary>
		protected virtual CurveConnectionStyle ONoT(Edge e, bool b) {
			return CurveConnectionStyle.KeepPort;
		}

		protected virtual bool kNov(Edge e, bool b) {
			return false;
		}

		protected virtual double tNoU(Edge e) {
			return 0;
		}

		protected virtual bool bNon(Edge e) {
			return true;
		}

		protected virtual bool qNoH() {
			return false;
		}

		private EdgePortCandidates GetSourcePortCandidates(Edge e) {
			return sourcePortCandidates == null ? null : sourcePortCandidates[e];
		}

		private EdgePortCandidates GetTargetPortCandidates(Edge e) {
			return targetPortCandidates == null ? null : targetPortCandidates[e];
		}

		/// <summary>
		/// Zero as soon as the abort controller reports a stop; otherwise the remaining budget,
		/// clamped at zero.
		/// </summary>
		private long GetRemainingTime() {
			return abortController.Check() == true ? 0 : Math.Max(0, abortController.timeBudgetLeftMillies());
		}

		private bool HasTimeLeft() {
			return GetRemainingTime() > 0;
		}

		protected void OHn(Edge e) {
			routedEdges.hYP(e);
		}

		private ISet<PointD> GetForcedBends(Edge e) {
			return forcedBends == null ? (null) : forcedBends[e];
		}
		/// <summary>
		/// Adds a forced bend for the edge; duplicates collapse because the set holds exact points.
		/// </summary>
		public void yHK(Edge e, PointD b) {
			if(forcedBends == null) {
				forcedBends = new Myk<Edge, ISet<PointD>>();
			}
			ISet<PointD> col = GetForcedBends(e);
			if(col == null) {
				col = new HashSet<PointD>();
				forcedBends[e] = col;
			}
			col.Add(b);
		}
		public bool fHb() {
			return routedEdges.IYi() != 0;
		}

		/// <summary>
		/// Index-based access into edgeSegments. Valid only after HKR, and only for indices of the
		/// current array, which merges and curve replacement change.
		/// </summary>
		internal EdgeSubpath kHa(Edge edge, int segment) {
			return edgeSegments[edge.Index][segment];
		}

		/// <summary>
		/// Prepares the algorithm. The prepare step collects all node mappers required for obstacle calculation.
		/// </summary>
		protected internal virtual void Prepare() {
			nodeLabels = Tb5.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
			xbA = Tb5.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);

			obY = GraphPathHelpers.GetLayoutGrid(Tb5);
		}

		/// <summary>
		/// Runs the whole rerouting, and the order of steps matters. Paths are cleaned and written
		/// back before HKR builds obstacles from them. HKR runs before any step that reads
		/// edgeSegments. Curves are built in sorted order, so each edge's curves replace its
		/// straight segments in the sweep graph before later edges are checked against them.
		/// </summary>
		public virtual void qNob() {
			abortController = Tb5.Context.LayoutAbortController;
			YList<Edge> edgeTracks = new YList<Edge>();
			foreach(Edge e in Tb5.Edges) {
				// Edges that are not registered keep their route, except that with uNow and rNoJ
				// their polyline is rewritten in curve control-point form.
				if(!tKY(e)) {
					if(uNow(e)) {
						if(rNoJ(e)) {
							ConvertToCurve(e);
						}
					}
					continue;
				}
				edgeTracks.Add(e);
				maxEdgeDistance = Math.Max(maxEdgeDistance, this.UNoi(e));
			}

			if(edgeTracks.tRP == 0) {
				return;
			}
			abortController.Check();

			List<EdgeData> processDatas = new List<EdgeData>();
			foreach(Edge c in edgeTracks) {
				YList<PointD> edgePath = GraphPathHelpers.GetPathList(c);
				// Drops each point that lies within 0.51 of its predecessor.
				RemoveClosePoints(edgePath, 0.51d);

				if(edgePath.Count >= 2) {
					bool prohibitLocationModificationAtSource = this.ONoT(c, true) == CurveConnectionStyle.KeepPort;
					// AddPortBend is the left operand of ||, so it always runs and adds its forced
					// bend even when KeepPort already fixes the end.
					bool isAdjacentToSource = this.AddPortBend(c, true) || prohibitLocationModificationAtSource;

					bool prohibitLocationModificationAtTarget = this.ONoT(c, false) == CurveConnectionStyle.KeepPort;
					bool isAdjacentToTarget = this.AddPortBend(c, false) || prohibitLocationModificationAtTarget;
					// Read after both AddPortBend calls, so it includes the port bends they just
					// added.
					ISet<PointD> forcedBreakpoints = GetForcedBends(c);
					// A two-point path with no forced bends gets a midpoint: between its points
					// when the source end is free, otherwise when the target end is free. With
					// both ends fixed it keeps two points and is then either skipped or, for curve
					// output, written as one straight Bézier.
					if(edgePath.Count == 2) {
						if(forcedBreakpoints == null) {
							if(!isAdjacentToSource) {
								PointD pt1 = edgePath.First;
								PointD pt2 = edgePath.FirstCell.Next.Info;
								edgePath.Insert(1, new PointD((pt2.X + pt1.X) * 0.5d, (pt2.Y + pt1.Y) * 0.5d));
							} else if(!isAdjacentToTarget) {
								PointD pt1 = edgePath.Last;
								PointD pt2 = edgePath.LastCell.Previous.Info;
								edgePath.Insert(edgePath.Count - 1, new PointD((pt2.X + pt1.X) * 0.5d, (pt2.Y + pt1.Y) * 0.5d));
							}
						}
						if(edgePath.Count == 2) {
							if(!uNow(c)) {
								continue;
							}
							CubicBezierCurve path = CreateLine(edgePath.First, edgePath.Last);
							GraphPathHelpers.SetPathPoints(c, path.ToPolyline());
							continue;
						}
					}

					// After the forced bends are inserted, an end also counts as fixed when the
					// point next to it is forced.
					if(forcedBreakpoints != null) {
						InsertForcedBends(edgePath, forcedBreakpoints);
						PointD firstLocation = edgePath.FirstCell.Next.Info;
						isAdjacentToSource = isAdjacentToSource || forcedBreakpoints.Contains(firstLocation);
						PointD lastLocation = edgePath.LastCell.Previous.Info;
						isAdjacentToTarget = isAdjacentToTarget || forcedBreakpoints.Contains(lastLocation);
					}

					// Splits legs of at least 200 that are more than twice as long as a
					// neighboring leg (see SplitLongSegments).
					SplitLongSegments(c, edgePath, 2, 200);

					EdgeData cx = new EdgeData(c);
						cx.SetSourceFixed(isAdjacentToSource);
						cx.SetTargetFixed(isAdjacentToTarget);

					EdgeData newD = cx;
					// Written back because HKR builds its segments from the graph's paths.
					GraphPathHelpers.SetPath(c, edgePath);
					processDatas.Add(newD);
				}
			}

			if(!CollectionOps.IsNullOrEmpty(processDatas)) {
				abortController.Check();
				// HKR needs the final paths of all edges; every step below reads gb1 and
				// edgeSegments.
				HKR();

				SortByPortOrder(processDatas);

				StraightenPaths(processDatas);

				ImprovePortLocations(processDatas);

				// Each CreateCurves call replaces that edge's segments in the sweep graph, so
				// edges later in the sorted order avoid the curves already built.
				for(int i = 0; i < processDatas.Count; ++i) {
					abortController.Check();
					EdgeData k = processDatas[i];
					Edge edge = k.GetEdge();
					List<CurveGroup> segments = CreateCurves(GraphPathHelpers.GetPathList(edge), GetForcedBends(edge), edge);
					k.SetCurves(segments);
					// CreateCurves reset hitRoutedEdge, so it now tells whether this edge was
					// blocked by a routed edge.
					k.SetBlocked(hitRoutedEdge);
				}
				
				// Rerouting is skipped when no time is left.
				if(HasTimeLeft()) {
					RerouteBlockedEdges(processDatas);
				}

				for(int i = 0, numP = processDatas.Count; i < numP; i++) {
					EdgeData data = processDatas[i];
					Edge edge = data.GetEdge();
					IList<CurveGroup> inter = data.GetCurves();

					YList<PointD> result;
					List<CurveSegment> paths = new List<CurveSegment>(inter.Count * 2);
					foreach(CurveGroup p in inter) {
						paths.AddRange(p.curves);
					}
					if(uNow(edge)) {
						result = ToCurvePath(paths);
					} else {
						result = ToPolyline(paths);
					}
					// A path that came out with fewer than two points is not written.
					if(result.Count >= 2) {
						GraphPathHelpers.SetPath(edge, result);
					}
				}
			}
		}

		/// <summary>
		/// Orders edges so that ports lying side by side on a node side follow the order of their
		/// turns; this decides which edge CreateCurves builds first. Each edge becomes a node of a
		/// helper graph, and each neighbor pair in a sorted side group becomes an edge weighted by
		/// the group size. The topological order numbers the edges; edges outside the helper graph
		/// keep int.MaxValue and go last. Skipped with under 500 ms left.
		/// </summary>
		private void SortByPortOrder(List<EdgeData> segments) {
			if(this.GetRemainingTime() < 500) {
				return;
			}
			IMapper<Edge, int> edgeOrder = Tb5.CreateEdgeDataMap<int>();
			IMapper<Node, SideInfo[]> nodeInfoMap = Tb5.CreateNodeDataMap<SideInfo[]>();
			YList<Node> partPoints = new YList<Node>();
			for(int i1 = 0; i1 < segments.Count; ++i1) {
				Edge k = segments[i1].GetEdge();
				CollectPortInfo(k, k.Source, true, partPoints, nodeInfoMap);
				CollectPortInfo(k, k.Target, false, partPoints, nodeInfoMap);
				edgeOrder[k] = int.MaxValue;
			}

			// No edge yielded a usable port, so the order stays as it is.
			if(partPoints.tRP == 0) {
				Tb5.DisposeDataMap(edgeOrder);
				Tb5.DisposeDataMap(nodeInfoMap);
				return;
			}

			LayoutGraph h = LayoutGraph.CreateStructureGraph();
			IMapper<Node, Edge> i = h.CreateNodeDataMap<Edge>();
			IMapper<Edge, double> j = h.CreateEdgeDataMap<double>();
			IMapper<Edge, Node> k1 = Tb5.CreateEdgeDataMap<Node>();

			foreach(Node l1 in partPoints) {
				SideInfo[] infos = nodeInfoMap[l1];
				for(int e = 0; e < infos.Length; ++e) {
					SideInfo o = infos[e];
					if(o != null) {
						Direction m1 = (Direction) e;
						AddOrderConstraints(o.first, h, i, k1, j, m1, true);
						AddOrderConstraints(o.second, h, i, k1, j, m1, false);
					}
				}
			}

			if(h.Edges.Count > 0) {
				// Cycles in the order constraints are broken by removing the edges chosen by
				// FeedbackEdgeSet.FindCycleEdgesGreedy, weighted by group size, before the topological sort.
				if(!LayoutGraphAlgorithms.IsAcyclic(h)) {
					IMapper<Edge, bool> partitions = h.CreateEdgeDataMap<bool>();
					FeedbackEdgeSet.FindCycleEdgesGreedy(h, partitions, j);
					foreach(Edge n0 in h.Edges) {
						if(partitions[n0]){
							h.Remove(n0);
						}
					}
					h.DisposeDataMap(partitions);
				}
				YList<Node> sorted = W3.TopologicalSorting.SortTopologically(h);
				int index = 0;
				foreach(Node a in sorted) {
					Edge d = i[a];
					edgeOrder[d] = index++;
				}
				segments.Sort((o1, o2) => W3.IEnumerableExtensions.Compare(edgeOrder[o1.GetEdge()], edgeOrder[o2.GetEdge()]));
			}
			h.DisposeDataMap(i);
			h.DisposeDataMap(j);
			Tb5.DisposeDataMap(edgeOrder);
			Tb5.DisposeDataMap(nodeInfoMap);
			Tb5.DisposeDataMap(k1);
		}

		/// <summary>
		/// Sorts a side group with ComparePortInfos and chains neighbors a→b. A group with fewer
		/// than two entries adds nothing, and an edge listed twice in a row gets no self-loop,
		/// because both entries map to the same helper node.
		/// </summary>
		private void AddOrderConstraints(ArrayList<PortInfo> container, LayoutGraph dummyGraph, IMapper<Node, Edge> edgeMapping, IMapper<Edge, Node> nodeMapping, IMapper<Edge, double> iLengths, Direction sortDir, bool pickFirst) {
			if(container == null || container.Size() < 2) {
				return;
			}
			container.StableSort(new Comparison<PortInfo>((e1, e2) => ComparePortInfos(e1, e2, sortDir, pickFirst)));
			for(int i = 1; i < container.Size(); i++) {
				PortInfo item1 = container.Get(i - 1);
				PortInfo item2 = container.Get(i);
				Node currentNode = GetOrCreateOrderNode(dummyGraph, item1.edge, edgeMapping, nodeMapping);
				Node headNode = GetOrCreateOrderNode(dummyGraph, item2.edge, edgeMapping, nodeMapping);
				if(currentNode != headNode) {
					Edge creationEdge = dummyGraph.CreateEdge(currentNode, headNode, null, RelativePosition.After, null, RelativePosition.After);
					iLengths[creationEdge] = container.Size();
				}
			}
		}

		/// <summary>
		/// Down sorts first groups by descending x and second groups by ascending x; Up does the
		/// reverse. Right sorts first groups by descending y and second groups by ascending y; any
		/// other direction does the reverse of Right.
		/// </summary>
		private static int ComparePortInfos(PortInfo e1, PortInfo e2, Direction direction, bool first) {
			if(Direction.Down == direction) {
				return (first ? -1 : 1) * W3.IEnumerableExtensions.Compare(e1.location.X, e2.location.X);
			}
			if(Direction.Up == direction) {
				return (first ? 1 : -1) * W3.IEnumerableExtensions.Compare(e1.location.X, e2.location.X);
			}
			if(Direction.Right == direction) {
				return (first ? -1 : 1) * W3.IEnumerableExtensions.Compare(e1.location.Y, e2.location.Y);
			}
			return (first ? 1 : -1) * W3.IEnumerableExtensions.Compare(e1.location.Y, e2.location.Y);
		}

		/// <summary>
		/// Gives one helper node per edge, created on first use and recorded in both maps.
		/// </summary>
		private Node GetOrCreateOrderNode(LayoutGraph a, Edge c, IMapper<Node, Edge> b, IMapper<Edge, Node> d) {
			Node n = d[c];
			if(n == null) {
				n = a.CreateNode((Node) null, (RectD?) null);
				b[n] = c;
				d[c] = n;
			}
			return n;
		}

		/// <summary>
		/// Files the edge's end at node under the side it leaves through, split into two groups by
		/// the way the path turns. For an axis-parallel first leg, the side is the leg's direction
		/// and the turn is read from the first later point off the leg's line (FindTurnPoint); such
		/// paths need three points. For a diagonal first leg, the side comes from the node border
		/// and the turn from the next point. Ends with no side or no turn are skipped, and a node's
		/// SideInfo array is created on first use.
		/// </summary>
		private void CollectPortInfo(Edge edge, Node node, bool sp, YList<Node> opartPoint, IMapper<Node, SideInfo[]> dummyMapper) {
			PointD[] keyPoints = GraphPathHelpers.GetPathPoints(edge);
			PointD nearest = sp ? keyPoints[0] : keyPoints[keyPoints.Length - 1];
			PointD anotherNear = sp ? keyPoints[1] : keyPoints[keyPoints.Length - 2];
			PointD icon;
			PointD? anchor;
			Direction? flowDir;
			if(dHB(nearest, anotherNear) || FHC(nearest, anotherNear)) {
				if(keyPoints.Length < 3) {
					return;
				}
				flowDir = this.GetDirection(nearest, anotherNear);
				anchor = this.FindTurnPoint(keyPoints, sp, flowDir);
				icon = anotherNear;
			} else {
				flowDir = this.GetFlowDirection(node, nearest, anotherNear);
				icon = nearest;
				anchor = anotherNear;
			}
			if(flowDir == null || anchor == null) {
				return;
			}
			if(dummyMapper[node] == null) {
				dummyMapper[node] = new SideInfo[4];
				opartPoint.Add(node);
			}
			SideInfo[] datas = dummyMapper[node];
			int side = (int) flowDir.Value;
			if(datas[side] == null) {
				datas[side] = new SideInfo();
			}
			PortInfo iinfo = new PortInfo(edge, nearest);
			// KPz.wO7 decides whether x or y coordinates compare the turn point with the reference
			// point. The other branch uses y and files its matching case in the second group
			// rather than the first.
			if(KPz.wO7(flowDir.Value)) {
				if(anchor.Value.X > icon.X && Direction.Down == flowDir || 
					anchor.Value.X < icon.X && Direction.Up == flowDir) {
					datas[side].AddFirst(iinfo);
				} else {
					datas[side].AddSecond(iinfo);
				}
			} else {
				if((anchor.Value.Y > icon.Y && Direction.Right == flowDir) || (anchor.Value.Y < icon.Y && Direction.Left == flowDir)) {
					datas[side].AddSecond(iinfo);
				} else {
					datas[side].AddFirst(iinfo);
				}
			}
		}

		/// <summary>
		/// Null when the next path point lies inside the node. Otherwise returns the side the end
		/// point sits on; an end point inside the node is first moved to where the ray toward the
		/// next point leaves the node.
		/// </summary>
		private Direction? GetFlowDirection(Node node, PointD source, PointD target) {
			if(RectangleOps.Contains(node.Layout.Bounds, target)) {
				return null;
			}

			NodeLayout geoD = node.Layout;
			Direction? flow = GetSide(geoD, source);
			if(!flow.HasValue) {
				PointD pt = GetBorderIntersection(geoD.X, geoD.Y,
					geoD.Width, geoD.Height, source.X, source.Y,
					target.X, target.Y);
				flow = GetSide(geoD, pt);
			}
			return flow;
		}

		/// <summary>
		/// Checks top, left, bottom, then right with 0.001 tolerance, so a corner resolves to the
		/// first match. For a node at (0,0) sized 100 by 50, (0,0) gives Up and (0,50) gives Left;
		/// a point inside gives null.
		/// </summary>
		private static Direction? GetSide(NodeLayout geoD, PointD pt) {
			if(pt.Y - 0.001 <= geoD.Y) {
				return Direction.Up;
			}
			if(pt.X - 0.001 <= geoD.X) {
				return Direction.Left;
			}
			if(pt.Y + 0.001 >= geoD.Y + geoD.Height) {
				return Direction.Down;
			}
			if(pt.X + 0.001 >= geoD.X + geoD.Width) {
				return Direction.Right;
			}
			return null;
		}

		/// <summary>
		/// Starting two points in from the chosen end, returns the first point whose lateral
		/// coordinate differs by more than 0.99 from the point next to that end. Null if the path
		/// never leaves that line or flow is null.
		/// </summary>
		private PointD? FindTurnPoint(PointD[] kp, bool sp, Direction? flow) {
			if(flow != null) {
				PointD reference = sp ? kp[1] : kp[kp.Length - 2];
				if(sp) {
					for(int i = 2; i < kp.Length; ++i) {
						PointD item = kp[i];
						if((KPz.wO7(flow.Value) && Math.Abs(item.X - reference.X) > 0.99) || (KPz.YOg(flow.Value) && Math.Abs(item.Y - reference.Y) > 0.99)) {
							return item;
						}
					}
					return null;
				}
				for(int i = kp.Length - 3; i >= 0; --i) {
					PointD item = kp[i];
					if((KPz.wO7(flow.Value) && Math.Abs(item.X - reference.X) > 0.99) || (KPz.YOg(flow.Value) && Math.Abs(item.Y - reference.Y) > 0.99)) {
						return item;
					}
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Runs one pass for a single edge, otherwise up to five, stopping early when time runs
		/// out. Each pass tries every edge once and writes back the paths that changed.
		/// </summary>
		private void StraightenPaths(List<EdgeData> indexedTracks) {
			int minP = indexedTracks.Count == 1 ? 1 : 5;
			int pos = 0;
			while(this.HasTimeLeft() && pos++ < minP) {
				for(int i = 0; i < indexedTracks.Count; ++i) {
					Edge edge = indexedTracks[i].GetEdge();
					YList<PointD> path = GraphPathHelpers.GetPathList(edge);
					if(this.RemoveObsoleteBends(edge, path, this.GetForcedBends(edge))) {
						GraphPathHelpers.SetPath(edge, path);
					}
				}
			}
		}

		/// <summary>
		/// Collects the free ends: those not fixed in EdgeData that HasFreePort allows to move.
		/// RelocatePorts then moves each to the border point on the line from the node center to
		/// the far end of its end leg. The loop runs once when fewer than two ends qualify,
		/// otherwise up to five times, and stops when both lists are empty.
		/// </summary>
		private void ImprovePortLocations(List<EdgeData> datas) {
			if(!HasTimeLeft()) {
				return;
			}

			IMapper<Edge, object> sourceLinkGroupId = Tb5.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
			IMapper<Edge, object> sourcePortGroupId = Tb5.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
			IMapper<Edge, object> targetLinkGroupId = Tb5.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
			IMapper<Edge, object> targetPortGroupId = Tb5.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
			List<Edge> problems = new List<Edge>();
			List<Edge> orthogonalEndDir = new List<Edge>();
			for(int i = datas.Count - 1; i >= 0; --i) {
				EdgeData d = datas[i];
				Edge c = d.GetEdge();
				if(!d.IsSourceFixed() &&
					HasFreePort(c, true, sourceLinkGroupId, targetLinkGroupId, sourcePortGroupId, targetPortGroupId)) {
					problems.Add(c);
				}

				if(!d.IsTargetFixed() &&
					HasFreePort(c, false, sourceLinkGroupId, targetLinkGroupId, sourcePortGroupId, targetPortGroupId)) {
					orthogonalEndDir.Add(c);
				}
			}

			int numP = 2 > (problems.Count + orthogonalEndDir.Count) ? 1 : 5;
			// Each round tries every remaining source end, then every remaining target end.
			for(int i = 0; i < numP && ((!CollectionOps.IsNullOrEmpty(problems) || !CollectionOps.IsNullOrEmpty(orthogonalEndDir))); i++) {
				this.RelocatePorts(problems, true);
				this.RelocatePorts(orthogonalEndDir, false);
			}
		}

		/// <summary>
		/// For each end, tries the border point where the ray from the node center toward the far
		/// end of the end segment leaves the node. The new end segment is tested against the
		/// obstacles near it and against the edge's own segments beyond its neighbor, which are
		/// marked m5AA so no extra margin applies. If nothing blocks it, the port and segment move
		/// and the edge is done. If the edge's own segment blocks it, the edge is dropped too; any
		/// other blocker keeps it for the next round. Example: node (0,0) sized 100 by 50 with far
		/// end (50,80) gives the new port (50,50).
		/// </summary>
		private void RelocatePorts(List<Edge> edges, bool flagS) {
			for(int i = 0; i < edges.Count; i++) {
				Edge e = edges[i];
				NodeLayout layout = (flagS ? e.Source : e.Target).Layout;
				PointD pt = new PointD(layout.X + layout.Width * 0.5,
					layout.Y + layout.Height * 0.5);
				PointD pNear;
				EdgeSubpath targetAtLayout;
				EdgeSubpath[] segments = edgeSegments[e.Index];
				if(flagS) {
					pNear = segments[0].i5AJ();
					targetAtLayout = segments[0];
				} else {
					pNear = segments[segments.Length - 1].Y5AD();
					targetAtLayout = segments[segments.Length - 1];
				}
				PointD pt1 = GetBorderIntersection(layout.X, layout.Y, layout.Width, layout.Height, pt.X, pt.Y, pNear.X, pNear.Y);
				ArrayList<SweepLineObstacle> items = zKo(new EdgeSubpath[]{targetAtLayout});
				// The own segments tested run from the third to the last for the source end, and
				// from the first to the third-last for the target end; this leaves out the moved
				// segment and its neighbor.
				int len = flagS ? segments.Length : segments.Length - 2;
				for(int startPosition = flagS ? 2 : 0; startPosition < len; ++startPosition) {
					segments[startPosition].t5Au = new PathAdjacency(false, true, false);
					items.Append(segments[startPosition]);
				}
				PointD ptA = flagS ? pt1 : pNear;
				PointD ptB = flagS ? pNear : pt1;
				SweepLineObstacle arrived = FindObstacle(e, ptA, ptB, items);
				if(arrived == null) {
					if(flagS) {
						e.SourcePortLocation = pt1;
					} else {
						e.TargetPortLocation = pt1;
					}
					targetAtLayout.b5Ar(ptA, ptB, targetAtLayout.EdgeThickness, targetAtLayout.SideSegmentNodeMargin);
					// i-- keeps the index on the next edge after the removal.
					edges.RemoveAt(i--);
				} else {
					EdgeSubpath seg = arrived as EdgeSubpath;
					if(seg != null && seg.k5Ai() == e) {
						edges.RemoveAt(i--);
					}
				}
			}
		}

		/// <summary>
		/// With port candidates, the end is free only if every candidate allows any side; an empty
		/// candidate list counts as free. Without candidates, an edge group id or a port group id
		/// at that end fixes it.
		/// </summary>
		private bool HasFreePort(Edge edge, bool flagS, IMapper<Edge, object> idPsLink, IMapper<Edge, object> idPeLink,
			IMapper<Edge, object> idPsPort, IMapper<Edge, object> idPePort) {
			EdgePortCandidates oS = flagS ? this.GetSourcePortCandidates(edge) : this.GetTargetPortCandidates(edge);
			if(oS != null) {
				foreach(LayoutPortCandidate cand in oS.portCandidates) {
					if(PortSides.Any != cand.Side) {
						return false;
					}
				}
				return true;
			}
			if(this.nNot(edge, flagS ? idPsLink : idPeLink, flagS) != null) {
				return false;
			}
			if(this.WNoh(edge, flagS ? idPsPort : idPePort, flagS) != null) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// If (anX, aY2) lies inside the rectangle, returns where the ray from it toward (b, c)
		/// leaves the rectangle; otherwise returns the point unchanged. Example: rectangle
		/// (0,0,100,50), start (50,25), toward (150,75): the gradient is 0.5 and y at x=100 is 50,
		/// within range, so the result is (100,50). A zero-length direction takes the first branch
		/// and returns the bottom point.
		/// </summary>
		private static PointD GetBorderIntersection(double aX, double aY, double aWidth, double aHeight, double anX, double aY2, double b, double c) {
			if((anX >= aX) && (aY2 >= aY) && (anX <= (aX + aWidth)) && (aY2 <= (aY + aHeight))) {
				/* Middle point is in the rectangle */

				/* Direction of the ray */
				double dX = b - anX;
				double dY = c - aY2;

				if(dX == 0) {

					if(dY < 0) {
						return new PointD(anX, aY);
					} else {
						return new PointD(anX, (aY + aHeight));
					}
				} else if(dY == 0) {

					if(dX < 0) {
						return new PointD(aX, aY2);
					} else {
						return new PointD((aX + aWidth), aY2);
					}
				} else {
					/* Gradient of the ray */
					double gradient = dY / dX;
					double backCalculatedY;

					if(dX > 0) {
						// y where the ray crosses the right side. A value above the top or below
						// the bottom means the ray leaves through that side instead.
						backCalculatedY = aY2 + (gradient * ((aX + aWidth) - anX));

						if(backCalculatedY < aY) {
							return new PointD((anX + ((aY - aY2) / gradient)), aY);
						}
						if(backCalculatedY <= (aY + aHeight)) {
							return new PointD((aX + aWidth), backCalculatedY);
						} else {
							return new PointD((anX + (((aY + aHeight) - aY2) / gradient)), (aY + aHeight));
						}
					} else {
						backCalculatedY = aY2 + (gradient * (aX - anX));

						if(backCalculatedY < aY) {
							return new PointD((anX + ((aY - aY2) / gradient)), aY);
						}
						if(backCalculatedY <= (aY + aHeight)) {
							return new PointD(aX, backCalculatedY);
						} else {
							return new PointD((anX + (((aY + aHeight) - aY2) / gradient)), (aY + aHeight));
						}
					}
				}
			} else {
				return new PointD(anX, aY2);
			}
		}

		/// <summary>
		/// For each axis-parallel leg, inserts in path order the forced points that lie strictly
		/// inside it. Points are sorted by distance from the leg's end, and each is inserted right
		/// after the leg's start, which reverses the order. Example: a leg from x=100 to x=0 with
		/// forced 20 and 60 sorts as 20, 60 and becomes 100, 60, 20, 0. New points sit before the
		/// current cell, so the walk never revisits them.
		/// </summary>
		private void InsertForcedBends(YList<PointD> edgePath, ISet<PointD> vP1) {
			ListCell<PointD> cell = edgePath.FirstCell;
			while(cell != null) {
				PointD pt1 = cell.Info;
				if(cell.Previous != null) {
					PointD pt2 = cell.Previous.Info;
					if(FHC(pt2, pt1) || dHB(pt2, pt1)) {
						YList<PointD> items = new YList<PointD>();
						foreach(PointD formerBendPosition in vP1) {
							if(IsOnSegment(pt2, pt1, formerBendPosition)) {
								items.Add(formerBendPosition);
							}
						}
						if(items.tRP != 0) {
							if(items.Count > 1) {
								bool horizontal = FHC(pt2, pt1);
								bool ascending = horizontal ? pt2.X > pt1.X : pt2.Y > pt1.Y;
								items.Sort((o1, o2) => {
									int sc = horizontal ? W3.IEnumerableExtensions.Compare(o1.X, o2.X) : W3.IEnumerableExtensions.Compare(o1.Y, o2.Y);
									return ascending ? sc : -sc;
								});
							}
							foreach(PointD point in items) {
								edgePath.InsertAfter(point, cell.Previous);
							}
						}
					}
				}
				cell = cell.Next;
			}
		}

		/// <summary>
		/// Requires the point strictly between the ends and within 0.99 of the leg's line. A leg
		/// short in both axes is treated as vertical; a diagonal leg gives false.
		/// </summary>
		private static bool IsOnSegment(PointD fP, PointD secP, PointD formerP) {
			if(dHB(fP, secP)) {
				double minVal = Math.Min(fP.Y, secP.Y);
				double maxVal = Math.Max(fP.Y, secP.Y);

				return dHB(fP, formerP) && (formerP.Y > minVal) && (formerP.Y < maxVal);
			}
			if(FHC(fP, secP)) {
				double minVal = Math.Min(fP.X, secP.X);
				double maxVal = Math.Max(fP.X, secP.X);

				return FHC(fP, formerP) && (formerP.X > minVal) && (formerP.X < maxVal);
			} else {
				return false;
			}
		}

		/// <summary>
		/// True when the x coordinates differ by under 0.99, that is, the points lie on one
		/// vertical line within tolerance: (10,0) and (10.5,80) pass.
		/// </summary>
		protected internal static bool dHB(PointD fP, PointD secP) {
			return Math.Abs(fP.X - secP.X) < 0.99;
		}

		/// <summary>
		/// The same test on y, for points on one horizontal line within tolerance.
		/// </summary>
		protected internal static bool FHC(PointD fP, PointD secP) {
			return Math.Abs(fP.Y - secP.Y) < 0.99;
		}

		/// <summary>
		/// Retries the edges whose curves were blocked by a routed edge and that have at least one
		/// retried curve. Up to four rounds alternate direction: the first and third walk from the
		/// last edge to the first, the second and fourth from the first to the last.
		/// </summary>
		private void RerouteBlockedEdges(List<EdgeData> infos) {
			YList<EdgeData> problems = new YList<EdgeData>();
			for(int i = 0; i < infos.Count; ++i) {
				EdgeData f = infos[i];
				if(!f.IsBlocked()) {
					continue;
				}
				int segments = GetMaxIterations(f.GetCurves());
				if(segments < 1) {
					continue;
				}
				f.SetIterations(segments);
				problems.Add(f);
			}
			int numP = 4;
			int pos = 0;
			while(problems.tRP != 0 && pos++ < numP) {
				this.RerouteEdges(problems, (pos % 2) != 0);
			}
		}

		/// <summary>
		/// For each edge, puts its straight segments back into the sweep graph (RestoreSegments)
		/// and builds the curves again against the others' current curves. next is taken before any
		/// removal so the walk can continue.
		/// </summary>
		private void RerouteEdges(YList<EdgeData> issues, bool flagS) {
			ListCell<EdgeData> cell = flagS ? issues.LastCell : issues.FirstCell;
			while(cell != null) {
				EdgeData l = cell.Info;
				ListCell<EdgeData> next = flagS ? cell.Previous : cell.Next;
				List<CurveGroup> list = l.GetCurves();
				Edge item1 = l.GetEdge();
				RestoreSegments(item1, list);
				List<CurveGroup> rep = CreateCurves(GraphPathHelpers.GetPathList(item1), GetForcedBends(item1), item1);
				l.SetCurves(rep);
				l.SetBlocked(hitRoutedEdge);
				int id = GetMaxIterations(rep);
				// The edge leaves the list once a run needs no retries and its count has dropped;
				// otherwise its count is updated for the next round.
				if(id < l.GetIterations() && id < 1) {
					issues.RemoveCell(cell);
				} else {
					l.SetIterations(id);
				}
				cell = next;
			}
		}

		/// <summary>
		/// At each corner pt1, between a leg of length d1 from pt2 and a leg of length d2 to pt, a
		/// leg of at least t that is more than l times the other gets a forced point. The point
		/// lies min(half that leg, l times the other leg) from the corner. Example with l 2, t 200:
		/// d1 300 and d2 50 give d3 = min(0.5, 100/300), a point 100 from the corner on the first
		/// leg. Collinear triples (to three decimals) are skipped, and with smoothing on a leg is
		/// not split when the leg beyond it is parallel to the short leg.
		/// </summary>
		private void SplitLongSegments(Edge e, YList<PointD> li, double l, double t) {
			bool smooth = tNoU(e) > 0;
			ListCell<PointD> start = li.FirstCell;
			while(start != null) {
				PointD pt = start.Info;
				if(start.Previous != null && start.Previous.Previous != null) {
					PointD pt1 = start.Previous.Info;
					PointD pt2 = start.Previous.Previous.Info;
					if(!AreCollinear(pt2, pt1, pt, 3)) {
						double d1 = pt2.DistanceTo(pt1);
						double d2 = pt1.DistanceTo(pt);
						if(d1 >= t && d1 > (d2 * l)) {
							PointD? before = start.Previous.Previous.Previous == null ? (PointD?) null : start.Previous.Previous.Previous.Info;
							if(!smooth || before == null || !AreParallel(before.Value, pt2, pt1, pt)) {
								double d3 = Math.Min(0.5, d2 * l / d1);
								PointD middle = new PointD(pt2.X * d3 + (1 - d3) * pt1.X,
									pt2.Y * d3 + (1 - d3) * pt1.Y);
								this.yHK(e, middle);
								li.InsertAfter(middle, start.Previous.Previous);
							}
						} else if(d2 >= t && (d1 * l) < d2) {
							PointD? after = start.Next != null ?
								start.Next.Info : (PointD?) null;
							if(!smooth || after == null || !AreParallel(pt2, pt1, pt, after.Value)) {
								double d4 = Math.Min(0.5, d1 * l / d2);
								PointD middle = new PointD(pt.X * d4 + (1 - d4) * pt1.X,
									pt.Y * d4 + (1 - d4) * pt1.Y);
								this.yHK(e, middle);
								li.InsertBefore(middle, start);
							}
						}
					}
				}
				start = start.Next;
			}
		}

		/// <summary>
		/// Zero for an empty list.
		/// </summary>
		private static int GetMaxIterations(List<CurveGroup> data) {
			int max = 0;
			foreach(CurveGroup inter in data) {
				max = Math.Max(inter.iterations, max);
			}
			return max;
		}

		private RectD GetMarginBounds(Node node) {
			InsetsD accessor = this.GetNodeMargins(node);
			return new RectD(node.Layout.X - accessor.Left, node.Layout.Y - accessor.Top, node.Layout.Width + accessor.Left + accessor.Right,
				node.Layout.Height + accessor.Top + accessor.Bottom);
		}

		/// <summary>
		/// Empty insets when there is no margin mapper or no value for the node.
		/// </summary>
		[NotNull]
		private InsetsD GetNodeMargins(Node a) {
			InsetsD? result = nodeMargins?[a];
			return result ?? InsetsD.Empty;
		}

		[CanBeNull]
		protected virtual EQJ[] MNoa(Node node) {
			return this.nodeLabels?[node];
		}

		[CanBeNull]
		protected virtual EQJ[] MNoa(Edge edge) {
			return this.xbA?[edge];
		}

		/// <summary>
		/// Slides a window pt1..pt4 along the path and removes pt2 when all of these hold: the
		/// turns at pt2 and pt3 go opposite ways (a stair step); none of pt1..pt3 is forced; the
		/// path does not turn sharply at pt1; the triangle pt1-pt2-pt3 stays off other nodes'
		/// margin boxes; and the line pt1→pt3 hits nothing near the two segments. Needs at least
		/// four points.
		/// </summary>
		private bool RemoveObsoleteBends(Edge c, YList<PointD> li, ISet<PointD> formerForced) {
			if(li.Count < 4) {
				return false;
			}
			ListCell<PointD> cell1 = li.FirstCell;
			ListCell<PointD> cell2 = cell1.Next;
			ListCell<PointD> cell3 = cell2.Next;
			ListCell<PointD> cell4 = cell3.Next;

			bool changed = false;
			// first and second index the segments pt1→pt2 and pt2→pt3. A merge removes one entry
			// at the same place from both the path and edgeSegments, so the indices stay aligned.
			int first = 0;
			int second = 1;
			while(cell4 != null) {
				PointD pt1 = cell1.Info;
				PointD pt2 = cell2.Info;
				PointD pt3 = cell3.Info;
				PointD pt4 = cell4.Info;

				bool checkedForces = formerForced == null || (!(formerForced.Contains(pt1) ||
					formerForced.Contains(pt2) || formerForced.Contains(pt3)));
				if(checkedForces && !HasSharpTurn(cell1.Previous, pt1, pt3)) {
					EdgeSubpath seg1 = this.kHa(c, first);
					EdgeSubpath seg2 = this.kHa(c, second);
					if(pKX(pt1, pt2, pt2, pt3) != pKX(pt2, pt3, pt3, pt4) &&
						!this.OverlapsNode(c, pt1, pt2, pt3)) {
						ArrayList<SweepLineObstacle> obs = this.zKo(new EdgeSubpath[]{seg1, seg2});
						if(this.FindObstacle(c, pt1, pt3, obs) == null) {
							li.RemoveCell(cell2);
							EdgeSubpath seg = new EdgeSubpath(c, pt1, pt3, seg1.I5AU(), seg1.V5AH());
							this.MergeSegments(c, seg1, seg2, seg);
							changed = true;
						}
					}
				}
				cell1 = cell1.Next;
				cell2 = cell1.Next;
				cell3 = cell2.Next;
				cell4 = cell3?.Next;
				first++;
				second++;
			}
			return changed;
		}

		/// <summary>
		/// True when the cross product of the two directions is positive: (1,0) then (0,1) gives 1.
		/// Parallel pairs, or pairs turning the other way, give false.
		/// </summary>
		internal static bool pKX(PointD fsP, PointD pt2, PointD thP, PointD pt4) {
			double teta1 = (pt2.X - fsP.X);
			double teta2 = (pt2.Y - fsP.Y);
			double teta3 = (pt4.X - thP.X);
			double teta4 = (pt4.Y - thP.Y);

			double sc = teta1 * teta4 - teta2 * teta3;
			return (sc > 0);
		}

		/// <summary>
		/// Checks the triangle against every node except the edge's own ends, using each node's
		/// margin box.
		/// </summary>
		private bool OverlapsNode(Edge c, PointD zi, PointD fsP, PointD thP) {
			bool hasOverlapping = false;

			double minX = Math.Min(zi.X, Math.Min(fsP.X, thP.X));
			double minY = Math.Min(zi.Y, Math.Min(fsP.Y, thP.Y));
			double maxX = Math.Max(zi.X, Math.Max(fsP.X, thP.X));
			double maxY = Math.Max(zi.Y, Math.Max(fsP.Y, thP.Y));
			RectD bBox = new RectD(minX, minY, maxX - minX, maxY - minY);

			foreach(Node n in Tb5.Nodes) {
				if(n == c.Source || n == c.Target) {
					continue;
				}
				if(TriangleIntersects(zi, fsP, thP, bBox, GetMarginBounds(n))) {
					hasOverlapping = true;
					break;
				}
			}
			return hasOverlapping;
		}

		/// <summary>
		/// After a bounding-box test, returns true when a corner of the triangle lies in the box or
		/// a triangle side crosses it. Otherwise the box can only overlap by lying inside the
		/// triangle, which the barycentric coordinates of its top-left corner decide.
		/// </summary>
		private static bool TriangleIntersects(PointD cp, PointD fsP, PointD thP, RectD bBox, RectD obj) {
			//check, whether the bounding box of the three points intersects the bb of the object
			if(!RectangleOps.Overlaps(obj,bBox)) {
				return false;
			}
				
			bool p = RectangleOps.Contains(obj, cp) || RectangleOps.Contains(obj, fsP) || RectangleOps.Contains(obj, thP)
					|| LineSegment.BoxIntersectsSegment(obj, cp, fsP)
					|| LineSegment.BoxIntersectsSegment(obj, fsP, thP)
					|| LineSegment.BoxIntersectsSegment(obj, thP, cp);
			if(p) {
				return true;
			}

			double d0x = fsP.X - cp.X;
			double d0y = fsP.Y - cp.Y;
			double d1x = thP.X - cp.X;
			double d1y = thP.Y - cp.Y;
			double d2x = obj.X - cp.X;
			double d2y = obj.Y - cp.Y;
			double d00 = Dot(d0x, d0y, d0x, d0y);
			double d01 = Dot(d0x, d0y, d1x, d1y);
			double d02 = Dot(d0x, d0y, d2x, d2y);
			double d11 = Dot(d1x, d1y,d1x,d1y);
			double d12 = Dot(d1x, d1y, d2x, d2y);

			double mit = 1 / (d00 * d11 - d01 * d01);
			double cf = (d11 * d02 - d01 * d12) * mit;
			double ebt = (d00 * d12 - d01 * d02) * mit;
			return (cf >= 0) && (ebt >= 0) && (cf + ebt < 1);
		}

		private static double Dot(double dx, double dy, double dx1, double dy1) {
			return dx * dx1 + dy * dy1;
		}

		/// <summary>
		/// Returns false when there is no previous point (path start). Otherwise an angle below π/2
		/// or above 3π/2 between the two vectors through sP counts as sharp.
		/// </summary>
		private static bool HasSharpTurn(ListCell<PointD> f, PointD sP, PointD thP) {
			PointD? refPoint = f?.Info;
			if(refPoint != null) {
				MutableVector2D g = new MutableVector2D(refPoint.Value, sP);
				MutableVector2D n = new MutableVector2D(thP, sP);
				double a = MutableVector2D.AngleBetween(g, n);
				return a < (Math.PI * 0.5) || a > (Math.PI * 3 / 2);
			}
			return false;
		}

		/// <summary>
		/// Builds the curve groups for one edge from its current path, which needs at least three
		/// points, walking corner by corner. iteration indexes the leg into the corner and num the
		/// leg out. A forced corner stays sharp. With smoothing, a two-corner step may become one
		/// curve (CreateDoubleBendCurve). Otherwise each corner gets a curve whose reach along its
		/// legs shrinks until it clears the obstacles from zKo. A corner still blocked after 14
		/// tries stays sharp with retry count 14, so the edge qualifies for rerouting.
		/// </summary>
		private List<CurveGroup> CreateCurves(YList<PointD> edgePath, ISet<PointD> forced, Edge edge) {
			List<CurveGroup> result = new List<CurveGroup>();
			bool smooth = this.tNoU(edge) > 0;
			this.hitRoutedEdge = false;
			ListCell<PointD> point1 = edgePath.FirstCell;
			ListCell<PointD> point2 = point1.Next;
			ListCell<PointD> point3 = point2.Next;
			double shrinkFactor = 0.8;
			double strongShrinkFactor = 0.5;
			// Retry schedule: d starts at 0.5, so the curve begins halfway along each leg, and
			// shrinks by 0.8 for the first ten tries and by 0.5 after that. If forced ends were
			// respected, the step after four shrinks drops them and restarts at 0.5. Legs of 100
			// give a curve reaching 50, then 40, then 32 from the corner.
			int forcedAttempts = 4;
			int maxIteration = 10 + forcedAttempts;
			int iteration = 0;
			int num = 1;
			while(point3 != null) {
				PointD i1 = point1.Info;
				PointD i2 = point2.Info;
				PointD i3 = point3.Info;
				EdgeSubpath r1 = this.kHa(edge, iteration);
				EdgeSubpath r2 = this.kHa(edge, num);
				if(forced != null && forced.Contains(i2)) {
					AddStraightCurve(edge, i1, i2, r1, result, 0);
				} else {
					// l[0] counts the shrink steps of CreateDoubleBendCurve, failed ones included,
					// and is added to the retry count of the single-corner curve.
					int[] l = new int[1];
					bool doubleBend = false;
					if(smooth && edge.SelfLoop == false && point3.Next != null) {
						if(forced == null || !forced.Contains(i3)) {
							PointD aim = (result.Count == 0) ? i1 :
								result[result.Count - 1].GetEnd();
							PointD i5 = point3.Next.Info;
							EdgeSubpath a = this.kHa(edge, num + 1);
							CurveGroup med = this.CreateDoubleBendCurve(edge, aim, i2, i3, i5, r1, r2, a, l);
							if(med != null) {
								result.Add(med);
								// One extra step here; the shared step at the end of the loop
								// makes it two, so both corners of the step are consumed.
								point1 = point1.Next;
								point2 = point2.Next;
								point3 = point3.Next;
								iteration++;
								num++;
								doubleBend = true;
							}
						}
					}
					if(!doubleBend) {
						ArrayList<SweepLineObstacle> p0 = zKo(new EdgeSubpath[]{r1, r2});
						double d = 0.5;
						int ite = 0;
						// Forced end points stay curve ends only when bNon holds and i1 or i3 is
						// forced.
						bool respectForced = this.bNon(edge) && forced != null && (forced.Contains(i1) || forced.Contains(i3));
						CubicBezierCurve replacement = CreateCurve(d, i1, i2, i3, forced, respectForced);
						bool problem = false;

						while(this.Collides(edge, replacement, p0)) {
							if(ite == maxIteration) {
								problem = true;
								break;
							}
							if(ite == forcedAttempts & respectForced) {
								respectForced = false;
								d = 0.5;
							} else {
								d *= ite < 10 ? shrinkFactor : strongShrinkFactor;
							}
							ite++;
							replacement = CreateCurve(d, i1, i2, i3, forced, respectForced);
						}

						if(problem) {
							AddStraightCurve(edge, i1, i2, r1, result, maxIteration);
						} else {
							CurveGroup nip = new CurveGroup(r1, r2);
							PointD f1 = replacement.GxE(0);
							// At the first corner, a straight lead-in from the path start is added
							// when the curve does not start there. At later corners, a straight
							// bridge from the previous piece's end is added when there is a gap.
							if(point1.Previous == null && f1.DistanceTo(edgePath.First) > 0.001) {
								CurveSegment pre = new CurveSegment(edge, CreateLine(edgePath.First, f1), r1);
								nip.Add(pre, 0);
							} else if(result.Count > 0) {
								PointD f2 = result[result.Count - 1].GetEnd();
								if(f2.DistanceTo(f1) >= 0.001) {
									CurveSegment def = new CurveSegment(edge, CreateLine(f2, f1), r1);
									nip.Add(def, 0);
								}
							}
							nip.Add(new CurveSegment(edge, replacement, r1, r2),
								ite + l[0]);
							result.Add(nip);
						}
					}
				}
				point1 = point2;
				point2 = point3;
				point3 = point3.Next;
				iteration++;
				num++;
			}
			// A straight lead-out to the path end closes the last group. Its segment is added to
			// that group's originals unless it is already last, so RestoreSegments can bring it
			// back.
			PointD start = result[result.Count - 1].GetEnd();
			PointD end = edgePath.Last;
			if(start.DistanceTo(end) > 0.001) {
				CurveGroup lef = result[result.Count - 1];
				EdgeSubpath v = this.kHa(edge,iteration);
				CurveSegment ser = new CurveSegment(edge, CreateLine(start, end), v);
				lef.Add(ser, 0);
				if(!ReferenceEquals(lef.originals[lef.originals.Count - 1], v)) {
					lef.originals.Add(v);
				}
			}
			// The new pieces replace the straight segments only now, so every kHa call above read
			// the straight ones.
			foreach(CurveGroup cage in result) {
				ReplaceSegments(edge, cage.curves);
			}
			return result;
		}

		/// <summary>
		/// Adds a straight piece from the previous piece's end (or v0 for the first piece) to v1,
		/// standing in for seg, with retry count d.
		/// </summary>
		private void AddStraightCurve(Edge e, PointD v0, PointD v1, EdgeSubpath seg, List<CurveGroup> re, int d) {
			CurveGroup inter = new CurveGroup(seg, null);
			PointD fo = CollectionOps.IsNullOrEmpty(re) ? v0 : re[re.Count - 1].GetEnd();
			CurveSegment r = new CurveSegment(e, CreateLine(fo, v1), seg);
			inter.Add(r, d);
			re.Add(inter);
		}

		/// <summary>
		/// Measures the angle of each direction, MutableVector2D(v1, v2) and MutableVector2D(vt,
		/// vs), to the unit normal of the first. The directions count as parallel when the two
		/// angles differ by under 0.001.
		/// </summary>
		private static bool AreParallel(PointD v1, PointD v2, PointD vs, PointD vt) {
			MutableVector2D direction1 = new MutableVector2D(v1, v2);
			MutableVector2D direction2 = new MutableVector2D(vt, vs);
			MutableVector2D baseReference = MutableVector2D.UnitNormal(direction1);
			double dev1 = MutableVector2D.AngleBetween(direction1, baseReference);
			double dev2 = MutableVector2D.AngleBetween(direction2, baseReference);
			return Math.Abs(dev1 - dev2) < 0.001;
		}

		/// <summary>
		/// Replaces corners v1 and v2 of a step with one cubic from ref1 to ref2. Returns null when
		/// the outer legs are not parallel or no try is collision-free. In both branches adj =
		/// min(|v0v1|, |v2v5|/2), and tNoU blends the curve ends between the outer points and the
		/// points moved adj off the corners. The control arms start at max(adj + 15, a third of
		/// v1→v2) and shrink by 0.8 while above adj, each shrink counted in i[0]: adj 20 and v1→v2
		/// of 90 try 35, 28 and 22.4.
		/// </summary>
		private CurveGroup CreateDoubleBendCurve(Edge c, PointD v0, PointD v1, PointD v2, PointD v5, EdgeSubpath r1, EdgeSubpath r2, EdgeSubpath r3, int[] i) {
			if(!AreParallel(v0, v1, v2, v5)) {
				return null;
			}
			MutableVector2D dir1 = new MutableVector2D(v0, v1);
			MutableVector2D dir2 = new MutableVector2D(v5, v2);
			ArrayList<SweepLineObstacle> obs = zKo(new EdgeSubpath[]{r1, r2, r3});
			double rel1 = dir1.Length();
			double rel2 = dir2.Length();
			double adj;
			if(rel1 < rel2) {
				adj = Math.Min(rel1, rel2 * 0.5);
			} else {
				adj = rel2 * 0.5;
			}
			dir1.Normalize();
			dir1.Scale(adj);
			dir2.Normalize();
			dir2.Scale(adj);
			PointD np1 = MutableVector2D.MovePoint(v1, dir1);
			PointD np2 = MutableVector2D.MovePoint(v2, dir2);

			double nip1 = this.tNoU(c);
			PointD ref1 = new PointD(v0.X * (1 - nip1) + np1.X * nip1, v0.Y * (1 - nip1) + np1.Y * nip1);
			PointD refMid = PointD.MidPoint(v2, v5);
			PointD ref2 = new PointD(refMid.X * (1 - nip1) + np2.X * nip1, refMid.Y * (1 - nip1) + np2.Y * nip1);
			double distMid = v1.DistanceTo(v2);
			CurveGroup inter = new CurveGroup(r1, r2, r3);

			dir1.Scale(-1);
			dir2.Scale(-1);
			double limit = Math.Max(adj + 15, distMid * 0.33);
			while(limit > adj) {
				dir1.Normalize();
				dir1.Scale(limit);
				dir2.Normalize();
				dir2.Scale(limit);
				PointD mid1 = MutableVector2D.MovePoint(np1, dir1);
				PointD mid2 = MutableVector2D.MovePoint(np2, dir2);
				CubicBezierCurve sec = new CubicBezierCurve(new PointD[]{ref1, mid1, mid2, ref2});
				if(!this.Collides(c, sec, obs)) {
					if(v0.DistanceTo(ref1) > 0.001) {
						CurveSegment pre = new CurveSegment(c, CreateLine(v0, ref1), r1);
						inter.Add(pre, i[0]);
					}
					inter.Add(new CurveSegment(c, sec, r1, r2, r3), i[0]);
					break;
				}
				limit *= 0.8;
				i[0]++;
			}
			return (CollectionOps.IsNullOrEmpty(inter.curves) == false) ? inter : null;
		}

		public bool tKY(Edge edge) {
			return routedEdges.JYr(edge);
		}

		/// <summary>
		/// Returns at the first obstacle that reports a hit and sets hitRoutedEdge when that hit is
		/// a segment of a routed edge. The adjacency zKo stored on each obstacle selects its
		/// margins.
		/// </summary>
		private bool Collides(Edge c, CubicBezierCurve p, ArrayList<SweepLineObstacle> c2) {
			double thickness = LNoS(c);
			double margin = xNoQ(c);
			for(int i = 0; i < c2.Size(); i++) {
				SweepLineObstacle t = c2.Get(i);
				if(t.QNJo(c, thickness, margin, p, t.t5Au)) {
					if(!hitRoutedEdge && t.dNJr() == 5) {
						Edge ed2 = ((EdgeSubpath) t).k5Ai();
						if(tKY(ed2)) {
							if(rNoJ(c)) {
								hitRoutedEdge = true;
							}
						}
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Straight-line counterpart of Collides: returns the blocker instead of a flag and leaves
		/// hitRoutedEdge unchanged.
		/// </summary>
		private SweepLineObstacle FindObstacle(Edge c, PointD zi, PointD thP, ArrayList<SweepLineObstacle> cd) {
			double thres = LNoS(c);
			double xbw = xNoQ(c);
			for(int i = 0; i < cd.Size(); i++) {
				SweepLineObstacle t = cd.Get(i);
				if(t.QNJo(c, thres, xbw, zi, thP, t.t5Au)) {
					return t;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Uses only begin objects, so each obstacle enters the overlap sweep once.
		/// </summary>
		private void CollectIntersections(ArrayList<SweepObject> sweepObjects) {
			YList<IPlaneObject> c = new YList<IPlaneObject>();
			for(int i = 0; i < sweepObjects.Size(); i++) {
				SweepObject so = sweepObjects.Get(i);
				if(so.isBegin) {
					c.Add(so.obstacle);
				}
			}
			OverlapSweep.ReportOverlaps(c, new IntersectionCollector(this));
		}

		/// <summary>
		/// Returns a sorted array containing the y positions of each layout grid row.
		/// </summary>
		protected virtual double[] UNo9() {
			if(obY == null) {
				return new double[0];
			}
			YList<LayoutGrid.Row> rows = obY.GetRows();
			// One more entry than there are rows: each row's top plus the bottom of the last row.
			// Rows at 0 (height 100) and 100 (height 50) give 0, 100, 150.
			double[] res = new double[rows.Count + 1];
			int i = 0;
			IForwardIterator<LayoutGrid.Row> enumL = rows.hRY();
			while(enumL.HasNext) {
				LayoutGrid.Row row = enumL.Next();
				res[i] = row.Position;
				if(i == rows.Count - 1) {
					res[i + 1] = row.Position + row.Height;
				}
				i++;
			}
			return res;
		}

		/// <summary>
		/// Returns a sorted array containing the x positions of each layout grid column.
		/// </summary>
		protected virtual double[] hNoc() {
			if(obY == null) {
				return new double[0];
			}
			YList<LayoutGrid.Column> columns = obY.GetColumns();
			// The same layout for columns: each left side plus the right side of the last column.
			double[] res = new double[columns.Count + 1];
			int i = 0;
			IForwardIterator<LayoutGrid.Column> enumL = columns.hRY();
			while(enumL.HasNext) {
				LayoutGrid.Column column = enumL.Next();
				res[i] = column.Position;
				if(i == columns.Count - 1) {
					res[i + 1] = column.Position + column.Width;
				}
				i++;
			}
			return res;
		}

		/// <summary>
		/// Builds the obstacle set and sweep graph from the current paths: nodes with their margin
		/// boxes, node labels outside the node, group padding strips, one EdgeSubpath per leg of
		/// every edge (routed or not), edge labels and grid lines. It then stores the adjacency of
		/// each overlapping pair that involves a segment and links overlapping obstacles in an x
		/// sweep and a y sweep. Finally it keeps one link per neighbor pair and drops the ignorable
		/// ones.
		/// </summary>
		internal void HKR() {
			gb1 = new I5EG();

			edgeSegments = new EdgeSubpath[Tb5.Edges.Count][];

			IMapper<Node, InsetsD?> nodeInsets = Tb5.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);

			ArrayList<SweepObject> sweepables = new ArrayList<SweepObject>();
			foreach(Node n in Tb5.Nodes) {
				RectD geomN = n.Layout.Bounds;

				// The node distance is at least maxEdgeDistance.
				double actNod = Math.Max(maxEdgeDistance, UNoi(n));
				i5A6 shape = new i5A6(n, GetNodeMargins(n), actNod);
				gb1.A5EQ(shape);
				AddSweepObjects(sweepables, shape);

				EQJ[] labels = MNoa(n);
				if(labels != null) {
					foreach(EQJ jqp in labels) {
						// Node label geometry is relative to the node center; labels that overlap
						// or touch the node are not obstacles.
						OrientedRectangle orientedRectangle = RectangleOps.Translated(jqp.DQa, geomN.X + geomN.Width * 0.5, geomN.Y + geomN.Height * 0.5);
						if(RectangleOps.OverlapsOrTouches(geomN, orientedRectangle.Bounds)) {
							continue;
						}
						LabelObstacle lab = new LabelObstacle(orientedRectangle, n, actNod);
						gb1.A5EQ(lab);
						AddSweepObjects(sweepables, lab);
					}
				}
				// Group padding is skipped when qNoH is true or the group has no inset value.
				if(!this.qNoH() && nodeInsets != null && Tb5.IsGroupNode(n) && nodeInsets[n] != null) {
					AddPaddingObstacles(n, geomN, nodeInsets, sweepables);
				}
			}

			foreach(Edge c in Tb5.Edges) {
				YList<PointD> li = GraphPathHelpers.GetPathList(c);
				int wh = 0;
				int index = c.Index;
				// Legs are stored in path order, so index k is the leg from point k to point k+1.
				edgeSegments[index] = new EdgeSubpath[li.Count - 1];
				PointD? previous = null;
				foreach(PointD n in li) {
					if(previous != null) {
						EdgeSubpath seg = new EdgeSubpath(c, previous.Value, n, LNoS(c), xNoQ(c));
						gb1.A5EQ(seg);
						edgeSegments[index][wh++] = seg;
						AddSweepObjects(sweepables, seg);
					}
					previous = n;
				}

				EQJ[] el = MNoa(c);
				if(el != null) {
					foreach(EQJ qon in el) {
						// Edge labels grow by maxEdgeDistance, not by the owning edge's own
						// distance.
						LabelObstacle jq = new LabelObstacle(
							new OrientedRectangle(qon.DQa),
							c, maxEdgeDistance);
						gb1.A5EQ(jq);
						AddSweepObjects(sweepables, jq);
					}
				}
			}

			double[] xs = hNoc();
			double[] ys = UNo9();
			// Grid lines span from the first to the last boundary, with thickness 1.
			if(xs.Length != 0 && ys.Length != 0) {
				double minX = xs[0];
				double maxX = xs[xs.Length - 1];
				double minY = ys[0];
				double maxY = ys[ys.Length - 1];
				foreach(double row in ys) {
					GridLine genL = new GridLine(new PointD(minX, row),
						new PointD(maxX, row), 1);
					gb1.A5EQ(genL);
					AddSweepObjects(sweepables, genL);
				}
				foreach(double cols in xs) {
					GridLine genL = new GridLine(new PointD(cols, minY),
						new PointD(cols, maxY), 1);
					gb1.A5EQ(genL);
					AddSweepObjects(sweepables, genL);
				}
			}
			CollectIntersections(sweepables);
			// Two calls: the first links by x extents and flips every object's axis, the second
			// links by y extents.
			Sweep(sweepables);
			Sweep(sweepables);

			// A pair may be linked once per sweep. The first link to a neighbor is kept unless
			// IsIgnorableEdge drops it, and every later link to that neighbor is removed. The
			// edges are copied first because removal changes the node's edge list.
			foreach(Node n in gb1.R5ED.Nodes) {
				FYu<Node> mbp = new FYu<Node>(n.Degree);
				foreach(Edge d1 in LinkedItemEnumerableExtensions.ToArray(n.Edges)) {
					Node n1 = d1.Opposite(n);
					if(!mbp.JYr(n1)) {
						mbp.hYP(n1);
						if(IsIgnorableEdge(d1)) {
							gb1.R5ED.Remove(d1);
						}
					} else {
						gb1.R5ED.Remove(d1);
					}
				}
			}
		}

		/// <summary>
		/// Adds one strip per positive inset, inside the group's bounds and shrunk by 0.5 at each
		/// edge. Example: a group at (0,0) sized 200 by 100 with left inset 20 gets (0.5, 0.5, 19,
		/// 99).
		/// </summary>
		private void AddPaddingObstacles(Node node1, RectD geom1, IMapper<Node, InsetsD?> nodeInsets, ArrayList<SweepObject> ssps) {
			InsetsD? insets = nodeInsets[node1];
			if(insets == null) {
				return;
			}
			if(insets.Value.Left > 0) {
				PaddingObstacle sw = new PaddingObstacle(new RectD(geom1.X + 0.5, geom1.Y + 0.5,
					insets.Value.Left - 1, geom1.Height - 1));
				gb1.A5EQ(sw);
				AddSweepObjects(ssps, sw);
			}
			if(insets.Value.Right > 0) {
				PaddingObstacle sw = new PaddingObstacle(new RectD(geom1.X + geom1.Width - insets.Value.Right + 0.5, geom1.Y + 0.5,
					insets.Value.Right - 1, geom1.Height - 1));
				gb1.A5EQ(sw);
				AddSweepObjects(ssps, sw);
			}
			if(insets.Value.Top > 0) {
				PaddingObstacle sw = new PaddingObstacle(new RectD(geom1.X + 0.5, geom1.Y + 0.5,
					geom1.Width - 1, insets.Value.Top - 1));
				gb1.A5EQ(sw);
				AddSweepObjects(ssps, sw);
			}
			if(insets.Value.Bottom > 0) {
				PaddingObstacle sw = new PaddingObstacle(new RectD(geom1.X + 0.5, geom1.Y + geom1.Height - insets.Value.Bottom+0.5,
					geom1.Width - 1, insets.Value.Bottom - 1));
				gb1.A5EQ(sw);
				AddSweepObjects(ssps, sw);
			}
		}

		/// <summary>
		/// The end object points to the begin object, which Sweep uses to drop both when the
		/// interval closes.
		/// </summary>
		private void AddSweepObjects(ArrayList<SweepObject> sp, SweepLineObstacle o) {
			SweepObject so = new SweepObject(o, null);
			sp.Append(so);
			SweepObject so2 = new SweepObject(o, so);
			sp.Append(so2);
		}

		/// <summary>
		/// Decides from the first obstacle of each sweep node. Links to grid lines are kept, and
		/// links without an edge segment are dropped. Two segments of one edge, or a segment and a
		/// label of its own edge, are dropped; every other link is kept.
		/// </summary>
		private bool IsIgnorableEdge(Edge e) {
			SweepLineObstacle obj1 = I5EG.K5Ei(e.Source).p5En.Get(0);
			SweepLineObstacle obj2 = I5EG.K5Ei(e.Target).p5En.Get(0);
			if(obj1.dNJr() == 6 || obj2.dNJr() == 6) {
				return false;
			}
			if(obj1.dNJr() != 5 && obj2.dNJr() != 5) {
				return true;
			}
			int stype = obj1.dNJr();
			EdgeSubpath os = (EdgeSubpath) ((stype == 5) ? obj1 : obj2);
			SweepLineObstacle other = (stype == 5) ? obj2 : obj1;
			if(other.dNJr() == 5) {
				Edge ose1 = os.k5Ai();
				Edge ose2 = ((EdgeSubpath)other).k5Ai();
				if(ReferenceEquals(ose1, ose2)) {
					return true;
				}
			} else if(other.dNJr() == 4) {
				LabelObstacle of = (LabelObstacle) other;
				if(ReferenceEquals(os.k5Ai(), of.GetOwner())) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Moves every sweep node of each replaced straight segment onto the curve segment standing
		/// in for it, then stores the curve segments as the edge's new edgeSegments entry. The
		/// straight segments keep their own S5AR lists, which RestoreSegments relies on.
		/// </summary>
		private void ReplaceSegments(Edge s, List<CurveSegment> ls) {
			int index;
			for(int i = 0; i < ls.Count; i++) {
				CurveSegment j = ls[i];
				foreach(EdgeSubpath t in j.replaced) {
					for(int k = 0; k < t.S5AR.Size(); k++) {
						SweepGraphNode wq = t.S5AR.Get(k);
						wq.p5En.RemoveItem(t);
						wq.p5En.Append(j);
						j.S5AR.Append(wq);
					}
				}
				j.replaced = null;
			}
			index = s.Index;
			edgeSegments[index] = new EdgeSubpath[ls.Count];

			for(int i = 0; i < edgeSegments[index].Length; ++i) {
				edgeSegments[index][i] = ls[i];
			}
		}

		/// <summary>
		/// Undoes ReplaceSegments: detaches the curve segments from all their sweep nodes,
		/// reattaches each original to the nodes in its S5AR, and rebuilds edgeSegments from the
		/// originals. An original shared by the end of one group and the start of the next is taken
		/// once.
		/// </summary>
		private void RestoreSegments(Edge edge, List<CurveGroup> li) {
			ArrayList<EdgeSubpath> b = new ArrayList<EdgeSubpath>();
			EdgeSubpath previous = null;
			for(int j = 0; j < li.Count; ++j) {
				CurveGroup inter = li[j];
				foreach(CurveSegment part in inter.curves) {
					for(int i = 0; i < part.S5AR.Size(); i++) {
						SweepGraphNode r = part.S5AR.Get(i);
						r.p5En.RemoveItem(part);
					}
					part.S5AR.ClearAll();
				}
				foreach(EdgeSubpath pattern in inter.originals) {
					if(previous == null || !ReferenceEquals(previous, pattern)) {
						b.Append(pattern);
						for(int i = 0; i < pattern.S5AR.Size(); i++) {
							SweepGraphNode r = pattern.S5AR.Get(i);
							r.p5En.Append(pattern);
						}
					}
				}
				previous = inter.originals[inter.originals.Count - 1];
			}
			edgeSegments[edge.Index] = b.p3v();
		}

		/// <summary>
		/// Puts seg3 where seg1 was and drops the seg2 entry after it, so seg2 must directly follow
		/// seg1. seg3 takes over the first sweep node of each.
		/// </summary>
		private void MergeSegments(Edge t, EdgeSubpath seg1, EdgeSubpath seg2, EdgeSubpath seg3) {
			int index0 = t.Index;
			EdgeSubpath[] oldTrack = edgeSegments[index0];
			EdgeSubpath[] newTrack = new EdgeSubpath[oldTrack.Length - 1];
			int pos = 0;
			int i = 0;
			while(i < oldTrack.Length) {
				EdgeSubpath item = oldTrack[i];
				if(ReferenceEquals(item, seg1)) {
					newTrack[pos] = seg3;
					i += 2;
					SweepGraphNode st = seg1.S5AR.Get(0);
					SweepGraphNode se = seg2.S5AR.Get(0);
					seg3.S5AR.Append(st);
					seg3.S5AR.Append(se);
					st.p5En.RemoveItem(seg1);
					se.p5En.RemoveItem(seg2);
					st.p5En.Append(seg3);
					se.p5En.Append(seg3);
				} else {
					newTrack[pos] = item;
					i++;
				}
				++pos;
			}
			edgeSegments[index0] = newTrack;
		}

		/// <summary>
		/// After sorting on the current axis, each end event links its obstacle to every obstacle
		/// still open in cur, then removes itself and its begin event. Begins sort before ends at
		/// the same coordinate, so touching extents count as overlapping. Pairs whose stored
		/// adjacency has l5Am are not linked.
		/// </summary>
		private void Sweep(ArrayList<SweepObject> sp) {
			sp.StableSort(new Comparison<SweepObject>(CompareSweepObjects));
			YList<SweepObject> cur = new YList<SweepObject>();
			for(int i = 0; i < sp.Size(); i++) {
				SweepObject so = sp.Get(i);
				cur.Add(so);
				if(!so.isBegin) {
					ConnectOverlapping(cur, so);
					so.mirrored = !so.mirrored;
					so.begin.mirrored = !so.begin.mirrored;
				}
			}
		}

		private static int CompareSweepObjects(SweepObject so1, SweepObject so2) {
			int sc = W3.IEnumerableExtensions.Compare(so1.isBegin ? so1.GetStart() : so1.GetEnd(), so2.isBegin ? so2.GetStart() : so2.GetEnd());
			if(sc != 0) {
				return sc;
			}
			return W3.IEnumerableExtensions.Compare(so1.isBegin ? 0 : 1, so2.isBegin ? 0 : 1);
		}

		/// <summary>
		/// Collects the obstacles near the given segments of one edge: every obstacle on a sweep
		/// node next to any sweep node of those segments, each visited once. It leaves out nodes
		/// the edge attaches to (IsAdjacentNode), edge segments when kNov is set, and obstacles
		/// whose combined adjacency has l5Am. Each kept obstacle gets that adjacency in t5Au for
		/// the test that follows.
		/// </summary>
		internal ArrayList<SweepLineObstacle> zKo(EdgeSubpath[] a) {
			// The initial capacity is a third of the sweep-graph node count.
			int fh = (int) (gb1.R5ED.Nodes.Count * 0.33);
			ArrayList<SweepLineObstacle> result = new ArrayList<SweepLineObstacle>(fh);
			FYu<SweepLineObstacle> visited = new FYu<SweepLineObstacle>(fh);
			Edge c = a[0].k5Ai();
			bool ignoreEdges = kNov(c, false);
			foreach(EdgeSubpath sweepableSegment in a) {
				for(int i = 0; i < sweepableSegment.S5AR.Size(); i++) {
					Node n = sweepableSegment.S5AR.Get(i).j5Ev;
					if(n == null || n.Degree == 0) {
						continue;
					}
					foreach(Edge edge in n.Edges) {
						SweepGraphNode info = I5EG.K5Ei(edge.Opposite(n));
						for(int j = 0; j < info.p5En.Size(); j++) {
							SweepLineObstacle nei = info.p5En.Get(j);
							if(visited.JYr(nei) || IsIgnoredSegment(nei, ignoreEdges)) {
								continue;
							}
							visited.hYP(nei);
							// A node the edge attaches to is marked visited before this check, so
							// it is skipped for every segment.
							if(this.IsAdjacentNode(nei, a)) {
								continue;
							}
							PathAdjacency rep = new PathAdjacency();
							foreach(EdgeSubpath a2 in a) {
								PathAdjacency cod = a2.o5AY(nei);
								rep.b5AL(cod);
								// Stops combining once l5Am is set, since that flag alone excludes
								// the obstacle.
								if(rep.l5Am) {
									break;
								}
							}
							if(!rep.l5Am) {
								result.Append(nei);
								nei.t5Au = rep;
							}
						}
					}
				}
			}
			return result;
		}

		private static bool IsIgnoredSegment(SweepLineObstacle a, bool flagS) {
			return flagS && a.dNJr() == 5;
		}

		private bool IsAdjacentNode(SweepLineObstacle actS, EdgeSubpath[] a) {
			if(actS.dNJr() != 0) {
				return false;
			}
			i5A6 c2 = (i5A6) actS;
			return a.Any(s => lKi(s, c2, this.edgeSegments[s.k5Ai().Index]));
		}

		/// <summary>
		/// True when cs is the end leg of its edge at this node, or the leg after it when that leg
		/// is collinear with the end point. False when the edge's end point lies outside the node
		/// box, allowing 0.001. l must hold the edge's segments in order.
		/// </summary>
		internal static bool lKi(EdgeSubpath cs, i5A6 v, EdgeSubpath[] l) {
			Edge f = cs.k5Ai();
			Node a = v.b5AC();
			bool src = ReferenceEquals(f.Source, a);
			bool trg = ReferenceEquals(f.Target, a);
			if(src || trg) {
				int len = l.Length;
				if(src && IsOutside(l[0].Y5AD(), v)) {
					return false;
				}
				if(!src && IsOutside(l[len - 1].i5AJ(), v)) {
					return false;
				}
				if((src && ReferenceEquals(cs, l[0])) || (!src && ReferenceEquals(cs, l[len - 1]))) {
					return true;
				}
				if((src && ReferenceEquals(cs, l[1])) || (!src && ReferenceEquals(cs, l[len - 2]))) {
					PointD sp = src ? cs.i5AJ() : cs.Y5AD();
					PointD ep = src ? cs.Y5AD() : cs.i5AJ();
					PointD cp = src ? l[0].Y5AD() : l[len - 1].i5AJ();
					
					bool c = AreCollinear(sp, ep, cp, 2);
					return c;
				}
			}
			return false;
		}

		private static bool IsOutside(PointD p, i5A6 v) {
			RectD r = v.d5E5;
			return !W3.RectangleOps.Contains(r.X - 0.001, r.Y - 0.001, r.Width + 0.002, r.Height + 0.002, p.X, p.Y);
		}

		private void ConnectOverlapping(YList<SweepObject> cur, SweepObject so) {
			Node n1 = so.obstacle.S5AR.Get(0).j5Ev;
			ListCell<SweepObject> cell = cur.FirstCell;
			while(cell != null) {
				SweepObject so1 = cell.Info;
				// Removes the closing interval's own begin and end events; everything else left in
				// cur is still open.
				if(ReferenceEquals(so, so1) || ReferenceEquals(so.begin, so1)) {
					cur.RemoveCell(cell);
				} else if(!so1.obstacle.o5AY(so.obstacle).l5Am) {
					Node n2 = so1.obstacle.S5AR.Get(0).j5Ev;
					gb1.R5ED.CreateEdge(n1, n2, null, RelativePosition.After, null, RelativePosition.After);
				}
				cell = cell.Next;
			}
		}

		/// <summary>
		/// Grows the rectangle by md on every side; md 0 or less returns mc unchanged.
		/// (10,10,20,20) with md 2 gives (8,8,24,24).
		/// </summary>
		internal static RectD iKj(RectD mc, double md) {
			if(md <= 0) {
				return mc;
			}
			PointD nf = mc.GetTopLeft();
			return new RectD(nf.X - md, nf.Y - md, mc.Width + 2 * md, mc.Height + 2 * md);
		}

		/// <summary>
		/// Zero for crossing segments. Otherwise the smallest distance from any end point to the
		/// other segment, which is the segment-to-segment distance when they do not cross.
		/// </summary>
		internal static double PKw(
			double nh, double ie, double je, double aB, double cB, double dB, double eB, double fB) {
			if(GeometryUtilities.LinesIntersect(nh, ie, je, aB, cB, dB, eB, fB)) {
				return 0;
			}
			PointD bE = new PointD(nh, ie);
			PointD cE = new PointD(je, aB);
			PointD dE = new PointD(cB, dB);
			PointD eE = new PointD(eB, fB);
			return Math.Min(Math.Min(Math.Min(dE.DistanceToSegment(bE, cE), eE.DistanceToSegment(bE, cE)), bE.DistanceToSegment(dE, eE)), cE.DistanceToSegment(dE, eE));
		}

		/// <summary>
		/// Shifts every edge label's geometry by its source node's center.
		/// </summary>
		protected void dKJ() {
			foreach(Edge c in this.Tb5.Edges) {
				EQJ[] eL = this.MNoa(c);
				if(eL == null) {
					continue;
				}
				foreach(EQJ l in eL) {
					NodeLayout q = c.Source.Layout;
					l.DQa.MoveBy(q.X + q.Width * 0.5, q.Y + q.Height * 0.5);
				}
			}
		}

		/// <summary>
		/// For each edge label with positive size, picks the path leg it belongs to and adds forced
		/// bends that bracket the label along that leg.
		/// </summary>
		protected void cKT(YList<Edge> a) {
			foreach(Edge e in a) {
				EQJ[] dq = MNoa(e);
				if((dq == null) || dq.Length == 0) {
					continue;
				}
				LineSegment[] cR = GraphPathHelpers.GetPathSegments(e).ToArray();
				foreach(EQJ l in dq) {
					OrientedRectangle h = l.DQa;
					if(h.Height <= 0 || h.Width <= 0) {
						continue;
					}
					EdgeLabelPreferredPlacement aq = l.pQF;
					double aJ = aq.DistanceToEdge;
					double temp = Double.MaxValue;
					LineSegment j = null;
					// A leg that touches the label and contains its center wins at once when
					// on-edge placement is allowed. Otherwise the leg whose distance is nearest
					// the preferred distance is kept, unless a leg meets the side, angle, distance
					// and overlap preferences, which wins at once.
					foreach(LineSegment i in cR) {
						double d = GetDistance(h, i);
						if(d == 0 && aq.AllowsOnEdge() && i.Contains(h.Center, 1e-08)) {
							j = i;
							break;
						}
						double fd = Math.Abs(d - aJ);
						if(fd < temp) {
							temp = fd;
							j = i;
						}
						bool needSO = IsOnPreferredSide(l, i);
						bool needST = HasPreferredAngle(l, i);
						bool needST2 = HasPreferredDistance(l, i);
						bool needST3 = OverlapsSegment(l, i);

						if(needSO && needST && needST2 && needST3) {
							j = i;
							break;
						}
					}
					if(j != null) {
						PointD start = j.FirstEndPoint;
						PointD end = j.SecondEndPoint;
						RectD rect = l.DQa.Bounds;
						if(eKa(j) || xK9(j)) {

							double min;
							double max;
							double pmin;
							double pmax;
							if(xK9(j)) {
								min = start.X < end.X ? start.X : end.X;
								max = start.X < end.X ? end.X : start.X;
								pmin = rect.X;
								pmax = rect.X + rect.Width;


							} else {
								min = start.Y < end.Y ? start.Y : end.Y;
								max = start.Y < end.Y ? end.Y : start.Y;
								pmin = rect.Y;
								pmax = rect.Y + rect.Height;
							}

							double m1;
							double m2;
							double offset = 0.0;

							// Places the bends at the label's span clipped to the leg. Leg x
							// 0..100 with label 20..60 gives 20 and 60; label 80..130 gives 80 and
							// 100 - min(15, 30) = 85; a label beside the leg gives two bends at
							// the leg's middle.
							if(min < pmin && max > pmax) {
								m1 = pmin;
								m2 = pmax;
							} else if(min - offset < pmin && max + offset > pmin) {
								m1 = pmin;
								m2 = max - Math.Min(15.0, Math.Abs(max - pmax));
							} else if(min - offset < pmax && max + offset > pmax) {
								m1 = min + Math.Min(15.0, Math.Abs(min - pmin));
								m2 = pmax;
							} else {
								m1 = (min + max) * 0.5 - offset;
								m2 = (min + max) * 0.5 + offset;
							}

							if(xK9(j)) {
								yHK(e, new PointD(m1, start.Y));
								yHK(e, new PointD(m2, start.Y));
							} else {
								yHK(e, new PointD(start.X, m1));
								yHK(e, new PointD(start.X, m2));
							}

						} else {
							// For a diagonal leg, the projection of each label corner onto the leg
							// becomes a forced bend.
							PointD[] corners = RectangleOps.GetCorners(h);
							foreach(PointD corner in corners) {
								this.yHK(e, corner.GetProjectionOnSegment(start, end));
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Compares the label center with the leg according to the placement's side and side
		/// reference. With on-edge placement, the center must lie on an axis-parallel leg's line
		/// within 0.001; a diagonal leg passes only under relative placement.
		/// </summary>
		private bool IsOnPreferredSide(EQJ a, LineSegment b) {
			Direction kR = GetSegmentDirection(b);
			EdgeLabelPreferredPlacement aq = NormalizePlacement(a.pQF);
			double afZ = a.DQa.Center.X;
			double xc = a.DQa.Center.Y;
			double aj = b.FirstEndPoint.X;
			double xg = b.FirstEndPoint.Y;
			if(aq.AllowsOnEdge()) {
				if(eKa(b)) {
					return Math.Abs(aj - afZ) < 0.001;
				}
				if(xK9(b)) {
					return Math.Abs(xg - xc) < 0.001;
				}
			} else {
				bool xG = aq.AllowsRightOfEdge();
				if(aq.IsRelativeToEdgeFlow()) {
					if(kR.Equals(Direction.Right)) {
						return xG ? (xc > xg) : (xc < xg);
					}
					if(kR.Equals(Direction.Left)) {
						return xG ? (xc < xg) : (xc > xg);
					}
					if(kR.Equals(Direction.Up)) {
						return xG ? (afZ > aj) : (afZ < aj);
					}
					if(kR.Equals(Direction.Down)) {
						return xG ? (afZ < aj) : (afZ > aj);
					}
				} else if(aq.IsAbsoluteWithLeftAbove()) {
					if(eKa(b)) {
						return xG ? (afZ > aj) : (afZ < aj);
					}
					if(xK9(b)) {
						return xG ? (xc > xg) : (xc < xg);
					}
				} else if(aq.IsAbsoluteWithRightAbove()) {
					if(eKa(b)) {
						return xG ? (afZ > aj) : (afZ < aj);
					}
					if(xK9(b)) {
						return xG ? (xc < xg) : (xc > xg);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Compares the label's up vector with the direction the normalized placement expects on
		/// this leg.
		/// </summary>
		private bool HasPreferredAngle(EQJ a, LineSegment b) {
			MutableVector2D anglePos = EdgeLabelOrientationSupport.TransformToSegment(NormalizePlacement(a.pQF), GetSegmentDirection(b));
			return AreEqualDirections(anglePos, new MutableVector2D(a.DQa.UpX, a.DQa.UpY));
		}

		/// <summary>
		/// A preferred distance below zero is treated as zero; the tolerance is 0.001.
		/// </summary>
		private bool HasPreferredDistance(EQJ a, LineSegment b) {
			EdgeLabelPreferredPlacement aq = a.pQF;
			double aw = GetDistance(a.DQa, b);
			if(aq.AllowsOnEdge() && aw < 0.001) {
				return true;
			}
			double rel = aq.DistanceToEdge;
			if(rel < 0) {
				return Math.Abs(aw) < 0.001;
			}
			return Math.Abs(aw - rel) < 0.001;
		}

		/// <summary>
		/// Tests whether the label box and the leg box overlap on each axis. For a vertical leg
		/// only the y ranges count, and for a horizontal leg only the x ranges.
		/// </summary>
		private bool OverlapsSegment(EQJ a, LineSegment b) {
			RectD ayt = a.DQa.Bounds;
			RectD br = b.Bounds;
			bool stYt = ayt.Y < br.Y ? ayt.Y + ayt.Height >= br.Y : br.Y + br.Height > ayt.Y;
			bool lbYr = ayt.X < br.X ? ayt.X + ayt.Width >= br.X : br.X + br.Width > ayt.X;
			if(br.Width < 0.001) {
				return stYt;
			}
			if(br.Height < 0.001) {
				return lbYr;
			}
			return stYt && lbYr;
		}

		/// <summary>
		/// Copies the placement and collapses each set of choices to a single value by a fixed
		/// priority, so the checks above see one side and one position.
		/// </summary>
		private static EdgeLabelPreferredPlacement NormalizePlacement(EdgeLabelPreferredPlacement pT) {
			EdgeLabelPreferredPlacement p5 = new EdgeLabelPreferredPlacement(pT);
			if(pT.AllowsCenter()) {
				p5.PlacementAlongEdge = LabelAlongEdgePlacements.AtCenter;
			} else if(pT.AllowsSource()) {
				p5.PlacementAlongEdge = LabelAlongEdgePlacements.AtSourcePort;
			} else if(pT.AllowsTarget()) {
				p5.PlacementAlongEdge = LabelAlongEdgePlacements.AtTargetPort;
			} else if(pT.AllowsSourcePort()) {
				p5.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
			} else {
				p5.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
			}
			if(pT.AllowsOnEdge()) {
				p5.EdgeSide = LabelEdgeSides.OnEdge;
			} else if(pT.AllowsLeftOfEdge()) {
				p5.EdgeSide = LabelEdgeSides.LeftOfEdge;
			} else {
				p5.EdgeSide = LabelEdgeSides.RightOfEdge;
			}
			if(pT.IsRelativeToEdgeFlow()) {
				p5.SideReference = LabelSideReferences.RelativeToEdgeFlow;
			} else if(pT.IsAbsoluteWithLeftAbove()) {
				p5.SideReference = LabelSideReferences.AbsoluteWithLeftAbove;
			} else {
				p5.SideReference = LabelSideReferences.AbsoluteWithRightAbove;
			}
			p5.AngleReference = pT.AngleReference;
			p5.AngleRotationOnRightSide = pT.AngleRotationOnRightSide;
			p5.AddHalfRotationOnRightSide = pT.AddHalfRotationOnRightSide;
			return p5;
		}

		/// <summary>
		/// Normalizes both vectors in place, then compares their components within 0.001.
		/// </summary>
		private bool AreEqualDirections(MutableVector2D a, MutableVector2D b) {
			b.Normalize();
			a.Normalize();
			return (Math.Abs(a.GetX() - b.GetX()) < 0.001) && (Math.Abs(a.GetY() - b.GetY()) < 0.001);
		}

		/** Determines whether a line segment is vertical. This method takes floating point
		imprecision into account.
		@return <code>true</code> when the specified line segment is vertical.
		 */
		internal static bool eKa(LineSegment a) {
			return Math.Abs(a.FirstEndPoint.X - a.SecondEndPoint.X) < 0.001;
		}

		/** Determines whether a line segment is horizontal. This method takes floating point
		imprecision into account.
		@return <code>true</code> when the specified line segment is horizontal.
		 */
		internal static bool xK9(LineSegment a) {
			return Math.Abs(a.FirstEndPoint.Y - a.SecondEndPoint.Y) < 0.001;
		}

		private Direction GetSegmentDirection(LineSegment a) {
			PointD p1 = a.FirstEndPoint;
			PointD p2 = a.SecondEndPoint;
			return GetDirection(p1, p2);
		}

		/// <summary>
		/// A nearly vertical pair (dHB) gives Down when y grows, else Up, so two equal points give
		/// Up; any other pair gives Right when x grows, else Left.
		/// </summary>
		private Direction GetDirection(PointD p1, PointD p2) {
			if(dHB(p1, p2)) {
				return (p1.Y < p2.Y) ? Direction.Down : Direction.Up;
			}
			return (p1.X < p2.X) ? Direction.Right : Direction.Left;
		}

		/// <summary>
		/// Zero when the label crosses the leg; otherwise the smallest distance from a label corner
		/// to the infinite line through the leg.
		/// </summary>
		private double GetDistance(OrientedRectangle a, LineSegment b) {
			if(RectangleOps.IntersectsSegment(a,b,0)) {
				return 0d;
			}
			PointD[] corners = RectangleOps.GetCorners(a);
			return Math.Min(Math.Min(Math.Min(GetDistanceToLine(b, corners[0]), GetDistanceToLine(b, corners[1])), GetDistanceToLine(b, corners[2])), GetDistanceToLine(b, corners[3]));
		}

		/// <summary>
		/// Distance to the line, not to the segment: |b|² minus the squared projection, clamped at
		/// 0 against rounding. Leg (0,0)-(10,0) and point (3,4) give 25 - 9 = 16, so the distance
		/// is 4.
		/// </summary>
		private double GetDistanceToLine(LineSegment a, PointD b) {
			PointD fEndPoint = a.FirstEndPoint;
			PointD sEndPoint = a.SecondEndPoint;
			double aX = sEndPoint.X - fEndPoint.X;
			double aY = sEndPoint.Y - fEndPoint.Y;
			double bX = b.X - fEndPoint.X;
			double bY = b.Y - fEndPoint.Y;
			double c1 = bX * aX + bY * aY;
			double c2 = aX * aX + aY * aY;
			double b2 = (c1 * c1) / c2;
			double d = (bX * bX + bY * bY) - b2;
			if(d < 0) {
				d = 0;
			}
			return Math.Sqrt(d);
		}

		/// <summary>
		/// The group id of an edge end; null when there is no mapper.
		/// </summary>
		protected virtual object nNot(Edge key, IMapper<Edge, object> cache, bool side) {
			return cache?[key];
		}

		protected virtual object WNoh(Edge e, IMapper<Edge, object> cache, bool side) {
			return cache?[e];
		}

		/// <summary>
		/// Builds an EdgeLine per leg for edges with a source or target group id, then finds
		/// overlapping same-direction legs of edges in one group. It adds forced bends around the
		/// points where such legs meet (AddGroupBends), then passes each group its edges and their
		/// combined forced bends (DNop).
		/// </summary>
		protected void EKV(YList<Edge> edges, IMapper<Edge, object> sourceCache, IMapper<Edge, object> targetCache) {
			YList<IPlaneObject> lines = new YList<IPlaneObject>();
			foreach(Edge e in edges) {
				object sKey = nNot(e, sourceCache, true);
				object tKey = nNot(e, targetCache, false);
				if(sKey != null || tKey != null) {
					PointD[] corners = GraphPathHelpers.GetPathPoints(e);
					LineSegment last = null;
					LineSegment current = null;
					foreach(LineSegment next in GraphPathHelpers.GetSegments(corners)) {
						if(current != null) {
							lines.Add(new EdgeLine(current, last, next, sKey, tKey, e));
						}
						last = current;
						current = next;
					}
					// Adds the last leg, which has no next leg.
					lines.Add(new EdgeLine(current, last, null, sKey, tKey, e));
				}
			}
			if(lines.tRP == 0) {
				return;
			}
			Myk<object, HashSet<Edge>> collections = new Myk<object, HashSet<Edge>>();
			Dictionary<PointD, HashSet<EdgeLine>> horizontalLines = new Dictionary<PointD, HashSet<EdgeLine>>();
			Dictionary<PointD, HashSet<EdgeLine>> verticalLines = new Dictionary<PointD, HashSet<EdgeLine>>();
			OverlapSweep.IOverlapHandler observer = new SharedSegmentCollector(horizontalLines, verticalLines, collections);
			OverlapSweep.ReportOverlaps(lines, observer);
			AddGroupBends(horizontalLines, true);
			AddGroupBends(verticalLines, false);
			foreach(object key in collections.Keys) {
				HashSet<PointD> list = new HashSet<PointD>();
				YList<Edge> edgelist = new YList<Edge>(collections[key]);
				foreach(Edge edge in edgelist) {
					ISet<PointD> forced = GetForcedBends(edge);
					if(forced == null) {
						continue;
					}
					W3.CollectionUtil.AddAll(list, forced);
				}
				DNop(edgelist, list);
			}
		}

		/// <summary>
		/// For each meeting point, sorts its lines by length along the axis, shortest first. It
		/// splits them into lines running toward smaller and toward larger coordinates, and
		/// AddSharedBends handles each side.
		/// </summary>
		private void AddGroupBends(Dictionary<PointD, HashSet<EdgeLine>> lines, bool horizontal) {
			Comparison<EdgeLine> comparison = (o1, o2) => horizontal
				? W3.IEnumerableExtensions.Compare(Math.Abs(o1.segment.DeltaX), Math.Abs(o2.segment.DeltaX))
				: W3.IEnumerableExtensions.Compare(Math.Abs(o1.segment.DeltaY), Math.Abs(o2.segment.DeltaY));
			foreach(PointD nof in lines.Keys) {
				List<EdgeLine> sortedLines = new List<EdgeLine>(lines[nof]);
				ListHelpers.StableSort(sortedLines, comparison);
				List<EdgeLine> pos = new List<EdgeLine>();
				List<EdgeLine> neg = new List<EdgeLine>();
				foreach(EdgeLine wIj in sortedLines) {
					PointD aSw = wIj.segment.FirstEndPoint;
					PointD txg = wIj.segment.SecondEndPoint;
					if(horizontal) {
						if((aSw.Equals(nof) && txg.X < nof.X) || (txg.Equals(nof) && aSw.X < nof.X)) {
							neg.Add(wIj);
						} else if((aSw.Equals(nof) && txg.X > nof.X) || (txg.Equals(nof) && aSw.X > nof.X)) {
							pos.Add(wIj);
						}
					} else {
						if((aSw.Equals(nof) && txg.Y < nof.Y) || (txg.Equals(nof) && aSw.Y < nof.Y)) {
							neg.Add(wIj);
						} else if((aSw.Equals(nof) && txg.Y > nof.Y) || (txg.Equals(nof) && aSw.Y > nof.Y)) {
							pos.Add(wIj);
						}
					}
				}

				AddSharedBends(neg, nof);
				AddSharedBends(pos, nof);
			}
		}

		/// <summary>
		/// Gives every line a bend at the midpoint of the shortest line (lines[0]). When the legs
		/// joining the lines at p are the same for all of them, each line also gets a bend at the
		/// midpoint of that joining leg. Fewer than two lines do nothing.
		/// </summary>
		private void AddSharedBends(List<EdgeLine> lines, PointD p) {
			if(lines.Count < 2) {
				return;
			}
			bool possible = true;
			LineSegment last = null;
			foreach(EdgeLine item in lines) {
				LineSegment li = null;
				if(item.previous != null && item.previous.SecondEndPoint.Equals(p)) {
					li = item.previous;
				} else if(item.next != null && item.next.FirstEndPoint.Equals(p)) {
					li = item.next;
				}
				if(last != null && li != null && !kKf(last, li)) {
					possible = false;
					break;
				}
				last = li;
			}
			EdgeLine any = lines[0];
			PointD newPoint = PointD.MidPoint(any.segment.FirstEndPoint, any.segment.SecondEndPoint);
			PointD? forcedPoint2 = null;
			if(possible) {
				if(last != null) {
					forcedPoint2 = PointD.MidPoint(last.FirstEndPoint, last.SecondEndPoint);
				}
			}
			foreach(EdgeLine line in lines) {
				this.yHK(line.edge, newPoint);
				if(forcedPoint2 != null) {
					this.yHK(line.edge, forcedPoint2.Value);
				}
			}
		}

		/// <summary>
		/// True for the same two end points in either order, compared exactly.
		/// </summary>
		internal static bool kKf(LineSegment a, LineSegment b) {
			PointD fA = a.FirstEndPoint;
			PointD sA = a.SecondEndPoint;
			PointD fB = b.FirstEndPoint;
			PointD sB = b.SecondEndPoint;
			return (fA.Equals(fB) && sA.Equals(sB)) || (sA.Equals(fB) && fA.Equals(sB));
		}

		/// <summary>
		/// Gives each routed edge of a group all forced bends of the group. It also adds every
		/// corner point of the group's original paths, with collinear points removed, unless the
		/// point lies within 0.001 of one of the edge's existing bends.
		/// </summary>
		protected virtual void DNop(YList<Edge> edges, HashSet<PointD> li) {
			HashSet<PointD> me = new HashSet<PointD>();
			foreach(Edge e in edges) {
				if(tKY(e)) {
					gb2(e, li);
				}
				YList<PointD> path = GraphPathHelpers.GetOriginalPathList(e);
				RemoveCollinearPoints(path);
				W3.CollectionUtil.AddAll(me, path);
			}
			foreach(Edge e in edges) {
				if(tKY(e)) {
					IForwardIterator<PointD> points = W3.CollectionUtil.CreateIterator(me);
					while(points.HasNext) {
						PointD cord = points.Next();
						if(!Enumerable.Any(e.Bends, bend => bend.Location.DistanceTo(cord) < 0.001)) {
							yHK(e, cord);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes each middle point that is collinear with the last kept point and the next one:
		/// (0,0),(5,0),(10,0),(10,5) becomes (0,0),(10,0),(10,5). A path with fewer than three
		/// points is left as it is.
		/// </summary>
		private static void RemoveCollinearPoints(YList<PointD> path) {
			if(path.Count < 3) {
				return;
			}
			ListCell<PointD> cell1 = path.FirstCell;
			PointD pt1 = cell1.Info;
			ListCell<PointD> cell2 = cell1.Next;
			PointD pt2 = cell2.Info;
			ListCell<PointD> cell3 = cell2.Next;
			while(cell3 != null) {
				PointD pt3 = cell3.Info;
				ListCell<PointD> sub = cell3.Next;
				if(AreCollinear(pt1, pt2, pt3, 2)) {
					path.RemoveCell(cell2);
				} else {
					pt1 = pt2;
				}
				cell2 = cell3;
				pt2 = pt3;
				cell3 = sub;
			}
		}

		/// <summary>
		/// Tests exactly first, then again with coordinates rounded to rs decimals, so tiny offsets
		/// still count as collinear.
		/// </summary>
		private static bool AreCollinear(PointD fs, PointD sS, PointD p3, int rs) {
			return
				GeometryUtilities.AreCollinear(fs, sS, p3)
				|| GeometryUtilities.AreCollinear(RoundPoint(fs, rs), RoundPoint(sS, rs), RoundPoint(p3, rs));
		}

		/// <summary>
		/// (1.234, 5.678) with scale 2 becomes (1.23, 5.68).
		/// </summary>
		private static PointD RoundPoint(PointD p, int scale) {
			double sc = Math.Pow(10, scale);
			double x = Math.Round(p.X * sc) / sc;
			double y = Math.Round(p.Y * sc) / sc;
			return new PointD(x, y);
		}

		/// <summary>
		/// Removes each point closer than rad to the point before it in the list as it stands, so
		/// the first point always stays. With rad 0.51, (0,0),(0.3,0),(0.6,0) keeps (0,0) and
		/// (0.6,0).
		/// </summary>
		private static void RemoveClosePoints(YList<PointD> li, double rad) {
			ListCell<PointD> go = li.FirstCell;
			while(go != null) {
				PointD fst = go.Info;
				ListCell<PointD> sec = go.Previous;
				if(sec != null) {
					PointD snd = sec.Info;
					if(fst.DistanceTo(snd) < rad) {
						li.RemoveCell(go);
					}
				}
				go = go.Next;
			}
		}

		/// <summary>
		/// Reads the points in separate groups of four, makes each group one cubic and drops 1 to 3
		/// leftover points. Each cubic is flattened to GxE(0), whatever nxG adds, and GxE(3), then
		/// close and collinear points are removed. Nine points give two curves and leave the last
		/// point unused.
		/// </summary>
		public static YList<PointD> EK6(YList<PointD> edgePath) {
			List<CubicBezierCurve> transport = new List<CubicBezierCurve>();
			ListCell<PointD> cell = edgePath.FirstCell;
			while(cell != null) {
				PointD pointP1 = cell.Info;
				cell = cell.Next;
				if(cell != null) {
					PointD pointP2 = cell.Info;
					cell = cell.Next;
					if(cell != null) {
						PointD pointP3 = cell.Info;
						cell = cell.Next;
						if(cell != null) {
							PointD pointP4 = cell.Info;
							transport.Add(new CubicBezierCurve(pointP1, pointP2, pointP3, pointP4));
						}
					}
				}
			}
			YList<PointD> row = new YList<PointD>();
			for(int i = 0; i < transport.Count; i++) {
				CubicBezierCurve item = transport[i];
				row.Add(item.GxE(0));
				item.nxG(row);
				row.Add(item.GxE(3));
			}
			RemoveClosePoints(row, 0.001);
			RemoveCollinearPoints(row);
			return row;
		}

		/// <summary>
		/// Flattens curve segments the same way, skipping nxG when QxY holds.
		/// </summary>
		private static YList<PointD> ToPolyline(List<CurveSegment> b) {
			YList<PointD> row = new YList<PointD>();
			for(int i = 0; i < b.Count; i++) {
				CubicBezierCurve item = b[i].curve;
				row.Add(item.GxE(0));
				if(!item.QxY()) {
					item.nxG(row);
				}
				row.Add(item.GxE(3));
			}
			RemoveClosePoints(row, 0.001);
			RemoveCollinearPoints(row);
			return row;
		}

		/// <summary>
		/// Chains control points so neighboring curves share one end point: the previous end is
		/// popped and the next start takes its place. When both curves pass QxY and are collinear
		/// at the joint (CanMerge), the previous third point is popped as well and the two become
		/// one cubic: A0,A1,A2,A3 followed by B gives A0,A1,B2,B3. A degenerate curve is skipped
		/// unless it is the only one.
		/// </summary>
		private static YList<PointD> ToCurvePath(List<CurveSegment> b) {
			YList<PointD> row = new YList<PointD>();
			CubicBezierCurve lastItem = null;
			for(int i = 0; i < b.Count; i++) {
				CubicBezierCurve item = b[i].curve;
				if(IsDegenerate(item)) {
					if(i == 0 && b.Count == 1) {
						row.Add(item.GxE(0));
						row.Add(item.GxE(1));
						row.Add(item.GxE(2));
						row.Add(item.GxE(3));
					}
					continue;
				}
				if(lastItem != null) {
					row.PopLast();
				}
				if(lastItem != null && CanMerge(item, lastItem)) {
					row.PopLast();
				} else {
					row.Add(item.GxE(0));
					row.Add(item.GxE(1));
				}
				row.Add(item.GxE(2));
				row.Add(item.GxE(3));
				lastItem = item;
			}
			return row;
		}

		/// <summary>
		/// Degenerate when each of the four points lies within 0.001 of the next.
		/// </summary>
		private static bool IsDegenerate(CubicBezierCurve actC) {
			if (actC.GxE(0).DistanceTo(actC.GxE(1)) < 0.001) {
				if (actC.GxE(1).DistanceTo(actC.GxE(2)) < 0.001) {
					return actC.GxE(2).DistanceTo(actC.GxE(3)) < 0.001;
				}
			}
			return false;
		}

		private static bool CanMerge(CubicBezierCurve currC, CubicBezierCurve lastC) {
			if(!currC.QxY() || !lastC.QxY()) {
				return false;
			}
			return AreCollinear(currC.GxE(2), lastC.GxE(1), lastC.GxE(2), 2);
		}

		/// <summary>
		/// Rounds the corner sp. u lies l of the way from sp to fp, and a likewise toward tp. The
		/// inner controls are two thirds of the way toward sp, which is the quadratic with control
		/// sp written as a cubic. When hasForced is set, a forced end becomes the curve end with u
		/// or a as its control. Example: fp (0,0), sp (90,0), tp (90,90) and l 0.5 give (45,0),
		/// (75,0), (90,15), (90,45).
		/// </summary>
		private static CubicBezierCurve CreateCurve(double l, PointD fp, PointD sp, PointD tp, ISet<PointD> forced, bool hasForced) {
			PointD u = new PointD(fp.X * l + (1 - l) * sp.X, fp.Y * l + (1 - l) * sp.Y);
			PointD a = new PointD(tp.X * l + (1 - l) * sp.X, tp.Y * l + (1 - l) * sp.Y);
			PointD k = new PointD(2.0 / 3 * sp.X, 2.0 / 3 * sp.Y);
			PointD[] p = new PointD[4];
			if(hasForced && forced.Contains(fp)) {
				p[0] = fp;
				p[1] = u;
			} else {
				p[0] = u;
				p[1] = new PointD(u.X / 3 + k.X, u.Y / 3 + k.Y);
			}
			if(hasForced && forced.Contains(tp)) {
				p[2] = a;
				p[3] = tp;
			} else {
				p[2] = new PointD(a.X / 3 + k.X, a.Y / 3 + k.Y);
				p[3] = a;
			}
			return new CubicBezierCurve(p);
		}

		/// <summary>
		/// Builds a straight cubic with inner points at a third and two thirds: (0,0) to (30,0)
		/// gives (10,0) and (20,0).
		/// </summary>
		private static CubicBezierCurve CreateLine(PointD fc, PointD sc) {
			CubicBezierCurve ans = new CubicBezierCurve(new PointD[]{fc, new PointD(fc.X + (sc.X - fc.X) * (1.0 / 3), fc.Y + (sc.Y - fc.Y) * (1.0 / 3)), new PointD(fc.X + (sc.X - fc.X) * (2.0 / 3), fc.Y + (sc.Y - fc.Y) * (2.0 / 3)), sc});
			ans.fx1(true);
			return ans;
		}

		internal void gb2(Edge e, ICollection<PointD> points) {
			foreach(PointD point in points) {
				this.yHK(e, point);
			}
		}

		/// <summary>
		/// Rewrites a polyline as curve control points, the first point once and then three per
		/// leg: (0,0),(30,0) becomes (0,0),(10,0),(20,0),(30,0).
		/// </summary>
		private static void ConvertToCurve(Edge e) {
			YList<PointD> path = GraphPathHelpers.GetPathList(e);
			YList<PointD> rP = new YList<PointD>();
			PointD? previous = null;
			foreach(PointD point in path) {
				if(previous != null) {
					CubicBezierCurve qmy = CreateLine(previous.Value, point);
					rP.Add(qmy.GxE(1));
					rP.Add(qmy.GxE(2));
					rP.Add(qmy.GxE(3));
				} else {
					rP.Add(point);
				}
				previous = point;
			}
			GraphPathHelpers.SetPath(e, rP);
		}

		/// <summary>
		/// When zNoF asks for a straight end length, adds a forced bend on the end leg at that
		/// distance from the end point, capped at the leg length, and reports the end as fixed.
		/// </summary>
		private bool AddPortBend(Edge edge, bool flagS) {
			YList<PointD> path = GraphPathHelpers.GetPathList(edge);
			ListCell<PointD> pt1 = flagS ? path.FirstCell : path.LastCell;
			PointD p1 = pt1.Info;
			PointD p2 = flagS ? pt1.Next.Info : pt1.Previous.Info;
			double bizP = zNoF(edge, p1, p2, flagS);
			double bvzP = p1.DistanceTo(p2);
			if(bizP > 0) {
				MutableVector2D dir = new MutableVector2D(p2, p1);
				dir.Normalize();
				dir.Scale(Math.Min(bvzP, bizP));
				this.yHK(edge, MutableVector2D.MovePoint(p1, dir));
				return true;
			}
			return false;
		}

		/// <summary>
		///   <para>Specifies the minimal straight-line segment
		/// that is inserted at the source or target.</para>
		/// </summary>
		/// <param name="e">The edge to query.</param>
		/// <param name="pointC1">The connection point.</param>
		/// <param name="pointN2">The second connection point.</param>
		/// <param name="isSource">Indicates whether <paramref name="pointC1"/> is the source or target connection point.</param>
		/// <returns>
		/// The straight-line segment length.
		/// </returns>
		protected virtual double zNoF(Edge e, PointD pointC1, PointD pointN2, bool isSource) {
			double perpendicularInset;
			if((ONoT(e, isSource) == CurveConnectionStyle.KeepPort)) {
				perpendicularInset = isSource ? tNoD(e) : JNoj(e);
			} else {
				perpendicularInset = 0;
			}

			// The parallel part is the margin on the side the end leg leaves through, or the
			// largest margin for a diagonal leg. Example: a source under KeepPort with tNoD 10,
			// top margin 5 and a leg going up gives 15.
			double parallelInset = 0;
			InsetsD insets = GetNodeMargins(isSource ? e.Source : e.Target);
			if(InsetsD.Empty.Equals(insets)) {
				return perpendicularInset + parallelInset;
			}
			if(dHB(pointC1, pointN2)) {
				parallelInset = pointC1.Y > pointN2.Y ? insets.Top : insets.Bottom;
			} else if(FHC(pointC1, pointN2)) {
				parallelInset = pointC1.X > pointN2.X ? insets.Left : insets.Right;
			} else {
				parallelInset = Math.Max(insets.Bottom, Math.Max(insets.Top, Math.Max(insets.Right, insets.Left)));
			}
			return perpendicularInset + parallelInset;
		}

		/// <summary>
		/// Stores the adjacency on the first sweep node of each obstacle, in both directions, so
		/// o5AY finds it from either side.
		/// </summary>
		internal void mbX(SweepLineObstacle st1, SweepLineObstacle st2, PathAdjacency path) {
			st1.S5AR.Get(0).y5EJ(st2.S5AR.Get(0), path);
			st2.S5AR.Get(0).y5EJ(st1.S5AR.Get(0), path);
		}
	}
}
