/*
 * Grows each rectangle from its minimum bounds toward its maximum bounds. All four edges move
 * outward at unit speed in a simulated time. An edge stops when it reaches its maximum coordinate
 * or when it meets another rectangle. GrowToSizes only builds centered maximum rectangles and
 * passes them to GrowToRects, which seeds a queue with one event per rectangle pair and one per
 * rectangle edge, each keyed by a time, and then drains it. GrowthState holds the shared mutable
 * state, the per-edge speeds and the Current rectangles that are returned. Whenever an event stops
 * an edge or freezes a rectangle, UpdateEvents recomputes that rectangle's collision times against
 * every other rectangle.
 */
using System;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Utils;
namespace W3 {
  /**
   * Grows rectangles from their minimum bounds towards larger bounds without changing their relative arrangement.
   */
  internal static class RectangleGrower {
    /**
     * Grows the rectangles minRects towards maxSizes, keeping the center of each rectangle
     * <param name="minRects">the minimum sizes of the rectangles</param>
     * <param name="maxSizes">the maximum sizes of the rectangles</param>
     * <returns>the maximum sizes the rectangles can actually have when preserving topology</returns>
     */
    public static zaldaNia.Geometry.RectD[] GrowToSizes(zaldaNia.Geometry.RectD[] minRects, zaldaNia.Geometry.SizeD[] maxSizes) {
      // Both arrays are parallel, so entry i of each describes the same rectangle.
      if (minRects.Length != maxSizes.Length) {
        throw new System.ArgumentException(string.Format("{0} and {1} must have the same length ({2} != {3}", "minRects", "maxSizes", minRects.Length, maxSizes.Length));
      }
      zaldaNia.Geometry.RectD[] maxRects = new zaldaNia.Geometry.RectD[minRects.Length];
      for (int i = 0; i < minRects.Length; i++) {
        zaldaNia.Geometry.RectD minRect = minRects[i];
        zaldaNia.Geometry.SizeD maxSize = maxSizes[i];
        // The maximum rectangle keeps the minimum rectangle's center: a minimum rect at (0,0)
        // sized 10x10 has center (5,5), so a maximum size of 20x30 gives (-5,-10) sized 20x30.
        maxRects[i] = new zaldaNia.Geometry.RectD(minRect.GetCenterX() - maxSize.Width / 2, minRect.GetCenterY() - maxSize.Height / 2, maxSize.Width, maxSize.Height);
      }
      return GrowToRects(minRects, maxRects);
    }

