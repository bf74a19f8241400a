// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class GraphChecks
  {
    internal partial class Checker
    {
      /// <summary>Whether the graph is still acyclic, so that its edges can be ordered.</summary>
      internal bool IsValid(LayoutGraph graph)
      {
        return zaldaNia.Analysis.LayoutGraphAlgorithms.IsAcyclic(graph);
      }
    }
  }
}
