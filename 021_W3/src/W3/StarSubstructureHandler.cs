/*
 * Collapses star-shaped groups of nodes into single enlarged root nodes so a circular layout can
 * treat each group as one node, and expands them afterwards. Prepare finds the node sets, lays
 * each set out as a compact disk around its hub, stores every member's offset inside the disk's
 * bounding square, hides the members and grows the root to that square. Restore, called after
 * Prepare on the same graph, unhides the members, shrinks the root back and places members at the
 * root's top-left plus their offsets. In the separated radial style a dummy hub is inserted and
 * removed again, and the star edges may then be routed curved. IsSubstructureRoot answers for the
 * roots collected by the last Prepare.
 */
using zaldaNia.Layout.Circular;
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class StarSubstructureHandler
  {
    private readonly CircularLayout _layout;
    private readonly List<StarSubstructure> _substructures;
    /// <summary>
    /// Roots of the current substructures; filled by Prepare and emptied by Restore, so lookups are
    /// meaningful only between the two calls.
    /// </summary>
    private readonly HashSet<Node> _roots;

    internal StarSubstructureHandler(CircularLayout layout)
    {
      _layout = layout;
      _substructures = new List<StarSubstructure>();
      _roots = new HashSet<Node>();
    }

    internal void Prepare(LayoutGraph graph)
    {
      DirectednessClosure closure = new DirectednessClosure();
      // When the style is disabled, the method returns before the lists are cleared, so
      // substructures from an earlier Prepare stay in place.
      if (!IsEnabled())
      {
        return;
      }
      _substructures.Clear();
      _roots.Clear();
      YList<Edge> reversedEdges = new YList<Edge>();
      closure.Directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
      // Edges with negative directedness are reversed so the finder sees them pointing the other
      // way, for example an edge with -1 is flipped and then read as 1.
      if (closure.Directedness != null)
      {
        foreach (Edge edge in graph.Edges)
        {
          double? directedness = closure.Directedness[edge];
          if (directedness != null && directedness < 0)
          {
            GraphPathHelpers.ReverseEdge(graph, edge);
            reversedEdges.Add(edge);
          }
        }
        // Replaces the directedness data with a view that yields 0 for edges whose value is 0 or
        // missing and 1 for every other value, including the negatives just reversed.
        graph.Context.AddItemData<double?>(LayoutKeys.EdgeDirectednessDataKey, new DataGetter<Edge, double?>(closure.GetDirectedness), (DataSetter<Edge, double?>) null);
      }
      // Read again so the finder gets the 0/1 view when directedness was given, or null otherwise.
      IMapper<Edge, double?> directednessMap = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
      hgiO finder = new StarSubstructureFinder(_layout.partitionIds, _layout.StarSubstructureTypeSeparation);
      bool separated = IsSeparatedRadial();
      List<YList<Node>> nodeSets = finder.ygir(graph, _layout.StarSubstructureSize, directednessMap, separated);
      // Undoes every reversal and puts the original directedness mapping back, so the graph and
      // its data are as they were before the search.
      if (closure.Directedness != null)
      {
        foreach (Edge edge in reversedEdges)
        {
          GraphPathHelpers.ReverseEdge(graph, edge);
        }
        reversedEdges.Clear();
        graph.Context.AddItemData<double?>(LayoutKeys.EdgeDirectednessDataKey, closure.Directedness);
      }
      StarLayout starLayout = new StarLayout(_layout);
      for (int i = 0; i < nodeSets.Count; i++)
      {
        YList<Node> nodes = nodeSets[i];
        // Each found set is collapsed at once through Prepare, and its root is recorded for
        // IsSubstructureRoot.
        StarSubstructure substructure = new StarSubstructure(graph, nodes, separated, starLayout);
        substructure.Prepare();
        _substructures.Add(substructure);
        _roots.Add(substructure.Root());
      }
    }

    private class StarSubstructureFinder : hgiO
    {
      private readonly IMapper<Node, object> _nodeTypes;
      private readonly bool _typeSeparation;

      public StarSubstructureFinder(IMapper<Node, object> nodeTypes, bool typeSeparation)
      {
        _nodeTypes = nodeTypes;
        _typeSeparation = typeSeparation;
      }

      /// <summary>
      /// Returns true when no type mapping is given or the node has no entry in it.
      /// </summary>
      internal override bool lNDh(Node node)
      {
        return _nodeTypes == null || _nodeTypes[node] == null;
      }

      private static readonly object CommonType = new object();

      /// <summary>
      /// Without type separation every node gets the same shared object, so types never split a
      /// set; otherwise the base behaviour decides.
      /// </summary>
      internal override object sNDJ(Node node)
      {
        if (!_typeSeparation)
        {
          return CommonType;
        }
        return base.sNDJ(node);
      }
    }

    /// <summary>
    /// A special layout algorithm to be applied to star-substructures.
    /// </summary>
    private sealed class StarLayout : ILayoutAlgorithm
    {
      private readonly CircularLayout _layout;

      internal StarLayout(CircularLayout layout)
      {
        _layout = layout;
      }

      public bool ConsiderNodeLabels()
      {
        // Also used by CalculateBounds to decide whether label corners enlarge the disk radius.
        return _layout.IsConsiderNodeLabels() || _layout.IsRadialNodeLabelPlacement();
      }

      /// <summary>
      /// The actual layout algorithm.
      /// </summary>
      /// <param name="graph">The graph to be laid out.
      /// </param>
      public void ApplyLayout(LayoutGraph graph)
      {
        MarginClosure closure = new MarginClosure();
        CompactDiskLayout diskLayout = new CompactDiskLayout();
        diskLayout.NodeLabelPlacement = _layout.NodeLabelPlacement;
        diskLayout.NodeLabelSpacing = _layout.NodeLabelSpacing;
        diskLayout.MinimumNodeDistance = _layout.PartitionDescriptor.MinimumNodeDistance;
        // The center is placed first by the comparer and kept out of compaction, so the other
        // nodes are arranged around it.
        Node center = FindCenter(graph);
        NodeComparer comparer = new NodeComparer(graph, center);
        diskLayout.NodeOrder = comparer;
        diskLayout.ExcludeCenterFromCompaction = true;
        closure.Margins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
        // Nodes without a margin get InsetsD.Empty during the disk layout, and Restore puts the
        // caller's mapping back afterwards.
        CompositeMapper<Node, InsetsD?> marginData = graph.Context.MapItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey, new DataGetter<Node, InsetsD?>(closure.GetMargin));
        diskLayout.ApplyLayout(graph);
        marginData.Restore();
        // Paths are reset so no bends from the disk layout are left on the edges.
        foreach (Edge edge in graph.Edges)
        {
          edge.ResetPath(true);
        }
      }

      /// <summary>
      /// Picks the first node with more than one edge, which in a star is the hub, and falls back
      /// to the first node otherwise.
      /// </summary>
      private static Node FindCenter(LayoutGraph graph)
      {
        foreach (Node node in graph.Nodes)
        {
          if (node.Degree > 1)
          {
            return node;
          }
        }
        return graph.Nodes.First;
      }

      internal sealed class MarginClosure
      {
        public IMapper<Node, InsetsD?> Margins;

        internal InsetsD? GetMargin(Node node)
        {
          // A null mapper or a missing entry both give InsetsD.Empty.
          InsetsD? margin = Margins?[node];
          return (margin.HasValue ? margin.GetValueOrDefault() : InsetsD.Empty);
        }
      }

      private sealed class NodeComparer : IComparer<Node>
      {
        private readonly Node _center;
        private readonly IMapper<Node, int> _typeIds;

        internal NodeComparer(LayoutGraph graph, Node center)
        {
          _center = center;
          // The type indices may be null, in which case CompareTypes treats all nodes as equal.
          var nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
          _typeIds = NodeTypeComparer.CreateTypeIndices(graph, nodeTypes);
        }

        private int CompareTypes(Node first, Node second)
        {
          if (_typeIds != null)
          {
            return W3.IEnumerableExtensions.Compare(_typeIds[first], _typeIds[second]);
          }
          return 0;
        }

        private int CompareSizes(Node first, Node second)
        {
          return W3.IEnumerableExtensions.Compare(GetSize(first), GetSize(second));
        }

        /// <summary>
        /// Orders the center before every other node, then by type index, and then by the larger
        /// side of each node, for example 30 for a 30x10 node against 20 for a 20x20 node.
        /// </summary>
        public int Compare(Node first, Node second)
        {
          if (first == _center)
          {
            return -1;
          }
          if (second == _center)
          {
            return 1;
          }
          int result = CompareTypes(first, second);
          if (result != 0)
          {
            return result;
          }
          return CompareSizes(first, second);
        }

        private double GetSize(Node node)
        {
          return System.Math.Max(node.Layout.Width, node.Layout.Height);
        }
      }
    }

    private sealed class StarSubstructure
    {
      private readonly LayoutGraph _graph;
      private readonly YList<Node> _nodes;
      /// <summary>
      /// Edges with both ends in the set, each listed once; FindRoot fills it and both dummy-root
      /// methods rewire exactly these edges.
      /// </summary>
      internal readonly YList<Edge> Edges;
      /// <summary>
      /// Kept separately because _root becomes the dummy hub in the separated style.
      /// </summary>
      private readonly Node _originalRoot;
      private readonly StarLayout _starLayout;
      private readonly bool _separated;
      private LayoutGraphHider _hider;
      /// <summary>
      /// The root's size before it is grown to the disk's bounding square; Restore sets it back.
      /// </summary>
      private SizeD _rootSize;
      /// <summary>
      /// Each member's position relative to the top-left of the bounding square.
      /// </summary>
      private IMapper<Node, PointD> _offsets;
      private Node _root;

      internal StarSubstructure(LayoutGraph graph, YList<Node> nodes, bool separated, StarLayout starLayout)
      {
        _graph = graph;
        _nodes = nodes;
        Edges = new YList<Edge>();
        _root = FindRoot(nodes, Edges);
        _originalRoot = _root;
        _separated = separated;
        _starLayout = starLayout;
      }

      /// <summary>
      /// The dummy must be inserted first so that it is a member when the set is shown alone and
      /// laid out. Offsets are recorded while only the set is visible, for example bounds at
      /// (100,50) and a node at (130,80) give an offset of (30,30); then the members are hidden
      /// except the root, which takes the square's size.
      /// </summary>
      internal void Prepare()
      {
        if (_separated)
        {
          InsertDummyRoot(this);
        }
        _hider = new LayoutGraphHider(_graph);
        _hider.ShowOnly(_nodes, true);
        _starLayout.ApplyLayout(_graph);
        RectD bounds = CalculateBounds();
        _offsets = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();
        foreach (Node node in _graph.Nodes)
        {
          _offsets[node] = new PointD(node.Layout.X - bounds.X, node.Layout.Y - bounds.Y);
        }
        _hider.UnhideAll();
        _hider.HideNodes(_nodes);
        _hider.Unhide(_root, true);
        _rootSize = new SizeD(_root.Layout.Width, _root.Layout.Height);
        _root.Layout.SetSize(bounds.Width, bounds.Height);
      }

      /// <summary>
      /// Builds a square centered on the root's center whose half-width is the largest distance to
      /// any corner of a node's margin bounds or, when labels count, of a label. For example, a
      /// farthest corner at (30,40) from a center at (0,0) gives radius 50 and a 100x100 square
      /// starting at (-50,-50).
      /// </summary>
      private RectD CalculateBounds()
      {
        double radius = 0;
        PointD center = _root.Layout.Center;
        foreach (Node node in _graph.Nodes)
        {
          PointD[] corners = GetCorners(NodeMarginSupport.GetBoundsWithMargins(_graph, node));
          radius = System.Math.Max(radius, MaxDistance(center, corners));
          if (_starLayout.ConsiderNodeLabels())
          {
            foreach (NodeLabel label in node.Labels)
            {
              IOrientedRectangle labelLayout = label.Layout;
              radius = System.Math.Max(radius, MaxDistance(center, RectangleOps.GetCorners(labelLayout)));
            }
          }
        }
        return new RectD(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
      }

      private static double MaxDistance(PointD center, PointD[] points)
      {
        double maxDistance = 0;
        for (int i = 0; i < points.Length; i++)
        {
          maxDistance = System.Math.Max(maxDistance, PointD.Distance(center, points[i]));
        }
        return maxDistance;
      }

      /// <summary>
      /// Throws when Prepare has not run. The top-left is read while the root still has the
      /// square's size, because the offsets are relative to that square; the root is itself a
      /// member, so it is moved back by its own offset.
      /// </summary>
      internal void Restore()
      {
        if (_hider == null)
        {
          throw new InvalidOperationException("Star-substructure cannot be un-prepared if hider is null.");
        }
        _hider.UnhideAll();
        PointD topLeft = _root.Layout.TopLeft;
        _root.Layout.SetSize(_rootSize.Width, _rootSize.Height);
        foreach (Node node in _nodes)
        {
          PointD offset = _offsets[node];
          node.Layout.SetLocation(topLeft.X + offset.X, topLeft.Y + offset.Y);
        }
        if (_separated)
        {
          RemoveDummyRoot(this);
        }
      }

      internal Node Root()
      {
        return _root;
      }

      private static PointD[] GetCorners(RectD rect)
      {
        return new PointD[] {
                new PointD(rect.X, rect.Y),
                new PointD(rect.X, rect.Y + rect.Height),
                new PointD(rect.X + rect.Width, rect.Y + rect.Height),
                new PointD(rect.X + rect.Width, rect.Y)
                    };
      }

      /// <summary>
      /// The root is the one member with an edge leaving the set, and a second such member causes
      /// an exception. Each inner edge is met from both ends, and the index test keeps only one
      /// copy. Fewer than two inner edges also throws. Without any outside edge, the root is the
      /// node shared by the first and last inner edge.
      /// </summary>
      private static Node FindRoot(YList<Node> nodes, YList<Edge> innerEdges)
      {
        Node root = null;
        HashSet<Node> nodeSet = new HashSet<Node>(nodes);
        foreach (Node node in nodes)
        {
          foreach (Edge edge in node.Edges)
          {
            Node opposite = edge.Opposite(node);
            if (!nodeSet.Contains(opposite))
            {
              if (root != null && root != node)
              {
                throw new InvalidOperationException("Only root of star-substructure can contain an edge to a node outside the substructure.");
              }
              root = node;
            }
            else if (node.Index < opposite.Index)
            {
              innerEdges.Add(edge);
            }
          }
        }
        if (innerEdges.Count < 2)
        {
          throw new InvalidOperationException("Star-substructure has less than two edges.");
        }
        if (root == null)
        {
          root = FindCommonNode(innerEdges.First, innerEdges.Last);
        }
        return root;
      }

      /// <summary>
      /// Returns null when the two edges share no endpoint.
      /// </summary>
      private static Node FindCommonNode(Edge first, Edge second)
      {
        if (first.Source == second.Source || first.Source == second.Target)
        {
          return first.Source;
        }
        if (first.Target == second.Source || first.Target == second.Target)
        {
          return first.Target;
        }
        return null;
      }

      /// <summary>
      /// Swaps the node in the member list so hiding, unhiding and offset placement act on the
      /// current root.
      /// </summary>
      private void ReplaceRoot(Node oldRoot, Node newRoot)
      {
        if (oldRoot == newRoot)
        {
          return;
        }
        // Update node list
        _nodes.Remove(oldRoot);
        _nodes.Add(newRoot);
        _root = newRoot;
      }

      /// <summary>
      /// Replaces the root of the substructure by a dummy node that is connected to the original root.
      /// </summary>
      private static void InsertDummyRoot(StarSubstructure substructure)
      {
        LayoutGraph graph = substructure._graph;
        // The dummy takes the root end of every inner edge while keeping the other end. The
        // original root is linked to it by a new edge and leaves the member list, so it stays
        // outside the collapsed square.
        Node dummy = graph.CreateNode(1, 1);
        foreach (Edge edge in substructure.Edges)
        {
          if (edge.Source == substructure._originalRoot)
          {
            graph.ChangeEdge(edge, dummy, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
          }
          else
          {
            graph.ChangeEdge(edge, edge.Source, dummy, null, RelativePosition.After, null, RelativePosition.After);
          }
        }
        graph.CreateEdge(substructure._originalRoot, dummy, null, RelativePosition.After, null, RelativePosition.After);
        substructure.ReplaceRoot(substructure._originalRoot, dummy);
      }

      /// <summary>
      /// Moves every inner edge back onto the original root and gives it a single bend at the
      /// dummy's center, so the edges still meet where the hub sat. The dummy is then dropped from
      /// the member list and from the graph.
      /// </summary>
      private static void RemoveDummyRoot(StarSubstructure substructure)
      {
        LayoutGraph graph = substructure._graph;
        Node dummy = substructure._root;
        PointD center = dummy.Layout.Center;
        foreach (Edge edge in substructure.Edges)
        {
          if (edge.Source == dummy)
          {
            graph.ChangeEdge(edge, substructure._originalRoot, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
          }
          else
          {
            graph.ChangeEdge(edge, edge.Source, substructure._originalRoot, null, RelativePosition.After, null, RelativePosition.After);
          }
          edge.ResetPath(true);
          edge.AddBend(center.X, center.Y, null, RelativePosition.After);
        }
        substructure.ReplaceRoot(dummy, substructure._originalRoot);
        graph.Remove(dummy);
      }
    }

    private sealed class DirectednessClosure
    {
      public IMapper<Edge, double?> Directedness;

      internal double? GetDirectedness(Edge edge)
      {
        // For example, a missing value or 0 gives 0, while 0.5 or -1 gives 1.
        return (Directedness[edge].GetValueOrDefault() == 0.0) ? 0.0 : 1.0;
      }
    }

    /// <summary>
    /// Does nothing when there are no substructures. Otherwise each one is expanded in list order
    /// and its inner edges are collected; both lists are cleared so IsSubstructureRoot returns
    /// false afterwards. The collected edges are routed curved only for the separated radial style
    /// with curved routing between circles.
    /// </summary>
    internal void Restore(LayoutGraph graph)
    {
      if (CollectionOps.IsNullOrEmpty<StarSubstructure>(_substructures))
      {
        return;
      }
      HashSet<Edge> substructureEdges = new HashSet<Edge>();
      for (int i = 0; i < _substructures.Count; i++)
      {
        StarSubstructure substructure = _substructures[i];
        substructure.Restore();
        W3.CollectionUtil.AddAll(substructureEdges, substructure.Edges);
      }
      _substructures.Clear();
      _roots.Clear();
      if (UseCurvedRouting(_layout))
      {
        RouteCurved(substructureEdges, graph);
      }
    }

    private bool IsSeparatedRadial()
    {
      return _layout.StarSubstructureStyle == StarSubstructureStyle.SeparatedRadial;
    }

    /// <summary>
    /// The None style always disables the handling.
    /// </summary>
    private bool IsEnabled()
    {
      StarSubstructureStyle style = _layout.StarSubstructureStyle;
      // With a single cycle, only the Radial style is allowed.
      return style != StarSubstructureStyle.None && (!_layout.IsSingleCycle() || style == StarSubstructureStyle.Radial);
    }

    private static void RouteCurved(HashSet<Edge> edges, LayoutGraph graph)
    {
      CurvedEdgeRouter.RouteCurved(graph, edges);
    }

    private static bool UseCurvedRouting(CircularLayout layout)
    {
      return layout.StarSubstructureStyle == StarSubstructureStyle.SeparatedRadial && layout.EdgeDescriptor.BetweenCirclesRoutingStyle == RoutingStyle.Curved;
    }

    /// <summary>
    /// Only answers for roots recorded by the last Prepare that have not yet been cleared by
    /// Restore.
    /// </summary>
    internal bool IsSubstructureRoot(Node node)
    {
      return _roots.Contains(node);
    }
  }
}
