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

  /// <summary>Edge grouping of a run; the plain support leaves edges ungrouped.</summary>
  public partial class EdgeGroupingSupport
  {
    private LayoutGridHandler gridSupport;

    internal void SetGridSupport(LayoutGridHandler support) => gridSupport = support;

    internal void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext, IMapper<Edge, EQJ[]> edgeLabelInfos,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, BusBundleHandler layeringSupport)
    {
    }

    internal void Apply(LayoutGraph graph)
    {
    }

    internal void Finish(LayoutGraph graph, HierarchicalLayoutContext layoutContext, GridSpacingInfo gridSpacing)
    {
    }

    internal void Dispose() => gridSupport = null;
  }
}
