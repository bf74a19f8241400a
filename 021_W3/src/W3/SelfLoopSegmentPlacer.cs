/*
 * Assigns a coordinate to each registered segment so that segments sharing a range of positions
 * are stacked between a lower and an upper boundary, honouring their widths, distances, margins
 * and bounds. Callers register segments, groups and weighted ordering constraints. I7Qh then
 * splits the segments into overlapping components with a sweep, ranks each component through a
 * layered constraint graph, and builds the two frontier lists from the border lines. Each segment
 * is placed onto the lower frontier or, with values negated, onto the upper frontier, and every
 * placement raises the frontier it used. Any excess of a placed value over a segment's upper bound
 * accumulates in overflow, which d7i7 tries to reduce by placing again with shrunken distances and
 * bounds, and the final frontiers then answer position queries.
 */
using System;

namespace W3
{
   /// <summary>
   /// Instance state carries over between runs: X7QS clears registrations and results but keeps the
   /// borders, limits and defaults. The components list and both frontiers exist only after I7Qh
   /// has run (i7i5, d7i7 and PlaceScaled call it), so X7id, Y7iW, x7i2, O7il and the frontier
   /// queries must come after one of those.
   /// </summary>
   sealed class SelfLoopSegmentPlacer
   {

      /// <summary>
      /// Bend radii are divided by this to get a bend offset; a radius of 20 gives about 14.14
      /// before grid rounding.
      /// </summary>
      private static readonly double Sqrt2 = Math.Sqrt(2);

      /// <summary>
      /// May be null; HasTimeLeft then only looks at the clock.
      /// </summary>
      private readonly zaldaNia.Layout.Graph.LayoutAbortController abortController;

      /// <summary>
      /// Maps each key to its SegmentData, and after CreateGroupSegments also each group list to
      /// its combined segment. Registering a key a second time replaces the entry here, but the
      /// earlier segment stays in segmentList.
      /// </summary>
      private readonly System.Collections.Generic.IDictionary<object, SegmentData> segmentInfos;

      /// <summary>
      /// Segments that take part in the sweep of I7Qh, in registration order; group members are
      /// never added here, only the combined segment built for their group.
      /// </summary>
      private readonly System.Collections.Generic.IList<SegmentData> segmentList;

      /// <summary>
      /// Largest amount by which a placed value exceeded its segment's upper bound Dynp; it starts
      /// at 0 after X7QS, so it never holds a negative excess.
      /// </summary>
      private double overflow;
      /// <summary>
      /// When true, PlaceSegment skips segments shorter than minSegmentLength and leaves NaN as
      /// their result.
      /// </summary>
      private bool ignoreShortSegments = true;

      /// <summary>
      /// Group key to the list of member segments; callers treat a null lookup result as an unknown
      /// group key.
      /// </summary>
      private readonly System.Collections.Generic.IDictionary<object, zaldaNia.Utils.YList<SegmentData>> groups;

      /// <summary>
      /// Groups in creation order; CreateGroupSegments walks it to build one combined segment per
      /// group.
      /// </summary>
      private readonly System.Collections.Generic.IList<zaldaNia.Utils.YList<SegmentData>> groupList;

      /// <summary>
      /// Member key to the group list it was added to, so FindSegment can answer for a member
      /// through its group's combined segment.
      /// </summary>
      private readonly System.Collections.Generic.IDictionary<object, zaldaNia.Utils.YList<SegmentData>> groupOfKey;

      /// <summary>
      /// Keys for which f7Qq returns true: directly registered keys at once, group members only
      /// after CreateGroupSegments has run.
      /// </summary>
      private readonly System.Collections.Generic.ISet<object> registeredKeys;
      /// <summary>
      /// Threshold for ignoreShortSegments; for W7Ql and M7Q3 segments the compared length includes
      /// the full width as well.
      /// </summary>
      private double minSegmentLength = 0.1;

      /// <summary>
      /// GroupTreeNode keys added by R7Qj; as soon as any exist, I7Qh adds marker nodes to each
      /// component graph to steer those segments.
      /// </summary>
      private readonly System.Collections.Generic.ISet<GroupTreeNode> markedObjects;

      /// <summary>
      /// Each entry is {source, target, weight}, where source and target are keys or group lists;
      /// I7Qh turns an entry into an edge only if both ends resolve to segments of the same
      /// component and the weight is positive.
      /// </summary>
      private readonly System.Collections.Generic.List<object[]> constraints;

      private readonly GridPortSupport grid;
      /// <summary>
      /// Returned by C7ie for a segment whose result is NaN, such as one skipped for being too
      /// short.
      /// </summary>
      private double defaultValue;
      /// <summary>
      /// Distance stored in every initial frontier entry that InitFrontiers builds from the borders
      /// or the padding.
      /// </summary>
      private double borderDistance;
      /// <summary>
      /// Largest value written by PlaceStraightSegment; X7QS resets it to -1, C7iR reports whether
      /// it went above 0, and InitFrontiers uses its negation for one closing upper-frontier entry.
      /// </summary>
      private double maxPlacedValue;
      /// <summary>
      /// Optional; when null, InitFrontiers builds a flat upper frontier across
      /// minExtent..maxExtent.
      /// </summary>
      private zaldaNia.Layout.BorderLine upperBorder = null;
      private zaldaNia.Layout.BorderLine lowerBorder = null;

      /// <summary>
      /// Tie-breaker used when sorting each finished component; the rank in Rynv is applied
      /// afterwards and decides first.
      /// </summary>
      private readonly System.Collections.Generic.IComparer<SegmentData> segmentComparer;

      /// <summary>
      /// Components found by the last sweep of I7Qh, each sorted by rank; null after X7QS until
      /// I7Qh runs again.
      /// </summary>
      private System.Collections.Generic.IList<SegmentData[]> components;

      /// <summary>
      /// Upper obstacles stored with negated values and slopes, so the same placement code that
      /// raises the lower frontier works here; any result taken from it is negated back.
      /// </summary>
      private zaldaNia.Utils.YList<FrontierEntry> upperFrontier;

      /// <summary>
      /// Entries sorted by position; each entry describes the frontier from its own position up to
      /// the next entry's position.
      /// </summary>
      private zaldaNia.Utils.YList<FrontierEntry> lowerFrontier;

      /// <summary>
      /// Smallest wynD and largest oynj over segmentList from the last sweep; InitFrontiers uses
      /// them for padding entries.
      /// </summary>
      private double minExtent;

      private double maxExtent;

      /// <summary>
      /// Value given to lower-frontier padding and to lower border parts whose value is
      /// double.MinValue.
      /// </summary>
      private double lowerDefault = double.MinValue;

      /// <summary>
      /// Only i7i5 sets this; HasTimeLeft measures elapsed time from it.
      /// </summary>
      private System.DateTime startTime;

      /// <summary>
      /// Limit for HasTimeLeft and for RankAssignment in I7Qh; TimeSpan.MaxValue switches the clock
      /// check off.
      /// </summary>
      private System.TimeSpan maxDuration = System.TimeSpan.FromMilliseconds(100);

      /// <summary>
      /// Once a component's overlap graph holds more edges than this, I7Qh drops it and adds no
      /// fractional offsets for that component.
      /// </summary>
      private int maxOverlapEdges = 100;

      /// <summary>
      /// Components with more segments than this get no overlap graph at all.
      /// </summary>
      private int maxOverlapComponentSize = 20;

      /// <summary>
      /// Once a component has counted this many constraint edges, pairwise comparisons stop adding
      /// more.
      /// </summary>
      private int maxConstraints = 500;

      /// <summary>
      /// Only creates empty collections and keeps grid and abortController; nothing is placed until
      /// a placement entry point runs.
      /// </summary>
      public SelfLoopSegmentPlacer(GridPortSupport grid, zaldaNia.Layout.Graph.LayoutAbortController abortController)
      {
         groups = new Myk<object, zaldaNia.Utils.YList<SegmentData>>();
         groupList = new System.Collections.Generic.List<zaldaNia.Utils.YList<SegmentData>>();
         groupOfKey = new Myk<object, zaldaNia.Utils.YList<SegmentData>>();
         registeredKeys = new System.Collections.Generic.HashSet<object>();
         markedObjects = new System.Collections.Generic.HashSet<GroupTreeNode>();
         constraints = new System.Collections.Generic.List<object[]>();
         segmentComparer = new SegmentComparer();
         this.grid = grid;
         this.abortController = abortController;
         segmentInfos = new Myk<object, SegmentData>(11);
         segmentList = new System.Collections.Generic.List<SegmentData>(62);
      }

      public double L7iU() {return lowerDefault;}

      public void w7in(double value) {lowerDefault = value;}

      /// <summary>
      /// Clears all per-run data so a new set of segments can be registered; borders, limits,
      /// defaults and lowerDefault stay as they are.
      /// </summary>
      public void X7QS()
      {
         overflow = 0;
         registeredKeys.Clear(); groupOfKey.Clear(); groupList.Clear(); markedObjects.Clear(); groups.Clear(); segmentInfos.Clear(); constraints.Clear(); segmentList.Clear();
         borderDistance = 0;
         maxPlacedValue = -1;
         components = null;
      }

      public double g7iK() {return defaultValue;}

      public void V7ib(double value) {defaultValue = value;}
      public double I7ic() {return borderDistance;}

      public void O7it(double value) {borderDistance = value;}

      public zaldaNia.Layout.BorderLine k7ik() {return upperBorder;}

      public void v7ih(zaldaNia.Layout.BorderLine value) {upperBorder = value;}

      public zaldaNia.Layout.BorderLine m7iF() {return lowerBorder;}

      public void t7if(zaldaNia.Layout.BorderLine value) {lowerBorder = value;}

      /// <summary>
      /// Registers a zero-width segment with distance 10 on both sides and no bend.
      /// </summary>
      public void O7QD(object key, double start, bool startFlag, double end, bool endFlag)
      {
         T7QT(key, 0, 10, start, startFlag, end, endFlag);
      }

      public void R7Qj(GroupTreeNode marked) {markedObjects.Add(marked);}

      /// <summary>
      /// Same as O7QD, but the segment is bent with the given radius.
      /// </summary>
      public void p7Qw(object key, double start, bool startFlag, double end, bool endFlag, bool bent, double radius)
      {
         R7QU(key, 0.0, 10, start, startFlag, end, endFlag, bent, radius);
      }

      /// <summary>
      /// For an unknown key this returns whatever segmentInfos yields; FindSegment treats a null
      /// result as absent.
      /// </summary>
      public SegmentData GetSegmentData(object key) {return segmentInfos[key];}

      /// <summary>
      /// Includes the combined group segments once CreateGroupSegments has run.
      /// </summary>
      public System.Collections.Generic.IEnumerable<object> t7iI() {return segmentInfos.Values;}

      /// <summary>
      /// These overloads fill in defaults and all end in i7QK: the same distance on both sides,
      /// zero margins, no bend, and ports at the segment ends.
      /// </summary>
      public SegmentData T7QT(object key, double width, double distance, double start, bool startFlag, double end, bool endFlag) {return o7Qv(key, width, distance, distance, start, startFlag, end, endFlag);}

      public SegmentData o7Qv(object key, double width, double lowerDistance, double upperDistance, double start, bool startFlag, double end, bool endFlag) {return E7Qn(key, width, lowerDistance, upperDistance, start, startFlag, end, endFlag, false, 0);}

      public SegmentData R7QU(object key, double width, double distance, double start, bool startFlag, double end, bool endFlag, bool bent, double radius) {return E7Qn(key, width, distance, distance, start, startFlag, end, endFlag, bent, radius);}

      public SegmentData E7Qn(object key, double width, double lowerDistance, double upperDistance, double start, bool startFlag, double end, bool endFlag, bool bent, double radius) {return l7QH(key, width, lowerDistance, upperDistance, 0, 0, start, startFlag, end, endFlag, bent, radius);}

      public SegmentData l7QH(object key, double width, double lowerDistance, double upperDistance, double lowerMargin, double upperMargin, double start, bool startFlag, double end, bool endFlag, bool bent, double radius)
      {
         return i7QK(key, width, lowerDistance, upperDistance, lowerMargin, upperMargin, start, start, startFlag, end, end, endFlag, bent, radius);
      }

      /// <summary>
      /// Puts the smaller coordinate first before calling FynG, moving each end's port and flag
      /// along with it, then stores the segment under key. Example: start 50 and end 10 register a
      /// segment from 10 to 50 whose start flag is the flag given for 50's partner end, 10.
      /// </summary>
      public SegmentData i7QK(object key, double width, double lowerDistance, double upperDistance, double lowerMargin, double upperMargin, double start, double startPort, bool startFlag, double end, double endPort, bool endFlag, bool bent, double radius)
      {
         SegmentData segment;
         if (start > end)
         {segment = SegmentData.FynG(key, width, end, endPort, endFlag, start, startPort, startFlag, double.MinValue, double.MaxValue, lowerDistance, upperDistance, lowerMargin, upperMargin, bent, radius);}
         else
         {segment = SegmentData.FynG(key, width, start, startPort, startFlag, end, endPort, endFlag, double.MinValue, double.MaxValue, lowerDistance, upperDistance, lowerMargin, upperMargin, bent, radius);}

         // A repeated key replaces the map entry but appends a second segment to segmentList, so
         // both segments take part in the sweep.
         segmentInfos[key] = segment; segmentList.Add(segment); registeredKeys.Add(key); return segment;
      }

      public SegmentData A7Qb(object key, object groupKey, double start, bool startFlag, double end, bool endFlag) {return H7Qa(key, groupKey, 0, 10, start, startFlag, end, endFlag);}

      public SegmentData H7Qa(object key, object groupKey, double width, double distance, double start, bool startFlag, double end, bool endFlag) {return r7Q9(key, groupKey, width, distance, start, startFlag, end, endFlag, false, 0);}

      /// <summary>
      /// Adds a member to a group without putting it into segmentList; the member affects placement
      /// only through the combined segment that CreateGroupSegments builds at the next I7Qh.
      /// Reversed ends are passed as given, because FynG orders them.
      /// </summary>
      public SegmentData r7Q9(object key, object groupKey, double width, double distance, double start, bool startFlag, double end, bool endFlag, bool bent, double radius)
      {
         zaldaNia.Utils.YList<SegmentData> group = groups[groupKey];
         // A null lookup marks a new group key, so the group is created and appended to groupList.
         if (group == null)
         {
            group = new zaldaNia.Utils.YList<SegmentData>();
            groups[groupKey] = group;
            groupList.Add(group);
         }
         SegmentData segment = SegmentData.uynO(key, width, start, startFlag, end, endFlag, distance, distance, bent, radius);
         group.Add(segment);
         groupOfKey[key] = group;
         return segment;
      }

      /// <summary>
      /// Only records the constraint; keys are resolved to segments in I7Qh, so they may be
      /// registered after this call.
      /// </summary>
      public void N7Qc(object source, object target, int weight) {constraints.Add(new object[] {source, target, weight});}

      /// <summary>
      /// Like N7Qc, but one end is a group key that is replaced by the group's list. A source that
      /// is a group key wins, leaving the target as given; if neither end is a group key, nothing
      /// is stored.
      /// </summary>
      public void L7Qt(object source, object target, int weight)
      {
         zaldaNia.Utils.YList<SegmentData> sourceGroup = groups[source];
         if (sourceGroup != null)
         {
            constraints.Add(new object[] { sourceGroup, target, weight });
            return;
         }

         zaldaNia.Utils.YList<SegmentData> targetGroup = groups[target];
         if (targetGroup != null)
         {
            constraints.Add(new object[] { source, targetGroup, weight });
         }
      }

      public bool f7Qq(object key) {return registeredKeys.Contains(key);}

      /// <summary>
      /// True only once CreateGroupSegments has stored a combined segment under the group's list,
      /// that is after an I7Qh run that included this group.
      /// </summary>
      public bool r7Qk(object groupKey)
      {
         zaldaNia.Utils.YList<SegmentData> group = groups[groupKey];
         return group != null && segmentInfos.ContainsKey(group);
      }
      public System.TimeSpan r7is() {return maxDuration;}

      public void F7i6(System.TimeSpan value) {maxDuration = value;}

      public int s7iC() {return maxOverlapEdges;}

      public void M7i4(int value) {maxOverlapEdges = value;}

      public int J7Sd() {return maxOverlapComponentSize;}

      public void M7SW(int value) {maxOverlapComponentSize = value;}

      public int z7Sg() {return maxConstraints;}

      public void l7S7(int value) {maxConstraints = value;}

