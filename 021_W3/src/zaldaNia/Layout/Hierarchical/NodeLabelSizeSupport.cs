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

  /// <summary>Adds node labels to node sizes where the core asks for it; the plain support keeps node sizes.</summary>
  public partial class NodeLabelSizeSupport
  {
    private readonly LabelLayoutSupport labelSupport;
    private double minimumNodeToEdgeLabelDistance;

    internal NodeLabelSizeSupport(LabelLayoutSupport labelSupport) => this.labelSupport = labelSupport;

    internal void SetMinimumNodeToEdgeLabelDistance(double distance) => minimumNodeToEdgeLabelDistance = distance;

    internal void ConsiderNodeLabels(LayoutGraph graph, HierarchicalLayoutContext layoutContext, bool consider, bool keep)
    {
    }
  }
}
