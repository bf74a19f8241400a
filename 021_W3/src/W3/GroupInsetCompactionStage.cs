/*
 * Before the base compaction runs, which happens last, turns two per-edge inset maps into integer
 * distances on each non-inserted edge and its reverse edge. It also turns minimum group node sizes
 * into CompactionConstraints across each group's ring. All lengths become grid units by dividing
 * by O2KG and rounding up. Each step reads its maps from h2K8.Context and is skipped when they are
 * absent.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Reserves space for edge insets and minimum group node sizes.
	/// </summary>
	internal class GroupInsetCompactionStage : OrthogonalCompactionStage
	{
		private static readonly InsetsD ZeroInsets = new InsetsD(0.0, 0.0, 0.0, 0.0);
		
		public override void vNiU()
		{
			IMapper<Edge, InsetsD?> firstInsetsMap = h2K8.Context.GetItemData<InsetsD?>(GroupNodeRingReplacer.f2zq);
			IMapper<Edge, InsetsD?> secondInsetsMap = h2K8.Context.GetItemData<InsetsD?>(GroupNodeRingReplacer.U2zk);
			// Either map may be missing; a missing map or a missing entry counts as InsetsD.Empty.
			if ((firstInsetsMap != null || secondInsetsMap != null)) {
				foreach (Edge edge in h2K8.Edges) {
					if ((e2Kx.IsInsertedEdge(edge))) {
						continue;
					}
					InsetsD? first;
					if (firstInsetsMap == null) {
						first = null;
					} else {
						first = firstInsetsMap[edge];
					}
					InsetsD firstInsets = first != null ? first.Value : InsetsD.Empty;
					InsetsD? second;
					if (secondInsetsMap == null) {
						second = null;
					} else {
						second = secondInsetsMap[edge];
					}
					InsetsD secondInsets = second != null ? second.Value : InsetsD.Empty;
					OrthogonalDirection direction = e2Kx.GetFirstDirection(edge);
					double firstDistance = 0.0;
					double secondDistance = 0.0;
					// The inset side depends on the first direction: Up uses Left, Right uses Top,
					// Down uses Right and Left uses Bottom. For Down and Left the two maps trade
					// places, so a Down edge takes firstDistance from the second map.
					if (OrthogonalDirection.Up.IsSameAs(direction)) {
						firstDistance = firstInsets.Left;
						secondDistance = secondInsets.Left;
					} else if (OrthogonalDirection.Right.IsSameAs(direction)) {
						firstDistance = firstInsets.Top;
						secondDistance = secondInsets.Top;
					} else if (OrthogonalDirection.Down.IsSameAs(direction)) {
						firstDistance = secondInsets.Right;
						secondDistance = firstInsets.Right;
					} else if (OrthogonalDirection.Left.IsSameAs(direction)) {
						firstDistance = secondInsets.Bottom;
						secondDistance = firstInsets.Bottom;
					}
					// Example: an inset of 25 with O2KG equal to 10 gives Ceiling(2.5), which is
					// 3.
					firstDistance = Math.Ceiling(firstDistance / O2KG);
					secondDistance = Math.Ceiling(secondDistance / O2KG);
					e2Kx.g2ff(edge, (int) secondDistance);
					// The same values go to the edge returned by GetReverseEdge, so both keep the same
					// inset.
					e2Kx.g2ff(e2Kx.GetReverseEdge(edge), (int) secondDistance);
					e2Kx.P2f6(edge, (int) firstDistance);
					e2Kx.P2f6(e2Kx.GetReverseEdge(edge), (int) firstDistance);
				}
			}
			IMapper<Node, SizeD?> minimumSizes = h2K8.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
			IMapper<Edge, Node> groupNodes = h2K8.Context.GetItemData<Node>(GroupNodeRingReplacer.V2zh);
			if ((minimumSizes != null && groupNodes != null)) {
				// Groups are listed in the order their first edge appears, each with all of its
				// edges. Inserted edges and edges without a group node are left out.
				YList<Node> groups = new YList<Node>();
				IMapper<Node, YList<Edge>> boundaryEdges = h2K8.CreateNodeDataMap<YList<Edge>>();
				foreach (Edge edge in h2K8.Edges) {
					Node group = groupNodes[edge];
					if ((e2Kx.IsInsertedEdge(edge) || group == null)) {
						continue;
					}
					YList<Edge> edges = boundaryEdges[group];
					if ((edges != null)) {
						edges.Add(edge);
					} else {
						edges = new YList<Edge>(edge);
						boundaryEdges[group] = edges;
						groups.Add(group);
					}
				}
				IMapper<Node, InsetsD?> paddings = h2K8.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
				foreach (Node group in groups) {
					YList<Edge> edges = boundaryEdges[group];
					SizeD? minimumSize = minimumSizes[group];
					// A group without a minimum size gets no constraint, and a non-positive inner
					// width or height adds none on that axis.
					if ((minimumSize.HasValue)) {
						Boundary boundary = FindBoundary(edges);
						InsetsD padding = GetPadding(group, paddings);
						int width = GetInnerWidth(minimumSize.Value, padding);
						if ((width > 0)) {
							e2Kx.AddItem(new CompactionConstraint(boundary.TopLeft, boundary.BottomRight, width, 1, OrthogonalDirection.Right));
						}
						int height = GetInnerHeight(minimumSize.Value, padding);
						if ((height > 0)) {
							e2Kx.AddItem(new CompactionConstraint(boundary.TopLeft, boundary.BottomRight, height, 1, OrthogonalDirection.Down));
						}
					}
				}
				h2K8.DisposeDataMap<YList<Edge>>(boundaryEdges);
			}
			base.vNiU();
		}
		
		/// <summary>
		/// Rounding each term up separately can give less than rounding the difference: a width of
		/// 100 with left and right padding of 5 and O2KG equal to 10 gives 10 - 1 - 1 = 8, not 9.
		/// </summary>
		private int GetInnerWidth(SizeD size, InsetsD padding)
		{
			int width = (int) Math.Ceiling(size.Width / O2KG);
			int left = (int) Math.Ceiling(padding.Left / O2KG);
			int right = (int) Math.Ceiling(padding.Right / O2KG);
			return width - left - right;
		}
		
		private int GetInnerHeight(SizeD size, InsetsD padding)
		{
			int height = (int) Math.Ceiling(size.Height / O2KG);
			int top = (int) Math.Ceiling(padding.Top / O2KG);
			int bottom = (int) Math.Ceiling(padding.Bottom / O2KG);
			return height - top - bottom;
		}
		
		private static InsetsD GetPadding(Node node, IMapper<Node, InsetsD?> paddings)
		{
			// A null map or a missing entry yields ZeroInsets.
			InsetsD? padding = paddings?[node];
			if ((padding == null)) {
				return ZeroInsets;
			}
			return padding.Value;
		}
		
		/// <summary>
		/// Classifies each edge's source by joining the string forms of the first directions of its
		/// out-edges. Two out-edges are matched in either order against four pairs, each of which
		/// names one corner. A source that matches none sets nothing, a later match overwrites an
		/// earlier one, and corners never matched stay null.
		/// </summary>
		private Boundary FindBoundary(YList<Edge> edges)
		{
			Boundary boundary = new Boundary();
			foreach (Edge edge in edges) {
				Node corner = edge.Source;
				string directions = string.Empty;
				foreach (Edge outEdge in corner.OutEdges) {
					OrthogonalDirection direction = e2Kx.GetFirstDirection(outEdge);
					directions += direction;
				}
				if ((directions.Equals(">_") || directions.Equals("_>"))) {
					boundary.TopLeft = corner;
				} else if ((directions.Equals("<_") || directions.Equals("_<"))) {
					boundary.TopRight = corner;
				} else if ((directions.Equals(">^") || directions.Equals("^>"))) {
					boundary.BottomLeft = corner;
				} else if ((directions.Equals("<^") || directions.Equals("^<"))) {
					boundary.BottomRight = corner;
				}
			}
			return boundary;
		}
		
		#region Nested type: Boundary
		internal sealed class Boundary
		{
			internal Node TopLeft;
			internal Node TopRight;
			internal Node BottomRight;
			internal Node BottomLeft;
		}
		#endregion
	}
}
