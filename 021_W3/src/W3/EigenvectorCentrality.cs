/*
 * Computes eigenvector centrality by power iteration over neighbor index lists. Calculate first
 * passes the graph and a LayoutGraphHider to ClusteringCoefficient.HideSelfLoopsAndMultiEdges,
 * then builds one neighbor list per node. ComputeEigenvector starts PowerIteration from random
 * vectors and returns the vector once two rounds agree. Calculate writes each node's entry into
 * nodeData by node index and finally unhides every edge the hider hid.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class EigenvectorCentrality
  {
    private EigenvectorCentrality()
    {
    }

    /// <summary>
    /// Returns true and writes the converged values on success. If no attempt converges, it writes
    /// 0 for every node and returns false. An empty graph returns true without writing anything.
    /// </summary>
    internal static bool Calculate(LayoutGraph graph, IMapper<Node, double> nodeData, double nodeDataTolerance = 1e-3)
    {
      if (graph.Nodes.Count == 0)
      {
        return true;
      }

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      ClusteringCoefficient.HideSelfLoopsAndMultiEdges(graph, hider, false);

      int[][] matrix = CreateAdjacencyLists(graph);

      // The tolerance is clamped from below, so a caller's 0 becomes 1e-8 and convergence stays
      // reachable in float arithmetic.
      double tolerance = Math.Max(nodeDataTolerance, 1e-8);
      float[] eigenvector = ComputeEigenvector(matrix, tolerance);

      bool result = eigenvector != null;
      foreach (Node node in graph.Nodes)
      {
        // The adjacency lists are indexed by node.Index, so the eigenvector entries are too.
        double data = result ? eigenvector[node.Index] : 0d;
        nodeData[node] = data;
      }

      hider.UnhideAll();

      return result;
    }

    /// <summary>
    /// Entry i lists the indices of the neighbors of the node with index i. This sparse form stands
    /// in for the adjacency matrix in MatrixMult.
    /// </summary>
    private static int[][] CreateAdjacencyLists(LayoutGraph graph)
    {
      int[][] result = new int[graph.Nodes.Count][];
      foreach (Node node in graph.Nodes)
      {
        ILinkedItemEnumerable<Node> opposites = node.Neighbors;
        int[] opp = new int[opposites.Count];
        int j = 0;
        foreach (Node opposite in opposites)
        {
          opp[j++] = opposite.Index;
        }

        result[node.Index] = opp;
      }

      return result;
    }

    /// <summary>
    /// The generator uses the fixed seed 42, so results are repeatable. The second attempt
    /// continues the same random stream from a different start vector, and null means both attempts
    /// hit the round limit.
    /// </summary>
    private static float[] ComputeEigenvector(int[][] matrix, double nodeDataTolerance)
    {
      int size = matrix.Length;

      RandomSource random = new RandomSource(42L);

      for (int cnt = 0; cnt < 2; ++cnt)
      {
        float[] eigenvector = new float[size];
        for (int i = 0; i < size; ++i)
        {
          eigenvector[i] = random.yEZ();
        }

        float[] result = PowerIteration(matrix, eigenvector, nodeDataTolerance);
        if (result != null)
        {
          return result;
        }
      }

      return null;
    }

    /// <summary>
    /// Works in place: the returned array is the normalized start vector after the last round.
    /// Returns null after 500 rounds without convergence.
    /// </summary>
    private static float[] PowerIteration(int[][] matrix, float[] eigenvector, double nodeDataTolerance)
    {
      int size = matrix.Length;
      Normalize(eigenvector);

      float[] tmp = new float[size];
      float[] previous = new float[size];
      // Each round applies the matrix twice and compares the double-step vector with the vector
      // the round started from. On a bipartite graph a single step can flip between two states
      // forever, while the double step still settles.
      for (int i = 0; i < 500; ++i)
      {
        Array.Copy(eigenvector, previous, size);
        MatrixMult(matrix, eigenvector, tmp);
        MatrixMult(matrix, tmp, eigenvector);
        Normalize(tmp);
        Normalize(eigenvector);

        if (IsFinished(previous, eigenvector, nodeDataTolerance))
        {
          return eigenvector;
        }
      }

      return null;
    }

    /// <summary>
    /// Scales the vector so that its entry of largest magnitude becomes exactly 1, keeping its
    /// sign. For example, {2, -4} becomes {-0.5, 1}. An all-zero vector, as on a graph without
    /// edges, stays all zero.
    /// </summary>
    private static void Normalize(float[] vec)
    {
      // find max value
      double max = 0;
      for (int i = 0; i < vec.Length; ++i)
      {
        if (Math.Abs(vec[i]) > Math.Abs(max))
        {
          max = vec[i];
        }
      }

      if (max == 0)
      {
        return;
      }

      // scale
      double factor = 1 / max;
      for (int i = 0; i < vec.Length; ++i)
      {
        vec[i] = (float) (vec[i] * factor);
      }
    }

    /// <summary>
    /// Multiplies by the adjacency matrix: each dest[i] is the sum of source over node i's
    /// neighbors. For example, a node with neighbors {1, 2} and source {_, 0.5, 1} gets 1.5.
    /// </summary>
    private static void MatrixMult(int[][] matrix, float[] source, float[] dest)
    {
      for (int i = 0; i < matrix.Length; ++i)
      {
        int[] opps = matrix[i];
        float val = 0;
        for (int j = 0; j < opps.Length; ++j)
        {
          val += source[opps[j]];
        }

        dest[i] = val;
      }
    }

    /// <summary>
    /// Uses the maximum norm, so convergence needs every entry to lie within eps of its previous
    /// value. Arrays of different length throw.
    /// </summary>
    private static bool IsFinished(float[] orig, float[] computed, double eps)
    {
      if (orig.Length != computed.Length)
      {
        throw new ArgumentException();
      }

      for (int i = 0; i < orig.Length; ++i)
      {
        if (Math.Abs(orig[i] - computed[i]) > eps)
        {
          return false;
        }
      }

      return true;
    }
  }
}
