/*
 * Lays out a flowchart graph top to bottom with a hierarchical layout, using the current project's
 * tree-layout settings and the data held by GraphDataProviderHelper.Current. ApplyLayout first
 * marks the riser edges that carry the selected circuits, attaches edge directedness and node port
 * candidates to the graph context, and then takes one of two paths. On the levels or diagram-only
 * path, disconnected components are chained by temporary helper edges and laid out together. On
 * the other path, each multi-node component is wrapped in a temporary group node, laid out with
 * RecursiveGroupLayout, and the components are then stacked vertically. Layer constraints, port
 * group ids and label post-processing are shared by both paths, and all temporary nodes, edges and
 * context keys are removed before it returns.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using zalrora.Enums;
using zalrora.Settings;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace CircuitTools.Graphing.Flowchart;

public class DirectHierarchicalLayouter : ILayoutAlgorithm
{
  /// <summary>
  /// Copies the riser spacing values from the project settings active at construction; later
  /// settings changes reach the layout only if these properties are set again.
  /// </summary>
  public DirectHierarchicalLayouter()
  {
    var tlSettings = SettingsHelper.CurrentProjectSettings.TreeLayoutSettings;
    MinimumNodeDistance = tlSettings.RiserMinimumNodeDistance;
    MinimumEdgeDistance = tlSettings.RiserMinimumEdgeDistance;
    MinimumEdgeLength = tlSettings.RiserMinimumEdgeLength;
    MinimumLayerDistance = tlSettings.RiserMinimumNodeDistance;
  }

  public double MinimumNodeDistance { get; set; }

  public double MinimumEdgeDistance { get; set; }

  /// <summary>
  /// Used at half its value as the minimum edge, first-segment and last-segment length in
  /// CreateHierarchicalLayout.
  /// </summary>
  public double MinimumEdgeLength { get; set; }

  /// <summary>
  /// Used as the layer gap of every hierarchical layout built here and passed to
  /// LayoutHelper.ApplyLayoutPatched on the levels path.
  /// </summary>
  public double MinimumLayerDistance { get; set; }

  public virtual void ApplyLayout(
    zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    // An empty graph is left untouched and no context data is added.
    if (!graph.Nodes.Any())
      return;
    var treeLayoutSettings = SettingsHelper.CurrentProjectSettings.TreeLayoutSettings;
    var graphDataProviderHelper = GraphDataProviderHelper.Current;
    // Circuit ids from the data provider take priority; the project's riser settings are read only
    // when the provider is missing or returns an empty set.
    var circuitIds = graphDataProviderHelper?.GetGuidSet();
    if (circuitIds == null || circuitIds.Count == 0)
    {
      var list = SettingsHelper.CurrentProjectSettings.TreeLayoutSettings
          .CircuitRiserSettings ??
        new List<CircuitRiserSettings>();
      // Only settings entries with FlowchartApplyLayout set contribute their circuit id, so the
      // set can still end up empty.
      circuitIds = list
        .Where(x => x.FlowchartApplyLayout)
        .Select(x => x.CircuitId)
        .ToHashSet();
    }

    // A riser edge is one whose EdgeKey names at least one selected circuit; with no selected
    // circuits this set stays empty.
    var riserEdges = new HashSet<zaldaNia.Layout.Graph.Edge>();
    if (circuitIds.Count > 0)
    foreach (var edge in graph.Edges)
    {
      // If the provider is null, the whole chain yields null, so obj and key stay null and no edge
      // is added.
      var obj = graphDataProviderHelper?.GetEdgeDataPrimary()[edge] as EdgeKey;
      var key = obj?.AssignedCircuitIds;
      // Assigned circuit ids win, and allowed circuit ids are checked only when no ids are
      // assigned. For example, an edge with assigned {A} and allowed {B} is a riser edge only if A
      // is selected.
      if (key == null || key.Count == 0)
        key = obj?.AllowedCircuitIds;
      if (key != null && key.Any(k => circuitIds.Contains(k)))
      {
        riserEdges.Add(edge);
      }
    }

    try
    {
      // Clears directedness left over from an earlier run; the exception raised for an absent key
      // is swallowed.
      graph.Context.Remove(LayoutKeys.EdgeDirectednessDataKey);
    }
    catch
    {
    }

    {
      // Riser edges get -1.0 and every other edge no value. The mapper is written only when at
      // least one riser edge exists.
      if (riserEdges.Count > 0)
      {
        var directednessArray =
          new DictionaryMapper<zaldaNia.Layout.Graph.Edge, double?>(new double?());
        foreach (var edge in graph.Edges)
          directednessArray[edge] = riserEdges.Contains(edge) ? new double?(-1.0) : new double?();
        graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey, directednessArray);
      }
      // Only nodes that ApplyNodePortCandidates fills receive candidates; every other node maps to
      // null.
      var portCandidatesDataMapper =
        new DictionaryMapper<zaldaNia.Layout.Graph.Node, NodePortCandidates>(
          null);
      ApplyNodePortCandidates(graph, portCandidatesDataMapper);
      try
      {
        // A failure while registering the candidates is swallowed, and the layout runs without
        // them.
        graph.Context.AddItemData(NodePortCandidates.NodePortCandidatesDataKey,
          portCandidatesDataMapper);
      }
      catch
      {
      }
      var flag = treeLayoutSettings.RiserLayoutType == LegacyLayoutType.DiagramOnly;
      {
        // The non-short-circuit OR takes the levels path when either levels are enabled or the
        // layout type is diagram-only.
        if (treeLayoutSettings.RiserApplyLevels | flag)
        {
          ApplyLayout(graph, treeLayoutSettings, riserEdges);
          // Layer bands are measured only after the layout and the per-component X shift have
          // placed the nodes.
          if (flag)
            ArrangeLayerBands(graph);
        }
        else
        {
          try
          {
            // The grouping path runs without any layout grid cell descriptors; a missing key is
            // ignored.
            graph.Context.Remove(LayoutGrid.LayoutGridCellDescriptorDataKey);
          }
          catch
          {
          }
          var originalPrimaryMap = new Dictionary<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node>();
          // Returns an empty list when the graph has one component or only single-node components,
          // and then the plain overload below is used.
          var groupNodes = AddConnectedComponentGroupNodes(graph, originalPrimaryMap);
          if (groupNodes.Count > 0)
          {
            ApplyLayout(graph, treeLayoutSettings, groupNodes);
            // Group nodes are still present here, because the stacking reads each group's children
            // through originalPrimaryMap.
            ApplyGroupPositionsBackToPrimaryNodes(graph, groupNodes,
              treeLayoutSettings, originalPrimaryMap);
          }
          else
            ApplyLayout(graph, treeLayoutSettings);
          // Unparents the children and deletes the temporary group nodes; with an empty list
          // nothing happens.
          RemoveConnectedComponentGroupNodes(graph, groupNodes);
        }
        // Runs on both paths so the candidate, port-group and critical-priority keys do not leak
        // into later layouts.
        RemoveLayoutSideEffects(graph);
      }
    }
  }

  /// <summary>
  /// Connects the connected components of the graph with helper edges to ensure that we layout all connected components
  /// on a common layer baseline.
  ///  Note: the caller is responsible for removing the helper edges after layout.
  /// </summary>
  /// <param name="graph">THe graph.</param>
  /// <returns>The helper edges that connect the connected components. Caller is responsible to remove these edges after layout.</returns>
  private static List<zaldaNia.Layout.Graph.Edge> ConnectConnectedComponents(zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    int index;
    var helperEdges = new List<zaldaNia.Layout.Graph.Edge>();
    var nodeMapper = new DictionaryMapper<zaldaNia.Layout.Graph.Node, int>(0);
    // nodeMapper receives each node's component number; with one or zero components, no helper
    // edges are needed.
    var components = LayoutGraphAlgorithms.ConnectedComponents(graph, nodeMapper);
    if (components.Length <= 1)
      return helperEdges;
    var map = new Dictionary<int, zaldaNia.Layout.Graph.Node>();
    // Keeps the first node met in graph.Nodes for each component number as that component's
    // representative.
    foreach (var node in graph.Nodes)
    {
      var num = nodeMapper[node];
      if (!map.ContainsKey(num))
        map[num] = node;
    }
    {
      var values = map.Values.ToList<zaldaNia.Layout.Graph.Node>();
      // Links representatives pairwise in map.Values order. For three components with
      // representatives a, b and c, this creates a→b and b→c, which is two edges.
      for (index = 1; index < values.Count; ++index)
      {
        var edge = graph.CreateEdge(values[index - 1],
          values[index]);
        helperEdges.Add(edge);
      }
      return helperEdges;
    }
  }

  /// <summary>
  /// Applies the hierarchical layout to the given graph and, optionally, two-pass and label post-passes.
  /// </summary>
  /// <param name="graph">The graph.</param>
  /// <param name="tlSettings">The layout settings.</param>
  private void ApplyLayout(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    TreeLayoutSettings tlSettings,
    HashSet<zaldaNia.Layout.Graph.Edge> riserEdges)
  {
    var hierarchicalLayout = this.CreateHierarchicalLayout(tlSettings);
    // The helper edges join every component into one graph before layering. The list is kept for
    // removal later, and the set is used for fast membership tests.
    var connectedComponents1 = ConnectConnectedComponents(graph);
    var connectedComponents = new HashSet<zaldaNia.Layout.Graph.Edge>(connectedComponents1);
    var directednessArray =
      new DictionaryMapper<zaldaNia.Layout.Graph.Edge, double?>(new double?());
    // Replaces the directedness written in the caller: helper edges get 0.0, riser edges -1.0, and
    // the rest no value.
    foreach (var edge in graph.Edges)
    {
      if (connectedComponents.Contains(edge))
        directednessArray[edge] = new double?(0.0);
      else
        directednessArray[edge] = riserEdges != null && riserEdges.Contains(edge)
          ? new double?(-1.0)
          : new double?();
    }

    graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey,
      directednessArray);
    // Constraints must be in place before the layout runs. The call returns early when no data
    // provider exists.
    ApplyLayerConstraints(graph, tlSettings);
    if (tlSettings.RiserGroupIncomingEdges)
      SetTargetPortGroupIds(graph);
    LayoutHelper.ApplyLayoutPatched(graph, tlSettings, riserEdges,
      connectedComponents1, MinimumLayerDistance, MinimumNodeDistance, MinimumEdgeDistance);
    // In two-pass mode a second layout starts from the first result in sketch mode, instead of
    // starting from scratch.
    hierarchicalLayout.ApplyLayout(graph);
    if (tlSettings.RiserTwoPassLayout)
    {
      var hierarchicalLayout2 = this.CreateHierarchicalLayout(tlSettings);
      hierarchicalLayout2.FromSketchMode = true;
      hierarchicalLayout2.ApplyLayout(graph);
    }
    // Edge locations are refreshed before labeling, so GenericLabeling works on the final routes.
    LayoutHelper.UpdateEdgeLocations(graph);
    if (tlSettings.RiserPostLayoutLabeling)
      ApplyLabelPostprocessing(graph);
    // Helper edges are removed only after every pass that needs them, so later component detection
    // sees the real components again.
    foreach (var helperEdge in connectedComponents1)
      graph.Remove(helperEdge);
    // Runs after the helper edges are gone, so each real component is shifted separately.
    if (tlSettings.RiserLayoutType == LegacyLayoutType.DiagramOnly)
      ApplyComponentGridPlacement(graph);
  }

  /// <summary>
  /// Moves each connected component so that its leftmost node starts at X = 0. For example, a
  /// component whose leftmost node lies at X = 40 has all nodes and out-edge bends moved 40 to the
  /// left.
  /// </summary>
  private static void ApplyComponentGridPlacement(zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    var compMapper = new DictionaryMapper<zaldaNia.Layout.Graph.Node, int>(0);
    LayoutGraphAlgorithms.ConnectedComponents(graph, compMapper);
    var compNodes = new Dictionary<int, List<zaldaNia.Layout.Graph.Node>>();
    foreach (var n in graph.Nodes)
    {
      int c = compMapper[n];
      if (!compNodes.ContainsKey(c)) compNodes[c] = new List<zaldaNia.Layout.Graph.Node>();
      compNodes[c].Add(n);
    }
    foreach (var kvp in compNodes)
    {
      var nodes = kvp.Value;
      double minX = nodes.Min(n => n.Layout.X);
      // A component that already starts at 0 is skipped.
      if (minX != 0)
      {
        foreach (var n in nodes) n.Layout.X -= minX;
        // Taking only out-edges visits each edge of the component once, through its source, so no
        // bend is shifted twice.
        foreach (var bend in nodes.SelectMany(n => n.OutEdges).SelectMany(e => e.Bends))
          bend.X -= minX;
      }
    }
  }

  /// <summary>
  /// Groups nodes by layer key and orders the bands by their top Y. It then spreads the bands apart
  /// and publishes one midline per band through gdph.MeasuredLabels. Nodes without a layer key are
  /// ignored, and nothing is published when no node has one.
  /// </summary>
  internal static void ArrangeLayerBands(zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    var gdph = GraphDataProviderHelper.Current;
    if (gdph == null) return;

    // Baseline is the smallest node Y in the band; Width runs from its leftmost node X to its
    // rightmost node edge.
    var grouped = gdph.GetNodesByKey().Where(x => !string.IsNullOrEmpty(x.Key.Key()?.GetLayerKey()))
        .GroupBy(x => x.Key.Key().GetLayerKey())
        .Select(g =>
        {
          var nodes = g.Select(x => x.Value).ToList();
          return new
          {
            Baseline = g.Min(x => x.Value.Layout.Y),
            ComponentId = g.Key,
            Nodes = nodes,
            Width = g.Max(x => x.Value.Layout.X + x.Value.Layout.Width) - nodes.Min(n => n.Layout.X)
          };
        })
        .OrderBy(x => x.Baseline)
        .ToList();

    if (grouped.Count == 0) return;

    double gridCellHeight = 30;
    double accumulatedY = 0;

    // Band i is moved down by i × 30, so the first band stays put and the third moves 60 down;
    // this widens every gap between neighbouring bands by 30.
    for (int i = 1; i < grouped.Count; ++i)
    {
      accumulatedY += gridCellHeight;
      foreach (var n in grouped[i].Nodes)
        n.Layout.Y += accumulatedY;
    }

    // Every result carries the widest band's width, so all band entries share one width.
    double actualMaxWidth = grouped.Max(x => x.Width);
    var results = new List<(double newBaseline, string componentId, double actualWidth)>();
    for (int i = 0; i < grouped.Count; ++i)
    {
      var maxY = grouped[i].Nodes.Max(n => n.Layout.Y);
      // The next band's top is the target; for the last band, it is a cell height below its own
      // bottom.
      var goalMinY = (i < grouped.Count - 1)
        ? grouped[i + 1].Nodes.Min(n => n.Layout.Y)
        : maxY + gridCellHeight;
      // The baseline is the midpoint of the gap. For example, a band with max node Y 100 followed
      // by a band starting at 160 gets 130, and a final band with max Y 200 gets (200 + 230) / 2 =
      // 215.
      var newBaseline = (maxY + goalMinY) / 2.0;
      results.Add((newBaseline, grouped[i].ComponentId, actualMaxWidth));
    }

    gdph.MeasuredLabels = results;
  }

  /// <summary>
  /// Lays out the graph with RecursiveGroupLayout and no core layout. Each temporary component
  /// group node is laid out internally by the shared hierarchical layout.
  /// </summary>
  private void ApplyLayout(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    TreeLayoutSettings tlSettings,
    List<zaldaNia.Layout.Graph.Node> groupNodes)
  {
    var layoutAlgorithm = this.CreateHierarchicalLayout(tlSettings);

    var recursiveGroupLayout = new RecursiveGroupLayout(null,
      null)
    {
        AutoAssignPortCandidates = true
    };

    // Only the temporary group nodes are given a layout; all other nodes map to null.
    var groupLayoutMapper =
      new DictionaryMapper<zaldaNia.Layout.Graph.Node, ILayoutAlgorithm>(null);
    foreach (var node in groupNodes)
      groupLayoutMapper[node] = layoutAlgorithm;
    graph.Context.AddItemData(RecursiveGroupLayout.GroupNodeLayoutDataKey, groupLayoutMapper);

    ApplyLayerConstraints(graph, tlSettings);
    if (tlSettings.RiserGroupIncomingEdges)
      SetTargetPortGroupIds(graph);

    recursiveGroupLayout.ApplyLayout(graph);

    // For the second pass the mapper is replaced with a sketch-mode layout, and the same recursive
    // layout is rerun from the first result.
    if (tlSettings.RiserTwoPassLayout)
    {
      var hierarchicalLayout = this.CreateHierarchicalLayout(tlSettings);
      hierarchicalLayout.FromSketchMode = true;

      var groupLayoutMapper2 =
        new DictionaryMapper<zaldaNia.Layout.Graph.Node, ILayoutAlgorithm>(null);
      foreach (var node in groupNodes)
        groupLayoutMapper2[node] = hierarchicalLayout;
      graph.Context.AddItemData(RecursiveGroupLayout.GroupNodeLayoutDataKey, groupLayoutMapper2);

      recursiveGroupLayout.ApplyLayout(graph);
    }

    if (tlSettings.RiserPostLayoutLabeling)
      ApplyLabelPostprocessing(graph);

    try
    {
      // The group-layout mapping refers to the temporary group nodes, so it is removed before they
      // are deleted; a missing key is ignored.
      graph.Context.Remove(RecursiveGroupLayout.GroupNodeLayoutDataKey);
    }
    catch
    {
    }
  }

  /// <summary>
  /// Stacks the laid-out components vertically, tallest first, with each one's left edge at X = 0,
  /// by moving their nodes and the bends of their internal edges.
  /// </summary>
  private static void ApplyGroupPositionsBackToPrimaryNodes(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    List<zaldaNia.Layout.Graph.Node> groupNodes,
    TreeLayoutSettings tlSettings,
    Dictionary<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> originalPrimaryMap)
  {
    if (groupNodes.Count == 0) return;

    var groupBoundingBoxes = new Dictionary<zaldaNia.Layout.Graph.Node, RectD>();
    var componentSpacing = tlSettings.RiserComponentLayoutComponentSpacing;
    // A spacing of zero or less falls back to 30.
    if (componentSpacing <= 0) componentSpacing = 30;

    var groupChildren = new Dictionary<zaldaNia.Layout.Graph.Node, HashSet<zaldaNia.Layout.Graph.Node>>();
    foreach (var gn in groupNodes)
      groupChildren[gn] = new HashSet<zaldaNia.Layout.Graph.Node>();

    // Rebuilds each group's child set from the child-to-group map; singleton components never
    // appear in it.
    foreach (var kvp in originalPrimaryMap)
    {
      if (groupChildren.ContainsKey(kvp.Value))
        groupChildren[kvp.Value].Add(kvp.Key);
    }

    // Only edges with both ends in one group move with that group; each is taken once through its
    // source, and the in-edge pass skips edges already listed.
    var groupEdges = new Dictionary<zaldaNia.Layout.Graph.Node, List<zaldaNia.Layout.Graph.Edge>>();
    foreach (var gn in groupNodes)
    {
      var children = groupChildren[gn];
      var edges = new List<zaldaNia.Layout.Graph.Edge>();
      foreach (var child in children)
      {
        foreach (var edge in child.OutEdges)
        {
          if (children.Contains(edge.Target))
            edges.Add(edge);
        }
        foreach (var edge in child.InEdges)
        {
          if (children.Contains(edge.Source) && !edges.Contains(edge))
            edges.Add(edge);
        }
      }
      groupEdges[gn] = edges;
    }

    foreach (var gn in groupNodes)
    {
      var children = groupChildren[gn];
      if (children.Count == 0) continue;

      // The bounding box covers node rectangles plus bend points, so edge routes reaching outside
      // the nodes are kept inside the box.
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (var child in children)
      {
        var layout = child.Layout;
        minX = Math.Min(minX, layout.X);
        minY = Math.Min(minY, layout.Y);
        maxX = Math.Max(maxX, layout.X + layout.Width);
        maxY = Math.Max(maxY, layout.Y + layout.Height);
      }
      foreach (var edge in groupEdges[gn])
      {
        foreach (var bend in edge.Bends)
        {
          minX = Math.Min(minX, bend.Location.X);
          minY = Math.Min(minY, bend.Location.Y);
          maxX = Math.Max(maxX, bend.Location.X);
          maxY = Math.Max(maxY, bend.Location.Y);
        }
      }
      groupBoundingBoxes[gn] = new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    // Groups with no children have no box and are skipped. For example, heights 100 and 60 with
    // spacing 30 are placed at Y 0 and Y 130.
    var sortedGroups = groupNodes.Where(gn => groupBoundingBoxes.ContainsKey(gn))
      .OrderByDescending(gn => groupBoundingBoxes[gn].Height).ToList();

    double accumulatedY = 0;
    foreach (var gn in sortedGroups)
    {
      var bb = groupBoundingBoxes[gn];
      double translateX = -bb.X;
      double translateY = accumulatedY - bb.Y;

      // A group already in place does not move, but it still uses up its height plus spacing in
      // the stack.
      if (Math.Abs(translateX) < 0.001 && Math.Abs(translateY) < 0.001)
      {
        accumulatedY += bb.Height + componentSpacing;
        continue;
      }

      foreach (var child in groupChildren[gn])
      {
        child.Layout.X += translateX;
        child.Layout.Y += translateY;
      }

      foreach (var edge in groupEdges[gn])
      {
        // Bend locations are copied before the bends are removed, then re-added at the shifted
        // points in the same order.
        var points = edge.Bends.Select(b => b.Location).ToList();
        foreach (var bend in edge.Bends.ToList())
          graph.Remove(bend);

        zaldaNia.Layout.Graph.Bend previousBend = null;
        foreach (var ptPrime in points)
        {
          double x = ptPrime.X + translateX;
          double y = ptPrime.Y + translateY;
          // Each new bend is inserted after the previous one, which keeps the original bend
          // sequence.
          previousBend = graph.AddBend(edge, x, y, previousBend);
        }
      }
      accumulatedY += bb.Height + componentSpacing;
    }
  }

  /// <summary>
  /// The plain pass for graphs that were not grouped: no helper edges, no directedness rewrite and
  /// no edge-location update.
  /// </summary>
  private void ApplyLayout(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    TreeLayoutSettings tlSettings)
  {
    var hierarchicalLayout = this.CreateHierarchicalLayout(tlSettings);
    ApplyLayerConstraints(graph, tlSettings);
    if (tlSettings.RiserGroupIncomingEdges)
      SetTargetPortGroupIds(graph);
    hierarchicalLayout.ApplyLayout(graph);
    if (tlSettings.RiserTwoPassLayout)
    {
      var hierarchicalLayout2 = this.CreateHierarchicalLayout(tlSettings);
      hierarchicalLayout2.FromSketchMode = true;
      hierarchicalLayout2.ApplyLayout(graph);
    }
    if (!tlSettings.RiserPostLayoutLabeling)
      return;
    ApplyLabelPostprocessing(graph);
  }

  /// <summary>
  /// Builds one top-to-bottom hierarchical layout from this instance's spacing properties and the
  /// given settings; each call returns a new instance.
  /// </summary>
  private HierarchicalLayout CreateHierarchicalLayout(TreeLayoutSettings config)
  {
    var hierarchicalLayout = new HierarchicalLayout
    {
      LayoutOrientation = LayoutOrientation.TopToBottom,
      MinimumLayerDistance = MinimumLayerDistance,
      NodeDistance = MinimumNodeDistance,
      EdgeDistance = MinimumEdgeDistance,
      NodeToEdgeDistance = config.RiserNodeToEdgeDistance
    };
    // Grid snapping applies only when it is enabled and the spacing is positive.
    if (config.RiserSnapToGrid && config.RiserGridSpacing > 0.0)
      hierarchicalLayout.GridSpacing = config.RiserGridSpacing;
    // Node labels count in the layout only when labels are not ignored and line wrapping is off.
    hierarchicalLayout.NodeLabelPlacement = !config.RiserIgnoreLabels & !config.RiserApplyLineWrapping
        ? NodeLabelPlacement.Consider
        : NodeLabelPlacement.Ignore;
    hierarchicalLayout.EdgeLabelPlacement = EdgeLabelPlacement.Ignore;
    hierarchicalLayout.GroupLayeringPolicy = config.RiserIgnoreGroupLayers
      ? GroupLayeringPolicy.IgnoreGroups
      : GroupLayeringPolicy.Recursive;
    // The component layout is switched off, but its spacing and size are still set from the
    // settings.
    hierarchicalLayout.ComponentLayout.Enabled = false;
    hierarchicalLayout.ComponentLayout.ComponentSpacing = config.RiserComponentLayoutComponentSpacing;
    hierarchicalLayout.ComponentLayout.PreferredSize = new SizeD(
      config.RiserComponentLayoutPreferredSize, config.RiserComponentLayoutPreferredSize);
    var defaultEdgeDescriptor = hierarchicalLayout.DefaultEdgeDescriptor;
    defaultEdgeDescriptor.MinimumDistance = MinimumEdgeDistance;
    // With a MinimumEdgeLength of 40, the minimum length and both end segments get 20.
    defaultEdgeDescriptor.MinimumLength = 0.5 * MinimumEdgeLength;
    defaultEdgeDescriptor.MinimumFirstSegmentLength = 0.5 * MinimumEdgeLength;
    defaultEdgeDescriptor.MinimumLastSegmentLength = 0.5 * MinimumEdgeLength;
    defaultEdgeDescriptor.RoutingStyleDescriptor = new RoutingStyleDescriptor
      (RoutingStyle.Orthogonal, false);
    defaultEdgeDescriptor.BackLoopRouting = false;
    defaultEdgeDescriptor.MinimumOctilinearSegmentLength =
      config.RiserMinimumOctilinearSegmentLength;
    var coordinateAssigner = hierarchicalLayout.CoordinateAssigner;
    coordinateAssigner.StraightenEdges = !config.RiserFlatwiseEdges;
    coordinateAssigner.MinimumSublayerDistance = config.RiserNodePlacerMinimumSublayerDistance;
    // The spine option chooses LayerSequencer; otherwise a barycenter sequencer with transposition
    // and 10 randomization rounds is used.
    if (config.RiserUseSpineSequencer)
      hierarchicalLayout.Core.FromScratchSequencer = new LayerSequencer();
    else
      hierarchicalLayout.Core.FromScratchSequencer = new DefaultSequencer()
      {
          WeightHeuristic = SequencerWeightHeuristic.Barycenter,
          Transposition = true,
          RandomizationRounds = 10
      };
    // Port candidates are chosen by RiserPortSelector for every layout built here.
    hierarchicalLayout.Core.PortCandidateSelector = new RiserPortSelector();
    return hierarchicalLayout;
  }

  /// <summary>
  /// Puts each component of two or more nodes under a new 1×1 group node and records every child's
  /// group in originalPrimaryMap. Returns an empty list for a graph with one component.
  /// </summary>
  private static List<zaldaNia.Layout.Graph.Node> AddConnectedComponentGroupNodes(
    zaldaNia.Layout.Graph.LayoutGraph graph, Dictionary<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> originalPrimaryMap)
  {
    var groupNodes = new List<zaldaNia.Layout.Graph.Node>();
    var nodeMapper = new DictionaryMapper<zaldaNia.Layout.Graph.Node, int>(0);
    var components = LayoutGraphAlgorithms.ConnectedComponents(graph, nodeMapper);
    if (components.Length <= 1)
      return groupNodes;
    var map = new Dictionary<int, List<zaldaNia.Layout.Graph.Node>>();
    foreach (var node in graph.Nodes)
    {
      var num = nodeMapper[node];
      List<zaldaNia.Layout.Graph.Node> nodes;
      if (!map.TryGetValue(num, out nodes))
      {
        nodes = new List<zaldaNia.Layout.Graph.Node>();
        map.Add(num, nodes);
      }
      nodes.Add(node);
    }
    foreach (var kvp in map)
    {
      // Single-node components stay unparented and are not recorded in the map.
      if (kvp.Value.Count >= 2)
      {
        var groupNode = graph.CreateGroupNode();
        groupNode.Layout.Size = new SizeD(1.0, 1.0);
        groupNodes.Add(groupNode);
        foreach (var node in kvp.Value)
        {
          graph.SetParent(node, groupNode);
          originalPrimaryMap[node] = groupNode;
        }
      }
    }
    return groupNodes;
  }

  private static void RemoveConnectedComponentGroupNodes(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    List<zaldaNia.Layout.Graph.Node> groupNodes)
  {
    foreach (var groupNode in groupNodes.ToList())
    {
      // Children are unparented before the group is deleted, so the original nodes remain in the
      // graph.
      foreach (var child in graph.Nodes.Where(node => graph.GetParent(node) == groupNode)
                 .ToList<zaldaNia.Layout.Graph.Node>())
        graph.SetParent(child,
          null);
      graph.Remove(groupNode);
    }
  }

  /// <summary>
  /// Adds same-layer constraints from two sources: short leaf branches of fan-out nodes, and nodes
  /// that share a layer key. Nothing is added without a data provider.
  /// </summary>
  private static void ApplyLayerConstraints(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    TreeLayoutSettings tlSettings)
  {
    var graphDataProviderHelper = GraphDataProviderHelper.Current;
    if (graphDataProviderHelper == null)
      return;
    var layerConstraints = LayoutGraphLayerConstraints.CreateEmpty(graph);
    try
    {
      var hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
      try
      {
        // Cycle edges are hidden, so degrees below count only acyclic edges.
        var cycleEdges = LayoutGraphAlgorithms.FindAllCycleEdges(graph, true);
        hider.HideEdges(cycleEdges);
        foreach (var node in graph.Nodes)
        {
          if (graph.IsGroupNode(node))
            continue;
          int placed = 0;
          int outDegree = node.OutEdges.Count();
          foreach (var edge in node.OutEdges)
          {
            // A target counts only if this edge is its single remaining edge and the source has
            // more than one out-edge. At most two such targets per source are pinned to the
            // source's layer, with weight 1.
            if (edge.Target.Edges.Count() == 1 && outDegree > 1 && placed < 2)
            {
              var context = graphDataProviderHelper.GetNodesByKey()
                .FirstOrDefault(x => x.Value == edge.Target).Key?.Key();
              if (context != null)
              {
                var layerKey = context.GetLayerKey();
                // A layer key qualifies if it is empty, parses as a Guid, or starts with the
                // looked-up prefix.
                if (string.IsNullOrEmpty(layerKey) || Guid.TryParse(layerKey, out _) ||
                    layerKey.StartsWith(StringLookup.LookupString(735556635)))
                {
                  layerConstraints.PlaceInSameLayer(node, edge.Target, 1);
                  ++placed;
                }
              }
            }
          }
        }
      }
      catch
      {
      }
      // Hidden edges are restored even if the constraint loop threw, because the inner catch
      // swallows the error first.
      hider.UnhideAll();
    }
    catch
    {
    }

    // Key-based constraints need node cells from the provider.
    if (graphDataProviderHelper.GetNodeCells() == null)
      return;
    // Any one of these four settings enables constraints for classified vertical groups.
    var applyVerticalConstraints = tlSettings.RiserApplyVerticalConstraints ||
                                   tlSettings.RiserApplyLineWrapping ||
                                   tlSettings.RiserBundleInterfloorConnections ||
                                   tlSettings.RiserAlignMainOriginPanels;
    var applyUserConstraints = tlSettings.RiserApplyUserVerticalConstraints;
    var alignBranchTaps = tlSettings.RiserAutoAlignBranchTaps;
    if (!(applyVerticalConstraints | applyUserConstraints | alignBranchTaps))
      return;
    var groups = graphDataProviderHelper.GetNodesByKey().Keys
      .Select(k => k.Key())
      .Where(c => c != null && !string.IsNullOrEmpty(c.GetLayerKey()))
      .GroupBy(c => c.GetLayerKey());
    foreach (var group in groups)
    {
      // Each layer key falls into one of three kinds: keys starting with the looked-up prefix,
      // keys that KeyClassifier accepts, or user keys. Each kind is gated by its own setting.
      var isBranchTap = group.Key.StartsWith(StringLookup.LookupString(735556631));
      var isClassified = !isBranchTap && KeyClassifier.IsVerticalGroupKey(group.Key);
      if (isBranchTap && !alignBranchTaps)
        continue;
      if (isClassified && !applyVerticalConstraints)
        continue;
      if (!isBranchTap && !isClassified && !applyUserConstraints)
        continue;
      // Consecutive members are chained, so members A, B and C give the pairs (A,B) and (B,C),
      // which puts all three in one layer.
      RoutingContext previousKey = null;
      foreach (var member in group)
      {
        if (previousKey != null)
        {
          var previous = previousKey;
          // Nodes are looked up by reference equality of the routing context, and a pair is
          // skipped if either node is missing.
          var previousNode = graphDataProviderHelper.GetNodesByKey()
            .FirstOrDefault(x => x.Key.Key() == previous).Value;
          var currentNode = graphDataProviderHelper.GetNodesByKey()
            .FirstOrDefault(x => x.Key.Key() == member).Value;
          if (previousNode != null && currentNode != null)
            layerConstraints.PlaceInSameLayer(previousNode, currentNode, 1);
        }
        previousKey = member;
      }
    }
  }

  /// <summary>
  /// Every edge gets its target node's index as its port group id, so all edges entering one node
  /// share a group.
  /// </summary>
  private static void SetTargetPortGroupIds(
    zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    var dictionaryMapper =
      new DictionaryMapper<zaldaNia.Layout.Graph.Edge, object>(null);
    foreach (var edge in graph.Edges)
      dictionaryMapper[edge] = edge.Target.Index;
    graph.Context.AddItemData(LayoutKeys.TargetPortGroupIdDataKey, dictionaryMapper);
  }

  /// <summary>
  /// Runs GenericLabeling over the graph; any exception is swallowed, and the layout keeps its
  /// current labels.
  /// </summary>
  private static void ApplyLabelPostprocessing(zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    try
    {
      new GenericLabeling().ApplyLayout(graph);
    }
    catch (Exception ex)
    {
    }
  }

  /// <summary>
  /// Gives each riser panel whose direction starts with the looked-up prefix fixed candidates on
  /// all four sides, placed relative to the node centre.
  /// </summary>
  private static void ApplyNodePortCandidates(
    zaldaNia.Layout.Graph.LayoutGraph graph,
    DictionaryMapper<zaldaNia.Layout.Graph.Node, NodePortCandidates> portCandidatesDataMapper)
  {
    var graphDataProviderHelper = GraphDataProviderHelper.Current;
    if (graphDataProviderHelper == null)
      return;
    int num = default(int);
    foreach (var keyValuePair in graphDataProviderHelper.GetNodesByKey())
    {
      var node1 = keyValuePair.Key.Key();
      var node2 = keyValuePair.Value;
      if (node1.IsRiserPanel() && node1.GetDirection() != null && node1.GetDirection()
            .StartsWith(StringLookup.LookupString(735556706)))
      {
        double width = node2.Layout.Width;
        double height = node2.Layout.Height;
        var candidates = new NodePortCandidates();
        // Rows are 10 apart and columns are 5 apart. For a node 20 wide and 25 high, this gives
        // left/right candidates at Y -12.5, -2.5 and 7.5, and top/bottom candidates at X -10, -5,
        // 0, 5 and 10.
        int rowCount = Math.Max(1, (int) (height / 10.0) + 1);
        for (int i = 0; i < rowCount; ++i)
        {
          double y = -height / 2.0 + i * 10.0;
          if (y > height / 2.0)
            break;
          candidates.AddFixedCandidate(PortSides.Left,
            new PointD(-width / 2.0, y), 0.0, 1);
          candidates.AddFixedCandidate(PortSides.Right,
            new PointD(width / 2.0, y), 0.0, 1);
        }
        int columnCount = Math.Max(1, (int) (width / 5.0) + 1);
        for (int j = 0; j < columnCount; ++j)
        {
          double x = -width / 2.0 + j * 5.0;
          if (x > width / 2.0)
            break;
          candidates.AddFixedCandidate(PortSides.Top,
            new PointD(x, -height / 2.0), 0.0, 1);
          candidates.AddFixedCandidate(PortSides.Bottom,
            new PointD(x, height / 2.0), 0.0, 1);
        }
        portCandidatesDataMapper[node2] = candidates;
        ++num;
      }
    }
  }

  /// <summary>
  /// Returns a point relative to the node centre on the given side, with the offset measured along
  /// that side; any other side value yields the centre.
  /// </summary>
  internal static PointD GetPortLocation(
    PortSides side,
    double spacingAlongWidth,
    double width,
    double height)
  {
    switch (side)
    {
      case PortSides.Top:
        return new PointD(spacingAlongWidth, (-height / 2.0));
      case PortSides.Right:
        return new PointD((width / 2.0), spacingAlongWidth);
      case PortSides.Bottom:
        return new PointD(spacingAlongWidth, (height / 2.0));
      case PortSides.Left:
        return new PointD((-width / 2.0), spacingAlongWidth);
      default:
        return new PointD(0.0, 0.0);
    }
  }

  /// <summary>
  /// Removes context keys added during layout; each removal swallows its own error, so a missing
  /// key does not stop the others.
  /// </summary>
  private static void RemoveLayoutSideEffects(
    zaldaNia.Layout.Graph.LayoutGraph graph)
  {
    try
    {
      graph.Context.Remove(
        HierarchicalLayout.CriticalEdgePriorityDataKey);
    }
    catch
    {
    }

    try
    {
      graph.Context.Remove(LayoutKeys.TargetPortGroupIdDataKey);
    }
    catch
    {
    }

    try
    {
      graph.Context.Remove(NodePortCandidates.NodePortCandidatesDataKey);
    }
    catch
    {
    }
  }
}
