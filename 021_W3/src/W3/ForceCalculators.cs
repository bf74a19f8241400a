// rgKi, the vector of the other version's force code, is this file's Point3D.
global using rgKi = W3.Point3D;
// ggbl, the weighted force of the same code, is this file's WeightedCalculator.
global using ggbl = W3.WeightedCalculator;
// egJ2 and Ngwv, the heat calculator and node mover that ForceApplier is handed, are the
// AdaptiveHeatController and MomentumForce.
global using egJ2 = W3.AdaptiveHeatController;
global using Ngwv = W3.MomentumForce;
// kgGu, the organic layout's substructure handling, is the SubstructureHandler.
global using kgGu = W3.SubstructureHandler;
using OBNOTO;
namespace W3 {
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Geometry;

internal sealed class Point3D {
	private double x;
	private double y;
	private double z;
	
	public Point3D() {
	}
	
	public Point3D(double a, double b, double c) {
		this.SetX(a);
		this.SetY(b);
		this.SetZ(c);
	}
	
	public void Reset() {
		this.x = 0;
		this.y = 0;
		this.z = 0;
	}
	
	public double GetLength() {
		return Math.Sqrt(this.x * this.x + this.y * this.y + this.z * this.z);
	}
	
	/// <summary>
	/// Leaves this vector unchanged and writes this minus a into b. Each component of a is read
	/// just before the matching component of b is written.
	/// </summary>
	public void Subtract(Point3D a, Point3D b) {
		b.SetX(this.x - a.GetX());
		b.SetY(this.y - a.GetY());
		b.SetZ(this.z - a.GetZ());
	}
	
	public void Add(Point3D a) {
		if (a == null) {
			return;
		}
		this.x += a.GetX();
		this.y += a.GetY();
		this.z += a.GetZ();
	}
	
	public void Add(double a, double b, double c) {
		this.x += a;
		this.y += b;
		this.z += c;
	}
	
	public void Scale(double a) {
		this.x *= a;
		this.y *= a;
		this.z *= a;
	}
	
	/// <summary>
	/// Uses exact comparison, so a vector with a tiny nonzero component does not count as zero.
	/// </summary>
	public bool Zero {
		get {
			return this.x == 0 && this.y == 0 && this.z == 0;
		}
	}
	
	/// <summary>
	/// A zero-length vector is left as it is, so no division by zero happens. For example, (3, 4,
	/// 0) has length 5 and becomes (0.6, 0.8, 0).
	/// </summary>
	public void Normalize() {
		double a = this.GetLength();
		if (a == 0) {
			return;
		}
		double b = 1 / a;
		this.x *= b;
		this.y *= b;
		this.z *= b;
	}
	
	public double GetX() {
		return this.x;
	}
	
	public void SetX(double a) {
		this.x = a;
	}
	
	public double GetY() {
		return this.y;
	}
	
	public void SetY(double a) {
		this.y = a;
	}
	
	public double GetZ() {
		return this.z;
	}
	
	public void SetZ(double a) {
		this.z = a;
	}
	
	public void Set(double a, double b, double c) {
		this.SetX(a);
		this.SetY(b);
		this.SetZ(c);
	}
	
	public override string ToString() {
		return "Point3D{x=" + x + ", y=" + y + ", z=" + z + "}";
	}

	// The force code of the other version names this vector rgKi (see the global alias above) and
	// calls its members by these names.
	public double OgKH() => GetX();
	public double EgKa() => GetY();
	public double BgKt() => GetZ();
	public void YgKK(double value) => SetX(value);
	public void XgK9(double value) => SetY(value);
	public void HgKq(double value) => SetZ(value);
	public void TgKU(double x, double y, double z) => Set(x, y, z);
	public void VgKJ(double dx, double dy, double dz) => Add(dx, dy, dz);
	public void ggKw(Point3D other) => Add(other);
	public void GgKj(Point3D other, Point3D result) => Subtract(other, result);
	public void NgKS() => Reset();
	public double ogKD() => GetLength();
	public void egKT(double factor) => Scale(factor);
	public void RgKv() => Normalize();
}

/// <summary>
/// Runs one layout iteration. Each non-fixed node first gets its forces from the calculators and is
/// then moved by the node mover, and the node order is reordered as the iteration goes.
/// SetCalculators, SetNodeMover and SetHeatCalculator must be called before Execute.
/// </summary>
internal sealed class ForceApplier {
	/// <summary>
	/// The processing order. It is built on first use and replaced only after ResetNodes;
	/// ReorderNodes permutes it in place.
	/// </summary>
	private zaldaNia.Layout.Graph.Node[] nodes;
	private readonly bool shuffle;
	private readonly List<INodeForce> calculators = new List<INodeForce>();
	/// <summary>
	/// Set only by CreateNodeOrder, together with the node order. It is the node count divided by
	/// 3, plus 1; for example, 10 nodes give blocks of 4.
	/// </summary>
	private int blockSize;
	/// <summary>
	/// A single vector shared by every MoveNode call. It is why moves run one after another on the
	/// calling thread and never inside the parallel tasks.
	/// </summary>
	private readonly Point3D tempVector;
	private Ngwv nodeMover;
	private egJ2 heatCalculator;
	internal ForceApplier(bool a) {
		this.tempVector = new Point3D();
		this.shuffle = a;
	}
	public void ResetNodes() {
		this.nodes = null;
	}
	
