/*
 * Routes edges for the base class iHw from the edge router's settings, answering per-edge queries
 * (edge distance, first and last segment lengths, curve styles, shortcuts, U-turn symmetry) from a
 * preprocessed descriptor mapper that falls back to the router's default descriptor. FWtf runs
 * first: it builds that mapper, puts adjusted copies in place of the descriptors of affected
 * curved edges, installs the mapper in the graph context and may enlarge MinimumNodeToEdgeDistance
 * by 3. mWtZ then runs qNob either directly or inside a label-keeping stage through CoreStage. For
 * edges where tKY holds, qNob subtracts the 15 again; it also subtracts the 3, registers labels,
 * edge groups and buses, runs the base routing and puts the original descriptor data back.
 * busEdges is filled during qNob and read by bNon.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;

namespace W3
{
  class fWtp : iHw
  {
    /// <summary>
    /// Set in FWtf when any edge's descriptor has a positive MinimumNodeToEdgeDistanceCost; it
    /// decides whether the +3 and -3 changes to the router's MinimumNodeToEdgeDistance happen.
    /// </summary>
    bool hasNodeToEdgeDistanceCosts;
    private readonly zaldaNia.Layout.Router.EdgeRouter router;
    /// <summary>
    /// Descriptor data found in the context before FWtf replaced it; it may stay null when there
    /// was none, and RestoreDescriptors uses it to put the context back.
    /// </summary>
    private IMapper<Edge, EdgeRouterEdgeDescriptor> originalDescriptors;
    /// <summary>
    /// Per-edge descriptors read by every query override; when null, GetDescriptor returns the
    /// router's default descriptor.
    /// </summary>
    private IMapper<Edge, EdgeRouterEdgeDescriptor> preprocessedDescriptors;
    
    /// <summary>
    /// Edges that belong to a bus, rebuilt on each qNob call when fHb holds; bNon reports edges
    /// outside this set.
    /// </summary>
    private HashSet<Edge> busEdges;

    internal fWtp(LayoutGraph aGraph, zaldaNia.Layout.Router.EdgeRouter aLayout): base (aGraph) {
      this.router = aLayout;
    }

    protected override double xNoQ(Edge edge)
    {
      return GetDescriptor(edge, preprocessedDescriptors).MinimumEdgeDistance;
    }

    protected override double UNoi(Edge edge)
    {
      return this.router.MinimumNodeToEdgeDistance;
    }

    protected override double UNoi(Node node)
    {
      return this.router.MinimumNodeToEdgeDistance;
    }

    protected override double tNoD(Edge edge)
    {
      return GetDescriptor(edge, preprocessedDescriptors).MinimumFirstSegmentLength;
    }

    protected override double JNoj(Edge edge)
    {
      return GetDescriptor(edge, preprocessedDescriptors).MinimumLastSegmentLength;
    }

    /// <summary>
    /// Determines if the given edge is not part of a bus.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <returns>True iff the edge is not part of a bus.</returns>
    protected override bool bNon(Edge edge)
    {
      return !this.busEdges.Contains(edge);
    }

    protected override bool qNoH()
    {
      return true;
    }

    /// <summary>
    /// A null mapper, or a mapper with no entry for the edge, yields the router's
    /// DefaultEdgeDescriptor, so callers never get null.
    /// </summary>
    private EdgeRouterEdgeDescriptor GetDescriptor(Edge edge, IMapper<Edge, EdgeRouterEdgeDescriptor> descriptors)
    {
      var result = descriptors?[edge];
      
      if (result != null) {
        return result;
      }

      return this.router.DefaultEdgeDescriptor;
    }

    /// <summary>
    /// Pre-processes the actual routing descriptors.
    /// </summary>
    internal void FWtf()
    {
      // Must run before mWtZ or qNob, because the queries and the 15 and 3 subtractions in qNob
      // depend on the state set here.
      var actualDescriptors = Tb5.Context.GetItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
      // With no descriptor data and a non-curved default style, nothing is preprocessed and the
      // queries use the default descriptor.
      if (actualDescriptors == null && this.router.DefaultEdgeDescriptor.RoutingStyle != RoutingStyle.Curved) {
        return;
      }
      
      hasNodeToEdgeDistanceCosts = false;

      preprocessedDescriptors = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgeRouterEdgeDescriptor>();
      foreach (var edge in Tb5.Edges) {
        var actualDescriptor = this.GetDescriptor(edge, actualDescriptors);
        hasNodeToEdgeDistanceCosts |= actualDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost > 0;

        // Only affected curved edges get a copy, so the caller's descriptors are never changed.
        // The first such edge swaps the context data for the preprocessed mapper and keeps the old
        // data for RestoreDescriptors.
        if (rNoJ(edge) && actualDescriptor.RoutingStyle == RoutingStyle.Curved) {
          this.OHn(edge);
          if (this.originalDescriptors == null) {
            this.originalDescriptors = actualDescriptors;
            Tb5.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, preprocessedDescriptors);
          }
          var edgeRouterEdgeDescriptor = actualDescriptor.CreateCopy();
          preprocessedDescriptors[edge] = edgeRouterEdgeDescriptor;
          // The copy is stored before it is adjusted; the lengths are written to that same copy
          // object afterwards.
          this.AdjustSegmentLengths(actualDescriptor, edgeRouterEdgeDescriptor);
        } else {
          preprocessedDescriptors[edge] = actualDescriptor;
        }
      }

      // For example, a distance of 10 becomes 13 here, and qNob lowers it back to 10 before the
      // base routing runs.
      if (fHb() && hasNodeToEdgeDistanceCosts && this.router.MinimumNodeToEdgeDistance > 0) {
        this.router.MinimumNodeToEdgeDistance += 3;
      }

      // When fHb is false the mapper is dropped, and the queries answer from the default
      // descriptor.
      if (!this.fHb()) {
        this.preprocessedDescriptors = null;
      }
    }

    // helper for FWtf
    // aContent is modified
    private void AdjustSegmentLengths(
      EdgeRouterEdgeDescriptor aOldContent,
      EdgeRouterEdgeDescriptor aContent)
    {
      // Organic ends get no minimum segment. Other positive minimums grow by 15, for example 20
      // becomes 30, while a minimum of 0 keeps the copied value of 0.
      if (aOldContent.SourceCurveConnectionStyle == CurveConnectionStyle.Organic)
      {
        aContent.MinimumFirstSegmentLength = 0;
      }
      else if (aOldContent.MinimumFirstSegmentLength > 0)
      {
        aContent.MinimumFirstSegmentLength = aOldContent.MinimumFirstSegmentLength + 15;
      }
      if (aOldContent.TargetCurveConnectionStyle == CurveConnectionStyle.Organic)
      {
        aContent.MinimumLastSegmentLength = 0;
      }
      else if (aOldContent.MinimumLastSegmentLength > 0)
      {
        aContent.MinimumLastSegmentLength = aOldContent.MinimumLastSegmentLength + 15;
      }
    }

    internal void mWtZ()
    {
      // When fHb() is false, or both LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey and LayoutDataKeys.TranslatorNodeLabelLayoutDataKey data are already present, routing runs
      // directly without the grid-based core.
      if (!fHb() || (Tb5.Context.GetItemData(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) != null && Tb5.Context.GetItemData(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey) != null)) {
        qNob();
        return;
      }

      // Edge labels are stored and restored only when the router considers them. Node labels may
      // be stored but are never restored. The routing itself runs as the stage's core through
      // CoreStage.
      var core = new LabelPositionKeeperStage();
      bool remainOnGrid = router.IsEdgeLabelConsidered();
      core.SetStoreEdgeLabels(remainOnGrid);
      core.SetRestoreEdgeLabels(remainOnGrid);
      core.SetStoreNodeLabels(router.IsNodeLabelConsidered());
      core.SetRestoreNodeLabels(false);
      core.CoreLayout = new CoreStage(this);
      // Give some additional edge label placement hints to pack them tightly to the edge
      bool tempCentralEdgeLabelPlacement = remainOnGrid 
        && !router.IsIntegratedEdgeLabeling() 
        && Tb5.Context.GetItemData(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey) == null;
 
      if (tempCentralEdgeLabelPlacement)
      {
        Tb5.Context.AddItemData(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey,  
          new DataGetter<EdgeLabel, bool>(IsRoutedEdgeLabel));
      }
      core.ApplyLayout(Tb5);

      if (tempCentralEdgeLabelPlacement)
      {
        Tb5.Context.Remove(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey);
      }
    }

    public override void qNob()
    {
      if (fHb()) {
        // A new busEdges set is made on each run, so edges from an earlier run do not count as bus
        // edges.
        Prepare();
        this.busEdges = new HashSet<Edge>();
        foreach (var edge in Tb5.Edges) {
          if (this.tKY(edge)) {
            // The 15 that AdjustSegmentLengths added to the descriptors in the mapper is
            // subtracted again for edges where tKY holds. The > 0 checks skip minimums that are 0,
            // such as those of organic ends.
            var constraints = this.GetDescriptor(edge, preprocessedDescriptors);
            if (constraints.MinimumFirstSegmentLength > 0) {
              constraints.MinimumFirstSegmentLength -= 15;
            }
            if (constraints.MinimumLastSegmentLength > 0) {
              constraints.MinimumLastSegmentLength -= 15;
            }
          }
        }
        // Undoes the +3 from FWtf under the same conditions, so the base routing sees the router's
        // configured distance.
        if (hasNodeToEdgeDistanceCosts && this.router.MinimumNodeToEdgeDistance > 0)
        {
          this.router.MinimumNodeToEdgeDistance -= 3;
        }
        if (this.router.IsEdgeLabelConsidered()) {
          this.dKJ();
          this.cKT(Tb5.Edges.ToYList());
        }
        // The casts use as, so group data of any other mapper type counts as absent.
        var sourceEdgeGroupIds = Tb5.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey) as IMapper<Edge, object>;
        var targetEdgeGroupIds = Tb5.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey) as IMapper<Edge, object>;
        if (sourceEdgeGroupIds != null || targetEdgeGroupIds != null) {
          EKV(Tb5.Edges.ToYList(), sourceEdgeGroupIds, targetEdgeGroupIds);
        }
        var busDescriptors = Tb5.Context.GetItemData(zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey)  as IMapper<Edge, BusDescriptor>;
        if (busDescriptors != null) {
          this.HandleBuses(busDescriptors);
        }
      }
      base.qNob();
      
      if (fHb()) {
        // Runs after the base routing, so routing uses the preprocessed descriptors and later code
        // sees the original data.
        this.RestoreDescriptors();
      }
    }

    /// <summary>
    /// When no original data was kept, the key that FWtf added is removed. Both fields are cleared
    /// so that the next FWtf again stores the first original data it finds.
    /// </summary>
    private void RestoreDescriptors() {
      if (originalDescriptors != null)
      {
        Tb5.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, originalDescriptors);
      }
      else
      {
        Tb5.Context.Remove(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
      }

      preprocessedDescriptors = null;
      originalDescriptors = null;
    }

    protected override void DNop(YList<Edge> edges, HashSet<PointD> points)
    {
      // Records the edges before the base call, so bNon already reports them as bus edges.
      W3.CollectionUtil.AddAll(busEdges, edges);
      base.DNop(edges, points);
    }

    /// <summary>
    /// Groups the edges by their bus descriptors and, for each bus, collects the intersection points of the bus segments,
    /// the edge points lying on a bus segment and the bus segment end points lying on an edge segment.
    /// These points are then handed over together with the edges of the bus.
    /// </summary>
    /// <param name="busDescriptors">The bus descriptors of the edges.</param>
    private void HandleBuses(IMapper<Edge, BusDescriptor> busDescriptors) {
      // Edges are grouped by their BusDescriptor instance, and edges without one are skipped. A
      // bus whose ComputedBusPoints is null gets no fixed points.
      var edgeGroups = new Myk<BusDescriptor, YList<Edge>>();
      foreach (var edge in Tb5.Edges)
      {
        var descriptor = busDescriptors[edge];
        if (descriptor != null)
        {
          if (edgeGroups.ContainsKey(descriptor))
          {
            edgeGroups[descriptor].Add(edge);
          }
          else
          {
            edgeGroups[descriptor] = new YList<Edge>(edge);
          }
        }
      }

      foreach (var busDescriptor in edgeGroups.Keys)
      {
        var edges = edgeGroups[busDescriptor];
        var busPoints = busDescriptor.ComputedBusPoints;
        if (busPoints == null)
          continue;

        // Calculate the intersection points of the bus segments
        var fixPoints = new HashSet<PointD>();
        // Every ordered pair of bus segments is tested, a segment with itself included, using a
        // tolerance of 1e-08. Each intersection becomes a fixed point, and the set removes
        // duplicates.
        foreach (var segment1 in GraphPathHelpers.GetSegments(busPoints))
        {
          foreach (var segment2 in GraphPathHelpers.GetSegments(busPoints))
          {
            var intersection = LineSegment.GetIntersection(segment1, segment2, 1e-08);
            if (intersection != null)
            {
              fixPoints.Add(intersection.Value);
            }
          }
        }

        var points = new HashSet<PointD>(fixPoints);
        // Insert these points in all edges
        foreach (var edge in edges)
        {
          foreach (var segment1 in GraphPathHelpers.GetSegments(busPoints))
          {
            var oldPoints = GraphPathHelpers.GetPathList(edge);
            PointD? previousPoint = null;
            for (var cell = oldPoints.FirstCell; cell != null; cell = cell.Next)
            {
              var currentPoint = cell.Info;

              // An edge bend lying on a bus segment, other than at the segment's end points, is
              // added as a point.
              if (!currentPoint.Equals(segment1.SecondEndPoint) && !currentPoint.Equals(segment1.FirstEndPoint))
              {
                if (segment1.Contains(currentPoint, 1e-08))
                {
                  points.Add(currentPoint);
                }
              }
              
              if (previousPoint != null)
              {
                var newSegment = new LineSegment(previousPoint.Value, currentPoint);

                // A bus segment end point lying strictly inside an edge segment is also added, so
                // the edge can be split there.
                if (!previousPoint.Equals(segment1.FirstEndPoint) && !currentPoint.Equals(segment1.FirstEndPoint) && newSegment.Contains(segment1.FirstEndPoint, 1e-08)) {
                  points.Add(segment1.FirstEndPoint);
                }
                if (!previousPoint.Equals(segment1.SecondEndPoint) && !currentPoint.Equals(segment1.SecondEndPoint) && newSegment.Contains(segment1.SecondEndPoint, 1e-08)) {
                  points.Add(segment1.SecondEndPoint);
                }
              }

              previousPoint = currentPoint;
            }
          }
          busEdges.Add(edge);
        }

        // Each bus is handed over separately with its own edges and points.
        this.DNop(edges, points);
      }
    }

    /// <summary>
    /// Labels without an owner edge are excluded, and the rest count only when the router affects
    /// their edge.
    /// </summary>
    private bool IsRoutedEdgeLabel(EdgeLabel aLabel)
    {
      return aLabel.Owner != null && this.rNoJ(aLabel.Owner);
    }

    protected override bool uNow(Edge aEdge) {
      return this.GetDescriptor(aEdge, preprocessedDescriptors).CreateControlPoints;
    }

    protected override bool rNoJ(Edge aEdge) {
      return router.IsAffected(aEdge);
    }

    protected override CurveConnectionStyle ONoT(Edge aEdge, bool aSource) {
      EdgeRouterEdgeDescriptor descriptor = this.GetDescriptor(aEdge, preprocessedDescriptors);
      // When aSource is false, the target style is returned; otherwise the source style.
      if (!aSource) {
        return descriptor.TargetCurveConnectionStyle;
      }
      return descriptor.SourceCurveConnectionStyle;
    }

    protected override bool kNov(Edge aEdge, bool aSource) {
      return GetDescriptor(aEdge, preprocessedDescriptors).CurveShortcuts;
    }

    protected override double tNoU(Edge aEdge) {
      return GetDescriptor(aEdge, preprocessedDescriptors).CurveUTurnSymmetry;
    }

    // Stage used to run the routing of this class as core layout
    private class CoreStage : LayoutStageBase {
      private readonly fWtp owner;
      /// <summary>
      /// It is built with no inner core, and ApplyLayoutImpl ignores its graph argument because
      /// qNob works on Tb5.
      /// </summary>
      internal CoreStage(fWtp aOwner) : base(null) { owner = aOwner; }

      protected override void ApplyLayoutImpl(LayoutGraph graph) {
        owner.qNob();
      }
    }
  }
}
