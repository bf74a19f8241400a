/*
 * Places graph nodes on a circle around a center point. The radius is either the largest current
 * node distance from the center or a fixed value. Sample points on a slightly larger circle are
 * each matched to the nearest node not yet taken, and these matches fix each node's order around
 * the circle. Unless fgDb is set, the matched nodes are then sorted by their sample position and
 * spread at equal angles. Nodes that no sample reached keep their place. Matched nodes are also
 * recorded in EgDG and in the optional marker map.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace OBNOTO
{
	internal sealed class CirclePlacer : ILayoutAlgorithm
	{
		private sealed class SortContext
		{
			public IMapper<Node, PointD?> Positions;

			public double CenterY;

			public double ReferenceX;

			/// <summary>
			/// Nodes at or above CenterY come first, ordered by increasing distance from the
			/// reference point on the left of the circle. Nodes below it follow, ordered by
			/// decreasing distance. Because every position here is a sample on the circle, this
			/// sweeps once around it.
			/// </summary>
			internal int Compare(Node first, Node second)
			{
				PointD firstPosition = Positions[first].Value;
				PointD secondPosition = Positions[second].Value;
				if (firstPosition.Y <= CenterY && secondPosition.Y > CenterY)
				{
					return -1;
				}
				if (firstPosition.Y > CenterY && secondPosition.Y <= CenterY)
				{
					return 1;
				}
				double firstDistance = PointD.Distance(firstPosition.X, firstPosition.Y, ReferenceX, CenterY);
				double secondDistance = PointD.Distance(secondPosition.X, secondPosition.Y, ReferenceX, CenterY);
				if (firstPosition.Y > CenterY && secondPosition.Y > CenterY)
				{
					if (firstDistance > secondDistance)
					{
						return -1;
					}
					return (firstDistance < secondDistance) ? 1 : 0;
				}
				if (firstDistance > secondDistance)
				{
					return 1;
				}
				if (firstDistance < secondDistance)
				{
					return -1;
				}
				return 0;
			}
		}

		private IMapper<Node, bool> markedNodes;

		private PointD center;

		internal bool fgDb;

		internal double fgD9;

		private double fixedRadius;

		private YList<Node> orderedNodes;

		internal double vgDq;

		internal bool LgDK = true;

		public PointD igDM()
		{
			return center;
		}

		public void bgD8(PointD value)
		{
			center = value;
		}

		internal bool IgDA()
		{
			return LgDK;
		}

		internal void XgDE(bool value)
		{
			LgDK = value;
		}

		public double GgDO()
		{
			return fgD9;
		}

		public void kgDr(double value)
		{
			fgD9 = value;
		}

		internal void VgD3(double value)
		{
			fixedRadius = value;
		}

		public YList<Node> EgDG()
		{
			return orderedNodes;
		}

		private void SetOrderedNodes(YList<Node> nodes)
		{
			orderedNodes = nodes;
		}

		private YList<PointD> CreateSamplePoints(LayoutGraph graph, double radius, double centerX, double centerY)
		{
			YList<PointD> points = new YList<PointD>();
			points.Add(PointOnCircle(centerX, centerY, radius, 0, 0));
			Node[] nodes = graph.Collect_All_Nodes();
			// The angles bisect further each round: 0, then π, then π/2 and 3π/2, then the odd
			// quarters, and so on. With 3 nodes the denominators 1, 2 and 4 give 1 + 1 + 2 + 4 = 8
			// points.
			for (int denominator = 1; denominator < 2 * nodes.Length; denominator <<= 1)
			{
				for (int numerator = 1; numerator < 2 * denominator; numerator += 2)
				{
					PointD point = PointOnCircle(centerX, centerY, radius, numerator, denominator);
					points.Add(point);
				}
			}
			return points;
		}

		private double CosineOfAngle(double originX, double originY, double firstX, double firstY, double secondX, double secondY)
		{
			double firstDx = firstX - originX;
			double firstDy = firstY - originY;
			double secondDx = secondX - originX;
			double secondDy = secondY - originY;
			double dotProduct = firstDx * secondDx + firstDy * secondDy;
			double lengthProduct = Math.Sqrt(firstDx * firstDx + firstDy * firstDy) * Math.Sqrt(secondDx * secondDx + secondDy * secondDy);
			return dotProduct / lengthProduct;
		}

		/// <summary>
		/// The score comes from mgDu, using the cosine of the angle at the sample point between the
		/// node and the center. A NaN score never beats bestDistance, and with no nodes the method
		/// returns null.
		/// </summary>
		private Node FindClosestNode(PointD point, Node[] nodes, double centerX, double centerY)
		{
			Node result = null;
			double bestDistance = double.MaxValue;
			for (int i = 0; i < nodes.Length; i++)
			{
				Node node = nodes[i];
				double nodeX = node.Layout.CenterX;
				double nodeY = node.Layout.CenterY;
				double cosine = CosineOfAngle(point.X, point.Y, nodeX, nodeY, centerX, centerY);
				double distance = mgDu(point.X, point.Y, nodeX, nodeY, cosine);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					result = node;
				}
			}
			return result;
		}

		/// <summary>
		/// The distance is inflated by (4 / (100 · cosine))^8. A cosine of 0.04 doubles it, 0.08
		/// adds about 0.4%, and 0.02 multiplies it by 257. A zero distance is returned before the
		/// cosine is used, since the cosine is then NaN.
		/// </summary>
		internal double mgDu(double x1, double y1, double x2, double y2, double cosine)
		{
			double distance = PointD.Distance(x1, y1, x2, y2);
			if (distance == 0.0)
			{
				return distance;
			}
			if (cosine == 0.0)
			{
				return 65537.0;
			}
			if (cosine == 1.0 || cosine == -1.0)
			{
				return distance;
			}
			return distance * (1.0 + Math.Pow(4.0 / (cosine * 100.0), 8.0));
		}

		private PointD PointOnCircle(double centerX, double centerY, double radius, int numerator, int denominator)
		{
			double angle = (numerator == 0) ? 0.0 : (3.1415926535897931 * numerator / denominator);
			double cos = Math.Cos(angle);
			double sin = Math.Sin(angle);
			return new PointD(centerX + cos * radius, centerY + sin * radius);
		}

		public double ogDS()
		{
			return vgDq;
		}

		public bool xgDw()
		{
			return fgDb;
		}

		public void pgDJ(bool value)
		{
			fgDb = value;
		}

		public void ApplyLayout([NotNull] LayoutGraph graph)
		{
			SortContext sortContext = new SortContext();
			double centerX = center.X;
			sortContext.CenterY = center.Y;
			// LgDK defaults to true, which measures the radius from the current layout. Otherwise
			// the value set by VgD3 is used.
			vgDq = ((!LgDK) ? fixedRadius : ComputeMaxDistance(graph, centerX, sortContext.CenterY));
			YList<PointD> samplePoints = CreateSamplePoints(graph, vgDq + fgD9, centerX, sortContext.CenterY);
			IMapper<Node, bool> assigned = graph.CreateNodeDataMap<bool>();
			sortContext.Positions = graph.CreateNodeDataMap<PointD?>();
			Node[] nodes = graph.Collect_All_Nodes();
			int assignedCount = 0;
			SetOrderedNodes(new YList<Node>());
			LayoutAbortController abortController = graph.Context.LayoutAbortController;
			foreach (PointD samplePoint in samplePoints)
			{
				abortController.Check();
				if (assignedCount > nodes.Length)
				{
					break;
				}
				Node node = FindClosestNode(samplePoint, nodes, centerX, sortContext.CenterY);
				// The assigned check makes each node take at most one sample point, namely the
				// first one whose closest node it is.
				if (node != null && !assigned[node])
				{
					sortContext.Positions[node] = samplePoint;
					EgDG().Add(node);
					if (markedNodes != null)
					{
						markedNodes[node] = true;
					}
					assignedCount++;
					assigned[node] = true;
				}
			}
			if (!fgDb && EgDG().Count > 0)
			{
				// Nodes are first moved to their sample points so that the start angle below is
				// read from the first sorted node's new position.
				foreach (Node graphNode in graph.Nodes)
				{
					PointD? position = sortContext.Positions[graphNode];
					if (position.HasValue)
					{
						graphNode.Layout.SetCenter(position.Value.X, position.Value.Y);
					}
				}
				// The reference is the point at angle π of the sampling circle, which Compare
				// measures distances from.
				sortContext.ReferenceX = centerX - (vgDq + fgD9);
				EgDG().Sort(sortContext.Compare);
				Node firstNode = EgDG().First;
				YList<Node> sortedNodes = EgDG();
				// Start angle comes from the first sorted node's position measured from the
				// center.
				double startAngle = Math.Atan2(firstNode.Layout.Y - sortContext.CenterY, firstNode.Layout.X - centerX);
				// Each sorted node gets an equal share of 360 degrees. For example, 4 nodes are 90
				// degrees apart.
				double angleStep = GeometryUtilities.ToRadians(360.0 / sortedNodes.Count);
				double angle = startAngle;
				foreach (Node sortedNode in sortedNodes)
				{
					// Final positions are on a circle of radius vgDq around the center; the fgD9
					// offset only widened the sampling circle.
					double x = centerX + Math.Cos(angle) * vgDq;
					double y = sortContext.CenterY + Math.Sin(angle) * vgDq;
					sortedNode.Layout.SetCenter(x, y);
					angle += angleStep;
				}
			}
			// The per-run maps are released here, whether or not nodes were moved.
			graph.DisposeDataMap(sortContext.Positions);
			graph.DisposeDataMap(assigned);
		}

		/// <summary>
		/// Returns 0 for a graph without nodes.
		/// </summary>
		private double ComputeMaxDistance(LayoutGraph graph, double centerX, double centerY)
		{
			double maxDistance = 0.0;
			foreach (Node node in graph.Nodes)
			{
				PointD nodeCenter = node.Layout.Center;
				double distance = nodeCenter.DistanceTo(centerX, centerY);
				maxDistance = Math.Max(maxDistance, distance);
			}
			return maxDistance;
		}

		public void cgDv(IMapper<Node, bool> marker)
		{
			markedNodes = marker;
		}

		public CirclePlacer()
		{
			center = default(PointD);
		}
	}
}
