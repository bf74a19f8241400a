// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Analysis
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class LayoutGraphAlgorithms
  {
    /// <summary>Whether the directed graph has no cycle (a topological order exists).</summary>
    public static bool IsAcyclic(LayoutGraph graph) => TopologicalSorting.IsAcyclic(graph, new int[graph.Nodes.Count]);

    public static bool HasCycle(LayoutGraph graph) => !IsAcyclic(graph);

    internal partial class Intersection
    {
    }
  }
}
