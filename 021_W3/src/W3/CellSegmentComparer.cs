/*
 * Orders the edge segments that share a routing cell so that consecutive segments cross as little
 * as possible, and exposes that order as a comparer. The constructor visits each Channel not
 * marked visited and gives every pair of its segments an order value from their location ranges
 * and the bends at their ends. That value is stored as a fixed pair decision, added as a weight to
 * an EdgeOrderGraph with one node per edge side, or both. A cell with fixed decisions is reordered
 * at once by a small topological sort. Cycles in the order graph are then broken, a
 * priority-driven topological sort gives forward and backward ranks per edge, and Compare answers
 * from fixed decisions first and from those ranks otherwise.
 */
#region
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
#endregion

namespace W3
{
  /// <summary>
  ///   Compares the segments of <see cref="Edge" />s that pass through the same cell.
  ///   The local orders of all cells are calculated in advance such that the
  ///   number of crossings between the segments is kept small.
  /// </summary>
  internal sealed class CellSegmentComparer : IComparer<EdgeSegmentCell>
  {
    /// <summary>
    /// Cells whose segments are ordered; they are read only while the constructor runs.
    /// </summary>
    private readonly YList<Channel> cells;

    /// <summary>
    /// Per-edge routes, used to find the segment before and after a given segment of the same edge.
    /// </summary>
    private readonly PathSearchResults edgeRoutes;

    /// <summary>
    /// Decisions made outright, keyed by the ordered pair of representative segments; a negative
    /// value makes Compare put First before Second. Only one direction is stored, so lookups must
    /// also try the reversed pair and negate it.
    /// </summary>
    private readonly IDictionary<CellSegmentComparer.SegmentPair, int> fixedOrders;

    /// <summary>
    /// Supplies the graph whose edge count sizes the order graph and both rank arrays, plus the
    /// abort controller and the remaining time budget.
    /// </summary>
    private readonly zaldaNia.Layout.Router.PathSearchConfiguration configuration;

    // calculated edge orders for both sides of the edges.
    private int[] forwardOrder;
    /// <summary>
    /// Both arrays are indexed by edge Index, and smaller values sort first in Compare.
    /// </summary>
    private int[] backwardOrder;

    // reused by the acyclicity test.
    private int[] inDegreeCounters;
    /// <summary>
    /// The scratch arrays are grown when a graph with more nodes is tested and otherwise reset and
    /// reused.
    /// </summary>
    private RingQueue<Node> nodeQueue;

    public CellSegmentComparer(YList<Channel> cells, PathSearchResults edgeRoutes, zaldaNia.Layout.Router.PathSearchConfiguration configuration)
    {
      this.cells = cells;
      this.edgeRoutes = edgeRoutes;
      this.configuration = configuration;
      fixedOrders = new Myk<CellSegmentComparer.SegmentPair, int>();
      // Must come last: CalculateOrders reads cells, edgeRoutes and configuration and fills
      // fixedOrders, so every field has to be set before it runs.
      CalculateOrders();
    }

    /// <summary>
    ///   Compares consecutive <see cref="Edge" />s in a given cell.
    /// </summary>
    public int Compare(EdgeSegmentCell first, EdgeSegmentCell second)
    {
      // Fixed decisions are stored under the representatives of adjustment groups, so both
      // segments are mapped to their representative before the lookup; a segment without
      // adjustment info stands for itself.
      EdgeSegmentCell firstKey = first.GetAdjustmentInfo() != null ? first.GetAdjustmentInfo().GetRepresentative() : first;
      EdgeSegmentCell secondKey = second.GetAdjustmentInfo() != null ? second.GetAdjustmentInfo().GetRepresentative() : second;
      var pair = new CellSegmentComparer.SegmentPair(firstKey, secondKey);

      if (fixedOrders.ContainsKey(pair))
      {
        return fixedOrders[pair];
      }

      // SegmentPair is ordered, so a decision stored as (second, first) is found only this way,
      // and its sign is flipped.
      var reversePair = new CellSegmentComparer.SegmentPair(secondKey, firstKey);

      if (fixedOrders.ContainsKey(reversePair))
      {
        return -fixedOrders[reversePair];
      }

      // A vertical segment counts as forward when it runs Up, a horizontal one when it runs Right;
      // a forward segment reads its edge's rank from forwardOrder, any other from backwardOrder.
      bool firstForward = first.IsVertical() ? first.GetDirection() == Direction.Up : Direction.Right == first.GetDirection();
      bool secondForward = second.IsVertical() ? second.GetDirection() == Direction.Up : Direction.Right == second.GetDirection();

      int firstOrder = firstForward ? forwardOrder[first.GetEdge().Index] : backwardOrder[first.GetEdge().Index];
      int secondOrder = secondForward ? forwardOrder[second.GetEdge().Index] : backwardOrder[second.GetEdge().Index];
      // Negative when the first segment ranks lower. Two segments of the same edge and side read
      // the same rank and compare as 0.
      return firstOrder - secondOrder;
    }

    /// <summary>
    ///   Calculates the comparisons between all edge-ports of one cell and
    ///   save the crossings within a dictionary.
    /// </summary>
    private void CalculateOrders()
    {
      // A single order graph gathers the weights of all cells, so the ranks are solved once across
      // all cells and not per cell.
      var orderGraph = new CellSegmentComparer.EdgeOrderGraph(this, configuration.Graph);

      for (ListCell<Channel> cell = cells.FirstCell; cell != null; cell = cell.Next)
      {
        Channel cellInfo = cell.Info;

        // A cell that reports IsVisited adds neither fixed decisions nor graph weights.
        if (cellInfo.IsVisited())
        {
          continue;
        }

        CalculateCellOrders(cellInfo, orderGraph);
      }

      // The ranks can only be computed after every cell has added its weights.
      ExtractOrders(orderGraph);
    }

