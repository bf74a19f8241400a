using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;

namespace W3 {
	internal sealed class OrganicConstraintContext : System.IDisposable {
        /// <summary>
        /// Unlike CreateForGraph, this passes no graph to the constructor, so it installs no
        /// mapping on the graph's context and Restore does nothing.
        /// </summary>
        public static OrganicConstraintContext FromGraph([NotNull] LayoutGraph layoutGraph) {
            var parameters = CreateConstraintMapping(layoutGraph);
            // With no mapping registered on the graph, it falls back to an empty context; that one
            // does install a mapping and does need Restore.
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
            var ogmlMapping = parameters.Item1;
            var ogml = parameters.Item2;
            var constraintOgmlMapping = new V27<Node, ConstraintNode>();
            // Copies each element and records which node maps to the copy; elements with no mapped
            // node are left out of the new mapping.
            var constraintOgml = ogml.XgRj((element, constraintElement) => {
                var ogMlNode = ogmlMapping.x2x()[element];
                if (ogMlNode != null) {
                    constraintOgmlMapping.o2R(ogMlNode, constraintElement);
                }
            });
            // The returned context replaces the graph's mapping until it is disposed, so use it in
            // a using block.
            return new OrganicConstraintContext(graph, constraintOgml, constraintOgmlMapping);
        }

        [NotNull]
        public static OrganicConstraintContext CreateEmpty(LayoutGraph layoutGraph) {
            return new OrganicConstraintContext(layoutGraph, new ConstraintCollection<ConstraintNode>(), new V27<Node, ConstraintNode>());
        }

        public IEnumerable<System.Tuple<ICollection<Node>, LayoutConstraint, ICollection<Node>>> GetConstraints() {
            // ToArray snapshots the constraints, so adding more while enumerating the result
            // cannot disturb it.
            return constraints.ODO().ToArray();
        }

        public bool HasConstraints() {
            return constraints.vDs();
        }

        public bool IsConstrained(Node node) {
            return constraints.cD9(node);
        }

        public void AddNodeConstraint([NotNull] Node node, [NotNull] LayoutConstraint predicate) {
            constraints.HDh(node, predicate);
        }

	    public void AddConstraint([NotNull] LayoutConstraint predicate) {
            constraints.SDF(predicate);
		}

	    public void Restore() {
			// _scopeDisposeAction is null when no graph was given, so calling Restore is then a
			// no-op. It may be called more than once.
			_scopeDisposeAction?.Invoke();
		}

	    void System.IDisposable.Dispose() {
            Restore();
        }

        public void AddSeparationConstraint([NotNull] IEnumerable<Node> nodes, double minimumDistance = 0) {
            constraints.uDj(nodes, new LayoutConstraint.tyX6(minimumDistance));
        }

        public void AddAxisSeparationConstraint([NotNull] IEnumerable<Node> nodes, bool x, double minimumDistance = 0) {
            constraints.uDj(nodes, new LayoutConstraint.cyXp(x, minimumDistance));
        }

        public void AddOrientedDistanceConstraint([NotNull] Node node1, [NotNull] Node node2, double distance, ConstraintOrientation orientation) {
            constraints.yDS(node1, new LayoutConstraint.oy53(distance, orientation), node2);
        }

        public void AddDistanceConstraint([NotNull] Node node1, [NotNull] Node node2, double distance) {
            constraints.yDS(node1, new LayoutConstraint.vy5M(distance), node2);
        }

        public void AddOffsetConstraint([NotNull] IEnumerable<Node> nodes, double xDeltaDistance, double yDeltaDistance) {
            constraints.uDj(nodes, new LayoutConstraint.syXz(xDeltaDistance, yDeltaDistance));
        }

        public void AddBoundsConstraint([NotNull] IEnumerable<Node> nodes, double xMin, double xMax, double yMin, double yMax) {
            constraints.uDj(nodes, new LayoutConstraint.Wy57(xMin, xMax, yMin, yMax));
        }

