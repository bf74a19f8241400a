// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Organic
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System.Collections.Generic;

  public abstract partial class StructureLayouter
  {
    internal abstract void DoLayout(Substructure substructure, LayoutGraph graph, LayoutGraph layoutGraph);
    internal abstract void UpdateHideMap(Substructure substructure, LayoutGraph graph);
  }
}
