/*
 * Derives orthogonal edge shapes from the angles of an existing drawing, and supplies helper types
 * for the orthogonal layout around it. AngleOrthogonalizer measures each edge's angle from its
 * port locations and groups consecutive out-edges of each node into NodeAngle records, each with a
 * quarter-turn value and a cost. It hands these records and uniform edge costs to a
 * StairBundleShapeFlowSolver, then tries four start directions and keeps the one that deviates
 * least from the measured angles. DegreeSixNodeReducer repeatedly flips one edge at six-edge
 * crossing nodes, re-embedding the node and reversing the shapes behind that edge. BinaryHeap is a
 * 1-based min-heap that stores each entry's slot inside the entry. OrthogonalLayoutCore connects a
 * constraint network builder to a SegmentGraphCompactor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal class AngleOrthogonalizer : IOrthogonalizer, k2hL
	{
		/// <summary>
		/// Never assigned, so it stays false; PNic passes it to the solver's v2Us.
		/// </summary>
		private static readonly bool defaultFlag;

		protected LayoutGraph graph;

		protected OrthogonalRepresentation representation;

		/// <summary>
		/// Edges mapped to true are left out of angle measurement and rotation scoring; the
		/// constructor maps every edge to false.
		/// </summary>
		protected IMapper<Edge, bool> ignoredEdges;

		private int result;

		private int angleCost = 10;

		private long maximumDuration = 9223372036854775807L;

		/// <summary>
		/// With the defaults 5 and 2, PNic gives every edge the cost 2*(5+2)=14.
		/// </summary>
		private int primaryCost = 5;

		private int secondaryCost = 2;

		public AngleOrthogonalizer()
		{
			ignoredEdges = Mappers.FromConstant<Edge, bool>(false);
		}

		[SpecialName]
		public long GetMaximumDuration()
		{
			return maximumDuration;
		}

		[SpecialName]
		public void RNi6(long a)
		{
			maximumDuration = a;
		}

		/// <summary>
		/// Must run before PNic, which reads both graph and representation set here.
		/// </summary>
		[SpecialName]
		public void eNiT(OrthogonalRepresentation a)
		{
			representation = a;
			graph = a.GetGraph();
		}

		/// <summary>
		/// Holds the solver's dNi9 value copied at the end of PNic; it is 0 before the first run.
		/// </summary>
		[SpecialName]
		public int dNi9()
		{
			return result;
		}

		[SpecialName]
		public void SetIgnoredEdges(IMapper<Edge, bool> a)
		{
			ignoredEdges = a;
		}

		[SpecialName]
		public int GetAngleCost()
		{
			return angleCost;
		}

		[SpecialName]
		public void SetAngleCost(int a)
		{
			angleCost = a;
		}

		[SpecialName]
		public int GetPrimaryCost()
		{
			return primaryCost;
		}

		[SpecialName]
		public void SetPrimaryCost(int a)
		{
			primaryCost = a;
		}

		[SpecialName]
		public int GetSecondaryCost()
		{
			return secondaryCost;
		}

		[SpecialName]
		public void SetSecondaryCost(int a)
		{
			secondaryCost = a;
		}

		/// <summary>
		/// Order matters: angles are measured first, the solver fills one shape string per edge,
		/// ChooseBestRotation turns those strings into real shapes, and only then are 180-degree
		/// bends removed. The temporary maps are disposed afterwards.
		/// </summary>
		public void PNic()
		{
			LayoutGraph layoutGraph = graph;
			IMapper<Node, YList<NodeAngle>> mapper = graph.CreateNodeDataMap<YList<NodeAngle>>();
			IMapper<Edge, double> mapper2 = graph.CreateEdgeDataMap<double>();
			ComputeAngles(layoutGraph, mapper2, ignoredEdges, mapper);
			IMapper<Edge, bool> mapper3 = graph.CreateEdgeDataMap<bool>();
			MarkBoundaryEdges(mapper3);
			// Every edge gets the same cost, e.g. 2*(5+2)=14 with the default primary and
			// secondary costs.
			int num = 2 * (GetPrimaryCost() + GetSecondaryCost());
			IMapper<Edge, int> mapper4 = layoutGraph.CreateEdgeDataMap<int>();
			foreach (Edge item in layoutGraph.Edges)
			{
				mapper4[item] = num;
			}
			StairBundleShapeFlowSolver orthogonalizer = new StairBundleShapeFlowSolver();
			orthogonalizer.eNiT(representation);
			orthogonalizer.N2UI(mapper);
			orthogonalizer.RNi6(GetMaximumDuration());
			orthogonalizer.C2Up(mapper3);
			orthogonalizer.v2Uf(mapper4);
			orthogonalizer.v2Us(defaultFlag);
			// Filled by the solver's PNic with one shape string per edge; ChooseBestRotation reads
			// it through AssignShapes.
			IMapper<Edge, string> mapper5 = graph.CreateEdgeDataMap<string>();
			orthogonalizer.E2Uh(mapper5);
			orthogonalizer.PNic();
			// Must run after the solver has filled mapper5 and before mapper2, which holds the
			// measured angles, is disposed.
			ChooseBestRotation(mapper5, mapper2);
			representation.Remove180DegreeBends(null);
			graph.DisposeDataMap(mapper5);
			graph.DisposeDataMap(mapper2);
			graph.DisposeDataMap(mapper);
			graph.DisposeDataMap(mapper3);
			result = orthogonalizer.dNi9();
			layoutGraph.DisposeDataMap(mapper4);
		}

		/// <summary>
		/// Fills the flag map given to the solver through C2Up; edges that are never set keep the
		/// map's default value.
		/// </summary>
		private void MarkBoundaryEdges(IMapper<Edge, bool> a)
		{
			foreach (Node node in graph.Nodes)
			{
				if (!representation.IsBend(node))
				{
					continue;
				}
				// Marks the counterpart returned by GetReverseEdge of each out-edge of a IsBend node whose
				// target is neither IsOriginal nor IsBend.
				foreach (Edge outEdge in node.OutEdges)
				{
					if (!IsSpecialNode(outEdge.Target))
					{
						a[representation.GetReverseEdge(outEdge)] = true;
					}
				}
			}
		}

		/// <summary>
		/// For each of the four directions it rebuilds all shapes from the solver strings, anchored
		/// at the first edge. It then sums, over the edges that are not ignored on either side, the
		/// shorter angular gap between each edge's first-segment direction and its measured angle.
		/// The strict less-than keeps the earlier direction on ties. The winner is applied again at
		/// the end, because the loop leaves the last tried direction in place.
		/// </summary>
		private void ChooseBestRotation(IMapper<Edge, string> a, IMapper<Edge, double> b)
		{
			OrthogonalDirection bestDirection = null;
			double num = double.MaxValue;
			Edge first = graph.Edges.First;
			for (int i = 0; i < 4; i++)
			{
				OrthogonalDirection direction = OrthogonalDirection.FromIndex(i);
				representation.AssignShapes(a, first, direction);
				double num2 = 0.0;
				foreach (Edge edge in graph.Edges)
				{
					if (ignoredEdges[edge] || ignoredEdges[representation.GetReverseEdge(edge)])
					{
						continue;
					}
					// The direction index from M2qc times pi/2 gives radians, e.g. index 1 gives
					// about 1.571.
					double num3 = representation.GetFirstDirection(edge).TurnClockwise(2).M2qc() * 3.1415926535897931 / 2.0;
					double num4 = b[edge];
					if (!double.IsNaN(num4))
					{
						double num5 = Vector2D.AddAngles(num3, -num4);
						// Gaps above pi are replaced by 2*pi minus the gap, e.g. 3pi/2 becomes
						// pi/2, so each edge adds at most pi.
						if (num5 > System.Math.PI)
						{
							num5 = 6.2831853071795862 - num5;
						}
						num2 += num5;
					}
				}
				if (num2 < num)
				{
					num = num2;
					bestDirection = direction;
				}
			}
			representation.AssignShapes(a, first, bestDirection);
		}

		/// <summary>
		/// True for nodes that are original or bends; MarkBoundaryEdges looks for targets that are
		/// neither.
		/// </summary>
		private bool IsSpecialNode(Node a)
		{
			if (!representation.IsOriginal(a))
			{
				return representation.IsBend(a);
			}
			return true;
		}

		/// <summary>
		/// The first pass stores, for each non-ignored edge, the angle between (0,1) and a vector
		/// built from the target and source port locations, both in b and in a local array indexed
		/// by edge index. The second pass walks each node's out-edges in stored order and opens a
		/// new NodeAngle each time a non-ignored edge follows the previous non-ignored one.
		/// </summary>
		private void ComputeAngles(LayoutGraph a, IMapper<Edge, double> b, IMapper<Edge, bool> c, IMapper<Node, YList<NodeAngle>> d)
		{
			// Entries for ignored edges stay 0 but are never read, because array2[0] and array2[1]
			// are only compared when both are non-ignored.
			double[] array = new double[a.Edges.Count];
			MutableVector2D defaultOffset = new MutableVector2D(0.0, 1.0);
			foreach (Edge edge in a.Edges)
			{
				if (!c[edge])
				{
					MutableVector2D edgeVector = new MutableVector2D(edge.TargetPortLocation, edge.SourcePortLocation);
					double num = MutableVector2D.AngleBetween(defaultOffset, edgeVector);
					array[edge.Index] = num;
					b[edge] = num;
				}
			}
			foreach (Node node in a.Nodes)
			{
				YList<NodeAngle> yList = new YList<NodeAngle>();
				int num2 = 0;
				foreach (Edge outEdge in node.OutEdges)
				{
					if (!c[outEdge])
					{
						num2++;
					}
				}
				// Nodes with fewer than two non-ignored out-edges get an empty list.
				if (num2 >= 2)
				{
					int p;
					ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
					// Moves past ignored edges to the first usable edge; the count check above
					// guarantees that one exists.
					while (c[cursor.Current])
					{
						cursor.Next();
					}
					NodeAngle nodeAngle = new NodeAngle();
					nodeAngle.AddEdge(cursor.Current);
					Edge[] array2 = new Edge[2];
					array2[0] = cursor.Current;
					cursor.Next();
					int num3 = 0;
					// Takes OutDegree steps, starting one edge after the first usable edge.
					while (num3 < node.OutDegree)
					{
						array2[1] = cursor.Current;
						// Every visited edge joins the current record, including ignored ones, so
						// ignored edges become inner edges between two usable ones (see
						// GetInnerEdgeCount).
						nodeAngle.AddEdge(array2[1]);
						if (!c[array2[1]])
						{
							double num4 = Vector2D.AddAngles(array[array2[1].Index], -array[array2[0].Index]);
							// A zero difference means both edges point the same way; the
							// orientation of their source port offsets picks -1 when clockwise and
							// 3 otherwise.
							if (num4 == 0.0)
							{
								Vector2D offset = new Vector2D(array2[0].SourcePortOffset);
								Vector2D offset2 = new Vector2D(array2[1].SourcePortOffset);
								p = Vector2D.IsClockwise(offset, offset2) ? (-1) : 3;
							}
							else
							{
								// Rounds to the nearest number of quarter turns and subtracts one,
								// e.g. pi/2 gives floor(1.5)-1=0, pi gives 1 and 3pi/2 gives 2.
								p = ToInt(System.Math.Floor(2.0 * num4 / System.Math.PI + 0.5)) - 1;
							}
							nodeAngle.SetAngle(p);
							if (representation.IsBend(node))
							{
								// At nodes where IsBend holds, angle 0 costs twice the
								// primary-minus-secondary surplus and angle 2 twice the reverse
								// surplus, each clamped at zero; other angles cost angleCost. E.g.
								// primary 5 and secondary 2 give 6 for angle 0 and 0 for angle 2.
								nodeAngle.SetCost((p != 0) ? ((p != 2) ? angleCost : System.Math.Max(0, 2 * (GetSecondaryCost() - GetPrimaryCost()))) : System.Math.Max(0, 2 * (GetPrimaryCost() - GetSecondaryCost())));
							}
							else
							{
								nodeAngle.SetCost(angleCost);
							}
							yList.Add(nodeAngle);
							// The next record starts with the edge that closed this one, so
							// neighbouring records share their boundary edge.
							nodeAngle = new NodeAngle();
							nodeAngle.AddEdge(array2[1]);
							array2[0] = array2[1];
						}
						num3++;
						mXNt.QXNq(cursor);
					}
				}
				d[node] = yList;
			}
		}

		/// <summary>
		/// Saturating conversion: NaN becomes 0, and values outside the int range clamp to
		/// int.MinValue or int.MaxValue instead of wrapping.
		/// </summary>
		private static int ToInt(double a)
		{
			if (double.IsNaN(a))
			{
				return 0;
			}
			if (a >= 2147483647.0)
			{
				return int.MaxValue;
			}
			if (a <= -2147483648.0)
			{
				return int.MinValue;
			}
			return (int)a;
		}
	}
	/// <summary>
	/// One angle at a node, bounded by its first and last edge with any skipped edges in between.
	/// It holds the quarter-turn value from ComputeAngles and a cost that defaults to 10.
	/// </summary>
	internal class NodeAngle
	{
		private readonly YList<Edge> edges;

		private int? cost;

		private int angle;

		public NodeAngle()
		{
			SetCost(10);
			edges = new YList<Edge>();
		}

		[SpecialName]
		public int? GetCost()
		{
			return cost;
		}

		[SpecialName]
		public void SetCost(int? a)
		{
			cost = a;
		}

		[SpecialName]
		public int GetAngle()
		{
			return angle;
		}

		[SpecialName]
		public void SetAngle(int a)
		{
			angle = a;
		}

		public void AddEdge(Edge a)
		{
			edges.Add(a);
		}

		public YList<Edge> GetEdges()
		{
			return edges;
		}

		/// <summary>
		/// Counts the edges between the two bounding ones; a record holding a single edge gives -1.
		/// </summary>
		public int GetInnerEdgeCount()
		{
			return edges.Count - 2;
		}

		public override string ToString()
		{
			string text = string.Empty;
			foreach (Edge item in GetEdges())
			{
				string text2 = text;
				Edge edge = item;
				text = text2 + ((edge != null) ? edge.ToString() : null) + " ";
			}
			// A null cost prints as empty brackets, because a null int? turns into an empty
			// string.
			text = text + "=" + GetAngle().ToString() + "[" + GetCost().ToString() + "]";
			return text;
		}
	}
	/// <summary>
	/// CreateEdgeData is overridden so that every edge record is an EdgeInfo, which the casts in
	/// IsEdgeMarked and MarkEdge depend on.
	/// </summary>
	internal class MarkableRepresentation : OrthogonalRepresentation
	{
		public MarkableRepresentation(LayoutGraph a)
			: base(a)
		{
		}

		public bool IsEdgeMarked(Edge a)
		{
			return ((EdgeInfo)GetEdgeData(a)).IsMarked();
		}

		public void MarkEdge(Edge a)
		{
			((EdgeInfo)GetEdgeData(a)).SetMarked(true);
		}

		protected override OrthogonalRepresentation.EdgeData CreateEdgeData()
		{
			return new EdgeInfo(this);
		}

		/// <summary>
		/// Special nodes are exactly those stored with node type 3, the value SetSpecialNode
		/// writes.
		/// </summary>
		public bool IsSpecialNode(Node a)
		{
			return GetNodeType(a) == 3;
		}

		public void SetSpecialNode(Node a)
		{
			SetNodeType(a, 3);
		}

		public sealed class EdgeInfo : OrthogonalRepresentation.EdgeData
		{
			private bool marked;

			private readonly MarkableRepresentation owner;

			[SpecialName]
			public bool IsMarked()
			{
				return marked;
			}

			[SpecialName]
			public void SetMarked(bool a)
			{
				marked = a;
			}

			internal EdgeInfo(MarkableRepresentation a)
				: base(a)
			{
				owner = a;
			}
		}
	}
	/// <summary>
	/// Corner between two segment paths, with a type, direction, index and weight. The
	/// five-argument constructor uses the first path's length as the weight, and every new corner
	/// starts Active.
	/// </summary>
	internal class Corner
	{
		internal bool Active;

		private double weight;

		private int cornerType;

		private readonly int index;

		private readonly OrthogonalDirection direction;

		private readonly SegmentPath first;

		private readonly SegmentPath second;

		private bool processed;

		private bool fixedCorner;

		public Corner(SegmentPath a, SegmentPath b, int c, OrthogonalDirection d, int e)
			: this(a, b, c, d, e, a.GetLength())
		{
		}

		public Corner(SegmentPath a, SegmentPath b, int c, OrthogonalDirection d, int e, double g)
		{
			first = a;
			second = b;
			SetCornerType(c);
			direction = d;
			index = e;
			SetWeight(g);
			Active = true;
		}

		[SpecialName]
		public double GetWeight()
		{
			return weight;
		}

		[SpecialName]
		private void SetWeight(double a)
		{
			weight = a;
		}

		/// <summary>
		/// The weight never drops below zero, e.g. 2 plus -5 leaves 0.
		/// </summary>
		public void AddWeight(double a)
		{
			SetWeight(GetWeight() + a);
			if (GetWeight() < 0.0)
			{
				SetWeight(0.0);
			}
		}

		[SpecialName]
		public int GetCornerType()
		{
			return cornerType;
		}

		[SpecialName]
		public void SetCornerType(int a)
		{
			cornerType = a;
		}

		[SpecialName]
		public int GetIndex()
		{
			return index;
		}

		[SpecialName]
		public OrthogonalDirection GetDirection()
		{
			return direction;
		}

		[SpecialName]
		public SegmentPath GetFirst()
		{
			return first;
		}

		[SpecialName]
		public SegmentPath GetSecond()
		{
			return second;
		}

		[SpecialName]
		public bool IsProcessed()
		{
			return processed;
		}

		[SpecialName]
		public void SetProcessed(bool a)
		{
			processed = a;
		}

		[SpecialName]
		public bool IsFixed()
		{
			return fixedCorner;
		}

		[SpecialName]
		public void SetFixed(bool a)
		{
			fixedCorner = a;
		}

		public override string ToString()
		{
			// Type 1 is labeled KONKAVE and every other value KONVEX.
			string text = ((GetCornerType() == 1) ? "KONKAVE" : "KONVEX");
			return "type=" + text + " dir=" + GetDirection()?.ToString();
		}
	}
	internal sealed class DegreeSixNodeReducer
	{
		private sealed class EdgeRankComparer
		{
			public IMapper<Edge, double> Ranks;

			internal int Compare(Edge o1, Edge o2)
			{
				return W3.IEnumerableExtensions.Compare(Ranks[o1], Ranks[o2]);
			}
		}

		public static readonly EdgeDataKey<bool> MarkedEdgesKey = bXdP.CXg0;

		private DegreeSixNodeReducer()
		{
		}

		/// <summary>
		/// Makes full passes over all nodes until a pass flips nothing. The rank map is
		/// array-backed, sized to the edge count, and shared across all flips of the call.
		/// </summary>
		public static void Apply(OrthogonalRepresentation a)
		{
			LayoutGraph layoutGraph = a.GetGraph();
			IMapper<Edge, bool> mapper = layoutGraph.Context.GetItemData<bool>(MarkedEdgesKey);
			IMapper<Edge, double> mapper2 = W3.ArrayMappers.CreateEdgeMapper<double>(new double[layoutGraph.Edges.Count]);
			bool flag = true;
			while (flag)
			{
				flag = false;
				foreach (Node node in layoutGraph.Nodes)
				{
					Edge edge = FindEdgeToFlip(node, a, mapper);
					if (edge != null)
					{
						ReorderOutEdges(edge, mapper2, a);
						RotateEdges(edge, a);
						flag = true;
					}
				}
			}
		}

		/// <summary>
		/// Gives the given edge rank 1, the edge after it rank 0 and the one after that rank 2,
		/// then sorts. Among these three the successor comes first, then the given edge, then the
		/// third. The other out-edges keep whatever rank the shared map already holds. After that
		/// the faces are recomputed, and the outer face is found again through an edge remembered
		/// from the old outer face.
		/// </summary>
		private static void ReorderOutEdges(Edge a, IMapper<Edge, double> b, OrthogonalRepresentation c)
		{
			EdgeRankComparer comparer = new EdgeRankComparer();
			comparer.Ranks = b;
			Node source = a.Source;
			ICursor<Edge> cursor = source.GetOutEdgeCursor(a);
			comparer.Ranks[cursor.Current] = 1.0;
			mXNt.QXNq(cursor);
			comparer.Ranks[cursor.Current] = 0.0;
			mXNt.QXNq(cursor);
			comparer.Ranks[cursor.Current] = 2.0;
			source.SortOutEdges(comparer.Compare);
			PlanarizationInfo obj = (PlanarizationInfo)c.GetPlanarInformation();
			Edge first = obj.GetOuterFace().GetEdges().First;
			obj.CalculateFaces();
			obj.SetOuterFace(obj.GetFace(first));
		}

		/// <summary>
		/// Collects the given edge and every edge found by a search from its target. The source is
		/// marked visited at the start, so it is never expanded; temporary edges are skipped. Each
		/// collected edge gets its shape reversed and its reverse edge updated, and the source then
		/// becomes a bend.
		/// </summary>
		private static void RotateEdges(Edge a, OrthogonalRepresentation b)
		{
			PlanarizationInfo embedding = (PlanarizationInfo)b.GetPlanarInformation();
			YList<Edge> yList = new YList<Edge>();
			if (!embedding.IsTemporary(a))
			{
				yList.Add(a);
			}
			ISet<Node> set = new HashSet<Node>();
			set.Add(a.Source);
			set.Add(a.Target);
			YList<Node> yList2 = new YList<Node>(a.Target);
			while (yList2.tRP != 0)
			{
				foreach (Edge outEdge in yList2.Pop().OutEdges)
				{
					if (CollectionUtil.AddIfAbsent(set, outEdge.Target))
					{
						yList2.Add(outEdge.Target);
					}
					if (!embedding.IsTemporary(outEdge))
					{
						yList.Add(outEdge);
					}
				}
			}
			foreach (Edge item in yList)
			{
				string text = ReverseDirections(b.GetShape(item));
				b.SetShape(item, text);
				b.UpdateReverseShape(item);
			}
			b.SetBend(a.Source);
		}

		/// <summary>
		/// Replaces each direction character with the character of its opposite, keeping the order.
		/// </summary>
		private static string ReverseDirections(string a)
		{
			char[] array = a.ToCharArray();
			StringBuilder stringBuilder = new StringBuilder(array.Length);
			for (int i = 0; i < array.Length; i++)
			{
				OrthogonalDirection direction = OrthogonalDirection.FromCharacter(array[i]);
				stringBuilder.Append(direction.Opposite().ToCharacter());
			}
			return stringBuilder.ToString();
		}

		private static Edge FindEdgeToFlip(Node a, OrthogonalRepresentation b, IMapper<Edge, bool> c)
		{
			// Only six-edge nodes passing IsCrossing qualify.
			if (!b.IsCrossing(a) || a.Degree != 6)
			{
				return null;
			}
			Edge firstEdge = a.FirstOutEdge;
			OrthogonalDirection firstDirection = b.GetFirstDirection(firstEdge);
			Edge secondEdge = firstEdge.Next;
			OrthogonalDirection secondDirection = b.GetFirstDirection(secondEdge);
			Edge thirdEdge = secondEdge.Next;
			OrthogonalDirection thirdDirection = b.GetFirstDirection(thirdEdge);
			// The first three out-edges must point three different ways.
			if (firstDirection.IsSameAs(secondDirection) || firstDirection.IsSameAs(thirdDirection) || secondDirection.IsSameAs(thirdDirection))
			{
				return null;
			}
			// Three distinct directions out of four always contain one opposite pair, and the edge
			// outside that pair is chosen. E.g. first up, second down, third right picks the third
			// edge; if second and third are opposite, the first is picked.
			Edge edge;
			if (firstDirection.IsSameAs(secondDirection.Opposite()))
			{
				edge = thirdEdge;
			}
			else if (firstDirection.IsSameAs(thirdDirection.Opposite()))
			{
				edge = secondEdge;
			}
			else
			{
				edge = firstEdge;
			}
			PlanarizationInfo obj = (PlanarizationInfo)b.GetPlanarInformation();
			Face face = obj.GetFace(edge);
			Edge edge2 = obj.GetCyclicPreviousOutEdge(edge);
			Face reverseFace = obj.GetFace(edge2);
			// A marked cyclic-previous edge blocks the flip; a null map turns off every marking
			// check.
			if (c == null || !c[edge2])
			{
				// The edge's face must not be the outer face, must differ from the previous edge's
				// face, and must lie on both sides of the edge.
				if (face != obj.GetOuterFace() && face != reverseFace && face == obj.GetFace(obj.GetReverse(edge)))
				{
					if (reverseFace == obj.GetOuterFace())
					{
						return edge;
					}
					// Marked edges decide first: flip when only the neighbouring face has one,
					// refuse when only the edge's own face has one, and otherwise compare sizes.
					bool flag = ContainsMarkedEdge(reverseFace, c);
					bool flag2 = ContainsMarkedEdge(face, c);
					if (flag && !flag2)
					{
						return edge;
					}
					if (!flag && flag2)
					{
						return null;
					}
					// E.g. face size 10, path length 5 and neighbouring face size 6 give 5 < 6, so
					// the edge is flipped.
					if (GetFaceSize(face) - CountPathLength(edge, obj) < GetFaceSize(reverseFace))
					{
						return edge;
					}
				}
			}
			return null;
		}

		private static bool ContainsMarkedEdge(Face a, IMapper<Edge, bool> b)
		{
			if (b == null)
			{
				return false;
			}
			foreach (Edge item in a.GetEdges())
			{
				if (b[item])
				{
					return true;
				}
			}
			return false;
		}

		private static int CountPathLength(Edge a, PlanarizationInfo b)
		{
			// Counts edges from the given edge up to the edge that GetReverse returns for it, both
			// included, so the result is at least one.
			int num = 1;
			Edge edge = b.GetReverse(a);
			Edge edge2 = a;
			while (edge2 != edge)
			{
				edge2 = b.GetCyclicNextOutEdge(b.GetReverse(edge2));
				num++;
			}
			return num;
		}

		private static int GetFaceSize(Face a)
		{
			return a.GetEdges().Count;
		}
	}
	/// <summary>
	/// Min-heap ordered by x2Ub and stored from slot 1, with each entry's slot kept in o2Uc so that
	/// Remove and UpdateKey can find it. The capacity of a+2 leaves room for sentinel slot 0 and
	/// for the copy SiftDown writes one past the end.
	/// </summary>
	internal sealed class BinaryHeap
	{
		private readonly ShortestPathHeapEntry[] items;

		private int count;

		public bool Empty => count == 0;

		public BinaryHeap(int a)
		{
			items = new ShortestPathHeapEntry[a + 2];
			count = 0;
		}

		public void Insert(int a, ShortestPathHeapEntry b)
		{
			count++;
			b.x2Ub = a;
			b.o2Uc = count;
			SiftUp(count, b);
		}

		public void Clear()
		{
			for (int i = 1; i <= count; i++)
			{
				items[i] = null;
			}
			count = 0;
		}

		public void SiftUp(int a, ShortestPathHeapEntry b)
		{
			// Sentinel: once a reaches 1, num becomes 0 and items[0] is b itself, whose key is not
			// greater than its own, so the loop stops at the root.
			items[0] = b;
			int num = a / 2;
			ShortestPathHeapEntry parent = items[num];
			while (parent.x2Ub > b.x2Ub)
			{
				items[a] = parent;
				parent.o2Uc = a;
				a = num;
				num >>= 1;
				parent = items[num];
			}
			items[a] = b;
			b.o2Uc = a;
		}

		public void SiftDown(int a, ShortestPathHeapEntry b)
		{
			int num = a << 1;
			// Copies the last entry one slot past the end; the extra capacity keeps this write in
			// range.
			items[count + 1] = items[count];
			while (num <= count)
			{
				ShortestPathHeapEntry child = items[num];
				// Takes the smaller child; on equal keys the left child is kept.
				if (num < count && items[num + 1].x2Ub < child.x2Ub)
				{
					child = items[++num];
				}
				if (b.x2Ub <= child.x2Ub)
				{
					break;
				}
				items[a] = child;
				child.o2Uc = a;
				a = num;
				num <<= 1;
			}
			items[a] = b;
			b.o2Uc = a;
		}

		/// <summary>
		/// Moves the last entry into the freed slot, sifting it down if its key is larger and up
		/// otherwise; removing the last entry only shrinks the heap.
		/// </summary>
		public void Remove(ShortestPathHeapEntry a)
		{
			ShortestPathHeapEntry last = items[count];
			items[count] = null;
			count--;
			if (a != last)
			{
				if (last.x2Ub > a.x2Ub)
				{
					SiftDown(a.o2Uc, last);
				}
				else
				{
					SiftUp(a.o2Uc, last);
				}
			}
		}

		/// <summary>
		/// Only sifts up, so heap order holds only when the new key does not exceed the old one.
		/// </summary>
		public void UpdateKey(ShortestPathHeapEntry a, int b)
		{
			a.x2Ub = b;
			SiftUp(a.o2Uc, a);
		}

		public ShortestPathHeapEntry Peek()
		{
			return items[1];
		}

		public int GetCount()
		{
			return count;
		}
	}
	internal partial class OrthogonalLayoutCore : E2hN
	{
		public static readonly NodeDataKey<int> NodeInfoKey = bXdP.MXgI;

		protected OrthogonalRepresentation representation;

		protected LayoutGraph graph;

		private F2By compactor;

		private short mode;

		protected int iterationCount = 3;

		protected short compactionStyle;

		protected int sizeParameter = 50;

		private long maximumDuration = 9223372036854775807L;

		private bool firstOption;

		private BusComponentAssigner settings;

		private bool secondOption;

		private bool thirdOption;

		[SpecialName]
		public long GetMaximumDuration()
		{
			return maximumDuration;
		}

		[SpecialName]
		public void SetMaximumDuration(long a)
		{
			maximumDuration = a;
		}

		[SpecialName]
		public bool GetFirstOption()
		{
			return firstOption;
		}

		[SpecialName]
		public void SetFirstOption(bool a)
		{
			firstOption = a;
		}

		[SpecialName]
		public BusComponentAssigner GetSettings()
		{
			return settings;
		}

		[SpecialName]
		public void SetSettings(BusComponentAssigner a)
		{
			settings = a;
		}

		[SpecialName]
		public void eNiT(OrthogonalRepresentation a)
		{
			graph = a.GetGraph();
			representation = a;
		}

		[SpecialName]
		public bool GetSecondOption()
		{
			return secondOption;
		}

		[SpecialName]
		public void SetSecondOption(bool a)
		{
			secondOption = a;
		}

		[SpecialName]
		public void ENiv(int a)
		{
			sizeParameter = a;
		}

		[SpecialName]
		public short GetMode()
		{
			return mode;
		}

		[SpecialName]
		public void SetMode(short a)
		{
			mode = a;
		}

		[SpecialName]
		public void SetCompactionStyle(short a)
		{
			compactionStyle = a;
		}

		[SpecialName]
		public int GetIterationCount()
		{
			return iterationCount;
		}

		[SpecialName]
		public void SetIterationCount(int a)
		{
			iterationCount = a;
		}

		[SpecialName]
		public void SetCompactor(F2By a)
		{
			compactor = a;
		}

		[SpecialName]
		public bool GetThirdOption()
		{
			return thirdOption;
		}

		[SpecialName]
		public void SetThirdOption(bool a)
		{
			thirdOption = a;
		}

		/// <summary>
		/// Builds the constraint network from the representation with the mode, size parameter and
		/// settings. It then configures a SegmentGraphCompactor with the chosen strategy, time
		/// limit, compactor, iteration count and third option. n2sA and then E29R receive the same
		/// node-point map of the network's graph, which is disposed at the end.
		/// </summary>
		public virtual void vNiU()
		{
			OrthogonalConstraintNetworkBuilder obj = new OrthogonalConstraintNetworkBuilder(representation, mode, sizeParameter, GetSettings());
			obj.H29d(GetFirstOption());
			obj.a298(GetSecondOption());
			obj.b292();
			SegmentGraphCompactor obj2 = new SegmentGraphCompactor();
			obj2.a2sx(CreateCompactionStrategy());
			obj2.T2se(obj.D29O());
			obj2.A2su(GetMaximumDuration());
			IMapper<Node, zaldaNia.Geometry.PointD> mapper = obj.D29O().GetGraph().CreateNodeDataMap<zaldaNia.Geometry.PointD>();
			YList<Face> yList = obj.Y29o();
			// Only a compactor of type b2K4 receives the face list from Y29o.
			if (compactor is b2K4)
			{
				((b2K4)compactor).j2bL(yList);
			}
			obj2.j2sP(compactor);
			obj2.y2sG(iterationCount);
			obj2.q2sS(GetThirdOption());
			obj2.n2sA(mapper);
			obj.E29R(mapper, graph);
			obj.D29O().GetGraph().DisposeDataMap(mapper);
		}

		/// <summary>
		/// Styles 0, 1 and 2 select the three strategies; any other value yields null.
		/// </summary>
		[SpecialName]
		protected ICompactionStrategy CreateCompactionStrategy()
		{
			return compactionStyle switch
			{
				0 => new TopologicalOrderCompactor(), 
				1 => new MinCostFlowCompactor(), 
				2 => new RankAssignmentCompactor(), 
				_ => null, 
			};
		}
	}
	/// <summary>
	/// EdgeArray is rebuilt from Edges on every AddEdge so the two stay in step; the id-only
	/// constructor leaves EdgeArray null until the first AddEdge.
	/// </summary>
	internal sealed class EdgeGroup
	{
		public YList<Edge> Edges;

		public Edge[] EdgeArray;

		public int Id;

		public int Position;

		public int Marker;

		public EdgeGroup(int a)
		{
			Edges = new YList<Edge>();
			Id = a;
		}

		public EdgeGroup(Edge a, int b)
		{
			Edges = new YList<Edge>();
			Id = b;
			Edges.Add(a);
			EdgeArray = Edges.ToArray();
		}

		[SpecialName]
		public int GetId()
		{
			return Id;
		}

		[SpecialName]
		public void SetId(int a)
		{
			Id = a;
		}

		public void AddEdge(Edge a)
		{
			Edges.Add(a);
			EdgeArray = Edges.ToArray();
		}

		[SpecialName]
		public ILinkedItemEnumerable<Edge> GetEdges()
		{
			return Edges;
		}

		[SpecialName]
		public Edge[] GetEdgeArray()
		{
			return EdgeArray;
		}

		[SpecialName]
		public int GetPosition()
		{
			return Position;
		}

		[SpecialName]
		public void SetPosition(int a)
		{
			Position = a;
		}

		/// <summary>
		/// Treats the group as a pair: returns element 0 unless it is the given edge, otherwise
		/// element 1, which requires at least two edges.
		/// </summary>
		public Edge GetOtherEdge(Edge a)
		{
			if (EdgeArray[0] != a)
			{
				return EdgeArray[0];
			}
			return EdgeArray[1];
		}
	}
}
