/*
 * Defines the per-node and per-edge context records that the hierarchical layout uses for helper
 * items. Most node contexts pass no descriptor to the base and differ in the Type their
 * constructor sets and in the edge or node they are tied to. The edge-list contexts keep
 * same-layer edges in a list and mirror its count and first cell into base properties on every add
 * and removal. RegularNodeContext adds border lines built lazily per side. CopiedEdgeContext
 * clones an edge context onto another edge, carrying source or target port data either straight or
 * swapped, and lets only recursive copies be reversed later.
 */
namespace W3
{
  using System;
  using System.Runtime.CompilerServices;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Layout;
  using zaldaNia.Utils;

  internal sealed class BackLoopProxyNodeContext : HierarchicalLayoutNodeContext
  {
    /// <summary>
    /// The base gets no descriptor; isSource picks between the source and target back-loop proxy
    /// types.
    /// </summary>
    internal BackLoopProxyNodeContext(bool isSource, Edge edge, Node node, LayoutGrid.Column column)
         : base(null, column)
    {
      Type = isSource ? HierarchicalLayoutNodeType.SourceBackLoopProxy : HierarchicalLayoutNodeType.TargetBackLoopProxy;
      AssociatedEdge = edge;
      AssociatedNode = node;
    }

    /// <summary>
    /// Holds at most one same-layer edge: the first call creates a one-cell list and sets the count
    /// to 1, and any later call throws NotSupportedException.
    /// </summary>
    internal ListCell<Edge> K7Zv(Edge edge)
    {
      if (FirstSameLayerEdgeCell == null)
      {
        FirstSameLayerEdgeCell = new YList<Edge>().AddLast(edge);
        SameLayerEdgeCount = 1;
        return FirstSameLayerEdgeCell;
      }
      throw new NotSupportedException();
    }
  }

  internal class DistanceNodeContext : HierarchicalLayoutNodeContext
  {
    internal readonly Edge[] k7Zn;
    internal readonly double n7ZH;
    internal readonly double r7ZK;

    /// <summary>
    /// The argument named first is stored in r7ZK and the one named second in n7ZH; the incremental
    /// hint is always None.
    /// </summary>
    internal DistanceNodeContext(double first, double second, Edge[] edges, LayoutGrid.Column column) : base(null, column)
    {
      Type = HierarchicalLayoutNodeType.DistanceNode;
      IncrementalHint = IncrementalNodeHint.None;
      k7Zn = edges;
      n7ZH = second;
      r7ZK = first;
    }
  }

  internal sealed class GroupBorderNodeContext : EdgeListNodeContext
  {
    internal GroupBorderNodeContext(LayoutGrid.Column column, Node groupNode, HierarchicalLayoutLayer layer, HierarchicalLayoutNodeType type, InsetsD insets)
        : base(null, column)
    {
      PortConstraint = CreateInsets(insets, type);
      AssociatedNode = GroupNode = groupNode;
      Type = type;
      setLayer(layer);
    }

    /// <summary>
    /// Keeps only the inset for the group's own border. Example: insets with left 5 and right 7
    /// give left 5 alone for GroupBegin and right 7 alone for GroupEnd; any other type leaves
    /// PortConstraint null.
    /// </summary>
    private static InsetsD? CreateInsets(InsetsD insets, HierarchicalLayoutNodeType type)
    {
      if (type == HierarchicalLayoutNodeType.GroupBegin)
      {
        return new InsetsD(insets.Left, 0, 0, 0);
      }
      if (type == HierarchicalLayoutNodeType.GroupEnd)
      {
        return new InsetsD(0, 0, insets.Right, 0);
      }
      return null;
    }
  }

  internal sealed class RegularNodeContext : EdgeListNodeContext
  {
    /// <summary>
    /// Up to four border lines, indexed by side 0 to 3, each created on first request.
    /// </summary>
    private BorderLine[] borderLines;

    internal RegularNodeContext([CanBeNull] HierarchicalLayoutNodeDescriptor descriptor, LayoutGrid.Column column, IncrementalNodeHint hint, InsetsD? insets) : base(descriptor, column)
    {
      IncrementalHint = hint;
      PortConstraint = insets;
      Type = HierarchicalLayoutNodeType.Regular;
    }

