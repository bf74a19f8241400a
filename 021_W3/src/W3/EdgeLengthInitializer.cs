/*
 * Sets each edge's working length before layout. Edges whose stored value is 0 or 50 receive the
 * per-edge preferred length from graph data when that length is positive, and the layout's
 * LengthParameter otherwise.
 */
using zaldaNia.Utils;
using OBNOTO;

namespace W3;

internal sealed class EdgeLengthInitializer : IOrganicStage
{
    private readonly ForceDirectedLayoutCore layout;

    internal EdgeLengthInitializer(ForceDirectedLayoutCore layout)
    {
        this.layout = layout;
    }

    public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
    {
        IMapper<zaldaNia.Layout.Graph.Edge, double?> preferredLengths = state.GetLayoutGraph().Context.GetItemData<double?>(ForceDirectedLayoutCore.PreferredEdgeLengthDataKey);
        foreach (zaldaNia.Layout.Graph.Edge edge in state.GetLayoutGraph().Edges)
        {
            OrganicLayoutState.OrganicEdgeInfo edgeState = state.dgvZ(edge);
            // Any other stored value is kept as already chosen.
            if (!(edgeState.vyAR() == 0.0) && !(edgeState.vyAR() == 50.0))
            {
                continue;
            }
            double length = layout.LengthParameter;
            // The null-conditional leaves preferred null when no data map is registered, so
            // LengthParameter is used.
            double? preferred = preferredLengths?[edge];
            if (preferred.HasValue)
            {
                double value = preferred.GetValueOrDefault();
                if (value > 0.0)
                {
                    length = value;
                }
            }
            edgeState.JyAe(length);
        }
    }
}
