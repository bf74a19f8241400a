/*
 * Runs the core layout and then, in the context's alternative mode, places only the labels of
 * edges the context flags, using a generic labeling. The context and the labeling sit in fields
 * set through paired accessors; a null context or null flags skip the label pass.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3;

internal class zWWV : LayoutStageBase
{
	private SeriesParallelLayoutContext settings;

	private GenericLabeling edgeLabeling;

	public zWWV()
		: base(null)
	{
		// The default labeling is deterministic, limited to edge labels, with ambiguous placements
		// costing 1.0.
		GenericLabeling genericLabeling = new GenericLabeling();
		genericLabeling.Deterministic = true;
		genericLabeling.Scope = LabelingScope.EdgeLabels;
		genericLabeling.DefaultEdgeLabelingCosts.AmbiguousPlacementCost = 1.0;
		zWWZ(genericLabeling);
	}

	public SeriesParallelLayoutContext mWWF()
	{
		return settings;
	}

	public void WWWf(SeriesParallelLayoutContext value)
	{
		settings = value;
	}

	public GenericLabeling SWWI()
	{
		return edgeLabeling;
	}

	public void zWWZ(GenericLabeling value)
	{
		edgeLabeling = value;
	}

	protected override void ApplyLayoutImpl(LayoutGraph graph)
	{
		ApplyCoreLayout(graph);
		if (mWWF() != null && mWWF().IsAlternativeMode())
		{
			IMapper<Edge, bool> selectedEdges = mWWF().GetEdgeFlags();
			if (selectedEdges != null)
			{
				PlaceSelectedEdgeLabels(graph, selectedEdges);
			}
		}
	}

	private void PlaceSelectedEdgeLabels(LayoutGraph graph, IMapper<Edge, bool> selectedEdges)
	{
		if (SWWI() == null)
		{
			return;
		}
		// Collects labels of flagged edges; labeling runs only if at least one such label exists.
		IMapper<EdgeLabel, bool> labelSelection = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, bool>();
		bool hasLabels = false;
		foreach (Edge edge in graph.Edges)
		{
			if (selectedEdges[edge])
			{
				foreach (EdgeLabel label in edge.Labels)
				{
					labelSelection[label] = true;
					hasLabels = true;
				}
			}
		}
		if (hasLabels)
		{
			// The label selection is registered under the place-edge-labels key only for this
			// labeling call, and the registration is disposed when the call ends.
			using (graph.Context.MapItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey, labelSelection))
			{
				SWWI().ApplyLayout(graph);
			}
		}
	}
}
