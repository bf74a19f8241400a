// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  /// <summary>
  /// The hierarchical core's self-loop router. Self-loops take no part in layering, sequencing or
  /// coordinate assignment: they are hidden before layering and, when reinserted, each is routed
  /// as a rectangle around the upper right corner of its node.
  /// </summary>
  internal partial class HierarchicalSelfLoopRouter
  {
    private readonly LayoutOrientation orientation;
    private readonly MirroredOrientations mirroredOrientations;
    private readonly GridSpacingInfo gridSpacing;
    private readonly LabelLayoutSupport labelSupport;
    private readonly HierarchicalLayoutEdgeDescriptor defaultEdgeDescriptor;
    private readonly YList<Edge> selfLoops = new YList<Edge>();
    private LayoutGraphHider hider;
    private LayoutGraphHider temporaryHider;
    private bool routeFromScratch = true;

    internal HierarchicalSelfLoopRouter(LayoutOrientation orientation, MirroredOrientations mirroredOrientations, GridSpacingInfo gridSpacing,
      LabelLayoutSupport labelSupport, HierarchicalLayoutEdgeDescriptor defaultEdgeDescriptor)
    {
      this.orientation = orientation;
      this.mirroredOrientations = mirroredOrientations;
      this.gridSpacing = gridSpacing;
      this.labelSupport = labelSupport;
      this.defaultEdgeDescriptor = defaultEdgeDescriptor;
    }

    /// <summary>When false, self-loops that already have a path keep it.</summary>
    internal void SetRouteFromScratch(bool value) => routeFromScratch = value;

    /// <summary>Collects the graph's self-loops.</summary>
    internal void Initialize(LayoutGraph graph)
    {
      selfLoops.Clear();
      foreach (Edge edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          selfLoops.Add(edge);
        }
      }
    }

    internal YList<Edge> GetSelfLoops() => selfLoops;

    /// <summary>Hides the self-loops still in the graph until <see cref="P7aS"/>.</summary>
    internal void I7aj(LayoutGraph graph)
    {
      temporaryHider = new LayoutGraphHider(graph);
      foreach (Edge edge in selfLoops)
      {
        if (graph.Contains(edge))
        {
          temporaryHider.Hide(edge);
        }
      }
    }

    /// <summary>Shows the self-loops that <see cref="I7aj"/> hid.</summary>
    internal void P7aS(LayoutGraph graph)
    {
      temporaryHider?.UnhideAll();
      temporaryHider = null;
    }

    internal void PrepareBackLoops(HierarchicalLayoutContext context, LayoutGraph graph)
    {
    }

    /// <summary>Hides the given self-loops from the graph until <see cref="Reinsert"/>.</summary>
    internal void HideSelfLoops(LayoutGraph graph, YList<Edge> loops, HierarchicalLayoutContext context, bool hide)
    {
      if (!hide || loops.Count == 0)
      {
        return;
      }
      hider = hider ?? new LayoutGraphHider(graph);
      hider.HideEdges(loops);
    }

    internal void RegisterSelfLoops(LayoutGraph graph, YList<Edge> loops, HierarchicalLayoutContext context, bool register)
    {
    }

    internal void BeforeLayerProcessing(LayoutGraph graph)
    {
    }

    internal void AfterLayerProcessing(LayoutGraph graph)
    {
    }

    internal void PreparePorts(LayoutGraph graph, HierarchicalLayoutContext context, bool considerFixedPorts)
    {
    }

    internal void AfterPorts(LayoutGraph graph, HierarchicalLayoutContext context)
    {
    }

    internal void RouteSelfLoops(LayoutGraph graph, HierarchicalLayoutContext context)
    {
    }

    /// <summary>
    /// Puts the hidden self-loops back and routes each one out of the top and back into the right
    /// side of its node, the loops of a node nested one grid step apart.
    /// </summary>
    internal void Reinsert(LayoutGraph graph)
    {
      if (hider != null)
      {
        hider.UnhideAll();
        hider = null;
      }
      var loopCounts = new Dictionary<Node, int>();
      foreach (Edge edge in selfLoops)
      {
        if (!graph.Contains(edge) || (!routeFromScratch && edge.Bends.Count > 0))
        {
          continue;
        }
        Node node = edge.Source;
        loopCounts.TryGetValue(node, out int index);
        loopCounts[node] = index + 1;
        double step = 10d * (index + 1);
        NodeLayout layout = node.Layout;
        // Ports that the port assigner gave the loops on the top and right side are kept; as with
        // the default ports, inner loops take the top ports from the right and the right ports from the top.
        double sourceX = GetSelfLoopPort(node, 0, index, out PointD top) ? layout.CenterX + top.X : layout.X + layout.Width - step;
        double targetY = GetSelfLoopPort(node, 1, index, out PointD right) ? layout.CenterY + right.Y : layout.Y + step;
        edge.ResetPath();
        edge.SourcePortOffset = new PointD(sourceX - layout.CenterX, layout.Y - layout.CenterY);
        edge.TargetPortOffset = new PointD(layout.Width / 2, targetY - layout.CenterY);
        graph.AddBend(edge, sourceX, layout.Y - step);
        graph.AddBend(edge, layout.X + layout.Width + step, layout.Y - step);
        graph.AddBend(edge, layout.X + layout.Width + step, targetY);
      }
    }

    internal void Finish(LayoutGraph graph, HierarchicalLayoutContext context)
    {
      selfLoops.Clear();
      selfLoopPorts.Clear();
    }

    /// <summary>Registers an edge that is, or has become, a self-loop, so it is routed at <see cref="Reinsert"/>.</summary>
    internal void H7aD(LayoutGraph graph, Edge edge)
    {
      if (!selfLoops.Contains(edge))
      {
        selfLoops.Add(edge);
      }
    }

    /// <summary>Whether the node has registered self-loops that are still in the graph.</summary>
    internal bool f7aT(Node node)
    {
      foreach (Edge edge in selfLoops)
      {
        if (edge.Source == node && edge.Graph != null)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The side partition of the node's self-loops: each leaves through the top side and enters at
    /// the right side, as <see cref="Reinsert"/> routes them.
    /// </summary>
    internal NodeSides F7aw(LayoutGraph graph, Node node, HierarchicalLayoutContext context)
    {
      NodeSides ports = new NodeSides(node.Layout);
      foreach (Edge edge in selfLoops)
      {
        if (edge.Source == node && graph.Contains(edge))
        {
          ports.M7tZ(0).FirstLayer().AddLast(edge);
          ports.M7tZ(1).FirstLayer().AddLast(edge);
        }
      }
      return ports;
    }

    private readonly Dictionary<(Node, int), List<PointD>> selfLoopPorts = new Dictionary<(Node, int), List<PointD>>();

    /// <summary>Whether the edge is a self-loop that this router routes; the port assigner hands its ports to <see cref="AddSelfLoopPort"/>.</summary>
    internal bool m791(Edge edge)
    {
      return selfLoops.Contains(edge);
    }

    /// <summary>Records a self-loop port offset that the port assigner placed on the given side of the node; <see cref="Reinsert"/> routes the loops through them.</summary>
    internal void AddSelfLoopPort(Node node, int side, PointD offset)
    {
      if (!selfLoopPorts.TryGetValue((node, side), out List<PointD> ports))
      {
        ports = new List<PointD>();
        selfLoopPorts[(node, side)] = ports;
      }
      ports.Add(offset);
    }

    /// <summary>The index-th recorded port of the side: top ports counted from the right, right ports from the top.</summary>
    private bool GetSelfLoopPort(Node node, int side, int index, out PointD offset)
    {
      offset = default;
      if (!selfLoopPorts.TryGetValue((node, side), out List<PointD> ports) || index >= ports.Count)
      {
        return false;
      }
      if (index == 0)
      {
        ports.Sort((a, b) => side == 0 ? b.X.CompareTo(a.X) : a.Y.CompareTo(b.Y));
      }
      offset = ports[index];
      return true;
    }
      /// <summary>Whether the self-loop is routed anew at <see cref="Reinsert"/>; false when it keeps its sketch path.</summary>
    internal bool e7aC(Edge edge) => routeFromScratch || edge.Bends.Count == 0;

    /// <summary>
    /// The loop type: the quarter turns from the source side to the target side (0..3). A loop that keeps
    /// its sketch path with both ends on one side and a bend beyond the node's centre goes round the whole
    /// node: 4 or -4 by the order of its two ends along that side (sides 0 top, 1 right, 2 bottom, 3 left).
    /// </summary>
    internal int c7a4(Edge edge)
    {
      int sourceSide = GetSideIndex(edge, true);
      int type = 4 + GetSideIndex(edge, false) - sourceSide & 3;
      if (type != 0 || e7aC(edge) || !GoesRoundNode(edge, sourceSide))
      {
        return type;
      }
      PointD first = edge.SourcePortOffset;
      PointD last = edge.TargetPortOffset;
      switch (sourceSide)
      {
        case 0:
          return first.X > last.X ? 4 : -4;
        case 1:
          return first.Y > last.Y ? 4 : -4;
        case 2:
          return first.X > last.X ? -4 : 4;
        default:
          return first.Y > last.Y ? -4 : 4;
      }
    }

    /// <summary>The source port of the self-loop: its side as <see cref="Reinsert"/> routes it, or as its sketch path leaves the node.</summary>
    internal LayoutPortCandidate p79W(Edge edge)
    {
      PortSides[] sides = { PortSides.Top, PortSides.Right, PortSides.Bottom, PortSides.Left };
      return LayoutPortCandidate.CreateFree(sides[GetSideIndex(edge, true)]);
    }

    /// <summary>The side index of a loop end: top (0) and right (1) when routed anew, else the node border nearest to the port.</summary>
    private int GetSideIndex(Edge edge, bool source)
    {
      if (e7aC(edge))
      {
        return source ? 0 : 1;
      }
      PointD offset = source ? edge.SourcePortOffset : edge.TargetPortOffset;
      NodeLayout layout = edge.Source.Layout;
      double[] distances = { offset.Y + layout.Height / 2, layout.Width / 2 - offset.X, layout.Height / 2 - offset.Y, offset.X + layout.Width / 2 };
      int side = 0;
      for (int i = 1; i < 4; i++)
      {
        if (distances[i] < distances[side])
        {
          side = i;
        }
      }
      return side;
    }

    /// <summary>Whether a bend of the sketch path lies beyond the node's centre as seen from the given side.</summary>
    private static bool GoesRoundNode(Edge edge, int side)
    {
      NodeLayout layout = edge.Source.Layout;
      foreach (Bend bend in edge.Bends)
      {
        PointD p = bend.Location;
        if (side == 0 ? p.Y > layout.CenterY : side == 1 ? p.X < layout.CenterX : side == 2 ? p.Y < layout.CenterY : p.X > layout.CenterX)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Whether a self-loop's side and direction are decided without its sketch path: when the sketch is
    /// not used, or the loop is to be routed anew.
    /// </summary>
    internal static bool R7aZ(Edge edge, bool useSketch, IMapper<Edge, IncrementalEdgeHint> hints)
    {
      return !useSketch || (hints != null && hints[edge] != IncrementalEdgeHint.None);
    }

    /// <summary>The layout of the node the self-loop runs round.</summary>
    internal static NodeLayout c79y(Node node, LayoutGraph graph)
    {
      return node.Layout;
    }

    /// <summary>The bounds of a node layout.</summary>
    internal static RectD F797(NodeLayout layout)
    {
      return layout.Bounds;
    }

    /// <summary>The edge's sketch path: its source port, bends and target port.</summary>
    internal static PointD[] S795(Edge edge, LayoutGraph graph)
    {
      return GraphPathHelpers.GetPathPoints(edge);
    }
  }
}
