/*
 * Reserves room for edge labels along routes built from chains of path-search sub-requests. For
 * each edge that IsHierarchicalEdge accepts and that has labels, bWDi turns the found or fallback
 * paths into corridor segments. It splits the labels into source, middle and target partitions and
 * stacks each partition into a q5DH rectangle anchored on one segment. A PartialLayout then moves
 * the groups as temporary nodes among temporary obstacle nodes. Each placed group becomes a
 * routing obstacle, and its sub-request is split at it. bWDi replaces the label strategy and
 * memorizes label placements; cWDT must run afterwards to restore both.
 */
namespace W3
{
	using System;
	using System.Collections.Generic;

	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Partial;
	using zaldaNia.Layout.Router;
	using zaldaNia.Utils;

	/// <summary>
	/// Only static members; the private constructor keeps it from being instantiated.
	/// </summary>
	internal sealed class eWDQ
	{
		/// <summary>
		/// Answers the per-component queries of PartialLayout from maps that bWDi builds. Each
		/// query reads only nodes.First, which matches the ComponentAssignmentStrategy.Single
		/// setting in bWDi.
		/// </summary>
		private sealed class LabelGroupPartialLayout : PartialLayout
		{
			/// <summary>
			/// For each group node, the source bounds of the first sub-request and the target
			/// bounds of the last one, kept only where the two do not overlap or touch.
			/// </summary>
			private readonly IMapper<Node, IList<RectD>> nodeBoundsMap;

			/// <summary>
			/// May be null, in which case the candidate spacing is 0.
			/// </summary>
			private readonly RoutingGrid grid;

			/// <summary>
			/// Group node to label group; the scope predicate in bWDi treats a null entry as a node
			/// that is not a group.
			/// </summary>
			private readonly IMapper<Node, q5DH> labelGroupMap;

			public LabelGroupPartialLayout(IMapper<Node, IList<RectD>> nodeBounds, RoutingGrid grid, IMapper<Node, q5DH> labelGroups)
				: base(null)
			{
				this.nodeBoundsMap = nodeBounds;
				this.grid = grid;
				this.labelGroupMap = labelGroups;
			}

			/// <summary>
			/// The placement area is the group's c5DI, computed by CalculateSearchBounds; returns
			/// null when no group is mapped to the node.
			/// </summary>
			internal override RectD? GetPlacementArea(YList<Node> nodes)
			{
				q5DH labelGroup = this.GetLabelGroup(nodes.First);
				if (labelGroup != null)
				{
					return new RectD?(labelGroup.c5DI);
				}
				return null;
			}

			internal override IList<RectD> GetPlacementObstacles(YList<Node> nodes)
			{
				return this.nodeBoundsMap[nodes.First];
			}

			/// <summary>
			/// Uses the same grid that CreateLabelGroup snaps the group's port coordinate to.
			/// </summary>
			internal override double GetCandidateSpacing(YList<Node> nodes)
			{
				if (this.grid != null)
				{
					return this.grid.GetSpacing();
				}
				return 0.0;
			}

			/// <summary>
			/// Horizontal candidate lines are used when KPz.YOg holds for the group's direction,
			/// the same test CreateLabelGroup uses to stack the labels along the x axis.
			/// </summary>
			internal override bool UseHorizontalCandidateLines(YList<Node> nodes)
			{
				q5DH labelGroup = this.GetLabelGroup(nodes.First);
				if (labelGroup != null)
				{
					return KPz.YOg(labelGroup.S5Dt());
				}
				return false;
			}

			internal q5DH GetLabelGroup(Node node)
			{
				return this.labelGroupMap[node];
			}
		}

		/// <summary>
		/// Used by SumDiagonals to scale the longer side of each label.
		/// </summary>
		private static readonly double Sqrt2;

		private eWDQ()
		{
		}

		static eWDQ()
		{
			Sqrt2 = Math.Sqrt(2.0);
		}

