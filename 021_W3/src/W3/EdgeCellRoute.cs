/*
 * Builds and adjusts one edge's orthogonal route as an ordered array of EdgeSegmentCell segments,
 * each made of per-cell EdgeCellSegment pieces over the router partition. There are three ways to
 * build it: from given line segments, from the edge's current points, or from a path search
 * result. The search-result path turns each cell entrance into an EdgeCellInfo, flattens their
 * pieces, groups the pieces by segment index, and then narrows segment location ranges near the
 * end nodes and fixed port groups. SetSegmentRange keeps the cell info intervals in step with
 * segment ranges. Once every segment has a location, source point, bend points and target point
 * give the polyline.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Holds the segment array, the flat piece list and the per-bend cell arrays for one routed edge.
  /// Segment indices match positions in pathSegments.
  /// </summary>
  sealed class EdgeCellRoute
  {
    /// <summary>
    /// Shared tolerance for orthogonality, containment and location checks. The literals 2e-06 and
    /// 3e-06 used below are two and three times this value.
    /// </summary>
    private const double Epsilon = 1e-06;

    /// <summary>
    /// The search result. It is passed in by the search-result constructor, or rebuilt from the
    /// pieces in InitializeSegments.
    /// </summary>
    internal PathSearchResult wW8D;
    private readonly zaldaNia.Layout.Router.PathSearchConfiguration configuration;
    /// <summary>
    /// Indexed by segment index. CreateSegments replaces the whole array, and OW83 grows it by two.
    /// </summary>
    private EdgeSegmentCell[] pathSegments;
    /// <summary>
    /// Filled by HWxz in the search-result constructor and read by PW82. It stays empty for the
    /// other constructors.
    /// </summary>
    private readonly Myk<CellEntrance, EdgeCellInfo> cellInfos;

    /// <summary>
    /// These three arrays hold one slot per bend (segment count minus one) and are filled at the
    /// end of CreateSegments.
    /// </summary>
    internal PartitionCell[] zW8j;
    internal PartitionCell[] AW8w;
    internal PartitionCell[] iW8J;

    /// <summary>
    /// Either taken from the caller or filled by OrthogonalPathHelper.Orthogonalize for octilinear
    /// edges.
    /// </summary>
    internal IList<double> DW8T;

    /// <summary>
    /// Both port locations stay null until fW88 or dW8r is called. While null, GetSourcePoint and
    /// GetTargetPoint derive the end points from node bounds.
    /// </summary>
    private PointD? sourcePortLocation;
    private PointD? targetPortLocation;
    /// <summary>
    /// Flat list of per-cell pieces in segment-index order. CreateSegments groups it into
    /// pathSegments.
    /// </summary>
    internal List<EdgeCellSegment> MW8n;
    internal List<IPoint> cW8H;

    private static readonly EdgeCellInfo[] NoEdgeCellInfos = new EdgeCellInfo[0];
    /// <summary>
    /// True for both constructors that start from existing geometry, and false for the constructor
    /// that starts from a path search result. OW81 exposes it.
    /// </summary>
    private readonly bool fixedPath;
    private readonly Edge routedEdge;
    /// <summary>
    /// Shared empty array when no search result is used, so loops over IW8e() run zero times.
    /// </summary>
    private readonly EdgeCellInfo[] edgeCellInfos;

    /// <summary>
    /// Uses the given segments as they are. InitializeSegments cuts them at cell borders and pins
    /// every resulting segment to its location.
    /// </summary>
    internal EdgeCellRoute(Edge edge, LineSegment[] segments, IList<double> distances, PathSearchConfiguration searchConfiguration)
    {
      cellInfos = new Myk<CellEntrance, EdgeCellInfo>();
      configuration = searchConfiguration;
      routedEdge = edge;
      fixedPath = true;
      edgeCellInfos = NoEdgeCellInfos;
      this.DW8T = distances;
      InitializeSegments(segments, searchConfiguration);
    }

    /// <summary>
    /// Builds the route from the edge's own points. Octilinear edges are orthogonalized first and
    /// go through InitializeSegments. Other edges build pathSegments directly from their orthogonal
    /// segments, so MW8n, wW8D, the bend cell arrays and DW8T stay unset on that branch.
    /// </summary>
    internal EdgeCellRoute(Edge edge, PathSearchConfiguration searchConfiguration)
    {
      cellInfos = new Myk<CellEntrance, EdgeCellInfo>();
      configuration = searchConfiguration;
      routedEdge = edge;
      fixedPath = true;
      edgeCellInfos = NoEdgeCellInfos;
      LayoutGraph graph = searchConfiguration.Graph;
      if (zaldaNia.Layout.Router.EdgeRouter.IsOctilinearEdge(edge, graph))
      {
        DW8T = new List<double>();
        // Orthogonalize also writes into DW8T, which is why the list is created first.
        var points = OrthogonalPathHelper.Orthogonalize(edge, Epsilon, Epsilon, DW8T);
        InitializeSegments(GraphPathHelpers.GetSegments(points).ToArray(), searchConfiguration);
      }
      else
      {
        IList<LineSegment> list = new List<LineSegment>();
        foreach (var segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
        {
          // Diagonal segments and segments no longer than Epsilon are dropped, so the index i
          // below counts only kept segments.
          if (OrthogonalPathHelper.IsOrthogonal(segment, Epsilon) && segment.Length() > Epsilon)
          {
            list.Add(segment);
          }
        }

        pathSegments = new EdgeSegmentCell[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
          pathSegments[i] = new EdgeSegmentCell(edge, i, list[i]); 
        }
      }
    }

    /// <summary>
    /// Order matters here. Cell infos must exist before their pieces are flattened, and
    /// pathSegments must exist before the two Restrict steps read segment ranges.
    /// </summary>
    public EdgeCellRoute(Edge edge, PathSearchResult cellPath, PathSearchConfiguration searchConfiguration)
    {
      cellInfos = new Myk<CellEntrance, EdgeCellInfo>();
      configuration = searchConfiguration;
      routedEdge = edge;
      wW8D = cellPath;
      fixedPath = false;

      var requests = vWxp();
      // Also fills the cellInfos map that PW82 reads.
      edgeCellInfos = HWxz(cellPath, requests, searchConfiguration.GetPortCandidateInfo(edge), cellInfos);

      MW8n = CreateSegmentInfos(IW8e());

      CreateSegments(MW8n);
      // The end-node restriction runs before the fixed-group corridor clamp. The corridor clamp
      // then works on the already narrowed ranges.
      RestrictSegmentsNearEndNodes(pathSegments);
      RestrictToFixedGroupCorridor(pathSegments);
    }

    /// <summary>
    /// Cuts each fixed line into one EdgeCellSegment per cell it crosses. Zero-length lines are skipped, but
    /// the line index i only counts lines that are kept.
    /// </summary>
    void InitializeSegments(LineSegment[] segments, PathSearchConfiguration searchConfiguration)
    {
      MW8n = new List<EdgeCellSegment>();

      ObstacleRouterPartition cells = searchConfiguration.GetRouterPartition();
      // Segment index for the pieces. It advances once per kept line, so skipped zero-length lines
      // leave no gap.
      int i = 0;
      foreach (LineSegment line in segments)
      {
        if (line.Length() == 0)
        {
          continue;
        }

        // A null lastCell marks the first piece of a line. FindCell then searches the whole
        // partition, and the split probes backwards from the start point.
        PartitionCell lastCell = null;
        LineSegment remainingPath = line;

        Direction lineDir = GetDirection(remainingPath);
        while (remainingPath != null)
        {
          bool nullCell = lastCell == null;
          // Reuses the previous cell while the remaining path still starts inside it. Otherwise it
          // moves to a neighbour.
          lastCell = FindCell(remainingPath, cells, lastCell, lineDir);
          LineSegment[] splitSegments = SplitAtCellBorder(remainingPath, lastCell, lineDir, nullCell);
          double fixedLocation, locs, locs2;
          zaldaNia.Layout.Router.Interval range;
          if (OrthogonalPathHelper.IsHorizontal(remainingPath, Epsilon))
          {
            fixedLocation = remainingPath.FirstEndPoint.Y;
            locs2 = splitSegments[0].FirstEndPoint.X;
            locs = splitSegments[0].SecondEndPoint.X;
            range = new zaldaNia.Layout.Router.Interval(locs2, locs);
          }
          else
          {
            fixedLocation = remainingPath.FirstEndPoint.X;
            locs2 = splitSegments[0].FirstEndPoint.Y;
            locs = splitSegments[0].SecondEndPoint.Y;
            range = new zaldaNia.Layout.Router.Interval(locs2, locs);
          }
          // Zero-size pieces are dropped, except the first piece of each line. This way every kept
          // line yields at least one piece, which CreateSegments needs to avoid index gaps.
          if (range.Size > 0 || nullCell)
          {
            // The location interval is the single value fixedLocation, and the same range serves
            // as both minimum and maximum extension.
            EdgeCellSegment segmentInfo = new EdgeCellSegment(XW8u(), i, lineDir, new zaldaNia.Layout.Router.Interval(fixedLocation, fixedLocation), range, range, lastCell);

            segmentInfo.SetLocation(fixedLocation);
            MW8n.Add(segmentInfo);
          }
          // A null second part means the line ended inside this cell, which ends the loop.
          remainingPath = splitSegments[1];
        }
        i++;
      }
      CreateSegments(MW8n);

      // Each segment takes the location of its first piece and is marked. This is what lets
      // GetBendPoints later treat it as fixed.
      for (int i1 = 0; i1 < gW85(); i1++)
      {
        var segmentInfo = pathSegments[i1].GetBorder(0);
        pathSegments[i1].SetLocation(segmentInfo.GetLocation());
        pathSegments[i1].SetMarked(true);
      }
      // Wraps the pieces into a result for this edge, so fixed routes carry a search result like
      // searched ones.
      wW8D = new PathSearchResult(XW8u(), MW8n);
    }

    /// <summary>
    /// Collapses each segment's range to its current location. It also pushes that range once to
    /// the segment's bundle and to the bundle representative, then lets every cell info adjust to
    /// the resulting shape.
    /// </summary>
    internal void cWxV()
    {
      // Enforce common range on dependent segments.
      HashSet<SegmentBundle> processedGroups = new HashSet<SegmentBundle>();
      for (int i = 0; i < pathSegments.Length; i++)
      {
        EdgeSegmentCell segment = pathSegments[i];

        double fixedLocation = segment.GetLocation();
        zaldaNia.Layout.Router.Interval range = new zaldaNia.Layout.Router.Interval(fixedLocation, fixedLocation);
        SetSegmentRange(segment, range);

        SegmentBundle group = segment.GetAdjustmentInfo();
        // HashSet.Add returns false for a bundle already seen, so a bundle shared by several
        // segments is updated only by its first segment.
        if (group == null || !processedGroups.Add(group))
        {
          continue;
        }

        group.UpdateInterval(range);
        SetSegmentRange(group.GetRepresentative(), range);
      }

      for (int i = 0; i < IW8e().Length; i++)
      {
        IW8e()[i].AdjustToShape(this);
      }
    }

    /// <summary>
    /// Asks the layout data provider each time it is called. GetFixedGroups and
    /// RestrictToFixedGroupCorridor read its sub-requests.
    /// </summary>
    internal oWPy vWxp()
    {
      return configuration.GetLayoutDataProvider().GetRouteProcess(XW8u(), configuration.GetRouterPartition());
    }

    /// <summary>
    /// Walks the entrances from last to first. At each step cellEntrance and prevSpareEnterInterval
    /// therefore describe the next entrance in path order, and its enter interval becomes this
    /// cell's exit interval. For entrances 0, 1 and 2: entrance 2 has no exit, entrance 1 exits
    /// through entrance 2's interval, and entrance 0 exits through entrance 1's interval.
    /// </summary>
    internal static EdgeCellInfo[] HWxz(PathSearchResult result, object requests, EdgePortCandidateAssignment portCandidates, Myk<CellEntrance, EdgeCellInfo> cellInfoMap)
    {
      if (result.CellEntranceCount == 0)
      {
        return NoEdgeCellInfos;
      }
      EdgeCellInfo[] infos = new EdgeCellInfo[result.CellEntranceCount];
      CellEntrance cellEntrance = null;
      OrthogonalInterval prevSpareEnterInterval = null;
      for (int i = result.CellEntranceCount - 1; i >= 0; i--)
      {
        CellEntrance entrance = result.GetEntrance(i);
        PartitionCell cell = entrance.Cell;
        OrthogonalInterval enterInterval = entrance.EnterInterval;
        // The first cell has no enter interval, so its info gets only an exit interval and exit
        // direction.
        if (i == 0 && enterInterval == null)
        {
          EdgeCellInfo info = new EdgeCellInfo(requests, cell, null, prevSpareEnterInterval, null, cellEntrance?.EnterDirection, 0)
          {
            reachedEntrance = entrance.Reached
          };
          infos[i] = info;
          if (cellInfoMap != null)
          {
            cellInfoMap[entrance] = info;
          }
        }
        else
        {
          if (cellEntrance != null)
          {
            var enterDirection = entrance.EnterDirection;
            var previousEnterDirection = cellEntrance.EnterDirection;
            // When both borders are crossed in the same direction and overlap, the enter interval
            // is narrowed to the overlap with the following entrance.
            if (enterDirection == previousEnterDirection && enterInterval.Intersects(prevSpareEnterInterval, 0))
            {
              enterInterval = OrthogonalInterval.CalculateIntersection(prevSpareEnterInterval, entrance.EnterInterval);
            }
            EdgeCellInfo info = new EdgeCellInfo(requests, cell, enterInterval, prevSpareEnterInterval, enterDirection, previousEnterDirection, 0)
            {
              reachedEntrance = entrance.Reached
            };
            infos[i] = info;
            if (cellInfoMap != null)
            {
              cellInfoMap[entrance] = info;
            }
          }
          else
          {
            // This is the last entrance in path order, so there is no exit. A matched port
            // candidate replaces the enter interval with a single point.
            if (portCandidates != null)
            {
              IList<PortCandidateMatcher.CandidateMatch> candidates = portCandidates.bWq3(portCandidates.WWq1(result, false));
              if (!CollectionUtil.IsNullOrEmpty(candidates))
              {
                var enterDir = entrance.EnterDirection.Value;
                bool isVerticalEntrance = KPz.wO7(enterDir);

                PortCandidateMatcher.CandidateMatch first = candidates[0];
                // Uses the node candidate when it is concrete, and otherwise falls back to the edge candidate.
                LayoutPortCandidate candidate = first.NodeCandidate?.IsConcrete == true ? first.NodeCandidate : first.EdgeCandidate;
                PointD point = portCandidates.vWqr(candidate, false);

                // isVerticalEntrance picks X, and otherwise Y, as the coordinate along the border.
                // The border's own location stays the original interval's location.
                double start = isVerticalEntrance ? point.X : point.Y;
                double end = enterInterval.Location;
                enterInterval = new OrthogonalInterval(start, start, end, !isVerticalEntrance);
              }
            }
            EdgeCellInfo info = new EdgeCellInfo(requests, cell, enterInterval, null, entrance.EnterDirection, null, 0)
            {
              reachedEntrance = entrance.Reached
            };
            infos[i] = info;
            if (cellInfoMap != null)
            {
              cellInfoMap[entrance] = info;
            }
          }
        }

        // The possibly narrowed interval is what the entrance before this one sees as its exit
        // interval.
        prevSpareEnterInterval = enterInterval;
        cellEntrance = entrance;
      }
      return infos;
    }

    /// <summary>
    /// Chains segment indices through the cells. Each info's EnterSegmentIndex is set to the
    /// previous info's ExitSegmentIndex (0 for the first) before its pieces are read. Every piece
    /// is marked with its cell's reachedEntrance.
    /// </summary>
    List<EdgeCellSegment> CreateSegmentInfos(EdgeCellInfo[] cellInfoArray){
      int segmentIndex = 0;
      List<EdgeCellSegment> list = new List<EdgeCellSegment>();
      for (int j = 0; j < cellInfoArray.Length; j++)
      {
        EdgeCellInfo cellInfo = cellInfoArray[j];
        cellInfo.EnterSegmentIndex = segmentIndex;
        foreach (EdgeCellSegment segmentInfo in cellInfo.GetSegments())
        {
          list.Add(segmentInfo);
          segmentInfo.Marked = cellInfo.reachedEntrance;
        }
        segmentIndex = cellInfo.ExitSegmentIndex;
      }
      return list;
    }

    /// <summary>
    /// Groups consecutive EdgeCellSegment entries that share a segment index into one EdgeSegmentCell. Their min ranges
    /// and max ranges are merged by union. The input must be ordered by segment index, with indices
    /// starting at 0 and never skipping.
    /// </summary>
    void CreateSegments(List<EdgeCellSegment> segmentInfos)
    {
      if (CollectionOps.IsNullOrEmpty(segmentInfos))
      {
        pathSegments = new EdgeSegmentCell[0];
        return;
      }
      // The segment count comes from the last piece's index. For pieces with indices 0, 0, 1, 2, 2
      // this gives three segments and two bend slots.
      EdgeSegmentCell[] result = new EdgeSegmentCell[segmentInfos[segmentInfos.Count - 1].GetSegmentIndex() + 1];
      zW8j = new PartitionCell[result.Length - 1];
      AW8w = new PartitionCell[result.Length - 1];
      iW8J = new PartitionCell[result.Length - 1];
      Direction? previousDirection = null;
      int fromIndex = -1;
      EdgeCellSegment prevSegInfo = null;
      zaldaNia.Layout.Router.Interval currMinRange = null;
      zaldaNia.Layout.Router.Interval currMaxRange = null;
      List<EdgeCellSegment> list = new List<EdgeCellSegment>();
      for (int k = 0; k < segmentInfos.Count; k++)
      {
        EdgeCellSegment segmentInfo = segmentInfos[k];
        // A new index closes the group collected so far. fromIndex starts at -1, so the first
        // piece (index 0) opens group 0 without closing anything.
        if (fromIndex != segmentInfo.GetSegmentIndex())
        {
          if (prevSegInfo != null)
          {
            Direction direction = segmentInfo.GetDirection();
            // Direction and location range of the closed group come from its first piece. The min
            // and max ranges are the unions gathered over all its pieces.
            EdgeSegmentCell segment = new EdgeSegmentCell(XW8u(), fromIndex, prevSegInfo.GetDirection(), prevSegInfo.GetLocationRange(), currMinRange, currMaxRange, list);
            list = new List<EdgeCellSegment>();
            result[fromIndex] = segment;
            // previousDirection still holds the direction of the segment before the one just
            // closed. When it equals KPz.MO2 of the next group's direction, the closed segment
            // gets an alignment: SW5K after Down or Right, otherwise WW5b.
            if (previousDirection.HasValue)
            {
              if (KPz.MO2(direction) == previousDirection.Value)
              {
                if (previousDirection == Direction.Down || previousDirection == Direction.Right)
                {
                  segment.SetAuxiliaryInfo(CellAlignment.SW5K);
                }
                else
                {
                  segment.SetAuxiliaryInfo(CellAlignment.WW5b);
                }
              }
            }

            previousDirection = prevSegInfo.GetDirection();
          }
          prevSegInfo = segmentInfo;
          currMaxRange = segmentInfo.GetMaxExtension();
          currMinRange = segmentInfo.GetMinExtension();
          // This assumes indices rise by exactly one. A skipped index would leave a null slot in
          // result.
          ++fromIndex;
        }
        else
        {
          // A null min extension leaves the running min range unchanged. The first non-null one
          // starts it.
          currMinRange = segmentInfo.GetMinExtension() == null ? currMinRange : (currMinRange == null ? segmentInfo.GetMinExtension() : zaldaNia.Layout.Router.Interval.CalculateUnion(currMinRange, segmentInfo.GetMinExtension()));
          currMaxRange = zaldaNia.Layout.Router.Interval.CalculateUnion(currMaxRange, segmentInfo.GetMaxExtension());
        }

        list.Add(segmentInfo);
      }

      // The loop never closes the last group, so it is stored here at the final index.
      if (prevSegInfo != null)
      {
        result[result.Length - 1] = new EdgeSegmentCell(XW8u(), result.Length - 1, prevSegInfo.GetDirection(), prevSegInfo.GetLocationRange(), currMinRange, currMaxRange, list);
      }

      // For each bend m, zW8j holds the first cell of the following segment. iW8J or AW8w gets the
      // neighbouring cell on either side of the bend, depending on IsVertical of that info.
      for (int m = 0; m < result.Length - 1; m++)
      {
        EdgeSegmentCell segment = result[m];
        EdgeSegmentCell nextSegment = result[m + 1];
        PartitionCell beforeCell = nextSegment.GetBorder(0).GetCell();
        zW8j[m] = beforeCell;
        // The second-to-last piece of segment m and the second piece of segment m+1 flank the
        // bend. If both exist with the same orientation, the one from m+1 overwrites the other.
        if (segment.GetBorderCount() > 1)
        {
          EdgeCellSegment info = segment.GetBorder(segment.GetBorderCount() - 2);
          if (info.IsVertical())
          {
            iW8J[m] = info.GetCell();
          }
          else
          {
            AW8w[m] = info.GetCell();
          }
        }

        if (nextSegment.GetBorderCount() > 1)
        {
          EdgeCellSegment info = nextSegment.GetBorder(1);
          if (info.IsVertical())
          {
            iW8J[m] = info.GetCell();
          }
          else
          {
            AW8w[m] = info.GetCell();
          }
        }
      }

      pathSegments = result;
    }

    public Edge XW8u()
    {
      return routedEdge;
    }

    public EdgeCellInfo[] IW8e()
    {
      return edgeCellInfos;
    }

    /// <summary>
    /// Looks up the info recorded for an entrance by HWxz. This is only populated for routes built
    /// from a search result.
    /// </summary>
    public EdgeCellInfo PW82(CellEntrance cellEntrance)
    {
      EdgeCellInfo value = cellInfos[cellEntrance];
      return value;
    }

    public EdgeSegmentCell GetSegmentCell(int index)
    {
      // Returns null past the end, so GetNextSegmentCell yields null for the last segment.
      if (index >= pathSegments.Length)
      {
        return null;
      }
      return pathSegments[index];
    }

    public EdgeSegmentCell GetPreviousSegmentCell(EdgeSegmentCell segment)
    {
      // The first segment has no predecessor.
      if (segment.GetSegmentIndex() <= 0)
      {
        return null;
      }
      return GetSegmentCell(segment.GetSegmentIndex() - 1);
    }

    public EdgeSegmentCell GetNextSegmentCell(EdgeSegmentCell segment)
    {
      return GetSegmentCell(segment.GetSegmentIndex() + 1);
    }

    public int gW85()
    {
      return pathSegments.Length;
    }

    public override string ToString()
    {
      // Appends only segment directions, one after another with no separator.
      StringBuilder stringBuilder = new StringBuilder();
      for (int i = 0; i < pathSegments.Length; i++)
      {
        stringBuilder.Append(pathSegments[i].GetDirection());
      }
      return stringBuilder.ToString();
    }

    public PointD? wW8x()
    {
      return this.sourcePortLocation;
    }

    /// <summary>
    /// Pins the first segment to the source port. The stored location and the pre-fixed flag are
    /// set before the check, so they remain set even when the method throws.
    /// </summary>
    public void fW88(PointD? location)
    {
      this.sourcePortLocation = location;
      EdgeSegmentCell firstSegment = this.pathSegments[0];
      firstSegment.SetPreFixed(true);
      if (firstSegment.IsFixed())
      {
        // A vertical segment's location is an X coordinate and a horizontal one's is a Y
        // coordinate. The port must match it within Epsilon.
        if (firstSegment.IsVertical() && System.Math.Abs(firstSegment.GetLocation() - location.Value.X) > Epsilon || !firstSegment.IsVertical() && System.Math.Abs(firstSegment.GetLocation() - location.Value.Y) > Epsilon)
        {
          throw new ArgumentException("Port location (" + location.Value.X + ", " + location.Value.Y + ") contradict the fixed location " + firstSegment.GetLocation() + " of the first segment");
        }
      }
      else
      {
        firstSegment.SetLocation(firstSegment.IsVertical() ? location.Value.X : location.Value.Y);
      }
    }

    public PointD? VW8O()
    {
      return this.targetPortLocation;
    }

    /// <summary>
    /// Same as fW88, but for the last segment and the target port.
    /// </summary>
    public void dW8r(PointD? location)
    {
      this.targetPortLocation = location;
      EdgeSegmentCell lastSegment = this.pathSegments[this.gW85() - 1];
      lastSegment.SetPreFixed(true);
      if (lastSegment.IsFixed())
      {
        if (lastSegment.IsVertical() && System.Math.Abs(lastSegment.GetLocation() - location.Value.X) > Epsilon || !lastSegment.IsVertical() && System.Math.Abs(lastSegment.GetLocation() - location.Value.Y) > Epsilon)
        {
          throw new ArgumentException("Port location (" + location.Value.X + ", " + location.Value.Y + ") contradict the fixed location " + lastSegment.GetLocation() + " of the last segment");
        }
      }
      else
      {
        lastSegment.SetLocation(lastSegment.IsVertical() ? location.Value.X : location.Value.Y);
      }
    }

    /// <summary>
    /// Without a port location, the point is put on the source node's side facing the first
    /// segment's direction, at the segment's location. For example, a Down segment with no fixed
    /// group starts on the bottom side. flag is set when the source is the fixed group's node, and
    /// it reverses the side.
    /// </summary>
    private PointD GetSourcePoint()
    {
      if (sourcePortLocation.HasValue)
      {
        return sourcePortLocation.Value;
      }
      RectD bounds = routedEdge.Source.Layout.Bounds;
      EdgeSegmentCell firstSegment = pathSegments[0];
      FixedPortGroupNode fixedGroup = GetFixedGroups()[0];
      bool flag = fixedGroup != null && fixedGroup.fWuZ() == routedEdge.Source;
      Direction direction = firstSegment.GetDirection();
      if ((Direction.Down == direction && !flag) || (Direction.Up == direction && flag))
      {
        return new PointD(firstSegment.GetLocation(), bounds.Y + bounds.Height);
      }

      if ((Direction.Up == direction && !flag) || (Direction.Down == direction && flag))
      {
        return new PointD(firstSegment.GetLocation(), bounds.Y);
      }

      if ((Direction.Left == direction && !flag) || (Direction.Right == direction && flag))
      {
        return new PointD(bounds.X, firstSegment.GetLocation());
      }

      // Right without a fixed group, or Left with one, ends up on the right side.
      return new PointD(bounds.X + bounds.Width, firstSegment.GetLocation());
    }

    /// <summary>
    /// Mirror of GetSourcePoint. A Down last segment without a fixed group enters from above, so
    /// the point lies on the target's top side.
    /// </summary>
    private PointD GetTargetPoint()
    {
      if (targetPortLocation.HasValue)
      {
        return targetPortLocation.Value;
      }
      RectD bounds = routedEdge.Target.Layout.Bounds;
      EdgeSegmentCell lastSegment = pathSegments[pathSegments.Length - 1];
      FixedPortGroupNode fixedGroup = GetFixedGroups()[1];
      bool flag = fixedGroup != null && fixedGroup.fWuZ() == routedEdge.Target;
      Direction direction = lastSegment.GetDirection();
      if ((Direction.Down == direction && !flag) || (Direction.Up == direction && flag))
      {
        return new PointD(lastSegment.GetLocation(), bounds.Y);
      }

      if ((Direction.Up == direction && !flag) || (Direction.Down == direction && flag))
      {
        return new PointD(lastSegment.GetLocation(), bounds.Y + bounds.Height);
      }

      if ((Direction.Left == direction && !flag) || (Direction.Right == direction && flag))
      {
        return new PointD(bounds.X + bounds.Width, lastSegment.GetLocation());
      }

      return new PointD(bounds.X, lastSegment.GetLocation());
    }

    /// <summary>
    /// Turns the polyline into line segments. n segments give n-1 bends plus two end points, so n+1
    /// points fill the n slots exactly.
    /// </summary>
    public LineSegment[] zW8L()
    {
      LineSegment[] result = new LineSegment[gW85()];
      PointD? previousPoint = null;
      int index = 0;
      foreach (PointD point in YW8m())
      {
        if (previousPoint.HasValue)
        {
          result[index++] = new LineSegment(previousPoint.Value, point);
        }
        previousPoint = point;
      }
      return result;
    }

    public YList<PointD> YW8m()
    {
      YList<PointD> points = new YList<PointD> { GetSourcePoint() };
      points.Splice(GetBendPoints());
      points.Add(GetTargetPoint());
      return points;
    }

    /// <summary>
    /// Requires every segment to be fixed. Each segment after the first replaces one coordinate, X
    /// for vertical and Y for horizontal. For a horizontal first segment at 10 followed by a
    /// vertical one at 50, the bend is (50, 10); the placeholder x = 10 is overwritten because
    /// orientations alternate.
    /// </summary>
    private YList<PointD> GetBendPoints()
    {
      YList<PointD> bends = new YList<PointD>();
      // A single segment has no bends, so no fixed locations are needed.
      if (pathSegments.Length <= 1)
      {
        return bends;
      }
      if (!AllSegmentsFixed())
      {
        throw new Exception("found segments without fixed locations!");
      }
      EdgeSegmentCell firstSegment = pathSegments[0];
      double x = firstSegment.GetLocation();
      double y = firstSegment.GetLocation();
      for (int i = 1; i < pathSegments.Length; i++)
      {
        EdgeSegmentCell segment = pathSegments[i];
        if (segment.IsVertical())
        {
          x = segment.GetLocation();
        }
        else
        {
          y = segment.GetLocation();
        }
        bends.Add(new PointD(x, y));
      }
      return bends;
    }

    private bool AllSegmentsFixed()
    {
      for (int i = 0; i < pathSegments.Length; i++)
      {
        if (!pathSegments[i].IsFixed())
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Inserts two segments at the smaller of their indices, in index order. Old segments from
    /// there on move two places up and are renumbered. For three segments with insertIndex 1, the
    /// order becomes old0, inserted, inserted, old1 (now 3), old2 (now 4). The inserted segments
    /// keep their own indices.
    /// </summary>
    internal void OW83(EdgeSegmentCell first, EdgeSegmentCell second)
    {
      bool firstBefore = first.GetSegmentIndex() < second.GetSegmentIndex();
      int insertIndex = firstBefore ? first.GetSegmentIndex() : second.GetSegmentIndex();
      EdgeSegmentCell[] result = new EdgeSegmentCell[pathSegments.Length + 2];
      for (int i = 0; i < insertIndex; i++)
      {
        result[i] = pathSegments[i];
      }
      result[insertIndex] = firstBefore ? first : second;
      result[insertIndex + 1] = firstBefore ? second : first;
      for (int i = insertIndex; i < pathSegments.Length; i++)
      {
        EdgeSegmentCell segment = pathSegments[i];
        segment.SetSegmentIndex(i + 2);
        result[i + 2] = segment;
      }
      pathSegments = result;
    }

    /// <summary>
    /// Reads the edge's intermediate routing points from the layout data provider's descriptor.
    /// </summary>
    internal IEnumerable<IPoint> nW8Y()
    {
      return configuration.GetLayoutDataProvider().GetEdgeDescriptor(XW8u()).IntermediateRoutingPoints;
    }

    /// <summary>
    /// Probes a point 2·Epsilon from the segment's start: backwards when there is no current cell,
    /// forwards otherwise. Segments of at most 3·Epsilon use their end point instead.
    /// </summary>
    static PartitionCell FindCell(LineSegment seg, ObstacleRouterPartition cells, PartitionCell curCell, Direction curDirection)
    {
      double x, y;
      double length = GetSegmentLength(seg);
      int sign = curCell == null ? -1 : 1;
      if (length > 3e-06)
      {
        x = seg.FirstEndPoint.X + sign * ((seg.SecondEndPoint.X - seg.FirstEndPoint.X) / length) * Epsilon * 2;
        y = seg.FirstEndPoint.Y + sign * ((seg.SecondEndPoint.Y - seg.FirstEndPoint.Y) / length) * Epsilon * 2;
      }
      else
      {
        x = seg.SecondEndPoint.X;
        y = seg.SecondEndPoint.Y;
      }

      IList<PartitionCell> list;
      if (curCell != null)
      {
        RectD bounds = curCell.Bounds;
        // The current cell is kept while its bounds, widened by Epsilon, contain the probe.
        if (RectangleOps.Contains(bounds.X - Epsilon, bounds.Y - Epsilon, bounds.Width + 2e-06, bounds.Height + 2e-06, x, y))
        {
          return curCell;
        }
      }
      
      if (curCell == null)
      {
        RectD rectangle = new RectD(x - Epsilon, y - Epsilon, 2e-06, 2e-06);
        list = cells.GetIntersectingCells(rectangle);
      }
      else
      {
        // Among neighbours that contain the probe, one lying in the segment's direction from the
        // current cell goes to the front, so list[0] prefers it.
        IList<PartitionCell> neighbors = cells.GetNeighbors(curCell);
        list = new YList<PartitionCell>();
        foreach (PartitionCell cell in neighbors)
        {
          RectD bounds = cell.Bounds;
          if (RectangleOps.Contains(bounds.X - Epsilon, bounds.Y - Epsilon, bounds.Width + 2e-06, bounds.Height + 2e-06, x, y))
          {
            if (curDirection.Equals(PathSearchEngine.GetDirection(curCell, cell)))
            {
              ((YList<PartitionCell>)list).AddFirst(cell);
            } 
            else
            {
              list.Add(cell);
            }
          }
        }
      }

      if (CollectionUtil.IsNullOrEmpty(list))
      {
        // A probe outside every candidate cell is treated as a failure rather than returning null.
        throw new InvalidOperationException("Did not find a next cell for the line segment");
      }

      return list[0];
    }

    /// <summary>
    /// Near-axis segments measure along their axis, ignoring small drift on the other axis.
    /// </summary>
    static double GetSegmentLength(LineSegment seg)
    {
      if (OrthogonalPathHelper.IsHorizontal(seg, Epsilon))
      {
        return System.Math.Abs(seg.DeltaX);
      }
      if (OrthogonalPathHelper.IsVertical(seg, Epsilon))
      {
        return System.Math.Abs(seg.DeltaY);
      }
      return seg.Length();
    }

    /// <summary>
    /// Y grows downward here: a rising Y gives Down. The other axis may differ by less than
    /// Epsilon, and a zero-length segment matches no case and throws.
    /// </summary>
    static Direction GetDirection(LineSegment segment)
    {
      PointD firstEndPoint = segment.FirstEndPoint;
      PointD secondEndPoint = segment.SecondEndPoint;
      if (firstEndPoint.X < secondEndPoint.X && System.Math.Abs(firstEndPoint.Y - secondEndPoint.Y) < Epsilon)
      {
        return Direction.Right;
      }
      if (firstEndPoint.Y < secondEndPoint.Y && System.Math.Abs(firstEndPoint.X - secondEndPoint.X) < Epsilon)
      {
        return Direction.Down;
      }
      if (secondEndPoint.X < firstEndPoint.X && System.Math.Abs(firstEndPoint.Y - secondEndPoint.Y) < Epsilon)
      {
        return Direction.Left;
      }
      if (secondEndPoint.Y < firstEndPoint.Y && System.Math.Abs(firstEndPoint.X - secondEndPoint.X) < Epsilon)
      {
        return Direction.Up;
      }
      throw new System.ArgumentException("Segment isn't orthogonal");
    }

    /// <summary>
    /// Returns the part inside the cell and the remainder. The remainder is null when the end point
    /// lies within the cell's span along the travel axis. For example, a Right segment from (0,5)
    /// to (30,5) in a cell with MaxX 10 splits into (0,5)-(10,5) and (10,5)-(30,5).
    /// </summary>
    static LineSegment[] SplitAtCellBorder(LineSegment segment, PartitionCell cell, Direction dirEnter, bool nullCell)
    {
      RectD bounds = cell.Bounds;
      PointD firstEndPoint = segment.FirstEndPoint;
      PointD secondEndPoint = segment.SecondEndPoint;
      double x, y;
      double length = GetSegmentLength(segment);
      int sign = nullCell ? -1 : 1;
      if (length > 3e-06)
      {
        x = firstEndPoint.X + sign * ((secondEndPoint.X - firstEndPoint.X) / length) * Epsilon * 2;
        y = firstEndPoint.Y + sign * ((secondEndPoint.Y - firstEndPoint.Y) / length) * Epsilon * 2;
      }
      else
      {
        x = secondEndPoint.X;
        y = secondEndPoint.Y;
      }
      double inX = bounds.X;
      double width = bounds.Width;
      double inY = bounds.Y;
      double height = bounds.Height;
      // Uses the same probe as FindCell, so the segment must start in the cell FindCell returned.
      if (!RectangleOps.Contains(inX - Epsilon, inY - Epsilon, width + 2e-06, height + 2e-06, x, y))
      {
        throw new ArgumentException("LineSegment doesn't start in passed cell");
      }
      if ((KPz.YOg(dirEnter) && IsInRange(inX, inX + width, secondEndPoint.X)) ||
          (!KPz.YOg(dirEnter) && IsInRange(inY, inY + height, secondEndPoint.Y)))
      {
        return new LineSegment[] { segment, null };
      }
      else
      {
        PointD point;
        if (Direction.Right.Equals(dirEnter))
        {
          point = new PointD(cell.MaxX, firstEndPoint.Y);
        }
        else if (Direction.Left.Equals(dirEnter))
        {
          point = new PointD(cell.MinX, firstEndPoint.Y);
        }
        else if (Direction.Down.Equals(dirEnter))
        {
          point = new PointD(firstEndPoint.X, cell.MaxY);
        }
        else
        {
          point = new PointD(firstEndPoint.X, cell.MinY);
        }
        return new LineSegment[] { new LineSegment(firstEndPoint, point), new LineSegment(point, secondEndPoint) };
      }
    }

    static bool IsInRange(double min, double max, double val)
    {
      // Inclusive range test with Epsilon slack at both ends.
      return val + Epsilon >= min && val - Epsilon <= max;
    }

    public bool OW81()
    {
      return fixedPath;
    }

    /// <summary>
    /// Takes the first sub-request that carries a fixed group. Each segment that is not fixed has
    /// the parts of its range that cross the node's inner borders clamped. For a node at X 100 with
    /// width 60 and a margin of 5, a vertical range of [90,120] becomes [105,120]. The range is
    /// applied through aNie directly, so cell info intervals are not updated here.
    /// </summary>
    void RestrictToFixedGroupCorridor(EdgeSegmentCell[] fixedSegments)
    {
      FixedPortGroupNode fixedGroup = null;
      foreach (PathSearchRequest request in vWxp().GetSubRequests())
      {
        fixedGroup = request.GetMergeInfo();
        if (fixedGroup != null)
        {
          break;
        }
      }
      if (fixedGroup != null)
      {
        // The inset is at least 5, even when the router's minimum node distance is smaller.
        double num = System.Math.Max(5, configuration.EdgeRouter.MinimumNodeToEdgeDistance);
        RectD layout = fixedGroup.fWuZ().Layout.Bounds;
        double minWest = layout.X + num;
        double minEast = layout.X + layout.Width - num;
        double minNorth = layout.Y + num;
        double minSouth = layout.Y + layout.Height - num;

        for (int i = 0; i < fixedSegments.Length; i++)
        {
          EdgeSegmentCell segment = fixedSegments[i];
          if (segment.IsFixed())
          {
            continue;
          }

          zaldaNia.Layout.Router.Interval range = segment.GetLocationRange();
          double min = range.Minimum;
          double max = range.Maximum;
          bool rangeModified = false;
          if (segment.IsVertical())
          {
            // first check east-west corridor of fixed node center
            if (range.Minimum < minWest + Epsilon && range.Maximum >= minWest)
            {
              min = minWest;
              rangeModified = true;
            }
            if (range.Maximum > minEast - Epsilon && range.Minimum <= minEast)
            {
              max = minEast;
              rangeModified = true;
            }
          }
          else
          {
              // than north-south corridor
              if (range.Minimum < minNorth + Epsilon && range.Maximum >= minNorth)
              {
                min = minNorth;
                rangeModified = true;
              }
              if (range.Maximum > minSouth - Epsilon && range.Minimum <= minSouth)
              {
                max = minSouth;
                rangeModified = true;
              }
          }
          if (rangeModified)
          {
            segment.aNie(new zaldaNia.Layout.Router.Interval(min, max));
          }
        }
      } 
    }

    /// <summary>
    /// Restricts the second and the penultimate segments, which lie next to the first and last
    /// bends. With exactly two segments, the penultimate one is the first segment.
    /// </summary>
    private void RestrictSegmentsNearEndNodes(EdgeSegmentCell[] segments)
    {
      if (segments.Length <= 1)
      {
        return;
      }
      EdgeRouterEdgeDescriptor edgeDescriptor = configuration.EdgeRouter.GetEdgeDescriptor(XW8u());
      FixedPortGroupNode[] fixedGroups = GetFixedGroups();
      EdgeSegmentCell secondSegment = segments[1];
      // fixedGroups[0] belongs to the source and fixedGroups[1] to the target.
      RestrictSegmentNearNode(secondSegment, XW8u().Source, fixedGroups[0], edgeDescriptor.MinimumFirstSegmentLength);
      EdgeSegmentCell penultimateSegment = segments[segments.Length - 2];
      RestrictSegmentNearNode(penultimateSegment, XW8u().Target, fixedGroups[1], edgeDescriptor.MinimumLastSegmentLength);
    }

    /// <summary>
    /// For an ordinary node, the segment range is cut to one side of the node's extent widened by
    /// minLength and the margin. With node X from 100 to 160, minLength 10 and no margin, [50,130]
    /// becomes [50,90] and [120,200] becomes [170,200]. For the fixed group's node, the range is
    /// instead clamped inside the node shrunk by minLength.
    /// </summary>
    private void RestrictSegmentNearNode(EdgeSegmentCell segment, Node node, FixedPortGroupNode fixedGroup, double minLength)
    {
      RectD bounds = node.Layout.Bounds;
      InsetsD insets = NodeMarginSupport.GetMargins(configuration.Graph, node);
      if (
        (fixedGroup != null && node == fixedGroup.fWuZ()) == false)
      {

        zaldaNia.Layout.Router.Interval range;
        zaldaNia.Layout.Router.Interval fixedGroupRange;
        if (segment.IsVertical())
        {
          range = new zaldaNia.Layout.Router.Interval(bounds.X, bounds.X + bounds.Width);
          fixedGroupRange = new zaldaNia.Layout.Router.Interval(range.Minimum - minLength - insets.Left, range.Maximum + minLength + insets.Right);
        }
        else
        {
          range = new zaldaNia.Layout.Router.Interval(bounds.Y, bounds.Y + bounds.Height);
          fixedGroupRange = new zaldaNia.Layout.Router.Interval(range.Minimum - minLength - insets.Top, range.Maximum + minLength + insets.Bottom);
        }

        zaldaNia.Layout.Router.Interval segmentRange = segment.GetLocationRange();
        if (fixedGroupRange.Intersects(segmentRange, Epsilon))
        {
          // A range starting left of or above the node keeps its low side; any other overlapping
          // range keeps its high side.
          if (segmentRange.Minimum < range.Minimum + Epsilon)
          {
            double value = System.Math.Max(segmentRange.Minimum, fixedGroupRange.Minimum);
            SetSegmentRange(segment, new zaldaNia.Layout.Router.Interval(segmentRange.Minimum, value));
          }
          else
          {
            double value2 = System.Math.Min(fixedGroupRange.Maximum, segmentRange.Maximum);
            SetSegmentRange(segment, new zaldaNia.Layout.Router.Interval(value2, segmentRange.Maximum));
          }
        }
      }
      else
      {
        double x2, x3;
        if (segment.IsVertical())
        {
          x2 = bounds.X;
          x3 = bounds.X + bounds.Width;
        }
        else
        {
          x2 = bounds.Y;
          x3 = bounds.Y + bounds.Height;
        }

        zaldaNia.Layout.Router.Interval range2 = new zaldaNia.Layout.Router.Interval(x2 + minLength, x3 - minLength);
        zaldaNia.Layout.Router.Interval segmentRange = segment.GetLocationRange();
        double newMin = segmentRange.Minimum;
        double newMax = segmentRange.Maximum;
        bool flag = false;

        double num = range2.Minimum;
        if (segmentRange.Minimum < num + Epsilon && segmentRange.Maximum >= num)
        {
          newMin = num;
          flag = true;
        }
        double num2 = range2.Maximum;
        if (segmentRange.Maximum > num2 - Epsilon && segmentRange.Minimum <= num2)
        {
          newMax = num2;
          flag = true;
        }
        if (flag)
        {
          SetSegmentRange(segment, new zaldaNia.Layout.Router.Interval(newMin, newMax));
        }
      }
    }

    /// <summary>
    /// Sets the segment's range and copies it to every cell info whose enter or exit segment index
    /// equals this segment's index. This keeps cell borders consistent with the segment.
    /// </summary>
    void SetSegmentRange(EdgeSegmentCell segment, zaldaNia.Layout.Router.Interval range)
    {
      segment.aNie(range);
      if (this.IW8e() != null)
      {
        int segIndex = segment.GetSegmentIndex();
        for (int i = 0; i < this.IW8e().Length; i++)
        {
          EdgeCellInfo edgeCellInfo = this.IW8e()[i];
          if (edgeCellInfo.EnterSegmentIndex == segIndex)
          {
            edgeCellInfo.SetEnterIntervalRange(range);
          }
          if (edgeCellInfo.ExitSegmentIndex == segIndex)
          {
            edgeCellInfo.SetExitIntervalRange(range);
          }
        }
      }
    }

    /// <summary>
    /// Index 0 holds the fixed group of the first sub-request and index 1 that of the last. With a
    /// single sub-request both entries come from the same request.
    /// </summary>
    private FixedPortGroupNode[] GetFixedGroups()
    {
      IList<PathSearchRequest> list = vWxp().GetSubRequests();
      
      PathSearchRequest request1 = list[0];
      PathSearchRequest request2 = list[list.Count - 1];
      return new FixedPortGroupNode[] { request1.GetMergeInfo(), request2.GetMergeInfo() };
    }

  }
}
