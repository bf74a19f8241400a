/*
 * Computes which nodes, edges, node labels and edge labels of a layout data graph form a subgraph,
 * and keeps them in public fields for callers to read. The constructor takes the element sequences
 * and accessors from the adapter and hands them to Initialize. Initialize sets the four Filter
 * flags, then derives edges from the chosen nodes and labels from the chosen nodes and edges.
 * Filtering nodes therefore also narrows the edges and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Determines the nodes, edges and labels of a layout data graph that belong to a subgraph.
  /// </summary>
  /// <typeparam name="TNode">The node type.</typeparam>
  /// <typeparam name="TEdge">The edge type.</typeparam>
  /// <typeparam name="TNodeLabel">The node label type.</typeparam>
  /// <typeparam name="TEdgeLabel">The edge label type.</typeparam>
  internal class SubgraphFilter<TNode, TEdge, TNodeLabel, TEdgeLabel>
      where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {
    internal IEnumerable<TNode> Nodes;
    internal IEnumerable<TEdge> Edges;
    internal IEnumerable<TNodeLabel> NodeLabels;
    internal IEnumerable<TEdgeLabel> EdgeLabels;
    internal bool FilterNodes;
    internal bool FilterEdges;
    internal bool FilterNodeLabels;
    internal bool FilterEdgeLabels;

    public SubgraphFilter()
    {
    }

    public SubgraphFilter([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph,
        [CanBeNull] ItemCollection<TNode> nodeFilter, [CanBeNull] ItemCollection<TEdge> edgeFilter,
        [CanBeNull] ItemCollection<TNodeLabel> nodeLabelFilter = null, [CanBeNull] ItemCollection<TEdgeLabel> edgeLabelFilter = null)
    {
      Initialize(layoutDataGraph.Nodes, layoutDataGraph.Edges,
          layoutDataGraph.Source, layoutDataGraph.Target,
          layoutDataGraph.Labels, layoutDataGraph.Labels,
          nodeFilter, edgeFilter, nodeLabelFilter, edgeLabelFilter);
    }

    internal void Initialize([NotNull] IEnumerable<TNode> allNodes, [NotNull] IEnumerable<TEdge> allEdges,
        [NotNull] Func<TEdge, TNode> getSource, [NotNull] Func<TEdge, TNode> getTarget,
        [NotNull] Func<TNode, IEnumerable<TNodeLabel>> getNodeLabels, [NotNull] Func<TEdge, IEnumerable<TEdgeLabel>> getEdgeLabels,
        [CanBeNull] ItemCollection<TNode> subgraphNodes, [CanBeNull] ItemCollection<TEdge> subgraphEdges,
        [CanBeNull] ItemCollection<TNodeLabel> subgraphNodeLabels = null, [CanBeNull] ItemCollection<TEdgeLabel> subgraphEdgeLabels = null)
    {
      // A filter takes effect only when its collection is non-null and IsSpecified returns true.
      // Otherwise the matching flag stays false and the whole domain passes through unfiltered.
      FilterNodes = subgraphNodes != null && subgraphNodes.IsSpecified();
      FilterEdges = subgraphEdges != null && subgraphEdges.IsSpecified();
      FilterNodeLabels = subgraphNodeLabels != null && subgraphNodeLabels.IsSpecified();
      FilterEdgeLabels = subgraphEdgeLabels != null && subgraphEdgeLabels.IsSpecified();

      if (FilterNodes)
      {
        // ToList takes one snapshot of the filtered nodes, so the HashSet below and the label step
        // both read the same list.
        Nodes = subgraphNodes.FilterDomain(allNodes).ToList();
        var nodeSet = new HashSet<TNode>(Nodes);
        // An edge is kept only if it passes the edge filter, when there is one, and both its ends
        // are in nodeSet. For example, an edge selected by the edge filter is still dropped if its
        // target node is not selected.
        IEnumerable<TEdge> candidateEdges = FilterEdges ? subgraphEdges.FilterDomain(allEdges) : allEdges;
        // only edges whose both end nodes belong to the subgraph
        Edges = candidateEdges.Where(edge => nodeSet.Contains(getSource(edge)) && nodeSet.Contains(getTarget(edge))).ToList();
      }
      else
      {
        Nodes = allNodes;
        // With no node filter, edges are not checked against their end nodes.
        Edges = FilterEdges ? (IEnumerable<TEdge>) subgraphEdges.FilterDomain(allEdges).ToList() : allEdges;
      }

      // Labels come only from the nodes already chosen, so a label filter can narrow them but
      // never brings back labels of excluded nodes. This sequence and the label sequences below
      // are not materialized.
      IEnumerable<TNodeLabel> nodeLabels = Nodes.SelectMany(getNodeLabels);
      NodeLabels = FilterNodeLabels ? subgraphNodeLabels.FilterDomain(nodeLabels) : nodeLabels;

      IEnumerable<TEdgeLabel> edgeLabels = Edges.SelectMany(getEdgeLabels);
      EdgeLabels = FilterEdgeLabels ? subgraphEdgeLabels.FilterDomain(edgeLabels) : edgeLabels;
    }
  }
}
