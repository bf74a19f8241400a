using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Utils;

using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Builds a structure graph that holds one node for each cluster of the embedding
  /// and one weighted edge for each edge that bounds a cluster.
  /// </summary>
  internal class ClusterStructureGraphBuilder
  {
    protected PlanarEmbeddingData data;
    protected LayoutGraph originalGraph;
    protected LayoutGraph structureGraph;
    protected GroupVisitorTree hierarchy;

    private readonly IMapper<Edge, Edge> structureToOriginalEdgeMap;
    private readonly IMapper<Edge, Edge> originalToStructureEdgeMap;
    private readonly IDictionary<Face, Node> cluster2NodeMap;
    private readonly IMapper<Node, Face> node2ClusterMap;
    private readonly IMapper<Edge, int?> structureEdgeWeights;

    public ClusterStructureGraphBuilder(PlanarEmbeddingData data)
    {
      this.data = data;
      originalGraph = data.GetGraph();
      hierarchy = data.GetHierarchy();
      // create the structure graph
      structureGraph = LayoutGraph.CreateStructureGraph();

      // set up correspondence maps between structure and original graph
      structureToOriginalEdgeMap = structureGraph.CreateEdgeDataMap<Edge>();
      originalToStructureEdgeMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
      cluster2NodeMap = new Myk<Face, Node>();
      node2ClusterMap = structureGraph.CreateNodeDataMap<Face>();
      structureEdgeWeights = structureGraph.CreateEdgeDataMap<int?>();
    }

    /// <summary>
    /// Takes care of deleting all the data maps that were created.
    /// </summary>
    public virtual void Dispose()
    {
      structureGraph.DisposeDataMap(structureToOriginalEdgeMap);
      originalGraph.DisposeDataMap(originalToStructureEdgeMap);
      cluster2NodeMap.Clear();
      structureGraph.DisposeDataMap(node2ClusterMap);
      structureGraph.DisposeDataMap(structureEdgeWeights);
      structureGraph.Clear();
    }

    /// <summary>
    /// Returns the edge of the structure graph that corresponds to the edge
    /// <paramref name="e"/> of the original graph.
    /// </summary>
    public Edge GetStructureEdge(Edge e)
    {
      return originalToStructureEdgeMap[e];
    }

    /// <summary>
    /// Returns the edge of the original graph that corresponds to the edge <paramref name="e"/>
    /// of the structure graph.
    /// </summary>
    public Edge GetOriginalEdge(Edge e)
    {
      return structureToOriginalEdgeMap[e];
    }

    /// <summary>
    /// Returns the node in the structure graph that corresponds to the cluster
    /// <paramref name="c"/> of the original graph.
    /// </summary>
    public Node GetNodeForCluster(Face c)
    {
      return cluster2NodeMap[c];
    }

    /// <summary>
    /// Returns the cluster of the original graph that corresponds to the node <paramref name="n"/>
    /// of the structure graph.
    /// </summary>
    public Face GetClusterForNode(Node n)
    {
      return node2ClusterMap[n];
    }

    /// <summary>
    /// Returns the weight of the specified edge in the structure graph.
    /// </summary>
    public int GetWeight(Edge m)
    {
      // Edges with no stored weight count as weight 1.
      if (!structureEdgeWeights[m].HasValue)
      {
        return 1;
      }
      return structureEdgeWeights[m].Value;
    }

    /// <summary>
    /// Sets up the correspondence maps between the edges of the original graph
    /// and the edges of the structure graph.
    /// </summary>
    protected void SetCorrespondingEdges(Edge oe, Edge se)
    {
      structureToOriginalEdgeMap[se] = oe;
      originalToStructureEdgeMap[oe] = se;
    }

    /// <summary>
    /// Sets up the correspondence maps between the clusters of the original graph
    /// and the nodes of the structure graph.
    /// </summary>
    protected void SetCorrespondingClusterToNode(Face c, Node n)
    {
      cluster2NodeMap[c] = n;
      node2ClusterMap[n] = c;
    }

    /// <summary>
    /// Constructs the structure graph for the current clusters.
    /// </summary>
    public void CreateStructureGraph()
    {
      // Clearing both the graph and the cluster map drops nodes left from an earlier call, so that
      // stale clusters do not map to deleted nodes.
      structureGraph.Clear();
      cluster2NodeMap.Clear();

      // compute the clusters
      data.CalculateClusters();

      PlanarizationInfo cp = data.GetEmbedding();
      // All cluster nodes must exist before the second pass, because an edge may point to a
      // cluster that comes later in the order.
      foreach (Face c in data.GetClusters())
      {
        // create a node in the structure graph
        Node node = structureGraph.CreateNode((Node) null, null);
        SetCorrespondingClusterToNode(c, node);
      }
      foreach (Face c in data.GetClusters())
      {
        // the corresponding node in the structure graph
        Node csn = GetNodeForCluster(c);
        
        // create edges in the structure graph for all edges of the cluster
        foreach (Edge e in c.GetEdges())
        {
          // the reverse edge in the original graph
          Edge ic = data.GetReverseEdge(e);
          //edge weight
          int pathLength = cp.GetSecondaryWeight(e);
            
          // the node of the cluster on the other side
          Node n = GetNodeForCluster(data.GetCluster(ic));

          // create an edge in the structure graph
          Edge se = structureGraph.CreateEdge(csn, n, null, RelativePosition.After, null, RelativePosition.After);
          // The weight comes from the embedding for the original edge and is read back through
          // GetWeight.
          structureEdgeWeights[se] = pathLength;
          SetCorrespondingEdges(e, se);
        }
      }
    }
  }
}
