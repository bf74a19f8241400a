// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Organic;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Circular;

  internal abstract partial class SubstructureBase
  {
    internal abstract SubstructureLayoutBase kNDH();

    /// <summary>Collects the edges that leave the substructure into OutgoingEdges and returns its node set.</summary>
    protected virtual HashSet<Node> aNDK()
    {
      HashSet<Node> nodeSet = new HashSet<Node>(Nodes);
      foreach (Node node in Nodes)
      {
        foreach (Edge edge in node.Edges)
        {
          if (!nodeSet.Contains(edge.Opposite(node)))
          {
            if (OutgoingEdges == null)
            {
              OutgoingEdges = new YList<Edge>();
            }
            OutgoingEdges.Add(edge);
          }
        }
      }
      return nodeSet;
    }

    /// <summary>Adjusts the restored substructure to the final center of RepresentativeNode; nothing by default.</summary>
    protected virtual void iNDU(LayoutGraphHider hider, PointD center) { }

    /// <summary>
    /// The bounds of RepresentativeNode: the square around the circle, taken from the bounding box center,
    /// that holds every node.
    /// </summary>
    protected virtual RectD nNDb()
    {
      RectD box = LayoutGraphUtilities.GetBounds(Vgis, Nodes, new Edge[0]);
      double centerX = box.X + box.Width * 0.5;
      double centerY = box.Y + box.Height * 0.5;
      double radius = 0;
      foreach (Node node in Nodes)
      {
        double distance = PointD.Distance(centerX, centerY, node.Layout.CenterX, node.Layout.CenterY) + Math.Max(node.Layout.Width, node.Layout.Height) * 0.5;
        radius = Math.Max(radius, distance);
      }
      return new RectD(centerX - radius, centerY - radius, radius * 2, radius * 2);
    }

    protected internal virtual bool yNDa() { return default; }

    /// <summary>The group key of edges that carry no group id.</summary>
    internal static readonly object CgiI = new object();

    /// <summary>The nodes of the substructure and the graph that holds them.</summary>
    protected internal readonly YList<Node> Nodes;
    protected internal readonly LayoutGraph Vgis;

    /// <summary>Whether a node of this substructure may also belong to another (nested) one.</summary>
    internal bool fgiC;

    /// <summary>Whether the edges at the substructure's endpoints are grouped.</summary>
    internal bool AgiB;

    /// <summary>The node that stands for the substructure in the enclosing layout, if any.</summary>
    internal Node RepresentativeNode;

    /// <summary>The edges that leave the substructure, if known.</summary>
    internal YList<Edge> OutgoingEdges;

    /// <summary>The groups the substructure's nodes are split into (by edge group id); empty for none.</summary>
    internal readonly List<NodeGroup> NodeGroups = new List<NodeGroup>();

    protected SubstructureBase(YList<Node> nodes, LayoutGraph graph)
    {
      Nodes = nodes;
      Vgis = graph;
    }

    /// <summary>The inner node each outer edge had before it was moved to RepresentativeNode.</summary>
    internal IMapper<Edge, Node> OriginalInnerNodes;

    /// <summary>
    /// Replaces the substructure by the node RepresentativeNode (the twin Substructure's HideSubstructure): RepresentativeNode
    /// gets the shared node type, the outer edges are moved to RepresentativeNode, the substructure is laid out by itself, RepresentativeNode gets its
    /// bounds, the node positions become relative to the center of RepresentativeNode and the nodes are hidden.
    /// </summary>
    public virtual void OND9(LayoutGraphHider hider)
    {
      RepresentativeNode = Vgis.CreateNode();
      RepresentativeNode.Layout.SetSize(1, 1);
      if (Nodes.Count > 0)
      {
        Vgis.SetParent(RepresentativeNode, Vgis.GetParent(Nodes.First));
      }
      // RepresentativeNode takes the node type that all typed nodes of the substructure share, if any.
      IMapper<Node, object> nodeTypes = Vgis.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
      if (nodeTypes != null)
      {
        object sharedType = null;
        foreach (Node node in Nodes)
        {
          object type = nodeTypes[node];
          if (type != null && sharedType != null && !sharedType.Equals(type))
          {
            sharedType = null;
            break;
          }
          sharedType = type ?? sharedType;
        }
        if (sharedType != null)
        {
          nodeTypes[RepresentativeNode] = sharedType;
        }
      }
      HashSet<Node> nodeSet = aNDK();
      if (OutgoingEdges != null)
      {
        OriginalInnerNodes = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();
        foreach (Edge edge in OutgoingEdges)
        {
          if (nodeSet.Contains(edge.Source))
          {
            OriginalInnerNodes[edge] = edge.Source;
            Vgis.ChangeEdge(edge, RepresentativeNode, edge.Target);
          }
          else
          {
            OriginalInnerNodes[edge] = edge.Target;
            Vgis.ChangeEdge(edge, edge.Source, RepresentativeNode);
          }
        }
      }
      kNDH().VgSR(this);
      RectD bounds = nNDb();
      RepresentativeNode.Layout.SetSize(bounds.Width, bounds.Height);
      RepresentativeNode.Layout.SetCenter(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
      PointD center = RepresentativeNode.Layout.Center;
      foreach (Node node in Nodes)
      {
        node.Layout.SetCenter(node.Layout.CenterX - center.X, node.Layout.CenterY - center.Y);
      }
      hider.HideNodes(Nodes);
    }

    /// <summary>
    /// Shows the nodes again, moves the outer edges back, places the nodes around the final
    /// center of RepresentativeNode, removes RepresentativeNode and lets iNDU adjust the result.
    /// </summary>
    public virtual void Restore(LayoutGraphHider hider)
    {
      hider.UnhideNodes(Nodes, true);
      if (OutgoingEdges != null)
      {
        foreach (Edge edge in OutgoingEdges)
        {
          if (edge.Source == RepresentativeNode)
          {
            Vgis.ChangeEdge(edge, OriginalInnerNodes[edge], edge.Target);
          }
          else if (edge.Target == RepresentativeNode)
          {
            Vgis.ChangeEdge(edge, edge.Source, OriginalInnerNodes[edge]);
          }
        }
      }
      PointD center = RepresentativeNode.Layout.Center;
      foreach (Node node in Nodes)
      {
        node.Layout.SetCenter(center.X + node.Layout.CenterX, center.Y + node.Layout.CenterY);
      }
      Vgis.Remove(RepresentativeNode);
      iNDU(hider, center);
    }

    /// <summary>
    /// Hooks of the substructure phases (the twin Substructure's RecoverOriginalElements,
    /// RestoreProxyElements and PrepareProxyElements): a substructure changes nothing in them
    /// unless it overrides them.
    /// </summary>
    public virtual void CNDf(LayoutGraphHider hider) { }

    public virtual void RND0(LayoutGraphHider hider) { }

    public virtual void LNDF(LayoutGraphHider hider) { }

    /// <summary>
    /// Whether the graph carries source or target group ids for the substructure edges
    /// (OrganicLayout.SubstructureSourceGroupIdDataKey, SubstructureTargetGroupIdDataKey).
    /// </summary>
    internal bool zgip()
    {
      return Vgis.Context.GetItemData<object>(bXdP.fXgj) != null
        || Vgis.Context.GetItemData<object>(bXdP.eXgw) != null;
    }

    /// <summary>The source or target group id of the edge; CgiI when it has none.</summary>
    internal object bgiV(Edge edge, bool source)
    {
      IMapper<Edge, object> ids = Vgis.Context.GetItemData<object>(source ? bXdP.fXgj : bXdP.eXgw);
      object id = ids == null ? null : ids[edge];
      return id ?? CgiI;
    }

  }
}
