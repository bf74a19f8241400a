/*
 * Orders the edge segment cells of a channel. AssignGroups must run on the channel first: it
 * stores a group of 0, 1 or 2 for each segment in m_groups, based on the directions of the
 * neighbouring cells on that segment's route. Compare and CompareSpans then read those groups
 * back. CompareGroupsFirst and Order choose which key decides first and how location ranges are
 * compared.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Internal {
internal sealed class InterEdgeComparer : IComparer<EdgeSegmentCell> {
 private readonly PathSearchResults m_routingResult;
 private readonly IMapper<EdgeSegmentCell, int> m_groups;


 /// <summary>
 /// False by default, so location ranges decide first.
 /// </summary>
 internal bool CompareGroupsFirst;


 internal IntervalOrder Order;


 internal InterEdgeComparer(PathSearchResults routingResult) {
  m_routingResult=routingResult;
  m_groups=zaldaNia.Utils.Mappers.CreateMapper<EdgeSegmentCell, int>();
  Order=IntervalOrder.ByMinimum;
 }

 /// <summary>
 /// Segments without an edge, or whose neighbours match no pattern below, get group 0. Example:
 /// previous Up and next Down gives 2, and previous Right and next Left gives 1. With only one
 /// neighbour, Up or Left before the segment gives 2, but Up or Left after it gives 1.
 /// </summary>
 internal void AssignGroups(Channel channel) {
  ArrayList<EdgeSegmentCell> segments=channel.GetSegments();
  for (int i=0; i<segments.Size(); i++) {
   EdgeSegmentCell segment=segments.Get(i);
   int group=0;
   if (segment.GetEdge()==null) {
    m_groups[segment]=group;
    continue;
   }
   EdgeCellRoute route=m_routingResult.GetPath(segment.GetEdge());
   EdgeSegmentCell previous=route.GetPreviousSegmentCell(segment);
   EdgeSegmentCell next=route.GetNextSegmentCell(segment);
   if (previous!=null&&next!=null) {
    if ((previous.GetDirection()==Direction.Up&&next.GetDirection()==Direction.Down)||(previous.GetDirection()==Direction.Left&&next.GetDirection()==Direction.Right)) {
     group=2;
    } else if ((previous.GetDirection()==Direction.Down&&next.GetDirection()==Direction.Up)||(previous.GetDirection()==Direction.Right&&next.GetDirection()==Direction.Left)) {
     group=1;
    }
   } else if (previous!=null) {
    if (previous.GetDirection()==Direction.Up||previous.GetDirection()==Direction.Left) {
     group=2;
    } else {
     group=1;
    }
   } else if (next!=null) {
    if (next.GetDirection()==Direction.Up||next.GetDirection()==Direction.Left) {
     group=1;
    } else {
     group=2;
    }
   }
   m_groups[segment]=group;
  }

 }

 /// <summary>
 /// With CompareGroupsFirst, differing groups decide by group number, and equal groups by span and
 /// then by interval. Otherwise intervals decide, and ties are broken by group number or, within
 /// one group, by span.
 /// </summary>
 public int Compare(EdgeSegmentCell a, EdgeSegmentCell b) {
  int groupA=m_groups[a];
  int groupB=m_groups[b];
  int result;
   if (CompareGroupsFirst) {
     if (groupA == groupB) {
       result = CompareSpans(a, b);
       if (result == 0) {
         return CompareIntervals(a, b);
       } else {
         return result;
       }

     } else {
       return W3.IEnumerableExtensions.Compare(groupA, groupB);
     }


   } else {
     int i = CompareIntervals(a, b);
     if (i == 0) {
       if (groupA == groupB) {
         return CompareSpans(a, b);
       } else {
         return W3.IEnumerableExtensions.Compare(groupA, groupB);
       }

     } else {
       return i;
     }
   }

 }

 /// <summary>
 /// Any Order value other than the three handled here treats both ranges as equal.
 /// </summary>
 private int CompareIntervals(EdgeSegmentCell a, EdgeSegmentCell b) {
  zaldaNia.Layout.Router.Interval d=a.GetLocationRange();
  zaldaNia.Layout.Router.Interval d1=b.GetLocationRange();
  int q1;
   if (Order==IntervalOrder.ByCenter) {
     int i = W3.IEnumerableExtensions.Compare(d.Center, d1.Center);
     if (i == 0) {
       return W3.IEnumerableExtensions.Compare(d.Size, d1.Size);
     } else {
       return i;
     }


   } else if (Order==IntervalOrder.ByMinimum) {
     int i1 = W3.IEnumerableExtensions.Compare(d.Minimum, d1.Minimum);
     if (i1 == 0) {
       return W3.IEnumerableExtensions.Compare(d.Maximum, d1.Maximum);
     } else {
       return i1;
     }


   } else if (Order==IntervalOrder.ByMaximum) {
     q1 = W3.IEnumerableExtensions.Compare(d.Maximum, d1.Maximum);
     if (q1!=0) {
       return q1;
     }
     return W3.IEnumerableExtensions.Compare(d.Minimum, d1.Minimum);
   } else {
     return 0;
   }

 }

 private static double GetLength(zaldaNia.Layout.Router.Interval b) {
   if (b == null) {
     return 0.0D;
   } else {
     return b.Maximum-b.Minimum;
   }

 }

 /// <summary>
 /// Reads only a's group; both callers reach it only when the groups are equal. Minimum extensions
 /// are compared unless both are null, in which case maximum ones are used. Group 2 negates the
 /// result, reversing group 1's order, and group 0 returns 0.
 /// </summary>
 private int CompareSpans(EdgeSegmentCell a, EdgeSegmentCell b) {
  int group=m_groups[a];
   if (group == 1 || group == 2) {
     double d;
     double d1;
     if (a.GetMinExtension() == null && b.GetMinExtension() == null) {
       d = GetLength(a.GetMaxExtension());
       d1 = GetLength(b.GetMaxExtension());
     } else {
       d = GetLength(a.GetMinExtension());
       d1 = GetLength(b.GetMinExtension());
     }

     if (group == 1) {
       return W3.IEnumerableExtensions.Compare(d, d1);
     } else {
       return -W3.IEnumerableExtensions.Compare(d, d1);
     }


   } else {
     return 0;
   }

 }

}
}
