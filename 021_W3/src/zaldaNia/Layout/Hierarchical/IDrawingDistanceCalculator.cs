// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using zaldaNia.Analysis;

  public partial interface IDrawingDistanceCalculator
  {
    /// <summary>
    /// Initialize and Dispose take the same graph and context as GetMinimumDistance, so an
    /// implementation can set up and release per-run state around the distance queries.
    /// </summary>
    void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext);
    void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext);
    double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, Node left, Node right);
  }
}