      /// <summary>
      /// Rebuilds the components and ranks. Group segments are rebuilt first, then a sweep over
      /// segment extents closes a component each time no interval is open. A component of two or
      /// more segments gets a graph of ordering edges whose cycles are broken before ranks are
      /// assigned. The ranks go into Rynv as sort keys, which placement later overwrites with real
      /// coordinates. Each component is then sorted, and InitFrontiers rebuilds both frontiers.
      /// </summary>
      public void I7Qh()
      {
         if (groups.Count > 0)
         {
            CreateGroupSegments();
         }

         // Orders by the rank held in Rynv; comparing an object with itself short-circuits to 0.
         System.Comparison<SegmentData> byPosition = (o1, o2) => o1 != o2 ? W3.IEnumerableExtensions.Compare(o1.Rynv, o2.Rynv) : 0;

         components = new System.Collections.Generic.List<SegmentData[]>();

         SegmentData[] segments = new SegmentData[segmentList.Count];

         // Both extents start at the opposite extreme so the first segment sets them; with no
         // segments they stay at double.MaxValue and double.MinValue.
         minExtent = double.MaxValue; maxExtent = double.MinValue;
         for (int index = segmentList.Count - 1; index >= 0; index--)
         {
            SegmentData segment = segmentList[index];
            maxExtent = Math.Max(maxExtent, segment.oynj); minExtent = Math.Min(minExtent, segment.wynD);
            segments[index] = segment;
         }

         SegmentData[] sorted = new SegmentData[segments.Length];
         Array.Copy(segments, 0, sorted, 0, segments.Length);

         // Each segment gives a start event at index 2i and an end event at 2i+1, widened on each
         // side by jynt plus half the width. Example: wynD 10, oynj 30, jynt 5 and width 4 give
         // events at 3 and 37.
         SweepEvent[] events = new SweepEvent[sorted.Length * 2];
         for (int index = 0; index < sorted.Length; index++)
         {
            SegmentData segment = sorted[index];

            SweepEvent startEvent = new SweepEvent();
            startEvent.Position = (segment.wynD - segment.jynt) - segment.zynU;
            startEvent.IsStart = true;
            startEvent.Segment = segment;
            events[index * 2] = startEvent;

            SweepEvent endEvent = new SweepEvent();
            endEvent.Position = (segment.oynj + segment.jynt) + segment.zynU;
            endEvent.IsStart = false;
            endEvent.Segment = segment;
            events[index * 2 + 1] = endEvent;
         }

         // The sort is stable, so events at equal positions keep their array order. Two widened
         // intervals that only touch end up in one component only if the start event comes first,
         // which depends on the segments' order in segmentList.
         ArrayOps.StableSort(events, (o1, o2) => W3.IEnumerableExtensions.Compare(o1.Position, o2.Position));

         int openCount = 0;
         bool useMarkers = !CollectionUtil.K7e(markedObjects);

         System.Collections.Generic.List<SegmentData> open = new System.Collections.Generic.List<SegmentData>(sorted.Length);
         foreach (SweepEvent sweepEvent in events)
         {
            if (sweepEvent.IsStart)
            {
               openCount++;
               // nyn6 records the index in open, which is also the index in nodes. The constraint
               // loop checks open[nyn6] == segment, so an index left over from an earlier
               // component is not used.
               sweepEvent.Segment.nyn6 = open.Count;
               open.Add(sweepEvent.Segment);
            }
            else
            {
               openCount--;
               // No interval is open any more, so every segment collected in open forms one
               // component.
               if (openCount == 0)
               {
                  int count = open.Count;
                  SegmentData[] component;
                  // A single segment needs no ordering and keeps the Rynv it already has.
                  if (count > 1)
                  {
                     zaldaNia.Layout.Graph.Node[] nodes = new zaldaNia.Layout.Graph.Node[count];

                     zaldaNia.Layout.Graph.LayoutGraph graph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
                     zaldaNia.Layout.Graph.LayoutGraph overlapGraph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, SegmentData> overlapSegments = null;

                     zaldaNia.Layout.Graph.Node[] overlapNodes;
                     // Above maxOverlapComponentSize the overlap graph is skipped; overlapGraph
                     // being null then disables both the overlap test and the fractional offsets
                     // further down.
                     if (count > J7Sd())
                     {
                        overlapGraph = null; overlapSegments = null; overlapNodes = null;
                     }
                     else
                     {
                        overlapSegments = overlapGraph.CreateNodeDataMap<SegmentData>(); overlapNodes = new zaldaNia.Layout.Graph.Node[open.Count];
                     }
                     zaldaNia.Layout.Graph.Node lowerMarker = (useMarkers) ? graph.CreateNode() : null;
                     zaldaNia.Layout.Graph.Node upperMarker = (useMarkers) ? graph.CreateNode() : null;

                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeKinds = graph.CreateEdgeDataMap<int>();
                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeWeights = graph.CreateEdgeDataMap<int>();
                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, SegmentData> nodeSegments = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, SegmentData>();
                     for (int i = 0; i < count; i++)
                     {

                        nodes[i] = graph.CreateNode();

                        SegmentData segment = open[i];
                        nodeSegments[nodes[i]] = segment;
                        if (overlapGraph != null)
                        {

                           overlapSegments[overlapNodes[i] = overlapGraph.CreateNode()] = segment;

                        }

                        if (useMarkers)
                        {

                           // Segments not keyed by a GroupTreeNode get an edge from lowerMarker
                           // and an edge to upperMarker. A marked GroupTreeNode segment gets an
                           // edge to lowerMarker when its type is M7Q3 and otherwise an edge from
                           // upperMarker. An unmarked one gets no marker edge. All of these edges
                           // have kind 3 and weight 1.
                           if (!IsMarkerCandidate(segment))
                           {
                              SetConstraintData(graph.CreateEdge(lowerMarker, nodes[i]), edgeKinds, edgeWeights);
                              SetConstraintData(graph.CreateEdge(nodes[i], upperMarker), edgeKinds, edgeWeights);
                           }
                           else
                           {
                              if (IsMarked(segment))
                              {
                                 SetConstraintData((segment.TynQ() == G7QE.M7Q3) ? graph.CreateEdge(nodes[i], lowerMarker) : graph.CreateEdge(upperMarker, nodes[i]), edgeKinds, edgeWeights);
                              }

                           }

                        }

                     }
                     if (useMarkers)
                     {
                        // A marker that got no edges would only be an isolated node, so it is
                        // removed.
                        if (lowerMarker.Degree == 0)
                        {
                           graph.Remove(lowerMarker);
                        }
                        if (upperMarker.Degree == 0)
                        {
                           graph.Remove(upperMarker);
                        }
                     }

                     int constraintCount = 0;

                     foreach (object[] constraint in constraints)
                     {
                        // FindSegment resolves plain keys as well as group lists. The range and
                        // identity checks on nyn6 keep only constraints whose two segments both
                        // belong to this component.
                        SegmentData from = FindSegment(constraint[0]);
                        SegmentData to = FindSegment(constraint[1]);

                        if (from != null && to != null && from.nyn6 >= 0 && from.nyn6 < count && open[from.nyn6] == from && to.nyn6 >= 0 && to.nyn6 < count && open[to.nyn6] == to && (int)constraint[2] > 0)
                        {

                           constraintCount++;
                           // Explicit constraints get kind 3. Cycle breaking drops the edge of
                           // smallest kind, so such an edge is dropped only when every edge on the
                           // cycle has kind 3.
                           zaldaNia.Layout.Graph.Edge constraintEdge = graph.CreateEdge(nodes[from.nyn6], nodes[to.nyn6]);
                           SetConstraintData(constraintEdge, edgeKinds, edgeWeights);
                           // The overlap graph gets this edge only if IsConnected reports no
                           // connection between the two nodes in either direction.
                           if (overlapGraph != null && !overlapGraph.IsConnected(overlapNodes[from.nyn6], overlapNodes[to.nyn6], true) && !overlapGraph.IsConnected(overlapNodes[to.nyn6], overlapNodes[from.nyn6], true))
                           {
                              overlapGraph.CreateEdge(overlapNodes[from.nyn6], overlapNodes[to.nyn6]);
                           }

                        }

                     }

                     // Pairwise work runs while an overlap graph still exists or the constraint
                     // budget is not used up.
                     if (overlapGraph != null || constraintCount < z7Sg())
                     {

                        for (int i = 0; i < count; i++)
                        {

                           SegmentData first = open[i];
                           // When time runs out or an abort is requested, the three limits are set
                           // to 0 on this instance. After that, no pair constraints are added and
                           // the next overlap edge drops the overlap graph, here and in later
                           // runs, until the setters are called again.
                           if (!HasTimeLeft())
                           {
                              M7i4(0); M7SW(0); l7S7(0);
                           }

                           for (int j = i + 1; j < count; j++)
                           {

                              SegmentData second = open[j];

                              // Overlap test on extents widened by jynt and half the width. The
                              // nested checks then exempt pairs that lie apart by more than their
                              // half widths and whose types form one of the listed combinations.
                              if (overlapGraph != null && first.oynj + first.jynt + first.zynU > second.wynD - second.jynt - second.zynU && first.wynD - first.jynt - first.zynU < second.oynj + second.jynt + second.zynU)
                              {
                                 bool overlapping = true;
                                 if (first.wynD - first.zynU > second.oynj + second.zynU)
                                 {
                                    if (first.synF == G7QE.M7Q3 || first.synF == G7QE.g7QY)
                                    {
                                       if ((second.synF == G7QE.z7Q1) || second.synF == G7QE.M7Q3)
                                       {
                                          overlapping = false;
                                       }
                                    }
                                    else
                                    {
                                       if ((second.synF == G7QE.W7Ql) || second.synF == G7QE.g7QY)
                                       {
                                          overlapping = false;
                                       }
                                    }
                                 }
                                 else
                                 {
                                    if (second.wynD - second.zynU > first.oynj + first.zynU)
                                    {
                                       if (first.synF == G7QE.M7Q3 || first.synF == G7QE.z7Q1)
                                       {
                                          if ((second.synF == G7QE.g7QY) || second.synF == G7QE.M7Q3)
                                          {
                                             overlapping = false;
                                          }
                                       }
                                       else
                                       {
                                          if ((second.synF == G7QE.W7Ql) || (second.synF == G7QE.z7Q1))
                                          {
                                             overlapping = false;
                                          }
                                       }
                                    }
                                 }
                                 // The count is checked after each new edge; once it exceeds
                                 // maxOverlapEdges, the overlap graph is abandoned for this
                                 // component.
                                 if (overlapping && overlapNodes[i].GetConnectingEdge(overlapNodes[j]) == null)
                                 {

                                    overlapGraph.CreateEdge(overlapNodes[i], overlapNodes[j]);
                                    if (overlapGraph.Edges.Count > s7iC())
                                    {
                                       overlapGraph = null;
                                    }

                                 }

                              }

                              if (constraintCount < z7Sg())
                              {
                                 // A positive order adds an edge from first to second and a
                                 // negative one an edge from second to first; the absolute value
                                 // becomes the edge kind, and the weight is 1.
                                 int order = CompareSegments(first, second);
                                 if (order != 0)
                                 {
                                    constraintCount++;
                                    if (order > 0)
                                    {
                                       zaldaNia.Layout.Graph.Edge forward = graph.CreateEdge(nodes[i], nodes[j]);
                                       edgeKinds[forward] = order; edgeWeights[forward] = 1;
                                    }
                                    else
                                    {
                                       zaldaNia.Layout.Graph.Edge backward = graph.CreateEdge(nodes[j], nodes[i]);
                                       edgeKinds[backward] = -order; edgeWeights[backward] = 1;
                                    }
                                 }
                              }

                           }
                        }
                     }

                     // A source and a sink joined by an edge of kind 0 split the graph into three
                     // bands. M7Q3 segments get an edge to the source, W7Ql segments an edge from
                     // the sink, and all other segments an edge from the source and one to the
                     // sink. Marker nodes have no segment and are skipped.
                     zaldaNia.Layout.Graph.Node sourceNode = graph.CreateNode();
                     zaldaNia.Layout.Graph.Node sinkNode = graph.CreateNode();
                     zaldaNia.Layout.Graph.Edge sourceToSink = graph.CreateEdge(sourceNode, sinkNode);
                     edgeKinds[sourceToSink] = 0;
                     foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                     {

                        if (node != sourceNode && node != sinkNode)
                        {

                           SegmentData segment = nodeSegments[node];
                           if (segment != null)
                           {
                              if (segment.TynQ() == G7QE.M7Q3)
                              {
                                 zaldaNia.Layout.Graph.Edge toSource = graph.CreateEdge(node, sourceNode);
                                 edgeKinds[toSource] = 0;
                              }
                              else
                              {
                                 if (segment.TynQ() == G7QE.W7Ql)
                                 {
                                    zaldaNia.Layout.Graph.Edge fromSink = graph.CreateEdge(sinkNode, node);
                                    edgeKinds[fromSink] = 0;
                                 }
                                 else
                                 {
                                    zaldaNia.Layout.Graph.Edge fromSource = graph.CreateEdge(sourceNode, node);
                                    edgeKinds[fromSource] = 0;
                                    zaldaNia.Layout.Graph.Edge toSink = graph.CreateEdge(node, sinkNode);
                                    edgeKinds[toSink] = 0;
                                 }

                              }
                           }

                        }

                     }

                     int[] cycleCounts = new int[4];
                     zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> cycle = null;
                     // Each pass takes the first edge of smallest kind on the cycle found and
                     // moves its target to a new dummy node. An edge from the old target to that
                     // dummy gets the negated kind, so the direct order between the two ends is
                     // gone while both still lead into the dummy. cycleCounts counts the dropped
                     // edges per kind.
                     while ((cycle = FeedbackEdgeSet.FindCycle(graph, true)).tRP != 0)
                     {
                        zaldaNia.Layout.Graph.Edge weakest = cycle.First;
                        int weakestKind = edgeKinds[weakest];
                        foreach (zaldaNia.Layout.Graph.Edge cycleEdge in cycle)
                        {
                           int kind = edgeKinds[cycleEdge];
                           if (kind < weakestKind)
                           {
                              weakestKind = kind; weakest = cycleEdge;
                           }
                        }

                        zaldaNia.Layout.Graph.Node dummy = graph.CreateNode();
                        zaldaNia.Layout.Graph.Edge dummyEdge = graph.CreateEdge(weakest.Target, dummy);
                        edgeKinds[dummyEdge] = -weakestKind;
                        cycleCounts[weakestKind]++;
                        graph.ChangeEdge(weakest, weakest.Source, dummy);
                     }

                     // penalties[k] = cycleCounts[k] * penalties[k-1] + 1 for k = 1 and 2, with
                     // penalties[0] = 1 and penalties[3] left at 0. Example: two dropped kind-1
                     // edges and three dropped kind-2 edges give 1, 3, 10. Only dummy edges with a
                     // negative kind get these values as minimum lengths; every other edge keeps
                     // 0.
                     int[] penalties = new int[4];

                     penalties[0] = 1;
                     for (int kind = 1; kind < 3; kind++)
                     {
                        penalties[kind] = cycleCounts[kind] * penalties[kind - 1] + 1;
                     }

                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> layers = W3.ArrayMappers.CreateNodeMapper(new int[graph.Nodes.Count]);
                     zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> minLengths = W3.ArrayMappers.CreateEdgeMapper(new int[graph.Edges.Count]);

                     foreach (zaldaNia.Layout.Graph.Edge graphEdge in graph.Edges)
                     {
                        int kind = edgeKinds[graphEdge];
                        if (kind < 0)
                        {
                           minLengths[graphEdge] = penalties[-kind];
                        }
                     }

                     // RankAssignment writes an integer layer for each node under these minimum
                     // lengths and weights, limited by maxDuration.
                     RankAssignment.AssignRanks(graph, layers, minLengths, edgeWeights, new System.Nullable<System.TimeSpan>(r7is()));

                     // Only the first count nodes belong to segments, in the same order as open.
                     // M7Q3 ranks move down by 0.25 and W7Ql ranks up by 0.25, so on a shared
                     // layer they sort before or after the other types.
                     for (int i = 0; i < nodes.Length; i++)
                     {

                        zaldaNia.Layout.Graph.Node node = nodes[i];
                        SegmentData segment = open[i];
                        segment.Rynv = layers[node];
                        if (segment.synF == G7QE.M7Q3)
                        {

                           segment.Rynv -= 0.25;

                        }
                        else
                        {

                           if (segment.synF == G7QE.W7Ql)
                           {
                              segment.Rynv += 0.25;
                           }

                        }
                     }

                     // Every independent set of the overlap graph gets its own fraction of 0.2.
                     // Example: four sets give step 0.05 and offsets 0, 0.05, 0.1 and 0.15, all
                     // smaller than the 0.25 type shift, so overlapping segments on one layer get
                     // distinct sort keys.
                     if (overlapGraph != null && overlapGraph.Edges.Count < s7iC())
                     {
                        System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>[] layering = IndependentSets.PartitionIntoIndependentSets(overlapGraph);
                        double step = 0.2 / layering.Length;
                        for (int layer = 0; layer < layering.Length; layer++)
                        {
                           foreach (zaldaNia.Layout.Graph.Node overlapNode in layering[layer])
                           {
                              overlapSegments[overlapNode].Rynv += step * layer;
                           }
                        }
                     }
                  }
                  // The component keeps the segment order of open; stably sorting by
                  // segmentComparer first and then by Rynv makes the rank decide and
                  // segmentComparer break ties. Clearing open lets the next component reuse the
                  // list.
                  component = open.ToArray();
                  open.Clear();
                  ArrayOps.StableSort(component, segmentComparer);
                  ArrayOps.StableSort(component, byPosition);
                  components.Add(component);
               }
            }

         }

         // Needs minExtent and maxExtent from this sweep, and resets both frontiers for the
         // placement that follows.
         InitFrontiers();

      }