    /// <summary>
    ///   Calculates the local orders of the edge segments within one cell.
    /// </summary>
    private void CalculateCellOrders(Channel cell, CellSegmentComparer.EdgeOrderGraph orderGraph)
    {
      ArrayList<EdgeSegmentCell> segments = cell.GetSegments();
      CellSegmentComparer.NeighborInfo[] neighbors = new CellSegmentComparer.NeighborInfo[segments.Size()];
      // neighbors and cellInfos are indexed like segments, so position i in each array describes
      // segments.Get(i).
      CellSegmentComparer.EdgeCellInfo[] cellInfos = CreateEdgeCellInfos(cell);

      for (int index = 0; index < segments.Size(); index++)
      {
        neighbors[index] = CreateNeighborInfo(segments.Get(index));
      }

      // Gathers the fixed decisions of this cell so its segment list can be reordered to agree
      // with them.
      var fixedPairs = new List<CellSegmentComparer.SegmentPair>();

      for (int i = 0; i < segments.Size(); i++)
      {
        EdgeSegmentCell segment = segments.Get(i);
        CellSegmentComparer.NeighborInfo segmentNeighbors = neighbors[i];
        Edge edge = segment.GetEdge();
        zaldaNia.Layout.Router.Interval interval = segment.GetLocationRange();
        CellSegmentComparer.EdgeCellInfo info = cellInfos[i];

        for (int j = i + 1; j < segments.Size(); j++)
        {
          var order = 0;
          EdgeSegmentCell other = segments.Get(j);

          // Segments in one adjustment group share a representative and are kept together, so no
          // order between them is recorded.
          if (segment.GetAdjustmentInfo() != null && (object)segment.GetAdjustmentInfo() == (object)other.GetAdjustmentInfo())
          {
            continue;
          }

          CellSegmentComparer.NeighborInfo otherNeighbors = neighbors[j];
          Edge otherEdge = other.GetEdge();
          zaldaNia.Layout.Router.Interval otherInterval = other.GetLocationRange();
          CellSegmentComparer.EdgeCellInfo otherInfo = cellInfos[j];
          var isFixed = false;

          // Ranges that meet at most at one end get a fixed order. Example: [0,2] against [3,5]
          // passes the test and isBefore holds, giving -5; [6,8] against [3,5] gives 5. Two equal
          // points such as [3,3] and [3,3] satisfy neither isBefore nor isAfter and stay 0.
          if (interval.Maximum <= otherInterval.Minimum || interval.Minimum >= otherInterval.Maximum)
          {
            bool isBefore = interval.Minimum < otherInterval.Maximum;
            bool isAfter = otherInterval.Minimum < interval.Maximum;

            if (isBefore)
            {
              order = -5;
              isFixed = true;
            }
            else if (isAfter)
            {
              order = 5;
              isFixed = true;
            }
            else
            {
              order = 0;
            }
          }
          else
          {
            // For overlapping ranges the order comes from the bends: each end of this segment that
            // is near the other segment adds that end's neighbor sign, and each end of the other
            // segment that is near this one subtracts its sign.
            zaldaNia.Layout.Router.Interval leading = GetLeadingPart(segment);
            zaldaNia.Layout.Router.Interval trailing = GetTrailingPart(segment);
            zaldaNia.Layout.Router.Interval otherLeading = GetLeadingPart(other);
            zaldaNia.Layout.Router.Interval otherTrailing = GetTrailingPart(other);
            var coveredOrder = 0;
            var nearOrder = 0;

            if (IsNear(leading, other))
            {
              if (IsCovered(leading, other))
              {
                coveredOrder += segmentNeighbors.Left;
              }
              else
              {
                nearOrder += segmentNeighbors.Left;
              }
            }

            if (IsNear(trailing, other))
            {
              if (IsCovered(trailing, other))
              {
                coveredOrder += segmentNeighbors.Right;
              }
              else
              {
                nearOrder += segmentNeighbors.Right;
              }
            }

            if (IsNear(otherLeading, segment))
            {
              if (IsCovered(otherLeading, segment))
              {
                coveredOrder -= otherNeighbors.Left;
              }
              else
              {
                nearOrder -= otherNeighbors.Left;
              }
            }

            if (IsNear(otherTrailing, segment))
            {
              if (IsCovered(otherTrailing, segment))
              {
                coveredOrder -= otherNeighbors.Right;
              }
              else
              {
                nearOrder -= otherNeighbors.Right;
              }
            }

            // Covered bends win over near bends and fix the order. Near bends only weight the
            // graph, and the centres, then the GetAuxiliaryInfo values, are used only when both sums are 0.
            if (coveredOrder != 0)
            {
              order += coveredOrder;
              isFixed = true;
            }
            else if (nearOrder != 0)
            {
              order += nearOrder;
            }
            else
            {
              // CompareCenters gives -1, 0 or 1 for ordinary centres, so the segment with the
              // lower centre comes first; for example centres 4.0 and 6.5 give -1.
              int centerOrder = CompareCenters(interval, otherInterval);

              if (centerOrder != 0)
              {
                order += centerOrder;
              }
              else
              {
                order += (sbyte)segment.GetAuxiliaryInfo() - (sbyte)other.GetAuxiliaryInfo();
              }
            }
          }

          // A zero order carries no preference and is dropped.
          if (order == 0)
          {
            continue;
          }

          // In this branch both segments have the default uWlc type: the weight always goes to the
          // global graph, and a disjoint or covered result is also fixed.
          if (info.Type == default(uWlc) && otherInfo.Type == default(uWlc))
          {
            if (isFixed)
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }

            orderGraph.AddOrder(segment, other, order);
          }
          else if (info.Equals(otherInfo))
          {
            if (info.Type == uWlc.JWlq)
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }
            else if (isFixed)
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }
            else
            {
              // For two segments of the same edge whose type is not JWlq and whose order was
              // neither disjoint nor covered, the sign is inverted before it is fixed.
              order = -order;
              AddFixedOrder(segment, other, order, fixedPairs);
            }
          }
          else if (info.Type == uWlc.kWlk && otherInfo.Type == uWlc.kWlk)
          {
            // Both edges have segments running in opposite directions inside this cell; the pair
            // stays a weight in the graph only when the two representatives run the same way.
            if (info.Representative.GetDirection() == otherInfo.Representative.GetDirection())
            {
              orderGraph.AddOrder(segment, other, order);
            }
            else
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }
          }
          else if (info.Type == uWlc.kWlk || otherInfo.Type == uWlc.kWlk)
          {
            if (info.Type == uWlc.JWlq || otherInfo.Type == uWlc.JWlq)
            {
              // Besides fixing this pair, the preference is passed on to the segments that follow
              // the two representatives on their routes. Its sign comes from the direction of the
              // kWlk representative: Right or Down gives -|order|, otherwise +|order|. Example:
              // order 3 and a representative running Down add -3.
              AddFixedOrder(segment, other, order, fixedPairs);
              EdgeSegmentCell nextSegment = edgeRoutes.GetPath(edge).GetNextSegmentCell(info.Representative);
              EdgeSegmentCell otherNextSegment = edgeRoutes.GetPath(otherEdge).GetNextSegmentCell(otherInfo.Representative);

              if (info.Type == uWlc.kWlk)
              {
                Direction direction = info.Representative.GetDirection();
                int weight = direction == Direction.Right || direction == Direction.Down ? -System.Math.Abs(order) : System.Math.Abs(order);
                orderGraph.AddOrder(nextSegment, otherNextSegment, weight);
              }
              else
              {
                // Here the other edge is the kWlk one, so its next segment is passed first and the
                // weight comes from its direction.
                Direction otherDirection = otherInfo.Representative.GetDirection();
                int otherWeight = otherDirection == Direction.Right || otherDirection == Direction.Down ? -System.Math.Abs(order) : System.Math.Abs(order);
                orderGraph.AddOrder(otherNextSegment, nextSegment, otherWeight);
              }
            }
            else
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }
          }
          else
          {
            if (isFixed)
            {
              AddFixedOrder(segment, other, order, fixedPairs);
            }

            orderGraph.AddOrder(segment, other, order);
          }
        }
      }

      // A cell without fixed decisions keeps its segment order.
      if (fixedPairs.Count > 0)
      {
        ReorderSegments(segments, fixedPairs);
      }
    }

    /// <summary>
    /// Without a GetMinExtension nothing counts as covered. Example: GetMinExtension [10,20] gives
    /// the open band from 8.999999 to 21.000001, so [9,21] is covered and [8,12] is not.
    /// </summary>
    private bool IsCovered(zaldaNia.Layout.Router.Interval interval, EdgeSegmentCell segment)
    {
      if (segment.GetMinExtension() == null)
      {
        return false;
      }

      // The names max and min are swapped: they hold the GetMinExtension bounds widened by 1 plus 1e-6, and
      // the interval counts as covered only when it lies strictly inside that band.
      double max = segment.GetMinExtension().Minimum - 1.0 - 1E-06;
      double min = segment.GetMinExtension().Maximum + 1.0 + 1E-06;
      return max < interval.Minimum && interval.Maximum < min;
    }

    /// <summary>
    /// Near means DistanceTo reports at most 1.0 to the segment's GetMaxExtension;
    /// CalculateCellOrders tests covered separately and lets it take precedence.
    /// </summary>
    private bool IsNear(zaldaNia.Layout.Router.Interval interval, EdgeSegmentCell segment)
    {
      return interval.DistanceTo(segment.GetMaxExtension()) <= 1.0;
    }

    /// <summary>
    ///   Adds an equality information between two consecutive
    ///   <see cref="Edge" />s of a cell.
    /// </summary>
    /// <param name="first"> the source <see cref="Edge" />. </param>
    /// <param name="second"> the target <see cref="Edge" />. </param>
    /// <param name="order"> the integer with the represents the local order. </param>
    private void AddFixedOrder(EdgeSegmentCell first, EdgeSegmentCell second, int order, List<CellSegmentComparer.SegmentPair> fixedPairs)
    {
      // The keys are taken the same way as in Compare, so stored decisions are found there.
      EdgeSegmentCell firstKey = first.GetAdjustmentInfo() != null ? first.GetAdjustmentInfo().GetRepresentative() : first;
      EdgeSegmentCell secondKey = second.GetAdjustmentInfo() != null ? second.GetAdjustmentInfo().GetRepresentative() : second;

      // Segments that share the same GetAdjustmentInfo group have the same key, and no order is stored between
      // them.
      if ((object)firstKey == (object)secondKey)
      {
        return;
      }

      // A later decision for the same ordered pair overwrites the earlier value.
      fixedOrders[new CellSegmentComparer.SegmentPair(firstKey, secondKey)] = order;
      // fixedPairs always puts first the segment that Compare places first: a negative order keeps
      // (first, second), a positive one swaps them, so ReorderSegments can draw each edge from
      // First to Second.
      fixedPairs.Add(order < 0 ? new CellSegmentComparer.SegmentPair(firstKey, secondKey) : new CellSegmentComparer.SegmentPair(secondKey, firstKey));
    }

    /// <summary>
    /// Sorts the representatives named in fixedPairs topologically, with one node per
    /// representative and one edge from each pair's First to its Second. It then expands each
    /// representative into all members of its adjustment group in that order. Segments named in no
    /// pair are handed to v3w with their original index. The list passed in is cleared and refilled
    /// with the result.
    /// </summary>
    private void ReorderSegments(ArrayList<EdgeSegmentCell> segments, List<CellSegmentComparer.SegmentPair> fixedPairs)
    {
      LayoutGraph graph = LayoutGraph.CreateStructureGraph();
      IMapper<Edge, int> weights = graph.CreateEdgeDataMap<int>();
      var orderedSegments = new ArrayList<EdgeSegmentCell>();
      HashSet<EdgeSegmentCell> handled = ListHelpers.CreateHashSet<EdgeSegmentCell>(segments.Size());
      IMapper<Node, EdgeSegmentCell> nodeToSegment = graph.CreateNodeDataMap<EdgeSegmentCell>();
      var segmentToNode = new Myk<EdgeSegmentCell, Node>();
      Node[] nodes;
      int[] order;
      ArrayList<EdgeSegmentCell> result;

      for (int index = 0; index < fixedPairs.Count; index++)
      {
        CellSegmentComparer.SegmentPair pair = fixedPairs[index];
        EdgeSegmentCell first = pair.First;
        Node source;
        Node target;
        Edge edge;

        // handled keeps a representative that appears in several pairs from getting a second node.
        if (handled.Add(first))
        {
          var firstNode = graph.CreateNode();
          segmentToNode[first] = firstNode;

          nodeToSegment[firstNode] = first;
          orderedSegments.Append(first);
        }

        EdgeSegmentCell second = pair.Second;

        if (handled.Add(second))
        {
          var secondNode = graph.CreateNode();
          segmentToNode[second] = secondNode;

          nodeToSegment[secondNode] = second;
          orderedSegments.Append(second);
        }

        source = segmentToNode[first];
        target = segmentToNode[second];
        edge = graph.CreateEdge(source, target);
        weights[edge] = 1;
      }

      nodes = graph.Collect_All_Nodes();
      // CalculateNodeOrder returns negated take positions: the node taken first gets -1, the next
      // -2, and so on.
      order = CalculateNodeOrder(graph, nodes, weights);
      var segmentOrder = new Myk<EdgeSegmentCell, int>();

      for (int x = 0; x < nodes.Length; x++)
      {
        segmentOrder[nodeToSegment[nodes[x]]] = order[x];
      }

      // Sorting descending on negated positions puts the node taken first at the front, since -1
      // sorts before -2; equal values keep their insertion order.
      orderedSegments.StableSort((segment1, segment2) => segmentOrder[segment2] - segmentOrder[segment1]);

      result = new ArrayList<EdgeSegmentCell>(orderedSegments.Size());

      for (int y = 0; y < orderedSegments.Size(); y++)
      {
        EdgeSegmentCell segment = orderedSegments.Get(y);

        if (segment.GetAdjustmentInfo() != null)
        {
          // Expanding a group marks all its members handled, so the pass below does not add them
          // again.
          foreach (EdgeSegmentCell member in segment.GetAdjustmentInfo().GetMembers())
          {
            handled.Add(member);
            result.Append(member);
          }
        }
        else
        {
          result.Append(segment);
        }
      }

      for (int index = 0; index < segments.Size(); index++)
      {
        EdgeSegmentCell segment = segments.Get(index);

        // A segment not reached by any fixed pair or reordered group keeps its old index in
        // result.
        if (handled.Add(segment))
        {
          result.v3w(index, segment);
        }
      }

      segments.ClearAll();
      segments.AppendAll(result);
    }

    /// <summary>
    ///   Determines for every <see cref="Edge" />-port within <code>cell</code>
    ///   how the segments of the same <see cref="Edge" /> are related.
    /// </summary>
    private CellSegmentComparer.EdgeCellInfo[] CreateEdgeCellInfos(Channel cell)
    {
      ArrayList<EdgeSegmentCell> segments = cell.GetSegments();
      CellSegmentComparer.EdgeCellInfo[] result = new CellSegmentComparer.EdgeCellInfo[segments.Size()];

      IDictionary<Edge, CellSegmentComparer.EdgeCellInfo> infos = new Dictionary<Edge, CellSegmentComparer.EdgeCellInfo>();

      for (int index = 0; index < segments.Size(); index++)
      {
        EdgeSegmentCell segment = segments.Get(index);
        Edge edge = segment.GetEdge();
        CellSegmentComparer.EdgeCellInfo info;

        if (infos.ContainsKey(edge))
        {
          info = infos[edge];
          info.AddSegment(segment);
        }
        else
        {
          info = new CellSegmentComparer.EdgeCellInfo(segment);
          infos[edge] = info;
        }

        result[index] = info;
      }

      return result;
    }

    private CellSegmentComparer.NeighborInfo CreateNeighborInfo(EdgeSegmentCell segment)
    {
      EdgeCellRoute route = edgeRoutes.GetPath(segment.GetEdge());
      EdgeSegmentCell previous = route.GetPreviousSegmentCell(segment);
      EdgeSegmentCell next = route.GetNextSegmentCell(segment);
      return new CellSegmentComparer.NeighborInfo(previous, segment, next);
    }

    /// <summary>
    /// Example for a horizontal segment with GetMaxExtension [0,10] and GetMinExtension [4,6]: the
    /// leading part is [0,4] and GetTrailingPart gives [6,10]. A vertical segment swaps the two.
    /// </summary>
    private zaldaNia.Layout.Router.Interval GetLeadingPart(EdgeSegmentCell segment)
    {
      if (segment.GetMinExtension() != null)
      {
        // The leading part lies before GetMinExtension in travel terms, and which end that is depends on
        // IsVertical. Without GetMinExtension the whole GetMaxExtension is used.
        if (!segment.IsVertical())
        {
          return new zaldaNia.Layout.Router.Interval(segment.GetMaxExtension().Minimum, segment.GetMinExtension().Minimum);
        }

        return new zaldaNia.Layout.Router.Interval(segment.GetMinExtension().Maximum, segment.GetMaxExtension().Maximum);
      }

      return segment.GetMaxExtension();
    }

    private zaldaNia.Layout.Router.Interval GetTrailingPart(EdgeSegmentCell segment)
    {
      if (segment.GetMinExtension() != null)
      {
        if (!segment.IsVertical())
        {
          return new zaldaNia.Layout.Router.Interval(segment.GetMinExtension().Maximum, segment.GetMaxExtension().Maximum);
        }

        return new zaldaNia.Layout.Router.Interval(segment.GetMaxExtension().Minimum, segment.GetMinExtension().Minimum);
      }

      return segment.GetMaxExtension();
    }

    /// <summary>
    /// Casting the result of Sign gives -1, 0 or 1 for ordinary centres.
    /// </summary>
    private int CompareCenters(zaldaNia.Layout.Router.Interval first, zaldaNia.Layout.Router.Interval second)
    {
      return (int) Sign(first.Center - second.Center);
    }

    /// <summary>
    /// Zero is returned exactly as passed, so -0.0 stays -0.0, and NaN is passed through.
    /// </summary>
    private static double Sign(double value)
    {
      if (double.IsNaN(value))
      {
        return double.NaN;
      }

      if (value > 0.0)
      {
        return 1.0;
      }

      if (value < 0.0)
      {
        return -1.0;
      }

      return value;
    }

    /// <summary>
    ///   Extracts the local orders stored in the order map top and bottom.
    /// </summary>
    private void ExtractOrders(CellSegmentComparer.EdgeOrderGraph orderGraph)
    {
      // order has one entry per order-graph node, twice the edge count: the first half belongs to
      // the forward sides, the second half to the backward sides. The rank arrays are sized from
      // configuration.Graph.Edges.Count, which must match the count used when the EdgeOrderGraph
      // was built.
      int[] order = orderGraph.CalculateOrder();
      forwardOrder = new int[configuration.Graph.Edges.Count];
      backwardOrder = new int[configuration.Graph.Edges.Count];
      Array.Copy(order, 0, forwardOrder, 0, forwardOrder.Length);
      Array.Copy(order, forwardOrder.Length, backwardOrder, 0, backwardOrder.Length);
    }

    /// <summary>
    ///   Computes an ordering of the given node list.
    /// </summary>
    /// <param name="graph">The graph that should be ordered</param>
    /// <param name="nodes">The nodes of the graph in their initial ordering, which is then permuted</param>
    /// <param name="weights">A mapping that provides for each edge in the graph a weight that represents the importance of the edge in the graph</param>
    /// <returns>An array containing the indices of the ordered nodes contained in the list array.</returns>
    internal int[] CalculateNodeOrder(LayoutGraph graph, Node[] nodes, IMapper<Edge, int> weights)
    {
      // Breaks the cycles in graph, then sorts it topologically, taking ready nodes from a bucket
      // priority queue. A node's priority is a fresh increasing number, or the negation of its
      // mirror's value in the other half when the mirror already has one. The result holds, per
      // node index, the negated position at which the node was taken.
      LayoutAbortController abortController = configuration.Graph.Context.LayoutAbortController;
      double remainingTime = configuration.RemainingTime.TotalMilliseconds;

      // The greedy removal is used when the abort check returns true, or when the graph is large
      // for the time left: more than 1000 edges with under 10 s, or more than 5000 edges with
      // under 50 s. Example: 2000 edges and 8000 ms remaining take the greedy path.
      if (abortController.Check() || (graph.Edges.Count > 1000 && remainingTime < 10000.0) ||
          (remainingTime < 50000.0 && graph.Edges.Count > 5000))
      {
        RemoveCyclesFast(graph, weights);
      }
      else
      {
        RemoveCycles(graph, weights);
      }

      INodeIntPriorityQueue queue = new NodeBucketQueue(graph);
      int nextPriority = 1;

      //store for each node its number of incoming edges
      int[] inDegrees = new int[graph.Nodes.Count];

      //store the total ordering for each node
      int[] order = new int[graph.Nodes.Count];

      //the nodes of both sides of the edges are stored in two halves
      int half = graph.Nodes.Count / 2;

      for (int n = 0; n < nodes.Length; n++)
      {
        Node node = nodes[n];

        //sinks are added with an ordering proposal, the mirrored node in the other half keeps the negated value
        if (node.InDegree == 0)
        {
          // Nodes n and n ± half stand for the two sides of the same edge. order is read here by
          // array position and below by Index, so the two must agree.
          int mirror = n < half ? n + half : n - half;

          // A node whose mirror already holds a value takes its negation instead of a fresh
          // number; a mirror holding 3 gives -3.
          if (order[mirror] != 0)
          {
            order[n] = -order[mirror];
            queue.Add(node, order[n]);
            continue;
          }

          // nextPriority starts at 1, so a 0 in order marks a node that has not been given a value
          // yet.
          order[n] = nextPriority;
          queue.Add(node, nextPriority++);
        }
        else
        {
          inDegrees[n] = node.InDegree;
        }
      }

      //pick the node with the lowest weight in turn

      int position = 0;

      while (!queue.Empty)
      {
        Node current = queue.yNre();
        // The take position overwrites the node's priority in order.
        order[current.Index] = ++position;

        //decrease the in-degree of all targets of the current node
        //add a target to the queue, when its in-degree reaches zero
        for (Edge edge = current.FirstOutEdge; edge != null; edge = edge.Next)
        {
          Node target = edge.Target;
          int degree = inDegrees[target.Index];
          --inDegrees[target.Index];

          // degree is read before the decrement, so 1 means the target has just lost its last
          // incoming edge and is ready.
          if (degree == 1)
          {
            // The same mirror rule as for the starting nodes applies to a node once it becomes
            // ready.
            Node mirror = target.Index < half ? nodes[target.Index + half] : nodes[target.Index - half];

            if (order[mirror.Index] != 0)
            {
              queue.Add(target, -order[mirror.Index]);
              continue;
            }

            order[target.Index] = nextPriority;
            queue.Add(target, nextPriority++);
          }
        }
      }

      //revert the order of the nodes stored in the indices
      for (int v = 0; v < order.Length; v++)
      {
        // After negation the node taken at position 1 holds -1 and the one at position 4 holds -4;
        // a node that was never taken keeps 0.
        order[v] = -order[v];
      }

      return order;
    }


    /// <summary>
    ///   Removes edges from the given graph until it is acyclic, together with their mirrored counterparts.
    /// </summary>
    /// <param name="graph">The graph from which the edges are removed</param>
    /// <param name="weights">The weight of each edge</param>
    private void RemoveCyclesFast(LayoutGraph graph, IMapper<Edge, int> weights)
    {
      // Removes the edges that FindCycleEdgesGreedy marks, with the edge weights as costs, each
      // together with its mirror.
      if (IsAcyclic(graph))
      {
        return;
      }

      IMapper<Edge, bool> cycleEdges = graph.CreateEdgeDataMap<bool>();

      FeedbackEdgeSet.FindCycleEdgesGreedy(graph, cycleEdges, Mappers.FromDelegate<Edge, double>(edge => weights[edge]));

      Node[] nodes = graph.Collect_All_Nodes();
      int half = graph.Nodes.Count / 2;

      foreach (Edge edge in graph.Edges)
      {
        if (!graph.Contains(edge) || !cycleEdges[edge])
        {
          continue;
        }

        graph.Remove(edge);

        //if the mirrored edge in the other half still exists, remove it, too
        int source = edge.Source.Index;
        int target = edge.Target.Index;

        // The mirror of an edge s→t is looked up as the edge from t's mirror to s's mirror, which
        // matches how AddOrder writes the negated weight between mirrored nodes. It may already be
        // gone, hence the Contains checks.
        int mirrorSource = source >= half ? source - half : source + half;
        int mirrorTarget = target >= half ? target - half : target + half;
        Edge mirror = nodes[mirrorTarget].GetEdgeTo(nodes[mirrorSource]);

        if (mirror != null && graph.Contains(mirror))
        {
          graph.Remove(mirror);
        }
      }

      graph.DisposeDataMap(cycleEdges);
    }


    /// <summary>
    /// Repeatedly finds a cycle and subtracts its smallest remaining weight from every edge on it;
    /// each edge that reaches 0 is removed with its mirror. The removed pairs are then reinserted
    /// one by one and kept only if the graph stays acyclic. Example: remaining weights 3, 5 and 2
    /// on a cycle become 1, 3 and 0, so only the third edge and its mirror are removed.
    /// </summary>
    private void RemoveCycles(LayoutGraph graph, IMapper<Edge, int> weights)
    {
      if (IsAcyclic(graph))
      {
        return;
      }

      IMapper<Edge, int> remaining = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
      Node[] nodes;
      int half;
      List<CellSegmentComparer.EdgePairRemoval> removals;
      YList<Edge> cycle;

      foreach (Edge edge in graph.Edges)
      {
        remaining[edge] = weights[edge];
      }

      nodes = graph.Collect_All_Nodes();
      half = graph.Nodes.Count / 2;
      removals = new List<CellSegmentComparer.EdgePairRemoval>();

      while ((cycle = FeedbackEdgeSet.FindCycle(graph, true)).Count != 0)
      {
        // A cycle of a single edge throws an exception and is not broken.
        if (cycle.Count == 1)
        {
          throw new InvalidOperationException("Self-loop in Order Graph!");
        }

        int minWeight = int.MaxValue;

        foreach (Edge edge in cycle)
        {
          int weight = remaining[edge];

          if (weight < minWeight)
          {
            minWeight = weight;
          }
        }

        foreach (Edge edge in cycle)
        {
          int source = edge.Source.Index;
          int target = edge.Target.Index;
          int mirrorSource = source >= half ? source - half : source + half;
          int mirrorTarget = target >= half ? target - half : target + half;
          Edge mirror = nodes[mirrorTarget].GetEdgeTo(nodes[mirrorSource]);
          int weight = remaining[edge] - minWeight;
          remaining[edge] = weight;

          if (mirror != null)
          {
            // The mirror gets the same remaining weight as its partner, even when the mirror is
            // not on this cycle.
            remaining[mirror] = weight;
          }

          if (weight != 0)
          {
            continue;
          }

          var removal = new CellSegmentComparer.EdgePairRemoval(graph, edge, mirror);
          removal.Remove();
          removals.Add(removal);
        }
      }

      // Sorted by original weight, largest first, so heavier edges get the first chance to return.
      ListHelpers.StableSort(removals, delegate(CellSegmentComparer.EdgePairRemoval removal1, CellSegmentComparer.EdgePairRemoval removal2)
      {
        int weight1 = weights[removal1.Edge];
        return weights[removal2.Edge] - weight1;
      });

      for (int index = 0; index < removals.Count; index++)
      {
        CellSegmentComparer.EdgePairRemoval removal = removals[index];
        removal.Reinsert();

        // A reinsertion that closes a cycle is undone at once, so the graph is acyclic when the
        // method returns.
        if (!IsAcyclic(graph))
        {
          removal.Remove();
        }
      }
    }

    /*
     * A test for existence of cycles in a graph. Returns whether the graph
     * is acyclic.
     */
    private bool IsAcyclic(LayoutGraph graph)
    {
      // Nodes with no incoming edges are queued first; each node taken lowers its targets'
      // counters, and a target whose counter reaches 0 is queued. The graph is acyclic exactly
      // when every node is taken, so visited matches the node count.
      if (inDegreeCounters == null || inDegreeCounters.Length < graph.Nodes.Count)
      {
        inDegreeCounters = new int[graph.Nodes.Count];
        nodeQueue = new RingQueue<Node>(graph.Nodes.Count);
      }
      else
      {
        ArrayOps.Fill(inDegreeCounters, 0);
        nodeQueue.YgP();
      }

      var visited = 0;
      int degree;

      foreach (Node node in graph.Nodes)
      {
        inDegreeCounters[node.Index] = degree = node.InDegree;

        if (degree == 0)
        {
          nodeQueue.agx(node);
        }
      }

      while (!nodeQueue.Empty)
      {
        Node current = nodeQueue.BgR();
        ++visited;

        for (Edge edge = current.FirstOutEdge; edge != null; edge = edge.Next)
        {
          // counter is a reference into inDegreeCounters, so the new value is written straight
          // back into the array.
          ref int counter = ref inDegreeCounters[edge.Target.Index];
          degree = counter - 1;
          counter = degree;

          if (degree == 0)
          {
            nodeQueue.agx(edge.Target);
          }
        }
      }

      return visited == graph.Nodes.Count;
    }

    /// <summary>
    ///   Removes and reinserts an <see cref="Edge" /> together with its mirrored partner.
    /// </summary>
    private sealed class EdgePairRemoval
    {
      /// <summary>
      /// RemoveCycles sorts removals by this edge's original weight; partner is null when no mirror
      /// edge exists.
      /// </summary>
      internal readonly Edge Edge;
      private readonly Edge partner;
      private readonly LayoutGraph graph;

      internal EdgePairRemoval(LayoutGraph graph, Edge edge, Edge partner)
      {
        Edge = edge;
        this.partner = partner;
        this.graph = graph;
      }

      internal void Reinsert()
      {
        graph.Reinsert(Edge);

        // The Contains checks let a partner that is also handled by another removal be reinserted
        // or removed only once.
        if (partner != null && !graph.Contains(partner))
        {
          graph.Reinsert(partner);
        }
      }

      internal void Remove()
      {
        graph.Remove(Edge);

        if (partner != null && graph.Contains(partner))
        {
          graph.Remove(partner);
        }
      }
    }

    /// <summary>
    /// Holds one node per edge side: node e stands for edge e running Up or Right, node e plus the
    /// edge count for the opposite side. Weights between two nodes add up on a single edge, and
    /// AddOrder gives the mirrored nodes the opposite weight.
    /// </summary>
    private class EdgeOrderGraph
    {
      private readonly int nodeCount;
      internal readonly LayoutGraph Graph;
      internal readonly Node[] Nodes;
      internal readonly IMapper<Edge, int> Weights;
      private readonly CellSegmentComparer comparer;

      internal EdgeOrderGraph(CellSegmentComparer comparer, LayoutGraph graph)
      {
        this.comparer = comparer;
        // Half of nodeCount equals the edge count and is the offset between a forward node and its
        // mirror.
        nodeCount = 2 * graph.Edges.Count;
        Graph = LayoutGraph.CreateStructureGraph();
        Nodes = new Node[nodeCount];

        for (int index = 0; index < nodeCount; index++)
        {
          Nodes[index] = Graph.CreateNode();
        }

        Weights = Graph.CreateEdgeDataMap<int>();
      }

      internal void AddOrder(EdgeSegmentCell first, EdgeSegmentCell second, int order)
      {
        // Forward here means Up or Right whatever IsVertical says, unlike the test in Compare.
        bool firstForward = first.GetDirection() == Direction.Up || Direction.Right == first.GetDirection();
        bool secondForward = second.GetDirection() == Direction.Up || Direction.Right == second.GetDirection();
        int firstIndex = first.GetEdge().Index + (firstForward ? 0 : nodeCount / 2);
        int secondIndex = second.GetEdge().Index + (secondForward ? 0 : nodeCount / 2);
        AddWeight(firstIndex, secondIndex, order);
        int firstMirrorIndex = first.GetEdge().Index + (firstForward ? nodeCount / 2 : 0);
        int secondMirrorIndex = second.GetEdge().Index + (secondForward ? nodeCount / 2 : 0);
        AddWeight(firstMirrorIndex, secondMirrorIndex, -order);
      }

      /// <summary>
      /// Each edge is created from the higher to the lower index, so weights for a pair collect on
      /// one edge. Example: AddWeight(2, 5, 3) becomes edge 5→2 with weight -3; a later
      /// AddWeight(5, 2, 4) finds that edge and leaves weight 1.
      /// </summary>
      internal void AddWeight(int sourceIndex, int targetIndex, int weight)
      {
        if (sourceIndex < targetIndex)
        {
          int swap = targetIndex;
          targetIndex = sourceIndex;
          sourceIndex = swap;
          weight = -weight;
        }

        Node source = Nodes[sourceIndex];
        Node target = Nodes[targetIndex];
        Edge edge = null;
        var currentWeight = 0;

        if (source.OutDegree > 0)
        {
          foreach (Edge outEdge in source.OutEdges)
          {
            if (outEdge.Target.Equals(target))
            {
              edge = outEdge;
              currentWeight = Weights[edge];
              break;
            }
          }
        }

        if (edge == null)
        {
          edge = Graph.CreateEdge(source, target);
        }

        Weights[edge] = currentWeight + weight;
      }

      internal int[] CalculateOrder()
      {
        // After normalization every remaining edge has a positive weight, which is what the cycle
        // removal and the sort receive.
        NormalizeWeights();

        return comparer.CalculateNodeOrder(Graph, Nodes, Weights);
      }

      /// <summary>
      ///   Make sure there are only non-negative edge weights.
      ///   In case an edge would get a negative weight, reverse the edge and
      ///   negate the weight.
      /// </summary>
      private void NormalizeWeights()
      {
        foreach (Edge edge in Graph.Edges)
        {
          int weight = Weights[edge];

          // Pairs whose weights cancelled to 0 are removed.
          if (weight == 0)
          {
            Graph.Remove(edge);
          }
          else if (weight < 0)
          {
            GraphPathHelpers.ReverseEdge(Graph, edge);
            Weights[edge] = -weight;
          }
        }
      }

      /// <summary>
      /// Prints each node's outgoing edges as a sign, a magnitude padded to at least two digits and
      /// the target, with a break between the two halves; weight -3 prints as -03.
      /// </summary>
      public override string ToString()
      {
        var builder = new System.Text.StringBuilder();
        builder.Append("Edge Order Graph:\n");

        for (int index = 0; index < nodeCount; index++)
        {
          Node node = Nodes[index];

          if (index == nodeCount / 2)
          {
            builder.Append("\n");
          }

          builder.Append(node);

          foreach (Edge edge in node.OutEdges)
          {
            int weight = Weights[edge];

            if (weight >= 0)
            {
              builder.Append("+");
            }
            else
            {
              builder.Append("-");
            }

            if (System.Math.Abs(weight) < 10)
            {
              builder.Append(0);
            }

            builder.Append(System.Math.Abs(weight));
            builder.Append(" (");
            builder.Append(edge.Target);
            builder.Append(")  ");
          }

          builder.Append("\n");
        }

        return builder.ToString();
      }
    }

    /// <summary>
    /// Left and Right are each -1, 0 or 1: the side factor times the direction sign of the neighbor
    /// on that side, and 0 when that neighbor is null. Example: a segment running Right whose next
    /// segment runs Up gets Right = 1 * -1 = -1, and if its previous segment runs Down, Left = -1 *
    /// 1 = -1.
    /// </summary>
    private sealed class NeighborInfo
    {
      private readonly int left;
      private readonly int right;

      internal NeighborInfo(EdgeSegmentCell previous, EdgeSegmentCell segment, EdgeSegmentCell next)
      {
        int orientation = GetOrientation(segment);
        var side = 1;
        int factor = Multiply(orientation, side);
        int sign = GetDirectionSign(SelectNeighbor(factor, previous, next));
        right = factor * sign;
        side = -1;
        factor = Multiply(orientation, side);
        sign = GetDirectionSign(SelectNeighbor(factor, previous, next));
        left = factor * sign;
      }

      private int GetOrientation(EdgeSegmentCell segment)
      {
        Direction direction = segment.GetDirection();

        if (Direction.Right == direction || direction == Direction.Up)
        {
          return 1;
        }

        return -1;
      }

      private EdgeSegmentCell SelectNeighbor(int factor, EdgeSegmentCell previous, EdgeSegmentCell next)
      {
        // A factor of 0 or less looks back to the previous segment; a positive one looks ahead to
        // the next.
        if (factor <= 0)
        {
          return previous;
        }

        return next;
      }

      private int Multiply(int first, int second)
      {
        return first * second;
      }

      private int GetDirectionSign(EdgeSegmentCell segment)
      {
        if (segment == null)
        {
          return 0;
        }

        Direction direction = segment.GetDirection();

        if (Direction.Left == direction || direction == Direction.Up)
        {
          return -1;
        }

        return 1;
      }

      public int Left => left;
      public int Right => right;
    }

    /// <summary>
    /// An ordered pair used as a dictionary key: (a, b) and (b, a) are different keys, and equality
    /// and hashing go through each member's Equals and hash code.
    /// </summary>
    private sealed class SegmentPair
    {
      internal readonly EdgeSegmentCell First;
      internal readonly EdgeSegmentCell Second;

      public SegmentPair(EdgeSegmentCell first, EdgeSegmentCell second)
      {
        First = first;
        Second = second;
      }

      public override bool Equals(object obj)
      {
        if (this == obj)
        {
          return true;
        }

        if (obj == null || GetType() != obj.GetType())
        {
          return false;
        }

        CellSegmentComparer.SegmentPair other = (CellSegmentComparer.SegmentPair) obj;

        return First.Equals(other.First) && Second.Equals(other.Second);
      }

      public override int GetHashCode()
      {
        return System.HashCode.Combine(First, Second);
      }
    }

    /// <summary>
    /// CreateEdgeCellInfos shares one instance among all segments of an edge in a cell. Type starts
    /// as PWlt, and each added segment sets it to JWlq when it runs like the current representative
    /// or to kWlk otherwise, so the last segment added decides.
    /// </summary>
    public sealed class EdgeCellInfo
    {
      //how the segments of the same edge within the cell are related
      internal uWlc Type;

      //the segment that represents the edge within the cell
      internal EdgeSegmentCell Representative;

      public EdgeCellInfo(EdgeSegmentCell segment)
      {
        Type = uWlc.PWlt;
        Representative = segment;
      }

      public void AddSegment(EdgeSegmentCell segment)
      {
        if (Representative.GetDirection() == segment.GetDirection())
        {
          Type = uWlc.JWlq;
        }
        else
        {
          Type = uWlc.kWlk;
        }

        // The representative is the segment with the smallest GetSegmentIndex.
        if (segment.GetSegmentIndex() < Representative.GetSegmentIndex())
        {
          Representative = segment;
        }
      }
    }
  }
}
