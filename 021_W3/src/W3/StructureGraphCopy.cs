/*
 * Builds a structure-only copy of a layout graph, with one node per original node and one edge per
 * original edge. Each copy links back to its original through Tag, and each original links forward
 * through a dictionary. Callers work on GetGraph() and move mapper data between the two graphs
 * with the CopyData methods.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using static zaldaNia.Layout.ComponentLayout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class StructureGraphCopy
  {
    /// <summary>
    /// copies maps each original to its copy; the reverse link lives in each copy's Tag.
    /// </summary>
    readonly IDictionary<LayoutGraphItem, LayoutGraphItem> copies; readonly LayoutGraph copyGraph;
    public StructureGraphCopy(LayoutGraph original)
    {
      copyGraph = LayoutGraph.CreateStructureGraph();
      copies = new Dictionary<LayoutGraphItem, LayoutGraphItem>();
      foreach (var n in original.Nodes)
      {
        var node = GetGraph().CreateNode();
        node.Tag = n;
        copies[n] = node;
      }
      foreach (var e in original.Edges)
      {
        // Edges are created after all nodes, so GetCopy finds both endpoint copies.
        var edge = GetGraph().CreateEdge(GetCopy<Node>(e.Source), GetCopy<Node>(e.Target));
        edge.Tag = e;
        copies[e] = edge;
      }
    }
    public LayoutGraph GetGraph() { return copyGraph; }
    public T GetOriginal<T>(T copy) where T : LayoutGraphItem { return (T)copy.Tag; }
    /// <summary>
    /// The dictionary indexer throws for items that were not in the original graph when this copy
    /// was built.
    /// </summary>
    public T GetCopy<T>(T original) where T : LayoutGraphItem { return (T)copies[original]; }
    /// <summary>
    /// Writes the target for each copy item from the source value stored at that item's original.
    /// </summary>
    public void CopyDataFromOriginal<TItem, TValue>(IEnumerable<TItem> copyItems, IMapper<TItem, TValue> source, IMapper<TItem, TValue> target) where TItem : LayoutGraphItem { foreach (var n in copyItems) { target[n] = source[GetOriginal(n)]; } }
    /// <summary>
    /// Works the other way round: the target is keyed by originals and is read from their copies.
    /// </summary>
    public void CopyDataFromCopy<TItem, TValue>(IEnumerable<TItem> originalItems, IMapper<TItem, TValue> source, IMapper<TItem, TValue> target) where TItem : LayoutGraphItem { foreach (var i in originalItems) { target[i] = source[GetCopy(i)]; } }
    public YList<Edge> GetOriginalEdges(YList<Edge> copyEdges) { var ys = new YList<Edge>(); foreach (var id in copyEdges) { ys.Add(GetOriginal(id)); } return ys; }
  }
}
