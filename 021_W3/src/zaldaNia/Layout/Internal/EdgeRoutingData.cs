/*
 * Holds the per-edge and per-node data for one edge router run. The constructor copies port
 * candidates, edge and port group ids, edge descriptors and label placements out of the graph
 * context into private data maps, which later steps read and change. Edges reversed during routing
 * are tracked in a flag map. Every source/target getter and setter swaps sides for such edges, so
 * callers keep using the original direction. Helper nodes and edges, bordered networks, fixed
 * edges and route processes are added lazily while routing runs. UndoTransformation ends the run:
 * it restores bus points, the grouping and reversed edges, and then releases the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using EdgeRouter = zaldaNia.Layout.Router.EdgeRouter;
namespace zaldaNia.Layout.Internal {
	
	internal sealed class EdgeRoutingData {
		private readonly LayoutGraph graph;
		/// <summary>
		/// Set in the constructor when any edge has source or target port candidates in the graph
		/// context; it never changes afterwards.
		/// </summary>
		private readonly bool portCandidatesModified;
		/// <summary>
		/// Set once any node's port candidates are registered, either in the constructor or later
		/// through RegisterNodePortCandidates.
		/// </summary>
		private bool nodePortCandidatesModified;
		/// <summary>
		/// Built lazily by GetEdgeEndpoint for all edges present at that moment; AddFakeEdge adds
		/// entries only once the map exists.
		/// </summary>
		private IMapper<Edge, EdgePortCandidateAssignment> edgeEndpoints;
		private IMapper<Edge, IEnumerable<LayoutPortCandidate>> sourcePortMap;
		private IMapper<Edge, IEnumerable<LayoutPortCandidate>> targetPortMap;
		private IMapper<Node, PortCandidateUsage> nodePortCandidatesMap;
		/// <summary>
		/// Copy of the grouping made on the first AddFakeNode call; Restore is called on it in
		/// UndoTransformation.
		/// </summary>
		private LayoutGraphGrouping grouping;
		private IMapper<Edge, EdgeRouterEdgeDescriptor> edgeDescriptors;
		private readonly bool descriptorsModified;
		private readonly EdgeRouterEdgeDescriptor defaultEdgeDescriptor;
		/// <summary>
		/// Cache of route processes per edge, filled by GetRouteProcess, emptied by
		/// ClearRouteProcesses and dropped by UndoTransformation.
		/// </summary>
		private Myk<Edge, oWPy> routeProcesses;
		private IMapper<Edge, object> sourceEdgeGroupIds;
		private IMapper<Edge, object> targetEdgeGroupIds;
		private IMapper<Edge, object> sourcePortGroupIds;
		private IMapper<Edge, object> targetPortGroupIds;
		/// <summary>
		/// Holds the first network that claims an edge in IdentifyBorder; a later network claiming
		/// the same edge goes to secondaryBorderedNetworks.
		/// </summary>
		private IMapper<Edge, SWMa> borderedNetworks;
		private IMapper<Edge, SWMa> secondaryBorderedNetworks;
		private IList<SWMa> borderedNetworksList;
		private HashSet<Edge> fixedEdges;
		private BusStructure existingPorts;
		private IList<BusDescriptor> modifiedBusDescriptors;
		/// <summary>
		/// Original bus point arrays keyed by descriptor, kept so UndoTransformation can put them
		/// back; created together with modifiedBusDescriptors.
		/// </summary>
		private Myk<BusDescriptor, PointD[]> originalBusPoints;
		private readonly OrientationStage orientationStage;
		private readonly IMapper<Edge, bool> hierarchicalEdges;
		/// <summary>
		/// Created on the first ReverseBackState call; an edge with no entry counts as not
		/// reversed.
		/// </summary>
		private IMapper<Edge, bool> reversedEdges;
		private IMapper<Node, bool> fakeNodes;
		private IMapper<Edge, object> originalEdges;
		private IMapper<EdgeLabel, EdgeLabelPreferredPlacement> labelPreferredPlacements;

		/// <summary>
		/// Reads each input from the graph context once. A missing provider, or a null value for an
		/// item, leaves the private map entry empty, and the edge then falls back to the default
		/// descriptor. When movePreferredOctilinearSegmentLength is set, octilinear edges get a
		/// copied descriptor with longer minimum first and last segments, which
		/// RemapModifiedSplines can later take back.
		/// </summary>
		internal EdgeRoutingData(LayoutGraph graph, EdgeRouterEdgeDescriptor defaultEdgeDescriptor, IMapper<Edge, bool> hierarchicalEdges, bool movePreferredOctilinearSegmentLength)
		{
			this.graph = graph;
			this.defaultEdgeDescriptor = defaultEdgeDescriptor;
			this.hierarchicalEdges = hierarchicalEdges;
			sourcePortMap = graph.CreateEdgeDataMap<IEnumerable<LayoutPortCandidate>>();
			IMapper<Edge, EdgePortCandidates> sourcePortCandidates = graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
			targetPortMap = graph.CreateEdgeDataMap<IEnumerable<LayoutPortCandidate>>();
			IMapper<Edge, EdgePortCandidates> targetPortCandidates = graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);

			nodePortCandidatesMap = graph.CreateNodeDataMap<PortCandidateUsage>();
			IMapper<Node, NodePortCandidates> nodePortCandidates = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);

			sourceEdgeGroupIds = graph.CreateEdgeDataMap<object>();
			IMapper<Edge, object> hierarchicalSourceEdgeGroupIds = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
			targetEdgeGroupIds = graph.CreateEdgeDataMap<object>();
			IMapper<Edge, object> hierarchicalTargetEdgeGroupIds = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);

			sourcePortGroupIds = graph.CreateEdgeDataMap<object>();
			IMapper<Edge, object> sourcePortGroupIdProvider = graph.Context.GetItemData(LayoutKeys.SourcePortGroupIdDataKey);
			targetPortGroupIds = graph.CreateEdgeDataMap<object>();
			IMapper<Edge, object> targetPortGroupIdProvider = graph.Context.GetItemData(LayoutKeys.TargetPortGroupIdDataKey);

			edgeDescriptors = graph.CreateEdgeDataMap<EdgeRouterEdgeDescriptor>();
			routeProcesses = new Myk<Edge, oWPy>();
			IMapper<Edge, EdgeRouterEdgeDescriptor> descriptorProvider = graph.Context.GetItemData(EdgeRouter.EdgeDescriptorDataKey);
			labelPreferredPlacements = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, EdgeLabelPreferredPlacement>();
			IMapper<EdgeLabel, EdgeLabelPreferredPlacement> labelPreferredPlacementProvider = graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);

			// Only a registered orientation stage is stored; without one, spline and bus points
			// are used as given, unrotated.
			OrientationStage orientationStage = graph.Context.GetData(OrientationStageDataKey);
			if(orientationStage != null) {
				this.orientationStage = orientationStage;
			}

			foreach(Edge edge in graph.Edges) {
				EdgePortCandidates pc = sourcePortCandidates != null ? sourcePortCandidates[edge] : null;
				if(pc != null) {
					sourcePortMap[edge] = pc.portCandidates;
					portCandidatesModified = true;				
				}
				pc = targetPortCandidates != null ? targetPortCandidates[edge] : null;
				if(pc != null) {
					targetPortMap[edge] = pc.portCandidates;
					portCandidatesModified = true;
				}
				// A node with several edges is visited once per edge, but
				// RegisterNodePortCandidates keeps the usage built on the first visit.
				NodePortCandidates npc = nodePortCandidates != null ? nodePortCandidates[edge.Source] : null;
				// Only candidate sets for which LTs() is positive are registered.
				if(npc != null && npc.LTs() > 0) {
					RegisterNodePortCandidates(edge.Source, npc);
				}
				npc = nodePortCandidates != null ? nodePortCandidates[edge.Target] : null;
				if(npc != null && npc.LTs() > 0) {
					RegisterNodePortCandidates(edge.Target, npc);
				}

				object groupId = hierarchicalSourceEdgeGroupIds != null ? hierarchicalSourceEdgeGroupIds[edge] : null;
				if(groupId != null) {
					sourceEdgeGroupIds[edge] = groupId;
				}
				object targetGroupId = hierarchicalTargetEdgeGroupIds != null ? hierarchicalTargetEdgeGroupIds[edge] : null;
				if(targetGroupId != null) {
					targetEdgeGroupIds[edge] = targetGroupId;
				}
				// A port group id is read only when the same end has no edge group id, so edge
				// groups take precedence at each end.
				object groupId2 = sourcePortGroupIdProvider != null && groupId == null ? sourcePortGroupIdProvider[edge] : null;
				if(groupId2 != null) {
					sourcePortGroupIds[edge] = groupId2;
				}
				groupId2 = targetPortGroupIdProvider != null && targetGroupId == null ? targetPortGroupIdProvider[edge] : null;
				if(groupId2 != null) {
					targetPortGroupIds[edge] = groupId2;
				}
				EdgeRouterEdgeDescriptor descriptor = GetDescriptor(edge, descriptorProvider);
				// This is a reference comparison: any descriptor object other than the default
				// marks the descriptors as modified, even one equal in content.
				if(!ReferenceEquals(descriptor, defaultEdgeDescriptor)) {
					descriptorsModified = true;
				}
				// Example: a preferred octilinear length of 20 gives 20 / √2 ≈ 14.14, which is
				// added to both minimum segment lengths; 50 gives ≈ 35.36, which is capped at 25.
				// The copy leaves the shared descriptor unchanged.
				if(movePreferredOctilinearSegmentLength && descriptor.RoutingStyle == RoutingStyle.Octilinear && descriptor.PreferredOctilinearSegmentLength > 0) {
					EdgeRouterEdgeDescriptor desc2 = descriptor.CreateCopy();
					double fudgeFactor = descriptor.PreferredOctilinearSegmentLength / SQRT_TWO;
					double dist = Math.Min(25, fudgeFactor);
					desc2.MinimumFirstSegmentLength = descriptor.MinimumFirstSegmentLength + dist;
					desc2.MinimumLastSegmentLength = descriptor.MinimumLastSegmentLength + dist;
					descriptor = desc2;
				}
				// Stored before RemapSplineData runs, which may replace this entry with a copy
				// holding the rotated intermediate points.
				edgeDescriptors[edge] = descriptor;
				RemapSplineData(edge, descriptor);
				foreach(EdgeLabel label in edge.Labels) {
					EdgeLabelPreferredPlacement elppd = labelPreferredPlacementProvider != null ? labelPreferredPlacementProvider[label] : null;
					if(elppd != null) {
						labelPreferredPlacements[label] = elppd;
					}
				}
			}
		}

		/// <summary>
		/// Falls back to the default descriptor when there is no provider or the provider has no
		/// descriptor for the edge. The result is therefore null only if the default itself is
		/// null.
		/// </summary>
		private EdgeRouterEdgeDescriptor GetDescriptor(Edge edge, IMapper<Edge, EdgeRouterEdgeDescriptor> descriptorProvider)
		{
			EdgeRouterEdgeDescriptor descriptor = descriptorProvider != null ? descriptorProvider[edge] : null;
			if(descriptor == null) {
				descriptor = defaultEdgeDescriptor;
			}
			return descriptor;
		}

		/// <summary>
		/// Copies the minimum first and last segment lengths from the context's descriptor back
		/// onto the stored one, taking back the octilinear extension added in the constructor. It
		/// writes into the stored descriptor object, which for unchanged edges is the same object
		/// the provider or the default supplied.
		/// </summary>
		internal void RemapModifiedSplines() {
			IMapper<Edge, EdgeRouterEdgeDescriptor> descriptorDp = graph.Context.GetItemData(EdgeRouter.EdgeDescriptorDataKey);
			foreach(Edge edge in graph.Edges) {
				EdgeRouterEdgeDescriptor orig = GetDescriptor(edge, descriptorDp);
				EdgeRouterEdgeDescriptor desc = GetEdgeDescriptor(edge);
				if(desc != null && orig != null) {
					desc.MinimumFirstSegmentLength = orig.MinimumFirstSegmentLength;
					desc.MinimumLastSegmentLength = orig.MinimumLastSegmentLength;
				}
			}
		}

		/// <summary>
		/// Keeps the first usage object per node, so later calls for the same node do not replace
		/// it. Recreates the map when it is null, as after UndoTransformation.
		/// </summary>
		private void RegisterNodePortCandidates(Node node, NodePortCandidates source) {
			if(nodePortCandidatesMap == null) {
				nodePortCandidatesMap = graph.CreateNodeDataMap<PortCandidateUsage>();
			}
			if(nodePortCandidatesMap[node] == null) {
				nodePortCandidatesMap[node] = new PortCandidateUsage(source);
			}
			nodePortCandidatesModified = true;
		}

		/// <summary>
		/// Converts bus points back from the oriented layout space, drops near-duplicate points,
		/// splits diagonal segments with corner points and pads a single point to two. Only when
		/// something changed is the original array saved and the descriptor's BusPoints replaced;
		/// UndoTransformation restores it. Because GetPointList marks a change whenever an
		/// orientation stage exists, every non-empty bus is replaced in that case.
		/// </summary>
		internal void UnmapBusDescriptors(BusDescriptor busDescriptor) {
			PointD[] pds = busDescriptor.BusPoints;
			if(pds != null && pds.Length != 0) {
				// One-element array so that GetPointList can report a change back to the caller.
				bool[] changed = new bool[1];
				YList<IPoint> bends = GetPointList(pds.Select(p => p.ToMutablePoint()), orientationStage, changed);
				if(RemoveNearPoints(bends)) {
					changed[0] = true;
				}
				if(UnmapSegments(bends)) {
					changed[0] = true;
				}
				// Example: a bus left with only (10, 5) becomes (10, 5) and (12, 5), a horizontal
				// segment.
				if(bends.Count == 1) {
					// add second point to get valid busses
					IPoint point = bends.First;
					bends.Add(new PointD(point.X + 2, point.Y));
					changed[0] = true;
				}
				if(changed[0]) {
					// Both collections are created together on the first change, so
					// UndoTransformation finds an original array for every listed descriptor.
					if(modifiedBusDescriptors == null) {
						modifiedBusDescriptors = new List<BusDescriptor>();
						originalBusPoints = new Myk<BusDescriptor, PointD[]>();
					}
					originalBusPoints[busDescriptor] = pds;
					modifiedBusDescriptors.Add(busDescriptor);
					busDescriptor.BusPoints = bends.Select(p => p.ToPointD()).ToArray();
				}
			}
		}

		/// <summary>
		/// Applies the orientation transform and near-point removal to the edge's intermediate
		/// routing points. Unlike UnmapBusDescriptors, it keeps diagonal segments. A change stores
		/// a copied descriptor, so the shared one keeps its original points.
		/// </summary>
		private void RemapSplineData(Edge edge, EdgeRouterEdgeDescriptor descriptor) {
			IEnumerable<IPoint> bends =  descriptor.IntermediateRoutingPoints;
			if(bends != null && !CollectionUtil.IsEmpty(bends)) {
				bool[] changed = new bool[1];
				YList<IPoint> transformed = GetPointList(bends, orientationStage, changed);
				if(RemoveNearPoints(transformed)) {
					changed[0] = true;
				}
				if(changed[0]) {
					EdgeRouterEdgeDescriptor desc = descriptor.CreateCopy();
					desc.IntermediateRoutingPoints = transformed;
					MapEdgeDescriptor(edge, desc);
				}
			}
		}

		/// <summary>
		/// Walks consecutive point pairs. Where a pair differs in both X and Y, it adds the corner
		/// point from EdgeRouter.GetCornerPoint through mRL on the following cell. The list must
		/// not be empty, because the loop reads FirstCell.Next. In UnmapBusDescriptors this holds
		/// because RemoveNearPoints never removes the first cell.
		/// </summary>
		private static bool UnmapSegments(YList<IPoint> bends) {
			bool changed = false;
			for(ListCell<IPoint> cell = bends.FirstCell; cell.Next != null; cell = cell.Next ) {
				IPoint bend = cell.Info;
				IPoint nextBend= cell.Next.Info;
				if(IsDiagonal(bend, nextBend)) {
					// add an intermediate point
					bends.mRL(cell.Next, EdgeRouter.GetCornerPoint(bend, nextBend));
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// Example: (0, 0) to (3, 4) is diagonal, and (0, 0) to (0, 4) is not. The comparison is
		/// exact, so a difference of 1e-9 still counts as diagonal.
		/// </summary>
		private static bool IsDiagonal(IPoint p1, IPoint p2) {
			return p1.X != p2.X && p1.Y != p2.Y;
		}

		/// <summary>
		/// Removes each point that lies within 1e-6 of the point before it, so (0, 0), (0,
		/// 0.0000001), (5, 0) becomes (0, 0), (5, 0). The first cell has no predecessor and is
		/// always kept.
		/// </summary>
		private static bool RemoveNearPoints(YList<IPoint> bends) {
			bool changed = false;
			for(ListCell<IPoint> cell = bends.FirstCell; cell != null; cell = cell.Next) {
				IPoint bend = cell.Info;
				IPoint otherBend;
				ListCell<IPoint> o = cell.Previous;
				if ( o != null )
				{
				    otherBend = o.Info;
				    if ( otherBend != null && bend.DistanceTo(otherBend) < 1.0E-06 )
				    {
				        changed = true;
				        bends.RemoveCell(cell); 
				    }
				}
			}
			return changed;
		}

		/// <summary>
		/// With an orientation stage, maps every point back through GetCoordinatesAfterSpinningBack
		/// and sets changed[0] even if no coordinate actually moves. Without one, it copies the
		/// points unchanged and leaves the flag alone.
		/// </summary>
		private static YList<IPoint> GetPointList(IEnumerable<IPoint> pc, OrientationStage os, bool[] changed )
		{
			if(os != null) {
				MirroredOrientations mirroredOrientations = os.MirroredOrientations;
				LayoutOrientation orrientation = os.Orientation;

				YList<IPoint> list = new YList<IPoint>();
				foreach(IPoint point in pc) {
					list.Add(GetCoordinatesAfterSpinningBack(point.X, point.Y, orrientation, mirroredOrientations));
				}
				changed[0] = true;
				return list;
			} else {
				return new YList<IPoint>(pc);
			}
		}

		/// <summary>
		/// Maps a point from the oriented layout space back to the plain one. Example for
		/// LeftToRight: (3, 5) becomes (-5, 3) unmirrored and (5, 3) when that orientation is
		/// mirrored. TopToBottom unmirrored is the identity. Any other orientation value throws
		/// InvalidOperationException.
		/// </summary>
		private static PointD GetCoordinatesAfterSpinningBack( double x, double y, LayoutOrientation orientation, MirroredOrientations mirroredOrientations ) {
			if ( IsMirroredAlong( orientation, mirroredOrientations ) ) {
				switch ( orientation ) {
					case LayoutOrientation.TopToBottom:
						return new PointD( -x, y );
					case LayoutOrientation.LeftToRight:
						return new PointD( y, x );
					case LayoutOrientation.RightToLeft:
						return new PointD( -y, -x );
					case LayoutOrientation.BottomToTop:
						return new PointD( x, -y );
					default:
						throw new InvalidOperationException( "Illegal orientation" );
				}
			}
			else {
				switch ( orientation ) {
					case LayoutOrientation.TopToBottom:
						return new PointD( x, y );
					case LayoutOrientation.LeftToRight:
						return new PointD( -y, x );
					case LayoutOrientation.RightToLeft:
						return new PointD( y, -x );
					case LayoutOrientation.BottomToTop:
						return new PointD( -x, -y );
					default:
						throw new InvalidOperationException( "Illegal orientation" );
				}
			}
		}

		/// <summary>
		/// Tests whether the given orientation is mirrored.
		/// </summary>
		private static bool IsMirroredAlong( LayoutOrientation orientation, MirroredOrientations mirroredOrientations ) {
			// Any orientation outside these four cases counts as not mirrored;
			// GetCoordinatesAfterSpinningBack then reaches its own default case and throws.
			switch ( orientation ) {
				case LayoutOrientation.TopToBottom:
					return ( mirroredOrientations & MirroredOrientations.TopToBottom ) != 0;
				case LayoutOrientation.RightToLeft:
					return ( mirroredOrientations & MirroredOrientations.RightToLeft ) != 0;
				case LayoutOrientation.BottomToTop:
					return ( mirroredOrientations & MirroredOrientations.BottomToTop ) != 0;
				case LayoutOrientation.LeftToRight:
					return ( mirroredOrientations & MirroredOrientations.LeftToRight ) != 0;
				default:
					return false;
			}
		}

		internal EdgeRouterEdgeDescriptor GetDefaultEdgeRouterEdgeDescriptor() {
			return defaultEdgeDescriptor;
		}

		/// <summary>
		/// Releases only the existing-port structure, the fake-node flags and the endpoint map.
		/// Unlike UndoTransformation, it leaves the grouping, reversed edges and other maps in
		/// place. A later GetEdgeEndpoint call rebuilds the endpoint map for all edges.
		/// </summary>
		internal void UnmapAll() {
			existingPorts = null;
			if(fakeNodes != null) {
				graph.DisposeDataMap(fakeNodes);
				fakeNodes = null;
			}
			if(edgeEndpoints != null) {
				graph.DisposeDataMap(edgeEndpoints);
				edgeEndpoints = null;
			}
		}

		/// <summary>
		/// Order matters here. Bus points and the grouping are restored first. Reversed edges are
		/// then turned back while reversedEdges and the endpoint map still exist, since
		/// ReverseBackState and IsReversedEdge read them. Only afterwards are the maps disposed and
		/// the fields set to null. After this, GetEdgeDescriptor, GetPortCandidates and the other
		/// getters without a null check read null maps.
		/// </summary>
		internal void UndoTransformation() {
			if(modifiedBusDescriptors != null) {
				foreach(BusDescriptor busDescriptor in modifiedBusDescriptors) {
					busDescriptor.BusPoints = originalBusPoints[busDescriptor];
				}
				modifiedBusDescriptors = null;
				originalBusPoints = null;
			}
			grouping?.Restore();
			grouping = null;
			// ReverseBackState toggles the flag, so each reversed edge ends with its flag false
			// and its original direction in the graph.
			foreach(Edge edge in graph.Edges) {
				if(IsReversedEdge(edge)) {
					ReverseBackState(edge);
				}
			}
			graph.DisposeDataMap(fakeNodes);
			graph.DisposeDataMap(edgeDescriptors);
			graph.DisposeDataMap(reversedEdges);
			graph.DisposeDataMap(sourcePortMap);
			graph.DisposeDataMap(targetPortMap);
			graph.DisposeDataMap(sourceEdgeGroupIds);
			graph.DisposeDataMap(targetEdgeGroupIds);
			graph.DisposeDataMap(sourcePortGroupIds);
			graph.DisposeDataMap(targetPortGroupIds);
			graph.DisposeDataMap(borderedNetworks);
			graph.DisposeDataMap(secondaryBorderedNetworks);
			graph.DisposeDataMap(edgeEndpoints);

			if (nodePortCandidatesMap != null)
			{
			    graph.DisposeDataMap(nodePortCandidatesMap);
			}
			if (originalEdges != null)
			{
			    graph.DisposeDataMap(originalEdges);
			}
			reversedEdges = null;
			sourcePortMap = null;
			targetPortMap = null;
			sourceEdgeGroupIds = null;
			targetEdgeGroupIds = null;
			sourcePortGroupIds = null;
			targetPortGroupIds = null;
			edgeDescriptors = null;
			borderedNetworksList = null;
			fixedEdges = null;
			existingPorts = null;
			borderedNetworks = null;
			edgeEndpoints = null;
			fakeNodes = null;
			secondaryBorderedNetworks = null;
			routeProcesses = null;
			nodePortCandidatesMap = null;
			originalEdges = null;
			labelPreferredPlacements = null;
		}

		internal bool PortCandidatesModified() {
			return portCandidatesModified;
		}

		internal bool NodePortCandidatesModified() {
			return nodePortCandidatesModified;
		}

		/// <summary>
		/// True once IdentifyBorder has run at least once; UndoTransformation resets it.
		/// </summary>
		internal bool HasBorderedNetworks() {
			return borderedNetworksList != null;
		}

		/// <summary>
		/// Creates the edge after all existing edges at both ends and gives it the default
		/// descriptor. Its endpoint data is added here only if the endpoint map already exists;
		/// otherwise GetEdgeEndpoint creates it with the rest on its first call.
		/// </summary>
		internal zaldaNia.Layout.Graph.Edge AddFakeEdge(zaldaNia.Layout.Graph.Node source, zaldaNia.Layout.Graph.Node target) {
			zaldaNia.Layout.Graph.Edge edge = graph.CreateEdge( source, target, null, RelativePosition.After, null, RelativePosition.After );
			if(edgeEndpoints != null) {
				edgeEndpoints[edge] = new EdgePortCandidateAssignment(edge, this);
			}
			edgeDescriptors[edge] = defaultEdgeDescriptor;
			return edge;
		}

		/// <summary>
		/// Creates a 1 by 1 node centred on pt and flags it as fake. The first call also copies the
		/// grouping, so that SetParent in LinkClusters has a grouping to write to and
		/// UndoTransformation has one to restore.
		/// </summary>
		internal zaldaNia.Layout.Graph.Node AddFakeNode(PointD pt) {
			zaldaNia.Layout.Graph.Node node = graph.CreateNode(1, 1);
			node.Layout.SetCenter(pt.X, pt.Y);
			if(fakeNodes == null) {
				fakeNodes = graph.CreateNodeDataMap<bool>();
				CreateGroupingCopy();
			}
			fakeNodes[node] = true;
			return node;
		}

		private void CreateGroupingCopy() {
			if(grouping == null) {
				grouping = LayoutGraphGrouping.CopyGrouping(graph);
			}
		}

		/// <summary>
		/// Runs only when the graph has a layout grid and at least one group node. Each fake node
		/// is made the child of an overlapping group node chosen by ClusterAreaComparer. A fake
		/// node that overlaps no group keeps its parent.
		/// </summary>
		internal void LinkClusters() {
			YList<IPlaneObject> objs = new YList<IPlaneObject>();
			YList<zaldaNia.Layout.Graph.Node> fakeGroupNodes = new YList<zaldaNia.Layout.Graph.Node>();
			if(GraphPathHelpers.HasLayoutGrid(graph)) {
				foreach(zaldaNia.Layout.Graph.Node node in graph.Nodes) {
					if(graph.IsGroupNode(node)) {
						objs.Add(new ClusterObject(node, true));
					} else if(IsFakeGroupNode(node)) {
						fakeGroupNodes.Add(node);
					}
				}
			}
			if(objs.tRP == 0) { // no group nodes -> nothing to do
				return;
			} else {
				foreach(zaldaNia.Layout.Graph.Node node in fakeGroupNodes) {
					objs.Add(new ClusterObject(node, false));
				}
				// OverlapSweep passes overlapping pairs to ClusterAreaComparer, which sets the
				// Container of the fake node in each group/fake pair.
				OverlapSweep.ReportOverlaps<IPlaneObject>(objs, new ClusterAreaComparer());
				foreach (ClusterObject cobj in objs) {
					if ( !cobj.IsGroup ) {
						ClusterObject dummy = cobj.Container;
						zaldaNia.Layout.Graph.Node fGroup = null;
						if(dummy != null) {
							fGroup = dummy.Node;
						}
						// Fake nodes are found only after AddFakeNode has run, and that call also
						// created the grouping copy that SetParent requires.
						SetParent(cobj.Node, fGroup);
					}
				}
			}
		}

		/// <summary>
		/// Requires the grouping copy made by AddFakeNode. A null parent leaves the node's parent
		/// as it was.
		/// </summary>
		private void SetParent(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Node parent) {
			if(grouping == null) {
				throw new InvalidOperationException("Parent map not set yet");
			}
			if(parent != null) {
				grouping.SetParent(node, parent);
			}
		}

		internal PortCandidateUsage GetNodePortCandidates(zaldaNia.Layout.Graph.Node node) {
			return nodePortCandidatesMap != null ? nodePortCandidatesMap[node] : null;
		}

		internal bool DescriptorsModified() {
			return descriptorsModified;
		}

		/// <summary>
		/// Reads the map without a null check, so it works only between construction and
		/// UndoTransformation.
		/// </summary>
		internal zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor GetEdgeDescriptor(zaldaNia.Layout.Graph.Edge edge) {
			return edgeDescriptors[edge];
		}

		internal EdgeLabelPreferredPlacement GetModelParameter(zaldaNia.Layout.Graph.EdgeLabel label) {
			return labelPreferredPlacements[label];
		}

		internal void MapEdgeDescriptor(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor value) {
			edgeDescriptors[edge] = value;
		}

		/// <summary>
		/// The maps are keyed by the edge's original direction. For a reversed edge the sides swap:
		/// atSource true gives true != true, which is false, so the target map is read.
		/// </summary>
		internal IEnumerable<LayoutPortCandidate> GetPortCandidates(zaldaNia.Layout.Graph.Edge edge, bool atSource)
		{
			return (atSource != IsReversedEdge(edge)) ? sourcePortMap[edge] : targetPortMap[edge];
		}

		internal object GetEdgeGroupId(zaldaNia.Layout.Graph.Edge edge, bool atSource)
		{
			return (atSource != IsReversedEdge(edge)) ? sourceEdgeGroupIds[edge] : targetEdgeGroupIds[edge];
		}

		internal void SetEdgeGroupId(zaldaNia.Layout.Graph.Edge edge, object value, bool atSource)
		{
			if(atSource != IsReversedEdge(edge)) {
				sourceEdgeGroupIds[edge] = value;
			} else {
				targetEdgeGroupIds[edge] = value;
			}
		}

		internal object GetPortGroupId(zaldaNia.Layout.Graph.Edge edge, bool atSource) {
			return (atSource != IsReversedEdge(edge)) ? sourcePortGroupIds[edge] : targetPortGroupIds[edge];
		}

		internal void SetPortGroupId(zaldaNia.Layout.Graph.Edge edge, object value, bool atSource) {
			if(atSource != IsReversedEdge(edge)) {
				sourcePortGroupIds[edge] = value;
			} else {
				targetPortGroupIds[edge] = value;
			}
		}

		/// <summary>Sets the port candidates.</summary>
		/// <remarks>The endpoint data of the edge is updated afterwards.</remarks>
		internal void MapPortCandidates(zaldaNia.Layout.Graph.Edge edge, IEnumerable<LayoutPortCandidate> value, bool atSource)
		{
			if(atSource != IsReversedEdge(edge)) {
				sourcePortMap[edge] = value;
			} else {
				targetPortMap[edge] = value;
			}
			RemapEdges(edge);
		}

		/// <summary>
		/// GetEdgeEndpoint builds the map for all edges on its first call. After that, only edges
		/// created by some route other than AddFakeEdge can lack an entry, and the null check skips
		/// them.
		/// </summary>
		private void RemapEdges(zaldaNia.Layout.Graph.Edge edge) {
		    EdgePortCandidateAssignment o = GetEdgeEndpoint(edge);
			if(o != null) {
				o.HWqg(edge, this);
			}
		}

		internal void SetModelParameter(zaldaNia.Layout.Graph.EdgeLabel label, EdgeLabelPreferredPlacement value)
		{
			labelPreferredPlacements[label] = value;
		}

		/// <summary>
		/// Builds the map lazily, giving every edge present at that moment its own
		/// EdgePortCandidateAssignment. Edges created later are covered only when they are added
		/// through AddFakeEdge.
		/// </summary>
		internal EdgePortCandidateAssignment GetEdgeEndpoint(zaldaNia.Layout.Graph.Edge edge) {
			if(edgeEndpoints == null) {
				edgeEndpoints = graph.CreateEdgeDataMap<EdgePortCandidateAssignment>();
				foreach(zaldaNia.Layout.Graph.Edge ebn in graph.Edges) {
					edgeEndpoints[ebn] = new EdgePortCandidateAssignment(ebn,this);
				}
			}
			return edgeEndpoints[edge];
		}
			
		/// <summary>
		/// Calling this twice for an edge restores both the flag and the graph direction. The flag
		/// changes before RemapEdges runs, so the side-swapping getters already report the new
		/// sides during that refresh.
		/// </summary>
		internal void ReverseBackState(zaldaNia.Layout.Graph.Edge edge) {
			if(reversedEdges == null) {
				reversedEdges = graph.CreateEdgeDataMap<bool>();
			}
			reversedEdges[edge] = !reversedEdges[edge];	
			graph.ReverseEdge(edge);
			RemapEdges(edge);
		}

		internal bool IsReversedEdge(zaldaNia.Layout.Graph.Edge edge) {
			return reversedEdges != null && reversedEdges[edge];
		}

		/// <summary>
		/// Records the network and assigns it to each of its edges. An edge with no network yet
		/// gets it as primary, and otherwise as secondary. A third network on the same edge
		/// overwrites the secondary entry, and a network passed twice is listed twice.
		/// </summary>
		internal void IdentifyBorder( SWMa network ) {
			if(borderedNetworks == null) {
				borderedNetworks = graph.CreateEdgeDataMap<SWMa>();
				borderedNetworksList = new List<SWMa>();
			}
			borderedNetworksList.Add(network);
			foreach(zaldaNia.Layout.Graph.Edge edge in network.GetEdges()) {
				if(borderedNetworks[edge] == null) {
					SetBorderedNetwork(edge, network);
				} else {
					if(secondaryBorderedNetworks == null) {
						secondaryBorderedNetworks = graph.CreateEdgeDataMap<SWMa>();
					}
					SetSecondaryBorderedNetwork( edge, network );
				}
			}
		}

		/// <summary>
		/// Returns the mapper passed to the constructor; SetHierarchicalEdge writes into that same
		/// mapper.
		/// </summary>
		internal IMapper<Edge, bool> GetHierarchicalEdges() {
			return hierarchicalEdges;
		}

		internal IMapper<Edge, EdgeRouterEdgeDescriptor> GetEdgeDescriptors() {
			return edgeDescriptors;
		}

		internal IList<SWMa> BorderedNetworks() {
			return borderedNetworksList;
		}

		/// <summary>
		/// Duplicates are ignored by the set, and UndoTransformation drops it.
		/// </summary>
		internal void AddAlreadyFixedEdge(zaldaNia.Layout.Graph.Edge lse) {
			if(fixedEdges == null) {
				fixedEdges = new HashSet<Edge>();
			}
			fixedEdges.Add(lse);
		}

		internal bool IsAlreadyFixedEdge(zaldaNia.Layout.Graph.Edge lse) {
			return fixedEdges != null && fixedEdges.Contains(lse);
		}

		internal void MapToExistingPorts(BusStructure vo) {
			existingPorts = vo;
		}

		internal BusStructure GetExistingPorts() {
			return existingPorts;
		}

		internal void MapOriginal(zaldaNia.Layout.Graph.Edge edge, object original) {
			if(originalEdges == null) {
				originalEdges = graph.CreateEdgeDataMap<object>();
			}
			originalEdges[edge] = original;
		}

		/// <summary>
		/// Returns the object recorded by MapOriginal, or the edge itself when none was recorded.
		/// </summary>
		internal object GetOriginal(zaldaNia.Layout.Graph.Edge lse) {
			if(originalEdges != null) {
				object result = originalEdges[lse];
				if(result != null) {
					return result;
				}
			}
			return lse;
		}

		internal SWMa GetBorderedNetwork(zaldaNia.Layout.Graph.Edge edge) {
			if(borderedNetworks == null) {
				return null;
			} else {
				return borderedNetworks[edge];
			}
		}

		internal SWMa GetSecondaryBorderedNetwork(zaldaNia.Layout.Graph.Edge edge) {
			if(secondaryBorderedNetworks == null) {
				return null;
			} else {
				return secondaryBorderedNetworks[edge];
			}
		}

		internal void SetBorderedNetwork(zaldaNia.Layout.Graph.Edge edge, SWMa network) {
			borderedNetworks[edge] = network;
		}

		internal void SetSecondaryBorderedNetwork(zaldaNia.Layout.Graph.Edge edge, SWMa network) {
			secondaryBorderedNetworks[edge] = network;
		}

		internal bool IsBorderedNetworkEdge(zaldaNia.Layout.Graph.Edge edge) {
			return GetBorderedNetwork(edge) != null || GetSecondaryBorderedNetwork(edge) != null;
		}

		/// <summary>
		/// Returns false for a null node and before any fake node exists.
		/// </summary>
		internal bool IsFakeGroupNode(zaldaNia.Layout.Graph.Node n) {
			return n != null && fakeNodes != null && fakeNodes[n];
		}

		internal bool IsHierarchicalEdge(zaldaNia.Layout.Graph.Edge e ) {
			return hierarchicalEdges[e];
		}

		internal void SetHierarchicalEdge(zaldaNia.Layout.Graph.Edge edge, bool value) {
			hierarchicalEdges[edge] = value;
		}

		/// <summary>
		/// Creates and caches the route process on first request, looking up the source and target
		/// obstacles with gWSx on the given partition. Later calls return the cached object
		/// whichever partition is passed.
		/// </summary>
		internal oWPy GetRouteProcess(zaldaNia.Layout.Graph.Edge edge, ObstacleRouterPartition cSource) {
			oWPy rp = routeProcesses[edge];
			if(rp == null) {
				RoutingObstacle src = cSource.gWSx(edge.Source);
				RoutingObstacle tgt = cSource.gWSx(edge.Target);
				routeProcesses[edge] = rp = new oWPy(edge, src, tgt, this);
			}
			return rp;
		}

		internal Myk<Edge, oWPy> GetRouteProcesses() {
			return routeProcesses;
		}

		/// <summary>
		/// Only empties the cache; after UndoTransformation the cache is null and this call cannot
		/// be used.
		/// </summary>
		internal void ClearRouteProcesses() {
			routeProcesses.Clear();
		}

		private static readonly ValueDataKey<OrientationStage> OrientationStageDataKey = OrientationStage.OrientationStageKey;

		/// <summary>
		/// A 45-degree segment of length L spans L / √2 along each axis; the constructor uses this
		/// for the octilinear extension.
		/// </summary>
		private static readonly double SQRT_TWO = Math.Sqrt(2);


		/// <summary>
		/// Holds a snapshot of a node's bounds taken at creation, for the overlap sweep. Container
		/// holds the group chosen by ClusterAreaComparer; it stays null for groups and for fake
		/// nodes that overlap no group.
		/// </summary>
		private sealed class ClusterObject : IPlaneObject
		{
			private readonly RectD  clusterBounds;
			private readonly bool isGroup;
			private ClusterObject parent;
			private readonly zaldaNia.Layout.Graph.Node node;

			internal ClusterObject( zaldaNia.Layout.Graph.Node node, bool isGr ) {
				isGroup = isGr;
				this.node = node;
				clusterBounds = node.Layout.Bounds;
			}

			public RectD Bounds { get { return clusterBounds; } }

			internal bool IsGroup {
				get { return isGroup; }
			}

			internal zaldaNia.Layout.Graph.Node Node {
				get { return node; }
			}

			internal ClusterObject Container {
				get { return parent; }
				set { parent = value; }
			}
		}

		private sealed class ClusterAreaComparer : OverlapSweep.IOverlapHandler
		{
			/// <summary>
			/// Assigns the group object as container of the non-group object
			/// unless the current container is smaller than the group.
			/// </summary>
			/// <param name="o1">first cluster object</param>
			/// <param name="o2">second cluster object</param>
			public void OnOverlap(object o1, object o2)
			{
				ClusterObject co1=(ClusterObject) o1;
				ClusterObject co2=(ClusterObject) o2;
				ClusterObject group = null;
				ClusterObject sub = null;
				// A pair of two groups or of two non-group objects leaves group null and is
				// ignored.
				if(co1.IsGroup && !co2.IsGroup) {
					group = co1;
					sub = co2;
				} else if(!co1.IsGroup && co2.IsGroup) {
					sub = co1;
					group = co2;
				}
				if(group != null) {
					ClusterObject cc = sub.Container;
					if(cc != null) {
						// Example: a current container of 100 by 80 is replaced by a group of 60
						// by 50, but not by one of 60 by 90, because neither side may be larger. A
						// group of equal size also replaces it.
						if(group.Bounds.Height <= cc.Bounds.Height && group.Bounds.Width <= cc.Bounds.Width) {
							sub.Container = group;
						}
					} else {
						sub.Container = group;
					}
				}
			}
		}

		/// <summary>
		/// Brings the endpoint data of a helper edge up to date after its path or ports were set.
		/// </summary>
		internal void sWwd(zaldaNia.Layout.Graph.Edge edge) {
			RemapEdges(edge);
		}
	}
}
