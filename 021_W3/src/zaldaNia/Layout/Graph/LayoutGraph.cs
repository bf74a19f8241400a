using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Controls;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Utils.Collections;
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Represents a graph of nodes, edges, and labels.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The graph is mentioned in the literature using various symbols,
  /// e.g. G(V,E), G(N,E), G(V,W) / G=(V,W), and so forth.
  /// </para>
  /// <para>
  /// Notation | Name/Meaning
  /// : -------: | ----------
  /// v  ∊ V | Element of V; v is contained in set V.
  /// e  ∊ E | Element of E; e is contained in set E.
  /// |V| | Cardinality of V; size of V.
  /// deg(v) | Degree of v; number of edges e incident to v.
  /// e(u,v) | Edge connecting u and v.
  /// </para>
  /// <para>
  /// A graph G = (V,E) can be defined for pairwise and hyperedge relations; a pairwise
  /// graph can also be defined as G = (V,W). The term vertex is used synonymously with
  /// node. Hence, the 2-part nomenclature may be mixed.
  /// </para>
  /// <para>
  /// The basic properties of graphs are the order and size. The order of a graph
  /// is the number of nodes of the graph, |V|. The size of a graph is the number
  /// of edges of the graph, |E|. If a graph contains only directed edges, it is
  /// called directed graph (or digraph). Here, the size can also be defined by
  /// the relation:
  /// </para>
  /// <para>
  /// Σdeg(v) = 2 |E|
  /// </para>
  /// <para>
  /// A graph is called chordal (triangulated) if each cycle e(u_1,u_2), e(u_2,u_3), ...,
  /// e(u_{|V|-1},u_v), e(u_{|V|-1},u_1) with length > 3 has an edge e(u_i,u_j),
  /// e(u_j,u_i) that does not belong to the cycle, and connects two nodes of the cycle.
  /// In this case, the graph can be decomposed into smaller cliques/cycle-connections.
  /// Non-chordal graphs can be made chordal by edge augmentation. In real-world
  /// phenomenon, most structures are represented by graphs which are close to
  /// be chordal graphs.
  /// </para>
  /// </remarks>
  [LicenseProvider(typeof(CanvasLicenseProvider))]
  [System.Reflection.Obfuscation(StripAfterObfuscation = false, Exclude = true, ApplyToMembers = false)]
  public sealed class LayoutGraph
  {
    private readonly LayoutNodePairList<Node> nodeList;
    private readonly LayoutNodePairList<Edge> edgeList;
    internal bool nodesChanged;
    internal bool edgesChanged;
    private readonly LayoutGraphMapFactory<Node> nodeMaps;
    private readonly LayoutGraphMapFactory<Edge> edgeMaps;
    private LayoutGraphGrouping grouping;
    private readonly bool structureOnly;
    private LayoutGraphContext context;
    static LayoutGraph()
    {
    }
                
    /// <summary>
    /// Creates an instance of the Graph.
    /// </summary>
    public LayoutGraph()
      : this(false)
    {
    }

    internal LayoutGraph(bool isStructureOnlyGraph)
    {
      // Starts as true, so if a LicenseException escapes the evaluation below, the graph is
      // treated as having the Enterprise edition.
      bool hasEnterpriseEdition = true;
      try {
        LicenseEvaluator.Evaluation evaluation;
        // Every branch assigns evaluation. When licensing is off, validation fails or no license
        // info is returned, the evaluator is given null.
        if (LicenseEvaluator.IsLicensingEnabled()) {
          try {
            var info = LicenseManager.Validate(typeof(LayoutGraph), this);
            if (info != null) {
              evaluation = LicenseEvaluator.Evaluate(info.ToString());
              // The license info is disposed as soon as its string form has been evaluated. The
              // rest of the constructor does not need it.
              info.Dispose();
            } else {
              evaluation = LicenseEvaluator.Evaluate(null);
            }
          }
          catch (LicenseException) {
            evaluation = LicenseEvaluator.Evaluate(null);
          }
        } else {
          evaluation = LicenseEvaluator.Evaluate(null);
        }
                
        hasEnterpriseEdition = evaluation.GetEdition() == LicenseEvaluator.Edition.Enterprise;
      }
      catch (LicenseException) {
      }
            
      // This setting is shared through LayoutGraphContext.Licensing, not stored per graph, so each
      // new graph overwrites the result left by the previous one.
      LayoutGraphContext.Licensing.HasEnterpriseEdition = hasEnterpriseEdition;
      nodeList = new LayoutNodePairList<Node>();
      edgeList = new LayoutNodePairList<Edge>();
      nodeMaps = new LayoutGraphMapFactory<Node>(3, 5);
      edgeMaps = new LayoutGraphMapFactory<Edge>(3, 5);
      nodesChanged = false;
      edgesChanged = false;
      structureOnly = isStructureOnlyGraph;
      // The context is created last because it receives this graph, which by then has its lists
      // and map managers set up.
      Context = new LayoutGraphContext(this);
    }
        
    internal bool IsStructureOnlyGraph
    {
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Maintain semantic API completeness.")]
      get {
        return structureOnly;
      }
    }

    /// <summary>
    /// Provides access to the {@link LayoutGraphContext}.
    /// </summary>
    [NotNull]
    public LayoutGraphContext Context
    {
      get { return this.context; }
      internal set { this.context = value; }
    }

    /// <summary>
    /// Creates a new node in this <see cref="LayoutGraph"/> instance.
    /// </summary>
    /// <param name="parent">Node to be set as the parent of the new node.</param>
    /// <param name="layout">the layout of the new node.</param>
    /// <returns>The newly created node.</returns>
    [NotNull]
    [ContractVerification(true)]
    public Node CreateNode([CanBeNull]Node parent = null, [CanBeNull]RectD? layout = null)
    {
      // The finite check runs before the node is created, so an invalid layout leaves the graph
      // unchanged.
      if (layout != null) {
        if (!layout.Value.IsFinite()) {
          throw new ArgumentException("The layout must not contain a NaN or infinite value.", "layout");
        }
      }

      // The node is given the current number of node data maps, so it is created with room for
      // every map that already exists.
      var result = new Node(this, this.nodeMaps.Capacity);
      this.nodeList.Append(result);
      if (layout != null) {
        result.Layout.Bounds = layout.Value;
      }
      // Dropping the grouping model makes the next Grouping access rebuild it, so the new node is
      // known to it. This happens before SetParent, which reads Grouping.
      this.grouping = null;

      // With no parent the node stays at the top level.
      if (parent != null) {
        SetParent(result, parent);
      }
      return result;
    }

    /// <summary>
    /// Creates a new group node in this <see cref="LayoutGraph"/> instance.
    /// </summary>
    /// <param name="parent">Node to be set as the parent of the new node.</param>
    /// <param name="layout">the layout of the new node.</param>
    /// <returns>The newly created node.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    [NotNull]
    public Node CreateGroupNode([CanBeNull]Node parent = null, [CanBeNull]RectD? layout = null)
    {
      var result = CreateNode(parent, layout);
      // Creation and marking are two steps, so a layout or parent error in CreateNode happens
      // before any group flag is set.
      SetIsGroupNode(result, true);
      return result;
    }

    /// <summary>
    /// Creates a new node in this <see cref="LayoutGraph"/> instance.
    /// </summary>
    /// <param name="layout">The final layout of the new node.</param>
    /// <returns>The newly created node.</returns>
    [NotNull]
    public Node CreateNode([NotNull]RectD layout)
    {
      return CreateNode(null, layout);
    }

    // shortcut method for obtaining a new node in the graph with the specified size
    [ContractVerification(false)]
    [NotNull]
    internal Node CreateNode(double width, double height)
    {
      // The layout is null here, so the node starts with default bounds and only its size is set.
      var newNode = CreateNode();
      newNode.Layout.Width = width;
      newNode.Layout.Height = height;
      return newNode;
    }

    /// <summary>
    /// Creates a new edge in this <see cref="LayoutGraph"/> instance.
    /// </summary>
    /// <remarks>
    ///   <p>
    ///     This method offers more control over the insertion position of the edge between
    ///     other edges that already exist at the edge's source and target.
    ///     Specifically, the relative insertion position of the edge can be specified
    ///     with respect to another edge ({@code sourceReference}) that emanates at the
    ///     same node.
    ///   </p>
    /// </remarks>
    /// <param name="source">The source node of the edge.</param>
    /// <param name="target">The target node of the edge.</param>
    /// <param name="sourceReference">An edge already in the graph, connected to the given source, around which the new edge is to be inserted.</param>
    /// <param name="sourceInsertion">Whether the new edge is to be inserted before or after the <em>sourceReference</em> edge.</param>
    /// <param name="targetReference">An edge already in the graph, connected to the given target, around which the new edge is to be inserted.</param>
    /// <param name="targetInsertion">Whether the new edge is to be inserted before or after the <em>targetReference</em> edge.</param>
    /// <returns>The newly created edge.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    [ContractVerification(true)]
    [NotNull]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#")]
    public Edge CreateEdge([NotNull]Node source, [NotNull]Node target, [CanBeNull]Edge sourceReference=null, RelativePosition sourceInsertion=RelativePosition.After, [CanBeNull]Edge targetReference=null, RelativePosition targetInsertion=RelativePosition.After)
    {
      // Graph membership is checked before the references are checked, so an edge between foreign
      // nodes fails on the node argument.
      if(source.Graph != this) {
        throw new ArgumentException("Source node must be part of this graph.", "source");
      }
      if(target.Graph != this) {
        throw new ArgumentException("Target node must be part of this graph.", "target");
      }
      // A reference edge has to share the relevant endpoint, because the new edge is inserted into
      // that endpoint's out or in list next to it.
      if(sourceReference != null && sourceReference.Source != source) {
        throw new ArgumentException("Source node must also be the source of source reference edge.", "sourceReference");
      }
      if(targetReference != null && targetReference.Target != target) {
        throw new ArgumentException("Target node must also be the target of target reference edge.", "targetReference");
      }
      // The edge is given the current number of edge data maps, so existing edge maps have a slot
      // for it.
      var newEdge = new Edge(this, this.edgeMaps.Capacity, source, target);
      // The edge goes into the graph-wide edge list first and is then linked into the source's
      // out-edges and the target's in-edges.
      edgeList.Append(newEdge);
      Call_addToSourceAndTarget(newEdge, newEdge.Source, sourceReference, newEdge.Target, targetReference, sourceInsertion, targetInsertion);
      return newEdge;
    }


    /// <summary>
    /// Set the parent node for the given node.
    /// </summary>
    /// <param name="node">The node to set the parent for.</param>
    /// <param name="parent">The node to be set as the parent of the specified node.</param>
    /// <exception cref="ArgumentException">is thrown if <em>node</em> or <em>parent</em> is not in this graph.</exception>
    public void SetParent([NotNull]Node node, [CanBeNull]Node parent)
    {
      if(!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      if(parent != null && !Contains(parent)) {
        throw new ArgumentException("Node is not in this graph.", "parent");
      }
      // Assigning a child promotes the parent to a group node automatically, so callers need not
      // call SetIsGroupNode first.
      if(parent != null && !IsGroupNode(parent)) {
        SetIsGroupNode(parent, true);
      }
      Grouping.SetParent(node, parent);
    }

    /// <summary>
    /// Gets the internal grouping model, automatically creating it if necessary.
    /// Note that the grouping model must be lazily initialized, as it should not
    /// needlessly persist a possibly large cache for simple edge-only models.
    /// </summary>
    private LayoutGraphGrouping Grouping
    {
      get
      {
        // The grouping model is built lazily and rebuilt when it is null or disposed. Code that
        // sets grouping to null forces a fresh one on the next access.
        if (grouping == null || grouping.IsOutdated) {
          grouping = new LayoutGraphGrouping(this, false);
        }
        return grouping;
      }
    }

    /// <summary>
    /// Gets the node that is assigned as a parent to the given node.
    /// </summary>
    /// <param name="node">The node to retrieve the parent for.</param>
    /// <returns>The node that is assigned as a parent to the given node or {@code null} if
    /// the node does not have a parent.</returns>
    /// <exception cref="ArgumentException">if the node is not in this grouping model.</exception>
    [CanBeNull]
    public Node GetParent([NotNull]Node node)
    {
      if (!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      var parent = Grouping.GetParent(node);
      // The grouping model can still name a parent that has been removed from the graph. Such a
      // parent is reported as null.
      return parent == null || !Contains(parent) ? null : parent;
    }

    /// <summary>
    /// Returns whether a given node is a group node.
    /// </summary>
    /// <param name="node">The node to query. If {@code node == null} then <c>true</c> will already be returned.</param>
    /// <returns>Whether the node is in the partition grouping model as a group node; <c>true</c> if <em>node</em> is <c>null</c>.</returns>
    /// <exception cref="ArgumentException">if the node is not in this grouping model.</exception>
    public bool IsGroupNode([CanBeNull]Node node)
    {
      if (node == null) {
        // Null stands for the root of the hierarchy, which is treated as a group.
        return true;
      }
      if (!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      return Grouping.IsGroupNode(node);
    }

    // returns whether a given node has nodes as its children
    internal bool Has_Children([CanBeNull]Node node)
    {
      if (node == null) {
        // For the root (null), there are children exactly when the graph has at least one node.
        return !IsEmpty;
      }
      if (!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      return Grouping.HasChildren(node);
    }


    /// <summary>
    /// Sets whether a given node is a group node.
    /// </summary>
    /// <param name="node">The node to modify.</param>
    /// <param name="isGroup">if set to <c>true</c> [is group].</param>
    /// <exception cref="ArgumentException">if the node is not in this grouping model.</exception>
    /// <exception cref="InvalidOperationException">if the node has children.</exception>
    public void SetIsGroupNode([NotNull]Node node, bool isGroup)
    {
      if (!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      // A node that still has children cannot be demoted. Promoting a node is always allowed.
      if (!isGroup && Grouping.HasChildrenInternal(node, false)) {
        throw new InvalidOperationException("Cannot set the type of the node to non-group as long as it has children.");
      }
      Grouping.SetIsGroupNode(node, isGroup);
    }

    /// <summary>
    /// Gets the children of the given node.
    /// </summary>
    /// <param name="node">The node to retrieve the children for.</param>
    /// <returns>An enumerable of nodes assigned as children to the given node.</returns>
    /// <exception cref="ArgumentException">if the node is not in this grouping model.</exception>
    [NotNull]
    public ILinkedItemEnumerable<Node> GetChildren([CanBeNull]Node node)
    {
      // Null is accepted and asks for the top-level children.
      if (node != null && !Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      var children = Grouping.GetChildren(node);
      // With no children, a shared empty enumerable is returned and no list is allocated.
      if(children.Count == 0) {
        return LayoutNodePairList<Node>.Empty;
      } else {
        var yList = new YList<Node>();
        foreach (var v in children) {
          // Children removed from the graph may still be listed by the grouping model, so only
          // nodes still contained are copied into the result.
          if(Contains(v)) {
            yList.AddLast(v);
          }
        }
        return yList;
      }
    }

    /// Removes the given edge from graph.
    /// All nodes and other edges remain in the graph.
    /// @param edge the edge to be deleted from graph
    /// @see #Remove(Nodes)
    public void Remove([NotNull]Edge edge)
    {
      if(!Contains(edge)) {
        throw new ArgumentException("Edge is not in this graph.", "edge");
      }

      // The edge is unlinked from its endpoints before it leaves the edge list. Its Source and
      // Target are kept, which lets Reinsert link it again.
      Call_removeFromSourceAndTarget(edge, edge.Source, edge.Target);
      edgeList.Remove(edge);
      // A null owning graph is what makes Contains false for a removed edge and what Reinsert
      // checks for.
      edge.ownerGraph = null;
      edgesChanged = true;
    }

    /// <summary>
    /// Removes a node and all adjacent edges from graph.
    /// All other nodes and edges remain in the graph.
    /// </summary>
    /// <param name="node">the node to be deleted from graph</param>
    /// <see cref="Remove(Edge)"/>
    public void Remove([NotNull]Node node)
    {
      if(!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }

      // The loop reads FirstOutEdge again on each pass because Remove unlinks the current edge. It
      // stops when the node has no out-edges left, and a self-loop is removed here as an out-edge.
      for (var outEdges = node.firstOutEdge; outEdges != null; outEdges = node.firstOutEdge) {
        Remove(outEdges);
      }
      // In-edges are taken from the end in the same way until none remain.
      for (var inEdges = node.lastInEdge; inEdges != null; inEdges = node.lastInEdge) {
        Remove(inEdges);
      }

      // Only after all incident edges are gone is the node taken out of the node list. No edge is
      // left pointing at a detached node.
      nodeList.Remove(node);
      node.ownerGraph = null;
      // nodesChanged is set only when the removed node still has a following item.
      if (node.NextItem != null) {
        nodesChanged = true;
      }
    }
        

    /// <summary>
    /// Re-inserts a <see cref="Node"/> in this graph that was previously removed.
    /// </summary>
    /// <param name="node">The node to re-insert.</param>
    /// <exception cref="ArgumentException">If the node is already in a graph.</exception>
    public void Reinsert([NotNull]Node node)
    {
      if(node.Graph != null) {
        throw new ArgumentException("Node is already in a graph.", "node");
      }
      // The node is appended, so its index is the current node count. For example, 7 nodes give
      // index 7.
      node.rawIndex = nodeList.Count;
      node.ownerGraph = this;
      node.ClearEdgeLists();
      // Its data slots are enlarged when node maps were created while the node was out of the
      // graph.
      if (node.MapValues.Length < this.nodeMaps.Capacity) {
        this.nodeMaps.EnsureCapacity(node);
      }
      this.nodeList.Append(node);
      // The grouping model is discarded so the next access rebuilds it with the re-inserted node.
      grouping = null;
      this.nodesChanged = true;
    }

    /// <summary>
    /// Re-inserts an <see cref="Edge"/> in this graph that was previously removed.
    /// </summary>
    /// <param name="edge">The edge to re-insert.</param>
    /// <exception cref="ArgumentException">If the edge is already in a graph.</exception>
    public void Reinsert([NotNull]Edge edge)
    {
      if(edge.Graph != null) {
        throw new ArgumentException("Edge is already in a graph.", "edge");
      }
      // Both endpoints must already be back in this graph, so nodes have to be re-inserted before
      // their edges.
      if(!Contains(edge.Source)) {
        throw new ArgumentException("Source of the edge is not in this graph.", "edge");
      }
      if(!Contains(edge.Target)) {
        throw new ArgumentException("Target of the edge is not in this graph.", "edge");
      }
      // Data slots are enlarged for edge maps created while the edge was detached.
      if (edge.MapValues.Length < this.edgeMaps.Capacity) {
        this.edgeMaps.EnsureCapacity(edge);
      }
      // NextItem still refers to the edge's old successor in the list. If that edge is in this
      // graph, the edge goes back in front of it and keeps its old order. Otherwise it is
      // appended.
      if (edge.NextItem == null || ((Edge) edge.NextItem).Graph != this) {
        // no prefered insert position
        edgeList.Append(edge);
      } else {
        edgeList.Insert(edge, (Edge) edge.NextItem, RelativePosition.Before);
      }
      edge.ownerGraph = this;
      edge.ClearLinks();
      // The edge is appended at the end of its source's out-edges and its target's in-edges, not
      // at its former places there.
      Call_addToSourceAndTarget(edge, edge.Source, null, edge.Target, null, RelativePosition.After, RelativePosition.After);
      edgesChanged = true;
    }

    /// <summary>
    /// It changes the source and target node of an edge.
    /// The adjacency relation is removed from the old source and target node and updated
    /// to the newly assigned ones.
    /// @param edge the edge whose endpoints should assigned
    /// @param newSource the new source of the edge
    /// @param newTarget the new target of the edge
    /// @param sourceReference An edge already in the graph, connected to the given source,
    /// around which the new edge is to be inserted or <code>null</code> if
    /// not applicable (see also {@link #createEdge(Node,Node,Edge,boolean,Edge,boolean)})
    /// @param sourceInsertion whether edge is inserted after or before sourceReference at source node
    /// @param targetReference An edge already in the graph, connected to the given target,
    /// around which the new edge is to be inserted or <code>null</code> if
    /// not applicable (see also {@link #createEdge(Node,Node,Edge,boolean,Edge,boolean)})
    /// @param targetInsertion whether edge is inserted after or before targetReference at target node
    /// </summary>
    public void ChangeEdge([NotNull]Edge edge, [NotNull]Node newSource, [NotNull]Node newTarget, [CanBeNull]Edge sourceReference=null, RelativePosition sourceInsertion=RelativePosition.After, [CanBeNull]Edge targetReference=null, RelativePosition targetInsertion=RelativePosition.After)
    {
      if(newSource == null) {
        throw new ArgumentNullException("newSource");
      }
      if(newTarget == null) {
        throw new ArgumentNullException("newTarget");
      }
      // if edge not contained in a graph no other action needed than assigning the new source/target
      if(edge.Graph == null) {
        edge.source = newSource;
        edge.target = newTarget;
        return;
      }

      // get old source/target
      Node oldSource = edge.Source;
      Node oldTarget = edge.Target;
      // if no proper insertion position is given, just re-assign source/target
      if(sourceReference == null && targetReference == null) {
        if(oldSource != newSource) {
          oldSource.UnlinkOutEdge(edge);
          edge.source = newSource;
          newSource.AppendOutEdge(edge);
        }
        if(oldTarget != newTarget) {
          oldTarget.UnlinkInEdge(edge);
          edge.target = newTarget;
          newTarget.AppendInEdge(edge);
        }
        return;
      } else {
        // check source
        if(sourceReference != null && newSource != sourceReference.Source) {
          throw new ArgumentException("Source node of sourceReference edge must be the same as given new source node newSource");
        }
        // check target
        if(targetReference != null && newTarget != targetReference.Target) {
          throw new ArgumentException("Target node of targetReference edge must be the same as given new target node newTarget");
        }
      }

      // take into account the situation where the edge is passed as the reference
      // in this case we simply leave it where it is 
      if (edge == sourceReference) {
        sourceReference = sourceInsertion == RelativePosition.Before ? sourceReference.previous : sourceReference.next;
      }
      if (edge == targetReference) {
        targetReference = targetInsertion == RelativePosition.Before ? targetReference.previousLinked : targetReference.nextLinked;
      }

      // The edge is unlinked from its old endpoints before the new ones are set. Unlinking has to
      // use the old nodes.
      Call_removeFromSourceAndTarget(edge, oldSource, oldTarget);
      // The reference's source is the same node as newSource because of the check above, so either
      // branch gives the same node.
      edge.source = sourceReference != null ? sourceReference.Source : newSource;
      edge.target = targetReference != null ? targetReference.Target : newTarget;
      Call_addToSourceAndTarget(edge, edge.source, sourceReference, edge.target, targetReference, sourceInsertion, targetInsertion);
    }


    /// <summary>
    /// Reverses an edge so that the source becomes the target and vice versa.
    /// This method also respects the bends of the edge, i.e. they are ordered correctly after
    /// the reversion. The source and target port offsets are also inverted.
    /// </summary>
    /// <param name="edge">the edge to reverse</param>
    public void ReverseEdge([NotNull]Edge edge)
    {
      // ChangeEdge swaps the endpoints. Bend coordinates and port offsets are swapped below so the
      // route stays geometrically the same.
      ChangeEdge(edge, edge.Target, edge.Source);
      if(edge.Bends.Count > 1) {
        var first = edge.Bends.First;
        var last = edge.Bends.Last;
        // Coordinates are swapped from both ends inward, and the Bend objects stay in place. With
        // 4 bends, pairs 1↔4 and 2↔3 swap and then first.PreviousItem == last stops the loop. With
        // 5 bends, the middle bend stays unchanged once first == last.
        while (first != last && first.PreviousItem != last) {
          var h = first.X;
          var w = first.Y;
          first.X = last.X;
          first.Y = last.Y;
          last.X = h;
          last.Y = w;
          first = (Bend) first.NextItem;
          last = (Bend) last.PreviousItem;
        }
      }
      // The old source offset now belongs to the new target, because the endpoints were swapped.
      var tmp = edge.SourcePortOffset;
      edge.SourcePortOffset = edge.TargetPortOffset;
      edge.TargetPortOffset = tmp;
    }

    /// <summary>
    /// Moves the given node to the front of the node list of this graph.
    /// </summary>
    internal void Make_Subtree_Root([NotNull]Node node)
    {
      if(!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.");
      }
      // The node is unlinked and put back before the current head. This changes only the order,
      // not membership, so nodesChanged is set.
      nodeList.Remove(node);
      nodeList.Insert(node, nodeList.First, RelativePosition.Before);
      nodesChanged = true;
    }

    /// <summary>
    /// Moves the given edge to the end of the edge list of this graph.
    /// </summary>
    internal void Make_Subtree_Root([NotNull]Edge e)
    {
      if(!Contains(e)) {
        throw new ArgumentException("Edge is not in this graph.");
      }
      // The edge is unlinked and appended, which moves it to the end of the edge list.
      edgeList.Remove(e);
      edgeList.Append(e);
      edgesChanged = true;
    }
        
    /// <summary>
    /// Returns whether this graph contains no nodes.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        return this.nodeList.Count <= 0;
      }
    }

    /// <summary>
    /// Removes all nodes and edges from this graph.
    /// </summary>
    public void Clear()
    {
      // Each Remove also removes the incident edges, so emptying the node list empties the edge
      // list too.
      while (this.nodeList.Count > 0) {
        Remove(this.nodeList.First);
      }
    }

    /// <summary>
    /// Gets whether the given node is contained in this graph.
    /// </summary>
    public bool Contains([NotNull]Node node)
    {
      // Membership is reference equality with the owning graph. A removed item has null there, so
      // it is never contained in any graph.
      return ReferenceEquals(node.ownerGraph, this);
    }

    /// <summary>
    /// Gets whether the given edge is contained in this graph.
    /// </summary>
    public bool Contains([NotNull]Edge edge)
    {
      return ReferenceEquals(edge.ownerGraph, this);
    }

    /// <summary>
    /// Gets whether the given node label is contained in this graph.
    /// </summary>
    public bool Contains([NotNull]NodeLabel label)
    {
      // A label with no owner yields null and is never contained.
      return ReferenceEquals(label.Owner?.ownerGraph, this);
    }

    /// <summary>
    /// Gets whether the given edge label is contained in this graph.
    /// </summary>
    public bool Contains([NotNull]EdgeLabel label)
    {
      return ReferenceEquals(label.Owner?.ownerGraph, this);
    }

    /// <summary>
    /// Gets whether the given edge bend is contained in this graph.
    /// </summary>
    public bool Contains([NotNull]Bend bend)
    {
      return ReferenceEquals(bend.Owner?.ownerGraph, this);
    }

    /// Tests whether two nodes are connected by an edge.
    /// @param node1 first node
    /// @param node2 second node
    /// @param directed selects which of the two edge lookups is used
    /// @return true if an edge was found, false otherwise
    internal bool IsConnected([NotNull]Node node1, [NotNull]Node node2, bool directed=true)
    {
      if(!Contains(node1)) {
        throw new ArgumentException("Node is not in this graph.", "node1");
      }
      if(!Contains(node2)) {
        throw new ArgumentException("Node is not in this graph.", "node2");
      }
      // The directed form uses GetEdgeTo and the undirected form uses Call_getEdgeTo on the same
      // node1.
      return directed ? node1.GetEdgeTo(node2) != null : node1.GetConnectingEdge(node2) != null;
    }

    /// Returns all edges between two nodes.
    /// @param source the source node
    /// @param target the target node
    /// @param directed whether only the out-edges of source are considered
    /// @return a list of edges between source and target
    [NotNull]
    public IEnumerable<Edge> GetEdgesBetween([NotNull]Node source, [NotNull]Node target, bool directed = true) 
    {
      return _getEdgesBetween(source, target, directed);
    }

    internal List<Edge> _getEdgesBetween([NotNull]Node source, [NotNull]Node target, bool directed=true)
    {
      if(!Contains(source)) {
        throw new ArgumentException("Node is not in this graph.", "source");
      }
      if(!Contains(target)) {
        throw new ArgumentException("Node is not in this graph.", "target");
      }
      var result = new List<Edge>();
      // Undirected mode scans all incident edges of source. Opposite then accepts an edge in
      // either direction.
      var edgesList = directed ? source.OutEdges : source.Edges;
      foreach (var edge in edgesList)
      {
        if (ReferenceEquals(edge.Opposite(source), target))
        {
          result.Add(edge);
        }
      }
      return result;
    }

    // returns an array of all nodes
    // the user of this method will ensure that graph changes are adressed accordingly
    [NotNull]
    internal Node[] Collect_All_Nodes()
    {
      // Taking a snapshot clears nodesChanged. The caller is responsible for noticing later
      // changes.
      var result = LayoutNodeListExtensions.ToArray(nodeList, new Node[this.nodeList.Count]);
      nodesChanged = false;
      return result;
    }

    [NotNull]
    internal Edge[] Collect_All_Edges()
    {
      // As with nodes, the snapshot clears edgesChanged.
      var result = LayoutNodeListExtensions.ToArray(edgeList, new Edge[edgeList.Count]);
      edgesChanged = false;
      return result;
    }

    // returns a cursor for the nodes
    // the user of this method will guarantee that the graph's topology remains unchanged
    [NotNull]
    internal ICursor<Node> Create_Node_Cursor()
    {
      // The cursor walks the live list, so the topology must not change while it is in use.
      return new LayoutNodePairListCursor<Node>(this.nodeList);
    }

    // returns a cursor for the edges
    // the user of this method will guarantee that the graph's topology remains unchanged
    [NotNull]
    internal ICursor<Edge> Create_Edge_Cursor()
    {
      return new LayoutNodePairListCursor<Edge>(edgeList);
    }

    /// <summary>
    /// Sorts the {@link #getEdges edges} of this graph with respect to the given
    /// {@link Comparer Comparer}.
    /// </summary>
    /// <param name="comparison">the comparer to be used for the sorting.</param>
    public void SortEdges([NotNull]Comparison<Edge> comparison)
    {
      LayoutNodeListExtensions.Sort(edgeList, comparison);
      // Sorting rebuilds the order itself, so the changed flag is cleared afterwards.
      this.edgesChanged = false;
    }

    /// <summary>
    /// Sorts the {@link #getNodes nodes} of this graph with respect to the given
    /// {@link Comparer Comparer}.
    /// </summary>
    /// <param name="comparison">the comparer to be used for the sorting.</param>
    public void SortNodes([NotNull] Comparison<Node> comparison)
    {
      LayoutNodeListExtensions.Sort(nodeList, comparison);
      this.nodesChanged = false;
    }

    /// <summary>
    /// Sorts the <see cref="Edges"/> of each <see cref="Node"/> of this
    /// <see cref="LayoutGraph"/> with respect to the given {@link Comparer}s.
    /// If <b>inEdgeComparer</b> or <b>outEdgeComparer</b> is null, the
    /// corresponding edges will not be sorted.
    /// </summary>
    /// <param name="inEdgeComparison">the comparison for the in-edges (can be null)</param>
    /// <param name="outEdgeComparison">the comparison for the out-edges (can be null)</param>
    public void SortEdges([CanBeNull]Comparison<Edge> inEdgeComparison, [CanBeNull]Comparison<Edge> outEdgeComparison)
    {
      if(inEdgeComparison == null && outEdgeComparison == null) {
        return;
      }
      // One buffer sized to the edge count is shared by every node, because no single node's
      // in-edge or out-edge list can be longer than |E|.
      var tempBuffer = new Edge[Edges.Count];
      PerformSortEdges(inEdgeComparison, outEdgeComparison, tempBuffer);
    }

    internal void PerformSortEdges([CanBeNull]Comparison<Edge> inEdgeComparison
      ,[CanBeNull]Comparison<Edge> outEdgeComparison, Edge[] tempBuffer)
    {
      // Callers pass at least one comparison. When the out-edge comparison is null, the in-edge
      // comparison is used.
      if(inEdgeComparison != null && outEdgeComparison != null) {
        for(var node = this.nodeList.First; node != null; node = (Node) node.NextItem) {
          node.SortInEdgeList(inEdgeComparison, tempBuffer);
          node.SortOutEdgeList(outEdgeComparison, tempBuffer);
        }
      } else if(outEdgeComparison == null) {
        for(var node = this.nodeList.First; node != null; node = (Node) node.NextItem) {
          node.SortInEdgeList(inEdgeComparison, tempBuffer);
        }
      } else {
        for(var node = this.nodeList.First; node != null; node = (Node) node.NextItem) {
          node.SortOutEdgeList(outEdgeComparison, tempBuffer);
        }
      }
    }

    /// <summary>
    /// Adds a bend {@code (x,y)} to an edge and adjusts the old adjacencies.
    /// </summary>
    /// <param name="edge">the edge the bend belongs to</param>
    /// <param name="x">the x coordinate of the bend</param>
    /// <param name="y">the y coordinate of the bend</param>
    /// <param name="reference">another bend connected to {@code e}, around which the new bend is to be inserted or {@code null} if not applicable (see also {@link #createEdge(Node,Node,Edge,boolean,Edge,boolean)})</param>
    /// <param name="insertion">whether the bend is to be inserted before or after the {@code reference} bend</param>
    /// <returns>The newly created bend.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "1#")]
    [NotNull]
    public Bend AddBend([NotNull]Edge edge, double x, double y, [CanBeNull]Bend reference = null, RelativePosition insertion = RelativePosition.After)
    {
      if(!Contains(edge)) {
        throw new ArgumentException("Edge is not in this graph.", "edge");
      }
      // Only NaN is rejected here. Infinite coordinates pass this check.
      if(Double.IsNaN(x)) {
        throw new ArgumentException("The coordinate must not contain a NaN value.", "x");
      }
      if(Double.IsNaN(y)) {
        throw new ArgumentException("The coordinate must not contain a NaN value.", "y");
      }
      
      return edge.AddBend(x, y, reference, insertion);
    }

    /// <summary>
    /// Removes a bend from the graph.
    /// </summary>
    /// <param name="bend">the bend to be removed</param>
    public void Remove([NotNull]Bend bend)
    {
      // Only checks that the bend's owner belongs to some graph, then removes the bend through
      // that owner.
      if (bend.Owner?.ownerGraph == null) {
        throw new ArgumentException("Bend is not in this graph.", "bend");
      }
      bend.Owner.RemoveBend(bend);
    }


    /// Gets all {@link NodeLabel labels} of the nodes in this graph.
    /// @return a {@link Iterator} over all labels of this Graph's nodes
    [NotNull]
    public IEnumerable<NodeLabel> NodeLabels
    {
      get { return Nodes.SelectMany(node => node.Labels); }
    }

    /// <summary>
    /// Adds a new label of the specified size to the specified node.
    /// </summary>
    /// <param name="node">the node the label is to be added to</param>
    /// <param name="width">the width of the new label</param>
    /// <param name="height">the height of the new label</param>
    /// <returns>the newly created node label</returns>
    [NotNull]
    public NodeLabel AddLabel([NotNull]Node node, double width, double height)
    {
      if(!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      // Only NaN is rejected. Unlike the oriented-rectangle overload, infinite sizes are not
      // checked.
      if (double.IsNaN(width)) {
        throw new ArgumentException("The size must not contain a NaN value.", "width");
      }
      if (double.IsNaN(height)) {
        throw new ArgumentException("The size must not contain a NaN value.", "height");
      }
      return node.AddLabel(width, height);
    }

    /// <summary>
    /// Adds a new label of the specified oriented rectangle to the specified node.
    /// </summary>
    /// <param name="node">the node the label is to be added to</param>
    /// <param name="layout">the layout/size of the new label</param>
    /// <returns>the newly created node label</returns>
    [NotNull]
    public NodeLabel AddLabel([NotNull]Node node, [NotNull]IOrientedRectangle layout)
    {
      if (!Contains(node)) {
        throw new ArgumentException("Node is not in this graph.", "node");
      }
      if (!layout.IsFinite()) {
        throw new ArgumentException("The layout must not contain a NaN or infinite value.", "layout");
      }
      return node.AddLabel(layout);
    }


    /// Removes a label from the graph.
    /// @param label the label to be removed
    public void Remove([NotNull]NodeLabel label)
    {
      if(!Contains(label)) {
        throw new ArgumentException("Label is not in this graph.", "label");
      }
      label.Owner.RemoveLabel(label);
    }


    /// Gets all {@link EdgeLabel labels} of the edges in this graph.
    /// @return a {@link Iterator} over all labels of this Graph's edges
    [NotNull]
    public IEnumerable<EdgeLabel> EdgeLabels
    {
      get { return Edges.SelectMany(edge => edge.Labels); }
    }

    /// <summary>
    /// Adds a new label of the specified size to the specified edge.
    /// </summary>
    /// <param name="edge">The edge the label is to be added to.</param>
    /// <param name="width">The width of the new label.</param>
    /// <param name="height">The height of the new label.</param>
    /// <returns>the newly created edge label</returns>
    [NotNull]
    public EdgeLabel AddLabel([NotNull]Edge edge, double width, double height)
    {
      if(!Contains(edge)) {
        throw new ArgumentException("Edge is not in this graph.", "edge");
      }
      if (double.IsNaN(width)) {
        throw new ArgumentException("The size must not contain a NaN value.", "width");
      }
      if (double.IsNaN(height)) {
        throw new ArgumentException("The size must not contain a NaN value.", "height");
      }
      return edge.AddLabel(width, height);
    }

    /// <summary>
    /// Adds a new label of the specified layout to the specified edge.
    /// </summary>
    /// <param name="edge">The edge the label is to be added to.</param>
    /// <param name="layout">The layout/size of the new label.</param>
    /// <returns>The newly created edge label.</returns>
    [NotNull]
    public EdgeLabel AddLabel([NotNull]Edge edge, [NotNull]IOrientedRectangle layout)
    {
      if (!Contains(edge)) {
        throw new ArgumentException("Edge is not in this graph.", "edge");
      }
      if (!layout.IsFinite()) {
        throw new ArgumentException("The layout must not contain a NaN or infinite value.", "layout");
      }
      return edge.AddLabel(layout);
    }


    /// Removes a label from the graph.
    /// @param label the label to be removed
    public void Remove([NotNull]EdgeLabel label)
    {
      if(!Contains(label)) {
        throw new ArgumentException("Label is not in this graph.", "label");
      }
      label.Owner.RemoveLabel(label);
    }
        
    /// <summary>
    /// returns an <code>IMapper</code> that allows the association of a value
    /// with every node in this graph. Initially all values will be <code>null</code>.
    /// Typically, users don't need to deal with this method. It is for internal purposes.
    /// @return an instance of <code>IMapper</code>
    /// </summary>
    [NotNull]
    public IMapper<Node, TValue> CreateNodeDataMap<TValue>()
    {
      // The map is generated over the current node list. Nodes added later get a slot through the
      // slot count passed on creation and through EnsureCapacity on reinsertion.
      return nodeMaps.CreateMap<TValue>(this.nodeList);
    }

    /// <summary>
    /// returns an <code>IMapper</code> that allow the association of a value
    /// with every edge of the graph. Initially all values will be <code>null</code>.
    /// Typically, users don't need to deal with this method. It is for internal purposes.
    /// @return an instance of <code>IMapper</code>
    /// </summary>
    [NotNull]
    public IMapper<Edge, TValue> CreateEdgeDataMap<TValue>()
    {
      return edgeMaps.CreateMap<TValue>(edgeList);
    }
        
    /// <summary>
    /// Deallocates a data map that was created by the
    /// <see cref="CreateNodeDataMap{T}"/> method.
    /// This method can be called to reclaim the mapper previously constructed
    /// with {@link #createNodeDataMap()}.
    /// </summary>
    /// <param name="map">The map previously created by <see cref="CreateNodeDataMap{T}"/>.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public void DisposeDataMap<TValue>([CanBeNull]IMapper<Node, TValue> map)
    {
      // Returns the map to the manager so its slot can be reclaimed. Null is passed through
      // without a check here.
      this.nodeMaps.DisposeMap<TValue>(map, this.nodeList);
    }

    /// <summary>
    /// Deallocates a data map that was created by the
    /// <see cref="CreateEdgeDataMap{T}"/> method.
    /// This method can be called to reclaim the mapper previously constructed
    /// with {@link #createEdgeDataMap()}.
    /// </summary>
    /// <param name="map">The map previously created by <see cref="CreateEdgeDataMap{T}"/>.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public void DisposeDataMap<TValue>([CanBeNull]IMapper<Edge, TValue> map)
    {
      this.edgeMaps.DisposeMap<TValue>(map, edgeList);
    }


    [NotNull]
    internal object[] NodeMapKeys
    {
      get
      {
        return this.nodeMaps.GetMaps();
      }
    }

    [NotNull]
    internal object[] EdgeMapKeys
    {
      get
      {
        return this.edgeMaps.GetMaps();
      }
    }

    /// <summary>
    /// The out-edge list of the source is updated before the in-edge list of the target. Each list
    /// uses its own reference edge and relative position.
    /// </summary>
    static void Call_addToSourceAndTarget([NotNull]Edge edge, [NotNull]Node source, [CanBeNull]Edge sourceRef, [NotNull]Node target, [CanBeNull]Edge targetRef, RelativePosition sourceInsert, RelativePosition targetInsert)
    {
      source.InsertOutEdge(edge, sourceRef, sourceInsert);
      target.InsertInEdge(edge, targetRef, targetInsert);
    }

    static void Call_removeFromSourceAndTarget([NotNull]Edge edge, [NotNull]Node source, [NotNull]Node target)
    {
      source.UnlinkOutEdge(edge);
      target.UnlinkInEdge(edge);
    }

    /// <summary>
    /// Each list is reset only when its flag shows an unsynchronized change.
    /// </summary>
    internal void Call_resetChanges()
    {
      if (nodesChanged) {
        Perform_Reset_Node_Changes();
      }
      if (edgesChanged) {
        Perform_Reset_Edge_Changes();
      }
    }

    internal void Perform_Reset_Node_Changes()
    {
      // Resetting the collector clears the flag, so repeated calls do no extra work.
      LayoutNodeListExtensions.UpdateIndices(nodeList);
      nodesChanged = false;
    }
    internal void Perform_Reset_Edge_Changes()
    {
      LayoutNodeListExtensions.UpdateIndices(edgeList);
      this.edgesChanged = false;
    }

    /// <summary>
    /// Returns a string representation of <c>this</c> instance.
    /// </summary>
    /// <returns>A string that represents this instance.</returns>
    [NotNull]
    public override string ToString()
    {
      // The capacity is a size estimate: 128 plus 4 per node and per edge. For example, 10 nodes
      // and 5 edges give 128 + 40 + 20 = 188.
      var result =  new System.Text.StringBuilder(128 + 4 * Nodes.Count + 4 * Edges.Count);
      result.Append("nodes #").Append(Nodes.Count).Append(" [");
      result.Append(string.Join(", ", Nodes.Select(n => n.ToString())));
      result.Append("]\nedges #").Append(Edges.Count).Append(" [");
      result.Append(string.Join(", ", Edges.Select(n => n.ToString())));
      result.Append(']');

      return result.ToString();
    }

    /// <summary>
    /// Gets the <see cref="zaldaNia.Layout.Graph.Node"/>s of this Graph.
    /// </summary>
    [NotNull]
    public ILinkedItemEnumerable<Node> Nodes
    {
      get { return nodeList; } 
    }

    /// <summary>
    /// Gets the <see cref="zaldaNia.Layout.Graph.Edge"/>s of this Graph.
    /// </summary>
    [NotNull]
    public ILinkedItemEnumerable<Edge> Edges
    {
      get { return edgeList; }
    }

    /// <summary>
    /// Gets all bends of all edges
    /// </summary>
    [NotNull]
    public IEnumerable<Bend> Bends
    {
      get { return Edges.SelectMany(edge => edge.Bends); }
    }

    /// <summary>
    /// Creates a graph that only contains structure information. No constructor
    /// validation of geometry objects will be performed.
    /// </summary>
    [NotNull]
    public static LayoutGraph CreateStructureGraph()
    {
      // A structure-only graph skips geometry validation, as the summary above says.
      return new LayoutGraph(true);
    }

    /// <summary>
    /// Creates a copy of the (optionally specified) subgraph of the given graph.
    /// </summary>
    [NotNull]
    public static LayoutGraph CreateCopy([NotNull]LayoutGraph graph, [CanBeNull]IEnumerable<Node> subNodes=null, [CanBeNull]IEnumerable<Edge> subEdges=null, bool structureGraph=false)
    {
      // A copy of a structure-only graph is always structure-only. The flag can only turn this
      // mode on.
      var structureOnly = structureGraph  || graph.IsStructureOnlyGraph;
      var copyData = new LayoutGraphCopyData(graph, new LayoutGraph(structureOnly), subNodes, subEdges);
      return copyData.CopiedGraph;
    }

    /// <summary>
    /// Gets the bounds of the given nodes and/or edges including or excluding the label bounds.
    /// </summary>
    /// <param name="nodes">The nodes.</param>
    /// <param name="edges">The edges.</param>
    /// <param name="includeNodeLabels">if set to <c>true</c> the {@link NodeLabel node label} {@link NodeLabel#getBox bounds} will be included in the
    /// result.</param>
    /// <param name="includeEdgeLabels">if set to <c>true</c> the {@link EdgeLabel edge label} {@link EdgeLabel#getBox bounds} will be included in the
    /// result.</param>
    /// <param name="includeMargins">if set to <c>true</c> the {@link Node#getMargins node and node label margins} will be included in the
    /// result.</param>
    /// <returns>The minimal bounds to include all the node and edge {@link Node#getBox bounds} and optionally the node/edge label bounds</returns>
    public RectD GetBounds([CanBeNull]IEnumerable<Node> nodes = null, [CanBeNull]IEnumerable<Edge> edges = null,
                          bool includeNodeLabels = false, bool includeEdgeLabels = false,
                          bool includeMargins = false)
    {
      // A null argument means all nodes or all edges of this graph. An empty collection means
      // none.
      return LayoutGraphUtilities.GetBounds(this, nodes ?? nodeList, edges ?? edgeList, includeNodeLabels, includeEdgeLabels, includeMargins);
    }

    /// <summary>
    /// Checks the abort conditions of the layout running on this graph; throws when the run was
    /// cancelled or its cancel time has passed.
    /// </summary>
    internal void MXLr() => Context.LayoutAbortController.checkAbortTime();
  }
}