	/// <summary>
	/// One iteration over all nodes. Nodes whose GetSpeed() is exactly 1.0 never get forces; only their
	/// heat is updated. The node order is built lazily and kept between calls until ResetNodes.
	/// </summary>
	public void Execute(OrganicLayoutContext a)
	{
		// A node order built here stays valid until ResetNodes. Building it also sets blockSize,
		// so the block loop below depends on this step running first.
		OrganicLayoutState b = a.aNDC();
		if (this.nodes == null) {
			nodes = this.CreateNodeOrder(b);
		}
		// Block mode: forces are computed in parallel for one block at a time, then that block's
		// nodes are moved and reordered before the next block starts.
		if (a.XNiS().SecondaryStateOption) {
			// Created once with capacity for all nodes and cleared for each block.
			List<ForceTask> c = new List<ForceApplier.ForceTask>(nodes.Length);
			int d = 0;
			while (d < nodes.Length) {
				c.Clear();
				// e is the last index of the block, capped at the end of the array. With 10 nodes
				// and a block size of 4, the blocks are [0,3], [4,7] and [8,9].
				int e = Math.Min(d + blockSize - 1, nodes.Length - 1);
				for (int g = d; g <= e; g++) {
					OrganicLayoutState.OrganicNodeInfo h = b.Egvf(nodes[g]);
					// A node whose speed is exactly 1.0 is treated as fixed. It gets no task and
					// no move; it only has gyAH called and its charge recomputed from the heat
					// calculator.
					if (h.GetSpeed() == 1.0d) {
						h.gyAH();
						h.SetCharge(heatCalculator.ComputeHeat(h, a));
					}
					else {
						c.Add(new ForceApplier.ForceTask(this, h, a));
					}
				}
				(c.Count < 10 ? a.rNjX() : a.VNj5()).RunAll<ForceApplier.ForceTask>(c);
				// Once RunAll returns, every task in the block has its forces. The moves then
				// happen sequentially here, because MoveNode uses the shared tempVector.
				foreach(ForceTask q in c) {
					OrganicLayoutState.OrganicNodeInfo k = q.GetNodeInfo();
					MoveNode(k, a);
				}
				// Reordering touches only the positions of the block just finished, plus random
				// positions in the next block, so blocks still to come see the new order.
				ReorderNodes(d, e, a);
				d += blockSize;
			}
		}else {
			// Sequential mode, for when SecondaryStateOption is off.
			for (int l = 0; l < nodes.Length; l++) {
				OrganicLayoutState.OrganicNodeInfo m = b.Egvf(nodes[l]);
				if (m.GetSpeed() == 1.0d) {
					m.gyAH();
					m.SetCharge(heatCalculator.ComputeHeat(m, a));
				}
				else {
					CalculateForces(m, a);
				}
			}
			// In sequential mode all forces are computed first and all moves happen afterwards.
			// Reordering runs after each move; the moves follow a copy of the order taken before
			// them, so the reordering only takes effect in later iterations.
			zaldaNia.Layout.Graph.Node[] p = (zaldaNia.Layout.Graph.Node[]) nodes.Clone();
			for (int n = 0; n < nodes.Length; n++) {
				OrganicLayoutState.OrganicNodeInfo o = b.Egvf(p[n]);
				if (o.GetSpeed() != 1.0d) {
					MoveNode(o, a);
					ReorderNodes(n, n, a);
				}
			}
		}
	}
		
	/// <summary>
	/// Reorders the slice [a, b] of the node order. In shuffle mode, nodes whose GetCharge() is above
	/// 1.75 times EgUu() are pushed one slice length ahead, wrapping around. Then, with probability
	/// about one half per node, two random positions in the next block are swapped.
	/// </summary>
	private void ReorderNodes(int a, int b, OrganicLayoutContext c) {
		OrganicLayoutState e = c.aNDC();
		double g = e.EgUu();
		if (this.shuffle) {
			// h is the slice length. In block mode it is the block length; in sequential mode,
			// where the slice is a single position, it is 1.
			int h = b - a + 1;
			for (int i = a; i <= b; i++) {
				// A node whose charge is above 1.75 times EgUu() moves h positions later, wrapping
				// at the end. With 10 nodes and the slice [4,7], position 5 swaps with 9 and
				// position 7 swaps with (7 + 4) % 10 = 1.
				if (e.Egvf(this.nodes[i]).GetCharge() > g * 1.75) {
					this.Swap(i, (i + h) % this.nodes.Length);
				}
			}
			// With two or fewer nodes, no random swaps are made.
			if (this.nodes.Length > 2) {
				for (int k = a; k <= b; k++) {
					if (c.VNjW().xRw(0, 2) == 1) {
						// Both indices are drawn separately from b + 1 to b + blockSize and
						// wrapped by the node count. They can coincide, and Swap then does
						// nothing.
						this.Swap(c.VNjW().xRw(b + 1, b + this.blockSize) % this.nodes.Length, c.VNjW().xRw(b + 1, b + this.blockSize) % this.nodes.Length);
					}
				}
			}
		}else {
			// Without shuffle, each position in the slice is swapped with an index drawn by PNoX
			// from l + 1.
			for (int l = a; l <= b; l++) {
				Swap(l, c.VNjW().PNoX(l + 1));
			}
		}
	}
	
