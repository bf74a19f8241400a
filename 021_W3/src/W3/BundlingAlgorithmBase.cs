/*
 * Provides shared machinery for edge-bundling layouts. Each node gets a NodeInfo in nodeInfos, and
 * its parent links form chains that GetPath and GetPathBetween walk through GetNext;
 * FindCommonAncestor compares two such chains. Subclasses implement ApplyLayout and
 * GetControlPoints, and RouteBundledEdges turns each edge's control points into a sampled,
 * simplified curve with CreateCurvePoints and stores its inner points as bends. ApplyBezierFitting
 * then runs curve fitting only on edges whose bundle descriptor requests it. The fields graph,
 * nodeInfos and edgeBundling are dereferenced without checks, so a subclass must assign them
 * before calling the instance methods.
 */
using System;
using System.Collections.Generic;
using Sh = W3.vq;
using vu = W3.Vd;
using MDz = W3.pcs;
using SSU = W3.ksa;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/**
	 * Base class for algorithms that bundle the edges of a given graph.
	 */
	internal abstract class BundlingAlgorithmBase : ILayoutAlgorithm
	{
		internal static readonly ValueDataKey<EdgeBundling> BundlingDataKey = LayoutDataKeys.CircularBundleEdgeBundlingDataKey;
		/// <summary>
		/// Read directly by GetNodeInfo; a missing entry yields null, which IsRoot reports as not a
		/// root.
		/// </summary>
		protected IMapper<Node, BundlingAlgorithmBase.NodeInfo> nodeInfos;
		
		protected LayoutGraph graph;
		
		/// <summary>
		/// Supplies the BundlingStrength used when routing and the DefaultBundleDescriptor copied
		/// for edges without their own descriptor.
		/// </summary>
		protected EdgeBundling edgeBundling;

		/// <summary>
		/// Per-node record whose level is fixed at construction; level 0 marks a root for IsRoot.
		/// GetNext follows firstParent for direction 0, secondParent for direction 1 and parent for
		/// any other direction. twin is consulted only by FindCommonAncestor in direction 0.
		/// </summary>
		internal sealed class NodeInfo
		{
			private readonly int level;
			private int index;
			private Node original;
			private Node twin;
			private Node child;
			private Node firstParent;
			private Node secondParent;
			private Node parent;
			private Node dummy;

			public NodeInfo(int level)
			{
				this.level = level;
			}

			internal Node GetTwin()
			{
				return twin;
			}

			internal void SetTwin(Node node)
			{
				twin = node;
			}

			internal void SetChild(Node node)
			{
				child = node;
			}

			internal Node GetChild()
			{
				return child;
			}

			internal Node GetParent()
			{
				return parent;
			}

			internal void SetParent(Node node)
			{
				parent = node;
			}

			internal Node GetSecondParent()
			{
				return secondParent;
			}

			internal void SetSecondParent(Node node)
			{
				secondParent = node;
			}

			internal Node GetFirstParent()
			{
				return firstParent;
			}

			internal void SetFirstParent(Node node)
			{
				firstParent = node;
			}

			internal Node GetDummy()
			{
				return dummy;
			}

			internal void SetDummy(Node node)
			{
				dummy = node;
			}

			internal Node GetOriginal()
			{
				return original;
			}

			internal void SetOriginal(Node node)
			{
				original = node;
			}

			internal int GetIndex()
			{
				return index;
			}

			internal void SetIndex(int value)
			{
				index = value;
			}

			internal int GetLevel()
			{
				return level;
			}
		}

		public abstract void ApplyLayout(LayoutGraph graph);

		/**
		 * Determines whether the edge's source node is a root node.
		 */
		protected bool IsSourceRoot(Edge edge)
		{
			return IsRoot(edge.Source);
		}

		/**
		 * Determines whether a node is a root node.
		 */
		protected bool IsRoot(Node node)
		{
			// A node without info counts as non-root rather than throwing.
			return GetNodeInfo(node) != null && GetNodeInfo(node).GetLevel() == 0;
		}

		/**
		 * Finds a common ancestor of two given nodes.
		 */
		protected Node FindCommonAncestor(Node first, Node second, sbyte direction)
		{
			Node ancestor = null;
			YList<Node> firstPath, secondPath;
			// Direction 0 walks the first node along first parents and the second node along
			// second parents; any other direction walks both along the plain parent link.
			if (direction == 0)
			{
				firstPath = GetPath(first, 0);
				secondPath = GetPath(second, 1);
			}
			else
			{
				firstPath = GetPath(first, 2);
				secondPath = GetPath(second, 2);
			}
			var secondPathNodes = new System.Collections.Generic.HashSet<Node>(secondPath);
			// A one-element path means the node has no next link, so that node itself is returned
			// without looking at the other path.
			if (firstPath.Count == 1)
			{
				ancestor = first;
			}
			else
			{
				if (secondPath.Count == 1)
				{
					ancestor = second;
				}
				else
				{
					// The earliest node on the first path, the one nearest to first, that also
					// lies on the second path wins; in direction 0 a match of its twin also
					// counts. If nothing matches, null is returned.
					foreach (var node in firstPath)
					{
						if (direction == 0)
						{
							if (secondPathNodes.Contains(GetNodeInfo(node).GetTwin()) || secondPathNodes.Contains(node))
							{
								ancestor = node;
								break;
							}
						}
						else
						{
							if (secondPathNodes.Contains(node))
							{
								ancestor = node;
								break;
							}
						}
					}
				}
			}
			return ancestor;
		}

		/**
		 * Initializes the node infos of all nodes with level 1.
		 */
		protected void InitializeNodeInfos()
		{
			// Every node gets a fresh level-1 info, replacing any earlier one, so no node is a
			// root until a subclass installs level-0 infos with SetNodeInfo.
			foreach (var node in graph.Nodes)
			{
				var info = new BundlingAlgorithmBase.NodeInfo(1);
				nodeInfos[node] = info;
			}
		}

		/**
		 * Returns a list of all nodes 'lying' in the given direction. 
		 */
		protected YList<Node> GetPath(Node start, sbyte direction)
		{
			var path = new YList<Node>();
			path.Add(start);
			// The walk stops only when GetNext returns null, so the links of the chosen direction
			// must end.
			for (var node = GetNext(start, direction); node != null; node = GetNext(node, direction))
			{
			    path.Add(node);
			}
			return path;
		}

		/**
		 * Returns a list of all the nodes between the two given nodes in a given
		 * direction.
		 * Both nodes are parts of the list.
		 */
		protected YList<Node> GetPathBetween(Node start, Node end, sbyte direction)
		{
			var path = new YList<Node>();
			var done = false;
			var node = start;
			// end must be reachable from start along the chosen links; otherwise GetNext
			// eventually yields null and the Equals call on it throws.
			while (!done)
			{
				path.Add(node);
				if (!node.Equals(end))
				{
					node = GetNext(node, direction);
				}
				else
				{
					done = true;
				}
			}
			return path;
		}

		protected BundlingAlgorithmBase.NodeInfo GetNodeInfo(Node node)
		{
			return nodeInfos[node];
		}

		protected void SetNodeInfo(Node node, BundlingAlgorithmBase.NodeInfo info)
		{
			nodeInfos[node] = info;
		}

		protected void ApplyBezierFitting(LayoutGraph graph, ILinkedItemEnumerable<Edge> edges, double maximumError)
		{
			// Edges are selected through a boolean mapper that is bound to RouteEdgesDataKey only
			// inside the using block, and the stage runs only when at least one edge is selected.
			var stage = new CurveFittingStage(null);
			stage.MaximumError = maximumError;
			var selection = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
			var hasBezierEdges = false;
			foreach (var edge in edges)
			{
				if (GetBundleDescriptor(graph, edge).BezierFitting)
				{
					selection[edge] = true;
					hasBezierEdges = true;
				}
			}
			if (hasBezierEdges)
			{
				using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, selection))
				{
					stage.ApplyLayout(graph);
				}
			}
		}

		protected void RouteBundledEdges(LayoutGraph graph, YList<Edge> edges)
		{
			// Skips a null list and one whose tRP is zero.
			if (edges != null && edges.tRP != 0)
			{
				foreach (var edge in edges)
				{
					var descriptor = GetBundleDescriptor(graph, edge);
					var controlPoints = GetControlPoints(edge, edgeBundling.BundlingStrength, descriptor.ConsiderDirection);
					// Old bends are removed first, so the new curve replaces the route instead of
					// extending it.
					edge.ClearBends();
					var points = CreateCurvePoints(controlPoints);
					// The first and last curve points are skipped; only inner points become bends,
					// each appended after the previous one.
					for (var i = 1; i < points.Count - 1; i++)
					{
						var point = points[i];
						edge.AddBend(point.X, point.Y, null, RelativePosition.After);
					}
				}
			}
		}
		
		private Node GetNext(Node node, sbyte direction)
		{
			var info = GetNodeInfo(node);
			if (direction == 0)
			{
				return info.GetFirstParent();
			}
			else
			{
				if (direction == 1)
				{
					return info.GetSecondParent();
				}
				else
				{
					return info.GetParent();
				}
			}
		}

		/// <summary>
		/// The returned points feed CreateCurvePoints, so fewer than three control points leave the
		/// edge with no bends.
		/// </summary>
		protected abstract PointD[] GetControlPoints(Edge edge, double bundlingStrength, bool considerDirection);

		/// <summary>
		/// Evaluates a uniform cubic B-spline segment in matrix form as [t³ t² t 1] · basis ·
		/// coordinates / 6. At t = 0 the weights are [1,4,1,0], giving (P0+4P1+P2)/6; at t = 1 they
		/// are [0,1,4,1], giving (P1+4P2+P3)/6.
		/// </summary>
		private static PointD EvaluateBSpline(PointD[] points, double t)
		{
			var parameters = new double[][] { new[] { Math.Pow(t, 3), Math.Pow(t, 2), t, 1 } };
			var basis = new double[][] { new double[] { -1, 3, -3, 1 }, new double[] { 3, -6, 3, 0 }, new double[] { -3, 0, 3, 0 }, new double[] { 1, 4, 1, 0 } };
			basis = Multiply(parameters, basis);
			var xs = new double[][] { new[] { points[0].X }, new[] { points[1].X }, new[] { points[2].X }, new[] { points[3].X } };
			var ys = new double[][] { new[] { points[0].Y }, new[] { points[1].Y }, new[] { points[2].Y }, new[] { points[3].Y } };
			var x = Multiply(basis, xs)[0][0] / 6;
			var y = Multiply(basis, ys)[0][0] / 6;
			return new PointD(x, y);
		}
		
		/// <summary>
		/// At t = 0 this returns P0, at t = 1 it returns P2, and at t = 0.5 it returns
		/// (P0+2P1+P2)/4.
		/// </summary>
		private static PointD EvaluateQuadraticBezier(PointD[] points, double t)
		{
			var x = (1 - t) * (1 - t) * points[0].X + 2 * (1 - t) * t * points[1].X + t * t * points[2].X;
			var y = (1 - t) * (1 - t) * points[0].Y + 2 * (1 - t) * t * points[1].Y + t * t * points[2].Y;
			return new PointD(x, y);
		}
		
		/// <summary>
		/// Plain matrix product; the column count of left must equal the row count of right, which
		/// is not checked.
		/// </summary>
		private static double[][] Multiply(double[][] left, double[][] right)
		{
			var result = ArrayOps.NewJaggedArray<double>(left.Length, right[0].Length);
			for (var row = 0; row < left.Length; row++)
			{
				for (var column = 0; column < right[0].Length; column++)
				{
					result[row][column] = 0;
					for (var k = 0; k < left[0].Length; k++)
					{
						result[row][column] = result[row][column] + left[row][k] * right[k][column];
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Ramer–Douglas–Peucker simplification of points[start..end]. If the interior point
		/// farthest from the start–end segment lies beyond tolerance, both halves are simplified
		/// recursively and joined. The head's last point is dropped because it repeats the tail's
		/// first point. Otherwise only the two endpoints remain; for end = start + 1 the loop never
		/// runs and both points are kept.
		/// </summary>
		private static List<PointD> Simplify(List<PointD> points, int start, int end, float tolerance)
		{
			float maxDistance = 0;
			var splitIndex = start;
			var result = new List<PointD>();
			for (var i = splitIndex + 1; i < end; i++)
			{
				var point = points[i];
				var first = points[start];
				var last = points[end];
				var distance = (float)point.DistanceToSegment(first, last);
				if (distance > maxDistance)
				{
					splitIndex = i;
					maxDistance = distance;
				}
			}
			if (maxDistance > tolerance)
			{
				var head = Simplify(points, start, splitIndex, tolerance);
				var tail = Simplify(points, splitIndex, end, tolerance);
				CollectionOps.AddAll<PointD>(result, head);
				CollectionOps.RemoveLast<PointD>(result);
				CollectionOps.AddAll<PointD>(result, tail);
			}
			else
			{
				result.Add(points[start]);
				result.Add(points[end]);
			}
			return result;
		}
		
		/// <summary>
		/// With no descriptor for the edge, each call builds a new copy of the default descriptor.
		/// </summary>
		private EdgeBundleDescriptor GetBundleDescriptor(LayoutGraph graph, Edge edge)
		{
			var descriptors = graph.Context.GetItemData<EdgeBundleDescriptor>(EdgeBundling.EdgeBundleDescriptorDataKey);
			if ((descriptors != null ? descriptors[edge] : null) != null)
			{
				return descriptors[edge];
			}
			else
			{
				return new EdgeBundleDescriptor(edgeBundling.DefaultBundleDescriptor);
			}
		}

		/// <summary>
		/// Fewer than three control points yield an empty list. Three points are sampled as a
		/// quadratic Bézier in steps of 0.01. Four or more are sampled as a cubic B-spline whose
		/// ends are clamped.
		/// </summary>
		internal static List<PointD> CreateCurvePoints(PointD[] controlPoints)
		{
			var result = new List<PointD>();
			PointD point;
			var count = controlPoints.Length;
			if (controlPoints.Length < 3)
			{
				return result;
			}
			if (count == 3)
			{
				point = EvaluateQuadraticBezier(controlPoints, 0);
				result.Add(point);
				for (double t = 0.01; t <= 1; t += 0.01)
				{
					point = EvaluateQuadraticBezier(controlPoints, t);
					result.Add(point);
				}
			}
			else
			{
				// The window starts as three copies of the first control point, so the first
				// segment begins exactly there: (P0+4P0+P0)/6 = P0.
				var window = new PointD[4];
				for (var k = 0; k < window.Length - 1; k++)
				{
					window[k] = controlPoints[0];
				}
				var previous = window[0];
				var current = default(PointD?);
				// The loop runs two steps past the last index, repeating the last control point.
				// The final window is then (Pn-2, Pn-1, Pn-1, Pn-1), whose t = 1 value is exactly
				// Pn-1.
				for (var l = 1; l < controlPoints.Length + 2; l++)
				{
					if (l < count)
					{
						window[3] = controlPoints[l];
					}
					else
					{
						window[3] = controlPoints[count - 1];
					}
					// Each segment contributes its start point plus ten samples at t = 0.1 to 1.0;
					// the end of one segment becomes the start of the next.
					result.Add(previous);
					for (double step = 1; step <= 10; step = step + 1)
					{
						current = EvaluateBSpline(window, step / 10);
						result.Add((PointD)current);
					}
					previous = (PointD)current;
					window[0] = window[1];
					window[1] = window[2];
					window[2] = window[3];
				}
			}
			// The dense sample list goes through ThinPoints with 5, then Simplify with tolerance 1
			// over the whole range.
			result = LayoutGeometry.ThinPoints(result, 5);
			return Simplify(result, 0, result.Count - 1, 1);
		}

		/// <summary>
		/// Blends each interior point with its evenly spaced position on the chord between the
		/// endpoints. Strength 1 keeps the points and 0 puts them on the chord. Example: (0,0),
		/// (5,10), (10,0) with strength 0.5 maps the middle point to 0.5·(5,10) + 0.5·(5,0) =
		/// (5,5).
		/// </summary>
		internal static PointD[] Straighten(List<PointD> points, double strength)
		{
			var result = new PointD[points.Count];
			var last = points.Count - 1;
			result[0] = points[0];
			result[last] = points[last];
			var remainder = 1 - strength;
			var dx = result[last].X - result[0].X;
			var dy = result[last].Y - result[0].Y;
			for (var i = 1; i < last; i++)
			{
				var point = points[i];
				var ratio = (double)i / last;
				var x = strength * point.X + remainder * (result[0].X + ratio * dx);
				var y = strength * point.Y + remainder * (result[0].Y + ratio * dy);
				result[i] = new PointD(x, y);
			}
			return result;
		}

		internal static MutableVector2D GetBisector(MutableVector2D first, MutableVector2D second, double angle)
		{
			MutableVector2D start;
			double between;
			// If AngleBetween in this order exceeds π, the vectors are swapped, so the rotation
			// starts from the vector that gives the angle of at most π. The extra angle is given
			// in degrees and added after halving.
			if (MutableVector2D.AngleBetween(first, second) <= Math.PI)
			{
				between = MutableVector2D.AngleBetween(first, second);
				start = first;
			}
			else
			{
				between = MutableVector2D.AngleBetween(second, first);
				start = second;
			}
			var bisector = start.Rotated(between / 2 + GeometryUtilities.ToRadians(angle));
			bisector.Normalize();
			return bisector;
		}

		/// <summary>
		/// Reads centers starting at the cursor's current node and advances it. Fewer than two
		/// nodes give null and two give their midpoint. Otherwise the result is the intersection of
		/// the perpendicular bisectors of p1p2 and p2p3, that is the center of the circle through
		/// the first three centers.
		/// </summary>
		internal static PointD? GetCircleCenter(ICursor<Node> nodes)
		{
			if (nodes.Count < 2)
			{
				return default;
			}
			if (nodes.Count == 2)
			{				
				var first = nodes.Current.Layout.Center;
				nodes.Next();
				var second = nodes.Current.Layout.Center;
				return PointD.MidPoint(first, second);
			}
			else
			{
				var p1 = nodes.Current.Layout.Center;
				nodes.Next();
				var p2 = nodes.Current.Layout.Center;
				nodes.Next();
				var p3 = nodes.Current.Layout.Center;
				var firstNormal = MutableVector2D.UnitNormal(new MutableVector2D(p1, p2));
				var secondMid = PointD.MidPoint(p2, p3);
				var secondNormal = MutableVector2D.UnitNormal(new MutableVector2D(p2, p3));
				return RectangleOps.LineIntersection(PointD.MidPoint(p1, p2), firstNormal, secondMid, secondNormal);
			}
		}

		/// <summary>
		/// The reference vector is rotated by its angle to the vector toward the other node,
		/// normalized and scaled, so the result lies length units from this node's center.
		/// </summary>
		internal static PointD GetBorderPoint(Node node, Node other, double width, double height, double length)
		{
			var center = node.Layout.Center;
			var otherCenter = other.Layout.Center;
			var radius = Math.Min(width, height) / 2;
			var reference = new MutableVector2D(new PointD(center.X + radius, center.Y), center);
			var toOther = new MutableVector2D(otherCenter, center);
			var angle = MutableVector2D.AngleBetween(reference, toOther);
			var direction = reference.Rotated(angle);
			direction.Normalize();
			direction.Scale(length);
			return new PointD(center.X + direction.GetX(), center.Y + direction.GetY());
		}
	}
}
