// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Router;

  /// <summary>
  /// The pre-routing result of one path search request. The path search engine makes one per
  /// request; PreRoutingSearch's pre-search fills it: whether a crossing-free path was found (XWhJ), the
  /// first start and target cells, the cells on the cheapest pre-route (MWhE) and the crossings
  /// still ahead per cell component (JWhP), the target cells reached only by crossing (BWhL) with
  /// the highest crossing costs of each kind, and the obstacles (nodes and labels) that the
  /// pre-route has to cross on the way (aWh1) and around the target (mWhu). The cost calculators
  /// then charge no crossing for those obstacles and estimate the crossings left.
  /// </summary>
  internal partial class PreRoutingResult
  {
    private readonly PreRoutingSearch searchHelper;
    private readonly Dictionary<object, int> crossingsByComponent = new Dictionary<object, int>();
    private readonly HashSet<PartitionCell> pathCells = new HashSet<PartitionCell>();
    private readonly HashSet<PartitionCell> crossedTargetCells = new HashSet<PartitionCell>();
    private readonly HashSet<object> pathObstacles = new HashSet<object>();
    private readonly HashSet<object> targetObstacles = new HashSet<object>();
    private bool directPathFound;
    private PartitionCell startCell;
    private PartitionCell targetCell;
    private double nodeCrossingCost;
    private double nodeLabelCrossingCost;
    private double edgeLabelCrossingCost;

    internal PreRoutingResult(PreRoutingSearch helper)
    {
      searchHelper = helper;
    }

    internal void XWhJ(bool found) => directPathFound = found;

    // Whether the pre-search found a path without crossings.
    internal bool HWhA() => directPathFound;

    internal void SetStartCell(PartitionCell cell) => startCell = cell;

    internal PartitionCell GetStartCell() => startCell;

    internal void SetTargetCell(PartitionCell cell) => targetCell = cell;

    internal PartitionCell GetTargetCell() => targetCell;

    internal void JWhP(object component, int crossings)
    {
      if (component != null)
      {
        crossingsByComponent[component] = crossings;
      }
    }

    internal void MWhE(PartitionCell cell) => pathCells.Add(cell);

    internal void BWhL(PartitionCell cell) => crossedTargetCells.Add(cell);

    internal void kWhU(double cost) => nodeCrossingCost = cost;

    internal double lWhv() => nodeCrossingCost;

    internal void sWht(double cost) => nodeLabelCrossingCost = cost;

    internal double TWh9() => nodeLabelCrossingCost;

    internal void zWhb(double cost) => edgeLabelCrossingCost = cost;

    internal double tWhK() => edgeLabelCrossingCost;

    internal void aWh1(object obstacle) => pathObstacles.Add(obstacle);

    internal void mWhu(object obstacle) => targetObstacles.Add(obstacle);

    // Whether the cell has a crossing count from the pre-route.
    internal bool yWhr(PartitionCell cell)
    {
      object component = searchHelper?.GetCellComponent(cell);
      return component != null && crossingsByComponent.ContainsKey(component);
    }

    // The crossings still ahead of a path in the cell.
    internal int iWhO(PartitionCell cell)
    {
      object component = searchHelper?.GetCellComponent(cell);
      return component != null && crossingsByComponent.TryGetValue(component, out int crossings) ? crossings : 0;
    }

    // Whether every one of the items (nodes, labels or their obstacles) is one the pre-route has
    // to cross anyway.
    internal bool xWhx<T>(ICollection<T> items)
    {
      if (items == null || items.Count == 0)
      {
        return false;
      }
      foreach (T item in items)
      {
        object data = item is RoutingObstacle obstacle ? obstacle.Data : item;
        if (!pathObstacles.Contains(data) && !targetObstacles.Contains(data))
        {
          return false;
        }
      }
      return true;
    }

    // Whether the cell lies on the pre-route.
    internal bool IWh3(PartitionCell cell) => pathCells.Contains(cell);

    // Whether the cell is a target cell reached only by crossing.
    internal bool MWhm(PartitionCell cell) => crossedTargetCells.Contains(cell);

    internal bool GWhR(zaldaNia.Layout.Graph.Node node) => pathObstacles.Contains(node);

    internal bool VWhe(zaldaNia.Layout.Graph.Node node) => targetObstacles.Contains(node);
  }
}
