// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  /// <summary>Orders of a node's edges by the positions of their other ends in their layers.</summary>
  internal static class EdgeComparers
  {
    /// <summary>Out-edges by the position of their targets, then by edge index.</summary>
    internal sealed class OutEdgeOrder : IComparer<Edge>
    {
      private readonly HierarchicalLayoutContext context;

      internal OutEdgeOrder(HierarchicalLayoutContext context)
      {
        this.context = context;
      }

      public int Compare(Edge first, Edge second)
      {
        int result = context.GetNodeContext(first.Target).Position.CompareTo(context.GetNodeContext(second.Target).Position);
        return result != 0 ? result : first.Index.CompareTo(second.Index);
      }
    }

    /// <summary>In-edges by the position of their sources, then by edge index.</summary>
    internal sealed class InEdgeOrder : IComparer<Edge>
    {
      private readonly HierarchicalLayoutContext context;

      internal InEdgeOrder(HierarchicalLayoutContext context)
      {
        this.context = context;
      }

      public int Compare(Edge first, Edge second)
      {
        int result = context.GetNodeContext(first.Source).Position.CompareTo(context.GetNodeContext(second.Source).Position);
        return result != 0 ? result : first.Index.CompareTo(second.Index);
      }
    }
  }
}
