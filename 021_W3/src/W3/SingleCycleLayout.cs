/*
 * Places every node of a graph on a single circle. ApplyLayout wraps ApplyCoreLayout in a chain of
 * stages: group hiding, subgraph, component, labeling, self-loop and parallel-edge routing.
 * ApplyCoreLayout picks a node sequencer, stores the order it yields, then either widens a radius
 * until neighbouring nodes keep the minimum distance or spreads the nodes evenly on the fixed
 * radius. Sequencers order nodes by a context comparison, a predefined list, k-means clusters of
 * an organic layout, angle around the nodes' bounding-box centre, node types, or ear
 * decomposition. Graph, order, radius and spacing totals are kept in fields during a run and
 * exposed through getters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Holds per-run state (graph, node order, radius, spacings) in fields, so one instance lays
	/// out one graph at a time, and each call to ApplyCoreLayout overwrites the previous run's
	/// values.
	/// </summary>
	internal class SingleCycleLayout : ILayoutAlgorithm
	{
		private LayoutGraph graph;

		private double maximumNodeDiameter;

		private double totalSpacing;

		private double initialAngle;

		private bool fromSketchMode;

		private double fixedRadius;

		private double minimumNodeDistance;

		private bool automaticRadius;

		private double minimumRadius;

		/// <summary>
		/// Arc weight per node in sequence order, equal to the node's diagonal plus the minimum
		/// distance; CalculateNodeSpacings must fill it before TryPlaceNodes reads it by the same
		/// index.
		/// </summary>
		private double[] nodeSpacings;

		/// <summary>
		/// Subtracted from every node's polar angle by SketchNodeSequencer before sorting, which
		/// rotates where the sketch order starts.
		/// </summary>
		private double angleOffset;

		private YList<Node> nodeOrder;

		internal bool useClustering;

		internal INodeSequencer nodeSequencer;

		internal IEnumerable<Node> predefinedNodeOrder;

		private double radius;

		/// <summary>
		/// At or below 0.2 the k-means step runs at most 20 iterations, above it at most 100.
		/// </summary>
		internal double clusteringQuality = 0.5;

		private readonly LayoutStageStack layoutStages = new LayoutStageStack();

		[NotNull]
		public LayoutStageStack LayoutStages
		{
			get
			{
				return layoutStages;
			}
		}

		public SingleCycleLayout()
		{
			fixedRadius = 200.0;
			minimumNodeDistance = 30.0;
			automaticRadius = true;
			minimumRadius = 5.0;
			ConfigureLayoutStages();
		}

		/// <summary>
		/// Labeling and the subgraph stage are added disabled, so they only run if a caller enables
		/// them through the stack; labeling has a zero stop duration.
		/// </summary>
		private void ConfigureLayoutStages()
		{
			LayoutStages.Append(new GroupHidingStage());
			LayoutStages.Append(new SubgraphLayoutStage
			{
				Enabled = false
			});
			LayoutStages.Append(new ComponentLayout());
			LayoutStages.Append(new GenericLabeling
			{
				Enabled = false,
				StopDuration = TimeSpan.Zero
			});
			LayoutStages.Append(new SelfLoopRouter());
			LayoutStages.Append(new ParallelEdgeRouter());
		}

		internal LayoutGraph GetGraph()
		{
			return graph;
		}

		private void SetGraph(LayoutGraph a)
		{
			graph = a;
		}

		internal double GetMaximumNodeDiameter()
		{
			return maximumNodeDiameter;
		}

		private void SetMaximumNodeDiameter(double a)
		{
			maximumNodeDiameter = a;
		}

		internal double GetTotalSpacing()
		{
			return totalSpacing;
		}

		private void SetTotalSpacing(double a)
		{
			totalSpacing = a;
		}

		public double GetInitialAngle()
		{
			return initialAngle;
		}

		public void SetInitialAngle(double a)
		{
			initialAngle = a;
		}

		internal double GetAngleOffset()
		{
			return angleOffset;
		}

		internal void SetAngleOffset(double a)
		{
			angleOffset = a;
		}

		public double GetMinimumNodeDistance()
		{
			return minimumNodeDistance;
		}

		/// <summary>
		/// Zero is accepted; only negative values throw.
		/// </summary>
		public void SetMinimumNodeDistance(double a)
		{
			if (a < 0.0)
			{
				throw new ArgumentException("Negative minimum node distance: " + a.ToString());
			}
			minimumNodeDistance = a;
		}

		public double GetFixedRadius()
		{
			return fixedRadius;
		}

		public void SetFixedRadius(double a)
		{
			if (a < 0.0)
			{
				throw new ArgumentException("Negative fixed radius: " + a.ToString());
			}
			fixedRadius = a;
		}

		public double GetMinimumRadius()
		{
			return minimumRadius;
		}

		public void SetMinimumRadius(double a)
		{
			if (a < 0.0)
			{
				throw new ArgumentException("Negative minimum radius: " + a.ToString());
			}
			minimumRadius = a;
		}

		public virtual bool IsAutomaticRadius()
		{
			return automaticRadius;
		}

		public virtual void SetAutomaticRadius(bool a)
		{
			automaticRadius = a;
		}

		private bool HasNodeTypes()
		{
			return GetGraph().Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey) != null;
		}

		[NotNull]
		private INodeSequencer CreateNodeSequencer()
		{
			if (HasNodeComparison())
			{
				return new ComparisonNodeSequencer(GetGraph().Context.GetData<Comparison<Node>>(CircularLayout.NodeComparisonDataKey));
			}
			if (predefinedNodeOrder != null)
			{
				return new FixedNodeSequencer(predefinedNodeOrder);
			}
			if (useClustering)
			{
				return new ClusterNodeSequencer(GetGraph(), KMeansDistanceMetric.Euclidean, clusteringQuality);
			}
			if (IsFromSketchMode())
			{
				return new SketchNodeSequencer(this);
			}
			if (HasNodeTypes())
			{
				return new NodeTypeDecomposition();
			}
			return new EarDecomposition();
		}

		private bool HasNodeComparison()
		{
			return GetGraph().Context.GetData<Comparison<Node>>(CircularLayout.NodeComparisonDataKey) != null;
		}

		internal YList<Node> GetNodeOrder()
		{
			return nodeOrder;
		}

		internal void SetNodeOrder(YList<Node> a)
		{
			nodeOrder = a;
		}

		public double GetRadius()
		{
			return radius;
		}

		private void SetRadius(double a)
		{
			radius = a;
		}

		public bool IsFromSketchMode()
		{
			return fromSketchMode;
		}

		public void SetFromSketchMode(bool a)
		{
			fromSketchMode = a;
		}

		[NotNull]
		public ComponentLayout ComponentLayoutStage
		{
			get
			{
				return LayoutStages.Get<ComponentLayout>();
			}
		}

		[NotNull]
		public SelfLoopRouter SelfLoopRouterStage
		{
			get
			{
				return LayoutStages.Get<SelfLoopRouter>();
			}
		}

		[NotNull]
		public ParallelEdgeRouter ParallelEdgeRouterStage
		{
			get
			{
				return LayoutStages.Get<ParallelEdgeRouter>();
			}
		}

		[NotNull]
		public GenericLabeling LabelingStage
		{
			get
			{
				return LayoutStages.Get<GenericLabeling>();
			}
		}

		public void ApplyLayout(LayoutGraph a)
		{
			// LinkCoreLayouts chains the stage stack so that ApplyCoreLayout runs innermost, after
			// the outer stages have prepared the graph.
			LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyCoreLayout).ApplyLayout(a);
		}

		protected internal void ApplyCoreLayout([NotNull] LayoutGraph graph)
		{
			SetGraph(graph);
			// Resetting every edge path drops old bends before nodes move, so edges are left
			// straight between the new positions.
			foreach (Edge edge in graph.Edges)
			{
				edge.ResetPath(true);
			}
			nodeSequencer = CreateNodeSequencer();
			// The sketch sequencer needs its centre before it sorts, and the centre is taken from
			// the bounding box of the nodes' current positions, before any node is moved.
			SketchNodeSequencer sketchSequencer = nodeSequencer as SketchNodeSequencer;
			if (sketchSequencer != null)
			{
				RectD rectD = LayoutGeometry.GetNodeBounds(graph.Nodes);
				sketchSequencer.SetCenter(new PointD(RectangleOps.CenterX(rectD), RectangleOps.CenterY(rectD)));
			}
			YList<Node> yList = new YList<Node>(nodeSequencer.GetNodeSequence(graph));
			SetNodeOrder(yList);
			if (IsAutomaticRadius())
			{
				// With automatic radius an empty graph leaves the radius field at its previous
				// value and places nothing.
				if (!graph.IsEmpty)
				{
					double a = CalculateMinimumRadius(yList);
					SetRadius(CalculateRadius(yList, a));
				}
			}
			else
			{
				// The fixed-radius path ignores node sizes and the minimum distance, so nodes may
				// overlap.
				SetRadius(fixedRadius);
				PlaceNodesOnFixedRadius(yList, 0.0);
			}
		}

		/// <summary>
		/// Cluster ids are read after GetNodeSequence in argument order, so the cluster sequencer
		/// has filled them by then; any other sequencer puts all nodes in partition 0.
		/// </summary>
		internal void ApplyPartitionLayout(INodeSequencer a, double b)
		{
			CircleBundlingAlgorithm partitionLayout;
			if (a is ClusterNodeSequencer)
			{
				ClusterNodeSequencer clusterSequencer = (ClusterNodeSequencer)a;
				partitionLayout = new CircleBundlingAlgorithm(b, clusterSequencer.GetNodeSequence(GetGraph()), clusterSequencer.clusterIds);
			}
			else
			{
				partitionLayout = new CircleBundlingAlgorithm(b, a.GetNodeSequence(GetGraph()), Mappers.FromConstant<Node, int>(0));
			}
			partitionLayout.ApplyLayout(GetGraph());
		}

		/// <summary>
		/// Each node gets a wedge of 2π·spacing/total, because b2 reduces to 2π/totalSpacing.
		/// Example: 4 nodes of diagonal 50 with distance 30 give spacings of 80 and a total of 320,
		/// so each wedge is π/2 and the start radius is 320/2π ≈ 50.9, raised to b if smaller. The
		/// radius then grows by 5% per failed attempt until TryPlaceNodes succeeds.
		/// </summary>
		internal virtual double CalculateRadius(YList<Node> a, double b)
		{
			Node[] array = a.ToArray();
			double a2 = GeometryUtilities.ToRadians(360.0 / (double)array.Length);
			CalculateNodeSpacings(a);
			double num = GetTotalSpacing() / (double)array.Length;
			double num2 = GetTotalSpacing() / (Math.PI * 2.0);
			if (num2 < b)
			{
				num2 = b;
			}
			for (double b2 = a2 / num; !TryPlaceNodes(array, num2, b2); num2 *= 1.05)
			{
			}
			return num2;
		}

		/// <summary>
		/// Starting half the first wedge before the initial angle puts the first node's centre
		/// exactly on that angle; each node advances half its wedge, is placed, then advances the
		/// other half. It returns false at the first pair closer than the minimum distance, leaving
		/// earlier nodes moved, and the next attempt overwrites them.
		/// </summary>
		private bool TryPlaceNodes(Node[] a, double b, double c)
		{
			double num = GeometryUtilities.ToRadians(GetInitialAngle());
			if (nodeSpacings.Length != 0)
			{
				num -= c * nodeSpacings[0] / 2.0;
			}
			for (int i = 0; i < a.Length; i++)
			{
				double num2 = c * nodeSpacings[i];
				num += num2 / 2.0;
				double centerX = Math.Cos(num) * b;
				double centerY = Math.Sin(num) * b;
				num += num2 / 2.0;
				a[i].Layout.SetCenter(centerX, centerY);
				if (i > 0 && GetNodeDistance(a[i], a[i - 1]) < minimumNodeDistance)
				{
					return false;
				}
			}
			// The first and last nodes are neighbours on the circle, so the wrap-around gap is
			// checked too; a single node always succeeds.
			if (a.Length > 1 && GetNodeDistance(a[0], a[a.Length - 1]) < minimumNodeDistance)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Measures the gap between the two node rectangles rather than between centres, so large
		/// nodes need a larger radius.
		/// </summary>
		private static double GetNodeDistance(Node a, Node b)
		{
			NodeLayout layout = a.Layout;
			NodeLayout layout2 = b.Layout;
			return RectangleGeometry.GetRectangleDistance(layout.X, layout.Y, layout.Width, layout.Height, layout2.X, layout2.Y, layout2.Width, layout2.Height, false);
		}

		/// <summary>
		/// Steps by equal angles of 360/count degrees from the initial angle, whatever the node
		/// sizes; if no graph is set yet, the graph is taken from the first node.
		/// </summary>
		internal virtual void PlaceNodesOnFixedRadius(ILinkedItemEnumerable<Node> a, double b)
		{
			double a2 = GeometryUtilities.ToRadians(360.0 / (double)a.Count);
			double num = GeometryUtilities.ToRadians(GetInitialAngle());
			using (IEnumerator<Node> enumerator = a.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Node current = enumerator.Current;
					double centerX = Math.Cos(num) * fixedRadius;
					double centerY = Math.Sin(num) * fixedRadius;
					if (GetGraph() == null)
					{
						SetGraph(current.Graph);
					}
					current.Layout.SetCenter(centerX, centerY);
					num += a2;
				}
			}
		}

		/// <summary>
		/// Uses the rectangle's diagonal, so any rotation of the node fits; for example, 30 by 40
		/// gives 50.
		/// </summary>
		internal virtual double GetNodeDiameter(Node a)
		{
			double num = a.Layout.Width;
			double num2 = a.Layout.Height;
			return Math.Sqrt(num * num + num2 * num2);
		}

		/// <summary>
		/// One node needs no radius and returns 0; otherwise the result is the larger of
		/// minimumRadius and the largest diagonal.
		/// </summary>
		private double CalculateMinimumRadius(ILinkedItemEnumerable<Node> a)
		{
			if (a.Count == 1)
			{
				return 0.0;
			}
			double num = minimumRadius;
			using (IEnumerator<Node> enumerator = a.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Node a2 = enumerator.Current;
					num = Math.Max(num, GetNodeDiameter(a2));
				}
			}
			return num;
		}

		/// <summary>
		/// The cursor walks the list in order, so nodeSpacings[i] belongs to the i-th node of the
		/// sequence; the largest diagonal is tracked along the way.
		/// </summary>
		internal void CalculateNodeSpacings(YList<Node> a)
		{
			SetTotalSpacing(0.0);
			nodeSpacings = new double[a.Count];
			SetMaximumNodeDiameter(0.0);
			ICursor<Node> cursor = a.GetCursor();
			cursor.ToFirst();
			for (int i = 0; i < nodeSpacings.Length; i++)
			{
				double val = GetNodeDiameter(cursor.Current);
				nodeSpacings[i] = val + minimumNodeDistance;
				SetMaximumNodeDiameter(Math.Max(GetMaximumNodeDiameter(), val));
				SetTotalSpacing(GetTotalSpacing() + nodeSpacings[i]);
				cursor.Next();
			}
		}

		/// <summary>
		/// Orders nodes by their polar angle around a centre, reduced by the layout's angle offset,
		/// so a run keeps the circular order of the existing drawing.
		/// </summary>
		internal sealed class SketchNodeSequencer : INodeSequencer
		{
			private PointD center;

			private readonly SingleCycleLayout layout;

			public PointD GetCenter()
			{
				return center;
			}

			public void SetCenter(PointD a)
			{
				center = a;
			}

			public IEnumerable<Node> GetNodeSequence(LayoutGraph a)
			{
				YList<Node> yList = a.Nodes.ToYList();
				IMapper<Node, double> angles = a.CreateNodeDataMap<double>();
				double x = center.X;
				double y = center.Y;
				foreach (Node node in a.Nodes)
				{
					double num = Math.Atan2(node.Layout.CenterY - y, node.Layout.CenterX - x) - layout.angleOffset;
					num = CircularLayout.SanitizeAngle(num);
					angles[node] = num;
				}
				// The ascending sort runs in the direction of increasing atan2 angle; the
				// temporary angle map is disposed straight after.
				yList.Sort((n1, n2) => W3.IEnumerableExtensions.Compare(angles[n1], angles[n2]));
				a.DisposeDataMap(angles);
				return yList;
			}

			public SketchNodeSequencer(SingleCycleLayout a)
			{
				layout = a;
				center = default(PointD);
			}
		}

		internal sealed class ComparisonNodeSequencer : INodeSequencer
		{
			private readonly Comparison<Node> comparison;

			public ComparisonNodeSequencer(Comparison<Node> a)
			{
				comparison = a;
			}

			public IEnumerable<Node> GetNodeSequence(LayoutGraph a)
			{
				YList<Node> yList = a.Nodes.ToYList();
				yList.Sort(comparison);
				return yList;
			}
		}

		/// <summary>
		/// Clusters the nodes of an organic layout's copy with k-means and lists them cluster by
		/// cluster; the order is computed once and cached, and cluster ids are filled as a side
		/// effect.
		/// </summary>
		internal sealed class ClusterNodeSequencer : INodeSequencer
		{
			private readonly KMeansDistanceMetric distanceMetric;

			internal readonly IMapper<Node, int> clusterIds;

			private YList<Node> nodeOrder;

			private IDictionary<object, List<Node>> clusters;

			private readonly LayoutGraph graph;

			private readonly double quality;

			internal ClusterNodeSequencer(LayoutGraph a, KMeansDistanceMetric b, double c)
			{
				distanceMetric = b;
				quality = c;
				clusterIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
				graph = a;
			}

			public IEnumerable<Node> GetNodeSequence(LayoutGraph a)
			{
				if (nodeOrder == null)
				{
					nodeOrder = CreateNodeOrder();
				}
				return nodeOrder;
			}

			internal IMapper<Node, int> GetClusterIds()
			{
				return clusterIds;
			}

			private YList<Node> CreateNodeOrder()
			{
				clusters = CalculateClusters();
				YList<Node> yList = new YList<Node>();
				foreach (object key in clusters.Keys)
				{
					List<Node> list = clusters[key];
					ListHelpers.StableSort<Node>(list, CompareByDegree);
					yList.AddAll(list);
				}
				return yList;
			}

			private IDictionary<object, List<Node>> CalculateClusters()
			{
				IMapper<Node, PointD> mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, PointD>();
				// The organic layout runs on a copy, so the real graph's coordinates are
				// untouched; only the copied centres are used as k-means input.
				LayoutGraph graphCopy = LayoutGraph.CreateCopy(graph);
				new OrganicLayout
				{
					Deterministic = true,
					ClusteringPolicy = ClusteringPolicy.LouvainModularity,
					NodeLabelPlacement = NodeLabelPlacement.Ignore,
					EdgeLabelPlacement = EdgeLabelPlacement.Ignore
				}.ApplyLayout(graphCopy);
				LayoutGraphCopyData graphCopyData = graphCopy.Context.GraphCopyData;
				using (IEnumerator<Node> enumerator = graph.Nodes.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Node current = enumerator.Current;
						mapper[current] = graphCopyData.GetCopiedNode(current).Layout.Center;
					}
				}
				int maxIter = ((!(quality <= 0.2)) ? 100 : 20);
				// Ten clusters are requested, with an array of empty start centres.
				int num = 10;
				ClusteringAlgorithms.KMeansClustering(graph, clusterIds, mapper, distanceMetric, num, maxIter, new PointD?[num]);
				// The sorted map makes clusters appear by ascending id; a missing key is taken to
				// read as null, which starts a new list.
				clusters = new SortedMap<object, List<Node>>();
				foreach (Node node in graph.Nodes)
				{
					int key = clusterIds[node];
					if (clusters[key] == null)
					{
						clusters[key] = new List<Node>();
					}
					clusters[key].Add(node);
				}
				return clusters;
			}

			/// <summary>
			/// Sorts by ascending in-degree, breaking ties by descending out-degree; a full tie
			/// returns 0, so the stable sort keeps graph order.
			/// </summary>
			private static int CompareByDegree(Node node1, Node node2)
			{
				if (node1.InDegree < node2.InDegree)
				{
					return -1;
				}
				if (node1.InDegree > node2.InDegree)
				{
					return 1;
				}
				if (node1.OutDegree < node2.OutDegree)
				{
					return 1;
				}
				if (node1.OutDegree > node2.OutDegree)
				{
					return -1;
				}
				return 0;
			}
		}

		/// <summary>
		/// Returns the given nodes unchanged and ignores the graph it is handed.
		/// </summary>
		private sealed class FixedNodeSequencer : INodeSequencer
		{
			private readonly IEnumerable<Node> nodes;

			public FixedNodeSequencer(IEnumerable<Node> a)
			{
				nodes = a;
			}

			public IEnumerable<Node> GetNodeSequence(LayoutGraph a)
			{
				return nodes;
			}
		}

		/// <summary>
		/// Nodes left out of label handling; set by the circular layout when exterior edges exist and
		/// reset after each run.
		/// </summary>
		internal YList<Node> NodeExclusion { get; set; }
	}
}
