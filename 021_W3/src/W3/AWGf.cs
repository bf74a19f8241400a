/*
 * Finds an orthogonal path for the current edge by a best-first search over partition cells,
 * ordering cell entrances by their accumulated cost plus an estimate of the cost still to come.
 * qWQ5 walks the edge's sub-requests in order, giving each search a direction derived from the end
 * of the previous found path, and then combines the results; SWQN runs one search for the
 * context's current request. FindPath sets up per-request state (margins, overlaps, ignored nodes)
 * and retries SearchPath with fewer constraints each time until a path appears. qWQP takes a
 * finished result, writes the chosen port locations to the route and counts how often each cell
 * pair was used, and later searches read these counts as an edge-distance cost. The fields carry
 * state between these calls, so a context must be assigned before any cost method runs.
 */
#pragma warning disable 1591, 618

namespace W3
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Array = System.Array;
	using Collections = System.Collections;
	using Math = System.Math;
	using Debug = System.Diagnostics.Debug;
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Router;
	using zaldaNia.Utils;

	internal sealed class AWGf
	{
		private readonly PathSearchConfiguration configuration;
		private readonly ObstacleRouterPartition partition;
		/// <summary>
		/// When false, CheckPortCandidates accepts every neighbor; FindPath turns it off only for
		/// its last retry.
		/// </summary>
		private bool usePortCandidates;
		private bool useGroupEntrance;
		/// <summary>
		/// When false, IsCrossingCell reports no cell as crossing and ComputeCandidateIntervals
		/// keeps the border unsplit.
		/// </summary>
		private bool considerCrossings;
		private bool considerNodeToEdgeDistance;
		private bool considerEdgeDistance;
		private bool favorShortEdges;
		private bool splitIntervals;
		private PathSearchContext context;
		/// <summary>
		/// For each neighbor cell, the concrete port candidates picked by CheckPortCandidates, each
		/// paired with the source cell it belongs to; rebuilt at the start of every SearchPath
		/// attempt and read again by qWQP.
		/// </summary>
		private Myk<PartitionCell, ArrayList<PortCandidateInfo>> sourcePortCandidates;
		private Myk<PartitionCell, ArrayList<PortCandidateInfo>> targetPortCandidates;
		/// <summary>
		/// Segments gathered by EdgeLengthExtension.CollectTargetSegments; GetDistanceToTarget
		/// measures to the nearest of them.
		/// </summary>
		private ArrayList<OrthogonalInterval> targetIntervals;
		/// <summary>
		/// Per "cellId-cellId" key, how many registered routes stepped across that pair of cells.
		/// It is created in qWQP and kept across searches; while it is null,
		/// CalculateEdgeDistanceCosts adds nothing.
		/// </summary>
		private IMapper<string, double> cellPairUsage;
		private EdgeRouterCosts costs;
		/// <summary>
		/// Crossing cost per cell. It is replaced whenever the node, node label or edge label
		/// crossing cost of the current edge differs from the costs used for the previous edge.
		/// </summary>
		private IMapper<PartitionCell, double?> crossingCostCache;
		/// <summary>
		/// These three flags are set by DetermineOverlaps for each request.
		/// </summary>
		private bool targetEnclosesSource;
		private bool sourceEnclosesTarget;
		private bool sourceTargetOverlap;
		internal bool qWiy;
		private PartitionCell combinedTargetCell;
		private HashSet<Node> ignoredNodes;
		private InsetsD? targetInsets;
		private InsetsD? sourceInsets;
		private NodeLayout sourceLayout;
		/// <summary>
		/// Entrance shared with the other edges of the same bordered network; when it can be
		/// placed, it is the only start of the search.
		/// </summary>
		private CellEntrance groupEntrance;
		/// <summary>
		/// Set only when every chosen target neighbor reaches the target from one direction;
		/// EstimateBendCosts compares enter directions against it.
		/// </summary>
		private Direction? targetDirection;
		/// <summary>
		/// Maps each target neighbor to the target cell it borders, so that the search can step
		/// from the neighbor into that cell.
		/// </summary>
		private Myk<PartitionCell, PartitionCell> targetCellOfNeighbor;
		/// <summary>
		/// Buffer of up to three border intervals, refilled by ComputeCandidateIntervals for each
		/// neighbor; null slots are skipped.
		/// </summary>
		private readonly OrthogonalInterval[] candidateIntervals;
		
		/// <summary>
		/// The configuration's partition is cast to ObstacleRouterPartition, so a configuration
		/// holding another partition type fails here with an InvalidCastException.
		/// </summary>
		internal AWGf(PathSearchConfiguration configuration)
		{
			this.candidateIntervals = new OrthogonalInterval[3];
			this.configuration = configuration;
			this.partition = (ObstacleRouterPartition) configuration.Partition;
			this.crossingCostCache = zaldaNia.Utils.Mappers.CreateMapper<PartitionCell, double?>();
		}

		/// <summary>
		/// FindPath overwrites considerNodeToEdgeDistance at the start of every search, so a value
		/// set through pWGs lasts only until then; considerEdgeDistance is restored after each
		/// FindPath and keeps its setting.
		/// </summary>
		internal bool MWGZ()
		{
			return this.considerNodeToEdgeDistance;
		}

		internal void pWGs(bool value)
		{
			this.considerNodeToEdgeDistance = value;
		}

		internal bool XWG6()
		{
			return this.considerEdgeDistance;
		}

		internal void wWGC(bool value)
		{
			this.considerEdgeDistance = value;
		}

		internal bool YWG4()
		{
			return this.favorShortEdges;
		}

		internal void eWQd(bool value)
		{
			this.favorShortEdges = value;
		}

		/// <summary>
		/// When short edges are favored, length weighs 10 instead of 3 while distance and bend
		/// costs are halved. For example, a normalized length of 0.5 at cost 1 adds 5 instead of
		/// 1.5.
		/// </summary>
		private double GetLengthFactor()
		{
			if (this.YWG4())
			{
				return 10.0D;
			}
			return 3.0D;
		}

		private double GetDistanceFactor()
		{
			if (!this.YWG4())
			{
				return 1.0D;
			}
			return 0.5D;
		}
		
		private double GetBendFactor()
		{
			if (!this.YWG4())
			{
				return 1.0D;
			}
			return 0.5D;
		}

		internal bool rWQ7()
		{
			return this.splitIntervals;
		}

		internal void qWQX(bool value)
		{
			this.splitIntervals = value;
		}

		/// <summary>
		/// Searches, in list order, each sub-request of the current edge that has no found path
		/// yet. Any later request starts with a direction that KPz.MO2 derives from the last
		/// entrance of the previous request's path, so requests must be handled in order. Returns
		/// null at the first request that fails; paths already found stay set on their requests.
		/// </summary>
		internal PathSearchResult qWQ5(PathSearchContext context)
		{
			this.context = context;
			// The check compares the costs of the previously routed edge with those of the current
			// one, so it has to run before this.costs is replaced.
			if (this.CrossingCostsChanged())
			{
				this.crossingCostCache = zaldaNia.Utils.Mappers.CreateMapper<PartitionCell, double?>();
			}
			this.costs = this.context.CurrentEdgeDescriptor.EdgeRouterCosts;
			oWPy requests = context.GetAdjacencyHandler(context.CurrentEdge);
			PrepareRequests(requests);
			IList<PathSearchRequest> requestList = requests.GetSubRequests();
			Direction? direction = null;
			for (int i = 0; i < requestList.Count; i++)
			{
				PathSearchRequest request = requestList[i];
				if (request.FoundPath == null)
				{
					context.CurrentRequest = request;
					// The first request searches with a null direction, which excludes no start
					// direction in InitializeQueue.
					if (i > 0)
					{
						PathSearchResult previousPath = requestList[i - 1].FoundPath;
						direction = new Direction?(KPz.MO2(previousPath.GetEntrance(previousPath.CellEntranceCount - 1).EnterDirection.Value));
					}
					PathSearchResult pathSearchResult = this.FindPath(direction);
					if (pathSearchResult != null)
					{
						request.SetFoundPath(pathSearchResult);
					}
					else
					{
						return null;
					}
				}
			}
			return PathSearchResult.CombineResults(requests, context, this.partition);
		}

		/// <summary>
		/// With two or more requests, a first or last request that has a value from GetMergeInfo is handed
		/// to JoinWithNext or JoinWithPrevious before the requests are searched in order.
		/// </summary>
		private static void PrepareRequests(oWPy requests)
		{
			if (requests.GetSubRequests().Count < 2)
			{
				return;
			}
			PathSearchRequest firstRequest = requests.GetFirstSubRequest();
			if (firstRequest.GetMergeInfo() != null)
			{
				requests.JoinWithNext(firstRequest);
			}
			PathSearchRequest lastRequest = requests.GetLastSubRequest();
			if (lastRequest.GetMergeInfo() != null)
			{
				requests.JoinWithPrevious(lastRequest);
			}
		}
		
		/// <summary>
		/// Runs one search for context.CurrentRequest, which the caller must set first; unlike
		/// qWQ5, it neither touches sub-requests nor stores the result on the request.
		/// </summary>
		internal PathSearchResult SWQN(PathSearchContext context, Direction? direction)
		{
			this.context = context;
			if (this.CrossingCostsChanged())
			{
				this.crossingCostCache = zaldaNia.Utils.Mappers.CreateMapper<PartitionCell, double?>();
			}
			this.costs = this.context.CurrentEdgeDescriptor.EdgeRouterCosts;
			return this.FindPath(direction);
		}

		/// <summary>
		/// Each failed attempt relaxes one more constraint and keeps the earlier relaxations: first
		/// without the distance penalties (only if either was on), then also without crossing
		/// avoidance, and finally also without port candidates and the group entrance. So at most
		/// four searches run.
		/// </summary>
		private PathSearchResult FindPath(Direction? direction)
		{
			this.considerCrossings = true;
			this.usePortCandidates = true;
			this.useGroupEntrance = this.YWG4();
			// Node-to-edge distance counts only with a positive configured minimum and at least
			// one positive distance cost; a minimum of 10 with both costs 0 turns it off.
			this.considerNodeToEdgeDistance = this.configuration.EdgeRouter.MinimumNodeToEdgeDistance > (double) 0 && (this.costs.MinimumNodeToEdgeDistanceCost > (double) (0) || this.costs.MinimumGroupNodeToEdgeDistanceCost > (double) (0));
			this.combinedTargetCell = this.context.CombinedTargetCell;
			PathSearchRequest currentRequest = this.context.CurrentRequest;
			this.DetermineOverlaps(currentRequest);
			this.CollectIgnoredNodes(currentRequest);
			// Only obstacles backed by a Node get margins; any other obstacle gets empty insets,
			// so later code can read targetInsets.Value and sourceInsets.Value without checking.
			if (currentRequest.Target.Data is Node)
			{
				Node targetNode = (Node) this.context.CurrentRequest.Target.Data;
				this.targetInsets = new InsetsD?(NodeMarginSupport.GetMargins(this.configuration.Graph, targetNode));
			}
			else
			{
				this.targetInsets = new InsetsD?(InsetsD.Empty);
			}
			if (currentRequest.Source.Data is Node)
			{
				Node sourceNode = (Node) this.context.CurrentRequest.Source.Data;
				this.sourceInsets = new InsetsD?(NodeMarginSupport.GetMargins(this.configuration.Graph, sourceNode));
			}
			else
			{
				this.sourceInsets = new InsetsD?(InsetsD.Empty);
			}
			this.sourceLayout = this.context.CurrentRequest.GetSourceNode().Layout;
			
			// The second attempt clears considerEdgeDistance, so its setting is saved here and put
			// back afterwards. considerNodeToEdgeDistance is not put back because each FindPath
			// recomputes it.
			bool edgeDistanceSetting = this.considerEdgeDistance;
			PathSearchResult pathSearchResult = this.SearchPath(direction);
			if (pathSearchResult == null) {
				if (this.considerNodeToEdgeDistance || this.considerEdgeDistance)
				{
					this.considerNodeToEdgeDistance = false;
					this.considerEdgeDistance = false;
					pathSearchResult = this.SearchPath(direction);
				}
			}
			if (pathSearchResult == null)
			{
				this.considerCrossings = false;
				pathSearchResult = this.SearchPath(direction);
			}
			if (pathSearchResult == null)
			{
				this.usePortCandidates = false;
				this.useGroupEntrance = false;
				pathSearchResult = this.SearchPath(direction);
			}
			this.considerEdgeDistance = edgeDistanceSetting;
			// Cleanup keeps the port candidate maps and the cell pair usage, since qWQP reads them
			// after the search.
			this.Cleanup();
			return pathSearchResult;
		}

		/// <summary>
		/// Each neighbor step creates entrances keyed by "fromCellId-toCellId", and bestEntrances
		/// keeps the cheapest total (cost plus heuristic) per key. A step into a target neighbor at
		/// once adds the step into its target cell, queued by cost alone and recorded in
		/// finalEntrances. The search returns when one of these target entrances is taken from the
		/// queue, and returns null when the queue empties or a cutoff fires.
		/// </summary>
		private PathSearchResult SearchPath(Direction? startDirection)
		{
			this.groupEntrance = null;
			this.sourcePortCandidates = new Myk<PartitionCell, ArrayList<PortCandidateInfo>>();
			this.targetPortCandidates = new Myk<PartitionCell, ArrayList<PortCandidateInfo>>();
			this.targetIntervals = new ArrayList<OrthogonalInterval>();
			// Target segments are collected again on every attempt, because an earlier attempt's
			// list was left in the field.
			EdgeLengthExtension.CollectTargetSegments(this.context, this.targetIntervals);
			HashSet<PartitionCell> targetNeighbors = this.DetermineTargetNeighbors();
			// With no usable target neighbor there can be no path; the null lets FindPath retry,
			// for example without port candidates, where every neighbor passes.
			if (W3.CollectionUtil.IsNullOrEmpty<PartitionCell>(targetNeighbors))
			{
				return null;
			}
			Myk<string, CellEntrance> bestEntrances = new Myk<string, CellEntrance>();
			// The queue keeps each entry's heap handle on the CellEntrance itself, through
			// GetHandle and SetHandle, instead of in a separate table.
			IMapper<CellEntrance, PriorityHeap<CellEntrance>.HeapEntry> queueCells = Mappers.FromDelegate(
				new DataGetter<CellEntrance, PriorityHeap<CellEntrance>.HeapEntry>(key => key.GetHandle()),
				new DataSetter<CellEntrance, PriorityHeap<CellEntrance>.HeapEntry>((key, value) => key.SetHandle(value)));
			MappedMinQueue<CellEntrance> queue = new MappedMinQueue<CellEntrance>(100, queueCells);
			this.InitializeQueue(queue, bestEntrances, startDirection);
			if (queue.Empty)
			{
				return null;
			}
			PathSearchRequest currentRequest = this.context.CurrentRequest;
			int visitedCount = 0;
			int stagnationCount = 0;
			double minDistance = double.MaxValue;
			HashSet<CellEntrance> finalEntrances = new HashSet<CellEntrance>();
			// Once an entrance outside any crossing cell has been taken, crossing cells other than
			// target neighbors are no longer entered, so a path may start inside obstacles but
			// cannot return into them.
			bool leftCrossingCells = false;
			while (!queue.Empty)
			{
				CellEntrance entrance = queue.Jyy();
				// Clearing the flag marks the entrance as taken from the queue; when the stored
				// best entrance for a key has a false flag, that cell pair is skipped below.
				entrance.SetSettled(false);
				if (!leftCrossingCells)
				{
					leftCrossingCells = !this.IsCrossingCell(entrance.Cell);
				}
				if (!W3.CollectionUtil.IsNullOrEmpty<CellEntrance>(finalEntrances) && finalEntrances.Contains(entrance))
				{
					if (this.qWiy)
					{
						this.context.GetPathSearchResults();
					}
					return PathSearchEngine.CreateResult(entrance);
				}
				this.OnEntranceVisited(entrance, null);
				IList<PartitionCell> neighbors = this.partition.GetNeighbors(entrance.Cell);
				for (int i = 0; i < neighbors.Count; i++)
				{
					PartitionCell neighbor = neighbors[i];
					string key = GetKey(entrance, neighbor);
					CellEntrance existingEntrance = bestEntrances[key];
					if (existingEntrance != null && !existingEntrance.IsSettled())
					{
						continue;
					}
					this.context.GetPathSearch().totalExpansionCount += 1;
					this.context.GetPathSearch().edgeExpansionCount += 1;
					visitedCount++;
					bool isTargetNeighbor = targetNeighbors.Contains(neighbor);
					// Target neighbors are always entered. Other cells are skipped if they are
					// crossing cells after the path has left them, source cells unless the source
					// overlaps the target, or target cells unless the target overlaps the source.
					if (!isTargetNeighbor && (leftCrossingCells && this.IsCrossingCell(neighbor) || this.context.IsSourceCell(neighbor) && !this.sourceEnclosesTarget || this.context.IsTargetCell(neighbor) && !this.targetEnclosesSource))
					{
						continue;
					}
					OrthogonalInterval interval = PathSearchEngine.GetCommonBorder(entrance.Cell, neighbor);
					// One neighbor can give up to three entrances, one for each candidate
					// interval. They share one key, so they compete for the same bestEntrances
					// slot.
					this.ComputeCandidateIntervals(neighbor, entrance, interval);
					Direction direction = PathSearchEngine.GetDirection(entrance.Cell, neighbor);
					for (int j = 0; j < this.candidateIntervals.Length; j++)
					{
						OrthogonalInterval candidateInterval = this.candidateIntervals[j];
						if (candidateInterval == null)
						{
							continue;
						}
						CellEntrance neighborEntrance = CreateEntrance(neighbor, entrance, currentRequest, candidateInterval, direction);
						this.OnEntranceVisited(entrance, neighborEntrance);
						neighborEntrance.Costs = this.CalculateCosts(neighborEntrance, key);
						// Steps straight on into the target cell that borders this neighbor. If a
						// port candidate was recorded for this neighbor and that target cell, the
						// entrance is pinned to the candidate's point; when several match, the
						// last in the list wins.
						if (isTargetNeighbor)
						{
							PartitionCell targetCell = this.targetCellOfNeighbor[neighbor];
							ArrayList<PortCandidateInfo> candidates = this.targetPortCandidates[neighbor];
							PointD? portLocation = null;
							if (candidates != null)
							{
								for (int k = 0; k < candidates.Size(); k++)
								{
									PortCandidateInfo info = candidates.Get(k);
									if (info.GetCell() == targetCell)
									{
										portLocation = new PointD?(this.context.CurrentRequest.GetPortCandidateInfo().vWqr(info.GetCandidate(), false));
									}
								}
							}
							OrthogonalInterval targetInterval = this.RestrictInterval(targetCell, neighborEntrance, PathSearchEngine.GetCommonBorder(neighborEntrance.Cell, targetCell));
							Direction enterDirection = PathSearchEngine.GetDirection(neighborEntrance.Cell, targetCell);
							CellEntrance targetEntrance = CreateEntrance(targetCell, neighborEntrance, currentRequest, targetInterval, enterDirection, portLocation);
							targetEntrance.Costs = this.CalculateCosts(targetEntrance, GetKey(neighborEntrance, targetCell));
							finalEntrances.Add(targetEntrance);
							// Target entrances are queued by cost alone, because no distance is
							// left to estimate, and are not stored in bestEntrances.
							queue.i5z(targetEntrance, targetEntrance.Costs);
							continue;
						}
						neighborEntrance.HeuristicCosts = this.CalculateHeuristicCosts(neighborEntrance);
						double totalCosts = neighborEntrance.Costs + neighborEntrance.HeuristicCosts;
						CellEntrance previousBest = bestEntrances[key];
						// A new entrance replaces the stored one only if its total is strictly
						// lower, so ties keep the earlier entrance. A replaced entrance that is
						// still queued is removed from the queue first.
						if (previousBest == null || totalCosts < previousBest.Costs + previousBest.HeuristicCosts)
						{
							if (previousBest != null && previousBest.IsSettled())
							{
								queue.ky3(previousBest);
								previousBest.SetSettled(false);
							}
							queue.i5z(neighborEntrance, totalCosts);
							bestEntrances[key] = neighborEntrance;
							neighborEntrance.SetSettled(true);
						}
						if (this.qWiy)
						{
							new AWGf.VisitExtension().InitializeEdges(this.context);
							neighborEntrance.IsSettled();
						}
					}
				}
				// These cutoffs apply only while distance penalties are on. An attempt ends with
				// null after more than 10000 neighbor checks, or after 501 entrances in a row that
				// come no closer to the target than the best so far. With no target segments every
				// distance is 0, so only the first entrance improves and the stagnation cutoff
				// fires 501 entrances later.
				if (this.considerNodeToEdgeDistance || this.considerEdgeDistance)
				{
					if (visitedCount > 10000)
					{
						break;
					}
					double distance = this.GetDistanceToTarget(entrance);
					if (distance < minDistance)
					{
						minDistance = distance;
						stagnationCount = 0;
					}
					else
					{
						stagnationCount++;
					}
					if (stagnationCount > 500) {
						break;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Cell ids 4 and 17 give "4-17". The order matters, so "17-4" is a separate key. The same
		/// key serves bestEntrances and cellPairUsage.
		/// </summary>
		private static string GetKey(CellEntrance entrance, PartitionCell cell)
		{
			return entrance.Cell.Id.ToString() + "-" + cell.Id.ToString();
		}
		
		/// <summary>
		/// When the step into cell keeps the direction of the entrance, the border is narrowed to
		/// its overlap with the interval the entrance came through: entered through [10,30] with
		/// border [20,50] gives [20,30]. After a turn, or with no overlap, the full border is kept.
		/// </summary>
		private OrthogonalInterval RestrictInterval(PartitionCell cell, CellEntrance entrance, OrthogonalInterval interval)
		{
			OrthogonalInterval enterInterval = entrance.EnterInterval;
			if (enterInterval != null)
			{
				if (PathSearchEngine.GetEnterDirection(entrance, cell).Equals(entrance.EnterDirection))
				{
					zaldaNia.Layout.Router.Interval intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(enterInterval.Range, interval.Range);
					if (intersection != null)
					{
						interval = new OrthogonalInterval(intersection, interval.Location, interval.Vertical);
					}
				}
			}
			return interval;
		}

		/// <summary>
		/// Without splitting, the restricted border is the only candidate. With splitting, the
		/// border is cut into a piece below the entered range, a piece above it and the overlap,
		/// each extended by 1E-06. Example: entered [10,30] with border [0,50] gives [0, 9.999999],
		/// [30.000001, 50] and [10,30].
		/// </summary>
		private void ComputeCandidateIntervals(PartitionCell cell, CellEntrance entrance, OrthogonalInterval interval)
		{
			this.candidateIntervals[0] = null;
			this.candidateIntervals[1] = null;
			this.candidateIntervals[2] = null;
			if (!this.splitIntervals || !this.considerCrossings)
			{
				this.candidateIntervals[0] = this.RestrictInterval(cell, entrance, interval);
				return;
			}
			double location = interval.Location;
			bool vertical = interval.Vertical;
			zaldaNia.Layout.Router.Interval range = entrance.EnterInterval.Range;
			zaldaNia.Layout.Router.Interval extendedRange = new zaldaNia.Layout.Router.Interval(range.Minimum - 1E-06D, range.Maximum + 1E-06D);
			zaldaNia.Layout.Router.Interval intervalRange = interval.Range;
			// A border that lies wholly apart from the entered range, or wholly inside it, is not
			// split.
			if (extendedRange.DistanceTo(intervalRange) > (double) 0 || intervalRange.CoveredBy(range, 1E-06D))
			{
				this.candidateIntervals[0] = interval;
				return;
			}
			if (intervalRange.Minimum < extendedRange.Minimum)
			{
				OrthogonalInterval lowerInterval = new OrthogonalInterval(new zaldaNia.Layout.Router.Interval(intervalRange.Minimum, extendedRange.Minimum), location, vertical);
				this.candidateIntervals[0] = lowerInterval;
			}
			if (intervalRange.Maximum > extendedRange.Maximum)
			{
				OrthogonalInterval upperInterval = new OrthogonalInterval(new zaldaNia.Layout.Router.Interval(extendedRange.Maximum, intervalRange.Maximum), location, vertical);
				this.candidateIntervals[1] = upperInterval;
			}
			zaldaNia.Layout.Router.Interval intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(range, intervalRange);
			if (intersection != null)
			{
				OrthogonalInterval middleInterval = new OrthogonalInterval(intersection, location, vertical);
				this.candidateIntervals[2] = middleInterval;
			}
			// If no piece was produced, the whole border stays as the only candidate.
			if (this.candidateIntervals[0] == null && this.candidateIntervals[1] == null && this.candidateIntervals[2] == null)
			{
				this.candidateIntervals[0] = interval;
			}
		}
		
		private void Cleanup() 
		{
			this.combinedTargetCell = null;
			this.ignoredNodes = null;
			this.targetIntervals = null;
			this.targetInsets = null;
			this.groupEntrance = null;
			this.sourceInsets = null;
			this.sourceLayout = null;
			this.targetCellOfNeighbor = null;
			this.targetDirection = null;
		}

		/// <summary>
		/// Gathers nodes, other than the source and target, that lie in cells covered by the source
		/// or target and whose bounds overlap or touch either of them. CalculateNodeDistanceCosts
		/// exempts these nodes from its penalty.
		/// </summary>
		private void CollectIgnoredNodes(PathSearchRequest request)
		{
			this.ignoredNodes = new HashSet<Node>();
			ObstaclePartition partitionGrid = this.partition.WWSP;
			RoutingObstacle source = request.Source;
			RoutingObstacle target = request.Target;
			this.AddOverlappingNodes(source, target, partitionGrid.GetCoveredCells(source));
			this.AddOverlappingNodes(source, target, partitionGrid.GetCoveredCells(target));
		}

		private void AddOverlappingNodes(RoutingObstacle source, RoutingObstacle target, IList<PartitionCell> cells)
		{
			for (int i = 0; i < cells.Count; i++)
			{
				IList<Node> intersectingNodes = cells[i].GetIntersectingNodes();
				for (int j = 0; j < intersectingNodes.Count; j++)
				{
					Node node = intersectingNodes[j];
					if (!this.ignoredNodes.Contains(node) && node != source.Data && node != target.Data)
					{
						RectD bounds = node.Layout.Bounds;
						if (RectangleOps.OverlapsOrTouches(bounds, source.Bounds) || RectangleOps.OverlapsOrTouches(bounds, target.Bounds))
						{
							this.ignoredNodes.Add(node);
						}
					}
				}
			}
		}

		/// <summary>
		/// The cost of an entrance is its previous entrance's cost plus six step terms: bends,
		/// length, short last segment, node distance, bends within node distance and edge distance.
		/// So entrance.PreviousEntrance must not be null here.
		/// </summary>
		private double CalculateCosts(CellEntrance entrance, string key)
		{
			double bendCosts = this.CalculateBendCosts(entrance);
			double lengthCosts = this.CalculateLengthCosts(entrance);
			double lastSegmentCosts = this.CalculateLastSegmentCosts(entrance);
			double nodeDistanceCosts = this.CalculateNodeDistanceCosts(entrance);
			double bendsInDistanceCosts = this.CalculateBendsInDistanceCosts(entrance);
			double edgeDistanceCosts = this.CalculateEdgeDistanceCosts(entrance, key);
			double totalCosts = entrance.PreviousEntrance.Costs + bendCosts + lengthCosts + lastSegmentCosts + nodeDistanceCosts + bendsInDistanceCosts + edgeDistanceCosts;
			if (this.qWiy)
			{
				new AWGf.CostExtension().InitializeEdges(this.context);
			}
			return totalCosts;
		}
		
		/// <summary>
		/// Charges the full edge-distance cost when the cell pair has already been used by usage
		/// routes and that many routes, spaced at the minimum distance, do not fit in the shared
		/// border. Example: usage 3 and distance 5 need 15, so a border of 12 costs and a border of
		/// 20 does not.
		/// </summary>
		private double CalculateEdgeDistanceCosts(CellEntrance entrance, string key)
		{
			if (this.cellPairUsage == null || !this.XWG6())
			{
				return 0.0D;
			}
			double minimumEdgeDistanceCost = this.costs.MinimumEdgeDistanceCost;
			double minimumEdgeDistance = this.context.CurrentEdgeDescriptor.MinimumEdgeDistance;
			PartitionCell previousCell = (entrance.PreviousEntrance == null) ? null : entrance.PreviousEntrance.Cell;
			if (minimumEdgeDistanceCost == (double) (0) || minimumEdgeDistance == (double) (0) || previousCell == null)
			{
				return 0.0D;
			}
			double usage = this.cellPairUsage[key];
			if (usage > (double) (0) && usage * minimumEdgeDistance > PathSearchEngine.GetCommonBorder(previousCell, entrance.Cell).Size)
			{
				return minimumEdgeDistanceCost;
			}
			return 0.0D;
		}

		/// <summary>
		/// Estimates the rest of the path as its expected bends plus its remaining normalized
		/// length; it is added to the cost only to order the queue.
		/// </summary>
		private double CalculateHeuristicCosts(CellEntrance entrance)
		{
			double bendCosts = this.EstimateBendCosts(entrance);
			double lengthCosts = this.EstimateLengthCosts(entrance);
			if (this.qWiy)
			{
				new AWGf.HeuristicExtension().InitializeEdges(this.context);
			}
			return bendCosts + lengthCosts;
		}

		/// <summary>
		/// With a bend cost of 2 and factor 1, the estimate is: 4 when the target overlaps the
		/// source; 0 inside a target cell; 4 when the target is behind, or 6 if KPz.MO2 of the
		/// enter direction is not targetDirection; 2 when the entrance does not overlap the target,
		/// or 4 if neither KPz.lOd nor KPz.BOW of it matches targetDirection; and otherwise 2 if
		/// the direction differs from targetDirection, else 0.
		/// </summary>
		private double EstimateBendCosts(CellEntrance entrance)
		{
			double bendCost = this.costs.BendCost * this.GetBendFactor();
			if (bendCost == (double) (0))
			{
				return 0.0D;
			}
			if (this.targetEnclosesSource)
			{
				return 2.0D * bendCost;
			}
			if (this.context.IsTargetCell(entrance.Cell))
			{
				return 0.0D;
			}
			if (BendCostPathSearchExtension.IsTargetBehind(entrance, this.combinedTargetCell))
			{
				if (this.targetDirection != null)
				{
					if (!KPz.MO2(entrance.EnterDirection.Value).Equals(this.targetDirection))
					{
						return 3.0D * bendCost;
					}
				}
				return 2.0D * bendCost;
			}
			else
			{
				if (!BendCostPathSearchExtension.OverlapsTarget(entrance, this.combinedTargetCell))
				{
					if (this.targetDirection != null)
					{
						Direction direction = entrance.EnterDirection.Value;
						if (!KPz.lOd(direction).Equals(this.targetDirection))
						{
							if (!KPz.BOW(direction).Equals(this.targetDirection))
							{
								return 2.0D * bendCost;
							}
						}
					}
					return 1.0D * bendCost;
				}
				if (this.targetDirection != null && !this.targetDirection.Equals(entrance.EnterDirection))
				{
					return 1.0D * bendCost;
				}
				return 0.0D;
			}
		}

		private double EstimateLengthCosts(CellEntrance entrance)
		{
			double lengthCost = this.costs.EdgeLengthCost;
			if (lengthCost == (double) (0))
			{
				return 0.0D;
			}
			double distance = this.GetDistanceToTarget(entrance);
			// Length is normalized by GetMaxDistance, so a distance of 200 with GetMaxDistance 100, cost 1 and factor
			// 3 gives 6.
			return distance / (double) this.context.GetMaxDistance() * lengthCost * this.GetLengthFactor();
		}

		/// <summary>
		/// Returns the smallest Manhattan distance from the entrance's enter interval to any target
		/// segment. With no segments the result is 0, which also makes the length estimate 0.
		/// </summary>
		private double GetDistanceToTarget(CellEntrance entrance)
		{
			double result = 0.0D;
			if (!this.targetIntervals.IsEmpty())
			{
				result = double.MaxValue;
				OrthogonalInterval enterInterval = entrance.EnterInterval;
				for (int i = 0; i < this.targetIntervals.Size(); i++)
				{
					OrthogonalInterval targetInterval = this.targetIntervals.Get(i);
					double distance = enterInterval.ManhattanDistanceTo(targetInterval);
					if (distance < result)
					{
						result = distance;
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Must be called for a result of context.CurrentEdge before the next search rebuilds the
		/// port candidate maps. usePortCandidates holds the value of the last attempt, so after
		/// FindPath's final retry no port location is written. Each pair of consecutive entrances
		/// adds one to its key: entrances A, B and C add to "A-B" and "B-C".
		/// </summary>
		internal void qWQP(PathSearchContext context, PathSearchResult result)
		{
			ArrayList<CellEntrance> entrances;
			if (this.usePortCandidates)
			{
				oWPy requests = context.GetAdjacencyHandler(context.CurrentEdge);
				this.ApplyPortLocation(context, requests.GetFirstSubRequest().GetPortCandidateInfo(), true);
				this.ApplyPortLocation(context, requests.GetLastSubRequest().GetPortCandidateInfo(), false);
			}
			if (this.cellPairUsage == null)
			{
				this.cellPairUsage = zaldaNia.Utils.Mappers.CreateMapper<string, double>();
			}
			entrances = result.GetEntrances();
			for (int i = 0; i < entrances.Size(); i++)
			{
				CellEntrance entrance = entrances.Get(i);
				if (entrance.PreviousEntrance != null)
				{
					string key = GetKey(entrance.PreviousEntrance, entrance.Cell);
					IMapper<string, double> usage = this.cellPairUsage;
					usage[key]++;
				}
			}
		}

		/// <summary>
		/// At the source, the first entrance is the port cell and the cell of the second entrance
		/// is the key into sourcePortCandidates. At the target, the last entrance and the cell
		/// before it play these roles. The first recorded candidate whose cell is the port cell
		/// sets the route's point, through fW88 at the source or dW8r at the target; if none
		/// matches, nothing changes.
		/// </summary>
		private void ApplyPortLocation(PathSearchContext context, EdgePortCandidateAssignment pcInfo, bool atSource)
		{
			Edge currentEdge = context.CurrentEdge;
			PathSearchResult pathSearchResult = context.GetPathSearchResults().nWt1(currentEdge);
			EdgeCellRoute edgeLayout = context.GetPathSearchResults().GetPath(currentEdge);
			CellEntrance entrance = pathSearchResult.GetEntrance(atSource ? 0 : (pathSearchResult.CellEntranceCount - 1));
			PartitionCell cell;
			if (atSource)
			{
				cell = pathSearchResult.GetEntrance(1).Cell;
			}
			else
			{
				cell = entrance.PreviousEntrance.Cell;
			}
			ArrayList<PortCandidateInfo> candidates = (atSource ? this.sourcePortCandidates : this.targetPortCandidates)[cell];
			if (candidates != null)
			{
				PartitionCell portCell = entrance.Cell;
				for (int i = 0; i < candidates.Size(); i++)
				{
					PortCandidateInfo info = candidates.Get(i);
					if (info.GetCell() == portCell)
					{
						PointD location = pcInfo.vWqr(info.GetCandidate(), atSource);
						if (atSource)
						{
							edgeLayout.fW88(new PointD?(location));
							return;
						}
						edgeLayout.dW8r(new PointD?(location));
						return;
					}
				}
			}
		}
		
		/// <summary>
		/// A cell counts as crossing when it has a positive crossing cost, unless the pre-routing
		/// result exempts it through MWhm or IWh3.
		/// </summary>
		private bool IsCrossingCell(PartitionCell cell)
		{
			if (!this.considerCrossings)
			{
				return false;
			}
			PreRoutingResult exemptCells = this.context.GetPreRoutingResult();
			if (exemptCells != null && (exemptCells.MWhm(cell) || exemptCells.IWh3(cell)))
			{
				return false;
			}
			return this.GetCrossingCosts(this.context, cell, this.crossingCostCache) > (double) 0;
		}

		/// <summary>
		/// Starts the search from each neighbor of each source cell that is not itself a source
		/// cell, passes the port check and does not lie in excludedDirection. These entrances have
		/// no step cost yet, so they are ordered and compared by heuristic alone. While a group
		/// entrance is set, only a copy of it is queued, and only for the neighbor and source cell
		/// matching its cell pair.
		/// </summary>
		private void InitializeQueue(MappedMinQueue<CellEntrance> queue, Myk<string, CellEntrance> bestEntrances, Direction? excludedDirection)
		{
			if (this.useGroupEntrance)
			{
				this.DetermineGroupEntrance();
				if (this.EnqueueGroupEntrance(queue, bestEntrances))
				{
					return;
				}
			}
			PathSearchRequest currentRequest = this.context.CurrentRequest;
			for (int i = 0; i < this.context.SourceCellCount(); i++)
			{
				PartitionCell sourceCell = this.context.GetSourceCell(i);
				CellEntrance sourceEntrance = new CellEntrance(sourceCell);
				IList<PartitionCell> neighbors = this.partition.GetNeighbors(sourceCell);
				for (int j = 0; j < neighbors.Count; j++)
				{
					PartitionCell neighbor = neighbors[j];
					bool isSourceCell = this.context.IsSourceCell(neighbor);
					// CheckPortCandidates also records the chosen concrete candidate for this
					// neighbor, so it must run before sourcePortCandidates is read below.
					if (isSourceCell || !this.CheckPortCandidates(sourceCell, neighbor, true))
					{
						continue;
					}
					if (excludedDirection != null && excludedDirection.Value == PathSearchEngine.GetDirection(sourceCell, neighbor))
					{
						continue;
					}
					ArrayList<PortCandidateInfo> candidates = this.sourcePortCandidates[neighbor];
					PointD? portLocation = null;
					if (candidates != null)
					{
						for (int k = 0; k < candidates.Size(); k++)
						{
							PortCandidateInfo info = candidates.Get(k);
							if (info.GetCell() == sourceCell)
							{
								portLocation = new PointD?(currentRequest.GetPortCandidateInfo().vWqr(info.GetCandidate(), true));
								// The source side takes the first matching candidate, while the
								// target side in SearchPath keeps the last one.
								break;
							}
						}
					}
					OrthogonalInterval interval = PathSearchEngine.GetCommonBorder(sourceEntrance.Cell, neighbor);
					Direction enterDirection = PathSearchEngine.GetDirection(sourceEntrance.Cell, neighbor);
					CellEntrance neighborEntrance = CreateEntrance(neighbor, sourceEntrance, currentRequest, interval, enterDirection, portLocation);
					neighborEntrance.HeuristicCosts = this.CalculateHeuristicCosts(neighborEntrance);
					string key = GetKey(sourceEntrance, neighbor);
					CellEntrance previousBest = bestEntrances[key];
					if (previousBest == null || neighborEntrance.HeuristicCosts < previousBest.HeuristicCosts)
					{
						if (previousBest != null)
						{
							queue.ky3(previousBest);
							previousBest.SetSettled(false);
						}
						if (this.groupEntrance != null)
						{
							if ((this.groupEntrance.Cell == neighbor && this.groupEntrance.PreviousEntrance.Cell == sourceCell))
							{
								CellEntrance sharedEntrance = new CellEntrance(this.groupEntrance);
								sharedEntrance.HeuristicCosts = this.CalculateHeuristicCosts(sharedEntrance);
								queue.i5z(sharedEntrance, sharedEntrance.HeuristicCosts);
								sharedEntrance.SetSettled(true);
								bestEntrances[key] = sharedEntrance;
							}
						}
						else
						{
							queue.i5z(neighborEntrance, neighborEntrance.HeuristicCosts);
							neighborEntrance.SetSettled(true);
							bestEntrances[key] = neighborEntrance;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Succeeds only if the group entrance's previous cell is one of the current source cells
		/// and its own cell neighbors that source cell. Its copy then becomes the only start, and
		/// InitializeQueue returns at once.
		/// </summary>
		private bool EnqueueGroupEntrance(MappedMinQueue<CellEntrance> queue, Myk<string, CellEntrance> bestEntrances)
		{
			if (this.groupEntrance == null)
			{
				return false;
			}
			PartitionCell previousCell = this.groupEntrance.PreviousEntrance.Cell;
			for (int i = 0; i < this.context.SourceCellCount(); i++)
			{
				PartitionCell sourceCell = this.context.GetSourceCell(i);
				if (sourceCell == previousCell)
				{
					CellEntrance sourceEntrance = new CellEntrance(sourceCell);
					IList<PartitionCell> neighbors = this.partition.GetNeighbors(sourceCell);
					for (int j = 0; j < neighbors.Count; j++)
					{
						PartitionCell neighbor = neighbors[j];
						if (this.groupEntrance.Cell == neighbor)
						{
							CellEntrance sharedEntrance = new CellEntrance(this.groupEntrance);
							sharedEntrance.HeuristicCosts = this.CalculateHeuristicCosts(sharedEntrance);
							queue.i5z(sharedEntrance, sharedEntrance.HeuristicCosts);
							sharedEntrance.SetSettled(true);
							string key = GetKey(sourceEntrance, neighbor);
							bestEntrances[key] = sharedEntrance;
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Only for a bordered network without a group node. It reuses the intersection already
		/// stored on the network or, failing that, takes the first other edge whose found path has
		/// more than two entrances and derives an entrance from it. The result is stored on the
		/// network, so later edges of the network start from the same place.
		/// </summary>
		private void DetermineGroupEntrance()
		{
			SWMa edgeGroup = this.configuration.GetLayoutDataProvider().GetBorderedNetwork(this.context.CurrentEdge);
			if (edgeGroup != null && !edgeGroup.HasGroupNode())
			{
				if (edgeGroup.GetIntersection() != null)
				{
					this.groupEntrance = edgeGroup.GetIntersection();
					return;
				}
				foreach (Edge edge in edgeGroup.GetEdges())
				{
					if (edge != this.context.CurrentEdge)
					{
						PathSearchResult path = this.context.GetPathSearchResults().nWt1(edge);
						if (path != null && path.CellEntranceCount > 2)
						{
							this.groupEntrance = this.CreateSharedEntrance(path, path.GetEntrance(1));
							edgeGroup.SetIntersection(this.groupEntrance);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks the path from its third entrance while each step is Straight. At the first other
		/// step, or at the last entrance, it copies the given entrance with its enter interval
		/// shrunk to the center point of the exit interval (for Straight) or the enter interval.
		/// Example: a Straight exit interval [10,20] at location 5 gives the point 15 at location
		/// 5. Returns null when an entrance has no cell info.
		/// </summary>
		private CellEntrance CreateSharedEntrance(PathSearchResult path, CellEntrance entrance)
		{
			for (int i = 2; i < path.CellEntranceCount; i++)
			{
				EdgeCellInfo previousEdgeCellInfo = path.GetEntrance(i).PreviousEdgeCellInfo;
				if (previousEdgeCellInfo == null)
				{
					return null;
				}
				RoutingType routingType = this.GetRoutingType(previousEdgeCellInfo);
				if (routingType != RoutingType.Straight || i == path.CellEntranceCount - 1)
				{
					CellEntrance cellEntrance = new CellEntrance(entrance);
					OrthogonalInterval orthogonalInterval = ((routingType == RoutingType.Straight) ? previousEdgeCellInfo.ExitInterval : previousEdgeCellInfo.EnterInterval);
					double center = orthogonalInterval.Range.Center;
					cellEntrance.EnterInterval = new OrthogonalInterval(center, center, orthogonalInterval.Location, orthogonalInterval.Vertical);
					return cellEntrance;
				}
			}
			return null;
		}

		/// <summary>
		/// Collects cells that border a target cell, are not target cells themselves and pass the
		/// port check. Cells that are not crossing cells are preferred; only when every such cell
		/// is a crossing cell are they all used. A non-crossing neighbor keeps the first target
		/// cell it was found next to.
		/// </summary>
		private HashSet<PartitionCell> DetermineTargetNeighbors()
		{
			this.targetDirection = null;
			this.targetCellOfNeighbor = new Myk<PartitionCell, PartitionCell>();
			HashSet<PartitionCell> result = new HashSet<PartitionCell>();
			HashSet<Direction> directions = new HashSet<Direction>();
			ArrayList<PartitionCell> allNeighbors = new ArrayList<PartitionCell>();
			for (int i = 0; i < this.context.TargetCellCount(); i++)
			{
				PartitionCell targetCell = this.context.GetTargetCell(i);
				IList<PartitionCell> neighbors = this.partition.GetNeighbors(targetCell);
				for (int j = 0; j < neighbors.Count; j++)
				{
					PartitionCell neighbor = neighbors[j];
					if (!result.Contains(neighbor) && !this.context.IsTargetCell(neighbor) && this.CheckPortCandidates(targetCell, neighbor, false))
					{
						allNeighbors.Append(neighbor);
						this.targetCellOfNeighbor[neighbor] = targetCell;
						if (!this.IsCrossingCell(neighbor))
						{
							result.Add(neighbor);
							directions.Add(PathSearchEngine.GetDirection(neighbor, targetCell));
						}
					}
				}
			}
			if (W3.CollectionUtil.IsNullOrEmpty<PartitionCell>(result) && !allNeighbors.IsEmpty())
			{
				for (int k = 0; k < allNeighbors.Size(); k++)
				{
					PartitionCell neighbor = allNeighbors.Get(k);
					result.Add(neighbor);
					directions.Add(PathSearchEngine.GetDirection(neighbor, this.targetCellOfNeighbor[neighbor]));
				}
			}
			// If every chosen neighbor reaches the target from one side, that single direction
			// becomes targetDirection; neighbors on two sides leave it null.
			if (directions.Count == 1)
			{
				this.targetDirection = new Direction?(W3.CollectionUtil.CreateIterator<Direction>(directions).Next());
			}
			return result;
		}

		/// <summary>
		/// Passes when port candidates are off or this end of the edge has none. Otherwise cWqY
		/// picks the candidates for the cell pair. Any non-concrete candidate passes, while a
		/// concrete one passes only if its point lies in the shared border (Y for a vertical
		/// border, X for a horizontal one). Example: on a vertical border spanning 0 to 40, a
		/// candidate at y 25 passes and one at y 60 does not. A passing concrete candidate is
		/// recorded for the neighbor together with the cell.
		/// </summary>
		private bool CheckPortCandidates(PartitionCell cell, PartitionCell neighbor, bool atSource)
		{
			if (!this.usePortCandidates)
			{
				return true;
			}
			EdgePortCandidateAssignment portCandidateInfo = this.context.CurrentRequest.GetPortCandidateInfo();
			IList<LayoutPortCandidate> candidates = portCandidateInfo.TWqx(atSource);
			if (candidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates))
			{
				return true;
			}
			IList<LayoutPortCandidate> matchingCandidates = portCandidateInfo.cWqY(candidates, atSource ? cell : neighbor, atSource ? neighbor : cell, atSource);
			bool result = false;
			if (!CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(matchingCandidates))
			{
				ArrayList<LayoutPortCandidate> fixedCandidates = null;
				OrthogonalInterval interval = PathSearchEngine.GetCommonBorder(cell, neighbor);
				for (int i = 0; i < matchingCandidates.Count; i++)
				{
					LayoutPortCandidate candidate = matchingCandidates[i];
					if (candidate.IsConcrete)
					{
						PointD location = portCandidateInfo.vWqr(candidate, atSource);
						double coordinate = interval.Vertical ? location.Y : location.X;
						if (interval.Range.Contains(coordinate))
						{
							if (fixedCandidates == null)
							{
								fixedCandidates = new ArrayList<LayoutPortCandidate>(4);
							}
							result = true;
							fixedCandidates.Append(candidate);
						}
					}
					else
					{
						result = true;
					}
				}
				if (fixedCandidates != null)
				{
					double minCost = double.Epsilon;
					LayoutPortCandidate bestCandidate = null;
					for (int j = 0; j < fixedCandidates.Size(); j++)
					{
						LayoutPortCandidate candidate = fixedCandidates.Get(j);
						if (candidate.Cost < minCost || bestCandidate == null)
						{
							bestCandidate = candidate;
							minCost = candidate.Cost;
						}
					}
					// Each neighbor keeps a list, since one neighbor can border several source or
					// target cells, and each adds its own entry.
					Myk<PartitionCell, ArrayList<PortCandidateInfo>> candidateMap = atSource ? this.sourcePortCandidates : this.targetPortCandidates;
					ArrayList<PortCandidateInfo> infos = candidateMap[neighbor];
					if (infos == null)
					{
						infos = new ArrayList<PortCandidateInfo>();
						candidateMap[neighbor] = infos;
					}
					infos.Append(new PortCandidateInfo(bestCandidate, cell));
				}
			}
			return result;
		}
		
		private void OnEntranceVisited(CellEntrance entrance, CellEntrance neighborEntrance)
		{
			if (this.qWiy)
			{
				this.context.GetPathSearchResults();
			}
		}

		/// <summary>
		/// Returns false on the first call, because costs is still null, so the cache made in the
		/// constructor is kept.
		/// </summary>
		private bool CrossingCostsChanged()
		{
			if (this.costs != null)
			{
				EdgeRouterCosts edgeRouterCosts = this.context.CurrentEdgeDescriptor.EdgeRouterCosts;
				if (this.costs.NodeCrossingCost != edgeRouterCosts.NodeCrossingCost)
				{
					return true;
				}
				if (this.costs.NodeLabelCrossingCost != edgeRouterCosts.NodeLabelCrossingCost)
				{
					return true;
				}
				if (this.costs.EdgeLabelCrossingCost != edgeRouterCosts.EdgeLabelCrossingCost)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// End when either interval is missing; Bending when the enter and exit borders differ in
		/// orientation. For parallel borders: UTurn when the directions differ (one null counts as
		/// differing), StraightBending when the exit range is not inside the enter range, else
		/// Straight. Example: enter [0,10] and exit [2,8] in one direction give Straight, while
		/// exit [5,15] gives StraightBending.
		/// </summary>
		private RoutingType GetRoutingType(EdgeCellInfo info)
		{
			if (info.EnterInterval == null || info.ExitInterval == null)
			{
				return RoutingType.End;
			}
			if (info.EnterInterval.Vertical == info.ExitInterval.Vertical)
			{
				Direction? enterDirection = info.EnterDirection;
				Direction? exitDirection = info.ExitDirection;
				if (!((enterDirection.GetValueOrDefault() == exitDirection.GetValueOrDefault()) && enterDirection != null == (exitDirection != null)))
				{
					return RoutingType.UTurn;
				}
				if (!info.ExitInterval.Range.CoveredBy(info.EnterInterval.Range, (double) 0))
				{
					return RoutingType.StraightBending;
				}
				return RoutingType.Straight;
			}
			return RoutingType.Bending;
		}

		/// <summary>
		/// Uses the Manhattan distance between the previous and the new enter interval, normalized
		/// as in the estimate: 50 over a maximum of 100, at cost 1 and factor 3, gives 1.5.
		/// </summary>
		private double CalculateLengthCosts(CellEntrance entrance)
		{
			double lengthCost = this.costs.EdgeLengthCost;
			if (lengthCost == (double) (0))
			{
				return 0.0D;
			}
			double distance = entrance.PreviousEntrance.EnterInterval.ManhattanDistanceTo(entrance.EnterInterval);
			return ((double)distance / (double) this.context.GetMaxDistance()) * lengthCost * this.GetLengthFactor();
		}

		/// <summary>
		/// With a bend cost of 1 and factor 1: Bending adds 1, StraightBending and UTurn add 2, and
		/// Straight and End add 0.
		/// </summary>
		private double CalculateBendCosts(CellEntrance entrance)
		{
			double bendCost = this.costs.BendCost * this.GetBendFactor();
			if (bendCost == (double) (0))
			{
				return 0.0D;
			}
			RoutingType routingType = this.GetRoutingType(entrance.PreviousEdgeCellInfo);
			if (routingType != RoutingType.Bending)
			{
				if (routingType == RoutingType.StraightBending || routingType == RoutingType.UTurn)
				{
					return 2.0D * bendCost;
				}
				return 0.0D;
			}
			return bendCost;
		}

		/// <summary>
		/// Only an entrance into a target cell can cost here, and only when IsLastSegmentTooShort
		/// holds.
		/// </summary>
		private double CalculateLastSegmentCosts(CellEntrance entrance)
		{
			double segmentCost = this.costs.MinimumFirstLastSegmentLengthCost;
			double minimumLastSegmentLength = this.context.CurrentRequest.Descriptor.MinimumLastSegmentLength;
			if (segmentCost == (double) (0) || minimumLastSegmentLength == (double) (0) || !this.context.IsTargetCell(entrance.Cell))
			{
				return 0.0D;
			}
			if (this.IsLastSegmentTooShort(entrance, minimumLastSegmentLength))
			{
				return segmentCost;
			}
			return 0.0D;
		}

		/// <summary>
		/// Charges one bend cost for a bend that leaves a too short run into the target, or for a
		/// bend that lies within the source box widened by its margins and the minimum distance.
		/// </summary>
		private double CalculateBendsInDistanceCosts(CellEntrance entrance)
		{
			double bendCost = this.costs.BendsInNodeToEdgeDistanceCost * this.GetBendFactor();
			double minimumNodeToEdgeDistance = this.configuration.EdgeRouter.MinimumNodeToEdgeDistance;
			if (bendCost == (double) (0) || minimumNodeToEdgeDistance == (double) (0) || !this.considerNodeToEdgeDistance)
			{
				return 0.0D;
			}
			if (this.context.IsTargetCell(entrance.Cell) && this.IsLastSegmentTooShort(entrance, minimumNodeToEdgeDistance))
			{
				return bendCost;
			}
			if (this.IsBendNearSource(entrance, minimumNodeToEdgeDistance))
			{
				return bendCost;
			}
			return 0.0D;
		}

		/// <summary>
		/// Nodes near the cell count unless they are the edge's own end nodes or in ignoredNodes.
		/// The larger of the node and group node penalty is returned, not their sum, and the loop
		/// stops once both kinds have been seen. Example: costs 2 and 5 with factor 0.5, both kinds
		/// near, give 2.5.
		/// </summary>
		private double CalculateNodeDistanceCosts(CellEntrance entrance)
		{
			if (!this.considerNodeToEdgeDistance)
			{
				return 0.0D;
			}
			IList<Node> nodesInNodeToEdgeDistance = entrance.Cell.GetNodesInNodeToEdgeDistance();
			bool nearNode = false;
			bool nearGroupNode = false;
			if (nodesInNodeToEdgeDistance != null)
			{
				Edge currentEdge = this.context.CurrentEdge;
				for (int i = 0; i < nodesInNodeToEdgeDistance.Count; i++)
				{
					Node node = nodesInNodeToEdgeDistance[i];
					if (node != currentEdge.Source && node != currentEdge.Target && !this.ignoredNodes.Contains(node))
					{
						if (node.Graph.IsGroupNode(node))
						{
							nearGroupNode = true;
							if (nearNode)
							{
								break;
							}
						}
						else
						{
							nearNode = true;
							if (nearGroupNode)
							{
								break;
							}
						}
					}
				}
			}
			double nodeCosts = (nearNode ? (this.costs.MinimumNodeToEdgeDistanceCost * this.GetDistanceFactor()) : 0.0D);
			double groupNodeCosts = (nearGroupNode ? (this.costs.MinimumGroupNodeToEdgeDistanceCost * this.GetDistanceFactor()) : 0.0D);
			if (groupNodeCosts <= nodeCosts)
			{
				return nodeCosts;
			}
			return groupNodeCosts;
		}

		/// <summary>
		/// For a bend before entering the target, value is the coordinate lying minimumLength
		/// beyond the target's margin on the side being entered. The bend range is the previous
		/// enter interval for Bending, or the previous cell's extent across the entered border for
		/// StraightBending. The method returns true when value lies outside that range. Example:
		/// entering Down with target MinY 100, top margin 5 and length 10 gives 85, and a range of
		/// [90,120] gives true.
		/// </summary>
		private bool IsLastSegmentTooShort(CellEntrance entrance, double minimumLength)
		{
			if (this.sourceTargetOverlap)
			{
				return false;
			}
			CellEntrance previousEntrance = entrance.PreviousEntrance;
			if (previousEntrance == null)
			{
				return false;
			}
			RoutingType routingType = this.GetRoutingType(entrance.PreviousEdgeCellInfo);
			if (routingType == RoutingType.Bending || routingType == RoutingType.StraightBending)
			{
				zaldaNia.Layout.Router.Interval range;
				if (routingType == RoutingType.Bending)
				{
					range = previousEntrance.EnterInterval.Range;
				}
				else
				{
					PartitionCell cell = previousEntrance.Cell;
					if (entrance.EnterInterval.Vertical)
					{
						range = new zaldaNia.Layout.Router.Interval(cell.MinX, cell.MaxX);
					}
					else
					{
						range = new zaldaNia.Layout.Router.Interval(cell.MinY, cell.MaxY);
					}
				}
				// Shrinking by 1E-06 on each side makes a value exactly on an end count as
				// outside. Ranges of 0.5 or less are left as they are.
				if (range.Size > 0.5)
				{
					range = new zaldaNia.Layout.Router.Interval(range.Minimum + 1E-06D, range.Maximum - 1E-06D);
				}
				double value;
				if (entrance.EnterDirection == Direction.Down)
				{
					value = this.combinedTargetCell.MinY - this.targetInsets.Value.Top - minimumLength;
				}
				else if (entrance.EnterDirection == Direction.Up)
				{
					value = this.combinedTargetCell.MaxY + this.targetInsets.Value.Bottom + minimumLength;
				}
				else if (entrance.EnterDirection == Direction.Right)
				{
					value = this.combinedTargetCell.MinX - this.targetInsets.Value.Left - minimumLength;
				}
				else
				{
					value = this.combinedTargetCell.MaxX + this.targetInsets.Value.Right + minimumLength;
				}
				if (!range.Contains(value))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when the bend area lies in the source box widened by margins and distance on both
		/// axes. For StraightBending, the range entered next may also satisfy one axis. Example: a
		/// source at x 0 with width 50, zero insets and distance 10 gives the x range [-10,60].
		/// </summary>
		private bool IsBendNearSource(CellEntrance entrance, double distance)
		{
			if (this.sourceTargetOverlap)
			{
				return false;
			}
			CellEntrance previousEntrance = entrance.PreviousEntrance;
			if (previousEntrance == null)
			{
				return false;
			}
			RoutingType type = entrance.PreviousEdgeCellInfo.Type;
			if (type == RoutingType.Bending || type == RoutingType.StraightBending)
			{
				PartitionCell cell = previousEntrance.Cell;
				zaldaNia.Layout.Router.Interval yRange;
				zaldaNia.Layout.Router.Interval xRange;
				zaldaNia.Layout.Router.Interval enteredXRange = null;
				zaldaNia.Layout.Router.Interval enteredYRange = null;
				if (type == RoutingType.Bending)
				{
					if (previousEntrance.EnterInterval.Vertical)
					{
						yRange = previousEntrance.EnterInterval.Range;
						xRange = new zaldaNia.Layout.Router.Interval(cell.MinX, cell.MaxX);
					}
					else
					{
						yRange = new zaldaNia.Layout.Router.Interval(cell.MinY, cell.MaxY);
						xRange = previousEntrance.EnterInterval.Range;
					}
				}
				else if (previousEntrance.EnterInterval.Vertical)
				{
					yRange = previousEntrance.EnterInterval.Range;
					enteredYRange = entrance.EnterInterval.Range;
					xRange = new zaldaNia.Layout.Router.Interval(cell.MinX, cell.MaxX);
				}
				else
				{
					xRange = previousEntrance.EnterInterval.Range;
					enteredXRange = entrance.EnterInterval.Range;
					yRange = new zaldaNia.Layout.Router.Interval(cell.MinY, cell.MaxY);
				}
				zaldaNia.Layout.Router.Interval sourceYRange = new zaldaNia.Layout.Router.Interval(this.sourceLayout.Y - this.sourceInsets.Value.Top - distance, this.sourceLayout.Y + this.sourceLayout.Height + this.sourceInsets.Value.Bottom + distance);
				zaldaNia.Layout.Router.Interval sourceXRange = new zaldaNia.Layout.Router.Interval(this.sourceLayout.X - this.sourceInsets.Value.Left - distance, this.sourceLayout.X + this.sourceLayout.Width + this.sourceInsets.Value.Right + distance);
				bool withinX = (xRange.CoveredBy(sourceXRange, 1E-06D) || (enteredXRange != null && enteredXRange.CoveredBy(sourceXRange, 1E-06D)));
				bool withinY = (yRange.CoveredBy(sourceYRange, 1E-06D) || (enteredYRange != null && enteredYRange.CoveredBy(sourceYRange, 1E-06D)));
				if (withinX && withinY)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Both enclose flags come from OverlapsOrTouches taken in each order, and either one sets
		/// sourceTargetOverlap. Otherwise, sourceTargetOverlap tests whether the rectangles
		/// intersect within a 1E-06 tolerance. Overlap turns off the last-segment and near-source
		/// checks, and the enclose flags let the search enter source or target cells.
		/// </summary>
		private void DetermineOverlaps(PathSearchRequest request)
		{
			if (request.Source == request.Target)
			{
				this.sourceTargetOverlap = false;
				this.targetEnclosesSource = false;
				return;
			}
			RectD sourceBounds = this.context.CombinedSourceCell.Bounds;
			RectD targetBounds = this.combinedTargetCell.Bounds;
			this.targetEnclosesSource = RectangleOps.OverlapsOrTouches(targetBounds, sourceBounds);
			this.sourceEnclosesTarget = RectangleOps.OverlapsOrTouches(sourceBounds, targetBounds);
			if (this.targetEnclosesSource || this.sourceEnclosesTarget)
			{
				this.sourceTargetOverlap = true;
				return;
			}
			this.sourceTargetOverlap = ((sourceBounds.X + sourceBounds.Width > targetBounds.X - 1E-06D) && (sourceBounds.Y + sourceBounds.Height > targetBounds.Y - 1E-06D) && (sourceBounds.X < targetBounds.X + targetBounds.Width + 1E-06D) && (sourceBounds.Y < targetBounds.Y + targetBounds.Height + 1E-06D));
		}
		
		private static CellEntrance CreateEntrance(PartitionCell cell, CellEntrance previousEntrance, PathSearchRequest request, OrthogonalInterval interval, Direction enterDirection)
		{
			return CreateEntrance(cell, previousEntrance, request, interval, enterDirection, default(PointD?));
		}

		/// <summary>
		/// A port location replaces the border interval with a single point on that border.
		/// PreviousEdgeCellInfo is attached only when the previous entrance has an enter interval,
		/// so the first step from a bare source entrance carries none.
		/// </summary>
		private static CellEntrance CreateEntrance(PartitionCell cell, CellEntrance previousEntrance, PathSearchRequest request, OrthogonalInterval interval, Direction enterDirection, PointD? portLocation)
		{
			CellEntrance cellEntrance = new CellEntrance(cell);
			cellEntrance.PreviousEntrance = previousEntrance;
			cellEntrance.EnterDirection = new Direction?(enterDirection);
			PartitionCell previousCell = previousEntrance.Cell;
			OrthogonalInterval enterInterval = previousEntrance.EnterInterval;
			if (portLocation != null)
			{
				interval = AWGf.CreatePortInterval(previousCell, cell, enterDirection, portLocation.Value);
			}
			cellEntrance.EnterInterval = interval;
			if (enterInterval != null)
			{
				EdgeCellInfo previousEdgeCellInfo = new EdgeCellInfo(request, previousCell, enterInterval, interval, previousEntrance.EnterDirection, new Direction?(enterDirection), 0);
				cellEntrance.PreviousEdgeCellInfo = previousEdgeCellInfo;
			}
			return cellEntrance;
		}

		/// <summary>
		/// For Up or Down the point lies on the lower of the two MaxY values: cells ending at y 40
		/// and 80 with a port at x 12 give [12,12] at y 40. Any direction other than the four
		/// throws.
		/// </summary>
		private static OrthogonalInterval CreatePortInterval(PartitionCell previousCell, PartitionCell cell, Direction direction, PointD location)
		{
			if (Direction.Down.Equals(direction) || Direction.Up.Equals(direction))
			{
				double y = Math.Min(previousCell.MaxY, cell.MaxY);
				return new OrthogonalInterval(new zaldaNia.Layout.Router.Interval(location.X, location.X), y, false);
			}
			if (Direction.Left.Equals(direction) || Direction.Right.Equals(direction))
			{
				double x = Math.Min(previousCell.MaxX, cell.MaxX);
				return new OrthogonalInterval(new zaldaNia.Layout.Router.Interval(location.Y, location.Y), x, true);
			}
			throw new InvalidOperationException("Invalid enter direction");
		}

		/// <summary>
		/// Returns the largest crossing cost among the obstacle kinds in the cell, not their sum;
		/// group nodes add nothing. Example: a node at cost 3 and an edge label at cost 5 give 5.
		/// Every result, including 0, is cached per cell.
		/// </summary>
		private double GetCrossingCosts(PathSearchContext context, PartitionCell cell, IMapper<PartitionCell, double?> cache)
		{
			if (cache != null && cache[cell].HasValue)
			{
				return cache[cell].Value;
			}
			EdgeRouterCosts edgeRouterCosts = context.CurrentEdgeDescriptor.EdgeRouterCosts;
			double nodeCrossingCost = edgeRouterCosts.NodeCrossingCost;
			double nodeLabelCrossingCost = edgeRouterCosts.NodeLabelCrossingCost;
			double edgeLabelCrossingCost = edgeRouterCosts.EdgeLabelCrossingCost;
			if (nodeCrossingCost == (double) (0) && nodeLabelCrossingCost == (double) (0) && edgeLabelCrossingCost == (double) (0))
			{
				if (cache != null)
				{
					cache[cell] = 0.0D;
				}
				return 0.0D;
			}
			double maxCost = 0.0D;
			IList<RoutingObstacle> obstacles = this.configuration.Partition.GetObstacles(cell);
			for (int i = 0; i < obstacles.Count; i++)
			{
				object data = obstacles[i].Data;
				if (data is Node)
				{
					Node node = (Node) data;
					if (!node.Graph.IsGroupNode(node))
					{
						maxCost = Math.Max(nodeCrossingCost, maxCost);
					}
				}
				else if (data is NodeLabelObstacleExtension.WeightedNodeLabel)
				{
					maxCost = Math.Max(nodeLabelCrossingCost, maxCost);
				}
				else if (data is EdgeLabelCellDataProvider.LabelCrossingObstacle)
				{
					maxCost = Math.Max(edgeLabelCrossingCost, maxCost);
				}
			}
			if (cache != null)
			{
				cache[cell] = (double?) maxCost;
			}
			return maxCost;
		}

		private sealed class VisitExtension : PathSearchExtension
		{
		}

		private sealed class CostExtension : PathSearchExtension
		{
		}

		private sealed class HeuristicExtension : PathSearchExtension
		{
		}

		/// <summary>
		/// Pairs a chosen port candidate with the source or target cell it belongs to; stored under
		/// the neighbor cell in the port candidate maps.
		/// </summary>
		private sealed class PortCandidateInfo
		{
			private readonly LayoutPortCandidate candidate;
			private readonly PartitionCell cell;

			internal PortCandidateInfo(LayoutPortCandidate candidate, PartitionCell cell)
			{
				this.candidate = candidate;
				this.cell = cell;
			}

			internal LayoutPortCandidate GetCandidate()
			{
				return this.candidate;
			}

			internal PartitionCell GetCell()
			{
				return this.cell;
			}
		}
	}

}
