// i7fV, the tabular groups' support in the other version's hierarchical code, is this TabularGroupSupport.
global using i7fV = W3.TabularGroupSupport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Replaces each marked tabular group by one representative node while layering runs, restores
  /// the group's nodes into the representative's layer afterwards, and numbers tables and columns
  /// so layers can be sorted. SetGroupSupport must come before Prepare, because Prepare already
  /// calls the grouping support. Prepare must run before ReplaceTabularGroups and
  /// RestoreTabularGroups, because those need the groups, hider and edge maps it creates, and
  /// Cleanup comes last.
  /// </summary>
  internal sealed class TabularGroupSupport
  {
    /// <summary>
    /// Prepare registers this instance in the graph context under this key, Get reads it back and
    /// Cleanup removes it.
    /// </summary>
    private static readonly ValueDataKey<TabularGroupSupport> DataKey = bXdP.QX2n;

    private LayoutGraph graph;

    private LayoutGraphHider hider;

    private GroupingSupport groupSupport;

    /// <summary>
    /// Holds the source an edge had before Replace moved that end onto a representative; edges
    /// whose source never moved have no entry, and Restore falls back to the current source for
    /// them.
    /// </summary>
    private IMapper<Edge, Node> originalSources;

    private IMapper<Edge, Node> originalTargets;

    /// <summary>
    /// Stays null until Prepare finds at least one tabular group, so HasTabularGroups and the early
    /// returns elsewhere test this field.
    /// </summary>
    internal TabularGroup[] tabularGroups;

    private IMapper<Node, int> originalLayerIndices;

    /// <summary>
    /// Maps each collected tabular group node, and each of its descendants, to that tabular group
    /// node; a null lookup result is taken as "outside every tabular group".
    /// </summary>
    private IMapper<Node, Node> tabularGroupOf;

    private TabularGroupProcessor groupProcessor;

    private LayoutGraphSequenceConstraints sequenceConstraints;

    private LayoutGraphLayerConstraints layerConstraints;

    /// <summary>
    /// Column rank of a node within its table; equal children under the same parent share a value,
    /// and the first column is 2 because the counter is incremented before the first node gets it.
    /// </summary>
    private IMapper<Node, int> columnIndices;

    /// <summary>
    /// Table number per node, counted from 1 in the order of sortableGroups; 0 is read as "not in a
    /// sortable table" by IsSorted, SortLayer and HaveSameColumn.
    /// </summary>
    private IMapper<Node, int> tableIndices;

    /// <summary>
    /// Marks tabular groups that DetermineSortableGroups found sortable; AddSequenceConstraints
    /// does not chain order constraints among such a group's own children, because column sorting
    /// orders them.
    /// </summary>
    private IMapper<Node, bool> sortedGroups;

    /// <summary>
    /// Refilled by DetermineSortableGroups; its order fixes the table numbers that
    /// AssignColumnIndices hands out.
    /// </summary>
    private readonly YList<Node> sortableGroups = new YList<Node>();

    public TabularGroupSupport(LayoutGraph a)
    {
      this.graph = a;
    }

    internal bool IsHandledTabularNode(Node a)
    {
      // A node counts only when it is a group node and lies in, or is, a tabular group.
      return this.GetTabularGroup(a) != null && this.groupSupport.IsGroupNode(a);
    }

    internal Node GetTabularGroup(Node a)
    {
      if (a != null && this.tabularGroupOf != null)
      {
        return this.tabularGroupOf[a];
      }
      return null;
    }

    /// <summary>
    /// Group border dummies and proxies for edges at groups are resolved through the group node
    /// their context names, not through the dummy node itself.
    /// </summary>
    internal Node GetContextTabularGroup(Node a, HierarchicalLayoutNodeContext b)
    {
      if (a == null || this.tabularGroupOf == null)
      {
        return null;
      }
      if (b != null && (b.Type == HierarchicalLayoutNodeType.GroupBegin || b.Type == HierarchicalLayoutNodeType.GroupEnd || b.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup))
      {
        return this.tabularGroupOf[b.GroupNode];
      }
      return this.tabularGroupOf[a];
    }

    /// <summary>
    /// Unlike GetContextTabularGroup, a border dummy counts only for a group nested inside a
    /// tabular group: a dummy of tabular group T maps to T itself and gives false, while a dummy of
    /// subgroup S inside T maps to T, which differs from S, and gives true.
    /// </summary>
    internal bool BelongsToTabularGroup(Node a, HierarchicalLayoutNodeContext b)
    {
      if (this.GetTabularGroup(a) != null)
      {
        return true;
      }
      if (b != null && (b.Type == HierarchicalLayoutNodeType.GroupBegin || b.Type == HierarchicalLayoutNodeType.GroupEnd || b.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup))
      {
        Node node = this.GetTabularGroup(b.GroupNode);
        if (node != null && node != b.GroupNode)
        {
          return true;
        }
      }
      return false;
    }

    internal bool IsInnerTabularEdge(Edge a, HierarchicalLayoutContext b)
    {
      // Direct same-layer edges are never inner edges; all other edges are inner when both ends
      // resolve to the same non-null tabular group.
      if (b.GetEdgeContext(a).Type == HierarchicalLayoutEdgeType.DirectSameLayerEdge || !this.HasTabularGroups())
      {
        return false;
      }
      Node source = a.Source;
      Node target = a.Target;
      Node node = this.GetContextTabularGroup(source, b.GetNodeContext(source));
      return node != null && node == this.GetContextTabularGroup(target, b.GetNodeContext(target));
    }

    internal bool HasTabularGroups()
    {
      return this.tabularGroups != null;
    }

    /// <summary>
    /// With a layout grid present, every non-group node of a tabular group is given one fixed cell
    /// descriptor so that the whole table falls into one cell; group nodes inside get null.
    /// </summary>
    internal static void AssignGridCells(LayoutGraph a)
    {
      IMapper<Node, LayoutGrid.CellDescriptor> overrides = null;
      IMapper<Node, LayoutGrid.CellDescriptor> originals = null;
      if (GraphPathHelpers.GetLayoutGrid(a) == null)
      {
        return;
      }
      // When tRP is zero there is nothing to override, and the grid data stays as it was.
      YList<Node> yList = TabularGroupSupport.CollectTabularGroups(a);
      if (yList.tRP == 0)
      {
        return;
      }
      LayoutGraphGrouping readOnlyView = LayoutGraphGrouping.CreateReadOnlyView(a);
      overrides = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.CellDescriptor>();
      foreach (Node groupNode in yList)
      {
        // PropagateCellDescriptor still reads the original cell data here, because the key is
        // replaced only after this loop.
        TabularGroupSupport.PropagateCellDescriptor(groupNode, readOnlyView, a, overrides);
      }
      // The original mapper is captured before AddItemData replaces the key, so the new getter
      // falls back to the original data and does not read itself.
      originals = a.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      a.Context.AddItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, new DataGetter<Node, LayoutGrid.CellDescriptor>(node => overrides[node] ?? originals[node]), (DataSetter<Node, LayoutGrid.CellDescriptor>)null);
    }

    /// <summary>
    /// The first pass tries both ends of every graph edge; the second reaches the same-layer edge
    /// cells listed on each layer node that belongs to a tabular group, and handles only the end at
    /// that node.
    /// </summary>
    internal void AssignSameLayerPortCandidates(HierarchicalLayoutContext a)
    {
      if (!this.HasTabularGroups())
      {
        return;
      }
      foreach (Edge edge in this.graph.Edges)
      {
        this.AssignSameLayerPortCandidate(edge, a, true);
        this.AssignSameLayerPortCandidate(edge, a, false);
      }
      IReadOnlyList<HierarchicalLayoutLayer> layers = a.Layers;
      for (int i = 0; i < layers.Count; i++)
      {
        for (ListCell<Node> listCell = layers[i].Nodes.FirstCell; listCell != null; listCell = listCell.Next)
        {
          Node info = listCell.Info;
          HierarchicalLayoutNodeContext nodeContext = a.GetNodeContext(info);
          if (nodeContext.SameLayerEdgeCount > 0 && this.BelongsToTabularGroup(info, nodeContext))
          {
            for (ListCell<Edge> listCell2 = nodeContext.FirstSameLayerEdgeCell; listCell2 != null; listCell2 = listCell2.Next)
            {
              Edge info2 = listCell2.Info;
              this.AssignSameLayerPortCandidate(info2, a, info2.Source == info);
            }
          }
        }
      }
    }

    /// <summary>
    /// The flag c selects the end: true means the source. Only an end inside a tabular group that
    /// has no selected candidate yet and lies on a same-layer edge gets a free candidate.
    /// </summary>
    private void AssignSameLayerPortCandidate(Edge a, HierarchicalLayoutContext b, bool c)
    {
      Node node = c ? a.Source : a.Target;
      if (!this.BelongsToTabularGroup(node, b.GetNodeContext(c ? a.Source : a.Target)))
      {
        return;
      }
      HierarchicalLayoutEdgeContext edgeContext = b.GetEdgeContext(a);
      LayoutPortCandidate layoutPortCandidate = c ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
      HierarchicalLayoutNodeContext nodeContext = b.GetNodeContext(a.Target);
      HierarchicalLayoutNodeContext nodeContext2 = b.GetNodeContext(a.Source);
      // A layer difference of zero means that both ends sit in the same layer.
      bool flag = nodeContext.Layer - nodeContext2.Layer == 0;
      if (layoutPortCandidate == null & flag)
      {
        // The side follows how the edge is routed: upper same-layer edges leave at the top, all
        // others at the bottom.
        b.ItemFactory.SetSelectedPortCandidate(a, c, LayoutPortCandidate.CreateFree(edgeContext.UpperSameLayerEdge ? PortSides.Top : PortSides.Bottom, 0.0, 1, null));
      }
    }

    /// <summary>
    /// Only edges whose source lies in a tabular group are given candidates; candidates already
    /// selected are kept.
    /// </summary>
    internal void AssignFreePortCandidates(YList<Edge> a, HierarchicalLayoutContext b)
    {
      if (!this.HasTabularGroups())
      {
        return;
      }
      for (ListCell<Edge> listCell = a.FirstCell; listCell != null; listCell = listCell.Next)
      {
        Edge info = listCell.Info;
        if (this.GetTabularGroup(info.Source) != null)
        {
          this.AssignFreePortCandidate(info, b);
        }
      }
    }

    private void AssignFreePortCandidate(Edge a, HierarchicalLayoutContext b)
    {
      HierarchicalLayoutEdgeContext edgeContext = b.GetEdgeContext(a);
      LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
      LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
      // A missing source candidate becomes a free bottom port, and a missing target candidate
      // becomes a free top port.
      if (selectedSourcePortCandidate == null)
      {
        b.ItemFactory.SetSelectedPortCandidate(a, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1, null));
      }
      if (selectedTargetPortCandidate == null)
      {
        b.ItemFactory.SetSelectedPortCandidate(a, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null));
      }
    }

    /// <summary>
    /// Takes the group's own descriptor if it is fixed (not dynamic), otherwise the first fixed
    /// descriptor among its descendants in enumeration order. For example, group G dynamic with
    /// children A dynamic, B fixed to cell X and C fixed to cell Y: X is chosen, and A, B and C all
    /// get X.
    /// </summary>
    private static void PropagateCellDescriptor(Node a, LayoutGraphGrouping b, LayoutGraph c, IMapper<Node, LayoutGrid.CellDescriptor> d)
    {
      IMapper<Node, LayoutGrid.CellDescriptor> itemData = c.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      LayoutGrid.CellDescriptor cellDescriptor = itemData?[a];
      LayoutGrid.CellDescriptor cellDescriptor2 = null;
      IEnumerable<Node> descendants = null;
      if (cellDescriptor != null && !cellDescriptor.IsDynamic)
      {
        cellDescriptor2 = cellDescriptor;
      }
      else
      {
        descendants = b.GetDescendants(a);
        foreach (Node descendant in descendants)
        {
          LayoutGrid.CellDescriptor cellDescriptor3 = itemData?[descendant];
          if (cellDescriptor3 != null && !cellDescriptor3.IsDynamic)
          {
            cellDescriptor2 = cellDescriptor3;
            break;
          }
        }
      }
      // When no fixed descriptor exists, d is left untouched for this group, so the original data
      // keeps applying to its nodes.
      if (cellDescriptor2 != null)
      {
        if (descendants == null)
        {
          descendants = b.GetDescendants(a);
        }
        // Group nodes, the tabular group included, get a null override so that only leaves carry
        // the shared cell.
        d[a] = null;
        foreach (Node node in descendants)
        {
          if (b.IsGroupNode(node))
          {
            d[node] = null;
          }
          else
          {
            d[node] = cellDescriptor2;
          }
        }
      }
    }

    /// <summary>
    /// Returns null when no tabular-groups data exists or no group is marked. With a set to true,
    /// the returned map records the group of each representative that is not a direct child of its
    /// group; that map is created on the graph here and is not disposed by Cleanup.
    /// </summary>
    internal IMapper<Node, Node> Prepare(bool a)
    {
      if (this.graph.Context.GetItemData<bool>(HierarchicalLayout.TabularGroupsDataKey) == null)
      {
        return null;
      }
      // HideGroups and UnhideGroups are always called in pairs around changes to groups.
      this.groupSupport.HideGroups();
      YList<Node> yList = TabularGroupSupport.CollectTabularGroups(this.graph);
      if (yList.tRP == 0)
      {
        // The early return must undo the HideGroups call above.
        this.groupSupport.UnhideGroups();
        return null;
      }
      // The map is handed to FindRepresentative through the TabularGroup constructor, which only
      // writes to it when it is non-null.
      IMapper<Node, Node> result = a ? this.graph.CreateNodeDataMap<Node>() : null;
      this.CreateTabularGroups(yList, result);
      this.originalSources = this.graph.CreateEdgeDataMap<Node>();
      this.originalTargets = this.graph.CreateEdgeDataMap<Node>();
      this.hider = new LayoutGraphHider(this.graph);
      // Registered only when groups exist, so Get returns the instance only while tabular groups
      // are active.
      this.graph.Context.AddData<TabularGroupSupport>(TabularGroupSupport.DataKey, this);
      this.groupSupport.UnhideGroups();
      return result;
    }

    /// <summary>
    /// Layer indices and layer constraints are redirected to the representatives before Replace
    /// hides the other descendants and moves their edges.
    /// </summary>
    internal void ReplaceTabularGroups()
    {
      if (this.tabularGroups == null)
      {
        return;
      }
      this.groupSupport.HideGroups();
      this.OverrideLayerIndices();
      this.AddLayerConstraints();
      for (int i = 0; i < this.tabularGroups.Length; i++)
      {
        this.tabularGroups[i].Replace(this.hider, this.originalSources, this.originalTargets);
      }
      this.groupSupport.UnhideGroups();
    }

    /// <summary>
    /// Collected groups are never nested in one another, because CollectTabularGroups stops
    /// descending at a marked group, so each descendant receives exactly one owner in
    /// tabularGroupOf.
    /// </summary>
    private void CreateTabularGroups(YList<Node> a, IMapper<Node, Node> b)
    {
      this.tabularGroups = new TabularGroupSupport.TabularGroup[a.Count];
      this.tabularGroupOf = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
      LayoutGraphGrouping subject = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
      int num = 0;
      foreach (Node node in a)
      {
        ILinkedItemEnumerable<Node> descendants = subject.GetDescendants(node);
        this.tabularGroups[num++] = new TabularGroupSupport.TabularGroup(this.graph, node, descendants, subject, b);
        this.tabularGroupOf[node] = node;
        foreach (Node key in descendants)
        {
          this.tabularGroupOf[key] = node;
        }
      }
    }

    /// <summary>
    /// Walks the group tree from the root's children using a work list. A marked group is collected
    /// and its subtree is not searched further, an unmarked group is expanded into its children,
    /// and non-group nodes are dropped.
    /// </summary>
    internal static YList<Node> CollectTabularGroups(LayoutGraph a)
    {
      YList<Node> yList = new YList<Node>();
      IMapper<Node, bool> itemData = a.Context.GetItemData<bool>(HierarchicalLayout.TabularGroupsDataKey);
      if (itemData == null)
      {
        return yList;
      }
      LayoutGraphGrouping subject = LayoutGraphGrouping.CreateReadOnlyView(a);
      YList<Node> yList2 = subject.GetChildren(subject.Root).ToYList<Node>();
      while (yList2.tRP != 0)
      {
        Node node = yList2.Pop();
        if (subject.IsGroupNode(node))
        {
          if (itemData[node])
          {
            yList.Add(node);
          }
          else
          {
            yList2.AddAll(subject.GetChildren(node));
          }
        }
      }
      return yList;
    }

    /// <summary>
    /// Works on a writable copy of the layer constraints only when such constraints exist; each
    /// descendant, nested group nodes included, is put in the same layer as the representative.
    /// RestoreTabularGroups undoes the copy.
    /// </summary>
    private void AddLayerConstraints()
    {
      if (this.graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey) == null)
      {
        return;
      }
      this.layerConstraints = LayoutGraphLayerConstraints.CreateWritableCopy(this.graph);
      TabularGroupSupport.TabularGroup[] array = this.tabularGroups;
      for (int i = 0; i < array.Length; i++)
      {
        foreach (Node node in array[i].Descendants)
        {
          if (node != array[i].Representative)
          {
            this.layerConstraints.PlaceInSameLayer(node, array[i].Representative);
          }
        }
      }
    }

    /// <summary>
    /// With given layer indices, each representative takes its group node's index. For example,
    /// group G at layer 3 with representative R given 5 makes R report 3, and every other node
    /// keeps its own index. The original mapper is kept so that RestoreLayerIndices can reinstall
    /// it.
    /// </summary>
    private void OverrideLayerIndices()
    {
      IMapper<Node, int?> layerOverrides = null;
      this.originalLayerIndices = this.graph.Context.GetItemData<int>(GivenLayersAssigner.LayerIndexDataKey);
      if (this.originalLayerIndices == null)
      {
        return;
      }
      layerOverrides = zaldaNia.Utils.Mappers.CreateMapper<Node, int?>();
      for (int i = 0; i < this.tabularGroups.Length; i++)
      {
        TabularGroupSupport.TabularGroup group = this.tabularGroups[i];
        int value = this.originalLayerIndices[group.GroupNode];
        layerOverrides[group.Representative] = value;
      }
      this.graph.Context.AddItemData<int>(GivenLayersAssigner.LayerIndexDataKey, new DataGetter<Node, int>(node => layerOverrides[node].HasValue ? layerOverrides[node].Value : this.originalLayerIndices[node]), (DataSetter<Node, int>)null);
    }

    /// <summary>
    /// Does nothing when OverrideLayerIndices found no layer index data.
    /// </summary>
    private void RestoreLayerIndices()
    {
      if (this.originalLayerIndices != null)
      {
        this.graph.Context.AddItemData<int>(GivenLayersAssigner.LayerIndexDataKey, this.originalLayerIndices);
      }
    }

    /// <summary>
    /// Brings hidden nodes and edges back, returns moved edge ends, and adds each non-group
    /// descendant other than the representative to the layer the representative ended in, so that a
    /// table occupies one layer. Group layers and structure are rebuilt after that, then layer data
    /// and constraints are restored.
    /// </summary>
    internal void RestoreTabularGroups(HierarchicalLayoutContext a)
    {
      if (this.tabularGroups == null)
      {
        return;
      }
      this.groupSupport.HideGroups();
      // Unhiding comes first, so that the nodes Restore reconnects edges to are back in the graph.
      this.hider.UnhideAll();
      foreach (TabularGroupSupport.TabularGroup group in this.tabularGroups)
      {
        // The layer is read before Restore changes any edges at the representative.
        int layer = a.GetNodeContext(group.Representative).Layer;
        HierarchicalLayoutLayer hierarchicalLayoutLayer = a.Layers[layer];
        group.Restore(this.originalSources, this.originalTargets);
        foreach (Node node in group.Descendants)
        {
          if (node != group.Representative && !this.graph.IsGroupNode(node))
          {
            hierarchicalLayoutLayer.Add(node);
          }
        }
      }
      this.groupSupport.UnhideGroups();
      this.groupSupport.UpdateGroupLayers(a);
      this.groupSupport.RebuildStructure(a);
      this.RestoreLayerIndices();
      this.layerConstraints?.Restore();
    }

    /// <summary>
    /// The processor is created once and kept, and PostProcess depends on it, so PostProcess does
    /// nothing until this method has run.
    /// </summary>
    internal void ProcessGroups(EQJ a)
    {
      if (this.groupProcessor == null)
      {
        this.groupProcessor = new TabularGroupProcessor(this.graph, this, this.groupSupport);
      }
      this.groupProcessor.e7fj(a);
    }

    internal void PostProcess(HierarchicalLayoutContext a)
    {
      if (!this.HasTabularGroups() || this.groupProcessor == null)
      {
        return;
      }
      LayoutAbortController layoutAbortController = this.graph.Context.LayoutAbortController;
      // Post-processing is skipped when Check reports true or less than 50 milliseconds of the
      // time budget remain.
      if (layoutAbortController.Check() || layoutAbortController.timeBudgetLeftMillies() < 50L)
      {
        return;
      }
      this.groupProcessor.J7fw(a);
    }

    /// <summary>
    /// Removes the context registration and disposes the two edge maps Prepare created; the
    /// instance cannot be used afterwards because graph is set to null.
    /// </summary>
    internal void Cleanup()
    {
      this.graph.Context.Remove<TabularGroupSupport>(TabularGroupSupport.DataKey);
      this.groupSupport = null;
      this.tabularGroupOf = null;
      this.tabularGroups = null;
      this.hider = null;
      this.originalLayerIndices = null;
      this.graph.DisposeDataMap<Node>(this.originalSources);
      this.graph.DisposeDataMap<Node>(this.originalTargets);
      this.originalSources = null;
      this.originalTargets = null;
      this.graph = null;
    }

    internal void SetGroupSupport(GroupingSupport a)
    {
      this.groupSupport = a;
    }

    internal static TabularGroupSupport Get(LayoutGraph a)
    {
      return a.Context.GetData<TabularGroupSupport>(TabularGroupSupport.DataKey);
    }

    /// <summary>
    /// True when the last DetermineSortableGroups run kept at least one group; every sorting method
    /// uses it as a gate.
    /// </summary>
    [SpecialName]
    internal bool HasSortableGroups()
    {
      return this.sortableGroups != null && !CollectionUtil.IsNullOrEmpty<Node>(this.sortableGroups);
    }

    /// <summary>
    /// A tabular group is sortable only when it, and every group nested in it, has a child
    /// comparison; the list and map are reset on each call.
    /// </summary>
    internal void DetermineSortableGroups(LayoutGraph a)
    {
      this.sortableGroups.Clear();
      this.sortedGroups = new Myk<Node, bool>();
      IMapper<Node, Comparison<Node>> itemData = a.Context.GetItemData<Comparison<Node>>(HierarchicalLayout.TabularGroupChildComparisonDataKey);
      IMapper<Node, bool> itemData2 = a.Context.GetItemData<bool>(HierarchicalLayout.TabularGroupsDataKey);
      if (itemData == null || itemData2 == null)
      {
        return;
      }
      YList<Node> yList = TabularGroupSupport.CollectTabularGroups(a);
      if (yList.tRP == 0)
      {
        return;
      }
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(a);
      foreach (Node node in yList)
      {
        if (TabularGroupSupport.HasComparisonsForAllGroups(node, grouping, itemData))
        {
          this.sortedGroups[node] = true;
          this.sortableGroups.Add(node);
        }
      }
    }

    /// <summary>
    /// For each sortable group, flattens the group tree into a leaf order: sorted children of the
    /// group, with each subgroup entry replaced by its own sorted children, inserted at the front
    /// of the work list, until only nodes remain. Every resulting node gets the table number, and
    /// neighbours share a column only when they have one shared parent whose comparison returns 0.
    /// </summary>
    internal void AssignColumnIndices(LayoutGraph a, HierarchicalLayoutContext b)
    {
      if (!this.HasSortableGroups())
      {
        return;
      }
      this.columnIndices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
      this.tableIndices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
      int num = 1;
      IMapper<Node, Comparison<Node>> itemData = a.Context.GetItemData<Comparison<Node>>(HierarchicalLayout.TabularGroupChildComparisonDataKey);
      foreach (Node node in this.sortableGroups)
      {
        YList<object> yList = TabularGroupSupport.GetSortedChildren(this.groupSupport.GetGroupData(node), itemData[node], b);
        YList<Node> yList2 = new YList<Node>();
        while (!CollectionUtil.IsNullOrEmpty<object>(yList))
        {
          object obj = yList.Pop();
          GroupTreeNode subgroup = obj as GroupTreeNode;
          if (subgroup != null)
          {
            YList<object> collection = TabularGroupSupport.GetSortedChildren(subgroup, itemData[subgroup.graphNode], b);
            yList.AddAll(0, collection);
          }
          else
          {
            yList2.Add((Node)obj);
          }
        }
        // The group node itself also carries the table number, so IsInSortableGroup is true for
        // it.
        this.tableIndices[node] = num;
        int num2 = 1;
        Node node2 = null;
        foreach (Node node3 in yList2)
        {
          this.tableIndices[node3] = num;
          Node node4 = this.GetSharedParent(node2, node3, b);
          // For example, leaves A, B and C under one parent, with A vs B giving 0 and B vs C
          // non-zero, get columns 2, 2 and 3; the first node always moves the counter from 1 to 2,
          // because it has no predecessor.
          if (node4 == null || itemData[node4].Invoke(node2, node3) != 0)
          {
            num2++;
          }
          this.columnIndices[node3] = num2;
          node2 = node3;
        }
        num++;
      }
    }

    /// <summary>
    /// Returns null when either node is missing or is a group border dummy, or when the parents
    /// differ; callers treat null as "start a new column".
    /// </summary>
    private Node GetSharedParent(Node a, Node b, HierarchicalLayoutContext context)
    {
      if (a == null || b == null)
      {
        return null;
      }
      HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(a);
      if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
      {
        return null;
      }
      HierarchicalLayoutNodeContext nodeContext2 = context.GetNodeContext(b);
      if (nodeContext2.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext2.Type == HierarchicalLayoutNodeType.GroupEnd)
      {
        return null;
      }
      Node node = this.groupSupport.GetParent(a);
      if (node != this.groupSupport.GetParent(b))
      {
        return null;
      }
      return node;
    }

    /// <summary>
    /// Sorts the entries of l71I[0] with ChildComparer, which puts the border dummies first and
    /// last.
    /// </summary>
    private static YList<object> GetSortedChildren(GroupTreeNode a, Comparison<Node> b, HierarchicalLayoutContext c)
    {
      YList<object> yList = a.l71I[0].ToYList<object>();
      var comparer = new ChildComparer(c, b);
      yList.Sort(comparer);
      return yList;
    }

    /// <summary>
    /// The tabular group itself, and every nested group node, must have a comparison; leaves need
    /// none.
    /// </summary>
    private static bool HasComparisonsForAllGroups(Node a, LayoutGraphGrouping b, IMapper<Node, Comparison<Node>> c)
    {
      if (c[a] == null)
      {
        return false;
      }
      foreach (Node node in b.GetDescendants(a))
      {
        if (b.IsGroupNode(node) && c[node] == null)
        {
          return false;
        }
      }
      return true;
    }

    private bool IsSortedGroup(Node a)
    {
      return this.sortedGroups != null && this.sortedGroups[a];
    }

    internal bool IsInSortableGroup(Node a)
    {
      // A positive table number means that AssignColumnIndices placed the node in a table.
      return this.HasSortableGroups() && this.tableIndices != null && this.tableIndices[a] > 0;
    }

    /// <summary>
    /// Each layer is sorted in turn; SortLayer rewrites nodePosition after every layer.
    /// </summary>
    internal void SortLayers(YList<Node>[] a, int[] nodePosition)
    {
      if (!this.HasSortableGroups())
      {
        return;
      }
      for (int i = 0; i < a.Length; i++)
      {
        this.SortLayer(a[i], nodePosition, i);
      }
    }

    internal void SortContextLayers(HierarchicalLayoutContext a)
    {
      if (!this.HasSortableGroups())
      {
        return;
      }
      IReadOnlyList<HierarchicalLayoutLayer> layers = a.Layers;
      for (int i = 0; i < layers.Count; i++)
      {
        this.SortLayer(layers[i].Nodes, null, i);
      }
    }

    internal bool AreLayersSorted(HierarchicalLayoutContext a)
    {
      return a.Layers.All(this.IsLayerSorted);
    }

    private bool IsLayerSorted(HierarchicalLayoutLayer a)
    {
      return this.IsSorted(a.Nodes);
    }

    /// <summary>
    /// Column numbers start at 2 and grow by one per column, so the subtraction stays within a
    /// small range.
    /// </summary>
    private int CompareColumns(Node a, Node b)
    {
      return this.columnIndices[a] - this.columnIndices[b];
    }

    /// <summary>
    /// Nodes with table number 0 are skipped without resetting the tracked table and column, so a
    /// table interrupted by other nodes is still checked as one sequence. Table 1 with columns 2,
    /// 3, 2 gives false; table 1 column 3 followed by table 2 column 2 gives true, because the
    /// table changes.
    /// </summary>
    internal bool IsSorted(YList<Node> a)
    {
      if (!this.HasSortableGroups())
      {
        return true;
      }
      int num = -1;
      int num2 = -1;
      foreach (Node node in a)
      {
        int num3 = this.tableIndices[node];
        if (num3 != 0)
        {
          int num4 = this.columnIndices[node];
          if (num3 == num && num4 < num2)
          {
            return false;
          }
          num2 = num4;
          num = num3;
        }
      }
      return true;
    }

    /// <summary>
    /// True when a is in no table, the two nodes are in different tables, or their columns match;
    /// only a is tested for table 0, and for b outside every table the table numbers differ, which
    /// already gives true.
    /// </summary>
    internal bool HaveSameColumn(Node a, Node b)
    {
      if (!this.HasSortableGroups())
      {
        return true;
      }
      int num = this.tableIndices[a];
      return num == 0 || num != this.tableIndices[b] || this.columnIndices[a] == this.columnIndices[b];
    }

    /// <summary>
    /// Finds each run of consecutive nodes with the same positive table number, sorts that run by
    /// column and writes the nodes back into the same list cells, so nodes outside tables keep
    /// their places and listCell ends just past the run.
    /// </summary>
    internal void SortLayer(YList<Node> a, int[] positions, int b)
    {
      if (!this.HasSortableGroups())
      {
        return;
      }
      ListCell<Node> listCell = a.FirstCell;
      while (listCell != null)
      {
        int num = this.tableIndices[listCell.Info];
        if (num > 0)
        {
          YList<Node> yList = this.CollectTableRun(listCell, num);
          yList.Sort(new Comparison<Node>(this.CompareColumns));
          foreach (Node info in yList)
          {
            listCell.Info = info;
            listCell = listCell.Next;
          }
        }
        else
        {
          listCell = listCell.Next;
        }
      }
      // When positions is given, it is rewritten with each node's new rank in this layer, indexed
      // by the node's Index.
      if (positions == null)
      {
        return;
      }
      int num2 = 0;
      for (ListCell<Node> listCell2 = a.FirstCell; listCell2 != null; listCell2 = listCell2.Next)
      {
        positions[listCell2.Info.Index] = num2++;
      }
    }

    /// <summary>
    /// Collects the node in a and the nodes directly following it while their table number equals
    /// b; the run always holds at least the first node.
    /// </summary>
    private YList<Node> CollectTableRun(ListCell<Node> a, int b)
    {
      var yList = new YList<Node>();
      yList.Add(a.Info);
      for (ListCell<Node> listCell = a.Next; listCell != null; listCell = listCell.Next)
      {
        if (this.tableIndices[listCell.Info] != b)
        {
          break;
        }
        yList.Add(listCell.Info);
      }
      return yList;
    }

    /// <summary>
    /// Goes through the tabular groups and every group nested in them, sorting the children of each
    /// group that has a comparison. It then marks incremental hints, drops head, tail and sibling
    /// Before constraints on those children and, unless the group is one of the sorted tabular
    /// groups, chains the children in sorted order. RestoreSequenceConstraints undoes this work.
    /// </summary>
    internal void AddSequenceConstraints(IMapper<Node, IncrementalNodeHint> a, IMapper<Edge, IncrementalEdgeHint> b, FromSketchPreprocessor c)
    {
      IMapper<Node, Comparison<Node>> itemData = this.graph.Context.GetItemData<Comparison<Node>>(HierarchicalLayout.TabularGroupChildComparisonDataKey);
      IMapper<Node, bool> itemData2 = this.graph.Context.GetItemData<bool>(HierarchicalLayout.TabularGroupsDataKey);
      if (itemData == null || itemData2 == null)
      {
        return;
      }
      YList<Node> yList = TabularGroupSupport.CollectTabularGroups(this.graph);
      if (yList.tRP == 0)
      {
        return;
      }
      this.sequenceConstraints = LayoutGraphSequenceConstraints.CreateWritableCopy(this.graph);
      LayoutGraphGrouping subject = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
      while (yList.tRP != 0)
      {
        Node node = yList.Pop();
        Comparison<Node> comparison = itemData[node];
        // Nested group children are pushed, so that their own children are handled too, whether or
        // not this group has a comparison.
        YList<Node> yList2 = subject.GetChildren(node).ToYList<Node>();
        foreach (Node node2 in yList2)
        {
          if (subject.IsGroupNode(node2))
          {
            yList.Push(node2);
          }
        }
        if (comparison != null)
        {
          yList2.Sort(comparison);
          if (a != null)
          {
            // The first unhinted leaf child in sorted order keeps its None hint; every other
            // unhinted child is marked, groups as incremental groups passed on to the preprocessor
            // and leaves as sequenced incrementally.
            Node node3 = null;
            using (IEnumerator<Node> enumerator3 = yList2.GetEnumerator())
            {
              while (enumerator3.MoveNext())
              {
                Node node4 = enumerator3.Current;
                if ((a[node4] == IncrementalNodeHint.None) && !subject.IsGroupNode(node4))
                {
                  node3 = node4;
                  break;
                }
              }
            }
            foreach (Node node5 in yList2)
            {
              IncrementalNodeHint incrementalNodeHint = a[node5];
              if (node3 != node5 && incrementalNodeHint == IncrementalNodeHint.None)
              {
                if (subject.IsGroupNode(node5))
                {
                  a[node5] = IncrementalNodeHint.IncrementalGroup;
                  c.ProcessGroup(node5, this.graph, subject, a);
                }
                else
                {
                  a[node5] = IncrementalNodeHint.SequenceIncrementally;
                }
              }
            }
          }
          if (b != null)
          {
            // Every edge at any descendant of the group is marked to be sequenced incrementally.
            foreach (Node node6 in subject.GetDescendants(node))
            {
              foreach (Edge edge in node6.Edges)
              {
                b[edge] = IncrementalEdgeHint.SequenceIncrementally;
              }
            }
          }
          if (!this.sequenceConstraints.IsEmpty)
          {
            FYu<Node> childSet = null;
            foreach (Node node7 in yList2)
            {
              if (this.sequenceConstraints.HasConstraints(node7))
              {
                // The matching constraints are copied to an array before any removal, so the
                // collection being queried is not changed while it is enumerated.
                foreach (var constraint in this.sequenceConstraints.GetConstraints(node7).Where(constraint => constraint.Type == OrderingConstraintType.AtTail || constraint.Type == OrderingConstraintType.AtHead).ToArray<OrderingConstraint>())
                { 
                  this.sequenceConstraints.RemoveConstraint(node7, constraint);
                }

                if (childSet == null)
                {
                  // The set of this group's children is built once, on the first child that has
                  // constraints, and serves the membership test for Before targets.
                  childSet = new FYu<Node>(yList2);
                }
                foreach (Tuple<OrderingConstraint, LayoutGraphItem> tuple in this.sequenceConstraints.GetConstraintsWithTargets(node7).Where(tuple => tuple.Item1.Type == OrderingConstraintType.Before && tuple.Item2 is Node other && childSet.JYr(other)).ToArray<Tuple<OrderingConstraint, LayoutGraphItem>>())
                {
                  this.sequenceConstraints.RemoveConstraint(node7, tuple.Item1, tuple.Item2);
                }
              }
            }
          }
          // sortedGroups holds only tabular groups kept by DetermineSortableGroups, so nested
          // groups, and tabular groups not sortable, are chained with PlaceInOrder.
          if (!this.IsSortedGroup(node))
          {
            Node node8 = null;
            foreach (Node node9 in yList2)
            {
              if (node8 != null)
              {
                this.sequenceConstraints.PlaceInOrder(node8, node9);
              }
              node8 = node9;
            }
          }
        }
      }
    }

    internal void RestoreSequenceConstraints()
    {
      this.sequenceConstraints?.Restore();
    }

    /// <summary>
    /// For each node of layer b that belongs to a tabular group, the group data of its tabular
    /// group goes to R7Qj; a group with several nodes in the layer is passed once per node.
    /// </summary>
    internal void RegisterTabularGroups(SelfLoopSegmentPlacer a, HierarchicalLayoutLayer b, HierarchicalLayoutContext c)
    {
      if (!this.HasTabularGroups())
      {
        return;
      }
      for (ListCell<Node> listCell = b.Nodes.FirstCell; listCell != null; listCell = listCell.Next)
      {
        Node info = listCell.Info;
        HierarchicalLayoutNodeContext nodeContext = c.GetNodeContext(info);
        if (this.BelongsToTabularGroup(info, nodeContext))
        {
          a.R7Qj(this.groupSupport.GetGroupData(this.GetContextTabularGroup(info, nodeContext)));
        }
      }
    }

    /// <summary>
    /// Holds one tabular group: its group node, the descendants hidden behind it, a set for fast
    /// membership tests, and the representative that stands in for all of them during layering.
    /// </summary>
    internal sealed class TabularGroup
    {
      internal TabularGroup(LayoutGraph a, Node b, ILinkedItemEnumerable<Node> c, LayoutGraphGrouping d, IMapper<Node, Node> e)
      {
        this.Graph = a;
        this.GroupNode = b;
        this.Descendants = c;
        this.DescendantSet = new FYu<Node>(c);
        this.Representative = this.FindRepresentative(d, e);
      }

      /// <summary>
      /// Prefers a non-group descendant whose parent is the group itself, or the first non-group
      /// descendant when b is null; otherwise it takes the first deeper non-group node and records
      /// the group for it in b.
      /// </summary>
      private Node FindRepresentative(LayoutGraphGrouping a, IMapper<Node, Node> b)
      {
        Node node = null;
        foreach (Node node2 in this.Descendants)
        {
          if (!a.IsGroupNode(node2))
          {
            Node parent = a.GetParent(node2);
            if (this.GroupNode == parent || b == null)
            {
              return node2;
            }
            if (node == null)
            {
              node = node2;
            }
          }
        }
        if (node != null)
        {
          b[node] = this.GroupNode;
          return node;
        }
        // Reached when the group has no non-group descendant, for example when it is empty or
        // holds only empty subgroups.
        throw new InvalidOperationException("Found no replacement node for tabular group.");
      }

      /// <summary>
      /// Edges between two descendants are hidden, and edges leaving the group get their inner end
      /// moved onto the representative, with the old end recorded in b or c. Each descendant other
      /// than the representative is hidden after its edges are handled.
      /// </summary>
      internal void Replace(LayoutGraphHider a, IMapper<Edge, Node> b, IMapper<Edge, Node> c)
      {
        foreach (Node node in this.Descendants)
        {
          if (node != this.Representative)
          {
            // The edges are copied first, because ChangeEdge and Hide alter node.Edges during the
            // loop.
            foreach (Edge edge in node.Edges.ToYList<Edge>())
            {
              if (this.DescendantSet.JYr(edge.Source) && this.DescendantSet.JYr(edge.Target))
              {
                // An inner edge is met from both of its ends; the second time it is already hidden
                // and no longer in the graph.
                if (this.Graph.Contains(edge))
                {
                  a.Hide(edge);
                }
              }
              else
              {
                Node node2;
                Node target;
                if (edge.Source == node)
                {
                  b[edge] = edge.Source;
                  node2 = this.Representative;
                  target = edge.Target;
                }
                else
                {
                  node2 = edge.Source;
                  c[edge] = edge.Target;
                  target = this.Representative;
                }
                this.Graph.ChangeEdge(edge, node2, target, null, RelativePosition.After, null, RelativePosition.After);
              }
            }
            a.Hide(node);
          }
        }
      }

      /// <summary>
      /// A null entry means that this end was never moved, so the current source is already the
      /// original.
      /// </summary>
      private Node GetOriginalSource(Edge a, IMapper<Edge, Node> b)
      {
        return b[a] ?? a.Source;
      }

      private Node GetOriginalTarget(Edge a, IMapper<Edge, Node> b)
      {
        return b[a] ?? a.Target;
      }

      /// <summary>
      /// Skips ChangeEdge when both ends already match.
      /// </summary>
      private void ChangeEdgeIfNeeded(Edge a, Node b, Node c)
      {
        if (b != a.Source || c != a.Target)
        {
          this.Graph.ChangeEdge(a, b, c, null, RelativePosition.After, null, RelativePosition.After);
        }
      }

      /// <summary>
      /// Only the representative's edges are revisited, since Replace attached every crossing edge
      /// there; the hidden inner edges return through the hider instead.
      /// </summary>
      internal void Restore(IMapper<Edge, Node> a, IMapper<Edge, Node> b)
      {
        foreach (Edge edge in this.Representative.Edges.ToYList<Edge>())
        {
          this.ChangeEdgeIfNeeded(edge, this.GetOriginalSource(edge, a), this.GetOriginalTarget(edge, b));
        }
      }

      internal readonly LayoutGraph Graph;

      internal readonly Node GroupNode;

      internal readonly Node Representative;

      internal readonly IEnumerable<Node> Descendants;

      internal readonly FYu<Node> DescendantSet;
    }

    /// <summary>
    /// Orders a group's mixed children: the GroupBegin dummy first, the GroupEnd dummy last, and
    /// other nodes and subgroups by the comparison, applied to the node or to the subgroup's
    /// graphNode.
    /// </summary>
    internal class ChildComparer : System.Collections.Generic.IComparer<object>
    {
      internal ChildComparer(HierarchicalLayoutContext a, Comparison<Node> b)
      {
        this.context = a;
        this.comparison = b;
      }

      public int Compare(object a, object b)
      {
        Node node = null;
        Node node2 = a as Node;
        if (node2 != null)
        {
          HierarchicalLayoutNodeContext nodeContext = this.context.GetNodeContext(node2);
          // Returning -1 for a GroupBegin a puts it ahead of any b; the GroupEnd case and the
          // matching checks on b mirror this.
          if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
          {
            return -1;
          }
          if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
          {
            return 1;
          }
          node = node2;
        }
        else
        {
          GroupTreeNode s = a as GroupTreeNode;
          if (s != null)
          {
            node = s.graphNode;
          }
        }
        Node node3 = null;
        Node node4 = b as Node;
        if (node4 != null)
        {
          HierarchicalLayoutNodeContext nodeContext2 = this.context.GetNodeContext(node4);
          if (nodeContext2.Type == HierarchicalLayoutNodeType.GroupBegin)
          {
            return 1;
          }
          if (nodeContext2.Type == HierarchicalLayoutNodeType.GroupEnd)
          {
            return -1;
          }
          node3 = node4;
        }
        else
        {
          GroupTreeNode s2 = b as GroupTreeNode;
          if (s2 != null)
          {
            node3 = s2.graphNode;
          }
        }
        // When neither argument is a Node or a GroupTreeNode, null reaches the comparison, which then has
        // to accept null.
        return this.comparison(node, node3);
      }

      /// <summary>
      /// Supplies the node type, which picks out the group border dummies.
      /// </summary>
      private readonly HierarchicalLayoutContext context;

      /// <summary>
      /// The user comparison for the group whose children are sorted; it only ever sees nodes,
      /// never the subgroup objects.
      /// </summary>
      private readonly Comparison<Node> comparison;
    }
  }
}
