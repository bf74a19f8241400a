/*
 * Runs a force-directed layout on a LayoutGraph. Each node gets an OrganicNodeInfo holding a 3D
 * position, a heat and a radius. Rounds of per-node force jobs, in shuffled order, move each node
 * by its heat along the direction of the summed gravity, depth-centering, edge attraction and node
 * repulsion. ApplyLayout wraps ApplyLayoutCore in the stage stack, and ApplyLayoutCore calls
 * PrepareGrouping for grouped graphs or Prepare for flat ones. It then loops until heat or the
 * step budget runs out, and ApplyResult and RestoreGrouping write positions back and undo the
 * helper edges. Every move updates the shared sums heatSum, heatSquareSum and centerSum
 * incrementally, and the force terms read them; when QgNj is set it is called at fixed points in
 * this flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
#pragma warning disable 618

namespace W3
{
	/// <summary>
	///  Our implementation of an organic layouter
	/// </summary>
	sealed class OrganicLayoutCore : ILayoutAlgorithm
	{
		/* sum of the heat of all movable nodes */
		private double heatSum;

		/* sum of the squared heat of all movable nodes */
		private double heatSquareSum;

		/* sum of the locations of all movable nodes */
		private Vector3D centerSum;

		/* upper bound for the heat of a node */
		private double maxHeat;

		/* graph to layout */
		private LayoutGraph graph;

		/* array of node data. Will be destroyed at end of algorithm. */
		private OrganicNodeInfo[] nodeInfos;

		/* number of nodes to be laid out. */
		private int nodeCount;

		/* array of free nodes to be laid out. */
		private OrganicNodeInfo[] movableInfos;

		/* randomizer for small preturbations and node selection */
		internal RandomSource vgN7;

		/// <summary>
		/// Gravity already scaled by Prepare to BgyU() / (6 * preferredEdgeLength), so a gravity of
		/// 1 with length 80 gives about 0.00208; a value of 0 makes AddGravity add nothing.
		/// </summary>
		private double gravityStrength;
		/// <summary>
		/// Spatial tree over every node info, read by AddGridRepulsion; it is built only in
		/// single-threaded, flat runs with more than 300 nodes and no QgNj, and is null otherwise,
		/// so the all-pairs loops are used instead.
		/// </summary>
		private PointBspTree<OrganicNodeInfo> grid;
		/// <summary>
		/// Created in Prepare and compared against maximumDuration only when the loop's untilCheck
		/// countdown reaches zero, so a run can overshoot the limit by up to one check interval.
		/// </summary>
		private LayoutStopwatch timer;
		private LayoutAbortController abortController;
		/// <summary>
		/// preferredEdgeLength raised to -(attractionExponent + 1), set in Prepare; with length 80
		/// and exponent 1 it is 1/6400, so attraction at distance d grows as (d/80) squared.
		/// </summary>
		private double attractionFactor;
		/// <summary>
		/// preferredEdgeLength raised to repulsionExponent + 1, e.g. 6400 for length 80 and
		/// exponent 1; the repulsion terms divide it by powers of distance, so attraction and
		/// repulsion between two linked nodes balance near the preferred length.
		/// </summary>
		private double repulsionFactor;
		/// <summary>
		/// Per-edge copies of the two factors above, indexed by edge.Index and filled in Prepare
		/// only when useEdgeLengths is switched on, using each edge's own preferred length.
		/// </summary>
		private double[] edgeAttractionFactors;
		private double[] edgeRepulsionFactors;
		private LayoutGraphGrouping grouping;
		/// <summary>
		/// Built only for grouped graphs; AddEdgeLengthAttraction and AddAttraction ask it for the
		/// incoming and outgoing boundary edges of fixed-contents groups.
		/// </summary>
		private zaldaNia.Layout.Partial.GroupBoundaryEdges groupEdges;
		/// <summary>
		/// Helper edges from each grouped node to every proper ancestor, added to the graph by
		/// PrepareGrouping and removed again by RemoveParentChildEdges, so they never outlive a
		/// run.
		/// </summary>
		private IList<Edge> parentChildEdges;
		/// <summary>
		/// Edges whose two ends lie in the same outermost fixed-contents group; they are removed
		/// from the graph for the run and reinserted, with shifted bends, by ReinsertInnerEdges.
		/// </summary>
		private IList<Edge> hiddenInnerEdges;
		/// <summary>
		/// Top-left corner of each fixed-contents group before the run; ReinsertInnerEdges
		/// subtracts it from the final corner to get the offset applied to the hidden edges' bends.
		/// </summary>
		private IDictionary<Node, PointD> originalGroupLocations;
		/// <summary>
		/// Per-edge classification allocated in Prepare; an entry of 0 means the edge gets the
		/// plain attraction and repulsion treatment, other values select the group-related cases in
		/// the force methods.
		/// </summary>
		private OrganicEdgeType[] edgeTypes;
		/// <summary>
		/// Group attraction factor, computed in PrepareGrouping as preferredEdgeLength raised to
		/// -(groupAttractionExponent + 1).
		/// </summary>
		private double groupAttraction;
		/// <summary>
		/// Spring factor for parent-child helper edges, computed in PrepareGrouping from the group
		/// compactness and preferredEdgeLength.
		/// </summary>
		private double groupSpring;
		/// <summary>
		/// Per node index, -1 or the index of the outermost fixed-contents group containing the
		/// node; nodes with an entry are left out of movableInfos and only move with that group.
		/// </summary>
		private int[] representatives;
		internal OrganicScopeData sgND;
		internal RgLJ QgNj;
		private bool skipDepthCentering;
		private bool multiThreaded;
		private bool deterministic;
		private double gravity;

		/* layouter stage architecture */
		[NotNull]
		public LayoutStageStack AgyN => stageStack;

		/* preferred edge length. Default is 80. */
		private double preferredEdgeLength = 80;
		/// <summary>
		/// Chosen in Prepare; true makes ForceJob use the per-edge AddEdgeLength* force pair, false
		/// the global-factor AddAttraction and AddRepulsion pair.
		/// </summary>
		private bool useEdgeLengths = true;
		/// <summary>
		/// Time budget in milliseconds for the force loop; Jgyt rejects negative values.
		/// </summary>
		private long maximumDuration = 30000;
		/// <summary>
		/// Must be true for the grid to be built; the other conditions are checked in
		/// ApplyLayoutCore.
		/// </summary>
		internal bool IgNL = true;

		/* exponent of the attractive forces */
		private sbyte attractionExponent = 1;

		/* exponent of the repulsive forces */
		private sbyte repulsionExponent = 1;
		/// <summary>
		/// Overwritten in Prepare with 1 + 100000 / nodeCount, e.g. 101 for 1000 nodes or 100001
		/// for a single node, so time and abort checks happen about every 100000 node moves.
		/// </summary>
		private int checkInterval = 1000;
		/// <summary>
		/// Both group exponents are overwritten in PrepareGrouping according to the group
		/// compactness before any force is computed.
		/// </summary>
		private int groupAttractionExponent = 1;
		private int groupSpringExponent = 1;
		/// <summary>
		/// Validated to [0,1] by Mgyr and mapped to groupAttraction and groupSpring in
		/// PrepareGrouping.
		/// </summary>
		private double groupCompactness = 0.2;
		private readonly LayoutStageStack stageStack = new LayoutStageStack();
		private IGroupBoundsCalculator groupBoundsCalculator = new GroupBoundsCalculator();
		/// <summary>
		/// Multiplied by preferredEdgeLength to give the starting heat, e.g. 0.65 * 80 = 52, before
		/// the clamp in Prepare.
		/// </summary>
		private double initialHeatFactor = 0.65;
		/// <summary>
		/// Evaluates to 1.0; ApplyLayoutCore squares it and multiplies by the movable count, so
		/// with 50 movable nodes the loop ends once heatSum drops to 50.
		/// </summary>
		private double finalHeatFactor = Math.Max(0.1, 1.0);
		/// <summary>
		/// The step budget is iterationFactor * n * n + 20 * n node moves for n movable nodes, but
		/// never less than 10000.
		/// </summary>
		private double iterationFactor = 3;
		private bool considerNodeSizes = true;
		/// <summary>
		/// Scratch stack for the tree walk in AddGridRepulsion; together with gridForce it is
		/// shared across calls, which only happens when the grid exists, and that in turn only
		/// happens with multithreading off.
		/// </summary>
		private readonly int[] cellStack = new int[32];
		private readonly Vector3D gridForce = new Vector3D();
		/// <summary>
		/// With Hg5i the OrganicNodeInfo constructor starts every node at the origin;
		/// GetInitialPlacement replaces this with vg5S whenever the scope is not a full layout.
		/// </summary>
		private InitialPlacement initialPlacement = InitialPlacement.Hg5i;

		public OrganicLayoutCore()
		{
			// Configures the stage stack once; the settings can be changed later through AgyN.
			Initialize();
		}

		private void Initialize()
		{
			// Enables the stack's default stages, then switches group hiding off and selects
			// rounded self-loop routing.
			AgyN.EnableDefaults();
			AgyN.Get<GroupHidingStage>().Enabled = false;
			AgyN.Get<SelfLoopRouter>().RoutingStyle = SelfLoopRoutingStyle.Rounded;
		}

		internal bool QgyL() => skipDepthCentering;

		/// <summary>
		/// When set to true, ForceJob.Compute skips AddDepthCentering.
		/// </summary>
		internal void fgym(bool a) => skipDepthCentering = a;

		/// <summary>
		/// When this property is set to <code>true</code> the forces of larger graphs are computed on several threads.
		/// </summary>
		public bool LgyE() => multiThreaded;

		/// <summary>
		/// Turning this on makes ApplyLayoutCore run jobs in parallel, but only when there are at
		/// least 20 movable nodes, and it also prevents the grid from being built.
		/// </summary>
		public void ggy3(bool a) => multiThreaded = a;

		/// <summary>
		/// Sets/gets the repulsion attenuation to a value from the range [0,2] indicating minimum
		/// amount of attenuation (0) up to maximum amount of attenuation (2). The default is 1.
		/// </summary>
		public int xgy1() => repulsionExponent;

		/// <summary>
		/// Only 0, 1 and 2 are accepted; the value is stored as an sbyte and then drives
		/// repulsionFactor in Prepare and the distance powers used in the repulsion terms.
		/// </summary>
		public void rgyl(int a)
		{
			if (a > 2 || a < 0)
			{
				throw new ArgumentException("Repulsion must lie within [0,2]");
			}

			repulsionExponent = (sbyte)a;
		}

		/// <summary>
		/// Sets/gets the attraction attenuation. Use a value from the
		/// range [0,2] indicating small attenuation (0) up to higher attenuation (2). The default is 1.
		/// </summary>
		public int qgyR() => attractionExponent;

		/// <summary>
		/// Only 0, 1 and 2 are accepted; the value is stored as an sbyte and then drives
		/// attractionFactor in Prepare and the distance powers used in AddAttraction.
		/// </summary>
		public void mgye(int a)
		{
			if (a > 2 || a < 0)
			{
				throw new ArgumentException("Attraction must lie within [0,2]");
			}

			attractionExponent = (sbyte)a;
		}

		/// <summary>
		/// May be null; RestoreGrouping then falls back to a new GroupBoundsCalculator.
		/// </summary>
		[CanBeNull]
		public IGroupBoundsCalculator CgyP
		{
			get { return groupBoundsCalculator; }
			set { groupBoundsCalculator = value; }
		}

		/// <summary>
		/// Gets the group compactness in the range [0,1]. The default is 0.2.
		/// </summary>
		public double OgyO() => groupCompactness;

		/// <summary>
		/// Both bounds are inclusive; NaN fails both comparisons and is rejected like an
		/// out-of-range value.
		/// </summary>
		public void Mgyr(double a)
		{
			if (a >= 0.0 && a <= 1.0)
			{
				groupCompactness = a;
				return;
			}

			throw new ArgumentException(a + " not in [0,1]");
		}

		/// <summary>
		/// Gets the factor that determines the initial heat of the nodes relative to the preferred edge length.
		/// </summary>
		public double pgyG() => initialHeatFactor;

		/// <summary>
		/// No validation here; Prepare clamps the resulting heat to the range from 0.1 to maxHeat.
		/// </summary>
		public void BgyQ(double a) => initialHeatFactor = a;

		/// <summary>
		/// Gets the factor that determines the remaining heat at which the layout stops.
		/// </summary>
		public double mgyS() => finalHeatFactor;

		public void kgyD(double a) => finalHeatFactor = a;

		/// <summary>
		/// When this property is set to <code>true</code> a fixed random seed is used, so repeated
		/// calculation with the same input graph will calculate the same layout.
		/// </summary>
		public bool cgyw() => deterministic;

		/// <summary>
		/// When true, Prepare seeds vgN7 with a fixed value, and every ForceJob seed is drawn from
		/// vgN7, so the parallel jobs become repeatable as well.
		/// </summary>
		public void igyT(bool a) => deterministic = a;

		/// <summary>
		/// Gets the strength of the force that pulls nodes towards the center of the graph.
		/// </summary>
		public double BgyU() => gravity;

		/// <summary>
		/// Not validated; Prepare divides it by 6 * preferredEdgeLength, and 0 switches gravity
		/// off.
		/// </summary>
		public void bgyn(double a) => gravity = a;

		/// <summary>
		/// Reads sgND, so it can only be called while a run has scope data; outside a full layout
		/// it reports vg5S whatever was stored through SetInitialPlacement.
		/// </summary>
		public InitialPlacement GetInitialPlacement() => sgND.IsFullLayout ? initialPlacement : InitialPlacement.vg5S;

		public void SetInitialPlacement(InitialPlacement a) => initialPlacement = a;

		/// <summary>
		/// Determines the time limit for the main stage of this algorithm in milliseconds.
		/// </summary>
		public long vgyc() => maximumDuration;

		/// <summary>
		/// Zero is accepted and makes the first time check end the loop, unless QgNj is present.
		/// </summary>
		public void Jgyt(long a)
		{
			if (a < 0) {
				throw new ArgumentException("Negative duration: " + a);
			}

			maximumDuration = a;
		}

		/// <summary>
		/// Gets the factor that determines the maximum number of steps relative to the squared number of nodes.
		/// </summary>
		public double Kgyk() => iterationFactor;

		public void Pgyh(double a) => iterationFactor = a;

		public double Ggyp() => preferredEdgeLength;

		/// <summary>
		/// Only negative lengths are rejected; the value feeds every factor computed in Prepare and
		/// PrepareGrouping.
		/// </summary>
		public void cgyF(double a)
		{
			if (a < 0)
			{
				throw new ArgumentException("Negative preferred edge length: " + a);
			}

			preferredEdgeLength = a;
		}

		public bool Hgy0() => considerNodeSizes;

		public void KgyI(bool a) => considerNodeSizes = a;

		public void ApplyLayout(LayoutGraph layoutGraph)
		{
			// Links the stage stack around ApplyLayoutCore, so the enabled stages process the
			// graph before and after the core run.
			LayoutStageStack.LinkCoreLayouts(AgyN.Stack, new Action<LayoutGraph>(ApplyLayoutCore)).ApplyLayout(layoutGraph);
		}

		private void ApplyLayoutCore(LayoutGraph layoutGraph)
		{
			// A null graph returns without doing anything.
			if (layoutGraph == null)
			{
				return;
			}

			graph = layoutGraph;
			// Cached because the loop polls it for abort requests alongside the timer.
			abortController = graph.Context.LayoutAbortController;
			// Scope data is created here only if none was supplied, and in that case it is
			// disposed on every exit path, while scope data set by a caller is left alone.
			bool ownsScope = sgND == null;
			if (ownsScope)
			{
				sgND = OrganicScopeData.Create(layoutGraph, GetScopeDistance());
			}

			if (QgNj != null)
			{
				// The orbit hook receives a context that exposes this instance's internal arrays
				// and sums.
				QgNj.Ngmx(new OrbitContext(this));
			}

			bool grouped = !GraphPathHelpers.IsFlat(layoutGraph);
			if (grouped)
			{
				// If grouping preparation fails, the helper edges already added are removed and
				// the hidden inner edges reinserted before returning, so the graph is left
				// structurally as it was.
				if (!PrepareGrouping(layoutGraph))
				{
					RemoveParentChildEdges();
					ReinsertInnerEdges();
					if (ownsScope)
					{
						sgND.Dispose();
						sgND = null;
					}

					return;
				}
			}
			else if (!Prepare(layoutGraph))
			{
				if (ownsScope)
				{
					sgND.Dispose();
					sgND = null;
				}

				return;
			}

			if (QgNj != null)
			{
				QgNj.SgmG();
			}

			// Parallel force jobs need both the flag and at least 20 movable nodes; below that the
			// sequential path runs.
			bool parallel = LgyE() && movableInfos.Length >= 20;
			ITaskListRunner executor = parallel ? ModificationLogManager.GetLogFactory().CreateLog() : ModificationLogManager.IgnoreLogFactory.CreateLog();
			// One flag per node, reused by every sequential job and cleared before each use; the
			// force methods set entries for nodes that later repulsion loops must skip.
			bool[] closeNodes = new bool[layoutGraph.Nodes.Count];
			// A single job reused for every node on the sequential path; its info is set by Reset
			// before each Compute.
			ForceJob job = new ForceJob(this, null);
			// The parallel path works in two passes split at this index; e.g. 25 movable nodes
			// give half 12, so the passes cover indices 0 to 11 and 12 to 24.
			int half = movableInfos.Length / 2;
			long steps = 0;
			// Step budget in node moves, e.g. 100 movable nodes with factor 3 give 3 * 10000 +
			// 2000 = 32000; the next line raises any smaller budget to 10000.
			long maxSteps = (long)(Kgyk() * Square(movableInfos.Length) + 20 * movableInfos.Length);
			maxSteps = Math.Max(maxSteps, 10000);
			// Heat floor that ends the run, e.g. a final factor of 1.0 and 100 movable nodes give
			// 100.
			double minHeat = mgyS() * mgyS() * movableInfos.Length;
			layoutGraph.Call_resetChanges();
			// The grid is used only for large flat graphs without multithreading or QgNj, since
			// other runs need the pairwise loops' group and filter handling.
			if (!LgyE() && IgNL && layoutGraph.Nodes.Count > 300 && QgNj == null && !grouped)
			{
				grid = new PointBspTree<OrganicNodeInfo>(nodeInfos, info => info.AydM, info => info.bydx, info => info.Oyd8);
			}
			else
			{
				grid = null;
			}

			// Counts down in node moves; when it reaches zero or below, the timer and abort
			// controller are checked and the countdown restarts.
			int untilCheck = checkInterval;
			try
			{
				while (!IsFinished(minHeat, steps, maxSteps))
				{
					if (untilCheck <= 0)
					{
						// On a timeout or abort the loop stops, unless QgNj is present; in that
						// case QgNj.TgL6 is called and the loop goes on until IsFinished reports
						// the end.
						if (timer.ElapsedMilliseconds() > maximumDuration || abortController.Check())
						{
							if (QgNj == null)
							{
								break;
							}

							QgNj.TgL6();
						}

						untilCheck = checkInterval;
					}

					// Order changes every round, so no node is always updated first.
					ShuffleMovable();
					// Called once per round, before any force is computed, when the grid exists.
					grid?.Rg5u();
					if (!parallel)
					{
						// Each node's force is computed and its move applied right away, so nodes
						// later in the round already see the new position.
						foreach (OrganicNodeInfo info in movableInfos)
						{
							job.Reset(info);
							ArrayOps.Fill(closeNodes, false);
							job.Compute(closeNodes, vgN7);
							ApplyMove(grouped, job);
						}
					}
					else
					{
						int start = 0;
						int end = half;
						for (int pass = 0; pass < 2; pass++)
						{
							List<IRunnableTask> jobs = new List<IRunnableTask>(end - start + 1);
							for (int i = start; i < end; i++)
							{
								jobs.Add(new ForceJob(this, movableInfos[i]));
							}

							// All jobs in a pass compute their forces before any move is applied,
							// so they all read positions from before the pass; the second pass
							// then sees the first pass's moves.
							executor.RunAll<IRunnableTask>(jobs);
							for (int i = 0; i < jobs.Count; i++)
							{
								// Moves are applied in job order, which keeps the sums heatSum and
								// centerSum updated from a single thread.
								ApplyMove(grouped, (ForceJob)jobs[i]);
							}

							start = end;
							end = movableInfos.Length;
						}
					}

					if (QgNj != null)
					{
						QgNj.Run();
					}

					// Steps are counted in node moves, so one round adds the movable count to the
					// budget used by IsFinished.
					steps += movableInfos.Length;
					untilCheck -= movableInfos.Length;
				}
			}
			finally
			{
				// Disposed even if a force computation throws.
				executor.Dispose();
			}

			// Results are written even when the loop stopped early on time or abort.
			ApplyResult();
			if (grouped)
			{
				RestoreGrouping();
			}

			if (ownsScope)
			{
				sgND.Dispose();
				sgND = null;
			}

			if (QgNj != null)
			{
				QgNj.TgmU();
			}
		}

		/// <summary>
		/// Three times the preferred edge length, clamped to [50, 500]; the default of 80 gives
		/// 240, a length of 10 gives 50 and 200 gives 500.
		/// </summary>
		private double GetScopeDistance() => Math.Max(50.0, Math.Min(500.0, preferredEdgeLength * 3.0));

		private bool IsFinished(double minHeat, long steps, long maxSteps)
		{
			// With QgNj present the end condition is fully delegated to it.
			if (QgNj != null) { return QgNj.DgmM(minHeat, steps, maxSteps); }

			return heatSum <= minHeat || steps >= maxSteps;
		}

		private void ApplyMove(bool memorizeBest, ForceJob job)
		{
			OrganicNodeInfo cur = job.GetInfo();
			// UpdateHeat left the node's heat change in Jydv and the squared-heat change in LydU,
			// so adding them keeps heatSum and heatSquareSum equal to the current totals.
			heatSum += cur.Jydv;
			heatSquareSum += cur.LydU;

			// Moves the node by its heat along the force it just received; Move uses the force
			// length only to normalize the direction.
			Move(cur, cur.VydT, job.GetForceLength());

			// This flag is the grouped flag from ApplyLayoutCore; on grouped runs the parent's
			// measured extent and the node's own radius are refreshed after every move.
			if (memorizeBest)
			{
				UpdateParentRadius(cur);
				AdjustRadius(cur);
			}
		}

		private bool PrepareGrouping(LayoutGraph layoutGraph)
		{
			graph = layoutGraph;
			if (layoutGraph == null)
			{
				return false;
			}

			// A read-only grouping view; all group structure for the run is read from it.
			grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
			groupEdges = new zaldaNia.Layout.Partial.GroupBoundaryEdges(grouping);
			parentChildEdges = new List<Edge>(500);
			representatives = new int[layoutGraph.Nodes.Count];
			Node root = grouping.Root;
			bool hasFixedGroups = sgND.HasFixedGroups;
			// The fixed-group bookkeeping is skipped entirely when QgNj is present.
			if (hasFixedGroups && QgNj == null)
			{
				originalGroupLocations = new Myk<Node, PointD>();
			}

			foreach (Node node in layoutGraph.Nodes)
			{
				// -1 by default; only nodes inside a fixed-contents group get a representative
				// below.
				representatives[node.Index] = -1;
				Node parent = grouping.GetParent(node);
				if (parent != root)
				{
					bool insideFixedGroup = false;
					if (hasFixedGroups && QgNj == null)
					{
						// Walks up from the parent to see whether any ancestor below the root is a
						// fixed-contents group.
						while (parent != root)
						{
							if (sgND.IsFixedContentsGroup(parent))
							{
								insideFixedGroup = true;
								break;
							}

							parent = grouping.GetParent(parent);
						}
					}

					if (!insideFixedGroup)
					{
						parent = grouping.GetParent(node);
						while (parent != root)
						{
							// One helper edge per proper ancestor, e.g. a node in group B inside
							// group A gets edges to B and to A; Prepare later types the edge to
							// the direct parent differently from the others.
							parentChildEdges.Add(layoutGraph.CreateEdge(node, parent, null, RelativePosition.After, null, RelativePosition.After));
							parent = grouping.GetParent(parent);
						}
					}
					else
					{
						// Starts at the first fixed-contents ancestor found and keeps moving up,
						// so the outermost fixed-contents group wins, e.g. a node in fixed F1
						// inside fixed F2 is represented by F2.
						Node outermost = parent;
						parent = grouping.GetParent(parent);
						while (parent != root)
						{
							if (sgND.IsFixedContentsGroup(parent))
							{
								outermost = parent;
							}

							parent = grouping.GetParent(parent);
						}

						representatives[node.Index] = outermost.Index;
					}
				}
			}

			if (hasFixedGroups && QgNj == null)
			{
				hiddenInnerEdges = new List<Edge>(32);
				ICursor<Edge> cursor = layoutGraph.Create_Edge_Cursor();
				while (cursor.Ok)
				{
					Edge edge = cursor.Current;
					// The cursor is advanced before the edge may be removed.
					cursor.Next();
					int owner = representatives[edge.Source.Index];
					// Both ends share the same representative, so the edge runs wholly inside one
					// fixed-contents group and is hidden for the run.
					if (owner >= 0 && representatives[edge.Target.Index] == owner)
					{
						layoutGraph.Remove(edge);
						hiddenInnerEdges.Add(edge);
					}
				}
			}

			// Compactness 0 uses attraction exponent 2 with a spring factor of 0.001; values below
			// 0.1 use exponent 0 with 0.001 + 0.01c; others use exponent 0 with 0.011 + 10c³, e.g.
			// the default 0.2 gives 0.091.
			double compactness = OgyO();
			double springFactor;
			if (compactness == 0)
			{
				groupAttractionExponent = 2;
				groupSpringExponent = 0;
				springFactor = 0.001;
			}
			else if (compactness < 0.1)
			{
				groupAttractionExponent = 0;
				groupSpringExponent = 0;
				springFactor = 0.001 + 0.01 * compactness;
			}
			else
			{
				groupAttractionExponent = 0;
				groupSpringExponent = 0;
				springFactor = 0.011 + compactness * compactness * compactness * 10;
			}

			// With exponent 0 and length 80 this is 1/80 = 0.0125; with exponent 2 it is 1/512000.
			groupAttraction = Math.Pow(preferredEdgeLength, -(groupAttractionExponent + 1));
			// E.g. the default compactness and length 80 give 0.091 / 80, about 0.00114.
			groupSpring = springFactor * Math.Pow(preferredEdgeLength, -(groupSpringExponent + 1));
			// On failure the hidden inner edges are put back here, while the caller removes the
			// parent-child helper edges.
			if (!Prepare(layoutGraph))
			{
				if (hiddenInnerEdges != null)
				{
					foreach (Edge edge in hiddenInnerEdges)
					{
						layoutGraph.Reinsert(edge);
					}

					hiddenInnerEdges.Clear();
				}

				return false;
			}

			// Once a fixed group has claimed its descendants, any later fixed group among them
			// does not overwrite their parent link or relative coordinates.
			bool[] handled = new bool[layoutGraph.Nodes.Count];
			foreach (Node node in grouping.GetDescendants(grouping.Root))
			{
				OrganicNodeInfo info = nodeInfos[node.Index];
				if (grouping.IsGroupNode(node))
				{
					if (QgNj == null && sgND.IsFixedContentsGroup(node))
					{
						// Fixed-contents groups keep their original corner, get state ig82 and
						// list all their descendants, whose coordinates become offsets from the
						// group center with z set to 0.
						originalGroupLocations[node] = node.Layout.TopLeft;
						info.gydE(hgxz.ig82);
						ILinkedItemEnumerable<Node> descendants = grouping.GetDescendants(node);
						info.bydJ = new List<Node>(descendants);
						if (!handled[node.Index])
						{
							foreach (Node descendant in descendants)
							{
								OrganicNodeInfo descendantInfo = nodeInfos[descendant.Index];
								descendantInfo.FydD = info;
								handled[descendant.Index] = true;
								descendantInfo.AydM = descendant.Layout.CenterX - node.Layout.CenterX;
								descendantInfo.bydx = descendant.Layout.CenterY - node.Layout.CenterY;
								descendantInfo.Oyd8 = 0;
							}
						}
					}
					else if (QgNj != null && sgND.IsFixedBoundsGroup(node))
					{
						// With QgNj present, fixed-bounds groups get state ug8g, which
						// ForceJob.Compute treats as receiving no forces.
						info.gydE(hgxz.ug8g);
					}
					else
					{
						List<Node> children = grouping.GetChildren(node).ToList();
						if (children.Count == 0)
						{
							// A group without children is treated like a plain node (og8d); a
							// non-empty one gets state xg8W and its direct children in bydJ.
							info.gydE(hgxz.og8d);
						}
						else
						{
							info.gydE(hgxz.xg8W);
							info.bydJ = children;
						}
					}
				}
				else if (!info.RydS)
				{
					// Plain nodes get og8d unless Prepare already gave them the Ig87 state that
					// sets RydS.
					info.gydE(hgxz.og8d);
				}

				// Nodes not claimed by a fixed group link to their direct parent's info; nodes at
				// top level keep a null parent.
				if (info.FydD == null && grouping.GetParent(node) != grouping.Root)
				{
					info.FydD = nodeInfos[grouping.GetParent(node).Index];
				}
			}

			// Sizes every non-empty group bottom-up from its children's radii; the value returned
			// for the root is discarded.
			ComputeGroupRadius(grouping, grouping.Root);
			return true;
		}

		/// <summary>
		/// Recursive size estimate for a group. Non-empty, non-fixed child groups are sized first
		/// and get the result as both Cydw and cydr, while other children contribute their current
		/// radius. For two children of radius 20 and a length of 80: sum = 2400, sqrt(2400 / 3) ≈
		/// 28.3, plus 72 gives 100.3, squared times 2 gives about 20112, and sqrt * 0.5 + 80 ≈
		/// 150.9. A group with no children yields exactly the preferred length.
		/// </summary>
		private double ComputeGroupRadius(LayoutGraphGrouping groupingView, Node parent)
		{
			ILinkedItemEnumerable<Node> children = groupingView.GetChildren(parent);
			double sum = 0;
			foreach (Node child in children)
			{
				double radius;
				OrganicNodeInfo info = nodeInfos[child.Index];
				if (groupingView.IsGroupNode(child) && groupingView.GetChildren(child).Count > 0 && info.rydi != hgxz.ig82)
				{
					radius = ComputeGroupRadius(groupingView, child);
					info.Cydw = radius;
					info.cydr = radius;
				}
				else
				{
					radius = nodeInfos[child.Index].cydr;
				}

				sum += radius * radius * 3;
			}

			return Math.Sqrt(Square(Math.Sqrt(sum / (children.Count + 1)) + preferredEdgeLength * 0.9) * children.Count) * 0.5 + preferredEdgeLength;
		}

		private void RemoveParentChildEdges()
		{
			if (parentChildEdges != null)
			{
				foreach (Edge edge in parentChildEdges)
				{
					// Edges already gone from the graph are skipped.
					if (graph.Contains(edge))
					{
						graph.Remove(edge);
					}
				}
			}
		}

		private void ReinsertInnerEdges()
		{
			if (hiddenInnerEdges != null)
			{
				foreach (Edge edge in hiddenInnerEdges)
				{
					// Bends of a reinserted edge are shifted by the displacement of the group
					// recorded as its source's parent, so the edge moves rigidly with that group.
					graph.Reinsert(edge);
					if (edge.Bends.Count > 0)
					{
						Node group = nodeInfos[edge.Source.Index].FydD.mydY;
						PointD current = group.Layout.TopLeft;
						// Every hidden edge has ends inside a fixed-contents group, and
						// PrepareGrouping stored that group's original corner.
						PointD original = originalGroupLocations[group];
						double dx = current.X - original.X;
						double dy = current.Y - original.Y;
						foreach (Bend bend in edge.Bends)
						{
							bend.X = bend.X + dx;
							bend.Y = bend.Y + dy;
						}
					}
				}
			}
		}

		private void RestoreGrouping()
		{
			// Helper edges go first, so the bounds computation below sees only the graph's own
			// edges.
			RemoveParentChildEdges();
			ReinsertInnerEdges();
			if (QgNj == null)
			{
				// The bounds calculator considers node labels exactly when the label position
				// keeper stage stores node labels; the calculator's own setting is restored
				// afterwards.
				bool considerLabels = AgyN.Get<LabelPositionKeeperStage>()?.GetStoreNodeLabels() ?? false;
				IGroupBoundsCalculator calculator = CgyP ?? new GroupBoundsCalculator();
				bool oldConsiderLabels = false;
				if (calculator is GroupBoundsCalculator boundsCalculator)
				{
					oldConsiderLabels = boundsCalculator.ConsiderNodeLabels;
					boundsCalculator.ConsiderNodeLabels = considerLabels;
				}

				// Empty groups keep their current bounds; all others are delegated to the chosen
				// calculator.
				EmptyGroupBoundsCalculator wrapper = new EmptyGroupBoundsCalculator(calculator);
				// Per-group layout algorithms registered under GroupNodeLayoutDataKey are hidden
				// while RecursiveGroupLayout runs with a null core, so it only recomputes group
				// bounds; the token restores them afterwards.
				RestoreToken token = graph.Context.HideItemData<ILayoutAlgorithm>(RecursiveGroupLayout.GroupNodeLayoutDataKey);
				using (graph.Context.PushLayer(null))
				{
					new RecursiveGroupLayout(null, wrapper).ApplyLayout(graph);
				}

				token.Restore();
				if (calculator is GroupBoundsCalculator restoredCalculator)
				{
					restoredCalculator.ConsiderNodeLabels = oldConsiderLabels;
				}
			}

			// Drops all per-run grouping state, so a later flat run does not see stale helper
			// edges or types.
			parentChildEdges = null;
			representatives = null;
			edgeTypes = null;
			if (grouping != null)
			{
				grouping = null;
				groupEdges = null;
			}

			hiddenInnerEdges = null;
		}

		private bool Prepare(LayoutGraph layoutGraph)
		{
			// Fails for null or empty graphs; a false result makes ApplyLayoutCore return without
			// moving anything.
			if (layoutGraph == null || layoutGraph.Nodes.Count < 1)
			{
				return false;
			}

			graph = layoutGraph;
			timer = new LayoutStopwatch();
			nodeCount = layoutGraph.Nodes.Count;
			nodeInfos = new OrganicNodeInfo[nodeCount];
			// E.g. 1000 nodes check the timer every 101 node moves, 100000 nodes every 2.
			checkInterval = 1 + 100000 / nodeCount;
			gravityStrength = BgyU() / (preferredEdgeLength * 6);
			attractionFactor = Math.Pow(preferredEdgeLength, -(attractionExponent + 1));
			repulsionFactor = Math.Pow(preferredEdgeLength, repulsionExponent + 1);
			heatSum = 0;
			heatSquareSum = 0;
			centerSum = new Vector3D();
			// Upper bound for any node's heat, e.g. 1600 for length 80, and never below 10.
			maxHeat = Math.Max(20 * preferredEdgeLength, 10);
			// Fixed seed when deterministic, otherwise a fresh source; the seed is taken as it
			// stands.
			vgN7 = cgyw() ? new RandomSource(666) : new RandomSource();
			double initialHeat;
			// Interpolating placement starts cooler: with factor 0.65 and length 80 the heat is 39
			// here and 52 otherwise, always clamped to the range from 0.1 to maxHeat.
			if (GetInitialPlacement() == InitialPlacement.vg5S)
			{
				initialHeat = Math.Max(0.1, Math.Min(pgyG() * preferredEdgeLength * 0.75, maxHeat));
			}
			else
			{
				initialHeat = Math.Max(0.1, Math.Min(pgyG() * preferredEdgeLength, maxHeat));
			}

			// Must end up equal to the number of slots the fill loop below claims; any difference
			// triggers the exception after that loop.
			int movableCount = nodeCount;
			int freeCount = 0;
			switch (sgND.Mode)
			{
				case ScopeMode.Neighborhood:
					{
						// Neighborhood mode counts laid-out nodes without a representative and
						// returns false if none of them is movable; edges touching any counted
						// node get their paths reset.
						bool[] affected = new bool[layoutGraph.Nodes.Count];
						movableCount = 0;
						foreach (Node node in layoutGraph.Nodes)
						{
							if (representatives == null || representatives[node.Index] < 0)
							{
								if (IsMovable(node))
								{
									freeCount++;
									affected[node.Index] = true;
								}

								if (sgND.IsLaidOut(node))
								{
									movableCount++;
									affected[node.Index] = true;
								}
							}
						}

						if (freeCount < 1)
						{
							return false;
						}

						foreach (Edge edge in layoutGraph.Edges)
						{
							if (affected[edge.Source.Index] || affected[edge.Target.Index])
							{
								edge.ResetPath(true);
							}
						}

						break;
					}

				case ScopeMode.Partial:
					{
						movableCount = 0;
						foreach (Edge edge in layoutGraph.Edges)
						{
							// Partial mode resets the paths of edges with a movable end and counts
							// movable nodes without a representative.
							if (IsMovable(edge.Source) || IsMovable(edge.Target))
							{
								edge.ResetPath(true);
							}
						}

						foreach (Node node in layoutGraph.Nodes)
						{
							if (IsMovable(node) && (representatives == null || representatives[node.Index] < 0))
							{
								movableCount++;
							}
						}

						break;
					}

				default:
					{
						// Full layout resets every edge path; all nodes are movable except those
						// with a representative.
						foreach (Edge edge in layoutGraph.Edges)
						{
							edge.ResetPath(true);
						}

						if (representatives != null)
						{
							for (int i = 0; i < representatives.Length; i++)
							{
								if (representatives[i] >= 0)
								{
									movableCount--;
								}
							}
						}

						break;
					}
			}

			// Filled from the end by pre-decrementing movableCount, so the counter reaches exactly
			// 0 when every slot is used.
			movableInfos = new OrganicNodeInfo[movableCount];
			foreach (Node node in layoutGraph.Nodes)
			{
				OrganicNodeInfo info;
				// Nodes that QgNj.Hgmn selects get state Ig87, which sets RydS, so Compute adds no
				// forces to them and every repulsion loop skips them.
				if (QgNj != null && QgNj.Hgmn(node))
				{
					info = new OrganicNodeInfo(node, initialHeat, true, preferredEdgeLength, nodeCount, vgN7, InitialPlacement.Hg5i);
					info.gydE(hgxz.Ig87);
					nodeInfos[node.Index] = info;
					movableInfos[--movableCount] = info;
					continue;
				}

				bool represented = representatives != null && representatives[node.Index] >= 0;
				switch (sgND.Mode)
				{
					case ScopeMode.Neighborhood:
						if (IsMovable(node))
						{
							info = new OrganicNodeInfo(node, initialHeat, true, preferredEdgeLength, nodeCount, vgN7, GetInitialPlacement());
							if (!represented)
							{
								movableInfos[--movableCount] = info;
							}
							else
							{
								// A represented node keeps an info for force lookups but gets no
								// heat and no slot of its own.
								info.Hyde = 0;
							}
						}
						else
						{
							info = new OrganicNodeInfo(node, 0, false, preferredEdgeLength, nodeCount, vgN7, GetInitialPlacement());
							info.NydQ = sgND.GetNodeOrder(node);
							if (sgND.IsInNeighborhood(node) && sgND.IsLaidOut(node) && !represented)
							{
								movableInfos[--movableCount] = info;
								// Fixed nodes in the neighborhood move too, with heat falling with
								// their order, e.g. with a starting heat of 39, order 0 gives 19.5
								// and order 2 gives 9.75.
								info.Hyde = initialHeat / (info.NydQ + 2);
							}
						}

						break;
					case ScopeMode.Partial:
						if (IsMovable(node))
						{
							info = new OrganicNodeInfo(node, initialHeat, true, preferredEdgeLength, nodeCount, vgN7, GetInitialPlacement());
							if (!represented)
							{
								movableInfos[--movableCount] = info;
							}
							else
							{
								info.Hyde = 0;
							}
						}
						else
						{
							info = new OrganicNodeInfo(node, 0, false, preferredEdgeLength, nodeCount, vgN7, GetInitialPlacement());
						}

						break;
					default:
						info = new OrganicNodeInfo(node, initialHeat, true, preferredEdgeLength, nodeCount, vgN7, GetInitialPlacement());
						if (!represented)
						{
							movableInfos[--movableCount] = info;
						}
						else
						{
							info.Hyde = 0;
							info.Oyd8 = 0;
						}

						break;
				}

				nodeInfos[node.Index] = info;
			}

			if (QgNj != null)
			{
				foreach (OrganicNodeInfo info in nodeInfos)
				{
					// Every node gets a fresh helper object holding its starting heat; movable
					// nodes outside fixed-bounds groups are flagged with dgLx before QgNj.FgmT
					// runs.
					info.eydn = new AgLu();
					info.eydn.ngL8 = info.Hyde;
				}

				foreach (OrganicNodeInfo info in movableInfos)
				{
					if (!sgND.IsFixedBoundsGroup(info.mydY))
					{
						info.eydn.dgLx = true;
					}
				}

				QgNj.FgmT();
			}

			// Starting sums over movable nodes only; from here on ApplyMove and Move keep them up
			// to date incrementally.
			foreach (OrganicNodeInfo info in movableInfos)
			{
				heatSum += info.Hyde;
				heatSquareSum += Square(info.Hyde);
				centerSum.Vyd7 += info.AydM;
				centerSum.KydX += info.bydx;
				centerSum.uyd5 += info.Oyd8;
			}

			if (movableCount > 0)
			{
				// Guards the counting invariant described where movableCount is declared.
				throw new Exception("Unexpected number of nodes allocated!");
			}

			// Per-edge factors are used when a preferred-length map is registered or in
			// neighborhood mode; e.g. an edge length of 40 with exponent 1 gives attraction 1/1600
			// and repulsion 1600.
			if (layoutGraph.Context.GetItemData<double?>(OrganicLayout.PreferredEdgeLengthDataKey) != null || sgND.Mode == ScopeMode.Neighborhood)
			{
				useEdgeLengths = true;
				edgeAttractionFactors = new double[layoutGraph.Edges.Count];
				edgeRepulsionFactors = new double[layoutGraph.Edges.Count];
				foreach (Edge edge in layoutGraph.Edges)
				{
					double length = GetPreferredEdgeLength(edge);
					edgeAttractionFactors[edge.Index] = Math.Pow(length, -(attractionExponent + 1));
					edgeRepulsionFactors[edge.Index] = Math.Pow(length, repulsionExponent + 1);
				}
			}
			else
			{
				useEdgeLengths = false;
			}

			// The neighbor interpolation runs only when WgOl is false; GetInitialPlacement then reports vg5S as
			// the placement.
			if (!sgND.IsFullLayout)
			{
				if (QgNj == null)
				{
					InterpolateNeighbors();
				}
				else if (QgNj.AgmI == null)
				{
					InterpolateOrbitNeighbors();
				}
			}

			// Allocated on every successful preparation, so edgeTypes is non-null for the whole
			// force loop; on flat graphs every entry stays 0.
			edgeTypes = new OrganicEdgeType[layoutGraph.Edges.Count];
			if (grouping != null)
			{
				foreach (Edge edge in parentChildEdges)
				{
					if (grouping.GetParent(edge.Source) == edge.Target)
					{
						// The helper edge to a node's direct parent becomes hgRT, while helper
						// edges to further ancestors become GgRv.
						edgeTypes[edge.Index] = OrganicEdgeType.hgRT;
					}
					else
					{
						edgeTypes[edge.Index] = OrganicEdgeType.GgRv;
					}
				}

				foreach (Edge edge in layoutGraph.Edges)
				{
					int index = edge.Index;
					// Remaining edges, the graph's own ones, become YgRJ if the grouping view
					// calls them normal and SgRU otherwise.
					if (edgeTypes[index] == 0)
					{
						if (grouping.IsNormalEdge(edge))
						{
							edgeTypes[index] = OrganicEdgeType.YgRJ;
						}
						else
						{
							edgeTypes[index] = OrganicEdgeType.SgRU;
						}
					}
				}
			}

			// False when no node is left to move, which ends the run before the loop.
			return movableInfos.Length != 0;
		}

		/* places fixed nodes next to movable nodes at the average location of their neighbors */
		private void InterpolateNeighbors()
		{
			// Worklist pass over the nodeMap marks, where null means unseen, visitedObject queued
			// and doneObject processed. It is seeded with movable neighbors of movable nodes, and
			// each popped node is placed at the average position of its movable or already
			// processed neighbors. The sums are truncated to int at every step: x values 10.7 and
			// 20.4 give (int)10.7 = 10, then (int)30.4 = 30, and an average of 15.
			YList<Node> nodes = new YList<Node>();
			IMapper<Node, object> nodeMap = graph.CreateNodeDataMap<object>();
			object visitedObject = new object();
			object doneObject = new object();
			foreach (Node cur in graph.Nodes)
			{
				if (IsMovable(cur))
				{
					foreach (Node neighbour in cur.Neighbors)
					{
						if (IsMovable(neighbour) && nodeMap[neighbour] == null)
						{
							nodeMap[neighbour] = visitedObject;
							nodes.AddLast(neighbour);
						}
					}
				}
			}

			// Nodes found while processing are queued too, so the pass spreads through the movable
			// part reached from the seeds.
			while (nodes.tRP != 0)
			{
				Node curNode = nodes.Pop();
				int numNeighbors = 0;
				int dx = 0;
				int dy = 0;
				foreach (Node neighbor in curNode.Neighbors)
				{
					if (nodeMap[neighbor] == null && IsMovable(neighbor))
					{
						nodeMap[neighbor] = visitedObject;
						nodes.AddLast(neighbor);
					}

					if (IsMovable(neighbor) || nodeMap[neighbor] == doneObject)
					{
						dx = (int)(dx + nodeInfos[neighbor.Index].AydM);
						dy = (int)(dy + nodeInfos[neighbor.Index].bydx);
						numNeighbors++;
					}
				}

				if (numNeighbors > 0)
				{
					nodeInfos[curNode.Index].AydM = dx / numNeighbors;
					nodeInfos[curNode.Index].bydx = dy / numNeighbors;
				}

				nodeMap[curNode] = doneObject;
			}

			// The temporary node map is released once the pass ends.
			graph.DisposeDataMap<object>(nodeMap);
		}
		
		/// <summary>
		/// Movable means both in the core of the scope and laid out.
		/// </summary>
		private bool IsMovable(Node a) => sgND.IsCore(a) && sgND.IsLaidOut(a);

		private void InterpolateOrbitNeighbors()
		{
			// Same pass as InterpolateNeighbors, but only nodes whose helper object carries dgLx
			// count as movable; it runs when QgNj is present and its AgmI is null.
			YList<Node> nodes = new YList<Node>();
			IMapper<Node, object> nodeMap = graph.CreateNodeDataMap<object>();
			object visitedObject = new object();
			object doneObject = new object();
			foreach (Node cur in graph.Nodes)
			{
				if (nodeInfos[cur.Index].eydn.dgLx && IsMovable(cur))
				{
					foreach (Node neighbour in cur.Neighbors)
					{
						if (nodeInfos[neighbour.Index].eydn.dgLx && IsMovable(neighbour) && nodeMap[neighbour] == null)
						{
							nodeMap[neighbour] = visitedObject;
							nodes.AddLast(neighbour);
						}
					}
				}
			}

			while (nodes.tRP != 0)
			{
				Node curNode = nodes.Pop();
				int numNeighbors = 0;
				int dx = 0;
				int dy = 0;
				foreach (Node neighbor in curNode.Neighbors)
				{
					OrganicNodeInfo linfo = nodeInfos[neighbor.Index];
					if (nodeMap[neighbor] == null && IsMovable(neighbor) && linfo.eydn.dgLx)
					{
						nodeMap[neighbor] = visitedObject;
						nodes.AddLast(neighbor);
					}

					if ((linfo.eydn.dgLx && IsMovable(neighbor)) || nodeMap[neighbor] == doneObject)
					{
						dx = (int)(dx + nodeInfos[neighbor.Index].AydM);
						dy = (int)(dy + nodeInfos[neighbor.Index].bydx);
						numNeighbors++;
					}
				}

				if (numNeighbors > 0)
				{
					nodeInfos[curNode.Index].AydM = dx / numNeighbors;
					nodeInfos[curNode.Index].bydx = dy / numNeighbors;
				}

				nodeMap[curNode] = doneObject;
			}

			graph.DisposeDataMap<object>(nodeMap);
		}

		/* randomly permutes the movable nodes. */
		private void ShuffleMovable()
		{
			// Walks from the last slot down, swapping each slot with a position drawn from
			// vgN7.PNoX(cnt + 1); one node, or none, leaves the order unchanged.
			for (int cnt = movableInfos.Length - 1; cnt > 0; cnt--)
			{
				int pos = vgN7.PNoX(cnt+1);
				OrganicNodeInfo tmpinfo = movableInfos[pos];
				movableInfos[pos] = movableInfos[cnt]; 
				movableInfos[cnt] = tmpinfo;
			}
		}

		/* computes attraction of adjacent nodes based on the preferred lengths of incoming and outgoing edges. */
		private void AddEdgeLengthAttraction(OrganicNodeInfo linfo, Vector3D ret, bool[] closeNodes)
		{
			// Force terms for one node when per-edge lengths are used. The node and each neighbor
			// it visits are marked in closeNodes, so the repulsion pass that follows skips them.
			// For nodes with children and a positive Cydw, helper-edge springs are scaled by (zydj
			// / Cydw) cubed times groupSpring, e.g. 1.728 * groupSpring when the content extends
			// 1.2 times the computed radius.
			int tmpidx = linfo.mydY.GetRawIndex();

			double x = 0;
			double y = 0;
			double z = 0;
			closeNodes[tmpidx] = true;
			double bendMovementConstraint;
			if (linfo.bydJ != null && linfo.Cydw > 0)
			{
				double zfrac = linfo.zydj / linfo.Cydw;
				bendMovementConstraint = zfrac * zfrac * zfrac * groupSpring;
			}
			else
			{
				bendMovementConstraint = 0;
			}

			bool constraintsApplied = edgeTypes == null;
			// Fixed-contents groups also feel their boundary edges. The far end's position
			// includes its own fixed parent's offset, and the near end is taken as this group plus
			// its inner node.
			if (linfo.rydi == hgxz.ig82)
			{
				for (ListCell<Edge> spec = groupEdges.GetIncomingEdges(linfo.mydY).FirstCell; spec != null; spec = spec.Next)
				{
					Edge edge = spec.Info;

					OrganicNodeInfo specInfo = nodeInfos[edge.Source.GetRawIndex()];
					int adjidx = edge.Target.GetRawIndex();
					OrganicNodeInfo adjInfo = nodeInfos[adjidx];
					closeNodes[adjidx] = true;
					double xd, yd, zd;
					if (specInfo.FydD != null && specInfo.FydD.rydi == hgxz.ig82)
					{
						xd = specInfo.FydD.AydM + specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.FydD.bydx + specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.FydD.Oyd8 + specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}
					else
					{
						xd = specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}

					// Squared distance; with node sizes on, only the gap beyond both radii pulls,
					// and overlapping pairs add nothing.
					double dist = xd * xd + yd * yd + zd * zd;
					double fact;
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (specInfo.cydr + adjInfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
					}
					else
					{
						fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
					}

					x += xd * fact;
					y += yd * fact;
					z += zd * fact;
				}

				for (ListCell<Edge> spec = groupEdges.GetOutgoingEdges(linfo.mydY).FirstCell; spec != null; spec = spec.Next)
				{
					Edge edge = spec.Info;

					OrganicNodeInfo specInfo = nodeInfos[edge.Target.GetRawIndex()];

					int adjidx = edge.Source.GetRawIndex();
					OrganicNodeInfo adjInfo = nodeInfos[adjidx];
					closeNodes[adjidx] = true;
					double xd, yd, zd;
					if (specInfo.FydD != null && specInfo.FydD.rydi == hgxz.ig82)
					{
						xd = specInfo.FydD.AydM + specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.FydD.bydx + specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.FydD.Oyd8 + specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}
					else
					{
						xd = specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}

					double dist = xd * xd + yd * yd + zd * zd;
					double fact;
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (specInfo.cydr + adjInfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
					}
					else
					{
						fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
					}

					x += xd * fact;
					y += yd * fact;
					z += zd * fact;
				}
			}

			for (Edge edge = linfo.mydY.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				int adjidx = edge.Source.GetRawIndex();
				OrganicNodeInfo adjInfo = nodeInfos[adjidx];
				closeNodes[adjidx] = true;

				double xd, yd, zd;
				OrganicNodeInfo par = adjInfo.FydD;
				// Nodes inside a fixed-contents group store offsets, so the group's position is
				// added to get comparable coordinates.
				if (par != null && par.rydi == hgxz.ig82)
				{
					xd = par.AydM + adjInfo.AydM - (linfo.AydM);
					yd = par.bydx + adjInfo.bydx - (linfo.bydx);
					zd = par.Oyd8 + adjInfo.Oyd8 - (linfo.Oyd8);
				}
				else
				{
					xd = adjInfo.AydM - (linfo.AydM);
					yd = adjInfo.bydx - (linfo.bydx);
					zd = adjInfo.Oyd8 - (linfo.Oyd8);
				}

				double dist = Math.Sqrt(xd * xd + yd * yd + zd * zd);
				// Coincident nodes are skipped, which keeps the later fact / dist from dividing by
				// zero.
				if (dist == 0)
				{
					continue;
				}

				double springDist;
				if (Hgy0())
				{
					// The gap between the two node boundaries, floored at 1e-6 so the repulsion
					// terms never divide by zero.
					springDist = Math.Max(0.000001, dist - (linfo.cydr + adjInfo.cydr));
				}
				else
				{
					springDist = dist;
				}

				double fact;
				if (constraintsApplied || edgeTypes[edge.Index] == 0)
				{
					// Combined spring for one edge: attraction springDist^(a+1) times the edge
					// factor minus the edge repulsion over springDist^(r+1). With a = r = 1 and
					// edge length 80 this is d²/6400 - 6400/d², which is 0 at d = 80 and 4 - 0.25
					// = 3.75 at d = 160.
					switch (attractionExponent)
					{
						case 0:
							{
								fact = springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						case 1:
							{
								fact = springDist * springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						case 2:
							{
								fact = springDist * springDist * springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						default:
							{
								fact = Math.Pow(springDist, attractionExponent + 1) * edgeAttractionFactors[edge.Index];
								break;
							}
					}

					switch (repulsionExponent)
					{
						case 0:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / springDist);
								break;
							}

						case 1:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
								break;
							}

						case 2:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist * springDist));
								break;
							}

						default:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (Math.Pow(springDist, repulsionExponent + 1)));
								break;
							}
					}
				}
				else
				{
					// Typed edges: GgRv adds nothing, vgRn pulls linearly with distance, SgRU uses
					// the group attraction minus the edge repulsion, and hgRT pulls toward the
					// parent with the group spring.
					switch (edgeTypes[edge.Index])
					{
						case OrganicEdgeType.GgRv:
							{
								continue;
							}

						case OrganicEdgeType.vgRn:
							{
								fact = (1 / preferredEdgeLength) * dist;
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
								break;
							}

						case OrganicEdgeType.SgRU:
							{
								fact = groupAttraction * Math.Pow(dist, groupAttractionExponent + 1);
								switch (repulsionExponent)
								{
									case 0:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / springDist);
											break;
										}

									case 1:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
											break;
										}

									case 2:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist * springDist));
											break;
										}

									default:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (Math.Pow(springDist, repulsionExponent + 1)));
											break;
										}
								}

								break;
							}

						case OrganicEdgeType.hgRT:
							{
								fact = bendMovementConstraint * Math.Pow(dist, groupSpringExponent + 1);
								break;
							}

						default:
							{
								fact = 0;
								break;
							}
					}
				}

				// Dividing by the distance turns (xd, yd, zd) into a unit direction, so fact
				// becomes the size of this edge's contribution.
				fact /= dist;
				x += (xd * fact);
				y += (yd * fact);
				z += (zd * fact);
			}

			for (Edge edge = linfo.mydY.FirstOutEdge; edge != null; edge = edge.Next)
			{
				int adjidx = edge.Target.GetRawIndex();
				OrganicNodeInfo adjInfo = nodeInfos[adjidx];
				closeNodes[adjidx] = true;

				double xd, yd, zd;
				OrganicNodeInfo par = adjInfo.FydD;
				if (par != null && par.rydi == hgxz.ig82)
				{
					xd = par.AydM + adjInfo.AydM - linfo.AydM;
					yd = par.bydx + adjInfo.bydx - linfo.bydx;
					zd = par.Oyd8 + adjInfo.Oyd8 - linfo.Oyd8;
				}
				else
				{
					xd = adjInfo.AydM - linfo.AydM;
					yd = adjInfo.bydx - linfo.bydx;
					zd = adjInfo.Oyd8 - linfo.Oyd8;
				}

				double dist = Math.Sqrt(xd * xd + yd * yd + zd * zd);
				if (dist == 0)
				{
					continue;
				}

				double springDist;
				if (Hgy0())
				{
					springDist = Math.Max(0.000001, dist - (linfo.cydr + adjInfo.cydr));
				}
				else
				{
					springDist = dist;
				}

				double fact;
				if (constraintsApplied || edgeTypes[edge.Index] == 0)
				{
					switch (attractionExponent)
					{
						case 0:
							{
								fact = springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						case 1:
							{
								fact = springDist * springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						case 2:
							{
								fact = springDist * springDist * springDist * edgeAttractionFactors[edge.Index];
								break;
							}

						default:
							{
								fact = Math.Pow(springDist, attractionExponent + 1) * edgeAttractionFactors[edge.Index];
								break;
							}
					}

					switch (repulsionExponent)
					{
						case 0:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / springDist);
								break;
							}

						case 1:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
								break;
							}

						case 2:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist * springDist));
								break;
							}

						default:
							{
								fact -= (edgeRepulsionFactors[edge.Index] / (Math.Pow(springDist, repulsionExponent + 1)));
								break;
							}
					}
				}
				else
				{
					switch (edgeTypes[edge.Index])
					{
						case OrganicEdgeType.GgRv:
							{
								continue;
							}

						case OrganicEdgeType.vgRn:
							{
								fact = (1 / preferredEdgeLength) * dist;
								fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
								break;
							}

						case OrganicEdgeType.SgRU:
							{
								fact = groupAttraction * Math.Pow(dist, groupAttractionExponent + 1);
								switch (repulsionExponent)
								{
									case 0:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / springDist);
											break;
										}

									case 1:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist));
											break;
										}

									case 2:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (springDist * springDist * springDist));
											break;
										}

									default:
										{
											fact -= (edgeRepulsionFactors[edge.Index] / (Math.Pow(springDist, repulsionExponent + 1)));
											break;
										}
								}

								break;
							}

						case OrganicEdgeType.hgRT:
							{
								// The helper edge to the parent is scaled by the parent's (zydj /
								// Cydw) cubed, except for ug8g parents when QgNj is present, which
								// get the plain group spring.
								if (QgNj != null && adjInfo.gydm())
								{
									fact = groupSpring * Math.Pow(dist, groupSpringExponent + 1);
								}
								else
								{
									double zfrac = adjInfo.zydj / adjInfo.Cydw;
									fact = zfrac * zfrac * zfrac * groupSpring * Math.Pow(dist, groupSpringExponent + 1);
								}

								break;
							}

						default:
							{
								fact = 0;
								break;
							}
					}
				}

				fact /= dist;
				x += (xd * fact);
				y += (yd * fact);
				z += (zd * fact);
			}

			// Adds to the caller's vector, which already holds jitter, gravity and centering.
			ret.Vyd7 += x;
			ret.KydX += y;
			ret.uyd5 += z;
		}

		private void AddEdgeLengthRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D force, bool[] closeNodes, Vector3D pos2)
		{
			// For a fixed-contents group each descendant is repelled at its absolute position and
			// marked in closeNodes, so later loops skip it; then the group node itself is
			// repelled, through the grid if one exists.
			OrganicNodeInfo parInfo = linfo;
			if (parInfo != null && parInfo.rydi == hgxz.ig82)
			{
				for (int i = 0; i < parInfo.bydJ.Count; i++)
				{
					int nindex = parInfo.bydJ[i].GetRawIndex();
					OrganicNodeInfo info = nodeInfos[nindex];

					pos2.Vyd7 = info.AydM + parInfo.AydM;
					pos2.KydX = info.bydx + parInfo.bydx;
					pos2.uyd5 = info.Oyd8 + parInfo.Oyd8;
					closeNodes[nindex] = true;
					AddSimpleRepulsion(info, pos2, force, closeNodes);
				}
			}

			pos2.Vyd7 = parInfo.AydM;
			pos2.KydX = parInfo.bydx;
			pos2.uyd5 = parInfo.Oyd8;

			if (grid != null)
			{
				// grid optimization is enabled
				AddGridRepulsion(forceType, linfo, pos2, force, closeNodes, true);
			}
			else
			{
				// grid optimization is disabled
				AddSimpleRepulsion(linfo, pos2, force, closeNodes);
			}
		}

		private void AddSimpleRepulsion(OrganicNodeInfo linfo, Vector3D pos1, Vector3D force, bool[] closeNodes)
		{
			// All-pairs repulsion for one position. It skips nodes in closeNodes, nodes rejected
			// by QgNj.RgmH, RydS nodes and children of this node's own fixed group. repFact
			// divides by realDist^(r+1) times distRoot, and since (xd, yd, zd) has length
			// distRoot, the push has size repulsionFactor / realDist^(r+1), e.g. 6400 / 160² =
			// 0.25 for r = 1 at distance 160 without sizes.
			double x = 0;
			double y = 0;
			double z = 0;

			for (int otherCnt = nodeCount - 1; otherCnt >= 0; otherCnt--)
			{
				if (closeNodes[otherCnt])
				{
					continue;
				}

				if (QgNj != null && !QgNj.RgmH(linfo, nodeInfos[otherCnt]))
				{
					continue;
				}

				OrganicNodeInfo other = nodeInfos[otherCnt];

				if (other.RydS)
				{
					continue;
				}

				/* we need to compute  some relative location here, as if the parent was the root. */
				OrganicNodeInfo par = other.FydD;
				double xd, yd, zd;
				if (par != null && par.rydi == hgxz.ig82)
				{
					/* we don't respect child-child relationships. */
					if (par == linfo || par == linfo.FydD)
					{
						continue;
					}

					xd = pos1.Vyd7 - (par.AydM + other.AydM);
					yd = pos1.KydX - (par.bydx + other.bydx);
					zd = pos1.uyd5 - (par.Oyd8 + other.Oyd8);
				}
				else
				{
					xd = pos1.Vyd7 - other.AydM;
					yd = pos1.KydX - other.bydx;
					zd = pos1.uyd5 - other.Oyd8;
				}

				double dist = xd * xd + yd * yd + zd * zd;

				if (dist == 0)
				{
					continue;
				}

				double repFact;
				double distRoot = Math.Sqrt(dist);
				double realDist;
				if (Hgy0())
				{
					realDist = Math.Max(0.000001, distRoot - (linfo.cydr + other.cydr));
				}
				else
				{
					realDist = distRoot;
				}

				switch (repulsionExponent)
				{
					case 0:
						{
							repFact = repulsionFactor / (realDist * distRoot);
							break;
						}

					case 1:
						{
							repFact = repulsionFactor / (realDist * realDist * distRoot);
							break;
						}

					case 2:
						{
							repFact = repulsionFactor / (realDist * realDist * realDist * distRoot);
							break;
						}

					default:
						{
							repFact = repulsionFactor / (Math.Pow(realDist, repulsionExponent + 1) * distRoot);
							break;
						}
				}

				x += xd * repFact;
				y += yd * repFact;
				z += zd * repFact;
			}

			force.Vyd7 += x;
			force.KydX += y;
			force.uyd5 += z;
		}

		private void AddAttraction(int forceType, OrganicNodeInfo linfo, Vector3D force, bool[] closeNodes)
		{
			// Global-factor attraction. Unlike AddEdgeLengthAttraction, it marks only the node
			// itself and neighbors reached through GgRv or hgRT edges in closeNodes, so ordinary
			// neighbors are still repelled by AddPairRepulsion afterwards.
			double x = 0;
			double y = 0;
			double z = 0;
			int mindex = linfo.mydY.GetRawIndex();
			closeNodes[mindex] = true;
			double bendMovementConstraint;
			// Only xg8W groups scale their in-edge helper springs by (zydj / Cydw) cubed; for
			// other states the constraint is 0.
			if (linfo.rydi == hgxz.xg8W)
			{
				double zfrac = linfo.zydj / linfo.Cydw;
				bendMovementConstraint = zfrac * zfrac * zfrac * groupSpring;
			}
			else
			{
				bendMovementConstraint = 0;
			}

			// edgeTypes is allocated by Prepare, so during the loop this is true and typed edges
			// take the switch below.
			bool constraintsApplied = edgeTypes != null;
			/* treat children of nodes as if they were children of the respective parent node. */
			if (linfo.rydi == hgxz.ig82)
			{
				for (ListCell<Edge> spec = groupEdges.GetIncomingEdges(linfo.mydY).FirstCell; spec != null; spec = spec.Next)
				{
					Edge edge = spec.Info;

					OrganicNodeInfo specInfo = nodeInfos[edge.Source.GetRawIndex()];
					int adjidx = edge.Target.GetRawIndex();
					OrganicNodeInfo adjInfo = nodeInfos[adjidx];
					closeNodes[adjidx] = true;
					double xd, yd, zd;
					if (specInfo.FydD != null && specInfo.FydD.rydi == hgxz.ig82)
					{
						xd = specInfo.FydD.AydM + specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.FydD.bydx + specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.FydD.Oyd8 + specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}
					else
					{
						xd = specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}

					double dist = xd * xd + yd * yd + zd * zd;
					double fact;
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (specInfo.cydr + adjInfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
					}
					else
					{
						fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
					}

					x += xd * fact;
					y += yd * fact;
					z += zd * fact;
				}

				for (ListCell<Edge> spec = groupEdges.GetOutgoingEdges(linfo.mydY).FirstCell; spec != null; spec = spec.Next)
				{
					Edge edge = spec.Info;

					OrganicNodeInfo specInfo = nodeInfos[edge.Target.GetRawIndex()];

					int adjidx = edge.Source.GetRawIndex();
					OrganicNodeInfo adjInfo = nodeInfos[adjidx];
					closeNodes[adjidx] = true;
					double xd, yd, zd;
					if (specInfo.FydD != null && specInfo.FydD.rydi == hgxz.ig82)
					{
						xd = specInfo.FydD.AydM + specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.FydD.bydx + specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.FydD.Oyd8 + specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}
					else
					{
						xd = specInfo.AydM - (linfo.AydM + adjInfo.AydM);
						yd = specInfo.bydx - (linfo.bydx + adjInfo.bydx);
						zd = specInfo.Oyd8 - (linfo.Oyd8 + adjInfo.Oyd8);
					}

					double dist = xd * xd + yd * yd + zd * zd;
					double fact;
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (specInfo.cydr + adjInfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
					}
					else
					{
						fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
					}

					x += xd * fact;
					y += yd * fact;
					z += zd * fact;
				}
			}

			for (Edge edge = linfo.mydY.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				int edgeindex = edge.Index;
				int adjidx = edge.Source.GetRawIndex();
				OrganicNodeInfo adjInfo = nodeInfos[adjidx];
				double xd, yd, zd;
				OrganicNodeInfo par = adjInfo.FydD;
				if (par != null && par.rydi == hgxz.ig82)
				{
					xd = par.AydM + adjInfo.AydM - linfo.AydM;
					yd = par.bydx + adjInfo.bydx - linfo.bydx;
					zd = par.Oyd8 + adjInfo.Oyd8 - linfo.Oyd8;
				}
				else
				{
					xd = adjInfo.AydM - linfo.AydM;
					yd = adjInfo.bydx - linfo.bydx;
					zd = adjInfo.Oyd8 - linfo.Oyd8;
				}

				double dist = xd * xd + yd * yd + zd * zd;
				double fact;
				// Typed edges: hgRT pulls with the group spring, vgRn and SgRU use the group
				// attraction on the gap, GgRv only marks the neighbor, and types not listed add no
				// force.
				if (constraintsApplied && edgeTypes[edgeindex] != 0)
				{
					switch (edgeTypes[edgeindex])
					{
						case OrganicEdgeType.hgRT:
							{
								closeNodes[adjidx] = true;
								// dist is squared here, so dist^(exp/2) times the direction vector
								// gives a pull of size d^(exp+1), e.g. d for exponent 0.
								fact = bendMovementConstraint * Math.Pow(dist, groupSpringExponent * 0.5);
								break;
							}

						case OrganicEdgeType.vgRn:
							{
								fact = 0;

								if (constraintsApplied)
								{
									if (Hgy0())
									{
										double distRoot = Math.Sqrt(dist);
										double diff = distRoot - (adjInfo.cydr + linfo.cydr);
										if (!(diff > 0))
										{
											continue;
										}

										fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
									}
									else
									{
										fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
									}
								}

								break;
							}

						case OrganicEdgeType.SgRU:
							{
								if (Hgy0())
								{
									double distRoot = Math.Sqrt(dist);
									double diff = distRoot - (adjInfo.cydr + linfo.cydr);
									if (!(diff > 0))
									{
										continue;
									}

									fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
								}
								else
								{
									fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
								}

								break;
							}

						case OrganicEdgeType.GgRv:
							{
								closeNodes[adjidx] = true;
								continue;
							}

						default:
							{
								continue;
							}
					}
				}
				else
				{
					// Plain attraction. With sizes on, the pull is attractionFactor * gap^(f+1),
					// so overlapping neighbors add nothing; without sizes it is attractionFactor *
					// d^(f+1), e.g. 160² / 6400 = 4 for f = 1 and length 80.
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (adjInfo.cydr + linfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						switch (forceType)
						{
							case 0:
								fact = diff * attractionFactor / distRoot;
								break;
							case 1:
								fact = diff * diff * attractionFactor / distRoot;
								break;
							case 2:
								fact = diff * diff * diff * attractionFactor / distRoot;
								break;
							default:
								fact = attractionFactor * Math.Pow(diff, forceType + 1) / distRoot;
								break;
						}
					}
					else
					{
						switch (forceType)
						{
							case 0:
								fact = attractionFactor;
								break;
							case 1:
								fact = attractionFactor * Math.Sqrt(dist);
								break;
							case 2:
								fact = attractionFactor * dist;
								break;
							default:
								fact = attractionFactor * Math.Pow(dist, forceType * 0.5);
								break;
						}
					}
				}

				x += xd * fact;
				y += yd * fact;
				z += zd * fact;
			}

			for (Edge edge = linfo.mydY.FirstOutEdge; edge != null; edge = edge.Next)
			{
				int edgeindex = edge.Index;
				int adjidx = edge.Target.GetRawIndex();
				OrganicNodeInfo adjInfo = nodeInfos[adjidx];
				double xd, yd, zd;
				OrganicNodeInfo par = adjInfo.FydD;
				if (par != null && par.rydi == hgxz.ig82)
				{
					xd = par.AydM + adjInfo.AydM - linfo.AydM;
					yd = par.bydx + adjInfo.bydx - linfo.bydx;
					zd = par.Oyd8 + adjInfo.Oyd8 - linfo.Oyd8;
				}
				else
				{
					xd = adjInfo.AydM - linfo.AydM;
					yd = adjInfo.bydx - linfo.bydx;
					zd = adjInfo.Oyd8 - linfo.Oyd8;
				}

				double dist = xd * xd + yd * yd + zd * zd;
				double fact;
				if (constraintsApplied && edgeTypes[edgeindex] != 0)
				{
					switch (edgeTypes[edgeindex])
					{
						case OrganicEdgeType.hgRT:
							{
								closeNodes[adjidx] = true;
								// The outgoing helper edge points at the parent, so the spring is
								// scaled by the parent's content ratio rather than this node's.
								double zfrac = adjInfo.zydj / adjInfo.Cydw;
								fact = zfrac * zfrac * zfrac * groupSpring * Math.Pow(dist, groupSpringExponent * 0.5);
								break;
							}

						case OrganicEdgeType.vgRn:
							{
								fact = 0;

								if (constraintsApplied)
								{
									if (Hgy0())
									{
										double distRoot = Math.Sqrt(dist);
										double diff = distRoot - (adjInfo.cydr + linfo.cydr);
										if (!(diff > 0))
										{
											continue;
										}

										fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
									}
									else
									{
										fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
									}
								}

								break;
							}

						case OrganicEdgeType.SgRU:
							{
								if (Hgy0())
								{
									double distRoot = Math.Sqrt(dist);
									double diff = distRoot - (adjInfo.cydr + linfo.cydr);
									if (!(diff > 0))
									{
										continue;
									}

									fact = groupAttraction * Math.Pow(diff, groupAttractionExponent + 1) / distRoot;
								}
								else
								{
									fact = groupAttraction * Math.Pow(dist, groupAttractionExponent * 0.5);
								}

								break;
							}

						case OrganicEdgeType.GgRv:
							{
								closeNodes[adjidx] = true;
								continue;
							}

						default:
							{
								continue;
							}
					}
				}
				else
				{
					if (Hgy0())
					{
						double distRoot = Math.Sqrt(dist);
						double diff = distRoot - (adjInfo.cydr + linfo.cydr);
						if (diff <= 0)
						{
							continue;
						}

						switch (forceType)
						{
							case 0:
								{
									fact = diff * attractionFactor / distRoot;
									break;
								}

							case 1:
								{
									fact = diff * diff * attractionFactor / distRoot;
									break;
								}

							case 2:
								{
									fact = diff * diff * diff * attractionFactor / distRoot;
									break;
								}

							default:
								{
									fact = attractionFactor * Math.Pow(diff, forceType + 1) / distRoot;
									break;
								}
						}
					}
					else
					{
						switch (forceType)
						{
							case 0:
								{
									fact = attractionFactor;
									break;
								}

							case 1:
								{
									fact = attractionFactor * Math.Sqrt(dist);
									break;
								}

							case 2:
								{
									fact = attractionFactor * dist;
									break;
								}

							default:
								{
									fact = attractionFactor * Math.Pow(dist, forceType * 0.5);
									break;
								}
						}
					}
				}

				x += xd * fact;
				y += yd * fact;
				z += zd * fact;
			}

			// Adds to the caller's vector rather than replacing it.
			force.Vyd7 += x;
			force.KydX += y;
			force.uyd5 += z;
		}

		private void AddRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D force, bool[] closeNodes, Vector3D pos2)
		{
			// Mirrors AddEdgeLengthRepulsion but uses AddPairRepulsion and AddNodeRepulsion, whose
			// overlap handling differs: overlapping pairs get a very large push instead of a
			// floored gap.
			OrganicNodeInfo hilfe = linfo;
			if (hilfe != null && hilfe.rydi == hgxz.ig82)
			{
				for (int i = 0; i < hilfe.bydJ.Count; i++)
				{
					int nindex = hilfe.bydJ[i].GetRawIndex();
					OrganicNodeInfo info = nodeInfos[nindex];
					pos2.Vyd7 = info.AydM + hilfe.AydM;
					pos2.KydX = info.bydx + hilfe.bydx;
					pos2.uyd5 = info.Oyd8 + hilfe.Oyd8;
					closeNodes[nindex] = true;

					AddPairRepulsion(forceType, info, pos2, force, closeNodes);
				}
			}

			pos2.Vyd7 = linfo.AydM;
			pos2.KydX = linfo.bydx;
			pos2.uyd5 = linfo.Oyd8;
			if (grid != null)
			{
				// grid optimization is enabled
				AddGridRepulsion(forceType, linfo, pos2, force, closeNodes, false);
			}
			else
			{
				// grid optimization is disabled
				AddPairRepulsion(forceType, linfo, pos2, force, closeNodes);
			}
		}

		private void AddPairRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D pos1, Vector3D force, bool[] closeNodes)
		{
			// All-pairs repulsion using the global factor. Without sizes the push has size
			// repulsionFactor / d^(f+1). With sizes the gap replaces d, and overlapping pairs
			// divide by 1e-8 * distRoot, e.g. 6400 becomes a push of 6.4e11. That size only
			// changes the summed direction, because Move steps by heat.
			double x = 0;
			double y = 0;
			double z = 0;

			bool constraintsApplied = edgeTypes != null;
			for (int otherCnt = nodeCount - 1; otherCnt >= 0; otherCnt--)
			{
				// closeNodes is honored only when edgeTypes exists, which Prepare guarantees for
				// the force loop.
				if (constraintsApplied && closeNodes[otherCnt])
				{
					continue;
				}

				if (QgNj != null && !QgNj.RgmH(linfo, nodeInfos[otherCnt]))
				{
					continue;
				}

				OrganicNodeInfo other = nodeInfos[otherCnt];

				if (other.RydS)
				{
					continue;
				}

				OrganicNodeInfo par = other.FydD;
				double xd, yd, zd;
				if (par != null && par.rydi == hgxz.ig82)
				{
					/* we don't respect child-child relationships. */
					if (par == linfo || par == linfo.FydD)
					{
						continue;
					}

					xd = pos1.Vyd7 - (par.AydM + other.AydM);
					yd = pos1.KydX - (par.bydx + other.bydx);
					zd = pos1.uyd5 - (par.Oyd8 + other.Oyd8);
				}
				else
				{
					xd = pos1.Vyd7 - other.AydM;
					yd = pos1.KydX - other.bydx;
					zd = pos1.uyd5 - other.Oyd8;
				}

				double dist = xd * xd + yd * yd + zd * zd;

				if (dist == 0)
				{
					continue;
				}

				double repFact;
				if (Hgy0())
				{
					double distRoot = Math.Sqrt(dist);
					double diff = distRoot - (linfo.cydr + other.cydr);
					if (diff <= 0)
					{
						repFact = repulsionFactor / (0.00000001 * distRoot);
					}
					else
					{
						switch (forceType)
						{
							case 0:
								{
									repFact = repulsionFactor / (diff * distRoot);
									break;
								}

							case 1:
								{
									repFact = repulsionFactor / (diff * diff * distRoot);
									break;
								}

							case 2:
								{
									repFact = repulsionFactor / (diff * diff * diff * distRoot);
									break;
								}

							default:
								{
									repFact = repulsionFactor / (Math.Pow(diff, forceType + 1) * distRoot);
									break;
								}
						}
					}
				}
				else
				{
					switch (forceType)
					{
						case 0:
							{
								repFact = repulsionFactor / dist;
								break;
							}

						case 1:
							{
								repFact = repulsionFactor / (dist * Math.Sqrt(dist));
								break;
							}

						case 2:
							{
								repFact = repulsionFactor / (dist * dist);
								break;
							}

						default:
							{
								repFact = repulsionFactor / Math.Pow(dist, (forceType + 2) * 0.5);
								break;
							}
					}
				}

				x += xd * repFact;
				y += yd * repFact;
				z += zd * repFact;
			}

			force.Vyd7 += x;
			force.KydX += y;
			force.uyd5 += z;
		}

		private void AddGridRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D pos1, Vector3D force, bool[] closeNodes, bool simple)
		{
			// Walks the grid tree with the shared cellStack, starting at cell 0 and accumulating
			// into the shared gridForce, which is added to force once at the end.
			gridForce.Vyd7 = 0;
			gridForce.KydX = 0;
			gridForce.uyd5 = 0;
			bool constraintsApplied = edgeTypes != null;
			cellStack[0] = 0;
			int pstop = 1;
			while (pstop > 0)
			{
				pstop--;
				int cell = cellStack[pstop];
				PointBspTree<OrganicNodeInfo>.O5zI gridCell = grid.Jg5e[cell];
				double diffX = linfo.AydM - gridCell.J5zs[0];
				double diffY = linfo.bydx - gridCell.J5zs[1];
				double diffZ = linfo.Oyd8 - gridCell.J5zs[2];
				double distSq = diffX * diffX + diffY * diffY + diffZ * diffZ;
				double dist = Math.Sqrt(distSq);
				// If the node is farther from the cell's point J5zs than dydd, the whole cell acts
				// as one source at J5zs, scaled by r5zC; node sizes and group exclusions are not
				// applied to such cells.
				if (dist > gridCell.dydd)
				{
					// nodes are not close to each other
					if (dist <= 0.1)
					{
						continue;
					}

					double distSq3 = distSq;
					if (distSq3 == 0)
					{
						return;
					}

					double constraint;
					// Same distance powers as the size-free pairwise case, e.g. f = 1 gives a push
					// of repulsionFactor / d².
					switch (forceType)
					{
						case 0:
							{
								constraint = repulsionFactor / distSq3;
								break;
							}

						case 1:
							{
								constraint = repulsionFactor / (distSq3 * dist);
								break;
							}

						case 2:
							{
								constraint = repulsionFactor / (distSq3 * distSq3);
								break;
							}

						default:
							{
								constraint = repulsionFactor / Math.Pow(distSq3, (forceType + 2) * 0.5);
								break;
							}
					}

					gridForce.Vyd7 += diffX * constraint * gridCell.r5zC;
					gridForce.KydX += diffY * constraint * gridCell.r5zC;
					gridForce.uyd5 += diffZ * constraint * gridCell.r5zC;
				}
				else
				{
					// nodes are close to each other and we have to consider every node separately
					if (gridCell.C5z4 == 0 && gridCell.u5zz == 0)
					{
						for (int k = gridCell.u5z6; k < gridCell.v5zB; k++)
						{
							OrganicNodeInfo nearInfo = nodeInfos[grid.wg5R[k]];
							if (constraintsApplied && closeNodes[grid.wg5R[k]])
							{
								continue;
							}

							if (QgNj != null && !QgNj.RgmH(linfo, nearInfo))
							{
								continue;
							}

							if (nearInfo.RydS)
							{
								continue;
							}

							if (simple)
							{
								AddSimpleNodeRepulsion(forceType, linfo, pos1, gridForce, nearInfo);
							}
							else
							{
								AddNodeRepulsion(forceType, linfo, pos1, gridForce, nearInfo);
							}
						}
					}
					else
					{
						// Inner cells push their nonzero child indices, so the next pops examine
						// them.
						if (gridCell.C5z4 > 0)
						{
							cellStack[pstop] = gridCell.C5z4;
							pstop++;
						}

						if (gridCell.u5zz > 0)
						{
							cellStack[pstop] = gridCell.u5zz;
							pstop++;
						}
					}
				}
			}

			force.Vyd7 += gridForce.Vyd7;
			force.KydX += gridForce.KydX;
			force.uyd5 += gridForce.uyd5;
		}

		private void AddSimpleNodeRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D pos1, Vector3D force, OrganicNodeInfo other)
		{
			/* we need to compute  some relative location here, as if the parent was the root. */
			OrganicNodeInfo par = other.FydD;
			double xd, yd, zd;
			// Children of a fixed-contents group are placed at group plus offset, and children of
			// this node's own fixed group, or of its parent, are skipped.
			if (par != null && par.rydi == hgxz.ig82)
			{
				/* we don't respect child-child relationships. */
				if (par == linfo || par == linfo.FydD)
				{
					return;
				}

				xd = pos1.Vyd7 - (par.AydM + other.AydM);
				yd = pos1.KydX - (par.bydx + other.bydx);
				zd = pos1.uyd5 - (par.Oyd8 + other.Oyd8);
			}
			else
			{
				xd = pos1.Vyd7 - other.AydM;
				yd = pos1.KydX - other.bydx;
				zd = pos1.uyd5 - other.Oyd8;
			}

			double dist = xd * xd + yd * yd + zd * zd;

			if (dist == 0)
			{
				return;
			}

			double repFact;
			double distRoot = Math.Sqrt(dist);
			double realDist;
			// The gap is floored at 1e-6, so overlapping nodes get a large but finite push.
			if (Hgy0())
			{
				realDist = Math.Max(0.000001, distRoot - (linfo.cydr + other.cydr));
			}
			else
			{
				realDist = distRoot;
			}

			switch (forceType)
			{
				case 0:
					{
						repFact = repulsionFactor / (realDist * distRoot);
						break;
					}

				case 1:
					{
						repFact = repulsionFactor / (realDist * realDist * distRoot);
						break;
					}

				case 2:
					{
						repFact = repulsionFactor / (realDist * realDist * realDist * distRoot);
						break;
					}

				default:
					{
						repFact = repulsionFactor / (Math.Pow(realDist, forceType + 1) * distRoot);
						break;
					}
			}

			force.Vyd7 += xd * repFact;
			force.KydX += yd * repFact;
			force.uyd5 += zd * repFact;
		}

		private void AddNodeRepulsion(int forceType, OrganicNodeInfo linfo, Vector3D pos1, Vector3D force, OrganicNodeInfo other)
		{
			/* we need to compute  some relative location here, as if the parent was the root. */
			OrganicNodeInfo par = other.FydD;
			double xd, yd, zd;
			if (par != null && par.rydi == hgxz.ig82)
			{
				/* we don't respect child-child relationships. */
				if (par == linfo || par == linfo.FydD)
				{
					return;
				}

				xd = pos1.Vyd7 - (par.AydM + other.AydM);
				yd = pos1.KydX - (par.bydx + other.bydx);
				zd = pos1.uyd5 - (par.Oyd8 + other.Oyd8);
			}
			else
			{
				xd = pos1.Vyd7 - other.AydM;
				yd = pos1.KydX - other.bydx;
				zd = pos1.uyd5 - other.Oyd8;
			}

			double dist = xd * xd + yd * yd + zd * zd;
			if (dist == 0)
			{
				return;
			}

			double repFact;
			if (Hgy0())
			{
				double distRoot = Math.Sqrt(dist);
				double diff = distRoot - (linfo.cydr + other.cydr);
				// Overlap uses the same 1e-8 divisor as AddPairRepulsion.
				if (diff <= 0)
				{
					repFact = repulsionFactor / (0.00000001 * distRoot);
				}
				else
				{
					switch (forceType)
					{
						case 0:
							{
								repFact = repulsionFactor / (diff * distRoot);
								break;
							}

						case 1:
							{
								repFact = repulsionFactor / (diff * diff * distRoot);
								break;
							}

						case 2:
							{
								repFact = repulsionFactor / (diff * diff * diff * distRoot);
								break;
							}

						default:
							{
								repFact = repulsionFactor / (Math.Pow(diff, forceType + 1) * distRoot);
								break;
							}
					}
				}
			}
			else
			{
				switch (forceType)
				{
					case 0:
						{
							repFact = repulsionFactor / dist;
							break;
						}

					case 1:
						{
							repFact = repulsionFactor / (dist * Math.Sqrt(dist));
							break;
						}

					case 2:
						{
							repFact = repulsionFactor / (dist * dist);
							break;
						}

					default:
						{
							repFact = repulsionFactor / Math.Pow(dist, (forceType + 2) * 0.5);
							break;
						}
				}
			}

			force.Vyd7 += xd * repFact;
			force.KydX += yd * repFact;
			force.uyd5 += zd * repFact;
		}

		/* pulls the node towards the average depth of all movable nodes */
		private void AddDepthCentering(OrganicNodeInfo linfo, Vector3D force)
		{
			// The divisor is at least 2 even for a single movable node. The pull weakens as the
			// system gets hotter, e.g. 10 nodes at heat 39 give heatSquareSum 15210, so a depth
			// gap of 30 adds 30 * 10 / 15210 ≈ 0.02.
			double diffZ = centerSum.uyd5 / Math.Max(2, movableInfos.Length) - linfo.Oyd8;
			force.uyd5 += diffZ * movableInfos.Length / heatSquareSum;
		}

		/* pulls the node towards the center of all movable nodes */
		private void AddGravity(OrganicNodeInfo linfo, Vector3D force)
		{
			if (gravityStrength != 0)
			{
				// Uses the mean position of the movable nodes from centerSum; Compute runs only
				// for entries of movableInfos, so the count is at least 1 here.
				double diffX = centerSum.Vyd7 / movableInfos.Length - linfo.AydM;
				double diffY = centerSum.KydX / movableInfos.Length - linfo.bydx;
				double diffZ = centerSum.uyd5 / movableInfos.Length - linfo.Oyd8;
				force.Vyd7 += diffX * gravityStrength;
				force.KydX += diffY * gravityStrength;
				force.uyd5 += diffZ * gravityStrength;
			}
		}

		/* adds a small random movement to the node. */
		private static void AddJitter(OrganicNodeInfo linfo, Vector3D pos, RandomSource random)
		{
			// Assigns rather than adds, which works because Compute calls this first on a zeroed
			// vector. Each axis gets a value within ±0.0001 * (heat + 2), e.g. ±0.0041 at heat 39,
			// which gives coincident nodes a direction.
			double jumpSize = 0.0001 * (linfo.Hyde + 2);
			if (jumpSize > 0)
			{
				pos.Vyd7 = random.CRj(-jumpSize, jumpSize);
				pos.KydX = random.CRj(-jumpSize, jumpSize);
				pos.uyd5 = random.CRj(-jumpSize, jumpSize);
			}
		}

		/* moves the radius of a group node gradually towards the radius of its content. */
		private static void AdjustRadius(OrganicNodeInfo linfo)
		{
			// Nodes without a computed radius are left alone.
			if (linfo.Cydw == 0)
			{
				return;
			}

			// Moves cydr toward the smaller of the content extent and the computed radius, growing
			// by a tenth of the gap or shrinking by a quarter. E.g. 100 toward 150 gives (900 +
			// 150) / 10 = 105, and 200 toward 150 gives (600 + 150) / 4 = 187.5; gaps within 10
			// leave it unchanged.
			double dist = Math.Min(linfo.zydj, linfo.Cydw);
			if (dist > 0)
			{
				int denom1 = 10;
				int denom2 = 4;
				double diff = linfo.cydr - dist;
				if (diff < -10)
				{
					linfo.cydr = ((denom1 - 1) * linfo.cydr + dist) / denom1;
				}
				else if (diff > 10)
				{
					linfo.cydr = ((denom2 - 1) * linfo.cydr + dist) / denom2;
				}
			}
		}

		/* computes the radius of the parent node that is needed to enclose all its children. */
		private void UpdateParentRadius(OrganicNodeInfo linfo)
		{
			// Only xg8W parents are measured. Their zydj becomes the largest child center distance
			// plus child radius, but at least preferredEdgeLength + 1, e.g. children at distance
			// 60 with radius 25 give 85, raised to 81 only if smaller.
			OrganicNodeInfo info = linfo.FydD;
			if (info != null && info.rydi == hgxz.xg8W)
			{
				List<Node> children = info.bydJ;
				double newMax = preferredEdgeLength + 1;
				for (int i = 0; i < children.Count; i++)
				{
					OrganicNodeInfo tinfo = nodeInfos[children[i].GetRawIndex()];
					double diffX = info.AydM - tinfo.AydM;
					double diffY = info.bydx - tinfo.bydx;
					double diffZ = info.Oyd8 - tinfo.Oyd8;
					double rad = Math.Sqrt(diffX * diffX + diffY * diffY + diffZ * diffZ) + tinfo.cydr;
					if (rad > newMax)
					{
						newMax = rad;
					}
				}

				info.zydj = newMax;
			}
		}

		/* compares the new movement with the last one and adjusts the heat of the node:
		* movements in the same direction heat it up, oscillations cool it down. */
		private void UpdateHeat(OrganicNodeInfo linfo, Vector3D move, double denominator)
		{
			// Jydv and LydU end up holding this call's change in heat and squared heat, which
			// ApplyMove adds to the global sums; if the call changes nothing, both stay 0.
			linfo.Jydv = 0;
			linfo.LydU = 0;
			if (denominator != 0 && linfo.eydR != 0)
			{
				// Dot product of this force with the previous move vector, divided by both
				// lengths, which gives the cosine of the turn angle between 1 and -1.
				double elocity = move.Vyd7 * linfo.zyd1 + move.KydX * linfo.Dydl + move.uyd5 * linfo.eydu;
				double oscVal = elocity / (denominator * linfo.eydR);
				linfo.LydU -= linfo.Hyde * linfo.Hyde;
				linfo.Jydv -= linfo.Hyde;

				// If the cosine keeps the sign of the previous one, the heat changes by 0.45 times
				// the cosine, otherwise by 0.15 times it. E.g. heat 39 and cosine 0.8 after a
				// positive one give 39.36, and cosine -1 after a positive one gives 38.85. The
				// first call sees a zero previous vector, so the cosine is 0.
				if ((linfo.nydo * oscVal) > 0)
				{
					linfo.Hyde += (oscVal * 0.45);
				}
				else
				{
					linfo.Hyde += (oscVal * 0.15);
				}

				if (linfo.Hyde > maxHeat)
				{
					linfo.Hyde = maxHeat;
				}
				else if (linfo.Hyde < 0.1)
				{
					linfo.Hyde = 0.1;
				}

				// In neighborhood mode, fixed nodes cool by their order, e.g. order 3 halves the
				// heat, and order 6 or more drives it to 0 or below.
				if (sgND.Mode == ScopeMode.Neighborhood && !linfo.jydG)
				{
					double factor = 1 - ((double)linfo.NydQ) / 6;
					linfo.Hyde *= factor;
				}

				linfo.Jydv += linfo.Hyde;
				linfo.LydU += linfo.Hyde * linfo.Hyde;
				linfo.nydo = oscVal;
			}
		}

		/* change position by the heat of the node multiplied by the
		* normalized movement vector. */
		private void Move(OrganicNodeInfo linfo, Vector3D vel, double len)
		{
			// A zero force leaves the node, and its last move vector, unchanged.
			if (len > 0)
			{
				// The step length equals the heat, whatever the force size, e.g. heat 39 and force
				// (3, 4, 0) move by (23.4, 31.2, 0).
				double factor = linfo.Hyde / len;
				double diff = vel.Vyd7 * factor;
				linfo.AydM += diff;
				// centerSum is updated by the same offsets, so it stays the sum of movable
				// positions without a full recount.
				centerSum.Vyd7 += diff;
				double y = vel.KydX * factor;
				linfo.bydx += y;
				centerSum.KydX += y;
				double z = vel.uyd5 * factor;
				linfo.Oyd8 += z;
				centerSum.uyd5 += z;
				// The force vector and its length are kept for the next UpdateHeat comparison.
				linfo.eydR = len;
				linfo.zyd1 = vel.Vyd7;
				linfo.Dydl = vel.KydX;
				linfo.eydu = vel.uyd5;
			}
		}

		public void ngy2()
		{
			// Releases the per-run arrays and graph reference; a later ApplyLayout rebuilds them
			// in Prepare.
			graph = null;
			nodeInfos = null;
			movableInfos = null;
			edgeRepulsionFactors = null;
			edgeAttractionFactors = null;
		}

		/* move nodes to their new locations. */
		private void ApplyResult()
		{
			// Children of fixed-contents groups have held offsets all run, so their group's
			// position is added first to make them absolute.
			if (grouping != null && QgNj == null)
			{
				foreach (Node cur in grouping.GetDescendants(grouping.Root))
				{
					OrganicNodeInfo linfo = nodeInfos[cur.Index];
					OrganicNodeInfo par = linfo.FydD;
					if (par != null && par.rydi == hgxz.ig82)
					{
						// always add parent location
						linfo.AydM += (par.AydM);
						linfo.bydx += (par.bydx);
						linfo.Oyd8 += (par.Oyd8);
					}
				}
			}

			// The depth coordinate is written only if a map is registered under
			// ZCoordinateResultDataKey.
			IMapper<Node, double> zMap = graph.Context.GetItemData<double>(OrganicLayout.ZCoordinateResultDataKey);
			for (int i = nodeInfos.Length - 1; i >= 0; i--)
			{
				OrganicNodeInfo curInfo = nodeInfos[i];
				// Restores each node's original size and sets its center from the computed
				// position, for every node including fixed ones.
				curInfo.mydY.Layout.SetSize(curInfo.RydP, curInfo.VydO);
				curInfo.mydY.Layout.SetCenter(curInfo.AydM, curInfo.bydx);
				if (zMap != null)
				{
					zMap[curInfo.mydY] = curInfo.Oyd8;
				}
			}
		}

		private static long Square(long a) => a * a;

		private static double Square(double a) => a * a;

		private double GetPreferredEdgeLength(Edge edge)
		{
			// The default length is replaced only by a positive value from the per-edge map.
			double length = preferredEdgeLength;
			IMapper<Edge, double?> lengthMap = graph.Context.GetItemData<double?>(OrganicLayout.PreferredEdgeLengthDataKey);
			if (lengthMap != null)
			{
				if (lengthMap[edge].HasValue)
				{
					if (lengthMap[edge].Value > 0)
					{
						length = lengthMap[edge].Value;
					}
				}
			}

			if (sgND.Mode == ScopeMode.Neighborhood)
			{
				Node source = edge.Source;
				Node target = edge.Target;
				// In neighborhood mode an edge between two fixed nodes keeps about its current
				// length, e.g. centers 200 apart give 191, and with sizes on, radii 20 and 15
				// reduce that to 156, never below 1.
				if (!IsMovable(source) && !IsMovable(target))
				{
					double dx = source.Layout.CenterX - target.Layout.CenterX;
					double dy = source.Layout.CenterY - target.Layout.CenterY;
					length = Math.Sqrt(dx * dx + dy * dy) * 0.95 + 1;
					if (Hgy0())
					{
						length -= nodeInfos[source.Index].cydr + nodeInfos[target.Index].cydr;
						length = Math.Max(1, length);
					}
				}
			}

			return length;
		}

		internal sealed class Vector3D
		{
			public double Vyd7;
			public double KydX;
			public double uyd5;
			/// <summary>
			/// Euclidean length of the vector.
			/// </summary>
			public double Ayd2() => Math.Sqrt(Vyd7 * Vyd7 + KydX * KydX + uyd5 * uyd5);
		}

		/* keeps the bounds of empty groups as they are */
		private sealed class EmptyGroupBoundsCalculator : IGroupBoundsCalculator
		{
			private readonly IGroupBoundsCalculator inner;

			public EmptyGroupBoundsCalculator(IGroupBoundsCalculator inner)
			{
				this.inner = inner;
			}

			public RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> nodes)
			{
				// Groups with no members keep their current bounds; all others go to the wrapped
				// calculator.
				if (nodes.Count == 0)
				{
					NodeLayout layout = groupNode.Layout;
					return new RectD(layout.X, layout.Y, layout.Width, layout.Height);
				}

				return inner.CalculateBounds(graph, groupNode, nodes);
			}
		}

		internal sealed class OrganicNodeInfo
		{
			/// <summary>
			/// The node this info belongs to.
			/// </summary>
			public readonly Node mydY;

			/// <summary>
			/// Last applied force vector and its length, set by Move and compared against by
			/// UpdateHeat; the length starts at 0.0001 with a zero vector.
			/// </summary>
			public double zyd1, Dydl, eydu, eydR;

			/// <summary>
			/// Current heat, which is the step length of the next move; UpdateHeat keeps it within
			/// [0.1, maxHeat] before any neighborhood scaling.
			/// </summary>
			public double Hyde;

			/// <summary>
			/// Layout position, or an offset from the group center for children of fixed-contents
			/// groups.
			/// </summary>
			public double AydM;

			public double bydx;

			public double Oyd8;

			/// <summary>
			/// Width and height stored at creation and written back by ApplyResult.
			/// </summary>
			public double RydP;

			public double VydO;

			/// <summary>
			/// Node radius, (width + height) / 4, e.g. 25 for a 60 by 40 node; groups get it from
			/// ComputeGroupRadius and AdjustRadius.
			/// </summary>
			public double cydr;

			/// <summary>
			/// Previous turn cosine, starting at 1.0, whose sign picks the heating rate in
			/// UpdateHeat.
			/// </summary>
			public double nydo;
			public readonly bool jydG;

			/// <summary>
			/// Order from the scope data, used to cool fixed neighborhood nodes.
			/// </summary>
			public int NydQ;
			public hgxz rydi;
			/// <summary>
			/// Set only through gydE and true only for Ig87 nodes, which receive no forces and are
			/// skipped by every repulsion loop.
			/// </summary>
			public bool RydS;

			/// <summary>
			/// Info of the parent group, or null for top-level nodes.
			/// </summary>
			public OrganicNodeInfo FydD;

			/// <summary>
			/// zydj is the measured content extent, Cydw the radius from ComputeGroupRadius, and
			/// bydJ the children or, for fixed-contents groups, all descendants.
			/// </summary>
			public double zydj;
			public double Cydw;
			public List<Node> bydJ;
			/// <summary>
			/// Reused force accumulator, zeroed at the start of each Compute.
			/// </summary>
			public Vector3D VydT;

			/// <summary>
			/// Heat and squared-heat changes from the last UpdateHeat, added to the global sums by
			/// ApplyMove.
			/// </summary>
			public double Jydv;
			public double LydU;

			internal AgLu eydn;

			internal OrganicNodeInfo(Node node, double heat, bool movable, double radius, int count, RandomSource random, InitialPlacement mode)
			{
				mydY = node;
				eydR = 0.0001;
				jydG = movable;
				Hyde = heat;
				nydo = 1.0;
				// Start radius is a quarter of width plus height.
				cydr = (node.Layout.Width + node.Layout.Height) / 4;
				zydj = radius;
				VydT = new Vector3D();
				RydP = node.Layout.Width;
				VydO = node.Layout.Height;
				switch (mode)
				{
					case InitialPlacement.Tg5Q:
						// Random start inside a cube of half side 0.45 * radius * sqrt(count),
						// where radius is the preferred edge length passed by Prepare, e.g. 360
						// for length 80 and 100 nodes.
						double r = 0.45 * radius * Math.Sqrt(count);
						AydM = random.CRj(-r, r);
						bydx = random.CRj(-r, r);
						Oyd8 = random.CRj(-r, r);
						break;
					case InitialPlacement.Hg5i:
						AydM = bydx = Oyd8 = 0;
						break;
					default:
						// Other modes keep the current center and give movable nodes a random
						// depth within ±0.3 * radius, e.g. ±24 for length 80, while fixed nodes
						// stay at depth 0.
						AydM = node.Layout.CenterX;
						bydx = node.Layout.CenterY;
						Oyd8 = movable ? random.CRj(-radius * 0.3, radius * 0.3) : (0);
						break;
				}
			}

			public bool gydm() => rydi == hgxz.ug8g;

			public void gydE(hgxz i)
			{
				rydi = i;
				// RydS is kept in step with the state, so every state change must go through this
				// method.
				RydS = (i == hgxz.Ig87);
			}
		}

		/* computes the force on a single node */
		private sealed class ForceJob : IRunnableTask
		{
			private readonly Vector3D position;
			/// <summary>
			/// Drawn from vgN7 at construction, so every parallel job has its own RandomSource and
			/// its own closeNodes array in Run.
			/// </summary>
			private readonly int seed;
			private OrganicNodeInfo info;
			private double forceLength;
			private readonly OrganicLayoutCore algorithm;

			public ForceJob(OrganicLayoutCore algorithm, OrganicNodeInfo nodeInfo)
			{
				this.algorithm = algorithm;
				position = new Vector3D();
				SetInfo(nodeInfo);
				seed = this.algorithm.vgN7.NextInt();
			}

			/* recycle the job with a new node */
			public void Reset(OrganicNodeInfo a) => SetInfo(a);

			public OrganicNodeInfo GetInfo() => info;

			private void SetInfo(OrganicNodeInfo a) => info = a;

			public double GetForceLength() => forceLength;

			private void SetForceLength(double a) => forceLength = a;

			public void Run()
			{
				// Parallel jobs allocate their own flags because they cannot share the loop's
				// array.
				bool[] closeNodes = new bool[algorithm.graph.Nodes.Count];
				Compute(closeNodes, new RandomSource(seed));
			}

			public void Compute(bool[] closeNodes, RandomSource random)
			{
				// Zeroing first is required because AddJitter assigns into the vector and the
				// other terms add to it.
				GetInfo().VydT.Vyd7 = 0;
				GetInfo().VydT.KydX = 0;
				GetInfo().VydT.uyd5 = 0;

				Vector3D changeForce = GetInfo().VydT;

				// RydS and ug8g nodes get no forces, only the QgNj hook and a heat update with a
				// zero force.
				if (!GetInfo().RydS && !GetInfo().gydm())
				{
					// In neighborhood mode only movable nodes get jitter, gravity and depth
					// centering; fixed neighbors feel only edge and repulsion forces.
					if (algorithm.sgND.Mode != ScopeMode.Neighborhood || GetInfo().jydG)
					{
						AddJitter(GetInfo(), changeForce, random);
						algorithm.AddGravity(GetInfo(), changeForce);
						if (!algorithm.QgyL())
						{
							algorithm.AddDepthCentering(GetInfo(), changeForce);
						}
					}

					// Attraction runs before repulsion on purpose, because it fills closeNodes,
					// which the repulsion pass reads to skip neighbors.
					if (algorithm.useEdgeLengths)
					{
						algorithm.AddEdgeLengthAttraction(GetInfo(), changeForce, closeNodes);
						algorithm.AddEdgeLengthRepulsion(algorithm.repulsionExponent, GetInfo(), changeForce, closeNodes, position);
					}
					else
					{
						algorithm.AddAttraction(algorithm.attractionExponent, GetInfo(), changeForce, closeNodes);
						algorithm.AddRepulsion(algorithm.repulsionExponent, GetInfo(), changeForce, closeNodes, position);
					}
				}

				if (algorithm.QgNj != null)
				{
					algorithm.QgNj.qgm8(GetInfo(), changeForce);
				}

				// The final force length is kept for ApplyMove and also used as the UpdateHeat
				// denominator.
				SetForceLength(changeForce.Ayd2());
				algorithm.UpdateHeat(GetInfo(), changeForce, GetForceLength());
			}
		}

		private sealed class OrbitContext : RgLJ.IOrbitContext
		{
			private readonly OrganicLayoutCore algorithm;

			internal OrbitContext(OrganicLayoutCore algorithm)
			{
				this.algorithm = algorithm;
			}

			/// <summary>
			/// Gives QgNj direct access to this run's shared sums and arrays rather than copies.
			/// </summary>
			public Vector3D QNJz() => algorithm.centerSum;

			public LayoutGraphGrouping rNTd() => algorithm.grouping;

			public OrganicNodeInfo[] mNTW() => algorithm.nodeInfos;

			public OrganicNodeInfo[] pNT2() => algorithm.movableInfos;

			/// <summary>
			/// edgeTypes is allocated on first request if Prepare has not yet done so.
			/// </summary>
			public OrganicEdgeType[] INTg() => algorithm.edgeTypes ?? (algorithm.edgeTypes = new OrganicEdgeType[algorithm.graph.Edges.Count]);

			public RandomSource zNT7() => algorithm.vgN7;

			public double aNTX() => algorithm.heatSum;

			/// <summary>
			/// Adds each node's pending heat deltas to the global sums. When the flag is set, it
			/// also adds the node's ggLP vector to centerSum's x and y and to the last move vector,
			/// recomputing that vector's length.
			/// </summary>
			public void oNT5(bool a)
			{
				foreach (OrganicNodeInfo info in algorithm.nodeInfos)
				{
					algorithm.heatSum += info.Jydv;
					algorithm.heatSquareSum += info.LydU;
					if (a)
					{
						Vector3D gg = info.eydn.ggLP;
						algorithm.centerSum.Vyd7 += gg.Vyd7;
						algorithm.centerSum.KydX += gg.KydX;

						info.zyd1 += gg.Vyd7;
						info.Dydl += gg.KydX;
						info.eydu += gg.uyd5;
						info.eydR = Math.Sqrt(info.zyd1 * info.zyd1 + info.Dydl * info.Dydl + info.eydu * info.eydu);
					}
				}
			}

			public bool JNTy(Node a) {
				OrganicScopeData scope = algorithm.sgND;
				// True for fixed-bounds groups and for nodes not included in the scope.
				return scope.IsFixedBoundsGroup(a) || !scope.IsIncluded(a);
			}
		}
	}
}