		/// <summary>
		/// Runs in phases: build label groups per edge; hide hierarchical edges and add obstacle
		/// nodes; run the partial layout on the group nodes only; restore the scope data and remove
		/// every temporary node; then register each group as an obstacle and split its sub-request.
		/// The ReplaceStrategy call here and the MemorizeLabel calls in CreateLabelGroup are undone
		/// by cWDT.
		/// </summary>
		internal static void bWDi(PathSearchConfiguration configuration, EdgeLabelOrientationSupport labelSupport)
		{
			LayoutGraph graph = configuration.Graph;
			zaldaNia.Layout.Router.EdgeRouter edgeRouter = configuration.EdgeRouter;
			PathSearchEngine graphReader = edgeRouter.GetPathSearch();
			ObstacleRouterPartition routingStyle = edgeRouter.CurrentPartition;
			ObstaclePartition obstacleManager = edgeRouter.CurrentPartition.WWSP;
			zaldaNia.Layout.Internal.EdgeRoutingData he_finder = configuration.GetLayoutDataProvider();
			// Edges mapped to null or to an empty array are skipped below.
			IMapper<Edge, EQJ[]> labelMap = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			YList<q5DH> labelGroups = new YList<q5DH>();
			// One context is reused for every fallback search; CurrentEdge and CurrentRequest are
			// reset before each use.
			PathSearchContext pathSearchContext = new PathSearchContext(graphReader, graphReader.configuration);
			labelSupport.ReplaceStrategy(graph);
			foreach (Edge edge in graph.Edges)
			{
				if (!he_finder.IsHierarchicalEdge(edge))
				{
					continue;
				}

				EQJ[] labels = labelMap[edge];
				if (labels == null || labels.Length == 0)
				{
					continue;
				}

				pathSearchContext.CurrentEdge = edge;

				oWPy requestChain = he_finder.GetRouteProcess(edge, routingStyle);
				int requestCount = requestChain.GetSubRequests().Count;
				IList<CorridorSegment>[] segmentsPerRequest = new IList<CorridorSegment>[requestCount];
				double[] lengthPerRequest = new double[requestCount];
				bool reversed = he_finder.IsReversedEdge(edge);
				double totalLength = 0.0;
				int segmentCount = 0;
				// Carries the last enter direction of one sub-request, passed through KPz.MO2,
				// into the fallback search of the next sub-request; null for the first.
				Direction? enterDirection = null;
				for (int i = 0; i < requestCount; i++)
				{
					PathSearchRequest pathSearchRequest = requestChain.GetSubRequests()[i];
					PathSearchResult pathSearchResult;
					// A path already found is reused; only missing ones are computed by the
					// fallback router.
					if (pathSearchRequest.FoundPath != null)
					{
						pathSearchResult = pathSearchRequest.FoundPath;
					}
					else
					{
						pathSearchContext.CurrentRequest = pathSearchRequest;
						pathSearchResult = graphReader.GetFallbackRouter().SWQN(pathSearchContext, enterDirection);
					}
					CellEntrance entrance = pathSearchResult.GetEntrance(pathSearchResult.CellEntranceCount - 1);
					enterDirection = new Direction?(KPz.MO2(entrance.EnterDirection.Value));
					IList<CorridorSegment> segments = CreateSegments(pathSearchResult);
					segmentsPerRequest[i] = segments;
					// The first sub-request counts all its segments, each later one one fewer. For
					// example, requests with 3, 2 and 4 segments give 3 + 1 + 3 = 7.
					if (i == 0)
					{
						segmentCount += segments.Count;
					}
					else
					{
						segmentCount += segments.Count - 1;
					}
					double requestLength = 0.0;
					for (int j = 0; j < segments.Count; j++)
					{
						requestLength += segments[j].GetLength();
					}
					lengthPerRequest[i] = requestLength;
					totalLength += requestLength;
				}

				// Index 0 holds the source-end labels, 1 the middle labels and 2 the target-end
				// labels, with the ends swapped for reversed edges.
				IList<EQJ>[] partitions = PartitionLabels(labels, totalLength, segmentCount, reversed);
				for (int k = 0; k < partitions.Length; k++)
				{
					if (CollectionUtil.IsNullOrEmpty(partitions[k]))
					{
						continue;
					}

					CorridorSegment segment = null;
					int requestIndex;
					double distance;
					double offsetFactor;
					// The source group starts at distance 0 of the first segment of its request.
					// An offsetFactor of 0.5 later pushes its center forward by 0.5 plus half its
					// extent along the segment, so it lies inside the segment.
					if (k == 0)
					{
						requestIndex = FindSourceRequestIndex(requestChain, partitions[k]);
						segment = segmentsPerRequest[requestIndex][0];
						distance = 0.0;
						offsetFactor = 0.5;
					}
					else if (k == 2)
					{
						requestIndex = FindTargetRequestIndex(requestChain, partitions[k]);
						IList<CorridorSegment> lastSegments = segmentsPerRequest[requestIndex];
						segment = lastSegments[lastSegments.Count - 1];
						distance = segment.GetLength();
						offsetFactor = -0.5;
					}
					else
					{
						// Finds the request that holds the midpoint of the whole route. With
						// request lengths 30, 50 and 20, the remaining length starts at 50.
						// Request 0 (30 < 50) leaves 20, and request 1 (50 >= 20) is chosen.
						double remaining = totalLength / 2.0;
						requestIndex = 0;
						while (requestIndex < requestCount)
						{
							double requestLength = lengthPerRequest[requestIndex];
							if (requestLength >= remaining)
							{
								break;
							}
							remaining -= requestLength;
							requestIndex++;
						}
						IList<CorridorSegment> middleSegments = segmentsPerRequest[requestIndex];
						// Falls back to the last segment. Otherwise the first segment whose length
						// reaches the remainder is taken. Continuing the example, segments of 15
						// and 35 leave 5, so the second segment is chosen at distance 5.
						segment = middleSegments[middleSegments.Count - 1];
						for (int l = 0; l < middleSegments.Count; l++)
						{
							CorridorSegment candidate = middleSegments[l];
							if (candidate.length >= remaining)
							{
								segment = candidate;
								break;
							}
							remaining -= candidate.length;
						}
						distance = remaining;
						offsetFactor = 0.0;
					}
					// The sub-request that the group is attached to; it is split at the group's
					// obstacle at the end of bWDi.
					PathSearchRequest to = requestChain.GetSubRequests()[requestIndex];
					q5DH labelGroup = CreateLabelGroup(graph, partitions[k], segment, labelSupport, distance, offsetFactor, edgeRouter.Grid, reversed);
					labelGroup.V5Df = to;
					labelGroup.o5D0 = requestChain;
					// Uses the group's rectangle after CreateLabelGroup has set its location.
					labelGroup.c5DI = CalculateSearchBounds(to, segmentsPerRequest[requestIndex], new RectD(labelGroup.V5D9(), labelGroup.V5Db()));
					labelGroups.Add(labelGroup);
				}
			}

			// Hierarchical edges stay hidden during the partial layout and are restored by
			// UnhideAll after it.
			LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
			// Every temporary obstacle node is collected here so that all of them can be removed
			// after the layout.
			YList<Node> obstacleNodes = new YList<Node>();
			// Collected before any temporary node is added, so the node loop below sees only the
			// graph's own nodes.
			Node[] nodes = graph.Collect_All_Nodes();
			// An edge between two group nodes would otherwise add its segment obstacles twice.
			HashSet<Edge> handledEdges = new HashSet<Edge>();
			foreach (Edge edge in graph.Edges)
			{
				if (he_finder.IsHierarchicalEdge(edge))
				{
					layoutGraphHider.Hide(edge);
					IEnumerable<IPoint> intermediateRoutingPoints = he_finder.GetEdgeDescriptor(edge).IntermediateRoutingPoints;
					if (intermediateRoutingPoints != null && !CollectionUtil.IsEmpty(intermediateRoutingPoints))
					{
						foreach (IPoint point in intermediateRoutingPoints)
						{
							// Each intermediate routing point becomes a 1 x 1 node centered on it;
							// the point (10, 20) gives the rectangle (9.5, 19.5, 1, 1).
							obstacleNodes.Add(CreateObstacleNode(he_finder, point.X - 0.5, point.Y - 0.5, 1.0, 1.0));
						}
					}
				}
				else if (edgeRouter.IsEdgeLabelConsidered())
				{
					foreach (EdgeLabel edgeLabel in edge.Labels)
					{
						RectD labelBounds = EdgeLabelCellDataProvider.GetExpandedBounds(edgeLabel, 0.0);
						Node labelNode = he_finder.AddFakeNode(PointD.Origin);
						obstacleNodes.Add(labelNode);
						labelNode.Layout.SetSize(labelBounds.GetSize().Width, labelBounds.GetSize().Height);
						labelNode.Layout.TopLeft = labelBounds.GetTopLeft();
					}
				}
			}
			// Node labels mapped to true in this data are not turned into obstacles.
			IMapper<NodeLabel, bool> ignoredLabels = graph.Context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey);
			IMapper<Node, InsetsD?> nodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
			for (int n = 0; n < nodes.Length; n++)
			{
				Node node = nodes[n];
				NodeLayout layout = node.Layout;
				// Group nodes get no margin obstacle. For other nodes the margin grows the box; a
				// 30 x 20 node at (0, 0) with insets of 5 on all sides gives (-5, -5, 40, 30).
				if (nodeMargins != null && !graph.IsGroupNode(node))
				{
					InsetsD? margin = nodeMargins[node];
					if (margin.HasValue && !InsetsD.Empty.Equals(margin))
					{
						InsetsD insets = margin.Value;
						double x = layout.X - insets.Left;
						double y = layout.Y - insets.Top;
						double width = layout.Width + insets.Left + insets.Right;
						double height = layout.Height + insets.Top + insets.Bottom;
						obstacleNodes.Add(CreateObstacleNode(he_finder, x, y, width, height));
					}
				}
				if (edgeRouter.IsNodeLabelConsidered())
				{
					foreach (NodeLabel nodeLabel in node.Labels)
					{
						if (ignoredLabels == null || !ignoredLabels[nodeLabel])
						{
							RectD boundingBox = OrientedRectangleExtensions.GetBounds(nodeLabel.Layout);
							obstacleNodes.Add(CreateObstacleNode(he_finder, boundingBox));
						}
					}
				}
				// Everything below applies to group nodes only.
				if (!graph.IsGroupNode(node))
				{
					continue;
				}
				// Four strips of thickness 2 are centered on the group's border lines. The top
				// strip spans y - 1 to y + 1, so only the border, not the interior, is blocked.
				obstacleNodes.Add(CreateObstacleNode(he_finder, layout.X, layout.Y - 1.0, layout.Width, 2.0));
				obstacleNodes.Add(CreateObstacleNode(he_finder, layout.X + layout.Width - 1.0, layout.Y, 2.0, layout.Height));
				obstacleNodes.Add(CreateObstacleNode(he_finder, layout.X, layout.Y + layout.Height - 1.0, layout.Width, 2.0));
				obstacleNodes.Add(CreateObstacleNode(he_finder, layout.X - 1.0, layout.Y, 2.0, layout.Height));
				// Each segment of the current path of an edge at the group becomes an obstacle the
				// size of its bounding box.
				foreach (Edge groupEdge in node.Edges)
				{
					if (!handledEdges.Add(groupEdge))
					{
						continue;
					}
					foreach (LineSegment lineSegment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(groupEdge)))
					{
						obstacleNodes.Add(CreateObstacleNode(he_finder, lineSegment.Bounds));
					}
				}
			}
			IMapper<Node, q5DH> labelGroupMap = zaldaNia.Utils.Mappers.CreateMapper<Node, q5DH>();
			IMapper<Node, IList<RectD>> nodeBoundsMap = zaldaNia.Utils.Mappers.CreateMapper<Node, IList<RectD>>();
			// Lets the loop after the layout find each group's node again.
			Myk<q5DH, Node> groupNodes = new Myk<q5DH, Node>();
			foreach (q5DH labelGroup in labelGroups)
			{
				// The node starts at the group's current rectangle, which FromSketch placement
				// takes as its starting position.
				Node groupNode = he_finder.AddFakeNode(PointD.Origin);
				NodeLayout groupLayout = groupNode.Layout;
				SizeD sizeD = labelGroup.V5Db();
				double groupWidth = sizeD.Width;
				sizeD = labelGroup.V5Db();
				groupLayout.SetSize(groupWidth, sizeD.Height);
				groupNode.Layout.TopLeft = labelGroup.V5D9();
				groupNodes[labelGroup] = groupNode;
				labelGroupMap[groupNode] = labelGroup;
				// Only the two ends of the whole chain are obstacles for the group, not the
				// intermediate ones.
				YList<RectD> endBounds = new YList<RectD>();
				RectD sourceBounds = labelGroup.o5D0.GetFirstSubRequest().Source.Bounds;
				RectD targetBounds = labelGroup.o5D0.GetLastSubRequest().Target.Bounds;
				if (!RectangleOps.OverlapsOrTouches(sourceBounds, targetBounds))
				{
					endBounds.Add(sourceBounds);
				}
				if (!RectangleOps.OverlapsOrTouches(targetBounds, sourceBounds))
				{
					endBounds.Add(targetBounds);
				}
				nodeBoundsMap[groupNode] = endBounds;
			}
			RoutingGrid grid = edgeRouter.Grid;
			LabelGroupPartialLayout partialLayout = new LabelGroupPartialLayout(nodeBoundsMap, grid, labelGroupMap);
			// The previous scope data is kept so that it can be put back after the layout.
			IMapper<Node, bool> previousScope = graph.Context.GetItemData<bool>(PartialLayout.NodeScopeDataKey);
			// Limits the layout to the group nodes; all other nodes stay fixed.
			DataGetter<Node, bool> isLabelGroupNode = candidate => labelGroupMap[candidate] != null;
			graph.Context.AddItemData<bool>(PartialLayout.NodeScopeDataKey, isLabelGroupNode, null);
			partialLayout.ComponentAssignmentStrategy = ComponentAssignmentStrategy.Single;
			partialLayout.SubgraphPlacement = SubgraphPlacement.FromSketch;
			TimeSpan stopDuration = edgeRouter.StopDuration;
			partialLayout.StopDuration = stopDuration;
			partialLayout.MinimumNodeDistance = 3.0;
			partialLayout.ApplyLayout(graph);
			// Restores the earlier scope data, or removes this method's entry if there was none.
			if (previousScope != null)
			{
				graph.Context.AddItemData(PartialLayout.NodeScopeDataKey, previousScope);
			}
			else
			{
				graph.Context.Remove<bool>(PartialLayout.NodeScopeDataKey);
			}
			// Edges are unhidden before the obstacle nodes are removed.
			layoutGraphHider.UnhideAll();
			foreach (Node obstacleNode in obstacleNodes)
			{
				graph.Remove(obstacleNode);
			}
			// All group obstacles share this one weight.
			double obstacleWeight = routingStyle.MWS1();
			ICursor<q5DH> cursor = labelGroups.GetCursor();
			// Groups are handled from the last created to the first.
			cursor.ToLast();
			while (cursor.Ok)
			{
				q5DH labelGroup = cursor.Current;
				Node groupNode = groupNodes[labelGroup];
				// E5DK moves the group's labels by the distance between the group's pre-layout
				// location and the position the layout gave its node.
				labelGroup.E5DK(groupNode.Layout.TopLeft);
				graph.Remove(groupNode);
				EdgeLabelCellDataProvider.LabelCrossingObstacle halfEdgesToExclude = EdgeLabelCellDataProvider.CreateObstacle(labelGroup);
				RectD rectD = new RectD(labelGroup.V5D9(), labelGroup.V5Db());
				// The obstacle is the group rectangle grown by 1 on each side; a 40 x 20 group at
				// (100, 50) gives (99, 49, 42, 22).
				RectD obstacleBounds = new RectD(rectD.X - 1.0, rectD.Y - 1.0, rectD.Width + 2.0, rectD.Height + 2.0);
				RoutingObstacle obstacle = routingStyle.kWSM(obstacleBounds, halfEdgesToExclude);
				obstacleManager.AddObstacle(obstacle, obstacleWeight);
				PathSearchRequest firstRequest = labelGroup.V5Df;
				// firstRequest gets a fixed source port at the group's entry offset, and the
				// request returned by the split gets a fixed target port at the exit offset. Both
				// have the minimum segment length at those ends set to 0.
				PathSearchRequest secondRequest = labelGroup.o5D0.SplitSubRequest(firstRequest, obstacle);
				firstRequest.SetSourcePortCandidates(CreatePortCandidates(labelGroup, true));
				secondRequest.SetTargetPortCandidates(CreatePortCandidates(labelGroup, false));
				secondRequest.Descriptor.MinimumFirstSegmentLength = 0.0;
				firstRequest.Descriptor.MinimumLastSegmentLength = 0.0;
				cursor.Previous();
			}
		}

		/// <summary>
		/// Counts intermediate points lying within the labels' summed diagonals plus 10 of the
		/// source bounds, and uses that count as the request index. With one 20 x 10 label the
		/// limit is about 38.28, so points at distances 5 and 30 give index 2.
		/// </summary>
		private static int FindSourceRequestIndex(oWPy requestChain, IList<EQJ> labels)
		{
			int index = 0;
			IList<IPoint> points = requestChain.GetIntermediatePoints();
			if (points != null && !CollectionUtil.IsNullOrEmpty(points))
			{
				RectD bounds = requestChain.GetFirstSubRequest().Source.Bounds;
				foreach (IPoint point in points)
				{
					if (bounds.DistanceTo(new RectD(point.X, point.Y, 1.0, 1.0)) < SumDiagonals(labels) + 10.0)
					{
						index++;
					}
				}
			}
			return index;
		}

		/// <summary>
		/// Mirrors FindSourceRequestIndex from the target end. It starts at the last request index
		/// and steps back once for each intermediate point near the target bounds.
		/// </summary>
		private static int FindTargetRequestIndex(oWPy requestChain, IList<EQJ> labels)
		{
			int index = requestChain.GetSubRequests().Count - 1;
			IList<IPoint> points = requestChain.GetIntermediatePoints();
			if (points != null && !CollectionUtil.IsNullOrEmpty(points))
			{
				RectD bounds = requestChain.GetLastSubRequest().Target.Bounds;
				for (int i = points.Count - 1; i >= 0; i--)
				{
					IPoint point = points[i];
					if (bounds.DistanceTo(new RectD(point.X, point.Y, 1.0, 1.0)) < SumDiagonals(labels) + 10.0)
					{
						index--;
					}
				}
			}
			return index;
		}

		/// <summary>
		/// Returns a single fixed candidate at the group's entry or exit offset. For the entry, the
		/// group direction is first passed through KPz.MO2. The side follows from the resulting
		/// direction, with Left as the fallback.
		/// </summary>
		private static IList<LayoutPortCandidate> CreatePortCandidates(q5DH labelGroup, bool entry)
		{
			Direction direction = labelGroup.S5Dt();
			if (entry)
			{
				direction = KPz.MO2(direction);
			}
			PortSides side;
			if (direction == Direction.Up)
			{
				side = PortSides.Top;
			}
			else if (direction == Direction.Right)
			{
				side = PortSides.Right;
			}
			else if (direction == Direction.Down)
			{
				side = PortSides.Bottom;
			}
			else
			{
				side = PortSides.Left;
			}
			List<LayoutPortCandidate> list = new List<LayoutPortCandidate>(1);
			PointD point = entry ? labelGroup.A5Dk() : labelGroup.D5DV();
			list.Add(LayoutPortCandidate.CreateFixed(side, point, 0.0, 1, null));
			return list;
		}

		/// <summary>
		/// Runs after routing and undoes bWDi. It restores the memorized placement of every label
		/// on the hierarchical edges, and only then restores the label strategy.
		/// </summary>
		internal static void cWDT(PathSearchConfiguration configuration, EdgeLabelOrientationSupport labelSupport)
		{
			LayoutGraph layoutGraph = configuration.Graph;
			IMapper<Edge, EQJ[]> labelMap = layoutGraph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			zaldaNia.Layout.Internal.EdgeRoutingData he_finder = configuration.GetLayoutDataProvider();
			foreach (Edge edge in layoutGraph.Edges)
			{
				if (he_finder.IsHierarchicalEdge(edge))
				{
					EQJ[] labels = labelMap[edge];
					if (labels != null)
					{
						for (int i = 0; i < labels.Length; i++)
						{
							labelSupport.RestoreLabelPlacement(layoutGraph, labels[i]);
						}
					}
				}
			}
			labelSupport.RestoreStrategy(layoutGraph);
		}

		/// <summary>
		/// Measures the extent of each side, then stacks the labels along the segment around an
		/// origin frame in placement order. It then derives the group's size, its anchor on the
		/// segment and its ports. Finally it moves the labels from that frame to the final
		/// location, snapped to the grid when one exists.
		/// </summary>
		private static q5DH CreateLabelGroup(LayoutGraph graph, IList<EQJ> labels, CorridorSegment segment, EdgeLabelOrientationSupport labelSupport, double distance, double offsetFactor, RoutingGrid grid, bool reversed)
		{
			Direction sourceDirection = segment.GetDirection();
			IList<EQJ> firstSideLabels = new List<EQJ>(10);
			IList<EQJ> secondSideLabels = new List<EQJ>(10);
			IList<EQJ> centeredLabels = new List<EQJ>(10);
			double firstSideExtent = 0.0;
			double secondSideExtent = 0.0;
			double centeredExtent = 0.0;
			foreach (EQJ label in labels)
			{
				// For reversed edges, the direction given is passed through KPz.MO2 first.
				labelSupport.MemorizeLabel(graph, label, reversed ? KPz.MO2(sourceDirection) : sourceDirection);
				EdgeLabelPreferredPlacement placement = label.pQF;
				// The extent is the label's size across the segment plus its distance to the edge.
				double extent = GetCrossExtent(label, sourceDirection) + GetDistanceToEdge(label);
				if (placement.AllowsOnEdge())
				{
					centeredExtent = Math.Max(centeredExtent, extent);
				}
				else if (placement.AllowsLeftOfEdge() ^ reversed)
				{
					firstSideExtent = Math.Max(firstSideExtent, extent);
				}
				else
				{
					secondSideExtent = Math.Max(secondSideExtent, extent);
				}
			}
			// A centered label straddles the line, so each side needs at least half of its extent.
			// With a centered extent of 30 and a first side of 10, the first side becomes 15.
			if (centeredExtent > firstSideExtent * 2.0)
			{
				firstSideExtent = centeredExtent / 2.0;
			}
			if (centeredExtent > secondSideExtent * 2.0)
			{
				secondSideExtent = centeredExtent / 2.0;
			}
			// Placements are stacked in the order of travel, so a reversed edge starts with the
			// target placement.
			LabelAlongEdgePlacements[] placementOrder = reversed ? new LabelAlongEdgePlacements[4]
			{
				LabelAlongEdgePlacements.AtTarget,
				LabelAlongEdgePlacements.Anywhere,
				LabelAlongEdgePlacements.AtCenter,
				LabelAlongEdgePlacements.AtSource
			}
			: new LabelAlongEdgePlacements[4]
			{
				LabelAlongEdgePlacements.AtSource,
				LabelAlongEdgePlacements.AtCenter,
				LabelAlongEdgePlacements.Anywhere,
				LabelAlongEdgePlacements.AtTarget
			};
			double gap = 5.0;
			// Offsets along the segment are measured from the anchor at 0. They grow positive for
			// Down and Right and negative for Up and Left.
			double firstSideOffset = 0.0;
			double secondSideOffset = 0.0;
			// The offsets carry over from pass to pass, so each placement stacks after the
			// previous ones. A label whose normalized placement is none of the four values is
			// measured above but not positioned here.
			for (int j = 0; j < placementOrder.Length; j++)
			{
				LabelAlongEdgePlacements currentPlacement = placementOrder[j];
				firstSideLabels.Clear();
				secondSideLabels.Clear();
				centeredLabels.Clear();
				foreach (EQJ label in labels)
				{
					EdgeLabelPreferredPlacement placement = label.pQF;
					if (NormalizePlacement(placement) != currentPlacement)
					{
						continue;
					}
					if (placement.AllowsOnEdge())
					{
						centeredLabels.Add(label);
					}
					else if (placement.AllowsLeftOfEdge() ^ reversed)
					{
						firstSideLabels.Add(label);
					}
					else
					{
						secondSideLabels.Add(label);
					}
				}
				for (int k = 0; k < firstSideLabels.Count; k++)
				{
					EQJ label = firstSideLabels[k];
					// The first side lies to the left of the travel direction in y-down
					// coordinates. Going Down with a 20 x 10 label at distance 5, the label goes
					// to (5, 0) and the offset becomes 15.
					if (Direction.Down.Equals(sourceDirection))
					{
						label.mQv(GetDistanceToEdge(label), firstSideOffset);
						firstSideOffset += label.Height + gap;
					}
					else if (Direction.Up.Equals(sourceDirection))
					{
						// When moving the negative way, the size is subtracted before placing, so
						// the label's top-left lands before the previous label.
						firstSideOffset -= label.Height;
						label.mQv(-GetCrossExtent(label, sourceDirection) - GetDistanceToEdge(label), firstSideOffset);
						firstSideOffset -= gap;
					}
					else if (Direction.Right.Equals(sourceDirection))
					{
						label.mQv(firstSideOffset, -GetCrossExtent(label, sourceDirection) - GetDistanceToEdge(label));
						firstSideOffset += label.Width + gap;
					}
					else if (Direction.Left.Equals(sourceDirection))
					{
						firstSideOffset -= label.Width;
						label.mQv(firstSideOffset, GetDistanceToEdge(label));
						firstSideOffset -= gap;
					}
				}
				// The second side mirrors the first: each label is set on the opposite side of the
				// line, with the same stacking rule.
				for (int l = 0; l < secondSideLabels.Count; l++)
				{
					EQJ label = secondSideLabels[l];
					if (Direction.Down.Equals(sourceDirection))
					{
						label.mQv(-GetCrossExtent(label, sourceDirection) - GetDistanceToEdge(label), secondSideOffset);
						secondSideOffset += label.Height + gap;
					}
					else if (Direction.Up.Equals(sourceDirection))
					{
						secondSideOffset -= label.Height;
						label.mQv(GetDistanceToEdge(label), secondSideOffset);
						secondSideOffset -= gap;
					}
					else if (Direction.Right.Equals(sourceDirection))
					{
						label.mQv(secondSideOffset, GetDistanceToEdge(label));
						secondSideOffset += label.Width + gap;
					}
					else if (Direction.Left.Equals(sourceDirection))
					{
						secondSideOffset -= label.Width;
						label.mQv(secondSideOffset, -GetCrossExtent(label, sourceDirection) - GetDistanceToEdge(label));
						secondSideOffset -= gap;
					}
				}
				// A centered label starts past whichever side stack reaches further, then both
				// offsets are aligned to its far edge plus the gap.
				for (int m = 0; m < centeredLabels.Count; m++)
				{
					EQJ label = centeredLabels[m];
					if (Direction.Down.Equals(sourceDirection))
					{
						double start = Math.Max(firstSideOffset, secondSideOffset);
						// Shifting by half the cross extent centers the label on the line.
						label.mQv(-GetCrossExtent(label, sourceDirection) * 0.5, start);
						secondSideOffset = start + label.Height + gap;
						firstSideOffset = secondSideOffset;
					}
					else if (Direction.Up.Equals(sourceDirection))
					{
						double start = Math.Min(firstSideOffset, secondSideOffset);
						label.mQv(-GetCrossExtent(label, sourceDirection) * 0.5, start - label.Height);
						secondSideOffset = start - label.Height - gap;
						firstSideOffset = secondSideOffset;
					}
					else if (Direction.Right.Equals(sourceDirection))
					{
						double start = Math.Max(firstSideOffset, secondSideOffset);
						label.mQv(start, -GetCrossExtent(label, sourceDirection) * 0.5);
						secondSideOffset = start + label.Width + gap;
						firstSideOffset = secondSideOffset;
					}
					else if (Direction.Left.Equals(sourceDirection))
					{
						double start = Math.Min(firstSideOffset, secondSideOffset);
						label.mQv(start - label.Width, -GetCrossExtent(label, sourceDirection) * 0.5);
						secondSideOffset = start - label.Width - gap;
						firstSideOffset = secondSideOffset;
					}
				}
			}
			// The length includes the trailing gap. Two labels of heights 10 and 12 going Down
			// give 10 + 5 + 12 + 5 = 32.
			double length = Math.Max(Math.Abs(firstSideOffset), Math.Abs(secondSideOffset));
			double width = KPz.YOg(sourceDirection) ? length : (firstSideExtent + secondSideExtent);
			double height = KPz.YOg(sourceDirection) ? (firstSideExtent + secondSideExtent) : length;
			double halfWidth = width / 2.0;
			double halfHeight = height / 2.0;
			// Moves the anchor by offsetFactor times (1 + the extent along the segment). A 40-long
			// group at the source end gets 0 + 0.5 x 41 = 20.5.
			distance += offsetFactor * (1.0 + (KPz.YOg(sourceDirection) ? width : height));
			PointD anchor = segment.GetPointAt(distance);
			PointD entryOffset;
			PointD exitOffset;
			PointD relativeTopLeft;
			PointD location;
			// The port coordinate across the segment lies on the segment's line. Going Right with
			// sides 10 and 20, the height is 30, and portY = 10 - 15 = -5 from the center, which
			// is the anchor's y.
			if (KPz.YOg(sourceDirection))
			{
				if (Direction.Left.Equals(sourceDirection))
				{
					double portY = secondSideExtent - halfHeight;
					entryOffset = new PointD(halfWidth, portY);
					exitOffset = new PointD(-halfWidth, portY);
					relativeTopLeft = new PointD(-length, -secondSideExtent);
					location = anchor.CXw3(-halfWidth, -secondSideExtent);
				}
				else
				{
					double portY = firstSideExtent - halfHeight;
					entryOffset = new PointD(-halfWidth, portY);
					exitOffset = new PointD(halfWidth, portY);
					relativeTopLeft = new PointD(0.0, -firstSideExtent);
					location = anchor.CXw3(-halfWidth, -firstSideExtent);
				}
			}
			else if (Direction.Up.Equals(sourceDirection))
			{
				double portX = firstSideExtent - halfWidth;
				entryOffset = new PointD(portX, halfHeight);
				exitOffset = new PointD(portX, -halfHeight);
				relativeTopLeft = new PointD(-firstSideExtent, -length);
				location = anchor.CXw3(-firstSideExtent, -halfHeight);
			}
			else
			{
				double portX = secondSideExtent - halfWidth;
				entryOffset = new PointD(portX, -halfHeight);
				exitOffset = new PointD(portX, halfHeight);
				relativeTopLeft = new PointD(-secondSideExtent, 0.0);
				location = anchor.CXw3(-secondSideExtent, -halfHeight);
			}
			SizeD sizeD = new SizeD(width, height);
			// The group is created at its top-left in the stacking frame. E5DK then shifts every
			// label by the distance from there to the final location.
			q5DH labelGroup = new q5DH(relativeTopLeft, sizeD, labels, segment.GetDirection(), entryOffset, exitOffset);
			// Snaps the port coordinate (top plus half size plus entry offset) to the nearer grid
			// line, with ties going down. A coordinate of 47 between lines at 40 and 50 moves by
			// +3.
			if (grid != null)
			{
				double x = location.X;
				double y = location.Y;
				if (KPz.YOg(sourceDirection))
				{
					double portCoordinate = location.Y + height * 0.5 + entryOffset.Y;
					double lowerGridValue = CellOccupancy.SnapDown(portCoordinate, false, grid);
					double upperGridValue = CellOccupancy.SnapUp(portCoordinate, false, grid);
					if (Math.Abs(upperGridValue - portCoordinate) < Math.Abs(lowerGridValue - portCoordinate))
					{
						y += upperGridValue - portCoordinate;
					}
					else
					{
						y += lowerGridValue - portCoordinate;
					}
				}
				else
				{
					double portCoordinate = location.X + width * 0.5 + entryOffset.X;
					double lowerGridValue = CellOccupancy.SnapDown(portCoordinate, true, grid);
					double upperGridValue = CellOccupancy.SnapUp(portCoordinate, true, grid);
					if (Math.Abs(upperGridValue - portCoordinate) < Math.Abs(lowerGridValue - portCoordinate))
					{
						x += upperGridValue - portCoordinate;
					}
					else
					{
						x += lowerGridValue - portCoordinate;
					}
				}
				labelGroup.E5DK(new PointD(x, y));
			}
			else
			{
				labelGroup.E5DK(location);
			}
			return labelGroup;
		}

		/// <summary>
		/// Port placements fold into their end, and the full combination of flags becomes Anywhere;
		/// other values are returned unchanged.
		/// </summary>
		private static LabelAlongEdgePlacements NormalizePlacement(EdgeLabelPreferredPlacement placement)
		{
			LabelAlongEdgePlacements placementAlongEdge = placement.PlacementAlongEdge;
			switch (placementAlongEdge)
			{
			default:
				if (placementAlongEdge == (LabelAlongEdgePlacements.AtSource | LabelAlongEdgePlacements.AtTarget | LabelAlongEdgePlacements.AtCenter | LabelAlongEdgePlacements.AtSourcePort | LabelAlongEdgePlacements.AtTargetPort))
				{
					return LabelAlongEdgePlacements.Anywhere;
				}
				return placementAlongEdge;
			case LabelAlongEdgePlacements.AtSourcePort:
				return LabelAlongEdgePlacements.AtSource;
			case LabelAlongEdgePlacements.AtTargetPort:
				return LabelAlongEdgePlacements.AtTarget;
			}
		}

		/// <summary>
		/// Height when KPz.YOg holds for the direction, otherwise width.
		/// </summary>
		private static double GetCrossExtent(EQJ label, Direction direction)
		{
			if (KPz.YOg(direction))
			{
				return label.Height;
			}
			return label.Width;
		}

		/// <summary>
		/// Zero for labels that allow neither side; negative distances are clamped to 0.
		/// </summary>
		private static double GetDistanceToEdge(EQJ label)
		{
			EdgeLabelPreferredPlacement placement = label.pQF;
			if (!placement.AllowsLeftOfEdge() && !placement.AllowsRightOfEdge())
			{
				return 0.0;
			}
			return Math.Max(0.0, placement.DistanceToEdge);
		}

		/// <summary>
		/// Each label counts as the diagonal of a square of its longer side; a 20 x 10 label adds
		/// about 28.28.
		/// </summary>
		private static double SumDiagonals(EQJ[] labels)
		{
			double sum = 0.0;
			for (int i = 0; i < labels.Length; i++)
			{
				EQJ label = labels[i];
				sum += Math.Max(label.Width, label.Height) * Sqrt2;
			}
			return sum;
		}

		/// <summary>
		/// Same sum for a list of labels.
		/// </summary>
		private static double SumDiagonals(IList<EQJ> labels)
		{
			double sum = 0.0;
			foreach (EQJ label in labels)
			{
				sum += Math.Max(label.Width, label.Height) * Sqrt2;
			}
			return sum;
		}

		/// <summary>
		/// When the path is shorter than the summed diagonals times max(1.5, 4 - segmentCount),
		/// every label goes to the middle partition. With a sum of 40, one segment needs 120 and
		/// three or more segments need 60. Otherwise a label allowing the source end goes to index
		/// 0 before any target test.
		/// </summary>
		private static IList<EQJ>[] PartitionLabels(EQJ[] labels, double pathLength, int segmentCount, bool reversed)
		{
			IList<EQJ>[] partitions = new IList<EQJ>[3];
			for (int i = 0; i < partitions.Length; i++)
			{
				partitions[i] = new List<EQJ>();
			}
			bool tooShort = pathLength < SumDiagonals(labels) * Math.Max(1.5, 4 - segmentCount);
			for (int j = 0; j < labels.Length; j++)
			{
				EQJ label = labels[j];
				EdgeLabelPreferredPlacement placement = label.pQF;
				if (tooShort)
				{
					partitions[1].Add(label);
				}
				else if ((placement.AllowsSource() || placement.AllowsSourcePort()) && !reversed || (placement.AllowsTarget() || placement.AllowsTargetPort()) & reversed)
				{
					partitions[0].Add(label);
				}
				else if ((placement.AllowsTarget() || placement.AllowsTargetPort()) && !reversed || (placement.AllowsSource() || placement.AllowsSourcePort()) & reversed)
				{
					partitions[2].Add(label);
				}
				else
				{
					partitions[1].Add(label);
				}
			}
			// Each partition is stably sorted by its rank along the edge.
			LabelPlacementComparer comparer = new LabelPlacementComparer(reversed);
			for (int k = 0; k < partitions.Length; k++)
			{
				ListHelpers.StableSort(partitions[k], comparer);
			}
			return partitions;
		}

		/// <summary>
		/// Unions the request's ends, the group and the request's segments. It then widens the
		/// result by the group's width on both x sides and by its height on both y sides.
		/// </summary>
		private static RectD CalculateSearchBounds(PathSearchRequest request, IList<CorridorSegment> segments, RectD groupBounds)
		{
			RectD bounds = request.Source.Bounds;
			RectD bounds2 = request.Target.Bounds;
			RectD rectD = IWDt(bounds, bounds2);
			rectD = IWDt(rectD, groupBounds);
			foreach (CorridorSegment segment in segments)
			{
				rectD = IWDt(rectD, segment.GetBounds());
			}
			rectD = new RectD(rectD.X - groupBounds.Width, rectD.Y - groupBounds.Height, rectD.Width + 2.0 * groupBounds.Width, rectD.Height + 2.0 * groupBounds.Height);
			return rectD;
		}

		/// <summary>
		/// Smallest rectangle holding both; (0, 0, 10, 10) and (5, 20, 10, 5) give (0, 0, 15, 25).
		/// </summary>
		internal static RectD IWDt(RectD first, RectD second)
		{
			double minX = Math.Min(first.X, second.X);
			double maxX = Math.Max(first.X + first.Width, second.X + second.Width);
			double minY = Math.Min(first.Y, second.Y);
			double maxY = Math.Max(first.Y + first.Height, second.Y + second.Height);
			return new RectD(minX, minY, maxX - minX, maxY - minY);
		}

		/// <summary>
		/// A null result gives an empty list. The backward pass narrows each entrance interval to
		/// its overlap with the next entrance when both have the same direction and intersect; this
		/// changes the entrances of the result itself. The forward pass then builds segments for
		/// each consecutive pair.
		/// </summary>
		private static IList<CorridorSegment> CreateSegments(PathSearchResult result)
		{
			YList<CorridorSegment> segments = new YList<CorridorSegment>();
			if (result == null)
			{
				return segments;
			}
			ArrayList<CellEntrance> cellEntrances = result.GetEntrances();
			Direction? direction = null;
			OrthogonalInterval orthogonalInterval = null;
			for (int i = cellEntrances.Size() - 1; i >= 0; i--)
			{
				CellEntrance cellEntrance = cellEntrances.Get(i);
				Direction? enterDirection = cellEntrance.EnterDirection;
				OrthogonalInterval enterInterval = cellEntrance.EnterInterval;
				if (enterDirection.Equals(direction) && enterInterval != null && orthogonalInterval != null && enterInterval.Intersects(orthogonalInterval, 0.0))
				{
					OrthogonalInterval intersection = OrthogonalInterval.CalculateIntersection(orthogonalInterval, enterInterval);
					cellEntrance.EnterInterval = intersection;
				}
				direction = enterDirection;
				orthogonalInterval = cellEntrance.EnterInterval;
			}
			for (int j = 0; j < cellEntrances.Size(); j++)
			{
				CellEntrance current = cellEntrances.Get(j);
				// The last entrance has no successor, and entrances without an interval are
				// skipped.
				if (current.EnterInterval != null && j < cellEntrances.Size() - 1)
				{
					CellEntrance next = cellEntrances.Get(j + 1);
					AddSegments(current, next, segments);
				}
			}
			return segments;
		}

		/// <summary>
		/// Adds the run in the current direction, merged into the last segment when that one has
		/// the same direction. A sideways segment follows when the direction turns back or shifts
		/// without overlap. Unless the intervals keep overlapping, the run in the next direction is
		/// added too.
		/// </summary>
		private static void AddSegments(CellEntrance current, CellEntrance next, YList<CorridorSegment> segments)
		{
			OrthogonalInterval enterInterval = current.EnterInterval;
			OrthogonalInterval enterInterval2 = next.EnterInterval;
			Direction sourceDirection = current.EnterDirection.Value;
			Direction direction = next.EnterDirection.Value;
			// previous is the last segment unless segments.tRP is 0.
			CorridorSegment previous = segments.tRP != 0 ? segments.Last : null;
			if (previous != null && previous.GetDirection() != sourceDirection)
			{
				previous = null;
			}
			bool changesOrientation = enterInterval2.Vertical != enterInterval.Vertical;
			bool turnsBack = KPz.MO2(sourceDirection) == direction;
			bool continuesOverlapping = sourceDirection == direction && enterInterval.Intersects(enterInterval2, 0.0);
			bool continuesShifted = sourceDirection == direction && !enterInterval.Intersects(enterInterval2, 0.0);
			PartitionCell.CellSide side = PartitionCell.ToSide(KPz.lOd(sourceDirection));
			zaldaNia.Layout.Router.Interval range = current.Cell.GetSideInterval(side).Range;
			zaldaNia.Layout.Router.Interval range2 = enterInterval.Range;
			// On a change of orientation, the span runs from the current location across the next
			// interval's range; otherwise it is the cell side's range.
			zaldaNia.Layout.Router.Interval cornerInterval = changesOrientation ? zaldaNia.Layout.Router.Interval.CalculateUnion(enterInterval2.Range, enterInterval.Location) : range;
			double length = changesOrientation ? (cornerInterval.Size - enterInterval2.Size / 2.0) : continuesOverlapping ? cornerInterval.Size : (cornerInterval.Size / 2.0);
			RectD spanningRectangle = KPz.wO7(sourceDirection) ? zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(range2, cornerInterval) : zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(cornerInterval, range2);
			if (previous != null)
			{
				previous.Merge(spanningRectangle, length);
			}
			else
			{
				segments.Add(new CorridorSegment(sourceDirection, spanningRectangle, length));
			}
			// The sideways length is the distance between the two interval centers.
			if (turnsBack || continuesShifted)
			{
				range2 = range;
				cornerInterval = zaldaNia.Layout.Router.Interval.CalculateUnion(enterInterval.Range, enterInterval2.Range);
				length = Math.Abs(enterInterval.Range.Center - enterInterval2.Range.Center);
				Direction direction3 = EdgeCellInfo.GetSidewaysDirection(enterInterval, enterInterval2, sourceDirection);
				RectD value = KPz.wO7(direction3) ? zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(range2, cornerInterval) : zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(cornerInterval, range2);
				segments.Add(new CorridorSegment(direction3, value, length));
			}
			if (!continuesOverlapping)
			{
				cornerInterval = zaldaNia.Layout.Router.Interval.CalculateUnion(range2, enterInterval2.Location);
				length = cornerInterval.Size - range2.Size / 2.0;
				range2 = enterInterval2.Range;
				RectD value2 = KPz.wO7(direction) ? zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(range2, cornerInterval) : zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(cornerInterval, range2);
				segments.Add(new CorridorSegment(direction, value2, length));
			}
		}

		private static Node CreateObstacleNode(zaldaNia.Layout.Internal.EdgeRoutingData he_finder, RectD bounds)
		{
			return CreateObstacleNode(he_finder, bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		/// <summary>
		/// Adds a node through AddFakeNode, sized and placed as given; the caller must record it so
		/// it can be removed later.
		/// </summary>
		private static Node CreateObstacleNode(zaldaNia.Layout.Internal.EdgeRoutingData he_finder, double x, double y, double width, double height)
		{
			Node node = he_finder.AddFakeNode(PointD.Origin);
			node.Layout.SetSize(width, height);
			node.Layout.SetLocation(x, y);
			return node;
		}

		/// <summary>
		/// A stacked label group: its rectangle, its direction, the request and chain it belongs
		/// to, its placement area, and entry and exit offsets measured from its center. Moving it
		/// moves its labels with it.
		/// </summary>
		internal sealed class q5DH
		{
			private readonly IList<EQJ> labels;

			internal PathSearchRequest V5Df;

			internal oWPy o5D0;

			internal RectD c5DI;

			private PointD location;

			private readonly SizeD size;

			private readonly Direction direction;

			private readonly PointD entryOffset;

			private readonly PointD exitOffset;

			internal q5DH(PointD location, SizeD size, IList<EQJ> labels, Direction direction, PointD entryOffset, PointD exitOffset)
			{
				this.size = size;
				this.location = location;
				this.labels = labels;
				this.direction = direction;
				this.entryOffset = entryOffset;
				this.exitOffset = exitOffset;
			}

			public SizeD V5Db()
			{
				return this.size;
			}

			public PointD V5D9()
			{
				return this.location;
			}

			public Direction S5Dt()
			{
				return this.direction;
			}

			public PointD A5Dk()
			{
				return this.entryOffset;
			}

			public PointD D5DV()
			{
				return this.exitOffset;
			}

			/// <summary>
			/// Every label is moved by the same delta, which keeps the stack intact. Moving from
			/// (0, 0) to (10, -5) shifts each label by (10, -5).
			/// </summary>
			internal void E5DK(PointD newLocation)
			{
				double dx = newLocation.X - this.location.X;
				double dy = newLocation.Y - this.location.Y;
				foreach (EQJ label in this.labels)
				{
					PointD topLeft = label.DQa.Bounds.GetTopLeft();
					label.mQv(topLeft.X + dx, topLeft.Y + dy);
				}
				this.location = newLocation;
			}
		}

		/// <summary>
		/// A straight run of the route, described by its covering rectangle, its direction and a
		/// length along that direction.
		/// </summary>
		private sealed class CorridorSegment
		{
			private RectD bounds;

			internal double length;

			private readonly double startOffset;

			private readonly Direction direction;

			internal CorridorSegment(Direction direction, RectD bounds, double length)
			{
				this.direction = direction;
				this.bounds = bounds;
				this.length = length;
				// startOffset is the part of the extent along the direction that the length leaves
				// out: width 50 and length 40 give 10. Merge does not change it.
				this.startOffset = (KPz.YOg(direction) ? bounds.Width : bounds.Height) - length;
			}

			public Direction GetDirection()
			{
				return this.direction;
			}

			public RectD GetBounds()
			{
				return this.bounds;
			}

			public double GetLength()
			{
				return this.length;
			}

			public void Merge(RectD other, double additionalLength)
			{
				this.bounds = IWDt(this.bounds, other);
				this.length += additionalLength;
			}

			/// <summary>
			/// Measures from the entry end plus startOffset. Going Right at X = 0 with startOffset
			/// 10, distance 5 gives x = 15. Going Left, it counts back from the right edge.
			/// </summary>
			internal PointD GetPointAt(double distance)
			{
				if (KPz.YOg(this.GetDirection()))
				{
					double x = this.GetDirection() == Direction.Right ? this.bounds.X + this.startOffset + distance : this.bounds.X + this.bounds.Width - this.startOffset - distance;
					return new PointD(x, this.bounds.Y + this.bounds.Height / 2.0);
				}
				double y = this.GetDirection() == Direction.Down ? this.bounds.Y + this.startOffset + distance : this.bounds.Y + this.bounds.Height - this.startOffset - distance;
				return new PointD(this.bounds.X + this.bounds.Width / 2.0, y);
			}
		}

		/// <summary>
		/// Orders labels from the source end to the target end of the route.
		/// </summary>
		private sealed class LabelPlacementComparer : IComparer<EQJ>
		{
			private readonly bool reversed;

			internal LabelPlacementComparer(bool reversed)
			{
				this.reversed = reversed;
			}

			public int Compare(EQJ first, EQJ second)
			{
				int firstRank = this.GetRank(first.pQF);
				int secondRank = this.GetRank(second.pQF);
				return W3.IEnumerableExtensions.Compare(firstRank, secondRank);
			}

			/// <summary>
			/// The checks run in order, so a label allowing both source and target ranks as source.
			/// Ranks are 0 to 4, with 2 for labels matching none of the checks; reversal mirrors
			/// them.
			/// </summary>
			private int GetRank(EdgeLabelPreferredPlacement placement)
			{
				if (placement.AllowsSource())
				{
					return this.reversed ? 4 : 0;
				}
				if (placement.AllowsSourcePort())
				{
					return this.reversed ? 3 : 1;
				}
				if (placement.AllowsTargetPort())
				{
					return this.reversed ? 1 : 3;
				}
				if (placement.AllowsTarget())
				{
					return this.reversed ? 0 : 4;
				}
				return 2;
			}
		}
	}
}
