// Missing from the first commit; written from its callers (SeriesParallelLayoutContext and
// SeriesParallelPlacer): extends the shape of a single node of the series-parallel layout by what
// lies around the node, its labels (wWXr, when node labels are considered) and its margins (SWXo,
// when the graph has node margins).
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
    internal void wWXr(UWXT shape)
    {
      foreach (NodeLabel label in node.Labels)
      {
        shape.yWXH(new OrientedRectangle(label.Layout));
      }
    }

    /// <summary>Adds the node's bounds grown by its margins to the shape.</summary>
    internal void SWXo(UWXT shape)
    {
      RectD bounds = node.Layout.Bounds;
      InsetsD margins = Kwt.Iwk(graph, node);
      shape.NWXn(bounds.X - margins.Left, bounds.Y - margins.Top, bounds.Width + margins.Left + margins.Right, bounds.Height + margins.Top + margins.Bottom);
    }
  }
}
