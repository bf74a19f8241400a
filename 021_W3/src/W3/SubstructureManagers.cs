/*
 * Finds induced subgraphs of a layout graph that can be laid out as single units and drives the
 * per-substructure steps. SubstructureManager.Init reads node data from the graph context, asks a
 * subclass for its substructures and records each one's representative node. Its later loops hand
 * one shared LayoutGraphHider to every substructure, so Init must run before them. GroupManager
 * makes one substructure per qualifying group node and its children, and ChainManager one per path
 * of degree-2 nodes split by node type. ParallelSubstructure groups its nodes by edge type at two
 * shared endpoints, and DiskChainSubstructure orders a chain on a disk.
 */
namespace W3 {
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Circular;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Utils;
  using Pair = zaldaNia.Layout.Grouping.Pair;

  /// <summary>
  /// Base class for substructure managers.
  ///
  /// Substructure managers handle layouts for nodes that belong to certain induced subgraphs.
  /// </summary>
  abstract class SubstructureManager
  {

    /// <summary>
    /// May be null. Every IsSubstructureNode test then returns false, and Init records no
    /// representatives.
    /// </summary>
    protected readonly IMapper<Node, SubstructureBase> nodeToSubstructure;
    protected OrganicLayout algorithm;
    protected LayoutGraphHider graphHider;
    /// <summary>
    /// Assigned by Init. Every loop below iterates it, so calling one of them before Init
    /// dereferences null.
    /// </summary>
    protected internal IList<SubstructureBase> substructures;
    protected IMapper<Node, object> nodeTypes;
    /// <summary>
    /// Set by each subclass constructor. Components, strands and groups with fewer nodes or
    /// children than this are not turned into substructures.
    /// </summary>
    protected int minimumSize;
    protected OrganicScopeData nodeConstraints;
    private IMapper<Node, bool> clusterNodes;
    private IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors;
    private HashSet<Node> excludedNodes;
    /// <summary>
    /// A shared sentinel type, so that all nodes without a type count as having the same type.
    /// </summary>
    internal static readonly object DefaultType = new object();

    internal abstract List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph);

    internal SubstructureManager(OrganicLayout algorithm, IMapper<Node, SubstructureBase> ssNodes)
    {
      this.algorithm = algorithm;
      this.nodeToSubstructure = ssNodes;
    }

