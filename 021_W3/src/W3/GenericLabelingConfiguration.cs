/*
 * Maps each algorithm's node and edge label placement enums to two flags, which say whether node
 * labels and edge labels use generic placement. EnableGenericLabeling enables the GenericLabeling
 * stage found on the stack and pushes a context layer. It adds constant place-labels mappers only
 * when neither key is already registered, and it returns a token that restores the stage's
 * previous Enabled value. If the stack has no GenericLabeling stage, the result is null. In the
 * EdgeLabelPlacement overload, Integrated placement with an enabled ParallelEdgeRouter also limits
 * edge labeling to edges in the router's routed-multi-edges data.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Partial;
using zaldaNia.Utils;

namespace W3 {
	internal static class GenericLabelingConfiguration {
		internal static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, NodeLabelPlacement nlp, RadialEdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == NodeLabelPlacement.Generic, elp == RadialEdgeLabelPlacement.Generic);
		}
		internal static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, NodeLabelPlacement nlp, ClearAreaLayoutEdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == NodeLabelPlacement.Generic, elp == ClearAreaLayoutEdgeLabelPlacement.Generic);
		}
		internal static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, NodeLabelPlacement nlp, FillAreaLayoutEdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == NodeLabelPlacement.Generic, elp == FillAreaLayoutEdgeLabelPlacement.Generic);
		}
		internal static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, NodeLabelPlacement nlp, EdgeLabelPlacement elp) {
			// One combined token holds the generic-labeling changes and any edge-label restriction
			// added below.
			var restorer = new RestoreTokenCore();
			restorer.AddToken(EnableGenericLabeling(stageStack, graph, nlp == NodeLabelPlacement.Generic, elp == EdgeLabelPlacement.Generic));
			// This runs after EnableGenericLabeling, so the restricting map is applied over the
			// constants it may have added.
			if (elp == EdgeLabelPlacement.Integrated) {
				if (stageStack.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>()?.Enabled == true) {
					RestrictEdgeLabelingToRoutedMultiEdges(graph, restorer);
				}
			}
			return restorer;
		}
		internal static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, RadialNodeLabelPlacement nlp, EdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == RadialNodeLabelPlacement.Generic, elp == EdgeLabelPlacement.Generic);
		}
		public static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, RadialNodeLabelPlacement nlp, RadialEdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == RadialNodeLabelPlacement.Generic, elp == RadialEdgeLabelPlacement.Generic);
		}
		public static RestoreToken ConfigureGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, NodeLabelPlacement nlp, zaldaNia.Layout.Tabular.TabularLayoutEdgeLabelPlacement elp) {
			return EnableGenericLabeling(stageStack, graph, nlp == NodeLabelPlacement.Generic, elp == zaldaNia.Layout.Tabular.TabularLayoutEdgeLabelPlacement.Generic);
		}
		private static RestoreToken EnableGenericLabeling(LayoutStageStack stageStack,
			LayoutGraph graph, bool nodeLabelPlacementGeneric, bool edgeLabelPlacementGeneric) {
			var generic = stageStack.Get<zaldaNia.Layout.Labeling.GenericLabeling>();
			if (generic == null) {
				return null;
			}
			var enabled = generic.Enabled;
			// The stage is enabled even when both flags are false; the constant mappers then mark
			// every label as not to be placed.
			generic.Enabled = true;
			var context = graph.Context;
			var restorer = new RestoreTokenCore(context.PushLayer(null));
			var plb = context.GetItemData(LayoutKeys.PlaceNodeLabelsDataKey);
			var plbe = context.GetItemData(LayoutKeys.PlaceEdgeLabelsDataKey);
			// Existing data for either key wins over both constants: if only
			// PlaceNodeLabelsDataKey is set, the edge key is not added either.
			if (plb == null && plbe == null) {
				context.AddItemData(LayoutKeys.PlaceNodeLabelsDataKey, Mappers.FromConstant<NodeLabel, bool>(nodeLabelPlacementGeneric));
				context.AddItemData(LayoutKeys.PlaceEdgeLabelsDataKey, Mappers.FromConstant<EdgeLabel, bool>(edgeLabelPlacementGeneric));
			}
			// The lambda captures the Enabled value read before it was forced to true.
			restorer.AddAction(() => generic.Enabled = enabled);
			return restorer;
		}
		private static void RestrictEdgeLabelingToRoutedMultiEdges(LayoutGraph graph, RestoreTokenCore restorer) {
			// If no routed-multi-edges data exists, a mapper defaulting to false is registered and
			// removed again on restore. With that mapper, no edge label is selected.
			var placeEdgeLabelsFallback = graph.Context.GetItemData(zaldaNia.Layout.Router.ParallelEdgeRouter.RoutedMultiEdgesResultDataKey);
			if (placeEdgeLabelsFallback == null) {
				placeEdgeLabelsFallback = new DictionaryMapper<Edge, bool>(false);
				graph.Context.AddItemData(zaldaNia.Layout.Router.ParallelEdgeRouter.RoutedMultiEdgesResultDataKey, placeEdgeLabelsFallback);
				restorer.AddAction(() => graph.Context.Remove(zaldaNia.Layout.Router.ParallelEdgeRouter.RoutedMultiEdgesResultDataKey));
			}
			// Each edge label is selected exactly when its owner edge maps to true in the
			// routed-multi-edges data.
			restorer.AddToken(graph.Context.MapItemData(LayoutKeys.PlaceEdgeLabelsDataKey, (el) => placeEdgeLabelsFallback[el.Owner]));
		}
	}
}
