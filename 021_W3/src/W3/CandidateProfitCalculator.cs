/*
 * Computes a profit between 0 and 1 for each label candidate, as a weighted sum of criteria from
 * the owning label's cost profile. The constructor gives unsolved labels a profile, numbers every
 * candidate in one dense index and sizes one array per criterion. It then precomputes distance and
 * placement scores for edge-label candidates. The Add methods add overlap amounts into those
 * arrays by candidate index, and GetProfit reads the totals at the moment it is called, so
 * overlaps should be added first; only candidates passed to the constructor can be looked up.
 */
using System;
using System.Collections.Generic;
namespace W3 
{
	internal sealed class CandidateProfitCalculator 
	{
		/// <summary>
		/// Per-edge arrays read at indices 0 to 3 by GetPreferredDistance; the mapper may be null,
		/// and then the fallback distance is used.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double[]> preferredDistances;
		/// <summary>
		/// Slot of each candidate in every per-candidate array below, filled by IndexCandidates;
		/// looking up a candidate not given to the constructor throws.
		/// </summary>
		private readonly System.Collections.Generic.IDictionary<zaldaNia.Layout.Labeling.LabelCandidate, int> candidateIndices;
		/// <summary>
		/// Label each candidate was listed under; GetProfit uses it to count sibling candidates.
		/// </summary>
		private readonly System.Collections.Generic.IDictionary<zaldaNia.Layout.Labeling.LabelCandidate, LabelVariable> candidateOwners;
		/// <summary>
		/// The overlap arrays hold raw areas or lengths summed by the Add methods; GetProfit treats
		/// a total of 1 or more as full overlap.
		/// </summary>
		private readonly double[] nodeOverlaps;
		private readonly double[] nodeHaloOverlaps;
		private readonly double[] edgeOverlaps;
		private readonly double[] labelOverlaps;
		private readonly double[] lineOverlaps;
		private readonly double[] obstacleOverlaps;
		private readonly double[] preferredAreaOverlaps;
		/// <summary>
		/// Largest width times height over all candidates, so the largest candidate gets a
		/// LabelProportion share of exactly 1.
		/// </summary>
		private readonly double maxCandidateArea;
		/// <summary>
		/// Distance and placement scores lie in [0, 1]; candidates of solved labels get 1, and
		/// non-edge labels get 0.
		/// </summary>
		private readonly double[] distanceScores;
		private readonly double[] placementScores;
		/// <summary>
		/// IndexCandidates must run after the dictionaries exist and before the arrays are sized,
		/// and ComputeScores needs both the indices and the arrays.
		/// </summary>
		public CandidateProfitCalculator(LabelVariable[] labels, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double[]> distances) 
		{
			InitializeWeights(labels);
			preferredDistances = distances;
			candidateIndices = new Myk<zaldaNia.Layout.Labeling.LabelCandidate, int>();
			candidateOwners = new Myk<zaldaNia.Layout.Labeling.LabelCandidate, LabelVariable>();
			maxCandidateArea = GetMaxCandidateArea(labels);
			int count = IndexCandidates(labels);
			nodeOverlaps = new double[ count];
			nodeHaloOverlaps = new double[ count];
			edgeOverlaps = new double[ count];
			labelOverlaps = new double[ count];
			distanceScores = new double[ count];
			lineOverlaps = new double[ count];
			obstacleOverlaps = new double[ count];
			preferredAreaOverlaps = new double[ count];
			placementScores = new double[ count];
			ComputeScores(labels, graph);
		}
		
		/// <summary>
		/// Adds all twelve weights; GetProfit divides by this so that a candidate scoring full
		/// marks on every criterion comes out near 1.
		/// </summary>
		internal static double SumOfWeights(zaldaNia.Layout.Internal.LabelingCostProfile weights) 
		{
			return weights.NodeOverlap + weights.Reserved + weights.EdgeOverlap + weights.LabelOverlap + weights.LabelProportion + weights.DirectionViolation + weights.PreferredPlacement + weights.LabelGravity + weights.CustomPreference + weights.LayoutGridViolation + weights.ShapeCover + weights.SemanticViolation;
		}
		