    /// <summary>
    /// Allocates the array on first use and builds each side's line only once, so a later call with
    /// a different layout returns the cached line unchanged. A side outside 0 to 3 throws
    /// IndexOutOfRangeException at the array access.
    /// </summary>
    internal BorderLine GetOrCreateBorderLine(int side, NodeLayout layout)
    {
      if (borderLines == null)
      {
        borderLines = new BorderLine[4];
      }
      if(borderLines[side] == null)
      {
        // Sides 0 and 2 span the width, with a third argument of 0 and of the height; sides 1 and
        // 3 span the height, with the width and 0. For a 40 by 20 layout, side 1 is built as (0,
        // 20, 40).
        switch (side) {
          case 0:
            borderLines[side] = new BorderLine(0d, layout.Width, 0d);
            break;
          case 1:
            borderLines[side] = new BorderLine(0d, layout.Height, layout.Width);
            break;
          case 2:
            borderLines[side] = new BorderLine(0d, layout.Width, layout.Height);
            break;
          case 3:
            borderLines[side] = new BorderLine(0d, layout.Height, 0d);
            break;
        }
      }
      return borderLines[side];
    }

    internal BorderLine GetBorderLine(int side)
    {
      // This returns null if GetOrCreateBorderLine has never been called, or if the requested side was never
      // created.
      return borderLines?[side];
    }

  }

  internal sealed class RecursiveEdgeBendNodeContext : EdgeListNodeContext
  {
    private BendType associatedData;

    public BendType GetBendType()
    {
      return associatedData;
    }

    public void SetBendType(BendType value)
    {
      associatedData = value;
    }

    /// <summary>
    /// Only the edge is associated; the bend type keeps its default until SetBendType is called.
    /// </summary>
    internal RecursiveEdgeBendNodeContext(Edge edge, LayoutGrid.Column column) : base(null, column)
    {
      AssociatedEdge = edge;
      Type = HierarchicalLayoutNodeType.RecursiveEdgeBend;
    }
  }

  internal sealed class SameLayerCenterNodeContext : EdgeListNodeContext
  {
    internal SameLayerCenterNodeContext(Edge edge, LayoutGrid.Column column) : base(null, column)
    {
      // The list is created eagerly here, while M7ZI creates it on demand; the same-layer count is
      // not changed here.
      U7ZB = new YList<Edge>();
      AssociatedEdge = edge;
      Type = HierarchicalLayoutNodeType.SameLayerCenterNode;
    }
  }

  internal abstract class EdgeListNodeContext : HierarchicalLayoutNodeContext
  {
    /// <summary>
    /// Same-layer edges of the node; it is null when none are held, because R7ZZ drops a list once
    /// it is empty.
    /// </summary>
    internal YList<Edge> U7ZB;

    internal EdgeListNodeContext(HierarchicalLayoutNodeDescriptor nld, LayoutGrid.Column column) : base(nld, column)
    {
    }

    /// <summary>
    /// Appends the edge and returns its cell, which the caller needs for a later removal through
    /// R7ZZ. The first cell is re-read after each add so the base property keeps matching the list
    /// head.
    /// </summary>
    internal ListCell<Edge> M7ZI(Edge edge)
    {
      if (U7ZB == null)
      {
        U7ZB = new YList<Edge>();
      }
      SameLayerEdgeCount++;
      ListCell<Edge> cell = U7ZB.AddLast(edge);
      FirstSameLayerEdgeCell = U7ZB.FirstCell;
      return cell;
    }

    /// <summary>
    /// Removes a cell handed out by M7ZI and does nothing when the list is null. The count and the
    /// first cell are re-read from the list rather than adjusted, and an emptied list is set to
    /// null so the next M7ZI starts a fresh one.
    /// </summary>
    internal void R7ZZ(ListCell<Edge> cell)
    {
      if (U7ZB != null)
      {
        U7ZB.RemoveCell(cell);
        SameLayerEdgeCount = U7ZB.tRP;
        FirstSameLayerEdgeCell = U7ZB.FirstCell;
        if (U7ZB.tRP == 0)
        {
          U7ZB = null;
        }
      }
    }

