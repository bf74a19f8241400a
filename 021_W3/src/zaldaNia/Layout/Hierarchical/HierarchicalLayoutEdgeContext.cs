/*
 * Holds per-edge state for the hierarchical layout: the edge's type, its chosen and candidate
 * ports at each end, port and edge groups, the reversed and same-layer flags, its descriptor, and
 * the numeric weights thickness, crossing cost and critical priority. Most members are plain
 * get/set pairs. Only the alignment and fallback members consult Type: for a
 * GroupNodeInterconnector the alignments read as null and cannot be set, and the fallback flag
 * ignores writes. A context is either built empty or copied from another, taking the other's state
 * while being bound to a new edge and node.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
  public class HierarchicalLayoutEdgeContext
  {
    private bool fallbackUpperSameLayerEdge;
    private object sourcePortAlignment;
    private object targetPortAlignment;
    private bool reversed;
    private bool upperSameLayerEdge;
    private LayoutPortCandidate selectedSourcePortCandidate;
    private LayoutPortCandidate selectedTargetPortCandidate;
    private HierarchicalLayoutEdgeType _type;
    private readonly Node associatedNode;
    private readonly Edge associatedEdge;
    private object sourcePortGroup;
    private EdgePortCandidates sourcePortCandidates;
    private int lastSourcePortPosition;
    private object targetPortGroup;
    private EdgePortCandidates targetPortCandidates;
    private int lastTargetPortPosition;
    private object sourceGroup;
    private object targetGroup;
    private HierarchicalLayoutEdgeDescriptor edgeDescriptor;
    private double thickness;
    private double crossingCost;
    private double criticalEdgePriority;

    /// <summary>
    /// Both associations are optional and are fixed for the life of the context, since their fields
    /// are readonly. Every other member starts at its default of false, null or zero.
    /// </summary>
    internal HierarchicalLayoutEdgeContext(Edge associatedEdge = null, Node associatedNode = null)
    {
      this.associatedEdge = associatedEdge;
      this.associatedNode = associatedNode;
    }

    internal HierarchicalLayoutEdgeContext(
      HierarchicalLayoutEdgeContext other,
      Edge associatedEdge = null,
      Node associatedNode = null)
    {
      // Type is copied first because the FallbackUpperSameLayerEdge setter below reads it; for a
      // GroupNodeInterconnector that write is skipped and the copy keeps false. The alignments are
      // written straight to the fields, bypassing the setters that would throw for that type; for
      // such an edge the source getters return null, so the copied fields hold null.
      Type = other.Type;
      selectedSourcePortCandidate = other.SelectedSourcePortCandidate;
      SourcePortGroup = other.SourcePortGroup;
      SourcePortCandidates = other.SourcePortCandidates;
      sourcePortAlignment = other.SourcePortAlignment;
      lastSourcePortPosition = other.lastSourcePortPosition;
      selectedTargetPortCandidate = other.SelectedTargetPortCandidate;
      TargetPortGroup = other.TargetPortGroup;
      TargetPortCandidates = other.TargetPortCandidates;
      targetPortAlignment = other.TargetPortAlignment;
      lastTargetPortPosition = other.lastTargetPortPosition;
      SourceGroup = other.SourceGroup;
      TargetGroup = other.TargetGroup;
      reversed = other.Reversed;
      upperSameLayerEdge = other.UpperSameLayerEdge;
      EdgeDescriptor = other.EdgeDescriptor;
      FallbackUpperSameLayerEdge = other.FallbackUpperSameLayerEdge;
      Thickness = other.Thickness;
      CrossingCost = other.CrossingCost;
      CriticalEdgePriority = other.CriticalEdgePriority;
      // The associated edge and node come from the arguments, not from other, so a copy can be
      // rebound to a different element; both default to null.
      this.associatedEdge = associatedEdge;
      this.associatedNode = associatedNode;
    }

    public HierarchicalLayoutEdgeType Type
    {
      get => _type;
      internal set => _type = value;
    }

    [CanBeNull]
    public Node AssociatedNode => associatedNode;

    [CanBeNull]
    public Edge AssociatedEdge => associatedEdge;

    [CanBeNull]
    public virtual LayoutPortCandidate SelectedSourcePortCandidate
    {
      get => selectedSourcePortCandidate;
      set => selectedSourcePortCandidate = value;
    }

    [CanBeNull]
    public object SourcePortGroup
    {
      get => sourcePortGroup;
      set => sourcePortGroup = value;
    }

    [CanBeNull]
    public EdgePortCandidates SourcePortCandidates
    {
      get => sourcePortCandidates;
      set => sourcePortCandidates = value;
    }

    /// <summary>
    /// For GroupNodeInterconnector edges the stored value is hidden: the getter returns null and
    /// the setter throws NotSupportedException. Type must therefore be set before an alignment is
    /// assigned, and changing Type later makes an existing value disappear or reappear.
    /// </summary>
    [CanBeNull]
    public object SourcePortAlignment
    {
      get
      {
        return (Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector) ? null : sourcePortAlignment;
      }
      set
      {
        if (Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector)
          throw new NotSupportedException("SourcePortAlignment is not supported for edges of type " + Type);
        sourcePortAlignment = value;
      }
    }

    /// <summary>
    /// Copied together with the other source-port fields by the copy constructor, and only writable
    /// from inside the assembly.
    /// </summary>
    internal int LastSourcePortPosition
    {
      get => lastSourcePortPosition;
      set => lastSourcePortPosition = value;
    }

    [CanBeNull]
    public virtual LayoutPortCandidate SelectedTargetPortCandidate
    {
      get => selectedTargetPortCandidate;
      set => selectedTargetPortCandidate = value;
    }

    [CanBeNull]
    public object TargetPortGroup
    {
      get => targetPortGroup;
      set => targetPortGroup = value;
    }

    [CanBeNull]
    public EdgePortCandidates TargetPortCandidates
    {
      get => targetPortCandidates;
      set => targetPortCandidates = value;
    }

    /// <summary>
    /// Behaves like SourcePortAlignment: it reads as null and rejects writes while Type is
    /// GroupNodeInterconnector.
    /// </summary>
    [CanBeNull]
    public object TargetPortAlignment
    {
      get
      {
        return (Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector) ? null : targetPortAlignment;
      }
      set
      {
        if (Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector)
          throw new NotSupportedException("TargetPortAlignment is not supported for edges of type " + Type);
        targetPortAlignment = value;
      }
    }

    internal int LastTargetPortPosition
    {
      get => lastTargetPortPosition;
      set => lastTargetPortPosition = value;
    }

    [CanBeNull]
    public object SourceGroup
    {
      get => sourceGroup;
      set => sourceGroup = value;
    }

    [CanBeNull]
    public object TargetGroup
    {
      get => targetGroup;
      set => targetGroup = value;
    }

    /// <summary>
    /// Writable only from inside the assembly, through this setter, SetReversed or ANj4; it is
    /// virtual, so a subclass may override the getter.
    /// </summary>
    public virtual bool Reversed
    {
      get => reversed;
      internal set => reversed = value;
    }

    public virtual bool UpperSameLayerEdge
    {
      get => upperSameLayerEdge;
      internal set => upperSameLayerEdge = value;
    }

    [CanBeNull]
    public HierarchicalLayoutEdgeDescriptor EdgeDescriptor
    {
      get => edgeDescriptor;
      internal set => edgeDescriptor = value;
    }

    /// <summary>
    /// Unlike the alignment setters, a write on a GroupNodeInterconnector is silently dropped
    /// rather than rejected, so the flag keeps its previous value.
    /// </summary>
    public bool FallbackUpperSameLayerEdge
    {
      get => fallbackUpperSameLayerEdge;
      set
      {
        if (Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector)
          return;
        fallbackUpperSameLayerEdge = value;
      }
    }

    public double Thickness
    {
      get => thickness;
      set => thickness = value;
    }

    public double CrossingCost
    {
      get => crossingCost;
      set => crossingCost = value;
    }

    public double CriticalEdgePriority
    {
      get => criticalEdgePriority;
      set => criticalEdgePriority = value;
    }

    /// <summary>
    /// Writes the field directly without the virtual dispatch that ANj4 goes through, so overrides
    /// that also swap per-end data do not run.
    /// </summary>
    internal void SetReversed(bool reversed) => this.reversed = reversed;

    /// <summary>
    /// Turns the context to the given direction; contexts that keep per-end data (ports, groups)
    /// override it to swap that data too. Here only the flag is set.
    /// </summary>
    internal virtual void ANj4(bool reversed) => this.reversed = reversed;

    /// <summary>1 when the edge originally left its source at the top side, else 0.</summary>
    internal int OriginalSourceSideIsTop { get; set; }

    /// <summary>1 when the edge originally entered its target at the top side, else 0.</summary>
    internal int OriginalTargetSideIsTop { get; set; }
  }
}