    /**
     * Grows the rectangles in minRects towards maxRects using an event-driven method
     * <param name="minRects">the minimum rects that constrain each other</param>
     * <param name="maxRects">the maximum rects that constrain each other</param>
     * <returns>a set of rects that is compatible with a topology-preserving scaling of maxRects</returns>
     */
    public static zaldaNia.Geometry.RectD[] GrowToRects(zaldaNia.Geometry.RectD[] minRects, zaldaNia.Geometry.RectD[] maxRects) {
      if (minRects.Length != maxRects.Length) {
        throw new System.ArgumentException(string.Format("{0} and {1} must have the same length ({2} != {3}", "minSizes", "maxSizes", minRects.Length, maxRects.Length));
      }
      RectangleGrower.GrowthState state = new RectangleGrower.GrowthState(minRects, maxRects);
      // There are Count+4 slots per rectangle: one per possible partner and one per edge. With 3
      // rectangles that gives 21 slots, of which 3 pair events and 12 edge events are used.
      int eventCount = state.EventCount;
      // Event defines no equality of its own, so the fresh Event objects built later by ForPair
      // reach the same handle only because this mapper stores handles by GetIndex.
      PriorityHeap<RectangleGrower.Event>.HeapEntry[] handles = new PriorityHeap<RectangleGrower.Event>.HeapEntry[eventCount];
      // For each pair event, this holds the edge of the lower-index rectangle that meets the other
      // rectangle, as found by the latest GetCollision.
      RectangleGrower.TileEdge[] collisionEdges = new RectangleGrower.TileEdge[eventCount];
      zaldaNia.Utils.IMapper<RectangleGrower.Event, PriorityHeap<RectangleGrower.Event>.HeapEntry> handleMapper = zaldaNia.Utils.Mappers.FromDelegate<RectangleGrower.Event, PriorityHeap<RectangleGrower.Event>.HeapEntry>(
          new zaldaNia.Utils.DataGetter<RectangleGrower.Event, PriorityHeap<RectangleGrower.Event>.HeapEntry>(key => handles[key.GetIndex(state.Count)]),
          new zaldaNia.Utils.DataSetter<RectangleGrower.Event, PriorityHeap<RectangleGrower.Event>.HeapEntry>((key, value) => { handles[key.GetIndex(state.Count)] = value; }));
      MappedMinQueue<RectangleGrower.Event> queue = new MappedMinQueue<RectangleGrower.Event>(eventCount, handleMapper);
      // Each unordered pair is seeded once, with i < k.
      for (int i = 0; i < state.Count - 1; i++) {
        for (int k = i + 1; k < state.Count; k++) {
          System.Tuple<double, RectangleGrower.TileEdge> collision = state.GetCollision(i, k);
          double time = collision.Item1;
          RectangleGrower.Event pairEvent = RectangleGrower.Event.ForPair(i, k);
          queue.i5z(pairEvent, time);
          collisionEdges[pairEvent.GetIndex(state.Count)] = collision.Item2;
        }
      }
      for (int index = 0; index < state.Count; index++) {
        for (int edgeIndex = 0; edgeIndex < 4; edgeIndex++) {
          RectangleGrower.TileEdge edge = (RectangleGrower.TileEdge)edgeIndex;
          // Edge times are measured from time zero, like every other event time, because
          // GrowthState keeps moving edges at their starting coordinates.
          double time = state.GetEdgeTime(index, edge);
          queue.i5z(RectangleGrower.Event.ForEdge(index, edge), time);
        }
      }
      while (!queue.Empty) {
        double time = queue.nyM();
        RectangleGrower.Event next = queue.Jyy();
        if (next.IsEdgeEvent) {
          // FixEdgeAtMax returns false when a collision has already stopped this edge, and then
          // nothing needs recomputing.
          if (state.FixEdgeAtMax(next.First, next.Edge)) {
            UpdateEvents(state, queue, collisionEdges, next.First);
          }
        } else if (time < 0) {
          bool firstReset = state.Reset(next.First);
          bool secondReset = state.Reset(next.Second);
          if (firstReset) {
            UpdateEvents(state, queue, collisionEdges, next.First);
          }
          if (secondReset) {
            UpdateEvents(state, queue, collisionEdges, next.Second);
          }
        } else {
          // The stored edge belongs to First, because ForPair puts the lower index first and
          // GetCollision reports the lower rectangle's edge. Second meets it with the opposite
          // edge, for example First's Right against Second's Left.
          RectangleGrower.TileEdge edge = collisionEdges[next.GetIndex(state.Count)];
          RectangleGrower.TileEdge opposite = GetOpposite(edge);
          bool firstGrown = state.GrowEdge(next.First, time, edge);
          bool secondGrown = state.GrowEdge(next.Second, time, opposite);
          if (firstGrown) {
            UpdateEvents(state, queue, collisionEdges, next.First);
          }
          if (secondGrown) {
            UpdateEvents(state, queue, collisionEdges, next.Second);
          }
        }
      }
      return state.Current;
    }

    /// <summary>
    /// This relies on the enum order Top, Right, Bottom, Left: adding 2 modulo 4 maps Top to Bottom
    /// and Right to Left, and back.
    /// </summary>
    private static RectangleGrower.TileEdge GetOpposite(RectangleGrower.TileEdge edge) {
      return (RectangleGrower.TileEdge)(((int)edge + 2) % 4);
    }

