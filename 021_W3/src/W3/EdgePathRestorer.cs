using System;
using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// Restores the paths of the given edges from their routed replacement edges
  /// and fits the group nodes to the bends of their edges.
  /// </summary>
  internal sealed class EdgePathRestorer
  {
    private readonly PlanarEmbeddingData routingGrid;
    private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
    private readonly GroupVisitorTree groupHierarchy;
    private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges;

    public EdgePathRestorer(PlanarEmbeddingData grid, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> externalEdges)
    {
      routingGrid = grid;
      graph = routingGrid.GetGraph();
      groupHierarchy = routingGrid.GetHierarchy();
      edges = externalEdges;
    }

    /// <summary>
    /// Fits the group nodes of the given grid and restores the paths of the given edges.
    /// </summary>
    public static void Restore(PlanarEmbeddingData grid, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> externalEdges)
    {
      var stubEmbedder = new EdgePathRestorer(grid, externalEdges);
      stubEmbedder.b2zJ();
    }

    /// <summary>
    /// Performs the stub embedding
    /// </summary>
    public void b2zJ()
    {
      FitGroupNodes();
      EmbedEdgePaths();
    }

    /// <summary>
    /// Assigns each edge the path collected from its replacement edges.
    /// </summary>
    private void EmbedEdgePaths()
    {
      foreach (zaldaNia.Layout.Graph.Edge edge in edges)
      {
        var path = new System.Collections.Generic.List<zaldaNia.Geometry.PointD>();
        zaldaNia.Layout.Graph.Edge baseEdge = edge;

        // An original edge removed by splitting is reinserted first, so its path can be set on the
        // graph.
        if (!graph.Contains(baseEdge))
        {
          graph.Reinsert(baseEdge);
        }
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges = routingGrid.GetEdgeChain(baseEdge);
        if (newEdges != null)
        {
          // For a split edge, the paths of both halves are joined in order, so the dummy node
          // location appears only as part of the two half paths.
          AddPathPoints(newEdges.First, path);
          AddPathPoints(newEdges.Last, path);
        }
        else
        {
          AddPathPoints(baseEdge, path);
        }

        GraphPathHelpers.SetPathPoints(baseEdge, path.ToArray());
      }
    }

    /// <summary>
    /// Determines locations for the path based on the given new edge.
    /// </summary>
    private void AddPathPoints(zaldaNia.Layout.Graph.Edge renamedEdge, System.Collections.Generic.List<zaldaNia.Geometry.PointD> path)
    {
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges = null;
      zaldaNia.Layout.Graph.Edge originalEdge = routingGrid.GetSingleEdge(renamedEdge);
      if (originalEdge != null)
      {
        newEdges = routingGrid.GetEdgeList(originalEdge);
        // When the edge maps back to an original, the grid's excluded edges are dropped from the
        // chain, if the grid recorded one.
        newEdges?.RemoveAll(IsExcludedEdge);
      }
      else
      {
        newEdges = routingGrid.GetEdgeList(renamedEdge);
      }
      if (newEdges == null)
      {
        // With no chain recorded, the edge's own ports and bends form the path.
        newEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>(renamedEdge);
      }

      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> pathEdges = newEdges;
      path.Add(pathEdges.First.SourcePortLocation);
      foreach (zaldaNia.Layout.Graph.Edge edge in pathEdges)
      {
        foreach (zaldaNia.Layout.Graph.Bend bend in edge.Bends)
        {
          path.Add(bend.Location);
        }
      }
      path.Add(pathEdges.Last.TargetPortLocation);
    }

    /// <summary>
    /// Reinserts the group nodes and fits each of them to the bounds of the bends of its edges.
    /// </summary>
    private void FitGroupNodes()
    {
      VisitorTreeTraversal.Visit(new GroupNodeFitter(this), groupHierarchy);
    }

    private bool IsExcludedEdge(zaldaNia.Layout.Graph.Edge edge)
    {
      return routingGrid.IsDeleted(edge);
    }

    #region Nested Types

    private sealed class GroupNodeFitter : ITreeNodeVisitor
    {
      private readonly EdgePathRestorer parent;

      public void jNDY(IVisitorNode part)
      {
        if (part.ONDL())
          return;

        if (part.nNDE())
          return;

        zaldaNia.Layout.Graph.Node node = ((GraphVisitorNode)part).ggdR();
        // Group nodes are reinserted before fitting, since only the graph holds their layout.
        parent.graph.Reinsert(node);

        double tmpX;
        double tmpY;
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;

        foreach (zaldaNia.Layout.Graph.Edge edge in parent.routingGrid.GetSavedEdges(node))
        {
          foreach (zaldaNia.Layout.Graph.Bend bend in edge.Bends)
          {
            tmpX = bend.X;
            tmpY = bend.Y;

            if (tmpX < minX)
            {
              minX = tmpX;
            }
            if (tmpX > maxX)
            {
              maxX = tmpX;
            }
            if (tmpY < minY)
            {
              minY = tmpY;
            }
            if (tmpY > maxY)
            {
              maxY = tmpY;
            }
          }
        }

        // Bounds come only from bends, so a group whose edges have no bends stays at MaxValue and
        // MinValue and receives an invalid size.
        node.Layout.SetSize(maxX - minX, maxY - minY);
        node.Layout.SetLocation(minX, minY);
      }

      internal GroupNodeFitter(EdgePathRestorer parent)
      {
        this.parent = parent;
      }
    }

    #endregion
  }
}
