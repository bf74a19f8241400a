/*
 * Places the nodes of a graph on concentric circles around one fixed center, keeping the disk as
 * small as it can. ApplyLayout runs the stage stack around ApplyLayoutCore. ApplyLayoutCore first
 * measures a needed extent for every node into two per-node maps. It then groups the nodes into
 * VertexSet instances by one of four rules: sketch positions, a given comparer, breadth-first
 * layers or node types. Next it fills Ring instances outward from a CenterRing, lets MakeCompact
 * dissolve thin outer rings, and has PlaceLayer write the coordinates. Ring and VertexSet read the
 * shared maps and spacing fields of the enclosing layout, so the maps must be filled before any
 * set or ring measures a node, and they are disposed at the end of each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Internal;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Circular
{
	/// <summary>
	/// Instances of this class create compact layouts working well with  
	/// highly connected or complete graphs.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A <code>CompactDiskLayout</code> is a circular layout where the nodes
	/// are placed on concentric circular lines within a circular disk.
	/// </para>
	/// <para>
	/// The computation of CompactDiskLayout proceeds in two phases.
	/// In the first phase, all nodes of the graph are distributed over the layers.
	/// In the second phase, the nodes of each layer are placed on the according circle.
	/// </para>
	/// <para>
	/// This implementation can handle self-loops, too. In that case it uses <see cref="SelfLoopRouter"/> to
	/// do the routing.
	/// </para>
	/// </remarks>
	public class CompactDiskLayout : ILayoutAlgorithm
	{
		/// <summary>
		/// ApplyLayout links these stages around ApplyLayoutCore, so changes to this stack take
		/// effect on the next ApplyLayout call.
		/// </summary>
		[NotNull]
		public LayoutStageStack LayoutStages => stages;

		/// <summary>
		/// Graph of the run in progress; set by ApplyLayoutCore and read by the helpers below,
		/// which are only meaningful during a run.
		/// </summary>
		LayoutGraph currentGraph;
		/// <summary>
		/// Largest GetMaximumRadius over all nodes. Half of it is the center ring radius, and it is
		/// added to minimalLayerDistance to space the rings.
		/// </summary>
		double maxDistToCenter;
		/// <summary>
		/// Set of every node for the current run; GetSetBoundary and CompensateCenterDeviation
		/// compare entries to find runs of one set on a ring.
		/// </summary>
		IMapper<Node, VertexSet> nodeToSet;
		/// <summary>
		/// Extent of each node used while its ring is not the outer ring; filled by
		/// InitializeComputationMapFor.
		/// </summary>
		IMapper<Node, double> nodeToRadiusInformation;
		/// <summary>
		/// Extent of each node used on the outer ring; when labels are considered it can include
		/// the label height.
		/// </summary>
		IMapper<Node, double> nodeToLabeledNodeRadiusInformation;
		bool hasNodeTypes;
		/// <summary>
		/// Kept in radians; setStartAngle and getStartAngle convert from and to degrees.
		/// </summary>
		double startAngle;
		/// <summary>
		/// Set when breadth-first layering built the sets, which makes ApplyLayoutCore skip
		/// CompensateCenterDeviation.
		/// </summary>
		bool usedBfsLayering;
		double minimalNodeDistance;
		double minimalLayerDistance;
		/// <summary>
		/// Radius of the outermost ring after the last run; 0 after a single-node run.
		/// </summary>
		double maxRadius;
		/// <summary>
		/// Rings from the center outward; after Connect, index 0 is the center ring.
		/// </summary>
		List<Ring> layers;
		readonly LayoutStageStack stages = new LayoutStageStack();

		private RadialNodeLabelPlacement mNodeLabelPlacement = RadialNodeLabelPlacement.Consider;
		private RadialEdgeLabelPlacement mEdgeLabelPlacement = RadialEdgeLabelPlacement.Generic;
		private double mNodeLabelSpace = 4;
		/// <summary>
		/// Every ring is centered here; it is set to the origin once and never reassigned.
		/// </summary>
		readonly PointD mCenterPoint;
		readonly IMapper<Node, double> minimalNodeDistances;
		/// <summary>
		/// When true, nodes without a margin entry use their larger side as base extent; otherwise
		/// the rounded diagonal is used.
		/// </summary>
		bool createRingLayers = true;
		IComparer<Node> nodeOrder;
		bool excludeCenterFromCompaction;

		/// <summary>
		/// This method creates a <see cref="CompactDiskLayout"/> with default values for all settable properties. 
		/// </summary>
		/// <remarks>
		/// <para>
		/// Several <see cref="LayoutStage"/> instances are prepended 
		/// in order to guarantee a proper layout and to add more features:
		/// </para>
		/// <para>
		/// <ul>
		/// <li> <see cref="PortPlacementStage"/>: places the ports</li>
		/// <li> <see cref="GroupHidingStage"/>: hides group nodes</li>
		/// <li> <see cref="ComponentLayout"/>: performs layout on each connected component separately (disabled)</li>
		/// <li> <see cref="GenericLabeling"/>: performs a placement and orientation of labels</li>
		/// <li> <see cref="FixGroupLayoutStage"/>: fixes Group node's borders (disabled)</li>
		/// <li> <see cref="SelfLoopRouter"/>: routes self loops</li>
		/// <li> <see cref="ParallelEdgeRouter"/>: routes remaining parallel edges</li>
		/// </ul>
		/// </para>
		/// </remarks>
		public CompactDiskLayout()
		{
			layers = new List<Ring>();
			mCenterPoint = PointD.Origin;
			// Larger side of each node, e.g. 30 for a 30 by 20 node; handed to the position-aware
			// label calculators.
			minimalNodeDistances = Mappers.FromDelegate<Node, double>(node => System.Math.Max(node.Layout.Width, node.Layout.Height), null);
			ConfigureDefaultStageStack();
		}

		private void ConfigureDefaultStageStack()
		{
			// The stages are appended in this order. ComponentLayout and FixGroupContentStage are
			// present but disabled, so callers can enable them through LayoutStages.
			LayoutStages.Append(new PortPlacementStage(null));
			LayoutStages.Append(new GroupHidingStage(null));
			LayoutStages.Append(new ComponentLayout(null) { Enabled = false });
			// Runs with a zero stop duration and without filling empty scope; ApplyLayout passes
			// the stack and both placement settings to ConfigureGenericLabeling before each run.
			LayoutStages.Append(new GenericLabeling { Enabled = true, FillEmptyScope = false, StopDuration = TimeSpan.Zero });
			LayoutStages.Append(new W3.FixGroupContentStage() { Enabled = false });
			LayoutStages.Append(new SelfLoopRouter(null));
			LayoutStages.Append(new ParallelEdgeRouter(null));
		}

		/// <summary>
		/// Gets or sets the spacing used when placing node labels.
		/// </summary>
		public double NodeLabelSpacing
		{
			get => mNodeLabelSpace;
			set
			{
				// Written as a negated comparison so that NaN is rejected together with negative
				// values.
				if (!(value >= 0))
				{
					throw new ArgumentException("Node label spacing may not be negative");
				}
				mNodeLabelSpace = value;
			}
		}

		/// <summary>
		/// Determines information about how node labels are to placed.
		/// </summary>
		/// <seealso cref="RadialNodeLabelPlacement"/>
		public RadialNodeLabelPlacement NodeLabelPlacement
		{
			get => mNodeLabelPlacement;
			set => mNodeLabelPlacement = value;
		}

		/// <summary>
		/// Determines information about if and how to consider self-loop edge labels.
		/// </summary>
		/// <seealso cref="RadialEdgeLabelPlacement"/>
		public RadialEdgeLabelPlacement EdgeLabelPlacement
		{
			get => mEdgeLabelPlacement;
			set => mEdgeLabelPlacement = value;
		}

		/// <summary>
		/// When set, current node positions decide grouping, ring order and final angles, taking
		/// precedence over NodeOrder and node types.
		/// </summary>
		bool fromSketch;

		/// <summary>
		/// Whether or not to use the node positions given by the graph as input for computing the positions in the result.
		/// </summary>
		public bool FromSketchMode
		{
			get => fromSketch;
			set => fromSketch = value;
		}

		/// <summary>
		/// Minimum distance between any two nodes in the resulting layout.
		/// </summary>
		public double MinimumNodeDistance
		{
			get => minimalNodeDistance;
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative minimum node distance: " + value);
				}
				minimalNodeDistance = value;
			}
		}

		/// <summary>
		/// Gets or sets the comparer used for sorting the nodes.
		/// </summary>
		internal IComparer<Node> NodeOrder
		{
			// When non-null and FromSketchMode is off, all nodes form one set sorted by this
			// comparer, ahead of node types and breadth-first layering.
			get => nodeOrder;
			set => nodeOrder = value;
		}

		/// <summary>
		/// Gets or sets whether the center layer is left out when the layers are compacted.
		/// </summary>
		internal bool ExcludeCenterFromCompaction
		{
			// When true, MakeCompact starts its candidate search at ring 1, so ring 0 is never
			// chosen to grow and never takes nodes from ring 1.
			get => excludeCenterFromCompaction;
			set => excludeCenterFromCompaction = value;
		}

		/// <summary>
		/// Read by InitializeComputationMapFor when the base extent of each node is chosen.
		/// </summary>
		internal void setRingLayers(bool createRingLayers)
		{
			this.createRingLayers = createRingLayers;
		}

		internal bool isRingLayers()
		{
			return createRingLayers;
		}

		/// <summary>
		/// Takes degrees; PlaceLayer starts the first node of every ring near this angle.
		/// </summary>
		internal void setStartAngle(double angle)
		{
			this.startAngle = GeometryUtilities.ToRadians(angle);
		}

		internal double getStartAngle()
		{
			return GeometryUtilities.ToDegrees(startAngle);
		}

		internal PointD getCenter()
		{
			return mCenterPoint;
		}

		/// <summary>
		/// Gap added between consecutive rings on top of maxDistToCenter; negative values are
		/// rejected.
		/// </summary>
		internal void setMinimumLayerDistance(double minimalLayerDistance)
		{
			if (minimalLayerDistance < 0)
			{
				throw new ArgumentException("Negative minimum layer distance: " + minimalLayerDistance);
			}
			this.minimalLayerDistance = minimalLayerDistance;
		}

		/// <summary>
		/// One list per ring from the center outward, each in placement order.
		/// </summary>
		internal Sequence<YList<Node>> GetOrder()
		{
			var order = new Sequence<YList<Node>>();
			for (int i = 0; i < this.layers.Count; i++)
			{
				Ring layer = this.layers[i];
				order.Add(layer.vertices);
			}
			return order;
		}

		internal double GetMaxRadius()
		{
			return maxRadius;
		}

		/// <summary>
		/// Arranges the given graph using the configured layout stages.
		/// </summary>
		/// <param name="graph">The graph to be arranged.</param>
		public virtual void ApplyLayout(LayoutGraph graph)
		{
			// The returned token, when not null, is restored after the chained layout has run.
			RestoreToken token = W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement);
			var chainedStackLayout = LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore);
			chainedStackLayout.ApplyLayout(graph);
			if (token != null)
			{
				token.Restore();
			}
		}

		/// <summary>
		/// Computes the circle layout.
		/// </summary>
		/// <param name="graph">The graph to be arranged.</param>
		protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
		{
			// An empty graph returns before any field is touched, so layers and maxRadius keep the
			// values of an earlier run.
			if (graph.IsEmpty) { return; }

			currentGraph = graph;
			layers = new List<Ring>();

			// A single node needs no ring search; it is handled without creating any of the data
			// maps.
			if (graph.Nodes.Count == 1)
			{
				CalculateSingleNode();
				return;
			}

			// Created before grouping because every grouping branch below stores each node's set
			// here.
			nodeToSet = graph.CreateNodeDataMap<VertexSet>();

			// Horizontal labels are placed before measuring, so InitializeComputationMaps sees
			// their final bounds.
			if (NodeLabelPlacement == RadialNodeLabelPlacement.Horizontal)
			{
				var compensator =
				  new HorizontalLabelPlacement(graph, mNodeLabelSpace);
				compensator.Apply();
			}
			// The radius maps must be filled before InitializeMaxEnclosingCircleRadius reads them
			// through GetMaximumRadius. Both steps must also come before grouping, since VertexSet
			// and SortByComponents measure nodes.
			InitializeComputationMaps();
			InitializeMaxEnclosingCircleRadius();

			VertexSet[] vertexSets;

			var nodeTypes = graph.Context.GetItemData<Object>(LayoutKeys.NodeTypeDataKey);
			hasNodeTypes = nodeTypes != null;

			// The sketch context keeps each node's sketch radius and angle for RestoreAngles and
			// CompensateCenterDeviationForSketch later in this run.
			AngleManipulationContext sketchContext = null;
			if (FromSketchMode)
			{
				sketchContext = CreateSketchLayering();
				vertexSets = new[] { sketchContext.group };
			}
			else if (NodeOrder != null)
			{
				vertexSets = CreateVertexSetsWithNodeOrder();
			}
			else if (!hasNodeTypes)
			{
				usedBfsLayering = true;
				vertexSets = CreateVertexSetsWithBFSLayering();
			}
			else
			{
				vertexSets = CreateVertexSetsWithProvidedNodeType(nodeTypes);
			}

			// Fills the rings outward; ComputeRemainingSpace then recomputes each ring's free
			// length with the chord-based measure that MakeCompact's scaling also uses.
			Connect(vertexSets, layers);

			ComputeRemainingSpace(this.layers);

			// MakeCompact can drop rings and scale every radius, so all coordinate steps come
			// after it.
			MakeCompact(this.layers);
			if (FromSketchMode)
			{
				// Compaction moves nodes between rings; sorting each final ring by sketch angle
				// restores the drawing's order before coordinates are assigned.
				RestoreAngles(this.layers, sketchContext);
			}

			// First point where coordinates are written, apart from the single-node path.
			EqualizeAngles(this.layers);

			// Rotations that line up sets across rings are skipped after breadth-first layering;
			// in sketch mode each ring is instead turned toward the sketch angles.
			if (!FromSketchMode)
			{
				if (!usedBfsLayering)
				{
					CompensateCenterDeviation(this.layers);
				}
			}
			else
			{
				CompensateCenterDeviationForSketch(this.layers, sketchContext);
			}

			// Taken before labels are placed, so it is the radius of the outermost node centers
			// without label extents.
			maxRadius = this.layers[this.layers.Count - 1].radius;
			// Ring-aware label placement runs for Consider and RayLikeLeaves; Horizontal labels
			// were already placed before measuring.
			if (LabelsExist() && this.NodeLabelPlacement != RadialNodeLabelPlacement.Horizontal)
			{
				CalculateRingLayer();
			}

			// Nodes have moved, so the path of every edge is reset.
			foreach (Edge directedEdge in graph.Edges)
			{
				directedEdge.ResetPath(true);
			}

			// The maps belong to this graph and are released here; PlaceLayer, GetMaximumRadius
			// and Ring measurements depend on them and are only usable before this point.
			graph.DisposeDataMap<VertexSet>(nodeToSet);
			graph.DisposeDataMap<double>(nodeToLabeledNodeRadiusInformation);
			graph.DisposeDataMap<double>(nodeToRadiusInformation);
		}

		private void CalculateSingleNode()
		{
			// The lone node is centered at (0, 0), which matches mCenterPoint, and forms a ring of
			// radius 0, so GetOrder returns one list holding it.
			var node = currentGraph.Nodes.First;
			node.Layout.SetCenter(0, 0);
			if (LabelsExist() && node.Labels.Count > 0)
			{
				var compensator = new HorizontalLabelPlacement(currentGraph, mNodeLabelSpace);
				compensator.ModifyNodeLabel(node);
			}
			Ring ring = new Ring(this, 0, 0);
			ring.vertices.Add(node);
			layers.Add(ring);
			maxRadius = 0;
		}

		/// <summary>
		/// Sets each ring's free length to its circumference minus the chord-based length its
		/// current nodes need at the current radius.
		/// </summary>
		private void ComputeRemainingSpace(List<Ring> rings)
		{
			for (int i = 0; i < rings.Count; i++)
			{
				rings[i].ComputeRadiusSum();
			}
		}

		/// <summary>
		/// Picks the calculator for the inner rings: plain horizontal placement for Horizontal and
		/// RayLikeLeaves, otherwise a position-aware calculator built with the false flag.
		/// </summary>
		private LabelCalculator CalculateLabelCalculators()
		{
			RadialNodeLabelPlacement labelPlacement = this.NodeLabelPlacement;
			if (labelPlacement == RadialNodeLabelPlacement.Horizontal || labelPlacement == RadialNodeLabelPlacement.RayLikeLeaves)
			{
				return new HorizontalLabelPlacement(currentGraph, mNodeLabelSpace);
			}
			var horizontal = new PositionAwareHorizontalLabelCalculator(currentGraph, mNodeLabelSpace, mCenterPoint, minimalNodeDistances, false);
			return horizontal;
		}

		/// <summary>
		/// The outer ring always gets the position-aware calculator with the true flag; the loop
		/// stops one short of the last index so that ring is not processed a second time.
		/// </summary>
		internal void CalculateRingLayer()
		{
			var horizontal = new PositionAwareHorizontalLabelCalculator(currentGraph, mNodeLabelSpace, mCenterPoint, minimalNodeDistances, true);
			Ring last = this.layers[this.layers.Count - 1];
			horizontal.ApplyForLayer(last.vertices);
			LabelCalculator calculator = CalculateLabelCalculators();

			for (int i = 0; i < this.layers.Count - 1; i++)
			{
				Ring layer = this.layers[i];
				calculator.ApplyForLayer(layer.vertices);
			}
		}

		private void InitializeMaxEnclosingCircleRadius()
		{
			// Starts at double.MinValue so the first node sets the value; the radius maps must
			// already be filled.
			maxDistToCenter = double.MinValue;
			foreach (Node node in currentGraph.Nodes)
			{
				maxDistToCenter = System.Math.Max(maxDistToCenter, GetMaximumRadius(node));
			}
		}

		private void CompensateCenterDeviationForSketch(List<Ring> rings, AngleManipulationContext context)
		{
			for (int i = 0; i < rings.Count; i++)
			{
				Ring layer = rings[i];
				// A ring 0 holding one node sits on the center, where turning has no effect, so it
				// is skipped.
				if (i > 0 || layer.vertices.Count > 1)
				{
					CompactifyLayer(layer, context.angles);
				}
			}
		}

		/// <summary>
		/// Turns a ring by the mean difference between each node's sketch angle and its current
		/// angle. Example: sketch angles 1.0 and 2.0 with current angles 0.8 and 1.6 give
		/// differences 0.2 and 0.4, so both nodes turn forward by 0.3 radians. The negation at the
		/// call cancels the subtraction in TurnLayerAngleToStart.
		/// </summary>
		private void CompactifyLayer(Ring layer, double[] angles)
		{
			double angleOffset = 0;
			foreach (Node node in layer.vertices)
			{
				PointD center = node.Layout.Center;
				double targetAngle = angles[node.Index];
				double currentAngle = NormalizeAngle(Math.Atan2(center.Y - mCenterPoint.Y, center.X - mCenterPoint.X));
				angleOffset += targetAngle - currentAngle;
			}
			angleOffset /= layer.vertices.Count;

			TurnLayerAngleToStart(layer, -angleOffset);
		}

		/// <summary>
		/// All nodes sorted ascending by center X when X is true, otherwise by center Y.
		/// </summary>
		private YList<Node> GetNodes(bool X)
		{
			Node[] nodes = currentGraph.Nodes.ToArray();
			Array.Sort(nodes, (o1, o2) => (X ? o1.Layout.CenterX : o1.Layout.CenterY).CompareTo(X ? o2.Layout.CenterX : o2.Layout.CenterY));
			return new YList<Node>(nodes);
		}

		/// <summary>
		/// Returns true only if the points that attain the largest X, smallest X, largest Y and
		/// smallest Y are four different points. Strict comparisons make ties keep the earlier
		/// point.
		/// </summary>
		private static bool IsParallelogram(PointD point, PointD point2, PointD point3, PointD point4)
		{
			var points = new[] { point, point2, point3, point4 };
			double maxX = point.X;
			double maxY = point.Y;
			double minX = point.X;
			double minY = point.Y;
			PointD maxAnyX = points[0];
			PointD minAnyX = points[0];
			PointD maxAnyY = points[0];
			PointD minAnyY = points[0];

			for (int i = 1; i < points.Length; i++)
			{
				PointD p = points[i];
				double x = p.X;
				double y = p.Y;
				if (x > maxX)
				{
					maxX = x;
					maxAnyX = p;
				}
				else if (x < minX)
				{
					minX = x;
					minAnyX = p;
				}

				if (y > maxY)
				{
					maxY = y;
					maxAnyY = p;
				}
				else if (y < minY)
				{
					minY = y;
					minAnyY = p;
				}
			}
			// Two equal entries mean one point is extreme in two directions, for example a point
			// that is both rightmost and topmost.
			var extremePoints = new[] { maxAnyX, minAnyX, maxAnyY, minAnyY };
			for (int i = 0; i < extremePoints.Length - 1; i++)
			{
				for (int j = i + 1; j < extremePoints.Length; j++)
				{
					if (extremePoints[i].Equals(extremePoints[j]))
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Intersects the perpendicular bisectors of the first two sides; each starts at a side's
		/// midpoint (the a values) and runs along that side's normal (the b values). Example:
		/// (0,0), (2,0), (0,2) give a parameter of 0 and the center (1,1), the midpoint of the
		/// hypotenuse. A zero denominator means parallel bisectors, i.e. collinear points, and
		/// yields null.
		/// </summary>
		private static PointD? CircumcenterOfTriangle(PointD point, PointD point2, PointD point3)
		{
			var a11 = (point.X + point2.X) / 2;
			var a12 = (point.Y + point2.Y) / 2;
			var b11 = point.Y - point2.Y;
			var b12 = point2.X - point.X;

			var a21 = (point2.X + point3.X) / 2;
			var a22 = (point2.Y + point3.Y) / 2;
			var b21 = point2.Y - point3.Y;
			var b22 = point3.X - point2.X;

			var distanceOfA = a11 - a21;
			var distanceOfAtoCircumcenter = a12 - a22;
			var inverseDenominator = b21 * b12 - b22 * b11;

			if (inverseDenominator == 0)
			{
				return null;
			}

			var circumcenterDistance = (distanceOfA * b12 - distanceOfAtoCircumcenter * b11) / inverseDenominator;

			return new PointD(a21 + circumcenterDistance * b21, a22 + circumcenterDistance * b22);
		}

		/// <summary>
		/// Uses the circle through the first three points, or their centroid when they are
		/// collinear. The center is accepted only if the fourth point is within 0.0001 of the first
		/// point's distance; otherwise null is returned.
		/// </summary>
		private static PointD? CalculateCenterFor(PointD point, PointD point2, PointD point3, PointD point4)
		{
			var maybeCircumcenter = CircumcenterOfTriangle(point, point2, point3);
			if (maybeCircumcenter == null)
			{
				maybeCircumcenter = new PointD((point.X + point2.X + point3.X) / 3, (point.Y + point2.Y + point3.Y) / 3);
			}

			var distance1 = maybeCircumcenter.Value.DistanceTo(point);
			var distance2 = maybeCircumcenter.Value.DistanceTo(point4);

			return Math.Abs(distance1 - distance2) < 0.0001 ? maybeCircumcenter : (PointD?)null;
		}

		/// <summary>
		/// Works in rounds: each round takes four nodes with Pop and PopLast from the X-sorted and
		/// the Y-sorted lists. If their centers are four distinct extremes lying on one circle,
		/// that circle's center is returned. A node taken from both lists appears twice and fails
		/// the check. When either list has fewer than two nodes left, the averaged center from
		/// CalculateMBC is used.
		/// </summary>
		private PointD CalculateGrobZentralpunkt()
		{
			YList<Node> nodesOrderedByX = GetNodes(true);
			YList<Node> nodesOrderedByY = GetNodes(false);

			while (nodesOrderedByX.Count >= 2 && nodesOrderedByY.Count >= 2)
			{
				var node1 = nodesOrderedByX.Pop();
				var node2 = nodesOrderedByX.PopLast();
				var node3 = nodesOrderedByY.Pop();
				var node4 = nodesOrderedByY.PopLast();
				var anchor1 = node1.Layout.Center;
				var anchor2 = node2.Layout.Center;
				var anchor3 = node4.Layout.Center;
				var anchor4 = node3.Layout.Center;
				if (IsParallelogram(anchor4, anchor2, anchor3, anchor1))
				{
					var result = CalculateCenterFor(anchor4, anchor2, anchor3, anchor1);
					if (result != null)
					{
						return result.Value;
					}
				}
			}
			return CalculateMBC();
		}

		/// <summary>
		/// Mean of all node centers with each coordinate rounded to four decimals; e.g. centers
		/// (0,0), (1,0), (0,2) give (0.3333, 0.6667).
		/// </summary>
		private PointD CalculateMBC()
		{
			double xSum = 0, ySum = 0;

			foreach (var anchorPoint in currentGraph.Nodes.Select(node => node.Layout.Center))
			{
				xSum += anchorPoint.X;
				ySum += anchorPoint.Y;
			}

			var numberOfNodes = currentGraph.Nodes.Count;
			return new PointD(DistanceNormalizationHelper(xSum / numberOfNodes, 10000), DistanceNormalizationHelper(ySum / numberOfNodes, 10000));
		}

		/// <summary>
		/// Each ring is sorted by sketch angle from 0 up to 2π, with ties broken by sketch radius.
		/// </summary>
		private void RestoreAngles(List<Ring> rings, AngleManipulationContext context)
		{
			for (int i = 0; i < rings.Count; i++)
			{
				SortVertices(rings[i], context.angles, context.radii);
			}
		}

		/// <summary>
		/// Both arrays are indexed by Node.Index.
		/// </summary>
		private void SortVertices(Ring layer, double[] primary, double[] secondary)
		{
			layer.vertices.Sort((o1, o2) =>
			{
				double value1 = primary[o1.Index];
				double value2 = primary[o2.Index];
				if (value1 == value2)
				{
					return secondary[o1.Index].CompareTo(secondary[o2.Index]);
				}
				return value1.CompareTo(value2);
			});
		}

		private AngleManipulationContext CreateSketchLayering()
		{
			// Sketch radii and angles are measured around this estimated center rather than
			// mCenterPoint.
			PointD center = CalculateGrobZentralpunkt();
			double[] radii = new double[currentGraph.Nodes.Count];
			double[] angles = new double[currentGraph.Nodes.Count];
			foreach (Node node in currentGraph.Nodes)
			{
				PointD position = node.Layout.Center;
				radii[node.Index] = position.DistanceTo(center);
				double dx = position.X - center.X;
				double dy = position.Y - center.Y;
				angles[node.Index] = NormalizeAngle(Math.Atan2(dy, dx));
			}

			YList<Node> nodes = currentGraph.Nodes.ToYList();
			nodes.Sort((o1, o2) => radii[o1.Index].CompareTo(radii[o2.Index]));

			var rings = new Sequence<Ring>();
			rings.Add(new Ring(this, 0, 0));
			while (nodes.Count != 0)
			{
				Node node = nodes.Pop();
				Ring ring = rings[rings.Count - 1];
				// A node joins the current ring if its sketch radius is within half a ring spacing
				// of it; otherwise rings are added outward until one is. Example:
				// minimalLayerDistance 10 and maxDistToCenter 40 give spacing 50. Radius 20 stays
				// in ring 0, radius 30 goes to the ring at 50, and radius 130 adds rings at 50,
				// 100 and 150 and lands on 150.
				while (Math.Abs(radii[node.Index] - ring.radius) > (minimalLayerDistance + maxDistToCenter) / 2)
				{
					rings.Add(new Ring(this, ring.radius + minimalLayerDistance + maxDistToCenter, rings.Count));
					ring = rings[rings.Count - 1];
				}
				ring.vertices.Add(node);
			}

			for (int i = 0; i < rings.Count; i++)
			{
				Ring ring = rings[i];
				SortVertices(ring, angles, radii);
			}

			// These rings only fix an order: all nodes go into one set, inner rings first and each
			// ring by angle, and Connect lays them out again.
			VertexSet group = new VertexSet(this, 0);
			for (int i = 0; i < rings.Count; i++)
			{
				foreach (Node node in rings[i].vertices)
				{
					group.AddNode(node);
					nodeToSet[node] = group;
				}
			}
			return new AngleManipulationContext(radii, angles, group);
		}

		private VertexSet[] CreateVertexSetsWithProvidedNodeType(IMapper<Node, object> nodeTypes)
		{
			var typeToSet = new Dictionary<object, VertexSet>();
			var sets = new List<VertexSet>();
			int index = 0;
			// Private sentinel so that nodes with a null type share one set.
			object noType = new object();
			foreach (Node node in currentGraph.Nodes)
			{
				object type = nodeTypes[node] ?? noType;
				VertexSet set = null;
				if (typeToSet.ContainsKey(type))
				{
					set = typeToSet[type];
					set.AddNode(node);
				}
				else
				{
					// Sets are indexed in order of first appearance; the index breaks distanceSum
					// ties in the Connect queue.
					set = new VertexSet(this, node, index);
					sets.Add(set);
					index++;
					typeToSet[type] = set;
				}
				nodeToSet[node] = set;
			}
			VertexSet[] result = sets.ToArray();
			SortByComponents(result, nodeToSet);
			return result;
		}

		/// <summary>
		/// Within each set, finds components joined by edges whose ends share that set, using a
		/// depth-first stack. A node reached along an edge's direction gets its parent's order
		/// value plus 1, and a node reached against it gets minus 1; e.g. a→b←c starting at a gives
		/// a 0, b 1, c 0. Each set is then sorted so that components with the smaller summed node
		/// length come first, ties by component id. Nodes within one component follow their order
		/// values.
		/// </summary>
		private void SortByComponents(VertexSet[] sets, IMapper<Node, VertexSet> setMapper)
		{
			int[] orderInComponent = new int[currentGraph.Nodes.Count];
			int[] componentIds = new int[currentGraph.Nodes.Count];
			Array.Fill(componentIds, -1);
			int componentId = -1;
			foreach (Node node in currentGraph.Nodes)
			{
				if (componentIds[node.Index] == -1)
				{
					componentId++;
					componentIds[node.Index] = componentId;
					orderInComponent[node.Index] = 0;
					YList<Node> stack = new YList<Node>();
					stack.Push(node);
					while (stack.Count != 0)
					{
						Node current = stack.Pop();
						foreach (Edge edge in current.Edges)
						{
							Node opposite = edge.Opposite(current);
							if (componentIds[opposite.Index] == -1 && setMapper[opposite] == setMapper[current])
							{
								componentIds[opposite.Index] = componentId;
								orderInComponent[opposite.Index] = orderInComponent[current.Index] + (edge.Source == current ? 1 : -1);
								stack.Push(opposite);
							}
						}
					}
				}
			}

			// Component ids run from 0 to componentId, so there are componentId + 1 sizes.
			double[] componentSizes = new double[componentId + 1];
			foreach (Node node in currentGraph.Nodes)
			{
				componentSizes[componentIds[node.Index]] += ConvertRadiusToNodeLength(GetMaximumRadius(node));
			}

			Comparison<Node> comparison = (o1, o2) =>
			{
				int component1 = componentIds[o1.Index];
				int component2 = componentIds[o2.Index];
				if (component1 == component2)
				{
					return orderInComponent[o1.Index].CompareTo(orderInComponent[o2.Index]);
				}
				int result = componentSizes[component1].CompareTo(componentSizes[component2]);
				if (result == 0)
				{
					return component1.CompareTo(component2);
				}
				return result;
			};
			for (int i = 0; i < sets.Length; i++)
			{
				sets[i].vertices.Sort(comparison);
			}
		}

		/// <summary>
		/// Dissolves thin outer rings by growing inner rings until they can absorb the outer ring's
		/// nodes.
		/// </summary>
		private void MakeCompact(List<Ring> rings)
		{
			if (rings.Count <= 1)
			{
				return;
			}
			Ring last = rings[rings.Count - 1];
			int start = ExcludeCenterFromCompaction ? 1 : 0;
			// Runs while the outermost ring uses less than half its circumference and more than
			// one ring remains from start outward. Example: a last ring of radius 100 (length
			// about 628.3) that uses 200 is dissolved.
			while (last.CalculateMaximumRadiusSum() - last.radiusSum < 0.5 * last.CalculateMaximumRadiusSum() && rings.Count > start + 1)
			{
				while (last.vertices.Count > 0)
				{
					double minScale = double.MaxValue;
					int minIndex = -1;
					// For each candidate ring, the factor is the radius it needs to take the next
					// ring's first node divided by its current radius, never below 1; the smallest
					// factor wins.
					for (int i = start; i < rings.Count - 1; i++)
					{
						Ring ring = rings[i];
						Node next = rings[i + 1].vertices.First;
						double scale = ring.GetScalingFor(next) / ring.radius;
						scale = Math.Max(scale, 1);
						if (minScale > scale)
						{
							minScale = scale;
							minIndex = i;
						}
					}
					// Reached when no factor is below double.MaxValue, for instance when every
					// factor is NaN.
					if (minIndex == -1)
					{
						throw new InvalidOperationException("Compact node placement not possible.");
					}
					for (int i = 0; i < rings.Count; i++)
					{
						// Every ring is scaled by the same factor plus a small margin, so the
						// chosen ring has room and all radii keep their ratios.
						rings[i].IncreaseRadius(minScale + 0.0001);
					}
					// When the center holds one node and was the ring that grew, every other ring
					// is moved outward by the center's new radius.
					if (minIndex == 0 && rings[0].vertices.Count == 1)
					{
						double centerRadius = rings[0].radius;
						for (int i = 1; i < rings.Count; i++)
						{
							rings[i].PushToRadius(centerRadius);
						}
					}
					// From the grown ring outward, each ring takes nodes from the front of the
					// next ring while its free length still covers adding the next ring's first
					// node. Ring 0 is never a source here, so CenterRing.RemoveNode is not
					// reached.
					for (int i = minIndex; i < rings.Count - 1; i++)
					{
						Ring inner = rings[i];
						Ring outer = rings[i + 1];
						if (outer.vertices.Count != 0)
						{
							Node first = outer.vertices.First;
							while (inner.radiusSum >= inner.CalculateMinimumSizeOfLayerWithNodeAdittion(first))
							{
								inner.AddNode(outer.RemoveNode());
								if (outer.vertices.Count == 0)
								{
									break;
								}
								first = outer.vertices.First;
							}
						}
					}
				}
				// The emptied ring is dropped; its inner neighbour becomes the outer ring, so its
				// nodes are measured with the labeled extents from then on.
				rings.RemoveAt(rings.Count - 1);
				last = rings[rings.Count - 1];
				last.isOuter = true;
			}
		}

		private void EqualizeAngles(List<Ring> rings)
		{
			for (int i = 0; i < rings.Count; i++)
			{
				Ring ring = rings[i];
				YList<Node> nodes = ring.vertices;
				// A center ring with one node puts that node exactly on the center; any other
				// non-empty ring is spread by PlaceLayer.
				if (i == 0 && nodes.Count == 1)
				{
					nodes.First.Layout.SetCenter(mCenterPoint.X, mCenterPoint.Y);
				}
				else if (nodes.Count != 0)
				{
					PlaceLayer(ring);
				}
			}
		}

		internal void PlaceLayer(Ring layer)
		{
			double radius = layer.radius;
			YList<Node> nodes = layer.vertices;
			// Starting half a node length before startAngle offsets the half node length added
			// back for the first node; the first center then lands at startAngle plus its space
			// before.
			double angle = startAngle - layer.ComputeMinDistanceRelativeToRadius(nodes.First) / (radius * 2);
			ICursor<Node> previousCursor = nodes.GetCursor();
			ICursor<Node> currentCursor = nodes.GetCursor();
			ICursor<Node> nextCursor = nodes.GetCursor();
			// previous starts at the last node and next one step ahead, so each pass sees the
			// current node with its two neighbours on the ring.
			previousCursor.ToLast();
			W3.CursorExtensions.CyclicNext(nextCursor);
			double[] nodeSpaces = new double[nodes.Count];
			double[] spacesBefore = new double[nodes.Count];
			double[] spacesAfter = new double[nodes.Count];
			int index = 0;
			double usedSpace = 0;
			while (currentCursor.Ok)
			{
				Node previous = previousCursor.Current;
				Node current = currentCursor.Current;
				Node next = nextCursor.Current;
				double spaceBefore = CalculateDistanceBetweenNodes(previous, current, layer.radius) / 2;
				double nodeSpace = layer.ComputeMinDistanceRelativeToRadius(current);
				double spaceAfter = CalculateDistanceBetweenNodes(current, next, layer.radius) / 2;
				spacesBefore[index] = spaceBefore;
				nodeSpaces[index] = nodeSpace;
				spacesAfter[index] = spaceAfter;
				usedSpace += spaceBefore + nodeSpace + spaceAfter;
				index++;
				W3.CursorExtensions.CyclicNext(previousCursor);
				currentCursor.Next();
				W3.CursorExtensions.CyclicNext(nextCursor);
			}
			// The unused arc is spread evenly after each node. Example: four equal nodes each
			// needing node length a and gap g use 4(a+g), and every step adds (a+g)/R plus the
			// leftover share, which is exactly π/2.
			double gapAngle = (2 * Math.PI * radius - usedSpace) / nodes.Count / radius;
			index = 0;
			foreach (Node node in nodes)
			{
				angle += spacesBefore[index] / radius;
				angle += nodeSpaces[index] / (2 * radius);
				double x = Math.Cos(angle) * radius;
				double y = Math.Sin(angle) * radius;
				node.Layout.SetCenter(mCenterPoint.X + x, mCenterPoint.Y + y);
				angle += nodeSpaces[index] / (2 * radius);
				angle += spacesAfter[index] / radius;
				angle += gapAngle;
				index++;
			}
		}

		/// <summary>
		/// Maps Atan2 results from (-π, π] into [0, 2π); e.g. -π/2 becomes 3π/2.
		/// </summary>
		private static double NormalizeAngle(double angle)
		{
			if (!(angle < 0))
			{
				return angle;
			}
			return 2 * Math.PI + angle;
		}

		/// <summary>
		/// Walks from the first node forward, or from the last node backward, while nodes belong to
		/// the same set as the starting node. Returns the run's two end nodes in ring order, first
		/// then second.
		/// </summary>
		internal Pair GetSetBoundary(Ring layer, bool fromEnd)
		{
			Node start = !fromEnd ? layer.vertices.First : layer.vertices.Last;
			VertexSet set = nodeToSet[start];
			Node end = start;
			ICursor<Node> cursor = layer.vertices.GetCursor();
			if (fromEnd)
			{
				cursor.ToLast();
			}
			while (cursor.Ok)
			{
				Node node = cursor.Current;
				if (nodeToSet[node] != set)
				{
					break;
				}
				end = node;
				if (fromEnd)
				{
					cursor.Previous();
				}
				else
				{
					cursor.Next();
				}
			}
			return new Pair(!fromEnd ? start : end, !fromEnd ? end : start);
		}

		private double GetSetMiddleAngle(Ring layer, bool fromEnd)
		{
			Pair boundary = GetSetBoundary(layer, fromEnd);
			PointD firstCenter = ((Node)boundary.First).Layout.Center;
			PointD secondCenter = ((Node)boundary.Second).Layout.Center;
			double firstAngle = NormalizeAngle(Math.Atan2(firstCenter.Y - mCenterPoint.Y, firstCenter.X - mCenterPoint.X));
			double secondAngle = NormalizeAngle(Math.Atan2(secondCenter.Y - mCenterPoint.Y, secondCenter.X - mCenterPoint.X));
			// A first angle above the second means the run crosses angle 0. Example: 350° and 10°
			// average to 180°, and adding π gives 360°, the true middle at 0.
			if (firstAngle > secondAngle)
			{
				return (firstAngle + secondAngle) / 2 + Math.PI;
			}
			return (firstAngle + secondAngle) / 2;
		}

		/// <summary>
		/// True when the last node of the ring belongs to set.
		/// </summary>
		private bool EndsWithSet(Ring layer, VertexSet set)
		{
			return nodeToSet[layer.vertices.Last].Equals(set);
		}

		/// <summary>
		/// Subtracts angle from each node's angle around the center and puts the node back on the
		/// ring radius, so a positive angle turns the ring backward.
		/// </summary>
		private void TurnLayerAngleToStart(Ring layer, double angle)
		{
			foreach (Node node in layer.vertices)
			{
				PointD center = node.Layout.Center;
				double nodeAngle = NormalizeAngle(Math.Atan2(center.Y - mCenterPoint.Y, center.X - mCenterPoint.X)) - angle;
				double x = Math.Cos(nodeAngle) * layer.radius;
				double y = Math.Sin(nodeAngle) * layer.radius;
				node.Layout.SetCenter(mCenterPoint.X + x, mCenterPoint.Y + y);
			}
		}

		/// <summary>
		/// Goes from the outermost ring inward. When a ring ends with the set the next outer ring
		/// began with, it is turned so the middle of that trailing run matches the middle of the
		/// outer ring's leading run. A center ring with one node is skipped and leaves the
		/// reference unchanged.
		/// </summary>
		private void CompensateCenterDeviation(List<Ring> rings)
		{
			double previousAngle = 0;
			VertexSet previousSet = null;
			for (int i = rings.Count - 1; i >= 0; i--)
			{
				Ring ring = rings[i];
				if (i != 0 || ring.vertices.Count != 1)
				{
					if (i != rings.Count - 1 && EndsWithSet(ring, previousSet))
					{
						double delta = GetSetMiddleAngle(ring, true) - previousAngle;
						TurnLayerAngleToStart(ring, delta);
					}
					previousAngle = GetSetMiddleAngle(ring, false);
					previousSet = nodeToSet[ring.vertices.First];
				}
			}
		}

		private void Connect(VertexSet[] vertexSets, List<Ring> rings)
		{
			// Sets are ordered by ascending distanceSum, then by index, so two sets never compare
			// equal.
			var queue = new W3.TreeSet<VertexSet>(W3.IEnumerableExtensions.CreateComparer<VertexSet>((set1, set2) =>
			{
				int result = set1.distanceSum.CompareTo(set2.distanceSum);
				if (result != 0)
				{
					return result;
				}
				return set1.index - set2.index;
			}));
			queue.AddAll(vertexSets);
			// The center ring radius is half the largest node extent.
			var centerRing = new CenterRing(this, maxDistToCenter / 2);
			rings.Add(centerRing);
			while (!queue.IsEmpty())
			{
				Ring outer = rings[rings.Count - 1];
				bool placed = false;
				// Places the first set, in queue order, whose estimated length fits the current
				// outer ring's free length. If none fits, the smallest set is placed anyway and
				// opens new rings as needed.
				foreach (VertexSet set in queue)
				{
					if (set.CalculateAbstractLayerSize(outer) < outer.radiusSum)
					{
						PlaceVertexSet(set, rings);
						placed = true;
						queue.Remove(set);
						break;
					}
				}
				if (!placed)
				{
					VertexSet first = queue.First();
					queue.Remove(first);
					PlaceVertexSet(first, rings);
				}
			}
			// Marks the outermost ring so its nodes use the labeled extents.
			rings[rings.Count - 1].isOuter = true;
		}

		/// <summary>
		/// Adds the set's nodes in order to the current outer ring. The center takes only one node;
		/// the next node opens a ring at half of maxDistToCenter plus minimalLayerDistance,
		/// matching the center's own radius of half that value. A ring without room opens one at
		/// full spacing. Example: maxDistToCenter 40 and minimalLayerDistance 10 give radii 20, 50,
		/// 100 and 150.
		/// </summary>
		private void PlaceVertexSet(VertexSet set, List<Ring> rings)
		{
			Ring ring = rings[rings.Count - 1];
			foreach (Node node in set.vertices)
			{
				double neededSpace = ring.CalculateMinimumSizeOfLayerWithNodeAdittion(node);
				if (ring.IsCenter && ring.vertices.Count != 0)
				{
					ring = new Ring(this, ring.radius + minimalLayerDistance + maxDistToCenter / 2, ring.index + 1);
					rings.Add(ring);
				}
				else if (ring.radiusSum < neededSpace)
				{
					ring = new Ring(this, ring.radius + minimalLayerDistance + maxDistToCenter, ring.index + 1);
					rings.Add(ring);
				}
				ring.AddNode(node);
			}
		}

		/// <summary>
		/// All nodes form one set with index 0, sorted by NodeOrder.
		/// </summary>
		private VertexSet[] CreateVertexSetsWithNodeOrder()
		{
			VertexSet set = new VertexSet(this, 0);
			foreach (Node node in currentGraph.Nodes)
			{
				set.AddNode(node);
				nodeToSet[node] = set;
			}
			set.vertices.Sort(NodeOrder);
			return new[] { set };
		}

		private void SortByDistanceFromPeriphery(YList<Node> nodes)
		{
			Node startNode = null;
			// In-degree counts the whole graph, not just this list; ties keep the first node
			// found.
			int maxInDegree = -1;
			foreach (Node node in nodes)
			{
				int inDegree = node.InDegree;
				if (inDegree > maxInDegree)
				{
					maxInDegree = inDegree;
					startNode = node;
				}
			}

			IMapper<Node, int> layerIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
			// The mapper filled by this call from startNode is read as a layer number, and the
			// list node with the largest one becomes the start of the second pass.
			W3.BfsLayerer.OXn1(currentGraph, new YList<Node>(startNode), layerIds, TraversalDirection.Undirected, 0);

			Node farthestNode = null;
			int maxLayer = -1;
			foreach (Node node in nodes)
			{
				int layer = layerIds[node];
				if (layer > maxLayer)
				{
					farthestNode = node;
					maxLayer = layer;
				}
			}

			IMapper<Node, int> distances = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
			W3.BfsLayerer.OXn1(currentGraph, new YList<Node>(farthestNode), distances, TraversalDirection.Undirected, 0);
			// The list ends up sorted by ascending distance from that far node.
			W3.CollectionUtils.Sort(nodes, (n1, n2) => distances[n1] - distances[n2]);
		}

		private VertexSet[] CreateVertexSetsWithBFSLayering()
		{
			// Each breadth-first layer becomes one set, with the layer number as its index.
			YList<Node>[] bfsLayers = BfsLayering.GetLayers(currentGraph, null);
			VertexSet[] sets = new VertexSet[bfsLayers.Length];
			for (int i = 0; i < bfsLayers.Length; i++)
			{
				YList<Node> layer = bfsLayers[i];
				VertexSet set = new VertexSet(this, layer, i);
				SortByDistanceFromPeriphery(set.vertices);
				sets[i] = set;
				foreach (Node node in layer)
				{
					nodeToSet[node] = set;
				}
			}
			return sets;
		}

		/// <summary>
		/// Rounds a to the grid 1/b; with b = 10000, 1.23456 becomes 1.2346. NaN becomes 0, and
		/// values beyond the long range are clamped to the long limits.
		/// </summary>
		private static double DistanceNormalizationHelper(double a, double b)
		{
			double value = Math.Floor(a * b + 0.5);

			if (double.IsNaN(value))
			{
				return 0;
			}
			if (value >= long.MaxValue)
			{
				return long.MaxValue;
			}
			if (value <= long.MinValue)
			{
				return long.MinValue;
			}
			return value / b;
		}

		[CanBeNull]
		static InsetsD? GetPossibleNodeInsetsFromMapper([NotNull] Node node, [CanBeNull] IMapper<Node, InsetsD?> marginProvider)
		{
			// Null when no margin mapper is registered; otherwise the node's entry.
			return marginProvider?[node];
		}

		private void InitializeComputationMaps()
		{
			nodeToRadiusInformation = currentGraph.CreateNodeDataMap<double>();
			nodeToLabeledNodeRadiusInformation = currentGraph.CreateNodeDataMap<double>();
			// One calculator pair serves all nodes; the Origin of the position-aware calculator is
			// moved for each node in InitializeComputationMapFor.
			var horizontal =
			  new PositionAwareHorizontalLabelCalculator(
				currentGraph,
				mNodeLabelSpace,
				new PointD(0, 0),
				minimalNodeDistances,
				true
			  );
			var compensator =
			  new HorizontalLabelPlacement(currentGraph, mNodeLabelSpace);
			IMapper<Node, InsetsD?> marginProvider =
			  currentGraph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
			foreach (Node node in currentGraph.Nodes)
			{
				InitializeComputationMapFor(node, horizontal, compensator, marginProvider);
			}
		}

		private void InitializeComputationMapFor(Node node,
		  PositionAwareHorizontalLabelCalculator horizontal,
		  HorizontalLabelPlacement computeNodeLabelCompensation,
		  [CanBeNull] IMapper<Node, InsetsD?> marginProvider)
		{
			PointD center = node.Layout.Center;
			double width = node.Layout.Width;
			double height = node.Layout.Height;

			double distANodeExtent;
			// The base extent is the larger side for a node without a margin entry while ring
			// layers are on, otherwise the diagonal rounded to four decimals. Example: a 30 by 40
			// node gives 40 or 50.
			if (createRingLayers)
			{
				var possibleInsets = GetPossibleNodeInsetsFromMapper(node, marginProvider);
				if (possibleInsets != null)
				{
					distANodeExtent = DistanceNormalizationHelper(Math.Sqrt(width * width + height * height), 10000);
				}
				else
				{
					distANodeExtent = Math.Max(width, height);
				}
			}
			else
			{
				distANodeExtent = DistanceNormalizationHelper(Math.Sqrt(width * width + height * height), 10000);
			}

			// The spaced extent adds minimalNodeDistance, so the maps below never hold less than
			// this value.
			double distBNodeExtent = distANodeExtent + minimalNodeDistance;
			var optionalInsets = GetPossibleNodeInsetsFromMapper(node, marginProvider);

			// With margins, the extent grows to the diameter of a centered box enclosing the
			// margin bounds.
			if (optionalInsets != null)
			{
				var boundsOfNode = W3.NodeMarginSupport.GetBoundsWithMargins(currentGraph, node);
				distANodeExtent = Math.Max(distANodeExtent, GetDistanceToCenterFor(center, boundsOfNode));
			}

			switch (this.NodeLabelPlacement)
			{
				// With labels ignored, both maps hold the same node-only extent.
				case RadialNodeLabelPlacement.Ignore:
					nodeToRadiusInformation[node] = Math.Max(distANodeExtent, distBNodeExtent);
					nodeToLabeledNodeRadiusInformation[node] = Math.Max(distANodeExtent, distBNodeExtent);
					break;
				default:
					// Here labels, if any, are folded into the base extent directly, and both maps
					// get the same value.
					if (!LabelsExist() || this.NodeLabelPlacement == RadialNodeLabelPlacement.Horizontal)
					{
						foreach (NodeLabel label in node.Labels)
						{
							var boundingBox = label.Layout.GetBounds();
							distANodeExtent = Math.Max(distANodeExtent, GetDistanceToCenterFor(center, boundingBox));
						}
						nodeToRadiusInformation[node] = Math.Max(distANodeExtent, distBNodeExtent);
						nodeToLabeledNodeRadiusInformation[node] = Math.Max(distANodeExtent, distBNodeExtent);
					}
					else
					{
						// The origin is placed one unit from the node center in Y, so the
						// calculator measures the label for that direction.
						var anchoredPoint = new PointD(node.Layout.CenterX, node.Layout.CenterY - 1);
						horizontal.Origin = anchoredPoint;
						horizontal.SetIgnoreSelfLoops(true);
						var labelledRectangleOfNode = horizontal.FetchLabelPositionFor(node);
						// A null result means no label rectangle, and only the node extents count.
						var fallbackOfNodeLabelRadius = labelledRectangleOfNode == null ? 0 : labelledRectangleOfNode.Height;
						nodeToLabeledNodeRadiusInformation[node] = Math.Max(distANodeExtent, Math.Max(distBNodeExtent, fallbackOfNodeLabelRadius));
						horizontal.SetIgnoreSelfLoops(false);

						LabelCalculator computationStrategy;
						if (this.NodeLabelPlacement != RadialNodeLabelPlacement.RayLikeLeaves)
						{
							computationStrategy = horizontal;
						}
						else
						{
							computationStrategy = computeNodeLabelCompensation;
						}
						var nodeRectangle = computationStrategy.FetchLabelPositionFor(node);
						// The rectangle's diagonal is used as its extent.
						var fallbackOfLabelRadius = nodeRectangle == null ? 0 : Math.Sqrt(nodeRectangle.Width * nodeRectangle.Width + nodeRectangle.Height * nodeRectangle.Height);
						nodeToRadiusInformation[node] = Math.Max(distANodeExtent, Math.Max(distBNodeExtent, fallbackOfLabelRadius));
					}
					break;
			}
		}

		/// <summary>
		/// Doubles the farthest X and Y offsets from center to the rectangle's edges and takes the
		/// diagonal: the diameter of a centered box that encloses the rectangle. Example: center
		/// (0,0) and a rectangle spanning x -5 to 15 and y 0 to 10 give 30 and 20, so about
		/// 36.0555.
		/// </summary>
		private double GetDistanceToCenterFor(PointD center, RectD rectangle)
		{
			var diffX = Math.Max(Math.Abs(center.X - rectangle.X), Math.Abs(center.X - (rectangle.X + rectangle.Width))) * 2;
			var diffY = Math.Max(Math.Abs(center.Y - rectangle.Y), Math.Abs(center.Y - (rectangle.Y + rectangle.Height))) * 2;
			return DistanceNormalizationHelper(Math.Sqrt(diffX * diffX + diffY * diffY), 10000);
		}

		internal double GetMaximumRadius(Node node)
		{
			return Math.Max(nodeToRadiusInformation[node], nodeToLabeledNodeRadiusInformation[node]);
		}

		private double GetMinRadius(Node node)
		{
			// Half the larger extent; serves as a node's radius in all gap computations.
			return GetMaximumRadius(node) / 2;
		}

		internal double ConvertRadiusToNodeLength(double angle)
		{
			// Multiplies by π/3 (2π/6); e.g. 30 gives about 31.42. Used only as a size weight for
			// ordering sets and components.
			return (Math.PI * 2) / 6 * angle;
		}

		/// <summary>
		/// Here radius is the node's radius and distance is the ring radius R. The root term is the
		/// chord cut from the ring by a circle of the node's radius centered on the ring, and
		/// GetAngle turns it into arc length. Example: R 10 and node radius 10 give a chord of
		/// about 17.32 and an arc of about 20.94. A node radius above 2R makes the root NaN, which
		/// GetAngle turns into 0.
		/// </summary>
		internal static double CircleSegmentLength(double radius, double distance)
		{
			var deltaDistance = 1 / distance * Math.Sqrt(4 * Math.Pow(distance, 4) - Math.Pow(2 * distance * distance - radius * radius, 2));
			return GetAngle(distance, deltaDistance);
		}

		/// <summary>
		/// Returns the arc length on a circle of the given radius spanned by a chord of the given
		/// length: r times 2·asin(d/2r). Example: r 10 and d 10 give 10π/3, about 10.47. Clamping
		/// the ratio makes chords longer than the diameter give half the circumference.
		/// </summary>
		internal static double GetAngle(double radius, double distance)
		{
			distance = DistanceNormalizationHelper(distance, 10000);
			var alpha = Math.Asin(Math.Max(-1, Math.Min(1, distance / (2 * radius)))) * 2;
			return (2 * Math.PI * radius / (Math.PI * 2)) * alpha;
		}

		/// <summary>
		/// Free arc between two neighbouring nodes on a ring of the given radius: the arc spanned
		/// by their summed radii minus half of each node's own covered arc.
		/// </summary>
		internal double CalculateDistanceBetweenNodes(Node node1,
		  Node node2, double radius)
		{
			var radiusOfFirst = GetMinRadius(node1);
			var radiusOfSecond = GetMinRadius(node2);
			var radiusSum = radiusOfFirst + radiusOfSecond;
			return GetAngle(radius, radiusSum) -
			  CircleSegmentLength(radiusOfFirst, radius) / 2 -
			  CircleSegmentLength(radiusOfSecond, radius) / 2;
		}

		private bool LabelsExist()
		{
			// True only for Consider, Horizontal and RayLikeLeaves.
			return NodeLabelPlacement == RadialNodeLabelPlacement.Consider ||
			  NodeLabelPlacement == RadialNodeLabelPlacement.Horizontal ||
			  NodeLabelPlacement == RadialNodeLabelPlacement.RayLikeLeaves;
		}

		#region Nested type: VertexSet

		/// <summary>
		/// A group of nodes that Connect places as a unit; its vertex order is the order in which
		/// nodes enter the rings.
		/// </summary>
		private sealed class VertexSet
		{
			/// <summary>
			/// The nodes of this set.
			/// </summary>
			internal YList<Node> vertices;
			/// <summary>
			/// Sum of ConvertRadiusToNodeLength over members; the primary key of the Connect queue.
			/// </summary>
			internal double distanceSum;
			/// <summary>
			/// Tie-breaker in the Connect queue; must differ between sets.
			/// </summary>
			internal readonly int index;
			readonly CompactDiskLayout layoutAlgorithm;

			public VertexSet(CompactDiskLayout layoutAlgorithm, int index)
			{
				this.layoutAlgorithm = layoutAlgorithm;
				vertices = new YList<Node>();
				distanceSum = 0;
				this.index = index;
			}

			public VertexSet(CompactDiskLayout layoutAlgorithm, YList<Node> vertices, int index)
			{
				this.layoutAlgorithm = layoutAlgorithm;
				this.vertices = vertices;
				this.index = index;
				foreach (Node node in vertices)
				{
					distanceSum += layoutAlgorithm.ConvertRadiusToNodeLength(layoutAlgorithm.GetMaximumRadius(node));
				}
			}

			public VertexSet(CompactDiskLayout layoutAlgorithm, Node node, int index)
			{
				this.layoutAlgorithm = layoutAlgorithm;
				vertices = new YList<Node>(node);
				this.index = index;
				distanceSum += layoutAlgorithm.ConvertRadiusToNodeLength(layoutAlgorithm.GetMaximumRadius(node));
			}

			public void AddNode(Node node)
			{
				if (vertices == null)
				{
					vertices = new YList<Node>(node);
				}
				else
				{
					vertices.Add(node);
				}

				// Each added node grows distanceSum, so the queue order reflects the final
				// membership.
				distanceSum += layoutAlgorithm.ConvertRadiusToNodeLength(layoutAlgorithm.GetMaximumRadius(node));
			}

			/// <summary>
			/// Estimates the length the whole set would take on the given ring: each node's own arc
			/// plus the gap to its successor, with the last node wrapping around to the first.
			/// </summary>
			internal double CalculateAbstractLayerSize(Ring ring)
			{
				if (vertices.Count == 0)
				{
					return 0;
				}
				if (vertices.Count == 1)
				{
					return ring.ComputeMinDistanceRelativeToRadius(vertices.First);
				}
				double angleSum = 0;
				ICursor<Node> iterator = vertices.GetCursor();
				ICursor<Node> offsetIterator = vertices.GetCursor();
				W3.CursorExtensions.CyclicNext(offsetIterator);
				while (iterator.Ok)
				{
					Node v0 = iterator.Current;
					Node v1 = offsetIterator.Current;
					angleSum += ring.ComputeMinDistanceRelativeToRadius(v0);
					angleSum += layoutAlgorithm.CalculateDistanceBetweenNodes(v0, v1, ring.radius);
					iterator.Next();
					W3.CursorExtensions.CyclicNext(offsetIterator);
				}
				return angleSum;
			}
		}

		#endregion

		#region Nested type: Ring

		/// <summary>
		/// One circle of the layout. radiusSum tracks free circumference; nodes are kept in
		/// placement order.
		/// </summary>
		internal class Ring
		{
			internal int index;
			internal double radius;
			/// <summary>
			/// Free length left on this ring; starts at the full circumference and shrinks as nodes
			/// are added.
			/// </summary>
			internal double radiusSum;
			/// <summary>
			/// The nodes on this layer.
			/// </summary>
			internal YList<Node> vertices;
			/// <summary>
			/// Outer rings measure nodes with the labeled extents.
			/// </summary>
			internal bool isOuter;
			readonly CompactDiskLayout layoutAlgorithm;

			internal Ring(CompactDiskLayout layoutAlgorithm, double radius, int index)
			{
				this.layoutAlgorithm = layoutAlgorithm;
				this.radius = radius;
				this.index = index;
				radiusSum = CalculateMaximumRadiusSum();
				isOuter = false;

				vertices = new YList<Node>();
			}

			public virtual bool IsOuter()
			{
				return isOuter;
			}

			internal void ComputeRadiusSum()
			{
				// Circumference minus the chord-based length of the current nodes at the current
				// radius.
				radiusSum = CalculateMaximumRadiusSum() - CalculateMinDistanceOfOuterLayer(radius, null);
			}

			internal void IncreaseRadius(double ratio)
			{
				// Radius is multiplied, so MakeCompact passes a scale factor, not a target radius.
				radius *= ratio;
				ComputeRadiusSum();
			}

			internal void PushToRadius(double toPush)
			{
				radius += toPush;
				ComputeRadiusSum();
			}

			/// <summary>
			/// Node's own arc plus half the gap to each of the two given neighbours.
			/// </summary>
			internal double ConnectedDistance(Node node0, Node node, Node node2)
			{
				return ComputeMinDistanceRelativeToRadius(node) + layoutAlgorithm.CalculateDistanceBetweenNodes(node0, node, radius) / 2 +
				  layoutAlgorithm.CalculateDistanceBetweenNodes(node2, node, radius) / 2;
			}

			/// <summary>
			/// Extra length needed to add node between the last and first nodes: its own arc plus
			/// gaps to both, minus the gap that used to close the circle. With one node present
			/// both gaps go to that node and nothing is subtracted; on an empty ring only the
			/// node's arc counts.
			/// </summary>
			internal double CalculateMinimumSizeOfLayerWithNodeAdittion(Node node)
			{
				double size = ComputeMinDistanceRelativeToRadius(node);
				if (vertices.Count != 0)
				{
					double toFirst = layoutAlgorithm.CalculateDistanceBetweenNodes(vertices.First, node, radius);
					double toLast = layoutAlgorithm.CalculateDistanceBetweenNodes(vertices.Last, node, radius);
					size += toFirst + toLast;
				}
				if (vertices.Count > 1)
				{
					size -= layoutAlgorithm.CalculateDistanceBetweenNodes(vertices.First, vertices.Last, radius);
				}
				return size;
			}

			public void AddNode(Node o)
			{
				// The space is charged before the check, so a failing add throws with the node
				// already in the list.
				radiusSum -= CalculateMinimumSizeOfLayerWithNodeAdittion(o);
				vertices.Add(o);
				if (radiusSum < 0)
				{
					throw new InvalidOperationException("Not enough space on circle");
				}
			}

			public virtual Node RemoveNode()
			{
				// Returns the freed length to radiusSum using the measure AddNode charged.
				Node o = vertices.Pop();
				radiusSum += CalculateMinimumSizeOfLayerWithNodeAdittion(o);
				return o;
			}

			internal double CalculateMaximumRadiusSum()
			{
				return radius * 2 * Math.PI;
			}

			/// <summary>
			/// Radius at which used length plus next0's added length would equal the circumference.
			/// Example: radius 10 (length 62.83), free length 20 and an added length of 30 give
			/// 72.83 / 2π, about 11.59. If the chord-based measure at that radius still exceeds the
			/// circumference, the radius is found by bisection instead.
			/// </summary>
			internal double GetScalingFor(Node next0)
			{
				var usageFactor = (CalculateMinimumSizeOfLayerWithNodeAdittion(next0) - radiusSum + CalculateMaximumRadiusSum()) / 
								  (Math.PI * 2); //this determines the radius needed to place next0 into this layer
				var desiredLayerSize = Math.PI * 2 * usageFactor;

				if (CalculateMinDistanceOfOuterLayer(usageFactor, next0) > desiredLayerSize)
				{
					usageFactor = CalculateMinRadiusThreshold(next0, usageFactor);
				}
				return usageFactor;
			}

			/// <summary>
			/// Chooses which of the two extent maps applies, depending on whether this ring is
			/// outer.
			/// </summary>
			private double CalculateMinimumSizeNeededFor(Node node)
			{
				if (!IsOuter())
				{
					return layoutAlgorithm.nodeToRadiusInformation[node];
				}
				return layoutAlgorithm.nodeToLabeledNodeRadiusInformation[node];
			}

			private double ComputeRadiusOfNode(Node node)
			{
				return CalculateMinimumSizeNeededFor(node)/2;
			}

			/// <summary>
			/// Bisects between init and the sum of all node radii, including next, down to a width
			/// of 1. It returns the upper bound, the smallest radius found whose chord-based length
			/// fits the circumference.
			/// </summary>
			internal double CalculateMinRadiusThreshold(Node next, double init)
			{
				double precision = 1;
				double start = init;
				double end = 0;
				foreach (Node node in vertices)
				{
					end += ComputeRadiusOfNode(node);
				}
				end += ComputeRadiusOfNode(next);
				// For the center ring the summed radii can be at or below init, so the bounds are
				// swapped to keep start below end.
				if (IsCenter && end <= start)
				{
					//swap start and end, this can happen for the center ring
					var invalidStart = start;
					start = end;
					end = invalidStart;
				}
				while (end - start > precision)
				{
					var middle = start + (end - start)/2;
					var outerLayerMin = 2*Math.PI*middle;
					if (CalculateMinDistanceOfOuterLayer(middle, next) <= outerLayerMin)
					{
						end = middle;
					}
					else
					{
						start = middle;
					}
				}

				return end;
			}

			/// <summary>
			/// Total length the ring's nodes need on a circle of radiusToFit, taken from chords
			/// equal to the summed radii of neighbours in cyclic order. If o is given, it is
			/// counted as inserted between last and first, replacing the closing gap.
			/// </summary>
			private double CalculateMinDistanceOfOuterLayer(double radiusToFit, Node o)
			{
				if (vertices.Count == 0)
				{
					if (o == null)
					{
						return 0;
					}
					return ComputeMinDistanceRelativeToRadius(o, radiusToFit);
				}
				if (vertices.Count == 1)
				{
					if (o != null)
					{
						return GetAngle(radiusToFit,
						  ComputeRadiusOfNode(o) + ComputeRadiusOfNode(vertices.First));
					}
					return ComputeMinDistanceRelativeToRadius(vertices.First, radiusToFit);
				}
				else
				{
					double result = 0;
					ICursor<Node> positionIterator = vertices.GetCursor();
					ICursor<Node> offsetIterator = vertices.GetCursor();
					offsetIterator.Next();
					while (offsetIterator.Ok)
					{
						Node v0 = positionIterator.Current;
						Node v1 = offsetIterator.Current;
						result += GetAngle(radiusToFit,
						  ComputeRadiusOfNode(v0) + ComputeRadiusOfNode(v1));
						positionIterator.Next();
						offsetIterator.Next();
					}
					if (o != null)
					{
						result += GetAngle(radiusToFit,
						  ComputeRadiusOfNode(o) + ComputeRadiusOfNode(vertices.First));
						result += GetAngle(radiusToFit,
						  ComputeRadiusOfNode(o) + ComputeRadiusOfNode(vertices.Last));
					}
					else
					{
						result += GetAngle(radiusToFit, ComputeRadiusOfNode(vertices.First) + ComputeRadiusOfNode(vertices.Last));
					}
					return result;
				}
			}

			internal double ComputeMinDistanceRelativeToRadius(Node node)
			{
				return ComputeMinDistanceRelativeToRadius(node, radius);
			}

			private double ComputeMinDistanceRelativeToRadius(Node node, double radius)
			{
				return CircleSegmentLength(ComputeRadiusOfNode(node), radius);
			}

			internal virtual bool IsCenter => false;
		}

		#endregion

		#region Nested type: CenterRing

		/// <summary>
		/// Innermost ring with index 0. Connect places at most one node in it, while MakeCompact
		/// may add more when ExcludeCenterFromCompaction is off.
		/// </summary>
		private class CenterRing : Ring
		{
			public CenterRing(CompactDiskLayout layoutAlgorithm, double radius) : base(layoutAlgorithm, radius, 0)
			{
			}

			internal override bool IsCenter => true;

			public override Node RemoveNode()
			{
				// MakeCompact only takes nodes from rings beyond the chosen index, so the center
				// is never asked to give one up.
				throw new NotSupportedException("This operation is not supported for the center circle");
			}

			public override bool IsOuter()
			{
				// A center holding exactly one node is never treated as outer, so that node keeps
				// the unlabeled extent.
				return vertices.Count != 1 && isOuter;
			}
		}

		#endregion

		#region Nested type: AngleManipulationContext

		/// <summary>
		/// Sketch measurements from CreateSketchLayering, indexed by Node.Index, together with the
		/// single set holding all nodes in sketch order.
		/// </summary>
		private sealed class AngleManipulationContext
		{
			internal readonly double[] radii;
			internal readonly double[] angles;
			internal readonly VertexSet group;

			public AngleManipulationContext(double[] radii, double[] angles, VertexSet group)
			{
				this.radii = radii;
				this.angles = angles;
				this.group = group;
			}
		}

		#endregion
	}
}
