// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Stands in the labels for the tree layout: before the core layout it gives each considered
  /// label a <see cref="LabelProxy"/> (node labels relative to the node's centre, edge labels relative
  /// to the top-left corner of the edge's target), registered under <see cref="NodeLabelProxiesDataKey"/>
  /// and <see cref="EdgeLabelProxiesDataKey"/>; the core layout moves the proxies and leaves them in
  /// absolute coordinates, and afterwards each label is moved onto its proxy.
  /// </summary>
  internal class LabelProxyStage : LayoutStageBase
  {
    [NotNull]
    internal static readonly NodeDataKey<LabelProxy[]> NodeLabelProxiesDataKey = new NodeDataKey<LabelProxy[]>("zaldaNia.Layout.Tree.LabelProxyStage.NodeLabelProxiesDataKey");

    [NotNull]
    internal static readonly EdgeDataKey<LabelProxy[]> EdgeLabelProxiesDataKey = new EdgeDataKey<LabelProxy[]>("zaldaNia.Layout.Tree.LabelProxyStage.EdgeLabelProxiesDataKey");

    internal LabelProxyStage() : base(null)
    {
    }

    internal bool ConsiderEdgeLabels { get; set; }

    internal bool ConsiderNodeLabels { get; set; }

    /// <summary>Sets which labels the stage stands in for; a missing stage is left alone.</summary>
    internal static void Configure([CanBeNull] LabelProxyStage stage, bool considerEdgeLabels, bool considerNodeLabels)
    {
      if (stage != null)
      {
        stage.ConsiderEdgeLabels = considerEdgeLabels;
        stage.ConsiderNodeLabels = considerNodeLabels;
      }
    }

    protected override void ApplyLayoutImpl(LayoutGraph graph)
    {
      IMapper<Node, LabelProxy[]> nodeProxies = null;
      IMapper<Edge, LabelProxy[]> edgeProxies = null;
      // The relative places the proxies start from: a proxy the layout has not moved (of a node or
      // edge that was hidden during the layout) leaves its label alone.
      var startPlaces = new System.Collections.Generic.Dictionary<LabelProxy, PointD>();
      if (ConsiderNodeLabels)
      {
        nodeProxies = Mappers.CreateMapper<Node, LabelProxy[]>();
        foreach (Node node in graph.Nodes)
        {
          NodeLabel[] labels = node.Labels.ToArray();
          if (labels.Length > 0)
          {
            NodeLayout layout = node.Layout;
            var proxies = new LabelProxy[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
              RectD box = new OrientedRectangle(labels[i].Layout).Bounds;
              proxies[i] = new LabelProxy(new MutableRectangle(box.X - layout.CenterX, box.Y - layout.CenterY, box.Width, box.Height));
              startPlaces[proxies[i]] = new PointD(proxies[i].GetX(), proxies[i].GetY());
            }
            nodeProxies[node] = proxies;
          }
        }
      }
      if (ConsiderEdgeLabels)
      {
        edgeProxies = Mappers.CreateMapper<Edge, LabelProxy[]>();
        foreach (Edge edge in graph.Edges)
        {
          EdgeLabel[] labels = edge.Labels.ToArray();
          if (labels.Length > 0)
          {
            NodeLayout layout = edge.Target.Layout;
            var proxies = new LabelProxy[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
              RectD box = new OrientedRectangle(labels[i].Layout).Bounds;
              proxies[i] = new LabelProxy(new MutableRectangle(box.X - layout.X, box.Y - layout.Y, box.Width, box.Height));
              startPlaces[proxies[i]] = new PointD(proxies[i].GetX(), proxies[i].GetY());
            }
            edgeProxies[edge] = proxies;
          }
        }
      }

      if (nodeProxies != null)
      {
        graph.Context.AddItemData(NodeLabelProxiesDataKey, nodeProxies);
      }
      if (edgeProxies != null)
      {
        graph.Context.AddItemData(EdgeLabelProxiesDataKey, edgeProxies);
      }
      try
      {
        ApplyCoreLayout(graph);
      }
      finally
      {
        if (nodeProxies != null)
        {
          graph.Context.Remove<LabelProxy[]>(NodeLabelProxiesDataKey);
        }
        if (edgeProxies != null)
        {
          graph.Context.Remove<LabelProxy[]>(EdgeLabelProxiesDataKey);
        }
      }

      if (nodeProxies != null)
      {
        foreach (Node node in graph.Nodes)
        {
          LabelProxy[] proxies = nodeProxies[node];
          int i = 0;
          foreach (NodeLabel label in node.Labels)
          {
            if (proxies != null && i < proxies.Length && Moved(proxies[i], startPlaces))
            {
              label.Layout = MovedOnto(label.Layout, proxies[i]);
            }
            i++;
          }
        }
      }
      if (edgeProxies != null)
      {
        foreach (Edge edge in graph.Edges)
        {
          LabelProxy[] proxies = edgeProxies[edge];
          int i = 0;
          foreach (EdgeLabel label in edge.Labels)
          {
            if (proxies != null && i < proxies.Length && Moved(proxies[i], startPlaces))
            {
              label.Layout = MovedOnto(label.Layout, proxies[i]);
            }
            i++;
          }
        }
      }
    }

    private static bool Moved(LabelProxy proxy, System.Collections.Generic.Dictionary<LabelProxy, PointD> startPlaces)
    {
      PointD start = startPlaces[proxy];
      return start.X != proxy.GetX() || start.Y != proxy.GetY();
    }

    /// <summary>The label's rectangle with its centre moved onto the centre of the proxy's box.</summary>
    private static OrientedRectangle MovedOnto(IOrientedRectangle labelLayout, LabelProxy proxy)
    {
      var moved = new OrientedRectangle(labelLayout);
      moved.SetCenter(proxy.GetX() + proxy.Width * 0.5, proxy.GetY() + proxy.Height * 0.5);
      return moved;
    }
  }

  /// <summary>The label proxy stage that the tree layout puts on its stage stack.</summary>
  internal sealed class LabelDummyInsertionStage : LabelProxyStage
  {
  }
}
