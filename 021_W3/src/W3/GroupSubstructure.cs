/*
 * Builds the layout object for a group substructure. kNDH wraps a core layout in a
 * GroupSubstructureLayout, together with the owning OrganicLayout's group bounds calculator and
 * the node-type data found in the graph context. CreateCoreLayout picks that core layout from the
 * OrganicLayout's GroupSubstructureStyle. It configures the core layout with the default minimum
 * node distance and, for the circle and disk styles, with an order from CreateSubstructureOrder.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    internal class GroupSubstructure : SubstructureBase
    {
        /// <summary>
        /// Supplies the style, minimum node distance and bounds calculator read each time kNDH
        /// runs.
        /// </summary>
        private readonly OrganicLayout layout;

        public GroupSubstructure(YList<Node> nodes, LayoutGraph graph, OrganicLayout layout) : base(nodes, graph)
        {
            this.layout = layout;
        }

        internal override SubstructureLayoutBase kNDH()
        {
            // Each call builds a new core layout, so settings changed on the OrganicLayout between
            // calls take effect.
            GroupSubstructureLayout result = new GroupSubstructureLayout(this.CreateCoreLayout(), this.layout.GroupBoundsCalculator);
            // The node-type mapper may be null; GroupSubstructureLayout then skips registering
            // types during its layout.
            result.SetNodeTypes(base.Vgis.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey));
            return result;
        }

        private SubstructureLayoutBase CreateCoreLayout()
        {
            switch (this.layout.GroupSubstructureStyle)
            {
                case GroupSubstructureStyle.Circle:
                {
                    SingleCycleSubstructureLayout circle = new SingleCycleSubstructureLayout();
                    circle.igrC(this.layout.DefaultMinimumNodeDistance);
                    circle.vgSQ(SubstructureLayoutBase.CreateSubstructureOrder(this));
                    return circle;
                }
                case GroupSubstructureStyle.Disk:
                {
                    CircleSubstructureLayout disk = new CircleSubstructureLayout();
                    disk.Ygoz(this.layout.DefaultMinimumNodeDistance);
                    disk.vgSQ(SubstructureLayoutBase.CreateSubstructureOrder(this));
                    // Disk and OrganicDisk build the same layout type and differ only in the value
                    // passed to PgG2.
                    disk.PgG2(false);
                    return disk;
                }
                case GroupSubstructureStyle.OrganicDisk:
                {
                    CircleSubstructureLayout organicDisk = new CircleSubstructureLayout();
                    organicDisk.Ygoz(this.layout.DefaultMinimumNodeDistance);
                    organicDisk.vgSQ(SubstructureLayoutBase.CreateSubstructureOrder(this));
                    organicDisk.PgG2(true);
                    return organicDisk;
                }
                // CompactDisk and any unlisted style end here; unlike the other branches, no
                // substructure order is passed.
                case GroupSubstructureStyle.CompactDisk:
                default:
                {
                    CompactDiskSubstructureLayout compactDisk = new CompactDiskSubstructureLayout();
                    compactDisk.ggoo(this.layout.DefaultMinimumNodeDistance);
                    compactDisk.fgoT(true);
                    compactDisk.vgoD(true);
                    return compactDisk;
                }
            }
        }
    }
}
