/*
 * Runs the core of a layered graph layout on one LayoutGraph. DoLayout chooses the layer assigner
 * and sequencer for the run, Prepare and Dispose bracket the run, and DoActualLayout carries the
 * graph through a fixed order of stages: layering, sequencing within layers, port assignment,
 * coordinate assignment and publishing the results. The expected call order is DoLayout, then
 * DoActualLayout, then Finish, because the helpers read the hierarchicalLayout field that only
 * DoLayout sets and Finish clears. Each run builds its own set of support objects around one
 * HierarchicalLayoutContext, which holds the node contexts, the edge contexts and the layers. Data
 * registered on the graph context during a run is removed again in a finally block. Nodes and
 * edges with incremental hints, and edges that close cycles by critical priority, are hidden or
 * reversed for a while and put back later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Internal;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>
  /// The core used by the <see cref="HierarchicalLayout" />.
  /// It knows how to arrange the SubStages.
  /// </summary>
  public class HierarchicalLayoutCore
  {
    /// <summary>
    /// Marks the nodes that are handled incrementally while the layout runs.
    /// </summary>
    [NotNull]
    internal static readonly NodeDataKey<bool> IncrementalNodesDataKey = W3.LayoutDataKeys.CoreIncrementalNodesDataKey;

    /// <summary>
    /// Holds the same key object as W3.LayoutDataKeys.CoreColumnDescriptorDataKey, so data stored
    /// under either name is the same entry.
    /// </summary>
    [NotNull]
    internal static readonly NodeDataKey<LayoutGrid.Column> ColumnDataKey = W3.LayoutDataKeys.CoreColumnDescriptorDataKey;

    /// <summary>
    /// Holds the same key object as W3.LayoutDataKeys.GroupSize, so both names address one
    /// graph-wide value.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<SizeD> GroupSizeDataKey = W3.LayoutDataKeys.GroupSize;

    /// <summary>
    /// DoActualLayout registers the sequence constraint support of the current run under this key.
    /// The value is null when no node or edge carries a sequence constraint. The finally block of
    /// that run removes the entry again.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<W3.IHierarchicalConstraintSupport> SequenceConstraintSupportDataKey = W3.LayoutDataKeys.CoreConstraintSupportDataKey;

    /// <summary>
    /// DoActualLayout registers the GroupingSupport of the current run under this key, so code that
    /// only sees the graph context can reach it. The finally block removes the entry.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<GroupingSupport> GroupingSupportDataKey = W3.LayoutDataKeys.CoreGroupingSupportDataKey;

    /// <summary>
    /// Holds the GridSpacingInfo built from the layout's grid spacing, orientation and mirroring
    /// for one run. It is registered before label support is created and removed in the finally
    /// block.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<GridSpacingInfo> GridSpacingDataKey = W3.LayoutDataKeys.GridSpacing;

    /// <summary>
    /// Marks the edges that stay inside one group and span exactly three layers (see
    /// MarkRecursiveEdges). ReduceBendCount reads these marks to keep the bent shape of such edges.
    /// The data is added before the first ReduceBendCount call and removed after the second one.
    /// </summary>
    private static readonly EdgeDataKey<bool> RecursiveEdgesDataKey = W3.LayoutDataKeys.RecursiveEdges;

    internal static readonly string ReversedEdgeGroupPrefix = "HierarchicalLayout.REVERSED_EDGE_GROUP_PREFIX";

    /// <summary>
    /// Serves two purposes. As an algorithm property key it lets a caller override the default
    /// minimum distance of 5. As a graph context key it exposes that distance only while the
    /// drawing distance calculator initializes.
    /// </summary>
    internal static readonly ValueDataKey<double> MinimumDistanceDataKey = W3.LayoutDataKeys.MinimumDistance;

    /// <summary>
    /// Set by DoLayout and cleared by Finish. DoActualLayout and most private helpers dereference
    /// it, so they have to run between those two calls.
    /// </summary>
    private HierarchicalLayout hierarchicalLayout;
    /// <summary>
    /// Chosen anew by each DoLayout call. In from-sketch mode it is the fixed-elements assigner.
    /// Otherwise it is the from-scratch assigner, which may be wrapped in a
    /// ConstraintIncrementalLayerAssigner.
    /// </summary>
    private ILayerAssigner layerAssigner;
    /// <summary>
    /// Chosen anew by each DoLayout call: the fixed-elements sequencer in from-sketch mode,
    /// otherwise the from-scratch sequencer.
    /// </summary>
    private ISequencer sequencer;
    /// <summary>
    /// DoActualLayout resets this to null at the start of each run and creates it only when node
    /// aggregation data exists. PublishLayers and PublishSequences use it to give the nodes folded
    /// into an aggregate the same layer and sequence index as the aggregate itself.
    /// </summary>
    private NodeAggregation nodeAggregation;
    private IPortCandidateSelector portCandidateSelector;
    private bool stopAfterLayering;
    private bool stopAfterSequencing;
    /// <summary>
    /// Prepare sets this whenever it found no port candidate selector configured, whether or not it
    /// then created one. Dispose uses the flag to set the property back to null, so an instance
    /// created for one run does not carry over to the next.
    /// </summary>
    private bool createdPortCandidateSelector;
    /// <summary>
    /// Copied from the layout in DoLayout. It is null when no layout grid is configured, and the
    /// grid steps of the run check for that before they use it.
    /// </summary>
    internal LayoutGrid grid;
    /// <summary>
    /// When this is true and groups exist, LayerNodes replaces the edges at group nodes with helper
    /// edges between group descendants before layering, then restores the original edges
    /// afterwards.
    /// </summary>
    internal bool redirectGroupEdges = true;
    private IHierarchicalLayoutPortAssigner portAssigner = new HierarchicalLayoutPortAssigner();
    private IDrawingDistanceCalculator drawingDistanceCalculator = new DrawingDistanceCalculator();
    private readonly W3.LayerEdgeReverser edgeReverser = new W3.LayerEdgeReverser();
    /// <summary>
    /// The default from-scratch layering applies a WeightedLayerAssigner to each connected
    /// component through MultiComponentLayerAssigner.
    /// </summary>
    private ILayerAssigner fromScratchLayerAssigner = new MultiComponentLayerAssigner(new WeightedLayerAssigner(null));
    private ISequencer fromScratchSequencer = new DefaultSequencer();
    private ILayerAssigner fixedElementsLayerAssigner = new FromSketchLayerAssigner();
    private ISequencer fixedElementsSequencer = new FromSketchSequencer();
    private ICoordinateAssigner coordinateAssigner = new CoordinateAssigner();
    /// <summary>
    /// Tuning options keyed by arbitrary objects, usually strings. Setting a null value removes the
    /// key, so "set to null" and "never set" look the same to every reader in this class. The whole
    /// map is also passed to several support objects.
    /// </summary>
    private readonly HashMap<object, object> algorithmProperties = new HashMap<object, object>();

    public HierarchicalLayoutCore()
    {
    }

    /// <summary>Whether layer substructures may be formed; BFS layering turns them off.</summary>
    internal bool AllowLayerSubstructures { get; set; } = true;

    /// <summary>
    /// The instance responsible for choosing the actual node coordinates and edge paths.
    /// </summary>
    [NotNull]
    public ICoordinateAssigner CoordinateAssigner
    {
      get { return coordinateAssigner; }

      set
      {
        // The check runs before the assignment, so a rejected null leaves the previously set
        // assigner in place.
        if (value == null)
        {
          throw new ArgumentException("CoordinateAssigner must not be null");
        }

        coordinateAssigner = value;
      }
    }


    /// <summary>
    /// The instance responsible for choosing the actual layer assignment.
    /// </summary>
    /// <remarks>
    /// This instance is only used for initially layouting (layout from scratch).
    /// </remarks>
    [NotNull]
    public ILayerAssigner FromScratchLayerAssigner
    {
      get { return fromScratchLayerAssigner; }

      set
      {
        // Null is rejected because DoLayout hands this assigner straight to layering whenever the
        // layout is not in from-sketch mode.
        if (value == null)
        {
          throw new ArgumentNullException("value", "From Scratch Layer Assigner must not be null");
        }

        fromScratchLayerAssigner = value;
      }
    }

    /// <summary>
    /// The instance responsible for choosing the actual sequence coordinates.
    /// This instance is only used for initially layouting (layout from scratch).
    /// </summary>
    [NotNull]
    public ISequencer FromScratchSequencer
    {
      get { return fromScratchSequencer; }

      set
      {
        if (value == null)
        {
          throw new ArgumentNullException("value", "From Scratch Sequencer must not be null");
        }

        fromScratchSequencer = value;
      }
    }

    /// <summary>
    /// The instance responsible for the layer assignment that respects fixed elements.
    /// This instance is only used for incremental layouting (from sketch).
    /// </summary>
    [NotNull]
    public ILayerAssigner FixedElementsLayerAssigner
    {
      get { return fixedElementsLayerAssigner; }

      set
      {
        // This assigner is used unwrapped in from-sketch mode, so it must be present before
        // DoLayout runs.
        if (value == null)
        {
          throw new ArgumentNullException("value", "Fixed Elements Layer Assigner must not be null");
        }

        fixedElementsLayerAssigner = value;
      }
    }

    /// <summary>
    /// The instance responsible for the sequencing that respects fixed elements.
    /// This instance is only used for incremental layouting (from sketch).
    /// </summary>
    [NotNull]
    public ISequencer FixedElementsSequencer
    {
      get { return fixedElementsSequencer; }

      set
      {
        if (value == null)
        {
          throw new ArgumentNullException("value", "Fixed Elements Sequencer must not be null");
        }

        fixedElementsSequencer = value;
      }
    }

    /// <summary>
    /// The instance that will assign the ports of all edges.
    /// </summary>
    [NotNull]
    public IHierarchicalLayoutPortAssigner PortAssigner
    {
      get { return portAssigner; }

      set
      {
        // DoActualLayout calls AssignPorts on this instance without a null check, which is why
        // null is refused here.
        if (value == null)
        {
          throw new ArgumentNullException("value", "Port allocator must not be null!");
        }

        portAssigner = value;
      }
    }

    /// <summary>
    /// The instance that selects the port candidates.
    /// </summary>
    [CanBeNull]
    public IPortCandidateSelector PortCandidateSelector
    {
      get { return portCandidateSelector; }

      // Null is accepted. In that case Prepare may install a PortCandidateSelector for a single
      // run, and every later use in DoActualLayout checks for null.
      set { portCandidateSelector = value; }
    }

    /// <summary>
    /// The instance that will calculate drawing distances.
    /// </summary>
    [NotNull]
    public IDrawingDistanceCalculator DrawingDistanceCalculator
    {
      get { return drawingDistanceCalculator; }

      set
      {
        if (value == null)
        {
          throw new ArgumentNullException("value", "DrawingDistanceCalculator must not be null");
        }

        drawingDistanceCalculator = value;
      }
    }

    /// <summary>
    /// Gets a property of this algorithm object.
    /// </summary>
    /// <remarks>
    /// The properties are used for fine-tuning settings that are not available in the high-level API.</remarks>
    [CanBeNull]
    public object GetAlgorithmProperty([CanBeNull] object key)
    {
      // Callers in this class treat a null result as "not set" and fall back to their own
      // defaults. Many of them also test the runtime type, so a value of the wrong type is treated
      // like an absent one.
      return algorithmProperties[key];
    }

    /// <summary>
    /// Sets a property of this algorithm object.
    /// </summary>
    /// <remarks>
    /// The properties are used for fine-tuning settings that are not available in the high-level API.</remarks>
    public void SetAlgorithmProperty([NotNull] object key, [CanBeNull] object propertyValue)
    {
      // A null value deletes the entry instead of storing null, which keeps the map free of keys
      // that only hold null.
      if (propertyValue == null)
      {
        algorithmProperties.Remove(key);
        return;
      }

      algorithmProperties[key] = propertyValue;
    }

    /// <summary>
    /// Gets or sets whether or not to stop performing operations after the
    /// evaluation of the desired global layering.
    /// </summary>
    public bool StopAfterLayering
    {
      get { return stopAfterLayering; }
      set { stopAfterLayering = value; }
    }

    /// <summary>
    /// Gets or sets whether or not to stop performing operations after the
    /// evaluation of the desired node sequence.
    /// </summary>
    public bool StopAfterSequencing
    {
      get { return stopAfterSequencing; }
      set { stopAfterSequencing = value; }
    }

    /// <summary>
    /// Prepares the core for a layout run and chooses the layer assigner and sequencer to use.
    /// </summary>
    internal void DoLayout([NotNull] LayoutGraph graph, HierarchicalLayout hierarchical)
    {
      hierarchicalLayout = hierarchical;
      grid = hierarchical.layoutGrid;
      // Prepare runs before the assigner pair is picked. It may install a port candidate selector
      // and, with automatic edge grouping, push a data layer that hides user edge group ids.
      Prepare(graph, hierarchical);
      if (hierarchical.FromSketchMode)
      {
        layerAssigner = FixedElementsLayerAssigner;
        sequencer = FixedElementsSequencer;
      }
      else
      {
        ILayerAssigner assigner = FromScratchLayerAssigner;
        // Any layout grid feature or layer ordering constraint needs a constraint-aware layerer.
        // So does mixed or non-positive edge directedness.
        var containsGridRelevantConstraints = LayoutGrid.IsLayoutGridFeatureUsed(graph, grid)
                                              || graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey) != null;
        var multipleDirectedEdges = ContainsMultipleDirectedEdges(graph);
        // The wrapping is skipped when the configured assigner already is a
        // ConstraintIncrementalLayerAssigner, which avoids nesting one inside another. Same-layer
        // edges are allowed only when directedness is mixed. For example, edges with directedness
        // 1 and 0 produce a wrapper that may place both ends of the undirected edge in one layer.
        if ((containsGridRelevantConstraints || multipleDirectedEdges)
            && !(assigner is ConstraintIncrementalLayerAssigner))
        {
          layerAssigner =
            new ConstraintIncrementalLayerAssigner(assigner) {AllowSameLayerEdges = multipleDirectedEdges};
        }
        else
        {
          layerAssigner = assigner;
        }
        // The from-scratch sequencer is stored unwrapped here. DoActualLayout may still wrap a
        // DefaultSequencer for leaf bundling and isolated nodes.
        sequencer = FromScratchSequencer;
      }
    }

    /// <summary>
    /// Prepare the current instance for performing the actual layout algorithm core on the specified graph.
    /// </summary>
    protected virtual void Prepare([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayout hierarchical)
    {
      // Nothing is installed when a selector was configured. Otherwise one is created only when
      // some port candidates are registered or integrated edge labels depend on the source or
      // target side.
      if (this.PortCandidateSelector == null)
      {
        createdPortCandidateSelector = true;
        if (graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey) != null
           || graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey) != null
           || graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey) != null
           || IsFlowRelevant(graph))
        {
          this.PortCandidateSelector = new PortCandidateSelector();
        }
      }

      // With automatic edge grouping, the user's source and target group ids are hidden and a new
      // data layer is pushed for the grouping computed during the run. Dispose pops that layer
      // under the same condition, so the push and the pop stay paired.
      if (hierarchical.AutomaticEdgeGrouping)
      {
        graph.Context.HideItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
        graph.Context.HideItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
        graph.Context.PushLayer(null);
      }
    }

    /// <summary>
    /// Prepare the <see cref="HierarchicalLayoutCore" /> instance for future operation.
    /// </summary>
    internal void Finish([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayout hierarchical)
    {
      // Dispose runs first because it still needs the layout argument, and only then is the stored
      // layout reference cleared.
      Dispose(graph, hierarchical);
      hierarchicalLayout = null;
    }

    /// <summary>
    /// Prepare the current <see cref="HierarchicalLayoutCore" /> instance for future operation.
    /// </summary>
    protected virtual void Dispose([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayout hierarchical)
    {
      // Only a selector slot that Prepare found empty is reset to null. A selector set by the
      // caller stays.
      if (createdPortCandidateSelector)
      {
        this.PortCandidateSelector = null;
      }

      if (hierarchical.AutomaticEdgeGrouping)
      {
        graph.Context.PopLayer();
      }
    }

    /// <summary>
    /// DoActualLayout uses this assigner to re-layer the graph after layer-incremental nodes were
    /// hidden and reinserted, and also passes it into recursive group layering.
    /// </summary>
    [NotNull]
    protected virtual ILayerAssigner CreateIncrementalLayerAssigner()
    {
      return new ConstraintIncrementalLayerAssigner(new TopologicalLayerAssigner());
    }

    /// <summary>
    /// Builds the sequencer for the second sequencing pass, which runs only when
    /// RequiresSubgraphSequencing is true. When the from-scratch sequencer is a DefaultSequencer,
    /// its Transposition value is handed over, and all algorithm properties are passed in as well.
    /// </summary>
    [NotNull]
    protected virtual ISequencer CreateSubgraphLayerSequencer()
    {
      var result = new CrossingMinimizingSequencer();
      var defaultSequencer = FromScratchSequencer as DefaultSequencer;
      if (defaultSequencer != null)
      {
        result.t7VV(defaultSequencer.Transposition);
      }

      result.W7Vm(algorithmProperties);
      return result;
    }

    /// <summary>
    /// Creates a normal context for every node and every edge. Edges are reached through the
    /// out-edge lists of their source nodes, and each edge has exactly one source, so each edge
    /// gets exactly one context.
    /// </summary>
    protected virtual void CreateItemData([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
    {
      var itemFactory = layoutContext.ItemFactory;
      foreach (var node in graph.Nodes)
      {
        itemFactory.CreateNormalNodeContext(node);
        for (var outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
        {
          itemFactory.CreateNormalEdgeContext(outEdge);
        }
      }
    }

    /// <summary>
    /// Writes a layer index for each node into the result mapper. Layers of type SourceGroupNodes
    /// and TargetGroupNodes are not counted, so the published indices have no gaps. For example,
    /// the layers [regular, source group nodes, regular] publish 0 and 1.
    /// </summary>
    protected virtual void PublishLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
    {
      // GraphItemDataProviders that should contain layers assigned to nodes by this stage
      IMapper<Node, int?> layerDP = graph.Context.GetItemData<int?>(HierarchicalLayout.LayerIndexResultDataKey);

      // When no result mapper is registered, nothing is written at all.
      if (layerDP != null)
      {
        var layerCount = 0;
        foreach (var layer in layoutContext.Layers)
        {
          if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes &&
              layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes)
          {
            for (var cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
            {
              var node = cell.Info;
              //Mark all nodes aggregated by this node as in the same layer as the node
              var aggregatedNodes = nodeAggregation?.GetAggregatedNodes(node);

              if (aggregatedNodes != null)
              {
                foreach (var subnode in aggregatedNodes)
                {
                  layerDP[subnode] = layerCount;
                }
              }

              // Aggregated sub-nodes are written before the aggregate node itself, and all of them
              // get the same layer index.
              layerDP[node] = layerCount;
            }
            layerCount++;
          }
        }
      }
    }

    /// <summary>
    /// Writes, for each node, its position in its layer into the result mapper. The counter
    /// restarts at 0 in every counted layer and grows only for Regular nodes, so dummy nodes take
    /// no index. For example, the layer [A, bend, B] publishes A = 0 and B = 1.
    /// </summary>
    protected virtual void PublishSequences([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
    {
      // GraphItemDataProviders that should contain sequence indices assigned to nodes by this stage
      IMapper<Node, int?> sequenceDP = graph.Context.GetItemData<int?>(HierarchicalLayout.SequenceIndexResultDataKey);

      if (sequenceDP != null)
      {
        foreach (var layer in layoutContext.Layers)
        {
          if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes &&
              layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes)
          {
            int sequence = 0;
            for (var cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
            {
              var node = cell.Info;
              // Non-regular nodes are neither published nor counted, so the regular nodes keep
              // consecutive indices.
              if (layoutContext.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular)
              {
                //Mark all nodes aggregated by this node as in the same sequence as the node
                var aggregatedNodes = nodeAggregation?.GetAggregatedNodes(node);

                if (aggregatedNodes != null)
                {
                  foreach (var subnode in aggregatedNodes)
                  {
                    sequenceDP[subnode] = sequence;
                  }
                }

                sequenceDP[node] = sequence;
                sequence++;
              }
            }
          }
        }
      }
    }


    /// <summary>
    /// Reduce those bends that are unnecessary because the nodes are already well aligned.
    /// </summary>
    protected virtual void ReduceBendCount([NotNull] LayoutGraph graph)
    {
      // The threshold is the tolerance in coordinate units for treating a bend as lying on a
      // straight line. Any IConvertible value is accepted and parsed with the invariant culture.
      // Without the property the tolerance is 0.1.
      var thresholdOption =
        GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.bendReductionThreshold") as IConvertible;
      double numericThreshold = thresholdOption != null ? thresholdOption.ToDouble(CultureInfo.InvariantCulture) : 0.1;

      // This may be null. In that case non-self-loop edges get no spike protection and are only
      // simplified by the collinearity test.
      var recursiveEdges = graph.Context.GetItemData<bool>(RecursiveEdgesDataKey);

      foreach (var edge in graph.Edges)
      {
        // Edges without bends are skipped. With at least one bend the path holds at least three
        // points, which makes the reads of path[0] and path[1] below valid.
        if (edge.Bends.Count <= 0)
        {
          continue;
        }
        // Collects the bends to keep, in path order. The path's first and last points are ports
        // and are never added here.
        var points = new List<PointD>(edge.Bends.Count);
        var path = LayoutGraphHelper.GetPath(edge);
        // The window slides along the path. prevPrev is the last point that was kept, not the last
        // point visited, because it only moves when a bend is kept. Each candidate bend is
        // therefore tested against the last kept anchor, so a run of nearly collinear bends is
        // removed as a whole.
        double prevPrevX = path[0].X;
        double prevPrevY = path[0].Y;
        double prevX = path[1].X;
        double prevY = path[1].Y;
        var pointPrev = path[1];
        for (var i = 2; i < path.Count; i++)
        {
          var pointCurr = path[i];
          double currX = pointCurr.X;
          double currY = pointCurr.Y;

          bool isSpike = false;
          // For a self-loop, a bend whose two neighbours both lie on the same side of it, beyond
          // the threshold on either axis, is a turning point of the loop and is kept.
          if (edge.SelfLoop)
          {
            //Always keep the bent shape of a self-loop
            isSpike = (currY > prevY + numericThreshold && prevPrevY > prevY + numericThreshold)
                      || (currY < prevY - numericThreshold && prevPrevY < prevY - numericThreshold)
                      || (currX > prevX + numericThreshold && prevPrevX > prevX + numericThreshold)
                      || (currX < prevX - numericThreshold && prevPrevX < prevX - numericThreshold);
          }
          else if (recursiveEdges != null && recursiveEdges[edge])
          {
            //Always keep the bent shape of a directed recursive edge
            isSpike = (currX > prevX + numericThreshold && prevPrevX > prevX + numericThreshold)
                      || (currX < prevX - numericThreshold && prevPrevX < prevX - numericThreshold);
          }

          // A spike becomes the new anchor, so the following bends are measured from it.
          if (isSpike)
          {
            points.Add(pointPrev);
            prevPrevX = prevX;
            prevPrevY = prevY;
          }
          else if (!IsAxisParallelReversal(currX, currY, prevX, prevY, prevPrevX, prevPrevY))
          {
            // The interpolation runs along the axis with the larger extent. Example: anchor (0,0),
            // candidate (4,50), next (10,100). Since 100 > 10, x is interpolated at y = 50:
            // (0-10)*(50-100)/(0-100)+10 = 5. The deviation |5-4| = 1 is above 0.1, so the bend is
            // kept.
            bool horizontal = Math.Abs(prevPrevY - currY) > Math.Abs(prevPrevX - currX);
            double projected =
              horizontal
              ? (prevPrevX - currX)*(prevY - currY)/(prevPrevY - currY) + currX
              : (prevPrevY - currY)*(prevX - currX)/(prevPrevX - currX) + currY;
            double deviation =
              horizontal ? Math.Abs(projected - prevX) : Math.Abs(projected - prevY);

            if (deviation > numericThreshold)
            {
              //bend is not in a straight-line, keep it because the node is not well aligned
              points.Add(pointPrev);
              prevPrevX = prevX;
              prevPrevY = prevY;
            }
          }

          // The candidate always advances to the current point, whether or not the previous bend
          // was kept.
          pointPrev = pointCurr;
          prevX = currX;
          prevY = currY;
        }

        //Exchange the points...
        if (points.Count < edge.Bends.Count)
        {
          edge.ClearBends();
          foreach (var point in points)
          {
            edge.AddBend(point.X, point.Y, null, RelativePosition.After);
          }
        }
      }
    }

    /// <summary>
    /// Returns true if both segments at the bend (bendX, bendY) are parallel to the same axis
    /// and the path turns back at the bend.
    /// </summary>
    private static bool IsAxisParallelReversal(double currX, double currY, double bendX, double bendY, double prevX, double prevY)
    {
      // The 0.5 tolerance decides whether a segment counts as vertical or horizontal. Example:
      // next (0,10), bend (0,0), previous (0,20). Both segments are vertical and the bend lies
      // below both neighbours, so the comparison bendY > currY == bendY > prevY gives false ==
      // false, which is true: the path turns back.
      bool isXConst1 = Math.Abs(bendY - currY) > 0.5 && Math.Abs(bendX - currX) < 0.5;
      bool isXConst2 = Math.Abs(prevY - bendY) > 0.5 && Math.Abs(prevX - bendX) < 0.5;
      if (isXConst1 && isXConst2)
      {
        return bendY > currY == bendY > prevY;
      }

      bool isYConst1 = Math.Abs(bendY - currY) < 0.5 && Math.Abs(bendX - currX) > 0.5;
      bool isYConst2 = Math.Abs(prevY - bendY) < 0.5 && Math.Abs(prevX - bendX) > 0.5;
      return isYConst1 && isYConst2 && bendX > currX == bendX > prevX;
    }

    /// <summary>
    /// Removes edges from the given graph until it is acyclic, preferring edges with low critical priority.
    /// Afterwards, removed edges that don't close a cycle are reinserted.
    /// </summary>
    /// <param name="graph">The graph to break the cycles in</param>
    /// <returns>The edges that remain removed from the graph.</returns>
    private static YList<Edge> RemoveMinimumNumberOfCycleEdges([NotNull] LayoutGraph graph)
    {
      // The method runs on a graph copy (see DoActualLayout) and removes edges from that copy. A
      // graph that is already acyclic returns an empty list at once.
      if (LayoutGraphAlgorithms.IsAcyclic(graph))
      {
        return new YList<Edge>();
      }

      // The priorities are copied into a private mapper so that the normalization below can change
      // them without touching the caller's data. The graph mapper is expected to exist, which
      // IsCritical checks before this method is reached.
      var graphPriorities = graph.Context.GetItemData<double>(HierarchicalLayout.CriticalEdgePriorityDataKey);
      var priorities = Mappers.CreateMapper<Edge, double>();
      foreach (var edge in graph.Edges)
      {
        priorities[edge] = graphPriorities[edge];
      }

      var removed = new YList<Edge>();
      YList<Edge> cycleEdges;
      while ((cycleEdges = FeedbackEdgeSet.FindCycle(graph, true)).Count != 0)
      {
        // A cycle made of one edge is a self-loop and is removed directly, whatever its priority.
        if (cycleEdges.Count == 1)
        {
          var edge = cycleEdges.First;
          removed.Add(edge);
          graph.Remove(edge);
        }
        else
        {
          // Each cycle is charged its smallest priority. Every edge that reaches zero is removed,
          // and the others keep only their residual priority for later cycles. Example: a cycle
          // with priorities 3, 1, 1 removes both edges of priority 1 and leaves the third edge
          // with 2.
          double minPriority = double.MaxValue;
          foreach (var edge in cycleEdges)
          {
            double priority = priorities[edge];
            if (priority < minPriority)
            {
              minPriority = priority;
            }
          }

          foreach (var edge in cycleEdges)
          {
            var normalized = priorities[edge] - minPriority;
            priorities[edge] = normalized;
            if (normalized == 0d)
            {
              removed.Add(edge);
              graph.Remove(edge);
            }
          }
        }
      }

      // reinsert edges that don't create a cycle, starting with the highest priority
      removed.Sort((o1, o2) => -IEnumerableExtensions.Compare(graphPriorities[o1], graphPriorities[o2]));
      var cursor = removed.GetCursor();
      while (cursor.Ok)
      {
        var edge = cursor.Current;
        graph.Reinsert(edge);
        if (!LayoutGraphAlgorithms.IsAcyclic(graph))
        {
          graph.Remove(edge);
        }
        else
        {
          removed.RemoveAt(cursor);
        }
        cursor.Next();
      }

      return removed;
    }

    /// <summary>
    /// Returns true as soon as one edge has a priority above zero. A missing priority mapper means
    /// that no edge is critical.
    /// </summary>
    private static bool IsCritical([NotNull] LayoutGraph graph)
    {
      var graphPriorities = graph.Context.GetItemData<double>(HierarchicalLayout.CriticalEdgePriorityDataKey);
      if (graphPriorities == null)
      {
        return false;
      }

      foreach (var edge in graph.Edges)
      {
        if (graphPriorities[edge] > 0d)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A missing directedness value counts as 1.0. The method returns true when an edge is
    /// undirected or reversed (at most 0), or when directedness differs from the first edge.
    /// Examples: [1, 1, -1] gives true, [0.5, 0.5] gives false, and a first value of 0 gives true
    /// at once.
    /// </summary>
    internal static bool ContainsMultipleDirectedEdges([NotNull] LayoutGraph graph)
    {
      var edgeDirectedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
      if (edgeDirectedness == null || graph.Edges.Count == 0)
      {
        return false;
      }

      double firstDirectedness = edgeDirectedness[graph.Edges.First] ?? 1.0;

      foreach (var edge in graph.Edges)
      {
        var directedness = edgeDirectedness[edge] ?? 1.0;
        if (directedness <= 0 || directedness != firstDirectedness)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true only for integrated edge label placement, and only when at least one label
    /// prefers a placement that depends on the source or target side. Such labels are the reason
    /// Prepare installs a port candidate selector.
    /// </summary>
    private bool IsFlowRelevant(LayoutGraph graph)
    {
      var edgeLabelInfos = graph.Context.GetItemData<EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
      if (edgeLabelInfos == null ||
         hierarchicalLayout.EdgeLabelPlacement != EdgeLabelPlacement.Integrated)
      {
        return false;
      }

      foreach (var edge in graph.Edges)
      {
        var infos = edgeLabelInfos[edge];
        if (infos != null)
        {
          foreach (var info in infos)
          {
            EdgeLabelPreferredPlacement placement = info.pQF;
            if (placement.IsSourceDependent() || placement.IsTargetDependent())
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    #region Run main algorithm

    /// <summary>
    /// This method performs the hierarchic layout.
    /// </summary>
    internal void DoActualLayout([NotNull] LayoutGraph graph)
    {
      // A null or empty graph returns before any data is registered, so nothing needs to be
      // cleaned up.
      if (graph == null || graph.IsEmpty)
      {
        return;
      }

      // The start time is the base for every later time budget. Each stage gets a share of what is
      // left of StopDuration.
      DateTime startTime = Clock.Now();
      LayoutOrientation orientation = hierarchicalLayout.LayoutOrientation;
      // Without an OrientationStage, bottom-to-top mirroring is assumed. CreateSelfLoopRouter uses
      // the same default.
      MirroredOrientations mirroredOrientations = hierarchicalLayout.LayoutStages.Get<OrientationStage>()?.MirroredOrientations
                                                  ?? MirroredOrientations.BottomToTop;
      bool fromSketch = hierarchicalLayout.FromSketchMode;

      // The orientation transform is undone in the finally block, so the graph goes back to its
      // original orientation even when a stage throws.
      var orientationTransformer = new Demo.jalsaTro.Layout.Hierarchical.OrientationHelper();
      orientationTransformer.Setup(graph, orientation, mirroredOrientations);

      var edgeContexts = graph.CreateEdgeDataMap<HierarchicalLayoutEdgeContext>();
      var nodeContexts = graph.CreateNodeDataMap<HierarchicalLayoutNodeContext>();
      // The layer list starts as null. The layer assigner fills it in during layering.
      var layoutContext = new HierarchicalLayoutContext(nodeContexts, edgeContexts, (YList<HierarchicalLayoutLayer>) null);

      var nodeLayoutManager = new NodeLayoutManager(graph, layoutContext);
      // Node layout initialization applies only to the default distance calculator type.
      var defaultDistanceCalculator = drawingDistanceCalculator as DrawingDistanceCalculator;
      if (defaultDistanceCalculator != null)
      {
        nodeLayoutManager.Initialize(defaultDistanceCalculator);
      }

      DelegatingMapper<Node, IncrementalNodeHint> nodeHints = null;
      DelegatingMapper<Edge, IncrementalEdgeHint> edgeHints = null;
      var originalNodeHints = graph.Context.GetItemData<IncrementalNodeHint>(HierarchicalLayout.IncrementalNodeHintsDataKey);
      var originalEdgeHints = graph.Context.GetItemData<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey);

      // When the caller provides hints, the mappers are requested with true so that they can be
      // written during the run. They are restored in the finally block.
      if (originalNodeHints != null || originalEdgeHints != null)
      {
        nodeHints = graph.Context.GetItemMapper<IncrementalNodeHint>(HierarchicalLayout.IncrementalNodeHintsDataKey, true);
        // With this property, nodes hinted to be layered incrementally are only treated as
        // sequence-incremental. They keep the layer the main layering gives them and are hidden
        // only during sequencing.
        if (true.Equals(GetAlgorithmProperty("HierarchicLayouter.replaceLayerHints")) && originalNodeHints != null)
        {
          //replace layer hints with sequence hints
          foreach (var node in graph.Nodes.Where(node => originalNodeHints[node] == IncrementalNodeHint.LayerIncrementally))
          {
            nodeHints[node] = IncrementalNodeHint.SequenceIncrementally;
          }
        }

        edgeHints = graph.Context.GetItemMapper<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey, true);
      }
      else
      {
        // Without user hints, hint mappers are still created for alternative group bounds, and in
        // from-sketch mode for grid components or tabular group ordering. This makes nodeHints and
        // edgeHints non-null, so the incremental hiding steps further down run.
        var alternativeGroupBounds = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
        if (ContainsAlternativeBounds(graph, alternativeGroupBounds) || fromSketch && (ContainsGridComponents(graph) || ContainsTabularGroupOrdering(graph)))
        {
          nodeHints = graph.Context.GetItemMapper<IncrementalNodeHint>(HierarchicalLayout.IncrementalNodeHintsDataKey, true);
          edgeHints = graph.Context.GetItemMapper<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey, true);
        }
      }

      var layerHintsHelper = new LayerAssignerHintsHelper(layerAssigner);
      layerHintsHelper.Initialize(graph, nodeHints);

      var gridSupport = new LayoutGridHandler();
      var columns = gridSupport.RetrieveCellColumns(graph);
      nodeLayoutManager.SetGridSupport(gridSupport);

      var edgeLabelInfos = graph.Context.GetItemMapper<EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey, false);

      var edgeSegmentSupport = new EdgeSegmentSupport(graph);
      edgeSegmentSupport.Prepare();

      var groupSupport = new IncrementalGroupSupport(graph);
      groupSupport.Initialize(graph);
      groupSupport.SetHints(nodeHints, edgeHints, layerHintsHelper);

      var edgeDescriptors = graph.Context.GetItemData<HierarchicalLayoutEdgeDescriptor>(HierarchicalLayout.EdgeDescriptorDataKey);
      var nodeDescriptors = graph.Context.GetItemData<HierarchicalLayoutNodeDescriptor>(HierarchicalLayout.NodeDescriptorDataKey);

      // One ItemFactory shares all maps and descriptors of the run. It is stored on the context so
      // that CreateItemData and the helper-edge code reach it through layoutContext.
      var itemFactory = new ItemFactory(graph, layoutContext, edgeReverser, nodeContexts, edgeContexts, nodeDescriptors, edgeDescriptors, columns, nodeHints, edgeLabelInfos, nodeLayoutManager);
      layoutContext.ItemFactory = itemFactory;

      var incrementalLayerAssigner = CreateIncrementalLayerAssigner();

      CreateItemData(graph, layoutContext);

      // temporarily revert all edges that need to be reverted in order to break the cycles
      bool containsCriticalEdges = IsCritical(graph);
      YList<Edge> reversedEdges = null;
      if (containsCriticalEdges)
      {
        var copy = LayoutGraph.CreateCopy(graph, null, null, false);
        var edgesToReverse = RemoveMinimumNumberOfCycleEdges(copy);
        if (edgesToReverse.Count != 0)
        {
          var copyData = copy.Context.GraphCopyData;
          reversedEdges = new YList<Edge>();
          foreach (var edgeCopy in edgesToReverse)
          {
            var original = copyData.GetOriginalEdge(edgeCopy);
            if (!original.SelfLoop)
            {
              // Self-loops don't need to be reverted, they are always acyclic
              edgeReverser.ReverseEdge(graph, layoutContext, original);
              reversedEdges.Add(original);
            }
          }
        }
      }

      // These two node maps are registered for the run and are removed and disposed in the finally
      // block.
      var extensionBefore = graph.CreateNodeDataMap<double>();
      graph.Context.AddItemData<double>(NodeExtensionKeys.ExtensionBeforeDataKey, extensionBefore);
      var extensionAfter = graph.CreateNodeDataMap<double>();
      graph.Context.AddItemData<double>(NodeExtensionKeys.ExtensionAfterDataKey, extensionAfter);

      var gridSpacing = new GridSpacingInfo(hierarchicalLayout.GridSpacing, orientation, mirroredOrientations);
      graph.Context.AddData<GridSpacingInfo>(GridSpacingDataKey, gridSpacing);

      var nodeLabelSupport = new NodeLabelSupport();
      nodeLabelSupport.Prepare(graph);

      // The label support is attached to the graph here and detached in the finally block. The
      // node layout manager keeps a reference to it.
      var labelSupport = CreateLabelLayoutSupport(graph, nodeLabelSupport, gridSpacing, nodeLayoutManager, groupSupport);
      LabelLayoutSupport.Attach(labelSupport, graph);
      nodeLayoutManager.SetLabelSupport(labelSupport);

      var layeringSupport = new BusBundleHandler(graph, layoutContext, edgeReverser, fromSketch, layerAssigner);
      layeringSupport.init(layoutContext, nodeHints, edgeHints);
      LayerConstraintSupport.Prepare(graph, layoutContext);

      // The grouping support is shared by layering, group, item factory and coordinate support, so
      // it is created once and passed to each of them.
      var groupingSupport = CreateGroupingSupport(graph, layoutContext, columns);
      layeringSupport.setGraphIntegratorStateStorage(groupingSupport);
      groupSupport.SetGroupingSupport(groupingSupport);

      var edgeLabelSupport = new EdgeLabelSupport(groupingSupport, edgeLabelInfos);
      var selfLoopRouter = CreateSelfLoopRouter(gridSpacing, labelSupport);
      nodeLayoutManager.SetSelfLoopRouter(selfLoopRouter);
      var componentSupport = CreateGridComponentSupport(layoutContext, gridSpacing, labelSupport, edgeLabelSupport);
      var edgeGroupingSupport = new EdgeGroupingSupport();
      edgeGroupingSupport.SetGridSupport(gridSupport);
      var busSupport = new BusSupport();
      var nodeLabelSizeSupport = CreateNodeLabelSizeSupport(labelSupport);
      var coordinateSupport = CreateCoordinateSupport(componentSupport, groupingSupport, gridSpacing, nodeLayoutManager, groupSupport);
      var subgraphLayerSequencer = CreateSubgraphLayerSequencer();

      // The settings below are copied onto the assigner only when it is the default
      // CoordinateAssigner type. Any other implementation is used as configured.
      var activeCoordinateAssigner = coordinateAssigner ?? new CoordinateAssigner();
      bool straightenEdges = false;
      bool containsUniformPortGroups = false;
      var defaultCoordinateAssigner = activeCoordinateAssigner as CoordinateAssigner;
      if (defaultCoordinateAssigner != null)
      {
        // When edges are straightened, edge labels are not placed at ports (see
        // placeLabelsAtPorts).
        straightenEdges = defaultCoordinateAssigner.StraightenEdges;
        containsUniformPortGroups = ContainsUniformPortAssignmentGroups(graph, groupingSupport);
        defaultCoordinateAssigner.InternalLayoutOrientation = orientation;
        defaultCoordinateAssigner.InternalMirroredOrientations = mirroredOrientations;
        defaultCoordinateAssigner.MinimumLayerDistance = hierarchicalLayout.MinimumLayerDistance;
      }

      var distanceCalculator = this.DrawingDistanceCalculator;
      // The default minimum distance of 5 can be replaced through an algorithm property stored
      // under the data key object. Only a boxed double is accepted.
      double minimumDistance = 5d;
      if (GetAlgorithmProperty(MinimumDistanceDataKey) is double customDistance)
      {
        minimumDistance = customDistance;
      }

      var activePortAssigner = PortAssigner;
      var defaultPortAssigner = activePortAssigner as HierarchicalLayoutPortAssigner;
      if (defaultPortAssigner != null)
      {
        defaultPortAssigner.SetSelfLoopHandler(selfLoopRouter);
        defaultPortAssigner.SetGridSpacing(gridSpacing);
        defaultPortAssigner.orientation = orientation;
        defaultPortAssigner.mirroring = mirroredOrientations;
      }

      #region Find port candidates

      // The candidate selector's current settings are saved here and restored in the finally
      // block, so the overrides from algorithm properties last only for this run. The is-patterns
      // need the exact boxed type: for example, an int stored for the maximal duration does not
      // match long and is ignored.
      var activePortCandidateSelector = this.PortCandidateSelector;
      int originalCoolDownRounds = 0;
      int originalInnerRoundsMultiplier = 0;
      long originalMaximalDuration = 0L;
      var candidateSelector = activePortCandidateSelector as PortCandidateSelector;
      if (candidateSelector != null)
      {
        originalCoolDownRounds = candidateSelector.GetCoolDownRounds();
        originalInnerRoundsMultiplier = candidateSelector.GetInnerRoundsMultiplier();
        originalMaximalDuration = candidateSelector.GetMaximalDuration();

        if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.simulatedAnnealingCoolDownRounds") is int coolDownRounds)
        {
          candidateSelector.SetCoolDownRounds(coolDownRounds);
        }

        if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.simulatedAnnealingInnerRoundsMultiplier") is int innerRounds)
        {
          candidateSelector.SetInnerRoundsMultiplier(innerRounds);
        }

        if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.maximalDurationOfOptimizeAfterSequencing") is long maximalDuration)
        {
          candidateSelector.SetMaximalDuration(maximalDuration);
        }

        if (defaultPortAssigner != null)
        {
          candidateSelector.SetBorderToPortGapRatio(defaultPortAssigner.DefaultBorderToPortGapRatio);
        }
      }

      #endregion

      // Replaces the caller's same-layer-edge data with a getter. An edge may share a layer only
      // when the layering allows same-layer edges, the original data does not forbid it, and the
      // edge has no source or target group id. The original data is put back in the finally block.
      var sourceEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
      var targetEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
      var originalSameLayerEdgeData = graph.Context.GetItemData<bool>(SameLayerEdgeKeys.SameLayerEdgeAllowedDataKey);
      var constraintLayerAssigner = layerAssigner as ConstraintIncrementalLayerAssigner;
      bool allowSameLayerEdges = constraintLayerAssigner == null || constraintLayerAssigner.AllowSameLayerEdges;
      graph.Context.AddItemData<bool>(SameLayerEdgeKeys.SameLayerEdgeAllowedDataKey, new DataGetter<Edge, bool>(edge =>
      {
        if (!allowSameLayerEdges)
        {
          return false;
        }
        if (originalSameLayerEdgeData != null && !originalSameLayerEdgeData[edge])
        {
          return false;
        }
        return (sourceEdgeGroupIds == null || sourceEdgeGroupIds[edge] == null)
               && (targetEdgeGroupIds == null || targetEdgeGroupIds[edge] == null);
      }), (DataSetter<Edge, bool>) null);

      var assistantNodeSupport = new AssistantNodeSupport(edgeReverser, groupingSupport, layoutContext, graph);
      itemFactory.SetCoordinateSupport(coordinateSupport);
      itemFactory.SetBusSupport(busSupport);
      itemFactory.SetSelfLoopRouter(selfLoopRouter);
      itemFactory.SetComponentSupport(componentSupport);
      itemFactory.SetStripeDescriptor(groupingSupport);

      object selfLoopLabelsOption = GetAlgorithmProperty("HierarchicLayouter.considerNodeLabelsForSelfloops");
      // Labels count for self-loops and drawing unless the property is set. A non-bool value also
      // turns them off, because only a null or a true bool passes.
      bool considerNodeLabelsForSelfLoops = selfLoopLabelsOption == null || selfLoopLabelsOption is bool selfLoopLabels && selfLoopLabels;
      object drawingLabelsOption = GetAlgorithmProperty("HierarchicLayouter.considerNodeLabelsForDrawing");
      bool considerNodeLabelsForDrawing = drawingLabelsOption == null || drawingLabelsOption is bool drawingLabels && drawingLabels;
      object routingLabelsOption = GetAlgorithmProperty("HierarchicLayouter.considerNodeLabelsForRouting");
      // Labels count for routing only when the property is a true bool. routingOnly then marks the
      // case where they count for routing but not for drawing.
      bool considerNodeLabelsForRouting = routingLabelsOption is bool routingLabels && routingLabels;
      bool considerNodeLabelsForRoutingOnly = considerNodeLabelsForRouting && !considerNodeLabelsForDrawing;

      bool automaticEdgeGrouping = hierarchicalLayout.AutomaticEdgeGrouping;
      bool containsBackLoopRouting = ContainsBackLoopRouting(graph);
      bool containsBackLoopSelfLoops = ContainsBackLoopRoutedSelfLoops(graph);
      bool placeLabelsAtPorts;
      // With straightened edges, labels at ports are off. Otherwise they are on unless the
      // property holds something other than true.
      if (straightenEdges)
      {
        placeLabelsAtPorts = false;
      }
      else
      {
        object allowLabelsOnPorts = GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.allowEdgeLabelsOnNodePorts");
        placeLabelsAtPorts = allowLabelsOnPorts == null || true.Equals(allowLabelsOnPorts);
      }

      object assistantHandlingOption = GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.specialAssistantNodeHandlingEnabled");
      bool assistantNodeHandling = assistantHandlingOption == null || true.Equals(assistantHandlingOption);
      bool keepLayeringForGroupsWithSwimlanes = true.Equals(GetAlgorithmProperty("HierarchicLayouter.keepLayeringForGroupsWithSwimlanes"));
      bool layeringOnly = StopAfterLayering;
      bool sequencingOnly = StopAfterSequencing;

      // Aggregation is set up only when aggregation data exists, which also leaves the field null
      // for runs without aggregation.
      var aggregationInfos = graph.Context.GetItemData<NodeAggregationInfo>(NodeAggregationKeys.AggregationDataKey);
      nodeAggregation = null;
      if (aggregationInfos != null)
      {
        nodeAggregation = new NodeAggregation();
        nodeAggregation.Initialize(graph, aggregationInfos);
      }

      var incrementalNodes = graph.CreateNodeDataMap<bool>();
      graph.Context.AddItemData<bool>(IncrementalNodesDataKey, incrementalNodes);
      graph.Context.AddData<GroupingSupport>(GroupingSupportDataKey, groupingSupport);
      var sequenceConstraintSupport = CreateSequenceConstraintSupport(graph, edgeGroupingSupport);
      graph.Context.AddData<W3.IHierarchicalConstraintSupport>(SequenceConstraintSupportDataKey, sequenceConstraintSupport);

      // Unless the caller asks to keep the original group sizes, group sizes are prepared from the
      // hints here and restored after layering.
      bool keepOriginalGroupSize = true.Equals(GetAlgorithmProperty("HierarchicLayouter.keepOriginalGroupSize"));
      if (!keepOriginalGroupSize && nodeHints != null)
      {
        groupingSupport.PrepareGroupSizes(nodeHints);
      }

      try
      {
        IMapper<Node, Node> parentOverrides = null;
        var originalGroupSizes = Mappers.CreateMapper<Node, SizeD?>();
        bool recursiveGroupLayering = IsRecursiveGroupLayering(hierarchicalLayout);

        // With compact component arrangement and recursive group layering, every group node is
        // shrunk to 1×1 for layering. The saved sizes are put back right after the recursive
        // layering.
        if (IsCompactComponentArrangement() && recursiveGroupLayering)
        {
          foreach (var node in graph.Nodes)
          {
            if (graph.IsGroupNode(node))
            {
              originalGroupSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
              node.Layout.SetSize(1d, 1d);
            }
          }
        }

        groupingSupport.CollectAlternativePathEdges(graph);
        if (!layeringOnly && assistantNodeHandling)
        {
          // Assistant nodes are prepared unless the run stops after layering. In from-sketch mode
          // this also needs hints.
          if (!fromSketch || nodeHints != null)
          {
            assistantNodeSupport.Prepare(graph, nodeHints);
          }
        }
        groupingSupport.HideGroups();

        selfLoopRouter.Initialize(graph);
        if (containsBackLoopSelfLoops)
        {
          selfLoopRouter.PrepareBackLoops(layoutContext, graph);
        }
        parentOverrides = groupSupport.CreateParentOverrides(recursiveGroupLayering);
        // Self-loops are hidden before layering and registered with the group support and the
        // router, which routes them after ports are assigned.
        selfLoopRouter.HideSelfLoops(graph, selfLoopRouter.GetSelfLoops(), layoutContext, true);
        layeringSupport.hideBusEdges();
        groupSupport.BeforeLayering();
        groupSupport.RegisterSelfLoops(selfLoopRouter.GetSelfLoops(), layoutContext);
        selfLoopRouter.RegisterSelfLoops(graph, selfLoopRouter.GetSelfLoops(), layoutContext, true);

        TimeSpan stopDuration = hierarchicalLayout.StopDuration;
        var abortController = graph.Context.LayoutAbortController;
        Action restoreLayeringDuration = null;
        if (stopDuration != TimeSpan.MaxValue)
        {
          // Layering gets 20% of the stop duration, restored after layering. For example, 10 s
          // gives a limit of 2000 ms.
          restoreLayeringDuration = abortController.registerStopTime(ScaleDuration(stopDuration, 0.2));
        }

        /* Assign layers to nodes */
        bool postProcessLayering = false;
        // Recursive layering only makes sense when groups exist. Otherwise the flat LayerNodes
        // path is used.
        if (recursiveGroupLayering && groupingSupport.HasGroups)
        {
          var hider = new LayoutGraphHider(graph);
          LayoutGraphGrouping grouping;
          if (LayoutGraphGrouping.IsGrouped(graph))
          {
            // The grouping is replaced so that parent overrides from the group support win over
            // the graph's own parents. The finally block restores it even when layering throws.
            grouping = LayoutGraphGrouping.ReplaceGrouping(graph, new Func<Node, bool>(graph.IsGroupNode),
              new Func<Node, Node>(node => parentOverrides?[node] ?? graph.GetParent(node)));
          }
          else
          {
            grouping = LayoutGraphGrouping.ReplaceGrouping(graph, null, null);
          }

          try
          {
            DelegatingMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = null;
            // With a grid, groups are briefly shown so that the grid grouping can be hidden
            // through cell descriptors. The same steps are undone after layering.
            if (grid != null)
            {
              groupingSupport.UnhideGroups();
              cellDescriptors = graph.Context.GetItemMapper<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, true);
              LayoutGridHandler.HideGrouping(graph, grid, hider, new DataMap<Node, LayoutGrid.CellDescriptor>(cellDescriptors));
              groupingSupport.HideGroups();
            }

            AssignLayersRecursively(graph, layoutContext, nodeHints, edgeHints, incrementalLayerAssigner, incrementalNodes, groupingSupport, layeringSupport);

            // An explicit bool property decides post-processing. Without one, post-processing runs
            // unless the assigner is from-sketch or fixed layer indices are given.
            object postProcessingOption = GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.useLayeringPostProcessing");
            if (postProcessingOption is bool usePostProcessing)
            {
              postProcessLayering = usePostProcessing;
            }
            else
            {
              postProcessLayering = !(layerAssigner is FromSketchLayerAssigner)
                                    && graph.Context.GetItemData<int>(GivenLayersAssigner.LayerIndexDataKey) == null;
            }

            if (IsCompactComponentArrangement())
            {
              groupingSupport.UnhideGroups();
              foreach (var node in graph.Nodes)
              {
                if (originalGroupSizes[node].HasValue)
                {
                  SizeD size = originalGroupSizes[node].Value;
                  node.Layout.SetSize(size.Width, size.Height);
                }
              }
              groupingSupport.HideGroups();
            }
            else if (hierarchicalLayout.GroupLayeringPolicy == GroupLayeringPolicy.RecursiveCompact)
            {
              LayoutGridHandler.AddDynamicEdges(graph, layoutContext, grid);
              var compactor = new GroupLayerCompactor();
              compactor.Compact(graph, grid, layoutContext);
            }

            if (grid != null)
            {
              groupingSupport.UnhideGroups();
              hider.UnhideAll();
              cellDescriptors.Restore();
              groupingSupport.HideGroups();
            }
          }
          finally
          {
            grouping.Restore();
          }
        }
        else
        {
          // Without recursive group layering, one flat pass assigns layers while the group nodes
          // stay hidden.
          LayerNodes(graph, nodeHints, edgeHints, layoutContext, incrementalLayerAssigner, incrementalNodes, groupingSupport);
        }

        groupSupport.AfterLayering(layoutContext);
        if (parentOverrides != null)
        {
          // Parent overrides are disposed after layering, because later stages use the real
          // grouping.
          graph.DisposeDataMap(parentOverrides);
        }
        layeringSupport.assignBusLayers(layoutContext);
        assistantNodeSupport.AfterLayering(graph, layoutContext);
        LayerConstraintSupport.Apply(graph, layoutContext);
        GridComponentSupport.Prepare(graph, layoutContext);
        // The layering time limit is lifted before the later layer steps run.
        restoreLayeringDuration?.Invoke();

        LayoutGridHandler.AddDynamicEdges(graph, layoutContext, grid);
        groupingSupport.UpdateGroupLayers(layoutContext);
        if (postProcessLayering)
        {
          PostProcessLayering(graph, layoutContext, groupingSupport, layeringSupport, fromSketch, nodeHints, grid);
        }
        gridSupport.InsertPseudoColumns(layoutContext);

        // Group layers are prepared only when neither grid features nor layer constraints are in
        // use, and the keepLayeringForGroupsWithSwimlanes property is off.
        if (!(LayoutGrid.IsLayoutGridFeatureUsed(graph, grid)
              || graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey) != null)
            && !keepLayeringForGroupsWithSwimlanes)
        {
          groupingSupport.PrepareLayers(layoutContext);
          groupingSupport.UpdateGroupLayers(layoutContext);
        }

        // Aggregates are expanded after layering, so the aggregated nodes receive the aggregate's
        // layer.
        nodeAggregation?.ExpandAggregates(graph, groupingSupport, layeringOnly);
        if (grid != null)
        {
          LayoutGridHandler.SetupLayerIndices(graph, layoutContext);
        }
        if (gridSupport.IsolateLayerIndicesNeeded() && defaultCoordinateAssigner != null)
        {
          defaultCoordinateAssigner.ApplyRowAlignment(graph, layoutContext);
        }
        // Group sizes prepared from hints before layering are restored here, under the same
        // condition.
        if (!keepOriginalGroupSize && nodeHints != null)
        {
          groupingSupport.RestoreGroupSizes();
        }

        selfLoopRouter.BeforeLayerProcessing(graph);
        edgeLabelSupport.Prepare(graph, layoutContext, layeringSupport);
        selfLoopRouter.AfterLayerProcessing(graph);

        var markedSourceEdges = Mappers.CreateMapper<Edge, bool>();
        var markedTargetEdges = Mappers.CreateMapper<Edge, bool>();
        // Segment analysis marks the edges whose source or target side needs special handling.
        // Grouping support reads those marks right away.
        edgeSegmentSupport.Analyze(layoutContext, groupingSupport, markedSourceEdges, markedTargetEdges);
        groupingSupport.MarkGroupEdges(layoutContext, markedSourceEdges, markedTargetEdges);
        groupingSupport.PrepareUniformPortAssignment(layoutContext, containsUniformPortGroups);
        nodeLayoutManager.Prepare();
        groupingSupport.RegisterGroups(layoutContext);
        edgeLabelSupport.InsertLabelNodes(graph, layoutContext);
        groupingSupport.InsertGroupConnectorLayers(layoutContext, false);
        if (containsBackLoopRouting)
        {
          W3.BackLoopPortAssignment.AssignBackLoopPorts(graph, layoutContext, hierarchicalLayout.DefaultEdgeDescriptor);
        }
        if (automaticEdgeGrouping)
        {
          EdgeGroupingHelper.GroupEdges(graph, layoutContext);
        }
        // Reversal comes after back-loop ports and automatic edge grouping have been assigned, and
        // before edges are split into dummy nodes.
        edgeReverser.ReverseEdges(graph, layoutContext);
        layeringSupport.dummify(layoutContext, edgeLabelInfos, edgeHints);
        edgeGroupingSupport.Prepare(graph, layoutContext, edgeLabelInfos, edgeHints, layeringSupport);
        groupingSupport.AssignEdgeGroups(layoutContext);
        edgeSegmentSupport.InsertBefore(layoutContext);
        // Port candidates are chosen after layering, between inserting the segment nodes before
        // and after, so that the choice sees the layer of each end.
        SelectPortCandidatesAfterLayering(activePortCandidateSelector, graph, layoutContext);
        edgeSegmentSupport.InsertAfter(layoutContext);
        LayerConstraintSupport.Finish(graph, layoutContext);
        groupingSupport.UpdateGroupLayers(layoutContext);
        coordinateSupport.Prepare(graph, layoutContext);
        groupingSupport.UpdateGroupStarts();
        groupingSupport.UpdateGroupEnds();
        // Group starts and ends are updated between two UpdateGroupLayers calls, because
        // coordinate preparation can change the layers.
        groupingSupport.UpdateGroupLayers(layoutContext);
        componentSupport.Initialize(graph);
        busSupport.Prepare(graph, layoutContext);
        groupingSupport.SetLayeringSupport(layeringSupport);
        groupingSupport.RebuildStructure(layoutContext);
        groupingSupport.CreateGroupBorderEdges(layoutContext);
        groupingSupport.PrepareSequenceConstraints(layoutContext);
        groupingSupport.ApplyGroupOrder(layoutContext);
        groupingSupport.RegisterSelfLoops(layoutContext, selfLoopRouter);

        /* Sequence nodes within their layers */
        int componentNodeCount;
        // The whole sequencing block is skipped when the run stops after layering, and
        // componentNodeCount is then 0.
        if (!layeringOnly)
        {
          DateTime sequencingStart = Clock.Now();
          TimeSpan sequencerDuration = GetStopDuration(sequencer);
          var sequencingScope = new RestoreTokenCore();
          // Sequencing gets the time left, capped by the sequencer's own stop duration, and then
          // 40% of that. Example: stop 10 s, elapsed 3 s, sequencer limit 5 s gives min(7, 5) = 5
          // s, so the limit is 2000 ms.
          TimeSpan remainingDuration = stopDuration - (sequencingStart - startTime);
          if (sequencerDuration != TimeSpan.MaxValue)
          {
            remainingDuration = remainingDuration < sequencerDuration ? remainingDuration : sequencerDuration;
          }
          if (stopDuration != TimeSpan.MaxValue)
          {
            sequencingScope.AddAction(abortController.registerStopTime(ScaleDuration(remainingDuration, 0.4)));
          }

          groupSupport.BeforeSequencing(graph, layoutContext);
          groupingSupport.RemoveSideProxyEdges(graph, layoutContext);

          HiddenElements hiddenElements = null;
          // Incremental elements are hidden only when edge hints exist. They are reinserted after
          // the main sequencing, before subgraph sequencing.
          if (edgeHints != null)
          {
            hiddenElements = HideIncrementalElements(graph, layoutContext, edgeHints, groupingSupport);
          }

          // The cast expects a bool or nothing, and a value of any other type throws here.
          // Crossing reduction for port groups also requires source or target port group ids.
          var reduceCrossingsOption = (bool?) GetAlgorithmProperty("HierarchicLayouter.reduceCrossingsForPorGroups");
          bool reduceCrossingsForPortGroups = (!reduceCrossingsOption.HasValue || reduceCrossingsOption.Value)
                                              && (graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey) != null
                                                  || graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey) != null);

          // An explicit bool property sets double-crossing reduction. Without one, it is turned
          // off when port groups exist.
          var defaultSequencer = sequencer as DefaultSequencer;
          if (defaultSequencer != null)
          {
            object reduceDoubleCrossingsOption = GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.ReduceDoubleCrossings");
            if (reduceDoubleCrossingsOption is bool reduceDoubleCrossings)
            {
              defaultSequencer.SetReduceDoubleCrossings(reduceDoubleCrossings);
            }
            else if (graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey) != null
                     || graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey) != null)
            {
              //disable if there are port groups, so that the crossing reduction heuristic can find a better solution
              defaultSequencer.SetReduceDoubleCrossings(false);
            }
          }

          ISequencer effectiveSequencer;
          if (!(sequencer is DefaultSequencer))
          {
            effectiveSequencer = sequencer;
          }
          else
          {
            // Only a DefaultSequencer is wrapped for leaf bundling and isolated nodes. Other
            // sequencers run as given.
            effectiveSequencer = new LeafNodeBundlingSequencer(new IsolatedNodeSequencer(sequencer, false), false);
          }

          if (reduceCrossingsForPortGroups)
          {
            new GroupNodeLayerSequencer(effectiveSequencer, layeringSupport).SequenceNodeLayers(graph, layoutContext);
          }
          else
          {
            // Bus layers are marked before plain sequencing, and again after sequencing for the
            // later steps.
            layeringSupport.markBusLayers(layoutContext);
            effectiveSequencer.SequenceNodeLayers(graph, layoutContext);
          }

          // Fixed nodes are reordered before group sorting and before grid column rank changes.
          ReorderFixedNodes(layoutContext);
          groupingSupport.SortLayersByGroups(layoutContext);
          gridSupport.IncreaseLayerRanksForColumnContraints(graph, layoutContext);
          if (sequenceConstraintSupport != null)
          {
            sequenceConstraintSupport.QNjs(graph, layoutContext);
          }
          groupSupport.AfterSequencing(layoutContext);

          if (hiddenElements != null)
          {
            // The incremental nodes are set as the node filter before reinsertion, and the group
            // structure is rebuilt because the layers changed.
            groupingSupport.SetNodeFilter(incrementalNodes);
            groupingSupport.ResetGroupCaches();
            ReinsertHiddenElements(hiddenElements, incrementalNodes, graph, layoutContext);
            groupingSupport.UpdateGroupLayers(layoutContext);
            groupingSupport.RebuildStructure(layoutContext);
            groupingSupport.SortLayersByGroups(layoutContext);
          }

          layeringSupport.markBusLayers(layoutContext);
          if (RequiresSubgraphSequencing(graph))
          {
            ISequencer subgraphSequencer;
            if (!(subgraphLayerSequencer is CrossingMinimizingSequencer))
            {
              subgraphSequencer = subgraphLayerSequencer;
            }
            else
            {
              subgraphSequencer = new LeafNodeBundlingSequencer(new IsolatedNodeSequencer(subgraphLayerSequencer, true), true);
            }
            // This second sequencing pass runs for any non-default sequencer, or when incremental
            // nodes exist.
            subgraphSequencer.SequenceNodeLayers(graph, layoutContext);
          }
          sequencingScope.Restore();

          groupingSupport.AfterSequencing(layoutContext);
          assistantNodeSupport.AfterSequencing(graph, layoutContext, componentSupport);
          // The count is kept so that component nodes can be inserted again after label layers are
          // added.
          componentNodeCount = componentSupport.InsertComponentNodes(graph, layoutContext);
          layeringSupport.InsertBusEdgeNodes(layoutContext);

          //re-assign port candidates after final sequence was created.
          var portSelectionScope = new RestoreTokenCore();
          if (activePortCandidateSelector is PortCandidateSelector && stopDuration != TimeSpan.MaxValue)
          {
            // Port selection gets the larger of half the sequencing share and 30% of the stop
            // duration. Example: remaining 5 s and stop 10 s give max(2.5 s, 3 s) = 3 s.
            TimeSpan remainingShare = ScaleDuration(remainingDuration, 0.5);
            TimeSpan minimumShare = ScaleDuration(stopDuration, 0.3);
            portSelectionScope.AddAction(abortController.registerStopTime(remainingShare > minimumShare ? remainingShare : minimumShare));
          }
          if (activePortCandidateSelector != null)
          {
            activePortCandidateSelector.SelectAfterSequencing(graph, layoutContext);
          }
          groupSupport.AfterPortSelection(layoutContext);
          portSelectionScope.Restore();
        }
        else
        {
          componentNodeCount = 0;
        }

        // Each step that changes the layers here is followed by reordering fixed nodes, raising
        // grid column ranks and applying sequence constraints, so each change keeps those rules.
        groupingSupport.SortLayersByGroups(layoutContext);
        var labelLayers = labelSupport.InsertLabelLayers(graph, layoutContext, groupingSupport, layeringSupport);
        groupingSupport.AssignLabelLayerBends(layoutContext);
        ReorderFixedNodes(layoutContext);
        gridSupport.IncreaseLayerRanksForColumnContraints(graph, layoutContext);
        if (sequenceConstraintSupport != null)
        {
          sequenceConstraintSupport.QNjs(graph, layoutContext);
        }
        componentSupport.ClearComponentNodes(layoutContext);
        // Component nodes are cleared, then inserted again only if sequencing inserted some. A run
        // that stopped after layering leaves the count at 0.
        if (componentNodeCount > 0)
        {
          componentSupport.InsertComponentNodes(graph, layoutContext);
        }
        groupingSupport.ReorderLayers(layoutContext);
        ReorderFixedNodes(layoutContext);
        gridSupport.IncreaseLayerRanksForColumnContraints(graph, layoutContext);
        if (sequenceConstraintSupport != null)
        {
          sequenceConstraintSupport.QNjs(graph, layoutContext);
          // Sequence constraints can move nodes, so grid ranks are raised once more after them.
          gridSupport.IncreaseLayerRanksForColumnContraints(graph, layoutContext);
        }
        groupingSupport.ConnectSameLayerEdgesToBorders(layoutContext);
        groupSupport.BeforePortAssignment();

        /* Assign ports */
        bool considerFixedPorts = false;
        if (defaultPortAssigner != null)
        {
          considerFixedPorts = defaultPortAssigner.ConsiderFixedPorts;
        }
        // Self-loop ports are prepared before the general port assignment and adjusted afterwards,
        // and fixed ports are respected only through the default assigner.
        selfLoopRouter.PreparePorts(graph, layoutContext, considerFixedPorts);
        activePortAssigner.AssignPorts(graph, layoutContext);
        selfLoopRouter.AfterPorts(graph, layoutContext);
        if (placeLabelsAtPorts)
        {
          labelSupport.PlaceEdgeLabelsAtPorts(graph, layoutContext, LabelLayoutSupport.GetPortLabelNodes(graph), layeringSupport, groupSupport, aggregationInfos);
        }
        // Node labels count for self-loops here, before self-loops are routed.
        nodeLabelSizeSupport.ConsiderNodeLabels(graph, layoutContext, considerNodeLabelsForSelfLoops, false);

        var selfLoopScope = new RestoreTokenCore();
        if (stopDuration != TimeSpan.MaxValue)
        {
          // Self-loop routing gets whatever remains of the stop duration.
          selfLoopScope.AddAction(abortController.registerStopTime(stopDuration - Clock.ElapsedSince(startTime)));
        }
        selfLoopRouter.RouteSelfLoops(graph, layoutContext);
        selfLoopScope.Restore();

        /* Assign coordinates */
        graph.Context.AddItemData<CoordinateAssigner.SegmentInfo>(zaldaNia.Layout.Hierarchical.CoordinateAssigner.SegmentInfoDataKey,
          Mappers.CreateEdgeMapper<CoordinateAssigner.SegmentInfo>());
        activeCoordinateAssigner.AssignLayerCoordinates(graph, layoutContext);
        coordinateSupport.AfterLayerCoordinates(graph, layoutContext);
        nodeLabelSizeSupport.ConsiderNodeLabels(graph, layoutContext, considerNodeLabelsForDrawing, considerNodeLabelsForDrawing);

        // Sequence coordinates and the distance setup run only when the run stops neither after
        // layering nor after sequencing.
        if (!layeringOnly && !sequencingOnly)
        {
          // Calculate distances in the drawing
          graph.Context.AddData<double>(MinimumDistanceDataKey, minimumDistance);
          distanceCalculator.Initialize(graph, layoutContext);
          graph.Context.Remove<double>(MinimumDistanceDataKey);

          var coordinatesScope = new RestoreTokenCore();
          if (stopDuration != TimeSpan.MaxValue)
          {
            // Coordinate assignment gets 70% of the time left, or at least 30% of the stop
            // duration. Example: stop 10 s and elapsed 6 s give max(2.8 s, 3 s) = 3 s.
            TimeSpan remainingShare = ScaleDuration(stopDuration - Clock.ElapsedSince(startTime), 0.7);
            TimeSpan minimumShare = ScaleDuration(stopDuration, 0.3);
            coordinatesScope.AddAction(abortController.registerStopTime(remainingShare > minimumShare ? remainingShare : minimumShare));
          }
          try
          {
            activeCoordinateAssigner.AssignSequenceCoordinates(graph, layoutContext, distanceCalculator);
          }
          finally
          {
            distanceCalculator.Dispose(graph, layoutContext);
          }
          coordinatesScope.Restore();
        }

        graph.Context.Remove<CoordinateAssigner.SegmentInfo>(zaldaNia.Layout.Hierarchical.CoordinateAssigner.SegmentInfoDataKey);
        coordinateSupport.AfterSequenceCoordinates(graph, layoutContext);

        if (!layeringOnly && !sequencingOnly)
        {
          nodeLabelSizeSupport.ConsiderNodeLabels(graph, layoutContext, considerNodeLabelsForRouting, considerNodeLabelsForRoutingOnly);
          var optimizationScope = new RestoreTokenCore();
          if (stopDuration != TimeSpan.MaxValue)
          {
            // Optimization gets the time left, but at least 20% of the stop duration.
            TimeSpan remaining = stopDuration - Clock.ElapsedSince(startTime);
            TimeSpan minimumShare = ScaleDuration(stopDuration, 0.2);
            optimizationScope.AddAction(abortController.registerStopTime(remaining > minimumShare ? remaining : minimumShare));
          }
          coordinateSupport.Optimize(graph, layoutContext);
          optimizationScope.Restore();
        }

        /* Fill in the result */
        coordinateSupport.ApplyCoordinates(graph, layoutContext);
        componentSupport.RemoveComponentNodes(graph);
        coordinateSupport.FinishCoordinates(graph, layoutContext);
        nodeLayoutManager.RestoreNodeSizes();
        labelSupport.RemoveLabelLayers(graph, layoutContext, labelLayers);
        labelSupport.ApplyNodeLabels(graph);
        labelSupport.ApplyEdgeLabels(graph);
        if (placeLabelsAtPorts)
        {
          labelSupport.ApplyPortLabels(graph);
        }
        groupingSupport.ConnectEdgesToGroups();
        busSupport.Apply(graph, layoutContext, nodeLayoutManager);
        groupingSupport.CalculateGroupBounds(layoutContext);
        coordinateSupport.Cleanup(graph, layoutContext);
        edgeGroupingSupport.Apply(graph);
        labelSupport.RestoreLabelNodes(graph, layoutContext);

        // Recursive edges are marked from the layer contexts before the first bend reduction,
        // while those contexts are still valid.
        var recursiveEdges = Mappers.CreateEdgeMapper<bool>();
        MarkRecursiveEdges(graph, recursiveEdges, layoutContext);
        graph.Context.AddItemData<bool>(RecursiveEdgesDataKey, recursiveEdges);
        ReduceBendCount(graph);
        edgeGroupingSupport.Finish(graph, layoutContext, gridSpacing);
        edgeReverser.RestoreEdges(graph, layoutContext);
        edgeLabelSupport.RemoveLabelNodes(graph, layoutContext);
        assistantNodeSupport.Finish(graph);
        groupingSupport.UnhideGroups();
        groupingSupport.RemoveGroupBorderNodes(layoutContext);
        layeringSupport.restructureBusInstances(edgeLabelInfos);
        // Critical edges reversed at the start are reversed again here, after the edge reverser
        // has restored its own edges.
        if (containsCriticalEdges && reversedEdges != null)
        {
          foreach (var edge in reversedEdges)
          {
            edgeReverser.ReverseEdge(graph, layoutContext, edge);
          }
        }
        selfLoopRouter.Reinsert(graph);
        selfLoopRouter.Finish(graph, layoutContext);
        labelSupport.Cleanup(graph, layoutContext);
        nodeLabelSupport.Restore(graph);
        groupingSupport.RestoreSameLayerProxies(graph);
        groupingSupport.RestoreEdges(layoutContext);
        groupingSupport.RemoveConnectorLayers(layoutContext);
        edgeSegmentSupport.Restore();
        // A second bend reduction runs after self-loops, edge segments and group edges are
        // restored, because those steps can add bends back.
        ReduceBendCount(graph);
        graph.Context.Remove<bool>(RecursiveEdgesDataKey);
        groupSupport.AfterLayout(layoutContext);

        var finishScope = new RestoreTokenCore();
        if (stopDuration != TimeSpan.MaxValue)
        {
          finishScope.AddAction(abortController.registerStopTime(stopDuration - Clock.ElapsedSince(startTime)));
        }
        // Final node layout gets whatever remains of the stop duration.
        nodeLayoutManager.FinalizeLayout();
        finishScope.Restore();
        labelSupport.Finish(graph);

        /* Publish layers and sequences to result item data providers */
        PublishLayers(graph, layoutContext);
        PublishSequences(graph, layoutContext);
      }
      finally
      {
        // The selector settings saved before the run are restored, so the property overrides
        // affect only this run.
        if (candidateSelector != null)
        {
          candidateSelector.SetCoolDownRounds(originalCoolDownRounds);
          candidateSelector.SetInnerRoundsMultiplier(originalInnerRoundsMultiplier);
          candidateSelector.SetMaximalDuration(originalMaximalDuration);
        }
        orientationTransformer.Restore(graph);
        if (sequenceConstraintSupport != null)
        {
          sequenceConstraintSupport.Dispose();
        }
        groupingSupport.Dispose();
        layeringSupport.Dispose();
        groupSupport.Dispose();
        edgeGroupingSupport.Dispose();
        LabelLayoutSupport.Detach(graph);
        if (edgeLabelInfos != null)
        {
          edgeLabelInfos.Restore();
        }
        layerHintsHelper.Dispose();
        graph.DisposeDataMap(edgeContexts);
        graph.DisposeDataMap(nodeContexts);
        graph.DisposeDataMap(incrementalNodes);
        // If the caller had same-layer edge data, it is put back. Otherwise the getter installed
        // for this run is removed.
        if (originalSameLayerEdgeData != null)
        {
          graph.Context.AddItemData<bool>(SameLayerEdgeKeys.SameLayerEdgeAllowedDataKey, originalSameLayerEdgeData);
        }
        else
        {
          graph.Context.Remove<bool>(SameLayerEdgeKeys.SameLayerEdgeAllowedDataKey);
        }
        graph.Context.Remove<bool>(IncrementalNodesDataKey);
        graph.Context.Remove<W3.IHierarchicalConstraintSupport>(SequenceConstraintSupportDataKey);
        graph.Context.Remove<GroupingSupport>(GroupingSupportDataKey);
        graph.Context.Remove<GridSpacingInfo>(GridSpacingDataKey);
        graph.Context.Remove<double>(NodeExtensionKeys.ExtensionBeforeDataKey);
        graph.DisposeDataMap(extensionBefore);
        graph.Context.Remove<double>(NodeExtensionKeys.ExtensionAfterDataKey);
        graph.DisposeDataMap(extensionAfter);
        if (nodeHints != null)
        {
          nodeHints.Restore();
        }
        if (edgeHints != null)
        {
          edgeHints.Restore();
        }
      }
    }

    #endregion

    /// <summary>
    /// Any sequencer other than DefaultSequencer gets the subgraph pass. A DefaultSequencer gets it
    /// only when at least one node is marked incremental.
    /// </summary>
    private bool RequiresSubgraphSequencing(LayoutGraph graph)
    {
      if (!(sequencer is DefaultSequencer))
      {
        return true;
      }

      var incrementalNodes = graph.Context.GetItemData<bool>(IncrementalNodesDataKey);
      if (incrementalNodes == null)
      {
        return false;
      }

      foreach (var node in graph.Nodes)
      {
        if (incrementalNodes[node])
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// An edge without its own descriptor uses the layout's default descriptor. One back-loop edge
    /// is enough for a true result.
    /// </summary>
    private bool ContainsBackLoopRouting(LayoutGraph graph)
    {
      var edgeDescriptors = graph.Context.GetItemData<HierarchicalLayoutEdgeDescriptor>(HierarchicalLayout.EdgeDescriptorDataKey);
      foreach (var edge in graph.Edges)
      {
        var descriptor = edgeDescriptors != null ? edgeDescriptors[edge] : null;
        if (descriptor == null)
        {
          descriptor = hierarchicalLayout.DefaultEdgeDescriptor;
        }
        if (descriptor.BackLoopRouting)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Same check as ContainsBackLoopRouting, but only for self-loops, which then need back-loop
    /// preparation before layering.
    /// </summary>
    private bool ContainsBackLoopRoutedSelfLoops(LayoutGraph graph)
    {
      var edgeDescriptors = graph.Context.GetItemData<HierarchicalLayoutEdgeDescriptor>(HierarchicalLayout.EdgeDescriptorDataKey);
      foreach (var edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          var descriptor = edgeDescriptors != null ? edgeDescriptors[edge] : null;
          if (descriptor == null)
          {
            descriptor = hierarchicalLayout.DefaultEdgeDescriptor;
          }
          if (descriptor.BackLoopRouting)
          {
            return true;
          }
        }
      }
      return false;
    }

    private static bool IsRecursiveGroupLayering(HierarchicalLayout layout)
    {
      GroupLayeringPolicy policy = layout.GroupLayeringPolicy;
      return policy == GroupLayeringPolicy.Recursive || policy == GroupLayeringPolicy.RecursiveCompact;
    }

    /// <summary>
    /// An edge is marked only when both ends lie in the same group and the two ends are exactly
    /// three layers apart. Self-loops get a span of 0 and are never marked.
    /// </summary>
    private static void MarkRecursiveEdges(LayoutGraph graph, IMapper<Edge, bool> recursiveEdges, HierarchicalLayoutContext layoutContext)
    {
      foreach (var edge in graph.Edges)
      {
        recursiveEdges[edge] = IsGroupInternalEdge(edge, layoutContext) && GetLayerSpan(edge, layoutContext) == 3;
      }
    }

    /// <summary>
    /// A null source group means the edge is not inside any group.
    /// </summary>
    private static bool IsGroupInternalEdge(Edge edge, HierarchicalLayoutContext layoutContext)
    {
      var edgeContext = layoutContext.GetEdgeContext(edge);
      return edgeContext.SourceGroup != null && edgeContext.SourceGroup.Equals(edgeContext.TargetGroup);
    }

    /// <summary>
    /// Returns -1 when either end has no node context, so such edges are never marked as recursive.
    /// </summary>
    private static int GetLayerSpan(Edge edge, HierarchicalLayoutContext layoutContext)
    {
      if (edge.SelfLoop)
      {
        return 0;
      }

      var sourceContext = layoutContext.GetNodeContext(edge.Source);
      var targetContext = layoutContext.GetNodeContext(edge.Target);
      if (sourceContext != null && targetContext != null)
      {
        return Math.Abs(sourceContext.Layer - targetContext.Layer);
      }
      return -1;
    }

    /// <summary>
    /// Returns true only for nodes that are marked in the data and are groups of the grouping
    /// support.
    /// </summary>
    private bool ContainsUniformPortAssignmentGroups(LayoutGraph graph, GroupingSupport groupingSupport)
    {
      var uniformGroups = graph.Context.GetItemData<bool>(HierarchicalLayout.UniformPortAssignmentGroupsDataKey);
      if (uniformGroups == null)
      {
        return false;
      }

      foreach (var node in graph.Nodes)
      {
        if (uniformGroups[node] && groupingSupport.IsGroupNode(node))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Moves nodes that don't fit between two fixed nodes of a layer behind the next fixed node.
    /// </summary>
    private void ReorderFixedNodes(HierarchicalLayoutContext layoutContext)
    {
      // The spacing comes from the default distance calculator. Any other calculator uses fixed
      // values: 10 between nodes, 5 between a node and an edge, 5 between edges.
      double nodeDistance, nodeToEdgeDistance, edgeDistance;
      var calculator = this.DrawingDistanceCalculator as DrawingDistanceCalculator;
      if (calculator != null)
      {
        nodeToEdgeDistance = calculator.NodeToEdgeDistance;
        nodeDistance = calculator.NodeDistance;
        edgeDistance = calculator.EdgeDistance;
      }
      else
      {
        nodeDistance = 10d;
        nodeToEdgeDistance = 5d;
        edgeDistance = 5d;
      }

      var layers = layoutContext.Layers;
      // In each layer, nodes between two fixed nodes are packed from the right side of the left
      // fixed node. A regular node that would end past the left side of the next fixed node is
      // moved behind that fixed node. Example: the left fixed node ends at 30, the next starts at
      // 100. A node of width 40 ends at 30 + 10 + 40 = 80 and stays. The next one, of width 30,
      // would end at 80 + 10 + 30 = 120 and is moved.
      for (int i = 0; i < layers.Count; i++)
      {
        var layer = layers[i];
        bool changed = false;
        var newOrder = new YList<Node>();
        Node lastFixedNode = null;
        var pending = new YList<Node>();
        foreach (var node in layer.Nodes)
        {
          if (IsFixedNode(layoutContext, node))
          {
            if (lastFixedNode != null)
            {
              double limit = node.Layout.X;
              double position = lastFixedNode.Layout.X + lastFixedNode.Layout.Width;
              var previousType = HierarchicalLayoutNodeType.Regular;
              var deferred = new YList<Node>();
              foreach (var pendingNode in pending)
              {
                var type = layoutContext.GetNodeContext(pendingNode).Type;
                bool regular = type == HierarchicalLayoutNodeType.Regular;
                // Bend nodes are never moved but use up space. Nodes of other types pass through
                // without using space.
                if (regular || type == HierarchicalLayoutNodeType.Bend)
                {
                  double distance;
                  if (previousType == HierarchicalLayoutNodeType.Regular && regular)
                  {
                    distance = nodeDistance;
                  }
                  else if (previousType == HierarchicalLayoutNodeType.Bend && type == HierarchicalLayoutNodeType.Bend)
                  {
                    distance = edgeDistance;
                  }
                  else
                  {
                    distance = nodeToEdgeDistance;
                  }

                  double end = position + distance + pendingNode.Layout.Width;
                  if (regular && end > limit)
                  {
                    deferred.Add(pendingNode);
                    changed = true;
                  }
                  else
                  {
                    position = end;
                    newOrder.Add(pendingNode);
                  }
                  // The type is updated even for a moved node, so the spacing of the next node
                  // depends on it.
                  previousType = type;
                }
                else
                {
                  newOrder.Add(pendingNode);
                }
              }
              pending.Clear();
              // Moved nodes go back into the pending list and compete again for the gap after the
              // next fixed node.
              pending.Splice(deferred);
            }
            newOrder.Add(node);
            lastFixedNode = node;
          }
          else if (lastFixedNode == null)
          {
            newOrder.Add(node);
          }
          else
          {
            pending.Add(node);
          }
        }

        // The new order is applied only when some node was moved. Nodes still pending after the
        // last fixed node go to the end.
        if (changed)
        {
          newOrder.Splice(pending);
          layer.SetNodeOrder(newOrder);
        }
      }
    }

    /// <summary>
    /// Only regular nodes with an exact sequence or exact coordinate hint count as fixed.
    /// </summary>
    private static bool IsFixedNode(HierarchicalLayoutContext layoutContext, Node node)
    {
      if (node == null)
      {
        return false;
      }

      var nodeContext = layoutContext.GetNodeContext(node);
      return nodeContext != null
             && nodeContext.Type == HierarchicalLayoutNodeType.Regular
             && (nodeContext.IncrementalHint == IncrementalNodeHint.UseExactSequenceCoordinates
                 || nodeContext.IncrementalHint == IncrementalNodeHint.UseExactCoordinates);
    }

    private void AssignLayersRecursively(LayoutGraph graph, HierarchicalLayoutContext layoutContext,
      IMapper<Node, IncrementalNodeHint> nodeHints, IMapper<Edge, IncrementalEdgeHint> edgeHints,
      ILayerAssigner incrementalLayerAssigner, IMapper<Node, bool> incrementalNodes,
      GroupingSupport groupingSupport, BusBundleHandler layeringSupport)
    {
      groupingSupport.UnhideGroups();
      // When there are no groups, or the grouping is flat, recursion is not needed and plain
      // layering runs.
      if (!groupingSupport.HasGroups || LayoutGraphGrouping.IsFlat(graph))
      {
        groupingSupport.HideGroups();
        LayerNodes(graph, nodeHints, edgeHints, layoutContext, incrementalLayerAssigner, incrementalNodes, groupingSupport);
        return;
      }

      var hider = new LayoutGraphHider(graph);
      layeringSupport.hideBusNodesFromGraph(hider);
      object propagateOption = GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.propagateLayerConstraints");
      // Layer constraints are passed into the groups unless the property holds something other
      // than true.
      bool propagateLayerConstraints = propagateOption == null || true.Equals(propagateOption);
      var groupLayerAssigner = new RecursiveGroupLayerAssigner(this, incrementalLayerAssigner, layerAssigner, nodeHints, edgeHints,
        incrementalNodes, false, propagateLayerConstraints, hierarchicalLayout.GroupAlignmentPolicy);
      groupLayerAssigner.AssignLayers(graph, layoutContext);
      hider.UnhideAll();
      groupingSupport.HideGroups();
    }

    private static bool IsIncrementalLayerHint(Node node, IMapper<Node, IncrementalNodeHint> nodeHints)
    {
      return nodeHints != null && nodeHints[node] == IncrementalNodeHint.LayerIncrementally;
    }

    private static bool HasDirectedRecursiveEdge(Node node, HierarchicalLayoutContext layoutContext)
    {
      foreach (var edge in node.Edges)
      {
        if (layoutContext.GetEdgeContext(edge).EdgeDescriptor.RecursiveEdgePolicy == RecursiveEdgePolicy.Directed)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Moves nodes inside groups to the first or last layer of their group if this better fits their neighbors.
    /// </summary>
    private static void PostProcessLayering(LayoutGraph graph, HierarchicalLayoutContext layoutContext,
      GroupingSupport groupingSupport, BusBundleHandler layeringSupport, bool fromSketch,
      IMapper<Node, IncrementalNodeHint> nodeHints, LayoutGrid layoutGrid)
    {
      var layers = layoutContext.Layers;
      groupingSupport.UnhideGroups();
      var fixedLayerNodes = graph.CreateNodeDataMap<bool>();
      MarkFixedLayerNodes(graph, fixedLayerNodes);
      bool changed = false;
      bool containsGridConstraints = LayoutGrid.IsLayoutGridFeatureUsed(graph, layoutGrid);
      foreach (var node in graph.Nodes)
      {
        if (groupingSupport.IsGroupNode(node) || fixedLayerNodes[node])
        {
          continue;
        }
        if (fromSketch && !IsIncrementalLayerHint(node, nodeHints))
        {
          continue;
        }
        if (HasDirectedRecursiveEdge(node, layoutContext))
        {
          continue;
        }

        var nodeContext = layoutContext.GetNodeContext(node);
        var groupNode = nodeContext.GroupNode;
        if (groupNode == null || layeringSupport.isBusNode(groupNode))
        {
          continue;
        }

        var range = groupingSupport.GetLayerRange(groupNode);
        int layer = nodeContext.Layer;
        int preferredLayer = FindPreferredGroupLayer(node, range, layoutContext, groupingSupport);
        if (preferredLayer != layer
            && (range.FirstLayer.Index == preferredLayer || range.LastLayer.Index == preferredLayer))
        {
          var targetLayer = layers[preferredLayer];
          // With grid constraints, a node moves only into a layer whose row ranges it covers.
          if (!containsGridConstraints || IsCompatibleWithGridRows(node, targetLayer, graph))
          {
            layers[layer].Remove(node);
            targetLayer.Add(node);
            changed = true;
          }
        }
      }

      // Layers left empty by the moves are removed, and the group layers are updated after the
      // groups are hidden again.
      if (changed)
      {
        var emptyLayers = new YList<HierarchicalLayoutLayer>();
        for (int i = 0; i < layers.Count; i++)
        {
          var layer = layers[i];
          if (layer.Nodes.Count == 0)
          {
            emptyLayers.Add(layer);
          }
        }
        foreach (var layer in emptyLayers)
        {
          layoutContext.RemoveLayer(layer.Index);
        }
      }

      graph.DisposeDataMap(fixedLayerNodes);
      groupingSupport.HideGroups();
      if (changed)
      {
        groupingSupport.UpdateGroupLayers(layoutContext);
      }
    }

    /// <summary>
    /// A node that is not in a grid cell, or in a dynamic one, fits any layer.
    /// </summary>
    private static bool IsCompatibleWithGridRows(Node node, HierarchicalLayoutLayer layer, LayoutGraph graph)
    {
      var cellDescriptor = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey)?[node];
      if (cellDescriptor == null || cellDescriptor.IsDynamic)
      {
        return true;
      }

      // The loop finds the largest minimum row and the smallest maximum row in the layer. The node
      // fits when its range reaches both. Example: layer rows [2..5] and [3..4] give 3 and 4. A
      // node with rows [1..6] fits, a node with rows [4..4] does not. For an empty layer,
      // maxMinRow stays int.MinValue, so the check fails.
      int maxMinRow = int.MinValue;
      int minMaxRow = int.MaxValue;
      foreach (var layerNode in layer.Nodes)
      {
        var range = RowColumn.GetRowColumn(layerNode, graph);
        maxMinRow = Math.Max(maxMinRow, range.GetMinRow());
        minMaxRow = Math.Min(minMaxRow, range.GetMaxRow());
      }

      var nodeRange = RowColumn.GetRowColumn(node, graph);
      return nodeRange.GetMinRow() <= maxMinRow && !(nodeRange.GetMaxRow() < minMaxRow);
    }

    /// <summary>
    /// Only a node on the first or last layer of its group is moved, and only when every neighbour
    /// lies outside the group's range. Example: group layers 2..4, node on layer 4, neighbours on
    /// layers 0 and 1. The balance is -2, so the node goes to layer 2. A tie goes to the first
    /// layer.
    /// </summary>
    private static int FindPreferredGroupLayer(Node node, GroupLayerRange range, HierarchicalLayoutContext layoutContext, GroupingSupport groupingSupport)
    {
      int layer = layoutContext.GetNodeContext(node).Layer;
      if (node.Degree == 0 || range == null)
      {
        return layer;
      }

      int firstLayer = range.FirstLayer.Index;
      int lastLayer = range.LastLayer.Index;
      if (layer != firstLayer && layer != lastLayer)
      {
        return layer;
      }

      int balance = 0;
      foreach (var edge in node.Edges)
      {
        var opposite = edge.Opposite(node);
        // For a neighbouring group, its whole layer range has to lie above or below this group's
        // range. Any overlap keeps the node where it is.
        if (groupingSupport.IsGroupNode(opposite))
        {
          var oppositeRange = groupingSupport.GetLayerRange(opposite);
          if (oppositeRange.FirstLayer.Index > lastLayer)
          {
            balance++;
            continue;
          }
          if (oppositeRange.LastLayer.Index < firstLayer)
          {
            balance--;
            continue;
          }
          return layer;
        }

        int oppositeLayer = layoutContext.GetNodeContext(opposite).Layer;
        if (oppositeLayer > lastLayer)
        {
          balance++;
        }
        else if (oppositeLayer < firstLayer)
        {
          balance--;
        }
        else
        {
          return layer;
        }
      }

      return balance <= 0 ? firstLayer : lastLayer;
    }

    /// <summary>
    /// A node counts as fixed when it has a constraint that passes the H7wi check. Without
    /// constraint data, nothing is marked.
    /// </summary>
    private static void MarkFixedLayerNodes(LayoutGraph graph, IMapper<Node, bool> fixedLayerNodes)
    {
      var constraints = graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
      if (constraints == null)
      {
        return;
      }

      foreach (var node in graph.Nodes)
      {
        var constraint = constraints[node];
        if (constraint != null && constraint.H7wi())
        {
          fixedLayerNodes[node] = true;
        }
      }
    }

    private void LayerNodes(LayoutGraph graph, IMapper<Node, IncrementalNodeHint> nodeHints,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, HierarchicalLayoutContext layoutContext,
      ILayerAssigner incrementalLayerAssigner, IMapper<Node, bool> incrementalNodes, GroupingSupport groupingSupport)
    {
      var addedEdges = new YList<Edge>();
      var removedEdges = new YList<Edge>();
      var replacedEdges = Mappers.CreateEdgeMapper<Edge>();
      var directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
      var restoreScope = new RestoreTokenCore();
      if (directedness != null)
      {
        // The directedness data is remapped so that each helper edge reports the directedness of
        // the group edge it replaces. The mapping is undone at the end.
        restoreScope.AddToken(graph.Context.MapItemData<double?>(LayoutKeys.EdgeDirectednessDataKey,
          new DataGetter<Edge, double?>(edge => directedness[replacedEdges[edge] ?? edge])));
      }

      List<Node> dummyNodes = null;
      // Group edges are redirected only with groups present. Dummy hubs are used only with a
      // ConstraintIncrementalLayerAssigner, which collects them as incremental nodes.
      if (redirectGroupEdges && groupingSupport != null && groupingSupport.HasGroups)
      {
        if (layerAssigner is ConstraintIncrementalLayerAssigner)
        {
          dummyNodes = new List<Node>();
        }
        groupingSupport.UnhideGroups();
        RemoveGroupInternalEdges(graph, removedEdges, groupingSupport, null);
        RedirectGroupEdges(graph, addedEdges, removedEdges, groupingSupport, null, replacedEdges, layoutContext, dummyNodes);
        groupingSupport.HideGroups();
      }

      var hiddenItems = HideIncrementalItems(graph, nodeHints, edgeHints, groupingSupport, replacedEdges);
      var layerIncrementalNodes = Mappers.CreateMapper<Node, bool>();
      if (dummyNodes != null)
      {
        foreach (var dummyNode in dummyNodes)
        {
          layerIncrementalNodes[dummyNode] = true;
        }
      }

      var constraintAssigner = layerAssigner as ConstraintIncrementalLayerAssigner;
      if (constraintAssigner != null)
      {
        // The constraint assigner layers the layer-incremental nodes together with the rest,
        // marked as incremental. They are hidden again afterwards so that ReinsertIncrementalItems
        // can add them back with their edges.
        foreach (var node in hiddenItems.LayerIncrementalNodes)
        {
          graph.Reinsert(node);
          layerIncrementalNodes[node] = true;
        }

        constraintAssigner.SetIncrementalNodes(layerIncrementalNodes);
        layerAssigner.AssignLayers(graph, layoutContext);

        foreach (var node in hiddenItems.LayerIncrementalNodes)
        {
          layerIncrementalNodes[node] = false;
          graph.Remove(node);
        }

        // After layering with dummy hubs, the group edges are restored, the hubs are removed, and
        // group edges are redirected again as direct edges for the rest of the run.
        if (dummyNodes != null && dummyNodes.Count > 0)
        {
          groupingSupport.UnhideGroups();
          RestoreGroupEdges(graph, addedEdges, removedEdges);
          addedEdges.Clear();
          removedEdges.Clear();
          RemoveNodes(graph, dummyNodes);
          RedirectGroupEdges(graph, addedEdges, removedEdges, groupingSupport, null, replacedEdges, layoutContext, null);
          groupingSupport.HideGroups();
        }
      }
      else
      {
        // Other assigners find the grouping support under this key only while they assign layers.
        graph.Context.AddData<GroupingSupport>(AspectRatioComponentLayerAssigner.GroupingSupportDataKey, groupingSupport);
        layerAssigner.AssignLayers(graph, layoutContext);
        graph.Context.Remove<GroupingSupport>(AspectRatioComponentLayerAssigner.GroupingSupportDataKey);
      }

      LayoutGridHandler.AddDynamicEdges(graph, layoutContext, grid);
      // Dynamic grid edges are added before reinsertion, so the incremental layering sees them.
      ReinsertIncrementalItems(incrementalLayerAssigner, graph, layoutContext, hiddenItems, incrementalNodes, layerIncrementalNodes);

      // Helper edges are removed and the original group edges put back, and only then is the
      // directedness mapping undone.
      if (redirectGroupEdges && groupingSupport != null && groupingSupport.HasGroups)
      {
        groupingSupport.UnhideGroups();
        RestoreGroupEdges(graph, addedEdges, removedEdges);
        groupingSupport.HideGroups();
      }
      restoreScope.Restore();
    }

    private void RemoveNodes(LayoutGraph graph, List<Node> nodes)
    {
      foreach (var node in nodes)
      {
        graph.Remove(node);
      }
    }

    /// <summary>
    /// The added helper edges are removed before the original edges return, so the two sets never
    /// exist together.
    /// </summary>
    private void RestoreGroupEdges(LayoutGraph graph, YList<Edge> addedEdges, YList<Edge> removedEdges)
    {
      foreach (var edge in addedEdges)
      {
        graph.Remove(edge);
      }
      foreach (var edge in removedEdges)
      {
        graph.Reinsert(edge);
      }
    }

    /// <summary>
    /// Replaces the edges at group nodes by edges that connect the descendants of the groups.
    /// </summary>
    private void RedirectGroupEdges(LayoutGraph graph, YList<Edge> addedEdges, YList<Edge> removedEdges,
      GroupingSupport groupingSupport, Node groupNode, IMapper<Edge, Edge> replacedEdges,
      HierarchicalLayoutContext layoutContext, List<Node> dummyNodes = null)
    {
      // The root level (null group) redirects nothing itself and only recurses into its group
      // children. An edge is removed on the first visit, so an edge between two groups is
      // redirected only once.
      if (groupNode != null)
      {
        var groupDescendants = groupingSupport.GetDescendants(groupNode);
        // The edge list is copied because edges are removed while the loop runs. A self-loop at
        // the group is skipped.
        foreach (var edge in groupNode.InEdges.ToYList())
        {
          var source = edge.Source;
          if (source != groupNode)
          {
            if (groupingSupport.IsGroupNode(source))
            {
              var sourceDescendants = groupingSupport.GetDescendants(source);
              // When both groups have more than one descendant, a dummy hub replaces the full set
              // of pairs. Example: 3 and 4 descendants need 7 edges instead of 12.
              if (dummyNodes != null && sourceDescendants.Count > 1 && groupDescendants.Count > 1)
              {
                var dummyNode = graph.CreateNode((Node) null, default(RectD?));
                dummyNodes.Add(dummyNode);
                CreateReplacementEdges(groupDescendants, dummyNode, addedEdges, replacedEdges, true, layoutContext, edge);
                CreateReplacementEdges(sourceDescendants, dummyNode, addedEdges, replacedEdges, false, layoutContext, edge);
              }
              else
              {
                foreach (var descendant in sourceDescendants)
                {
                  CreateReplacementEdges(groupDescendants, descendant, addedEdges, replacedEdges, true, layoutContext, edge);
                }
              }
            }
            else
            {
              CreateReplacementEdges(groupDescendants, source, addedEdges, replacedEdges, true, layoutContext, edge);
            }
            removedEdges.Add(edge);
            graph.Remove(edge);
          }
        }

        foreach (var edge in groupNode.OutEdges.ToYList())
        {
          var target = edge.Target;
          if (target != groupNode)
          {
            if (groupingSupport.IsGroupNode(target))
            {
              var targetDescendants = groupingSupport.GetDescendants(target);
              if (dummyNodes != null && targetDescendants.Count > 1 && groupDescendants.Count > 1)
              {
                var dummyNode = graph.CreateNode((Node) null, default(RectD?));
                dummyNodes.Add(dummyNode);
                CreateReplacementEdges(targetDescendants, dummyNode, addedEdges, replacedEdges, true, layoutContext, edge);
                CreateReplacementEdges(groupDescendants, dummyNode, addedEdges, replacedEdges, false, layoutContext, edge);
              }
              else
              {
                foreach (var descendant in targetDescendants)
                {
                  CreateReplacementEdges(groupDescendants, descendant, addedEdges, replacedEdges, false, layoutContext, edge);
                }
              }
            }
            else
            {
              CreateReplacementEdges(groupDescendants, target, addedEdges, replacedEdges, false, layoutContext, edge);
            }
            removedEdges.Add(edge);
            graph.Remove(edge);
          }
        }
      }

      foreach (var child in groupingSupport.GetChildren(groupNode))
      {
        if (groupingSupport.IsGroupNode(child))
        {
          RedirectGroupEdges(graph, addedEdges, removedEdges, groupingSupport, child, replacedEdges, layoutContext, dummyNodes);
        }
      }
    }

    /// <summary>
    /// Removes the edges between group nodes and their own descendants.
    /// </summary>
    private void RemoveGroupInternalEdges(LayoutGraph graph, YList<Edge> removedEdges, GroupingSupport groupingSupport, Node groupNode)
    {
      // Edges between a group and its own descendants are removed. The group itself is in the set,
      // so its self-loops are removed too. Matches are collected first and removed afterwards.
      if (groupNode != null)
      {
        var descendants = CollectDescendants(groupingSupport, groupNode);
        descendants.Add(groupNode);
        var edges = new YList<Edge>();
        for (var inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
        {
          if (descendants.Contains(inEdge.Source))
          {
            edges.Add(inEdge);
          }
        }
        foreach (var edge in edges)
        {
          removedEdges.Add(edge);
          graph.Remove(edge);
        }

        edges = new YList<Edge>();
        for (var outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
        {
          if (descendants.Contains(outEdge.Target))
          {
            edges.Add(outEdge);
          }
        }
        foreach (var edge in edges)
        {
          removedEdges.Add(edge);
          graph.Remove(edge);
        }
      }

      foreach (var child in groupingSupport.GetChildren(groupNode))
      {
        if (groupingSupport.IsGroupNode(child))
        {
          RemoveGroupInternalEdges(graph, removedEdges, groupingSupport, child);
        }
      }
    }

    /// <summary>
    /// Returns null when no groups exist. Callers reach this only when groups are present.
    /// </summary>
    private HashedSet<Node> CollectDescendants(GroupingSupport groupingSupport, Node groupNode)
    {
      if (!groupingSupport.HasGroups)
      {
        return null;
      }

      var descendants = new HashedSet<Node>();
      groupingSupport.VisitDescendants(groupNode, new DescendantCollector(groupNode, descendants));
      return descendants;
    }

    /// <summary>
    /// The length of the diagonal end segment of an octilinear edge (its minimum octilinear
    /// segment length); other edges have none.
    /// </summary>
    internal static double GetEdgeConnectionOffset(HierarchicalLayoutEdgeContext edgeContext)
    {
      var descriptor = edgeContext?.EdgeDescriptor;
      return descriptor != null && descriptor.RoutingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Octilinear
        ? descriptor.MinimumOctilinearSegmentLength
        : 0d;
    }

    /// <summary>
    /// The extra room that compaction keeps beside a proxy of an edge at a group border; the plain
    /// core keeps none.
    /// </summary>
    internal static double GetCompactionOffset(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext) => 0d;

    /// <summary>
    /// The limits of the two known sequencer types are read. Any other type has no limit
    /// (MaxValue).
    /// </summary>
    private static TimeSpan GetStopDuration(ISequencer sequencer)
    {
      if (sequencer is DefaultSequencer defaultSequencer)
      {
        return defaultSequencer.StopDuration;
      }
      if (sequencer is CrossingMinimizingSequencer subgraphLayerSequencer)
      {
        return subgraphLayerSequencer.l7VB();
      }
      return TimeSpan.MaxValue;
    }

    /// <summary>
    /// When fromOtherNode is true, each helper edge runs from otherNode to the node from the list,
    /// otherwise the other way round. A node equal to otherNode is skipped, which avoids
    /// self-loops. Each helper edge maps to the original edge for directedness and hiding checks.
    /// </summary>
    private void CreateReplacementEdges(YList<Node> nodes, Node otherNode, YList<Edge> addedEdges,
      IMapper<Edge, Edge> replacedEdges, bool fromOtherNode, HierarchicalLayoutContext layoutContext, Edge originalEdge)
    {
      foreach (var node in nodes)
      {
        if (node != otherNode)
        {
          Edge replacement;
          if (fromOtherNode)
          {
            replacement = layoutContext.ItemFactory.CreateHelperEdge(otherNode, node, originalEdge, false, false);
          }
          else
          {
            replacement = layoutContext.ItemFactory.CreateHelperEdge(node, otherNode, originalEdge, false, false);
          }
          addedEdges.Add(replacement);
          replacedEdges[replacement] = originalEdge;
        }
      }
    }

    /// <summary>
    /// Returns true when at least one tabular group has a child comparison.
    /// </summary>
    private bool ContainsTabularGroupOrdering(LayoutGraph graph)
    {
      var tabularGroups = graph.Context.GetItemData<bool>(HierarchicalLayout.TabularGroupsDataKey);
      var childComparisons = graph.Context.GetItemData<Comparison<Node>>(HierarchicalLayout.TabularGroupChildComparisonDataKey);
      if (tabularGroups != null && childComparisons != null)
      {
        foreach (var node in graph.Nodes)
        {
          if (tabularGroups[node] && childComparisons[node] != null)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true when at least one edge has a grid component descriptor.
    /// </summary>
    private bool ContainsGridComponents(LayoutGraph graph)
    {
      var gridComponents = graph.Context.GetItemData<GridComponentDescriptor>(HierarchicalLayout.GridComponentDescriptorDataKey);
      if (gridComponents != null)
      {
        foreach (var edge in graph.Edges)
        {
          if (gridComponents[edge] != null)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true when at least one node has alternative group bounds.
    /// </summary>
    private bool ContainsAlternativeBounds(LayoutGraph graph, IMapper<Node, IRectangle> alternativeBounds)
    {
      if (alternativeBounds == null)
      {
        return false;
      }

      foreach (Node node in graph.Nodes)
      {
        if (alternativeBounds[node] != null)
        {
          return true;
        }
      }
      return false;
    }

    internal HierarchicalSelfLoopRouter CreateSelfLoopRouter(GridSpacingInfo gridSpacing, LabelLayoutSupport labelSupport)
    {
      LayoutOrientation orientation = hierarchicalLayout.LayoutOrientation;
      MirroredOrientations mirroredOrientations = hierarchicalLayout.LayoutStages.Get<OrientationStage>()?.MirroredOrientations
                                                  ?? MirroredOrientations.BottomToTop;
      var router = new HierarchicalSelfLoopRouter(orientation, mirroredOrientations, gridSpacing, labelSupport, hierarchicalLayout.DefaultEdgeDescriptor);
      bool routeNonIncrementalSelfLoopsFromScratch = true.Equals(GetAlgorithmProperty("y.layout.hierarchic.incremental.routeNonIncrementalSelfloopsFromScratch"));
      bool fromSketch = hierarchicalLayout.FromSketchMode;
      // Self-loops are routed from scratch except in from-sketch mode, where this property is
      // needed.
      router.SetRouteFromScratch(!fromSketch || routeNonIncrementalSelfLoopsFromScratch);
      return router;
    }

    private GridComponentSupport CreateGridComponentSupport(HierarchicalLayoutContext layoutContext, GridSpacingInfo gridSpacing,
      LabelLayoutSupport labelSupport, EdgeLabelSupport edgeLabelSupport)
    {
      var componentSupport = new GridComponentSupport(layoutContext, gridSpacing, labelSupport, edgeLabelSupport);
      componentSupport.SetProperties(algorithmProperties);
      return componentSupport;
    }

    /// <summary>
    /// An IConvertible value sets the minimum group distance, parsed with the invariant culture. A
    /// bool value sets whether the first and last segment lengths are considered.
    /// </summary>
    private GroupingSupport CreateGroupingSupport(LayoutGraph graph, HierarchicalLayoutContext layoutContext, IMapper<Node, LayoutGrid.Column> columns)
    {
      var groupingSupport = new GroupingSupport(graph, layoutContext, columns);
      object option = GetAlgorithmProperty("GroupingSupport.minimumGroupDistance");
      var minimumGroupDistance = option as IConvertible;
      if (minimumGroupDistance != null)
      {
        groupingSupport.SetMinimumGroupDistance(minimumGroupDistance.ToDouble(CultureInfo.InvariantCulture));
      }

      option = GetAlgorithmProperty("GroupingSupport.minimumFirstLastSegmentLengthConsiderationEnabled");
      if (option is bool considerSegmentLength)
      {
        groupingSupport.SetMinimumFirstLastSegmentLengthConsidered(considerSegmentLength);
      }
      return groupingSupport;
    }

    private NodeLabelSizeSupport CreateNodeLabelSizeSupport(LabelLayoutSupport labelSupport)
    {
      var nodeLabelSizeSupport = new NodeLabelSizeSupport(labelSupport);
      if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.minimumNodeToEdgeLabelDist") is double distance)
      {
        nodeLabelSizeSupport.SetMinimumNodeToEdgeLabelDistance(distance);
      }
      return nodeLabelSizeSupport;
    }

    private LabelLayoutSupport CreateLabelLayoutSupport(LayoutGraph graph, NodeLabelSupport nodeLabelSupport, GridSpacingInfo gridSpacing,
      NodeLayoutManager nodeLayoutManager, IncrementalGroupSupport groupSupport)
    {
      // Label spacing defaults to 10 and layer compression to on. Each can be overridden by a
      // property of the exact type double or bool.
      double labelToLabelDistance = 10d;
      if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.labelToLabelDist") is double customLabelDistance)
      {
        labelToLabelDistance = customLabelDistance;
      }

      double labelToElementDistance = 10d;
      if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.labelToElementDist") is double customElementDistance)
      {
        labelToElementDistance = customElementDistance;
      }

      bool useLayerCompression = true;
      if (GetAlgorithmProperty("y.layout.hierarchic.incremental.HierarchicLayouter.useLayerCompression") is bool customCompression)
      {
        useLayerCompression = customCompression;
      }

      return new LabelLayoutSupport(graph, nodeLabelSupport, gridSpacing, nodeLayoutManager, groupSupport,
        labelToLabelDistance, labelToElementDistance, useLayerCompression);
    }

    /// <summary>
    /// Returns null when no node and no edge carries a sequence constraint, so sequencing skips the
    /// constraint steps.
    /// </summary>
    private W3.IHierarchicalConstraintSupport CreateSequenceConstraintSupport(LayoutGraph graph, EdgeGroupingSupport edgeGroupingSupport)
    {
      var nodeConstraints = graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
      var edgeConstraints = graph.Context.GetItemData<W3.OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
      if ((nodeConstraints == null || graph.Nodes.All(node => nodeConstraints[node] == null))
          && (edgeConstraints == null || graph.Edges.All(edge => edgeConstraints[edge] == null)))
      {
        return null;
      }

      bool keepInterGroupConstraints = true.Equals(GetAlgorithmProperty("HierarchicLayouter.keepInterGroupConstraints"));
      bool useShortestPathSuccessors = true.Equals(GetAlgorithmProperty("HierarchicLayouter.useAllPairShortestPathBasedSuccessorCalculation"));
      return new W3.SequenceConstraintLayerer(true.Equals(GetAlgorithmProperty("GraphBasedSequenceConstraintSupport.noFastUpdates")),
        keepInterGroupConstraints, useShortestPathSuccessors, null);
    }

    private ICoordinateSupport CreateCoordinateSupport(GridComponentSupport componentSupport, GroupingSupport groupingSupport,
      GridSpacingInfo gridSpacing, NodeLayoutManager nodeLayoutManager, IncrementalGroupSupport groupSupport)
    {
      bool compactLayers = false;
      var defaultCoordinateAssigner = this.CoordinateAssigner as CoordinateAssigner;
      if (defaultCoordinateAssigner != null)
      {
        // Layers are compacted only when the default assigner does not separate them.
        compactLayers = !defaultCoordinateAssigner.SeparateLayers;
      }

      var coordinateSupport = new CoordinateSupport(componentSupport, groupingSupport, hierarchicalLayout.layoutGrid,
        gridSpacing, nodeLayoutManager, groupSupport, compactLayers);
      coordinateSupport.Configure(algorithmProperties, hierarchicalLayout);
      return coordinateSupport;
    }

    private static void SelectPortCandidatesAfterLayering(IPortCandidateSelector portCandidateSelector, LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      // The selector runs first. Then regular ends without any candidates get a free candidate on
      // the side facing the other end. Example: source in layer 1 and target in layer 3 give a
      // difference of 2, so the source gets the bottom side and the target the top side.
      // Same-layer edges are skipped.
      if (portCandidateSelector != null)
      {
        portCandidateSelector.SelectAfterLayering(graph, layoutContext);
      }

      var bottomCandidate = LayoutPortCandidate.CreateFree(PortSides.Bottom, 0d, 1, null);
      var topCandidate = LayoutPortCandidate.CreateFree(PortSides.Top, 0d, 1, null);
      var itemFactory = layoutContext.ItemFactory;
      foreach (var edge in graph.Edges)
      {
        var edgeContext = layoutContext.GetEdgeContext(edge);
        var sourceContext = layoutContext.GetNodeContext(edge.Source);
        var targetContext = layoutContext.GetNodeContext(edge.Target);
        int layerDifference = targetContext.Layer - sourceContext.Layer;
        if (layerDifference == 0)
        {
          continue;
        }

        // Edge candidates are ignored only when there is no selector. A candidate that is already
        // concrete is kept.
        if (sourceContext.Type == HierarchicalLayoutNodeType.Regular && !HasNodePortCandidates(edge.Source)
            && (edgeContext.SourcePortCandidates == null || portCandidateSelector == null))
        {
          var selected = edgeContext.SelectedSourcePortCandidate;
          if (selected == null || !selected.IsConcrete)
          {
            if (selected != null && selected.IsConcrete)
            {
              var side = layerDifference > 0 ? PortSides.Bottom : PortSides.Top;
              itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFixed(edge, true, side));
            }
            else
            {
              itemFactory.SetSelectedPortCandidate(edge, true, layerDifference > 0 ? bottomCandidate : topCandidate);
            }
          }
        }

        if (targetContext.Type == HierarchicalLayoutNodeType.Regular
            && (edgeContext.TargetPortCandidates == null || portCandidateSelector == null)
            && !HasNodePortCandidates(edge.Target))
        {
          var selected = edgeContext.SelectedTargetPortCandidate;
          if (selected == null || !selected.IsConcrete)
          {
            if (selected != null && selected.IsConcrete)
            {
              var side = layerDifference > 0 ? PortSides.Top : PortSides.Bottom;
              itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFixed(edge, false, side));
            }
            else
            {
              itemFactory.SetSelectedPortCandidate(edge, false, layerDifference > 0 ? topCandidate : bottomCandidate);
            }
          }
        }
      }
    }

    private static bool HasNodePortCandidates(Node node)
    {
      return node.Graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey)?[node] != null;
    }

    /// <summary>
    /// Removes the incremental nodes and edges from the sequenced graph so that they can be reinserted later.
    /// </summary>
    private HiddenElements HideIncrementalElements(LayoutGraph graph, HierarchicalLayoutContext layoutContext,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, GroupingSupport groupingSupport)
    {
      var hiddenElements = new HiddenElements();
      var layers = layoutContext.Layers;
      var incremental = graph.CreateNodeDataMap<bool>();
      var alternativeGroupBounds = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);

      for (int i = 0; i < layers.Count; i++)
      {
        for (var cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          var nodeContext = layoutContext.GetNodeContext(node);
          if (nodeContext.Type == HierarchicalLayoutNodeType.Regular
              && (nodeContext.IncrementalHint == IncrementalNodeHint.LayerIncrementally
                  || nodeContext.IncrementalHint == IncrementalNodeHint.SequenceIncrementally)
              && (alternativeGroupBounds == null || alternativeGroupBounds[node] == null))
          {
            incremental[node] = true;
          }
        }
      }

      var insideGroups = groupingSupport.MarkNodesInsideGroups(graph, layoutContext, alternativeGroupBounds, null);
      for (int i = 0; i < layers.Count; i++)
      {
        for (var cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          if (IsIncrementalProxy(node, layoutContext.GetNodeContext(node), layoutContext, edgeHints, incremental, insideGroups, groupingSupport))
          {
            incremental[node] = true;
          }
        }
      }

      for (int i = 0; i < layers.Count; i++)
      {
        for (var cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          if (IsIncrementalGroupConnector(node, layoutContext.GetNodeContext(node), layoutContext, edgeHints, incremental))
          {
            incremental[node] = true;
          }
        }
      }

      for (int i = 0; i < layers.Count; i++)
      {
        for (var cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          if (IsIncrementalDummy(node, layoutContext.GetNodeContext(node), layoutContext, edgeHints, incremental, insideGroups))
          {
            incremental[node] = true;
          }
        }
      }

      groupingSupport.MarkBorderNodesToIgnore(layoutContext, incremental);

      var interGroupEdgeEndpoints = new HashedSet<Node>();
      foreach (var edge in graph.Edges)
      {
        // Edges with hints are removed, either on their own or through their original edge. The
        // ends of inter-group edges are collected and stay in the graph.
        if (HasEdgeHint(edge, edgeHints) || HasEdgeHint(HierarchicalLayout.GetOriginalEdge(edge, layoutContext), edgeHints))
        {
          graph.Remove(edge);
          hiddenElements.SequenceIncrementalEdges.Add(edge);
        }
        else if (groupingSupport.IsInterGroupEdge(edge))
        {
          interGroupEdgeEndpoints.Add(edge.Source);
          interGroupEdgeEndpoints.Add(edge.Target);
        }
      }

      for (int i = 0; i < layers.Count; i++)
      {
        var layerNodes = layers[i].Nodes;
        for (var cell = layerNodes.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          if (incremental[node])
          {
            // Marked nodes that end an inter-group edge stay in the graph and in their layer, but
            // are still listed so that they are flagged as incremental later.
            if (!interGroupEdgeEndpoints.Contains(node))
            {
              foreach (var edge in node.Edges)
              {
                graph.Remove(edge);
                hiddenElements.SequenceIncrementalEdges.Add(edge);
              }
              graph.Remove(node);
              layerNodes.RemoveCell(cell);
            }
            hiddenElements.SequenceIncrementalNodes.Add(node);
          }
        }
      }

      // The group structure is rebuilt because layers lost nodes, and the temporary marks are
      // disposed.
      groupingSupport.RebuildStructure(layoutContext);
      graph.DisposeDataMap(incremental);
      return hiddenElements;
    }

    /// <summary>
    /// A source group node counts as incremental only when every in-edge is incremental, judged by
    /// its source, its associated edge, or a hint. A node with no in-edges returns false. Target
    /// group nodes work the same way through their out-edges.
    /// </summary>
    private static bool IsIncrementalGroupConnector(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, IMapper<Node, bool> incremental)
    {
      if (nodeContext.Type == HierarchicalLayoutNodeType.SourceGroupNode)
      {
        if (incremental[node])
        {
          return true;
        }

        bool result = false;
        for (var inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
        {
          bool edgeIncremental = incremental[inEdge.Source];
          if (!edgeIncremental)
          {
            var associatedEdge = layoutContext.GetEdgeContext(inEdge).AssociatedEdge;
            edgeIncremental = incremental[associatedEdge.Target]
                              || IsIncrementalGroupConnector(associatedEdge.Source, layoutContext.GetNodeContext(associatedEdge.Source), layoutContext, edgeHints, incremental)
                              || HasEdgeHint(associatedEdge, edgeHints);
          }

          if (edgeIncremental)
          {
            result = true;
          }
          else
          {
            result = false;
            break;
          }
        }
        return result;
      }

      if (nodeContext.Type == HierarchicalLayoutNodeType.TargetGroupNode)
      {
        if (incremental[node])
        {
          return true;
        }

        bool result = false;
        for (var outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
        {
          bool edgeIncremental = incremental[outEdge.Target];
          if (!edgeIncremental)
          {
            var associatedEdge = layoutContext.GetEdgeContext(outEdge).AssociatedEdge;
            edgeIncremental = incremental[associatedEdge.Source]
                              || IsIncrementalGroupConnector(associatedEdge.Target, layoutContext.GetNodeContext(associatedEdge.Target), layoutContext, edgeHints, incremental)
                              || HasEdgeHint(associatedEdge, edgeHints);
          }

          if (edgeIncremental)
          {
            result = true;
          }
          else
          {
            result = false;
            break;
          }
        }
        return result;
      }

      return false;
    }

    /// <summary>
    /// Callers reach this only when edge hints exist, so the mapper is not null here.
    /// </summary>
    private static bool HasEdgeHint(Edge edge, IMapper<Edge, IncrementalEdgeHint> edgeHints)
    {
      return edgeHints[edge] != IncrementalEdgeHint.None;
    }

    /// <summary>
    /// A back-loop proxy is incremental when its node or either end is marked, or when its edge or
    /// that edge's own associated edge has a hint. For recursive edge bends, the group membership
    /// of the ends decides which end counts.
    /// </summary>
    private static bool IsIncrementalProxy(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, IMapper<Node, bool> incremental, IMapper<Node, bool> insideGroups,
      GroupingSupport groupingSupport)
    {
      if (nodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy
          || nodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy)
      {
        bool result = incremental[nodeContext.AssociatedNode]
                      || incremental[nodeContext.AssociatedEdge.Source]
                      || incremental[nodeContext.AssociatedEdge.Target];
        if (!result)
        {
          var associatedEdge = nodeContext.AssociatedEdge;
          result = HasEdgeHint(associatedEdge, edgeHints);
          if (!result)
          {
            var edgeContext = layoutContext.GetEdgeContext(associatedEdge);
            if (edgeContext != null && edgeContext.AssociatedEdge != null)
            {
              result = HasEdgeHint(edgeContext.AssociatedEdge, edgeHints);
            }
          }
        }
        return result;
      }

      if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
      {
        var associatedEdge = nodeContext.AssociatedEdge;
        bool result = HasEdgeHint(associatedEdge, edgeHints);
        if (!result)
        {
          var source = associatedEdge.Source;
          var target = associatedEdge.Target;
          if (groupingSupport.IsInterGroupEdge(associatedEdge))
          {
            if (insideGroups[node])
            {
              if (insideGroups[source] && layoutContext.GetNodeContext(source).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
              {
                result = incremental[source];
              }
              else if (insideGroups[target] && layoutContext.GetNodeContext(target).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
              {
                result = incremental[target];
              }
            }
            else
            {
              result = incremental[source] && incremental[target];
            }
          }
          else
          {
            result = incremental[source] || incremental[target];
          }
        }
        return result;
      }

      return false;
    }

    /// <summary>
    /// Each dummy type is incremental when the elements it stands for are incremental. Grid
    /// component bus nodes always are. The same-layer center node reads two same-layer edges in a
    /// row.
    /// </summary>
    private static bool IsIncrementalDummy(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, IMapper<Node, bool> incremental, IMapper<Node, bool> insideGroups)
    {
      switch (nodeContext.Type)
      {
        case HierarchicalLayoutNodeType.ProxyForEdgeAtGroup:
        {
          // A group proxy with more than one edge is incremental only when every edge is hinted or
          // leads to an incremental node.
          if (nodeContext.SameLayerEdgeCount + node.Degree > 1)
          {
            for (var cell = nodeContext.FirstSameLayerEdgeCell; cell != null; cell = cell.Next)
            {
              var originalEdge = HierarchicalLayout.GetOriginalEdge(cell.Info, layoutContext);
              if (!HasEdgeHint(originalEdge, edgeHints) && !incremental[originalEdge.Opposite(node)])
              {
                return false;
              }
            }

            foreach (var edge in node.Edges)
            {
              var originalEdge = HierarchicalLayout.GetOriginalEdge(edge, layoutContext);
              if (!HasEdgeHint(originalEdge, edgeHints) && !incremental[originalEdge.Opposite(node)])
              {
                return false;
              }
            }
            return true;
          }

          var associatedEdge = nodeContext.AssociatedEdge;
          return HasEdgeHint(associatedEdge, edgeHints) || incremental[associatedEdge.Opposite(node)];
        }
        case HierarchicalLayoutNodeType.GridComponentBusNode:
          return true;
        case HierarchicalLayoutNodeType.SourceBackLoopProxy:
        {
          var associatedNode = nodeContext.AssociatedNode;
          if (layoutContext.GetNodeContext(associatedNode).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && incremental[associatedNode])
          {
            return true;
          }
          if (HasEdgeHint(nodeContext.AssociatedEdge, edgeHints))
          {
            return true;
          }
          if (nodeContext.FirstSameLayerEdgeCell == null)
          {
            return false;
          }
          var source = nodeContext.FirstSameLayerEdgeCell.Info.Source;
          if (layoutContext.GetNodeContext(source).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
          {
            return false;
          }
          return incremental[source];
        }
        case HierarchicalLayoutNodeType.TargetBackLoopProxy:
        {
          var associatedNode = nodeContext.AssociatedNode;
          if (layoutContext.GetNodeContext(associatedNode).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && incremental[associatedNode])
          {
            return true;
          }
          if (HasEdgeHint(nodeContext.AssociatedEdge, edgeHints))
          {
            return true;
          }
          if (nodeContext.FirstSameLayerEdgeCell == null)
          {
            return false;
          }
          var target = nodeContext.FirstSameLayerEdgeCell.Info.Target;
          if (layoutContext.GetNodeContext(target).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
          {
            return false;
          }
          return incremental[target];
        }
        case HierarchicalLayoutNodeType.SameLayerCenterNode:
        {
          if (HasEdgeHint(nodeContext.AssociatedEdge, edgeHints))
          {
            return true;
          }
          var cell = nodeContext.FirstSameLayerEdgeCell;
          var sameLayerEdge = cell.Info;
          if (HasEdgeHint(sameLayerEdge, edgeHints) || incremental[sameLayerEdge.Opposite(node)])
          {
            return true;
          }
          cell = cell.Next;
          sameLayerEdge = cell.Info;
          return HasEdgeHint(sameLayerEdge, edgeHints) || incremental[sameLayerEdge.Opposite(node)];
        }
        case HierarchicalLayoutNodeType.Bend:
        {
          var associatedEdge = nodeContext.AssociatedEdge;
          if (HasEdgeHint(associatedEdge, edgeHints))
          {
            return true;
          }
          // When exactly one end of a bend's edge is inside a group, the bend counts only if it is
          // inside too and that end is incremental.
          if (insideGroups[associatedEdge.Source] != insideGroups[associatedEdge.Target])
          {
            return insideGroups[node]
                   && (insideGroups[associatedEdge.Source] ? incremental[associatedEdge.Source] : incremental[associatedEdge.Target]);
          }
          return incremental[associatedEdge.Source] || incremental[associatedEdge.Target];
        }
        default:
          return false;
      }
    }

    /// <summary>
    /// Nodes not in the graph are reinserted into the layer stored in their context. Nodes that
    /// stayed are only flagged. Edges come back without bends.
    /// </summary>
    private void ReinsertHiddenElements(HiddenElements hiddenElements, IMapper<Node, bool> incrementalNodes, LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      var layers = layoutContext.Layers;
      for (int i = 0; i < hiddenElements.SequenceIncrementalNodes.Count; i++)
      {
        var node = hiddenElements.SequenceIncrementalNodes[i];
        if (!graph.Contains(node))
        {
          graph.Reinsert(node);
          layers[layoutContext.GetNodeContext(node).Layer].Add(node);
          incrementalNodes[node] = true;
        }
        else
        {
          incrementalNodes[node] = true;
        }
      }

      for (int i = 0; i < hiddenElements.SequenceIncrementalEdges.Count; i++)
      {
        var edge = hiddenElements.SequenceIncrementalEdges[i];
        graph.Reinsert(edge);
        edge.ClearBends();
      }
    }

    /// <summary>
    /// Group nodes are never hidden. Layer-incremental nodes are removed with all their edges.
    /// Sequence-incremental nodes stay, and only their edges that are not helper edges are removed.
    /// </summary>
    private HiddenElements HideIncrementalItems(LayoutGraph graph, IMapper<Node, IncrementalNodeHint> nodeHints,
      IMapper<Edge, IncrementalEdgeHint> edgeHints, GroupingSupport groupingSupport, IMapper<Edge, Edge> replacedEdges)
    {
      var hiddenItems = new HiddenElements();
      if (nodeHints != null)
      {
        foreach (var node in graph.Nodes)
        {
          if (groupingSupport == null || !groupingSupport.IsGroupNode(node))
          {
            var hint = nodeHints[node];
            if (hint == IncrementalNodeHint.LayerIncrementally)
            {
              hiddenItems.LayerIncrementalNodes.Add(node);
            }
            else if (hint == IncrementalNodeHint.SequenceIncrementally)
            {
              hiddenItems.SequenceIncrementalNodes.Add(node);
            }
          }
        }

        for (int i = 0; i < hiddenItems.LayerIncrementalNodes.Count; i++)
        {
          var node = hiddenItems.LayerIncrementalNodes[i];
          foreach (var edge in node.Edges.ToList())
          {
            hiddenItems.LayerIncrementalEdges.Add(edge);
            graph.Remove(edge);
          }
          graph.Remove(node);
        }

        for (int i = 0; i < hiddenItems.SequenceIncrementalNodes.Count; i++)
        {
          foreach (var edge in hiddenItems.SequenceIncrementalNodes[i].Edges)
          {
            if (replacedEdges[edge] == null)
            {
              hiddenItems.SequenceIncrementalEdges.Add(edge);
              graph.Remove(edge);
            }
          }
        }
      }

      // Remaining hinted edges that are not helper edges are removed: sequence hints go to the
      // sequence list, every other hint to the layer list.
      if (edgeHints != null)
      {
        foreach (var edge in graph.Edges)
        {
          if (replacedEdges[edge] == null)
          {
            var hint = edgeHints[edge];
            if (hint != IncrementalEdgeHint.None)
            {
              if (hint == IncrementalEdgeHint.SequenceIncrementally)
              {
                hiddenItems.SequenceIncrementalEdges.Add(edge);
                graph.Remove(edge);
              }
              else
              {
                hiddenItems.LayerIncrementalEdges.Add(edge);
                graph.Remove(edge);
              }
            }
          }
        }
      }
      return hiddenItems;
    }

    /// <summary>
    /// Layer-incremental nodes are reinserted and flagged. An edge is reinserted only when both
    /// ends are in the graph, and any other edge stays in its list.
    /// </summary>
    private void ReinsertIncrementalItems(ILayerAssigner incrementalLayerAssigner, LayoutGraph graph, HierarchicalLayoutContext layoutContext,
      HiddenElements hiddenItems, IMapper<Node, bool> incrementalNodes, IMapper<Node, bool> layerIncrementalNodes)
    {
      foreach (var node in hiddenItems.LayerIncrementalNodes)
      {
        graph.Reinsert(node);
        incrementalNodes[node] = true;
      }

      var index = 0;
      while (index < hiddenItems.LayerIncrementalEdges.Count)
      {
        var edge = hiddenItems.LayerIncrementalEdges[index];
        if (edge != null && graph.Contains(edge.Source) && graph.Contains(edge.Target))
        {
          graph.Reinsert(edge);
          hiddenItems.LayerIncrementalEdges.RemoveAt(index);
        }
        else
        {
          index++;
        }
      }

      // Re-layering runs only when layer-incremental nodes existed. The constraint assigner then
      // sees only those nodes as incremental.
      if (hiddenItems.LayerIncrementalNodes.Count > 0)
      {
        // re-layer graph with the incremental nodes
        var constraintAssigner = incrementalLayerAssigner as ConstraintIncrementalLayerAssigner;
        if (constraintAssigner != null)
        {
          constraintAssigner.SetIncrementalNodes(layerIncrementalNodes);
        }
        incrementalLayerAssigner.AssignLayers(graph, layoutContext);
      }

      // Sequence edges come back after re-layering, again only when both ends are present.
      var sequenceIndex = 0;
      while (sequenceIndex < hiddenItems.SequenceIncrementalEdges.Count)
      {
        var edge = hiddenItems.SequenceIncrementalEdges[sequenceIndex];
        if (graph.Contains(edge.Source) && graph.Contains(edge.Target))
        {
          graph.Reinsert(edge);
          hiddenItems.SequenceIncrementalEdges.RemoveAt(sequenceIndex);
        }
        else
        {
          sequenceIndex++;
        }
      }
    }

    private bool IsCompactComponentArrangement()
    {
      return hierarchicalLayout.ComponentArrangementPolicy == ComponentArrangementPolicy.Compact;
    }

    /// <summary>
    /// The segment length grows by tan(π/8) times the edge thickness. Example: length 10 and
    /// thickness 2 give about 10.83. Without a descriptor the length is 20.
    /// </summary>
    internal static double GetMinimumLoopSegmentLength(HierarchicalLayoutEdgeContext edgeContext)
    {
      if (edgeContext != null && edgeContext.EdgeDescriptor != null)
      {
        return edgeContext.EdgeDescriptor.MinimumOctilinearSegmentLength + Math.Tan(Math.PI / 8) * edgeContext.Thickness;
      }
      return 20d;
    }

    /// <summary>
    /// Group and bus dummies take the thickest edge they touch. Other dummies take half their
    /// edge's thickness. Example: thickness 4 gives 2. With no associated edge the result is 0.
    /// </summary>
    internal static double GetDummyNodeThickness(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext)
    {
      HierarchicalLayoutNodeType nodeType = nodeContext.Type;
      if (nodeType == HierarchicalLayoutNodeType.SourceGroupNode
          || nodeType == HierarchicalLayoutNodeType.TargetGroupNode
          || nodeType == HierarchicalLayoutNodeType.GridComponentBusNode)
      {
        double maxThickness = 0d;
        foreach (Edge edge in node.Edges)
        {
          HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
          maxThickness = Math.Max(maxThickness, edgeContext.Thickness);
        }
        return maxThickness;
      }

      if (nodeContext.AssociatedEdge != null)
      {
        return layoutContext.GetEdgeContext(nodeContext.AssociatedEdge).Thickness * 0.5;
      }

      return 0d;
    }

    /// <summary>
    /// The result is rounded down to whole milliseconds. Example: 1234 ms × 0.2 = 246.8, which
    /// becomes 246 ms.
    /// </summary>
    private static TimeSpan ScaleDuration(TimeSpan timeSpan, double factor)
    {
      return TimeSpan.FromMilliseconds(Math.Floor(timeSpan.TotalMilliseconds * factor));
    }

    /// <summary>
    /// Collects every visited node and every parent except the root, so the set holds the
    /// descendants but not the root. RemoveGroupInternalEdges adds the root itself.
    /// </summary>
    private sealed class DescendantCollector : GroupingSupport.INodeVisitor
    {
      private readonly Node root;
      private readonly HashedSet<Node> descendants;

      public DescendantCollector(Node root, HashedSet<Node> descendants)
      {
        this.root = root;
        this.descendants = descendants;
      }

      public void Visit(Node node, Node parent)
      {
        if (parent != null && parent != root)
        {
          descendants.Add(parent);
        }
        descendants.Add(node);
      }
    }

    /// <summary>
    /// Holds the four lists of nodes and edges hidden for incremental layering or sequencing until
    /// they are put back.
    /// </summary>
    internal sealed class HiddenElements
    {
      internal readonly IList<Node> LayerIncrementalNodes;
      internal readonly IList<Node> SequenceIncrementalNodes;
      internal readonly IList<Edge> LayerIncrementalEdges;
      internal readonly IList<Edge> SequenceIncrementalEdges;

      public HiddenElements()
      {
        LayerIncrementalNodes = new List<Node>(120);
        SequenceIncrementalNodes = new List<Node>(120);
        LayerIncrementalEdges = new List<Edge>(120);
        SequenceIncrementalEdges = new List<Edge>(120);
      }
    }

    /// <summary>
    /// Whether the remaining graph of a recursive group layering is sized by its largest nodes.
    /// Nothing in this version sets it, so it stays false.
    /// </summary>
    internal bool UseMaxSizeRemainingGraph { get; set; }

    /// <summary>
    /// The hint data of one level of a recursive group layering, to be contracted onto the group
    /// nodes of that level and restored afterwards.
    /// </summary>
    internal ContractedYGraph GetContractedHintGraph(LayoutGraphCycleRemover cycleRemover, LayoutGraphRouteDefinition routeDefinition)
    {
      return new ContractedYGraph(cycleRemover, routeDefinition);
    }

    /// <summary>
    /// The incremental nodes and edges that a recursive group layering takes out of one level
    /// before it is layered and puts back afterwards.
    /// </summary>
    internal sealed class IncrementalElements
    {
      internal readonly IList<Node> Nodes = new List<Node>();
      internal readonly IList<Edge> Edges = new List<Edge>();
      internal readonly IList<Edge> RemainingEdges = new List<Edge>();
    }
  }
}
