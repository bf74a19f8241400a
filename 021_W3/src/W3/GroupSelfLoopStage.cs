/*
 * Runs the core layout with self-loops at group nodes kept out of it, then routes those loops and
 * may place their labels. ApplyLayoutImpl records each such loop in a list and an edge mapper and
 * hides it. After ApplyCoreLayout, it unhides the loops and runs a SelfLoopRouter with the mapper
 * temporarily installed as its self-loop scope, restoring any earlier scope data afterwards. When
 * label placement is on, an AnnealingLabelingSolver places the loops' labels. If the context holds
 * translator candidate data, the resulting label geometry is then written back into the matching
 * entries.
 */
#nullable enable

using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using static W3.LabelPositionKeeperStage;
using static W3.MgfY;

namespace W3
{
    internal class GroupSelfLoopStage : LayoutStageBase
    {
        /// <summary>
        /// Fixed at construction; decides whether labels of the rerouted self-loops are placed
        /// after routing.
        /// </summary>
        private readonly bool placeLabels;

        private bool ShouldPlaceLabels()
        {
            return this.placeLabels;
        }

        public GroupSelfLoopStage(bool placeLabels) : base(null)
        {
            this.placeLabels = placeLabels;
        }

        protected override void ApplyLayoutImpl(LayoutGraph graph)
        {
            var selfLoops = new YList<Edge>();
            var selfLoopScope = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            var hider = new LayoutGraphHider(graph);
            foreach (var edge in graph.Edges)
            {
                // Only loops whose source is a group node are taken out; self-loops on ordinary
                // nodes stay in the graph for the core layout.
                if (edge.SelfLoop && graph.IsGroupNode(edge.Source))
                {
                    selfLoops.Add(edge);
                    selfLoopScope[edge] = true;
                    hider.Hide(edge);
                }
            }

            this.ApplyCoreLayout(graph);
            // With no such loops, the graph is left as the core layout produced it and no routing
            // or labeling runs.
            if (selfLoops.Count > 0)
            {
                hider.UnhideAll();
                // Scope data already registered under the key is saved so it can be put back once
                // the router has run.
                var previousScope = graph.Context.GetItemData<bool>(SelfLoopRouter.SelfLoopScopeDataKey);
                graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, selfLoopScope);
                new SelfLoopRouter(null).ApplyLayout(graph);
                // Removing the key drops the temporary scope; the saved scope is re-added only if
                // one existed before.
                graph.Context.Remove<bool>(SelfLoopRouter.SelfLoopScopeDataKey);
                if (previousScope != null)
                {
                    graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, previousScope);
                }

                if (this.ShouldPlaceLabels())
                {
                    var labelsToPlace = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, bool>();
                    var labelCandidates = new Dictionary<EdgeLabel, EQJ>();
                    var candidatesMap = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
                    foreach (var selfLoop in selfLoops)
                    {
                        var labels = selfLoop.Labels.ToArray();
                        // Candidate arrays are looked up per edge and matched to labels by
                        // position; with two candidates, a loop's third label gets none.
                        var candidates = candidatesMap != null ? candidatesMap[selfLoop] : null;
                        for (var index = 0; index < labels.Length; index++)
                        {
                            labelsToPlace[labels[index]] = true;
                            if (candidates != null && candidates.Length > index)
                            {
                                labelCandidates[labels[index]] = candidates[index];
                            }
                        }
                    }

                    var labeling = new AnnealingLabelingSolver();
                    labeling.SetStopDuration(TimeSpan.Zero);
                    // Node labels all map to false, so only the self-loop labels marked true in
                    // labelsToPlace are selected.
                    labeling.Wg0n(graph, Mappers.FromConstant<NodeLabel, bool>(false), labelsToPlace);

                    if (candidatesMap != null)
                    {
                        foreach (var entry in labelCandidates)
                        {
                            var label = entry.Key;
                            // Each matched candidate receives the label's placed layout as a new
                            // oriented rectangle.
                            entry.Value.DQa = new zaldaNia.Geometry.OrientedRectangle(label.Layout);
                        }
                    }
                }
            }
        }
    }
}