      /// <summary>
      /// Kind 3 and weight 1 are shared by marker and explicit-constraint edges.
      /// </summary>
      private static void SetConstraintData(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> kinds, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights)
      {
         kinds[edge] = 3; weights[edge] = 1;
      }

      private bool IsMarkerCandidate(SegmentData segment)
      {
         return segment.WynT is GroupTreeNode;
      }

      private bool IsMarked(SegmentData segment)
      {
         return segment.WynT is GroupTreeNode marked && markedObjects.Contains(marked);
      }

      /// <summary>
      /// An abort request wins over the clock, and with maxDuration at TimeSpan.MaxValue the clock
      /// is not read at all. Otherwise time counts from startTime, which only i7i5 sets.
      /// </summary>
      private bool HasTimeLeft()
      {
         if (abortController != null && abortController.Check())
         {
            return false;
         }
         if (r7is() == System.TimeSpan.MaxValue)
         {
            return true;
         }
         return r7is() > TimeLimitClock.Elapsed(startTime);
      }

      /// <summary>
      /// Returns 0 for no preference. Any other value asks I7Qh for an edge from first to second
      /// when positive, or from second to first when negative, and its magnitude from 1 to 3
      /// becomes the edge kind; cycle breaking drops low kinds first. Pairs whose extents, widened
      /// by jynt only, are disjoint never get an order.
      /// </summary>
      private int CompareSegments(SegmentData first, SegmentData second)
      {
         if ((first.oynj + first.jynt) < (second.wynD - second.jynt))
         {
            return 0;
         }

         else if ((first.wynD - first.jynt) > (second.oynj + second.jynt))
         {
            return 0;
         }

         // Same type: the order follows how the port positions nest or cross. Group segments and
         // segments keyed by GroupTreeNode objects are settled first for types W7Ql and the default case.
         if (second.TynQ() == first.TynQ())
         {
            switch (second.TynQ())
            {
               case G7QE.W7Ql:
                  {
                     // A GroupTreeNode-keyed first against a group-list second gives -2 and the
                     // reverse gives 2; otherwise equal starts compare ends. Example: ports 10..30
                     // against 10..40 give -1, an edge from second to first.
                     if (first.BynK && second.jynH)
                     {
                        return -2;
                     }
                     if (first.jynH && second.BynK)
                     {
                        return 2;
                     }
                     if (first.Jynw == second.Jynw)
                     {
                        return first.fynJ < second.fynJ ? -1 : first.fynJ == second.fynJ ? 0 : 1;
                     }
                     if (first.fynJ == second.fynJ)
                     {
                        return first.Jynw > second.fynJ ? -1 : 1;
                     }
                     if (first.Jynw < second.Jynw)
                     {
                        return first.fynJ > second.fynJ ? 2 : 0;
                     }
                     return first.fynJ < second.fynJ ? -2 : 0;
                  }
               case G7QE.z7Q1:
                  {
                     // Shared start or end compares the other port. Strict nesting is decided by
                     // which ports are close within the smaller jynt, and pairs shifted in the
                     // same direction get kind 2. Example: 10..50 against 20..40 with jynt 15 on
                     // both: starts and ends each differ by 10 and both are close, so the result
                     // is 0.
                     if (first.Jynw == second.Jynw)
                     {
                        return first.fynJ > second.fynJ ? -1 : first.fynJ < second.fynJ ? 1 : 0;
                     }
                     if (first.fynJ == second.fynJ)
                     {
                        return first.Jynw > second.Jynw ? -1 : first.Jynw < second.Jynw ? 1 : 0;
                     }
                     if (first.Jynw < second.Jynw && first.fynJ > second.fynJ)
                     {
                        bool startClose = IsClose(first.Jynw, first.jynt, second.Jynw, second.jynt);
                        bool endClose = IsClose(first.fynJ, first.jynt, second.fynJ, second.jynt);
                        if (startClose && !endClose)
                        {
                           return 1;
                        }
                        if (endClose && !startClose)
                        {
                           return -1;
                        }
                        return 0;
                     }
                     if (second.Jynw < first.Jynw && second.fynJ > first.fynJ)
                     {
                        bool startClose = IsClose(first.Jynw, first.jynt, second.Jynw, second.jynt);
                        bool endClose = IsClose(first.fynJ, first.jynt, second.fynJ, second.jynt);
                        if (startClose && !endClose)
                        {
                           return -1;
                        }
                        if (endClose && !startClose)
                        {
                           return 1;
                        }
                        return 0;
                     }
                     if (first.Jynw < second.Jynw && first.fynJ < second.fynJ)
                     {
                        return 2;
                     }
                     return (second.Jynw < first.Jynw && second.fynJ < first.fynJ) ? -2 : 0;
                  }
               case G7QE.g7QY:
                  {
                     // Mirrors the z7Q1 rules with each sign reversed.
                     if (first.Jynw == second.Jynw)
                     {
                        return first.fynJ > second.fynJ ? 1 : first.fynJ < second.fynJ ? -1 : 0;
                     }
                     if (first.fynJ == second.fynJ)
                     {
                        return first.Jynw > second.Jynw ? 1 : first.Jynw < second.Jynw ? -1 : 0;
                     }
                     if (first.Jynw < second.Jynw && first.fynJ > second.fynJ)
                     {
                        bool startClose = IsClose(first.Jynw, first.jynt, second.Jynw, second.jynt);
                        bool endClose = IsClose(first.fynJ, first.jynt, second.fynJ, second.jynt);
                        if (startClose && !endClose)
                        {
                           return -1;
                        }
                        if (endClose && !startClose)
                        {
                           return 1;
                        }
                        return 0;
                     }
                     if (second.Jynw < first.Jynw && second.fynJ > first.fynJ)
                     {
                        bool startClose = IsClose(first.Jynw, first.jynt, second.Jynw, second.jynt);
                        bool endClose = IsClose(first.fynJ, first.jynt, second.fynJ, second.jynt);
                        if (startClose && !endClose)
                        {
                           return 1;
                        }
                        if (endClose && !startClose)
                        {
                           return -1;
                        }
                        return 0;
                     }
                     if (first.Jynw < second.Jynw && first.fynJ < second.fynJ)
                     {
                        return -2;
                     }
                     if (second.Jynw < first.Jynw && second.fynJ < first.fynJ)
                     {
                        return 2;
                     }
                  }
                  // g7QY pairs that match none of the cases above fall through to the final 0.
                  break;
               // Covers every other type, M7Q3 among them, with the W7Ql signs reversed: a
               // GroupTreeNode-keyed first against a group-list second gives 2 here.
               default:
                  {
                     if (first.BynK && second.jynH)
                     {
                        return 2;
                     }
                     if (first.jynH && second.BynK)
                     {
                        return -2;
                     }
                     if (first.Jynw == second.Jynw)
                     {
                        return first.fynJ < second.fynJ ? 1 : first.fynJ == second.fynJ ? 0 : -1;
                     }
                     if (first.fynJ == second.fynJ)
                     {
                        return first.Jynw > second.fynJ ? 1 : -1;
                     }
                     if (first.Jynw < second.Jynw)
                     {
                        return first.fynJ > second.fynJ ? -2 : 0;
                     }
                     return first.fynJ < second.fynJ ? 2 : 0;
                  }
            }
         }
         else
         {
            // Different types: edges run out of an M7Q3 segment and into a W7Ql segment, with the
            // strongest kind 3, and M7Q3 is tested first. Only pairs with neither of these types
            // reach the closeness test below.
            if (second.TynQ() == G7QE.M7Q3)
            {
               return -3;
            }
            if (first.TynQ() == G7QE.M7Q3)
            {
               return 3;
            }
            if (second.TynQ() == G7QE.W7Ql)
            {
               return 3;
            }
            if (first.TynQ() == G7QE.W7Ql)
            {
               return -3;
            }

            // Closeness uses the smaller jynt of the two. Example with first of type g7QY: starts
            // 2 apart and close while the ends are not close gives 2; both close with gaps 2 and 6
            // gives 1, since the start gap is the smaller one.
            bool startClose = IsClose(first.Jynw, first.jynt, second.Jynw, second.jynt);
            bool endClose = IsClose(first.fynJ, first.jynt, second.fynJ, second.jynt);
            if (first.TynQ() == G7QE.g7QY)
            {
               if (startClose)
               {
                  if (!endClose)
                  {
                     return 2;
                  }
                  double startGap = Math.Abs(first.Jynw - second.Jynw), endGap = Math.Abs(first.fynJ - second.fynJ);
                  return (startGap == endGap) ? 0 : (startGap > endGap) ? -1 : 1;
               }
               if (endClose)
               {
                  return -2;
               }
            }
            else
            {
               if (startClose)
               {
                  if (!endClose)
                  {
                     return -2;
                  }
                  double startGap = Math.Abs(first.Jynw - second.Jynw), endGap = Math.Abs(first.fynJ - second.fynJ);
                  return (startGap == endGap) ? 0 : (startGap > endGap) ? 1 : -1;
               }
               if (endClose)
               {
                  return 2;
               }
            }
         }

         return 0;
      }

      /// <summary>
      /// Strict comparison against the smaller tolerance: ports 10 and 14 with tolerances 5 and 10
      /// are close, 10 and 15 are not.
      /// </summary>
      private bool IsClose(double first, double firstTolerance, double second, double secondTolerance)
      {
         return Math.Abs(first - second) < Math.Min(firstTolerance, secondTolerance);
      }

      /// <summary>
      /// Builds both frontiers from the borders, padded to cover minExtent..maxExtent. The upper
      /// border is stored negated and its entries are not attached; the lower border keeps its
      /// values and its entries are attached. Without a border, each frontier is two flat entries
      /// at minExtent and maxExtent.
      /// </summary>
      private void InitFrontiers()
      {
         upperFrontier = new zaldaNia.Utils.YList<FrontierEntry>();

         if (k7ik() != null)
         {
            zaldaNia.Layout.BorderLineSegment firstSegment = k7ik().FirstSegment;
            // The border starts after the leftmost segment, so a padding entry at minExtent is put
            // first.
            if (k7ik().GetMinPosition(firstSegment) > minExtent)
            {
               upperFrontier.AddFirst(new FrontierEntry(minExtent, double.MinValue, 0.0, borderDistance, false));
            }

            for (zaldaNia.Layout.BorderLineSegment segment = k7ik().FirstSegment; segment != null; segment = segment.Next)
            {
               double position = k7ik().GetMinPosition(segment);
               double slope = -(k7ik().GetSlope(segment));
               double value = k7ik().GetValue(segment);
               double negated = (value == double.MaxValue) ? double.MinValue : -value;
               // Each border part becomes one entry whose slope and value are negated, with half
               // width 0 and borderDistance as distance.
               upperFrontier.AddLast(new FrontierEntry(position, negated, slope, 0.0, borderDistance, false));
            }

            zaldaNia.Layout.BorderLineSegment lastSegment = k7ik().LastSegment;
            // If the border ends before maxExtent, a padding entry closes it at maxExtent;
            // otherwise a finite end of the last part gets a closing entry at -maxPlacedValue.
            if (k7ik().GetMinPosition(lastSegment) < maxExtent)
            {
               upperFrontier.AddLast(new FrontierEntry(maxExtent, double.MinValue, 0.0, borderDistance, false));
            }
            else
            {
               if (k7ik().GetMax(lastSegment) < double.MaxValue)
               {
                  upperFrontier.AddLast(new FrontierEntry(k7ik().GetMax(lastSegment), -maxPlacedValue, 0.0, borderDistance, false));

               }
            }

         }

         else
         {
            // With no upper border the upper frontier is flat at double.MinValue across
            // minExtent..maxExtent.
            upperFrontier.AddFirst(new FrontierEntry(minExtent, double.MinValue, 0.0, borderDistance, false));
            upperFrontier.AddLast(new FrontierEntry(maxExtent, double.MinValue, 0.0, borderDistance, false));
         }

         lowerFrontier = new zaldaNia.Utils.YList<FrontierEntry>();

         if (m7iF() != null)
         {
            zaldaNia.Layout.BorderLineSegment firstSegment = m7iF().FirstSegment;
            if (m7iF().GetMinPosition(firstSegment) > minExtent)
            {
               lowerFrontier.AddFirst(new FrontierEntry(minExtent, L7iU(), 0.0, borderDistance, true));
            }

            for (zaldaNia.Layout.BorderLineSegment segment = m7iF().FirstSegment; segment != null; segment = segment.Next)
            {
               double position = m7iF().GetMinPosition(segment);
               double slope = m7iF().GetSlope(segment);
               double value = m7iF().GetValue(segment);
               // Lower border parts with value double.MinValue are replaced by lowerDefault, the
               // same value used for lower padding.
               double bounded = (value == double.MinValue) ? L7iU() : value;
               lowerFrontier.AddLast(new FrontierEntry(position, bounded, slope, 0.0, borderDistance, true));
            }

            zaldaNia.Layout.BorderLineSegment lastSegment = m7iF().LastSegment;
            if (m7iF().GetMinPosition(lastSegment) < maxExtent)
            {
               lowerFrontier.AddLast(new FrontierEntry(maxExtent, L7iU(), 0.0, borderDistance, true));
            }
            else
            {
               lowerFrontier.AddLast(new FrontierEntry(m7iF().GetMax(lastSegment), L7iU(), 0.0, borderDistance, true));
            }

         }

         else
         {
            lowerFrontier.AddFirst(new FrontierEntry(minExtent, L7iU(), 0.0, borderDistance, true));
            lowerFrontier.AddLast(new FrontierEntry(maxExtent, L7iU(), 0.0, borderDistance, true));
         }

      }