    internal static EdgeListNodeContext b7Z6(LayoutGrid.Column column, Node groupNode, HierarchicalLayoutLayer layer, Edge edge)
    {
      // The object initializer runs after the constructor, so it replaces the SameLayerCenterNode
      // type with ProxyForEdgeAtGroup; the group node serves as both the associated node and the
      // group node.
      SameLayerCenterNodeContext proxy = new SameLayerCenterNodeContext(edge, column) { Type = HierarchicalLayoutNodeType.ProxyForEdgeAtGroup, AssociatedNode = groupNode, GroupNode = groupNode };
      proxy.setLayer(layer);
      return proxy;
    }
  }

  internal class CopiedEdgeContext : HierarchicalLayoutEdgeContext
  {
    /// <summary>
    /// True only for copies made by the Recursive factories; ANj4 refuses to reverse any other
    /// copy.
    /// </summary>
    private readonly bool isRecursive;
    /// <summary>
    /// Reversal of the copied context at construction; ANj4 uses it to decide whether port data is
    /// swapped.
    /// </summary>
    private readonly bool originalReversed;

    /// <summary>
    /// Selected port candidates decide first: the source's top or bottom side wins, then the
    /// target's. Only candidates on neither side, or no candidates at all, fall through to
    /// FallbackUpperSameLayerEdge. Example: a source on neither top nor bottom with a target on the
    /// bottom gives false.
    /// </summary>
    public override bool UpperSameLayerEdge
    {
      get
      {
        LayoutPortCandidate sourceCandidate = SelectedSourcePortCandidate;
        LayoutPortCandidate targetCandidate = SelectedTargetPortCandidate;
        if (sourceCandidate != null)
        {
          if (sourceCandidate.IsOnTopSide)
          {
            return true;
          }
          if (sourceCandidate.IsOnBottomSide)
          {
            return false;
          }
        }
        if (targetCandidate != null)
        {
          if (targetCandidate.IsOnTopSide)
          {
            return true;
          }
          if (targetCandidate.IsOnBottomSide)
          {
            return false;
          }
        }
        return FallbackUpperSameLayerEdge;
      }
    }

    /// <summary>
    /// The base gets no descriptor, and Type is always Regular whatever the copied type is.
    /// Reversal, descriptor, fallback side, thickness, crossing cost and critical priority are
    /// copied, but no port data.
    /// </summary>
    private CopiedEdgeContext(Edge edge, HierarchicalLayoutEdgeContext context, bool recursive = false)
        : base(edge, null)
    {
      originalReversed = context.Reversed;
      isRecursive = recursive;
      Type = HierarchicalLayoutEdgeType.Regular;
      base.Reversed = context.Reversed;
      EdgeDescriptor = context.EdgeDescriptor;
      FallbackUpperSameLayerEdge = context.FallbackUpperSameLayerEdge;
      Thickness = context.Thickness;
      CrossingCost = context.CrossingCost;
      CriticalEdgePriority = context.CriticalEdgePriority;
    }

    public static CopiedEdgeContext CopyOf(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      return new CopiedEdgeContext(edge, context, false);
    }

    /// <summary>
    /// Carries the source-side selection, candidates, alignment, last position, port group and
    /// group; the target side stays unset.
    /// </summary>
    public static CopiedEdgeContext CopyWithSourcePorts(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, false)
      {
        SelectedSourcePortCandidate = context.SelectedSourcePortCandidate,
        SourcePortCandidates = context.SourcePortCandidates,
        SourcePortAlignment = context.SourcePortAlignment
      };
      result.LastSourcePortPosition = context.LastSourcePortPosition;
      result.SourcePortGroup = context.SourcePortGroup;
      result.SourceGroup = context.SourceGroup;
      return result;
    }

