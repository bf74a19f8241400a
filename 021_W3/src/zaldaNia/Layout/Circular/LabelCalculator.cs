// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Places the labels of a node as one stack of horizontal labels: each label is centered in the
  /// stack and the labels are labelSpace apart. Subclasses decide where the stack goes.
  /// </summary>
  internal abstract class LabelCalculator
  {
    protected readonly LayoutGraph graph;
    protected readonly double labelSpace;

    protected LabelCalculator(LayoutGraph graph, double labelSpace)
    {
      this.graph = graph;
      this.labelSpace = labelSpace;
    }

    /// <summary>The box the node's labels take once placed; null when the node has no labels.</summary>
    internal IRectangle FetchLabelPositionFor(Node node)
    {
      if (node.Labels.Count == 0)
      {
        return null;
      }
      SizeD size = GetStackSize(node);
      PointD center = GetStackCenter(node, size);
      return new RectD(center.X - size.Width * 0.5, center.Y - size.Height * 0.5, size.Width, size.Height);
    }

    /// <summary>Moves the node's labels into the box that <see cref="FetchLabelPositionFor"/> gives.</summary>
    internal void ModifyNodeLabel(Node node)
    {
      IRectangle box = FetchLabelPositionFor(node);
      if (box == null)
      {
        return;
      }
      double top = box.Y;
      foreach (NodeLabel label in node.Labels)
      {
        SizeD size = label.GetLabelSize();
        label.SetAngle(0);
        label.SetCenter(new PointD(box.X + box.Width * 0.5, top + size.Height * 0.5));
        top += size.Height + labelSpace;
      }
    }

    internal void ApplyForLayer(IEnumerable<Node> nodes)
    {
      foreach (Node node in nodes)
      {
        ModifyNodeLabel(node);
      }
    }

    /// <summary>The center of the label stack of the given size.</summary>
    protected abstract PointD GetStackCenter(Node node, SizeD size);

    private SizeD GetStackSize(Node node)
    {
      double width = 0;
      double height = 0;
      foreach (NodeLabel label in node.Labels)
      {
        SizeD size = label.GetLabelSize();
        height += (height > 0 ? labelSpace : 0) + size.Height;
        width = Math.Max(width, size.Width);
      }
      return new SizeD(width, height);
    }
  }
}