      /// <summary>
      /// Builds a flat, simplified copy of a frontier for the gap checks. Each entry is first
      /// flattened to its highest value over its range. Then the higher side of every step is
      /// widened into its lower neighbour by half width plus distance. A sweep then keeps, at each
      /// event position, the highest active entry and skips it when it equals the previous output.
      /// The input list is not modified, and an empty or null list is returned as it is.
      /// </summary>
      private static zaldaNia.Utils.YList<FrontierEntry> NormalizeFrontier(zaldaNia.Utils.YList<FrontierEntry> frontier)
      {
         if (frontier == null || frontier.tRP == 0)
         {
            return frontier;
         }

         System.Collections.Generic.List<FrontierEvent> events = new System.Collections.Generic.List<FrontierEvent>();

         FrontierEntry previous = null;

         for (zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell; cell != null; cell = cell.Next)
         {
            FrontierEntry entry = Flatten(cell.Info, cell.Next);
            if (previous == null)
            {
               // The first entry starts early by its half width plus distance, unless its position
               // is double.MinValue, which would not move.
               FrontierEvent startEvent = new FrontierEvent(entry.Position == double.MinValue ? entry.Position : entry.Position - (entry.HalfWidth + entry.Distance), 0, entry);
               events.Add(startEvent);
            }
            else
            {
               // Example: previous value 10 and entry value 4 step down, so the previous entry
               // ends later by its own half width plus distance; an entry value of 12 instead
               // starts early by its half width plus distance.
               bool lower = entry.Value < previous.Value;
               FrontierEvent endEvent = new FrontierEvent(entry.Position + ((lower) ? (previous.HalfWidth + previous.Distance) : 0), 1, previous);
               events.Add(endEvent);
               FrontierEvent startEvent = new FrontierEvent(entry.Position - ((lower) ? 0 : (entry.HalfWidth + entry.Distance)), 0, entry);
               events.Add(startEvent);
            }
            previous = entry;
         }

         // Sorting compares positions only and is stable, so at equal positions the events keep
         // the order in which they were added.
         ListHelpers.StableSort(events);
         zaldaNia.Utils.YList<FrontierEntry> result = new zaldaNia.Utils.YList<FrontierEntry>();
         ActiveEntries active = new ActiveEntries();
         FrontierEntry last = null;
         double position = events[0].Position;
         foreach (FrontierEvent frontierEvent in events)
         {
            // Output happens only when the sweep moves on, so all events at one position are
            // applied before the top entry is read.
            if (position != frontierEvent.Position)
            {
               FrontierEntry top = active.GetTop(position);
               if (top != null && (last == null || last.Value != top.Value || last.Distance != top.Distance || last.HalfWidth != top.HalfWidth || last.Attached != top.Attached || last.Margin != top.Margin))
               {
                  result.Add(top); last = top;
               }

               position = frontierEvent.Position;
            }

            if (frontierEvent.IsStart())
            {
               active.Add(frontierEvent.Entry);
            }
            else
            {
               active.Remove(frontierEvent.Entry);
            }
         }

         // The last entry never gets an end event, so whatever is still active is flushed here.
         FrontierEntry remaining = active.GetTop(position);
         if (remaining != null && (last == null || last.Value != remaining.Value || last.Distance != remaining.Distance || last.HalfWidth != remaining.HalfWidth || last.Attached != remaining.Attached || last.Margin != remaining.Margin))
         {
            result.Add(remaining);
         }

         return result;
      }

      /// <summary>
      /// Replaces a rising entry by a flat one at the value it reaches at the next entry. Example:
      /// value 5 with slope 0.5 at 10 and the next entry at 30 gives 5 + 20 * 0.5 = 15. Falling and
      /// flat entries keep their left value, which is already their highest, so everything
      /// NormalizeFrontier returns has slope 0.
      /// </summary>
      private static FrontierEntry Flatten(FrontierEntry entry, zaldaNia.Utils.ListCell<FrontierEntry> nextCell)
      {
         double value;
         if (entry.Slope > 0 && nextCell != null)
         {
            FrontierEntry next = nextCell.Info;
            if (next.Position == double.MaxValue)
            {

               value = entry.Value;
            }
            else
            {

               if (entry.Slope == 1)
               {
                  value = entry.Value + next.Position - entry.Position;
               }
               else
               {

                  value = entry.Value + (next.Position - entry.Position) * entry.Slope;
               }
            }
         }

         else
         {
            value = entry.Value;
         }

         return new FrontierEntry(entry.Position, value, 0, entry.HalfWidth, entry.Distance, entry.Margin, entry.Attached);
      }

      /// <summary>
      /// Walks the two normalized frontiers together like a merge by position and returns the
      /// largest factor * (required distance - gap), where gap is the room between a lower entry
      /// and the negated upper entry. Returns 0 when nothing was compared. PlaceScaled uses it to
      /// judge a scaled placement.
      /// </summary>
      private double ComputeScaledOverlap(double factor)
      {
         zaldaNia.Utils.ListCell<FrontierEntry> lower = NormalizeFrontier(lowerFrontier).FirstCell, upper = NormalizeFrontier(upperFrontier).FirstCell;
         double result = double.MinValue;

         while (lower != null && upper != null)
         {

            FrontierEntry lowerEntry = lower.Info, upperEntry = upper.Info;
            double gap;
            if (lowerEntry.Position < upperEntry.Position)
            {
               double lowerValue = lowerEntry.Position + (upperEntry.Position - lowerEntry.Position) * lowerEntry.Slope;
               FrontierEntry upperBefore = upper.Previous.Info;
               gap = -(Math.Min(upperEntry.Value, upperBefore.Value + (upperEntry.Position - upperBefore.Position) * upperBefore.Slope) + upperEntry.HalfWidth) - (lowerValue + lowerEntry.HalfWidth);
            }
            else
            {
               double upperValue = upperEntry.Position + (lowerEntry.Position - upperEntry.Position) * upperEntry.Slope;
               FrontierEntry lowerBefore = lower.Previous.Info;
               double lowerValue = Math.Max(lowerEntry.Value, lowerBefore.Value + (lowerEntry.Position - lowerBefore.Position) * lowerBefore.Slope);
               gap = -(upperValue + upperEntry.HalfWidth) - (lowerValue + lowerEntry.HalfWidth);
            }
            result = Math.Max(result, factor * (Math.Max(lowerEntry.Distance, upperEntry.Distance) - gap));

            // Steps whichever list's next entry starts first. Once one list is exhausted the other
            // is walked to its end, so every entry is compared with the entry currently open on
            // the other side.
            if (lower.Next != null && upper.Next != null)
            {
               if (lower.Next.Info.Position < upper.Next.Info.Position)
               {
                  lower = lower.Next;
               }
               else
               {
                  upper = upper.Next;
               }
            }
            else
            {
               if (upper.Next != null)
               {
                  upper = upper.Next;
               }
               else
               {
                  if (lower.Next == null)
                  {
                     break;
                  }

                  lower = lower.Next;
               }
            }
         }

         return (result == double.MinValue) ? 0 : result;
      }

      /// <summary>
      /// Returns the smallest slack between the frontiers over all positions: for each pair of
      /// entries the gap, margins included and rounded down to the grid, minus the larger of the
      /// given distance and both entry distances. Example: lower value 10, upper stored value -50
      /// (50 after negation), half widths 1, no margins and distance 5 give gap 38, so that pair
      /// contributes a slack of 33.
      /// </summary>
      private double ComputeMinimumGap(double distance)
      {
         zaldaNia.Utils.ListCell<FrontierEntry> lower = NormalizeFrontier(lowerFrontier).FirstCell, upper = NormalizeFrontier(upperFrontier).FirstCell;
         double result = double.MinValue;

         while (lower != null && upper != null)
         {

            FrontierEntry lowerEntry = lower.Info, upperEntry = upper.Info;
            double gap = -(upperEntry.Value + upperEntry.HalfWidth + upperEntry.Margin) - (lowerEntry.Value + lowerEntry.HalfWidth + lowerEntry.Margin);

            gap = grid.GetLargestMultipleLessOrEqual(gap);

            result = Math.Max(result, Math.Max(distance, Math.Max(lowerEntry.Distance, upperEntry.Distance)) - gap);
            if (lower.Next != null && upper.Next != null)
            {
               if (lower.Next.Info.Position < upper.Next.Info.Position)
               {
                  lower = lower.Next;
               }
               else
               {
                  upper = upper.Next;
               }
            }
            else
            {
               if (upper.Next != null)
               {
                  upper = upper.Next;
               }
               else
               {
                  if (lower.Next == null)
                  {
                     break;
                  }

                  lower = lower.Next;
               }
            }
         }

         return -result;
      }

      internal double v7Q4() {return overflow;}

      /// <summary>
      /// Largest shortfall between the frontiers for the given distance, or overflow if that is
      /// larger; a negative result means room to spare.
      /// </summary>
      public double H7Qz(double distance)
      {
         double result = Math.Max(overflow, -ComputeMinimumGap(distance));
         return (result == double.MinValue) ? 0.0 : result;
      }

      /// <summary>
      /// Places only the leading run of M7Q3 segments of each component onto the lower frontier;
      /// x7i2 and Y7iW handle the others.
      /// </summary>
      public void X7id()
      {
         foreach (SegmentData[] component in components)
         {
            for (int index = 0; index < component.Length && component[index].synF == G7QE.M7Q3; index++)
            {
               SegmentData segment = component[index];
               PlaceSegment(lowerFrontier, segment);
            }
         }
      }

      /// <summary>
      /// Places only the trailing run of W7Ql segments of each component, mirrored onto the upper
      /// frontier.
      /// </summary>
      public void Y7iW()
      {
         foreach (SegmentData[] component in components)
         {
            for (int index = component.Length - 1; index >= 0 && component[index].synF == G7QE.W7Ql; index--)
            {
               SegmentData segment = component[index];
               double lowerBound = segment.fynV, upperBound = segment.Dynp, lowerDistance = segment.vynb, upperDistance = segment.Uyna, lowerMargin = segment.Byn9, upperMargin = segment.gync;
               // Mirroring for the upper frontier: bounds 10..40 become -40..-10 and the distances
               // and margins swap sides. The result is negated back into Rynv and the fields are
               // restored, so the segment data is unchanged afterwards.
               segment.Dynp = -lowerBound;
               segment.fynV = -upperBound;
               segment.Uyna = lowerDistance; segment.vynb = upperDistance;
               segment.gync = lowerMargin; segment.Byn9 = upperMargin;
               PlaceSegment(upperFrontier, segment);
               segment.Rynv = -segment.Rynv;
               segment.fynV = lowerBound;
               segment.Dynp = upperBound;
               segment.Uyna = upperDistance; segment.vynb = lowerDistance;
               segment.gync = upperMargin; segment.Byn9 = lowerMargin;
            }
         }
      }

      /// <summary>
      /// Places what X7id and Y7iW leave: from the first non-M7Q3 segment up to the split onto the
      /// lower frontier, and from the last non-W7Ql segment down to just after the split, mirrored,
      /// onto the upper frontier. z7Q1 and g7QY are not exchanged while mirrored here, unlike in
      /// i7i5.
      /// </summary>
      public void x7i2()
      {
         foreach (SegmentData[] component in components)
         {
            int split = SplitIndex(component);
            int index = 0;
            while (index <= split && component[index].synF == G7QE.M7Q3)
            {
               index++;
            }
            for (; index <= split; index++)
            {
               SegmentData segment = component[index];
               PlaceSegment(lowerFrontier, segment);
            }

            index = component.Length - 1;
            while (index > split && component[index].synF == G7QE.W7Ql)
            {
               index--;
            }
            for (; index > split; index--)
            {
               SegmentData segment = component[index];
               double lowerBound = segment.fynV, upperBound = segment.Dynp, lowerDistance = segment.vynb, upperDistance = segment.Uyna, lowerMargin = segment.Byn9, upperMargin = segment.gync;
               segment.Dynp = -lowerBound;
               segment.fynV = -upperBound;
               segment.vynb = upperDistance; segment.Uyna = lowerDistance;
               segment.Byn9 = upperMargin; segment.gync = lowerMargin;
               PlaceSegment(upperFrontier, segment);
               segment.Rynv = -segment.Rynv;
               segment.fynV = lowerBound;
               segment.Dynp = upperBound;
               segment.vynb = lowerDistance; segment.Uyna = upperDistance;
               segment.Byn9 = lowerMargin; segment.gync = upperMargin;
            }
         }
      }

      /// <summary>
      /// Chooses the last index placed on the lower frontier. Without W7Ql segments everything goes
      /// low, and without M7Q3 segments everything before the first W7Ql does. Otherwise the split
      /// lies halfway between the last M7Q3 and the first W7Ql. Example: lastLower 1 and firstUpper
      /// 6 give 1 + 5 / 2 = 3, so indices 0..3 go low and the rest high.
      /// </summary>
      private int SplitIndex(SegmentData[] component)
      {
         int lastLower = -1, firstUpper = component.Length;
         for (int index = 0; index < component.Length; index++)
         {
            SegmentData segment = component[index];
            if (segment.synF == G7QE.M7Q3)
            {

               lastLower = index;

            }
            else
            {
               if (segment.synF == G7QE.W7Ql && firstUpper == component.Length)
               {
                  firstUpper = index;
               }
            }
         }

         if (firstUpper == component.Length)
         {

            return firstUpper - 1;

         }
         else
         {
            if (lastLower < 0)
            {

               return firstUpper - 1;

            }
         }

         return Math.Min(component.Length - 1, lastLower + (firstUpper - lastLower) / 2);
      }

      /// <summary>
      /// Places the segments repeatedly with shrinking distances and bounds while overflow stays
      /// positive. Each row of minimums is used in order as minDistance, minLower and minUpper, and
      /// the last row is all zeros. Within a row the three factors are halved as long as overflow
      /// keeps dropping by more than 0.001. The factors are never reset, so each row continues from
      /// where the last stopped, for example 0.5, 0.25, 0.125.
      /// </summary>
      internal void d7i7()
      {
         double initialOverflow = overflow;

         double[][] minimums = { new double[] { 3, 10, 15}, new double[] { 3, 2, 5}, new double[] { 2, 1, 3}, new double[] { 0, 1, 1}, new double[3] }; double distanceFactor = 1, lowerFactor = 1, upperFactor = 1;

         overflow = PlaceScaled(distanceFactor, lowerFactor, upperFactor, 0, 0, 0);
         for (int step = 0; overflow > 0 && step < minimums.Length; step++)
         {
            double previous = double.MaxValue;

            while (overflow > 0 && previous > overflow + 0.001)
            {
               upperFactor /= 2;
               lowerFactor /= 2;
               distanceFactor /= 2;
               // overflow goes back to its value from before d7i7 so each attempt measures only
               // its own excess.
               previous = overflow; overflow = initialOverflow;
               overflow = PlaceScaled(distanceFactor, lowerFactor, upperFactor, minimums[step][0], minimums[step][1], minimums[step][2]);

            }

         }

      }

      /// <summary>
      /// Runs I7Qh again, which rebuilds the components and fresh frontiers, then places every
      /// component with scaled copies of the distances and bounds and restores those fields after
      /// each placement. The result is the larger of overflow and the scaled frontier overlap.
      /// </summary>
      private double PlaceScaled(double distanceFactor, double lowerFactor, double upperFactor, double minDistance, double minLower, double minUpper)
      {
         I7Qh();

         foreach (SegmentData[] component in components)
         {

            int split = SplitIndex(component);
            for (int index = 0; index <= split; index++)
            {

               SegmentData segment = component[index];

               double lowerDistance = segment.vynb, upperDistance = segment.Uyna;
               // Example: distance 12 with factor 0.5 and minDistance 3 becomes max(3, 6) = 6; a
               // distance of 2 is not above the minimum and stays as it is.
               if (distanceFactor != 1)
               {
                  if (lowerDistance > minDistance)
                  {
                     segment.vynb = Math.Max(minDistance, lowerDistance * distanceFactor);
                  }

                  if (upperDistance > minDistance)
                  {
                     segment.Uyna = Math.Max(minDistance, upperDistance * distanceFactor);
                  }

               }

               double upperBound = segment.Dynp, lowerBound = segment.fynV;
               if (upperFactor != 1)
               {
                  // Bounds are changed only when they lie inside the limits hynk and Mynh, and
                  // each scaled bound is kept at least as large as that limit plus minLower or
                  // minUpper.
                  if (upperBound < segment.Mynh)
                  {
                     segment.Dynp = Math.Max(segment.Mynh + minUpper, upperBound * upperFactor);
                  }

               }

               if (distanceFactor != 1)
               {
                  if (lowerBound > segment.hynk)
                  {
                     segment.fynV = Math.Max(segment.hynk + minLower, lowerBound * lowerFactor);
                  }

               }

               PlaceSegment(lowerFrontier, segment);
               segment.vynb = lowerDistance; segment.Uyna = upperDistance; segment.Dynp = upperBound; segment.fynV = lowerBound;

            }

            // Upper part, mirrored as in i7i5: the possibly scaled bounds are negated into swapped
            // places, and the distances are swapped and scaled. Margins and types are not
            // exchanged here.
            for (int index = component.Length - 1; index > split; index--)
            {

               SegmentData segment = component[index];
               double lowerBound = segment.fynV, upperBound = segment.Dynp;
               if (lowerFactor != 1)
               {
                  if (lowerBound > segment.hynk)
                  {
                     segment.Dynp = -Math.Max(segment.hynk + minLower, lowerBound * lowerFactor);

                  }
                  else
                  {

                     segment.Dynp = -lowerBound;

                  }
               }
               else
               {
                  segment.Dynp = -lowerBound;

               }

               if (lowerFactor != 1)
               {
                  if (upperBound < segment.Mynh)
                  {
                     segment.fynV = -Math.Max(segment.Mynh + minUpper, upperBound * upperFactor);
                  }
                  else
                  {
                     segment.fynV = -upperBound;
                  }
               }
               else
               {
                  segment.fynV = -upperBound;

               }

               double lowerDistance = segment.vynb, upperDistance = segment.Uyna;
               if (distanceFactor != 1)
               {
                  if (lowerDistance > minDistance)
                  {
                     segment.vynb = upperDistance * distanceFactor;
                  }
                  else
                  {
                     segment.vynb = upperDistance;
                  }
               }
               else
               {
                  segment.vynb = upperDistance;
               }

               if (distanceFactor != 1)
               {
                  if (upperDistance > minDistance)
                  {
                     segment.Uyna = lowerDistance * distanceFactor;
                  }
                  else
                  {
                     segment.Uyna = lowerDistance;
                  }
               }
               else
               {
                  segment.Uyna = lowerDistance;
               }

               PlaceSegment(upperFrontier, segment);

               segment.Rynv = -segment.Rynv;

               segment.vynb = lowerDistance; segment.Uyna = upperDistance; segment.fynV = lowerBound; segment.Dynp = upperBound;

            }

            // Segments whose Rynv is still at an extreme are stacked after the regular placement.
            PlaceUnassigned(component);
         }


         return Math.Max(overflow, ComputeScaledOverlap(distanceFactor));
      }

