/*
 * Builds and holds layout constraints over the nodes of a layout graph. Each factory method either
 * copies constraint data already stored on the graph under OrganicLayout.Kgev or starts with an
 * empty collection. The various Add methods wrap a LayoutConstraint around one node, a node group
 * or two groups and store it in a ConstraintMapper. CreateTranslatorContext later replays every
 * stored triple into a LayoutConstraintTranslatorContext. A context built with a graph also puts
 * its own mapping on that graph under the same key, and Restore or Dispose undoes that mapping.
 */
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;

namespace W3 {
	internal sealed class OrganicConstraintContext : System.IDisposable {
        /// <summary>
        /// Passes a null graph to the constructor, so no item data is mapped onto the graph and
        /// Restore does nothing for this instance. When the graph carries no Kgev data, the result
        /// is the same as CreateEmpty.
        /// </summary>
        public static OrganicConstraintContext FromGraph([NotNull] LayoutGraph layoutGraph) {
            var parameters = CreateConstraintMapping(layoutGraph);
            if (parameters == null) {
                return CreateEmpty(layoutGraph);
            }
            return new OrganicConstraintContext(null, parameters.Item2, parameters.Item1);
        }

        [NotNull]
        public static OrganicConstraintContext CreateForGraph([NotNull] LayoutGraph graph) {
            var parameters = CreateConstraintMapping(graph);
            if (parameters == null) {
                return CreateEmpty(graph);
            }
            // Item1 holds the node-to-element pairs and Item2 holds the copied constraint
            // collection from the graph's existing Kgev data.
            var ogmlMapping = parameters.Item1;
            var ogml = parameters.Item2;
            var constraintOgmlMapping = new TwoWayMap<Node, ConstraintNode>();
            // The callback runs for each element that CreateNested pairs with a new element, and
            // it pairs the original node with the new element. Elements whose x2x lookup gives
            // null are not added to the new map.
            var constraintOgml = ogml.CreateNested((element, constraintElement) => {
                var ogMlNode = ogmlMapping.x2x()[element];
                if (ogMlNode != null) {
                    constraintOgmlMapping.o2R(ogMlNode, constraintElement);
                }
            });
            // Passing the graph makes the constructor map the new collection onto the graph, so
            // the caller must call Restore or Dispose to undo it.
            return new OrganicConstraintContext(graph, constraintOgml, constraintOgmlMapping);
        }

        [NotNull]
        public static OrganicConstraintContext CreateEmpty(LayoutGraph layoutGraph) {
            // Unlike FromGraph, the graph is passed on here, so a non-null graph gets an empty
            // mapping under Kgev until Restore is called.
            return new OrganicConstraintContext(layoutGraph, new ConstraintCollection<ConstraintNode>(), new TwoWayMap<Node, ConstraintNode>());
        }

        public IEnumerable<System.Tuple<ICollection<Node>, LayoutConstraint, ICollection<Node>>> GetConstraints() {
            // ToArray takes a snapshot, so constraints added later do not show up in a sequence
            // that was already returned.
            return constraints.GetTriples().ToArray();
        }

        public bool HasConstraints() {
            return constraints.IsConstraintsFlagSet();
        }

        public bool IsConstrained(Node node) {
            return constraints.HasConstraints(node);
        }

        public void AddNodeConstraint([NotNull] Node node, [NotNull] LayoutConstraint predicate) {
            constraints.AddConstraint(node, predicate);
        }

	    public void AddConstraint([NotNull] LayoutConstraint predicate) {
            // An empty node array makes the constraint global, not tied to any node.
            constraints.AddConstraints(new Node[0], predicate);
		}

	    public void Restore() {
			_scopeDisposeAction?.Invoke();
		}

	    void System.IDisposable.Dispose() {
            Restore();
        }

        public void AddSeparationConstraint([NotNull] IEnumerable<Node> nodes, double minimumDistance = 0) {
            constraints.AddConstraints(nodes, new LayoutConstraint.ValueConstraint(minimumDistance));
        }

        public void AddAxisSeparationConstraint([NotNull] IEnumerable<Node> nodes, bool x, double minimumDistance = 0) {
            constraints.AddConstraints(nodes, new LayoutConstraint.FlaggedValueConstraint(x, minimumDistance));
        }

        public void AddOrientedDistanceConstraint([NotNull] Node node1, [NotNull] Node node2, double distance, ConstraintOrientation orientation) {
            constraints.AddConstraint(node1, new LayoutConstraint.OrientedNodeDistanceConstraint(distance, orientation), node2);
        }

        public void AddDistanceConstraint([NotNull] Node node1, [NotNull] Node node2, double distance) {
            constraints.AddConstraint(node1, new LayoutConstraint.NodeDistanceConstraint(distance), node2);
        }

        public void AddOffsetConstraint([NotNull] IEnumerable<Node> nodes, double xDeltaDistance, double yDeltaDistance) {
            constraints.AddConstraints(nodes, new LayoutConstraint.SizeConstraint(xDeltaDistance, yDeltaDistance));
        }