	/// <summary>
	/// Accumulates the node's force by calling gyAH first and then passing each calculator's result
	/// to JyAK. It runs inside the parallel tasks, so it uses only the node, the given context and
	/// its own local vector.
	/// </summary>
	private void CalculateForces(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b) {
		 a.gyAH();
		// A new vector for each call, so concurrent tasks never share one.
		Point3D c = new Point3D();
		for (int d = 0; d < this.calculators.Count; d++) {
			// Cleared before each calculator, because calculators write into c and may return it
			// unchanged; an inactive WeightedCalculator, for example, returns it as zero.
			c.Reset();
			Point3D e = this.calculators[d].NNDI(a, b, c);
			a.JyAK(e);
		}
	}
	
	/// <summary>
	/// The charge is recomputed before the node mover runs, so the mover sees the current value.
	/// </summary>
	private void MoveNode(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b) {
		a.SetCharge(this.heatCalculator.ComputeHeat(a, b));
		this.tempVector.Reset();
		this.nodeMover.Apply(a, b, this.tempVector);
	}

	/// <summary>
	/// Rebuilds the array from all nodes of the layout graph and sets blockSize from the current
	/// node count as a side effect.
	/// </summary>
	private zaldaNia.Layout.Graph.Node[] CreateNodeOrder(OrganicLayoutState a) {
		this.blockSize = a.GetLayoutGraph().Nodes.Count / 3 + 1;
		return a.GetLayoutGraph().Collect_All_Nodes();
	}

	private void Swap(int a, int b)
	{
		if (a != b) {
			Node c = nodes[b];
			nodes[b] = nodes[a];
			nodes[a] = c;
		}
	}
	
	/// <summary>
	/// Copies the given calculators into this applier's own list, so later changes to the caller's
	/// list do not affect it. The calculators run in list order.
	/// </summary>
	public void SetCalculators(IList<INodeForce> a) {
		calculators.Clear();
		CollectionUtil.AddAll<INodeForce>(this.calculators, a);
	}
	
	public void SetNodeMover(Ngwv a) {
		this.nodeMover = a;
	}
	
	public void SetHeatCalculator(egJ2 a) {
		this.heatCalculator = a;
	}
	/// <summary>
	/// Wraps one node's force computation for the task runner. The task's context is a TaskContext
	/// with its own random source.
	/// </summary>
	internal sealed class ForceTask : IRunnableTask  {
		private readonly OrganicLayoutContext context;
		private readonly OrganicLayoutState.OrganicNodeInfo nodeInfo;
		private readonly ForceApplier owner;
		internal ForceTask(ForceApplier a, OrganicLayoutState.OrganicNodeInfo b, OrganicLayoutContext c) {
			this.owner = a;
			this.nodeInfo = b;
			// The task is built on the thread running Execute, so the seed drawn from the shared
			// random source is taken sequentially, before RunAll starts any task.
			this.context = new ForceApplier.TaskContext(c);
		}
		
		public OrganicLayoutState.OrganicNodeInfo GetNodeInfo() {
			return this.nodeInfo;
		}
		
		public void Run() {
			this.owner.CalculateForces(this.GetNodeInfo(), this.context);
		}
	}
	
	/// <summary>
	/// Passes every call through to the wrapped context except VNjW. That call returns a random
	/// source seeded once from the wrapped context's random source, so each task draws its random
	/// numbers from its own source rather than the shared one.
	/// </summary>
	internal sealed class TaskContext : OrganicLayoutContext  {
		private readonly OrganicLayoutContext inner;
		private readonly RandomSource random;
		
		internal TaskContext(OrganicLayoutContext a) {
			this.inner = a;
			this.random = new RandomSource(a.VNjW().NextInt());
		}
		
		internal override ForceDirectedLayoutCore XNiS() {
			return this.inner.XNiS();
		}
		
		public override DateTime pNDs() {
			return this.inner.pNDs();
		}
		
		public override double kND6() {
			return this.inner.kND6();
		}
		
		internal override void tNDB(double a) {
			this.inner.tNDB(a);
		}
		
		public override OrganicLayoutState aNDC() {
			return this.inner.aNDC();
		}
		
		internal override void XND4(OrganicLayoutState a) {
			this.inner.XND4(a);
		}
		
		public override int RNDz() {
			return this.inner.RNDz();
		}
		
		internal override void vNjd(int a) {
			this.inner.vNjd(a);
		}
		
		public override RandomSource VNjW() {
			return this.random;
		}
		
