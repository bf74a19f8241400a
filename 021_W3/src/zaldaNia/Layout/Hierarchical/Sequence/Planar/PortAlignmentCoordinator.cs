/*
 * Records, for each edge, whether its source or target end originally lay on a node's top side,
 * and uses per-edge side bytes to build AlignedPort values from the alignment ids stored in the
 * layout context. The static methods work on the HierarchicalLayoutContext alone. AlignPorts
 * merges port groups and alignment ids at each node through the Membership union-find, then
 * rewrites alignment ids through the item factory. VerifyOnContextLevel gives aligned ports that
 * lack a side-bound candidate a candidate on a derived side. AlignPortsAtNode moves ports that
 * share an alignment id to the coordinate of a concrete port with that id.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Hierarchical.Sequence.Planar;

/// <summary>
/// Instance state is two int arrays indexed by edge.Index and sized from graph.Edges.Count at
/// construction, plus two sbyte arrays handed in by the caller. Every edge queried through the
/// arrays must have an index below that count.
/// </summary>
internal sealed class PortAlignmentCoordinator
{
  // necessary information on edges -- the original edge might have been reversed during the layered sequencing phase
  // -- is kept here for later use
  [NotNull]
  private readonly HierarchicalLayoutContext context;
  /// <summary>
  /// A non-zero entry means the source end originally lay on the top side.
  /// SetOriginalSourceSideIsTop can overwrite an entry later.
  /// </summary>
  [NotNull]
  private readonly int[] originalSourceSides;
  [NotNull]
  private readonly int[] originalTargetSides;
  [NotNull]
  private readonly sbyte[] specifiedSourceSides;
  [NotNull]
  private readonly sbyte[] specifiedTargetSides;

  /// <summary>
  /// Edges without an edge context get 0, meaning not top, in both arrays through the
  /// null-conditional access and ?? 0.
  /// </summary>
  internal PortAlignmentCoordinator([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] sbyte[] sourceSide, [NotNull] sbyte[] targetSide)
  {
    context = layoutContext;
    originalSourceSides = new int[graph.Edges.Count];
    originalTargetSides = new int[graph.Edges.Count];
    foreach (var edge in graph.Edges)
    {
      var edgeContext = layoutContext.GetEdgeContext(edge);
      originalSourceSides[edge.Index] = edgeContext?.OriginalSourceSideIsTop ?? 0;
      originalTargetSides[edge.Index] = edgeContext?.OriginalTargetSideIsTop ?? 0;
    }
    specifiedSourceSides = sourceSide;
    specifiedTargetSides = targetSide;
  }

  internal int GetOriginalSideIsTop([NotNull] Edge edge, bool atSource)
  {
    return atSource ? GetOriginalSourceSideIsTop(edge) : GetOriginalTargetSideIsTop(edge);
  }

  /// <summary>
  /// Any edge whose source is not node is treated as ending at node, so this reads the target flag
  /// even when node is neither endpoint.
  /// </summary>
  internal int GetSourceOrTargetSideIsTop([NotNull] Edge edge, [NotNull] Node node)
  {
    return edge.Source.Equals(node) ? GetOriginalSourceSideIsTop(edge) : GetOriginalTargetSideIsTop(edge);
  }

  internal void SetSourceOrTargetSideIsTop([NotNull] Edge edge, [NotNull] Node node, int side)
  {
    if (edge.Source == node)
    {
      SetOriginalSourceSideIsTop(edge, side);
    }
    else
    {
      SetOriginalTargetSideIsTop(edge, side);
    }
  }

  /// <summary>
  /// An edge with no Graph reads as 0 without touching the array.
  /// </summary>
  internal int GetOriginalSourceSideIsTop([NotNull] Edge edge)
  {
    return edge.Graph != null ? this.originalSourceSides[edge.Index] : 0;
  }

  /// <summary>
  /// Unlike the getter there is no Graph check, so edge.Index must lie inside the array.
  /// </summary>
  internal void SetOriginalSourceSideIsTop([NotNull] Edge edge, int side)
  {
    this.originalSourceSides[edge.Index] = side;
  }

  internal int GetOriginalTargetSideIsTop([NotNull] Edge edge)
  {
    return edge.Graph != null ? this.originalTargetSides[edge.Index] : 0;
  }

  internal void SetOriginalTargetSideIsTop([NotNull] Edge edge, int side)
  {
    this.originalTargetSides[edge.Index] = side;
  }

  internal bool IsSourceOrTargetDirectedTop([NotNull] Edge edge, bool atSource)
  {
    return atSource ? IsSourceDirectedTop(edge) : IsTargetDirectedTop(edge);
  }

  /// <summary>
  /// Any non-zero stored value counts as top, not only 1.
  /// </summary>
  internal bool IsSourceDirectedTop([NotNull] Edge edge)
  {
    return GetOriginalSourceSideIsTop(edge) != 0;
  }

  internal bool IsTargetDirectedTop([NotNull] Edge edge)
  {
    return GetOriginalTargetSideIsTop(edge) != 0;
  }

  /// <summary>
  /// True when the end of the edge at node carries a non-null alignment id: the source alignment if
  /// node is the source, otherwise the target alignment.
  /// </summary>
  internal bool HasSnapTargetAtNode([NotNull] Edge edge, [NotNull] Node node)
  {
    return GetUnmodifiedSpecifiedPortCandidateAtNode(edge, node) != null;
  }

  [CanBeNull]
  internal object? GetUnmodifiedSpecifiedPortCandidateAtNode([NotNull] Edge edge, [NotNull] Node node)
  {
    return edge.Source == node
      ? GetUnmodifiedSpecifiedSourceAlignmentCandidate(edge)
      : GetUnmodifiedSpecifiedTargetAlignmentCandidate(edge);
  }

  /// <summary>
  /// Reads the source alignment id straight from the edge context and ignores the side arrays.
  /// GetEdgeContextNotNull is used, so each queried edge is expected to have a context.
  /// </summary>
  [CanBeNull]
  internal object? GetUnmodifiedSpecifiedSourceAlignmentCandidate([NotNull] Edge edge)
  {
    return context.GetEdgeContextNotNull(edge).SourcePortAlignment;
  }

  /// <summary>
  /// Static twin of the instance method, used where only a context is at hand, as in
  /// HasAlignedPortsAtNodeForGraph.
  /// </summary>
  [CanBeNull]
  internal static object? GetUnmodifiedSpecifiedSourceAlignmentCandidate([NotNull] Edge edge,
                                                                         [NotNull] HierarchicalLayoutContext context)
  {
    return context.GetEdgeContextNotNull(edge).SourcePortAlignment;
  }

  [CanBeNull]
  internal object? GetUnmodifiedSpecifiedTargetAlignmentCandidate([NotNull] Edge edge)
  {
    return context.GetEdgeContextNotNull(edge).TargetPortAlignment;
  }

  [CanBeNull]
  internal static object? GetUnmodifiedSpecifiedTargetAlignmentCandidate([NotNull] Edge edge,
                                                                         [NotNull] HierarchicalLayoutContext context)
  {
    return context.GetEdgeContextNotNull(edge).TargetPortAlignment;
  }

  /// <summary>
  /// Returns null when there is no source alignment id. Otherwise the side comes from
  /// specifiedSourceSides: a stored -1 gives Left, 1 gives Right, and 0 or any other value gives
  /// Bottom.
  /// </summary>
  [CanBeNull]
  internal AlignedPort? GetAlignedSourcePort([NotNull] Edge edge)
  {
    var portIndex = GetUnmodifiedSpecifiedSourceAlignmentCandidate(edge);
    if (portIndex == null)
    {
      return null;
    }

    var side = specifiedSourceSides[edge.Index];
    var portSide = side switch { -1 => PortSides.Left, 1 => PortSides.Right, _ => PortSides.Bottom };
    return new AlignedPort(edge.Source, portIndex, portSide);
  }

  /// <summary>
  /// Same as GetAlignedSourcePort for the target end, except that the fallback side is Top instead
  /// of Bottom.
  /// </summary>
  [CanBeNull]
  internal AlignedPort? GetAlignedTargetPort([NotNull] Edge edge)
  {
    var portIndex = GetUnmodifiedSpecifiedTargetAlignmentCandidate(edge);
    if (portIndex == null)
    {
      return null;
    }

    var side = specifiedTargetSides[edge.Index];
    var portSide = side switch { -1 => PortSides.Left, 1 => PortSides.Right, _ => PortSides.Top };
    return new AlignedPort(edge.Target, portIndex, portSide);
  }

  internal bool HasAlignedPortsAtNode([NotNull] Node node)
  {
    return HasAlignedPortsAtNodeForGraph(node, context);
  }

  /// <summary>
  ///   Returns true if any edge incident to a node has a port alignment id at this node.
  /// </summary>
  internal static bool HasAlignedPortsAtNodeForGraph([NotNull] Node node, [NotNull] HierarchicalLayoutContext context)
  {
    // Out-edges are chained through Next and in-edges through NextLinked. Each edge is judged by
    // the alignment at the end touching node, and the search returns at the first hit.
    for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
    {
      if (GetUnmodifiedSpecifiedSourceAlignmentCandidate(edge, context) != null)
      {
        return true;
      }
    }

    for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
    {
      if (GetUnmodifiedSpecifiedTargetAlignmentCandidate(edge, context) != null)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Returns true if any edge incident to a node originally ends at the top side of this node.
  /// </summary>
  internal bool HasTopDirectedEdgeAtNode([NotNull] Node node)
  {
    // Incoming edges are checked on their target flag and outgoing edges on their source flag, so
    // only the end at node counts.
    for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
    {
      if (IsTargetDirectedTop(edge))
      {
        return true;
      }
    }

    for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
    {
      if (IsSourceDirectedTop(edge))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Fixes the ports of edges whose original source or target side is the top side at their current port offsets.
  /// </summary>
  /// <param name="graph">The graph to work with.</param>
  /// <param name="layoutContext">A context with auxiliary mapping data.</param>
  internal void FixPortsOfTopDirectedEdges([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
  {
    // Uses the layoutContext parameter rather than the stored context field.
    var itemFactory = layoutContext.ItemFactory;
    foreach (var edge in graph.Edges)
    {
      // The current port offset is frozen as a fixed candidate that keeps the selected candidate's
      // side. With no selected candidate the side falls back to Bottom at the source and Top at
      // the target.
      if (IsSourceDirectedTop(edge))
      {
        var sourcePortCandidate = layoutContext.GetEdgeContextNotNull(edge).SelectedSourcePortCandidate;
        var side = sourcePortCandidate?.Side ?? PortSides.Bottom;
        var offset = edge.SourcePortOffset;
        itemFactory.SetSelectedPortCandidate(edge, true,
                                             LayoutPortCandidate.CreateFixed(side, offset));
      }
      if (IsTargetDirectedTop(edge))
      {
        var targetPortCandidate = layoutContext.GetEdgeContextNotNull(edge).SelectedTargetPortCandidate;
        var side = targetPortCandidate?.Side ?? PortSides.Top;
        var offset = edge.TargetPortOffset;
        itemFactory.SetSelectedPortCandidate(edge, false,
                                             LayoutPortCandidate.CreateFixed(side, offset));
      }
    }
  }

  /// <summary>
  /// Tries to align port offsets according to alignment constraints.
  /// </summary>
  /// <remarks>
  /// Nothing is done if neither source nor target port alignment ids are registered with the graph.
  /// </remarks>
  public static void AlignPortAssignment([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
  {
    // Only whether the data is registered is checked; if either map exists, every node is visited
    // even if no edge has an id.
    var sourceAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
    var targetAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey);
    if (sourceAlignmentIds == null && targetAlignmentIds == null)
    {
      return;
    }

    foreach (var node in graph.Nodes)
    {
      AlignPortsAtNode(node, layoutContext);
    }
  }

  /// <summary>
  /// Moves the ports of edges with the same alignment id at a node to the offset of a fixed port with this id.
  /// This implementation assumes ports on the node boundary.
  /// </summary>
  internal static void AlignPortsAtNode([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext)
  {
    // Maps from alignment id to a coordinate. A concrete candidate on the left or right side
    // records its y, and one on any other side records its x. In-edges are scanned before
    // out-edges, and a later edge with the same id overwrites the earlier value.
    var horizontalOffsets = new Dictionary<object, double>();
    var verticalOffsets = new Dictionary<object, double>();

    foreach (var edge in node.InEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var candidate = edgeContext.SelectedTargetPortCandidate;
      var alignmentId = edgeContext.TargetPortAlignment;
      if (candidate != null && candidate.IsConcrete && alignmentId != null)
      {
        if (candidate.IsOnRightSide || candidate.IsOnLeftSide)
        {
          verticalOffsets[alignmentId] = edge.TargetPortOffset.Y;
        }
        else
        {
          horizontalOffsets[alignmentId] = edge.TargetPortOffset.X;
        }
      }
    }

    foreach (var edge in node.OutEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var candidate = edgeContext.SelectedSourcePortCandidate;
      var alignmentId = edgeContext.SourcePortAlignment;
      if (candidate != null && candidate.IsConcrete && alignmentId != null)
      {
        if (candidate.IsOnRightSide || candidate.IsOnLeftSide)
        {
          verticalOffsets[alignmentId] = edge.SourcePortOffset.Y;
        }
        else
        {
          horizontalOffsets[alignmentId] = edge.SourcePortOffset.X;
        }
      }
    }

    // Nothing to align when no concrete candidate at this node carries an alignment id.
    if (horizontalOffsets.Count == 0 && verticalOffsets.Count == 0)
    {
      return;
    }

    // Offsets are relative to the node centre, so the borders lie at half the height and half the
    // width. For a 40 by 20 node, top is -10, bottom 10, left -20 and right 20.
    var top = -node.Layout.Height / 2d;
    var bottom = node.Layout.Height / 2d;
    var left = -node.Layout.Width / 2d;
    var right = node.Layout.Width / 2d;
    var itemFactory = layoutContext.ItemFactory;

    foreach (var edge in node.InEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var alignmentId = edgeContext.TargetPortAlignment;
      if (alignmentId == null)
      {
        continue;
      }

      var candidate = edgeContext.SelectedTargetPortCandidate;
      // Missing, top-side, bottom-side or all-sides candidates take the shared x. Every other
      // candidate takes the shared y from verticalOffsets.
      if (candidate == null || candidate.IsOnTopSide || candidate.IsOnBottomSide || candidate.IsOnAllSides)
      {
        if (horizontalOffsets.TryGetValue(alignmentId, out var x))
        {
          // A concrete candidate already at x is left alone, and this also skips the edge that
          // supplied the value.
          if (candidate != null && candidate.IsConcrete && edge.TargetPortOffset.X == x)
          {
            continue;
          }
          // The port goes on the bottom border only for a bottom-side candidate, otherwise on the
          // top border. For example, x = 5 on a 40 by 20 node gives (5, -10).
          var y = candidate != null && candidate.IsOnBottomSide ? bottom : top;
          // With no candidate the side defaults to Top. The new offset is written to the edge and
          // also stored as a fixed candidate.
          var side = candidate?.Side ?? PortSides.Top;
          var offset = new PointD(x, y);
          edge.TargetPortOffset = offset;
          itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFixed(side, offset));
        }
      }
      else
      {
        // Here candidate is non-null. It is placed on the left border if it is on the left side,
        // otherwise on the right border, and WithOffset keeps the candidate's own kind instead of
        // making it fixed.
        if (verticalOffsets.TryGetValue(alignmentId, out var y))
        {
          if (candidate.IsConcrete && edge.TargetPortOffset.Y == y)
          {
            continue;
          }
          var x = candidate.IsOnLeftSide ? left : right;
          var offset = new PointD(x, y);
          edge.TargetPortOffset = offset;
          itemFactory.SetSelectedPortCandidate(edge, false, candidate.WithOffset(offset));
        }
      }
    }

    // Mirrors the in-edge pass. The default border and side are bottom, and the top border is used
    // only for a top-side candidate.
    foreach (var edge in node.OutEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var alignmentId = edgeContext.SourcePortAlignment;
      if (alignmentId == null)
      {
        continue;
      }

      var candidate = edgeContext.SelectedSourcePortCandidate;
      if (candidate == null || candidate.IsOnTopSide || candidate.IsOnBottomSide || candidate.IsOnAllSides)
      {
        if (horizontalOffsets.TryGetValue(alignmentId, out var x))
        {
          if (candidate != null && candidate.IsConcrete && edge.SourcePortOffset.X == x)
          {
            continue;
          }
          var y = candidate != null && candidate.IsOnTopSide ? top : bottom;
          var side = candidate?.Side ?? PortSides.Bottom;
          var offset = new PointD(x, y);
          edge.SourcePortOffset = offset;
          itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFixed(side, offset));
        }
      }
      else
      {
        if (verticalOffsets.TryGetValue(alignmentId, out var y))
        {
          if (candidate.IsConcrete && edge.SourcePortOffset.Y == y)
          {
            continue;
          }
          var x = candidate.IsOnLeftSide ? left : right;
          var offset = new PointD(x, y);
          edge.SourcePortOffset = offset;
          itemFactory.SetSelectedPortCandidate(edge, true, candidate.WithOffset(offset));
        }
      }
    }
  }

  /// <summary>
  /// A fresh union-find is built per node over (domain, id) pairs. An edge end with both a group
  /// and an alignment id links the two, so groups sharing an id, or ids sharing a group, fall into
  /// one set. For example, edge A with group g1 and id a1 and edge B with group g1 and id a2 make
  /// a2 the root, and A is then renamed to a2.
  /// </summary>
  public static void AlignPorts([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
  {
    var itemFactory = layoutContext.ItemFactory;
    foreach (var node in graph.Nodes)
    {
      var groupedEdges = new PortAlignmentCoordinator.Membership();
      for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
      {
        var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
        if (edgeContext.TargetPortGroup != null && edgeContext.TargetPortAlignment != null)
        {
          // Two ids are group id and alignment id and can be used to compare matching groups.
          var groupAlignmentPair = new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.ALIGNMENT,
                                                                   edgeContext.TargetPortAlignment);
          var aggregateAlignmentPair =
            new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.GROUP,
                                                            edgeContext.TargetPortGroup);
          groupedEdges.Unite(groupAlignmentPair, aggregateAlignmentPair);
        }
      }

      for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
      {
        var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
        if (edgeContext.SourcePortGroup != null && edgeContext.SourcePortAlignment != null)
        {
          // Two ids are group id and alignment id and can be used to compare matching groups.
          var groupAlignmentPair = new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.ALIGNMENT,
                                                                   edgeContext.SourcePortAlignment);
          var aggregateAlignmentPair =
            new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.GROUP,
                                                            edgeContext.SourcePortGroup);
          groupedEdges.Unite(groupAlignmentPair, aggregateAlignmentPair);
        }
      }

      // Post process those edges which are grouped and apply the new alignment.
      // Only adjust edges which really need a change, i.e. node and alignment id do not match the new id.

      for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
      {
        var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
        if (edgeContext.TargetPortGroup != null)
        {
          // Find returns null when this group never appeared together with an alignment id at this
          // node.
          var newGroupAlignmentPair = groupedEdges.Find(new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.GROUP,
                                                                                        edgeContext.TargetPortGroup));

          // The target id is replaced by the root id, and the source id is passed through
          // unchanged. The continue skips the second lookup for this edge.
          if (newGroupAlignmentPair != null && (newGroupAlignmentPair.Domain == PortAlignmentCoordinator.Domain.ALIGNMENT) &&
              !Equals(newGroupAlignmentPair.Id, edgeContext.TargetPortAlignment))
          {
            itemFactory.SetPortAlignment(edge, edgeContext.SourcePortAlignment, newGroupAlignmentPair.Id);
            continue;
          }
        }

        // Reached for edges with no group or whose group already maps to their own id. An
        // alignment id merged under another id is renamed as well, while an id absent from the
        // structure yields null and nothing changes.
        if (edgeContext.TargetPortAlignment != null)
        {
          var newGroupAlignmentPair = groupedEdges.Find(new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.ALIGNMENT,
                                                                                        edgeContext.TargetPortAlignment));
          if (newGroupAlignmentPair != null && !Equals(newGroupAlignmentPair.Id, edgeContext.TargetPortAlignment))
          {
            itemFactory.SetPortAlignment(edge, edgeContext.SourcePortAlignment, newGroupAlignmentPair.Id);
          }
        }
      }

      for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
      {
        var edgeContext = layoutContext.GetEdgeContextNotNull(edge);

        // Same two-step lookup as for in-edges, but the source id is replaced and the target id is
        // passed through unchanged.
        if (edgeContext.SourcePortGroup != null)
        {
          var newGroupAlignmentPair = groupedEdges.Find(new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.GROUP,
                                                                                        edgeContext.SourcePortGroup));
          if (newGroupAlignmentPair != null && (newGroupAlignmentPair.Domain == PortAlignmentCoordinator.Domain.ALIGNMENT) &&
              !Equals(newGroupAlignmentPair.Id, edgeContext.SourcePortAlignment))
          {
            itemFactory.SetPortAlignment(edge, newGroupAlignmentPair.Id, edgeContext.TargetPortAlignment);
            continue;
          }
        }

        if (edgeContext.SourcePortAlignment != null)
        {
          var newGroupAlignmentPair = groupedEdges.Find(new PortAlignmentCoordinator.GroupAlignmentPair(PortAlignmentCoordinator.Domain.ALIGNMENT,
                                                                                        edgeContext.SourcePortAlignment));
          if (newGroupAlignmentPair != null && !Equals(newGroupAlignmentPair.Id, edgeContext.SourcePortAlignment))
          {
            itemFactory.SetPortAlignment(edge, newGroupAlignmentPair.Id, edgeContext.TargetPortAlignment);
          }
        }
      }
    }
  }

  /// <summary>
  /// For each node, the sides of aligned ports bound to one side are gathered first. Aligned ports
  /// without such a candidate then get one on a derived side, and offsets at the node are realigned
  /// only when that step reports a change.
  /// </summary>
  internal static void VerifyOnContextLevel(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
  {
    foreach (var node in graph.Nodes)
    {
      var fixedSourcePortAlignments = GetFixedSideOfEdges(node, layoutContext);
      // Check if there is an edge where the port candidates need to be adjusted
      if (VerifyOnContextLevel(node, layoutContext, fixedSourcePortAlignments))
      {
        AlignPortsAtNode(node, layoutContext);
      }
    }
  }

  [NotNull]
  private static Dictionary<object, PortSides> GetFixedSideOfEdges([NotNull] Node node,
                                                                   [NotNull] HierarchicalLayoutContext layoutContext)
  {
    // The map holds target alignment ids as well as source ones. Out-edges are scanned first, the
    // first side seen for an id wins, and all-sides candidates are ignored.
    var fixedSourcePortAlignments = new Dictionary<object, PortSides>();
    foreach (var edge in node.OutEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var sourcePortAlignment = edgeContext.SourcePortAlignment;
      var selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;

      if (sourcePortAlignment != null && selectedSourcePortCandidate != null &&
          !selectedSourcePortCandidate.IsOnAllSides && !fixedSourcePortAlignments.ContainsKey(sourcePortAlignment))
      {
        fixedSourcePortAlignments.Add(sourcePortAlignment, selectedSourcePortCandidate.Side);
      }
    }
    foreach (var edge in node.InEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var targetPortAlignment = edgeContext.TargetPortAlignment;
      var selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;

      if (targetPortAlignment != null && selectedTargetPortCandidate != null &&
          !selectedTargetPortCandidate.IsOnAllSides && !fixedSourcePortAlignments.ContainsKey(targetPortAlignment))
      {
        fixedSourcePortAlignments.Add(targetPortAlignment, selectedTargetPortCandidate.Side);
      }
    }

    return fixedSourcePortAlignments;
  }

  /// <summary>
  /// Substitutes missing port candidates for aligned ports. The side is derived from a fixed port with the same
  /// alignment id, if any.
  /// </summary>
  private static bool VerifyOnContextLevel([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext,
                                           [NotNull] Dictionary<object, PortSides> fixedSourcePortAlignments)
  {
    var hasAdjustments = false;
    var itemFactory = layoutContext.ItemFactory;

    foreach (var edge in node.OutEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var sourcePortAlignment = edgeContext.SourcePortAlignment;
      var selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;

      if (sourcePortAlignment != null)
      {
        // Only ports with no candidate or with an all-sides candidate are changed.
        if (selectedSourcePortCandidate == null || selectedSourcePortCandidate.IsOnAllSides)
        {
          var cloneWasSelected = selectedSourcePortCandidate != null && selectedSourcePortCandidate.IsConcrete;
          // Realignment is requested only when the replaced candidate was concrete. A missing or
          // non-concrete candidate gets its new side, but no realignment follows.
          hasAdjustments |= cloneWasSelected;
          // The source end is placed opposite the fixed port with the same id: Right gives Left,
          // and Left or any other non-vertical side gives Right. With no fixed port, or a fixed
          // Top or Bottom port, the source end goes to Bottom.
          if (!fixedSourcePortAlignments.TryGetValue(sourcePortAlignment, out PortSides neighborSide) ||
              (neighborSide == PortSides.Top || neighborSide == PortSides.Bottom))
          {
            neighborSide = PortSides.Bottom;
          }
          else if (neighborSide == PortSides.Right)
          {
            neighborSide = PortSides.Left;
          } else
          {
            neighborSide = PortSides.Right;
          }

          // An existing all-sides candidate is kept with only its side changed. Otherwise a free
          // candidate on that side is created.
          var sourceCandidate = selectedSourcePortCandidate?.WithSide(neighborSide) ??
                                LayoutPortCandidate.CreateFree(neighborSide);
          itemFactory.SetSelectedPortCandidate(edge, true, sourceCandidate);
        }
      }
    }

    foreach (var edge in node.InEdges)
    {
      var edgeContext = layoutContext.GetEdgeContextNotNull(edge);
      var targetPortAlignment = edgeContext.TargetPortAlignment;
      var selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;

      if (targetPortAlignment != null)
      {
        if (selectedTargetPortCandidate == null || selectedTargetPortCandidate.IsOnAllSides)
        {
          var cloneWasSelected = selectedTargetPortCandidate != null && selectedTargetPortCandidate.IsConcrete;
          hasAdjustments |= cloneWasSelected;
          // Same choice as for sources, but the vertical fallback for a target end is Top.
          if (!fixedSourcePortAlignments.TryGetValue(targetPortAlignment, out PortSides neighborSide) ||
              (neighborSide == PortSides.Top || neighborSide == PortSides.Bottom))
          {
            neighborSide = PortSides.Top;
          }
          else
          {
            neighborSide = neighborSide == PortSides.Right ? PortSides.Left : PortSides.Right;
          }

          var targetCandidate = selectedTargetPortCandidate?.WithSide(neighborSide) ??
                                LayoutPortCandidate.CreateFree(neighborSide);
          itemFactory.SetSelectedPortCandidate(edge, false, targetCandidate);
        }
      }
    }

    return hasAdjustments;
  }

  /// <summary>
  /// Tags an id as an alignment id or a group id, so that one object used as both stays two
  /// distinct keys.
  /// </summary>
  internal enum Domain
  {
    ALIGNMENT = 0,
    GROUP = 1
  }

  /// <summary>
  /// Value equality over domain and id lets freshly built pairs hit the entries stored in the
  /// Membership dictionary.
  /// </summary>
  internal sealed class GroupAlignmentPair
  {
    private readonly Domain domain;
    [NotNull]
    private readonly object id;

    public GroupAlignmentPair(Domain domain, [NotNull] object id)
    {
      this.domain = domain;
      this.id = id;
    }

    public Domain Domain
    {
      get { return this.domain; }
    }

    [NotNull]
    public object Id
    {
      get { return this.id; }
    }

    private bool Equals(GroupAlignmentPair other)
    {
      return Domain == other.Domain && Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      // Equality requires exactly the same runtime type, not just a compatible one.
      return obj.GetType() == GetType() && Equals((GroupAlignmentPair)obj);
    }

    public override int GetHashCode()
    {
      return HashCode.Combine((int)Domain, Id);
    }
  }

  /// <summary>
  /// Union-find over pairs: each key maps to its parent, and null marks a root.
  /// </summary>
  internal sealed class Membership
  {
    private readonly Dictionary<GroupAlignmentPair, GroupAlignmentPair?> parentage =
      new Dictionary<GroupAlignmentPair, GroupAlignmentPair?>();

    [CanBeNull]
    public GroupAlignmentPair Find(GroupAlignmentPair pair)
    {
      // Returns null for a pair that was never added. The first loop walks to the root, and the
      // second points every pair on the path straight at the root. For the chain g1 to a1 to a2,
      // Find(g1) returns a2 and leaves both g1 and a1 pointing at a2.
      if (!this.parentage.TryGetValue(pair, out GroupAlignmentPair? parent))
      {
        return null;
      }
      var last = pair;
      while (parent != null)
      {
        last = parent;
        parent = this.parentage[last];
      }

      GroupAlignmentPair representant = last;

      parent = this.parentage[pair];
      last = pair;
      while (parent != null)
      {
        this.parentage[last] = representant;
        last = parent;
        parent = this.parentage[last];
      }

      return representant;
    }

    /// <summary>
    /// Re-adding an existing pair is ignored, so its parent link is kept.
    /// </summary>
    public void Make([NotNull] GroupAlignmentPair pair)
    {
      if (!this.parentage.ContainsKey(pair))
      {
        this.parentage.Add(pair, null);
      }
    }

    public void Unite([NotNull] GroupAlignmentPair pair1, [NotNull] GroupAlignmentPair pair2)
    {
      Make(pair1);
      Make(pair2);

      // Neither result can be null, because both pairs were just added.
      GroupAlignmentPair parent1 = Find(pair1);
      GroupAlignmentPair parent2 = Find(pair2);
      if (parent1.Equals(parent2))
      {
        return;
      }
      // The root of pair1's set becomes the parent when pair1 is an alignment pair, otherwise the
      // root of pair2's set does. AlignPorts passes the alignment pair first, so every merged set
      // has an alignment pair as its root.
      if (pair1.Domain == Domain.ALIGNMENT)
      {
        this.parentage[parent2] = parent1;
      }
      else
      {
        this.parentage[parent1] = parent2;
      }
    }
  }

  /// <summary>
  /// Immutable value with equality and hash over node, side and id, so two ports built separately
  /// from the same three values compare equal.
  /// </summary>
  internal sealed class AlignedPort
  {
    private readonly Node node;
    private readonly PortSides side;
    private readonly object id;

    public AlignedPort([NotNull] Node node, [NotNull] object id, PortSides side)
    {
      this.node = node;
      this.id = id;
      this.side = side;
    }

    [NotNull]
    internal Node Node
    {
      get { return this.node; }
    }

    [NotNull]
    internal object Id
    {
      get { return this.id; }
    }

    internal PortSides Side
    {
      get { return this.side; }
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      if (obj == null || GetType() != obj.GetType())
      {
        return false;
      }
      var that = (AlignedPort)obj;

      return Node.Equals(that.Node) && Side.Equals(that.Side) && Id.Equals(that.Id);
    }

    public override int GetHashCode()
    {
      return HashCode.Combine(Node, Side, Id);
    }

    public override string ToString()
    {
      return $"AlignedPort ({Node}, {Side}, {Id})";
    }
  }
}
