// Missing from the first commit; written from its callers: the label layout translator stage.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Hands the labels to its core layout as translated label data: edge labels as boxes per edge
  /// (<see cref="LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey"/>), node labels as boxes relative
  /// to the node center (<see cref="LayoutDataKeys.TranslatorNodeLabelLayoutDataKey"/>). Labels
  /// marked in the ignored-label data are left out. After the core layout the boxes are written
  /// back to their labels where that is switched on; edge labels only when the edge label
  /// selection (<see cref="LayoutKeys.PlaceEdgeLabelsDataKey"/>), if any, selects them. Data that a
  /// caller already registered under these keys is used as it is and neither replaced nor
  /// written back here.
  /// </summary>
  internal partial class IQZ : LayoutStageBase
  {
    private bool translateEdgeLabels;
    private bool placeEdgeLabels;
    private bool translateNodeLabels;
    private bool placeNodeLabels;

    public IQZ([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
    {
    }

    /// <summary>Whether edge labels are handed to the core layout.</summary>
    internal void Ui8(bool value) => translateEdgeLabels = value;

    /// <summary>Whether the edge label boxes set by the core layout are written back.</summary>
    internal void diy(bool value) => placeEdgeLabels = value;

    /// <summary>Whether node labels are handed to the core layout.</summary>
    internal void sie(bool value) => translateNodeLabels = value;

    /// <summary>Whether the node label boxes set by the core layout are written back.</summary>
    internal void di7(bool value) => placeNodeLabels = value;

    /// <summary>Whether node labels are handed to the core layout.</summary>
    internal bool LiR() => translateNodeLabels;

    /// <summary>Whether edge labels are handed to the core layout.</summary>
    internal bool ci5() => translateEdgeLabels;

    /// <summary>
    /// Sets up a layout's translator stage for its label placement: integrated edge labels and
    /// considered node labels are handed to the core and placed; with neither the stage is off.
    /// </summary>
    internal static void GQz([CanBeNull] IQZ stage, bool edgeLabels, bool nodeLabels)
    {
      if (stage == null)
      {
        return;
      }
      stage.Ui8(edgeLabels);
      stage.diy(edgeLabels);
      stage.sie(nodeLabels);
      stage.di7(nodeLabels);
      stage.Enabled = edgeLabels || nodeLabels;
    }

    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      IMapper<Edge, EQJ[]> edgeLabelData = null;
      IMapper<Node, EQJ[]> nodeLabelData = null;
      if (translateEdgeLabels && graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) == null)
      {
        edgeLabelData = TranslateEdgeLabels(graph);
        graph.Context.AddItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey, edgeLabelData);
      }
      if (translateNodeLabels && graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey) == null)
      {
        nodeLabelData = TranslateNodeLabels(graph);
        graph.Context.AddItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey, nodeLabelData);
      }
      try
      {
        ApplyCoreLayout(graph);
        if (edgeLabelData != null && placeEdgeLabels)
        {
          PlaceEdgeLabels(graph, edgeLabelData);
        }
        if (nodeLabelData != null && placeNodeLabels)
        {
          PlaceNodeLabels(graph, nodeLabelData);
        }
      }
      finally
      {
        if (edgeLabelData != null)
        {
          graph.Context.Remove<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
          graph.DisposeDataMap(edgeLabelData);
        }
        if (nodeLabelData != null)
        {
          graph.Context.Remove<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
          graph.DisposeDataMap(nodeLabelData);
        }
      }
    }

    private static IMapper<Edge, EQJ[]> TranslateEdgeLabels(LayoutGraph graph)
    {
      IMapper<EdgeLabel, bool> ignored = graph.Context.GetItemData<bool>(LayoutDataKeys.TranslatorIgnoredEdgeLabelsDataKey);
      IMapper<EdgeLabel, EdgeLabelPreferredPlacement> placements = graph.Context.GetItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
      IMapper<Edge, EQJ[]> data = graph.CreateEdgeDataMap<EQJ[]>();
      foreach (Edge edge in graph.Edges)
      {
        var labels = new List<EQJ>();
        foreach (EdgeLabel label in edge.Labels)
        {
          if (ignored == null || !ignored[label])
          {
            labels.Add(new EQJ(new zaldaNia.Geometry.OrientedRectangle(label.Layout), label, placements?[label]));
          }
        }
        data[edge] = labels.ToArray();
      }
      return data;
    }

    private static IMapper<Node, EQJ[]> TranslateNodeLabels(LayoutGraph graph)
    {
      IMapper<NodeLabel, bool> ignored = graph.Context.GetItemData<bool>(LayoutDataKeys.TranslatorIgnoredNodeLabelsDataKey);
      IMapper<Node, EQJ[]> data = graph.CreateNodeDataMap<EQJ[]>();
      foreach (Node node in graph.Nodes)
      {
        NodeLayout layout = node.Layout;
        var labels = new List<EQJ>();
        foreach (NodeLabel label in node.Labels)
        {
          if (ignored == null || !ignored[label])
          {
            labels.Add(new EQJ(SSU.tDX(label.Layout, -(layout.X + layout.Width * 0.5), -(layout.Y + layout.Height * 0.5)), label, null));
          }
        }
        data[node] = labels.ToArray();
      }
      return data;
    }

    private static void PlaceEdgeLabels(LayoutGraph graph, IMapper<Edge, EQJ[]> data)
    {
      IMapper<EdgeLabel, bool> selection = graph.Context.GetItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey);
      foreach (Edge edge in graph.Edges)
      {
        EQJ[] labels = data[edge];
        if (labels == null)
        {
          continue;
        }
        foreach (EQJ translated in labels)
        {
          if (translated.WQU() is EdgeLabel label && label.Owner == edge && (selection == null || selection[label]))
          {
            label.Layout = translated.DQa;
          }
        }
      }
    }

    private static void PlaceNodeLabels(LayoutGraph graph, IMapper<Node, EQJ[]> data)
    {
      foreach (Node node in graph.Nodes)
      {
        EQJ[] labels = data[node];
        if (labels == null)
        {
          continue;
        }
        NodeLayout layout = node.Layout;
        foreach (EQJ translated in labels)
        {
          if (translated.WQU() is NodeLabel label && label.Owner == node)
          {
            label.Layout = SSU.tDX(translated.DQa, layout.X + layout.Width * 0.5, layout.Y + layout.Height * 0.5);
          }
        }
      }
    }
  }
}