		public override TimeSpan XNj2() {
			return this.inner.XNj2();
		}
		
		public override double XNjg() {
			return this.inner.XNjg();
		}
		
		public override double sNj7() {
			return this.inner.sNj7();
		}
		
		internal override ITaskListRunner rNjX() {
			return this.inner.rNjX();
		}
		
		internal override ITaskListRunner VNj5() {
			return this.inner.VNj5();
		}
		
		internal override void FNjy() {
			this.inner.FNjy();
		}
	}
}

/// <summary>
/// Pulls node centers into the given rectangle. The spread of centers is scaled down about its own
/// center where needed, then shifted to the rectangle's center if the centers are still not
/// contained.
/// </summary>
internal sealed class BoundsFitStage : IOrganicStage {
	private readonly zaldaNia.Geometry.RectD bounds;
	
	public BoundsFitStage(zaldaNia.Geometry.RectD a) {
		this.bounds = a;
	}
	
	/// <summary>
	/// Nodes with GetSpeed() == 1.0 are hidden while fitting, so they are neither measured nor moved,
	/// and are shown again afterwards.
	/// </summary>
	public void Apply(OrganicLayoutContext a, OrganicLayoutState b) {
		zaldaNia.Layout.Graph.LayoutGraph h = b.GetLayoutGraph();
		// The hider removes the fixed nodes from the graph, so the fit below sees only the other
		// nodes. UnhideAll restores them afterwards.
		zaldaNia.Layout.Graph.LayoutGraphHider c = new zaldaNia.Layout.Graph.LayoutGraphHider(h);
		zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> d = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
		foreach (zaldaNia.Layout.Graph.Node g in h.Nodes) {
			if (b.Egvf(g).GetSpeed() == 1.0d) {
				d.Add(g);
			}
		}
		c.HideNodes(d);
		this.FitIntoBounds(a, b);
		c.UnhideAll();
	}
	
	/// <summary>
	/// Does nothing for an empty graph, or when any node is wider or taller than the bounds. In
	/// those cases no scaling could fit every node.
	/// </summary>
	internal void FitIntoBounds(OrganicLayoutContext a, OrganicLayoutState b) {
		zaldaNia.Layout.Graph.LayoutGraph c = b.GetLayoutGraph();
		if (c.Nodes.Count == 0) {
			return;
		}
		foreach (zaldaNia.Layout.Graph.Node r in c.Nodes) {
			OrganicLayoutState.OrganicNodeInfo s = b.Egvf(r);
			if (s.Width > this.bounds.Width || s.Height > this.bounds.Height) {
				return;
			}
		}
		// k spans the node centers only, not the nodes' extents.
		zaldaNia.Geometry.RectD k = this.GetBounds(a, b);
		double m = this.bounds.Width / 2;
		double n = this.bounds.Height / 2;
		double e = 1;
		double g = 1;
		// e and g start at 1 and only decrease, so centers are never spread apart. For each node,
		// p / l is the room left for that node divided by its current distance from the center.
		// With bounds 100 wide (m = 50), a node 20 wide (p = 40) that is 80 from the center gives
		// 40 / 80 = 0.5.
		foreach (zaldaNia.Layout.Graph.Node t in c.Nodes) {
			OrganicLayoutState.OrganicNodeInfo u = b.Egvf(t);
			double l = Math.Abs(RectangleOps.CenterX(k) - u.GetCenterX());
			double o = Math.Abs(RectangleOps.CenterY(k) - u.GetCenterY());
			double p = m - u.Width / 2;
			double q = n - u.Height / 2;
			e = Math.Min(e, p / l);
			g = Math.Min(g, q / o);
		}
		// Scales about the center of the spread, so that center stays where it is.
		if (e < 1 || g < 1) {
			this.Scale(a, b, RectangleOps.CenterX(k), RectangleOps.CenterY(k), e, g);
		}
		// Measured again after the scaling. The shift moves this new box's center onto the center
		// of the bounds and is applied only if the box is not already inside.
		zaldaNia.Geometry.RectD h = this.GetBounds(a, b);
		double i = RectangleOps.CenterX(this.bounds) - RectangleOps.CenterX(h);
		double j = RectangleOps.CenterY(this.bounds) - RectangleOps.CenterY(h);
		if (!Contains(this.bounds, h)) {
			foreach (zaldaNia.Layout.Graph.Node v in c.Nodes) {
				OrganicLayoutState.OrganicNodeInfo w = b.Egvf(v);
				w.SetCenterX(w.GetCenterX() + i);
				w.SetCenterY(w.GetCenterY() + j);
			}
		}
	}
	
	/// <summary>
	/// A box with zero width or height, as from a single node or from centers on one line, is
	/// checked through its two corners. Any other box uses RectD.Contains.
	/// </summary>
	private static bool Contains(zaldaNia.Geometry.RectD a, zaldaNia.Geometry.RectD b) {
		if (b.Height == 0 || b.Width == 0) {
			return RectangleOps.Contains(a, b.X, b.Y) && RectangleOps.Contains(a, b.X + b.Width, b.Y + b.Height);
		}else {
			return a.Contains(b);
		}
	}
	
