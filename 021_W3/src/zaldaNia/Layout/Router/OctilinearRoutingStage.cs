/*
 * Runs a core layout, then reroutes the orthogonal edges it produced as octilinear paths.
 * ApplyLayoutImpl hides non-orthogonal edges and collects the in-scope ones. It builds an
 * OctilinearEdgeRouter and a PathSearchConfiguration, and fills edge descriptors either from the
 * mapper set through XWUd or from the stage's own properties. It then hands the cell routes from
 * CreatePaths to the octilinear post-processing stage. CreatePaths registers each octilinear
 * edge's route, and GroupSharedPoints ties segment cells meeting at the same or nearly the same
 * point into SegmentBundle groups.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Geometry;
using W3;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Router {
    public class OctilinearRoutingStage : LayoutStageBase {
        /// <summary>
        /// When set through FWvz, replaces the computed routed-edge map as the selection given to
        /// EdgeRoutingData; it does not change which edges are hidden or post-processed.
        /// </summary>
        private IMapper<Edge, bool> routedEdgesOverride;
        private IMapper<Edge, EdgeRouterEdgeDescriptor> edgeDescriptors;
        /// <summary>
        /// Passed unchanged to the post-processing stage's ProcessEdges.
        /// </summary>
        internal Myk<Edge, oWPy> qWUL;
        private double minimumNodeToEdgeDistance = 10d;
        private double maximumNonOrthogonalSegmentRatio = 0.5;
        private double preferredOctilinearSegmentLength = 50d;
        /// <summary>
        /// Becomes the post-processing stage's maximumDuration; TimeSpan.MaxValue is what that
        /// stage gets unless another value is assigned.
        /// </summary>
        internal System.TimeSpan OWUm = System.TimeSpan.MaxValue;
        public OctilinearRoutingStage([zaldaNia.Annotations.CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) {
        }
        private static EdgeRouter CreateEdgeRouter() {
            return new OctilinearEdgeRouter();
        }
        public double MinimumNodeToEdgeDistance {
            get {
                return minimumNodeToEdgeDistance;
            }
            set {
                if (value < 0d) {
                    throw new System.ArgumentException("The distance must not be less than 0!");
                }
                minimumNodeToEdgeDistance = value;
            }
        }
        public double MaximumNonOrthogonalSegmentRatio {
            get {
                return maximumNonOrthogonalSegmentRatio;
            }
            set {
                // Both bounds are inclusive, so 0 and 0.5 are accepted while 0.51 or -0.1 throws.
                if (value < 0d || value > 0.5) {
                    throw new System.ArgumentException("The ratio must be between 0 and 0.5!");
                }
                maximumNonOrthogonalSegmentRatio = value;
            }
        }
        public double PreferredOctilinearSegmentLength {
            get {
                return preferredOctilinearSegmentLength;
            }
            set {
                if (value < 0d) {
                    throw new System.ArgumentException("The length must not be less than 0!");
                }
                preferredOctilinearSegmentLength = value;
            }
        }
        internal void FWvz(IMapper<Edge, bool> edges) {
            routedEdgesOverride = edges;
        }
        internal void XWUd(IMapper<Edge, EdgeRouterEdgeDescriptor> descriptors) {
            edgeDescriptors = descriptors;
        }
        protected override void ApplyLayoutImpl([zaldaNia.Annotations.NotNull] LayoutGraph graph) {
            // The core layout runs first because the orthogonality test below reads the edge paths
            // it leaves behind.
            ApplyCoreLayout(graph);
            YList<Edge> edgesToRoute = new YList<Edge>();
            IMapper<Edge, bool> routedEdges = graph.CreateEdgeDataMap<bool>();
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            IMapper<Edge, bool> scope = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
            foreach (Edge edge in graph.Edges) {
                // Edges whose paths are not orthogonal within 1e-06 are hidden for the whole run,
                // so neither the router nor the bend removal sees them; the rest enter
                // edgesToRoute only when in scope.
                if (!OrthogonalPathHelper.IsOrthogonalPath(edge, 1e-06)) {
                    hider.Hide(edge);
                } else if (IsInScope(edge, scope)) {
                    edgesToRoute.Add(edge);
                    routedEdges[edge] = true;
                }
            }
            EdgeRouter router = CreateEdgeRouter();
            router.MinimumNodeToEdgeDistance = MinimumNodeToEdgeDistance;
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            PathSearchConfiguration configuration = new PathSearchConfiguration(graph, grouping, router);
            IMapper<Edge, bool> selectedEdges = routedEdgesOverride ?? routedEdges;
            EdgeRouterEdgeDescriptor defaultDescriptor = router.DefaultEdgeDescriptor;
            zaldaNia.Layout.Internal.EdgeRoutingData descriptorMap = new zaldaNia.Layout.Internal.EdgeRoutingData(graph, defaultDescriptor, selectedEdges, false);
            // With per-edge descriptors, the stage's PreferredOctilinearSegmentLength and
            // MaximumNonOrthogonalSegmentRatio are not copied anywhere here; only without them do
            // these values go into the default descriptor.
            if (edgeDescriptors != null) {
                foreach (Edge edge in graph.Edges) {
                    EdgeRouterEdgeDescriptor descriptor = edgeDescriptors[edge];
                    if (descriptor != null) {
                        descriptorMap.MapEdgeDescriptor(edge, descriptor);
                    }
                }
            } else {
                defaultDescriptor.PreferredOctilinearSegmentLength = PreferredOctilinearSegmentLength;
                defaultDescriptor.MaximumOctilinearSegmentRatio = MaximumNonOrthogonalSegmentRatio;
            }
            router.SetRoutingData(descriptorMap);
            // RWSY must receive the configuration before CreatePaths builds routes from it, and
            // pWSR is called only after post-processing has used them; CurrentPartition caches its
            // object, so both calls reach the same partition.
            router.CurrentPartition.RWSY(configuration);
            PathSearchResults paths = CreatePaths(graph, configuration);
            LayoutAbortController abortController = graph.Context.LayoutAbortController;
            abortController.Check();
            new Octilinear.OctilinearPathPostProcessingStage{maximumDuration=OWUm}.ProcessEdges(edgesToRoute, paths, configuration, qWUL);
            router.CurrentPartition.pWSR();
            // Orthogonal edges outside scope are hidden only now, after post-processing, so the
            // collinear bend removal below works on routed edges alone.
            foreach (Edge edge in graph.Edges) {
                if (!routedEdges[edge]) {
                    hider.Hide(edge);
                }
            }
            // Bend removal is skipped whenever Check returns true.
            if (!abortController.Check()) {
                RemoveCollinearBendsStage bendsStage = new RemoveCollinearBendsStage();
                bendsStage.ApplyLayout(graph);
            }
            // Cleanup reverses the setup: the descriptor transformation is undone, the temporary
            // bool map is disposed, and edges from both hiding passes are unhidden.
            descriptorMap.UndoTransformation();
            graph.DisposeDataMap<bool>(routedEdges);
            hider.UnhideAll();
        }
        private static bool IsInScope(Edge edge, IMapper<Edge, bool> scopeDp) {
            // Without a RouteEdgesDataKey map every edge is in scope.
            return scopeDp == null || scopeDp[edge];
        }
        private PathSearchResults CreatePaths (LayoutGraph graph,PathSearchConfiguration configuration) {
            PathSearchResults paths = new PathSearchResults(configuration);
            foreach (Edge edge in graph.Edges) {
                // Only edges that EdgeRouter.IsOctilinearEdge accepts get a route; every other
                // edge yields null from GetPath in GroupSharedPoints.
                if (EdgeRouter.IsOctilinearEdge(edge, graph)) {
                    EdgeCellRoute path = new EdgeCellRoute(edge, configuration);
                    // Paths with no points are never registered, so GetPath returns null for them in
                    // GroupSharedPoints.
                    if (path.gW85() > 0) {
                        paths.QWtu(edge, path);
                    }
                }
            }
            // Grouping has to follow registration, because it reads the routes back through
            // GetPath.
            GroupSharedPoints(graph, paths);
            return paths;
        }
        private void GroupSharedPoints (LayoutGraph graph,PathSearchResults paths) {
            // Keys are matched by PointD equality, so this first pass only joins cells whose
            // points are exactly equal; near-equal points are joined in the sorted pass below.
            System.Collections.Generic.Dictionary<PointD, EdgeSegmentCell> pointOwners = new System.Collections.Generic.Dictionary<PointD, EdgeSegmentCell>();
            foreach (Edge edge in graph.Edges) {
                EdgeCellRoute path = paths.GetPath(edge);
                if (path != null) {
                    IForwardIterator<PointD> points = path.YW8m().hRY();
                    // The first point is skipped so that the enumerator lines up with GetSegmentCell(index),
                    // which starts at 1. The loop ends at whichever runs out first.
                    points.Next();
                    for (int index = 1; index < path.gW85() && points.HasNext; index++) {
                        PointD point = points.Next();
                        EdgeSegmentCell current = path.GetSegmentCell(index);
                        // The first path seen at a point becomes its owner. The group is created
                        // only when a second path reaches that point, and it takes the owner's
                        // GetLocationRange.
                        if (pointOwners.ContainsKey(point)) {
                            EdgeSegmentCell owner = pointOwners[point];
                            SegmentBundle group = owner.GetAdjustmentInfo();
                            if (group == null) {
                                List<EdgeSegmentCell> members = new System.Collections.Generic.List<EdgeSegmentCell>(5);
                                members.Add(owner);
                                members.Add(current);
                                group = new SegmentBundle(owner.GetLocationRange(), members);
                                owner.mNiM(group);
                                current.mNiM(group);
                            } else {
                                group.GetMembers().Add(current);
                                current.mNiM(group);
                            }
                        } else {
                            pointOwners[point] = current;
                        }
                    }
                }
            }
            List<PointD> z = new System.Collections.Generic.List<PointD>(pointOwners.Keys);
            // Orders points by X, then by Y, each with a 1e-6 tolerance; when both fall within
            // tolerance the int cast truncates the sum difference toward zero, so (10, 5) against
            // (10.0000005, 5.0000002) gives 0 and StableSort keeps their existing order.
            ListHelpers.StableSort<PointD>(z, (o1,o2) => {
                var p1 = o1;
                var p2 = o2;
                if(p1.X < p2.X - 1e-6) return -1;
                if(p1.X > p2.X + 1e-6) return 1;
                if(p1.Y < p2.Y - 1e-6) return -1;
                if(p1.Y > p2.Y + 1e-6) return 1;
                return (int) (p1.X + p1.Y - (p2.X + p2.Y));
            });
            // previous is the last point visited and p3 the bundle of the current run of
            // near-equal neighbours; p3 returns to null as soon as a point differs from its
            // predecessor by 1e-6 or more in X or Y.
            PointD? previous = null;
            SegmentBundle p3 = null;
            foreach(var pointd in z) {
                if(previous != null && System.Math.Abs(previous.Value.X - pointd.X) < 1e-6 && System.Math.Abs(previous.Value.Y - pointd.Y) < 1e-6) {
                    // From the third point of a run on, the current point's owner joins p3,
                    // bringing along every member of its own bundle if it has one.
                    if(p3 != null) {
                        EdgeSegmentCell p4 = pointOwners[pointd];
                        if(p4.GetAdjustmentInfo() != null) {
                            foreach(EdgeSegmentCell p5 in p4.GetAdjustmentInfo().GetMembers()) {
                                p5.mNiM(p3);
                                p3.GetMembers().Add(p5);
                            }
                        } else {
                            p4.mNiM(p3);
                            p3.GetMembers().Add(p4);
                        }
                    } else {
                        // For the first near-equal pair, the current owner's bundle is reused if
                        // it exists and the previous owner is added to it; otherwise a new bundle
                        // takes the previous owner's GetLocationRange and holds both owners.
                        EdgeSegmentCell p4 = pointOwners[previous.Value];
                        EdgeSegmentCell p5 = pointOwners[pointd];
                        if(p5.GetAdjustmentInfo() != null) {
                            p3 = p5.GetAdjustmentInfo();
                            p3.GetMembers().Add(p4);
                            p4.mNiM(p3);
                        } else {
                            p3 = new SegmentBundle(p4.GetLocationRange(), new List<EdgeSegmentCell>(5));
                            p3.GetMembers().Add(p4);
                            p3.GetMembers().Add(p5);
                            p4.mNiM(p3);
                            p5.mNiM(p3);
                        }
                    }
                } else p3 = null;
                previous = pointd;
            }
        }
        private sealed class OctilinearEdgeRouter : EdgeRouter {
            private ObstacleRouterPartition pathSearch;
            public OctilinearEdgeRouter() : base(null) {
            }
            /// <summary>
            /// Each partition this router creates is an OctilinearPathSearch carrying a
            /// NodeObstaclePartitionExtension and a NodeDistancePartitionExtension listener.
            /// </summary>
            internal override ObstacleRouterPartition CreatePartition(ObstaclePartition context) {
                OctilinearPathSearch search = new OctilinearPathSearch(context);
                search.AddListener(new NodeObstaclePartitionExtension());
                search.AddListener(new NodeDistancePartitionExtension());
                return search;
            }
            /// <summary>
            /// The first non-null partition, from the base class or built on a fresh
            /// ObstaclePartition, is cached in pathSearch and returned on every later call.
            /// </summary>
            internal override ObstacleRouterPartition CurrentPartition {
                get {
                    if (pathSearch == null) {
                        pathSearch = base.CurrentPartition;
                    }
                    if (pathSearch == null) {
                        ObstaclePartition context = new ObstaclePartition();
                        pathSearch = CreatePartition(context);
                    }
                    return pathSearch;
                }
            }
        }
        private sealed class OctilinearPathSearch : ObstacleRouterPartition {
            public OctilinearPathSearch (ObstaclePartition context) : base (context) {
            }
            /// <summary>
            /// The bounds of all nodes and edges are grown to cover every obstacle, then widened by
            /// MWS1() on each side: a 100 by 50 union at (0, 0) with margin 5 becomes (-5, -5) with
            /// size 110 by 60.
            /// </summary>
            internal override RectD nNim (LayoutGraph graph,IList<RoutingObstacle> obstacles) {
            	var rect = new MutableRectangle((IRectangle)LayoutGraphUtil.GetBounds(graph.Nodes, graph.Edges));
                foreach (RoutingObstacle obstacle in obstacles) {
                    RectD bounds = obstacle.Bounds;
                    RectangleOps.SetToUnion(rect, bounds, rect);
                }
                double margin = MWS1();
                return new RectD(rect.X - margin, rect.Y - margin, rect.Width + 2d * margin, rect.Height + 2d * margin);
            }
        }
    }
}
