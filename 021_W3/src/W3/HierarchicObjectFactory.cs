using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
    /// <summary>
    /// Implementation of the option interface that transfers all options to a hierarchic layout instance.
    /// </summary>
    internal sealed class HierarchicObjectFactory : IOptionSubscriber
    {
        private readonly HierarchicalLayout hierarchicLayout;

        internal HierarchicObjectFactory(HierarchicalLayout hierarchicLayout)
        {
            this.hierarchicLayout = hierarchicLayout;
        }

        public void Subscribe(ICanonicMultiStageLayout layout)
        {
            // The layer distance is the larger of the two spacings, so layers are never closer
            // than the cluster distance.
            hierarchicLayout.MinimumLayerDistance = Math.Max(layout.LayerDistance, layout.ClusterDistance);
            hierarchicLayout.NodeDistance = layout.NodeDistance;
        }
    }
}
