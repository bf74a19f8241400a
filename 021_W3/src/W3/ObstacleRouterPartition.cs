/*
 * Wraps an ObstaclePartition, gives it its obstacles and bounds for each run, and passes its cell
 * events on to registered listeners. RWSY starts a run: it stores the configuration, computes the
 * largest minimum edge distance, registers itself with the partition, lets every listener that is
 * also an IPartitionExtension prepare, and finally calls Init with all obstacles added so far
 * through kWSM and with bounds computed by nNim. Queries about cells, neighbours and covered cells
 * go straight to the partition. JWSu and gWSx find obstacles by the key they were registered with.
 * pWSR ends the run: extensions clean up first, then the listener, the configuration, the obstacle
 * collections and the partition are cleared.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Implementation of the <see cref="IRouterPartition"/> interface that delegates to a dynamic obstacle decomposition
    /// and forwards cell events to registered extensions.
    /// </summary>
    class ObstacleRouterPartition : IRouterPartition, IListenablePartition, IPartitionCellListener
  {
    /// <summary>
    /// Set by RWSY and set to null by pWSR. nNim, MWS1 and OnCellCreated read it, so they only work
    /// between those two calls.
    /// </summary>
    private PathSearchConfiguration currentConfiguration;

    /// <summary>
    /// The largest MinimumEdgeDistance of any edge, computed once per run and handed to every
    /// CellOccupancy.
    /// </summary>
    private double maxEdgeDistance;

    private readonly ObstaclePartition decomposition;
    /// <summary>
    /// Kept in registration order. Cell events are delivered from the last listener to the first.
    /// </summary>
    private readonly List<IPartitionCellListener> extensions = new List<IPartitionCellListener>();
    /// <summary>
    /// Indexed by obstacle key. Calling kWSM again with the same key replaces the entry here, while
    /// allObstacles keeps both obstacles.
    /// </summary>
    private readonly Myk<object, RoutingObstacle> obstacleMap = new Myk<object, RoutingObstacle>();
    private readonly List<RoutingObstacle> allObstacles = new List<RoutingObstacle>();

    public ObstacleRouterPartition([NotNull] ObstaclePartition dynamicObstacleDecomposition)
    {
      decomposition = dynamicObstacleDecomposition;
    }

    [NotNull]
    protected internal ObstaclePartition WWSP
    {
      get { return decomposition; }
    }

    public void AddListener(IPartitionCellListener extension)
    {
      extensions.Add(extension);
    }

    public void RemoveListener(IPartitionCellListener extension)
    {
      extensions.Remove(extension);
    }

    public void RWSY([NotNull] PathSearchConfiguration configuration)
    {
      currentConfiguration = configuration;
      maxEdgeDistance = GetMaximumEdgeDistance();

      // Registered before Init, so any cell events the partition raises from Init onward are
      // forwarded.
      WWSP.AddListener(this);
      // prepare extensions for partition
      for (int i = 0; i < extensions.Count; i++)
      {
        // Only listeners that also implement IPartitionExtension are prepared; plain listeners
        // just receive cell events.
        if (extensions[i] is IPartitionExtension)
        {
          ((IPartitionExtension)extensions[i]).PreparePartition(configuration, this);
        }
      }
      // prepare obstacle objects for the partition
      RectD bounds = nNim(configuration.Graph, allObstacles);
      // allObstacles holds every obstacle added through kWSM up to this point, including any added
      // while the extensions were prepared above.
      WWSP.Init(allObstacles, bounds);
    }

    internal virtual RectD nNim(LayoutGraph graph, IList<RoutingObstacle> obstacles)
    {
      var edges = new List<Edge>();
      zaldaNia.Layout.Internal.EdgeRoutingData mergeGroupProvider = currentConfiguration.GetLayoutDataProvider();
      foreach (Edge edge in graph.Edges)
      {
        // Edges for which IsHierarchicalEdge holds are left out of the bounds; their space is covered by the
        // margin from MWS1.
        if (!mergeGroupProvider.IsHierarchicalEdge(edge))
        {
          edges.Add(edge);
        }
      }
      MutableRectangle bounds = new MutableRectangle(LayoutGraphUtilities.GetBounds(graph, graph.Nodes, edges));
      foreach (RoutingObstacle obstacle in obstacles)
      {
        RectD rectD = obstacle.Bounds;
        // The union is written back into bounds, so the box grows obstacle by obstacle.
        RectangleOps.SetToUnion(bounds, rectD, bounds);
      }
      double margin = MWS1();
      return new RectD(bounds.X - margin, bounds.Y - margin, bounds.Width + 2 * margin, bounds.Height + 2 * margin);
    }

    /// <summary>
    /// Margin around the graph: the largest of the node-to-edge distance, first/last segment
    /// lengths of edges for which IsHierarchicalEdge holds, and any node margin, plus a fixed 100.
    /// </summary>
    internal double MWS1()
    {
      LayoutGraph layoutGraph = currentConfiguration.Graph;
      zaldaNia.Layout.Router.EdgeRouter edgeRouter = currentConfiguration.EdgeRouter;

      // Margins only widen from here, so the result is never less than MinimumNodeToEdgeDistance
      // plus 100.
      double margin = edgeRouter.MinimumNodeToEdgeDistance;

      zaldaNia.Layout.Internal.EdgeRoutingData mergeGroupProvider = currentConfiguration.GetLayoutDataProvider();
      foreach (Edge edge in layoutGraph.Edges)
      {
        if (mergeGroupProvider.IsHierarchicalEdge(edge))
        {
          EdgeRouterEdgeDescriptor descriptor = edgeRouter.GetEdgeDescriptor(edge);
          margin = Math.Max(margin, descriptor.MinimumFirstSegmentLength);
          margin = Math.Max(margin, descriptor.MinimumLastSegmentLength);
        }
      }

      // Node margins are optional: a missing mapper or a null entry for a node adds nothing.
      IMapper<Node, InsetsD?> mapper = layoutGraph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
      if (mapper != null)
      {
        foreach (Node node in layoutGraph.Nodes)
        {
          InsetsD? nodeMargin = mapper[node];
          if (nodeMargin != null)
          {
            margin = Math.Max(margin, nodeMargin.Value.Top);
            margin = Math.Max(margin, nodeMargin.Value.Right);
            margin = Math.Max(margin, nodeMargin.Value.Bottom);
            margin = Math.Max(margin, nodeMargin.Value.Left);
          }
        }
      }
      return margin + 100;
    }

    public IList<PartitionCell> GetNeighbors(PartitionCell cell)
    {
      return WWSP.GetNeighbors(cell);
    }

    ///<seealso cref="RoutingObstacle.Data"/>
    public IList<Node> kWSl(PartitionCell cell)
    {
      // Collects the Data of each obstacle in the cell that is a Node, keeping obstacle order.
      // Obstacles keyed by other objects are skipped, and a cell without obstacles gives an empty
      // list rather than null.
      IList<RoutingObstacle> obstacles = GetObstacles(cell);
      var result = new List<Node>();
      if (obstacles != null && !CollectionUtil.IsNullOrEmpty(obstacles))
      {
        for (int i = 0; i < obstacles.Count; i++)
        {
          RoutingObstacle obstacle = obstacles[i];
          if (obstacle.Data is Node)
          {
            result.Add((Node)obstacle.Data);
          }
        }
      }
      return result;
    }

    public IList<RoutingObstacle> GetObstacles(PartitionCell cell)
    {
      return WWSP.GetObstacles(cell);
    }

    public IList<PartitionCell> GetCoveredCells(RoutingObstacle obstacle)
    {
      return WWSP.GetCoveredCells(obstacle);
    }

    public IList<PartitionCell> JWSu(Node node)
    {
      // Any node that yields no obstacle here, for example one never passed to kWSM, ends in an
      // ArgumentException.
      RoutingObstacle ro = obstacleMap[node];
      if (ro != null)
      {
        return GetCoveredCells(ro);
      }
      throw new ArgumentException("Unknown node");
    }

    public IList<PartitionCell> GetIntersectingCells(RectD rect)
    {
      return WWSP.GetIntersectingCells(rect);
    }

    public RectD Bounds
    {
      get { return WWSP.Bounds; }
    }

    public void pWSR()
    {
      // Teardown runs in this order: extensions first, while the configuration is still set, then
      // the listener is removed, ClearRouteProcesses is called before currentConfiguration is set
      // to null, and the partition is cleared last.
      for (int i = 0; i < extensions.Count; i++)
      {
        if (extensions[i] is IPartitionExtension)
        {
          ((IPartitionExtension) extensions[i]).CleanUp();
        }
      }
      WWSP.RemoveListener(this);
      currentConfiguration.GetLayoutDataProvider().ClearRouteProcesses();
      currentConfiguration = null;
      obstacleMap.Clear();
      allObstacles.Clear();

      // The listener was removed above, so nothing the partition does while clearing reaches the
      // extensions.
      WWSP.Clear();
    }

    public void OnCellSubdivided(PartitionCell source, IList<PartitionCell> parts)
    {
      // Iterating from the end means that a listener which removes itself during its callback does
      // not cause another listener to be skipped.
      for (int i = extensions.Count - 1; i >= 0; i--)
      {
        extensions[i].OnCellSubdivided(source, parts);
      }
    }

    public void OnCellFinalized(PartitionCell cell)
    {
      for (int i = extensions.Count - 1; i >= 0; i--)
      {
        extensions[i].OnCellFinalized(cell);
      }
    }

    public void OnCellUnlocked(PartitionCell cell)
    {
      for (int i = extensions.Count - 1; i >= 0; i--)
      {
        extensions[i].OnCellUnlocked(cell);
      }
    }

    public void OnCellCreated(PartitionCell cell)
    {
      // The occupancy data is attached before any extension hears about the cell, so it is already
      // present in their OnCellCreated.
      cell.SetAttachedData(new CellOccupancy(cell, maxEdgeDistance, currentConfiguration.EdgeRouter.Grid));
      for (int i = extensions.Count - 1; i >= 0; i--)
      {
        extensions[i].OnCellCreated(cell);
      }
    }

    private double GetMaximumEdgeDistance()
    {
      // Stays 0 for a graph without edges.
      double maxRequiredEdgeDistance = 0;
      zaldaNia.Layout.Router.EdgeRouter edgeRouter = currentConfiguration.EdgeRouter;
      foreach (Edge edge in currentConfiguration.Graph.Edges.ToYList())
      {
        maxRequiredEdgeDistance = Math.Max(maxRequiredEdgeDistance,
            edgeRouter.GetEdgeDescriptor(edge).MinimumEdgeDistance);
      }
      return maxRequiredEdgeDistance;
    }

    public RoutingObstacle kWSM(RectD bounds, object key)
    {
      // The obstacle is stored both by key and in allObstacles. Only obstacles added before RWSY
      // calls Init are passed to the partition.
      RoutingObstacle ro = new RoutingObstacle(bounds, key);
      obstacleMap[key] = ro;
      allObstacles.Add(ro);
      return ro;
    }

    public RoutingObstacle gWSx(object obstacleKey)
    {
      return obstacleMap[obstacleKey];
    }
  }
}
