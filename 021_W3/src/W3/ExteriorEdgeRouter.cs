/*
 * Routes the edges of one circle around its outside. CreateBundle chooses which out-edges of
 * circle nodes go outside and picks the shorter way around for each. It then cuts the circle into
 * a line at a start position so a channel routing tool can give every edge a ring rank.
 * RouteBundle draws each edge as bends on a ring around the circle center, optionally spreading
 * the edges at one node by angle and adding curved ends, and finally fits curves over the shared
 * edge set. CreateBundle must run first because it stores the circle data that the angle work
 * reads.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Utility class for external edge handling of circular layout.
	/// </summary>
	sealed class ExteriorEdgeRouter
	{
		private readonly LayoutGraph graph;

		private readonly EdgeRoutingPolicy routingPolicy;

		private readonly CircularLayoutExteriorEdgeDescriptor descriptor;

		/// <summary>
		/// Set by RouteBundle; every arc, projection and angle computation measures from it.
		/// </summary>
		private PointD circleCenter;

		/// <summary>
		/// Set by CreateBundle and read for node diameters when angles are assigned.
		/// </summary>
		private SingleCycleLayout circleInfo;

		internal ExteriorEdgeRouter(LayoutGraph graph, EdgeRoutingPolicy epolicy, CircularLayoutExteriorEdgeDescriptor desc)
		{
			this.graph = graph;
			routingPolicy = epolicy;
			descriptor = desc;
		}

		private YList<Edge> GetExteriorEdges(Node[] circle)
		{
			HashSet<Node> circleNodes = ListHelpers.CreateHashSet<Node>(circle.Length);
			// Out-edges whose target is not on this circle; each selection below leaves them out.
			HashSet<Edge> leavingEdges = new HashSet<Edge>();
			foreach (Node node in circle)
			{
				circleNodes.Add(node);
			}
			foreach (Node node2 in circle)
			{
				foreach (Edge outEdge in node2.OutEdges)
				{
					if (!circleNodes.Contains(outEdge.Target))
					{
						leavingEdges.Add(outEdge);
					}
				}
			}
			// Per-edge marks take priority over the policy. Without marks, Automatic picks
			// crossing edges, Exterior picks every edge not running to a neighbor, and any other
			// policy returns null, which CreateBundle treats as no bundle.
			IMapper<Edge, bool> itemData = graph.Context.GetItemData<bool>(CircularLayout.ExteriorEdgesDataKey);
			if (itemData != null)
			{
				return SelectMarkedEdges(circle, leavingEdges, itemData);
			}
			if (routingPolicy == EdgeRoutingPolicy.Automatic)
			{
				return SelectCrossingEdges(graph, circle, leavingEdges);
			}
			if (routingPolicy == EdgeRoutingPolicy.Exterior)
			{
				return SelectNonAdjacentEdges(circle, leavingEdges);
			}
			return null;
		}

		/// <summary>
		/// Chooses edges by crossing count. Straight chords between non-neighbor circle nodes are
		/// swept for crossings, and then an interval pass over circle positions decides which
		/// scored chords to take. Returns null when no chord exists or none cross.
		/// </summary>
		private static YList<Edge> SelectCrossingEdges(LayoutGraph layoutGraph, Node[] circle, HashSet<Edge> specialEdges)
		{
			YList<IPlaneObject> segments = new YList<IPlaneObject>();
			IMapper<Node, int> indexMapping = layoutGraph.CreateNodeDataMap<int>();
			int count = circle.Length;
			for (int i = 0; i < count; i++)
			{
				indexMapping[circle[i]] = i;
				// Neighbors wrap around, so position 0's previous node is the last one; edges to
				// either neighbor run along the circle and are never candidates.
				Node previous = ((i == 0) ? circle[count - 1] : circle[i - 1]);
				Node next = ((i == count - 1) ? circle[0] : circle[i + 1]);
				foreach (Edge outEdge in circle[i].OutEdges)
				{
					if (outEdge.Target != previous && outEdge.Target != next && (specialEdges == null || !specialEdges.Contains(outEdge)))
					{
						segments.Add(new EdgeSegment(outEdge, outEdge.SourcePortLocation, outEdge.TargetPortLocation));
					}
				}
			}
			YList<Edge> result = null;
			if (segments.Count != 0)
			{
				// Both matrices are count by count and get values only where the row index is
				// below the column index.
				double[][] weights = ArrayOps.NewJaggedArray<double>(count, count);
				YList<Edge>[][] edgeLists = ArrayOps.NewJaggedArray<YList<Edge>>(count, count);
				CrossingHandler handler = new CrossingHandler(weights, edgeLists, indexMapping);
				OverlapSweep.ReportOverlaps<IPlaneObject>(segments, handler);
				if (handler.HasCrossings())
				{
					// Intervals grow from span 2. Each takes the split with the largest summed
					// sub-interval weights (ties go to the lowest split), adds that sum to its own
					// chord weight and gathers the sub-intervals' edges. Example: 4 nodes with
					// crossing chords (0,2) and (1,3), each weighted 9.5. Interval (0,3) scores
					// 9.5 at both splits 1 and 2, keeps split 1, and so returns the edge of chord
					// (1,3).
					for (int span = 2; span < count; span++)
					{
						for (int start = 0; start < count && start + span < count; start++)
						{
							int end = start + span;
							YList<Edge> list;
							if (edgeLists[start][end] == null)
							{
								list = new YList<Edge>();
								edgeLists[start][end] = list;
							}
							else
							{
								list = edgeLists[start][end];
							}
							double best = double.MinValue;
							int bestSplit = 0;
							for (int split = start + 1; split < end; split++)
							{
								double value = weights[start][split] + weights[split][end];
								if (value > best)
								{
									best = value;
									bestSplit = split;
								}
							}
							if (edgeLists[start][bestSplit] != null)
							{
								list.AddAll(edgeLists[start][bestSplit]);
							}
							if (edgeLists[bestSplit][end] != null)
							{
								list.AddAll(edgeLists[bestSplit][end]);
							}
							weights[start][end] += best;
						}
					}
					// The interval spanning the whole circle holds the result; if nothing was
					// gathered there, result stays null.
					if (edgeLists[0][count - 1] != null)
					{
						result = edgeLists[0][count - 1];
					}
				}
			}
			// The node index map is released on every path, including the null results.
			layoutGraph.DisposeDataMap<int>(indexMapping);
			return result;
		}

		/// <summary>
		/// Takes every out-edge of a circle node whose target is not one of its two cyclic
		/// neighbors, minus the excluded edges.
		/// </summary>
		private static YList<Edge> SelectNonAdjacentEdges(Node[] circle, HashSet<Edge> excluded)
		{
			YList<Edge> result = new YList<Edge>();
			for (int i = 0; i < circle.Length; i++)
			{
				Node previous = ((i == 0) ? circle[circle.Length - 1] : circle[i - 1]);
				Node next = ((i == circle.Length - 1) ? circle[0] : circle[i + 1]);
				foreach (Edge outEdge in circle[i].OutEdges)
				{
					if (outEdge.Target != previous && outEdge.Target != next && (excluded == null || !excluded.Contains(outEdge)))
					{
						result.Add(outEdge);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Takes every out-edge flagged true in the mark data, minus the excluded edges; edges to
		/// neighbors are not filtered out here.
		/// </summary>
		private static YList<Edge> SelectMarkedEdges(Node[] circle, HashSet<Edge> excluded, IMapper<Edge, bool> routeDataProvider)
		{
			YList<Edge> result = new YList<Edge>();
			foreach (Node node in circle)
			{
				foreach (Edge outEdge in node.OutEdges)
				{
					if (routeDataProvider[outEdge] && (excluded == null || !excluded.Contains(outEdge)))
					{
						result.Add(outEdge);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Stores circleInfo for the later angle work, then sizes, orients and ranks every chosen
		/// edge.
		/// </summary>
		internal ExteriorEdgeBundle CreateBundle(SingleCycleLayout circleInfo)
		{
			this.circleInfo = circleInfo;
			Node[] circle = circleInfo.GetNodeOrder().ToArray();
			YList<Edge> edges = GetExteriorEdges(circle);
			// No chosen edge means no bundle; RouteBundle accepts the null and does nothing.
			if (edges == null || edges.Count == 0)
			{
				return null;
			}
			ExteriorEdgeBundle bundle = new ExteriorEdgeBundle(edges, descriptor);
			bundle.CircleNodes = circle;
			// positions maps a node's graph index to its circle position, so it is sized by the
			// whole graph. passingEdges[i] lists the bundle edges whose arc runs over position i.
			int[] positions = new int[graph.Nodes.Count];
			List<int>[] passingEdges = new List<int>[circle.Length];
			double maximumRadius = 0.0;
			for (int i = 0; i < circle.Length; i++)
			{
				positions[circle[i].Index] = i;
				passingEdges[i] = new List<int>();
				maximumRadius = Math.Max(maximumRadius, circleInfo.GetNodeDiameter(circle[i]) * 0.5);
			}
			// Half the widest node diameter on the circle becomes the base of every ring offset.
			bundle.SetBaseOffset(maximumRadius);
			Edge[] bundleEdges = bundle.GetEdges();
			for (int j = 0; j < bundleEdges.Length; j++)
			{
				Edge edge = bundleEdges[j];
				int forwardDistance = GetForwardDistance(edge, circle, positions);
				int backwardDistance = circle.Length - forwardDistance;
				// Ties go forward. Example: with 6 nodes, source at 4 and target at 1, the forward
				// distance 6 - 4 + 1 = 3 equals the backward distance 3. The edge therefore goes
				// forward and passes positions 5 and 0.
				bool forward = forwardDistance <= backwardDistance;
				bundle.SetForward(j, forward);
				int sourcePosition = positions[edge.Source.Index];
				int targetPosition = positions[edge.Target.Index];
				// The walk starts one step past the end the arc leaves from and stops at the other
				// end, so only strictly interior positions are recorded. For a backward edge the
				// walk runs from the target toward the source.
				int position = (forward ? sourcePosition : targetPosition) + 1;
				if (position == circle.Length)
				{
					position = 0;
				}
				int item = j;
				while (forward && position != targetPosition || !forward && position != sourcePosition)
				{
					passingEdges[position].Add(item);
					int nextPosition = ((position == circle.Length - 1) ? 0 : (position + 1));
					position = nextPosition;
				}
			}
			// The start position is where the circle is cut into a line; positions are renumbered
			// so the start node becomes 0.
			int startPosition = FindStartPosition(bundleEdges, circle, positions, passingEdges);
			if (startPosition != 0)
			{
				int index = startPosition;
				for (int k = 0; k < circle.Length; k++)
				{
					positions[circle[index].Index] = k;
					index = ((index == circle.Length - 1) ? 0 : (index + 1));
				}
			}
			// Edges passing over the cut are flipped for ranking only, so each takes the
			// complementary arc, which does not cross the cut. The same loop after routing flips
			// them back.
			foreach (int item2 in passingEdges[startPosition])
			{
				bundle.SetForward(item2, !bundle.IsForward(item2));
			}
			Node startNode = circle[startPosition];
			ChannelRoutingTool channelRoutingTool = new ChannelRoutingTool(0.0, bundleEdges.Length * 10, ChannelOrientation.Horizontal);
			for (int l = 0; l < bundleEdges.Length; l++)
			{
				Edge edge2 = bundleEdges[l];
				bool forward2 = bundle.IsForward(l);
				double from = positions[forward2 ? edge2.Source.Index : edge2.Target.Index];
				double to = positions[forward2 ? edge2.Target.Index : edge2.Source.Index];
				// With the start node at 0, an arc ending there would run backwards on the line,
				// so its end is moved to circle.Length, the far end of the line.
				if ((edge2.Target == startNode && forward2) || (edge2.Source == startNode && !forward2))
				{
					to = circle.Length;
				}
				// Shrinking each interval by 0.5 at both ends keeps intervals that only share a
				// node position from touching.
				channelRoutingTool.AddSegment(edge2, new PointD(from + 0.5, 0.0), new PointD(to - 0.5, 0.0));
			}
			channelRoutingTool.Route();
			for (int m = 0; m < bundleEdges.Length; m++)
			{
				// The subchannel ranks from the channel routing tool become ring indices in
				// GetRadiusOffset.
				bundle.SetRank(m, channelRoutingTool.GetSubchannelRank(bundleEdges[m]));
			}
			foreach (int item3 in passingEdges[startPosition])
			{
				bundle.SetForward(item3, !bundle.IsForward(item3));
			}
			return bundle;
		}

		/// <summary>
		/// Counts the steps from source to target going forward around the circle. A target at or
		/// before the source wraps around, so equal positions give the full circle length. Example:
		/// 6 nodes, source 4 and target 1 give 3.
		/// </summary>
		private static int GetForwardDistance(Edge edge, Node[] circle, int[] positions)
		{
			int sourcePosition = positions[edge.Source.Index];
			int targetPosition = positions[edge.Target.Index];
			if (targetPosition <= sourcePosition)
			{
				return circle.Length - sourcePosition + targetPosition;
			}
			return targetPosition - sourcePosition;
		}

		/// <summary>
		/// Returns the first position that no arc passes over. Otherwise it returns the position
		/// with the lowest summed |forward - backward| distance over its passing edges, keeping the
		/// lowest position on ties.
		/// </summary>
		private static int FindStartPosition(Edge[] edges, Node[] circle, int[] positions, List<int>[] passingEdges)
		{
			int minimumCost = int.MaxValue;
			int result = -1;
			for (int i = 0; i < circle.Length; i++)
			{
				if (CollectionUtil.IsNullOrEmpty<int>(passingEdges[i]))
				{
					return i;
				}
				int cost = 0;
				foreach (int item in passingEdges[i])
				{
					int forwardDistance = GetForwardDistance(edges[item], circle, positions);
					int backwardDistance = circle.Length - forwardDistance;
					cost += Math.Abs(forwardDistance - backwardDistance);
				}
				if (cost < minimumCost)
				{
					minimumCost = cost;
					result = i;
				}
			}
			return result;
		}

		internal void RouteBundle(ExteriorEdgeBundle bundle, PointD center, HashSet<Edge> global)
		{
			if (bundle == null)
			{
				return;
			}
			circleCenter = center;
			// Angles are spread only when PreferredAngle is positive; otherwise all end angles
			// stay 0 and every edge leaves its node radially.
			if (descriptor.PreferredAngle > 0.0)
			{
				AssignAngles(bundle);
			}
			Edge[] edges = bundle.GetEdges();
			for (int i = 0; i < edges.Length; i++)
			{
				Edge intendetEdge = edges[i];
				bool forward = bundle.IsForward(i);
				int rank = bundle.GetRank(i);
				double radiusOffset = bundle.GetRadiusOffset(rank);
				double intendetSourceInitialDistanceValue = bundle.GetSourceAngle(i);
				double intendetTargetInitialDistanceValue = bundle.GetTargetAngle(i);
				RouteEdge(intendetEdge, forward, radiusOffset, intendetSourceInitialDistanceValue, intendetTargetInitialDistanceValue);
				// The shared set collects routed edges across calls, and the curve fitting below
				// runs over that whole set, not just this bundle.
				global?.Add(intendetEdge);
			}
			if (descriptor.CreateControlPoints)
			{
				FitCurves(graph, global);
			}
		}

		/// <summary>
		/// Groups the bundle edges at each node into an out list and an in list. The out list holds
		/// edges whose arc point at that node is built with forward set, and the in list holds the
		/// rest. Each group then gets evenly stepped end angles; nodes with at most one bundle edge
		/// keep angle 0.
		/// </summary>
		private void AssignAngles(ExteriorEdgeBundle bundle)
		{
			Edge[] edges = bundle.GetEdges();
			IMapper<Node, YList<Edge>> indexOut = graph.CreateNodeDataMap<YList<Edge>>();
			IMapper<Node, YList<Edge>> indexIn = graph.CreateNodeDataMap<YList<Edge>>();
			IMapper<Edge, int> edgeIndex = graph.CreateEdgeDataMap<int>();
			for (int i = 0; i < edges.Length; i++)
			{
				Edge edge = edges[i];
				edgeIndex[edge] = i;
				bool forward = bundle.IsForward(i);
				AddToList(edge, edge.Source, forward ? indexOut : indexIn);
				AddToList(edge, edge.Target, forward ? indexIn : indexOut);
			}
			foreach (Node node in graph.Nodes)
			{
				YList<Edge> outList = indexOut[node];
				YList<Edge> inList = indexIn[node];
				int total = ((outList == null) ? 0 : outList.Count) + ((inList == null) ? 0 : inList.Count);
				if (total <= 1)
				{
					continue;
				}
				int maximumRank = GetMaximumRank(bundle, edgeIndex, outList, inList);
				double preferredStep = GeometryUtilities.ToRadians(descriptor.PreferredAngle);
				double step;
				bool outStartsAtZero;
				bool inStartsAtZero;
				if (outList == null || outList.Count == 0)
				{
					step = GetAngleStep(node, bundle, maximumRank, preferredStep, inList.Count);
					outStartsAtZero = false;
					inStartsAtZero = true;
				}
				else if (inList == null || inList.Count == 0)
				{
					step = GetAngleStep(node, bundle, maximumRank, preferredStep, outList.Count);
					outStartsAtZero = true;
					inStartsAtZero = false;
				}
				else
				{
					// When both lists are non-empty, the larger list gets one shared zero slot,
					// unless there are exactly two edges. Example: with 3 out and 1 in, the out
					// angles are 0, s and 2s and the in angle is s, where s is the smaller step
					// for 2 and 1 slots. With 1 out and 1 in, both get angle s.
					bool shareZero = total != 2;
					double firstStep;
					double secondStep;
					if (outList.Count >= inList.Count)
					{
						outStartsAtZero = shareZero;
						inStartsAtZero = false;
						firstStep = GetAngleStep(node, bundle, maximumRank, preferredStep, outList.Count - (shareZero ? 1 : 0));
						secondStep = GetAngleStep(node, bundle, maximumRank, preferredStep, inList.Count);
					}
					else
					{
						outStartsAtZero = false;
						inStartsAtZero = shareZero;
						firstStep = GetAngleStep(node, bundle, maximumRank, preferredStep, inList.Count - (shareZero ? 1 : 0));
						secondStep = GetAngleStep(node, bundle, maximumRank, preferredStep, outList.Count);
					}
					step = Math.Min(firstStep, secondStep);
				}
				AssignOffsets(node, outList, bundle, edgeIndex, step, outStartsAtZero);
				AssignOffsets(node, inList, bundle, edgeIndex, step, inStartsAtZero);
			}
			graph.DisposeDataMap<YList<Edge>>(indexOut);
			graph.DisposeDataMap<YList<Edge>>(indexIn);
			graph.DisposeDataMap<int>(edgeIndex);
		}

		/// <summary>
		/// Runs curve fitting with zero maximum error on exactly the edges in the given set,
		/// mapping that set's membership as route-edges data for this call only.
		/// </summary>
		private void FitCurves(LayoutGraph layoutGraph, HashSet<Edge> edges)
		{
			CurveFittingStage curveFittingStage = new CurveFittingStage(null);
			curveFittingStage.MaximumError = 0.0;
			CurveFittingStage curveFittingStage2 = curveFittingStage;
			using (layoutGraph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, new DataGetter<Edge, bool>(edges.Contains)))
			{
				curveFittingStage2.ApplyLayout(layoutGraph);
			}
		}

		/// <summary>
		/// Largest rank among this node's bundle edges, used to size the angular room at the
		/// outermost ring.
		/// </summary>
		private int GetMaximumRank(ExteriorEdgeBundle bundle, IMapper<Edge, int> edgeIndex, YList<Edge> outList, YList<Edge> inList)
		{
			YList<Edge> allEdges = new YList<Edge>();
			if (outList != null)
			{
				allEdges.AddAll(outList);
			}
			if (inList != null)
			{
				allEdges.AddAll(inList);
			}
			int maximumRank = 0;
			foreach (Edge item in allEdges)
			{
				int index = edgeIndex[item];
				maximumRank = Math.Max(maximumRank, bundle.GetRank(index));
			}
			return maximumRank;
		}

		/// <summary>
		/// Uses the preferred step when count steps fit within the node's maximum angle, and
		/// otherwise divides that angle evenly. Example: a preferred step of 0.1745 rad for 3 edges
		/// needs 0.5236, which exceeds a maximum of 0.4 rad, so the step becomes 0.4 / 3 = 0.1333.
		/// </summary>
		private double GetAngleStep(Node node, ExteriorEdgeBundle bundle, int rank, double preferredStep, int count)
		{
			double maximumAngle = GetMaximumAngle(node, bundle, rank);
			if (preferredStep * (double)count <= maximumAngle)
			{
				return preferredStep;
			}
			return maximumAngle / (double)count;
		}

		/// <summary>
		/// Takes the node's two sides, half its diameter either way across the radial direction,
		/// and projects them onto the ring of the given rank. Returns half the angle those
		/// projections make at the node center, capped at π/4.
		/// </summary>
		private double GetMaximumAngle(Node node, ExteriorEdgeBundle bundle, int rank)
		{
			double radiusOffset = bundle.GetRadiusOffset(rank);
			PointD center = node.Layout.Center;
			double radius = center.DistanceTo(circleCenter) + radiusOffset + GetCurveOffset(descriptor.PreferredCurveLength);
			MutableVector2D direction = new MutableVector2D(center, circleCenter);
			direction.Normalize();
			direction.Scale(radius * 4.0);
			double halfSize = circleInfo.GetNodeDiameter(node) * 0.5;
			MutableVector2D offset = MutableVector2D.UnitNormal(direction);
			offset.Scale(halfSize);
			PointD srcCenterExtLeft = ProjectToCircle(center, offset, radius);
			offset.Scale(-1.0);
			PointD point = ProjectToCircle(center, offset, radius);
			double angle = MutableVector2D.AngleBetween(new MutableVector2D(point, center), new MutableVector2D(srcCenterExtLeft, center));
			return Math.Min(angle * 0.5, Math.PI / 4.0);
		}

		private PointD ProjectToCircle(PointD point, MutableVector2D offset, double radius)
		{
			MutableVector2D direction = new MutableVector2D(MutableVector2D.MovePoint(point, offset), circleCenter);
			direction.Normalize();
			direction.Scale(radius);
			return MutableVector2D.MovePoint(circleCenter, direction);
		}

		/// <summary>
		/// After sorting by descending rank, the outermost edge gets the first angle. Angles start
		/// at 0 or at one step and grow by step, and each is written as the source or target angle
		/// depending on which end is this node.
		/// </summary>
		private void AssignOffsets(Node node, YList<Edge> edges, ExteriorEdgeBundle bundle, IMapper<Edge, int> edgeIndex, double step, bool startAtZero)
		{
			RankComparer comparer = new RankComparer();
			comparer.Bundle = bundle;
			comparer.EdgeIndex = edgeIndex;
			if (edges != null && edges.Count != 0)
			{
				edges.Sort(new Comparison<Edge>(comparer.Compare));
				double angle = (startAtZero ? 0.0 : step);
				foreach (Edge item in edges)
				{
					if (item.Source == node)
					{
						comparer.Bundle.SetSourceAngle(comparer.EdgeIndex[item], angle);
					}
					else
					{
						comparer.Bundle.SetTargetAngle(comparer.EdgeIndex[item], angle);
					}
					angle += step;
				}
			}
		}

		private static void AddToList(Edge edge, Node node, IMapper<Node, YList<Edge>> indexOut)
		{
			YList<Edge> list = indexOut[node];
			if (list == null)
			{
				list = new YList<Edge>();
				indexOut[node] = list;
			}
			list.Add(edge);
		}

		/// <summary>
		/// Replaces the edge's bends with the source arc point, the intermediate arc bends around
		/// the circle center and the target arc point. With a positive curve offset, the two arc
		/// points become corners of smoothed ends. Each is replaced by a point curveOffset back
		/// toward its node, plus subdivided curve points running through the corner to the nearest
		/// arc bend.
		/// </summary>
		private void RouteEdge(Edge edge, bool forward, double radiusOffset, double sourceAngle, double targetAngle)
		{
			double curveOffset = GetCurveOffset(descriptor.PreferredCurveLength);
			PointD sourceCenter = edge.Source.Layout.Center;
			PointD sourceArcPoint = GetArcPoint(sourceCenter, radiusOffset, forward, sourceAngle);
			PointD targetCenter = edge.Target.Layout.Center;
			PointD targetArcPoint = GetArcPoint(targetCenter, radiusOffset, !forward, targetAngle);
			edge.ClearBends();
			edge.AddBend(sourceArcPoint.X, sourceArcPoint.Y, null, RelativePosition.After);
			AddArcBends(curveOffset, sourceArcPoint, targetArcPoint, edge, forward);
			edge.AddBend(targetArcPoint.X, targetArcPoint.Y, null, RelativePosition.After);
			if (!(curveOffset > 0.0))
			{
				return;
			}
			// Removes the source arc point; the first arc bend, or the target arc point if the arc
			// had none, becomes the end of the curve.
			edge.RemoveBend(edge.Bends.First);
			PointD firstLocation = edge.Bends.First.Location;
			MutableVector2D sourceDirection = new MutableVector2D(sourceCenter, sourceArcPoint);
			sourceDirection.Normalize();
			sourceDirection.Scale(curveOffset);
			PointD sourceCurveStart = MutableVector2D.MovePoint(sourceArcPoint, sourceDirection);
			Bend fiddleControlPoint = GraphPathHelpers.AddFirstBend(edge, sourceCurveStart.X, sourceCurveStart.Y);
			YList<PointD> sourceCurve = CreateCurvePoints(sourceCurveStart, sourceArcPoint, firstLocation);
			// Each point popped from the back is inserted right after the same new first bend,
			// which leaves the points in forward order.
			while (sourceCurve.Count != 0)
			{
				PointD point = sourceCurve.PopLast();
				edge.AddBend(point.X, point.Y, fiddleControlPoint, RelativePosition.After);
			}
			edge.RemoveBend(edge.Bends.Last);
			PointD lastLocation = edge.Bends.Last.Location;
			MutableVector2D targetDirection = new MutableVector2D(targetCenter, targetArcPoint);
			targetDirection.Normalize();
			targetDirection.Scale(curveOffset);
			PointD targetCurveEnd = MutableVector2D.MovePoint(targetArcPoint, targetDirection);
			Bend endBend = edge.AddBend(targetCurveEnd.X, targetCurveEnd.Y, null, RelativePosition.After);
			YList<PointD> targetCurve = CreateCurvePoints(lastLocation, targetArcPoint, targetCurveEnd);
			// Each point goes just before the final bend, so the points stay in the order they are
			// taken.
			while (targetCurve.Count != 0)
			{
				PointD point2 = targetCurve.Pop();
				edge.AddBend(point2.X, point2.Y, endBend, RelativePosition.Before);
			}
		}

		/// <summary>
		/// Gives the leg length of a right isosceles triangle whose hypotenuse is curveLength; for
		/// example, 20 gives about 14.14.
		/// </summary>
		internal static double GetCurveOffset(double curveLength)
		{
			return curveLength / Math.Sqrt(2.0);
		}

		/// <summary>
		/// Steps around the circle center from start by a fixed angle until reaching totalAngle,
		/// adding a bend at each step. Backward edges rotate the other way and use 2π minus the
		/// angle between the two end vectors.
		/// </summary>
		private void AddArcBends(double curveOffset, PointD start, PointD end, Edge edge, bool forward)
		{
			MutableVector2D startDirection = new MutableVector2D(start, circleCenter);
			MutableVector2D endDirection = new MutableVector2D(end, circleCenter);
			double totalAngle;
			if (forward)
			{
				totalAngle = MutableVector2D.AngleBetween(startDirection, endDirection);
			}
			else
			{
				totalAngle = Math.PI * 2.0 - MutableVector2D.AngleBetween(startDirection, endDirection);
			}
			double radius = circleCenter.DistanceTo(start);
			// A chord of length L on radius r subtends 2·asin(L / 2r), so r = 100 and L = 3 give
			// about 0.03 rad. If L exceeds the diameter, Asin gives NaN and the loop adds no
			// bends.
			double angleStep = Math.Asin(GetArcStepLength() / (radius * 2.0)) * 2.0;
			for (double angle = angleStep; angle < totalAngle; angle += angleStep)
			{
				PointD point = MutableVector2D.MovePoint(circleCenter, startDirection.Rotated(forward ? angle : (0.0 - angle)));
				// Points within curveOffset of either arc end are left out to make room for the
				// curved ends; reaching the end zone stops the loop.
				if (curveOffset > 0.0)
				{
					if (point.DistanceTo(end) < curveOffset)
					{
						break;
					}
					if (point.DistanceTo(start) < curveOffset)
					{
						continue;
					}
				}
				edge.AddBend(point.X, point.Y, null, RelativePosition.After);
			}
		}

		/// <summary>
		/// Smoothness 1 gives 3, smoothness 0 gives 50 and smoothness 0.5 gives 26.5.
		/// </summary>
		private double GetArcStepLength()
		{
			if (descriptor.Smoothness == 1.0)
			{
				return 3.0;
			}
			return 3.0 + 47.0 * (1.0 - descriptor.Smoothness);
		}

		/// <summary>
		/// Solves |start + t·(end - start) - center|² = r² as a quadratic in t and returns the root
		/// lying on the segment, trying the larger t first. Degenerate segments, tangent or missing
		/// hits, and hits off the segment all throw.
		/// </summary>
		private static PointD IntersectCircle(PointD center, double radius, PointD start, PointD end)
		{
			if (start == end)
			{
				throw new InvalidOperationException("Points are equal, no intersection with circle");
			}
			double dx = end.X - start.X;
			double dy = end.Y - start.Y;
			double squaredLength = dx * dx + dy * dy;
			double linearTerm = 2.0 * (dx * (start.X - center.X) + dy * (start.Y - center.Y));
			double constantTerm = (start.X - center.X) * (start.X - center.X) + (start.Y - center.Y) * (start.Y - center.Y) - radius * radius;
			double discriminant = linearTerm * linearTerm - 4.0 * squaredLength * constantTerm;
			if (squaredLength <= 1E-06 || discriminant <= 0.0)
			{
				throw new InvalidOperationException("Should find two line circle intersections");
			}
			double t1 = (0.0 - linearTerm + Math.Sqrt(discriminant)) / (2.0 * squaredLength);
			PointD first = new PointD(start.X + t1 * dx, start.Y + t1 * dy);
			double t2 = (0.0 - linearTerm - Math.Sqrt(discriminant)) / (2.0 * squaredLength);
			PointD second = new PointD(start.X + t2 * dx, start.Y + t2 * dy);
			if (IsOnSegment(start, end, first))
			{
				return first;
			}
			if (IsOnSegment(start, end, second))
			{
				return second;
			}
			throw new InvalidOperationException("Illegal intersection (not contained on original segment)");
		}

		/// <summary>
		/// Tests a 0.2-wide box centered on the point against the segment, so rounding near-misses
		/// still count as on the segment.
		/// </summary>
		private static bool IsOnSegment(PointD start, PointD end, PointD point)
		{
			double tolerance = 0.1;
			PointD corner = new PointD(point.X - tolerance, point.Y - tolerance);
			return LineSegment.BoxIntersectsSegment(corner.X, corner.Y, corner.X + 2.0 * tolerance, corner.Y + 2.0 * tolerance, start.X, start.Y, end.X, end.Y);
		}

		/// <summary>
		/// The ring radius is the node's distance from the circle center plus the rank offset and
		/// the curve offset. At angle 0 the point lies straight out from the center through the
		/// node. Otherwise a vector from the node to the point one rank offset beyond it is rotated
		/// by the angle (negated for backward), and a long ray along it is intersected with the
		/// ring.
		/// </summary>
		private PointD GetArcPoint(PointD nodeCenter, double radiusOffset, bool forward, double angle)
		{
			MutableVector2D direction = new MutableVector2D(nodeCenter, circleCenter);
			double distance = direction.Length();
			double radius = distance + radiusOffset + GetCurveOffset(descriptor.PreferredCurveLength);
			direction.Normalize();
			PointD result;
			if (angle == 0.0)
			{
				direction.Scale(radius);
				result = MutableVector2D.MovePoint(circleCenter, direction);
			}
			else
			{
				direction.Scale(radiusOffset + distance);
				MutableVector2D toNode = new MutableVector2D(MutableVector2D.MovePoint(circleCenter, direction), nodeCenter);
				// With a zero rank offset that vector has no length, so a 0.1-long outward radial
				// vector is used instead to give the rotation a direction.
				if (toNode.GetX() == 0.0 && toNode.GetY() == 0.0)
				{
					toNode = direction;
					toNode.Normalize();
					toNode.Scale(0.1);
				}
				toNode = toNode.Rotated(forward ? angle : (0.0 - angle));
				PointD rayStart = MutableVector2D.MovePoint(nodeCenter, toNode);
				toNode.Normalize();
				// Four times the ring radius puts the ray's end beyond the ring, so the segment
				// crosses it.
				toNode.Scale(radius * 4.0);
				PointD rayEnd = MutableVector2D.MovePoint(nodeCenter, toNode);
				result = IntersectCircle(circleCenter, radius, rayStart, rayEnd);
			}
			return result;
		}

		/// <summary>
		/// Control points two thirds of the way toward the corner turn the quadratic curve that
		/// uses the corner as its control point into an equivalent cubic. The tolerance runs from 1
		/// at smoothness 1 to 11 at smoothness 0.
		/// </summary>
		private YList<PointD> CreateCurvePoints(PointD start, PointD corner, PointD end)
		{
			double control1X = start.X * (1.0 / 3.0) + corner.X * (2.0 / 3.0);
			double control1Y = start.Y * (1.0 / 3.0) + corner.Y * (2.0 / 3.0);
			double control2X = end.X * (1.0 / 3.0) + corner.X * (2.0 / 3.0);
			double control2Y = end.Y * (1.0 / 3.0) + corner.Y * (2.0 / 3.0);
			YList<PointD> result = new YList<PointD>();
			double tolerance = 1.0 + 10.0 * (1.0 - descriptor.Smoothness);
			SubdivideCurve(start.X, start.Y, control1X, control1Y, control2X, control2Y, end.X, end.Y, tolerance, 10, result);
			return result;
		}

		/// <summary>
		/// Splits the cubic at its midpoint by de Casteljau steps. Each cross product equals a
		/// control point's distance from the chord times the chord length, so the flatness test
		/// compares (d1 + d2)² with the tolerance, and a flat piece adds only its midpoint. Left
		/// halves recurse first, so points come out from start to end. Depth 10 allows 11 levels,
		/// and a piece still not flat at that limit adds nothing.
		/// </summary>
		private static void SubdivideCurve(double x1, double y1, double c1x, double c1y, double c2x, double c2y, double x2, double y2, double tolerance, int depth, YList<PointD> result)
		{
			if (depth-- < 0)
			{
				return;
			}
			double midControlX = (c1x + c2x) * 0.5;
			double midControlY = (c1y + c2y) * 0.5;
			double leftX = ((x1 + c1x) * 0.5 + midControlX) * 0.5;
			double leftY = ((y1 + c1y) * 0.5 + midControlY) * 0.5;
			double rightX = (midControlX + (c2x + x2) * 0.5) * 0.5;
			double rightY = (midControlY + (c2y + y2) * 0.5) * 0.5;
			double midX = (leftX + rightX) * 0.5;
			double midY = (leftY + rightY) * 0.5;
			double dx = x2 - x1;
			double dy = y2 - y1;
			double distance1 = Math.Abs((c1x - x2) * dy - (c1y - y2) * dx);
			double distance2 = Math.Abs((c2x - x2) * dy - (c2y - y2) * dx);
			if ((distance1 + distance2) * (distance1 + distance2) < tolerance * (dx * dx + dy * dy))
			{
				result.Add(new PointD(midX, midY));
				return;
			}
			SubdivideCurve(x1, y1, (x1 + c1x) * 0.5, (y1 + c1y) * 0.5, leftX, leftY, midX, midY, tolerance, depth, result);
			SubdivideCurve(midX, midY, rightX, rightY, (c2x + x2) * 0.5, (c2y + y2) * 0.5, x2, y2, tolerance, depth, result);
		}
	}
}
