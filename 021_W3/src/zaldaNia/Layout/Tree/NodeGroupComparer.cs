/*
 * Compares edges by a base comparison and by a rank of their target nodes' groups. The constructor
 * counts groups over all graph nodes, stably sorts them by descending count and numbers them from
 * 1, so the most frequent group gets rank 1. Nodes without a group id share the NoGroup sentinel,
 * which is counted and ranked like any group. compareGroupsFirst decides whether rank or the base
 * comparison is tried first, with the other breaking ties. PropagateGroups can give ungrouped
 * inner nodes an inherited group that GetGroupId prefers afterwards.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Orders edges by the group of their target nodes, where groups that occur more often come first.
  /// </summary>
  internal sealed class NodeGroupComparer : IComparer<Edge>
  {
    private readonly IMapper<Node, object> groupIds;
    private IMapper<Node, object> inheritedGroupIds;
    private IMapper<object, int?> groupRanks;
    private int nextRank;
    internal bool compareGroupsFirst;
    internal Comparison<Edge> baseComparison;

    internal NodeGroupComparer( LayoutGraph graph, IMapper<Node, object> groupIds, Comparison<Edge> baseComparison ){
      this.groupIds = groupIds;
      this.baseComparison = baseComparison;
      InitRanks( graph );
    }

    public int Compare( Edge e1, Edge e2 ){
      // A null base comparison counts as a tie.
      int result = baseComparison?.Invoke( e1, e2 ) ?? 0;
      if( compareGroupsFirst ){
        object group1 = GetGroupId( e1.Target );
        object group2 = GetGroupId( e2.Target );
        int groupResult = W3.IEnumerableExtensions.Compare( GetRank( group1 ), GetRank( group2 ) );
        if( groupResult == 0 ){
          return result;
        }
        return groupResult;
      }
      if( result == 0 ){
        object group1 = GetGroupId( e1.Target );
        object group2 = GetGroupId( e2.Target );
        return W3.IEnumerableExtensions.Compare( GetRank( group1 ), GetRank( group2 ) );
      }
      return result;
    }

    internal object GetGroupId( Node node ){
      object group;
      // An inherited group takes precedence over the node's own id.
      if( inheritedGroupIds != null && inheritedGroupIds[node] != null ){
        group = inheritedGroupIds[node];
      } else {
        group = groupIds[node];
      }
      return group ?? NoGroup;
    }

    private void SetInheritedGroup( Node node, object group ){
      if( inheritedGroupIds == null ){
        inheritedGroupIds = Mappers.CreateMapper<Node, object>();
      }
      inheritedGroupIds[node] = group;
    }

    private int GetRank( object group ){
      if( groupRanks == null ){
        return 0;
      }
      // Groups not seen by InitRanks get the next free rank on first lookup, e.g. rank 4 after
      // three ranked groups.
      if( !groupRanks[group].HasValue ){
        groupRanks[group] = nextRank++;
      }
      return groupRanks[group].Value;
    }

    private void InitRanks( LayoutGraph graph ){
      List<object> groups = new List<object>();
      IMapper<object, int?> counts = Mappers.CreateMapper<object, int?>();
      foreach( Node node in graph.Nodes ){
        object group = GetGroupId( node );
        if( counts[group].HasValue ){
          counts[group] = counts[group].Value + 1;
        } else {
          groups.Add( group );
          counts[group] = 1;
        }
      }
      // The negated comparison sorts by descending count; stability keeps first-seen order among
      // equal counts, e.g. A=2, B=5, C=2 gives B, A, C.
      W3.ListHelpers.StableSort( groups, delegate( object o1, object o2 ) { return -W3.IEnumerableExtensions.Compare( counts[o1].Value, counts[o2].Value ); } );
      groupRanks = Mappers.CreateMapper<object, int?>();
      nextRank = 1;
      foreach( object group in groups ){
        groupRanks[group] = nextRank++;
      }
    }

    /// <summary>
    /// Assigns a node without a group the group of its children if all of them belong to the same group.
    /// </summary>
    internal void PropagateGroups( Node root ){
      // A node only sees the groups of children handled before it, so the result depends on the
      // order CollectSubtree returns.
      YList<Node> nodes = TreeNodeUtil.CollectSubtree( root );
      LinkedHashMap<Node, HashSet<object>> childGroups = new LinkedHashMap<Node, HashSet<object>>();
      foreach( Node node in nodes ){
        object group = GetGroupId( node );
        if( group != NoGroup ){
          AddToParentGroups( node, group, childGroups );
        } else if( node.OutDegree > 0 && childGroups.ContainsKey( node ) ){
          HashSet<object> groups = childGroups[node];
          // Only a single distinct group among children that report one is inherited, e.g.
          // children A, A and ungrouped give A.
          if( groups.Count == 1 ){
            object singleGroup = System.Linq.Enumerable.First( groups );
            SetInheritedGroup( node, singleGroup );
            AddToParentGroups( node, singleGroup, childGroups );
          }
        }
      }
    }

    private void AddToParentGroups( Node node, object group, LinkedHashMap<Node, HashSet<object>> childGroups ){
      // The source of the first in edge is taken as the parent; a root reports nowhere.
      Node parent = node.InDegree > 0 ? node.FirstInEdge.Source : null;
      if( parent != null ){
        if( !childGroups.ContainsKey( parent ) ){
          childGroups[parent] = new HashSet<object>();
        }
        childGroups[parent].Add( group );
      }
    }

    private static readonly object NoGroup = new object();
  }
}
