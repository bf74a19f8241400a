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

  /// <summary>Node label handling around a run; the plain support leaves the labels as they are.</summary>
  public partial class NodeLabelSupport
  {
    internal void Prepare(LayoutGraph graph)
    {
    }

    internal void Restore(LayoutGraph graph)
    {
    }
  }
}
