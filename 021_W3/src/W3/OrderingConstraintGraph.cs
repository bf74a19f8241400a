/*
 * Holds ordering constraints between items and derives parallel constraint graphs whose nodes are
 * OrderingConstraintNode objects, each pointing back at the graph that owns it. A node asks its
 * graph whether it is constrained and for its constraints, so a node is only meaningful together
 * with the graph it was created for.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3 { 
    internal sealed class OrderingConstraintGraph<T> : ConstraintStore<T, OrderingConstraint> where T : class { 
        public IMapper<T, OrderingConstraintNode> CreateNodeMap(IEnumerable<T> items) { 
            // The factory closes over this new graph, so every node it makes belongs to the graph
            // that S7Ex fills.
            var nodeGraph = new OrderingConstraintGraph<OrderingConstraintNode>(); 
            return this.S7Ex(items, () => new OrderingConstraintNode(nodeGraph), nodeGraph);
        }

        /// <summary>
        /// Builds a parallel constraint graph whose nodes are created and initialized per item
        /// through the callback.
        /// </summary>
        internal OrderingConstraintGraph<OrderingConstraintNode> CreateNodeGraph(Action<T, OrderingConstraintNode> initializer) { 
            var nodeGraph = new OrderingConstraintGraph<OrderingConstraintNode>();
            this.s7Ee(nodeGraph, item => { 
                    var node = new OrderingConstraintNode(nodeGraph);
                    // The initializer runs on a node that already knows its graph, before the node
                    // is handed back.
                    initializer(item, node); 
                    return node; 
                } 
            ); 
            return nodeGraph; 
        } 

        /// <summary>
        /// The copy reuses the same constraint instances and item references, without cloning them.
        /// </summary>
        internal OrderingConstraintGraph<T> Copy() { 
            var copy = new OrderingConstraintGraph<T>();
            // Each tuple holds two items around a constraint, which are passed to AddConstraint in
            // the same positions.
            foreach (Tuple<T, OrderingConstraint, T> constraint in P7EH()) { 
                copy.AddConstraint(constraint.Item1, constraint.Item2, constraint.Item3, false); 
            } 
            return copy; 
        } 
    }

    internal sealed class OrderingConstraintNode { 
        private readonly OrderingConstraintGraph<OrderingConstraintNode> graph; 

        internal OrderingConstraintNode(OrderingConstraintGraph<OrderingConstraintNode> graph) { 
            this.graph = graph; 
        }

        internal OrderingConstraintGraph<OrderingConstraintNode> Graph => graph; 

        public bool IsConstrained => Graph.V7E3(this);

        [NotNull] 
        public IEnumerable<OrderingConstraint> Constraints => Graph.c7EN(this); 
    }
} 