    /// <summary>
    /// Recomputes the pair events between rectangle index and every other rectangle after index's
    /// edges or speeds changed, and stores the new colliding edge alongside each time.
    /// </summary>
    private static void UpdateEvents(RectangleGrower.GrowthState state, MappedMinQueue<RectangleGrower.Event> queue, RectangleGrower.TileEdge[] collisionEdges, int index) {
      bool indexFixed = state.IsFixed(index);
      for (int other = 0; other < state.Count; other++) {
        if (other != index) {
          // Two fully fixed rectangles never move again, so their pair is not recomputed.
          if (!indexFixed || !state.IsFixed(other)) {
            System.Tuple<double, RectangleGrower.TileEdge> collision = state.GetCollision(index, other);
            double time = collision.Item1;
            RectangleGrower.Event pairEvent = RectangleGrower.Event.ForPair(index, other);
            // An infinite time means that on some axis no facing edge still moves toward the other
            // rectangle, so the pair can never collide. Its event is then passed to ky3 when jyN
            // reports it.
            if (time < double.PositiveInfinity) {
              RectangleGrower.TileEdge edge = collision.Item2;
              queue.qyX(pairEvent, time);
              collisionEdges[pairEvent.GetIndex(state.Count)] = edge;
            } else if (queue.jyN(pairEvent)) {
              queue.ky3(pairEvent);
            }
          }
        }
      }
    }

    /// <summary>
    /// Packs either a pair of rectangle indices or one rectangle plus one edge into two ints. A
    /// negative Second marks an edge event.
    /// </summary>
    private sealed class Event {
      private readonly int first;
      private readonly int second;

      /// <summary>
      /// Orders the indices so that First is the smaller one, which both GetIndex and the edge
      /// lookup in GrowToRects depend on.
      /// </summary>
      public static RectangleGrower.Event ForPair(int a, int b) {
        if (a >= b) {
          return new RectangleGrower.Event(b, a);
        } else {
          return new RectangleGrower.Event(a, b);
        }
      }

      public static RectangleGrower.Event ForEdge(int index, RectangleGrower.TileEdge edge) {
        // Maps Top..Left to -4..-1, so Second is negative exactly for edge events.
        return new RectangleGrower.Event(index, (int)edge - 4);
      }

      private Event(int first, int second) {
        this.first = first;
        this.second = second;
      }

      public int First {
        get { return first; }
      }

      public int Second {
        get { return second; }
      }

      public bool IsEdgeEvent {
        get { return Second < 0; }
      }

      public RectangleGrower.TileEdge Edge {
        get { return (RectangleGrower.TileEdge)(Second + 4); }
      }

      /// <summary>
      /// Pair events use Second as the offset, in the range 0..count-1. Edge events use count+edge,
      /// in the range count..count+3. With count 3, pair (1,2) gives 1*7+2 = 9 and edge (1, Bottom)
      /// gives 7+3+2 = 12.
      /// </summary>
      public int GetIndex(int count) {
        int offset = Second >= 0 ? Second : count + (int)Edge;
        return First * (count + 4) + offset;
      }
    }

    private sealed class GrowthState {
      private readonly zaldaNia.Geometry.RectD[] minRects;
      private readonly zaldaNia.Geometry.RectD[] maxRects;
      /// <summary>
      /// Per rectangle and edge, this holds the signed speed of that edge's coordinate, in the
      /// column order of TileEdge. Zero marks a stopped edge. A moving edge's coordinate in Current
      /// stays at its minimum value, so distance equals speed times absolute time.
      /// </summary>
      private readonly double[,] directions;
      internal readonly zaldaNia.Geometry.RectD[] Current;

      internal int Count {
        get { return minRects.Length; }
      }

      internal int EventCount {
        get { return Count * (Count + 4); }
      }

      internal GrowthState(zaldaNia.Geometry.RectD[] minRects, zaldaNia.Geometry.RectD[] maxRects) {
        this.minRects = minRects;
        this.maxRects = maxRects;
        int count = minRects.Length;
        directions = new double[count, 4];
        Current = new zaldaNia.Geometry.RectD[count];
        for (int i = 0; i < count; i++) {
          // Top and Left move toward smaller coordinates and Right and Bottom toward larger ones,
          // each at one unit per time unit, so time equals the distance an edge has grown.
          directions[i, 0] = -1;
          directions[i, 1] = 1;
          directions[i, 2] = 1;
          directions[i, 3] = -1;
          Current[i] = minRects[i];
        }
      }

