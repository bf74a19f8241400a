/*
 * Lays a graph out on concentric circles, using a hierarchical layout for layering and ordering
 * and then turning its layers into rings. ApplyLayout runs the stage stack around ApplyLayoutCore.
 * ApplyLayoutCore picks center nodes, turns edges outward, assigns layers (breadth-first, given
 * IDs or dendrogram depths), enlarges nodes for margins and labels, and runs the inner
 * hierarchical layout with a sequencer that collects the circles. AssignCoordinates then builds a
 * tree of node and bend items over those circles, alternates sector and radius computation, places
 * nodes and bends in polar coordinates and routes each edge with a router chosen by style.
 * Afterwards node sizes, edge directions and every data key changed during the run are put back,
 * and edges may get extra control points or smoothing. State shared between these steps lives in
 * instance fields such as rootNode, componentIds, bundleParents and previousLayerIndices, which
 * the steps fill during a call and read later in it.
 */
namespace zaldaNia.Layout.Radial
{
	using zaldaNia.Geometry;
	/// <summary>
	/// 	<para>
	/// Implements the 'Radial' layout style.
	/// </para>
	/// 	<para>
	/// This algorithm places the nodes on concentric circles around the center of the layout.
	/// The nodes of each circle have the same distance from the origin, but their distances
	/// to their neighbors on the circle are not necessarily the same.
	/// Each node reserves a sector of the next circle for its children.
	/// </para>
	/// 	<para>
	/// The layering can be configured to produce either <see cref="F:zaldaNia.Layout.Radial.RadialLayeringStrategy.Dendrogram">Dendrogram</see> style layouts or
	/// <see cref="F:zaldaNia.Layout.Radial.RadialLayeringStrategy.Bfs">breadth-first</see> layouts.
	/// </para>
	/// 	<para>
	/// This algorithm natively places node labels for the ray-like and horizontal
	/// <see cref="T:zaldaNia.Layout.Radial.RadialNodeLabelPlacement">placement modes</see>.
	/// </para>
	/// 	<para>
	/// Edge labels are placed by a generic edge labeling stage
	/// (see <see cref="T:zaldaNia.Layout.Labeling.GenericLabeling">GenericLabeling</see>) which is part
	/// of the <see cref="P:zaldaNia.Layout.Radial.RadialLayout.LayoutStages">layout stages</see>.
	/// </para>
	/// 	<para>
	/// Note, that ports will always be placed by a wrapper stage.
	/// </para>
	/// </summary>
	public class RadialLayout : ILayoutAlgorithm
	{
		/// <summary>
		/// A data key providing the <see cref="T:System.Comparison`1">Comparison</see>
		/// implementations used to sort the outgoing edges for each node.
		/// </summary>
		/// <remarks>
		/// If not specified the outgoing edges will not be sorted.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>> OutEdgeComparisonDataKey=W3.bXdP.fX7r;
		
		/// <summary>
		/// A data key that marks which nodes should be placed in the center.
		/// </summary>
		/// <remarks>
		/// If no data is registered for this key, the center nodes are determined
		/// by the <see cref="P:zaldaNia.Layout.Radial.RadialLayout.CenterNodesPolicy">center nodes policy</see>.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> CenterNodesDataKey=W3.bXdP.PX78;
		
		/// <summary>
		/// A data key that gives access to extra node placement information.
		/// </summary>
		/// <remarks>
		/// If a mapper is registered under this key, it will be populated after the
		/// layout has been applied.
		/// It maps each node of the graph to a
		/// <see cref="T:zaldaNia.Layout.Radial.RadialLayout.NodePlacementResult">NodePlacementResult</see>
		/// that holds extra placement information for this node,
		/// e.g., the index of the circle the node is on, or its offset from the circle midpoint.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<NodePlacementResult> NodePlacementResultDataKey=W3.bXdP.EX7O;
		
		/// <summary>
		/// Internal key under which AssignBundleParents publishes bundleParents during bundling;
		/// ApplyLayoutCore removes the entry right after W3.RadialEdgeBundler has run.
		/// </summary>
		internal static readonly zaldaNia.Layout.Graph.NodeDataKey<zaldaNia.Layout.Graph.Node> wWB7=W3.bXdP.VX7o;
		
		/// <summary>
		/// 	<para>
		/// A data key that associates a layer index with every node.
		/// </para>
		/// 	<para>
		/// The nodes with the smallest index are placed in the center; the indices
		/// are used as given layers for the layering of the graph.
		/// </para>
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<int> LayerIdDataKey=W3.bXdP.nX7P;
		
		/// <summary>
		/// 	<para>
		/// The node placement result data corresponding to a node.
		/// </para>
		/// </summary>
		public sealed class NodePlacementResult
		{
			/// <summary>
			/// Backing fields for the read-only public view; callers outside this assembly cannot
			/// set them, and in this file PlaceNode fills them.
			/// </summary>
			private int circleIndex;
			
			private double radius;
			
			/// <summary>
			/// Holds the node's absolute position, because the circles are centered on the origin
			/// and PlaceNode stores the polar point itself here.
			/// </summary>
			private zaldaNia.Geometry.PointD centerOffset;
			
			/// <summary>
			/// Stored in degrees after ToSectorStartDegrees has converted the end of the internal
			/// sector; see PlaceNode.
			/// </summary>
			private double sectorStart;
			
			private double sectorSize;
			
			/// <summary>
			/// Callers outside the assembly cannot create instances; PlaceNode creates one per
			/// node, and only when a result mapper is registered.
			/// </summary>
			internal NodePlacementResult()
			{
			}
			
			/// <summary>
			/// The index of the circle this node is placed on.
			/// </summary>
			public int CircleIndex { get { return circleIndex; } internal set {circleIndex = value;} }
			
			/// <summary>
			/// The radius, i.e., the distance from the origin to the circle the node
			/// is placed on.
			/// </summary>
			public double Radius { get { return radius; } internal set {radius = value;} }
			
			/// <summary>
			/// Provides the offset of the node center from the circle midpoint.
			/// </summary>
			public zaldaNia.Geometry.PointD CenterOffset { get { return centerOffset; } internal set {centerOffset = value;} }
			
			/// <summary>
			/// The start angle of the circle sector the node is placed in.
			/// </summary>
			public double SectorStart { get { return sectorStart; } internal set {sectorStart = value;} }
			
			/// <summary>
			/// The size of the circle sector the node is placed in.
			/// </summary>
			public double SectorSize { get { return sectorSize; } internal set {sectorSize = value;} }
		}

		/// <summary>
		/// Per-node summary of the stacked node labels, computed by ReserveLabelSpace for the
		/// ray-like and horizontal modes and read by GetMaximumLabelExtent and PlaceNodeLabels;
		/// nodes without labels get no entry.
		/// </summary>
		private sealed class LabelInfo
		{
			/// <summary>
			/// Width of the widest label; ray-like labels claim this much radial room plus
			/// NodeLabelSpacing when radii are computed.
			/// </summary>
			internal double MaximumWidth;

			/// <summary>
			/// Sum of the label heights plus one NodeLabelSpacing between neighbours; heights 10
			/// and 12 with spacing 2 give 24.
			/// </summary>
			internal double TotalHeight;

			/// <summary>
			/// Whether the stack stays upright instead of following the ray; upright stacks add no
			/// radial label space in GetMaximumLabelExtent.
			/// </summary>
			internal bool Horizontal;
		}

		/// <summary>
		/// Added to each node's diagonal in xW68, so every node claims this much extra width on its
		/// circle.
		/// </summary>
		private double minimumNodeDistance = 10d;

		/// <summary>
		/// The minimum distance between two nodes.
		/// </summary>
		public double MinimumNodeDistance{get {return minimumNodeDistance; } set{if (value>=0.0) {minimumNodeDistance=value; } else {throw new System.ArgumentException("Distance may not be negative"); } } }

		/// <summary>
		/// Grid used by RoundRadius; 0 switches rounding off.
		/// </summary>
		private double layerSpacing = 25d;

		/// <summary>
		/// 	<para>
		/// The spacing between layers.
		/// </para>
		/// 	<para>
		/// The radii of the circles are rounded up to multiples of this value.
		/// If this value is 0.0, the radii are not rounded.
		/// </para>
		/// </summary>
		public double LayerSpacing{get {return layerSpacing; } set{if (value>=0.0) {layerSpacing=value; } else {throw new System.ArgumentException("Spacing value may not be negative"); } } }

		/// <summary>
		/// Lower bound for the gap between consecutive radii in AssignRadii and
		/// SpreadDendrogramCircles, where the larger of this and LayerSpacing is used.
		/// </summary>
		private double minimumLayerDistance = 100d;

		/// <summary>
		/// The smallest allowed distance between two consecutive circles of layers.
		/// </summary>
		public double MinimumLayerDistance{get {return minimumLayerDistance; } set{if (value>=0.0) {minimumLayerDistance=value; } else {throw new System.ArgumentException("Minimal layer distance may not be negative"); } } }

		/// <summary>
		/// Kept in degrees; AssignSectors and ComputeMinimumRadius convert it to radians.
		/// </summary>
		private double maximumChildSectorAngle = 180d;

		/// <summary>
		/// 	<para>
		/// The maximum angle that will be used to arrange children of a node.
		/// </para>
		/// 	<para>
		/// If the sum of the angles the children of a node would normally need 
		/// exceeds this value, they will be shrunk to fit in the sector. 
		/// </para>
		/// 	<para>
		/// If this value is 360 degrees there is no limitation. The default is 180 degrees.
		/// </para>
		/// </summary>
		public double MaximumChildSectorAngle{get {return maximumChildSectorAngle; } set{if (value<0.0) {throw new System.ArgumentException("Child sector size may not be negative"); } else if (value>360.0) {throw new System.ArgumentException("Child sector size must be less or equal to 360 degrees"); } else {maximumChildSectorAngle=value; } } }

		/// <summary>
		/// Number of AssignSectors/AssignRadii rounds after the first radius pass, because sector
		/// sizes depend on radii and radii depend on sector sizes.
		/// </summary>
		private readonly int sectorRefinementRounds = 2;

		/// <summary>
		/// Used as the inner hierarchical layout's MinimumLayerDistance (times 6, giving 150) and
		/// as ArcSegmentLength for the polar edge routers.
		/// </summary>
		private readonly double arcRoutingDistance = 25d;

		/// <summary>
		/// Handed to polar edge routers as MinimalBendAngle; the setter keeps it between 0 and 90
		/// degrees.
		/// </summary>
		private double minimumBendAngle = 5d;

		/// <summary>
		/// The minimum required angle within a sequence of bends, under which
		/// they will be removed.
		/// </summary>
		public double MinimumBendAngle{get {return minimumBendAngle; } set{if (value<0d) {throw new System.ArgumentException("Minimum Bend Angle must be positive"); } else if (value>90d) {throw new System.ArgumentException("Minimum Bend Angle must be less or equal to 90 degrees"); } else {minimumBendAngle=value; } } }
		
		/// <summary>
		/// Forwards arcRoutingFlag to the polar routers as ConsiderRingOffsets in RouteEdges.
		/// </summary>
		private bool ArcRoutingFlag
		{
			get { return arcRoutingFlag; }
		}

		/// <summary>
		/// Turned into an angle per circle in PlaceDummy (MinimumEdgeDistance / (2 · radius)) to
		/// space the bend points of edges that cross the same circle.
		/// </summary>
		private double minimumEdgeDistance = 50d;

		/// <summary>
		/// 	<para>
		/// The minimum allowed distance between consecutively routed edges
		/// between two nodes.
		/// </para>
		/// 	<para>
		/// If a child sector has a large angle such that many edges
		/// can be routed through, this distance will be enforced and may result
		/// in larger layout.
		/// </para>
		/// </summary>
		public double MinimumEdgeDistance{get {return minimumEdgeDistance; } set{if (minimumEdgeDistance>=0.0) {minimumEdgeDistance=value; } else {throw new System.ArgumentException("Distance may not be negative"); } } }

		/// <summary>
		/// Used between stacked labels and between a node and its ray-like labels, both when space
		/// is reserved and when labels are placed.
		/// </summary>
		private double nodeLabelSpacing = 2d;

		/// <summary>
		/// 	<para>
		/// The minimum distance between a node and its node labels.
		/// </para>
		/// 	<para>
		/// This option is only taken into account for the ray-like and horizontal node label placements.
		/// </para>
		/// </summary>
		public double NodeLabelSpacing{get {return nodeLabelSpacing; } set{if (value>=0.0) {nodeLabelSpacing=value; } else {throw new System.ArgumentException("Node label spacing may not be negative"); } } }

		/// <summary>
		/// Extra gap between the outer edge of one ring and the inner edge of the next, beyond the
		/// rings' own offsets, used unless label space is larger: 4 for dendrograms and 50
		/// otherwise.
		/// </summary>
		internal virtual double dNio()
		{
			return LayeringStrategy==RadialLayeringStrategy.Dendrogram ? 4d : 50d;
		}

		private CenterNodesPolicy centerNodesPolicy = CenterNodesPolicy.WeightedCentrality;

		/// <summary>
		/// 	<para>
		/// The policy for automatically detecting suitable graph nodes for the first layer.
		/// </para>
		/// 	<para>
		/// The default value is <see cref="F:zaldaNia.Layout.Radial.CenterNodesPolicy.WeightedCentrality">CenterNodesPolicy.WeightedCentrality</see>.
		/// </para>
		/// </summary>
		public CenterNodesPolicy CenterNodesPolicy { get { return centerNodesPolicy; } set{centerNodesPolicy=value;} }

		/// <summary>
		/// Breadth-first by default; ApplyLayoutCore casts it to the hierarchical layering enum by
		/// numeric value unless layer IDs or dendrogram mode replace it with given layers.
		/// </summary>
		private RadialLayeringStrategy layeringStrategy = RadialLayeringStrategy.Bfs;

		/// <summary>
		/// The algorithm used for the layering of the graph.
		/// </summary>
		public RadialLayeringStrategy LayeringStrategy { get { return layeringStrategy; } set{layeringStrategy=value;} }

		/// <summary>
		/// Selects the router in GetEdgeRouter and the post-processing in AddControlPoints and
		/// SmoothCurvedEdges.
		/// </summary>
		private RoutingStyle edgeRoutingStyle = RoutingStyle.Arc;

		/// <summary>
		/// The style that is used to route edges.
		/// </summary>
		public RoutingStyle EdgeRoutingStyle { get { return edgeRoutingStyle; } set{edgeRoutingStyle=value;} }

		/// <summary>
		/// Consider enlarges nodes by their label bounds; RayLike, RayLikeLeaves and Horizontal
		/// make this class reserve ring space and place the labels itself (see lW6t).
		/// </summary>
		private RadialNodeLabelPlacement nodeLabelPlacement = RadialNodeLabelPlacement.Consider;