    /// <summary>
    /// Collects the substructures of the given graph.
    /// </summary>
    public void Init(LayoutGraph graph)
    {
      graphHider = new LayoutGraphHider(graph);
      // Nodes in this context set are rejected by IsAllowedInSubstructure. When the set is absent,
      // excludedNodes keeps whatever value it already had.
      HashSet<Node> groupNodes = graph.Context.GetData<HashSet<Node>>(LayoutConstraintTranslatorContext.LgLl);
      if (groupNodes != null)
      {
        excludedNodes = groupNodes;
      }
      clusterNodes = graph.Context.GetItemData<bool>(OrganicLayout.egMx);
      nodeConstraints = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);
      cellDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);

      nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
      // Runs after all maps are read, because the subclass checks call IsAllowedInSubstructure,
      // AreInSameCell and getSubstructureType.
      substructures = CreateSubstructureParameters(graph);

      foreach (SubstructureBase currentSubstructure in substructures)
      {
        // OND9 runs on each substructure before its representative node, if any, is mapped to it.
        currentSubstructure.OND9(graphHider);
        if (currentSubstructure.RepresentativeNode != null && nodeToSubstructure != null)
        {
          nodeToSubstructure[currentSubstructure.RepresentativeNode] = currentSubstructure;
        }
      }
    }

    /// <summary>
    /// Decides if node is valid to be substructured.
    /// </summary>
    ///
    /// <param name="node">The node to check.</param>
    /// <returns><c>true</c> if node can be merged into separate substructure, <c>false</c> otherwise.</returns>
    protected internal bool IsAllowedInSubstructure(Node node)
    {
      // Checks run in this order: scope constraints, cluster nodes, the excluded set, then
      // membership. A node already mapped to a substructure is allowed only if that substructure's
      // fgiC is set. The indexer in the last line is reached only after IsSubstructureNode has
      // found a non-null map and entry.
      if (MustNotBeInSubstructure(node) || IsFixedNode(node))
        return false;

      if (!algorithm.AllowClusterAsGroupSubstructure && clusterNodes != null && clusterNodes[node])
      {
        return false;
      }

      if (excludedNodes != null && excludedNodes.Contains(node))
      {
        return false;
      }

      return !IsSubstructureNode(node) || nodeToSubstructure[node].fgiC;
    }

    /// <summary>
    /// Indicates whether the specified node has been merged into a substructure.
    /// </summary>
    /// <param name="node">The node, the check.</param>
    /// <returns><c>true</c> if the specified node has been merged into a substructure; otherwise, <c>false</c>.</returns>
    protected bool IsSubstructureNode(Node node)
    {
      return nodeToSubstructure != null && nodeToSubstructure[node] != null;
    }

    /// <summary>
    /// Returns whether the given node must not be contained in any substructure.
    /// </summary>
    /// <param name="node">The node to test.</param>
    /// <returns>
    /// <code>true</code> iff the node is may not be contained in a substructure.
    /// </returns>
    protected bool MustNotBeInSubstructure(Node node)
    {
      // Without scope data, no node is forced out. With it, a node stays allowed only if it is
      // both core and laid out.
      if (nodeConstraints == null) return false;
      return !nodeConstraints.IsCore(node) || !nodeConstraints.IsLaidOut(node);
    }

    /// <summary>
    /// Returns whether the given node may not be moved during substructuring.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns><code>true</code> iff the node is fixed.</returns>
    protected bool IsFixedNode(Node node)
    {
      return nodeConstraints != null && nodeConstraints.IsInsideFixedGroup(node);
    }

    protected internal virtual object getSubstructureType(Node node)
    {
      // A missing map or a null entry falls back to DefaultType, so the result is never null.
      object type = (nodeTypes != null) ? nodeTypes[node] : null;
      return type != null ? type : DefaultType;
    }

    /// <summary>
    /// Determines whether the specified nodes are contained in the same grid cell.
    /// </summary>
    /// <param name="first">The first node, to check.</param>
    /// <param name="second">The second node, to check.</param>
    /// <returns>
    /// 	<c>true</c> if the specified nodes are contained in the same cell; otherwise, <c>false</c>.
    /// </returns>
    internal bool AreInSameCell(Node first, Node second)
    {
      // Without cell descriptors, all nodes count as sharing one cell. Otherwise the result is
      // true when the descriptors are equal or both null, and false when only one is null.
      if (cellDescriptors == null)
      {
        return true;
      }
      LayoutGrid.CellDescriptor firstCell = cellDescriptors[first];
      LayoutGrid.CellDescriptor secondCell = cellDescriptors[second];
      return firstCell != null ? firstCell.Equals(secondCell) : secondCell == null;
    }

    /// <summary>
    /// Does the layouts for all substructures.
    /// </summary>
    internal void LayoutSubstructures()
    {
      // This loop and the ones below pass the same graphHider to each substructure in list order.
      foreach (SubstructureBase currentSubstructure in substructures)
      {
        currentSubstructure.CNDf(graphHider);
      }
    }

    /// <summary>
    /// Merges all substructures.
    /// </summary>
    internal void MergeSubstructures()
    {
      foreach (SubstructureBase currentSubstructure in substructures)
      {
        currentSubstructure.RND0(graphHider);
      }
    }

    public virtual void Restore()
    {
      foreach (SubstructureBase currentSubstructure in substructures)
      {
        currentSubstructure.Restore(graphHider);
      }
    }

    /// <summary>
    /// Prepares all substructures.
    /// </summary>
    internal void PrepareSubstructures()
    {
      foreach (SubstructureBase currentSubstructure in substructures)
      {
        currentSubstructure.LNDF(graphHider);
      }
    }

    /// <summary>
    /// Updates, which node is inside a substructure
    /// </summary>
    ///
    /// <param name="ssNodes">node data map</param>
    internal void UpdateSubstructureNodes(IMapper<Node, bool> ssNodes)
    {
      foreach (SubstructureBase currentSubstructure in substructures)
      {
        // Only substructures that have a representative node RepresentativeNode are recorded.
        if (currentSubstructure.RepresentativeNode != null)
        {
          // Only the value returned by yNDa is stored, and only for the representative node.
          ssNodes[currentSubstructure.RepresentativeNode] = currentSubstructure.yNDa();
        }
      }
    }
  }

  /// <summary>
  /// Base class for substructures whose nodes are all connected to the same two endpoint nodes.
  /// </summary>
  abstract class ParallelSubstructure : SubstructureBase
  {
    protected readonly OrganicLayout algorithm;
    protected readonly Node firstEndpoint;
    protected readonly Node secondEndpoint;
    /// <summary>
    /// One AdjacentEdgeGroup per edge type at each endpoint. Both lists are null when no grouping
    /// was kept.
    /// </summary>
    internal List<AdjacentEdgeGroup> firstGroups;
    internal List<AdjacentEdgeGroup> secondGroups;

    internal ParallelSubstructure(Node firstEndpoint, Node secondEndpoint, YList<Node> nodes, LayoutGraph graph, OrganicLayout algorithm) : base(nodes, graph)
    {
      this.firstEndpoint = firstEndpoint;
      this.secondEndpoint = secondEndpoint;
      this.algorithm = algorithm;
      InitializeGroups();
      // AgiB is true exactly when InitializeGroups kept both lists, that is, when at least one
      // endpoint has two nodes sharing a type other than CgiI, even if SelectGroups then picked
      // neither list.
      AgiB = secondGroups != null || firstGroups != null;
    }

    private void InitializeGroups()
    {
      if (!zgip())
      {
        return;
      }
      // The non-short-circuit | makes both lists get built even when the first call already
      // returns true. Both are dropped when neither endpoint merged any nodes.
      if (!(BuildGroups(true) | BuildGroups(false)))
      {
        secondGroups = null;
        firstGroups = null;
        return;
      }
      List<AdjacentEdgeGroup> groups = SelectGroups();
      if (groups != null)
      {
        for (int i = 0; i < groups.Count; i++)
        {
          AdjacentEdgeGroup group = groups[i];
          // Each chosen edge group becomes a NodeGroup of the same type, holding the node at the
          // other end of each of its edges from OgGm().
          NodeGroup part = new NodeGroup(group.igGN());
          NodeGroups.Add(part);
          foreach (Edge edge in group.kgGA())
          {
            part.AddNode(edge.Opposite(group.OgGm()));
          }
        }
      }
    }

    private List<AdjacentEdgeGroup> SelectGroups()
    {
      // A list is useful only with more than one group. When both lists qualify, the one with more
      // groups of a type other than CgiI wins, and ties go to firstGroups. For example, 2 such
      // groups at the second endpoint and 2 at the first give firstGroups.
      if (secondGroups.Count > 1 && firstGroups.Count > 1)
      {
        int secondCount = CountTypedGroups(secondGroups);
        int firstCount = CountTypedGroups(firstGroups);
        if (secondCount <= firstCount)
        {
          return firstGroups;
        }
        return secondGroups;
      }
      if (secondGroups.Count > 1)
      {
        return secondGroups;
      }
      if (firstGroups.Count > 1)
      {
        return firstGroups;
      }
      return null;
    }

    private int CountTypedGroups(List<AdjacentEdgeGroup> groups)
    {
      int count = 0;
      foreach (AdjacentEdgeGroup group in groups)
      {
        if (!SubstructureBase.CgiI.Equals(group.igGN()))
        {
          count++;
        }
      }
      return count;
    }

    private bool BuildGroups(bool atSecondEndpoint)
    {
      // Groups are created in the order their types first appear, and later nodes of the same type
      // add their edge to the existing group.
      Myk<object, AdjacentEdgeGroup> groupsByType = new Myk<object, AdjacentEdgeGroup>();
      List<AdjacentEdgeGroup> groups;
      if (atSecondEndpoint)
      {
        groups = secondGroups = new List<AdjacentEdgeGroup>();
      }
      else
      {
        groups = firstGroups = new List<AdjacentEdgeGroup>();
      }
      bool merged = false;
      foreach (Node node in Nodes)
      {
        Edge edge = node.GetConnectingEdge(atSecondEndpoint ? secondEndpoint : firstEndpoint);
        object type = GetEdgeType(node, atSecondEndpoint);
        if (!groupsByType.ContainsKey(type))
        {
          AdjacentEdgeGroup group = new AdjacentEdgeGroup(type, atSecondEndpoint ? secondEndpoint : firstEndpoint);
          group.cgGL(edge);
          groupsByType[type] = group;
          groups.Add(group);
        }
        else
        {
          groupsByType[type].cgGL(edge);
          // Only a repeated type other than CgiI counts as a merge, so two nodes of type CgiI
          // alone make this method return false.
          if (type != SubstructureBase.CgiI)
          {
            merged = true;
          }
        }
      }
      return merged;
    }

    private object GetEdgeType(Node node, bool atSecondEndpoint)
    {
      Node endpoint = atSecondEndpoint ? secondEndpoint : firstEndpoint;
      Edge edge = node.GetConnectingEdge(endpoint);
      // The flag passed to bgiV is true when the edge leaves the endpoint and false when it enters
      // it.
      return bgiV(edge, edge.Source == endpoint);
    }
  }

  #region CreateSubstructureParameters

  class GroupManager : SubstructureManager
  {

    internal GroupManager(OrganicLayout algorithm, IMapper<Node, SubstructureBase> ssNodes) : base(algorithm, ssNodes)
    {
      minimumSize = algorithm.GroupSubstructureSize;
    }

    /// <summary>
    /// Each node list holds the group node first, followed by its children, and becomes one
    /// GroupSubstructure.
    /// </summary>
    internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph)
    {
      ArrayList<YList<Node>> groupLists = FindGroups(graph);
      List<SubstructureBase> defs = new List<SubstructureBase>();
      using (List<YList<Node>>.Enumerator enumerator = groupLists.L3U())
      {
        while (enumerator.MoveNext())
        {
          YList<Node> nodes = enumerator.Current;
          defs.Add(new GroupSubstructure(nodes, graph, algorithm));
        }
      }
      return defs;
    }

    /// <summary>
    /// A group node qualifies when it is allowed, has at least minimumSize children, has no fixing
    /// policy and has only non-group, allowed children. Under GroupsWithoutInterEdges it also needs
    /// no incoming or outgoing edges in the oriented view, and under GroupsWithoutEdges every child
    /// needs degree 0. For example, with minimumSize 3, a group with two leaf children is rejected.
    /// </summary>
    protected bool IsGroupSubstructure(OrganicScopeData constraints, LayoutGraphGrouping grouping, oXNU orientedGraph, Node node)
    {
      // must be group
      // all children may not be group or fixed
      if (grouping.IsGroupNode(node) && IsAllowedInSubstructure(node) && grouping.GetChildren(node).Count >= minimumSize && !constraints.HasFixingPolicy(node) && (!IsWithoutInterEdgesScope() || HasNoInterEdges(orientedGraph, node))
        && (!IsWithoutEdgesScope() || HasChildrenWithoutEdges(grouping, node)) && HasOnlySimpleChildren(grouping, node))
      {
        return true;
      }
      return false;
    }

    protected bool HasOnlySimpleChildren(LayoutGraphGrouping grouping, Node node)
    {
      foreach (Node child in grouping.GetChildren(node))
      {
        if (grouping.IsGroupNode(child) || !IsAllowedInSubstructure(child))
          return false;
      }
      return true;
    }

    private bool HasChildrenWithoutEdges(LayoutGraphGrouping grouping, Node node)
    {
      foreach (Node child in grouping.GetChildren(node))
      {
        if (child.Degree > 0)
          return false;
      }
      return true;
    }

    private bool HasNoInterEdges(oXNU orientedGraph, Node node)
    {
      return orientedGraph.GetIncomingEdges(node).tRP == 0 && orientedGraph.GetOutgoingEdges(node).tRP == 0;
    }

    protected YList<Node> CollectGroupNodes(LayoutGraphGrouping grouping, Node node)
    {
      YList<Node> nodes = new YList<Node>();
      nodes.Add(node);
      foreach (Node child in grouping.GetChildren(node))
      {
        nodes.Add(child);
      }
      return nodes;
    }

    protected ArrayList<YList<Node>> FindGroups(LayoutGraph graph)
    {
      // A fresh read-only grouping view and an oXNU built over it are created on each call.
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      oXNU orientedGraph = new oXNU(grouping);
      ArrayList<YList<Node>> groupLists = new ArrayList<YList<Node>>();
      OrganicScopeData constraints = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);

      foreach (Node node in graph.Nodes)
      {
        if (IsGroupSubstructure(constraints, grouping, orientedGraph, node))
        {
          groupLists.Append(CollectGroupNodes(grouping, node));
        }
      }
      return groupLists;
    }

    private bool IsWithoutInterEdgesScope()
    {
      return algorithm.GroupSubstructureScope == GroupSubstructureScope.GroupsWithoutInterEdges;
    }

    private bool IsWithoutEdgesScope()
    {
      return algorithm.GroupSubstructureScope == GroupSubstructureScope.GroupsWithoutEdges;
    }
  }

  class ChainManager : SubstructureManager
  {

    internal ChainManager(OrganicLayout algorithm, IMapper<Node, SubstructureBase> ssNodes) : base(algorithm, ssNodes)
    {
      minimumSize = algorithm.ChainSubstructureSize;
    }

    internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph)
    {
      YList<Node>[] chains = FindChains(graph);
      List<SubstructureBase> defs = new List<SubstructureBase>();

      bool nested = IsNested();
      bool rectangular = IsRectangular();
      bool disc = IsDisk();

      // Rectangular styles take precedence over disk styles, and every other style gives a
      // straight line. The disk variant receives the algorithm instead of minOpt and computes the
      // same maximum itself in MNDT.
      for (int i = 0; i < chains.Length; i++)
      {
        // The chain spacing is at least the value OrganicSubstructureHelpers.GetMinimumNodeDistance gives for the algorithm, even when the
        // chain-based value is smaller.
        double minOpt =
            Math.Max(OrganicSubstructureHelpers.GetMinimumNodeDistance(algorithm), OrganicSubstructureHelpers.GetCoveringRadius(algorithm, graph, chains[i], true));

        SubstructureBase psd;
        if (rectangular)
        {
          psd = new ChainSubstructure(chains[i], graph, minOpt, nested);
        }
        else if (disc)
        {
          psd = new DiskChainSubstructure(chains[i], graph, algorithm, nested);
        }
        else
        {
          psd = new StraightLineChainSubstructure(chains[i], graph, minOpt, nested);
        }
        defs.Add(psd);
      }
      return defs;
    }

    private bool IsRectangular()
    {
      ChainSubstructureStyle style = algorithm.ChainSubstructureStyle;
      return style == ChainSubstructureStyle.Rectangular || style == ChainSubstructureStyle.RectangularNested;
    }

    private bool IsDisk()
    {
      ChainSubstructureStyle style = algorithm.ChainSubstructureStyle;
      return style == ChainSubstructureStyle.DiskNested || style == ChainSubstructureStyle.Disk;
    }

    private bool IsNested()
    {
      ChainSubstructureStyle style = algorithm.ChainSubstructureStyle;
      return style == ChainSubstructureStyle.StraightLineNested || style == ChainSubstructureStyle.RectangularNested || style == ChainSubstructureStyle.DiskNested;
    }

    private YList<Node>[] FindChains(LayoutGraph graph)
    {
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      // Hides every node that cannot lie inside a chain: degree above 2, group nodes and
      // disallowed nodes. Degree here is counted before anything is hidden.
      YList<Node> hiddenNodes = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (node.Degree > 2 || grouping.IsGroupNode(node) || !IsAllowedInSubstructure(node))
        {
          hiddenNodes.Add(node);
        }
      }

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      hider.HideNodes(hiddenNodes);
      foreach (Edge edge in graph.Edges)
      {
        // Edges that cross group parents or grid cells are hidden, so no chain spans two groups or
        // cells.
        if (grouping.GetParent(edge.Source) != grouping.GetParent
                  (edge.Target) || !AreInSameCell(edge.Source, edge.Target))
        {
          hider.Hide(edge);
        }
      }

      // When directedness data exists, chains are cut where direction changes. At a visible
      // degree-2 node, the second edge is hidden if exactly one edge is directed (a missing value
      // counts as undirected), or if both are directed but the node lacks one in and one out edge.
      // For example, in a→b←c, b has in-degree 2, so the chain is cut at b.
      IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
      if (directedness != null)
      {
        foreach (Node node in graph.Nodes)
        {
          if (node.Degree == 2)
          {
            ICursor<Edge> edges = node.GetEdgeCursor();
            Edge firstEdge = edges.Current;
            bool firstDirected = directedness[firstEdge].GetValueOrDefault() != 0;
            edges.Next();
            Edge secondEdge = edges.Current;
            bool secondDirected = directedness[secondEdge].GetValueOrDefault() != 0;
            // When the cursor yields the same edge twice, the node itself is hidden.
            if (firstEdge == secondEdge)
            {
              hider.Hide(node);
            }
            else
            {
              if (firstDirected != secondDirected || firstDirected &&
                              (node.OutDegree != 1 || node.InDegree != 1))
              {
                hider.Hide(secondEdge);
              }
            }
          }
        }
      }

      YList<YList<Node>> chains = new YList<YList<Node>>();
      foreach (YList<Node> component in GraphConnectivity.FindConnectedComponents(graph, null))
      {
        // At this point no visible node has degree above 2. A component is used only if it has at
        // least minimumSize nodes and exactly two degree-1 nodes; cycles and lone nodes have none
        // and are skipped, and a third terminal throws.
        if (component.Count >= minimumSize)
        {
          Node start = null;
          Node end = null;
          foreach (Node node in component)
          {
            if (node.Degree == 1)
            {
              if (start == null)
              {
                start = node;
              }
              else if (end == null)
              {
                end = node;
              }
              else
              {
                throw new InvalidOperationException("More than two terminal nodes for chain found!");
              }
            }
          }
          if (start != null && end != null)
          {
            // found valid strand
            chains.Splice(SplitByType(start));
          }
        }
      }

      YList<Node>[] result = new YList<Node>[chains.Count];
      int index = 0;
      while (chains.tRP != 0)
      {
        result[index++] = chains.Pop();
      }
      // UnhideAll restores everything this local hider hid before the chains are returned.
      hider.UnhideAll();
      return result;
    }

    private YList<YList<Node>> SplitByType(Node start)
    {
      YList<YList<Node>> strands = new YList<YList<Node>>();

      YList<Node> a, b;
      a = CollectChain(start);
      if (a.Count < minimumSize)
      {
        return strands;
      }

      if (nodeTypes == null)
      {
        // no node data defined, all nodes are treated as identical
        strands.Add(a);
        return strands;
      }

      b = new YList<Node>();
      object lastType = null;
      // Splits the chain into runs of nodes with equal type, keeping each run only if it has at
      // least minimumSize nodes. For example, with minimumSize 3 and types A A B B B, the A run is
      // dropped and the B run is kept. A node that starts a new run begins a fresh list.
      while (a.tRP != 0)
      {
        Node node = a.Pop();
        object structType = getSubstructureType(node);
        if (b.tRP == 0 || HaveSameType(structType, lastType))
        {
          b.Add(node);
        }
        else
        {
          if (b.Count >= minimumSize)
          {
            strands.Add(b);
          }
          b = new YList<Node>(node);
        }
        lastType = structType;
      }
      if (b.Count >= minimumSize)
      {
        strands.Add(b);
      }
      return strands;
    }

    private static bool HaveSameType(object first, object second)
    {
      // Two nulls count as the same type. Otherwise the first value's Equals method decides.
      return first == null && second == null || first != null &&
      first.Equals(second);
    }

    private static YList<Node> CollectChain(Node start)
    {
      YList<Node> chain = new YList<Node>();
      chain.Add(start);
      Node current = start;
      // Start is a node of degree 1, so FirstEdge is its only visible edge. The walk stops at the first
      // node whose degree is not 2.
      Edge edge = start.FirstEdge;
      while (edge != null)
      {
        Node next = edge.Opposite(current);
        chain.Add(next);
        current = next;
        // At a degree-2 node the walk continues on its other edge. Any other degree ends the walk,
        // so the chain stops at the second terminal.
        if (next.Degree == 2)
        {
          foreach (Edge other in next.Edges)
          {
            if (edge != other)
            {
              edge = other;
              break;
            }
          }
        }
        else
        {
          edge = null;
        }
      }
      return chain;
    }
  }

  #endregion

  class DiskChainSubstructure : Agoe
  {
    public DiskChainSubstructure(YList<Node> substructureNodes, LayoutGraph graph, OrganicLayout algorithm, bool nested)
        : base(substructureNodes, graph, algorithm, nested)
    {
    }

    protected override CompactDiskSubstructureLayout MNDT()
    {
      DiskEmbedder idef = new DiskEmbedder(this);
      idef.fgoT(true);

      // The spacing handed to ggoo is the larger of the minimum node distance and the chain's
      // covering radius, the same rule ChainManager uses for minOpt.
      double activeSize = OrganicSubstructureHelpers.GetMinimumNodeDistance(TgoP);
      double chainSize = OrganicSubstructureHelpers.GetCoveringRadius(TgoP, Vgis, Nodes, true);
      idef.ggoo(Math.Max(activeSize, chainSize));
      return idef;
    }

    private bool IsReverseOrder()
    {
      // Returns true when Nodes starts with the boundary's inner node. It also returns true when
      // there is no boundary edge, so the indices are then negated.
      Pair endpoints = GetBoundaryEndpoints();
      if (endpoints == null)
      {
        // no boundary: order doesn't matter
        return true;
      }
      Node otherNode = (Node)endpoints.Second;
      if (Nodes.First == otherNode)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Gets the source and target of the boundary edge
    /// </summary>
    /// <returns>source and target of the boundary edge or <code>null</code>.</returns>
    private Pair GetBoundaryEndpoints()
    {
      if (OutgoingEdges == null)
      {
        return null;
      }
      // Only the first outgoing edge is considered.
      Edge edge = (Edge)OutgoingEdges.First;
      Node otherNode = (Node)OriginalInnerNodes[edge];
      // The endpoint that is neither RepresentativeNode nor otherNode is taken as the outer node of the boundary
      // edge.
      if (edge.Target == RepresentativeNode || edge.Target == otherNode)
      {
        return new Pair(edge.Source, otherNode);
      }
      return new Pair(edge.Target, otherNode);
    }

    protected override void iNDU(LayoutGraphHider hider, PointD os)
    {
      // Does nothing without a boundary edge. Otherwise, the angle between the vectors from os to
      // the inner node w and to the outer node v is set on a CenteredSubstructureLayout together
      // with os. VgSR is then called on it with this substructure.
      Pair endpoints = GetBoundaryEndpoints();
      if (endpoints == null)
      {
        return;
      }
      Node v = (Node)endpoints.First;
      Node w = (Node)endpoints.Second;
      MutableVector2D startVector = OrganicSubstructureHelpers.CreateVector(os,
                  v.Layout.Center);
      double angle = MutableVector2D.AngleBetween(OrganicSubstructureHelpers.CreateVector(os, w.
          Layout.Center), startVector);

      CenteredSubstructureLayout source = new CenteredSubstructureLayout();
      source.pgim(angle);
      source.xgi3(os);
      source.VgSR(this);
    }

    /// <summary>
    /// Embeds the chain nodes on a disk in the order of the chain.
    /// </summary>
    private sealed class DiskEmbedder : CompactDiskSubstructureLayout
    {
      public DiskEmbedder(DiskChainSubstructure owner)
      {
        this.owner = owner;
      }

      private readonly DiskChainSubstructure owner;

      protected internal override void jNDn(LayoutGraph graph)
      {
        CompactDiskLayout diskLayout = EgoG();

        // The index map must exist while base.jNDn runs, because the NodeOrder comparer reads it.
        // It is disposed right afterwards.
        IMapper<Node, int> nodeIndices = graph.CreateNodeDataMap<int>();
        AssignNodeIndices(nodeIndices);
        diskLayout.NodeOrder = new IndexComparer(nodeIndices);

        base.jNDn(graph);
        graph.DisposeDataMap<int>(nodeIndices);
      }

      internal void AssignNodeIndices(IMapper<Node, int> nodeIndices)
      {
        // Each node's index is its position in owner.Nodes times dir, stored under XgSx(n). Three
        // nodes get 0, 1, 2, or 0, -1, -2 when reversed, so the comparer then ranks the third node
        // before the second and the second before the first.
        int dir = owner.IsReverseOrder() ? -1 : 1;

        int i = 0;

        foreach (Node n in owner.Nodes)
        {
          Node realNode = XgSx(n);
          nodeIndices[realNode] = i * dir;

          ++i;
        }
      }

      private sealed class IndexComparer : IComparer<Node>
      {
        private readonly IMapper<Node, int> indices;

        public IndexComparer(IMapper<Node, int> indices)
        {
          this.indices = indices;
        }

        #region IComparer<Node> Members

        public int Compare(Node x, Node y)
        {
          // Nodes are compared only by the indices stored in the map.
          return IEnumerableExtensions.Compare(indices[x], indices[y]);
        }

        #endregion
      }
    }

  }
}
