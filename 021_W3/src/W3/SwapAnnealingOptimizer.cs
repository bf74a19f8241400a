/*
 * Improves a layered arrangement by simulated annealing in which each move exchanges the centers
 * of two nodes on the same level, with a TabularSwapScorer supplying the cost. Optimize
 * initializes the scorer and creates identical starting candidates. Improve then runs rounds in
 * which RunRound anneals each candidate from its own positions, ranks the results by ug9M and
 * keeps the best few plus the overall best. Swap brackets every exchange with the scorer's
 * BeforeSwap and AfterSwap so the score can be updated incrementally. LevelDistanceCost uses these
 * hooks for a penalty derived from edges and other levels' bounds. CountCrossings counts node–edge
 * and edge–edge intersections separately.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using zaldaNia.Analysis;
using static zaldaNia.Analysis.LayoutGraphAlgorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
namespace W3 {
  /**
   * Optimizes a layered layout using simulated annealing.
   * Neighbouring solutions are found by swapping the positions of two nodes in a level.
   */
  internal sealed class SwapAnnealingOptimizer {
    public static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> MarkerKey = bXdP.yXW7;

    private readonly TabularSwapScorer costFunction;
    private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
    private readonly RandomSource random;

    /**
     * Decides whether a swap of two nodes may be kept.
     */
    public System.Func<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node, int[], bool> SwapFilter {
      get { return swapFilter; }
      set { swapFilter = value; }
    }

    /// <summary>
    /// By default every swap is kept, leaving the decision to the cost and Accept.
    /// </summary>
    private System.Func<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node, int[], bool> swapFilter = (first, second, positions) => true;

    /**
     * The callback that is invoked when a new better solution is found.
     */
    public System.Action<AnnealingSolution> ImprovementCallback {
      get { return improvementCallback; }
      set { improvementCallback = value; }
    }

    /// <summary>
    /// A no-op default lets Improve invoke the callback without a null check.
    /// </summary>
    private System.Action<AnnealingSolution> improvementCallback = solution => { };
    /// <summary>
    /// With this default, the temperature schedule in Anneal is what actually bounds the work.
    /// </summary>
    private int maxIterations = 2147483647;
    private int maxRounds = 1000;

    public SwapAnnealingOptimizer(zaldaNia.Layout.Graph.LayoutGraph graph, RandomSource random, TabularSwapScorer costFunction) {
      this.graph = graph;
      this.random = random;
      this.costFunction = costFunction;
    }

    public TabularSwapScorer CostFunction {
      get { return costFunction; }
    }

    /**
     * Executes simulated annealing on the graph starting at the current arrangement and returns the cost of the resulting arrangement.
     * <param name="levels">the levels whose nodes may be swapped</param>
     * <param name="positions">the node positions, updated with every kept swap</param>
     * <param name="isCanceled">tells whether the optimization should stop</param>
     * <returns>the cost of the resulting arrangement</returns>
     */
    private double Anneal(System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> levels, int[] positions, System.Func<bool> isCanceled) {
      // Prepare must run before the first CalculateScore so that the scorer's incremental state
      // matches the graph as it is now.
      CostFunction.Prepare(graph);
      double currentCost = CostFunction.CalculateScore();
      // Steps per temperature level are twice the node count, at least 2; 30 nodes give 60 steps.
      int stepsPerTemperature = System.Math.Max(2, (int)(2 * graph.Nodes.Count));
      double temperature = 10;
      // The temperature starts at 10 and is multiplied by 0.85 while above 1, giving 15 levels,
      // the last about 1.03. Cancellation is only checked between levels.
      for (int iteration = 0; iteration < MaxIterations && temperature > 1 && !isCanceled.Invoke(); temperature *= 0.85) {
        for (int step = 0; step < stepsPerTemperature && iteration < MaxIterations; step++, iteration++) {
          System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> level = levels[random.PNoX(levels.Count)];
          System.Tuple<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> pair = PickPair(level);
          zaldaNia.Layout.Graph.Node first = pair.Item1;
          zaldaNia.Layout.Graph.Node second = pair.Item2;
          // The swap is applied to the graph before scoring, and the scorer sees it through the
          // hooks.
          Swap(first, second, positions, CostFunction);
          double newCost = CostFunction.CalculateScore();
          // A filtered-out swap is undone regardless of its cost.
          if (SwapFilter(first, second, positions)) {
            // A zero cost ends annealing at once and keeps this swap, skipping all remaining
            // steps.
            if (newCost == 0) {
              return newCost;
            }
            double delta = newCost - currentCost;
            if (Accept(delta, temperature, random)) {
              currentCost = newCost;
            } else {
              // Swapping the same pair again restores both centers, both positions and the
              // scorer's state.
              Swap(first, second, positions, CostFunction);
            }
          } else {
            Swap(first, second, positions, CostFunction);
          }
        }
      }
      return currentCost;
    }

    private static void Swap(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second, int[] positions, TabularSwapScorer cost) {
      // BeforeSwap runs while the nodes are still at their old centers and AfterSwap runs at the
      // new ones, so a scorer can subtract old contributions and add new ones.
      cost.BeforeSwap(first, second);
      zaldaNia.Geometry.PointD firstCenter = first.Layout.Center;
      zaldaNia.Geometry.PointD secondCenter = second.Layout.Center;
      first.Layout.Center = secondCenter;
      second.Layout.Center = firstCenter;
      // Positions are indexed by node Index, not by position within the level.
      int position = positions[first.Index];
      positions[first.Index] = positions[second.Index];
      positions[second.Index] = position;
      cost.AfterSwap(first, second);
    }

    /// <summary>
    /// Improvements are always accepted. Otherwise the Metropolis rule applies: a delta of 2 at
    /// temperature 10 gives exp(-0.2) ≈ 0.82, and a delta of 0 gives 1, which passes whenever the
    /// drawn threshold is at most 1.
    /// </summary>
    private bool Accept(double delta, double temperature, RandomSource random) {
      if (delta < 0) {
        return true;
      }
      double probability = System.Math.Exp(-delta / temperature);
      double threshold = random.NextDouble();
      return probability >= threshold;
    }

    /**
     * Picks two distinct randomly chosen nodes of a level.
     * <param name="level">the current level, whose first chosen node is moved to its end</param>
     * <returns>the two chosen nodes</returns>
     */
    private System.Tuple<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> PickPair(System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> level) {
      // Moving the first pick to the end and drawing the second from an index bound of Count-1
      // keeps the second pick off the first, provided PNoX stays below its bound.
      int index = random.PNoX(level.Count);
      zaldaNia.Layout.Graph.Node first = level[index];
      zaldaNia.Layout.Graph.Node last = level[level.Count - 1];
      level[index] = last;
      level[level.Count - 1] = first;
      zaldaNia.Layout.Graph.Node second = level[random.PNoX(level.Count - 1)];
      return new System.Tuple<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node>(first, second);
    }

    /**
     * Optimizes the layout starting from the current arrangement.
     * <param name="levels">The levels whose nodes may be swapped</param>
     * <param name="candidateCount">The number of initial candidate solutions</param>
     * <param name="rounds">The number of rounds to optimize for</param>
     * <param name="keepCount">The number of best candidates kept after each round</param>
     * <param name="isCanceled">tells whether the optimization should stop</param>
     * <returns>the best solution found</returns>
     */
    internal AnnealingSolution Optimize(System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> levels, int candidateCount, int rounds, int keepCount, System.Func<bool> isCanceled) {
      // The scorer is initialized before CreateCandidates, which already asks it for a score.
      CostFunction.Initialize(graph, levels);
      System.Collections.Generic.List<AnnealingSolution> candidates = CreateCandidates(candidateCount);
      return Improve(levels, candidates, rounds, keepCount, isCanceled);
    }

    private System.Collections.Generic.List<AnnealingSolution> CreateCandidates(int count) {
      System.Collections.Generic.List<AnnealingSolution> candidates = new System.Collections.Generic.List<AnnealingSolution>();
      // Every candidate starts from the same identity positions and the same current score.
      double cost = CostFunction.CalculateScore();
      int[] positions = new int[graph.Nodes.Count];
      for (int i = 0; i < positions.Length; i++) {
        positions[i] = i;
      }
      for (int i = 0; i < count; i++) {
        candidates.Add(new AnnealingSolution(graph, positions, cost));
      }
      return candidates;
    }

    /**
     * <param name="levels">The levels whose nodes may be swapped</param>
     * <param name="candidates">The initial candidate solutions</param>
     * <param name="rounds">The number of rounds to optimize for</param>
     * <param name="keepCount">The number of best candidates kept after each round</param>
     * <param name="isCanceled">tells whether the optimization should stop</param>
     * <returns>The solution with the lowest cost, which is also applied to the graph</returns>
     */
    internal AnnealingSolution Improve(System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> levels, System.Collections.Generic.List<AnnealingSolution> candidates, int rounds, int keepCount, System.Func<bool> isCanceled) {
      System.Collections.Generic.List<AnnealingSolution> current = candidates;
      AnnealingSolution best = candidates[0];
      for (int round = 0; round < rounds && !isCanceled.Invoke(); round++) {
        current = RunRound(levels, current, isCanceled);
        // Sorting ascending by ug9M puts the lowest at index 0.
        current.Sort((x, y) => x.ug9M.CompareTo(y.ug9M));
        AnnealingSolution roundBest = current[0];
        // The <= lets a different solution with equal ug9M replace best and fire the callback. The
        // reference check stops an unchanged best from being announced again.
        if (roundBest.ug9M <= best.ug9M && (object)roundBest != (object)best) {
          best = roundBest;
          ImprovementCallback(roundBest);
        }
        if (best.ug9M == 0) {
          break;
        }
        foreach (AnnealingSolution candidate in current) {
          // Hg9x counts down once per round; a candidate still holding Int32.MaxValue is first set
          // to 5. RunRound keeps a candidate over a result that does not lower ug9M only while its
          // Hg9x is positive.
          if (candidate.Hg9x == System.Int32.MaxValue) {
            candidate.Hg9x = 5;
          } else {
            candidate.Hg9x--;
          }
        }
        // Only the keepCount lowest survive, and best is appended, so best can appear twice in the
        // next round.
        current = current.GetRange(0, System.Math.Min(current.Count, keepCount));
        current.Add(best);
      }
      // The best solution gets Lg9u before it is returned.
      best.Lg9u();
      return best;
    }

    /// <summary>
    /// Node–edge hits count only when the edge is not attached to that node. Edge–edge hits count
    /// only when the edges share no endpoint, judged by source and target.
    /// </summary>
    public static int CountCrossings(zaldaNia.Layout.Graph.LayoutGraph graph) {
      System.Collections.Generic.IEnumerable<zaldaNia.Analysis.LayoutGraphAlgorithms.Intersection> intersections = IntersectionFinder.FindIntersections(graph, zaldaNia.Analysis.IntersectionItemTypes.Node | zaldaNia.Analysis.IntersectionItemTypes.Edge, null);
      int count = 0;
      // The three checks exclude one another by item type, so each intersection adds at most one,
      // and node–node intersections add nothing.
      foreach (zaldaNia.Analysis.LayoutGraphAlgorithms.Intersection intersection in intersections) {
        zaldaNia.Layout.Graph.Node firstNode = intersection.Item1 as zaldaNia.Layout.Graph.Node;
        zaldaNia.Layout.Graph.Edge secondEdge;
        if (firstNode != null) {
          secondEdge = intersection.Item2 as zaldaNia.Layout.Graph.Edge;
          if (secondEdge != null && (object)secondEdge.Source != (object)firstNode && (object)secondEdge.Target != (object)firstNode) {
            count++;
          }
        }
        zaldaNia.Layout.Graph.Node secondNode = intersection.Item2 as zaldaNia.Layout.Graph.Node;
        zaldaNia.Layout.Graph.Edge firstEdge;
        if (secondNode != null) {
          firstEdge = intersection.Item1 as zaldaNia.Layout.Graph.Edge;
          if (firstEdge != null && (object)firstEdge.Source != (object)secondNode && (object)firstEdge.Target != (object)secondNode) {
            count++;
          }
        }
        zaldaNia.Layout.Graph.Edge edge = intersection.Item2 as zaldaNia.Layout.Graph.Edge;
        if (edge != null) {
          zaldaNia.Layout.Graph.Edge otherEdge = intersection.Item1 as zaldaNia.Layout.Graph.Edge;
          // Edges that share any endpoint, compared through the source and target fields, are not
          // counted.
          if (otherEdge != null && (object)edge.source != (object)otherEdge.source && (object)edge.source != (object)otherEdge.target && (object)edge.target != (object)otherEdge.source && (object)edge.target != (object)otherEdge.target) {
            count++;
          }
        }
      }
      return count;
    }

    private System.Collections.Generic.List<AnnealingSolution> RunRound(System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> levels, System.Collections.Generic.List<AnnealingSolution> candidates, System.Func<bool> isCanceled) {
      System.Collections.Generic.List<AnnealingSolution> results = new System.Collections.Generic.List<AnnealingSolution>();
      foreach (AnnealingSolution candidate in candidates) {
        if (isCanceled.Invoke()) {
          return results;
        }
        // Anneal writes into positions, so working on a copy leaves the candidate's kg9e
        // unchanged.
        int[] positions = new int[candidate.kg9e.Length];
        candidate.kg9e.CopyTo(positions, 0);
        // Anneal swaps the graph's current node centers, so it starts from the graph as left by
        // this Lg9u call.
        candidate.Lg9u();
        double cost = Anneal(levels, positions, isCanceled);
        AnnealingSolution result = new AnnealingSolution(graph, positions, cost);
        // A result that does not lower ug9M is discarded in favour of the candidate while the
        // candidate's Hg9x is positive.
        if (result.ug9M >= candidate.ug9M && candidate.Hg9x > 0) {
          result = candidate;
        }
        results.Add(result);
        // A zero ug9M ends the round early, and the remaining candidates are dropped from the
        // returned list.
        if (result.ug9M == 0) {
          return results;
        }
      }
      return results;
    }

    internal int MaxIterations {
      get { return maxIterations; }
      set { maxIterations = value; }
    }

    internal int MaxRounds {
      get { return maxRounds; }
      set { maxRounds = value; }
    }
  }

  /// <summary>
  /// Adds to the base crossing score a penalty summed over edges and other levels. It keeps the
  /// penalty current across swaps through the BeforeSwap and AfterSwap hooks.
  /// </summary>
  internal class LevelDistanceCost : TabularSwapScorer {
    private bool includeLabels;
    /// <summary>
    /// The arrays stay empty until Initialize fills them per level and per edge.
    /// </summary>
    private zaldaNia.Geometry.RectD[] levelBounds = new zaldaNia.Geometry.RectD[0];
    private int[] levelSizes = new int[0];
    private int[] edgeLevels = new int[0];
    private double penalty;

    public bool IncludeLabels {
      get { return includeLabels; }
      set { includeLabels = value; }
    }

    public LevelDistanceCost(bool flag, SwapObjective options, int first, int second) : base(flag, options, first, second) {}

    private void InitializeLevels(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> levels) {
      levelBounds = new zaldaNia.Geometry.RectD[levels.Count];
      levelSizes = new int[levels.Count];
      edgeLevels = new int[graph.Edges.Count];
      // -1 marks an edge whose endpoints do not both lie in a single level. Such an edge is then
      // penalized against every level.
      ArrayOps.Fill(edgeLevels, -1);
      for (int levelIndex = 0; levelIndex < levels.Count; levelIndex++) {
        System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> level = levels[levelIndex];
        zaldaNia.Geometry.RectD bounds = GetLevelBounds(graph, level);
        System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> levelNodes = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>(level);
        foreach (zaldaNia.Layout.Graph.Node node in level) {
          foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges) {
            if (levelNodes.Contains(edge.Target) && levelNodes.Contains(edge.Source)) {
              edgeLevels[edge.Index] = levelIndex;
            }
          }
        }
        levelSizes[levelIndex] = level.Count;
        levelBounds[levelIndex] = bounds;
      }
    }

    public override void Initialize(zaldaNia.Layout.Graph.LayoutGraph a, System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> b) {
      InitializeLevels(a, b);
      base.Initialize(a, b);
    }

    private zaldaNia.Geometry.RectD GetLevelBounds(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> level) {
      zaldaNia.Geometry.RectD bounds = zaldaNia.Geometry.RectD.Empty;
      foreach (zaldaNia.Layout.Graph.Node node in level) {
        bounds = zaldaNia.Geometry.RectD.Add(GetNodeBounds(graph, node), bounds);
      }
      return bounds;
    }

    /// <summary>
    /// Sums the edge's relative distance to each level except its own, weighted by that level's
    /// node count. A value of 0.1 against a level of 4 nodes adds 0.4.
    /// </summary>
    private double GetEdgePenalty(zaldaNia.Layout.Graph.Edge edge) {
      int ownLevel = edgeLevels[edge.Index];
      double result = 0;
      for (int levelIndex = 0; levelIndex < levelBounds.Length; levelIndex++) {
        zaldaNia.Geometry.RectD bounds = levelBounds[levelIndex];
        if (levelIndex != ownLevel) {
          int size = levelSizes[levelIndex];
          result += GetRelativeDistance(bounds, edge) * size;
        }
      }
      return result;
    }

    private static double GetRelativeDistance(zaldaNia.Geometry.RectD bounds, zaldaNia.Layout.Graph.Edge edge) {
      zaldaNia.Layout.Graph.NodeLayout source = edge.Source.Layout;
      zaldaNia.Layout.Graph.NodeLayout target = edge.Target.Layout;
      double distance = ggaX.Kga5(bounds.GetTopLeft(), bounds.GetBottomRight(), source.CenterX, source.CenterY, target.CenterX, target.CenterY);
      // The squared Kga5 value is divided by the squared diagonal of the bounds. A value of 3 with
      // 6x8 bounds gives 9/100 = 0.09.
      return distance * distance / (bounds.Width * bounds.Width + bounds.Height * bounds.Height);
    }

    /// <summary>
    /// Sums the penalties of all edges at either node, which are the only edges a swap of these two
    /// nodes can move.
    /// </summary>
    private double GetPenalty(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second) {
      double result = 0;
      foreach (zaldaNia.Layout.Graph.Edge edge in first.Edges) {
        result += GetEdgePenalty(edge);
      }
      foreach (zaldaNia.Layout.Graph.Edge edge in second.Edges) {
        // An edge joining the two nodes was already counted from first, so it is skipped here.
        if ((object)edge.Opposite(second) != (object)first) {
          result += GetEdgePenalty(edge);
        }
      }
      return result;
    }

    private zaldaNia.Geometry.RectD GetNodeBounds(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node node) {
      // Level bounds use margin-inclusive node bounds, widened by the node's label bounds when
      // IncludeLabels is set. They are computed once in Initialize and not refreshed by swaps.
      zaldaNia.Geometry.RectD bounds = NodeMarginSupport.GetBoundsWithMargins(graph, node);
      if (IncludeLabels) {
        foreach (zaldaNia.Layout.Graph.NodeLabel label in node.Labels) {
          bounds = zaldaNia.Geometry.RectD.Add(bounds, zaldaNia.Geometry.OrientedRectangleExtensions.GetBounds(label.Layout));
        }
      }
      return bounds;
    }

    public override void Prepare(zaldaNia.Layout.Graph.LayoutGraph a) {
      base.Prepare(a);
      // The penalty is rebuilt from scratch on each Prepare and added on top of the base crossing
      // score.
      penalty = 0;
      foreach (zaldaNia.Layout.Graph.Edge edge in a.Edges) {
        if (OptimizesCrossings()) {
          penalty += GetEdgePenalty(edge);
        }
      }
      SetCrossingScore(GetCrossingScore() + penalty);
    }

    public override void BeforeSwap(zaldaNia.Layout.Graph.Node a, zaldaNia.Layout.Graph.Node b) {
      base.BeforeSwap(a, b);
      if (OptimizesCrossings()) {
        // The touched edges' penalty is removed here at the old centers, and AfterSwap adds it
        // back at the new ones. If it goes from 0.4 to 0.1, the crossing score drops by 0.3.
        double change = GetPenalty(a, b);
        SetCrossingScore(GetCrossingScore() - change);
        penalty -= change;
      }
    }

    public override void AfterSwap(zaldaNia.Layout.Graph.Node a, zaldaNia.Layout.Graph.Node b) {
      base.AfterSwap(a, b);
      if (OptimizesCrossings()) {
        double change = GetPenalty(a, b);
        SetCrossingScore(GetCrossingScore() + change);
        penalty += change;
      }
    }
  }
}
