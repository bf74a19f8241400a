/*
 * Charges port violation cost in the orthogonal path search when an edge end is restricted,
 * lowered to the cheapest matching port candidate, and feeds candidate points into the search.
 * InitializeCurrentPathRequest reads the cost and the edge's candidate data. It adds cells at
 * candidate points outside the end nodes as extra source or target cells, and registers the
 * extension as interval provider when there are target candidates. While searching,
 * CalculateAllCosts sets inSourceArea before handing over to the base cost calculation, and
 * CalculateCosts reads that flag. AppendStartEntrances and VNiA add point-sized entrances and
 * intervals at candidates. FinalizeCurrentEdge records the best matches and pins fixed ones as
 * path end points.
 */
namespace W3 {
  /// <summary>
  /// Adds port violation cost to the path search at restricted ends, lowered to a matching port
  /// candidate's cost where one applies, and adds candidate points as entrances and intervals.
  /// </summary>
  internal sealed class PortCandidatePathSearchExtension : zaldaNia.Layout.Router.PathSearchExtension, xWSC {
    private bool sourceRestricted;
    private bool targetRestricted;
    /// <summary>
    /// Holds a list only while it is non-empty. A non-null value also shows that the extension is
    /// registered as interval provider.
    /// </summary>
    private System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> targetCandidates;
    private double violationCost;
    /// <summary>
    /// Set for each step in CalculateAllCosts and read by CalculateCosts, so it holds only for the
    /// step being costed.
    /// </summary>
    private bool inSourceArea;
    /// <summary>
    /// When false, the cost, start entrance and path end hooks do nothing for the request.
    /// </summary>
    private bool active;

    protected internal override void CleanUp() {
      base.CleanUp();
      // Drops the target list so that a finished search keeps no candidates.
      this.targetCandidates = (System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>) null;
    }

    protected internal override void InitializeCurrentPathRequest() {
      base.InitializeCurrentPathRequest();
      // A non-positive violation cost switches the extension off for this request.
      this.violationCost = this.Context.CurrentEdgeDescriptor.EdgeRouterCosts.PortViolationCost;
      if (this.violationCost <= 0.0) {
        this.active = false;
      }
      else {
        EdgePortCandidateAssignment portData = this.Context.CurrentRequest.GetPortCandidateInfo();
        // The bool selects the edge end throughout: true for source, false for target.
        this.sourceRestricted = portData.xWqM(true);
        this.targetRestricted = portData.xWqM(false);
        this.active = this.sourceRestricted || this.targetRestricted;
        if (!this.active)
          return;
        // Source candidates only add cells here; their start entrances are built later in
        // AppendStartEntrances.
        System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> sourceCandidates = portData.gWqO(true);
        if (sourceCandidates != null && sourceCandidates.Count > 0) {
          this.AddCandidateCells(this.Context.CurrentRequest, portData, sourceCandidates, true);
        }
        this.targetCandidates = portData.gWqO(false);
        if (this.targetCandidates != null && this.targetCandidates.Count > 0) {
          this.AddCandidateCells(this.Context.CurrentRequest, portData, this.targetCandidates, false);
          // Registered only when target candidates exist; FinalizePath and
          // CancelCurrentPathRequest undo it under the same condition.
          this.Context.GetPathSearch().AddIntervalProvider(this);
        }
        else
          this.targetCandidates = (System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>) null;
      }
    }

    private void AddCandidateCells(zaldaNia.Layout.Router.PathSearchRequest request, EdgePortCandidateAssignment portData, System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> candidates, bool atSource) {
      // Example: node bounds run from x 0 to 10. A candidate at x 10 lies in the widened rectangle
      // and is skipped. One at x 12 adds every cell touching a tiny square around it, which is
      // more than one cell when the point sits on a cell border.
      zaldaNia.Geometry.RectD bounds = (atSource ? request.Source : request.Target).Bounds;
      // Bounds widened by 1E-06 so points on the border count as inside; only candidates outside
      // the node add cells.
      zaldaNia.Geometry.RectD rectD = new zaldaNia.Geometry.RectD(bounds.X - 1E-06, bounds.Y - 1E-06, bounds.Width + 2E-06, bounds.Height + 2E-06);
      foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in candidates) {
        zaldaNia.Geometry.PointD location = portData.vWqr(layoutPortCandidate, atSource);
        if (!rectD.Contains(location, 0.0)) {
          zaldaNia.Geometry.RectD area = new zaldaNia.Geometry.RectD(location.X - 1E-06, location.Y - 1E-06, 2E-06, 2E-06);
          foreach (zaldaNia.Layout.Router.PartitionCell partitionCell in this.Configuration.Partition.GetIntersectingCells(area)) {
            if (atSource)
              this.Context.AddSourceCell(partitionCell);
            else
              this.Context.AddTargetCell(partitionCell);
          }
        }
      }
    }

