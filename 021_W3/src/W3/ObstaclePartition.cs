/*
 * Divides a rectangular region into axis-aligned cells lazily, so that each final cell either
 * holds no obstacles or lies wholly inside every obstacle in its lists. Init creates one pending
 * root. GetNeighbors, GetCoveredCells, GetIntersectingCells and CollectLeafCells(true) split
 * pending cells on demand, choosing each cut with a cost-weighted sweep over the cell's obstacles.
 * A hierarchy graph records the parent-to-child tree, per-cell CellData holds sorted obstacle
 * lists and neighbor lists, and two per-obstacle maps track pending and final covered cells.
 * AddObstacle and ExtendRoot change a live partition in place, and listeners hear of each created,
 * subdivided, finalized or unlocked cell.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Init must run before any query; after Clear it must run again. Every cell created here
    /// reaches its CellData through its partitionEntry field.
    /// </summary>
    internal sealed class ObstaclePartition : IRouterPartition, IListenablePartition
    {
        /// <summary>
        /// Top of the hierarchy. WrapRoot replaces it when the region grows, so it is not always
        /// the cell created by Init.
        /// </summary>
        private PartitionCell rootCell;
        /// <summary>
        /// Directed tree whose edges run from a cell's node to its children's nodes, so Successors
        /// of a node are the children. Created by the first Init and reused afterwards; only Clear
        /// empties it.
        /// </summary>
        private LayoutGraph hierarchyGraph;
        /// <summary>
        /// Maps hierarchy nodes back to their cells; rebuilt by every Init.
        /// </summary>
        private IMapper<Node, PartitionCell> nodeToCell;
        /// <summary>
        /// Per obstacle, the final cells that lie inside it; entries are created lazily by
        /// GetFinalCoveredCells.
        /// </summary>
        private Dictionary<RoutingObstacle, IList<PartitionCell>> finalCoveredCells;
        /// <summary>
        /// Per obstacle, the cells that overlap it but are neither final nor subdivided yet;
        /// GetCoveredCells subdivides these until none remain.
        /// </summary>
        private Myk<RoutingObstacle, ArrayList<PartitionCell>> pendingCells;

        /// <summary>
        /// Weights of the three split-cost terms used by CountCost and RatioCost; with these
        /// defaults, cutting through obstacles weighs four times as much as imbalance or a poor
        /// aspect ratio.
        /// </summary>
        private double obstacleSplitCost = 8;
        private double balanceCost = 2;
        private double aspectRatioCost = 2;
        /// <summary>
        /// Notified in registration order. The list is enumerated directly, so a listener must not
        /// add or remove listeners from inside a callback.
        /// </summary>
        private readonly List<IPartitionCellListener> listeners = new List<IPartitionCellListener>();

        /// <summary>
        /// Counts every node in the tree, including subdivided cells and wrapper roots, not only
        /// the leaves.
        /// </summary>
        internal int GetHierarchyNodeCount()
        {
            return hierarchyGraph.Nodes.Count;
        }

        /// <summary>
        /// Weight of the fraction of a cell's obstacles that a cut would cross. Zero turns the term
        /// off; a negative value throws ArgumentException before the field changes.
        /// </summary>
        public double ObstacleSplitCost
        {
            get
            {
                return obstacleSplitCost;
            }
            set
            {
                if (value < 0) throw new System.ArgumentException("Cost should be non-negative: " + value);

                obstacleSplitCost = value;
            }
        }

        /// <summary>
        /// Weight of the imbalance between the obstacles left wholly on each side of a cut,
        /// relative to the cell's obstacle count.
        /// </summary>
        public double BalanceCost
        {
            get
            {
                return balanceCost;
            }
            set
            {
                if (value < 0) throw new System.ArgumentException("Cost should be non-negative: " + value);

                balanceCost = value;
            }
        }

        /// <summary>
        /// Weight of how far the more elongated child of a cut is from a square; see RatioCost.
        /// </summary>
        public double AspectRatioCost
        {
            get
            {
                return aspectRatioCost;
            }
            set
            {
                if (value < 0) throw new System.ArgumentException("Cost should be non-negative: " + value);

                aspectRatioCost = value;
            }
        }

        /// <summary>
        /// Duplicates are kept, so a listener added twice is called twice for each event.
        /// </summary>
        public void AddListener(IPartitionCellListener listener)
        {
            listeners.Add(listener);
        }

        /// <summary>
        /// Removes one registration only; a listener added twice stays registered once.
        /// </summary>
        public void RemoveListener(IPartitionCellListener listener)
        {
            listeners.Remove(listener);
        }

        /// <summary>
        /// Called after the parent is marked subdivided and before any child is reported as
        /// finalized.
        /// </summary>
        private void FireCellSubdivided(PartitionCell cell, IList<PartitionCell> children)
        {
            if (CollectionUtil.IsNullOrEmpty(listeners))
            {
                return;
            }
            foreach (IPartitionCellListener listener in listeners)
            {
                listener.OnCellSubdivided(cell, children);
            }
        }

        /// <summary>
        /// Reported for split children that are final at once, and for the border strips built by
        /// ExtendRoot.
        /// </summary>
        private void FireCellFinalized(PartitionCell cell)
        {
            if (CollectionUtil.IsNullOrEmpty(listeners))
            {
                return;
            }
            foreach (IPartitionCellListener listener in listeners)
            {
                listener.OnCellFinalized(cell);
            }
        }

        /// <summary>
        /// Reported when AddObstacle turns a final cell back into a pending one.
        /// </summary>
        private void FireCellUnlocked(PartitionCell cell)
        {
            if (CollectionUtil.IsNullOrEmpty(listeners))
            {
                return;
            }
            foreach (IPartitionCellListener listener in listeners)
            {
                listener.OnCellUnlocked(cell);
            }
        }

        /// <summary>
        /// Border strips from ExtendRoot are reported here when WrapRoot attaches them, not when
        /// SeparateCell builds them.
        /// </summary>
        private void FireCellCreated(PartitionCell cell)
        {
            if (CollectionUtil.IsNullOrEmpty(listeners))
            {
                return;
            }
            foreach (IPartitionCellListener listener in listeners)
            {
                listener.OnCellCreated(cell);
            }
        }

        /// <summary>
        /// Starts a partition of bounds with one root cell that holds every obstacle, sorted once
        /// by left edge and once by top edge. The stable sort keeps input order among equal
        /// coordinates. Each obstacle starts with the root as its only pending cell. The obstacles
        /// sequence is enumerated three times.
        /// </summary>
        public void Init(IEnumerable<RoutingObstacle> obstacles, RectD bounds)
        {
            // Only the first call creates the graph and both obstacle maps; later calls reuse them
            // after Clear has emptied them.
            if (hierarchyGraph == null)
            {
                hierarchyGraph = LayoutGraph.CreateStructureGraph();
                finalCoveredCells = new Dictionary<RoutingObstacle, IList<PartitionCell>>();
                pendingCells = new Myk<RoutingObstacle, ArrayList<PartitionCell>>();
            }
            nodeToCell = zaldaNia.Utils.Mappers.CreateMapper<Node, PartitionCell>();
            Node node = hierarchyGraph.CreateNode();
            rootCell = new PartitionCell(bounds, this);
            nodeToCell[node] = rootCell;
            List<RoutingObstacle> obstaclesByX = new List<RoutingObstacle>(obstacles);
            ListHelpers.StableSort<RoutingObstacle>(obstaclesByX, (o1, o2) => IEnumerableExtensions.Compare(o1.Bounds.X, o2.Bounds.X));
            List<RoutingObstacle> obstaclesByY = new List<RoutingObstacle>(obstacles);
            ListHelpers.StableSort<RoutingObstacle>(obstaclesByY, (o1, o2) => IEnumerableExtensions.Compare(o1.Bounds.Y, o2.Bounds.Y));
            // false: the root starts pending even with no obstacles, and its first split then
            // falls at the midpoint of its height (see FindBestSplit).
            rootCell.partitionEntry = new CellData(rootCell, false, obstaclesByX, obstaclesByY);
            rootCell.partitionEntry.Node = node;
            foreach (RoutingObstacle obstacle in obstacles)
            {
                ArrayList<PartitionCell> cells = new ArrayList<PartitionCell>();
                cells.Append(rootCell);
                pendingCells[obstacle] = cells;
            }
            FireCellCreated(rootCell);
        }

        /// <summary>
        /// Returns whether some of the given obstacles does not cover the whole cell.
        /// </summary>
        private bool NeedsSubdivision(PartitionCell cell, List<RoutingObstacle> obstacles)
        {
            // Stops at the first obstacle that does not contain the cell. An empty list returns
            // false, so a cell with no obstacles is final at once.
            for (int i = 0; i < obstacles.Count; i++)
            {
                RoutingObstacle obstacle = obstacles[i];
                if (!IsCellInsideObstacle(obstacle, cell))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns whether the cell lies within the bounds of the obstacle.
        /// </summary>
        private bool IsCellInsideObstacle(RoutingObstacle obstacle, PartitionCell cell)
        {
            // The strict tests are widened by 1e-6 on each side, so a cell whose edges coincide
            // with the obstacle's still counts as inside. Example: obstacle x in [0,10] and cell x
            // in [0,4]: 0 > -0.000001 and 4 < 10.000001 both hold.
            RectD obstacleBounds = obstacle.Bounds;
            RectD cellBounds = cell.Bounds;
            return cellBounds.X > obstacleBounds.X - 1e-06 && cellBounds.X + cellBounds.Width < obstacleBounds.X + obstacleBounds.Width + 1e-06 &&
                cellBounds.Y > obstacleBounds.Y - 1e-06 && cellBounds.Y + cellBounds.Height < obstacleBounds.Y + obstacleBounds.Height + 1e-06;
        }

        /// <summary>
        /// Does nothing when no partition exists. Otherwise it detaches the current leaves from
        /// their data, drops the root and the node mapping, and empties the graph and both obstacle
        /// maps.
        /// </summary>
        public void Clear()
        {
            if (rootCell != null)
            {
                //make sure to not have dangling references to the ROI
                foreach (PartitionCell cell in CollectLeafCells(false))
                {
                    // Only leaves are visited, and without subdividing, so pending leaves are
                    // detached as they stand.
                    cell.ClearContextData();
                    cell.partitionEntry = null;
                }
                rootCell = null;
                hierarchyGraph.Clear();
                finalCoveredCells.Clear();
                pendingCells.Clear();
                nodeToCell = null;
            }
        }

        /// <summary>
        /// Splits a cell into two child cells.
        /// </summary>
        private void Subdivide(PartitionCell cell)
        {
            // Splitting an already split cell is a no-op, so repeated calls on one cell change
            // nothing.
            CellData data = GetData(cell);
            //the cell has already been subdivided
            if (data.IsSubdivided)
            {
                return;
            }
            List<RoutingObstacle> obstaclesByX = data.ObstaclesByX;
            List<RoutingObstacle> obstaclesByY = data.ObstaclesByY;
            RectD bounds = cell.Bounds;
            // Both axes are scored and the cheaper cut wins. On a tie, including when neither axis
            // found a position and both costs are double.MaxValue, the cell is cut by a horizontal
            // line at y = position.
            SplitCandidate xSplit = FindBestSplit(obstaclesByX, bounds, XAxis);
            SplitCandidate ySplit = FindBestSplit(obstaclesByY, bounds, YAxis);

            PartitionCell firstCell;
            PartitionCell secondCell;
            if (ySplit.Cost <= xSplit.Cost)
            {
                // Horizontal cut: the first child spans MinY to splitY, the second splitY to MaxY.
                // Both obstacle orders are split by the same y test, which keeps their sort order,
                // so the children need no re-sorting.
                double splitY = ySplit.Position;
                List<RoutingObstacle> firstByX = new List<RoutingObstacle>(obstaclesByX.Count);
                List<RoutingObstacle> secondByX = new List<RoutingObstacle>(obstaclesByX.Count);
                SplitObstacles(obstaclesByX, YAxis, splitY, firstByX, secondByX);
                List<RoutingObstacle> firstByY = new List<RoutingObstacle>(obstaclesByY.Count);
                List<RoutingObstacle> secondByY = new List<RoutingObstacle>(obstaclesByY.Count);
                SplitObstacles(obstaclesByY, YAxis, splitY, firstByY, secondByY);
                RectD firstBounds = new RectD(cell.MinX, cell.MinY, cell.Width, splitY - cell.MinY);
                firstCell = CreateChildCell(cell, firstByX, firstByY, firstBounds);
                RectD secondBounds = new RectD(cell.MinX, splitY, cell.Width, cell.MaxY - splitY);
                secondCell = CreateChildCell(cell, secondByX, secondByY, secondBounds);
            }
            else
            {
                // Vertical cut at splitX, mirroring the branch above: the first child spans MinX
                // to splitX, the second splitX to MaxX.
                double splitX = xSplit.Position;
                List<RoutingObstacle> firstByX = new List<RoutingObstacle>(obstaclesByX.Count);
                List<RoutingObstacle> secondByX = new List<RoutingObstacle>(obstaclesByX.Count);
                SplitObstacles(obstaclesByX, XAxis, splitX, firstByX, secondByX);
                List<RoutingObstacle> firstByY = new List<RoutingObstacle>(obstaclesByY.Count);
                List<RoutingObstacle> secondByY = new List<RoutingObstacle>(obstaclesByY.Count);
                SplitObstacles(obstaclesByY, XAxis, splitX, firstByY, secondByY);
                RectD firstBounds = new RectD(cell.MinX, cell.MinY, splitX - cell.MinX, cell.Height);
                firstCell = CreateChildCell(cell, firstByX, firstByY, firstBounds);
                RectD secondBounds = new RectD(splitX, cell.MinY, cell.MaxX - splitX, cell.Height);
                secondCell = CreateChildCell(cell, secondByX, secondByY, secondBounds);
            }
            // Siblings share the cut edge, so they are neighbors. Each is filed in the other's
            // list that matches its own finality. Links to the parent's former neighbors were
            // already made in CreateChildCell, while the parent's lists were still intact.
            CellData firstData = GetData(firstCell);
            CellData secondData = GetData(secondCell);
            if (firstData.IsFinal)
            {
                secondData.FinalNeighbors.Add(firstCell);
            }
            else
            {
                secondData.PendingNeighbors.Append(firstCell);
            }
            if (secondData.IsFinal)
            {
                firstData.FinalNeighbors.Add(secondCell);
            }
            else
            {
                firstData.PendingNeighbors.Append(secondCell);
            }
            // The parent stops being a leaf, so every former neighbor drops it. Neighbors file a
            // pending cell in PendingNeighbors, so the parent is removed from there whether the
            // neighbor is final or not.
            for (int i = 0; i < data.FinalNeighbors.Count; i++)
            {
                PartitionCell neighbor = data.FinalNeighbors[i];
                CellData neighborData = GetData(neighbor);
                neighborData.PendingNeighbors.RemoveItem(cell);
            }
            for (int j = 0; j < data.PendingNeighbors.Size(); j++)
            {
                PartitionCell neighbor = data.PendingNeighbors.Get(j);
                CellData neighborData = GetData(neighbor);
                neighborData.PendingNeighbors.RemoveItem(cell);
            }
            // The parent is no longer a pending cell of its obstacles; each child already added
            // itself to the lists of the obstacles it overlaps.
            for (int k = 0; k < obstaclesByX.Count; k++)
            {
                RoutingObstacle obstacle = obstaclesByX[k];
                ArrayList<PartitionCell> cells = pendingCells[obstacle];
                cells.RemoveItem(cell);
            }
            // Frees the parent's lists. Later code checks IsSubdivided before it uses them.
            data.Release();
            data.IsSubdivided = true;
            List<PartitionCell> children = new List<PartitionCell>(2)
            {
                firstCell,
                secondCell
            };
            // Listeners see the split only after all bookkeeping is done, and before any child is
            // reported as finalized.
            FireCellSubdivided(cell, children);
            if (firstData.IsFinal)
            {
                FireCellFinalized(firstCell);
            }
            if (secondData.IsFinal)
            {
                FireCellFinalized(secondCell);
            }
        }


        /// <summary>
        /// Sends each obstacle to the side or sides it extends into, with 1e-6 tolerance. At
        /// position 10, an obstacle spanning [4,10] goes only to before, [10,15] only to after, and
        /// [8,12] to both. Input order is kept, so sorted input gives sorted output.
        /// </summary>
        private void SplitObstacles(List<RoutingObstacle> obstacles, IAxisAccessor axis, double position, List<RoutingObstacle> before, List<RoutingObstacle> after)
        {
            for (int i = 0; i < obstacles.Count; i++)
            {
                RoutingObstacle obstacle = obstacles[i];
                RectD bounds = obstacle.Bounds;
                if (axis.Min(bounds) < position - 1e-06)
                {
                    before.Add(obstacle);
                }
                if (axis.Max(bounds) > position + 1e-06)
                {
                    after.Add(obstacle);
                }
            }
        }

        /// <summary>
        /// Sweeps the obstacles in order of their minimum on the axis and scores cuts at each
        /// obstacle start or end strictly inside the cell. before counts obstacles that have ended,
        /// crossing those started and not ended, and after those not started; the three always sum
        /// to obstacles.Count. The list must be sorted by axis minimum, as ObstaclesByX and
        /// ObstaclesByY are.
        /// </summary>
        private SplitCandidate FindBestSplit(List<RoutingObstacle> obstacles, RectD bounds, IAxisAccessor axis)
        {
            double min = axis.Min(bounds);
            double max = axis.Max(bounds);
            double orthoMin = axis.OrthoMin(bounds);
            double orthoMax = axis.OrthoMax(bounds);
            double bestPosition = 0;
            double bestCost = double.MaxValue;
            int before = 0;
            int crossing = 0;
            int after = obstacles.Count;
            // Ends of started obstacles, kept in ascending order so the earliest end is always
            // first.
            YList<double> openEnds = new YList<double>();
            for (int i = 0; i < obstacles.Count; i++)
            {
                RoutingObstacle obstacle = obstacles[i];
                RectD obstacleBounds = obstacle.Bounds;
                double start = axis.Min(obstacleBounds);
                // Closes every open obstacle that ends at or before this start. Each closing
                // position is a candidate, scored after the closed obstacle moves from crossing to
                // before, while the current obstacle still counts as after.
                while (openEnds.Count > 0)
                {
                    double end = openEnds[0];
                    if (end > start + 1e-06) break;
                    openEnds.RemoveAt(0);
                    before++;
                    crossing--;
                    double cost = CountCost(before, after, crossing) + RatioCost(end, min, max, orthoMin, orthoMax);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestPosition = end;
                    }
                }
                // A start at or before the cell's min would leave an empty first child, so it is
                // not a candidate. Here the current obstacle still counts as after.
                if (start > min + 1e-06)
                {
                    double cost = CountCost(before, after, crossing) + RatioCost(start, min, max, orthoMin, orthoMax);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestPosition = start;
                    }
                }

                crossing++;
                after--;
                RectD obstacleBounds2 = obstacle.Bounds;
                double obstacleEnd = axis.Max(obstacleBounds2);
                // An obstacle that ends at or past the cell's max has no end inside the cell. It
                // is never queued, so it counts as crossing for every later candidate.
                if (obstacleEnd + 1e-06 < max)
                {
                    //insert into the sorted list of open ends
                    ListCell<double> successor = openEnds.FirstCell;
                    // Linear insertion before the first end that is not smaller, which keeps the
                    // list ascending.
                    while (successor != null && successor.Info < obstacleEnd)
                    {
                        successor = successor.Next;
                    }
                    openEnds.InsertBefore(obstacleEnd, successor);
                }
            }

            // Ends left after the last start are still candidates; closing them in ascending order
            // completes the sweep.
            while (openEnds.Count > 0)
            {
                double end = openEnds.First;
                openEnds.RemoveAt(0);
                before++;
                crossing--;
                double cost = CountCost(before, after, crossing) + RatioCost(end, min, max, orthoMin, orthoMax);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestPosition = end;
                }
            }
            // Nothing is scored when the list is empty or when every obstacle starts at or before
            // the cell's min and ends at or past its max on this axis. The midpoint is then
            // returned with double.MaxValue, so the other axis wins unless it also found nothing.
            // Example: cell x in [0,100] with no obstacles gives position 50.
            if (bestCost < double.MaxValue)
            {
                return new SplitCandidate(bestPosition, bestCost);
            }
            return new SplitCandidate((max + min) / 2, double.MaxValue);
        }

        /// <summary>
        /// total is the cell's obstacle count and is never zero here, because candidates are only
        /// scored once at least one obstacle has been swept. Example with default costs: before 1,
        /// after 2 and crossing 1 give 8 * 1/4 + 2 * |1 - 2| / 4 = 2.5.
        /// </summary>
        private double CountCost(int before, int after, int crossing)
        {
            int total = before + after + crossing;
            return obstacleSplitCost * ((double)crossing / total) + balanceCost * Math.Abs(before - after) / total;
        }

        /// <summary>
        /// For each child, the ratio of its shorter side to its longer side is at most 1, and the
        /// worse child decides. Example with default cost 2: a cell 100 long on the axis and 50
        /// across, cut at 20, gives ratios 20/50 = 0.4 and 50/80 = 0.625, so the cost is (1 - 0.4)
        /// * 2 = 1.2. A cut at 50 gives two squares and cost 0.
        /// </summary>
        private double RatioCost(double position, double min, double max, double orthoMin, double orthoMax)
        {
            double firstExtent = position - min;
            double secondExtent = max - position;
            double orthoExtent = orthoMax - orthoMin;
            double firstRatio = firstExtent > orthoExtent ? orthoExtent / firstExtent : firstExtent / orthoExtent;
            double secondRatio = secondExtent > orthoExtent ? orthoExtent / secondExtent : secondExtent / orthoExtent;
            double ratio = Math.Min(firstRatio, secondRatio);
            return (1 - ratio) * aspectRatioCost;
        }

        /// <summary>
        /// Builds one child of parent and hangs its node under the parent's node. It decides
        /// finality from the child's obstacles and files the child in the matching per-obstacle
        /// map. It then links the child to each of the parent's neighbors that it shares an edge
        /// with; the sibling is linked later by Subdivide.
        /// </summary>
        private PartitionCell CreateChildCell(PartitionCell parent, List<RoutingObstacle> obstaclesByX, List<RoutingObstacle> obstaclesByY, RectD bounds)
        {
            // The two lists must hold the same obstacles; a count mismatch throws before any node
            // is created.
            if (obstaclesByX.Count != obstaclesByY.Count)
            {
                throw new ArgumentException("Number of obstacles in horizontal and vertical list have to be identical");
            }
            Node parentNode = parent.partitionEntry.Node;
            Node node = hierarchyGraph.CreateNode();
            hierarchyGraph.CreateEdge(parentNode, node);
            PartitionCell cell = new PartitionCell(bounds, this);
            nodeToCell[node] = cell;
            CellData data;
            // Pending when some obstacle does not fully contain the child. Such a child joins the
            // pending list of each of its obstacles; otherwise it is final and joins each
            // obstacle's final covered list.
            if (NeedsSubdivision(cell, obstaclesByX))
            {
                data = new CellData(cell, false, obstaclesByX, obstaclesByY);
                for (int i = 0; i < obstaclesByX.Count; i++)
                {
                    RoutingObstacle obstacle = obstaclesByX[i];
                    ArrayList<PartitionCell> cells = pendingCells[obstacle];
                    cells.Append(cell);
                }
            }
            else
            {
                data = new CellData(cell, true, obstaclesByX, obstaclesByY);
                for (int j = 0; j < obstaclesByX.Count; j++)
                {
                    RoutingObstacle obstacle = obstaclesByX[j];
                    GetFinalCoveredCells(obstacle).Add(cell);
                }
            }
            data.Node = node;
            cell.partitionEntry = data;
            // The parent's data is still intact here, because Subdivide calls Release only after
            // both children exist.
            CellData parentData = GetData(parent);
            for (int k = 0; k < parentData.FinalNeighbors.Count; k++)
            {
                ConnectIfNeighbors(cell, parentData.FinalNeighbors[k], data);
            }
            for (int l = 0; l < parentData.PendingNeighbors.Size(); l++)
            {
                ConnectIfNeighbors(cell, parentData.PendingNeighbors.Get(l), data);
            }
            FireCellCreated(cell);
            return cell;
        }

        /// <summary>
        /// Returns the list held in the map, creating and storing an empty one on first request, so
        /// callers can add to or remove from it directly.
        /// </summary>
        private IList<PartitionCell> GetFinalCoveredCells(RoutingObstacle obstacle)
        {
            IList<PartitionCell> list;
            if (!finalCoveredCells.TryGetValue(obstacle, out list))
            {
                list = new List<PartitionCell>();
                finalCoveredCells[obstacle] = list;
            }
            return list;
        }

        /// <summary>
        /// Same lazy creation for pending cells: an entry that reads as null is replaced by a new,
        /// stored list.
        /// </summary>
        private ArrayList<PartitionCell> GetPendingCells(RoutingObstacle obstacle)
        {
            ArrayList<PartitionCell> cells = pendingCells[obstacle];
            if (cells == null)
            {
                cells = new ArrayList<PartitionCell>();
                pendingCells[obstacle] = cells;
            }
            return cells;
        }

        /// <summary>
        /// Links two cells in both directions when they share part of an edge. Each side files the
        /// other in FinalNeighbors or PendingNeighbors according to the other's finality, which
        /// keeps the lists symmetric.
        /// </summary>
        private void ConnectIfNeighbors(PartitionCell cell, PartitionCell neighbor, CellData cellData)
        {
            if (AreNeighbors(neighbor, cell))
            {
                CellData neighborData = GetData(neighbor);
                if (cellData.IsFinal)
                {
                    neighborData.FinalNeighbors.Add(cell);
                }
                else
                {
                    neighborData.PendingNeighbors.Append(cell);
                }
                if (neighborData.IsFinal)
                {
                    cellData.FinalNeighbors.Add(neighbor);
                    return;
                }
                cellData.PendingNeighbors.Append(neighbor);
            }
        }

        /// <summary>
        /// Returns only final neighbors. Each pending neighbor is subdivided, which removes it from
        /// this cell's pending list and links those of its children that touch this cell, final
        /// ones as final and pending ones as pending. The outer loop repeats until no pending
        /// neighbor is left. The returned list is the cell's own list.
        /// </summary>
        public IList<PartitionCell> GetNeighbors(PartitionCell cell)
        {
            CellData data = GetData(cell);
            while (data.PendingNeighbors.Size() > 0)
            {
                for (int i = 0; i < data.PendingNeighbors.Size(); i++)
                {
                    PartitionCell neighbor = data.PendingNeighbors.Get(i);
                    Subdivide(neighbor);
                }
            }
            return data.FinalNeighbors;
        }

        /// <summary>
        /// Returns the cell's X-sorted list itself. For a subdivided cell this is null, because
        /// Release cleared it.
        /// </summary>
        public IList<RoutingObstacle> GetObstacles(PartitionCell cell)
        {
            return GetData(cell).ObstaclesByX;
        }

        /// <summary>
        /// Refines every pending cell of the obstacle until none remain, then returns the final
        /// cells that lie inside it.
        /// </summary>
        public IList<PartitionCell> GetCoveredCells(RoutingObstacle obstacle)
        {
            ArrayList<PartitionCell> cells = GetPendingCells(obstacle);
            while (!cells.IsEmpty())
            {
                // Takes a snapshot first, because each Subdivide removes the cell from this list
                // and may append pending children. The while loop repeats until those children are
                // final too.
                Object[] array = new Object[cells.Size()];
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = cells.Get(i);
                }
                for (int j = 0; j < array.Length; j++)
                {
                    PartitionCell cell = (PartitionCell)array[j];
                    Subdivide(cell);
                }
            }
            // An obstacle that covers no final cell gets the shared empty list, which callers
            // should not modify.
            IList<PartitionCell> result;
            if (finalCoveredCells.TryGetValue(obstacle, out result))
            {
                List<PartitionCell> list = result as List<PartitionCell>;
                if (list != null)
                {
                    return list;
                }
            }
            return YList<PartitionCell>.EmptyList;
        }

        /// <summary>
        /// Refines as needed and returns only final cells that overlap rect.
        /// </summary>
        public IList<PartitionCell> GetIntersectingCells(RectD rect)
        {
            return FindIntersectingCells(rect, true);
        }

        /// <summary>
        /// Walks down from the root through cells that overlap rect. With subdivide true, each
        /// overlapping pending leaf is split on the spot and its new children are queued, so only
        /// final cells are returned. With false, pending leaves are returned as they are, and they
        /// have no successors to queue.
        /// </summary>
        private IList<PartitionCell> FindIntersectingCells(RectD rect, bool subdivide)
        {
            List<PartitionCell> list = new List<PartitionCell>();
            YList<PartitionCell> queue = new YList<PartitionCell> {rootCell};
            while (queue.tRP != 0)
            {
                PartitionCell cell = queue.RemoveAt(0);
                CellData data = GetData(cell);
                if (RectangleOps.Overlaps(cell.Bounds, rect))
                {
                    if (data.IsFinal)
                    {
                        list.Add(cell);
                    }
                    else
                    {
                        if (!data.IsSubdivided)
                        {
                            if (subdivide)
                            {
                                Subdivide(cell);
                            }
                            else
                            {
                                list.Add(cell);
                            }
                        }
                        foreach (Node node in cell.partitionEntry.Node.Successors)
                        {
                            PartitionCell child = nodeToCell[node];
                            queue.Add(child);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Null for cells detached by Clear.
        /// </summary>
        private CellData GetData(PartitionCell cell)
        {
            return cell.partitionEntry;
        }

        /// <summary>
        /// Adds an obstacle to a live partition without rebuilding it; obstacles thinner than 2e-6
        /// in either direction are ignored. A final cell the obstacle overlaps stays final when it
        /// lies inside the obstacle and is unlocked otherwise. Pending leaves simply gain the
        /// obstacle, and subdivided cells pass the walk down to their children. Duplicate additions
        /// are not detected.
        /// </summary>
        internal void AddObstacle(RoutingObstacle obstacle, double margin)
        {
            // Margin used when growing the region, at least 1: a margin of 0.5 gives 1 and a
            // margin of 5 gives 5.
            double extension = Math.Max(1, margin);
            RectD bounds = obstacle.Bounds;
            if (bounds.Width < 2e-06 || bounds.Height < 2e-06)
            {
                return;
            }
            // Grows the region only when the root fails this overlap-or-touch test against the
            // obstacle grown by just under the extension; the grown region then reaches the
            // obstacle grown by the full extension.
            if (!RectangleOps.OverlapsOrTouches(rootCell.Bounds, Expand(bounds, extension - 1e-06)))
            {
                ExtendRoot(Expand(bounds, extension));
            }

            ArrayList<PartitionCell> pending = GetPendingCells(obstacle);
            IList<PartitionCell> covered = GetFinalCoveredCells(obstacle);
            // Shrinking by 1e-6 keeps cells that only touch the obstacle's edge out of the walk.
            RectD shrunkBounds = Expand(bounds, -1e-06);
            IList<PartitionCell> queue = new YList<PartitionCell> {rootCell};
            while (!CollectionUtil.IsNullOrEmpty(queue))
            {
                PartitionCell cell = CollectionUtil.TakeAt(queue, 0);
                if (RectangleOps.Overlaps(cell.Bounds, shrunkBounds))
                {
                    CellData data = GetData(cell);
                    if (data.IsFinal)
                    {
                        if (IsCellInsideObstacle(obstacle, cell))
                        {
                            data.InsertObstacle(obstacle);
                            covered.Add(cell);
                        }
                        else
                        {
                            // the cell is no longer final and has to be subdivided again
                            for (int i = 0; i < data.ObstaclesByX.Count; i++)
                            {
                                // The cell's existing obstacles move it from their final covered
                                // lists to their pending lists, as CreateChildCell would record
                                // for a pending cell.
                                RoutingObstacle cellObstacle = data.ObstaclesByX[i];
                                GetFinalCoveredCells(cellObstacle).Remove(cell);
                                GetPendingCells(cellObstacle).Append(cell);
                            }
                            data.InsertObstacle(obstacle);
                            pending.Append(cell);
                            // Because the cell was final, every neighbor, final or pending, listed
                            // it in FinalNeighbors. Both loops move it to PendingNeighbors so the
                            // links stay symmetric.
                            for (int j = 0; j < data.FinalNeighbors.Count; j++)
                            {
                                PartitionCell neighbor = data.FinalNeighbors[j];
                                CellData neighborData = GetData(neighbor);
                                neighborData.FinalNeighbors.Remove(cell);
                                neighborData.PendingNeighbors.Append(cell);
                            }
                            for (int k = 0; k < data.PendingNeighbors.Size(); k++)
                            {
                                PartitionCell neighbor = data.PendingNeighbors.Get(k);
                                CellData neighborData = GetData(neighbor);
                                neighborData.FinalNeighbors.Remove(cell);
                                neighborData.PendingNeighbors.Append(cell);
                            }
                            // The cell keeps its own neighbor lists, which are filed by the
                            // neighbors' finality and so remain correct. It is not subdivided, so
                            // later queries split it.
                            data.IsFinal = false;
                            FireCellUnlocked(cell);
                        }
                    }
                    else if (data.IsSubdivided)
                    {
                        // Subdivided cells, including wrapper roots from WrapRoot, hold no
                        // obstacles, so the obstacle is passed on to their children.
                        foreach (Node node in cell.partitionEntry.Node.Successors)
                        {
                            PartitionCell child = nodeToCell[node];
                            queue.Add(child);
                        }
                    }
                    else
                    {
                        // A pending leaf gains the obstacle in sorted position and becomes one of
                        // its pending cells.
                        data.InsertObstacle(obstacle);
                        pending.Append(cell);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the region to the bounding box of bounds and the current root without changing
        /// existing cells. Up to four final, obstacle-free strips fill the ring between them like a
        /// pinwheel. Left takes the full merged height, top runs from the old root's left edge to
        /// the merged right edge, right runs from the old root's top edge to the merged bottom, and
        /// bottom spans only the old root's width.
        /// </summary>
        private void ExtendRoot(RectD bounds)
        {
            RectD rootBounds = rootCell.Bounds;
            RectD merged = MergeRectangles(bounds, rootBounds);
            PartitionCell left = SeparateCell(rootBounds, merged, zaldaNia.Layout.Side.Left);
            PartitionCell top = SeparateCell(rootBounds, merged, zaldaNia.Layout.Side.Top);
            PartitionCell right = SeparateCell(rootBounds, merged, zaldaNia.Layout.Side.Right);
            PartitionCell bottom = SeparateCell(rootBounds, merged, zaldaNia.Layout.Side.Bottom);
            CellData leftData = left != null ? GetData(left) : null;
            CellData topData = top != null ? GetData(top) : null;
            CellData rightData = right != null ? GetData(right) : null;
            CellData bottomData = bottom != null ? GetData(bottom) : null;
            // Consecutive strips of the pinwheel share an edge, so each existing pair is linked as
            // final neighbors.
            if (leftData != null && topData != null)
            {
                leftData.FinalNeighbors.Add(top);
                topData.FinalNeighbors.Add(left);
            }
            if (topData != null && rightData != null)
            {
                topData.FinalNeighbors.Add(right);
                rightData.FinalNeighbors.Add(top);
            }
            if (rightData != null && bottomData != null)
            {
                rightData.FinalNeighbors.Add(bottom);
                bottomData.FinalNeighbors.Add(right);
            }
            if (bottomData != null && leftData != null)
            {
                bottomData.FinalNeighbors.Add(left);
                leftData.FinalNeighbors.Add(bottom);
            }
            // The order matters: bottom, right, top, left each add a strip whose union with the
            // current root is again a rectangle. Example: old root [0,10]x[0,10] inside merged
            // [-5,20]x[-5,20] grows to [0,10]x[0,20], then [0,20]x[0,20], then [0,20]x[-5,20],
            // then [-5,20]x[-5,20].
            WrapRoot(bottom);
            WrapRoot(right);
            WrapRoot(top);
            WrapRoot(left);
        }

        /// <summary>
        /// Builds the strip for one side of the ring around inner and links it to the existing
        /// leaves along that side of inner. Returns null when inner already reaches outer on that
        /// side. It runs before any WrapRoot, so the search sees only the old tree; the other new
        /// strips are linked in ExtendRoot instead.
        /// </summary>
        private PartitionCell SeparateCell(RectD inner, RectD outer, zaldaNia.Layout.Side side)
        {
            RectD? cellBounds = null;
            RectD? borderStrip = null;
            switch (side)
            {
                default:
                    return null;
                case zaldaNia.Layout.Side.Left:
                    if (inner.X <= outer.X)
                    {
                        return null;
                    }
                    cellBounds = new RectD(outer.X, outer.Y, inner.X - outer.X, outer.Height);
                    borderStrip = new RectD(inner.X, inner.Y, 1, inner.Height);
                    break;
                case zaldaNia.Layout.Side.Top:
                    if (inner.Y <= outer.Y)
                    {
                        return null;
                    }
                    cellBounds = new RectD(inner.X, outer.Y, outer.X + outer.Width - inner.X, inner.Y - outer.Y);
                    borderStrip = new RectD(inner.X, inner.Y, inner.Width, 1);
                    break;
                case zaldaNia.Layout.Side.Right:
                    double outerMaxX = outer.X + outer.Width;
                    double innerMaxX = inner.X + inner.Width;
                    if (innerMaxX >= outerMaxX)
                    {
                        return null;
                    }
                    cellBounds = new RectD(innerMaxX, inner.Y, outerMaxX - innerMaxX, outer.Y + outer.Height - inner.Y);
                    borderStrip = new RectD(innerMaxX - 1, inner.Y, 1, inner.Height);
                    break;
                case zaldaNia.Layout.Side.Bottom:
                    double outerMaxY = outer.Y + outer.Height;
                    double innerMaxY = inner.Y + inner.Height;
                    if (innerMaxY >= outerMaxY)
                    {
                        return null;
                    }
                    cellBounds = new RectD(inner.X, innerMaxY, inner.Width, outerMaxY - innerMaxY);
                    borderStrip = new RectD(inner.X, innerMaxY - 1, inner.Width, 1);
                    break;
            }
            PartitionCell cell = NewPartitionCell(cellBounds.Value, true);
            CellData data = GetData(cell);
            // A probe 1 unit wide just inside inner's edge finds the leaves along that side
            // without subdividing them.
            IList<PartitionCell> list = FindIntersectingCells(borderStrip.Value, false);
            for (int i = 0; i < list.Count; i++)
            {
                PartitionCell borderCell = list[i];
                // The probe can also hit a leaf whose edge does not lie on inner's boundary; only
                // leaves on the boundary, within 1e-6, become neighbors.
                bool touches = false;
                switch (side)
                {
                    case zaldaNia.Layout.Side.Left:
                        touches = borderCell.MinX < inner.X + 1e-06;
                        break;
                    case zaldaNia.Layout.Side.Top:
                        touches = borderCell.MinY < inner.Y + 1e-06;
                        break;
                    case zaldaNia.Layout.Side.Right:
                        touches = borderCell.MaxX > inner.X + inner.Width - 1e-06;
                        break;
                    case zaldaNia.Layout.Side.Bottom:
                        touches = borderCell.MaxY > inner.Y + inner.Height - 1e-06;
                        break;
                }
                if (touches)
                {
                    CellData borderData = GetData(borderCell);
                    // The strip is final, so it always goes into the border cell's FinalNeighbors,
                    // while the strip files the border cell by that cell's finality.
                    borderData.FinalNeighbors.Add(cell);
                    if (borderData.IsFinal)
                    {
                        data.FinalNeighbors.Add(borderCell);
                    }
                    else
                    {
                        data.PendingNeighbors.Append(borderCell);
                    }
                }
            }
            return cell;
        }

        /// <summary>
        /// Puts a new root above the current root and one strip, with bounds covering both. The new
        /// root starts subdivided with its data released, so walks pass straight to its two
        /// children. A null strip is skipped. The strip's creation and finalization are reported
        /// here, around the new root's creation.
        /// </summary>
        private void WrapRoot(PartitionCell cell)
        {
            PartitionCell oldRoot = rootCell;
            if (cell == null) return;
            RectD bounds = MergeRectangles(oldRoot.Bounds, cell.Bounds);
            PartitionCell newRoot = NewPartitionCell(bounds);
            CellData data = GetData(newRoot);
            data.IsSubdivided = true;
            data.Release();
            Node newRootNode = newRoot.partitionEntry.Node;
            Node oldRootNode = oldRoot.partitionEntry.Node;
            Node cellNode = cell.partitionEntry.Node;
            hierarchyGraph.CreateEdge(newRootNode, oldRootNode);
            hierarchyGraph.CreateEdge(newRootNode, cellNode);
            rootCell = newRoot;
            FireCellCreated(cell);
            FireCellCreated(newRoot);
            FireCellFinalized(cell);
        }

        /// <summary>
        /// Creates a cell and its node without a parent edge; callers add the edges. A final cell
        /// gets empty obstacle lists, so AddObstacle can insert into it later. A non-final one gets
        /// none, and in this class only WrapRoot creates such cells and releases them at once.
        /// </summary>
        private PartitionCell NewPartitionCell(RectD bounds, bool isFinal = false)
        {
            Node node = hierarchyGraph.CreateNode();
            PartitionCell cell = new PartitionCell(bounds, this);
            nodeToCell[node] = cell;
            CellData data = new CellData(cell, isFinal, isFinal ? new List<RoutingObstacle>() : null, isFinal ? new List<RoutingObstacle>() : null)
            {
                Node = node
            };
            cell.partitionEntry = data;
            return cell;
        }

        /// <summary>
        /// Collects final cells that overlap rect without subdividing anything. Overlapping pending
        /// leaves are left out, unlike FindIntersectingCells with subdivide false.
        /// </summary>
        internal ArrayList<PartitionCell> FindFinalIntersectingCells(RectD rect)
        {
            ArrayList<PartitionCell> cells = new ArrayList<PartitionCell>();
            YList<PartitionCell> queue = new YList<PartitionCell> { rootCell };
            while (queue.tRP != 0)
            {
                PartitionCell cell = queue.Pop();
                CellData data = GetData(cell);
                if (RectangleOps.Overlaps(cell.Bounds, rect))
                {
                    if (data.IsFinal)
                    {
                        cells.Append(cell);
                    }
                    else if (data.IsSubdivided)
                    {
                        foreach (Node node in cell.partitionEntry.Node.Successors)
                        {
                            PartitionCell child = nodeToCell[node];
                            queue.Add(child);
                        }
                    }
                }
            }
            return cells;
        }

        /// <summary>
        /// Empty before Init and after Clear.
        /// </summary>
        public RectD Bounds => rootCell == null ? RectD.Empty : rootCell.Bounds;

        /// <summary>
        /// With subdivide false, returns the current leaves, pending ones included. With true,
        /// refines the whole tree first and returns only final cells.
        /// </summary>
        internal IList<PartitionCell> CollectLeafCells(bool subdivide)
        {
            IList<PartitionCell> list = new List<PartitionCell>();
            CollectCells(rootCell, list, subdivide);
            return list;
        }

        private void CollectCells(PartitionCell cell, IList<PartitionCell> result, bool subdivide)
        {
            CellData data = GetData(cell);
            // A pending leaf ends the descent when not subdividing. Otherwise it is split, and the
            // child nodes created by Subdivide are then visited recursively.
            if (data.IsFinal || (!subdivide && !data.IsSubdivided))
            {
                result.Add(cell);
                return;
            }
            if (!data.IsSubdivided)
            {
                Subdivide(cell);
            }
            foreach (Node node in cell.partitionEntry.Node.Successors)
            {
                PartitionCell child = nodeToCell[node];
                CollectCells(child, result, subdivide);
            }
        }

        /// <summary>
        /// Two cells are neighbors when their intervals touch within 1e-6 on one axis and overlap
        /// on the other; touching is tested first and takes precedence. Example: [0,10]x[0,5] and
        /// [10,20]x[3,8] touch in x and overlap in y, so they are neighbors. With the second at
        /// [10,20]x[5,8] they touch on both axes, meeting only at a corner, and are not neighbors.
        /// </summary>
        private static bool AreNeighbors(PartitionCell first, PartitionCell second)
        {
            double firstMinX = first.MinX;
            double firstMaxX = first.MaxX;
            double secondMinX = second.MinX;
            double secondMaxX = second.MaxX;
            const sbyte touching = 0;
            const sbyte overlapping = 1;
            const sbyte separate = -1;
            sbyte xRelation = separate;
            if (Math.Abs(firstMaxX - secondMinX) < 1e-06 || Math.Abs(firstMinX - secondMaxX) < 1e-06)
            {
                xRelation = touching;
            }
            else if (secondMinX <= firstMaxX && firstMinX <= secondMinX || firstMinX <= secondMaxX && secondMinX <= firstMinX)
            {
                xRelation = overlapping;
            }
            double firstMinY = first.MinY;
            double firstMaxY = first.MaxY;
            double secondMinY = second.MinY;
            double secondMaxY = second.MaxY;
            sbyte yRelation = separate;
            if (Math.Abs(firstMaxY - secondMinY) < 1e-06 || Math.Abs(firstMinY - secondMaxY) < 1e-06)
            {
                yRelation = touching;
            }
            else if (secondMinY <= firstMaxY && firstMinY <= secondMinY || firstMinY <= secondMaxY && secondMinY <= firstMinY)
            {
                yRelation = overlapping;
            }
            return (xRelation == overlapping && yRelation == touching) || (xRelation == touching && yRelation == overlapping);
        }

        /// <summary>
        /// Checks the current leaves without subdividing. It returns true only when the leaf areas
        /// add up to the root area within 1e-6, every leaf touches the root grown by 1e-6, no two
        /// leaves overlap in their interiors, no leaf has pending neighbors, and every neighbor
        /// link is mirrored in the list chosen by this cell's finality. Border and overlap failures
        /// are also written to the console.
        /// </summary>
        internal bool IsValid()
        {
            RectD rootBounds = rootCell.Bounds;
            RectD border = Expand(rootBounds, 1e-06);
            IList<PartitionCell> cells = CollectLeafCells(false);
            bool insideBorder = true;
            bool neighborsConsistent = true;
            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
            double area = 0;
            foreach (PartitionCell cell in cells)
            {
                area += cell.Height*cell.Width;
                planeObjects.Add(new CellPlaneObject(cell));
                if (!RectangleOps.OverlapsOrTouches(border, cell.Bounds))
                {
                    Console.WriteLine("Cell " + cell.Id + " leaves the border!");
                    insideBorder = false;
                }
                CellData data = GetData(cell);
                if (!data.PendingNeighbors.IsEmpty())
                {
                    neighborsConsistent = false;
                }
                // Pending neighbors are gathered too, so the symmetry of every link is checked
                // even though any pending neighbor already fails the check.
                List<PartitionCell> neighbors = new List<PartitionCell>(data.FinalNeighbors.Count + data.PendingNeighbors.Size());
                CollectionOps.AddAll(neighbors, data.FinalNeighbors);
                for (int i = 0; i < data.PendingNeighbors.Size(); i++)
                {
                    neighbors.Add(data.PendingNeighbors.Get(i));
                }
                foreach (PartitionCell neighbor in neighbors)
                {
                    CellData neighborData = GetData(neighbor);
                    if ((data.IsFinal && !neighborData.FinalNeighbors.Contains(cell)) ||
                        (!data.IsFinal && !neighborData.PendingNeighbors.X3S(cell)))
                    {
                        neighborsConsistent = false;
                    }
                }
            }

            // The sweep reports pairs of overlapping rectangles, and the detector keeps only pairs
            // whose interiors intersect, so cells that share an edge pass.
            IntersectionDetector detector = new IntersectionDetector();
            OverlapSweep.ReportOverlaps(planeObjects, detector);
            // Example: a 10 by 10 root with leaves of area 60 and 40 passes the area test; a
            // missing or doubled leaf changes the sum.
            return !(Math.Abs(rootBounds.Width*rootBounds.Height - area) > 1e-06)
                   && insideBorder
                   && !detector.HasIntersection()
                   && neighborsConsistent;
        }

        /// <summary>
        /// Grows rect by distance on every side, or shrinks it when distance is negative. Example:
        /// (0,0,10,10) with 1 gives (-1,-1,12,12).
        /// </summary>
        private static RectD Expand(RectD rect, double distance)
        {
            return new RectD(rect.X - distance, rect.Y - distance, rect.Width + 2*distance, rect.Height + 2*distance);
        }

        /// <summary>
        /// Smallest rectangle containing both; used for the grown region and for each wrapper root.
        /// </summary>
        private static RectD MergeRectangles(RectD first, RectD second)
        {
            double minX = Math.Min(second.X, first.X);
            double minY = Math.Min(second.Y, first.Y);
            double maxX = Math.Max(second.X + second.Width, first.X + first.Width);
            double maxY = Math.Max(second.Y + second.Height, first.Y + first.Height);
            return new RectD(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Only the first rectangle is shrunk by 1e-6 per side, which is enough to ignore shared
        /// edges and corners.
        /// </summary>
        internal static bool InteriorsIntersect(CellPlaneObject first, CellPlaneObject second)
        {
            RectD bounds = first.Bounds;
            return RectangleOps.Overlaps(new RectD(bounds.X + 1e-06, bounds.Y + 1e-06, bounds.Width - 2e-06, bounds.Height - 2e-06), second.Bounds);
        }

        /// <summary>
        /// Shared accessors let FindBestSplit and SplitObstacles run one code path for both axes.
        /// </summary>
        private static readonly XAxisAccessor XAxis = new XAxisAccessor();

        private static readonly YAxisAccessor YAxis = new YAxisAccessor();

        /// <summary>
        /// Min and Max read the horizontal extent and the Ortho pair the vertical one, so a split
        /// position on this axis is a vertical cut line.
        /// </summary>
        internal sealed class XAxisAccessor : IAxisAccessor
        {
            public double Min(RectD rect)
            {
                return rect.X;
            }

            public double Max(RectD rect)
            {
                return rect.X + rect.Width;
            }

            public double OrthoMin(RectD rect)
            {
                return rect.Y;
            }

            public double OrthoMax(RectD rect)
            {
                return rect.Y + rect.Height;
            }
        }

        /// <summary>
        /// Mirror of XAxisAccessor: the vertical extent is primary and the horizontal extent is
        /// orthogonal.
        /// </summary>
        internal sealed class YAxisAccessor : IAxisAccessor
        {
            public double OrthoMin(RectD rect)
            {
                return rect.X;
            }

            public double OrthoMax(RectD rect)
            {
                return rect.X + rect.Width;
            }

            public double Min(RectD rect)
            {
                return rect.Y;
            }

            public double Max(RectD rect)
            {
                return rect.Y + rect.Height;
            }
        }

        /// <summary>
        /// A cut position and its cost; double.MaxValue marks a fallback midpoint with no scored
        /// candidate.
        /// </summary>
        internal sealed class SplitCandidate {
            internal readonly double Position;

            internal readonly double Cost;

            internal SplitCandidate(double position, double cost)
            {
                Position = position;
                Cost = cost;
            }
        }

        /// <summary>
        /// Per-cell state. A cell is final when refinement is done, pending while neither final nor
        /// subdivided, and subdivided once it has two children, after which Release clears its
        /// lists.
        /// </summary>
        internal sealed class CellData {
            internal PartitionCell Cell;

            /// <summary>
            /// True when every obstacle in the lists contains the cell, which includes an empty
            /// list.
            /// </summary>
            internal bool IsFinal;

            internal bool IsSubdivided;

            /// <summary>
            /// Obstacles that overlap the cell, sorted by left edge; ObstaclesByY holds the same
            /// obstacles sorted by top edge. Both are null after Release and for wrapper roots.
            /// </summary>
            internal List<RoutingObstacle> ObstaclesByX;

            internal List<RoutingObstacle> ObstaclesByY;

            /// <summary>
            /// Adjacent final cells, while PendingNeighbors holds adjacent cells that are neither
            /// final nor subdivided.
            /// </summary>
            internal List<PartitionCell> FinalNeighbors;

            internal ArrayList<PartitionCell> PendingNeighbors;

            /// <summary>
            /// This cell's node in the hierarchy graph; its successors are the children.
            /// </summary>
            internal Node Node;

            internal CellData(PartitionCell cell, bool isFinal, List<RoutingObstacle> obstaclesByX, List<RoutingObstacle> obstaclesByY)
            {
                ObstaclesByX = obstaclesByX;
                ObstaclesByY = obstaclesByY;
                Cell = cell;
                FinalNeighbors = new List<PartitionCell>();
                PendingNeighbors = new ArrayList<PartitionCell>();
                IsFinal = isFinal;
                IsSubdivided = false;
            }

            /// <summary>
            /// Called once the cell is subdivided. IsFinal and IsSubdivided can still be read
            /// afterwards; the lists cannot.
            /// </summary>
            internal void Release()
            {
                ObstaclesByX = null;
                ObstaclesByY = null;
                FinalNeighbors = null;
                PendingNeighbors = null;
            }

            /// <summary>
            /// Keeps both lists sorted by inserting after every obstacle with an equal or smaller
            /// coordinate, so equal keys stay in insertion order. Example: left edges [0, 5, 5, 9]
            /// and a new obstacle at 5 give index 3. Does nothing when the lists have been
            /// released.
            /// </summary>
            internal void InsertObstacle(RoutingObstacle obstacle)
            {
                if (ObstaclesByX == null || ObstaclesByY == null)
                {
                    return;
                }
                RectD bounds = obstacle.Bounds;
                double x = bounds.X;
                int i = 0;
                while (i < ObstaclesByX.Count)
                {
                    if (ObstaclesByX[i].Bounds.X > x)
                    {
                        break;
                    }
                    i++;
                }
                ObstaclesByX.Insert(i, obstacle);
                double y = bounds.Y;
                i = 0;
                while (i < ObstaclesByY.Count)
                {
                    if (ObstaclesByY[i].Bounds.Y > y)
                    {
                        break;
                    }
                    i++;
                }
                ObstaclesByY.Insert(i, obstacle);
            }
        }

        /// <summary>
        /// Sweep callback that records whether any reported pair of cells overlaps in its interior.
        /// The flag is never reset, so each check needs a new detector.
        /// </summary>
        internal sealed class IntersectionDetector : OverlapSweep.IOverlapHandler
        {
            private bool found;

            public bool HasIntersection()
            {
                return found;
            }

            private void SetFound(bool value)
            {
                found = value;
            }

            /// <summary>
            /// In IsValid the sweep's objects are CellPlaneObject instances, which these casts
            /// expect.
            /// </summary>
            public void OnOverlap(Object first, Object second)
            {
                CellPlaneObject x = (CellPlaneObject)first;
                CellPlaneObject y = (CellPlaneObject)second;
                if (InteriorsIntersect(x, y))
                {
                    Console.WriteLine("Found intersection partition cells (cell " + x + " and " + y + ")");
                    SetFound(true);
                }
            }
        }

        /// <summary>
        /// Wraps a cell for OverlapSweep; its bounds follow the cell's current bounds.
        /// </summary>
        internal class CellPlaneObject : IPlaneObject
        {
            private readonly PartitionCell cell;

            internal CellPlaneObject(PartitionCell cell)
            {
                this.cell = cell;
            }

            public RectD Bounds => cell.Bounds;

            public override string ToString()
            {
                return cell.Id + " (" + cell.Bounds + ")";
            }
        }

        /// <summary>
        /// Reads a rectangle's extent on a primary axis and on the orthogonal axis, so the same
        /// split code serves both directions.
        /// </summary>
        internal interface IAxisAccessor
        {
            double Min(RectD rect);

            double Max(RectD rect);

            double OrthoMin(RectD rect);

            double OrthoMax(RectD rect);
        }
    }
}
