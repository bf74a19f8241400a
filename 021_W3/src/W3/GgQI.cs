/*
 * A tree substructure whose layout stage picks a root with bgSF and exposes it under UgQZ as a
 * per-node flag, true only for that node. It then runs an egSs layout with the owner's xgSf and
 * AgS0 values and removes the key again, so the mark exists only during that layout.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using OBNOTO;

namespace W3
{
    //Substructure whose root node is marked for the layout
    internal class GgQI : TreeSubstructureBase
    {
        internal GgQI(YList<Node> subNodes,
            LayoutGraph graph,
            double nodeDistance,
            double edgeLength,
            bool option)
            : base(subNodes, graph, nodeDistance, edgeLength, option)
        {
        }

        internal override SubstructureLayoutBase kNDH()
        {
            return new RootedLayoutStage(this);
        }

        internal static readonly NodeDataKey<bool> UgQZ = bXdP.EXga;

        internal class RootedLayoutStage : SubstructureLayoutBase
        {
            private readonly GgQI owner;

            protected internal override void jNDn(LayoutGraph graph)
            {
                //mark the root node
                var root = owner.bgSF(graph, this);
                // The getter compares each node with the root on every lookup. Afterwards the key
                // is removed, not restored, so any earlier data under UgQZ is not kept.
                graph.Context.AddItemData(GgQI.UgQZ,
                    new DataGetter<Node, bool>(node => node.Equals(root)),
                    (DataSetter<Node, bool>)null);
                new egSs(owner.xgSf, owner.AgS0).ApplyLayout(graph);
                graph.Context.Remove(GgQI.UgQZ);
            }

            internal RootedLayoutStage(GgQI owner)
            {
                this.owner = owner;
            }
        }
    }
}
