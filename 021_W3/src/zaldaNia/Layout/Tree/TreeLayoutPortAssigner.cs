using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;
using Node = zaldaNia.Layout.Graph.Node;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Implements an <see cref="ITreeLayoutPortAssigner"/> which places the ports of a node either at the center
  /// of the respective side or distributed along the sides.
  /// </summary>
  public class TreeLayoutPortAssigner : ITreeLayoutPortAssigner
  {
    /// <summary>
    /// Per-call state: filled in AssignPorts and cleared at its end, so one instance must not
    /// assign ports for two nodes at the same time.
    /// </summary>
    private IMapper<Edge, Kit> edgeInfos;
    private W3.PortCandidateSupport manager;
    private IMapper<Node, Info> nodeInfos;
    private double borderToPortGapRatio;
    private PortAssignmentMode mode;
    private bool reversedPortOrder;


    /// <summary>
    /// The side a source port was assigned to and its slot index among the ports counted on that
    /// side.
    /// </summary>
    private sealed class Kit
    {
      internal readonly PortSides side;
      internal readonly int index;


      internal Kit(PortSides side, int index)
      {
        this.side = side;
        this.index = index;
      }
    }

    /// <summary>
    /// Port count per side of one node; these counts set the spacing of distributed ports.
    /// </summary>
    private sealed class Info
    {
        internal readonly int top;
        internal readonly int bottom;
        internal readonly int right;
        internal readonly int left;


      internal Info(int top, int bottom, int right, int left)
      {
        this.top = top;
        this.bottom = bottom;
        this.right = right;
        this.left = left;
      }
    }

    /// <summary>
    /// Creates a new instance of <see cref="TreeLayoutPortAssigner"/>.
    /// <param name="mode">The way in which to assign ports.</param>
    /// <param name="ratio">The ratio of the amount of space between two ports to the amount of space between the borders</param>
    /// of the node and the ports.
    /// </summary>
    public TreeLayoutPortAssigner(PortAssignmentMode mode = PortAssignmentMode.Center, double ratio = 0.5)
    {
      Mode = mode;
      BorderToPortGapRatio = ratio;
    }

    /// <summary>
    /// Assigns the ports of a given <see cref="Node"/> of a layout graph.
    /// </summary>
    public virtual void AssignPorts([NotNull] LayoutGraph graph, [NotNull] Node node)
    {
      // The helpers are rebuilt on every call, so nothing is carried over from the previous node.
      manager = W3.PortCandidateSupport.nUV(graph);
      edgeInfos = zaldaNia.Utils.Mappers.CreateMapper<Edge, Kit>();
      nodeInfos = zaldaNia.Utils.Mappers.CreateMapper<Node, Info>();

      //first assign the parent edge target port.
      if (node.FirstInEdge != null)
      {
        // The parent edge target port is set before the child source ports, which only read the
        // node's own layout.
        AssignParentEdgeTargetPort(graph, node, node.FirstInEdge);
      }

      //second assign the child edge source ports.
      if (node.Degree > 2 && HasPortGroupInfo(node, graph))
      {
        AssignPortSourcesInGroups(graph, node);
      }
      else
      {
        int k = 0;
        for (Edge currEdge = node.FirstOutEdge; currEdge != null; currEdge = currEdge.Next, k++)
        {
          AssignChildEdgeSourcePort(graph, node, currEdge, k);
        }
      }

      // Drops the per-node tables so stale slot data cannot leak into the next node.
      edgeInfos = null;
      nodeInfos = null;
    }

    /// <summary>
    /// Assigns to the ports at the parent edge of the given node a target port, which should be preferred from the transit.  
    /// </summary>
    protected virtual void AssignParentEdgeTargetPort([NotNull] LayoutGraph graph, [NotNull] Node node, [NotNull] Edge edge)
    {
      LayoutPortCandidate targetPortCandidate = GetTargetPortCandidate(edge);
      // A candidate with a fixed offset is taken as is and overrides every side rule below.
      if (targetPortCandidate != null && targetPortCandidate.IsConcrete)
      {
        edge.TargetPortOffset = targetPortCandidate.Offset;
        return;
      }

      // No candidate, or one allowing any side, attaches the edge at the node centre.
      if (targetPortCandidate == null || targetPortCandidate.IsOnAnySide(null))
      {
        edge.TargetPortOffset = PointD.Origin;
        return;
      }

      NodeLayout layout = node.Layout;
      if (targetPortCandidate.IsOnSide(PortSides.Top))
      {
        // Offsets are relative to the node centre, so half the height moves the port onto the top
        // border; for example, height 40 gives (0, -20).
        edge.TargetPortOffset = new PointD(0, -layout.Height*0.5);
      } 
      else if (targetPortCandidate.IsOnSide(PortSides.Right))
      {
        edge.TargetPortOffset = new PointD(layout.Width * 0.5, 0);
      } 
      else if (targetPortCandidate.IsOnSide(PortSides.Bottom))
      {
        edge.TargetPortOffset = new PointD(0, layout.Height * 0.5);
      } 
      else
      {
        edge.TargetPortOffset = new PointD(-layout.Width * 0.5, 0);
      }
    }

    /// <summary>
    /// Assigns to the ports at the child edges of the given node an source port, which should be preferred 
    /// from the transit.  
    /// </summary>
    protected virtual void AssignChildEdgeSourcePort([NotNull] LayoutGraph graph, [NotNull] Node node, [NotNull] Edge edge, int index)
    {
      Edge childEdge = edge;
      NodeLayout childLayout = node.Layout;

      LayoutPortCandidate sourcePortCandidate = GetSourcePortCandidate(edge);
      if (sourcePortCandidate != null && sourcePortCandidate.IsConcrete)
      {
        childEdge.SourcePortOffset = sourcePortCandidate.Offset;
        return;
      }

      // In centre mode every port goes to the middle of its side, so the distribution tables are
      // never filled.
      if (Mode == PortAssignmentMode.Center)
      {
        if (sourcePortCandidate == null || sourcePortCandidate.IsOnAnySide(null))
        {
          childEdge.SourcePortOffset = PointD.Origin;
          return;
        }

        if (sourcePortCandidate.IsOnSide(PortSides.Top))
        {
          childEdge.SourcePortOffset = new PointD(0, -childLayout.Height * 0.5);
        }
        else if (sourcePortCandidate.IsOnSide(PortSides.Right))
        {
          childEdge.SourcePortOffset = new PointD(childLayout.Width * 0.5, 0);
        }
        else if (sourcePortCandidate.IsOnSide(PortSides.Bottom))
        {
          childEdge.SourcePortOffset = new PointD(0, childLayout.Height * 0.5);
        }
        else
        {
          childEdge.SourcePortOffset = new PointD(-childLayout.Width * 0.5, 0);
        }
        return;
      }

      // The tables are filled for the whole node the first time any of its child edges needs them.
      if (nodeInfos[node] == null || edgeInfos[edge] == null)
      {
        AssignPortSources(node, graph);
      }

      Info info = nodeInfos[node];
      // An edge whose candidate has a fixed offset never gets a slot, but such an edge returns
      // above before this read.
      Kit kit = edgeInfos[edge];
      int ind = kit.index;
      PortSides side = kit.side;
      double width = childLayout.Width;
      double height = childLayout.Height;
      // Reversing mirrors the offsets about the centre of the side rather than renumbering the
      // slots.
      int sign = ReversedPortOrder ? -1 : 1;
      // Sides are tested as flags in the order Top, Bottom, Right, Left, the same order used when
      // the slots were counted, so a candidate allowing several sides ends up on the side where it
      // was counted.
      if ((side & PortSides.Top) != 0)
      {
        int i = info.top;
        double portGap = GetPortPadding(width, i);
        double offset = ComputeOffset(width, i, portGap);
        // Example: width 100, 3 ports, ratio 0.5 gives a padding of 0.5*100/3 ≈ 16.7 and a step of
        // ≈ 33.3, so the x offsets are about -33.3, 0 and 33.3.
        childEdge.SourcePortOffset = new PointD(sign * (portGap + ind * offset - width / 2), -height / 2);
      }
      else if ((side & PortSides.Bottom) != 0)
      {
        int i = info.bottom;
        double portGap = GetPortPadding(width, i);
        double offset = ComputeOffset(width, i, portGap);
        childEdge.SourcePortOffset = new PointD(sign * (portGap + ind * offset - width / 2), height / 2);
      }
      else if ((side & PortSides.Right) != 0)
      {
        int i = info.right;
        double portGap = GetPortPadding(height, i);
        double offset = ComputeOffset(height, i, portGap);
        childEdge.SourcePortOffset = new PointD(width / 2, sign * (portGap + ind * offset - height / 2));
      }
      else if ((side & PortSides.Left) != 0)
      {
        int i = info.left;
        double portGap = GetPortPadding(height, i);
        double offset = ComputeOffset(height, i, portGap);
        childEdge.SourcePortOffset = new PointD(-width / 2, sign * (portGap + ind * offset - height / 2));
      }

    }

    /// <summary>
    /// Assigns all source ports of a node as to distribute them evenly, distinguishing the four sides
    /// in such a way that ports in the same group are near to another and are equally lined up. 
    /// </summary>
    private void AssignPortSources(Node node, LayoutGraph graph)
    {
      IMapper<Edge, object> portGroups = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
      int top = 0, bottom = 0, right = 0, left = 0;
      var map = new Dictionary<object, Kit>();
      // Edges come grouped, so every edge of a group shares the slot given to the group's first
      // member; ungrouped edges each get a slot of their own.
      foreach (Edge edge in OrderInPortGroups(node, portGroups))
      {             
        object groupId = GetPortGroupId(edge, portGroups);
        if (groupId == null || !map.ContainsKey(groupId))
        {
          LayoutPortCandidate sourcePortCandidate = GetSourcePortCandidate(edge);
          // Edges with a fixed-offset candidate take up no slot and so do not widen the spacing of
          // the others.
          if (sourcePortCandidate == null || !sourcePortCandidate.IsConcrete)
          {
            
            int index = 0;
            PortSides sides = GetAllowedPortSides(sourcePortCandidate);
            if ((sides & PortSides.Top) != 0)
            {
              index = top; top++;
            } else if ((sides & PortSides.Bottom) != 0)
            {
              index = bottom; bottom++;
            } else if ((sides & PortSides.Right) != 0)
            {
              index = right; right++;
            } else if ((sides & PortSides.Left) != 0)
            {
              index = left; left++;
            }
            // A candidate with no side flag set keeps index 0 and adds to no count.
            var kit = new Kit(sides, index);           
            if (groupId != null)
            {
              map[groupId] = kit;
            }
            edgeInfos[edge] = kit;
          }
        } else
        {
          edgeInfos[edge] = map[groupId];
        }
      }
      nodeInfos[node] = new Info(top, bottom, right, left);
    }

    private PortSides GetAllowedPortSides(LayoutPortCandidate candidate)
    {
      // Without a side constraint the port goes on the bottom.
      return candidate == null || candidate.IsOnAnySide(null) ? PortSides.Bottom : candidate.Side;
    }

    private void AssignPortSourcesInGroups(LayoutGraph graph, Node node)
    {
      IMapper<Edge, object> portGroups = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
      YList<Edge> orderedEdges = OrderInPortGroups(node, portGroups);
      // Starts at -1 so the first group gets slot index 0.
      int index = -1;
      object currentGroupId = null;
      PointD? portOffset = null;
      foreach (Edge edge in orderedEdges)
      {
        object groupId = GetPortGroupId(edge, portGroups);
        // A null group id always starts a new slot, so ungrouped edges never share a port.
        if (groupId == null || !groupId.Equals(currentGroupId))
        {
          index++;
          currentGroupId = groupId;
          AssignChildEdgeSourcePort(graph, node, edge, index);
          portOffset = edge.SourcePortOffset;
        } 
        else
        {
          // Safe to read Value: the first edge always opens a group, so the offset is set before
          // any edge repeats it.
          edge.SourcePortOffset = portOffset.Value;
        }
      }
    }

    /// <summary>
    /// Stable grouping: groups keep the order of their first out edge, and edges keep their order
    /// within a group. Null ids all share one private key.
    /// </summary>
    internal static YList<Edge> OrderInPortGroups(Node node, IMapper<Edge, object> sourceGroups)
    {
      var groupedEdgesMap = new Dictionary<object, IList<Edge>>();
      var orderedGroups = new List<object>();
      var defaultGroupId = new object();
      var orderedOutEdges = new YList<Edge>();
      foreach (Edge outEdge in node.OutEdges)
      {
        object groupId = GetPortGroupId(outEdge, sourceGroups) ?? defaultGroupId;
        if (!groupedEdgesMap.ContainsKey(groupId))
        {
          groupedEdgesMap[groupId] = new List<Edge> { outEdge };
          orderedGroups.Add(groupId);
        }
        else
        {
          groupedEdgesMap[groupId].Add(outEdge);
        }
      }
      foreach (object groupId in orderedGroups)
      {
        orderedOutEdges.AddAll(groupedEdgesMap[groupId]);
      }
      return orderedOutEdges;
    }

    internal static object GetPortGroupId(Edge edge, IMapper<Edge, object> sourceGroups)
    {
      if (sourceGroups == null)
      {
        return null;
      }
      return sourceGroups[edge];
    }

    /// <summary>
    /// Returns true as soon as one out edge has a group id; with no group data at all the result is
    /// false.
    /// </summary>
    private static bool HasPortGroupInfo(Node node, LayoutGraph graph)
    {
        IMapper<Edge, object> sourceGroups = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
        if (sourceGroups != null)
        {
            foreach (Edge edge in node.OutEdges)
            {
                if (sourceGroups[edge] != null)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// With one port or none, the padding is half the side length, which centres the port.
    /// Otherwise the side splits into portNums-1 gaps plus two border paddings, each ratio times a
    /// gap; for example, with 100, 5 ports and ratio 0.5 that is 0.5*100/5 = 10.
    /// </summary>
    private double GetPortPadding(double w, int portNums)
    {
      if (portNums <= 1)
      {
        return w * 0.5;
      }
      else
      {
        return borderToPortGapRatio*(w/(portNums - 1 + 2*borderToPortGapRatio));
      }
    }

    /// <summary>
    /// The spacing between neighbouring ports, here (100-20)/4 = 20; it is 0 when there is a single
    /// port, so no division by zero occurs.
    /// </summary>
    private static double ComputeOffset(double w, int portNums, double padding)
    {
      if (portNums <= 1)
      {
        return 0;
      }
      return (w - 2*padding)/(portNums - 1);
    }

    /// <summary>
    /// Gets the port candidate which determines the allowed sides of the source port of the given edge.
    /// </summary>
    /// <param name="edge">The edge whose according source port candidate ought to be returned</param>
    /// <returns>An object of type <see cref="LayoutPortCandidate"/> or <code>null</code> if no such is defined.</returns>
    [CanBeNull]
    protected LayoutPortCandidate GetSourcePortCandidate([NotNull] Edge edge)
    {
        // Null until AssignPorts has run, and then returns null.
        return manager?.IUZ(edge, true);
    }

    /// <summary>
    /// Gets the target port constraint of the given edge.
    /// </summary>
    /// <param name="edge">The edge whose according target port candidate ought to be returned</param>
    /// <returns>An object of type <see cref="LayoutPortCandidate"/> or <code>null</code> if no such is defined.</returns>
    [CanBeNull]
    protected LayoutPortCandidate GetTargetPortCandidate([NotNull] Edge edge)
    {
      return manager?.IUZ(edge, false);
    }

    /// <summary>
    /// Gets or sets the <see cref="PortAssignmentMode">mode</see> in which the ports are assigned in 
    /// <see cref="TreeLayoutPortAssigner.AssignPorts"/>
    /// </summary>
    /// <see cref="PortAssignmentMode"/>
    public PortAssignmentMode Mode
    {
      get { return mode; }
      set { mode = value; }
    }

    /// <summary>
    /// Sets or gets the ratio of the amount of space between two ports to the amount of space between the borders
    /// of the node and the ports.
    /// </summary>
    public double BorderToPortGapRatio
    {
      get { return borderToPortGapRatio; }
      set
      {
        // Only negative ratios are refused; a ratio of 0 puts the end ports on the corners, while
        // the single-port case does not use the ratio at all.
        if (value < 0.0)
        {
          throw new ArgumentException();
        }
        borderToPortGapRatio = value;
      }
    }
    
    /// <summary>
    /// Sets or gets whether the order of source ports should be reversed.
    /// </summary>
    /// <remarks>
    /// Setting this property is only a minor visual improvement of the layout, since 
    /// <see cref="zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey"/> can be used to configure
    /// crossing minimization for the outgoing edges, <p> however, this may improve the layout when 
    /// a complementing <see cref="ITreeLayoutPortAssigner"/> is used such as done in class
    /// <see cref="Hierarchic.IncrementalHierarchicLayoutStage"/>. </p> 
    /// </remarks>
    public bool ReversedPortOrder
    {
      get { return reversedPortOrder; }
      set { reversedPortOrder = value; }
    }
  }
}
