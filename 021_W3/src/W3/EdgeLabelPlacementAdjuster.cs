// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class EdgeLabelPlacementAdjuster
  {
    /// <summary>The base adjustment: a changeable copy of the original, which may be frozen.</summary>
    protected virtual EdgeLabelPreferredPlacement gNoN( EdgeLabelPreferredPlacement original) => new EdgeLabelPreferredPlacement(original);

    private IMapper<EdgeLabel, EdgeLabelPreferredPlacement> originalPlacements;
    private bool placementsReplaced;

    /// <summary>
    /// Keeps the graph's edge label placements and puts the adjusted copies (gNoN) in their place
    /// until qO0.
    /// </summary>
    internal void xOf(LayoutGraph graph)
    {
      originalPlacements = graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
      IMapper<EdgeLabel, EdgeLabelPreferredPlacement> copies = Mappers.CreateMapper<EdgeLabel, EdgeLabelPreferredPlacement>();
      if (originalPlacements != null)
      {
        foreach (Edge edge in graph.Edges)
        {
          foreach (EdgeLabel label in edge.Labels)
          {
            EdgeLabelPreferredPlacement original = originalPlacements[label];
            if (original != null)
            {
              copies[label] = gNoN(original);
            }
          }
        }
      }
      graph.Context.AddItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, copies);
      placementsReplaced = true;
    }

    /// <summary>Puts back the edge label placements that xOf kept.</summary>
    internal void qO0(LayoutGraph graph)
    {
      if (!placementsReplaced)
      {
        return;
      }
      if (originalPlacements != null)
      {
        graph.Context.AddItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, originalPlacements);
      }
      else
      {
        graph.Context.Remove(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
      }
      originalPlacements = null;
      placementsReplaced = false;
    }
  }
}
