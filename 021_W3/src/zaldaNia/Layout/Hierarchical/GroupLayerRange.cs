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

  /// <summary>The first and last layer that a group spans.</summary>
  public partial class GroupLayerRange
  {
    internal GroupLayerRange(HierarchicalLayoutLayer firstLayer, HierarchicalLayoutLayer lastLayer)
    {
      FirstLayer = firstLayer;
      LastLayer = lastLayer;
    }

    internal HierarchicalLayoutLayer FirstLayer { get; }

    internal HierarchicalLayoutLayer LastLayer { get; }
  }
}
