/*
 * Lays out a star: the only node of degree above one goes to the origin. Without such a node, a
 * node taken from the first group is used. The other nodes are placed on concentric rings by a
 * SingleCycleLayout, one chunk per ring. The nodes are grouped by the indices that vNDc reads from
 * SgQq, with small groups optionally merged. Each ring's minimum radius is derived from the
 * previous ring's actual radius, the node sizes and the spacing. A hider keeps only the current
 * chunk visible for each ring layout. At the end all nodes are shown again and every edge path is
 * reset.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    //Lays out star substructures: the center node is placed at the origin
    //and the other nodes are arranged in rings around it
    internal class StarSubstructureLayout : SubstructureLayoutBase
    {
        /// <summary>
        /// Null when the subgraph has no data under SgQq; then all nodes form one group.
        /// </summary>
        private IMapper<Node, int> nodeIndices;
        private bool mergeSmallSegments = true;
        private double nodeDistance = 5.0;
        private double centerDistance = 5.0;

        /// Whether segments with few nodes are merged with their neighbors.
        [System.Runtime.CompilerServices.SpecialName]
        public bool mgQv()
        {
            return this.mergeSmallSegments;
        }

        /// Whether segments with few nodes are merged with their neighbors.
        [System.Runtime.CompilerServices.SpecialName]
        public void lgQn(bool value)
        {
            this.mergeSmallSegments = value;
        }

        /// Preferred node distance.
        [System.Runtime.CompilerServices.SpecialName]
        public double MgQK()
        {
            return nodeDistance;
        }

        /// Preferred node distance.
        [System.Runtime.CompilerServices.SpecialName]
        public void JgQb(double value)
        {
            nodeDistance = value;
        }

        /// Preferred distance between the center node and the first ring.
        [System.Runtime.CompilerServices.SpecialName]
        public double TgQ9()
        {
            return this.centerDistance;
        }

        /// Preferred distance between the center node and the first ring.
        [System.Runtime.CompilerServices.SpecialName]
        public void pgQc(double value)
        {
            this.centerDistance = value;
        }

        /// <summary>
        /// Returns the only node of degree above one, or null when no such node exists. It throws
        /// when two such nodes exist.
        /// </summary>
        private Node FindCenterNode(LayoutGraph graph)
        {
            Node centerNode = null;
            foreach (Node node in graph.Nodes)
            {
                if (node.Degree > 1)
                {
                    if (centerNode != null)
                    {
                        throw new InvalidOperationException("Not a star structure");
                    }
                    centerNode = node;
                }
            }
            return centerNode;
        }

        internal override void vNDc(SubstructureBase subNodes, LayoutGraph subGraph)
        {
            nodeIndices = subGraph.Context.GetItemData(SgQq);
        }

        /// Applies this stage to the given graph.
        protected internal override void jNDn(LayoutGraph graph)
        {
            // The spacing never drops below 5, whatever node distance is set.
            double subspacing = Math.Max(5.0, MgQK());

            var ringLayout = new SingleCycleLayout();
            ringLayout.ComponentLayoutStage.Enabled = false;
            ringLayout.SetFromSketchMode(true);
            // The cast truncates, so a spacing of 7.9 becomes 7.
            ringLayout.SetMinimumNodeDistance((int)subspacing);

            //hide the center node
            var hider = new LayoutGraphHider(graph);
            var centerNode = FindCenterNode(graph);
            if (centerNode != null)
            {
                // The center is hidden before GetSubstructures iterates graph.Nodes, so it is not
                // part of any ring group.
                hider.Hide(centerNode);
            }

            // The center distance applies only to the first ring around a real center. After the
            // first chunk, main is reset to the plain spacing.
            double main = centerNode == null ? subspacing : Math.Max(TgQ9(), subspacing);

            var substructures = GetSubstructures(graph);
            double ymin;
            if (centerNode == null)
            {
                // The node returned by Pop leaves the first group and becomes the center, so it is
                // not placed on a ring.
                centerNode = substructures[0].Pop();
            }

            centerNode.Layout.SetCenter(0d, 0d);

            double yOfPrevious = 0.0;
            var radiusPrevious = OrganicSubstructureHelpers.QgSm(centerNode);

            for (int i = 0; i < substructures.Length; i++)
            {
                var substructure = substructures[i];
                var radius = OrganicSubstructureHelpers.QgSm(substructure.First);

                // Example: center size 30, next node size 20, main 10 and spacing 5 give 0 + 25 +
                // 10 = 35. The column count is then floor(2π·35 / 25) = 8, and it is never below
                // 5.
                var yOfCurrent = yOfPrevious + (radiusPrevious + radius) * 0.5 + main;
                int columns = Math.Max(5, (int)Math.Floor(2 * Math.PI * yOfCurrent / (radius + subspacing)));

                //hide all nodes, the chunks are shown one at a time
                hider.HideAll();
                // Each pass takes one chunk, lays it out on its own ring and hides it again. This
                // repeats until the group is empty.
                while (substructure.Count != 0)
                {
                    var currentChunk = TakeChunk(substructure, columns);
                    hider.UnhideNodes(currentChunk, true);

                    //calculate the radius of the current chunk
                    ymin = OrganicSubstructureHelpers.SgSA(graph, currentChunk);
                    // The radius estimate is recomputed with the chunk's SgSA value in place of
                    // the first node's size.
                    yOfCurrent = yOfPrevious + (radiusPrevious + ymin) * 0.5 + main;

                    //lay out the current chunk at the current radius
                    ringLayout.SetMinimumRadius(yOfCurrent);
                    ringLayout.ApplyLayout(graph);

                    //hide the chunk nodes for the next layout call
                    hider.HideNodes(currentChunk);

                    //for the next chunk
                    main = subspacing;
                    radiusPrevious = ymin;
                    // The next ring builds on the radius the layout actually used, which may
                    // exceed the minimum that was set.
                    yOfPrevious = ringLayout.GetRadius();

                    //update column count if nodes are left
                    if (substructure.Count != 0)
                    {
                        double radius1 = OrganicSubstructureHelpers.QgSm(substructure.First);
                        double yOfCurrent1 = yOfPrevious + (radius1 + radiusPrevious) * 0.5 + main;
                        // The next chunk's column count is estimated from the next node's size and
                        // the next ring's expected radius.
                        columns = Math.Max(5, (int)Math.Floor(2 * Math.PI * yOfCurrent1 / (radius1 + subspacing)));
                    }
                }
            }

            //unhide all hidden nodes
            hider.UnhideAll();

            //remove all edge paths
            foreach (var edge in graph.Edges)
            {
                // Every edge path is reset once all node positions are final.
                edge.ResetPath(true);
            }
        }

        private YList<Node>[] GetSubstructures(LayoutGraph graph)
        {
            if (nodeIndices == null)
            {
                // Without indices, all currently visible nodes form a single group.
                var nodes = LinkedItemEnumerableExtensions.ToYList(graph.Nodes);
                return new YList<Node>[] { nodes };
            }

            var map = Mappers.FromDelegate<Node, int>(new DataGetter<Node, int>(GetIndex), null);
            // Groups come out in ascending index order, as produced by the shared kgQB grouping.
            var substructures = CircularGroupsSubstructureLayout.kgQB(graph, map);
            if (!mgQv())
            {
                return substructures;
            }

            return MergeSmallSegments(substructures);
        }

        internal static readonly NodeDataKey<int> SgQq = bXdP.EXgb;

        private int GetIndex(Node node)
        {
            return nodeIndices[zgS8(node)];
        }

        /// <summary>
        /// Walks the segments from last to first and splices each segment with fewer than 5 nodes
        /// into the preceding one. A small first segment is spliced into the next kept segment.
        /// Example: sizes 6, 3, 7, 2 give two segments of 9; sizes 2, 8 give one segment of 10.
        /// </summary>
        private YList<Node>[] MergeSmallSegments(YList<Node>[] radialSegments)
        {
            var radialSegmentList = new YList<YList<Node>>();
            YList<Node> lastSegment = new YList<Node>();
            for (int i = radialSegments.Length - 1; i >= 0; i--)
            {
                YList<Node> segment = radialSegments[i];
                if (lastSegment.Count >= 5)
                {
                    radialSegmentList.AddFirst(lastSegment);
                }
                else
                {
                    segment.Splice(lastSegment);
                }
                lastSegment = segment;
            }

            if (radialSegmentList.Count != 0 && lastSegment.Count < 5)
            {
                radialSegmentList.First.Splice(lastSegment);
            }
            else
            {
                radialSegmentList.AddFirst(lastSegment);
            }

            return radialSegmentList.ToArray();
        }

        /// <summary>
        /// Takes up to the column count of nodes, but when fewer than 5 would remain, they are
        /// taken as well. Example: 12 nodes and 8 columns leave 4, so all 12 go on one ring. With
        /// 20 nodes, 8 are taken.
        /// </summary>
        private YList<Node> TakeChunk(YList<Node> substructure, int columns)
        {
            var chunk = new YList<Node>();
            int usable = Math.Min(columns, substructure.Count);

            //do not leave a remainder of fewer than five nodes
            int left = substructure.Count - usable;
            if (left < 5)
            {
                usable += left;
            }

            for (int i = 0; i < usable; ++i)
            {
                chunk.Add(substructure.Pop());
            }
            return chunk;
        }
    }
}
