using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Place overwrites startTime, abortController and grouping at the start of each call, and
  /// temporarily rewrites GridSize during a pass, so calls on one instance must not overlap.
  /// </summary>
  internal sealed class ComponentPlacer
  {
    /// <summary>
    /// A read-only grouping view, created only when the graph is grouped and set back to null at
    /// the end of Place; while it is null, IsGroupNode reports false for every node.
    /// </summary>
    private LayoutGraphGrouping grouping;
    /// <summary>
    /// Taken once per Place call, so MaximumDuration covers the line pass, the free pass and the
    /// retry outside the area together, not each search separately.
    /// </summary>
    private DateTime startTime;
    private LayoutAbortController abortController;
    private bool strictMode;
    private bool ignoreNodes;
    private bool ignoreEdges;

    /// <summary>
    /// floor(sqrt(2147483647)) is 46340. GetMinimumGridSize divides extents by this value so that
    /// the width and height of each grid, whose product sizes the cell bit set, stay far below int
    /// range.
    /// </summary>
    private static readonly int SqrtOfMaxInt = (int) Math.Floor(Math.Sqrt(int.MaxValue));

    //
    // Default settings for the placement strategies.
    //

    bool keepHoles = true;
    bool autoGridSize = true;
    /// <summary>
    /// World units. CollectSegments converts it into a cell range for picking tracks whose
    /// crossings may be used, and FindLinePosition uses it as the reach for jumping to a crossing.
    /// </summary>
    int lineSnapDistance = 200;
    bool adjustPosition = true;
    bool ignoreLabels = true;
    /// <summary>
    /// A wall-clock budget checked by HasTimeLeft at the start of every search radius; when it runs
    /// out, a search stops early and may fall back to its best-effort result.
    /// </summary>
    TimeSpan maximumDuration = TimeSpan.FromSeconds(1);
    double spacing = 15d;
    /// <summary>
    /// World units between tried ring radii. The passes convert it to whole cells with a minimum of
    /// one, for example SearchStep 10 with GridSize 9 gives ceil(1.11) = 2 cells.
    /// </summary>
    int searchStep = 10;
    /// <summary>
    /// int.MaxValue is treated by GetMaxSearchSteps as no distance limit rather than being divided
    /// by GridSize.
    /// </summary>
    int maximumSearchDistance = int.MaxValue;
    /// <summary>
    /// World units per grid cell. With AutoGridSize on, each pass overwrites it and restores it at
    /// the end; otherwise the raise from GetMinimumGridSize stays in the property after the pass.
    /// </summary>
    double gridSize = 10;

    public bool KeepHoles { get => keepHoles; set => keepHoles = value; }
    public bool AutoGridSize { get => autoGridSize; set => autoGridSize = value; }
    public bool StrictMode { get => strictMode; set => strictMode = value; }
    public int LineSnapDistance { get => lineSnapDistance; set => lineSnapDistance = value; }
    public bool AdjustPosition { get => adjustPosition; set => adjustPosition = value; }
    public bool IgnoreLabels { get => ignoreLabels; set => ignoreLabels = value; }
    public TimeSpan MaximumDuration { get => maximumDuration; set => maximumDuration = value; }
    public bool IgnoreNodes { get => ignoreNodes; set => ignoreNodes = value; }
    public bool IgnoreEdges { get => ignoreEdges; set => ignoreEdges = value; }
    public double Spacing { get => spacing; set => spacing = value; }
    public int SearchStep { get => searchStep; set => searchStep = value; }
    public int MaximumSearchDistance { get => maximumSearchDistance; set => maximumSearchDistance = value; }
    public double GridSize { get => gridSize; set => gridSize = value; }

    /// <summary>
    /// Converts MaximumSearchDistance into a count of cells, for example 205 / 10 floors to 20, and
    /// lowers it further to the restriction's GetMaxGridRadius when restrictions are given. Passing
    /// null leaves only the distance limit.
    /// </summary>
    int GetMaxSearchSteps(NodeCenterGridCells rectBoundRestrictions)
    {
      int maxIter = MaximumSearchDistance == int.MaxValue
        ? int.MaxValue
        : (int) Math.Floor(MaximumSearchDistance/GridSize);
      if (rectBoundRestrictions != null)
      {
        maxIter = Math.Min(maxIter, rectBoundRestrictions.GetMaxGridRadius());
      }
      return maxIter;
    }

    /// <summary>
    /// Bounds how far the line search needs to look. It sums the largest horizontal and the largest
    /// vertical cell distance from the center to any track endpoint in either list, since a larger
    /// radius cannot reach a track point. Example: center (10,10) with endpoints (4,10) and (10,30)
    /// gives 6 + 20 = 26.
    /// </summary>
    static int GetMaxSegmentDistance(YList<RoutingTrack>[] segments, int centerX, int centerY)
    {
      int result = int.MaxValue;
      // When tRP is 0 for both lists there are no endpoints to measure, and int.MaxValue leaves
      // the caller's limit unchanged.
      if (segments[0].tRP != 0 || segments[1].tRP != 0)
      {
        double maxDx = 0.0;
        double maxDy = 0.0;
        for (int i = 0; i < segments.Length; i++)
        {
          foreach (RoutingTrack lineSegment in segments[i])
          {
            PointD first = lineSegment.GetStart();
            PointD second = lineSegment.GetEnd();
            maxDx = Math.Max(maxDx, Math.Abs(centerX - first.X));
            maxDx = Math.Max(maxDx, Math.Abs(centerX - second.X));
            maxDy = Math.Max(maxDy, Math.Abs(centerY - first.Y));
            maxDy = Math.Max(maxDy, Math.Abs(centerY - second.Y));
          }
        }
        return (int) (maxDx + maxDy);
      }
      return result;
    }

    /// <summary>
    /// Group nodes are left out of the obstacle list in Place; without a grouping view no node
    /// counts as a group node.
    /// </summary>
    private bool IsGroupNode(Node node) => grouping != null && grouping.IsGroupNode(node);

    /// <summary>
    /// Returns whether a spot was found; on success the component's nodes and bends have been moved
    /// and its bounds refreshed. forceAdjust lets MoveIntoBounds run even after a failed search,
    /// which can still leave a best-effort shift on the nodes.
    /// </summary>
    internal bool Place(LayoutGraph graph, ISet<LayoutGraphItem> selection, NodeComponent component, NodeCenterGridCells restrictions, bool forceAdjust)
    {
      // With all three kinds ignored, no item would be rasterized and every position would be
      // free, so the call reports success without moving anything.
      if (IgnoreEdges && IgnoreLabels && IgnoreNodes)
      {
        return true;
      }

      // The clock and the abort controller are captured before any search, because HasTimeLeft
      // reads both from the first ring onwards.
      startTime = TimeLimitClock.Start();
      abortController = graph.Context.LayoutAbortController;
      if (LayoutGraphGrouping.IsGrouped(graph))
      {
        grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      }
      // The component's node list is passed both as the source and as the member set, so only
      // edges whose two endpoints are in the component, and that are selected, become movable
      // items.
      PlacementGroup moving = new PlacementGroup(this, component.GetNodes(), component.GetNodes(), false, selection);
      YList<Node> obstacleNodes = new YList<Node>();
      // Obstacles are the selected nodes of the whole graph with group nodes skipped; their items
      // are built with the same selection filter on edges.
      foreach (Node node in graph.Nodes)
      {
        if (selection.Contains(node) && !IsGroupNode(node))
        {
          obstacleNodes.Add(node);
        }
      }
      PlacementGroup obstacles = new PlacementGroup(this, obstacleNodes, obstacleNodes, true, selection);
      ISortedSet<RoutingTrack> segments = component.GetTracks();
      bool placed;
      // Tracks make the line pass possible; with no tracks, or an empty set, only the free pass
      // runs.
      if (segments != null && !CollectionUtil.IsEmpty(segments))
      {
        // component.IsDirected() is passed as preferredOnly, which restricts candidate positions
        // to horizontal tracks.
        SnapCandidate candidate = PlaceOnLines(moving, obstacles, restrictions, segments, component.IsDirected());
        if (candidate != null)
        {
          placed = true;
          if (AdjustPosition)
          {
            // PlaceOnLines moved the group in whole cells, so the center can sit up to a cell away
            // from the real track; AlignToSegments shifts it exactly onto the world-coordinate
            // track.
            AlignToSegments(moving, candidate);
          }
        }
        else
        {
          // A failed line pass falls back to a free search, so tracks are a preference rather than
          // a requirement.
          placed = PlaceFree(moving, obstacles, restrictions);
        }
      }
      else
      {
        placed = PlaceFree(moving, obstacles, restrictions);
      }
      // If nothing fits inside the bounds, the search is retried with RestrictToArea cleared and the flag is
      // restored afterward. The same flag also gates MoveIntoBounds.
      if (!placed && restrictions.AllowPartialFit)
      {
        restrictions.RestrictToArea = false;
        placed = PlaceFree(moving, obstacles, restrictions);
        restrictions.RestrictToArea = true;
      }
      // The non-short-circuit | makes forceAdjust enough on its own; MoveIntoBounds then returns
      // early unless the area applies.
      if (AdjustPosition && (placed | forceAdjust))
      {
        MoveIntoBounds(moving, restrictions);
      }
      // Cleared so that a later call on an ungrouped graph does not see a stale grouping view.
      grouping = null;
      if (placed)
      {
        // Only a successful placement refreshes the component's bounds; after a failure the nodes
        // may have moved by a best-effort offset without this update.
        component.UpdateBounds();
      }
      return placed;
    }

    /// <summary>
    /// For each track the candidate lies on, vertical tracks set the group center's x and
    /// horizontal tracks set its y. For a crossing of one vertical and one horizontal track this
    /// moves both axes, each exactly once.
    /// </summary>
    void AlignToSegments(
      PlacementGroup group,
      SnapCandidate candidate)
    {
      RectD bounds = group.Bounds;
      // Computed once before any move. That stays correct when the two tracks lie on different
      // axes, because each move only changes the axis the other move leaves alone.
      PointD center = new PointD(bounds.X + 0.5*bounds.Width, bounds.Y + 0.5*bounds.Height);
      if (candidate.Segments.tRP != 0)
      {
        foreach (RoutingTrack gridSegment in candidate.Segments)
        {
          // GetParent maps the grid segment back to its source segment in world coordinates, which is
          // why center is compared in world units.
          RoutingTrack segment = gridSegment.GetParent();
          // Equal x coordinates mark a vertical track, the same test CollectSegments uses to sort
          // tracks.
          if (segment.GetStart().X == segment.GetEnd().X)
          {
            group.Move(segment.GetStart().X - center.X, 0.0);
          }
          else
          {
            group.Move(0.0, segment.GetStart().Y - center.Y);
          }
        }
      }
    }

    /// <summary>
    /// Pulls the group back toward the area when it ended up wholly outside it, per axis. A group
    /// already overlapping or touching the area is left where it is.
    /// </summary>
    void MoveIntoBounds(PlacementGroup group, NodeCenterGridCells restrictions)
    {
      // Skipped without a defined area, with RestrictToArea off, or when Enabled is set, because
      // in that mode the searches themselves already keep centers allowed.
      if (restrictions == null || !restrictions.AreaBounds.HasValue || !restrictions.RestrictToArea || restrictions.Enabled)
      {
        return;
      }
      RectD area = restrictions.AreaBounds.Value;
      PointD areaCenter = new PointD(area.X + 0.5*area.Width, area.Y + 0.5*area.Height);
      RectD bounds = group.Bounds;
      PointD center = new PointD(bounds.X + 0.5*bounds.Width, bounds.Y + 0.5*bounds.Height);
      if (!RectangleOps.OverlapsOrTouches(area, bounds))
      {
        // On each axis, a group wider than the area is centered on it; otherwise the near edge is
        // aligned. Example: area X 0 width 100 and group X −50 width 30 gives area.X > bounds.X,
        // so the group moves +50 to X 0.
        if (area.Width < bounds.Width)
        {
          group.Move(areaCenter.X - center.X, 0.0);
        }
        else if (area.X > bounds.X)
        {
          group.Move(area.X - bounds.X, 0.0);
        }
        else if (area.X + area.Width < bounds.X + bounds.Width)
        {
          group.Move(area.X + area.Width - bounds.X - bounds.Width, 0.0);
        }
        // The vertical axis follows the same three cases independently, so a group can be centered
        // on one axis and edge-aligned on the other.
        if (area.Height < bounds.Height)
        {
          group.Move(0.0, areaCenter.Y - center.Y);
        }
        else if (area.Y > bounds.Y)
        {
          group.Move(0.0, area.Y - bounds.Y);
        }
        else if (area.Y + area.Height < bounds.Y + bounds.Height)
        {
          group.Move(0.0, area.Y + area.Height - bounds.Y - bounds.Height);
        }
      }
    }

    /// <summary>
    /// Checks the abort controller first, so an abort ends searches even when time is left. Every
    /// search loop calls this once per radius, not per tried offset.
    /// </summary>
    internal bool HasTimeLeft()
    {
      if (abortController != null && abortController.Check())
      {
        return false;
      }
      return TimeLimitClock.Elapsed(startTime) < MaximumDuration;
    }

    /// <summary>
    /// Returns the smallest cell size that keeps the grids small: the span of the obstacles widened
    /// by the group size is divided by 46340, scaled by 5 and added once more. Example: a span of
    /// 463400 by 100000 gives 10 and about 2.16, so max(5·10 + 10, 5·10 + 2.16) floors to 60, about
    /// 7723 cells across. Typical spans of a few thousand units floor to 0.
    /// </summary>
    int GetMinimumGridSize(
      PlacementGroup group,
      PlacementGroup obstacles)
    {
      double minX = double.MaxValue;
      double minY = double.MaxValue;
      double maxX = double.MinValue;
      double maxY = double.MinValue;
      RectD obstacleBounds = obstacles.Bounds;
      minX = Math.Min(minX, obstacleBounds.X);
      minY = Math.Min(minY, obstacleBounds.Y);
      maxX = Math.Max(maxX, obstacleBounds.X + obstacleBounds.Width);
      maxY = Math.Max(maxY, obstacleBounds.Y + obstacleBounds.Height);
      RectD groupBounds = group.Bounds;
      double width = maxX - minX + groupBounds.Width;
      double height = maxY - minY + groupBounds.Height;
      // The larger of the two ratios is used for both axes, so the longer side decides the
      // minimum.
      double cellsPerUnit = Math.Max(width/(double) SqrtOfMaxInt, height/(double) SqrtOfMaxInt);
      return (int) Math.Floor(Math.Max(5.0*cellsPerUnit + width/(double) SqrtOfMaxInt, 5.0*cellsPerUnit + height/(double) SqrtOfMaxInt));
    }

    /// <summary>
    /// Returns the track or crossing the group was snapped to, or null, with the group already
    /// moved by whole cells on success. Only candidate centers lying on tracks are tried, ordered
    /// by ring radius from the current center.
    /// </summary>
    SnapCandidate PlaceOnLines(
      PlacementGroup group,
      PlacementGroup obstacles,
      NodeCenterGridCells restrictions,
      ISortedSet<RoutingTrack> segments,
      bool preferredOnly)
    {
      RectD bounds = group.Bounds;
      double oldGridSize = GridSize;
      // Auto sizing aims at about 150 cells for the group padded by Spacing on each side. Example:
      // 100×50 bounds with Spacing 15 gives sqrt(130·80/150) ≈ 8.33, rounded up to 9.
      if (AutoGridSize)
      {
        GridSize = (int) Math.Ceiling(Math.Sqrt((bounds.Height + 2.0*Spacing)*
                (bounds.Width + 2.0*Spacing)/150.0));
      }
      // Applied after auto sizing, so the minimum wins even over a smaller auto value or a
      // manually set GridSize.
      GridSize = Math.Max(GridSize, GetMinimumGridSize(group, obstacles));
      if (restrictions != null)
      {
        // Restrictions are set up for the current bounds and cell size on every pass, since
        // GridSize can differ between the line pass and the free pass.
        restrictions.Initialize(bounds, GridSize);
        if (!restrictions.Enabled && restrictions.DoesNotFit())
        {
          return null;
        }
      }
      PointD center = new PointD(bounds.X + 0.5*bounds.Width, bounds.Y + 0.5*bounds.Height);
      // The line pass builds its obstacle grid without area filtering, unlike PlaceFree, so every
      // collected obstacle item blocks candidates.
      YList<PlacementItem> obstacleItems = CollectObstacles(null, obstacles);
      OccupancyGrid obstacleGrid = CreateGrid(obstacleItems, 0.0);
      YList<PlacementItem> groupItems = CollectComponentItems(group);
      // When AlignToSegments will later shift the group off its grid position, an extra cell of
      // margin is reserved around the component's nodes.
      double margin = Spacing + ((!CollectionUtil.IsEmpty(segments) && AdjustPosition) ? GridSize : 0.0);
      OccupancyGrid groupGrid = CreateGrid(groupItems, margin);
      // Floor maps world coordinates to global cell indices, the same mapping CreateGrid and
      // ToGridSegment use, so the center, the grids and the tracks share one cell frame.
      int centerX = (int) Math.Floor(center.X/GridSize);
      int centerY = (int) Math.Floor(center.Y/GridSize);
      int step = (int) Math.Max(1.0, Math.Ceiling(SearchStep/GridSize));
      int maxSteps = GetMaxSearchSteps(restrictions);
      YList<RoutingTrack>[] gridSegments = CollectSegments(maxSteps, segments, centerX, centerY);
      // Searching past the farthest track endpoint cannot produce a candidate, so the radius limit
      // is cut to that distance.
      maxSteps = Math.Min(maxSteps, GetMaxSegmentDistance(gridSegments, centerX, centerY));
      // Crossings come only from tracks within the snap range, the second list built by
      // CollectSegments.
      YList<SnapCandidate> intersections = FindIntersections(gridSegments[1]);
      // Best effort (least overlap instead of no overlap) is only used without enabled
      // restrictions, and only for small grids under 150 cells or when auto sizing is on.
      bool useBestEffort = ((restrictions == null || !restrictions.Enabled) && (groupGrid.Width*groupGrid.Height < 150 || AutoGridSize));
      SnapCandidate candidate = groupGrid.FindLinePosition(obstacleGrid, centerX, centerY, step, maxSteps, useBestEffort, restrictions, gridSegments[0], intersections, preferredOnly);
      if (candidate != null)
      {
        // The grid's accumulated cell offset times GridSize is the world-unit shift; the group's
        // items move only here.
        group.Move(groupGrid.GetOffsetX()*GridSize, groupGrid.GetOffsetY()*GridSize);
      }
      // Restoring keeps auto sizing from leaking into the next pass, which recomputes GridSize
      // from bounds anyway.
      if (AutoGridSize)
      {
        GridSize = oldGridSize;
      }
      return candidate;
    }

    /// <summary>
    /// Converts world tracks to cell tracks and splits them into two lists. Index 0 holds tracks
    /// whose cell box touches the square of half-size maxSteps around the center; index 1 holds
    /// those within the square of half-size snapRange. A track can be in both or in neither.
    /// </summary>
    YList<RoutingTrack>[] CollectSegments(int maxSteps, ISortedSet<RoutingTrack> segments, int centerX, int centerY)
    {
      YList<RoutingTrack>[] result = new YList<RoutingTrack>[2]
      {
        new YList<RoutingTrack>(),
        new YList<RoutingTrack>()
      };
      int horizontalCount = 0;
      int verticalCount = 0;
      foreach (RoutingTrack segment in segments)
      {
        bool accepted = false;
        // A degenerate track whose start equals its end also passes this test and is counted as
        // vertical.
        if (segment.GetStart().X == segment.GetEnd().X)
        {
          ++verticalCount;
          // Only the first 99 tracks of each orientation, in the set's iteration order, are used;
          // later ones are skipped entirely and appear in neither list.
          accepted = (verticalCount < 100);
        }
        else if (segment.GetStart().Y == segment.GetEnd().Y)
        {
          ++horizontalCount;
          accepted = (horizontalCount < 100);
        }
        else
        {
          // Diagonal tracks cannot be handled by the circle and axis math in FindLineCandidate, so
          // they abort the whole placement with an exception.
          throw new Exception("found non horizontal/vertical line segment!");
        }
        if (!accepted)
        {
          continue;
        }
        RoutingTrack gridSegment = ToGridSegment(segment, GridSize);
        double minX = Math.Min(gridSegment.GetStart().X, gridSegment.GetEnd().X);
        double maxX = Math.Max(gridSegment.GetStart().X, gridSegment.GetEnd().X);
        double minY = Math.Min(gridSegment.GetStart().Y, gridSegment.GetEnd().Y);
        double maxY = Math.Max(gridSegment.GetStart().Y, gridSegment.GetEnd().Y);
        // With an unlimited radius every accepted track is a candidate track, and the box test is
        // skipped to avoid overflowing centerX ± int.MaxValue.
        if (maxSteps < int.MaxValue)
        {
          if (!(centerX - maxSteps > maxX || centerX + maxSteps < minX || centerY - maxSteps > maxY ||
                centerY + maxSteps < minY))
          {
            result[0].Add(gridSegment);
          }
        }
        else
        {
          result[0].Add(gridSegment);
        }
        // Example: LineSnapDistance 200 with GridSize 9 floors to 22 cells around the center.
        double snapRange = Math.Floor(LineSnapDistance/GridSize);
        if (!((double) centerX - snapRange > maxX || (double) centerX + snapRange < minX || (double) centerY - snapRange > maxY ||
              (double) centerY + snapRange < minY))
        {
          result[1].Add(gridSegment);
        }
      }
      return result;
    }

    /// <summary>
    /// The collector receives each pair reported by OverlapSweep and keeps the pairs with an actual
    /// intersection point. The result is later ordered by SnapCandidateComparer in
    /// FindLinePosition.
    /// </summary>
    YList<SnapCandidate> FindIntersections(YList<RoutingTrack> segments)
    {
      IntersectionCollector collector = new IntersectionCollector();
      OverlapSweep.ReportOverlaps(segments, collector);
      return collector.Intersections;
    }

    /// <summary>
    /// Returns whether a free spot was found. The current position is tested first and only if it
    /// is blocked does the ring search start; the group is moved whenever the grid ended with a
    /// nonzero offset.
    /// </summary>
    bool PlaceFree(PlacementGroup group, PlacementGroup obstacles, NodeCenterGridCells restrictions)
    {
      double oldGridSize = GridSize;
      RectD bounds = group.Bounds;
      if (AutoGridSize)
      {
        GridSize = (int) Math.Ceiling(Math.Sqrt((bounds.Height + 2.0*Spacing)*
                (bounds.Width + 2.0*Spacing)/150.0));
      }
      GridSize = Math.Max(GridSize, GetMinimumGridSize(group, obstacles));
      if (restrictions != null)
      {
        restrictions.Initialize(bounds, GridSize);
        if (!restrictions.Enabled && restrictions.DoesNotFit())
        {
          return false;
        }
      }
      PointD center = new PointD(bounds.X + 0.5*bounds.Width, bounds.Y + 0.5*bounds.Height);
      // Here obstacles are filtered by the restriction area, so items entirely away from the area
      // do not block the search.
      YList<PlacementItem> obstacleItems = CollectObstacles(restrictions, obstacles);
      OccupancyGrid obstacleGrid = CreateGrid(obstacleItems, 0.0);
      YList<PlacementItem> groupItems = CollectComponentItems(group);
      OccupancyGrid groupGrid = CreateGrid(groupItems, Spacing);
      // Radius 0 with best effort off tests the grid exactly where CreateGrid built it, so a
      // component that already fits is not moved.
      bool placed = groupGrid.TryRing(obstacleGrid, 0, 0, 0, restrictions, false);
      if (!placed)
      {
        int centerX = (int) Math.Floor(center.X/GridSize);
        int centerY = (int) Math.Floor(center.Y/GridSize);
        int step = (int) Math.Max(1.0, Math.Ceiling(SearchStep/GridSize));
        int maxSteps = GetMaxSearchSteps(restrictions);
        bool useBestEffort = ((restrictions == null || !restrictions.Enabled) && (groupGrid.Width*groupGrid.Height < 150 ||
          AutoGridSize));
        // The start position is saved because FindFreePosition translates the grid to the center
        // cell and may leave a best-effort offset on it.
        PointD origin = new PointD(groupGrid.X, groupGrid.Y);
        placed = groupGrid.FindFreePosition(obstacleGrid, centerX, centerY, step, maxSteps, restrictions, useBestEffort);
        // In strict mode the bounds also filter obstacles. When that fails, the search is repeated
        // over all obstacles with no step limit, and the bounds check is turned off by RestrictToArea.
        if (!placed && restrictions != null && restrictions.Enabled)
        {
          groupGrid.X = (int) origin.X;
          // The offsets are zeroed along with the origin, matching the fresh grid, because a
          // failed TryRing at radius 0 never changes them.
          groupGrid.OffsetX = 0;
          groupGrid.Y = (int) origin.Y;
          groupGrid.OffsetY = 0;
          // The retry's maxSteps then depends only on MaximumSearchDistance, not on the
          // restriction's GetMaxGridRadius.
          maxSteps = GetMaxSearchSteps(null);
          obstacleItems = CollectObstacles(null, obstacles);
          obstacleGrid = CreateGrid(obstacleItems, 0.0);
          restrictions.RestrictToArea = false;
          placed = groupGrid.FindFreePosition(obstacleGrid, centerX, centerY, step, maxSteps, restrictions, false);
          restrictions.RestrictToArea = true;
        }
        // This also runs when placed is false, so a best-effort offset chosen by FindFreePosition
        // still moves the group while the method reports failure.
        if (groupGrid.GetOffsetX() != 0 || groupGrid.GetOffsetY() != 0)
        {
          group.Move(groupGrid.GetOffsetX()*GridSize, groupGrid.GetOffsetY()*GridSize);
        }
      }
      if (AutoGridSize)
      {
        GridSize = oldGridSize;
      }
      return placed;
    }

    /// <summary>
    /// Maps a world track to cell coordinates by flooring each endpoint, keeping its priority and
    /// referring back to the source track so AlignToSegments can reach the world coordinates
    /// through GetParent.
    /// </summary>
    internal static RoutingTrack ToGridSegment(
      RoutingTrack segment,
      double cellSize)
    {
      int weight = segment != null ? segment.GetPriority() : 100;
      PointD first = segment.GetStart();
      PointD second = segment.GetEnd();
      // Example: endpoint (25, −3) with cell size 10 becomes cell (2, −1); floor rather than
      // truncation keeps negative coordinates consistent with the grids.
      PointD endPoint = new PointD(ToInt(Math.Floor(first.X/cellSize)), ToInt(Math.Floor(first.Y/cellSize)));
      PointD endPoint2 = new PointD(ToInt(Math.Floor(second.X/cellSize)), ToInt(Math.Floor(second.Y/cellSize)));
      return new RoutingTrack(endPoint, endPoint2, weight, segment);
    }

    /// <summary>
    /// A saturating conversion: NaN gives 0, values beyond the int range clamp to int.MaxValue or
    /// int.MinValue instead of wrapping.
    /// </summary>
    static int ToInt(double value)
    {
      if (double.IsNaN(value))
      {
        return 0;
      }
      if (value >= 2147483647.0)
      {
        return int.MaxValue;
      }
      if (value <= -2147483648.0)
      {
        return int.MinValue;
      }
      return (int) value;
    }

    /// <summary>
    /// Picks the obstacle items that are not ignored, and when an area is known keeps only those
    /// crossing it. Edges are tested segment by segment, other items by their bounds.
    /// </summary>
    YList<PlacementItem> CollectObstacles(
      NodeCenterGridCells rectBoundRestrictions,
      PlacementGroup group)
    {
      YList<PlacementItem> result = new YList<PlacementItem>();
      RectD? area = rectBoundRestrictions?.AreaBounds;
      foreach (PlacementItem item in group.Items)
      {
        // A label with IgnoreLabels set falls through to the edge and node tests, which its kind
        // never matches, so it is dropped.
        if (!IgnoreLabels && item.IsLabel)
        {
          if (!area.HasValue || item.Intersects(area.Value))
          {
            result.Add(item);
          }
        }
        else if (!IgnoreEdges && item.Kind == PlacementItemKind.mGc)
        {
          if (!area.HasValue || item.Intersects(area.Value))
          {
            result.Add(item);
          }
        }
        else if (!IgnoreNodes && item.Kind == PlacementItemKind.HG9 && (!area.HasValue || item.Intersects(area.Value)))
        {
          result.Add(item);
        }
      }
      return result;
    }

    /// <summary>
    /// The same kind filter as CollectObstacles without any area test, because the whole moving
    /// component must be rasterized wherever it sits.
    /// </summary>
    YList<PlacementItem> CollectComponentItems(
      PlacementGroup group)
    {
      YList<PlacementItem> result = new YList<PlacementItem>();
      foreach (PlacementItem item in group.Items)
      {
        if (!IgnoreLabels && item.IsLabel)
        {
          result.Add(item);
        }
        else if (!IgnoreEdges && item.Kind == PlacementItemKind.mGc)
        {
          result.Add(item);
        }
        else if (!IgnoreNodes && item.Kind == PlacementItemKind.HG9)
        {
          result.Add(item);
        }
      }
      return result;
    }

    /// <summary>
    /// Builds a grid in two passes: the first finds the cell extent of every item and the second
    /// marks the cells. Edges mark the cells along each path segment, HG9 items are inflated by
    /// margin when it is positive, and other items use their plain bounds. The current GridSize is
    /// used throughout, so it must be set before the call.
    /// </summary>
    OccupancyGrid CreateGrid(
      YList<PlacementItem> items,
      double margin)
    {
      if (items.tRP == 0)
      {
        // Empty input gives an empty 5×5 grid at cell origin 0,0, so searches and overlap tests
        // still run and never hit a set cell.
        return new OccupancyGrid(this, 0, 0, 5, 5);
      }
      int minX = int.MaxValue;
      int maxX = int.MinValue;
      int minY = int.MaxValue;
      int maxY = int.MinValue;
      MutableRectangle rectangle = new MutableRectangle(0.0, 0.0, 0.0, 0.0);
      foreach (PlacementItem item in items)
      {
        // Only path endpoints are measured here; the rasterizer marks cells between them, which
        // lie within the endpoints' cell range.
        if (item.Kind == PlacementItemKind.mGc)
        {
          foreach (LineSegment segment in GraphPathHelpers.GetPathSegments((Edge) item.Item))
          {
            minX = Math.Min(minX, (int) Math.Floor(segment.FirstEndPoint.X/GridSize));
            maxX = Math.Max(maxX, (int) Math.Floor(segment.FirstEndPoint.X/GridSize));
            minY = Math.Min(minY, (int) Math.Floor(segment.FirstEndPoint.Y/GridSize));
            maxY = Math.Max(maxY, (int) Math.Floor(segment.FirstEndPoint.Y/GridSize));
            minX = Math.Min(minX, (int) Math.Floor(segment.SecondEndPoint.X/GridSize));
            maxX = Math.Max(maxX, (int) Math.Floor(segment.SecondEndPoint.X/GridSize));
            minY = Math.Min(minY, (int) Math.Floor(segment.SecondEndPoint.Y/GridSize));
            maxY = Math.Max(maxY, (int) Math.Floor(segment.SecondEndPoint.Y/GridSize));
          }
        }
        else if (margin > 0.0 && item.Kind == PlacementItemKind.HG9)
        {
          RectD bounds = item.Bounds;
          rectangle.SetShape(bounds.X - margin, bounds.Y - margin, bounds.Width + 2.0*margin,
                             bounds.Height + 2.0*margin);
          minX = Math.Min((int) Math.Floor(rectangle.X/GridSize), minX);
          minY = Math.Min((int) Math.Floor(rectangle.Y/GridSize), minY);
          maxX = Math.Max((int) Math.Floor((rectangle.X + rectangle.Width)/
            GridSize), maxX);
          maxY = Math.Max((int) Math.Floor((rectangle.Y + rectangle.Height)/
            GridSize), maxY);
        }
        else
        {
          RectD bounds = item.Bounds;
          rectangle.SetShape(bounds.X, bounds.Y, bounds.Width, bounds.Height);
          minX = Math.Min((int) Math.Floor(rectangle.X/GridSize), minX);
          minY = Math.Min((int) Math.Floor(rectangle.Y/GridSize), minY);
          maxX = Math.Max((int) Math.Floor((rectangle.X + rectangle.Width)/
            GridSize), maxX);
          maxY = Math.Max((int) Math.Floor((rectangle.Y + rectangle.Height)/
            GridSize), maxY);
        }
      }
      // The two-cell pad leaves room for the +1 far bounds passed to FillRect below, since Set and
      // SetRow throw for cells outside the grid.
      minX -= 2;
      minY -= 2;
      maxX += 2;
      maxY += 2;
      // The width is maxX − minX, so column maxX itself lies just outside; the padding keeps every
      // filled column below it.
      OccupancyGrid grid = new OccupancyGrid(this, minX, minY, maxX - minX, maxY - minY);
      foreach (PlacementItem item in items)
      {
        if (item.Kind == PlacementItemKind.mGc)
        {
          foreach (LineSegment segment in GraphPathHelpers.GetPathSegments((Edge) item.Item))
          {
            RasterizeLine(grid, segment.FirstEndPoint.X, segment.FirstEndPoint.Y, segment.SecondEndPoint.X,
                          segment.SecondEndPoint.Y, GridSize);
          }
          continue;
        }
        if (margin > 0.0 && item.Kind == PlacementItemKind.HG9)
        {
          RectD bounds = item.Bounds;
          rectangle.SetShape(bounds.X - margin, bounds.Y - margin, bounds.Width + 2.0*margin,
                             bounds.Height + 2.0*margin);
          // The far bound is one past the cell holding the item's far edge. Example: GridSize 10,
          // x 12, width 20 covers cells 1 to 3 and passes 4 as the limit.
          grid.FillRect((int) Math.Floor(rectangle.X/GridSize),
                        (int) Math.Floor(rectangle.Y/GridSize),
                        1 + (int) Math.Floor((rectangle.X + rectangle.Width)/GridSize),
                        1 + (int) Math.Floor((rectangle.Y + rectangle.Height)/GridSize));
          continue;
        }
        RectD itemBounds = item.Bounds;
        rectangle.SetShape(itemBounds.X, itemBounds.Y, itemBounds.Width, itemBounds.Height);
        grid.FillRect((int) Math.Floor(rectangle.X/GridSize),
                      (int) Math.Floor(rectangle.Y/GridSize),
                      1 + (int) Math.Floor((rectangle.X + rectangle.Width)/GridSize),
                      1 + (int) Math.Floor((rectangle.Y + rectangle.Height)/GridSize));
      }
      if (!KeepHoles)
      {
        // FillHoles marks empty cells enclosed by set cells, so nothing can be placed inside a
        // ring of items.
        grid.FillHoles();
      }
      return grid;
    }

    /// <summary>
    /// Marks every cell a world segment passes through. It handles nearly vertical and nearly
    /// horizontal segments as straight runs, and walks other segments one cell at a time along
    /// their longer axis, always from the endpoint with the smaller cell index.
    /// </summary>
    internal static void RasterizeLine(
      OccupancyGrid grid,
      double x1,
      double y1,
      double x2,
      double y2,
      double cellSize)
    {
      double dx = x2 - x1;
      double dy = y2 - y1;
      // The tolerance shrinks tenfold per decimal digit of round(cellSize) + 1. Example: cellSize
      // 10 gives 11 → 1 → 0, two divisions to 0.001, which the cap then lowers to 1e-5.
      double epsilonX = 0.1;
      if (cellSize > 1.0)
      {
        for (int i = 1 + (int) Math.Round(cellSize); i > 0; i /= 10)
        {
          epsilonX /= 10.0;
        }
      }
      epsilonX = Math.Min(epsilonX, 1E-05);
      double epsilonY = 0.1;
      if (cellSize > 1.0)
      {
        for (int j = 1 + (int) Math.Round(cellSize); j > 0; j /= 10)
        {
          epsilonY /= 10.0;
        }
      }
      epsilonY = Math.Min(epsilonY, 1E-05);
      int cellX1 = (int) Math.Floor(x1/cellSize);
      int cellY1 = (int) Math.Floor(y1/cellSize);
      int cellX2 = (int) Math.Floor(x2/cellSize);
      int cellY2 = (int) Math.Floor(y2/cellSize);
      int cellDx = cellX2 - cellX1;
      int cellDy = cellY2 - cellY1;
      // A segment within one cell column, or with |dx| below the tolerance, fills the column at
      // cellX1 between the two endpoint rows inclusive.
      if (cellDx == 0 || Math.Abs(dx) < epsilonX)
      {
        grid.FillRect(cellX1, Math.Min(cellY1, cellY2), cellX1 + 1, Math.Max(cellY1, cellY2) + 1);
      }
      else if (cellDy == 0 || Math.Abs(dy) < epsilonY)
      {
        // A segment within one cell row, or with |dy| below the tolerance, fills the row at cellY1
        // between the two endpoint columns inclusive.
        grid.FillRect(Math.Min(cellX1, cellX2), cellY1, Math.Max(cellX1, cellX2) + 1, cellY1 + 1);
      }
      else if (Math.Abs(dx) > Math.Abs(dy))
      {
        // A shallow segment is stepped per column from its leftmost cell, so a segment drawn right
        // to left starts at x2, y2.
        if (cellX1 > cellX2)
        {
          double slope = dy/dx;
          double y = y2;
          // floor(x2 / cellSize) equals cellX2, so nextY starts at y2 + slope and then grows by
          // cellSize·slope per column. Example: slope 0.5, cellSize 10 and y2 0 give 0.5, 5.5,
          // 10.5.
          double nextY = (Math.Floor(x2/cellSize) + 1.0 - cellX2)*slope + y2;
          double stepY = cellSize*slope;
          for (int x = cellX2; x < cellX1; x++)
          {
            int cellY = (int) Math.Floor(y/cellSize);
            int nextCellY = (int) Math.Floor(nextY/cellSize);
            // Each column marks the row at its current y and, when the next y falls in another
            // row, that row too, so a diagonal does not leave gaps between cells.
            grid.Set(x, cellY, true);
            if (cellY != nextCellY && x < cellX1)
            {
              grid.Set(x, nextCellY, true);
            }
            y = nextY;
            nextY += stepY;
          }
          // The last column is marked at the walked y, and the endpoint's own cell is marked
          // separately when rounding along the walk ended in a different row.
          int lastCellY = (int) Math.Floor(y/cellSize);
          grid.Set(cellX1, lastCellY, true);
          if (lastCellY != cellY1)
          {
            grid.Set(cellX1, cellY1, true);
          }
        }
        else
        {
          // The left-to-right case mirrors the branch above, starting from x1, y1.
          double slope = dy/dx;
          double y = y1;
          double nextY = (Math.Floor(x1/cellSize) + 1.0 - cellX1)*slope + y1;
          double stepY = cellSize*slope;
          for (int x = cellX1; x < cellX2; x++)
          {
            int cellY = (int) Math.Floor(y/cellSize);
            int nextCellY = (int) Math.Floor(nextY/cellSize);
            grid.Set(x, cellY, true);
            if (cellY != nextCellY)
            {
              grid.Set(x, nextCellY, true);
            }
            y = nextY;
            nextY += stepY;
          }
          int lastCellY = (int) Math.Floor(y/cellSize);
          grid.Set(cellX2, lastCellY, true);
          if (lastCellY != cellY2)
          {
            grid.Set(cellX2, cellY2, true);
          }
        }
      }
      else if (cellY1 > cellY2)
      {
        // A steep segment is stepped per row from its topmost cell, with the roles of x and y
        // swapped relative to the shallow case.
        double slope = dx/dy;
        double x = x2;
        double nextX = (Math.Floor(y2/cellSize) + 1.0 - cellY2)*slope + x2;
        double stepX = cellSize*slope;
        for (int y = cellY2; y < cellY1; y++)
        {
          int cellX = (int) Math.Floor(x/cellSize);
          int nextCellX = (int) Math.Floor(nextX/cellSize);
          grid.Set(cellX, y, true);
          if (cellX != nextCellX)
          {
            grid.Set(nextCellX, y, true);
          }
          x = nextX;
          nextX += stepX;
        }
        int lastCellX = (int) Math.Floor(x/cellSize);
        grid.Set(lastCellX, cellY1, true);
        if (lastCellX != cellX1)
        {
          grid.Set(cellX1, cellY1, true);
        }
      }
      else
      {
        // The top-to-bottom case mirrors the branch above, starting from x1, y1.
        double slope = dx/dy;
        double x = x1;
        double nextX = (Math.Floor(y1/cellSize) + 1.0 - cellY1)*slope + x1;
        double stepX = cellSize*slope;
        for (int y = cellY1; y < cellY2; y++)
        {
          int cellX = (int) Math.Floor(x/cellSize);
          int nextCellX = (int) Math.Floor(nextX/cellSize);
          grid.Set(cellX, y, true);
          if (cellX != nextCellX)
          {
            grid.Set(nextCellX, y, true);
          }
          x = nextX;
          nextX += stepX;
        }
        int lastCellX = (int) Math.Floor(x/cellSize);
        grid.Set(lastCellX, cellY2, true);
        if (lastCellX != cellX2)
        {
          grid.Set(cellX2, cellY2, true);
        }
      }
    }

    /// <summary>
    /// A possible center cell for the component together with the one track it lies on, or the two
    /// tracks that cross there. Weight is the track priority or the sum of both priorities.
    /// </summary>
    internal sealed class SnapCandidate
    {
      internal readonly int X;

      internal readonly int Y;

      internal readonly int Weight;

      internal readonly YList<RoutingTrack> Segments;

      SnapCandidate(PointD location, int weight)
      {
        // The cast truncates toward zero, so a crossing or circle point at 3.7 or −3.7 gives cell
        // 3 or −3.
        X = (int) location.X;
        Y = (int) location.Y;
        Weight = weight;
        Segments = new YList<RoutingTrack>();
      }

      internal SnapCandidate(PointD location, int weight, RoutingTrack segment) : this(location, weight) => Segments.Add(segment);

      internal SnapCandidate(PointD location, int weight, RoutingTrack first, RoutingTrack second) : this(location, weight)
      {
        Segments.Add(first);
        Segments.Add(second);
      }
    }


    /// <summary>
    /// Orders candidates by distance from an optional reference cell in coarse buckets, then by how
    /// many tracks they touch, then by Weight. Without a reference every distance is 0, so only the
    /// tie-breakers decide.
    /// </summary>
    internal sealed class SnapCandidateComparer : IComparer<SnapCandidate>
    {
      private readonly PointD? reference;
      private readonly ComponentPlacer placer;

      internal SnapCandidateComparer(ComponentPlacer placer)
      {
        this.placer = placer;
        reference = default(PointD?);
      }

      internal SnapCandidateComparer(ComponentPlacer placer, double x, double y)
      {
        this.placer = placer;
        reference = new PointD(x, y);
      }

      public int Compare(
        SnapCandidate first,
        SnapCandidate second)
      {
        // A bucket spans 50 world units in cell units. Example: GridSize 10 gives buckets of 5
        // cells, so distances 3 and 4.9 tie and distance 12 lands in bucket 2.
        double bucketSize = 50.0/placer.GridSize;
        double firstDistance = !reference.HasValue
                                 ? 0.0
                                 : PointD.Distance(reference.Value.X, reference.Value.Y, first.X, first.Y);
        double secondDistance = reference.HasValue
                                  ? PointD.Distance(reference.Value.X, reference.Value.Y, second.X, second.Y)
                                  : 0.0;
        int firstBucket = (int) Math.Floor(firstDistance/bucketSize);
        int secondBucket = (int) Math.Floor(secondDistance/bucketSize);
        if (firstBucket < secondBucket)
        {
          return -1;
        }
        if (firstBucket > secondBucket)
        {
          return 1;
        }
        // The arguments are passed second then first here, the reverse of the Weight comparison
        // below, so segment count and Weight are ordered in opposite directions.
        int bySegments = W3.IEnumerableExtensions.Compare(second.Segments.Count, first.Segments.Count);
        if (bySegments != 0)
        {
          return bySegments;
        }
        return W3.IEnumerableExtensions.Compare(first.Weight, second.Weight);
      }
    }

    /// <summary>
    /// Receives pairs of cell tracks from OverlapSweep and turns each pair that has an intersection
    /// point into a two-track SnapCandidate.
    /// </summary>
    internal sealed class IntersectionCollector : OverlapSweep.IOverlapHandler
    {
      private readonly YList<SnapCandidate> intersections;

      public void OnOverlap(
        object first,
        object second)
      {
        RoutingTrack firstSegment = (RoutingTrack) first;
        RoutingTrack secondSegment = (RoutingTrack) second;
        // Summing priorities gives a crossing the combined weight that SnapCandidateComparer uses
        // as its last tie-breaker.
        int weight = firstSegment.GetPriority() + secondSegment.GetPriority();
        // Pairs with no intersection point under the 1e-8 tolerance are reported by the sweep but
        // produce no candidate.
        PointD? intersection = LineSegment.GetIntersection(firstSegment.GetSegment(), secondSegment.GetSegment(), 1E-08);
        if (intersection.HasValue)
        {
          Intersections.Add(new SnapCandidate(intersection.Value, weight, firstSegment, secondSegment));
        }
      }

      public YList<SnapCandidate> Intersections => intersections;

      public IntersectionCollector() => intersections = new YList<SnapCandidate>();
    }

    /// <summary>
    /// A set of nodes turned into movable items: each node, each selected edge with both endpoints
    /// among the nodes, and that edge's labels. Bounds and Move both work over this list.
    /// </summary>
    internal sealed class PlacementGroup
    {
      readonly object source;

      readonly bool isObstacle;

      readonly YList<Node> nodes;
      YList<PlacementItem> items;

      readonly ComponentPlacer placer;

      /// <summary>
      /// Membership is marked once in a mapper so CreateItems can test both endpoints of each edge
      /// quickly.
      /// </summary>
      internal PlacementGroup(ComponentPlacer owner, object groupSource, YList<Node> groupNodes, bool obstacle, ISet<LayoutGraphItem> selection)
      {
        placer = owner;
        source = groupSource;
        nodes = groupNodes;
        isObstacle = obstacle;
        IMapper<Node, bool> isMember = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
        foreach (Node node in groupNodes)
        {
          isMember[node] = true;
        }
        CreateItems(isMember, selection);
      }

      /// <summary>
      /// Gathers each incident edge once through the visited mapper, since an edge between two
      /// member nodes is seen from both ends. Node items are added in node order, followed by edge
      /// and label items.
      /// </summary>
      private void CreateItems(IMapper<Node, bool> isMember, ISet<LayoutGraphItem> selection)
      {
        Items = new YList<PlacementItem>();
        YList<Edge> edges = new YList<Edge>();
        IMapper<Edge, bool> visited = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
        foreach (Node node in Nodes)
        {
          foreach (Edge edge in node.Edges)
          {
            if (!visited[edge])
            {
              edges.Add(edge);
              visited[edge] = true;
            }
          }
          PlacementItem nodeItem = new PlacementItem(node, node, PlacementItemKind.HG9);
          Items.Add(nodeItem);
        }
        foreach (Edge edge in edges)
        {
          // A null selection accepts every edge; otherwise unselected edges and their labels are
          // left out.
          if (selection != null && !selection.Contains(edge))
          {
            continue;
          }
          // Edges leaving the node set stay out, so a placement never bends or drags edges to
          // outside nodes.
          if (isMember[edge.Source] && isMember[edge.Target])
          {
            PlacementItem edgeItem = new PlacementItem(edge, edge, PlacementItemKind.mGc);
            Items.Add(edgeItem);
            foreach (EdgeLabel label in edge.Labels)
            {
              PlacementItem labelItem = new PlacementItem(label, edge, PlacementItemKind.UGq);
              Items.Add(labelItem);
            }
          }
        }
      }

      /// <summary>
      /// A zero shift is skipped so no layout is touched needlessly; otherwise every item is
      /// shifted, and PlacementItem.Move only changes nodes and bends.
      /// </summary>
      public void Move(double dx, double dy)
      {
        if (!(dx == 0.0 && dy == 0.0))
        {
          foreach (PlacementItem item in Items)
          {
            item.Move(dx, dy);
          }
        }
      }

      /// <summary>
      /// The union of all item bounds; edges contribute the box of their path points and labels
      /// their layout bounds.
      /// </summary>
      public RectD Bounds
      {
        get
        {
          double minX = double.MaxValue;
          double minY = double.MaxValue;
          double maxX = double.MinValue;
          double maxY = double.MinValue;
          foreach (PlacementItem item in Items)
          {
            RectD bounds = item.Bounds;
            minX = Math.Min(minX, bounds.X);
            minY = Math.Min(minY, bounds.Y);
            maxX = Math.Max(maxX, bounds.X + bounds.Width);
            maxY = Math.Max(maxY, bounds.Y + bounds.Height);
          }
          return new RectD(minX, minY, maxX - minX, maxY - minY);
        }
      }

      public object Source => source;

      public bool IsObstacle => isObstacle;

      public YList<Node> Nodes => nodes;

      public YList<PlacementItem> Items
      {
        get => items;
        private set => items = value;
      }
    }

    /// <summary>
    /// Wraps one node, edge or label for placement. Kind decides how it is measured and moved: mGc
    /// items hold an Edge, HG9 a Node, UGq an EdgeLabel and kGt a NodeLabel.
    /// </summary>
    internal sealed class PlacementItem : IPlaneObject
    {
      /// <summary>
      /// Owner is the node for node items and the edge for edge and label items created by
      /// PlacementGroup.
      /// </summary>
      internal object Item;

      internal object Owner;

      internal readonly PlacementItemKind Kind;

      internal PlacementItem(object item, object owner, PlacementItemKind kind)
      {
        Item = item;
        Owner = owner;
        Kind = kind;
      }

      /// <summary>
      /// Both label kinds count as labels for the IgnoreLabels filters.
      /// </summary>
      public bool IsLabel => Kind == PlacementItemKind.kGt || Kind == PlacementItemKind.UGq;

      /// <summary>
      /// Edges move only their bends and nodes their location; label kinds fall through both
      /// branches and are not moved by this method.
      /// </summary>
      public void Move(double dx, double dy)
      {
        if (Kind == PlacementItemKind.mGc)
        {
          foreach (Bend bend in ((Edge) Item).Bends)
          {
            bend.X += dx;
            bend.Y += dy;
          }
        }
        else if (Kind == PlacementItemKind.HG9)
        {
          Node node = (Node) Item;
          node.Layout.SetLocation(node.Layout.X + dx, node.Layout.Y + dy);
        }
      }

      /// <summary>
      /// Edge bounds span all path points, so a long straight edge has a thin box along its own
      /// axis. Any kind other than mGc, UGq and kGt is treated as a node.
      /// </summary>
      public RectD Bounds
      {
        get
        {
          if (Kind == PlacementItemKind.mGc)
          {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (PointD point in GraphPathHelpers.GetPathPoints((Edge) Item))
            {
              minX = Math.Min(minX, point.X);
              minY = Math.Min(minY, point.Y);
              maxX = Math.Max(maxX, point.X);
              maxY = Math.Max(maxY, point.Y);
            }
            return new RectD(minX, minY, maxX - minX, maxY - minY);
          }
          if (Kind == PlacementItemKind.UGq)
          {
            return ((EdgeLabel) Item).Layout.GetBounds();
          }
          if (Kind == PlacementItemKind.kGt)
          {
            return ((NodeLabel) Item).Layout.GetBounds();
          }
          NodeLayout layout = ((Node) Item).Layout;
          return new RectD(layout.X, layout.Y, layout.Width, layout.Height);
        }
      }

      /// <summary>
      /// Edges are tested segment by segment so an edge whose box crosses the rectangle but whose
      /// path does not is not counted; other items use rectangle overlap of their bounds.
      /// </summary>
      public bool Intersects(
        RectD rectangle)
      {
        if (Kind == PlacementItemKind.mGc)
        {
          foreach (LineSegment segment in GraphPathHelpers.GetPathSegments((Edge) Item))
          {
            if (segment.Intersects(rectangle))
            {
              return true;
            }
          }
          return false;
        }
        return RectangleOps.Overlaps(rectangle, Bounds);
      }
    }

    /// <summary>
    /// A bit grid over global cell coordinates: X and Y are the cells of its top-left corner, and
    /// cell (x, y) maps to bit (y − Y)·Width + (x − X). Searches move the grid by changing X and Y,
    /// leaving the bits untouched.
    /// </summary>
    internal sealed class OccupancyGrid
    {
      internal int Width;

      internal int Height;

      internal int X;

      internal int Y;

      /// <summary>
      /// The total translation since creation, in cells. Callers multiply it by GridSize to move
      /// the real items, so every change of X and Y that is kept must also be added here.
      /// </summary>
      internal int OffsetX;

      internal int OffsetY;

      GrowableBitSet cells;

      /// <summary>
      /// The least overlap seen in the current best-effort search and the offset that gave it, both
      /// reset at the start of each search.
      /// </summary>
      int bestOverlap;

      int bestDx;

      int bestDy;

      readonly ComponentPlacer placer;

      /// <summary>
      /// The bit set is sized width·height, which GetMinimumGridSize keeps within int range.
      /// </summary>
      internal OccupancyGrid(ComponentPlacer owner, int x, int y, int width, int height)
      {
        placer = owner;
        Width = width;
        Height = height;
        X = x;
        OffsetX = 0;
        Y = y;
        OffsetY = 0;
        cells = new GrowableBitSet(width*height);
      }

      internal int GetOffsetX() => OffsetX;

      internal int GetOffsetY() => OffsetY;

      /// <summary>
      /// Fills rows minY up to but not including maxY, passing the column range unchanged to
      /// SetRow.
      /// </summary>
      internal void FillRect(
        int minX,
        int minY,
        int maxX,
        int maxY)
      {
        for (int y = minY; y < maxY; y++)
        {
          SetRow(minX, maxX, y, true);
        }
      }

      /// <summary>
      /// Fills each empty cell whose row has set cells on both sides and whose column has set cells
      /// above and below, closing areas enclosed by items.
      /// </summary>
      internal void FillHoles()
      {
        int[] rowMin = new int[Height];
        int[] rowMax = new int[Height];
        int[] columnMin = new int[Width];
        int[] columnMax = new int[Width];
        for (int i = 0; i < rowMin.Length; i++)
        {
          rowMin[i] = Width;
          rowMax[i] = -1;
        }
        for (int j = 0; j < columnMin.Length; j++)
        {
          columnMin[j] = Height;
          columnMax[j] = -1;
        }
        // One pass over the set bits records, for each row and each column, the first and last set
        // cell; rows or columns without any keep Width or Height as the minimum and −1 as the
        // maximum, so the fill loop skips them.
        int index = cells.PgX(0);
        while (index >= 0)
        {
          int column = index%Width;
          int row = index/Width;
          rowMin[row] = Math.Min(rowMin[row], column);
          columnMin[column] = Math.Min(columnMin[column], row);
          rowMax[row] = Math.Max(rowMax[row], column);
          columnMax[column] = Math.Max(columnMax[column], row);
          index = cells.PgX(index + 1);
        }
        int rowStart = 0;
        // Within a row's set span, runs of columns whose vertical span covers this row are filled
        // using Qg5, the same call SetRow uses when setting cells.
        for (int row = 0; row < Height; row++)
        {
          for (int column = rowMin[row]; column < rowMax[row]; column++)
          {
            if (columnMin[column] <= row && columnMax[column] >= row)
            {
              int end;
              for (end = column + 1; end < columnMin.Length && end < columnMax.Length && columnMin[end] <= row && columnMax[end] >= row; end++)
              {
              }
              cells.Qg5(rowStart + column, rowStart + end);
            }
          }
          rowStart += Width;
        }
      }

      /// <summary>
      /// Searches rings of growing radius around the component's center cell for a free center
      /// lying on a candidate track. At each radius a better crossing within reach is preferred
      /// over the track point. On success the grid stays translated to the chosen cell and the
      /// candidate is returned.
      /// </summary>
      internal SnapCandidate FindLinePosition(
        OccupancyGrid obstacles,
        int centerX,
        int centerY,
        int step,
        int maxSteps,
        bool useBestEffort,
        NodeCenterGridCells restrictions,
        YList<RoutingTrack> segments,
        YList<SnapCandidate> intersections,
        bool preferredOnly)
      {
        bestOverlap = int.MaxValue;
        bestDx = 0;
        bestDy = 0;
        int gridCenterX = X + Width/2;
        int gridCenterY = Y + Height/2;
        // Aligns the grid's own center with the component's center cell; gridCenterX and
        // gridCenterY then keep this start cell for the whole search.
        Translate(centerX - gridCenterX, centerY - gridCenterY);
        gridCenterX = X + Width/2;
        gridCenterY = Y + Height/2;
        SnapCandidate candidate = null;
        // maxSteps 0 skips the loop entirely. Failed TryOffset calls restore X and Y, so every
        // radius is measured from the same start cell.
        for (int radius = 0; radius < maxSteps; radius += step)
        {
          if (!placer.HasTimeLeft())
          {
            break;
          }
          // The first candidate found ends the loop one way or another; when none is found at this
          // radius, the next radius is tried.
          candidate = FindLineCandidate(obstacles, radius, restrictions, segments, useBestEffort, preferredOnly);
          if (candidate == null)
          {
            continue;
          }
          double distance = Math.Sqrt((double) ((gridCenterX - candidate.X)*(gridCenterX - candidate.X) +
                                                (gridCenterY - candidate.Y)*(gridCenterY - candidate.Y)));
          if (intersections != null && intersections.tRP != 0)
          {
            int dx = gridCenterX - candidate.X;
            int dy = gridCenterY - candidate.Y;
            // TryOffset already moved the grid onto the candidate; adding the reverse offset
            // returns it to the start so crossings can be tried from there.
            X += dx;
            Y += dy;
            OffsetX += dx;
            OffsetY += dy;
            IComparer<SnapCandidate> comparer = new SnapCandidateComparer(placer, gridCenterX, gridCenterY);
            intersections.Sort(comparer);
            foreach (SnapCandidate intersection in intersections)
            {
              if (comparer.Compare(intersection, candidate) >= 0)
              {
                continue;
              }
              // A crossing is taken when it sorts before the candidate, passes TryOffset, and lies
              // either within max(LineSnapDistance / GridSize, candidate distance) of the start or
              // within 15 world units of the candidate. Example: 200 / 10 gives a reach of 20
              // cells.
              if ((!(PointD.Distance(gridCenterX, gridCenterY, intersection.X, intersection.Y) <
                      Math.Max(placer.LineSnapDistance/placer.GridSize, distance)) &&
                    !(PointD.Distance(candidate.X, candidate.Y, intersection.X,
                                      intersection.Y) < 15.0/placer.GridSize)) ||
                  !TryOffset(obstacles, intersection.X - gridCenterX, intersection.Y - gridCenterY, restrictions, useBestEffort))
              {
                continue;
              }
              return intersection;
            }
            // No crossing qualified, so the grid goes back onto the candidate found on the ring.
            X -= dx;
            Y -= dy;
            OffsetX -= dx;
            OffsetY -= dy;
          }
          // A candidate at radius 0 means the center already lies on a track; the search then ends
          // with null and the grid at its start cell.
          if (radius != 0)
          {
            return candidate;
          }
          return null;
        }
        // Every found candidate returns inside the loop, so this branch is reached only after a
        // time-out or exhausted radii, and it applies the least-overlap offset that TryOffset
        // recorded.
        if (useBestEffort)
        {
          X += bestDx;
          Y += bestDy;
          OffsetX += bestDx;
          OffsetY += bestDy;
          return candidate;
        }
        return null;
      }

      /// <summary>
      /// Tries rings of growing radius around the component's center cell until one offset is free
      /// and allowed. Returns true with the grid translated there, or false after the limit or a
      /// time-out, having applied the least-overlap offset only in best-effort mode.
      /// </summary>
      internal bool FindFreePosition(
        OccupancyGrid obstacles,
        int centerX,
        int centerY,
        int step,
        int maxSteps,
        NodeCenterGridCells restrictions,
        bool useBestEffort)
      {
        bestOverlap = int.MaxValue;
        bestDx = 0;
        bestDy = 0;
        int gridCenterX = X + Width/2;
        int gridCenterY = Y + Height/2;
        // Unlike PlaceFree's first test at the built position, this search starts from the center
        // cell, so even radius 0 can mean a shift of part of a cell.
        Translate(centerX - gridCenterX, centerY - gridCenterY);
        for (int radius = 0; radius < maxSteps; radius += step)
        {
          if (!placer.HasTimeLeft())
          {
            break;
          }
          if (TryRing(obstacles, 0, 0, radius, restrictions, useBestEffort))
          {
            return true;
          }
        }
        if (useBestEffort)
        {
          X += bestDx;
          Y += bestDy;
          OffsetX += bestDx;
          OffsetY += bestDy;
        }
        return false;
      }

      /// <summary>
      /// At radius 0, returns a track that passes through the grid center when that spot is free.
      /// Otherwise it intersects the circle of this radius with every track, sorts the points and
      /// returns the first free one, leaving the grid moved there; null when none fits.
      /// </summary>
      internal SnapCandidate FindLineCandidate(
        OccupancyGrid obstacles,
        int radius,
        NodeCenterGridCells restrictions,
        YList<RoutingTrack> segments,
        bool useBestEffort,
        bool preferredOnly)
      {
        int gridCenterX = X + Width/2;
        int gridCenterY = Y + Height/2;
        if (radius == 0)
        {
          foreach (RoutingTrack segment in segments)
          {
            // With preferredOnly, vertical tracks are never used as candidates.
            if (!preferredOnly || segment.IsHorizontal())
            {
              PointD center = new PointD(gridCenterX, gridCenterY);
              if (segment.GetSegment().Contains(center, 1E-08) && TryOffset(obstacles, 0, 0, restrictions, useBestEffort))
              {
                return new SnapCandidate(center, segment.GetPriority(), segment);
              }
            }
          }
          return null;
        }
        PointD gridCenter = new PointD(gridCenterX, gridCenterY);
        YList<SnapCandidate> candidates = new YList<SnapCandidate>();
        foreach (RoutingTrack segment in segments)
        {
          if (preferredOnly && !segment.IsHorizontal())
          {
            continue;
          }
          PointD[] points;
          // Vertical tracks meet the circle at up to two points with the same x, horizontal ones
          // at up to two points with the same y; points outside the track's extent are dropped by
          // the Contains check below.
          if (segment.GetStart().X == segment.GetEnd().X)
          {
            points = IntersectCircleWithVertical(gridCenter, radius, segment.GetStart().X);
          }
          else
          {
            points = IntersectCircleWithHorizontal(gridCenter, radius, segment.GetStart().Y);
          }
          if (points == null)
          {
            continue;
          }
          for (int i = 0; i < points.Length; i++)
          {
            if (segment.GetSegment().Contains(points[i], 1E-08))
            {
              int weight = segment.GetPriority();
              candidates.Add(new SnapCandidate(points[i], weight, segment));
            }
          }
        }
        // The comparer has no reference cell here, so points of one ring are ordered only by
        // segment count and weight.
        IComparer<SnapCandidate> comparer = new SnapCandidateComparer(placer);
        candidates.Sort(comparer);
        foreach (SnapCandidate candidate in candidates)
        {
          if (TryOffset(obstacles, candidate.X - gridCenterX, candidate.Y - gridCenterY, restrictions, useBestEffort))
          {
            return candidate;
          }
        }
        return null;
      }

      /// <summary>
      /// Tries offsets on an approximate circle of the given radius around (dx, dy), eight
      /// symmetric points per step in a fixed order, and stops at the first that TryOffset accepts.
      /// Example: radius 1 tries only the four axis neighbours; radius 2 tries (±2,0), (0,±2) and
      /// (±1,±1).
      /// </summary>
      internal bool TryRing(OccupancyGrid obstacles, int dx, int dy, int radius, NodeCenterGridCells restrictions, bool useBestEffort)
      {
        if (radius == 0)
        {
          return TryOffset(obstacles, dx, dy, restrictions, useBestEffort);
        }
        int outer = radius;
        int inner = 0;
        int radiusSquared = radius*radius;
        int current = radiusSquared;
        while (outer >= inner)
        {
          if (TryOffset(obstacles, dx + outer, dy + inner, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx + outer, dy - inner, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx - outer, dy + inner, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx - outer, dy - inner, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx + inner, dy + outer, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx + inner, dy - outer, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx - inner, dy + outer, restrictions, useBestEffort))
          {
            return true;
          }
          if (TryOffset(obstacles, dx - inner, dy - outer, restrictions, useBestEffort))
          {
            return true;
          }
          // current tracks the squared distance of the walked point: while it stays below radius²,
          // inner grows; otherwise outer shrinks as inner grows, until the two cross.
          if (current < radiusSquared)
          {
            current += 1 + 2*inner;
            inner++;
          }
          else
          {
            current += 2 - 2*outer + 2*inner;
            outer--;
            inner++;
          }
        }
        return false;
      }

      /// <summary>
      /// Tests the grid moved by (dx, dy) from where it stands now. It rejects offsets whose center
      /// the restrictions disallow. Without best effort it requires no shared cells; with best
      /// effort it counts shared cells, remembers the smallest count and still only accepts zero.
      /// On acceptance the move is kept and added to the offsets.
      /// </summary>
      private bool TryOffset(OccupancyGrid obstacles, int dx, int dy, NodeCenterGridCells restrictions, bool useBestEffort)
      {
        // The tested point is the grid's center in cell units, including the half-cell of an odd
        // width or height.
        PointD point = new PointD(dx + X + Width*0.5, dy + Y + Height*0.5);
        if (restrictions != null && !restrictions.IsAllowed(point))
        {
          return false;
        }
        if (!useBestEffort)
        {
          return TryOffsetWithoutOverlap(obstacles, dx, dy);
        }
        X += dx;
        Y += dy;
        // Counting every shared cell costs more than stopping at the first one, so the count is
        // only taken when best effort needs the overlap size.
        int overlap = CountOverlap(obstacles);
        if (overlap < bestOverlap)
        {
          bestOverlap = overlap;
          bestDx = dx;
          bestDy = dy;
        }
        if (overlap == 0)
        {
          OffsetX += dx;
          OffsetY += dy;
          return true;
        }
        X -= dx;
        Y -= dy;
        return false;
      }

      /// <summary>
      /// Keeps the move and records it in the offsets only when no cell is shared with obstacles;
      /// otherwise X and Y return to their old values.
      /// </summary>
      private bool TryOffsetWithoutOverlap(OccupancyGrid obstacles, int dx, int dy)
      {
        X += dx;
        Y += dy;
        if (!Overlaps(obstacles))
        {
          OffsetX += dx;
          OffsetY += dy;
          return true;
        }
        X -= dx;
        Y -= dy;
        return false;
      }

      /// <summary>
      /// Counts cells set in both grids inside their common rectangle; disjoint grids give an empty
      /// range and 0.
      /// </summary>
      private int CountOverlap(OccupancyGrid other)
      {
        int minX = Math.Max(X, other.X);
        int maxX = Math.Min(X + Width, other.X + other.Width);
        int minY = Math.Max(Y, other.Y);
        int maxY = Math.Min(Y + Height, other.Y + other.Height);
        int count = 0;
        for (int x = minX; x < maxX; x++)
        {
          for (int y = minY; y < maxY; y++)
          {
            if (IsSet(x, y) && other.IsSet(x, y))
            {
              count++;
            }
          }
        }
        return count;
      }

      /// <summary>
      /// Cells outside this grid read as empty, which lets overlap tests probe any global cell.
      /// </summary>
      public bool IsSet(int x, int y)
      {
        if (x < X || x >= X + Width || y < Y || y >= Y + Height)
        {
          return false;
        }
        int index = (y - Y)*Width + x - X;
        return cells.ogW(index);
      }

      /// <summary>
      /// Unlike IsSet, writing outside the grid throws, so callers must size the grid to cover
      /// every cell they mark.
      /// </summary>
      public void Set(int x, int y, bool value)
      {
        if (x < X || x >= X + Width || y < Y || y >= Y + Height)
        {
          throw new IndexOutOfRangeException();
        }
        int index = (y - Y)*Width + x - X;
        if (value)
        {
          cells.Cg2(index);
        }
        else
        {
          cells.qgd(index);
        }
      }

      /// <summary>
      /// toX must lie below X + Width, so callers pass an end column inside the grid.
      /// </summary>
      public void SetRow(
        int fromX,
        int toX,
        int y,
        bool value)
      {
        if (fromX < X || toX >= X + Width || y < Y || y >= Y + Height)
        {
          throw new IndexOutOfRangeException();
        }
        int startIndex = (y - Y)*Width + fromX - X;
        int endIndex = (y - Y)*Width + toX - X;
        if (value)
        {
          cells.Qg5(startIndex, endIndex);
        }
        else
        {
          cells.kgy(startIndex, endIndex);
        }
      }

      /// <summary>
      /// Changes both position and offsets, so the move becomes part of the shift the group later
      /// receives.
      /// </summary>
      public void Translate(int dx, int dy)
      {
        X += dx;
        Y += dy;
        OffsetX += dx;
        OffsetY += dy;
      }

      /// <summary>
      /// Grows this grid to the union of both extents when the other grid does not fit inside it,
      /// then copies each of the other grid's set cells to the same global cell here.
      /// </summary>
      public void Merge(OccupancyGrid other)
      {
        if (other.X < X || other.X >= X + Width || other.Y < Y ||
            other.Y >= Y + Height || other.X + other.Width > X + Width ||
            other.Y + other.Height > Y + Height)
        {
          Resize(Math.Min(other.X, X), Math.Min(other.Y, Y), Math.Max(other.X + other.Width, X + Width),
                 Math.Max(other.Y + other.Height, Y + Height));
        }
        for (int index = other.cells.PgX(0); index >= 0; index = other.cells.PgX(index + 1))
        {
          int x = index%other.Width + other.X;
          int y = index/other.Width + other.Y;
          int targetIndex = x - X + (y - Y)*Width;
          cells.Cg2(targetIndex);
        }
      }

      /// <summary>
      /// Rebuilds the bit set for the new extent, copying each set cell to its global position
      /// under the new origin; the max bounds are exclusive.
      /// </summary>
      internal void Resize(int minX, int minY, int maxX, int maxY)
      {
        int newWidth = maxX - minX;
        GrowableBitSet newCells = new GrowableBitSet(newWidth*(maxY - minY));
        int index = cells.PgX(0);
        while (index >= 0)
        {
          int x = index%Width + X;
          int y = index/Width + Y;
          newCells.Cg2(x - minX + (y - minY)*newWidth);
          index = cells.PgX(index + 1);
        }
        cells = newCells;
        X = minX;
        Y = minY;
        Width = newWidth;
        Height = maxY - minY;
      }

      /// <summary>
      /// Reports whether any cell is set in both grids. After a quick rejection of disjoint
      /// extents, it walks the set cells of both inside the shared window in row-major order and
      /// always advances the one that is behind, stopping at the first common cell.
      /// </summary>
      public bool Overlaps(OccupancyGrid other)
      {
        if (other.X >= X + Width || other.Y >= Y + Height ||
            other.X + other.Width <= X || other.Y + other.Height <= Y)
        {
          return false;
        }
        OccupancyGrid grid = this;
        int minX = Math.Max(grid.X, other.X);
        int maxX = Math.Min(grid.X + grid.Width, other.X + other.Width);
        int minY = Math.Max(grid.Y, other.Y);
        int maxY = Math.Max(grid.Y + grid.Height, other.Y + other.Height);
        if (minX < maxX && minY < maxY)
        {
          int gridIndex = grid.NextSetCell(minX, minY, minX, minY, maxX, maxY);
          int otherIndex = other.NextSetCell(minX, minY, minX, minY, maxX, maxY);
          // Each step moves the earlier of the two positions forward to at least the other's cell,
          // so neither grid's bits are scanned more than once.
          while (gridIndex >= 0 && otherIndex >= 0)
          {
            int gridX = gridIndex%grid.Width + grid.X;
            int otherX = otherIndex%other.Width + other.X;
            int gridY = gridIndex/grid.Width + grid.Y;
            int otherY = otherIndex/other.Width + other.Y;
            if (gridY == otherY)
            {
              if (gridX == otherX)
              {
                return true;
              }
              if (gridX < otherX)
              {
                gridIndex = grid.NextSetCell(otherX, otherY, minX, minY, maxX, maxY);
              }
              else
              {
                otherIndex = other.NextSetCell(gridX, gridY, minX, minY, maxX, maxY);
              }
            }
            else if (gridY < otherY)
            {
              gridIndex = grid.NextSetCell(otherX, otherY, minX, minY, maxX, maxY);
            }
            else
            {
              otherIndex = other.NextSetCell(gridX, gridY, minX, minY, maxX, maxY);
            }
          }
          return false;
        }
        return false;
      }

      /// <summary>
      /// Returns the local index of the first set cell at or after global cell (x, y) that lies
      /// inside the given global window, or −1. The window is converted to local columns and rows
      /// first; a position left of the window jumps to its first column, one right of it to the
      /// start of the next row.
      /// </summary>
      public int NextSetCell(int x, int y, int minX, int minY, int maxX, int maxY)
      {
        int index = x - X + (y - Y)*Width;
        minX -= X;
        maxX -= X;
        minY -= Y;
        maxY -= Y;
        bool inside = index >= 0 && index%Width >= minX && index%Width < maxX && index/Width >= minY &&
                      index/Width < maxY;
        while (true)
        {
          if (!inside)
          {
            if (index%Width < minX)
            {
              index += minX - index%Width;
            }
            else
            {
              index += Width - index%Width;
            }
          }
          index = cells.PgX(index);
          if (index < 0)
          {
            return -1;
          }
          if (index%Width >= minX && index%Width < maxX && index/Width >= minY && index/Width < maxY)
          {
            break;
          }
          // A set cell found outside the window forces the jump logic above before the next
          // lookup.
          inside = false;
        }
        return index;
      }

      /// <summary>
      /// Substituting the line's y into the circle equation gives x² + p·x + q = 0. Example: center
      /// (10,10), radius 5, y 13 gives p −20 and q 84, so the discriminant 16 yields x 6 and 14.
      /// Null when the line misses the circle, one point when it touches it.
      /// </summary>
      [CanBeNull]
      private PointD[] IntersectCircleWithHorizontal(
        PointD center,
        double radius,
        double y)
      {
        double p = -2.0*center.X;
        double q = center.X*center.X + y*y - 2.0*center.Y*y + center.Y*center.Y - radius*radius;
        double discriminant = p*p/4.0 - q;
        if (discriminant < 0.0)
        {
          return null;
        }
        PointD[] result;
        if (discriminant == 0.0)
        {
          result = new PointD[1] {new PointD(-p/2.0, y)};
        }
        else
        {
          result = new PointD[2];
          discriminant = Math.Sqrt(discriminant);
          result[0] = new PointD(-p/2.0 - discriminant, y);
          result[1] = new PointD(-p/2.0 + discriminant, y);
        }
        return result;
      }

      /// <summary>
      /// The same quadratic with the axes swapped, solving for y on the vertical line x.
      /// </summary>
      [CanBeNull]
      private PointD[] IntersectCircleWithVertical(
        PointD center,
        double radius,
        double x)
      {
        double p = -2.0*center.Y;
        double q = center.Y*center.Y + x*x - 2.0*center.X*x + center.X*center.X - radius*radius;
        double discriminant = p*p/4.0 - q;
        if (discriminant < 0.0)
        {
          return null;
        }
        PointD[] result;
        if (discriminant == 0.0)
        {
          result = new PointD[1] {new PointD(x, -p/2.0)};
        }
        else
        {
          result = new PointD[2];
          discriminant = Math.Sqrt(discriminant);
          result[0] = new PointD(x, -p/2.0 - discriminant);
          result[1] = new PointD(x, -p/2.0 + discriminant);
        }
        return result;
      }

      /// <summary>
      /// Draws the grid row by row with '#' for set cells and '.' for empty ones, preceded by its
      /// origin cell.
      /// </summary>
      public override string ToString()
      {
        StringBuilder builder = new StringBuilder(Width*Height + Height + 1);
        int index = 0;
        for (int row = 0; row < Height; row++)
        {
          for (int column = 0; column < Width; column++)
          {
            if (cells.ogW(index))
            {
              builder.Append('#');
            }
            else
            {
              builder.Append('.');
            }
            index++;
          }
          builder.Append('\n');
        }
        return "x: " + X + " y: " + Y + "\n" + builder;
      }
    }
  }
}
