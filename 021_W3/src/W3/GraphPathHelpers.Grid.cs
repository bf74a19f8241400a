using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;

namespace W3
{
  internal static partial class GraphPathHelpers
  {
    /// <summary>
    /// The layout grid of the graph: the grid of the first node that has a cell in one, or null
    /// when no node has.
    /// </summary>
    internal static LayoutGrid GetLayoutGrid(LayoutGraph graph)
    {
      var cells = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
      if (cells == null)
      {
        return null;
      }
      foreach (Node node in graph.Nodes)
      {
        LayoutGrid grid = cells[node]?.LayoutGrid;
        if (grid != null)
        {
          return grid;
        }
      }
      return null;
    }

    /// <summary>Whether the graph's nodes are placed in a layout grid.</summary>
    internal static bool HasLayoutGrid(LayoutGraph graph) => GetLayoutGrid(graph) != null;

    /// <summary>Reverses each of the given edges in the graph.</summary>
    internal static void ReverseEdges(LayoutGraph graph, System.Collections.Generic.IEnumerable<Edge> edges)
    {
      foreach (Edge edge in new System.Collections.Generic.List<Edge>(edges))
      {
        graph.ReverseEdge(edge);
      }
    }
  }
}
