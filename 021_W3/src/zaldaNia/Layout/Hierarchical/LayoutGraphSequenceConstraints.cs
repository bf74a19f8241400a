using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Container class for model data associated with ordered sequence constraints.
    /// </summary>
    public sealed class LayoutGraphSequenceConstraints : LayoutGraphOrderConstraintsBase<LayoutGraphItem>
    {
        private readonly Action restoreConstraints;

        private LayoutGraphSequenceConstraints(LayoutGraph graph,
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> wrappedConstraints = null,
            W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement> mapping = null) : base(wrappedConstraints, mapping)
        {
            if (graph != null)
            {
                // Nodes and edges are registered under separate keys; Restore publishes both so
                // the two never drift apart.
                zaldaNia.Layout.Graph.CompositeMapper<Node, W3.OrderingConstraintElement> nodeSequenceConstraints
                    = graph.Context.MapItemData(
                        W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey,
                        Mappers.FromDelegate<Node, W3.OrderingConstraintElement>(GetNodeSequenceConstraint, null));

                zaldaNia.Layout.Graph.CompositeMapper<Edge, W3.OrderingConstraintElement>
                    edgeSequenceConstraints = graph.Context.MapItemData(
                        W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey,
                        Mappers.FromDelegate<Edge, W3.OrderingConstraintElement>(GetEdgeSequenceConstraint, null));

                restoreConstraints = () =>
                {
                    nodeSequenceConstraints.Restore();
                    edgeSequenceConstraints.Restore();
                };
            }
        }

        private static W3.OrderingConstraintStore<W3.OrderingConstraintElement> BuildSequenceConstraints([CanBeNull] IEnumerable<Node> nodes,
            [CanBeNull] IMapper<Node, W3.OrderingConstraintElement> nodeSequenceMapping,
            [CanBeNull] IEnumerable<Edge> edges,
            [CanBeNull] IMapper<Edge, W3.OrderingConstraintElement> edgeSequenceMapping,
            [NotNull] W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement> itemMapping)
        {
            // Nodes and edges are both scanned so every item is mapped; the node store is preferred
            // and the edge store is used only when no node has data, as both are expected to share one store.
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> nodeConstraints = BuildOrderConstraints(nodes, nodeSequenceMapping, itemMapping);
            // Only one of the two stores may be registered; a missing edge store maps no edge.
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> edgeConstraints = edgeSequenceMapping != null ? BuildOrderConstraints(edges, edgeSequenceMapping, itemMapping) : null;
            return nodeConstraints
                ?? edgeConstraints
                ?? new W3.OrderingConstraintStore<W3.OrderingConstraintElement>();
        }

        /// <summary>
        /// Returns a constraint collection that provides read-only access to the sequence constraint
        /// model data stored in the given graph.
        /// </summary>
        /// <param name="graph">The graph to retrieve the model data from.</param>
        /// <returns>A constraint collection backed by the model data.</returns>
        [NotNull]
        public static LayoutGraphSequenceConstraints CreateReadonlyView([NotNull] LayoutGraph graph)
        {
            IMapper<Node, W3.OrderingConstraintElement> nodeSequenceMapping =
                graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
            IMapper<Edge, W3.OrderingConstraintElement> edgeSequenceMapping =
                graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
            if (nodeSequenceMapping == null && edgeSequenceMapping == null)
            {
                // Nothing to do, the graph has no constraints
                return CreateEmpty(null);
            }
            W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement> itemMapping = new W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement>();
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> sequenceConstraints = BuildSequenceConstraints(
                graph.Nodes, nodeSequenceMapping,
                graph.Edges, edgeSequenceMapping,
                itemMapping);
            // A view is built without a graph, so it is not registered and Restore does nothing.
            return new LayoutGraphSequenceConstraints(null, sequenceConstraints, itemMapping);
        }

        /// <summary>
        /// Creates an empty constraint collection.
        /// </summary>
        /// <returns>a newly created constraint container</returns>
        [NotNull]
        public static LayoutGraphSequenceConstraints CreateEmpty([CanBeNull] LayoutGraph graph)
        {
            return new LayoutGraphSequenceConstraints(graph);
        }


        /// <summary>
        /// Returns a writable copy of the model data stored in the given graph.
        /// </summary>
        /// <param name="graph">The graph to retrieve the model data from.</param>
        /// <returns>A writable container with the model data copied from the graph.</returns>
        [NotNull]
        public static LayoutGraphSequenceConstraints CreateWritableCopy([NotNull] LayoutGraph graph)
        {
            IMapper<Node, W3.OrderingConstraintElement> nodeSequenceConstraintsMapping =
                graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
            IMapper<Edge, W3.OrderingConstraintElement> edgeSequenceConstraintsMapping =
                graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
            if (nodeSequenceConstraintsMapping == null && edgeSequenceConstraintsMapping == null)
            {
                // Nothing to do, the graph has no constraints
                return CreateEmpty(graph);
            }
            W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement> orgItemMapping =
                new W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement>();
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> constraintsOrNull = BuildSequenceConstraints(
                graph.Nodes, nodeSequenceConstraintsMapping,
                graph.Edges, edgeSequenceConstraintsMapping,
                orgItemMapping);
            W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement> newItemMapping =
                new W3.TwoWayMap<LayoutGraphItem, W3.OrderingConstraintElement>();
            // Elements of the copy are matched back to their nodes or edges; items that cannot be
            // matched stay out of the new mapping.
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> newOrderingConstraints = constraintsOrNull.v7wn((element, constraintElement) =>
            {
                LayoutGraphItem graphItem = orgItemMapping.x2x()[element];
                if (graphItem != null)
                {
                    newItemMapping.o2R(graphItem, constraintElement);
                }
            });
            return new LayoutGraphSequenceConstraints(graph, newOrderingConstraints, newItemMapping);
        }

        /// <summary>
        /// Restores nodes of the wrapped graph to the returned sequence constraints.
        /// </summary>
        /// <remarks>
        /// This is only a change in the data model. This will become visible on the yModel for example after a
        /// subsequent application runs on the graph.
        /// </remarks>
        public void Restore()
        {
            restoreConstraints?.Invoke();
        }

        /// <summary>
        /// Defines that this item is to be placed at the tail of the sequence.
        /// </summary>
        /// <param name="item">The item to place at the tail of the graph</param>
        public void PlaceAtTail([NotNull] LayoutGraphItem item)
        {
            // Head and tail reuse the shared constraint instances and have no second item.
            AddConstraint(item, OrderingConstraint.AtTailInstance);
        }

        /// <summary>
        /// Defines that this item is to be placed at the head of the sequence.
        /// </summary>
        /// <param name="item">The item to place at the head of the graph</param>
        public void PlaceAtHead([NotNull] LayoutGraphItem item)
        {
            AddConstraint(item, OrderingConstraint.AtHeadInstance);
        }

        /// <summary>
        /// Defines a sequence between arbitrary items of the graph.
        /// </summary>
        /// <remarks>
        /// Primarily an ordering on edges is assumed, but the constraints can be also applied to nodes.
        /// </remarks>
        /// <param name="firstItem">The first item in the ordered sequence.</param>
        /// <param name="secondItem">The second item in the ordered sequence</param>
        public void PlaceInOrder([NotNull] LayoutGraphItem firstItem, [NotNull] LayoutGraphItem secondItem)
        {
            // The first item is the source of the Before constraint and the second its target.
            AddConstraint(firstItem, OrderingConstraint.BeforeInstance, secondItem);
        }

        internal bool HasSequenceConstraints() => constraints.y7Ey();

        private W3.OrderingConstraintElement GetNodeSequenceConstraint(Node node) => this.itemMapping[node];

        private W3.OrderingConstraintElement GetEdgeSequenceConstraint(Edge edge) => this.itemMapping[edge];
    }
}