      internal System.Tuple<double, RectangleGrower.TileEdge> GetCollision(int a, int b) {
        int lower = System.Math.Min(a, b);
        int upper = System.Math.Max(a, b);
        zaldaNia.Geometry.RectD lowerRect = GetCurrent(lower);
        zaldaNia.Geometry.RectD upperRect = GetCurrent(upper);
        // Closing speed on an axis is the facing edges' speeds combined. Initially that is 1 -
        // (-1) = 2. Each term is 0, 1 or 2, because Right and Bottom speeds are 0 or 1 and Top and
        // Left speeds are 0 or -1.
        System.Tuple<double, bool> horizontal = GetCollisionTime(lowerRect.X, lowerRect.GetMaxX(), upperRect.X, upperRect.GetMaxX(), directions[lower, 1] - directions[upper, 3], directions[upper, 1] - directions[lower, 3]);
        double horizontalTime = horizontal.Item1;
        RectangleGrower.TileEdge horizontalEdge = horizontal.Item2 ? RectangleGrower.TileEdge.Right : RectangleGrower.TileEdge.Left;
        System.Tuple<double, bool> vertical = GetCollisionTime(lowerRect.Y, lowerRect.GetMaxY(), upperRect.Y, upperRect.GetMaxY(), directions[lower, 2] - directions[upper, 0], directions[upper, 2] - directions[lower, 0]);
        double verticalTime = vertical.Item1;
        RectangleGrower.TileEdge verticalEdge = vertical.Item2 ? RectangleGrower.TileEdge.Bottom : RectangleGrower.TileEdge.Top;
        // Rectangles overlap only once both axes overlap, so the later of the two axis times is
        // the collision. A tie picks the vertical edge.
        if (verticalTime >= horizontalTime) {
          return new System.Tuple<double, RectangleGrower.TileEdge>(verticalTime, verticalEdge);
        } else {
          return new System.Tuple<double, RectangleGrower.TileEdge>(horizontalTime, horizontalEdge);
        }
      }

      private zaldaNia.Geometry.RectD GetCurrent(int index) {
        return Current[index];
      }

      /// <summary>
      /// A rectangle with only some edges stopped is not fixed.
      /// </summary>
      internal bool IsFixed(int index) {
        return directions[index, 0] == 0 && directions[index, 1] == 0 && directions[index, 2] == 0 && directions[index, 3] == 0;
      }

      /// <summary>
      /// The bool result is true when A starts before B on this axis, meaning A's far edge meets B.
      /// For A = [0,10] and B = [14,20] with speed 2, the gap is 4 and the time is 2.
      /// </summary>
      private static System.Tuple<double, bool> GetCollisionTime(double minA, double maxA, double minB, double maxB, double speedTowardsB, double speedTowardsA) {
        double gap;
        if (minA < minB) {
          gap = minB - maxA;
          // With no closing speed, a gap that is not clearly negative can never close, so the time
          // is infinite.
          if (speedTowardsB == 0 && gap > -0.001) {
            return new System.Tuple<double, bool>(System.Double.PositiveInfinity, true);
          }
          // A gap below 0.001, including any overlap, is reported as the time -1, which
          // GrowToRects treats as already colliding.
          if (gap < .001) {
            return new System.Tuple<double, bool>(-1, true);
          } else {
            return new System.Tuple<double, bool>(gap / speedTowardsB, true);
          }
        }
        // Otherwise B starts at or before A, and B's far edge is the one that approaches A.
        double otherGap = minA - maxB;
        if (speedTowardsA == 0 && otherGap > -0.001) {
          return new System.Tuple<double, bool>(System.Double.PositiveInfinity, false);
        }
        if (otherGap < .001) {
          return new System.Tuple<double, bool>(-1, false);
        } else {
          return new System.Tuple<double, bool>(otherGap / speedTowardsA, false);
        }
      }

