/*
 * Flags the given items that overlap no other item, then groups those free items by equal Y and/or
 * X according to the policy. YTU wraps each item in a padded NodeBox that records its list
 * position. OverlapSweep reports overlapping pairs to an OverlapMarker, which flags both positions
 * in a shared bool array. Only unflagged items go on to SnapNodes, which sorts them and splits
 * them into groups wherever the coordinate jumps by more than 0.01.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;

namespace W3 {
    static class FreeNodeSnapper {

        internal static void YTU(ArrayList<LaneAssigner.Item> nodeInfos, AlignmentPolicy policy) {
            zaldaNia.Utils.YList<IPlaneObject> boxes = new zaldaNia.Utils.YList<IPlaneObject>();
            for (int i = 0; i < nodeInfos.Size(); i++) {
                boxes.Add(new NodeBox(nodeInfos.Get(i), i));
            }

            bool[] overlapping = new bool[boxes.Count];
            OverlapMarker marker = new OverlapMarker(overlapping);
            OverlapSweep.ReportOverlaps<IPlaneObject>(boxes, marker);
            ArrayList<LaneAssigner.Item> freeNodes = new ArrayList<LaneAssigner.Item>();
            for (int j = 0; j < nodeInfos.Size(); j++) {
                bool isFree = !overlapping[j];
                if (isFree) {
                    freeNodes.Append(nodeInfos.Get(j));
                }
            }

            // For SnapXY both passes run, Y before X; SnapY and SnapX each run one pass.
            bool snapY = policy == AlignmentPolicy.SnapXY || policy == AlignmentPolicy.SnapY;
            if (snapY) {
                SnapNodes(freeNodes, true);
            }

            bool snapX = policy == AlignmentPolicy.SnapXY || policy == AlignmentPolicy.SnapX;
            if (snapX) {
                SnapNodes(freeNodes, false);
            }
        }

        class NodeBox : IPlaneObject {
            internal readonly RectD BoxBounds;
            internal readonly int Index;
            internal NodeBox(LaneAssigner.Item nodeInfo, int index) {
                Index = index;
                PointD keyLocation = nodeInfo.location;
                // Each side is pushed out by 0.01, so items less than 0.02 apart get intersecting
                // boxes. Example: location X 10 with left and right extents of 5 gives l 4.99, r
                // 15.01 and width 10.02.
                double l = keyLocation.X - nodeInfo.LeftExtent() - 0.01;
                double u = keyLocation.Y - nodeInfo.TopExtent() - 0.01;
                double r = keyLocation.X + nodeInfo.RightExtent() + 0.01;
                double b2 = keyLocation.Y + nodeInfo.BottomExtent() + 0.01;
                BoxBounds = new RectD(l, u, r - l, b2 - u);
            }

            public RectD Bounds {
                get {
                    return BoxBounds;
                }
            }
        }

        class OverlapMarker : OverlapSweep.IOverlapHandler {
            private readonly bool[] overlapping;

            internal OverlapMarker(bool[] overlapping) {
                this.overlapping = overlapping;
            }

            public void OnOverlap(object a, object b) {
                // These casts hold because the swept list holds only NodeBox objects.
                NodeBox first = (NodeBox)a;
                NodeBox second = (NodeBox)b;
                overlapping[first.Index] = true;
                overlapping[second.Index] = true;
            }
        }

        static void SnapNodes(ArrayList<LaneAssigner.Item> nodeInfos, bool snapY) {
            // The gap test compares each coordinate with the one before it, so it depends on the
            // order SortItems returns.
            nodeInfos = LaneAssigner.SortItems(nodeInfos, !snapY);
            LaneAssigner.ItemGroup group = new LaneAssigner.ItemGroup();
            double previous = -1d;
            for (int i = 0; i < nodeInfos.Size(); i++) {
                LaneAssigner.Item nodeInfo = nodeInfos.Get(i);
                double coordinate = snapY ? nodeInfo.location.Y : nodeInfo.location.X;
                // && binds tighter than ||, so a new group starts when the coordinate exceeds the
                // previous one by more than 0.01 (never for the first item), or when the group
                // rejects the item. Example: Y values 0, 0.01 and 0.02 form one group, since no
                // step exceeds 0.01, while 0 and 0.5 split.
                if (i > 0 && coordinate - previous > 0.01 || !group.Accepts(snapY, nodeInfo)) {
                    // A group being closed with one member still gets Detach called before it is
                    // replaced; the last group open when the loop ends is not passed to it.
                    if (group.members.Size() == 1) {
                        group.Detach(snapY);
                    }

                    group = new LaneAssigner.ItemGroup();
                }

                group.Add(snapY, nodeInfo);
                if (snapY) {
                    nodeInfo.yGroup = group;
                } else {
                    nodeInfo.xGroup = group;
                }

                previous = coordinate;
            }
        }
    }
}