	/// <summary>
	/// Returns the box spanned by the node centers. An empty graph would leave MaxValue and
	/// MinValue in place, which is why FitIntoBounds returns before calling this on one.
	/// </summary>
	internal zaldaNia.Geometry.RectD GetBounds(OrganicLayoutContext a, OrganicLayoutState b) {
		double c = double.MaxValue;
		double d = double.MaxValue;
		double e = double.MinValue;
		double g = double.MinValue;
		foreach (zaldaNia.Layout.Graph.Node i in b.GetLayoutGraph().Nodes) {
			OrganicLayoutState.OrganicNodeInfo k = b.Egvf(i);
			c = Math.Min(c, k.GetCenterX());
			d = Math.Min(d, k.GetCenterY());
			e = Math.Max(e, k.GetCenterX());
			g = Math.Max(g, k.GetCenterY());
		}
		return new zaldaNia.Geometry.RectD(c, d, e - c, g - d);
	}
	
	/// <summary>
	/// Scales every node center about (c, d), with factor e in x and g in y: it translates to the
	/// origin, scales, then translates back. Scaling about (10, 10) by 0.5 moves (30, 10) to (20,
	/// 10).
	/// </summary>
	internal void Scale(OrganicLayoutContext a, OrganicLayoutState b, double c, double d, double e, double g) {
		zaldaNia.Layout.Graph.LayoutGraph n = b.GetLayoutGraph();
		AffineTransform h = new AffineTransform();
		zaldaNia.Geometry.MutablePoint i = new zaldaNia.Geometry.MutablePoint();
		h.Translate(c, d);
		h.Scale(e, g);
		h.Translate(-c, -d);
		foreach (zaldaNia.Layout.Graph.Node l in n.Nodes) {
			OrganicLayoutState.OrganicNodeInfo m = b.Egvf(l);
			i.SetLocation(m.GetCenterX(), m.GetCenterY());
			h.Transform(i, i);
			m.SetCenterX(i.X);
			m.SetCenterY(i.Y);
		}
	}
}

internal sealed class RandomForceCalculator : INodeForce {
	
	/// <summary>
	/// Fills c with a random direction, each component drawn from CRj(-1, 1). Inside a ForceTask,
	/// the draws come from that task's own random source.
	/// </summary>
	public Point3D NNDI(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b, Point3D c) {
		c.Set(b.VNjW().CRj(-1.0d, 1.0d), b.VNjW().CRj(-1.0d, 1.0d), b.VNjW().CRj(-1.0d, 1.0d));
		return c;
	}
}

/// <summary>
/// Wraps another force. It rescales the core result's length with a distance model over [start,
/// end], multiplies it by factor, and then scales the result by a time model evaluated at the
/// context's kND6().
/// </summary>
internal class WeightedCalculator : INodeForce {
	public static readonly IModel Linear = new LinearModel();
	public static readonly IModel LinearNeg = new LinearNegModel();
	public static readonly IModel Constant = new ConstantModel();
	public static readonly IModel Quad = new QuadModel();
	public static readonly IModel QuadNeg = new QuadNegModel();
	public static readonly IModel Cubic = new CubicModel();
	public static readonly IModel CubicNeg = new CubicNegModel();
	public static readonly IModel Sqrt = new SqrtModel();
	public static readonly IModel SqrtNeg = new SqrtNegModel();
	public static readonly IModel Linear05 = new Linear05Model();
	public static readonly IModel Linear05Neg = new Linear05NegModel();
	public static readonly IModel Linear075 = new Linear075Model();
	public static readonly IModel Linear075Neg = new Linear075NegModel();
	public static readonly IModel LinearDec05 = new LinearDec05Model();
	public static readonly IModel[] AllModels = new IModel[]{Constant, Linear, LinearNeg, Sqrt, SqrtNeg, Quad, QuadNeg, Cubic, CubicNeg, Linear05, Linear05Neg, Linear075, Linear075Neg, LinearDec05};
	
	protected INodeForce coreCalculator;
	protected IModel model;
	protected IModel timeModel = WeightedCalculator.Constant;
	
	private readonly double end;
	private readonly double start;
	private readonly double length;
	private double factor = 1.0d;
	
	/// <summary>
	/// Evaluate maps a normalized input to a weight. IsZero marks the inputs for which Evaluate
	/// returns 0.
	/// </summary>
	public interface IModel {
		double Evaluate(double a);
		
		string GetName();
		
		bool IsZero(double a);
	}
	private sealed class LinearModel : IModel {
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return a;
		}
		
		public bool IsZero(double a) {
			return a <= 0.0d;
		}
		