    protected internal override void CancelCurrentPathRequest() {
      base.CancelCurrentPathRequest();
      // Mirrors the registration condition, so the provider is removed only when it was added for
      // this request.
      if (!this.active || this.targetCandidates == null)
        return;
      this.Context.GetPathSearch().RemoveIntervalProvider(this);
    }

    protected internal override void FinalizePath(zaldaNia.Layout.Router.PathSearchResult result) {
      base.FinalizePath(result);
      if (!this.active || this.targetCandidates == null)
        return;
      this.Context.GetPathSearch().RemoveIntervalProvider(this);
    }

    internal override void CalculateAllCosts(zaldaNia.Layout.Router.CellEntrance currentEntrance, zaldaNia.Layout.Router.PartitionCell enteredCell, zaldaNia.Layout.Router.OrthogonalInterval[] enterIntervals, zaldaNia.Layout.Router.EdgeCellInfo[] lastEdgeCellInfos, double[] costs, double[] maxAllowedCosts) {
      if (!this.active)
        return;
      // The source cost applies only while every cell back to the start is a source cell, i.e. the
      // path is still leaving the source.
      this.inSourceArea = this.sourceRestricted;
      // The walk includes the current entrance's own cell. With entrances in source cells S1 and
      // S2 the flag stays true, and one entrance in a non-source cell along the way clears it.
      for (zaldaNia.Layout.Router.CellEntrance previousEntrance = currentEntrance; this.inSourceArea && previousEntrance != null; previousEntrance = previousEntrance.PreviousEntrance)
        this.inSourceArea = this.Context.IsSourceCell(previousEntrance.Cell);
      base.CalculateAllCosts(currentEntrance, enteredCell, enterIntervals, lastEdgeCellInfos, costs, maxAllowedCosts);
    }

    protected override double CalculateCosts(zaldaNia.Layout.Router.CellEntrance currentEntrance, zaldaNia.Layout.Router.PartitionCell enteredCell, zaldaNia.Layout.Router.OrthogonalInterval enterInterval, zaldaNia.Layout.Router.EdgeCellInfo lastEdgeCellInfo, double maxAllowedCosts) {
      zaldaNia.Layout.Router.PartitionCell cell = currentEntrance.Cell;
      double sourceCost = 0.0;
      if (this.inSourceArea) {
        sourceCost = this.violationCost;
        // Example: a violation cost of 10 and matches costing 4 and 7 give 4; with no match the
        // full 10 stays.
        foreach (PortCandidateMatcher.CandidateMatch match in this.Context.CurrentRequest.GetPortCandidateInfo().SelectMatches(cell, enteredCell, enterInterval, true)) {
          sourceCost = System.Math.Min(sourceCost, match.Cost());
        }
      }
      // Stops early once the source part alone is over the limit.
      if (sourceCost > maxAllowedCosts)
        return sourceCost;
      // With a limit of 3 and a source cost of 4, the step returns 4 above without computing this
      // target cost.
      double targetCost = this.CalculateTargetCost(cell, enteredCell, enterInterval);
      return sourceCost + targetCost;
    }

    private double CalculateTargetCost(zaldaNia.Layout.Router.PartitionCell fromCell, zaldaNia.Layout.Router.PartitionCell toCell, zaldaNia.Layout.Router.OrthogonalInterval interval) {
      // The target cost applies only on the step that first enters the target area from outside.
      if (!this.targetRestricted || this.Context.IsTargetCell(fromCell) || !this.Context.IsTargetCell(toCell))
        return 0.0;
      EdgePortCandidateAssignment portData = this.Context.CurrentRequest.GetPortCandidateInfo();
      System.Collections.Generic.IList<PortCandidateMatcher.CandidateMatch> list = portData.SelectMatches(fromCell, toCell, interval, false);
      // Starts at the full violation cost, so entering the target area with no matching candidate
      // costs the full amount; otherwise the cheapest iWqE value wins.
      double cost = this.violationCost;
      foreach (PortCandidateMatcher.CandidateMatch match in list) {
        cost = System.Math.Min(cost, portData.iWqE(match));
      }
      return cost;
    }