        public void AddOrderConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double minimumDistance = 0) {
            constraints.uDj(nodes, new LayoutConstraint.ryXw(orientation, minimumDistance));
        }

        public void AddSpacingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double distance) {
            constraints.uDj(nodes, new LayoutConstraint.GyXc(orientation, distance));
        }

        public void AddSpacingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            // -1 is passed as the distance for the overload that takes none.
            constraints.uDj(nodes, new LayoutConstraint.GyXc(orientation, -1));
        }

        public void AddAlignmentConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            constraints.uDj(nodes, new LayoutConstraint.Gy5P(orientation));
        }

        public void AddCenteringConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation) {
            constraints.uDj(nodes, new LayoutConstraint.uyXK(orientation));
        }

        public void AddGroupDistanceConstraint([NotNull] IEnumerable<Node> nodes1, [NotNull] IEnumerable<Node> nodes2, ConstraintOrientation orientation, double distance) {
            constraints.uDj(nodes1, new LayoutConstraint.jyXo(orientation, distance), nodes2);
        }

        internal DgN6 CreateTranslatorContext(LayoutGraph layoutGraph) {
            var layoutConstraintTranslatorContext = new DgN6();
            // Every stored constraint is translated in insertion order into one shared translator
            // context.
            foreach (var t in constraints.ODO()) {
                var subGraph = t.Item1;
                var predicate = t.Item2;
                var superGraph = t.Item3;
                predicate.kNoy(subGraph, superGraph, layoutConstraintTranslatorContext);
            }
            return layoutConstraintTranslatorContext;
        }

        internal OrganicConstraintContext(LayoutGraph graph, ConstraintCollection<ConstraintNode> constraintOgml, V27<Node, ConstraintNode> constraintOgmlMapping) {
            constraints = new bDM<Node, ConstraintNode, LayoutConstraint>(
                constraintOgml,
                constraintOgmlMapping,
                translationContext => new ConstraintNode(constraintOgml));
            if (graph != null) {
                // Temporarily replaces the graph's Kgev data with the mapping; the returned action
                // reinstates the previous data.
                var restoreAction = graph.Context.MapItemData<ConstraintNode>(OrganicLayout.Kgev, zaldaNia.Utils.Mappers.FromDelegate<Node, ConstraintNode>(key => constraintOgmlMapping[key], null));
                _scopeDisposeAction = () => restoreAction.Restore();
            }
        }

        private static System.Tuple<V27<Node, ConstraintNode>, ConstraintCollection<ConstraintNode>> CreateConstraintMapping(LayoutGraph layoutGraph) {
            var ogmlMapping = layoutGraph.Context.GetItemData<ConstraintNode>(OrganicLayout.Kgev);
            // Returns null rather than an empty pair so callers can tell when no mapping was
            // registered on the graph.
            if (ogmlMapping == null) {
                return null;
            }
            var mapping = new V27<Node, ConstraintNode>();
            var constraintOgml = CopyConstraintElements(layoutGraph.Nodes, ogmlMapping, mapping);
            return new System.Tuple<V27<Node, ConstraintNode>, ConstraintCollection<ConstraintNode>>(mapping, constraintOgml);
        }

        private static ConstraintCollection<ConstraintNode> CopyConstraintElements(IEnumerable<Node> layoutGraphNodes, zaldaNia.Utils.IMapper<Node, ConstraintNode> ogmlMapping, V27<Node, ConstraintNode> mapping) {
            // Falls back to an empty collection when the copy yields null, so callers never
            // receive null.
            return bDM<Node, ConstraintNode, LayoutConstraint>.UD0<Node, ConstraintCollection<ConstraintNode>>(layoutGraphNodes, ogmlMapping, mapping, element => element.Constraints) ?? new ConstraintCollection<ConstraintNode>();
        }

        private readonly System.Action _scopeDisposeAction;
        private readonly bDM<Node, ConstraintNode, LayoutConstraint> constraints;
    }
	
}
