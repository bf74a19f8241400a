/*
 * Handles a star substructure by building an IndexedStarStage, configured from the OrganicLayout
 * with its minimum node distance, a covering radius and a substructure order. The nested stage
 * puts the per-node indices from egSY into the subgraph under SgQq before
 * StarSubstructureLayout.vNDc reads that key. After uNDt, it removes the key from the parent graph
 * when it is present.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    //Handles substructures in form of a star
    internal class JgQF : SubstructureBase
    {
        private readonly OrganicLayout layout;

        internal JgQF(YList<Node> subNodes, LayoutGraph graph, OrganicLayout layout)
            : base(subNodes, graph)
        {
            this.layout = layout;
            // fgiC is true only when the layout's star style is RadialNested.
            fgiC = layout.StarSubstructureStyle ==
                StarSubstructureStyle.RadialNested;
        }

        private SubstructureLayoutBase CreateLayoutStage(OrganicLayout layout)
        {
            var stage = new IndexedStarStage();
            stage.JgQb(OrganicSubstructureHelpers.GetMinimumNodeDistance(layout));
            // The covering radius is computed from the layout, Vgis and this substructure's nodes,
            // with the flag set to true.
            stage.pgQc(OrganicSubstructureHelpers.GetCoveringRadius(layout, Vgis, Nodes, true));
            stage.vgSQ(SubstructureLayoutBase.CreateSubstructureOrder(this));
            return stage;
        }

        internal override SubstructureLayoutBase kNDH()
        {
            return CreateLayoutStage(layout);
        }

        private class IndexedStarStage : StarSubstructureLayout
        {
            internal override void uNDt(SubstructureBase subNodes,
                LayoutGraph parentGraph,
                LayoutGraph subGraph)
            {
                base.uNDt(subNodes, parentGraph, subGraph);
                // The key is removed only when the parent graph actually carries data under it.
                if (parentGraph.Context.GetItemData(StarSubstructureLayout.SgQq) != null)
                {
                    parentGraph.Context.Remove(StarSubstructureLayout.SgQq);
                }
            }

            internal override void vNDc(SubstructureBase subNodes, LayoutGraph subGraph)
            {
                // When egSY returns null, nothing is added, so the base stage finds no indices and
                // lays out all nodes as one group.
                var subIndices = OrganicSubstructureHelpers.egSY(subNodes);
                if (subIndices != null)
                {
                    subGraph.Context.AddItemData(StarSubstructureLayout.SgQq, subIndices);
                }
                // The base call comes after AddItemData because the base vNDc reads SgQq from this
                // same context.
                base.vNDc(subNodes, subGraph);
            }
        }
    }
}
