using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// An object of this class describes the grid-like arrangement of layers of sequential
    /// components obtained by the <see cref="ILayerComponentAssigner"/>.
    /// </summary>
    public sealed class GridComponentDescriptor
    {

        /// <summary>
        /// Both limits start at zero until set, because no initializer or constructor assigns them.
        /// </summary>
        private int maximumNodesBeforeBus;
        private int maximumNodesAfterBus;

        /// <summary>
        /// Gets or sets the maximum number of nodes before a <c>bus</c>, if any,
        /// appears within this component.
        /// </summary>
        public int MaximumNodesBeforeBus
        {
            get { return maximumNodesBeforeBus; }

            // Setting a negative value throws ArgumentException rather than clamping to zero.
            set
            {
                // Zero is accepted, so a component can be limited to no nodes before the bus; only
                // negative counts throw.
                if (value < 0)
                {
                    throw new ArgumentException("Maximum nodes before bus value must not be negative.");
                }

                // The value is stored without an upper bound or any check against
                // MaximumNodesAfterBus; the two limits are independent.
                maximumNodesBeforeBus = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of nodes after a <c>bus</c>, if any, appears within
        /// this component.
        /// </summary>
        public int MaximumNodesAfterBus
        {
            get { return maximumNodesAfterBus; }

            set
            {
                // Validation runs before the field is written, so a rejected value leaves the
                // previous limit unchanged.
                if (value < 0)
                {
                    throw new ArgumentException("Maximum nodes after bus value must not be negative.");
                }

                maximumNodesAfterBus = value;
            }
        }

        /// <summary>
        /// Defines the <see cref="INodeData"/> key to retrieve the number of rows this node is supposed
        /// to be placed before a specific <c>bus</c> node.
        /// </summary>
        /// <seealso cref="MaximumNodesBeforeBus"/>
        [NotNull]
        public static readonly NodeDataKey<int> RootOffsetDataKey = W3.LayoutDataKeys.GridComponentRootOffsetDataKey;
        /// <summary>
        /// Defines the <see cref="INodeData"/> key to retrieve whether this node is supposed to be placed before
        /// a specific <c>bus</c> node in a multiple child relationship.
        /// </summary>
        /// <seealso cref="MaximumNodesBeforeBus"/>
        [NotNull]
        public static readonly NodeDataKey<bool> PlaceBeforeBusDataKey = W3.LayoutDataKeys.GridComponentPlaceBeforeBusDataKey;
    }
}