		public string GetName() {
			return "Linear";
		}
	}
	private sealed class LinearNegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return 1.0d - a;
		}
		
		public bool IsZero(double a) {
			return a >= 1.0d;
		}
		
		public string GetName() {
			return "Linear Neg";
		}
	}
	private sealed class ConstantModel : IModel {
		
		public double Evaluate(double a) {
			return 1.0d;
		}
		
		public bool IsZero(double a) {
			return false;
		}
		
		public string GetName() {
			return "Constant";
		}
	}
	private sealed class QuadModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return a * a;
		}
		
		public bool IsZero(double a) {
			return a <= 0.0d;
		}
		
		public string GetName() {
			return "Quad";
		}
	}
	private sealed class QuadNegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return (1.0d - a) * (1.0d - a);
		}
		
		public bool IsZero(double a) {
			return a >= 1.0d;
		}
		
		public string GetName() {
			return "Quad Neg";
		}
	}
	private sealed class CubicModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return a * a * a;
		}
		
		public bool IsZero(double a) {
			return a <= 0.0d;
		}
		
		public string GetName() {
			return "Cubic";
		}
	}
	private sealed class CubicNegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return (1.0d - a) * (1.0d - a) * (1.0d - a);
		}
		
		public bool IsZero(double a) {
			return a >= 1.0d;
		}
		
		public string GetName() {
			return "Cubic Neg";
		}
	}
	private sealed class SqrtModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return Math.Sqrt(a);
		}
		
		public bool IsZero(double a) {
			return a <= 0.0d;
		}
		
		public string GetName() {
			return "Sqrt";
		}
	}
	private sealed class SqrtNegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return Math.Sqrt(1.0d - a);
		}
		
		public bool IsZero(double a) {
			return a >= 1.0d;
		}
		
		public string GetName() {
			return "Sqrt Neg";
		}
	}
	/// <summary>
	/// Rises from 0 at 0.5 to 1 at 1; for example, 0.75 gives 0.5.
	/// </summary>
	private sealed class Linear05Model : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return 2.0d * a - 1.0d;
		}
		
		public bool IsZero(double a) {
			return a <= 0.5d;
		}
		
		public string GetName() {
			return "Linear 0.5";
		}
	}
	private sealed class Linear05NegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return -2.0d * a + 1.0d;
		}
		
		public bool IsZero(double a) {
			return a >= 0.5d;
		}
		
		public string GetName() {
			return "Linear 0.5 NEG";
		}
	}
	/// <summary>
	/// Rises from 0 at 0.75 to 1 at 1.
	/// </summary>
	private sealed class Linear075Model : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return 4.0d * a - 3.0d;
		}
		
		public bool IsZero(double a) {
			return a <= 0.75d;
		}
		
		public string GetName() {
			return "Linear 0.75";
		}
	}
	/// <summary>
	/// Falls from 1 at 0 to 0 at 0.75.
	/// </summary>
	private sealed class Linear075NegModel : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return -4.0d * a / 3.0d + 1.0d;
		}
		
		public bool IsZero(double a) {
			return a >= 0.75d;
		}
		
		public string GetName() {
			return "Linear 0.75 NEG";
		}
	}
	/// <summary>
	/// Falls from 1 at 0 to 0 at 2, so it keeps a positive weight past the end of the range.
	/// </summary>
	private sealed class LinearDec05Model : IModel {
		
		public double Evaluate(double a) {
			if (IsZero(a)) {
				return 0.0d;
			}
			return 1.0d - a / 2d;
		}
		
		public bool IsZero(double a) {
			return a >= 2.0d;
		}
		
		public string GetName() {
			return "Linear Dec 0.5";
		}
	}
	public WeightedCalculator(INodeForce a, IModel b, double c, double d) : this(a, b, c, d, 1.0d) {}
	
	/// <summary>
	/// length is end minus start and may be negative when start is above end; only a length of
	/// exactly zero throws. The factor is stored before that check.
	/// </summary>
	public WeightedCalculator(INodeForce a, IModel b, double c, double d, double e) {
		this.coreCalculator = a;
		this.model = b;
		this.start = c;
		this.end = d;
		this.SetFactor(e);
		this.length = d - c;
		if (this.length == 0.0d) {
			throw new ArgumentException("Length must not be 0");
		}
	}
	
	public IModel GetTimeModel() {
		return this.timeModel;
	}
	
	public void SetTimeModel(IModel a) {
		this.timeModel = a;
	}
	
	/// <summary>
	/// When the time model gives zero or the factor is 0, c is returned exactly as passed in.
	/// Otherwise the core force is computed, then the distance model is applied, then the time
	/// weight.
	/// </summary>
	public Point3D NNDI(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b, Point3D c) {
		if (this.IsInactive(b)) {
			return c;
		}
		Point3D d = this.coreCalculator.NNDI(a, b, c);
		this.ApplyDistanceModel(d);
		this.ApplyTimeModel(b, d);
		return d;
	}
	
	private void ApplyTimeModel(OrganicLayoutContext a, Point3D b) {
		b.Scale(this.GetTimeWeight(a.kND6()));
	}
	
	private bool IsInactive(OrganicLayoutContext a) {
		return this.timeModel.IsZero(a.kND6()) || this.GetFactor() == 0.0d;
	}
	
	/// <summary>
	/// Sets the vector's length to the distance weight times the factor, keeping its direction. For
	/// start 0, end 50, the Linear model, factor 2 and a raw length of 25: the weight is 0.5, d is
	/// 0.5 * 2 / 25 = 0.04, and the new length is 1. With Constant, the length always becomes the
	/// factor.
	/// </summary>
	internal void ApplyDistanceModel(Point3D a) {
		if (this.GetFactor() == 0d) {
			a.Reset();
			return;
		}
		double b = a.GetLength();
		// A zero vector has no direction to keep, so it is left unchanged.
		if (b == 0.0d) {
			return;
		}
		double c = this.GetDistanceWeight(b);
		if (c == 0.0d) {
			a.Reset();
			return;
		}
		double d = c * this.GetFactor() / b;
		a.SetX(a.GetX() * d);
		a.SetY(a.GetY() * d);
		a.SetZ(a.GetZ() * d);
	}
	
	internal double GetDistanceWeight(double a) {
		// The distance is mapped to 0 at start and 1 at end before the model is evaluated.
		return this.model.Evaluate((a - this.start) / this.length);
	}
	
	internal double GetTimeWeight(double a) {
		return this.timeModel.Evaluate(a);
	}
	
	internal double GetEnd() {
		return this.end;
	}
	
	public IModel GetModel() {
		return this.model;
	}
	
	public double GetFactor() {
		return this.factor;
	}
	
	public void SetFactor(double a) {
		this.factor = a;
	}
	
	internal double GetStart() {
		return this.start;
	}
	
	public INodeForce GetCoreCalculator() {
		return this.coreCalculator;
	}

	public override string ToString() {
		return "WeightedCalculator{coreCalculator=" + this.coreCalculator + ", factor=" + GetFactor() + ", model=" + this.model + ", timeModel=" + this.timeModel + "}";
	}

	// The force code of the other version names this class ggbl (see the global alias above) and
	// uses these names. ggbJ, the model nearly every caller passes (distance forces over 0 to 50 or
	// 0 to 200, as OrganicLayout passes Constant), is the constant curve; VgbU, given only to the
	// circle force over 0 to 1 (as the circle bound passes Linear), is the linear one. The names
	// used only as time models keep the constant default.
	public static readonly IModel ggbJ = Constant;
	/// <summary>
	/// Fixed aliases of the standard models under the names used by code that refers to this class
	/// as ggbl. VgbU is Linear, and the others are Constant.
	/// </summary>
	public static readonly IModel VgbU = Linear;
	public static readonly IModel hgbv = Constant;
	public static readonly IModel VgbH = Constant;
	public static readonly IModel Fgbq = Constant;
	public static readonly IModel fgb9 = Constant;
	public void ugbS(double value) => SetFactor(value);
	public double Fgbi() => GetFactor();
	public void dgbr(IModel timeModel) => SetTimeModel(timeModel);
	public IModel CgbO() => GetTimeModel();
	public INodeForce cgbj() => GetCoreCalculator();
}

