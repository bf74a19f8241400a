/*
 * Routes the self-loops of a layout graph, optionally after a core layout has placed the nodes.
 * ApplyLayoutImpl derives data for MOVED_BY_CORE_LAYOUT_DP_KEY from the scope data and records
 * node centers when that data exists. It then removes the self-loops around the core layout,
 * reinserts them and calls RouteSelfLoops. RouteSelfLoops shifts the bends of loops that are not
 * routed by the distance their node moved. Then, for every node with loops to route, it picks the
 * least busy corner via FreeCorner and draws nested orthogonal or rounded loops around it.
 * m_newCenters links ApplyLayoutImpl, RouteSelfLoops and SelfLoopCrossesLabel and is reset after
 * each run.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Internal;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router 
{
  /// <summary>
  /// Performs routing of self-loop edges.
  /// </summary>
  /// <remarks>
  /// If a layout algorithm is specified, then it will be used to layout the graph. The 
  /// primary task of the core layout is to lay out the nodes of the graph. After the core layout, self-loop edge routing will take place. The core layout should not take into account edge bends and edge label placements since they will be changed anyway.
  /// </remarks>
  public class SelfLoopRouter : LayoutStageBase
  {
    /// <summary>
    /// Stack of self-loops taken out of the graph by RemoveSelfLoops; InsertSelfLoops pops them
    /// until it is empty again.
    /// </summary>
    private readonly YList<Edge> m_loops = new YList<Edge>();
    private SelfLoopRoutingStyle m_routingStyle;
    /// <summary>
    /// Node centers recorded before the core layout. This is non-null only during ApplyLayoutImpl,
    /// and only when MOVED_BY_CORE_LAYOUT_DP_KEY has data.
    /// </summary>
    private IDictionary<Node, PointD?> m_newCenters = null;
    /// <summary>
    /// Spacing of 5 between parallel loops by default; RouteSelfLoops also shrinks it on small
    /// nodes.
    /// </summary>
    private double m_edgeDistance = 5;
    /// <summary>
    /// Points per rounded corner; values below 2 leave each corner as one sharp point.
    /// </summary>
    private int m_cornerApproximationPoints = 2;

    public SelfLoopRouter([CanBeNull] ILayoutAlgorithm coreLayout = null)
      : base(coreLayout)
    {
    }

    /// <summary>
    /// Data under this key is true for loops that keep their bends instead of being routed.
    /// MakeSelfLoopDetectionExplicit fills it with the negation of SelfLoopScopeDataKey.
    /// </summary>
    [NotNull]
    private static readonly EdgeDataKey<bool> MOVED_BY_CORE_LAYOUT_DP_KEY = W3.LayoutDataKeys.KeepSelfLoopLayoutDataKey;

    /// <summary>
    /// The edge data key that selects the self-loops to be routed.
    /// </summary>
    /// <remarks>
    /// If data is registered for this key, only self-loops for which it delivers <c>true</c> are routed. Otherwise, all self-loops are routed.
    /// </remarks>
    [NotNull]
    public static readonly EdgeDataKey<bool> SelfLoopScopeDataKey = W3.LayoutDataKeys.SelfLoopScopeDataKey;

    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // Must run before the check below, since it may be what registers the data that the check
      // looks for.
      MakeSelfLoopDetectionExplicit(graph);

      // Centers are recorded before the core layout so that RouteSelfLoops can compute how far
      // each node moved.
      if (graph.Context.GetItemData<bool>(MOVED_BY_CORE_LAYOUT_DP_KEY) != null)
      {
        m_newCenters = new HashMap<Node, PointD?>();
        foreach (Node node in graph.Nodes)
        {
          m_newCenters[node] = node.Layout.Center;
        }
      }

      if (CoreLayout != null)
      {
        // Self-loops are taken out so the core layout does not see them. They are put back before
        // routing so they appear again in the node edge lists that RouteSelfLoops walks.
        RemoveSelfLoops(graph);

        //apply the core layout
        ApplyCoreLayout(graph);

        InsertSelfLoops(graph);
        RouteSelfLoops(graph);
      }
      else
      {
        // Without a core layout nodes keep their positions, so the center comparison in
        // RouteSelfLoops finds no movement.
        RouteSelfLoops(graph);
      }
      // Cleared so that a later run without data for the key treats every self-loop as one to
      // route.
      m_newCenters = null;
    }

    /// <summary>
    /// Registers a per-edge function returning the negation of the scope data. When no scope data
    /// exists, nothing is registered and any data already under the key stays in effect.
    /// </summary>
    private void MakeSelfLoopDetectionExplicit(LayoutGraph layoutGraph)
    {
      IMapper<Edge, bool> selfLoopScopeDP = layoutGraph.Context.GetItemData<bool>(SelfLoopScopeDataKey);
      if (selfLoopScopeDP != null)
      {
        layoutGraph.Context.AddItemData(MOVED_BY_CORE_LAYOUT_DP_KEY,
                                        edge => !selfLoopScopeDP[edge], null);
      }
    }

    /// <summary>
    /// Samples a quarter circle of radius r around center p with approxPoints points. The corner
    /// chooses the start index, so the arc spans the angles start*step to start*step + PI/2. With y
    /// growing downward, NORTH_EAST covers 3PI/2 to 2PI, which means the points lie above and to
    /// the right of p.
    /// </summary>
    private YList<PointD> CreateCornerPath(SelfLoopRouter.CornerPosition corner,
                                                  PointD p,
                                                  double r,
                                                  bool forward,
                                                  int approxPoints)
    {
      YList<PointD> result = new YList<PointD>();
      int start;
      if (corner == CornerPosition.NORTH_EAST)
      {
        // Example with approxPoints 2: step is PI/2 and start is 3, so the points are about (p.X,
        // p.Y - r) and then (p.X + r, p.Y).
        start = 3*(approxPoints - 1);
      }
      else if (corner == CornerPosition.NORTH_WEST)
      {
        start = 2*(approxPoints - 1);
      }
      else if (corner == CornerPosition.SOUTH_WEST)
      {
        start = (approxPoints - 1);
      }
      else
      {
        start = 0;
      }
      // Splitting a quarter turn into approxPoints - 1 steps puts the first and last points on the
      // quadrant's bounding angles. The overload below returns before reaching here when
      // approxPoints is below 2, which keeps the divisor positive.
      double step = Math.PI/(2*(approxPoints - 1));

      // forward walks the angles upward, and the other branch yields the same points in reverse,
      // so callers can follow a loop in either direction.
      if (forward)
      {
        for (int i = start; i < start + approxPoints; i++)
        {
          double px = Math.Cos(i*step)*r + p.X;
          double py = Math.Sin(i*step)*r + p.Y;
          result.Add(new PointD(px, py));
        }
      }
      else
      {
        for (int i = start + approxPoints - 1; i >= start; i--)
        {
          double px = Math.Cos(i*step)*r + p.X;
          double py = Math.Sin(i*step)*r + p.Y;
          result.Add(new PointD(px, py));
        }
      }
      return result;
    }

    /// <summary>
    /// Works in two passes. First, loops that are not routed follow their node's movement. Then
    /// loops for which SelfLoopCrossesLabel returns true get new paths.
    /// </summary>
    private void RouteSelfLoops([NotNull] LayoutGraph graph)
    {
      //ADJUST CENTERS
      if (m_newCenters != null)
      {
        foreach (Node n in graph.Nodes)
        {
          PointD newCenter = n.Layout.Center;
          PointD? oldCenter = m_newCenters[n];

          // Only nodes whose center changed shift their non-routed loops. Example: a node moved
          // from (10,10) to (40,25) shifts every bend of those loops by (30,15).
          if (oldCenter != null && !newCenter.Equals(oldCenter))
          {
            double dx = newCenter.X - oldCenter.Value.X;
            double dy = newCenter.Y - oldCenter.Value.Y;

            // Loops are read from InEdges here, but from OutEdges in the routing pass below.
            foreach (Edge selfLoop in n.InEdges)
            {
              if (selfLoop.SelfLoop && !SelfLoopCrossesLabel(graph, selfLoop))
              {
                foreach (Bend bend in selfLoop.Bends)
                {
                  bend.X = bend.X + dx;
                  bend.Y = bend.Y + dy;
                }
              }
            }
          }
        }
      }

      //ROUTE SELFLOOPS
      foreach (Node n in graph.Nodes)
      {
        // outLoops collects the loops to route. outEdges collects every other edge touching the
        // node and is used only to choose the corner.
        W3.FastArrayList<Edge> outLoops = new W3.FastArrayList<Edge>();
        W3.FastArrayList<Edge> outEdges = new W3.FastArrayList<Edge>();
        foreach (Edge selfLoop in n.OutEdges)
        {
          if (selfLoop.SelfLoop && SelfLoopCrossesLabel(graph, selfLoop))
          {
            outLoops.Add(selfLoop);
          }
          else
          {
            outEdges.Add(selfLoop);
          }
        }
        // Self-loops are skipped here because the OutEdges pass has already sorted them into one
        // list or the other.
        foreach (Edge edge in n.InEdges)
        {
          //add all regular in edges
          if (!edge.SelfLoop)
          {
            outEdges.Add(edge);
          }
        }

        int count = outLoops.Size();
        // Nodes without loops to route keep their edges as they are.
        if (count > 0)
        {
          NodeLayout nodeLayout = n.Layout;
          double nodeLeft = nodeLayout.X;
          double nodeTop = nodeLayout.Y;
          double nodeRight = nodeLayout.X + nodeLayout.Width;
          double nodeBottom = nodeLayout.Y + nodeLayout.Height;

          double width = nodeLayout.Width*0.5;
          double height = nodeLayout.Height*0.5;

          // Spacing is capped so that count loops fit into half of the node's side. Example: width
          // 60, height 40, count 2, distance 5 gives half sizes 30 and 20, edgeDistX = min(10,5) =
          // 5, edgeDistY = min(6.67,5) = 5 and entryDistance = 5.
          double edgeDistX = Math.Min(width/(count + 1), m_edgeDistance);
          double edgeDistY = Math.Min(height/(count + 1), m_edgeDistance);

          double entryDistance = Math.Min(edgeDistY, edgeDistX);

          // Centers the attachment points within the half of each side nearest the corner,
          // measured from that corner. With the numbers above, startX = (30-5)/2 = 12.5 and startY
          // = (20-5)/2 = 7.5.
          double startX = (width - (count - 1)*entryDistance)/2;
          double startY = (height - (count - 1)*entryDistance)/2;

          // The rounded style spaces horizontal and vertical attachments separately instead of
          // using the smaller common distance.
          if (RoutingStyle == SelfLoopRoutingStyle.Rounded)
          {
            startX = (width - (count - 1)*edgeDistX)/2;
            startY = (height - (count - 1)*edgeDistY)/2;
          }

          double offset = 6;
          double sketchDistance = 12;

          // Each side's clearance is 15 plus that side's inset from BXlp. Orthogonal loops use it
          // directly as their distance from the node.
          InsetsD insets = W3.GraphNodeLayoutNodeBase.BXlp(graph, n, true);
          double leftNodeLabelsWidth = 15 + insets.Left;
          double upperNodeLabelsWidth = 15 + insets.Top;
          double rightNodeLabelsWidth = 15 + insets.Right;
          double lowerNodeLabelsWidth = 15 + insets.Bottom;

          // Rounded loops keep at least offset + sketchDistance - start beyond the node, plus
          // offset. w and ro serve the left and right sides, and o and u the top and bottom.
          // Example: startX 12.5 and clearance 15 give w = 6 + max(15, 5.5) = 21.
          double w =
            offset + Math.Max(leftNodeLabelsWidth, offset + sketchDistance - startX);
          double ro =
            offset + Math.Max(rightNodeLabelsWidth, offset + sketchDistance - startX);
          double o =
            offset + Math.Max(upperNodeLabelsWidth, offset + sketchDistance - startY);
          double u =
            offset + Math.Max(lowerNodeLabelsWidth, offset + sketchDistance - startY);

          // All loops of one node go around the same corner.
          SelfLoopRouter.CornerPosition position = FreeCorner(n, outEdges);

          if (position == CornerPosition.NORTH_WEST)
          {
            for (int i = 0; i < outLoops.Size(); i++)
            {
              Edge edge = outLoops.Get(i);
              if (this.RoutingStyle == SelfLoopRoutingStyle.Rounded)
              {
                // corners[0] lies on the top side and corners[4] on the left side. corners[1] to
                // corners[3] form a detour above and to the left of the node, pushed outward by i
                // edge distances so that later loops enclose earlier ones.
                PointD[] corners = new PointD[5];
                corners[0] = new PointD(nodeLeft + startX + i*edgeDistX, nodeTop);
                corners[1] = new PointD(corners[0].X, nodeTop - o - i*m_edgeDistance);
                corners[4] = new PointD(nodeLeft, nodeTop + startY + i*edgeDistY);
                corners[3] = new PointD(nodeLeft - w - i*m_edgeDistance, corners[4].Y);
                corners[2] = new PointD(corners[3].X, corners[1].Y);
                // The arc radius grows with the loop index so nested arcs stay apart. Example: i =
                // 1 with both distances 5 gives 6 + 0.25*10 = 8.5.
                double approxDist = offset + 0.25*i*(edgeDistX + edgeDistY);
                YList<PointD> path = new YList<PointD>();
                path.Add(corners[0]);
                // Each of the three outer corners is replaced by an arc, walked backward so the
                // points run from the top side round to the left side.
                path.Splice(CreateCornerPath(corners[1], approxDist, CornerPosition.NORTH_EAST,
                                             false, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[2], approxDist, CornerPosition.NORTH_WEST,
                                             false, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[3], approxDist, CornerPosition.SOUTH_WEST,
                                             false, m_cornerApproximationPoints));
                path.Add(corners[4]);
                LayoutGraphHelper.SetPath(edge, path);
              }
              else
              {
                // Orthogonal loop: it leaves the top side, goes up past the upper clearance,
                // across past the left clearance, then down and into the left side. Every leg is
                // offset by dist, so loop i encloses loop i-1.
                double dist = i*entryDistance;
                YList<PointD> path = new YList<PointD>();
                PointD corner1 = new PointD(nodeLeft + startX + dist, nodeTop);
                path.Add(corner1);
                path.Add(new PointD(nodeLeft + startX + dist,
                                    nodeTop - upperNodeLabelsWidth - dist));

                path.Add(new PointD(nodeLeft - leftNodeLabelsWidth - dist,
                                    nodeTop - upperNodeLabelsWidth - dist));
                path.Add(new PointD(nodeLeft - leftNodeLabelsWidth - dist,
                                    nodeTop + startY + dist));
                PointD corner2 = new PointD(nodeLeft, nodeTop + startY + dist);
                path.Add(corner2);
                LayoutGraphHelper.SetPath(edge, path);
              }
            }
          }
          else if (position == CornerPosition.NORTH_EAST)
          {
            // Mirror of the north-west case across the node's vertical axis, with the arcs walked
            // forward.
            for (int i = 0; i < outLoops.Size(); i++)
            {
              Edge edge = outLoops.Get(i);
              if (this.RoutingStyle == SelfLoopRoutingStyle.Rounded)
              {
                PointD[] corners = new PointD[5];
                corners[0] = new PointD(nodeRight - startX - i*edgeDistX, nodeTop);
                corners[1] = new PointD(corners[0].X, nodeTop - o - i*m_edgeDistance);
                corners[4] = new PointD(nodeRight, nodeTop + startY + i*edgeDistY);
                corners[3] = new PointD(nodeRight + ro + i*m_edgeDistance, corners[4].Y);
                corners[2] = new PointD(corners[3].X, corners[1].Y);
                double approxDist = offset + 0.25*i*(edgeDistX + edgeDistY);
                YList<PointD> path = new YList<PointD>();
                path.Add(corners[0]);
                path.Splice(CreateCornerPath(corners[1], approxDist, CornerPosition.NORTH_WEST,
                                             true, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[2], approxDist, CornerPosition.NORTH_EAST,
                                             true, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[3], approxDist, CornerPosition.SOUTH_EAST,
                                             true, m_cornerApproximationPoints));
                path.Add(corners[4]);
                LayoutGraphHelper.SetPath(edge, path);
              }
              else
              {
                double dist = i*entryDistance;
                YList<PointD> path = new YList<PointD>();
                PointD corner1 = new PointD(nodeRight - startX - dist, nodeTop);
                path.Add(corner1);
                path.Add(new PointD(nodeRight - startX - dist,
                                    nodeTop - upperNodeLabelsWidth - dist));

                path.Add(new PointD(nodeRight + rightNodeLabelsWidth + dist,
                                    nodeTop - upperNodeLabelsWidth - dist));
                path.Add(new PointD(nodeRight + rightNodeLabelsWidth + dist,
                                    nodeTop + startY + dist));
                PointD corner2 = new PointD(nodeRight, nodeTop + startY + dist);
                path.Add(corner2);
                LayoutGraphHelper.SetPath(edge, path);
              }
            }
          }
          else if (position == CornerPosition.SOUTH_WEST)
          {
            // Loops leave the bottom side and enter the left side, with u setting the distance
            // below the node.
            for (int i = 0; i < outLoops.Size(); i++)
            {
              Edge edge = outLoops.Get(i);
              if (this.RoutingStyle == SelfLoopRoutingStyle.Rounded)
              {
                PointD[] corners = new PointD[5];
                corners[0] = new PointD(nodeLeft + startX + i*edgeDistX, nodeBottom);
                corners[1] = new PointD(corners[0].X, nodeBottom + u + i*m_edgeDistance);
                corners[4] = new PointD(nodeLeft, nodeBottom - startY - i*edgeDistY);
                corners[3] = new PointD(nodeLeft - w - i*m_edgeDistance, corners[4].Y);
                corners[2] = new PointD(corners[3].X, corners[1].Y);
                double approxDist = offset + 0.25*i*(edgeDistX + edgeDistY);

                YList<PointD> path = new YList<PointD>();
                path.Add(corners[0]);
                path.Splice(CreateCornerPath(corners[1], approxDist, CornerPosition.SOUTH_EAST,
                                             true, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[2], approxDist, CornerPosition.SOUTH_WEST,
                                             true, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[3], approxDist, CornerPosition.NORTH_WEST,
                                             true, m_cornerApproximationPoints));
                path.Add(corners[4]);
                LayoutGraphHelper.SetPath(edge, path);
              }
              else
              {
                YList<PointD> path = new YList<PointD>();
                double dist = i*entryDistance;

                PointD corner1 = new PointD(nodeLeft + startX + dist, nodeBottom);
                path.Add(corner1);
                path.Add(new PointD(nodeLeft + startX + dist,
                                    nodeBottom + lowerNodeLabelsWidth + dist));
                path.Add(new PointD(nodeLeft - leftNodeLabelsWidth - dist,
                                    nodeBottom + lowerNodeLabelsWidth + dist));
                path.Add(new PointD(nodeLeft - leftNodeLabelsWidth - dist,
                                    nodeBottom - startY - dist));
                PointD corner2 = new PointD(nodeLeft, nodeBottom - startY - dist);
                path.Add(corner2);

                LayoutGraphHelper.SetPath(edge, path);
              }
            }
          }
          else if (position == CornerPosition.SOUTH_EAST)
          {
            // Loops leave the bottom side and enter the right side, mirroring the south-west case.
            for (int i = 0; i < outLoops.Size(); i++)
            {
              Edge edge = outLoops.Get(i);
              if (this.RoutingStyle == SelfLoopRoutingStyle.Rounded)
              {
                PointD[] corners = new PointD[5];
                corners[0] = new PointD(nodeRight - startX - i*edgeDistX, nodeBottom);
                corners[1] = new PointD(corners[0].X, nodeBottom + u + i*m_edgeDistance);
                corners[4] = new PointD(nodeRight, nodeBottom - startY - i*edgeDistY);
                corners[3] = new PointD(nodeRight + ro + i*m_edgeDistance, corners[4].Y);
                corners[2] = new PointD(corners[3].X, corners[1].Y);
                double approxDist = offset + 0.25*i*(edgeDistX + edgeDistY);

                YList<PointD> path = new YList<PointD>();
                path.Add(corners[0]);
                path.Splice(CreateCornerPath(corners[1], approxDist, CornerPosition.SOUTH_WEST,
                                             false, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[2], approxDist, CornerPosition.SOUTH_EAST,
                                             false, m_cornerApproximationPoints));
                path.Splice(CreateCornerPath(corners[3], approxDist, CornerPosition.NORTH_EAST,
                                             false, m_cornerApproximationPoints));
                path.Add(corners[4]);
                LayoutGraphHelper.SetPath(edge, path);
              }
              else
              {
                YList<PointD> path = new YList<PointD>();
                double dist = i*entryDistance;

                PointD corner1 = new PointD(nodeRight - startX - dist, nodeBottom);
                path.Add(corner1);
                path.Add(new PointD(nodeRight - startX - dist,
                                    nodeBottom + lowerNodeLabelsWidth + dist));
                path.Add(new PointD(nodeRight + rightNodeLabelsWidth + dist,
                                    nodeBottom + lowerNodeLabelsWidth + dist));
                path.Add(new PointD(nodeRight + rightNodeLabelsWidth + dist,
                                    nodeBottom - startY - dist));

                PointD corner2 = new PointD(nodeRight, nodeBottom - startY - dist);
                path.Add(corner2);

                LayoutGraphHelper.SetPath(edge, path);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Turns a sharp corner point p into an arc of radius r. With fewer than 2 points the corner
    /// stays the single point p. Otherwise the arc center is p.CXw3 applied to ±r chosen per
    /// corner, and the sampling overload above produces the points.
    /// </summary>
    private YList<PointD> CreateCornerPath(PointD p,
                                                  double r,
                                                  CornerPosition corner,
                                                  bool forward,
                                                  int approxPoints)
    {
      YList<PointD> result = new YList<PointD>();
      if (approxPoints < 2)
      {
        result.Add(p);
        return result;
      }
      if (corner == CornerPosition.NORTH_EAST)
      {
        return CreateCornerPath(CornerPosition.NORTH_EAST, p.CXw3(-r, r), r,
                                forward, approxPoints);
      }
      else if (corner == CornerPosition.NORTH_WEST)
      {
        return CreateCornerPath(CornerPosition.NORTH_WEST, p.CXw3(r, r), r, forward,
                                approxPoints);
      }
      else if (corner == CornerPosition.SOUTH_WEST)
      {
        return CreateCornerPath(CornerPosition.SOUTH_WEST, p.CXw3(r, -r), r, forward,
                                approxPoints);
      }
      else if (corner == CornerPosition.SOUTH_EAST)
      {
        return CreateCornerPath(CornerPosition.SOUTH_EAST, p.CXw3(-r, -r), r, forward,
                                approxPoints);
      }

      // Reached only for a corner value outside the four handled ones, and returns an empty list.
      return result;
    }

    /// <summary>
    /// Picks the corner with the fewest edge ends. A node whose only edges are loops to route gets
    /// NORTH_EAST. Ties keep the earlier candidate in the order NORTH_EAST, NORTH_WEST, SOUTH_WEST,
    /// SOUTH_EAST. Example: counts NE 1, NW 0, SW 0, SE 1 give NORTH_WEST.
    /// </summary>
    private static SelfLoopRouter.CornerPosition FreeCorner(Node n, 
                                                            W3.FastArrayList<Edge> outEdges)
    {
      if (outEdges.Size() == 0)
      {
        return CornerPosition.NORTH_EAST;
      }
      Dictionary<CornerPosition, int> d = new Dictionary<CornerPosition, int>();
      d[CornerPosition.NORTH_WEST] = 0;
      d[CornerPosition.NORTH_EAST] = 0;
      d[CornerPosition.SOUTH_WEST] = 0;
      d[CornerPosition.SOUTH_EAST] = 0;


      foreach (Edge e in outEdges)
      {
        // A regular edge is counted once, at its end on n. A self-loop in outEdges is counted
        // twice, once from each end.
        IncrementCornerDensity(e, d, e.Source == n);
        if (e.SelfLoop)
        {
          IncrementCornerDensity(e, d, false);
        }
      }

      CornerPosition next = CornerPosition.NORTH_EAST;
      if (d[CornerPosition.NORTH_WEST] < d[next])
      {
        next = CornerPosition.NORTH_WEST;
      }
      if (d[CornerPosition.SOUTH_WEST] < d[next])
      {
        next = CornerPosition.SOUTH_WEST;
      }
      if (d[CornerPosition.SOUTH_EAST] < d[next])
      {
        next = CornerPosition.SOUTH_EAST;
      }
      return next;
    }

    /// <summary>
    /// Finds where the edge's segment at one end leaves the node's bounds and counts that point's
    /// quadrant relative to the node center. The segment runs from the port to the nearest bend, or
    /// to the other port when the edge has no bends. If there is no exit point, the port itself is
    /// used. A point on either center axis counts toward no corner.
    /// </summary>
    private static void IncrementCornerDensity(Edge e, Dictionary<CornerPosition, int> d, bool sourceSide)
    {
      Node n1 = sourceSide ? e.Source : e.Target;
      bool hasBends = e.Bends.Count > 0;
      PointD p2 = sourceSide ? e.SourcePortLocation : e.TargetPortLocation;
      PointD p3 = sourceSide
        ? hasBends ? e.Bends.First.Location : e.TargetPortLocation
        : hasBends ? e.Bends.Last.Location : e.SourcePortLocation;
      double beamIntersectionX;
      double beamIntersectionY;
      PointD? nodeIntersection = GetBoxBorderBeamStart(n1.Layout.Bounds, p2, p3);
      if (nodeIntersection != null)
      {
        beamIntersectionX = nodeIntersection.Value.X;
        beamIntersectionY = nodeIntersection.Value.Y;
      }
      else
      {
        beamIntersectionX = p2.X;
        beamIntersectionY = p2.Y;
      }
      double beamIntersectionRelativeX = beamIntersectionX - n1.Layout.CenterX;
      double beamIntersectionRelativeY = beamIntersectionY - n1.Layout.CenterY;

      // With y growing downward, a positive relative y means south.
      if ((beamIntersectionRelativeX > 0.0) && (beamIntersectionRelativeY > 0.0))
      {
        d[CornerPosition.SOUTH_EAST]++;
      }
      if ((beamIntersectionRelativeX < 0.0) && (beamIntersectionRelativeY > 0.0))
      {
        d[CornerPosition.SOUTH_WEST]++;
      }
      if ((beamIntersectionRelativeX > 0.0) && (beamIntersectionRelativeY < 0.0))
      {
        d[CornerPosition.NORTH_EAST]++;
      }
      if ((beamIntersectionRelativeX < 0.0) && (beamIntersectionRelativeY < 0.0))
      {
        d[CornerPosition.NORTH_WEST]++;
      }
    }

    /// <summary>
    /// Returns null unless the segment starts inside the box and ends outside it.
    /// </summary>
    private static PointD? GetBoxBorderBeamStart(RectD box, PointD from, PointD to)
    {
      if ((! box.Contains(from)) || (box.Contains(to)))
      {
        return null;
      }
      else
      {
        MutablePoint p =
          FindBoxBorderIntersection(box.X, box.Y, box.Width, box.Height, from.X,
                                                 
                                                 from.Y, to.X, to.Y, null);
        return new PointD(p.X, p.Y);
      }
    }

    /// <summary>
    /// Intersects the ray from (fromX, fromY) toward (toX, toY) with the box border. A start
    /// outside the box is returned unchanged, and an axis-parallel ray goes straight to the facing
    /// side. Otherwise the ray is tested against the vertical side it heads for, falling back to
    /// the top or bottom when that hit lies outside the box's height. Example: box 0,0,10,10, from
    /// (5,5) to (20,8): slope 0.2 and side hit y = 6 give (10,6). Toward (6,30), y = 130 is past
    /// the bottom, giving (5.2,10).
    /// </summary>
    private static MutablePoint FindBoxBorderIntersection(double boxX, double boxY,
                                                          double boxWidth, double boxHeight,
                                                          double fromX, double fromY,
                                                          double toX, double toY,
                                                          MutablePoint result)
    {
      // Callers may pass a point to fill; otherwise a new one is created.
      if (result == null)
      {
        result = new MutablePoint();
      }
      double right = boxX + boxWidth;
      double bottom = boxY + boxHeight;
      bool inside = fromX >= boxX && fromY >= boxY && fromX <= right && fromY <= bottom;
      if (!inside)
      {
        result.X = fromX;
        result.Y = fromY;
        return result;
      }

      double dx = toX - fromX;
      double dy = toY - fromY;
      if (dx == 0)
      {
        result.X = fromX;
        result.Y = dy < 0 ? boxY : bottom;
        return result;
      }
      if (dy == 0)
      {
        result.X = dx < 0 ? boxX : right;
        result.Y = fromY;
        return result;
      }

      double slope = dy/dx;
      double sideX = dx > 0 ? right : boxX;
      double sideY = fromY + slope*(sideX - fromX);
      if (sideY < boxY)
      {
        result.X = fromX + (boxY - fromY)/slope;
        result.Y = boxY;
      }
      else if (sideY <= bottom)
      {
        result.X = sideX;
        result.Y = sideY;
      }
      else
      {
        result.X = fromX + (bottom - fromY)/slope;
        result.Y = bottom;
      }
      return result;
    }

    /// <summary>
    /// Decides whether a loop gets a new route. Without recorded centers every loop is routed.
    /// Otherwise a loop is routed unless the data under MOVED_BY_CORE_LAYOUT_DP_KEY is true for it.
    /// </summary>
    private bool SelfLoopCrossesLabel([NotNull] LayoutGraph graph, Edge loop)
    {
      if (m_newCenters != null)
      {
        IMapper<Edge, bool> selfLoopScopeDP = graph.Context.GetItemData<bool>(MOVED_BY_CORE_LAYOUT_DP_KEY);
        return selfLoopScopeDP == null || !selfLoopScopeDP[loop];
      }
      return true;
    }

    /// <summary>
    /// Each removed loop is pushed onto m_loops. InsertSelfLoops pops them, so they are reinserted
    /// in reverse removal order.
    /// </summary>
    private void RemoveSelfLoops(LayoutGraph graph)
    {
      foreach (Edge e in graph.Edges)
      {
        if (e.SelfLoop)
        {
          m_loops.Push(e);
          graph.Remove(e);
        }
      }
    }

    private void InsertSelfLoops(LayoutGraph graph)
    {
      while (m_loops.Count > 0)
      {
        graph.Reinsert(m_loops.Pop());
      }
    }

    /// <summary>
    /// Specifies the distance between two parallel routed self-loops.
    /// </summary>
    /// <exception cref="ArgumentException">If edge distance is smaller than 0.</exception>
    public double EdgeDistance
    {
      get { return m_edgeDistance; }
      // Zero is accepted, and then all routed loops of a node share one track.
      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Negative edge distance: " + value);
        }
        m_edgeDistance = value;
      }
    }

    private enum CornerPosition
    {
      NORTH_EAST,
      NORTH_WEST,
      SOUTH_WEST,
      SOUTH_EAST
    }

    /// <summary>
    /// Gets or sets the number of approximation points used for rendering rounded corners.
    /// </summary>
    /// <remarks>
    /// This property is only used if the routing style is set to <see cref="SelfLoopRoutingStyle.Rounded" />. Default is 2.
    /// </remarks>
    public int CornerApproximationPointsCount
    {
      get { return m_cornerApproximationPoints; }
      // A value of 1 is accepted and makes every rounded corner a single point, since
      // CreateCornerPath returns p for fewer than 2 points.
      set
      {
        if (value < 1)
        {
          throw new ArgumentException();
        }
        m_cornerApproximationPoints = value;
      }
    }

    /// <summary>
    /// Gets or sets the style used for routing self-loops.
    /// </summary>
    public SelfLoopRoutingStyle RoutingStyle
    {
      get { return m_routingStyle; }
      set { m_routingStyle = value; }
    }
  }
}
