using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
#pragma warning disable 1574
namespace zaldaNia.Layout {
  /// <summary>
  /// Layout data for <see cref="PlaceNodesAtBarycenterStage"/>.
  /// </summary>
  /// <seealso cref="PlaceNodesAtBarycenterStage.AffectedNodesDataKey"/>
  public sealed class PlaceNodesAtBarycenterStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class {

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph) {
      // Sizes are turned into new SizeD values before they reach the layout, so it does not keep
      // references to the caller's size objects.
      LoadData(layoutDataGraph, PlaceNodesAtBarycenterStage.AffectedNodesDataKey, _affectedNodes);
      LoadData(layoutDataGraph, PlaceNodesAtBarycenterStage.AffectedNodesSizeDataKey, _affectedNodesSizes, AffectedNodesSizesToCore);
    }

    private static ISize AffectedNodesSizesToCore(ISize s) {
      if (s == null) {
        return null;
      }
      else {
        return new SizeD(s.Width, s.Height);
      }
    }

    private ItemCollection<TNode> _affectedNodes;
    /// <summary>
    /// Gets or sets the collection containing all nodes whose barycenter should be calculated.
    /// </summary>
    /// <seealso cref="PlaceNodesAtBarycenterStage.AffectedNodesDataKey"/>
    [NotNull]
    public ItemCollection<TNode> AffectedNodes {
      // The collection is created on first access, so the getter never returns null.
      get { return _affectedNodes ?? (_affectedNodes = new ItemCollection<TNode>()); }
      set { _affectedNodes = value; }
    }

    private ItemMapping<TNode, ISize> _affectedNodesSizes;
    /// <summary>
    /// Gets or sets the mapping of the node sizes that are restored for the affected nodes.
    /// </summary>
    /// <seealso cref="PlaceNodesAtBarycenterStage.AffectedNodesSizeDataKey"/>
    [NotNull]
    public ItemMapping<TNode, ISize> AffectedNodesSizes {
      get { return _affectedNodesSizes ?? (_affectedNodesSizes = new ItemMapping<TNode, ISize>()); }
      set { _affectedNodesSizes = value; }
    }
  }
}