      /**
       * Determines the time at which a tile edge reaches its maximum position
       * <param name="index">the index of the tile</param>
       * <param name="edge">the edge of the tile</param>
       * <returns>the time until the edge reaches its maximum</returns>
       */
      internal double GetEdgeTime(int index, RectangleGrower.TileEdge edge) {
        double maxCoordinate = GetCoordinate(maxRects[index], edge);
        double minCoordinate = GetCoordinate(minRects[index], edge);
        double direction = directions[index, (int)edge];
        // Only called before any edge has stopped, while speeds are ±1. A top at 0 with a maximum
        // top of -10 and speed -1 gives 10. A maximum that lies inside the minimum gives a
        // negative time.
        return (maxCoordinate - minCoordinate) / direction;
      }

      private static double GetCoordinate(zaldaNia.Geometry.RectD rect, RectangleGrower.TileEdge edge) {
        switch (edge) {
          case RectangleGrower.TileEdge.Top:
            return rect.Y;
          case RectangleGrower.TileEdge.Right:
            return rect.GetMaxX();
          case RectangleGrower.TileEdge.Bottom:
            return rect.GetMaxY();
          case RectangleGrower.TileEdge.Left:
            return rect.X;
          default:
            throw new System.ArgumentException();
        }
      }

      /// <summary>
      /// Returns false for an already fixed rectangle, so callers skip a needless UpdateEvents.
      /// </summary>
      internal bool Reset(int index) {
        if (IsFixed(index)) {
          return false;
        }
        Current[index] = minRects[index];
        for (int edgeIndex = 0; edgeIndex < 4; edgeIndex++) {
          directions[index, edgeIndex] = 0;
        }
        return true;
      }

      internal bool FixEdgeAtMax(int index, RectangleGrower.TileEdge edge) {
        if (directions[index, (int)edge] == 0) {
          return false;
        }
        // The distance is the signed coordinate change from the current edge to the maximum edge,
        // so this also covers a maximum that lies inside the current bounds.
        Current[index] = Enlarge(Current[index], edge, GetCoordinate(maxRects[index], edge) - GetCoordinate(Current[index], edge));
        directions[index, (int)edge] = 0;
        return true;
      }

      internal bool GrowEdge(int index, double time, RectangleGrower.TileEdge edge) {
        if (directions[index, (int)edge] == 0) {
          return false;
        }
        // Valid only because a moving edge's Current coordinate is still its starting one. Speed
        // times absolute time is then the full signed change.
        double distance = directions[index, (int)edge] * time;
        Current[index] = Enlarge(Current[index], edge, distance);
        directions[index, (int)edge] = 0;
        return true;
      }

      /// <summary>
      /// The distance is a signed change of the edge's coordinate, as both callers pass it. Top and
      /// Left negate it when building the insets, and each case sets only one inset.
      /// </summary>
      private static zaldaNia.Geometry.RectD Enlarge(zaldaNia.Geometry.RectD rect, RectangleGrower.TileEdge edge, double distance) {
        zaldaNia.Geometry.InsetsD insets;
        switch (edge) {
          case RectangleGrower.TileEdge.Top:
            insets = new zaldaNia.Geometry.InsetsD(0, -distance, 0, 0);
            break;
          case RectangleGrower.TileEdge.Right:
            insets = new zaldaNia.Geometry.InsetsD(0, 0, distance, 0);
            break;
          case RectangleGrower.TileEdge.Bottom:
            insets = new zaldaNia.Geometry.InsetsD(0, 0, 0, distance);
            break;
          case RectangleGrower.TileEdge.Left:
            insets = new zaldaNia.Geometry.InsetsD(-distance, 0, 0, 0);
            break;
          default:
            throw new System.ArgumentException();
        }
        return rect.GetEnlarged(insets);
      }
    }

    /**
     * The possible edges of a tile
     */
    private enum TileEdge { Top, Right, Bottom, Left }
  }
}
