// Missing from the first commit; written from its callers (PathSearchEngine's base heuristic).
namespace W3
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  /// <summary>
  /// The base heuristic of the path search: the edge length cost of the shortest axis-parallel
  /// way from an entrance to the target cells of the current request. It never overestimates, so
  /// the search stays exact.
  /// </summary>
  internal partial class AxisParallelDistanceHeuristic
  {
    private PathSearchContext context;
    private RectD? targetBounds;
    private double lengthCost;

    /// <param name="configuration">the configuration of the path search; the estimate needs only
    /// the per-request data that MWVg reads from the context</param>
    internal AxisParallelDistanceHeuristic(PathSearchConfiguration configuration)
    {
    }

    /// <summary>Prepares the estimate for the context's current request.</summary>
    internal void MWVg(PathSearchContext context)
    {
      this.context = context;
      PartitionCell target = context.TargetCellCount() > 0 ? context.CombinedTargetCell : null;
      targetBounds = target?.Bounds;
      lengthCost = context.CurrentEdgeDescriptor.EdgeRouterCosts.EdgeLengthCost;
    }

    /// <summary>
    /// The estimated cost from the entrance to the target: the Manhattan distance between the
    /// entered interval and the target bounds, weighted like EdgeLengthExtension's costs.
    /// </summary>
    internal double gWVW(CellEntrance entrance)
    {
      if (targetBounds == null || lengthCost <= 0 || entrance.EnterInterval == null)
      {
        return 0;
      }
      double maxDistance = context.GetMaxDistance();
      if (maxDistance <= 0)
      {
        return 0;
      }
      OrthogonalInterval interval = entrance.EnterInterval;
      double minX, maxX, minY, maxY;
      if (interval.Vertical)
      {
        minX = maxX = interval.Location;
        minY = interval.Minimum;
        maxY = interval.Maximum;
      }
      else
      {
        minY = maxY = interval.Location;
        minX = interval.Minimum;
        maxX = interval.Maximum;
      }
      RectD bounds = targetBounds.Value;
      double dx = Math.Max(0, Math.Max(bounds.X - maxX, minX - (bounds.X + bounds.Width)));
      double dy = Math.Max(0, Math.Max(bounds.Y - maxY, minY - (bounds.Y + bounds.Height)));
      return (dx + dy) / maxDistance * lengthCost;
    }

    /// <summary>A path was found for the current request: its target is no longer needed.</summary>
    internal void HWVJ(PathSearchResult result)
    {
      targetBounds = null;
      context = null;
    }

    /// <summary>Releases the search's data at the end of the path search.</summary>
    internal void AWVF()
    {
      context = null;
      targetBounds = null;
    }
  }
}
