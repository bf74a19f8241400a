/*
 * Lays out nodes in circles with a ChainCircleLayout. When the subgraph context carries per-node
 * indices under ngi7, the nodes are split into groups of equal index, and each group is laid out
 * alone while the others are hidden. Each group is then shifted so its left edge starts one node
 * distance right of the previous group. vNDc has to run before jNDn, because jNDn reads the index
 * mapper that vNDc stores. kgQB is static and is also used by StarSubstructureLayout for the same
 * grouping.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    //Lays out the nodes circularly; nodes with different indices are
    //laid out as separate groups that are placed side by side
    internal class CircularGroupsSubstructureLayout : SubstructureLayoutBase
    {
        /// <summary>
        /// Null when the subgraph has no data under ngi7; jNDn then lays out all nodes as one
        /// circle.
        /// </summary>
        private IMapper<Node, int> nodeIndices;
        private double nodeDistance = 5.0;

        /// Preferred node distance.
        [System.Runtime.CompilerServices.SpecialName]
        public double UgiW()
        {
            return nodeDistance;
        }

        /// Preferred node distance.
        [System.Runtime.CompilerServices.SpecialName]
        public void igi2(double value)
        {
            nodeDistance = value;
        }

        internal override void vNDc(SubstructureBase subNodes, LayoutGraph subGraph)
        {
            // The mapper is kept for later calls to GetIndex, which jNDn uses to group the nodes.
            nodeIndices = subGraph.Context.GetItemData(ngi7);
        }

        protected internal override void jNDn(LayoutGraph graph)
        {
            var circular = new ChainCircleLayout();
            circular.GgGB(UgiW());
            circular.UgGz(1.25);
            if (nodeIndices == null)
            {
                // Without indices there is no grouping and no horizontal offset.
                circular.jNDn(graph);
            }
            else
            {
                // The index lookup goes through GetIndex, which maps each node with zgS8 before
                // reading nodeIndices.
                var map = Mappers.FromDelegate<Node, int>(new DataGetter<Node, int>(GetIndex), null);
                var componentScals = kgQB(graph, map);
                EgQC(graph, componentScals, circular);
            }
        }

        /// <summary>
        /// Returns groups in ascending index order. For nodes with indices 2, 0, 2, 1, the sort
        /// gives 0, 1, 2, 2, and the split gives three groups: one node with index 0, one with 1,
        /// and two with 2.
        /// </summary>
        internal static YList<Node>[] kgQB(LayoutGraph graph,
            IMapper<Node, int> indexMapper)
        {
            //sort layout graph nodes by indexMapper
            var nodes = graph.Collect_All_Nodes();
            var comparison = new Comparison<Node>((x, y) => W3.IEnumerableExtensions.Compare(indexMapper[x], indexMapper[y]));
            // The sort is stable, so nodes within one group keep their order in the graph.
            ArrayOps.StableSort(nodes, comparison);

            //split the sorted nodes into groups of equal index
            var componentScals = new YList<YList<Node>>();
            var weaklyConnectedList = new YList<Node>(nodes[0]);
            for (int i = 1; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                // Because the nodes are sorted, the first node whose index differs from its
                // predecessor's starts a new group.
                if (comparison(nodes[i - 1], node) != 0)
                {
                    componentScals.Add(weaklyConnectedList);
                    weaklyConnectedList = new YList<Node>();
                }
                weaklyConnectedList.Add(node);
            }
            // The group being filled when the loop ends is not added inside the loop, so it is
            // added here.
            componentScals.Add(weaklyConnectedList);

            return componentScals.ToArray();
        }

        private void EgQC(LayoutGraph graph,
            YList<Node>[] scals,
            SubstructureLayoutBase subLayout)
        {
            // Each group is shown alone through the hider, so the sub-layout and GetLeft only see
            // that group's nodes.
            var hider = new LayoutGraphHider(graph);

            //perform a layout for each component
            //the nodes of each subgraph are going to be offset
            //so that we avoid collisions
            int lastIndex = scals.Length - 1;
            double xOfPrevious = 0.0;
            for (int i = 0; i < scals.Length; i++)
            {
                YList<Node> subnodes = scals[i];

                //only layout the current component
                hider.ShowOnly(subnodes, false);
                subLayout.jNDn(graph);
                // GetLeft iterates graph.Nodes, so it must be measured before UnhideAll, while
                // only this group is visible.
                double left = GetLeft(graph);

                hider.UnhideAll();

                //offset all but the first component
                if (i > 0)
                {
                    // Example: the previous group's right edge is at 100 with node distance 5, so
                    // xOfPrevious is 105. If this group's left edge is at 40, every node in it
                    // moves right by 65.
                    double moveOffset = xOfPrevious - left;
                    foreach (Node node in subnodes)
                    {
                        node.Layout.X += moveOffset;
                        node.Layout.Y += 0.0;
                    }
                }

                //for the last component, there is
                //no offset needed
                if (i < lastIndex)
                {
                    // The next group's left edge is placed one node distance right of this group's
                    // right edge.
                    xOfPrevious = GetRight(subnodes) + UgiW();
                }
            }
        }

        /// <summary>
        /// The right edge is the largest center x plus half of the QgSm value, taken over the given
        /// nodes.
        /// </summary>
        private static double GetRight(YList<Node> nodes)
        {
            double right = double.MinValue;
            foreach (Node node in nodes)
            {
                double nodeSize = OrganicSubstructureHelpers.QgSm(node);
                right = Math.Max(right, node.Layout.CenterX + nodeSize * 0.5);
            }
            return right;
        }

        /// <summary>
        /// Mirrors GetRight using the smallest center x minus half of the QgSm value, but over all
        /// currently visible nodes of the graph.
        /// </summary>
        private static double GetLeft(LayoutGraph graph)
        {
            double left = double.MaxValue;
            foreach (Node node in graph.Nodes)
            {
                double nodeSize = OrganicSubstructureHelpers.QgSm(node);
                left = Math.Min(left, node.Layout.CenterX - nodeSize * 0.5);
            }
            return left;
        }

        internal static readonly NodeDataKey<int> ngi7 = bXdP.mXg9;

        private int GetIndex(Node node)
        {
            return nodeIndices[zgS8(node)];
        }
    }
}
