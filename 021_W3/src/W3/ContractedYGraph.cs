// Missing from the first commit; written from its caller (RecursiveGroupLayerAssigner): the hint
// data of one level of a recursive group layering, contracted onto that level's group nodes while
// the level is layered and restored afterwards.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  internal sealed class ContractedYGraph
  {
    private readonly LayoutGraphCycleRemover cycleRemover;
    private readonly LayoutGraphRouteDefinition routeDefinition;

    internal ContractedYGraph(LayoutGraphCycleRemover cycleRemover, LayoutGraphRouteDefinition routeDefinition)
    {
      this.cycleRemover = cycleRemover;
      this.routeDefinition = routeDefinition;
    }

    /// <summary>
    /// Moves the hints of the nodes hidden at this level onto their group nodes. The views hold
    /// no hints in this version (nothing stores any), so there is nothing to move.
    /// </summary>
    internal void Contract(LayoutGraph graph)
    {
    }

    /// <summary>Gives the hints moved by Contract back to their nodes; see Contract.</summary>
    internal void Uncontract(LayoutGraph graph)
    {
    }
  }
}
