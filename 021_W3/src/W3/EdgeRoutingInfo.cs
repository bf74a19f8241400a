using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;

namespace W3
{
  internal sealed class EdgeRoutingInfo
  {
    private bool rerouteEdge;
    private List<int> allowedBuses;
    private List<IPlaneObject> obstacleDecomposition;
    private Dictionary<int, Direction> shortestRouteExitDirections;

    /// <summary>An array that stores the obstacle index for each route part.</summary>
    private int[] partToObstacleIndicesBuffer;

    /// <summary>An array that stores whether a route part is the last route part belonging to an obstacle.</summary>
    private bool[] isLastRoutePartBuffer;

    /// <summary>An array that stores whether a route part is the first route part belonging to an obstacle.</summary>
    private bool[] isFirstRoutePartBuffer;

    private readonly EdgeRouterScope scope;
    internal readonly EdgeRouterEdgeDescriptor labelingEdgeDescriptor;
    private readonly bool wasAffected;
    private PointD[] lineSegments;

    internal EdgeRoutingInfo(EdgeRouterEdgeDescriptor labelingEdgeDescriptor, EdgeRouterScope scope, bool wasAffected)
    {
      this.labelingEdgeDescriptor = labelingEdgeDescriptor;
      this.scope = scope;
      this.wasAffected = wasAffected;
      // With path scope, an affected edge is always rerouted in full from the start.
      if (
        wasAffected
        && scope == EdgeRouterScope.Path
      )
      {
        RerouteEdge = true;
      }
    }

    internal EdgeRoutingInfo(EdgeRouterEdgeDescriptor labelingEdgeDescriptor, EdgeRouterScope scope, bool wasAffected,
      List<int> allowedBuses) : this(labelingEdgeDescriptor, scope, wasAffected)
    {
      AllowedBuses = allowedBuses;
    }

    /// <summary>Gets a value indicating whether this edge was affected by the layout.</summary>
    /// <value>
    ///   <c>true</c> if this edge was affected; otherwise, <c>false</c>.
    /// </value>
    internal bool WasAffected
    {
      get { return wasAffected; }
    }

    /// <summary>Gets or sets whether to reroute the edge.</summary>
    /// <value>
    ///   <c>true</c> if the edge shall be rerouted; <c>false</c> if it shall not.
    /// </value>
    /// <exception cref="System.InvalidOperationException">May not route an originally non-affected edge!</exception>
    internal bool RerouteEdge
    {
      get { return rerouteEdge; }
      set
      {
        // Only affected edges may be rerouted; setting false is always allowed.
        if (!WasAffected && value)
        {
          throw new System.InvalidOperationException("May not route an originally non-affected edge!");
        }

        rerouteEdge = value;
        if (value)
        {
          // A full reroute drops any bus restriction, so setting true clears AllowedBuses.
          AllowedBuses = null;
        }
      }
    }

    /// <summary>Gets or sets the allowed buses.</summary>
    /// <value>The allowed buses.</value>
    /// <exception cref="System.InvalidOperationException">May not route an originally non-affected edge!</exception>
    internal List<int> AllowedBuses
    {
      get { return allowedBuses; }
      set
      {
        // Assigning null is allowed for any edge, so clearing never throws.
        if (!WasAffected && value != null)
        {
          throw new System.InvalidOperationException("May not route an originally non-affected edge!");
        }

        allowedBuses = value;
      }
    }

    internal List<IPlaneObject> GetObstacleDecomposition()
    {
      return obstacleDecomposition;
    }

    internal void SetObstacleDecomposition(List<IPlaneObject> obstacles)
    {
      this.obstacleDecomposition = obstacles;
      if (obstacles != null)
      {
        // The three per-part arrays are sized by the obstacle count and reallocated on each
        // non-null call; with a null list they keep their earlier contents.
        partToObstacleIndicesBuffer = new int[obstacles.Count];
        isLastRoutePartBuffer = new bool[obstacles.Count];
        isFirstRoutePartBuffer = new bool[obstacles.Count];
      }
    }

    internal PointD[] LineSegments
    {
      get { return lineSegments; }
      private set { lineSegments = value; }
    }

    internal void SetLineSegments(PointD[] lineSegments)
    {
      LineSegments = lineSegments;
    }

    internal void SetShortestRouteExitDirection(int edgeIndex, Direction direction)
    {
      if (shortestRouteExitDirections == null)
      {
        // Created lazily, since most edges never record an exit direction.
        shortestRouteExitDirections = new Dictionary<int, Direction>();
      }

      shortestRouteExitDirections[edgeIndex] = direction;
    }

    internal Direction? GetShortestRouteExitDirection(int edgeIndex)
    {
      Direction result;
      if (shortestRouteExitDirections != null && shortestRouteExitDirections.TryGetValue(edgeIndex, out result))
      {
        return result;
      }
      else
      {
        return null;
      }
    }

    internal bool GetIsFirstRoutePart(int idx)
    {
      return isFirstRoutePartBuffer[idx];
    }

    internal void SetFirstRoutePart(int idx, bool b)
    {
      isFirstRoutePartBuffer[idx] = b;
    }

    internal int GetRoutepartToObstacleIndexMapper(int index)
    {
      return partToObstacleIndicesBuffer[index];
    }

    internal void SetRoutepartToObstacleIndexMapper(int index, int i)
    {
      partToObstacleIndicesBuffer[index] = i;
    }

    internal bool GetIsLastRoutePart(int routePartIndex)
    {
      return isLastRoutePartBuffer[routePartIndex];
    }

    internal void SetIsLastRoutePart(int routePartIndex, bool b)
    {
      isLastRoutePartBuffer[routePartIndex] = b;
    }

    internal bool HasSegments()
    {
      // Only with SegmentsAsNeeded scope can single route parts be delayed instead of rerouting
      // the whole edge.
      return scope == EdgeRouterScope.SegmentsAsNeeded;
    }
  }
}
