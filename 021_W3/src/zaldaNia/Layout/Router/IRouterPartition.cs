// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;

  public partial interface IRouterPartition
  {
    /// <summary>
    /// Neighbors and obstacles are looked up per cell, while GetIntersectingCells and
    /// GetCoveredCells map a rectangle or an obstacle back to cells.
    /// </summary>
    IList<PartitionCell> GetNeighbors(PartitionCell cell);
    IList<RoutingObstacle> GetObstacles(PartitionCell cell);
    IList<PartitionCell> GetIntersectingCells(RectD rect);
    RectD Bounds { get; }
    IList<PartitionCell> GetCoveredCells(RoutingObstacle obstacle);
  }
}
