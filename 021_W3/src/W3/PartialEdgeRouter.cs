using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Wraps an edge router for the partial layout and, when orientation is enforced, temporarily
  /// adjusts descriptors and port candidates per edge.
  /// </summary>
  sealed class PartialEdgeRouter : IAreaEdgeRouter
  {
    private readonly zaldaNia.Layout.Router.EdgeRouter _router;
    internal PartialEdgeRouter()
    {
      // Label placement is ignored so routing does not move edge labels.
      _router = new zaldaNia.Layout.Router.EdgeRouter
      {
        EdgeLabelPlacement = EdgeRouterEdgeLabelPlacement.Ignore
      };
    }

    public void WNiG([NotNull] AreaEdgeRoutingData bundledLayoutData)
    {
      _router.MinimumNodeToEdgeDistance = 4;
      var defaultDescriptor = _router.DefaultEdgeDescriptor;
      switch (bundledLayoutData.s2d2())
      {
        case zaldaNia.Layout.Partial.RoutingStyle.Orthogonal:
          defaultDescriptor.RoutingStyle = RoutingStyle.Orthogonal;
          break;
        case zaldaNia.Layout.Partial.RoutingStyle.Octilinear:
          defaultDescriptor.RoutingStyle = RoutingStyle.Octilinear;
          break;
      }

      defaultDescriptor.MinimumEdgeDistance = 5;
      // The default restriction is vertical only when orientation is enforced; otherwise paths are
      // unrestricted.
      defaultDescriptor.MonotonicPathRestriction = bundledLayoutData.c2dY() ? MonotonicPathRestrictions.Vertical : MonotonicPathRestrictions.None;
    }

    public ILayoutAlgorithm XNiS()
    {
      return _router;
    }

    public void RouteEdges([NotNull] AreaEdgeRoutingData bundledLayoutData)
    {
      var graph = bundledLayoutData.P2dl();

      var sourcePortCandidatesMap = graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
      var targetPortCandidatesMap = graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);
      var nodePortCandidatesMap = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);
      var edgeDescriptorMap = graph.Context.GetItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);

      // When "fixing" the orientation by setting oriented port candidates the actually oriented port may become invalid post-layout
      // since the port candidates are used set on the edge only, we are still left wtih correct geometry, but need to remove the incorrect port candidates
      // For that we automatically restore the previous port candidates.
      MapperBase<Edge, EdgePortCandidates> sourcePortCandidatesHandler = null;
      MapperBase<Edge, EdgePortCandidates> targetPortCandidatesHandler = null;

      // "Fix" the orientation of edges by configuring the router accordingly
      if (bundledLayoutData.c2dY())
      {
        var orientedMap = graph.Context.GetItemData(zaldaNia.Layout.Partial.PartialLayout.EdgeOrientationDataKey);

        var verticalDescriptor = _router.DefaultEdgeDescriptor.CreateCopy();
        verticalDescriptor.MonotonicPathRestriction = MonotonicPathRestrictions.Vertical;
        var horizontalDescriptor = verticalDescriptor.CreateCopy();
        horizontalDescriptor.MonotonicPathRestriction = MonotonicPathRestrictions.None;
        var fixableEdgeDescriptorMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgeRouterEdgeDescriptor>();
        // A fresh descriptor map replaces the original for the duration of routing; the original
        // is put back afterwards.
        graph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, fixableEdgeDescriptorMap);

        sourcePortCandidatesHandler = graph.Context.GetItemMapper(EdgePortCandidates.SourcePortCandidatesDataKey, true);
        targetPortCandidatesHandler = graph.Context.GetItemMapper(EdgePortCandidates.TargetPortCandidatesDataKey, true);
        var edgesToRoute = graph.Context.GetItemData(LayoutKeys.RouteEdgesDataKey);

        foreach (var edge in graph.Edges)
        {
          // Edges with no orientation entry, or with no orientation map at all, are treated as
          // vertical.
          var vertical = (orientedMap?[edge] ?? 1) != 0;
          EdgeRouterEdgeDescriptor desc;
          if (edgeDescriptorMap != null && edgeDescriptorMap[edge] != null)
          {
            // Edges with no own descriptor share one of two prepared copies, so those copies must
            // not be modified per edge.
            desc = edgeDescriptorMap[edge]!.CreateCopy(); // the original map must not be destroyed!
            desc.MonotonicPathRestriction = vertical ? MonotonicPathRestrictions.Vertical : MonotonicPathRestrictions.None;
          }
          else
          {
            desc = vertical ? verticalDescriptor : horizontalDescriptor;
          }
          fixableEdgeDescriptorMap[edge] = desc;

          // Example: first and last segment minimums of 10 and 10 plus 5 give 25, then the facing
          // node margins are added.
          var minSegmentLength = desc.MinimumFirstSegmentLength + desc.MinimumLastSegmentLength + 5;
          var sourceMargin = NodeMarginSupport.GetMargins(graph, edge.Source);
          var targetMargin = NodeMarginSupport.GetMargins(graph, edge.Target);
          // Equal centre heights fall into the bottom-to-top branch.
          if (edge.Source.Layout.CenterY < edge.Target.Layout.CenterY) //if top-to-bottom
          {
            minSegmentLength += sourceMargin.Bottom + targetMargin.Top;
          }
          else //if bottom-to-top
          {
            minSegmentLength += sourceMargin.Top + targetMargin.Bottom;
          }

          // Switch orientation if forced with Edge-Orientation option,
          // but when there is enough space to re-route straight to prevent
          // unnecessary fragmenting in edge crossings (can happen esp. in directed scenarios)
          if (edgesToRoute[edge] && vertical && GetVerticalDistance(edge) >= minSegmentLength)
          {
            var topToBottom = edge.Source.Layout.CenterY < edge.Target.Layout.CenterY;
            if (!zaldaNia.Layout.Partial.PartialLayout.HasEdgePortConstraint(edge, sourcePortCandidatesMap)
                && !zaldaNia.Layout.Partial.PartialLayout.HasNodePortConstraint(edge.Source, nodePortCandidatesMap))
            {
              var preferredSide = topToBottom ? PortSides.Bottom : PortSides.Top;
              sourcePortCandidatesHandler[edge] = new EdgePortCandidates().AddFreeCandidate(preferredSide);
            }
            if (!zaldaNia.Layout.Partial.PartialLayout.HasEdgePortConstraint(edge, targetPortCandidatesMap)
                && !zaldaNia.Layout.Partial.PartialLayout.HasNodePortConstraint(edge.Target, nodePortCandidatesMap))
            {
              var preferredSide = topToBottom ? PortSides.Top : PortSides.Bottom;
              targetPortCandidatesHandler[edge] = new EdgePortCandidates().AddFreeCandidate(preferredSide);
            }
          }

          //We deliberately do not change the monotonic path restriction in the original edge descriptors
          //because this may alter edge label placement when the edge orientation changes
        }
      }
      _router.StopDuration = bundledLayoutData.M2dN();
      _router.ApplyLayout(graph);

      // Descriptor and port candidate restoration run only after ApplyLayout, so the router sees
      // the adjusted data and the caller sees its original data.
      if (bundledLayoutData.c2dY())
      {
        sourcePortCandidatesHandler?.Restore();
        targetPortCandidatesHandler?.Restore();

        // Restore original edge descriptor
        graph.Context.Remove(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
        if (edgeDescriptorMap != null)
        {
          graph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, edgeDescriptorMap);
        }
      }
    }

    /// <summary>
    /// Returns the vertical distance between source and target. If the nodes overlap vertically, 0 is returned.
    /// </summary>
    private static double GetVerticalDistance(Edge edge)
    {
      var sourceBounds = edge.Source.Layout.Bounds;
      var targetBounds = edge.Target.Layout.Bounds;
      if (sourceBounds.Y + sourceBounds.Height < targetBounds.Y)
      {
        return targetBounds.Y - (sourceBounds.Y + sourceBounds.Height);
      }
      else if (targetBounds.Y + targetBounds.Height < sourceBounds.Y)
      {
        return sourceBounds.Y - (targetBounds.Y + targetBounds.Height);
      }
      return 0.0;
    }
  }
}