      /// <summary>
      /// Main placement: starts the clock, runs I7Qh, then places the lower part of each component
      /// from its first segment up to the split and the upper part from its last segment down to
      /// the split, mirrored. Unassigned segments are stacked afterwards. overflow finally also
      /// takes in the shortfall between the two frontiers.
      /// </summary>
      public void i7i5()
      {
         startTime = TimeLimitClock.Start();

         I7Qh();

         foreach (SegmentData[] component in components)
         {
            int split = SplitIndex(component);
            for (int index = 0; index <= split; index++)
            {
               SegmentData segment = component[index];
               PlaceSegment(lowerFrontier, segment);
            }

            for (int index = component.Length - 1; index > split; index--)
            {
               SegmentData segment = component[index];
               double lowerBound = segment.fynV, upperBound = segment.Dynp;

               double lowerDistance = segment.vynb, upperDistance = segment.Uyna, lowerMargin = segment.Byn9, upperMargin = segment.gync;
               segment.vynb = upperDistance;
               segment.Uyna = lowerDistance;
               segment.Byn9 = upperMargin; segment.gync = lowerMargin;

               segment.Dynp = -lowerBound; segment.fynV = -upperBound;
               // While a segment is mirrored, z7Q1 and g7QY are exchanged, so PlaceBentSegment
               // uses the other of the forward and backward placers on the negated frontier. The
               // type is restored with the other fields.
               G7QE type = segment.synF;
               if (type == G7QE.z7Q1)
               {

                  segment.synF = G7QE.g7QY;
               }
               else
               {
                  if (type == G7QE.g7QY)
                  {
                     segment.synF = G7QE.z7Q1;
                  }

               }

               PlaceSegment(upperFrontier, segment);

               segment.Rynv = -segment.Rynv;

               segment.vynb = lowerDistance; segment.Uyna = upperDistance; segment.Byn9 = lowerMargin; segment.gync = upperMargin; segment.fynV = lowerBound; segment.Dynp = upperBound; segment.synF = type;
            }

            PlaceUnassigned(component);

         }

         // H7Qz(0) adds the shortfall between the finished frontiers, so overflow covers frontier
         // collisions as well as bound violations.
         overflow = Math.Max(overflow, H7Qz(0));
      }

      private void PlaceUnassigned(SegmentData[] component)
      {

         SegmentData lowest = null, highest = null;
         bool hasUnassigned = false;
         foreach (SegmentData segment in component)
         {

            double value = segment.Rynv;
            if (double.IsNaN(value))
            {
               continue;
            }

            if (value < double.MaxValue && segment.Rynv > double.MinValue)
            {
               if (lowest == null)
               {
                  lowest = segment;
               }
               else
               {
                  if (lowest.Rynv > segment.Rynv)
                  {
                     lowest = segment;
                  }
               }

               if (highest == null)
               {
                  highest = segment;
               }
               else
               {
                  if (highest.Rynv < segment.Rynv)
                  {
                     highest = segment;
                  }
               }

            }
            else
            {
               hasUnassigned = true;
            }

         }

         if (hasUnassigned)
         {
            if (highest == null)
            {
               highest = new SegmentData(null, 0, 0.0, 0.0, 0.0, 0.0, G7QE.W7Ql, double.MinValue, double.MaxValue, 0.0, 0.0, 0.0, 0.0, false, 0.0, 0, 0);
               highest.Rynv = m7iF().MaxValue;
            }

            foreach (SegmentData segment in component)
            {

               if (segment.Rynv == double.MaxValue)
               {
                  // Example: highest at 20 with Uyna 5 and half width 1, segment vynb 8 and half
                  // width 2, margins 0 and 3, fynV 0: max(0, 20 + 8 + 1 + 2) + 3 = 34.
                  segment.Rynv = Math.Max(segment.fynV, highest.Rynv + Math.Max(highest.Uyna, segment.vynb) + highest.zynU + segment.zynU) + Math.Max(highest.gync, segment.Byn9);
                  highest = segment;
               }
            }

            if (lowest == null)
            {

               lowest = new SegmentData(null, 0, 0.0, 0.0, 0.0, 0.0, G7QE.W7Ql, double.MinValue, double.MaxValue, 0.0, 0.0, 0.0, 0.0, false, 0.0, 0, 0);
               lowest.Rynv = k7ik().MinValue;
            }

            for (int index = component.Length - 1; index >= 0; index--)
            {

               SegmentData segment = component[index];
               if (segment.Rynv == double.MinValue)
               {
                  segment.Rynv = Math.Min(segment.Dynp, lowest.Rynv - Math.Max(lowest.vynb, segment.Uyna) - (lowest.zynU + segment.zynU)) - Math.Max(lowest.Byn9, segment.gync);
                  lowest = segment;
               }
            }

         }
      }

      public double g7iN(double position)
      {
         return E7iL(position, 0);
      }

      /// <summary>
      /// Lower-frontier height at position plus the larger of the entry's distance and the given
      /// one; the position must lie within the frontier's span.
      /// </summary>
      public double E7iL(double position, double distance)
      {
         FrontierEntry entry = FindEntry(lowerFrontier, position);
         return entry.Value + Math.Max(entry.Distance, distance);
      }
      public double o7im(double position)
      {
         return s7iA(position, 0);
      }

      /// <summary>
      /// Same query on the upper frontier, negated back to real coordinates.
      /// </summary>
      public double s7iA(double position, double distance)
      {
         FrontierEntry entry = FindEntry(upperFrontier, position);
         return -(entry.Value + Math.Max(entry.Distance, distance));
      }

      public double W7iE(double from, double to, double distance)
      {
         return GetMaxValue(lowerFrontier, from, to, distance);
      }

      public double x7i3(double from, double to, double distance)
      {
         return -GetMaxValue(upperFrontier, from, to, distance);
      }

      /// <summary>
      /// Highest value plus distance and margin over all entries touching [from, to), starting with
      /// the entry that covers from. Returns the raw maximum when an entry at or beyond to ends the
      /// scan, the maximum rounded up to the grid when the list runs out first, and NaN when no
      /// entry lies beyond from.
      /// </summary>
      private double GetMaxValue(zaldaNia.Utils.YList<FrontierEntry> frontier, double from, double to, double distance)
      {
         FrontierEntry previous = frontier.First;
         for (zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell.Next; cell != null; cell = cell.Next)
         {
            FrontierEntry entry = cell.Info;
            if (entry.Position > from)
            {
               double max = previous.Value + Math.Max(previous.Distance, distance) + previous.Margin;

               for (; cell != null; cell = cell.Next)
               {
                  FrontierEntry current = cell.Info;
                  if (current.Position >= to)
                  {
                     return max;
                  }
                  max = Math.Max(max, current.Value + Math.Max(current.Distance, distance) + current.Margin);
               }

               return grid.GetSmallestMultipleGreaterOrEqual(max);
            }

            previous = entry;
         }

         return double.NaN;
      }

      /// <summary>
      /// Returns the entry whose range [its position, next position] contains position, taking the
      /// earlier one at a shared boundary, or null when position lies outside the frontier.
      /// </summary>
      private FrontierEntry FindEntry(zaldaNia.Utils.YList<FrontierEntry> frontier, double position)
      {
         FrontierEntry previous = frontier.First;
         for (zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell.Next; cell != null; cell = cell.Next)
         {
            FrontierEntry entry = cell.Info;
            if (previous.Position <= position && entry.Position >= position)
            {
               return previous;
            }
            previous = entry;
         }

         return null;
      }

      /// <summary>
      /// Moves the upper side up by offset, rounded up to the grid: the upper border, every valid
      /// result from the upper part of each component, and the upper frontier. Zero does nothing.
      /// Example: if rounding is to multiples of 5, an offset of 7 becomes 10.
      /// </summary>
      public void O7il(double offset)
      {
         if (offset == 0.0)
         {
            return;
         }

         offset = grid.GetSmallestMultipleGreaterOrEqual(offset);

         if (k7ik() != null)
         {
            k7ik().AddValueOffset(offset);
         }

         foreach (SegmentData[] component in components)
         {
            // Segments after the split were placed on the upper frontier; NaN results of skipped
            // segments stay NaN.
            for (int index = SplitIndex(component) + 1; index < component.Length; index++)
            {
               SegmentData segment = component[index];

               if (!double.IsNaN(segment.Rynv))
               {
                  segment.Rynv += offset;
               }

            }
         }

         for (zaldaNia.Utils.ListCell<FrontierEntry> cell = upperFrontier.FirstCell; cell != null; cell = cell.Next)
         {
            // Upper values are stored negated, so moving the side up means subtracting.
            cell.Info.Value -= offset;
         }
      }

      /// <summary>
      /// Builds one combined segment per group, keyed by the group list. It spans from the smallest
      /// member start to the largest member end and takes its flags from the members that set those
      /// ends. Bounds are intersected across members, while half width, distances and margins take
      /// the largest member value. An older combined segment for the same group is replaced in
      /// segmentList.
      /// </summary>
      private void CreateGroupSegments()
      {
         for (int index = groupList.Count - 1; index >= 0; index--)
         {
            double start = double.MaxValue;
            double end = double.MinValue;
            double lowerBound = double.MinValue;
            double upperBound = double.MaxValue;

            bool startFlag = true;
            bool endFlag = true;
            zaldaNia.Utils.YList<SegmentData> group = groupList[index];
            double lowerDistance = 0.0, upperDistance = 0.0, lowerMargin = 0.0, upperMargin = 0.0, halfWidth = 0.0, radius = 0.0;
            for (zaldaNia.Utils.ListCell<SegmentData> cell = group.FirstCell; cell != null; cell = cell.Next)
            {
               SegmentData segment = cell.Info;
               halfWidth = Math.Max(halfWidth, segment.zynU);
               radius = Math.Max(radius, segment.xynI);

               if (segment.Iyn0)
               {
                  // A bent member pulls the bounds inward by its bend offset and raises both
                  // margins to at least that offset. Example: radius 20 gives 14.14 before
                  // rounding up to the grid.
                  double bendOffset = grid.GetSmallestMultipleGreaterOrEqual(segment.xynI / Sqrt2);
                  if (segment.fynV > double.MinValue)
                  {
                     lowerBound = Math.Max(lowerBound, segment.fynV + bendOffset);
                  }

                  if (segment.Dynp < double.MaxValue)
                  {
                     upperBound = Math.Min(upperBound, segment.Dynp - bendOffset);
                  }

                  upperDistance = Math.Max(upperDistance, segment.Uyna);
                  lowerDistance = Math.Max(lowerDistance, segment.vynb);
                  upperMargin = Math.Max(upperMargin, Math.Max(segment.gync, bendOffset));
                  lowerMargin = Math.Max(lowerMargin, Math.Max(segment.Byn9, bendOffset));
               }
               else
               {
                  lowerBound = Math.Max(lowerBound, segment.fynV);
                  upperBound = Math.Min(upperBound, segment.Dynp);
                  upperDistance = Math.Max(upperDistance, segment.Uyna);
                  lowerDistance = Math.Max(lowerDistance, segment.vynb);
                  upperMargin = Math.Max(upperMargin, segment.gync);
                  lowerMargin = Math.Max(lowerMargin, segment.Byn9);
               }

               if (segment.wynD < start)
               {

                  start = segment.wynD;
                  G7QE startType = segment.TynQ();
                  // The start flag comes from the member with the smallest start, and the end flag
                  // from the member with the largest end; types g7QY and M7Q3 carry a set start
                  // flag, and z7Q1 and M7Q3 a set end flag.
                  startFlag = startType == G7QE.g7QY || startType == G7QE.M7Q3;

               }

               if (segment.oynj > end)
               {

                  end = segment.oynj;
                  G7QE endType = segment.TynQ();
                  endFlag = endType == G7QE.z7Q1 || endType == G7QE.M7Q3;

               }

               registeredKeys.Add(segment.WynT);
            }

            // Bounds are set after construction, because the factory is called with open bounds.
            SegmentData groupSegment = SegmentData.oyno(group, halfWidth * 2, start, startFlag, end, endFlag, double.MinValue, double.MaxValue, lowerDistance, upperDistance, lowerMargin, upperMargin, false, 0.0);
            groupSegment.fynV = lowerBound; groupSegment.Dynp = upperBound;
            if (segmentInfos.ContainsKey(group))
            {
               segmentList.Remove(segmentInfos[group]);
            }
            segmentInfos[group] = groupSegment; segmentList.Add(groupSegment);
         }
      }

      public bool C7iR()
      {
         return maxPlacedValue > 0;
      }

      public double C7ie(object key)
      {
         // Result coordinate of a key or of its group; NaN results fall back to defaultValue.
         double value = FindSegment(key).Rynv;
         return (double.IsNaN(value)) ? g7iK() : value;
      }

      public double c7iM(object key)
      {
         return FindSegment(key).wynD;
      }

      public double H7ix(object key)
      {
         return FindSegment(key).oynj;
      }

      public double r7i8(object groupKey)
      {
         return C7ie(groups[groupKey]);
      }

      /// <summary>
      /// The short check uses the span plus, for W7Ql and M7Q3, the full width. Example with
      /// minSegmentLength 0.1: a W7Ql segment of length 0.05 and width 0 is skipped with NaN, while
      /// one of width 1 is placed.
      /// </summary>
      private void PlaceSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         if (ignoreShortSegments)
         {
            double extra = (segment.synF == G7QE.W7Ql || segment.synF == G7QE.M7Q3) ? (segment.zynU * 2) : 0.0;
            if (Math.Abs(segment.oynj - segment.wynD) + extra < minSegmentLength)
            {
               segment.Rynv = double.NaN;
               return;
            }
         }

         if (segment.Iyn0)
         {
            PlaceBentSegment(frontier, segment);
         }
         else
         {
            PlaceStraightSegment(frontier, segment);
         }

      }

      /// <summary>
      /// Places a straight segment at the lowest value that clears every frontier entry in reach,
      /// then replaces the covered part of the frontier by one entry at that value and one entry
      /// after it that restores the last covered level. Entries just outside the span count only
      /// when their Attached flag differs from that of the segment end they are near. The result is
      /// the centre: the clearance plus half the width and lower margin, rounded up to the grid.
      /// </summary>
      private void PlaceStraightSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         G7QE type = segment.TynQ();
         FrontierEntry startEntry = new FrontierEntry(segment.wynD, 0, 0.0, segment.zynU, segment.Uyna, segment.gync, type == G7QE.M7Q3 || type == G7QE.g7QY);
         FrontierEntry endEntry = new FrontierEntry(segment.oynj, 0, 0.0, segment.zynU, segment.Uyna, segment.gync, (type == G7QE.z7Q1) || (type == G7QE.M7Q3));

         zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell;
         FrontierEntry current = cell.Info, previous = current;
         double distance = Math.Max(segment.vynb, current.Distance);

         // The first frontier entry always contributes, as does the lower bound reduced by half
         // the width.
         double value = current.Value + current.HalfWidth + distance + current.Margin;
         value = Math.Max(value, segment.fynV - segment.zynU);

         // Skips entries wholly left of the segment's reach; this relies on InitFrontiers having
         // put an entry at or beyond maxExtent.
         while (segment.wynD - segment.zynU - distance > current.Position + current.HalfWidth)
         {

            previous = current;
            cell = cell.Next; current = cell.Info;
            distance = Math.Max(segment.vynb, current.Distance);
         }