		/// <summary>
		/// 	<para>
		/// The configuration to use for placement of node labels.
		/// </para>
		/// </summary>
		public RadialNodeLabelPlacement NodeLabelPlacement { get { return nodeLabelPlacement; } set{nodeLabelPlacement=value;} }

		private RadialEdgeLabelPlacement edgeLabelPlacement = RadialEdgeLabelPlacement.Generic;

		/// <summary>
		/// Determines how edge labels are placed by this layout.
		/// </summary>
		public RadialEdgeLabelPlacement EdgeLabelPlacement { get { return edgeLabelPlacement; } set{edgeLabelPlacement=value;} }

		/// <summary>
		/// Readonly and not assigned in the constructor, so it keeps its default of false.
		/// </summary>
		private readonly bool arcRoutingFlag;

		/// <summary>
		/// 	<para>
		/// Determines the distance between two child sectors.
		/// </para>
		/// 	<para>
		/// This option is only used in Dendrogram layout mode.
		/// </para>
		/// </summary>
		public double MinimumSectorDistance{get {return minimumSectorDistance; } set{minimumSectorDistance=value;} }

		/// <summary>
		/// Defaults to 0, which keeps UseSectorDistance false; AssignSectors adds it to
		/// MinimumNodeDistance to get the gap at dendrogram sector borders.
		/// </summary>
		private double minimumSectorDistance;

		/// <summary>
		/// 	<para>
		/// Determines whether routed edges receive additional control
		/// points (bends) that allow for edge fitting.
		/// </para>
		/// </summary>
		public bool CreateControlPoints{get {return createControlPoints; } set{createControlPoints=value;} }

		/// <summary>
		/// When false, ApplyLayoutCore runs SmoothCurvedEdges instead of AddControlPoints.
		/// </summary>
		private bool createControlPoints;

		/// <summary>
		/// Its default descriptor decides bundling for every edge that has no EdgeBundleDescriptor
		/// of its own.
		/// </summary>
		private readonly EdgeBundling edgeBundling;

		/// <summary>
		/// 	<para>
		/// Gets the configuration that controls the bundling of edges of the input
		/// graph.
		/// </para>
		/// 	<para>
		/// Bundling is only applied if more than one edge is specified to be bundled.
		/// </para>
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public EdgeBundling EdgeBundling => edgeBundling;

		/// <summary>
		/// Reused on every call; ApplyLayoutCore wraps one of its sequencers for the run and puts
		/// the original back at the end, so wrappers do not pile up across runs.
		/// </summary>
		private readonly zaldaNia.Layout.Hierarchical.HierarchicalLayout hierarchicalLayout;

		/// <summary>
		/// Layer constraints for automatic layering that is neither BFS nor dendrogram; created in
		/// ConfigureLayering and restored after the inner run.
		/// </summary>
		private zaldaNia.Layout.Hierarchical.LayoutGraphLayerConstraints layerConstraints;

		/// <summary>
		/// Writable copy created on demand by AddSequenceConstraints; restored and set back to null
		/// at the end of ApplyLayoutCore.
		/// </summary>
		private zaldaNia.Layout.Hierarchical.LayoutGraphSequenceConstraints sequenceConstraints;

		/// <summary>
		/// Given-layer mapping that was registered before this layout replaced it; it is put back
		/// when the run ends.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,int> previousLayerIndices;

		/// <summary>
		/// Connected-component index per node, filled by dW63 during component search and compared
		/// in AssignBundleParents.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> componentIds;

		/// <summary>
		/// Child-to-parent node map built by AssignBundleParents and disposed once bundling is
		/// done.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> bundleParents;

		/// <summary>
		/// True when more than one edge is bundled; ApplyLayoutCore sets it at the start of each
		/// run.
		/// </summary>
		private bool bundlingEnabled;

		/// <summary>
		/// The single center or single dendrogram root; in RayLike mode ReserveLabelSpace treats
		/// only this node's labels as upright.
		/// </summary>
		private zaldaNia.Layout.Graph.Node rootNode;

		/// <summary>
		/// Indexed by GetEdgeRouter from the RoutingStyle value; slot 3 (detour) serves Arc edges
		/// within one layer and slot 4 (arc) Arc edges between layers.
		/// </summary>
		private readonly W3.tWZc[] edgeRouters;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:zaldaNia.Layout.Radial.RadialLayout">RadialLayout</see> class.
		/// </summary>
		public RadialLayout()
		{
			edgeBundling = new EdgeBundling();

			rootNode = null;

			// This class places labels itself, so the inner hierarchical layout ignores them; its
			// layer distance is 6 × arcRoutingDistance.
			hierarchicalLayout = new zaldaNia.Layout.Hierarchical.HierarchicalLayout(){MinimumLayerDistance=arcRoutingDistance * 6d, EdgeLabelPlacement=zaldaNia.Layout.EdgeLabelPlacement.Ignore, NodeLabelPlacement=zaldaNia.Layout.NodeLabelPlacement.Ignore};

			// Polyline routing for the inner run only; RouteEdges later resets every edge path and
			// adds new bends.
			hierarchicalLayout.DefaultEdgeDescriptor.RoutingStyleDescriptor=new zaldaNia.Layout.Hierarchical.RoutingStyleDescriptor(zaldaNia.Layout.Hierarchical.RoutingStyle.Polyline, false);

			// Seven routers whose order matters, because GetEdgeRouter indexes this array by the
			// numeric RoutingStyle value.
			edgeRouters = new W3.tWZc[]{new W3.ArcEdgeRouter(), new W3.EmptyArcPoints(), new W3.PolylineEdgeRouter(), new W3.DetourEdgeRouter(), new W3.ArcEdgeRouter(), new W3.CircularArcPoints(), new W3.EmptyArcPoints()};
			// Fills the stage stack, so getters such as ComponentLayout return these instances
			// instead of adding new ones.
			ConfigureLayoutStages();
		}

		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Router.ParallelEdgeRouter">ParallelEdgeRouter</see> instance contained in this algorithm's <see cref="T:zaldaNia.Layout.LayoutStageStack">LayoutStageStack</see>.
		/// </summary>
		/// <remarks>
		/// If there is no such stage, a new one will be added to the layout stage stack.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.ParallelEdgeRouter ParallelEdgeRouter => LayoutStages.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>();
		
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Router.SelfLoopRouter">SelfLoopRouter</see> instance contained in this algorithm's <see cref="T:zaldaNia.Layout.LayoutStageStack">LayoutStageStack</see>.
		/// </summary>
		/// <remarks>
		/// If there is no such stage, a new one will be added to the layout stage stack.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.SelfLoopRouter SelfLoopRouter => LayoutStages.Get<zaldaNia.Layout.Router.SelfLoopRouter>();
		
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.ComponentLayout">ComponentLayout</see> instance contained in this algorithm's stage stack.
		/// </summary>
		/// <remarks>
		/// If there is no such stage, a new one will be added to the layout stage stack.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public ComponentLayout ComponentLayout => LayoutStages.Get<ComponentLayout>();
		
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Tree.TreeReductionStage">TreeReductionStage</see> instance contained in this algorithm's stage stack.
		/// </summary>
		/// <remarks>
		/// If there is no such stage, a new one will be added to the layout stage stack.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Tree.TreeReductionStage TreeReductionStage => LayoutStages.Get<zaldaNia.Layout.Tree.TreeReductionStage>();
		
		/// <summary>
		/// Gets the list of wrapper and core algorithms.
		/// </summary>
		/// <remarks>
		/// Initially the stack contains, in this order: port placement, group hiding,
		/// a disabled subgraph layout stage, a disabled component layout with packed circle
		/// arrangement, generic edge labeling, self-loop routing, parallel edge routing
		/// and a disabled tree reduction stage.
		/// </remarks>
		[zaldaNia.Annotations.NotNull]
		public LayoutStageStack LayoutStages => layoutStages;
		
		/// <summary>
		/// Built at field initialization so that ConfigureLayoutStages can append to it from the
		/// constructor.
		/// </summary>
		private readonly LayoutStageStack layoutStages = new LayoutStageStack();

		/// <summary>
		/// Appends the stages in wrapper order; each stage is created with a null core because
		/// LinkCoreLayouts links them around ApplyLayoutCore at layout time.
		/// </summary>
		private void ConfigureLayoutStages()
		{
			LayoutStages.Append(new PortPlacementStage(null));
			
			LayoutStages.Append(new zaldaNia.Layout.Grouping.GroupHidingStage(null));
			
			LayoutStages.Append(new SubgraphLayoutStage(null)
							{
				Enabled=false
			});
			
			
			LayoutStages.Append(new ComponentLayout(null)
							{
				Enabled=false, Style=ComponentArrangementStyle.PackedCircle
			});
			
			
			// Enabled by default; ApplyLayout adjusts it for each run through
			// W3.GenericLabelingConfiguration according to the label placement settings.
			LayoutStages.Append(new zaldaNia.Layout.Labeling.GenericLabeling()
							{
				Enabled=true, FillEmptyScope=false, StopDuration=System.TimeSpan.Zero
			});
			
			
			LayoutStages.Append(new zaldaNia.Layout.Router.SelfLoopRouter(null));
			
			LayoutStages.Append(new zaldaNia.Layout.Router.ParallelEdgeRouter(null));
			
			// Disabled by default; when enabled, the edges it sets aside to get a tree are routed
			// as straight lines.
			zaldaNia.Layout.Tree.TreeReductionStage treeReductionStage = new zaldaNia.Layout.Tree.TreeReductionStage(null)
			{
				Enabled=false, NonTreeEdgeRouter=new zaldaNia.Layout.Router.StraightLineEdgeRouter(null)
			};
			LayoutStages.Append(treeReductionStage);
		}

		/// <summary>
		/// Lays out the specified graph.
		/// </summary>
		/// <remarks>
		/// For details of this layout algorithm see <see cref="T:zaldaNia.Layout.Radial.RadialLayout">RadialLayout</see>.
		/// </remarks>
		public virtual void ApplyLayout([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// The restore token undoes the label configuration that the generic labeling configuration applies to the
			// stages, and it may be null.
			zaldaNia.Layout.Graph.RestoreToken restoreToken=W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, this.NodeLabelPlacement, this.EdgeLabelPlacement);
			
			// The stack is linked anew on every call with ApplyLayoutCore as the innermost step,
			// so stages enabled or replaced between calls take effect.
			LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, new System.Action<zaldaNia.Layout.Graph.LayoutGraph>(ApplyLayoutCore)).ApplyLayout(graph);
			
			// The labeling configuration is undone only after the whole stage chain has finished.
			if (restoreToken==null) {
				return;
			}
			
			restoreToken.Restore();
		}
		
		/// <summary>
		/// The actual layout method called in <see cref="M:zaldaNia.Layout.Radial.RadialLayout.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph)">ApplyLayout</see>
		/// after the layout stages have prepared the graph.
		/// </summary>
		protected internal void ApplyLayoutCore([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Returns before any data key is touched, so nothing has to be restored.
			if (graph.IsEmpty) {
				return;
			}
			
			// A registered LayerIdDataKey mapper switches to user-defined layering and also
			// decides the center nodes.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,int> layerIds=graph.Context.GetItemData<int>(LayerIdDataKey);
			
			bool hasLayerIds=layerIds!=null;
			
			// Edge groups and subcomponent descriptors are hidden during the inner run; the three
			// tokens bring them back at the end.
			zaldaNia.Layout.Graph.RestoreToken sourceGroupToken=graph.Context.HideItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
			
			zaldaNia.Layout.Graph.RestoreToken targetGroupToken=graph.Context.HideItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
			
			
			zaldaNia.Layout.Graph.RestoreToken subcomponentToken=graph.Context.HideItemData<zaldaNia.Layout.Hierarchical.SubcomponentDescriptor>(zaldaNia.Layout.Hierarchical.HierarchicalLayout.SubcomponentDescriptorDataKey);
			
			
			// Set only when bundling and the parallel edge router are both enabled.
			W3.MapperBase<zaldaNia.Layout.Graph.Edge, bool> parallelEdgesToken=null;
			
			EdgeBundling previousBundling=null;
			// Paired with the PopLayer call after the edge post-processing below.
			graph.Context.PushLayer(null);
			// Bundling needs at least two bundled edges; a single bundled edge leaves it off.
			bundlingEnabled=CountBundledEdges(graph, this.EdgeBundling) > 1;
			// Fresh for each run; dW63 fills it when it searches connected components.
			componentIds=zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
			if (bundlingEnabled) {
				// A bundling configuration already in the context is saved here and registered
				// again after the run.
				previousBundling=graph.Context.GetData<EdgeBundling>(W3.RadialEdgeBundler.EdgeBundlingDataKey);
				
				graph.Context.AddData<EdgeBundling>(W3.RadialEdgeBundler.EdgeBundlingDataKey, this.EdgeBundling);
				
				if (ParallelEdgeRouter.Enabled) {
					parallelEdgesToken=RestrictParallelEdgeRouting(graph);
				}
			}
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges=null;
			
			// Center nodes come from layer IDs, the CenterNodesDataKey mapper, or automatic
			// detection, in that priority.
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> centerNodes=dW63(graph, layerIds);
			// Layering setup and outward reversal happen only in this branch; otherwise
			// reversedEdges stays null.
			if (centerNodes.tRP!=0) {
				ConfigureLayering(graph, centerNodes, layerIds);
				
				reversedEdges=ReverseEdgesTowardsCenter(graph, centerNodes, hasLayerIds);
			}
			// The radial strategy value is cast to the hierarchical enum by its numeric value.
			zaldaNia.Layout.Hierarchical.LayeringStrategy layering=hasLayerIds ? zaldaNia.Layout.Hierarchical.LayeringStrategy.UserDefined : (zaldaNia.Layout.Hierarchical.LayeringStrategy)LayeringStrategy;
			
			// Dendrogram layers are computed here, after edges point outward, and handed over as
			// given layers.
			if (!hasLayerIds && LayeringStrategy==RadialLayeringStrategy.Dendrogram) {
				layering=zaldaNia.Layout.Hierarchical.LayeringStrategy.UserDefined;
				
				AssignDendrogramLayers(graph);
			}
			// Original sizes are saved because EnlargeNodes changes node sizes in place for the
			// inner layout and the ring spacing.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.SizeD> originalSizes=graph.CreateNodeDataMap<zaldaNia.Geometry.SizeD>();
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos=zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LabelInfo>();
			
			// Must come before the inner layout and AssignCoordinates, which read the enlarged
			// sizes; xW68 derives item widths from them.
			EnlargeNodes(graph, originalSizes, labelInfos);
			
			hierarchicalLayout.FromScratchLayeringStrategy=layering;
			
			W3.CircleCollectingSequencer sequencer;
			
			// Trees without given layer IDs get a tree layout first, and the inner layout then
			// works from that sketch so the tree's order is kept.
			bool fromSketch=W3.TreeAlgorithms.IsTree(graph, true);
			if (fromSketch && !hasLayerIds) {
				ApplyTreeLayout(graph);
				
				// The collecting sequencer wraps the sequencer of the chosen mode, so after the
				// inner run sequencer.Circles holds the layers as W3.RadialCircle objects.
				sequencer=new W3.CircleCollectingSequencer(hierarchicalLayout.Core.FixedElementsSequencer);
				
				hierarchicalLayout.Core.FixedElementsSequencer=sequencer;
				
				hierarchicalLayout.FromSketchMode=true;
			}  else {
				// Out-edge comparisons become sequence constraints only in this branch; the tree
				// branch hands them to TreeLayout instead.
				AddSequenceConstraints(graph);
				sequencer=new W3.CircleCollectingSequencer(hierarchicalLayout.Core.FromScratchSequencer);
				
				hierarchicalLayout.Core.FromScratchSequencer=sequencer;
				
				hierarchicalLayout.FromSketchMode=false;
			}
			// From-sketch runs give the coordinate assigner no time; other runs place no limit on
			// it.
			System.TimeSpan stopDuration=fromSketch ? System.TimeSpan.Zero : System.TimeSpan.MaxValue;
			
			hierarchicalLayout.CoordinateAssigner.StopDuration=stopDuration;
			
			hierarchicalLayout.ApplyLayout(graph);
			
			// Uses the inner layout's coordinates as a sketch and the enlarged sizes, then
			// overwrites every node position.
			AssignCoordinates(graph, sequencer.Circles, labelInfos);
			
			// Sizes are restored before labels are placed, so PlaceNodeLabels measures from the
			// real node outline.
			RestoreNodeSizes(graph, originalSizes);
			graph.DisposeDataMap<zaldaNia.Geometry.SizeD>(originalSizes);
			
			PlaceNodeLabels(graph, sequencer.Circles, labelInfos);
			sequencer.ResetCircles();
			
			// Pops in reverse push order, turning each reversed edge back to its input direction.
			if (reversedEdges!=null) {
				while (reversedEdges.tRP!=0) {
					zaldaNia.Layout.Graph.Edge edge=reversedEdges.Pop();
					graph.ReverseEdge(edge);
				}
			}
			// Each layering branch removes the data it installed, the BFS core nodes or the
			// given-layer indices, and puts back any mapping that was registered before.
			if (layering==zaldaNia.Layout.Hierarchical.LayeringStrategy.Bfs) {
				graph.Context.Remove<bool>(zaldaNia.Layout.Hierarchical.BfsLayerAssigner.CoreNodesDataKey);
			}  else if (layering==zaldaNia.Layout.Hierarchical.LayeringStrategy.UserDefined) {
				if (previousLayerIndices!=null) {
					graph.Context.AddItemData<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey, previousLayerIndices);
					
					previousLayerIndices=null;
				} else {
					graph.Context.Remove<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey);
				}
			}
			// Both constraint objects restore the context state they replaced; sequenceConstraints
			// is set to null so the next run makes a fresh copy.
			layerConstraints?.Restore();
			
