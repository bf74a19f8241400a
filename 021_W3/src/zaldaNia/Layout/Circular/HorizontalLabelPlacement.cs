// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Puts each node's horizontal labels below the node, centered on it and labelSpace away.
  /// </summary>
  internal class HorizontalLabelPlacement : LabelCalculator
  {
    internal HorizontalLabelPlacement(LayoutGraph graph, double labelSpace) : base(graph, labelSpace)
    {
    }

    /// <summary>Places the labels of every node of the graph.</summary>
    internal void Apply() => ApplyForLayer(graph.Nodes);

    protected override PointD GetStackCenter(Node node, SizeD size)
    {
      RectD bounds = node.Layout.Bounds;
      return new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height + labelSpace + size.Height * 0.5);
    }
  }
}
