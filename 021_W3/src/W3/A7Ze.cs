/*
 * Splits one interval along a node side among a batch of chunks, then among the edges inside each
 * chunk, and ends in a port offset for each edge. AllocateBatch gives each chunk a consecutive
 * sub-interval sized by its gaps and thickness. PlaceChunk spaces that chunk's edges evenly inside
 * it, and PlaceEdge passes each edge's box center to the inherited ApplyPortOffset.
 */
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using System.Collections.Generic;
  using System.Linq;

  internal class a7Ze : tgze
  {
    /// <inheritdoc/>
    public a7Ze([NotNull] HierarchicalLayoutContext layoutContext, [NotNull] HierarchicalSelfLoopRouter selfLoopSupport) : base(layoutContext, selfLoopSupport)
    {
    }

    protected override void AllocateBatch(Node node, O7DV side, List<X7TI> batch, NumberLineInterval interval, bool flag)
    {
      // Counts the free boxes that share the leftover space: one per port, minus one, plus the
      // count from V7tq. Example: chunks with 2 and 3 ports and V7tq of 1 give 2 + 3 - 1 + 1 = 5.
      int freeBoxCount = batch.Sum(chunk => chunk.GetPortCount()) - 1 + interval.V7tq();

      double sizeSum = batch.Sum(chunk => chunk.GetThickness());

      // Stretch only if there is enough space.
      bool doStretch = interval.I7tc() >= sizeSum - 0.001;
      // The 0.001 tolerance lets a tiny rounding shortfall still count as enough. Example: I7tc of
      // 14 and thicknesses summing to 4 leave 10 to cover, which is 10 / 5 = 2 per free box.
      double spaceToCover = doStretch ? interval.I7tc() - sizeSum : interval.I7tc();

      double freeBoxSize = freeBoxCount > 0 ? spaceToCover / freeBoxCount : 0;

      double chunkStart = interval.Start;
      foreach (X7TI chunk in batch)
      {
        bool first = chunk == batch.First();
        bool last = chunk == batch.Last();

        // Every chunk except the first gets a leading box; the first gets one only when r7tT
        // holds. Only the last chunk can get a trailing box, and only when H7tH holds.
        bool beforeChunk = !first || interval.r7tT();
        bool afterChunk = last && interval.H7tH();
        // Example: a middle chunk with 2 gaps and thickness 3, while stretching with box size 2,
        // needs (2 + 1) * 2 + 3 = 9.
        double requiredInterval = (chunk.GetGapCount() + (beforeChunk ? 1 : 0) + (afterChunk ? 1 : 0)) * freeBoxSize + (doStretch ? chunk.GetThickness() : 0);
        double chunkEnd = chunkStart + requiredInterval;

        NumberLineInterval ch = new NumberLineInterval(chunkStart, chunkEnd, beforeChunk, afterChunk);
        PlaceChunk(node, side, chunk, ch, doStretch, flag);

        chunkStart = chunkEnd;
      }
    }

    private void PlaceChunk([NotNull] Node node, O7DV nodeSide, [NotNull] X7TI chunk, [NotNull] NumberLineInterval interval, bool stretch, bool flag)
    {
      if (chunk.Edges.Count == 0)
      {
        return;
      }

      // Find maximal space after each edge.
      double afterSpace = ComputeSpacing(interval.I7tc(), chunk.GetThickness(), chunk.GetGapCount() + interval.V7tq(), stretch);

      double smallStart = interval.Start;

      if (interval.r7tT())
      {
        smallStart += afterSpace;
      }

      // if there is only one edge we have to put it in the middle
      if (chunk.Edges.Count == 1)
      {
        Edge edge = chunk.Edges.First();

        double beforeEdgeBox = stretch ? chunk.GetThickness() : 0;
        PlaceEdge(node, nodeSide, flag, smallStart, beforeEdgeBox, edge);
        return;
      }

      foreach (Edge edge in chunk.Edges)
      {
        double beforeEdgeBox = stretch ? GetEdgeThickness(edge) : 0;

        PlaceEdge(node, nodeSide, flag, smallStart, beforeEdgeBox, edge);

        // The next edge starts after this edge's box plus one spacing step; without stretching the
        // boxes are 0, so edges sit exactly afterSpace apart.
        smallStart += afterSpace + beforeEdgeBox;
      }
    }

    private void PlaceEdge([NotNull] Node node, O7DV nodeSide, bool flag, double start, double boxSize, [NotNull] Edge edge)
    {
      double edgeStart = start + boxSize / 2;

      ApplyPortOffset(node, nodeSide, flag, edge, edgeStart);
    }

    private static double ComputeSpacing(double intervalSize, double chunkSize, double boxCount, bool stretch)
    {
      // The chunk size is subtracted only when stretching, since only then do the edge boxes
      // take up space.
      return (stretch ? intervalSize - chunkSize : intervalSize) / boxCount;
    }

    private double GetEdgeThickness([NotNull] Edge edge)
    {
      return LayoutContext.GetEdgeContext(edge).Thickness;
    }
  }
}
