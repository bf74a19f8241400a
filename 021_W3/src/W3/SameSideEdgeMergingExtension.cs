/*
 * Makes edges of the same merge group, attached at a common side, run along one another. On the
 * first edge of each group not yet handled, InitializeCurrentEdge keeps the group's edges that
 * pass its checks. When the group has a group node, it stores a route for each such edge that is
 * cut off at the group node's centre. When two or more edges remain, it aligns their full paths
 * and stores one EdgeCellRoute per edge in the path search results. Compute walks the paths
 * segment by segment and splits the edges into subgroups whose current segments share a Side and a
 * Position; for diagonal segments UpdateInterval gives the whole subgroup one shared Interval.
 * EdgeInfo turns each path into parallel arrays of Side, Position and Interval per segment, and
 * CreateAccessInfo rebuilds axis-parallel routes from them, placing each diagonal step at its
 * interval's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// <para>
  /// <see cref="PathSearchExtension"/> that merges access infos of incident edges that connect
  /// at the same node side.
  /// </para>
  /// <para>
  /// Edges arriving at or leaving the target or source node with the
  /// same orientation are constrained to run alongside one another.
  /// The benefit is that incoming edges building a group will consume nearly no additional space for awaiting turns at their common side.
  /// </para>
  /// </summary>
  internal sealed class SameSideEdgeMergingExtension : PathSearchExtension
  {
    /// <summary>
    /// Created in Initialize and set to null in CleanUp, so InitializeCurrentEdge needs a run in
    /// progress.
    /// </summary>
    private HashSet<SWMa> handledGroups;

    protected internal override void Initialize(PathSearchConfiguration configuration)
    {
      base.Initialize(configuration);
      handledGroups = new HashSet<SWMa>();
    }

    protected internal override void CleanUp()
    {
      base.CleanUp();
      handledGroups = null;
    }

    protected internal override void InitializeCurrentEdge()
    {
      zaldaNia.Layout.Internal.EdgeRoutingData mergeGroupProvider = Configuration.GetLayoutDataProvider();
      if (!mergeGroupProvider.HasBorderedNetworks())
      {
        return;
      }
      SWMa mergeGroup = mergeGroupProvider.GetBorderedNetwork(Context.CurrentEdge);
      // No merging is done for an edge that has no group or whose group reports IsResourceFlow.
      if (mergeGroup == null || mergeGroup.IsResourceFlow())
      {
        return;
      }
      // HashSet.Add returns false for a group already seen, so each group is processed only on its
      // first edge within a run.
      if (!handledGroups.Add(mergeGroup))
      {
        return;
      }
      var edgesToMerge = new YList<Edge>();
      foreach (Edge edge in mergeGroup.GetEdges())
      {
        // An edge is kept when it is not an edge for which IsHierarchicalEdge holds, maps back to
        // this same group, and its distinct points form an octilinear path.
        if (
          !mergeGroupProvider.IsHierarchicalEdge(edge) &&
          mergeGroupProvider.GetBorderedNetwork(edge) == mergeGroup &&
          zaldaNia.Layout.Router.EdgeRouter.IsOctilinearPath(zaldaNia.Layout.Router.EdgeRouter.GetDistinctPoints(edge), true)
          )
        {
          edgesToMerge.Add(edge);
          // Without a group node the edge is only collected for alignment; no cut route is stored
          // for it.
          if (!mergeGroup.HasGroupNode())
          {
            continue;
          }
          // The edge counts as an access edge when it starts at the common node. Its path is then
          // cut where it meets the group node's centre.
          LineSegment[] newPath = ExtendAccessAndExitEdge(edge, edge.Source == mergeGroup.GetCommonNode(), mergeGroup.GetGroupNode().Layout.Center);
          // A diagonal first segment is replaced by axis-parallel legs before the route is built.
          if (!OrthogonalPathHelper.IsHorizontal(newPath[0], 1.0E-06) &&
              !OrthogonalPathHelper.IsVertical(newPath[0], 1.0E-06))
          {
            ReplaceLastSegmentWithLShape(newPath);
          }
          EdgeCellRoute groupAccessInfo = new EdgeInfo(edge, newPath).CreateAccessInfo(Configuration);
          mergeGroup.SetSearchResult(edge, groupAccessInfo.wW8D);
        }
      }
      // A single edge has nothing to run alongside, so no aligned routes are stored.
      if (edgesToMerge.Count > 1)
      {
        var infos = new List<EdgeInfo>(edgesToMerge.Count);
        foreach (var edgeToMerge in edgesToMerge)
        {
          // These use the full, uncut segments of each edge, not the cut paths built above.
          infos.Add(new EdgeInfo(edgeToMerge, OrthogonalPathHelper.GetSegments(edgeToMerge, 0)));
        }
        // Compute changes the Intervals arrays of these infos in place; the access infos built
        // below read those changes.
        Compute(infos, 0);
        {
          var edgeInfo = Context.GetPathSearchResults();
          for (int i = 0; i < infos.Count; i++)
          {
            EdgeInfo info = infos[i];
            EdgeCellRoute accessInfo = info.CreateAccessInfo(Configuration);
            edgeInfo.QWtu(info.MergedEdge, accessInfo);
          }
        }
      }
    }

    private void Compute(List<EdgeInfo> infos, int segmentIndex)
    {
      // Recursion goes one segment deeper for each subgroup and stops when no two edges share a
      // segment. For example, first segments horizontal at y = 10, 10 and 30 give one subgroup of
      // the first two edges, and only those two are compared at index 1.
      foreach (List<EdgeInfo> dividedInfo in DivideInfos(infos, segmentIndex))
      {
        UpdateInterval(dividedInfo, segmentIndex);
        Compute(dividedInfo, segmentIndex + 1);
      }
    }

    private List<List<EdgeInfo>> DivideInfos(List<EdgeInfo> infos, int segmentIndex)
    {
      // Edges with too few segments for this index drop out.
      var candidates = new List<EdgeInfo>(infos.Count);
      for (int i = 0; i < infos.Count; i++)
      {
        EdgeInfo info = infos[i];
        if (info.Path.Length > segmentIndex)
        {
          candidates.Add(info);
        }
      }
      // The sort is stable, so edges with equal side and position keep their input order.
      ListHelpers.StableSort<EdgeInfo>(candidates, (info1, info2) => CompareInfos(info1, info2, segmentIndex));

      var dividedInfos = new List<List<EdgeInfo>>();
      EdgeInfo previous = null;
      var currentGroup = new List<EdgeInfo>();
      foreach (EdgeInfo info in candidates)
      {
        if (previous != null)
        {
          // A run ends when the side changes or the position moves by 1e-6 or more. A finished run
          // is kept only if it has at least two edges; a single edge is discarded.
          if (info.Sides[segmentIndex] != previous.Sides[segmentIndex] ||
              Math.Abs(info.Positions[segmentIndex] - previous.Positions[segmentIndex]) >= 1.0E-06)
          {
            if (currentGroup.Count >= 2)
            {
              dividedInfos.Add(currentGroup);
              currentGroup = new List<EdgeInfo>();
            }
            else
            {
              currentGroup.Clear();
            }
          }
        }
        currentGroup.Add(info);
        previous = info;
      }
      if (currentGroup.Count >= 2)
      {
        dividedInfos.Add(currentGroup);
      }
      return dividedInfos;
    }

    private static int CompareInfos(EdgeInfo info1, EdgeInfo info2, int segmentIndex)
    {
      // Sides are ordered by their enum values, top < right < bottom < left, and ties are broken
      // by ascending position.
      int sideDelta = (int)info1.Sides[segmentIndex] - (int)info2.Sides[segmentIndex];
      if (sideDelta != 0)
      {
        return sideDelta;
      }
      double positionDelta = info1.Positions[segmentIndex] - info2.Positions[segmentIndex];
      if (positionDelta != 0)
      {
        return positionDelta < 0 ? -1 : 1;
      }
      return 0;
    }

    private void UpdateInterval(List<EdgeInfo> infos, int i)
    {
      // Every edge in the subgroup shares this segment's side, so checking the first edge is
      // enough. Axis-parallel segments keep their own intervals.
      if (!infos[0].IsDiagonal(i))
      {
        return;
      }
      zaldaNia.Layout.Router.Interval newInterval = null;
      for (int k = 0; k < infos.Count; k++)
      {
        zaldaNia.Layout.Router.Interval current = infos[k].Intervals[i];
        // The interval narrows as it goes. One that lies inside the current one replaces it;
        // otherwise their overlap replaces it; a disjoint interval leaves it as it is. For
        // example, [0,10] then [2,8] gives [2,8], and a following [5,12] gives [5,8].
        if (newInterval == null || current.CoveredBy(newInterval, 1.0E-06))
        {
          newInterval = current;
        }
        else if (!newInterval.CoveredBy(current, 1.0E-06))
        {
           zaldaNia.Layout.Router.Interval intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(newInterval, current);
          if (intersection != null)
          {
            newInterval = intersection;
          }
        }
      }

      for (int k = 0; k < infos.Count; k++)
      {
        // All edges receive the same Interval object, so each one's diagonal step lands on the
        // same centre.
        infos[k].Intervals[i] = newInterval;
      }
    }

    private static LineSegment[] ExtendAccessAndExitEdge(Edge edge, bool isAccess, PointD endPoint)
    {
      // Walks from the source end for access edges and from the target end otherwise, skipping
      // segments until one passes within 0.01 of endPoint. That segment is replaced by an
      // axis-parallel piece ending at its far point, and the rest follows; for exit edges each
      // later segment is reversed so the result runs away from endPoint.
      var path = OrthogonalPathHelper.GetSegments(edge, 0);
      IList<LineSegment> cutPath = new List<LineSegment>();
      bool arrived = false;
      for (int i = 0; i < path.Length; i++)
      {
        LineSegment segment = isAccess ?
                              path[i] :
                              path[path.Length - 1 - i];
        if (arrived)
        {
          if (isAccess)
          {
            cutPath.Add(segment);
          }
          else
          {
            cutPath.Add(new LineSegment(segment.SecondEndPoint, segment.FirstEndPoint));
          }
        }
        else
        {
          if (segment.Contains(endPoint, 0.01))
          {
            arrived = true;
            LineSegment newSegment = isAccess ?
                                     CreateAlignedSegment(endPoint, segment.SecondEndPoint) :
                                     CreateAlignedSegment(endPoint, segment.FirstEndPoint);
            if (newSegment.Length() > 0)
            {
              cutPath.Add(newSegment);
            }
          }
        }
      }

      // If no segment passes near endPoint, the result is just the path's last segment for access
      // edges or its first segment otherwise.
      if (!cutPath.Any())
      {
        cutPath.Add(isAccess ? path[path.Length - 1] : path[0]);
      }

      return cutPath.ToArray();
    }

    private static LineSegment CreateAlignedSegment(PointD fixEnd, PointD end)
    {
      // Keeps end and places the new start on fixEnd's line along the larger offset. For example,
      // fixEnd (0,0) and end (10,2) give a horizontal segment from (0,2) to (10,2).
      PointD newEndPoint = Math.Abs(fixEnd.Y - end.Y) < Math.Abs(fixEnd.X - end.X) ?
                           new PointD(fixEnd.X, end.Y) :
                            new PointD(end.X, fixEnd.Y);

      return new LineSegment(newEndPoint, end);
    }

    private static void ReplaceLastSegmentWithLShape(LineSegment[] path)
    {
      // Works on path[0], the segment that follows endPoint in the cut path.
      LineSegment oldLastSegment = path[0];
      PointD segmentStart = oldLastSegment.FirstEndPoint;
      PointD segmentEnd = oldLastSegment.SecondEndPoint;

      if (path.Length == 1)
      {
        // special case: edge with Length==1 extended to an L-shape
        path[0] = new LineSegment(
            segmentStart,
            new PointD(segmentEnd.X, segmentStart.Y));
      }
      else
      {
        LineSegment newPredecessorSegment = path[1];
        double connectionX;
        double connectionY;
        // The corner is chosen so that path[0] meets path[1] at a right angle. If path[1] is
        // vertical, path[0] becomes horizontal at the start's y; otherwise path[0] becomes
        // vertical at the start's x.
        if (OrthogonalPathHelper.IsVertical(newPredecessorSegment, 1.0E-06))
        {
          connectionX = newPredecessorSegment.FirstEndPoint.X;
          connectionY = oldLastSegment.FirstEndPoint.Y;
        }
        else
        {
          connectionX = oldLastSegment.FirstEndPoint.X;
          connectionY = newPredecessorSegment.FirstEndPoint.Y;
        }
        PointD connectionPoint = new PointD(connectionX, connectionY);
        path[0] = new LineSegment(segmentStart, connectionPoint);
        path[1] = new LineSegment(connectionPoint, newPredecessorSegment.SecondEndPoint);
      }
    }

    /// <summary>
    /// top and right mark horizontal and vertical segments; bottom and left mark diagonals with
    /// slope -1 and any other slope. The numeric values set the sort order in CompareInfos.
    /// </summary>
    internal enum Side : sbyte
    {
      top = 0,
      right = 1,
      bottom = 2,
      left = 3
    }

    internal sealed class EdgeInfo
    {
      /// <summary>
      /// Parallel arrays with one entry per segment of Path.
      /// </summary>
      internal readonly Edge MergedEdge;
      internal readonly LineSegment[] Path;
      internal readonly Side[] Sides;
      internal readonly zaldaNia.Layout.Router.Interval[] Intervals;
      internal readonly double[] Positions;

      internal EdgeInfo(Edge edge, LineSegment[] cutPath)
      {
        MergedEdge = edge;
        Path = cutPath;
        Sides = new Side[cutPath.Length];
        Intervals = new zaldaNia.Layout.Router.Interval[cutPath.Length];
        Positions = new double[cutPath.Length];
        for (int i = 0; i < cutPath.Length; i++)
        {
          LineSegment segment = cutPath[i];
          bool isHorizontal = OrthogonalPathHelper.IsHorizontal(segment, 1.0E-06);
          if (isHorizontal || OrthogonalPathHelper.IsVertical(segment, 1.0E-06))
          {
            Sides[i] = isHorizontal ? Side.top : Side.right;
            // A horizontal segment's position is its y and a vertical segment's is its x. Only
            // straight segments try to set up an interval for the segment before them.
            Positions[i] = isHorizontal ? segment.FirstEndPoint.Y : segment.FirstEndPoint.X;
            InitializeInterval(i);
          }
          else
          {
            // A slope of -1 is tagged bottom; every other diagonal is tagged left.
            if (zaldaNia.Layout.Router.EdgeRouter.IsMinusOne(segment.Slope))
            {
              Sides[i] = Side.bottom;
            }
            else
            {
              Sides[i] = Side.left;
            }
            // This reads the preceding segment's side: a diagonal after a horizontal segment takes
            // its x, otherwise its y.
            Positions[i] = Sides[i - 1] == Side.top ? segment.FirstEndPoint.X : segment.FirstEndPoint.Y;
          }
        }
      }

      private void InitializeInterval(int i)
      {
        // Applies only when segment i-1 is diagonal with straight segments on both sides. If those
        // two straight segments share an orientation, the diagonal's interval is its own x or y
        // range, so a diagonal from (0,0) to (5,5) between two horizontal segments gets [0,5];
        // otherwise the interval shrinks to segment i's position.
        if (i > 1 && IsDiagonal(i - 1) && !IsDiagonal(i - 2))
        {
          if (Sides[i] == Sides[i - 2])
          {
            LineSegment previous = Path[i - 1];
            if (Sides[i] == Side.top)
            {
              Intervals[i - 1] = new zaldaNia.Layout.Router.Interval(previous.FirstEndPoint.X, previous.SecondEndPoint.X);
            }
            else
            {
              Intervals[i - 1] = new zaldaNia.Layout.Router.Interval(previous.FirstEndPoint.Y, previous.SecondEndPoint.Y);
            }
          }
          else
          {
            double position = Sides[i] == Side.top ? Path[i].FirstEndPoint.Y : Path[i].FirstEndPoint.X;
            Intervals[i - 1] = new zaldaNia.Layout.Router.Interval(position, position);
          }
        }
      }

      public bool IsDiagonal(int i)
      {
        return Sides[i] == Side.bottom || Sides[i] == Side.left;
      }

      internal EdgeCellRoute CreateAccessInfo(PathSearchConfiguration configuration)
      {
        // Rebuilds the path as axis-parallel segments starting at Path[0].FirstEndPoint. Each
        // weight records how far a new corner sits from where the original segment started.
        IList<double> weights = new List<double>(Path.Length);

        IList<LineSegment> segments = new List<LineSegment>(Path.Length);

        PointD last = Path[0].FirstEndPoint;
        for (int i = 1; i < Path.Length; i++)
        {
          PointD newEnd = Path[i].FirstEndPoint;
          Side side = Sides[i];
          switch (side)
          {
            case Side.top:
              // A horizontal segment is replaced by a vertical step at the current x, weighted by
              // the x offset. For example, last (10,0) and a segment starting at (12,20) give
              // (10,0) to (10,20) with weight 2. The step is skipped when a diagonal turns from
              // vertical into this segment, since that diagonal's step already covered it.
              if (!IsDiagonal(i - 1) || Sides[i - 2] != Side.right)
              {
                double x = last.X;
                PointD newAccessEnd = new PointD(x, newEnd.Y);
                segments.Add(new LineSegment(last, newAccessEnd));
                weights.Add(Math.Abs(last.X - newEnd.X));
                last = newAccessEnd;
              }
              continue;
            case Side.right:
              // Mirrors the horizontal case with the axes swapped.
              if (!IsDiagonal(i - 1) || Sides[i - 2] != Side.top)
              {
                double y = last.Y;
                PointD newExitEnd = new PointD(newEnd.X, y);
                segments.Add(new LineSegment(last, newExitEnd));
                weights.Add(Math.Abs(last.Y - newEnd.Y));
                last = newExitEnd;
              }
              continue;
          }

          // A diagonal becomes a step along the preceding segment's axis to the interval's centre,
          // which subgroups share after UpdateInterval.
          double position = Intervals[i].Center;
          bool horizontal = Sides[i - 1] == Side.top;
          PointD newEnd_ = horizontal ? new PointD(position, last.Y) : new PointD(last.X, position);
          segments.Add(new LineSegment(last, newEnd_));

          double weight = horizontal ? position - newEnd.X : position - newEnd.Y;
          weights.Add(Math.Abs(weight));
          last = newEnd_;
        }
        // The final segment connects the last corner to the original end of the path.
        segments.Add(new LineSegment(last, Path[Path.Length - 1].SecondEndPoint));

        LineSegment[] result = segments.ToArray();
        return new EdgeCellRoute(MergedEdge, result, weights, configuration);
      }
    }
  }
}
