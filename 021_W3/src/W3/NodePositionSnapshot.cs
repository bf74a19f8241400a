/*
 * Records every node's center in a layout graph, indexed by node index, so that Restore can move
 * each node back. It also carries a quad array, kept by reference, a crossing score and a cost
 * that starts at int.MaxValue.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal sealed class NodePositionSnapshot
    {
        private readonly PointD[] savedCenters;

        public readonly int[] quad;

        public int cost;

        public readonly double crossingScore;

        public readonly LayoutGraph graph;

        public NodePositionSnapshot(LayoutGraph graph, int[] quad, double crossingScore)
        {
            this.graph = graph;
            this.quad = quad;
            savedCenters = new PointD[graph.Nodes.Count];
            foreach (Node node in graph.Nodes)
            {
                savedCenters[node.Index] = node.Layout.Center;
            }

            this.crossingScore = crossingScore;
            cost = int.MaxValue;
        }

        public void Restore()
        {
            foreach (Node node in graph.Nodes)
            {
                node.Layout.Center = savedCenters[node.Index];
            }
        }
    }

}