         // Entries between the reach and the start count only if their Attached flag differs from
         // the start's, together with the entry before them.
         while (cell != null && segment.wynD > current.Position)
         {

            if (startEntry.Attached != current.Attached)
            {

               if (cell.Previous != null)
               {
                  FrontierEntry before = cell.Previous.Info;
                  value = Math.Max(value, before.Value + before.HalfWidth + before.Margin + Math.Max(segment.vynb, before.Distance));
               }

               value = Math.Max(value, current.Value + current.HalfWidth + current.Margin + Math.Max(current.Distance, segment.vynb));
            }

            previous = current;
            cell = cell.Next; current = cell.Info;
         }

         value = Math.Max(value, ValueAt(previous, segment.wynD, segment));

         // The start entry goes in as a placeholder before the first entry at or beyond wynD;
         // entries up to oynj are then removed, each adding its own level and the level of its
         // slope where the next entry begins.
         zaldaNia.Utils.ListCell<FrontierEntry> inserted = frontier.InsertBefore(startEntry, cell);
         while (segment.oynj >= current.Position)
         {
            previous = current;
            value = Math.Max(value, current.Value + current.HalfWidth + current.Margin + Math.Max(current.Distance, segment.vynb));
            frontier.RemoveCell(cell);
            cell = cell.Next;
            if (cell == null)
            {
               value = Math.Max(value, ValueAt(previous, segment.oynj, segment));
               break;
            }
            current = cell.Info;
            value = Math.Max(value, ValueAt(previous, Math.Min(segment.oynj, current.Position), segment));
         }
         distance = Math.Max(segment.vynb, current.Distance);

         // Entries right of the span within reach count only if their Attached flag differs from
         // the end's.
         while (cell != null && segment.oynj + segment.zynU + distance > current.Position - current.HalfWidth)
         {
            if (endEntry.Attached != current.Attached)
            {
               value = Math.Max(current.Value + current.HalfWidth + distance + current.Margin, value);
            }

            cell = cell.Next;
            if (cell == null)
            {
               break;
            }
            current = cell.Info;
            distance = Math.Max(segment.vynb, current.Distance);
         }

         {
            // Neighbours within one unit of the span whose Attached flag differs also count; on
            // the start side the entry before that neighbour is the one used.
            if (inserted.Previous != null)
            {
               FrontierEntry before = inserted.Previous.Info;
               if (before.Position + 1 > segment.wynD && before.Attached != startEntry.Attached && inserted.Previous.Previous != null)
               {
                  before = inserted.Previous.Previous.Info;
                  value = Math.Max(value, before.Value + before.HalfWidth + before.Margin + Math.Max(before.Distance, segment.vynb));
               }

            }

            if (inserted.Next != null)
            {
               FrontierEntry after = inserted.Next.Info;
               if (after.Position - 1 < segment.oynj && after.Attached != endEntry.Attached)
               {
                  value = Math.Max(value, after.Value + after.HalfWidth + after.Margin + Math.Max(after.Distance, segment.vynb));
               }

            }
         }

         // Clearance plus half the width and lower margin gives the centre, which is then rounded
         // up to the grid.
         value += segment.zynU + segment.Byn9;

         value = grid.GetSmallestMultipleGreaterOrEqual(value);

         inserted.Info = new FrontierEntry(segment.wynD, value, 0.0, segment.zynU, segment.Uyna, segment.gync, segment.synF == G7QE.g7QY || segment.synF == G7QE.M7Q3);
         // The entry at oynj restores the level, half width, distance and margin of the last
         // covered entry, so the frontier drops back after the segment.
         frontier.InsertAfter(new FrontierEntry(segment.oynj, previous.Value, 0.0, previous.HalfWidth, previous.Distance, previous.Margin, (segment.synF == G7QE.M7Q3 || segment.synF == G7QE.z7Q1)), inserted);

