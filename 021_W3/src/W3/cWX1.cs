// Missing from the first commit; written from its callers (SeriesParallelLayoutContext and
// SeriesParallelPlacer): extends the shape of a single node of the series-parallel layout by what
// lies around the node, its labels (wWXr, when node labels are considered) and its margins (SWXo,
// when the graph has node margins).
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class cWX1
  {
    private readonly Node node;
    private readonly LayoutGraph graph;

    internal cWX1(Node node, LayoutGraph graph, IMapper<Node, SeriesParallelLayout.E5MW> nodeData, IMapper<Edge, SeriesParallelLayout.G5MX> edgeData)
    {
      this.node = node;
      this.graph = graph;
    }

    /// <summary>Adds the boxes of the node's labels to the shape.</summary>
    internal void wWXr(SeriesParallelShape shape)
    {
      foreach (NodeLabel label in node.Labels)
      {
        shape.yWXH(new OrientedRectangle(label.Layout));
      }
    }

    /// <summary>Adds the node's bounds grown by its margins to the shape.</summary>
    internal void SWXo(SeriesParallelShape shape)
    {
      RectD bounds = node.Layout.Bounds;
      InsetsD margins = NodeMarginSupport.GetMargins(graph, node);
      shape.NWXn(bounds.X - margins.Left, bounds.Y - margins.Top, bounds.Width + margins.Left + margins.Right, bounds.Height + margins.Top + margins.Bottom);
    }

    /// <summary>
    /// With integrated edge labels: adds the labels of the node's edges that end at the given connectors to
    /// the shape, stacked beside the node at the edge's port (above an in-edge's target port, below an
    /// out-edge's source port), so the neighbouring shapes keep room for them.
    /// </summary>
    internal void IWXl(SeriesParallelShape shape, SeriesParallelLayoutContext context, IList<SeriesParallelShape.ShapeBorderCrossing> inConnectors, IList<SeriesParallelShape.ShapeBorderCrossing> outConnectors)
    {
      AddEdgeLabels(shape, inConnectors, false);
      AddEdgeLabels(shape, outConnectors, true);
    }

    private void AddEdgeLabels(SeriesParallelShape shape, IList<SeriesParallelShape.ShapeBorderCrossing> connectors, bool atSource)
    {
      if (connectors == null)
      {
        return;
      }
      foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
      {
        Edge edge = connector.G5Mt();
        if ((atSource ? edge.Source : edge.Target) != node)
        {
          continue;
        }
        PointD port = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
        double offset = 0;
        foreach (EdgeLabel label in edge.Labels)
        {
          RectD box = new OrientedRectangle(label.Layout).Bounds;
          double y = atSource ? port.Y + offset : port.Y - offset - box.Height;
          shape.NWXn(port.X - box.Width / 2, y, box.Width, box.Height);
          offset += box.Height;
        }
      }
    }
  }
}
