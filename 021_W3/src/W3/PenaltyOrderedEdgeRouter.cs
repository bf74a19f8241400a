/*
 * Extends the stair bundle flow solver by giving each edge of the orthogonal representation a
 * penalty equal to its primary planarization weight. The reverse of every edge collected from the
 * group hierarchy is raised above all of those penalties. The grid and hierarchy must be set
 * through g2CB and T2Cz before PNic runs, since the collector reads both.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Grouping;

namespace W3
{
  /// <summary>
  /// Edge router that orders the edges by their penalties. Edges at group nodes
  /// get the highest penalty.
  /// </summary>
  internal class PenaltyOrderedEdgeRouter : StairBundleShapeFlowSolver
  {
    private PlanarEmbeddingData routingGrid = null;
    private GroupVisitorTree groupHierarchy = null;

    /// <summary>
    /// Sets the grid.
    /// </summary>
    public void g2CB(PlanarEmbeddingData grid)
    {
      routingGrid = grid;
    }

    /// <summary>
    /// Sets the group nodes.
    /// </summary>
    public void T2Cz(GroupVisitorTree groupNodes)
    {
      groupHierarchy = groupNodes;
    }

    /// <summary>
    /// Implementation method of the template method pattern.
    /// </summary>
    public override void PNic()
    {
      // The penalty map and the marked-edge context entry exist only for the duration of this call
      // and are released after base.PNic returns.
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgePenaltyMap = orthogonalRepresentation.GetGraph().CreateEdgeDataMap<int>();
      PlanarizationInfo pf = (PlanarizationInfo)orthogonalRepresentation.GetPlanarInformation();
      int maxPenalty = 0;
      foreach (zaldaNia.Layout.Graph.Edge edge in orthogonalRepresentation.GetGraph().Edges)
      {
        int penalty = pf.GetPrimaryWeight(edge);
        maxPenalty = System.Math.Max(maxPenalty, penalty);
        edgePenaltyMap[edge] = penalty;
      }

      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> groupAncestorsMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      foreach (zaldaNia.Layout.Graph.Edge edge in GroupAncestorEdges)
      {
        // The reverse edge gets 50000 plus the largest weight, so it outranks every ordinary edge.
        // For example, with a largest weight of 7 it gets 50007. The collected edge itself is what
        // gets marked.
        edgePenaltyMap[orthogonalRepresentation.GetReverseEdge(edge)] = 50000 + maxPenalty;
        groupAncestorsMap[edge] = true;
      }

      v2Uf(edgePenaltyMap);
      // The marks are registered under DegreeSixNodeReducer.MarkedEdgesKey only while base.PNic
      // runs.
      planarGraph.Context.AddItemData(DegreeSixNodeReducer.MarkedEdgesKey, groupAncestorsMap);
      base.PNic();
      planarGraph.Context.Remove(DegreeSixNodeReducer.MarkedEdgesKey);
      orthogonalRepresentation.GetGraph().DisposeDataMap(edgePenaltyMap);
    }

    private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GroupAncestorEdges
    {
      get
      {
        // Each read walks the whole hierarchy again and returns a new list.
        var col = new GroupEdgeCollector(this);

        VisitorTreeTraversal.Visit(col, groupHierarchy);

        return col.Edges;
      }
    }

    #region Nested Types

    private sealed class GroupEdgeCollector : ITreeNodeVisitor
    {
      internal readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> Edges;

      private readonly PenaltyOrderedEdgeRouter parent;


      public void jNDY(IVisitorNode node)
      {
        if (node.ONDL())
          return;

        if (node.nNDE())
          return;

        zaldaNia.Layout.Graph.Node groupNode = ((GraphVisitorNode)node).ggdR();

        // For each part that passes both checks above, every saved edge of its node from the grid
        // is added, so an edge saved at two groups appears twice.
        foreach (zaldaNia.Layout.Graph.Edge edge in parent.routingGrid.GetSavedEdges(groupNode))
        {
          Edges.Add(edge);
        }
      }

      public GroupEdgeCollector(PenaltyOrderedEdgeRouter parent)
      {
        this.parent = parent;
        Edges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      }
    }

    #endregion
  }
}
