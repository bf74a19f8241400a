using System;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3 {
    sealed class OverlapChecker {
        internal bool iTf, NT0;

        internal OverlapChecker(bool ignoreGrouping, bool includeLabels) {
            this.iTf = ignoreGrouping;
            this.NT0 = includeLabels;
        }

        /// <summary>
        /// Returns true as soon as one relevant overlap is found; the handler throws to leave the
        /// scan early.
        /// </summary>
        internal bool MTh(zaldaNia.Layout.Graph.LayoutGraph topologyGraphifier) {
            YList<IPlaneObject> objects = CreatePlaneObjects(topologyGraphifier);
            zaldaNia.Layout.Graph.LayoutGraphGrouping graphGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(topologyGraphifier);
            try {
                OverlapSweep.ReportOverlaps<IPlaneObject>(objects, new OverlapHandler(this, graphGrouping, true, new int[1]));
                return false;
            } catch (OverlapFoundException) {
                return true;
            }
        }

        /// <summary>
        /// Counts relevant overlapping pairs; the array lets the handler add to a value the caller
        /// reads afterwards.
        /// </summary>
        internal int CTp(zaldaNia.Layout.Graph.LayoutGraph topologyGraphifier) {
            YList<IPlaneObject> objects = CreatePlaneObjects(topologyGraphifier);
            zaldaNia.Layout.Graph.LayoutGraphGrouping graphGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(topologyGraphifier);
            // One slot only; the handler increments index 0.
            int[] count = new int[1];
            OverlapSweep.ReportOverlaps<IPlaneObject>(objects, new OverlapHandler(this, graphGrouping, false, count));
            return count[0];
        }

        YList<IPlaneObject> CreatePlaneObjects(zaldaNia.Layout.Graph.LayoutGraph topologyGraphifier) {
            YList<IPlaneObject> result = new YList<IPlaneObject>();
            foreach (zaldaNia.Layout.Graph.Node node in topologyGraphifier.Nodes) {
                result.Add(new NodeBounds(node, topologyGraphifier, NT0));
            }

            return result;
        }

        class OverlapHandler : OverlapSweep.IOverlapHandler {
            private readonly zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
            private readonly bool stopAtFirst;
            private readonly int[] count;
            private readonly OverlapChecker owner;

            public OverlapHandler(OverlapChecker owner, zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, bool stopAtFirst, int[] count) {
                this.owner = owner;
                this.grouping = grouping;
                this.stopAtFirst = stopAtFirst;
                this.count = count;
            }

            public void OnOverlap(object a, object b) {
                NodeBounds first = (NodeBounds)a;
                NodeBounds second = (NodeBounds)b;
                if (IsRelevant(first, second)) {
                    if (stopAtFirst) {
                        throw new OverlapFoundException();
                    } else {
                        count[0]++;
                    }
                }
            }

            /// <summary>
            /// A group node and any node nested anywhere inside it are expected to overlap, so such
            /// pairs are skipped unless grouping is ignored or there is no grouping.
            /// </summary>
            private bool IsRelevant(NodeBounds a, NodeBounds b) {
                if (grouping == null || owner.iTf) {
                    return true;
                }

                zaldaNia.Layout.Graph.Node n = a.Node;
                zaldaNia.Layout.Graph.Node n1 = b.Node;
                // Without a group node in the pair, neither can contain the other.
                if (!grouping.HasChildren(n) && !grouping.HasChildren(n1)) {
                    return true;
                }

                if (IsDescendant(n, n1)) {
                    return false;
                }

                if (IsDescendant(n1, n)) {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// True when node2 is a group and appears among node1's ancestors; the walk climbs
            /// parents until GetParent returns null.
            /// </summary>
            private bool IsDescendant(zaldaNia.Layout.Graph.Node node1, zaldaNia.Layout.Graph.Node node2) {
                if (!grouping.HasChildren(node2)) {
                    return false;
                }

                var node = node1;
                while (node != null) {
                    node = grouping.GetParent(node);
                    if (node == node2) {
                        return true;
                    }
                }

                return false;
            }
        }

        class NodeBounds : IPlaneObject {
            internal readonly zaldaNia.Layout.Graph.Node Node;
            readonly RectD bounds;

            public NodeBounds(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraph graph, bool labels) {
                Node = node;
                bounds = ComputeBounds(Node, graph, labels);
            }

            public RectD Bounds {
                get {
                    return bounds;
                }
            }

            static RectD ComputeBounds(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraph graph, bool labels) {
                RectD result = NodeMarginSupport.GetBoundsWithMargins(graph, node);
                if (!labels) {
                    return result;
                }

                foreach (zaldaNia.Layout.Graph.NodeLabel nodeLabel in node.Labels) {
                    RectD orientedRect = nodeLabel.Layout.GetBounds();
                    result = Union(result, orientedRect);
                }

                return result;
            }

            /// <summary>
            /// Smallest rectangle holding both, e.g. (0,0,10,10) with (8,-2,5,4) gives
            /// (0,-2,13,12).
            /// </summary>
            static RectD Union(RectD a, RectD b) {
                double num = Math.Min(a.X, b.X);
                double num2 = Math.Min(a.Y, b.Y);
                double num3 = Math.Max(a.X + a.Width, b.X + b.Width);
                double num4 = Math.Max(a.Y + a.Height, b.Y + b.Height);
                return new RectD(num, num2, num3 - num, num4 - num2);
            }
        }

        [Serializable]
        sealed class OverlapFoundException : Exception { }
    }
}
