/*
 * Routes each edge of a PathSearchContext by a best-first search over the cells of a partition,
 * where every queued CellEntrance has a priority equal to its cost plus a heuristic estimate.
 * FindPaths gives each edge a time slice and calls FindPathsForCurrentEdge, which searches every
 * sub-request of the edge, retries with relaxed costs when a search was interrupted, and otherwise
 * hands the edge to a fallback router. The registered extensions supply start entrances, entrance
 * costs, heuristics and target checks. The interval providers propose extra sub-intervals of a
 * shared cell border. Between requests, the queue and the entrance maps kept in the cells'
 * secondary data are reset. Initialize must run before searching, and CleanUp releases all of this
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	internal class PathSearchEngine
	{
		/// <summary>
		/// Final result per edge, written by SetResult and read by GetResult; a null entry means no
		/// route was stored.
		/// </summary>
		private IMapper<Edge, PathSearchResult> edgeToResult;

		/// <summary>
		/// Neighbor expansions since Initialize, summed over all edges; it is reset only by
		/// Initialize.
		/// </summary>
		internal int totalExpansionCount;

		/// <summary>
		/// Neighbor expansions for the edge being routed; it is reset at the start of
		/// FindPathsForCurrentEdge.
		/// </summary>
		internal int edgeExpansionCount;

		/// <summary>
		/// A one-element array that is replaced for each edge and receives edgeExpansionCount once
		/// that edge is finished.
		/// </summary>
		internal int[] expansionCounts;

		private PreRoutingSearch searchHelper;

		private AxisParallelDistanceHeuristic heuristicProvider;

		internal PathSearchConfiguration configuration;

		/// <summary>
		/// Every extension hook is called over this list in insertion order, so that order decides
		/// how costs and checks are combined.
		/// </summary>
		private readonly List<PathSearchExtension> extensions = new System.Collections.Generic.List<zaldaNia.Layout.Router.PathSearchExtension>();

		private readonly zaldaNia.Utils.YList<CWS4> entranceListeners = new zaldaNia.Utils.YList<W3.CWS4>();

		private readonly zaldaNia.Utils.YList<xWSC> intervalProviders = new zaldaNia.Utils.YList<W3.xWSC>();

		/// <summary>
		/// Cells whose secondary data received an entrance map from RegisterEntrance;
		/// ResetSearchState clears exactly these cells.
		/// </summary>
		private readonly List<PartitionCell> cellsWithEntranceMaps = new System.Collections.Generic.List<zaldaNia.Layout.Router.PartitionCell>();

		/// <summary>
		/// Open set of the search. An entrance is marked settled while it sits in this queue and
		/// unmarked when it is popped or removed.
		/// </summary>
		private readonly CellEntranceQueue queue = new CellEntranceQueue();

		/// <summary>
		/// Replaced for each edge by FindPaths; it is polled only while the cost relaxation level
		/// is below 1.
		/// </summary>
		private InterruptionPolicy interruptionPolicy;

		/// <summary>
		/// Scratch cost buffers that grow to the larger of 15, the old length plus 5, or the needed
		/// size; only their leading entries are meaningful.
		/// </summary>
		private double[] enterCosts;

		private double[] extensionCosts;

		private double[] maxCosts;

		private AWGf fallbackRouter;

		/// <summary>
		/// Scratch interval collections used by every expansion; they are created in Initialize, so
		/// expansion requires Initialize to have run.
		/// </summary>
		private List<OrthogonalInterval> candidateIntervals;

		private List<OrthogonalInterval> splitIntervals;

		private ArrayList<OrthogonalInterval> uniqueIntervals;

		private HashSet<zaldaNia.Layout.Router.Interval> seenRanges;

		internal AWGf GetFallbackRouter()
		{
			return this.fallbackRouter;
		}

		internal List<PathSearchExtension> GetExtensions()
		{
			return this.extensions;
		}

		public void AddExtension(PathSearchExtension a)
		{
			this.extensions.Add(a);
		}

		public bool RemoveExtension(PathSearchExtension a)
		{
			return this.extensions.Remove(a);
		}

		internal YList<CWS4> GetEntranceListeners()
		{
			return this.entranceListeners;
		}

		internal void AddEntranceListener(CWS4 a)
		{
			this.entranceListeners.Add(a);
		}

		internal void RemoveEntranceListener(CWS4 a)
		{
			this.entranceListeners.Remove(a);
		}

		private void NotifyEntranceListeners(CellEntrance a, PathSearchContext b, SemaphoreStatus c)
		{
			foreach (CWS4 e in this.GetEntranceListeners())
			{
				e.MNiE(a, b, c);
			}
		}

		internal YList<xWSC> GetIntervalProviders()
		{
			return this.intervalProviders;
		}

		internal void AddIntervalProvider(xWSC a)
		{
			this.intervalProviders.Add(a);
		}

		internal void RemoveIntervalProvider(xWSC a)
		{
			this.intervalProviders.Remove(a);
		}

		/// <summary>
		/// Only extensions added before this call receive Initialize. Expansion statistics are
		/// reset here and nowhere else.
		/// </summary>
		public void Initialize(PathSearchConfiguration a)
		{
			this.configuration = a;
			this.edgeToResult = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Router.PathSearchResult>();
			this.totalExpansionCount = 0;
			this.splitIntervals = new System.Collections.Generic.List<zaldaNia.Layout.Router.OrthogonalInterval>();
			this.candidateIntervals = new System.Collections.Generic.List<zaldaNia.Layout.Router.OrthogonalInterval>();
			this.uniqueIntervals = new W3.ArrayList<zaldaNia.Layout.Router.OrthogonalInterval>();
			this.seenRanges = new System.Collections.Generic.HashSet<zaldaNia.Layout.Router.Interval>();
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				this.GetExtensions()[i].Initialize(a);
			}
			this.searchHelper = new W3.PreRoutingSearch(a);
			this.heuristicProvider = new W3.AxisParallelDistanceHeuristic(a);
			this.fallbackRouter = new AWGf(a);
		}

		/// <summary>
		/// Removes all extensions, listeners and providers, so they must be added again before the
		/// next Initialize. This requires a prior Initialize, because heuristicProvider is
		/// dereferenced.
		/// </summary>
		public void CleanUp()
		{
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				this.GetExtensions()[i].CleanUp();
			}
			this.extensions.Clear();
			this.entranceListeners.Clear();
			this.intervalProviders.Clear();
			this.cellsWithEntranceMaps.Clear();
			this.queue.Clear();
			this.interruptionPolicy = null;
			this.edgeToResult = null;
			this.candidateIntervals = null;
			this.splitIntervals = null;
			this.uniqueIntervals = null;
			this.seenRanges = null;
			this.configuration = null;
			this.expansionCounts = null;
			this.enterCosts = null;
			this.extensionCosts = null;
			this.maxCosts = null;
			this.heuristicProvider.AWVF();
			this.heuristicProvider = null;
			this.fallbackRouter = null;
			this.searchHelper = null;
		}

		/// <summary>
		/// Besides storing the path on the request, a non-null result is passed to the heuristic
		/// provider so later estimates can take it into account.
		/// </summary>
		private void SetFoundPath(PathSearchRequest a, PathSearchResult b)
		{
			a.SetFoundPath(b);
			if (b != null)
			{
				this.heuristicProvider.HWVJ(b);
			}
		}

		/// <summary>
		/// Stores the result in both the local map and the context's results. A null result also
		/// invalidates the edge's adjacency handler.
		/// </summary>
		internal void SetResult(PathSearchContext a, Edge b, PathSearchResult c)
		{
			this.edgeToResult[b] = c;
			a.GetPathSearchResults().UWtY(b, c);
			if (c == null)
			{
				a.GetAdjacencyHandler(b).Invalidate();
			}
		}

		public PathSearchResult GetResult(Edge a)
		{
			return this.edgeToResult[a];
		}

		/// <summary>
		/// flag means every sub-request has a path, flag2 means the search was aborted, flag3 means
		/// the last search was cut off by the interruption policy, and flag4 means the current
		/// request reached its target. num is the relaxation level, num2 counts expansions in the
		/// current round, and num3 counts solved requests.
		/// </summary>
		protected virtual void FindPathsForCurrentEdge(PathSearchContext a)
		{
			Edge currentEdge = a.CurrentEdge;
			zaldaNia.Layout.Graph.LayoutAbortController layoutAbortController = this.configuration.Graph.Context.LayoutAbortController;
			bool flag = false;
			EdgeRouterEdgeDescriptor currentEdgeDescriptor = a.CurrentEdgeDescriptor;
			EdgeRouterCosts edgeRouterCosts = currentEdgeDescriptor.EdgeRouterCosts;
			double num = 0.0;
			oWPy oWPy = a.GetAdjacencyHandler(currentEdge);
			IList<PathSearchRequest> list = oWPy.GetSubRequests();
			// Keeps the original costs of every sub-request, so each relaxation starts from them
			// and they can be restored after the loop.
			EdgeRouterCosts[] array = new EdgeRouterCosts[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				PathSearchRequest pathSearchRequest = list[i];
				array[i] = pathSearchRequest.Descriptor.EdgeRouterCosts;
				// Pre-routing results are created once per edge, not once per retry round.
				pathSearchRequest.SetPreRoutingResult(new PreRoutingResult(searchHelper));
			}
			this.edgeExpansionCount = 0;
			this.expansionCounts = new int[1];
			while (!flag)
			{
				int num2 = 0;
				// Edge-level hooks read the whole edge's request from the context, so
				// CurrentRequest is set back to it before they run.
				a.CurrentRequest = oWPy;
				for (int j = 0; j < this.GetExtensions().Count; j++)
				{
					this.GetExtensions()[j].InitializeCurrentEdge();
				}
				// An abort or an exhausted time budget leaves flag false, which sends the edge to
				// the fallback router below.
				if (layoutAbortController.Check() || this.configuration.RemainingTime == System.TimeSpan.Zero)
				{
					break;
				}
				bool flag2 = false;
				int num3 = 0;
				bool flag3 = false;
				for (int k = 0; k < list.Count; k++)
				{
					PathSearchRequest pathSearchRequest2 = list[k];
					// Requests solved in an earlier round are only counted, so a retry searches
					// only the unsolved ones.
					if (pathSearchRequest2.FoundPath != null)
					{
						num3++;
					}
					else
					{
						bool flag4 = false;
						a.CurrentRequest = pathSearchRequest2;
						for (int l = 0; l < this.GetExtensions().Count; l++)
						{
							this.GetExtensions()[l].InitializeCurrentPathRequest();
						}
						// Pre-routing and the heuristic setup must run for the current request
						// before start entrances are created and their heuristics computed.
						this.searchHelper.PreRoute(a);
						this.heuristicProvider.MWVg(a);
						if (layoutAbortController.Check() || this.configuration.RemainingTime == System.TimeSpan.Zero)
						{
							flag2 = true;
							break;
						}
						foreach (CellEntrance current in this.CreateStartEntrances(a))
						{
							current.Costs += this.CalculateStartEntranceCosts(current);
							// The heuristic is the larger of the base estimate and the sum of the
							// extension estimates; the priority is costs plus heuristic.
							current.HeuristicCosts = System.Math.Max(this.CalculateBaseHeuristicCosts(current), this.CalculateExtensionHeuristicCosts(current));
							this.queue.Add(current, current.Costs + current.HeuristicCosts);
							current.SetSettled(true);
							this.NotifyEntranceListeners(current, a, SemaphoreStatus.eWGb);
						}
						// The settled flag is cleared on pop, so IsSettled in ExpandToNeighbor
						// means the entrance is still queued.
						while (!this.queue.Empty)
						{
							flag3 = false;
							CellEntrance cellEntrance = this.queue.Pop();
							this.NotifyEntranceListeners(cellEntrance, a, SemaphoreStatus.gWGK);
							cellEntrance.SetSettled(false);
							PartitionCell cell = cellEntrance.Cell;
							this.CheckDebugStop(a, false);
							// The first popped entrance in a target cell that every extension
							// accepts ends this request's search.
							if (a.IsTargetCell(cell) && this.IsValidTargetEntrance(cellEntrance))
							{
								flag4 = true;
								num3++;
								PathSearchResult path = PathSearchEngine.CreateResult(cellEntrance);
								this.FinalizePath(path);
								this.SetFoundPath(pathSearchRequest2, path);
								pathSearchRequest2.RegisterPath(this.configuration.Graph);
								if (!this.CheckDebugStop(a, false))
								{
									break;
								}
								break;
							}
							else
							{
								// Each neighbor counts as one expansion, however many entrances
								// ExpandToNeighbor creates for it.
								IList<PartitionCell> neighbors = this.configuration.Partition.GetNeighbors(cell);
								for (int m = 0; m < neighbors.Count; m++)
								{
									PartitionCell neighborCell = neighbors[m];
									this.ExpandToNeighbor(cellEntrance, neighborCell, a);
									num2++;
									this.totalExpansionCount++;
									this.edgeExpansionCount++;
								}
								// The interruption policy is polled once per popped entrance, and
								// only below full relaxation. At level 1.0 the search runs until
								// it reaches the target, empties the queue or hits the expansion
								// cap.
								if (num < 1.0 && this.interruptionPolicy.ShouldInterrupt())
								{
									flag3 = true;
									break;
								}
								// The cap of 10000 expansions per round applies only to self-loops
								// or to requests whose pre-routing result reports HWhA.
								if (num2 > 10000 && (currentEdge.SelfLoop || pathSearchRequest2.GetPreRoutingResult().HWhA()))
								{
									break;
								}
							}
						}
						// A request without a path cancels itself and ends the round, so later
						// requests of this edge are not searched in this round.
						if (!flag4)
						{
							for (int n = 0; n < this.GetExtensions().Count; n++)
							{
								this.GetExtensions()[n].CancelCurrentPathRequest();
							}
							// Clears the queue and the cell entrance maps so that entrances never
							// carry over to the next request.
							this.ResetSearchState();
							break;
						}
						this.ResetSearchState();
					}
				}
				if (flag2)
				{
					break;
				}
				flag = (list.Count == num3);
				if (!flag)
				{
					a.CurrentRequest = oWPy;
					for (int num4 = 0; num4 < this.GetExtensions().Count; num4++)
					{
						this.GetExtensions()[num4].CancelCurrentEdge();
					}
					// The edge goes to the fallback router when the capped case above applies, or
					// when the failed search was not interrupted, because relaxing costs is tried
					// only after an interrupted search. The level rises 0, 0.25, 0.5, 0.75, 1.0,
					// and the round at 1.0 cannot be interrupted, so the loop ends after it.
					if (num2 > 10000 && (currentEdge.SelfLoop || PathSearchEngine.AnyRequestExhausted(list)) || !flag3)
					{
						break;
					}
					num = System.Math.Min(1.0, num + 0.25);
					// Each relaxation starts from a copy of the original costs, so the levels do
					// not compound.
					EdgeRouterCosts edgeRouterCosts2 = edgeRouterCosts.CreateCopy();
					this.RelaxCosts(edgeRouterCosts2, num, a);
					currentEdgeDescriptor.EdgeRouterCosts = edgeRouterCosts2;
					for (int num5 = 0; num5 < list.Count; num5++)
					{
						edgeRouterCosts2 = array[num5].CreateCopy();
						this.RelaxCosts(edgeRouterCosts2, num, a);
						list[num5].Descriptor.EdgeRouterCosts = edgeRouterCosts2;
					}
				}
			}
			// Compares references, because a relaxation replaces the cost object. The originals
			// are restored whether the edge succeeded or not.
			if (currentEdgeDescriptor.EdgeRouterCosts != edgeRouterCosts)
			{
				currentEdgeDescriptor.EdgeRouterCosts = edgeRouterCosts;
				for (int num6 = 0; num6 < list.Count; num6++)
				{
					list[num6].Descriptor.EdgeRouterCosts = array[num6];
				}
			}
			if (flag)
			{
				// A single sub-request's path is used directly; several paths are combined using
				// the router partition.
				PathSearchResult path2 = (list.Count == 1) ? list[0].FoundPath : PathSearchResult.CombineResults(oWPy, a, this.configuration.GetRouterPartition());
				this.SetResult(a, currentEdge, path2);
			}
			else
			{
				if (this.CheckDebugStop(a, false))
				{
					this.fallbackRouter.qWiy = true;
				}
				// The fallback router's switches are turned on only around this edge's fallback
				// call and reset afterwards. Its result is stored even when null, which then
				// invalidates the adjacency handler.
				this.fallbackRouter.wWGC(true);
				this.fallbackRouter.eWQd(true);
				this.fallbackRouter.qWQX(true);
				PathSearchResult pathSearchResult = this.fallbackRouter.qWQ5(a);
				this.SetResult(a, currentEdge, pathSearchResult);
				this.fallbackRouter.qWiy = false;
				this.fallbackRouter.qWQP(a, pathSearchResult);
				this.fallbackRouter.qWQX(false);
				this.fallbackRouter.wWGC(false);
				this.fallbackRouter.eWQd(false);
			}
			// Edge finalization hooks see the edge-level request, as InitializeCurrentEdge did.
			a.CurrentRequest = oWPy;
			for (int num7 = 0; num7 < this.GetExtensions().Count; num7++)
			{
				this.GetExtensions()[num7].FinalizeCurrentEdge();
			}
			// Statistics are recorded for every edge, whether it was routed by the search or by
			// the fallback router.
			this.expansionCounts[0] = this.edgeExpansionCount;
			this.configuration.edgeIndices?.Add(new Tuple<Edge, int>(currentEdge, this.edgeExpansionCount));
		}

		/// <summary>
		/// Returns true as soon as any request has a non-null pre-routing result whose HWhA is
		/// true; an empty list gives false.
		/// </summary>
		private static bool AnyRequestExhausted(IList<PathSearchRequest> a)
		{
			foreach (PathSearchRequest current in a)
			{
				PreRoutingResult nWhN = current.GetPreRoutingResult();
				if (nWhN != null && nWhN.HWhA())
				{
					return true;
				}
			}
			return false;
		}

		private double CalculateBaseHeuristicCosts(CellEntrance a)
		{
			return this.heuristicProvider.gWVW(a);
		}

		/// <summary>
		/// b is the relaxation level. Each cost is multiplied by a factor that falls linearly to 0,
		/// and the int cast truncates the product. At b=0.25 the factors are 1 for node crossings,
		/// 0.5 for the second group (7 becomes 3), 0.125 for the distance group (40 becomes 5) and
		/// 0 for the crossing group.
		/// </summary>
		protected void RelaxCosts(EdgeRouterCosts a, double b, PathSearchContext c)
		{
			// This factor stays at 1 up to b=0.3 and reaches 0 at b=0.8, so node crossings are
			// removed only by the last relaxation levels.
			double num = 1.0 - System.Math.Min(1.0, System.Math.Max(0.0, b - 0.3) * 2.0);
			a.NodeCrossingCost = (int)((double)a.NodeCrossingCost * num);
			// Reaches 0 at b=0.5.
			double num2 = 1.0 - System.Math.Min(1.0, b * 2.0);
			a.MonotonyViolationCost = (int)((double)a.MonotonyViolationCost * num2);
			a.InvalidEdgeGroupingCost = (int)((double)a.InvalidEdgeGroupingCost * num2);
			a.PortViolationCost = (int)((double)a.PortViolationCost * num2);
			a.SelfCrossingCost = (int)((double)a.SelfCrossingCost * num2);
			// Reaches 0 at about b=0.29, so the first relaxation keeps one eighth and the second
			// drops these costs.
			double num3 = 1.0 - System.Math.Min(1.0, b * 3.5);
			a.BendsInNodeToEdgeDistanceCost = (int)((double)a.BendsInNodeToEdgeDistanceCost * num3);
			a.MinimumEdgeDistanceCost = (int)((double)a.MinimumEdgeDistanceCost * num3);
			a.MinimumNodeToEdgeDistanceCost = (int)((double)a.MinimumNodeToEdgeDistanceCost * num3);
			a.MinimumGroupNodeToEdgeDistanceCost = (int)((double)a.MinimumGroupNodeToEdgeDistanceCost * num3);
			a.MinimumNodeCornerDistanceCost = (int)((double)a.MinimumNodeCornerDistanceCost * num3);
			a.MinimumFirstLastSegmentLengthCost = (int)((double)a.MinimumFirstLastSegmentLengthCost * num3);
			a.LayoutGridCellReentranceCost = (int)((double)a.LayoutGridCellReentranceCost * num3);
			a.SketchViolationCost = (int)((double)a.SketchViolationCost * num3);
			// Reaches 0 at b=0.1, so every relaxation level removes all crossing costs.
			double num4 = 1.0 - System.Math.Min(1.0, b * 10.0);
			a.EdgeCrossingCost = (int)((double)a.EdgeCrossingCost * num4);
			a.AdjacentEdgeCrossingCost = (int)((double)a.AdjacentEdgeCrossingCost * num4);
			a.GroupNodeCrossingCost = (int)((double)a.GroupNodeCrossingCost * num4);
			a.NodeLabelCrossingCost = (int)((double)a.NodeLabelCrossingCost * num4);
			a.EdgeLabelCrossingCost = (int)((double)a.EdgeLabelCrossingCost * num4);
		}

		/// <summary>
		/// Sum of the start costs from all extensions; it is 0 when there are none.
		/// </summary>
		private double CalculateStartEntranceCosts(CellEntrance a)
		{
			double num = 0.0;
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				PathSearchExtension pathSearchExtension = this.GetExtensions()[i];
				num += pathSearchExtension.CalculateStartEntranceCost(a);
			}
			return num;
		}

		/// <summary>
		/// Removes the entrance maps that RegisterEntrance added to cells, so stale entrances do
		/// not affect the domination checks of the next request.
		/// </summary>
		private void ResetSearchState()
		{
			for (int i = 0; i < this.cellsWithEntranceMaps.Count; i++)
			{
				this.cellsWithEntranceMaps[i].SetSecondaryData(null);
			}
			this.cellsWithEntranceMaps.Clear();
			this.queue.Clear();
		}

		/// <summary>
		/// The secondary mark is a time budget shared by all edges, and the primary mark is a
		/// minimum time per edge. long.MaxValue as the primary mark disables interruption. Example:
		/// 1000 ms left for 4 edges with a primary mark of 100 gives a 250 ms slice. If the first
		/// edge takes 400 ms, the next slice is 600/3 = 200 ms.
		/// </summary>
		public virtual void FindPaths(PathSearchContext a)
		{
			int num = a.Edges.Count;
			if (num == 0)
			{
				return;
			}
			long num2 = a.GetSecondaryMark();
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				this.GetExtensions()[i].InitializeEdges(a);
			}
			foreach (Edge current in a.Edges)
			{
				a.CurrentEdge = current;
				DateTime edgeStart = TimeLimitClock.Start();
				if (a.GetPrimaryMark() == 9223372036854775807L)
				{
					this.interruptionPolicy = new PathSearchEngine.NeverInterruptPolicy();
				}
				else
				{
					DateTime dateTime = TimeLimitClock.Start();
					// Once the budget is spent, the quotient can be negative, and the slice then
					// falls back to the primary mark.
					long num3 = num2 / (long)num;
					DateTime deadTime = dateTime.AddMilliseconds((double)System.Math.Max(num3, a.GetPrimaryMark()));
					this.interruptionPolicy = new PathSearchEngine.TimedInterruptionPolicy(dateTime, deadTime);
				}
				this.FindPathsForCurrentEdge(a);
				// Time an edge does not use stays in the budget for the remaining edges.
				num2 -= TimeLimitClock.ElapsedMilliseconds(edgeStart);
				num--;
			}
			for (int j = 0; j < this.GetExtensions().Count; j++)
			{
				this.GetExtensions()[j].FinalizeEdges();
			}
			// After all edges are routed, paths of edges with a result and a cell route are
			// registered again, and their cell infos are attached to the cells.
			PathSearchResults edgeCellInfoStore = a.GetPathSearchResults();
			foreach (Edge current2 in a.Edges)
			{
				if (this.GetResult(current2) != null)
				{
					EdgeCellRoute cellPathInfo = edgeCellInfoStore.GetPath(current2);
					if (cellPathInfo != null)
					{
						oWPy pathSearchRequest = a.GetAdjacencyHandler(current2);
						for (int k = 0; k < pathSearchRequest.GetSubRequests().Count; k++)
						{
							pathSearchRequest.GetSubRequests()[k].RegisterPath(current2.Graph);
						}
						PathSearchEngine.RegisterEdgeCellInfos(cellPathInfo, pathSearchRequest);
					}
				}
			}
			// Extensions see the complete result store only after all edges have been registered.
			for (int l = 0; l < this.GetExtensions().Count; l++)
			{
				this.GetExtensions()[l].OnPathSearchResults(edgeCellInfoStore);
			}
		}

		/// <summary>
		/// Attaches each cell info of the route to its cell, together with the edge-level request
		/// and the graph of the route's edge.
		/// </summary>
		private static void RegisterEdgeCellInfos(EdgeCellRoute a, oWPy b)
		{
			foreach (EdgeCellInfo current in a.IW8e())
			{
				current.Cell.GetAttachedData().Add(current, b, a.XW8u().Graph);
			}
		}

		protected virtual void FinalizePath(PathSearchResult a)
		{
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				this.GetExtensions()[i].FinalizePath(a);
			}
		}

		/// <summary>
		/// Extension start entrances come first. Then each source cell gets one root entrance
		/// shared by all its neighbors, and each neighbor outside the source set gets an entrance
		/// whose enter interval is the whole common border. The search therefore begins at the
		/// boundary of the source region.
		/// </summary>
		private YList<CellEntrance> CreateStartEntrances(PathSearchContext a)
		{
			YList<CellEntrance> yList = new YList<CellEntrance>();
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				PathSearchExtension pathSearchExtension = this.GetExtensions()[i];
				pathSearchExtension.AppendStartEntrances(yList);
			}
			int j = 0;
			int num = a.SourceCellCount();
			while (j < num)
			{
				PartitionCell sourceCell = a.GetSourceCell(j);
				CellEntrance cellEntrance = new CellEntrance(sourceCell);
				foreach (PartitionCell partitionCell in this.configuration.Partition.GetNeighbors(sourceCell))
				{
					if (!a.IsSourceCell(partitionCell))
					{
						CellEntrance item = new CellEntrance(partitionCell)
						{
							PreviousEntrance = cellEntrance,
							EnterDirection = new System.Nullable<Direction>(PathSearchEngine.GetEnterDirection(cellEntrance, partitionCell)),
							EnterInterval = PathSearchEngine.GetCommonBorder(sourceCell, partitionCell)
						};
						yList.Add(item);
					}
				}
				j++;
			}
			return yList;
		}

		/// <summary>
		/// Fills candidateIntervals with the provider intervals, their cross-provider intersections
		/// and finally the whole border. It returns false when those candidates can be used
		/// unchanged. It returns true when it has also split them against the entrance's enter
		/// interval into splitIntervals, which happens only when the move continues in the
		/// direction the entrance was entered.
		/// </summary>
		private bool CollectEnterIntervals(CellEntrance a, PartitionCell b, Direction c, PathSearchContext d)
		{
			this.candidateIntervals.Clear();
			OrthogonalInterval orthogonalInterval = PathSearchEngine.GetCommonBorder(a.Cell, b);
			if (orthogonalInterval == null)
			{
				throw new System.ArgumentException("neighborCell has no common border with the PartitionCell of currentEntrance");
			}
			YList<xWSC> yList = this.GetIntervalProviders();
			// Providers are consulted only when tRP is nonzero.
			if (yList.tRP != 0)
			{
				// Records how many intervals each provider appended, so intersections are formed
				// only between intervals from different providers.
				int[] array = new int[yList.Count];
				int num = 0;
				for (ListCell<xWSC> listCell = yList.FirstCell; listCell != null; listCell = listCell.Next)
				{
					xWSC info = listCell.Info;
					int count = this.candidateIntervals.Count;
					info.VNiA(a, b, orthogonalInterval, this.candidateIntervals, d);
					array[num++] = this.candidateIntervals.Count - count;
				}
				int count2 = this.candidateIntervals.Count;
				// Example: provider one adds A and B and provider two adds C, giving counts [2,1].
				// Then A∩C and B∩C are added, A∩B is not, and intersections added here are never
				// intersected again, because count2 is fixed.
				if (count2 > 1)
				{
					int i = 0;
					for (int j = 0; j < array.Length; j++)
					{
						int end = i + array[j];
						for (int num2 = i; num2 < end; num2++)
						{
							OrthogonalInterval orthogonalInterval2 = this.candidateIntervals[num2];
							for (int num3 = end; num3 < count2; num3++)
							{
								OrthogonalInterval orthogonalInterval3 = this.candidateIntervals[num3];
								// Intervals that contain one another are not intersected, since
								// the intersection would only repeat the smaller one.
								if (!orthogonalInterval2.CoveredBy(orthogonalInterval3) && !orthogonalInterval3.CoveredBy(orthogonalInterval2))
								{
									OrthogonalInterval orthogonalInterval4 = OrthogonalInterval.CalculateIntersection(orthogonalInterval2, orthogonalInterval3);
									if (orthogonalInterval4 != null)
									{
										this.candidateIntervals.Add(orthogonalInterval4);
									}
								}
							}
						}
						i += array[j];
					}
				}
			}
			// The whole border is always the last candidate, so every neighbor has at least one
			// interval.
			this.candidateIntervals.Add(orthogonalInterval);
			Direction? enterDirection = a.EnterDirection;
			if (!((c == enterDirection.GetValueOrDefault() & enterDirection != null) && a.EnterInterval != null))
			{
				return false;
			}
			double location = orthogonalInterval.Location;
			bool vertical = orthogonalInterval.Vertical;
			zaldaNia.Layout.Router.Interval range = a.EnterInterval.Range;
			// Widening by 1e-6 keeps intervals that merely touch the enter range from being split
			// into zero-length pieces.
			zaldaNia.Layout.Router.Interval interval = new zaldaNia.Layout.Router.Interval(range.Minimum - 1E-06, range.Maximum + 1E-06);
			HashSet<zaldaNia.Layout.Router.Interval> hashSet = new HashSet<zaldaNia.Layout.Router.Interval>();
			this.splitIntervals.Clear();
			for (int k = 0; k < this.candidateIntervals.Count; k++)
			{
				bool flag = false;
				OrthogonalInterval orthogonalInterval5 = this.candidateIntervals[k];
				zaldaNia.Layout.Router.Interval range2 = orthogonalInterval5.Range;
				// A candidate entirely outside the widened range, or inside the enter range, is
				// kept whole. Otherwise it is cut into the parts below the range, above the range
				// and overlapping it. Example: enter range [10,20] and candidate [5,30] give
				// [5,10-1e-6], [20+1e-6,30] and [10,20].
				if (interval.DistanceTo(range2) > 0.0 || range2.CoveredBy(range, 1E-06))
				{
					if (hashSet.Add(range2))
					{
						this.splitIntervals.Add(orthogonalInterval5);
						flag = true;
					}
				}
				else
				{
					if (range2.Minimum < interval.Minimum)
					{
						zaldaNia.Layout.Router.Interval interval2 = new zaldaNia.Layout.Router.Interval(range2.Minimum, interval.Minimum);
						if (hashSet.Add(interval2))
						{
							OrthogonalInterval item = new OrthogonalInterval(interval2, location, vertical);
							this.splitIntervals.Add(item);
							flag = true;
						}
					}
					if (range2.Maximum > interval.Maximum)
					{
						zaldaNia.Layout.Router.Interval interval3 = new zaldaNia.Layout.Router.Interval(interval.Maximum, range2.Maximum);
						if (hashSet.Add(interval3))
						{
							OrthogonalInterval item2 = new OrthogonalInterval(interval3, location, vertical);
							this.splitIntervals.Add(item2);
							flag = true;
						}
					}
					zaldaNia.Layout.Router.Interval interval4 = zaldaNia.Layout.Router.Interval.CalculateIntersection(range, range2);
					if (interval4 != null && hashSet.Add(interval4))
					{
						OrthogonalInterval item3 = new OrthogonalInterval(interval4, location, vertical);
						this.splitIntervals.Add(item3);
						flag = true;
					}
				}
				// If no piece was new, the candidate itself is still kept when its range has not
				// been seen yet.
				if (!flag && hashSet.Add(range2))
				{
					this.splitIntervals.Add(orthogonalInterval5);
				}
			}
			return true;
		}

		/// <summary>
		/// Every extension must accept the entrance; with no extensions every entrance is valid.
		/// </summary>
		private bool IsValidTargetEntrance(CellEntrance a)
		{
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				if (!this.GetExtensions()[i].IsValidTargetEntrance(a))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Creates or updates entrances into neighbor b, one per distinct interval range. An
		/// interval is skipped when an entrance from this cell covered by it already costs less
		/// than a. The cost of such an entrance also bounds the extension costs, and queued
		/// entrances that the new entrance makes cheaper are removed.
		/// </summary>
		protected void ExpandToNeighbor(CellEntrance a, PartitionCell b, PathSearchContext c)
		{
			Direction d = PathSearchEngine.GetEnterDirection(a, b);
			List<OrthogonalInterval> list = this.CollectEnterIntervals(a, b, d, c) ? this.splitIntervals : this.candidateIntervals;
			CellEntrance[] array = new CellEntrance[list.Count];
			this.uniqueIntervals.ClearAll();
			this.seenRanges.Clear();
			HashSet<zaldaNia.Layout.Router.Interval> hashSet = this.seenRanges;
			int num = 0;
			// array and uniqueIntervals are filled together, or skipped together, so their indices
			// stay aligned.
			foreach (OrthogonalInterval current in list)
			{
				if (hashSet.Add(current.Range))
				{
					// When source and target are the same object, covered entrances are ignored,
					// and each interval gets a null slot in array.
					if ((object)c.CurrentRequest.Source != (object)c.CurrentRequest.Target)
					{
						CellEntrance cellEntrance = this.GetCheapestCoveredEntrance(a, b, current);
						if (cellEntrance != null && cellEntrance.Costs < a.Costs)
						{
							continue;
						}
						array[num++] = cellEntrance;
					}
					else
					{
						array[num++] = null;
					}
					this.uniqueIntervals.Append(current);
					this.CheckDebugStop(c, false);
				}
			}
			PathSearchRequest currentRequest = c.CurrentRequest;
			PartitionCell cell = a.Cell;
			// Start entrances have no previous cell info and use exit segment index 0.
			int exitSegmentIndex = (a.PreviousEdgeCellInfo != null) ? a.PreviousEdgeCellInfo.ExitSegmentIndex : 0;
			OrthogonalInterval[] array2 = new OrthogonalInterval[this.uniqueIntervals.Size()];
			EdgeCellInfo[] array3 = new EdgeCellInfo[this.uniqueIntervals.Size()];
			// The bound for each interval is the cost of the cheapest covered entrance minus a's
			// cost, or double.MaxValue when there is none.
			if (this.maxCosts == null || this.maxCosts.Length < this.uniqueIntervals.Size())
			{
				int num2 = System.Math.Max((this.maxCosts == null) ? 15 : (this.maxCosts.Length + 5), this.uniqueIntervals.Size());
				this.maxCosts = new double[num2];
			}
			for (int i = 0; i < this.uniqueIntervals.Size(); i++)
			{
				OrthogonalInterval orthogonalInterval = this.uniqueIntervals.Get(i);
				array2[i] = orthogonalInterval;
				array3[i] = new EdgeCellInfo(currentRequest, cell, a.EnterInterval, orthogonalInterval, a.EnterDirection, new System.Nullable<Direction>(d), exitSegmentIndex);
				CellEntrance cellEntrance2 = array[i];
				this.maxCosts[i] = ((cellEntrance2 != null) ? (cellEntrance2.Costs - a.Costs) : double.MaxValue);
			}
			// New arrays start zeroed, and reused ones are zeroed explicitly, because
			// CalculateEnterCosts adds into them.
			if (this.enterCosts == null || this.enterCosts.Length < array2.Length)
			{
				int num3 = System.Math.Max((this.enterCosts == null) ? 15 : (this.enterCosts.Length + 5), array2.Length);
				this.enterCosts = new double[num3];
			}
			else
			{
				ArrayOps.SetAll(this.enterCosts, 0.0);
			}
			this.CalculateEnterCosts(a, b, array2, array3, c, this.enterCosts, this.maxCosts);
			for (int j = 0; j < array2.Length; j++)
			{
				OrthogonalInterval orthogonalInterval2 = array2[j];
				double num4 = a.Costs + this.enterCosts[j];
				CellEntrance cellEntrance3 = array[j];
				CellEntrance cellEntrance4;
				if (cellEntrance3 != null)
				{
					// An existing covered entrance that costs no more than the new path is kept
					// unchanged.
					if (num4 >= cellEntrance3.Costs)
					{
						continue;
					}
					// An existing entrance with the same range is updated in place; a different
					// range gets a new entrance.
					if (cellEntrance3.EnterInterval.HasSameRange(orthogonalInterval2))
					{
						cellEntrance4 = cellEntrance3;
						cellEntrance4.SetAuxiliaryInterval(null);
					}
					else
					{
						cellEntrance4 = new CellEntrance(b);
					}
				}
				else
				{
					cellEntrance4 = new CellEntrance(b);
				}
				cellEntrance4.PreviousEntrance = a;
				cellEntrance4.EnterInterval = orthogonalInterval2;
				// Stored costs never drop below the predecessor's costs, even when the summed
				// enter cost is negative.
				cellEntrance4.Costs = System.Math.Max(num4, a.Costs);
				cellEntrance4.PreviousEdgeCellInfo = array3[j];
				// A queued entrance only gets a new priority. Any other entrance is queued with
				// its direction and registered in this cell's map for later domination checks.
				if (cellEntrance4.IsSettled())
				{
					double num5 = System.Math.Max(this.CalculateBaseHeuristicCosts(cellEntrance4), this.CalculateExtensionHeuristicCosts(cellEntrance4));
					cellEntrance4.HeuristicCosts = num5;
					double priority = num4 + num5;
					this.queue.UpdateCost(cellEntrance4, priority);
					this.NotifyEntranceListeners(cellEntrance4, c, SemaphoreStatus.XWGa);
				}
				else
				{
					cellEntrance4.SetSettled(true);
					cellEntrance4.EnterDirection = new System.Nullable<Direction>(d);
					double num6 = System.Math.Max(this.CalculateBaseHeuristicCosts(cellEntrance4), this.CalculateExtensionHeuristicCosts(cellEntrance4));
					cellEntrance4.HeuristicCosts = num6;
					double priority2 = num4 + num6;
					this.queue.Add(cellEntrance4, priority2);
					this.RegisterEntrance(cellEntrance4, a);
					this.NotifyEntranceListeners(cellEntrance4, c, SemaphoreStatus.eWGb);
				}
				// Queued entrances from this cell whose intervals lie within the new interval and
				// cost more than the new path are dropped from the queue, because the new entrance
				// covers them more cheaply.
				ArrayList<CellEntrance> w3e = this.GetCoveredEntrances(a, b, orthogonalInterval2);
				if (w3e != null)
				{
					for (int num7 = 0; num7 < w3e.Size(); num7++)
					{
						CellEntrance cellEntrance5 = w3e.Get(num7);
						if (cellEntrance5 != cellEntrance4 && cellEntrance5.Costs > num4 && this.queue.Contains(cellEntrance5))
						{
							this.queue.Remove(cellEntrance5);
							cellEntrance5.SetSettled(false);
						}
					}
				}
			}
		}

		/// <summary>
		/// The entrance map lives in the predecessor's cell and is keyed by the entered cell. The
		/// first map for a cell is recorded so ResetSearchState can remove it.
		/// </summary>
		private void RegisterEntrance(CellEntrance a, CellEntrance b)
		{
			PartitionCell cell = b.Cell;
			Myk<object, object> hashMap = cell.GetSecondaryData();
			if (hashMap == null)
			{
				hashMap = new Myk<object, object>();
				this.cellsWithEntranceMaps.Add(cell);
				cell.SetSecondaryData(hashMap);
			}
			PartitionCell cell2 = a.Cell;
			ArrayList<CellEntrance> w3e = (ArrayList<CellEntrance>)hashMap[cell2];
			if (w3e == null)
			{
				w3e = new ArrayList<CellEntrance>();
				hashMap[cell2] = w3e;
			}
			w3e.Append(a);
		}

		/// <summary>
		/// Returns a new list of the entrances from a's cell into b whose enter intervals are
		/// covered by c. It returns null when the cell has no map or no list for b, and an empty
		/// list when no entrance is covered.
		/// </summary>
		private ArrayList<CellEntrance> GetCoveredEntrances(CellEntrance a, PartitionCell b, OrthogonalInterval c)
		{
			Myk<object, object> hashMap = a.Cell.GetSecondaryData();
			if (hashMap == null)
			{
				return null;
			}
			ArrayList<CellEntrance> w3e = (ArrayList<CellEntrance>)hashMap[b];
			if (w3e == null)
			{
				return null;
			}
			ArrayList<CellEntrance> w3e2 = new ArrayList<CellEntrance>();
			for (int i = 0; i < w3e.Size(); i++)
			{
				CellEntrance cellEntrance = w3e.Get(i);
				if (cellEntrance.EnterInterval.CoveredBy(c))
				{
					w3e2.Append(cellEntrance);
				}
			}
			return w3e2;
		}

		private CellEntrance GetCheapestCoveredEntrance(CellEntrance a, PartitionCell b, OrthogonalInterval c)
		{
			ArrayList<CellEntrance> w3e = this.GetCoveredEntrances(a, b, c);
			if (w3e == null)
			{
				return null;
			}
			CellEntrance cellEntrance = null;
			for (int i = 0; i < w3e.Size(); i++)
			{
				CellEntrance cellEntrance2 = w3e.Get(i);
				// The strict comparison keeps the first of several equally cheap entrances.
				if (cellEntrance == null || cellEntrance.Costs > cellEntrance2.Costs)
				{
					cellEntrance = cellEntrance2;
				}
			}
			return cellEntrance;
		}

		/// <summary>
		/// Each extension writes its costs for all intervals, and they are added to g. Bound h[j]
		/// is reduced by the same amount and clamped at 0, while double.MaxValue bounds stay open.
		/// Once every bound reaches 0, later extensions are skipped. Example: bounds [5,3] and
		/// costs [6,4] give [0,0], so no further extension is consulted.
		/// </summary>
		protected void CalculateEnterCosts(CellEntrance a, PartitionCell b, OrthogonalInterval[] c, EdgeCellInfo[] d, PathSearchContext e, double[] g, double[] h)
		{
			if (this.extensionCosts == null || this.extensionCosts.Length < c.Length)
			{
				int num = System.Math.Max((this.extensionCosts == null) ? 15 : (this.extensionCosts.Length + 5), c.Length);
				this.extensionCosts = new double[num];
			}
			// The buffer is zeroed before each extension, so extensionCosts holds only that
			// extension's contribution.
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				ArrayOps.SetAll(this.extensionCosts, 0.0);
				PathSearchExtension pathSearchExtension = this.GetExtensions()[i];
				pathSearchExtension.CalculateAllCosts(a, b, c, d, this.extensionCosts, h);
				bool flag = true;
				for (int j = 0; j < c.Length; j++)
				{
					g[j] += this.extensionCosts[j];
					if (h[j] == 1.7976931348623157E+308)
					{
						flag = false;
					}
					else
					{
						h[j] -= this.extensionCosts[j];
						if (h[j] <= 0.0)
						{
							h[j] = 0.0;
						}
						else
						{
							flag = false;
						}
					}
				}
				if (flag)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Sum of the heuristic estimates of all extensions; it is 0 when there are none.
		/// </summary>
		protected double CalculateExtensionHeuristicCosts(CellEntrance a)
		{
			double num = 0.0;
			PathSearchExtension pathSearchExtension = null;
			for (int i = 0; i < this.GetExtensions().Count; i++)
			{
				pathSearchExtension = this.GetExtensions()[i];
				num += pathSearchExtension.CalculateHeuristicCosts(a);
			}
			return num;
		}

		/// <summary>
		/// Intersection of the two cell rectangles; for adjacent cells it collapses to a segment.
		/// Example: [0,10]x[0,5] and [10,20]x[0,5] give the vertical segment x=10, y 0 to 5.
		/// </summary>
		internal static OrthogonalInterval GetCommonBorder(PartitionCell a, PartitionCell b)
		{
			double x = System.Math.Max(b.MinX, a.MinX);
			double x2 = System.Math.Min(b.MaxX, a.MaxX);
			double y = System.Math.Max(b.MinY, a.MinY);
			double y2 = System.Math.Min(b.MaxY, a.MaxY);
			return new OrthogonalInterval(x, y, x2, y2);
		}

		/// <summary>
		/// Compares the extents of the overlap. A wider x extent means a horizontal border, giving
		/// Down when the border lies at b's MinY and Up otherwise. Otherwise the border is
		/// vertical, giving Right when it lies at b's MinX and Left otherwise. The cells in the
		/// previous example give Right.
		/// </summary>
		internal static Direction GetDirection(PartitionCell a, PartitionCell b)
		{
			double num = System.Math.Max(a.MinX, b.MinX);
			double num2 = System.Math.Min(a.MaxX, b.MaxX);
			double num3 = System.Math.Max(a.MinY, b.MinY);
			double num4 = System.Math.Min(a.MaxY, b.MaxY);
			if (System.Math.Abs(num - num2) > System.Math.Abs(num3 - num4))
			{
				if (System.Math.Abs(num3 - b.MinY) < 1E-06)
				{
					return Direction.Down;
				}
				return Direction.Up;
			}
			else
			{
				if (System.Math.Abs(num - b.MinX) < 1E-06)
				{
					return Direction.Right;
				}
				return Direction.Left;
			}
		}

		internal static Direction GetEnterDirection(CellEntrance a, PartitionCell b)
		{
			return PathSearchEngine.GetDirection(a.Cell, b);
		}

		/// <summary>
		/// Walks the predecessor chain back to the root, prepending each entrance so the list runs
		/// from start to target, and keeps the final entrance's costs as the total. A repeated
		/// entrance means a cycle, and null is returned.
		/// </summary>
		internal static PathSearchResult CreateResult(CellEntrance a)
		{
			if (a == null)
			{
				return null;
			}
			HashSet<CellEntrance> hashSet = new HashSet<CellEntrance>();
			YList<CellEntrance> yList = new YList<CellEntrance>();
			CellEntrance cellEntrance = a;
			hashSet.Add(cellEntrance);
			while (cellEntrance != null)
			{
				yList.AddFirst(cellEntrance);
				cellEntrance = cellEntrance.PreviousEntrance;
				if (!hashSet.Add(cellEntrance))
				{
					return null;
				}
			}
			return new PathSearchResult((IList<CellEntrance>)yList, a.Costs);
		}

		internal object GetDebugData()
		{
			return null;
		}

		[Conditional("DEBUG")]
		internal void DebugExpansion(CellEntrance a, CellEntrance neighborEntrance, ArrayList<CellEntrance> b, ArrayList<CellEntrance> routingCells, PathSearchContext c, int[] d, int e, bool g)
		{
		}

		internal IList<int?> GetDebugCounts()
		{
			return null;
		}

		internal bool CheckDebugStop(PathSearchContext a, bool b)
		{
			return false;
		}

		/// <summary>
		/// Typed key for a list of edge and count pairs, the same shape as the per-edge expansion
		/// statistics recorded above.
		/// </summary>
		internal static readonly ValueDataKey<List<Tuple<Edge, int>>> StatisticsKey = bXdP.uX7f;

		/// <summary>
		/// Counts the calls to ShouldInterrupt and passes the 1-based count to the subclass.
		/// </summary>
		internal abstract class InterruptionPolicy
		{
			private long callCount;

			protected abstract bool CheckInterrupt(long p0);

			public bool ShouldInterrupt()
			{
				this.callCount += 1L;
				return this.CheckInterrupt(this.callCount);
			}
		}

		/// <summary>
		/// Reads the clock only on chosen call counts and adjusts the step so that the next check
		/// comes after about half the remaining time. One instance is used for all retry rounds of
		/// an edge.
		/// </summary>
		internal sealed class TimedInterruptionPolicy : InterruptionPolicy
		{
			private long nextCheckCount;

			private System.DateTime lastCheckTime;

			private System.DateTime deadline;

			private readonly long interval;

			private long lastCheckedCount;

			private readonly int minimumRemainingMillis = 10;

			private long checkStep = 50L;

			internal TimedInterruptionPolicy(System.DateTime a, System.DateTime b)
			{
				this.nextCheckCount = (long)this.checkStep;
				this.lastCheckTime = a;
				this.deadline = b;
				// Length of the original slice in milliseconds; each time the deadline passes, a
				// new deadline is set this far ahead.
				this.interval = (long)(b - a).TotalMilliseconds;
			}

			protected override bool CheckInterrupt(long a)
			{
				if (a == this.nextCheckCount)
				{
					this.lastCheckedCount = a;
					DateTime dateTime = TimeLimitClock.Start();
					long num = TimeLimitClock.ElapsedMilliseconds(this.lastCheckTime);
					// Target time until the next check: half the time left before the deadline,
					// but never less than 10 ms, which also covers a deadline that has already
					// passed.
					long num2 = System.Math.Max((long)this.minimumRemainingMillis, (long)(this.deadline - dateTime).TotalMilliseconds / 2L);
					// With no measurable elapsed time, the step is multiplied by the target
					// milliseconds.
					if (num == 0L)
					{
						this.checkStep *= num2;
					}
					else
					{
						// Scales the step by target time over elapsed time. Example: step 50, 20
						// ms elapsed and 200 ms left give a target of 100, so the new step is
						// 100/20*50 = 250.
						this.checkStep = System.Math.Max(1L, (long)((double)num2 / (double)num * this.checkStep));
					}
					this.nextCheckCount = a + this.checkStep;
					this.lastCheckTime = dateTime;
					// After an interruption the deadline moves one full slice ahead, so the next
					// relaxation round gets its own slice.
					if (dateTime >= this.deadline)
					{
						this.deadline = dateTime.AddMilliseconds((double)(this.interval));
						return true;
					}
					return false;
				}
				return false;
			}
		}

		/// <summary>
		/// Used when the primary mark is long.MaxValue, so searches for that edge are never cut off
		/// by time polling.
		/// </summary>
		internal sealed class NeverInterruptPolicy : InterruptionPolicy
		{
			protected override bool CheckInterrupt(long a)
			{
				return false;
			}
		}
	}
}
