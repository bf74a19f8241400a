// Missing from the first commit; written from its callers (PortCandidateSelector): the back-loop
// part of the port candidate selector. Edges with back-loop routing that run against the layering
// get their ports on the bottom/top sides (BackLoopPortAssignment), and they are kept out of the
// per-node port selection.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  internal partial class BackLoopSelector
  {
    private double cost;
    private HierarchicalLayoutContext context;

    /// <summary>The cost of a back loop.</summary>
    internal double l7nM()
    {
      return cost;
    }

    internal void T7nx(double value)
    {
      cost = value;
    }

    /// <summary>Whether any edge of the graph asks for back-loop routing.</summary>
    internal static bool H7nP(LayoutGraph graph)
    {
      IMapper<Edge, HierarchicalLayoutEdgeDescriptor> descriptors = graph.Context.GetItemData<HierarchicalLayoutEdgeDescriptor>(HierarchicalLayout.EdgeDescriptorDataKey);
      if (descriptors == null)
      {
        return false;
      }
      foreach (Edge edge in graph.Edges)
      {
        HierarchicalLayoutEdgeDescriptor descriptor = descriptors[edge];
        if (descriptor != null && descriptor.BackLoopRouting)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Takes the back loops on when the layering reversed at least one edge with back-loop routing.
    /// </summary>
    internal bool L7n8(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      context = layoutContext;
      foreach (Edge edge in graph.Edges)
      {
        if (IsBackLoop(edge))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>The same-layer structures carry no back loops; nothing to register.</summary>
    internal void h7nK(HierarchicalLayoutContext layoutContext, PortCandidateSelector.SameLayerData sameLayerData)
    {
      context = layoutContext;
    }

    /// <summary>Assigns the back-loop ports before the ports are selected after sequencing.</summary>
    internal void M7nQ(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      context = layoutContext;
      BackLoopPortAssignment.AssignBackLoopPorts(graph, layoutContext, new HierarchicalLayoutEdgeDescriptor());
    }

    /// <summary>Assigns the back-loop ports again once the selection after sequencing is done.</summary>
    internal void a7ni(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      BackLoopPortAssignment.AssignBackLoopPorts(graph, layoutContext, new HierarchicalLayoutEdgeDescriptor());
    }

    /// <summary>Hides the node's back loops while the node's ports are selected.</summary>
    internal void u7nJ(Node node, LayoutGraphHider hider)
    {
      List<Edge> backLoops = new List<Edge>();
      foreach (Edge edge in node.Edges)
      {
        if (IsBackLoop(edge))
        {
          backLoops.Add(edge);
        }
      }
      hider.HideEdges(backLoops);
    }

    /// <summary>Shows the back loops that <see cref="u7nJ"/> hid.</summary>
    internal void K7nv(Node node, System.Comparison<Edge> inEdgeOrder, System.Comparison<Edge> outEdgeOrder, LayoutGraph graph, HierarchicalLayoutContext layoutContext, LayoutGraphHider hider)
    {
      hider.UnhideAll();
    }

    private bool IsBackLoop(Edge edge)
    {
      HierarchicalLayoutEdgeContext edgeContext = context?.GetEdgeContext(edge);
      return edgeContext != null && edgeContext.Reversed && edgeContext.EdgeDescriptor != null && edgeContext.EdgeDescriptor.BackLoopRouting;
    }
  }
}
