using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>
  /// A <see cref="ILayerAssigner"/> that considers the aspect ratio of the connected components in a graph.
  /// </summary>
  /// <remarks>
  /// This class uses all components which are layered with the <see cref="ILayerAssigner"/> provided
  /// by the <see cref="SingleComponentLayerAssigner"/> property, it hereby tries to bring the aspect ratio 
  /// of all graph components closer to 1, which is the best aspect ratio. If no overlaps between the nodes 
  /// are considered, components with the best aspect ratio are layered alone in one layer.
  /// </remarks>
  public class AspectRatioComponentLayerAssigner : ILayerAssigner
  {
    /// <summary>
    /// Zero padding returned for nodes without group padding data and for a null node.
    /// </summary>
    private static readonly InsetsD insets = new InsetsD(0, 0, 0, 0);

    /// <summary>
    /// Fixed gap, used both between nodes in a layer and between layers, in every size estimate
    /// below.
    /// </summary>
    private const double NODE_SPACING = 30;

    /// <summary>
    /// Creates a new instance of this class using the given layerer to layer single components.
    /// </summary>
    public AspectRatioComponentLayerAssigner([NotNull] ILayerAssigner singleComponentLayerAssigner)
    {
      SingleComponentLayerAssigner = singleComponentLayerAssigner;
    }

    private double desiredAspectRatio = 1;
    private bool considerNodeSize = true;

    private LayoutGraph graph;

    private ILayerAssigner singleComponentLayerAssigner;

    /// <summary>
    /// Gets or sets the <see cref="ILayerAssigner"/> which is used to layer single components.
    /// </summary>
    /// <remarks>
    /// This layerer will be called by this layerer for each partition of the graph.
    /// </remarks>
    /// <exception cref="ArgumentException">If the layerer isn't defined.</exception>
    [NotNull]
    public ILayerAssigner SingleComponentLayerAssigner
    {
      get { return singleComponentLayerAssigner; }
      set
      {
        if (value == null)
        {
          throw new ArgumentException("Single component layerer must not be null!");
        }
        singleComponentLayerAssigner = value;
      }
    }

    /// <summary>
    /// Gets or sets whether or not the size of the nodes is considered for the aspect ratio computation.
    /// </summary>
    /// <value>The default is <code>true</code></value>
    public bool ConsiderNodeSize
    {
      get { return considerNodeSize; }
      set { considerNodeSize = value; }
    }

    /// <summary>
    /// Gets or sets the desired aspect ratio.
    /// </summary>
    /// <value>The default is 1</value>
    /// <exception cref="ArgumentException">If the ratio is negative.</exception>
    public double DesiredAspectRatio
    {
      get { return desiredAspectRatio; }
      set
      {
        // Zero passes this check; IsBetter then divides by the ratio, so a zero ratio yields
        // infinite scores.
        if (value < 0)
        {
          throw new ArgumentException("Negative aspect ration: " + value);
        }
        desiredAspectRatio = value;
      }
    }

    [NotNull]
    internal static readonly ValueDataKey<ComponentGroupingInfo> GroupingInfoKey = W3.LayoutDataKeys.ComponentGroupingInfoKey;

    /// <summary>The key under which the hierarchical layout hands its grouping support to this assigner.</summary>
    [NotNull]
    internal static readonly ValueDataKey<W3.GroupingSupport> GroupingSupportDataKey = W3.LayoutDataKeys.AspectRatioGroupingSupportDataKey;

    private bool IsCircleComponentLayout(LayoutGraph graph)
    {
      ComponentGroupingInfo data = graph.Context.GetData(GroupingInfoKey);
      // Group-consistent handling runs only when grouping info is present and enabled.
      return data != null && data.IsEnabled();
    }

    /// <summary>
    /// See the class documentation for details.
    /// </summary>
    public virtual void AssignLayers([NotNull]LayoutGraph graph, [NotNull]HierarchicalLayoutContext layoutContext)
    {
      // Stored so nested cells and GroupNodeInsets can read the graph; the assigner is therefore
      // not reentrant.
      this.graph = graph;
      bool isCircleComponentLayout = IsCircleComponentLayout(graph);

      var singleLayerer = SingleComponentLayerAssigner;
      var layererIdMapper = graph.CreateNodeDataMap<int>();

      // Calculating the partition.
      var partitionCellIds = GraphConnectivity.FindConnectedComponents(graph, layererIdMapper);
      var count = partitionCellIds.Length;

      // Layer the partitions according to the single components layerer.

      // If we just have one component, we can stop here ...
      if (count == 1)
      {
        // A single component is delegated unchanged, so the aspect ratio setting has no effect
        // then.
        singleLayerer.AssignLayers(graph, layoutContext);
      } else
      {
        var cellDatas = new ComponentCell[count];

        foreach (var n in graph.Nodes)
        {
          int id = layererIdMapper[n];
          if (cellDatas[id] == null)
          {
            // Component ids from FindComponents index cellDatas directly, so ids must lie in the
            // range 0 to count-1.
            cellDatas[id] = new ComponentCell(this, n, id);
          } else
          {
            cellDatas[id].AddNode(n);
          }
        }

        var nodeComparator = new PartitionHider<int>(graph, layererIdMapper);
        for (int i = 0; i < count; i++)
        {
          ComponentCell cell = cellDatas[i];
          // Target priorities are set per component so the single layerer sees only the current
          // component's ordering.
          nodeComparator.ShowPartition(cell.Id);
          // Each component is layered into its own empty context; the layers are merged into the
          // shared context later.
          cell.LayoutContext = new HierarchicalLayoutContext(layoutContext, new YList<HierarchicalLayoutLayer>());

          singleLayerer.AssignLayers(graph, cell.LayoutContext);
        }
        nodeComparator.UnhideAll();

        // Largest components are placed first, because later, smaller ones fit into the gaps more
        // easily.
        ArrayHelper.Sort(cellDatas, (o1, o2) => W3.IEnumerableExtensions.Compare(o2.SquaredDiagonal, o1.SquaredDiagonal)); // Sort with reverted comparison.

        var bc = new BestConfigurationCalculator(this); // Calculates an optimized aspect ratio configuration.

        // With grouping, cells are first merged into a scratch context; the final layering is
        // written to layoutContext only after group regrouping.
        var groupConsistentLayout = isCircleComponentLayout ? new HierarchicalLayoutContext(layoutContext, new YList<HierarchicalLayoutLayer>()) : null;
        for (int i = 0; i < count; ++i)
        {
          bc.AddCell(cellDatas[i], isCircleComponentLayout ? groupConsistentLayout : layoutContext);
        }

        if (isCircleComponentLayout && count > 0)
        {
          // We now have a layering, but we must adjust it to be group consistent.

          // First get the layering of the individual cells
          // Assign each node an layer coordinate according to his cell layering
          var nodeToRank = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
          // The rank of a node is its layer index in the scratch merge. Group cells later
          // reposition whole components from these ranks.
          for (int i = 0; i < groupConsistentLayout.Layers.Count; i++)
          {
            foreach (var node in groupConsistentLayout.Layers[i].Nodes)
            {
              nodeToRank[node] = i;
            }
          }

          // Now get a grouping that has to be considered for keeping the layers group consistent
          // and get the nodes in a topological order
          var allNodes = graph.Nodes.ToYList();
          var groupingInfo = graph.Context.GetData(GroupingInfoKey);
          // BeginGrouping must be paired with EndGrouping once the layers are written.
          groupingInfo.BeginGrouping();
          var grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
          // Post order guarantees that child groups are sized before their parent reads their
          // layer range and sizes.
          var nodes = GetGroupNodesInPostOrder(grouping); // nodes with children

          // now create a cell data for each grouped node
          var groupedCells = zaldaNia.Utils.Mappers.CreateMapper<Node, GroupedComponentCell>();
          foreach (var group in nodes)
          {
            groupedCells[group] = new GroupedComponentCell(this, group, grouping);
          };

          // and one fake cell for the root which will not be in the list
          var rootCell = new GroupedComponentCell(this, grouping.Root, grouping);

          // now fill in the child nodes/cells in their parent cell
          AssignCellsToGroups(cellDatas, grouping, rootCell, groupedCells);

          // compute min and max layer and size of the grouped cells,
          // use the layer and mapping of the single components
          foreach (var node in nodes)
          {
            // The order follows the nodes list, so nested groups come first.
            groupedCells[node].ComputeMaxMinAndSize(nodeToRank, groupedCells);
          }

          // and fake the informatino for the root
          rootCell.ComputeMaxMinAndSize(nodeToRank, groupedCells);


          // Rank now has for each node the rank of his single components layering
          // If the node has a child we set the group node layering (size and position) based on that.
          allNodes.Sort((o1, o2) => W3.IEnumerableExtensions.Compare(nodeToRank[o1], nodeToRank[o2]));
          // This pass compacts ranks to consecutive indices so that no empty layers remain. For
          // example, ranks 0, 2, 2, 5 become 0, 1, 1, 2.
          var minRank = 0;
          // allNodes is non-empty here, because more than one component exists.
          var currentRank = nodeToRank[allNodes.First];
          foreach (var node in allNodes)
          {
            var rank = nodeToRank[node];
            if (rank != currentRank)
            {
              minRank++;
              currentRank = rank;
            }
            nodeToRank[node] = minRank;
          }

          // afterwards create the layers with the needed size.
          for (int i = 0; i <= minRank; i++)
          {
            // Layer types are copied by index from the scratch context. After compaction an index
            // may name a different original layer, and indices beyond its count fall back to
            // Regular.
            var type = i < groupConsistentLayout.Layers.Count
              ? groupConsistentLayout.Layers[i].Type
              : HierarchicalLayoutLayerType.Regular;
            layoutContext.InsertLayer(type, i);
          }
          foreach (var node in allNodes)
          {
            var rank = nodeToRank[node];
            layoutContext.Layers[rank].Add(node);
          }
          groupingInfo.EndGrouping();
        }
      }
      graph.DisposeDataMap(layererIdMapper);
    }

    /// <summary>
    /// Gets the insets of the given node or the default insets if the node is not a group node.
    /// </summary>
    internal InsetsD GroupNodeInsets(Node n)
    {
      // The root group node is passed as null and gets zero padding.
      if (n == null) return insets;

      var nidata = graph.Context.GetItemData(LayoutKeys.GroupNodePaddingDataKey);
      var data = nidata != null ? nidata[n] : null;
      // Padding data may be absent for the whole graph or for a single node; both cases fall back
      // to zero padding.
      return (data != null) ? (InsetsD)data : insets;
    }

    private YList<Node> GetGroupNodesInPostOrder(LayoutGraphGrouping grouping)
    {
      var nodes = new YList<Node>();
      // we need a post order tree walk, hence we walk through the preorder list in reverse order
      var reversedPreOrder = grouping.GetDescendants(grouping.Root).Reverse();
      foreach (var node in reversedPreOrder)
      {
        // only group nodes are in the list
        if (grouping.HasChildren(node))
        {
          nodes.Add(node);
        }
      }
      return nodes;
    }


    private void AssignCellsToGroups(ComponentCell[] cells, LayoutGraphGrouping grouping, GroupedComponentCell topCell, IMapper<Node, GroupedComponentCell> groupCells)
    {
      for (int i = 0; i < cells.Length; i++)
      {
        ComponentCell cell = cells[i];
        YList<Node> nodes = cell.Nodes;
        // get the parent of the first node
        Node parent = grouping.GetParent(nodes.First);
        bool isComponent = true;
        // see if the other nodes have the same parent, to examine if we have a full component of single components
        foreach (var n in nodes)
        {
          var p = grouping.GetParent(n);
          // The explicit null case is needed because parent.Equals cannot be called when the first
          // parent is null.
          if ((parent == null && p != null) || (parent != null && !parent.Equals(p)))
          {
            isComponent = false;
            break;
          }
        }
        // A component whose nodes span different groups is left out of every group cell and keeps
        // the rank from the scratch merge.
        if (isComponent)
        {
          if (parent == grouping.Root)
          {
            topCell.AddChildCell(cell);
          } else
          {
            groupCells[parent].AddChildCell(cell);
          }
        }
      }
    }

    internal double GetNodeWidth(Node n)
    {
      return ConsiderNodeSize ? n.Layout.Width : 1;
    }

    internal double GetNodeHeight(Node n)
    {
      return ConsiderNodeSize ? n.Layout.Height : 1;
    }

    internal bool IsBetter(double ratio, double bestRatio)
    {
      // The score is the factor by which the ratio misses the desired one, symmetric for too wide
      // and too tall. With a desired ratio of 2, the ratios 4 and 1 both score 2.
      double r = ratio > desiredAspectRatio ? ratio / desiredAspectRatio : desiredAspectRatio / ratio;
      double br = bestRatio > desiredAspectRatio ? bestRatio / desiredAspectRatio : desiredAspectRatio / bestRatio;
      return r < br;
    }

    #region Nested type: GroupedComponentCell

    /// <summary>
    /// Estimates the extent of a group node from its children. Here maxLayer holds the smallest
    /// layer index and minLayer the largest, so the number of spanned layers is minLayer + 1 -
    /// maxLayer.
    /// </summary>
    private sealed class GroupedComponentCell
    {
      private double[][] childSizes;

      private int maxLayer;

      private int minLayer;

      private readonly Node node;

      private double nodeWidthSum;

      private double nodeHeightSum;

      private readonly YList<ComponentCell> childCells;
      private readonly LayoutGraphGrouping grouping;
      private readonly AspectRatioComponentLayerAssigner outer;

      public GroupedComponentCell(AspectRatioComponentLayerAssigner outer, Node node, LayoutGraphGrouping grouping)
      {
        this.outer = outer;
        this.node = node;
        this.grouping = grouping;
        childCells = new YList<ComponentCell>();
      }

      public void AddChildCell(ComponentCell cell)
      {
        childCells.Add(cell);
      }

      private void ComputeLayerRange(IMapper<Node, int> ranks, IMapper<Node, GroupedComponentCell> groupCells)
      {
        // Starting at int.MaxValue and 0, the range becomes the smallest and largest rank found
        // among the children.
        maxLayer = int.MaxValue;
        minLayer = 0;
        foreach (var child in grouping.GetChildren(node))
        {
          if (grouping.HasChildren(child))
          {
            var groupedChild = groupCells[child];
            maxLayer = Math.Min(maxLayer, groupedChild.maxLayer);
            minLayer = Math.Max(minLayer, groupedChild.minLayer);
          } else
          {
            int r = ranks[child];
            maxLayer = Math.Min(maxLayer, r);
            minLayer = Math.Max(minLayer, r);
          }
        }
      }

      private void ComputeChildSizes(IMapper<Node, int> layerIndices, IMapper<Node, bool> hasChildCompoCell, IMapper<Node, GroupedComponentCell> groupCells)
      {
        // There is one row per possible layer, plus one extra, so placing a cell one layer past
        // the current range stays inside the array.
        int k = outer.graph.Nodes.Count + 1;
        childSizes = ArrayHelper.CreateJaggedArray<double>(k, 2);
        foreach (var child in grouping.GetChildren(node))
        {
          // Nodes belonging to a wholly contained component are skipped here and added later by
          // PlaceCell.
          if (!hasChildCompoCell[child])
          {
            if (grouping.HasChildren(child))
            {
              var groupedChildCell = groupCells[child];
              var offset = groupedChildCell.maxLayer - maxLayer;
              for (int j = 0; j < groupedChildCell.minLayer + 1 - groupedChildCell.maxLayer; ++j)
              {
                var jOfOffset = j + offset;

                var w = childSizes[jOfOffset][0];
                var othWidth = groupedChildCell.childSizes[j][0];
                childSizes[jOfOffset][0] = Math.Max(w, othWidth);

                var noExistingSize = childSizes[jOfOffset][1] == 0;
                childSizes[jOfOffset][1] += groupedChildCell.nodeHeightSum + (noExistingSize ? 0 : NODE_SPACING);
              }
            } else
            {
              // Row indices are relative to the group's first layer, so index 0 is maxLayer.
              var index = layerIndices[child] - maxLayer;
              var w = childSizes[index][0];
              // Column 0 holds the extent along the layering axis and column 1 the accumulated
              // extent within the layer, which is why height and width are deliberately crossed
              // here.
              childSizes[index][0] = Math.Max(w, outer.GetNodeHeight(child));

              var noExistingSize = childSizes[index][1] == 0;
              childSizes[index][1] += outer.GetNodeWidth(child) + (noExistingSize ? 0 : NODE_SPACING);
            }
          }
        }
        for (int j = 0; j < minLayer + 1 - maxLayer; ++j)
        {
          nodeHeightSum = Math.Max(nodeHeightSum, childSizes[j][1]);
          nodeWidthSum += childSizes[j][0] + (j == 0 ? 0 : NODE_SPACING);
        }
      }

      private void MarkComponentCellNodes(IMapper<Node, bool> hasChildCompoCell)
      {
        foreach (var cell in childCells)
        {
          foreach (var n in cell.Nodes)
          {
            hasChildCompoCell[n] = true;
          }
        }
      }

      public void ComputeMaxMinAndSize(IMapper<Node, int> ranks, IMapper<Node, GroupedComponentCell> groupCells)
      {
        var hasChildCompoCell = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
        MarkComponentCellNodes(hasChildCompoCell);
        ComputeLayerRange(ranks, groupCells);

        ComputeChildSizes(ranks, hasChildCompoCell, groupCells);
        if (childCells.Count > 0)
        {
          foreach (var cell in childCells)
          {
            int bestConfig = 0;
            double best = 0;
            // There is one more candidate position than the current layer span, allowing a cell to
            // extend one layer past the group.
            for (int i = 0, len = minLayer + 2 - maxLayer; i < len; i++)
            {
              var currentSize = CalculateCurrentSize(cell, i);
              if (currentSize == null) break;

              // The first position where the cell fits inside the current box without growing it
              // wins immediately.
              if (currentSize.Value.Height <= nodeWidthSum &&
                  currentSize.Value.Width <= nodeHeightSum)
              {
                bestConfig = i;
                break;
              }

              var curRatio = currentSize.Value.Width / currentSize.Value.Height;
              if (i == 0 || outer.IsBetter(curRatio, best))
              {
                bestConfig = i;
                best = curRatio;
              }
            }

            PlaceCell(cell, bestConfig, ranks);
          }

          // Placement changed the ranks of contained nodes, so the layer range is recomputed from
          // them.
          ComputeLayerRange(ranks, groupCells);
        }

        EnlargeGroupNodeSize();
      }

      private void EnlargeGroupNodeSize()
      {
        var insets = outer.GroupNodeInsets(node);
        // fit grouping box to node sizes.
        nodeHeightSum += insets.Left + insets.Right;
        nodeWidthSum += insets.Top + insets.Bottom;
        // childSizes contain the minimal node sizes, recompute them to prevent them ot overlap with the groupBox
        childSizes[0][0] += insets.Top;
        // The index minLayer - maxLayer is the last row, so top padding goes to the first layer
        // and bottom padding to the last.
        childSizes[minLayer - maxLayer][0] += insets.Bottom;
      }

      private void PlaceCell(ComponentCell cell, int layoutIndex, IMapper<Node, int> ranks)
      {
        var offset = minLayer - maxLayer;
        var size = cell.GetSize();
        for (int i = 0; i < size.Length; i++)
        {
          var rankIndex = i + layoutIndex;
          bool noExistingSize = childSizes[rankIndex][1] == 0;
          childSizes[rankIndex][1] += size[i][1] + (noExistingSize ? 0 : NODE_SPACING);
          nodeHeightSum = Math.Max(nodeHeightSum, childSizes[rankIndex][1]);

          var h = size[i][0] - childSizes[rankIndex][0];
          if (h > 0)
          {
            nodeWidthSum += h;
            childSizes[rankIndex][0] += h;
          }

          // If the cell extends past the last spanned layer, the group grows by one layer, and
          // that layer's gap is charged.
          if (rankIndex > offset)
          {
            nodeWidthSum += NODE_SPACING;
            minLayer++;
            offset++;
          }
        };

        var layers = cell.LayoutContext.Layers;
        for (int j = 0, c = layers.Count; j < c; j++)
        {
          foreach (var node in layers[j].Nodes)
          {
            // Ranks move to absolute positions starting at the group's first layer plus the chosen
            // offset.
            ranks[node] = maxLayer + layoutIndex + j;
          }
        }
      }

      private SizeD? CalculateCurrentSize(ComponentCell cell, int layoutIndex)
      {
        int offset = minLayer - maxLayer;

        double w = nodeWidthSum;
        double h = nodeHeightSum;

        var size = cell.GetSize();

        for (int i = 0; i < size.Length; i++)
        {
          int rankIndex = i + layoutIndex;

          // Returning null ends the search in the caller once a candidate would run past the row
          // capacity.
          if (rankIndex >= childSizes.Length)
            return null;

          var noExistingSize = childSizes[rankIndex][1] == 0;
          var newWidthElem = childSizes[rankIndex][1] + size[i][1] + (noExistingSize ? 0 : NODE_SPACING);

          h = Math.Max(h, newWidthElem);

          var widthDiff = size[i][0] - childSizes[rankIndex][0];
          if (widthDiff > 0)
          {
            w += widthDiff;
          }

          if (rankIndex > offset)
          {
            w += NODE_SPACING;
            offset++;
          }
        };

        // The size is returned with its fields swapped so that the caller's Width/Height test
        // matches the crossed columns.
        return new SizeD(h, w);
      }
    }

    #endregion

    #region Nested type: ComponentCell

    private sealed class ComponentCell
    {
      private double[][] layerDistancArrayOnRight;
      private HierarchicalLayoutContext localLayout;
      private readonly object id;
      private readonly YList<Node> nodes;
      private readonly AspectRatioComponentLayerAssigner outer;
      private bool needsCalc = true;

      public ComponentCell(AspectRatioComponentLayerAssigner outer, Node node, int id)
      {
        this.outer = outer;
        nodes = new YList<Node>(node);
        this.id = id;
      }

      public object Id
      {
        get { return id; }
      }

      public HierarchicalLayoutContext LayoutContext
      {
        get { return localLayout; }
        set
        {
          localLayout = value;
          needsCalc = true;
        }
      }

      public YList<Node> Nodes
      {
        get { return nodes; }
      }

      public void AddNode(Node node)
      {
        Nodes.Add(node);
      }

      public double SquaredDiagonal
      {
        get
        {
          double w = 0;
          double h = 0;
          // This call fills the cached array; a cell without a layout context gives a diagonal of
          // 0.
          GetSize();
          if (layerDistancArrayOnRight != null)
          {
            for (int i = 0, c = localLayout.Layers.Count; i < c; i++)
            {
              if (i > 0) w += NODE_SPACING;
              w += layerDistancArrayOnRight[i][0];
              h = Math.Max(h, layerDistancArrayOnRight[i][1]);
            }
          }
          return w * w + h * h;
        }
      }

      public double[][] GetSize()
      {
        if (localLayout == null)
        {
          return null;
        }
        // The cache is rebuilt only after a new LayoutContext is assigned. Changes made to the
        // layers afterwards are not seen.
        if (needsCalc)
        {
          layerDistancArrayOnRight = ArrayHelper.CreateJaggedArray<double>(localLayout.Layers.Count, 2);
          for (int i = 0; i < localLayout.Layers.Count; i++)
          {
            HierarchicalLayoutLayer layer = localLayout.Layers[i];
            double nodeHeightSum = 0;
            double nodeWidthSum = 0;
            for (var cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
            {
              Node node = cell.Info;
              nodeHeightSum = Math.Max(nodeHeightSum, outer.GetNodeHeight(node));
              nodeWidthSum += outer.GetNodeWidth(node);
            }
            layerDistancArrayOnRight[i][0] = nodeHeightSum;
            // A layer's width is the sum of its node widths plus one gap between each pair. For
            // example, widths 20 and 30 give 20 + 30 + 30 = 80.
            layerDistancArrayOnRight[i][1] = nodeWidthSum + ((layer.Nodes.Count - 1) * NODE_SPACING);
          }
          needsCalc = false;
        }
        return layerDistancArrayOnRight;
      }
    }

    #endregion

    #region Nested type: BestConfigurationCalculator

    private sealed class BestConfigurationCalculator
    {
      private readonly double[] layerWidths;
      private readonly double[] layerHeights;
      private double totalHeight;
      private double maxWidth;
      private int layerCount;
      private readonly AspectRatioComponentLayerAssigner outer;

      public BestConfigurationCalculator(AspectRatioComponentLayerAssigner outer)
      {
        this.outer = outer;
        // Sized by node count, since no merged layering can have more layers than there are nodes.
        layerWidths = new double[outer.graph.Nodes.Count];
        layerHeights = new double[outer.graph.Nodes.Count];
      }

      public void AddCell(ComponentCell cell, HierarchicalLayoutContext target)
      {
        var layers = cell.LayoutContext.Layers;
        if (layers.Count == 0)
        {
          return;
        }
        if (target.Layers.Count == 0)
        {
          AddLayers(layers, target, 0);
          return;
        }

        var size = cell.GetSize();
        double best = 0;
        int bestOffset = 0;
        // Offsets range up to the current layer count, so a cell may also start right after the
        // last layer.
        for (int offset = 0; offset <= target.Layers.Count; offset++)
        {
          var currentSize = CalculateSize(size, target, offset);
          // An offset that does not enlarge the bounding box is taken at once, since no other
          // offset can beat it.
          if (currentSize.Width == maxWidth && currentSize.Height == totalHeight)
          {
            bestOffset = offset;
            break;
          }

          var ratio = currentSize.Width / currentSize.Height;
          if (offset == 0 || outer.IsBetter(ratio, best))
          {
            bestOffset = offset;
            best = ratio;
          }
        }
        AddLayers(layers, target, bestOffset);
      }

      private SizeD CalculateSize(double[][] size, HierarchicalLayoutContext target, int offset)
      {
        double height = totalHeight;
        double width = maxWidth;
        int count = target.Layers.Count;
        for (int i = 0; i < size.Length; i++)
        {
          int layerIndex = i + offset;
          // Each layer appended beyond the current end adds one gap, except for the very first
          // layer.
          for (; count <= layerIndex; count++)
          {
            if (count > 0)
            {
              height += NODE_SPACING;
            }
          }

          // A layer counts as empty only if both its width and height are zero, so no gap is added
          // before the first node.
          bool noExistingSize = layerHeights[layerIndex] == 0 && layerWidths[layerIndex] == 0;
          double newWidth = layerWidths[layerIndex] + size[i][1] + (noExistingSize ? 0 : NODE_SPACING);
          width = Math.Max(width, newWidth);

          double heightDiff = size[i][0] - layerHeights[layerIndex];
          if (heightDiff > 0)
          {
            height += heightDiff;
          }
        }
        return new SizeD(width, height);
      }

      private void AddLayers(IReadOnlyList<HierarchicalLayoutLayer> layers, HierarchicalLayoutContext target, int offset)
      {
        for (int i = 0; i < layers.Count; i++)
        {
          HierarchicalLayoutLayer layer = layers[i];
          int layerIndex = i + offset;
          while (target.Layers.Count <= layerIndex)
          {
            target.InsertLayer(layer.Type, target.Layers.Count);
            // Layer gaps are charged only between layers, so n layers add n - 1 gaps.
            if (layerCount > 0)
            {
              totalHeight += NODE_SPACING;
            }
            layerCount++;
          }

          HierarchicalLayoutLayer targetLayer = target.Layers[layerIndex];
          double maxHeight = 0;
          for (var listCell = layer.Nodes.FirstCell; listCell != null; listCell = listCell.Next)
          {
            Node node = listCell.Info;
            maxHeight = Math.Max(maxHeight, outer.GetNodeHeight(node));
            if (targetLayer.Nodes.Count != 0)
            {
              layerWidths[layerIndex] += NODE_SPACING;
            }
            layerWidths[layerIndex] += outer.GetNodeWidth(node);
            targetLayer.Add(node);
          }

          double heightDiff = maxHeight - layerHeights[layerIndex];
          if (heightDiff > 0)
          {
            layerHeights[layerIndex] += heightDiff;
            totalHeight += heightDiff;
          }
          maxWidth = Math.Max(maxWidth, layerWidths[layerIndex]);
        }
      }
    }

    #endregion
  }
}
