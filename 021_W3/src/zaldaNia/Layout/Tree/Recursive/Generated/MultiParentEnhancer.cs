/*
 * Lets the tree layout handle nodes that share parents. The parents of a node with several
 * incoming edges form a group; the first parent stays visible as representative and the others are
 * hidden, so the rest can be placed as a tree. GetSubtreePlacer wraps each placer: its processor
 * lays a group out in one row with bus lines before delegating, stores the combined shape, and
 * unfolds the group into absolute positions and bends afterwards. All nested classes share the
 * hider, group maps and translations. RestoreMultiParentNodes unhides everything and removes any
 * virtual root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using SubtreeShape = zaldaNia.Layout.Tree.TreeLayout.SubtreeShape;

using static zaldaNia.Analysis.LayoutGraphAlgorithms;

namespace zaldaNia.Layout.Tree.Recursive.Generated
{
  /// <summary>
  /// Implementation of multi-parent merge capabilities for the tree layout.
  /// </summary>
  internal sealed class MultiParentEnhancer
  {
    /// <summary>
    /// Maps each group's representative to the list of every parent in that group, representative
    /// included. Only the keys of this map are treated as group roots by the placer and its
    /// processor.
    /// </summary>
    readonly IDictionary<Node, YList<Node>> multiParentSubtrees;
    /// <summary>
    /// Holds every parent of every collected group, not only the representatives; IsMultiParentNode
    /// tests membership here.
    /// </summary>
    readonly ISet<Node> multiParentReps;
    /// <summary>
    /// One hider for the whole layout. The nested classes unhide a group for a moment and hide it
    /// again, so each temporary unhide is paired with a re-hide that leaves the group key visible.
    /// </summary>
    readonly LayoutGraphHider hider;

    /// <summary>
    /// Combined row-and-bus shape of each group, keyed by its representative. PreProcess fills it
    /// and WrappedSubtreePlacer.PlaceSubtree uses it instead of the node's own shape.
    /// </summary>
    readonly IDictionary<Node, SubtreeShape> multiParentSubtreeShapes;

    /// <summary>
    /// Holds the virtual root most recently created by FindMultiParentNodes;
    /// RestoreMultiParentNodes removes it from the graph.
    /// </summary>
    Node virtualRoot;
    /// <summary>
    /// Set to true for each node enumerated during collection. A node added later has no entry and
    /// reads as false, because a missing key reads as the default value here. GetRepOrThis uses
    /// this to recognise nodes such as the virtual root.
    /// </summary>
    readonly IDictionary<Node, bool> notHidden;
    // Remembers the translation that is applied to each hidden multi-parent subtree.
    readonly IDictionary<Node, PointD> hiddenSubtreeTranslation;

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiParentEnhancer"/> class.
    /// </summary>
    /// <param name="graph">The graph.</param>
    public MultiParentEnhancer(LayoutGraph graph)
    {
      this.multiParentSubtrees = new YDictionary<Node, YList<Node>>();
      this.multiParentReps = new HashSet<Node>();
      this.multiParentSubtreeShapes = new YDictionary<Node, SubtreeShape>();
      this.notHidden = new YDictionary<Node, bool>();
      // The hider is bound to this graph. FindMultiParentNodes hides through it, so it must exist
      // before that call at the end of the constructor.
      this.hider = new LayoutGraphHider(graph);
      this.virtualRoot = null;

      this.hiddenSubtreeTranslation = new YDictionary<Node, PointD>();

      // Collection runs at construction. The instance is returned with the non-representative
      // parents already hidden and a virtual root possibly added.
      FindMultiParentNodes(graph);
    }

    /// <summary>
    /// Exposes the hider's hidden nodes.
    /// </summary>
    internal IEnumerable<Node> HiddenNodes()
    {
      return hider.HiddenNodes;
    }

    internal IEnumerable<Edge> HiddenEdges()
    {
      return hider.HiddenEdges;
    }

    /// <summary>
    /// Returns the descriptor registered for the node under the tree layout's data key. A new
    /// default descriptor is returned when the node has no graph, no mapper is registered, or the
    /// mapper holds null for the node.
    /// </summary>
    internal static MultiParentDescriptor GetMultiParentDescriptor(Node node)
    {
      if (node.Graph != null)
      {
        IMapper<Node, MultiParentDescriptor> descriptors = node.Graph.Context.GetItemData<MultiParentDescriptor>(TreeLayout.MultiParentDescriptorDataKey);
        if (descriptors != null && descriptors[node] != null)
        {
          return descriptors[node];
        }
      }

      return new MultiParentDescriptor();
    }

    /// <summary>
    /// Collects the multi-parent structures of the graph and hides all parents except the representatives.
    /// </summary>
    public void FindMultiParentNodes(LayoutGraph layoutGraph)
    {
      // visited marks nodes already covered by a group so they start no group of their own.
      // multiParentRepsVisited gathers the parents to hide; hiding waits until the loop is done.
      ISet<Node> visited = new HashSet<Node>();
      YList<Node> multiParentRepsVisited = new YList<Node>();
      foreach (Node node in layoutGraph.Nodes)
      {
        // A group starts only at a node seen for the first time with more than one parent.
        // Example: node c with parents a and b, where a's edge comes first, gives group [a, b]
        // with a as representative; b is marked visited and queued for hiding.
        if (SetHelper.AddIfAbsent(visited, node) && node.InDegree > 1)
        {
          // the first parent is the representative
          Node rep = node.FirstInEdge.Source;
          // Every parent is recorded as a multi-parent node, but only parents other than the
          // representative are marked visited and queued for hiding.
          foreach (Node parent in node.Parents)
          {
            if (!ReferenceEquals(parent, rep))
            {
              visited.Add(parent);
              multiParentRepsVisited.Add(parent);
            }

            multiParentReps.Add(parent);
          }

          // The representative's children are marked visited so none of them starts a further
          // group.
          foreach (Node child in rep.Children)
          {
            visited.Add(child);
          }

          // A representative without a parent gets a new virtual root with an edge to every parent
          // of the group, which gives the group a common parent in the tree.
          if (rep.InDegree == 0)
          {
            // we need a fake root if the representative does not provide one
            virtualRoot = layoutGraph.CreateNode();
            foreach (Node parent in node.Parents)
            {
              layoutGraph.CreateEdge(virtualRoot, parent);
            }

            visited.Add(virtualRoot);
          }

          // The group is keyed by the representative, and its list holds all parents,
          // representative included.
          multiParentSubtrees[rep] = node.Parents.ToYList();
        }

        // Every enumerated node is recorded here, whether or not it belongs to a group.
        notHidden[node] = true;
      }

      // Hiding happens only after all groups are built, so every parent and child list read above
      // came from the full graph.
      hider.HideNodes(multiParentRepsVisited);
    }

    /// <summary>
    /// Checks whether the graph is a tree once its multi-parent nodes are hidden.
    /// </summary>
    internal static bool HasMultiParentNodes(LayoutGraph graph, LayoutGraphGrouping layoutGraphGrouping)
    {
      // Uses its own hider, and everything hidden here is unhidden before returning, so the graph
      // is left as it was.
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      HideMultiParentNodes(graph, hider, null, layoutGraphGrouping);
      // The result is the tree test on the reduced graph. True means the graph is a tree once the
      // duplicate nodes are hidden.
      bool isTree = IsTree(graph, false);
      hider.UnhideAll();
      return isTree;
    }

    /// <summary>
    /// Hides all but the first of the nodes that share the same parents, children and group node.
    /// </summary>
    internal static void HideMultiParentNodes(LayoutGraph layoutGraph, LayoutGraphHider hider, IMapper<Node, Node> node2MultiParentRep, LayoutGraphGrouping hierarchyToConsider = null)
    {
      // map groups nodes by key. reps keeps each key in first-seen order, so groups are processed
      // and representatives chosen in node order.
      YDictionary<GraphKeysCache, YList<Node>> map = new YDictionary<GraphKeysCache, YList<Node>>();
      List<GraphKeysCache> reps = new List<GraphKeysCache>();

      // When no hierarchy is given, a read-only grouping view of the graph supplies each node's
      // group node.
      LayoutGraphGrouping grouping = hierarchyToConsider ?? LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);

      foreach (var node in layoutGraph.Nodes)
      {
        // Nodes without edges are skipped, so they are never grouped or hidden.
        if (node.Degree > 0)
        {
          Node groupNode = grouping.GetParent(node);
          // Two nodes share a key when they have the same group node and the same parents and
          // children in any order. Example: x and y, both with parents {p, q}, child {c} and group
          // g.
          GraphKeysCache key = new GraphKeysCache(node.Parents, node.Children, groupNode);
          // A missing key reads as null, which marks the start of a new group.
          YList<Node> list = map[key];
          if (list == null)
          {
            list = new YList<Node>();
            reps.Add(key);
            map[key] = list;
          }

          list.Add(node);
        }
      }

      for (int i = 0; i < reps.Count; i++)
      {
        GraphKeysCache rep = reps[i];
        YList<Node> multiParentNodes = map[rep];
        // Groups of one node are left alone. In larger groups the first node in node order stays
        // visible.
        if (multiParentNodes.Count > 1)
        {
          Node representative = multiParentNodes.First;
          if (node2MultiParentRep != null)
          {
            // The representative maps to itself, so a caller can look up any grouped node.
            node2MultiParentRep[representative] = representative;
          }

          foreach (Node multiParentNode in multiParentNodes.Skip(1))
          {
            if (node2MultiParentRep != null)
            {
              node2MultiParentRep[multiParentNode] = representative;
            }

            // Only the duplicates are hidden; the representative keeps its edges and stands for
            // all of them.
            hider.Hide(multiParentNode);
          }
        }
      }
    }

    /// <summary>
    /// Returns the offset recorded for a group root in PreProcess, or the origin for any other
    /// node, so callers can add it unconditionally.
    /// </summary>
    internal PointD GetMultiParentRepTranslation(Node node)
    {
      if (!hiddenSubtreeTranslation.ContainsKey(node))
      {
        return PointD.Origin;
      }
      else
      {
        return this.hiddenSubtreeTranslation[node];
      }
    }

    /// <summary>
    /// Calculates the bounds of the multi-parent subtree of the given local root, optionally including node and edge labels.
    /// </summary>
    /// <remarks>
    /// The bounds of multi-parent nodes are actually dependent on their corresponding representatives position.
    /// </remarks>
    public RectD SetBounds(LayoutGraph graph, Node localRoot, Node child, SubtreeShape localRootBoundsProvider, bool nodeLabels, bool edgeLabels, ISet<Node> subtreePlaced, IMapper<Node, SubtreeShape> childBoundsProvider)
    {
      // Either mapper may be null; the matching labels are then left out of the bounds.
      IMapper<Node, LabelLayoutItem[]> nodeLabelMapper = graph.Context.GetItemData<LabelLayoutItem[]>(LabelLayoutKeys.NodeLabelLayouts);
      IMapper<Edge, LabelLayoutItem[]> edgeLabelMapper = graph.Context.GetItemData<LabelLayoutItem[]>(LabelLayoutKeys.EdgeLabelLayouts);

      // Members of localRoot's group. The result is the union of each member's box widened by its
      // margins, plus node and edge labels when requested.
      YList<Node> multiParentSubtreeNodes = multiParentSubtrees[localRoot];
      // The starting extremes are inverted so the first member sets the box. An empty list leaves
      // them as they are and gives a negative width and height.
      double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
      foreach (Node subtreeNode in multiParentSubtreeNodes)
      {
        double x, y, w, h;
        InsetsD insets;
        // The representative's position is its placed location plus the group translation. Other
        // members are stored relative to the representative, so their own coordinates are added to
        // that location and translation. Example: representative at (100, 50), translation (-20,
        // 0) and member layout (40, 0) put the member at (120, 50).
        if (ReferenceEquals(subtreeNode, localRoot))
        {
          var p = GetLocation(graph, child, localRootBoundsProvider, childBoundsProvider, subtreeNode);
          var position = GetMultiParentRepTranslation(subtreeNode);
          x = p.X + position.X;
          y = p.Y + position.Y;
        }
        else
        {
          var parentLocation = GetLocation(graph, child, localRootBoundsProvider, childBoundsProvider, localRoot);
          var translation = GetMultiParentRepTranslation(localRoot);
          x = subtreeNode.Layout.X + parentLocation.X + translation.X;
          y = subtreeNode.Layout.Y + parentLocation.Y + translation.Y;
        }

        w = subtreeNode.Layout.Width;
        h = subtreeNode.Layout.Height;
        // Margins widen the node box on each side before it is merged into the extremes.
        insets = NodeMarginSupport.GetMargins(graph, subtreeNode);
        minX = System.Math.Min(minX, x - insets.Left);
        maxX = System.Math.Max(maxX, x + w + insets.Right);
        minY = System.Math.Min(minY, y - insets.Top);
        maxY = System.Math.Max(maxY, y + h + insets.Bottom);

        if (nodeLabels && nodeLabelMapper != null)
        {
          LabelLayoutItem[] nodeLabelLayouts = nodeLabelMapper[subtreeNode];
          if (nodeLabelLayouts != null)
          {
            for (int i = 0; i < nodeLabelLayouts.Length; i++)
            {
              // Node label boxes are relative to the node's center. Example: node at x = 10 with
              // width 20 has centerX 20, so a label at bounds.X = -5 starts at 15.
              RectD bounds = nodeLabelLayouts[i].Box.Bounds;
              double centerX = x + w * 0.5;
              double centerY = y + h * 0.5;
              minX = System.Math.Min(minX, bounds.X + centerX);
              maxX = System.Math.Max(maxX, bounds.X + centerX + bounds.Width);
              minY = System.Math.Min(minY, bounds.Y + centerY);
              maxY = System.Math.Max(maxY, bounds.Y + centerY + bounds.Height);
            }
          }
        }
      }

      if (edgeLabels && edgeLabelMapper != null)
      {
        // Edge labels need the members' real edges, so the group is unhidden here and hidden again
        // at the end of this block.
        hider.UnhideNodes(multiParentSubtreeNodes, true);
        YList<Node> placeNodes = new YList<Node>();
        ISet<Node> multiParentRepsWithRedirectedEdges = new HashSet<Node>();
        YList<Edge> multiEdges = new YList<Edge>();
        IDictionary<Node, Node> multiParentToRepMap = new YDictionary<Node, Node>();
        // Collects the in-edges of every child already placed. For a child that is itself a
        // multi-parent node, its whole group is unhidden and the in-edges of the members gathered
        // so far are collected.
        foreach (Edge edge in localRoot.OutEdges)
        {
          if (subtreePlaced.Contains(edge.Target))
          {
            if (IsMultiParentNode(edge.Target))
            {
              Node rep = edge.Target;
              multiParentRepsWithRedirectedEdges.Add(rep);
              foreach (Node multiParentNode in multiParentSubtrees[rep])
              {
                placeNodes.Add(multiParentNode);
                if (!ReferenceEquals(multiParentNode, rep))
                {
                  hider.Unhide(multiParentNode, true);
                  multiParentToRepMap[multiParentNode] = rep;
                }
              }

              foreach (Node placeNode in placeNodes)
              {
                foreach (Edge inEdge in placeNode.InEdges)
                {
                  multiEdges.Add(inEdge);
                }
              }
              continue;
            }

            foreach (Edge inEdge in edge.Target.InEdges)
            {
              multiEdges.Add(inEdge);
            }
          }
        }

        foreach (Edge multiEdge in multiEdges)
        {
          // Each edge label box is offset by a location derived from the edge's target, chosen
          // below.
          LabelLayoutItem[] edgeLabelLayouts = edgeLabelMapper[multiEdge];
          if (edgeLabelLayouts != null)
          {
            for (int i = 0; i < edgeLabelLayouts.Length; i++)
            {
              RectD bounds = edgeLabelLayouts[i].Box.Bounds;
              Node target = multiEdge.Target;
              var childOffset = GetLocation(graph, child, localRootBoundsProvider, childBoundsProvider, target);
              double offsetX, offsetY;
              // There are three cases. A group representative adds its group translation. Another
              // multi-parent member also adds its representative's location and translation, since
              // it is stored relatively. Any other target uses its location alone.
              if (multiParentRepsWithRedirectedEdges.Contains(target))
              {
                var pos = GetMultiParentRepTranslation(target);
                offsetX = childOffset.X + pos.X;
                offsetY = childOffset.Y + pos.Y;
              }
              else if (IsMultiParentNode(target))
              {
                Node multiParentRep = multiParentToRepMap[target];
                var multiParentOffset = GetLocation(graph, child, localRootBoundsProvider, childBoundsProvider, multiParentRep);
                var pos = GetMultiParentRepTranslation(multiParentRep);
                offsetX = childOffset.X + multiParentOffset.X + pos.X;
                offsetY = childOffset.Y + multiParentOffset.Y + pos.Y;
              }
              else
              {
                offsetX = childOffset.X;
                offsetY = childOffset.Y;
              }

              minX = System.Math.Min(minX, bounds.X + offsetX);
              maxX = System.Math.Max(maxX, bounds.X + offsetX + bounds.Width);
              minY = System.Math.Min(minY, bounds.Y + offsetY);
              maxY = System.Math.Max(maxY, bounds.Y + offsetY + bounds.Height);
            }
          }
        }

        // Members of child groups are hidden again, except the representatives, which must stay in
        // the tree.
        if (placeNodes.Count != 0)
        {
          foreach (Node multiParentNode in placeNodes)
          {
            if (!multiParentRepsWithRedirectedEdges.Contains(multiParentNode))
            {
              hider.Hide(multiParentNode);
            }
          }
        }

        // Last, localRoot's own group is hidden again, with localRoot left visible.
        foreach (Node node in multiParentSubtreeNodes)
        {
          if (!ReferenceEquals(node, localRoot))
          {
            hider.Hide(node);
          }
        }
      }

      // Converts the extremes into x, y, width and height.
      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    private PointD GetLocation(LayoutGraph graph, Node child, SubtreeShape localRootBoundsProvider, IMapper<Node, SubtreeShape> childBoundsProvider, Node node)
    {
      // Reorders the arguments for TreePlacer.GetLocation and passes this enhancer along.
      return TreePlacer.GetLocation(node, child, graph, localRootBoundsProvider, childBoundsProvider, this);
    }

    /// <summary>
    /// Works out how the given placer orients children and wraps it in a WrappedSubtreePlacer with
    /// that placement, so group rows follow the orientation of the surrounding subtree.
    /// </summary>
    public ISubtreePlacer GetSubtreePlacer(ISubtreePlacer subtreePlacer)
    {
      SubtreePlacerBase.ChildPlacement childPlacement;

      // A SubtreePlacerBase reports its placement directly. A single-layer placer is mapped from
      // its child orientation, and an aspect-ratio placer with vertical arrangement counts as
      // rotated left. Any other placer falls back to no rotation.
      if (subtreePlacer is SubtreePlacerBase)
      {
        childPlacement = ((SubtreePlacerBase) subtreePlacer).Placement;
      }
      else if (subtreePlacer is SingleLayerSubtreePlacer)
      {
        // Example: LeftToRight maps to RotateLeftFlipY, BottomToTop to FlipY and RightToLeft to
        // RotateLeft; any other orientation reaches the default, None.
        switch (((SingleLayerSubtreePlacer) subtreePlacer).GetChildOrientation())
        {
          case ChildOrientation.LeftToRight:
            childPlacement = SubtreePlacerBase.ChildPlacement.RotateLeftFlipY;
            break;
          case ChildOrientation.BottomToTop:
            childPlacement = SubtreePlacerBase.ChildPlacement.FlipY;
            break;
          case ChildOrientation.RightToLeft:
            childPlacement = SubtreePlacerBase.ChildPlacement.RotateLeft;
            break;
          default:
            childPlacement = SubtreePlacerBase.ChildPlacement.None;
            break;
        }
      }
      else if (subtreePlacer is AspectRatioSubtreePlacer && ((AspectRatioSubtreePlacer) subtreePlacer).ChildArrangement == ChildArrangementPolicy.Vertical)
      {
        childPlacement = SubtreePlacerBase.ChildPlacement.RotateLeft;
      }
      else
      {
        childPlacement = SubtreePlacerBase.ChildPlacement.None;
      }

      return new WrappedSubtreePlacer(this, subtreePlacer, childPlacement);
    }

    /// <summary>
    /// Restores the hidden merge nodes.
    /// </summary>
    public void RestoreMultiParentNodes(LayoutGraph graph)
    {
      // Unhiding comes first, so the graph is complete again before the virtual root is removed.
      this.hider.UnhideAll();
      if (virtualRoot != null)
      {
        graph.Remove(virtualRoot);
        virtualRoot = null;
      }

      // The group maps are emptied, so any further use needs a new FindMultiParentNodes call.
      multiParentSubtrees.Clear();
      multiParentReps.Clear();
      multiParentSubtreeShapes.Clear();
      notHidden.Clear();
    }

    /// <summary>
    /// Places the representatives bus.
    /// </summary>
    internal void PlaceRepresentativesBus(SubtreeShape localRoot, ParentConnectorDirection busPosition, double busDistance, LabelHandler labelHandler, IMapper<Edge, LabelLayoutItem[]> edgeLabelMapper, IMapper<Edge, bool> labelPlacements)
    {
      // The shape's root node is the node whose parent may lead a group.
      Node multiParentRep = localRoot.GetRootNode();
      // The first parent, if there is one, is mapped through GetRepOrThis. When it is the virtual
      // root, this yields the virtual root's first child instead.
      Node representative = multiParentRep.InDegree > 0 ? GetRepOrThis(multiParentRep.FirstInEdge.Source, false) : null;
      // Runs only for a node that has a parent, is not itself a multi-parent node, and whose
      // mapped first parent is a multi-parent node. That parent's group is then temporarily shown
      // while the bus is placed.
      if (multiParentRep.InDegree > 0 && IsMultiParentNode(representative) && !IsMultiParentNode(multiParentRep))
      {
        YList<Node> nodes = multiParentSubtrees[representative];
        // The group is unhidden so the bus placer sees every member. Right after placing, all
        // members except the representative are hidden again.
        this.hider.UnhideNodes(nodes, true);

        // place bus
        BusSubtreePlacer busPlacer = new BusSubtreePlacer(multiParentRep, multiParentRep.Graph);
        busPlacer.PlaceBus(localRoot, busPosition, busDistance, labelHandler, true, edgeLabelMapper, labelPlacements);
        foreach (Node node in nodes)
        {
          if (!ReferenceEquals(node, representative))
          {
            hider.Hide(node);
          }
        }
      }
    }

    /// <summary>
    /// True for every parent of every group, not only for the representatives.
    /// </summary>
    public bool IsMultiParentNode(Node node)
    {
      return this.multiParentReps.Contains(node);
    }

    /// <summary>
    /// Returns the incoming edge of the given node that belongs to the tree.
    /// </summary>
    /// <remarks>
    /// For nodes with several incoming edges, an edge coming from a multi-parent representative is preferred.
    /// </remarks>
    /// <param name="node">The node.</param>
    /// <returns></returns>
    internal Edge GetIncomingTreeEdge(Node node)
    {
      // With no in-edges the result is null, and with one it is that edge. With more, the first
      // edge whose source is a group key wins; otherwise the first in-edge is returned.
      if (node.InDegree < 1)
      {
        return null;
      }
      else if (node.InDegree < 2)
      {
        return node.FirstInEdge;
      }
      else
      {
        foreach (Edge inEdge in node.InEdges)
        {
          if (multiParentSubtrees.ContainsKey(inEdge.Source))
          {
            return inEdge;
          }
        }

        return node.FirstInEdge;
      }
    }

    /// <summary>
    /// Test if a node has a multi-parent representative.
    /// </summary>
    /// <remarks>
    /// Checks whether the representative of the node's first parent is a multi-parent node.
    /// </remarks>
    /// <param name="node">The node.</param>
    /// <returns></returns>
    public bool HasMultiParentRep(Node node)
    {
      // The first parent is mapped through GetRepOrThis before the membership test.
      return node.InDegree > 0 && multiParentReps.Contains(GetRepOrThis(node.FirstInEdge.Source, false));
    }

    /// <summary>
    /// Returns the node that stands for the given node, or the node itself.
    /// </summary>
    /// <remarks>
    /// Only nodes that were not present when the multi-parent structures were collected are replaced.
    /// </remarks>
    /// <param name="node">The node.</param>
    /// <param name="afterPlacement">The after placement.</param>
    /// <returns></returns>
    internal Node GetRepOrThis(Node node, bool afterPlacement)
    {
      // A node recorded during collection is returned unchanged. For any other node, if its degree
      // check passes, a neighbour is returned: the target of the first out-edge when
      // afterPlacement is set, otherwise the source of the first in-edge.
      Node result = node;
      if (!notHidden[node])
      {
        if (afterPlacement)
        {
          result = node.InDegree > 0 ? node.FirstOutEdge.Target : node;
        }
        else
        {
          result = node.OutDegree > 0 ? node.FirstInEdge.Source : node;
        }
      }

      return result;
    }

    /// <summary>
    /// True when the node's first parent is a multi-parent node or when any of its children is one.
    /// </summary>
    public bool IsRepresentative(Node node)
    {
      if (node.InDegree > 0)
      {
        Node parent = node.FirstInEdge.Source;
        if (multiParentReps.Contains(parent))
        {
          return true;
        }
      }

      foreach (Node child in node.Children)
      {
        if (multiParentReps.Contains(child))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Hashable key for a node's surroundings: its group node plus its parents and children. Both
    /// lists are sorted by node index, so equal sets given in any edge order compare equal.
    /// </summary>
    internal class GraphKeysCache
    {
      private readonly SortableList<Node> parents;
      private readonly SortableList<Node> children;
      private readonly Node groupNode;

      internal GraphKeysCache(IEnumerable<Node> parents, IEnumerable<Node> children, Node groupNode)
      {
        this.groupNode = groupNode;
        this.parents = new SortableList<Node>(parents);
        // Sorting by index makes the lists independent of order. Example: parents [n7, n3] and
        // [n3, n7] both become [n3, n7].
        this.parents.Sort((node1, node2) => IntComparison.Compare(node1.Index, node2.Index));
        this.children = new SortableList<Node>(children);
        this.children.Sort((node1, node2) => IntComparison.Compare(node1.Index, node2.Index));
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj))
        {
          return true;
        }

        if (obj == null || GetType() != obj.GetType())
        {
          return false;
        }

        GraphKeysCache other = (GraphKeysCache) obj;
        // Group nodes compare with Equals, and null matches only null. After that, the sorted
        // parent lists and the sorted child lists must match element by element.
        if (groupNode != null ? !groupNode.Equals(other.groupNode) : other.groupNode != null)
        {
          return false;
        }

        if (!ListUtil.AreEqual(parents, other.parents))
        {
          return false;
        }

        if (!ListUtil.AreEqual(children, other.children))
        {
          return false;
        }

        return true;
      }

      public override int GetHashCode()
      {
        // Starts from the two list sizes and the group node, then folds in each parent and each
        // child in sorted order with factor 37. Equal keys hold equal sorted lists, so they get
        // equal hashes. Overflow wraps in the default unchecked context.
        int hash = HashCode.Combine(parents.Size(), children.Size(), groupNode);
        foreach (Node parent in parents)
        {
          hash *= 37;
          hash += parent.GetHashCode();
        }

        foreach (Node child in children)
        {
          hash *= 37;
          hash += child.GetHashCode();
        }

        return hash;
      }
    }

    /// <summary>
    /// Placer decorator created by GetSubtreePlacer. It leaves connector choice and placement to
    /// the wrapped placer, swapping in group shapes only, while its processor does the
    /// group-specific work.
    /// </summary>
    private sealed class WrappedSubtreePlacer : SubtreePlacerBase
    {
      private readonly ISubtreePlacer Wrapped;
      private readonly MultiParentEnhancer enclosingInstance;

      public WrappedSubtreePlacer(MultiParentEnhancer enclosingInstance, ISubtreePlacer wrapped, ChildPlacement childDirection) : base(childDirection)
      {
        this.enclosingInstance = enclosingInstance;
        this.Wrapped = wrapped;
      }

      public override void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
      {
        Wrapped.DetermineChildConnectors(localRoot, connectorMap);
      }

      protected override ParentConnectorDirection DetermineChildConnector(Node child)
      {
        // Throws because connector choice is delegated wholesale in DetermineChildConnectors.
        throw new System.NotSupportedException("This method should not be reached since the wrapped SubtreePlacer determines the child connector.");
      }

      [NotNull]
      public override SubtreeShape PlaceSubtree([NotNull] IMapper<Node, SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection placementDirection)
      {
        // A group root is looked up in multiParentSubtreeShapes, so the wrapped placer treats the
        // whole row of members with its buses as one node. Every other node keeps its normal
        // shape.
        IMapper<Node, SubtreeShape> nodeShapes = Mappers.FromDelegate<Node, SubtreeShape>(node => enclosingInstance.multiParentSubtreeShapes.ContainsKey(node) ? enclosingInstance.multiParentSubtreeShapes[node] : nodeShapeProvider[node]);
        return Wrapped.PlaceSubtree(nodeShapes, subtreeShapeProvider, graph, localRoot, placementDirection);
      }

      protected override RotatedSubtreeShape DetermineChildPlacement(Node root, ParentConnectorDirection childDirection)
      {
        throw new System.NotSupportedException("This method should not be reached since the wrapped SubtreePlacer places the subtree.");
      }

      [CanBeNull]
      public override ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
      {
        // The wrapped placer's processor may be null; the wrapping processor checks for that
        // before each delegation.
        return new WrappedSubtreePlacerProcessor(this, Wrapped.CreateProcessor(treeLayout, graph, currentRoot), treeLayout, graph, currentRoot, placement);
      }

      /// <summary>
      /// Brackets the wrapped processor. PreProcess fixes ports and lays out the group at root
      /// before delegating. PostProcess delegates first, then turns the root-relative group layout
      /// into absolute positions and bends.
      /// </summary>
      private sealed class WrappedSubtreePlacerProcessor : ISubtreePlacerProcessor
      {
        readonly LayoutGraph graph;
        readonly Node root;
        readonly ISubtreePlacerProcessor wrappedProcessor;
        readonly TreeLayout layout;
        readonly ChildPlacement childPlacement;
        readonly MultiParentDescriptor multiParentDescriptor;
        /// <summary>
        /// Centring offset of the combined group shape, mapped back through the inverse placement;
        /// PostProcess moves root and its labels by it.
        /// </summary>
        PointD multiParentRepTranslation;
        /// <summary>
        /// Half the height of the combined group shape. In PostProcess it sets how far the bus
        /// connectors lie from root's center.
        /// </summary>
        double yOffset;
        /// <summary>
        /// Port offsets of a multi-parent root's first in-edge and first out-edge, expressed in the
        /// placement frame. They are saved in AssignPortsInSubtree and written back in
        /// PostProcessMultiParentSubtree.
        /// </summary>
        PointD multiParentConnector;
        PointD repConnector;
        // Assigned during PreProcess and restored in PostProcess
        IMapper<Node, ITreeLayoutPortAssigner> portAssigner;

        /// <summary>
        /// Original assigners of the nodes handled by WrappedPortAssigner; PostProcess writes them
        /// back into portAssigner.
        /// </summary>
        IMapper<Node, ITreeLayoutPortAssigner> nodePortAssigners;

        /// <summary>
        /// Source port offset taken in CollectBendPaths from the in-edge of a replaced source. When
        /// set, it is copied onto every in-edge of each group member.
        /// </summary>
        PointD? sourcePortOffset;

        readonly WrappedSubtreePlacer enclosingInstance;

        public WrappedSubtreePlacerProcessor(WrappedSubtreePlacer enclosingInstance, ISubtreePlacerProcessor wrappedProcessor, TreeLayout treeLayout, LayoutGraph graph, Node root, ChildPlacement childPlacement)
        {
          this.enclosingInstance = enclosingInstance;
          this.graph = graph;
          this.root = root;
          this.wrappedProcessor = wrappedProcessor;
          this.layout = treeLayout;
          this.childPlacement = childPlacement;
          // Root's descriptor is read once; it supplies bus distance and routing style.
          this.multiParentDescriptor = GetMultiParentDescriptor(root);
        }

        public void PreProcess(IMapper<Node, ISubtreePlacer> subtreePlacers, IMapper<Node, ITreeLayoutPortAssigner> portAssigner, IMapper<Node, Comparison<Edge>> incomingComparers)
        {
          PortCandidateFactory pcf = PortCandidateFactory.GetSingleton(graph);

          this.portAssigner = portAssigner;
          // Identity dictionary, so nodes are matched by reference.
          nodePortAssigners = YDictionary.CreateIdentityDictionary<Node, ITreeLayoutPortAssigner>();
          // see if we have to do something special for this subtree
          if (enclosingInstance.enclosingInstance.multiParentSubtrees.ContainsKey(root))
          {
            // set fixed ports before hiding
            if (pcf.HasSourcePortCandidates() || pcf.HasTargetPortCandidates())
            {
              // The group is unhidden so the edges of every member can be reached. Afterwards it
              // is hidden again with root kept visible.
              YList<Node> multiParentSubtreeNodesList = enclosingInstance.enclosingInstance.multiParentSubtrees[root];
              enclosingInstance.enclosingInstance.hider.UnhideNodes(multiParentSubtreeNodesList, true);
              if (pcf.HasSourcePortCandidates())
              {
                foreach (Node node in multiParentSubtreeNodesList)
                {
                  foreach (Edge edge in node.OutEdges)
                  {
                    LayoutPortCandidate portCandidate = pcf.GetPortCandidate(edge, true);
                    if (portCandidate != null)
                    {
                      // Candidates already allowed on any side are kept. All others are moved to
                      // the bottom side for out-edges and the top side for in-edges, fixed ones
                      // staying fixed and free ones free, so edges meet the group's bus lines.
                      if (!portCandidate.IsOnAnySide())
                      {
                        LayoutPortCandidate fixedPC;
                        if (portCandidate.IsConcrete)
                        {
                          fixedPC = LayoutPortCandidate.CreateFixed(PortSides.Bottom);
                        }
                        else
                        {
                          fixedPC = LayoutPortCandidate.CreateFree(PortSides.Bottom);
                        }

                        pcf.SetPortCandidate(edge, true, fixedPC);
                      }
                    }
                  }
                }
              }

              if (pcf.HasTargetPortCandidates())
              {
                foreach (Node node in multiParentSubtreeNodesList)
                {
                  foreach (Edge edge in node.InEdges)
                  {
                    LayoutPortCandidate portCandidate = pcf.GetPortCandidate(edge, false);
                    if (portCandidate != null)
                    {
                      if (!portCandidate.IsOnAnySide())
                      {
                        LayoutPortCandidate fixedPC;
                        if (portCandidate.IsConcrete)
                        {
                          fixedPC = LayoutPortCandidate.CreateFixed(PortSides.Top);
                        }
                        else
                        {
                          fixedPC = LayoutPortCandidate.CreateFree(PortSides.Top);
                        }

                        pcf.SetPortCandidate(edge, false, fixedPC);
                      }
                    }
                  }
                }
              }

              // Hide, then unhide root: the group key itself must stay in the tree.
              enclosingInstance.enclosingInstance.hider.HideNodes(multiParentSubtreeNodesList);
              enclosingInstance.enclosingInstance.hider.Unhide(root, true);
            }
          }

          // Ports are assigned before the group layout, since the port locations bound the buses
          // computed below.
          AssignPortsInSubtree(portAssigner, root);
          if (enclosingInstance.enclosingInstance.multiParentSubtrees.ContainsKey(root))
          {
            // representative here is root's parent, possibly the virtual root, not root itself; it
            // acts as local root while the group row is placed.
            Node representative = root.FirstInEdge.Source;
            IMapper<Node, SubtreeShape> repShapes = GetNodeShapeProvider(representative, true);
            YList<Node> repChildren = new YList<Node>();
            foreach (Node child in representative.Children)
            {
              if (!ReferenceEquals(child, root))
              {
                repChildren.Add(child);
              }
            }
            // Its other children are hidden, so during the row placement only group members hang
            // below it.
            enclosingInstance.enclosingInstance.hider.HideNodes(repChildren);

            YList<Node> multiParentSubtreeNodesList = enclosingInstance.enclosingInstance.multiParentSubtrees[root];
            enclosingInstance.enclosingInstance.hider.UnhideNodes(multiParentSubtreeNodesList, true);
            Node repParent = enclosingInstance.enclosingInstance.GetRepOrThis(representative, false);
            YList<Node> repParentsChildren = enclosingInstance.enclosingInstance.multiParentSubtrees[repParent];

            // The parent's own group is shown only when assistant nodes are used and that parent
            // is a multi-parent node. It is hidden again after the layout.
            bool repParentsChildrenVisible = repParentsChildren != null && repParentsChildren.Count != 0 && layout.HasAssistantNodes() && enclosingInstance.enclosingInstance.IsMultiParentNode(repParent);
            if (repParentsChildrenVisible)
            {
              enclosingInstance.enclosingInstance.hider.UnhideNodes(repParentsChildren, true);
            }

            // Root's out-edge source offsets are cleared before placement.
            // PostProcessMultiParentSubtree later applies the saved connector offset.
            foreach (Edge outEdge in root.OutEdges)
            {
              AddAndApplyMultiParentEdgeOffset(outEdge, PointD.Origin);
            }

            layout.SortOutEdges(representative, null, null);
            ISubtreePlacer subtreePlacer = GetMultiParentPlacer(childPlacement, representative);
            // Saved so the representative can be put back after the row placement moves it.
            PointD currentRootLocation = representative.Layout.TopLeft;

            #region Multi-Parent-Subtree Layout and Translation

            // place multiparent and place repsubtree on top
            YList<Edge> tmpEdges = new YList<Edge>();
            // A representative absent during collection, such as a virtual root, gets temporary
            // edges to the other members, making them its children for the placement. The edges
            // are removed right after placing.
            if (!enclosingInstance.enclosingInstance.notHidden[representative])
            {
              foreach (Node child in multiParentSubtreeNodesList)
              {
                if (!ReferenceEquals(child, root))
                {
                  tmpEdges.Add(graph.CreateEdge(representative, child));
                }
              }
            }

            // Places the members in one row under the representative. The shapes used reserve a
            // vertical strip below each node's source port.
            subtreePlacer.PlaceSubtree(repShapes, repShapes, graph, representative, ParentConnectorDirection.Up);
            if (tmpEdges.Count != 0)
            {
              foreach (Edge tmpEdge in tmpEdges)
              {
                graph.Remove(tmpEdge);
              }
            }

            // The placement of the representative must not be affected by the following translation of the entire subtree.
            representative.Layout.TopLeft = currentRootLocation;
            // The combined shape is built from shapes without that strip, starting with root's
            // shape and adding each member's shape.
            IMapper<Node, SubtreeShape> subtreeShapes = GetNodeShapeProvider(representative, false);
            RotatedSubtreeShape nodePlacer = new RotatedSubtreeShape(childPlacement, subtreeShapes[root]);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (Node node in multiParentSubtreeNodesList)
            {
              RotatedSubtreeShape childPlacer = new RotatedSubtreeShape(childPlacement, subtreeShapes[node]);
              nodePlacer.AddChild(childPlacer);
              RectD childBounds = childPlacer.GetBounds();
              nodePlacer.GetExtent().Add(childBounds.X, childBounds.GetMaxX(), childBounds.Y, childBounds.GetMaxY());

              // The extreme X values of the members' first target ports bound the upper bus. The
              // extreme X values of all source ports are gathered in minY and maxY and bound the
              // lower bus.
              PointD p = GetTargetPortLocation(node.FirstInEdge);
              double inX = p.X;
              minX = System.Math.Min(minX, inX);
              maxX = System.Math.Max(maxX, inX);

              foreach (Edge outEdge in node.OutEdges)
              {
                PointD p2 = GetSourcePortLocation(outEdge);
                double outX = p2.X;
                minY = System.Math.Min(minY, outX);
                maxY = System.Math.Max(maxY, outX);
              }

              // From here on, every member other than root is stored relative to root; SetBounds
              // and PostProcess rely on that. Example: root at (100, 40) and member at (160, 40)
              // store the member as (60, 0).
              if (!ReferenceEquals(node, root))
              {
                double offsetY = node.Layout.Y - root.Layout.Y;
                // set root to origin
                node.Layout.SetLocation(node.Layout.X - root.Layout.X, offsetY);
              }
            }

            // With the members and buses added, the shape is centred on its connector. Example:
            // bounds center X of 50 and connector X of 10 give offsetX 40. Everything moves by
            // that offset, and then the connector is placed at the shape's top.
            AddBusShape(nodePlacer, minX, maxX, minY, maxY);
            RectD bounds = nodePlacer.GetBounds();
            double offsetX = bounds.GetCenterX() - nodePlacer.GetConnector().GetX();
            double offsetY2 = bounds.GetCenterY() - nodePlacer.GetConnectorY();
            // Top and bottom borderlines run along X, so X shifts their positions and Y their
            // values. Left and right borderlines run along Y, hence the swapped calls.
            nodePlacer.GetBorderline(Side.Top).AddPositionOffset(offsetX);
            nodePlacer.GetBorderline(Side.Bottom).AddPositionOffset(offsetX);
            nodePlacer.GetBorderline(Side.Right).AddValueOffset(offsetX);
            nodePlacer.GetBorderline(Side.Left).AddValueOffset(offsetX);
            nodePlacer.GetBorderline(Side.Top).AddValueOffset(offsetY2);
            nodePlacer.GetBorderline(Side.Bottom).AddValueOffset(offsetY2);
            nodePlacer.GetBorderline(Side.Right).AddPositionOffset(offsetY2);
            nodePlacer.GetBorderline(Side.Left).AddPositionOffset(offsetY2);
            nodePlacer.GetConnector().Translate(offsetX, offsetY2);
            nodePlacer.GetExtent().Translate(offsetX, offsetY2);
            nodePlacer.SetConnectorLocation(nodePlacer.GetConnector().GetX(), nodePlacer.GetMinY());
            nodePlacer.Normalize();
            nodePlacer.Update();
            // Stored for WrappedSubtreePlacer.PlaceSubtree, which gives it to the wrapped placer
            // in place of root's own shape.
            enclosingInstance.enclosingInstance.multiParentSubtreeShapes[root] = nodePlacer.ToSubtreeShape();
            SubtreeShape.Connector multiParentRootPlacement = nodePlacer.GetConnector();
            nodePlacer.GetExtent().Include(multiParentRootPlacement.GetMinX(), multiParentRootPlacement.GetMaxX(), multiParentRootPlacement.GetMinY(), multiParentRootPlacement.GetMaxY());
            ChildPlacement inversePlacement = childPlacement.Inverse();
            // The centring offset is mapped back through the inverse placement into layout
            // coordinates. It is also recorded for GetMultiParentRepTranslation, so SetBounds sees
            // the same offset.
            multiParentRepTranslation = SubtreePlacerBase.Transform(inversePlacement, new PointD(offsetX, offsetY2));
            enclosingInstance.enclosingInstance.hiddenSubtreeTranslation[root] = multiParentRepTranslation;
            yOffset = nodePlacer.GetHeight() * 0.5;
            #endregion

            // Visibility is restored in reverse. The group is hidden with root kept, the parent's
            // group is hidden with the parent kept, and the parent's other children are shown
            // again.
            enclosingInstance.enclosingInstance.hider.HideNodes(multiParentSubtreeNodesList);
            enclosingInstance.enclosingInstance.hider.Unhide(root, true);
            if (repParentsChildrenVisible)
            {
              enclosingInstance.enclosingInstance.hider.HideNodes(repParentsChildren);
              enclosingInstance.enclosingInstance.hider.Unhide(repParent, true);
            }

            enclosingInstance.enclosingInstance.hider.UnhideNodes(repChildren, true);
          }

          // pass on to wrapped processor:
          if (wrappedProcessor != null)
          {
            // Delegation comes after the group work, so the wrapped processor sees the tree with
            // root alone standing for its group.
            wrappedProcessor.PreProcess(subtreePlacers, portAssigner, incomingComparers);
          }
        }

        /// <summary>
        /// Builds shapes lazily for each node. With assistant nodes, every node other than the
        /// representative gets a bus shape. With afterPlacement, a 1000-unit vertical segment is
        /// added below the first out-edge's source port.
        /// </summary>
        IMapper<Node, SubtreeShape> GetNodeShapeProvider(Node representative, bool afterPlacement)
        {
          return Mappers.FromDelegate<Node, SubtreeShape>(node =>
          {
            SubtreeShape shape = layout.ModifyNodeShape(node, layout.CreateDefaultSubtreeShape(node));
            if (layout.HasAssistantNodes())
            {
              if (!ReferenceEquals(node, representative))
              {
                BusSubtreePlacer processor = new BusSubtreePlacer(node, graph);
                processor.PlaceBus(shape, GetMultiParentConnectorSide(childPlacement), 2.0, layout.GetLabelHandler(), false, layout.GetEdgeLabelLayouts(), layout.GetEdgeLabelPlacements());
              }
            }

            if (afterPlacement)
            {
              PointD sourcePortLocation = node.FirstOutEdge.SourcePortLocation;
              shape.AddLineSegment(sourcePortLocation.X, shape.MaxY, sourcePortLocation.X, shape.MaxY + 1000.0);
            }

            return shape;
          });
        }

        /// <summary>
        /// Sorts and assigns ports for localRoot and each of its children through the wrappers from
        /// GetPortAssigner. For a multi-parent localRoot, its connector offsets are saved.
        /// </summary>
        void AssignPortsInSubtree(IMapper<Node, ITreeLayoutPortAssigner> portAssigner, Node localRoot)
        {
          PrepareChildren(localRoot);
          GetPortAssigner(portAssigner, localRoot).AssignPorts(graph, localRoot);
          foreach (Node child in localRoot.ChildrenPrivate)
          {
            PrepareChildren(child);
            GetPortAssigner(portAssigner, child).AssignPorts(graph, child);
          }

          if (enclosingInstance.enclosingInstance.IsMultiParentNode(localRoot))
          {
            multiParentConnector = MoveToMultiParentConnector(localRoot.FirstInEdge);
            repConnector = MoveToRepConnector(localRoot.FirstOutEdge);
          }
        }

        void PrepareChildren(Node node)
        {
          if (node.OutDegree > 0)
          {
            layout.SortOutEdges(node, null, null);
          }
        }

        /// <summary>
        /// Uses the node's mapped assigner if any, else the layout default. Multi-parent nodes get
        /// a WrappedPortAssigner and all others a PropagatingPortAssigner; both spread offsets
        /// across a group.
        /// </summary>
        ITreeLayoutPortAssigner GetPortAssigner(IMapper<Node, ITreeLayoutPortAssigner> portAssigner, Node node)
        {
          ITreeLayoutPortAssigner treeLayoutPortAssigner;
          if (portAssigner != null && portAssigner[node] != null)
          {
            treeLayoutPortAssigner = portAssigner[node];
          }
          else
          {
            treeLayoutPortAssigner = layout.DefaultPortAssigner;
          }

          if (enclosingInstance.enclosingInstance.IsMultiParentNode(node))
          {
            return new WrappedPortAssigner(this, treeLayoutPortAssigner, portAssigner);
          }
          return new PropagatingPortAssigner(this, treeLayoutPortAssigner);
        }

        /// <summary>
        /// Adds the bus outline. Above the shape at MinimumBusDistance, a line runs from minInX to
        /// maxInX, with vertical lines down to the connector level; below, the same is done for the
        /// out range. Polyline style raises the middle to a peak at centerX. Example: min Y 0 and
        /// distance 10 put the top bus at -10 and the peak at -20.
        /// </summary>
        void AddBusShape(RotatedSubtreeShape shape, double minInX, double maxInX, double minOutX, double maxOutX)
        {
          double busDistance = multiParentDescriptor.MinimumBusDistance;
          double topY = shape.GetMinY() - busDistance;
          double bottomY = shape.GetMaxY() + busDistance;
          double centerX = shape.GetCenterX();
          double connectorY = shape.GetConnectorY();
          shape.AddLineSegment(minInX, connectorY, minInX, topY);
          if (multiParentDescriptor.EdgeRoutingStyle == MultiParentRoutingStyle.Polyline)
          {
            shape.AddLineSegment(minInX, topY, centerX, topY - busDistance);
            shape.AddLineSegment(centerX, topY - busDistance, maxInX, topY);
          }
          else
          {
            shape.AddLineSegment(minInX, topY, maxInX, topY);
          }
          shape.AddLineSegment(maxInX, topY, maxInX, connectorY);
          shape.AddLineSegment(minOutX, connectorY, minOutX, bottomY);
          if (multiParentDescriptor.EdgeRoutingStyle == MultiParentRoutingStyle.Polyline)
          {
            shape.AddLineSegment(minOutX, bottomY, centerX, bottomY + busDistance);
            shape.AddLineSegment(centerX, bottomY + busDistance, maxOutX, bottomY);
          }
          else
          {
            shape.AddLineSegment(minOutX, bottomY, maxOutX, bottomY);
          }
          shape.AddLineSegment(maxOutX, bottomY, maxOutX, connectorY);
          shape.Update();
        }

        /// <summary>
        /// The helpers from here on convert port data into the placement frame; the setters further
        /// down map values back with the inverse placement.
        /// </summary>
        PointD GetSourcePortLocation(Edge edge)
        {
          return SubtreePlacerBase.Transform(enclosingInstance.Placement, edge.SourcePortLocation);
        }

        PointD GetTargetPortLocation(Edge edge)
        {
          return SubtreePlacerBase.Transform(enclosingInstance.Placement, edge.TargetPortLocation);
        }

        PointD MoveToRepConnector(Edge edge)
        {
          return SubtreePlacerBase.Transform(enclosingInstance.Placement, edge.SourcePortOffset);
        }

        PointD MoveToMultiParentConnector(Edge edge)
        {
          return SubtreePlacerBase.Transform(enclosingInstance.Placement, edge.TargetPortOffset);
        }

        /// <summary>
        /// Overwrites the edge's source port offset with the given offset mapped back from the
        /// placement frame.
        /// </summary>
        void AddAndApplyMultiParentEdgeOffset(Edge edge, PointD offset)
        {
          edge.SourcePortOffset = SubtreePlacerBase.Transform(enclosingInstance.Placement.Inverse(), offset);
        }

        /// <summary>
        /// Overwrites the edge's target port offset in the same way.
        /// </summary>
        void ApplyMultiParentConnectorOffset(Edge edge, PointD p)
        {
          edge.TargetPortOffset = SubtreePlacerBase.Transform(enclosingInstance.Placement.Inverse(), p);
        }

        /// <summary>
        /// Maps each child placement to the matching transform. Null and None give no transform,
        /// and any placement not listed falls through to RotateRightFlipY.
        /// </summary>
        public static SubtreeTransform GetPlacementTransformation(ChildPlacement childPlacement)
        {
          if (childPlacement == null || childPlacement.Equals(ChildPlacement.None))
          {
            return SubtreeTransform.None;
          }
          else if (childPlacement.Equals(ChildPlacement.RotateLeft))
          {
            return SubtreeTransform.RotateLeft;
          }
          else if (childPlacement.Equals(ChildPlacement.Rotate180))
          {
            return SubtreeTransform.Rotate180;
          }
          else if (childPlacement.Equals(ChildPlacement.RotateRight))
          {
            return SubtreeTransform.RotateRight;
          }
          else if (childPlacement.Equals(ChildPlacement.FlipY))
          {
            return SubtreeTransform.FlipY;
          }
          else if (childPlacement.Equals(ChildPlacement.FlipX))
          {
            return SubtreeTransform.FlipX;
          }
          else if (childPlacement.Equals(ChildPlacement.RotateLeftFlipY))
          {
            return SubtreeTransform.RotateLeftFlipY;
          }
          else
          {
            return SubtreeTransform.RotateRightFlipY;
          }
        }

        /// <summary>
        /// A single-layer, centred, orthogonal placer with the subtree's orientation. Node
        /// distances and vertical alignment come from the given node's descriptor.
        /// </summary>
        public ISubtreePlacer GetMultiParentPlacer(ChildPlacement placement, Node node)
        {
          SingleLayerSubtreePlacer placer = new SingleLayerSubtreePlacer(SubtreeTransform.None, SingleLayerSubtreePlacerRootAlignment.Center, SingleLayerSubtreePlacerRoutingStyle.Orthogonal, 20.0, 20.0, 20.0, 20.0, 0.1, 0.0)
          {
            RootAlignment = SingleLayerSubtreePlacerRootAlignment.Center,
            EdgeRoutingStyle = SingleLayerSubtreePlacerRoutingStyle.Orthogonal,
            Transformation = GetPlacementTransformation(placement)
          };
          var descriptor = GetMultiParentDescriptor(node);
          placer.VerticalAlignment = descriptor.VerticalAlignment;
          placer.VerticalDistance = descriptor.MinimumNodeDistance;
          placer.HorizontalDistance = descriptor.MinimumNodeDistance;
          return placer;
        }

        public void PostProcess()
        {
          if (wrappedProcessor != null)
          {
            // The wrapped processor runs first, so its work is done before the group is unfolded.
            wrappedProcessor.PostProcess();
          }
          if (enclosingInstance.enclosingInstance.multiParentSubtrees.ContainsKey(root))
          {
            // restore hidden nodes
            YList<Node> placeNodes = new YList<Node>(enclosingInstance.enclosingInstance.hider.HiddenNodes);
            enclosingInstance.enclosingInstance.hider.UnhideAll();

            PointD source;
            PointD target;
            double rootX = root.Layout.CenterX;
            double rootY = root.Layout.CenterY;
            // The bus connectors lie yOffset from root's center on opposite sides. For Up, the in
            // connector (source) is above and the out connector (target) below. Example: center
            // (50, 100) with yOffset 30 gives (50, 70) and (50, 130).
            switch (GetMultiParentConnectorSide(childPlacement))
            {
              case ParentConnectorDirection.Down:
                source = new PointD(rootX, rootY + yOffset);
                target = new PointD(rootX, rootY - yOffset);
                break;
              case ParentConnectorDirection.Right:
                source = new PointD(rootX + yOffset, rootY);
                target = new PointD(rootX - yOffset, rootY);
                break;
              case ParentConnectorDirection.Left:
                source = new PointD(rootX - yOffset, rootY);
                target = new PointD(rootX + yOffset, rootY);
                break;
              case ParentConnectorDirection.Up:
              default:
                source = new PointD(rootX, rootY - yOffset);
                target = new PointD(rootX, rootY + yOffset);
                break;
            }

            // Root and its node labels move by the centring translation computed in PreProcess.
            double offsetY = root.Layout.Y + multiParentRepTranslation.Y;
            root.Layout.SetLocation(root.Layout.X + multiParentRepTranslation.X, offsetY);
            var itemData = graph.Context.GetItemData<LabelLayoutItem[]>(LabelLayoutKeys.NodeLabelLayouts);
            if (itemData != null && itemData[root] != null)
            {
              foreach (LabelLayoutItem labelLayout in itemData[root])
              {
                labelLayout.SetLocation(labelLayout.GetX() + multiParentRepTranslation.X, labelLayout.GetY() + multiParentRepTranslation.Y);
              }
            }

            // Bend paths use the connector points computed above from root's center before the
            // translation.
            IMapper<Node, YList<PointD>> mcBendManager = CollectBendPaths(source, target);
            YList<Node> subtree = enclosingInstance.enclosingInstance.multiParentSubtrees[root];
            double rootLocationX = root.Layout.X;
            double rootLocationY = root.Layout.Y;
            // Members return from root-relative to absolute coordinates using root's translated
            // position, and then their edges are rerouted.
            foreach (Node node in subtree)
            {
              if (!ReferenceEquals(node, root))
              {
                node.Layout.SetLocation(node.Layout.X + rootLocationX, node.Layout.Y + rootLocationY);
              }
              PostProcessMultiParentSubtree(mcBendManager, node);
            }
            ApplyLabelPlacements(subtree);
            // Hides again the nodes that were hidden before this block.
            enclosingInstance.enclosingInstance.hider.HideNodes(placeNodes);
          }

          // Puts back each original port assigner that WrappedPortAssigner replaced.
          foreach (Node node in graph.Nodes)
          {
            if (nodePortAssigners[node] != null)
            {
              portAssigner[node] = nodePortAssigners[node];
            }
          }
        }

        /// <summary>
        /// Edge labels of member edges are turned from relative to absolute positions: each is
        /// shifted by its target node's location and refreshed in the label handler. Out-edges into
        /// multi-parent nodes are skipped. For root, the first in-edge's labels move by the
        /// translation only, and other in-edges' labels by root's location.
        /// </summary>
        private void ApplyLabelPlacements(YList<Node> subtree)
        {
          IMapper<Edge, LabelLayoutItem[]> itemData = graph.Context.GetItemData<LabelLayoutItem[]>(LabelLayoutKeys.EdgeLabelLayouts);
          if (itemData != null)
          {
            foreach (Node node in subtree)
            {
              if (!ReferenceEquals(node, root))
              {
                foreach (Edge edge in node.Edges)
                {
                  if (!ReferenceEquals(edge.Source, node) || !enclosingInstance.enclosingInstance.IsMultiParentNode(edge.Target))
                  {
                    NodeLayout parentLayout = edge.Target.Layout;
                    LabelLayoutItem[] labelLayouts = itemData[edge];
                    if (labelLayouts != null)
                    {
                      for (int i = 0; i < labelLayouts.Length; i++)
                      {
                        LabelLayoutItem labelLayout = labelLayouts[i];
                        labelLayout.SetLocation(labelLayout.GetX() + parentLayout.X, labelLayout.GetY() + parentLayout.Y);
                        layout.GetLabelHandler().UpdateLabel(graph, labelLayout);
                      }
                    }
                  }
                }
              }
            }

            double offsetX = multiParentRepTranslation.X;
            double offsetY = multiParentRepTranslation.Y;
            foreach (Edge edge in root.InEdges)
            {
              LabelLayoutItem[] labelLayouts = itemData[edge];
              if (labelLayouts != null)
              {
                if (ReferenceEquals(root.FirstInEdge, edge))
                {
                  for (int i = 0; i < labelLayouts.Length; i++)
                  {
                    LabelLayoutItem labelLayout = labelLayouts[i];
                    labelLayout.SetLocation(labelLayout.GetX() + offsetX, labelLayout.GetY() + offsetY);
                  }
                }
                else
                {
                  for (int i = 0; i < labelLayouts.Length; i++)
                  {
                    LabelLayoutItem labelLayout = labelLayouts[i];
                    labelLayout.SetLocation(labelLayout.GetX() + root.Layout.X, labelLayout.GetY() + root.Layout.Y);
                    layout.GetLabelHandler().UpdateLabel(graph, labelLayout);
                  }
                }
              }
            }
          }
        }

        /// <summary>
        /// Builds one bend path per neighbour. Each in-edge of root yields its bends ending at the
        /// in connector, keyed by the mapped source. Each out-edge yields the out connector
        /// followed by its bends, keyed by the mapped target.
        /// </summary>
        private IMapper<Node, YList<PointD>> CollectBendPaths(PointD inConnector, PointD outConnector)
        {
          IMapper<Node, YList<PointD>> mapper = YDictionary.CreateIdentityDictionary<Node, YList<PointD>>();
          foreach (Edge edge in root.InEdges)
          {
            YList<PointD> doubles = new YList<PointD>();
            // When GetRepOrThis replaces the source, the path is extended backwards with the
            // source's own in-edge bends and target port, and that edge's source port offset is
            // remembered.
            if (!ReferenceEquals(enclosingInstance.enclosingInstance.GetRepOrThis(edge.Source, false), edge.Source))
            {
              Edge sourcesIn = edge.Source.FirstInEdge;
              sourcePortOffset = sourcesIn.SourcePortOffset;
              foreach (Bend bend in sourcesIn.Bends)
              {
                doubles.Add(bend.Location);
              }

              doubles.Add(sourcesIn.TargetPortLocation);
            }
            foreach (Bend bend in edge.Bends)
            {
              doubles.Add(bend.Location);
            }

            doubles.Add(inConnector);
            Node representative = enclosingInstance.enclosingInstance.GetRepOrThis(edge.Source, false);
            mapper[representative] = doubles;
          }

          foreach (Edge edge in root.OutEdges)
          {
            YList<PointD> doubles = new YList<PointD>();
            doubles.Add(outConnector);
            foreach (Bend bend in edge.Bends)
            {
              doubles.Add(bend.Location);
            }
            {
              Node representative = enclosingInstance.enclosingInstance.GetRepOrThis(edge.Target, true);
              mapper[representative] = doubles;
            }
          }
          return mapper;
        }

        /// <summary>
        /// For root, the saved connector offsets are restored first. Then each out-edge of the
        /// member gets its target's path with a leading point aligned to its source port, and each
        /// in-edge gets its source's path with a trailing point aligned to the target port.
        /// </summary>
        private void PostProcessMultiParentSubtree(IMapper<Node, YList<PointD>> mcBendManager, Node node)
        {
          if (ReferenceEquals(node, root))
          {
            ApplyMultiParentConnectorOffset(root.FirstInEdge, multiParentConnector);
            foreach (Edge edge in root.OutEdges)
            {
              AddAndApplyMultiParentEdgeOffset(edge, repConnector);
            }
          }

          MultiParentRoutingStyle routingStyle = multiParentDescriptor.EdgeRoutingStyle;
          foreach (Edge edge in node.OutEdges)
          {
            PointD portLocation = edge.SourcePortLocation;
            double portX = portLocation.X;
            double portY = portLocation.Y;
            Node target = enclosingInstance.enclosingInstance.GetRepOrThis(edge.Target, true);
            YList<PointD> path = mcBendManager[target].ToYList();
            if (path.Count != 0)
            {
              PointD p = path.First;
              // Vertical sides align on X. Orthogonal style puts the new point level with the
              // path's first point. Polyline moves it by MinimumBusDistance, up for Up and down
              // otherwise. Horizontal sides do the same on Y.
              if (IsVerticalConnectorSide(childPlacement))
              {
                if (routingStyle == MultiParentRoutingStyle.Orthogonal)
                {
                  path.Insert(0, new PointD(portX, p.Y));
                }
                else if (routingStyle == MultiParentRoutingStyle.Polyline)
                {
                  if (GetMultiParentConnectorSide(childPlacement) == ParentConnectorDirection.Up)
                  {
                    path.Insert(0, new PointD(portX, p.Y - multiParentDescriptor.MinimumBusDistance));
                  }
                  else
                  {
                    path.Insert(0, new PointD(portX, p.Y + multiParentDescriptor.MinimumBusDistance));
                  }
                }
              }
              else if (routingStyle == MultiParentRoutingStyle.Orthogonal)
              {
                path.Insert(0, new PointD(p.X, portY));
              }
              else if (routingStyle == MultiParentRoutingStyle.Polyline)
              {
                if (GetMultiParentConnectorSide(childPlacement) == ParentConnectorDirection.Left)
                {
                  path.Insert(0, new PointD(p.X - multiParentDescriptor.MinimumBusDistance, portY));
                }
                else
                {
                  path.Insert(0, new PointD(p.X + multiParentDescriptor.MinimumBusDistance, portY));
                }
              }
            }
            if (path.Count != 0)
            {
              BendSupport.ReplaceBends(edge, path);
            }
          }

          // All in-edges use the first in-edge's target port location for their last point, so
          // they meet the member at one point.
          PointD lastPortOffset = node.FirstInEdge.TargetPortLocation;
          double lastPortOffsetTranslatedX = lastPortOffset.X;
          double lastPortOffsetTranslatedY = lastPortOffset.Y;
          foreach (Edge edge in node.InEdges)
          {
            if (sourcePortOffset.HasValue)
            {
              edge.SourcePortOffset = sourcePortOffset.Value;
            }
            Node source = enclosingInstance.enclosingInstance.GetRepOrThis(edge.Source, false);
            // Copied, so trimming and appending leave the shared path in the mapper untouched for
            // the other members.
            YList<PointD> spline = new YList<PointD>(mcBendManager[source].ToArray());
            spline = GetSpline(source, edge, spline);
            if (spline.Count != 0)
            {
              PointD p = spline.Last;
              if (IsVerticalConnectorSide(childPlacement))
              {
                if (routingStyle == MultiParentRoutingStyle.Orthogonal)
                {
                  spline.Add(new PointD(lastPortOffsetTranslatedX, p.Y));
                }
                else if (routingStyle == MultiParentRoutingStyle.Polyline)
                {
                  if (GetMultiParentConnectorSide(childPlacement) == ParentConnectorDirection.Up)
                  {
                    spline.Add(new PointD(lastPortOffsetTranslatedX, p.Y + multiParentDescriptor.MinimumBusDistance));
                  }
                  else
                  {
                    spline.Add(new PointD(lastPortOffsetTranslatedX, p.Y - multiParentDescriptor.MinimumBusDistance));
                  }
                }
              }
              else if (routingStyle == MultiParentRoutingStyle.Orthogonal)
              {
                spline.Add(new PointD(p.X, lastPortOffsetTranslatedY));
              }
              else if (routingStyle == MultiParentRoutingStyle.Polyline)
              {
                if (GetMultiParentConnectorSide(childPlacement) == ParentConnectorDirection.Left)
                {
                  spline.Add(new PointD(p.X + multiParentDescriptor.MinimumBusDistance, lastPortOffsetTranslatedY));
                }
                else
                {
                  spline.Add(new PointD(p.X - multiParentDescriptor.MinimumBusDistance, lastPortOffsetTranslatedY));
                }
              }
            }
            if (spline.Count != 0)
            {
              BendSupport.ReplaceBends(edge, spline);
            }
          }
        }

        /// <summary>
        /// When the edge's source is not the mapped node, the path is cut to start at the first
        /// point within 0.001 of the source's center. If no point matches, the whole path is kept.
        /// </summary>
        private static YList<PointD> GetSpline(Node model, Edge edge, YList<PointD> spline)
        {
          if (ReferenceEquals(model, edge.Source))
          {
            return spline;
          }
          PointD center = edge.Source.Layout.Center;
          YList<PointD> newSpline = new YList<PointD>();
          bool passedBend = false;
          foreach (PointD p in spline)
          {
            if (IsSamePoint(p, center))
            {
              passedBend = true;
            }
            if (passedBend)
            {
              newSpline.Add(p);
            }
          }
          if (!passedBend)
          {
            return spline;
          }
          return newSpline;
        }

        /// <summary>
        /// Compares within a tolerance of 0.001 on each axis.
        /// </summary>
        private static bool IsSamePoint(PointD newLoc, PointD p)
        {
          return System.Math.Abs(newLoc.X - p.X) < 0.001 && System.Math.Abs(newLoc.Y - p.Y) < 0.001;
        }

        /// <summary>
        /// None and FlipX give Up, Rotate180 and FlipY give Down, RotateLeft and RotateRightFlipY
        /// give Left, and every other placement gives Right.
        /// </summary>
        private ParentConnectorDirection GetMultiParentConnectorSide(ChildPlacement childPlacement)
        {
          if (childPlacement.IsSame(ChildPlacement.None) || childPlacement.IsSame(ChildPlacement.FlipX))
          {
            return ParentConnectorDirection.Up;
          }
          else if (childPlacement.IsSame(ChildPlacement.Rotate180) || childPlacement.IsSame(ChildPlacement.FlipY))
          {
            return ParentConnectorDirection.Down;
          }
          else if (childPlacement.IsSame(ChildPlacement.RotateLeft) || childPlacement.IsSame(ChildPlacement.RotateRightFlipY))
          {
            return ParentConnectorDirection.Left;
          }
          else
          {
            return ParentConnectorDirection.Right;
          }
        }

        /// <summary>
        /// True exactly for the placements that GetMultiParentConnectorSide maps to Up or Down.
        /// </summary>
        private bool IsVerticalConnectorSide(ChildPlacement childPlacement)
        {
          return childPlacement.IsSame(ChildPlacement.None) || childPlacement.IsSame(ChildPlacement.FlipX) || childPlacement.IsSame(ChildPlacement.Rotate180) || childPlacement.IsSame(ChildPlacement.FlipY);
        }

        /// <summary>
        /// Port assigner for multi-parent nodes. It centres the node's ports and shows its group
        /// and the groups of its parent and children. Each member's ports are then assigned and
        /// shared by all of that member's edges, and visibility is restored.
        /// </summary>
        private sealed class WrappedPortAssigner : ITreeLayoutPortAssigner
        {
          private readonly ITreeLayoutPortAssigner wrapped;
          private readonly IMapper<Node, ITreeLayoutPortAssigner> portAssigners;
          private readonly WrappedSubtreePlacerProcessor processor;

          public WrappedPortAssigner(WrappedSubtreePlacerProcessor processor, ITreeLayoutPortAssigner wrapped, IMapper<Node, ITreeLayoutPortAssigner> portAssigners)
          {
            this.processor = processor;
            this.wrapped = wrapped;
            this.portAssigners = portAssigners;
          }

          public void AssignPorts(LayoutGraph graph, Node node)
          {
            MultiParentEnhancer enhancer = processor.enclosingInstance.enclosingInstance;
            // The node gets centred ports. Its mapped assigner is saved for PostProcess and
            // replaced by a centred one for the rest of the layout.
            new TreeLayoutPortAssigner(PortAssignmentMode.Center, 0.5).AssignPorts(graph, node);
            if (portAssigners != null)
            {
              processor.nodePortAssigners[node] = portAssigners[node];
              portAssigners[node] = new TreeLayoutPortAssigner(PortAssignmentMode.Center, 0.5);
            }

            YList<Node> multiParentSubtreeNodesList = enhancer.multiParentSubtrees[node];
            enhancer.hider.UnhideNodes(multiParentSubtreeNodesList, true);

            YList<Node> ancestorsChildren = new YList<Node>();
            Node repParent = enhancer.GetRepOrThis(node.FirstInEdge.Source, false);
            if (enhancer.multiParentSubtrees.ContainsKey(repParent))
            {
              ancestorsChildren.AddAll(enhancer.multiParentSubtrees[repParent]);
              enhancer.hider.UnhideNodes(ancestorsChildren, true);
            }

            YList<Node> multiParentRepsChildrenNodes = new YList<Node>();
            YList<Node> multiParentRepsChildren = new YList<Node>();
            foreach (Edge edge in node.OutEdges)
            {
              Node target = enhancer.GetRepOrThis(edge.Target, true);
              multiParentRepsChildren.Add(target);
              if (enhancer.multiParentSubtrees.ContainsKey(target))
              {
                YList<Node> multiParentRepChildren = enhancer.multiParentSubtrees[target];
                multiParentRepsChildrenNodes.AddAll(multiParentRepChildren);
              }
            }
            if (multiParentRepsChildrenNodes.Count != 0)
            {
              enhancer.hider.UnhideNodes(multiParentRepsChildrenNodes, true);
            }

            // After the wrapped assigner runs, the first in-edge's target offset and the first
            // out-edge's source offset are copied to all in-edges and out-edges, so every edge
            // meets the member at one port.
            foreach (Node multiParentNode in multiParentSubtreeNodesList)
            {
              wrapped.AssignPorts(graph, multiParentNode);
              PointD p = multiParentNode.FirstInEdge.TargetPortOffset;
              PointD p2 = multiParentNode.FirstOutEdge.SourcePortOffset;
              foreach (Edge inEdge in multiParentNode.InEdges)
              {
                inEdge.TargetPortOffset = p;
              }
              foreach (Edge outEdge in multiParentNode.OutEdges)
              {
                outEdge.SourcePortOffset = p2;
              }
            }

            // Hiding goes back in reverse, each group hidden with its visible node shown again.
            if (ancestorsChildren.Count != 0)
            {
              enhancer.hider.HideNodes(ancestorsChildren);
              enhancer.hider.Unhide(repParent, true);
            }
            if (multiParentRepsChildrenNodes.Count != 0)
            {
              enhancer.hider.HideNodes(multiParentRepsChildrenNodes);
              enhancer.hider.UnhideNodes(multiParentRepsChildren, true);
            }
            enhancer.hider.HideNodes(multiParentSubtreeNodesList);
            enhancer.hider.Unhide(node, true);
          }
        }

        /// <summary>
        /// Port assigner for ordinary nodes. After the wrapped assignment, it spreads the node's
        /// target offset over all in-edges when the mapped parent leads a group. It also copies
        /// each out-edge's source offset to the other members of a child's group.
        /// </summary>
        private sealed class PropagatingPortAssigner : ITreeLayoutPortAssigner
        {
          private readonly ITreeLayoutPortAssigner wrapped;
          private readonly WrappedSubtreePlacerProcessor processor;

          public PropagatingPortAssigner(WrappedSubtreePlacerProcessor processor, ITreeLayoutPortAssigner wrapped)
          {
            this.processor = processor;
            this.wrapped = wrapped;
          }

          public void AssignPorts(LayoutGraph graph, Node node)
          {
            MultiParentEnhancer enhancer = processor.enclosingInstance.enclosingInstance;
            wrapped.AssignPorts(graph, node);
            if (node.InDegree > 0)
            {
              Node repParent = enhancer.GetRepOrThis(node.FirstInEdge.Source, false);
              if (enhancer.multiParentSubtrees.ContainsKey(repParent))
              {
                YList<Node> parentSubtreeNodes = enhancer.multiParentSubtrees[repParent];
                enhancer.hider.UnhideNodes(parentSubtreeNodes, true);
                PointD targetPortOffset = node.FirstInEdge.TargetPortOffset;
                foreach (Edge inEdge in node.InEdges)
                {
                  inEdge.TargetPortOffset = targetPortOffset;
                }
                enhancer.hider.HideNodes(parentSubtreeNodes);
                enhancer.hider.Unhide(repParent, true);
              }
            }

            // Iterates over a copy of the out-edges, since the loop hides and unhides nodes
            // connected to them.
            foreach (Edge outEdge in new YList<Edge>(node.OutEdges))
            {
              Node target = enhancer.GetRepOrThis(outEdge.Target, true);
              if (enhancer.multiParentSubtrees.ContainsKey(target))
              {
                YList<Node> targetSubtreeNodes = enhancer.multiParentSubtrees[target];
                enhancer.hider.UnhideNodes(targetSubtreeNodes, true);
                PointD sourcePortOffset = outEdge.SourcePortOffset;
                foreach (Node multiParentNode in targetSubtreeNodes)
                {
                  if (!ReferenceEquals(multiParentNode, target))
                  {
                    multiParentNode.FirstInEdge.SourcePortOffset = sourcePortOffset;
                  }
                }
                enhancer.hider.HideNodes(targetSubtreeNodes);
                enhancer.hider.Unhide(target, true);
              }
            }
          }
        }
      }
    }
  }
}