        public void AddBoundsConstraint([NotNull] IEnumerable<Node> nodes, double xMin, double xMax, double yMin, double yMax) {
            // The caller's order (xMin, xMax, yMin, yMax) is rearranged to (xMin, yMin, xMax,
            // yMax) for the BoundsConstraint constructor, so keep this reordering if either
            // signature changes.
            constraints.AddConstraints(nodes, new LayoutConstraint.BoundsConstraint(xMin, yMin, xMax, yMax));
        }

        public void AddOrderConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double minimumDistance = 0) {
            constraints.AddConstraints(nodes, new LayoutConstraint.AlignmentConstraint(orientation, minimumDistance));
        }

        public void AddSpacingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double distance) {
            constraints.AddConstraints(nodes, new LayoutConstraint.DistributionConstraint(orientation, distance));
        }

        public void AddSpacingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            // Without an explicit distance, -1 is passed as the distance to the
            // DistributionConstraint.
            constraints.AddConstraints(nodes, new LayoutConstraint.DistributionConstraint(orientation, -1));
        }

        public void AddAlignmentConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            constraints.AddConstraints(nodes, new LayoutConstraint.OrderConstraint(orientation));
        }

        public void AddCenteringConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            constraints.AddConstraints(nodes, new LayoutConstraint.SequenceConstraint(orientation));
        }

        public void AddGroupDistanceConstraint([NotNull] IEnumerable<Node> nodes1, [NotNull] IEnumerable<Node> nodes2, ConstraintOrientation orientation, double distance) {
            constraints.AddConstraints(nodes1, new LayoutConstraint.SeparationConstraint(orientation, distance), nodes2);
        }

        /// <summary>
        /// Every stored triple applies its predicate to its first node set and its second node set,
        /// and all of them write into the one shared context that is returned.
        /// </summary>
        internal LayoutConstraintTranslatorContext CreateTranslatorContext(LayoutGraph layoutGraph) {
            var layoutConstraintTranslatorContext = new LayoutConstraintTranslatorContext();
            foreach (var t in constraints.GetTriples()) {
                var subGraph = t.Item1;
                var predicate = t.Item2;
                var superGraph = t.Item3;
                predicate.Apply(subGraph, superGraph, layoutConstraintTranslatorContext);
            }
            return layoutConstraintTranslatorContext;
        }

        internal OrganicConstraintContext(LayoutGraph graph, ConstraintCollection<ConstraintNode> constraintOgml, TwoWayMap<Node, ConstraintNode> constraintOgmlMapping) {
            // The factory lambda ignores its argument and creates each new element in the same
            // collection that this context wraps.
            constraints = new ConstraintMapper<Node, ConstraintNode, LayoutConstraint>(
                constraintOgml,
                constraintOgmlMapping,
                translationContext => new ConstraintNode(constraintOgml));
            if (graph != null) {
                // The delegate answers Kgev lookups through constraintOgmlMapping, so nodes added
                // to the map later are found as well. The returned object holds what is needed to
                // undo the mapping.
                var restoreAction = graph.Context.MapItemData<ConstraintNode>(OrganicLayout.Kgev, zaldaNia.Utils.Mappers.FromDelegate<Node, ConstraintNode>(key => constraintOgmlMapping[key], null));
                _scopeDisposeAction = () => restoreAction.Restore();
            }
        }

        private static System.Tuple<TwoWayMap<Node, ConstraintNode>, ConstraintCollection<ConstraintNode>> CreateConstraintMapping(LayoutGraph layoutGraph) {
            // A null result means no constraint data has been registered on the graph. Callers
            // then fall back to an empty context.
            var ogmlMapping = layoutGraph.Context.GetItemData<ConstraintNode>(OrganicLayout.Kgev);
            if (ogmlMapping == null) {
                return null;
            }
            var mapping = new TwoWayMap<Node, ConstraintNode>();
            var constraintOgml = CopyConstraintElements(layoutGraph.Nodes, ogmlMapping, mapping);
            return new System.Tuple<TwoWayMap<Node, ConstraintNode>, ConstraintCollection<ConstraintNode>>(mapping, constraintOgml);
        }

        private static ConstraintCollection<ConstraintNode> CopyConstraintElements(IEnumerable<Node> layoutGraphNodes, zaldaNia.Utils.IMapper<Node, ConstraintNode> ogmlMapping, TwoWayMap<Node, ConstraintNode> mapping) {
            // Each node's element contributes its Constraints. A null result from RegisterMappings
            // becomes a fresh empty collection, so callers never get null.
            return ConstraintMapper<Node, ConstraintNode, LayoutConstraint>.RegisterMappings<Node, ConstraintCollection<ConstraintNode>>(layoutGraphNodes, ogmlMapping, mapping, element => element.Constraints) ?? new ConstraintCollection<ConstraintNode>();
        }

        /// <summary>
        /// Stays null when no graph was given, which is why Restore invokes it through a
        /// null-conditional call.
        /// </summary>
        private readonly System.Action _scopeDisposeAction;
        private readonly ConstraintMapper<Node, ConstraintNode, LayoutConstraint> constraints;
    }
	
}
