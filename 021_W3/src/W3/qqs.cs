using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using Graph = zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// A helper class, which implements the bottom up step of the
    /// TreeReductionStage.
    /// It therefore builds the initial mapper of each node to its available
    /// reduction strategies and finds the best parent node reduction for each node,
    /// parent node wise from bottom to top, by asking the strategies.
    /// </summary>
    sealed class BottomUpReductionStep
    {
        /// <summary>
        /// The current LayoutGraphAdapter.
        /// </summary>
        private Utc adapter;
        /// <summary>
        /// A map which determines for each node the possible reduction strategies.
        /// </summary>
        private IMapper<Graph.Node, IList<SubtreePlacerStrategy>> nodeStrategies;
        /// <summary>
        /// The underlying tree layout.
        /// </summary>
        private TreeLayout underlyingTreeLayout;

        /// <summary>
        /// Prepares the bottom up step of the tree reduction stage. Builds the initial strategy mapper and
        /// calls Bottom Up.
        /// </summary>
        /// <param name="graph">The current <see cref="Graph.LayoutGraph"/>.</param>
        /// <param name="leafs">All tree leafs.</param>
        /// <param name="isBus">Determines if a tree node is a BusNode.</param>
        /// <param name="maxLeafCount">Determines the maximum subtree leaf count of a node.</param>
        /// <param name="treeLayout">The underlying TreeLayout.</param>
        /// <returns>The initialized LayoutGraphAdapter.</returns>
        internal Utc mq6(LayoutGraph graph, YList<Graph.Node> leafs, IMapper<Graph.Node, bool> isBus, IMapper<Graph.Node, int> maxLeafCount, TreeLayout treeLayout)
        {
            adapter = new Utc(graph, isBus, treeLayout);

            underlyingTreeLayout = treeLayout;

            // The strategy map must be filled before leaves are initialized and before the
            // bottom-up pass, because the bottom-up pass looks up every inner node's strategies
            // here.
            nodeStrategies = zaldaNia.Utils.Mappers.CreateMapper<Graph.Node, IList<SubtreePlacerStrategy>>();
            InitializeStrategies(graph, maxLeafCount);
            InitializeLeafs(graph);
            BottomUp(leafs);
            //This will be used later (1) to partition wide nodes into several layers and (2) to alternate
            //vertical and horizontal subtree arrangements (needed for OneEighty or OneLine reductions) 
            //respectively. 
            adapter.GetLayoutGraph().Context.AddItemData<int>(MultiLayerSubtreePlacer.ahZ, new DataGetter<Graph.Node, int>(GetMaxLeafCount), (DataSetter<Graph.Node, int>)null);
            // Marks the adapter as finished only after all subtree extents and the leaf count data
            // have been stored.
            adapter.addedWrapperData = true;
            return adapter;
        }

        /// <summary>
        /// Builds the initial strategy mapper.
        /// </summary>
        /// <param name="graph">The current <see cref="Graph.LayoutGraph"/>.</param>
        /// <param name="maxLeafCount">Determines the maximum subtree leaf count of a node.</param>
        private void InitializeStrategies(LayoutGraph graph, IMapper<Graph.Node, int> maxLeafCount)
        {
            var mememnto = graph.Context.GetItemData<object>(CompactSubtreePlacer.StrategyMementoDataKey);
            var strategies = CreateDefaultStrategies();
            foreach (var node in graph.Nodes)
            {
                // Leaves get no strategy list; they are handled by InitializeLeafs instead.
                if (node.OutDegree == 0)
                {
                    continue;
                }
                var strategy = (CompactSubtreePlacer.s5YW)(mememnto != null ? mememnto[node] : null);
                // A node that is neither checked by adapter.vtt nor a bus node gets exactly one
                // strategy, built from underlyingTreeLayout.B6h for that node, so the bottom-up
                // pass has nothing to choose between.
                if (!adapter.IsSubtreeRoot(node) && !IsBusNode(node))
                {
                    var leafcount = new Ttr();
                    leafcount.QtQ(underlyingTreeLayout.GetUnsortedSubtreePlacer(node));
                    nodeStrategies[node] = CreateList(leafcount);
                }
                else
                {
                    var count = maxLeafCount[node];
                    // A count of 1 selects the Assistant list, so a memento is ignored for such
                    // nodes.
                    if (count == 1)
                    {
                        nodeStrategies[node] = strategies[1];
                        continue;
                    }
                    // A stored memento strategy is reused only if it is not Assistant and phW.jh2
                    // accepts it for this node; otherwise the default list for the count is used.
                    if (strategy != null && (strategy.N5Y2 != SubtreePlacement.Assistant && ArrangementFactory.IsApplicable(node, strategy.N5Y2)))
                    {
                        nodeStrategies[node] = CreateMementoStrategies(strategy.N5Y2);
                        continue;
                    }
                    // The count indexes the six-entry default table, so it must lie between 0 and
                    // 5 or this throws IndexOutOfRangeException.
                    nodeStrategies[node] = strategies[count];
                }
            }
        }

        /// <summary>
        /// Creates a list containing the given strategy.
        /// </summary>
        /// <param name="strategy">The given strategy.</param>
        /// <returns>A list containing the given strategy.</returns>
        private static IList<SubtreePlacerStrategy> CreateList(SubtreePlacerStrategy strategy)
        {
            var result = new List<SubtreePlacerStrategy>();
            result.Add(strategy);
            return result;
        }

        /// <summary>
        /// Creates a list containing the given strategy. For Stacked, Horizontal and Vertical
        /// are appended.
        /// </summary>
        /// <param name="strategy">The given strategy.</param>
        /// <returns>A list containing the given strategy and, for Stacked, Horizontal and Vertical.</returns>
        private static IList<SubtreePlacerStrategy> CreateMementoStrategies(SubtreePlacement strategy)
        {
            var s = ArrangementFactory.Create(strategy);
            // Every memento strategy gets q9w(true), including the Horizontal and Vertical
            // alternatives added for Stacked.
            s.q9w(true);
            IList<SubtreePlacerStrategy> result = CreateList(s);
            if (strategy == SubtreePlacement.Stacked)
            {
                var horizontal = ArrangementFactory.Create(SubtreePlacement.Horizontal);
                horizontal.q9w(true);
                result.Add(horizontal);

                var vertical = ArrangementFactory.Create(SubtreePlacement.Vertical);
                vertical.q9w(true);
                result.Add(vertical);
            }
            return result;
        }

        /// <summary>
        /// Creates a new array containing pre-initialized IEnumerables of IStrategies.
        /// </summary>
        /// <returns>A new array containing pre-initialized IEnumerables of IStrategies.</returns>
        private IList<SubtreePlacerStrategy>[] CreateDefaultStrategies()
        {
            // The index is the value of maxLeafCount: 0 gives Vertical, Horizontal and Stacked; 1
            // Assistant; 2 adds VerticalLeafs to those three; 3 Chain; 4 Vertical and Horizontal;
            // 5 Vertical, Horizontal and VerticalLeafs.
            var result = new IList<SubtreePlacerStrategy>[6];
            IList<SubtreePlacerStrategy> assistantStrategies = new List<SubtreePlacerStrategy>();
            assistantStrategies.Add(ArrangementFactory.Create(SubtreePlacement.Assistant));
            result[1] = assistantStrategies;
            IList<SubtreePlacerStrategy> hVS = new List<SubtreePlacerStrategy>();
            hVS.Add(ArrangementFactory.Create(SubtreePlacement.Vertical));
            hVS.Add(ArrangementFactory.Create(SubtreePlacement.Horizontal));
            hVS.Add(ArrangementFactory.Create(SubtreePlacement.Stacked));
            result[0] = hVS;
            IList<SubtreePlacerStrategy> hvs = new List<SubtreePlacerStrategy>();
            hvs.Add(ArrangementFactory.Create(SubtreePlacement.Vertical));
            hvs.Add(ArrangementFactory.Create(SubtreePlacement.Horizontal));
            result[4] = hvs;
            IList<SubtreePlacerStrategy> hVSLs = new List<SubtreePlacerStrategy>();
            hVSLs.Add(ArrangementFactory.Create(SubtreePlacement.Vertical));
            hVSLs.Add(ArrangementFactory.Create(SubtreePlacement.Horizontal));
            hVSLs.Add(ArrangementFactory.Create(SubtreePlacement.Stacked));
            hVSLs.Add(ArrangementFactory.Create(SubtreePlacement.VerticalLeafs));
            result[2] = hVSLs;
            IList<SubtreePlacerStrategy> hVLs = new List<SubtreePlacerStrategy>();
            hVLs.Add(ArrangementFactory.Create(SubtreePlacement.Vertical));
            hVLs.Add(ArrangementFactory.Create(SubtreePlacement.Horizontal));
            hVLs.Add(ArrangementFactory.Create(SubtreePlacement.VerticalLeafs));
            result[5] = hVLs;
            IList<SubtreePlacerStrategy> chainStrategies = new List<SubtreePlacerStrategy>();
            chainStrategies.Add(ArrangementFactory.Create(SubtreePlacement.Chain));
            result[3] = chainStrategies;
            return result;
        }

        /// <summary>
        /// Determines the best reduction strategy for the pNode's children and performs
        /// this reduction.
        /// </summary>
        /// <param name="pNode">The parent node.</param>
        /// <param name="children">The parent node's child nodes.</param>
        private void ReduceChildren(Graph.Node pNode, Graph.Node[] children)
        {
            //Retrieve the best reduction strategy id of pNode
            int maxDimension = DetermineBestStrategy(pNode);
            //It is important to fetch the subtree size (width x height) here. As we start a new layout
            //here, we cannot assume that the pNode size will still be available after the first child
            //layout has been completed
            SizeD? subTreeSize = adapter.GetAlternativeNodeSize(pNode);

            //Craft final child area using the predetermined reduction strategy id.
            adapter.SetUp(pNode, (SubtreePlacement)maxDimension);
            //If we have a stacked reduction craft the Stacked area for each child.
            if (maxDimension == 3)
            {
                //The rows of the stacked children are determined from the width of the subtree.
                var rows = adapter.GetSubtreeMapping((int)subTreeSize.Value.Width, pNode);
                foreach (var node in pNode.Successors)
                {
                    adapter.SetDistance(node, rows[node]);
                }
            }
            //Apply the reduction settings for every child node.
            for (var i = 1; i < children.Length; i++)
            {
                var node = children[i];
                var parent = node.FirstPredecessor;
                if (node.OutDegree > 0)
                {
                    ApplyParentReduction(node);
                }
                else
                {
                    // A leaf child simply takes over the strategy id already chosen for its
                    // parent.
                    adapter.SetUp(node, adapter.GetSetUp(parent));
                }
            }
        }

        /// <summary>
        /// Determines the best id of a reduction strategy for the given node.
        /// </summary>
        /// <param name="pChild">The node whose best reduction strategy shall be determined.</param>
        /// <returns>The best id of a reduction strategy.</returns>
        private int DetermineBestStrategy(Graph.Node pChild)
        {
            var vertical = adapter.GetA(pChild);
            var horizontal = adapter.Leftwards(pChild);
            var extents = adapter.GetAL(pChild);
            var vecExtentsV = extents[0];
            var vecExtentsH = extents[1];
            var aspectRatio = zaldaNia.Layout.Tree.CompactSubtreePlacer.atA(adapter.GetLayoutGraph()).GetLayoutData(pChild).D53f();
            int dimension;
            SizeD size;
            // A ratio of 0 means no target ratio; then the size with the smallest squared diagonal
            // is used instead.
            if (aspectRatio != 0)
            {
                var bestVertical = GetBestSizeByHeight(horizontal, aspectRatio);
                var bestHorizontal = GetBestSizeByWidth(vertical, aspectRatio);
                var area1 = GetAspectRatioDeviation((int)bestHorizontal.Width, (int)bestHorizontal.Height, aspectRatio);
                var area2 = GetAspectRatioDeviation((int)bestVertical.Width, (int)bestVertical.Height, aspectRatio);
                // On a tie the vertical candidate wins, because only a strictly smaller deviation
                // selects the horizontal one.
                if (area1 < area2)
                {
                    size = bestHorizontal;
                    // The dimension is read from the extents at the chosen width; ExtentTable.Get clamps
                    // indices past the end to the last entry.
                    dimension = vecExtentsV.Get((int)bestHorizontal.Width);
                }
                else
                {
                    size = bestVertical;
                    dimension = vecExtentsH.Get((int)bestVertical.Height);
                }
            }
            else
            {
                var mMSizeD = GetMostCompactSize(vertical);
                dimension = vecExtentsV.Get((int)mMSizeD.Width);
                size = mMSizeD;
            }
            // The chosen size is stored so that ReduceChildren and ApplyParentReduction can later
            // read it through AqR.
            adapter.SetAlternativeNodeSize(pChild, size);
            return dimension;
        }

        /// <summary>
        /// Applies the reduction strategy that was chosen for the parent of the given child node
        /// to the given child node.
        /// </summary>
        /// <param name="pChild">The node whose parent's chosen reduction strategy shall be applied.</param>
        private void ApplyParentReduction(Graph.Node pChild)
        {
            var parent = pChild.FirstPredecessor;
            // we want to start the reduction with the size of the whole tree  
            var subTreeSize = adapter.GetAlternativeNodeSize(parent);
            var dim = adapter.GetSetUp(parent);

            // The strategy whose id matches the parent's chosen id does the work; the parent's
            // list must contain it, otherwise the exception below is thrown.
            foreach (var strategy in nodeStrategies[parent])
            {
                if (strategy.yNoZ() == dim)
                {
                    strategy.YNoI(pChild, subTreeSize.Value, adapter);
                    return;
                }
            }
            throw new InvalidOperationException("Invalid strategy id " + dim + "!");
        }

        /// <summary>
        /// Starts with the given nodes and applies all reduction strategies to their nearest non bus
        /// children from bottom to top. Afterwards the best reduction for each node is chosen.
        /// </summary>
        /// <param name="leafs">The tree leafs.</param>
        private void BottomUp(YList<Graph.Node> leafs)
        {
            var abortController = adapter.GetLayoutGraph().Context.LayoutAbortController;
            foreach (var leaf in leafs)
            {
                var children = CollectNonBusChildren(leaf);
                // Children are processed in reverse collection order, so deeper descendants are
                // measured before the nodes above them that depend on their extents.
                for (var j = children.Length - 1; j >= 0; j--)
                {
                    var child = children[j];
                    if (child.OutDegree > 0)
                    {
                        // Gives the layout a chance to abort before each costly subtree
                        // evaluation.
                        abortController.Check();

                        var count = adapter.GetNormalizedHeight(child);
                        var sizes = new ExtentTable(count);
                        var rows = new ExtentTable(count);
                        var areas = new ExtentTable[2];
                        InitializeExtents(sizes, rows, areas);

                        ApplyStrategies(child, sizes, rows, areas);

                        adapter.SetL(child, rows);
                        adapter.SetA(child, sizes);
                        adapter.SetAL(child, areas);
                    }
                }
                // Reduction runs only after every collected descendant of this node has its
                // extents stored.
                ReduceChildren(leaf, children);
            }
        }

        /// <summary>
        /// Fills the given extents with int.MaxValue and creates the area arrays, also filled
        /// with int.MaxValue.
        /// </summary>
        /// <param name="v1">The first extents.</param>
        /// <param name="v2">The second extents.</param>
        /// <param name="areas">Receives the two area arrays.</param>
        private static void InitializeExtents(ExtentTable v1, ExtentTable v2, ExtentTable[] areas)
        {
            // Every slot starts at int.MaxValue so that each strategy can keep the minimum it
            // finds, and slots no strategy fills stay recognisable as unused.
            for (int i = 0; i < v1.Count(); i++)
            {
                v1.Set(i, int.MaxValue);
            }
            for (int i = 0; i < v2.Count(); i++)
            {
                v2.Set(i, int.MaxValue);
            }
            var hArea = new ExtentTable(v2.Count());
            var vArea = new ExtentTable(v1.Count());
            for (var i = 0; i < hArea.Count(); i++)
            {
                hArea.Set(i, int.MaxValue);
            }
            for (var i = 0; i < vArea.Count(); i++)
            {
                vArea.Set(i, int.MaxValue);
            }
            // The area for v2 goes into index 0 and the one for v1 into index 1, matching the
            // order that InitializeLeafs uses.
            areas[0] = hArea;
            areas[1] = vArea;
        }

        /// <summary>
        /// Applies all available reduction strategies for the given node.
        /// </summary>
        /// <param name="node">The node whose subtree is reduced.</param>
        /// <param name="v1">A reference to an array containing the extents of the parent after the reduction. </param>
        /// <param name="v2">A reference to an array containing the extents of the parent after the reduction. </param>
        /// <param name="areas">Stores the area of different layouts after the reduction has been performed.</param>
        private void ApplyStrategies(Graph.Node node, ExtentTable v1, ExtentTable v2, ExtentTable[] areas)
        {
            foreach (var strategy in nodeStrategies[node])
            {
                strategy.oNof(node, v1, v2, areas, adapter);
            }
        }

        /// <summary>
        /// Determines the size whose ratio comes closest to the given aspect ratio, where the
        /// index of the extents is the height.
        /// </summary>
        private static SizeD GetBestSizeByHeight(ExtentTable v, double aspectRatio)
        {
            var bestRows = 1;
            var bestHeight = 1;
            var minDiff = double.MaxValue;

            var lastRows = int.MaxValue;
            for (var i = 0; i < v.Count(); i++)
            {
                var currentHeight = v.Get(i);
                // If there are less than i nodes, the height for i + 1 nodes
                // will be the same as for i nodes
                if (currentHeight != int.MaxValue && currentHeight < lastRows)
                {
                    var diff = GetAspectRatioDeviation(currentHeight, i, aspectRatio);
                    if (diff <= minDiff)
                    {
                        minDiff = diff;
                        bestRows = currentHeight;
                        bestHeight = i;
                    }
                }
                lastRows = currentHeight;
            }
            // Width is the extent value and height the index, the opposite of GetBestSizeByWidth.
            // For example extents 9, 5, 3 at indices 0..2 with ratio 2 give 5/1=5 and 3/2=1.5, so
            // 3 by 2 is chosen.
            return new SizeD(bestRows, bestHeight);
        }

        /// <summary>
        /// Determines the size whose ratio comes closest to the given aspect ratio, where the
        /// index of the extents is the width.
        /// </summary>
        private static SizeD GetBestSizeByWidth(ExtentTable v, double aspectRatio)
        {
            var bestRows = 1;
            var bestHeight = 1;
            var minDiff = double.MaxValue;

            var lastHeight = int.MaxValue;
            // Starts at 1, so a width of 0 is never tried.
            for (var i = 1; i < v.Count(); i++)
            {
                var currentHeight = v.Get(i);
                // If there are less than i nodes, the height for i + 1 nodes
                // will be the same as for i nodes
                if (currentHeight != int.MaxValue && currentHeight < lastHeight)
                {
                    var diff = GetAspectRatioDeviation(i, currentHeight, aspectRatio);
                    if (diff <= minDiff)
                    {
                        minDiff = diff;
                        bestRows = i;
                        bestHeight = currentHeight;
                    }
                }
                lastHeight = currentHeight;
            }
            return new SizeD(bestRows, bestHeight);
        }

        /// <summary>
        /// Determines the size with the smallest sum of squared width and height.
        /// </summary>
        private static SizeD GetMostCompactSize(ExtentTable v)
        {
            var bestRows = 1;
            var bestHeight = 1;
            var minDiff = double.MaxValue;

            for (var i = 0; i < v.Count(); i++)
            {
                if (v.Get(i) != int.MaxValue)
                {
                    // For example extent 4 at index 3 scores 16+9=25; the smallest score wins,
                    // with later indices winning ties.
                    var diff = v.Get(i) * v.Get(i) + i * i;
                    if (diff <= minDiff)
                    {
                        minDiff = diff;
                        bestHeight = v.Get(i);
                        bestRows = i;
                    }
                }
            }
            return new SizeD(bestRows, bestHeight);
        }

        /// <summary>
        /// Set initial values for the leafs. These must be handled different, because they should
        /// not be reduced
        /// </summary>
        /// <param name="graph">The current LayoutGraph</param>
        private void InitializeLeafs(LayoutGraph graph)
        {
            ExtentTable[] areas = new ExtentTable[2];
            foreach (var node in graph.Nodes)
            {
                if (node.OutDegree != 0)
                {
                    continue;
                }
                var vertical = new ExtentTable(1);
                var horizontal = new ExtentTable(1);
                var vertPos = new ExtentTable(1);
                var horPos = new ExtentTable(1);

                var size = adapter.GetMultiINode(node);

                var width = (int)size.Width;
                var height = (int)size.Height;
                // Each leaf has a single slot: its width, its height, and a count of 1 in both
                // area arrays.
                for (var i = 0; i < vertical.Count(); i++)
                {
                    vertical.Set(i, width);
                }
                for (var i = 0; i < horizontal.Count(); i++)
                {
                    horizontal.Set(i, height);
                }
                for (var i = 0; i < vertPos.Count(); i++)
                {
                    vertPos.Set(i, 1);
                }
                for (var i = 0; i < horPos.Count(); i++)
                {
                    horPos.Set(i, 1);
                }
                adapter.SetL(node, horizontal);
                adapter.SetA(node, vertical);

                areas[0] = horPos;
                areas[1] = vertPos;
                adapter.SetAL(node, areas);
            }
        }

        /// <summary>
        /// Determines if the given node is part of a BusNode, except it is the first node in
        /// the hierarchy.
        /// </summary>
        /// <param name="node">The given node.</param>
        /// <returns>True if the node is part of a Bus, else false.</returns>
        internal bool Akm(Graph.Node node)
        {
            return IsBusNode(node);
        }

        private bool IsBusNode(Graph.Node node)
        {
            var mResult = underlyingTreeLayout.GetLayoutData(node);
            return mResult != null;
        }

        /// <summary>
        /// Collects the given node and its nearest non bus descendants; the children of bus nodes
        /// are collected as well.
        /// </summary>
        /// <param name="node">The given node.</param>
        /// <returns>an array of Nodes containing the given node and the collected descendants.</returns>
        private Graph.Node[] CollectNonBusChildren(Graph.Node node)
        {
            var result = new YList<Graph.Node>();

            // Works like a depth-first walk; the start node is always first in the result.
            var stack = new YList<Graph.Node>(node);
            while (stack.tRP != 0)
            {
                var child = stack.Pop();
                result.Add(child);
                // if child is a bus node
                if (adapter.IsSubtreeRoot(child) || IsBusNode(child))
                {
                    //add all children
                    stack.AddAll(child.Successors);
                }
                else
                {
                    foreach (var child2 in child.Successors)
                    {
                        // if child2 is not a bus add to stack so it will be added to set
                        if (!adapter.IsSubtreeRoot(child2) && !IsBusNode(child2))
                        {
                            stack.Add(child2);
                        }
                    }
                }
            }
            var arrResult = result.ToArray();
            return arrResult;
        }

        /// <summary>
        /// Determines how far the ratio of the two given values deviates from the aspect ratio.
        /// </summary>
        /// <param name="sizes">The width.</param>
        /// <param name="rowThatIndex">The height.</param>
        /// <param name="aspectRatio">The aspect ratio.</param>
        /// <returns>The absolute deviation of the ratio from the aspect ratio.</returns>
        private static double GetAspectRatioDeviation(int sizes, int rowThatIndex, double aspectRatio)
        {
            // A height of 0 yields infinity, or NaN when the width is also 0; the square root of
            // the square is just the absolute difference.
            var d = (double)sizes / rowThatIndex;
            return System.Math.Sqrt((aspectRatio - d) * (aspectRatio - d));
        }

        /// <summary>
        /// Provide the maximal subtree leaf count of a node for (Node node).
        /// </summary>
        /// <param name="node">The given node.</param>
        /// <returns>The maximal subtree leaf count of a node for (Node node).</returns>
        private int GetMaxLeafCount(Graph.Node node)
        {
            return adapter.GetDistance(node);
        }
    }

    sealed class ExtentTable
    {
        private readonly int[] values;

        private readonly int count;

        public ExtentTable(int size)
        {
            values = new int[size];
            count = size;
        }

        public void Set(int idx, int value)
        {
            values[idx] = value;
        }

        public int Get(int idx)
        {
            // Reading past the end returns the last value, so extents stay constant beyond the
            // measured range; for example size 3 and index 7 return values[2].
            if (idx > Count() - 1)
            {
                return values[Count() - 1];
            }
            return values[idx];
        }

        public int Count()
        {
            return count;
        }
    }
}
