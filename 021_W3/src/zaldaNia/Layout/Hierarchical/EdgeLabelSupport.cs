// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Edge label nodes of a run; the plain support inserts none.</summary>
  public partial class EdgeLabelSupport
  {
    private readonly GroupingSupport groupingSupport;
    private readonly IMapper<Edge, EQJ[]> edgeLabelInfos;

    internal EdgeLabelSupport(GroupingSupport groupingSupport, IMapper<Edge, EQJ[]> edgeLabelInfos)
    {
      this.groupingSupport = groupingSupport;
      this.edgeLabelInfos = edgeLabelInfos;
    }

    internal void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext, BusBundleHandler layeringSupport)
    {
    }

    internal void InsertLabelNodes(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void RemoveLabelNodes(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