		/// <summary>
		/// Examples: 1.3 gives 1, -0.2 gives 0, 0.4 stays 0.4.
		/// </summary>
		internal static double Clamp01(double value) 
		{
			if (value > 1) 
			{
				return 1;
			}
			if (value <= 0) 
			{
				return 0;
			}
			
			return value;
		}
		
		/// <summary>
		/// Overlap criteria add weight times (1 - overlap), so a larger overlap lowers the profit.
		/// The preferred-area criterion adds its overlap directly, so a larger overlap raises it.
		/// </summary>
		public double GetProfit(zaldaNia.Layout.Labeling.LabelCandidate candidate) 
		{
			zaldaNia.Layout.Internal.LabelingCostProfile weights = candidate.GetOwner().HgZI();
			double total = SumOfWeights(weights);
			// A profile whose weights sum to zero returns 0 here, before the division below.
			if (total == 0) 
			{
				return 0;
			}
			double profit = candidate.Weight * weights.CustomPreference;
			int index = candidateIndices[candidate];
			profit += placementScores[index] * weights.PreferredPlacement;
			profit += distanceScores[index] * weights.LabelGravity;
			// Raw overlaps go straight into 1 - x. For example, an edge overlap length of 0.25
			// keeps 0.75 of the EdgeOverlap weight, and any overlap of 1 or more keeps nothing.
			profit += Clamp01(1 - edgeOverlaps[index]) * weights.EdgeOverlap;
			profit += Clamp01(1 - nodeOverlaps[index]) * weights.NodeOverlap;
			profit += Clamp01(1 - nodeHaloOverlaps[index]) * weights.Reserved;
			profit += Clamp01(1 - labelOverlaps[index]) * weights.LabelOverlap;
			profit += Clamp01(1 - lineOverlaps[index]) * weights.LayoutGridViolation;
			profit += Clamp01(1 - obstacleOverlaps[index]) * weights.ShapeCover;
			profit += Clamp01(preferredAreaOverlaps[index]) * weights.SemanticViolation;
			LabelVariable owner = candidateOwners[candidate];
			// Spreads the DirectionViolation weight across the owner's candidates; a label with 4
			// candidates gives each a share of 0.25.
			double share = 1d / owner.GetCandidates().Count;
			profit += share * weights.DirectionViolation;
			// Relative size: a 10 by 20 candidate with a largest area of 400 gets 0.5.
			share = candidate.Layout.Height * candidate.Layout.Width / maxCandidateArea;
			profit += share * weights.LabelProportion;
			// Normalizes by the weight total: a profit of 3 with a total of 6 returns 0.5, and
			// anything above the total is capped at 1.
			if (!(profit > total)) 
			{
				return profit / total;
			}
			
			return 1;
		}
		
		/// <summary>
		/// Runs first in the constructor; solved labels are not touched here.
		/// </summary>
		private static void InitializeWeights(LabelVariable[] labels) 
		{
			foreach (LabelVariable label in labels) 
			{
				if (!label.IsSolved()) 
				{
					// Labels that are not fixed and have no weight set yet get weights derived
					// from their costs.
					label.MgZZ(zaldaNia.Layout.Internal.LabelingCostProfile.Create(label.GetCosts()));
				}
			}
		}
		
