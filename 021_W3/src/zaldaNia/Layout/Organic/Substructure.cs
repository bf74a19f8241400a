/*
 * Collapses a set of nodes into one proxy node for the duration of a layout and expands them
 * afterwards. HideSubstructure creates the proxy, moves every edge leaving the set onto it, lays
 * the set out with a subclass layouter, and sizes the proxy as a square around the members'
 * covering circle. It then stores member positions relative to the proxy centre and hides the
 * members. Restore reverses this: it unhides the members, moves edges back using proxyRootMap,
 * shifts the members around the proxy's final centre, removes the proxy and calls
 * AdjustProxyTargetRing. Restore depends on state that HideSubstructure sets, so it must come
 * after it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic {
/// <summary>
/// Base class for substructures
/// </summary>
internal abstract class Substructure {
  #region Fields
  /// <summary>
  /// Sentinel for edges without a group id; callers compare against it.
  /// </summary>
  internal static readonly Object NullGroup = new Object();

  protected internal readonly YList<Node> nodes;
  protected internal readonly LayoutGraph graph;
  protected internal readonly IList<Group> groups;
  internal bool hasEdgeGroups;
  protected internal bool symmetric;
  private readonly IMapper<Edge, object> sourceGroupIdDataProvider;
  private readonly IMapper<Edge, object> targetGroupIdDataProvider;
  private readonly IMapper<Node, object> nodeTypeDataProvider;
  private readonly LayoutContextData contextData;

  protected internal Node proxyRoot;
  /// <summary>
  /// Stays null until an edge leaving the set is found, so null rather than an empty list means the
  /// set has no outside connection.
  /// </summary>
  protected YList<Edge> outerEdges;
  /// <summary>
  /// Maps each rerouted edge to the member node it originally touched.
  /// </summary>
  internal IMapper<Edge, Node> proxyRootMap;
  private readonly LayoutGraphGrouping grouping;

  #endregion

  internal abstract SubstructureLayouter DoCreateSubstructureLayouter();

  #region Constructors
  /// <summary>
  /// Creates a new instance of this substructure instance.
  /// </summary>
  /// <param name="nodes">the list of nodes that should be contained in this substructure</param>
  /// <param name="graph">the graph</param>
  protected Substructure(YList<Node> nodes, LayoutGraph graph) {
    this.nodes = nodes;
    this.groups = new List<Group>();
    this.graph = graph;
    grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
    nodeTypeDataProvider = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
    sourceGroupIdDataProvider = graph.Context.GetItemData<object>(OrganicLayout.SubstructureSourceGroupIdDataKey);
    targetGroupIdDataProvider = graph.Context.GetItemData<object>(OrganicLayout.SubstructureTargetGroupIdDataKey);
    contextData = graph.Context.GetData<LayoutContextData>(LayoutContextData.DataKey);
  }
  #endregion Constructors

  internal object GetGroupIdData(Edge edge, bool source) {
    // Falls back to NullGroup when the chosen provider is missing or returns null.
    IMapper<Edge, object> provider = source ? sourceGroupIdDataProvider : targetGroupIdDataProvider;
    if (provider != null) {
      object c = provider[edge];
      if (c != null) {
        return c;
      }
    }
    return NullGroup;
  }

  internal bool HasGroupIdData() {
    return sourceGroupIdDataProvider != null || targetGroupIdDataProvider != null;
  }

  internal Node CreateProxyRoot(Node node) {
    Node proxy = OrganicLayout.CreateProxyNode(graph, contextData, true, true);
    
    // The proxy starts at 1x1 and is placed in the same group parent as the given node.
    proxy.Layout.Size = new SizeD(1, 1);
    if (node != null && grouping != null) {
      graph.SetParent(proxy, grouping.GetParent(node));
    }
    return proxy;
  }


  /// <summary>
  /// Hides the substructure using the specified graph hider.
  /// </summary>
  public virtual void HideSubstructure(LayoutGraphHider lgHider) {
    proxyRoot = CreateProxyRoot(nodes.First);
    // transfer the node type if all nodes agree on it
    if (nodeTypeDataProvider != null) {
      // Null values are skipped: types A, null, A give A; A and B give null; all null gives null
      // and nothing is written to the proxy.
      object unanimousNodeType = GetUnanimousData(nodes, nodeTypeDataProvider);
      if (unanimousNodeType != null) {
        nodeTypeDataProvider[proxyRoot] = unanimousNodeType;
      }
    }

    // Edges must point to the proxy before the layouter runs, and the layout must finish before
    // the proxy bounds are measured.
    RerouteEdgesToProxy();

    DoCreateSubstructureLayouter().LayoutSubstructure(this);

    proxyRoot.Layout.Bounds = CalcProxyBounds();
    PointD proxyRootLocation = proxyRoot.Layout.Center;
    foreach (Node current in nodes) {
      // Positions become relative to the proxy centre: with the proxy at (100,50), a member at
      // (110,50) is stored as (10,0).
      current.Layout.SetCenter(current.Layout.CenterX - proxyRootLocation.X, current.Layout.CenterY - proxyRootLocation.Y);
    }

    lgHider.HideNodes(nodes);
  }

  protected virtual RectD CalcProxyBounds() {
    RectD rootBoundingBox = GraphIntegration.CalcBoundingBox(nodes.ToArray());
    double centerBoundingBoxX = rootBoundingBox.GetCenterX();
    double centerBoundingBoxY = rootBoundingBox.GetCenterY();
    double maxDistance = 0;
    foreach (Node current in nodes) {
      PointD p = current.Layout.Center;
      // Distance from the bounding-box centre plus half the node size; the square's side is twice
      // the largest such value. A node at (3,4) of size 2 around centre (0,0) gives 6 and a rect
      // of (-6,-6,12,12).
      double distance = PointD.Distance(centerBoundingBoxX, centerBoundingBoxY, p.X, p.Y) + SubstructureUtil.GetNodeSize(current) * 0.5;
      maxDistance = Math.Max(maxDistance, distance);
    }
    return new RectD(centerBoundingBoxX - maxDistance, centerBoundingBoxY - maxDistance, maxDistance * 2, maxDistance * 2);
  }

  protected internal virtual bool IsValid() {
    return true;
  }

  private static object GetUnanimousData(YList<Node> nodes, IMapper<Node, object> dataProvider) {
    object unanimousData = null;
    foreach (Node node in nodes) {
      object data = dataProvider[node];
      if (data != null) {
        if (unanimousData == null) {
          unanimousData = data;
        } else if (!unanimousData.Equals(data)) {
          return null;
        }
      }
    }
    return unanimousData;
  }

  public virtual void RerouteEdgesToProxy() {
    HashSet<Node> nodeSet = DetermineOuterEdges();
    if (outerEdges != null) {
      proxyRootMap = MapperUtil.CreateHashMapper<Edge, Node>();
      foreach (Edge edge in outerEdges) {
        // The endpoint inside the set is swapped for the proxy, and the map keeps the member so
        // RemoveProxyElements can swap it back.
        if (nodeSet.Contains(edge.Source)) {
          proxyRootMap[edge] = edge.Source;
          graph.ChangeEdge(edge, proxyRoot, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
        } else {
          proxyRootMap[edge] = edge.Target;
          graph.ChangeEdge(edge, edge.Source, proxyRoot, null, RelativePosition.After, null, RelativePosition.After);
        }
      }
    }
  }

  protected virtual HashSet<Node> DetermineOuterEdges() {
    HashSet<Node> nodeSet = new HashSet<Node>(nodes);
    foreach (Node node in nodes) {
      // Edges between two members are skipped; an edge with one endpoint outside the set is
      // collected once, from its member side.
      foreach (Edge edge in node.Edges) {
        Node oppositeNode = edge.Opposite(node);
        if (!nodeSet.Contains(oppositeNode)) {
          if (outerEdges == null) {
            outerEdges = new YList<Edge>();
          }
          outerEdges.Add(edge);
        }
      }
    }
    return nodeSet;
  }

  protected virtual void AdjustProxyTargetRing(LayoutGraphHider lgHider, PointD proxyRootLocation) {
  }

  public virtual void RemoveProxyElements() {
    if (outerEdges != null) {
      foreach (Edge edge in outerEdges) {
        Node originalNode = proxyRootMap[edge];
        if (edge.Source == proxyRoot) {
          graph.ChangeEdge(edge, originalNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
        } else if (edge.Target == proxyRoot) {
          graph.ChangeEdge(edge, edge.Source, originalNode, null, RelativePosition.After, null, RelativePosition.After);
        } else {
          // Every rerouted edge must still touch the proxy when it is moved back.
          throw new InvalidOperationException("Neither source nor target are equal to the proxy node");
        }
      }
    }
  }

  public virtual void Restore(LayoutGraphHider lgHider) {
    // Members are unhidden and edges moved back first, and the proxy centre is read before the
    // proxy is removed; the saved location is then passed to the subclass hook.
    lgHider.UnhideNodes(nodes, true);
    RemoveProxyElements();
    PointD proxyRootLocation = proxyRoot.Layout.Center;
    CenterRootAround(proxyRootLocation);
    graph.Remove(proxyRoot);
    AdjustProxyTargetRing(lgHider, proxyRootLocation);
  }

  private void CenterRootAround(PointD proxyRootLocation) {
    foreach (Node current in nodes) {
      // Reverses the subtraction made in HideSubstructure, turning proxy-relative positions back
      // into absolute ones.
      current.Layout.SetCenter(proxyRootLocation.X + current.Layout.CenterX, proxyRootLocation.Y + current.Layout.CenterY);
    }
  }

  public virtual void RecoverOriginalElements(LayoutGraphHider lgHider) {
  }

  public virtual void PrepareProxyElements(LayoutGraphHider lgHider) {
  }

  public virtual void RestoreProxyElements(LayoutGraphHider lgHider) {
  }
}
}
