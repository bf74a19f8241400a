/*
 * Runs before a core layout and repairs edges whose current source or target node differs from the
 * node recorded for them in an edge info mapping. For each such edge it stores the bends lying
 * inside the changed end node, relative to the recorded node's top-left corner, then resets or
 * clips the path. For every changed end it installs a fixed port candidate override on the
 * rerouter and fresh group ids in four mappers it registers. The core layout then runs; K2WE must
 * be called afterwards to restore those mappers, because only it empties the list.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    
    internal class c2WN : LayoutStageBase
    {
        private readonly PartialEdgeRerouter portCandidates;
        /// <summary>
        /// Per-edge records; d5q9 and S5qc are compared with the edge's current Source and Target
        /// to detect a changed end.
        /// </summary>
        private readonly IMapper<Edge, x2Wg.N5qb> edgeInfos;
        /// <summary>
        /// Holds every mapper obtained in ApplyLayoutImpl until K2WE restores them; runs without
        /// K2WE in between keep adding to it.
        /// </summary>
        private readonly List<MapperBase<Edge,object>> registeredMappers = new List<MapperBase<Edge,object>>();

        /// <summary>
        /// Creates a new instance of this layout stage that holds a given mapping.
        /// </summary>
        internal c2WN(zaldaNia.Layout.ILayoutAlgorithm a, PartialEdgeRerouter b, IMapper<Edge, x2Wg.N5qb> c) : base(a)
        {
            portCandidates = b;
            edgeInfos = c;
        }
        
        /// <summary>
        /// Adjusts edges whose ends differ from the recorded ends, provides port candidates matching
        /// the given edge segments and assigns group ids to the adjusted ends.
        /// </summary>
        protected override void ApplyLayoutImpl(LayoutGraph c)
        {
            YList<Edge> yList = new YList<Edge>();
            foreach (Edge edge in c.Edges)
            {
                // Edges without a record are left untouched.
                x2Wg.N5qb info = edgeInfos[edge];
                if (info == null)
                {
                    continue;
                }
                // Edges whose two ends both match the record are skipped as well.
                if (info.d5q9 == edge.Source && info.S5qc == edge.Target)
                {
                    continue;
                }
                if (info.d5q9 != edge.Source)
                {
                    // Must run before AdjustPath, since resetting or clipping removes the bends
                    // collected here.
                    info.r5qt = GetBendsInside(edge, info.d5q9, true);
                }
                if (info.S5qc != edge.Target)
                {
                    info.I5qq = GetBendsInside(edge, info.S5qc, false);
                }
                AdjustPath(edge, info.d5q9 != edge.Source, info.S5qc != edge.Target);
                yList.Add(edge);
            }
            // Mappers are only registered when at least one edge changed, so an untouched graph
            // leaves the context data as it was.
            if (yList.Count > 0)
            {
                MapperBase<Edge, object> source = RegisterMapper(c, LayoutKeys.SourceEdgeGroupIdDataKey);
                MapperBase<Edge, object> target = RegisterMapper(c, LayoutKeys.SourcePortGroupIdDataKey);
                MapperBase<Edge, object> target2 = RegisterMapper(c, LayoutKeys.TargetEdgeGroupIdDataKey);
                MapperBase<Edge, object> target3 = RegisterMapper(c, LayoutKeys.TargetPortGroupIdDataKey);
                foreach (Edge edge in yList)
                {
                    x2Wg.N5qb info = edgeInfos[edge];
                    if (info.d5q9 != edge.Source)
                    {
                        portCandidates.GetExtendedEdgeInfo(edge).SetSourcePortCandidateOverride(CreateFixedCandidate(edge, isSource: true));
                        // A fresh object for each end gives that end its own edge and port group
                        // id, equal to no other edge's.
                        source[edge] = new object();
                        target[edge] = new object();
                    }
                    if (info.S5qc != edge.Target)
                    {
                        portCandidates.GetExtendedEdgeInfo(edge).SetTargetPortCandidateOverride(CreateFixedCandidate(edge, isSource: false));
                        target2[edge] = new object();
                        target3[edge] = new object();
                    }
                }
            }
            // The core layout runs in every case, after all overrides are in place.
            ApplyCoreLayout(c);
        }

        private static void AdjustPath(Edge edge, bool flag, bool flag2)
        {
            // Both ends changed drops all bends; with one changed end, the path is clipped to that
            // node's bounds and to a zero-size rectangle at the other port, so the unchanged end
            // keeps its exact port point.
            if (flag && flag2)
            {
                edge.ResetPath();
            }
            else if (flag)
            {
                PointD targetPortLocation = edge.TargetPortLocation;
                RectD rectD = new RectD(targetPortLocation.X, targetPortLocation.Y, 0.0, 0.0);
                ClipPath(edge, edge.Source.Layout.Bounds, rectD);
            }
            else if (flag2)
            {
                PointD sourcePortLocation = edge.SourcePortLocation;
                RectD rectD2 = new RectD(sourcePortLocation.X, sourcePortLocation.Y, 0.0, 0.0);
                ClipPath(edge, rectD2, edge.Target.Layout.Bounds);
            }
        }

        private static void ClipPath(Edge e, RectD b, RectD c)
        {
            PointD[] array = LayoutGraphUtil.ClipPath(GraphPathHelpers.GetPathPoints(e), b, c);
            // An empty clip result leaves the original path in place.
            if (array.Length != 0)
            {
                GraphPathHelpers.SetPathPoints(e, array);
            }
        }

        private MapperBase<Edge, object> RegisterMapper(LayoutGraph c, EdgeDataKey<object> dataKey)
        {
            // Kept so that K2WE can later call Restore on it.
            DelegatingMapper<Edge, object> item = c.Context.GetItemMapper<object>(dataKey, true);
            registeredMappers.Add(item);
            return item;
        }
        
        /// <summary>
        /// Restores all previously registered mappers.
        /// </summary>
        internal void K2WE()
        {
            foreach (MapperBase<Edge,object> item in registeredMappers)
            {
                item.Restore();
            }
            registeredMappers.Clear();
        }
        
        /// <summary>
        /// Provides a port candidate for the given port with values matching the edge segment.
        ///  Also considers an existing offset. 
        /// </summary>
        private LayoutPortCandidate CreateFixedCandidate(Edge edge, bool isSource)
        {
            PointD pointD = (isSource ? edge.SourcePortLocation : edge.TargetPortLocation);
            // The port side comes from where the current port location sits relative to the end
            // node's bounds, and the existing offset is reused, so the candidate pins the port
            // where it is now.
            PortSides sides = LocalClearAreaStrategy.J2XE((isSource ? edge.Source : edge.Target).Layout.Bounds, pointD);
            PointD value = (isSource ? edge.SourcePortOffset : edge.TargetPortOffset);
            return LayoutPortCandidate.CreateFixed(sides, value, 0.0, 1, null);
        }

        private YList<PointD> GetBendsInside(Edge edge, Node node, bool isSource)
        {
            // Bounds are those of the current end node, while the offsets below come from node,
            // the recorded one.
            zaldaNia.Geometry.RectD rectD = (isSource ? edge.Source.Layout.Bounds : edge.Target.Layout.Bounds);
            YList<PointD> yList = GraphPathHelpers.GetPathList(edge);
            if (!isSource)
            {
                // Reversing makes the walk start at the target end.
                yList.Reverse();
            }
            YList<PointD> yList2 = null;
            double offsetX = node.Layout.X;
            double offsetY = node.Layout.Y;
            foreach (PointD item in yList)
            {
                if (!Contains(rectD, item))
                {
                    // Only the leading run of points inside the node is collected; the result is
                    // null when the first point is already outside.
                    break;
                }
                if (yList2 == null)
                {
                    yList2 = new YList<PointD>();
                }
                yList2.Add(new PointD(item.X - offsetX, item.Y - offsetY));
            }
            return yList2;
        }

        private static bool Contains(RectD rectD, PointD point)
        {
            // Edges count as inside: with X = 10 and Width = 20, a point at X = 30 passes (30 − 10
            // = 20 ≤ 20), while X = 30.1 fails.
            if (point.X >= rectD.X && point.X - rectD.X <= rectD.Width && point.Y >= rectD.Y)
            {
                return point.Y - rectD.Y <= rectD.Height;
            }
            return false;
        }
    }
}