		/// <summary>
		/// Only edge-label candidates with Yg0R() true are scored. The score is the smallest
		/// distance from any candidate corner to any segment of the edge path, compared with the
		/// preferred DistanceToEdge. It falls off linearly over 100 units: a nearest distance of 30
		/// against a preference of 10 gives a deviation of 20, so the score is 0.8.
		/// </summary>
		private double ComputeDistanceScore(LabelVariable label, zaldaNia.Layout.Labeling.LabelCandidate candidate) 
		{
			if (!candidate.Yg0R()) 
			{
				return 0;
			}
			EdgeLabelVariable edgeLabel = label as EdgeLabelVariable;
			if (edgeLabel is null) 
			{
				return 0;
			}
			zaldaNia.Geometry.PointD[] corners = RectangleOps.GetCorners(candidate.Layout);
			double minDistance = System.Double.MaxValue;
			foreach (zaldaNia.Geometry.LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edgeLabel.Edge))) 
			{
				for (int i = 0; i < corners.Length; i++) 
				{
					double distance = RectangleGeometry.GetDistance(segment, corners[i]);
					if (distance < minDistance) 
					{
						minDistance = distance;
					}
				}
			}
			// A negative DistanceToEdge is treated as 0. If the path yields no segments,
			// minDistance stays at MaxValue and the score becomes 0.
			double preferred = System.Math.Max(0, edgeLabel.PreferredPlacement.DistanceToEdge);
			double deviation = System.Math.Abs(minDistance - preferred);
			if (deviation > 100) 
			{
				return 0;
			}
			return 1 - deviation / 100;
		}
		
		/// <summary>
		/// Values are read as index 0 for source, 1 for source port, 2 for target and 3 for target
		/// port. A missing mapper or entry returns the cap of 800. The result is the larger of the
		/// end distance and the center distance, capped at 800.
		/// </summary>
		internal static double GetPreferredDistance(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.EdgeLabelPreferredPlacement placement, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double[]> distances) 
		{
			double[] values = distances?[edge];
			if (values is null) 
			{
				return 800;
			}
			double endDistance = 0;
			// && binds tighter than ||, so this branch covers source allowed without source port,
			// or target allowed without target port. For example, with values[0] 50 and values[2]
			// 120 and both ends allowed, the end distance is 120.
			if (placement.AllowsSource() && !placement.AllowsSourcePort() || placement.AllowsTarget() && !placement.AllowsTargetPort()) 
			{
				if (placement.AllowsSource() && placement.AllowsTarget()) 
				{
					endDistance = System.Math.Max(values[0], values[2]);
				}
				else if (placement.AllowsSource()) 
				{
					endDistance = values[0];
				}
				else 
				{
					endDistance = values[2];
				}
			}
			else if (placement.AllowsSourcePort() || placement.AllowsTargetPort()) 
			{
				if (placement.AllowsSourcePort() && placement.AllowsTargetPort()) 
				{
					endDistance = System.Math.Max(values[1], values[3]);
				}
				else if (placement.AllowsSourcePort()) 
				{
					endDistance = values[1];
				}
				else 
				{
					endDistance = values[3];
				}
			}
			double centerDistance = 0;
			if (placement.AllowsCenter()) 
			{
				// When the center is allowed, the center distance is at least 100; og0F returning
				// 500 gives 150.
				centerDistance = System.Math.Max(CandidateLabelingBase.og0F(graph, edge) * 0.3, 100);
			}
			return System.Math.Min(System.Math.Max(endDistance, centerDistance), 800);
		}
		
		/// <summary>
		/// hasAlongPreference is true when not all of source port, center and target port are
		/// allowed but at least one of the five positions is. hasSidePreference follows the same
		/// rule for left, right and on-edge.
		/// </summary>
		private double ComputePlacementScore(zaldaNia.Layout.Graph.LayoutGraph graph, LabelVariable label, zaldaNia.Layout.Labeling.LabelCandidate candidate) 
		{
			if (!candidate.Yg0R()) 
			{
				return 0;
			}
			EdgeLabelVariable edgeLabel = label as EdgeLabelVariable;
			if (edgeLabel is null) 
			{
				return 0;
			}
			zaldaNia.Layout.EdgeLabelPreferredPlacement placement = edgeLabel.PreferredPlacement;
			zaldaNia.Layout.Graph.Edge edge = edgeLabel.Edge;
			bool hasAlongPreference = (!placement.AllowsSourcePort() || !placement.AllowsCenter() || !placement.AllowsTargetPort()) && (placement.AllowsSourcePort() || placement.AllowsCenter() || placement.AllowsTargetPort() || placement.AllowsSource() || placement.AllowsTarget());
			bool hasSidePreference = (!placement.AllowsLeftOfEdge() || !placement.AllowsRightOfEdge() || !placement.AllowsOnEdge()) && (placement.AllowsLeftOfEdge() || placement.AllowsRightOfEdge() || placement.AllowsOnEdge());
			if (hasAlongPreference & hasSidePreference) 
			{
				double alongScore = ComputeAlongEdgeScore(graph, edge, candidate, placement);
				double sideScore = ComputeSideScore(edge, candidate, placement);
				// The side score counts twice: an along score of 0.4 and a side score of 1 give
				// (0.4 + 2) / 3 = 0.8.
				return (alongScore + 2 * sideScore) / 3;
			}
			else if (hasAlongPreference) 
			{
				return ComputeAlongEdgeScore(graph, edge, candidate, placement);
			}
			else if (hasSidePreference) 
			{
				return ComputeSideScore(edge, candidate, placement);
			}
			// Without any restricting preference every candidate gets full marks.
			return 1;
		}
		
		/// <summary>
		/// Starts from a factor of 1 and multiplies in distance / preferred for each allowed anchor
		/// that is nearer than the preferred distance, then returns 1 - factor, so nearer
		/// candidates score higher. With a preferred distance of 100 and the source at 40, the
		/// factor is 0.4 and the score 0.6. Anchors farther away leave the factor unchanged, so a
		/// candidate far from every anchor scores 0.
		/// </summary>
		private double ComputeAlongEdgeScore(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Layout.EdgeLabelPreferredPlacement placement) 
		{
			double factor = 1;
			double preferredDistance = GetPreferredDistance(graph, edge, placement, preferredDistances);
			zaldaNia.Geometry.IOrientedRectangle layout = candidate.Layout;
			if (placement.AllowsSource()) 
			{
				zaldaNia.Geometry.PointD[] bends = zaldaNia.Layout.Graph.LayoutGraphHelper.GetBendsAsPointArray(edge);
				// With bends, the first bend stands for the source end instead of the port
				// location; the target check below uses the last bend the same way.
				zaldaNia.Geometry.PointD sourcePoint = bends.Length > 0 ? bends[0] : edge.SourcePortLocation;
				double sourceDistance = RectangleOps.DistanceToPoint(layout, sourcePoint);
				// Within 5 units of an end point, or 10 units of a node's margin bounds below, the
				// method returns 1 at once and skips the remaining anchors.
				if (System.Math.Abs(sourceDistance) <= 5) 
				{
					return 1;
				}
				if (sourceDistance < preferredDistance) 
				{
					factor *= sourceDistance / preferredDistance;
				}
			}
			if (placement.AllowsTarget()) 
			{
				zaldaNia.Geometry.PointD[] bends = zaldaNia.Layout.Graph.LayoutGraphHelper.GetBendsAsPointArray(edge);
				zaldaNia.Geometry.PointD targetPoint = bends.Length > 0 ? bends[bends.Length - 1] : edge.TargetPortLocation;
				double targetDistance = RectangleOps.DistanceToPoint(layout, targetPoint);
				if (System.Math.Abs(targetDistance) <= 5) 
				{
					return 1;
				}
				if (targetDistance < preferredDistance) 
				{
					factor *= targetDistance / preferredDistance;
				}
			}
			if (placement.AllowsSourcePort()) 
			{
				double sourceNodeDistance = RectangleOps.DistanceToOriented(NodeMarginSupport.GetBoundsWithMargins(graph, edge.Source), layout);
				if (sourceNodeDistance <= 10) 
				{
					return 1;
				}
				if (sourceNodeDistance < preferredDistance) 
				{
					factor *= sourceNodeDistance / preferredDistance;
				}
			}
			if (placement.AllowsTargetPort()) 
			{
				double targetNodeDistance = RectangleOps.DistanceToOriented(NodeMarginSupport.GetBoundsWithMargins(graph, edge.Target), layout);
				if (targetNodeDistance <= 10) 
				{
					return 1;
				}
				if (targetNodeDistance < preferredDistance) 
				{
					factor *= targetNodeDistance / preferredDistance;
				}
			}
			if (placement.AllowsCenter()) 
			{
				// Picks the middle segment by floor of half the count; 3 segments give index 1.
				// The center check has no early return.
				int middleIndex = (int)System.Math.Floor(edge.SegmentCount * 0.5);
				EdgePathSegment middleSegment = edge.Segments[middleIndex];
				zaldaNia.Geometry.PointD center = zaldaNia.Geometry.PointD.MidPoint(middleSegment.WXyI().Location, middleSegment.iXy6().Location);
				double centerDistance = RectangleOps.DistanceToPoint(layout, center);
				if (centerDistance < preferredDistance) 
				{
					factor *= centerDistance / preferredDistance;
				}
			}
			return 1 - factor;
		}
		
		/// <summary>
		/// For a bent edge, each segment the candidate is near, overlaps in projection and lies on
		/// the preferred side of contributes a score: 1 if parallel, otherwise 0.5. The best score
		/// over all segments is returned, and 0 if none qualifies. A single-segment edge only needs
		/// the side test.
		/// </summary>
		private double ComputeSideScore(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Layout.EdgeLabelPreferredPlacement placement) 
		{
			if (edge.SegmentCount > 1) 
			{
				double score = 0;
				// A DistanceToEdge of 5 allows distances below 6.02; a negative one falls back to
				// a fixed 40.
				double maxDistance = placement.DistanceToEdge < 0 ? 40 : placement.DistanceToEdge + 1.02d;
				foreach (zaldaNia.Geometry.LineSegment segment in GraphPathHelpers.GetPathSegments(edge)) 
				{
					if (RectangleOps.DistanceToSegment(candidate.Layout, segment) < maxDistance && OverlapsInProjection(candidate.BoundingBox, segment) && IsOnPreferredSide(candidate, placement, segment)) 
					{
						if (IsParallel(segment, candidate)) 
						{
							score = System.Math.Max(score, 1);
						}
						else 
						{
							score = System.Math.Max(score, 0.5d);
						}
					}
				}
				return score;
			}
			if (!IsOnPreferredSide(candidate, placement, GraphPathHelpers.GetFirstSegment(edge))) 
			{
				return 0;
			}
			return 1;
		}
		
		/// <summary>
		/// Compares the y ranges and the x ranges of the box and the segment bounds. Touching
		/// counts only when the box starts before the segment. A nearly vertical segment (width
		/// under 0.51) needs only vertical overlap, a nearly horizontal one only horizontal
		/// overlap, and any other needs either.
		/// </summary>
		private static bool OverlapsInProjection(zaldaNia.Geometry.RectD box, zaldaNia.Geometry.LineSegment segment) 
		{
			zaldaNia.Geometry.RectD bounds = segment.Bounds;
			bool overlapsVertically = box.Y < bounds.Y ? box.Y + box.Height >= bounds.Y : bounds.Y + bounds.Height > box.Y;
			bool overlapsHorizontally = box.X < bounds.X ? box.X + box.Width >= bounds.X : bounds.X + bounds.Width > box.X;
			if (bounds.Width < 0.51d) 
			{
				return overlapsVertically;
			}
			if (bounds.Height < 0.51d) 
			{
				return overlapsHorizontally;
			}
			return overlapsVertically | overlapsHorizontally;
		}
		
		private static bool IsParallel(zaldaNia.Geometry.LineSegment segment, zaldaNia.Layout.Labeling.LabelCandidate candidate) 
		{
			zaldaNia.Geometry.IOrientedRectangle layout = candidate.Layout;
			// An up vector of (0, -1) returns true without looking at the segment.
			if (layout.UpX == 0 && layout.UpY == -1) 
			{
				return true;
			}
			// (-UpY, UpX) is perpendicular to the up vector; angles within 0.51 degrees of 0, 180
			// or 360 count as parallel.
			double angle = zaldaNia.Geometry.GeometryUtilities.ToDegrees(MutableVector2D.AngleBetween(segment.GetPointVector(), new MutableVector2D(-layout.UpY, layout.UpX)));
			return angle < 0.51d || System.Math.Abs(angle - 180) < 0.51d || System.Math.Abs(angle - 360) < 0.51d;
		}
		
		private static bool IsOnPreferredSide(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Layout.EdgeLabelPreferredPlacement placement, zaldaNia.Geometry.LineSegment segment) 
		{
			zaldaNia.Geometry.IOrientedRectangle w = candidate.Layout;
			zaldaNia.Geometry.PointD center = zaldaNia.Geometry.OrientedRectangleExtensions.GetCenter(w);
			bool leftward = segment.DeltaX < 0;
			bool rightward = segment.DeltaX > 0;
			// A DeltaY within 0.51 of zero makes the segment horizontal, and then only the sign of
			// DeltaX sets the flow direction.
			bool upward = segment.DeltaY < -0.51d;
			bool downward = segment.DeltaY > 0.51d;
			bool horizontal = !upward && !downward;
			bool relativeToFlow = placement.IsRelativeToEdgeFlow();
			bool leftInNorth = placement.IsAbsoluteWithLeftAbove();
			bool rightInNorth = placement.IsAbsoluteWithRightAbove();
			bool leftOfEdge = placement.AllowsLeftOfEdge();
			bool rightOfEdge = placement.AllowsRightOfEdge();
			bool onEdge = placement.AllowsOnEdge();
			// A candidate touching the segment within the -1.02 tolerance counts as on the edge,
			// and its score depends only on AllowsOnEdge.
			if (RectangleOps.IntersectsSegment(w, segment, -1.02d)) 
			{
				return onEdge;
			}
			if (horizontal) 
			{
				double lineY = segment.FirstEndPoint.Y;
				double centerY = center.Y;
				// Each nested test rejects one accepting case, and reaching the inner return means
				// all earlier ones failed. Above the line (centerY < lineY) is accepted for left
				// with left above, right with right above, or flow-relative left-rightward and right-leftward;
				// below takes the mirror cases.
				if (!(leftOfEdge & leftInNorth) || !(centerY < lineY)) 
				{
					if (!(leftOfEdge & rightInNorth) || !(centerY > lineY)) 
					{
						if (!(leftOfEdge & relativeToFlow & rightward) || !(centerY < lineY)) 
						{
							if (!(leftOfEdge & relativeToFlow & leftward) || !(centerY > lineY)) 
							{
								if (!(rightOfEdge & leftInNorth) || !(centerY > lineY)) 
								{
									if (!(rightOfEdge & rightInNorth) || !(centerY < lineY)) 
									{
										if (!(rightOfEdge & relativeToFlow & rightward) || !(centerY > lineY)) 
										{
											return rightOfEdge & relativeToFlow & leftward && centerY < lineY;
										}
									}
								}
							}
						}
					}
				}
				return true;
			}
			// Both cases order the points so the line runs toward smaller Y. The sign from
			// OrientationOf then depends only on which side the center lies, not on how the
			// segment is directed.
			var start = upward ? segment.FirstEndPoint : segment.SecondEndPoint;
			var end = upward ? segment.SecondEndPoint : segment.FirstEndPoint;
			// On the positive side, left is accepted for both absolute modes and for upward flow,
			// and right for downward flow; the other side takes the mirror set.
			if (OrientationOf(start.X, start.Y, end.X, end.Y, center.X, center.Y) > 0) 
			{
				if (leftInNorth & leftOfEdge || rightInNorth & leftOfEdge || relativeToFlow & upward & leftOfEdge || relativeToFlow & downward & rightOfEdge) 
				{
					return true;
				}
			}
			else if (leftInNorth & rightOfEdge || rightInNorth & rightOfEdge || relativeToFlow & upward & rightOfEdge || relativeToFlow & downward & leftOfEdge) 
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Moves start to the origin and uses the cross product's sign for the side. Collinear
		/// points use dot products: before start gives -1, between start and end or at either end
		/// gives 0, beyond end gives 1. With start (0,0) and end (10,0): (5,0) gives 0, (15,0)
		/// gives 1, (-5,0) gives -1, and (0,5) gives the cross product -50, so -1.
		/// </summary>
		internal static int OrientationOf(double startX, double startY, double endX, double endY, double pointX, double pointY) 
		{
			endX -= startX;
			endY -= startY;
			pointX -= startX;
			pointY -= startY;
			double result = pointX * endY - pointY * endX;
			if (result == 0) 
			{
				result = pointX * endX + pointY * endY;
				if (result > 0) 
				{
					pointX -= endX;
					pointY -= endY;
					result = pointX * endX + pointY * endY;
					if (result < 0) 
					{
						result = 0;
					}
				}
			}
			if (result < 0) 
			{
				return -1;
			}
			if (result > 0) 
			{
				return 1;
			}
			return 0;
		}
		
		/// <summary>
		/// Candidates of solved labels get 1 for both scores, so those weights count in full in
		/// GetProfit.
		/// </summary>
		private void ComputeScores(LabelVariable[] labels, zaldaNia.Layout.Graph.LayoutGraph graph) 
		{
			for (int i = 0; i < labels.Length; i++) 
			{
				LabelVariable label = labels[i];
				bool isFixed = label.IsSolved();
				foreach (var candidate in label.GetCandidates()) 
				{
					int index = candidateIndices[candidate];
					if (isFixed) 
					{
						distanceScores[index] = 1;
						placementScores[index] = 1;
					}
					else 
					{
						distanceScores[index] = ComputeDistanceScore(label, candidate);
						placementScores[index] = ComputePlacementScore(graph, label, candidate);
					}
				}
			}
		}
		
		/// <summary>
		/// Numbers candidates consecutively in label order, then candidate order. A candidate
		/// listed twice keeps the index and owner of its last listing, while count still grows,
		/// leaving an unused slot.
		/// </summary>
		private int IndexCandidates(LabelVariable[] labels) 
		{
			int count = 0;
			for (int i = 0; i < labels.Length; i++) 
			{
				LabelVariable label = labels[i];
				foreach (var candidate in label.GetCandidates()) 
				{
					candidateIndices[candidate] = count++;
					candidateOwners[candidate] = label;
				}
			}
			return count;
		}
		
		/// <summary>
		/// Adds the area shared by the candidate and the node bounds; calling it twice for one node
		/// adds the area twice.
		/// </summary>
		internal void AddNodeOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Layout.Graph.Node node, zaldaNia.Geometry.RectD nodeBounds) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetOverlapArea(candidate.Layout, nodeBounds);
			nodeOverlaps[index] += overlap;
		}
		
		/// <summary>
		/// The area is measured between the given labelLayout and bounds, but it is booked against
		/// the candidate's slot.
		/// </summary>
		internal void AddLabelOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Geometry.OrientedRectangle labelLayout, zaldaNia.Geometry.RectD bounds) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetOverlapArea(labelLayout, bounds);
			labelOverlaps[index] += overlap;
		}
		
		/// <summary>
		/// Books only the halo area outside the node: a halo overlap of 30 with a node overlap of
		/// 12 adds 18.
		/// </summary>
		internal void AddNodeHaloOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Layout.Graph.Node node, zaldaNia.Geometry.RectD nodeBounds, zaldaNia.Geometry.RectD haloBounds) 
		{
			int index = candidateIndices[candidate];
			zaldaNia.Geometry.IOrientedRectangle layout = candidate.Layout;
			double nodeOverlap = LabelOverlapMeasures.GetOverlapArea(layout, nodeBounds);
			double haloOverlap = LabelOverlapMeasures.GetOverlapArea(layout, haloBounds);
			nodeHaloOverlaps[index] += haloOverlap - nodeOverlap;
		}
		
		/// <summary>
		/// Adds the length of the line that lies inside the candidate.
		/// </summary>
		internal void AddLineOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Geometry.LineSegment line) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetLengthInside(candidate.Layout, line);
			lineOverlaps[index] += overlap;
		}
		
		internal void AddObstacleOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Geometry.RectD bounds) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetOverlapArea(candidate.Layout, bounds);
			obstacleOverlaps[index] += overlap;
		}
		
		internal void AddPreferredAreaOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Geometry.RectD bounds) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetOverlapArea(candidate.Layout, bounds);
			preferredAreaOverlaps[index] += overlap;
		}
		
		/// <summary>
		/// Adds the segment length inside the candidate, halved when the owner is an Edge equal to
		/// this edge and the edge still has a graph; an overlap of 8 then adds 4.
		/// </summary>
		internal void AddEdgeOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, object owner, zaldaNia.Layout.Graph.Edge edge, zaldaNia.Geometry.LineSegment segment) 
		{
			int index = candidateIndices[candidate];
			double overlap = LabelOverlapMeasures.GetLengthInside(candidate.Layout, segment);
			if (edge.Graph != null && owner is zaldaNia.Layout.Graph.Edge && edge.Equals(owner)) 
			{
				overlap /= 2d;
			}
			edgeOverlaps[index] += overlap;
		}
		
		/// <summary>
		/// Candidates with Yg0R() true take the full length, those with Yg0M() a third (9 adds
		/// 2.97), and others nothing.
		/// </summary>
		internal void AddLabelSegmentOverlap(zaldaNia.Layout.Labeling.LabelCandidate candidate, zaldaNia.Geometry.OrientedRectangle labelLayout, zaldaNia.Geometry.LineSegment segment) 
		{
			double overlap = LabelOverlapMeasures.GetLengthInside(labelLayout, segment);
			int index = candidateIndices[candidate];
			if (candidate.Yg0R()) 
			{
				labelOverlaps[index] += overlap;
			}
			else if (candidate.Yg0M()) 
			{
				labelOverlaps[index] += overlap * 0.33d;
			}
		}
		
		/// <summary>
		/// The overlap amount only decides whether a fixed 0.1 is added to both candidates; ten
		/// such pairs bring a candidate to 1, which already cancels its label-overlap weight.
		/// </summary>
		internal void AddCandidateOverlap(zaldaNia.Layout.Labeling.LabelCandidate first, zaldaNia.Layout.Labeling.LabelCandidate second, double overlap) 
		{
			if (overlap > 0.5d) 
			{
				labelOverlaps[candidateIndices[first]] += 0.1d;
				labelOverlaps[candidateIndices[second]] += 0.1d;
			}
		}
		
		/// <summary>
		/// Labels whose tRP is 0 are skipped; the result is 0 when no candidate exists.
		/// </summary>
		private double GetMaxCandidateArea(LabelVariable[] labels) 
		{
			double maxArea = 0;
			for (int i = 0; i < labels.Length; i++) 
			{
				zaldaNia.Utils.YList<zaldaNia.Layout.Labeling.LabelCandidate> candidates = labels[i].GetCandidates();
				if (candidates.tRP != 0) 
				{
					foreach (var candidate in candidates) 
					{
						double area = candidate.Layout.Height * candidate.Layout.Width;
						if (area > maxArea) 
						{
							maxArea = area;
						}
					}
				}
			}
			return maxArea;
		}
	}
}