internal sealed class MathUtil {
	private MathUtil() {
	
	}
	
	/// <summary>
	/// Computes a power by repeated squaring. Small exponents are multiplied out directly; an even
	/// exponent squares the base and halves the exponent; an odd one above 5 returns a times
	/// Pow(a², (b - 1) / 2), since minus binds before the shift. Pow(2, 12) becomes Pow(4, 6), then
	/// Pow(16, 3), giving 4096. Pow(2, 7) is 2 * Pow(4, 3) = 128.
	/// </summary>
	internal static double Pow(double a, int b) {
		while (true) {
			if (b < 0) {
				throw new ArgumentException("Negative exponents not allowed");
			}switch (b) {
				case 0: return 1;
				case 1: return a;
				case 2: return a * a;
				case 3: return a * a * a;
				case 4: return a * a * a * a;
				case 5: return a * a * a * a * a;
			}
			if (!IsEven(b)) {
				break;
			}
			a *= a;
			b >>= 1;
		}
		return a * Pow(a * a, b - 1 >> 1);
	}
	
	internal static bool IsOdd(long a) {
		return (a & 1L) == 1L;
	}
	
	internal static bool IsEven(long a) {
		return (a & 1L) == 0L;
	}
	
	/// <summary>
	/// Computes a sample standard deviation from the count a, the sum b and the sum of squares c,
	/// as sqrt((a·c − b²) / (a(a − 1))). For the values 1, 2, 3 this is sqrt((42 − 36) / 6) = 1. A
	/// negative difference from rounding, and any result below 0.001, both give 0.
	/// </summary>
	internal static double StandardDeviation(int a, double b, double c) {
		if (a == 0) {
			return 0.0d;
		}
		if (a == 1) {
			return 0.0d;
		}
		if (b == 0.0d && c == 0.0d) {
			return 0.0d;
		}
		double d = a * c - b * b;
		if (d < 0.0d) {
			return 0.0d;
		}
		double e = Math.Sqrt(d / ((double) a * (double) (a - 1)));
		if (e < 0.001) {
			return 0.0d;
		}
		if (double.IsNaN(e)) {
			throw new ArgumentException("deviation is NaN");
		}
		return e;
	}
}

