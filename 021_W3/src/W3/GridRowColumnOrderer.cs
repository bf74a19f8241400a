using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>The criterion by which <see cref="GridRowColumnOrderer"/> orders rows or columns.</summary>
  internal enum GridOrderCriterion
  {
    /// <summary>By the barycenter of the positions of the neighbours.</summary>
    wbC
  }

  /// <summary>
  /// Orders the rows or the columns of a grid so that connected nodes come near each other: each
  /// movable row or column moves towards the mean position of the rows or columns its nodes are
  /// connected to, while fixed ones keep their place.
  /// </summary>
  internal static class GridRowColumnOrderer
  {
    /// <summary>The position of one row or column, shared by all its nodes.</summary>
    internal sealed class RowColumnPosition
    {
      private int position;
      private readonly bool movable;

      internal RowColumnPosition(int position, bool movable)
      {
        this.position = position;
        this.movable = movable;
      }

      /// <summary>Sets the position.</summary>
      internal void r532(int value) => position = value;

      /// <summary>Gets the position.</summary>
      internal int o53W() => position;

      internal bool IsMovable => movable;
    }

    /// <summary>Reorders the movable positions in at most the given number of rounds.</summary>
    internal static void Hbh(LayoutGraph graph, IMapper<Node, RowColumnPosition> positions, int rounds, GridOrderCriterion criterion)
    {
      var holders = new List<RowColumnPosition>();
      var seen = new HashSet<RowColumnPosition>();
      foreach (Node node in graph.Nodes)
      {
        RowColumnPosition holder = positions[node];
        if (holder != null && seen.Add(holder))
        {
          holders.Add(holder);
        }
      }
      var movable = holders.Where(h => h.IsMovable).ToList();
      if (movable.Count < 2)
      {
        return;
      }
      for (int round = 0; round < rounds; round++)
      {
        var sum = new Dictionary<RowColumnPosition, double>();
        var count = new Dictionary<RowColumnPosition, int>();
        foreach (Edge edge in graph.Edges)
        {
          RowColumnPosition a = positions[edge.Source], b = positions[edge.Target];
          if (a == null || b == null || a == b)
          {
            continue;
          }
          Add(sum, count, a, b.o53W());
          Add(sum, count, b, a.o53W());
        }
        // Holders without neighbours keep their own position as barycenter.
        var order = movable
            .OrderBy(h => count.TryGetValue(h, out int c) ? sum[h] / c : h.o53W())
            .ThenBy(h => h.o53W())
            .ToList();
        var slots = movable.Select(h => h.o53W()).OrderBy(p => p).ToList();
        bool changed = false;
        for (int i = 0; i < order.Count; i++)
        {
          if (order[i].o53W() != slots[i])
          {
            order[i].r532(slots[i]);
            changed = true;
          }
        }
        if (!changed)
        {
          break;
        }
      }
    }

    private static void Add(Dictionary<RowColumnPosition, double> sum, Dictionary<RowColumnPosition, int> count, RowColumnPosition holder, int neighbourPosition)
    {
      sum[holder] = (sum.TryGetValue(holder, out double s) ? s : 0) + neighbourPosition;
      count[holder] = (count.TryGetValue(holder, out int c) ? c : 0) + 1;
    }
  }
}
