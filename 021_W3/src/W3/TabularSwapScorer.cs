/*
 * Keeps a running crossing score and total edge length for a layout graph while pairs of nodes
 * swap places, and folds the two into one score. Prepare loads every node and edge into a
 * GridCrossingCounter built over the current node bounds and takes the full totals. Around each
 * swap the caller calls BeforeSwap on the old positions, which subtracts the score of the two
 * nodes and their edges. It then calls AfterSwap on the new positions, which adds that score back,
 * so the crossing total follows the change without rescoring the whole graph. The edge length is
 * summed over all edges again each time.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal class TabularSwapScorer
    {
        private GridCrossingCounter crossingCounter;
        private SwapObjective objective;
        private int incrementsX;
        private int incrementsY;
        private bool parallel;
        /// <summary>
        /// Running total kept by Prepare, BeforeSwap and AfterSwap; it changes only when the
        /// objective includes the crossing flag.
        /// </summary>
        private double crossingScore;
        private double edgeLengthSum;
        /// <summary>
        /// Share of the crossing score in the mixed objective; the edge-length sum gets 1 minus
        /// this value.
        /// </summary>
        private double crossingWeight = 0.5;

        internal TabularSwapScorer(bool parallel, SwapObjective objective, int incrementsX, int incrementsY)
        {
            SetParallel(parallel);
            SetObjective(objective);
            SetIncrementsX(incrementsX);
            SetIncrementsY(incrementsY);
        }

        public SwapObjective GetObjective()
        {
            return objective;
        }

        public void SetObjective(SwapObjective value)
        {
            objective = value;
        }

        public int GetIncrementsX()
        {
            return incrementsX;
        }

        public void SetIncrementsX(int value)
        {
            incrementsX = value;
        }

        public int GetIncrementsY()
        {
            return incrementsY;
        }

        public void SetIncrementsY(int value)
        {
            incrementsY = value;
        }

        public double GetCrossingWeight()
        {
            return crossingWeight;
        }

        public void SetCrossingWeight(double value)
        {
            crossingWeight = value;
        }

        public bool IsParallel()
        {
            return parallel;
        }

        public void SetParallel(bool value)
        {
            parallel = value;
        }

        internal double GetCrossingScore()
        {
            return crossingScore;
        }

        internal void SetCrossingScore(double value)
        {
            crossingScore = value;
        }

        internal double GetEdgeLengthSum()
        {
            return edgeLengthSum;
        }

        internal void SetEdgeLengthSum(double value)
        {
            edgeLengthSum = value;
        }

        /// <summary>
        /// A bit test, so it is true for any objective that includes this flag, unlike the exact
        /// comparison in CalculateScore.
        /// </summary>
        protected bool OptimizesCrossings()
        {
            SwapObjective current = GetObjective();
            return (current & SwapObjective.qg9O) == SwapObjective.qg9O;
        }

        protected bool OptimizesEdgeLength()
        {
            SwapObjective current = GetObjective();
            return (current & SwapObjective.qg9r) == SwapObjective.qg9r;
        }

        private void UpdateEdge(Edge edge)
        {
            PointD center = edge.Source.Layout.Center;
            PointD center2 = edge.Target.Layout.Center;
            crossingCounter.SetEdge(edge.Index, center, center2);
        }

        /// <summary>
        /// Nodes are stored as their full rectangle, from X,Y to X+Width,Y+Height, while edges are
        /// stored from node center to node center.
        /// </summary>
        private void UpdateNode(Node node)
        {
            double x = node.Layout.X;
            double y = node.Layout.Y;
            double x2 = x + node.Layout.Width;
            double y2 = y + node.Layout.Height;
            crossingCounter.SetNode(node.Index, x, y, x2, y2);
        }

        /// <summary>
        /// An exact match picks one total, and any other value mixes both. E.g. weight 0.5, length
        /// sum 200 and crossing score 30 give 0.5*200 + 0.5*30 = 115.
        /// </summary>
        public double CalculateScore()
        {
            double num = 0.0;
            if (GetObjective() == SwapObjective.qg9O)
            {
                num += GetCrossingScore();
            }
            else if (GetObjective() == SwapObjective.qg9r)
            {
                num += GetEdgeLengthSum();
            }
            else
            {
                num += (1.0 - GetCrossingWeight()) * GetEdgeLengthSum() + GetCrossingWeight() * GetCrossingScore();
            }
            return num;
        }

        public virtual void Initialize(LayoutGraph graph, List<List<Node>> layers)
        {
            Prepare(graph);
        }

        /// <summary>
        /// Resets both totals and builds a new 1000 by 1000 grid over the bounds of all nodes.
        /// Loading each element marks it, so the first EvaluateModified returns the score of the
        /// whole graph.
        /// </summary>
        public virtual void Prepare(LayoutGraph graph)
        {
            SetCrossingScore(0.0);
            SetEdgeLengthSum(0.0);
            RectD rectD = LayoutGeometry.GetNodeBounds(graph.Nodes);
            crossingCounter = new GridCrossingCounter(1000, 1000, graph.Edges.Count, graph.Nodes.Count,
                rectD.X, rectD.GetMaxX(), rectD.Y, rectD.GetMaxY(), GetIncrementsX(), GetIncrementsY(), IsParallel());
            foreach (Node node in graph.Nodes)
            {
                UpdateNode(node);
            }
            foreach (Edge edge in graph.Edges)
            {
                UpdateEdge(edge);
            }
            if (OptimizesCrossings())
            {
                SetCrossingScore(crossingCounter.EvaluateModified());
            }
            if (OptimizesEdgeLength())
            {
                SetEdgeLengthSum(ComputeEdgeLengthSum(graph));
            }
        }

        /// <summary>
        /// Must run before the nodes move. It scores the two nodes and their edges at their old
        /// positions and subtracts that score, and the evaluation also clears the marks.
        /// </summary>
        public virtual void BeforeSwap(Node node1, Node node2)
        {
            foreach (Edge edge in node1.Edges)
            {
                crossingCounter.MarkEdgeModified(edge.Index);
            }
            foreach (Edge edge2 in node2.Edges)
            {
                // An edge that joins node1 and node2 was already marked in the first loop.
                if (!ReferenceEquals(edge2.Opposite(node2), node1))
                {
                    crossingCounter.MarkEdgeModified(edge2.Index);
                }
            }
            crossingCounter.MarkNodeModified(node1.Index);
            crossingCounter.MarkNodeModified(node2.Index);
            if (OptimizesCrossings())
            {
                SetCrossingScore(GetCrossingScore() - crossingCounter.EvaluateModified());
            }
            if (OptimizesEdgeLength())
            {
                SetEdgeLengthSum(ComputeEdgeLengthSum(node1.Graph));
            }
        }

        private double ComputeEdgeLengthSum(LayoutGraph graph)
        {
            double num = 0.0;
            foreach (Edge edge in graph.Edges)
            {
                num += edge.Source.Layout.Center.DistanceTo(edge.Target.Layout.Center);
            }
            return num;
        }

        /// <summary>
        /// Reads the new positions of the same nodes and edges that BeforeSwap marked, which marks
        /// them again, and adds their new score. Together the two calls change the total by the new
        /// score minus the old one.
        /// </summary>
        public virtual void AfterSwap(Node node1, Node node2)
        {
            UpdateNode(node1);
            UpdateNode(node2);
            foreach (Edge edge in node1.Edges)
            {
                UpdateEdge(edge);
            }
            foreach (Edge edge2 in node2.Edges)
            {
                if (!ReferenceEquals(edge2.Opposite(node2), node1))
                {
                    UpdateEdge(edge2);
                }
            }
            if (OptimizesCrossings())
            {
                SetCrossingScore(GetCrossingScore() + crossingCounter.EvaluateModified());
            }
            if (OptimizesEdgeLength())
            {
                SetEdgeLengthSum(ComputeEdgeLengthSum(node1.Graph));
            }
        }
    }
}