			sequenceConstraints?.Restore();
			sequenceConstraints=null;
			// The bundler sees only bundled edges: all others are hidden while
			// W3.RadialEdgeBundler runs and shown again afterwards.
			if (bundlingEnabled) {
				zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, EdgeBundleDescriptor> bundleDescriptors=graph.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
				
				zaldaNia.Layout.Graph.LayoutGraphHider hider=new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
				
				foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
					if (!GetBundleDescriptor(edge, bundleDescriptors).Bundled) {
						hider.Hide(edge);
					}
				}
				W3.RadialEdgeBundler bundler=new W3.RadialEdgeBundler();
				
				bundler.ApplyLayout(graph);
				hider.UnhideAll();
				graph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(bundleParents);
				graph.Context.Remove<zaldaNia.Layout.Graph.Node>(wWB7);
			}
			// Control points and smoothing are alternatives; AddControlPoints and
			// SmoothCurvedEdges each act only on some routing styles.
			if (CreateControlPoints) {
				AddControlPoints(graph);
			}  else {
				SmoothCurvedEdges(graph);
			}
			parallelEdgesToken?.Restore();

			graph.Context.PopLayer();
			
			// Hidden data comes back after the context layer is popped, mirroring the order in
			// which it was hidden and the layer pushed.
			sourceGroupToken.Restore();
			targetGroupToken.Restore();
			
			subcomponentToken.Restore();
			if (bundlingEnabled) {
				graph.Context.Remove<EdgeBundling>(W3.RadialEdgeBundler.EdgeBundlingDataKey);
			}

			// The configuration found before the run is registered again.
			if (previousBundling!=null) {
				graph.Context.AddData<EdgeBundling>(W3.RadialEdgeBundler.EdgeBundlingDataKey, previousBundling);
			}
			
			// Puts the unwrapped sequencer back into the slot that was wrapped, using the same
			// test as the branch above.
			if (fromSketch && !hasLayerIds) {
				hierarchicalLayout.Core.FixedElementsSequencer=sequencer.CoreSequencer;
			}  else {
				hierarchicalLayout.Core.FromScratchSequencer=sequencer.CoreSequencer;
			}
		}

		private void ApplyTreeLayout(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// The radial out-edge comparisons are installed under the tree layout's key for this
			// call only.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Comparison<zaldaNia.Layout.Graph.Edge>> comparisons=graph.Context.GetItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(OutEdgeComparisonDataKey);
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Comparison<zaldaNia.Layout.Graph.Edge>> previousComparisons=graph.Context.GetItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey);
			
			
			if (comparisons!=null) {
				graph.Context.AddItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey, comparisons);
			}
			// Labels are ignored here; only the coordinates matter, as the later sketch.
			zaldaNia.Layout.Tree.TreeLayout treeLayout=new zaldaNia.Layout.Tree.TreeLayout(){EdgeLabelPlacement=zaldaNia.Layout.EdgeLabelPlacement.Ignore, NodeLabelPlacement=zaldaNia.Layout.NodeLabelPlacement.Ignore};
			
			zaldaNia.Layout.Tree.LevelAlignedSubtreePlacer subtreePlacer=new zaldaNia.Layout.Tree.LevelAlignedSubtreePlacer(null);
			// Dendrogram style follows the radial layering strategy.
			subtreePlacer.DendrogramStyle=LayeringStrategy==RadialLayeringStrategy.Dendrogram;
			treeLayout.DefaultSubtreePlacer=subtreePlacer;
			treeLayout.ApplyLayout(graph);
			// The tree key is restored or removed only if this call overwrote it.
			if (comparisons!=null) {
				if (previousComparisons!=null) {
					graph.Context.AddItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey, previousComparisons);
				}  else {
					graph.Context.Remove<System.Comparison<zaldaNia.Layout.Graph.Edge>>(zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey);
				}
			}
		}

		/// <summary>
		/// Adds interior points to edge paths depending on EdgeRoutingStyle; edges with the Curved
		/// style are left unchanged here.
		/// </summary>
		private void AddControlPoints(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			if (EdgeRoutingStyle==RoutingStyle.Polyline) {
				// Iterates over a copy of the edge list while edge paths are being replaced.
				foreach(zaldaNia.Layout.Graph.Edge edge in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Edge>(graph.Edges)) {
					zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path=W3.GraphPathHelpers.GetPathList(edge);
					
					// Edges with only two path points keep their path.
					if (path.Count > 2) {
						zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> newPath=new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
						for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell=path.FirstCell; cell!=null; cell=cell.Next) {
							zaldaNia.Geometry.PointD point=cell.Info;
							
							newPath.Add(point);
							if (cell.Next!=null) {
								zaldaNia.Geometry.PointD next=cell.Next.Info;
								
								// Two points are inserted per segment, computed by CXw3 from 0.33
								// and 0.77 of the vector to the next point, so a path of n points
								// grows to 3n − 2.
								newPath.Add(point.CXw3((next.X - point.X) * 0.33d,(next.Y - point.Y) * 0.33d));
								
								newPath.Add(point.CXw3((next.X - point.X) * 0.77d,(next.Y - point.Y) * 0.77d));
							}
						}
						
						W3.GraphPathHelpers.SetPath(edge, newPath);
					}
				}
			}  else if (EdgeRoutingStyle!=RoutingStyle.Curved) {
				// RadialPolyline: bends are fitted with curves at a maximum error of 3, then each
				// end gets two points toward the node center plus the center itself.
				if (EdgeRoutingStyle==RoutingStyle.RadialPolyline) {
					foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
						zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Bend> bends=edge.Bends;
						if (bends.Count > 0) {
							// Rewrites the edge path from its bend locations before curve fitting.
							W3.GraphPathHelpers.SetPathPoints(edge, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select<zaldaNia.Layout.Graph.Bend,zaldaNia.Geometry.PointD>((System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Bend>)bends, bend => bend.Location)));
						}
					}
					new CurveFittingStage(null)
					{
						MaximumError=3d
					}.ApplyLayout(graph);
					foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
						zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path=W3.GraphPathHelpers.GetPathList(edge);
						
						zaldaNia.Geometry.PointD last=path.Last;
						
						zaldaNia.Geometry.PointD first=path.First;
						
						zaldaNia.Geometry.PointD sourceCenter=edge.Source.Layout.Center;
						
						zaldaNia.Geometry.PointD targetCenter=edge.Target.Layout.Center;
						
						// AddFirst prepends, so after these three calls the path starts
						// sourceCenter, the 0.77 point, the 0.33 point, then the old first point;
						// the AddLast calls mirror this at the target.
						path.AddFirst(first.CXw3((sourceCenter.X - first.X) * 0.33d,(sourceCenter.Y - first.Y) * 0.33d));
						
						path.AddFirst(first.CXw3((sourceCenter.X - first.X) * 0.77d,(sourceCenter.Y - first.Y) * 0.77d));
						path.AddFirst(sourceCenter);
						
						path.AddLast(last.CXw3((targetCenter.X - last.X) * 0.33d,(targetCenter.Y - last.Y) * 0.33d));
						
						path.AddLast(last.CXw3((targetCenter.X - last.X) * 0.77d,(targetCenter.Y - last.Y) * 0.77d));
						path.AddLast(targetCenter);
						
						W3.GraphPathHelpers.SetPath(edge, path);
					}
				}  else {
					// All remaining styles get exact curve fitting with a maximum error of 0.
					new CurveFittingStage(null)
					{
						MaximumError=0d
					}.ApplyLayout(graph);
				}
			}
		}

		/// <summary>
		/// Changes only Curved edges: each path with more than two points is replaced by the result
		/// of W3.iHw.EK6.
		/// </summary>
		private void SmoothCurvedEdges(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			if (EdgeRoutingStyle==RoutingStyle.Curved) {
				foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
					zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path=W3.GraphPathHelpers.GetPathList(edge);
					
					if (path.Count > 2) {
						zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> smoothedPath=W3.iHw.EK6(path);
						
						W3.GraphPathHelpers.SetPath(edge, smoothedPath);
					}
				}
			}
		}

		private void AssignDendrogramLayers(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Sorted and then reversed, so each node is visited after all of its successors.
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> order=W3.TopologicalSorting.SortTopologically(graph);
			
			order.Reverse();
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> layers=zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
			
			int maximumDepth=0;
			foreach(zaldaNia.Layout.Graph.Node node in order) {
				// Each node pushes depth + 1 to its predecessors, so a node's depth becomes its
				// longest path down to a sink; entries start at the mapper's default, taken as 0
				// here: for a→b→c and a→d, c and d stay 0, b gets 1 and a gets 2.
				int depth=layers[node];
				foreach (zaldaNia.Layout.Graph.Node successor in node.Predecessors) {
					int successorDepth=System.Math.Max(layers[successor], depth + 1);
					
					maximumDepth=System.Math.Max(maximumDepth, successorDepth);
					
					layers[successor]=successorDepth;
				}
			}
			
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> roots=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
			foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
				// Layers count inward from the deepest level: sources get 0 and every other node
				// maximumDepth minus its depth, so every sink lands on the outer ring; in the
				// example a = 0, b = 1, c = 2 and d = 2.
				int layer=0;
				if (node.InDegree > 0) {
					layer=maximumDepth - layers[node];
				}
				layers[node]=layer;
				if (layer==0) {
					roots.Add(node);
				}
			}
			// A unique root becomes rootNode, which affects label orientation in RayLike mode.
			if (roots.Count==1) {
				rootNode=roots.First;
			}
			// The previous given-layer mapping is saved so ApplyLayoutCore can put it back.
			previousLayerIndices=graph.Context.GetItemData<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey);
			
			graph.Context.AddItemData<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey, layers);
		}

		private void AddSequenceConstraints(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Comparison<zaldaNia.Layout.Graph.Edge>> comparisons=graph.Context.GetItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(OutEdgeComparisonDataKey);
			if (comparisons==null) {
				return;
			}
			// For each node with a comparison, the targets of its non-self-loop out-edges are
			// chained in sorted order: sorted targets A, B, C give A before B and B before C.
			foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
				System.Comparison<zaldaNia.Layout.Graph.Edge> comparison=comparisons[node];
				if (comparison!=null) {
					if (sequenceConstraints==null) {
						// The copy is created at the first comparison; without any comparison
						// sequenceConstraints stays null.
						sequenceConstraints=zaldaNia.Layout.Hierarchical.LayoutGraphSequenceConstraints.CreateWritableCopy(graph);
					}
					zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> outEdges=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
					 foreach(zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
					 {
						if (!edge.SelfLoop) {
							outEdges.Add(edge);
						}
					 }
					outEdges.Sort(comparison);
					zaldaNia.Layout.Graph.Node previousTarget=null;
					foreach(zaldaNia.Layout.Graph.Edge edge in outEdges) {
						zaldaNia.Layout.Graph.Node target=edge.Target;
						if (previousTarget!=null) {
							sequenceConstraints.PlaceInOrder(previousTarget, target);
						}
						previousTarget=target;
					}
				}
			}
		}

		/// <summary>
		/// Returns the edge's own descriptor when one is registered and non-null, else the default
		/// descriptor of EdgeBundling.
		/// </summary>
		private EdgeBundleDescriptor GetBundleDescriptor(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,EdgeBundleDescriptor> bundleDescriptors)
		{
			if (bundleDescriptors==null || bundleDescriptors[edge]==null) {
				return this.EdgeBundling.DefaultBundleDescriptor;
			}
			return bundleDescriptors[edge];
		}

		/// <summary>
		/// Replaces the affected-edges data of the parallel edge router for this run so that only
		/// unbundled edges can be true; bundled edges get no entry, and the returned token brings
		/// the old mapping back.
		/// </summary>
		private W3.MapperBase<zaldaNia.Layout.Graph.Edge, bool> RestrictParallelEdgeRouting(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> affectedEdges=graph.Context.GetItemData<bool>(zaldaNia.Layout.Router.ParallelEdgeRouter.AffectedEdgesDataKey);
			
			bool hasAffectedEdges=affectedEdges!=null;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,EdgeBundleDescriptor> bundleDescriptors=graph.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
			
			EdgeBundleDescriptor defaultDescriptor=this.EdgeBundling.DefaultBundleDescriptor;
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> unbundledEdges=zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
			
			foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
				EdgeBundleDescriptor descriptor=defaultDescriptor;
				EdgeBundleDescriptor edgeDescriptor=bundleDescriptors != null ? bundleDescriptors[edge] : null;
				if (edgeDescriptor!=null) {
					descriptor=edgeDescriptor;
				}
				if (!descriptor.Bundled) {
					// An existing selection still applies to unbundled edges; without one, every
					// unbundled edge is affected.
					if (hasAffectedEdges) {
						unbundledEdges[edge]=affectedEdges[edge];
					}  else {
						unbundledEdges[edge]=true;
					}
				}
			}
			return graph.Context.MapItemData<bool>(zaldaNia.Layout.Router.ParallelEdgeRouter.AffectedEdgesDataKey, unbundledEdges);
		}

		/// <summary>
		/// Both EnlargeNodes and RestoreNodeSizes call this test, so within one run they agree on
		/// whether sizes are changed.
		/// </summary>
		private bool NeedsNodeEnlargement(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			return ConsidersNodeLabels() || lW6t() || W3.NodeMarginSupport.HasMargins(graph);
		}

		private void EnlargeNodes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Geometry.SizeD> originalSizes, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos)
		{
			if (NeedsNodeEnlargement(graph)) {
				foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
					// Starts from the node bounds including any margins.
					zaldaNia.Geometry.RectD bounds=W3.NodeMarginSupport.GetBoundsWithMargins(graph, node);
					// Consider grows the bounds to cover every label where it currently lies; the
					// ray-like and horizontal modes instead reserve a stacked area through
					// ReserveLabelSpace.
					if (!lW6t() && ConsidersNodeLabels())
					{
						foreach (zaldaNia.Layout.Graph.NodeLabel label in node.Labels)
						 {
							zaldaNia.Geometry.RectD labelBounds=zaldaNia.Geometry.OrientedRectangleExtensions.GetBounds(label.Layout);
							
							bounds=Union(bounds, labelBounds).Value;
						}
					}  else if (lW6t()) {
						bounds=ReserveLabelSpace(node, labelInfos, bounds);
					}
					// Stored for every node in this branch, matching RestoreNodeSizes, which reads
					// every node under the same condition.
					originalSizes[node]=new zaldaNia.Geometry.SizeD(node.Layout.Width, node.Layout.Height);
					
					ResizeNodeAroundCenter(node, bounds);
				}
			}
		}

		private zaldaNia.Geometry.RectD ReserveLabelSpace(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos, zaldaNia.Geometry.RectD bounds)
		{
			// Horizontal makes every stack upright, RayLikeLeaves only stacks of nodes with
			// out-edges, and any other mode (RayLike here) only the stack of rootNode.
			bool horizontal;
			if (this.NodeLabelPlacement==RadialNodeLabelPlacement.Horizontal) {
				horizontal=true;
			}  else if (this.NodeLabelPlacement==RadialNodeLabelPlacement.RayLikeLeaves) {
				horizontal=node.OutDegree!=0;
			}  else {
				horizontal=node==rootNode;
			}
			double totalHeight=0d;
			
			double maximumWidth=0d;
			zaldaNia.Layout.Graph.NodeLabel[] labels=zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.NodeLabel>(node.Labels);
			// Nodes without labels keep their bounds and get no LabelInfo.
			if (labels.Length==0) {
				return bounds;
			}
			// Heights are summed with one spacing between neighbours (10 and 12 with spacing 2
			// give 24), and the width is that of the widest label.
			for (int i=0; i < labels.Length; i++) {
				zaldaNia.Geometry.IOrientedRectangle labelLayout=labels[i].Layout;
				
				totalHeight+=labelLayout.Height;
				if (i > 0) {
					totalHeight+=nodeLabelSpacing;
				}
				maximumWidth=System.Math.Max(maximumWidth, labelLayout.Width);
			}
			LabelInfo labelInfo=new LabelInfo();
			
			labelInfo.Horizontal=horizontal;
			labelInfo.TotalHeight=totalHeight;
			labelInfo.MaximumWidth=maximumWidth;
			labelInfos[node]=labelInfo;
			zaldaNia.Geometry.RectD? labelArea=null;
			// Upright stacks are centered on the node and may widen it; ray-like stacks keep the
			// node's width and only grow its height, and only for nodes with out-edges or stacks
			// taller than twice the node.
			if (horizontal) {
				labelArea=new zaldaNia.Geometry.RectD(bounds.X + bounds.Width / 2d - maximumWidth / 2d, bounds.Y + bounds.Height / 2d - totalHeight / 2d, maximumWidth, totalHeight);
			}  else if (node.OutDegree > 0 || totalHeight > 2d * bounds.Height) {
				labelArea=new zaldaNia.Geometry.RectD(bounds.X, bounds.Y + bounds.Height / 2d - totalHeight / 2d, bounds.Width, totalHeight);
			}
			if (labelArea!=null) {
				bounds=Union(bounds, labelArea).Value;
			}
			return bounds;
		}

		private static void ResizeNodeAroundCenter(zaldaNia.Layout.Graph.Node node, zaldaNia.Geometry.RectD bounds)
		{
			zaldaNia.Geometry.PointD center=node.Layout.Center;
			
			double centerX=center.X;
			
			double centerY=center.Y;
			
			double left=bounds.X;
			
			double top=bounds.Y;
			
			// Half extents run from the unchanged center to the farther side, so the node grows
			// symmetrically: center x 50 with bounds from 30 to 80 gives max(20, 30) = 30 and
			// width 60; rounding to thousandths before Ceiling keeps 30.0000001 at 30 instead of
			// 31.
			double halfWidth=System.Math.Ceiling(RadialLayout.RoundToThousandths(System.Math.Max(centerX - left,left + bounds.Width - centerX)));
			
			double halfHeight=System.Math.Ceiling(RadialLayout.RoundToThousandths(System.Math.Max(centerY - top,top + bounds.Height - centerY)));
			node.Layout.SetSize(2d * halfWidth,2d * halfHeight);
			// The center is set again after SetSize so the node stays centered where it was.
			node.Layout.SetCenter(center.X, center.Y);
		}

		/// <summary>
		/// Rounds to three decimals: 2.0004 becomes 2.0 and 2.0006 becomes 2.001.
		/// </summary>
		private static double RoundToThousandths(double value)
		{
			return System.Math.Round(value * 1000d) / 1000d;
		}

		private void PlaceNodeLabels(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos)
		{
			// Only the ray-like and horizontal modes place labels here.
			if (!lW6t()) {
				return;
			}
			W3.MutableVector2D direction;
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem item=cell.Info;
					if (item is W3.RadialNodeItem) {
						zaldaNia.Layout.Graph.Node node=((W3.RadialNodeItem)item).OWBG();
						
						LabelInfo labelInfo=labelInfos[node];
						if (labelInfo!=null) {
							// Orientation here comes from the item's layer and children through
							// IsLabelHorizontal.
							bool horizontal=IsLabelHorizontal(item, layers.Length);
							zaldaNia.Geometry.PointD anchor=node.Layout.Center;
							W3.MutableVector2D ray=null;
							// Upright stacks run along the y axis; ray-like stacks run along the
							// unit normal of the ray from the origin to the node center, across
							// the ray.
							direction=new W3.MutableVector2D(0.0d,1.0d);
							if (!horizontal) {
								ray=new W3.MutableVector2D(anchor.X,anchor.Y);
								direction=W3.MutableVector2D.UnitNormal(ray);
							}
							double offset=labelInfo.TotalHeight / 2d;
							foreach(zaldaNia.Layout.Graph.NodeLabel label in node.Labels) {
								zaldaNia.Geometry.OrientedRectangle labelLayout=new zaldaNia.Geometry.OrientedRectangle(label.Layout);
								
								// The label's up vector is the negated stacking direction.
								W3.RectangleOps.SetUpVector(labelLayout, -direction.GetX(), -direction.GetY());
								if (!horizontal) {
									ray.Normalize();
									// Since xW68 adds MinimumNodeDistance to the diagonal, this
									// equals half the node diagonal plus NodeLabelSpacing plus
									// half this label's width, so the label's near end lies
									// NodeLabelSpacing beyond the half diagonal; xW68 sees the
									// restored node size here.
									double distance=(xW68(graph, node) - MinimumNodeDistance) / 2d + nodeLabelSpacing + labelInfo.MaximumWidth / 2d - (labelInfo.MaximumWidth - labelLayout.Width) / 2d;
									if (distance > 0d) {
										ray.Scale(distance);
										// Nodes without children move the label outward along the
										// ray; nodes with children move it inward toward the
										// center.
										if (item.children==null || item.children.Count==0) {
											anchor=W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)node.Layout.Center, ray);
										}  else {
											W3.MutableVector2D inwardRay=new W3.MutableVector2D(ray);
											
											inwardRay.Scale(-1.0d);
											
											anchor=W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)node.Layout.Center, inwardRay);
										}
									}
								}
								// Each label is shifted along the direction so that the stack is
								// centered on the anchor: heights 10 and 12 with spacing 2 start
								// at offset 12 and get shifts 7 and −6, so they span 2 to 12 and
								// −12 to 0 with a gap of 2.
								W3.MutableVector2D shift=new W3.MutableVector2D(direction);
								
								double shiftLength=offset - labelLayout.Height / 2d;
								
								if (shiftLength==0d) {
									labelLayout.Center=anchor;
								}  else {
									shift.Scale(shiftLength);
									
									labelLayout.Center=W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)anchor, shift);
								}
								offset-=labelLayout.Height;
								
								offset-=nodeLabelSpacing;
								
								label.Layout=labelLayout;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Horizontal keeps every label upright, RayLike only those on the center layer, and any
		/// other mode also those of items with children whose layer differs from layerCount.
		/// </summary>
		private bool IsLabelHorizontal(W3.RadialItem item, int layerCount)
		{
			int layer=item.layerIndex;
			if (this.NodeLabelPlacement==RadialNodeLabelPlacement.Horizontal) {
				return true;
			}
			if (this.NodeLabelPlacement==RadialNodeLabelPlacement.RayLike) {
				return layer==0;
			}
			return layer==0 || layer!=layerCount && item.children!=null && item.children.Count > 0;
		}

		/// <summary>
		/// Sets each node back to its saved size around its new center, under the same condition
		/// under which EnlargeNodes saved a size for every node.
		/// </summary>
		private void RestoreNodeSizes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Geometry.SizeD> originalSizes)
		{
			if (NeedsNodeEnlargement(graph)) {
				foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
					zaldaNia.Geometry.PointD center=node.Layout.Center;
					
					zaldaNia.Geometry.SizeD size=originalSizes[node];
					node.Layout.SetSize(size.Width, size.Height);
					node.Layout.SetCenter(center.X, center.Y);
				}
			}
		}

		/// <summary>
		/// Bounding box of two optional rectangles; when one is missing the other is returned, and
		/// null only when both are missing.
		/// </summary>
		private zaldaNia.Geometry.RectD? Union(zaldaNia.Geometry.RectD? first, zaldaNia.Geometry.RectD? second)
		{
			if (!first.HasValue || !second.HasValue) {
				zaldaNia.Geometry.RectD? existing=first;
				
				if (!existing.HasValue) {
					return second;
				}
				return existing;
			}
			zaldaNia.Geometry.RectD firstRect=first.Value;
			zaldaNia.Geometry.RectD secondRect=second.Value;
			double left=System.Math.Min(firstRect.X, secondRect.X);
			double right=System.Math.Max(firstRect.X + firstRect.Width, secondRect.X + secondRect.Width);
			double top=System.Math.Min(firstRect.Y, secondRect.Y);
			double bottom=System.Math.Max(firstRect.Y + firstRect.Height, secondRect.Y + secondRect.Height);
			return new zaldaNia.Geometry.RectD(left, top, right - left, bottom - top);
		}

		internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> dW63([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,int> layerIds)
		{
			// Given layer IDs take priority: the center is every node sharing the smallest ID.
			if (layerIds!=null) {
				return GetNodesWithMinimumLayerId(graph, layerIds);
			}
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> centerNodes=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,bool> markedCenterNodes=graph.Context.GetItemData<bool>(CenterNodesDataKey);
			
			int componentCount=0;
			// Without layer IDs, the nodes marked true under CenterNodesDataKey form the center.
			if (markedCenterNodes!=null) {
				foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
					if (markedCenterNodes[node]) {
						centerNodes.Add(node);
					}
				}
			}
			if (centerNodes.tRP!=0) {
				return centerNodes;
			}
			// With no marks, each connected component contributes one center found while the other
			// components are hidden; here rootNode is set only when the graph is connected.
			componentCount=W3.GraphConnectivity.FindConnectedComponents(graph, componentIds).Length;
			if (componentCount > 1) {
				W3.PartitionNodeHider<int> componentView=new W3.PartitionNodeHider<int>(graph, componentIds);
				
				for (int component=0; component < componentCount; component++) {
					componentView.GXNM((object)component);
					centerNodes.Add(FindCenterNode(graph));
				}
				componentView.YXNP();
			}  else {
				rootNode=FindCenterNode(graph);
				centerNodes.Add(rootNode);
			}
			return centerNodes;
		}

		/// <summary>
		/// One pass that keeps every node tied at the smallest ID: IDs a = 2, b = 1, c = 1 give [b,
		/// c], and a lower ID clears the list gathered so far.
		/// </summary>
		private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> GetNodesWithMinimumLayerId(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,int> layerIds)
		{
			int minimum=int.MaxValue;
			
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> result=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
			foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
				int layerId=layerIds[node];
				if (layerId < minimum) {
					result.Clear();
					result.Add(node);
					minimum=layerId;
				}  else if (layerId==minimum) {
					result.Add(node);
				}
			}
			return result;
		}

		/// <summary>
		/// Picks a center using only the edges kept by W3.SpanningTrees.SpanningTree. The other edges are removed
		/// for the computation and reinserted in finally, so the graph is restored even if center
		/// detection throws.
		/// </summary>
		private zaldaNia.Layout.Graph.Node FindCenterNode(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> keptEdges=W3.SpanningTrees.SpanningTree(graph);
			
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> removedEdges=zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Edge>(graph.Edges);
			
			// The removed edges are all edges outside the spanning tree, so the policies below
			// work on a tree.
			removedEdges.RemoveAll(keptEdges);
			foreach(zaldaNia.Layout.Graph.Edge edge in removedEdges) {
				graph.Remove(edge);
			}
			zaldaNia.Layout.Graph.Node center;
			try{
				// Policy values without a case of their own fall back to weighted centrality.
				switch(this.CenterNodesPolicy){
				case CenterNodesPolicy.Directed:
				center=W3.TreeAlgorithms.GetRoot(graph);
				break;
				case CenterNodesPolicy.Centrality:
				center=W3.TreeAlgorithms.GetCenterRoot(graph);
				break;
				case CenterNodesPolicy.WeightedCentrality:
				default:
				center=W3.TreeAlgorithms.GetCenter(graph, null);
				break;
				}
			}
			finally{
				foreach(zaldaNia.Layout.Graph.Edge edge in removedEdges) {
					graph.Reinsert(edge);
				}
			}
			return center;
		}

		private void ConfigureLayering(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IList<zaldaNia.Layout.Graph.Node> centerNodes, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,int> layerIds)
		{
			// Given layer IDs are installed as the hierarchical given layers, after saving any
			// mapping already registered.
			if (layerIds!=null) {
				previousLayerIndices=graph.Context.GetItemData<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey);
				graph.Context.AddItemData<int>(zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey, layerIds);
			}  else if (LayeringStrategy==RadialLayeringStrategy.Bfs) {
				// BFS layering starts from the center nodes, marked through a getter built on the
				// list's Contains.
				graph.Context.AddItemData<bool>(zaldaNia.Layout.Hierarchical.BfsLayerAssigner.CoreNodesDataKey, new zaldaNia.Utils.DataGetter<zaldaNia.Layout.Graph.Node,bool>(centerNodes.Contains), null);
			}  else {
				// Other strategies: centers go to the top layer and every other node is
				// constrained relative to the first center; dendrogram mode skips this because
				// AssignDendrogramLayers supplies given layers.
				zaldaNia.Layout.Graph.Node firstCenter=null;
				System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> centerSet=W3.ListHelpers.CreateHashSet<zaldaNia.Layout.Graph.Node>(centerNodes.Count);
				
				foreach(zaldaNia.Layout.Graph.Node node in centerNodes) {
					if (firstCenter==null) {
						firstCenter=node;
					}
					centerSet.Add(node);
				}
				if (LayeringStrategy!=RadialLayeringStrategy.Dendrogram) {
					layerConstraints=zaldaNia.Layout.Hierarchical.LayoutGraphLayerConstraints.CreateEmpty(graph);
					foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
						if (centerSet.Contains(node)) {
							layerConstraints.PlaceAtTop(node, 1);
						}  else {
							layerConstraints.PlaceInOrder(node, firstCenter, 1, 0, 1);
						}
					}
				}
			}
		}

		private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> ReverseEdgesTowardsCenter(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> centerNodes, bool hasLayerIds)
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> distances=graph.CreateNodeDataMap<int>();
			
			// Undirected BFS distances from the center nodes.
			W3.BfsLayerer.OXn1(graph, centerNodes, distances, zaldaNia.Analysis.TraversalDirection.Undirected, 0);
			
			foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
				// Edges whose target is nearer the center are reversed so they point outward;
				// edges between nodes at equal distance keep their direction.
				if (distances[edge.Target] < distances[edge.Source]) {
					reversedEdges.Push(edge);
				}
			}
			foreach(zaldaNia.Layout.Graph.Edge edge in reversedEdges) {
				W3.GraphPathHelpers.ReverseEdge(graph, edge);
			}
			// In dendrogram mode, cycle edges found by node order are reversed as well; reversing
			// an edge that was already reversed restores it, so it leaves the list, which then
			// holds exactly the edges whose direction differs from the input.
			if (!hasLayerIds && LayeringStrategy==RadialLayeringStrategy.Dendrogram) {
				zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> cycleEdges=W3.ArrayMappers.CreateEdgeMapper<bool>(new bool[graph.Edges.Count]);
				
				W3.FeedbackEdgeSet.FindCycleEdgesByNodeOrder(graph, cycleEdges);
				System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge> reversedSet=new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>(reversedEdges);
				
				foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
					if (cycleEdges[edge]) {
						if (reversedSet.Add(edge)) {
							reversedEdges.Push(edge);
						}  else {
							reversedEdges.Remove(edge);
						}
						W3.GraphPathHelpers.ReverseEdge(graph, edge);
					}
				}
			}
			graph.DisposeDataMap<int>(distances);
			return reversedEdges;
		}

		private void AssignCoordinates(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems=graph.CreateNodeDataMap<W3.RadialNodeItem>();
			
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies=graph.CreateEdgeDataMap<zaldaNia.Utils.YList<W3.RadialItem>>();
			
			// Builds the item tree and the per-edge dummy lists from the collected circles.
			BuildSectorTree(graph, layers, nodeItems, edgeDummies);
			// The first pass sets radii from ring offsets and spacing before any sector exists;
			// each following round computes sectors from the current radii and then radii from
			// those sectors.
			AssignRadii(layers, labelInfos);
			for (int round=0; round < sectorRefinementRounds; round++) {
				AssignSectors(layers);
				AssignRadii(layers, labelInfos);
			}
			if (LayeringStrategy==RadialLayeringStrategy.Dendrogram) {
				SpreadDendrogramCircles(layers, labelInfos);
			}
			// Places nodes and bends and routes edges; the two temporary item maps are disposed
			// afterwards.
			PlaceNodesAndEdges(graph, layers, nodeItems, edgeDummies);
			graph.DisposeDataMap<zaldaNia.Utils.YList<W3.RadialItem>>(edgeDummies);
			
			graph.DisposeDataMap<W3.RadialNodeItem>(nodeItems);
		}

		private void SpreadDendrogramCircles(W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, LabelInfo> labelInfos)
		{
			// Average spacing if the outer radius were split evenly: three layers with outer
			// radius 400 give 200.
			double averageDistance=layers[layers.Length - 1].GetRadius() / (layers.Length - 1);
			
			W3.RadialCircle previousLayer=null;
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				W3.RadialCircle layer=layers[layerIndex];
				double radius=layer.GetRadius();
				if (previousLayer!=null) {
					double labelSpace=GetLabelSpace(layers, labelInfos, layerIndex);
					
					double minimumDistance=System.Math.Max(MinimumLayerDistance,LayerSpacing);
					
					double requiredDistance=layer.GetRingOffset() + previousLayer.GetRingOffset() + System.Math.Max(dNio(), labelSpace);
					
					double distance=System.Math.Max(minimumDistance,requiredDistance);
					
					double previousRadius=previousLayer.GetRadius();
					
					// Each circle is pushed out to at least the previous radius plus the larger of
					// the required distance and the average; with radii 0, 100, 400 and average
					// 200 the middle circle moves to 200 and the outer one stays at 400, before
					// rounding to LayerSpacing.
					if (previousRadius + System.Math.Max(distance,averageDistance) > radius) {
						layer.SetRadius(RoundRadius(previousRadius + System.Math.Max(distance,averageDistance)));
					}
				}
				previousLayer=layer;
			}
		}

		/// <summary>
		/// Runs only with bundling enabled and assigns to nodes a parent node on the adjacent inner
		/// layer.
		/// </summary>
		private void AssignBundleParents(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems)
		{
			if (bundlingEnabled) {
				// Groups node items by layer index while tracking the smallest and largest layer
				// seen.
				System.Collections.Generic.Dictionary<int,zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>> nodesByLayer=new System.Collections.Generic.Dictionary<int,zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>>();

				int minimumLayer=int.MaxValue;

				int maximumLayer=int.MinValue;
				for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
					for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
						W3.RadialItem item=cell.Info;
						if (item is W3.RadialNodeItem) {
							zaldaNia.Layout.Graph.Node node=((W3.RadialNodeItem)item).OWBG();
							
							int layer=nodeItems[node].layerIndex;

							minimumLayer=System.Math.Min(minimumLayer, layer);
							maximumLayer=System.Math.Max(maximumLayer, layer);
							zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> layerNodes;
							if (!nodesByLayer.TryGetValue(layer, out layerNodes)) {
								layerNodes=new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
								nodesByLayer[layer]=layerNodes;
							}
							layerNodes.Add(node);
						}
					}
				}
				bundleParents=graph.CreateNodeDataMap<zaldaNia.Layout.Graph.Node>();
				// For each pair of adjacent layers, each child is compared with every node on the
				// inner layer of the pair.
				for (int layer=minimumLayer; layer < maximumLayer; layer++) {
					zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> parents;
					zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> children;
					if (!nodesByLayer.TryGetValue(layer, out parents) || !nodesByLayer.TryGetValue(layer + 1, out children)) {
						continue;
					}
					for (int parentIndex=0; parentIndex < parents.Count; parentIndex++) {
						zaldaNia.Layout.Graph.Node parent=parents[parentIndex];
						W3.RadialNodeItem parentItem=nodeItems[parent];

						double parentAngle=parentItem.GetMiddleAngle();

						double parentSectorSize=parentItem.maxSectorAngle;
						for (int childIndex=0; childIndex < children.Count; childIndex++) {
							zaldaNia.Layout.Graph.Node child=children[childIndex];
							W3.RadialNodeItem childItem=nodeItems[child];

							double childAngle=childItem.GetMiddleAngle();

							double childSectorSize=childItem.maxSectorAngle;
 
							zaldaNia.Layout.Graph.Node currentParent=bundleParents[child];

							double currentDistance=0d;

							zaldaNia.Geometry.PointD parentCenter=parent.Layout.Center;

							zaldaNia.Geometry.PointD childCenter=child.Layout.Center;
							if (currentParent!=null) {
								currentDistance=childCenter.DistanceTo(currentParent.Layout.Center);
							}

							// A parent qualifies when the child's middle angle plus its sector
							// size does not exceed the parent's; the first qualifying parent is
							// taken, and a later one replaces it only if it is closer to the child
							// and in the same component.
							if (childAngle + childSectorSize <= parentAngle + parentSectorSize) {
								if (currentParent==null || currentDistance > childCenter.DistanceTo(parentCenter) && componentIds[parent]==componentIds[child]) {
									bundleParents[child]=parent;
								}
							}
						}
					}
				}
				// Publishes the map under wWB7 for the bundling step.
				graph.Context.AddItemData<zaldaNia.Layout.Graph.Node>(wWB7, bundleParents);
			}
		}

		private void BuildSectorTree(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies)
		{
			// The first item of the innermost circle serves as root of the item tree.
			W3.RadialItem root=layers[0].GetFirstCell().Info;
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				W3.RadialCircle layer=layers[layerIndex];
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layer.GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem item=cell.Info;
					if (item is W3.RadialNodeItem) {
						W3.RadialNodeItem nodeItem=(W3.RadialNodeItem)item;
						// Item width is the enlarged node's diagonal plus spacing, and the ring
						// offset becomes half the widest item on the circle, which AssignRadii
						// uses to keep rings apart.
						nodeItem.itemWidth=xW68(graph, nodeItem.OWBG());
						nodeItems[nodeItem.OWBG()]=nodeItem;
						layer.SetRingOffset(System.Math.Max(layer.GetRingOffset(), nodeItem.itemWidth / 2d));
					}  else if (item is W3.RadialBendItem) {
						W3.RadialBendItem dummy=(W3.RadialBendItem)item;
						// Bend items are grouped by the edge that gWsj() returns; since circles
						// are visited from the inside out, each list runs from the inner end of
						// the edge to the outer end.
						zaldaNia.Utils.YList<W3.RadialItem> dummies=edgeDummies[dummy.gWsj()];
						if (dummies==null) {
							dummies=new zaldaNia.Utils.YList<W3.RadialItem>();
							edgeDummies[dummy.gWsj()]=dummies;
						}
						dummies.Add(dummy);
					}
				}
			}
			// Order matters: tree links first, then the dummies not used as links, then untangling
			// of the children lists built by AttachToParents.
			AttachToParents(layers, nodeItems, edgeDummies, root);
			AttachUnassignedDummies(graph, nodeItems, edgeDummies);
			UntangleChildren(layers);
		}

		internal double xW68([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			double width=node.Layout.Width;
			
			double height=node.Layout.Height;
			
			// A 30 × 40 node gets 50 + MinimumNodeDistance, 60 with the default of 10; a zero-size
			// node counts as 1 and so still claims 11.
			double diameter=1d;
			if (width > 0.0d || height > 0.0d) {
				diameter=System.Math.Sqrt(width * width + height * height);
			}
			diameter+=MinimumNodeDistance;
			return diameter;
		}

		private void AttachToParents(W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies, W3.RadialItem root)
		{
			// Layer 0 items get no parent; each node on an outer layer takes, among its neighbours
			// on inner layers, the one closest by squared distance in the inner layout's
			// coordinates, falling back to the root.
			for (int layerIndex=1; layerIndex < layers.Length; layerIndex++) {
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem item=cell.Info;
					if (item is W3.RadialNodeItem) {
						W3.RadialNodeItem nodeItem=(W3.RadialNodeItem)item;
						zaldaNia.Layout.Graph.Node node=nodeItem.OWBG();
						
						zaldaNia.Geometry.PointD center=node.Layout.Center;
						W3.RadialItem parent=root;
						
						zaldaNia.Layout.Graph.Edge parentEdge=null;
						double bestDistance=double.MaxValue;
						foreach(zaldaNia.Layout.Graph.Edge edge in node.Edges) {
							zaldaNia.Layout.Graph.Node opposite=edge.Opposite(node);
							W3.RadialNodeItem oppositeItem=nodeItems[opposite];
							if (oppositeItem.layerIndex < nodeItem.layerIndex) {
								zaldaNia.Geometry.PointD oppositeCenter=opposite.Layout.Center;
								
								double dx=center.X - oppositeCenter.X;
								
								double dy=center.Y - oppositeCenter.Y;
								
								double distance=dx * dx + dy * dy;
								if (distance < bestDistance) {
									parent=oppositeItem;
									bestDistance=distance;
									parentEdge=edge;
								}
							}
						}
						// A parent more than one layer further in is linked through the edge's
						// dummies as a chain: parent, dummies from inner to outer, then the node.
						if (nodeItem.layerIndex - parent.layerIndex > 1 && parentEdge!=null) {
							zaldaNia.Utils.YList<W3.RadialItem> dummies=edgeDummies[parentEdge];
							
							W3.RadialItem current=parent;
							foreach(W3.RadialItem dummy in dummies) {
								current.AddChild(dummy);
								dummy.parentItem=current;
								current=dummy;
							}
							nodeItem.parentItem=current;
							current.AddChild(nodeItem);
						}  else {
							nodeItem.parentItem=parent;
							parent.AddChild(nodeItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Dummies of edges that were not used as tree links are attached through Link rather than
		/// AddChild, chaining from the upper end to the lower end of the edge.
		/// </summary>
		private void AttachUnassignedDummies(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies)
		{
			foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
				zaldaNia.Utils.YList<W3.RadialItem> dummies=edgeDummies[edge];
				// Only dummy lists whose first item still has no parent are free; AttachToParents
				// set parents on every list it used.
				if (dummies!=null && ((W3.RadialBendItem)dummies.First).parentItem==null) {
					W3.RadialNodeItem sourceItem=nodeItems[edge.Source];
					W3.RadialNodeItem targetItem=nodeItems[edge.Target];
					// The upper end is the node with the smaller layer index, which matches the
					// inner-to-outer order of the list.
					W3.RadialNodeItem upperItem=sourceItem.layerIndex < targetItem.layerIndex ? sourceItem : targetItem;

					W3.RadialNodeItem lowerItem=sourceItem.layerIndex < targetItem.layerIndex ? targetItem : sourceItem;
					W3.RadialItem current=upperItem;
					for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=dummies.FirstCell; cell!=null; cell=cell.Next) {
						W3.RadialBendItem dummy=(W3.RadialBendItem)cell.Info;
						dummy.parentItem=current;
						current.Link(dummy);
						current=dummy;
					}
					current.Link(lowerItem);
				}
			}
		}

		/// <summary>
		/// Resolves crossings between the child lists of neighbouring parents on each layer,
		/// identified by positionInLayer ranges that overlap. The overlapping children are split at the
		/// position that best balances how many stay with each parent, with ties going to the
		/// position nearest the midpoint. Children below the split go to previous and the rest to
		/// current.
		/// </summary>
		private void UntangleChildren(W3.RadialCircle[] layers)
		{
			// The root's children only need sorting; from layer 1 on, neighbouring parents are
			// compared pairwise in circle order.
			layers[0].GetFirstCell().Info.SortChildrenByPosition();
			for (int layerIndex=1; layerIndex < layers.Length; layerIndex++) {
				W3.RadialCircle layer = layers[layerIndex];
				zaldaNia.Utils.ListCell<W3.RadialItem> previousCell=null;
				W3.RadialItem previous=null;
				int previousFirst=-1;
				int previousLast=-1;
				zaldaNia.Utils.ListCell<W3.RadialItem> cell=layer.GetFirstCell();
				while(cell!=null) {
					W3.RadialItem current=cell.Info;
					// Items without children are skipped and never become previous.
					if (!current.HasChildren()) {
						cell=cell.Next;
						continue;
					}
					current.SortChildrenByPosition();
					zaldaNia.Utils.ListCell<W3.RadialItem> nextPreviousCell=cell;
					zaldaNia.Utils.ListCell<W3.RadialItem> nextCell=cell.Next;
					if (previous!=null) {
						int currentFirst=current.children.First.positionInLayer;
						// Overlap means previous's last child lies after current's first child;
						// for example previous children at 3, 5, 7 and current children at 4, 6, 8
						// overlap between 4 and 7.
						if (previousLast > currentFirst) {
							bool reachesBack=currentFirst < previousFirst;
							zaldaNia.Utils.YList<W3.RadialItem> overlapping=new zaldaNia.Utils.YList<W3.RadialItem>();
							int previousCount=0;
							// The overlap set holds previous's children after currentFirst (5 and
							// 7 in the example) and current's children before previousLast (4 and
							// 6).
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=previous.children.LastCell; childCell!=null; childCell=childCell.Previous) {
								W3.RadialItem child=childCell.Info;
								if (child.positionInLayer <= currentFirst) {
									break;
								}
								overlapping.AddFirst(child);
								previousCount++;
							}
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=current.children.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=childCell.Info;
								if (child.positionInLayer >= previousLast) {
									break;
								}
								overlapping.AddLast(child);
							}
							overlapping.Sort((first, second) => first.positionInLayer.CompareTo(second.positionInLayer));
							double middle=(previousLast - currentFirst) / 2;
							int splitPosition=int.MaxValue;
							int bestImbalance=int.MaxValue;
							double bestDistance=double.MaxValue;
							int currentChildren=0;
							int remainingPrevious=previousCount;
							// Scanning the sorted set 4, 5, 6, 7: at current child 4 the imbalance
							// is |2 − 0| = 2, at 6 it is |1 − 1| = 0, so the split lands on 6.
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=overlapping.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=childCell.Info;
								if (child.parentItem==current) {
									int imbalance=System.Math.Abs(remainingPrevious - currentChildren);
									
									if (imbalance < bestImbalance || (imbalance==bestImbalance && System.Math.Abs(child.positionInLayer - middle) < bestDistance)) {
										splitPosition=child.positionInLayer;
										bestImbalance=imbalance;
										bestDistance=System.Math.Abs(child.positionInLayer - middle);
									}
									currentChildren++;
								}  else {
									remainingPrevious--;
								}
							}
							// When the best imbalance still exceeds the number of current
							// children, for instance when none was scanned and it stays at
							// int.MaxValue, the split moves past previousLast and the whole
							// overlap goes to previous.
							if (bestImbalance > currentChildren) {
								splitPosition=previousLast + 1;
							}
							// In the example 4 moves to previous and 7 to current, leaving 3, 4, 5
							// and 6, 7, 8; when the parent losing a child is a bend item, the
							// child is also passed to Link on it.
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=overlapping.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=childCell.Info;
								if (child.positionInLayer < splitPosition && child.parentItem!=previous) {
									current.children.Remove(child);
									if (current is W3.RadialBendItem) {
										current.Link(child);
									}
									previous.AddChild(child);
									child.parentItem=previous;
								}  else if (child.positionInLayer >= splitPosition && child.parentItem!=current) {
									previous.children.Remove(child);
									if (previous is W3.RadialBendItem) {
										previous.Link(child);
									}
									current.AddChild(child);
									child.parentItem=current;
								}
							}
							// A bend item left without children is detached: it is removed from
							// its parent's children and linked instead, repeating upward while the
							// ancestor is a bend item that has become childless.
							if (previous is W3.RadialBendItem && !previous.HasChildren()) {
								W3.RadialItem item=previous;
								W3.RadialItem parent=previous.parentItem;
								do {
									parent.children.Remove(item);
									parent.Link(item);
									item=parent;
									parent=parent.parentItem;
								}  while (item is W3.RadialBendItem && !item.HasChildren());
							}
							if (current is W3.RadialBendItem && !current.HasChildren()) {
								W3.RadialItem item=current;
								W3.RadialItem parent=current.parentItem;
								do{
									parent.children.Remove(item);
									parent.Link(item);
									item=parent;
									parent=parent.parentItem;
								}  while (item is W3.RadialBendItem && !item.HasChildren());
							}
							previous.SortChildrenByPosition();
							current.SortChildrenByPosition();
							// When current's first child lay before previous's first, an earlier
							// parent may now overlap too, so the scan steps back to the nearest
							// earlier item with children and checks again.
							if (reachesBack) {
								zaldaNia.Utils.ListCell<W3.RadialItem> parentCell=null;
								for (zaldaNia.Utils.ListCell<W3.RadialItem> searchCell=previousCell.Previous; searchCell!=null; searchCell=searchCell.Previous) {
									if (searchCell.Info.HasChildren()) {
										parentCell=searchCell;
										break;
									}
								}
								if (parentCell!=null) {
									nextPreviousCell=parentCell;
									if (previous.HasChildren()) {
										nextCell=previousCell;
									}  else {
										nextCell=cell;
									}
								}  else if (!current.HasChildren()) {
									nextPreviousCell=previousCell;
								}
							}  else if (!current.HasChildren()) {
								nextPreviousCell=previousCell;
							}
						}
					}
					// The child range is refreshed only when previous changes.
					if (nextPreviousCell!=previousCell) {
						previousCell=nextPreviousCell;
						previous=nextPreviousCell.Info;
						previousFirst=previous.children.First.positionInLayer;
						previousLast=previous.children.Last.positionInLayer;
					}
					cell=nextCell;
				}
			}
		}

		/// <summary>
		/// Distributes angles (radians) from the center outward after accumulating required child
		/// widths from the outermost layer inward. The root always owns the full circle 2π. The
		/// bottom-up pass must finish before the top-down pass, because the second pass reads the
		/// subtreeWidth totals that the first pass fills in.
		/// </summary>
		private void AssignSectors(W3.RadialCircle[] layers)
		{
			ResetSectorData(layers);
			W3.RadialItem root=layers[0].GetFirstCell().Info;
			root.startAngle=0.0d;
			root.maxSectorAngle=6.283185307179586d;
			root.usedSectorAngle=6.283185307179586d;
			for (int layerIndex=layers.Length - 1; layerIndex > 0; layerIndex--) {
				double radius=layers[layerIndex].GetRadius();
				double nextRadius=layerIndex < layers.Length - 1 ? layers[layerIndex + 1].GetRadius() : radius;

				// With 180°, radius 100 and next radius 200, limitedAngle is π − 2·asin(0.5) =
				// 2π/3; on the outermost circle radius equals nextRadius and with 180° it becomes
				// 0.
				double maximumAngle=MaximumChildSectorAngle / 180d * 3.141592653589793d;

				double limitedAngle=maximumAngle - 2d * System.Math.Asin(radius / nextRadius * System.Math.Sin(maximumAngle / 2d));
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem item=cell.Info;
					// Angle the item needs on its own circle: width 60 at radius 100 needs 0.6
					// rad.
					item.neededAngle=item.itemWidth / radius;
					item.usedSectorAngle=item.neededAngle;
					if (item.subtreeWidth > 0.0d) {
						if (UseSectorDistance() && item.HasChildren()) {
							W3.RadialItem firstLeaf=DescendToRealNode(item.children.First);
							W3.RadialItem lastLeaf=DescendToRealNode(item.children.Last);
							double extraWidth=0.0d;
							if (item is W3.RadialNodeItem) {
								double sectorDistance=MinimumNodeDistance + MinimumSectorDistance;
								// Only sectors whose first or last leaf reaches the outermost
								// layer get the extra sector distance. The leading gap is stored
								// in sectorGap and is used later as the start offset.
								if (firstLeaf.layerIndex==layers.Length - 1) {
									item.sectorGap=sectorDistance;
									extraWidth+=sectorDistance;
								}
								if (lastLeaf.layerIndex==layers.Length - 1) {
									extraWidth+=sectorDistance;
								}
							}

							item.subtreeWidth+=extraWidth;

							item.usedSectorAngle=item.subtreeWidth / nextRadius;

							double requiredAngle=item.subtreeWidth / nextRadius;
							item.neededAngle=System.Math.Max(item.neededAngle + extraWidth / nextRadius, requiredAngle);
						}  else {
							// Items with descendants may use at least limitedAngle and need as
							// much angle as their subtree width takes on the next circle: width
							// 300 at next radius 200 needs 1.5 rad.
							item.usedSectorAngle=System.Math.Max(limitedAngle, item.neededAngle);
							double requiredAngle=item.subtreeWidth / nextRadius;
							item.neededAngle=System.Math.Max(item.neededAngle, requiredAngle);
						}
					}
					if (item.parentItem!=null) {
						// The needed angle is turned back into arc length on the item's own circle
						// and added to the parent: 1.5 rad at radius 100 adds 150.
						item.parentItem.subtreeWidth+=layers[layerIndex].GetRadius() * item.neededAngle;
					}
				}
			}
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				double radius=layers[layerIndex].GetRadius();
				double nextRadius=layerIndex < layers.Length - 1 ? layers[layerIndex + 1].GetRadius() : radius;
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem parent=cell.Info;
					if (parent.HasChildren()) {
						double requiredAngle=parent.subtreeWidth / nextRadius;

						// offset centers the used part inside the parent's sector and scale
						// compares the available angle with what the subtree needs: maximum 1.0,
						// used 1.2, subtree width 300 and next radius 200 give required 1.5,
						// offset 0 and scale 1.0 / 1.5.
						double offset=System.Math.Max(0.0d, (parent.maxSectorAngle - parent.usedSectorAngle) / 2.0d);
						double scale=System.Math.Min(parent.maxSectorAngle, parent.usedSectorAngle) / requiredAngle;

						double start=parent.startAngle + offset + parent.sectorGap / nextRadius;
						// Shortage: children are packed back to back, each shrunk by the same
						// factor, so needed angles 0.9 and 0.6 become 0.6 and 0.4.
						if (scale <= 1) {
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=parent.children.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=childCell.Info;

								child.startAngle=start;

								double size=child.neededAngle * scale;
								child.maxSectorAngle=size;

								start+=size;
							}
						}  else {
							// When there is surplus space, children are processed largest first.
							// Any child that would exceed its own cap (usedSectorAngle) is capped, and the
							// scale is recomputed for the remaining children, so a capped child's
							// leftover space passes to the others. Max(1, remainingWidth) prevents
							// division by zero once all width is consumed.
							var sortedChildren = new zaldaNia.Utils.YList<object>((System.Collections.Generic.IEnumerable<object>)parent.children);

							sortedChildren.Sort((first, second) => {
								double difference=((W3.RadialItem)first).neededAngle - ((W3.RadialItem)second).neededAngle;
								if (difference > 0.0d) {
									return -1;
								}
								if (difference < 0.0d) {
									return 1;
								}
								return 0;
							});

							double remainingAngle=parent.maxSectorAngle;

							double remainingWidth=parent.subtreeWidth;
							for (zaldaNia.Utils.ListCell<object> childCell=sortedChildren.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=(W3.RadialItem)childCell.Info;

								remainingWidth-=child.neededAngle * nextRadius;

								double size=child.neededAngle * scale;
								if (size > child.usedSectorAngle) {
									size=child.usedSectorAngle;
									remainingAngle-=size;
									scale=remainingAngle * nextRadius / System.Math.Max(1d, remainingWidth);
								}  else {
									remainingAngle-=size;
								}
								child.maxSectorAngle=size;
							}
							// In Dendrogram mode with a positive MinimumSectorDistance, non-root
							// parents use the fixed gap sectorGap in place of evenly spread slack.
							if (UseSectorDistance() && parent.layerIndex > 0) {
								double gap=parent.sectorGap;
								double position=parent.startAngle;
								for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=parent.children.FirstCell; childCell!=null; childCell=childCell.Next) {
									W3.RadialItem child=childCell.Info;
									position+=gap;
									child.startAngle=position;
									position+=child.maxSectorAngle;
								}
							}  else {
								// The leftover angle is split into equal gaps on both sides of
								// every child: 0.4 left over with two children gives 0.1 before
								// and after each.
								double gap=remainingAngle / (2 * parent.children.Count);
								double position=parent.startAngle;
								for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=parent.children.FirstCell; childCell!=null; childCell=childCell.Next) {
									W3.RadialItem child=childCell.Info;
									position+=gap;
 
									child.startAngle=position;
									position+=gap + child.maxSectorAngle;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Follows first children through bend items down to a node item; every bend item passed
		/// through must have a child.
		/// </summary>
		private static W3.RadialNodeItem DescendToRealNode(W3.RadialItem item)
		{
			W3.RadialItem current=item;
			while(current is W3.RadialBendItem){
				current=current.children.First;
			}
			return (W3.RadialNodeItem)current;
		}

		/// <summary>
		/// Sector gaps apply only in dendrogram mode with a positive MinimumSectorDistance.
		/// </summary>
		private bool UseSectorDistance()
		{
			return MinimumSectorDistance > 0d && LayeringStrategy==RadialLayeringStrategy.Dendrogram;
		}

		/// <summary>
		/// Called at the start of every AssignSectors pass, which adds onto subtreeWidth.
		/// </summary>
		private void ResetSectorData(W3.RadialCircle[] layers)
		{
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					cell.Info.ResetSectors();
				}
			}
		}

		private void AssignRadii(W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos)
		{
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				double radius=layers[layerIndex].GetRadius();
				if (layerIndex > 0) {
					double labelSpace=GetLabelSpace(layers, labelInfos, layerIndex);
					// The gap to the previous circle is the largest of MinimumLayerDistance,
					// LayerSpacing, and both ring offsets plus the larger of dNio() and the label
					// space; with defaults in BFS mode and offsets 30 and 30 that is max(100, 25,
					// 110) = 110, rounded from 110 up to 125.
					double distance=System.Math.Max(MinimumLayerDistance, LayerSpacing);
					distance=System.Math.Max(distance,layers[layerIndex - 1].GetRingOffset() + layers[layerIndex].GetRingOffset() + System.Math.Max(dNio(), labelSpace));
					// The radius only grows, so a larger value written in the previous iteration
					// is kept.
					radius=System.Math.Max(radius,layers[layerIndex - 1].GetRadius() + distance);
				}
				radius=RoundRadius(radius);
				layers[layerIndex].SetRadius(radius);
				if (layerIndex < layers.Length - 1) {
					double nextRadius=RoundRadius(radius + 0.0001d);
					// Provisional next radius: big enough that each child's width fits its current
					// sector, that all children of a parent fit within MaximumChildSectorAngle
					// (ComputeMinimumRadius) and that their total width fits the parent's sector;
					// width 60 in a sector of 0.3 rad asks for 200.
					for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
						W3.RadialItem parent=cell.Info;
						if (parent.HasChildren()) {
							double childWidth=0d;
							for (zaldaNia.Utils.ListCell<W3.RadialItem> childCell=parent.children.FirstCell; childCell!=null; childCell=childCell.Next) {
								W3.RadialItem child=childCell.Info;
								childWidth+=child.itemWidth;
								if (child.maxSectorAngle > 0d) {
									nextRadius=System.Math.Max(nextRadius, child.itemWidth / child.maxSectorAngle);
								}
							}

							double minimumRadius=ComputeMinimumRadius(radius, childWidth);
							nextRadius=System.Math.Max(nextRadius, minimumRadius);
							if (parent.maxSectorAngle > 0d) {
								double sectorRadius=childWidth / parent.maxSectorAngle;
								nextRadius=System.Math.Max(nextRadius, sectorRadius);
							}
						}
					}
					// Written into the next circle so its own iteration starts from this value.
					layers[layerIndex + 1].SetRadius(nextRadius);
				}
			}
		}

		/// <summary>
		/// Ray-like label room for the gap inside circle layerIndex; the outermost circle gets
		/// none, and circle 1 also adds the center circle's labels.
		/// </summary>
		private double GetLabelSpace(W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos, int layerIndex)
		{
			double labelSpace=0d;
			if (lW6t() && layerIndex!=layers.Length - 1) {
				labelSpace=GetMaximumLabelExtent(layers[layerIndex], labelInfos);
				if (layerIndex==1) {
					labelSpace+=GetMaximumLabelExtent(layers[0], labelInfos);
				}
			}
			return labelSpace;
		}

		/// <summary>
		/// Largest ray-like extent on a circle, the widest label plus NodeLabelSpacing; upright
		/// stacks and unlabeled nodes count as 0.
		/// </summary>
		private double GetMaximumLabelExtent(W3.RadialCircle layer, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,LabelInfo> labelInfos)
		{
			double maximumExtent=0d;
			for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layer.GetFirstCell(); cell!=null; cell=cell.Next) {
				W3.RadialItem item=cell.Info;
				if (item is W3.RadialNodeItem) {
					zaldaNia.Layout.Graph.Node node=((W3.RadialNodeItem)item).OWBG();
					LabelInfo labelInfo=labelInfos[node];
					if (labelInfo!=null) {
						double extent=labelInfo.Horizontal ? 0d : labelInfo.MaximumWidth + nodeLabelSpacing;
						if (extent > maximumExtent) {
							maximumExtent=extent;
						}
					}
				}
			}
			return maximumExtent;
		}

		/// <summary>
		/// Rounds up to a multiple of LayerSpacing with a small tolerance: spacing 25 turns 101
		/// into 125 but keeps 100.000001 at 100.
		/// </summary>
		private double RoundRadius(double radius)
		{
			double spacing=LayerSpacing;
			if (spacing > 0d) {
				return System.Math.Ceiling(radius / spacing - 0.0001d) * spacing;
			}
			return radius;
		}

		private double ComputeMinimumRadius(double parentRadius, double childWidth)
		{
			double halfAngle;
			// Without child width no radius is needed.
			if (childWidth==0d) {
				return 0d;
			}
			// At the center, or with the full 360° allowed, the children may use the whole circle,
			// so the radius is their total width over 2π; width 628 gives about 100.
			if (parentRadius < 0.0001d || MaximumChildSectorAngle + 0.0001d > 360d) {
				return childWidth / 6.283185307179586d;
			}
			// Half of MaximumChildSectorAngle in radians; 180° gives π/2.
			halfAngle=MaximumChildSectorAngle * 3.141592653589793d / 360d;
			// Newton's method solves sin(halfAngle − a/2) = parentRadius · sin(halfAngle) · a /
			// childWidth for the angle a, and the returned radius is childWidth / a.
			double factor=System.Math.Sin(halfAngle) / childWidth;
			// Starting guess for a.
			double angle=childWidth / (parentRadius + childWidth / (halfAngle + System.Math.Sin(halfAngle)));
			double previousChange=double.MaxValue;
			for (; ; ) {
				double nextAngle=NewtonStep(parentRadius, halfAngle, factor, angle);
				double change=System.Math.Abs(angle - nextAngle);
				// Stops when a step no longer shrinks the change, or when the change falls below
				// 0.0001.
				if (change >= previousChange) {
					break;
				}
				if (change < 0.0001d) {
					angle=nextAngle;
					break;
				}
				angle=nextAngle;
				previousChange=change;
			}
			return childWidth / angle;
		}

		/// <summary>
		/// One Newton update a − f(a)/f′(a) for f(a) = sin(halfAngle − a/2) − parentRadius · factor
		/// · a, whose derivative is −cos(halfAngle − a/2)/2 − parentRadius · factor.
		/// </summary>
		private double NewtonStep(double parentRadius, double halfAngle, double factor, double angle)
		{
			double remainingAngle=halfAngle - angle / 2d;
			return angle + (System.Math.Sin(remainingAngle) - parentRadius * factor * angle) / (System.Math.Cos(remainingAngle) / 2d + factor * parentRadius);
		}
		
		private void PlaceNodesAndEdges(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies)
		{
			// Optional result mapper; without it no NodePlacementResult objects are created.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, NodePlacementResult> placementResults=graph.Context.GetItemData<NodePlacementResult>(NodePlacementResultDataKey);
			
			for (int layerIndex=0; layerIndex < layers.Length; layerIndex++) {
				for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=layers[layerIndex].GetFirstCell(); cell!=null; cell=cell.Next) {
					W3.RadialItem item=cell.Info;
					if (item is W3.RadialNodeItem) {
						PlaceNode(layers, (W3.RadialNodeItem)item, placementResults);
					}  else if (item is W3.RadialBendItem && item.maxSectorAngle==0.0d) {
						PlaceDummy(layers, cell);
					}
				}
			}
			// Bundle parents depend on final node positions and middle angles, so they are
			// computed after placement and before routing.
			if (bundlingEnabled) {
				AssignBundleParents(graph, layers, nodeItems);
			}
			RouteEdges(graph, layers, nodeItems, edgeDummies);
		}

		private void PlaceNode(W3.RadialCircle[] layers, W3.RadialNodeItem nodeItem, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,NodePlacementResult> placementResults)
		{
			zaldaNia.Layout.Graph.Node node=nodeItem.OWBG();

			double radius=layers[nodeItem.layerIndex].GetRadius();

			double angle=nodeItem.GetMiddleAngle();

			// J5cx puts angle 0 on the positive y axis, with x = r·sin and y = r·cos.
			zaldaNia.Geometry.PointD center=RadialLayout.PolarPoint.J5cx(radius, angle);
			node.Layout.SetCenter(center.X, center.Y);
			nodeItem.placementAngle=angle;
			if (placementResults!=null) {
				// SectorStart is taken from the end of the internal sector, because
				// ToSectorStartDegrees reverses the direction of rotation.
				NodePlacementResult result=new NodePlacementResult(){CircleIndex=nodeItem.layerIndex, Radius=radius, CenterOffset=center, SectorStart=ToSectorStartDegrees(nodeItem.startAngle + nodeItem.maxSectorAngle),SectorSize=zaldaNia.Geometry.GeometryUtilities.ToDegrees(nodeItem.maxSectorAngle)};
				placementResults[node]=result;
			}
		}

		/// <summary>
		/// Maps an internal angle θ to (360 − (θ° − 90)) mod 360: 0 becomes 90, π/2 becomes 0 and π
		/// becomes 270.
		/// </summary>
		private static double ToSectorStartDegrees(double angle)
		{
			return (360d - (zaldaNia.Geometry.GeometryUtilities.ToDegrees(angle) - 90d)) % 360d;
		}

		private void PlaceDummy(W3.RadialCircle[] layers, zaldaNia.Utils.ListCell<W3.RadialItem> dummyCell)
		{
			W3.RadialBendItem dummy=(W3.RadialBendItem)dummyCell.Info;

			dummy.OWsJ(layers);
			W3.RadialCircle layer=layers[dummy.layerIndex];

			double radius=layers[dummy.layerIndex].GetRadius();

			zaldaNia.Utils.ListCell<W3.RadialItem> predecessorCell=null;

			zaldaNia.Utils.ListCell<W3.RadialItem> successorCell=null;
			int dummyCount=1;

			// Walks backward around the circle to the nearest item that already has a sector,
			// counting the unplaced dummies on the way; dummyCount includes this one.
			zaldaNia.Utils.ListCell<W3.RadialItem> cell=layer.GetCyclicPredecessor(dummyCell);
			while(cell!=null && cell!=dummyCell){
				W3.RadialItem item=cell.Info;
				if (item.maxSectorAngle > 0d) {
					predecessorCell=cell;
					break;
				}
				if (item is W3.RadialBendItem) {
					((W3.RadialBendItem)item).OWsJ(layers);
				}
				dummyCount++;
				cell=layer.GetCyclicPredecessor(cell);
			}
			// Same walk forward; the run of dummies between predecessor and successor is placed in
			// this one call.
			cell=layer.GetCyclicSuccessor(dummyCell);
			while(cell!=null && cell!=dummyCell){
				W3.RadialItem item=cell.Info;
				if (item.maxSectorAngle > 0d) {
					successorCell=cell;
					break;
				}
				if (item is W3.RadialBendItem) {
					((W3.RadialBendItem)item).OWsJ(layers);
				}
				dummyCount++;
				cell=layer.GetCyclicSuccessor(cell);
			}
			W3.RadialItem predecessor=predecessorCell.Info;

			W3.RadialItem successor=successorCell.Info;

			// Spacing as an angle on this circle: MinimumEdgeDistance 50 at radius 250 gives 0.1
			// rad; nodes reserve half their item width as an angle on each side, dummies this
			// spacing.
			double edgeSpacing=MinimumEdgeDistance / (2d * radius);

			double predecessorHalf=(predecessor is W3.RadialNodeItem) ? predecessor.itemWidth / (2d * radius) : edgeSpacing;

			double successorHalf=(successor is W3.RadialNodeItem) ? successor.itemWidth / (2d * radius) : edgeSpacing;
			double gap;
			// With a single placed item on the circle, the whole turn is the gap.
			if (predecessor==successor) {
				gap=6.283185307179586d;
			}  else {
				gap=RadialLayout.PolarPoint.AngleDifference(predecessor.GetMiddleAngle(),successor.GetMiddleAngle(), true);
			}
			double rangeStart;
			double rangeEnd;
			// When the reserved halves of the neighbours overlap, the range collapses to one angle
			// in the middle of the overlap.
			if (gap < predecessorHalf + successorHalf) {
				rangeStart=predecessor.GetMiddleAngle() + predecessorHalf - (predecessorHalf + successorHalf - gap) / 2d;
				rangeEnd=rangeStart;
			}  else {
				rangeStart=predecessor.GetMiddleAngle() + predecessorHalf;
				rangeEnd=successor.GetMiddleAngle() - successorHalf;
			}
			double freeAngle=RadialLayout.PolarPoint.AngleDifference(rangeStart, rangeEnd, true);
			// When the run does not fit at this spacing, the spacing shrinks so that count − 1
			// gaps fill the free angle: 0.2 free for 5 dummies gives 0.05.
			if (dummyCount > 1 && freeAngle < edgeSpacing * (dummyCount - 1)) {
				edgeSpacing=freeAngle / (dummyCount - 1);
			}
			zaldaNia.Utils.ListCell<W3.RadialItem> forwardCell=layer.GetCyclicSuccessor(predecessorCell);
			zaldaNia.Utils.ListCell<W3.RadialItem> backwardCell=layer.GetCyclicPredecessor(successorCell);
			// Dummies are placed from both ends inward; each takes the angle kWsw() returns if
			// that lies in its share of the range, otherwise the nearer bound.
			while(dummyCount > 0) {
				W3.RadialBendItem forwardDummy=(W3.RadialBendItem)forwardCell.Info;

				double forwardAngle=forwardDummy.kWsw();
				if (freeAngle < 0.0d) {
					freeAngle=0.0d;
					rangeEnd=rangeStart;
				}
				if (dummyCount==1) {
					double angle;
					if (RadialLayout.PolarPoint.IsAngleBetween(rangeStart, forwardAngle, rangeEnd)) {
						angle=forwardAngle;
					}  else if (RadialLayout.PolarPoint.AngleDifference(rangeEnd, forwardAngle, true) < RadialLayout.PolarPoint.AngleDifference(forwardAngle, rangeStart, true)) {
						angle=rangeEnd;
					}  else {
						angle=rangeStart;
					}
					// A sector of 0.0001 starting 5e-5 before the angle centers the dummy on it
					// and marks it as placed.
					forwardDummy.startAngle=angle - 5.0E-5;
					forwardDummy.maxSectorAngle=0.0001d;
					return;
				}
				// Each remaining dummy's share is the free angle minus the gaps, split evenly: 0.5
				// free, 3 dummies and spacing 0.1 give (0.5 − 0.2) / 3 = 0.1.
				double share=System.Math.Max(0.0d, freeAngle - (dummyCount - 1) * edgeSpacing) / dummyCount;

				double forwardLimit=RadialLayout.PolarPoint.m5cM(rangeStart + share);

				double halfRange=RadialLayout.PolarPoint.AngleDifference(rangeEnd, rangeStart, true) / 2d + 1.0E-4;

				double forwardLowerBound=RadialLayout.PolarPoint.m5cM(rangeStart - halfRange);
				// forwardLowerBound lies halfway along the arc outside the range, so an angle
				// before rangeStart but nearer to it than to rangeEnd still counts and is clamped
				// to rangeStart; the start then moves one spacing past the placed dummy.
				if (RadialLayout.PolarPoint.IsAngleBetween(forwardLowerBound, forwardAngle, forwardLimit)) {
					double angle=RadialLayout.PolarPoint.IsAngleBetween(rangeStart, forwardAngle, forwardLimit) ? forwardAngle : rangeStart;
					forwardDummy.startAngle=angle - 5.0E-5;
					forwardDummy.maxSectorAngle=0.0001d;

					double nextStart=RadialLayout.PolarPoint.m5cM(angle + edgeSpacing);

					freeAngle-=RadialLayout.PolarPoint.AngleDifference(rangeStart, nextStart, true);
					rangeStart=nextStart;
					dummyCount--;
					forwardCell=layer.GetCyclicSuccessor(forwardCell);
				}  else {
					// Otherwise the backward dummy is placed directly if it fits its own window;
					// if neither fits, the one whose clamped position lies closer to its own angle
					// is placed.
					double forwardDeviationToLimit=RadialLayout.PolarPoint.AngleDifference(forwardLimit, forwardAngle, true);

					double forwardDeviationToStart=RadialLayout.PolarPoint.AngleDifference(forwardAngle, rangeStart, true);
					double forwardDeviation;
					double forwardPosition;
					if (forwardDeviationToLimit < forwardDeviationToStart) {
						forwardDeviation=forwardDeviationToLimit;
						forwardPosition=forwardLimit;
					}  else {
						forwardDeviation=forwardDeviationToStart;
						forwardPosition=rangeStart;
					}
					W3.RadialBendItem backwardDummy=(W3.RadialBendItem)backwardCell.Info;

					double backwardAngle=backwardDummy.kWsw();
 
					double backwardLimit=RadialLayout.PolarPoint.m5cM(rangeEnd - share);
					if (RadialLayout.PolarPoint.IsAngleBetween(backwardLimit, backwardAngle, forwardLowerBound + 2.0E-4)) {
						double angle=RadialLayout.PolarPoint.IsAngleBetween(backwardLimit, backwardAngle, rangeEnd) ? backwardAngle : rangeEnd;
						backwardDummy.startAngle=angle - 5.0E-5;
						backwardDummy.maxSectorAngle=0.0001d;

						double nextEnd=RadialLayout.PolarPoint.m5cM(angle - edgeSpacing);

						freeAngle-=RadialLayout.PolarPoint.AngleDifference(nextEnd, rangeEnd, true);
						rangeEnd=nextEnd;
						dummyCount--;
						backwardCell=layer.GetCyclicPredecessor(backwardCell);
					}  else {
						double backwardDeviationToLimit=RadialLayout.PolarPoint.AngleDifference(backwardAngle, backwardLimit, true);

						double backwardDeviationToEnd=RadialLayout.PolarPoint.AngleDifference(rangeEnd,backwardAngle, true);
						double backwardDeviation;
						double backwardPosition;
						if (backwardDeviationToLimit < backwardDeviationToEnd) {
							backwardDeviation=backwardDeviationToLimit;
							backwardPosition=backwardLimit;
						}  else {
							backwardDeviation=backwardDeviationToEnd;
							backwardPosition=rangeEnd;
						}
						if (forwardDeviation < backwardDeviation) {
							forwardDummy.startAngle=forwardPosition - 5.0E-5;
							forwardDummy.maxSectorAngle=0.0001d;

							double nextStart=RadialLayout.PolarPoint.m5cM(forwardPosition + edgeSpacing);

							freeAngle-=RadialLayout.PolarPoint.AngleDifference(rangeStart, nextStart, true);
							rangeStart=nextStart;
							dummyCount--;
							forwardCell=layer.GetCyclicSuccessor(forwardCell);
						}  else {
							backwardDummy.startAngle=backwardPosition - 5.0E-5;
							backwardDummy.maxSectorAngle=0.0001d;

							double nextEnd=RadialLayout.PolarPoint.m5cM(backwardPosition - edgeSpacing);

							freeAngle-=RadialLayout.PolarPoint.AngleDifference(nextEnd, rangeEnd, true);
							rangeEnd=nextEnd;
							dummyCount--;
							backwardCell=layer.GetCyclicPredecessor(backwardCell);
						}
					}
				}
			}
		}

		private void RouteEdges(zaldaNia.Layout.Graph.LayoutGraph graph, W3.RadialCircle[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,W3.RadialNodeItem> nodeItems, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Utils.YList<W3.RadialItem>> edgeDummies)
		{
			zaldaNia.Layout.Graph.LayoutAbortController abortController=graph.Context.LayoutAbortController;
			// The abort controller is checked once every 51 edges, since the countdown fires when
			// it reaches 0 after starting at 50.
			int checkCountdown=50;
			foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
				// Bends from the inner layout are discarded before new ones are added.
				edge.ResetPath(true);
				if (checkCountdown--==0) {
					abortController.Check();
					checkCountdown=50;
				}
				zaldaNia.Utils.YList<W3.RadialItem> path=new zaldaNia.Utils.YList<W3.RadialItem>();
				W3.RadialNodeItem sourceItem=nodeItems[edge.Source];

				W3.RadialNodeItem targetItem=nodeItems[edge.Target];
				zaldaNia.Utils.YList<W3.RadialItem> dummies=edgeDummies[edge];
				path.Add(sourceItem);
				if (dummies!=null) {
					// Dummy lists run from inner to outer, so they are walked backwards when the
					// source is the outer end.
					if (sourceItem.layerIndex < targetItem.layerIndex) {
						path.AddAll((System.Collections.Generic.IEnumerable<W3.RadialItem>)dummies);
					}  else {
						for (zaldaNia.Utils.ListCell<W3.RadialItem> cell=dummies.LastCell; cell!=null; cell=cell.Previous) {
							path.Add(cell.Info);
						}
					}
				}
				path.Add(targetItem);

				bool sameLayer=sourceItem.layerIndex==targetItem.layerIndex;
				// Whether both ends share a layer only matters for the Arc style, which routes
				// such edges with the detour router.
				W3.tWZc router=GetEdgeRouter(sameLayer, EdgeRoutingStyle);

				if (router is W3.PolarEdgeRouterBase) {
					((W3.PolarEdgeRouterBase)router).ConsiderRingOffsets = ArcRoutingFlag;

					((W3.PolarEdgeRouterBase)router).ArcSegmentLength = arcRoutingDistance;

					((W3.PolarEdgeRouterBase)router).MinimalBendAngle = minimumBendAngle;
				}
				// Router output is appended as bends in order; a null or empty result leaves the
				// edge without bends.
				System.Collections.Generic.IList<zaldaNia.Geometry.PointD> points=router.VNiP(path, layers);
				if (!W3.CollectionUtil.IsNullOrEmpty<zaldaNia.Geometry.PointD>(points)) {
					foreach(zaldaNia.Geometry.PointD point in points) {
						edge.AddBend(point.X, point.Y, null, RelativePosition.After);
					}
				}
			}
		}

		/// <summary>
		/// Maps a style to an array slot by numeric value: RadialPolyline and Curved use value − 1,
		/// other non-Arc styles with values 0 to 4 use their value, and everything else gets slot 4
		/// between layers or slot 3 within one layer.
		/// </summary>
		private W3.tWZc GetEdgeRouter(bool sameLayer, RoutingStyle style)
		{
			if (style==RoutingStyle.RadialPolyline || style==RoutingStyle.Curved) {
				return edgeRouters[(int)style - 1];
			}
			if (style!=RoutingStyle.Arc && (int)style >= 0 && (int)style <= 4) {
				return edgeRouters[(int)style];
			}
			if (!sameLayer) {
				return edgeRouters[4];
			}
			return edgeRouters[3];
		}

		/// <summary>
		/// Counts edges whose own descriptor, or the default one when none is set, is bundled;
		/// without a descriptor map the result is either every edge or 0.
		/// </summary>
		private static int CountBundledEdges(zaldaNia.Layout.Graph.LayoutGraph graph, EdgeBundling bundling)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, EdgeBundleDescriptor> bundleDescriptors=graph.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
			
			if (bundleDescriptors==null) {
				if (!bundling.DefaultBundleDescriptor.Bundled) {
					return 0;
				}
				return graph.Edges.Count;
			}
			int count=0;
			foreach(zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
				EdgeBundleDescriptor descriptor=bundleDescriptors[edge];
				if (descriptor!=null) {
					count=descriptor.Bundled ? count + 1 : count;
				}  else {
					count=bundling.DefaultBundleDescriptor.Bundled ? count + 1 : count;
				}
			}
			return count;
		}

		/// <summary>
		/// True only for Consider, which enlarges nodes by their label bounds without moving the
		/// labels.
		/// </summary>
		private bool ConsidersNodeLabels()
		{
			return this.NodeLabelPlacement==RadialNodeLabelPlacement.Consider;
		}

		/// <summary>
		/// True for the three modes in which this class reserves ring space and places node labels
		/// itself.
		/// </summary>
		internal bool lW6t()
		{
			RadialNodeLabelPlacement placement = this.NodeLabelPlacement;
			
			return placement==RadialNodeLabelPlacement.RayLike || placement==RadialNodeLabelPlacement.RayLikeLeaves || placement==RadialNodeLabelPlacement.Horizontal;
		}

		/// <summary>
		/// Radius and angle pair with static helpers on angles in radians, mostly within [0, 2π).
		/// </summary>
		internal sealed class PolarPoint
		{
			internal double Radius;
			
			internal double Angle;
			
			internal PolarPoint(double radius, double angle)
			{
				Radius=radius;
				Angle=angle;
			}
			
			/// <summary>
			/// Signed turn between two angles: for inputs in [0, 2π) clockwise results lie in [0,
			/// 2π) and counter-clockwise ones in (−2π, 0]; from 6 to 1 clockwise gives −5 + 2π ≈
			/// 1.28.
			/// </summary>
			internal static double AngleDifference(double from, double to, bool clockwise)
			{
				double difference=to - from;
				if (clockwise && difference < 0.0d) {
					difference+=6.283185307179586d;
				}  else if (!clockwise && difference > 0.0d) {
					difference-=6.283185307179586d;
				}
				return difference;
			}
			
			internal bool V5c1(RadialLayout.PolarPoint other)
			{
				return RadialLayout.PolarPoint.t5cl(this.Angle, other.Angle);
			}
			
			/// <summary>
			/// True when second lies at most half a turn ahead of first, counting wrap-around: 6 to
			/// 0.5 gives −5.5 &lt; −π and so true, while 0.5 to 6 gives 5.5 and so false.
			/// </summary>
			internal static bool t5cl(double first, double second)
			{
				double difference=second - first;
				return 0.0d <= difference && difference <= 3.141592653589793d || (difference < 0.0d && difference < -3.141592653589793d);
			}
			
			internal static bool W5cu(RadialLayout.PolarPoint start, RadialLayout.PolarPoint value, RadialLayout.PolarPoint end)
			{
				return RadialLayout.PolarPoint.IsAngleBetween(start.Angle, value.Angle, end.Angle);
			}
			
			/// <summary>
			/// Inclusive test that handles ranges crossing 0: start 5 and end 1 accept 0.5 and 5.5
			/// but not 3.
			/// </summary>
			internal static bool IsAngleBetween(double start, double value, double end)
			{
				return start <= value && value <= end || (end < start && (start < value || value < end));
			}

			/// <summary>
			/// Midpoint of two polar points: average radius and the angle halfway along the chosen
			/// direction.
			/// </summary>
			internal static RadialLayout.PolarPoint V5ce(RadialLayout.PolarPoint first, RadialLayout.PolarPoint second, bool clockwise)
			{
				double radius=(first.Radius + second.Radius) / 2d;

				double difference=RadialLayout.PolarPoint.AngleDifference(first.Angle, second.Angle, clockwise);

				double angle=RadialLayout.PolarPoint.m5cM(first.Angle + difference / 2d);

				return new RadialLayout.PolarPoint(radius, angle);
			}
			
			/// <summary>
			/// Adds or subtracts 2π once, so an input within one turn outside [0, 2π) comes back
			/// into it: −0.5 becomes about 5.78.
			/// </summary>
			internal static double m5cM(double angle)
			{
				if (angle < 0.0d) {
					angle+=6.283185307179586d;
				}  else if (angle >= 6.283185307179586d) {
					angle-=6.283185307179586d;
				}
				return angle;
			}
			
			/// <summary>
			/// Cartesian point for a polar pair, with angle 0 along the positive y axis and x =
			/// r·sin(angle).
			/// </summary>
			public static zaldaNia.Geometry.PointD J5cx(double radius, double angle)
			{
				double x=System.Math.Sin(angle) * radius;

				double y=System.Math.Cos(angle) * radius;
				return new zaldaNia.Geometry.PointD(x, y);
			}

			/// <summary>
			/// Polar pair from Cartesian coordinates using Atan2(y, x), so the angle is measured
			/// from the positive x axis; the zero vector gets radius 0.
			/// </summary>
			public static RadialLayout.PolarPoint s5c8(double x, double y)
			{
				double angle=System.Math.Atan2(y,x);
				double squaredLength=x * x + y * y;
				return new RadialLayout.PolarPoint(squaredLength > 0.0d ? System.Math.Sqrt(squaredLength) : 0.0d, angle);
			}
		}
	}
}