/// <summary>
/// Sets only the z component of c, to the negated z of qyA6() times kND6() raised to the exponent.
/// The x and y components stay as the caller left them.
/// </summary>
internal class FlatteningCalculator : INodeForce  {
	public static FlatteningCalculator Create(bool a) {
		if (a) {
			return new MarkedFlatteningCalculator();
		}
		return new FlatteningCalculator();
	}

	private int exponent = 1;
	public virtual Point3D NNDI(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b, Point3D c) {
		Point3D d = a.qyA6();
		c.SetZ(-d.GetZ() * MathUtil.Pow(b.kND6(), this.GetExponent()));
		return c;
	}
	
	public int GetExponent() {
		return this.exponent;
	}
	
	public void SetExponent(int a) {
		this.exponent = a;
	}
	public class MarkedFlatteningCalculator : FlatteningCalculator {
		private double factor = 1.0d;
		public double GetFactor() {
			return this.factor;
		}
		
		public void SetFactor(double a) {
			this.factor = a;
		}
		
		/// <summary>
		/// Nodes for which HasParent() is true get the flattening force multiplied by the factor.
		/// </summary>
		public override Point3D NNDI(OrganicLayoutState.OrganicNodeInfo a, OrganicLayoutContext b, Point3D c) {
			base.NNDI(a, b, c);
			if (a.HasParent()) {
				c.Scale(this.GetFactor());
			}
			return c;
		}
	}
}

internal static class GeometryUtil {
	/// <summary>
	/// Measures how much of the segment from (c, d) to (e, g) lies within the axis-aligned
	/// rectangle spanned by a and b, testing each of its four edges. Two crossings give the
	/// distance between them. With one crossing, the endpoint found inside the rectangle gives the
	/// other end. Any other count, such as none for a segment wholly inside or outside, gives 0.
	/// The width and height passed to Contains assume a is the lower corner.
	/// </summary>
	public static double GetSegmentLengthInRectangle(zaldaNia.Geometry.PointD a, zaldaNia.Geometry.PointD b, double c, double d, double e, double g) {
		PointD? h = GetSegmentIntersection(c, d, e, g, a.X, a.Y, b.X, a.Y);
		PointD? i = GetSegmentIntersection(c, d, e, g, b.X, a.Y, b.X, b.Y);
		PointD? k = GetSegmentIntersection(c, d, e, g, b.X, b.Y, a.X, b.Y);
		PointD? l = GetSegmentIntersection(c, d, e, g, a.X, b.Y, a.X, a.Y);
		
		List<PointD> m = new List<PointD>();
		if (h != null) {
			m.Add(h.Value);
		}
		if (i != null) {
			m.Add(i.Value);
		}
		if (k != null) {
			m.Add(k.Value);
		}
		if (l != null) {
			m.Add(l.Value);
		}
		if (m.Count == 2) {
			return PointD.Distance(m[0].X, m[0].Y, m[1].X, m[1].Y);
		}
		if (m.Count == 1) {
			double o = m[0].X;
			double p = m[0].Y;
			if (RectangleOps.Contains(a.X, a.Y, b.X - a.X, b.Y - a.Y, c, d)) {
				return PointD.Distance(o, p, c, d);
			}
			return PointD.Distance(o, p, e, g);
		}
		return 0.0d;
	}
	
	/// <summary>
	/// Intersects the segment (a, b)–(c, d) with the segment (e, g)–(h, i). l and m are the
	/// positions along each segment, and both must lie in [0, 1]. Parallel or collinear segments
	/// give null, since k is then 0.
	/// </summary>
	public static PointD? GetSegmentIntersection(double a, double b, double c, double d, double e, double g, double h, double i) {
		double k = (a - c) * (g - i) - (b - d) * (e - h);
		if (k == 0.0d) {
			return null;
		}
		double l = ((a - e) * (g - i) - (b - g) * (e - h)) / k;
		double m = ((a - e) * (b - d) - (b - g) * (a - c)) / k;
		if (l >= 0d && l <= 1d && m >= 0d && m <= 1d) {
			double p = a + l * (c - a);
			double o = b + l * (d - b);
			return new PointD(p, o);
		}
		return null;
	}
	/// <summary>
	/// The point where the line through a along direction b meets the line through c along
	/// direction d; null for parallel lines.
	/// </summary>
	internal static PointD? IntersectLines(PointD a, Vector2D b, PointD c, Vector2D d) {
		// The 2D cross product of the two directions; below 1e-9 in size, the lines count as
		// parallel. t is not limited to any range, so the lines are treated as unbounded.
		double denominator = b.GetX() * d.GetY() - b.GetY() * d.GetX();
		if (Math.Abs(denominator) < 1.0E-9) {
			return null;
		}
		double t = ((c.X - a.X) * d.GetY() - (c.Y - a.Y) * d.GetX()) / denominator;
		return new PointD(a.X + t * b.GetX(), a.Y + t * b.GetY());
	}
}
}
