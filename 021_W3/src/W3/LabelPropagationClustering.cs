/*
 * Assigns cluster labels by label propagation. Each node starts with its own label or a caller
 * label, and in repeated sweeps it adopts the label with the highest summed weight among the
 * neighbors it listens to, with ties settled by the random source. Nodes with equal ids share one
 * Label object, whose Score serves as a scratch sum. Sweeps end when every node already holds a
 * best label, after maxIterations sweeps, or on abort. WriteResult then writes the labels and
 * counts the distinct ones.
 */
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
    internal sealed class LabelPropagationClustering {
        private LabelPropagationClustering() {
        }

        /// <summary>
        /// One label, shared by every node that carries it. Score is zero between calls to
        /// GetBestLabels, and FinalIndex stays -1 until WriteResult numbers the label.
        /// </summary>
        private sealed class Label {
            internal readonly int Id;
            internal double Score;
            internal int FinalIndex = -1;

            internal Label(int id) {
                Id = id;
            }
        }

        public static int Cluster(LayoutGraph graph) {
            // Defaults: each node starts with its own label, every node and edge weighs 1, edges
            // count from both ends, no labels are written out, and at most 100 sweeps run.
            return Cluster(graph, null, null, null, null, null, 100);
        }

        public static int Cluster(LayoutGraph graph, IMapper<Node, int> initialLabel, IMapper<Node, int> finalLabel) {
            return Cluster(graph, initialLabel, null, null, null, finalLabel, 100);
        }

        public static int Cluster(LayoutGraph graph, IMapper<Node, int> initialLabel, IMapper<Node, double> nodeWeight, IMapper<Edge, double> edgeWeight, IMapper<Edge, double?> edgeDirectedness, IMapper<Node, int> finalLabel, int maxIterations) {
            int i, k;
            // Indexed by node.Index; a null entry marks a node without a label.
            Label[] labels = new Label[graph.Nodes.Count];
            Dictionary<int, Label> labelsById = new Dictionary<int, Label>();
            Node[] nodes = graph.Collect_All_Nodes();
            double[] nodeWeights = new double[nodes.Length];
            double[] directedness, edgeWeights;
            RandomSource random;
            LayoutAbortController abortController;
            int iteration;

            for (i = 0; i < nodes.Length; i++) {
                Node node = nodes[i];
                nodeWeights[node.Index] = nodeWeight == null ? 1 : nodeWeight[node];
                // A negative caller id leaves the node unlabeled until a neighbor's label reaches
                // it, and equal ids share one Label through GetLabel.
                if (initialLabel == null) {
                    labels[node.Index] = new Label(node.Index);
                } else {
                    int id = initialLabel[node];
                    if (id >= 0) {
                        labels[node.Index] = GetLabel(id, labelsById);
                    }
                }
            }

            directedness = edgeDirectedness == null ? null : new double[graph.Edges.Count];
            edgeWeights = new double[graph.Edges.Count];
            foreach (Edge edge in graph.Edges) {
                int index = edge.Index;
                edgeWeights[index] = edgeWeight == null ? 1 : edgeWeight[edge];
                if (directedness != null) {
                    // A null directedness counts as 0, so the edge is used from both ends.
                    directedness[index] = edgeDirectedness[edge] ?? 0.0;
                }
            }

            random = new RandomSource(42L); // our random number generator
            abortController = graph.Context.LayoutAbortController;
            // Convergence is tested before each sweep, so an already stable graph runs no sweep at
            // all.
            for (iteration = 0; iteration < maxIterations && (!IsConverged(graph, labels, nodeWeights, edgeWeights, directedness) && !abortController.Check()); iteration++) {
                random.HRJ(nodes);
                for (k = 0; k < nodes.Length; k++) {
                    Node node = nodes[k];
                    Label label = SelectLabel(node, labels, nodeWeights, edgeWeights, directedness, random);
                    if (label != null) {
                        labels[node.Index] = label;
                    }
                }
            }

            // Ids are renumbered only when they were generated here from node indices; caller ids
            // are written back unchanged.
            return WriteResult(graph, labels, finalLabel, initialLabel == null);
        }

        private static Label GetLabel(int id, Dictionary<int, Label> labelsById) {
            int key = id;
            Label label;
            if (!labelsById.TryGetValue(key, out label)) {
                label = new Label(id);
                labelsById[key] = label;
            }

            return label;
        }

        /// <summary>
        /// Numbers distinct labels in their order of first appearance among graph.Nodes. For
        /// example, labels with ids 5, 2, 5 and null on four nodes give FinalIndex 0 to id 5 and 1
        /// to id 2, so the written values are 0, 1, 0, -1 (or 5, 2, 5, -1 without renumbering), and
        /// the method returns 2.
        /// </summary>
        private static int WriteResult(LayoutGraph graph, Label[] labels, IMapper<Node, int> result, bool renumber) {
            HashSet<int> ids = new HashSet<int>();
            int nextIndex = 0;

            foreach (Node node in graph.Nodes) {
                Label label = labels[node.Index];
                if (label != null && ids.Add(label.Id)) {
                    label.FinalIndex = nextIndex++;
                }

                if (result != null) {
                    if (label == null) {
                        result[node] = -1;
                    } else {
                        result[node] = renumber ? label.FinalIndex : label.Id;
                    }
                }
            }

            return ids.Count;
        }

        private static bool IsConverged(LayoutGraph graph, Label[] labels, double[] nodeWeights, double[] edgeWeights, double[] directedness) {
            foreach (Node node in graph.Nodes) {
                if (!IsStable(node, labels, nodeWeights, edgeWeights, directedness)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A node is stable if it has no edges or no considered neighbor carries a label, or if the
        /// label it holds ties for the best score.
        /// </summary>
        private static bool IsStable(Node node, Label[] labels, double[] nodeWeights, double[] edgeWeights, double[] directedness) {
            if (node.Degree == 0) {
                return true;
            }

            IList<Label> bestLabels = GetBestLabels(node, labels, nodeWeights, edgeWeights, directedness);
            Label current = labels[node.Index];
            if (current == null) {
                return IsNullOrEmpty(bestLabels);
            } else {
                return IsNullOrEmpty(bestLabels) || bestLabels.Contains(current);
            }
        }

        /// <summary>
        /// A directedness of 0 uses the edge from both ends. A positive value lets the label flow
        /// from source to target only, so the edge counts just for its target. A negative value
        /// counts the edge just for its source.
        /// </summary>
        private static bool IsConsidered(Edge edge, Node node, double[] directedness) {
            if (directedness == null) {
                return true;
            }

            int index = edge.Index;
            double value = directedness[index];
            if (value != 0.0 && (!(value < 0.0) || edge.Source != node)) {
                return value > 0.0 && edge.Target == node;
            }

            return true;
        }

        /// <summary>
        /// Sums, per neighbor label, the neighbor's weight times the edge weight, and returns every
        /// label that reaches the maximum. For example, neighbors labeled A over edges of weight 2
        /// and 1 and B over weight 1 give A a score of 3 and B a score of 1, so the result is [A].
        /// A label joins the candidates when its Score is still zero.
        /// </summary>
        private static IList<Label> GetBestLabels(Node node, Label[] labels, double[] nodeWeights, double[] edgeWeights, double[] directedness) {
            double maxScore = 0.0;
            List<Label> candidates = new List<Label>();
            List<Label> best;

            foreach (Edge edge in node.Edges) {
                if (IsConsidered(edge, node, directedness)) {
                    Node neighbor = edge.Opposite(node);
                    Label label = labels[neighbor.Index];
                    if (label != null) {
                        if (label.Score == 0.0) {
                            candidates.Add(label);
                        }

                        double score = nodeWeights[neighbor.Index] * edgeWeights[edge.Index];
                        label.Score += score;
                        maxScore = System.Math.Max(maxScore, label.Score);
                    }
                }
            }

            if (maxScore <= 0.0 && CollectionOps.IsNullOrEmpty(candidates)) {
                return null;
            }

            best = new List<Label>();
            foreach (Label candidate in candidates) {
                if (maxScore == candidate.Score) {
                    best.Add(candidate);
                }

                // Resetting each candidate restores the zero Score that the next call's candidate
                // test depends on.
                candidate.Score = 0.0;
            }

            return best;
        }

        private static bool IsNullOrEmpty(IList<Label> labels) {
            return labels == null || CollectionUtil.IsNullOrEmpty(labels);
        }

        private static Label SelectLabel(Node node, Label[] labels, double[] nodeWeights, double[] edgeWeights, double[] directedness, RandomSource random) {
            IList<Label> bestLabels = GetBestLabels(node, labels, nodeWeights, edgeWeights, directedness);
            if (!IsNullOrEmpty(bestLabels)) {
                // The random value indexes into the tied labels, so one of them is taken.
                return bestLabels[random.PNoX(bestLabels.Count)];
            }

            return null;
        }
    }
}