         segment.Rynv = value;
         // Any excess over the upper bound is kept in overflow.
         overflow = Math.Max(overflow, value - segment.Dynp);
         maxPlacedValue = Math.Max(maxPlacedValue, value);

      }

      /// <summary>
      /// Height that a segment must reach to clear entry at position: the entry's line at that
      /// position plus half width, the larger distance and the margin, but at least the segment's
      /// lower bound. A position of double.MaxValue uses the entry's value without slope.
      /// </summary>
      private static double ValueAt(FrontierEntry entry, double position, SegmentData segment)
      {
         double value = (position == double.MaxValue) ? entry.Value : entry.Value + (position - entry.Position) * entry.Slope;
         return Math.Max(segment.fynV, value + entry.HalfWidth + Math.Max(entry.Distance, segment.vynb) + entry.Margin);
      }

      /// <summary>
      /// Bent segments go to one of three profile placers by type. Each returns the top of the
      /// placed profile plus half the width, and its excess over Dynp goes into overflow.
      /// </summary>
      private void PlaceBentSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         double extent;
         G7QE type = segment.TynQ();
         if (type == G7QE.z7Q1)
         {
            extent = PlaceForwardSegment(frontier, segment);
         }
         else if (type == G7QE.g7QY)
         {
            extent = PlaceBackwardSegment(frontier, segment);
         }
         else
         {
            extent = PlaceUShapedSegment(frontier, segment);
         }

         overflow = Math.Max(overflow, extent - segment.Dynp);
         maxPlacedValue = Math.Max(maxPlacedValue, maxPlacedValue);
      }

      /// <summary>
      /// Like ValueAt, but also includes the segment's own half width and, outside the lower bound
      /// check, its lower margin, so the result is a centre value.
      /// </summary>
      private static double ValueAtSlope(FrontierEntry entry, double position, SegmentData segment)
      {
         return Math.Max(segment.fynV, entry.Value + entry.HalfWidth + Math.Max(entry.Distance, segment.vynb) + segment.zynU + (position - entry.Position) * entry.Slope + entry.Margin) + segment.Byn9;
      }

      /// <summary>
      /// ValueAtSlope at the entry's own position, ignoring the slope.
      /// </summary>
      private static double ValueOf(FrontierEntry entry, SegmentData segment)
      {
         return Math.Max(segment.fynV, entry.Value + entry.HalfWidth + Math.Max(entry.Distance, segment.vynb) + segment.zynU + entry.Margin) + segment.Byn9;
      }

      /// <summary>
      /// Places a bent segment as a rising ramp, a plateau and a falling ramp between its ports.
      /// Each frontier entry met along the way raises the ramp start, the plateau or the ramp end,
      /// and each raise moves the whole profile up. The plateau is rounded up to the grid before
      /// the new entries are merged into the frontier. Rynv gets the plateau, and mynZ and Cyns get
      /// the two ramp ends.
      /// </summary>
      private double PlaceUShapedSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell;
         FrontierEntry current = cell.Info, previous = current;
         while (segment.wynD - segment.zynU - Math.Max(segment.vynb, current.Distance) > current.Position + current.HalfWidth)
         {

            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double minValue = segment.fynV;
         while (cell != null && segment.wynD > current.Position)
         {
            // Under the start only entries that are not attached count, together with their
            // predecessor.
            if (!current.Attached)
            {
               if (previous != null)
               {
                  minValue = Math.Max(minValue, ValueOf(previous, segment));
               }

               minValue = Math.Max(minValue, ValueOf(current, segment));
            }

            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         // Bend offset from the radius and half the width. Example: radius 20 and width 0 give
         // about 14.14 before rounding; with a port span of 30, which is at most three offsets,
         // the offset becomes 30 * 0.35 = 10.5.
         double bendOffset = (segment.xynI + Math.Tan(Math.PI / 8) * segment.zynU) / Sqrt2;
         bendOffset = grid.GetSmallestMultipleGreaterOrEqual(bendOffset);

         double span = segment.fynJ - segment.Jynw;
         if (span <= bendOffset * 3)
         {
            bendOffset = span * 0.35;
         }

         double start = segment.Jynw;
         double end = segment.fynJ;
         double rampEnd = start + bendOffset;
         double rampStart = end - bendOffset;
         double rising = 1, falling = -1;
         double rise = (rampEnd - start) * rising;

         double startValue = Math.Max(minValue, ValueAtSlope(previous, start, segment));
         // Rising ramp: at each entry the profile reaches startValue plus the distance from start,
         // capped at one bend offset, and startValue is raised until that clears the entry.
         while (cell != null && current.Position < rampEnd)
         {
            {
               double at = current.Position;

               double slopeValue = ValueAtSlope(previous, at, segment);
               double flatValue = ValueOf(current, segment);
               double required = Math.Max(slopeValue, flatValue);
               double offset = Math.Min(bendOffset, at - start);
               double reached = startValue + (offset) * rising;
               if (required > reached)
               {
                  startValue = required - (offset) * rising;
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double rampTop = startValue + rise;
         {
            double required = ValueAtSlope(previous, rampEnd, segment);
            if (required > rampTop)
            {
               startValue = required - rise;
            }

         }

         // Plateau: any entry above the plateau raises it, and startValue with it.
         double plateau = startValue + rise;

         while (cell != null && current.Position < rampStart)
         {
            {
               double at = current.Position;

               double slopeValue = ValueAtSlope(previous, at, segment);
               double flatValue = ValueOf(current, segment);
               double required = Math.Max(slopeValue, flatValue);
               if (required > plateau)
               {
                  plateau = required; startValue = plateau - rise;
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         {
            double required = ValueAtSlope(previous, rampStart, segment);
            if (required > plateau)
            {
               plateau = required; startValue = plateau - rise;
            }

         }
         double endValue = plateau;
         // Falling ramp: the reached height drops by the distance from rampStart, capped at one
         // bend offset, and a raise here lifts endValue, plateau and startValue together.
         while (cell != null && current.Position < segment.oynj)
         {
            {
               double at = current.Position;

               double slopeValue = ValueAtSlope(previous, at, segment);
               double flatValue = ValueOf(current, segment);
               double required = Math.Max(slopeValue, flatValue);
               double offset = Math.Min(bendOffset, at - rampStart);
               double reached = endValue + (offset) * falling;
               if (required > reached)
               {
                  endValue = required - offset * falling; plateau = endValue; startValue = plateau - rise;
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double rampBottom = endValue + (end - rampStart) * falling;
         {
            double required = ValueAtSlope(previous, end, segment);
            if (required > rampBottom)
            {
               endValue = required - (end - rampStart) * falling; plateau = endValue; startValue = plateau - rise;
            }

         }
         // Entries right of oynj within reach count only when not attached.
         while (cell != null && segment.oynj + segment.zynU + Math.Max(segment.vynb, current.Distance) > current.Position - current.HalfWidth)
         {
            double at = current.Position;
            if (!current.Attached)
            {
               double required = ValueOf(current, segment);

               double offset = Math.Min(bendOffset, at - rampStart);
               if (required > endValue + offset * falling)
               {
                  endValue = required - offset * falling; plateau = endValue; startValue = plateau - rise;
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         plateau = grid.GetSmallestMultipleGreaterOrEqual(plateau); endValue = plateau;

         zaldaNia.Utils.YList<FrontierEntry> entries = new zaldaNia.Utils.YList<FrontierEntry>();

         // A segment reaching beyond its ports is stored as one flat block from wynD to oynj at
         // the plateau. Otherwise four entries form the ramps, and the last one at double.MinValue
         // is a terminator that MergeFrontier replaces by the old frontier's continuation. With an
         // active grid and equal ports, a block of one unit is stored instead.
         if (grid.IsActive() && span >= 3 * bendOffset)
         {
            if (start != end)
            {
               if (segment.wynD < segment.Jynw || segment.oynj > segment.fynJ)
               {
                  entries.Add(new FrontierEntry(segment.wynD, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
                  entries.Add(new FrontierEntry(segment.oynj, double.MinValue, 0, 0, 0, true));
               }
               else
               {
                  entries.Add(new FrontierEntry(start, startValue, rising, segment.zynU, segment.Uyna, segment.gync, true));
                  entries.Add(new FrontierEntry(rampEnd, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
                  entries.Add(new FrontierEntry(rampStart, endValue, falling, segment.zynU, segment.Uyna, segment.gync, true));
                  entries.Add(new FrontierEntry(end, double.MinValue, 0, 0, 0, true));
               }

            }
            else
            {
               entries.Add(new FrontierEntry(start, startValue, 0, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(end + 1, double.MinValue, 0, 0, 0, true));
            }

         }
         else
         {
            if (segment.wynD < segment.Jynw || segment.oynj > segment.fynJ)
            {
               entries.Add(new FrontierEntry(segment.wynD, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(segment.oynj, double.MinValue, 0, 0, 0, true));
            }
            else
            {
               entries.Add(new FrontierEntry(start, startValue, rising, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(rampEnd, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(rampStart, endValue, falling, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(end, double.MinValue, 0, 0, 0, true));
            }

         }

         // CheckFrontier throws if the merge left the positions out of order.
         MergeFrontier(frontier, entries); CheckFrontier(frontier);
         segment.mynZ = rampEnd; segment.Cyns = rampStart;

         segment.Rynv = plateau;

         return plateau + segment.zynU;
      }

      /// <summary>
      /// Places a bent segment of type z7Q1, walking left to right. The profile falls with slope -1
      /// from firstValue at wynD to a plateau, stays flat, then falls with slope -1 from an anchor
      /// to baseValue at oynj. ceiling tracks the falling line that clears every entry met,
      /// firstValue holds the level before the bend and middleValue after it. Short segments get a
      /// single diagonal instead.
      /// </summary>
      private double PlaceForwardSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell;
         FrontierEntry current = cell.Info, previous = current;

         while (segment.wynD - segment.zynU - Math.Max(segment.vynb, current.Distance) > current.Position + current.HalfWidth)
         {

            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double minValue = segment.fynV;

         while (cell != null && segment.wynD > current.Position)
         {
            // Under the start only attached entries count, with the previous entry too if it is a
            // different attached one.
            if (current.Attached)
            {
               if (previous.Attached && previous != current)
               {
                  minValue = Math.Max(minValue, ValueOf(previous, segment));
               }

               minValue = Math.Max(minValue, ValueOf(current, segment));
            }

            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double bendOffset = segment.xynI / Sqrt2;
         bendOffset = grid.GetSmallestMultipleGreaterOrEqual(bendOffset);

         double start = segment.wynD;
         // The profile must start above everything under its start and above the line of the entry
         // covering wynD.
         double firstValue = Math.Max(minValue, ValueAtSlope(previous, start, segment));
         double bendEnd = start + bendOffset;
         bool bendReached = false;

         double anchor = start, ceiling = firstValue, middleValue = segment.fynV;

         System.Collections.Generic.IList<SlopeRange> slopes = new System.Collections.Generic.List<SlopeRange>();

         while (cell != null && segment.oynj >= current.Position)
         {
            {
               double at = current.Position;

               double slopeValue = ValueAtSlope(previous, at, segment);
               double flatValue = ValueOf(current, segment);
               double required = Math.Max(slopeValue, flatValue);
               // Passing the bend point fixes the level there: middleValue must clear it, and
               // firstValue must lie one bend offset above it.
               if (bendReached == false && current.Position >= bendEnd)
               {
                  double bendValue = ValueAtSlope(previous, bendEnd, segment);
                  middleValue = Math.Max(middleValue, bendValue);
                  firstValue = Math.Max(firstValue, bendValue + bendOffset);
                  bendReached = true;

               }

               // The falling line from (anchor, ceiling) reaches ceiling - (at - anchor) at each
               // entry; if an entry needs more, the line is raised.
               double reached = ceiling - (at - anchor);
               if (required > reached)
               {
                  ceiling = required + (at - anchor);
                  if (bendReached == false)
                  {
                     firstValue = ceiling;
                  }
                  else
                  {
                     middleValue = Math.Max(middleValue, required);
                  }
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }

            // Entries falling by at most 1 per unit are kept with the range they cover, so
            // ComputeSlopeCorrection can check the profile corners against them.
            if (previous.Slope < 0 && previous.Slope >= -1)
            {
               double rangeEnd = current != null ? current.Position : double.MaxValue;
               slopes.Add(new SlopeRange(previous, rangeEnd));

            }

         }

         double endValue;
         {
            endValue = ValueAtSlope(previous, segment.oynj, segment);

         }
         // Entries right of oynj within reach, with a tolerance of 0.001 that leaves out entries
         // reaching only up to the limit.
         while (cell != null && segment.oynj + segment.zynU + Math.Max(segment.vynb, current.Distance) > current.Position - current.HalfWidth + 1e-3)
         {
            {
               double at = current.Position;

               if (bendReached == false && at >= bendEnd)
               {
                  double bendValue = ValueAtSlope(previous, bendEnd, segment);
                  middleValue = Math.Max(middleValue, bendValue);
                  firstValue = Math.Max(firstValue, bendValue + bendOffset);
                  bendReached = true;

               }

               if (current.Attached == false)
               {
                  double required = ValueOf(current, segment);
                  double reached = ceiling - (at - anchor);
                  if (required > reached)
                  {
                     ceiling = required + (at - anchor);
                     if (bendReached == false)
                     {
                        firstValue = ceiling;
                     }
                     else
                     {
                        middleValue = Math.Max(middleValue, required);
                     }
                  }
               }

            }
            previous = current;
            cell = cell.Next;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double length = segment.oynj - segment.wynD;
         // baseValue is where the falling line ends at oynj, or the height needed at oynj if that
         // is higher, rounded up to the grid.
         double baseValue = grid.GetSmallestMultipleGreaterOrEqual(Math.Max(ceiling - length, endValue));

         zaldaNia.Utils.YList<FrontierEntry> entries = new zaldaNia.Utils.YList<FrontierEntry>();
         bool isShort = length <= bendOffset * 3;

         double half = length * 0.5;
         // Short case, no longer than three bend offsets: one diagonal from wynD to oynj. Example
         // with no grid change: length 20 and baseValue 5 store 25 at wynD with slope -1, Rynv 15,
         // and both bend positions at the midpoint.
         if (isShort)
         {
            baseValue = grid.IsActive() ? grid.GetSmallestMultipleGreaterOrEqual(baseValue + half) : baseValue;
            entries.Add(new FrontierEntry(segment.wynD, baseValue + length, -1, segment.zynU, segment.Uyna, segment.gync, false));
            segment.Rynv = baseValue + half;
            segment.mynZ = segment.wynD + half;
            segment.Cyns = segment.mynZ;
         }
         else
         {
            if (bendReached == false)
            {
               double bendValue = ValueAtSlope(previous, bendEnd, segment);
               middleValue = Math.Max(baseValue + bendOffset, bendValue);
            }

            // The second fall must start high enough for a full bend offset and the middle level;
            // the anchor is where a slope of -1 from ceiling lands on baseValue at oynj. Example:
            // baseValue 5, offset 10, oynj 100 give ceiling 15 and anchor 90.
            ceiling = grid.GetSmallestMultipleGreaterOrEqual(Math.Max(baseValue + bendOffset, middleValue));
            anchor = segment.oynj - (ceiling - baseValue);

            // The first fall spans at least one bend offset; if firstValue was lower, it is raised
            // to keep slope -1 from start to plateauStart. Example: firstValue 25 and plateau 15
            // give plateauStart 10.
            double plateau = ceiling, rise = firstValue - plateau;
            double plateauStart = rise >= bendOffset ? start + rise : start + bendOffset;
            if (rise < bendOffset)
            {
               firstValue = plateau + bendOffset;
            }

            // If the plateau would be shorter than one bend offset, the single diagonal is used
            // instead.
            if (anchor - plateauStart < bendOffset)
            {
               baseValue = grid.IsActive() ? grid.GetSmallestMultipleGreaterOrEqual(baseValue + half) : baseValue;
               entries.Add(new FrontierEntry(segment.wynD, baseValue + length, -1, segment.zynU, segment.Uyna, segment.gync, false));
               segment.Rynv = baseValue + half;
               segment.mynZ = segment.wynD + half;
               segment.Cyns = segment.mynZ;
            }
            else
            {
               double[] positions = new[] { start, plateauStart, anchor, segment.oynj };
               double[] values = new[] { firstValue, plateau, ceiling, baseValue };
               // A positive correction lifts the upper corners by the same amount, keeping the
               // profile's shape.
               double correction = ComputeSlopeCorrection(slopes, positions, values, segment);
               if (correction > 0)
               {
                  firstValue += correction; plateau += correction; ceiling += correction;

               }

               // Grid: plateauStart is rounded up and firstValue raised by the same amount to keep
               // slope -1. The anchor is rounded up when that leaves at least radius / Sqrt2 to
               // oynj; otherwise it is rounded down and the plateau and firstValue rise by one
               // grid spacing.
               if (grid.IsActive())
               {
                  double snapped = grid.GetSmallestMultipleGreaterOrEqual(plateauStart);
                  firstValue += snapped - plateauStart; plateauStart = snapped;
                  if (Math.Abs(grid.GetSmallestMultipleGreaterOrEqual(anchor) - segment.oynj) >= segment.xynI / Sqrt2)
                  {
                     anchor = grid.GetSmallestMultipleGreaterOrEqual(anchor);
                  }
                  else
                  {
                     double gridSpacing = grid.GetUnifiedDistance();
                     anchor = grid.GetLargestMultipleLessOrEqual(anchor);
                     plateau += gridSpacing; firstValue += gridSpacing;
                  }

               }

               entries.Add(new FrontierEntry(start, firstValue, -1, segment.zynU, segment.Uyna, segment.gync, false));
               entries.Add(new FrontierEntry(plateauStart, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(anchor, ceiling, -1, segment.zynU, segment.Uyna, segment.gync, true));
               segment.Rynv = plateau;
               segment.mynZ = plateauStart;
               segment.Cyns = anchor;
            }

         }

         entries.Add(new FrontierEntry(segment.oynj, double.MinValue, 0, 0, 0, true));
         MergeFrontier(frontier, entries); CheckFrontier(frontier);

         // Height of the profile at wynD plus half the width: plateau plus the length of the first
         // fall.
         return segment.Rynv + segment.mynZ - segment.wynD + segment.zynU;
      }

      /// <summary>
      /// Mirror of PlaceForwardSegment for type g7QY, walking right to left from the last cell. The
      /// profile rises with slope 1 from baseValue at wynD to a plateau, stays flat, then rises
      /// with slope 1 to firstValue at oynj. current is the entry whose line covers the position of
      /// previous, which is the entry being tested.
      /// </summary>
      private double PlaceBackwardSegment(zaldaNia.Utils.YList<FrontierEntry> frontier, SegmentData segment)
      {
         zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.LastCell;
         FrontierEntry current = cell.Info;
         FrontierEntry previous = current;
         while (segment.oynj + segment.zynU + Math.Max(segment.vynb, current.Distance) < current.Position + current.HalfWidth)
         {

            previous = current;
            cell = cell.Previous;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double minValue = segment.fynV;

         while (cell != null && segment.oynj < current.Position)
         {
            // Right of the end only attached entries count, with the following attached entry too.
            if (current.Attached)
            {
               if (previous.Attached && previous != current)
               {
                  minValue = Math.Max(minValue, ValueOf(previous, segment));
               }

               minValue = Math.Max(minValue, ValueOf(current, segment));
            }

            previous = current;
            cell = cell.Previous;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double bendOffset = segment.xynI / Sqrt2;
         bendOffset = grid.GetSmallestMultipleGreaterOrEqual(bendOffset);

         double start = segment.oynj;
         double firstValue = Math.Max(minValue, ValueAtSlope(current, start, segment));
         double bendEnd = start - bendOffset;
         bool bendReached = false;

         double anchor = segment.wynD, ceiling = firstValue, middleValue = segment.fynV;

         System.Collections.Generic.List<SlopeRange> slopes = new System.Collections.Generic.List<SlopeRange>();

         // Walks leftwards while entries lie at or right of wynD; the clearing line drops by the
         // distance from oynj.
         while (cell != null && segment.wynD <= previous.Position)
         {
            {
               double at = previous.Position;

               double flatValue = ValueOf(previous, segment);
               double slopeValue = ValueAtSlope(current, at, segment);
               double required = Math.Max(flatValue, slopeValue);

               // Entries rising at less than 1 per unit are kept for ComputeSlopeCorrection.
               if (current.Slope > 0 && current.Slope < 1)
               {
                  slopes.Add(new SlopeRange(current, previous.Position));

               }

               double reached = ceiling - (start - at);
               if (required > reached)
               {
                  ceiling = required + (start - at);
                  if (bendReached == false)
                  {
                     firstValue = ceiling;
                  }
                  else
                  {
                     middleValue = Math.Max(middleValue, required);
                  }
               }

               if (bendReached == false && current.Position < bendEnd)
               {
                  double bendValue = ValueAtSlope(current, bendEnd, segment);
                  middleValue = Math.Max(middleValue, bendValue);
                  firstValue = Math.Max(firstValue, bendValue + bendOffset);
                  bendReached = true;

               }

            }
            previous = current;
            cell = cell.Previous;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double endValue;
         {
            endValue = ValueAtSlope(previous, segment.wynD, segment);

         }
         // Entries left of wynD within reach, with the same 0.001 tolerance as in the forward
         // case.
         while (cell != null && segment.oynj - segment.zynU - Math.Max(segment.vynb, current.Distance) < previous.Position + previous.HalfWidth - 1e-3)
         {
            {
               double at = previous.Position;

               if (current.Attached == false)
               {
                  double required = ValueOf(previous, segment);
                  double reached = ceiling - (start - at);
                  if (required > reached)
                  {
                     ceiling = required + (start - at);
                     if (bendReached == false)
                     {
                        firstValue = ceiling;
                     }
                     else
                     {
                        middleValue = Math.Max(middleValue, required);
                     }
                  }
               }

               if (bendReached == false && current.Position < bendEnd)
               {
                  double bendValue = ValueAtSlope(current, bendEnd, segment);
                  middleValue = Math.Max(middleValue, bendValue);
                  firstValue = Math.Max(firstValue, bendValue + bendOffset);
                  bendReached = true;

               }

            }
            previous = current;
            cell = cell.Previous;
            if (cell != null)
            {
               current = cell.Info;
            }
         }

         double length = segment.oynj - segment.wynD;
         double baseValue = grid.GetSmallestMultipleGreaterOrEqual(Math.Max(ceiling - length, endValue));

         zaldaNia.Utils.YList<FrontierEntry> entries = new zaldaNia.Utils.YList<FrontierEntry>();
         bool isShort = length <= bendOffset * 3;

         double half = length * 0.5;
         // Short case: one diagonal rising from baseValue at wynD, with Rynv and both bend
         // positions at the midpoint.
         if (isShort)
         {
            baseValue = grid.IsActive() ? grid.GetSmallestMultipleGreaterOrEqual(baseValue + half) : baseValue;
            entries.Add(new FrontierEntry(anchor, baseValue, 1, segment.zynU, segment.Uyna, segment.gync, true));
            segment.Rynv = baseValue + half;
            segment.mynZ = anchor + half;
            segment.Cyns = segment.mynZ;
         }
         else
         {
            if (bendReached == false)
            {
               double bendValue = ValueAtSlope(previous, bendEnd, segment);
               middleValue = Math.Max(baseValue + bendOffset, bendValue);
            }

            // plateauStart is where the slope-1 rise from baseValue reaches the plateau, and
            // plateauEnd is at least one bend offset before oynj.
            double plateau = grid.GetSmallestMultipleGreaterOrEqual(Math.Max(baseValue + bendOffset, middleValue));
            double plateauStart = anchor + (plateau - baseValue);

            double topValue = plateau, rise = firstValue - topValue;
            double plateauEnd = rise >= bendOffset ? start - rise : start - bendOffset;
            if (rise < bendOffset)
            {
               firstValue = topValue + bendOffset;
            }

            // A plateau shorter than one bend offset falls back to the single diagonal.
            if (plateauEnd - plateauStart < bendOffset)
            {
               baseValue = grid.IsActive() ? grid.GetSmallestMultipleGreaterOrEqual(baseValue + half) : baseValue;
               entries.Add(new FrontierEntry(anchor, baseValue, 1, segment.zynU, segment.Uyna, segment.gync, true));
               segment.Rynv = baseValue + half;
               segment.mynZ = anchor + half;
               segment.Cyns = segment.mynZ;
            }
            else
            {
               double[] positions = new[] { anchor, plateauStart, plateauEnd, start };
               double[] values = new[] { baseValue, plateau, topValue, firstValue };
               double correction = ComputeSlopeCorrection(slopes, positions, values, segment);
               if (correction > 0)
               {
                  baseValue += correction; plateau += correction; topValue += correction;

               }

               // Grid: plateauStart is rounded down when that keeps radius / Sqrt2 from the
               // anchor, and otherwise up with the plateau raised by one spacing; baseValue
               // follows plateauStart, and plateauEnd is rounded down.
               if (grid.IsActive())
               {
                  double gridSpacing = grid.GetUnifiedDistance();
                  if (Math.Abs(anchor - grid.GetLargestMultipleLessOrEqual(plateauStart)) >= segment.xynI / Sqrt2)
                  {
                     double snapped = grid.GetLargestMultipleLessOrEqual(plateauStart);
                     baseValue = baseValue + plateauStart - snapped; plateauStart = snapped;
                  }
                  else
                  {
                     double snapped = grid.GetSmallestMultipleGreaterOrEqual(plateauStart);
                     baseValue += snapped - plateauStart; plateauStart = snapped;
                     plateau += gridSpacing;
                  }

                  plateauEnd = grid.GetLargestMultipleLessOrEqual(plateauEnd);
               }

               entries.Add(new FrontierEntry(anchor, baseValue, 1, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(plateauStart, plateau, 0, segment.zynU, segment.Uyna, segment.gync, true));
               entries.Add(new FrontierEntry(plateauEnd, topValue, 1, segment.zynU, segment.Uyna, segment.gync, true));
               segment.Rynv = plateau;
               segment.mynZ = plateauStart;
               segment.Cyns = plateauEnd;
            }

         }

         entries.Add(new FrontierEntry(segment.oynj, double.MinValue, 0, 0, 0, false));
         MergeFrontier(frontier, entries); CheckFrontier(frontier);

         // Height of the profile at oynj plus half the width.
         return (segment.Rynv + segment.oynj) - segment.Cyns + segment.zynU;
      }

      /// <summary>
      /// Checks each profile corner that falls inside a remembered sloped range and returns how far
      /// the profile must be lifted to clear that slope, rounded up to the grid; 0 when there are
      /// no ranges. Example with every clearance 0 and a low lower bound: a range starting at 10
      /// with value 10 and slope -0.5, and a corner at 20 with value 3, need 10 - 5 = 5, so the
      /// correction is 2 before rounding.
      /// </summary>
      private double ComputeSlopeCorrection(System.Collections.Generic.IList<SlopeRange> slopes, double[] positions, double[] values, SegmentData segment)
      {
         if (slopes is null || CollectionUtil.IsNullOrEmpty(slopes))
         {
            return 0;
         }

         double correction = 0;
         foreach (SlopeRange range in slopes)
         {
            for (int index = 0; index < positions.Length; index++)
            {
               double position = positions[index];
               if (range.Contains(position))
               {
                  double required = ValueAtSlope(range.GetEntry(), position, segment);
                  correction = Math.Max(correction, required - values[index]);

               }
            }
         }
         return grid.GetSmallestMultipleGreaterOrEqual(correction);
      }

      /// <summary>
      /// Splices a sorted run of new entries into the frontier and removes the old entries they
      /// cover. The last new entry acts as a terminator: if an old entry begins exactly there it is
      /// dropped, otherwise it is replaced by the last removed entry's line continued to that
      /// position. Example: old 0:5, 20:8, 40:3 with new 10:12 and a terminator at 30 give 0:5,
      /// 10:12, 30:8, 40:3.
      /// </summary>
      private static void MergeFrontier(zaldaNia.Utils.YList<FrontierEntry> frontier, zaldaNia.Utils.YList<FrontierEntry> entries)
      {
         if (frontier.tRP == 0)
         {

            frontier.Splice(entries);
            return;
         }

         if (entries.tRP != 0)
         {
            zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell, newCell = entries.FirstCell;
            FrontierEntry last = null;
            while (cell != null && PositionOf(cell) < PositionOf(newCell))
            {
               last = cell.Info;
               cell = cell.Next;
            }

            // All old entries lie before the new ones, so the new entries are appended and the
            // terminator is kept as it is.
            if (cell == null)
            {
               frontier.Splice(entries);
               return;
            }

            zaldaNia.Utils.ListCell<FrontierEntry> lastNewCell = entries.LastCell;

            while (newCell != null)
            {
               zaldaNia.Utils.ListCell<FrontierEntry> following = newCell.Next;

               frontier.InsertCellBefore(newCell, cell);
               newCell = following;
            }

            FrontierEntry lastNew = lastNewCell.Info;
            while (cell != null && PositionOf(cell) < lastNew.Position)
            {
               last = frontier.RemoveCell(cell);
               cell = cell.Next;
            }

            // With no earlier or removed entry, or nothing left after the new run, the terminator
            // keeps its own value.
            if (last != null && cell != null)
            {
               if (PositionOf(cell) == lastNew.Position)
               {
                  frontier.RemoveCell(lastNewCell);
               }
               else
               {
                  double value = last.Value + (lastNew.Position - last.Position) * last.Slope;

                  FrontierEntry continued = new FrontierEntry(lastNew.Position, value, last.Slope, last.HalfWidth, last.Distance, last.Margin, lastNew.Attached);
                  lastNewCell.Info = continued;
               }

            }
         }
      }

      private static double PositionOf(zaldaNia.Utils.ListCell<FrontierEntry> cell)
      {
         return cell.Info.Position;
      }

      /// <summary>
      /// Throws InvalidOperationException if a cell has no entry or positions decrease; run after
      /// each bent placement.
      /// </summary>
      private void CheckFrontier(zaldaNia.Utils.YList<FrontierEntry> frontier)
      {
         double position = double.MinValue;

         for (zaldaNia.Utils.ListCell<FrontierEntry> cell = frontier.FirstCell; cell != null; cell = cell.Next)
         {
            if (cell.Info == null)
            {
               throw new System.InvalidOperationException(("Cell.getInfo = null: " + cell));
            }

            FrontierEntry entry = cell.Info;
            if (entry.Position < position)
            {

               throw new System.InvalidOperationException("Wrong sorting of frontier!");
            }

            position = entry.Position;

         }
      }

      /// <summary>
      /// A direct key wins; otherwise the member's group segment is used, and null comes back for a
      /// key known to neither.
      /// </summary>
      private SegmentData FindSegment(object key)
      {
         SegmentData segment = GetSegmentData(key);
         if (segment != null)
         {
            return segment;
         }

         zaldaNia.Utils.YList<SegmentData> group = groupOfKey[key];
         return group != null ? GetSegmentData(group) : null;
      }

      public bool d7S5()
      {
         return ignoreShortSegments;
      }

      public void C7Sy(bool value)
      {
         ignoreShortSegments = value;
      }

      public double U7SL()
      {
         return minSegmentLength;
      }

      public void z7Sm(double value)
      {
         minSegmentLength = value;
      }

      /// <summary>
      /// One end of a widened segment extent in the sweep of I7Qh.
      /// </summary>
      sealed class SweepEvent
      {
         internal SegmentData Segment;
         internal double Position;
         internal bool IsStart;
      }

      /// <summary>
      /// Event of NormalizeFrontier: kind 0 starts an entry and kind 1 ends it. CompareTo looks
      /// only at the position, so ties depend on the stable sort keeping insertion order.
      /// </summary>
      sealed class FrontierEvent : System.IComparable
      {
         internal readonly double Position;
         readonly sbyte kind;
         internal readonly FrontierEntry Entry;

         internal FrontierEvent(double position, sbyte kind, FrontierEntry entry)
         {
            Position = position;
            this.kind = kind;
            Entry = entry;
         }

         internal bool IsStart()
         {
            return kind == 0;
         }

         public int CompareTo(object other)
         {
            FrontierEvent otherEvent = (FrontierEvent)other;
            if (Position < otherEvent.Position)
            {
               return -1;
            }
            else
            {
               return Position > otherEvent.Position ? 1 : 0;
            }
         }
      }

      /// <summary>
      /// Entries active at the current sweep position in NormalizeFrontier; Remove drops the first
      /// reference-equal occurrence.
      /// </summary>
      sealed class ActiveEntries
      {
         readonly System.Collections.Generic.List<FrontierEntry> entries;
         internal ActiveEntries()
         {
            entries = new System.Collections.Generic.List<FrontierEntry>();
         }

         internal void Add(FrontierEntry entry)
         {
            entries.Add(entry);
         }

         internal void Remove(FrontierEntry entry)
         {
            entries.Remove(entry);
         }

         /// <summary>
         /// The top entry is the one with the highest value plus half width, the first one on ties.
         /// Its distance is widened so that any lower entry with a longer reach still counts.
         /// Example: A with value 10, half width 2 and distance 1 tops at 12 and reaches 13; B with
         /// 8, 0 and 10 reaches 18; the result is A at the given position with distance 6.
         /// </summary>
         internal FrontierEntry GetTop(double position)
         {
            double maxReach = double.MinValue;
            FrontierEntry top = null; double topValue = double.MinValue;
            foreach (FrontierEntry entry in entries)
            {
               double value = entry.Value + entry.HalfWidth;
               if (top == null || value > topValue)
               {
                  top = entry; topValue = value;
               }

               maxReach = Math.Max(maxReach, value + entry.Distance);
            }

            if (top == null)
            {
               return null;
            }

            double distance = maxReach - topValue;
            return new FrontierEntry(position, top.Value, top.Slope, top.HalfWidth, distance, top.Margin, top.Attached);
         }
      }

      /// <summary>
      /// Sloped frontier part from its entry's position up to end, inclusive at both ends.
      /// </summary>
      sealed class SlopeRange
      {
         private readonly FrontierEntry entry;

         private readonly double end;

         internal SlopeRange(FrontierEntry entry, double end)
         {
            this.entry = entry;
            this.end = end;
         }

         public FrontierEntry GetEntry()
         {
            return entry;
         }

         public double GetEnd()
         {
            return end;
         }

         public bool Contains(double position)
         {
            return GetEntry().Position <= position && GetEnd() >= position;
         }
      }

      /// <summary>
      /// One frontier breakpoint: from Position up to the next entry the frontier stands at Value
      /// plus Slope per unit, with HalfWidth, Distance and Margin as clearances. Attached controls
      /// whether a placed segment end with a different flag must clear it. Only Value is mutable,
      /// so O7il can shift the upper frontier in place.
      /// </summary>
      sealed class FrontierEntry
      {
         internal readonly bool Attached;
         internal readonly double Position;
         internal double Value;
         internal readonly double HalfWidth;
         internal readonly double Distance;
         internal readonly double Margin;
         internal readonly double Slope;

         internal FrontierEntry(double position, double value, double halfWidth, double distance, bool attached) : this(position, value, 0, halfWidth, distance, attached) { }

         internal FrontierEntry(double position, double value, double slope, double halfWidth, double distance, bool attached) : this(position, value, slope, halfWidth, distance, 0, attached) { }

         internal FrontierEntry(double position, double value, double slope, double halfWidth, double distance, double margin, bool attached)
         {
            Distance = distance;
            Position = position;
            HalfWidth = halfWidth;
            Value = value;
            Attached = attached;
            Slope = slope;
            Margin = margin;
         }
      }

      /// <summary>
      /// Types are ordered by their sbyte value first. Within a type, the rules look at how the
      /// port spans nest or overlap; when none decides, start then end decide, and identical spans
      /// give 0. Example for W7Ql: 10..50 against 20..40 gives -1, so the enclosing span sorts
      /// first.
      /// </summary>
      sealed class SegmentComparer : System.Collections.Generic.IComparer<SegmentData>
      {
         public int Compare(SegmentData first, SegmentData second)
         {
            G7QE firstType = first.TynQ(), secondType = second.TynQ();
            if (firstType != secondType)
            {
               return W3.IEnumerableExtensions.Compare((sbyte)firstType, (sbyte)secondType);
            }

            double firstStart = first.Jynw, firstEnd = first.fynJ, secondStart = second.Jynw, secondEnd = second.fynJ;

            switch (firstType)
            {
               case G7QE.M7Q3:
                  if (firstStart > secondStart && firstEnd < secondEnd)
                  {
                     return -1;
                  }

                  if (firstStart <= secondStart && firstEnd >= secondEnd)
                  {
                     return 1;
                  }

                  if (firstEnd < secondStart)
                  {
                     return -1;
                  }

                  if (firstEnd >= secondStart)
                  {
                     return 1;
                  }

                  break;
               case G7QE.g7QY:
                  if (firstStart > secondStart && firstEnd > secondEnd)
                  {
                     return -1;
                  }

                  if (firstStart <= secondStart && firstEnd <= secondEnd)
                  {
                     return 1;
                  }

                  if (firstStart == secondStart)
                  {
                     return firstEnd > secondEnd ? -1 : 1;
                  }

                  if (firstEnd == secondEnd)
                  {
                     return firstStart > secondStart ? -1 : 1;
                  }

                  return firstStart <= secondStart ? -1 : 1;
               case G7QE.z7Q1:
                  if (firstStart < secondStart && firstEnd < secondEnd)
                  {
                     return -1;
                  }

                  if (firstStart >= secondStart && firstEnd >= secondEnd)
                  {
                     return 1;
                  }

                  if (firstStart == secondStart)
                  {
                     return firstEnd < secondEnd ? -1 : 1;
                  }

                  if (firstEnd == secondEnd)
                  {
                     return firstStart < secondStart ? -1 : 1;
                  }

                  return firstStart >= secondStart ? -1 : 1;
               case G7QE.W7Ql:
                  if (firstStart < secondStart && firstEnd > secondEnd)
                  {
                     return -1;
                  }

                  if (firstStart > secondStart && firstEnd < secondEnd)
                  {
                     return 1;
                  }

                  if (firstEnd < secondStart)
                  {
                     return 1;
                  }

                  if (secondEnd < firstStart)
                  {
                     return -1;
                  }

                  break;
            }

            int result = W3.IEnumerableExtensions.Compare(firstStart, secondStart);
            if (result == 0)
            {
               result = W3.IEnumerableExtensions.Compare(firstEnd, secondEnd);
               if (result == 0)
               {
                  result = W3.IEnumerableExtensions.Compare(firstStart, secondStart); return -result;
               }
               else
               {
                  return result;
               }
            }
            else
            {
               return result;
            }
         }
      }

      /// <summary>
      /// Geometry, clearances, bounds and results of one segment. The extent and ports are fixed at
      /// construction, while the distances, margins, bounds and type may be changed temporarily
      /// during mirrored or scaled placement and restored afterwards.
      /// </summary>
      internal sealed class SegmentData
      {
         /// <summary>
         /// Smaller coordinate of the segment; oynj holds the larger one.
         /// </summary>
         public readonly double wynD;

         public readonly double oynj;

         /// <summary>
         /// Port at the wynD end; fynJ is the port at the oynj end, and both lie within the extent.
         /// </summary>
         public readonly double Jynw;

         public readonly double fynJ;

         public readonly object WynT;

         /// <summary>
         /// Rank sort key after I7Qh, coordinate after placement, NaN before that or when skipped
         /// as too short.
         /// </summary>
         public double Rynv;
         /// <summary>
         /// Half the width given at construction.
         /// </summary>
         internal readonly double zynU;
         /// <summary>
         /// Set when the key is a non-empty group list, that is for combined group segments.
         /// </summary>
         internal readonly bool jynH;
         /// <summary>
         /// Set when the key is a GroupTreeNode.
         /// </summary>
         internal readonly bool BynK;
         internal double vynb;
         internal double Uyna;
         internal double Byn9;
         internal double gync;
         /// <summary>
         /// Larger of the two distances; the sweep and CompareSegments widen extents by it.
         /// </summary>
         internal double jynt;

         /// <summary>
         /// Lower bound of the result; placements start at least here.
         /// </summary>
         public double fynV;

         /// <summary>
         /// Upper bound of the result; any placement above it adds to overflow.
         /// </summary>
         public double Dynp;

         public G7QE synF;
         internal LongEdgeLabelConfiguration nynf;

         public readonly bool Iyn0;
         /// <summary>
         /// Set by the bent placers to the start and end of the top part of the profile, or both to
         /// the midpoint in the short case.
         /// </summary>
         public double mynZ;
         public double Cyns;
         /// <summary>
         /// Limits used only by PlaceScaled when shrinking bounds.
         /// </summary>
         internal double hynk = double.MinValue;
         internal double Mynh = double.MaxValue;
         public double xynI = 20;
         /// <summary>
         /// Index of the segment in its component during I7Qh, -1 until the sweep sets it.
         /// </summary>
         internal int nyn6 = -1;

         /// <summary>
         /// Stores the values as given; the factories decide the order of the ends and the type.
         /// jynt is derived as the larger distance and the width is halved.
         /// </summary>
         internal SegmentData(object key, double width, double min, double minPort, double max, double maxPort, G7QE type, double lowerBound, double upperBound, double lowerDistance, double upperDistance, double lowerMargin, double upperMargin, bool bent, double radius, double bendStart, double bendEnd)
         {
            zaldaNia.Utils.YList<SegmentData> group = key as zaldaNia.Utils.YList<SegmentData>;
            jynH = group != null && !CollectionUtil.IsNullOrEmpty(group);
            BynK = key is GroupTreeNode;

            jynt = Math.Max(lowerDistance, upperDistance); vynb = lowerDistance; Uyna = upperDistance; Byn9 = lowerMargin; gync = upperMargin;
            fynV = lowerBound; Dynp = upperBound;
            zynU = width * 0.5; WynT = key;
            Rynv = double.NaN; synF = type;
            wynD = min;
            oynj = max;
            Jynw = minPort;
            fynJ = maxPort;
            Iyn0 = bent;
            xynI = radius;
            mynZ = bendStart;
            Cyns = bendEnd;
         }

         public G7QE TynQ()
         {
            return synF;
         }

         internal static SegmentData uynO(object key, double width, double start, bool startFlag, double end, bool endFlag, double lowerDistance, double upperDistance, bool bent, double radius)
         {
            return Fynr(key, width, start, startFlag, end, endFlag, double.MinValue, double.MaxValue, lowerDistance, upperDistance, bent, radius);
         }

         internal static SegmentData Fynr(object key, double width, double start, bool startFlag, double end, bool endFlag, double lowerBound, double upperBound, double lowerDistance, double upperDistance, bool bent, double radius)
         {
            return oyno(key, width, start, startFlag, end, endFlag, lowerBound, upperBound, lowerDistance, upperDistance, 0, 0, bent, radius);
         }

         internal static SegmentData oyno(object key, double width, double start, bool startFlag, double end, bool endFlag, double lowerBound, double upperBound, double lowerDistance, double upperDistance, double lowerMargin, double upperMargin, bool bent, double radius)
         {
            return FynG(key, width, start, start, startFlag, end, end, endFlag, lowerBound, upperBound, lowerDistance, upperDistance, lowerMargin, upperMargin, bent, radius);
         }

         /// <summary>
         /// Checks the ports, then creates the segment with the smaller coordinate first. Ports
         /// different from the ends require equal flags and must lie within the extent, or
         /// ArgumentException is thrown. The type depends on the flag at the smaller and the flag
         /// at the larger coordinate: neither gives W7Ql, only the larger z7Q1, only the smaller
         /// g7QY, both M7Q3. Example: start 10 and end 50 with ports 12 and 48 and both flags set
         /// give M7Q3, while a port at 5 throws.
         /// </summary>
         internal static SegmentData FynG(object key, double width, double start, double startPort, bool startFlag, double end, double endPort, bool endFlag, double lowerBound, double upperBound, double lowerDistance, double upperDistance, double lowerMargin, double upperMargin, bool bent, double radius)
         {
            if (startPort != start || endPort != end)
            {
               if (startFlag != endFlag)
               {
                  throw new System.ArgumentException();
               }
               else
               {
                  if (start < end)
                  {
                     if (startPort < start || endPort > end)
                     {
                        throw new System.ArgumentException();
                     }
                  }
               }

               if (start > end)
               {
                  if (startPort > start || endPort < end)
                  {
                     throw new System.ArgumentException();
                  }
               }

            }

            if (start > end)
            {
               // Reversed input swaps the roles of the flags, so the same geometry gets the same
               // type. Example: start 50 with its flag set and end 10 without gives a segment from
               // 10 to 50 of type z7Q1.
               G7QE reversedType = (!endFlag) ? ((!startFlag) ? G7QE.W7Ql : G7QE.z7Q1) : ((!startFlag) ? G7QE.g7QY : G7QE.M7Q3);
               return new SegmentData(key, width, end, endPort, start, startPort, reversedType, lowerBound, upperBound, lowerDistance, upperDistance, lowerMargin, upperMargin, bent, radius, endPort, startPort);
            }
            else
            {
               G7QE type = (!startFlag) ? ((!endFlag) ? G7QE.W7Ql : G7QE.z7Q1) : ((!endFlag) ? G7QE.g7QY : G7QE.M7Q3);
               return new SegmentData(key, width, start, startPort, end, endPort, type, lowerBound, upperBound, lowerDistance, upperDistance, lowerMargin, upperMargin, bent, radius, startPort, endPort);
            }

         }
      }

   }

}
