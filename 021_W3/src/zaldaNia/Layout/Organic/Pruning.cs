/*
 * Collects star substructure candidates: a hub node with enough edges, together with its
 * degree-one neighbours that share the hub's group parent. Leaves are bucketed by an EdgeInfo key
 * made of hub, leaf type and edge direction. In undirected mode only the largest bucket per hub is
 * kept; in directed mode every bucket is kept. DetermineSubstructureCandidates stores the type and
 * direction providers in fields, which GetIncidentNodeLists and GetGroupValueOrDefault then read,
 * so those helpers depend on that call. Virtual hooks let subclasses narrow which nodes may be
 * pruned and what type each one reports.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic {

internal class Pruning {
  /// <summary>
  /// Sentinel type for leaves without type data. It keeps the EdgeInfo group field non-null, which
  /// EdgeInfo.Equals relies on when it calls Equals on that field.
  /// </summary>
  private static readonly Object NullPruningGroup = new object();

  private IMapper<Edge, double?> edgeDirections;
  private IMapper<Node, object> nodeTypeDataProvider;

  public Pruning() {
  }

  internal List<YList<Node>> DetermineSubstructureCandidates(LayoutGraph layoutGraph, int minimumChildCount, IMapper<Edge, double?> edgeDirections, bool directed) {
    // The same value serves as the hub degree filter and as the minimum bucket size.
    if (minimumChildCount < 2) {
      throw new ArgumentException("Minimum child count must be greater than or equal to 2");
    }
    nodeTypeDataProvider = layoutGraph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
    this.edgeDirections = edgeDirections;

    LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
    List<YList<Node>> pruningCandidates = new List<YList<Node>>();
    foreach (Node node in layoutGraph.Nodes) {
      // A hub with fewer edges than the required count cannot have enough leaves.
      if (node.Degree < minimumChildCount) {        // filter low-valent nodes
        continue;
      }
      // These node checks apply to the hub in both modes; leaves are checked in
      // GetIncidentNodeLists.
      if (!IsPrunableNode(node) || grouping.IsGroupNode(node)) {
        continue;
      }

      YList<Node>[] tmpNodeLists = GetIncidentNodeLists(node, grouping, directed);
      for (int i = 0; i < tmpNodeLists.Length; i++) {
        if (tmpNodeLists[i].Count >= minimumChildCount) {
          // The hub is appended after the leaves, so each candidate list ends with its hub.
          tmpNodeLists[i].Add(node);
          pruningCandidates.Add(tmpNodeLists[i]);
        }
      }
    }
    return pruningCandidates;
  }
  
  private YList<Node>[] GetIncidentNodeLists(Node node, LayoutGraphGrouping grouping, bool directed) {
    var edges = new List<EdgeInfo>();
    Dictionary<EdgeInfo, YList<Node>> nodeGroupMap = new Dictionary<EdgeInfo, YList<Node>>();
    Node nodeParent = grouping.GetParent(node);
    foreach (Edge edge in node.Edges) {
      Node oppositeNode = edge.Opposite(node);
      // A leaf must have degree one, must not be a group node, must sit in the hub's parent, and
      // must pass both hook checks.
      if (oppositeNode.Degree == 1 && !grouping.IsGroupNode(oppositeNode)
                                   && grouping.GetParent(oppositeNode) == nodeParent
                                   && IsCompatibleToNode(oppositeNode, node)
                                   && IsPrunableNode(oppositeNode)) {
        // An edge counts as directed only in directed mode with a nonzero value; a missing value
        // defaults to 0 and is treated as undirected.
        bool isDirected = directed && edgeDirections != null && edgeDirections[edge].GetValueOrDefault() != 0;
        object oppositeNodeGroup = GetGroupValueOrDefault(oppositeNode);
        var edgeInfo = new EdgeInfo(node, edge, oppositeNodeGroup, isDirected);
        // Leaves with equal keys, meaning the same hub, type and direction, go into one bucket.
        if (nodeGroupMap.ContainsKey(edgeInfo)) {
          nodeGroupMap[edgeInfo].Add(oppositeNode);
        } else {
          YList<Node> list = new YList<Node>(oppositeNode);
          nodeGroupMap[edgeInfo] = list; 
          edges.Add(edgeInfo);
        }
      }
    }


    // for undirected pruning, simply create an array of lists with at most one entry
    if (!directed && edges.Count > 1) {
      // Keeps the single largest bucket, and the strict comparison keeps the first one on ties:
      // sizes 3, 5, 5 return the first 5-list. With zero or one bucket the else branch returns
      // that many lists.
      YList<Node>[] nodeGroup = new YList<Node>[1];
      int maxCount = 0;
      for (int i = 0; i < edges.Count; ++i) {
        YList<Node> list = nodeGroupMap[edges[i]];
        if (list.Count > maxCount) {
          maxCount = list.Count;
          nodeGroup[0] = list;
        }
      }
      return nodeGroup;
    } else {
      YList<Node>[] result = new YList<Node>[edges.Count];
      for (int i = 0; i < edges.Count; ++i) {
        result[i] = nodeGroupMap[edges[i]];
      }
      return result;
    }
  }

  /// <summary>
  /// Bucket key for a hub's leaves. isOutgoing can only be true for directed edges that start at
  /// the hub, so all undirected edges share the value false.
  /// </summary>
  private class EdgeInfo {
    private readonly Node node;
    private readonly object oppositeNodeGroup;
    private readonly bool isDirected;
    private readonly bool isOutgoing;

    internal EdgeInfo(Node node, Edge edge, object oppositeNodeGroup, bool isDirected) {
      this.node = node;
      this.oppositeNodeGroup = oppositeNodeGroup;
      this.isDirected = isDirected;
      this.isOutgoing = isDirected && edge.Source == node;
    }


    public override bool Equals(Object obj) {
      if (ReferenceEquals(this, obj)) {
        return true;
      }
      if (obj == null || this.GetType() != obj.GetType()) {
        return false;
      }

      EdgeInfo edgeInfo = (EdgeInfo) obj;

      if (isDirected != edgeInfo.isDirected) {
        return false;
      }
      if (isOutgoing != edgeInfo.isOutgoing) {
        return false;
      }
      if (!node.Equals(edgeInfo.node)) {
        return false;
      }
      if (!oppositeNodeGroup.Equals(edgeInfo.oppositeNodeGroup)) {
        return false;
      }

      return true;
    }

    public override int GetHashCode() {
      // Combines exactly the fields that Equals compares, so equal keys hash alike.
      return HashCode.Combine(node, oppositeNodeGroup, isDirected, isOutgoing);
    }

  }

  #region Node type related methods
  /// <summary>
  /// Gets the group of the given node. If none has been specified, the <see cref="NullPruningGroup"/> is returned.
  /// </summary>
  internal virtual object GetGroupValueOrDefault(Node node) {
    // A missing provider and a null value both map to the shared sentinel.
    object c = nodeTypeDataProvider == null ? null : nodeTypeDataProvider[node];
    return (c == null) ? NullPruningGroup : c;
  }

  /// <summary>
  /// By default every leaf is compatible with every hub.
  /// </summary>
  internal virtual bool IsCompatibleToNode(Node node, Node incidentNode) {
    return true;
  }

  /// <summary>
  /// By default every node may be pruned.
  /// </summary>
  internal virtual bool IsPrunableNode(Node node) {
    return true;
  }

  #endregion
}
}
