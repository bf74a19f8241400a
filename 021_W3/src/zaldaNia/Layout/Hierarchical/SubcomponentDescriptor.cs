using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Describes an individual hierarchical subcomponent: the layout algorithm used for it
    /// and the policy used to place it.
    /// </summary>
    public sealed class SubcomponentDescriptor
    {
        private Node connectorNode;
        private ILayoutAlgorithm layoutAlgorithm;
        private SubcomponentPlacementPolicy placementPolicy = SubcomponentPlacementPolicy.Automatic;

        /// <summary>
        /// Constructs a SubcomponentDescriptor with optional parameters.
        /// </summary>
        /// <param name="layoutAlgorithm">An optional layout algorithm to use for this subcomponent and its contents.</param>
        /// <param name="placementPolicy">The policy that is used to place other subcomponents
        /// around this subcomponent.</param>
        public SubcomponentDescriptor(
            [CanBeNull] ILayoutAlgorithm layoutAlgorithm = null,
            SubcomponentPlacementPolicy placementPolicy = SubcomponentPlacementPolicy.Automatic)
        {
            PlacementPolicy = placementPolicy;
            LayoutAlgorithm = layoutAlgorithm;
        }

        /// <summary>
        /// Gets/Sets the layout algorithm used to layout an individual subcomponent.
        /// </summary>
        [CanBeNull]
        public ILayoutAlgorithm LayoutAlgorithm
        {
            get { return layoutAlgorithm; }
            set { layoutAlgorithm = value; }
        }

        /// <summary>
        /// Gets/Sets the policy used to place subcomponents around this subcomponent.
        /// </summary>
        public SubcomponentPlacementPolicy PlacementPolicy
        {
            get { return placementPolicy; }
            set { placementPolicy = value; }
        }

        internal void SetConnectorNode(Node node)
        {
            connectorNode = node;
        }

        /// <summary>
        /// Returns the reference node that substitutes the original nodes of the subcomponent during layout
        /// or <code>null</code> if the subcomponent is not integrated into a layout with other edges/nodes.
        /// </summary>
        /// <remarks>
        /// One reference node is created for a subcomponent.
        /// Until <see cref="Hierarchical.HierarchicalLayout"/> has been executed, this method
        /// will try to determine if an appropriate reference node can exist by examining the graph.
        /// This might not be possible every time, in which case it will return <code>null</code>.
        /// In that case, the actual node will only be seen by the user in the
        /// result calculated by <see cref="Hierarchical.HierarchicalLayout"/>.</remarks>
        /// <param name="graph">the graph with the complete input. This is needed
        /// to search additional context information.</param>
        [CanBeNull]
        public Node GetConnectorNode([NotNull] LayoutGraph graph)
        {
            // A node that has been set takes precedence over the search through the graph.
            if (connectorNode != null)
            {
                return connectorNode;
            }

            IMapper<Node, SubcomponentDescriptor> descriptors = graph.Context.GetItemData<SubcomponentDescriptor>(HierarchicalLayout.SubcomponentDescriptorDataKey);
            if (descriptors == null)
            {
                return null;
            }

            // Looks for the one neighbor outside any subcomponent that touches this subcomponent
            // through some edge; more than one distinct neighbor gives null.
            Node subcomponentUnconnectedNeighbor = null;

            foreach (var edge in graph.Edges)
            {
                Node source = edge.Source;
                Node target = edge.Target;
                var sourceSubcomponent = descriptors[source];
                var targetSubcomponent = descriptors[target];
                Node nonMatching = null;
                if (sourceSubcomponent == this)
                {
                    nonMatching = target;
                }
                else if (targetSubcomponent == this)
                {
                    nonMatching = source;
                }

                // Neighbors that belong to a subcomponent, including this one, are ignored.
                if (nonMatching != null && descriptors[nonMatching] == null)
                {
                    if (subcomponentUnconnectedNeighbor == null)
                    {
                        subcomponentUnconnectedNeighbor = nonMatching;
                    }
                    else if (subcomponentUnconnectedNeighbor != nonMatching)
                    {
                        // another node would be the best possible candidate ->
                        // the layout cannot be prepared for this yet
                        return null;
                    }
                }
            }

            // Null when no edge leads from this subcomponent to a node without a descriptor.
            return subcomponentUnconnectedNeighbor;
        }
    }
}