    public void VNiA(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell cell, zaldaNia.Layout.Router.OrthogonalInterval interval, System.Collections.Generic.IList<zaldaNia.Layout.Router.OrthogonalInterval> intervals, zaldaNia.Layout.Router.PathSearchContext context) {
      if (this.targetCandidates == null || !this.Context.IsTargetCell(cell))
        return;
      EdgePortCandidateAssignment portData = this.Context.CurrentRequest.GetPortCandidateInfo();
      foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in portData.cWqY(this.targetCandidates, entrance.Cell, cell, false)) {
        zaldaNia.Geometry.PointD point = portData.vWqr(layoutPortCandidate, false);
        // Example: a vertical interval at x 5 spanning y 0 to 20 and a candidate at (5, 12) yield
        // a zero-length interval at y 12 on x 5.
        double coordinate = interval.Vertical ? point.Y : point.X;
        if (interval.Range.Contains(coordinate))
          intervals.Add(new zaldaNia.Layout.Router.OrthogonalInterval(coordinate, coordinate, interval.Location, interval.Vertical));
      }
    }

    /// <summary>
    /// A start entrance without a previous entrance costs nothing. Those built by
    /// AppendStartEntrances have the source cell as previous entrance, so they carry the source
    /// cost when the source is restricted.
    /// </summary>
    protected internal override double CalculateStartEntranceCost(zaldaNia.Layout.Router.CellEntrance entrance) {
      if (!this.active)
        return 0.0;
      zaldaNia.Layout.Router.CellEntrance from = entrance.PreviousEntrance;
      double sourceCost = 0.0;
      double targetCost = 0.0;
      if (from != null) {
        // Unlike CalculateCosts, this checks only the previous cell, not the whole chain.
        if (this.sourceRestricted && this.Context.IsSourceCell(from.Cell)) {
          sourceCost = this.violationCost;
          foreach (PortCandidateMatcher.CandidateMatch match in this.Context.CurrentRequest.GetPortCandidateInfo().SelectMatches(from.Cell, entrance.Cell, entrance.EnterInterval, true)) {
            sourceCost = System.Math.Min(sourceCost, match.Cost());
          }
        }
        targetCost = this.CalculateTargetCost(from.Cell, entrance.Cell, entrance.EnterInterval);
      }
      return sourceCost + targetCost;
    }

    protected internal override void AppendStartEntrances(System.Collections.Generic.IList<zaldaNia.Layout.Router.CellEntrance> entrances) {
      if (!this.active)
        return;
      EdgePortCandidateAssignment portData = this.Context.CurrentRequest.GetPortCandidateInfo();
      System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> list = portData.gWqO(true);
      if (list == null || list.Count == 0)
        return;
      FixedPortGroupNode sourceInfo = this.Context.CurrentRequest.GetMergeInfo();
      // node stays null when there is no merge info or uWu4 is false; then every non-source
      // neighbour may start entrances.
      zaldaNia.Layout.Graph.Node node = sourceInfo == null || !sourceInfo.uWu4() ? (zaldaNia.Layout.Graph.Node) null : sourceInfo.fWuZ();
      int index = 0;
      for (int count = this.Context.SourceCellCount(); index < count; ++index) {
        zaldaNia.Layout.Router.PartitionCell cell = this.Context.GetSourceCell(index);
        // One entrance per source cell, shared as PreviousEntrance by every entrance appended from
        // it.
        zaldaNia.Layout.Router.CellEntrance source = new zaldaNia.Layout.Router.CellEntrance(cell);
        foreach (zaldaNia.Layout.Router.PartitionCell partitionCell in this.Configuration.Partition.GetNeighbors(cell)) {
          // With a known source node, only neighbours overlapping that node start entrances.
          if (!this.Context.IsSourceCell(partitionCell) && (node == null || partitionCell.GetIntersectingNodes().Contains(node))) {
            zaldaNia.Layout.Router.OrthogonalInterval overlap = PathSearchEngine.GetCommonBorder(cell, partitionCell);
            foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in portData.cWqY(list, cell, partitionCell, true)) {
              zaldaNia.Geometry.PointD point = portData.vWqr(layoutPortCandidate, true);
              double coordinate = overlap.Vertical ? point.Y : point.X;
              // A candidate outside the common border of the two cells adds nothing for that
              // neighbour.
              if (overlap.Range.Contains(coordinate)) {
                zaldaNia.Layout.Direction direction = PathSearchEngine.GetEnterDirection(source, partitionCell);
                zaldaNia.Layout.Router.OrthogonalInterval orthogonalInterval = new zaldaNia.Layout.Router.OrthogonalInterval(coordinate, coordinate, overlap.Location, overlap.Vertical);
                entrances.Add(new zaldaNia.Layout.Router.CellEntrance(partitionCell) {
                  EnterDirection = new System.Nullable<zaldaNia.Layout.Direction>(direction),
                  EnterInterval = orthogonalInterval,
                  PreviousEntrance = source
                });
              }
            }
          }
        }
      }
    }

    protected internal override void FinalizeCurrentEdge() {
      base.FinalizeCurrentEdge();
      PathSearchResults pathResults = this.Context.GetPathSearchResults();
      zaldaNia.Layout.Graph.Edge currentEdge = this.Context.CurrentEdge;
      zaldaNia.Layout.Router.PathSearchResult pathSearchResult = pathResults.nWt1(currentEdge);
      // An edge with no search result keeps its candidate data unchanged.
      if (pathSearchResult == null)
        return;
      // Candidate data comes from the edge's adjacency handler here, not from the current request
      // as it does during the search.
      EdgePortCandidateAssignment portData = this.Context.GetAdjacencyHandler(currentEdge).GetPortCandidateInfo();
      System.Collections.Generic.IList<PortCandidateMatcher.CandidateMatch> sourceMatches = portData.WWq1(pathSearchResult, true);
      System.Collections.Generic.IList<PortCandidateMatcher.CandidateMatch> targetMatches = portData.WWq1(pathSearchResult, false);
      PortCandidateMatcher.CandidateMatch sourceMatch = PortCandidatePathSearchExtension.ChooseBestMatch(sourceMatches);
      PortCandidateMatcher.CandidateMatch targetMatch = PortCandidatePathSearchExtension.ChooseBestMatch(targetMatches);
      // The chosen matches are passed on even when null; ApplyMatch then pins only the fixed ones.
      portData.XWqo(pathSearchResult, sourceMatch, true);
      portData.XWqo(pathSearchResult, targetMatch, false);
      this.ApplyMatch(currentEdge, portData, sourceMatch, true);
      this.ApplyMatch(currentEdge, portData, targetMatch, false);
      // Every member of a group receives the same source match as this edge.
      SWMa group = this.Configuration.GetLayoutDataProvider().GetBorderedNetwork(currentEdge);
      if (group == null || group.HasGroupNode())
        return;
      foreach (zaldaNia.Layout.Graph.Edge member in group.GetEdges()) {
        this.Configuration.GetPortCandidateInfo(member).NWqw = sourceMatch;
      }
    }

    /// <summary>
    /// Prefers matches that are fixed, then lower cost; with equal rank the first stays.
    /// </summary>
    private static PortCandidateMatcher.CandidateMatch ChooseBestMatch(System.Collections.Generic.IList<PortCandidateMatcher.CandidateMatch> matches) {
      // Example: A costs 5 and is not fixed, B costs 8 and is fixed, C costs 3 and is fixed. B
      // replaces A because it is fixed, then C replaces B because it is cheaper; A never wins
      // back.
      if (matches.Count == 0)
        return (PortCandidateMatcher.CandidateMatch) null;
      if (matches.Count == 1)
        return matches[0];
      PortCandidateMatcher.CandidateMatch best = matches[0];
      // The loop also visits matches[0], which never replaces itself, since neither test holds for
      // the same entry.
      foreach (PortCandidateMatcher.CandidateMatch match in matches) {
        if (match.IsFixed() && !best.IsFixed() || match.IsFixed() == best.IsFixed() && match.Cost() < best.Cost())
          best = match;
      }
      return best;
    }

    private void ApplyMatch(zaldaNia.Layout.Graph.Edge edge, EdgePortCandidateAssignment portData, PortCandidateMatcher.CandidateMatch chosenMatch, bool atSource) {
      // Null or non-fixed matches leave the path end points untouched here.
      if (chosenMatch == null || !chosenMatch.IsFixed())
        return;
      // Uses the node candidate when it is fixed, otherwise the edge candidate.
      zaldaNia.Layout.LayoutPortCandidate candidate = chosenMatch.NodeCandidate != null && chosenMatch.NodeCandidate.IsConcrete ? chosenMatch.NodeCandidate : chosenMatch.EdgeCandidate;
      zaldaNia.Geometry.PointD pointD = portData.vWqr(candidate, atSource);
      // The source point goes to fW88 and the target point to dW8r of the edge's path.
      EdgeCellRoute edgePath = this.Context.GetPathSearchResults().GetPath(edge);
      if (atSource)
        edgePath.fW88(new System.Nullable<zaldaNia.Geometry.PointD>(pointD));
      else
        edgePath.dW8r(new System.Nullable<zaldaNia.Geometry.PointD>(pointD));
    }
  }
}
