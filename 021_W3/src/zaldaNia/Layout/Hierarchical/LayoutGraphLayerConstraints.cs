using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Container class for model data associated with ordered layer constraints.
    /// </summary>
    public sealed class LayoutGraphLayerConstraints : LayoutGraphOrderConstraintsBase<Node>
    {
        /// <summary>
        /// Set only when a graph is given; read-only views have none, so Restore does nothing on
        /// them.
        /// </summary>
        private readonly Action restoreConstraints;

        private LayoutGraphLayerConstraints(LayoutGraph graph,
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> wrappedConstraints = null,
            W3.TwoWayMap<Node, W3.OrderingConstraintElement> mapping = null) :
            base(wrappedConstraints, mapping)
        {
            if (graph != null)
            {
                // Registers this instance as the source of the layer constraint data on the graph
                // context; the returned handle is what Restore later calls.
                zaldaNia.Layout.Graph.CompositeMapper<Node, W3.OrderingConstraintElement> nodeLayerConstraints
                    = graph.Context.MapItemData(
                        W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey,
                        Mappers.FromDelegate<Node, W3.OrderingConstraintElement>(GetNodeLayerConstraint, null));

                restoreConstraints = () => nodeLayerConstraints.Restore();
            }
        }

        private static W3.OrderingConstraintStore<W3.OrderingConstraintElement> BuildLayerConstraints(
            [NotNull] IEnumerable<Node> nodes,
            [NotNull] IMapper<Node, W3.OrderingConstraintElement> layerConstraintMapping,
            [NotNull] W3.TwoWayMap<Node, W3.OrderingConstraintElement> nodeMapping)
        {
            // When no node in the graph carries a constraint element the builder returns null, so
            // an empty store is used instead.
            return BuildOrderConstraints(nodes, layerConstraintMapping, nodeMapping) ?? new W3.OrderingConstraintStore<OrderingConstraintElement>();
        }

        /// <summary>
        /// Returns a constraint collection that provides read-only access to the layer constraint
        /// model data stored in the given graph.
        /// </summary>
        /// <param name="graph">The graph to retrieve the model data from.</param>
        /// <returns>A constraint collection backed by the model data.</returns>
        [NotNull]
        public static LayoutGraphLayerConstraints CreateReadonlyView([NotNull] LayoutGraph graph)
        {
            IMapper<Node, W3.OrderingConstraintElement> layerConstraintMapping = graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            if (layerConstraintMapping == null)
            {
                // Nothing to do, the graph has no constraints
                return CreateEmpty(null);
            }
            W3.TwoWayMap<Node, W3.OrderingConstraintElement> nodeMapping = new W3.TwoWayMap<Node, W3.OrderingConstraintElement>();
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> orderingConstraintsOrNull = BuildLayerConstraints(graph.Nodes, layerConstraintMapping,
                nodeMapping);
            // No graph is passed, so the view never registers itself on the context and Restore
            // has no effect.
            return new LayoutGraphLayerConstraints(null, orderingConstraintsOrNull, nodeMapping);
        }

        /// <summary>
        /// Creates an empty constraint collection.
        /// </summary>
        /// <returns>a newly created constraint container</returns>
        [NotNull]
        public static LayoutGraphLayerConstraints CreateEmpty([CanBeNull] LayoutGraph graph)
        {
            return new LayoutGraphLayerConstraints(graph);
        }

        /// <summary>
        /// Returns a writable copy of the model data stored in the given graph.
        /// </summary>
        /// <param name="graph">The graph to retrieve the model data from.</param>
        /// <returns>A writable container with the model data copied from the graph.</returns>
        [NotNull]
        public static LayoutGraphLayerConstraints CreateWritableCopy([NotNull] LayoutGraph graph)
        {
            IMapper<Node, OrderingConstraintElement> layerConstraintMapping =
                graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            if (layerConstraintMapping == null)
            {
                // Nothing to do, the graph has no constraints
                return new LayoutGraphLayerConstraints(graph, new W3.OrderingConstraintStore<W3.OrderingConstraintElement>(), null);
            }
            TwoWayMap<Node, W3.OrderingConstraintElement> orgNodeMapping = new W3.TwoWayMap<Node, W3.OrderingConstraintElement>();
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> orderingConstraintsOrNull = BuildLayerConstraints(graph.Nodes, layerConstraintMapping,
                orgNodeMapping);
            TwoWayMap<Node, W3.OrderingConstraintElement> newNodeMapping = new W3.TwoWayMap<Node, W3.OrderingConstraintElement>();
            // The copied store gets new elements; each is mapped back to the node that owned its
            // original element, and elements without a node are dropped from the new mapping.
            OrderingConstraintStore<W3.OrderingConstraintElement> newOrderingConstraints = orderingConstraintsOrNull.v7wn((element, constraintElement) =>
            {
                Node node = orgNodeMapping.x2x()[element];
                if (node != null)
                {
                    newNodeMapping.o2R(node, constraintElement);
                }
            });
            return new LayoutGraphLayerConstraints(graph, newOrderingConstraints, newNodeMapping);
        }

        /// <summary>
        /// Restores nodes of the wrapped graph to the returned layer constraints.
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
        /// Defines that this node is to be placed in the first (leftmost) layer.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <em>
        /// If the associated node is a descendant of another node in the realizer hierarchy
        /// the result of this method is not as strict as described.
        /// </em>
        /// The same holds for the corresponding PlaceAtBottom method.
        /// </para>
        /// <para>
        /// In particular, it will be forced to be placed in a layer that is greater than or equal to the layer
        /// of the parent node, which must have a layer constraint attached to it themselves.
        /// The parent node itself will only be placed in an earlier layer once all of its children
        /// have been placed and if it is constrained accordingly.
        /// </para>
        /// </remarks>
        /// <param name="node">The node to place at the head of the graph</param>
        /// <param name="priority">The priority of this constraint.</param>
        public void PlaceAtTop([NotNull] Node node, int priority = 1)
        {
            AddConstraint(node, priority == 1 ? OrderingConstraint.AtHeadInstance : new OrderingConstraint(OrderingConstraintType.AtHead, 0, 0, priority));
        }

        /// <summary>
        /// Defines that this node is to be placed in the last (rightmost) layer.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <em>
        /// If the associated node is an ancestor of another node in the realizer hierarchy
        /// the result of this method is not as strict as described.
        /// </em>
        /// The same holds for the corresponding PlaceAtTop method.
        /// </para>
        /// <para>
        /// In particular, it will be forced to be placed in a layer that is smaller than or equal to the layer
        /// of its child nodes, which must have layer constraint attached to them themselves.
        /// Its children will only be placed in a later layer than it once the parent itself has been placed and
        /// if it is constrained accordingly.
        /// </para>
        /// </remarks>
        /// <param name="node">The node to place at the tail of the graph</param>
        /// <param name="priority">The priority of this constraint.</param>
        public void PlaceAtBottom([NotNull] Node node, int priority = 1)
        {
            AddConstraint(node, priority == 1 ? OrderingConstraint.AtTailInstance : new OrderingConstraint(OrderingConstraintType.AtTail, 0, 0, priority));
        }

        /// <summary>
        /// Defines a sequence between two nodes. The specified order does not imply any penalties on ordering.
        /// It only provides a sorting order for those nodes for which it is defined, no order implications on
        /// other nodes are to be derived from this declaration.
        /// </summary>
        /// <remarks>
        /// <em>If you want to prohibit node crossings when assigning a node to an earlier or equal layer as another node, look
        /// at the parameterized version of this function.</em>
        /// </remarks>
        /// <param name="upperNode">The source of the to be specified arc</param>
        /// <param name="lowerNode">The destination of the arc</param>
        /// <param name="minimumDistance">
        /// The minimum layer separation the nodes are to keep.
        /// <p>
        /// For example: The additional constraint <code>upperNode.Layer &gt;= lowerNode.Layer + minimumDistance</code>
        /// will be applied to the layering. The minimum distance value has to be a number greater or equal to 1.
        /// </p>
        /// </param>
        /// <param name="weight">
        /// How and if the crossing weight of the edge between  upperNode and lowerNode is to be taken into
        /// account. A positive value will be added to the crossing weight, resulting in the edge
        /// being shorter with a high probability. Negative values will shorten the exiting edge by not
        /// taking its crossing weight into account. A value of 0 changes nothing.
        /// </param>                    
        /// <param name="priority">The priority of this constraint.</param>
        public void PlaceInOrder([NotNull] Node upperNode, [CanBeNull] Node lowerNode, int minimumDistance = 1,
            int weight = 0, int priority = 1)
        {
            OrderingConstraint orderingConstraint;
            // Arguments equal to the shared Before constraint reuse that instance instead of
            // allocating a new one.
            if (minimumDistance == OrderingConstraint.BeforeInstance.MinimumDistance && weight == OrderingConstraint.BeforeInstance.Weight && priority == OrderingConstraint.BeforeInstance.Priority)
            {
                orderingConstraint = OrderingConstraint.BeforeInstance;
            }
            else
            {
                orderingConstraint = new OrderingConstraint(OrderingConstraintType.Before, minimumDistance, weight, priority);
            }
            // A null lower node is allowed and stores the constraint without a target.
            AddConstraint(upperNode, orderingConstraint, lowerNode);
        }

        /// <summary>
        /// Defines that <code>node1</code> and <code>node2</code> are to be assigned to the same
        /// layer by the layout algorithm.
        /// </summary>
        /// <param name="node1">the source node</param>
        /// <param name="node2">the node to place in the layer of the reference node</param>
        /// <param name="priority">The priority of this constraint.</param>
        public void PlaceInSameLayer([NotNull] Node node1, [CanBeNull] Node node2, int priority = 1)
        {
            AddConstraint(node1, priority == 1 ? OrderingConstraint.SameInstance : new OrderingConstraint(OrderingConstraintType.Same, 0, 0, priority), node2);
        }

        /// <summary>
        /// Read by the graph context after Restore; nodes without constraints yield null.
        /// </summary>
        private W3.OrderingConstraintElement GetNodeLayerConstraint(Node node) => this.itemMapping[node];
    }
}