    public static CopiedEdgeContext CopyWithTargetPorts(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, false)
      {
        SelectedTargetPortCandidate = context.SelectedTargetPortCandidate,
        TargetPortCandidates = context.TargetPortCandidates,
        TargetPortAlignment = context.TargetPortAlignment
      };
      result.LastTargetPortPosition = context.LastTargetPortPosition;
      result.TargetPortGroup = context.TargetPortGroup;
      result.TargetGroup = context.TargetGroup;
      return result;
    }

    public static CopiedEdgeContext RecursiveCopyWithSourcePorts(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, true)
      {
        SelectedSourcePortCandidate = context.SelectedSourcePortCandidate,
        SourcePortCandidates = context.SourcePortCandidates,
        SourcePortAlignment = context.SourcePortAlignment
      };
      result.LastSourcePortPosition = context.LastSourcePortPosition;
      result.SourcePortGroup = context.SourcePortGroup;
      result.SourceGroup = context.SourceGroup;
      return result;
    }

    public static CopiedEdgeContext RecursiveCopyWithTargetPorts(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, true)
      {
        SelectedTargetPortCandidate = context.SelectedTargetPortCandidate,
        TargetPortCandidates = context.TargetPortCandidates,
        TargetPortAlignment = context.TargetPortAlignment
      };
      result.LastTargetPortPosition = context.LastTargetPortPosition;
      result.TargetPortGroup = context.TargetPortGroup;
      result.TargetGroup = context.TargetGroup;
      return result;
    }

    /// <summary>
    /// The copy's source side takes the original's target-side port data, and its reversal is set
    /// to the negation of the original's.
    /// </summary>
    public static CopiedEdgeContext T7sg(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, false)
      {
        SelectedSourcePortCandidate = context.SelectedTargetPortCandidate,
        SourcePortCandidates = context.TargetPortCandidates,
        SourcePortAlignment = context.TargetPortAlignment
      };
      result.LastSourcePortPosition = context.LastTargetPortPosition;
      result.SourcePortGroup = context.TargetPortGroup;
      result.SourceGroup = context.TargetGroup;
      result.SetReversed(!context.Reversed);
      return result;
    }

    /// <summary>
    /// The opposite of T7sg: the original's source-side port data goes to the target side, and
    /// reversal is negated.
    /// </summary>
    public static CopiedEdgeContext r7s7(Edge edge, HierarchicalLayoutEdgeContext context)
    {
      CopiedEdgeContext result = new CopiedEdgeContext(edge, context, false)
      {
        SelectedTargetPortCandidate = context.SelectedSourcePortCandidate,
        TargetPortCandidates = context.SourcePortCandidates,
        TargetPortAlignment = context.SourcePortAlignment
      };
      result.LastTargetPortPosition = context.LastSourcePortPosition;
      result.TargetPortGroup = context.SourcePortGroup;
      result.TargetGroup = context.SourceGroup;
      result.SetReversed(!context.Reversed);
      return result;
    }

    /// <summary>
    /// Changes reversal only on recursive copies; any other copy throws InvalidOperationException,
    /// and requesting the current state does nothing. Port data is swapped only when the copied
    /// context was not reversed: ANj4(true) then moves all six source-side values to the target
    /// side, and ANj4(false) moves them back. When the copied context was reversed, only the flag
    /// changes.
    /// </summary>
    [SpecialName]
    internal override void ANj4(bool reversed)
    {
      if (!isRecursive)
      {
        throw new InvalidOperationException("Reversing dummy edge context is only supported for recursive edges");
      }
      if (Reversed == reversed)
      {
        return;
      }
      if (!originalReversed)
      {
        // All six source-side values are held in locals before the source side is overwritten with
        // the target side.
        LayoutPortCandidate sourceCandidate = SelectedSourcePortCandidate;
        EdgePortCandidates candidates = SourcePortCandidates;
        var alignment = SourcePortAlignment;
        int sourceValue = LastSourcePortPosition;
        var portGroup = SourcePortGroup;
        var group = SourceGroup;
        SelectedSourcePortCandidate = SelectedTargetPortCandidate;
        SourcePortCandidates = TargetPortCandidates;
        SourcePortAlignment = TargetPortAlignment;
        LastSourcePortPosition = LastTargetPortPosition;
        SourcePortGroup = TargetPortGroup;
        SourceGroup = TargetGroup;
        SelectedTargetPortCandidate = sourceCandidate;
        TargetPortCandidates = candidates;
        TargetPortAlignment = alignment;
        LastTargetPortPosition = sourceValue;
        TargetPortGroup = portGroup;
        TargetGroup = group;
      }
      base.Reversed = reversed;
    }
  }
}
