using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    //Substructure that is laid out as a radial tree around its root node
    internal class igQs : TreeSubstructureBase
    {
        internal igQs(YList<Node> subNodes,
            LayoutGraph graph,
            double nodeDistance,
            double edgeLength,
            bool option)
            : base(subNodes, graph, nodeDistance, edgeLength, option)
        {
        }

        internal override SubstructureLayoutBase kNDH()
        {
            return new RadialTreeStage(this);
        }

        internal class RadialTreeStage : SubstructureLayoutBase
        {
            private readonly igQs owner;

            protected internal override void jNDn(LayoutGraph graph)
            {
                //select the root node of the tree
                var root = owner.bgSF(graph, this);
                // The root selection lasts only for this call; afterwards the caller's selection
                // is put back, or the key is removed if there was none.
                var originalRoots = graph.Context.GetItemData<bool>(RadialTreeLayout.SelectedRootDataKey);
                graph.Context.AddItemData(RadialTreeLayout.SelectedRootDataKey,
                    new DataGetter<Node, bool>(node => node.Equals(root)),
                    (DataSetter<Node, bool>)null);
                new RadialTreeLayout
                {
                    // The distances are cut down to whole numbers, so fractional parts are
                    // dropped.
                    MinimumNodeDistance = (int)owner.xgSf,
                    MinimumEdgeLength = (int)owner.AgS0
                }.ApplyLayout(graph);
                if (originalRoots != null)
                {
                    graph.Context.AddItemData(RadialTreeLayout.SelectedRootDataKey, originalRoots);
                }
                else
                {
                    graph.Context.Remove(RadialTreeLayout.SelectedRootDataKey);
                }
            }

            internal RadialTreeStage(igQs owner)
            {
                this.owner = owner;
            }
        }
    }
}
