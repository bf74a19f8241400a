/*
 * Supplies fixed per-node figures to a layout step that works on an OrthogonalRepresentation. eNiT
 * must run before the node queries, because it stores the representation that xNSq reads and sets
 * the spacing and maxCount values that the other getters return. While scanning, crossing nodes
 * are resized to a square and their side edge counts are folded into a single maximum.
 */
using System;
using System.Runtime.CompilerServices;

namespace W3
{
    sealed class FixedSizeNodeInfo : G2HK
    {
        OrthogonalRepresentation graphInfo;
        int spacing;
        private readonly int nodeSize;
        private readonly BusComponentAssigner portData;
        int maxCount;
        public FixedSizeNodeInfo(int nodeSize, BusComponentAssigner portData)
        {
            this.nodeSize = nodeSize;
            this.portData = portData;
        }

        [SpecialName]
        public bool yNSt()
        {
            return false;
        }

        [SpecialName]
        public void eNiT(OrthogonalRepresentation info)
        {
            graphInfo = info;
            // Starting at 1 keeps the getters from reporting less than 1, even when no node is a
            // crossing, in which case dNSp returns 2.
            maxCount = 1;
            foreach (zaldaNia.Layout.Graph.Node node in info.GetGraph().Nodes)
            {
                if (info.IsCrossing(node))
                {
                    // The square's side is 1.5 times nodeSize, so a nodeSize of 10 gives each
                    // crossing node a 15 by 15 box.
                    node.Layout.SetSize(nodeSize * 1.5, nodeSize * 1.5);
                    // Only columns 0 and 2 of each of the four side rows feed the maximum. For
                    // example, counts 3 and 1 on one side with zeros elsewhere leave maxCount at
                    // 3, so dNSp returns 6 and qNS0 and oNSI return 3.
                    int[][] array = info.GetSideEdgeCounts(node, portData);
                    maxCount = Math.Max(maxCount, array[0][0]);
                    maxCount = Math.Max(maxCount, array[1][0]);
                    maxCount = Math.Max(maxCount, array[2][0]);
                    maxCount = Math.Max(maxCount, array[3][0]);
                    maxCount = Math.Max(maxCount, array[0][2]);
                    maxCount = Math.Max(maxCount, array[1][2]);
                    maxCount = Math.Max(maxCount, array[2][2]);
                    maxCount = Math.Max(maxCount, array[3][2]);
                }
            }

            // spacing is assigned only here, so bNSk and zNSh return 0 until eNiT has run.
            spacing = 2;
        }

        public bool xNSq(zaldaNia.Layout.Graph.Node node)
        {
            return graphInfo.IsCrossing(node);
        }

        public int bNSk(zaldaNia.Layout.Graph.Node node)
        {
            return spacing;
        }

        public int zNSh(zaldaNia.Layout.Graph.Node node)
        {
            return spacing;
        }

        public bool YNSV(zaldaNia.Layout.Graph.Node node)
        {
            return xNSq(node);
        }

        [SpecialName]
        public double dNSp()
        {
            return 2 * maxCount;
        }

        [SpecialName]
        public int NNSF()
        {
            return 2;
        }

        public bool ANSf()
        {
            return true;
        }

        public int qNS0(zaldaNia.Layout.Graph.Node node)
        {
            return maxCount;
        }

        public int oNSI(zaldaNia.Layout.Graph.Node node)
        {
            return maxCount;
        }

        public void Dispose()
        {
        }
    }
}
